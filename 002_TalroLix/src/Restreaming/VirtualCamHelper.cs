/*
 * Passes raw frame bytes to a native virtual webcam bridge. Init reads the static settings,
 * allocates one fixed unmanaged frame buffer, and opens the bridge only when Enabled is true. The
 * result is stored in IsAvailable and drives the overlay caption. Send copies each frame into that
 * buffer before handing it to the bridge. Close shuts the bridge and frees the buffer, after which
 * Send returns early, so Init must run before frames are sent.
 */
using System;

namespace TalroLix.Restreaming
{
    using System;
    using System.Runtime.InteropServices;

    public static class VirtualCamHelper
    {
        public static bool Enabled = false;
        public static string Resolution = null;
        public static int Framerate = 0;
        public static bool FixColor = false;
        public static bool IsAvailable = false;

        [DllImport(@"VirtualCamBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int OBSBridgeInit(int width, int height, int fps, int delay);

        [DllImport(@"VirtualCamBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void OBSBridgeClose();

        [DllImport(@"VirtualCamBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void OBSBridgeSend(IntPtr bufPtr, int len);

        [DllImport(@"VirtualCamBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void OBSBridgeSetColorFix(int value);

        public static long FrameCounter = 0;
        static IntPtr unmanagedArray = IntPtr.Zero;
        private static int MAX_WIDTH = 4096;
        private static int MAX_HEIGHT = 2160;


        public static void Init()
        {
            int width = GetWidth();
            int height = GetHeight();
            int fps = Framerate;
            int delay = 1;
            
            FrameCounter = 0;
            // Sized for the largest supported frame at four bytes per pixel: 4096 × 2160 × 4 =
            // 35,389,440 bytes. This buffer is allocated whether or not Enabled is set.
            unmanagedArray = Marshal.AllocHGlobal(MAX_WIDTH * MAX_HEIGHT * 4);
            // The colour-fix flag goes to the bridge before, and independently of, the Enabled
            // check.
            SetColorFix(FixColor ? 1 : 0);

            if (Enabled == true)
            {
                Log.Show("OBSBridgeInit " + width + "x" + height + "@" + fps + " delay " + delay);
                // Only a native return value of 1 counts as success; any other value leaves
                // IsAvailable false.
                IsAvailable = OBSBridgeInit(width, height, fps, delay) == 1;
                Log.Show("OBSBridgeInit done, IsAvailable = " + IsAvailable);
            }
            else
            {
                IsAvailable = false;
            }

            if (IsAvailable == true)
            {
                string captionText = "Virtual Webcam " + Resolution + " @" + Framerate;
                Log.Show("VirtualCam available");
                Status.overlay.ShowLocaVcamStatus(captionText);
            }
            else
            {
                Log.Show("VirtualCam NOT available");
                Status.overlay.ShowLocaVcamStatus("");

            }
        }

        public static void Close()
        {
            OBSBridgeClose();
            Marshal.FreeHGlobal(unmanagedArray);
            unmanagedArray = IntPtr.Zero;
        }

        public static bool sendBusy = false;
        public static void Send(byte[] data)
        {
            // The buffer is zero before Init and after Close, so frames are dropped then.
            if (unmanagedArray == IntPtr.Zero) { return; };

            // sendBusy is true only while the copy and the native send are running.
            sendBusy = true;
            // data.Length must not exceed the buffer size allocated in Init.
            Marshal.Copy(data, 0, unmanagedArray, data.Length);
            OBSBridgeSend(unmanagedArray, data.Length);
            FrameCounter++;
            sendBusy = false;
        }

        public static int GetWidth()
        {
            int width = 640;
            if (string.IsNullOrEmpty(Resolution) == false)
            {
                try
                {
                    // "1280x720" yields "1280". Convert.ToInt16 caps accepted values at 32767, and
                    // any parse failure falls back to 640.
                    width = Convert.ToInt16(Resolution.Split('x')[0]);
                }
                catch
                {
                    width = 640;
                }
            }

            return width;
        }

        public static int GetHeight()
        {
            int height = 400;
            if (string.IsNullOrEmpty(Resolution) == false)
            {
                try
                {
                    // A string without an 'x', such as "1280", throws on index 1 and falls back to
                    // 400.
                    height = Convert.ToInt16(Resolution.Split('x')[1]);
                }
                catch
                {
                    height = 400;
                }
            }

            return height;
        }

        public static void SetColorFix(int value)
        {
            OBSBridgeSetColorFix(value);
        }
    }
}
