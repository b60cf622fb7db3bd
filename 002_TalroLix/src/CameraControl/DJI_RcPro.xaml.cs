/*
 * Drives a camera-and-drone control panel inside the player window. It turns text and binary
 * telemetry into control states, and turns clicks, combo and slider changes, mouse drags and keys
 * into command strings or binary commands sent through NetworkHelper. Parse updates labels and
 * combos while UI_locked is set, so their change handlers do not echo commands back. Parse also
 * stores rec_state and camera_mode, which ParseBinary, the blink timer and the key handler read
 * later. Mouse drags outside the right control block set pan and tilt speeds from the offset to a
 * press origin, and a half-second timer blinks the recording dot until Close disposes it.
 */
using SharpDX.XInput;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TalroLix.CameraControl {
    public partial class DJI_RcPro : UserControl, CameraControlInterface {

        /// <summary>
        /// Fires every 500 ms from construction until Close. Its Elapsed handler runs off the UI
        /// thread, so Rectimer_Elapsed marshals its work to the dispatcher.
        /// </summary>
        private System.Timers.Timer rectimer;

        /// <summary>
        /// Number format with '.' as decimal separator, so focus coordinates go out as "0.500000"
        /// whatever the machine's culture.
        /// </summary>
        System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();

        /// <summary>
        /// Modes for the mouse handlers. onMouseDownUniversal acts on RELATIVE and SET_FOCUS, and
        /// onMouseMoveUniversal acts only on RELATIVE; with any other value they do nothing.
        /// </summary>
        public enum MoveType {
            NONE,
            ABSOLUTE,
            RELATIVE,
            POINTTOCENTER,
            SET_EXPOSURE,       // Выставить ручную выдержку и Iso по клику
            SET_FOCUS,          // Азтофокус
            SET_TRACKING_AREA   // Новая область трекинга
        }

        /// <summary>
        /// Read from byte index 1 of a binary telemetry packet; only BINARY_TELEMETRY1, value 0, is
        /// handled.
        /// </summary>
        public enum TelemetryTypes {
            BINARY_TELEMETRY1,
            BINARY_TELEMETRY2
        }

        /// <summary>
        /// Host window: receives cursor, video offset and background changes, and owns the settings
        /// window.
        /// </summary>
        public PlayerWindow player;
        /// <summary>
        /// The open settings window or null; every text telemetry pair is forwarded to it while it
        /// is open.
        /// </summary>
        private DJI_RcPro_SettingsWindow settingsWindow;

        /// <summary>
        /// While true, ActionComboSelectionChanged and ActionSlider_ValueChanged return at once, so
        /// values set from code or telemetry are not sent back as commands. It starts true, so
        /// nothing is sent before Loaded has filled the combos.
        /// </summary>
        private bool UI_locked = true;

        /// <summary>
        /// Drag origin in overlay coordinates, set on mouse-down. Zero means no origin, and the
        /// move handler only acts while both are non-zero.
        /// </summary>
        private double startX = 0;
        private double startY = 0;
        /// <summary>
        /// Last pan and tilt values sent by a mouse drag. A move that yields the same pair sends
        /// nothing, and mouse-up over the right block sends a stop only when either value is
        /// non-zero.
        /// </summary>
        private short prev_value1 = 0;
        private short prev_value2 = 0;

        /// <summary>
        /// Last "camera_mode" value from text telemetry; the REC_SHOT and PHOTO_VIDEO keys do
        /// nothing until it is "video" or "photo".
        /// </summary>
        private string camera_mode = "";
        /// <summary>
        /// recordActive and recordStatusShow are both set from rec_state whenever a
        /// BINARY_TELEMETRY1 packet arrives. recordActive is also read by the blink timer and by
        /// the REC_SHOT key.
        /// </summary>
        public bool recordActive;
        public bool recordStatusShow = false;
        public string settingsWindowLastTab = "";
        /// <summary>
        /// RELATIVE makes mouse drags steer pan and tilt. The focus button switches this to
        /// SET_FOCUS for exactly one click.
        /// </summary>
        private MoveType mouseMoveType = MoveType.RELATIVE;
        private MoveType prevMouseMoveType = MoveType.RELATIVE;

        /// <summary>
        /// Entries ending in a double-quote character are whole seconds, and that quote is escaped
        /// before the value goes into a JSON command. Loaded adds these as plain strings, so
        /// "shutter_set" telemetry can select them through SelectedValue.
        /// </summary>
        public string[] ShutterPhotoOptions = {
                "30\"", "25\"", "20\"", "15\"", "10\"",
                "9\"", "8\"", "7\"", "6\"", "5\"", "4\"", "3.2\"", "3\"", "2.5\"", "2\"", "1.6\"", "1.3\"", "1\"",
            "1/1.25", "1/1.67", "1/2", "1/2.5", "1/3", "1/4", "1/5", "1/6.25", "1/8",
            "1/10", "1/12.5", "1/15", "1/20", "1/25", "1/30", "1/40", "1/50", "1/60",
            "1/80", "1/100", "1/120", "1/160", "1/200", "1/240", "1/320", "1/400", "1/500",
            "1/640", "1/800", "1/1000", "1/1250", "1/1600", "1/2000", "1/2500", "1/3200", "1/4000", "1/5000", "1/6400", "1/8000"
        };

        /// <summary>
        /// Added to the video shutter combo in Loaded. Only one of the two shutter combos is
        /// visible at a time, chosen by camera_mode.
        /// </summary>
        public string[] ShutterVideoOptions = {
            "1/25", "1/30", "1/40", "1/50", "1/60", "1/80",
            "1/100", "1/120", "1/160", "1/200", "1/240", "1/320",
            "1/400", "1/500", "1/640", "1/800", "1/1000", "1/1250",
            "1/1600", "1/2000", "1/2500", "1/3200", "1/4000", "1/5000",
            "1/6400", "1/8000"};

        PanelControl sidePanel;
        /// <summary>
        /// Keyboard pan and tilt speeds as fractions. Each arrow-key event resends both, so one
        /// axis keeps its speed while the other changes.
        /// </summary>
        double pan_speed_keyboard = 0;
        double tilt_speed_keyboard = 0;

        /// <summary>
        /// Keyboard speeds for the four drone axes. Each letter-key event sends all four, so keys
        /// held together combine.
        /// </summary>
        double lr_speed_keyboard = 0;
        double ud_speed_keyboard = 0;
        double fb_speed_keyboard = 0;
        double yaw_speed_keyboard = 0;

        FormattedSlider Slider_locked = null;

        /// <summary>
        /// 1 when the last "rec_state" telemetry was "1", else 0. It only reaches the UI when
        /// ParseBinary next receives BINARY_TELEMETRY1.
        /// </summary>
        int rec_state = 0;

        public DJI_RcPro(PlayerWindow player) {
            this.player = player;

            InitializeComponent();

            rectimer = new System.Timers.Timer(500);
            rectimer.Elapsed += Rectimer_Elapsed;
            rectimer.Start();

            nfi.NumberDecimalSeparator = ".";

            sidePanel = new PanelControl(PanelControl.Type.Vertical, 180, 20, ControlBlockRight);
            sidePanel.donthide = true;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            UI_locked = true;

            // Filling the combos raises SelectionChanged; UI_locked keeps those events from
            // sending shutter commands.
            foreach (string o in ShutterPhotoOptions)
                actionComboShutterPhoto.Items.Add(o);

            foreach (string o in ShutterVideoOptions)
                actionComboShutterVideo.Items.Add(o);

            UI_locked = false;

            // The size-all cursor marks drag-to-steer mode. The focus pick swaps in a cross and
            // restores this cursor after its click.
            player.Cursor = Cursors.SizeAll;
            player.SetVideoOffset(0, 40, 0, 40 );
            player.SetBgColor(Brushes.Black);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e) {
            // Stops and disposes the blink timer when the control leaves the visual tree.
            Close();
        }

        /// <summary>
        /// Parses text telemetry made of ASCII, comma-separated "name=value" pairs, e.g.
        /// "camera_mode=video,iso=100". Only fields[0] and fields[1] are used, so "a=b=c" gives the
        /// value "b". Records without '=' are skipped, and unknown names are ignored here.
        /// </summary>
        public void Parse(byte[] data) {
            if (data == null) return;
            if (data.Length == 0) return;

            // The timestamp is refreshed for any non-empty packet, even one with no recognised
            // pair.
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            // Invoke is synchronous: the caller's thread waits until the UI has applied the whole
            // packet.
            Application.Current.Dispatcher.Invoke(() => {
                // Set for the whole packet, so combo and slider changes below do not trigger
                // commands back to the camera.
                UI_locked = true;

                string[] records = System.Text.Encoding.ASCII.GetString(data).Split(',');
                foreach (string record in records) {
                    if (string.IsNullOrEmpty(record)) continue;

                    string[] fields = record?.Split('=');
                    if (fields.Length < 2) continue;

                    string param = fields[0];
                    string value = fields[1];
                    // Every pair, known here or not, goes to an open settings window first.
                    if (settingsWindow != null) settingsWindow.Parse(param, value);

                    switch (param) {
                        case "camera_model":
                            value_camera_model.Text = value;
                            break;
                        case "camera_mode":
                            // Any value other than "video" or "photo" dims both mode icons and
                            // collapses both button groups and both shutter combos.
                            value_cameramode.Text = value;

                            camera_mode = value;
                            camera_mode_video.Opacity = value == "video" ? 1 : 0.3;
                            camera_mode_photo.Opacity = value == "photo" ? 1 : 0.3;

                            shot_buttons.Visibility = value == "photo" ? Visibility.Visible : Visibility.Collapsed;
                            rec_buttons.Visibility = value == "video" ? Visibility.Visible : Visibility.Collapsed;

                            actionComboShutterPhoto.Visibility = value == "photo" ? Visibility.Visible : Visibility.Collapsed;
                            actionComboShutterVideo.Visibility = value == "video" ? Visibility.Visible : Visibility.Collapsed;
                            break;
                        case "rec_state":
                            // Only "1" means recording; any other value counts as stopped.
                            rec_state = value == "1" ? 1 : 0;
                            break;
                        case "shutter":
                            // "shutter" updates only the label, while "shutter_set" below moves
                            // the combos.
                            value_shutter.Text = value;
                            break;
                        case "shutter_set":
                            // Both combos are set, though only the one matching camera_mode is
                            // visible.
                            actionComboShutterPhoto.SelectedValue = value;
                            actionComboShutterVideo.SelectedValue = value;
                            break;
                        case "aperture":
                        // "aperture" and "aperture_set" update both the label and the combo in the
                        // same way.
                        case "aperture_set":
                            value_aperture.Text = value;
                            Common.SetComboValue(actionComboAperture, value);
                            break;
                        case "iso":
                            value_iso.Text = value;
                            break;
                        case "iso_set":
                            // "iso_set" only moves the combo; the ISO label follows the separate
                            // "iso" value.
                            Common.SetComboValue(actionComboISO, value);
                            break;
                        case "ev":
                            value_ev.Text = value;
                            Common.SetComboValue(actionComboEV, value);
                            break;
                        case "image_mode":
                            value_vmode.Text = value;
                            Common.SetComboValue(actionComboVideomode, value);
                            break;
                        case "wb":
                            value_wbmode.Text = value;
                            Common.SetComboValue(actionComboWb, value);
                            break;
                        case "color_mode":
                            Common.SetComboValue(actionComboColor, value);
                            break;
                        case "wb_temp":
                            value_wb.Text = value + "K";
                            wbCustomValue.Text = value + "K";
                            try {
                                // A non-numeric or out-of-range value throws and is swallowed. The
                                // slider then stays where it was, while the labels still show the
                                // text. Setting the slider under UI_locked keeps
                                // ActionSlider_ValueChanged from sending the value back.
                                actionSliderCustomWB.Value = Convert.ToInt16(value);
                            } catch { }
                            break;
                        case "ctrl_rc_en":
                            // Values other than "1" and "0" collapse both indicators.
                            drone_control_rc_enabled.Visibility = value == "1" ? Visibility.Visible : Visibility.Collapsed;
                            drone_control_rc_disabled.Visibility = value == "0" ? Visibility.Visible : Visibility.Collapsed;
                            break;
                        case "ctrl_app_en":
                            // Unlike ctrl_rc_en, any value other than "1" shows the disabled
                            // state.
                            if(value == "1") {
                                drone_control_app_enabled.Visibility = Visibility.Visible;
                                drone_control_app_disabled.Visibility = Visibility.Collapsed;
                            } else {
                                drone_control_app_enabled.Visibility = Visibility.Collapsed;
                                drone_control_app_disabled.Visibility = Visibility.Visible;
                            }
                            break;
                    }
                }

                UI_locked = false;
            });
        }

        /// <summary>
        /// Handles binary telemetry. Callers must pass at least two bytes, because data[1] is read
        /// without a length check. Only the recording indicator is updated, using the rec_state
        /// stored by the last text packet.
        /// </summary>
        public void ParseBinary(byte[] data) {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            // Byte 1 selects the packet type. A value of 0 maps to BINARY_TELEMETRY1; any other
            // type only refreshes the timestamp.
            TelemetryTypes telemetryType = (TelemetryTypes)data[1];
            if (telemetryType == TelemetryTypes.BINARY_TELEMETRY1) {
                string rec_state_message = "";

                // Идет запись
                if (rec_state == 1) {
                    rec_state_message = "REC";
                    recordActive = true;
                    recordStatusShow = true;
                } else {
                    recordStatusShow = false;
                    recordActive = false;
                }

                // The flags are computed on the caller's thread and applied on the UI thread. The
                // start and stop images swap, and the status block shows "REC" while recording.
                Application.Current.Dispatcher.Invoke(() => {
                    record_start_image.Visibility = recordActive ? Visibility.Collapsed : Visibility.Visible;
                    record_stop_image.Visibility = recordActive ? Visibility.Visible : Visibility.Collapsed;

                    if (recordStatusShow) {
                        if (recordStatusBlock.Visibility != Visibility.Visible) recordStatusBlock.Visibility = Visibility.Visible;
                    } else {
                        if (recordStatusBlock.Visibility != Visibility.Collapsed) recordStatusBlock.Visibility = Visibility.Collapsed;
                    }

                    value_recstate.Text = rec_state_message;
                });
            }
        }

        /// <summary>
        /// Dispatches on the clicked Image's Name. Each name maps to one command, and unknown names
        /// send nothing.
        /// </summary>
        private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e) {
            Image image = (Image)sender;
            switch (image.Name) {
                case "record_start_image":
                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}");
                    break;
                case "record_stop_image":
                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}");
                    break;
                case "shot_image":
                    NetworkHelper.SendString("!{\"cmd\":\"shot\"}");
                    break;
                case "camera_mode_photo":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"photo\"}");
                    break;
                case "camera_mode_video":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}");
                    break;
                case "digital_zoom_in":
                    // Digital zoom sends binary command 5/1 with 1 for in and -1 for out when the
                    // left button is down at press time. A press with another button sends 0.
                    NetworkHelper.SendBinaryCommand(5, 1, (short)(e.LeftButton == MouseButtonState.Pressed ? 1 : 0), 0, 0);
                    break;
                case "digital_zoom_out":
                    NetworkHelper.SendBinaryCommand(5, 1, (short)(e.LeftButton == MouseButtonState.Pressed ? -1 : 0), 0, 0);
                    break;
            }
        }



        public void ShowCameraSettings() {
            ShowCameraSettings("");
        }

        /// <summary>
        /// When the window is already open, this closes it instead of switching to the chapter.
        /// </summary>
        public void ShowCameraSettings(string chapter) {
            ToggleSettingsWindow(chapter);
        }



        /// <summary>
        /// Creates the settings window on the first call and closes it on the next. The window is
        /// owned by the player and kept on top, and the chapter is applied only when a new window
        /// is created.
        /// </summary>
        private void ToggleSettingsWindow(string chapter) {
            if (settingsWindow == null) {
                settingsWindow = new DJI_RcPro_SettingsWindow(this);
                settingsWindow.Owner = player;
                settingsWindow.Topmost = true;
                // A window closed by the user clears the reference, so the next toggle opens a
                // fresh window.
                settingsWindow.onClosed += SettingsWindow_onClosed;
                settingsWindow.show_chaper = chapter;
                settingsWindow.Show();
            } else {
                settingsWindow.Close();
                settingsWindow = null;
            }
        }

        private void SettingsWindow_onClosed() {
            settingsWindow = null;
        }

        /// <summary>
        /// Formats a count of seconds as zero-padded hh:mm:ss. For example, 3725 gives hours 1,
        /// minutes 125 / 60 = 2 and seconds 3725 - 3600 - 120 = 5, so "01:02:05". Hours of 100 or
        /// more print all their digits, so 360000 gives "100:00:00".
        /// </summary>
        static public string makeTime(UInt64 value) {
            UInt32 hours, minutes, seconds;
            hours = (UInt32)(value / 3600);
            minutes = (UInt32)((value % 3600) / 60);
            seconds = (UInt32)(value - (hours * 3600) - (minutes * 60));
            string hours2, minutes2, seconds2;
            if (hours >= 10) hours2 = "" + hours; else hours2 = "0" + hours;
            if (minutes >= 10) minutes2 = "" + minutes; else minutes2 = "0" + minutes;
            if (seconds >= 10) seconds2 = "" + seconds; else seconds2 = "0" + seconds;
            return hours2 + ":" + minutes2 + ":" + seconds2;
        }



        /// <summary>
        /// Maps each button's Name to a '!'-prefixed JSON command sent through NetworkHelper.
        /// Take-off, landing, return home, mission start and the zero point ask for confirmation
        /// first, and any answer other than Yes sends nothing.
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e) {
            string cmd;
            switch (((Button)sender).Name) {

                case "actionOrientationLock":
                    cmd = "!{\"cmd\":\"orientation\",\"param\":\"lock\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "actionOrientationUnlock":
                    cmd = "!{\"cmd\":\"orientation\",\"param\":\"unlock\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "actionPositionNormal":
                    cmd = "!{\"cmd\":\"position\",\"param\":\"normal\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "afc_button":
                    cmd = "!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afc\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "afs_button":
                    cmd = "!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afs\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "mf_button":
                    cmd = "!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"mf\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "af_set_button":
                    // Arms a one-shot focus pick: the next mouse-down on the video sends its
                    // normalised position and returns to RELATIVE.
                    prevMouseMoveType = mouseMoveType;
                    mouseMoveType = MoveType.SET_FOCUS;
                    player.Cursor = Cursors.Cross;
                    break;
                case "digital_zoom_zero":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"dzoom\",\"value\":\"1\"}");
                    break;
                case "gimbal_mode_horizont":
                    cmd = "!{\"cmd\":\"gimbal\",\"param\":\"mode\",\"value\":\"stable\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "gimbal_mode_fpv":
                    cmd = "!{\"cmd\":\"gimbal\",\"param\":\"mode\",\"value\":\"fpv\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "takeoff_button":
                case "takeoff_button2":
                    if (MessageBox.Show("Take-off?", "Are sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                    cmd = "!{\"cmd\":\"drone\",\"param\":\"takeoff\",\"value\":\"\"}";
                    NetworkHelper.SendString(cmd);
                    break;

                case "landing_button":
                case "landing_button2":
                    if (MessageBox.Show("Landing?", "Are sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                    cmd = "!{\"cmd\":\"drone\",\"param\":\"landing\",\"value\":\"\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "landing_cancel_button":
                case "landing_cancel_button2":
                    cmd = "!{\"cmd\":\"drone\",\"param\":\"cancel_landing\",\"value\":\"\"}";
                    NetworkHelper.SendString(cmd);
                    break;

                case "rth_button":
                case "rth_button2":
                    if (MessageBox.Show("Return To Home?", "Are sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                    cmd = "!{\"cmd\":\"drone\",\"param\":\"rth\",\"value\":\"\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "rth_cancel_button":
                case "rth_cancel_button2":
                    cmd = "!{\"cmd\":\"drone\",\"param\":\"cancel_rth\",\"value\":\"\"}";
                    NetworkHelper.SendString(cmd);
                    break;

                case "cancel_button2":
                    // One button sends both cancel commands, landing first and then return to
                    // home.
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"cancel_landing\",\"value\":\"\"}");
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"cancel_rth\",\"value\":\"\"}");
                    break;

                case "drone_control_app_enabled":
                    // The same command is sent three times in a row; drone_control_app_disabled
                    // below does the same with value "1".
                    cmd = "!{\"cmd\":\"drone\",\"param\":\"control_app\",\"value\":\"0\"}";
                    NetworkHelper.SendString(cmd);
                    NetworkHelper.SendString(cmd);
                    NetworkHelper.SendString(cmd);
                    break;
                case "drone_control_app_disabled":
                    cmd = "!{\"cmd\":\"drone\",\"param\":\"control_app\",\"value\":\"1\"}";
                    NetworkHelper.SendString(cmd);
                    NetworkHelper.SendString(cmd);
                    NetworkHelper.SendString(cmd);
                    break;
                case "wp_pause_button":
                    cmd = "!{\"cmd\":\"drone\",\"param\":\"wp\",\"value\":\"pause\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "wp_resume_button":
                    cmd = "!{\"cmd\":\"drone\",\"param\":\"wp\",\"value\":\"resume\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "wp_stop_button":
                    cmd = "!{\"cmd\":\"drone\",\"param\":\"wp\",\"value\":\"stop\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "wp_start_button":
                    cmd = "!{\"cmd\":\"drone\",\"param\":\"wp\",\"value\":\"start\"}";
                    // Here the command is built before the prompt, and "No" breaks out without
                    // sending it.
                    if (MessageBox.Show("Start waypoint mission flight?", "Are sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) break;
                    NetworkHelper.SendString(cmd);
                    break;
                case "wp_choose_button":
                    ShowCameraSettings("tab_waypoints");
                    break;
                case "zeropoint_set_current":
                    if (MessageBox.Show("Set current point as a zero point?", "Are sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) break;
                    cmd = "!{\"cmd\":\"drone\",\"param\":\"zeropoint\",\"value\":\"set_current\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "visual_assist_button_0":
                    // Level 0 also sends "visual-assistant" 0 in addition to the show value; the
                    // other levels only change the show value.
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"visual-assistant-show\",\"value\":\"0\"}");
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"visual-assistant\",\"value\":\"0\"}");
                    break;
                case "visual_assist_button_1":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"visual-assistant-show\",\"value\":\"1\"}");
                    break;
                case "visual_assist_button_2":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"visual-assistant-show\",\"value\":\"2\"}");
                    break;
                case "visual_assist_button_3":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"visual-assistant-show\",\"value\":\"3\"}");
                    break;
                case "visual_assist_button_4":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"visual-assistant-show\",\"value\":\"4\"}");
                    break;
                case "visual_assist_button_5":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"visual-assistant-show\",\"value\":\"5\"}");
                    break;
                case "visual_assist_button_6":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"visual-assistant-show\",\"value\":\"6\"}");
                    break;
                case "visual_assist_button_255":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"visual-assistant-show\",\"value\":\"255\"}");
                    break;

                case "own_settings_button":
                    string chapter = "";
                    if (settingsWindow != null) chapter = settingsWindow.show_chaper;
                    ToggleSettingsWindow(chapter);
                    break;
                case "lense_mode_single_button":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"lense-mode\",\"value\":\"1\"}");
                    break;
                case "lense_mode_360_button":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"lense-mode\",\"value\":\"360\"}");
                    break;
                case "angle360_104_button":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"angle360\",\"value\":\"104\"}");
                    break;
                case "angle360_134_button":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"angle360\",\"value\":\"134\"}");
                    break;
                case "angle360_272_button":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"angle360\",\"value\":\"272\"}");
                    break;

            }
        }

        /// <summary>
        /// Sends the selected value of a camera combo as a JSON command, unless UI_locked marks the
        /// change as coming from code or telemetry.
        /// </summary>
        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (UI_locked) return;

            ComboBox combobox = (ComboBox)sender;
            string param = "";
            // Items that are ComboBoxItems give their Content. For plain string items the cast
            // throws and the catch keeps param empty, so the shutter branch reads SelectedValue
            // instead.
            try {
                param = ((ComboBoxItem)combobox.SelectedItem).Content.ToString();
            } catch { }

            string cmd;
            switch (combobox.Name) {
                case "actionComboColor":
                    cmd = "!{\"cmd\":\"color\",\"param\":\"" + param + "\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "actionComboScene":
                    cmd = "!{\"cmd\":\"scene\",\"param\":\"" + param + "\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "actionComboWb":
                    // Custom white balance also carries the current slider temperature, e.g.
                    // "value":"5600".
                    if (param == "custom")
                        cmd = "!{\"cmd\":\"wb\",\"param\":\"" + param + "\",\"value\":\"" + actionSliderCustomWB.Value.ToString() + "\"}";
                    else
                        cmd = "!{\"cmd\":\"wb\",\"param\":\"" + param + "\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "actionComboVideomode":
                    cmd = "!{\"cmd\":\"video_mode\",\"param\":\"" + param + "\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "actionComboShutterPhoto":
                case "actionComboShutterVideo":
                    try { param = combobox.SelectedValue.ToString(); } catch { }
                    // Escapes the seconds mark, so 2.5" becomes 2.5\" inside the JSON string;
                    // "1/60" passes through unchanged.
                    param = param.Replace("\"", "\\\"");
                    cmd = "!{\"cmd\":\"shutter\",\"param\":\"" + param + "\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "actionComboAperture":
                    cmd = "!{\"cmd\":\"aperture\",\"param\":\"" + param + "\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "actionComboISO":
                    cmd = "!{\"cmd\":\"iso\",\"param\":\"" + param + "\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "actionComboEV":
                    cmd = "!{\"cmd\":\"ev\",\"param\":\"" + param + "\"}";
                    NetworkHelper.SendString(cmd);
                    break;
            }
        }

        /// <summary>
        /// Only the custom white-balance slider is handled; other sliders routed here do nothing.
        /// </summary>
        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (UI_locked) return;

            Slider slider = (Slider)sender;
            if (slider.Name == "actionSliderCustomWB") {
                // Rounds to the nearest whole kelvin, then integer division floors the result to a
                // multiple of 100. For example, 5678.4 gives 5678 and then 5600. The label and the
                // command both use that value.
                int val = Convert.ToInt16(e.NewValue) / 100 * 100;
                wbCustomValue.Text = val.ToString() + "K";
                NetworkHelper.SendString("!{\"cmd\":\"wb\",\"param\":\"custom\",\"value\":\"" + val.ToString() + "\"}");
            }
        }

        private void ActionSlider_MouseEnter(object sender, MouseEventArgs e) {
            Slider_locked = (FormattedSlider)sender;
        }

        private void ActionSlider_MouseLeave(object sender, MouseEventArgs e) {
            Slider_locked = null;
        }

        /// <summary>
        /// Blinks the recording dot. While recording, each 500 ms tick flips its visibility, giving
        /// a one-second on/off cycle; otherwise the dot is kept collapsed.
        /// </summary>
        private void Rectimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            Application.Current.Dispatcher.Invoke(() => {
                if (recordActive) rec_circle.Visibility = rec_circle.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                else { if (rec_circle.Visibility != Visibility.Collapsed) rec_circle.Visibility = Visibility.Collapsed; }
            });

        }

        private void ShowMainGrid(bool state) {
            // The change goes through the dispatcher, so this can be called from a non-UI thread.
            Application.Current.Dispatcher.Invoke(() => {
                maingrid.Visibility = state ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        private void Checkbox_Click(object sender, RoutedEventArgs e) {
            CheckBox checkbox = (CheckBox)sender;
        }

        /// <summary>
        /// Any visibility change, hiding or showing, closes an open settings window.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (settingsWindow != null) {
                settingsWindow.Close();
                settingsWindow = null;
            }
        }

        /// <summary>
        /// Nulling the timer makes repeat calls do nothing. The timer is only created in the
        /// constructor, so blinking stops for the rest of this control's life.
        /// </summary>
        public void Close() {
            if (rectimer != null) {
                rectimer.Stop();
                rectimer.Dispose();
                rectimer = null;
            }

        }

        public void ShowAutoMovementStatus(bool state, byte index, byte total, byte nearest) {
        }

        /// <summary>
        /// Drag steering turns the offset from the press origin into a pan (X) and tilt (Y) speed.
        /// A 100 px drag to the right gives value1 = 100 * 0.5 / 200 = 0.25 and sval1 =
        /// (short)(0.25 * 65535) = 16383. A 200 px drag reaches the 0.5 limit, which gives 32767,
        /// the largest short.
        /// </summary>
        public void onMouseMoveUniversal(int X, int Y, uint button) {
            if (mouseMoveType == MoveType.RELATIVE) {
                // Moves over the right control block drop the origin, so a drag that crosses into
                // the panel stops steering until the next press.
                if (X > Status.overlay.Width - ControlBlockRight.ActualWidth) {
                    startX = 0;
                    startY = 0;
                    return;
                }

                // button != 0 requires a held button, and zero origin coordinates mean no press
                // was recorded.
                if (button != 0 && startX != 0 && startY != 0) {
                    double value1 = (X - startX) * 0.5 / 200;
                    double value2 = (Y - startY) * 0.5 / 200;

                    if (value1 > 0.5) value1 = 0.5;
                    if (value1 < -0.5) value1 = -0.5;

                    if (value2 > 0.5) value2 = 0.5;
                    if (value2 < -0.5) value2 = -0.5;

                    short sval1 = (short)((value1) * 65535);
                    // Y is negated because screen Y grows downward, so dragging up gives a
                    // positive tilt value.
                    short sval2 = (short)((-value2) * 65535);

                    // Only changed pairs are sent; once both axes sit at their limits, further
                    // moves send nothing.
                    if (prev_value1 != sval1 || prev_value2 != sval2) {
                        prev_value1 = sval1;
                        prev_value2 = sval2;
                        NetworkHelper.SendBinaryCommand(5, 0, sval1, sval2, 0);
                    }
                }
            }
        }

        /// <summary>
        /// A press on the video either records the drag origin in RELATIVE mode or, after the focus
        /// button, sends a focus point. The press leaves pick mode before sending, so one click
        /// yields exactly one point.
        /// </summary>
        public void onMouseDownUniversal(int X, int Y, uint button) {
            switch (mouseMoveType) {

                case MoveType.RELATIVE:
                    if (X > Status.overlay.Width - ControlBlockRight.ActualWidth) {
                        startX = 0;
                        startY = 0;
                        return;
                    }

                    // An existing origin is kept, so a second press while one is set does not move
                    // it.
                    if (startX == 0) startX = X;
                    if (startY == 0) startY = Y;
                    break;

                case MoveType.SET_FOCUS:
                    mouseMoveType = MoveType.RELATIVE;
                    player.Cursor = Cursors.SizeAll;

                    // The position is normalised by this control's size, so X = 480 on a 960-wide
                    // control gives "0.500000". Values are formatted with six decimals and a '.'
                    // separator.
                    double val1 = (double)X / ActualWidth;
                    double val2 = (double)Y / this.ActualHeight;

                    string strval1 = val1.ToString("F6", nfi);
                    string strval2 = val2.ToString("F6", nfi);

                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"point\",\"value\":\"" + strval1 + "\",\"value2\":\"" + strval2 + "\"}");
                    break;

            }
        }

        /// <summary>
        /// Releasing the mouse outside the right block always sends a zero-speed command. A release
        /// over the right block clears the origin and sends a stop only if a drag speed was sent.
        /// </summary>
        public void onMouseUpUniversal(int X, int Y, uint button) {
            {
                if (X > Status.overlay.Width - ControlBlockRight.ActualWidth) {
                    startX = 0;
                    startY = 0;
                    if (prev_value1 != 0 || prev_value2 != 0) NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
                    return;
                }

                startX = 0;
                startY = 0;
                NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
            }
        }

        public void onMouseWheelUniversal(int Rotation) { }

        /// <summary>
        /// Handles key events for the camera and the drone. Movement keys act once on press and
        /// once on release, and auto-repeat events are ignored for every key except ZOOM_IN.
        /// </summary>
        public void ParseKey(CustomKey key, KeyEventArgs args) {
            // Движение влево-вправо выше
            if (key == CustomKey.MOVE_LEFT) {
                if (args.IsRepeat == false) {
                    // Left sets pan to -0.1, which is (short)(-0.1 * 65535) = -6553. Release sets
                    // pan to 0 even while the right key is still held.
                    if (args.IsDown == true) pan_speed_keyboard = -0.1;
                    else pan_speed_keyboard = 0;

                    short sval1 = (short)((pan_speed_keyboard) * 65535);
                    short sval2 = (short)((tilt_speed_keyboard) * 65535);

                    NetworkHelper.SendBinaryCommand(5, 0, sval1, sval2, 0);
                }
            }

            // Движение влево-вправо выше
            if (key == CustomKey.MOVE_RIGHT) {
                if (args.IsRepeat == false) {
                    if (args.IsDown == true) pan_speed_keyboard = 0.1;
                    else pan_speed_keyboard = 0;

                    short sval1 = (short)((pan_speed_keyboard) * 65535);
                    short sval2 = (short)((tilt_speed_keyboard) * 65535);

                    NetworkHelper.SendBinaryCommand(5, 0, sval1, sval2, 0);
                }
            }

            // Движение вверх-вниз выше
            if (key == CustomKey.MOVE_UP) {
                if (args.IsRepeat == false) {
                    // Up sends positive tilt, matching an upward mouse drag.
                    if (args.IsDown == true) tilt_speed_keyboard = 0.1;
                    else tilt_speed_keyboard = 0;

                    short sval1 = (short)((pan_speed_keyboard) * 65535);
                    short sval2 = (short)((tilt_speed_keyboard) * 65535);

                    NetworkHelper.SendBinaryCommand(5, 0, sval1, sval2, 0);
                }
            }

            // Движение вверх-вниз выше
            if (key == CustomKey.MOVE_DOWN) {
                if (args.IsRepeat == false) {
                    if (args.IsDown == true) tilt_speed_keyboard = -0.1;
                    else tilt_speed_keyboard = 0;

                    short sval1 = (short)((pan_speed_keyboard) * 65535);
                    short sval2 = (short)((tilt_speed_keyboard) * 65535);
                    NetworkHelper.SendBinaryCommand(5, 0, sval1, sval2, 0);
                }
            }

            if (key == CustomKey.REC_SHOT) {
                // Acts on key release only. In video mode it starts or stops recording according
                // to recordActive, in photo mode it takes a shot, and with any other camera_mode
                // nothing is sent.
                if (args.IsRepeat == false && args.IsDown == false) {

                    if (camera_mode == "video") {
                        if (recordActive == true) NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}");
                        else NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}");
                    } else if (camera_mode == "photo") {
                        NetworkHelper.SendString("!{\"cmd\":\"shot\"}");
                    }


                }
            }

            if (key == CustomKey.PHOTO_VIDEO) {
                if (args.IsRepeat == false && args.IsDown == false) {
                    // Switches to the other mode; nothing is sent before the first camera_mode
                    // telemetry arrives.
                    if (camera_mode == "video") NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"photo\"}");
                    else if (camera_mode == "photo") NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}");

                }

            }

            if (key == CustomKey.ZOOM_OUT) {
                if (args.IsRepeat == false) {
                    // The zoom keys send binary command 5/1 like the zoom buttons: -1 or 1 on
                    // press, and 0 on release.
                    NetworkHelper.SendBinaryCommand(5, 1, (short)(args.IsDown ? -1 : 0), 0, 0);
                }
            }

            if (key == CustomKey.ZOOM_IN) {
                // Repeats are not filtered here, so a held key resends 1 on each auto-repeat
                // event.
                NetworkHelper.SendBinaryCommand(5, 1, (short)(args.IsDown ? 1 : 0), 0, 0);
            }

            // Letter keys are matched on the raw key, independent of the custom key mapping above.
            // They drive the drone axes through the four-value command 5/30: J/L for left-right,
            // W/S for up-down, I/K for forward-back and A/D for yaw, each at ±0.5, i.e. ±32767.
            switch (args.Key) {
                case Key.A:
                    if (args.IsRepeat == false) {
                        // Releasing either key of a pair zeros that axis. For example, hold A,
                        // press D (yaw 0.5), then release A: yaw becomes 0 while D is still down.
                        if (args.IsDown == true) yaw_speed_keyboard = -0.5;
                        else yaw_speed_keyboard = 0;

                        short sval1 = (short)((lr_speed_keyboard) * 65535);
                        short sval2 = (short)((ud_speed_keyboard) * 65535);
                        short sval3 = (short)((fb_speed_keyboard) * 65535);
                        short sval4 = (short)((yaw_speed_keyboard) * 65535);
                        NetworkHelper.SendBinaryCommand4(5, 30, sval1, sval2, sval3, sval4);
                    }
                    break;
                case Key.D:
                    if (args.IsRepeat == false) {
                        if (args.IsDown == true) yaw_speed_keyboard = 0.5;
                        else yaw_speed_keyboard = 0;

                        short sval1 = (short)((lr_speed_keyboard) * 65535);
                        short sval2 = (short)((ud_speed_keyboard) * 65535);
                        short sval3 = (short)((fb_speed_keyboard) * 65535);
                        short sval4 = (short)((yaw_speed_keyboard) * 65535);

                        NetworkHelper.SendBinaryCommand4(5, 30, sval1, sval2, sval3, sval4);
                    }
                    break;
                case Key.I:
                    if (args.IsRepeat == false) {
                        if (args.IsDown == true) fb_speed_keyboard = 0.5;
                        else fb_speed_keyboard = 0;

                        short sval1 = (short)((lr_speed_keyboard) * 65535);
                        short sval2 = (short)((ud_speed_keyboard) * 65535);
                        short sval3 = (short)((fb_speed_keyboard) * 65535);
                        short sval4 = (short)((yaw_speed_keyboard) * 65535);

                        NetworkHelper.SendBinaryCommand4(5, 30, sval1, sval2, sval3, sval4);
                    }
                    break;
                case Key.K:
                    if (args.IsRepeat == false) {
                        if (args.IsDown == true) fb_speed_keyboard = -0.5;
                        else fb_speed_keyboard = 0;
                        short sval1 = (short)((lr_speed_keyboard) * 65535);
                        short sval2 = (short)((ud_speed_keyboard) * 65535);
                        short sval3 = (short)((fb_speed_keyboard) * 65535);
                        short sval4 = (short)((yaw_speed_keyboard) * 65535);
                        NetworkHelper.SendBinaryCommand4(5, 30, sval1, sval2, sval3, sval4);
                    }
                    break;
                case Key.J:
                    if (args.IsRepeat == false) {
                        if (args.IsDown == true) lr_speed_keyboard = -0.5;
                        else lr_speed_keyboard = 0;

                        short sval1 = (short)((lr_speed_keyboard) * 65535);
                        short sval2 = (short)((ud_speed_keyboard) * 65535);
                        short sval3 = (short)((fb_speed_keyboard) * 65535);
                        short sval4 = (short)((yaw_speed_keyboard) * 65535);
                        NetworkHelper.SendBinaryCommand4(5, 30, sval1, sval2, sval3, sval4);
                    }
                    break;
                case Key.L:
                    if (args.IsRepeat == false) {
                        if (args.IsDown == true) lr_speed_keyboard = 0.5;
                        else lr_speed_keyboard = 0;

                        short sval1 = (short)((lr_speed_keyboard) * 65535);
                        short sval2 = (short)((ud_speed_keyboard) * 65535);
                        short sval3 = (short)((fb_speed_keyboard) * 65535);
                        short sval4 = (short)((yaw_speed_keyboard) * 65535);
                        NetworkHelper.SendBinaryCommand4(5, 30, sval1, sval2, sval3, sval4);
                    }
                    break;
                case Key.W:
                    if (args.IsRepeat == false) {
                        if (args.IsDown == true) ud_speed_keyboard = 0.5;
                        else ud_speed_keyboard = 0;

                        short sval1 = (short)((lr_speed_keyboard) * 65535);
                        short sval2 = (short)((ud_speed_keyboard) * 65535);
                        short sval3 = (short)((fb_speed_keyboard) * 65535);
                        short sval4 = (short)((yaw_speed_keyboard) * 65535);
                        NetworkHelper.SendBinaryCommand4(5, 30, sval1, sval2, sval3, sval4);
                    }
                    break;
                case Key.S:
                    if (args.IsRepeat == false) {
                        if (args.IsDown == true) ud_speed_keyboard = -0.5;
                        else ud_speed_keyboard = 0;

                        short sval1 = (short)((lr_speed_keyboard) * 65535);
                        short sval2 = (short)((ud_speed_keyboard) * 65535);
                        short sval3 = (short)((fb_speed_keyboard) * 65535);
                        short sval4 = (short)((yaw_speed_keyboard) * 65535);
                        NetworkHelper.SendBinaryCommand4(5, 30, sval1, sval2, sval3, sval4);
                    }
                    break;
            }
        }

    }
}
