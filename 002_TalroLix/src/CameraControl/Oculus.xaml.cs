/*
 * A WPF control that shows camera telemetry and turns mouse drags on the viewer into pan commands.
 * Text telemetry arrives as comma-separated name=value pairs after a leading byte. It fills the
 * capture fields and is passed on to the settings window if one is open. Binary telemetry shows or
 * hides the recording block, using the shared onboard recording state. A 500 ms timer blinks the
 * record circle while recording. Mouse down stores a drag origin, each move sends axis values
 * measured from it, and mouse up clears it. UI_locked is held while telemetry writes to controls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Text;
using System.Globalization;
using System.Threading;
using SharpDX.DirectInput;
using System.Net.Sockets;

namespace TalroLix.CameraControl
{
    public partial class Oculus : UserControl, CameraControlInterface
    {
        public enum TelemetryTypes : int
        {
            BINARY_TELEMETRY1 = 0,
            BINARY_TELEMETRY2 = 1
        }

        /// <summary>
        /// Raises Elapsed on a thread-pool thread, so its handler has to go through the dispatcher
        /// to touch controls.
        /// </summary>
        private System.Timers.Timer rectimer;
        NumberFormatInfo nfi = new NumberFormatInfo();
        public PlayerWindow player;
        private Oculus_SettingsWindow settingsWindow;
        /// <summary>
        /// Starts true so selection and value handlers ignore changes until the control has loaded;
        /// Parse sets it again while it writes telemetry into controls.
        /// </summary>
        private bool UI_locked = true;
        public bool recordActive;
        FormattedSlider Slider_locked;

        /// <summary>
        /// A zero in either coordinate means no drag is in progress, so onMouseMoveUniversal sends
        /// nothing.
        /// </summary>
        double startX = 0;
        double startY = 0;
        /// <summary>
        /// Last axis values sent, so identical values are not sent again during a drag.
        /// </summary>
        short prev_value1;
        short prev_value2;

        public Oculus(PlayerWindow player)
        {
            this.player = player;
            InitializeComponent();

            this.rectimer = new System.Timers.Timer(500);
            this.rectimer.Elapsed += Rectimer_Elapsed;
            this.rectimer.Start();

            // Fixes the decimal point as '.', whatever the UI culture is.
            nfi.NumberDecimalSeparator = ".";
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.UI_locked = false;
            player.Cursor = System.Windows.Input.Cursors.SizeAll;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        public void Parse(byte[] data)
        {
            // The timestamp is updated on the calling thread before the UI work, so any received
            // telemetry marks the camera link as alive.
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                this.UI_locked = true;

                // Skips the first byte of the packet; for example
                // "resolution=1920x1080,bitrate=10" after it splits into two fields.
                var xdata = Encoding.ASCII.GetString(data, 1, data.Length - 1);
                String[] _params = xdata.Split(',');

                foreach (string line in _params)
                {
                    String[] param = line?.Split('=');

                    if (param.Length >= 2)
                    {
                        String name = param[0];
                        String value = param[1];

                        switch (name)
                        {
                            case "resolution":
                                value_capture_resolution.Text = value;
                                break;

                            case "bitrate":
                                value_capture_bitrate.Text = value;
                                break;
                        }
                    }
                }

                this.UI_locked = false;

                if (this.settingsWindow != null)
                {
                    // The settings window gets every field, including cfg_ entries that this
                    // switch ignores.
                    this.settingsWindow.Parse(_params);
                }
            }));
        }

        public void ParseBinary(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            // Only BINARY_TELEMETRY1 updates the display; other types just refresh the timestamp.
            var type = (TelemetryTypes)data[1];

            if (type == TelemetryTypes.BINARY_TELEMETRY1)
            {
                bool camera_active = data[2] == 1;
                byte camera_flags = data[4];

                // The recording flag comes from the shared overlay state, not from this packet,
                // and the timer reads it the same way.
                this.recordActive = Status.overlay.onboardRecordingState.Active;

                Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    if (camera_active)
                    {
                        ControlBlockLeft.Visibility = Visibility.Visible;

                        // Record indicator
                        if (!this.recordActive)
                        {
                            record_start_image.Visibility = Visibility.Visible;
                            record_stop_image.Visibility = Visibility.Hidden;
                            value_recstate.Text = "";
                        }
                        if (this.recordActive)
                        {
                            record_start_image.Visibility = Visibility.Hidden;
                            record_stop_image.Visibility = Visibility.Visible;
                            value_recstate.Text = "REC";
                        }


                        sd_message.Text = Status.overlay.onboardRecordingState.StorageName;
                        // FreeSpace is divided by 1000 and shown with two decimals, so 15500 is
                        // shown as "15.50 GB".
                        value_sdfree.Text = ((double)Status.overlay.onboardRecordingState.FreeSpace / 1000.0).ToString("F2", Status.nfi) + " GB";
                        value_rectime.Text = Status.overlay.onboardRecordingState.DurationString;
                    }
                    else
                    {
                        // With the camera inactive, the block is collapsed and every recording
                        // field is cleared, so no stale values show when it reappears.
                        ControlBlockLeft.Visibility = Visibility.Collapsed;
                        record_start_image.Visibility = Visibility.Hidden;
                        record_stop_image.Visibility = Visibility.Hidden;
                        sd_message.Text = "";
                        value_sdfree.Text = "";
                        value_rectime.Text = "";
                        value_recstate.Text = "";
                    }
                }));
            }
        }

        private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The start and stop images share this handler and are told apart by their element
            // names.
            var button_name = ((Image)sender).Name;

            switch (button_name)
            {
                case "record_start_image":
                    {
                        // Commands are JSON text with a leading '!'; the same prefix is used for
                        // every string command in this code.
                        NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}");
                        break;
                    }
                case "record_stop_image":
                    {
                        NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}");
                        break;
                    }
            }
        }

        public void ShowCameraSettings()
        {
            this.ToggleSettingsWindow();
        }

        /// <summary>
        /// With no window open, it creates one owned by the player and kept on top; otherwise it
        /// closes the window and drops the reference.
        /// </summary>
        void ToggleSettingsWindow()
        {
            if (this.settingsWindow == null)
            {
                this.settingsWindow = new Oculus_SettingsWindow();
                this.settingsWindow.Owner = this.player;
                this.settingsWindow.Topmost = true;
                // Clears the field when the user closes the window directly, so the next toggle
                // opens a new one.
                this.settingsWindow.onClosed += this.SettingsWindow_onClosed;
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
            this.settingsWindow = null;
        }

        void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            var button_name = ((Button)sender).Name;

            switch (button_name)
            {

            }
        }

        void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.UI_locked)
            {
                return;
            }

            var combobox = ((ComboBox)sender);
            try
            {
                var value = ((ComboBoxItem)combobox.SelectedItem).Content.ToString();
            }
            catch { }

            var name = combobox.Name;
        }

        void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (this.UI_locked)
            {
                return;
            }

            var name = ((Slider)sender).Name;
        }

        private void ActionSlider_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Slider_locked = (FormattedSlider)sender;
        }

        private void ActionSlider_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Slider_locked = null;
        }

        /// <summary>
        /// Each tick flips the circle while recording, so it is shown for 500 ms and hidden for 500
        /// ms.
        /// </summary>
        private void Rectimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.recordActive = Status.overlay.onboardRecordingState.Active;
            Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    if (this.recordActive)
                    {
                        rec_circle.Visibility = rec_circle.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
                    }
                    else
                    {
                        // Only writes Visibility when it differs, so idle ticks leave the UI
                        // unchanged.
                        if (rec_circle.Visibility != Visibility.Hidden)
                        {
                            rec_circle.Visibility = Visibility.Hidden;
                        }
                    }
                }));
        }

        void ShowMainGrid(bool state)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                maingrid.Visibility = state ? Visibility.Visible : Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// Any visibility change, whether shown or hidden, closes an open settings window.
        /// </summary>
        void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (settingsWindow != null)
            {
                this.settingsWindow.Close();
                this.settingsWindow = null;
            }
        }

        /// <summary>
        /// The null check lets this run more than once, for example from Unloaded and from outside
        /// callers.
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

        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
            // Presses over the right-hand control block reset the origin, so using those controls
            // does not pan.
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                this.startX = 0;
                this.startY = 0;
                return;
            }

            if (button != 0 && this.startX != 0 && this.startY != 0)
            {
                var currentX = X;
                var currentY = Y;

                var diffx = currentX - startX;
                var diffy = currentY - startY;

                double deadzone = 5;

                // Movement under 5 px on an axis counts as zero; larger movement is reduced by 5
                // so output starts smoothly from zero.
                if (Math.Abs(diffx) < deadzone)
                {
                    diffx = 0;
                }

                if (Math.Abs(diffy) < deadzone)
                {
                    diffy = 0;
                }

                if (diffx > 0)
                    diffx -= deadzone;

                if (diffx < 0)
                    diffx += deadzone;

                if (diffy > 0)
                    diffy -= deadzone;

                if (diffy < 0)
                    diffy += deadzone;

                // For example, a 105 px drag becomes 100 after the deadzone, then 100*0.5/200 =
                // 0.25, which gives 16383 after scaling.
                double axis_x_float = (diffx * 0.5) / 200;
                double axis_y_float = (diffy * 0.5) / 200;

                // The clamp to ±0.5 is reached at a 205 px drag; 0.5*65535 truncates to 32767,
                // which still fits in a short.
                if (axis_x_float > 0.5)
                    axis_x_float = 0.5;

                if (axis_x_float < -0.5)
                    axis_x_float = -0.5;

                if (axis_y_float > 0.5)
                    axis_y_float = 0.5;

                if (axis_y_float < -0.5)
                    axis_y_float = -0.5;

                short axis_x = (short)(axis_x_float * 65535);
                // Y is negated, so dragging downward (screen Y grows) gives a negative axis.
                short axis_y = (short)((-axis_y_float) * 65535);

                if (this.prev_value1 != axis_x || this.prev_value2 != axis_y)
                {
                    this.prev_value1 = axis_x;
                    this.prev_value2 = axis_y;

                    NetworkHelper.SendBinaryCommand(5, (byte)0x00, axis_x, axis_y, 0);
                }
            }
        }

        public void onMouseDownUniversal(int X, int Y, uint button)
        {
            // Any click on the viewer closes an open settings window and sets the drag origin to the press point.
            if (this.settingsWindow != null)
            {
                this.ToggleSettingsWindow();
            }
            startX = X;
            startY = Y;
        }

        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            startX = 0;
            startY = 0;

            // Releasing sends zero on both axes, which stops panning.
            NetworkHelper.SendBinaryCommand(5, (byte)0x00, 0, 0, 0);
        }

        public void onMouseWheelUniversal(int Rotation)
        {
        }

        public void ParseKey(CustomKey key, KeyEventArgs args)
        {
        }
    }
}
