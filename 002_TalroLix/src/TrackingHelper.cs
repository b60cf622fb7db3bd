/*
 * Runs an external tracker process and exchanges data with it through two named memory-mapped
 * files whose names share one instance id. SendImage writes camera frames into the frame map. A 10
 * ms timer reads the tracker's results from the telemetry map and shows them on the overlay. It
 * also turns the target's distance from frame center into pan/tilt commands sent through
 * NetworkHelper.SendBinaryCommand. Init must run before Start or SendImage; Stop kills the process
 * and sends stop commands, and End also releases the timer and maps. Results that stop changing
 * for over 1000 timestamp units count as lost tracking.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Timers;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Diagnostics;

namespace TalroLix
{
    public static class Tracking
    {
        public static bool configShowDebug = false;
        public static bool configFrameSkip = false;
        /// <summary>
        /// Indexes deadzoneValues, so it must stay within 0–4; configSpeed likewise indexes
        /// speedValues and must stay within 0–6, or ParseTelemetry throws.
        /// </summary>
        public static int configDeadZoneSize = 0;
        public static int configSpeed = 0;
        public static bool inversePan = false;
        public static bool inverseTilt = false;

        /// <summary>
        /// Half-widths of the dead zone around frame center, in normalized units; a target within
        /// this distance of 0.5 on an axis causes no movement on that axis.
        /// </summary>
        static double[] deadzoneValues = { 0.05, 0.10, 0.20, 0.30, 0.40 };
        static double[] speedValues = { 0.10, 0.20, 0.30, 0.40, 0.50, 0.60, 1.00 };

        /// <summary>
        /// Holds the 11-byte header plus pixel data; a frame too large for this region makes the
        /// write throw, which SendImage swallows, so the frame is dropped.
        /// </summary>
        const int sharedMemSize = 1100000; // image data
        public const int shmemFrameWidth = 320;
        public const int shmemFrameHeight = 200;

        /// <summary>
        /// Wraps from 65535 back to 0, and only grows after a frame was fully written.
        /// </summary>
        static ushort totalFrameCounter = 0;
        /// <summary>
        /// Starts at -1, outside the ushort range, so the first counter value read always counts as
        /// new data.
        /// </summary>
        static int counterPrev = -1;

        static MemoryMappedFile sharedMemory = null; // image data
        static MemoryMappedViewStream writeStream = null;
        static BinaryWriter writer = null;

        // tracking result shared memory
        const int sharedMemTelemetrySize = 20;
        static MemoryMappedFile sharedMemoryTelemetry = null;
        static MemoryMappedViewAccessor telemetryReader = null;

        static System.Timers.Timer timer;
        static Process trackingProcess = null;

        static string instance_id = "";
        static TrackingState currentState = null;

        static double telemetryLastUpdate = 0;
        static bool need_send_stop = false;

        public static void Init()
        {
            Log.Show("Tracking Init");

            // The timestamp-based id keeps both map names distinct per run and is passed to the
            // tracker as --id, so both sides open the same maps.
            instance_id = Network.GetTimestamp().ToString(Status.nfi);
            sharedMemory = MemoryMappedFile.CreateOrOpen("CosmoViewerFrame-" + instance_id, sharedMemSize);
            writeStream = sharedMemory.CreateViewStream();
            writer = new BinaryWriter(writeStream);

            sharedMemoryTelemetry = MemoryMappedFile.CreateOrOpen("CosmoViewerTrackingTelemetry-" + instance_id, sharedMemTelemetrySize);
            telemetryReader = sharedMemoryTelemetry.CreateViewAccessor(0, sharedMemTelemetrySize, MemoryMappedFileAccess.Read);

            // Created stopped; only Start runs it, and Elapsed fires on a thread-pool thread.
            timer = new System.Timers.Timer(10);
            timer.Elapsed += Timer_Elapsed;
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

            if (sharedMemoryTelemetry != null)
            {
                sharedMemoryTelemetry.Dispose();
                sharedMemoryTelemetry = null;
            }
        }

        public static void Start(double x, double y, double w, double h)
        {
            // Calling Stop first means at most one tracker process started here runs at a time.
            Stop();

            ProcessStartInfo startInfo = new ProcessStartInfo();
            if (!configShowDebug)
            {
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            }
            startInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory + @"tracking";
            startInfo.FileName = "CosmoTracker.exe";
            // The initial region x, y, w, h goes on the command line, each value formatted with
            // Status.nfi like the instance id.
            startInfo.Arguments = "--debug=" + (configShowDebug ? "1" : "0") + " --skip=" + (configFrameSkip ? "1" : "0") + " --id=\"" + instance_id + "\" --x=" + x.ToString(Status.nfi) + " --y=" + y.ToString(Status.nfi) + " --w=" + w.ToString(Status.nfi) + " --h=" + h.ToString(Status.nfi);

            try
            {
                trackingProcess = new Process();
                trackingProcess.StartInfo = startInfo;
                trackingProcess.Start();
                // The timer and frame grabber start only after the process launched; if launching
                // throws, neither starts and the failure is only logged.
                timer.Start();               
                if (MediaHelper.camera != null)
                {
                    MediaHelper.camera.SetShmemGrabberState(true); // start send frames to tracking
                }

                Log.Show("Tracking started");
            }
            catch (Exception e)
            {
                Log.Show("Tracking start failed: " + e.Message);
            }
        }

        public static void Stop()
        {
            // Each step has its own try, so a failure in one still lets the timer stop and the
            // stop commands go out.
            try
            {
                if (trackingProcess != null)
                {
                    if (!trackingProcess.HasExited)
                    {
                        try
                        {
                            trackingProcess.Kill();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch { }

            try
            {
                if (timer != null)
                {
                    timer.Stop();
                }
            }
            catch { }

            try
            {
                TrackingTelemetryLost();
            }
            catch
            {
            }
        }

        public static void Restart()
        {
            // Restart needs at least one tracker result; the rectangle is copied first because
            // Stop clears currentState through TrackingTelemetryLost.
            if (currentState != null)
            {
                double x, y, w, h;
                x = currentState.x;
                y = currentState.y;
                w = currentState.w;
                h = currentState.h;

                Stop();
                Start(x, y, w, h);
            }
        }

        // private

        static void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ReadTrackingTelemetry();
        }


        /// <summary>
        /// The last pan and tilt sent, used to skip sending an identical command again.
        /// </summary>
        static int prev_value1 = 0;
        static int prev_value2 = 0;
        /// <summary>
        /// While a write is in progress, further frames return at once and are dropped, not queued.
        /// </summary>
        static bool sendBusy = false;

        public static void SendImage(int width, int height, byte[] imageBuffer)
        {
            if (imageBuffer == null)
            {
                return;
            }
            if (imageBuffer.Length == 0)
            {
                return;
            }
            if (sendBusy)
            {
                return;
            }
            sendBusy = true;

            try
            {
                // Every frame overwrites the region from offset 0, so the map holds only the
                // latest frame.
                writer.Seek(0, SeekOrigin.Begin);
                // Header: byte 0 is zero, bytes 1–4 the buffer length little-endian, 5–6 the frame
                // counter, 7–8 width and 9–10 height. For a 192000-byte buffer the length bytes
                // are 00 EE 02 00, since 192000 is 0x2EE00.
                byte[] imageHeader = new byte[11];
                imageHeader[0] = (byte)0;
                imageHeader[1] = (byte)(imageBuffer.Length & 0xff);
                imageHeader[2] = (byte)((imageBuffer.Length >> 8) & 0xff);
                imageHeader[3] = (byte)((imageBuffer.Length >> 16) & 0xff);
                imageHeader[4] = (byte)((imageBuffer.Length >> 24) & 0xff);
                imageHeader[5] = (byte)(totalFrameCounter & 0xff);
                imageHeader[6] = (byte)((totalFrameCounter >> 8) & 0xff);
                imageHeader[7] = (byte)(width & 0xff);
                imageHeader[8] = (byte)((width >> 8) & 0xff);
                imageHeader[9] = (byte)(height & 0xff);
                imageHeader[10] = (byte)((height >> 8) & 0xff);
                writer.Write(imageHeader);
                writer.Write(imageBuffer);

                totalFrameCounter++;
            }
            catch (Exception)
            {
            }
            sendBusy = false;
        }


        static void ReadTrackingTelemetry()
        {
            if (telemetryLastUpdate > 0)
            {
                // If no new result arrived for more than 1000 timestamp units, tracking is treated
                // as lost once; resetting telemetryLastUpdate to 0 stops this repeating until a
                // new result arrives.
                if (Network.GetTimestamp() - telemetryLastUpdate > 1000)
                {
                    telemetryLastUpdate = 0;
                    TrackingTelemetryLost();
                }
            }

            ushort counter = telemetryReader.ReadUInt16(0);
            // The tracker must change the counter for every new result; an unchanged counter means
            // the fields still hold the previous one.
            if (counterPrev == counter) // no changes - old data, skip
            {
                return;
            }
            counterPrev = counter;

            telemetryLastUpdate = Network.GetTimestamp();

            ushort V_x = telemetryReader.ReadUInt16(2);
            ushort V_y = telemetryReader.ReadUInt16(4);
            ushort V_w = telemetryReader.ReadUInt16(6);
            ushort V_h = telemetryReader.ReadUInt16(8);

            byte found = telemetryReader.ReadByte(10);

            if (currentState == null)
            {
                currentState = new TrackingState();
            }
            currentState.found = found;
            // Stored values are ten-thousandths, so 5000 becomes 0.5, the frame center.
            currentState.x = (double)V_x / 10000;
            currentState.y = (double)V_y / 10000;
            currentState.w = (double)V_w / 10000;
            currentState.h = (double)V_h / 10000;

            if (Status.overlay != null)
            {
                Status.overlay.ShowMyTrackingStatus(currentState);
            }

            if (currentState.found > 0)
            {
                ParseTelemetry(currentState);
            }
            else
            {                
                // No target found: if the last command moved the camera, the stop command is sent
                // three times, then not again until movement resumes.
                if (need_send_stop)
                {
                    NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
                    NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
                    NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
                    need_send_stop = false;
                }
            }
        }

        static void TrackingTelemetryLost()
        {
            if (Status.overlay != null)
            {
                Status.overlay.HideMyTrackingStatus();
            }
            if (MediaHelper.camera != null)
            {
                MediaHelper.camera.SetShmemGrabberState(false);
            }
            // Stop commands are sent here whatever need_send_stop holds, since tracking has ended.
            NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
            NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
            NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);

            telemetryLastUpdate = 0;
            currentState = null;
        }

        /// <summary>
        /// Turns the target's offset from frame center into pan and tilt. With dead zone index 0
        /// and speed index 0, x = 0.8 gives target_pos_x = -0.3 and offset_x = -0.3 + 0.05 = -0.25.
        /// Then pan = (short)(-0.25 × 65535 × 0.10 × -1) = 1638. For x and y in 0–1, the largest
        /// magnitude is 0.45 × 65535 × 1.00 ≈ 29490, within short range.
        /// </summary>
        static void ParseTelemetry(TrackingState state)
        {
            double target_pos_x, target_pos_y;
            double offset_x, offset_y;

            target_pos_x = 0.5 - state.x;
            target_pos_y = 0.5 - state.y;

            double zone_x = deadzoneValues[configDeadZoneSize];
            double zone_y = deadzoneValues[configDeadZoneSize];

            double speed_x = speedValues[configSpeed];
            double speed_y = speedValues[configSpeed];

            offset_x = 0;
            offset_y = 0;
            if (target_pos_x > zone_x)
            {
                offset_x = target_pos_x - zone_x;
            }
            else if (target_pos_x < -zone_x)
            {
                offset_x = target_pos_x + zone_x;
            }

            if (target_pos_y > zone_y)
            {
                offset_y = target_pos_y - zone_y;
            }
            else if (target_pos_y < -zone_y)
            {
                offset_y = target_pos_y + zone_y;
            }

            // Both offsets zero means the target sits inside the dead zone on both axes.
            if (Math.Abs(offset_x) > 0 || Math.Abs(offset_y) > 0)
            {
                short pan = (short)(offset_x * 65535 * speed_x * -1);
                short tilt = (short)(offset_y * 65535 * speed_y);

                if (inversePan == true)
                {
                    pan *= -1;
                }
                if (inverseTilt == true)
                {
                    tilt *= -1;
                }

                // Only changed values are sent, so a steady target does not resend the same
                // command on every 10 ms tick.
                if ((prev_value1 != pan) || (prev_value2 != tilt))
                {
                    prev_value1 = pan;
                    prev_value2 = tilt;

                    NetworkHelper.SendBinaryCommand(5, 0, pan, tilt, 0);
                    need_send_stop = true;
                }
            }
            else
            {
                if (need_send_stop)
                {
                    NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
                    NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
                    NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
                    need_send_stop = false;
                }
            }
        }

        public static bool IsStarted()
        {
            if (trackingProcess != null)
            {
                try
                {
                    // HasExited throws InvalidOperationException when the Process object has no
                    // started process, which counts as not started.
                    if (!trackingProcess.HasExited)
                    {
                        return true;
                    }
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// One tracker result: found is nonzero when the tracker reported a target, and x, y, w, h are
    /// the stored values divided by 10000.
    /// </summary>
    public class TrackingState
    {
        public byte found;
        public double x;
        public double y;
        public double w;
        public double h;
    }
}
