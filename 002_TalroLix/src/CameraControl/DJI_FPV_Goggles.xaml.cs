/*
 * Camera control panel that shows the onboard recording state and turns mouse drags on the video
 * overlay into camera movement commands. Binary telemetry of type BINARY_TELEMETRY1 shows or hides
 * the left control block and fills the recording, storage and free space fields from
 * Status.overlay.onboardRecordingState, while a 500 ms timer started in the constructor blinks the
 * record indicator. Mouse down records a drag start, mouse move sends two scaled signed 16-bit
 * values as binary command 5 with sub-code 0x00, and mouse up sends zeros. Record and zoom images
 * send their own commands. Close stops the timer and is also called from Unloaded.
 */
using System;
using System.Globalization;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Interaction logic for DJI_FPV_Goggles.xaml
    /// </summary>
    public partial class DJI_FPV_Goggles : UserControl, CameraControlInterface
    {
        /// <summary>
        /// Telemetry type codes found in byte 1 of a binary telemetry packet.
        /// </summary>
        public enum TelemetryTypes
        {
            BINARY_TELEMETRY1 = 0,
            BINARY_TELEMETRY2 = 1
        }

        /// <summary>
        /// Number format with "." as the decimal separator, set in the constructor.
        /// </summary>
        private NumberFormatInfo nfi = new NumberFormatInfo();

        /// <summary>
        /// Blink timer for the record indicator; it is created and started in the constructor and
        /// released in Close.
        /// </summary>
        private System.Timers.Timer rectimer;
        public PlayerWindow player;
        public bool recordActive = false;

        private FormattedSlider Slider_locked = null;
        /// <summary>
        /// Starts true so control handlers ignore events raised while the XAML is set up; Loaded
        /// clears it, and Parse sets it again while it runs.
        /// </summary>
        private bool UI_locked = true;

        /// <summary>
        /// Drag start position in overlay coordinates; zero means no drag start is recorded.
        /// </summary>
        double startX = 0;
        double startY = 0;
        /// <summary>
        /// Last values sent for the drag command, used to send a new command only when the movement
        /// changes.
        /// </summary>
        short prev_value1 = 0;
        short prev_value2 = 0;

        public DJI_FPV_Goggles(PlayerWindow player)
        {
            this.player = player;
            InitializeComponent();
            rectimer = new System.Timers.Timer(500);
            rectimer.Elapsed += Rectimer_Elapsed;
            rectimer.Start();
            nfi.NumberDecimalSeparator = ".";
        }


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
        /// Text telemetry: skips the first byte, reads the rest as ASCII, splits it on commas and
        /// splits each trimmed item on "="; items without "=" are skipped. The loop runs on the UI
        /// thread through Dispatcher.Invoke, which blocks the caller until it finishes.
        /// </summary>
        public void Parse(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            Application.Current.Dispatcher.Invoke(delegate
            {
                UI_locked = true;

                string raw = Encoding.ASCII.GetString(data, 1, data.Length - 1);
                string[] items = raw.Split(',');
                foreach (string item in items)
                {
                    string temp = item?.Trim();
                    string[] parts = temp.Split('=');
                    if (parts.Length >= 2)
                    {
                        string param = parts[0];
                        string value = parts[1];
                    }
                }

                UI_locked = false;
            });
        }

        /// <summary>
        /// Binary telemetry: byte 1 holds the type and byte 2 equal to 0x01 marks the camera as
        /// active; types other than BINARY_TELEMETRY1 only refresh the telemetry timestamp.
        /// </summary>
        public void ParseBinary(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();
            uint type = data[1];
            switch (type)
            {
                case ((uint)TelemetryTypes.BINARY_TELEMETRY1):
                    // prepare vars
                    bool camera_active = (data[2] == 0x01);
                    bool sd_card = (data[4] == 0x01);
                    // The recording state comes from the shared overlay status, not from this
                    // packet.
                    recordActive = Status.overlay.onboardRecordingState.Active;


                    Application.Current.Dispatcher.Invoke(delegate
                    {
                        if (camera_active)
                        {
                            // visibility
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

                            sd_message.Text = (Status.overlay.onboardRecordingState.StorageName);
                            // Free space is divided by 1000 and shown with two decimals, so 12345
                            // is shown as "12.35 GB".
                            value_sdfree.Text = ((double)Status.overlay.onboardRecordingState.FreeSpace / 1000.0).ToString("F2", Status.nfi) + " GB";
                            value_rectime.Text = Status.overlay.onboardRecordingState.DurationString;
                            
                        }
                        else
                        {
                            // visibility
                            ControlBlockLeft.Visibility = Visibility.Collapsed;

                            // With the camera inactive, both record buttons are hidden and all
                            // status texts cleared, so no stale values remain.
                            record_start_image.Visibility = Visibility.Hidden;
                            record_stop_image.Visibility = Visibility.Hidden;
                            sd_message.Text = "";
                            value_sdfree.Text = "";
                            value_rectime.Text = "";
                            value_recstate.Text = "";
                        }
                    });
                    break;
            }
        }




        /// <summary>
        /// Record images send text commands; zoom images send binary command 5 with sub-code 0x02
        /// and a speed of 1 or -1 while the left button is down, or 0 for any other button.
        /// </summary>
        private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
        {
            string name = (sender as Image).Name;
            switch (name)
            {
                case "record_start_image":
                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}");
                    break;
                case "record_stop_image":
                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}");
                    break;
                case "optical_zoom_in":
                    NetworkHelper.SendBinaryCommand(5, 0x02, (short)((e.LeftButton == MouseButtonState.Pressed) ? 1 : 0), 0, 0);
                    break;
                case "optical_zoom_out":
                    NetworkHelper.SendBinaryCommand(5, 0x02, (short)((e.LeftButton == MouseButtonState.Pressed) ? -1 : 0), 0, 0);
                    break;
            }
        }

        public void ShowCameraSettings()
        {
            ToggleSettingsWindow();
        }

        private void ToggleSettingsWindow()
        {

        }

        private void SettingsWindow_onClosed()
        {

        }


        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            string name = (sender as Button).Name;
        }


        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UI_locked) return;

            ComboBox combo = (sender as ComboBox);
            string value = "";
            try
            {
                value = (((ComboBoxItem)combo.SelectedItem).Content).ToString();
            }
            catch { }
            string name = combo.Name;
        }



        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UI_locked) return;

            string name = (sender as Slider).Name;
        }

        private void ActionSlider_MouseEnter(object sender, MouseEventArgs e)
        {
            // Remembers the slider under the mouse pointer; MouseLeave clears it again.
            Slider_locked = sender as FormattedSlider;
        }

        private void ActionSlider_MouseLeave(object sender, MouseEventArgs e)
        {
            Slider_locked = null;
        }


        /// <summary>
        /// Runs on a timer thread every 500 ms, so the indicator is toggled through the dispatcher;
        /// while recording it blinks once per second, otherwise it is hidden.
        /// </summary>
        private void Rectimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            recordActive = Status.overlay.onboardRecordingState.Active;

            Application.Current.Dispatcher.Invoke(delegate
            {
                if (recordActive)
                {
                    rec_circle.Visibility = (rec_circle.Visibility == Visibility.Visible) ? Visibility.Hidden : Visibility.Visible;
                }
                else
                {
                    if (rec_circle.Visibility != Visibility.Hidden) rec_circle.Visibility = Visibility.Hidden;
                }
            });
        }


        /// <summary>
        /// Marshals to the UI thread, so it can be called from any thread.
        /// </summary>
        private void ShowMainGrid(bool state)
        {
            Application.Current.Dispatcher.Invoke(delegate
            {
                maingrid.Visibility = (state == true) ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }





       


        /// <summary>
        /// Sets the timer to null after disposing it, so calling Close again, for example from
        /// Unloaded, does nothing.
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
        /// Presses over the right control block clear the drag start so the panel's own controls do
        /// not move the camera. Movement is sent only while a button is held and a start is
        /// recorded.
        /// </summary>
        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
            if ( X > (Status.overlay.Width - ControlBlockRight.ActualWidth) )
            {
                startX = 0;
                startY = 0;
                return;
            }

            if ((button != 0x00) && (startX != 0) && (startY != 0))
            {


                double rawX = X - startX;
                double rawY = Y - startY;


                // Dead zone of 5 pixels: smaller offsets become 0 and larger ones are reduced by
                // 5, so the output starts at zero instead of jumping.
                double zone = 5;
                if (Math.Abs(rawX) < zone) rawX = 0;
                if (Math.Abs(rawY) < zone) rawY = 0;
                if (rawX > 0) rawX -= zone;
                if (rawX < 0) rawX += zone;
                if (rawY > 0) rawY -= zone;
                if (rawY < 0) rawY += zone;


                double maxvalue = 200;
                double speedmultiplier = 0.5;
                // Offsets are halved and divided by 200, then clamped to ±0.5, which is reached at
                // 205 pixels from the start. For example, a 105 pixel drag gives 100, then 0.25,
                // then 16383.
                double normX = (rawX * speedmultiplier) / maxvalue;
                double normY = (rawY * speedmultiplier) / maxvalue;
                if (normX > 0.5) normX = 0.5;
                if (normX < -0.5) normX = -0.5;
                if (normY > 0.5) normY = 0.5;
                if (normY < -0.5) normY = -0.5;

                short value1 = (short)(normX * (double)65535);
                // Y is negated so that dragging upward, which lowers the screen Y, gives a
                // positive value.
                short value2 = (short)(-normY * (double)65535);

                if ((prev_value1 != value1) || (prev_value2 != value2))
                {
                    prev_value1 = value1;
                    prev_value2 = value2;
                    NetworkHelper.SendBinaryCommand(5, 0x00, value1, value2, 0);
                }
            }

        }

        /// <summary>
        /// Only the first press position is kept until mouse up clears it; presses over the right
        /// control block clear any stored start instead.
        /// </summary>
        public void onMouseDownUniversal(int X, int Y, uint button)
        {

            if (X > (Status.overlay.Width - ControlBlockRight.ActualWidth))
            {
                startX = 0;
                startY = 0;
                return;
            }

            if (startX == 0) startX = X;
            if (startY == 0) startY = Y;
        }

        /// <summary>
        /// Sends zero movement on every release so the camera stops even when the last move sent a
        /// nonzero value.
        /// </summary>
        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            startX = 0;
            startY = 0;
            NetworkHelper.SendBinaryCommand(5, 0x00, 0, 0, 0);
        }

        public void onMouseWheelUniversal(int Rotation)
        {

        }

        public void ParseKey(CustomKey key, KeyEventArgs args)
        {

        }


    }
}
