/*
 * Floating panel that shows the decoded gimbal status and turns button clicks into gimbal commands
 * through BtGimbalHelper. ShowStatus is queued to the UI dispatcher, so any thread can call it,
 * and it reads the status fields when the queued delegate runs, not when it is called. Closing is
 * cancelled so the instance created by BtGimbalHelper.Init can be hidden and shown again. Its
 * position is saved into Status on every move and restored in the constructor. Key events are
 * passed to the overlay's Window_Key handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;

namespace TalroLix
{
    /// <summary>
    /// Interaction logic for BtGimbalWindow.xaml
    /// </summary>
    public partial class BtGimbalWindow : Window
    {
		private bool loaded = false;

        public BtGimbalWindow()
        {
            InitializeComponent();
            // -1 in either saved coordinate means no position was stored, so the window keeps its
            // default placement.
            if (Status.bt_gimbal_window_top != -1 && Status.bt_gimbal_window_left != -1)
			{
				this.Top = Status.bt_gimbal_window_top;
				this.Left = Status.bt_gimbal_window_left;
			}
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded) return;
            loaded = true;
        }

        private void Grid_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling keeps the window object usable, so BtGimbalHelper can call Show on it
            // again after a Hide.
            e.Cancel = true;
        }

		public void ShowStatus(BtGimbalStatus status)
		{
			System.Windows.Application.Current.Dispatcher.BeginInvoke(new ThreadStart(delegate
			{
			    // state
				if (status.device_connected)
				{
					controls_block_searching.Visibility = Visibility.Collapsed;
					controls_block.Visibility = Visibility.Visible;
				}
				else
				{
					controls_block.Visibility = Visibility.Collapsed;
					controls_block_searching.Visibility = Visibility.Visible;
				}
					
				// battery
				battery_field.Text = status.battery_level.ToString() + "%";
				// Levels below 15 are red: 14 shows red and 15 shows light green.
				if (status.battery_level < 15)
				{
					battery_field.Foreground = System.Windows.Media.Brushes.Red;
				}
				else
				{
					battery_field.Foreground = System.Windows.Media.Brushes.LightGreen;
				}
				
				// position
				position_field.Text = status.pan.ToString("F0", Status.nfi) + " " + status.tilt.ToString("F0", Status.nfi) + " " + status.roll.ToString("F0", Status.nfi);
				model_name.Text = status.device_model_str;
				
				// modes
				switch ((Types.GimbalType)status.gimbal_app_type)
				{
					case Types.GimbalType.APP_GIMBAL_ZHIYUN_RIDER_M:
						mode_button1.Content = "Follow";
						mode_button2.Content = "Lock";
						mode_button3.Content = "Full";
						break;
					case Types.GimbalType.APP_GIMBAL_DJI_RONIN_SC:
						mode_button1.Content = "M1";
						mode_button2.Content = "M2";
						mode_button3.Content = "M3";
						break;
				}
				// The mode index highlights the matching button. Values other than 0 to 2,
				// possible because the mode is four bits, leave all three colours unchanged.
				switch (status.mode)
				{
					case 0:
						mode_button1.Foreground = System.Windows.Media.Brushes.Yellow;
						mode_button2.Foreground = System.Windows.Media.Brushes.Gray;
						mode_button3.Foreground = System.Windows.Media.Brushes.Gray;
						break;
					case 1:
						mode_button1.Foreground = System.Windows.Media.Brushes.Gray;
						mode_button2.Foreground = System.Windows.Media.Brushes.Yellow;
						mode_button3.Foreground = System.Windows.Media.Brushes.Gray;
						break;
					case 2:
						mode_button1.Foreground = System.Windows.Media.Brushes.Gray;
						mode_button2.Foreground = System.Windows.Media.Brushes.Gray;
						mode_button3.Foreground = System.Windows.Media.Brushes.Yellow;
						break;
				}
				mode_orientation_locked.Foreground = status.orientation_lock ? System.Windows.Media.Brushes.Yellow : System.Windows.Media.Brushes.Gray;
			} ));
		}

        private void WindowButtonIcon_MouseMove(object sender, MouseEventArgs e)
        {
			Image image = (Image)sender;
			image.Opacity = 1f;
        }
        private void WindowButtonIcon_MouseLeave(object sender, MouseEventArgs e)
        {
			Image image = (Image)sender;
			image.Opacity = 0.5f;
        }
        private void PanelIconClicked(object sender, MouseButtonEventArgs e)
        {
            Image image = (Image)sender;
            string name = image.Name;
            switch (name)
            {
                case "stickbuttonIcon":
                    break;
                case "minimizebuttonIcon":
                    this.WindowState = WindowState.Minimized;
                    break;
				case "settingsIcon":
					if (Status.overlay.boxSettingsWindow != null)
					{
						Status.overlay.ShowBoxSettingsWindow(false, "menu11", "");
					}
					else
					{
						Status.overlay.ShowBoxSettingsWindow(true, "menu11", "");
					}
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

		private void Window_LocationChanged(object sender, System.EventArgs e)
		{
			// Stored on every move so a window created later by BtGimbalHelper.Init reopens at the
			// same place.
			Status.bt_gimbal_window_top = this.Top;
			Status.bt_gimbal_window_left = this.Left;
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			Status.overlay.Window_Key(sender, e);
		}

		private void Window_KeyUp(object sender, KeyEventArgs e)
		{
			Status.overlay.Window_Key(sender, e);
		}

		private void btn_MouseDown(object sender, MouseButtonEventArgs e)
        {
			Button button = (Button)sender;
		}
        
		private void btn_MouseUp(object sender, MouseButtonEventArgs e)
        {
			Button button = (Button)sender;
		}
		
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Button button = (Button)sender;
			switch (button.Name)
			{
				case  "reset_button":
					BtGimbalHelper.GimbalRecenter();
					break;
				case  "selfie_button":
					BtGimbalHelper.GimbalSelfie();
					break;
				// Button order maps to the mode strings "0" to "2", the same indices ShowStatus
				// uses for highlighting.
				case  "mode_button1":
					BtGimbalHelper.GimbalSetMode("0");
					break;
				case  "mode_button2":
					BtGimbalHelper.GimbalSetMode("1");
					break;
				case  "mode_button3":
					BtGimbalHelper.GimbalSetMode("2");
					break;
				case  "mode_orientation_locked":
					string state = "unlock";
					// The lock state is read back from the colour ShowStatus set. Grey means
					// unlocked, so the click requests a lock, and any other colour requests an
					// unlock. The test compares against the same shared Brushes.Gray instance that
					// ShowStatus assigns.
					if (button.Foreground == System.Windows.Media.Brushes.Gray)
					{
						state = "lock";
	               	}
					BtGimbalHelper.GimbalSetOrientationLock(state);
					break;
			}
		}
    }
}
