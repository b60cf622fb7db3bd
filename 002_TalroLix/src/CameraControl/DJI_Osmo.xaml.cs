/*
 * Operates a handheld gimbal camera from the player overlay. Incoming telemetry updates the
 * on-screen indicators, and user input is turned into commands sent through NetworkHelper. Text
 * telemetry reaches Parse as comma-separated key=value pairs, while ParseBinary decodes
 * fixed-offset packets for gimbal angles, record and shot state, focus, exposure point, zoom and
 * histogram; both store some values in Status and redraw controls on the UI thread. Mouse,
 * keyboard, joystick and on-screen controls send either "!"-prefixed JSON-like strings or binary
 * MOVE_SPEED and ZOOM commands. Fields filled by telemetry, such as camera_mode, recordActive,
 * focus_type_str and orientation_lock, are read by the input handlers to pick toggle commands, and
 * UI_locked and Slider_locked keep telemetry-driven control changes from being sent back. Three
 * timers drive record-dot blinking with histogram expiry, focus-point blinking and joystick
 * polling; Close stops them and detaches the joystick event.
 */
using TalroLix.CameraControl;
using System;
using System.Globalization;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Логика взаимодействия для DJI_Osmo.xaml
    /// </summary>
    public partial class DJI_Osmo : UserControl, CameraControlInterface
    {
        /// <summary>
        /// Selects the packet layout in ParseBinary from the byte at index 1; any other value
        /// leaves the packet unused apart from the telemetry timestamp.
        /// </summary>
        public enum TelemetryTypes : int
        {
            BINARY_TELEMETRY1 = 0,
            BINARY_TELEMETRY2 = 1
        }

        /// <summary>
        /// Half-second timer whose Elapsed runs on a thread-pool thread; it blinks the recording
        /// dot and clears a stale histogram, see Rectimer_Elapsed.
        /// </summary>
        private Timer rectimer;
        /// <summary>
        /// UI-thread timer with a 100 ms interval that blinks the focus rectangle while the camera
        /// reports focusing; only ShowFocusing starts it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer focusTimer;
        /// <summary>
        /// Polls the joystick, every 1000 ms while none is found and every 50 ms once one is.
        /// </summary>
        private Timer joystickTimer;
        public PlayerWindow player;
        private DJI_Osmo_SettingsWindow settingsWindow;
        private Histogram histogram;
        /// <summary>
        /// Time of the last histogram packet; zero means none has arrived yet, which keeps
        /// Rectimer_Elapsed from clearing the histogram.
        /// </summary>
        private double histogramTimestamp = 0;
        /// <summary>
        /// Fixed "." decimal separator for the zoom text and for focus coordinates sent in
        /// commands, so the output does not depend on the user's culture settings.
        /// </summary>
        private NumberFormatInfo nfi = new NumberFormatInfo();

        /// <summary>
        /// Screen position where a relative drag began; zero in both means no drag is active, and
        /// the mouse handlers test for that instead of a separate flag.
        /// </summary>
        private double startX = 0;
        private double startY = 0;

        /// <summary>
        /// While true, ActionComboSelectionChanged and ActionSlider_ValueChanged return at once, so
        /// controls set from telemetry or filled at load send no commands back to the camera.
        /// </summary>
        private bool UI_locked = true;
        /// <summary>
        /// Last focusing byte handled by ShowFocusing; HideFocusing resets it to 255 so the next
        /// call applies its state unless that state is also 255.
        /// </summary>
        private byte focusing_prev_state = 255;
        /// <summary>
        /// Last speeds sent for a mouse drag; a new MOVE_SPEED goes out only when either differs,
        /// so mouse motion that rounds to the same values sends nothing.
        /// </summary>
        private Int16 prev_value1 = 0;
        private Int16 prev_value2 = 0;
        /// <summary>
        /// Same change filter for joystick pan and tilt, kept apart from the mouse values so the
        /// two inputs do not suppress each other.
        /// </summary>
        private Int16 joystick_prev_value1 = 0;
        private Int16 joystick_prev_value2 = 0;
        /// <summary>
        /// Set by ParseBinary from the record bits; recordActive is true only in the steady
        /// recording phase, and it decides whether record toggles send start or stop.
        /// </summary>
        public bool recordActive = false;
        public bool recordStatusShow = false;
        public bool photoStatusShow = false;

        /// <summary>
        /// Focus mode text from telemetry: "MF", "AF", "Inf" or empty; shown on screen and read by
        /// the joystick focus toggle.
        /// </summary>
        private string focus_type_str = "";
        /// <summary>
        /// camera_mode holds the last "camera_mode" value; REC_SHOT and PHOTO_VIDEO input act only
        /// when it is "video" or "photo".
        /// </summary>
        private string camera_mode = "";
        private string camera_model = "";
        /// <summary>
        /// Slider under the mouse pointer, set on enter and cleared on leave; telemetry does not
        /// overwrite the manual-focus slider while it is hovered, and only then do its value
        /// changes send focus commands.
        /// </summary>
        private FormattedSlider Slider_locked = null;
        /// <summary>
        /// Orientation lock byte from telemetry: 1 shows the locked state, and the joystick lock
        /// trigger sends lock when it is 0 and unlock otherwise.
        /// </summary>
        private byte orientation_lock = 0;

        /// <summary>
        /// Meaning of a mouse press on the video; the mouse handlers act on RELATIVE, SET_FOCUS and
        /// SET_EXPOSURE, and other values fall through their switches with no action.
        /// </summary>
        public enum MoveType
        {
            NONE,
            ABSOLUTE,
            RELATIVE,
            POINTTOCENTER,
            SET_EXPOSURE,
            SET_FOCUS,
            SET_TRACKING_AREA
        }
        /// <summary>
        /// Shutter choices loaded into actionComboShutter at load, from long exposures marked with
        /// a double quote down to 1/8000; "shutter_set" telemetry selects the entry with the same
        /// text.
        /// </summary>
        public string[] ShutterOptions = new string[] {
            "8\"", "7\"", "6\"", "5\"", "4\"", "3.2\"", "3\"", "2.5\"", "2\"", "1.6\"", "1.3\"", "1\"",
            "1/1.25", "1/1.67", "1/2", "1/2.5", "1/3", "1/4", "1/5", "1/6.25", "1/8", "1/10", "1/12.5",
            "1/15", "1/20", "1/25", "1/30", "1/40", "1/50", "1/60", "1/80", "1/100", "1/120", "1/160",
            "1/200", "1/240", "1/320", "1/400", "1/500", "1/640", "1/800", "1/1000", "1/1250","1/1600",
            "1/2000","1/2500","1/3200","1/4000","1/5000","1/6400","1/8000"
        };
        /// <summary>
        /// SET_FOCUS and SET_EXPOSURE are one-shot: the next mouse press uses them and sets both
        /// fields back to RELATIVE.
        /// </summary>
        private MoveType mouseMoveType = MoveType.RELATIVE;
        private MoveType prevMouseMoveType = MoveType.RELATIVE;
        /// <summary>
        /// Vertical panel for ControlBlockRight that onMouseMoveUniversal shows when the pointer
        /// nears the right edge of the overlay and hides otherwise.
        /// </summary>
        private PanelControl sidePanel;

        /// <summary>
        /// Keeps the player for cursor changes and as owner of the settings window, sizes the
        /// histogram to its grid, and starts the record and joystick timers at once; the focus
        /// blink timer is only configured here.
        /// </summary>
        public DJI_Osmo(PlayerWindow player)
        {
            this.player = player;
            InitializeComponent();

            histogram = new Histogram(histogram_grid.Width, histogram_grid.Height);
            histogram_grid.Children.Add(histogram);

            rectimer = new System.Timers.Timer(500);
            rectimer.Elapsed += Rectimer_Elapsed;
            rectimer.Start();

            focusTimer = new System.Windows.Threading.DispatcherTimer();
            focusTimer.Tick += FocusTimer_Tick;
            focusTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);

            joystickTimer = new System.Timers.Timer(1000);
            joystickTimer.Elapsed += JoystickTimer_Elapsed;
            joystickTimer.Start();

            // Trigger events come from the Joystick type itself and are detached again in Close.
            Joystick.onTriggerChanged += Joystick_onTriggerChanged;

            nfi.NumberDecimalSeparator = ".";

            sidePanel = new PanelControl(PanelControl.Type.Vertical, 140, 20, ControlBlockRight);
            sidePanel.donthide = false;
        }

        /// <summary>
        /// Fills the shutter list with UI_locked set so any selection change raised while adding
        /// items sends no command, then shows the move cursor used for relative drag control.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UI_locked = true;
            foreach (string item in ShutterOptions)
            {
                actionComboShutter.Items.Add(item);
            }
            UI_locked = false;

            player.Cursor = Cursors.SizeAll;
        }

        /// <summary>
        /// Leaving the visual tree stops the timers and drops the joystick subscription through
        /// Close.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Each tick flips the focus rectangle between visible and collapsed, so at 100 ms it
        /// blinks five times a second.
        /// </summary>
        private void FocusTimer_Tick(object sender, EventArgs e)
        {
            focus_point_rect.Visibility = focus_point_rect.Visibility == Visibility.Visible ?
                Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Stamps the telemetry time, then applies all updates synchronously on the UI thread with
        /// UI_locked set, so combos changed here do not echo commands. The ASCII text is split on
        /// "," and each part on "="; parts without "=" are skipped, and extra "=" pieces are joined
        /// back with ":", so "k=a=b" gives the value "a:b". Unknown keys are ignored, and several
        /// keys are only passed on to the settings window when it is open.
        /// </summary>
        public void Parse(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                UI_locked = true;
                string[] pairs = Encoding.ASCII.GetString(data).Split(',');

                foreach (string t in pairs)
                {
                    string[] values = t?.Split('=');
                    if (values.Length >= 2)
                    {
                        string k = values[0];
                        string v = values[1];
                        if (values.Length > 2)
                        {
                            for (int i = 2; i < values.Length; i++)
                            {
                                v += ":" + values[i];
                            }
                        }
                        switch (k)
                        {
                            case "camera_model":
                                camera_model = v;
                                value_camera_model.Text = v;
                                break;
                            case "camera_mode":
                                value_cameramode.Text = v;
                                camera_mode = v;
                                // "video" and "photo" each show their own info block and buttons
                                // at full opacity; any other mode hides both sets and dims both
                                // mode icons.
                                block_videoinfo.Visibility = v == "video" ? Visibility.Visible : Visibility.Collapsed;
                                block_photoinfo.Visibility = v == "photo" ? Visibility.Visible : Visibility.Collapsed;
                                camera_mode_video.Opacity = v == "video" ? 1.0d : 0.3d;
                                camera_mode_photo.Opacity = v == "photo" ? 1.0d : 0.3d;
                                shot_buttons.Visibility = v == "photo" ? Visibility.Visible : Visibility.Collapsed;
                                rec_buttons.Visibility = v == "video" ? Visibility.Visible : Visibility.Collapsed;
                                break;
                            case "sd":
                                value_sdfree.Text = v;
                                // An empty value means no card: the "no SD" message replaces the
                                // free-space text.
                                if (v == "")
                                {
                                    nosd_message.Visibility = Visibility.Visible;
                                    sd_message.Visibility = Visibility.Collapsed;
                                    value_sdfree.Visibility = Visibility.Collapsed;
                                }
                                else
                                {
                                    nosd_message.Visibility = Visibility.Collapsed;
                                    sd_message.Visibility = Visibility.Visible;
                                    value_sdfree.Visibility = Visibility.Visible;
                                }
                                break;
                            case "ssd":
                                // Unlike "sd", an empty value just hides the SSD line, with no
                                // separate message.
                                value_ssdfree.Text = v;
                                if (v == "")
                                {
                                    ssd_message.Visibility = Visibility.Collapsed;
                                    value_ssdfree.Visibility = Visibility.Collapsed;
                                }
                                else
                                {
                                    ssd_message.Visibility = Visibility.Visible;
                                    value_ssdfree.Visibility = Visibility.Visible;
                                    value_ssdfree.Text = v;
                                }
                                break;
                            case "shots_left":
                                value_photoleft.Text = v;
                                break;
                            case "rec_time_left":
                                value_rectimeleft.Text = v;
                                break;
                            case "rec_time":
                                value_rectime.Text = v;
                                value_rectime2.Text = v;
                                // Both labels get the time, but the second one shows only while
                                // recordActive, which ParseBinary sets from binary telemetry.
                                if (recordActive)
                                {
                                    if (value_rectime2.Visibility != Visibility.Visible)
                                        value_rectime2.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    if (value_rectime2.Visibility != Visibility.Collapsed)
                                        value_rectime2.Visibility = Visibility.Collapsed;
                                }
                                break;
                            case "rec_state":
                                value_recstate.Text = v;
                                break;
                            case "voltage":
                                // A value that does not parse as a 16-bit unsigned number counts
                                // as 0 and hides the label, although its text is still set.
                                UInt16 voltage = 0;
                                try
                                {
                                    voltage = Convert.ToUInt16(v);
                                }
                                catch { }
                                value_batteryvoltage.Text = v;
                                value_batteryvoltage.Visibility = voltage > 0 ? Visibility.Visible : Visibility.Collapsed;
                                break;
                            case "current":
                                UInt16 current = 0;
                                try
                                {
                                    current = Convert.ToUInt16(v);
                                }
                                catch { }
                                value_batterycurrent.Text = v;
                                value_batterycurrent.Visibility = current > 0 ? Visibility.Visible : Visibility.Collapsed;
                                break;
                            case "battery_level":
                                // An unparsable level stays 0, so it shows in red like any level
                                // of 15 or less; "15" is red and "16" white. The brush is
                                // reassigned only when it differs.
                                UInt16 level = 0;
                                try
                                {
                                    level = Convert.ToUInt16(v);
                                }
                                catch { }
                                if (level <= 15)
                                {
                                    if (value_batterylevel.Foreground != Brushes.Red)
                                        value_batterylevel.Foreground = Brushes.Red;
                                }
                                else
                                {
                                    if (value_batterylevel.Foreground != Brushes.White)
                                        value_batterylevel.Foreground = Brushes.White;
                                }
                                value_batterylevel.Text = v + "%";
                                break;
                            case "shot_mode":
                                value_photomode.Text = v;
                                settingsWindow?.Parse("shotmode", v);
                                break;
                            case "resolution":
                                value_resolution.Text = v;
                                break;
                            case "framerate":
                                value_fps.Text = v;
                                break;
                            case "format":
                                settingsWindow?.Parse("resolution", v);
                                break;
                            // "1" marks auto exposure lock, turning the status and lock button
                            // yellow; "0" highlights the unlock button and shows the exposure
                            // point rectangle placed by ShowAEPoint. Any other value greys both
                            // buttons and hides the rectangle.
                            case "ae":
                                value_ae.Foreground = v == "1" ? Brushes.Yellow : Brushes.Gray;
                                ae_locked_button.Foreground = v == "1" ? Brushes.Yellow : Brushes.Gray;
                                ae_unlocked_button.Foreground = v == "0" ? Brushes.Yellow : Brushes.Gray;
                                ae_point_rect.Visibility = v == "0" ? Visibility.Visible : Visibility.Collapsed;
                                break;
                            case "aperture":
                                value_aperture.Text = v;
                                Common.SetComboValue(actionComboAperture, v);
                                break;
                            case "shutter":
                                value_shutter.Text = v;
                                break;
                            // The shutter combo is selected by value, matching the plain strings
                            // of ShutterOptions; aperture, ISO and the other combos go through
                            // Common.SetComboValue instead.
                            case "shutter_set":
                                actionComboShutter.SelectedValue = v;
                                break;
                            case "iso":
                                value_iso.Text = v;
                                break;
                            case "iso_set":
                                Common.SetComboValue(actionComboISO, v);
                                break;
                            case "ev":
                                value_ev.Text = v;

                                // Status.current_ev keeps its previous value when the text does
                                // not parse with Status.nfi.
                                try
                                {
                                    Status.current_ev = Convert.ToDouble(v, Status.nfi);
                                }
                                catch { }

                                Common.SetComboValue(actionComboEV, v);
                                break;
                            case "image_mode":
                                value_vmode.Text = v;
                                Common.SetComboValue(actionComboVideomode, v);
                                break;
                            case "color_mode":
                                value_color.Text = v;
                                Common.SetComboValue(actionComboColor, v);
                                break;
                            case "wb":
                                value_wbmode.Text = v;
                                Common.SetComboValue(actionComboWb, v);
                                break;
                            // Shown with a "K" suffix, so "5600" becomes "5600K".
                            case "wb_temp":
                                value_wb.Text = v + "K";
                                break;
                            // These keys update only the settings window and are dropped while it
                            // is closed.
                            case "ratio":
                                settingsWindow?.Parse("aspect", v);
                                break;
                            case "video_std":
                                settingsWindow?.Parse("video_std", v);
                                break;
                            case "antiflicker":
                                settingsWindow?.Parse("antiflicker", v);
                                break;
                            case "mf_min":
                                settingsWindow?.Parse("mf_min", v);
                                break;
                            case "mf_max":
                                settingsWindow?.Parse("mf_max", v);
                                break;
                        }
                    }
                }

                UI_locked = false;

            }));
        }

        /// <summary>
        /// Decodes a binary packet whose byte 1 selects the layout. Multi-byte fields are
        /// little-endian, low byte first and high byte shifted left by 8. Decoding and Status
        /// updates happen on the calling thread; only the control updates are marshalled to the UI
        /// thread.
        /// </summary>
        public void ParseBinary(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            if (data[1] == (int)TelemetryTypes.BINARY_TELEMETRY1)
            {
                orientation_lock = data[2];
                // Angles are signed tenths: bytes 0x2C,0x01 give 300 and so 30.0, while 0xD4,0xFE
                // give 0xFED4, which the Int16 cast turns into -300 and -30.0.
                Int16 pan = (Int16)((int)data[3] + ((int)data[4] << 8));
                Int16 tilt = (Int16)((int)data[5] + ((int)data[6] << 8));
                Int16 dutch = (Int16)((int)data[7] + ((int)data[8] << 8));
                Status.current_pan = pan / 10.0d;
                Status.current_tilt = tilt / 10.0d;
                Status.current_dutch = dutch / 10.0d;

                byte state = data[9];
                byte shot_state = data[11];
                bool shot_makes = false;
                bool shot_busy = false;
                string rec_state_message = "";

                // Reset on each packet so the status block hides once neither a shot flag nor a
                // record phase is set.
                photoStatusShow = false;

                // Bit 3 of byte 11 means busy; bit 3 of byte 9 means a shot is being taken and
                // replaces the message. A record phase below replaces the message again.
                if (((shot_state >> 3) & 1) == 1)
                {
                    shot_busy = true;
                    rec_state_message = "BUSY";
                    photoStatusShow = true;
                }

                if (((state >> 3) & 1) == 1)
                {
                    shot_makes = true;
                    shot_busy = true;
                    rec_state_message = "SHOT";
                    photoStatusShow = true;
                }

                // Bits 6 and 7 of byte 9 give the record phase; 0x80 gives 2, steady recording.
                // Phases 1 and 3 are starting and stopping, where recordActive stays false but the
                // status block shows, and 0 hides the record status.
                switch ((state >> 6) & 3)
                {
                    case 1:
                        rec_state_message = "REC starting";
                        recordActive = false;
                        recordStatusShow = true;
                        break;
                    case 2:
                        rec_state_message = "REC";
                        recordActive = true;
                        recordStatusShow = true;
                        break;
                    case 3:
                        rec_state_message = "REC stopping";
                        recordActive = false;
                        recordStatusShow = true;
                        break;
                    default:
                        recordStatusShow = false;
                        recordActive = false;
                        break;
                }

                byte ae_point = data[25];

                byte gimbal_error = data[26];
                byte camera_sleep = data[27];

                // Byte 12 says whether focus control exists, byte 13 the type and byte 14 the
                // infinity flag, followed by 16-bit step count, current step and point coordinates
                // in thousandths, so 500 becomes 0.5 of the frame.
                bool focus_available = data[12] == 1;
                byte focus_type = data[13];
                byte mf_is_infinity = data[14];
                UInt16 max_steps = (UInt16)((int)data[15] + ((int)data[16] << 8));
                UInt16 current_step = (UInt16)((int)data[17] + ((int)data[18] << 8));
                double focus_x = ((int)data[19] + ((int)data[20] << 8)) / 1000.0d;
                double focus_y = ((int)data[21] + ((int)data[22] << 8)) / 1000.0d;
                byte focusing = data[23];
                byte focus_assistant = data[24];
                // Kept so the FOCUSING key can resend the last reported point.
                current_focus_x = focus_x;
                current_focus_y = focus_y;

                // Manual focus position as a whole percent; step 250 of 1000 gives 25.
                int focus_percentage = (int)(((float)current_step / (float)max_steps) * 100.0d);
                // Type 0 is manual, so Status gets the percentage and -1 for the AF point; type 1
                // is auto, storing the point and -1 for the manual value. Other types clear the
                // text and leave Status as it was.
                switch (focus_type)
                {
                    case 0:
                        focus_type_str = "MF";
                        Status.current_afx = -1;
                        Status.current_afy = -1;
                        Status.current_mf = focus_percentage;
                        break;
                    case 1:
                        focus_type_str = "AF";
                        Status.current_afx = focus_x;
                        Status.current_afy = focus_y;
                        Status.current_mf = -1;
                        break;
                    default:
                        focus_type_str = "";
                        break;
                }
                // The infinity flag overrides the type text but not the Status values set above.
                if (mf_is_infinity == 1)
                {
                    focus_type_str = "Inf";
                }

                // Zoom is in hundredths, so 150 is shown as "x1.5" and stored as 1.5.
                byte digital_zoom = data[28];
                string digital_zoom_str = "x" + ((double)digital_zoom / 100.0d).ToString("F1", nfi);
                Status.current_zoom = (double)digital_zoom / 100.0d;

                //-------------------------------------
                Application.Current.Dispatcher.Invoke(() => {
                    
                    // Runs synchronously on the UI thread; everything shown here was decoded above
                    // into locals and fields.
                    if (gimbal_error == 1){
                        gimbal_error_block.Visibility = Visibility.Visible;
                    }else{
                        gimbal_error_block.Visibility = Visibility.Collapsed;
                    }

                    if (camera_sleep == 1){
                        camera_sleeps_block.Visibility = Visibility.Visible;
                    }else{
                        camera_sleeps_block.Visibility = Visibility.Collapsed;
                    }

                    // When locked, the lock action is hidden and unlock shown, and the reverse
                    // otherwise; Hidden keeps the layout space of the other button.
                    if (orientation_lock == 1)
                    {
                        value_orientationlocked.Foreground = Brushes.Yellow;
                        actionOrientationLock.Visibility = Visibility.Hidden;
                        actionOrientationUnlock.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        value_orientationlocked.Foreground = Brushes.Gray;
                        actionOrientationLock.Visibility = Visibility.Visible;
                        actionOrientationUnlock.Visibility = Visibility.Hidden;
                    }

                    value_pan.Text = Status.current_pan.ToString("F1", Status.nfi);
                    value_tilt.Text = Status.current_tilt.ToString("F1", Status.nfi);
                    value_dutch.Text = Status.current_dutch.ToString("F1", Status.nfi);

                    record_start_image.Visibility = recordActive ? Visibility.Collapsed : Visibility.Visible;
                    record_stop_image.Visibility = recordActive ? Visibility.Visible : Visibility.Collapsed;
                    // A busy camera shows the busy icon; otherwise the shot icon stays hidden
                    // while a shot is being taken.
                    if (shot_busy)
                    {
                        shot_busy_image.Visibility = Visibility.Visible;
                        shot_image.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        shot_busy_image.Visibility = Visibility.Collapsed;
                        shot_image.Visibility = shot_makes ? Visibility.Collapsed : Visibility.Visible;
                    }

                    // The status block shows while a record phase or a shot or busy flag is set.
                    if (recordStatusShow || photoStatusShow)
                    {
                        if (recordStatusBlock.Visibility != Visibility.Visible)
                            recordStatusBlock.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        if (recordStatusBlock.Visibility != Visibility.Collapsed)
                            recordStatusBlock.Visibility = Visibility.Collapsed;
                    }
                    value_recstate.Text = rec_state_message;

                    // Without focus support the focus block and panel are hidden, while the focus
                    // type label still updates below.
                    if (focus_available)
                    {
                        if (focus_panel.Visibility != Visibility.Visible)
                            focus_panel.Visibility = Visibility.Visible;

                        focus_type_message.Text = focus_type_str;
                        focus_unlim_button.Foreground = af_button.Foreground = mf_button.Foreground = Brushes.White;

                        // MF shows the percentage, stops blinking and hides the focus rectangle,
                        // and moves the slider only while the user is not hovering over it, so
                        // telemetry does not fight a drag. ShowFocusPoint then only moves the
                        // hidden rectangle, and HideFocusing resets the blink state.
                        if (focus_type_str == "MF")
                        {
                            focus_percentage_message.Text = focus_percentage.ToString() + "%";
                            af_set_button.Visibility = Visibility.Collapsed;
                            focusTimer?.Stop();
                            focus_point_rect.Visibility = Visibility.Collapsed;
                            mf_button.Foreground = Brushes.Yellow;
                            focus_block.Visibility = Visibility.Visible;
                            if (Slider_locked != mf_slider)
                            {
                                mf_slider.Value = (double)focus_percentage;
                            }
                            ShowFocusPoint(focus_x, focus_y);
                            HideFocusing();
                        }
                        else if (focus_type_str == "AF")
                        {
                            // AF shows the set-point button, places the rectangle at the reported
                            // point and lets ShowFocusing show it steady or blinking.
                            focus_percentage_message.Text = "";
                            af_set_button.Visibility = Visibility.Visible;
                            af_button.Foreground = Brushes.Yellow;
                            focus_block.Visibility = Visibility.Collapsed;
                            ShowFocusPoint(focus_x, focus_y);
                            ShowFocusing(focusing);
                        }
                        else if (focus_type_str == "Inf")
                        {
                            // Infinity has no focus point, so the rectangle is hidden and the
                            // blink state reset.
                            focus_percentage_message.Text = "";
                            af_set_button.Visibility = Visibility.Visible;
                            focus_unlim_button.Foreground = Brushes.Yellow;
                            focus_block.Visibility = Visibility.Collapsed;
                            HideFocusing();
                        }

                        // The assistant byte goes to the open settings window as the third
                        // argument, with null text.
                        settingsWindow?.Parse("focus_assistant", null, focus_assistant);

                    }
                    else
                    {
                        if (focus_block.Visibility != Visibility.Collapsed)
                            focus_block.Visibility = Visibility.Collapsed;
                        if (focus_panel.Visibility != Visibility.Collapsed)
                            focus_panel.Visibility = Visibility.Collapsed;
                    }

                    zoomField.Text = digital_zoom_str;

                    // Updated only when the content differs.
                    if (fplabel.Content != (object)focus_type_str)
                        fplabel.Content = focus_type_str;

                    // Places the exposure point rectangle from region byte 25 on every packet,
                    // whether it is visible or not.
                    ShowAEPoint(ae_point);
                });

            }

            // Histogram packets record their arrival time, which Rectimer_Elapsed uses to clear
            // the plot after a gap, and pass the data with a length 15 less than the packet's.
            if (data[1] == (int)TelemetryTypes.BINARY_TELEMETRY2)
            {
                histogramTimestamp = Network.GetTimestamp();
                histogram?.SetHistagram(data, data.Length - 2 - 10 - 3);
                histogram?.DrawLayer();
            }
        }

        /// <summary>
        /// Maps a region index to a position: row is index / 12 and column index % 12, with the
        /// control split into 13 column steps and 8 row steps. Index 30 gives row 2, column 6, so
        /// the rectangle is centred at 6/13 of the width and 2/8 of the height. Exceptions while
        /// setting the margin are caught and ignored.
        /// </summary>
        private void ShowAEPoint(byte point_region)
        {
            int row = (int)Math.Floor((double)point_region / 12.0d);
            int col = point_region % 12;
            double _w = this.ActualWidth / 13.0d;
            double _h = this.ActualHeight / 8.0d;
            double w = col * _w;
            double h = row * _h;
            try
            {
                ae_point_rect.Margin = new Thickness(
                            w - (ae_point_rect.Width / 2.0d),
                            h - (ae_point_rect.Height / 2.0d),
                            0, 0
                        );
            }
            catch { }
        }

        /// <summary>
        /// Coordinates are fractions of the control size; 0.5, 0.5 centres the rectangle, since
        /// half its width and height are subtracted from the scaled point.
        /// </summary>
        public void ShowFocusPoint(double x_percentage, double y_percentage)
        {
            double x = this.ActualWidth * x_percentage;
            double y = this.ActualHeight * y_percentage;
            try
            {
                focus_point_rect.Margin = new Thickness(
                            x - (focus_point_rect.Width / 2.0d),
                            y - (focus_point_rect.Height / 2.0d),
                            0,
                            0
                        );
            }
            catch { }
        }

        /// <summary>
        /// Stops blinking, hides the rectangle and resets focusing_prev_state, so the next
        /// ShowFocusing call redraws even when its state matches the one before.
        /// </summary>
        public void HideFocusing()
        {
            focusTimer?.Stop();
            focus_point_rect.Visibility = Visibility.Collapsed;
            focusing_prev_state = 255;
        }

        /// <summary>
        /// Acts only when the byte changes. Bit 0 clear shows the rectangle steadily; bit 0 set
        /// starts the blink timer without changing the current visibility.
        /// </summary>
        public void ShowFocusing(byte state)
        {
            if (state == focusing_prev_state)
                return;

            focusing_prev_state = state;

            if ((state & 1) == 0)
            {
                focusTimer?.Stop();
                focus_point_rect.Visibility = Visibility.Visible;
                return;
            }

            if ((state & 1) == 1)
            {
                focusTimer?.Start();
                return;
            }

            focusTimer?.Stop();
            focus_point_rect.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Dispatches by control name. Record, shot and mode icons send text commands; zoom icons
        /// send a ZOOM binary command with speed 1 or -1 when the left button is down, and 0 when
        /// another button raised the event.
        /// </summary>
        private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
        {
            Image b = (Image)sender;
            switch (b.Name)
            {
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
                case "optical_zoom_in":
                    NetworkHelper.SendBinaryCommand(
                        (byte)NetworkHelper.CommandsBinary.ZOOM,
                        (byte)NetworkHelper.HardwareCommandZoom.OPTICAL,
                        (short)((e.LeftButton == MouseButtonState.Pressed) ? 1 : 0),
                        0,
                        0
                    );
                    break;
                case "optical_zoom_out":
                    NetworkHelper.SendBinaryCommand(
                        (byte)NetworkHelper.CommandsBinary.ZOOM,
                        (byte)NetworkHelper.HardwareCommandZoom.OPTICAL,
                        (short)((e.LeftButton == MouseButtonState.Pressed) ? -1 : 0),
                        0,
                        0
                    );
                    break;
                case "digital_zoom_in":
                    NetworkHelper.SendBinaryCommand(
                        (byte)NetworkHelper.CommandsBinary.ZOOM,
                        (byte)NetworkHelper.HardwareCommandZoom.DIGITAL,
                        (short)((e.LeftButton == MouseButtonState.Pressed) ? 1 : 0),
                        0,
                        0
                    );
                    break;
                case "digital_zoom_out":
                    NetworkHelper.SendBinaryCommand(
                        (byte)NetworkHelper.CommandsBinary.ZOOM,
                        (byte)NetworkHelper.HardwareCommandZoom.DIGITAL,
                        (short)((e.LeftButton == MouseButtonState.Pressed) ? -1 : 0),
                        0,
                        0
                    );
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Public entry that opens the settings window, or closes it if it is open.
        /// </summary>
        public void ShowCameraSettings()
        {
            ToggleSettingsWindow();
        }

        /// <summary>
        /// Creates an owned, topmost window on the first call; onClosed clears the field, so a
        /// window closed by the user lets the next call create a fresh one.
        /// </summary>
        private void ToggleSettingsWindow()
        {
            if (settingsWindow == null)
            {
                settingsWindow = new DJI_Osmo_SettingsWindow();
                settingsWindow.Owner = player;
                settingsWindow.Topmost = true;
                settingsWindow.onClosed += SettingsWindow_onClosed;
                settingsWindow.Show();
            }
            else
            {
                settingsWindow.Close();
                settingsWindow = null;
            }
        }

        private void SettingsWindow_onClosed()
        {
            settingsWindow = null;
        }

        /// <summary>
        /// Sends one fixed text command per button name. af_set_button and ae_set_button send
        /// nothing: they arm a one-shot mouse mode and show a crosshair, and the next press on the
        /// video sends the point.
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            Button b = (Button)sender;
            switch (b.Name)
            {
                case "actionPositionNormal":
                    NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"normal\"}");
                    break;
                case "actionPositionSelfie":
                    NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"selfie\"}");
                    break;
                case "actionPitchLock":
                    NetworkHelper.SendString("!{\"cmd\":\"pitch\",\"param\":\"lock\"}");
                    break;
                case "actionPitchUnlock":
                    NetworkHelper.SendString("!{\"cmd\":\"pitch\",\"param\":\"unlock\"}");
                    break;
                case "actionOrientationLock":
                    NetworkHelper.SendString("!{\"cmd\":\"orientation\",\"param\":\"lock\"}");
                    break;
                case "actionOrientationUnlock":
                    NetworkHelper.SendString("!{\"cmd\":\"orientation\",\"param\":\"unlock\"}");
                    break;
                case "wakeup_button":
                    NetworkHelper.SendString("!{\"cmd\":\"power\",\"param\":\"wakeup\"}");
                    break;
                case "shutdown_button":
                    NetworkHelper.SendString("!{\"cmd\":\"power\",\"param\":\"shutdown\"}");
                    break;
                case "mf_button":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"mf\"}");
                    break;
                case "af_button":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"af\"}");
                    break;
                case "focus_unlim_button":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"inf\"}");
                    break;
                case "af_set_button":
                    prevMouseMoveType = mouseMoveType;
                    mouseMoveType = MoveType.SET_FOCUS;
                    player.Cursor = Cursors.Cross;
                    break;
                case "ae_locked_button":
                    NetworkHelper.SendString("!{\"cmd\":\"exposure\",\"param\":\"auto\",\"value\":\"lock\"}");
                    break;
                case "ae_unlocked_button":
                    NetworkHelper.SendString("!{\"cmd\":\"exposure\",\"param\":\"auto\",\"value\":\"unlock\"}");
                    break;
                case "ae_clear_button":
                    NetworkHelper.SendString("!{\"cmd\":\"exposure\",\"param\":\"center\"}");
                    break;
                case "ae_set_button":
                    prevMouseMoveType = mouseMoveType;
                    mouseMoveType = MoveType.SET_EXPOSURE;
                    player.Cursor = Cursors.Cross;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Ignored while UI_locked. The value is the content of the selected ComboBoxItem, or "" if
        /// that read throws; the shutter combo reads SelectedValue instead because it holds plain
        /// strings.
        /// </summary>
        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UI_locked) return;
            ComboBox b = (ComboBox)sender;
            string val = "";
            try
            {
                val = ((ComboBoxItem)b.SelectedItem).Content.ToString();
            }
            catch { }
            string cmd;
            switch (b.Name)
            {
                case "actionComboColor":
                    cmd = "!{\"cmd\":\"color\",\"param\":\"" + val + "\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "actionComboScene":
                    cmd = "!{\"cmd\":\"scene\",\"param\":\"" + val + "\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "actionComboWb":
                    // Custom white balance adds the current slider value as the temperature.
                    if (val == "custom")
                    {
                        cmd = "!{\"cmd\":\"wb\",\"param\":\"" + val + "\",\"value\":\"" + actionSliderCustomWB.Value.ToString() + "\"}";
                    }
                    else
                    {
                        cmd = "!{\"cmd\":\"wb\",\"param\":\"" + val + "\"}";
                    }
                    NetworkHelper.SendString(cmd);
                    break;
                case "actionComboVideomode":
                    cmd = "!{\"cmd\":\"video_mode\",\"param\":\"" + val + "\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "actionComboShutter":
                    try
                    {
                        // Double quotes are escaped so a value such as 2.5" stays inside the
                        // quoted param; a null selection returns without sending.
                        val = b.SelectedValue.ToString().Replace("\"", "\\\"");
                    }
                    catch
                    {
                        return;
                    }
                    cmd = "!{\"cmd\":\"shutter\",\"param\":\"" + val + "\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "actionComboAperture":
                    cmd = "!{\"cmd\":\"aperture\",\"param\":\"" + val + "\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "actionComboISO":
                    cmd = "!{\"cmd\":\"iso\",\"param\":\"" + val + "\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                case "actionComboEV":
                    cmd = "!{\"cmd\":\"ev\",\"param\":\"" + val + "\"}";
                    NetworkHelper.SendString(cmd);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Ignored while UI_locked, so slider values set during parsing send nothing.
        /// </summary>
        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UI_locked) return;
            Slider l = (Slider)sender;
            switch (l.Name)
            {
                case "actionSliderCustomWB":
                    // Rounds to an Int16, then integer division truncates to hundreds, so 5678.4
                    // becomes 5678 and then 5600.
                    int v = Convert.ToInt16(e.NewValue) / 100 * 100;
                    wbCustomValue.Text = v.ToString() + "K";
                    NetworkHelper.SendString("!{\"cmd\":\"wb\",\"param\":\"custom\",\"value\":\"" + v.ToString() + "\"}");
                    break;
                case "mf_slider":
                    // Only changes made while the pointer is on the slider send manual focus, so
                    // values set by ParseBinary are not sent back.
                    if (Slider_locked == mf_slider)
                    {
                        int vv = Convert.ToInt16(e.NewValue);
                        NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"manual\",\"value\":\"" + vv.ToString() + "\"}");
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Every slider wired to this handler must be a FormattedSlider, or the cast throws.
        /// </summary>
        private void ActionSlider_MouseEnter(object sender, MouseEventArgs e)
        {
            Slider_locked = (FormattedSlider)sender;
        }

        private void ActionSlider_MouseLeave(object sender, MouseEventArgs e)
        {
            Slider_locked = null;
        }

        /// <summary>
        /// Runs on a thread-pool thread, so it marshals to the UI thread. While recording, each 500
        /// ms tick flips the red dot; otherwise the dot is hidden. A histogram whose last packet is
        /// more than 3000 timestamp units old is cleared on every tick until a new one arrives.
        /// </summary>
        private void Rectimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                if (recordActive)
                {
                    rec_circle.Visibility = rec_circle.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                }
                else
                {
                    if (rec_circle.Visibility != Visibility.Collapsed)
                        rec_circle.Visibility = Visibility.Collapsed;
                }

                if (histogramTimestamp > 0)
                {
                    if (Network.GetTimestamp() - histogramTimestamp > 3000)
                    {
                        histogram.Clear();
                    }
                }
            }));
        }

        /// <summary>
        /// Marshals to the UI thread so it can be called from timer or network threads.
        /// </summary>
        private void ShowMainGrid(bool state)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                maingrid.Visibility = state ? Visibility.Visible : Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// Any visibility change, shown or hidden, closes the settings window.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (settingsWindow != null)
            {
                settingsWindow.Close();
                settingsWindow = null;
            }
        }

        /// <summary>
        /// Stops, unhooks and disposes the timers and removes the joystick handler, since an event
        /// on the Joystick type would otherwise keep calling into this control.
        /// </summary>
        public void Close()
        {
            if (rectimer != null)
            {
                rectimer.Stop();
                rectimer.Elapsed -= Rectimer_Elapsed;
                rectimer.Dispose();
                rectimer = null;
            }

            if (focusTimer != null)
            {
                focusTimer.Stop();
                focusTimer.Tick -= FocusTimer_Tick;
                focusTimer = null;
            }

            if (joystickTimer != null)
            {
                joystickTimer.Stop();
                joystickTimer.Elapsed -= JoystickTimer_Elapsed;
                joystickTimer.Dispose();
            }

            Joystick.onTriggerChanged -= Joystick_onTriggerChanged;
        }

        /// <summary>
        /// Called for every pointer move with overlay coordinates. The side panel shows when X is
        /// within sidePanel.size of the overlay's right edge. In RELATIVE mode a held button turns
        /// the offset from the press point into pan and tilt speed.
        /// </summary>
        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
            /* sidePanel */
            if (sidePanel != null)
            {
                if (X > Status.overlay.Width - sidePanel.size)
                {
                    sidePanel.Show();
                }
                else
                {
                    sidePanel.Hide();
                }
            }

            /* Control by click */
            if (mouseMoveType == MoveType.RELATIVE)
            {
                // Moving into the right control block ends any drag with a zero speed command and
                // clears the anchor, so the gimbal stops when the pointer reaches the buttons.
                if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
                {
                    if (startX != 0 && startY != 0)
                    {
                        prev_value1 = 0;
                        prev_value2 = 0;
                        NetworkHelper.SendBinaryCommand(
                            (byte)NetworkHelper.CommandsBinary.MOVE_SPEED,
                            0,
                            0,
                            0,
                            0
                        );
                    }
                    startX = 0;
                    startY = 0;
                    return;
                }

                if (button != 0 && startX != 0 && startY != 0)
                {
                    double diff_sx = (X - startX);
                    double diff_sy = (Y - startY);
                    // Offsets under 5 px count as 0, and larger ones lose 5 so speed starts at 0
                    // at the edge of the dead zone: 3 gives 0, 7 gives 2 and -12 gives -7.
                    double deadzone = 5;
                    if (Math.Abs(diff_sx) < deadzone) diff_sx = 0;
                    if (Math.Abs(diff_sy) < deadzone) diff_sy = 0;
                    if (diff_sx > 0) diff_sx -= deadzone;
                    if (diff_sx < 0) diff_sx += deadzone;
                    if (diff_sy > 0) diff_sy -= deadzone;
                    if (diff_sy < 0) diff_sy += deadzone;

                    // Speed is offset / 400, capped at ±0.5 and scaled by 65535: an offset of 105
                    // px leaves 100, gives 0.25 and sends 16383, while 205 px or more hits the cap
                    // and sends 32767. Tilt is negated, so dragging down gives a negative tilt
                    // value.
                    double speed_x = ((diff_sx * 0.5 / 200));
                    double speed_y = ((diff_sy * 0.5 / 200));

                    if (speed_x > 0.5) speed_x = 0.5;
                    if (speed_x < -0.5) speed_x = -0.5;
                    if (speed_y > 0.5) speed_y = 0.5;
                    if (speed_y < -0.5) speed_y = -0.5;

                    Int16 value1 = (Int16)(speed_x * 65535);
                    Int16 value2 = (Int16)((-speed_y) * 65535);

                    // Skipping unchanged values means a still pointer with the button held sends
                    // nothing further.
                    if (prev_value1 != value1 || prev_value2 != value2)
                    {
                        prev_value1 = value1;
                        prev_value2 = value2;
                        NetworkHelper.SendBinaryCommand(
                            (byte)NetworkHelper.CommandsBinary.MOVE_SPEED,
                            0,
                            value1,
                            value2,
                            0
                        );
                    }

                }
            }
        }

        /// <summary>
        /// Any press first closes an open settings window. In RELATIVE mode a press outside the
        /// right control block sets the drag anchor only if none is set; the one-shot modes send a
        /// point and return to RELATIVE.
        /// </summary>
        public void onMouseDownUniversal(int X, int Y, uint button)
        {
            if (settingsWindow != null)
            {
                ToggleSettingsWindow();
            }

            /* Control by click */
            switch (mouseMoveType)
            {
                case MoveType.RELATIVE:
                    if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
                    {
                        startX = 0;
                        startY = 0;
                        return;
                    }
                    if (startX == 0) startX = (double)X;
                    if (startY == 0) startY = (double)Y;
                    break;
                case MoveType.SET_FOCUS:
                    // The point is sent as fractions of the control size with six decimals, so X
                    // 480 on a 960-wide control gives 0.500000.
                    double R_s_focus_width = X / this.ActualWidth;
                    double R_s_focus_height = Y / this.ActualHeight;

                    string s_focus_width = R_s_focus_width.ToString("F6", nfi);
                    string s_focus_height = R_s_focus_height.ToString("F6", nfi);
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"point\",\"value\":\"" + s_focus_width + "\",\"value2\":\"" + s_focus_height + "\"}");

                    prevMouseMoveType = MoveType.RELATIVE;
                    mouseMoveType = MoveType.RELATIVE;
                    player.Cursor = Cursors.SizeAll;
                    break;
                case MoveType.SET_EXPOSURE:
                    // The click becomes a region index: column round(X / width * 11), row round(Y
                    // / height * 7), index column + row * 12. A click at the exact centre gives
                    // 5.5 and 3.5, which Math.Round takes to 6 and 4 by rounding to even, so index
                    // 54.
                    double R_s_exposure_width = Math.Round(X / this.ActualWidth * 11);
                    double R_s_exposure_height = Math.Round(Y / this.ActualHeight * 7);
                    int exposure_value = (int)(R_s_exposure_width + (R_s_exposure_height * 12));
                    NetworkHelper.SendString("!{\"cmd\":\"exposure\",\"param\":\"point\",\"value\":\"" + exposure_value.ToString() + "\"}");

                    prevMouseMoveType = MoveType.RELATIVE;
                    mouseMoveType = MoveType.RELATIVE;
                    player.Cursor = Cursors.SizeAll;
                    break;
            }

        }

        /// <summary>
        /// Any release stops movement: inside the right control block a zero speed goes out only if
        /// a drag was active, elsewhere always. The anchor is cleared in both cases.
        /// </summary>
        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                if (startX != 0 && startY != 0)
                {
                    NetworkHelper.SendBinaryCommand(
                        (byte)NetworkHelper.CommandsBinary.MOVE_SPEED,
                        0,
                        0,
                        0,
                        0
                    );
                }
                startX = 0;
                startY = 0;
                return;
            }

            startX = 0;
            startY = 0;
            NetworkHelper.SendBinaryCommand(
                (byte)NetworkHelper.CommandsBinary.MOVE_SPEED,
                0,
                0,
                0,
                0
            );
        }

        public void onMouseWheelUniversal(int Rotation)
        {

        }

        /// <summary>
        /// Keyboard pan and tilt are kept apart so each key changes one axis and keeps the other;
        /// holding left and up sends -6553 and 6553 together.
        /// </summary>
        private double pan_speed_keyboard = 0;
        private double tilt_speed_keyboard = 0;
        /// <summary>
        /// Last focus point from telemetry, starting at the frame centre until a packet arrives.
        /// </summary>
        private double current_focus_x = 0.5;
        private double current_focus_y = 0.5;

        /// <summary>
        /// Auto-repeat events are ignored for every key. Movement keys set their axis speed on
        /// press and zero it on release, then send both axes. REC_SHOT and PHOTO_VIDEO pick their
        /// command from camera_mode and send nothing for other modes.
        /// </summary>
        public void ParseKey(CustomKey key, System.Windows.Input.KeyEventArgs args)
        {

            switch (key)
            {
                case CustomKey.MOVE_LEFT:
                    if (args.IsRepeat) break;
                    if (args.IsDown)
                    {
                        pan_speed_keyboard = -0.1;
                    }
                    else
                    {
                        pan_speed_keyboard = 0;
                    }
                    Int16 value1 = (Int16)(pan_speed_keyboard * 65535);
                    Int16 value2 = (Int16)(tilt_speed_keyboard * 65535);
                    NetworkHelper.SendBinaryCommand(
                        (byte)NetworkHelper.CommandsBinary.MOVE_SPEED,
                        0,
                        value1,
                        value2,
                        0
                    );
                    return;

                case CustomKey.MOVE_RIGHT:
                    if (args.IsRepeat) break;
                    if (args.IsDown)
                    {
                        pan_speed_keyboard = 0.1;
                    }
                    else
                    {
                        pan_speed_keyboard = 0;
                    }
                    Int16 value3 = (Int16)(pan_speed_keyboard * 65535);
                    Int16 value4 = (Int16)(tilt_speed_keyboard * 65535);
                    NetworkHelper.SendBinaryCommand(
                        (byte)NetworkHelper.CommandsBinary.MOVE_SPEED,
                        0,
                        value3,
                        value4,
                        0
                    );
                    return;

                case CustomKey.MOVE_UP:
                    if (args.IsRepeat) break;
                    if (args.IsDown)
                    {
                        tilt_speed_keyboard = 0.1;
                    }
                    else
                    {
                        tilt_speed_keyboard = 0;
                    }
                    Int16 value5 = (Int16)(pan_speed_keyboard * 65535);
                    Int16 value6 = (Int16)(tilt_speed_keyboard * 65535);
                    NetworkHelper.SendBinaryCommand(
                        (byte)NetworkHelper.CommandsBinary.MOVE_SPEED,
                        0,
                        value5,
                        value6,
                        0
                    );
                    return;

                case CustomKey.MOVE_DOWN:
                    if (args.IsRepeat) break;
                    if (args.IsDown)
                    {
                        tilt_speed_keyboard = -0.1;
                    }
                    else
                    {
                        tilt_speed_keyboard = 0;
                    }
                    Int16 value7 = (Int16)(pan_speed_keyboard * 65535);
                    Int16 value8 = (Int16)(tilt_speed_keyboard * 65535);
                    NetworkHelper.SendBinaryCommand(
                        (byte)NetworkHelper.CommandsBinary.MOVE_SPEED,
                        0,
                        value7,
                        value8,
                        0
                    );
                    return;

                case CustomKey.REC_SHOT:
                    if (args.IsRepeat) break;
                    switch (camera_mode)
                    {
                        case "video":
                            if (recordActive)
                            {
                                NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}");
                            }
                            else
                            {
                                NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}");
                            }
                            break;
                        case "photo":
                            NetworkHelper.SendString("!{\"cmd\":\"shot\"}");
                            break;
                        default:
                            break;
                    }
                    break;

                case CustomKey.PHOTO_VIDEO:
                    if (args.IsRepeat) break;
                    switch (camera_mode)
                    {
                        case "video":
                            NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"photo\"}");
                            break;
                        case "photo":
                            NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}");
                            break;
                        default:
                            break;
                    }
                    break;

                // Zoom keys send 1 or -1 on press and 0 on release.
                case CustomKey.ZOOM_IN:
                    if (args.IsRepeat) break;
                    NetworkHelper.SendBinaryCommand(
                         (byte)NetworkHelper.CommandsBinary.ZOOM,
                         (byte)NetworkHelper.HardwareCommandZoom.OPTICAL,
                         (short)((args.IsDown) ? 1 : 0),
                         0,
                         0
                    );
                    return;

                case CustomKey.ZOOM_OUT:
                    if (args.IsRepeat) break;
                    NetworkHelper.SendBinaryCommand(
                        (byte)NetworkHelper.CommandsBinary.ZOOM,
                        (byte)NetworkHelper.HardwareCommandZoom.OPTICAL,
                        (short)((args.IsDown) ? -1 : 0),
                        0,
                        0
                    );
                    return;

                // Acts on release only, resending the last reported focus point with three
                // decimals.
                case CustomKey.FOCUSING:
                    if (args.IsRepeat) break;
                    if (args.IsDown) break;
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"point\",\"value\":\"" + current_focus_x.ToString("F3", Status.nfi) + "\",\"value2\":\"" + current_focus_y.ToString("F3", Status.nfi) + "\"}");
                    break;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Once a joystick is found the poll interval drops to 50 ms,
        /// and it goes back to 1000 ms when none is found; a poll is skipped while Joystick.Busy is
        /// true.
        /// </summary>
        private void JoystickTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (Joystick.Found)
            {
                joystickTimer.Interval = 50;
                if (Joystick.Busy == false)
                {
                    ParseJoystick();
                }
            }
            else
            {
                joystickTimer.Interval = 1000;
            }
        }

        /// <summary>
        /// Scales the pan and tilt channel values by Int16.MaxValue, so 0.5 gives 16383, and sends
        /// MOVE_SPEED only when either differs from the last joystick values, so a still stick
        /// sends nothing.
        /// </summary>
        public void ParseJoystick()
        {
            double pan = Joystick.Channels[(int)Joystick.Actions.MOVE_PAN].value;
            double tilt = Joystick.Channels[(int)Joystick.Actions.MOVE_TILT].value;
            double roll = Joystick.Channels[(int)Joystick.Actions.MOVE_ROLL].value;

            Int16 value1 = (Int16)(pan * Int16.MaxValue);
            Int16 value2 = (Int16)(tilt * Int16.MaxValue);

            if (joystick_prev_value1 != value1 || joystick_prev_value2 != value2)
            {
                joystick_prev_value1 = value1;
                joystick_prev_value2 = value2;
                NetworkHelper.SendBinaryCommand(
                    (byte)NetworkHelper.CommandsBinary.MOVE_SPEED,
                    0,
                    value1,
                    value2,
                    0
                );
            }
        }

        /// <summary>
        /// Handles joystick buttons. Most triggers act only on press, when state is true; the
        /// optical zoom triggers also send 0 on release to stop zooming. Each action shows a short
        /// overlay message and sends the same command as the matching on-screen control.
        /// </summary>
        private void Joystick_onTriggerChanged(int id, bool state)
        {
            switch (id)
            {
                case (int)Joystick.Triggers.CAMERA_MODE_TOGGLE:
                    if (state)
                    {
                        switch (camera_mode)
                        {
                            case "video":
                                Status.overlay.ShowQuickMessage("Set photo mode");
                                NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"photo\"}");
                                break;
                            case "photo":
                                Status.overlay.ShowQuickMessage("Set video mode");
                                NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}");
                                break;
                        }
                    }
                    break;

                case (int)Joystick.Triggers.REC_SHOT:
                    if (state)
                    {
                        switch (camera_mode)
                        {
                            case "video":
                                if (recordActive)
                                {
                                    Status.overlay.ShowQuickMessage("Recording stop");
                                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}");
                                }
                                else
                                {
                                    Status.overlay.ShowQuickMessage("Recording start");
                                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}");
                                }
                                break;
                            case "photo":
                                Status.overlay.ShowQuickMessage("Shot");
                                NetworkHelper.SendString("!{\"cmd\":\"shot\"}");
                                break;
                        }
                    }
                    break;

                case (int)Joystick.Triggers.FOCUS_MODE:
                    if (state)
                    {
                        // The toggle depends on camera_model: the first three model strings switch
                        // between AF and MF, the fourth between AF and Inf; for any other focus
                        // type or model nothing is sent.
                        switch (camera_model)
                        {
                            case "DJI Osmo (X3)":
                            case "DJI Osmo Pro (X5)":
                            case "DJI Osmo RAW (X5R)":
                                if (focus_type_str == "AF")
                                {
                                    Status.overlay.ShowQuickMessage("Set manual focus");
                                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"mf\"}");
                                }
                                if (focus_type_str == "MF")
                                {
                                    Status.overlay.ShowQuickMessage("Set auto focus");
                                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"af\"}");
                                }
                                break;
                            case "DJI Osmo+ (Z3)":
                                if (focus_type_str == "AF")
                                {
                                    Status.overlay.ShowQuickMessage("Set Infinite focus");
                                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"inf\"}");
                                }
                                if (focus_type_str == "Inf")
                                {
                                    Status.overlay.ShowQuickMessage("Set auto focus");
                                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"af\"}");
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    break;
                case (int)Joystick.Triggers.OPTICAL_ZOOM_IN:
                    if (state)
                    {
                        Status.overlay.ShowQuickMessage("Optical zoom in");
                    }
                    NetworkHelper.SendBinaryCommand(
                        (byte)NetworkHelper.CommandsBinary.ZOOM,
                        (byte)NetworkHelper.HardwareCommandZoom.OPTICAL,
                        (short)((state) ? 1 : 0),
                        0,
                        0
                    );
                    break;

                case (int)Joystick.Triggers.OPTICAL_ZOOM_OUT:
                    if (state)
                    {
                        Status.overlay.ShowQuickMessage("Optical zoom out");
                    }
                    NetworkHelper.SendBinaryCommand(
                        (byte)NetworkHelper.CommandsBinary.ZOOM,
                        (byte)NetworkHelper.HardwareCommandZoom.OPTICAL,
                        (short)((state) ? -1 : 0),
                        0,
                        0
                    );
                    break;

                case (int)Joystick.Triggers.CENTER_POSITION:
                    if (state)
                    {
                        // Chooses by current pan: within 30 of zero it goes to selfie, otherwise
                        // back to normal, so repeated presses alternate.
                        if (Math.Abs(Status.current_pan) < 30)
                        {
                            Status.overlay.ShowQuickMessage("Selfie position");
                            NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"selfie\"}");
                        }
                        else
                        {
                            Status.overlay.ShowQuickMessage("Center position");
                            NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"normal\"}");
                        }
                    }
                    break;
                case (int)Joystick.Triggers.POSITION_LOCK:
                    if (state)
                    {
                        // Toggles from the last reported lock byte: 0 sends lock, anything else
                        // unlock.
                        if (orientation_lock == 0)
                        {
                            Status.overlay.ShowQuickMessage("Orientation lock");
                            NetworkHelper.SendString("!{\"cmd\":\"orientation\",\"param\":\"lock\"}");
                        }
                        else
                        {
                            Status.overlay.ShowQuickMessage("Orientation unlock");
                            NetworkHelper.SendString("!{\"cmd\":\"orientation\",\"param\":\"unlock\"}");
                        }
                    }
                    break;

                default:
                    break;
            }
        }
    }
}
