/*
 * Control panel for a remote camera and its gimbal. It turns incoming telemetry into on-screen
 * readouts, and it turns button clicks, slider drags, keys and mouse drags into commands sent
 * through NetworkHelper. Text telemetry reaches Parse as comma-separated name=value pairs, and
 * binary telemetry reaches ParseBinary. Both methods hop to the UI thread with Dispatcher.Invoke
 * and raise UI_locked, so control handlers ignore the value changes that the telemetry causes.
 * Discrete actions go out as '!'-prefixed JSON strings; continuous pan and tilt go out as
 * SendBinaryCommand(5, 0, pan, tilt). An open settings window also receives the radio fields, and
 * Close stops both timers and detaches the joystick handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Management;
using System.Threading;
using Newtonsoft.Json;
using SharpDX.XInput;
using System.Windows.Threading;
using System.Net.Sockets;
using TalroLix.CameraControl;
using System.Text;
using System.Net.NetworkInformation;
using Point = System.Windows.Point;
using System.Windows.Media.Imaging;
using System.Globalization;
using System.Windows.Media.Animation;
using System.Timers;

namespace TalroLix.CameraControl
{
	public partial class DJI_Sdr : UserControl, CameraControlInterface
	{
		/// <summary>
		/// Mouse-drag modes. Each value, including NONE and ABSOLUTE, ends up in the relative
		/// branch, because the mouse handlers' only case shares its label with default.
		/// </summary>
		public enum MoveType
		{
			NONE = 0,
			ABSOLUTE = 1,
			RELATIVE = 2
		}

		/// <summary>
		/// Fires every 500 ms on a thread-pool thread and blinks rec_circle while recording. It is
		/// created in the constructor and disposed in Close.
		/// </summary>
		private System.Timers.Timer rectimer;
		/// <summary>
		/// One-shot timer that hides the instructions overlay 5 s after the first load. It stays
		/// null when the overlay has already been shown once.
		/// </summary>
		private System.Timers.Timer instructionsTimer;

		NumberFormatInfo nfi = new NumberFormatInfo();

		/// <summary>
		/// Owner window; it becomes the settings window's Owner.
		/// </summary>
		public  PlayerWindow player;
		/// <summary>
		/// Non-null only while the settings window is open. Parse forwards radio and channel fields
		/// to it, and it is reset to null when the window closes itself.
		/// </summary>
		DJI_SDR_SettingsWindow settingsWindow = null;

		/// <summary>
		/// Mouse position where the current drag began. A value of 0 means there is no anchor, so a
		/// press exactly at X = 0 or Y = 0 cannot start a drag.
		/// </summary>
		private double startX = 0, startY = 0;
		/// <summary>
		/// Keyboard pan and tilt speeds, kept separately so that holding a pan key and a tilt key
		/// together sends both in one command.
		/// </summary>
		private double pan_speed_keyboard = 0, tilt_speed_keyboard = 0;

		/// <summary>
		/// Last pan and tilt values sent by a mouse drag. A move that yields the same pair sends
		/// nothing.
		/// </summary>
		private short prev_value1 = 0, prev_value2 = 0;

		/// <summary>
		/// Set by the "battery_charging" telemetry field and read when the "battery_level" field is
		/// coloured.
		/// </summary>
		public bool battery_charging = false;

		private byte upside_down = 0;

		/// <summary>
		/// Driven by the record byte in binary telemetry. It picks the record start or stop image
		/// and decides whether the recording dot blinks.
		/// </summary>
		public bool recordActive = false;
		public bool recordStatusShow = false;

		/// <summary>
		/// While true, slider and combo handlers return at once. This keeps values written by
		/// telemetry from being echoed back to the device as commands.
		/// </summary>
		bool UI_locked = true;

		public enum TelemetryTypes
		{
			BINARY_TELEMETRY1,
			BINARY_TELEMETRY2
		}

		/// <summary>
		/// Radio channel entry filled from the "channels_list" field. The entry for channel number
		/// n sits at index n - 1.
		/// </summary>
		public class ChannelInfo
		{
			public byte id;
			public int freq;
			public int level;
		}

		/// <summary>
		/// 32 entries, so only channel numbers 1 to 32 can be stored.
		/// </summary>
		private ChannelInfo[] channelInfo;

		public enum MotorTypes
		{
			Focus,
			Iris,
			Zoom
		}

		/// <summary>
		/// Per-motor state decoded from binary telemetry. percentage is the motor position, 0 to
		/// 100 after dividing by 100.
		/// </summary>
		public class MotorInfo
		{
			public bool available;
			public bool endpoints_done;
			public double percentage;
		}

		/// <summary>
		/// Indexed by (int)MotorTypes: Focus 0, Iris 1, Zoom 2.
		/// </summary>
		private MotorInfo[] motorInfo = new MotorInfo[3];

		/// <summary>
		/// Slider currently under the mouse pointer, or null. Telemetry does not move this slider,
		/// and only this slider sends motor commands.
		/// </summary>
		FormattedSlider Slider_locked = null;

		MoveType mouseMoveType = MoveType.RELATIVE;
		MoveType prevMouseMoveType = MoveType.RELATIVE;

		/// <summary>
		/// Side panel that is shown when the pointer nears the right edge of the overlay; see
		/// onMouseMoveUniversal.
		/// </summary>
		PanelControl sidePanel;


		/// <summary>
		/// Allocates every channel and motor entry before telemetry can arrive, so the parsers
		/// never index a null slot. It also starts the blink timer at once and subscribes to the
		/// joystick trigger event, which Close later removes.
		/// </summary>
		public DJI_Sdr(PlayerWindow player)
		{
			this.player = player;
			InitializeComponent();

			channelInfo = new ChannelInfo[32];
			for (int i = 0; i < channelInfo.Length; i++)
			{
				channelInfo[i] = new ChannelInfo();
			}

			for (int i = 0; i < motorInfo.Length; i++)
			{
				motorInfo[i] = new MotorInfo();
			}

			rectimer = new System.Timers.Timer(500);
			rectimer.Elapsed += Rectimer_Elapsed;
			rectimer.Start();

			Joystick.onTriggerChanged += Joystick_onTriggerChanged;

			nfi.NumberDecimalSeparator = ".";

			sidePanel = new PanelControl(PanelControl.Type.Vertical, 150, 20, ControlBlockRight);
			sidePanel.donthide = false;
		}

		/// <summary>
		/// The instructions overlay appears only on the first load while Status.instructions_shown
		/// is false. The flag is set right away, so a later load skips the overlay even if it was
		/// dismissed early.
		/// </summary>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			UI_locked = true;
			UI_locked = false;

			player.Cursor = Cursors.Arrow;

			if (Status.instructions_shown == false)
			{
				instructions_block.Visibility = Visibility.Visible;
				Status.instructions_shown = true;

				instructionsTimer = new System.Timers.Timer(5000);
				instructionsTimer.Elapsed += InstructionsTimer_Elapsed;
				instructionsTimer.Start();
			}
		}

		/// <summary>
		/// Unloading runs the same teardown as an explicit Close.
		/// </summary>
		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Runs on a timer thread. The timer is disposed first so the overlay hides only once, and
		/// the Visibility change is marshalled to the UI thread.
		/// </summary>
		private void InstructionsTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (instructionsTimer != null)
			{
				instructionsTimer.Stop();
				instructionsTimer.Dispose();
				instructionsTimer = null;
			}

			Application.Current.Dispatcher.Invoke(() =>
			{
				instructions_block.Visibility = Visibility.Hidden;
			});
		}

		/// <summary>
		/// Parses "num:x:freq:level" entries separated by ';'. The second field is ignored, and
		/// empty entries such as a trailing ';' are skipped. For example, "3:a:5800:70" sets
		/// channelInfo[2] to id 3, freq 5800 and level 70.
		/// </summary>
		private void ParseChannelsList(string text)
		{
			// A bad entry (non-numeric text, too few fields, or channel 0 or above 32) throws and
			// ends the loop. Entries parsed before it keep their new values, and later ones keep
			// the old values.
			try
			{
				string[] chlist = text.Split(';');

				for (int i = 0; i < chlist.Length; i++)
				{
					if (string.IsNullOrEmpty(chlist[i]) == false)
					{
						string[] ch_params = chlist[i].Split(':');

						byte num = byte.Parse(ch_params[0]);

						int freq = int.Parse(ch_params[2]);
						int level = int.Parse(ch_params[3]);

						channelInfo[num - 1].id = num;
						channelInfo[num - 1].freq = freq;
						channelInfo[num - 1].level = level;
					}
				}

			}
			catch
			{

			}
		}

		/// <summary>
		/// Handles a text telemetry packet. The timestamp is recorded on the calling thread, and
		/// the rest runs synchronously on the UI thread, so the caller waits until every field is
		/// applied.
		/// </summary>
		public void Parse(byte[] data)
		{
			Status.cameraTelemetryTimestamp = Network.GetTimestamp();

			Application.Current.Dispatcher.Invoke(() =>
			{
				// Stays raised while fields are written, so the ValueChanged and SelectionChanged
				// handlers that these writes trigger do nothing.
				UI_locked = true;

				// Fields are processed in packet order. A later field can use state set by an
				// earlier one, such as battery_charging or channelInfo.
				string str = System.Text.Encoding.ASCII.GetString(data);
				string[] array = str.Split(',');
				for (int i = 0; i < array.Length; i++)
				{
					// A pair without '=' has fewer than two parts and is skipped. A value that
					// itself contains '=' keeps only the text before its first '='.
					string[] array2 = array[i]?.Split('=');
					if (array2.Length < 2)
					{
						continue;
					}

					string paramName = array2[0];
					string paramValue = array2[1];

					switch (paramName)
					{
						case "camera_model":

							value_camera_model.Text = paramValue;

						break;

						case "rec_time":

							value_rectime.Text = paramValue;
							value_rectime2.Text = paramValue;

							// The second recording-time display shows only while recordActive is
							// true, and that flag comes from binary telemetry.
							if (recordActive == true)
							{
								if (value_rectime2.Visibility != Visibility.Visible)
								{
									value_rectime2.Visibility = Visibility.Visible;
								}
							}
							else
							{
								if (value_rectime2.Visibility != Visibility.Collapsed)
								{
									value_rectime2.Visibility = Visibility.Hidden;
								}
							}

						break;

						case "voltage":

							// Value arrives in millivolts. For example, "12600" shows as 12.6V. An
							// unparsable value or 0 hides both voltage fields.
							ushort value; 
							try
							{
								value = Convert.ToUInt16(paramValue);
							}
							catch
							{
								value = 0;
							}

							value_batteryvoltage.Text = ((double)(value / 1000.0)).ToString("F1") + "V";
							if (value > 0)
							{
								value_batteryvoltage.Visibility = Visibility.Visible;
							}
							else
							{
								value_batteryvoltage.Visibility = Visibility.Collapsed;
							}

							value_batteryvoltage2.Text = ((double)(value / 1000.0)).ToString("F1") + "V";
							if (value > 0)
							{
								value_batteryvoltage2.Visibility = Visibility.Visible;
							}
							else
							{
								value_batteryvoltage2.Visibility = Visibility.Collapsed;
							}

						break;

						case "current":

							short ua;
							try
							{
								// Out-of-range or non-numeric text becomes 0 mA instead of
								// aborting the packet.
								ua = Convert.ToInt16(paramValue);
							}
							catch
							{
								ua = 0;
							}

							value_batterycurrent.Text = ua.ToString() + "mA";

						break;

						case "charging":

							if (paramValue == "1")
							{
								value_batterycurrent_title.Visibility = Visibility.Visible;
							}
							else
							{
								value_batterycurrent_title.Visibility = Visibility.Collapsed;
							}

						break;


						// Green while charging, red at 15% or below, and white otherwise. The
						// charging state is the one left by the last "battery_charging" field, so
						// one that comes later in the same packet only affects the next update.
						case "battery_level":

							ushort blevel;
							try
							{
								blevel = Convert.ToUInt16(paramValue);
							}
							catch
							{
								blevel = 0;
							}

							if (battery_charging)
							{
								// Foreground is assigned only when it changes, which avoids
								// setting the property again on every packet.
								if (value_batterylevel.Foreground != Brushes.LightGreen)
								{
									value_batterylevel.Foreground = Brushes.LightGreen;
								}

								if (value_batterylevel2.Foreground != Brushes.LightGreen)
								{
									value_batterylevel2.Foreground = Brushes.LightGreen;
								}
							}
							else
							{
								if (blevel <= 15)
								{
									if (value_batterylevel.Foreground != Brushes.Red)
									{
										value_batterylevel.Foreground = Brushes.Red;
									}

									if (value_batterylevel2.Foreground != Brushes.Red)
									{
										value_batterylevel2.Foreground = Brushes.Red;
									}
								}
								else
								{
									if (value_batterylevel.Foreground != Brushes.White)
									{
										value_batterylevel.Foreground = Brushes.White;
									}

									if (value_batterylevel2.Foreground != Brushes.White)
									{
										value_batterylevel2.Foreground = Brushes.White;
									}
								}
							}

							// The raw text is shown even when it failed to parse, so the colour
							// may reflect 0 while the text shows something else.
							value_batterylevel.Text = paramValue + "%";
							value_batterylevel2.Text = paramValue + "%";

						break;

						case "battery_charging":

							if (paramValue == "1")
							{
								battery_charging = true;
							}
							else
							{
								battery_charging = false;
							}

							break;

						// Availability flag for the transmitter: "1" shows its block and any other
						// value collapses it. The gimbal and camera cases below follow the same
						// rule.
						case "tx_a":
							if (paramValue == "1")
							{
								tx_available_field.Text = "ok";
								tx_available_field.Foreground = Brushes.LightGreen;
								tx_block.Visibility = Visibility.Visible;
							}
							else
							{
								tx_available_field.Text = "no";
								tx_available_field.Foreground = Brushes.Orange;
								tx_block.Visibility = Visibility.Collapsed;
							}
							break;

						case "g_a":
							if (paramValue == "1")
							{
								gimbal_available_field.Text = "ok";
								gimbal_available_field.Foreground = Brushes.LightGreen;
								gimbal_block.Visibility = Visibility.Visible;
							}
							else
							{
								gimbal_available_field.Text = "no";
								gimbal_available_field.Foreground = Brushes.Orange;
								gimbal_block.Visibility = Visibility.Collapsed;
							}
							break;

						case "c_a":
							if (paramValue == "1")
							{
								camera_available_field.Text = "ok";
								camera_available_field.Foreground = Brushes.LightGreen;
								camera_block.Visibility = Visibility.Visible;
								camera_block2.Visibility = Visibility.Visible;
								camera_block3.Visibility = Visibility.Visible;
							}
							else
							{
								camera_available_field.Text = "no";
								camera_available_field.Foreground = Brushes.Orange;
								camera_block.Visibility = Visibility.Collapsed;
								camera_block2.Visibility = Visibility.Collapsed;
								camera_block3.Visibility = Visibility.Collapsed;
							}
							break;

						case "aperture":
							value_aperture.Text = "F/" + paramValue;
							break;

						case "shutter":
							value_shutter.Text = paramValue;

							break;

						case "iso":
							value_iso.Text = paramValue;

							break;

						// Fields that are shown only in the settings window; they are dropped
						// while it is closed.
						case "jd":
							if (settingsWindow != null)
							{
								settingsWindow.Parse(paramName, paramValue);
							}
							break;

						case "jp":
							if (settingsWindow != null)
							{
								settingsWindow.Parse(paramName, paramValue);
							}
							break;

						case "js":
							if (settingsWindow != null)
							{
								settingsWindow.Parse(paramName, paramValue);
							}
							break;

						case "rssi_rx":
							rssi_field.Text = paramValue + "%";
							if (settingsWindow != null)
							{
								settingsWindow.Parse(paramName, paramValue);
							}
							break;

						case "rssi_tx":
							if (settingsWindow != null)
							{
								settingsWindow.Parse(paramName, paramValue);
							}
							break;

						case "auto_channel":
							auto_channel_field.Text = paramValue == "1" ? "auto" : "";
							if (settingsWindow != null)
							{
								settingsWindow.Parse(paramName, paramValue);
							}
							break;

						// The level comes from channelInfo, so it is current only if
						// "channels_list" arrived earlier in this packet or in a previous one.
						// Otherwise it shows the default 0%.
						case "current_ch":
							current_channel_field.Text = paramValue;
							try
							{
								// Non-numeric text, or channel 0, throws and is swallowed, which
								// leaves the level field unchanged.
								byte ch_num = byte.Parse(paramValue);
								channel_level_field.Text = channelInfo[ch_num - 1].level.ToString() + "%";
							}
							catch
							{

							}
							if (settingsWindow != null)
							{
								settingsWindow.Parse(paramName, paramValue);
							}

							break;

						case "current_ch_freq":
							current_freq_field.Text = paramValue + " MHz";
							if (settingsWindow != null)
							{
								settingsWindow.Parse(paramName, paramValue);
							}

							break;

						case "channels_list":
							ParseChannelsList(paramValue);
							if (settingsWindow != null)
							{
								settingsWindow.Parse(paramName, paramValue);
							}

							break;

						case "novideo":
						case "noaudio":
							if (settingsWindow != null)
							{
								settingsWindow.Parse(paramName, paramValue);
							}
							break;
						case "":
							break;
						default:
							break;
					}
				}

				// Cleared inside the dispatched block, so handlers stay quiet until every field in
				// the packet is applied.
				UI_locked = false;
			});
		}

		/// <summary>
		/// Handles a binary telemetry packet. data[1] selects the type, and only type 0 is decoded.
		/// For that type UI_locked is set here on the calling thread and cleared inside the
		/// dispatched block; other packet types leave it as it is.
		/// </summary>
		public void ParseBinary(byte[] data)
		{
			Status.cameraTelemetryTimestamp = Network.GetTimestamp();

			byte cmd = data[1];

			if (cmd == 0)
			{
				UI_locked = true;
				// Телеметрия №1

				bool orientation_lock = data[2] == 1 ? true : false;

				// Значения углового положения камеры
				short srv_pan = (short)((short)data[3] + (short)(data[4] << 8));
				// Pan, tilt and roll are signed 16-bit little-endian values in tenths. For
				// example, bytes 0xF6 0xFF give -10, shown as -1.0, and 0x2C 0x01 give 300, shown
				// as 30.0.
				short srv_tilt = (short)((short)data[5] + (short)(data[6] << 8));
				short srv_dutch = (short)((short)data[7] + (short)(data[8] << 8));

				// Stored in Status so that other code can read the latest angles.
				Status.current_pan = srv_pan/10.0;
				Status.current_tilt = srv_tilt/10.0;
				Status.current_dutch = srv_dutch/10.0;

				byte current_aperture = data[12];
				byte gimbal_position_normal = data[13];

				// Only bit 0 counts. For example, 0x03 gives 1, which highlights the
				// normal-position button.
				gimbal_position_normal = (byte)(gimbal_position_normal & 0b00000001);

				current_aperture = data[13];
				// Byte 9 equal to 1 means recording. Any other value clears both recording flags.
				byte record_state = data[9];

				string rec_state_message = "";
				if (record_state == 1)
				{
					rec_state_message = "REC";
					recordActive = true;
					recordStatusShow = true;
				}
				else
				{
					recordStatusShow = false;
					recordActive = false;
				}

				// A packet too short for these offsets throws an exception, which is caught.
				// Motors assigned before the throw keep their new values, and the rest keep the
				// previous packet's values.
				try
				{
					// Прочитаем доступность/состояние моторов
					motorInfo[(int)MotorTypes.Focus].available = data[12] == 1 ? true : false;
					motorInfo[(int)MotorTypes.Focus].endpoints_done = data[13] == 1 ? true : false;
					// Position in hundredths of a percent, little-endian. For example, bytes 0x10
					// 0x27 give 10000, which is 100.0%.
					motorInfo[(int)MotorTypes.Focus].percentage = (double)((uint)data[14] + ((uint)data[15] << 8))/(double)100.0;

					motorInfo[(int)MotorTypes.Iris].available = data[16] == 1 ? true : false;
					motorInfo[(int)MotorTypes.Iris].endpoints_done = data[17] == 1 ? true : false;
					motorInfo[(int)MotorTypes.Iris].percentage = (double)((uint)data[18] + ((uint)data[19] << 8))/(double)100.0;

					motorInfo[(int)MotorTypes.Zoom].available = data[20] == 1 ? true : false;
					motorInfo[(int)MotorTypes.Zoom].endpoints_done = data[21] == 1 ? true : false;
					motorInfo[(int)MotorTypes.Zoom].percentage = (double)((uint)data[22] + ((uint)data[23] << 8))/(double)100.0;
				}
				catch (Exception)
				{
				}

				// Runs synchronously on the UI thread, so every value computed above is applied
				// before ParseBinary returns.
				Application.Current.Dispatcher.Invoke(() =>
				{
					ShowMotorInfo(motorInfo);

					actionOrientationLock.Foreground   = orientation_lock == true ? Brushes.Yellow : Brushes.Gray; 
					actionOrientationUnlock.Foreground = orientation_lock == true ? Brushes.Gray   : Brushes.Yellow; 

					value_pan.Text  = Status.current_pan.ToString("F1", Status.nfi);
					value_tilt.Text = Status.current_tilt.ToString("F1", Status.nfi);
					value_roll.Text = Status.current_dutch.ToString("F1", Status.nfi);

					value_pan2.Text  = Status.current_pan.ToString("F1", Status.nfi);
					value_tilt2.Text = Status.current_tilt.ToString("F1", Status.nfi);
					value_roll2.Text = Status.current_dutch.ToString("F1", Status.nfi);

					actionPositionNormal.Foreground = gimbal_position_normal == 1 ? Brushes.Yellow : Brushes.White;

					// Exactly one of the start and stop images is visible, so a click on it sends
					// the matching record command.
					if (recordActive == false)
					{
						record_start_image.Visibility = Visibility.Visible;
						record_stop_image.Visibility = Visibility.Collapsed;
					}
					else
					{
						record_start_image.Visibility = Visibility.Collapsed;
						record_stop_image.Visibility = Visibility.Visible;
					}

					value_recstate.Text = rec_state_message;

					if (recordStatusShow == true)
					{
						if (recordStatusBlock.Visibility != Visibility.Visible)
						{
							recordStatusBlock.Visibility = Visibility.Visible;
						}
					}
					else
					{
						if (recordStatusBlock.Visibility != Visibility.Collapsed)
						{
							recordStatusBlock.Visibility = Visibility.Hidden;
						}
					}

					// The shot button is swapped for its busy image while recording.
					if (recordActive == true)
					{
						if (shot_busy_image.Visibility != Visibility.Visible)
						{
							shot_busy_image.Visibility = Visibility.Visible;
						}

						if (shot_image.Visibility != Visibility.Collapsed)
						{
							shot_image.Visibility = Visibility.Hidden;
						}
					}
					else
					{
						if (shot_busy_image.Visibility != Visibility.Collapsed)
						{
							shot_busy_image.Visibility = Visibility.Hidden;
						}

						if (shot_image.Visibility != Visibility.Visible)
						{
							shot_image.Visibility = Visibility.Visible;
						}
					}

					UI_locked = false;
				});
			}

		}

		/// <summary>
		/// Sends a command chosen by the name of the clicked image. Images with other names send
		/// nothing.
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

				case "shot_image":
					NetworkHelper.SendString("!{\"cmd\":\"shot\"}");
					break;
			}
		}

		/// <summary>
		/// motors_block is visible while at least one motor is available. Each motor's block then
		/// shows the calibration controls until its endpoints are done, and shows its values after
		/// that.
		/// </summary>
		private void ShowMotorInfo(MotorInfo[] list)
		{
			if (list[(int)MotorTypes.Focus].available == true || list[(int)MotorTypes.Iris].available == true || list[(int)MotorTypes.Zoom].available == true)
			{
				motors_block.Visibility = Visibility.Visible;
			}
			else
			{
				motors_block.Visibility = Visibility.Hidden;
			}

			if (list[(int)MotorTypes.Focus].available == true)
			{
				motor_focus_block.Visibility = Visibility.Visible;

				motor_focus_percentage.Text = list[(int)MotorTypes.Focus].percentage.ToString("F1", Status.nfi) + "%";

				// The slider under the pointer is not moved, so a telemetry update does not pull
				// it away from the user during a drag.
				if (Slider_locked != motor_focus_slider)
				{
					motor_focus_slider.Value = list[(int)MotorTypes.Focus].percentage;
				}

				if (list[(int)MotorTypes.Focus].endpoints_done == true)
				{
					motor_focus_endpoint_message.Visibility = Visibility.Hidden;
					motor_focus_calibration_block.Visibility = Visibility.Hidden;
					motor_focus_values.Visibility = Visibility.Visible;	
				}
				else
				{
					motor_focus_endpoint_message.Visibility = Visibility.Visible;
					motor_focus_calibration_block.Visibility = Visibility.Visible;
					motor_focus_values.Visibility = Visibility.Hidden;
				}
			}
			else
			{
				// When a motor is unavailable its block is hidden and its percentage is cleared.
				// The inner parts are reset to the uncalibrated layout, so they look right when
				// the motor reappears.
				motor_focus_block.Visibility = Visibility.Hidden;
				motor_focus_percentage.Text = "";

				motor_focus_endpoint_message.Visibility = Visibility.Visible;
				motor_focus_calibration_block.Visibility = Visibility.Visible;
				motor_focus_values.Visibility = Visibility.Hidden;
			}


			// IRIS
			if (list[(int)MotorTypes.Iris].available == true)
			{
				motor_iris_block.Visibility = Visibility.Visible;

				motor_iris_percentage.Text = list[(int)MotorTypes.Iris].percentage.ToString("F1", Status.nfi) + "%";

				if (Slider_locked != motor_iris_slider)
				{
					motor_iris_slider.Value = list[(int)MotorTypes.Iris].percentage;
				}

				if (list[(int)MotorTypes.Iris].endpoints_done == true)
				{
					motor_iris_endpoint_message.Visibility = Visibility.Hidden;
					motor_iris_calibration_block.Visibility = Visibility.Hidden;
					motor_iris_values.Visibility = Visibility.Visible;
				}
				else
				{
					motor_iris_endpoint_message.Visibility = Visibility.Visible;
					motor_iris_calibration_block.Visibility = Visibility.Visible;
					motor_iris_values.Visibility = Visibility.Hidden;
				}
			}
			else
			{
				motor_iris_block.Visibility = Visibility.Hidden;
				motor_iris_percentage.Text = "";

				motor_iris_endpoint_message.Visibility = Visibility.Visible;
				motor_iris_calibration_block.Visibility = Visibility.Visible;
				motor_iris_values.Visibility = Visibility.Hidden;
			}

			// ZOOM
			if (list[(int)MotorTypes.Zoom].available == true)
			{
				motor_zoom_block.Visibility = Visibility.Visible;

				motor_zoom_percentage.Text = list[(int)MotorTypes.Zoom].percentage.ToString("F1", Status.nfi) + "%";

				if (Slider_locked != motor_zoom_slider)
				{
					motor_zoom_slider.Value = list[(int)MotorTypes.Zoom].percentage;
				}

				if (list[(int)MotorTypes.Zoom].endpoints_done == true)
				{
					motor_zoom_endpoint_message.Visibility = Visibility.Hidden;
					motor_zoom_calibration_block.Visibility = Visibility.Hidden;
					motor_zoom_values.Visibility = Visibility.Visible;
				}
				else
				{
					motor_zoom_endpoint_message.Visibility = Visibility.Visible;
					motor_zoom_calibration_block.Visibility = Visibility.Visible;
					motor_zoom_values.Visibility = Visibility.Hidden;
				}
			}
			else
			{
				motor_zoom_block.Visibility = Visibility.Hidden;
				motor_zoom_percentage.Text = "";

				motor_zoom_endpoint_message.Visibility = Visibility.Visible;
				motor_zoom_calibration_block.Visibility = Visibility.Visible;
				motor_zoom_values.Visibility = Visibility.Hidden;
			}
		}

		public void ShowCameraSettings()
		{
			ToggleSettingsWindow();
		}

		/// <summary>
		/// Opens the settings window when it is closed and closes it when it is open. Assigning
		/// Owner keeps the window above the player.
		/// </summary>
		void ToggleSettingsWindow()
		{
			if (settingsWindow == null)
			{
				settingsWindow = new DJI_SDR_SettingsWindow();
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
		/// Called when the window closes by itself, so the next toggle creates a new window.
		/// </summary>
		private void SettingsWindow_onClosed()
		{
			settingsWindow = null;
		}

		/// <summary>
		/// Formats a count of seconds as hh:mm:ss with two-digit padding. For example, 3725 becomes
		/// "01:02:05". Hours of 100 or more print with more digits.
		/// </summary>
		public static string makeTime(UInt64 value)
		{
			uint hours = (uint)(value / 3600);
			uint minutes = (uint)((value % 3600) / 60);
			uint seconds = (uint)(value - (hours * 3600) - (minutes * 60));

			string s_hours = hours >= 10 ? hours.ToString() : "0" + hours.ToString();
			string s_minutes = minutes >= 10 ? minutes.ToString() : "0" + minutes.ToString();
			string s_seconds = seconds >= 10 ? seconds.ToString() : "0" + seconds.ToString();

			return s_hours + ":" + s_minutes + ":" + s_seconds;
		}

		private void ActionButton_Click(object sender, RoutedEventArgs e)
		{
			switch (((Button)sender).Name)
			{
				case "actionPositionNormal":
					NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"normal\"}");
				break;

				case "actionOrientationLock":
					NetworkHelper.SendString("!{\"cmd\":\"orientation\",\"param\":\"lock\"}");
				break;

				case "actionOrientationUnlock":
					NetworkHelper.SendString("!{\"cmd\":\"orientation\",\"param\":\"unlock\"}");
				break;

				case "actionSleep":
					NetworkHelper.SendString("!{\"cmd\":\"power\",\"param\":\"sleep\"}");
				break;

				case "actionWakeup":
					NetworkHelper.SendString("!{\"cmd\":\"power\",\"param\":\"wakeup\"}");
				break;

				default:
				break;
			}
		}

		private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Returns while telemetry is writing to the UI.
			if (UI_locked == true) return;

			ComboBox comboBox = (ComboBox)sender;

			try
			{
				string value = ((ComboBoxItem)comboBox.SelectedItem).Content.ToString();
			}
			catch
			{

			}

			string name = comboBox.Name;

		}

		/// <summary>
		/// The pointer entering a slider marks it as the user's slider. Leaving clears the mark,
		/// and ValueChanged then stops sending commands for it.
		/// </summary>
		void ActionSlider_MouseEnter(object sender, MouseEventArgs e)
		{
			Slider_locked = (FormattedSlider)sender;
		}

		void ActionSlider_MouseLeave(object sender, MouseEventArgs e)
		{
			Slider_locked = null;
		}

		/// <summary>
		/// Sends a motor position only when the change comes from the slider under the pointer, and
		/// not while telemetry is writing.
		/// </summary>
		private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (UI_locked == true) return;

			string name = ((Slider)sender).Name;
			switch (name)
			{
				case "motor_focus_slider":
					if (Slider_locked == motor_focus_slider)
					{
						double focus_value = Convert.ToDouble(e.NewValue);
						// Focus is truncated to one decimal: 42.37 becomes 42.3. Iris and zoom are
						// instead rounded by the "F1" format: 42.37 becomes "42.4".
						focus_value = (int)(focus_value * 10)/10.0;
						Log.Show(focus_value.ToString());
						NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"focus\",\"value\":\"set\",\"value2\":\"" + focus_value.ToString("F1", Status.nfi) + "\"}");
					}
					break;

				case "motor_iris_slider":
					if (Slider_locked == motor_iris_slider)
					{
						double iris_value = Convert.ToDouble(e.NewValue);
						NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"iris\",\"value\":\"set\",\"value2\":\"" + iris_value.ToString("F1", Status.nfi) + "\"}");
					}
					break;

				case "motor_zoom_slider":
					if (Slider_locked == motor_zoom_slider)
					{
						double zoom_value = Convert.ToDouble(e.NewValue);
						NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"zoom\",\"value\":\"set\",\"value2\":\"" + zoom_value.ToString("F1", Status.nfi) + "\"}");
					}
					break;
			}
		}

		// Быстрые кнопки регулировки плёночных параметров
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			string name = ((Button)sender).Name;

			switch (name)
			{
				case "iso_next_button":
					NetworkHelper.SendString("!{\"cmd\":\"iso\",\"param\":\"next\"}");
					break;

				case "iso_prev_button":
					NetworkHelper.SendString("!{\"cmd\":\"iso\",\"param\":\"prev\"}");
					break;

				case "shutter_next_button":
					NetworkHelper.SendString("!{\"cmd\":\"shutter\",\"param\":\"next\"}");
					break;

				case "shutter_prev_button":
					NetworkHelper.SendString("!{\"cmd\":\"shutter\",\"param\":\"prev\"}");

					break;

				case "aperture_next_button":
					NetworkHelper.SendString("!{\"cmd\":\"aperture\",\"param\":\"next\"}");
					break;

				case "aperture_prev_button":
					NetworkHelper.SendString("!{\"cmd\":\"aperture\",\"param\":\"prev\"}");
					break;

				case "ev_next_button":
					NetworkHelper.SendString("!{\"cmd\":\"ev\",\"param\":\"next\"}");
					break;

				case "ev_prev_button":
					NetworkHelper.SendString("!{\"cmd\":\"ev\",\"param\":\"prev\"}");
					break;

				// Menu navigation buttons send a press ("1") and a release ("0") right after each
				// other, like a short key tap. ParseKey sends the same pair spread over key down
				// and key up.
				case "menu_toggle_button":
					NetworkHelper.SendString("!{\"cmd\":\"camera-control\",\"param\":\"menu\",\"value\":\"1\"}");
					NetworkHelper.SendString("!{\"cmd\":\"camera-control\",\"param\":\"menu\",\"value\":\"0\"}");
					break;

				case "menu_ok_button":
					NetworkHelper.SendString("!{\"cmd\":\"camera-control\",\"param\":\"ok\",\"value\":\"1\"}");
					NetworkHelper.SendString("!{\"cmd\":\"camera-control\",\"param\":\"ok\",\"value\":\"0\"}");
					break;


				case "menu_up_button":
					NetworkHelper.SendString("!{\"cmd\":\"camera-control\",\"param\":\"up\",\"value\":\"1\"}");
					NetworkHelper.SendString("!{\"cmd\":\"camera-control\",\"param\":\"up\",\"value\":\"0\"}");
					break;

				case "menu_down_button":
					NetworkHelper.SendString("!{\"cmd\":\"camera-control\",\"param\":\"down\",\"value\":\"1\"}");
					NetworkHelper.SendString("!{\"cmd\":\"camera-control\",\"param\":\"down\",\"value\":\"0\"}");
					break;

				case "menu_left_button":
					NetworkHelper.SendString("!{\"cmd\":\"camera-control\",\"param\":\"left\",\"value\":\"1\"}");
					NetworkHelper.SendString("!{\"cmd\":\"camera-control\",\"param\":\"left\",\"value\":\"0\"}");
					break;

				case "menu_right_button":
					NetworkHelper.SendString("!{\"cmd\":\"camera-control\",\"param\":\"right\",\"value\":\"1\"}");
					NetworkHelper.SendString("!{\"cmd\":\"camera-control\",\"param\":\"right\",\"value\":\"0\"}");
					break;
			}
		}

		/// <summary>
		/// Pressing a move button starts the motor at a relative speed of -0.2 or 0.2.
		/// Button_MouseUp sends 0 to stop it.
		/// </summary>
		private void Button_MouseDown(object sender, MouseButtonEventArgs e)
		{
			string name = ((Button)sender).Name;

			switch (name)
			{
				case "motor_focus_move_back":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"focus\",\"value\":\"move\",\"value2\":\"-0.2\"}");
					break;

				case "motor_focus_move_fwd":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"focus\",\"value\":\"move\",\"value2\":\"0.2\"}");
					break;

				case "motor_iris_move_back":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"iris\",\"value\":\"move\",\"value2\":\"-0.2\"}");
					break;

				case "motor_iris_move_fwd":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"iris\",\"value\":\"move\",\"value2\":\"0.2\"}");
					break;

				case "motor_zoom_move_back":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"zoom\",\"value\":\"move\",\"value2\":\"-0.2\"}");
					break;

				case "motor_zoom_move_fwd":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"zoom\",\"value\":\"move\",\"value2\":\"0.2\"}");
					break;
			}
		}

		private void Button_MouseUp(object sender, MouseButtonEventArgs e)
		{
			string name = ((Button)sender).Name;

			switch (name)
			{
				case "motor_focus_move_back":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"focus\",\"value\":\"move\",\"value2\":\"0\"}");
					break;

				case "motor_focus_move_fwd":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"focus\",\"value\":\"move\",\"value2\":\"0\"}");
					break;

				// Calibration commands are sent on release only, so each click sends one command.
				case "motor_focus_calibrate_auto":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"focus\",\"value\":\"calibration\",\"value2\":\"auto\"}");
					break;

				case "motor_focus_calibrate_min":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"focus\",\"value\":\"calibration\",\"value2\":\"min\"}");
					break;

				case "motor_focus_calibrate_max":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"focus\",\"value\":\"calibration\",\"value2\":\"max\"}");
					break;

				case "motor_focus_calibrate_stop":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"focus\",\"value\":\"calibration\",\"value2\":\"stop\"}");
					break;



				case "motor_iris_move_back":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"iris\",\"value\":\"move\",\"value2\":\"0\"}");
					break;

				case "motor_iris_move_fwd":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"iris\",\"value\":\"move\",\"value2\":\"0\"}");
					break;

				case "motor_iris_calibrate_auto":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"iris\",\"value\":\"calibration\",\"value2\":\"auto\"}");
					break;

				case "motor_iris_calibrate_min":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"iris\",\"value\":\"calibration\",\"value2\":\"min\"}");
					break;

				case "motor_iris_calibrate_max":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"iris\",\"value\":\"calibration\",\"value2\":\"max\"}");
					break;

				case "motor_iris_calibrate_stop":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"iris\",\"value\":\"calibration\",\"value2\":\"stop\"}");
					break;



				case "motor_zoom_move_back":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"zoom\",\"value\":\"move\",\"value2\":\"0\"}");
					break;

				case "motor_zoom_move_fwd":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"zoom\",\"value\":\"move\",\"value2\":\"0\"}");
					break;

				case "motor_zoom_calibrate_auto":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"zoom\",\"value\":\"calibration\",\"value2\":\"auto\"}");
					break;

				case "motor_zoom_calibrate_min":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"zoom\",\"value\":\"calibration\",\"value2\":\"min\"}");
					break;

				case "motor_zoom_calibrate_max":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"zoom\",\"value\":\"calibration\",\"value2\":\"max\"}");
					break;

				case "motor_zoom_calibrate_stop":
					NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"zoom\",\"value\":\"calibration\",\"value2\":\"stop\"}");
					break;
				
				default:
					break;
			}
		}

		#region Механизм записи

		/// <summary>
		/// Toggling every 500 ms makes the recording dot blink with a 1 s period. When not
		/// recording, the dot is forced to Hidden.
		/// </summary>
		private void Rectimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(() =>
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
			});
		}

		#endregion

		/// <summary>
		/// Marshals through the dispatcher, so it can be called from any thread.
		/// </summary>
		private void ShowMainGrid(bool state)
		{
			Application.Current.Dispatcher.Invoke(() =>
			{
				if (state)
				{
					maingrid.Visibility = Visibility.Visible;
				}
				else
				{
					maingrid.Visibility = Visibility.Collapsed;
				}
			});
		}

		/// <summary>
		/// Any visibility change, hiding or showing, closes an open settings window.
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
		/// Null checks make repeated calls harmless; both Unloaded and outside callers can call it.
		/// Removing the joystick subscription stops trigger events from reaching this control.
		/// </summary>
		public void Close()
		{
			if (rectimer != null)
			{
				rectimer.Stop();
				rectimer.Dispose();
				rectimer = null;
			}

			Joystick.onTriggerChanged -= Joystick_onTriggerChanged;

			if (instructionsTimer != null)
			{
				instructionsTimer.Stop();
				instructionsTimer.Dispose();
				instructionsTimer = null;
			}
		}

		/// <summary>
		/// A click on the instructions overlay hides it before the 5 s timer does.
		/// </summary>
		private void Border_MouseDown(object sender, MouseButtonEventArgs e)
		{
			string name = ((Border)sender).Name;
			switch (name)
			{
				case "instructions_block":
					instructions_block.Visibility = Visibility.Hidden;
					break;
			}
		}

		/// <summary>
		/// The side panel shows while X lies within sidePanel.size pixels of the overlay's right
		/// edge. Dragging converts the distance from the anchor into pan and tilt speeds.
		/// </summary>
		public void onMouseMoveUniversal(int X, int Y, uint button)
		{
			if (sidePanel != null)
			{
				if (X > (Status.overlay.Width - sidePanel.size))
				{
					sidePanel.Show();
				}
				else
				{
					sidePanel.Hide();
				}
			}

			switch (mouseMoveType)
			{
				case MoveType.RELATIVE:
				default:
					{
						// A pointer over the right control block clears the drag anchor, so a drag
						// resumes only after a new press outside it.
						if (X > (Status.overlay.Width - ControlBlockRight.ActualWidth))
						{
							startX = 0;
							startY = 0;
							return;
						}

						if (button == 0)
						{
							return;
						}
						else
						{
							if (startX != 0 && startY != 0)
							{
								// Speed scales as 0.1/200 per pixel and is clamped to ±0.5. For
								// example, a move of 400 px gives 0.2, which becomes (short)(0.2 *
								// 65535) = 13107. At the ±0.5 clamp the value is ±32767.
								double pan = (double)(((double)(X-startX))*0.1)/200.0;
								double tilt = (double)(((double)(Y-startY))*0.1)/200.0;

								if (pan > 0.5) pan = 0.5;
								if (pan < -0.5) pan = -0.5;
								if (tilt > 0.5) tilt = 0.5;
								if (tilt < -0.5) tilt = -0.5;

								short s_pan = (short)(pan * 65535.0);
								// Tilt is negated, so moving the mouse down (Y increasing) sends a
								// negative tilt value.
								short s_tilt = (short)((-tilt) * 65535.0);

								if (prev_value1 != s_pan || prev_value2 != s_tilt)
								{
									prev_value1 = s_pan;
									prev_value2 = s_tilt;
									NetworkHelper.SendBinaryCommand(5, 0, s_pan, s_tilt);
								}
							}
						}
					}
					break;
			}
		}

		/// <summary>
		/// A press anywhere closes an open settings window. The anchor is set only if none exists
		/// yet and the press is outside the right control block.
		/// </summary>
		public void onMouseDownUniversal(int X, int Y, uint button)
		{
			if (settingsWindow != null)
			{
				ToggleSettingsWindow();
			}

			switch (mouseMoveType)
			{
				case MoveType.RELATIVE:
				default:
					if (X > (Status.overlay.Width - ControlBlockRight.ActualWidth))
					{
						startX = 0;
						startY = 0;
						return;
					}

					if (startX == 0) startX = X;
					if (startY == 0) startY = Y;
					break;
			}
		}

		/// <summary>
		/// Release clears the anchor and sends zero pan and tilt, which stops motion started by a
		/// drag.
		/// </summary>
		public void onMouseUpUniversal(int X, int Y, uint button)
		{

			switch (mouseMoveType)
			{
				case MoveType.RELATIVE:
				default:
					startX = 0;
					startY = 0;

					NetworkHelper.SendBinaryCommand(5, 0, 0, 0);
					break;
			}
		}

		public void onMouseWheelUniversal(Int32 Rotation)
		{
			// Converts the rotation into wheel detents, 120 units each.
			double v = (double)Rotation / 120.0;
		}

		/// <summary>
		/// The first switch maps physical keys (J, L, I, K, Return, M or Escape) to camera menu
		/// commands, sending "1" on key down and "0" on key up. The second switch maps configured
		/// keys to keyboard pan and tilt. Auto-repeat events are ignored in both.
		/// </summary>
		public void ParseKey(CustomKey key, KeyEventArgs args)
		{
			string value = "";
			switch (args.Key)
			{
				case Key.J:
					if (!args.IsRepeat)
					{
						value = args.IsDown ? "1" : "0";
						NetworkHelper.SendString("!{\"cmd\":\"camera-control\",\"param\":\"left\",\"value\":\"" + value + "\"}");
					}

					break;

				case Key.L:
					if (!args.IsRepeat)
					{
						value = args.IsDown ? "1" : "0";
						NetworkHelper.SendString("!{\"cmd\":\"camera-control\",\"param\":\"right\",\"value\":\"" + value + "\"}");
					}

					break;

				case Key.I:
					if (!args.IsRepeat)
					{
						value = args.IsDown ? "1" : "0";
						NetworkHelper.SendString("!{\"cmd\":\"camera-control\",\"param\":\"up\",\"value\":\"" + value + "\"}");
					}

					break;

				case Key.K:
					if (!args.IsRepeat)
					{
						value = args.IsDown ? "1" : "0";
						NetworkHelper.SendString("!{\"cmd\":\"camera-control\",\"param\":\"down\",\"value\":\"" + value + "\"}");
					}

					break;

				case Key.Return:
					if (!args.IsRepeat)
					{
						value = args.IsDown ? "1" : "0";
						NetworkHelper.SendString("!{\"cmd\":\"camera-control\",\"param\":\"ok\",\"value\":\"" + value + "\"}");
					}

					break;

				case Key.M:
				case Key.Escape:
					if (!args.IsRepeat)
					{
						value = args.IsDown ? "1" : "0";
						NetworkHelper.SendString("!{\"cmd\":\"camera-control\",\"param\":\"menu\",\"value\":\"" + value + "\"}");
					}

					break;
			}

			switch (key)
			{
				case CustomKey.MOVE_LEFT:
					if (args.IsRepeat) break;
						if (args.IsDown)
						{
							pan_speed_keyboard = -0.1;
						}
						else
						{
							pan_speed_keyboard = 0;
						}

						// Sends both keyboard speeds, so a tilt key still held keeps tilting. A
						// speed of 0.1 becomes (short)6553.5 = 6553.
						short value1 = (short)(pan_speed_keyboard * 65535.0);
						short value2 = (short)(tilt_speed_keyboard * 65535.0);
						NetworkHelper.SendBinaryCommand(5, 0, value1, value2);

					break;

				case CustomKey.MOVE_RIGHT:
					if (args.IsRepeat) break;
				
						if (args.IsDown)
						{
							pan_speed_keyboard = 0.1;
						}
						else
						{
							pan_speed_keyboard = 0;
						}

						short value1_1 = (short)(pan_speed_keyboard * 65535.0);
						short value2_1 = (short)(tilt_speed_keyboard * 65535.0);
						NetworkHelper.SendBinaryCommand(5, 0, value1_1, value2_1);

					break;


				case CustomKey.MOVE_UP:
					if (args.IsRepeat) break;
						if (args.IsDown)
						{
							tilt_speed_keyboard = 0.1;
						}
						else
						{
							tilt_speed_keyboard = 0;
						}

						short value1_2 = (short)(pan_speed_keyboard * 65535.0);
						short value2_2 = (short)(tilt_speed_keyboard * 65535.0);
						NetworkHelper.SendBinaryCommand(5, 0, value1_2, value2_2);

					break;

				case CustomKey.MOVE_DOWN:
					if (args.IsRepeat) break;
						if (args.IsDown)
						{
							tilt_speed_keyboard = -0.1;
						}
						else
						{
							tilt_speed_keyboard = 0;
						}

						short value1_4 = (short)(pan_speed_keyboard * 65535.0);
						short value2_4 = (short)(tilt_speed_keyboard * 65535.0);
						NetworkHelper.SendBinaryCommand(5, 0, value1_4, value2_4);

					break;

				case CustomKey.REC_SHOT:

					if (args.IsRepeat) break;
					break;

				case CustomKey.PHOTO_VIDEO:
					if (args.IsRepeat) break;
					break;

				case CustomKey.ZOOM_IN:
				case CustomKey.ZOOM_OUT:
					if (args.IsRepeat) break;
					break;

				default:
					break;
			}
		}

		private void Joystick_onTriggerChanged(int id, bool state)
		{
			switch (id)
			{
				case (int)Joystick.Triggers.CAMERA_MODE_TOGGLE:
				break;

				case (int)Joystick.Triggers.REC_SHOT:
					break;
			}
		}

	}
}
