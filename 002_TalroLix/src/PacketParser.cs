/*
 * Dispatches each incoming packet by its first byte. Server status packets are unpacked field by
 * field into the overlay, status flags, codec choice and auto-movement helper. Three other status
 * types go whole to their own helpers, and camera telemetry goes to whichever control interface
 * the overlay currently holds. Most status fields are read inside their own try blocks, so a
 * packet too short for a later field leaves that value at its default instead of stopping the
 * rest. A separate static pinger measures the round trip to one host once a second and keeps the
 * latest result for others to poll.
 */
using System;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.ComponentModel.Design;
using QRCoder;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using System.Timers;
using System.Windows.Threading;

namespace TalroLix
{
    public class OnboardRecordingState
    {
        public bool Active;
        public UInt32 Duration;
        public Int32 StorageId;
        public UInt32 FreeSpace;
        public String StorageName;
        public String DurationString;
    }

    public static class PacketParser
    {
        /// <summary>
        /// Wire values of the type byte, data[0]. Parse acts only on the status and telemetry
        /// values; the rest pass through both switches untouched.
        /// </summary>
        public enum PacketPayloadType
        {
            PACKET_DISCOVERY = 0,
            PACKET_DISCOVERY_ANSWER = 1,
            PACKET_CLIENT_ALIVE = 2,
            PACKET_CLIENT_GONE = 3,
            PACKET_SERVER_STATUS = 4,
            PACKET_CLIENT_BINARY_DATA = 5,
            PACKET_CAMERA_BINARY_TELEMETRY = 6,
            PACKET_CAMERA_TEXT_TELEMETRY = 7,
            PACKET_SERVER_RC_MENU = 8,
            PACKET_PREVIEW_REQUEST = 9,
            PACKET_PREVIEW_ANSWER = 10,
            PACKET_WIRAL_STATUS = 11,
            PACKET_BT_GIMBAL_STATUS = 12,
            PACKET_EXT_FOCUS_STATUS = 13
        }

        /// <summary>
        /// App kind from the last status packet, taken from the low seven bits of data[1]. It
        /// persists between packets, so if reading byte 4 fails, the interface check at the end of
        /// the status case uses the previous packet's value.
        /// </summary>
        public static byte app_type = 0;
        
        /// <summary>
        /// Runs both switches on every packet: the first handles status types, the second telemetry
        /// types. Their cases do not overlap, so at most one acts. data must hold at least the type
        /// byte.
        /// </summary>
        public static void Parse(Network.PacketHeader header, byte[] data, string host, int port)
        {
            switch ((PacketPayloadType)data[0])
            {
                case PacketPayloadType.PACKET_SERVER_STATUS:
                    // Outer guard: a byte read outside an inner try (indices 1, 2, 4, 5, 6, 15,
                    // 16, 22-26, 51) that falls past the end of a short packet ends the status
                    // parse here and skips every overlay update after it. Exceptions thrown by the
                    // overlay calls are swallowed here too, and the camera interface check below
                    // still runs.
                    try
                    {
                        byte ap_count = data[4];
                        // Mask 127 drops the top bit, so 0x85 gives 5.
                        app_type = (byte)(data[1] & 127);
                        // Only the exact value 1 counts as active; any other byte, 2 included,
                        // gives false.
                        Status.camera_active = (data[5] == 1);

                        //box relay data
                        byte ReState = data[6];
                        byte ReMode = data[51];
                        byte ReState2 = 0;
                        try
                        {
                            // Byte 83 is optional; a packet of 83 bytes or fewer passes 0 as the
                            // third restream state.
                            ReState2 = data[83];
                        }
                        catch
                        {
                            //do nothing
                        }
                        Status.overlay.ShowBoxRestreams(ReState, ReMode, ReState2);

                        //timings
                        UInt32 rtmp_custom1_time = 0;
                        try
                        {
                            // Little-endian 32-bit value, lowest byte first: bytes 0x10 0x27 0x00
                            // 0x00 give 16 + 39 * 256 = 10000. Each timer below uses the same
                            // layout at its own offset and stays 0 when the packet ends before its
                            // last byte.
                            rtmp_custom1_time = (UInt32)data[7] + ((UInt32)(data[8]) << 8) + ((UInt32)(data[9]) << 16) + ((UInt32)(data[10]) << 24);
                        }
                        catch
                        {
                            //do nothing
                        }

                        UInt32 rtmp_custom2_time = 0;
                        try
                        {
                            rtmp_custom2_time = (UInt32)data[58] + ((UInt32)(data[59]) << 8) + ((UInt32)(data[60]) << 16) + ((UInt32)(data[61]) << 24);
                        }
                        catch
                        {
                            //do nothing
                        }

                        UInt32 rtmp_youtube_time = 0;
                        try
                        {
                            rtmp_youtube_time = (UInt32)data[66] + ((UInt32)(data[67]) << 8) + ((UInt32)(data[68]) << 16) + ((UInt32)(data[69]) << 24);
                        }
                        catch
                        {
                            //do nothing
                        }

                        UInt32 rtmp_instagram_time = 0;
                        try
                        {
                            rtmp_instagram_time = (UInt32)data[70] + ((UInt32)(data[71]) << 8) + ((UInt32)(data[72]) << 16) + ((UInt32)(data[73]) << 24);
                        }
                        catch
                        {
                            //do nothing
                        }
                        UInt32 rtmp_facebook_time = 0;
                        try
                        {
                            rtmp_facebook_time = (UInt32)data[74] + ((UInt32)(data[75]) << 8) + ((UInt32)(data[76]) << 16) + ((UInt32)(data[77]) << 24);
                        }
                        catch
                        {
                            //do nothing
                        }

                        UInt32 rtmp_tiktok_time = 0;
                        try
                        {
                            rtmp_tiktok_time = (UInt32)data[78] + ((UInt32)(data[79]) << 8) + ((UInt32)(data[80]) << 16) + ((UInt32)(data[81]) << 24);
                        }
                        catch
                        {
                            //do nothing
                        }

                        UInt32 rtmp_telegram_time = 0;
                        try
                        {
                            rtmp_telegram_time = (UInt32)data[89] + ((UInt32)(data[90]) << 8) + ((UInt32)(data[91]) << 16) + ((UInt32)(data[92]) << 24);
                        }
                        catch
                        {
                            //do nothing
                        }

                        UInt32 srt_time = 0;
                        try
                        {
                            srt_time = (UInt32)data[27] + ((UInt32)(data[28]) << 8) + ((UInt32)(data[29]) << 16) + ((UInt32)(data[30]) << 24);
                        }
                        catch
                        {
                            //do nothing
                        }
                        
                        UInt32 rtsp_time = 0;
                        try
                        {
                            rtsp_time = (UInt32)data[31] + ((UInt32)(data[32]) << 8) + ((UInt32)(data[33]) << 16) + ((UInt32)(data[34]) << 24);
                        }
                        catch
                        {
                            //do nothing
                        }

                        UInt32 record_time = 0;
                        try
                        {
                            // Bytes 11-14 hold the recording time, which is passed on further down
                            // together with the filename and custom flag bytes rather than with
                            // the other timers.
                            record_time = (UInt32)data[11] + ((UInt32)(data[12]) << 8) + ((UInt32)(data[13]) << 16) + ((UInt32)(data[14]) << 24);
                        }
                        catch
                        {
                            //do nothing
                        }

                        UInt32 hls_time = 0;
                        try
                        {
                            hls_time = (UInt32)data[84] + ((UInt32)(data[85]) << 8) + ((UInt32)(data[86]) << 16) + ((UInt32)(data[87]) << 24);
                        }
                        catch
                        {
                            //do nothing
                        }

                        // All ten timers are pushed even when their bytes were missing, so a short
                        // packet shows 0 for those services instead of keeping the earlier value.
                        Status.overlay.ShowOnboardRtmpCustom1Time(rtmp_custom1_time);
                        Status.overlay.ShowOnboardRtmpCustom2Time(rtmp_custom2_time);
                        Status.overlay.ShowOnboardRtmpYoutubeTime(rtmp_youtube_time);
                        Status.overlay.ShowOnboardRtmpInstagramTime(rtmp_instagram_time);
                        Status.overlay.ShowOnboardRtmpFacebookTime(rtmp_facebook_time);
                        Status.overlay.ShowOnboardRtmpTikTokTime(rtmp_tiktok_time);
                        Status.overlay.ShowOnboardRtmpTelegramTime(rtmp_telegram_time);
                        Status.overlay.ShowOnboardSRTTime(srt_time);
                        Status.overlay.ShowOnboardRTSPTime(rtsp_time);
                        Status.overlay.ShowOnboardHLSTime(hls_time);

                        //onboard recording data 
                        {
                            // The custom flags use the same little-endian order over bytes 23-26,
                            // and both flag values travel with the recording time in one overlay
                            // call.
                            var FilenameFlags = data[22];
                            var CustomFlags = (uint)data[23] + ((uint)data[24] << 8) + ((uint)data[25] << 16) + ((uint)data[26] << 24);
                            Status.overlay.ShowOnboardRecordingTime(record_time, FilenameFlags, CustomFlags);
                        }
                        
                        Status.overlay.ShowWlanStatusShort(ap_count);

                        // Bit 0 of data[2] set means licensed. When it is clear, the message shows
                        // the name looked up by app_type, so app_type must be a valid index into
                        // Types.AppTypes, or the outer catch ends the parse here.
                        if ((data[2] & 1) == 1)
                        {
                            //license ok
                            Status.overlay.ShowLicenseMessage(false, "");
                        }
                        else
                        {
                            //license trial or not valid
                            Status.overlay.ShowLicenseMessage(true, Types.AppTypes[app_type]);
                        }
                        // Bit 1 set means a known board. Example: data[2] = 5 (binary 101) means
                        // licensed, the unsupported-board warning shown, and gimbal licensed from
                        // bit 2 below.
                        if (((data[2] >> 1) & 1) == 1)
                        {
                            //default config or normal
                            Status.overlay.ShowBoardNotSupportedMessage(false);
                        }
                        else
                        {
                            //unknown device
                            Status.overlay.ShowBoardNotSupportedMessage(true);
                        }
                        Status.gimbalLisenceOk = ((data[2] >> 2) & 1) == 1;

                        // The RC link state and signal level are read without their own guard, so
                        // a packet ending before byte 16 stops everything from here on.
                        byte rc_connected = data[15];
                        byte rc_signal_level = data[16];
                        Status.overlay.ShowRCState(rc_connected, rc_signal_level);

                        byte rc_out_state = 0;
                        try
                        {
                            rc_out_state = data[94];
                        }
                        catch
                        {
                            //do nothing
                        }
                        Status.overlay.ShowRCOutState(rc_out_state);

                        // Temperature and CPU load are written straight into overlay fields; a
                        // missing byte leaves the previous reading in place.
                        try
                        {
                            Status.overlay.board_temperature = data[18];
                        }
                        catch
                        {
                            //do nothing
                        }

                        try
                        {
                            Status.overlay.board_cpu_load = data[53];
                        }
                        catch
                        {
                            //do nothing
                        }

                        //auto movements status
                        byte ulex_flags = 0; 
                        byte ulex_mode = 0; 
                        byte ulex_status = 0; 
                        byte ulex_curve = 0;
                        // Each of the auto-movement bytes 35-38 defaults to 0 on its own. They are
                        // passed to AutoMovementsHelper only near the end, after the VPN fields.
                        try
                        {
                            ulex_flags = data[35];
                        }
                        catch
                        {
                            //do nothing
                        }
                        try
                        {
                            ulex_mode = data[36];
                        }
                        catch
                        {
                            //do nothing
                        }
                        try
                        {
                            ulex_status = data[37];
                        }
                        catch
                        {
                            //do nothing
                        }
                        try
                        {
                            ulex_curve = data[38];
                        }
                        catch
                        {
                            //do nothing
                        }

                        //servo screen control
                        bool servo_control_state = false;
                        byte servo_control_type = 0;
                        byte servo_control_active_bits = 0;
                        // Four entries, one per servo slider; the joystick control indexes its
                        // sliders by these positions.
                        byte[] servo_control_values = new byte[4];
                        // One try covers all seven bytes. A packet that reaches byte 43 but not 57
                        // keeps the real state, type and bits, plus only the values copied before
                        // the first missing byte; the rest stay 0.
                        try
                        {
                            servo_control_state = data[41] == 1;
                            servo_control_type = data[42];
                            servo_control_active_bits = data[43];
                            servo_control_values[0] = data[54];
                            servo_control_values[1] = data[55];
                            servo_control_values[2] = data[56];
                            servo_control_values[3] = data[57];
                        }
                        catch
                        {
                            //do nothing
                        }

                        //notifications
                        try
                        {
                            // Without byte 50 the health call is skipped, not made with 0.
                            byte recv_uptime = data[50];
                            Status.overlay.ShowHealthStatus(recv_uptime);
                        }
                        catch
                        {
                            //do nothing
                        }
                        try
                        {
                            // Only bit 0 of byte 52 is used; a missing byte leaves audio_available
                            // unchanged.
                            byte audio_state = (byte)(data[52] & 0x1);
                            if (audio_state == 1) Status.overlay.audio_available = true; else Status.overlay.audio_available = false;
                        }
                        catch
                        {
                            //do nothing
                        }

                        try
                        {
                            // Without byte 62 the whole codec block is skipped, including the
                            // transcoding icon. The two flag bits in byte 64 each default to 0 on
                            // their own.
                            byte htevc_mode = data[62];
                            byte h265_recording = 0;
                            byte h265_client = 0;
                            try
                            {
                                h265_recording = (byte)(data[64] & 0x1);
                            }
                            catch
                            {
                                //do nothing
                            }
                            try
                            {
                                h265_client = (byte)((data[64] >> 1) & 0x1);
                            }
                            catch
                            {
                                //do nothing
                            }
                            Status.overlay.ShowTranscodingIcon(h265_recording, h265_client);
                            // Mode 0 leaves the decoder alone, and nothing changes while
                            // MediaHelper.camera is null.
                            if (htevc_mode != 0)
                            {
                                if (MediaHelper.camera == null)
                                {
                                }
                                else
                                {
                                    // Bit 0 of byte 64 overrides the reported mode and forces the
                                    // H264 branch. For example, mode 2 with that bit set still
                                    // switches to H264.
                                    if (h265_recording == 1)
                                    {
                                        htevc_mode = 1;
                                    }

                                    // Each branch acts only when useH265 disagrees with the wanted
                                    // codec, so repeated packets with the same mode do not rebuild
                                    // pipelines. Both branches keep the same order: set the flag,
                                    // update the pipelines, then call EnableCamera.
                                    if (htevc_mode == 1)
                                    {
                                        //h264
                                        if (MediaHelper.camera.useH265)
                                        {
                                            Log.Show("Switch into H264");
                                            MediaHelper.camera.useH265 = false;
                                            MediaHelper.camera.UpdatePipelines();
                                            MediaHelper.EnableCamera(0,false);
                                        }
                                    }

                                    if (htevc_mode == 2)
                                    {
                                        //h265
                                        if (!MediaHelper.camera.useH265)
                                        {
                                            Log.Show("Switch into H265");
                                            MediaHelper.camera.useH265 = true;
                                            MediaHelper.camera.UpdatePipelines();
                                            MediaHelper.EnableCamera(1, false);
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                            //do nothing
                        }

                        try
                        {
                            // Byte 63 is the access point client count; the call is skipped when
                            // the byte is absent.
                            byte active_connections = data[63];
                            Status.overlay.ShowApClientsCount(active_connections);
                        }
                        catch
                        {
                            //do nothing
                        }

                        //vpn status
                        byte zerotier_status = 0;
                        byte wireguard_status = 0;
                        byte tailscale_status = 0;
                        byte openvpn_status = 0;
                        try
                        {
                            // Byte 65 packs four 2-bit states, lowest bits first. 0x93 (binary 10
                            // 01 00 11) gives ZeroTier 3, WireGuard 0, Tailscale 1 and OpenVPN 2.
                            // A missing byte shows all four as 0.
                            zerotier_status = (byte)((data[65] & 0x3));
                            wireguard_status = (byte)((data[65] >> 2) & 0x3);
                            tailscale_status = (byte)((data[65] >> 4) & 0x3);
                            openvpn_status = (byte)((data[65] >> 6) & 0x3);
                        }
                        catch
                        {
                            //do nothing
                        }
                        Status.overlay.ShowZerotierStatus(zerotier_status);
                        Status.overlay.ShowWireguardStatus(wireguard_status);
                        Status.overlay.ShowTailscaleStatus(tailscale_status);
                        Status.overlay.ShowOpenvpnStatus(openvpn_status);

                        // Movement and servo updates run last, so any earlier failure that reaches
                        // the outer catch skips them.
                        AutoMovementsHelper.ParseStatus(ulex_flags, ulex_mode, ulex_status, ulex_curve);

                        Status.overlay.servoScreenJoystick.ShowServoControlJoystick(servo_control_state,servo_control_active_bits, servo_control_type, servo_control_values);
                    }
                    catch
                    {
                        //do nothing
                    }

                    // Runs outside the parse guard, so it happens even after a failed parse. The
                    // interface is rebuilt only when the reported app type differs from the one
                    // shown.
                    if (Status.overlay.current_camera_control_id != app_type)
                    {
                        Status.overlay.ShowCameraInterface(app_type);
                    }

                    break;
                // These status types are parsed entirely by their own helpers, which receive the
                // full buffer, type byte included.
                case PacketPayloadType.PACKET_WIRAL_STATUS:
                    WiralLiteHelper.ParseStatus(data);
                    break;
                case PacketPayloadType.PACKET_BT_GIMBAL_STATUS:
                    BtGimbalHelper.ParseStatus(data);
                    break;
                case PacketPayloadType.PACKET_EXT_FOCUS_STATUS:
                    ExternalFocusHelper.ParseStatus(data);
                    break;
            }

            switch ((PacketPayloadType)data[0])
            {
                // Telemetry is dropped while no control interface is set; otherwise the full
                // buffer, type byte included, is handed over.
                case (PacketPayloadType.PACKET_CAMERA_BINARY_TELEMETRY):
                    Status.overlay.currentControlInterface?.ParseBinary(data);
                    break;

                case (PacketPayloadType.PACKET_CAMERA_TEXT_TELEMETRY):
                    Status.overlay.currentControlInterface?.Parse(data);
                    break;
            }

            data = null;
        }
    }

    /// <summary>
    /// Polls one host with ICMP echo once a second and stores the latest round-trip time for others
    /// to read.
    /// </summary>
    public static class Pinger
    {
        static System.Timers.Timer timer;
        /// <summary>
        /// Target host; null or empty pauses polling without stopping the timer.
        /// </summary>
        public static string host;

        /// <summary>
        /// Last round trip in milliseconds, or -1 when the last ping failed; it starts at -1 and
        /// keeps its value while polling is disabled or paused.
        /// </summary>
        public static long lastTime = -1;
        /// <summary>
        /// Must be set to true separately from Init before any ping is sent.
        /// </summary>
        public static bool enabled = false;
        /// <summary>
        /// Set while a ping is in flight. A ping can wait up to 1000 ms, the same as the timer
        /// period, so a tick that finds this set is skipped rather than starting an overlapping
        /// ping.
        /// </summary>
        static bool busy = false;

        /// <summary>
        /// The Elapsed handler of this System.Timers.Timer runs on a thread-pool thread, not the UI
        /// thread.
        /// </summary>
        public static void Init()
        {
            Log.Show("Pinger Init");
            timer = new System.Timers.Timer(1000);
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        /// <summary>
        /// Does nothing when called before Init or a second time, because of the null check.
        /// </summary>
        public static void End()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Elapsed -= Timer_Elapsed;
                timer.Dispose();
                timer = null;
            }
        }

        static void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (enabled == false)
                return;

            if (string.IsNullOrEmpty(host))
                return;

            if (busy == true)
                return;

            busy = true;
            lastTime = Ping(host);
            busy = false;
        }

        /// <summary>
        /// Sends one echo with a 1000 ms timeout and returns the round trip in milliseconds; a very
        /// fast reply can give 0. Any non-success status or a PingException gives -1, and the Ping
        /// object is disposed in the finally block.
        /// </summary>
        public static long Ping(string nameOrAddress)
        {
            System.Net.NetworkInformation.Ping pinger = null;
            long rtt = -1;

            try
            {
                pinger = new System.Net.NetworkInformation.Ping();
                PingReply reply = pinger.Send(nameOrAddress, 1000);
                if (reply.Status == IPStatus.Success)
                {
                    rtt = reply.RoundtripTime;
                }
            }
            catch (PingException)
            {
            }
            finally
            {
                if (pinger != null)
                {
                    pinger.Dispose();
                }
            }

            return rtt;
        }
    }
     
}
