namespace TalroLix.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool show_changelog {
            get {
                return ((bool)(this["show_changelog"]));
            }
            set {
                this["show_changelog"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public ulong runCounter {
            get {
                return ((ulong)(this["runCounter"]));
            }
            set {
                this["runCounter"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string window_position {
            get {
                return ((string)(this["window_position"]));
            }
            set {
                this["window_position"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int connection_type {
            get {
                return ((int)(this["connection_type"]));
            }
            set {
                this["connection_type"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string connection_addr {
            get {
                return ((string)(this["connection_addr"]));
            }
            set {
                this["connection_addr"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool autoConnect {
            get {
                return ((bool)(this["autoConnect"]));
            }
            set {
                this["autoConnect"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool telemetryonly {
            get {
                return ((bool)(this["telemetryonly"]));
            }
            set {
                this["telemetryonly"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool usetcp {
            get {
                return ((bool)(this["usetcp"]));
            }
            set {
                this["usetcp"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public byte localConnectionType {
            get {
                return ((byte)(this["localConnectionType"]));
            }
            set {
                this["localConnectionType"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool localConnectionDebug {
            get {
                return ((bool)(this["localConnectionDebug"]));
            }
            set {
                this["localConnectionDebug"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool doNotShowOSD {
            get {
                return ((bool)(this["doNotShowOSD"]));
            }
            set {
                this["doNotShowOSD"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool disable_video_decoding {
            get {
                return ((bool)(this["disable_video_decoding"]));
            }
            set {
                this["disable_video_decoding"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool disable_video2_decoding {
            get {
                return ((bool)(this["disable_video2_decoding"]));
            }
            set {
                this["disable_video2_decoding"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool force_aspect_ratio {
            get {
                return ((bool)(this["force_aspect_ratio"]));
            }
            set {
                this["force_aspect_ratio"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int flip_method {
            get {
                return ((int)(this["flip_method"]));
            }
            set {
                this["flip_method"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool auto_flip_upsidedown {
            get {
                return ((bool)(this["auto_flip_upsidedown"]));
            }
            set {
                this["auto_flip_upsidedown"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool video_sync {
            get {
                return ((bool)(this["video_sync"]));
            }
            set {
                this["video_sync"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool mute_audio {
            get {
                return ((bool)(this["mute_audio"]));
            }
            set {
                this["mute_audio"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string h264hardwareVideoDecoderName {
            get {
                return ((string)(this["h264hardwareVideoDecoderName"]));
            }
            set {
                this["h264hardwareVideoDecoderName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string h265hardwareVideoDecoderName {
            get {
                return ((string)(this["h265hardwareVideoDecoderName"]));
            }
            set {
                this["h265hardwareVideoDecoderName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int h264videoDecoderType {
            get {
                return ((int)(this["h264videoDecoderType"]));
            }
            set {
                this["h264videoDecoderType"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int h265videoDecoderType {
            get {
                return ((int)(this["h265videoDecoderType"]));
            }
            set {
                this["h265videoDecoderType"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string local_rec_dir {
            get {
                return ((string)(this["local_rec_dir"]));
            }
            set {
                this["local_rec_dir"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool restore_position {
            get {
                return ((bool)(this["restore_position"]));
            }
            set {
                this["restore_position"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool dontcheckupdates {
            get {
                return ((bool)(this["dontcheckupdates"]));
            }
            set {
                this["dontcheckupdates"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool show_restream_window_option {
            get {
                return ((bool)(this["show_restream_window_option"]));
            }
            set {
                this["show_restream_window_option"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string videostubfile1 {
            get {
                return ((string)(this["videostubfile1"]));
            }
            set {
                this["videostubfile1"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string videostubfile2 {
            get {
                return ((string)(this["videostubfile2"]));
            }
            set {
                this["videostubfile2"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool rtmpEnabled {
            get {
                return ((bool)(this["rtmpEnabled"]));
            }
            set {
                this["rtmpEnabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool rtmpMicEnabled {
            get {
                return ((bool)(this["rtmpMicEnabled"]));
            }
            set {
                this["rtmpMicEnabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool rtmpTranscodeEnabled {
            get {
                return ((bool)(this["rtmpTranscodeEnabled"]));
            }
            set {
                this["rtmpTranscodeEnabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string rtmpUrl {
            get {
                return ((string)(this["rtmpUrl"]));
            }
            set {
                this["rtmpUrl"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string rtmpTranscodeBitrateString {
            get {
                return ((string)(this["rtmpTranscodeBitrateString"]));
            }
            set {
                this["rtmpTranscodeBitrateString"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string rtmpTranscodeProfile {
            get {
                return ((string)(this["rtmpTranscodeProfile"]));
            }
            set {
                this["rtmpTranscodeProfile"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string rtmpTranscodeSpeedPreset {
            get {
                return ((string)(this["rtmpTranscodeSpeedPreset"]));
            }
            set {
                this["rtmpTranscodeSpeedPreset"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool rtmpShowdebug {
            get {
                return ((bool)(this["rtmpShowdebug"]));
            }
            set {
                this["rtmpShowdebug"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool rawh264enabled {
            get {
                return ((bool)(this["rawh264enabled"]));
            }
            set {
                this["rawh264enabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string rawh264clientslist {
            get {
                return ((string)(this["rawh264clientslist"]));
            }
            set {
                this["rawh264clientslist"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool mpegtsudpenabled {
            get {
                return ((bool)(this["mpegtsudpenabled"]));
            }
            set {
                this["mpegtsudpenabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string mpegtsudpclientslist {
            get {
                return ((string)(this["mpegtsudpclientslist"]));
            }
            set {
                this["mpegtsudpclientslist"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool rtpenabled {
            get {
                return ((bool)(this["rtpenabled"]));
            }
            set {
                this["rtpenabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string rtpclientslist {
            get {
                return ((string)(this["rtpclientslist"]));
            }
            set {
                this["rtpclientslist"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool mediamtx_enabled {
            get {
                return ((bool)(this["mediamtx_enabled"]));
            }
            set {
                this["mediamtx_enabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool mediamtx_debug_enabled {
            get {
                return ((bool)(this["mediamtx_debug_enabled"]));
            }
            set {
                this["mediamtx_debug_enabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool vcam_enabled {
            get {
                return ((bool)(this["vcam_enabled"]));
            }
            set {
                this["vcam_enabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int vcam_framerate {
            get {
                return ((int)(this["vcam_framerate"]));
            }
            set {
                this["vcam_framerate"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string vcam_resolution {
            get {
                return ((string)(this["vcam_resolution"]));
            }
            set {
                this["vcam_resolution"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool vcam_fixcolor {
            get {
                return ((bool)(this["vcam_fixcolor"]));
            }
            set {
                this["vcam_fixcolor"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ndi_enabled {
            get {
                return ((bool)(this["ndi_enabled"]));
            }
            set {
                this["ndi_enabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ndi_debug_enabled {
            get {
                return ((bool)(this["ndi_debug_enabled"]));
            }
            set {
                this["ndi_debug_enabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("CosmoViewer NDI stream")]
        public string ndi_stream_name {
            get {
                return ((string)(this["ndi_stream_name"]));
            }
            set {
                this["ndi_stream_name"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ndi_hx_enabled {
            get {
                return ((bool)(this["ndi_hx_enabled"]));
            }
            set {
                this["ndi_hx_enabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ndi_hx_debug_enabled {
            get {
                return ((bool)(this["ndi_hx_debug_enabled"]));
            }
            set {
                this["ndi_hx_debug_enabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("TalroLix NDI|HX stream")]
        public string ndi_hx_stream_name {
            get {
                return ((string)(this["ndi_hx_stream_name"]));
            }
            set {
                this["ndi_hx_stream_name"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool joystick_enabled {
            get {
                return ((bool)(this["joystick_enabled"]));
            }
            set {
                this["joystick_enabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string joystick_guid {
            get {
                return ((string)(this["joystick_guid"]));
            }
            set {
                this["joystick_guid"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool joystickDonSendDirect {
            get {
                return ((bool)(this["joystickDonSendDirect"]));
            }
            set {
                this["joystickDonSendDirect"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string joystick_actions {
            get {
                return ((string)(this["joystick_actions"]));
            }
            set {
                this["joystick_actions"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string joystick_limits {
            get {
                return ((string)(this["joystick_limits"]));
            }
            set {
                this["joystick_limits"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string joystick_deadzones {
            get {
                return ((string)(this["joystick_deadzones"]));
            }
            set {
                this["joystick_deadzones"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string joystick_centers {
            get {
                return ((string)(this["joystick_centers"]));
            }
            set {
                this["joystick_centers"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string joystick_inverses {
            get {
                return ((string)(this["joystick_inverses"]));
            }
            set {
                this["joystick_inverses"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string joystick_triggers {
            get {
                return ((string)(this["joystick_triggers"]));
            }
            set {
                this["joystick_triggers"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool tracking_show_debug {
            get {
                return ((bool)(this["tracking_show_debug"]));
            }
            set {
                this["tracking_show_debug"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool tracking_frame_skip {
            get {
                return ((bool)(this["tracking_frame_skip"]));
            }
            set {
                this["tracking_frame_skip"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int tracking_deadzone {
            get {
                return ((int)(this["tracking_deadzone"]));
            }
            set {
                this["tracking_deadzone"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int tracking_speed {
            get {
                return ((int)(this["tracking_speed"]));
            }
            set {
                this["tracking_speed"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool tracking_inverse_pan {
            get {
                return ((bool)(this["tracking_inverse_pan"]));
            }
            set {
                this["tracking_inverse_pan"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool tracking_inverse_tilt {
            get {
                return ((bool)(this["tracking_inverse_tilt"]));
            }
            set {
                this["tracking_inverse_tilt"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public double wiral_window_top {
            get {
                return ((double)(this["wiral_window_top"]));
            }
            set {
                this["wiral_window_top"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public double wiral_window_left {
            get {
                return ((double)(this["wiral_window_left"]));
            }
            set {
                this["wiral_window_left"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public double bt_gimbal_window_top {
            get {
                return ((double)(this["bt_gimbal_window_top"]));
            }
            set {
                this["bt_gimbal_window_top"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public double bt_gimbal_window_left {
            get {
                return ((double)(this["bt_gimbal_window_left"]));
            }
            set {
                this["bt_gimbal_window_left"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public double extfocus_window_top {
            get {
                return ((double)(this["extfocus_window_top"]));
            }
            set {
                this["extfocus_window_top"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public double extfocus_window_left {
            get {
                return ((double)(this["extfocus_window_left"]));
            }
            set {
                this["extfocus_window_left"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool voiceAlertsEnabled {
            get {
                return ((bool)(this["voiceAlertsEnabled"]));
            }
            set {
                this["voiceAlertsEnabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public uint voiceAlerts {
            get {
                return ((uint)(this["voiceAlerts"]));
            }
            set {
                this["voiceAlerts"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("300")]
        public long voiceAlertsMaxPing {
            get {
                return ((long)(this["voiceAlertsMaxPing"]));
            }
            set {
                this["voiceAlertsMaxPing"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool lense_correction_enabled {
            get {
                return ((bool)(this["lense_correction_enabled"]));
            }
            set {
                this["lense_correction_enabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1.3")]
        public double lense_correction_value {
            get {
                return ((double)(this["lense_correction_value"]));
            }
            set {
                this["lense_correction_value"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double image_brightness {
            get {
                return ((double)(this["image_brightness"]));
            }
            set {
                this["image_brightness"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double image_contrast {
            get {
                return ((double)(this["image_contrast"]));
            }
            set {
                this["image_contrast"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double image_saturation {
            get {
                return ((double)(this["image_saturation"]));
            }
            set {
                this["image_saturation"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int camera2_left {
            get {
                return ((int)(this["camera2_left"]));
            }
            set {
                this["camera2_left"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int camera2_top {
            get {
                return ((int)(this["camera2_top"]));
            }
            set {
                this["camera2_top"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool mic_enabled {
            get {
                return ((bool)(this["mic_enabled"]));
            }
            set {
                this["mic_enabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool show_telemetry {
            get {
                return ((bool)(this["show_telemetry"]));
            }
            set {
                this["show_telemetry"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool show_alerts {
            get {
                return ((bool)(this["show_alerts"]));
            }
            set {
                this["show_alerts"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string custom_joystick_port {
            get {
                return ((string)(this["custom_joystick_port"]));
            }
            set {
                this["custom_joystick_port"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool custom_joystick_enabled {
            get {
                return ((bool)(this["custom_joystick_enabled"]));
            }
            set {
                this["custom_joystick_enabled"] = value;
            }
        }
    }
}
