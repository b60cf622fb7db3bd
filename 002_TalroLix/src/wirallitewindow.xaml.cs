/*
 * Drives a remote-controlled unit from a small always-present window. ShowStatus takes a
 * WiralStatus from any thread, marshals onto the UI thread and refreshes the connection text,
 * start and end points, speed and position sliders, tic-tac timings and battery. User input goes
 * the other way through WiralLiteHelper: sliders send speed or a target position when the mouse is
 * released, and the buttons send a move while held and a stop on release. The window's position is
 * kept in Status, so a new instance reopens where the last one was.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TalroLix
{
    public partial class WiralLiteWindow : Window
    {
        private bool loaded = false;
        /// <summary>
        /// Set by Clear and consumed by the next ShowStatus, which then snaps the target-position
        /// slider to the unit's current distance.
        /// </summary>
        private bool need_default_pos = false;
        public WiralLiteWindow()
        {
            this.InitializeComponent();
            // A value of -1 in either coordinate means no position is stored, and WPF then places
            // the window itself.
            if (Status.wiral_window_top != -1 && Status.wiral_window_left != -1)
            {
                Top = Status.wiral_window_top;
                Left = Status.wiral_window_left;
            }
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded)
            {
                return;
            }
            loaded = true;
        }
        
        private void Grid_Unloaded(object sender, RoutedEventArgs e)
        {

        }
        
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling every close means the user cannot close this window; it can only be
            // minimised.
            e.Cancel = true;
        }

        public void Clear()
        {
            need_default_pos = true;
        }
        
        public void ShowStatus(WiralStatus status)
        {
            // Status can arrive from a non-UI thread, so all control updates are queued on the
            // application dispatcher.
            Application.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() =>
            {
                // The checks run in order: without a remote the main unit is not checked, and
                // either missing link hides all controls and skips the rest of the refresh.
                if (!status.remote_connected)
                {
                    image_text.Text = "Remote not connected";
                    controls_block.Visibility = Visibility.Hidden;
                    return;
                }
                if (!status.mainunit_connected)
                {
                    image_text.Text = "Main unit not connected";
                    controls_block.Visibility = Visibility.Hidden;
                    return;
                }
                controls_block.Visibility = Visibility.Visible;
                image_text.Text = "";
                if (!status.startpoint_ready)
                {
                    startpoint_text.Text = "Start point not set";
                    startpoint_text.Foreground = Brushes.Red;
                }
                else
                {
                    // The start point is shown as distance 0, and the end point as max_distance,
                    // matching the slider range 0 to max_distance.
                    startpoint_text.Text ="0";
                    startpoint_text.Foreground = Brushes.White;
                }
                if (!status.endpoint_ready)
                {
                    endpoint_text.Text = "End point not set";
                    endpoint_text.Foreground = Brushes.Red;
                }
                else
                {
                    endpoint_text.Text = status.max_distance.ToString();
                    endpoint_text.Foreground = Brushes.White;
                }
                currentSpeedValue.Text = status.current_speed.ToString();
                currentPositionValue.Text = status.current_distance.ToString();
                setPositionSlider.Maximum = status.max_distance;
                currentPositionSlider.Value = status.current_distance;
                currentPositionSlider.Maximum = status.max_distance;
                setSpeedSlider.Maximum = status.max_speed;
                // This snap happens only once per Clear, so later updates do not override a target
                // the user has set.
                if (need_default_pos)
                {
                    need_default_pos = false;
                    setPositionSlider.Value = status.current_distance;
                }
                
                this.tictac_enabled.IsChecked = status.tictac;
                this.tictacinfo_block.Visibility = status.tictac ? Visibility.Visible : Visibility.Collapsed;
                this.tictacinfo_block2.Visibility = status.tictac ? Visibility.Visible : Visibility.Collapsed;
                // A tic time of 0 means no tic has been measured yet, so a waiting text is shown
                // instead of a formatted time.
                if (status.tictac_tic_time == 0)
                {
                    this.tictime_field.Text = "Waiting...";
                }
                else
                {
                    this.tictime_field.Text = Common.makeTimeMs(status.tictac_tic_time);
                }
                if (status.tictac_prev_tic_time == 0)
                {
                    this.prevtictime_field.Text = "Waiting...";
                }
                else
                {
                    this.prevtictime_field.Text = Common.makeTimeMs(status.tictac_prev_tic_time);
                }

                // The default speed is applied only while the slider is at 0, which keeps any
                // speed the user has chosen across updates.
                if (setSpeedSlider.Value == 0)
                {
                    setSpeedSlider.Value = status.default_speed;
                }
                this.battery_level.Text = status.battery_level.ToString() + "%";
                // Only exactly 0 turns red; any other level, however low, stays white.
                if (status.battery_level == 0)
                {
                    this.battery_level.Foreground = Brushes.Red;
                }
                else
                {
                    this.battery_level.Foreground = Brushes.White;
                }
            }), null);
        }
        /// <summary>
        /// The speed is sent only when the mouse is released, so dragging does not send a command
        /// for every intermediate value.
        /// </summary>
        private void SetSpeedSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // The cast truncates, so 12.7 on the slider is sent as 12.
            int val = (int)(((Slider)sender).Value);
            WiralLiteHelper.SetSpeed(val);
        }
        private void SetSpeedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            int val = (int)(((Slider)sender).Value);
            this.setspeed_value.Text = val.ToString();
        }
        private void SetPositionSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Both values are cast to short, which truncates: a target of 150.9 at speed 40.5
            // sends Move(150, 40).
            short val = (short)setPositionSlider.Value;
            short speed_val = (short)setSpeedSlider.Value;
            WiralLiteHelper.Move(val, speed_val);
        }
        private void SetPositionSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {

        }
        private void SetPositionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

            // F0 rounds for display, so 12.7 shows as 13 while the value sent on release is
            // truncated to 12.
            this.setposition_value.Text = ((Slider)sender).Value.ToString("F0");
        }
        private void WindowButtonIcon_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ((Image)sender).Opacity = 1;
        }
        private void WindowButtonIcon_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ((Image)sender).Opacity = 0.5;
        }
        private void PanelIconClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string name = ((Image)sender).Name;
            switch (name)
            {
                case "stickbuttonIcon":
                    break;
                case "settingsIcon":
                    // Asks the overlay to show the box settings window if none exists, and passes
                    // false when one is already open.
                    if (Status.overlay.boxSettingsWindow != null)
                    {
                        Status.overlay.ShowBoxSettingsWindow(false, "menu16", "");
                    } else
                    {
                        Status.overlay.ShowBoxSettingsWindow(true, "menu16", "");
                    }
                    break;
                case "minimizebuttonIcon":
                    WindowState = WindowState.Minimized;
                    break;
            }
        }

        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// The stored coordinates are what the constructor reads back when the next instance opens.
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            Status.wiral_window_top = Top;
            Status.wiral_window_left = Left;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Key presses and releases go to the same overlay handler, which is told which one
            // happened through the event args.
            Status.overlay.Window_Key(sender, e);
        }
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            Status.overlay.Window_Key(sender, e);
        }

        private void btn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // These handlers use the window kept by WiralLiteHelper rather than this instance, so
            // they assume it is the window on screen.
            switch (((Button)sender).Name)
            {
                case "moveback_btn":
                    // The target slider is hidden during a manual move and shown again by
                    // btn_MouseUp.
                    WiralLiteHelper.Window.setPositionSlider.Visibility = Visibility.Hidden;
                    // Back sends target 0 and forward sends -1, each at the current set speed; the
                    // unit keeps moving until the button is released.
                    WiralLiteHelper.Move(0, (short)WiralLiteHelper.Window.setSpeedSlider.Value);
                    break;
                case "movefwd_btn":
                    WiralLiteHelper.Window.setPositionSlider.Visibility = Visibility.Hidden;
                    WiralLiteHelper.Move(-1, (short)WiralLiteHelper.Window.setSpeedSlider.Value);
                    break;
                case "stop_btn":
                    WiralLiteHelper.Move(0, 0);
                    break;
            }
            
        }
        private void btn_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing any of the three buttons sends Move(0, 0) and shows the target slider
            // again, so a move lasts only while the button is held.
            switch (((Button)sender).Name)
            {
                case "moveback_btn":
                case "movefwd_btn":
                case "stop_btn":
                    WiralLiteHelper.Move(0, 0);
                    WiralLiteHelper.Window.setPositionSlider.Visibility = Visibility.Visible;

                    break;
                
            }
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The current set speed is sent together with the new tic-tac state.
            WiralLiteHelper.SetTicTacMode(((CheckBox)sender).IsChecked.Value, (short)setSpeedSlider.Value);
        }
        
    }
}
