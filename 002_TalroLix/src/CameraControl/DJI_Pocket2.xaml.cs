/*
 * Runs a camera and gimbal control overlay: it turns incoming telemetry into UI state and turns
 * mouse, keyboard, joystick and button input into commands sent through NetworkHelper. Text
 * telemetry reaches Parse as comma-separated name=value pairs. Binary telemetry reaches
 * ParseBinary, where byte 1 selects a status, histogram or tracking-box packet. Both push UI work
 * through the WPF dispatcher, and the UI_locked flag keeps controls set by telemetry from sending
 * commands back. Three timers run beside them: record-dot blink with stale-overlay cleanup,
 * focus-marker blink, and joystick polling. Close stops the timers and detaches the static
 * joystick event.
 */
using System;
using System.Data;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Timers;
using System.Globalization;
using System.Net.Http;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Interaction logic for DJI_Pocket2.xaml
    /// </summary>
    public partial class DJI_Pocket2 : UserControl, CameraControlInterface
    {

        /// <summary>
        /// Fires every 500 ms on a thread-pool thread. Rectimer_Elapsed blinks the record dot and
        /// hides the tracking box and histogram once their packets stop arriving.
        /// </summary>
        private System.Timers.Timer rectimer = null;
        /// <summary>
        /// Dispatcher timer that ticks every 100 ms on the UI thread to blink the focus marker. It
        /// is not started in the constructor; ShowFocusing starts and stops it.
        /// </summary>
        private DispatcherTimer focusTimer = null;
        /// <summary>
        /// Polls the joystick. JoystickTimer_Elapsed switches its interval between 50 while a
        /// joystick is found and 1000 while none is.
        /// </summary>
        private System.Timers.Timer joystickTimer = null;
        public PlayerWindow player = null;

        /// <summary>
        /// Null while no settings window is open. Parse forwards several telemetry keys to it
        /// through null-conditional calls, so with no window those keys are simply dropped.
        /// </summary>
        DJI_Pocket2_SettingsWindow settingsWindow = null;

        /// <summary>
        /// Drawing surface placed inside histogram_grid. Histogram packets in ParseBinary feed it,
        /// and the record timer clears it when those packets stop.
        /// </summary>
        Histogram histogram = null;
        /// <summary>
        /// Network.GetTimestamp value of the last histogram packet. Zero means none has arrived
        /// yet, which keeps Rectimer_Elapsed from clearing the histogram before any data exists.
        /// </summary>
        double histogramTimestamp = 0;

        /// <summary>
        /// Forces '.' as the decimal separator, so zoom text and the coordinates sent in commands
        /// do not follow the machine's culture settings.
        /// </summary>
        private NumberFormatInfo nfi = new NumberFormatInfo();
        /// <summary>
        /// Screen position where a relative drag began. Zero in both means no drag is active, so a
        /// press whose X or Y is exactly 0 leaves that axis unset, and no motion is sent until a
        /// nonzero start is recorded.
        /// </summary>
        private double startX = 0;
        private double startY= 0;
        /// <summary>
        /// Last pan and tilt values sent by a mouse drag. A new binary command goes out only when
        /// one of them differs from the newly computed value.
        /// </summary>
        private short prev_value1 = 0;
        private short prev_value2 = 0;
        private short prev_value3 = 0;

        /// <summary>
        /// Last axis values sent from the joystick. ParseJoystick compares against them, so a stick
        /// that has not moved sends nothing.
        /// </summary>
        private short joystick_prev_value1 = 0;
        private short joystick_prev_value2 = 0;
        private short joystick_prev_value3 = 0;

        /// <summary>
        /// Current keyboard speed for each axis: -0.1, 0 or 0.1. The axes are kept separately, so
        /// pressing a pan key and a tilt key together sends both in one command.
        /// </summary>
        private double pan_speed_keyboard = 0;
        private double tilt_speed_keyboard = 0;

        /// <summary>
        /// Set only from the recording bits of binary telemetry. It drives the record/stop images,
        /// the blinking dot and the rec_time overlay. It also decides whether a record key or
        /// trigger sends start or stop.
        /// </summary>
        public bool recordActive = false;
        /// <summary>
        /// recordStatusShow and photoStatusShow together decide whether recordStatusBlock is shown.
        /// Both are recomputed on every status packet.
        /// </summary>
        public bool recordStatusShow = false;
        public bool photoStatusShow = false;

        /// <summary>
        /// Time of the last tracking packet. Zero means no tracking box is live, and
        /// Rectimer_Elapsed resets it to zero after hiding a box that went stale.
        /// </summary>
        private double tracking_timestamp = 0;

        /// <summary>
        /// Updated by the battery_charging key and read when battery_level is handled. Within one
        /// message, a battery_charging key placed after battery_level therefore only affects the
        /// color on the next level update.
        /// </summary>
        public bool battery_charging = false;

        /// <summary>
        /// While true, ActionComboSelectionChanged and ActionSlider_ValueChanged return at once, so
        /// controls changed by code rather than by the user send no command. It starts true and
        /// stays so until UserControl_Loaded has filled the shutter list.
        /// </summary>
        bool UI_locked = true;
        /// <summary>
        /// Last focusing byte applied by ShowFocusing. Starting at 255 makes the first packet take
        /// effect, unless that packet also carries 255.
        /// </summary>
        private byte focusing_prev_state = 255;

        /// <summary>
        /// Holds MF, AFS, AFC or an empty string, set from the focus type byte. It is read by the
        /// status UI block and by the focus-mode joystick trigger.
        /// </summary>
        private string focus_type_str = "";

        /// <summary>
        /// Values of the packet-type byte at index 1 of a binary telemetry packet, as tested in
        /// ParseBinary.
        /// </summary>
        public enum TelemetryTypes
        {
            BINARY_TELEMETRY1 = 0,
            BINARY_TELEMETRY2 = 1,
            BINARY_TELEMETRY3 = 2
        }

        /// <summary>
        /// Last camera_mode text received, such as video, photo or playback. The record/shot and
        /// mode-toggle inputs act only for video or photo. Playback or unknown hides the shooting
        /// controls on the next status packet.
        /// </summary>
        private string camera_mode = "";

        /// <summary>
        /// Shutter labels ordered from longest to shortest exposure; a trailing quote marks whole
        /// seconds. UserControl_Loaded loads them into actionComboShutter, and shutter_set
        /// telemetry selects the entry whose text equals the received value.
        /// </summary>
        public string[] ShutterOptions = new string[]{
        "8\"", "7\"", "6\"", "5\"", "4\"", "3.2\"", "3\"", "2.5\"", "2\"", "1.6\"", "1.3\"", "1\"",
    "1/1.25", "1/1.67", "1/2", "1/2.5", "1/3", "1/4", "1/5", "1/6.25", "1/8", "1/10", "1/12.5",
    "1/15", "1/20", "1/25", "1/30", "1/40", "1/50", "1/60", "1/80", "1/100", "1/120",
    "1/160", "1/200", "1/240", "1/320", "1/400", "1/500", "1/640", "1/800", "1/1000",
    "1/1250", "1/1600", "1/2000", "1/2500", "1/3200", "1/4000", "1/5000", "1/6400", "1/8000"
        };

        /// <summary>
        /// Decides what a press and drag in the video area does. RELATIVE drags the gimbal.
        /// SET_FOCUS, SET_EXPOSURE and SET_TRACKING_AREA are one-shot picks armed by buttons. A
        /// value with no case of its own in a mouse method falls into that method's RELATIVE
        /// branch.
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
        /// prevMouseMoveType holds the mode to return to after a tracking-area pick. The focus and
        /// exposure picks return straight to RELATIVE instead.
        /// </summary>
        private MoveType mouseMoveType = MoveType.RELATIVE;
        private MoveType prevMouseMoveType = MoveType.RELATIVE;


        /// <summary>
        /// InitializeComponent must run before the histogram is built, because histogram_grid and
        /// its size come from the XAML. The record and joystick timers start at once, while the
        /// focus timer only gets its interval. The joystick trigger subscription made here is
        /// removed in Close.
        /// </summary>
        public DJI_Pocket2(PlayerWindow player)
        {
            this.player = player;
            InitializeComponent();

            histogram = new Histogram(histogram_grid.Width, histogram_grid.Height);
            histogram_grid.Children.Add(histogram);

            // 500 ms is both the half-period of the record-dot blink and the interval of the
            // stale-overlay check.
            rectimer = new System.Timers.Timer(500);
            rectimer.Elapsed += Rectimer_Elapsed;
            rectimer.Start();

            focusTimer = new DispatcherTimer();
            focusTimer.Tick += FocusTimer_Tick;
            focusTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);

            // Starts at 1000; the first tick after a joystick is found shortens it to 50.
            joystickTimer = new System.Timers.Timer(1000.0);
            joystickTimer.Elapsed += JoystickTimer_Elapsed; ;
            joystickTimer.Start();

            Joystick.onTriggerChanged += Joystick_onTriggerChanged;

            nfi.NumberDecimalSeparator = ".";

            // Side panel laid over ControlBlockRight. onMouseMoveUniversal shows it while the
            // pointer is within its size of the overlay's right edge.
            sidePanel = new PanelControl(PanelControl.Type.Vertical, 150, 20, ControlBlockRight);
            sidePanel.donthide = false;

        }

        /// <summary>
        /// Fills the shutter list under UI_locked, so any selection event raised meanwhile sends
        /// nothing. It then sets the drag cursor that matches the default RELATIVE mode.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            

            UI_locked = true;
            foreach (string s in ShutterOptions)
            {
                this.actionComboShutter.Items.Add(s);
            }
            UI_locked = false;

            player.Cursor = Cursors.SizeAll;
        }

        /// <summary>
        /// Unloading the control stops its timers and joystick subscription through Close.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Flips the focus marker's visibility on each tick, which gives a 100 ms blink while the
        /// camera is focusing.
        /// </summary>
        private void FocusTimer_Tick(object sender, EventArgs e)
        {
            if (this.focus_point_rect.Visibility == Visibility.Visible)
            {
                this.focus_point_rect.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.focus_point_rect.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Set from bits 0 and 1 of byte 2 of a status packet. orientation_lock also decides lock
        /// or unlock for the joystick trigger, and upside_down drives the automatic flip.
        /// </summary>
        private byte orientation_lock = 0;
        private byte upside_down = 0;

        /// <summary>
        /// Handles text telemetry such as camera_mode=video,ev=0.3. The timestamp is taken before
        /// the dispatcher hop, so staleness checks see the arrival time. The whole parse runs
        /// synchronously on the UI thread under UI_locked, so combo boxes set here do not echo
        /// commands. Pairs without '=' are skipped, only the text between the first and second '='
        /// is used, and unknown names are ignored.
        /// </summary>
        public void Parse(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            Application.Current.Dispatcher.Invoke(delegate
            {
                UI_locked = true;
                string str = System.Text.Encoding.ASCII.GetString(data);
                string[] strs = str.Split(',');
                foreach (string s in strs)
                {
                    string[] vars = s.Split('=');
                    if (vars.Length < 2) continue;
                    string telem_name = vars[0];
                    string telem_value = vars[1];

                    switch (telem_name)
                    {
                        case "camera_model":
                            value_camera_model.Text = telem_value;
                            break;
                        // Besides showing the mode, this stores it for the key and joystick
                        // handlers and switches the info blocks, the mode-button highlight and the
                        // record/shot buttons. Any value other than the three listed collapses all
                        // three info blocks and dims both mode buttons.
                        case "camera_mode":
                            value_cameramode.Text = telem_value;
                            this.camera_mode = telem_value;
                            block_videoinfo.Visibility = telem_value == "video" ? Visibility.Visible : Visibility.Collapsed;
                            block_photoinfo.Visibility = telem_value == "photo" ? Visibility.Visible : Visibility.Collapsed;
                            block_playbackinfo.Visibility = telem_value == "playback" ? Visibility.Visible : Visibility.Collapsed;
                            camera_mode_video.Opacity = telem_value == "video" ? 1.0 : 0.3;
                            camera_mode_photo.Opacity = telem_value == "photo" ? 1.0 : 0.3;
                            shot_buttons.Visibility = telem_value == "photo" ? Visibility.Visible : Visibility.Collapsed;
                            rec_buttons.Visibility = telem_value == "video" ? Visibility.Visible : Visibility.Collapsed;
                            break;
                        // An empty value is taken as no card: the no-card message replaces the
                        // free-space text and its label.
                        case "sd":
                            value_sdfree.Text = telem_value;
                            if (telem_value == "")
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
                            value_photoleft.Text = telem_value;
                            break;
                        case "rec_time_left":
                            value_rectimeleft.Text = telem_value;
                            break;
                        // value_rectime2 is the overlay copy of the recording time. It is shown
                        // only while recordActive, which comes from binary telemetry, not from
                        // this message.
                        case "rec_time":
                            value_rectime.Text = telem_value;
                            value_rectime2.Text = telem_value;
                            if (recordActive)
                            {
                                if (value_rectime2.Visibility != Visibility.Visible)
                                {
                                    value_rectime2.Visibility = Visibility.Visible;
                                }
                            }
                            else
                            {
                                if (value_rectime2.Visibility != Visibility.Collapsed)
                                {
                                    value_rectime2.Visibility = Visibility.Collapsed;
                                }
                            }
                            break;
                        case "rec_state":
                            value_recstate.Text = telem_value;
                            break;
                        // Shows exactly one button: stopped offers play, playing offers pause,
                        // paused offers resume. Any other value leaves the buttons as they were.
                        case "pl_state":
                            value_playback_state.Text = telem_value;
                            switch (telem_value)
                            {
                                case "stopped":
                                    play_button.Visibility = Visibility.Visible;
                                    pause_button.Visibility = Visibility.Collapsed;
                                    resume_button.Visibility = Visibility.Collapsed;
                                    break;
                                case "playing":
                                    play_button.Visibility = Visibility.Collapsed;
                                    pause_button.Visibility = Visibility.Visible;
                                    resume_button.Visibility = Visibility.Collapsed;
                                    break;
                                case "paused":
                                    play_button.Visibility = Visibility.Collapsed;
                                    pause_button.Visibility = Visibility.Collapsed;
                                    resume_button.Visibility = Visibility.Visible;
                                    break;
                            }
                            break;
                        case "pl_id":
                            value_playback_itemid.Text = telem_value;
                            break;
                        case "pl_dur":
                            value_playback_duration.Text = telem_value;
                            break;
                        case "pl_time":
                            value_playback_time.Text = telem_value;
                            break;
                        // A value that is not a whole number in UInt16 range stays 0 because the
                        // exception is swallowed. A zero voltage hides the field, although its
                        // text is still set.
                        case "voltage":
                            UInt16 voltage = 0;
                            try
                            {
                                voltage = Convert.ToUInt16(telem_value);
                            }
                            catch { }
                            value_batteryvoltage.Text = telem_value;
                            value_batteryvoltage.Visibility = voltage > 0 ? Visibility.Visible : Visibility.Collapsed;
                            break;
                        // Green while charging. Otherwise a level of 15 or less shows red and
                        // anything above shows white. A non-numeric value counts as 0, so it shows
                        // red unless charging. The foreground is assigned only when it differs.
                        case "battery_level":
                            UInt16 battery_level = 0;
                            try
                            {
                                battery_level = Convert.ToUInt16(telem_value);
                            }
                            catch { }
                            if (battery_charging)
                            {
                                if (value_batterylevel.Foreground != Brushes.LightGreen)
                                {
                                    value_batterylevel.Foreground = Brushes.LightGreen;
                                }
                            }
                            else
                            {
                                if (battery_level <= 15)
                                {
                                    if (value_batterylevel.Foreground != Brushes.Red)
                                    {
                                        value_batterylevel.Foreground = Brushes.Red;
                                    }
                                }
                                else if (value_batterylevel.Foreground != Brushes.White)
                                {
                                    value_batterylevel.Foreground = Brushes.White;
                                }
                            }
                            // The raw text gets a percent sign, so a level of 80 shows as 80%.
                            value_batterylevel.Text = telem_value+"%";
                            break;
                        // Only the value 1 means charging; any other value clears the flag.
                        case "battery_charging":
                            if (telem_value == "1")
                            {
                                battery_charging = true;
                            }
                            else
                            {
                                battery_charging = false;
                            }
                            break;
                        // shot_mode, format, ratio, sensor, video_std, antiflicker and histogram
                        // are passed to an open settings window. format goes under the key
                        // resolution and ratio under aspect; the rest keep their names. shot_mode
                        // is also shown locally.
                        case "shot_mode":
                            value_photomode.Text = telem_value;
                            settingsWindow?.Parse("shotmode", telem_value);
                            break;
                        case "resolution":
                            value_resolution.Text = telem_value;
                            break;
                        case "framerate":
                            value_fps.Text = telem_value;
                            break;
                        case "format":
                            settingsWindow?.Parse("resolution", telem_value);
                            break;
                        // A value of 1 highlights the lock button, and 0 highlights the unlock
                        // button. The exposure-point marker is shown only for 0, so any other
                        // value grays both buttons and hides the marker.
                        case "ae":
                            value_ae.Foreground = telem_value == "1" ? Brushes.Yellow : Brushes.Gray;
                            ae_locked_button.Foreground = telem_value == "1" ? Brushes.Yellow : Brushes.Gray;
                            ae_unlocked_button.Foreground = telem_value == "0" ? Brushes.Yellow : Brushes.Gray;
                            ae_point_rect.Visibility = telem_value == "0" ? Visibility.Visible : Visibility.Collapsed;
                            break;
                        case "aperture":
                            value_aperture.Text = telem_value;
                            break;
                        case "shutter":
                            value_shutter.Text = telem_value;
                            break;
                        // Selects the shutter entry whose text equals the value. Because UI_locked
                        // is set, the selection change does not send a shutter command back.
                        case "shutter_set":
                            actionComboShutter.SelectedValue = telem_value;
                            break;
                        case "iso":
                            value_iso.Text = telem_value;
                            break;
                        case "iso_set":
                            Common.SetComboValue(actionComboISO, telem_value);
                            break;
                        // The value is parsed with Status.nfi into Status.current_ev. If parsing
                        // fails, the previous value is kept and only the text and combo are
                        // updated.
                        case "ev":
                            value_ev.Text = telem_value;
                            try
                            {
                                Status.current_ev = Convert.ToDouble(telem_value, Status.nfi);
                            }
                            catch { }
                            Common.SetComboValue(actionComboEV, telem_value);
                            break;
                        case "image_mode":
                            this.value_vmode.Text = telem_value;
                            Common.SetComboValue(actionComboVideomode, telem_value);
                            break;
                        case "color_mode":
                            this.value_color.Text = telem_value;
                            Common.SetComboValue(actionComboColor, telem_value);
                            break;
                        case "wb":
                            this.value_wbmode.Text = telem_value;
                            Common.SetComboValue(actionComboWb, telem_value);
                            break;
                        // Shown with a K suffix, so 5600 becomes 5600K.
                        case "wb_temp":
                            this.value_wb.Text = telem_value + "K";
                            break;
                        case "ratio":
                            settingsWindow?.Parse("aspect", telem_value);
                            break;
                        case "sensor":
                            settingsWindow?.Parse("sensor", telem_value);
                            break;
                        case "video_std":
                            settingsWindow?.Parse("video_std", telem_value);
                            break;
                        case "antiflicker":
                            settingsWindow?.Parse("antiflicker", telem_value);
                            break;
                        case "histogram":
                            settingsWindow?.Parse("histogram", telem_value);
                            break;
                    }
                }
                UI_locked = false;
            });
        }

        /// <summary>
        /// Handles binary telemetry. data[1] is the packet type, so each packet matches at most one
        /// of the three blocks. 16-bit fields are little-endian, low byte first. The status packet
        /// reads byte 2 flags, bytes 3-8 angles, bytes 9-11 shot/record bits, bytes 12-25 focus and
        /// exposure point, bytes 34-37 zoom and byte 38 position flags. Only the reads of bytes
        /// 36-38 are wrapped so that shorter packets leave those values at 0 or false.
        /// </summary>
        public void ParseBinary(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();
            if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY1)
            {
                // Example: data[2] = 0x03 sets both orientation_lock and upside_down to 1.
                this.orientation_lock = (byte)(data[2] & 0x01);
                this.upside_down = (byte)((data[2] >> 1) & 0x01);

                // The int sum is narrowed to Int16, so bytes 0xF6,0xFF give 65526, which becomes
                // -10 and is shown as -1.0. Values are tenths: bytes 0x2C,0x01 are 300, which
                // becomes 30.0.
                Int16 current_pan = (Int16)(data[3] + (data[4] << 8));
                Int16 current_tilt = (Int16)(data[5] + (data[6] << 8));
                Int16 current_dutch = (Int16)(data[7] + (data[8] << 8));

                Status.current_pan = current_pan / 10.0;
                Status.current_tilt = current_tilt / 10.0;
                Status.current_dutch = current_dutch / 10.0;

                bool position_normal = false;
                bool position_selfie = false;
                bool fpv_mode = false;

                // If the packet is too short for byte 38, the exception is swallowed and all three
                // flags stay false.
                try
                {
                    position_normal = (byte)((data[38] >> 0) & 0x01) == 1;
                    position_selfie = (byte)((data[38] >> 1) & 0x01) == 1;
                    fpv_mode = (byte)((data[38] >> 2) & 0x01) == 1;
                }
                catch { }

                byte shot_state = data[9];
                byte video_state = data[10];
                byte shot_state2 = data[11];

                bool shot_makes = false;
                bool shot_busy = false;

                string rec_state_message = "";

                // Reset on each packet so that the status block hides when neither the busy bit
                // nor the shot bit is set and no recording is under way.
                photoStatusShow = false;

                // Bit 3 of byte 11 marks busy. Bit 3 of byte 9, tested next, marks a shot in
                // progress and overrides the message.
                if (((shot_state2 >> 3) & 0x01) == 1)
                {
                    shot_busy = true;
                    rec_state_message = "BUSY";
                    photoStatusShow = true;
                }

                if (((shot_state >> 3) & 0x01) == 1)
                {
                    shot_makes = true;
                    shot_busy = true;
                    rec_state_message = "SHOT";
                    photoStatusShow = true;
                }

                // Bits 6-7 of byte 9 give the recording phase. Example: byte 9 = 0x88 sets the
                // shot bit and phase 2, and the switch then replaces SHOT with REC, so any nonzero
                // phase wins the message.
                int rec_state = (shot_state >> 6) & 0x03;

                switch (rec_state)
                {
                    case 0:
                        recordStatusShow = false;
                        recordActive = false;
                        break;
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
                }
                // Only a byte equal to 1 counts as focus available; otherwise the focus text block
                // keeps whatever it last showed.
                bool focus_available = data[12] == 1;

                byte focus_type = data[13];
                byte focus_x_type = data[14];

                // The raw focus position and its maximum feed focus_percentage. The focus point is
                // in thousandths of the frame, so x 500 and y 250 place it in the middle
                // horizontally and a quarter of the way down.
                UInt16 focus_value_max = (UInt16)(data[15] + (data[16] << 8));

                UInt16 focus_value = (UInt16)(data[17] + (data[18] << 8));
                double focus_x = ((UInt16)(data[19] + (data[20] << 8)))/1000.0;
                double focus_y = ((UInt16)(data[21] + (data[22] << 8)))/1000.0;
                byte focusing = data[23];
                byte motor_speed = data[24];
                // Computed in single precision and truncated toward zero, so 333 of 1000 gives 33.
                int focus_percentage = (int)((((Single)focus_value) / ((Single)focus_value_max)) * 100.0);

                Status.current_afx = focus_x;
                Status.current_afy = focus_y;

                // current_mf is always set to -1 here; this packet supplies no manual focus value
                // for it.
                Status.current_mf = -1;

                // Only 0x84, 0x85 and 0x86 map to a focus mode. Any other byte leaves the mode
                // empty, which turns off the AFS/AFC highlights and makes the focus-mode joystick
                // trigger do nothing.
                switch (focus_type)
                {
                    case 0x84:
                        this.focus_type_str = "MF";
                        break;
                    case 0x85:
                        this.focus_type_str = "AFS";
                        break;
                    case 0x86:
                        this.focus_type_str = "AFC";
                        break;
                    default:
                        this.focus_type_str = "";
                        break;
                }

                byte ae_point = data[25];

                // Zoom is in hundredths, so 250 shows as x2.5. The raw maximum and raw value go to
                // the slider, so the slider works on the same hundredths scale.
                UInt16 digital_zoom = (UInt16)(data[34] + (data[35] << 8));
                UInt16 digital_zoom_max = 0;
                try
                {
                    digital_zoom_max = (UInt16)(data[36] + (data[37] << 8));
                }
                catch { }

                string digital_zoom_str = "x" + (((double)digital_zoom) / 100.0).ToString("F1", nfi);
                Status.current_zoom = ((double)digital_zoom) / 100.0;

                // This part runs on the calling thread, before the dispatcher hop. With automatic
                // flip on, an upside-down camera gets flip method 2 while not recording and 0
                // while recording; otherwise it gets 0. The current method is read first, so
                // SetFlipMethod is only called on a change.
                if (Status.auto_flip_upsidedown)
                {
                    if (upside_down == 1)
                    {
                        if (recordActive)
                        {
                            if (MediaHelper.camera.GetFlipMethod() != 0)
                            {
                                MediaHelper.camera.SetFlipMethod(0);
                            }
                        }
                        else
                        {
                            if (MediaHelper.camera.GetFlipMethod() != 2)
                            {
                                MediaHelper.camera.SetFlipMethod(2);
                            }
                        }
                    }
                    else if (MediaHelper.camera.GetFlipMethod() != 0)
                    {
                        MediaHelper.camera.SetFlipMethod(0);
                    }
                }

                // Synchronous UI update that reads the locals captured above. Invoke blocks the
                // telemetry thread until this block finishes.
                Application.Current.Dispatcher.Invoke(delegate
                {
                    if (this.orientation_lock == 1)
                    {
                        value_orientationlocked.Foreground = (SolidColorBrush)Brushes.Yellow;
                        actionOrientationLock.Visibility = Visibility.Hidden;
                        actionOrientationUnlock.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        value_orientationlocked.Foreground = (SolidColorBrush)Brushes.Gray;
                        actionOrientationLock.Visibility = Visibility.Visible;
                        actionOrientationUnlock.Visibility = Visibility.Hidden;
                    }

                    // Both position buttons start gray, so none is highlighted when neither flag
                    // is set. If both flags are set, selfie wins because it is tested last.
                    actionPositionNormal.Foreground = (SolidColorBrush)Brushes.Gray;
                    actionPositionSelfie.Foreground = (SolidColorBrush)Brushes.Gray;

                    if (position_normal)
                    {
                        this.actionPositionNormal.Foreground = (SolidColorBrush)Brushes.Yellow;
                        this.actionPositionSelfie.Foreground = (SolidColorBrush)Brushes.Gray;
                    }

                    if (position_selfie)
                    {
                        this.actionPositionNormal.Foreground = (SolidColorBrush)Brushes.Gray;
                        this.actionPositionSelfie.Foreground = (SolidColorBrush)Brushes.Yellow;
                    }

                    // FPV mode forces index 2. Leaving FPV clears the selection only if index 2
                    // was showing, so a different mode already selected stays.
                    if (fpv_mode)
                    {
                        this.actionGimbalMode.SelectedIndex = 2;
                    }
                    else
                    {
                        if (this.actionGimbalMode.SelectedIndex == 2)
                        {
                            this.actionGimbalMode.SelectedIndex = -1;
                        }
                    }

                    this.value_pan.Text = Status.current_pan.ToString("F1", Status.nfi);
                    this.value_tilt.Text = Status.current_tilt.ToString("F1", Status.nfi);
                    this.value_dutch.Text = Status.current_dutch.ToString("F1", Status.nfi);


                    if (recordActive)
                    {
                        this.record_start_image.Visibility = Visibility.Collapsed;
                        this.record_stop_image.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        this.record_start_image.Visibility = Visibility.Visible;
                        this.record_stop_image.Visibility = Visibility.Collapsed;
                    }

                    if (shot_busy)
                    {
                        shot_busy_image.Visibility = Visibility.Visible;
                        shot_image.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        shot_busy_image.Visibility = Visibility.Collapsed;
                        if (shot_makes)
                        {
                            shot_image.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            shot_image.Visibility = Visibility.Visible;
                        }
                    }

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

                    // In MF the blink timer is stopped, the focus marker is hidden and the
                    // percentage is shown. In the AF modes the percentage is blanked and the
                    // focus-pick button is offered.
                    if (focus_available)
                    {
                        focus_type_message.Text = this.focus_type_str;
                        if (this.focus_type_str == "MF")
                        {
                            focus_percentage_message.Text = focus_percentage.ToString() + "%";
                            af_set_button.Visibility = Visibility.Collapsed;
                            focusTimer?.Stop();
                            focus_point_rect.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            focus_percentage_message.Text = "";
                            af_set_button.Visibility = Visibility.Visible;
                        }
                    }

                    afs_button.Foreground = (SolidColorBrush)Brushes.White;
                    afc_button.Foreground = (SolidColorBrush)Brushes.White;

                    switch (focus_type_str)
                    {
                        case "AFS":
                            afs_button.Foreground = (SolidColorBrush)Brushes.Yellow;
                            break;
                        case "AFC":
                            afc_button.Foreground = (SolidColorBrush)Brushes.Yellow;
                            break;
                    }


                    if (this.fplabel.Content != focus_type_str)
                    {
                        this.fplabel.Content = focus_type_str;
                    }

                    zoomField.Text = digital_zoom_str;
                    dzoom_value_field.Text = digital_zoom_str;
                    dzoom_slider.Maximum = digital_zoom_max;
                    // While the pointer is over the zoom slider, telemetry does not move it, so it
                    // does not fight a user drag. ActionSlider_ValueChanged sends a zoom command
                    // only in that same state.
                    if (Slider_locked != dzoom_slider)
                    {
                        dzoom_slider.Value = digital_zoom;
                    }

                    // Places the markers from this packet. The AE and focus markers are laid out
                    // against this control's ActualWidth and ActualHeight, not against the player
                    // size.
                    ShowFocusPoint(focus_x, focus_y);
                    ShowFocusing(focusing);
                    ShowAEPoint(ae_point);

                    // Runs on every status packet, using the mode from the last text telemetry.
                    // Playback or unknown shows only the playback block. Every other mode shows
                    // the shooting controls and both markers again, which makes the focus marker
                    // visible on each packet.
                    if (this.camera_mode == "playback" || this.camera_mode == "unknown")
                    {
                        playback_block.Visibility = Visibility.Visible;
                        ControlBlockRight.Visibility = Visibility.Collapsed;
                        topBlock.Visibility = Visibility.Collapsed;
                        focus_block.Visibility = Visibility.Collapsed;
                        focus_point_rect.Visibility = Visibility.Collapsed;
                        ae_point_rect.Visibility = Visibility.Collapsed;
                        histogram_grid.Visibility = Visibility.Collapsed;
                        zoom_mode_digital.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        playback_block.Visibility = Visibility.Collapsed;
                        ControlBlockRight.Visibility = Visibility.Visible;
                        topBlock.Visibility = Visibility.Visible;
                        focus_block.Visibility = Visibility.Visible;
                        focus_point_rect.Visibility = Visibility.Visible;
                        ae_point_rect.Visibility = Visibility.Visible;
                        histogram_grid.Visibility = Visibility.Visible;
                        zoom_mode_digital.Visibility = Visibility.Visible;
                    }

                });
            }
            // Histogram packet. The count passed is the packet length minus 15, and the arrival
            // time lets Rectimer_Elapsed clear the drawing when packets stop.
            if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY2)
            {
                histogramTimestamp = Network.GetTimestamp();
                histogram?.SetHistagram(data, data.Length - 10 - 2- 3);
                histogram?.DrawLayer();
            }
            // Tracking packet: box center x, y and size w, h as fractions of the frame, each
            // scaled by 65535, so a raw 32768 is about 0.5.
            if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY3)
            {
                // Only a byte of 1 counts as good tracking; the box values are read either way.
                bool tracking_good = data[2] == 1;
                double x = ((UInt16)(data[3] + (data[4] << 8))) / 65535.0;
                double y = ((UInt16)(data[5] + (data[6] << 8))) / 65535.0;
                double w = ((UInt16)(data[7] + (data[8] << 8)))/65535.0;
                double h = ((UInt16)(data[9] + (data[10] << 8)))/65535.0;
                tracking_timestamp = Network.GetTimestamp();

                Application.Current.Dispatcher.Invoke(delegate
                {
                    ShowTrackingArea(tracking_good, x, y, w, h);
                });
            }
        }

        /// <summary>
        /// Draws a blue frame when tracking is good and a red one otherwise. x and y are the box
        /// center, so the top-left margin subtracts half the size. Example: x 0.5 and w 0.2 on a
        /// 1000-wide player give left 400 and width 200. All-zero input hides the box, and
        /// Rectimer_Elapsed uses exactly that to clear a stale box.
        /// </summary>
        public void ShowTrackingArea(bool good, double x, double y, double w, double h)
        {
            double gw = player.Width;
            double gh = player.Height;

            if (good)
            {
                if (tracking_area.Background != Brushes.Blue)
                {
                    tracking_area.Background = Brushes.Blue;
                }
            }
            else
            {
                if (tracking_area.Background != Brushes.Red)
                {
                    tracking_area.Background = Brushes.Red;
                }
            }

            if (x == 0 && y == 0 && w == 0 && h == 0)
            {
                this.tracking_area.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.tracking_area.Visibility = Visibility.Visible;
            }

            // A size or margin that WPF rejects throws here. The exception is swallowed and the
            // box keeps its last layout.
            try
            {
                this.tracking_area.Margin = new Thickness((x - w / 2) * gw, (y - h / 2) * gh, 0, 0);
                this.tracking_area.Width = w * gw;
                this.tracking_area.Height = h * gh;
            }
            catch
            {
            }
        }

        /// <summary>
        /// point_region indexes a grid 12 cells wide, read row by row. Column steps are a
        /// thirteenth of the width and row steps an eighth of the height, and the marker is
        /// centered on the step point. Example: region 30 is row 2, column 6; on a 1300x800 control
        /// the center lands at 600,200.
        /// </summary>
        private void ShowAEPoint(byte point_region)
        {
            int row = (int)Math.Floor(((double)point_region) / 12.0);
            int colomn = point_region % 12;
            double w = this.ActualWidth / 13.0;
            double h = this.ActualHeight / 8.0;

            double x = colomn * w;
            double y = row * h;

            try
            {
                this.ae_point_rect.Margin = new Thickness(x - this.ae_point_rect.Width / 2.0, y - this.ae_point_rect.Height / 2.0, 0, 0);
            }
            catch { }
        }

        /// <summary>
        /// Inputs are fractions of this control's size, so 0.5 and 0.5 center the marker.
        /// </summary>
        public void ShowFocusPoint(double x_percentage, double y_percentage)
        {
            double x = this.ActualWidth * x_percentage;
            double y = this.ActualHeight * y_percentage;

            try
            {
                this.focus_point_rect.Margin = new Thickness(x - this.focus_point_rect.Width / 2.0, y - this.focus_point_rect.Height / 2.0, 0, 0);
            }
            catch { }
        }

        /// <summary>
        /// Uses bit 0 of the focusing byte. When set, the camera is focusing and the marker blinks.
        /// When clear, the blink stops and the marker stays visible. A state equal to the last one
        /// returns early, so the timer is not restarted on every packet.
        /// </summary>
        public void ShowFocusing(byte state)
        {
            if (this.focusing_prev_state == state) return;
            this.focusing_prev_state = state;
            if ((state & 0x01) == 0x00)
            {
                focusTimer?.Stop();
                focus_point_rect.Visibility = Visibility.Visible;
            }
            else if ((state & 0x01) == 1)
            {
                focusTimer?.Start();
            }
            else
            {
                focusTimer?.Stop();
                focus_point_rect.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Dispatches on the element's XAML name. The zoom images send 1 or -1 while the left
        /// button is down and 0 otherwise; unknown names send nothing.
        /// </summary>
        private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
        {
            switch (((Image)sender).Name)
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
                case "camera_mode_playback":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"playback\"}");
                    break;

                case "digital_zoom_in":
                    NetworkHelper.SendBinaryCommand(0x05, 0x01, (short)(e.LeftButton == MouseButtonState.Pressed ? 1 : 0), 0, 0);
                    break;
                case "digital_zoom_out":
                    NetworkHelper.SendBinaryCommand(0x05, 0x01, (short)(e.LeftButton == MouseButtonState.Pressed ? -1 : 0), 0, 0);
                    break;
            }
        }

        /// <summary>
        /// Each call toggles: it opens the settings window if none is open and closes it otherwise.
        /// </summary>
        public void ShowCameraSettings()
        {
            ToggleSettingsWindow();
        }

        /// <summary>
        /// The window is owned by the player and kept topmost. Whether it is closed from here or
        /// through its own onClosed event, the field is nulled, so the next toggle opens a fresh
        /// window.
        /// </summary>
        private void ToggleSettingsWindow()
        {
            if (settingsWindow == null)
            {
                settingsWindow = new DJI_Pocket2_SettingsWindow();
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
        /// Formats a count of seconds as HH:MM:SS with two-digit padding, so 3725 gives 01:02:05.
        /// Hours of 100 or more print all their digits.
        /// </summary>
        public static string makeTime(UInt64 value)
        {
            UInt32 hours = (UInt32)(value / 3600);
            UInt32 minutes = (UInt32)((value % 3600) / 60);
            UInt32 seconds = (UInt32)(value - hours * 3600 - minutes * 60);
            string h = hours >= 10 ? hours.ToString() : "0" + hours.ToString();
            string m = minutes >= 10 ? minutes.ToString() : "0" + minutes.ToString();
            string s = seconds >= 10 ? seconds.ToString() : "0" + seconds.ToString();
            return h + ":" + m + ":" + s;
        }

        /// <summary>
        /// Each button name maps to one fixed command. The af, ae and tracking set buttons send
        /// nothing themselves: they save the current mode, arm a one-shot pick and switch to a
        /// cross cursor, and the next click in the video sends the command.
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            switch (((Button)sender).Name)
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
                case "follow_mode_slow":
                    NetworkHelper.SendString("!{\"cmd\":\"gimbal\",\"param\":\"follow\",\"value\":\"slow\"}");
                    break;
                case "follow_mode_fast":
                    NetworkHelper.SendString("!{\"cmd\":\"gimbal\",\"param\":\"follow\",\"value\":\"fast\"}");
                    break;
                case "afc_button":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afc\"}");
                    break;
                case "afs_button":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afs\"}");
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
                case "cancel_tracking":
                    NetworkHelper.SendString("!{\"cmd\":\"tracking\",\"param\":\"stop\",\"value\":\"\"}");
                    break;
                case "set_tracking_area":
                    prevMouseMoveType = mouseMoveType;
                    mouseMoveType = MoveType.SET_TRACKING_AREA;
                    player.Cursor = Cursors.Cross;
                    break;
            }
        }

        /// <summary>
        /// Item text is read from a ComboBoxItem, and a failed cast leaves str empty. The shutter
        /// list holds plain strings, so the cast fails there, and the shutter case reads
        /// SelectedValue instead.
        /// </summary>
        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UI_locked) return;
            ComboBox cb = (ComboBox)sender;
            string str = "";
            try
            {
                str = ((ComboBoxItem)cb.SelectedItem).Content.ToString();
            }
            catch { }
            switch (cb.Name)
            {
                case "actionComboColor":
                    str = "!{\"cmd\":\"color\",\"param\":\"" + str + "\"}";
                    NetworkHelper.SendString(str);
                    break;
                case "actionComboScene":
                    str = "!{\"cmd\":\"scene\",\"param\":\"" + str + "\"}";
                    NetworkHelper.SendString(str);
                    break;
                // Custom white balance also sends the current value of the custom slider.
                case "actionComboWb":
                    if (str == "custom")
                    {
                        str = "!{\"cmd\":\"wb\",\"param\":\"" + str + "\",\"value\":\"" + actionSliderCustomWB.Value.ToString() + "\"}";
                    }
                    else
                    {
                        str = "!{\"cmd\":\"wb\",\"param\":\"" + str + "\"}";
                    }
                    NetworkHelper.SendString(str);
                    break;
                case "actionComboVideomode":
                    str = "!{\"cmd\":\"video_mode\",\"param\":\"" + str + "\"}";
                    NetworkHelper.SendString(str);
                    break;
                // Escapes the quote that marks whole seconds so the JSON string stays intact: 2.5"
                // is sent as 2.5\". With no selection, the exception leaves the case without
                // sending anything.
                case "actionComboShutter":
                    try
                    {
                        str = cb.SelectedValue.ToString().Replace("\"", "\\\"");
                    }
                    catch { break; }

                    str = "!{\"cmd\":\"shutter\",\"param\":\"" + str + "\"}";
                    NetworkHelper.SendString(str);
                    break;
                case "actionComboISO":
                    str = "!{\"cmd\":\"iso\",\"param\":\"" + str + "\"}";
                    NetworkHelper.SendString(str);
                    break;
                case "actionComboEV":
                    str = "!{\"cmd\":\"ev\",\"param\":\"" + str + "\"}";
                    NetworkHelper.SendString(str);
                    break;
                // The label tilt-locked is sent as tiltlocked; all other labels are sent as shown.
                case "actionGimbalMode":
                    if (str == "tilt-locked")
                    {
                        str = "tiltlocked";
                    }
                    str = "!{\"cmd\":\"gimbal\",\"param\":\"mode\",\"value\":\"" + str + "\"}";
                    NetworkHelper.SendString(str);
                    break;
            }
        }

        /// <summary>
        /// Custom white balance is first rounded to a whole number and then cut down to hundreds:
        /// 5650.4 becomes 5650, then 5600, which is both shown and sent. Zoom is sent only while
        /// the pointer is over the zoom slider, so slider moves made by telemetry are not echoed
        /// back.
        /// </summary>
        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UI_locked) return;
            switch (((Slider)sender).Name)
            {
                case "actionSliderCustomWB":
                    int value = Convert.ToInt16(e.NewValue) / 100 * 100;
                    wbCustomValue.Text = value.ToString() + "K";
                    NetworkHelper.SendString("!{\"cmd\":\"wb\",\"param\":\"custom\",\"value\":\"" + value.ToString() + "\"}");
                    break;
                case "dzoom_slider":
                    {
                        if (Slider_locked == dzoom_slider)
                        {
                            int value2 = Convert.ToInt16(e.NewValue);
                            NetworkHelper.SendString("!{\"cmd\":\"dzoom\",\"param\":\"set\",\"value\":\"" + value2.ToString() + "\"}");
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// The slider currently under the pointer, or null. The enter and leave handlers set and
        /// clear it.
        /// </summary>
        private FormattedSlider Slider_locked = null;

        private void ActionSlider_MouseEnter(object sender, MouseEventArgs e)
        {
            Slider_locked = (FormattedSlider)sender;
        }

        private void ActionSlider_MouseLeave(object sender, MouseEventArgs e)
        {
            Slider_locked = null;
        }

        /// <summary>
        /// Runs on a pool thread and marshals all of its work to the UI thread. While recording,
        /// the dot flips on every tick, giving a one-second blink; otherwise it is kept hidden. A
        /// tracking box or histogram whose last packet is more than 3000 Network.GetTimestamp units
        /// old is cleared. histogramTimestamp is not reset, so Clear repeats on each tick until a
        /// new packet arrives.
        /// </summary>
        private void Rectimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(delegate {
                if (recordActive)
                {
                    if (this.rec_circle.Visibility == Visibility.Visible)
                    {
                        this.rec_circle.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        this.rec_circle.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    if (this.rec_circle.Visibility != Visibility.Collapsed)
                    {
                        this.rec_circle.Visibility = Visibility.Collapsed;
                    }
                }

                if (tracking_timestamp > 0)
                {
                    if ((Network.GetTimestamp() - tracking_timestamp) > 3000)
                    {
                        // Resetting to zero stops this check until the next tracking packet
                        // arrives.
                        this.tracking_timestamp = 0;
                        ShowTrackingArea(false, 0, 0, 0, 0);
                    }
                }

                if (this.histogramTimestamp > 0)
                {
                    if ((Network.GetTimestamp() - this.histogramTimestamp) > 3000)
                    {
                        this.histogram.Clear();
                    }
                }
            });
        }

        /// <summary>
        /// Can be called from any thread, because the visibility change is marshalled to the
        /// dispatcher.
        /// </summary>
        private void ShowMainGrid(bool state)
        {
            Application.Current.Dispatcher.Invoke(delegate {
                this.maingrid.Visibility = state ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Any change in this control's visibility closes an open settings window.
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
        /// Safe to call repeatedly: each timer is stopped, unhooked and nulled once, so later calls
        /// find null and skip it. Detaching from the static joystick event matters, because a
        /// static event would otherwise keep this control referenced and reacting to triggers after
        /// unload.
        /// </summary>
        public void Close()
        {
            if (rectimer != null)
            {
                this.rectimer.Stop();
                this.rectimer.Elapsed -= this.Rectimer_Elapsed;
                this.rectimer.Dispose();
                rectimer = null;
            }
            if (joystickTimer != null)
            {
                this.joystickTimer.Stop();
                this.joystickTimer.Elapsed -= this.JoystickTimer_Elapsed;
                this.joystickTimer.Dispose();
                joystickTimer = null;
            }
            if (focusTimer != null)
            {
                this.focusTimer.Stop();
                this.focusTimer.Tick -= this.FocusTimer_Tick;
                focusTimer = null;
            }
            Joystick.onTriggerChanged -= Joystick_onTriggerChanged;

        }

        PanelControl sidePanel = null;
        /// <summary>
        /// Pointer moves in overlay coordinates. In RELATIVE mode with a button held, the gimbal is
        /// dragged at a speed set by the distance from the press point: (X - startX) / 400, capped
        /// at ±0.5, times 65535. Example: 100 px right and 40 px down give 0.25 and 0.1, sent as
        /// 16383 pan and -6553 tilt. A drag of 200 px or more hits the 32767 limit.
        /// </summary>
        public void onMouseMoveUniversal(int X, int Y, UInt32 button)
        {
            if (sidePanel != null)
            {
                // sidePanel.size is the width of the hot strip at the overlay's right edge. Moving
                // into the strip shows the panel, and moving out hides it.
                if (X > (Status.overlay.Width - sidePanel.size))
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
                case MoveType.RELATIVE:
                default:
                    // Over the right control block the drag start is cleared, so pointer use on
                    // those controls does not move the gimbal.
                    if (X > (Status.overlay.Width - ControlBlockRight.ActualWidth))
                    {
                        startX = 0;
                        startY = 0;
                    }
                    else
                    {
                        if (button > 0 && startX != 0 && startY != 0)
                        {
                            double diffX = ((double)(X) - startX) * 0.5 / 200.0;
                            double diffY = ((double)(Y) - startY) * 0.5 / 200.0;

                            if (diffX > 0.5) diffX = 0.5;
                            if (diffX < -0.5) diffX = -0.5;

                            if (diffY > 0.5) diffY = 0.5;
                            if (diffY < -0.5) diffY = -0.5;

                            // 65535 times the capped 0.5 is 32767.5, which the cast truncates to
                            // 32767, so the clamp keeps the value inside the short range.
                            short value1 = (short)(diffX * 65535.0);
                            short value2 = (short)((-diffY) * 65535.0);

                            // Sends only when a value changes. Releasing the button sends the
                            // stop, in onMouseUpUniversal.
                            if (prev_value1 != value1 || prev_value2 != value2)
                            {
                                prev_value1 = value1;
                                prev_value2 = value2;
                                NetworkHelper.SendBinaryCommand(0x05, 0x00, value1, value2, 0);
                            }
                        }
                    }
                    break;

                // Stretches the selection from its press corner. Dragging left of or above that
                // corner gives a negative size that WPF rejects, and the swallowed exception
                // leaves the box at its last size.
                case MoveType.SET_TRACKING_AREA:
                    {
                        double stx = tracking_area_select.Margin.Left;
                        double sty = tracking_area_select.Margin.Top;

                        try
                        {
                            tracking_area_select.Width = X - stx;
                            tracking_area_select.Height = Y - sty;
                        }
                        catch { }
                    }
                    break;

            }
        }

        /// <summary>
        /// Any click in the video first closes an open settings window. RELATIVE and modes without
        /// a case of their own record the drag start, unless the press is over the right control
        /// block. The one-shot pick modes act on this press.
        /// </summary>
        public void onMouseDownUniversal(int X, int Y, UInt32 button)
        {
            if(settingsWindow != null)
            {
                ToggleSettingsWindow();
            }

            switch (mouseMoveType)
            {
                case MoveType.RELATIVE:
                case MoveType.POINTTOCENTER:
                default:
                    if (X > (Status.overlay.Width - ControlBlockRight.ActualWidth))
                    {
                        startX = 0;
                        startY = 0;
                    }
                    else
                    {
                        if (startX == 0) startX = X;
                        if (startY == 0) startY = Y;
                    }
                    break;
                // The focus point is sent as fractions of this control's size, with six decimals
                // and a dot separator: a click at 640 of 1280 sends 0.500000.
                case MoveType.SET_FOCUS:
                    mouseMoveType = MoveType.RELATIVE;
                    player.Cursor = Cursors.SizeAll;
                    double fx = (double)X / this.ActualWidth;
                    double fy = (double)Y / this.ActualHeight;
                    string strx = fx.ToString("F6", nfi);
                    string stry = fy.ToString("F6", nfi);
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"point\",\"value\":\"" + strx + "\",\"value2\":\"" + stry + "\"}");
                    break;
                // Maps the click onto the 12-wide exposure grid. X is scaled to 0-11 and Y to 0-7,
                // each rounded with Math.Round's default half-to-even rule, and index = column +
                // row * 12. A click at the exact center turns 5.5 into 6 and 3.5 into 4, giving
                // index 54.
                case MoveType.SET_EXPOSURE:
                    prevMouseMoveType = MoveType.RELATIVE;
                    mouseMoveType = MoveType.RELATIVE;
                    player.Cursor = Cursors.SizeAll;
                    double ex = Math.Round((double)X / this.ActualWidth * 11.0);
                    double ey = Math.Round((double)Y / this.ActualHeight * 7.0);
                    int exs = (int)(ex + ey * 12.0);
                    NetworkHelper.SendString("!{\"cmd\":\"exposure\",\"param\":\"point\",\"value\":\"" + exs.ToString() + "\"}");
                    break;
                // Starts a zero-sized selection at the press point; onMouseMoveUniversal then
                // grows it.
                case MoveType.SET_TRACKING_AREA:
                    this.tracking_area_select.Visibility = Visibility.Visible;
                    this.tracking_area_select.Width = 0;
                    this.tracking_area_select.Height = 0;
                    this.tracking_area_select.Margin = new Thickness(X, Y, 0, 0);
                    break;
            }
        }

        /// <summary>
        /// A RELATIVE release ends the drag and sends zero speeds so the gimbal stops. A
        /// tracking-area release converts the selection into center and size as fractions of the
        /// player size: left 400 and width 200 on a 1000-wide player give x 0.5 and w 0.2. The mode
        /// saved when the pick was armed is then restored.
        /// </summary>
        public void onMouseUpUniversal(int X, int Y, UInt32 button)
        {
            switch (mouseMoveType)
            {
                case MoveType.RELATIVE:
                default:
                    startX = 0;
                    startY = 0;
                    NetworkHelper.SendBinaryCommand(0x05, 0x00, 0, 0, 0);
                    break;
                case MoveType.SET_TRACKING_AREA:
                    double sw = (this.tracking_area_select.Width) / (player.Width);
                    double sh = (this.tracking_area_select.Height) / (player.Height);
                    double sx = (this.tracking_area_select.Margin.Left) / (player.Width) + sw / 2.0;
                    double sy = (this.tracking_area_select.Margin.Top) / (player.Height) + sh / 2.0;
                    string strx = sx.ToString(nfi);
                    string stry = sy.ToString(nfi);
                    string strw = sw.ToString(nfi);
                    string strh = sh.ToString(nfi);
                    NetworkHelper.SendString("!{\"cmd\":\"tracking\",\"param\":\"start\",\"value\":\"" + strx + "\",\"value2\":\"" + stry + "\",\"value3\":\"" + strw + "\",\"value4\":\"" + strh + "\"}");
                    mouseMoveType = prevMouseMoveType;
                    this.tracking_area_select.Visibility = Visibility.Collapsed;
                    this.tracking_area_select.Width = 0;
                    this.tracking_area_select.Height = 0;
                    this.tracking_area_select.Margin = new Thickness(0,0,0,0);
                    player.Cursor = Cursors.SizeAll;
                    break;
            }
        }

        /// <summary>
        /// Playback buttons; pl_state telemetry decides which of them is visible.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            switch (((Button)sender).Name)
            {
                case "play_button":
                    NetworkHelper.SendString("!{\"cmd\":\"playback\",\"param\":\"play\"}");
                    break;
                case "pause_button":
                    NetworkHelper.SendString("!{\"cmd\":\"playback\",\"param\":\"pause\"}");
                    break;
                case "resume_button":
                    NetworkHelper.SendString("!{\"cmd\":\"playback\",\"param\":\"resume\"}");
                    break;
            }
        }

        /// <summary>
        /// Each wheel notch of 120 becomes 200 on the third axis, so -240 sends -400. Integer
        /// division drops partial notches, so a rotation under 120 sends 0.
        /// </summary>
        public void onMouseWheelUniversal(int Rotation)
        {
            NetworkHelper.SendBinaryCommand(0x05, 0x00, 0, 0, (short)((Rotation / 120) * 200.0));
        }

        /// <summary>
        /// Auto-repeat events are ignored. Each direction key sets its own axis to ±0.1, which is
        /// 6553 after scaling, or back to 0, and sends both axes, so two held keys move the gimbal
        /// diagonally.
        /// </summary>
        public void ParseKey(CustomKey key, KeyEventArgs args)
        {
            switch (key)
            {
                case CustomKey.MOVE_LEFT:
                    if (!args.IsRepeat)
                    {
                        if (args.IsDown)
                        {
                            pan_speed_keyboard = -0.1;
                        }
                        else
                        {
                            pan_speed_keyboard = 0;
                        }
                        short p_value1 = (short)(pan_speed_keyboard * 65535.0);
                        short p_value2 = (short)(tilt_speed_keyboard * 65535.0);
                        NetworkHelper.SendBinaryCommand(0x05, 0x00, p_value1, p_value2, 0);
                    }
                    break;
                case CustomKey.MOVE_RIGHT:
                    if (!args.IsRepeat)
                    {
                        if (args.IsDown)
                        {
                            pan_speed_keyboard = 0.1;
                        }
                        else
                        {
                            pan_speed_keyboard = 0;
                        }
                        short p1_value1 = (short)(pan_speed_keyboard * 65535.0);
                        short p1_value2 = (short)(tilt_speed_keyboard * 65535.0);
                        NetworkHelper.SendBinaryCommand(0x05, 0x00, p1_value1, p1_value2, 0);
                    }
                    break;
                case CustomKey.MOVE_UP:
                    if (!args.IsRepeat)
                    {
                        if (args.IsDown)
                        {
                            tilt_speed_keyboard = 0.1;
                        }
                        else
                        {
                            tilt_speed_keyboard = 0;
                        }
                        short t_value1 = (short)(pan_speed_keyboard * 65535.0);
                        short t_value2 = (short)(tilt_speed_keyboard * 65535.0);
                        NetworkHelper.SendBinaryCommand(0x05, 0x00, t_value1, t_value2, 0);
                    }
                    break;
                case CustomKey.MOVE_DOWN:
                    if (!args.IsRepeat)
                    {
                        if (args.IsDown)
                        {
                            tilt_speed_keyboard = -0.1;
                        }
                        else
                        {
                            tilt_speed_keyboard = 0;
                        }
                        short td_value1 = (short)(pan_speed_keyboard * 65535.0);
                        short td_value2 = (short)(tilt_speed_keyboard * 65535.0);
                        NetworkHelper.SendBinaryCommand(0x05, 0x00, td_value1, td_value2, 0);
                    }
                    break;
                // Acts on the mode from text telemetry. In video it toggles recording according to
                // recordActive, in photo it takes a shot, and in other modes it does nothing.
                case CustomKey.REC_SHOT:
                    if (!args.IsRepeat)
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
                case CustomKey.PHOTO_VIDEO:
                    if (!args.IsRepeat)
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
                // Zoom in sends 1 when pressed and 0 when released; zoom out below sends -1 and 0
                // the same way.
                case CustomKey.ZOOM_IN:
                    if (!args.IsRepeat)
                    {
                        if (args.IsDown)
                        {
                            NetworkHelper.SendBinaryCommand(0x05, 0x01, 0x01, 0, 0);
                        }
                        else
                        {
                            NetworkHelper.SendBinaryCommand(0x05, 0x01, 0x00, 0, 0);
                        }
                    }
                    break;
                case CustomKey.ZOOM_OUT:
                    if (!args.IsRepeat)
                    {
                        if (args.IsDown)
                        {
                            NetworkHelper.SendBinaryCommand(0x05, 0x01, -1, 0, 0);
                        }
                        else
                        {
                            NetworkHelper.SendBinaryCommand(0x05, 0x01, 0x00, 0, 0);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs on a pool thread. Polling speeds up to every 50 once a joystick is found and drops
        /// back to 1000 when it disappears. A busy joystick skips the tick.
        /// </summary>
        private void JoystickTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (Joystick.Found)
            {
                joystickTimer.Interval = 50;
                if (!Joystick.Busy)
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
        /// Channel values are scaled by 32767, so 1.0 gives 32767, the same limit a mouse drag
        /// reaches, and 0.5 gives 16383. The previous values start at 0, so a centered stick sends
        /// nothing until it is moved, and afterwards only changes are sent.
        /// </summary>
        public void ParseJoystick()
        {
            double yaw = Joystick.Channels[(int)Joystick.Actions.MOVE_PAN].value;
            double Pitch = Joystick.Channels[(int)Joystick.Actions.MOVE_TILT].value;
            double Roll = Joystick.Channels[(int)Joystick.Actions.MOVE_ROLL].value;

            short value1 = (short)(yaw * 32767);
            short value2 = (short)(Pitch * 32767);
            short value3 = (short)(Roll * 32767);

            if (joystick_prev_value1 != value1 || joystick_prev_value2 != value2 || joystick_prev_value3 != value3)
            {
                joystick_prev_value1 = value1;
                joystick_prev_value2 = value2;
                joystick_prev_value3 = value3;

                NetworkHelper.SendBinaryCommand(0x05, 0x00, value1, value2, value3);
            }
        }

        /// <summary>
        /// Every trigger acts only on press, when state is true. Each command is also announced by
        /// a quick overlay message.
        /// </summary>
        private void Joystick_onTriggerChanged(int id, bool state)
        {
            switch (id)
            {
                // Same toggle as the PHOTO_VIDEO key: video asks for photo, photo asks for video,
                // and other modes do nothing.
                case (int)Joystick.Triggers.CAMERA_MODE_TOGGLE: //Video - Photo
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
                case (int)Joystick.Triggers.REC_SHOT: //Rec-Photo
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
                // Toggles between AFC and AFS; in MF or an unrecognized mode nothing is sent. The
                // two ifs cannot both fire, because focus_type_str does not change between them.
                case (int)Joystick.Triggers.FOCUS_MODE: //AFC-AFS
                    if (state)
                    {
                        if (this.focus_type_str == "AFC")
                        {
                            Status.overlay.ShowQuickMessage("Set AFS focus");
                            NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afs\"}");
                        }
                        if (this.focus_type_str == "AFS")
                        {
                            Status.overlay.ShowQuickMessage("Set AFC focus");
                            NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afc\"}");
                        }
                    }
                    break;
                // A pan within 30 of center switches to selfie, and a larger pan switches back to
                // normal, so one trigger toggles between the two positions.
                case (int)Joystick.Triggers.CENTER_POSITION: //Position
                    if (state)
                    {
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
                // Uses the lock bit from the last status packet to send the opposite state.
                case (int)Joystick.Triggers.POSITION_LOCK: //Orientation lock
                    if (state)
                    {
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
                // Optical zoom triggers are accepted and ignored.
                case (int)Joystick.Triggers.OPTICAL_ZOOM_IN: break;
                case (int)Joystick.Triggers.OPTICAL_ZOOM_OUT: break;
            }
        }
    }
}
