/*
 * Maps a game controller to camera axes and trigger buttons. Init parses comma-separated settings
 * strings into ActionMatrix, TriggerMatrix, per-channel limits and inverses, and per-axis
 * deadzones and centers. Enable then starts JoystickHelper and a 50 ms polling timer. Each tick
 * either forwards the raw axes and buttons to the network (SendBuffer) or, when donSendDirect is
 * set, turns them into normalized Channels values and trigger events locally (LocalParseBuffer).
 * Init must run before polling, because the timer path uses the joystickValues, Channels and
 * matrices it creates.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices.ComTypes;
using System.Xaml.Schema;

namespace TalroLix
{
    /// <summary>
    /// One output channel: value is the normalized axis result, scaled by limit_value and negated
    /// when inverse is set; a limit of 0 is treated as 1 when used.
    /// </summary>
    public class JoystickChannels
    {
        public double value;
        public bool inverse;
        public double limit_value = 1;
    }

    /// <summary>
    /// Raw reading and calibration of one axis; center is subtracted from value before the deadzone
    /// check.
    /// </summary>
    public class Axis
    {
        public short value;
        public short center;
        public short deadzone;
        public short save_value;
	}

	public class JoystickValues
    {
		public const int MAX_COUNT = 16;

		public UInt32 buttons;
		public UInt32 buttons_prev;
		public UInt32 buttons_save;
		public Axis[] axis;

        public double timestamp;

        public JoystickValues()
        {
            // One extra slot lets axes be indexed 1 to 16, matching Joystick.Axis; slot 0 stays
            // unused.
            axis = new Axis[MAX_COUNT+1];
            for (int i = 0; i < axis.Length; i++)
            {
                axis[i] = new Axis();
            }
        }
    }

    public static class Joystick
    {
        public delegate void MethodOnTriggerChanged(int id, bool state);
        public static event MethodOnTriggerChanged? onTriggerChanged;

        /// <summary>
        /// ActionMatrix maps a channel slot to an Axis id, and TriggerMatrix maps a trigger slot to
        /// a 1-based button number; 0 means unmapped in both.
        /// </summary>
        public static int[] ActionMatrix;
        public static int[] TriggerMatrix;

        public enum Axis : int
        {
            FIRST = 0,
            X = 1,
            Y = 2,
            Z = 3,
            Rx = 4,
            Ry = 5,
            Rz = 6,
            ForceX = 7,
            ForceY = 8,
            ForceZ = 9,
            TorqueX = 10,
            TorqueY = 11,
            TorqueZ = 12,
            Slider1 = 13,
            Slider2 = 14,
            VelocitySlider1 = 15,
            VelocitySlider2 = 16,
            LAST,
        }

        public enum Actions : int
        {
            NONE = 0,
            MOVE_PAN,
            MOVE_TILT,
            MOVE_ROLL,
            WIRAL_MOVE,
            LAST
        }

        /// <summary>
        /// The name tables are indexed by the enum values, with empty strings at the FIRST/NONE and
        /// LAST positions.
        /// </summary>
        public static string[] AxisNames = new string[]
        {
            "",
            "X", "Y", "Z",
            "Rx", "Ry", "Rz",
            "ForceX", "ForceY", "ForceZ",
            "TorqueX", "TorqueY", "TorqueZ",
            "Slider1", "Slider2",
            "VelocitySlider1", "VelocitySlider2",
            ""
        };

        public static string[] ActionNames = new string[]
        {
            "",
            "Pan", "Tilt", "Roll", "Wiral move",
            ""
        };

        public enum Triggers : int
        {
            NONE = 0,
            CAMERA_MODE_TOGGLE,
            REC_SHOT,
            FOCUS_MODE,
            OPTICAL_ZOOM_IN,
            OPTICAL_ZOOM_OUT,
            CENTER_POSITION,
            POSITION_LOCK,
            LAST
        }

        public static string[] TrigersNames = new string[]
        {
            "",
            "Camera mode toggle",
            "Rec/Shot",
            "Switch focus mode",
            "Zoom in",
            "Zoom out",
			"Center position",
			"Position lock",
			""
        };

        private static System.Timers.Timer? timer;

        public static bool Found;
        public static bool Enabled;

        public static JoystickValues joystickValues;

        public static string joystick_actions;
		public static string joystick_limits;
		public static string joystick_deadzones;
		public static string joystick_centers;
		public static string joystick_inverses;
		public static string joystick_triggers;

        public static JoystickChannels[] Channels;
        public static bool[] TriggersState;

        public static bool Busy = false;

        public static string SelectedGuid = "";

        public static void Init()
        {
            Log.Show("Joystick Init");
            joystickValues = new JoystickValues();

            // Sizes follow the enums: 8 trigger slots for NONE through POSITION_LOCK and 5 action
            // slots for NONE through WIRAL_MOVE. Slot 0 is never filled from the settings.
            TriggerMatrix = new int[8];
            TriggersState = new bool[8];
            ActionMatrix = new int[5];

			Channels = new JoystickChannels[5];
            for (int i = 0; i < Channels.Length; i++)
            {
                Channels[i] = new JoystickChannels();
            }

            string[] items = null;

            // Each list fills slots from 1 upward. A null string skips the loop because the null
            // length makes the comparison false, and items that fail to parse or run past the
            // array end are dropped by the empty catch. Example: "0.5,1" sets limit 0.5 on channel
            // 1 and 1 on channel 2.
            items = joystick_limits?.Split(',');
            for (int i = 0; i < items?.Length; i++)
            {
                try
                {
                    Channels[i+1].limit_value = Convert.ToDouble(items[i], Status.nfi);
                }
                catch{}
            }

            items = joystick_inverses?.Split(',');
            for (int i = 0; i < items?.Length; i++)
            {
                try
                {
                    // Convert.ToBoolean accepts "True" or "False" in any letter case.
                    Channels[i + 1].inverse = Convert.ToBoolean(items[i]);
                }
                catch { }
            }

            items = joystick_deadzones?.Split(',');
            for (int i = 0; i < items?.Length; i++)
            {
                try
                {
                    joystickValues.axis[i + 1].deadzone = Convert.ToInt16(items[i]);
                }
                catch { }
            }
			items = joystick_centers?.Split(',');
			for (int i = 0; i < items?.Length; i++)
			{
				try
				{
					joystickValues.axis[i + 1].center = Convert.ToInt16(items[i]);
				}
				catch { }
			}

			items = joystick_actions?.Split(',');
			for (int i = 0; i < items?.Length; i++)
			{
				try
				{
					ActionMatrix[(i + 1)] = Convert.ToInt16(items[i]);
				}
				catch { }
			}
			items = joystick_triggers?.Split(',');
			for (int i = 0; i < items?.Length; i++)
			{
				try
				{
					TriggerMatrix[(i + 1)] = Convert.ToInt16(items[i]);
				}
				catch { }
			}
		}
		public static void Close()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }
        }

        public static void Enable()
        {
            if (JoystickHelper.Init())
            {
                Log.Show("Joystick Helper init ok");

                if (JoystickHelper.devices != null)
                {
                    foreach (JoystickDevice device in JoystickHelper.devices)
                    {
                        switch (device.Type)
                        {
                            case JoystickType.DirectInput:
                                Log.Show("Found DirectInput device " + device.Name + " " + device.Id);
                                break;
                            case JoystickType.XInput:
                                Log.Show("Found XInput device " + device.Name + " " + device.Id);
                                break;
                        }
                    }
                }

                try
                {
                    // Removing before adding keeps Log.Show attached only once even when Enable is
                    // called repeatedly.
                    JoystickHelper.onLog -= Log.Show;
                }
                catch
                {

                }

                JoystickHelper.onLog += Log.Show;

            }
            else
            {
                Log.Show("Joystick Helper init failed");
                return;
            }

            Log.Show("Joystick enabled");

            if (!String.IsNullOrEmpty(SelectedGuid))
            {
                // The saved GUID is looked up among the devices JoystickHelper listed; when it is
                // not there, Use is not called.
                JoystickDevice? item = JoystickDevice.GetItemById(JoystickHelper.devices, SelectedGuid);
                if (item != null)
                {
                    Log.Show("Using joystick " + item.Name);
                    JoystickHelper.Use(item.Type, item.Id);
                }
            }

            Enabled = true;

            // Polls the controller every 50 ms. Nothing is read until a device GUID has been
            // chosen. An Enable while enabled replaces the earlier timer.
            timer?.Dispose();
            timer = new System.Timers.Timer(50);
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        public static void Disable()
        {
            if (Enabled)
            {
                Log.Show("Joystick disabled");
            }
            Enabled = false;

            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }

            // Release runs even when the joystick was not enabled.
            JoystickHelper.Release();
        }

        public static bool donSendDirect = false;


		private static void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (string.IsNullOrEmpty(SelectedGuid))
            {
                return;
            }

            if (!Enabled)
            {
                return;
            }

            // A null read skips the tick entirely, leaving the previous values in place.
            JoystickValuesNew values = JoystickHelper.Read();
            if (values == null)
            {
                return;
            }

            joystickValues.timestamp = Network.GetTimestamp();

            if (!Found)
            {
                OnFound();
            }

            // The two paths are exclusive: in forward mode, Channels and trigger events are never
            // updated here.
            if (!donSendDirect)
            {
                SendBuffer(values, values.axis_real_count, JoystickHelper.buttonsCount);
            }
            else
            {
                LocalParseBuffer(values);
            }
        }

        private static void LocalParseBuffer(JoystickValuesNew values)
        {
            try
            {
                joystickValues.buttons = values.buttons;
                // Raw axis i goes to slot i+1. If the read holds fewer than 16 axes, the index
                // error is caught and the whole tick, buttons included, is skipped.
                joystickValues.axis[1].value = (short)values.axis[0];
                joystickValues.axis[2].value = (short)values.axis[1];
                joystickValues.axis[3].value = (short)values.axis[2];
                joystickValues.axis[4].value = (short)values.axis[3];
                joystickValues.axis[5].value = (short)values.axis[4];
                joystickValues.axis[6].value = (short)values.axis[5];
                joystickValues.axis[7].value = (short)values.axis[6];
                joystickValues.axis[8].value = (short)values.axis[7];
                joystickValues.axis[9].value = (short)values.axis[8];
                joystickValues.axis[10].value = (short)values.axis[9];
                joystickValues.axis[11].value = (short)values.axis[10];
                joystickValues.axis[12].value = (short)values.axis[11];
                joystickValues.axis[13].value = (short)values.axis[12];
                joystickValues.axis[14].value = (short)values.axis[13];
                joystickValues.axis[15].value = (short)values.axis[14];
                joystickValues.axis[16].value = (short)values.axis[15];

            }
            catch (Exception ex)
            {
                return;
            }

            // XOR leaves a 1 for every button whose state differs from the last processed frame;
            // buttons_prev is updated only when something changed.
            UInt32 buttonsChanged = joystickValues.buttons ^ joystickValues.buttons_prev;

            if (buttonsChanged != 0)
            {
                int buttonChangedId = -1;
                bool buttonState = false;
                for (int i = 0; i < 32; i++)
                {
                    // The test matches only when i is the highest changed bit, so one button is
                    // reported per frame. Example: previous 0 and now 0b0100 give a change of 4;
                    // at i = 2 the shift leaves 1, reporting button 3 as pressed.
                    if ((buttonsChanged >> i) == 0x01)
                    {
                        buttonChangedId = i + 1;
                        buttonState = ((joystickValues.buttons >> i) & 0x01) == 0x01;
                        break;
                    }
                }

                // Every trigger slot mapped to that button fires, starting at 1 so slot 0 is never
                // used. Events are suppressed while Busy is set, but buttons_prev still advances,
                // so the change is not reported later.
                for (int i = 1; i < Joystick.TriggerMatrix.Length; i++)
                {
                    if (Joystick.TriggerMatrix[i] == buttonChangedId)
                    {
                        int idx = i;
                        string trigger_name = Joystick.TrigersNames[idx];
                        if (Joystick.onTriggerChanged != null)
                        {
                            if (!Joystick.Busy)
                            {
                                Joystick.onTriggerChanged(idx, buttonState);
                            }
                        }
                    }
                }

                joystickValues.buttons_prev = joystickValues.buttons;
            }

			// Only channel slots with an axis assigned are written; the others keep their last
			// value.
			for (int i = 0; i < Channels.Length; i++)
            {
                if (Joystick.ActionMatrix[i] != 0)
                {
                    double v = 0;
                    int axis_id = Joystick.ActionMatrix[i];
                    // Example with center 0 and deadzone 1000: a reading of 20000 gives (20000 -
                    // 1000) / (32767 - 1000) ≈ 0.598, and -20000 gives -19000 / (32768 - 1000) ≈
                    // -0.598. Readings inside the deadzone give 0.
                    var axis_value = joystickValues.axis[axis_id].value - joystickValues.axis[axis_id].center;
                    var axis_center = joystickValues.axis[axis_id].center;
                    var axis_deadzone = joystickValues.axis[axis_id].deadzone;
                    if (Math.Abs(axis_value) < axis_deadzone)
                    {
                        axis_value = 0;
                    }

                    if (axis_value > 0)
                    {
                        v = ((double)(axis_value - axis_deadzone) / (((double)short.MaxValue) - (axis_deadzone + axis_center)));
                    }
                    if (axis_value < 0)
                    {
                        v = ((double)(axis_value + axis_deadzone) / ((-(double)short.MinValue) - (axis_deadzone - axis_center)));
                    }

                    if (Channels[i].limit_value == 0)
                    {
                        Channels[i].limit_value = 1;
                    }

                    v *= Channels[i].limit_value;
                    if (Channels[i].inverse)
                    {
                        v *= -1;
                    }

                    Channels[i].value = v;
                }
            }
        }

        private static void SendBuffer(JoystickValuesNew values, int axis_count, int buttons_count)
        {
            const int header_size = 8;
            // Fixed 40-byte packet: 8 header bytes, then 16 little-endian 16-bit axis slots;
            // unused slots stay zero.
            int buffer_size = header_size + (JoystickValues.MAX_COUNT * 2);

            var buffer = new byte[buffer_size];
            for (int i = 0; i < buffer.Length; i++) { buffer[i] = 0; }

            buffer[0] = 0x05; // VelocityAckbuffer
            buffer[1] = 0x16; // VelocityJoystickCustomData
            // Bytes 2 and 3 carry the counts the device reported, and bytes 4 to 7 carry the
            // 32-bit button mask, least significant byte first.
            buffer[2] = (byte)axis_count;
            buffer[3] = (byte)buttons_count;
            buffer[4] = (byte)((values.buttons >> 0) & 0xFF);
            buffer[5] = (byte)((values.buttons >> 8) & 0xFF);
            buffer[6] = (byte)((values.buttons >> 16) & 0xFF);
            buffer[7] = (byte)((values.buttons >> 24) & 0xFF);

            int MAX_VALUES = 16;
            for (int i = 0; i < values.axis.Length; i++)
            {
                // Stops at index 15, so at most 15 axes are written and the last slot stays zero.
                if (i >= MAX_VALUES - 1)
                {
                    break;
                }

                // Shifts signed readings into unsigned range: 0 becomes 32767 and 32767 becomes
                // 65534.
                ushort converted_u16 = (ushort)(values.axis[i] + short.MaxValue);
                buffer[header_size + (i * 2) + 0] = (byte)(converted_u16 & 0xFF);
                buffer[header_size + (i * 2) + 1] = (byte)((converted_u16 >> 8) & 0xFF);
            }

            NetworkHelper.SendBinaryBuffer(buffer);
        }

        private static void OnFound()
        {
            Found = true;
        }

        private static void OnLost()
        {
            Log.Show("Joystick lost");

            Found = false;
            joystickValues.timestamp = 0;
        }
    }
}
