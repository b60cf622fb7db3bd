/*
 * Connects a camera panel laid over a video player to the camera in both directions: telemetry
 * from the camera becomes on-screen status, and mouse, keyboard, joystick and button input becomes
 * camera commands sent through NetworkHelper. Text telemetry arrives in Parse as comma-separated
 * key=value pairs, and binary state packets arrive in ParseBinary. Both update the controls on the
 * UI dispatcher and fill shared fields such as camera_mode, recordActive, orientation_lock and
 * current_pan, which the input handlers later read to choose a command. Commands go out either as
 * '!'-prefixed JSON strings or as binary commands built from the CameraBinaryProtocol numbers.
 * Three timers blink the record dot, blink the focus marker and poll the joystick, and Close stops
 * all three.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Timers;
using System.Xml.Schema;
using static System.Windows.Forms.AxHost;
using static QRCoder.PayloadGenerator;
using System.Net.Sockets;
using System.Net.Http;
using System.Windows.Interop;


namespace TalroLix.CameraControl
{
    /// <summary>
    /// Interaction logic for OBSBOT_Tail.xaml
    /// </summary>
    public partial class OBSBOT_Tail : UserControl, CameraControlInterface
    {
        /// <summary>
        /// BINARY_TELEMETRY1 has the value 0, the same number as
        /// CameraBinaryProtocol.CAMERA_RESPONSE.STATE. That is the only packet kind ParseBinary
        /// acts on; a packet whose byte 1 is 1 passes through ParseBinary without changing
        /// anything.
        /// </summary>
        public enum TelemetryTypes
        {
            BINARY_TELEMETRY1           = 0,            // binary telemetry v1
            BINARY_TELEMETRY2           = 1,            // binary telemetry v2
        }
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so Rectimer_Elapsed has to
        /// marshal onto the dispatcher before it touches rec_circle.
        /// </summary>
        private System.Timers.Timer rectimer = null;
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so FocusTimer_Tick can set focus_point_rect
        /// directly. The constructor creates it stopped; ShowFocusing starts it, and HideFocusing
        /// and Close stop it.
        /// </summary>
        private DispatcherTimer focusTimer;
        /// <summary>
        /// Polls the joystick. JoystickTimer_Elapsed switches its interval between 1000 ms while no
        /// joystick is found and 50 ms once one is.
        /// </summary>
        private System.Timers.Timer joystickTimer;
        public PlayerWindow player;

        private OBSBOT_Tail_SettingsWindow settingsWindow;

        /// <summary>
        /// Number formatting with '.' as the decimal separator, so the focus point and tracking
        /// rectangle values in the JSON strings keep a dot on machines whose locale uses a comma.
        /// </summary>
        private NumberFormatInfo nfi = new NumberFormatInfo();
        /// <summary>
        /// True while code, not the user, is changing controls (telemetry in Parse, filling the
        /// shutter list in Loaded). ActionComboSelectionChanged and ActionSlider_ValueChanged
        /// return early while it is set, so values echoed from the camera are not sent back as new
        /// commands. It starts true until Loaded has run.
        /// </summary>
        private bool UI_locked = true;

        /// <summary>
        /// Press position that anchors a drag for head steering. The value 0 means "no anchor", so
        /// a press exactly at coordinate 0 cannot set it, and a drag with either coordinate still 0
        /// sends no move.
        /// </summary>
        private double startX = 0;
        private double startY = 0;
        /// <summary>
        /// Last drag speeds sent. A move is sent only when one of them changes, so small pointer
        /// jitter inside the same speed produces no network traffic.
        /// </summary>
        short prev_value1 = 0;
        short prev_value2 = 0;

        /// <summary>
        /// Same change-only filter as prev_value1/prev_value2, but for joystick speeds, which are
        /// polled every 50 ms.
        /// </summary>
        short joystick_prev_value1 = 0;
        short joystick_prev_value2 = 0;

        /// <summary>
        /// Last focus state drawn by ShowFocusing; 255 marks "none yet", so after HideFocusing the
        /// next state is applied even if it equals the one shown before.
        /// </summary>
        private byte focusing_prev_state = 255;
        private string focus_type_str = "";
        /// <summary>
        /// Set from the "camera_mode" text telemetry key ("video" or "photo"). ParseBinary reads it
        /// to word the status message, and the key and joystick handlers read it to choose between
        /// record and shot or to pick the opposite mode.
        /// </summary>
        private string camera_mode = "";
        private string camera_model = "";

        /// <summary>
        /// Written by ParseBinary from byte 9 of the state packet. Rectimer_Elapsed reads it to
        /// blink the record dot, Parse reads it for the second record-time readout, and the
        /// REC_SHOT handlers read it to choose between stop and start.
        /// </summary>
        public bool recordActive = false;
        public bool recordStatusShow = false;
        public bool photoStatusShow = false;

        /// <summary>
        /// Loaded adds these strings to actionComboShutter. The "shutter_set" telemetry key then
        /// selects an item by its value, so only a camera value that appears in this list can
        /// become the visible selection.
        /// </summary>
        public string[] ShutterOptions = new string[] {
             "1/25", "1/30", "1/40", "1/50", "1/60",
             "1/80", "1/100", "1/120", "1/160", "1/200",
             "1/240", "1/320", "1/400", "1/500", "1/640",
             "1/800", "1/1000", "1/1250", "1/1600", "1/2000",
             "1/2500", "1/3200", "1/4000", "1/5000", "1/8000", "auto",
        };

        /// <summary>
        /// Slider under the mouse pointer, set on MouseEnter and cleared on MouseLeave.
        /// ActionSlider_ValueChanged sends a zoom only when the changed slider is this one, which
        /// filters out value changes made from code.
        /// </summary>
        private FormattedSlider Slider_locked = null;
        /// <summary>
        /// Orientation lock byte from ParseBinary (byte 2): 0x01 means locked. The POSITION_LOCK
        /// trigger reads it to decide whether to send lock or unlock.
        /// </summary>
        private byte orientation_lock = 0;
        public bool battery_charging = false;

        /// <summary>
        /// Decides what the universal mouse handlers do. SET_FOCUS, SET_EXPOSURE and
        /// SET_TRACKING_AREA each have their own branch in onMouseDownUniversal; every other value,
        /// including the default RELATIVE, goes to the drag-to-steer branch.
        /// </summary>
        public enum MoveType
        {
            NONE = 0,
            ABSOLUTE,
            RELATIVE,
            POINTTOCENTER,
            SET_EXPOSURE,
            SET_FOCUS,
            SET_TRACKING_AREA,
        }

        /// <summary>
        /// Head angles from the last binary state packet, in the units the packet carries divided
        /// by 100. The CENTER_POSITION trigger reads current_pan.
        /// </summary>
        double current_pan = 0;
        double current_tilt = 0;
        double current_dutch = 0;

        /// <summary>
        /// prevMouseMoveType holds the mode to return to after a one-shot tracking-area pick. The
        /// focus and exposure branches reset both fields straight to RELATIVE instead.
        /// </summary>
        private MoveType mouseMoveType = MoveType.RELATIVE;
        private MoveType prevMouseMoveType = MoveType.RELATIVE;

        /// <summary>
        /// Panel over ControlBlockRight that onMouseMoveUniversal shows when the pointer nears the
        /// right edge of the overlay and hides otherwise.
        /// </summary>
        private PanelControl sidePanel;

        /// <summary>
        /// Keyboard speeds are kept per axis, so releasing one arrow key zeroes only its own axis
        /// and keeps any other held arrow moving the head, which allows diagonal moves.
        /// </summary>
        double pan_speed_keyboard = 0;
        double tilt_speed_keyboard = 0;

        /// <summary>
        /// Takes the player whose cursor and size the mouse modes use, starts the record-blink and
        /// joystick timers, and subscribes to joystick triggers. Close undoes these steps.
        /// </summary>
        public OBSBOT_Tail(PlayerWindow player)
        {
            this.player = player;

            InitializeComponent();

            // At 500 ms per toggle the record dot is on for half a second and off for half a
            // second while recording.
            this.rectimer = new System.Timers.Timer(500);
            this.rectimer.Elapsed += Rectimer_Elapsed;
            this.rectimer.Start();


            // At 100 ms per tick the focus marker switches between visible and collapsed five
            // times a second once ShowFocusing starts the timer.
            focusTimer = new DispatcherTimer();
            focusTimer.Tick += FocusTimer_Tick;
            focusTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);

            // Starts at the slow 1000 ms rate; JoystickTimer_Elapsed raises it to 50 ms when a
            // joystick appears.
            this.joystickTimer = new System.Timers.Timer(1000);
            this.joystickTimer.Elapsed += JoystickTimer_Elapsed;
            this.joystickTimer.Start();
            Joystick.onTriggerChanged += Joystick_onTriggerChanged;

            nfi.NumberDecimalSeparator = ".";

            // Its donthide flag is cleared, so onMouseMoveUniversal's Hide calls take effect when
            // the pointer leaves the right edge.
            sidePanel = new PanelControl(PanelControl.Type.Vertical, 130, 20, this.ControlBlockRight);
            sidePanel.donthide = false;
        }

        /// <summary>
        /// Fills the shutter list under UI_locked so the added items trigger no shutter command,
        /// and sets the steering cursor.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UI_locked = true;

            foreach (string s in ShutterOptions)
            {
                actionComboShutter.Items.Add(s);
            }
            UI_locked = false;

            player.Cursor = Cursors.SizeAll;
            // Close stops joystickTimer without releasing it, so starting it here resumes polling
            // after an unload and reload of the control.
            this.joystickTimer?.Start();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unloading releases the timers and the joystick subscription through Close.
            Close();
        }

        /// <summary>
        /// Each tick flips the focus marker, producing the blinking that ShowFocusing uses while
        /// focusing is in progress.
        /// </summary>
        private void FocusTimer_Tick(object sender, EventArgs e)
        {
            if (focus_point_rect.Visibility != Visibility.Visible)
                focus_point_rect.Visibility = Visibility.Visible;
            else
                focus_point_rect.Visibility = Visibility.Collapsed;

        }
        
        /// <summary>
        /// Handles a text telemetry packet. Byte 0 is skipped, and the rest is read as ASCII
        /// "key=value" items separated by commas, for example "camera_mode=video,battery_level=80".
        /// </summary>
        public void Parse(byte[] data)
        {
            // The telemetry timestamp is recorded on the calling thread before the synchronous
            // dispatch to the UI thread.
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            // Invoke blocks the caller until the UI update finishes. UI_locked is set for the
            // whole update so that selections changed here do not send commands.
            Application.Current.Dispatcher.Invoke(new Action(() => {
                this.UI_locked = true;

                string str = System.Text.Encoding.ASCII.GetString(data, 1, data.Length-1);
                string[] osd_data = str.Split(',');
                foreach (string d in osd_data)
                {
                    // An item without '=' is skipped. Extra '=' signs are joined back with ':'
                    // instead, so "a=b=c" yields key "a" and value "b:c".
                    string[] keyvalue = d?.Split('=');
                    if ((keyvalue.Length >= 2))
                    {
                        string sid = keyvalue[0];
                        string value = keyvalue[1];
                        if (keyvalue.Length > 2)
                        {
                            for (int v = 2; v < keyvalue.Length; v++)
                                value = value + ":" + keyvalue[v];
                        }

                        switch (sid)
                        {
                            case "rec_state":
                                value_recstate.Text = value; break;
                            // Besides this call, every pair is also passed to the settings window
                            // after the switch, so "resolution" reaches it twice.
                            case "resolution":
                                value_resolution.Text = value;
                                settingsWindow?.Parse(sid, value);
                                break;
                            case "battery_level":
                                // A value that fails to parse leaves the level at 0, which colours
                                // the text red unless the battery is charging.
                                ushort battery_level = 0;
                                try
                                {
                                    battery_level = Convert.ToUInt16(value);
                                }
                                catch { }

                                // battery_charging is the value from the latest "battery_charging"
                                // item. When that item comes later in the same packet, the colour
                                // chosen here still reflects the previous packet.
                                if (battery_charging)
                                {
                                    if (value_batterylevel.Foreground != Brushes.LightGreen)
                                        value_batterylevel.Foreground = Brushes.LightGreen;
                                }
                                else if (battery_level <= 15)
                                {
                                    if (value_batterylevel.Foreground != Brushes.Red)
                                        value_batterylevel.Foreground = Brushes.Red;
                                }
                                else
                                {
                                    if (value_batterylevel.Foreground != Brushes.White)
                                        value_batterylevel.Foreground = Brushes.White;
                                }

                                value_batterylevel.Text = value + "%";
                                break;
                            case "battery_charging":
                                battery_charging = (value == "1"); break;
                            case "camera_model":
                                camera_model = value;
                                value_camera_model.Text = value; break;
                            case "shutter_set":
                                // The value is matched against the plain shutter strings loaded
                                // from ShutterOptions.
                                actionComboShutter.SelectedValue = value;
                                break;

                            case "shot_mode":
                                value_photomode.Text = value;
                                // Passed on under the key "shotmode"; the generic forward below
                                // also passes it on under "shot_mode".
                                settingsWindow?.Parse("shotmode", value);
                                break;
                            case "camera_mode":
                                value_cameramode.Text = value;
                                camera_mode = value;

                                // Only "video" or "photo" shows a matching info block and button
                                // set. Any other mode hides both and dims both mode icons to 0.3.
                                block_videoinfo.Visibility = (value == "video" ? Visibility.Visible : Visibility.Collapsed);
                                block_photoinfo.Visibility = (value == "photo" ? Visibility.Visible : Visibility.Collapsed);

                                camera_mode_video.Opacity = (value == "video" ? 1 : 0.3);
                                camera_mode_photo.Opacity = (value == "photo" ? 1 : 0.3);

                                shot_buttons.Visibility = (value == "photo" ? Visibility.Visible : Visibility.Collapsed);
                                rec_buttons.Visibility = (value == "video" ? Visibility.Visible : Visibility.Collapsed);
                                break;
                            case "camera_mode_descr":
                                value_cameramode.Text = value; break;


                            case "sd_free_p":

                                // A non-numeric value leaves p at 0, so the free-space percentage
                                // turns red just as it does below 15 %.
                                short p = 0;
                                try
                                {
                                    p = Convert.ToInt16(value);
                                }
                                catch { }
                                
                                sd_value_perc.Foreground = (p < 15 ? Brushes.Red : Brushes.LightGreen);
                                sd_value_perc.Text = value + "%"; break;

                            case "framerate":
                                value_fps.Text = value; break;
                            case "iso_set":
                                Common.SetComboValue(actionComboISO, value); break;
                            case "image_mode":
                                value_vmode.Text = value;
                                Common.SetComboValue(actionComboVideomode, value);
                                break;
                            case "format":
                                // "format" and "ratio" reach the settings window renamed as
                                // "resolution" and "aspect", and also under their own names
                                // through the forward after the switch.
                                settingsWindow?.Parse("resolution", value);
                                break;
                            case "ratio":
                                settingsWindow?.Parse("aspect", value);
                                break;
                            case "sd_total":
                                // The exact text "0.0" for total capacity is the only signal shown
                                // here as "no card"; any other text, including "0", shows the card
                                // block.
                                if (value == "0.0")
                                {
                                    nosd_message.Visibility = Visibility.Visible;
                                    sd_message.Visibility = Visibility.Collapsed;
                                    sd_block.Visibility = Visibility.Collapsed;
                                }
                                else
                                {
                                    nosd_message.Visibility = Visibility.Collapsed;
                                    sd_message.Visibility = Visibility.Visible;
                                    sd_block.Visibility = Visibility.Visible;
                                }
                                sd_value_total.Text = value + "G";
                                break;
                            case "rec_time":
                                value_rectime.Text = value;
                                value_rectime2.Text = value;

                                // The second record-time readout is shown only while ParseBinary
                                // reports an active recording.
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
                            case "current":
                                ushort current = 0;
                                try {
                                    current = Convert.ToUInt16(value);
                                }
                                catch {  }

                                // The tooltip shows the raw value with "mA" appended, whether or
                                // not it parsed as a number.
                                value_batteryvoltage.ToolTip = value + "mA";
                                break;
                            // The value is in millivolts, shown in volts with two decimals: 7400
                            // gives "7.40V". A value of 0 hides the readout.
                            case "voltage":

                                ushort voltage = 0;
                                try
                                {
                                    voltage = Convert.ToUInt16(value);
                                }
                                catch
                                {
                                    // This break leaves the switch, so an unparsable voltage keeps
                                    // the previous text, while the forward to the settings window
                                    // below still runs.
                                    break;
                                }

                                value_batteryvoltage.Text = (voltage / 1000d).ToString("F2", Status.nfi) + "V";
                                value_batteryvoltage.Visibility = (voltage > 0 ? Visibility.Visible : Visibility.Collapsed);
                                break;
                            case "sd_used":
                                sd_value_used.Text = value + "G";
                                break;
                        }

                        // Every pair with a key is forwarded. Exceptions are caught and logged per
                        // pair, so one bad value does not stop the rest of the packet.
                        try
                        {
                            if (settingsWindow != null)
                                settingsWindow.Parse(sid, value);
                        }
                        catch (Exception ex) { Console.WriteLine("parse error: " + ex.ToString()); }
                    }
                }
                this.UI_locked = false;
            }));
        }
        
        /// <summary>
        /// Handles a binary state packet. Byte 1 selects the packet kind, and a state packet needs
        /// at least 15 bytes. Parsing runs on the calling thread; only the control updates run on
        /// the dispatcher.
        /// </summary>
        public void ParseBinary(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            // Packets whose byte 1 is not STATE (0) are ignored apart from the timestamp set
            // above.
            if (data[1] == (byte)CameraBinaryProtocol.CAMERA_RESPONSE.STATE)
            {
                //
                // State v.1.0
                //
                orientation_lock = data[2];     // Orietation lock state
                // Byte 10 is the busy flag and byte 9 the recording flag; each counts as set only
                // when it equals 0x01 exactly.
                bool camera_busy = (data[10] == 0x01);
                recordActive = (data[9] == 0x01);

                // Determine camera state message
                string camera_state_message = "";
                // The same flags are worded according to the mode last reported in text telemetry.
                // With no known mode, the status block is hidden.
                switch (camera_mode)
                {
                    case "photo":
                        camera_state_message = (camera_busy ? "busy" : "");
                        photoStatusShow = camera_busy;
                        recordStatusShow = false;
                        break;
                    case "video":
                        camera_state_message = (recordActive ? "REC" : "");
                        recordStatusShow = recordActive;
                        photoStatusShow = false;
                        break;
                    default:
                        camera_state_message = "";
                        recordStatusShow = false;
                        photoStatusShow = false;
                        break;
                }

                // Angles
                short X = (short)((ushort)data[3] + ((ushort)data[4] << 8));
                // Angles are signed 16-bit little-endian values. For example, bytes 0x10 0x27 give
                // 10000 (100.00 after scaling), and bytes 0xF0 0xD8 give 0xD8F0, which as a short
                // is -10000 (-100.00).
                short Y = (short)((ushort)data[5] + ((ushort)data[6] << 8));
                short Z = (short)((ushort)data[7] + ((ushort)data[8] << 8));

                // The raw values are hundredths, so each is divided by 100 before it is stored and
                // shown with one decimal.
                double pan = (X / 100f);
                double tilt = (Y / 100f);
                double dutch = (Z / 100f);

                current_pan = pan;
                current_tilt = tilt;
                current_dutch = dutch;

                // Zoom
                byte zoom = data[12];
                // Zoom is in tenths: a byte of 25 is shown as "2.5x".
                float zoom_level = (zoom / 10f);
                byte focus_data = data[13];

                // Get calibration percentage from position 11
                int calibrationPercentage = data[11];
                // Get roll_correction from position 14
                sbyte rollCorrection = unchecked((sbyte)data[14]);

                // Updates run synchronously on the UI thread. The captured locals hold this
                // packet's values, so later packets cannot change them mid-update.
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    // Update the Label_CalibrationStatus and Label_RollCorrection
                    settingsWindow?.ShowCalibrationStatus(calibrationPercentage);
                    settingsWindow?.ShowRollCorrection(rollCorrection);

                    // Update orientation lock state
                    if (orientation_lock == 0x01)
                    {
                        // Only one of the lock and unlock buttons is visible at a time. Hidden,
                        // not Collapsed, keeps the layout from shifting when they swap.
                        this.value_orientationlocked.Foreground = Brushes.Yellow;
                        this.value_orientationlocked.Visibility = Visibility.Visible;
                        this.actionOrientationLock.Visibility = Visibility.Hidden;
                        this.actionOrientationUnlock.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        this.value_orientationlocked.Foreground = Brushes.Gray;
                        this.value_orientationlocked.Visibility = Visibility.Collapsed;
                        this.actionOrientationLock.Visibility = Visibility.Visible;
                        this.actionOrientationUnlock.Visibility = Visibility.Hidden;
                    }

                    this.zoom_value.Text = zoom_level.ToString("F1", Status.nfi) + "x";

                    // Update record buttons
                    record_start_image.Visibility = recordActive ? Visibility.Collapsed : Visibility.Visible;
                    // While recording, the start image is collapsed and the stop image shown, so
                    // the same spot acts as a start or stop toggle.
                    record_stop_image.Visibility = recordActive ? Visibility.Visible : Visibility.Collapsed;

                    // Update photo buttons
                    if (camera_busy)
                    {
                        shot_image.Visibility = Visibility.Collapsed;
                        shot_busy_image.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        shot_image.Visibility = Visibility.Visible;
                        shot_busy_image.Visibility = Visibility.Collapsed;
                    }

                    // Update record status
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
                    // This overwrites any text the "rec_state" telemetry key put into the same
                    // field.
                    value_recstate.Text = camera_state_message;

                    // Update values
                    this.value_pan.Text = pan.ToString("F1", Status.nfi);
                    this.value_tilt.Text = tilt.ToString("F1", Status.nfi);
                    this.value_dutch.Text = dutch.ToString("F1", Status.nfi);
                }));
            }
        }

        /// <summary>
        /// Takes the point as fractions of the control's size and centres the marker on it. For
        /// example, on an 800×600 control with a 40×40 marker, (0.5, 0.5) gives margins of 380 and
        /// 280.
        /// </summary>
        public void ShowFocusPoint(double x_percentage, double y_percentage)
        {
            double margin_top = this.ActualHeight * y_percentage;
            double margin_left = this.ActualWidth * x_percentage;

            try
            {
                // The catch covers Thickness values the layout system rejects, such as NaN when
                // the marker's Width or Height is unset.
                this.focus_point_rect.Margin = new Thickness(
                                margin_left - this.focus_point_rect.Width / 2,
                                margin_top - this.focus_point_rect.Height / 2,
                                0, 0);
            }
            catch { }
        }

        /// <summary>
        /// Stops the blinking, collapses the marker and resets the state memory so the next
        /// ShowFocusing call applies whatever state it gets.
        /// </summary>
        public void HideFocusing()
        {
            if (this.focusTimer != null)
                this.focusTimer.Stop();

            this.focus_point_rect.Visibility = Visibility.Collapsed;
            this.focusing_prev_state = 255;
        }

        /// <summary>
        /// Only bit 0 of the state matters. When it is clear, the marker is shown steadily; when it
        /// is set, the focus timer blinks the marker. A state equal to the previous one is ignored
        /// so the timer is not restarted.
        /// </summary>
        public void ShowFocusing(byte state)
        {
            if (this.focusing_prev_state == state)
                return;

            this.focusing_prev_state = state;

            if ((state & 0x01) == 0)
            {
                if (this.focusTimer != null)
                    this.focusTimer.Stop();

                this.focus_point_rect.Visibility = Visibility.Visible;
            }
            else if ((state & 0x01) == 0x01)
            {
                if (this.focusTimer != null)
                    this.focusTimer.Start();
            }
            else
            {
                if (this.focusTimer != null)
                    this.focusTimer.Stop();

                this.focus_point_rect.Visibility = Visibility.Visible;
            }
        }
        #region UI
        /// <summary>
        /// Handles the image buttons by name. The zoom buttons send 1 or -1 while the left button
        /// is pressed and 0 otherwise, matching the press and release values used by the zoom keys.
        /// </summary>
        private void ImageButtonMouseDown(object sender, System.EventArgs e)
        {
            switch (((Image)sender).Name)
            {
                case "record_start_image": NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}"); break;
                case "record_stop_image": NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}"); break;
                case "shot_image": NetworkHelper.SendString("!{\"cmd\":\"shot\"}"); break;
                case "camera_mode_photo": NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"photo\"}"); break;
                case "camera_mode_video": NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}"); break;
                case "shot_stop_image": break;
                case "optical_zoom_in":
                    // The cast assumes mouse event arguments. The second byte chooses optical or
                    // digital zoom, and the third value carries the direction.
                    NetworkHelper.SendBinaryCommand((byte)CameraBinaryProtocol.CAMERA_COMMANDS.ZOOM, (byte)CameraBinaryProtocol.CAMERA_ZOOM.OPTICAL, (short)(((MouseEventArgs)e).LeftButton == MouseButtonState.Pressed ? 1 : 0), 0);
                    break;
                case "optical_zoom_out":
                    NetworkHelper.SendBinaryCommand((byte)CameraBinaryProtocol.CAMERA_COMMANDS.ZOOM, (byte)CameraBinaryProtocol.CAMERA_ZOOM.OPTICAL, (short)(((MouseEventArgs)e).LeftButton == MouseButtonState.Pressed ? -1 : 0), 0);
                    break;
                case "digital_zoom_in":
                    NetworkHelper.SendBinaryCommand((byte)CameraBinaryProtocol.CAMERA_COMMANDS.ZOOM, (byte)CameraBinaryProtocol.CAMERA_ZOOM.DIGITAL, (short)(((MouseEventArgs)e).LeftButton == MouseButtonState.Pressed ? 1 : 0), 0);
                    break;
                case "digital_zoom_out":
                    NetworkHelper.SendBinaryCommand((byte)CameraBinaryProtocol.CAMERA_COMMANDS.ZOOM, (byte)CameraBinaryProtocol.CAMERA_ZOOM.DIGITAL, (short)(((MouseEventArgs)e).LeftButton == MouseButtonState.Pressed ? -1 : 0), 0);
                    break;

            }
        }

        public void ShowCameraSettings()
        {
            ToggleSettingsWindow();

        }
        /// <summary>
        /// Creates and shows the settings window if none exists and closes it otherwise. The window
        /// is owned by the player and kept topmost.
        /// </summary>
        private void ToggleSettingsWindow()
        {
            if (this.settingsWindow == null)
            {
                this.settingsWindow = new OBSBOT_Tail_SettingsWindow();
                this.settingsWindow.Owner = player;
                this.settingsWindow.Topmost = true;

                this.settingsWindow.onClosed += SettingsWindow_onClosed;
                this.settingsWindow.Show();
            }
            else
            {
                this.settingsWindow.Close();
                this.settingsWindow = null;
            }
        }

        /// <summary>
        /// Clears the reference when the window closes by itself, so the next toggle creates a new
        /// window instead of closing one that is already gone.
        /// </summary>
        private void SettingsWindow_onClosed()
        {
            this.settingsWindow = null;
        }

        /// <summary>
        /// Most buttons send a fixed command string. af_set_button and set_tracking_area send
        /// nothing; they arm a one-shot mouse mode and switch to a cross cursor, and the next press
        /// in the player carries out the pick.
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            switch (((Button)sender).Name)
            {
                // Head position
                case "actionPositionNormal": NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"normal\"}"); break;

                // Orientation Lock / Unlock
                case "actionOrientationLock": NetworkHelper.SendString("!{\"cmd\":\"orientation\",\"param\":\"lock\"}"); break;
                case "actionOrientationUnlock": NetworkHelper.SendString("!{\"cmd\":\"orientation\",\"param\":\"unlock\"}"); break;

                case "afc_button": NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afc\"}"); break;
                case "afs_button": NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afs\"}"); break;

                case "af_set_button":
                    prevMouseMoveType = mouseMoveType; mouseMoveType = MoveType.SET_FOCUS;
                    player.Cursor = Cursors.Cross;
                    break;
                    
                case "ae_locked_button": NetworkHelper.SendString("!{\"cmd\":\"exposure\",\"param\":\"auto\",\"value\":\"lock\"}"); break;
                case "ae_unlocked_button": NetworkHelper.SendString("!{\"cmd\":\"exposure\",\"param\":\"auto\",\"value\":\"unlock\"}"); break;

                case "set_tracking_area":
                    prevMouseMoveType = mouseMoveType; mouseMoveType = MoveType.SET_TRACKING_AREA;
                    player.Cursor = Cursors.Cross;
                    break;

                case "cancel_tracking": NetworkHelper.SendString("!{\"cmd\":\"tracking\",\"param\":\"stop\",\"value\":\"\"}"); break;
                case "set_tracking_quick": NetworkHelper.SendString("!{\"cmd\":\"tracking\",\"param\":\"quick\",\"value\":\"\"}"); break;
                case "set_tracking_more": NetworkHelper.SendString("!{\"cmd\":\"tracking\",\"param\":\"more\",\"value\":\"\"}"); break;
            }
        }

        /// <summary>
        /// Sends the new combo value to the camera unless the change came from telemetry
        /// (UI_locked).
        /// </summary>
        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UI_locked)
                return;

            string value = "";

            ComboBox send = (ComboBox)sender;

            try
            {
                // Items added as plain strings are not ComboBoxItems, so the cast fails and value
                // stays empty. The shutter case therefore reads SelectedValue instead.
                value = ((ComboBoxItem)send.SelectedItem).Content.ToString();
            }
            catch
            {
            }

            switch (send.Name)
            {
                case "actionComboColor":
                    NetworkHelper.SendString("!{\"cmd\":\"color\",\"param\":\"" + value + "\"}");
                    break;
                case "actionComboScene":
                    NetworkHelper.SendString("!{\"cmd\":\"scene\",\"param\":\"" + value + "\"}");
                    break;
                case "actionComboVideomode":
                    NetworkHelper.SendString("!{\"cmd\":\"video_mode\",\"param\":\"" + value + "\"}");
                    break;
                case "actionComboShutter":
                    try
                    {
                        // Quotes are escaped because the value is inserted into a JSON string. A
                        // null selection throws here, and the handler then returns without
                        // sending.
                        value = send.SelectedValue.ToString().Replace("\"", "\\\"");
                    }
                    catch
                    {
                        return;
                    }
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
        /// Only the zoom slider is handled. Its value is sent as a GOTO zoom target.
        /// </summary>
        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UI_locked)
                return;

            if (((Slider)sender).Name == "zoom_slider")
            {
                if (UI_locked || Slider_locked != this.zoom_slider)
                    return;

                // Convert.ToInt16 rounds to the nearest integer, with halves going to the even
                // neighbour, so 2.5 is sent as 2 and 3.5 as 4.
                NetworkHelper.SendBinaryCommand(
                    (byte)CameraBinaryProtocol.CAMERA_COMMANDS.ZOOM, 
                    (byte)CameraBinaryProtocol.CAMERA_ZOOM.GOTO, 
                    Convert.ToInt16(e.NewValue), 0);
            }
        }

        private void ActionSlider_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Slider_locked = (FormattedSlider)sender;
        }

        private void ActionSlider_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Slider_locked = null;
        }

        /// <summary>
        /// While recording, each 500 ms tick flips the dot. Otherwise the dot is collapsed, and
        /// written only if it is not already collapsed.
        /// </summary>
        private void Rectimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(new Action(() => {
            if (recordActive)
            {
                rec_circle.Visibility = rec_circle.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                if (rec_circle.Visibility != Visibility.Collapsed)
                    rec_circle.Visibility = Visibility.Collapsed;
            }
            }));
        }

        /// <summary>
        /// Any change in this control's visibility closes an open settings window.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.settingsWindow != null)
            {
                settingsWindow.Close();
                settingsWindow = null;
            }
        }

        /// <summary>
        /// Stops the timers and unsubscribes from joystick triggers. The record-blink and focus
        /// timers are released and set to null.
        /// </summary>
        public void Close()
        {
            if (this.rectimer != null)
            {
                this.rectimer.Stop();
                this.rectimer.Elapsed -= Rectimer_Elapsed;
                this.rectimer.Dispose();
                this.rectimer = null;
            }
            if (this.focusTimer != null)
            {
                this.focusTimer.Stop();
                this.focusTimer.Tick -= FocusTimer_Tick;
                this.focusTimer = null;
            }
            // The joystick timer is only stopped, so UserControl_Loaded can start it again.
            if (this.joystickTimer != null)
            {
                this.joystickTimer.Stop();
            }

            Joystick.onTriggerChanged -= Joystick_onTriggerChanged;
        }

        public void ShowAutoMovementStatus(bool state, byte index, byte total, byte nearest)
        {
        }

        /// <summary>
        /// Routes pointer moves from the player: it shows the side panel near the right edge,
        /// resizes the tracking rectangle in that mode, and otherwise turns a drag into head-speed
        /// commands.
        /// </summary>
        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
            if (this.sidePanel != null)
            {
                // The panel is shown when X lies within sidePanel.size of the overlay's right
                // edge.
                if (X > Status.overlay.Width - this.sidePanel.size)
                    this.sidePanel.Show();
                else
                    this.sidePanel.Hide();
            }

            // While a tracking area is being drawn, the move only resizes the rectangle from the
            // press point to the pointer; no head move is sent.
            if (mouseMoveType == MoveType.SET_TRACKING_AREA)
            {
                double left_fix = tracking_area_select.Margin.Left;
                double top_fix = tracking_area_select.Margin.Top;

                try
                {
                    // WPF rejects a negative Width or Height with an exception, so dragging left
                    // of or above the press point leaves the rectangle at its last valid size.
                    tracking_area_select.Width = X - left_fix;
                    tracking_area_select.Height = Y - top_fix;
                }
                catch
                {

                }
                return;
            }

            // A pointer over the right control block drops the drag anchor, so steering stops
            // there and a new press is needed.
            if (X > Status.overlay.Width - this.ControlBlockRight.ActualWidth)
            {
                startX = 0;
                startY = 0;
                return;
            }

            // A button must be held and an anchor set; otherwise nothing is sent.
            if (button != 0 && startX != 0 && startY != 0)
            {
                double dx = (X - startX);
                double dy = (Y - startY);
                
                double threshold = 5;

                // A 5-pixel dead zone around the press point. Beyond it, the threshold is
                // subtracted so the speed starts from zero at its edge instead of jumping.
                if (Math.Abs(dx) < threshold)
                    dx = 0;
                if (Math.Abs(dy) < threshold)
                    dy = 0;

                if (dx > 0) dx -= threshold;
                if (dx < 0) dx += threshold;

                if (dy > 0) dy -= threshold;
                if (dy < 0) dy += threshold;

                // Example: the pointer is 105 px right of the anchor, giving dx = 100 after the
                // threshold, so moveX = 100 × 0.5 / 200 = 0.25 and value1 = (short)(0.25 × 65535)
                // = 16383.
                double moveX = (dx * 0.5) / 200.0;
                double moveY = (dy * 0.5) / 200.0;

                // The clamp to ±0.5 is reached at 205 px from the anchor and maps to ±32767, the
                // largest short.
                if (moveX > 0.5) moveX = 0.5;
                if (moveX < -0.5) moveX = -0.5;
                if (moveY > 0.5) moveY = 0.5;
                if (moveY < -0.5) moveY = -0.5;

                short value1 = (short)(moveX * 65535);
                // Y is negated so dragging upward, with a smaller screen Y, sends a positive tilt,
                // the same sign the up arrow key uses.
                short value2 = (short)(-moveY * 65535);

                if (prev_value1 != value1 || prev_value2 != value2)
                {
                    prev_value1 = value1;
                    prev_value2 = value2;
                    NetworkHelper.SendBinaryCommand((byte)CameraBinaryProtocol.CAMERA_COMMANDS.MOVE, (byte)CameraBinaryProtocol.CAMERA_MOVE.MOVE, value1, value2);
                }
            }

            return;
        }

        /// <summary>
        /// Any press first closes an open settings window, then acts on the current mouse mode.
        /// </summary>
        public void onMouseDownUniversal(int X, int Y, uint button)
        {
            if (settingsWindow != null)
                ToggleSettingsWindow();

            switch (mouseMoveType)
            {
                case MoveType.SET_FOCUS:
                    {
                            // Example: a click at (400, 300) on an 800×600 control sends
                            // "0.500000" and "0.500000" as the focus point.
                            double X_percentage = (double)X / this.ActualWidth;
                            double Y_percentage = (double)Y / this.ActualHeight;
                            string X_str = X_percentage.ToString("F6", this.nfi);
                            string Y_str = Y_percentage.ToString("F6", this.nfi);
                            NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"point\",\"value\":\"" + X_str + "\",\"value2\":\"" + Y_str+ "\"}");
                            prevMouseMoveType = MoveType.RELATIVE;
                            mouseMoveType = MoveType.RELATIVE;
                            player.Cursor = Cursors.SizeAll;
                    }
                    return;
                case MoveType.SET_EXPOSURE:
                    {
                            // Maps the click to a 12-column by 8-row grid and sends index column +
                            // row × 12 (0..95). Math.Round rounds halves to even: a click at (400,
                            // 300) on 800×600 gives 5.5 → 6 and 3.5 → 4, so the point is 6 + 48 =
                            // 54.
                            double column = Math.Round(X / this.ActualWidth * 11);
                            double row = Math.Round(Y / this.ActualHeight * 7);
                            int point = (int)(column + row * 12);
                            NetworkHelper.SendString("!{\"cmd\":\"exposure\",\"param\":\"point\",\"value\":\"" + point.ToString() + "\"}");
                            prevMouseMoveType = MoveType.RELATIVE;
                            mouseMoveType = MoveType.RELATIVE;
                            player.Cursor = Cursors.SizeAll;
                    }
                    return;
                case MoveType.SET_TRACKING_AREA:
                    {
                        // Puts a zero-size selection rectangle at the press point;
                        // onMouseMoveUniversal grows it and onMouseUpUniversal sends it.
                        this.tracking_area_select.Visibility = Visibility.Visible;
                        this.tracking_area_select.Width = 0;
                        this.tracking_area_select.Height = 0;
                        this.tracking_area_select.Margin = new Thickness(X, Y, 0, 0);
                    }
                    break;
                default:
                    {
                        // Sets the drag anchor only if none is set yet and the press is left of
                        // the right control block.
                        if (X > Status.overlay.Width - this.ControlBlockRight.ActualWidth)
                        {
                            startX = 0;
                            startY = 0;
                        }
                        else
                        {
                            if (startX == 0)
                                startX = X;
                            if (startY == 0)
                                startY = Y;
                        }
                    }
                    break;
            }
            
        }

        /// <summary>
        /// Ends a tracking-area pick by sending it, or ends a drag by clearing the anchor and
        /// sending a zero move.
        /// </summary>
        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            if (mouseMoveType == MoveType.SET_TRACKING_AREA)
            {
                // The rectangle is sent as its centre and size in fractions of the player size.
                // Example: in a 1000×500 player, a 300×200 rectangle at (200, 100) gives width
                // 0.3, height 0.4 and centre (0.35, 0.4).
                double click_width = tracking_area_select.Width / player.Width;
                double click_height = tracking_area_select.Height / player.Height;
                double margin_left = tracking_area_select.Margin.Left / player.Width + click_width / 2.0;
                double margin_top = tracking_area_select.Margin.Top / player.Height + click_height / 2.0;
                

                NetworkHelper.SendString("!{\"cmd\":\"tracking\",\"param\":\"start\",\"value\":\"" + margin_left.ToString(nfi)+"\",\"value2\":\"" + margin_top.ToString(nfi) + "\",\"value3\":\"" + click_width.ToString(nfi) + "\",\"value4\":\"" + click_height.ToString(nfi) + "\"}");

                // Returns to the mode that was active before set_tracking_area armed the pick.
                mouseMoveType = prevMouseMoveType;
                tracking_area_select.Visibility = Visibility.Collapsed;
                tracking_area_select.Width = 0;
                tracking_area_select.Height = 0;
                tracking_area_select.Margin = new Thickness(0, 0, 0, 0);
                player.Cursor = Cursors.SizeAll;
                return;
            }

            startX = 0;
            startY = 0;
            NetworkHelper.SendBinaryCommand((byte)CameraBinaryProtocol.CAMERA_COMMANDS.MOVE, (byte)CameraBinaryProtocol.CAMERA_MOVE.MOVE, 0, 0);
        }

        public void onMouseWheelUniversal(int Rotation)
        {
            // Rotation / 120 is integer division, so only whole wheel steps count: 240 sends 400
            // as the fifth value, and a partial step of 60 sends 0.
            NetworkHelper.SendBinaryCommand((byte)CameraBinaryProtocol.CAMERA_COMMANDS.MOVE, (byte)CameraBinaryProtocol.CAMERA_MOVE.MOVE, 0, 0, (short)(Rotation / 120 * 200d));
        }

        /// <summary>
        /// Only key-down and key-up edges act, since auto-repeats are ignored. Arrow keys set one
        /// axis speed and send both axes together, so holding two arrows moves the head diagonally.
        /// </summary>
        public void ParseKey(CustomKey key, KeyEventArgs args)
        {
            switch (key)
            {
                case CustomKey.MOVE_LEFT:
                    if (!args.IsRepeat)
                    {
                        // A speed of ±0.03 is sent as (short)(0.03 × 65535) = 1966, and key
                        // release sends 0 for that axis.
                        pan_speed_keyboard = (args.IsDown ? -0.03 : 0);

                        short value1 = (short)(pan_speed_keyboard * 65535);
                        short value2 = (short)(tilt_speed_keyboard * 65535);
                        NetworkHelper.SendBinaryCommand((byte)CameraBinaryProtocol.CAMERA_COMMANDS.MOVE, (byte)CameraBinaryProtocol.CAMERA_MOVE.MOVE, value1, value2);
                    }
                    break;
                case CustomKey.MOVE_RIGHT:
                    if (!args.IsRepeat)
                    {
                        pan_speed_keyboard = (args.IsDown ? 0.03 : 0);

                        short value1 = (short)(pan_speed_keyboard * 65535);
                        short value2 = (short)(tilt_speed_keyboard * 65535);
                        NetworkHelper.SendBinaryCommand((byte)CameraBinaryProtocol.CAMERA_COMMANDS.MOVE, (byte)CameraBinaryProtocol.CAMERA_MOVE.MOVE, value1, value2);
                    }

                    break;
                case CustomKey.MOVE_UP:
                    if (!args.IsRepeat)
                    {
                        tilt_speed_keyboard = (args.IsDown ? 0.03 : 0);

                        short value1 = (short)(pan_speed_keyboard * 65535);
                        short value2 = (short)(tilt_speed_keyboard * 65535);
                        NetworkHelper.SendBinaryCommand((byte)CameraBinaryProtocol.CAMERA_COMMANDS.MOVE, (byte)CameraBinaryProtocol.CAMERA_MOVE.MOVE, value1, value2);
                    }

                    break;
                case CustomKey.MOVE_DOWN:
                    if (!args.IsRepeat)
                    {
                        tilt_speed_keyboard = (args.IsDown ? -0.03 : 0);

                        short value1 = (short)(pan_speed_keyboard * 65535);
                        short value2 = (short)(tilt_speed_keyboard * 65535);
                        NetworkHelper.SendBinaryCommand((byte)CameraBinaryProtocol.CAMERA_COMMANDS.MOVE, (byte)CameraBinaryProtocol.CAMERA_MOVE.MOVE, value1, value2);
                    }
                    break;
                // The choice between record stop and start depends on recordActive from the last
                // state packet, so a key press before any telemetry sends start.
                case CustomKey.REC_SHOT:
                    if (!args.IsRepeat)
                    {
                        switch (this.camera_mode)
                        {
                            case "video":
                                // Check recording from Camera's telemetry
                                if (this.recordActive)
                                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}");
                                else
                                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}");
                                break;
                            case "photo":
                                NetworkHelper.SendString("!{\"cmd\":\"shot\"}");
                                break;
                        }
                    }
                    break;
                // Sends the opposite of the current mode; with no mode reported yet, nothing is
                // sent.
                case CustomKey.PHOTO_VIDEO:
                    if (!args.IsRepeat)
                    {
                        switch (this.camera_mode)
                        {
                            case "video": NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"photo\"}"); break;
                            case "photo": NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}"); break;
                        }
                    }
                    break;
                // Press sends an optical zoom of 1 (in) or -1 (out), and release sends 0.
                case CustomKey.ZOOM_IN:
                    if (!args.IsRepeat)
                    {
                        NetworkHelper.SendBinaryCommand((byte)CameraBinaryProtocol.CAMERA_COMMANDS.ZOOM, (byte)CameraBinaryProtocol.CAMERA_ZOOM.OPTICAL, (short)(args.IsDown ? 1 : 0), 0);
                    }
                    break;
                case CustomKey.ZOOM_OUT:
                    if (!args.IsRepeat)
                    {
                        NetworkHelper.SendBinaryCommand((byte)CameraBinaryProtocol.CAMERA_COMMANDS.ZOOM, (byte)CameraBinaryProtocol.CAMERA_ZOOM.OPTICAL, (short)(args.IsDown ? -1 : 0), 0);
                    }
                    break;
            }
        }

        #endregion UI
        #region joystick

        /// <summary>
        /// Runs on a thread-pool thread and polls every 50 ms while a joystick is found, skipping
        /// polls while it reports Busy. Without a joystick it falls back to checking once a second.
        /// </summary>
        private void JoystickTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (Joystick.Found)
            {
                joystickTimer.Interval = 50;

                if (Joystick.Busy)
                    return;
                else
                    ParseJoystick();
            }
            else
            {
                joystickTimer.Interval = 1000;
            }
        }


        /// <summary>
        /// Turns the pan and tilt channels into a head-speed command, sent only when either value
        /// has changed since the last poll.
        /// </summary>
        public void ParseJoystick()
        {
            double angle = Joystick.Channels[(int)Joystick.Actions.MOVE_PAN].value;
            double tilt = Joystick.Channels[(int)Joystick.Actions.MOVE_TILT].value;
            double zoom = Joystick.Channels[(int)Joystick.Actions.MOVE_ROLL].value;

            short value1 = (short)((angle * 32767.0));
            // Channel values are scaled by 32767: 0.5 gives (short)16383.5 = 16383.
            short value2 = (short)(tilt * 32767.0);

            if (joystick_prev_value1 != value1 || joystick_prev_value2 != value2)
            {

                joystick_prev_value1 = value1;
                joystick_prev_value2 = value2;
                NetworkHelper.SendBinaryCommand((byte)CameraBinaryProtocol.CAMERA_COMMANDS.MOVE, (byte)CameraBinaryProtocol.CAMERA_MOVE.MOVE, value1, value2);
            }
        }

        /// <summary>
        /// Acts on joystick trigger edges. Most triggers act only on press (state true) and toggle
        /// against the state last reported by the camera.
        /// </summary>
        private void Joystick_onTriggerChanged(int id, bool state)
        {
            switch (id)
            {
                // With no camera mode reported yet, the toggle sends nothing.
                case (int)Joystick.Triggers.CAMERA_MODE_TOGGLE:
                    if (state)
                    {
                        switch (this.camera_mode)
                        {
                            case "video": Status.overlay.ShowQuickMessage("Set photo mode"); NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"photo\"}"); break;
                            case "photo": Status.overlay.ShowQuickMessage("Set video mode"); NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}"); break;
                        }
                    }
                    break;
                case (int)Joystick.Triggers.REC_SHOT:
                    if (state)
                    {
                        switch (this.camera_mode)
                        {
                            case "video":
                                // Check recording from Camera's telemetry
                                if (this.recordActive)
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
                
                // Acts only for the four model strings listed and only when focus_type_str holds
                // one of the compared values. One pair of models toggles between auto and infinite
                // focus, the other between auto and manual focus.
                case (int)Joystick.Triggers.FOCUS_MODE:
                    if (state)
                    {
                        switch (this.camera_model)
                        {
                            case "DJI Osmo (X3)":
                            case "DJI Osmo+ (Z3)":
                                {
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
                                }
                                break;
                            case "DJI Osmo Pro (X5)":
                            case "DJI Osmo RAW (X5R)":
                                {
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
                                }
                                break;
                        }
                    }
                    break;
                
                // Sends on both press and release: press starts the zoom with 1 or -1, and release
                // sends 0. The message appears on press only.
                case (int)Joystick.Triggers.OPTICAL_ZOOM_IN:
                    if (state) Status.overlay.ShowQuickMessage("Optical zoom in");
                    NetworkHelper.SendBinaryCommand((byte)CameraBinaryProtocol.CAMERA_COMMANDS.ZOOM, (byte)CameraBinaryProtocol.CAMERA_ZOOM.OPTICAL, (short)(state ? 1 : 0), 0);
                    break;
                case (int)Joystick.Triggers.OPTICAL_ZOOM_OUT:
                    if (state) Status.overlay.ShowQuickMessage("Optical zoom out");
                    NetworkHelper.SendBinaryCommand((byte)CameraBinaryProtocol.CAMERA_COMMANDS.ZOOM, (byte)CameraBinaryProtocol.CAMERA_ZOOM.OPTICAL, (short)(state ? -1 : 0), 0);
                    break;
                case (int)Joystick.Triggers.CENTER_POSITION:
                    if (state)
                    {
                        // When the head is within 30 of centre in pan (current_pan from the last
                        // state packet), the selfie position is requested; otherwise the normal
                        // position is requested.
                        if (Math.Abs(this.current_pan) < 30)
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
                        // Sends lock while the last reported lock byte is 0, and unlock for any
                        // other value.
                        if (this.orientation_lock == 0)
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
            }
        }
        #endregion joystick
    }

    /// <summary>
    /// Numbers of the binary camera commands, as the other camera panels send them: byte 0 is the
    /// client binary data packet (5), byte 1 the kind of move or zoom. A binary state answer has
    /// byte 1 = 0, binary telemetry v1.
    /// </summary>
    public static class CameraBinaryProtocol
    {
        /// <summary>
        /// MOVE and ZOOM share the value 5, so a move and a zoom differ only by the second byte: 0
        /// for a move, 1 to 3 for the zoom kinds.
        /// </summary>
        public enum CAMERA_COMMANDS { MOVE = 5, ZOOM = 5 }
        public enum CAMERA_MOVE { MOVE = 0 }
        /// <summary>
        /// GOTO carries a target zoom value (the slider position), while DIGITAL and OPTICAL carry
        /// a direction of 1, -1 or 0.
        /// </summary>
        public enum CAMERA_ZOOM { DIGITAL = 1, OPTICAL = 2, GOTO = 3 }
        public enum CAMERA_RESPONSE { STATE = 0 }
    }
}
