/*
 * Receives RTP Opus audio over UDP in a GStreamer pipeline, plays it through DirectSound or a fake
 * sink, and tracks whether audio is flowing. Enable builds the pipeline and starts a one-second
 * timer that polls the sink position to switch between active and lost. Bus errors and
 * end-of-stream set needRestart and start a second timer whose tick rebuilds the pipeline outside
 * the bus callback. Teardown and the position poll share pipelineLock, because the timers run on
 * other threads. Disable and End tear the pipeline down, and End also disposes the timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;


namespace TalroLix
{
    public class AudioOutput
    {
        public int number = 0;

        /// <summary>
        /// Set only after UpdatePipeline has built the pipeline and requested Playing; timer_Tick
        /// queries nothing while it is false.
        /// </summary>
        public bool ready = false;
        public bool enabled = false;
        /// <summary>
        /// True while the sink position keeps moving; timer_Tick flips it and logs the found or
        /// lost transition.
        /// </summary>
        public bool active = false;
        System.Timers.Timer timer = null;
        long currentPosition;
        System.Timers.Timer timerSlow = null;
        /// <summary>
        /// Stalled polls counted while active; the signal is declared lost once this exceeds 3.
        /// </summary>
        int lost_counter = 0;
        /// <summary>
        /// Set by HandleMessage and consumed by timerSlow_Tick, which rebuilds the pipeline once.
        /// </summary>
        bool needRestart = false;
        readonly object pipelineLock = new object();

        public delegate void Method(string msg);
        public event Method onLog;
  

        public AudioOutput(int number)
        {
            this.number = number;
        }

        /// <summary>
        /// Both timers are stopped and disposed before the pipeline is cleared, so no new tick
        /// starts against it. Removing with a new delegate works because delegates to the same
        /// method and target compare equal.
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
            active = false;
            ready = false;
            ClearPipeline();
        }

        public void Enable()
        {
            if (enabled)
            {
                return;
            }

            // The pipeline is built only when none exists. Exceptions from clearing or building
            // are ignored, and enabling continues either way.
            if (m_Pipeline == null)
            {
                try
                {
                    ClearPipeline();
                }
                catch (Exception ex)
                {
                }
                
                try
                {
                    UpdatePipeline();
                }
                catch (Exception ex)
                {
                }
                
            }

            enabled = true;

            timer = new System.Timers.Timer(1000);
            timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Tick);
            timer?.Start();

            // Created stopped; HandleMessage starts it on error or EOS, so the rebuild runs about
            // a second later.
            timerSlow = new System.Timers.Timer(1000);
            timerSlow.Elapsed += new System.Timers.ElapsedEventHandler(timerSlow_Tick);

            myLog("enabled");
        }
        public void Disable()
        {
            if (!enabled)
            {
                return;
            }
            timer?.Stop();

            try
            {
                ClearPipeline();
            }
            catch (Exception ex)
            {
            }
            
            enabled = false;
            myLog("disabled");
        }

        /// <summary>
        /// Acts as a one-shot: it rebuilds if a restart was requested, then stops itself until
        /// HandleMessage starts it again. needRestart is cleared before rebuilding, so an error
        /// from the new pipeline can request another restart.
        /// </summary>
        public void timerSlow_Tick(object sender, EventArgs e)
        {
            if (needRestart)
            {
                needRestart = false;
                myLog("need to restart");
                UpdatePipeline();
            }

            timerSlow?.Stop();
        }

        /// <summary>
        /// Reads the sink position under pipelineLock and compares it with the previous reading. A
        /// position equal to the last one, or 0 or -1, counts as a stall, but only while active.
        /// The fourth stall counted since the last found (counter 4 &gt; 3) marks the signal lost,
        /// which takes about four seconds at the 1 s interval. Any change while inactive marks it
        /// found and resets the counter. Ordinary advancing ticks do not reset it.
        /// </summary>
        public void timer_Tick(object sender, EventArgs e)
		{
			long time = 0;
			lock (pipelineLock)
			{
				if (!ready || a_Sink == null)
					return;
				a_Sink.QueryPosition(Gst.Format.Time, out time);
			}

			if (currentPosition == time || time == 0 || time == -1)
            {
                if (active)
                {
                    lost_counter++;
                    if (lost_counter > 3)
                    {
                        active = false;

                        SignalLost();
                    }
                }
                currentPosition = time;
			}
			else
			{
                if (!active)
                {
                    active = true;
                    SignalFound();
                    lost_counter = 0;
                }

                currentPosition = time;
			}
        }

        private void SignalFound()
        {
            

            myLog("audio found");

            
        }
        private void SignalLost()
        {
            

            myLog("audio lost");
            
        }

        Gst.Pipeline m_Pipeline = null;
        Gst.Bus bus = null;

        Gst.Element a_Source;
        Gst.Element a_Caps;
        Gst.Element a_Parse;
        Gst.Element a_JitterBuffer;
        Gst.Element a_Decode;
        Gst.Element a_RecTee;
        Gst.Element a_Queue;
        Gst.Element a_Convert;
        Gst.Element a_Resample;
        Gst.Element a_Queue2;
        Gst.Element a_Sink;

        /// <summary>
        /// ready is cleared under the lock before anything is dismantled. Bus unhooking sits in a
        /// bare catch because bus is null when no pipeline was built.
        /// </summary>
        public void ClearPipeline()
        {
            lock (pipelineLock)
            {
            ready = false;
            try
            {
                this.bus.Message -= new Gst.MessageHandler(HandleMessage);
                this.bus.RemoveSignalWatch();
                bus.Dispose();
                bus = null;
            }
            catch
            {
            }

            // Each pass walks the child list by index while removing from it, so one pass can
            // leave children behind. Up to ten passes run, stopping as soon as Children is empty.
            if (m_Pipeline != null)
            {
                m_Pipeline.SetState(Gst.State.Ready);
                int i = 1;
                do
                {
                    RemoveElementsFromPipeline(m_Pipeline);
                    if (m_Pipeline.Children.Count == 0)
                        break;
                    i++;
                }
                while (i <= 10);
            }
            if (m_Pipeline != null)
            {
                m_Pipeline.SetState(Gst.State.Null);
                m_Pipeline.Dispose();
                m_Pipeline = null;
            }

            MediaHelper.audio_0_port = 0;
            }
        }

        static bool audio_available = false;
        /// <summary>
        /// Probes DirectSound output by playing a silent test tone into directsoundsink for 200 ms
        /// on the calling thread. It returns false if any exception is thrown, or if
        /// TestHandleMessage sees an error on the probe's bus in the meantime; otherwise it returns
        /// true. The elements are then unlinked, removed and disposed before the test pipeline.
        /// </summary>
        public static bool IsAudioOutAvailable()
        {
            audio_available = true;

            try
            {
                

                Gst.Pipeline p = new Gst.Pipeline();
                Gst.Element a1 = Gst.Parse.Launch("audiotestsrc volume=0");
                Gst.Element o1 = Gst.Parse.Launch("directsoundsink sync=false async=false");
                p.Add(a1, o1);
                a1.Link(o1);

                Gst.Bus bus2 = p.Bus;
                bus2.AddSignalWatch();
                bus2.Message += new Gst.MessageHandler(TestHandleMessage);
                p.SetState(Gst.State.Playing);
                Thread.Sleep(200);
                p.SetState(Gst.State.Null);

                bus2.Message -= new Gst.MessageHandler(TestHandleMessage);
                bus2.Dispose();
                
                

                a1.SetState(Gst.State.Null);
                a1.GetStaticPad("sink")?.Unlink(a1.GetStaticPad("src"));

                p.Remove(a1);
                a1.Dispose();
                a1 = null;

                
                o1.SetState(Gst.State.Null);
                o1.GetStaticPad("sink")?.Unlink(o1.GetStaticPad("src"));

                p.Remove(o1);
                o1.Dispose();
                o1 = null;

                p.Dispose();
                p = null;
            }
            catch(Exception ex)
            {
                audio_available = false;
            }

            return audio_available;
        }

        private static void TestHandleMessage(object o, Gst.MessageArgs args)
        {
            Gst.Message msg = args.Message;

            switch (msg.Type)
            {
                case Gst.MessageType.Error:
                    
                    audio_available = false;

                    break;
            }
        }

        /// <summary>
        /// Builds and starts the chain in this order: UDP source, caps filter, jitter buffer, Opus
        /// depayloader and decoder, tee, queue, converter, resampler, queue and sink. Any existing
        /// pipeline is cleared first, and a failure there is logged rather than thrown.
        /// </summary>
        private void UpdatePipeline() // задает настройки Gstreamer
        {
            ready = false;
            MediaHelper.audio_0_port = 0;

            if (m_Pipeline != null)
            {
                try
                {
                    ClearPipeline();
                }
                catch (Exception ex)
                {
                    myLog("clear pipeline failed: " + ex);
                }
                
            }

            m_Pipeline = new Gst.Pipeline();

            // Port 0 lets udpsrc bind to a free port chosen by the system; GetAudioPort reads the
            // bound port back from this element.
            a_Source = Gst.Parse.Launch("udpsrc port=0");
            a_RecTee = Gst.Parse.Launch("tee");
            // Both queues cap buffered data at 10000000 ns (10 ms) with no buffer or byte limit,
            // and leaky=downstream drops the oldest data when full.
            a_Queue = Gst.Parse.Launch("queue max-size-buffers=0 max-size-bytes=0 max-size-time=10000000 leaky=downstream");
            // Marks the untyped UDP packets as RTP Opus with a 48000 Hz clock and payload type 96,
            // so that the jitter buffer and depayloader accept them.
            a_Caps = Gst.Parse.Launch("capsfilter caps=\"application/x-rtp,media=audio,clock-rate=48000,encoding-name=OPUS,payload=96\"");
            a_JitterBuffer = Gst.Parse.Launch("rtpjitterbuffer");
            a_Parse = Gst.Parse.Launch("rtpopusdepay");
            a_Decode = Gst.Parse.Launch("opusdec");
            a_Convert = Gst.Parse.Launch("audioconvert");
            a_Resample = Gst.Parse.Launch("audioresample");
            a_Queue2 = Gst.Parse.Launch("queue max-size-buffers=0 max-size-bytes=0 max-size-time=10000000 leaky=downstream");

            // Without an audio output, a fakesink consumes the decoded audio, so the pipeline
            // still runs and its position can still be polled.
            a_Sink = MediaHelper.audioOutputAvailable ? Gst.Parse.Launch("directsoundsink sync=false async=false") : Gst.Parse.Launch("fakesink sync=false async=false");

            m_Pipeline.Add(a_Source, a_Caps, a_JitterBuffer, a_Parse, a_Decode, a_RecTee, a_Queue, a_Convert, a_Resample, a_Queue2, a_Sink);
            Gst.Element.Link(a_Source, a_Caps, a_JitterBuffer, a_Parse, a_Decode, a_RecTee, a_Queue, a_Convert, a_Resample, a_Queue2, a_Sink);

            bus = m_Pipeline.Bus;
            bus.AddSignalWatch();
            bus.Message += new Gst.MessageHandler(HandleMessage);

            m_Pipeline.SetState(Gst.State.Playing);
            
            ready = true;
            MediaHelper.audio_0_port = GetAudioPort();

            myLog("using port: "+GetAudioPort().ToString());
        }

        /// <summary>
        /// Error and end-of-stream both request a restart, which is left to timerSlow's tick rather
        /// than done inside this callback. Buffering is only logged, and other message types are
        /// ignored.
        /// </summary>
        private void HandleMessage(object o, Gst.MessageArgs args)
        {
            Gst.Message msg = args.Message;

            switch (msg.Type)
            {
                case Gst.MessageType.Error:
                    GLib.GException err;
                    string debug;
                    msg.ParseError(out err, out debug);

                    myLog("error: "+msg.Src.Name+" MessageType.Error: " + err.Message);
                    needRestart = true;
                    timerSlow.Start();
                    
                    break;
                case Gst.MessageType.Eos:
                    myLog("EOS");
                    needRestart = true;
                    timerSlow.Start();
                    break;
                case Gst.MessageType.Buffering:
                    myLog("buffering");
                    break;
            }
        }


        public int GetAudioPort()
        {
            if (a_Source == null)
                return 0;

            int port = (int)a_Source["port"];

            return port;
        }

        /// <summary>
        /// Mutes by setting the sink volume to 0 and unmutes with 1; any exception, such as one
        /// from a null a_Sink, is ignored.
        /// </summary>
        public void SetAudioMute(bool state)
        {
            float val = (state) ? 0 : 1;
            try
            {
                a_Sink["volume"] = val;
            }
            catch
            {

            }
        }

        public bool isAudioMuted()
        {
            bool res = false;
            try
            {
                res = (bool)a_Sink["mute"];
            }
            catch
            {

            }
            return res;
        }

        public double GetAudioVolume()
        {
            double res = 0;
            try
            {
                res = (double)a_Sink["volume"];
            }
            catch
            {

            }
            return res;
        }

        /// <summary>
        /// For each child, this sets the Null state, unlinks every pad from its peer and removes
        /// the child from the pipeline. Children other than those named appsink1, appsink2 or
        /// appsink3 are then released and disposed. A pad without a peer throws on pad.Peer.Name
        /// and is skipped by the inner catch. A failing element is logged and the loop moves on.
        /// </summary>
        private void RemoveElementsFromPipeline(Gst.Pipeline pipeline)
        {
            if (pipeline == null)
                return;

            if (pipeline.Children == null)
                return;

            for (int i = 0; i < pipeline.Children.Count; i++)
            {
                Gst.Element element = (Gst.Element)pipeline.Children[i];

                try
                {
                    if (element != null)
                    {
                        element.SetState(Gst.State.Null);

                        //unlink pads from element, to release peers/allocated buffers
                        for (int padIndex = 0; padIndex < element.Pads.Count; padIndex++)
                        {
                            try
                            {
                                Gst.Pad pad = (Gst.Pad)element.Pads[padIndex];
                                string peerName = pad.Peer.Name;
                                pad.Unlink(pad.Peer);
                            }
                            catch
                            {

                            }
                        }

                        element.GetStaticPad("sink")?.Unlink(element.GetStaticPad("src"));

                        pipeline.Remove(element);

                        if (element.Name != "appsink1" && element.Name != "appsink2" && element.Name != "appsink3")
                        {
                            element.SetState(Gst.State.Null);

                            element.Ref();
                            element.SyncStateWithParent();
                            element.Unref();
                            element.AbortState();

                            element.Unparent();
                            element.Dispose();
                            element = null;
                        }


                    }
                }
                catch (Exception ex)
                {
                    myLog("can't unref element: "+element.Name+": "+ex.ToString());
                }
            }
        }


        /// <summary>
        /// Prefixes every message with this output's number, for example "Audio output 1: enabled".
        /// </summary>
        private void myLog(string msg)
        {
            onLog?.Invoke("Audio output "+number.ToString()+": "+msg);
        }

    }
}
