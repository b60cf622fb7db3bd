using System.Collections.Generic;
using Xunit;

namespace TalroLix.Tests
{
    /// <summary>
    /// Moving the camera: the tracker's telemetry, a game controller and the serial joystick.
    /// </summary>
    public class ControlTests
    {
        static void Telemetry(double x, double y)
        {
            Box.Call(typeof(Tracking), "ParseTelemetry", new TrackingState { found = 1, x = x, y = y });
        }

        [Fact]
        public void TrackedObjectOffCentreTurnsTheCameraTowardsIt()
        {
            using var box = new Box();
            Tracking.configDeadZoneSize = 0; // 0.05 of the picture
            Tracking.configSpeed = 6;        // full speed

            // 0.4 right of centre, less the dead zone: 0.35 of full scale, panning right.
            Telemetry(0.9, 0.5);
            Assert.Equal(new byte[] { 5, 0, 0x99, 0x59, 0, 0, 0, 0 }, box.ReceivePayload());

            Tracking.inversePan = true;
            Telemetry(0.9, 0.5);
            Tracking.inversePan = false;
            Assert.Equal(new byte[] { 5, 0, 0x67, 0xA6, 0, 0, 0, 0 }, box.ReceivePayload());

            // Back inside the dead zone: the camera is stopped, three times over.
            Telemetry(0.52, 0.5);
            for (int i = 0; i < 3; i++)
                Assert.Equal(new byte[] { 5, 0, 0, 0, 0, 0, 0, 0 }, box.ReceivePayload());
            Telemetry(0.5, 0.5);
            Assert.True(box.Silent());
        }

        [Fact]
        public void GameControllerStateGoesToTheBoxAsOnePacket()
        {
            using var box = new Box();
            var values = new JoystickValuesNew { buttons = 0x05 };
            values.axis[0] = 0;
            values.axis[1] = short.MaxValue;
            values.axis[2] = -short.MaxValue;

            Box.Call(typeof(Joystick), "SendBuffer", values, 3, 2);

            byte[] p = box.ReceivePayload();
            Assert.Equal(8 + 2 * JoystickValues.MAX_COUNT, p.Length);
            Assert.Equal(new byte[] { 5, 0x16, 3, 2, 5, 0, 0, 0 }, p[..8]);
            // Axes are moved onto 0..65534, centre 32767.
            Assert.Equal(new byte[] { 0xFF, 0x7F, 0xFE, 0xFF, 0, 0 }, p[8..14]);
        }

        [Fact]
        public void ControllerHeldLocallyMapsAxesToChannelsAndButtonsToTriggers()
        {
            Joystick.joystickValues = new JoystickValues();
            Joystick.ActionMatrix = new int[] { 0, 1, 0, 0, 0 };   // Pan from axis X
            Joystick.TriggerMatrix = new int[] { 0, 0, 3, 0, 0, 0, 0, 0 }; // Rec/shot on button 3
            Joystick.Channels = new[] { new JoystickChannels(), new JoystickChannels { inverse = true, limit_value = 0.5 }, new JoystickChannels(), new JoystickChannels(), new JoystickChannels() };
            Joystick.joystickValues.axis[1].deadzone = 1000;
            var fired = new List<(int, bool)>();
            Joystick.MethodOnTriggerChanged onTrigger = (id, state) => fired.Add((id, state));
            Joystick.onTriggerChanged += onTrigger;
            try
            {
                var values = new JoystickValuesNew();
                values.axis[0] = 500; // inside the dead zone
                values.SetButton(2, 1);
                Box.Call(typeof(Joystick), "LocalParseBuffer", values);
                Assert.Equal(0, Joystick.Channels[1].value);
                Assert.Equal(new[] { ((int)Joystick.Triggers.REC_SHOT, true) }, fired);

                values.axis[0] = short.MaxValue;
                values.SetButton(2, 0);
                Box.Call(typeof(Joystick), "LocalParseBuffer", values);
                Assert.Equal(-0.5, Joystick.Channels[1].value, 3);
                Assert.Equal(((int)Joystick.Triggers.REC_SHOT, false), fired[1]);
            }
            finally
            {
                Joystick.onTriggerChanged -= onTrigger;
            }
        }

        [Fact]
        public void SerialJoystickLineBecomesAChannelPacket()
        {
            using var box = new Box();

            // Lines are dropped until the device has answered.
            Box.Call(typeof(JoystickCustom), "SerialReader_onReceive", "$RM,1000,2000\r\n");
            Assert.True(box.Silent());

            NetworkHelper.currentDevice.Connected = true;
            Box.Call(typeof(JoystickCustom), "SerialReader_onReceive", "$RM,1000,2000\r\n");
            Assert.Equal(new byte[] { 5, 0x16, 2, 0, 0, 0, 0, 0, 0xE8, 0x03, 0xD0, 0x07 }, box.ReceivePayload());

            Box.Call(typeof(JoystickCustom), "SerialReader_onReceive", "noise");
            Assert.True(box.Silent());
        }

        [Fact]
        public void SerialLineLongerThanTheChannelsKeepsTheFirstOnes()
        {
            int[] output = new int[3];
            Assert.Equal(3, JoystickCustom.ParseCsvInts("$RM,1,20,300,4000", 4, output));
            Assert.Equal(new[] { 1, 20, 300 }, output);
        }
    }
}
