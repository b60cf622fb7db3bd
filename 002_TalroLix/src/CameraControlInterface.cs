using System.Windows.Input;

namespace TalroLix
{
    /// <summary>
    /// Keys of the viewer that Overlay.Window_Key hands to the camera panel shown.
    /// </summary>
    public enum CustomKey
    {
        NONE,
        MOVE_LEFT,
        MOVE_RIGHT,
        MOVE_UP,
        MOVE_DOWN,
        REC_SHOT,
        PHOTO_VIDEO,
        ZOOM_IN,
        ZOOM_OUT,
        FOCUSING,
        MENU
    }

    /// <summary>
    /// What Overlay and PacketParser call on the camera panel chosen by the device's app type.
    /// </summary>
    public interface CameraControlInterface
    {
        void Parse(byte[] data);
        void ParseBinary(byte[] data);
        void ParseKey(CustomKey key, KeyEventArgs args);
        void ShowCameraSettings();
        void onMouseMoveUniversal(int X, int Y, uint button);
        void onMouseDownUniversal(int X, int Y, uint button);
        void onMouseUpUniversal(int X, int Y, uint button);
        void onMouseWheelUniversal(int Rotation);
    }
}
