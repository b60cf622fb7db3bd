using System;
using System.Windows;
using System.Windows.Controls;
using System.Text;
using System.Timers;
using System.Windows.Input;
using Key = System.Windows.Input.Key;
using MessageBox = System.Windows.MessageBox;

namespace TalroLix.CameraControl
{
    public partial class RTSP_camera : UserControl, CameraControlInterface
    {
        /// <summary>
        /// The enum is not read by any method of this class.
        /// </summary>
        public enum TelemetryTypes { BINARY_TELEMETRY1, BINARY_TELEMETRY2 };

        /// <summary>
        /// A System.Timers.Timer fires on a pool thread, so its handler has to marshal onto the
        /// dispatcher before touching controls.
        /// </summary>
        private System.Timers.Timer rectimer;
        public PlayerWindow player;
        private RTSP_camera_SettingsWindow settingsWindow = null;
        private System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();
        public bool recordActive;

        private FormattedSlider Slider_locked = null;
        private bool UI_locked = true;

        /// <summary>
        /// The recording timer starts here rather than on Loaded, and Close stops it; the control
        /// stays usable only until it is unloaded.
        /// </summary>
        public RTSP_camera(PlayerWindow player)
        {
            this.player = player;
            this.InitializeComponent();

            // Ticking every 500 ms toggles the record dot, so it blinks once a second while
            // recording.
            rectimer = new System.Timers.Timer(500); // 2Hz
            rectimer.Elapsed += new ElapsedEventHandler(Rectimer_Elapsed);
            rectimer.Start();

            nfi.NumberDecimalSeparator = ".";
        }

        /// <summary>
        /// Handlers that check UI_locked ignore events until the control has loaded and after each
        /// Parse, so filling controls from telemetry does not echo commands back.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UI_locked = false;
            player.Cursor = System.Windows.Input.Cursors.SizeAll;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Text telemetry: byte 0 is a marker and is skipped, the rest is ASCII "key=value" pairs
        /// separated by commas.
        /// </summary>
        public void Parse(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();
            System.Windows.Application.Current.Dispatcher.Invoke(delegate
            {
                // Held while controls are filled so change handlers that check the flag do nothing
                // during the update.
                UI_locked = true;

                string[] sss1 = Encoding.ASCII.GetString(data, 1, data.Length - 1).Split(',');

                foreach (string sss in sss1)
                {
                    var kv = sss?.Split('=');
                    // Only the text before the second '=' is kept here, so a URL with '=' in it is
                    // cut short; the settings window rejoins the pieces itself.
                    if (kv.Length >= 2)
                    {
                        var key = kv[0];
                        var value = kv[1];
                        switch (key)
                        {
                            case "rtsp_url":
                                value_camera_model.Text = value;
                                break;
                        }
                    }
                }

                UI_locked = false;

                // The same pairs go to an open settings window so it can pick up config and scan
                // results from the same packet.
                if (settingsWindow != null) { settingsWindow.Parse(sss1); }
            });
        }

        /// <summary>
        /// Binary telemetry: byte 1 must be 0, byte 2 equal to 1 means the camera is active.
        /// Recording state comes from the overlay, not from this packet.
        /// </summary>
        public void ParseBinary(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            // Packets with any other subtype are dropped before any UI change.
            if (data[1] != 0) { return; }

            bool camera_active = (data[2] == 1);
            int camera_option = data[4];

            recordActive = Status.overlay.onboardRecordingState.Active;

            System.Windows.Application.Current.Dispatcher.Invoke(delegate
            {
                if (camera_active)
                {
                    ControlBlockLeft.Visibility = Visibility.Visible;

                    if (!recordActive)
                    {
                        record_start_image.Visibility = Visibility.Visible;
                        record_stop_image.Visibility = Visibility.Hidden;
                        value_recstate.Text = "";
                    }
                    if (recordActive)
                    {
                        record_start_image.Visibility = Visibility.Hidden;
                        record_stop_image.Visibility = Visibility.Visible;
                        value_recstate.Text = "REC";
                    }

                    sd_message.Text = Status.overlay.onboardRecordingState.StorageName;
                    // FreeSpace is divided by 1000 and shown with two decimals, e.g. 15230 becomes
                    // "15.23 GB".
                    value_sdfree.Text = (Status.overlay.onboardRecordingState.FreeSpace / 1000d).ToString("F2", Status.nfi) + " GB";
                    value_rectime.Text = Status.overlay.onboardRecordingState.DurationString;
                }
                else
                {
                    ControlBlockLeft.Visibility = Visibility.Collapsed;

                    record_start_image.Visibility = Visibility.Hidden;
                    record_stop_image.Visibility = Visibility.Hidden;

                    sd_message.Text = "";
                    value_sdfree.Text = "";
                    value_rectime.Text = "";
                    value_recstate.Text = "";
                }

            });
        }

        /// <summary>
        /// Zoom images are wired to both mouse down and up; on release LeftButton is no longer
        /// Pressed, so the same call sends 0 and stops the zoom.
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
                case "optical_zoom_in":
                    NetworkHelper.SendBinaryCommand(5, 2, e.LeftButton == MouseButtonState.Pressed ? (short)1 : (short)0);
                    break;
                case "optical_zoom_out":
                    NetworkHelper.SendBinaryCommand(5, 2, e.LeftButton == MouseButtonState.Pressed ? (short)-1 : (short)0);
                    break;
            }
        }

        public void ShowCameraSettings()
        {
            ToggleSettingsWindow();
        }

        private void ToggleSettingsWindow()
        {
            if (settingsWindow == null)
            {
                settingsWindow = new RTSP_camera_SettingsWindow();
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

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;
            switch (name)
            {
            }
        }

        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UI_locked) { return; }

            ComboBox _this = (ComboBox)sender;
            string val0 = "";
            try { val0 = ((ComboBoxItem)_this.SelectedItem).Content.ToString(); } catch { }
            string name = _this.Name;

            switch (name)
            {
            }
        }

        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UI_locked) { return; }
            string name = ((Slider)sender).Name;

            switch (name)
            {
            }
        }

        private void ActionSlider_MouseEnter(object sender, MouseEventArgs e)
        {
            Slider_locked = ((FormattedSlider)sender);
        }

        private void ActionSlider_MouseLeave(object sender, MouseEventArgs e)
        {
            Slider_locked = null;
        }

        /// <summary>
        /// The blink phase comes from toggling the current visibility; when not recording the dot
        /// is forced hidden so it never stays lit.
        /// </summary>
        private void Rectimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            recordActive = Status.overlay.onboardRecordingState.Active;

            System.Windows.Application.Current.Dispatcher.Invoke(delegate
            {
                if (recordActive)
                {
                    rec_circle.Visibility = (rec_circle.Visibility == Visibility.Visible) ? Visibility.Hidden : Visibility.Visible;
                }
                else
                {
                    // Only written when it differs, which avoids a layout change every tick.
                    if(rec_circle.Visibility != Visibility.Hidden) { rec_circle.Visibility = Visibility.Hidden; }
                }
            });
        }

        private void ShowMainGrid(bool state)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(delegate
            {
                maingrid.Visibility = state ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Hiding or showing the panel always closes the settings window.
            if (settingsWindow != null) { settingsWindow.Close(); settingsWindow = null; }
        }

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

        }

        // MOUSE & KEYBOARD input control
        // ====================

        double startX = 0;
        double startY = 0;
        /// <summary>
        /// Drag-to-move: speed depends on distance from the press point, not on mouse delta since
        /// the last move. Moves over the right info panel cancel the drag.
        /// </summary>
        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                StopDragIfActive();
                startX = 0;
                startY = 0;
                return;
            }

            if (button != 0)
            {
                // Zero means "no press point", so a press exactly at X or Y 0 never starts a drag.
                if ((startX != 0) && (startY != 0))
                {
                    double dif_x = X - startX;
                    double dif_y = Y - startY;
                    const double mouse_hysteresis = 5;

                    // A 5-pixel dead zone is cut out and the rest shifted down, so speed grows
                    // from 0 with no jump at the edge: a 45 px drag becomes 40.
                    if (Math.Abs(dif_x) < mouse_hysteresis) { dif_x = 0; }
                    if (Math.Abs(dif_y) < mouse_hysteresis) { dif_y = 0; }

                    if (dif_x > 0) { dif_x -= mouse_hysteresis; }
                    if (dif_x < 0) { dif_x += mouse_hysteresis; }
                    if (dif_y > 0) { dif_y -= mouse_hysteresis; }
                    if (dif_y < 0) { dif_y += mouse_hysteresis; }

                    // 200 pixels past the dead zone gives 0.5, the limit below; e.g. 40 px gives
                    // 0.1 pan.
                    double pan = dif_x * 0.5 / 200;
                    double tilt = dif_y * 0.5 / 200;

                    if (pan > 0.5) { pan = 0.5; }
                    if (pan < -0.5) { pan = -0.5; }
                    if (tilt > 0.5) { tilt = 0.5; }
                    if (tilt < -0.5) { tilt = -0.5; }

                    // The value is scaled by 65535, so ±0.5 maps to about ±32767 and fits in a
                    // short; a larger limit would overflow the cast.
                    short value1 = (short)(pan * 65535);
                    // Tilt is negated because screen Y grows downward and up should tilt up.
                    short value2 = (short)(-tilt * 65535);

                    // Sent only when a value changes, so a still mouse with the button held does
                    // not flood the network.
                    if ((prev_value1 != value1) || (prev_value2 != value2))
                    {
                        prev_value1 = value1;
                        prev_value2 = value2;
                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                }
            }
        }

        public void onMouseDownUniversal(int X, int Y, uint button)
        {
            // Any click on the video closes the settings window.
            if (settingsWindow != null) { ToggleSettingsWindow(); }

            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                startX = 0;
                startY = 0;
                return;
            }

            // Each coordinate is set only while it is 0, so moving with the button held keeps the
            // first press point.
            if (startX == 0) { startX = X; }
            if (startY == 0) { startY = Y; }
        }

        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                StopDragIfActive();
                startX = 0;
                startY = 0;
                return;
            }

            // Releasing always sends a zero speed so the camera stops. A release over the info
            // panel sends a stop only if a drag was active.
            startX = 0; startY = 0;
            NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
        }

        short prev_value1, prev_value2;

        private void StopDragIfActive()
        {
            if ((startX != 0) && (startY != 0))
            {
                prev_value1 = 0;
                prev_value2 = 0;
                NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
            }
        }

        public void onMouseWheelUniversal(int Rotation)
        {

        }

        double pan_speed_keyboard = 0;
        double tilt_speed_keyboard = 0;

        public void ParseKey(CustomKey key, KeyEventArgs args)
        {
            switch (key)
            {
                case CustomKey.MOVE_LEFT:
                    // Key repeat is ignored; one command on press and one on release keep a steady
                    // 0.1 speed.
                    if (args.IsRepeat) { break; }
                    if (args.IsDown) { pan_speed_keyboard = -0.1; } else { pan_speed_keyboard = 0; }
                    {
                        // Both axes are sent each time, so holding a pan and a tilt key together
                        // moves diagonally, and releasing one keeps the other.
                        short value1 = (short)(pan_speed_keyboard * 65535);
                        short value2 = (short)(tilt_speed_keyboard * 65535);
                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                    break;

                case CustomKey.MOVE_RIGHT:
                    if (args.IsRepeat) { break; }
                    if (args.IsDown) { pan_speed_keyboard = 0.1; } else { pan_speed_keyboard = 0; }
                    {
                        short value1 = (short)(pan_speed_keyboard * 65535);
                        short value2 = (short)(tilt_speed_keyboard * 65535);
                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                    break;

                case CustomKey.MOVE_UP:
                    if (args.IsRepeat) { break; }
                    if (args.IsDown) { tilt_speed_keyboard = 0.1; } else { tilt_speed_keyboard = 0; }
                    {
                        short value1 = (short)(pan_speed_keyboard * 65535);
                        short value2 = (short)(tilt_speed_keyboard * 65535);
                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                    break;

                case CustomKey.MOVE_DOWN:
                    if (args.IsRepeat) { break; }
                    if (args.IsDown) { tilt_speed_keyboard = -0.1; } else { tilt_speed_keyboard = 0; }
                    {
                        short value1 = (short)(pan_speed_keyboard * 65535);
                        short value2 = (short)(tilt_speed_keyboard * 65535);
                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                    break;
                case CustomKey.ZOOM_IN:
                    if (args.IsRepeat) { break; }
                    // Zoom runs until the key is released and a 0 is sent.
                    if (args.IsDown) { NetworkHelper.SendBinaryCommand(5, 2, 1); }
                    else { NetworkHelper.SendBinaryCommand(5, 2, 0); }
                    break;
                case CustomKey.ZOOM_OUT:
                    if (args.IsRepeat) { break; }
                    if (args.IsDown) { NetworkHelper.SendBinaryCommand(5, 2, -1); }
                    else { NetworkHelper.SendBinaryCommand(5, 2, 0); }
                    break;
            }
        }

    }
}
