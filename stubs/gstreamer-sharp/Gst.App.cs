// Stand-in for Gst.App.AppSink of the gstreamer-sharp binding (not served for net48 here).
// Only the members TalroLix calls. No media flows, so NewSample is never raised.

namespace Gst.App
{
    public class NewSampleArgs : GLib.SignalArgs
    {
    }

    public delegate void NewSampleHandler(object o, NewSampleArgs args);

    public class AppSink : Base.BaseSink
    {
        public AppSink(string name) : base(name)
        {
        }

        public bool Drop { get; set; }

#pragma warning disable CS0067 // never raised: the stand-in decodes no media
        public event NewSampleHandler NewSample;
#pragma warning restore CS0067
    }
}
