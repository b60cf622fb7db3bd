/*
 * Displays and drives a remote NDI receiver from the player overlay. Text telemetry arrives in
 * Parse. Parse fills the sender and type fields, rebuilds the selectable sender list through
 * UpdateDeviceList, and passes the same pairs on to an open settings window. Binary telemetry in
 * ParseBinary switches between the recording controls and the sender list, depending on whether a
 * camera is active. Mouse drags on the video area become signed speed commands sent with
 * SendBinaryCommand, and a 500 ms timer blinks the recording indicator; Close has to run to stop
 * that timer, and Unloaded calls it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Timers;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Логика взаимодействия для NDI_Receiver.xaml
    /// </summary>
    public partial class NDI_Receiver : UserControl, CameraControlInterface
    {
        System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();
        /// <summary>
        /// Starts true so that selection and value events raised while the XAML is being built are
        /// ignored until Loaded clears it. Parse also sets it while it writes telemetry into
        /// controls, so those writes are not treated as user input.
        /// </summary>
        private bool UI_locked = true;

        /// <summary>
        /// Fires every 500 ms on a thread-pool thread to toggle the recording indicator. It is
        /// created in the constructor and torn down by Close.
        /// </summary>
        System.Timers.Timer rectimer;
        public PlayerWindow player;
        NDI_Receiver_SettingsWindow settingsWindow;
        public bool recordActive;

        FormattedSlider Slider_locked;

        public enum TelemetryTypes
        {
            BINARY_TELEMETRY1
            , BINARY_TELEMETRY2
        };

        /// <summary>
        /// Drag origin in overlay pixels, set by onMouseDownUniversal. Zero in both means no drag
        /// is in progress, and the mouse handlers test for that before sending a stop.
        /// </summary>
        double startX = 0;
        double startY = 0;

        /// <summary>
        /// Last speed pair sent during a drag, so a move that yields the same values sends nothing.
        /// </summary>
        short prev_value1 = 0;
        short prev_value2 = 0;

        public NDI_Receiver(PlayerWindow player)
        {
            this.player = player;

            this.InitializeComponent();

            // The timer starts at once, before Loaded, and its handler only reaches rec_circle
            // through the dispatcher.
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
            // Unloading stops and disposes the blink timer. Close tolerates repeated calls because
            // it nulls the timer after disposing it.
            this.Close();
        }

        /// <summary>
        /// Handles a text packet. The first byte is skipped and the rest is read as ASCII
        /// comma-separated key=value pairs, for example ndi_sender=CamA,available=CamA;CamB;. Keys
        /// not handled here are still passed on to the settings window.
        /// </summary>
        public void Parse(byte[] data)
        {
            // Records when telemetry last arrived before any parsing, so even a packet without
            // usable pairs counts.
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            // All the work runs on the UI thread because it writes controls, and Invoke blocks the
            // network caller until it finishes.
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.UI_locked = true;

                string packet_str = Encoding.ASCII.GetString(data, 1, data.Length - 1);
                string[] _params = packet_str.Split(',');

                foreach (var pair in _params)
                {
                    var key_value = pair?.Split('=');

                    // Pairs without '=' are skipped, and the value used here is only the text
                    // between the first and second '='.
                    if (key_value.Length < 2)
                        continue;

                    string key = key_value[0];
                    string value = key_value[1];

                    switch (key)
                    {
                        case "ndi_sender":
                            sender_name_field.Text = value;
                            break;

                        case "ndi_type":
                            ndi_type_field.Text = value;
                            break;

                        case "available":
                        {
                            try
                            {
                                // Senders are separated by ';' and empty names are dropped, so a
                                // trailing ';' gives no blank row. On any exception the list is
                                // cleared by passing null.
                                string[] senders_names = value.Split(';');
                                List<NdiSender> ndi_senders = new List<NdiSender>();
                                for (int i = 0; i < senders_names.Length; i++)
                                {
                                    if (!string.IsNullOrEmpty(senders_names[i]))
                                    {
                                        NdiSender ndi_sender = new NdiSender();
                                        ndi_sender.Name = senders_names[i];
                                        ndi_senders.Add(ndi_sender);
                                    }

                                }
                                UpdateDeviceList(ndi_senders);
                            }
                            catch
                            {
                                UpdateDeviceList(null);
                            }
                        }
                        break;
                    }
                }

                this.UI_locked = false;

                // Forwarded after the lock is released, so the open settings window can pick its
                // own keys out of the same pairs.
                if (settingsWindow != null)
                    settingsWindow.Parse(_params);
            });
        }

        /// <summary>
        /// Handles binary telemetry. Byte 1 selects the packet type, and only BINARY_TELEMETRY1 (0)
        /// is acted on; byte 2 equal to 1 means a camera is active. Recording state and storage
        /// figures are read from Status.overlay, not from the packet.
        /// </summary>
        public void ParseBinary(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY1)
            {
                bool camera_active = data[2] == 0x01;

                byte res = data[4];

                recordActive = Status.overlay.onboardRecordingState.Active;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // With an active camera the recording controls replace the sender list.
                    // Otherwise the list is shown so a sender can be picked, and the record
                    // buttons and storage texts are blanked.
                    if (camera_active)
                    {
                        ControlBlockLeft.Visibility = Visibility.Visible;
                        sendersListArea.Visibility = Visibility.Collapsed;

                        // Exactly one of the start and stop images is visible, matching the
                        // current recording flag.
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
                        // Free space is divided by 1000 and shown with two decimals, so 15360
                        // becomes 15.36 GB.
                        value_sdfree.Text = ((double)Status.overlay.onboardRecordingState.FreeSpace / 1000).ToString("F2", Status.nfi) + " GB";
                        value_rectime.Text = Status.overlay.onboardRecordingState.DurationString;
                    }
                    else
                    {
                        ControlBlockLeft.Visibility = Visibility.Collapsed;
                        sendersListArea.Visibility = Visibility.Visible;

                        record_start_image.Visibility = Visibility.Hidden;
                        record_stop_image.Visibility = Visibility.Hidden;

                        sd_message.Text = "";
                        value_sdfree.Text = "";
                        value_rectime.Text = "";
                        value_recstate.Text = "";
                    }
                });
            }
        }

        #region Buttons

        /// <summary>
        /// The record images act as buttons. The element name picks which JSON command is sent,
        /// prefixed with '!' like the other text commands.
        /// </summary>
        private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
        {
            Image button = (Image)sender;

            switch (button.Name)
            {
                case "record_start_image":
                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}");
                    break;

                case "record_stop_image":
                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}");
                    break;
            }
        }

        #endregion


        public void ShowCameraSettings()
        {
            ToggleSettingsWindow();
        }



        /// <summary>
        /// Opens a settings window that is owned by the player and kept on top, or closes the open
        /// one. Closing raises onClosed, which also clears the field, so the next call always
        /// builds a fresh window.
        /// </summary>
        private void ToggleSettingsWindow()
        {
            if(settingsWindow == null)
            {
                settingsWindow = new NDI_Receiver_SettingsWindow();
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
        /// Also covers the user closing the window directly, so ToggleSettingsWindow and Parse stop
        /// using the closed instance.
        /// </summary>
        private void SettingsWindow_onClosed()
        {
            settingsWindow = null;
        }

        #region Action Button

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            string name = button.Name;
        }

        #endregion

        #region ComboBox

        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UI_locked)
                return;

            ComboBox comboBox = sender as ComboBox;
            try
            {
                ComboBoxItem item = (ComboBoxItem)comboBox.SelectedItem;
                string item_value = item.Content.ToString();
            }
            catch
            {
            }

            string name = comboBox.Name;
        }

        #endregion

        #region Slider

        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UI_locked)
                return;

            Slider slider = sender as Slider;
            string name = slider.Name;
        }

        private void ActionSlider_MouseEnter(object sender, MouseEventArgs e)
        {
            Slider_locked = (FormattedSlider)sender;
        }

        private void ActionSlider_MouseLeave(object sender, MouseEventArgs e)
        {
            Slider_locked = null;
        }

        #endregion

        /// <summary>
        /// Runs off the UI thread, so the flag is read here and the visibility flip is marshalled
        /// through the dispatcher. While recording, the indicator alternates on each tick, giving a
        /// one-second blink cycle; otherwise it is forced hidden.
        /// </summary>
        private void Rectimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            recordActive = Status.overlay.onboardRecordingState.Active;
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (recordActive)
                {
                    rec_circle.Visibility = rec_circle.Visibility == System.Windows.Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
                }
                else
                {
                    if (rec_circle.Visibility != Visibility.Hidden)
                        rec_circle.Visibility = Visibility.Hidden;
                }
            });
        }

        #region hide-ui


        private void ShowMainGrid(bool state)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.maingrid.Visibility = state ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        #endregion

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }


        #region interface

        /// <summary>
        /// Stops and disposes the blink timer, then nulls it so further calls do nothing.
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
        /// While a button is held, the offset from the drag origin becomes a speed pair. Each axis
        /// has a 5-pixel dead zone that is then subtracted, so speed rises from zero at its edge;
        /// the result is scaled by 0.5/200, clamped to ±0.5 and multiplied by 65535. Example:
        /// origin (100,100) and pointer (180,100) give an x offset of 80, which becomes 75, then
        /// 0.1875, so value1 is 12287 and value2 is 0. Offsets of 205 pixels or more reach 32767. Y
        /// is negated, so dragging down gives a negative value2.
        /// </summary>
        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
            // When the pointer is over the right-hand control panel, any drag is ended with an
            // all-zero command 5 and the origin is cleared, so clicks on the panel never steer.
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                if (this.startX != 0 && this.startY != 0)
                    NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);

                this.startX = 0;
                this.startY = 0;

                return;
            }

            if (button != 0)
            {
                if (this.startX != 0 && this.startY != 0)
                {
                    double relative_x = (double)X - this.startX;
                    double relative_y = (double)Y - this.startY;

                    double deadzone = 5;

                    if (Math.Abs(relative_x) < deadzone)
                        relative_x = 0;

                    if (Math.Abs(relative_y) < deadzone)
                        relative_y = 0;

                    if (relative_x > 0)
                        relative_x -= deadzone;

                    if (relative_x < 0)
                        relative_x += deadzone;

                    if (relative_y > 0)
                        relative_y -= deadzone;

                    if (relative_y < 0)
                        relative_y += deadzone;

                    double v1 = relative_x * 0.5 / 200.0;
                    double v2 = relative_y * 0.5 / 200.0;

                    if (v1 > 0.5) v1 = 0.5;
                    if (v1 < -0.5) v1 = -0.5;

                    if (v2 > 0.5) v2 = 0.5;
                    if (v2 < -0.5) v2 = -0.5;

                    short value1 = (short)(v1 * 65535);
                    short value2 = (short)((-v2) * 65535);

                    // Only changed values are sent, which limits traffic while the pointer rests.
                    if (prev_value1 != value1 || prev_value2 != value2)
                    {
                        prev_value1 = value1;
                        prev_value2 = value2;

                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Sets each origin coordinate only while it is still zero, so a second press during a drag
        /// keeps the first origin. Presses over the right panel clear the origin instead.
        /// </summary>
        public void onMouseDownUniversal(int X, int Y, uint button)
        {
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                this.startX = 0;
                this.startY = 0;

                return;
            }

            if (this.startX == 0)
                this.startX = X;

            if (this.startY == 0)
                this.startY = Y;
        }

        /// <summary>
        /// Releasing the mouse outside the right panel sends an all-zero move command; releasing
        /// over the panel resets the origin and sends the stop only if a drag was active.
        /// </summary>
        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                if (this.startX != 0 && this.startY != 0)
                    NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);

                this.startX = 0;
                this.startY = 0;

                return;
            }

            this.startX = 0;
            this.startY = 0;

            NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
        }

        public void onMouseWheelUniversal(int Rotation)
        {
            
        }

        /// <summary>
        /// Set while the pointer is over the sender list, so incoming telemetry does not replace
        /// the list under the cursor.
        /// </summary>
        bool senderslistlocked = false;

        public void ParseKey(CustomKey key, KeyEventArgs args)
        {
        }

        /// <summary>
        /// Drops updates while the list is hovered. Otherwise it queues the update asynchronously
        /// on the UI thread; ItemsSource is nulled first, and a null argument leaves the list
        /// empty.
        /// </summary>
        public void UpdateDeviceList(List<NdiSender> senders)
        {
            if (this.senderslistlocked)
                return;

            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                this.sendersListBox.ItemsSource = null;

                if (senders != null)
                    this.sendersListBox.ItemsSource = senders;
            }));
        }

        /// <summary>
        /// Clicking a sender asks the device to connect to it, with value2 carrying the prefer-HX
        /// checkbox as 1 or 0. With no selection, item is null and the resulting exception is
        /// swallowed, so nothing is sent.
        /// </summary>
        private void SendersListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var item = (NdiSender)this.sendersListBox.SelectedItem;
                string sendername = EscapeJson(item.Name);

                string preferhx = this.prefer_ndi_hx.IsChecked.Value ? "1" : "0";

                NetworkHelper.SendString("!{\"cmd\":\"updatecameraconfig\",\"param\":\"ndi-connect\",\"value\":\"" + sendername + "\",\"value2\":\"" + preferhx + "\",\"value3\":\"\",\"value4\":\"\"}");
            }
            catch { }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        /// not doubled again. For example, a"b becomes a\"b and a\b becomes a\\b.
        /// </summary>
        private static string EscapeJson(string value)
        {
            return value == null ? "" : value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private void DeviceListBox_MouseEnter(object sender, MouseEventArgs e)
        {
            this.senderslistlocked = true;
        }

        private void DeviceListBox_MouseLeave(object sender, MouseEventArgs e)
        {
            this.senderslistlocked = false;
        }



        #endregion
    }

    /// <summary>
    /// Row type bound to the sender list; it carries only the sender name.
    /// </summary>
    public class NdiSender
    {
        public string Name { get; set; }
    }
}
