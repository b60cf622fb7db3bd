using System.Diagnostics;
using System.Timers;

namespace TalroLix
{
    /// <summary>
    /// Captures the local microphone with an external gst-launch process that sends Opus RTP to a
    /// local UDP socket; each packet received there is passed to NetworkHelper.SendAudioBack.
    /// </summary>
    public static class Microphone
    {
        private const string appName = "gst-launch-1.0.exe";

        public static bool Enabled = false;
        public static bool Active = false;

        private static bool ShowDebug = false;

        private static Process process = null;
        private static Timer timer = null;

        private static UDPClient udpClient = null;

        public static void Init()
        {
            Log.Show("Microphone init");

            udpClient = new UDPClient();
            udpClient.onReceive += UdpClient_onReceive; ;
            // Port 0 lets the system pick a free port; the pipeline is pointed at whatever
            // GetLocalPort returns.
            udpClient.Init(0);
            udpClient.Start();

            // Once started, the timer polls every second and restarts the capture process if it
            // has exited.
            timer = new Timer(1000);
            timer.Elapsed += Timer_Elapsed; ;

            if (Enabled) { Enable(); }
        }

        public static void Close()
        {
            if(timer != null)
            {
                timer.Stop();
                timer.Elapsed -= Timer_Elapsed;
                timer.Dispose();
                timer = null;
            }

            if(udpClient != null)
            {
                udpClient.Stop();
                udpClient.Close();
                udpClient = null;
            }

            Stop();

            Log.Show("Microphone closed");
        }

        /// <summary>
        /// Requires Init first; timer and udpClient are null before it.
        /// </summary>
        public static void Enable()
        {
            Enabled = true;

            timer.Start();

            Log.Show("Microphone enabled on UDP port " + udpClient.GetLocalPort());
        }

        public static void Disable()
        {
            if (!Enabled)
                return;

            Enabled = false;

            timer.Stop();

            Stop();

            Log.Show("Microphone disabled");
        }

        public static void Start()
        {
            // At most one capture process runs; a live process makes Start a no-op.
            if (process != null)
                if (!process.HasExited)
                    return;

            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = "gstreamer\\bin\\gst-launch-1.0.exe";

            string gstAudioSrc = "wasapisrc do-timestamp=true loopback=false low-latency=false provide-clock=true use-audioclient3=false ! queue ! audioconvert ! audioresample ! opusenc bitrate=64000 ! rtpopuspay ! queue ! udpsink host=127.0.0.1 port=" + udpClient.GetLocalPort();

            // Flags keep this child from forking or rewriting the shared registry cache.
            info.Arguments = "--gst-disable-registry-fork --gst-disable-registry-update " +
                             gstAudioSrc;

            try
            {
                if (!ShowDebug) { info.CreateNoWindow = true; info.WindowStyle = ProcessWindowStyle.Hidden; }
                info.UseShellExecute = false;

                process = new Process();
                process.StartInfo = info;
                process.Start();

                Active = true;
                Log.Show("Microphone started");
            }
            catch { process = null; }
        }

        public static void Stop()
        {
            if (process != null)
            {
                // Each step is tried on its own so a process that has already exited still gets
                // disposed and cleared.
                try { process.CloseMainWindow(); } catch { }
                try
                {
                    process.Kill();
                }
                catch { }
                try { process.Dispose(); } catch { }

                process = null;
                Active = false;

                Log.Show("Microphone stopped");
            }
        }
        private static void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (Enabled)
            {
                if (process != null)
                    if (!process.HasExited)
                        return;

                Start();
            }
        }

        private static void UdpClient_onReceive(byte[] message, string host, int port)
        {
            NetworkHelper.SendAudioBack(message);
        }
    }
}
