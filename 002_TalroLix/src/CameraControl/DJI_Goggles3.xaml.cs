/*
 * Hosts the camera view inside a player window. It shows an instructions overlay for five seconds
 * after loading and shows or hides a no-video overlay based on text telemetry. Parse splits the
 * comma-separated tag=value text on the UI dispatcher and records the time of arrival in the
 * shared Status. ParseBinary records only that time. The instructions timer is created on load and
 * is stopped and disposed either when it fires or in Close, which Unloaded calls.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Timers;

namespace TalroLix.CameraControl
{
	/// <summary>
	/// Interaktionslogik für DJI_Goggles3.xaml
	/// </summary>
	public partial class DJI_Goggles3 : UserControl, CameraControlInterface
	{
		public enum TelemetryTypes : int
		{
			BINARY_TELEMETRY1,
			BINARY_TELEMETRY2,
		}

		public PlayerWindow player;
		/// <summary>
		/// Uses a dot as the decimal separator, set in the constructor, so numbers format the same
		/// under any culture.
		/// </summary>
		private System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();

		/// <summary>
		/// This is null whenever no countdown is pending. Both the Elapsed handler and Close test
		/// it before stopping and disposing.
		/// </summary>
		private System.Timers.Timer instructionsTimer = null;

		public DJI_Goggles3(PlayerWindow player)
		{
			this.player = player;
			InitializeComponent();
			nfi.NumberDecimalSeparator = ".";
		}



		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			player.Cursor = Cursors.SizeAll;

			instructions_block.Visibility = Visibility.Visible;
			// The flag goes into the shared Status so other code can see that the overlay is up.
			Status.instructions_shown = true;

			instructionsTimer = new System.Timers.Timer(5000); // Set interval to 5000 ms (5 seconds)
			instructionsTimer.Elapsed += new System.Timers.ElapsedEventHandler(InstructionsTimer_Elapsed);
			instructionsTimer.Start();
		}

		private void InstructionsTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Stopping and disposing here makes the countdown fire only once. Clearing the field
			// lets a later Close skip it.
			if (instructionsTimer != null)
			{
				instructionsTimer.Stop();
				instructionsTimer.Dispose();
				instructionsTimer = null;
			}

			// Elapsed runs on a thread-pool thread, so the visibility change is marshalled to the
			// UI dispatcher.
			Application.Current.Dispatcher.Invoke(() =>
			{
				instructions_block.Visibility = System.Windows.Visibility.Hidden;
			});
		}


		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
			e.Handled = true;
		}



		public void Parse(byte[] data)
		{
			if (data == null)
				return;
			if (data.Length == 0)
				return;



			// The time is recorded before parsing, so any non-empty payload counts as fresh
			// telemetry even if no tag matches.
			Status.cameraTelemetryTimestamp = Network.GetTimestamp();

			Application.Current.Dispatcher.Invoke(() =>
			{
				// For example, "video_active=1,x=2" yields "video_active=1" and "x=2", and each is
				// then split on '='.
				string[] lines = Encoding.ASCII.GetString(data).Split(','); ;
				foreach (string l in lines)
				{
					if (string.IsNullOrEmpty(l))
						continue;

					string[] values = l?.Split('=');
					// Entries without '=' are skipped. For "a=b=c", the tag is "a" and the value
					// is "b".
					if (values.Length < 2)
						continue;

					// Parse each line data
					string tag = values[0];
					string value = values[1];



					if (tag == "video_active")
					{
						// While the instructions are visible, the no-video overlay stays hidden so
						// it does not cover them. Otherwise "1" collapses it and any other value
						// shows it.
						if (instructions_block.Visibility != Visibility.Visible)
						{
							if (value == "1")
							{
								no_video_block.Visibility = Visibility.Collapsed;
							}
							else
							{
								no_video_block.Visibility = Visibility.Visible;
							}
						}
						else
						{
							no_video_block.Visibility = Visibility.Hidden;
						}
					}
				}
			});
		}



		public void ParseBinary(byte[] data)
		{
			// Binary payloads are not decoded here. They only refresh the telemetry time.
			Status.cameraTelemetryTimestamp = Network.GetTimestamp();
		}

		private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
		{
			string buttonName = ((Image)sender).Name;
		}






		public void ShowCameraSettings()
		{
			ToggleSettingsWindow();
		}

		// Settings window

		private void ToggleSettingsWindow()
		{
		}

		private void SettingsWindow_onClosed()
		{

		}





		private void ActionButton_Click(object sender, RoutedEventArgs e)
		{
			string name = ((System.Windows.Controls.Button)sender).Name;
		}

		private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ComboBox cb = ((System.Windows.Controls.ComboBox)sender);

			string val = "";
			try
			{
				// If nothing is selected, or the item is not a ComboBoxItem, the expression throws
				// and val stays "".
				val = ((System.Windows.Controls.ComboBoxItem)cb.SelectedItem).Content.ToString();
			}
			catch
			{
			}

			string name = ((System.Windows.Controls.ComboBox)sender).Name;
		}

		private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			string name = ((System.Windows.Controls.Slider)sender).Name;
		}

		private void ActionSlider_MouseEnter(object sender, MouseEventArgs e)
		{
		}

		private void ActionSlider_MouseLeave(object sender, MouseEventArgs e)
		{
		}


		private void ShowMainGrid(bool state)
		{
			// Dispatching lets callers on any thread toggle the grid.
			Application.Current.Dispatcher.Invoke(() =>
			{
				maingrid.Visibility = state ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			});
		}

		private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
		}

		public void Close()
		{
			// Close can run more than once, because the null check skips a timer that has already
			// been disposed.
			if (instructionsTimer != null)
			{
				instructionsTimer.Stop();
				instructionsTimer.Dispose();
				instructionsTimer = null;
			}
		}

		private void Border_MouseDown(object sender, MouseButtonEventArgs e)
		{
			string name = ((System.Windows.Controls.Border)sender).Name;

			if (name == "instructions_block")
			{
				// Clicking the overlay hides it early. The pending timer later sets Hidden again,
				// which leaves it unchanged.
				instructions_block.Visibility = System.Windows.Visibility.Hidden;
			}
		}

		public void ShowAutoMovementStatus(bool state, byte index, byte total, byte nearest)
		{
		}

		public void onMouseMoveUniversal(int X, int Y, uint button)
		{
		}

		public void onMouseDownUniversal(int X, int Y, uint button)
		{
		}

		public void onMouseUpUniversal(int X, int Y, uint button)
		{
		}

		public void onMouseWheelUniversal(int Rotation)
		{
		}

		public void ParseKey(CustomKey key, KeyEventArgs args)
		{
		}
	}
}
