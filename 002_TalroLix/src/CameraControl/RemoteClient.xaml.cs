/*
 * Drives a remote-client camera panel from telemetry and mouse input. Parse takes a text packet of
 * comma-separated name=value pairs after its first byte, fills the device info panel and passes
 * the same pairs to the settings window when one is open. ParseBinary takes a packet whose second
 * byte selects the telemetry type and shows or hides the recording controls. ParseBinary and a 500
 * ms timer that blinks the REC marker both read recording state from Status.overlay, not from the
 * packet. All UI changes go through Application.Current.Dispatcher.Invoke, so callers need not be
 * on the UI thread.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace TalroLix.CameraControl
{
    public partial class RemoteClient : UserControl, CameraControlInterface
    {
        /// <summary>
        /// ParseBinary compares these values against the second byte of a packet and acts only on
        /// BINARY_TELEMETRY1.
        /// </summary>
        public enum TelemetryTypes
        {
            BINARY_TELEMETRY1 = 0,
            BINARY_TELEMETRY2 = 1
        }

        /// <summary>
        /// Because this is a System.Timers.Timer, its Elapsed handler runs off the UI thread and
        /// must go through the dispatcher. Close disposes it and sets it to null.
        /// </summary>
        private System.Timers.Timer rectimer;

        public PlayerWindow player;

        /// <summary>
        /// This is null whenever no settings window is open. ToggleSettingsWindow uses it to choose
        /// between opening and closing, and Parse forwards pairs only when it is set.
        /// </summary>
        private RemoteClientSettingsWindow settingsWindow = null;
        public bool recordActive = false;
        /// <summary>
        /// While this is true, the slider and combo handlers return at once, so control changes
        /// made by Parse, or made before Loaded, are not treated as user actions.
        /// </summary>
        private bool UI_locked = true;
        NumberFormatInfo nfi = new NumberFormatInfo();

        /// <summary>
        /// Holds the slider under the mouse pointer; it is set on MouseEnter and cleared on
        /// MouseLeave.
        /// </summary>
        private FormattedSlider Slider_locked = null;

        /// <summary>
        /// Holds the position of the first press of a drag. Zero means unset, so a press exactly at
        /// 0 cannot be told apart from no press.
        /// </summary>
        double startX = 0;
        double startY = 0;

        short prev_value1 = 0;
        short prev_value2 = 0;

        public RemoteClient(PlayerWindow player)
        {
            this.player = player;

            InitializeComponent();

            // The timer ticks every 500 ms. Rectimer_Elapsed flips the REC marker on each tick,
            // giving a one-second on/off cycle while recording.
            rectimer = new System.Timers.Timer(500);
            rectimer.Elapsed += Rectimer_Elapsed;
            rectimer.Start();

            nfi.NumberDecimalSeparator = ".";
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UI_locked = false;
            player.Cursor = Cursors.SizeAll;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public void Parse(byte[] data)
        {
            // The timestamp is taken before the dispatcher call, so it records when the packet
            // arrived rather than when the UI handled it.
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // The lock stops the control handlers from taking the changes below as user input.
                UI_locked = true;
                // The first byte is skipped. For example, bytes {x, 'a', '=', '1', ',', 'b', '=',
                // '2'} give "a=1,b=2", which yields the pairs a=1 and b=2.
                string param_str = System.Text.Encoding.ASCII.GetString(data, 1, data.Length - 1);
                string[] _params = param_str.Split(',');

                foreach (string param in _params)
                {
                    string[] v = param?.Split('=');
                    // Entries without '=' are skipped. If a value contains '=', only the text up
                    // to the second '=' is used here; the settings window rejoins the rest.
                    if (v.Length >= 2)
                    {
                        string name = v[0];
                        string value = v[1];

                        switch (name)
                        {
                            case "device_connected":
                                // Only "0" hides the panel; any other value shows it.
                                if (value == "0")
                                {
                                    info_panel.Visibility = Visibility.Collapsed;
                                }
                                else
                                {
                                    info_panel.Visibility = Visibility.Visible;
                                }
                                break;
                            case "device_addr":
                                value_remote_address.Text = value;
                                break;
                            case "device_name":
                                value_remote_name.Text = value;
                                break;
                            case "device_apptype":
                                int apptype = 0;
                                // A non-numeric value, a value outside the Int16 range or a failed
                                // lookup in Types.AppTypes all land in the catch and show
                                // "Unknown".
                                try
                                {
                                    apptype = Convert.ToInt16(value);
                                    value_remote_apptype.Text = Types.AppTypes[apptype];
                                }
                                catch
                                {
                                    value_remote_apptype.Text = "Unknown";
                                }
                                break;
                        }
                    }
                }

                UI_locked = false;

                // The pairs are forwarded after unlocking, including pairs this method does not
                // handle.
                if (settingsWindow != null)
                    settingsWindow.Parse(_params);
            }));
        }

        public void ParseBinary(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            // The second byte is the telemetry type, and other types are ignored. A third byte
            // equal to 1 marks the camera active; any other value hides the controls.
            if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY1)
            {
                bool camera_active = (data[2] == 1);
                Int16 record_time_sec = data[4];

                // Recording state is taken from Status.overlay rather than from this packet and is
                // stored before the dispatcher call.
                recordActive = Status.overlay.onboardRecordingState.Active;

                Application.Current.Dispatcher.Invoke(new Action(() => {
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
                        // FreeSpace is divided by 1000 and shown with two decimals using
                        // Status.nfi; for example, 12500 becomes "12.50 GB".
                        value_sdfree.Text = (Status.overlay.onboardRecordingState.FreeSpace / 1000.0).ToString("F2", Status.nfi) + " GB";

                        value_rectime.Text = Status.overlay.onboardRecordingState.DurationString;
                    }
                    else
                    {
                        // When the camera is inactive, the left block collapses and every
                        // recording text is cleared.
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
            // The image's Name chooses the command. ParseBinary shows only one of the two images
            // at a time, so a click sends the command that matches the current state.
            switch (((Image)sender).Name)
            {
                case "record_start_image":
                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}");
                    break;
                case "record_stop_image":
                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}");
                    break;
            }
        }

        public void ShowCameraSettings()
        {
            ToggleSettingsWindow();
        }

        /// <summary>
        /// Opening sets the owner to the player window and keeps the window topmost. Closing also
        /// raises onClosed, which already sets settingsWindow to null through
        /// SettingsWindow_onClosed.
        /// </summary>
        void ToggleSettingsWindow()
        {
            if (settingsWindow == null)
            {
                settingsWindow = new RemoteClientSettingsWindow();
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

        /// <summary>
        /// This runs however the window closes, including when the user closes it, so the next
        /// toggle creates a new window.
        /// </summary>
        private void SettingsWindow_onClosed()
        {
            settingsWindow = null;
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;
        }

        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UI_locked) return;

            ComboBox combo = (ComboBox)sender;

            string value = "";
            try
            {
                value = ((ComboBoxItem)combo.SelectedItem).Content.ToString();
            }
            catch
            {

            }
        }

        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UI_locked) return;

            Slider slider = (Slider)sender;
            string name = slider.Name;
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
        /// While recording, the marker alternates between Visible and Hidden on each tick;
        /// otherwise it is forced to Hidden.
        /// </summary>
        private void Rectimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            recordActive = Status.overlay.onboardRecordingState.Active;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (recordActive)
                {
                    rec_circle.Visibility = rec_circle.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
                }
                else
                {
                    if (rec_circle.Visibility != Visibility.Hidden)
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
                maingrid.Visibility = state ? Visibility.Visible : Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// Any visibility change, whether showing or hiding, closes an open settings window.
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
        /// Setting the timer to null makes repeated calls do nothing.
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

        #region CameraControlInterface implementation

        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
            startX = 0;
            startY = 0;
        }

        public void onMouseDownUniversal(int X, int Y, uint button)
        {
            // Any press first closes an open settings window.
            if ((settingsWindow != null))
            {
                ToggleSettingsWindow();
            }

            // Presses over the right control block are ignored and reset the start position. For
            // example, with a Width of 1920 and a block 300 wide, any X above 1620 is skipped.
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                startX = 0;
                startY = 0;
                return;
            }

            if (startX == 0)
                startX = X;

            if (startY == 0)
                startY = Y;
        }

        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                startX = 0;
                startY = 0;
                return;
            }

            // A release outside the right block clears the start position and sends binary command
            // 5 with zero arguments.
            startX = 0;
            startY = 0;

            NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
        }

        public void onMouseWheelUniversal(int Rotation)
        {
        }

        public void ParseKey(CustomKey key, KeyEventArgs args)
        {
        }

        #endregion
    }
}
