/*
 * Shows camera, link and flight telemetry for a drone camera and turns the operator's clicks,
 * combo choices, slider moves, mouse drags and keys into outgoing commands. Text telemetry comes
 * into Parse as comma-separated key=value pairs. Binary telemetry comes into ParseBinary, whose
 * second byte picks either a gimbal/record-state frame or a histogram frame; both methods run
 * their UI writes through the application dispatcher. Commands go out as "!"-prefixed JSON-like
 * strings through NetworkHelper.SendString, or as signed 16-bit speeds through
 * NetworkHelper.SendBinaryCommand and SendBinaryCommand4. UI_locked is raised while telemetry
 * writes into combos and sliders, so their change handlers do not echo those values back; a 500 ms
 * timer blinks the record dot and clears a stale histogram until Close disposes it.
 */
using TalroLix.Properties;
using System;
using System.Globalization;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Interaction logic for DJI_Avata.xaml
    /// </summary>
    public partial class DJI_Avata : UserControl, CameraControlInterface
    {
        /// <summary>
        /// Frame selector compared against byte 1 of a binary packet in ParseBinary:
        /// BINARY_TELEMETRY1 (value 0) is the gimbal, record and flight-state frame, and
        /// BINARY_TELEMETRY2 (value 1) is the histogram frame. Any other value in that byte makes
        /// ParseBinary do nothing beyond refreshing the telemetry timestamp.
        /// </summary>
        public enum TelemetryTypes { BINARY_TELEMETRY1, BINARY_TELEMETRY2 };
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why its handler
        /// marshals onto the dispatcher. Close sets this to null, so a second Close finds nothing
        /// to stop.
        /// </summary>
        Timer rectimer;
        public PlayerWindow player;
        /// <summary>
        /// Has its decimal separator forced to "." in the constructor and is used to format the
        /// focus-point coordinates, so 0.5 is sent as "0.500000" whatever the machine culture.
        /// </summary>
        NumberFormatInfo nfi = new NumberFormatInfo();
        /// <summary>
        /// Null whenever no settings window is open. ToggleSettingsWindow, SettingsWindow_onClosed
        /// and UserControl_IsVisibleChanged keep to that rule, and Parse relies on it to forward
        /// each key/value pair only while a window exists.
        /// </summary>
        DJI_Avata_SettingsWindow settingsWindow = null;
        public string settingsWindowLastTab = "";

        /// <summary>
        /// Starts true, so the combo and slider handlers stay silent until UserControl_Loaded has
        /// filled the shutter lists; Parse raises it again for the whole of each text packet.
        /// </summary>
        bool UI_locked = true;
        /// <summary>
        /// Last "camera_mode" value from telemetry. It stays empty until that key first arrives,
        /// and until then the REC_SHOT and PHOTO_VIDEO keys send nothing, because they act only on
        /// "video" or "photo".
        /// </summary>
        string camera_mode = "";
        /// <summary>
        /// Shutter choices for photo mode, shown and sent exactly as written. Whole-second entries
        /// end with a double-quote character, which ActionComboSelectionChanged escapes to \"
        /// before it puts the value into a command. A "shutter_set" telemetry value selects an
        /// entry only if it matches one of these strings exactly.
        /// </summary>
        public string[] ShutterOptionsPhoto = new string[] {
            "30\"",
            "25\"",
            "20\"",
            "15\"",
            "10\"",
            "9\"",
            "8\"",
            "7\"",
            "6\"",
            "5\"",
            "4\"",
            "3.2\"",
            "3\"",
            "2.5\"",
            "2\"",
            "1.6\"",
            "1.3\"",
            "1\"",


            "1/1.25",
            "1/1.67",
            "1/2",
            "1/2.5",
            "1/3",
            "1/4",
            "1/5",
            "1/6.25",
            "1/8",
            "1/10",
            "1/12.5",
            "1/15",
            "1/20",
            "1/25",
            "1/30",
            "1/40",
            "1/50",
            "1/60",
            "1/80",
            "1/100",
            "1/120",
            "1/160",
            "1/200",
            "1/240",
            "1/320",
            "1/400",
            "1/500",
            "1/640",
            "1/800",
            "1/1000",
            "1/1250",
            "1/1600",
            "1/2000",
            "1/2500",
            "1/3200",
            "1/4000",
            "1/5000",
            "1/6400",
            "1/8000"
        };
        /// <summary>
        /// Shutter choices for video mode, starting at 1/25. They use the same string format as the
        /// photo list, and the "shutter_set" telemetry key matches against them in the same way.
        /// </summary>
        public string[] ShutterOptionsVideo = new string[] {
            "1/25",
            "1/30",
            "1/40",
            "1/50",
            "1/60",
            "1/80",
            "1/100",
            "1/120",
            "1/160",
            "1/200",
            "1/240",
            "1/320",
            "1/400",
            "1/500",
            "1/640",
            "1/800",
            "1/1000",
            "1/1250",
            "1/1600",
            "1/2000",
            "1/2500",
            "1/3200",
            "1/4000",
            "1/5000",
            "1/6400",
            "1/8000"
        };


        /// <summary>
        /// Chooses what a mouse press or drag over the video does. In the handlers here only
        /// RELATIVE (drag to drive the gimbal speed) and SET_FOCUS (one click sends a focus point)
        /// have behaviour; the other values fall through without sending anything.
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
        };

        /// <summary>
        /// Starts as RELATIVE. After SET_FOCUS has handled one click, onMouseDownUniversal sets it
        /// back to RELATIVE.
        /// </summary>
        MoveType mouseMoveType = MoveType.RELATIVE;
        MoveType prevMouseMoveType = MoveType.RELATIVE;
        /// <summary>
        /// Drag anchor in overlay pixels. Zero also means "not anchored": mouse down fills each
        /// coordinate only while it is zero, and mouse up, or a press or move over the right
        /// control block, sets both back to zero.
        /// </summary>
        double startX;
        double startY;
        /// <summary>
        /// Last pair of drag speeds that was sent. onMouseMoveUniversal compares new speeds against
        /// these, so pointer moves that round to the same speeds send no repeat message.
        /// </summary>
        short prev_value1;
        short prev_value2;
        /// <summary>
        /// Set only from the record-state bits of a BINARY_TELEMETRY1 frame, and true only in state
        /// 2 ("REC"). It drives the blinking dot, the start/stop images, whether the second
        /// recording-time field is visible, and whether REC_SHOT sends start or stop.
        /// </summary>
        public bool recordActive = false;
        /// <summary>
        /// This flag and photoStatusShow are recomputed on each BINARY_TELEMETRY1 frame;
        /// recordStatusBlock is shown while either of them is true.
        /// </summary>
        public bool recordStatusShow = false;
        public bool photoStatusShow = false;

        Histogram histogram = null;
        /// <summary>
        /// Network.GetTimestamp() value of the last histogram frame. It stays 0 until the first
        /// such frame arrives, and while it is 0 the timer never clears the histogram.
        /// </summary>
        double histogramTimestamp = 0;

        /// <summary>
        /// Reset to false at the start of each BINARY_TELEMETRY1 frame and set true only when byte
        /// 36 equals 1. While it is false, the drone yaw, pitch, roll and speed fields are hidden.
        /// </summary>
        bool angles_available = false;
        double current_gx;
        double current_gy;
        double current_gz;
        double current_g_yaw;

        /// <summary>
        /// Mirrors the "iminfo" telemetry key. While it is false, the *_set, ev, image_mode,
        /// color_mode, wb and wb_temp keys still update their text fields where they have one, but
        /// leave the setting combos and the custom white-balance slider alone.
        /// </summary>
        bool image_settings_available = false;
        /// <summary>
        /// Yaw from the latest BINARY_TELEMETRY1 frame, or 0 if that frame was too short to hold
        /// it. Parse subtracts it from the home and zero-point bearings so their arrows point
        /// relative to the drone's nose.
        /// </summary>
        double drone_heading = 0;

        /// <summary>
        /// Home, own and zero-point coordinates from telemetry. The heading helpers read a 0/0 pair
        /// as "no position" and hide the matching arrow.
        /// </summary>
        double gps_home_lat = 0;
        double gps_home_lng = 0;
        double gps_lat = 0;
        double gps_lng = 0;
        double gps_zero_lat = 0;
        double gps_zero_lng = 0;


        /// <summary>
        /// Slide-in panel on the right edge. onMouseMoveUniversal shows it while the pointer is
        /// within sidePanel.size pixels of the overlay's right edge and hides it otherwise.
        /// </summary>
        PanelControl sidePanel;

        /// <summary>
        /// Keyboard speeds as fractions of full scale, multiplied by 65535 when sent. Each key
        /// handler changes one of them and then resends its whole group, so keys held together
        /// combine: with D held (yaw 0.5) pressing W sends lr 0, ud 13107, fb 0, yaw 32767.
        /// </summary>
        double pan_speed_keyboard;
        double tilt_speed_keyboard;
        double lr_speed_keyboard;
        double ud_speed_keyboard;
        double fb_speed_keyboard;
        double yaw_speed_keyboard;

        /// <summary>
        /// Builds the histogram at its grid's size and starts the blink timer at once, before the
        /// control is loaded. It also creates the right-hand side panel and hides the flight,
        /// remote-control, distance, compass and drone-info blocks until the "flinfo" and
        /// "pro_mode" telemetry flags turn them on.
        /// </summary>
        public DJI_Avata(PlayerWindow player)
        {
            this.player = player;
            InitializeComponent();

            histogram = new Histogram(histogram_grid.Width, histogram_grid.Height);
            histogram_grid.Children.Add(histogram);

            rectimer = new Timer(500);
            rectimer.Elapsed += Rectimer_Elapsed;
            rectimer.Start();
            // Only this field's separator is changed. Telemetry parsing and display use Status.nfi
            // instead.
            nfi.NumberDecimalSeparator = ".";
            sidePanel = new PanelControl(PanelControl.Type.Vertical, 180, 20, ControlBlockRight);
            sidePanel.donthide = false;
            flight_block.Visibility = Visibility.Collapsed;
            remotecontrol_block.Visibility = Visibility.Collapsed;
            distance_block.Visibility = Visibility.Collapsed;
            compass_block.Visibility = Visibility.Collapsed;
            drone_info_block.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Fills the shutter combos with UI_locked raised, so any selection event raised while
        /// filling sends no command. It then sets the pointer to SizeAll for dragging, adjusts the
        /// player's video area and background, and applies the OSD and alert choices saved in
        /// Status.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UI_locked = true;
            foreach (string item in ShutterOptionsPhoto)
            {
                actionComboShutterPhoto.Items.Add(item);
            }
            foreach (string item in ShutterOptionsVideo)
            {
                actionComboShutterVideo.Items.Add(item);
            }
            UI_locked = false;

            player.Cursor = Cursors.SizeAll;
            player.SetVideoOffset(0, 40, 0, 40);
            player.SetBgColor(Brushes.Black);

            // ToggleOsd and ToggleAlerts also tick the matching checkboxes, so the boxes start out
            // in the saved state.
            ToggleOsd(Status.show_telemetry);
            ToggleAlerts(Status.show_alerts);
        }
        /// <summary>
        /// Close disposes the timer, and only the constructor creates one, so once this instance is
        /// unloaded its blink and histogram timeout stop for good.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Handles one text telemetry packet. It returns at once on null or empty input, records
        /// the arrival time, then runs all parsing on the UI thread; Invoke is synchronous, so the
        /// calling thread waits until every pair is applied. Example:
        /// "camera_mode=video,sd=,battery_level=12" shows the video controls, the no-SD message and
        /// a red 12% battery bar.
        /// </summary>
        public void Parse(byte[] data)
        {
            if (data == null) return;
            if (data.Length == 0) return;
            // The timestamp is refreshed for any non-empty packet, even if none of its keys is
            // recognised.
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                // Writes below, such as SelectedValue on the shutter combos, can raise change
                // events; the raised flag makes those handlers return without sending a command.
                UI_locked = true;
                string txt = System.Text.Encoding.ASCII.GetString(data);
                foreach (string part in txt.Split(','))
                {
                    if (!String.IsNullOrEmpty(part))
                    {
                        // Only the first two pieces are used, so a value that itself contains '='
                        // is cut short ("k=a=b" gives "a"). A part with no '=' is skipped, while
                        // "sd=" still arrives here with an empty value.
                        string[] kv = part?.Split('=');
                        if (kv.Length < 2) continue;
                        string key = kv[0];
                        string value = kv[1];

                        // Every pair goes to the open settings window first, including keys this
                        // switch handles too. Keys this switch does not know reach only that
                        // window.
                        settingsWindow?.Parse(key, value);

                        switch (key)
                        {
                            case "camera_model":
                                value_camera_model.Text = value;
                                break;
                            // "video" and "photo" each show their own info block, buttons and
                            // shutter combo. Any other value hides both sets and dims both mode
                            // icons to 0.3 opacity.
                            case "camera_mode":
                                value_cameramode.Text = value;
                                camera_mode = value;
                                block_videoinfo.Visibility = value == "video" ? Visibility.Visible : Visibility.Collapsed;
                                block_photoinfo.Visibility = value == "photo" ? Visibility.Visible : Visibility.Collapsed;
                                camera_mode_video.Opacity = (value == "video") ? 1 : 0.3;
                                camera_mode_photo.Opacity = (value == "photo") ? 1 : 0.3;
                                shot_buttons.Visibility = (value == "photo") ? Visibility.Visible : Visibility.Collapsed;
                                rec_buttons.Visibility = (value == "video") ? Visibility.Visible : Visibility.Collapsed;
                                actionComboShutterPhoto.Visibility = (value == "photo") ? Visibility.Visible : Visibility.Collapsed;
                                actionComboShutterVideo.Visibility = (value == "video") ? Visibility.Visible : Visibility.Collapsed;
                                break;
                            // An empty value is read as "no card": the free-space text is hidden
                            // and the no-SD message is shown instead.
                            case "sd":
                                value_sdfree.Text = value;
                                if (value == "")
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
                            case "shots_left":
                                value_photoleft.Text = value;
                                break;

                            case "rec_time_left":
                                value_rectimeleft.Text = value;
                                break;
                            // Visibility of the second time field follows recordActive, which only
                            // binary frames set. So it reflects the record state of the last
                            // binary frame at the moment this key arrives; checking before writing
                            // avoids setting the property again when it is unchanged.
                            case "rec_time":
                                value_rectime.Text = value;
                                value_rectime2.Text = value;
                                if (recordActive)
                                {
                                    if (value_rectime2.Visibility != System.Windows.Visibility.Visible)
                                    {
                                        value_rectime2.Visibility = System.Windows.Visibility.Visible;
                                    }
                                }
                                else
                                {
                                    if (value_rectime2.Visibility != System.Windows.Visibility.Collapsed)
                                    {
                                        value_rectime2.Visibility = System.Windows.Visibility.Collapsed;
                                    }
                                }

                                break;
                            case "rec_state":
                                value_recstate.Text = value;
                                break;
                            // The number is read as thousandths of a volt: "12600" shows "12.6V".
                            // Text that does not parse as a UInt16, or is out of that range,
                            // leaves 0, and 0 hides the field.
                            case "voltage":
                                UInt16 voltage = 0;
                                try
                                {
                                    voltage = Convert.ToUInt16(value);
                                }
                                catch { }
                                double volts = voltage / 1000.0;
                                value_batteryvoltage.Text = volts.ToString("F1", nfi) + "V";
                                value_batteryvoltage.Visibility = voltage > 0 ? Visibility.Visible : Visibility.Collapsed;
                                break;
                            // Unparseable input counts as 0, which hides the drone battery block.
                            // The text fields show the raw string, while the bar uses the parsed
                            // number: 42 gives 42% of MaxWidth in orange; above 50 is green, 16 to
                            // 50 orange, and 15 or less red.
                            case "battery_level":
                                UInt16 battery_level = 0;
                                try
                                {
                                    battery_level = Convert.ToUInt16(value);
                                }
                                catch
                                {
                                }
                                if (battery_level <= 15)
                                {
                                    // Compares brush references, so the foreground is only
                                    // reassigned when the colour actually changes between packets.
                                    if (value_batterylevel.Foreground != Brushes.Red)
                                    {
                                        value_batterylevel.Foreground = Brushes.Red;
                                    }
                                }
                                else
                                {
                                    if (value_batterylevel.Foreground != Brushes.White)
                                    {
                                        value_batterylevel.Foreground = Brushes.White;
                                    }
                                }
                                if (battery_level == 0)
                                {
                                    drone_bat_block.Visibility = Visibility.Collapsed;
                                }
                                else
                                {
                                    drone_bat_block.Visibility = Visibility.Visible;
                                }
                                value_batterylevel.Text = value + "%";
                                battery_level_rect_value.Text = value + "%";
                                battery_level_rect.Width = (((battery_level) / 100.0) * battery_level_rect.MaxWidth);
                                Brush clr = Brushes.Green;
                                if (battery_level <= 50) clr = Brushes.Orange;
                                if (battery_level <= 15) clr = Brushes.Red;
                                battery_level_rect.Fill = clr;
                                break;
                            // Uses the same red/white threshold as the drone battery (15 or less
                            // is red), but a value of 0 does not hide anything.
                            case "goggles_battery_level":
                                UInt16 goggles_battery_level = 0;
                                try
                                {
                                    goggles_battery_level = Convert.ToUInt16(value);
                                }
                                catch
                                {
                                }
                                if (goggles_battery_level <= 15)
                                {
                                    if (goggles_value_batterylevel.Foreground != Brushes.Red)
                                    {
                                        goggles_value_batterylevel.Foreground = Brushes.Red;
                                    }
                                }
                                else
                                {
                                    if (goggles_value_batterylevel.Foreground != Brushes.White)
                                    {
                                        goggles_value_batterylevel.Foreground = Brushes.White;
                                    }
                                }

                                goggles_value_batterylevel.Text = value + "%";
                                break;
                            case "gps_fix":
                                gps_fix_field.Text = value.ToString();
                                break;
                            case "gps_sat_count":
                                gps_sat_count_field.Text = value.ToString();
                                break;
                            // Parsed with Status.nfi and shown with eight decimals. A value that
                            // fails to parse keeps the previous coordinate in both the field and
                            // the label.
                            case "gps_lat":
                                try
                                {
                                    gps_lat = Convert.ToDouble(value, Status.nfi);
                                    drone_gps_lat_field.Text = gps_lat.ToString("F8", Status.nfi);
                                }
                                catch { }
                                break;
                            case "gps_lng":
                                try
                                {
                                    gps_lng = Convert.ToDouble(value, Status.nfi);
                                    drone_gps_lng_field.Text = gps_lng.ToString("F8", Status.nfi);
                                }
                                catch { }
                                break;
                            // The home coordinates stored here also decide whether ShowHomeHeading
                            // shows the home arrow.
                            case "gps_home_lat":
                                try
                                {
                                    gps_home_lat = Convert.ToDouble(value, Status.nfi);
                                    home_gps_lat_field.Text = gps_home_lat.ToString("F8", Status.nfi);
                                }
                                catch { }
                                break;
                            case "gps_home_lng":
                                try
                                {
                                    gps_home_lng = Convert.ToDouble(value, Status.nfi);
                                    home_gps_lng_field.Text = gps_home_lng.ToString("F8", Status.nfi);
                                }
                                catch { }
                                break;
                            // One distance feeds two labels, formatted to one decimal with an "m"
                            // suffix; text that fails to parse changes neither label.
                            case "home_distance":
                                double home_distance = 0;
                                try
                                {
                                    home_distance = double.Parse(value, Status.nfi);
                                    home_distance_field.Text = home_distance.ToString("F1", Status.nfi) + "m";
                                    home_distance_field2.Text = home_distance.ToString("F1", Status.nfi) + "m";
                                }
                                catch { }
                                break;
                            // Turned into a bearing relative to the nose: home_heading 90 with
                            // drone_heading 30 rotates the home arrow by 60. Until a binary frame
                            // arrives, drone_heading is 0 and the raw bearing is used.
                            case "home_heading":
                                double home_heading = 0;
                                try
                                {
                                    home_heading = double.Parse(value, Status.nfi);
                                    ShowHomeHeading(home_heading - drone_heading);
                                }
                                catch { }
                                break;
                            case "alt":
                                double altitude = 0;
                                try
                                {
                                    altitude = double.Parse(value, Status.nfi);
                                    altitude_field.Text = altitude.ToString("F1", Status.nfi) + "m";
                                    altitude_field2.Text = altitude.ToString("F1", Status.nfi) + "m";
                                }
                                catch { }
                                break;
                            // The downward reading is always shown as text, but altitude_block is
                            // visible only for values above 0.1 and up to 8: 5.0 shows it, while
                            // 0.05 or 12 hide it. Hidden, unlike Collapsed, keeps the block's
                            // layout space.
                            case "alt2":
                                double altitude2 = 0;
                                try
                                {
                                    altitude2 = double.Parse(value, Status.nfi);
                                    downward_field.Text = altitude2.ToString("F1", Status.nfi) + "m";
                                    altitude_block.Visibility = (altitude2 > 0.1 && altitude2 <= 8) ? Visibility.Visible : Visibility.Hidden;
                                }
                                catch { }
                                break;
                            // The zero-point pair stored here, together with the drone's own
                            // position, decides in ShowZeroHeading whether the zero-point arrow
                            // and block appear.
                            case "zero_lat":
                                try
                                {
                                    gps_zero_lat = Convert.ToDouble(value, Status.nfi);
                                    zeropoint_gps_lat_field.Text = gps_zero_lat.ToString("F8", Status.nfi);
                                }
                                catch { }
                                break;
                            case "zero_lng":
                                try
                                {
                                    gps_zero_lng = Convert.ToDouble(value, Status.nfi);
                                    zeropoint_gps_lng_field.Text = gps_zero_lng.ToString("F8", Status.nfi);
                                }
                                catch { }
                                break;
                            // "1" means airborne and shows both sets of landing and return-home
                            // buttons; any other value shows the take-off buttons instead.
                            case "in_flight":
                                if (value == "1")
                                {
                                    takeoff_button.Visibility = Visibility.Collapsed;
                                    takeoff_button2.Visibility = Visibility.Collapsed;
                                    landing_buttons.Visibility = Visibility.Visible;
                                    landing_buttons2.Visibility = Visibility.Visible;
                                    rth_buttons.Visibility = Visibility.Visible;
                                    rth_buttons2.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    takeoff_button.Visibility = Visibility.Visible;
                                    takeoff_button2.Visibility = Visibility.Visible;
                                    landing_buttons.Visibility = Visibility.Collapsed;
                                    landing_buttons2.Visibility = Visibility.Collapsed;
                                    rth_buttons.Visibility = Visibility.Collapsed;
                                    rth_buttons2.Visibility = Visibility.Collapsed;
                                }
                                break;
                            case "flight_mode":
                                flight_mode_value.Text = value;
                                break;
                            // Whole seconds, parsed with int.Parse and formatted by
                            // Common.makeTimeMinSec. Text that does not parse leaves the previous
                            // label.
                            case "ftime_left":
                                try
                                {
                                    int ftime_left = int.Parse(value);
                                    flight_time_left_value.Text = Common.makeTimeMinSec(ftime_left);
                                }
                                catch { }
                                break;
                            case "zero_distance":
                                double zero_distance = 0;
                                try
                                {
                                    zero_distance = double.Parse(value, Status.nfi);
                                    zero_distance_field.Text = zero_distance.ToString("F1", Status.nfi) + "m";
                                    zp_distance_field2.Text = zero_distance.ToString("F1", Status.nfi) + "m";
                                }
                                catch { }

                                break;
                            // Made relative to drone_heading in the same way as home_heading
                            // before ShowZeroHeading rotates its arrow.
                            case "zero_heading":
                                double zero_heading = 0;
                                try
                                {
                                    zero_heading = double.Parse(value, Status.nfi);
                                    ShowZeroHeading(zero_heading - drone_heading);
                                }
                                catch { }
                                break;
                            case "resolution":
                                value_resolution.Text = value;
                                break;
                            case "framerate":
                                value_fps.Text = value;
                                break;
                            case "shutter":
                                value_shutter.Text = value;
                                break;
                            // Sets SelectedValue on both shutter combos; a value that matches no
                            // list entry leaves that combo with no selection. Only the combo for
                            // the current camera mode is visible.
                            case "shutter_set":
                                if (image_settings_available) actionComboShutterPhoto.SelectedValue = value;
                                if (image_settings_available) actionComboShutterVideo.SelectedValue = value;
                                break;
                            case "iso":
                                value_iso.Text = value;
                                break;
                            case "iso_set":
                                if (image_settings_available) Common.SetComboValue(actionComboISO, value);
                                break;
                            case "ev":
                                value_ev.Text = value;
                                if (image_settings_available)
                                    Common.SetComboValue(actionComboEV, value);
                                break;
                            case "image_mode":
                                value_vmode.Text = value;
                                if (image_settings_available)
                                    Common.SetComboValue(actionComboVideomode, value);
                                break;
                            case "color_mode":
                                if (image_settings_available)
                                    Common.SetComboValue(actionComboColor, value);
                                break;
                            case "wb":
                                value_wbmode.Text = value;
                                if (image_settings_available)
                                    Common.SetComboValue(actionComboWb, value);
                                break;
                            // The temperature text and the slider are only touched while image
                            // settings are available. A value that Convert.ToInt16 cannot convert
                            // updates the labels but leaves the slider where it was.
                            case "wb_temp":
                                if (image_settings_available)
                                {
                                    value_wb.Text = value + "K";
                                    wbCustomValue.Text = value + "K";
                                    try { actionSliderCustomWB.Value = Convert.ToInt16(value); } catch { }
                                }
                                break;
                            // Anything other than "1" disables the image-setting updates. The flag
                            // takes effect for the keys that come after it in the same packet, so
                            // a packet sending iminfo=1 after iso_set does not apply that ISO to
                            // the combo.
                            case "iminfo":
                                image_settings_available = value == "1" ? true : false;
                                break;
                            // "1" shows the compass, drone-info and distance blocks, which start
                            // collapsed; any other value collapses them again.
                            case "flinfo":
                                if (value == "1")
                                {
                                    compass_block.Visibility = Visibility.Visible;
                                    drone_info_block.Visibility = Visibility.Visible;
                                    distance_block.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    compass_block.Visibility = Visibility.Collapsed;
                                    drone_info_block.Visibility = Visibility.Collapsed;
                                    distance_block.Visibility = Visibility.Collapsed;
                                }
                                break;
                            // "1" shows the flight and remote-control blocks; any other value
                            // collapses them.
                            case "pro_mode":
                                if (value == "1")
                                {
                                    flight_block.Visibility = Visibility.Visible;
                                    remotecontrol_block.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    flight_block.Visibility = Visibility.Collapsed;
                                    remotecontrol_block.Visibility = Visibility.Collapsed;
                                }
                                break;
                            // "1" colours the RC label light green; any other value colours it
                            // orange.
                            case "ctrl_rc_en":
                                drone_control_rc_enabled.Foreground = (value == "1") ? Brushes.LightGreen : Brushes.Orange;
                                break;
                            // "1" shows the enabled button and "0" the disabled one; any other
                            // value hides both.
                            case "ctrl_app_en":
                                drone_control_app_enabled.Visibility = (value == "1") ? Visibility.Visible : Visibility.Collapsed;
                                drone_control_app_disabled.Visibility = (value == "0") ? Visibility.Visible : Visibility.Collapsed;
                                break;
                            // While landing ("1") each landing button is swapped for its cancel
                            // button; any other value swaps them back.
                            case "landing":
                                if (value == "1")
                                {
                                    landing_button.Visibility = Visibility.Collapsed;
                                    landing_button2.Visibility = Visibility.Collapsed;
                                    landing_cancel_button.Visibility = Visibility.Visible;
                                    landing_cancel_button2.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    landing_button.Visibility = Visibility.Visible;
                                    landing_button2.Visibility = Visibility.Visible;
                                    landing_cancel_button.Visibility = Visibility.Collapsed;
                                    landing_cancel_button2.Visibility = Visibility.Collapsed;
                                }
                                break;
                            // Return-to-home uses the same swap as landing: "1" shows the cancel
                            // buttons.
                            case "rth":
                                if (value == "1")
                                {
                                    rth_button.Visibility = Visibility.Collapsed;
                                    rth_button2.Visibility = Visibility.Collapsed;
                                    rth_cancel_button.Visibility = Visibility.Visible;
                                    rth_cancel_button2.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    rth_button.Visibility = Visibility.Visible;
                                    rth_button2.Visibility = Visibility.Visible;
                                    rth_cancel_button.Visibility = Visibility.Collapsed;
                                    rth_cancel_button2.Visibility = Visibility.Collapsed;
                                }
                                break;
                            // Shown as a percentage: above 60 white, 41 to 60 orange, 40 or below
                            // red. The shared signal block takes the visibility of whichever RSSI
                            // key comes last in a packet, so "rssi_v=80,rssi_rc=0" hides it.
                            case "rssi_v":
                                int rssi_video_value = 0;
                                try
                                {
                                    rssi_video_value = int.Parse(value);
                                    rssi_video.Text = rssi_video_value.ToString() + "%";
                                    Brush c = Brushes.White;
                                    if (rssi_video_value <= 60) c = Brushes.Orange;
                                    if (rssi_video_value <= 40) c = Brushes.Red;
                                    rssi_video.Foreground = c;
                                }
                                catch { }
                                signal_level_block.Visibility = rssi_video_value > 0 ? Visibility.Visible : Visibility.Collapsed;
                                break;
                            // Same thresholds as the video RSSI. An unparseable value counts as 0
                            // and hides the shared signal block.
                            case "rssi_rc":
                                int rssi_rc_value = 0;
                                try
                                {
                                    rssi_rc_value = int.Parse(value);
                                    rssi_rc.Text = rssi_rc_value.ToString() + "%";
                                    Brush c = Brushes.White;
                                    if (rssi_rc_value <= 60) c = Brushes.Orange;
                                    if (rssi_rc_value <= 40) c = Brushes.Red;
                                    rssi_rc.Foreground = c;
                                }
                                catch { }
                                signal_level_block.Visibility = rssi_rc_value > 0 ? Visibility.Visible : Visibility.Collapsed;
                                break;
                            // The label takes the raw string before parsing, but only a parsed
                            // value other than 0 keeps the RC battery block visible.
                            case "rc_battery_level":
                                rc_value_battery_level.Text = value + "%";
                                int batl = 0;
                                try
                                {
                                    batl = int.Parse(value);
                                }
                                catch { }
                                if (batl == 0)
                                {
                                    rc_bat_block.Visibility = Visibility.Collapsed;
                                }
                                else
                                {
                                    rc_bat_block.Visibility = Visibility.Visible;
                                }
                                break;
                            // "0" shows the RC battery text in white; any other value shows it in
                            // light green.
                            case "rc_battery_chrg":
                                rc_value_battery_level.Foreground = (value == "0") ? Brushes.White : Brushes.LightGreen;
                                break;
                            case "bandwidth":
                                link_bandwidth_field.Text = value + " MHz";
                                break;
                            case "auto_channel":
                                link_channel_mode_field.Text = value == "1" ? "Auto" : "Manual";
                                break;
                            case "band":
                                link_band_field.Text = value + " GHz";
                                break;
                            case "channel":
                                link_channel_field.Text = value;
                                break;
                            case "freq":
                                link_freq_field.Text = value + " MHz";
                                break;
                            // Any value makes the lens block visible. "1" highlights single mode
                            // and hides the 360 angle controls, "360" highlights 360 mode and
                            // shows them, and other values change only the block's visibility.
                            case "lense_mode":
                                lense_block.Visibility = Visibility.Visible;
                                if (value == "1")
                                {
                                    lense_mode_single_button.Background = Brushes.Yellow;
                                    lense_mode_single_button.Foreground = Brushes.Black;
                                    lense_mode_360_button.Background = Brushes.Black;
                                    lense_mode_360_button.Foreground = Brushes.White;
                                    angle360_block.Visibility = Visibility.Collapsed;
                                }
                                else
                                {
                                    if (value == "360")
                                    {
                                        lense_mode_single_button.Background = Brushes.Black;
                                        lense_mode_single_button.Foreground = Brushes.White;
                                        lense_mode_360_button.Background = Brushes.Yellow;
                                        lense_mode_360_button.Foreground = Brushes.Black;
                                        angle360_block.Visibility = Visibility.Visible;
                                    }
                                }
                                break;
                            // 0 hides the obstacle-camera block. Otherwise buttons 5 and 6 appear
                            // only for counts of at least 5 and 6 respectively (a count of 5 shows
                            // 5 but not 6); buttons 0 to 4 are not changed here. Text that does
                            // not parse leaves the block as it was.
                            case "ass_cam_cnt":
                                try
                                {
                                    int ass_cam_cnt = int.Parse(value);
                                    if (ass_cam_cnt == 0)
                                    {
                                        obstacle_cams_block.Visibility = Visibility.Collapsed;
                                    }
                                    else
                                    {
                                        obstacle_cams_block.Visibility = Visibility.Visible;
                                        if (ass_cam_cnt < 5)
                                        {
                                            visual_assist_button_5.Visibility = Visibility.Collapsed;
                                        }
                                        else
                                        {
                                            visual_assist_button_5.Visibility = Visibility.Visible;
                                        }
                                        if (ass_cam_cnt < 6)
                                        {
                                            visual_assist_button_6.Visibility = Visibility.Collapsed;
                                        }
                                        else
                                        {
                                            visual_assist_button_6.Visibility = Visibility.Visible;
                                        }
                                    }
                                }
                                catch { }
                                break;
                            // All seven buttons are first reset to white on transparent, then one
                            // is highlighted. A value outside "0" to "6" highlights button 0,
                            // because btn starts there.
                            case "ass_cam":
                                visual_assist_button_0.Foreground = Brushes.White;
                                visual_assist_button_1.Foreground = Brushes.White;
                                visual_assist_button_2.Foreground = Brushes.White;
                                visual_assist_button_3.Foreground = Brushes.White;
                                visual_assist_button_4.Foreground = Brushes.White;
                                visual_assist_button_5.Foreground = Brushes.White;
                                visual_assist_button_6.Foreground = Brushes.White;
                                visual_assist_button_0.Background = Brushes.Transparent;
                                visual_assist_button_1.Background = Brushes.Transparent;
                                visual_assist_button_2.Background = Brushes.Transparent;
                                visual_assist_button_3.Background = Brushes.Transparent;
                                visual_assist_button_4.Background = Brushes.Transparent;
                                visual_assist_button_5.Background = Brushes.Transparent;
                                visual_assist_button_6.Background = Brushes.Transparent;
                                Button btn = visual_assist_button_0;
                                switch (value)
                                {
                                    case "0":
                                        btn = visual_assist_button_0;
                                        break;
                                    case "1":
                                        btn = visual_assist_button_1;
                                        break;
                                    case "2":
                                        btn = visual_assist_button_2;
                                        break;
                                    case "3":
                                        btn = visual_assist_button_3;
                                        break;
                                    case "4":
                                        btn = visual_assist_button_4;
                                        break;
                                    case "5":
                                        btn = visual_assist_button_5;
                                        break;
                                    case "6":
                                        btn = visual_assist_button_6;
                                        break;
                                }
                                btn.Foreground = Brushes.Black;
                                btn.Background = Brushes.Yellow;
                                break;
                        }
                    }
                }
                // Cleared only after every part is handled, so change events from the writes above
                // stay suppressed for the whole packet.
                UI_locked = false;
            }));
        }
        /// <summary>
        /// Handles one binary frame, with no null or length check before reading byte 1. Multi-byte
        /// fields are little-endian signed 16-bit values in tenths: bytes 3 and 4 of 0x2C, 0x01
        /// give 300, so pan is 30.0; 0xF6, 0xFF give -10, so -1.0. Fields read inside try blocks
        /// fall back to 0 when a shorter frame ends before them.
        /// </summary>
        public void ParseBinary(byte[] data)
        {
            double drone_yaw;
            double drone_pitch;
            double drone_roll;
            double drone_hspeed;
            double drone_vspeed;

            // Set before the frame type is checked, so even a frame of unknown type counts as
            // fresh telemetry.
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY1)
            {
                byte orientation_lock = data[2];
                // The low byte plus the high byte shifted left by 8 is formed as an int; the cast
                // to short wraps 0x8000 to 0xFFFF into negative values.
                short pan = (short)((UInt16)data[3] + (UInt16)(data[4] << 8));
                short tilt = (short)((UInt16)data[5] + (UInt16)(data[6] << 8));
                short dutch = (short)((UInt16)data[7] + (UInt16)(data[8] << 8));
                double pan_rel = 0;
                double tilt_rel = 0;
                double dutch_rel = 0;
                // Relative angles sit at bytes 26 to 31. A frame shorter than that makes the index
                // throw, the exception is caught, and the relative angles stay 0.
                try
                {
                    pan_rel = (short)((UInt16)data[26] + (UInt16)(data[27] << 8)) / 10.0;
                    tilt_rel = (short)((UInt16)data[28] + (UInt16)(data[29] << 8)) / 10.0;
                    dutch_rel = (short)((UInt16)data[30] + (UInt16)(data[31] << 8)) / 10.0;
                }
                catch { }
                // Stored in the shared Status fields as well as shown here, so other code reading
                // Status sees the latest gimbal angles.
                Status.current_pan = pan / 10.0;
                Status.current_tilt = tilt / 10.0;
                Status.current_dutch = dutch / 10.0;

                byte shot_state_byte = data[9];
                byte rec_state_byte = data[10];
                byte counters_byte = data[11];
                bool shot_makes = false;
                bool shot_busy = false;
                string rec_state_message = "";

                // Reset on each frame. Bit 3 of the record byte marks the camera busy, and bit 3
                // of the shot byte marks a shot in progress, which also counts as busy. When both
                // are set, "SHOT" replaces "BUSY".
                photoStatusShow = false;
                if (((rec_state_byte >> 3) & 1) == 1)
                {
                    shot_busy = true;
                    rec_state_message = "BUSY";
                    photoStatusShow = true;
                }
                if (((shot_state_byte >> 3) & 1) == 1)
                {
                    shot_makes = true;
                    shot_busy = true;
                    rec_state_message = "SHOT";
                    photoStatusShow = true;
                }

                // The top two bits of the shot byte carry the record state, and its message
                // replaces any BUSY or SHOT text. Example: 0x88 sets SHOT through bit 3, then
                // (0x88 >> 6) & 3 = 2 gives "REC", so the message is "REC" and recordActive is
                // true.
                int rec_state = (shot_state_byte >> 6) & 3;
                switch (rec_state)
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

                // Cleared before reading, so a frame that ends early leaves defaults. A frame cut
                // inside this block keeps the values read before the break: the flag and yaw may
                // be set while the speeds stay 0.
                angles_available = false;
                drone_yaw = 0; drone_pitch = 0; drone_roll = 0;
                drone_hspeed = 0; drone_vspeed = 0;
                try
                {
                    angles_available = data[36] == 1 ? true : false;
                    drone_yaw = ((short)(data[37] + (data[38] << 8))) / 10.0;
                    drone_pitch = ((short)(data[39] + (data[40] << 8))) / 10.0;
                    drone_roll = ((short)(data[41] + (data[42] << 8))) / 10.0;
                    double vgx = ((short)(data[43] + (data[44] << 8))) / 10.0;
                    double vgy = ((short)(data[45] + (data[46] << 8))) / 10.0;
                    double vgz = ((short)(data[47] + (data[48] << 8))) / 10.0;
                    drone_hspeed = ((short)(data[51] + (data[52] << 8))) / 10.0;
                    drone_vspeed = ((short)(data[53] + (data[54] << 8))) / 10.0;
                    double g_yaw = ((short)(data[49] + (data[50] << 8))) / 10.0;
                }
                catch { }

                // Saved for Parse, which subtracts it from the home and zero-point bearings when
                // those keys next arrive.
                drone_heading = drone_yaw;

                Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    // The compass dial turns opposite to the yaw: a yaw of 45 rotates it by -45.
                    ShowNorthHeading(-drone_yaw);

                    // Lock state 1 highlights the lock button and colours the indicator yellow;
                    // any other byte highlights unlock and greys the indicator.
                    if (orientation_lock == 1)
                    {
                        actionOrientationUnlock.Background = Brushes.Transparent;
                        actionOrientationUnlock.Foreground = Brushes.White;
                        actionOrientationLock.Background = Brushes.Yellow;
                        actionOrientationLock.Foreground = Brushes.Black;
                        value_orientationlocked.Foreground = Brushes.Yellow;
                    }
                    else
                    {
                        actionOrientationUnlock.Background = Brushes.Yellow;
                        actionOrientationUnlock.Foreground = Brushes.Black;
                        actionOrientationLock.Background = Brushes.Transparent;
                        actionOrientationLock.Foreground = Brushes.White;
                        value_orientationlocked.Foreground = Brushes.Gray;
                    }

                    value_pan.Text = Status.current_pan.ToString("F1", Status.nfi);
                    value_tilt.Text = Status.current_tilt.ToString("F1", Status.nfi);
                    value_dutch.Text = Status.current_dutch.ToString("F1", Status.nfi);
                    value_pan_rel.Text = pan_rel.ToString("F1", Status.nfi);
                    value_tilt_rel.Text = tilt_rel.ToString("F1", Status.nfi);
                    value_dutch_rel.Text = dutch_rel.ToString("F1", Status.nfi);

                    // The gimbal angle block is hidden only when all six absolute and relative
                    // angles are zero.
                    if (pan != 0 || pan_rel != 0 || tilt != 0 || tilt_rel != 0 || dutch != 0 || dutch_rel != 0)
                    {
                        camera_angles_block.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        camera_angles_block.Visibility = Visibility.Collapsed;
                    }

                    if (angles_available)
                    {
                        drone_yaw_field.Text = drone_yaw.ToString("F1", Status.nfi);
                        drone_pitch_field.Text = drone_pitch.ToString("F1", Status.nfi);
                        drone_roll_field.Text = drone_roll.ToString("F1", Status.nfi);
                        drone_hspeed_field.Text = drone_hspeed.ToString("F1", Status.nfi) + " m/s";
                        drone_vspeed_field.Text = drone_vspeed.ToString("F1", Status.nfi) + " m/s";
                        hspeed_field2.Text = drone_hspeed.ToString("F1", Status.nfi) + " m/s";
                        vspeed_field2.Text = drone_vspeed.ToString("F1", Status.nfi) + " m/s";
                        drone_angles_block.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        drone_angles_block.Visibility = Visibility.Collapsed;
                    }

                    // Exactly one of the start and stop images is visible; while recording, the
                    // stop image is the one to click.
                    record_start_image.Visibility = recordActive ? Visibility.Collapsed : Visibility.Visible;
                    record_stop_image.Visibility = recordActive ? Visibility.Visible : Visibility.Collapsed;

                    // While the camera is busy the busy image replaces the shutter image, so a new
                    // shot cannot be clicked until the busy bits clear.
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

                    // The status block stays visible while either recording or a photo action is
                    // being reported. Checking before writing avoids reassigning the property when
                    // it is unchanged.
                    if (recordStatusShow || photoStatusShow)
                    {
                        if (recordStatusBlock.Visibility != Visibility.Visible)
                        {
                            recordStatusBlock.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        if (recordStatusBlock.Visibility != Visibility.Collapsed)
                        {
                            recordStatusBlock.Visibility = Visibility.Collapsed;
                        }
                    }

                    value_recstate.Text = rec_state_message;
                }));
            }
            else
            if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY2)
            {
                // This frame is passed to the histogram without switching to the dispatcher. The
                // timestamp lets the timer clear the histogram once frames stop arriving.
                histogramTimestamp = Network.GetTimestamp();
                // The length given is the frame length minus 15; for example a 271-byte frame
                // passes 256.
                histogram?.SetHistagram(data, data.Length - 2 - 10 - 3);
                histogram?.DrawLayer();
            }
        }
        /// <summary>
        /// ActualWidth and ActualHeight are 0 before the circle has been laid out, so the centre
        /// set here is then the top-left corner. The transform is also handed to
        /// Common.CenterWhenLoaded with the element.
        /// </summary>
        private void ShowNorthHeading(double angle)
        {
            RotateTransform rt = new RotateTransform(angle);
            rt.CenterX = drone_heading_circle.ActualWidth / 2;
            rt.CenterY = drone_heading_circle.ActualHeight / 2;
            drone_heading_circle.RenderTransform = rt;


            Common.CenterWhenLoaded(drone_heading_circle, rt);
        }
        /// <summary>
        /// The arrow is hidden while the home coordinates are 0/0, but the rotation is still
        /// applied, so it is already right when a home position appears.
        /// </summary>
        private void ShowHomeHeading(double angle)
        {
            drone_home_circle.Visibility = ((gps_home_lat == 0 && gps_home_lng == 0)) ? Visibility.Collapsed : Visibility.Visible;

            RotateTransform rt = new RotateTransform(angle);
            rt.CenterX = drone_home_circle.ActualWidth / 2;
            rt.CenterY = drone_home_circle.ActualHeight / 2;
            drone_home_circle.RenderTransform = rt;


            Common.CenterWhenLoaded(drone_home_circle, rt);
        }
        /// <summary>
        /// Needs both the zero point and the drone's own position; if either is 0/0, the arrow and
        /// the zero-point block are collapsed.
        /// </summary>
        private void ShowZeroHeading(double angle)
        {
            if ((gps_zero_lat == 0 && gps_zero_lng == 0) || (gps_lat == 0 && gps_lng == 0))
            {
                drone_zero_circle.Visibility = Visibility.Collapsed;
                zp_block.Visibility = Visibility.Collapsed;
            }
            else
            {
                drone_zero_circle.Visibility = Visibility.Visible;
                zp_block.Visibility = Visibility.Visible;
            }


            RotateTransform rt = new RotateTransform(angle);
            rt.CenterX = drone_zero_circle.ActualWidth / 2;
            rt.CenterY = drone_zero_circle.ActualHeight / 2;
            drone_zero_circle.RenderTransform = rt;


            Common.CenterWhenLoaded(drone_zero_circle, rt);
        }

        /// <summary>
        /// Chooses the command from the clicked image's Name, so renaming an image in the XAML
        /// silently stops its command. Names not listed here send nothing.
        /// </summary>
        private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
        {
            string name = ((Image)sender).Name;
            switch (name)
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
            }
        }

        /// <summary>
        /// Goes through the toggle, so calling it while the window is open closes it.
        /// </summary>
        public void ShowCameraSettings()
        {
            ToggleSettingsWindow();
        }

        /// <summary>
        /// Opens a window owned by the player and kept on top, or closes the open one. Closing also
        /// raises onClosed, which sets the field to null again; that has no further effect.
        /// </summary>
        private void ToggleSettingsWindow()
        {
            if (settingsWindow == null)
            {
                settingsWindow = new DJI_Avata_SettingsWindow(this);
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
        /// Formats seconds as zero-padded hours, minutes and seconds: 3725 gives "01:02:05". Hours
        /// do not wrap, so 360000 gives "100:00:00".
        /// </summary>
        public static String makeTime(ulong value)
        {
            uint hrs = (uint)(value / 3600);
            uint mins = (uint)((value % 3600) / 60);
            uint secs = (uint)(value - (hrs * 3600) - (mins * 60));
            String s_hrs = (hrs >= 10 ? hrs.ToString() : "0" + hrs.ToString());
            String s_mins = (mins >= 10 ? mins.ToString() : "0" + mins.ToString());
            String s_secs = (secs >= 10 ? secs.ToString() : "0" + secs.ToString());
            return s_hrs + ":" + s_mins + ":" + s_secs;
        }

        /// <summary>
        /// Picks the command from the button's Name; the "2" copies of buttons share a case with
        /// their originals. Take-off, landing, return home and setting the zero point ask for
        /// Yes/No first, and cancels and the other buttons send at once.
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;
            switch (name)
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
                case "takeoff_button":
                case "takeoff_button2":
                    MessageBoxResult mbr_takeoff = MessageBox.Show("Take-off?", "Are sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (mbr_takeoff == MessageBoxResult.Yes)
                    {
                        NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"takeoff\",\"value\":\"\"}");
                    }
                    break;
                case "landing_button":
                case "landing_button2":
                    MessageBoxResult mbr_landing = MessageBox.Show("Landing?", "Are sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (mbr_landing == MessageBoxResult.Yes)
                    {
                        NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"landing\",\"value\":\"\"}");
                    }
                    break;
                case "landing_cancel_button":
                case "landing_cancel_button2":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"cancel_landing\",\"value\":\"\"}");
                    break;
                case "rth_button":
                case "rth_button2":
                    MessageBoxResult mbr_rth = MessageBox.Show("Return To Home?", "Are sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (mbr_rth == MessageBoxResult.Yes)
                    {
                        NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"rth\",\"value\":\"\"}");
                    }
                    break;
                case "rth_cancel_button":
                case "rth_cancel_button2":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"cancel_rth\",\"value\":\"\"}");
                    break;
                // Clicking the visible "enabled" button asks for app control to be turned off
                // ("0"), and the "disabled" button asks for it to be turned on.
                case "drone_control_app_enabled":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"control_app\",\"value\":\"0\"}");
                    break;
                case "drone_control_app_disabled":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"control_app\",\"value\":\"1\"}");
                    break;
                case "zeropoint_set_current":
                    MessageBoxResult mbr_zp = MessageBox.Show("Set current point as a zero point?", "Are sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (mbr_zp == MessageBoxResult.Yes)
                    {
                        NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"zeropoint\",\"value\":\"set_current\"}");
                    }
                    break;
                case "image_settings_store_button":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"store_params\",\"value\":\"1\"}");
                    break;
                case "image_settings_forget_button":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"forget_params\",\"value\":\"1\"}");
                    break;
                case "own_settings_button":
                    ToggleSettingsWindow();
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
                // Button 0 sends two messages, the show request and then the assistant setting,
                // both with "0"; the other buttons send only the show request.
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
            }
        }

        /// <summary>
        /// Does nothing while UI_locked is raised. The parameter is the selected ComboBoxItem's
        /// content; the shutter combos hold plain strings, so that cast throws there, the exception
        /// is caught, and their cases read SelectedValue instead. Except for shutter quotes, the
        /// text goes into the command without escaping.
        /// </summary>
        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UI_locked) return;
            ComboBox combobox = ((ComboBox)sender);
            string name = combobox.Name;
            string param = "";
            try { param = ((ComboBoxItem)combobox.SelectedItem).Content.ToString(); } catch { }
            switch (name)
            {
                case "actionComboColor":
                    string s_color = "!{\"cmd\":\"color\",\"param\":\"" + param + "\"}";
                    NetworkHelper.SendString(s_color);
                    break;
                case "actionComboScene":
                    string s_scene = "!{\"cmd\":\"scene\",\"param\":\"" + param + "\"}";
                    NetworkHelper.SendString(s_scene);
                    break;
                // A "custom" choice also sends the current slider value; any other choice sends
                // only the mode.
                case "actionComboWb":
                    string s_wb;
                    if (param == "custom")
                    {
                        s_wb = "!{\"cmd\":\"wb\",\"param\":\"" + param + "\",\"value\":\"" + actionSliderCustomWB.Value.ToString() + "\"}";
                    }
                    else
                    {
                        s_wb = "!{\"cmd\":\"wb\",\"param\":\"" + param + "\"}";
                    }
                    NetworkHelper.SendString(s_wb);
                    break;
                case "actionComboVideomode":
                    string s_vmode = "!{\"cmd\":\"video_mode\",\"param\":\"" + param + "\"}";
                    NetworkHelper.SendString(s_vmode);
                    break;
                case "actionComboShutterPhoto":
                    // Example: choosing 2.5" turns the parameter into 2.5\" so that the quote
                    // stays inside the command's quoted value.
                    try { param = combobox.SelectedValue.ToString(); } catch { }
                    param = param.Replace("\"", "\\\"");
                    string s_shutter = "!{\"cmd\":\"shutter\",\"param\":\"" + param + "\"}";
                    NetworkHelper.SendString(s_shutter);
                    break;
                case "actionComboShutterVideo":
                    try { param = combobox.SelectedValue.ToString(); } catch { }
                    param = param.Replace("\"", "\\\"");
                    string s_shutter2 = "!{\"cmd\":\"shutter\",\"param\":\"" + param + "\"}";
                    NetworkHelper.SendString(s_shutter2);
                    break;
                case "actionComboAperture":
                    string s_aperture = "!{\"cmd\":\"aperture\",\"param\":\"" + param + "\"}";
                    NetworkHelper.SendString(s_aperture);
                    break;
                case "actionComboISO":
                    string s_iso = "!{\"cmd\":\"iso\",\"param\":\"" + param + "\"}";
                    NetworkHelper.SendString(s_iso);
                    break;
                case "actionComboEV":
                    string s_ev = "!{\"cmd\":\"ev\",\"param\":\"" + param + "\"}";
                    NetworkHelper.SendString(s_ev);
                    break;
            }
        }

        /// <summary>
        /// Does nothing while UI_locked is raised, so telemetry moving the slider sends no command.
        /// The custom white balance is rounded to the nearest integer by Convert.ToInt16 and then
        /// down to hundreds: 5678.6 gives 5679, then 5600. The 360 angle is rounded to the nearest
        /// integer.
        /// </summary>
        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UI_locked) return;
            string name = ((Slider)sender).Name;
            switch (name)
            {
                case "actionSliderCustomWB":
                    int temp = Convert.ToInt16(e.NewValue) / 100 * 100;
                    wbCustomValue.Text = temp.ToString() + "K";
                    NetworkHelper.SendString("!{\"cmd\":\"wb\",\"param\":\"custom\",\"value\":\"" + temp.ToString() + "\"}");
                    break;
                case "angle360_slider":
                    int angle = Convert.ToInt16(e.NewValue);
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"angle360\",\"value\":\"" + angle.ToString() + "\"}");
                    break;
            }
        }

        /// <summary>
        /// Runs every 500 ms. While recording it flips the dot between visible and hidden, giving a
        /// one-second blink; otherwise it keeps the dot hidden. When the last histogram frame is
        /// older than 3000 timestamp units the histogram is cleared, and because the timestamp is
        /// not reset, this repeats on each tick until new frames arrive.
        /// </summary>
        private void Rectimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                if (recordActive)
                {
                    rec_circle.Visibility = ((rec_circle.Visibility == Visibility.Visible) ? Visibility.Hidden : Visibility.Visible);
                }
                else
                {
                    if (rec_circle.Visibility != Visibility.Hidden)
                    {
                        rec_circle.Visibility = Visibility.Hidden;
                    }
                }
                if (histogramTimestamp > 0)
                {
                    if ((Network.GetTimestamp() - histogramTimestamp) > 3000)
                    {
                        histogram.Clear();
                    }
                }
            }));
        }

        /// <summary>
        /// Marshals onto the dispatcher, so it can be called from any thread.
        /// </summary>
        private void ShowMainGrid(bool state)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                maingrid.Visibility = state ? Visibility.Visible : Visibility.Collapsed;
            }));
        }
        /// <summary>
        /// Writes the choice back into Status, which UserControl_Loaded reads, so the choice
        /// carries over to the next time the control is loaded.
        /// </summary>
        private void ToggleOsd(bool state)
        {
            goggles_block1.Visibility = state ? Visibility.Visible : Visibility.Collapsed;
            goggles_block2.Visibility = state ? Visibility.Visible : Visibility.Collapsed;

            show_telemetry.IsChecked = state;
            Status.show_telemetry = state;
        }
        private void ToggleAlerts(bool state)
        {
            show_alerts.IsChecked = state;
            Status.show_alerts = state;
        }
        /// <summary>
        /// Picks the handler by checkbox Name and passes on the new checked state.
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
        /// Closes an open settings window on any visibility change, whether the control is being
        /// shown or hidden.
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
        /// Stops and disposes the timer once; later calls find it null and do nothing.
        /// </summary>
        public void Close()
        {
            if (rectimer != null)
            {
                rectimer.Stop();
                rectimer.Dispose();
                rectimer = null;
            }
        }

        public void ShowAutoMovementStatus(bool state, byte index, byte total, byte nearest)
        {
            // not needed
        }

        /// <summary>
        /// Shows the side panel near the right edge, then in RELATIVE mode turns a held drag into
        /// gimbal speeds. The offset is scaled by 0.5/200 and clamped to ±0.5, so a drag of 100 px
        /// right gives 0.25, which is 16383, and 200 px or more gives 32767. Y is negated: dragging
        /// 80 px up gives 13107.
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

            switch (mouseMoveType)
            {
                case MoveType.NONE:
                case MoveType.ABSOLUTE:
                case MoveType.RELATIVE:
                case MoveType.POINTTOCENTER:
                case MoveType.SET_EXPOSURE:
                    if (mouseMoveType == MoveType.RELATIVE)
                    {
                        // Pointer moves over the right control block drop the anchor, so a drag
                        // that passes over the controls must be restarted by a new press.
                        if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
                        {
                            startX = 0;
                            startY = 0;
                            return;
                        }
                        if ((button != 0) && (startX != 0) && (startY != 0))
                        {
                            double rx = (X - startX) * 0.5 / 200.0;
                            double ry = (Y - startY) * 0.5 / 200.0;
                            if (rx > 0.5) rx = 0.5;
                            if (rx < -0.5) rx = -0.5;
                            if (ry > 0.5) ry = 0.5;
                            if (ry < -0.5) ry = -0.5;
                            short a_speed = (short)(rx * 65535);
                            short b_speed = (short)(-ry * 65535);

                            // A message is sent only when at least one speed has changed.
                            if ((prev_value1 != a_speed) || (prev_value2 != b_speed))
                            {
                                prev_value1 = a_speed;
                                prev_value2 = b_speed;
                                NetworkHelper.SendBinaryCommand((byte)5, (byte)0, a_speed, b_speed, 0);
                            }
                        }
                    }
                    break;
                case MoveType.SET_FOCUS:
                    break;
            }
        }
        /// <summary>
        /// In RELATIVE mode a press anchors the drag unless it is over the right control block; an
        /// existing anchor is kept. In SET_FOCUS mode one press sends the point as fractions of
        /// this control's size, for example X 480 of width 960 gives "0.500000", and the mode goes
        /// back to RELATIVE.
        /// </summary>
        public void onMouseDownUniversal(int X, int Y, uint button)
        {
            switch (mouseMoveType)
            {
                case MoveType.RELATIVE:
                    if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
                    {
                        startX = 0;
                        startY = 0;
                        return;
                    }
                    if (startX == 0) startX = X;
                    if (startY == 0) startY = Y;
                    break;
                case MoveType.SET_FOCUS:
                    mouseMoveType = MoveType.RELATIVE;
                    player.Cursor = Cursors.SizeAll;
                    double px = X * 1.0 / this.ActualWidth;
                    double py = Y * 1.0 / this.ActualHeight;
                    string s_px = px.ToString("F6", nfi);
                    string s_py = py.ToString("F6", nfi);
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"point\",\"value\":\"" + s_px + "\",\"value2\":\"" + s_py + "\"}");
                    break;
            }
        }

        /// <summary>
        /// Releasing the button ends the drag and sends zero speeds, also over the right control
        /// block.
        /// </summary>
        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            startX = 0;
            startY = 0;
            NetworkHelper.SendBinaryCommand((byte)5, (byte)0, 0, 0, 0);
        }

        public void onMouseWheelUniversal(int Rotation)
        {
        }

        /// <summary>
        /// Runs two separate switches: one on the mapped CustomKey for gimbal pan/tilt and camera
        /// actions, and one on the raw key for drone motion, so one key press can match both.
        /// Repeats are ignored, so each axis sends once on press and once on release; with null
        /// args nothing is sent, because args?.Key is null.
        /// </summary>
        public void ParseKey(CustomKey key, KeyEventArgs args)
        {
            switch (key)
            {
                // Pan is ±0.1 of full scale, which is ±6553, and it is sent together with the
                // current tilt; holding left and up gives (-6553, 6553).
                case CustomKey.MOVE_LEFT:
                    if (args != null)
                    {
                        if (args.IsRepeat == false)
                        {
                            if (args.IsDown)
                            {
                                pan_speed_keyboard = -0.1;
                            }
                            else
                            {
                                pan_speed_keyboard = 0.0;
                            }
                            short a_speed = (short)(pan_speed_keyboard * 65535);
                            short b_speed = (short)(tilt_speed_keyboard * 65535);
                            NetworkHelper.SendBinaryCommand((byte)5, (byte)0, a_speed, b_speed, 0);
                        }
                    }
                    break;
                case CustomKey.MOVE_RIGHT:
                    if (args != null)
                    {
                        if (args.IsRepeat == false)
                        {
                            if (args.IsDown)
                            {
                                pan_speed_keyboard = 0.1;
                            }
                            else
                            {
                                pan_speed_keyboard = 0.0;
                            }
                            short a_speed = (short)(pan_speed_keyboard * 65535);
                            short b_speed = (short)(tilt_speed_keyboard * 65535);
                            NetworkHelper.SendBinaryCommand((byte)5, (byte)0, a_speed, b_speed, 0);
                        }
                    }
                    break;
                case CustomKey.MOVE_UP:
                    if (args != null)
                    {
                        if (args.IsRepeat == false)
                        {
                            if (args.IsDown)
                            {
                                tilt_speed_keyboard = 0.1;
                            }
                            else
                            {
                                tilt_speed_keyboard = 0.0;
                            }
                            short a_speed = (short)(pan_speed_keyboard * 65535);
                            short b_speed = (short)(tilt_speed_keyboard * 65535);
                            NetworkHelper.SendBinaryCommand((byte)5, (byte)0, a_speed, b_speed, 0);
                        }
                    }
                    break;
                case CustomKey.MOVE_DOWN:
                    if (args != null)
                    {
                        if (args.IsRepeat == false)
                        {
                            if (args.IsDown)
                            {
                                tilt_speed_keyboard = -0.1;
                            }
                            else
                            {
                                tilt_speed_keyboard = 0.0;
                            }
                            short a_speed = (short)(pan_speed_keyboard * 65535);
                            short b_speed = (short)(tilt_speed_keyboard * 65535);
                            NetworkHelper.SendBinaryCommand((byte)5, (byte)0, a_speed, b_speed, 0);
                        }
                    }
                    break;
                // Acts on key release. In video mode it sends stop or start depending on
                // recordActive, in photo mode it takes a shot, and with no known mode it does
                // nothing.
                case CustomKey.REC_SHOT:
                    if (args != null)
                    {
                        if ((args.IsRepeat == false) && (args.IsDown == false))
                        {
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
                            }
                        }
                    }
                    break;
                // Acts on key release and asks for the other camera mode; with no known mode it
                // does nothing.
                case CustomKey.PHOTO_VIDEO:
                    if (args != null)
                    {
                        if ((args.IsRepeat == false) && (args.IsDown == false))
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
                    }
                    break;
            }

            switch (args?.Key)
            {
                case Key.A:
                    if (args != null)
                    {
                        if (args.IsRepeat == false)
                        {
                            if (args.IsDown)
                            {
                                yaw_speed_keyboard = -0.5;
                            }
                            else
                            {
                                yaw_speed_keyboard = 0.0;
                            }
                            short lr_speed_keyboard_value = (short)(lr_speed_keyboard * 65535);
                            short ud_speed_keyboard_value = (short)(ud_speed_keyboard * 65535);
                            short fb_speed_keyboard_value = (short)(fb_speed_keyboard * 65535);
                            short yaw_speed_keyboard_value = (short)(yaw_speed_keyboard * 65535);
                            NetworkHelper.SendBinaryCommand4((byte)5, (byte)30, lr_speed_keyboard_value, ud_speed_keyboard_value, fb_speed_keyboard_value, yaw_speed_keyboard_value);
                        }
                    }
                    break;
                case Key.D:
                    if (args != null)
                    {
                        if (args.IsRepeat == false)
                        {
                            if (args.IsDown)
                            {
                                yaw_speed_keyboard = 0.5;
                            }
                            else
                            {
                                yaw_speed_keyboard = 0.0;
                            }
                            short lr_speed_keyboard_value = (short)(lr_speed_keyboard * 65535);
                            short ud_speed_keyboard_value = (short)(ud_speed_keyboard * 65535);
                            short fb_speed_keyboard_value = (short)(fb_speed_keyboard * 65535);
                            short yaw_speed_keyboard_value = (short)(yaw_speed_keyboard * 65535);
                            NetworkHelper.SendBinaryCommand4((byte)5, (byte)30, lr_speed_keyboard_value, ud_speed_keyboard_value, fb_speed_keyboard_value, yaw_speed_keyboard_value);
                        }
                    }
                    break;
                case Key.W:
                    if (args != null)
                    {
                        if (args.IsRepeat == false)
                        {
                            if (args.IsDown)
                            {
                                ud_speed_keyboard = 0.2;
                            }
                            else
                            {
                                ud_speed_keyboard = 0.0;
                            }
                            short lr_speed_keyboard_value = (short)(lr_speed_keyboard * 65535);
                            short ud_speed_keyboard_value = (short)(ud_speed_keyboard * 65535);
                            short fb_speed_keyboard_value = (short)(fb_speed_keyboard * 65535);
                            short yaw_speed_keyboard_value = (short)(yaw_speed_keyboard * 65535);
                            NetworkHelper.SendBinaryCommand4((byte)5, (byte)30, lr_speed_keyboard_value, ud_speed_keyboard_value, fb_speed_keyboard_value, yaw_speed_keyboard_value);
                        }
                    }
                    break;
                case Key.S:
                    if (args != null)
                    {
                        if (args.IsRepeat == false)
                        {
                            if (args.IsDown)
                            {
                                ud_speed_keyboard = -0.2;
                            }
                            else
                            {
                                ud_speed_keyboard = 0.0;
                            }
                            short lr_speed_keyboard_value = (short)(lr_speed_keyboard * 65535);
                            short ud_speed_keyboard_value = (short)(ud_speed_keyboard * 65535);
                            short fb_speed_keyboard_value = (short)(fb_speed_keyboard * 65535);
                            short yaw_speed_keyboard_value = (short)(yaw_speed_keyboard * 65535);
                            NetworkHelper.SendBinaryCommand4((byte)5, (byte)30, lr_speed_keyboard_value, ud_speed_keyboard_value, fb_speed_keyboard_value, yaw_speed_keyboard_value);
                        }
                    }
                    break;
                case Key.J:
                    if (args != null)
                    {
                        if (args.IsRepeat == false)
                        {
                            if (args.IsDown)
                            {
                                lr_speed_keyboard = -0.2;
                            }
                            else
                            {
                                lr_speed_keyboard = 0.0;
                            }
                            short lr_speed_keyboard_value = (short)(lr_speed_keyboard * 65535);
                            short ud_speed_keyboard_value = (short)(ud_speed_keyboard * 65535);
                            short fb_speed_keyboard_value = (short)(fb_speed_keyboard * 65535);
                            short yaw_speed_keyboard_value = (short)(yaw_speed_keyboard * 65535);
                            NetworkHelper.SendBinaryCommand4((byte)5, (byte)30, lr_speed_keyboard_value, ud_speed_keyboard_value, fb_speed_keyboard_value, yaw_speed_keyboard_value);
                        }
                    }
                    break;
                case Key.L:
                    if (args != null)
                    {
                        if (args.IsRepeat == false)
                        {
                            if (args.IsDown)
                            {
                                lr_speed_keyboard = 0.2;
                            }
                            else
                            {
                                lr_speed_keyboard = 0.0;
                            }
                            short lr_speed_keyboard_value = (short)(lr_speed_keyboard * 65535);
                            short ud_speed_keyboard_value = (short)(ud_speed_keyboard * 65535);
                            short fb_speed_keyboard_value = (short)(fb_speed_keyboard * 65535);
                            short yaw_speed_keyboard_value = (short)(yaw_speed_keyboard * 65535);
                            NetworkHelper.SendBinaryCommand4((byte)5, (byte)30, lr_speed_keyboard_value, ud_speed_keyboard_value, fb_speed_keyboard_value, yaw_speed_keyboard_value);
                        }
                    }
                    break;
                case Key.I:
                    if (args != null)
                    {
                        if (args.IsRepeat == false)
                        {
                            if (args.IsDown)
                            {
                                fb_speed_keyboard = 0.2;
                            }
                            else
                            {
                                fb_speed_keyboard = 0.0;
                            }
                            short lr_speed_keyboard_value = (short)(lr_speed_keyboard * 65535);
                            short ud_speed_keyboard_value = (short)(ud_speed_keyboard * 65535);
                            short fb_speed_keyboard_value = (short)(fb_speed_keyboard * 65535);
                            short yaw_speed_keyboard_value = (short)(yaw_speed_keyboard * 65535);
                            NetworkHelper.SendBinaryCommand4((byte)5, (byte)30, lr_speed_keyboard_value, ud_speed_keyboard_value, fb_speed_keyboard_value, yaw_speed_keyboard_value);
                        }
                    }
                    break;
                case Key.K:
                    if (args != null)
                    {
                        if (args.IsRepeat == false)
                        {
                            if (args.IsDown)
                            {
                                fb_speed_keyboard = -0.2;
                            }
                            else
                            {
                                fb_speed_keyboard = 0.0;
                            }
                            short lr_speed_keyboard_value = (short)(lr_speed_keyboard * 65535);
                            short ud_speed_keyboard_value = (short)(ud_speed_keyboard * 65535);
                            short fb_speed_keyboard_value = (short)(fb_speed_keyboard * 65535);
                            short yaw_speed_keyboard_value = (short)(yaw_speed_keyboard * 65535);
                            NetworkHelper.SendBinaryCommand4((byte)5, (byte)30, lr_speed_keyboard_value, ud_speed_keyboard_value, fb_speed_keyboard_value, yaw_speed_keyboard_value);
                        }
                    }
                    break;
            }
        }
    }
}
