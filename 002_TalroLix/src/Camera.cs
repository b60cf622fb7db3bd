/*
 * Receives an H.264 or H.265 video stream and an Opus RTP audio stream over UDP through a
 * GStreamer pipeline, draws the video into a window handle and can record both to MP4 files. The
 * instance numbered 0 gets the full pipeline: picture adjustment, flipping, optional GL lens
 * correction, and three tee branches that pass frames through app sinks to a virtual camera, a
 * 320x200 tracking consumer and NDI. The instance numbered 1 gets a plain decode-and-display
 * chain. A one-second status timer watches the sink position to raise signal found or lost; these
 * show or hide the view, start or stop recording and rebuild the pipeline. A second timer runs
 * delayed rebuilds after bus errors, end-of-stream or a zero port, and each rebuild binds new UDP
 * ports picked by the system and publishes them through MediaHelper.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Gst.Video;

using TalroLix.Restreaming;

namespace TalroLix
{
    /// <summary>
    /// Owns one receive pipeline and its helpers. Callers build it with the constructor, call
    /// Enable to start playback and End to release timers, app sink handlers and the pipeline.
    /// </summary>
    public class Camera
    {
        /// <summary>
        /// Signature of the log callback; myLog calls it with messages already prefixed by the
        /// player number.
        /// </summary>
        public delegate void Method(string msg);
        public event Camera.Method onLog;

        /// <summary>
        /// Signature of the visibility callback; Show passes true and Hide passes false.
        /// </summary>
        public delegate void MethodVisibleSet(bool state);
        public event Camera.MethodVisibleSet SetVisible;

        /// <summary>
        /// Status timer, ticking every second once started; timer_Tick uses it for signal detection
        /// and pending key frame requests.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Restart timer; it is started when a rebuild is needed, and timerSlow_Tick stops it after
        /// one tick, so it behaves as a one-second delay.
        /// </summary>
        private System.Timers.Timer timerSlow;

        /// <summary>
        /// The live pipeline; it is null before the first build and after ClearPipeline, and
        /// several public methods use it without a null check.
        /// </summary>
        private Gst.Pipeline m_Pipeline;
        private Gst.Bus bus;

        /// <summary>
        /// Video source element, a udpsrc; GetVideoPort reads the bound port back from it.
        /// </summary>
        private Gst.Element m_Source;
        /// <summary>
        /// Parser on the received stream; GetCurrentVideoParams reads the negotiated width, height
        /// and framerate from its src pad.
        /// </summary>
        private Gst.Element m_Parse;
        /// <summary>
        /// Timestamper on the recording branch; it is created per recording in RecordStart and
        /// removed in RecordStop.
        /// </summary>
        private Gst.Element m_Timestamper;
        private Gst.Element m_Decode2;
        private Gst.Element m_Queue;
        /// <summary>
        /// Valve in front of the decoder; when it drops, decoding and display stop, but the
        /// recording tee sits upstream of it, so recording keeps its input.
        /// </summary>
        private Gst.Element m_Valve;
        private Gst.Element m_Decode;
        private Gst.Element m_VideoCorrect;
        /// <summary>
        /// videoflip element; SetFlipMethod and GetFlipMethod access its method property and assume
        /// it exists.
        /// </summary>
        private Gst.Element m_Flip;
        private Gst.Element m_Download;
        /// <summary>
        /// Display sink, d3d11videosink when available and d3dvideosink as the fallback; the window
        /// overlay, sync and aspect settings, position queries and snapshots all go through it.
        /// </summary>
        private Gst.Element m_Sink;
        private Gst.Element m_glUpload;
        private Gst.Element m_glColorConvert;
        /// <summary>
        /// GL shader element for lens correction; it is created only when correction is enabled at
        /// build time, and SetDefisheyeParam does nothing while it is null.
        /// </summary>
        private Gst.Element m_glShader;
        private Gst.Element m_gldownload;

        private Gst.Element a_Source;
        private Gst.Element a_Caps;
        private Gst.Element a_Parse;
        /// <summary>
        /// Jitter buffer between the RTP caps filter and the Opus depayloader; it reorders and
        /// times incoming audio packets.
        /// </summary>
        private Gst.Element a_JitterBuffer;
        private Gst.Element a_Decode;
        /// <summary>
        /// Tee after the Opus decoder; RecordStart attaches the audio recording branch to it.
        /// </summary>
        private Gst.Element a_RecTee;
        private Gst.Element a_Queue;
        private Gst.Element a_Convert;
        private Gst.Element a_Resample;
        private Gst.Element a_Queue2;
        /// <summary>
        /// Audio output is a fakesink, so decoded audio is not played; it only reaches the
        /// recording branch.
        /// </summary>
        private Gst.Element a_Sink;

        /// <summary>
        /// Virtual camera branch: tee, valve, D3D11 upload and convert to the VirtualCamHelper
        /// size, download as BGRA, queue, then the app sink. It exists only in pipeline 1.
        /// </summary>
        private Gst.Element m_FrameGrabberVirtualCamTee;
        private Gst.Element m_FrameGrabberVirtualCamValve;
        private Gst.Element m_FrameGrabberVirtualCamUpload;
        private Gst.Element m_FrameGrabberVirtualCamConvert;
        private Gst.Element m_FrameGrabberVirtualCamConvertCaps;
        private Gst.Element m_FrameGrabberVirtualCamDownload;
        private Gst.Element m_FrameGrabberVirtualCamDownloadCaps;
        private Gst.Element m_FrameGrabberVirtualCamQueue2;
        private Gst.App.AppSink AppSinkFrameGrabberVirtualCam;

        /// <summary>
        /// Tracking branch: frames are scaled to 320x200 on the CPU or via D3D11, depending on the
        /// sink chosen, before the shared app sink.
        /// </summary>
        private Gst.Element m_FrameGrabberShmemTee;
        private Gst.Element m_FrameGrabberShmemValve;
        private Gst.App.AppSink AppSinkFrameGrabberShmem;
        private Gst.Element m_TrackingResize;
        private Gst.Element m_TrackingResizeCaps;
        private Gst.Element m_TrackingDownload;
        private Gst.Element m_TrackingUpload;
        private Gst.Element m_TrackingDownloadCaps;
        private Gst.Element m_TrackingQueue;

        /// <summary>
        /// NDI branch: frames are converted in D3D11 memory and downloaded as BGRA at the source
        /// size.
        /// </summary>
        private Gst.Element m_FrameGrabberNDITee;
        private Gst.Element m_FrameGrabberNDIQueue;
        private Gst.Element m_FrameGrabberNDIValve;
        private Gst.Element m_FrameGrabberNDIUpload;
        private Gst.Element m_FrameGrabberNDIConvert;
        private Gst.Element m_FrameGrabberNDIConvertCaps;
        private Gst.Element m_FrameGrabberDownload;
        private Gst.Element m_FrameGrabberDownloadCaps;
        private Gst.Element m_FrameGrabberQueue2;
        private Gst.App.AppSink AppSinkFrameGrabberNDI;

        /// <summary>
        /// Video recording branch elements; the tee lives for the whole pipeline, and the rest
        /// exist only while a recording runs.
        /// </summary>
        private Gst.Element m_RecTee;
        private Gst.Element m_RecQueue;
        private Gst.Element m_RecParse;
        private Gst.Element m_RecMuxer;
        private Gst.Element m_RecFileRecorder;

        /// <summary>
        /// Audio recording elements. Received audio and a silent test source are mixed, encoded to
        /// AAC and fed into the same muxer as the video.
        /// </summary>
        private Gst.Element a_RecAudioQueueIn;
        private Gst.Element a_RecAudioConvert;
        private Gst.Element a_RecAudioResample;
        private Gst.Element a_RecAudioQueueOut;
        private Gst.Element a_RecFakeSrc;
        private Gst.Element a_RecFakeSrcConvert;
        private Gst.Element a_RecFakeSrcResample;
        private Gst.Element a_RecFakeQueueOut;
        private Gst.Element a_RecMixer;
        private Gst.Element a_RecFakeAudioConvert;
        private Gst.Element a_RecFakeAudioResample;
        private Gst.Element a_RecFakeAudioEncoder;
        private Gst.Element a_RecFakeAudioParser;
        private Gst.Element a_RecFakeAudioQueueOut;

        /// <summary>
        /// True between a successful RecordStart and the next RecordStop; it guards against
        /// starting twice and triggers the stop before rebuilds.
        /// </summary>
        private bool recordActive;
        /// <summary>
        /// Network timestamp taken when recording started; getRecordDuration measures from it, and
        /// while it is zero the duration reported is zero.
        /// </summary>
        private double recordTimestamp;
        /// <summary>
        /// Path of the current MP4; RecordStop checks its size and deletes it if empty, then clears
        /// it.
        /// </summary>
        private string recordFilename;
        private bool autoFlip;

        /// <summary>
        /// Overlay adapter bound to the sink so that video is drawn into VideoWindowHandle; it is
        /// recreated by SetOutput and detached in ClearPipeline.
        /// </summary>
        private Gst.Video.VideoOverlayAdapter videooverlay;

        /// <summary>
        /// Target window for video; a zero handle makes SetOutput return without binding an
        /// overlay.
        /// </summary>
        public nint VideoWindowHandle = IntPtr.Zero;
        /// <summary>
        /// Selects the pipeline layout: 0 builds UpdatePipeline1, 1 builds UpdatePipeline2, and any
        /// other value builds nothing.
        /// </summary>
        public int number;
        /// <summary>
        /// Set once a build reaches Playing and cleared on clear or failure; the app sink callbacks
        /// and SaveSnapshot ignore work while it is false.
        /// </summary>
        public bool ready;
        /// <summary>
        /// Signal flag maintained by timer_Tick from sink position progress; RecordStart and
        /// SaveSnapshot require it.
        /// </summary>
        public bool active;
        public bool enabled;
        /// <summary>
        /// Last sink position seen by timer_Tick, in nanoseconds; it is reset to 0 on rebuild and
        /// recording start so the first new reading counts as progress.
        /// </summary>
        private long currentPosition;

        /// <summary>
        /// Uniform set for the lens shader, holding the POWER value. It is reused across builds and
        /// disposed in End.
        /// </summary>
        private Gst.Structure defishShaderParamStruct = new Gst.Structure("uniforms");

        /// <summary>
        /// Direct native calls on raw handles for pulling and mapping samples in the frame
        /// callbacks and snapshot path. Every sample obtained here must be released with
        /// gst_mini_object_unref.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libgstapp-1.0-0.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern nint gst_app_sink_pull_sample(nint raw);

        [System.Runtime.InteropServices.DllImport("libgstreamer-1.0-0.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern nint gst_sample_get_buffer(nint raw);

        [System.Runtime.InteropServices.DllImport("libgstreamer-1.0-0.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern bool gst_buffer_map(nint raw, nint info, int flags);

        [System.Runtime.InteropServices.DllImport("libgstreamer-1.0-0.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void gst_buffer_unmap(nint raw, nint info);

        [System.Runtime.InteropServices.DllImport("libgstreamer-1.0-0.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void gst_mini_object_unref(nint raw);

        [System.Runtime.InteropServices.DllImport("libgstreamer-1.0-0.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern nint gst_sample_get_caps(nint raw);

        [System.Runtime.InteropServices.DllImport("libgstbase-1.0-0.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern nint gst_base_sink_get_last_sample(nint raw);

        /// <summary>
        /// Converts a sample to the given caps. The timeout is in nanoseconds, and the last
        /// argument is passed as 0, so no error object is requested.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libgstvideo-1.0-0.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern nint gst_video_convert_sample(nint sample, nint caps, long timeout, int err);

        /// <summary>
        /// Reusable copy buffers, one per grabber; each is reallocated only when the mapped frame
        /// size changes, so a steady stream copies into the same array every frame.
        /// </summary>
        private byte[] convertBuffer = null;
        private byte[] convertBufferShmem = null;
        private byte[] convertBufferNDI = null;
        /// <summary>
        /// Chooses the H.265 parser and decoder, and H.265 recording elements, for pipeline 1 only;
        /// pipeline 2 always uses H.264.
        /// </summary>
        public bool useH265 = false;
        /// <summary>
        /// Records which sink was created in pipeline 1, so the tracking branch can use D3D11
        /// scaling with d3d11videosink or CPU videoscale with d3dvideosink.
        /// </summary>
        private bool use_hw_draw_d11 = false;
        /// <summary>
        /// Consecutive status ticks without position progress; signal loss is declared when it
        /// exceeds 3, so on the fourth stalled second.
        /// </summary>
        private int lost_counter = 0;
        /// <summary>
        /// Rebuild request consumed by timerSlow_Tick; it is set by bus errors, end-of-stream,
        /// failed builds and a zero video port.
        /// </summary>
        private bool needRestart = false;
        /// <summary>
        /// Set by every UpdatePipelines call and consumed on the next status tick, which sends one
        /// key frame request.
        /// </summary>
        private bool needKeyframe = false;

        void myLog(string msg)
        {
            // Prefixes messages with the player number, so camera 1 logs as "Player 1: ...".
            // Messages are dropped when no handler is attached.
            if (onLog != null) onLog("Player " + number.ToString() + ": " + msg);
        }



        /// <summary>
        /// Stores the window handle and number. Only camera 0 creates the three named app sinks;
        /// they are created once and reused across every rebuild of pipeline 1.
        /// </summary>
        public Camera(int number, nint handle)
        {
            VideoWindowHandle = handle;
            this.number = number;

            active = false;
            ready = false;

            if (this.number == 0)
            {
                // Drop=true discards old frames instead of queueing them when the callback is
                // slow, Sync=false delivers frames as they arrive, and emit-signals is required
                // for NewSample to fire.
                AppSinkFrameGrabberVirtualCam = new Gst.App.AppSink("appsink1");
                AppSinkFrameGrabberVirtualCam.Sync = false;
                AppSinkFrameGrabberVirtualCam.Async = true;
                AppSinkFrameGrabberVirtualCam.EnableLastSample = false;
                AppSinkFrameGrabberVirtualCam.Drop = true;
                AppSinkFrameGrabberVirtualCam.AsyncEnabled = false;
                AppSinkFrameGrabberVirtualCam.NewSample += new Gst.App.NewSampleHandler(FrameGrabberVirtualCamNewSample);
                AppSinkFrameGrabberVirtualCam["emit-signals"] = true;

                AppSinkFrameGrabberShmem = new Gst.App.AppSink("appsink2");
                AppSinkFrameGrabberShmem.Sync = false;
                AppSinkFrameGrabberShmem.Async = true;
                AppSinkFrameGrabberShmem.EnableLastSample = false;
                AppSinkFrameGrabberShmem.Drop = true;
                AppSinkFrameGrabberShmem.AsyncEnabled = false;
                AppSinkFrameGrabberShmem.NewSample += new Gst.App.NewSampleHandler(FrameGrabberShmemNewSample);
                AppSinkFrameGrabberShmem["emit-signals"] = true;


                AppSinkFrameGrabberNDI = new Gst.App.AppSink("appsink3");
                AppSinkFrameGrabberNDI.Sync = false;
                AppSinkFrameGrabberNDI.Async = true;
                AppSinkFrameGrabberNDI.EnableLastSample = false;
                AppSinkFrameGrabberNDI.Drop = true;
                AppSinkFrameGrabberNDI.AsyncEnabled = false;
                AppSinkFrameGrabberNDI.NewSample += new Gst.App.NewSampleHandler(FrameGrabberNDINewSample);
                AppSinkFrameGrabberNDI["emit-signals"] = true;
            }

            // Both timers fire every 1000 ms but stay stopped until a build, Enable or a restart
            // request starts them.
            timer = new System.Timers.Timer(1000);
            timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Tick);

            timerSlow = new System.Timers.Timer(1000);
            timerSlow.Elapsed += new System.Timers.ElapsedEventHandler(timerSlow_Tick);
        }



        /// <summary>
        /// Stops and disposes both timers, detaches the app sink handlers, disposes the shader
        /// uniforms and tears the pipeline down. The handlers are removed with new delegate
        /// instances, which works because delegate equality compares target and method.
        /// </summary>
        public void End()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Elapsed -= new System.Timers.ElapsedEventHandler(timer_Tick);
                timer.Dispose();
                timer = null;
            }

            if (timerSlow != null)
            {
                timerSlow.Stop();
                timerSlow.Elapsed -= new System.Timers.ElapsedEventHandler(timerSlow_Tick);
                timerSlow.Dispose();
                timerSlow = null;
            }

            if (number == 0)
            {
                // Each removal is wrapped separately so a failure on one sink does not skip the
                // others.
                try { AppSinkFrameGrabberVirtualCam.NewSample -= new Gst.App.NewSampleHandler(FrameGrabberVirtualCamNewSample); }
                catch { }

                try { AppSinkFrameGrabberShmem.NewSample -= new Gst.App.NewSampleHandler(FrameGrabberShmemNewSample); }
                catch { }

                try { AppSinkFrameGrabberNDI.NewSample -= new Gst.App.NewSampleHandler(FrameGrabberNDINewSample); }
                catch { }
            }

            if (defishShaderParamStruct != null)
            {
                defishShaderParamStruct.Dispose();
                defishShaderParamStruct = null;
            }

            active = false;
            ready = false;

            ClearPipeline();
        }



        /// <summary>
        /// Does nothing if already enabled. Otherwise it starts the status timer, builds a pipeline
        /// only when none exists (errors are swallowed), then sets it to Playing.
        /// </summary>
        public void Enable()
        {
            if (enabled) return;

            if (timer != null)timer.Start();

            if (m_Pipeline == null)
            {
                try { ClearPipeline(); }
                catch { }

                try { UpdatePipelines(); }
                catch { }
            }

            PlayPipeline();
            enabled = true;
            myLog("enabled");
        }



        /// <summary>
        /// Does nothing if not enabled. Otherwise it stops the status timer and tears the pipeline
        /// down; PausePipeline only acts if a pipeline still exists at that point.
        /// </summary>
        public void Disable()
        {
            if (!enabled) return;

            if (timer != null) timer.Stop();

            try { ClearPipeline(); }
            catch { }

            PausePipeline();
            enabled = false;
            myLog("disabled");
        }



        /// <summary>
        /// Ready keeps elements allocated but stops data flow.
        /// </summary>
        private void PausePipeline()
        {
            if (m_Pipeline == null) return;
            m_Pipeline.SetState(Gst.State.Ready);
        }



        private void PlayPipeline()
        {
            if (m_Pipeline == null) return;
            m_Pipeline.SetState(Gst.State.Playing);
        }



        /// <summary>
        /// Zeroes the published ports for this camera before rebuilding, so other code never sees a
        /// port from the pipeline being replaced. The key frame request flag is set even when the
        /// build fails.
        /// </summary>
        public void UpdatePipelines()
        {
            if (number == 0)
            {
                MediaHelper.camera_0_video_port = 0;
                MediaHelper.camera_0_audio_port = 0;
                UpdatePipeline1();
            }

            if (number == 1)
            {
                MediaHelper.camera_1_video_port = 0;
                MediaHelper.camera_1_audio_port = 0;
                UpdatePipeline2();
            }

            needKeyframe = true;
        }



        /// <summary>
        /// Builds pipeline 1 from scratch. It stops any recording and the status timer, clears the
        /// old pipeline, creates and links all elements, binds the window, then sets Playing and
        /// publishes the ports. Any exception leaves ready false and schedules a retry through
        /// timerSlow. The grabber valves are set from their helpers' enabled flags afterwards,
        /// whether or not the build succeeded.
        /// </summary>
        private void UpdatePipeline1()
        {
            if (recordActive)
            {
                try { RecordStop(); }
                catch { }
            }

            if (timer != null)timer.Stop();
            ready = false;
            // Resetting the position makes the first reading after the rebuild count as progress
            // in timer_Tick.
            currentPosition = 0;

            MediaHelper.camera_0_video_port = 0;
            MediaHelper.camera_0_audio_port = 0;

            if (m_Pipeline != null)
            {
                try
                {
                    ClearPipeline();
                }
                catch (Exception ex) { myLog("clear pipeline failed: " + ex.ToString()); }
            }

            m_Pipeline = new Gst.Pipeline();

            // Both udpsrc elements use port 0, so the operating system assigns free ports, which
            // are read back after Playing. The 30000000-byte receive buffer and do-timestamp,
            // which stamps buffers on arrival, apply to video only.
            try
            {
                // VIDEO FROM SOURCE
                m_Source = Gst.Parse.Launch("udpsrc port=0 reuse=true buffer-size=30000000 do-timestamp=true");

                string decoder;
                // The decoder element name comes from MediaHelper, and the log shows both its
                // factory name and long name.
                if (useH265)
                {
                    m_Parse = Gst.Parse.Launch("h265parse");
                    decoder = MediaHelper.GetH265VideoDecoder();
                    m_Decode = Gst.Parse.Launch(decoder);
                    myLog("using decoder " + decoder + " " + MediaHelper.GstGetElementLongName(decoder));
                }
                else
                {
                    m_Parse = Gst.Parse.Launch("h264parse");
                    decoder = MediaHelper.GetH264VideoDecoder();
                    m_Decode = Gst.Parse.Launch(decoder);
                    myLog("using decoder " + decoder + " " + MediaHelper.GstGetElementLongName(decoder));
                }

                // Flip method, brightness, contrast and saturation are taken from the saved Status
                // values at build time; the setters below change them while running.
                m_Flip = Gst.Parse.Launch("videoflip method=" + Status.flip_method.ToString());

                bool sync = Status.video_sync;
                m_VideoCorrect = Gst.Parse.Launch("videobalance");

                SetBrightness(Status.image_brightness);
                SetContrast(Status.image_contrast);
                SetSaturation(Status.image_saturation);

                // Parse.Launch throws when the d3d11videosink factory is unavailable, so the catch
                // falls back to d3dvideosink; create-render-window=false makes it draw only into
                // the overlay window.
                try
                {
                    m_Sink = Gst.Parse.Launch("d3d11videosink sync=" + sync.ToString() + " force-aspect-ratio=" + Status.force_aspect_ratio.ToString());
                    use_hw_draw_d11 = true;
                }
                catch
                {
                    m_Sink = null;
                }

                if (m_Sink == null)
                {
                    m_Sink = Gst.Parse.Launch("d3dvideosink sync=" + sync.ToString() + " force-aspect-ratio=" + Status.force_aspect_ratio.ToString() + " create-render-window=false");
                    use_hw_draw_d11 = false;
                }

                // The recording tee is linked between the parser and the queue, so recordings get
                // parsed but undecoded video.
                m_RecTee = Gst.Parse.Launch("tee");
                m_Queue = Gst.Parse.Launch("queue");



                // VIRTUAL CAM GRABBER PIPELINE

                m_FrameGrabberVirtualCamTee = Gst.Parse.Launch("tee");
                // The valve starts with drop=true; SetVirtualCamGrabberState opens it after the
                // build. max-size-time on the queue is 5000000000 ns, that is 5 seconds.
                m_FrameGrabberVirtualCamValve = Gst.Parse.Launch("valve drop=true");
                m_FrameGrabberVirtualCamUpload = Gst.Parse.Launch("d3d11upload");
                m_FrameGrabberVirtualCamConvert = Gst.Parse.Launch("d3d11convert");
                m_FrameGrabberVirtualCamConvertCaps = Gst.Parse.Launch("capsfilter caps=\"video/x-raw(memory:D3D11Memory),width=" + VirtualCamHelper.GetWidth().ToString() + ",height=" + VirtualCamHelper.GetHeight().ToString() + "\"");
                m_FrameGrabberVirtualCamDownload = Gst.Parse.Launch("d3d11download");
                m_FrameGrabberVirtualCamDownloadCaps = Gst.Parse.Launch("capsfilter caps=\"video/x-raw,format=BGRA\"");
                m_FrameGrabberVirtualCamQueue2 = Gst.Parse.Launch("queue max-size-time=5000000000");

                // Each branch is added and linked before the main chain, so each tee's first src
                // pad goes to its own branch and the later link to the next element takes a second
                // pad.
                m_Pipeline.Add(m_FrameGrabberVirtualCamTee, m_FrameGrabberVirtualCamValve, m_FrameGrabberVirtualCamUpload, m_FrameGrabberVirtualCamConvert, m_FrameGrabberVirtualCamConvertCaps, m_FrameGrabberVirtualCamDownload, m_FrameGrabberVirtualCamDownloadCaps, m_FrameGrabberVirtualCamQueue2, AppSinkFrameGrabberVirtualCam);
                Gst.Element.Link(m_FrameGrabberVirtualCamTee, m_FrameGrabberVirtualCamValve, m_FrameGrabberVirtualCamUpload, m_FrameGrabberVirtualCamConvert, m_FrameGrabberVirtualCamConvertCaps, m_FrameGrabberVirtualCamDownload, m_FrameGrabberVirtualCamDownloadCaps, m_FrameGrabberVirtualCamQueue2, AppSinkFrameGrabberVirtualCam);



                // SHMEM GRABBER PIPELINE

                m_FrameGrabberShmemTee = Gst.Parse.Launch("tee");
                // Both tracking variants end in the same 320x200 size, which
                // FrameGrabberShmemNewSample converts again to 320x200 BGR.
                m_FrameGrabberShmemValve = Gst.Parse.Launch("valve drop=true");

                if (!use_hw_draw_d11)
                {
                    m_TrackingResize = Gst.Parse.Launch("videoscale");
                    m_TrackingResizeCaps = Gst.Parse.Launch("capsfilter caps=\"video/x-raw,width=320,height=200\"");
                    m_TrackingQueue = Gst.Parse.Launch("queue max-size-time=5000000000");
                    m_Pipeline.Add(m_FrameGrabberShmemTee, m_FrameGrabberShmemValve, m_TrackingResize, m_TrackingResizeCaps, m_TrackingQueue, AppSinkFrameGrabberShmem);
                    Gst.Element.Link(m_FrameGrabberShmemTee, m_FrameGrabberShmemValve, m_TrackingResize, m_TrackingResizeCaps, m_TrackingQueue, AppSinkFrameGrabberShmem);
                }

                if (use_hw_draw_d11)
                {
                    m_TrackingUpload = Gst.Parse.Launch("d3d11upload");
                    m_TrackingResize = Gst.Parse.Launch("d3d11convert");
                    m_TrackingResizeCaps = Gst.Parse.Launch("capsfilter caps=\"video/x-raw(memory:D3D11Memory),format=I420,width=320,height=200\"");
                    m_TrackingDownload = Gst.Parse.Launch("d3d11download");
                    m_TrackingDownloadCaps = Gst.Parse.Launch("capsfilter caps=\"video/x-raw\"");
                    m_TrackingQueue = Gst.Parse.Launch("queue max-size-time=5000000000");
                    m_Pipeline.Add(m_FrameGrabberShmemTee, m_FrameGrabberShmemValve, m_TrackingUpload, m_TrackingResize, m_TrackingResizeCaps, m_TrackingDownload, m_TrackingDownloadCaps, m_TrackingQueue, AppSinkFrameGrabberShmem);
                    Gst.Element.Link(m_FrameGrabberShmemTee, m_FrameGrabberShmemValve, m_TrackingUpload, m_TrackingResize, m_TrackingResizeCaps, m_TrackingDownload, m_TrackingDownloadCaps, m_TrackingQueue, AppSinkFrameGrabberShmem);
                }



                // NDI GRABBER PIPELINE

                m_FrameGrabberNDITee = Gst.Parse.Launch("tee");
                // Unlike the other branches, this one queues before its valve, and its caps keep
                // the source size, so NDI frames have the stream's own width and height.
                m_FrameGrabberNDIQueue = Gst.Parse.Launch("queue max-size-time=5000000000");
                m_FrameGrabberNDIValve = Gst.Parse.Launch("valve drop=true");
                m_FrameGrabberNDIUpload = Gst.Parse.Launch("d3d11upload");
                m_FrameGrabberNDIConvert = Gst.Parse.Launch("d3d11convert");
                m_FrameGrabberNDIConvertCaps = Gst.Parse.Launch("capsfilter caps=\"video/x-raw(memory:D3D11Memory)\"");
                m_FrameGrabberDownload = Gst.Parse.Launch("d3d11download");
                m_FrameGrabberDownloadCaps = Gst.Parse.Launch("capsfilter caps=\"video/x-raw,format=BGRA\"");
                m_FrameGrabberQueue2 = Gst.Parse.Launch("queue max-size-time=5000000000");

                m_Pipeline.Add(m_FrameGrabberNDITee, m_FrameGrabberNDIQueue, m_FrameGrabberNDIValve, m_FrameGrabberNDIUpload, m_FrameGrabberNDIConvert, m_FrameGrabberNDIConvertCaps, m_FrameGrabberDownload, m_FrameGrabberDownloadCaps, m_FrameGrabberQueue2, AppSinkFrameGrabberNDI);
                Gst.Element.Link(m_FrameGrabberNDITee, m_FrameGrabberNDIQueue, m_FrameGrabberNDIValve, m_FrameGrabberNDIUpload, m_FrameGrabberNDIConvert, m_FrameGrabberNDIConvertCaps, m_FrameGrabberDownload, m_FrameGrabberDownloadCaps, m_FrameGrabberQueue2, AppSinkFrameGrabberNDI);


                // Valve drop is initialised from Status.disable_video_decoding;
                // setDecoderValveDrop changes it later.
                m_Valve = Gst.Parse.Launch("valve");
                m_Valve["drop"] = Status.disable_video_decoding;

                // Adding to pipeline the minimum for current playback
                m_Pipeline.Add(m_Source, m_RecTee, m_Queue, m_Parse, m_Valve, m_Decode, m_VideoCorrect, m_Flip, m_Download, m_Sink);
                // Main chain: source, parser, recording tee, queue, valve, decoder, videobalance.
                // It ends at videobalance because what follows depends on lens correction.
                Gst.Element.Link(m_Source, m_Parse, m_RecTee, m_Queue, m_Valve, m_Decode, m_VideoCorrect );

                // The check of number is always true inside pipeline 1. The three tees are linked
                // in series ahead of the GL stage, so grabbers receive flipped but uncorrected
                // frames.
                if (Status.lense_correction_enabled && number == 0)
                {
                    // Gl versions
                    m_glUpload = Gst.Parse.Launch("glupload");
                    m_glColorConvert = Gst.Parse.Launch("glcolorconvert");

                    m_glShader = Gst.Parse.Launch("glshader");
                    // With POWER above zero the shader pushes pixels outward along the radius
                    // using tan; below zero it uses atan with the power scaled by 10; at exactly
                    // zero it samples the original coordinates.
                    m_glShader["fragment"] = "precision mediump float; uniform float POWER; uniform vec2 resolution; uniform sampler2D u_Texture; uniform float width; uniform float height; float prop; void main() { vec2 fragCoord = gl_FragCoord.xy; vec2 iResolution = vec2(width, height); vec2 p = fragCoord.xy / iResolution.x; prop = iResolution.x / iResolution.y; vec2 m = vec2(0.5, 0.5 / prop); vec2 d = p - m; float r = sqrt(dot(d, d));  float power = POWER; float bind; if (power > 0.0) bind = sqrt(dot(m, m)); else { if (prop < 1.0) bind = m.x; else bind = m.y; } vec2 uv; if (power > 0.0) uv = m + normalize(d) * tan(r * power) * bind / tan( bind * power); else if (power < 0.0) uv = m + normalize(d) * atan(r * -power * 10.0) * bind / atan(-power * bind * 10.0); else uv = p; vec4 col = texture2D(u_Texture, vec2(uv.x, uv.y * prop)); gl_FragColor = col; }";
                    // The uniform starts from Status.lense_correction_value, cast to float because
                    // the shader declares POWER as float.
                    defishShaderParamStruct.SetValue("POWER", new GLib.Value((float)Status.lense_correction_value));
                    m_glShader["uniforms"] = defishShaderParamStruct;

                    m_gldownload = Gst.Parse.Launch("gldownload");

                    m_Pipeline.Add(m_glUpload, m_glColorConvert, m_glShader, m_gldownload);
                    Gst.Element.Link(m_VideoCorrect, m_Flip, m_FrameGrabberVirtualCamTee, m_FrameGrabberShmemTee, m_FrameGrabberNDITee, m_glUpload, m_glColorConvert, m_glShader, m_gldownload, m_Sink);
                }
                else
                {
                    // Without correction, the flip output runs through the three tees straight
                    // into the sink.
                    Gst.Element.Link(m_VideoCorrect, m_Flip, m_FrameGrabberVirtualCamTee, m_FrameGrabberShmemTee, m_FrameGrabberNDITee, m_Sink);
                }

                // AUDIO FROM SOURCE
                a_Source = Gst.Parse.Launch("udpsrc port=0");
                // The audio queues hold at most 10000000 ns (10 ms) and leak downstream, so older
                // buffers are dropped rather than letting audio latency grow.
                a_RecTee = Gst.Parse.Launch("tee");
                a_Queue = Gst.Parse.Launch("queue max-size-buffers=0 max-size-bytes=0 max-size-time=10000000 leaky=downstream");
                // The capsfilter tells the depayloader what the raw UDP packets carry: Opus in RTP
                // at 48000 Hz with payload type 96.
                a_Caps = Gst.Parse.Launch("capsfilter caps=\"application/x-rtp,media=audio,clock-rate=48000,encoding-name=OPUS,payload=96\"");
                a_JitterBuffer = Gst.Parse.Launch("rtpjitterbuffer");
                a_Parse = Gst.Parse.Launch("rtpopusdepay");
                a_Decode = Gst.Parse.Launch("opusdec");
                a_Convert = Gst.Parse.Launch("audioconvert");
                a_Resample = Gst.Parse.Launch("audioresample");
                a_Queue2 = Gst.Parse.Launch("queue max-size-buffers=0 max-size-bytes=0 max-size-time=10000000 leaky=downstream");
                a_Sink = Gst.Parse.Launch("fakesink sync=false async=false");

                // Adding to pipeline the minimum for current playback
                m_Pipeline.Add(a_Source, a_Caps, a_JitterBuffer, a_Parse, a_Decode, a_RecTee, a_Queue, a_Convert, a_Resample, a_Queue2, a_Sink);
                Gst.Element.Link(a_Source, a_Caps, a_JitterBuffer, a_Parse, a_Decode, a_RecTee, a_Queue, a_Convert, a_Resample, a_Queue2, a_Sink);

                // The overlay is bound while the pipeline is not yet Playing, so SetOutput does
                // not pause and resume it here.
                SetOutput(VideoWindowHandle);

                // A signal watch on the bus delivers Error and EOS messages to HandleMessage,
                // which schedules a rebuild.
                bus = m_Pipeline.Bus;
                bus.AddSignalWatch();
                bus.Message += new Gst.MessageHandler(HandleMessage);
                m_Pipeline.SetState(Gst.State.Playing);
                ready = true;

                // The ports are read after Playing, when the sources have bound. A zero video port
                // means binding did not happen, so a rebuild is scheduled.
                MediaHelper.camera_0_video_port = GetVideoPort();
                MediaHelper.camera_0_audio_port = GetAudioPort();
                myLog("using port: video " + GetVideoPort().ToString() + " audio " + GetAudioPort().ToString());
                if (GetVideoPort() == 0)
                {
                    needRestart = true;
                    if (timerSlow != null) timerSlow.Start();
                }

                timer.Start(); // status timer
                myLog("update pipeline OK");

                // Recording starts here only if Status.rec_enabled is set and the camera is
                // already active; otherwise it begins later from SignalFound.
                if (Status.rec_enabled) RecordStart();
            }
            catch (Exception ex)
            {
                myLog("failed to create pipeline: " + ex.ToString());
                ready = false;
                MediaHelper.camera_0_video_port = 0;
                MediaHelper.camera_0_audio_port = 0;
                needRestart = true;
                if (timerSlow != null) timerSlow.Start();
            }

            // Runs after the try or catch, so the valves follow NDI.Enabled and
            // VirtualCamHelper.Enabled; both setters return early when a valve was never created.
            SetNDIGrabberState(NDI.Enabled);
            SetVirtualCamGrabberState(VirtualCamHelper.Enabled);
        }



        /// <summary>
        /// Builds pipeline 2: UDP H.264 video parsed, teed for recording, queued, decoded and
        /// drawn, with no valve, picture adjustment, flip or grabbers, plus the same Opus audio
        /// path. Failures are handled as in pipeline 1.
        /// </summary>
        private void UpdatePipeline2()
        {
            if (recordActive)
            {
                try { RecordStop(); }
                catch { }
            }

            if (timer != null)timer.Stop();
            ready = false;
            currentPosition = 0;

            MediaHelper.camera_1_video_port = 0;
            MediaHelper.camera_1_audio_port = 0;

            if (m_Pipeline != null)
            {
                try
                {
                    ClearPipeline();
                }
                catch (Exception ex) { myLog("clear pipeline failed: " + ex.ToString()); }
            }

            m_Pipeline = new Gst.Pipeline();

            try
            {
                // VIDEO FROM SOURCE
                m_Source = Gst.Parse.Launch("udpsrc port=0 reuse=true buffer-size=30000000 do-timestamp=true");
                // This pipeline is always H.264, regardless of useH265.
                m_Parse = Gst.Parse.Launch("h264parse");

                string decoder = MediaHelper.GetH264VideoDecoder();
                try
                {
                    // For these two AppType values the software decoder avdec_h264 replaces
                    // MediaHelper's choice; the try covers a missing current device.
                    if (NetworkHelper.currentDevice.AppType == 22 || NetworkHelper.currentDevice.AppType == 32) decoder = "avdec_h264";
                }
                catch { }
                m_Decode = Gst.Parse.Launch(decoder);
                myLog("using decoder " + decoder + " " + MediaHelper.GstGetElementLongName(decoder));

                // Sync and aspect ratio are fixed to false here instead of read from Status.
                try
                {
                    m_Sink = Gst.Parse.Launch("d3d11videosink sync=false force-aspect-ratio=false");
                    use_hw_draw_d11 = true;
                }
                catch
                {
                    m_Sink = null;
                }

                if (m_Sink == null)
                {
                    m_Sink = Gst.Parse.Launch("d3dvideosink sync=false force-aspect-ratio=false create-render-window=false");
                    use_hw_draw_d11 = false;
                }

                m_RecTee = Gst.Parse.Launch("tee");
                m_Queue = Gst.Parse.Launch("queue");

                // Adding to pipeline the minimum for current playback
                m_Pipeline.Add(m_Source, m_Parse, m_RecTee, m_Queue, m_Decode, m_Sink);
                // The video sink is linked straight after the decoder.
                Gst.Element.Link(m_Source, m_Parse, m_RecTee, m_Queue, m_Decode, m_Sink);

                // AUDIO FROM SOURCE
                a_Source = Gst.Parse.Launch("udpsrc port=0");
                // Same audio chain as pipeline 1 but without the second queue before the fakesink.
                a_RecTee = Gst.Parse.Launch("tee");
                a_Queue = Gst.Parse.Launch("queue max-size-buffers=0 max-size-bytes=0 max-size-time=10000000 leaky=downstream");
                a_Caps = Gst.Parse.Launch("capsfilter caps=\"application/x-rtp,media=audio,clock-rate=48000,encoding-name=OPUS,payload=96\"");
                a_JitterBuffer = Gst.Parse.Launch("rtpjitterbuffer");
                a_Parse = Gst.Parse.Launch("rtpopusdepay");
                a_Decode = Gst.Parse.Launch("opusdec");
                a_Convert = Gst.Parse.Launch("audioconvert");
                a_Resample = Gst.Parse.Launch("audioresample");
                a_Sink = Gst.Parse.Launch("fakesink sync=false async=false");

                // Adding to pipeline the minimum for current playback
                m_Pipeline.Add(a_Source, a_Caps, a_JitterBuffer, a_Parse, a_Decode, a_RecTee, a_Queue, a_Convert, a_Resample, a_Sink);
                Gst.Element.Link(a_Source, a_Caps, a_JitterBuffer, a_Parse, a_Decode, a_RecTee, a_Queue, a_Convert, a_Resample, a_Sink);

                SetOutput(VideoWindowHandle);

                bus = m_Pipeline.Bus;
                bus.AddSignalWatch();
                bus.Message += new Gst.MessageHandler(HandleMessage);
                m_Pipeline.SetState(Gst.State.Playing);
                ready = true;

                MediaHelper.camera_1_video_port = GetVideoPort();
                MediaHelper.camera_1_audio_port = GetAudioPort();
                myLog("using ports: video " + GetVideoPort().ToString() + " audio " + GetAudioPort().ToString());
                if (GetVideoPort() == 0)
                {
                    needRestart = true;
                    if (timerSlow != null) timerSlow.Start();
                }

                timer.Start(); // status timer
                myLog("Update pipeline OK");

                if (Status.rec_enabled) RecordStart();
            }
            catch (Exception ex)
            {
                myLog("failed to create pipeline: " + ex.ToString());
                ready = false;
                MediaHelper.camera_1_video_port = 0;
                MediaHelper.camera_1_audio_port = 0;
                needRestart = true;
                if (timerSlow != null) timerSlow.Start();
            }
        }



        /// <summary>
        /// Clears ready and hides the view, stops any recording, detaches the bus, then stops and
        /// empties the pipeline before disposing it. The published ports for this camera are zeroed
        /// last. It runs safely with no pipeline, because the bus part is wrapped in a catch and
        /// the rest checks for null.
        /// </summary>
        public void ClearPipeline()
        {
            ready = false;
            Hide();

            if (recordActive) RecordStop();

            try
            {
                bus.Message -= new Gst.MessageHandler(HandleMessage);
                bus.RemoveSignalWatch();
                bus.Dispose();
                bus = null;
            }
            catch { }

            if (m_Pipeline != null)
            {
                // Going to Ready first stops streaming threads before elements are unlinked and
                // removed.
                m_Pipeline.SetState(Gst.State.Ready);

                // One removal pass can leave children in the bin, so passes repeat until it is
                // empty or ten passes have run.
                int c = 1;
                do
                {
                    RemoveElementsFromPipeline(m_Pipeline);
                    if (m_Pipeline.Children.Count == 0) break;
                    c++;
                } while (c <= 10);
            }

            if (m_Pipeline != null)
            {
                m_Pipeline.SetState(Gst.State.Null);
                m_Pipeline.Dispose();
                m_Pipeline = null;
            }

            // The overlay is detached from the window before being dropped, so the old sink no
            // longer draws into it.
            if (videooverlay != null)
            {
                videooverlay.WindowHandle = 0;
            }
            videooverlay = null;

            if (number == 0)
            {
                MediaHelper.camera_0_video_port = 0;
                MediaHelper.camera_0_audio_port = 0;
            }

            if (number == 1)
            {
                MediaHelper.camera_1_video_port = 0;
                MediaHelper.camera_1_audio_port = 0;
            }
        }



        /// <summary>
        /// Handles only Error and EOS. Both log, set needRestart and start timerSlow, so the
        /// pipeline is rebuilt about one second later on the timer thread rather than inside the
        /// bus handler.
        /// </summary>
        void HandleMessage(object o, Gst.MessageArgs args)
        {
            Gst.Message msg = args.Message;
            switch (msg.Type)
            {
                case Gst.MessageType.Error:
                    GLib.GException err;
                    string dbg;
                    msg.ParseError(out err, out dbg);
                    myLog("error: " + msg.Src.Name + " MessageType.Error: " + err.Message);
                    needRestart = true;
                    timerSlow.Start();
                    break;

                case Gst.MessageType.Eos:
                    myLog("EOS");
                    needRestart = true;
                    timerSlow.Start();
                    break;
            }
        }




        /// <summary>
        /// Returns false when the valve is missing or the property read fails.
        /// </summary>
        public bool getDecoderValveDrop()
        {
            bool ret = false;
            try
            {
                ret = (bool)m_Valve["drop"];
            }
            catch { }

            return ret;
        }

        /// <summary>
        /// true stops decoding and display but leaves recording running; failures are ignored
        /// silently.
        /// </summary>
        public void setDecoderValveDrop(bool state)
        {
            try
            {
                m_Valve["drop"] = state;
                myLog("decoder state set to " + (state ? "Disabled" : "Enabled"));
            }
            catch { }
        }



        public bool isRecordStarted()
        {
            return recordActive;
        }



        /// <summary>
        /// Returns seconds or whatever unit Network.GetTimestamp uses, measured from
        /// recordTimestamp, and 0 while that timestamp is unset.
        /// </summary>
        public double getRecordDuration()
        {
            double dur = 0;

            if (recordTimestamp != 0)
            {
                dur = Network.GetTimestamp() - recordTimestamp;
            }

            return dur;
        }



        public void Pause()
        {
            try { m_Pipeline.SetState(Gst.State.Paused); }
            catch { }
        }



        public void Resume()
        {
            try { m_Pipeline.SetState(Gst.State.Playing); }
            catch { }
        }



        /// <summary>
        /// Returns -1 when not active or when no recording directory is set (which also shows a
        /// message box), and -2 when already recording. It returns 0 otherwise, including after a
        /// caught failure. The pipeline goes to Ready while the branches are added, then back to
        /// Playing.
        /// </summary>
        public int RecordStart()
        {
            if (!active) return -1;
            if (recordActive) return -2;

            if (string.IsNullOrEmpty(Status.local_rec_dir))
            {
                System.Windows.MessageBox.Show("Local recordings directory not set", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return -1;
            }

            try
            {
                if (timer != null)timer.Stop();             // stop status timer
                currentPosition = 0;                        // reset current position
                // Elements added to a running pipeline need states synced; dropping to Ready and
                // back to Playing starts everything together.
                m_Pipeline.SetState(Gst.State.Ready); // stop playback

                DateTime dt = DateTime.Now;
                // The file name combines date, time and camera number, so two cameras recording at
                // once write separate files.
                string datetimeString = Common.MakeDateString(dt, "-", false) + "_" + Common.MakeTimeString(dt, "-");

                recordFilename = Path.Combine(Status.local_rec_dir, "video-" + datetimeString + ".camera-" + number.ToString() + ".mp4");
                m_RecQueue = Gst.Parse.Launch("queue");
                if (number == 0)
                {
                    // The recording parser and timestamper follow the codec used for camera 0;
                    // camera 1 always records H.264.
                    m_RecParse = Gst.Parse.Launch(useH265 ? "h265parse" : "h264parse");
                    m_Timestamper = Gst.Parse.Launch(useH265 ? "h265timestamper" : "h264timestamper");
                }
                else
                {
                    m_RecParse = Gst.Parse.Launch("h264parse");
                    m_Timestamper = Gst.Parse.Launch("h264timestamper");
                }
                // Property values are in nanoseconds: the reserved moov header is rewritten every
                // 1 second, and room is reserved for up to 3600 seconds of recording.
                m_RecMuxer = Gst.Parse.Launch("qtmux reserved-moov-update-period=1000000000 reserved-max-duration=3600000000000");
                m_RecFileRecorder = Gst.Parse.Launch("filesink sync=true append=false");
                m_RecFileRecorder["location"] = recordFilename;

                m_Pipeline.Add(m_RecQueue, m_RecParse, m_Timestamper, m_RecMuxer, m_RecFileRecorder);
                // Link failures are logged but do not stop the start.
                if (!Gst.Element.Link(m_RecTee, m_RecQueue, m_RecParse, m_Timestamper, m_RecMuxer, m_RecFileRecorder)) myLog("recording video link failed");




                a_RecAudioQueueIn = Gst.Parse.Launch("queue");
                a_RecAudioConvert = Gst.Parse.Launch("audioconvert");
                a_RecAudioResample = Gst.Parse.Launch("audioresample");
                a_RecAudioQueueOut = Gst.Parse.Launch("queue");

                // A live silent test tone feeds the mixer alongside the received audio; with
                // ignore-inactive-pads, the mixer keeps producing samples when no audio packets
                // arrive.
                a_RecFakeSrc = Gst.Parse.Launch("audiotestsrc is-live=1 volume=0 do-timestamp=true");
                a_RecFakeSrcConvert = Gst.Parse.Launch("audioconvert");
                a_RecFakeSrcResample = Gst.Parse.Launch("audioresample");
                a_RecFakeQueueOut = Gst.Parse.Launch("queue");

                a_RecMixer = Gst.Parse.Launch("audiomixer ignore-inactive-pads=true force-live=true");
                a_RecFakeAudioConvert = Gst.Parse.Launch("audioconvert");
                a_RecFakeAudioResample = Gst.Parse.Launch("audioresample");
                a_RecFakeAudioEncoder = Gst.Parse.Launch("avenc_aac");
                a_RecFakeAudioParser = Gst.Parse.Launch("aacparse");
                a_RecFakeAudioQueueOut = Gst.Parse.Launch("queue");

                m_Pipeline.Add(a_RecAudioQueueIn, a_RecAudioConvert, a_RecAudioResample, a_RecAudioQueueOut);
                m_Pipeline.Add(a_RecFakeSrc, a_RecFakeSrcConvert, a_RecFakeSrcResample, a_RecFakeQueueOut);
                m_Pipeline.Add(a_RecMixer, a_RecFakeAudioConvert, a_RecFakeAudioResample, a_RecFakeAudioEncoder, a_RecFakeAudioParser, a_RecFakeAudioQueueOut);

                if (!Gst.Element.Link(a_RecTee, a_RecAudioQueueIn, a_RecAudioConvert, a_RecAudioResample, a_RecAudioQueueOut, a_RecMixer)) myLog("recording read audio link failed");
                if (!Gst.Element.Link(a_RecFakeSrc, a_RecFakeSrcConvert, a_RecFakeSrcResample, a_RecFakeQueueOut, a_RecMixer)) myLog("recording fake audio link failed");
                // Mixed audio is converted, resampled, encoded to AAC, parsed and queued into the
                // same qtmux as the video.
                if (!Gst.Element.Link(a_RecMixer, a_RecFakeAudioConvert, a_RecFakeAudioResample, a_RecFakeAudioEncoder, a_RecFakeAudioParser, a_RecFakeAudioQueueOut, m_RecMuxer)) myLog("recording mixer audio link failed");




                m_Pipeline.SetState(Gst.State.Playing);

                if (timer != null)timer.Start();                           // continue status timer
                recordActive = true;                                      // set flag
                recordTimestamp = Network.GetTimestamp();                 // set timestamp

                // A key frame is requested both before and after the log line, so the recording
                // can begin at a decodable frame.
                NetworkHelper.SendKeyFrameRequest();

                myLog("recording started");

                NetworkHelper.SendKeyFrameRequest();
            }
            catch (Exception ex)
            {
                myLog("failed to start recording: " + ex.ToString());
                System.Windows.MessageBox.Show("Camera " + number.ToString() + ": failed to start recording: " + ex.ToString());
            }

            return 0;
        }
        


        /// <summary>
        /// Returns -1 if nothing is recording, otherwise 0. The pipeline goes to Ready, the
        /// recording branches are unlinked from both tees and removed, and playback resumes. A
        /// zero-length output file is then deleted.
        /// </summary>
        public int RecordStop()
        {
            if (!recordActive) return -1;

            try
            {
                m_Pipeline.SetState(Gst.State.Ready);

                m_RecTee.Unlink(m_RecQueue);
                a_RecTee.Unlink(a_RecAudioQueueIn);
                // The file sink is set to Null first so the file is closed before the rest of the
                // branch is removed.
                m_RecFileRecorder.SetState(Gst.State.Null);

                Unref(m_Pipeline, m_RecQueue);
                Unref(m_Pipeline, m_RecParse);
                Unref(m_Pipeline, m_Timestamper);
                Unref(m_Pipeline, m_RecMuxer);
                Unref(m_Pipeline, m_RecFileRecorder);

                Unref(m_Pipeline, a_RecAudioQueueIn);
                Unref(m_Pipeline, a_RecAudioConvert);
                Unref(m_Pipeline, a_RecAudioResample);
                Unref(m_Pipeline, a_RecAudioQueueOut);
                Unref(m_Pipeline, a_RecFakeSrc);
                Unref(m_Pipeline, a_RecFakeSrcConvert);
                Unref(m_Pipeline, a_RecFakeSrcResample);
                Unref(m_Pipeline, a_RecFakeQueueOut);
                Unref(m_Pipeline, a_RecMixer);
                Unref(m_Pipeline, a_RecFakeAudioConvert);
                Unref(m_Pipeline, a_RecFakeAudioResample);
                Unref(m_Pipeline, a_RecFakeAudioEncoder);
                Unref(m_Pipeline, a_RecFakeAudioParser);
                Unref(m_Pipeline, a_RecFakeAudioQueueOut);

                m_Pipeline.SetState(Gst.State.Playing);
                myLog("recording stopped");
            }
            catch (Exception ex)
            {
                myLog("failed to stop recording: " + ex.ToString());
                System.Windows.MessageBox.Show("Camera " + number.ToString() + ": failed to stop recording: " + ex.ToString());
            }

            try
            {
                FileInfo myFile = new FileInfo(recordFilename);
                // If the file is missing, FileInfo.Length throws, and the surrounding catch
                // ignores it.
                if (myFile.Length == 0)
                {
                    File.Delete(recordFilename);
                    myLog("removing empty recording file " + recordFilename);
                }
            }
            catch { }


            recordActive = false;
            recordFilename = "";
            return 0;
        }



        /// <summary>
        /// Sets the element to Null, removes it from the pipeline and disposes the wrapper. All
        /// errors are swallowed; setting the parameter to null only clears the local copy.
        /// </summary>
        private void Unref(Gst.Pipeline pipeline, Gst.Element element)
        {
            try
            {
                if (element != null) {
                    element.SetState(Gst.State.Null);
                    if (element.GetStaticPad("sink") != null) element.GetStaticPad("sink").Unlink(element.GetStaticPad("src"));
                    if (pipeline != null) pipeline.Remove(element);
                    element.Dispose();
                    element = null;
                }
            }
            catch (Exception)
            {
            }
        }



        private void Unref(Gst.Caps caps)
        {
            try
            {
                if (caps != null)
                {
                    caps.Dispose();
                }
            }
            catch { }
            caps = null;
        }



        /// <summary>
        /// Runs one removal pass over the bin. Each child is set to Null, its pad links are broken,
        /// and it is removed; apart from the three shared app sinks, it is also disposed. Failures
        /// are logged per element.
        /// </summary>
        private void RemoveElementsFromPipeline(Gst.Pipeline pipeline)
        {
            if (pipeline == null) return;
            if (pipeline.Children == null) return;
            for (int i = 0; i < pipeline.Children.Count; i++)
            {
                Gst.Element el = (Gst.Element)pipeline.Children[i];
                try
                {
                    if (el != null)
                    {
                        el.SetState(Gst.State.Null);

                        // Both ends of each link are cut; pads without a peer throw and are
                        // skipped.
                        for (int j = 0; j < el.Pads.Count; j++)
                        {
                            try
                            {
                                Gst.Pad pad = (Gst.Pad)el.Pads[j];
                                string peerName = (pad.Peer.Name);
                                pad.Unlink(pad.Peer);
                            }
                            catch { }
                        }

                        if (el.GetStaticPad("sink") != null) el.GetStaticPad("sink").Unlink(el.GetStaticPad("src"));
                        pipeline.Remove(el);

                        // These sinks are created once in the constructor and added to each new
                        // pipeline 1, so disposing them here would break the next build.
                        if (el.Name == "appsink1" || el.Name == "appsink2" || el.Name == "appsink3")
                        {
                            // do not dispose appsink
                        }
                        else
                        {
                            el.SetState(Gst.State.Null);
                            el.Ref();
                            el.SyncStateWithParent();
                            el.Unref();
                            el.AbortState();
                            el.Unparent();
                            el.Dispose();

                            el = null;
                        }
                    }
                }
                catch (Exception e)
                {
                    myLog("can't unref element: " + el.Name + ": " + e.ToString());
                }
            }
        }



        /// <summary>
        /// The timeout is 1000 ns, so this returns the current state almost at once instead of
        /// waiting for a pending change. It needs a pipeline.
        /// </summary>
        public Gst.State GetState()
        {
            Gst.State state;
            Gst.State pending;
            m_Pipeline.GetState(out state, out pending, 1000);
            return state;
        }



        /// <summary>
        /// Binds the sink to a window handle, ignoring a zero handle. A playing pipeline is paused
        /// around the change, and the sink is set to Null before a new overlay adapter is made on
        /// it. Playing resumes only if it was playing before.
        /// </summary>
        public void SetOutput(nint hwnd)
        {
            if (hwnd == IntPtr.Zero) return;

            bool playing = false;
            if (GetState() == Gst.State.Playing)
            {
                m_Pipeline.SetState(Gst.State.Paused);
                playing = true;
            }

            if (videooverlay != null) videooverlay.WindowHandle = 0;
            videooverlay = null;

            m_Sink.SetState(Gst.State.Null);

            VideoWindowHandle = hwnd;

            videooverlay = new Gst.Video.VideoOverlayAdapter(m_Sink.Handle);
            // The handle is widened through long to ulong because the adapter takes an unsigned
            // 64-bit window id.
            videooverlay.WindowHandle = (ulong)(long)VideoWindowHandle;
            videooverlay.HandleEvents(true);
            videooverlay.Expose();

            m_Sink.SetState(Gst.State.Playing);

            if (playing)
            {
                m_Pipeline.SetState(Gst.State.Playing);
            }
        }



        /// <summary>
        /// With port 0 requested, this reads the port the system actually bound; it returns 0 when
        /// there is no source.
        /// </summary>
        public int GetVideoPort()
        {
            if (m_Source == null) return 0;
            return (int)m_Source["port"];
        }



        public int GetAudioPort()
        {
            if (a_Source == null) return 0;
            return (int)a_Source["port"];
        }



        /// <summary>
        /// The pipeline is paused while sync changes and then set to Playing, even if it was not
        /// playing before.
        /// </summary>
        public void SetSync(bool state)
        {
            m_Pipeline.SetState(Gst.State.Paused);
            try { m_Sink["sync"] = state; }
            catch { }
            m_Pipeline.SetState(Gst.State.Playing);
        }




        /// <summary>
        /// Cycling through Paused and back to Playing restarts the clock and position without
        /// rebuilding.
        /// </summary>
        public void ResetState()
        {
            if (m_Pipeline != null)
            {
                m_Pipeline.SetState(Gst.State.Paused);
                m_Pipeline.SetState(Gst.State.Playing);
            }
        }



        public void SetForceAspectRatio(bool state)
        {
            m_Sink["force-aspect-ratio"] = state;
        }



        public void SetFlipMethod(int id)
        {
            m_Flip["method"] = id;
        }



        public int GetFlipMethod()
        {
            int method = (int)m_Flip["method"];
            return method;
        }



        public void SetBrightness(double value)
        {
            if (m_VideoCorrect == null) return;
            m_VideoCorrect["brightness"] = value;
        }



        /// <summary>
        /// The incoming value is offset by one so that 0 means no change: videobalance treats 1 as
        /// neutral contrast, so 0.25 becomes 1.25.
        /// </summary>
        public void SetContrast(double value)
        {
            if (m_VideoCorrect == null) return;
            value++;
            m_VideoCorrect["contrast"] = value;
        }



        /// <summary>
        /// Same offset as contrast: 0 becomes a neutral saturation of 1, and -0.5 becomes 0.5.
        /// </summary>
        public void SetSaturation(double value)
        {
            if (m_VideoCorrect == null) return;
            value++;
            m_VideoCorrect["saturation"] = value;
        }

        /// <summary>
        /// Updates POWER in the shared uniform set and reassigns the property so the shader takes
        /// the new value. Without a shader (correction disabled at build), it does nothing.
        /// </summary>
        public void SetDefisheyeParam(double value)
        {
            if (defishShaderParamStruct == null) return;
            if (m_glShader == null) return;
            try
            {
                defishShaderParamStruct.SetValue("POWER", new GLib.Value((float)value));
                m_glShader["uniforms"] = defishShaderParamStruct;
            }
            catch { }
        }



        public void Show()
        {
            if (SetVisible != null) SetVisible(true);
        }

        public void Hide()
        {
            if (SetVisible != null) SetVisible(false);
        }



        /// <summary>
        /// Runs one second after timerSlow is started. A pending restart is cleared before
        /// rebuilding, so requests raised during the rebuild schedule a new one, and the timer
        /// stops itself after each tick.
        /// </summary>
        public void timerSlow_Tick(object sender, EventArgs e)
        {
            if (needRestart)
            {
                needRestart = false;
                myLog("need to restart");
                UpdatePipelines();
            }

            if (timerSlow != null) timerSlow.Stop();
        }



        /// <summary>
        /// Compares the sink position with the last reading each second. Example: while active,
        /// readings 5e9, 5e9, 5e9, 5e9, 5e9 give lost_counter 1 to 4, and the fourth stall exceeds
        /// 3 and calls SignalLost. A reading that changes and is not 0 or -1 resets the counter
        /// and, if inactive, calls SignalFound.
        /// </summary>
        public void timer_Tick(object sender, EventArgs e)
        {
            long position = 0;

            m_Sink.QueryPosition(Gst.Format.Time, out position);

            if (currentPosition == position || position == 0 || position == -1)
            {
                if (active)
                {
                    lost_counter ++;
                    if (lost_counter > 3)
                    {
                        active = false;
                        SignalLost();
                    }
                }

                currentPosition = position;
            }
            else
            {
                if (!active)
                {
                    active = true;
                    SignalFound();
                }

                lost_counter = 0;

                currentPosition = position;
            }

            // Sends the key frame request queued by UpdatePipelines on the first tick after a
            // rebuild.
            if (needKeyframe)
            {
                needKeyframe = false;
                NetworkHelper.SendKeyFrameRequest();
            }
        }



        /// <summary>
        /// active is set before this runs, so the RecordStart call here passes its active check.
        /// </summary>
        private void SignalFound()
        {
            myLog("signal found");
            Show();
            if (Status.rec_enabled) RecordStart();
        }



        /// <summary>
        /// Rebuilding after loss binds new ports and republishes them, so a source that moved can
        /// reconnect.
        /// </summary>
        private void SignalLost()
        {
            myLog("signal lost");
            Hide();
            if (recordActive) RecordStop();
            UpdatePipelines();
        }



        /// <summary>
        /// Returns false when not ready, not active or without a file name. Otherwise it returns
        /// true, including when no frame could be captured and nothing was written.
        /// </summary>
        public bool SaveSnapshot(string filename)
        {
            if (!ready) return false;
            if (!active) return false;
            if (string.IsNullOrEmpty(filename)) return false;

            System.Drawing.Bitmap img = GetLastSample(m_Sink);
            if (img != null)
            {
                img.Save(filename);
                img.Dispose();
            }
            return true;
        }



        /// <summary>
        /// Reads the parser's src caps text and splits on spaces. For example, "width=(int)1920,"
        /// becomes 1920, and "framerate=(fraction)30/1," becomes 30.0. Values not found leave the
        /// ref arguments unchanged, and tokens that fail to parse are skipped.
        /// </summary>
        public void GetCurrentVideoParams(ref int width, ref int height, ref double framerate)
        {
            if (m_Parse == null) return;
            Gst.Caps caps = m_Parse.GetStaticPad("src").QueryCaps();
            string[] exp = caps.ToString().Split(' ');
            for (int i = 0; i < exp.Length; i++)
            {
                if (!string.IsNullOrEmpty(exp[i]))
                {
                    try
                    {
                        string[] prm = exp[i].Split('=');
                        if (prm.Length < 2) continue;

                        string pn = prm[0]; // param name
                        string pv = prm[1]; // param value

                        switch (pn)
                        {
                            case "width":
                                pv = pv.Replace("(int)", "");
                                pv = pv.Replace(",", "");
                                // Convert.ToInt16 limits width and height to 32767; larger values
                                // throw and are skipped by the catch.
                                width = Convert.ToInt16(pv);
                                break;

                            case "height":
                                pv = pv.Replace("(int)", "");
                                pv = pv.Replace(",", "");
                                height = Convert.ToInt16(pv);
                                break;

                            case "framerate":
                                pv = pv.Replace("(fraction)", "");
                                pv = pv.Replace(",", "");
                                string[] fr = pv.Split('/');
                                double fr_n = Convert.ToDouble(fr[0]);
                                double fr_d = Convert.ToDouble(fr[1]);
                                framerate = fr_n / fr_d;
                                break;
                        }
                    }
                    catch { }
                }
            }
            if (caps != null)
            {
                caps.Dispose();
                caps = null;
            }
        }



        /// <summary>
        /// Takes the sink's last displayed sample, converts it to BGR at the same size with a
        /// one-second timeout, maps it for reading and copies it into a new Bitmap. The result no
        /// longer depends on the GStreamer buffer. Any missing step returns null.
        /// </summary>
        System.Drawing.Bitmap GetLastSample(Gst.Element element)
        {
            if (element == null) return null;

            nint loadedSample = gst_base_sink_get_last_sample(element.Handle);
            if (loadedSample == IntPtr.Zero) return null;
            nint incomingcaps = gst_sample_get_caps(loadedSample);
            if (incomingcaps == IntPtr.Zero) return null;
            // The caps wrapper is created without taking ownership, because the caps belong to the
            // sample.
            Gst.Caps incomingCapsMono = (incomingcaps == IntPtr.Zero ? null : (Gst.Caps)Gst.Caps.GetOpaque(incomingcaps, typeof(Gst.Caps), false));
            if (incomingCapsMono == null) return null;
            int incomingwidth = (int)incomingCapsMono[0].GetValue("width").Val;
            int incomingheight = (int)incomingCapsMono[0].GetValue("height").Val;
            var format = incomingCapsMono[0].GetValue("format").Val;
            myLog("preparing screenshot " + incomingwidth.ToString() + " x " + incomingheight.ToString() + " " + format);

            Gst.Caps outCaps = Gst.Caps.FromString("video/x-raw,format=BGR,width=" + incomingwidth.ToString() + ",height=" + incomingheight.ToString());
            nint convertedsample = gst_video_convert_sample(loadedSample, outCaps.Handle, 1000000000, 0);
            if (convertedsample == IntPtr.Zero)
            {
                return null;
            }
            myLog("screenshot conversion done");
            nint buffer = gst_sample_get_buffer(convertedsample);
            if (buffer == IntPtr.Zero)
            {
                return null;
            }
            myLog("screenshot bufer ready");
            nint mapinfo = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(Gst.MapInfo)));
            if (mapinfo == IntPtr.Zero)
            {
                return null;
            }
            myLog("screenshot bufer mapping ok");
            gst_buffer_map(buffer, mapinfo, 1);
            Gst.MapInfo info = Gst.MapInfo.New(mapinfo);
            // The row stride is given as width*3 bytes, so a 1920-wide frame uses 5760 bytes per
            // row. GDI+ 24bpp RGB stores pixels in blue-green-red order, which matches the BGR
            // conversion.
            System.Drawing.Bitmap mappedImg = new System.Drawing.Bitmap(incomingwidth, incomingheight, incomingwidth * 3, PixelFormat.Format24bppRgb, info.DataPtr);
            // Copying into a second bitmap lets the mapped one be disposed and the buffer unmapped
            // before returning.
            System.Drawing.Bitmap copyImg = new System.Drawing.Bitmap(mappedImg);
            mappedImg.Dispose();
            gst_buffer_unmap(buffer, mapinfo);
            if (loadedSample != IntPtr.Zero) gst_mini_object_unref(loadedSample);
            if (convertedsample != IntPtr.Zero) gst_mini_object_unref(convertedsample);
            return copyImg;
        }



        public void SetAspectRatio(bool value)
        {
            if (m_Sink != null) m_Sink["force-aspect-ratio"] = value;
        }



        public long GetPosition()
        {
            long position = 0;

            m_Sink.QueryPosition(Gst.Format.Time, out position);
            return position;
        }



        /// <summary>
        /// Opening the valve (drop=false) lets frames reach the virtual camera app sink; closing it
        /// stops the branch upstream of the D3D11 conversion.
        /// </summary>
        public void SetVirtualCamGrabberState(bool state)
        {
            if (m_FrameGrabberVirtualCamValve == null) return;
            if (state) m_FrameGrabberVirtualCamValve["drop"] = false;
            else m_FrameGrabberVirtualCamValve["drop"] = true;
        }

        /// <summary>
        /// Runs for each sample emitted by appsink1 on the pipeline's streaming thread. It pulls
        /// the sample, maps its BGRA buffer, copies it into convertBuffer and hands it to
        /// VirtualCamHelper.Send. Each exit path jumps to end, which releases the caps wrapper,
        /// mapping, map info memory and sample.
        /// </summary>
        private void FrameGrabberVirtualCamNewSample(object sender, GLib.SignalArgs args)
        {
            if (!ready) return;
            if (!VirtualCamHelper.IsAvailable) return;
            if (!VirtualCamHelper.Enabled) return;

            try
            {
                Gst.App.AppSink element = (Gst.App.AppSink)sender;

                nint loadedSample = IntPtr.Zero;
                nint outSample = IntPtr.Zero;
                nint incomingBuffer = IntPtr.Zero;
                nint incomingcaps = IntPtr.Zero;
                nint mapinfo = IntPtr.Zero;
                Gst.Caps incomingCapsMono = null;
                bool mapped = false;

                // The sample must be pulled even when it is not used; otherwise the app sink keeps
                // it.
                loadedSample = gst_app_sink_pull_sample(element.Handle);
                if (loadedSample == IntPtr.Zero) goto end;

                incomingcaps = gst_sample_get_caps(loadedSample);
                if (incomingcaps == IntPtr.Zero) goto end;

                incomingCapsMono = (incomingcaps == IntPtr.Zero ? null : (Gst.Caps)Gst.Caps.GetOpaque(incomingcaps, typeof(Gst.Caps), false));
                if (incomingCapsMono == null) goto end;

                GLib.Value gstwidth = incomingCapsMono[0].GetValue("width");
                GLib.Value gstheight = incomingCapsMono[0].GetValue("height");
                int incomingheight = (int)gstheight.Val;
                int incomingwidth = (int)gstwidth.Val;
                var gstformat = incomingCapsMono[0].GetValue("format").Val;

                Gst.Caps outCaps = Gst.Caps.FromString("video/x-raw,bpp=(int)32,depth=(int)32,format=RGBA,width=" + incomingwidth.ToString() + ",height=" + incomingheight.ToString());

                incomingBuffer = gst_sample_get_buffer(loadedSample);
                if (incomingBuffer == IntPtr.Zero) goto end;

                mapinfo = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(Gst.MapInfo)));
                if (mapinfo == IntPtr.Zero) goto end;

                // Flag 1 maps the buffer for reading; mapped records success so unmap runs only
                // after a successful map.
                mapped = gst_buffer_map(incomingBuffer, mapinfo, 1);
                if (!mapped) goto end;

                Gst.MapInfo info = Gst.MapInfo.New(mapinfo);

                // A 1280x720 BGRA frame is 1280*720*4 = 3,686,400 bytes; the array is replaced
                // only when that size changes.
                if (convertBuffer == null)  convertBuffer = new byte[info.Data.Length];
                if (convertBuffer != null)
                {
                    if (convertBuffer.Length != info.Data.Length)  convertBuffer = new byte[info.Data.Length];
                }
                System.Runtime.InteropServices.Marshal.Copy(info.DataPtr, convertBuffer, 0, convertBuffer.Length);

                VirtualCamHelper.Send(convertBuffer);


            // Shared cleanup reached by every goto and by the normal path, in reverse order of
            // acquisition.
            end:

                if (incomingCapsMono != null) incomingCapsMono.Dispose();
                incomingCapsMono = null;

                if (mapped) gst_buffer_unmap(incomingBuffer, mapinfo);
                if (mapinfo != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(mapinfo);
                if (loadedSample != IntPtr.Zero) gst_mini_object_unref(loadedSample);
                if (outSample != IntPtr.Zero) gst_mini_object_unref(outSample);
            }
            catch { }
        }



        /// <summary>
        /// Opens or closes the tracking branch valve; it has no null check, so it needs a built
        /// pipeline 1.
        /// </summary>
        public void SetShmemGrabberState(bool state)
        {
            if (state) m_FrameGrabberShmemValve["drop"] = false;
            else m_FrameGrabberShmemValve["drop"] = true;
        }

        /// <summary>
        /// Runs for each sample from appsink2. It converts the frame to 320x200 BGR, which is
        /// 320*200*3 = 192,000 bytes, copies it and passes it to Tracking.SendImage with fixed
        /// dimensions. Cleanup follows the same pattern as the virtual camera callback.
        /// </summary>
        private void FrameGrabberShmemNewSample(object sender, GLib.SignalArgs args)
        {
            if (!ready) return;

            try
            {
                Gst.App.AppSink element = (Gst.App.AppSink)sender;

                nint loadedSample = IntPtr.Zero;
                nint outSample = IntPtr.Zero;
                nint incomingBuffer = IntPtr.Zero;
                nint incomingcaps = IntPtr.Zero;
                nint mapinfo = IntPtr.Zero;
                Gst.Caps incomingCapsMono = null;
                bool mapped = false;

                loadedSample = gst_app_sink_pull_sample(element.Handle);
                if (loadedSample == IntPtr.Zero) goto end;

                incomingcaps = gst_sample_get_caps(loadedSample);
                if (incomingcaps == IntPtr.Zero) goto end;

                incomingCapsMono = (incomingcaps == IntPtr.Zero ? null : (Gst.Caps)Gst.Caps.GetOpaque(incomingcaps, typeof(Gst.Caps), false));
                if (incomingCapsMono == null) goto end;

                GLib.Value gstwidth = incomingCapsMono[0].GetValue("width");
                GLib.Value gstheight = incomingCapsMono[0].GetValue("height");
                int incomingheight = (int)gstheight.Val;
                int incomingwidth = (int)gstwidth.Val;

                Gst.Caps outCaps = Gst.Caps.FromString("video/x-raw,bpp=(int)24,depth=(int)24,format=BGR,width=320,height=200");
                // The conversion timeout is 1000000000000 ns, that is 1000 seconds. The converted
                // sample is released separately from the pulled one at end.
                outSample = gst_video_convert_sample(loadedSample, outCaps.Handle, 1000000000000, 0);

                if (outSample == IntPtr.Zero) goto end;

                incomingBuffer = gst_sample_get_buffer(outSample);
                if (incomingBuffer == IntPtr.Zero) goto end;

                mapinfo = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(Gst.MapInfo)));
                if (mapinfo == IntPtr.Zero) goto end;

                mapped = gst_buffer_map(incomingBuffer, mapinfo, 1);
                if (!mapped) goto end;

                Gst.MapInfo info = Gst.MapInfo.New(mapinfo);

                if (convertBufferShmem == null) convertBufferShmem = new byte[info.Data.Length];
                if (convertBufferShmem != null)
                {
                    if (convertBufferShmem.Length != info.Data.Length) convertBufferShmem = new byte[info.Data.Length];
                }
                System.Runtime.InteropServices.Marshal.Copy(info.DataPtr, convertBufferShmem, 0, convertBufferShmem.Length);

                Tracking.SendImage(320, 200, convertBufferShmem);

            end:

                if (incomingCapsMono != null) incomingCapsMono.Dispose();
                incomingCapsMono = null;

                if (mapped) gst_buffer_unmap(incomingBuffer, mapinfo);
                if (mapinfo != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(mapinfo);
                if (loadedSample != IntPtr.Zero) gst_mini_object_unref(loadedSample);
                if (outSample != IntPtr.Zero) gst_mini_object_unref(outSample);
            }
            catch { }
        }



        /// <summary>
        /// Opens or closes the NDI branch valve; it returns early when pipeline 1 has not created
        /// it.
        /// </summary>
        public void SetNDIGrabberState(bool state)
        {
            if (m_FrameGrabberNDIValve == null) return;
            if (state) m_FrameGrabberNDIValve["drop"] = false;
            else m_FrameGrabberNDIValve["drop"] = true;
        }

        /// <summary>
        /// Runs for each sample from appsink3. It maps the BGRA buffer at the stream's own size,
        /// copies it into convertBufferNDI and sends it with that width and height while
        /// NDI.Enabled is true. A 1920x1080 frame is 8,294,400 bytes. Unlike the other callbacks,
        /// it has no surrounding try.
        /// </summary>
        private void FrameGrabberNDINewSample(object sender, GLib.SignalArgs args)
        {
            if (!ready) return;

            Gst.App.AppSink element = (Gst.App.AppSink)sender;

            nint loadedSample = IntPtr.Zero;
            nint outSample = IntPtr.Zero;
            nint incomingBuffer = IntPtr.Zero;
            nint incomingcaps = IntPtr.Zero;
            nint mapinfo = IntPtr.Zero;
            Gst.Caps incomingCapsMono = null;
            bool mapped = false;

            loadedSample = gst_app_sink_pull_sample(element.Handle);
            if (loadedSample == IntPtr.Zero) goto end;

            incomingcaps = gst_sample_get_caps(loadedSample);
            if (incomingcaps == IntPtr.Zero) goto end;

            incomingCapsMono = (incomingcaps == IntPtr.Zero ? null : (Gst.Caps)Gst.Caps.GetOpaque(incomingcaps, typeof(Gst.Caps), false));
            if (incomingCapsMono == null) goto end;

            GLib.Value gstwidth = incomingCapsMono[0].GetValue("width");
            GLib.Value gstheight = incomingCapsMono[0].GetValue("height");
            int incomingheight = (int)gstheight.Val;
            int incomingwidth = (int)gstwidth.Val;
            var gstformat = incomingCapsMono[0].GetValue("format").Val;

            incomingBuffer = gst_sample_get_buffer(loadedSample);
            if (incomingBuffer == IntPtr.Zero) goto end;

            mapinfo = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(Gst.MapInfo)));
            if (mapinfo == IntPtr.Zero) goto end;

            mapped = gst_buffer_map(incomingBuffer, mapinfo, 1);
            if (!mapped) goto end;

            Gst.MapInfo info = Gst.MapInfo.New(mapinfo);

            // Sizing the buffer from the mapped length keeps the copy exact even if rows carry
            // padding.
            if (convertBufferNDI == null) convertBufferNDI = new byte[info.Data.Length];
            if (convertBufferNDI != null)
            {
                if (convertBufferNDI.Length != info.Data.Length) convertBufferNDI = new byte[info.Data.Length];
            }
            System.Runtime.InteropServices.Marshal.Copy(info.DataPtr, convertBufferNDI, 0, convertBufferNDI.Length);

            // The valve controls whether frames arrive here, and this check also stops sending
            // when NDI is turned off between frames.
            if (NDI.Enabled)
            {
                NDI.SendImage(incomingwidth, incomingheight, convertBufferNDI);
            }

        // Releases the caps wrapper, mapping, map info memory and pulled sample; outSample stays
        // zero here because no conversion is made.
        end:

            if (incomingCapsMono != null) incomingCapsMono.Dispose();
            incomingCapsMono = null;

            if (mapped) gst_buffer_unmap(incomingBuffer, mapinfo);
            if (mapinfo != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(mapinfo);
            if (loadedSample != IntPtr.Zero) gst_mini_object_unref(loadedSample);
            if (outSample != IntPtr.Zero) gst_mini_object_unref(outSample);
        }
    }
}
