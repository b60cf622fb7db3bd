// Stand-in for Gst.Video.VideoOverlayAdapter of the gstreamer-sharp binding (not served for
// net48 here). Only the members TalroLix calls: the window handle is kept, nothing is drawn.

using System;

namespace Gst.Video
{
    public class VideoOverlayAdapter
    {
        public VideoOverlayAdapter(IntPtr raw)
        {
        }

        /// <summary>A ulong, as Camera.cs assigns (ulong)(long)hwnd and 0.</summary>
        public ulong WindowHandle { get; set; }

        public void HandleEvents(bool handle_events)
        {
        }

        public void Expose()
        {
        }
    }
}
