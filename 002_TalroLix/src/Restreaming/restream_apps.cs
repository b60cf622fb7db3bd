/*
 * Holds the restreaming outputs, which share one pattern: a static class with an Enabled flag, a
 * timer whose ticks launch or stop an external helper, and an overlay icon updated through the UI
 * dispatcher. MPEG_TS_UDP, RTMP and RTP each run a gst-launch pipeline that reads H.264 from its
 * own local UDP port (5002, 5000, 5003) and re-sends it as MPEG-TS, FLV over RTMP, or RTP. NDIHX
 * runs an NDI|HX helper and exchanges packets with it over a local UDP socket, treating any packet
 * from the helper as a heartbeat. RawH264 only parses a host:port list and toggles its icon, and
 * Client is one entry of that list.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Timers;
using System.Windows;

namespace TalroLix.Restreaming
{
    public static class MPEG_TS_UDP
    {   // class to run gstreamer process to send MPEG-TS stream to UDP port
        public const int RESTREAM_PORT = 5002;
        private const string appName = "gst-launch-1.0.exe";
        public static PlayerWindow player;
        private static System.Timers.Timer timer;
        public static bool rtmp_started = false;
        private static System.Diagnostics.Process process;
        public static bool Enabled = false;
        /// <summary>
        /// Comma-separated host:port list, handed to multiudpsink with double quotes removed; while
        /// it is empty no stream is started.
        /// </summary>
        public static string ClientsListString;

        public static void Init(PlayerWindow _player)
        {
            Log.Show("MPEG-TS UDP Init");
            player = _player;
            timer = new System.Timers.Timer(1000);
            timer.Elapsed += timer_Tick;
            timer.Start();
        }

        public static void Close()
        {
            Enabled = false;

            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }

            StopDaemon();
        }

        /// <summary>
        /// When Enabled is set but the list is empty, nothing happens: a running pipeline keeps
        /// going and none is started. Only clearing Enabled stops it.
        /// </summary>
        private static void timer_Tick(object sender, System.EventArgs e)
        {   //Выполняется при каждом тике таймера
            if (Enabled)
            {
                if (!String.IsNullOrEmpty(ClientsListString))
                {
                    StartDaemon();
                    return;
                }
            }
            else
            {
                StopDaemon();
            }
        }

        /// <summary>
        /// Goes on only when no process exists or the last one has exited, so a crashed pipeline is
        /// relaunched on the next tick. A changed ClientsListString reaches the pipeline only after
        /// it has been stopped and relaunched.
        /// </summary>
        private static void StartDaemon()
        {
            if (process == null)
                //is not running
                ;
            else if (!process.HasExited)
                //is running
                return;

            Log.Show("Start MPEG-TS UDP stream");

            System.Diagnostics.ProcessStartInfo pi = new System.Diagnostics.ProcessStartInfo();
            pi.FileName = "gstreamer\\bin\\" + appName;
            pi.Arguments = "--gst-disable-registry-fork --gst-disable-registry-update -e -q udpsrc port=" + RESTREAM_PORT.ToString() + " buffer-size=100000000 do-timestamp=true ! ";
            pi.Arguments += "h264parse config-interval=1 ! ";
            // mpegtsmux alignment=7 groups seven 188-byte TS packets, and rndbuffersize with min =
            // max = 1316 cuts the stream into datagrams of exactly 7 × 188 = 1316 bytes.
            pi.Arguments += "mpegtsmux alignment=7 name=muxer ! rndbuffersize max=1316 min=1316 ! ";
            pi.Arguments += "multiudpsink clients=\"" + ClientsListString?.Replace("\"", "") + "\" sync=false";
            try
            {
                pi.CreateNoWindow = true;
                pi.UseShellExecute = false;
                pi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                process = new System.Diagnostics.Process();
                process.StartInfo = pi;
                process.Start();

                ShowIcon(true);
            }
            catch (Exception e)
            {
                Log.Show("MPEG-TS UDP stream failed: " + e);
                process = null;
            }
        }

        /// <summary>
        /// Each step has its own try, so a failing CloseMainWindow on a hidden or exited process
        /// does not skip the kill and the dispose.
        /// </summary>
        public static void StopDaemon()
        {
            if (process == null)
                //is not running
                return;

            Log.Show("Stop MPEG-TS UDP");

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

        private static void ShowIcon(bool state)
        {
            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {   //UI
                if (!state)
                {
                    Status.overlay.restream_app_mpegts_udp.Visibility = Visibility.Hidden;
                    return;
                }

                Status.overlay.restream_app_mpegts_udp.Visibility = Visibility.Visible;
            }));
        }
    }

    public static class NDIHX
    {   // class to run ndi|hx sender helper
        private const string DefaultStreamName = "TalroLix NDI|HX stream";

        public static bool ShowDebug = false;
        public static bool Enabled = false;
        /// <summary>
        /// Packets handed to the socket by Send since the helper was last started or lost.
        /// </summary>
        public static long PacketCounter;
        public static string StreamName = "TalroLix NDI|HX stream";
        /// <summary>
        /// Set by any packet from the helper and cleared by ClientLost; Send drops packets while it
        /// is false.
        /// </summary>
        public static bool ClientAlive = false;
        public static int ClientPort = 0;
        /// <summary>
        /// Network.GetTimestamp value of the helper's last packet; 0 means none since the last
        /// loss.
        /// </summary>
        public static double ClientTimestamp = 0;
        private static System.Timers.Timer timer;
        private static System.Diagnostics.Process process;
        private static UDPClient udpServer;
        /// <summary>
        /// Passed to the helper as --fps; Timer_Elapsed updates it from the camera and restarts the
        /// helper when it changes.
        /// </summary>
        private static int video_fps = 100;

        /// <summary>
        /// Creates the local UDP socket and hooks its receive event, but the socket is only started
        /// by Start. Launching happens on the 3-second ticks, so nothing runs until Enabled is set
        /// and a tick fires.
        /// </summary>
        public static void Init()
        {
            Log.Show("NDI|HX helper Init");

            // To avoid errors, kill NDIHXsend if it is hanging from the last run.
            LocalServer.Kill("NDIHXsend");

            PacketCounter = 0;

            udpServer = new UDPClient();
            udpServer.Init(0);
            udpServer.onReceive += UdpServer_onReceive;


            timer = new System.Timers.Timer(3000);
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        public static void End()
        {
            Stop();

            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }

            if (udpServer != null)
            {
                udpServer.Stop();
                udpServer.Close();
                udpServer = null;
            }
            ClientPort = 0;

            Log.Show("NDI|HX helper finished");
        }

        /// <summary>
        /// Returns at once while the helper is alive. Otherwise Stop stops the socket and clears
        /// client state, and the socket is then started again, so the port handed over as
        /// --server-port is read after that restart.
        /// </summary>
        public static void Start()
        {
            if (IsStarted())
                return;

            Stop();

            if (!udpServer.isStarted())
                udpServer.Start();

            PacketCounter = 0;

            Status.overlay.ShowLocaNDIHXStatus(false);

            System.Diagnostics.ProcessStartInfo pi = new System.Diagnostics.ProcessStartInfo();
            if (!ShowDebug)
            {
                pi.CreateNoWindow = true;
                pi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            }
            pi.UseShellExecute = false;
            pi.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory + "NDI";
            pi.FileName = "NDI\\NDIHXsend.exe";
            pi.Arguments = "--debug=" + (ShowDebug?"1":"0");
            // An empty StreamName falls back to DefaultStreamName, and double quotes are removed
            // so the quoted argument stays intact.
            pi.Arguments += " --stream=\"" + (NDIHX.StreamName != ""? NDIHX.StreamName : DefaultStreamName)?.Replace("\"", "") + "\"";
            pi.Arguments += " --server-port=" + udpServer.GetLocalPort().ToString();
            pi.Arguments += " --fps=" + video_fps.ToString();
            try
            {
                process = new System.Diagnostics.Process();
                process.StartInfo = pi;
                process.Start();

                Log.Show("NDI|HX helper started " + process.Id.ToString());
            }
            catch (Exception e)
            {
                Log.Show("NDI|HX helper start failed: " + e.Message);
                process = null;
            }

            // The status is shown only after a successful launch, since the catch sets process to
            // null.
            if (process != null)
                Status.overlay.ShowLocaNDIHXStatus(true);
        }

        /// <summary>
        /// Stops the socket, hides the status, kills the helper, then resets client state, so Send
        /// stops forwarding once ClientLost clears ClientPort.
        /// </summary>
        public static void Stop()
        {
            if (udpServer.isStarted())
                udpServer.Stop();
            Status.overlay.ShowLocaNDIHXStatus(false);
            Kill();
            ClientLost();
        }

        /// <summary>
        /// Kills only a running helper but disposes and clears the Process object in either case,
        /// so IsStarted is false afterwards and the next tick relaunches it.
        /// </summary>
        private static void Kill()
        {
            try
            {
                if (process != null)
                {
                    if (!process.HasExited)
                    {
                        try
                        {
                            process.Kill();
                            Log.Show("NDI helper stopped");
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
            
            if (process != null)
            {
                process.Dispose();
                process = null;
            }
        }

        public static bool IsStarted()
        {
            bool is_started = false;
            if (process != null)
                if (!process.HasExited)
                    is_started = true;

            return is_started;
        }

        /// <summary>
        /// While Enabled, every 3 seconds this relaunches the helper if needed and declares it lost
        /// when its last packet is more than 5000 timestamp units old. It also follows the camera's
        /// frame rate. Example: the camera goes from 30 to 25 fps, so mode_fps 25.0 rounds to 25,
        /// video_fps becomes 25 and the helper is killed; the next tick starts it with --fps=25. A
        /// reading of 0 is ignored.
        /// </summary>
        private static void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!Enabled)
                return;

            if (!IsStarted())
                Start();

            if (ClientTimestamp > 0)
                if ((Network.GetTimestamp() - ClientTimestamp) > 5000)
                    ClientLost();

            if (MediaHelper.camera.active)
            {
                int mode_width = 0;
                int mode_height = 0;
                double mode_fps = 0;
                MediaHelper.camera.GetCurrentVideoParams(ref mode_width, ref mode_height, ref mode_fps);
                int fps = (int)(Math.Round(mode_fps));
                if (fps != 0)
                    if (video_fps != fps)
                    {
                        Log.Show("Video frame rate was changed from " + video_fps.ToString() + " to " + fps.ToString());
                        video_fps = fps;
                        Kill();
                    }
            }
        }

        /// <summary>
        /// Runs for each packet from the helper; the sender's port becomes Send's destination, so
        /// the helper's port need not be known in advance.
        /// </summary>
        private static void UdpServer_onReceive(byte[] message, string host, int port)
        {
            if (!ClientAlive)
                Log.Show("NDI|HX app alive on port " + port);

            ClientAlive = true;

            ClientPort = port;
            ClientTimestamp = Network.GetTimestamp();
        }

        /// <summary>
        /// Returns early when already lost, so the log line and the reset happen once per loss.
        /// </summary>
        private static void ClientLost()
        {
            if (!ClientAlive)
                return;

            Log.Show("NDI|HX app lost");

            ClientAlive = false;
            ClientPort = 0;
            ClientTimestamp = 0;
            PacketCounter = 0;
        }

        public static void Send(byte[] buf, int len)
        {
            if(ClientPort == 0)
                return;

            if (!ClientAlive)
                return;

            udpServer?.Send(buf, len, "127.0.0.1", ClientPort);

            PacketCounter++;
        }
    }

    public static class RTMP
    {   // class to run gstreamer process to send H.264 stream to RTMP
        public const int RESTREAM_PORT = 5000;
        private const string appName = "gst-launch-1.0.exe";
        public static PlayerWindow player;
        private static System.Timers.Timer timer;
        public static bool rtmp_started = false;
        private static System.Diagnostics.Process process;
        public static bool Enabled = false;
        /// <summary>
        /// rtmpsink location; while it is empty the tick does not start the stream.
        /// </summary>
        public static string Url = "";
        public static bool MicEnabled = false;
        public static bool Transcode = false;
        /// <summary>
        /// Display text such as "2.5 Mbit/s", turned into kbit/s only when Transcode is set.
        /// </summary>
        public static string BitrateString = "";
        public static string Profile = "";
        /// <summary>
        /// x264enc speed-preset name; empty means ultrafast.
        /// </summary>
        public static string SpeedPreset = "";
        public static bool ShowDebug = false;

        public static void Init(PlayerWindow _player)
        {
            Log.Show("RTMP Init");
            player = _player;
            timer = new System.Timers.Timer(1000);
            timer.Elapsed += timer_Tick;
            timer.Start();
        }

        public static void Close()
        {
            Enabled = false;

            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }

            StopDaemon();
        }

        /// <summary>
        /// When Enabled is set but Url is empty, a running stream is left alone; only clearing
        /// Enabled stops it.
        /// </summary>
        private static void timer_Tick(object sender, System.EventArgs e)
        {   //Выполняется при каждом тике таймера
            if (Enabled)
            {
                if (!String.IsNullOrEmpty(Url))
                {
                    StartDaemon();
                    return;
                }
            }
            else
            {
                StopDaemon();
            }
        }

        /// <summary>
        /// Launches only when no pipeline is alive. While the camera is active it also waits until
        /// the camera reports a nonzero width and height, and the next tick checks again.
        /// </summary>
        private static void StartDaemon()
        {
            if (process == null)
                //is not running
                ;
            else if (!process.HasExited)
                //is running
                return;

            if (MediaHelper.camera.active)
            {   //Wait for receiving video stream before start streaming
                int mode_width = 0;
                int mode_height = 0;
                double mode_fps = 0;
                MediaHelper.camera.GetCurrentVideoParams(ref mode_width, ref mode_height, ref mode_fps);
                if (mode_width == 0 || mode_height == 0)
                    return;
            }

            // The icon stays hidden until a launch succeeds, then shows for a non-empty Url.
            ShowIcon("");

            ShowLog("Start RTMP stream");

            System.Diagnostics.ProcessStartInfo pi = new System.Diagnostics.ProcessStartInfo();
            string audio_txt = "";
            string transcode_txt = "";

            pi.FileName = "gstreamer\\bin\\" + appName;

            // With the microphone, DirectSound audio is encoded to 128 kbit/s AAC. Without it, a
            // muted 2-channel 16-bit 44100 Hz test tone supplies the audio track at the same
            // bitrate.
            if (MicEnabled)
            {
                audio_txt = "directsoundsrc buffer-time=50000 latency-time=30000 slave-method=2 provide-clock=false do-timestamp=false ! queue ! audioconvert ! avenc_aac bitrate=128000 perfect-timestamp=false hard-resync=false ! aacparse ! ";
            }
            else
            {
                audio_txt = "audiotestsrc volume=0 ! \"audio/x-raw,channels=2,depth=16,width=16,rate=44100\" ! avenc_aac bitrate=128000 ! ";
            }

            if (Transcode)
                transcode_txt = "true";
            else
                transcode_txt = "false";

            // do-timestamp follows Transcode, so arrival timestamps are applied only when the
            // stream is decoded and re-encoded; the receive buffer is requested at int.MaxValue
            // bytes.
            pi.Arguments = "--gst-disable-registry-fork --gst-disable-registry-update -v udpsrc port="+ RESTREAM_PORT.ToString() +" buffer-size=2147483647 do-timestamp=" + transcode_txt + " ! ";
            pi.Arguments += "queue ! ";
            pi.Arguments += "h264parse config-interval=2 ! ";
            if (Transcode)
            {
                string bitrate_txt = "";
                // Turns the display text into kbit/s for x264enc. For example, "2.5 Mbit/s" gives
                // 2500, and any other text, including an empty one, gives 1000.
                switch (BitrateString)
                {
                    case "300 kbit/s": bitrate_txt = "300"; break;
                    case "500 kbit/s": bitrate_txt = "500"; break;
                    case "1 Mbit/s": bitrate_txt = "1000"; break;
                    case "1.5 Mbit/s": bitrate_txt = "1500"; break;
                    case "2 Mbit/s": bitrate_txt = "2000"; break;
                    case "2.5 Mbit/s": bitrate_txt = "2500"; break;
                    case "3 Mbit/s": bitrate_txt = "3000"; break;
                    case "3.5 Mbit/s": bitrate_txt = "3500"; break;
                    case "4 Mbit/s": bitrate_txt = "4000"; break;
                    case "4.5 Mbit/s": bitrate_txt = "4500"; break;
                    case "5 Mbit/s": bitrate_txt = "5000"; break;
                    case "6 Mbit/s": bitrate_txt = "6000"; break;
                    case "7 Mbit/s": bitrate_txt = "7000"; break;
                    case "8 Mbit/s": bitrate_txt = "8000"; break;
                    case "9 Mbit/s": bitrate_txt = "9000"; break;
                    case "10 Mbit/s": bitrate_txt = "10000"; break;
                    default: bitrate_txt = "1000"; break;
                }

                string speed_preset_txt = string.IsNullOrEmpty(SpeedPreset) ? "ultrafast" : SpeedPreset;

                pi.Arguments += "avdec_h264 ! x264enc speed-preset="+speed_preset_txt+" bitrate="+ bitrate_txt + " byte-stream=false aud=true tune=zerolatency ! queue ! ";
            }
            // No trailing "!" here: the video chain ends in flvmux and audio_txt starts a separate
            // chain. That chain is linked into the muxer by the first "muxer1." reference, and the
            // second "muxer1." starts the output chain to rtmpsink.
            pi.Arguments += "flvmux name=muxer1 streamable=true latency=3000000000 min-upstream-latency=1000000000 skip-backwards-streams=true ";
            pi.Arguments += audio_txt;
            pi.Arguments += "aacparse ! ";
            pi.Arguments += "muxer1. muxer1. ! ";
            pi.Arguments += "queue ! ";
                // Quotes are removed from Url because it is embedded in a quoted location value.
                pi.Arguments += "rtmpsink location=\"" + Url?.Replace("\"", "") + "\" sync=true ";
            try
            {
                if (!ShowDebug)
                {
                    pi.CreateNoWindow = true;
                    pi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                }
                pi.UseShellExecute = false;
                process = new System.Diagnostics.Process();
                process.StartInfo = pi;
                process.Start();

                ShowIcon(Url);
            }
            catch
            {
                // A failed launch is not logged; clearing process lets the next tick try again.
                process = null;
            }
        }

        /// <summary>
        /// Hides the icon even when no process exists, matching the hidden state set before each
        /// launch attempt.
        /// </summary>
        public static void StopDaemon()
        {
            if (process == null)
                //is not running
                ;
            else
            {
                ShowLog("Stop RTMP stream");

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

            }

            ShowIcon("");
        }

        private static void ShowIcon(string url)
        {
            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {   //UI
                if(string.IsNullOrEmpty(url))
                {
                    Status.overlay.restream_app_rtmp.Visibility = Visibility.Hidden;
                    return;
                }

                Status.overlay.restream_app_rtmp.Visibility = Visibility.Visible;
            }));
        }

        private static void ShowLog(string message)
        {
            Log.Show(message);
        }
    }

    public static class RawH264
    {   // class to keep the clients list for H.264 video stream over pure UDP
        public static bool Enabled = false;
        /// <summary>
        /// Comma-separated host:port text that ParseClientsList turns into ClientsList.
        /// </summary>
        public static string ClientsListString;
        /// <summary>
        /// Fixed array of 20 slots; only the first ClientsListCount entries belong to the current
        /// list.
        /// </summary>
        public static Client[] ClientsList;
        public static int ClientsListCount = 0;

        public static void ParseClientsList(string listString)
        {
            if (ClientsList == null)
                ClientsList = new Client[20];

            try
            {
                string[] new_clients = listString.Split(',');
                int i = 0;
                for (int ii = 0; ii < new_clients.Length; ii++)
                {
                    string newString = new_clients[ii];
                    if (!string.IsNullOrEmpty(newString))
                    {
                        string[] host_port = newString.Split(':');
                        ClientsList[i] = new Client();
                        ClientsList[i].Host = host_port[0];
                        ClientsList[i].Port = Convert.ToUInt16(host_port[1]);
                        i++;
                    }
                }
                ClientsListCount = i;
            }
            catch
            { 
            }
        }
        
        /// <summary>
        /// Start and Stop only change the overlay icon; this class runs no process.
        /// </summary>
        public static void Start()
        {
            ShowIcon(true);
        }

        public static void Stop()
        {
            ShowIcon(false);
        }

        private static void ShowIcon(bool state)
        {
            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {   //UI
                if (!state)
                {
                    Status.overlay.restream_app_udp.Visibility = Visibility.Hidden;
                    return;
                }

                Status.overlay.restream_app_udp.Visibility = Visibility.Visible;
            }));
        }
    }

    /// <summary>
    /// One destination of the raw H.264 list, filled by ParseClientsList.
    /// </summary>
    public class Client
    {
        public string Host;
        public UInt16 Port;
    }

    /// <summary>
    /// Runs a GStreamer pipeline that reads H.264 from local UDP port RESTREAM_PORT (5003), packs
    /// it as RTP and sends it to every host:port in ClientsListString.
    /// </summary>
    public static class RTP
    {   // class to run gstreamer process to send H.264 stream with RTP to UDP port
        public const int RESTREAM_PORT = 5003;
        private const string appName = "gst-launch-1.0.exe";
        public static PlayerWindow player;
        private static System.Timers.Timer timer;
        public static bool rtmp_started = false;
        private static System.Diagnostics.Process process;
        public static bool Enabled = false;
        public static string ClientsListString;

        public static void Init(PlayerWindow _player)
        {
            Log.Show("RTP Init");
            player = _player;
            timer = new System.Timers.Timer(1000);
            timer.Elapsed += timer_Tick;
            timer.Start();
        }

        public static void Close()
        {
            Enabled = false;

            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }

            StopDaemon();
        }

        /// <summary>
        /// When Enabled is set but the client list is empty, a running pipeline is left alone; only
        /// clearing Enabled stops it.
        /// </summary>
        private static void timer_Tick(object sender, System.EventArgs e)
        {   //Выполняется при каждом тике таймера
            if (Enabled)
            {
                if (!String.IsNullOrEmpty(ClientsListString))
                {
                    StartDaemon();
                    return;
                }
            }
            else
            {
                StopDaemon();
            }
        }

        /// <summary>
        /// Goes on only when no process exists or the last one has exited, so a crashed pipeline is
        /// relaunched on the next tick.
        /// </summary>
        private static void StartDaemon()
        {
            if (process == null)
                //is not running
                ;
            else if (!process.HasExited)
                //is running
                return;

            Log.Show("Start RTP stream");

            System.Diagnostics.ProcessStartInfo pi = new System.Diagnostics.ProcessStartInfo();
            pi.FileName = "gstreamer\\bin\\" + appName;
            pi.Arguments = "--gst-disable-registry-fork --gst-disable-registry-update -e -q udpsrc port=" + RESTREAM_PORT.ToString() + " buffer-size=100000000 do-timestamp=true ! ";
            pi.Arguments += "h264parse config-interval=1 ! ";
            // rtph264pay packs the parsed H.264 into RTP packets, and multiudpsink sends each of
            // them to every listed client.
            pi.Arguments += "rtph264pay ! ";
            pi.Arguments += "multiudpsink clients=\"" + ClientsListString?.Replace("\"", "") + "\" sync=false";
            try
            {
                pi.CreateNoWindow = true;
                pi.UseShellExecute = false;
                pi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                process = new System.Diagnostics.Process();
                process.StartInfo = pi;
                process.Start();

                ShowIcon(true);
            }
            catch (Exception e)
            {
                Log.Show("RTP stream failed: " + e);
                process = null;
            }
        }

        public static void StopDaemon()
        {
            if (process == null)
                //is not running
                return;

            Log.Show("Stop RTP stream");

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

        private static void ShowIcon(bool state)
        {
            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {   //UI
                if (!state)
                {
                    Status.overlay.restream_app_rtp.Visibility = Visibility.Hidden;
                    return;
                }

                Status.overlay.restream_app_rtp.Visibility = Visibility.Visible;
            }));
        }
    }
}
