/*
 * Hosts the camera's on-screen control panel: it turns incoming text and binary telemetry into a
 * visible recording state, sends record start/stop and drag-to-move speed commands through
 * NetworkHelper, and opens a settings window that receives the same text telemetry. Telemetry
 * handlers and a 500 ms timer run off the UI thread, so every UI change goes through the
 * dispatcher. The UI_locked flag is raised while telemetry updates the controls, so the change
 * handlers ignore those updates. The drag state lives in startX/startY and the last sent speeds,
 * and the mouse-down, move and up handlers all share it. Close stops the timer and runs on unload.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text;
using System.Timers;
using System.Windows.Media.Imaging;
namespace TalroLix.CameraControl
{
    public partial class GoPro : UserControl, CameraControlInterface
    {
        System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();
        /// <summary>
        /// Fires every 500 ms on a thread-pool thread (System.Timers) to blink the recording
        /// indicator, and is released in Close.
        /// </summary>
        Timer rectimer;

        public PlayerWindow player;

        GoPro_SettingsWindow settingsWindow = null;

        /// <summary>
        /// Mirrors Status.overlay.onboardRecordingState.Active and is refreshed both by binary
        /// telemetry and by each timer tick.
        /// </summary>
        public bool recordActive = false;
        /// <summary>
        /// Holds the slider under the mouse pointer and is cleared when the pointer leaves it.
        /// </summary>
        private FormattedSlider Slider_locked = null;
        /// <summary>
        /// Drag origin in overlay coordinates, where zero means no drag is in progress, so a press
        /// exactly at coordinate zero does not set it.
        /// </summary>
        private double startX = 0;
        private double startY = 0;
        /// <summary>
        /// Last speeds sent by the move handler; a new drag command goes out only when one of them
        /// changes.
        /// </summary>
        private short prev_value1 = 0;
        private short prev_value2 = 0;
        /// <summary>
        /// Starts true, so combo and slider handlers ignore changes until the control has loaded;
        /// Parse raises it again while it walks telemetry.
        /// </summary>
        private bool UI_locked = true;

        /// <summary>
        /// Values of the second byte of a binary telemetry packet; ParseBinary acts only on
        /// BINARY_TELEMETRY1.
        /// </summary>
        public enum TelemetryTypes
        {
            BINARY_TELEMETRY1 = 0,
            BINARY_TELEMETRY2 = 1,
        }

        public GoPro(PlayerWindow player)
        {
            this.player = player;
            InitializeComponent();

            // The timer starts here and runs until Close, whether or not the control is shown.
            rectimer = new Timer(500);
            rectimer.Elapsed += Rectimer_Elapsed;
            rectimer.Start();

            nfi.NumberDecimalSeparator = ".";
        }

        #region External
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.UI_locked = false;    // update ccontrols next telemetry stream
            this.player.Cursor = Cursors.SizeAll;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unloading stops and disposes the blink timer.
            Close();
        }

        /// <summary>
        /// Decodes a text telemetry packet: the bytes after the first are ASCII, split on commas
        /// into name=value pairs. If a settings window is open, the whole array of pairs is passed
        /// to it, and it applies the fields it recognises.
        /// </summary>
        public void Parse(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Raised for the length of the update, so selection and value handlers treat
                // control changes as coming from telemetry rather than from the user.
                UI_locked = true;
                string[] _params = Encoding.ASCII.GetString(data, 1, data.Length - 1).Split(',');
                for (int i = 0; i < _params.Length; i++)
                {
                    string[] param = _params[i]?.Split('=');
                    if (param.Length >= 2)
                    {
                        string param_name = param[0];
                        string param_value = param[1];
                    }
                }
                UI_locked = false;

                if (settingsWindow != null) settingsWindow.Parse(_params);
            }));

        }

        /// <summary>
        /// Handles binary telemetry whose second byte is the packet type, where byte 2 equal to 1
        /// means the camera is active. Recording state, storage name, free space and duration are
        /// read from Status.overlay, not from the packet.
        /// </summary>
        public void ParseBinary(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY1) // INFO
            {

                bool camera_active = data[2] == 1;
                byte battery = data[4];

                recordActive = Status.overlay.onboardRecordingState.Active;

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {

                    // An active camera shows the left block and exactly one of the start/stop
                    // images, so the visible image matches the action a click will request.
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
                        // Free space is divided by 1000 and shown with two decimals and a dot
                        // separator, so 12340 becomes "12.34 GB".
                        value_sdfree.Text = (Status.overlay.onboardRecordingState.FreeSpace / 1000.0).ToString("F2", Status.nfi) + " GB";
                        value_rectime.Text = Status.overlay.onboardRecordingState.DurationString;
                    }
                    else
                    {
                        // An inactive camera hides the controls and blanks all text, so no values
                        // from the last active packet stay on screen.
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

        #endregion

        #region Actions
        
        /// <summary>
        /// Dispatches on the clicked Image's Name, so the command sent depends on which image was
        /// visible, start or stop.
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
            }
		}

        public void ShowCameraSettings()
        {
            ToggleSettingsWindow();
        }

        /// <summary>
        /// Opens the settings window if none is open and closes it otherwise; the window is owned
        /// by the player and kept on top. Every close path clears the reference, so the next call
        /// creates a new window.
        /// </summary>
        private void ToggleSettingsWindow()
        {
            if (settingsWindow == null)
            {
                settingsWindow = new GoPro_SettingsWindow();
                settingsWindow.Owner = this.player;
                settingsWindow.Topmost = true;

                // Clears the reference when the user closes the window directly, so the toggle
                // does not try to close a window that is already closed.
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

        /// <summary>
        /// Reads the selected item's content as text; a selection that is not a ComboBoxItem leaves
        /// value empty instead of throwing.
        /// </summary>
        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UI_locked) return;

            ComboBox cb = (ComboBox)sender;

            string value = "";

            try
            {
                value = ((ComboBoxItem)cb.SelectedItem).Content.ToString();
            }
            catch { }

            switch (cb.Name)
            {
            }
        }
        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UI_locked) return;

            string name = ((Slider)sender).Name;

            switch (name)
            {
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
       
        #endregion

        /// <summary>
        /// Toggles rec_circle on every tick while recording, which gives a one-second on/off cycle;
        /// otherwise it keeps the circle hidden.
        /// </summary>
        private void Rectimer_Elapsed(object sender, ElapsedEventArgs e)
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
                    if (rec_circle.Visibility != Visibility.Hidden) rec_circle.Visibility = Visibility.Hidden;
                }

            }));
        }
        /// <summary>
        /// Marshals to the UI thread, so it can be called from the telemetry or timer threads.
        /// </summary>
        private void ShowMainGrid(bool state)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (state) maingrid.Visibility = Visibility.Visible;
                else maingrid.Visibility = Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// Any change in the panel's visibility closes an open settings window.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (settingsWindow!=null)
            {
                settingsWindow.Close();
                settingsWindow = null;
            }
        }

        /// <summary>
        /// Can be called repeatedly, because the null check skips a timer that has already been
        /// disposed.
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

        #region Universal controls
        public void ShowAutoMovementStatus(bool state, byte index, byte total, byte nearest)
        {
        }

        /// <summary>
        /// Converts a drag into two signed speeds. A drag counts only outside the right control
        /// block, and moving over that block clears the drag origin.
        /// </summary>
        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                startX = 0;
                startY = 0;
                return;
            }

            // Speeds are sent only while a button is held and an origin exists.
            if (button != 0 && startX != 0 && startY != 0)
            {
                double dx = X - startX;
                double dy = Y - startY;
                double dz = 5;

                // Applies a 5-pixel dead zone around the origin: offsets under 5 become zero, and
                // larger ones are shifted toward zero by 5, so the speed grows smoothly from zero
                // past the edge. For example, dx = 105 becomes 100.
                if (Math.Abs(dx) < dz) dx = 0;
                if (Math.Abs(dy) < dz) dy = 0;
                if (dx > 0) dx -= dz;
                if (dx < 0) dx += dz;
                if (dy > 0) dy -= dz;
                if (dy < 0) dy += dz;

                // Every 200 pixels past the dead zone adds 0.5, clamped to ±0.5. For example, dx =
                // 100 gives 0.25, and full speed is reached at a raw offset of 205 pixels.
                double value1 = dx * 0.5 / 200;    // speed
                double value2 = dy * 0.5 / 200;
                if (value1 > 0.5) value1 = 0.5;
                if (value1 < -0.5) value1 = -0.5;

                if (value2 > 0.5) value2 = 0.5;
                if (value2 < -0.5) value2 = -0.5;

                // Scales to short with truncation: 0.25 gives 16383 and 0.5 gives 32767. The
                // vertical value is negated, so dragging down yields a negative second speed.
                short val1 = (short)(value1 * 65535.0);
                short val2 = (short)((-value2) * 65535.0);

                if (prev_value1 != val1 || prev_value2 != val2)
                {
                    prev_value1 = val1;
                    prev_value2 = val2;
                    // Binary command 5 carries both speeds, and its other arguments are zero.
                    NetworkHelper.SendBinaryCommand(5, 0, val1, val2, 0);
                }
            }
        }


        /// <summary>
        /// Closes an open settings window on any press, then sets the drag origin unless the press
        /// lands on the right control block.
        /// </summary>
        public void onMouseDownUniversal(int X, int Y, uint button)
        {
            if (settingsWindow != null) ToggleSettingsWindow();

            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                startX = 0;
                startY = 0;
                return;
            }

            // Only an unset origin is replaced, so repeated presses during one drag keep the first
            // point.
            if (startX == 0) startX = X;
            if (startY == 0) startY = Y;
        }

        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            // Clearing the origin stops further move events from sending speeds until a new press
            // sets it.
            startX = 0;
            startY = 0;
            // Releasing the button sends zero speed to stop movement. A release over the right
            // panel also clears the origin and sends the stop.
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
