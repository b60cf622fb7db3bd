/*
 * Keeps two external processes alive while Enabled is set: the mediamtx server, and a GStreamer
 * pipeline that reads H.264 from local UDP port 5005 and publishes it over RTSP to the server's
 * /stream path on localhost. Init starts two independent one-second timers. On each tick one timer
 * starts or stops the pipeline and the other starts or stops the server, so clearing Enabled shuts
 * both down within about a second. The server's standard output is captured line by line into
 * output_text, newest line first. An overlay icon follows the pipeline's running state.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Controls;
using System.Windows;

namespace TalroLix.Restreaming
{
    public static class MediaMTX
    {   // class to run mediamtx server and daemon for sending data to it
        public const int RESTREAM_PORT = 5005;
        private const string appName = "gst-launch-1.0.exe";
        public static  bool rtmp_started = false;
        public static PlayerWindow player;
        private static System.Timers.Timer timer;
        private static System.Timers.Timer timer2;
        private static System.Diagnostics.Process process;
        private static System.Diagnostics.Process processServer;
        public static bool Enabled = false;
        public static bool DebugEnabled = false;
        /// <summary>
        /// Server log text, newest line first; it is emptied when the server is started or stopped
        /// and when it grows past 100000 characters.
        /// </summary>
        public static string output_text = "";

        /// <summary>
        /// Must run before Enabled has any effect, because only the timer ticks launch or stop the
        /// processes.
        /// </summary>
        public static void Init( PlayerWindow _player)
        {
            Log.Show("MediaMTX Init");
            player = _player;
            timer = new System.Timers.Timer(1000);
            timer.Elapsed += timer_Tick;
            timer.Start();
            timer2 = new System.Timers.Timer(1000);
            timer2.Elapsed += timer2_Tick;
            timer2.Start();
        }

        /// <summary>
        /// Enabled is cleared first so that a tick firing during shutdown stops the processes
        /// instead of relaunching them.
        /// </summary>
        public static void Close()
        {
            Enabled = false;
            ClearOutput();

            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }

            StopDaemon();
            StopServer();
        }

        /// <summary>
        /// Runs on a thread-pool thread once per second; StartDaemon returns at once while the
        /// pipeline is alive, so a tick only relaunches it after it has exited or was never
        /// started.
        /// </summary>
        private static void timer_Tick(object sender, System.EventArgs e)
        {   //Выполняется при каждом тике таймера
            if (Enabled)
            {
                StartDaemon();
                return;
            }

            StopDaemon();
        }

        private static void timer2_Tick(object sender, System.EventArgs e)
        {   //Выполняется при каждом тике таймера
            if (Enabled)
            {
                StartServer();
                return;
            }

            StopServer();
        }

        private static void StartDaemon()
        {
            if (process != null)
                if (!process.HasExited)
                    return;

            Log.Show("Start MediaMTX feeding");

            System.Diagnostics.ProcessStartInfo pi = new System.Diagnostics.ProcessStartInfo();
            pi.FileName = "gstreamer\\bin\\" + appName;
            // udpsrc listens on RESTREAM_PORT with a 100000000-byte receive buffer and stamps
            // buffers on arrival; -e makes gst-launch send end-of-stream on interrupt.
            pi.Arguments = "--gst-disable-registry-fork --gst-disable-registry-update -e -v udpsrc port=" + RESTREAM_PORT.ToString() + " buffer-size=100000000 do-timestamp=true ! ";
            // config-interval=1 reinserts SPS/PPS every second so the receiving side can start
            // decoding at any point in the stream.
            pi.Arguments += "h264parse config-interval=1 ! ";
            pi.Arguments += "queue ! ";
            pi.Arguments += "rtspclientsink protocols=tcp name=s location=rtsp://localhost:8554/stream";
            Log.Show(pi.Arguments);
            try
            {
                // DebugEnabled leaves the console window visible so the -v output can be watched.
                if (!DebugEnabled)
                {
                    pi.CreateNoWindow = true;
                    pi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                }
                pi.UseShellExecute = false;
                process = new System.Diagnostics.Process();
                process.StartInfo = pi;
                process.Start();

                ShowIcon(true);
            }
            catch (Exception ex)
            {
                Log.Show("MediaMTX feeding failed: " + ex);
                process = null;
            }
        }

        /// <summary>
        /// Each teardown step has its own try, so a process that has already exited or has no
        /// window is still killed and disposed; clearing process lets the next StartDaemon launch a
        /// fresh one.
        /// </summary>
        public static void StopDaemon()
        {
            if (process == null)
                return;

            Log.Show("Stop MediaMTX feeding");

            try
            {
                process.CloseMainWindow();
            }
            catch
            {
            }

            try
            {
                process.Kill();
            }
            catch
            {
            }

            try
            {
                process.Dispose();
            }
            catch
            {
            }

            process = null;

            ShowIcon(false);
        }

        /// <summary>
        /// Unlike StartDaemon this waits in WaitForExit, so the timer thread that launched the
        /// server stays blocked until mediamtx exits or StopServer kills it; ticks arriving
        /// meanwhile run on other threads and return at the HasExited check.
        /// </summary>
        private static void StartServer()
        {
            if (processServer != null)
                if (!processServer.HasExited)
                    return;

            ClearOutput();

            Log.Show("Start MediaMTX server");

            System.Diagnostics.ProcessStartInfo pi = new System.Diagnostics.ProcessStartInfo();
            pi.FileName = "mediamtx\\mediamtx.exe";
            pi.Arguments = "";
            // Relative paths used by the server resolve inside the mediamtx folder.
            pi.WorkingDirectory = "mediamtx";
            try
            {
                pi.CreateNoWindow = true;
                pi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                pi.UseShellExecute = false;
                // Redirected output is read asynchronously after BeginOutputReadLine and delivered
                // one line per OnOutputDataReceived call.
                pi.RedirectStandardOutput = true;
                processServer = new System.Diagnostics.Process();
                processServer.StartInfo = pi;
                processServer.OutputDataReceived += OnOutputDataReceived;
                processServer.Start();
                processServer.BeginOutputReadLine();   
                processServer.WaitForExit();
            }
            catch (Exception ex)
            {
                Log.Show("MediaMTX server failed: " + ex);
                processServer = null;
                return;
            }
        }

        /// <summary>
        /// The output handler is detached before the kill so no further lines are appended after
        /// the log text is cleared below.
        /// </summary>
        public static void StopServer()
        {
            if (processServer != null)
            {
                Log.Show("Stop MediaMTX server");

                try
                {
                    processServer.OutputDataReceived -= OnOutputDataReceived;
                }
                catch
                {
                }

                try
                {
                    processServer.CloseMainWindow();
                }
                catch
                {
                }

                try
                {
                    processServer.Kill();
                }
                catch
                {
                }

                try
                {
                    processServer.Dispose();
                }
                catch
                {
                }

                processServer = null;
            }

            ClearOutput();
        }

        private static void ClearOutput()
        {
            output_text = "";
        }

        /// <summary>
        /// Drops the first 11 characters of each line and prepends the rest. A line shorter than 11
        /// characters, or the null Data that ends the stream, throws inside the try and is ignored.
        /// Past 100000 characters the whole text is emptied rather than trimmed.
        /// </summary>
        private static void DisplayOutput(string output)
        {
            try
            {
                output = output.Substring(11);
                output_text = output + "\r\n" + output_text;
                if (output_text.Length > 100000)
                    output_text = "";
            }
            catch
            {
            }
        }

        private static void OnOutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            DisplayOutput(e.Data);
        }

        /// <summary>
        /// The overlay belongs to the UI thread, so the visibility change is posted to the
        /// application dispatcher instead of being done on the calling timer thread.
        /// </summary>
        private static void ShowIcon(bool state)
        {
            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                if (!state)
                {
                    Status.overlay.restream_app_mediamtx.Visibility = Visibility.Hidden;
                    return;
                }

                Status.overlay.restream_app_mediamtx.Visibility = Visibility.Visible;
            }));
        }
    }
}
