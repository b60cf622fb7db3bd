// Stand-in for Gst.Base.BaseSink of the gstreamer-sharp binding (not served for net48 here).
// Only the members TalroLix calls; the flags are kept and nothing else is done with them.

namespace Gst.Base
{
    public class BaseSink : Element
    {
        protected BaseSink(string name) : base(name)
        {
        }

        public bool Sync { get; set; }

        public bool Async { get; set; }

        public bool AsyncEnabled { get; set; }

        public bool EnableLastSample { get; set; }
    }
}
