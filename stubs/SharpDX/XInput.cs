// Stand-in for SharpDX.XInput (not served by the NuGet registry here). Only the members
// JoystickHelper.cs calls. No controller is attached: IsConnected is false and GetState gives
// a zeroed state.

namespace SharpDX.XInput
{
    public enum UserIndex
    {
        One,
        Two,
        Three,
        Four
    }

    /// <summary>No button names are used by the callers; the zeroed state has none pressed.</summary>
    [System.Flags]
    public enum GamepadButtonFlags : ushort
    {
    }

    public struct Gamepad
    {
        public GamepadButtonFlags Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short LeftThumbX;
        public short LeftThumbY;
        public short RightThumbX;
        public short RightThumbY;
    }

    public struct State
    {
        public Gamepad Gamepad;
    }

    public class Controller
    {
        public Controller(UserIndex userIndex)
        {
            UserIndex = userIndex;
        }

        public UserIndex UserIndex { get; }

        public bool IsConnected
        {
            get { return false; }
        }

        public State GetState()
        {
            return new State();
        }
    }
}
