/*
 * Feeds video frames to an external NDIsend helper through a named shared-memory block. Init
 * creates the block under a name made unique by a timestamp and opens a writer on it. It also
 * starts a one-second watchdog that launches the helper, passing it the block's name, whenever
 * Enabled is set and no helper is running. SendImage overwrites the start of the block with an
 * 11-byte header followed by the frame bytes. End stops the helper, then the watchdog, then the
 * block.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.IO;
using System.Threading;
using System.Timers;
using System.Windows;

namespace TalroLix.Restreaming
{
    public static class NDI
    {   // class to run ndi sender helper
        public static bool ShowDebug = false;
        public static bool Enabled = false;
        public static long FrameCounter = 0;
        public static string StreamName = "CosmoViewer NDI stream";
        /// <summary>
        /// 4096 × 2200 × 4 = 36044800 bytes for the frame data plus 100 spare bytes, which also
        /// hold the 11-byte header: 36044900 in all.
        /// </summary>
        private const int sharedMemSize = 4096 * 2200 * 4 + 100;
        /// <summary>
        /// Wraps from 65535 to 0. Unlike FrameCounter it is never reset, so the helper sees one
        /// continuing sequence across restarts.
        /// </summary>
        private static ushort totalFrameCounter;
        private static MemoryMappedFile sharedMemory = null;
        private static MemoryMappedViewStream writeStream = null;
        private static BinaryWriter writer = null;
        private static System.Timers.Timer timer;
        private static System.Diagnostics.Process process;
        /// <summary>
        /// Makes SendImage drop a frame instead of waiting while another call is still writing.
        /// </summary>
        private static bool sendBusy = false;
        private static string shmemName;

        public static void Init()
        {
            Log.Show("NDI helper Init");

            // To avoid errors, kill NDIsend if it is hanging from the last run.
            LocalServer.Kill("NDIsend");

            FrameCounter = 0;

            // A timestamp formatted with no decimals makes the mapping name differ between runs.
            string dt = Network.GetTimestamp().ToString("F0", Status.nfi);
            shmemName = "CosmoViewerNDIFrame-" + dt;
            sharedMemory = MemoryMappedFile.CreateOrOpen(shmemName, sharedMemSize);
            writeStream = sharedMemory.CreateViewStream();
            writer = new BinaryWriter(writeStream);

            timer = new System.Timers.Timer(1000);
            timer.Elapsed += Timer_Elapsed;
            timer.Start();

            // If Enabled is already set, the helper is launched now instead of on the first tick.
            if (Enabled)
                Start();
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

            if (sharedMemory != null)
            {
                sharedMemory.Dispose();
                sharedMemory = null;
            }

            Log.Show("NDI helper finished");
        }

        /// <summary>
        /// Stop runs first so that a helper still running is killed before the new one starts.
        /// Double quotes are removed from the stream name so the quoted argument stays intact.
        /// </summary>
        public static void Start()
        {
            Stop();

            FrameCounter = 0;

            System.Diagnostics.ProcessStartInfo pi = new System.Diagnostics.ProcessStartInfo();
            if (!ShowDebug)
            {
                pi.CreateNoWindow = true;
                pi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            }
            pi.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory + "NDI";
            pi.FileName = "NDIsend.exe";
            pi.Arguments = "--debug="+(ShowDebug ? "1": "0");
            pi.Arguments += " --shmem=\"" + shmemName + "\"";
            pi.Arguments += " --stream=\"" + NDI.StreamName?.Replace("\"", "") + "\"";

            Log.Show(pi.Arguments);

            // The overlay status is cleared before launch and only set again after Process.Start
            // has succeeded.
            Status.overlay.ShowLocaNDIStatus(false);
            try
            {
                process = new System.Diagnostics.Process();
                process.StartInfo = pi;
                process.Start();

                if (MediaHelper.camera != null)
                    MediaHelper.camera.SetNDIGrabberState(true);

                Status.overlay.ShowLocaNDIStatus(true);

                Log.Show("NDI helper started");
            }
            catch (Exception e)
            {
                Log.Show("NDI helper start failed: " + e.Message);
            }

            try
            {
                if (MediaHelper.camera != null)
                    MediaHelper.camera.SetNDIGrabberState(true);
            }
            catch (Exception e)
            {
                Log.Show("NDI failed: " + e.Message);
            }
        }

        /// <summary>
        /// Kills a running helper but keeps the Process object, which IsStarted reports as not
        /// started once it has exited; the camera's NDI grabbing is switched off in every case.
        /// </summary>
        public static void Stop()
        {
            bool stopped = false;
            Status.overlay.ShowLocaNDIStatus(false);
            try
            {
                if (process != null)
                {
                    stopped = true;
                    if (!process.HasExited)
                        try
                        {
                            process.Kill();
                        }
                        catch
                        {
                        }
                }
            }
            catch
            {
            }

            if (MediaHelper.camera != null)
                MediaHelper.camera.SetNDIGrabberState(false);
            if (stopped)
                Log.Show("NDI helper stopped");
        }

        public static bool IsStarted()
        {
            if (process == null)
                return false;
            if (process.HasExited)
                return false;
            return true;
        }

        /// <summary>
        /// Watchdog: relaunches the helper after it exits for any reason while Enabled stays set.
        /// </summary>
        private static void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (Enabled)
                if (!IsStarted())
                    Start();
        }

        /// <summary>
        /// Ignores null or empty buffers. The header is byte 0 = 0, bytes 1–4 buffer length, bytes
        /// 5–6 frame counter, bytes 7–8 width and bytes 9–10 height, all little-endian, with width
        /// and height cut to 16 bits. Example: a 1920×1080×4 frame of 8294400 bytes gives 00, 00 90
        /// 7E 00, counter, 80 07, 38 04.
        /// </summary>
        public static void SendImage(int width, int height, byte[] imageBuffer)
        {
            if (imageBuffer == null)
                return;
            if (imageBuffer.Length == 0)
                return;
            if (sendBusy)
                return;
            sendBusy = true;

            try
            {
                // Each frame overwrites the previous one from offset 0; nothing here waits for the
                // helper to read it.
                writer.Seek(0, SeekOrigin.Begin);
                byte[] header = new byte[11];
                header[0] = 0;
                header[1] = (byte)((imageBuffer.Length >> 0) & 0xFF);
                header[2] = (byte)((imageBuffer.Length >> 8) & 0xFF);
                header[3] = (byte)((imageBuffer.Length >> 16) & 0xFF);
                header[4] = (byte)((imageBuffer.Length >> 24) & 0xFF);
                header[5] = (byte)((totalFrameCounter >> 0) & 0xFF);
                header[6] = (byte)((totalFrameCounter >> 8) & 0xFF);
                header[7] = (byte)((width >> 0) & 0xFF);
                header[8] = (byte)((width >> 8) & 0xFF);
                header[9] = (byte)((height >> 0) & 0xFF);
                header[10] = (byte)((height >> 8) & 0xFF);
                writer.Write(header);
                writer.Write(imageBuffer);
                totalFrameCounter++;

                FrameCounter++;
            }
            catch (Exception e)
            {
                Log.Show("Send NDI frame failed: " + e.Message);
            }
            sendBusy = false;
        }
    }
}
