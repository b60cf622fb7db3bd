/*
 * Control panel for a remote camera. It turns text telemetry from the network into on-screen
 * status, and it turns mouse drags, keys, buttons and a polled joystick into commands sent through
 * NetworkHelper. Parse receives telemetry as comma-separated key=value pairs, applies it to
 * controls on the UI thread, and passes the same entries to the settings window while that window
 * is open. Commands go out either as JSON strings prefixed with "!" or as binary command 5:
 * sub-code 0 carries three motion values and sub-code 1 carries a zoom speed. Mouse, keyboard and
 * joystick all send the same sub-code 0 command, and the previous-value fields only hold back
 * repeats within the drag path and the joystick path. Close, which Unloaded calls, stops the
 * joystick timer and unhooks the joystick trigger event.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TalroLix.CameraControl
{
    public partial class Insta360 : UserControl, CameraControlInterface
    {
        public enum TelemetryTypes
        {
            BINARY_TELEMETRY1 = 0
        }

        /// <summary>
        /// Mouse handlers in this control act only when mouseMoveType is RELATIVE, which is also
        /// its starting value.
        /// </summary>
        public enum MoveType
        {
            NONE = 0,
            ABSOLUTE = 1,
            RELATIVE = 2,
            POINTTOCENTER = 3,
            SET_EXPOSURE = 4,
            SET_FOCUS = 5,
            SET_TRACKING_AREA = 6
        }

        MoveType mouseMoveType = MoveType.RELATIVE;
        MoveType prevMouseMoveType = MoveType.RELATIVE;
        /// <summary>
        /// Drag origin in overlay pixels, where zero means no drag is in progress. A press sets
        /// each coordinate only while it is zero. A release, or a press or move over the right-hand
        /// control block, puts both back to zero.
        /// </summary>
        private double startX, startY;
        /// <summary>
        /// Last pan and tilt pair sent by a mouse drag. A move that yields the same pair sends
        /// nothing, so movement within one step of the scale doesn't repeat the command.
        /// </summary>
        private short prev_value1 = 0;
        private short prev_value2 = 0;
        /// <summary>
        /// Last three scaled joystick values sent by ParseJoystick. Each poll compares against them
        /// so the command goes out only when a channel changes.
        /// </summary>
        private short joystick_prev_value1 = 0;
        private short joystick_prev_value2 = 0;
        private short joystick_prev_value3 = 0;

        public PlayerWindow player;
        Insta360_SettingsWindow settingsWindow;
        private PanelControl sidePanel;
        /// <summary>
        /// Created only on a load that shows the instructions. It is disposed by its own handler or
        /// by Close, whichever runs first.
        /// </summary>
        private System.Timers.Timer instructionsTimer;
        private System.Timers.Timer joystickTimer;
        /// <summary>
        /// Keyboard speeds as fractions, kept between key events so that a pan key resends the tilt
        /// already in effect and vice versa. Pan and tilt are 0 or ±0.1, zoom is 0 or ±0.01.
        /// </summary>
        private double pan_speed_keyboard = 0.0;
        private double tilt_speed_keyboard = 0.0;
        private double zoom_speed_keyboard = 0.0;
        /// <summary>
        /// Only the left Ctrl and Shift keys are tracked. While either is down, horizontal drag and
        /// the left/right keys move into the third slot of the motion command instead of the first.
        /// </summary>
        private bool ctrl_pressed = false;
        private bool shift_pressed = false;

        bool UI_locked = true;
        /// <summary>
        /// Last mode string from telemetry. The shot and photo/video keys read it and send nothing
        /// while it is still empty.
        /// </summary>
        string camera_mode = "";

        /// <summary>
        /// InitializeComponent has to run before the PanelControl is built, because
        /// ControlBlockRight is a named XAML element and is null until then.
        /// </summary>
        public Insta360(PlayerWindow player)
        {
            this.player = player;

            InitializeComponent();

            // Starts slow at 1000 ms. JoystickTimer_Elapsed switches it to 50 ms while a joystick
            // is found and back to 1000 ms when none is. Its Elapsed event runs on a thread-pool
            // thread, not the UI thread.
            joystickTimer = new System.Timers.Timer(1000);
            joystickTimer.Elapsed += JoystickTimer_Elapsed;
            joystickTimer.Start();
            // Subscribed here and removed in Close. Without Close, this handler would keep sending
            // trigger commands after the control is gone.
            Joystick.onTriggerChanged += Joystick_onTriggerChanged;
            // The panel is built on ControlBlockRight and is allowed to hide (donthide is false).
            // onMouseMoveUniversal shows or hides it according to the pointer position.
            this.sidePanel = new PanelControl(PanelControl.Type.Vertical, 130, 20, this.ControlBlockRight);
            this.sidePanel.donthide = false;
        }

        /// <summary>
        /// Hides the camera controls until telemetry reports camera_detected=1. Shows the
        /// instructions overlay only if Status.instructions_shown is still false, then sets that
        /// flag so later loads skip it; a five-second timer collapses the overlay again.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UI_locked = true;
            ShowMainGrid(false);
            UI_locked = false;

            if (!Status.instructions_shown)
            {
                instructions_block.Visibility = Visibility.Visible;
                Status.instructions_shown = true;
                this.instructionsTimer = new System.Timers.Timer(5000);
                this.instructionsTimer.Elapsed += InstructionsTimer_Elapsed;
                this.instructionsTimer.Start();
            }

            player.Focus();
        }

        /// <summary>
        /// Runs on a timer thread. It stops and disposes the timer first so it fires only once,
        /// then hops to the UI thread to collapse the block, because WPF controls can only be
        /// touched from that thread.
        /// </summary>
        private void InstructionsTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (instructionsTimer != null)
            {
                instructionsTimer.Stop();
                instructionsTimer.Dispose();
                instructionsTimer = null;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                instructions_block.Visibility = Visibility.Collapsed;
            });
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Stamps the arrival time before any UI work. The first two bytes are skipped and the rest
        /// is read as ASCII and split on commas; for example "battery=87,bps=12.5" shows "87%" and
        /// "12.5Mbit/s". Dispatcher.Invoke runs every update on the UI thread and blocks the caller
        /// until they finish.
        /// </summary>
        public void Parse(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            Application.Current.Dispatcher.Invoke(() =>
            {
               UI_locked = true;

                string ss = Encoding.ASCII.GetString(data, 2, data.Length - 2);
                string[] strings = ss.Split(',');

                foreach (string s in strings)
                {
                    // Entries without any '=' are skipped. A value that itself contains '=' comes
                    // back in extra pieces, which are rejoined with ':', so "rec_time=00=01=30"
                    // displays as "00:01:30".
                    string[] SS = s?.Split('=');
                    if (SS.Length >= 2)
                    {
                        string p = SS[0];
                        string v = SS[1];
                        if (SS.Length > 2)
                        {
                            for (int i = 2; i < SS.Length; i++)
                            {
                                v += ":" + SS[i];
                            }
                        }

                        // Unknown keys fall through with no effect here, but they still reach the
                        // settings window below.
                        switch (p)
                        {
                            // Only a parseable byte counts: 1 shows the main grid and any other
                            // byte hides it. Text that isn't a byte, such as "abc" or "300",
                            // throws and is ignored, so the grid stays as it was.
                            case "camera_detected":
                                try
                                {
                                    byte b = Convert.ToByte(v);
                                        ShowMainGrid(b == 1);
                                }
                                catch
                                {
                                }
                                break;

                            case "camera_model":
                                value_camera_model.Text = v;
                                break;
                            case "camera_mode":
                                camera_mode = v;
                                break;
                            // The resolution block is hidden only when the input resolution reads
                            // exactly "0x0". Any other text, including an empty value, shows it.
                            case "res_in":
                                value_res_in.Text = v;
                                if (v == "0x0")
                                {
                                    in_out_res_block.Visibility = Visibility.Collapsed;
                                }
                                else
                                {
                                    in_out_res_block.Visibility = Visibility.Visible;
                                }
                                break;
                            case "res_out":
                                value_res_out.Text = v;
                                break;

                            // Only "1" means recording. The start and stop icons are swapped so
                            // exactly one is visible, and clicking that icon sends the matching
                            // record command.
                            case "rec_state":

                                if (v == "1")
                                {
                                    record_start_image.Visibility = Visibility.Collapsed;
                                    record_stop_image.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    record_start_image.Visibility = Visibility.Visible;
                                    record_stop_image.Visibility = Visibility.Collapsed;
                                }
                                break;

                            case "rec_time":
                                value_rectime.Text = v;
                                break;

                            case "battery":
                                value_battery_level.Text = v + "%";
                                break;
                            case "bps":
                                value_stream_bps.Text = v + "Mbit/s";
                                break;

                            case "cam_pitch":
                                cam_tilt_value.Text = v;
                                break;
                            case "cam_roll":
                                cam_roll_value.Text = v;
                                break;
                            case "cam_yaw":
                                cam_yaw_value.Text = v;
                                break;
                            case "zoom":
                                zoomField.Text = v;
                                break;
                            // Parsed with Status.nfi and shown to one decimal, so a value of
                            // 12.345 shows as 12.3 using the current culture's separator. An
                            // unparseable value blanks the field rather than leaving the previous
                            // angle on screen.
                            case "pan":
                                try
                                {
                                    double vv = Convert.ToDouble(v, Status.nfi);
                                    value_pan.Text = vv.ToString("F1");
                                }
                                catch
                                {
                                    value_pan.Text = "";
                                }
                                break;
                            case "tilt":
                                try
                                {
                                    double vv = Convert.ToDouble(v, Status.nfi);
                                    value_tilt.Text = vv.ToString("F1");
                                }
                                catch
                                {
                                    value_tilt.Text = "";
                                }
                                break;
                            case "roll":
                                try
                                {
                                    double vv = Convert.ToDouble(v, Status.nfi);
                                    value_dutch.Text = vv.ToString("F1");
                                }
                                catch
                                {
                                    value_dutch.Text = "";
                                }
                                break;
                            // lp also gates the digital zoom images and the position block, which
                            // are visible only while lp is "1". Here and for stitching and stab,
                            // the visible button is the one that switches to the other state.
                            case "lp":
                                if (v == "1")
                                {
                                    lp_enable_button.Visibility = Visibility.Collapsed;
                                    lp_disable_button.Visibility = Visibility.Visible;

                                    zoom_mode_digital.Visibility = Visibility.Visible;
                                    position_block.Visibility = Visibility.Visible;

                                }
                                else
                                {
                                    lp_enable_button.Visibility = Visibility.Visible;
                                    lp_disable_button.Visibility = Visibility.Collapsed;

                                    zoom_mode_digital.Visibility = Visibility.Collapsed;
                                    position_block.Visibility = Visibility.Collapsed;
                                }
                                break;
                            case "stitching":
                                if (v == "1")
                                {
                                    st_enable_button.Visibility = Visibility.Collapsed;
                                    st_disable_button.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    st_enable_button.Visibility = Visibility.Visible;
                                    st_disable_button.Visibility = Visibility.Collapsed;
                                }
                                break;
                            case "stab":
                                if (v == "1")
                                {
                                    stab_enable_button.Visibility = Visibility.Collapsed;
                                    stab_disable_button.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    stab_enable_button.Visibility = Visibility.Visible;
                                    stab_disable_button.Visibility = Visibility.Collapsed;
                                }
                                break;

                        }
                    }
                }

               UI_locked = false;

               // The settings window gets the whole split list, including entries this switch
               // ignored, and is fed only while it is open.
               if(settingsWindow != null)
                {
                    settingsWindow.Parse(strings);
                }
            });
        }

        /// <summary>
        /// Binary telemetry is not decoded. It only refreshes the telemetry timestamp, just as text
        /// telemetry does.
        /// </summary>
        public void ParseBinary(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();
        }

        /// <summary>
        /// Images act as buttons and are told apart by their XAML Name, so renaming one in the
        /// markup disconnects it without any error.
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
                case "digital_zoom_in":
                    // The cast applies before the minus: 100 * 3.27 truncates to 327, so zoom in
                    // sends -327 and zoom out sends 327 on sub-code 1. If the left button isn't
                    // pressed, a zero speed is sent instead.
                    short zoom = -(short)(100 * 3.27);
                    NetworkHelper.SendBinaryCommand(5, 1, (e.LeftButton != MouseButtonState.Pressed) ? (short)0 : zoom, 0, 0);
                    break;
                case "digital_zoom_out":
                    short zoomm = (short)(100 * 3.27);
                    NetworkHelper.SendBinaryCommand(5, 1, (e.LeftButton != MouseButtonState.Pressed) ? (short)0 : zoomm, 0, 0);
                    break;

            }
        }

        /// <summary>
        /// Toggles: a second call closes the window opened by the first.
        /// </summary>
        public void ShowCameraSettings()
        {
            ToggleSettingsWindow();
        }

        /// <summary>
        /// The owner is Status.overlay, so the window stays above the overlay and closes with it.
        /// The field is cleared both here and in SettingsWindow_onClosed, so the next call after
        /// either kind of close creates a new window.
        /// </summary>
        private void ToggleSettingsWindow()
        {
            if (settingsWindow == null)
            {
                settingsWindow = new Insta360_SettingsWindow();
                settingsWindow.Owner = Status.overlay;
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
        /// Buttons are dispatched by Name, like the image buttons. Each sends a JSON view command
        /// with three value fields, and the fields it doesn't use are sent as "0". Zoom reset sends
        /// value 2, while position reset sets all three angles to 0.
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;
            switch (name)
            {

                case "pos_reset_button":
                    NetworkHelper.SendString("!{\"cmd\":\"view\",\"param\":\"angles\",\"value\":\"0\",\"value2\":\"0\",\"value3\":\"0\"}");
                    break;

                case "zoom_reset_button":
                    NetworkHelper.SendString("!{\"cmd\":\"view\",\"param\":\"zoom\",\"value\":\"2\",\"value2\":\"0\",\"value3\":\"0\"}");
                    break;
                case "lp_enable_button":
                    NetworkHelper.SendString("!{\"cmd\":\"view\",\"param\":\"lp\",\"value\":\"1\",\"value2\":\"0\",\"value3\":\"0\"}");
                    break;
                case "lp_disable_button":
                    NetworkHelper.SendString("!{\"cmd\":\"view\",\"param\":\"lp\",\"value\":\"0\",\"value2\":\"0\",\"value3\":\"0\"}");
                    break;

                case "stab_enable_button":
                    NetworkHelper.SendString("!{\"cmd\":\"view\",\"param\":\"stab\",\"value\":\"1\",\"value2\":\"0\",\"value3\":\"0\"}");
                    break;
                case "stab_disable_button":
                    NetworkHelper.SendString("!{\"cmd\":\"view\",\"param\":\"stab\",\"value\":\"0\",\"value2\":\"0\",\"value3\":\"0\"}");
                    break;

                case "st_enable_button":
                    NetworkHelper.SendString("!{\"cmd\":\"view\",\"param\":\"stitching\",\"value\":\"1\",\"value2\":\"0\",\"value3\":\"0\"}");
                    break;
                case "st_disable_button":
                    NetworkHelper.SendString("!{\"cmd\":\"view\",\"param\":\"stitching\",\"value\":\"0\",\"value2\":\"0\",\"value3\":\"0\"}");
                    break;
            }
        }

        private void Rectimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {

        }

        /// <summary>
        /// Always goes through the dispatcher. When the caller is already on the UI thread, as
        /// Parse is, Dispatcher.Invoke runs the delegate at once.
        /// </summary>
        private void ShowMainGrid(bool state)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                maingrid.Visibility = state ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Each timer is stopped, disposed and set to null, so a second call finds nothing left to
        /// do. Removing an event handler that isn't attached has no effect.
        /// </summary>
        public void Close()
        {
            if (joystickTimer != null)
            {
                joystickTimer.Stop();
                joystickTimer.Elapsed -= JoystickTimer_Elapsed;
                joystickTimer.Dispose();
                joystickTimer = null;
            }

            Joystick.onTriggerChanged -= Joystick_onTriggerChanged;
            if (instructionsTimer != null)
            {
                instructionsTimer.Stop();
                instructionsTimer.Dispose();
                instructionsTimer = null;
            }
        }

        public void ShowAutoMovementStatus(bool state, byte index, byte total, byte nearest)
        {

        }

        /// <summary>
        /// Called for each mouse move over the overlay. The side panel shows while the pointer is
        /// within sidePanel.size pixels of the overlay's right edge. Steering then needs a button
        /// held and a drag origin set: the offset from the origin is scaled so that 200 pixels
        /// reach the ±0.5 cap, then mapped onto the short range.
        /// </summary>
        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
            if (sidePanel != null) {
                if (X > Status.overlay.Width - sidePanel.size) {
                    sidePanel.Show();
                } else {
                    sidePanel.Hide();
                }
            }
            if (mouseMoveType == MoveType.RELATIVE)
            {
                // Passing over the right control block drops the origin, so coming back to the
                // video area doesn't resume the old drag until a new press.
                if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
                {
                    startX = 0;
                    startY = 0;
                    return;
                }
                // A move with no button held, or before a press has set the origin, does nothing
                // past the side-panel check.
                if (button != 0 && startX != 0 && startY != 0)
                {
                    // For a drag 100 px right and 40 px down, xx = 0.25 and yy = 0.1, so value1 =
                    // (short)(-16383.75) = -16383 and value2 = (short)6553.5 = 6553. Horizontal is
                    // negated, so dragging right sends a negative first value. The 0.5 cap keeps
                    // 0.5 * 65535 = 32767.5 inside short range after truncation.
                    double xx = (X - startX) * 0.5 / 200;
                    double yy = (Y - startY) * 0.5 / 200;
                    if (xx > 0.5)
                    {
                        xx = 0.5;
                    }
                    if (xx < -0.5)
                    {
                        xx = -0.5;
                    }
                    if (yy > 0.5)
                    {
                        yy = 0.5;
                    }
                    if (yy < -0.5)
                    {
                        yy = -0.5;
                    }
                    short value1 = (short)(-xx * 65535.0);
                    short value2 = (short)(yy * 65535.0);
                    if (prev_value1 != value1 || prev_value2 != value2)
                    {
                        prev_value1 = value1;
                        prev_value2 = value2;
                        // With Ctrl or Shift held, the horizontal value goes to the third slot and
                        // the first slot is zero; tilt stays in the second slot.
                        if (ctrl_pressed || shift_pressed)
                        {
                            NetworkHelper.SendBinaryCommand(5, 0, 0, value2, value1);
                        }
                        else
                        {
                            NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any press first closes an open settings window. A press over the right control block
        /// clears the origin. A press elsewhere records the origin only where none is set, so the
        /// first press of a drag anchors it.
        /// </summary>
        public void onMouseDownUniversal(int X, int Y, uint button)
        {
            if(settingsWindow != null)
            {
                ToggleSettingsWindow();
            }

            if (mouseMoveType == MoveType.RELATIVE)
            {
                if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
                {
                    startX = 0;
                    startY = 0;
                    return;
                }
                if (startX == 0)
                {
                    startX = X;
                }
                if (startY == 0)
                {
                    startY = Y;
                }
            }
        }

        /// <summary>
        /// Any release, even one over the control block, clears the origin, so the next drag has to
        /// be anchored by a new press.
        /// </summary>
        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            // All zeros stops the movement that the drag was driving.
            startX = 0;
            startY = 0;
            NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
        }

        public void onMouseWheelUniversal(int Rotation)
        {
        }

        /// <summary>
        /// Clicking the instructions overlay dismisses it early. The five-second timer still fires
        /// later and collapses it again, which changes nothing.
        /// </summary>
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            string bName = (sender as Border).Name;

            if (bName == "instructions_block")
            {
                instructions_block.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Ctrl and Shift are tracked first so that the switch below sees the current modifiers.
        /// Every motion case ignores auto-repeat, so each press sends one start command and each
        /// release sends one zero command.
        /// </summary>
        public void ParseKey(CustomKey key, KeyEventArgs args)
        {
            if (args.Key == Key.LeftCtrl)
            {
                if (args.IsDown)
                {
                    ctrl_pressed = true;
                }
                if (args.IsUp)
                {
                    ctrl_pressed = false;
                }
            }

            if (args.Key == Key.LeftShift)
            {
                if (args.IsDown)
                {
                    shift_pressed = true;
                }
                if (args.IsUp)
                {
                    shift_pressed = false;
                }
            }

            switch (key)
            {
                case CustomKey.MOVE_LEFT:
                    {
                        if (!args.IsRepeat)
                        {
                            if (args.IsDown)
                            {
                                pan_speed_keyboard = -0.1;
                            }
                            else
                            {
                                pan_speed_keyboard = 0.0;
                            }
                            // The other axis is resent from its stored speed. With up already
                            // held, pressing left sends pan (short)(-6553.5) = -6553 and tilt 6553
                            // together.
                            short value1 = (short)(pan_speed_keyboard * 65535.0);
                            short value2 = (short)(tilt_speed_keyboard * 65535.0);
                            if (ctrl_pressed || shift_pressed)
                            {
                                NetworkHelper.SendBinaryCommand(5, 0, 0, value2, value1);
                            }
                            else
                            {
                                NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                            }
                        }
                    }
                    break;
                case CustomKey.MOVE_RIGHT:
                    {
                        if (!args.IsRepeat)
                        {
                            if (args.IsDown)
                            {
                                pan_speed_keyboard = 0.1;
                            }
                            else
                            {
                                pan_speed_keyboard = 0.0;
                            }
                            short value1 = (short)(pan_speed_keyboard * 65535.0);
                            short value2 = (short)(tilt_speed_keyboard * 65535.0);
                            if (ctrl_pressed || shift_pressed)
                            {
                                NetworkHelper.SendBinaryCommand(5, 0, 0, value2, value1);
                            }
                            else
                            {
                                NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                            }
                        }
                    }
                    break;
                // Up and down always use the plain layout and ignore Ctrl and Shift. A pan value
                // held with Ctrl therefore moves back to the first slot when one of these keys is
                // pressed or released.
                case CustomKey.MOVE_UP:
                    {
                        if (!args.IsRepeat)
                        {
                            if (args.IsDown)
                            {
                                tilt_speed_keyboard = 0.1;
                            }
                            else
                            {
                                tilt_speed_keyboard = 0.0;
                            }
                            short value1 = (short)(pan_speed_keyboard * 65535.0);
                            short value2 = (short)(tilt_speed_keyboard * 65535.0);
                            NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                        }
                    }
                    break;
                case CustomKey.MOVE_DOWN:
                    {
                        if (!args.IsRepeat)
                        {
                            if (args.IsDown)
                            {
                                tilt_speed_keyboard = -0.1;
                            }
                            else
                            {
                                tilt_speed_keyboard = 0.0;
                            }
                            short value1 = (short)(pan_speed_keyboard * 65535.0);
                            short value2 = (short)(tilt_speed_keyboard * 65535.0);
                            NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                        }
                    }
                    break;
                case CustomKey.REC_SHOT:
                    {
                        if (!args.IsRepeat)
                        {
                            // camera_mode comes from the box's "camera_mode" entry. Until one
                            // arrives it is "", and nothing is sent.
                            switch (camera_mode)
                            {
                                case "video":
                                    break;
                                case "photo":
                                    NetworkHelper.SendString("!{\"cmd\":\"shot\"}");
                                    break;
                            }
                        }
                    }
                    break;
                // Chooses the target from the last mode reported by telemetry. If no camera_mode
                // entry has arrived yet, nothing is sent.
                case CustomKey.PHOTO_VIDEO:
                    {
                        if (!args.IsRepeat)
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
                // The scale here is 32765 rather than 65535: 0.01 * 32765 = 327.65 truncates to
                // 327, the same magnitude the digital zoom images send. As with those images,
                // negative zooms in.
                case CustomKey.ZOOM_IN:
                    {
                        if (!args.IsRepeat)
                        {
                            if (args.IsDown)
                            {
                                zoom_speed_keyboard = -0.01;
                            }
                            else
                            {
                                zoom_speed_keyboard = 0.0;
                            }
                            short value1 = (short)(zoom_speed_keyboard * 32765.0);
                            NetworkHelper.SendBinaryCommand(5, 1, value1, 0, 0);

                        }
                    }
                    break;
                case CustomKey.ZOOM_OUT:
                    {
                        if (!args.IsRepeat)
                        {
                            if (args.IsDown)
                            {
                                zoom_speed_keyboard = 0.01;
                            }
                            else
                            {
                                zoom_speed_keyboard = 0.0;
                            }
                            short value1 = (short)(zoom_speed_keyboard * 32765.0);
                            NetworkHelper.SendBinaryCommand(5, 1, value1, 0, 0);

                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Reads the joystick only while one is found, and skips a tick while Joystick.Busy is set.
        /// Setting Interval on a running System.Timers.Timer restarts its countdown.
        /// </summary>
        private void JoystickTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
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
        /// Runs on the timer thread. Each channel value is scaled by 32767, so a value of 0.5 gives
        /// 16383, and the MOVE_ROLL channel fills the third slot. The command goes out only when at
        /// least one scaled value has changed, so a stick held still sends nothing after its first
        /// changed reading.
        /// </summary>
        public void ParseJoystick()
        {
            double pan = Joystick.Channels[(int)Joystick.Actions.MOVE_PAN].value;
            double tilt = Joystick.Channels[(int)Joystick.Actions.MOVE_TILT].value;
            double zoom = Joystick.Channels[(int)Joystick.Actions.MOVE_ROLL].value;

            short value1 = (short)(pan * 32767.0);
            short value2 = (short)(tilt * 32767.0);
            short value3 = (short)(zoom * 32767.0);

            if (joystick_prev_value1 != value1 || joystick_prev_value2 != value2 || joystick_prev_value3 != value3)
            {
                joystick_prev_value1 = value1;
                joystick_prev_value2 = value2;
                joystick_prev_value3 = value3;

                NetworkHelper.SendBinaryCommand(5, 0, value1, value2, value3);
            }
        }

        /// <summary>
        /// Triggers report press as true and release as false. Centering acts only on press and
        /// sends angles 0, -90, 0 and then zoom 2. The zoom triggers send ±327 while held and 0 on
        /// release, like the digital zoom images. REC_SHOT does nothing here.
        /// </summary>
        private void Joystick_onTriggerChanged(int id, bool state)
        {

            switch (id)
            {
                case (int)Joystick.Triggers.REC_SHOT: //record
                    break;
                case (int)Joystick.Triggers.CENTER_POSITION:
                    if (state)
                    {
                        NetworkHelper.SendString("!{\"cmd\":\"view\",\"param\":\"angles\",\"value\":\"0\",\"value2\":\"-90\",\"value3\":\"0\"}");
                        NetworkHelper.SendString("!{\"cmd\":\"view\",\"param\":\"zoom\",\"value\":\"2\",\"value2\":\"0\",\"value3\":\"0\"}");
                    }
                    break;
                case (int)Joystick.Triggers.OPTICAL_ZOOM_IN: //zoom in
                    {
                        short zoom = -(short)(100 * 3.27);
                        NetworkHelper.SendBinaryCommand(5, 1, (!state) ? (short)0 : zoom, 0, 0);
                    }
                    break;
                case (int)Joystick.Triggers.OPTICAL_ZOOM_OUT: //zoom out
                    {
                        short zoom = (short)(100 * 3.27);
                        NetworkHelper.SendBinaryCommand(5, 1, (!state) ? (short)0 : zoom, 0, 0);
                    }
                    break;
            }
        }
    }
}
