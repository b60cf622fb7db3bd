/*
 * Holds the application's shared settings and live viewer state as static fields, and moves the
 * persisted part between those fields and Properties.Settings.Default. LoadConfig must run before
 * the stored values are read: it fills these fields and several other static classes (restreaming,
 * joystick, tracking, voice alerts, microphone), bumps the run counter and saves it at once.
 * SaveConfig writes the full option set back. SaveShortConfig writes only the layout and view
 * toggles, so some values are stored by one save method and not the other. Fields that neither
 * method touches, such as the current pan, tilt and zoom values, reset on every start.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Timers;
using System.Windows;
using static TalroLix.Types;

namespace TalroLix
{
    static class Status
    {
        public const String appName = "TalroLix";

        /// <summary>
        /// Compile-time constants, so changing the update location or file name needs a rebuild.
        /// </summary>
        public const String UPDATE_URL = "https://melbevik.com/updates/cosmoviewer-ng-win-x64/";
        public const String UPDATE_FILENAME = "info.json";
        public static Version version = new Version(1, 25, 2);

        /// <summary>
        /// A NumberFormatInfo built with its parameterless constructor is culture-independent, with
        /// "." as the decimal separator, unlike the thread's current culture.
        /// </summary>
        public static NumberFormatInfo nfi = new NumberFormatInfo();

        /// <summary>
        /// Computed once when the class is first used, from the user's temp path; nothing in this
        /// class creates the folder.
        /// </summary>
        public static String tempPath = Path.Combine(Path.GetTempPath(), "TalroLix");

        /// <summary>
        /// Both start empty and are neither loaded nor saved here, so they only last for the
        /// current run.
        /// </summary>
        public static String prevSettingsItem = "";
        public static String prevBoxSettingsItem = "";

        public static bool dontcheckupdates = false;
        /// <summary>
        /// Set to the stored count plus one by LoadConfig and written back straight away, so every
        /// load counts as a run even if SaveConfig is never called.
        /// </summary>
        public static ulong runCounter = 0;

        public static bool show_restream_window_option = false;

        /// <summary>
        /// Has no initializer, so it stays null until something assigns it; check for null before
        /// use.
        /// </summary>
        public static Overlay overlay;

        public static bool disable_video_decoding = false;
        public static bool disable_video2_decoding = false;
        public static bool force_aspect_ratio = false;

        public static int flip_method = 0;
        public static bool video_sync = false;
        public static bool mute_audio = false;

        public static bool auto_flip_upsidedown = false;

        /// <summary>
        /// Both lists start empty and are not filled or persisted by this class. Only the chosen
        /// decoder names and types below are stored.
        /// </summary>
        public static List<VideoDecoderInfo> h264hardwareVideoDecodersList = new List<VideoDecoderInfo>();
        public static List<VideoDecoderInfo> h265hardwareVideoDecodersList = new List<VideoDecoderInfo>();

        public static string h264hardwareVideoDecoderName = "";
        public static string h265hardwareVideoDecoderName = "";

        /// <summary>
        /// Auto is only the value before LoadConfig runs. After loading, these hold whatever
        /// integer was stored, cast to the enum.
        /// </summary>
        public static MediaHelper.DecoderType h264videoDecoderType = MediaHelper.DecoderType.Auto;
        public static MediaHelper.DecoderType h265videoDecoderType = MediaHelper.DecoderType.Auto;

        public static string local_rec_dir = "";
        public static bool rec_enabled = false;

        /// <summary>
        /// Not loaded or saved here, so it starts false on every run.
        /// </summary>
        public static bool gimbalLisenceOk = false;

        /// <summary>
        /// Holds "left,top,width,height" as one string, e.g. "100,50,1280,720". LoadConfig parses
        /// it into the four doubles below, but SaveShortConfig stores this string, not the doubles.
        /// Code that moves the main window must update this string for the change to persist.
        /// </summary>
        public static String window_position;

        /// <summary>
        /// A value of -1 means there is no usable saved geometry. It stays -1 until LoadConfig
        /// parses window_position successfully, and is reset to -1 if parsing fails.
        /// </summary>
        public static double window_top = -1, window_left = -1, window_width = -1, window_height = -1;

        /// <summary>
        /// Stored by both SaveConfig and SaveShortConfig. Each pair starts at -1 until LoadConfig
        /// copies the stored values.
        /// </summary>
        public static double wiral_window_top = -1, wiral_window_left = -1;
        public static double bt_gimbal_window_top = -1, bt_gimbal_window_left = -1;
        public static double extfocus_window_top = -1, extfocus_window_left = -1;

        public static bool instructions_shown = false;

        /// <summary>
        /// Loaded by LoadConfig but written back only by SaveShortConfig.
        /// </summary>
        public static bool showChangelog;

        /// <summary>
        /// The connection options through doNotShowOSD are copied from settings by LoadConfig and
        /// written back only by SaveConfig.
        /// </summary>
        public static int ConnectionType;
        public static String ConnectionAddr;
        public static bool AutoConnectFirst;
        public static bool telemetryonly = false;
        public static bool usetcp = false;
        public static LocalServerType localConnectionType;
        public static bool localConnectionDebug = false;

        public static bool doNotShowOSD = false;

        /// <summary>
        /// Stored by SaveShortConfig, not SaveConfig.
        /// </summary>
        public static int camera2_left = 0, camera2_top = 0;

        /// <summary>
        /// Not persisted, so it is 0 after every start until updated.
        /// </summary>
        public static double cameraTelemetryTimestamp = 0;

        /// <summary>
        /// These defaults only apply before LoadConfig, which overwrites both with the stored
        /// values.
        /// </summary>
        public static bool lense_correction_enabled = true;
        public static double lense_correction_value = 1.3;

        /// <summary>
        /// Neither flag is persisted. Both start false.
        /// </summary>
        public static bool camera_active = false, camera_active_prev = false;

        public static bool show_telemetry = false;
        public static bool show_alerts = false;

        public static bool restore_position_option = false;

        /// <summary>
        /// The current_* values from here down are runtime values that always start at 0 and are
        /// never stored by this class.
        /// </summary>
        public static double current_pan = 0.0;
        public static double current_tilt = 0.0;
        public static double current_dutch = 0.0;

        public static double current_pan_abs = 0.0;
        public static double current_tilt_abs = 0.0;
        public static double current_dutch_abs = 0.0;
        public static double current_zoom = 0.0;
        public static double current_ev = 0.0;
        public static double current_afx = 0.0;
        public static double current_afy = 0.0;
        public static double current_mf = 0.0;

        /// <summary>
        /// Saved by SaveConfig only.
        /// </summary>
        public static double image_brightness = 0.0;
        public static double image_contrast = 0.0;
        public static double image_saturation = 0.0;

        /// <summary>
        /// No initializer, so both are null until LoadConfig copies the stored paths.
        /// </summary>
        public static String videostubfile1;
        public static String videostubfile2;

        /// <summary>
        /// Not persisted, so it is false on every start.
        /// </summary>
        public static bool dontHideTopPanel = false;

        /// <summary>
        /// Reads every stored setting into this class and into the other static holders. It also
        /// substitutes defaults for an empty recording directory and a non-positive ping limit,
        /// then saves the incremented run counter. No value is range-checked beyond those two, and
        /// only the window-geometry parse and the final save are guarded against exceptions.
        /// </summary>
        public static void LoadConfig()
        {
            TalroLix.Log.Show("Loading config file");

            showChangelog = Properties.Settings.Default.show_changelog;
            // The increment is unchecked by default, so a stored ulong.MaxValue would wrap to 0.
            runCounter = Properties.Settings.Default.runCounter + 1;
            window_position = Properties.Settings.Default.window_position;
            try
            {
                String[] words = window_position.Split(',');
                window_left = Convert.ToDouble(words[0]);
                window_top = Convert.ToDouble(words[1]);
                window_width = Convert.ToDouble(words[2]);
                window_height = Convert.ToDouble(words[3]);
            }
            catch
            {
                // Resetting all four values keeps the geometry all-or-nothing, so callers only
                // need to test for -1.
                window_left = -1;
                window_top = -1;
                window_width = -1;
                window_height = -1;
            }

            ConnectionType = Properties.Settings.Default.connection_type;
            ConnectionAddr = Properties.Settings.Default.connection_addr;
            AutoConnectFirst = Properties.Settings.Default.autoConnect;
            telemetryonly = Properties.Settings.Default.telemetryonly;
            usetcp = Properties.Settings.Default.usetcp;
            // The stored number is cast with no range check. An unknown value stays an unnamed
            // enum value, and SaveConfig casts it back to byte unchanged.
            localConnectionType = (LocalServerType)Properties.Settings.Default.localConnectionType;
            localConnectionDebug = Properties.Settings.Default.localConnectionDebug;
            doNotShowOSD = Properties.Settings.Default.doNotShowOSD;

            disable_video_decoding = Properties.Settings.Default.disable_video_decoding;
            disable_video2_decoding = Properties.Settings.Default.disable_video2_decoding;

            force_aspect_ratio = Properties.Settings.Default.force_aspect_ratio;
            
            flip_method = Properties.Settings.Default.flip_method;
            auto_flip_upsidedown = Properties.Settings.Default.auto_flip_upsidedown;

            video_sync = Properties.Settings.Default.video_sync;
            mute_audio = Properties.Settings.Default.mute_audio;

            h264hardwareVideoDecoderName = Properties.Settings.Default.h264hardwareVideoDecoderName;
            h265hardwareVideoDecoderName = Properties.Settings.Default.h265hardwareVideoDecoderName;

            // Same as above: the stored int becomes the enum directly, and SaveConfig casts it
            // back to int.
            h264videoDecoderType = (MediaHelper.DecoderType)Properties.Settings.Default.h264videoDecoderType;
            h265videoDecoderType = (MediaHelper.DecoderType)Properties.Settings.Default.h265videoDecoderType;


            local_rec_dir = Properties.Settings.Default.local_rec_dir;
            // A null or empty stored directory is replaced with the default under the user's
            // Videos folder. The default reaches settings only when SaveConfig next runs.
            if (String.IsNullOrEmpty(local_rec_dir))
            {
                local_rec_dir = MakeDefaultLocalRecordingDirectory();
            }

            restore_position_option = Properties.Settings.Default.restore_position;
            dontcheckupdates = Properties.Settings.Default.dontcheckupdates;
            show_restream_window_option = Properties.Settings.Default.show_restream_window_option;

            videostubfile1 = Properties.Settings.Default.videostubfile1;
            videostubfile2 = Properties.Settings.Default.videostubfile2;

            Restreaming.RTMP.Enabled = Properties.Settings.Default.rtmpEnabled;
            Restreaming.RTMP.MicEnabled = Properties.Settings.Default.rtmpMicEnabled;
            Restreaming.RTMP.Transcode = Properties.Settings.Default.rtmpTranscodeEnabled;
            Restreaming.RTMP.Url = Properties.Settings.Default.rtmpUrl;
            Restreaming.RTMP.BitrateString = Properties.Settings.Default.rtmpTranscodeBitrateString;
            Restreaming.RTMP.Profile = Properties.Settings.Default.rtmpTranscodeProfile;
            Restreaming.RTMP.SpeedPreset = Properties.Settings.Default.rtmpTranscodeSpeedPreset;
            Restreaming.RTMP.ShowDebug = Properties.Settings.Default.rtmpShowdebug;

            Restreaming.RawH264.Enabled = Properties.Settings.Default.rawh264enabled;
            Restreaming.RawH264.ClientsListString = Properties.Settings.Default.rawh264clientslist;
            // The raw string alone is not enough. ParseClientsList must run after the string is
            // set so the parsed client list matches it. The MPEG-TS/UDP and RTP client strings
            // below are only assigned, not parsed, here.
            Restreaming.RawH264.ParseClientsList(Restreaming.RawH264.ClientsListString);

            Restreaming.MPEG_TS_UDP.Enabled = Properties.Settings.Default.mpegtsudpenabled;
            Restreaming.MPEG_TS_UDP.ClientsListString = Properties.Settings.Default.mpegtsudpclientslist;

            Restreaming.RTP.Enabled = Properties.Settings.Default.rtpenabled;
            Restreaming.RTP.ClientsListString = Properties.Settings.Default.rtpclientslist;

            Restreaming.MediaMTX.Enabled = Properties.Settings.Default.mediamtx_enabled;
            Restreaming.MediaMTX.DebugEnabled = Properties.Settings.Default.mediamtx_debug_enabled;

            Restreaming.VirtualCamHelper.Enabled = Properties.Settings.Default.vcam_enabled;
            Restreaming.VirtualCamHelper.Framerate = Properties.Settings.Default.vcam_framerate;
            Restreaming.VirtualCamHelper.Resolution = Properties.Settings.Default.vcam_resolution;
            Restreaming.VirtualCamHelper.FixColor = Properties.Settings.Default.vcam_fixcolor;

            Restreaming.NDI.Enabled = Properties.Settings.Default.ndi_enabled;
            Restreaming.NDI.ShowDebug = Properties.Settings.Default.ndi_debug_enabled;
            Restreaming.NDI.StreamName = Properties.Settings.Default.ndi_stream_name;

            Restreaming.NDIHX.Enabled = Properties.Settings.Default.ndi_hx_enabled;
            Restreaming.NDIHX.ShowDebug = Properties.Settings.Default.ndi_hx_debug_enabled;
            Restreaming.NDIHX.StreamName = Properties.Settings.Default.ndi_hx_stream_name;

            Joystick.Enabled = Properties.Settings.Default.joystick_enabled;
            Joystick.SelectedGuid = Properties.Settings.Default.joystick_guid;
            Joystick.donSendDirect = Properties.Settings.Default.joystickDonSendDirect;

            Joystick.joystick_actions = Properties.Settings.Default.joystick_actions;
            Joystick.joystick_limits = Properties.Settings.Default.joystick_limits;
            Joystick.joystick_deadzones = Properties.Settings.Default.joystick_deadzones;
            Joystick.joystick_centers = Properties.Settings.Default.joystick_centers;
            Joystick.joystick_inverses = Properties.Settings.Default.joystick_inverses;
            Joystick.joystick_triggers = Properties.Settings.Default.joystick_triggers;

            Tracking.configShowDebug = Properties.Settings.Default.tracking_show_debug;
            Tracking.configFrameSkip = Properties.Settings.Default.tracking_frame_skip;
            Tracking.configDeadZoneSize = Properties.Settings.Default.tracking_deadzone;
            Tracking.configSpeed = Properties.Settings.Default.tracking_speed;
            Tracking.inversePan = Properties.Settings.Default.tracking_inverse_pan;
            Tracking.inverseTilt = Properties.Settings.Default.tracking_inverse_tilt;

            wiral_window_top = Properties.Settings.Default.wiral_window_top;
            wiral_window_left = Properties.Settings.Default.wiral_window_left;
            bt_gimbal_window_top = Properties.Settings.Default.bt_gimbal_window_top;
            bt_gimbal_window_left = Properties.Settings.Default.bt_gimbal_window_left;
            extfocus_window_top = Properties.Settings.Default.extfocus_window_top;
            extfocus_window_left = Properties.Settings.Default.extfocus_window_left;

            VoiceAlerts.Enabled = Properties.Settings.Default.voiceAlertsEnabled;
            VoiceAlerts.Alerts = Properties.Settings.Default.voiceAlerts;
            VoiceAlerts.pingAlertMs = Properties.Settings.Default.voiceAlertsMaxPing;
            // A zero or negative stored limit falls back to 300 ms. For example, a stored 0
            // becomes 300, and SaveConfig later writes 300 back.
            if (VoiceAlerts.pingAlertMs <= 0)
                VoiceAlerts.pingAlertMs = 300;

            lense_correction_enabled = Properties.Settings.Default.lense_correction_enabled;
            lense_correction_value = Properties.Settings.Default.lense_correction_value;

            image_brightness = Properties.Settings.Default.image_brightness;
            image_contrast = Properties.Settings.Default.image_contrast;
            image_saturation = Properties.Settings.Default.image_saturation;

            camera2_left = Properties.Settings.Default.camera2_left;
            camera2_top = Properties.Settings.Default.camera2_top;

            Microphone.Enabled = Properties.Settings.Default.mic_enabled;

            show_telemetry = Properties.Settings.Default.show_telemetry;
            show_alerts = Properties.Settings.Default.show_alerts;

            JoystickCustom.ComPort = Properties.Settings.Default.custom_joystick_port;
            JoystickCustom.Enabled = Properties.Settings.Default.custom_joystick_enabled;

            // Only the run counter has changed in settings at this point. Save failures are
            // ignored, so loading never fails because of an unwritable settings file.
            Properties.Settings.Default.runCounter = runCounter;
            try
            {
                Properties.Settings.Default.Save();
            }
            catch
            {
            }

            TalroLix.Log.Show("Config file loaded");
        }

        /// <summary>
        /// Copies the full option set from these fields and the other static holders into settings,
        /// then saves. It returns false only when Save throws. In that case the Settings.Default
        /// values have already been overwritten in memory, so a later successful save by any method
        /// will persist them. The changelog flag, main window position, second-camera position,
        /// microphone and telemetry/alert toggles are not written here.
        /// </summary>
        public static bool SaveConfig()
        {
            Properties.Settings.Default.connection_type = ConnectionType;
            Properties.Settings.Default.connection_addr = ConnectionAddr;
            Properties.Settings.Default.autoConnect = AutoConnectFirst;
            Properties.Settings.Default.telemetryonly = telemetryonly;
            Properties.Settings.Default.usetcp = usetcp;
            // Stored as a byte, matching the byte read cast in LoadConfig.
            Properties.Settings.Default.localConnectionType = (byte)localConnectionType;
            Properties.Settings.Default.localConnectionDebug = localConnectionDebug;
            Properties.Settings.Default.doNotShowOSD = doNotShowOSD;

            Properties.Settings.Default.force_aspect_ratio = force_aspect_ratio;

            Properties.Settings.Default.disable_video_decoding = disable_video_decoding;
            Properties.Settings.Default.disable_video2_decoding = disable_video2_decoding;
            Properties.Settings.Default.flip_method = flip_method;
            Properties.Settings.Default.auto_flip_upsidedown = auto_flip_upsidedown;
            Properties.Settings.Default.video_sync = video_sync;
            Properties.Settings.Default.mute_audio = mute_audio;

            Properties.Settings.Default.h264hardwareVideoDecoderName = h264hardwareVideoDecoderName;
            Properties.Settings.Default.h265hardwareVideoDecoderName = h265hardwareVideoDecoderName;

            // Enums are stored as their integer values. LoadConfig casts them back the same way.
            Properties.Settings.Default.h264videoDecoderType = (int)h264videoDecoderType;
            Properties.Settings.Default.h265videoDecoderType = (int)h265videoDecoderType;

            // If LoadConfig substituted the default directory, this is where that default first
            // becomes the stored value.
            Properties.Settings.Default.local_rec_dir = local_rec_dir;

            Properties.Settings.Default.restore_position = restore_position_option;
            Properties.Settings.Default.dontcheckupdates = dontcheckupdates;
            Properties.Settings.Default.show_restream_window_option = show_restream_window_option;

            Properties.Settings.Default.videostubfile1 = videostubfile1;
            Properties.Settings.Default.videostubfile2 = videostubfile2;

            Properties.Settings.Default.rtmpEnabled = Restreaming.RTMP.Enabled;
            Properties.Settings.Default.rtmpMicEnabled = Restreaming.RTMP.MicEnabled;
            Properties.Settings.Default.rtmpTranscodeEnabled = Restreaming.RTMP.Transcode;
            Properties.Settings.Default.rtmpUrl = Restreaming.RTMP.Url;
            Properties.Settings.Default.rtmpTranscodeBitrateString = Restreaming.RTMP.BitrateString;
            Properties.Settings.Default.rtmpTranscodeProfile = Restreaming.RTMP.Profile;
            Properties.Settings.Default.rtmpTranscodeSpeedPreset = Restreaming.RTMP.SpeedPreset;
            Properties.Settings.Default.rtmpShowdebug = Restreaming.RTMP.ShowDebug;

            Properties.Settings.Default.rawh264enabled = Restreaming.RawH264.Enabled;
            Properties.Settings.Default.rawh264clientslist = Restreaming.RawH264.ClientsListString;
            // Reparsing here, before Save, keeps the in-memory client list in line with the string
            // just stored. The reparse happens even if the save below then fails.
            Restreaming.RawH264.ParseClientsList(Restreaming.RawH264.ClientsListString);

            Properties.Settings.Default.mpegtsudpenabled = Restreaming.MPEG_TS_UDP.Enabled;
            Properties.Settings.Default.mpegtsudpclientslist = Restreaming.MPEG_TS_UDP.ClientsListString;

            Properties.Settings.Default.rtpenabled = Restreaming.RTP.Enabled;
            Properties.Settings.Default.rtpclientslist = Restreaming.RTP.ClientsListString;

            Properties.Settings.Default.mediamtx_enabled = Restreaming.MediaMTX.Enabled;
            Properties.Settings.Default.mediamtx_debug_enabled = Restreaming.MediaMTX.DebugEnabled;

            Properties.Settings.Default.vcam_enabled = Restreaming.VirtualCamHelper.Enabled;
            Properties.Settings.Default.vcam_framerate = Restreaming.VirtualCamHelper.Framerate;
            Properties.Settings.Default.vcam_resolution = Restreaming.VirtualCamHelper.Resolution;
            Properties.Settings.Default.vcam_fixcolor = Restreaming.VirtualCamHelper.FixColor;

            Properties.Settings.Default.ndi_enabled = Restreaming.NDI.Enabled;
            Properties.Settings.Default.ndi_debug_enabled = Restreaming.NDI.ShowDebug;
            Properties.Settings.Default.ndi_stream_name = Restreaming.NDI.StreamName;

            Properties.Settings.Default.ndi_hx_enabled = Restreaming.NDIHX.Enabled;
            Properties.Settings.Default.ndi_hx_debug_enabled = Restreaming.NDIHX.ShowDebug;
            Properties.Settings.Default.ndi_hx_stream_name = Restreaming.NDIHX.StreamName;
            
            Properties.Settings.Default.joystick_enabled = Joystick.Enabled;
            Properties.Settings.Default.joystick_guid = Joystick.SelectedGuid;
            Properties.Settings.Default.joystickDonSendDirect = Joystick.donSendDirect;

            Properties.Settings.Default.joystick_actions = Joystick.joystick_actions;
            Properties.Settings.Default.joystick_limits = Joystick.joystick_limits;
            Properties.Settings.Default.joystick_deadzones = Joystick.joystick_deadzones;
            Properties.Settings.Default.joystick_centers = Joystick.joystick_centers;
            Properties.Settings.Default.joystick_inverses = Joystick.joystick_inverses;
            Properties.Settings.Default.joystick_triggers = Joystick.joystick_triggers;

            Properties.Settings.Default.tracking_show_debug = Tracking.configShowDebug;
            Properties.Settings.Default.tracking_frame_skip = Tracking.configFrameSkip;
            Properties.Settings.Default.tracking_deadzone = Tracking.configDeadZoneSize;
            Properties.Settings.Default.tracking_speed = Tracking.configSpeed;
            Properties.Settings.Default.tracking_inverse_pan = Tracking.inversePan;
            Properties.Settings.Default.tracking_inverse_tilt = Tracking.inverseTilt;

            // Also written by SaveShortConfig. Whichever method saves last stores the current
            // positions.
            Properties.Settings.Default.wiral_window_top = wiral_window_top;
            Properties.Settings.Default.wiral_window_left = wiral_window_left;
            Properties.Settings.Default.bt_gimbal_window_top = bt_gimbal_window_top;
            Properties.Settings.Default.bt_gimbal_window_left = bt_gimbal_window_left;
            Properties.Settings.Default.extfocus_window_top = extfocus_window_top;
            Properties.Settings.Default.extfocus_window_left = extfocus_window_left;

            Properties.Settings.Default.voiceAlertsEnabled = VoiceAlerts.Enabled;
            Properties.Settings.Default.voiceAlerts = VoiceAlerts.Alerts;
            // Stores the value after LoadConfig's fallback, so a non-positive limit is persisted
            // as 300 once this runs.
            Properties.Settings.Default.voiceAlertsMaxPing = VoiceAlerts.pingAlertMs;

            Properties.Settings.Default.lense_correction_enabled = lense_correction_enabled;
            Properties.Settings.Default.lense_correction_value = lense_correction_value;

            Properties.Settings.Default.image_brightness = image_brightness;
            Properties.Settings.Default.image_contrast = image_contrast;
            Properties.Settings.Default.image_saturation = image_saturation;

            Properties.Settings.Default.custom_joystick_port = JoystickCustom.ComPort;
            Properties.Settings.Default.custom_joystick_enabled = JoystickCustom.Enabled;

            // Save writes every value currently set on Settings.Default, not only the ones
            // assigned above.
            try
            {
                Properties.Settings.Default.Save();
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Saves the layout and view toggles: the changelog flag, the window position string,
        /// sub-window and second-camera positions, microphone, and the telemetry/alert display.
        /// Because it calls the same Save, it also persists any other Settings.Default values
        /// assigned since the last save. Errors are ignored and nothing is returned, so callers
        /// cannot tell whether the write succeeded.
        /// </summary>
        public static void SaveShortConfig()
        {
            Properties.Settings.Default.show_changelog = showChangelog;
            Properties.Settings.Default.window_position = window_position;

            Properties.Settings.Default.wiral_window_top = wiral_window_top;
            Properties.Settings.Default.wiral_window_left = wiral_window_left;
            Properties.Settings.Default.bt_gimbal_window_top = bt_gimbal_window_top;
            Properties.Settings.Default.bt_gimbal_window_left = bt_gimbal_window_left;
            Properties.Settings.Default.extfocus_window_top = extfocus_window_top;
            Properties.Settings.Default.extfocus_window_left = extfocus_window_left;

            Properties.Settings.Default.camera2_left = camera2_left;
            Properties.Settings.Default.camera2_top = camera2_top;

            Properties.Settings.Default.mic_enabled = Microphone.Enabled;

            Properties.Settings.Default.show_telemetry = show_telemetry;
            Properties.Settings.Default.show_alerts = show_alerts;

            try
            {
                Properties.Settings.Default.Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the default recording path under the user's Videos folder and tries to create it.
        /// The path is returned whether or not creation succeeded, so code that writes recordings
        /// there must still handle a missing or unwritable folder.
        /// </summary>
        public static String MakeDefaultLocalRecordingDirectory()
        {
            String vidDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "CosmoViewer");
            // CreateDirectory succeeds when the folder already exists, so this check only skips an
            // unneeded call. A creation failure such as denied access is ignored.
            if (!Directory.Exists(vidDir))
            {
                try
                {
                    Directory.CreateDirectory(vidDir);
                }
                catch
                {
                }
            }

            return vidDir;
        }    

    }  
}
