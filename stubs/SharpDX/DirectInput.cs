// Stand-in for SharpDX.DirectInput (not served by the NuGet registry here). Only the members
// JoystickHelper.cs calls. No controller is attached: GetDevices lists none, a Joystick reports
// no axes, buttons or objects, and GetCurrentState gives a neutral state.

using System;
using System.Collections.Generic;

namespace SharpDX.DirectInput
{
    public enum DeviceType
    {
        Gamepad,
        Joystick,
        Driving
    }

    public enum DeviceEnumerationFlags
    {
        AttachedOnly
    }

    public enum DeviceObjectTypeFlags
    {
        AbsoluteAxis,
        PointOfViewController
    }

    public enum JoystickOffset
    {
        X,
        Y,
        Z,
        RotationX,
        RotationY,
        RotationZ,
        ForceX,
        ForceY,
        ForceZ,
        TorqueX,
        TorqueY,
        TorqueZ,
        Sliders0,
        Sliders1,
        VelocitySliders0,
        VelocitySliders1
    }

    public class DirectInput
    {
        /// <summary>No device is attached: always an empty list.</summary>
        public IList<DeviceInstance> GetDevices(DeviceType deviceType, DeviceEnumerationFlags flags)
        {
            return new List<DeviceInstance>();
        }
    }

    public class DeviceInstance
    {
        public string InstanceName { get; internal set; }

        public Guid InstanceGuid { get; internal set; }
    }

    public class DeviceProperties
    {
        public int BufferSize { get; set; }

        public int DeadZone { get; set; }
    }

    public class Capabilities
    {
        public int AxeCount { get; internal set; }

        public int ButtonCount { get; internal set; }
    }

    public class DeviceObjectInstance
    {
        public int Offset { get; internal set; }
    }

    /// <summary>
    /// All axes 0, no button pressed and every point-of-view hat centred (-1). The arrays have
    /// the sizes of a DirectInput joystick state: 2 sliders, 2 velocity sliders, 4 hats and
    /// 128 buttons, so JoystickHelper.Read never indexes past them.
    /// </summary>
    public class JoystickState
    {
        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        public int RotationX { get; }
        public int RotationY { get; }
        public int RotationZ { get; }
        public int ForceX { get; }
        public int ForceY { get; }
        public int ForceZ { get; }
        public int TorqueX { get; }
        public int TorqueY { get; }
        public int TorqueZ { get; }

        public int[] Sliders { get; } = new int[2];
        public int[] VelocitySliders { get; } = new int[2];
        public int[] PointOfViewControllers { get; } = new int[] { -1, -1, -1, -1 };
        public bool[] Buttons { get; } = new bool[128];
    }

    public class Joystick : IDisposable
    {
        public Joystick(DirectInput directInput, Guid deviceGuid)
        {
        }

        public DeviceProperties Properties { get; } = new DeviceProperties();

        public Capabilities Capabilities { get; } = new Capabilities();

        public void Acquire()
        {
        }

        public void Unacquire()
        {
        }

        public void Poll()
        {
        }

        /// <summary>The device reports no objects: always an empty list.</summary>
        public IList<DeviceObjectInstance> GetObjects(DeviceObjectTypeFlags deviceObjectTypeFlag)
        {
            return new List<DeviceObjectInstance>();
        }

        public JoystickState GetCurrentState()
        {
            return new JoystickState();
        }

        public void Dispose()
        {
        }
    }
}
