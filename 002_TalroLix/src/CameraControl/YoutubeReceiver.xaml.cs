/*
 * Shows YouTube receiver telemetry over the player and turns the operator's mouse and keyboard
 * input into camera pan, tilt, zoom and record commands. Text telemetry arrives through Parse as
 * comma-separated key=value pairs and is passed on to the settings window while it is open. Binary
 * telemetry arrives through ParseBinary and drives the recording panel. A 500 ms timer blinks the
 * record indicator. Mouse drags and movement keys both send command 5 with sub-code 0 carrying pan
 * and tilt speeds scaled to the short range, and a zero command stops movement.
 */
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using SharpDX;
using Application = System.Windows.Application;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using UserControl = System.Windows.Controls.UserControl;
using Cursors = System.Windows.Input.Cursors;
using Timer = System.Timers.Timer;

namespace TalroLix.CameraControl
{
    /// <summary>
    ///     Логика взаимодействия для YoutubeReceiver.xaml
    /// </summary>
    public partial class YoutubeReceiver : UserControl, CameraControlInterface
    {
        /// <summary>
        /// Compared against data[1] in ParseBinary, so BINARY_TELEMETRY1 matches a type byte of 0.
        /// </summary>
        public enum TelemetryTypes
        {
            BINARY_TELEMETRY1,
            BINARY_TELEMETRY2
        }

        private readonly NumberFormatInfo nfi = new NumberFormatInfo();
        /// <summary>
        /// Fires on a thread-pool thread, which is why Rectimer_Elapsed marshals onto the
        /// dispatcher.
        /// </summary>
        private Timer rectimer;
        public PlayerWindow player;
        public bool recordActive = false;
        private FormattedSlider Slider_locked = null;
        private YoutubeReceiver_SettingsWindow settingsWindow;
        private double startX = 0;
        private double startY = 0;
        /// <summary>
        /// Last pan and tilt speeds sent by a mouse drag, so onMouseMoveUniversal sends only when a
        /// value changes.
        /// </summary>
        private short prev_value1;
        private short prev_value2;
        /// <summary>
        /// True while telemetry is being written into the controls, so handlers fired by those
        /// programmatic changes return early; it also stays true until the control has loaded.
        /// </summary>
        private bool UI_locked = true;

        /// <summary>
        /// The timer starts at construction and runs until Close stops it.
        /// </summary>
        public YoutubeReceiver(PlayerWindow player)
        {
            this.player = player;
            InitializeComponent();
            rectimer = new Timer(500);
            rectimer.Elapsed += Rectimer_Elapsed;
            rectimer.Start();
            nfi.NumberDecimalSeparator = ".";
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UI_locked = false;
            player.Cursor = Cursors.SizeAll;
        }

        /// <summary>
        /// Stops the blink timer when the control leaves the visual tree.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Decodes the payload as ASCII from index 1, which skips the leading byte, and applies it
        /// on the UI thread.
        /// </summary>
        public void Parse(byte[] data)
        {
            // The timestamp is written before any parsing, so even a payload with no recognised
            // keys counts as fresh telemetry.
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();
            Application.Current.Dispatcher.Invoke(() =>
            {
                UI_locked = true;
                var str = Encoding.ASCII.GetString(data, 1, data.Length - 1);
                var _params = str.Split(',');
                foreach (var param in _params)
                {
                    if (param == null) continue;
                    var x = param.Split('=');
                    // Entries without an '=' are ignored.
                    if (x.Length < 2) continue;
                    var name = x[0];
                    var value = "";
                    // Splitting on '=' also splits the value, so the pieces after the first are
                    // joined back with '=': "k=a=b" gives name "k" and value "a=b".
                    for (var i = 1; i < x.Length; i++)
                    {
                        if (i > 1) value += "=";
                        value += x[i];
                    }

                    switch (name)
                    {
                        case "stream_title":
                            this.value_camera_model.Text = value.Trim();
                            break;
                    }
                }

                UI_locked = false;
                if (settingsWindow != null)
                {
                    // The whole parameter list goes to the settings window, which picks out the
                    // keys it handles.
                    settingsWindow.Parse(_params);
                }
            });
        }

        /// <summary>
        /// Only the first telemetry type is handled; any other type byte leaves the display
        /// unchanged apart from the timestamp.
        /// </summary>
        public void ParseBinary(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            if (data[1] == (int) TelemetryTypes.BINARY_TELEMETRY1)
            {
                // Only an exact byte value of 1 counts as camera active.
                var camera_active = data[2] == 1;
                // Recording state comes from the shared overlay status rather than from this
                // packet.
                recordActive = Status.overlay.onboardRecordingState.Active;
                Application.Current.Dispatcher.Invoke(() =>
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
                        // FreeSpace is divided by 1000 and shown with two decimals, so 15500 is
                        // shown as "15.50 GB".
                        value_sdfree.Text = (Status.overlay.onboardRecordingState.FreeSpace/1000.0).ToString("F2", Status.nfi) + " GB";
                        value_rectime.Text = Status.overlay.onboardRecordingState.DurationString;
                        // Returning here keeps the cleanup below for the camera-inactive case
                        // only.
                        return;
                    }

                    ControlBlockLeft.Visibility = Visibility.Collapsed;

                    record_start_image.Visibility = Visibility.Hidden;
                    record_stop_image.Visibility = Visibility.Hidden;
                    sd_message.Text = "";
                    value_sdfree.Text = "";
                    value_rectime.Text = "";
                    value_recstate.Text = "";
                });
                return;
            }
        }


        /// <summary>
        /// The clicked image's name selects the command, so each name here must match the name
        /// given in the XAML.
        /// </summary>
        private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
        {
            switch (((Image) sender).Name)
            {
                case "record_start_image":
                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}");
                    return;
                case "record_stop_image":
                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}");
                    return;
            }
        }

        public void ShowCameraSettings()
        {
            ToggleSettingsWindow();
        }

        /// <summary>
        /// Opens the window if none is open, otherwise closes it, so each call flips the state.
        /// </summary>
        private void ToggleSettingsWindow()
        {
            if (settingsWindow == null)
            {
                settingsWindow = new YoutubeReceiver_SettingsWindow();
                // Owned by the player window and topmost, so it stays above the player.
                settingsWindow.Owner = player;
                settingsWindow.Topmost = true;

                // Clears the reference when the user closes the window directly, so the next
                // toggle creates a new one.
                settingsWindow.onClosed += SettingsWindow_onClosed;
                settingsWindow.Show();
            } else
            {
                settingsWindow.Close();
                settingsWindow = null;
            }
        }

        /// <summary>
        /// Clears the reference so Parse stops forwarding and the next toggle opens a new window.
        /// </summary>
        private void SettingsWindow_onClosed()
        {
            settingsWindow = null;
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            var btnname = ((Button) sender).Name;
        }

        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UI_locked) return;
            var cb = (ComboBox) sender;
            var KV = "";
            try
            {
                KV = ((ComboBoxItem) cb.SelectedItem).Content.ToString();
            }
            catch (Exception Ex)
            {
            }

            var objname = cb.Name;
        }

        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UI_locked) return;
            var objname = ((Slider) sender).Name;
        }

        private void ActionSlider_MouseEnter(object sender, MouseEventArgs e)
        {
            Slider_locked = (FormattedSlider) sender;
        }

        private void ActionSlider_MouseLeave(object sender, MouseEventArgs e)
        {
            Slider_locked = null;
        }

        /// <summary>
        /// Runs every 500 ms; while recording, each tick flips the circle, giving a one-second
        /// blink cycle.
        /// </summary>
        private void Rectimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Read before the dispatcher call, on the timer thread.
            recordActive = Status.overlay.onboardRecordingState.Active;
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (recordActive)
                {
                    rec_circle.Visibility = rec_circle.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
                    return;
                }

                // Hides the circle once recording stops, so it cannot stay visible after the last
                // blink.
                if (rec_circle.Visibility != Visibility.Hidden) rec_circle.Visibility = Visibility.Hidden;
            });
        }

        private void ShowMainGrid(bool state)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                maingrid.Visibility = state ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Closes the settings window whenever this control's visibility changes in either
        /// direction.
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
        /// Stops and disposes the timer; the null check makes repeat calls do nothing.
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
        }


        /// <summary>
        /// The strip to the right of Status.overlay.Width - ControlBlockRight.ActualWidth belongs
        /// to the right control block and never drives the camera.
        /// </summary>
        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                // A drag that moves into the control block sends a stop command and resets the
                // remembered speeds; startX and startY of 0 mean no drag is in progress.
                if (startX != 0 && startY != 0)
                {
                    prev_value1 = 0;
                    prev_value2 = 0;
                    NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
                }
                startX = 0;
                startY = 0;
                return;
            }

            if (button != 0 && startX != 0 && startY != 0)
            {
                var dx = X - startX;
                var dy = Y - startY;
                // A 5-pixel dead zone around the start point: offsets under 5 become 0 and larger
                // ones shrink by 5, so speed rises smoothly from zero.
                var buff = 5;
                if (Math.Abs(dx) < buff) dx = 0;
                if (Math.Abs(dy) < buff) dy = 0;
                if (dx > 0) dx -= buff;
                if (dx < 0) dx += buff;
                if (dy > 0) dy -= buff;
                if (dy < 0) dy += buff;
                // After the dead zone, 200 pixels map to a step of 0.5: a 105-pixel offset becomes
                // 100, step 0.25, and speed (short)(0.25 * 65535) = 16383.
                var stepx = (dx * 0.5) / 200.0;
                var stepy = (dy * 0.5) / 200.0;

                // Clamping to ±0.5 keeps step * 65535 within the short range (0.5 * 65535
                // truncates to 32767).
                if (stepx > 0.5) stepx = 0.5;
                if (stepx < -0.5) stepx = -0.5;
                if (stepy > 0.5) stepy = 0.5;
                if (stepy < -0.5) stepy = -0.5;

                var vx = (short) (stepx * 65535);
                // Tilt is negated because screen Y grows downward, so dragging up gives a positive
                // tilt speed.
                var vy = (short)(-stepy * 65535);
                if (prev_value1 != vx || prev_value2 != vy)
                {
                    prev_value1 = vx;
                    prev_value2 = vy;
                    NetworkHelper.SendBinaryCommand(5, 0, vx, vy, 0);
                }
            }
        }

        /// <summary>
        /// Any click closes an open settings window.
        /// </summary>
        public void onMouseDownUniversal(int X, int Y, uint button)
        {
            if (settingsWindow != null) 
            {
                ToggleSettingsWindow();
            }

            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                startX = 0;
                startY = 0;
                return;
            }

            // The first press sets the drag origin; later presses keep it until a release or the
            // control block clears it.
            if (startX == 0) startX = X;
            if (startY == 0) startY = Y;
        }

        /// <summary>
        /// A release inside the control block only clears the drag origin; anywhere else it also
        /// sends a stop command.
        /// </summary>
        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                startX = 0;
                startY = 0;
                return;
            }

            startX = 0;
            startY = 0;

            NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
        }

        public void onMouseWheelUniversal(int Rotation)
        {
        }

        #region keyboard

        /// <summary>
        /// Keyboard speed 0.1 scales to (short)(0.1 * 65535) = 6553.
        /// </summary>
        const double speed_keyboard = 0.1;
        double pan_speed_keyboard = 0.0;
        double tilt_speed_keyboard = 0.0;

        /// <summary>
        /// Key repeats are ignored, so each press sends one start command and each release one stop
        /// command.
        /// </summary>
        public void ParseKey(CustomKey key, KeyEventArgs args)
        {
            switch (key)
            {
                case CustomKey.MOVE_LEFT:
                    if (args.IsRepeat) return;
                    if (args.IsDown)
                    {
                        pan_speed_keyboard = -speed_keyboard;
                    }
                    else
                    {
                        pan_speed_keyboard = 0.0;
                    }

                    // Both axes are sent each time, so holding a pan key and a tilt key together
                    // moves diagonally.
                    short pan1 = (short)(pan_speed_keyboard * 65535);
                    short tilt1 = (short)(tilt_speed_keyboard * 65535);
                    NetworkHelper.SendBinaryCommand(5, 0, pan1, tilt1, 0);
                    break;
                case CustomKey.MOVE_RIGHT:
                    if (args.IsRepeat) return;
                    if (args.IsDown)
                    {
                        pan_speed_keyboard = speed_keyboard;
                    }
                    else
                    {
                        pan_speed_keyboard = 0.0;
                    }

                    short pan2 = (short)(pan_speed_keyboard * 65535);
                    short tilt2 = (short)(tilt_speed_keyboard * 65535);
                    NetworkHelper.SendBinaryCommand(5, 0, pan2, tilt2, 0);
                    break;
                case CustomKey.MOVE_UP:
                    if (args.IsRepeat) return;
                    if (args.IsDown)
                    {
                        tilt_speed_keyboard = speed_keyboard;
                    }
                    else
                    {
                        tilt_speed_keyboard = 0.0;
                    }

                    short pan3 = (short)(pan_speed_keyboard * 65535);
                    short tilt3 = (short)(tilt_speed_keyboard * 65535);
                    NetworkHelper.SendBinaryCommand(5, 0, pan3, tilt3, 0);
                    break;
                case CustomKey.MOVE_DOWN:
                    if (args.IsRepeat) return;
                    if (args.IsDown)
                    {
                        tilt_speed_keyboard = -speed_keyboard;
                    }
                    else
                    {
                        tilt_speed_keyboard = 0.0;
                    }

                    short pan4 = (short)(pan_speed_keyboard * 65535);
                    short tilt4 = (short)(tilt_speed_keyboard * 65535);
                    NetworkHelper.SendBinaryCommand(5, 0, pan4, tilt4, 0);
                    break;
                case CustomKey.ZOOM_IN:
                    if (args.IsRepeat) return;

                    if (args.IsDown)
                    {
                        // Zoom uses sub-code 2, with +1 or -1 while the key is held and 0 on
                        // release.
                        NetworkHelper.SendBinaryCommand(5, 2, 1, 0, 0);
                    }
                    else
                    {
                        NetworkHelper.SendBinaryCommand(5, 2, 0, 0, 0);
                    }

                    break;
                case CustomKey.ZOOM_OUT:
                    if (args.IsRepeat) return;

                    if (args.IsDown)
                    {
                        NetworkHelper.SendBinaryCommand(5, 2, -1, 0, 0);
                    }
                    else
                    {
                        NetworkHelper.SendBinaryCommand(5, 2, 0, 0, 0);
                    }

                    break;
                case CustomKey.REC_SHOT:
                    break;
            }
        }

        #endregion
    }
}
