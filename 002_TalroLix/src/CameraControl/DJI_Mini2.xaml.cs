/*
 * Drives a WPF overlay for a drone camera: it turns incoming telemetry into on-screen state and
 * turns mouse, keyboard and button input into commands sent through NetworkHelper. Text telemetry
 * arrives in Parse as comma-separated key=value pairs, each also forwarded to an open settings
 * window, while ParseBinary decodes fixed-offset little-endian packets for gimbal, exposure,
 * focus, attitude and histogram data. Both hand their UI work to the dispatcher, and Parse sets
 * UI_locked so the combo and slider handlers do not echo values back as commands. Two timers blink
 * the record and focus indicators, and Close stops the record timer when the control unloads.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Media;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;


namespace TalroLix.CameraControl
{
    /// <summary>
    /// Логика взаимодействия для DJI_Mini2.xaml
    /// </summary>
    public partial class DJI_Mini2 : UserControl, CameraControlInterface
    {
        /// <summary>
        /// The value of data[1] in a binary packet selects the branch in ParseBinary: 0 carries
        /// gimbal angles, exposure flags, focus and attitude fields, and 1 carries histogram
        /// samples. Any other value matches neither branch, so that packet only refreshes the
        /// telemetry timestamp.
        /// </summary>
        public enum TelemetryTypes { BINARY_TELEMETRY1 = 0, BINARY_TELEMETRY2 = 1 }
        /// <summary>
        /// Photo shutter choices, from long exposures written with a trailing double quote down to
        /// short fractions. UserControl_Loaded copies them into actionComboShutterPhoto in this
        /// order. The "shutter_set" telemetry key selects an entry by its text, so each string has
        /// to match what the remote side reports. The double quote is escaped by
        /// ActionComboSelectionChanged before the value is placed in the JSON command.
        /// </summary>
        public string[] ShutterPhotoOptions = new string[]{ "30\"", "25\"", "20\"", "15\"", "10\"", "9\"",
                                                            "8\"", "7\"", "6\"", "5\"", "4\"", "3.2\"", "3\"", "2.5\"", "2\"", "1.6\"", "1.3\"", "1\"",
                                                            "1/1.25", "1/1.67", "1/2", "1/2.5", "1/3", "1/4", "1/5", "1/6.25", "1/8", "1/10", "1/12.5", "1/15", "1/20", "1/25", "1/30", "1/40", "1/50", "1/60", "1/80", "1/100", "1/120", "1/160", "1/200", "1/240", "1/320", "1/400", "1/500", "1/640", "1/800",
                                                            "1/1000", "1/1250", "1/1600", "1/2000", "1/2500", "1/3200", "1/4000", "1/5000", "1/6400", "1/8000" };

        /// <summary>
        /// Video shutter choices, filled into actionComboShutterVideo. Because "shutter_set" writes
        /// the same value to both combos, a value present in both lists, such as "1/100", is
        /// selected in whichever combo the current camera mode shows.
        /// </summary>
        public string[] ShutterVideoOptions = new string[]{ "1/25", "1/30", "1/40", "1/50", "1/60", "1/80", "1/100", "1/120", "1/160", "1/200", "1/240", "1/320", "1/400", "1/500", "1/640", "1/800",
                                                            "1/1000", "1/1250", "1/1600", "1/2000", "1/2500", "1/3200", "1/4000", "1/5000", "1/6400", "1/8000" };
        /// <summary>
        /// Fires every 500 ms on a thread-pool thread, so Rectimer_Elapsed marshals to the
        /// dispatcher before it blinks the record dot and clears a stale histogram. Close stops,
        /// disposes and nulls it, which also makes a second Close call do nothing.
        /// </summary>
        private System.Timers.Timer rectimer;

        /// <summary>
        /// Given '.' as its decimal separator in the constructor, so the battery voltage text and
        /// the focus point coordinates sent by onMouseDownUniversal use a dot whatever culture the
        /// machine runs under.
        /// </summary>
        private NumberFormatInfo nfi = new NumberFormatInfo();
        /// <summary>
        /// Blinks focus_point_rect every 300 ms while ShowFocusing reports focusing in progress. It
        /// is created stopped in the constructor, and both ShowFocusing and the MF branch of
        /// ParseBinary stop it again.
        /// </summary>
        private DispatcherTimer focusTimer;
        public PlayerWindow player;
        private DJI_Mini2_SettingsWindow settingsWindow;
        /// <summary>
        /// Screen position where a relative drag began. Zero in both coordinates means no drag is
        /// under way; onMouseMoveUniversal sends gimbal rates only when both are non-zero, and
        /// onMouseUpUniversal resets them.
        /// </summary>
        private double startX = 0;
        private double startY = 0;
        /// <summary>
        /// Pointer modes. Of these, the mouse handlers in this control act only on RELATIVE, where
        /// dragging moves the gimbal, and SET_FOCUS, where the next click picks a focus point.
        /// </summary>
        public enum MoveType : int { NONE = 0, ABSOLUTE = 1, RELATIVE = 2, POINTTOCENTER = 3, SET_EXPOSURE = 4, SET_FOCUS = 5, SET_TRACKING_AREA = 6 }
        private MoveType mouseMoveType = MoveType.RELATIVE;

        /// <summary>
        /// Saved by the af_set_button case just before the mode switches to SET_FOCUS.
        /// </summary>
        private MoveType prevMouseMoveType = MoveType.RELATIVE;
        /// <summary>
        /// Last pan and tilt rates sent by a mouse drag. onMouseMoveUniversal sends a new command
        /// only when either one differs, so pointer moves that round to the same integers add no
        /// traffic.
        /// </summary>
        private short prev_value1 = 0;
        private short prev_value2 = 0;
        /// <summary>
        /// Written only by ParseBinary from the record bits of the exposure byte, and true only in
        /// the "REC" state, not while recording starts or stops. The rec_time case of Parse,
        /// Rectimer_Elapsed, the record icons and the REC_SHOT key all read it.
        /// </summary>
        public bool recordActive = false;
        public bool recordStatusShow = false;
        public bool photoStatusShow = false;
        /// <summary>
        /// True while code rather than the user changes combo or slider values, so
        /// ActionComboSelectionChanged and ActionSlider_ValueChanged return early and nothing is
        /// sent back. It starts true and stays true until the end of UserControl_Loaded, and Parse
        /// holds it for the whole of each message.
        /// </summary>
        private bool UI_locked = true;
        private string focus_type_str = "";
        private Histogram histogram;
        private double histogramTimestamp = 0;
        /// <summary>
        /// Slider currently under the mouse, set on MouseEnter and cleared on MouseLeave. mf_slider
        /// and angle360_slider send commands only while hovered, and ParseBinary skips overwriting
        /// mf_slider while it is hovered, so incoming telemetry and the user's drag do not fight
        /// over the value.
        /// </summary>
        private FormattedSlider Slider_locked = null;
        /// <summary>
        /// Last focusing byte handled by ShowFocusing, which ignores a repeated value so the blink
        /// timer is not restarted by every packet.
        /// </summary>
        private byte focusing_prev_state = 0;
        private double zoom_max = 0;
        /// <summary>
        /// Last "camera_mode" value from Parse. The REC_SHOT and PHOTO_VIDEO keys act only on
        /// "video" or "photo"; any other value, including the initial empty string, makes them do
        /// nothing.
        /// </summary>
        private string camera_mode = "";

        // drone coords
        double drone_heading = 0;
        /// <summary>
        /// Home, current and zero-point coordinates as parsed from text telemetry. A pair of exact
        /// zeros is read as unknown: ShowHomeHeading hides the home arrow for a (0, 0) home, and
        /// ShowZeroHeading hides the zero-point arrow when either the zero point or the current
        /// position is (0, 0).
        /// </summary>
        double gps_home_lat = 0;
        double gps_home_lng = 0;
        double gps_lat = 0;
        double gps_lng = 0;
        double gps_zero_lat = 0;
        double gps_zero_lng = 0;

        /// <summary>
        /// Waypoint progress values, shown in pairs. When one key arrives its field is redrawn with
        /// the last known value of its partner, so wp_distance=120 after wp_distance_total=500
        /// shows "120m / 500m".
        /// </summary>
        int wp_distance = 0;
        int wp_distance_total = 0;
        int wp_time = 0;
        int wp_time_total = 0;
        int wp_point = 0;
        int wp_point_total = 0;

        // drone movement vars
        PanelControl sidePanel = null;
        /// <summary>
        /// Keyboard rate fractions, each scaled by UInt16.MaxValue into an Int16 before sending.
        /// Pan and tilt use ±0.1 and the four flight axes ±0.5; 0.5 × 65535 = 32767.5 truncates to
        /// 32767, the Int16 maximum. Each key event resends every value of its group, so held keys
        /// on different axes combine.
        /// </summary>
        private double pan_speed_keyboard = 0;
        private double tilt_speed_keyboard = 0;
        private double lr_speed_keyboard = 0;
        private double ud_speed_keyboard = 0;
        private double fb_speed_keyboard = 0;
        private double yaw_speed_keyboard = 0;

        public string settingsWindowLastTab = "";

        public DJI_Mini2(PlayerWindow player)
        {
            this.player = player;
            InitializeComponent();

            // The histogram is sized from the Width and Height of histogram_grid, which exist only
            // once InitializeComponent has loaded the markup, so this has to follow that call.
            histogram = new Histogram(histogram_grid.Width, histogram_grid.Height);
            this.histogram_grid.Children.Add(histogram);

            // The record timer starts here at construction, before the control is loaded, and runs
            // until Close.
            this.rectimer = new System.Timers.Timer(500);
            this.rectimer.Elapsed += new System.Timers.ElapsedEventHandler(Rectimer_Elapsed);
            this.rectimer.Start();

            // Created but not started; ShowFocusing starts it when focusing begins and stops it
            // when focusing ends.
            this.focusTimer = new DispatcherTimer();
            this.focusTimer.Tick += FocusTimer_Tick;
            this.focusTimer.Interval = new TimeSpan(0, 0, 0, 0, 300);

            this.nfi.NumberDecimalSeparator = ".";

            // sidePanel shows and hides ControlBlockRight; onMouseMoveUniversal opens it when the
            // pointer comes within sidePanel.size of the overlay's right edge and closes it
            // otherwise.
            this.sidePanel = new PanelControl(PanelControl.Type.Vertical, 180, 20, this.ControlBlockRight);
            this.sidePanel.donthide = false;

            // Flight, remote-control and waypoint blocks start hidden; the "pro_mode" and
            // "ctrl_app_en" telemetry keys reveal them.
            this.flight_block.Visibility = Visibility.Hidden;
            this.remotecontrol_block.Visibility = Visibility.Hidden;
            this.waypoints_block_container.Visibility = Visibility.Hidden;

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The shutter combos are filled under UI_locked, so any selection event raised while
            // items are added sends nothing; releasing the lock afterwards is what enables user
            // changes to reach the camera.
            UI_locked = true;
            foreach (string data in ShutterPhotoOptions)
            { actionComboShutterPhoto.Items.Add(data); }

            foreach (string data in ShutterVideoOptions)
            { actionComboShutterVideo.Items.Add(data); }

            UI_locked = false;

            // The SizeAll cursor matches the default RELATIVE drag mode; af_set_button switches it
            // to Cross and onMouseDownUniversal restores it after the focus click.
            player.Cursor = Cursors.SizeAll;

            // adjust view for 16/10 displays + overlay offset for osd
            player.SetVideoOffset(0, 40, 0, 40);
            player.SetBgColor(Brushes.Black);

            // OSD and alert visibility are restored from the values kept in Status, so the last
            // choice survives the control being rebuilt; both toggles write the new state back.
            ToggleOsd(Status.show_telemetry);
            ToggleAlerts(Status.show_alerts);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unloading stops and disposes the record timer through Close.
            this.Close();
        }

        /// <summary>
        /// Each tick flips the focus frame between Visible and Hidden, so with the 300 ms interval
        /// one full blink takes 600 ms. Hidden, unlike Collapsed, keeps the frame's layout space,
        /// so nothing around it shifts.
        /// </summary>
        private void FocusTimer_Tick(object sender, EventArgs e)
        {
            if (this.focus_point_rect.Visibility != Visibility.Visible)
            {
                this.focus_point_rect.Visibility = Visibility.Visible;
            }
            else
            {
                this.focus_point_rect.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Applies one text telemetry message such as "camera_mode=video,iso=100,battery_level=40"
        /// to the UI. Keys this switch does not know are still passed to the settings window and
        /// otherwise ignored. Values are displayed mostly as received; numeric ones are parsed
        /// inside try blocks so a bad value leaves the previous display in place.
        /// </summary>
        public void Parse(byte[] data)
        {
            // A null or empty buffer returns before the telemetry timestamp is refreshed, so it
            // does not count as a sign of life.
            if (data == null) { return; }
            if (data.Length == 0) { return; }

            // Stamped on arrival, before waiting for the dispatcher; the binary path writes the
            // same shared timestamp.
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            // Dispatcher.Invoke is synchronous, so the receiving thread blocks until every key in
            // the message has been applied to the UI.
            Application.Current.Dispatcher.Invoke(() =>
            {
                UI_locked = true;
                // Values cannot contain commas, since the split happens before any key is looked
                // at. Empty pieces from doubled or trailing commas, as in "a=1,,b=2,", are skipped
                // below.
                string[] parts = Encoding.ASCII.GetString(data).Split(',');
                foreach (string part in parts)
                {
                    if (String.IsNullOrEmpty(part)) { continue; }
                    // Only the first two pieces are used, so "k=a=b" yields value "a", and a piece
                    // without '=' is dropped.
                    string[] subparts = part?.Split('=');
                    if (subparts.Length >= 2)
                    {
                        string key = subparts[0];
                        string value = subparts[1];

                        // Every key goes to the settings window first, when one is open, including
                        // keys the switch below ignores.
                        this.settingsWindow?.Parse(key, value);

                        switch (key)
                        {
                            case "camera_model":
                                value_camera_model.Text = value;
                                break;
                            // Only "video" and "photo" show their blocks; any other mode hides
                            // both info blocks, both button sets and both shutter combos and dims
                            // both mode icons to 0.3.
                            case "camera_mode":
                                value_cameramode.Text = value;
                                camera_mode = value;
                                this.block_videoinfo.Visibility = (value == "video") ? Visibility.Visible : Visibility.Collapsed;
                                this.block_photoinfo.Visibility = (value == "photo") ? Visibility.Visible : Visibility.Collapsed;
                                this.camera_mode_video.Opacity = (value == "video") ? 1 : 0.3;
                                this.camera_mode_photo.Opacity = (value == "photo") ? 1 : 0.3;
                                this.shot_buttons.Visibility = (value == "photo") ? Visibility.Visible : Visibility.Collapsed;
                                this.rec_buttons.Visibility = (value == "video") ? Visibility.Visible : Visibility.Collapsed;
                                this.actionComboShutterPhoto.Visibility = (value == "photo") ? Visibility.Visible : Visibility.Collapsed;
                                this.actionComboShutterVideo.Visibility = (value == "video") ? Visibility.Visible : Visibility.Collapsed;
                                break;
                            // An empty value means no card: the no-card message replaces the
                            // free-space text.
                            case "sd":
                                value_sdfree.Text = value;
                                if (value == "")
                                {
                                    nosd_message.Visibility = Visibility.Visible;
                                    sd_message.Visibility = Visibility.Hidden;
                                    value_sdfree.Visibility = Visibility.Hidden;
                                }
                                else
                                {
                                    nosd_message.Visibility = Visibility.Hidden;
                                    sd_message.Visibility = Visibility.Visible;
                                    value_sdfree.Visibility = Visibility.Visible;
                                }
                                break;
                            case "shots_left":
                                value_photoleft.Text = value;
                                break;
                            case "rec_time_left":
                                value_rectimeleft.Text = value;
                                break;
                            // When recording, the second timer label is shown; when not, it is
                            // hidden only if it is not already Collapsed, so a Collapsed label
                            // stays Collapsed until recording starts.
                            case "rec_time":
                                value_rectime.Text = value;
                                value_rectime2.Text = value;
                                if (recordActive)
                                {
                                    if (this.value_rectime2.Visibility == Visibility.Visible) { break; }
                                    this.value_rectime2.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    if (this.value_rectime2.Visibility == Visibility.Collapsed) { break; }
                                    this.value_rectime2.Visibility = Visibility.Hidden;
                                }
                                break;
                            case "rec_state":
                                value_recstate.Text = value;
                                break;
                            // The value is divided by 1000 and shown with one decimal, e.g.
                            // "12345" gives "12.3V". A value that does not parse leaves v at 0,
                            // which hides the label.
                            case "voltage":
                                UInt16 v = 0;
                                try
                                {
                                    v = Convert.ToUInt16(value);
                                }
                                catch { }
                                double voltage = v / 1000.0;
                                value_batteryvoltage.Text = voltage.ToString("F1", nfi) + "V";
                                value_batteryvoltage.Visibility = (v > 0) ? Visibility.Visible : Visibility.Collapsed;
                                break;
                            // The tooltip shows the raw text with "mA" appended, whether or not it
                            // parses.
                            case "current":
                                try
                                {
                                    Int16 c = Convert.ToInt16(value);
                                }
                                catch { }
                                value_batteryvoltage.ToolTip = value + "mA";
                                break;
                            // The bar width is the level as a fraction of MaxWidth, e.g. 40 gives
                            // 0.4 × MaxWidth in orange; 50 and below is orange and 15 and below
                            // red. An unparsable value leaves temp at 0, giving an empty red bar
                            // while the text still shows the raw value.
                            case "battery_level":
                                UInt16 temp = 0;
                                try
                                {
                                    temp = Convert.ToUInt16(value);
                                }
                                catch { }
                                this.value_batterylevel.Text = value + "%";

                                this.battery_level_rect_value.Text = value + "%";
                                this.battery_level_rect.Width = (temp / 100.0) * battery_level_rect.MaxWidth;

                                Brush rectColor = Brushes.Green;
                                if (temp <= 50) { rectColor = Brushes.Orange; }
                                if (temp <= 15) { rectColor = Brushes.Red; }
                                this.battery_level_rect.Fill = rectColor;

                                Brush tempColor = Brushes.LightGreen;
                                if (temp <= 50) { tempColor = Brushes.Orange; }
                                if (temp <= 15) { tempColor = Brushes.Red; }
                                this.value_batterylevel.Foreground = tempColor;
                                break;
                            // "0.0" is skipped, so the previous temperature text stays on screen.
                            case "battery_temp":
                                if (value != "0.0")
                                {
                                    this.value_batterytemp.Text = value + "℃";
                                }
                                break;
                            case "shot_mode":
                                this.value_photomode.Text = value;
                                break;
                            case "resolution":
                                this.value_resolution.Text = value;
                                break;
                            case "framerate":
                                this.value_fps.Text = value;
                                break;
                            case "shutter":
                                this.value_shutter.Text = value;
                                break;
                            // Both combos receive the value, though only the one matching the
                            // camera mode is visible; UI_locked keeps these changes from being
                            // sent back.
                            case "shutter_set":
                                this.actionComboShutterPhoto.SelectedValue = value;
                                this.actionComboShutterVideo.SelectedValue = value;
                                break;
                            case "iso":
                                value_iso.Text = value;
                                break;
                            case "iso_set":
                                Common.SetComboValue(this.actionComboISO, value);
                                break;
                            case "ev":
                                this.value_ev.Text = value;
                                Common.SetComboValue(this.actionComboEV, value);
                                break;
                            case "image_mode":
                                value_vmode.Text = value;
                                Common.SetComboValue(this.actionComboVideomode, value);
                                break;
                            case "color_mode":
                                Common.SetComboValue(this.actionComboColor, value);
                                break;
                            case "wb":
                                value_wbmode.Text = value;
                                Common.SetComboValue(this.actionComboWb, value);
                                break;
                            // The custom WB slider is set under UI_locked, so this update does not
                            // trigger a new "wb custom" command; a value that does not fit Int16
                            // leaves the slider where it was.
                            case "wb_temp":
                                value_wb.Text = value + "K";
                                this.wbCustomValue.Text = value + "K";
                                try
                                {
                                    this.actionSliderCustomWB.Value = Convert.ToInt16(value);
                                }
                                catch { }
                                break;
                            case "dzoom":
                                this.dzoomField.Text = value;
                                break;
                            // Parsed with Status.nfi and stored in zoom_max; a bad value keeps the
                            // previous maximum.
                            case "dzoom_max":
                                try
                                {
                                    zoom_max = Convert.ToDouble(value, Status.nfi);
                                }
                                catch { }
                                break;
                            case "gps_fix":
                                gps_fix_field.Text = value.ToString();
                                break;
                            case "gps_sat_count":
                                gps_sat_count_field.Text = value.ToString();
                                break;
                            // Coordinates are parsed with Status.nfi and shown to 8 decimals; a
                            // parse failure keeps both the stored value and its text. These stored
                            // values feed the (0, 0) checks in ShowHomeHeading and
                            // ShowZeroHeading.
                            case "gps_lat":
                                try
                                {
                                    gps_lat = Convert.ToDouble(value, Status.nfi);
                                    this.drone_gps_lat_field.Text = gps_lat.ToString("F8", Status.nfi);
                                }
                                catch { }
                                break;
                            case "gps_lng":
                                try
                                {
                                    gps_lng = Convert.ToDouble(value, Status.nfi);
                                    this.drone_gps_lng_field.Text = gps_lng.ToString("F8", Status.nfi);
                                }
                                catch { }
                                break;
                            case "gps_home_lat":
                                try
                                {
                                    gps_home_lat = Convert.ToDouble(value, Status.nfi);
                                    this.home_gps_lat_field.Text = gps_home_lat.ToString("F8", Status.nfi);
                                }
                                catch { }
                                break;
                            case "gps_home_lng":
                                try
                                {
                                    gps_home_lng = Convert.ToDouble(value, Status.nfi);
                                    this.home_gps_lng_field.Text = gps_home_lng.ToString("F8", Status.nfi);
                                }
                                catch { }
                                break;
                            case "zero_lat":
                                try
                                {
                                    gps_zero_lat = Convert.ToDouble(value, Status.nfi);
                                    this.zeropoint_gps_lat_field.Text = gps_zero_lat.ToString("F8", Status.nfi);
                                }
                                catch { }
                                break;
                            case "zero_lng":
                                try
                                {
                                    gps_zero_lng = Convert.ToDouble(value, Status.nfi);
                                    this.zeropoint_gps_lng_field.Text = gps_zero_lng.ToString("F8", Status.nfi);
                                }
                                catch { }
                                break;
                            // "1" swaps the takeoff buttons for the landing and return-home
                            // buttons; each exists twice in the markup and both copies are
                            // switched together.
                            case "in_flight":
                                if (value == "1")
                                {
                                    this.takeoff_button.Visibility = Visibility.Hidden;
                                    this.takeoff_button2.Visibility = Visibility.Hidden;
                                    this.landing_buttons.Visibility = Visibility.Visible;
                                    this.landing_buttons2.Visibility = Visibility.Visible;
                                    this.rth_buttons.Visibility = Visibility.Visible;
                                    this.rth_buttons2.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    this.takeoff_button.Visibility = Visibility.Visible;
                                    this.takeoff_button2.Visibility = Visibility.Visible;
                                    this.landing_buttons.Visibility = Visibility.Hidden;
                                    this.landing_buttons2.Visibility = Visibility.Hidden;
                                    this.rth_buttons.Visibility = Visibility.Hidden;
                                    this.rth_buttons2.Visibility = Visibility.Hidden;
                                }
                                break;
                            case "flight_mode":
                                this.flight_mode_value.Text = value;
                                break;
                            case "ftime_left":
                                // A non-numeric value is skipped here and in the wp_* cases, like
                                // the guarded cases nearby.
                                if (!Int32.TryParse(value, out int time)) { break; }
                                this.flight_time_left_value.Text = Common.makeTimeMinSec(time);
                                break;
                            // Shown with one decimal and "m" in two places; a bad value changes
                            // neither.
                            case "zero_distance":
                                double z_distance = 0;
                                try
                                {
                                    z_distance = Double.Parse(value, Status.nfi);
                                    this.zp_distance_field.Text = z_distance.ToString("F1", Status.nfi) + "m";
                                    this.zp_distance_field2.Text = z_distance.ToString("F1", Status.nfi) + "m";
                                }
                                catch { }
                                break;
                            // The arrow shows the zero point's bearing relative to the drone's
                            // nose: zero heading 120 and drone_heading 90 rotate it by 30.
                            // drone_heading comes from the latest binary packet, so it is 0 until
                            // one arrives.
                            case "zero_heading":
                                double z_heading = 0;
                                try
                                {
                                    z_heading = Double.Parse(value, Status.nfi);
                                    this.ShowZeroHeading(z_heading - drone_heading);
                                }
                                catch { }
                                break;
                            case "home_distance":
                                double h_distance = 0;
                                try
                                {
                                    h_distance = Double.Parse(value, Status.nfi);
                                    this.home_distance_field.Text = h_distance.ToString("F1", Status.nfi) + "m";
                                    this.home_distance_field2.Text = h_distance.ToString("F1", Status.nfi) + "m";
                                }
                                catch { }
                                break;
                            // Same relative rotation as zero_heading, applied to the home arrow.
                            case "home_heading":
                                double h_heading = 0;
                                try
                                {
                                    h_heading = Double.Parse(value, Status.nfi);
                                    this.ShowHomeHeading(h_heading - drone_heading);
                                }
                                catch { }
                                break;
                            case "alt":
                                double alt = 0;
                                try
                                {
                                    alt = Double.Parse(value, Status.nfi);
                                    this.altitude_field.Text = alt.ToString("F1", Status.nfi) + "m";
                                    this.altitude_field2.Text = alt.ToString("F1", Status.nfi) + "m";
                                }
                                catch { }
                                break;
                            // The downward altitude block appears only for 0.1 < value ≤ 8, e.g.
                            // 3.2 shows it while 0.1 or 9 hides it.
                            case "alt2":
                                double d_alt = 0;
                                try
                                {
                                    d_alt = Double.Parse(value, Status.nfi);
                                    this.downward_field.Text = d_alt.ToString("F1", Status.nfi) + "m";
                                    altitude_block.Visibility = (d_alt > 0.1 && d_alt <= 8) ? Visibility.Visible : Visibility.Hidden;

                                }
                                catch { }
                                break;
                            // pro_mode and ctrl_app_en both set flight_block and
                            // waypoints_block_container, so whichever key comes later in a message
                            // wins; remotecontrol_block follows only pro_mode.
                            case "pro_mode":
                                if (value == "1")
                                {
                                    this.flight_block.Visibility = Visibility.Visible;
                                    this.remotecontrol_block.Visibility = Visibility.Visible;
                                    this.waypoints_block_container.Visibility = Visibility.Visible;

                                }
                                else
                                {
                                    this.flight_block.Visibility = Visibility.Hidden;
                                    this.remotecontrol_block.Visibility = Visibility.Hidden;
                                    this.waypoints_block_container.Visibility = Visibility.Hidden;
                                }
                                break;
                            // "1" colours the RC indicator light green; any other value orange.
                            case "ctrl_rc_en":
                                {
                                    this.drone_control_rc_enabled.Foreground = (value == "1") ? Brushes.LightGreen : Brushes.Orange;
                                    break;
                                }
                            // "1" shows the enabled indicator, and clicking it sends control_app
                            // 0; otherwise the disabled indicator shows, and clicking it sends 1.
                            case "ctrl_app_en":
                                if (value == "1")
                                {
                                    this.drone_control_app_enabled.Visibility = Visibility.Visible;
                                    this.drone_control_app_disabled.Visibility = Visibility.Hidden;
                                    this.flight_block.Visibility = Visibility.Visible;
                                    this.waypoints_block_container.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    this.drone_control_app_enabled.Visibility = Visibility.Hidden;
                                    this.drone_control_app_disabled.Visibility = Visibility.Visible;
                                    this.flight_block.Visibility = Visibility.Hidden;
                                    this.waypoints_block_container.Visibility = Visibility.Hidden;
                                }
                                break;
                            // Collapsed rather than Hidden, so the waypoint area gives up its
                            // layout space when waypoints are unsupported.
                            case "wp_supported":
                                this.waypoints_block_out_container.Visibility = (value == "1") ? Visibility.Visible : Visibility.Collapsed;
                                break;
                            case "wp_distance":
                                if (!Int32.TryParse(value, out int wp_distance_v)) { break; }
                                wp_distance = wp_distance_v;
                                this.wp_distance_field.Text = wp_distance.ToString() + "m / " + wp_distance_total.ToString() + "m";
                                break;
                            case "wp_distance_total":
                                if (!Int32.TryParse(value, out int wp_distance_total_v)) { break; }
                                wp_distance_total = wp_distance_total_v;
                                this.wp_distance_field.Text = wp_distance.ToString() + "m / " + wp_distance_total.ToString() + "m";
                                break;
                            case "wp_time":
                                if (!Int32.TryParse(value, out int wp_time_v)) { break; }
                                wp_time = wp_time_v;
                                this.wp_time_field.Text = Common.makeTimeMinSec(wp_time) + " / " + Common.makeTimeMinSec(wp_time_total);
                                break;
                            case "wp_time_total":
                                if (!Int32.TryParse(value, out int wp_time_total_v)) { break; }
                                wp_time_total = wp_time_total_v;
                                this.wp_time_field.Text = Common.makeTimeMinSec(wp_time) + " / " + Common.makeTimeMinSec(wp_time_total);
                                break;
                            // With a positive total the field reads "3 / 10"; with a total of 0 or
                            // less it shows the point number alone.
                            case "wp_point":
                                if (!Int32.TryParse(value, out int wp_point_v)) { break; }
                                wp_point = wp_point_v;
                                if (wp_point_total > 0)
                                {
                                    this.wp_point_field.Text = wp_point.ToString() + " / " + wp_point_total.ToString();
                                }
                                else
                                {
                                    this.wp_point_field.Text = wp_point.ToString();
                                }
                                break;
                            case "wp_point_total":
                                if (!Int32.TryParse(value, out int wp_point_total_v)) { break; }
                                wp_point_total = wp_point_total_v;
                                if (wp_point_total > 0)
                                {
                                    this.wp_point_field.Text = wp_point.ToString() + " / " + wp_point_total.ToString();
                                }
                                else
                                {
                                    this.wp_point_field.Text = wp_point.ToString();
                                }
                                break;
                            case "wp_loading":
                                if (value == "1")
                                {
                                    this.wp_loading_msg.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    this.wp_loading_msg.Visibility = Visibility.Hidden;
                                }
                                break;
                            case "wp_active":
                                if (value == "1")
                                {
                                    this.waypoints_inactive_block.Visibility = Visibility.Hidden;
                                    this.waypoints_active_block.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    this.waypoints_active_block.Visibility = Visibility.Hidden;
                                    this.waypoints_inactive_block.Visibility = Visibility.Visible;
                                }
                                break;
                            case "wp_paused":
                                if (value == "1")
                                {
                                    this.wp_pause_button.Visibility = Visibility.Hidden;
                                    this.wp_resume_button.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    this.wp_pause_button.Visibility = Visibility.Visible;
                                    this.wp_resume_button.Visibility = Visibility.Hidden;
                                }
                                break;
                            // A named mission shows a start button labelled with the name in
                            // quotes; an empty name shows the choose button, which opens the
                            // waypoints tab.
                            case "wp_name":
                                if (!string.IsNullOrEmpty(value))
                                {
                                    this.wp_start_button.Visibility = Visibility.Visible;
                                    this.wp_choose_button.Visibility = Visibility.Hidden;
                                    this.wp_start_button.Content = "Start \"" + value + "\"";
                                }
                                else
                                {
                                    this.wp_start_button.Visibility = Visibility.Hidden;
                                    this.wp_choose_button.Visibility = Visibility.Visible;
                                    this.wp_start_button.Content = "Start";
                                }
                                break;
                            case "wp_cname":
                                // Surrounding whitespace is trimmed before display.
                                this.wp_name_field.Text = value.Trim();
                                break;
                            // While landing is "1", both landing buttons give way to the cancel
                            // buttons; "rth" below works the same way for return home.
                            case "landing":
                                if (value == "1")
                                {
                                    this.landing_button.Visibility = Visibility.Hidden;
                                    this.landing_button2.Visibility = Visibility.Hidden;
                                    this.landing_cancel_button.Visibility = Visibility.Visible;
                                    this.landing_cancel_button2.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    this.landing_button.Visibility = Visibility.Visible;
                                    this.landing_button2.Visibility = Visibility.Visible;
                                    this.landing_cancel_button.Visibility = Visibility.Hidden;
                                    this.landing_cancel_button2.Visibility = Visibility.Hidden;
                                }
                                break;
                            case "rth":
                                if (value == "1")
                                {
                                    this.rth_button.Visibility = Visibility.Hidden;
                                    this.rth_button2.Visibility = Visibility.Hidden;
                                    this.rth_cancel_button.Visibility = Visibility.Visible;
                                    this.rth_cancel_button2.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    this.rth_button.Visibility = Visibility.Visible;
                                    this.rth_button2.Visibility = Visibility.Visible;
                                    this.rth_cancel_button.Visibility = Visibility.Hidden;
                                    this.rth_cancel_button2.Visibility = Visibility.Hidden;
                                }
                                break;
                            // Above 60 the text is white, 60 and below orange, 40 and below red,
                            // e.g. 55 is orange. A value that does not parse leaves rssi_v at 0,
                            // which collapses the signal block.
                            case "rssi_v":
                                int rssi_v = 0;
                                try
                                {
                                    rssi_v = Int32.Parse(value);
                                    this.rssi_video.Text = rssi_v.ToString() + "%";

                                    Brush color = Brushes.White;
                                    if (rssi_v <= 60) { color = Brushes.Orange; }
                                    if (rssi_v <= 40) { color = Brushes.Red; }

                                    this.rssi_video.Foreground = color;
                                }
                                catch { }
                                this.signal_level_block.Visibility = (rssi_v > 0) ? Visibility.Visible : Visibility.Collapsed;
                                break;
                            // 0 hides all assistant camera buttons; otherwise buttons 5 and 6 show
                            // only when the count reaches 5 and 6, so 4 hides both, 5 shows button
                            // 5, and 6 shows both.
                            case "ass_cam_cnt":
                                try
                                {
                                    int value_i = Int32.Parse(value);
                                    if (value_i == 0)
                                    {
                                        this.obstacle_cams_block.Visibility = Visibility.Hidden;
                                    }
                                    else
                                    {
                                        this.obstacle_cams_block.Visibility = Visibility.Visible;
                                        if (value_i < 5)
                                        {
                                            visual_assist_button_5.Visibility = Visibility.Hidden;
                                        }
                                        else
                                        {
                                            visual_assist_button_5.Visibility = Visibility.Visible;
                                        }
                                        if (value_i < 6)
                                        {
                                            visual_assist_button_6.Visibility = Visibility.Hidden;
                                        }
                                        else
                                        {
                                            visual_assist_button_6.Visibility = Visibility.Visible;
                                        }
                                    }
                                }
                                catch { }
                                break;
                            case "ass_cam":
                                // All seven buttons are reset first so exactly one ends up
                                // highlighted; a value outside "0" to "6" leaves the default, so
                                // button 0 is highlighted.
                                this.visual_assist_button_0.Foreground = Brushes.White;
                                this.visual_assist_button_1.Foreground = Brushes.White;
                                this.visual_assist_button_2.Foreground = Brushes.White;
                                this.visual_assist_button_3.Foreground = Brushes.White;
                                this.visual_assist_button_4.Foreground = Brushes.White;
                                this.visual_assist_button_5.Foreground = Brushes.White;
                                this.visual_assist_button_6.Foreground = Brushes.White;

                                this.visual_assist_button_0.Background = Brushes.Transparent;
                                this.visual_assist_button_1.Background = Brushes.Transparent;
                                this.visual_assist_button_2.Background = Brushes.Transparent;
                                this.visual_assist_button_3.Background = Brushes.Transparent;
                                this.visual_assist_button_4.Background = Brushes.Transparent;
                                this.visual_assist_button_5.Background = Brushes.Transparent;
                                this.visual_assist_button_6.Background = Brushes.Transparent;

                                Button b_ass = this.visual_assist_button_0;
                                switch (value)
                                {
                                    case "0":
                                        b_ass = this.visual_assist_button_0;
                                        break;
                                    case "1":
                                        b_ass = this.visual_assist_button_1;
                                        break;
                                    case "2":
                                        b_ass = this.visual_assist_button_2;
                                        break;
                                    case "3":
                                        b_ass = this.visual_assist_button_3;
                                        break;
                                    case "4":
                                        b_ass = this.visual_assist_button_4;
                                        break;
                                    case "5":
                                        b_ass = this.visual_assist_button_5;
                                        break;
                                    case "6":
                                        b_ass = this.visual_assist_button_6;
                                        break;
                                }
                                b_ass.Foreground = Brushes.Black;
                                b_ass.Background = Brushes.Yellow;
                                break;
                            case "rc_battery_level":
                                this.rc_value_battery_level.Text = value + "%";
                                break;
                            case "rc_battery_chrg":
                                this.rc_value_battery_level.Foreground = (value == "0") ? Brushes.White : Brushes.LightGreen;
                                break;
                            case "bandwidth":
                                this.link_bandwidth_field.Text = value + " MHz";
                                break;
                            case "auto_channel":
                                this.link_channel_mode_field.Text = (value == "1") ? "Auto" : "Manual";
                                break;
                            // "dualband" is shown as is; any other band gets " GHz" appended.
                            case "band":
                                this.link_band_field.Text = (value == "dualband") ? value : value + " GHz";
                                break;
                            case "freq":
                                this.link_freq_field.Text = value + " MHz";
                                break;
                            case "drone_status":
                                // Double quotes are stripped before the status list is split and
                                // numbered.
                                this.parseDroneStatus(value.Replace("\"", ""));
                                break;
                            // A value that does not parse breaks out with nothing changed.
                            // Otherwise 104, 134 and 272 highlight their button and any other
                            // number highlights none, while the field and slider still take the
                            // number, e.g. "134°". Any positive value shows the lens block and
                            // hides the digital zoom label.
                            case "angle360":
                                int s_value = 0;
                                try
                                {
                                    s_value = Int32.Parse(value);
                                }
                                catch { break; }

                                switch (s_value)
                                {
                                    case 104:
                                        this.angle360_104_button.Background = Brushes.Yellow;
                                        this.angle360_104_button.Foreground = Brushes.Black;
                                        this.angle360_134_button.Background = Brushes.Black;
                                        this.angle360_134_button.Foreground = Brushes.White;
                                        this.angle360_272_button.Background = Brushes.Black;
                                        this.angle360_272_button.Foreground = Brushes.White;
                                        break;
                                    case 134:
                                        this.angle360_104_button.Background = Brushes.Black;
                                        this.angle360_104_button.Foreground = Brushes.White;
                                        this.angle360_134_button.Background = Brushes.Yellow;
                                        this.angle360_134_button.Foreground = Brushes.Black;
                                        this.angle360_272_button.Background = Brushes.Black;
                                        this.angle360_272_button.Foreground = Brushes.White;
                                        break;
                                    case 272:
                                        this.angle360_104_button.Background = Brushes.Black;
                                        this.angle360_104_button.Foreground = Brushes.White;
                                        this.angle360_134_button.Background = Brushes.Black;
                                        this.angle360_134_button.Foreground = Brushes.White;
                                        this.angle360_272_button.Background = Brushes.Yellow;
                                        this.angle360_272_button.Foreground = Brushes.Black;
                                        break;
                                    default:
                                        this.angle360_104_button.Background = Brushes.Black;
                                        this.angle360_104_button.Foreground = Brushes.White;
                                        this.angle360_134_button.Background = Brushes.Black;
                                        this.angle360_134_button.Foreground = Brushes.White;
                                        this.angle360_272_button.Background = Brushes.Black;
                                        this.angle360_272_button.Foreground = Brushes.White;
                                        break;
                                }

                                if (s_value > 0)
                                {
                                    this.lense_block.Visibility = Visibility.Visible;
                                    this.zoom_mode_digital.Visibility = Visibility.Hidden;
                                }
                                else
                                {
                                    this.lense_block.Visibility = Visibility.Hidden;
                                    this.zoom_mode_digital.Visibility = Visibility.Visible;
                                }

                                this.angle360_field.Text = s_value.ToString() + "°";
                                this.angle360_slider.Value = s_value;
                                break;
                            // Values other than "1" and "360" change nothing, leaving the previous
                            // lens highlight and angle block visibility.
                            case "lense_mode":
                                if (value == "1")
                                {
                                    this.lense_mode_single_button.Background = Brushes.Yellow;
                                    this.lense_mode_single_button.Foreground = Brushes.Black;
                                    this.lense_mode_360_button.Background = Brushes.Black;
                                    this.lense_mode_360_button.Foreground = Brushes.White;
                                    this.angle360_block.Visibility = Visibility.Hidden;
                                }
                                else if (value == "360")
                                {
                                    this.lense_mode_single_button.Background = Brushes.Black;
                                    this.lense_mode_single_button.Foreground = Brushes.White;
                                    this.lense_mode_360_button.Background = Brushes.Yellow;
                                    this.lense_mode_360_button.Foreground = Brushes.Black;
                                    this.angle360_block.Visibility = Visibility.Visible;

                                }
                                break;
                        }
                    }

                }
                // The lock is released only after the whole message, so no value set while parsing
                // reaches the combo or slider handlers.
                UI_locked = false;
            });
        }

        /// <summary>
        /// Decodes one binary packet. Fields up to byte 23 are read without guards, so type-0
        /// packets need at least 24 bytes; focus percentage (bytes 34 to 35) and attitude (36 to
        /// 54) are read in try blocks, so a shorter packet keeps their defaults. Values are
        /// little-endian, low byte first.
        /// </summary>
        public void ParseBinary(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY1)
            {
                byte orientation_lock = data[2];

                // Signed tenths of a degree: bytes 0x2C, 0x01 give 300, shown as 30.0; 0xF6, 0xFF
                // give 65526, which the short cast turns into -10, i.e. -1.0.
                short current_pan = (short)(data[3] + (data[4] << 8));
                short current_tilt = (short)(data[5] + (data[6] << 8));
                short current_dutch = (short)(data[7] + (data[8] << 8));

                Status.current_pan = current_pan / 10.0;
                Status.current_tilt = current_tilt / 10.0;
                Status.current_dutch = current_dutch / 10.0;

                byte exposure = data[9];
                byte live_view_status = data[10];
                byte values_mode = (byte)(data[11]);

                bool shot_makes = false;
                bool shot_busy = false;
                string rec_state_message = "";
                // Recomputed from every packet, so the photo status clears as soon as the busy and
                // shot bits drop.
                photoStatusShow = false;
                // Messages are overwritten in order BUSY, SHOT, then record state. For example
                // exposure 0x48 sets bit 3 (SHOT) and gives 1 in bits 6–7, so the message becomes
                // "REC starting" while the shot flags stay set.
                if (((live_view_status >> 3) & 0x1) == 1) { shot_busy = true; rec_state_message = "BUSY"; photoStatusShow = true; }
                if (((exposure >> 3) & 0x1) == 1) { shot_makes = true; shot_busy = true; rec_state_message = "SHOT"; photoStatusShow = true; }
                // Bits 6–7 of exposure: 1 starting, 2 recording, 3 stopping. For 0 the default
                // leaves any BUSY or SHOT message in place.
                switch ((exposure >> 6) & 0x3)
                {
                    case 1: rec_state_message = "REC starting"; recordActive = false; recordStatusShow = true; break;
                    case 2: rec_state_message = "REC"; recordActive = true; recordStatusShow = true; break;
                    case 3: rec_state_message = "REC stopping"; recordActive = false; recordStatusShow = true; break;
                    default: recordStatusShow = false; recordActive = false; break;
                }

                byte focus_available = data[12];
                byte focus_type = data[13];
                byte af_state = data[14];
                byte camera_orient = data[15];
                byte gimbal_mode = data[16];
                byte angle360 = data[17];
                byte focus_target = data[18];

                // Focus point as a fraction of the view: a raw 500 becomes 0.5, which
                // ShowFocusPoint multiplies by the control's size.
                double focus_x = (ushort)(data[19] + (data[20] << 8)) / 1000.0;
                double focus_y = (ushort)(data[21] + (data[22] << 8)) / 1000.0;
                byte focusing = (byte)(data[23]);
                double focus_percentage = 0;
                try
                {
                    // Bytes 34 and 35 may be missing in shorter packets; the index error is caught
                    // and the percentage stays 0.
                    focus_percentage = (ushort)(data[34] + (data[35] << 8)) / 100.0;
                }
                catch { }
                Status.current_afx = focus_x;
                Status.current_afy = focus_y;
                Status.current_mf = -1;
                // Codes 4, 5 and 6 map to MF, AFS and AFC; any other code yields an empty type,
                // which hides the focus blocks below.
                switch (focus_type)
                {
                    case 4: focus_type_str = "MF"; break;
                    case 5: focus_type_str = "AFS"; break;
                    case 6: focus_type_str = "AFC"; break;
                    default: focus_type_str = ""; break;
                }

                bool angles_available = false;
                double drone_yaw = 0;
                double drone_pitch = 0;
                double drone_roll = 0;
                double drone_hspeed = 0;
                double drone_vspeed = 0;
                // Fields are assigned in order, so a short packet keeps what was read before the
                // failing index: with 45 bytes, angles_available, yaw, pitch and roll are set
                // while both speeds stay 0.
                try
                {
                    angles_available = ((byte)data[36] == 1) ? true : false;
                    drone_yaw = ((short)(data[37] + (data[38] << 8))) / 10.0;
                    drone_pitch = ((short)(data[39] + (data[40] << 8))) / 10.0;
                    drone_roll = ((short)(data[41] + (data[42] << 8))) / 10.0;
                    double drone_head = ((short)(data[43] + (data[44] << 8))) / 10.0;
                    double note_pitch = ((short)(data[45] + (data[46] << 8))) / 10.0;
                    double note_roll = ((short)(data[47] + (data[48] << 8))) / 10.0;
                    drone_hspeed = ((short)(data[51] + (data[52] << 8))) / 10.0;
                    drone_vspeed = ((short)(data[53] + (data[54] << 8))) / 10.0;
                    double drone_velocity_z = ((short)(data[49] + (data[50] << 8))) / 10.0;
                }
                catch { }
                // Kept for the heading cases in Parse, which subtract it from the home and
                // zero-point bearings.
                this.drone_heading = drone_yaw;

                // Synchronous, so the receiving thread waits until the display is updated.
                Application.Current.Dispatcher.Invoke(() =>
                {

                    // The north mark is rotated against the drone's yaw: yaw 90 turns it by -90.
                    ShowNorthHeading(-drone_yaw);

                    // 1 highlights the lock button; any other value highlights unlock and greys
                    // the lock indicator.
                    if (orientation_lock == 1)
                    {
                        this.actionOrientationUnlock.Background = Brushes.Transparent;
                        this.actionOrientationUnlock.Foreground = Brushes.White;
                        this.actionOrientationLock.Background = Brushes.Yellow;
                        this.actionOrientationLock.Foreground = Brushes.Black;
                        this.value_orientationlocked.Foreground = Brushes.Yellow;
                    }
                    else
                    {
                        this.actionOrientationUnlock.Background = Brushes.Yellow;
                        this.actionOrientationUnlock.Foreground = Brushes.Black;
                        this.actionOrientationLock.Background = Brushes.Transparent;
                        this.actionOrientationLock.Foreground = Brushes.White;
                        this.value_orientationlocked.Foreground = Brushes.Gray;
                    }

                    this.value_pan.Text = Status.current_pan.ToString("F1", Status.nfi);
                    this.value_tilt.Text = Status.current_tilt.ToString("F1", Status.nfi);
                    this.value_dutch.Text = Status.current_dutch.ToString("F1", Status.nfi);

                    this.record_start_image.Visibility = (recordActive == false) ? Visibility.Visible : Visibility.Collapsed;
                    this.record_stop_image.Visibility = (recordActive == true) ? Visibility.Visible : Visibility.Collapsed;

                    // While the camera is busy the busy image replaces the shot image.
                    if (shot_busy)
                    {
                        this.shot_busy_image.Visibility = Visibility.Visible;
                        this.shot_image.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        this.shot_busy_image.Visibility = Visibility.Hidden;
                        this.shot_image.Visibility = (shot_makes == true) ? Visibility.Collapsed : Visibility.Visible;
                    }

                    // The status block is shown while recording or photo status is active; when
                    // both are off it is hidden unless already Collapsed, in which case it stays
                    // Collapsed.
                    if (recordStatusShow || photoStatusShow)
                    {
                        if (this.recordStatusBlock.Visibility == Visibility.Visible) { /*do nothing*/ }
                        else
                        {
                            this.recordStatusBlock.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        if (this.recordStatusBlock.Visibility == Visibility.Collapsed) { /*do nothing*/ }
                        else
                        {
                            this.recordStatusBlock.Visibility = Visibility.Hidden;
                        }
                    }

                    this.value_recstate.Text = rec_state_message;

                    // focus
                    if (focus_available == 1)
                    {
                        // focus display
                        this.focus_type_message.Text = this.focus_type_str;
                        // Formatted with F0 and no custom number format; the whole-number result
                        // needs no decimal separator.
                        this.focus_percentage_message.Text = focus_percentage.ToString("F0") + "%";
                        // Manual focus stops the blink timer, hides the AF frame and shows the
                        // manual block; the slider follows telemetry except while hovered.
                        if (focus_type_str == "MF")
                        {
                            this.af_set_button.Visibility = Visibility.Hidden;
                            this.focusTimer?.Stop();
                            this.focus_point_rect.Visibility = Visibility.Hidden;

                            this.focus_block.Visibility = Visibility.Visible;
                            this.focus_buttons_block.Visibility = Visibility.Visible;
                            this.focus_info_block.Visibility = Visibility.Visible;

                            if (this.Slider_locked != this.mf_slider)
                            {
                                this.mf_slider.Value = focus_percentage;
                            }

                        }
                        else if (focus_type_str == "AFC")
                        {
                            this.focus_block.Visibility = Visibility.Hidden;
                            this.focus_buttons_block.Visibility = Visibility.Visible;
                            this.focus_info_block.Visibility = Visibility.Visible;
                            this.af_set_button.Visibility = Visibility.Visible;
                        }
                        else if (focus_type_str == "AFS")
                        {
                            this.focus_block.Visibility = Visibility.Hidden;
                            this.focus_buttons_block.Visibility = Visibility.Visible;
                            this.focus_info_block.Visibility = Visibility.Visible;
                            this.af_set_button.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            // Focus reported available but of an unknown type hides every focus
                            // block.
                            this.focus_block.Visibility = Visibility.Hidden;
                            this.focus_buttons_block.Visibility = Visibility.Hidden;
                            this.focus_info_block.Visibility = Visibility.Hidden;
                        }
                    }
                    else
                    {
                        this.focus_block.Visibility = Visibility.Hidden;
                        this.focus_buttons_block.Visibility = Visibility.Hidden;
                        this.focus_info_block.Visibility = Visibility.Hidden;
                    }

                    // focus buttons highlight
                    this.afs_button.Foreground = this.afc_button.Foreground = this.mf_button.Foreground = Brushes.White;
                    // The active focus button turns yellow; in AFC and AFS the frame is shown
                    // outright when focusing is 0, while MF always hides it.
                    switch (focus_type_str)
                    {
                        case "AFC":
                            this.afc_button.Foreground = Brushes.Yellow;
                            if (focusing == 0)
                            {
                                this.focus_point_rect.Visibility = Visibility.Visible;
                            }
                            break;
                        case "AFS":
                            this.afs_button.Foreground = Brushes.Yellow;
                            if (focusing == 0)
                            {
                                this.focus_point_rect.Visibility = Visibility.Visible;
                            }
                            break;
                        case "MF":
                            this.mf_button.Foreground = Brushes.Yellow;
                            this.focus_point_rect.Visibility = Visibility.Hidden;
                            break;
                    }
                    this.fplabel.Content = this.focus_type_str;

                    // Frame position and blink state are updated only for autofocus modes.
                    if (focus_type_str == "AFC" || focus_type_str == "AFS")
                    {
                        this.ShowFocusPoint(focus_x, focus_y);
                        this.ShowFocusing(focusing);
                    }

                    // Without attitude data the fields are blanked rather than left showing stale
                    // numbers.
                    if (angles_available)
                    {
                        drone_angles_block.Visibility = Visibility.Visible;

                        this.drone_yaw_field.Text = drone_yaw.ToString("F1", Status.nfi);
                        this.drone_pitch_field.Text = drone_pitch.ToString("F1", Status.nfi);
                        this.drone_roll_field.Text = drone_roll.ToString("F1", Status.nfi);
                        this.drone_hspeed_field.Text = drone_hspeed.ToString("F1", Status.nfi) + " m/s";
                        this.drone_vspeed_field.Text = drone_vspeed.ToString("F1", Status.nfi) + " m/s";
                        this.hspeed_field2.Text = drone_hspeed.ToString("F1", Status.nfi) + " m/s";
                        this.vspeed_field2.Text = drone_vspeed.ToString("F1", Status.nfi) + " m/s";
                    }
                    else
                    {
                        drone_angles_block.Visibility = Visibility.Hidden;
                        this.drone_yaw_field.Text = "";
                        this.drone_pitch_field.Text = "";
                        this.drone_roll_field.Text = "";
                        this.drone_hspeed_field.Text = "";
                        this.drone_vspeed_field.Text = "";
                        this.hspeed_field2.Text = "";
                        this.vspeed_field2.Text = "";
                    }
                });
            }
            else if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY2)
            {
                // Recorded so Rectimer_Elapsed can clear the histogram once these packets stop.
                histogramTimestamp = Network.GetTimestamp();
                // Passes the packet with a length 15 bytes shorter than the buffer, e.g. 256 for a
                // 271-byte packet.
                this.histogram?.SetHistagram(data, data.Length - 2 - 10 - 3);
                this.histogram?.DrawLayer();
            }
        }

        /// <summary>
        /// Builds a numbered alert list from a semicolon-separated status: "a;;b" gives "1: a" and
        /// "2: b" on separate lines. Blank entries are skipped and not counted; kept entries keep
        /// any leading spaces. With no entries the text becomes empty and the alerts block is
        /// hidden.
        /// </summary>
        private void parseDroneStatus(string value)
        {
            string[] parts = value.Split(';');
            string msg = "";
            int c = 0;

            for (int i = 0; i < parts.Length; i++)
            {
                if (String.IsNullOrEmpty(parts[i].Trim())) { continue; }
                c++;
                if (c > 1)
                {
                    msg += "\n";
                }
                msg += c.ToString() + ": " + parts[i];
            }

            this.alert_message.Text = msg;
            if (c > 0)
            {
                this.alerts_block.Visibility = Visibility.Visible;
            }
            else
            {
                this.alerts_block.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// The pivot is half of ActualWidth and ActualHeight, which are 0 before layout; the
        /// transform is also handed to Common.CenterWhenLoaded.
        /// </summary>
        private void ShowNorthHeading(double angle)
        {
            RotateTransform rt = new RotateTransform(angle);
            rt.CenterX = this.drone_heading_circle.ActualWidth / 2;
            rt.CenterY = this.drone_heading_circle.ActualHeight / 2;
            this.drone_heading_circle.RenderTransform = rt;
            Common.CenterWhenLoaded(this.drone_heading_circle, rt);
        }

        private void ShowHomeHeading(double angle)
        {
            // A home point of exactly (0, 0) hides the arrow, though it is still rotated below.
            if ((gps_home_lat == 0 && gps_home_lng == 0))
            {
                this.drone_home_circle.Visibility = Visibility.Hidden;
            }
            else
            {
                this.drone_home_circle.Visibility = Visibility.Visible;
            }

            RotateTransform rt = new RotateTransform(angle);
            rt.CenterX = this.drone_home_circle.ActualWidth / 2;
            rt.CenterY = this.drone_home_circle.ActualHeight / 2;
            this.drone_home_circle.RenderTransform = rt;
            Common.CenterWhenLoaded(this.drone_home_circle, rt);
        }

        private void ShowZeroHeading(double angle)
        {
            // The zero-point arrow and its info block need both a zero point and a current
            // position that are not (0, 0).
            if (
                ((gps_zero_lat == 0 && gps_zero_lng == 0) || (gps_lat == 0 && gps_lng == 0))
                )
            {
                this.drone_zero_circle.Visibility = Visibility.Hidden;
                this.zp_block.Visibility = Visibility.Hidden;
            }
            else
            {
                this.drone_zero_circle.Visibility = Visibility.Visible;
                this.zp_block.Visibility = Visibility.Visible;
            }

            RotateTransform rt = new RotateTransform(angle);
            rt.CenterX = this.drone_zero_circle.ActualWidth / 2;
            rt.CenterY = this.drone_zero_circle.ActualHeight / 2;
            this.drone_zero_circle.RenderTransform = rt;
            Common.CenterWhenLoaded(this.drone_zero_circle, rt);
        }

        /// <summary>
        /// Maps fractions to control coordinates and centres the frame there: with ActualWidth
        /// 1920, x 0.25 gives 480, and a 60-wide frame gets a left margin of 450.
        /// </summary>
        public void ShowFocusPoint(double x_percentage, double y_percentage)
        {
            double x = this.ActualWidth * x_percentage;
            double y = this.ActualHeight * y_percentage;
            try
            {
                this.focus_point_rect.Margin = new Thickness(x - (this.focus_point_rect.Width / 2), y - (this.focus_point_rect.Height / 2), 0, 0);
            }
            catch { }
        }


        /// <summary>
        /// The low bit picks the state: 0 means focus reached, so the frame stops blinking and
        /// stays visible; 1 means focusing, so the blink timer starts.
        /// </summary>
        public void ShowFocusing(byte state)
        {
            if (focusing_prev_state == state) { return; }
            focusing_prev_state = state;

            if ((state & 0b01) == 0b00) // focus success
            {
                this.focusTimer?.Stop();
                this.focus_point_rect.Visibility = Visibility.Visible;
            }
            else if ((state & 0b01) == 0b01) // focusing
            {
                this.focusTimer?.Start();
            }
            else
            {
                this.focusTimer?.Stop();
                this.focus_point_rect.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Image buttons are told apart by their markup names. The zoom images send 1 or -1 only
        /// while the left button is pressed and 0 otherwise, so a press with another button sends a
        /// stop.
        /// </summary>
        private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
        {
            Image b = (Image)sender;
            switch (b?.Name)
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
                case "digital_zoom_in":
                    NetworkHelper.SendBinaryCommand(5, 1, (short)((e.LeftButton == MouseButtonState.Pressed) ? 1 : 0), 0, 0);
                    break;
                case "digital_zoom_out":
                    NetworkHelper.SendBinaryCommand(5, 1, (short)((e.LeftButton == MouseButtonState.Pressed) ? -1 : 0), 0, 0);
                    break;
            }
        }

        /// <summary>
        /// Buttons are matched by markup name; paired names such as takeoff_button and
        /// takeoff_button2 are the two on-screen copies of one action and share a case.
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            Button b = (Button)sender;

            switch (b?.Name)
            {
                case "actionOrientationLock":
                    NetworkHelper.SendString("!{\"cmd\":\"orientation\",\"param\":\"lock\"}");
                    break;
                case "actionOrientationUnlock":
                    NetworkHelper.SendString("!{\"cmd\":\"orientation\",\"param\":\"unlock\"}");
                    break;
                case "actionPositionNormal":
                    NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"normal\"}");
                    break;
                case "afc_button":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afc\"}");
                    break;
                case "afs_button":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afs\"}");
                    break;
                case "mf_button":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"mf\"}");
                    break;
                case "af_set_button":
                    // Arms one-shot focus picking: the next mouse down in onMouseDownUniversal
                    // sends the focus point and returns to RELATIVE.
                    prevMouseMoveType = this.mouseMoveType;
                    this.mouseMoveType = MoveType.SET_FOCUS;
                    this.player.Cursor = Cursors.Cross;
                    break;
                case "digital_zoom_zero":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"dzoom\",\"value\":\"1\"}");
                    break;
                case "gimbal_mode_horizont":
                    NetworkHelper.SendString("!{\"cmd\":\"gimbal\",\"param\":\"mode\",\"value\":\"stable\"}");
                    break;
                case "gimbal_mode_fpv":
                    NetworkHelper.SendString("!{\"cmd\":\"gimbal\",\"param\":\"mode\",\"value\":\"fpv\"}");
                    break;
                case "takeoff_button2":
                case "takeoff_button":
                    // Takeoff, landing, return home, waypoint start and zero-point set each ask
                    // for confirmation first; any answer but Yes sends nothing. Cancel and pause
                    // actions send at once.
                    MessageBoxResult res = MessageBox.Show("Take-off?", "Are sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (res != MessageBoxResult.Yes) { break; }
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"takeoff\",\"value\":\"\"}");
                    break;
                case "landing_button2":
                case "landing_button":
                    MessageBoxResult resLanding = MessageBox.Show("Landing?", "Are sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (resLanding != MessageBoxResult.Yes) { break; }
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"landing\",\"value\":\"\"}");
                    break;
                case "landing_cancel_button":
                case "landing_cancel_button2":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"cancel_landing\",\"value\":\"\"}");
                    break;
                case "rth_button":
                case "rth_button2":
                    MessageBoxResult resRTH = MessageBox.Show("Return To Home?", "Are sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (resRTH != MessageBoxResult.Yes) { break; }
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"rth\",\"value\":\"\"}");
                    break;
                case "rth_cancel_button":
                case "rth_cancel_button2":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"cancel_rth\",\"value\":\"\"}");
                    break;
                // The indicator sends the opposite of its state: clicking "enabled" sends 0,
                // clicking "disabled" sends 1. Each sends the same command three times in a row.
                case "drone_control_app_enabled":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"control_app\",\"value\":\"0\"}");
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"control_app\",\"value\":\"0\"}");
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"control_app\",\"value\":\"0\"}");
                    break;
                case "drone_control_app_disabled":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"control_app\",\"value\":\"1\"}");
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"control_app\",\"value\":\"1\"}");
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"control_app\",\"value\":\"1\"}");
                    break;
                case "wp_pause_button":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"wp\",\"value\":\"pause\"}");
                    break;
                case "wp_resume_button":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"wp\",\"value\":\"resume\"}");
                    break;
                case "wp_stop_button":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"wp\",\"value\":\"stop\"}");
                    break;
                case "wp_start_button":
                    MessageBoxResult wp_start_res = MessageBox.Show("Start waypoint mission flight?", "Are sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (wp_start_res != MessageBoxResult.Yes) { break; }
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"wp\",\"value\":\"start\"}");
                    break;
                case "wp_choose_button":
                    // Goes through ToggleSettingsWindow, so if the settings window is already open
                    // this closes it rather than switching to the waypoints tab.
                    ShowCameraSettings("tab_waypoints");
                    break;
                case "zeropoint_set_current":
                    MessageBoxResult resZP = MessageBox.Show("Set current point as a zero point?", "Are sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (resZP != MessageBoxResult.Yes) { break; }
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"zeropoint\",\"value\":\"set_current\"}");
                    break;
                // Button 0 also sends "visual-assistant" with 0, in addition to the show command
                // the other buttons send.
                case "visual_assist_button_0":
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
                    // When a window is open its chapter is read but the toggle then closes it;
                    // when none is open the chapter stays empty.
                    string chapter = "";
                    if (this.settingsWindow != null)
                    {
                        chapter = this.settingsWindow.show_chaper;
                    }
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
        /// The selected item's content is placed into the JSON text as is; only the shutter case
        /// escapes double quotes.
        /// </summary>
        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UI_locked) { return; }

            ComboBox selection = (ComboBox)sender;
            string value = "";
            try
            {
                // If SelectedItem is null or not a ComboBoxItem the cast throws and value stays
                // empty.
                value = ((ComboBoxItem)selection.SelectedItem).Content.ToString();
            }
            catch { }

            switch (selection.Name)
            {
                case "actionComboColor":
                    NetworkHelper.SendString("!{\"cmd\":\"color\",\"param\":\"" + value + "\"}");
                    break;
                case "actionComboScene":
                    NetworkHelper.SendString("!{\"cmd\":\"scene\",\"param\":\"" + value + "\"}");
                    break;
                case "actionComboWb":
                    // Custom white balance also sends the current slider value.
                    if (value == "custom")
                    {
                        NetworkHelper.SendString("!{\"cmd\":\"wb\",\"param\":\"" + value + "\",\"value\":\"" + actionSliderCustomWB.Value.ToString() + "\"}");
                    }
                    else
                    {
                        NetworkHelper.SendString("!{\"cmd\":\"wb\",\"param\":\"" + value + "\"}");
                    }
                    break;
                case "actionComboVideomode":
                    NetworkHelper.SendString("!{\"cmd\":\"video_mode\",\"param\":\"" + value + "\"}");
                    break;
                case "actionComboShutterPhoto":
                case "actionComboShutterVideo":
                    // These combos hold plain strings, so the ComboBoxItem cast above fails and
                    // SelectedValue supplies the text; 2.5" becomes 2.5\" so the JSON stays well
                    // formed.
                    try
                    {
                        value = selection.SelectedValue.ToString();
                    }
                    catch { }
                    value = value.Replace("\"", "\\\"");
                    NetworkHelper.SendString("!{\"cmd\":\"shutter\",\"param\":\"" + value + "\"}");
                    break;
                case "actionComboAperture":
                    NetworkHelper.SendString("!{\"cmd\":\"aperture\",\"param\":\"" + value + "\"}");
                    break;
                case "actionComboISO":
                    NetworkHelper.SendString("!{\"cmd\":\"iso\",\"param\":\"" + value + "\"}");
                    break;
                case "actionComboEV":
                    NetworkHelper.SendString("!{\"cmd\":\"ev\",\"param\":\"" + value + "\"}");
                    break;
            }
        }

        /// <summary>
        /// Runs for every value change of the three sliders; UI_locked and the hover checks below
        /// decide whether it sends.
        /// </summary>
        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UI_locked) { return; }

            Slider slider = (Slider)sender;
            switch (slider.Name)
            {
                case "actionSliderCustomWB":
                    {
                        // Rounded to the nearest integer, then truncated to hundreds: 5678 gives
                        // 56, then 5600, shown as "5600K".
                        Int16 custom_val = (Int16)(Convert.ToInt16(e.NewValue) / 100 * 100);
                        this.wbCustomValue.Text = custom_val.ToString() + "K";
                        NetworkHelper.SendString("!{\"cmd\":\"wb\",\"param\":\"custom\",\"value\":\"" + custom_val.ToString() + "\"}");
                    }
                    break;
                case "mf_slider":
                    // Sends only while the pointer is over the slider, so value changes coming
                    // from telemetry are not sent back.
                    if (this.Slider_locked != this.mf_slider) { break; }

                    Int16 value = Convert.ToInt16(e.NewValue);
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"manual\",\"value\":\"" + value.ToString() + "\"}");
                    break;
                case "angle360_slider":
                    if (this.Slider_locked != this.angle360_slider) { break; }

                    Int16 angle_value = Convert.ToInt16(e.NewValue);
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"angle360\",\"value\":\"" + angle_value.ToString() + "\"}");
                    break;
            }
        }


        private void ActionSlider_MouseEnter(object sender, MouseEventArgs e)
        {
            // The sender must be a FormattedSlider; this hover lock is what the slider handlers
            // and ParseBinary check.
            this.Slider_locked = (FormattedSlider)sender;
        }

        private void ActionSlider_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Slider_locked = null;
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking this border opens or closes the settings window at the waypoints tab.
            ShowCameraSettings("tab_waypoints");
        }

        public void ShowCameraSettings()
        {
            ShowCameraSettings("");
        }

        public void ShowCameraSettings(string chapter)
        {
            ToggleSettingsWindow(chapter);
        }

        /// <summary>
        /// Opens or closes a single settings window. A new one is owned by the player window, kept
        /// on top, and told which chapter to show; while it exists, Parse forwards every key to it.
        /// Its onClosed event clears the reference, so the next call creates a fresh window.
        /// </summary>
        private void ToggleSettingsWindow(string chapter)
        {
            if (this.settingsWindow == null)
            {
                this.settingsWindow = new DJI_Mini2_SettingsWindow(this);
                this.settingsWindow.Owner = this.player;
                this.settingsWindow.Topmost = true;
                this.settingsWindow.onClosed += SettingsWindow_onClosed;
                this.settingsWindow.show_chaper = chapter;
                this.settingsWindow.Show();
            }
            else
            {
                this.settingsWindow.Close();
                this.settingsWindow = null;
            }
        }

        private void SettingsWindow_onClosed()
        {
            // Clearing the reference stops Parse forwarding keys and lets the next toggle create a
            // new window.
            this.settingsWindow = null;
        }

        /// <summary>
        /// Splits seconds into two-digit-padded hours, minutes and seconds: 3725 gives "01:02:05".
        /// Hours of 100 or more print in full, e.g. 360000 gives "100:00:00".
        /// </summary>
        public static string makeTime(ulong value)
        {
            UInt32 h = (UInt32)(value / 3600);
            UInt32 m = (UInt32)((value % 3600) / 60);
            UInt32 s = (UInt32)(value - h * 3600 - m * 60);

            string hs = (h >= 10) ? h.ToString() : "0" + h.ToString();
            string ms = (m >= 10) ? m.ToString() : "0" + m.ToString();
            string ss = (s >= 10) ? s.ToString() : "0" + s.ToString();

            return hs + ":" + ms + ":" + ss;
        }

        private void Rectimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // While recording the dot alternates between Visible and Collapsed every 500 ms;
                // otherwise it is set to Hidden unless already Collapsed.
                if (recordActive)
                {
                    rec_circle.Visibility = (rec_circle.Visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
                }
                else
                {
                    if (rec_circle.Visibility != Visibility.Collapsed)
                    {
                        rec_circle.Visibility = Visibility.Hidden;
                    }
                }
                // No histogram packet for more than 3000 units of Network.GetTimestamp clears the
                // display; before the first packet histogramTimestamp is 0 and the check is
                // skipped.
                if (histogramTimestamp > 0 && (Network.GetTimestamp() - histogramTimestamp) > 3000)
                {
                    histogram.Clear();
                }
            });
        }

        /// <summary>
        /// Marshals through the dispatcher, so it can be called from any thread.
        /// </summary>
        private void ShowMainGrid(bool state)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.maingrid.Visibility = (state == true) ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Writes the state back to Status, which UserControl_Loaded reads when the control is
        /// shown again.
        /// </summary>
        private void ToggleOsd(bool state)
        {
            this.goggles_block1.Visibility = (state == true) ? Visibility.Visible : Visibility.Collapsed;
            this.goggles_block2.Visibility = (state == true) ? Visibility.Visible : Visibility.Collapsed;
            this.show_telemetry.IsChecked = state;
            Status.show_telemetry = state;
        }

        private void ToggleAlerts(bool state)
        {
            this.alerts_container.Visibility = (state == true) ? Visibility.Visible : Visibility.Collapsed;
            this.show_alerts.IsChecked = state;
            Status.show_alerts = state;
        }

        /// <summary>
        /// Checkbox names pick the toggle; each toggle both sets visibility and stores the choice
        /// in Status.
        /// </summary>
        private void Checkbox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            switch (cb.Name)
            {
                case "show_telemetry":
                    ToggleOsd((bool)cb.IsChecked);
                    break;
                case "show_alerts":
                    ToggleAlerts((bool)cb.IsChecked);
                    break;
            }
        }

        /// <summary>
        /// Any visibility change, hiding or showing, closes an open settings window.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.settingsWindow != null)
            {
                this.settingsWindow.Close();
                this.settingsWindow = null;
            }
        }

        public void Close()
        {
            if (rectimer != null)
            {
                rectimer.Stop();
                rectimer.Dispose();
                this.rectimer = null;
            }
        }

        public void ShowAutoMovementStatus(bool state, byte index, byte total, byte nearest) { }

        /// <summary>
        /// Opens the side panel near the overlay's right edge, then, in RELATIVE mode, turns a drag
        /// into gimbal rates. The pointer over the right control block cancels the drag by zeroing
        /// the origin, so buttons there do not move the gimbal.
        /// </summary>
        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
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

            if (mouseMoveType == MoveType.RELATIVE)
            {
                if (X > Status.overlay.Width - this.ControlBlockRight.ActualWidth)
                {
                    this.startX = 0;
                    this.startY = 0;
                    return;
                }

                if (button != 0 && startX != 0 && startY != 0)
                {
                    // Offset × 0.5 / 200, capped at ±0.5: a 100 px move gives 0.25, i.e. 16383;
                    // 200 px or more reaches 0.5, i.e. 32767. Tilt is negated, so dragging down
                    // 100 px sends -16383.
                    double pan = ((X - startX) * 0.5) / 200.0;
                    double tilt = ((Y - startY) * 0.5) / 200.0;

                    if (pan > 0.5) { pan = 0.5; }
                    if (pan < -0.5) { pan = -0.5; }
                    if (tilt > 0.5) { tilt = 0.5; }
                    if (tilt < -0.5) { tilt = -0.5; }

                    Int16 ipan = (Int16)(pan * UInt16.MaxValue);
                    Int16 itilt = (Int16)(-tilt * UInt16.MaxValue);
                    if (prev_value1 != ipan || prev_value2 != itilt)
                    {
                        prev_value1 = ipan;
                        prev_value2 = itilt;
                        NetworkHelper.SendBinaryCommand(5, 0, ipan, itilt, 0);
                    }
                }
            }
        }


        /// <summary>
        /// In RELATIVE mode records the drag origin; in SET_FOCUS sends a focus point.
        /// </summary>
        public void onMouseDownUniversal(int X, int Y, uint button)
        {
            switch (mouseMoveType)
            {
                case MoveType.RELATIVE:
                    if (X > Status.overlay.Width - this.ControlBlockRight.ActualWidth)
                    {
                        this.startX = 0;
                        this.startY = 0;
                        return;
                    }
                    // Each coordinate is recorded only while it is 0, so the origin stays fixed
                    // for the whole drag until onMouseUpUniversal resets it.
                    if (startX == 0) { startX = X; }
                    if (startY == 0) { startY = Y; }
                    break;

                case MoveType.SET_FOCUS:
                    // One-shot: the mode returns to RELATIVE and the cursor to SizeAll before the
                    // point is sent.
                    this.mouseMoveType = MoveType.RELATIVE;
                    this.player.Cursor = Cursors.SizeAll;

                    // Position as a fraction of the control, with six decimals and a dot: X 960 on
                    // a 1920-wide control gives "0.500000".
                    double x = (X / this.ActualWidth);
                    double y = (Y / this.ActualHeight);

                    string s_x = x.ToString("F6", nfi);
                    string s_y = y.ToString("F6", nfi);

                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"point\",\"value\":\"" + s_x + "\",\"value2\":\"" + s_y + "\"}");
                    break;
            }
        }

        /// <summary>
        /// Any button release resets the drag origin and sends zero pan and tilt, whatever the
        /// pointer mode.
        /// </summary>
        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            startX = 0;
            startY = 0;
            NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
        }

        public void onMouseWheelUniversal(int Rotation)
        {

        }

        /// <summary>
        /// Two switches run for the same event: one on the mapped CustomKey for gimbal, recording
        /// and zoom, one on the physical key for flight movement, so a key can act in both.
        /// </summary>
        public void ParseKey(CustomKey key, KeyEventArgs args)
        {
            // global keys
            switch (key)
            {
                // Auto-repeats are ignored; press sets -0.1, release 0, and both pan and tilt are
                // resent, so holding left and up gives -6553 and 6553 together.
                case CustomKey.MOVE_LEFT:
                    if (args.IsRepeat == false)
                    {
                        if (args.IsDown)
                        {
                            this.pan_speed_keyboard = -0.1;
                        }
                        else
                        {
                            this.pan_speed_keyboard = 0;
                        }

                        Int16 ipan = (Int16)(pan_speed_keyboard * UInt16.MaxValue);
                        Int16 itilt = (Int16)(tilt_speed_keyboard * UInt16.MaxValue);
                        NetworkHelper.SendBinaryCommand(5, 0, ipan, itilt, 0);

                    }
                    break;
                case CustomKey.MOVE_RIGHT:
                    if (args.IsRepeat == false)
                    {
                        if (args.IsDown)
                        {
                            this.pan_speed_keyboard = 0.1;
                        }
                        else
                        {
                            this.pan_speed_keyboard = 0;
                        }

                        Int16 ipan = (Int16)(pan_speed_keyboard * UInt16.MaxValue);
                        Int16 itilt = (Int16)(tilt_speed_keyboard * UInt16.MaxValue);
                        NetworkHelper.SendBinaryCommand(5, 0, ipan, itilt, 0);

                    }
                    break;
                case CustomKey.MOVE_UP:
                    if (args.IsRepeat == false)
                    {
                        if (args.IsDown)
                        {
                            this.tilt_speed_keyboard = 0.1;
                        }
                        else
                        {
                            this.tilt_speed_keyboard = 0;
                        }

                        Int16 ipan = (Int16)(pan_speed_keyboard * UInt16.MaxValue);
                        Int16 itilt = (Int16)(tilt_speed_keyboard * UInt16.MaxValue);
                        NetworkHelper.SendBinaryCommand(5, 0, ipan, itilt, 0);

                    }
                    break;
                case CustomKey.MOVE_DOWN:
                    if (args.IsRepeat == false)
                    {
                        if (args.IsDown)
                        {
                            this.tilt_speed_keyboard = -0.1;
                        }
                        else
                        {
                            this.tilt_speed_keyboard = 0;
                        }

                        Int16 ipan = (Int16)(pan_speed_keyboard * UInt16.MaxValue);
                        Int16 itilt = (Int16)(tilt_speed_keyboard * UInt16.MaxValue);
                        NetworkHelper.SendBinaryCommand(5, 0, ipan, itilt, 0);

                    }
                    break;
                // Acts on key release: in video mode it starts or stops recording from
                // recordActive; in photo mode it takes a shot.
                case CustomKey.REC_SHOT:
                    if (args.IsRepeat == false && args.IsDown == false) // keyup
                    {
                        switch (camera_mode)
                        {
                            case "video":
                                if (this.recordActive)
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
                        }
                    }
                    break;
                // Acts on key release and switches to the other camera mode.
                case CustomKey.PHOTO_VIDEO:
                    if (args.IsRepeat == false && args.IsDown == false) // keyup
                    {
                        switch (camera_mode)
                        {
                            case "video":
                                NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"photo\"}");
                                break;
                            case "photo":
                                NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}");
                                break;
                        }
                    }
                    break;
                // Press sends -1 and release 0, the same command the zoom-out image sends.
                case CustomKey.ZOOM_OUT:
                    if (args.IsRepeat == false)
                    {
                        NetworkHelper.SendBinaryCommand(5, 1, (short)((args.IsDown) ? -1 : 0), 0, 0);
                    }
                    break;
                case CustomKey.ZOOM_IN:
                    NetworkHelper.SendBinaryCommand(5, 1, (short)((args.IsDown) ? 1 : 0), 0, 0);
                    break;

            }

            // move local keys
            switch (args.Key)
            {
                // A and D set yaw to -0.5 and +0.5. Each flight key sends all four axes,
                // left-right, up-down, forward-back and yaw, scaled to 32767 at 0.5, through
                // SendBinaryCommand4; releasing a key zeroes only its own axis.
                case Key.A:
                    if (args.IsRepeat == false)
                    {
                        if (args.IsDown)
                        {
                            this.yaw_speed_keyboard = -0.5;
                        }
                        else
                        {
                            this.yaw_speed_keyboard = 0;
                        }

                        Int16 i_lr_speed = (Int16)(lr_speed_keyboard * UInt16.MaxValue);
                        Int16 i_ud_speed = (Int16)(ud_speed_keyboard * UInt16.MaxValue);
                        Int16 i_fb_speed = (Int16)(fb_speed_keyboard * UInt16.MaxValue);
                        Int16 i_yaw_speed = (Int16)(yaw_speed_keyboard * UInt16.MaxValue);
                        NetworkHelper.SendBinaryCommand4(0x5, 30, i_lr_speed, i_ud_speed, i_fb_speed, i_yaw_speed);

                    }
                    break;
                case Key.D:
                    if (args.IsRepeat == false)
                    {
                        if (args.IsDown)
                        {
                            this.yaw_speed_keyboard = 0.5;
                        }
                        else
                        {
                            this.yaw_speed_keyboard = 0;
                        }

                        Int16 i_lr_speed = (Int16)(lr_speed_keyboard * UInt16.MaxValue);
                        Int16 i_ud_speed = (Int16)(ud_speed_keyboard * UInt16.MaxValue);
                        Int16 i_fb_speed = (Int16)(fb_speed_keyboard * UInt16.MaxValue);
                        Int16 i_yaw_speed = (Int16)(yaw_speed_keyboard * UInt16.MaxValue);
                        NetworkHelper.SendBinaryCommand4(0x5, 30, i_lr_speed, i_ud_speed, i_fb_speed, i_yaw_speed);

                    }
                    break;
                // W and S set ud_speed_keyboard to +0.5 and -0.5; the other three axes keep
                // whatever their keys last set.
                case Key.W:
                    if (args.IsRepeat == false)
                    {
                        if (args.IsDown)
                        {
                            this.ud_speed_keyboard = 0.5;
                        }
                        else
                        {
                            this.ud_speed_keyboard = 0;
                        }

                        Int16 i_lr_speed = (Int16)(lr_speed_keyboard * UInt16.MaxValue);
                        Int16 i_ud_speed = (Int16)(ud_speed_keyboard * UInt16.MaxValue);
                        Int16 i_fb_speed = (Int16)(fb_speed_keyboard * UInt16.MaxValue);
                        Int16 i_yaw_speed = (Int16)(yaw_speed_keyboard * UInt16.MaxValue);
                        NetworkHelper.SendBinaryCommand4(0x5, 30, i_lr_speed, i_ud_speed, i_fb_speed, i_yaw_speed);

                    }
                    break;
                case Key.S:
                    if (args.IsRepeat == false)
                    {
                        if (args.IsDown)
                        {
                            this.ud_speed_keyboard = -0.5;
                        }
                        else
                        {
                            this.ud_speed_keyboard = 0;
                        }

                        Int16 i_lr_speed = (Int16)(lr_speed_keyboard * UInt16.MaxValue);
                        Int16 i_ud_speed = (Int16)(ud_speed_keyboard * UInt16.MaxValue);
                        Int16 i_fb_speed = (Int16)(fb_speed_keyboard * UInt16.MaxValue);
                        Int16 i_yaw_speed = (Int16)(yaw_speed_keyboard * UInt16.MaxValue);
                        NetworkHelper.SendBinaryCommand4(0x5, 30, i_lr_speed, i_ud_speed, i_fb_speed, i_yaw_speed);

                    }
                    break;
                case Key.J:
                    if (args.IsRepeat == false)
                    {
                        if (args.IsDown)
                        {
                            this.lr_speed_keyboard = -0.5;
                        }
                        else
                        {
                            this.lr_speed_keyboard = 0;
                        }

                        Int16 i_lr_speed = (Int16)(lr_speed_keyboard * UInt16.MaxValue);
                        Int16 i_ud_speed = (Int16)(ud_speed_keyboard * UInt16.MaxValue);
                        Int16 i_fb_speed = (Int16)(fb_speed_keyboard * UInt16.MaxValue);
                        Int16 i_yaw_speed = (Int16)(yaw_speed_keyboard * UInt16.MaxValue);
                        NetworkHelper.SendBinaryCommand4(0x5, 30, i_lr_speed, i_ud_speed, i_fb_speed, i_yaw_speed);

                    }
                    break;
                case Key.L:
                    if (args.IsRepeat == false)
                    {
                        if (args.IsDown)
                        {
                            this.lr_speed_keyboard = 0.5;
                        }
                        else
                        {
                            this.lr_speed_keyboard = 0;
                        }

                        Int16 i_lr_speed = (Int16)(lr_speed_keyboard * UInt16.MaxValue);
                        Int16 i_ud_speed = (Int16)(ud_speed_keyboard * UInt16.MaxValue);
                        Int16 i_fb_speed = (Int16)(fb_speed_keyboard * UInt16.MaxValue);
                        Int16 i_yaw_speed = (Int16)(yaw_speed_keyboard * UInt16.MaxValue);
                        NetworkHelper.SendBinaryCommand4(0x5, 30, i_lr_speed, i_ud_speed, i_fb_speed, i_yaw_speed);

                    }
                    break;
                case Key.I:
                    if (args.IsRepeat == false)
                    {
                        if (args.IsDown)
                        {
                            this.fb_speed_keyboard = 0.5;
                        }
                        else
                        {
                            this.fb_speed_keyboard = 0;
                        }

                        Int16 i_lr_speed = (Int16)(lr_speed_keyboard * UInt16.MaxValue);
                        Int16 i_ud_speed = (Int16)(ud_speed_keyboard * UInt16.MaxValue);
                        Int16 i_fb_speed = (Int16)(fb_speed_keyboard * UInt16.MaxValue);
                        Int16 i_yaw_speed = (Int16)(yaw_speed_keyboard * UInt16.MaxValue);
                        NetworkHelper.SendBinaryCommand4(0x5, 30, i_lr_speed, i_ud_speed, i_fb_speed, i_yaw_speed);

                    }
                    break;
                case Key.K:
                    if (args.IsRepeat == false)
                    {
                        if (args.IsDown)
                        {
                            this.fb_speed_keyboard = -0.5;
                        }
                        else
                        {
                            this.fb_speed_keyboard = 0;
                        }

                        Int16 i_lr_speed = (Int16)(lr_speed_keyboard * UInt16.MaxValue);
                        Int16 i_ud_speed = (Int16)(ud_speed_keyboard * UInt16.MaxValue);
                        Int16 i_fb_speed = (Int16)(fb_speed_keyboard * UInt16.MaxValue);
                        Int16 i_yaw_speed = (Int16)(yaw_speed_keyboard * UInt16.MaxValue);
                        NetworkHelper.SendBinaryCommand4(0x5, 30, i_lr_speed, i_ud_speed, i_fb_speed, i_yaw_speed);

                    }
                    break;
            }
        }
    }
}
