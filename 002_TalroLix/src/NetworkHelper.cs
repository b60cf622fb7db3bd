/*
 * Connects the player to one remote device at a time and routes that device's traffic. Received
 * UDP packets and the three TCP media streams both end up in SendVideo, SendVideo2 and SendAudio,
 * which pass media to local UDP ports and restream targets. Outgoing commands go to
 * currentDevice's host and port as JSON text or packed binary buffers. Four timers share the
 * static state: a one-second housekeeping tick, a fast tick that resends config requests, a
 * preview tick, and a keep-alive tick that runs only until the device first answers. Init must run
 * before any other call, and End releases timers, sockets and the device in that order.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using Newtonsoft.Json;

namespace TalroLix
{
    public static class NetworkHelper
    {
        /// <summary>
        /// Window that receives the stub-state and video-window calls on connect and disconnect;
        /// Init sets it, and it must be set before a device connects or disconnects.
        /// </summary>
        private static PlayerWindow player;

        public delegate void MethodHookJSON(BoardConfig config);
        public delegate void MethodHookText(String message);

        /// <summary>
        /// hookText gets the raw text of every JSON-looking DATA payload before parsing. hookJSON
        /// is raised only when that text deserializes into a BoardConfig.
        /// </summary>
        public static event MethodHookJSON hookJSON;
        public static event MethodHookText hookText;

        /// <summary>
        /// Receives device traffic through the handlers attached in Init. Every outgoing command
        /// and keep-alive is sent through it.
        /// </summary>
        public static Network network;
        public static UDPClient videoUdpClient;
        public static UDPClient videoUdpClient2;

        public static MediaTcpClient videoTcpClient;
        public static MediaTcpClient videoTcpClient2;
        public static MediaTcpClient audioTcpClient;

        /// <summary>
        /// All four are System.Timers.Timer instances, so their Elapsed handlers run on thread-pool
        /// threads, alongside the network callbacks that touch the same static fields.
        /// </summary>
        static Timer timer;
        static Timer fastTimer;
        static Timer previewTimer;
        static Timer connCheckTimer;
        static int connCheckTimerCounter;

        /// <summary>
        /// Null while no device is selected. When set, Connected stays false until the first packet
        /// from that device arrives in Network_onReceivePacket.
        /// </summary>
        public static Device currentDevice;

        public static BoardConfig boardConfig;
        /// <summary>
        /// Filled only by a reply whose cmd equals periodicSendStringAnswer, so it holds the last
        /// matched config answer as raw JSON.
        /// </summary>
        public static String boardConfigString;
        /// <summary>
        /// While both this and periodicSendStringAnswer are non-empty, fastTimer_Tick resends this
        /// string. Clearing either one stops the resending.
        /// </summary>
        public static String periodicSendString;
        public static String periodicSendStringAnswer;
        public static int periodicSendCounter;
        public static String answer_json_string;

        /// <summary>
        /// Starts from Status.AutoConnectFirst. A manual DisconnectDevice clears it, so timer_Tick
        /// stops picking the first listed device after the user disconnects.
        /// </summary>
        static bool _autoconnect;

        /// <summary>
        /// Bits per second over the last one-second tick, worked out in timer_Tick from the byte
        /// counters below.
        /// </summary>
        public static uint currentBitrate;
        static uint videoBytesCounter, videoBytesPrevCounter;
        static double videoBytesCounterPrevTimestamp;

        public static uint currentBitrateAudio;
        static uint audioBytesCounter, audioBytesPrevCounter;
        static double audioBytesCounterPrevTimestamp;

        /// <summary>
        /// Sets up the sockets, the network object, the TCP media clients and the timers. Only
        /// timer and previewTimer start here; fastTimer starts in RemoteConfigRequest and
        /// connCheckTimer in ConnectDevice.
        /// </summary>
        public static void Init(PlayerWindow _player)
        {
            Log.Show("Network Init");

            _autoconnect = Status.AutoConnectFirst;

            player = _player;

            // videoUdpClient forwards decoded-path video and audio to local ports. videoUdpClient2
            // carries the restream copies, including RawH264 client sends.
            videoUdpClient = new UDPClient();
            videoUdpClient.Init(0);
            videoUdpClient.Start();

            videoUdpClient2 = new UDPClient();
            videoUdpClient2.Init(0);
            videoUdpClient2.Start();
            

            network = new Network();
            network.onLog += Network_onLog;
            network.onReceivePacket += Network_onReceivePacket;
            network.onDeviceAdded += Network_onDeviceAdded;
            network.onDeviceRemoved += Network_onDeviceRemoved;
            network.Init();
            Enable();

            videoTcpClient = new MediaTcpClient();
            videoTcpClient.onReceive += VideoTcpClient_onReceive;
            videoTcpClient2 = new MediaTcpClient();
            videoTcpClient2.onReceive += VideoTcpClient2_onReceive;

            audioTcpClient = new MediaTcpClient();
            audioTcpClient.onReceive += AudioTcpClient_onReceive;

            // Housekeeping tick: bitrate, auto-connect, overlay state, keep-alive and TCP
            // reconnects, once a second.
            timer = new Timer(1000);
            timer.Elapsed += timer_Tick;
            timer.Start();

            fastTimer = new Timer(1000);
            fastTimer.Elapsed += fastTimer_Tick;

            previewTimer = new Timer(3000);
            previewTimer.Elapsed += previewTimer_Tick;
            previewTimer.Start();

            connCheckTimer = new Timer(1000);
            connCheckTimer.Elapsed += ConnCheckTimer_Elapsed;

            // The RawH264 restreamer is started or stopped to match its Enabled flag at startup.
            // SendVideo checks the same flag again for each packet.
            if (TalroLix.Restreaming.RawH264.Enabled)
            {
                TalroLix.Restreaming.RawH264.Start();
            }
            else
            {
                TalroLix.Restreaming.RawH264.Stop();
            }
        }

        /// <summary>
        /// The TCP handlers feed the same methods as the UDP packet types, so byte counting and
        /// forwarding are the same whichever transport delivers the media.
        /// </summary>
        static void VideoTcpClient_onReceive(byte[] data, int len)
        {
            SendVideo(data, len);
        }
        static void VideoTcpClient2_onReceive(byte[] data, int len)
        {
            SendVideo2(data, len);
        }
        static void AudioTcpClient_onReceive(byte[] data, int len)
        {
            SendAudio(data, len);
        }


        /// <summary>
        /// Timers are stopped first, so no tick uses a client or the network after it is nulled.
        /// DisconnectDevice runs before network.End because it still sends the client-gone packet
        /// through network.
        /// </summary>
        public static void End()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Elapsed -= timer_Tick;
                timer.Dispose();
                timer = null;
            }
            
            if (fastTimer != null) 
            {
                fastTimer.Stop();
                fastTimer.Elapsed -= fastTimer_Tick;
                fastTimer.Dispose();
                fastTimer = null;
            }

            if(previewTimer != null)
            {
                previewTimer.Stop();
                previewTimer.Elapsed -= previewTimer_Tick;
                previewTimer.Dispose();
                previewTimer = null;
            }

            if (connCheckTimer!=null)
            {
                connCheckTimer.Stop();
                connCheckTimer.Elapsed -= ConnCheckTimer_Elapsed;
                connCheckTimer.Dispose();
                connCheckTimer = null;
            }

            if (videoUdpClient!=null)
            {
                videoUdpClient.Stop();
                videoUdpClient.Close();
                videoUdpClient = null;
            }

            if (videoUdpClient2 != null)
            {
                videoUdpClient2.Stop();
                videoUdpClient2.Close();
                videoUdpClient2 = null;
            }

            // Close failures are swallowed, so the handler is always detached and the field
            // cleared.
            if (videoTcpClient != null)
            {
                try
                {
                    videoTcpClient.Close();
                }
                catch { }
                videoTcpClient.onReceive -= VideoTcpClient_onReceive;
                videoTcpClient = null;
            }

            if (videoTcpClient2 != null)
            {
                try
                {
                    videoTcpClient2.Close();
                }
                catch { }
                videoTcpClient2.onReceive -= VideoTcpClient2_onReceive;
                videoTcpClient2 = null;
            }

            if (audioTcpClient != null)
            {
                try
                {
                    audioTcpClient.Close();
                }
                catch { }
                audioTcpClient.onReceive -= AudioTcpClient_onReceive;
                audioTcpClient = null;
            }

            DisconnectDevice(false);
            Disable();
            if (network != null)
            {
                network.End();
            }
            network = null;
        }


        /// <summary>
        /// Goes through SendString, so it is dropped when no device is selected, and it clears
        /// answer_json_string.
        /// </summary>
        public static void SendKeyFrameRequest()
        {
            Log.Show("Sending keyframe request");
            SendString("!{\"cmd\":\"need_keyframe\",\"param\":\"\",\"value\":\"\"}");
        }


        #region timer tick for timeout

        static void timer_Tick(object sender, EventArgs e)
        {
            if (null!=currentDevice && currentDevice.Connected)
            {
                // The timestamps are divided by 1000 to give seconds. For example, 250000 new
                // bytes over a delta of 1000 gives 250000*8/1 = 2000000 bits per second. The uint
                // subtraction stays correct across counter wrap-around, as long as fewer than 2^32
                // bytes arrive between ticks.
                double deltaTime = (Network.GetTimestamp() - videoBytesCounterPrevTimestamp);
                videoBytesCounterPrevTimestamp = Network.GetTimestamp();
                currentBitrate = (uint)((((double)(videoBytesCounter - videoBytesPrevCounter))*8.0)/ (deltaTime / 1000.0));
                videoBytesPrevCounter = videoBytesCounter;

                double deltaTime2 = (Network.GetTimestamp() - audioBytesCounterPrevTimestamp);
                audioBytesCounterPrevTimestamp = Network.GetTimestamp();
                currentBitrateAudio = (uint)((((double)(audioBytesCounter - audioBytesPrevCounter)) * 8.0) / (deltaTime2 / 1000.0));
                audioBytesPrevCounter = audioBytesCounter;


            }

            // Auto-connect takes the first entry of the device list and only fires while no device
            // is selected, whether or not that device has connected yet.
            if (_autoconnect && null==currentDevice)
            {
                if (network?.GetDeviceList().Count>0)
                {
                    ConnectDevice(network?.GetDeviceList()[0]);
                }
            }
            // The second argument hides the extra device buttons for a local app device. The
            // device list is shown whenever there is no connected device.
            if(currentDevice!=null && currentDevice.Connected)
            {
                Status.overlay.ShowDeviceButtons(true, !currentDevice.LocalApp);
                Status.overlay.ShowDeviceList(false);
            }
            else
            {
                Status.overlay.ShowDeviceButtons(false,false);
                Status.overlay.ShowDeviceList(true);
            }
            // This keep-alive runs every second for as long as a device is selected, on top of
            // connCheckTimer's keep-alives before the device first answers.
            if(currentDevice!=null)
            {
                SendAlive(0);
            }

            // This is skipped while no device is selected, because the device's Host and Port are
            // needed to connect.
            if(Status.usetcp && currentDevice!=null)
            {
                // Each stream has its own port offset from the device's port: for a device on port
                // 8000, video connects to 8000, audio to 8001 and the second video stream to 8002.
                // Only clients that are not connected are retried, once per tick.
                if (!videoTcpClient.isConnected())
                {
                    videoTcpClient.Connect(currentDevice.Host, currentDevice.Port);
                }
                if (!videoTcpClient2.isConnected())
                {
                    videoTcpClient2.Connect(currentDevice.Host, currentDevice.Port+2);
                }
                if (!audioTcpClient.isConnected())
                {
                    audioTcpClient.Connect(currentDevice.Host, currentDevice.Port + 1);
                }
            }
        }

        #endregion

        #region timer tick for fast stuff

        /// <summary>
        /// The counter is decremented before the check, so RemoteConfigRequest's 10 gives 9 sends:
        /// counts 9 down to 1, one immediately and eight on ticks. At 0 the request is dropped and
        /// the timer stops. If a matching answer clears the strings first, later ticks send
        /// nothing.
        /// </summary>
        static void fastTimer_Tick(object sender, EventArgs e)
        {
            if(!String.IsNullOrEmpty(periodicSendString) && !String.IsNullOrEmpty(periodicSendStringAnswer))
            {
                periodicSendCounter--;
                if (periodicSendCounter > 0)
                {
                    SendString(periodicSendString);
                }
                else
                {
                    periodicSendCounter = 0;
                    periodicSendString = null;
                    periodicSendStringAnswer = null;
                    fastTimer?.Stop();
                }
            }
        }

        #endregion

        #region Preview
        /// <summary>
        /// Every 3 s, and only while no device is connected, each listed device is sent a one-byte
        /// preview request.
        /// </summary>
        static void previewTimer_Tick(object sender, EventArgs e)
        {
            if ((currentDevice!=null) && (currentDevice.Connected)) return;

            for(int i=0; i<network.devices.Count;i++)
            {
                if(network.devices[i]!=null)
                {
                    byte[] buf = new byte[1];
                    buf[0] = (byte)PacketParser.PacketPayloadType.PACKET_PREVIEW_REQUEST;

                    network?.Send(buf, buf.Length, network.devices[i].Host, network.devices[i].Port);
                }
            }
        }


        #endregion

        /// <summary>
        /// Runs from ConnectDevice until the first packet from the device arrives.
        /// Network_onReceivePacket and DisconnectDevice stop it.
        /// </summary>
        static void ConnCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SendAlive(0);
            connCheckTimerCounter++;
        }

        /// <summary>
        /// Byte 0 is the client-alive type and byte 1 is a flag: 1 when telemetry-only mode or TCP
        /// media is in use, otherwise 0.
        /// </summary>
        static void SendAlive(int len)
        {
            byte tele = 0;
            if (Status.telemetryonly) tele = 1;
            if (Status.usetcp) tele = 1;

            // Packets are at least 2 bytes so the flag byte always fits. The callers here pass 0,
            // so every alive packet is 2 bytes.
            if (len < 2) len = 2;

            byte[] buf = new byte[len];
            buf[0] = (byte)PacketParser.PacketPayloadType.PACKET_CLIENT_ALIVE;
            buf[1] = tele;

            // currentDevice must not be null here. DisconnectDevice stops ConnCheckTimer before
            // it clears the device.
            network.Send(buf, buf.Length, currentDevice.Host, currentDevice.Port);
        }

        #region Network Callbacks


        /// <summary>
        /// A found-device message is shown only while a device is selected but not yet connected.
        /// </summary>
        static void Network_onDeviceAdded(string host, int port)
        {
            if ((currentDevice != null) && (!currentDevice.Connected))
            {
                Status.overlay.ShowQuickMessage("Found device " + host + ":" + port);
            }
        }

        /// <summary>
        /// Losing the selected device disconnects it without clearing auto-connect, so timer_Tick
        /// may pick another device on its next tick.
        /// </summary>
        static void Network_onDeviceRemoved(string host, int port)
        {
            if (currentDevice != null)
            {
                if (currentDevice.Host == host && currentDevice.Port == port)
                {
                    DisconnectDevice(false);
                }

                // The list is refreshed and the lost message shown only when a device was selected
                // at entry.
                Status.overlay.UpdateDeviceList(network.GetDeviceList());
                if (currentDevice == null || !currentDevice.Connected)
                {
                    Status.overlay.ShowQuickMessage("Device lost " + host + ":" + port);
                }
            }
        }

        /// <summary>
        /// Packets are dropped while no device is selected. Each accepted packet refreshes the
        /// device timestamp and is dispatched by header type to JSON handling, the parser, the
        /// media forwarders or file transfer.
        /// </summary>
        static void Network_onReceivePacket(Network.PacketHeader header, byte[] payload, string host, int port)
        {
            if (null == currentDevice) return;

            // Except for the Osmo local server type, only packets from the selected device's exact
            // host and port are accepted.
            if (Status.localConnectionType != Types.LocalServerType.Osmo)
            {
                if (host != currentDevice?.Host || port != currentDevice?.Port)
                {
                    payload = null;
                    return;
                }
            }

            currentDevice.Timestamp = Network.GetTimestamp();
            // The first accepted packet marks the device connected: the keep-alive timer stops,
            // the UI switches to video and Pinger starts on the sender's host.
            if (!currentDevice.Connected)
            {
                currentDevice.Connected = true;
                connCheckTimer?.Stop();
                player.SetStubState(PlayerWindow.StubState.PlayVideo2);
                Status.overlay.ShowQuickMessage("Device " + currentDevice?.Addr + " connected");
                player.ShowVideoWindow(true);
                Status.overlay.DeviceConnected();


                Pinger.host = host;
                Pinger.enabled = true;
            }

            switch (header.type)
            {
                case (byte)Network.PacketType.DATA:
                    // 123 is the ASCII code of '{', so DATA payloads that start like a JSON object
                    // are read as JSON text. All other DATA payloads go to PacketParser.
                    if (payload[0] == 123)
                    {
                        answer_json_string = Encoding.ASCII.GetString(payload);

                        hookText?.Invoke(answer_json_string);

                        try
                        {
                            JsonSerializerSettings settings = new JsonSerializerSettings();
                            settings.MissingMemberHandling = MissingMemberHandling.Ignore;
                            // Unknown JSON members are ignored. A parse error sets boardConfig to
                            // null, so hookJSON is not raised, although hookText has already seen
                            // the text.
                            boardConfig = JsonConvert.DeserializeObject<BoardConfig>(answer_json_string, settings);
                            settings = null;
                        }
                        catch (Exception)
                        {
                            boardConfig = null;
                            boardConfigString = null;
                        }
                        if (boardConfig != null)
                        {
                            hookJSON?.Invoke(boardConfig);

                            // A reply whose cmd matches the awaited answer is stored in
                            // boardConfigString and ends fastTimer's resending.
                            if (boardConfig.cmd == periodicSendStringAnswer)
                            {
                                boardConfigString = answer_json_string;
                                periodicSendString = null;
                                periodicSendStringAnswer = null;
                            }

                            // An "ifaces" reply passes its param to the overlay's interface
                            // display.
                            if (boardConfig.cmd == "ifaces")
                            {
                                Status.overlay.ShowInterfacesState(boardConfig.param);
                            }
                        }
                    }
                    else
                    {
                        // Parser and media-forward exceptions are swallowed, so one bad packet
                        // does not stop the receive path.
                        try
                        {
                            PacketParser.Parse(header, payload, host, port);
                        }
                        catch (Exception) { }
                    }
                    break;
                case (byte)Network.PacketType.VIDEO:
                    {
                        try
                        {
                            SendVideo(payload, payload.Length);
                        }
                        catch (Exception) { }
                    }
                    break;
                case (byte)Network.PacketType.AUDIO:
                    {
                        try
                        {
                            SendAudio(payload, payload.Length);
                        }
                        catch (Exception) { }
                    }
                    break;
                case (byte)Network.PacketType.CAM:
                    {
                        try
                        {
                            SendVideo2(payload, payload.Length);
                        }
                        catch (Exception) { }
                    }
                    break;
                case (byte)Network.PacketType.FILE:
                    {
                        try
                        {
                            FileTransfer.onReceive(payload);
                        }
                        catch (Exception) { }
                    }
                    break;
            }

            payload = null;
        }

        /// <summary>
        /// Video is dropped while suspended or with no camera. A disabled camera is enabled and
        /// this packet is dropped until it reports ready, and only then are bytes counted for the
        /// bitrate.
        /// </summary>
        static void SendVideo(byte[] data, int len)
        {
            if (isSuspended) return;
            if (null == MediaHelper.camera) return;
            if (!MediaHelper.camera.enabled) MediaHelper.EnableCamera(0, true);
            if (!MediaHelper.camera.ready) return;

            videoBytesCounter += (uint)len;

            // With no camera port yet, the packet is not sent to the decoder and a port update is
            // requested, so later packets can use the port.
            if (MediaHelper.camera_0_video_port > 0)
            {
                videoUdpClient?.Send(data, len, "127.0.0.1", MediaHelper.camera_0_video_port);
            }
            else
            {
                MediaHelper.UpdateCameraPort(0);
            }

            // Each enabled restream target gets its own copy of every packet, to a fixed local
            // port, or to each RawH264 client in ClientsList.
            if (TalroLix.Restreaming.NDIHX.Enabled)
            {
                TalroLix.Restreaming.NDIHX.Send(data, len);
            }

            if (TalroLix.Restreaming.RTMP.Enabled)
            {
                videoUdpClient2?.Send(data, len, "127.0.0.1", 5000);
            }
            if (TalroLix.Restreaming.MPEG_TS_UDP.Enabled)
            {
                videoUdpClient2?.Send(data, len, "127.0.0.1", 5002);
            }
            if (TalroLix.Restreaming.RTP.Enabled)
            {
                videoUdpClient2?.Send(data, len, "127.0.0.1", 5003);
            }
            if (TalroLix.Restreaming.MediaMTX.Enabled)
            {
                videoUdpClient2?.Send(data, len, "127.0.0.1", 5005);
            }
            if (TalroLix.Restreaming.RawH264.Enabled)
            {
                for(int i=0;i< TalroLix.Restreaming.RawH264.ClientsListCount; i++)
                {
                    videoUdpClient2?.Send(data, len, TalroLix.Restreaming.RawH264.ClientsList[i].Host, (int)TalroLix.Restreaming.RawH264.ClientsList[i].Port);
                }
            }

        }

        /// <summary>
        /// Same gating as SendVideo for the second camera, plus the disable_video2_decoding switch.
        /// These bytes are not added to any bitrate counter.
        /// </summary>
        static void SendVideo2(byte[] data, int len)
        {
            if (isSuspended) return;
            if (null == MediaHelper.camera2) return;
            if (!MediaHelper.camera2.enabled) MediaHelper.EnableCamera(1, true);
            if (!MediaHelper.camera2.ready) return;
            if (Status.disable_video2_decoding) return;
            try
            {
                if (MediaHelper.camera_1_video_port > 0)
                {
                    videoUdpClient?.Send(data, len, "127.0.0.1", MediaHelper.camera_1_video_port);
                }
                else
                {
                    MediaHelper.UpdateCameraPort(1);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// When true, SendVideo, SendVideo2 and SendAudio return at once, before any counting or
        /// forwarding.
        /// </summary>
        public static bool isSuspended;


        /// <summary>
        /// Audio bytes are counted before the mute check, so currentBitrateAudio still shows
        /// traffic while muted.
        /// </summary>
        static void SendAudio(byte[] data, int len)
        {
            if (isSuspended) return;
            audioBytesCounter += (uint)len;

            // When unmuted, audio goes to the audio output and, only while a camera is recording,
            // to that camera's audio port. Each destination has its own try block, so a failure in
            // one does not skip the others.
            if (false==Status.mute_audio)
            {
                try
                {
                    if (MediaHelper.audioOutput != null)
                    {
                        if (MediaHelper.audioOutput.ready)
                        {
                            if (MediaHelper.audio_0_port > 0)
                            {
                                videoUdpClient?.Send(data, len, "127.0.0.1", MediaHelper.audio_0_port);
                            }
                        }
                    }
                }
                catch { }

                try
                {
                    if (MediaHelper.camera != null)
                    {
                        if (MediaHelper.camera.ready)
                        {
                            if (MediaHelper.camera.isRecordStarted())
                            {
                                if (MediaHelper.camera_0_audio_port > 0)
                                {
                                    videoUdpClient?.Send(data, len, "127.0.0.1", MediaHelper.camera_0_audio_port);
                                }
                            }
                        }
                    }
                }
                catch { }

                try
                {
                    if (MediaHelper.camera2 != null)
                    {
                        if (MediaHelper.camera2.ready)
                        {
                            if (MediaHelper.camera2.isRecordStarted())
                            {
                                if (MediaHelper.camera_1_audio_port > 0)
                                {
                                    videoUdpClient?.Send(data, len, "127.0.0.1", MediaHelper.camera_1_audio_port);
                                }
                            }
                        }
                    }
                }
                catch { }
            }
        }

        public static void SendAudioBack(byte[] data)
        {
            // Return audio prefers the TCP link. Without it, the audio is wrapped as a client
            // binary data packet of type audiodata, with the two header bytes followed by the raw
            // data, and sent over UDP.
            if (audioTcpClient.isConnected())
            {
                audioTcpClient.Send(data);
            }
            else
            {
                byte[] buf = new byte[2 + data.Length];
                buf[0] = (byte)PacketParser.PacketPayloadType.PACKET_CLIENT_BINARY_DATA;
                buf[1] = (byte)Network.CommandType.audiodata;

                Buffer.BlockCopy(data, 0, buf, 2, data.Length);

                SendBinaryBuffer(buf);
            }
        }


        static void Network_onReceive(byte[] data, string host, int port)
        { }

        static void Network_onLog(string text)
        { }

        #endregion

        public static void Enable()
        {
            if (network != null)
            {
                network.enabled = true;
            }
        }

        public static void Disable()
        {
            if (network != null)
            {
                network.enabled = false;
            }
        }

        #region Commands


        /// <summary>
        /// Any current device is disconnected first, with its client-gone packet. The new device
        /// stays unconnected until it answers, and connCheckTimer keeps sending keep-alives until
        /// then.
        /// </summary>
        public static void ConnectDevice(Device device)
        {
            if (currentDevice!=null)
            {
                DisconnectDevice(false);
            }

            currentDevice = device;
            connCheckTimer?.Start();
            Status.cameraTelemetryTimestamp = 0;
            Status.camera_active = false;
            Status.overlay.ShowQuickMessage("Trying to connect " + device.Addr);

            currentBitrate = 0;
            currentBitrateAudio = 0;
        }

        /// <summary>
        /// manual is true for a user disconnect and turns off auto-connect. The UI, cameras,
        /// bitrates and Pinger are reset even when no device was selected.
        /// </summary>
        public static void DisconnectDevice(bool manual)
        {
            if (manual) _autoconnect = false;
            connCheckTimer?.Stop();

            if (currentDevice != null)
            {
                String addr = currentDevice?.Addr;

                byte[] buf = new byte[1];
                buf[0] = (byte)PacketParser.PacketPayloadType.PACKET_CLIENT_GONE;

                // A one-byte client-gone packet is sent to the device as it is released. It is
                // sent before currentDevice is cleared, because the address is needed for the
                // send.
                network.Send(buf, buf.Length, currentDevice.Host, currentDevice.Port);


                Status.overlay.ShowQuickMessage("Device " + addr + " disconnected");
                Status.overlay.ShowBoxSettingsWindow(false, "", "");
                player.ShowVideoWindow(false);
                try
                {
                    videoTcpClient.Close();
                }
                catch { }
                try
                {
                    videoTcpClient2.Close();
                }
                catch { }
                try
                {
                    audioTcpClient.Close();
                }
                catch { }
                currentDevice.Connected = false;
                currentDevice = null;

                Status.overlay.ShowCameraInterface(-1);
                Status.overlay.DeviceDisconnected();
            }
            // These resets run with or without a device, so End and repeated calls leave the same
            // idle state.
            Status.cameraTelemetryTimestamp = 0;
            Status.camera_active = false;
            currentBitrate = 0;
            currentBitrateAudio = 0;
            player.SetStubState(PlayerWindow.StubState.PlayVideo1);
            MediaHelper.DisableCams();
            MediaHelper.Camera_SetVisible(false);
            MediaHelper.Camera2_SetVisible(false);
            Pinger.enabled = false;
            Pinger.host = "";

            // A full collection is forced and the call blocks until pending finalizers finish.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Sends the buffer as-is to the selected device. It is silently dropped when no device is
        /// selected, and send errors are swallowed.
        /// </summary>
        public static void SendBinaryBuffer(byte[] buf)
        {
            try
            {
                if (currentDevice != null)
                {
                    network?.Send(buf, buf.Length, currentDevice.Host, currentDevice.Port);
                }
            }catch { }
        }

        /// <summary>
        /// Numbers of the binary commands, as the camera panels send them: the command is the
        /// client binary data packet (5), and zoom's second byte tells the zoom.
        /// </summary>
        public enum CommandsBinary { MOVE_SPEED = 5, ZOOM = 5 }
        public enum HardwareCommandZoom { DIGITAL = 1, OPTICAL = 2 }

        /// <summary>
        /// Packs three 16-bit values little-endian after the cmd and type bytes, for 8 bytes in
        /// all. Negative shorts keep their two's-complement bits, so -2 becomes 0xFE 0xFF. Values
        /// left out are sent as 0.
        /// </summary>
        public static void SendBinaryCommand(byte cmd, byte type, short value1, short value2 = 0, short value3 = 0)
        {
            ushort _value1 = (ushort)value1;
            ushort _value2 = (ushort)value2;
            ushort _value3 = (ushort)value3;

            byte[] buf = new byte[8];
            buf[0] = cmd;
            buf[1] = type;
            buf[2] = (byte)(_value1 & 0xff);
            buf[3] = (byte)((_value1 >> 8) & 0xff);
            buf[4] = (byte)(_value2 & 0xff);
            buf[5] = (byte)((_value2 >> 8) & 0xff);
            buf[6] = (byte)(_value3 & 0xff);
            buf[7] = (byte)((_value3 >> 8) & 0xff);

            try
            {
                if (currentDevice != null)
                {
                    network?.Send(buf, buf.Length, currentDevice.Host, currentDevice.Port);
                }
            }catch { }
        }

        /// <summary>
        /// Same layout as SendBinaryCommand with a fourth little-endian value in bytes 8 and 9, for
        /// 10 bytes in all. For example, value4 = 300 gives 0x2C 0x01.
        /// </summary>
        public static void SendBinaryCommand4(byte cmd, byte type, short value1, short value2, short value3, short value4)
        {
            ushort _value1 = (ushort)value1;
            ushort _value2 = (ushort)value2;
            ushort _value3 = (ushort)value3;
            ushort _value4 = (ushort)value4;

            byte[] buf = new byte[10];
            buf[0] = cmd;
            buf[1] = type;
            buf[2] = (byte)(_value1 & 0xff);
            buf[3] = (byte)((_value1 >> 8) & 0xff);
            buf[4] = (byte)(_value2 & 0xff);
            buf[5] = (byte)((_value2 >> 8) & 0xff);
            buf[6] = (byte)(_value3 & 0xff);
            buf[7] = (byte)((_value3 >> 8) & 0xff);
            buf[8] = (byte)(_value4 & 0xff);
            buf[9] = (byte)((_value4 >> 8) & 0xff);

            try
            {
                if (currentDevice != null)
                {
                    network?.Send(buf, buf.Length, currentDevice.Host, currentDevice.Port);
                }
            }catch { }
        }

        /// <summary>
        /// The three value arguments are replaced with 0, 32767 and -32767, so only cmd and type
        /// come from the caller. The values pack as 00 00, FF 7F and 01 80.
        /// </summary>
        public static void SendBinaryCommandTest(byte cmd, byte type, short value1, short value2, short value3)
        {
            value1 = 0;
            value2 = 32767;
            value3 = -32767;

            ushort _value1 = (ushort)value1;
            ushort _value2 = (ushort)value2;
            ushort _value3 = (ushort)value3;

            byte[] buf = new byte[8];
            buf[0] = cmd;
            buf[1] = type;
            buf[2] = (byte)(_value1 & 0xff);
            buf[3] = (byte)((_value1 >> 8) & 0xff);
            buf[4] = (byte)(_value2 & 0xff);
            buf[5] = (byte)((_value2 >> 8) & 0xff);
            buf[6] = (byte)(_value3 & 0xff);
            buf[7] = (byte)((_value3 >> 8) & 0xff);

            try
            {
                if (currentDevice != null)
                {
                    network?.Send(buf, buf.Length, currentDevice.Host, currentDevice.Port);
                }
            }catch { }
        }

        /// <summary>
        /// answer_json_string is cleared before each send, so after a reply arrives it holds only
        /// text received after this call.
        /// </summary>
        public static void SendString(String msg)
        {
            answer_json_string = null;
            try
            {
                // Encoding.ASCII turns any non-ASCII character into '?', so msg should be plain
                // ASCII.
                byte[] buf = Encoding.ASCII.GetBytes(msg);
                if (currentDevice != null)
                {
                    network?.Send(buf, buf.Length, currentDevice.Host, currentDevice.Port);
                }
            }
            catch { }
        }

        /// <summary>
        /// Clears the previous config so callers can wait for boardConfig or boardConfigString to
        /// be filled again. The request is sent right away, then resent by fastTimer until a
        /// config_answer arrives or the counter runs out.
        /// </summary>
        public static void RemoteConfigRequest(String chapter)
        {
            boardConfig = null;
            boardConfigString = null;

            periodicSendCounter = 10;
            periodicSendString = "{\"cmd\":\"config_request\",\"param\":\"" + chapter + "\"}";
            periodicSendStringAnswer = "config_answer";

            // The direct call sends the first request without waiting a full timer interval.
            fastTimer_Tick(null, null);
            fastTimer.Start();
        }

        /// <summary>
        /// Unlike RemoteConfigRequest, sends once with no resend and no awaited answer, so
        /// boardConfigString is filled only if a reply matches an already pending periodic request.
        /// </summary>
        public static void JsonRequest(String request)
        {
            boardConfig = null;
            boardConfigString = null;

            SendString(request);
        }

        #endregion

    }
}
