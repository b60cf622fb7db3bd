using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Threading;
using GLib;
using Gst;
using Application = System.Windows.Application;
using Panel = System.Windows.Forms.Panel;
using Process = System.Diagnostics.Process;
using Thread = System.Threading.Thread;
using Timer = System.Timers.Timer;

namespace TalroLix
{
    /// <summary>
    /// Owns the process-wide GStreamer setup: environment, the GLib main loop thread, the shared
    /// audio output, the two cameras and the choice of H264/H265 decoder element names.
    /// </summary>
    public static class MediaHelper
    {
        /// <summary>
        /// Passed as the element-factory type mask to ListGetElements, so ListDecoders only
        /// enumerates factories of this type.
        /// </summary>
        private const ulong ElementFactoryTypeDecoder = 1ul;

        private static MainLoop m_GLibMainLoop;
        private static Thread m_GLibThread;

        public  static PlayerWindow player;
        public static Camera camera;
        public static Camera camera2;

        public static AudioOutput audioOutput;

        public static WindowsFormsHost videoWindow;
        public static WindowsFormsHost videoWindow2;
        private static Panel videoPanel;
        private static Panel videoPanel2;

        public static int audio_0_port = 0;
        public static int camera_0_video_port = 0;
        public static int camera_0_audio_port = 0;
        public static int camera_1_video_port = 0;
        public static int camera_1_audio_port = 0;

        private static string AppDir;
        private static string cacheFile;
        private static bool failed;
        public static string failedMessage;
        public static bool audioOutputAvailable;

        public enum DecoderType
        {
            Auto,
            SW,
            HW
        }

        /// <summary>
        /// Each later step of InitMedia returns on the first exception, so failed and failedMessage
        /// describe only the first stage that broke; objects created before that stage stay alive.
        /// </summary>
        public static void Init(Panel _videoPanel, WindowsFormsHost _videoWindow, Panel _videoPanel2, WindowsFormsHost _videoWindow2)
        {
            failed = false;

            videoPanel = _videoPanel;
            videoPanel2 = _videoPanel2;
            videoWindow = _videoWindow;
            videoWindow2 = _videoWindow2;

            // Only camera 0 ports are reset here; the camera 1 ports keep any earlier value until
            // EnableCamera(1, true) runs again.
            camera_0_video_port = 0;
            camera_0_audio_port = 0;

            InitMedia();
        }

        private static void InitMedia()
        {
            Log.Show("Media Init");

            // Relative to the current working directory, not AppDir, matching the relative cache
            // paths used in GstGetElementLongName.
            if (!Directory.Exists("cache"))
                Directory.CreateDirectory("cache");

            AppDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            cacheFile = AppDir + @"\gstreamer\cache4.bin";

            // These checks only show a message and go on; a missing file surfaces again as an
            // exception from Gst.Application.Init below.
            if (!File.Exists(AppDir + @"\glib-sharp.dll")) { MessageBox.Show("File glib-sharp.dll not found", "Trouble", MessageBoxButton.OK, MessageBoxImage.Exclamation); }
            if (!File.Exists(AppDir + @"\gstreamer-sharp.dll")) { MessageBox.Show("File gstreamer-sharp.dll not found", "Trouble", MessageBoxButton.OK, MessageBoxImage.Exclamation); }
            if (!File.Exists(AppDir + @"\libgstreamersharpglue-1.0.0.dll")) { MessageBox.Show("File libgstreamersharpglue-1.0.0.dll not found", "Trouble", MessageBoxButton.OK, MessageBoxImage.Exclamation); }

            // Every variable must be set before Gst.Application.Init, because GStreamer reads them
            // when it loads the registry and plugins.
            Environment.SetEnvironmentVariable("GSTREAMER_ROOT", AppDir + @"\gstreamer");
            Environment.SetEnvironmentVariable("GST_REGISTRY_1_0", cacheFile);
            Environment.SetEnvironmentVariable("GST_REGISTRY", cacheFile);
            // With updates and forking off, the registry in cacheFile is reused as is; ClearCache
            // deletes it so a rebuilt one is written on a later init.
            Environment.SetEnvironmentVariable("GST_REGISTRY_UPDATE", "no");
            Environment.SetEnvironmentVariable("GST_REGISTRY_FORK", "no");
            Environment.SetEnvironmentVariable("GST_PLUGIN_PATH", AppDir + @"\gstreamer\lib\gstreamer-1.0");
            // An empty system path keeps GStreamer to the bundled plugin directory set above.
            Environment.SetEnvironmentVariable("GST_PLUGIN_SYSTEM_PATH", "");

            // Prepended so the bundled native DLLs are found before any copies elsewhere on PATH.
            string dll_path = AppDir + ";" + AppDir + @"\gstreamer\bin;" + AppDir + @"\gstreamer\lib\gstreamer-1.0";
            Environment.SetEnvironmentVariable("PATH", dll_path + ";" + Environment.GetEnvironmentVariable("PATH"));

            try
            {
                Gst.Application.Init();

                // Bus and signal callbacks need a running GLib main loop; Run blocks, so it gets
                // its own thread, which End stops.
                m_GLibMainLoop = new MainLoop();
                m_GLibThread = new Thread(m_GLibMainLoop.Run);
                m_GLibThread.Name = "media streams";
                m_GLibThread.Priority = ThreadPriority.Highest;
                m_GLibThread.Start();

                failed = false;
            }
            catch (Exception _ex)
            {
                failed = true;
                failedMessage = "Video init failed: " + _ex.Message;
                Log.Show(failedMessage);

                return;
            }

            // Always true at this point, since the catch above returns.
            if(!failed)
            {
                Log.Show("Available H264 hardware video decoders:");
                // Despite the log text, any decoder whose pad caps mention the type is listed,
                // except the software ones skipped in ListDecoders.
                Status.h264hardwareVideoDecodersList = ListDecoders("video/x-h264");
                foreach (VideoDecoderInfo kvp in Status.h264hardwareVideoDecodersList) { Log.Show("Decoder: " + kvp.Name + " " + kvp.LongName); }

                Log.Show("Available H265 hardware video decoders:");
                Status.h265hardwareVideoDecodersList = ListDecoders("video/x-h265");
                foreach (VideoDecoderInfo kvp in Status.h265hardwareVideoDecodersList) { Log.Show("Decoder: " + kvp.Name + " " + kvp.LongName); }
            }

            audioOutputAvailable = AudioOutput.IsAudioOutAvailable();
            if (audioOutputAvailable) { Log.Show("Audio output available"); } else { Log.Show("Audio output NOT available"); }

            try
            {
                audioOutput = new AudioOutput(0);
                audioOutput.onLog += Camera_onLog;
                audioOutput.Enable();
            }
            catch (Exception _ex)
            {
                failed = true;
                failedMessage = "Audio output 0 init failed: " + _ex.Message;
                Log.Show("Audio output 0 init failed: " + _ex.Message);

                return;
            }

            try
            {
                camera = new Camera(0, videoPanel.Handle);
                camera.onLog += Camera_onLog;
                camera.SetVisible += Camera_SetVisible;
            }
            catch (Exception _ex)
            {
                failed = true;
                failedMessage = "Player 0 init failed: " + _ex.Message;
                Log.Show(failedMessage);
                return;
            }

            try
            {
                camera2 = new Camera(1, videoPanel2.Handle);
                camera2.onLog += Camera_onLog;
                camera2.SetVisible += Camera2_SetVisible;
            }
            catch (Exception _ex)
            {
                failed = true;
                failedMessage = "Player 1 init failed: " + _ex.Message;
                Log.Show(failedMessage);
                return;
            }

            Log.Show("Media Init Done");
        }

        /// <summary>
        /// Errors are swallowed so clearing a missing or locked cache never throws.
        /// </summary>
        public static void ClearCache()
        {
            try
            {
                File.Delete(cacheFile);
            }
            catch (Exception _ex)
            {

            }
        }

        public static void UpdateCameraPort(int num)
        {
        }

        public static void EnableCamera(int id, bool state)
        {
            switch (id)
            {
                case 0:
                    if (camera != null)
                    {
                        if (state)
                        {
                            camera.Enable();
                            // active is reset on both enable and disable; it becomes true only
                            // when the camera raises SetVisible(true).
                            camera.active = false;

                            // Ports are read after Enable, so they are those of the newly enabled
                            // camera.
                            camera_0_video_port = camera.GetVideoPort();
                            camera_0_audio_port = camera.GetAudioPort();
                        }
                        else
                        {
                            camera.Disable();
                            camera.active = false;
                        }
                    }
                    break;

                case 1:
                    if (camera2 != null)
                    {
                        if (state)
                        {
                            camera2.Enable();
                            camera2.active = false;

                            camera_1_video_port = camera2.GetVideoPort();
                            camera_1_audio_port = camera2.GetAudioPort();
                        }
                        else
                        {
                            camera2.Disable();
                            camera2.active = false;
                        }
                    }
                    break;
            }
        }

        public static void EnableCams()
        {
            EnableCamera(0, true);
            EnableCamera(1, true);
        }

        public static void DisableCams()
        {
            EnableCamera(0, false);
            EnableCamera(1, false);
        }

        public static void SwapVideoWindows()
        {
        }

        public static bool isInitDone()
        {
            return Gst.Application.IsInitialized;
        }

        public static bool isFailed()
        {
            return failed;
        }

        static public void Camera_SetVisible(bool state)
        {
            if (camera == null)
                return;
            camera.active = state;

            // Invoke blocks the calling thread, usually a media thread, until the UI thread has
            // applied the visibility.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try { videoWindow.Visibility = state ? Visibility.Visible : Visibility.Collapsed; } catch { }
            }));

            try
            {
                // Any exception here, for example from an unset player or device, is ignored so a
                // visibility change never throws back into the camera.
                if (NetworkHelper.currentDevice.Connected)
                    player.SetStubState(state ? PlayerWindow.StubState.Hidden : PlayerWindow.StubState.Wait);
            }
            catch {}
        }

        static public void Camera2_SetVisible(bool state)
        {
            if (camera2 == null)
                return;
            camera2.active = state;

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try { videoWindow2.Visibility = state ? Visibility.Visible : Visibility.Collapsed; } catch { }
            }));

            // If the hidden camera 2 is drawing into the first panel, the windows are swapped
            // back.
            if (!state && camera2.VideoWindowHandle == videoPanel.Handle)
                SwapVideoWindows();
        }

        private static void Camera_onLog(string msg)
        {
            Log.Show(msg);
        }

        public static void RecordStart()
        {
            Status.rec_enabled = true;
            if (camera != null) { camera.RecordStart(); }
            if (camera2 != null) { camera2.RecordStart(); }
        }

        public static void RecordStop()
        {
            Status.rec_enabled = false;

            if (camera != null) { camera.RecordStop(); }
            if (camera2 != null) { camera2.RecordStop(); }

            // Opens the recordings folder in the shell after both recorders have stopped.
            try { Process.Start(Status.local_rec_dir); } catch { }
        }

        public static void End()
        {
            // Audio and cameras are torn down before the main loop quits, while their pipelines
            // can still receive loop events.
            if (audioOutput != null)
            {
                audioOutput.End();
                audioOutput = null;
            }

            if (camera != null)
            {
                camera.Disable();
                camera.End();
                camera = null;
            }
            if (camera2 != null)
            {
                camera2.Disable();
                camera2.End();
                camera2 = null;
            }

            if(m_GLibMainLoop != null)
            {
                m_GLibMainLoop.Quit();
                m_GLibMainLoop = null;
            }

            if(m_GLibThread != null) 
            {
                // Abort is used because Run may not return promptly after Quit.
                m_GLibThread.Abort();
                m_GLibThread = null;
            }
        }


        private static List<VideoDecoderInfo> ListDecoders(string filter)
        {
            List<VideoDecoderInfo> list = new List<VideoDecoderInfo>();

            // Rank.None as the minimum rank includes every factory of the type, whatever its rank.
            var factoryList = ElementFactory.ListGetElements(ElementFactoryTypeDecoder, Gst.Rank.None);
            foreach (var fName in factoryList)
            {
                if (fName.Name == "avdec_h264") { continue; }   //Skip soft H264 decoder
                if (fName.Name == "avdec_h265") { continue; }   //Skip soft H265 decoder
                if (fName.Name == "openh264dec") { continue; }  //skip cisco soft H264 decoder

                // A factory is added once per matching pad template, so a decoder whose several
                // templates match appears more than once.
                foreach (var _PadTemplate in fName.StaticPadTemplates)
                {
                    try
                    {
                        // Caps that throw while being converted are skipped by the catch, dropping
                        // only that template.
                        if (_PadTemplate.Caps.ToString().Contains(filter))
                        {
                            string longName = GstGetElementLongName(fName.Name);

                            VideoDecoderInfo info = new VideoDecoderInfo();
                            info.Name = fName.Name;
                            info.LongName = longName;
                            list.Add(info);
                        }
                    }
                    catch (Exception _ex)
                    {
                    }
                }
            }

            return list;
        }

        static public string GstGetElementLongName(string name)
        {
            string data = "";

            // gst-inspect output is cached per element, so each name launches the tool at most
            // once while the file exists.
            string path = "cache\\element-" + name + "-info.cache";
            if (File.Exists(path))
            {
                data = File.ReadAllText(path);
            }
            else
            {
                Process myProcess = new Process
                {
                    StartInfo =
                    {
                        FileName = "gstreamer\\bin\\gst-inspect-1.0.exe",
                        CreateNoWindow = true,
                        Arguments = name,
                        UseShellExecute = false,
                        RedirectStandardOutput = true
                    }
                };

                myProcess.Start();
                data = myProcess.StandardOutput.ReadToEnd();
                // Output is read fully before WaitForExit, avoiding a hang when the redirected
                // pipe buffer fills.
                myProcess.WaitForExit();

                File.WriteAllText(path, data);
            }

            try
            {
                string[] parts = data.Split('\n');
                foreach (string part in parts)
                {
                    try
                    {
                        if (part.Contains("Long-name"))
                        {
                            string value = part.Trim();
                            string param = "Long-name";
                            // Returns the text after the label, e.g. "Long-name  Foo Decoder"
                            // gives "Foo Decoder"; colon or padding not removed stays.
                            return value.Split(new string[] { param }, StringSplitOptions.None)[1].Trim();
                        }
                    }
                    catch (Exception _ex) {  } 
                }
            }
            catch (Exception _ex) {  } 

            return "";
        }

        /// <summary>
        /// Falls back to avdec_h264 unless the chosen element can be built; Parse.Launch throwing
        /// for an unknown name leaves the default.
        /// </summary>
        public static string GetH264VideoDecoder()
        {
            string dec = "avdec_h264";

            switch (Status.h264videoDecoderType)
            {
                case DecoderType.HW:
                    {
                        string dec2 = Status.h264hardwareVideoDecoderName;
                        try
                        {
                            Element ptr = Parse.Launch(dec2);
                            ptr.Dispose();

                            dec = dec2;
                        }
                        catch { }

                        break;
                    }

                case DecoderType.Auto:
                    {
                        string dec2 = "";
                        // With an empty list, dec2 stays empty, Parse.Launch fails and the
                        // software decoder is kept.
                        try { dec2 = Status.h264hardwareVideoDecodersList[0].Name; } catch { }

                        try
                        {
                            Element ptr = Parse.Launch(dec2);
                            ptr.Dispose();

                            dec = dec2;
                        }
                        catch { }

                        break;
                    }
            }

            return dec;
        }

        /// <summary>
        /// Same selection as GetH264VideoDecoder, with avdec_h265 as the fallback.
        /// </summary>
        public static string GetH265VideoDecoder()
        {
            string dec = "avdec_h265";

            switch (Status.h265videoDecoderType)
            {
                case DecoderType.HW:
                    {
                        string dec2 = Status.h265hardwareVideoDecoderName;
                        try
                        {
                            Element ptr = Parse.Launch(dec2);
                            ptr.Dispose();

                            dec = dec2;
                        }
                        catch { }

                        break;
                    }

                case DecoderType.Auto:
                    {
                        string dec2 = "";
                        try { dec2 = Status.h265hardwareVideoDecodersList[0].Name; } catch { }

                        try
                        {
                            Element ptr = Parse.Launch(dec2);
                            ptr.Dispose();

                            dec = dec2;
                        }
                        catch { }

                        break;
                    }
            }

            return dec;
        }
    }

    public class VideoDecoderInfo
    {
        public string Name;
        public string LongName;
    }
}
