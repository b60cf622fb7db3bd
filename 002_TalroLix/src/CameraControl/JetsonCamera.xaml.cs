/*
 * Shows camera telemetry and turns mouse drags, arrow keys and record buttons into commands sent
 * through NetworkHelper. Text telemetry is a leading byte followed by comma-separated key=value
 * pairs; Parse writes them into labels on the UI thread and hands the same pairs to an open
 * settings window. Binary telemetry and a 500 ms timer both read the recording state from
 * Status.overlay to switch the record buttons and blink the indicator. Pointer and key handlers
 * share the drag anchor and per-axis speed fields and send signed 16-bit pan/tilt speeds as
 * PACKTYPE_MOUSEMOVE packets. Close must run (Unloaded calls it) to stop the timer.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Net.Sockets;
using System.Timers;
using System.Windows.Interop;
using System.Reflection.Emit;

namespace TalroLix.CameraControl
{
	public partial class JetsonCamera : UserControl, CameraControlInterface
	{
		/// <summary>
		/// Packet type passed first to SendBinaryCommand by every pan/tilt speed command here,
		/// whether from mouse drags, mouse release or keys.
		/// </summary>
		const int PACKTYPE_MOUSEMOVE = 5;

		public enum TelemetryTypes
		{
			BINARY_TELEMETRY1 = 0,
			BINARY_TELEMETRY2 = 1,
		};

		public enum MoveType
		{
			NONE,
			ABSOLUTE,
			RELATIVE,
		}

		/// <summary>
		/// Elapsed runs on a thread-pool thread, so its handler marshals UI work through the
		/// Dispatcher; set to null by Close.
		/// </summary>
		System.Timers.Timer rectimer = null;

		/// <summary>
		/// Forces '.' as the decimal separator in bitrate text whatever the current culture is.
		/// </summary>
		NumberFormatInfo nfi = new NumberFormatInfo();

		public PlayerWindow player;
		JetsonCameraSettingsWindow settingsWindow;

		MoveType mouseMoveType = MoveType.RELATIVE;
		MoveType prevMouseMoveType = MoveType.RELATIVE;
		/// <summary>
		/// True from construction until Loaded and while Parse writes controls, so change handlers
		/// ignore values set by code.
		/// </summary>
		bool UI_locked = true;

		public bool recordActive = false;

		/// <summary>
		/// Holds the slider under the pointer, set on MouseEnter and cleared on MouseLeave.
		/// </summary>
		FormattedSlider Slider_locked;

		/// <summary>
		/// Drag anchor; 0 on an axis means no anchor, so a press at exactly X=0 or Y=0 leaves that
		/// axis unanchored and drags do nothing.
		/// </summary>
		double startX = 0.0;
		double startY = 0.0;

		/// <summary>
		/// Last mouse speeds sent, so a move that yields the same pair sends no packet.
		/// </summary>
		short prev_value1 = 0;
		short prev_value2 = 0;

		/// <summary>
		/// Kept per axis so a key event on one axis resends the other axis's current speed in the
		/// same packet.
		/// </summary>
		double pan_speed_keyboard = 0.0;
		double tilt_speed_keyboard = 0.0;

		public JetsonCamera(PlayerWindow player)
		{
			this.player = player;

			InitializeComponent();

			// A 500 ms period makes the recording indicator toggle twice a second.
			rectimer = new System.Timers.Timer(500);
			rectimer.Elapsed += Rectimer_Elapsed;
			rectimer.Start();

			nfi.NumberDecimalSeparator = ".";
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			UI_locked = false;         
		}

		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Invoke is synchronous, so the caller's thread waits until the labels are updated.
		/// </summary>
		public void Parse(byte[] data)
		{
			Status.cameraTelemetryTimestamp = Network.GetTimestamp();

			Application.Current.Dispatcher.Invoke((Action)(() =>
			{
				UI_locked = true;

				// Byte 0 is skipped; the rest is read as ASCII, so data must hold at least one
				// byte.
				var msg = System.Text.Encoding.ASCII.GetString(data, 1, data.Length - 1);
				var _params = msg.Split(',');

				foreach(var param in _params)
				{
					var pair = param?.Split('=');
					// Entries without '=' are skipped; for "a=b=c" the value is "b" and the rest
					// is dropped.
					if (pair.Length >= 2)
					{
						var key = pair[0];
						var value = pair[1];

						switch(key)
						{
							case "camera_model":
								value_camera_model.Text = value;
								break;

							case "resolution":
								value_resolution.Text = value;
								break;

							case "fps":
								// A frame rate of 0 is shown as "auto".
								if (value == "0") value = "auto";
								value_fps.Text = value;
								break;

							case "codec":
								value_codec.Text = value;
								break;

							case "bitrate":
								try
								{
									// 800000 gives "800Kb/s" and 2500000 gives "2.5Mb/s"; text
									// that does not convert leaves the previous label.
									uint v = Convert.ToUInt32(value); // bits/s

									if(v < 1000000)
									{
										var disp = ((double)v / 1000).ToString("F0", nfi) + "Kb/s";
										value_bitrate.Text = disp;
									} else
									{
										var disp = ((double)v / 1000000).ToString("F1", nfi) + "Mb/s";
										value_bitrate.Text = disp;
									}

								} catch { }
								break;

							case "wb":
								value_wbmode.Text = value;
								break;
						}
					}
				}

				UI_locked = false;

				// Runs after UI_locked is cleared, so the window applies the same pairs under its
				// own lock.
				if (this.settingsWindow != null) settingsWindow.Parse(_params);
			}));

		}

		/// <summary>
		/// data[1] selects the telemetry type and data[2] == 1 means the camera is active;
		/// recording details come from Status.overlay, not from the packet.
		/// </summary>
		public void ParseBinary(byte[] data)
		{
			Status.cameraTelemetryTimestamp = Network.GetTimestamp();

			if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY1)
			{
				bool camera_active = (data[2] == 1);
				recordActive = Status.overlay.onboardRecordingState.Active;

				Application.Current.Dispatcher.Invoke((Action)(() =>
				{
					if (camera_active)
					{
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
						// FreeSpace is divided by 1000, so 12345 shows as "12.35 GB".
						value_sdfree.Text = (Status.overlay.onboardRecordingState.FreeSpace / 1000.0).ToString("F2", Status.nfi) + " GB";
						value_rectime.Text = Status.overlay.onboardRecordingState.DurationString;
					} else
					{
						record_start_image.Visibility = Visibility.Hidden;
						record_stop_image.Visibility = Visibility.Hidden;
					}

				}));
			}
		}

		/// <summary>
		/// Commands are a '!' followed by a JSON object, chosen by the clicked image's name.
		/// </summary>
		void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
		{
			string name = ((Image)sender).Name;

			switch (name)
			{
				case "record_start_image":

					var request = "!{\"cmd\":\"record\",\"param\":\"start\"}";
					NetworkHelper.SendString(request);

					break;
					
				case "record_stop_image":

					request = "!{\"cmd\":\"record\",\"param\":\"stop\"}";
					NetworkHelper.SendString(request);

					break;
			}

		}

		public void ShowCameraSettings()
		{
			ToggleSettingsWindow();
		}

		/// <summary>
		/// Closing here also raises the window's onClosed, which clears the field again.
		/// </summary>
		private void ToggleSettingsWindow()
		{
			if (settingsWindow == null)
			{
				settingsWindow = new JetsonCameraSettingsWindow();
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

		private void SettingsWindow_onClosed() 
		{
			settingsWindow = null;
		}

		private void ActionButton_Click(object sender, RoutedEventArgs e)
		{
			var name = ((Button)sender).Name;
		}

		private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Returns while Parse is writing controls or before the control has loaded.
			if (this.UI_locked) return;

			ComboBox c = (ComboBox)sender;

			string value = null;
			try
			{
				value = ((ComboBoxItem)c.SelectedItem).Content.ToString();
			}
			catch (Exception ex) { }

			string name = c.Name;
		}

		private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (this.UI_locked) return;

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
		/// Reads the recording state on the timer thread before switching to the UI thread.
		/// </summary>
		private void Rectimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			recordActive = Status.overlay.onboardRecordingState.Active;

			Application.Current.Dispatcher.Invoke((Action)(() =>
			{
				if (recordActive)
				{
					// While recording, each tick flips the indicator, so it blinks with a 1 s
					// cycle.
					rec_circle.Visibility = (rec_circle.Visibility == Visibility.Visible) ? Visibility.Hidden : Visibility.Visible;
				} else
				{
					if (rec_circle.Visibility != Visibility.Hidden) rec_circle.Visibility = Visibility.Hidden;
				}

			}));
		}

		private void ShowMainGrid(bool state)
		{
			Application.Current.Dispatcher.Invoke((Action)(() =>
			{
				maingrid.Visibility = (state) ? Visibility.Visible : Visibility.Collapsed;
			}));
		}

		/// <summary>
		/// Any change in visibility, shown or hidden, closes the settings window.
		/// </summary>
		private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (this.settingsWindow != null)
			{
				settingsWindow.Close();
				settingsWindow = null;
			}
		}

		/// <summary>
		/// The null check makes a repeated Close do nothing.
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
			// Pointer positions over the right control block drop the anchor, so no drag continues
			// there.
			if (X > (Status.overlay.Width - this.ControlBlockRight.ActualWidth))
			{
				// not in area for mouse moves
				startX = 0.0;
				startY = 0.0;
				return;
			}

			// Needs a pressed button and an anchor on both axes.
			if (button > 0 && startX != 0 && startY != 0)
			{
				// relative move
				double rangex = 200;
				double rangey = 200;

				double speedx = 0.5;
				double speedy = 0.5;

				double offsetx = (double)(X - startX);
				double offsety = (double)(Y - startY);                

				// Speed is half the offset over 200 px: X 80 px right of the anchor gives vx 0.2
				// and relx (short)(0.2*65535) = 13107.
				double vx = speedx * offsetx / rangex;
				double vy = speedy * offsety / rangey;

				// Clamping at ±0.5 keeps the scaled value inside short: 0.5*65535 = 32767.5
				// truncates to 32767.
				if (vx > 0.5) vx = 0.5;
				if (vx < -0.5) vx = -0.5;
				if (vy > 0.5) vy = 0.5;
				if (vy < -0.5) vy = -0.5;

				short relx = (short)(vx * 65535.0);
				// Y is negated so dragging upward gives a positive tilt speed.
				short rely = (short)(-vy * 65535.0);

				if (prev_value1 != relx || prev_value2 != rely)
				{
					prev_value1 = relx;
					prev_value2 = rely;

					NetworkHelper.SendBinaryCommand(JetsonCamera.PACKTYPE_MOUSEMOVE, 0, relx, rely, 0);
				}
			}
		}

		public void onMouseDownUniversal(int X, int Y, uint button)
		{
			// Any press closes an open settings window first.
			if (this.settingsWindow != null)
			{
				ToggleSettingsWindow();
			}

			if (X > (Status.overlay.Width - this.ControlBlockRight.ActualWidth))
			{
				startX = 0.0;
				startY = 0.0;
				return;
			}

			// An anchor already set is kept, so only the first press of a drag sets it.
			if (startX == 0) startX = X;
			if (startY == 0) startY = Y;
		}

		public void onMouseUpUniversal(int X, int Y, uint button)
		{
			// Releasing clears the anchor and sends a zero-speed packet to stop movement.
			startX = 0.0;
			startY = 0.0;

			NetworkHelper.SendBinaryCommand(JetsonCamera.PACKTYPE_MOUSEMOVE, 0, 0, 0, 0);
		}

		public void onMouseWheelUniversal(int Rotation)
		{
		}

		/// <summary>
		/// Key repeats are ignored; a press sets ±0.1 on its axis, giving (short)(0.1*65535) =
		/// 6553, and a release sets it back to 0. Right and up are positive, left and down
		/// negative.
		/// </summary>
		public void ParseKey(CustomKey key, KeyEventArgs args)
		{
			switch (key)
			{
				case CustomKey.MOVE_LEFT:
					if (!args.IsRepeat)
					{
						if (args.IsDown)
						{
							pan_speed_keyboard = -0.1;
						} else
						{
							pan_speed_keyboard = 0.0;
						}

						short pan_speed = (short)(pan_speed_keyboard * 65535.0);
						short tilt_speed = (short)(tilt_speed_keyboard * 65535.0);
						NetworkHelper.SendBinaryCommand(JetsonCamera.PACKTYPE_MOUSEMOVE, 0, pan_speed, tilt_speed, 0);
					}
					break;

				case CustomKey.MOVE_RIGHT:
					if (!args.IsRepeat)
					{
						if (args.IsDown)
						{
							pan_speed_keyboard = 0.1;
						} else
						{
							pan_speed_keyboard = 0.0;
						}

						short pan_speed = (short)(pan_speed_keyboard * 65535.0);
						short tilt_speed = (short)(tilt_speed_keyboard * 65535.0);
						NetworkHelper.SendBinaryCommand(JetsonCamera.PACKTYPE_MOUSEMOVE, 0, pan_speed, tilt_speed, 0);
					}
					break;

				case CustomKey.MOVE_UP:
					if (!args.IsRepeat)
					{
						if (args.IsDown)
						{
							tilt_speed_keyboard = 0.1;
						} else
						{
							tilt_speed_keyboard = 0.0;
						}

						short pan_speed = (short)(pan_speed_keyboard * 65535.0);
						short tilt_speed = (short)(tilt_speed_keyboard * 65535.0);
						NetworkHelper.SendBinaryCommand(JetsonCamera.PACKTYPE_MOUSEMOVE, 0, pan_speed, tilt_speed, 0);
					}
					break;

				case CustomKey.MOVE_DOWN:
					if (!args.IsRepeat)
					{
						if (args.IsDown)
						{
							tilt_speed_keyboard = -0.1;
						} else
						{
							tilt_speed_keyboard = 0.0;
						}
						short pan_speed = (short)(pan_speed_keyboard * 65535.0);
						short tilt_speed = (short)(tilt_speed_keyboard * 65535.0);
						NetworkHelper.SendBinaryCommand(JetsonCamera.PACKTYPE_MOUSEMOVE, 0, pan_speed, tilt_speed, 0);
					}
					break;
			}
		}

	}
}
