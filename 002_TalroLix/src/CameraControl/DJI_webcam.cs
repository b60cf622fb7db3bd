/*
 * Runs the camera control panel for a DJI webcam shown over the player, moving data in two
 * directions. Telemetry arrives either as comma-separated key=value text (Parse) or as a binary
 * frame (ParseBinary). Both paths store pan, tilt and zoom in shared Status fields, then on the UI
 * thread update the labels, the digital-zoom slider and the visibility of the zoom and angle
 * blocks. User input goes the other way: mouse drags, arrow keys and the zoom images become binary
 * speed commands through NetworkHelper.SendBinaryCommand, while the position buttons and the zoom
 * slider send "!"-prefixed JSON text. UI_locked and Slider_locked keep values written by telemetry
 * from being echoed back as commands or fighting the slider under the pointer.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using TalroLix;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Interaction logic for DJI_webcam.xaml
    /// </summary>
    public partial class DJI_webcam : UserControl, CameraControlInterface
    {
        /// <summary>
        /// Becomes the Owner of the settings window, and its cursor is changed when this control
        /// loads.
        /// </summary>
        public PlayerWindow player = null;
        DJI_Webcam_SettingsWindow settingsWindow;
        PanelControl sidePanel;

        /// <summary>
        /// A NumberFormatInfo built with the parameterless constructor is culture-independent, so
        /// telemetry numbers parse the same on every system locale.
        /// </summary>
        System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();

        /// <summary>
        /// Starts true and is first cleared at the end of a text Parse, so slider ValueChanged
        /// events raised before any text telemetry send nothing.
        /// </summary>
        bool UI_locked = true;
        public DJI_webcam(PlayerWindow player)
        {
            this.player = player;
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            player.Cursor = Cursors.SizeAll;
            // Shown and hidden by onMouseMoveUniversal depending on how close the pointer is to
            // the right edge.
            sidePanel = new PanelControl(PanelControl.Type.Vertical, 130, 20, ControlBlockRight);
            sidePanel.donthide = false;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public void Parse(byte[] data)
        {
            // The timestamp is taken on the calling thread before any parsing, so any received
            // packet counts as fresh telemetry, even one with no known keys.
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            // Invoke is synchronous: the receiving thread waits until every control has been
            // updated.
            Application.Current.Dispatcher.Invoke((Action)(() => {
                UI_locked = true;

                // For example "pan=12.5,tilt=-3.0,foo" gives three items; "foo" has no '=' and is
                // skipped by the length check, and text after a second '=' in an item is ignored.
                string[] csv = Encoding.ASCII.GetString(data).Split(',');
                foreach (string csvs in csv)
                {
                    string[] csv2 = csvs?.Split('=');
                    if (csv2.Length >= 2)
                    {
                        string param = csv2[0];
                        string value = csv2[1];

                        switch (param)
                        {
                            case "devname":
                                {
                                    value_camera_model.Text = value;
                                    break;
                                }

                            case "pan":
                                {
                                    // The number is parsed with the culture-independent nfi and
                                    // shown with one decimal, so 12.5 displays as "12.5".
                                    Status.current_pan = Common.ToDouble(value, nfi);
                                    value_pan.Text = Status.current_pan.ToString("F1", Status.nfi);
                                    break;
                                }

                            case "tilt":
                                {
                                    Status.current_tilt = Common.ToDouble(value, nfi);
                                    value_tilt.Text = Status.current_tilt.ToString("F1", Status.nfi);
                                    break;
                                }

                            case "video_format":
                                {
                                    value_format.Text = value;
                                    // Forwarded to the settings window only while it is open; that
                                    // window locks its combo so this update is not sent back as a
                                    // command.
                                    if (settingsWindow != null) settingsWindow.Parse(param, value);
                                    break;
                                }

                            case "zoom":
                                {
                                    Status.current_zoom = Common.ToDouble(value, nfi);
                                    zoomField.Text = "x" + Status.current_zoom.ToString("F1", Status.nfi);
                                    dzoom_value_field.Text = "x" + Status.current_zoom.ToString("F1", Status.nfi);
                                    break;
                                }

                            case "dzoom_percentage":
                                {
                                    double val3;
                                    if (double.TryParse(value, out val3))
                                    {
                                        // Not applied while the pointer is over the slider, so
                                        // telemetry never drags the thumb out from under the user.
                                        if (Slider_locked != dzoom_slider)
                                        {
                                            dzoom_slider.Value = val3;
                                        }
                                    }
                                    break;
                                }

                            case "dzoom_available":
                                {
                                    // Only "true" or "1" in any letter case enables the block; any
                                    // other value hides it.
                                    value = value.ToLowerInvariant();
                                    bool dzoom_available = (value == "true" || value == "1");
                                    if (dzoom_available)
                                    {
                                        zoom_slider_block.Visibility = Visibility.Visible;
                                        zoom_mode_digital.Visibility = Visibility.Visible;
                                    }
                                    else
                                    {
                                        zoom_slider_block.Visibility = Visibility.Collapsed;
                                        zoom_mode_digital.Visibility = Visibility.Collapsed;
                                    }
                                    break;
                                }

                            case "angles_available":
                                {
                                    value = value.ToLowerInvariant();
                                    bool angles_available = (value == "true" || value == "1");
                                    if (angles_available)
                                    {
                                        angles_block.Visibility = Visibility.Visible;
                                    }
                                    else
                                    {
                                        angles_block.Visibility = Visibility.Collapsed;
                                    }
                                    break;
                                }

                            default:
                                {
                                    break;
                                }
                        }
                    }
                }
                UI_locked = false;

            }));
        }

        public enum TelemetryTypes
        {
            BINARY_TELEMETRY1, //pan+tilt+zoom
            BINARY_TELEMETRY2,
            BINARY_TELEMETRY3
        }

        /// <summary>
        /// Frame layout: data[1] is the frame type. For type 0 the frame needs at least 15 bytes:
        /// five little-endian signed 16-bit values at offsets 3 to 12, then two flag bytes at 13
        /// and 14. data[0] and data[2] are not read, and other type values are ignored.
        /// </summary>
        public void ParseBinary(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();
            if (data == null || data.Length < 2) return;
            switch (((byte)data[1]))
            {
                //pan+tilt+zoom
                case (byte)(TelemetryTypes.BINARY_TELEMETRY1):
                    {
                        if (data.Length < 15) break;
                        // Low byte first: bytes 0x2C,0x01 give 300, so pan 30.0; bytes 0xD4,0xFE
                        // give 0xFED4, which the short cast turns into -300, so pan -30.0.
                        short pan_value = (short)(((ushort)data[3]) + (((ushort)data[4]) << 8));
                        short tilt_value = (short)(((ushort)data[5]) + (((ushort)data[6]) << 8));
                        short dutch_value = (short)(((ushort)data[7]) + (((ushort)data[8]) << 8));
                        short zoom_value = (short)(((ushort)data[9]) + (((ushort)data[10]) << 8));
                        short dzoom_max = (short)(((ushort)data[11]) + (((ushort)data[12]) << 8));

                        // Gives zoom's position between 100 and dzoom_max as a percentage: zoom
                        // 250 with dzoom_max 400 gives 150/300*100 = 50. If dzoom_max is 100, the
                        // result is NaN or infinity, which the slider guard below filters out.
                        double dzoom = ((double)zoom_value-100)/((double)dzoom_max-100) * 100.0;

                        // A flag counts as set only when its byte is exactly 1.
                        bool angles_available = (data[13] == 1);
                        bool dzoom_available = (data[14] == 1);

                        Status.current_pan = pan_value / 10.0;
                        Status.current_tilt = tilt_value / 10.0;
                        Status.current_dutch = dutch_value / 10.0;
                        // Zoom arrives scaled by 100, so 250 becomes 2.5 and is shown as "x2.5";
                        // pan, tilt and dutch are scaled by 10.
                        Status.current_zoom = zoom_value / 100.0;

                        // Status is written on the receiving thread before this synchronous UI
                        // update; the dutch value is stored but not displayed.
                        Application.Current.Dispatcher.Invoke((Action)(() =>
                        {
                            value_pan.Text = Status.current_pan.ToString("F1", Status.nfi);
                            value_tilt.Text = Status.current_tilt.ToString("F1", Status.nfi);
                            zoomField.Text = "x" + Status.current_zoom.ToString("F1", Status.nfi);
                            dzoom_value_field.Text = "x" + Status.current_zoom.ToString("F1", Status.nfi);

                            if (Slider_locked != dzoom_slider && !double.IsNaN(dzoom) && !double.IsInfinity(dzoom))
                            {
                                dzoom_slider.Value = dzoom;
                            }

                            if (dzoom_available)
                            {
                                zoom_slider_block.Visibility = Visibility.Visible;
                                zoom_mode_digital.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                zoom_slider_block.Visibility = Visibility.Collapsed;
                                zoom_mode_digital.Visibility = Visibility.Collapsed;
                            }

                            if (angles_available)
                            {
                                angles_block.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                angles_block.Visibility = Visibility.Collapsed;
                            }
                        }));

                        break;
                    }

            }
        }

        private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
        {
            string name = ((Image)sender).Name;

            switch (name)
            {
                case "digital_zoom_in":
                    {
                        short speed = 0;
                        short zooming_speed = 32767;
                        // A press with a button other than left sends speed 0, which stops zooming
                        // instead of starting it.
                        if (e.LeftButton == MouseButtonState.Pressed) speed = zooming_speed; else speed = 0;
                        // Uses the same command arguments as the ZOOM_IN key, with the speed in
                        // the first value slot.
                        NetworkHelper.SendBinaryCommand(5, 1, speed, 0, 0);
                        break;
                    }

                case "digital_zoom_out":
                    {
                        short speed = 0;
                        short zooming_speed = -32767;
                        if (e.LeftButton == MouseButtonState.Pressed) speed = zooming_speed; else speed = 0;
                        NetworkHelper.SendBinaryCommand(5, 1, speed, 0, 0);
                        break;
                    }
            }
        }

        public void ShowCameraSettings()
        {
            ToggleSettingsWindow();
        }
        private void ToggleSettingsWindow()
        {
            // A second call closes the open window, so the settings button acts as a toggle.
            if (settingsWindow == null)
            {
                settingsWindow = new DJI_Webcam_SettingsWindow(this);
                // Owner ties the window to the player window; Topmost keeps it above other
                // windows.
                settingsWindow.Owner = player;
                settingsWindow.Topmost = true;
                settingsWindow.onClosed += SettingsWindow_onClosed;
                settingsWindow.Show();
            }
            else
            {
                settingsWindow.Close();
                // Close also raises onClosed, which clears the same field; nulling it here does
                // not depend on that handler.
                settingsWindow = null;
            }
        }

        private void SettingsWindow_onClosed()
        {
            // Runs when the user closes the window directly, so the next toggle creates a new
            // window instead of using a closed one.
            settingsWindow = null;
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;

            switch (name)
            {
                case "actionPositionNormal":
                    {
                        NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"normal\"}");
                        break;
                    }

                case "actionPositionSelfie":
                    {
                        NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"selfie\"}");
                        break;
                    }

                case "own_settings_button":
                    {
                        ToggleSettingsWindow();
                        break;
                    }

            }

        }
        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox c = ((ComboBox)sender);
            string value = "";

            try
            {
                // A null selection or a non-ComboBoxItem entry is caught here and leaves value as
                // an empty string.
                value = ((ComboBoxItem)c.SelectedItem).Content.ToString();
            }
            catch { }
            string name = c.Name;
        }

        /// <summary>
        /// The slider the pointer is currently over, or null. Telemetry leaves this slider alone,
        /// and slider changes are sent only while it is set, so only user-driven moves reach the
        /// camera.
        /// </summary>
        FormattedSlider Slider_locked;

        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Skipped until the first text telemetry has been applied; after that, telemetry
            // writes are kept out by the Slider_locked check.
            if (UI_locked) return;
            string name = ((Slider)sender).Name;

            if ((name == "dzoom_slider") && (Slider_locked == dzoom_slider))
            {
                // Convert.ToInt16 rounds to the nearest whole number, with halves going to the
                // even side, so 42.6 is sent as "43".
                int value = Convert.ToInt16(e.NewValue);
                NetworkHelper.SendString("!{\"cmd\":\"dzoom\",\"param\":\"set_perc\",\"value\":\"" + value + "\"}");
            }
        }

        private void ActionSlider_MouseEnter(object sender, MouseEventArgs e)
        {
            Slider_locked = (FormattedSlider)sender;
        }
        private void ActionSlider_MouseLeave(object sender, MouseEventArgs e)
        {
            Slider_locked = null;
        }

        private void ShowMainGrid(bool state)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                maingrid.Visibility = (state)?Visibility.Visible:Visibility.Collapsed;
            }));
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        double startX = 0;
        double startY = 0;
        /// <summary>
        /// Called when the control unloads and has no body, so unloading does nothing more here.
        /// </summary>
        public void Close()
        {

        }

        public void ShowAutoMovementStatus(bool state, byte index, byte total, byte nearest)
        {
                       
        }

        /// <summary>
        /// The last drag speeds sent. A new command is sent only when these change, and they are
        /// reset to 0 whenever a stop is sent, so the next nonzero drag speed always goes out.
        /// </summary>
        short prev_value1, prev_value2;
        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
            if (sidePanel != null)
            {
                // The side panel appears while X is within sidePanel.size pixels of the overlay's
                // right edge.
                if (X > Status.overlay.Width - sidePanel.size)
                    sidePanel.Show();
                else
                    sidePanel.Hide();
            }


            // Pointer over the right control block ends any drag: a zero-speed stop is sent once
            // if a drag was active, then the start point is cleared.
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                if ((startX != 0) || (startY != 0))
                {
                    prev_value1 = 0;
                    prev_value2 = 0;
                    NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
                }
                startX = 0;
                startY = 0;
                return;
            }

            // Zero doubles as the "no drag started" value, so a drag only moves the camera while a
            // button is held and both start coordinates are nonzero.
            if ((button != 0) && ((startX != 0) && (startY != 0)))
            {
                double shiftX = X - startX;
                double shiftY = Y - startY;

                // A 5-pixel dead zone: moves shorter than 5 become 0, and longer moves are reduced
                // by 5, so speed rises from zero without a jump at the edge.
                double shiftMax = 5.0;

                if (Math.Abs(shiftX)<shiftMax)
                {
                    shiftX = 0;
                }
                if (Math.Abs(shiftY)<shiftMax)
                {
                    shiftY = 0;
                }
                if (shiftX>0)
                {
                    shiftX -= shiftMax;
                }
                if (shiftX<0)
                {
                    shiftX += shiftMax;
                }
                if (shiftY>0)
                {
                    shiftY -= shiftMax;
                }
                if (shiftY<0)
                {
                    shiftY += shiftMax;
                }

                // Example: shiftX 105 becomes 100 after the dead zone, then 100*0.5/200 = 0.25 and
                // b1 = 16383; 400 or more pixels past the dead zone hits the 0.5 cap.
                double valueX = shiftX * 0.5 / 200.0;
                double valueY = shiftY * 0.5 / 200.0;

                if (valueX > 0.5) valueX = 0.5;
                if (valueX < -0.5) valueX = -0.5;
                if (valueY > 0.5) valueY = 0.5;
                if (valueY < -0.5) valueY = -0.5;

                // At the 0.5 cap, 0.5*65535 = 32767.5 is cut down to 32767, the largest short, so
                // the casts never wrap.
                short b1 = (short)(valueX * 65535.0);
                // Y is negated because screen Y grows downward: dragging up gives a positive tilt
                // speed.
                short b2 = (short)(-valueY * 65535.0);
                if ((prev_value1 != b1) || (prev_value2 != b2))
                {
                    prev_value1 = b1;
                    prev_value2 = b2;

                    NetworkHelper.SendBinaryCommand(5, 0, b1, b2, 0);
                }
            }
        }

        public void onMouseDownUniversal(int X, int Y, uint button)
        {
            // A press over the right control block never starts a drag.
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                startX = 0;
                startY = 0;
                return;
            }

            // The start point is set only when unset, so a press that is already counted as
            // started keeps its original anchor.
            if (startX == 0) startX = X;
            if (startY == 0) startY = Y;
        }

        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                // Over the control block a stop is sent only if a drag was active; elsewhere the
                // release always sends a stop.
                if ((startX != 0) || (startY != 0))
                {
                    prev_value1 = 0;
                    prev_value2 = 0;
                    NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
                }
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

        /// <summary>
        /// Each axis keeps its own keyboard speed, so holding left and up together sends both
        /// values in one command.
        /// </summary>
        double pan_speed_keyboard = 0;
        double tilt_speed_keyboard = 0;

        public void ParseKey(CustomKey key, KeyEventArgs args)
        {
            switch (key)
            {
                case CustomKey.MOVE_LEFT:
                    {
                        // Auto-repeat is ignored, so only the press and the release send.
                        // Releasing a key zeroes only its own axis, while the other held key's
                        // speed is resent.
                        if (args.IsRepeat) break;
                        if (args.IsDown)
                            pan_speed_keyboard = -0.1;
                        else
                            pan_speed_keyboard = 0;
                        // 0.1 * 65535 = 6553.5, which the cast cuts down to 6553; -0.1 gives
                        // -6553.
                        short pan_speed = (short)(pan_speed_keyboard * 65535.0);
                        short tilt_speed = (short)(tilt_speed_keyboard * 65535.0);

                        NetworkHelper.SendBinaryCommand(5, 0, pan_speed, tilt_speed, 0);
                        break;
                    }

                case CustomKey.MOVE_RIGHT:
                    {
                        if (args.IsRepeat) break;
                        if (args.IsDown) 
                            pan_speed_keyboard = 0.1; 
                        else 
                            pan_speed_keyboard = 0;
                        
                        short pan_speed = (short)(pan_speed_keyboard * 65535.0);
                        short tilt_speed = (short)(tilt_speed_keyboard * 65535.0);

                        NetworkHelper.SendBinaryCommand(5, 0, pan_speed, tilt_speed, 0);
                        break;
                    }

                case CustomKey.MOVE_UP:
                    {
                        if (args.IsRepeat) break;
                        if (args.IsDown)
                            tilt_speed_keyboard = 0.1;
                        else
                            tilt_speed_keyboard = 0;

                        short pan_speed = (short)(pan_speed_keyboard * 65535.0);
                        short tilt_speed = (short)(tilt_speed_keyboard * 65535.0);

                        NetworkHelper.SendBinaryCommand(5, 0, pan_speed, tilt_speed, 0);
                        break;
                    }

                case CustomKey.MOVE_DOWN:
                    {
                        if (args.IsRepeat) break;
                        if (args.IsDown)
                            tilt_speed_keyboard = -0.1;
                        else
                            tilt_speed_keyboard = 0;

                        short pan_speed = (short)(pan_speed_keyboard * 65535.0);
                        short tilt_speed = (short)(tilt_speed_keyboard * 65535.0);

                        NetworkHelper.SendBinaryCommand(5, 0, pan_speed, tilt_speed, 0);
                        break;
                    }

                case CustomKey.ZOOM_IN:
                    {
                        short zooming_speed = 32767;
                        // Press sends full zoom speed and release sends 0; repeats in between send
                        // nothing.
                        if (!args.IsRepeat)
                        {
                            if (args.IsDown)
                            {
                                NetworkHelper.SendBinaryCommand(5, 1, zooming_speed, 0, 0);
                            }
                            else
                            {
                                NetworkHelper.SendBinaryCommand(5, 1, 0, 0, 0);
                            }
                        }
                        break;
                    }

                case CustomKey.ZOOM_OUT:
                    {
                        short zooming_speed = -32767;
                        if (!args.IsRepeat)
                        {
                            if (args.IsDown)
                            {
                                NetworkHelper.SendBinaryCommand(5, 1, zooming_speed, 0, 0);
                            }
                            else
                            {
                                NetworkHelper.SendBinaryCommand(5, 1, 0, 0, 0);
                            }
                        }
                        break;
                    }
            }
        }
    }
}
