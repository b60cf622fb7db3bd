/*
 * Finds attached game controllers through DirectInput and XInput, opens one of them, and turns its
 * state into a shared JoystickValuesNew holding signed axis values and a button bit mask. Callers
 * first run Init or SearchDevices to fill devices, then call Use with a type and an id taken from
 * one of those entries, then call Read repeatedly. Use releases whatever device was open before,
 * so the static fields hold at most one DirectInput joystick or XInput controller at a time. For
 * DirectInput, Use records which axes the device has, and Read packs only those into consecutive
 * axis slots, followed by two slots built from the first hat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using SharpDX.DirectInput;
using SharpDX.XInput;

namespace TalroLix
{
    public static class JoystickHelper
    {
        /// <summary>
        /// Replaced by a new list on every SearchDevices call. Use looks up XInput entries here by
        /// Id, so a search must come before Use for XInput.
        /// </summary>
        static public List<JoystickDevice> devices = new List<JoystickDevice>();
        static private DirectInput directInput = new DirectInput();
        static private SharpDX.DirectInput.Joystick directInputJoystick = null;
        static private Controller xinputController = null;
        /// <summary>
        /// A single shared instance that Read overwrites in place and returns each time, so a
        /// caller holding it also sees later reads. Slots past axis_real_count keep whatever an
        /// earlier read left there.
        /// </summary>
        static public JoystickValuesNew joystickValues = new JoystickValuesNew();
        static public JoystickType currentType = JoystickType.None;
        /// <summary>
        /// Set by Use: taken from the device capabilities for DirectInput, and fixed at 6 and 14
        /// for XInput.
        /// </summary>
        static public int axisCount = 0;
        static public int buttonsCount = 0;

        public delegate void MethodLog(string message);
        static public event MethodLog onLog = null;

        /// <summary>
        /// Offsets of the absolute axes the opened DirectInput device reports. Read checks an axis
        /// here before giving it a slot, so axis order stays fixed and missing axes leave no gaps.
        /// </summary>
        static private HashSet<JoystickOffset> di_existingAxisOffsets = null;
        static private HashSet<JoystickOffset> di_existingPOVOffsets = null;

        /// <summary>
        /// Reports only whether enumeration threw. The exception is dropped, and devices then keeps
        /// whatever entries were added before the throw.
        /// </summary>
        static public bool Init()
        {
            try
            {
                JoystickHelper.SearchDevices();
            }
            catch (Exception e)
            {
                return false;
            }
            return true;
        }

        static public List<JoystickDevice> SearchDevices()
        {
            // DirectInput entries are added first, then XInput ones, each in the order they are
            // found.
            JoystickHelper.devices = new List<JoystickDevice>();

            JoystickHelper.SearchDirectInputDevices(JoystickHelper.devices);
            JoystickHelper.SearchXInputDevices(JoystickHelper.devices);

            return JoystickHelper.devices;
        }

        private static void SearchXInputDevices(List<JoystickDevice> list)
        {
            // XInput has exactly four user slots. Each one is probed, and only connected
            // controllers are listed.
            Controller[] xinputControllers = new Controller[]
            {
                new Controller(UserIndex.One),
                new Controller(UserIndex.Two),
                new Controller(UserIndex.Three),
                new Controller(UserIndex.Four)
            };

            foreach (Controller c in xinputControllers)
            {
                if (c.IsConnected)
                {
                    JoystickDevice j = new JoystickDevice();
                    j.Type = JoystickType.XInput;
                    // Name and Id are both the slot text, and Use later receives this Id as its
                    // guid argument to find this entry again.
                    j.Name = "XInput " + c.UserIndex.ToString();
                    j.Id = "XInput " + c.UserIndex.ToString();
                    j.Controller = c;
                    list.Add(j);
                }
            }
        }

        private static void SearchDirectInputDevices(List<JoystickDevice> list)
        {
            // Gamepads, joysticks and driving devices are enumerated in three passes with the same
            // mapping. Id is the instance GUID as text, which Use parses back with new Guid.
            var directInput_GameControllers = directInput.GetDevices(DeviceType.Gamepad, DeviceEnumerationFlags.AttachedOnly);
            foreach (var device in directInput_GameControllers) 
            {
                JoystickDevice joystickDevice = new JoystickDevice();
                joystickDevice.Type = JoystickType.DirectInput;
                joystickDevice.Name = device.InstanceName;
                joystickDevice.Id = device.InstanceGuid.ToString();
                joystickDevice.Device = device;
                list.Add(joystickDevice);
            }

            var directInput_Joysticks = directInput.GetDevices(DeviceType.Joystick, DeviceEnumerationFlags.AttachedOnly);
            foreach (var device in directInput_Joysticks)
            {
                JoystickDevice joystickDevice = new JoystickDevice();
                joystickDevice.Type = JoystickType.DirectInput;
                joystickDevice.Name = device.InstanceName;
                joystickDevice.Id = device.InstanceGuid.ToString();
                joystickDevice.Device = device;
                list.Add(joystickDevice);
            }

            var directInput_Driving = directInput.GetDevices(DeviceType.Driving, DeviceEnumerationFlags.AttachedOnly);
            foreach (var device in directInput_Driving)
            {
                JoystickDevice joystickDevice = new JoystickDevice();
                joystickDevice.Type = JoystickType.DirectInput;
                joystickDevice.Name = device.InstanceName;
                joystickDevice.Id = device.InstanceGuid.ToString();
                joystickDevice.Device = device;
                list.Add(joystickDevice);
            }
        }

        /// <summary>
        /// The XInput controller owns nothing that needs disposing, so dropping the reference is
        /// enough to make Read stop using it.
        /// </summary>
        public static void Release()
        {
            if (directInputJoystick != null)
            {
                try
                {
                    directInputJoystick.Unacquire();
                    directInputJoystick.Dispose();
                    directInputJoystick = null;
                }
                catch
                {
                }
            }
            if (xinputController != null)
            {
                xinputController = null;
            }
        }

        public static void Use(JoystickType type, string guid)
        {
            // The previous device is closed first so the static fields never refer to two devices
            // at once.
            JoystickHelper.Release();

            switch (type)
            {
                case JoystickType.DirectInput:
                    try
                    {
                        directInputJoystick = new SharpDX.DirectInput.Joystick(directInput, new Guid(guid));
                        // DirectInput accepts buffer size and dead zone changes while the device
                        // is unacquired, so they are set before Acquire.
                        directInputJoystick.Properties.BufferSize = 128;
                        directInputJoystick.Properties.DeadZone = 512;
                        directInputJoystick.Acquire();

                        Capabilities caps = directInputJoystick.Capabilities;

                        axisCount = caps.AxeCount;
                        buttonsCount = caps.ButtonCount;

                        // Both offset sets are rebuilt for each opened device, so Read only sees
                        // the axes of the current one.
                        di_existingAxisOffsets = new HashSet<JoystickOffset>();
                        foreach (var deviceObject in directInputJoystick.GetObjects(DeviceObjectTypeFlags.AbsoluteAxis))
                            di_existingAxisOffsets.Add((JoystickOffset)deviceObject.Offset);

                        di_existingPOVOffsets = new HashSet<JoystickOffset>();
                        foreach (var deviceObject in directInputJoystick.GetObjects(DeviceObjectTypeFlags.PointOfViewController))
                            di_existingPOVOffsets.Add((JoystickOffset)deviceObject.Offset);

                        // Set only after every step above has succeeded; on failure, currentType
                        // keeps its earlier value.
                        JoystickHelper.currentType = JoystickType.DirectInput;
                    }
                    catch (Exception e)
                    {
                        // The half-built joystick is disposed and nulled so that Read, which
                        // checks for null, does not poll it.
                        directInputJoystick?.Dispose();
                        directInputJoystick = null;
                        onLog?.Invoke("Joystick use failed: " + e.Message);
                    }
                    break;

                case JoystickType.XInput:
                    try
                    {
                        // GetItemById returns null for an unknown id, so the .Controller access
                        // throws and is handled by the catch below.
                        xinputController = JoystickDevice.GetItemById(devices, guid).Controller;

                        // Fixed counts for an XInput gamepad: two sticks with two axes each, plus
                        // two triggers.
                        axisCount = 6;
                        buttonsCount = 14;

                        JoystickHelper.currentType = JoystickType.XInput;
                    }
                    catch (Exception e)
                    {
                        onLog?.Invoke("Joystick use failed: " + e.Message);
                    }
                    break;

                default:
                    // Release has already run, so any other type leaves no device open.
                    JoystickHelper.currentType = JoystickType.None;
                    break;
            }
        }

        /// <summary>
        /// Shifts an unsigned DirectInput axis reading into the signed range used for the sticks.
        /// Raw 0 gives -32767 and 32767 gives 0. Raw 65535 gives 32768, which is clamped to 32767
        /// so the cast to short cannot wrap to -32768.
        /// </summary>
        static private short NormalizeValue(int raw_value)
        {
            //-32767-+32767
            
            int value = raw_value - 32767;
            if (value > 32767)
                value = 32767;

            return (short)value;
        }

        static public JoystickValuesNew Read()
        {
            // XInput is checked first, although after Use only one of the two fields is non-null.
            // A disconnected controller makes Read return null instead of the shared values.
            if (xinputController != null)
            {
                if (!xinputController.IsConnected) return null;

                State state = xinputController.GetState();

                // Stick values of -32768 are raised to -32767 so both directions span the same
                // magnitude.
                JoystickHelper.joystickValues.axis[0] = (short)((state.Gamepad.LeftThumbX < -32767) ? -32767 : (state.Gamepad.LeftThumbX));
                JoystickHelper.joystickValues.axis[1] = (short)((state.Gamepad.LeftThumbY < -32767) ? -32767 : (state.Gamepad.LeftThumbY));
                JoystickHelper.joystickValues.axis[2] = (short)((state.Gamepad.RightThumbX < -32767) ? -32767 : (state.Gamepad.RightThumbX));
                JoystickHelper.joystickValues.axis[3] = (short)((state.Gamepad.RightThumbY < -32767) ? -32767 : (state.Gamepad.RightThumbY));
                // Triggers are copied without scaling, so they stay in 0..255 instead of the stick
                // range.
                JoystickHelper.joystickValues.axis[4] = (short)(state.Gamepad.LeftTrigger);
                JoystickHelper.joystickValues.axis[5] = (short)(state.Gamepad.RightTrigger);
                JoystickHelper.joystickValues.axis_real_count = 6;

                // The XInput button flags are used directly as the bit mask.
                JoystickHelper.joystickValues.buttons = (uint)state.Gamepad.Buttons;
            }
            else if (directInputJoystick != null)
            {
                // Poll refreshes the device before its current state is read.
                directInputJoystick.Poll();
                var state = directInputJoystick.GetCurrentState();

                // ch is the next free slot. Each axis present on the device takes the next slot,
                // in this fixed order.
                int ch = 0;

                if (di_existingAxisOffsets.Contains(JoystickOffset.X)) JoystickHelper.joystickValues.axis[ch++] = JoystickHelper.NormalizeValue(state.X);
                if (di_existingAxisOffsets.Contains(JoystickOffset.Y)) JoystickHelper.joystickValues.axis[ch++] = JoystickHelper.NormalizeValue(state.Y);
                if (di_existingAxisOffsets.Contains(JoystickOffset.Z)) JoystickHelper.joystickValues.axis[ch++] = JoystickHelper.NormalizeValue(state.Z);
                if (di_existingAxisOffsets.Contains(JoystickOffset.RotationX)) JoystickHelper.joystickValues.axis[ch++] = JoystickHelper.NormalizeValue(state.RotationX);
                if (di_existingAxisOffsets.Contains(JoystickOffset.RotationY)) JoystickHelper.joystickValues.axis[ch++] = JoystickHelper.NormalizeValue(state.RotationY);
                if (di_existingAxisOffsets.Contains(JoystickOffset.RotationZ)) JoystickHelper.joystickValues.axis[ch++] = JoystickHelper.NormalizeValue(state.RotationZ);


                if (di_existingAxisOffsets.Contains(JoystickOffset.ForceX)) JoystickHelper.joystickValues.axis[ch++] = JoystickHelper.NormalizeValue(state.ForceX);
                if (di_existingAxisOffsets.Contains(JoystickOffset.ForceY)) JoystickHelper.joystickValues.axis[ch++] = JoystickHelper.NormalizeValue(state.ForceY);
                if (di_existingAxisOffsets.Contains(JoystickOffset.ForceZ)) JoystickHelper.joystickValues.axis[ch++] = JoystickHelper.NormalizeValue(state.ForceZ);

                if (di_existingAxisOffsets.Contains(JoystickOffset.TorqueX)) JoystickHelper.joystickValues.axis[ch++] = JoystickHelper.NormalizeValue(state.TorqueX);
                if (di_existingAxisOffsets.Contains(JoystickOffset.TorqueY)) JoystickHelper.joystickValues.axis[ch++] = JoystickHelper.NormalizeValue(state.TorqueY);
                if (di_existingAxisOffsets.Contains(JoystickOffset.TorqueZ)) JoystickHelper.joystickValues.axis[ch++] = JoystickHelper.NormalizeValue(state.TorqueZ);

                // Sliders are read by array index. If indexing fails, the slot is still used and
                // set to 0 so later slots do not shift.
                if (di_existingAxisOffsets.Contains(JoystickOffset.Sliders0))
                {
                    try { JoystickHelper.joystickValues.axis[ch] = JoystickHelper.NormalizeValue(state.Sliders[0]); } catch { JoystickHelper.joystickValues.axis[ch] = 0; }
                    ch++;
                }
                if (di_existingAxisOffsets.Contains(JoystickOffset.Sliders1))
                {
                    try { JoystickHelper.joystickValues.axis[ch] = JoystickHelper.NormalizeValue(state.Sliders[1]); } catch { JoystickHelper.joystickValues.axis[ch] = 0; }
                    ch++;
                }
                if (di_existingAxisOffsets.Contains(JoystickOffset.VelocitySliders0))
                {
                    try {  JoystickHelper.joystickValues.axis[ch] =  JoystickHelper.NormalizeValue(state.VelocitySliders[0]); } catch { JoystickHelper.joystickValues.axis[ch] = 0; }
                    ch++;
                }
                if (di_existingAxisOffsets.Contains(JoystickOffset.VelocitySliders1))
                {
                    try { JoystickHelper.joystickValues.axis[ch] = JoystickHelper.NormalizeValue(state.VelocitySliders[1]); } catch { JoystickHelper.joystickValues.axis[ch] = 0; }
                    ch++;
                }

                // Only the first hat is used, and it becomes two axis slots: this one for
                // left/right and the next for up/down. Angles are in hundredths of a degree, with
                // -1 meaning centred. For example, 22500 gives -32767 here.
                if (state.PointOfViewControllers.Length > 0)
                {
                    int pov = state.PointOfViewControllers[0];
                    Log.Show("POV " + pov.ToString());
                    // Diagonal angles such as 4500 take the horizontal part of the direction; 36000
                    // and above, which some drivers report for a centred hat, read as centred.
                    try { switch (state.PointOfViewControllers[0])
                        {
                            case -1: JoystickHelper.joystickValues.axis[ch] = 0; break;
                            case 9000: JoystickHelper.joystickValues.axis[ch] = (short)(32767); break;
                            case 27000: JoystickHelper.joystickValues.axis[ch] = (short)(-32767); break;
                            default: JoystickHelper.joystickValues.axis[ch] = (short)((pov > 0 && pov < 18000) ? 32767 : ((pov > 18000 && pov < 36000) ? -32767 : 0)); break;
                        }
                    } catch { JoystickHelper.joystickValues.axis[ch] = 0; }
                    ch++;
                }

                // Up/down channel: 0 gives +32767 and 18000 gives -32767. In the default branch,
                // 4500 gives +32767, 13500 gives -32767, and 36000 or above gives 0.
                if (state.PointOfViewControllers.Length > 0)
                {
                    try
                    {
                        switch (state.PointOfViewControllers[0])
                        {
                            case -1: JoystickHelper.joystickValues.axis[ch] = 0; break;
                            case 0: JoystickHelper.joystickValues.axis[ch] = (short)(32767); break;
                            case 18000: JoystickHelper.joystickValues.axis[ch] = (short)(-32767); break;
                            default:
                                int povUd = state.PointOfViewControllers[0];
                                JoystickHelper.joystickValues.axis[ch] = (short)((povUd < 9000 || (povUd > 27000 && povUd < 36000)) ? 32767 : ((povUd > 9000 && povUd < 27000) ? -32767 : 0));
                                break;
                        }
                    }
                    catch { JoystickHelper.joystickValues.axis[ch] = 0; }
                    ch++;
                }

                // Tells callers how many leading slots this read filled.
                JoystickHelper.joystickValues.axis_real_count = ch;

                // Button i sets bit i of the mask; for example, pressed buttons 0 and 2 give 5.
                uint btn = 0x00;
                for (int i = 0; i < state.Buttons.Length; i++)
                {
                    int val = state.Buttons[i] ? 1 : 0;
                    btn |= (uint)(val << i);
                }
                JoystickHelper.joystickValues.buttons = btn;
            }
            return JoystickHelper.joystickValues;
        }
    }

    public enum JoystickType
    {
        None,
        DirectInput,
        XInput
    }

    /// <summary>
    /// Describes one listed device. Device is filled for DirectInput entries and Controller for
    /// XInput ones, and Id is the string Use expects for that type.
    /// </summary>
    public class JoystickDevice
    {
        public JoystickType Type;
        public DeviceInstance Device;
        public Controller Controller;

        public string Name { get; set; }
        public string Id { get; set; }

        /// <summary>
        /// Linear search that returns the first entry with an equal Id, or null when none matches.
        /// </summary>
        static public JoystickDevice GetItemById(List<JoystickDevice> list, string id)
        {
            foreach (JoystickDevice j in list)
            {
                if (j.Id == id) return j;
            }           
            return null;
        }
    }

    public class JoystickValuesNew
    {
        public short[] axis = null;
        public int axis_real_count = 0;
        public UInt32 buttons = 0;

        public JoystickValuesNew()
        {
            // 18 slots is the most Read can fill: 16 axis kinds plus the two hat channels.
            axis = new short[18];
        }

        /// <summary>
        /// Forces value to 0 or 1, clears bit id, then sets it from value. For example, id 3 with
        /// value 5 clears bit 3 and then ORs in 8.
        /// </summary>
        public void SetButton(int id, int value)
        {
            value = (value == 0) ? 0 : 1;
            UInt32 tmp = ~(0x01U << id);
            buttons = buttons & tmp;
            buttons = buttons | ((UInt32)(value << id));
        }

        /// <summary>
        /// Lists only the first axis_real_count axis slots, and prints the button mask as a decimal
        /// number.
        /// </summary>
        public string ToString()
        {
            string str = "";
            str += "Buttons: " + buttons.ToString() + " ";
            str += " Axis count: " + axis_real_count.ToString() + " ";
            for (int i=0; i< axis_real_count; i++)
            {
                str += "[" + i.ToString() + "]" + axis[i].ToString() + " ";
            }
            return str;
        }
    }
}
