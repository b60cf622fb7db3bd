/*
 * Shows live status from a remote gimbal camera and turns mouse, keyboard, joystick and on-screen
 * controls into commands for it. Text telemetry of comma-separated name=value pairs enters through
 * Parse and binary frames through ParseBinary; both stamp Status.cameraTelemetryTimestamp, then
 * update controls on the WPF dispatcher. Commands leave through NetworkHelper, as '!'-prefixed
 * JSON-style strings or as SendBinaryCommand to node 5, where command 0 carries axis speeds and
 * command 2 zoom steps. UI_locked and Slider_locked stop values written from telemetry from being
 * sent back. The constructor starts timers and the joystick subscription; Close, run on Unloaded,
 * releases them.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Net.Sockets;
using System.Timers;
using System.Globalization;

namespace TalroLix.CameraControl
{
    public partial class DJI_Skyport : UserControl, CameraControlInterface
    {
        /// <summary>
        /// Culture-independent format with a dot decimal separator, set in the constructor, used
        /// for the focus point and manual focus values so that commands read 0.500000 and not
        /// 0,500000 on machines whose locale uses a comma.
        /// </summary>
        NumberFormatInfo nfi = new NumberFormatInfo();

        /// <summary>
        /// System.Timers.Timer at 500 ms that blinks rec_circle; it fires on a pool thread, so
        /// Rectimer_Elapsed has to go through the dispatcher to touch the control.
        /// </summary>
        Timer rectimer;

        /// <summary>
        /// Runs on the UI thread every 100 ms and toggles focus_point_rect, so while it runs the
        /// focus marker blinks with a 200 ms cycle; ShowFocusing and the manual focus branch of
        /// ParseBinary start and stop it.
        /// </summary>
        DispatcherTimer focusTimer;

        /// <summary>
        /// Polls the joystick; JoystickTimer_Elapsed switches its interval between 1000 ms when no
        /// joystick is found and 50 ms when one is.
        /// </summary>
        Timer joystickTimer;

        /// <summary>
        /// Window that owns the settings window and whose cursor marks the current mouse mode:
        /// SizeAll for dragging, Cross while a focus or exposure point is being picked.
        /// </summary>
        public PlayerWindow player;

        /// <summary>
        /// Null whenever the settings window is closed; Parse forwards settings pairs to it only
        /// while it is open, and those pairs are dropped otherwise.
        /// </summary>
        DJI_Skyport_SettingsWindow settingsWindow;

        /// <summary>
        /// While true, ActionComboSelectionChanged and ActionSlider_ValueChanged return at once, so
        /// combo and slider changes made by Parse or by Loaded are not sent back to the camera as
        /// user commands.
        /// </summary>
        bool UI_locked = true;

        /// <summary>
        /// Drag origin for mouse-driven movement; the value 0 means no origin is set, so
        /// onMouseMoveUniversal sends nothing until onMouseDownUniversal has stored a nonzero X and
        /// Y, and onMouseUpUniversal clears both.
        /// </summary>
        double startX, startY;

        /// <summary>
        /// prev_value1 and prev_value2 hold the last axis speeds sent from mouse dragging, so a
        /// mouse move that produces the same pair sends nothing.
        /// </summary>
        short prev_value1, prev_value2, prev_value3;
        /// <summary>
        /// Last joystick speeds sent, compared in ParseJoystick so the 50 ms poll only sends when
        /// at least one axis changed.
        /// </summary>
        short joystick_prev_value1, joystick_prev_value2, joystick_prev_value3;

        /// <summary>
        /// Set from the recording bits of binary telemetry (true only in the REC state); read when
        /// showing the record time, blinking rec_circle, and choosing between record start and stop
        /// for keys and joystick triggers.
        /// </summary>
        public bool recordActive = false;

        /// <summary>
        /// recordStatusShow and photoStatusShow are rewritten on every type 0 binary frame;
        /// recordStatusBlock is shown when either is true.
        /// </summary>
        public bool recordStatusShow = false;

        public bool photoStatusShow = false;

        /// <summary>
        /// Photo shutter choices ordered from longest to shortest exposure; Loaded copies them into
        /// actionComboShutterPhoto, and the chosen text is sent with its quote characters escaped,
        /// so 8" goes out as 8\".
        /// </summary>
        public string[] ShutterOptionsPhoto = { "8\"", "7\"", "6\"", "5\"", "4\"", "3.2\"", "3\"", "2.5\"", "2\"", "1.6\"", "1.3\"", "1\"", "1/1.25", "1/1.67", "1/2", "1/2.5", "1/3", "1/4", "1/5", "1/6.25", "1/8", "1/10", "1/12.5", "1/15", "1/20", "1/25", "1/30", "1/40", "1/50", "1/60", "1/80", "1/100", "1/120", "1/160", "1/200", "1/240", "1/320", "1/400", "1/500", "1/640", "1/800", "1/1000", "1/1250", "1/1600", "1/2000", "1/2500", "1/3200", "1/4000", "1/5000", "1/6400", "1/8000" };

        /// <summary>
        /// Video shutter choices, the photo list from 1/30 onwards, loaded into
        /// actionComboShutterVideo.
        /// </summary>
        public string[] ShutterOptionsVideo = { "1/30", "1/40", "1/50", "1/60", "1/80", "1/100", "1/120", "1/160", "1/200", "1/240", "1/320", "1/400", "1/500", "1/640", "1/800", "1/1000", "1/1250", "1/1600", "1/2000", "1/2500", "1/3200", "1/4000", "1/5000", "1/6400", "1/8000" };

        /// <summary>
        /// Last focusing byte seen by ShowFocusing, which only changes the blink state when a new
        /// byte differs from this one.
        /// </summary>
        byte focusing_prev_state = 0;

        /// <summary>
        /// The slider currently under the mouse pointer, set by ActionSlider_MouseEnter and cleared
        /// by ActionSlider_MouseLeave; telemetry does not overwrite that slider, and
        /// ActionSlider_ValueChanged only sends a command for it, so moves made by telemetry are
        /// never echoed back.
        /// </summary>
        FormattedSlider Slider_locked;

        /// <summary>
        /// Focus mode text derived from binary telemetry byte 13: "MF", "AFS", "AFC", or empty for
        /// any other code; the joystick focus trigger reads it to choose the next mode.
        /// </summary>
        string focus_type_str = "";

        /// <summary>
        /// Last camera_mode value from text telemetry, empty until the first one arrives; the
        /// record/shot and photo/video shortcuts do nothing unless it is exactly "photo" or
        /// "video".
        /// </summary>
        string camera_mode = "";

        // задает тип перемещения по осям при перемещении мыши
        public enum MoveType { NONE = 0, ABSOLUTE = 1, RELATIVE = 2, POINTTOCENTER = 3, SET_EXPOSURE = 4, SET_FOCUS = 5, SET_TRACKING_AREA = 6 };

        /// <summary>
        /// Their values 0, 1 and 2 are compared with data[1] of a binary frame to pick its layout.
        /// </summary>
        public enum TelemetryTypes { BINARY_TELEMETRY1, BINARY_TELEMETRY2, BINARY_TELEMETRY3 };

        // Установкой конкретного значения prevMouseMoveType запоминаем предыдущее положение moveType
        MoveType prevMouseMoveType = MoveType.RELATIVE;

        /// <summary>
        /// Keyboard speeds for both axes are kept between key events so that each key press sends
        /// both, letting a held left key and a held up key combine into a diagonal move.
        /// </summary>
        double pan_speed_keyboard, tilt_speed_keyboard;

        // Установкой конкретного значения moveType меняем тип
        private MoveType mouseMoveType = MoveType.RELATIVE;

        /// <summary>
        /// Side panel that onMouseMoveUniversal shows when the pointer comes within sidePanel.size
        /// of the overlay's right edge.
        /// </summary>
        PanelControl sidePanel;

        public DJI_Skyport(PlayerWindow player)
        {
            // Stored before InitializeComponent and the timers, since Loaded and the mouse
            // handlers use it to set the cursor.
            this.player = player;

            InitializeComponent();
            // The record blink timer starts at once and keeps running; Rectimer_Elapsed decides on
            // each tick whether to blink or hide.
            rectimer = new Timer(500);
            rectimer.Elapsed += Rectimer_Elapsed;
            rectimer.Start();

            // Created here but not started; ShowFocusing starts it when telemetry reports focusing
            // in progress.
            focusTimer = new DispatcherTimer();
            focusTimer.Tick += FocusTimer_Tick;
            focusTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);

            joystickTimer = new Timer(1000);
            joystickTimer.Elapsed += JoystickTimer_Elapsed;
            joystickTimer.Start();
            // Joystick.onTriggerChanged is a static event, so it keeps this control alive and
            // reacting until Close removes the handler.
            Joystick.onTriggerChanged += Joystick_onTriggerChanged;

            nfi.NumberDecimalSeparator = ".";

            // sidePanel is built around ControlBlockRight, the same block whose width
            // onMouseMoveUniversal uses to ignore drags over the right-hand controls.
            sidePanel = new PanelControl(PanelControl.Type.Vertical, 150, 20, ControlBlockRight);
            // donthide is set to false so that onMouseMoveUniversal can hide the panel when the
            // pointer moves away from the right edge.
            sidePanel.donthide = false;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Kept locked while the shutter lists are filled so that any selection change raised
            // meanwhile is ignored instead of sent.
            UI_locked = true;

            foreach (string o in ShutterOptionsPhoto)
            {
                actionComboShutterPhoto.Items.Add(o);
            }

            foreach (string o in ShutterOptionsVideo)
            {
                actionComboShutterVideo.Items.Add(o);
            }
            UI_locked = false;

            // SizeAll marks the default relative-drag mode; the point-picking modes switch it to
            // Cross and back.
            player.Cursor = Cursors.SizeAll;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Releases timers and the joystick subscription when the control leaves the visual
            // tree.
            Close();
        }

        private void FocusTimer_Tick(object sender, EventArgs e)
        {
            // Flips between Visible and Hidden on each tick; Hidden keeps the layout space, so the
            // marker does not move the controls around it.
            if (focus_point_rect.Visibility != Visibility.Visible)
            {
                focus_point_rect.Visibility = Visibility.Visible;
            }
            else
            {
                focus_point_rect.Visibility = Visibility.Hidden;
            }
        }

        public void Parse(byte[] data)
        {
            // The timestamp is taken on the calling thread before the blocking Invoke, so it
            // records when the packet arrived, not when the UI finished updating.
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            // Invoke runs the whole body synchronously on the UI thread, so the caller waits for
            // every control update; UI_locked is set and cleared inside it so handlers raised by
            // these updates see the lock.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                UI_locked = true;

                String str = System.Text.Encoding.ASCII.GetString(data);

                // Pairs are split on ',' and then on '=': "camera_mode=video,iso=100" gives two
                // pairs. A part without '=' is skipped, values cannot contain commas, and for
                // "a=b=c" only "b" is used. Unknown names fall through the switch and are ignored.
                String[] marr = str.Split(',');
                foreach (String s in marr)
                {
                    String[] a = s.Split('=');
                    if (a.Length >= 2)
                    {
                        string name = a[0];
                        string value = a[1];
                        switch (name)
                        {
                            case "camera_model":
                                value_camera_model.Text = value;
                                break;
                            // Any value other than "photo" or "video" hides both the photo and the
                            // video blocks and dims both mode buttons to 0.3 opacity.
                            case "camera_mode":
                                value_cameramode.Text = value;
                                camera_mode = value;
                                block_videoinfo.Visibility = (value == "video") ? Visibility.Visible : Visibility.Collapsed;
                                block_photoinfo.Visibility = (value == "photo") ? Visibility.Visible : Visibility.Collapsed;
                                camera_mode_video.Opacity = (value == "video") ? 1 : 0.3;
                                camera_mode_photo.Opacity = (value == "photo") ? 1 : 0.3;
                                shot_buttons.Visibility = (value == "photo") ? Visibility.Visible : Visibility.Collapsed;
                                rec_buttons.Visibility = (value == "video") ? Visibility.Visible : Visibility.Collapsed;
                                actionComboShutterPhoto.Visibility = (value == "photo") ? Visibility.Visible : Visibility.Collapsed;
                                actionComboShutterVideo.Visibility = (value == "video") ? Visibility.Visible : Visibility.Collapsed;
                                break;
                            case "sd":
                                value_sdfree.Text = value;
                                // An empty value means no card, which switches from the free-space
                                // text to the no-card message.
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
                            case "rec_time":
                                value_rectime.Text = value;
                                value_rectime2.Text = value;
                                // The second record time display follows recordActive, which comes
                                // from binary telemetry, so it reflects the last binary frame
                                // rather than this text pair.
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
                                value_recstate.Text = value;
                                break;
                            case "resolution":
                                value_resolution.Text = value;
                                break;
                            case "format":
                                // Forwarded only while the settings window is open; otherwise the
                                // value is dropped and the window will show it only after a later
                                // packet.
                                settingsWindow?.Parse(name, value);
                                break;
                            case "framerate":
                                value_fps.Text = value;
                                break;
                            case "ae_lock":

                                // Only "1" and "0" highlight a button; any other value leaves both
                                // AE buttons unhighlighted and the indicator gray.
                                value_ae.Foreground = (value == "1") ? Brushes.Yellow : Brushes.Gray;


                                ae_locked_button.Background = (value == "1") ? Brushes.Yellow : Brushes.Transparent;
                                ae_locked_button.Foreground = (value == "1") ? Brushes.Black : Brushes.White;

                                ae_unlocked_button.Background = (value == "0") ? Brushes.Yellow : Brushes.Transparent;
                                ae_unlocked_button.Foreground = (value == "0") ? Brushes.Black : Brushes.White;
                                break;
                            case "ae_point":
                                try
                                {
                                    byte point = System.Convert.ToByte(value);
                                }
                                catch { }
                                
                                break;
                            case "aperture":
                                value_aperture.Text = value;
                                break;
                            case "shutter":
                                value_shutter.Text = value;
                                break;
                            case "shutter_set":
                                // Both shutter combos are set because only the one matching the
                                // camera mode is visible; UI_locked prevents the resulting
                                // selection change from sending a shutter command.
                                actionComboShutterPhoto.SelectedValue = value;
                                actionComboShutterVideo.SelectedValue = value;
                                break;
                            case "iso":
                                value_iso.Text = value;
                                break;
                            case "iso_set":
                                Common.SetComboValue(actionComboISO, value);
                                break;
                            case "ev":
                                value_ev.Text = value;
                                try
                                {
                                    // Status.current_ev changes only when the value parses with
                                    // Status.nfi; on failure the previous value stays, while the
                                    // combo is still set from the raw text.
                                    Status.current_ev = System.Convert.ToDouble(value, Status.nfi);
                                }
                                catch { }

                                Common.SetComboValue(actionComboEV, value);
                                break;
                            case "image_mode":
                                value_vmode.Text = value;
                                Common.SetComboValue(actionComboVideomode, value);
                                break;
                            case "cam_type":

                                // Each known camera type highlights its own button and shows its
                                // blocks: wide hides zoom, IR and focus controls; zoom shows zoom
                                // and focus-point controls; ir shows zoom and IR controls without
                                // focus. An unknown value leaves everything as it was.
                                switch (value)
                                {
                                    case "wide":
                                        type_wide_button.Background = Brushes.Yellow;
                                        type_wide_button.Foreground = Brushes.Black;
                                        type_zoom_button.Background = Brushes.Transparent;
                                        type_zoom_button.Foreground = Brushes.White;
                                        type_ir_button.Background = Brushes.Transparent;
                                        type_ir_button.Foreground = Brushes.White;

                                        zoomcam_block.Visibility = Visibility.Hidden;
                                        zoom_block.Visibility = Visibility.Hidden;
                                        optical_zoom_block.Visibility = Visibility.Hidden;
                                        ir_block.Visibility = Visibility.Hidden;

                                        focus_point_area.Visibility = Visibility.Hidden;
                                        focus_block_container.Visibility = Visibility.Hidden;
                                        break;
                                    case "zoom":
                                        type_wide_button.Background = Brushes.Transparent;
                                        type_wide_button.Foreground = Brushes.White;
                                        type_zoom_button.Background = Brushes.Yellow;
                                        type_zoom_button.Foreground = Brushes.Black;
                                        type_ir_button.Background = Brushes.Transparent;
                                        type_ir_button.Foreground = Brushes.White;

                                        zoomcam_block.Visibility = Visibility.Visible;
                                        zoom_block.Visibility = Visibility.Visible;
                                        optical_zoom_block.Visibility = Visibility.Visible;
                                        ir_block.Visibility = Visibility.Hidden;

                                        focus_point_area.Visibility = Visibility.Visible;
                                        focus_block_container.Visibility = Visibility.Visible;
                                        break;
                                    case "ir":
                                        type_wide_button.Background = Brushes.Transparent;
                                        type_wide_button.Foreground = Brushes.White;
                                        type_zoom_button.Background = Brushes.Transparent;
                                        type_zoom_button.Foreground = Brushes.White;
                                        type_ir_button.Background = Brushes.Yellow;
                                        type_ir_button.Foreground = Brushes.Black;

                                        zoomcam_block.Visibility = Visibility.Hidden;
                                        zoom_block.Visibility = Visibility.Visible;
                                        optical_zoom_block.Visibility = Visibility.Visible;
                                        ir_block.Visibility = Visibility.Visible;

                                        focus_point_area.Visibility = Visibility.Hidden;
                                        focus_block_container.Visibility = Visibility.Hidden;
                                        break;
                                }
                                break;
                            case "zoom":
                                zoomField.Text = value;
                                break;
                            case "zoom_set":
                                // Rounded to a whole number and shown like "3x"; Math.Round rounds
                                // halves to even, so "2.6" gives "3x" and "2.5" gives "2x", and
                                // unparseable text gives "0x".
                                double zoom = 0;
                                try
                                {
                                    zoom = System.Convert.ToDouble(value, Status.nfi);
                                    zoom = Math.Round(zoom);
                                }
                                catch { }

                                Common.SetComboValue(actionComboZoom, zoom.ToString("F0") + "x");
                                break;
                            case "ir_ok":
                                if (value == "1")
                                {
                                    type_ir_button.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    type_ir_button.Visibility = Visibility.Hidden;
                                }
                                break;
                            case "ir_zoom":
                                // Parsed as a byte and divided by 100 in integer arithmetic: "200"
                                // gives "2x", "150" gives "1x", and values above 255 or
                                // non-numeric text throw and give "0x".
                                int irzoom = 0;
                                try
                                {
                                    irzoom = System.Convert.ToByte(value) / 100;
                                }
                                catch { }

                                Common.SetComboValue(actionComboIrZoom, irzoom + "x");
                                break;
                            case "ir_color_mode":
                                Common.SetComboValue(actionComboIrColor, value);
                                break;
                            case "ir_color_en":
                                ir_temp_enabled.IsChecked = (value == "1");
                                break;
                            case "ir_color_min":
                                // Skipped while the pointer is on this slider so telemetry does
                                // not fight the user's drag; unparseable text sets the slider and
                                // label to 0.
                                if (Slider_locked != ir_min_temp_slider)
                                {
                                    int val = 0;
                                    try
                                    {
                                        val = System.Convert.ToInt16(value);
                                    }
                                    catch { }

                                    ir_min_temp_slider.Value = val;
                                    ir_min_temp_val.Text = val.ToString();
                                }
                                break;
                            case "ir_color_max":

                                // Same rule as the minimum slider: no update while the pointer is
                                // on it, 0 on unparseable text.
                                if (Slider_locked != ir_max_temp_slider)
                                {
                                    int val = 0;
                                    try
                                    {
                                        val = System.Convert.ToInt16(value);
                                    }
                                    catch { }

                                    ir_max_temp_slider.Value = val;
                                    ir_max_temp_val.Text = val.ToString();
                                }
                                break;
                            case "range_dist":
                                // A zero or unparseable distance shows "N/A"; otherwise one
                                // decimal with a dot, so "12.345" shows "12.3m" on both the panel
                                // and the crosshair label.
                                double range = 0;
                                try
                                {
                                    range = double.Parse(value, Status.nfi);
                                }
                                catch { }

                                if (range == 0)
                                {
                                    lidar_distance_value.Text = "N/A";
                                    rangefinder_cross_text.Content = "N/A";

                                }
                                else
                                {
                                    lidar_distance_value.Text = range.ToString("F1", Status.nfi) + "m";
                                    rangefinder_cross_text.Content = range.ToString("F1", Status.nfi) + "m";
                                }
                                break;
                            case "range_en":

                                // Only "1" shows the rangefinder panel and crosshair; the On/Off
                                // buttons are highlighted for "1" and "0" respectively, so other
                                // values leave both plain.
                                lidar_block.Visibility = (value == "1") ? Visibility.Visible : Visibility.Collapsed;
                                rangefinder_cross.Visibility = (value == "1") ? Visibility.Visible : Visibility.Collapsed;

                                actionRangemeterOn.Background = (value == "1") ? Brushes.Yellow : Brushes.Transparent;
                                actionRangemeterOn.Foreground = (value == "1") ? Brushes.Black : Brushes.White;

                                actionRangemeterOff.Background = (value == "0") ? Brushes.Yellow : Brushes.Transparent;
                                actionRangemeterOff.Foreground = (value == "0") ? Brushes.Black : Brushes.White;

                                break;
                            case "ir_ext":
                                settingsWindow?.Parse(name, value);

                                // "1" widens both IR temperature sliders to a maximum of 550, any
                                // other value sets them to 150; the minimum of each slider is left
                                // unchanged.
                                if(value == "1")
                                {
                                    ir_min_temp_slider.Maximum = 550;
                                    ir_max_temp_slider.Maximum = 550;
                                }
                                else
                                {
                                    ir_min_temp_slider.Maximum = 150;
                                    ir_max_temp_slider.Maximum = 150;
                                }
                                break;
                            case "imu_cor_pitch":
                            case "imu_cor_roll":
                            case "imu_cor_yaw":
                            case "streams_swap":
                            case "stream2_en":
                            case "stream2_on":
                            case "stream2_win":
                            case "stream2_fs":
                            case "transcoding":
                            case "transcoding_bitrate":
                            case "transcoding_bitrate2":
                                // These settings have no control in this panel; they reach the
                                // settings window only while it is open.
                                settingsWindow?.Parse(name, value);
                                break;
                        }
                    }
                }

                // Released only after all pairs have been applied, so every control change raised
                // during the loop was ignored by the command handlers.
                UI_locked = false;
            }));
        }

        /// <summary>
        /// Decodes a binary frame whose byte 1 selects the layout: 0 is gimbal angles, record, shot
        /// and focus state, 1 is AHRS data, and any other value only updates the timestamp.
        /// Multi-byte fields are read with BitConverter in the machine's byte order, and the frame
        /// must reach offset 31 for type 0 and offset 58 for type 1.
        /// </summary>
        public void ParseBinary(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            // первая группа байт data[]
            if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY1) // 1-я телеметрия
            {
                // ФАКТИЧЕСКОЕ НАПРАВЛЕНИЕ
                short pan = BitConverter.ToInt16(data, 3);
                short tilt = BitConverter.ToInt16(data, 5);
                short roll = BitConverter.ToInt16(data, 7);

                // ОТКЛОНЕНИЯ ОТ ФАКТИЧЕСКОЙ ОРИЕНТАЦИИ
                short pan_err = BitConverter.ToInt16(data, 26);
                // Angles arrive as signed 16-bit values in tenths, so a raw 123 becomes 12.3 and
                // -45 becomes -4.5.
                short tilt_err = BitConverter.ToInt16(data, 28);
                short roll_err = BitConverter.ToInt16(data, 30);

                // The values at offsets 26 to 31 become current_pan, current_tilt and
                // current_dutch, which the joystick center trigger later reads; the values at
                // offsets 3 to 8 become the _abs variants.
                Status.current_pan = pan_err / 10.0;
                Status.current_tilt = tilt_err / 10.0;
                Status.current_dutch = roll_err / 10.0;

                Status.current_pan_abs = pan / 10.0;
                Status.current_tilt_abs = tilt / 10.0;
                Status.current_dutch_abs = roll / 10.0;

                // Three status bytes whose individual bits carry shot and record state.
                byte u1 = data[9];
                byte u2 = data[10];
                byte u3 = data[11];

                bool shot_makes = false;
                bool shot_busy = false;
                string rec_state_message = "";

                // Cleared first on every frame so the photo indicator disappears as soon as
                // neither status bit is set.
                photoStatusShow = false; 
                // Bit 3 of u3 marks the shooter busy and shows "BUSY".
                if (((u3 >> 3) & 1) == 1) // shoot_busy
                {
                    shot_busy = true;
                    rec_state_message = "BUSY";
                    photoStatusShow = true;
                }
                // Bit 3 of u1 marks a shot in progress; it is tested after the busy bit, so "SHOT"
                // replaces "BUSY" when both are set, and it also counts as busy.
                if (((u1 >> 3) & 1) == 1) // shoot_makes
                {
                    shot_makes = true;
                    shot_busy = true;
                    rec_state_message = "SHOT";
                    photoStatusShow = true;
                }

                // Bits 6 and 7 of u1 give the record state: u1 = 0x80 gives (0x80 >> 6) & 3 = 2,
                // which is REC. Any nonzero state overwrites a BUSY or SHOT message, and only
                // state 2 sets recordActive.
                switch ((u1 >> 6) & 3) //rec starting-stoping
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

                // Byte 12 equal to exactly 1 means focus data is available; any other value leaves
                // the focus controls as the last frame set them.
                bool focus_available = false;
                if (data[12] == 1) focus_available = true; // autofocus.available

                byte focus_type = data[13]; // autofocus.types
                byte focus_is_initialing = data[14];

                // These two counters also serve as the manual focus position: their ratio times
                // 100 is the slider value, so 250 and 1000 give 25.0. With a zero divisor the
                // double division gives a non-finite value instead of throwing, and the UI skips
                // it.
                UInt16 shots_left = BitConverter.ToUInt16(data, 15);
                UInt16 shots_left_current = BitConverter.ToUInt16(data, 17);

                // Focus point coordinates arrive in thousandths of the frame, so 500 becomes 0.5,
                // the middle of the picture.
                double focus_x = BitConverter.ToUInt16(data, 19) / 1000.0; // autofocus.focus_pont_x
                double focus_y = BitConverter.ToUInt16(data, 21) / 1000.0; // autofocus.focus_pont_y

                byte focusing = data[23]; // autofocus.focusing
                double focus_percentage = ((double)shots_left_current / (double)shots_left) * 100.0;

                Status.current_afx = focus_x;
                Status.current_afy = focus_y;
                Status.current_mf = -1;

                // Определяем тип фокуса
                switch (focus_type)
                {
                    // Focus codes 4, 5 and 6 map to MF, AFS and AFC; any other code clears the
                    // text, so no focus button is highlighted below.
                    case 4:
                        focus_type_str = "MF";
                        break;
                    case 5:
                        focus_type_str = "AFS";
                        break;
                    case 6:
                        focus_type_str = "AFC";
                        break;
                    default:
                        focus_type_str = ""; // N/A
                        break;
                }

                
                // The decoded locals are captured by the lambda; Invoke blocks the receiving
                // thread until the UI has applied them.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // выводим углы в панель
                    value_pan.Text = (Status.current_pan).ToString("F1", Status.nfi);
                    // Angles are shown with one decimal using Status.nfi, so 12.34 displays as
                    // 12.3.
                    value_tilt.Text = (Status.current_tilt).ToString("F1", Status.nfi);
                    value_dutch.Text = (Status.current_dutch).ToString("F1", Status.nfi);

                    value_pan_abs.Text = (Status.current_pan_abs).ToString("F1", Status.nfi);
                    value_tilt_abs.Text = (Status.current_tilt_abs).ToString("F1", Status.nfi);
                    value_dutch_abs.Text = (Status.current_dutch_abs).ToString("F1", Status.nfi);

                    // отображаем кнопки записи и фотографирования
                    record_start_image.Visibility = (!recordActive) ? Visibility.Visible : Visibility.Collapsed;
                    // Start and stop images are swapped so that exactly one of them is visible
                    // depending on recordActive.
                    record_stop_image.Visibility = (recordActive) ? Visibility.Visible : Visibility.Collapsed;

                    // While busy only the busy image shows; otherwise the shot image shows unless
                    // a shot is being made.
                    if (shot_busy)
                    {
                        shot_busy_image.Visibility = Visibility.Visible;
                        shot_image.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        shot_busy_image.Visibility = Visibility.Hidden;
                        shot_image.Visibility = (shot_makes) ? Visibility.Collapsed : Visibility.Visible;
                    }

                    // Обрабатываем и выводим индикатор режима фотосъемки и записи
                    if (recordStatusShow || photoStatusShow)
                    {
                        // Visibility is assigned only when it differs, avoiding a layout pass on
                        // every frame.
                        if (recordStatusBlock.Visibility != Visibility.Visible)
                        {
                            recordStatusBlock.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        if (recordStatusBlock.Visibility != Visibility.Collapsed)
                        {
                            recordStatusBlock.Visibility = Visibility.Hidden;
                        }
                    }
                    // Empty when no status bit is set, which clears the label.
                    value_recstate.Text = rec_state_message;


                    // фокусировка
                    if (focus_available)
                    {
                        // Inside this branch the MF path stops the blink timer and shows the
                        // manual slider, while the autofocus path shows the focus point and the
                        // button that starts point picking.
                        focus_type_message.Text = focus_type_str;
                        if (focus_type_str == "MF") // ---------------------------------------------Ручная фокусировка---
                        {
                            af_set_button.Visibility = Visibility.Hidden;

                            if (focusTimer != null)
                            {
                                focusTimer.Stop();
                            }
                            focus_point_rect.Visibility = Visibility.Hidden;
                            focus_block.Visibility = Visibility.Visible;

                            // The slider is not moved while the user is on it, and not when the
                            // divisor shots_left is 0, which would make focus_percentage
                            // non-finite.
                            if (Slider_locked != manual_focus_slider && shots_left != 0)
                            {
                                manual_focus_value_field.Text = "MF " + focus_percentage.ToString("F1", Status.nfi);
                                manual_focus_slider.Value = focus_percentage;
                            }
                        }
                        else // --------------------------------------------------------Авто фокусировка---
                        {
                            af_set_button.Visibility = Visibility.Visible;
                            focus_point_rect.Visibility = Visibility.Visible;
                            focus_block.Visibility = Visibility.Hidden;
                        }
                    }


                    // Эти строки нужны, чтобы задать цвет фона и текста кнопок на панели управления фокусировкой
                    afs_button.Background = afc_button.Background = mf_button.Background = Brushes.Transparent;
                    // All three focus buttons are reset first so that only the one matching
                    // focus_type_str is highlighted, and none when the text is empty.
                    afs_button.Foreground = afc_button.Foreground = mf_button.Foreground = Brushes.White;

                    switch (focus_type_str)
                    {
                        case "AFS": afs_button.Background = Brushes.Yellow; afs_button.Foreground = Brushes.Black; break;
                        case "AFC": afc_button.Background = Brushes.Yellow; afc_button.Foreground = Brushes.Black; break;
                        case "MF": mf_button.Background = Brushes.Yellow; mf_button.Foreground = Brushes.Black; break;
                    }

                    fplabel.Content = focus_type_str;

                    // Both run on every type 0 frame, even when focus is unavailable, so the
                    // marker position and blink follow telemetry regardless.
                    ShowFocusPoint(focus_x, focus_y);
                    ShowFocusing(focusing);
                }));
            }

            if(data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY2)
            {
                // Each AHRS group starts with a ready byte (1 means valid) followed by 32-bit
                // floats: Euler angles at 4, 8 and 12, gyro at 17 to 28, accelerometer at 30 to 41
                // and quaternion w, x, y, z at 43 to 58.
                bool ahrs_found = (data[2] == 1);
                bool euler_ready = (data[3] == 1);
                float euler_pitch = BitConverter.ToSingle(data, 4);
                float euler_roll = BitConverter.ToSingle(data, 8);
                float euler_yaw = BitConverter.ToSingle(data, 12);

                bool gyro_ready = (data[16] == 1);
                float gyro_x = BitConverter.ToSingle(data, 17);
                float gyro_y = BitConverter.ToSingle(data, 21);
                float gyro_z = BitConverter.ToSingle(data, 25);

                bool acc_ready = (data[29] == 1);
                float acc_x = BitConverter.ToSingle(data, 30);
                float acc_y = BitConverter.ToSingle(data, 34);
                float acc_z = BitConverter.ToSingle(data, 38);

                bool quat_ready = (data[42] == 1);
                float quat_w = BitConverter.ToSingle(data, 43);
                float quat_x = BitConverter.ToSingle(data, 47);
                float quat_y = BitConverter.ToSingle(data, 51);
                float quat_z = BitConverter.ToSingle(data, 55);



                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // Each group block is shown only when its ready flag is set, while the numbers
                    // are written in any case; floats are printed with Status.nfi at full default
                    // precision.
                    ahrs_block.Visibility = ahrs_found ? Visibility.Visible : Visibility.Collapsed;

                    ahrs_euler_block.Visibility = euler_ready ? Visibility.Visible : Visibility.Collapsed;
                    euler_pitch_field.Text = euler_pitch.ToString(Status.nfi);
                    euler_roll_field.Text = euler_roll.ToString(Status.nfi);
                    euler_yaw_field.Text = euler_yaw.ToString(Status.nfi);


                    ahrs_gyro_block.Visibility = gyro_ready ? Visibility.Visible : Visibility.Collapsed;
                    gyro_x_field.Text = gyro_x.ToString(Status.nfi);
                    gyro_y_field.Text = gyro_y.ToString(Status.nfi);
                    gyro_z_field.Text = gyro_z.ToString(Status.nfi);

                    ahrs_acc_block.Visibility = acc_ready ? Visibility.Visible : Visibility.Collapsed;
                    acc_x_field.Text = acc_x.ToString(Status.nfi);
                    acc_y_field.Text = acc_y.ToString(Status.nfi);
                    acc_z_field.Text = acc_z.ToString(Status.nfi);

                    ahrs_quat_block.Visibility = quat_ready ? Visibility.Visible : Visibility.Collapsed;
                    quat_w_field.Text = quat_w.ToString(Status.nfi);
                    quat_x_field.Text = quat_x.ToString(Status.nfi);
                    quat_y_field.Text = quat_y.ToString(Status.nfi);
                    quat_z_field.Text = quat_z.ToString(Status.nfi);
                }));

            }

        }

        void ShowAEPoint(byte point_region)
        {
            // The region index counts cells in rows of 12: region 27 gives row 2 and column 3.
            // Cells are ActualWidth/13 wide and ActualHeight/8 high, so the marker lands at x =
            // 3·W/13, y = 2·H/8.
            int row = (int)Math.Floor((double)point_region / 12);
            int col = point_region % 12;

            double location_xone = this.ActualWidth / 13;
            double location_yone = this.ActualHeight / 8;

            double location_xtwo = col * location_xone;
            double location_ytwo = row * location_yone;

            try
            {
                // Offsetting by half the rectangle's size centers the marker on the computed point
                // instead of placing its corner there.
                ae_point_rect.Margin = new Thickness(location_xtwo - ae_point_rect.Width / 2,
                    location_ytwo - ae_point_rect.Height / 2, 0, 0);
            }
            catch { }
        }

        public void ShowFocusPoint(double x_percentage, double y_percentage)
        {
            // Fractions 0..1 are scaled by the control's size: 0.5 and 0.25 on a 1280×720 control
            // give 640, 180, then half the marker size is subtracted to center it.
            double location_xtwo = this.ActualWidth * x_percentage;
            double location_ytwo = this.ActualHeight * y_percentage;

            try
            {
                focus_point_rect.Margin = new Thickness(location_xtwo - focus_point_rect.Width / 2,
                    location_ytwo - focus_point_rect.Height / 2, 0, 0);
            }
            catch { }
        }

        public void ShowFocusing(byte state)
        {
            // Only a change of the telemetry byte matters; only bit 0 is tested: clear stops
            // blinking and leaves the marker visible, set starts the 100 ms blink timer.
            if (focusing_prev_state != state)
            {
                focusing_prev_state = state;

                if ((state & 0x01) == 0)
                {
                    if (focusTimer != null)
                    {
                        focusTimer.Stop();
                    }
                    focus_point_rect.Visibility = Visibility.Visible;
                }
                else if ((state & 0x01) == 1)
                {
                    if (focusTimer != null)
                    {
                        focusTimer.Start();
                    }
                }
                else
                {
                    if (focusTimer != null)
                    {
                        focusTimer.Stop();
                    }
                    focus_point_rect.Visibility = Visibility.Visible;
                }
            }
        }

        private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The clicked image is recognized by its XAML Name, so renaming an element in markup
            // silently disconnects it here.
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
                case "optical_zoom_in":
                    {
                        // Zoom is a speed command to node 5, command 2: +1 while the left button
                        // is pressed, otherwise 0, the same value the keyboard sends on key
                        // release to stop zooming.
                        short st = (e.LeftButton == MouseButtonState.Pressed) ? (short)1 : (short)0;
                        NetworkHelper.SendBinaryCommand(
                                5, // узел 5=камера
                                2, // 2=зум
                                st, // value1
                                0, // value2
                                0);// value3
                    }
                    break;
                case "optical_zoom_out":
                    {
                        // Same as zoom in but with -1 for the zoom-out direction.
                        short st = (e.LeftButton == MouseButtonState.Pressed) ? (short)-1 : (short)0;
                        NetworkHelper.SendBinaryCommand(
                                  5, // узел 5=камера
                                  2, // 2=зум
                                  st, // value1
                                  0, // value2
                                  0); // не используется
                    }
                    break;
            }
        }

        public void ShowCameraSettings()
        {
            // Used from outside the control; a second call closes the window that the first call
            // opened.
            ToggleSettingsWindow();
        }

        private void ToggleSettingsWindow()
        {
            if (settingsWindow == null)
            {
                // The window is owned by the player window and kept on top; its onClosed handler
                // clears the field so the next toggle creates a fresh window.
                settingsWindow = new DJI_Skyport_SettingsWindow();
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
            // Covers the case where the user closes the window directly, so settingsWindow never
            // points at a closed window.
            settingsWindow = null;
        }


        public static String makeTime(UInt64 value)
        {
            // Converts a count of seconds to zero-padded HH:MM:SS: 3725 gives 01:02:05. Hours are
            // not wrapped, so 360000 gives 100:00:00.
            uint h = (uint)(value / 3600);
            uint m = (uint)(value % 3600 / 60);
            uint s = (uint)(value - h * 3600 - m * 60);
            string hours = (h >= 10) ? h.ToString() : "0" + h.ToString();
            string minutes = (m >= 10) ? m.ToString() : "0" + m.ToString();
            string seconds = (s >= 10) ? s.ToString() : "0" + s.ToString();
            return hours + ":" + minutes + ":" + seconds;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;
            switch (name)
            {
                case "optical_zoom_zero":
                    // Sends the zoom reset as a text command rather than the binary zoom step used
                    // by the zoom buttons.
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"zoom\",\"value\":\"0\"}");
                    break;
            }
        }

        private void Checkbox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            // Only an explicit true counts as 1; an unchecked or indeterminate box sends 0.
            int val = (cb.IsChecked == true) ? 1 : 0;
            string name = cb.Name;

            switch (name)
            {
                case "ir_temp_enabled":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"ir-color\",\"value\":\"enabled\",\"value2\":\"" + val + "\"}");
                    break;
                case "noise_reduction_checkbox":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"noise-reduction\",\"value\":\"" + val + "\"}");
                    break;
                case "ir_light_checkbox":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"ir-light\",\"value\":\"" + val + "\"}");
                    break;

            }
        }

        /// <summary>
        /// Buttons are matched by their XAML Name; most map straight to one text command, while
        /// af_set_button and ae_set_button only change the mouse mode so that the next click in
        /// onMouseDownUniversal sends a point.
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;
            switch (name)
            {
                case "actionPositionNormal":
                    NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"normal\"}");
                    break;
                case "actionPositionSelfie":
                    NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"selfie\"}");
                    break;
                case "actionPositionGimbalDown":
                    NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"gimbaldown\"}");
                    break;
                case "actionPositionRecenterPan":
                    NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"recenterpan\"}");
                    break;
                case "actionPositionPitchDown":
                    NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"pitchdown\"}");
                    break;
                case "type_wide_button":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"type\",\"value\":\"wide\"}");
                    break;
                case "type_zoom_button":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"type\",\"value\":\"zoom\"}");
                    break;
                case "type_ir_button":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"type\",\"value\":\"ir\"}");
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
                    // Здесь прописываем включение режима Point Focusing
                    // запоминаем предыдущее положение moveType
                    prevMouseMoveType = mouseMoveType;
                    // меняем тип
                    mouseMoveType = MoveType.SET_FOCUS;
                    // меняем курсор при этом типе MoveType
                    player.Cursor = Cursors.Cross;
                    // Nothing is sent yet; the focus point goes out on the next mouse down, which
                    // also restores the drag cursor.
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
                    // Здесь прописываем включение режима Point Metering
                    prevMouseMoveType = mouseMoveType;
                    // Same pattern as focus picking, but the next click is turned into an exposure
                    // grid index.
                    mouseMoveType = MoveType.SET_EXPOSURE;
                    player.Cursor = Cursors.Cross;
                    break;
                case "type_ir_full_button":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"ir-view\",\"value\":\"full\"}");
                    break;
                case "type_ir_half_button":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"ir-view\",\"value\":\"half\"}");
                    break;
                case "actionRangemeterOn":
                    NetworkHelper.SendString("!{\"cmd\":\"rangemeter\",\"param\":\"set\",\"value\":\"1\"}");
                    break;
                case "actionRangemeterOff":
                    NetworkHelper.SendString("!{\"cmd\":\"rangemeter\",\"param\":\"set\",\"value\":\"0\"}");
                    break;
            }
        }

        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while Parse or Loaded is filling controls, so only user selections are sent.
            if (UI_locked) return;

            ComboBox cmb = (ComboBox)sender;
            string val = "";

            try
            {
                // Works only when the item is a ComboBoxItem; for combos holding plain strings,
                // such as the shutter lists, the cast throws and val stays empty, which is why the
                // shutter case reads SelectedValue instead.
                val = ((ComboBoxItem)cmb.SelectedItem).Content.ToString();
            }
            catch { }

            switch (cmb.Name)
            {
                case "actionComboVideomode":
                    NetworkHelper.SendString("!{\"cmd\":\"video_mode\",\"param\":\"" + val + "\"}");
                    break;
                case "actionComboShutterPhoto":
                case "actionComboShutterVideo":
                    try
                    {
                        // Quotes in shutter text are escaped so the hand-built JSON stays valid:
                        // 2.5" goes out as 2.5\". A null selection throws and the break skips
                        // sending.
                        val = cmb.SelectedValue.ToString().Replace("\"", "\\\"");
                    }
                    catch { break; }
                    NetworkHelper.SendString("!{\"cmd\":\"shutter\",\"param\":\"" + val + "\"}");
                    break;
                case "actionComboISO":
                    NetworkHelper.SendString("!{\"cmd\":\"iso\",\"param\":\"" + val + "\"}");
                    break;
                case "actionComboEV":
                    NetworkHelper.SendString("!{\"cmd\":\"ev\",\"param\":\"" + val + "\"}");
                    break;
                case "actionComboZoom":
                    double zoom = 0;
                    try
                    {
                        // The "x" suffix is removed before parsing with the current culture, so
                        // "3x" is sent as 3; unparseable text sends 0.
                        zoom = System.Convert.ToDouble(val.Replace("x", ""));
                    }
                    catch { }
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"zoom\",\"value\":\"" + zoom + "\"}");
                    break;
                case "actionComboIrZoom":
                    // Sends the IR zoom text without its suffix, so "2x" goes out as "2".
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"ir-zoom\",\"value\":\"" + val.Replace("x", "") + "\"}");
                    break;
                case "actionComboIrColor":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"ir-color\",\"value\":\"" + val + "\"}");
                    break;
                case "night_view_option":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"nightview\",\"value\":\"" + val + "\"}");
                    break;
            }
        }

        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Values set from telemetry while locked are not echoed back.
            if (UI_locked) return;

            Slider sld = (Slider)sender;
            double value = sld.Value;
            string name = sld.Name;

            switch (name)
            {
                case "manual_focus_slider":

                    // Only a slider under the pointer sends, so values written by ParseBinary are
                    // not echoed even outside UI_locked.
                    if (Slider_locked != manual_focus_slider) return;
                    manual_focus_value_field.Text = "MF " + value.ToString("F1", Status.nfi);


                    // Formatted with nfi so the decimal separator is always a dot, whatever the
                    // machine locale.
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"manual\",\"value\":\"" + value.ToString(nfi) + "\"}");
                    break;
                case "ir_min_temp_slider":
                    if (Slider_locked != ir_min_temp_slider) return;
                    // Temperatures are truncated to whole numbers: a slider value of 37.8 sends
                    // 37.
                    int min_value = (int)value;

                    ir_min_temp_val.Text = min_value.ToString();

                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"ir-color\",\"value\":\"min\",\"value2\":\"" + min_value + "\"}");
                    break;

                case "ir_max_temp_slider":
                    if (Slider_locked != ir_max_temp_slider) return;

                    int max_value = (int)value;

                    ir_max_temp_val.Text = max_value.ToString();

                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"ir-color\",\"value\":\"max\",\"value2\":\"" + max_value + "\"}");
                    break;
            }
        }

        private void ActionSlider_MouseEnter(object sender, MouseEventArgs e)
        {
            // The sender is assumed to be a FormattedSlider; the cast throws for any other element
            // wired to this handler.
            Slider_locked = (FormattedSlider)sender;
        }

        private void ActionSlider_MouseLeave(object sender, MouseEventArgs e)
        {
            Slider_locked = null;
        }

        private void Rectimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Toggles rec_circle every 500 ms while recording, a one-second blink cycle, and hides
            // it otherwise.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (recordActive)
                {
                    if (rec_circle.Visibility == Visibility.Visible)
                    {
                        rec_circle.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        rec_circle.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    if (rec_circle.Visibility != Visibility.Collapsed)
                    {
                        rec_circle.Visibility = Visibility.Hidden;
                    }
                }
            }));
        }

        private void ShowMainGrid(bool state)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Marshalled through the dispatcher so it can be called from any thread.
                maingrid.Visibility = (state) ? Visibility.Visible : Visibility.Collapsed;
            }));
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any visibility change, shown or hidden, closes the settings window.
            if (settingsWindow != null)
            {
                settingsWindow.Close();
                settingsWindow = null;
            }
        }

        public void Close()
        {
            // Each timer is stopped and unhooked before disposal, and nulled so a second Close
            // does nothing for it.
            if (rectimer != null)
            {
                rectimer.Stop();
                rectimer.Elapsed -= Rectimer_Elapsed;
                rectimer.Dispose();
                rectimer = null;
            }

            if (joystickTimer != null)
            {
                joystickTimer.Stop();
                joystickTimer.Elapsed -= JoystickTimer_Elapsed;
                joystickTimer.Dispose();
                joystickTimer = null;
            }

            // DispatcherTimer has no Dispose, so stopping and removing the handler is all that
            // releases it.
            if (focusTimer != null)
            {
                focusTimer.Stop();
                focusTimer.Tick -= FocusTimer_Tick;
                focusTimer = null;
            }

            // Removing the static event handler lets the control be collected and stops triggers
            // reaching it after close.
            Joystick.onTriggerChanged -= Joystick_onTriggerChanged;
        }

        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
            if (sidePanel != null)
            {
                // The side panel opens when the pointer is within sidePanel.size of the overlay's
                // right edge and closes elsewhere.
                if (X > Status.overlay.Width - sidePanel.size)
                {
                    sidePanel.Show();
                }
                else
                {
                    sidePanel.Hide();
                }
            }

            // Over the right control block the drag origin is cleared, so dragging into the
            // controls stops driving the gimbal until a new press elsewhere.
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                startX = 0;
                startY = 0;

                return;
            }

            if (button != 0)
            {
                if (startX != 0 && startY != 0)
                {
                    // The drag offset is halved and divided by 600, then clamped to ±0.5 and
                    // scaled by 65535: 300 px right gives 0.25 and 16383 after truncation, and 600
                    // px or more gives 32767. Y is negated, so dragging upward yields a positive
                    // value2.
                    double posX = (X - startX) * 0.5 / 600.0;
                    double posY = (Y - startY) * 0.5 / 600.0;
                    if (posX > 0.5) posX = 0.5;
                    if (posX < -0.5) posX = -0.5;

                    if (posY > 0.5) posY = 0.5;
                    if (posY < -0.5) posY = -0.5;

                    short value1 = (short)(posX * 65535);
                    short value2 = (short)(-posY * 65535);
                    // A speed command is sent only when a value changes, so holding still during a
                    // drag sends nothing new.
                    if (prev_value1 != value1 || prev_value2 != value2)
                    {
                        prev_value1 = value1;
                        prev_value2 = value2;

                        NetworkHelper.SendBinaryCommand(
                          5, // узел 5=камера
                          0, // 0=скорость по осям
                          value1, // ось X
                          value2, // ось Y
                          0); // not used
                    }
                }
            }
        }

        public void onMouseDownUniversal(int X, int Y, uint button)
        {
            // Any click in the video area first closes an open settings window.
            if (settingsWindow != null)
            {
                ToggleSettingsWindow();
            }

            switch (mouseMoveType)
            {
                case MoveType.SET_FOCUS:
                    // The mode is reset before sending, so each focus pick uses exactly one click.
                    mouseMoveType = MoveType.RELATIVE; // возвращаем перемещение Relative
                    player.Cursor = Cursors.SizeAll;

                    // The click is sent as fractions of the control size with six decimals and a
                    // dot: X = 640 on a 1280-wide control gives 0.500000.
                    double posF0 = (double)X / this.ActualWidth;
                    double posF1 = (double)Y / this.ActualHeight;

                    string o_valx = posF0.ToString("F6", nfi);

                    string o_valy = posF1.ToString("F6", nfi);

                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"point\",\"value\":\"" + o_valx + "\",\"value2\":\"" + o_valy + "\"}");

                    break;
                case MoveType.SET_EXPOSURE:
                    // запоминаем предыдущее положение MoveType
                    prevMouseMoveType = MoveType.RELATIVE;
                    // меняем тип
                    mouseMoveType = MoveType.RELATIVE;
                    // меняем курсор при этом типе MoveType
                    player.Cursor = Cursors.SizeAll;
                    // Maps the click onto a 12-column grid index: scaled X and Y are rounded half
                    // to even, so a click at the exact center gives 5.5 → 6 and 3.5 → 4, and the
                    // index is 6 + 4·12 = 54.
                    double gposX = Math.Round((double)(X) / this.ActualWidth * 11);
                    double gposY = Math.Round((double)(Y) / this.ActualHeight * 7);
                    int point = (int)(gposX + gposY * 12);

                    NetworkHelper.SendString("!{\"cmd\":\"exposure\",\"param\":\"point\",\"value\":\"" + point + "\"}");
                    break;
                case MoveType.RELATIVE:
                case MoveType.POINTTOCENTER:
                default:

                    // Presses over the right control block never start a drag.
                    if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
                    {
                        startX = 0;
                        startY = 0;

                        return;
                    }

                    // Each coordinate is only set when zero, so the first press of a drag fixes
                    // the origin and later presses do not move it.
                    if (startX == 0)
                    {
                        startX = X;
                    }

                    if (startY == 0)
                    {
                        startY = Y;
                    }
                    break;
            }
        }

        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            // Clearing the origin ends the drag, and the zero speed command stops any motion the
            // drag started.
            startX = 0;
            startY = 0;

            NetworkHelper.SendBinaryCommand(
              5, // узел 5=камера
              0, // 0=скорость по осям
              0, // ось X
              0, // ось Y
              0);
        }

        public void onMouseWheelUniversal(int Rotation)
        {
            // Wheel rotation goes in value3: each full notch of 120 gives 200, so -240 gives -400,
            // and deltas smaller than one notch give 0 through integer division.
            NetworkHelper.SendBinaryCommand(
              5, // узел 5=камера
              0, // 0=скорость по осям
              0, // ось X
              0, // ось Y
              (short)((Rotation / 120) * 200));
        }

        // обрабатывает кнопки клавиатуры
        public void ParseKey(CustomKey key, KeyEventArgs args)
        {
            // Movement keys set one axis to ±0.1 of full scale on press and 0 on release, then
            // send both axes, so 0.1·65535 = 6553.5 goes out as 6553. Auto-repeat events are
            // ignored, so each press sends once.
            short value, value1, value2;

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
                            // Releasing either horizontal key zeroes pan, even if the opposite key
                            // is still held.
                            pan_speed_keyboard = 0;
                        }

                        value1 = (short)(pan_speed_keyboard * 65535);
                        value2 = (short)(tilt_speed_keyboard * 65535);
                        
                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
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

                        value1 = (short)(pan_speed_keyboard * 65535);
                        value2 = (short)(tilt_speed_keyboard * 65535);
                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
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

                        value1 = (short)(pan_speed_keyboard * 65535);
                        value2 = (short)(tilt_speed_keyboard * 65535);

                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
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

                        value1 = (short)(pan_speed_keyboard * 65535);
                        value2 = (short)(tilt_speed_keyboard * 65535);
                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                    break;
                case CustomKey.REC_SHOT:
                    if (!args.IsRepeat)
                    {
                        // Acts on key release; in photo mode it shoots, in video mode it toggles
                        // recording based on recordActive, and in any other mode it does nothing.
                        if (!args.IsDown)
                        {
                            switch (camera_mode)
                            {
                                case "photo":
                                    Status.overlay.ShowQuickMessage("Shot");
                                    NetworkHelper.SendString("!{\"cmd\":\"shot\"}");
                                    break;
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
                            }
                        }
                    }
                    break;
                case CustomKey.PHOTO_VIDEO:
                    if (!args.IsRepeat)
                    {
                        // Also acts on release and flips between photo and video only when the
                        // current mode is known.
                        if (!args.IsDown)
                        {
                            switch (camera_mode)
                            {
                                case "photo":
                                    Status.overlay.ShowQuickMessage("Set video mode");
                                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}");
                                    break;
                                case "video":
                                    Status.overlay.ShowQuickMessage("Set photo mode");
                                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"photo\"}");
                                    break;
                            }
                        }
                    }
                    break;
                case CustomKey.ZOOM_IN:
                    if (!args.IsRepeat)
                    {
                        if (args.IsDown)
                        {
                            // Zoom keys send a +1 or -1 step on press and 0 on release, matching
                            // the on-screen zoom buttons.
                            NetworkHelper.SendBinaryCommand(5, 2, 1, 0, 0);
                        }
                        else
                        {
                            NetworkHelper.SendBinaryCommand(5, 2, 0, 0, 0);
                        }
                    }
                    break;
                case CustomKey.ZOOM_OUT:
                    if (!args.IsRepeat)
                    {
                        if (args.IsDown)
                        {
                            NetworkHelper.SendBinaryCommand(5, 2, -1, 0, 0);
                        }
                        else
                        {
                            NetworkHelper.SendBinaryCommand(5, 2, 0, 0, 0);
                        }
                    }
                    break;
            }
        }

        // обрабатывает сигналы системного джойстика
        private void JoystickTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a pool thread: polls every 50 ms while a joystick is found and every second
            // while searching, and skips a tick while Joystick.Busy is set.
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

        // Сводит данные джойстика к правильным значениям
        public void ParseJoystick()
        {
            // считываем значения с каналов геймпада
            double posX = Joystick.Channels[(int)Joystick.Actions.MOVE_PAN].value;
            // Channel values are scaled by 32767 and truncated, so a value of 0.5 sends 16383;
            // roll goes in value3, the same slot the mouse wheel uses.
            double posY = Joystick.Channels[(int)Joystick.Actions.MOVE_TILT].value;
            double posZ = Joystick.Channels[(int)Joystick.Actions.MOVE_ROLL].value;

            short value1 = (short)(posX * 32767);
            short value2 = (short)(posY * 32767);
            short value3 = (short)(posZ * 32767);
            // Sends only when at least one axis changed, so a resting stick produces no traffic at
            // the 50 ms poll rate.
            if (joystick_prev_value1 != value1 || joystick_prev_value2 != value2 || joystick_prev_value3 != value3)
            {
                joystick_prev_value1 = value1;
                joystick_prev_value2 = value2;
                joystick_prev_value3 = value3;

                NetworkHelper.SendBinaryCommand(
                          5 /*node_list::e_node_platform*/,
                          0 /*e_axes_speed*/,
                          value1, /*value1 */
                          value2,/*value2*/
                          value3);/*value3*/
            }
        }

        // выполняет действие при нажатии заданной кнопки джойстика
        private void Joystick_onTriggerChanged(int id, bool state)
        {
            // Trigger actions fire only on press (state true); release events are ignored.
            switch (id)
            {
                case (int)Joystick.Triggers.CAMERA_MODE_TOGGLE:
                    if (state)
                    {
                        switch (camera_mode)
                        {
                            case "photo":
                                Status.overlay.ShowQuickMessage("Set video mode");
                                NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}");
                                break;
                            case "video":
                                Status.overlay.ShowQuickMessage("Set photo mode");
                                NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"photo\"}");
                                break;
                        }
                    }
                    break;

                case (int)Joystick.Triggers.REC_SHOT:
                    if (state)
                    {
                        switch (camera_mode)
                        {
                            case "photo":
                                Status.overlay.ShowQuickMessage("Shot");
                                NetworkHelper.SendString("!{\"cmd\":\"shot\"}");
                                break;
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
                        }
                    }
                    break;

                case (int)Joystick.Triggers.FOCUS_MODE:
                    if (state)
                    {
                        // AFC switches to AFS and AFS to AFC; focus_type_str changes only when
                        // telemetry reports the new mode, so only one of the two checks can match,
                        // and MF or unknown modes do nothing.
                        if (focus_type_str == "AFC")
                        {
                            Status.overlay.ShowQuickMessage("Set AFS focus");
                            NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afs\"}");
                        }
                        if (focus_type_str == "AFS")
                        {
                            Status.overlay.ShowQuickMessage("Set AFC focus");
                            NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afc\"}");
                        }
                    }
                    break;

                case (int)Joystick.Triggers.OPTICAL_ZOOM_IN:
                case (int)Joystick.Triggers.OPTICAL_ZOOM_OUT:
                    // Zoom triggers are accepted here and deliberately produce no command.
                    break;

                case (int)Joystick.Triggers.CENTER_POSITION:
                    if (state)
                    {
                        // Uses current_pan from the last type 0 frame: 12.0 requests the selfie
                        // position, while -45.0 requests the normal position.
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
                    
            }

        }
    }
}
