/*
 * Drives a remote camera gimbal from a WPF overlay: text and binary telemetry packets arrive
 * through Parse and ParseBinary, update shared Status fields and, on the UI dispatcher, the
 * readouts, while mouse, wheel, keyboard and button input is turned into JSON strings or binary
 * speed commands sent through NetworkHelper. A half-second timer blinks the recording dot from the
 * recordActive flag that ParseBinary keeps. UI_locked is raised while telemetry writes into
 * controls, so the combo handler does not send those programmatic changes back as commands. A
 * relative mouse drag needs the order down, move, up: down records the start point, move sends
 * clamped speeds, and up clears the start and sends zero speeds. Close stops the timer and unhooks
 * the joystick event, and it runs on Unload.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Timers;
using System.Text;
using System.Windows.Media;
using System.Windows.Input;
using System.Globalization;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Логика взаимодействия для DJI_RenroTec.xaml
    /// </summary>
    public partial class DJI_RenroTec : UserControl, CameraControlInterface
    {
        /// <summary>
        /// Values match the type byte at index 1 of a binary packet; ParseBinary handles only
        /// BINARY_TELEMETRY1 and ignores other packets.
        /// </summary>
        public enum TelemetryTypes
        {
            BINARY_TELEMETRY1 = 0,
            BINARY_TELEMETRY2 = 1
        }

        /// <summary>
        /// Fires every 500 ms on a thread-pool thread, so its handler marshals to the dispatcher;
        /// toggling on each tick gives a one-second blink cycle.
        /// </summary>
        private System.Timers.Timer rectimer;
        private NumberFormatInfo nfi = new NumberFormatInfo();
        public PlayerWindow player;
        private DJI_RenroTec_SettingsWindow settingsWindow;

        /// <summary>
        /// Drag start point for relative moves. Zero doubles as "no drag in progress", so a press
        /// exactly at X or Y of 0 does not arm a drag.
        /// </summary>
        private double startX = 0;
        private double startY = 0;

        /// <summary>
        /// Last pan and tilt speeds sent by a drag; a move that produces the same pair sends
        /// nothing, which keeps repeated move events off the network.
        /// </summary>
        private short prev_value1 = 0;
        private short prev_value2 = 0;

        /// <summary>
        /// Set from the battery_charging text field and read when battery_level arrives, so within
        /// one packet the charging field must come first to affect that packet's colour; otherwise
        /// the previous packet's value is used.
        /// </summary>
        public bool battery_charging = false;
        private MoveType mouseMoveType = MoveType.RELATIVE;
        private MoveType prevMouseMoveType = MoveType.RELATIVE;

        /// <summary>
        /// Bit 1 of byte 2 of the last binary packet; it selects the flip method when auto flip is
        /// on.
        /// </summary>
        private byte upside_down = 0;

        public enum MoveType
        {
            NONE = 0,
            ABSOLUTE = 1,
            RELATIVE = 2
        }

        /// <summary>
        /// Written by ParseBinary from byte 14 and read by the blink timer, the shot icons and the
        /// rec_time handler.
        /// </summary>
        public bool recordActive;
        public bool recordStatusShow;

        private PanelControl sidePanel;
        /// <summary>
        /// While true, ActionComboSelectionChanged and ActionSlider_ValueChanged return without
        /// sending, so control changes made by telemetry are not echoed back as commands.
        /// </summary>
        private bool UI_locked = true;


        public DJI_RenroTec(PlayerWindow player)
        {
            this.player = player; // Parent window

            InitializeComponent();

            rectimer = new System.Timers.Timer(500);
            rectimer.Elapsed += Rectimer_Elapsed;
            rectimer.Start();

            // Unsubscribed in Close; without that, the static event keeps this control reachable
            // and keeps calling it after unload.
            Joystick.onTriggerChanged += Joystick_onTriggerChanged;

            nfi.NumberDecimalSeparator = ".";

            // The side panel wraps ControlBlockRight; onMouseMoveUniversal shows it when the
            // pointer comes within its size of the overlay's right edge.
            sidePanel = new PanelControl(PanelControl.Type.Vertical, 130, 20, ControlBlockRight);
            sidePanel.donthide = false;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UI_locked = true;
            UI_locked = false;
            player.Cursor = Cursors.Arrow;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Text telemetry is ASCII key=value items separated by commas, such as
        /// "battery_level=42,battery_charging=0". Unknown keys and items without '=' are skipped,
        /// and any text after a second '=' is dropped. The whole pass runs synchronously on the
        /// dispatcher with UI_locked raised.
        /// </summary>
        public void Parse(byte[] data)
        {
            // TEXT TELEMETRY
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();
            Application.Current.Dispatcher.Invoke(() =>
            {
                UI_locked = true;
                string[] packets = Encoding.ASCII.GetString(data).Split(',');
                foreach (string p in packets)
                {
                    string[] d = p?.Split('=');
                    if (d.Length >= 2)
                    {
                        string param = d[0];
                        string value = d[1];

                        switch (param)
                        {
                            case ("camera_model"):
                                value_camera_model.Text = value;
                                break;
                            case ("battery_level"):
                                {
                                    ushort blevel = 0;
                                    try
                                    {
                                        // A value that is not a number leaves blevel at 0, so when
                                        // not charging the level shows red while the text still
                                        // shows the raw value.
                                        blevel = Convert.ToUInt16(value);
                                    }
                                    catch { }

                                    // Colour rule: charging gives light green at any level;
                                    // otherwise 15 or less gives red, so "15" is red and "16" is
                                    // white. Each brush is checked before it is assigned, so
                                    // repeated packets do not reset a brush that is already set.
                                    if (battery_charging == true)
                                    {
                                        if (value_batterylevel.Foreground != Brushes.LightGreen)
                                        {
                                            value_batterylevel.Foreground = Brushes.LightGreen;
                                        }
                                    }
                                    else
                                    {
                                        if (blevel <= 15)
                                        {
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
                                    }
                                    value_batterylevel.Text = value + "%";
                                }
                                break;
                            case ("rec_time"):
                                {
                                    value_rectime.Text = value;
                                    value_rectime2.Text = value;

                                    // recordActive comes from the last binary packet, so the
                                    // second timer readout appears only while recording.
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
                                }
                                break;
                            case ("battery_charging"):
                                {
                                    // Any value other than exactly "1", including "true", counts
                                    // as not charging.
                                    if (value == "1")
                                    {
                                        battery_charging = true;
                                    }
                                    else
                                    {
                                        battery_charging = false;
                                    }
                                }
                                break;
                        }
                    }
                }
                UI_locked = false;
            } );
        }

        /// <summary>
        /// Binary telemetry layout: byte 1 selects the packet type, byte 2 holds flags, bytes 3–8
        /// hold three little-endian signed 16-bit angles in tenths, and bytes 12–14 hold the gimbal
        /// mode, the position bits and the record state. Flags and Status are updated on the
        /// calling thread; only control updates go through the dispatcher.
        /// </summary>
        public void ParseBinary(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();
            // BINARY TELEMETRY 1
            if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY1)
            {
                UI_locked = true;
                // Bit 1 of byte 2 is the upside-down flag and bit 0 is the gimbal-connected flag;
                // for example 0x03 sets both, and 0x01 means connected and upright.
                upside_down = (byte)((data[2] >> 1) & 0x1);
                byte gimbal_connected = (byte)(data[2] & 0x1);

                // Low byte first, and the cast to short restores the sign: bytes 0x84,0x03 give
                // 900 → 90.0, while 0x7C,0xFC give 0xFC7C → -900 → -90.0.
                short current_pan = (short)(data[3] + (data[4] << 8));
                short current_tilt = (short)(data[5] + (data[6] << 8));
                short current_dutch = (short)(data[7] + (data[8] << 8));

                // Angles arrive in tenths, so dividing by 10.0 gives one decimal place, which the
                // F1 formatting below displays.
                Status.current_pan = current_pan / 10.0;
                Status.current_tilt = current_tilt / 10.0;
                Status.current_dutch = current_dutch / 10.0;

                byte gimbal_mode = data[12];
                byte gimbal_position_normal = (byte)(data[13] & 0x1);
                byte gimbal_position_selfie = (byte)((data[13] >> 1) & 0x1);

                byte rec_state = data[14];
                string rec_state_message = "";
                // Only a state of exactly 1 counts as recording; any other value clears both flags
                // and leaves the status text empty.
                if (rec_state == 1)
                {
                    rec_state_message = "REC";
                    recordActive = true;
                    recordStatusShow = true;
                }
                else
                {
                    recordStatusShow = false;
                    recordActive = false;
                }

                // The flip is applied only when the auto-flip setting is on, and only when the
                // current method differs, so repeated packets do not reset it.
                if (Status.auto_flip_upsidedown == true)
                {
                    if (upside_down == 1)
                    {
                        // Rotate output image upside down
                        if (MediaHelper.camera.GetFlipMethod() != 2)
                        {
                            MediaHelper.camera.SetFlipMethod(2);
                        }
                    }
                    else
                    {
                        if (MediaHelper.camera.GetFlipMethod() != 0)
                        {
                            MediaHelper.camera.SetFlipMethod(0);
                        }
                    }
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // With no gimbal connected, all four control and readout blocks are hidden;
                    // the angles are still written into the hidden text.
                    if (gimbal_connected == 0)
                    {
                        ControlBlockLeft.Visibility = Visibility.Collapsed;
                        ControlBlockRight.Visibility = Visibility.Collapsed;
                        block_videoinfo.Visibility = Visibility.Collapsed;
                        gimbal_angles_block.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        ControlBlockLeft.Visibility = Visibility.Visible;
                        ControlBlockRight.Visibility = Visibility.Visible;
                        block_videoinfo.Visibility = Visibility.Visible;
                        gimbal_angles_block.Visibility = Visibility.Visible;
                    }

                    value_pan.Text = Status.current_pan.ToString("F1", Status.nfi);
                    value_tilt.Text = Status.current_tilt.ToString("F1", Status.nfi);
                    value_dutch.Text = Status.current_dutch.ToString("F1", Status.nfi);

                    // Errors from setting the index are swallowed. UI_locked is still true here,
                    // so the resulting selection change is not sent back as a gimbal mode command.
                    try
                    {
                        actionGimbalMode.SelectedIndex = gimbal_mode;
                    }
                    catch { }

                    // Each button turns yellow when its bit of byte 13 is set, bit 0 for normal
                    // and bit 1 for selfie; both can be lit at once.
                    if (gimbal_position_normal == 1)
                    {
                        actionPositionNormal.Foreground = Brushes.Yellow;
                    }
                    else
                    {
                        actionPositionNormal.Foreground = Brushes.White;
                    }
                    if (gimbal_position_selfie == 1)
                    {
                        actionPositionSelfie.Foreground = Brushes.Yellow;
                    }
                    else
                    {
                        actionPositionSelfie.Foreground = Brushes.White;
                    }

                    // Exactly one of the start and stop images is shown, so ImageButtonMouseDown
                    // sends the command that matches the current record state.
                    record_start_image.Visibility = recordActive ? Visibility.Collapsed : Visibility.Visible;
                    record_stop_image.Visibility = recordActive ? Visibility.Visible : Visibility.Collapsed;

                    value_recstate.Text = rec_state_message;

                    if (recordStatusShow == true)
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

                    // shot mode

                    if (recordActive)
                    {
                        // While recording, the busy image replaces the shot button, so no shot
                        // command can be clicked.
                        if (shot_busy_image.Visibility != Visibility.Visible)
                        {
                            shot_busy_image.Visibility = Visibility.Visible;
                        }
                        if (shot_image.Visibility != Visibility.Collapsed)
                        {
                            shot_image.Visibility = Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        if (shot_busy_image.Visibility != Visibility.Collapsed)
                        {
                            shot_busy_image.Visibility = Visibility.Collapsed;
                        }
                        if (shot_image.Visibility != Visibility.Visible)
                        {
                            shot_image.Visibility = Visibility.Visible;
                        }
                    }

                    UI_locked = false;
                });
            }
        }

      

        /// <summary>
        /// Dispatches on the clicked Image's Name. Every text command here is sent as '!' followed
        /// by a JSON object.
        /// </summary>
        private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
        {
            string name = ((Image)sender).Name;

            switch (name)
            {
                case ("record_start_image"):
                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}");
                    break;
                case ("record_stop_image"):
                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}");
                    break;
                case ("shot_image"):
                    NetworkHelper.SendString("!{\"cmd\":\"shot\"}");
                    break;
            }
        }

        public void ShowCameraSettings()
        {
            ToggleSettingsWindow();
        }

        /// <summary>
        /// A second call closes the open window. Close raises onClosed, which already clears the
        /// field, so the null assignment below repeats that.
        /// </summary>
        private void ToggleSettingsWindow()
        {
            if (settingsWindow == null)
            {
                // Show
                settingsWindow = new DJI_RenroTec_SettingsWindow();
                settingsWindow.Owner = player;
                settingsWindow.Topmost = true;
                settingsWindow.onClosed += SettingsWindow_onClosed;
                settingsWindow.Show();
            }
            else
            {
                // Hide
                settingsWindow.Close();
                settingsWindow = null;
            }
        }

        /// <summary>
        /// Clears the reference when the user closes the window directly, so the next toggle opens
        /// a fresh window instead of trying to close one that is already closed.
        /// </summary>
        private void SettingsWindow_onClosed()
        {
            settingsWindow = null;
        }

        #region Helper methods
        /// <summary>
        /// Formats a count of seconds as hh:mm:ss with two-digit zero padding. For 3725: hours 1,
        /// minutes 125/60 = 2, seconds 3725-3600-120 = 5, giving "01:02:05". Hours above 99 print
        /// all their digits.
        /// </summary>
        public static string makeTime(ulong value)
        {
            uint hours = (uint) ( value / 3600 );
            uint minutes = (uint) ( ( value % 3600 ) / 60 );
            uint seconds = (uint) ( value - ( hours * 3600 ) - ( minutes * 60 ) );

            string hs = ( hours >= 10 ? (hours.ToString() ?? "") : ( "0" + hours.ToString() ) );
            string ms = ( minutes >= 10 ? (minutes.ToString() ?? "") : ( "0" + minutes.ToString() ) );
            string ss = ( seconds >= 10 ? (seconds.ToString() ?? "") : ( "0" + seconds.ToString() ) );

            return hs + ":" + ms + ":" + ss;
        }
        #endregion

        #region Button handlers
        /// <summary>
        /// Sends the position request only; the yellow highlight changes once telemetry reports the
        /// new bit.
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;

            switch (name)
            {
                case ("actionPositionNormal"):
                    NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"normal\"}");
                    break;
                case ("actionPositionSelfie"):
                    NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"selfie\"}");
                    break;
            }
        }

        /// <summary>
        /// Sends the selected index rather than the item text as the mode value. ParseBinary also
        /// writes the mode byte into SelectedIndex, so item order in the combo box is tied to the
        /// mode numbering in both directions.
        /// </summary>
        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UI_locked == true) return;
            ComboBox item = (ComboBox)sender;

            string selection = "";

            try
            {
                selection = ((ComboBoxItem)item.SelectedItem).Content.ToString();
            }
            catch { }
            

            string name = item.Name;

            switch (name)
            {
                case ("actionGimbalMode"):
                    NetworkHelper.SendString("!{\"cmd\":\"gimbal\",\"param\":\"mode\",\"value\":\"" + item.SelectedIndex.ToString() + "\"}");
                    break;
            }
        }

        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UI_locked == true) return;
            Slider item = (Slider)sender;
            string name = item.Name;
            switch (name)
            {

            }
        }

        /// <summary>
        /// The dot blinks only while recording; when recording stops, it is forced hidden rather
        /// than left in its last blink state.
        /// </summary>
        private void Rectimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (recordActive)
                {
                    rec_circle.Visibility = (rec_circle.Visibility == Visibility.Visible) ? Visibility.Hidden : Visibility.Visible;
                }
                else
                {
                    if (rec_circle.Visibility != Visibility.Hidden)
                    {
                        rec_circle.Visibility = Visibility.Hidden;
                    }
                }
            } );
        }
        /// <summary>
        /// Going through Dispatcher.Invoke lets this be called from any thread.
        /// </summary>
        private void ShowMainGrid(bool state)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                maingrid.Visibility = (state == true) ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        #endregion

        /// <summary>
        /// Any change of this control's visibility, to shown or to hidden, closes an open settings
        /// window.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (settingsWindow != null)
            {
                settingsWindow.Close();
                settingsWindow = null;
            }
        }

        // CameraControlInterface
        public void Close()
        {
            // The null check and null assignment let Close run more than once, for example on
            // Unload and again from a caller, without disposing the timer twice.
            if (rectimer != null)
            {
                rectimer.Stop();
                rectimer.Dispose();
                rectimer = null;
            }

            Joystick.onTriggerChanged -= Joystick_onTriggerChanged;
        }

        /// <summary>
        /// The side panel is shown only while X is within sidePanel.size of the overlay's right
        /// edge.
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
                    break;

                case MoveType.RELATIVE:

                    // Skip panel
                    if (X > (Status.overlay.Width - ControlBlockRight.ActualWidth))
                    {
                        // A pointer over the right control block cancels any drag, so dragging
                        // into the panel stops sending moves.
                        startX = 0;
                        startY = 0;
                        break;
                    }


                    // Sends only while a button is held and a start point exists.
                    if ( (button != 0) &&
                         (startX != 0) && (startY != 0) )
                    {
                        // The offset from the start point is scaled so that 200 px equals 0.5,
                        // then clamped to ±0.5; a move of 100 px to the right gives 0.25.
                        double dx = ( (double)X - startX ) * 0.5 / 200.0;
                        double dy = ( (double)Y - startY ) * 0.5 / 200.0;

                        if (dx > 0.5) dx = 0.5;
                        if (dx < -0.5) dx = -0.5;
                        if (dy > 0.5) dy = 0.5;
                        if (dy < -0.5) dy = -0.5;

                        // Scaled to the short range with truncation: 0.25 → 16383, 0.5 → 32767,
                        // -0.5 → -32767. Y is negated, so dragging upward gives a positive tilt
                        // value.
                        short value1 = (short)( dx * 65535.0 );
                        short value2 = (short)( (-dy) * 65535.0 );

                        if ( (prev_value1 != value1) || (prev_value2 != value2) )
                        {
                            prev_value1 = value1;
                            prev_value2 = value2;
                            NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Any press first closes an open settings window. In relative mode the start point is
        /// stored only once, so further presses during a drag do not move it.
        /// </summary>
        public void onMouseDownUniversal(int X, int Y, uint button)
        {
            if (settingsWindow != null)
            {
                ToggleSettingsWindow();
            }

            switch (mouseMoveType)
            {
                case MoveType.NONE:
                    break;

                case MoveType.RELATIVE:
                    // Skip panel
                    if (X > (Status.overlay.Width - ControlBlockRight.ActualWidth))
                    {
                        startX = 0;
                        startY = 0;
                        break;
                    }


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

        /// <summary>
        /// Release ends the drag and sends zero pan, tilt and zoom, so the gimbal stops even if the
        /// last move sent a non-zero speed.
        /// </summary>
        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            switch (mouseMoveType)
            {
                case MoveType.NONE:
                    break;

                case MoveType.RELATIVE:
                    startX = 0;
                    startY = 0;

                    NetworkHelper.SendBinaryCommand(5, 0, (short)0, (short)0, (short)0);
                    break;
            }
        }

        public void onMouseWheelUniversal(int Rotation)
        {
            // One wheel notch (120) maps to full zoom speed 32767. Larger rotations are held at
            // full speed.
            short zoomSpeed = (short)Math.Max(-32767.0, Math.Min(32767.0, (double)Rotation / 120.0 * 32767.0));

            NetworkHelper.SendBinaryCommand(5, 0, 0, 0, zoomSpeed);
        }

        /// <summary>
        /// Keyboard speeds are kept per axis across key events, so pressing one direction while
        /// another is held sends both.
        /// </summary>
        private double pan_speed_keyboard = 0;
        private double tilt_speed_keyboard = 0;

        /// <summary>
        /// Only the down and up edges of a key send commands; repeats are ignored. ±0.1 scales to
        /// ±6553 (6553.5 truncated). Releasing a key zeroes only its own axis, so releasing left
        /// while up is held sends 0, 6553. Keys with empty cases are accepted without action, and
        /// all other keys return.
        /// </summary>
        public void ParseKey(CustomKey key, KeyEventArgs args)
        {
            switch (key)
            {
                case (CustomKey.MOVE_LEFT):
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
                        short value1 = (short)( pan_speed_keyboard * 65535.0 );
                        short value2 = (short)( tilt_speed_keyboard * 65535.0 );

                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                    break;
                case (CustomKey.MOVE_RIGHT):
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
                        short value1 = (short)(pan_speed_keyboard * 65535.0);
                        short value2 = (short)(tilt_speed_keyboard * 65535.0);

                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                    break;
                case (CustomKey.MOVE_UP):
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

                        short value1 = (short)(pan_speed_keyboard * 65535.0);
                        short value2 = (short)(tilt_speed_keyboard * 65535.0);

                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                    break;
                case (CustomKey.MOVE_DOWN):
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

                        short value1 = (short)(pan_speed_keyboard * 65535.0);
                        short value2 = (short)(tilt_speed_keyboard * 65535.0);

                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                    break;
                case (CustomKey.REC_SHOT):
                    break;
                case (CustomKey.PHOTO_VIDEO):
                    break;
                case (CustomKey.ZOOM_IN):
                    break;
                case (CustomKey.ZOOM_OUT):
                    break;
                default:
                    return;
            }
        }

        // Joystick
        private void Joystick_onTriggerChanged(int id, bool state)
        {
            switch (id)
            {
                case (int)Joystick.Triggers.CAMERA_MODE_TOGGLE:
                    break;

                case (int)Joystick.Triggers.REC_SHOT:
                    break;
            }
        }
    }
}
