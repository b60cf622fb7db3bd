/*
 * Drives a WPF control panel for a gimbal camera. Telemetry arrives as comma-separated key=value
 * text (Parse) or as binary packets chosen by byte 1 (ParseBinary); both update shared Status
 * values and, on the UI dispatcher, the widgets. Buttons, combo boxes, sliders, mouse, keyboard
 * and a polled joystick become JSON-like command strings or binary speed commands sent through
 * NetworkHelper. UI_locked and Slider_locked keep telemetry-driven widget changes from being
 * echoed back as commands. Two thread-pool timers start in the constructor and are stopped, with
 * the static joystick subscription, by Close on unload.
 */
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;

using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TalroLix.CameraControl
{
	/// <summary>
	/// Interaction logic for DJI_Pocket3.xaml
	/// </summary>
	public partial class DJI_Pocket3 : System.Windows.Controls.UserControl, CameraControlInterface
	{
		/// <summary>
		/// Values matched against byte 1 of a binary packet in ParseBinary.
		/// </summary>
		public enum TelemetryTypes
		{
			BINARY_TELEMETRY1 = 0,
			BINARY_TELEMETRY2,
			BINARY_TELEMETRY3,
		}

		/// <summary>
		/// Thread-pool timer ticking every 500 ms. Its handler moves to the dispatcher to blink the
		/// record indicator and to hide tracking and histogram data that has gone stale.
		/// </summary>
		System.Timers.Timer rectimer = null;
		/// <summary>
		/// Dispatcher timer that blinks the focus marker every 100 ms while the camera reports
		/// focusing. It is created stopped and is started or stopped only by ShowFocusing and the
		/// focus branch of ParseBinary.
		/// </summary>
		System.Windows.Threading.DispatcherTimer focusTimer = null;
		/// <summary>
		/// Polls the joystick at a rate that JoystickTimer_Elapsed switches between 1000 ms and 50
		/// ms.
		/// </summary>
		System.Timers.Timer joystickTimer = null;

		public PlayerWindow player;
		DJI_Pocket3_SettingsWindow settingsWindow = null;

		Histogram histogram = null;
		/// <summary>
		/// Time of the last histogram packet from Network.GetTimestamp. Zero means none has been
		/// received yet, so the stale check in Rectimer_Elapsed stays idle.
		/// </summary>
		double histogramTimestamp = 0.0;

		/// <summary>
		/// Forces '.' as the decimal separator, so numbers formatted into command strings do not
		/// depend on the system culture.
		/// </summary>
		NumberFormatInfo nfi = new NumberFormatInfo();

		/// <summary>
		/// Anchor of the current relative drag, in overlay pixels. 0 means no anchor, so a press at
		/// exactly X or Y of 0 is not anchored and that drag sends nothing.
		/// </summary>
		double startX = 0.0f;
		double startY = 0.0f;

		/// <summary>
		/// While true, the combo and slider change handlers return early. It is held true while
		/// code rather than the user sets widget values, so those changes are not sent back to the
		/// camera.
		/// </summary>
		bool UI_locked = true;

		string focus_type_str = "";

		/// <summary>
		/// Last mouse-drag speeds sent. A drag step that produces the same pair is not resent.
		/// </summary>
		short prev_value1 = 0;
		short prev_value2 = 0;
		short prev_value3 = 0;

		/// <summary>
		/// Last joystick axis values sent. ParseJoystick compares against them so a command goes
		/// out only on change.
		/// </summary>
		short joystick_prev_value1 = 0;
		short joystick_prev_value2 = 0;
		short joystick_prev_value3 = 0;

		/// <summary>
		/// Recording state decoded from the two top bits of the record byte in BINARY_TELEMETRY1.
		/// It is read by the blink timer, the rec_time display and the record toggles in the key
		/// and joystick handlers.
		/// </summary>
		public bool recordActive = false;
		public bool recordStatusShow = false;
		public bool photoStatusShow = false;

		/// <summary>
		/// Time of the last tracking packet. Zero means no box is shown, so the timeout in
		/// Rectimer_Elapsed is skipped.
		/// </summary>
		double tracking_timestamp = 0.0;

		/// <summary>
		/// Set from the text key battery_charging. It only affects the level colour if it arrives
		/// before battery_level, either in an earlier packet or earlier in the same packet.
		/// </summary>
		public bool battery_charging = false;
		/// <summary>
		/// Last mode string from text telemetry. It stays empty until the first camera_mode key
		/// arrives.
		/// </summary>
		string camera_mode = "";

		/// <summary>
		/// Shutter values loaded into actionComboShutter. The seconds mark is a literal double
		/// quote, which is escaped before sending.
		/// </summary>
		public string[] ShutterOptions = new string[]
		{ "8\"", "7\"", "6\"", "5\"", "4\"", "3.2\"", "3\"", "2.5\"", "2\"", "1.6\"", "1.3\"", "1\"", "1/1.25", "1/1.67", "1/2", "1/2.5", "1/3", "1/4", "1/5", "1/6.25", "1/8", "1/10", "1/12.5", "1/15", "1/20", "1/25", "1/30", "1/40", "1/50",
		"1/60", "1/80", "1/100", "1/120", "1/160", "1/200", "1/240", "1/320", "1/400", "1/500", "1/640", "1/800", "1/1000", "1/1250", "1/1600", "1/2000", "1/2500", "1/3200", "1/4000", "1/5000", "1/6400", "1/8000"};

		/// <summary>
		/// Last focusing byte seen by ShowFocusing, so the blink timer is started or stopped only
		/// when the byte changes.
		/// </summary>
		byte focusing_prev_state = 0;

		/// <summary>
		/// Bit 0 and bit 1 of byte 2 of BINARY_TELEMETRY1. orientation_lock picks the visible lock
		/// button and the joystick toggle command; upside_down drives the automatic flip.
		/// </summary>
		byte orientation_lock = 0;
		byte upside_down = 0;

		public enum MoveType
		{
			NONE,
			ABSOLUTE,
			RELATIVE,
			POINTTOCENTER,
			SET_EXPOSURE,
			SET_FOCUS,
			SET_TRACKING_AREA
		}

		/// <summary>
		/// Current meaning of pointer input. The SET_ modes are armed by buttons and end after one
		/// click or drag.
		/// </summary>
		MoveType mouseMoveType = MoveType.RELATIVE;
		/// <summary>
		/// Mode to return to when a tracking-area drag ends.
		/// </summary>
		MoveType prevMouseMoveType = MoveType.RELATIVE;

		/// <summary>
		/// Slider currently under the mouse pointer. ParseBinary does not overwrite this slider's
		/// value, and dzoom_slider sends zoom commands only while it is the one stored here.
		/// </summary>
		FormattedSlider Slider_locked = null;

		/// <summary>
		/// Panel that onMouseMoveUniversal shows when the pointer nears the right edge of the
		/// overlay.
		/// </summary>
		PanelControl sidePanel;

		public DJI_Pocket3(PlayerWindow player)
		{
			this.player = player;
			this.InitializeComponent();

			// The histogram is sized from the grid's declared Width and Height, not its laid-out
			// size.
			histogram = new Histogram(histogram_grid.Width, histogram_grid.Height);
			histogram_grid.Children.Add(histogram);

			rectimer = new System.Timers.Timer();
			rectimer.Elapsed += Rectimer_Elapsed;
			rectimer.Interval = 500;
			rectimer.Start();

			focusTimer = new System.Windows.Threading.DispatcherTimer();
			focusTimer.Tick += FocusTimer_Tick;
			focusTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);

			joystickTimer = new System.Timers.Timer();
			joystickTimer.Elapsed += JoystickTimer_Elapsed;
			joystickTimer.Interval = 1000;
			joystickTimer.Start();

			// This is a static event, so the subscription keeps this control reachable until Close
			// removes it.
			Joystick.onTriggerChanged += Joystick_onTriggerChanged;

			nfi.NumberDecimalSeparator = ".";

			sidePanel = new PanelControl(PanelControl.Type.Vertical, 150, 20, ControlBlockRight);
			sidePanel.donthide = false;
		}

		/// <summary>
		/// Fills the shutter list with UI_locked set, so adding items cannot send a shutter
		/// command.
		/// </summary>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			UI_locked = true;

			foreach (string option in ShutterOptions)
			{
				actionComboShutter.Items.Add(option);
			}

			UI_locked = false;

			player.Cursor = Cursors.SizeAll;
		}

		/// <summary>
		/// Unloading releases the timers and the joystick subscription through Close.
		/// </summary>
		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Flips the focus marker on each 100 ms tick, which makes it blink while focusing is in
		/// progress.
		/// </summary>
		private void FocusTimer_Tick(object sender, EventArgs e)
		{
			if (focus_point_rect.Visibility == Visibility.Visible)
			{
				focus_point_rect.Visibility = Visibility.Collapsed;
			}
			else
			{
				focus_point_rect.Visibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// Decodes text telemetry such as "iso=100,ev=0.3" by splitting on commas and then on '='.
		/// Items without '=' are skipped, only the first two parts are used (so "a=b=c" sets key a
		/// to b), and unknown keys are ignored. All widget updates run synchronously on the
		/// dispatcher with UI_locked set, so combo selections made here are not resent as commands.
		/// </summary>
		public void Parse(byte[] data)
		{
			// The receive time is stamped before parsing, on the calling thread.
			Status.cameraTelemetryTimestamp = Network.GetTimestamp();

			Application.Current.Dispatcher.Invoke(() =>
			{
				UI_locked = true;
				string[] telemetry = Encoding.ASCII.GetString(data).Split(',');
				foreach (string s in telemetry)
				{
					string[] pa = s?.Split('=');
					if (pa?.Length >= 2)
					{
						string key = pa[0];
						string val = pa[1];
						switch (key)
						{
							case "camera_model":
								value_camera_model.Text = val;
								break;
							case "camera_mode":
								value_cameramode.Text = val;
								camera_mode = val;
								// Each mode value shows exactly one of the video, photo and
								// playback info blocks. Any other value, such as "unknown", hides
								// all three.
								block_videoinfo.Visibility           = val == "video"    ? Visibility.Visible : Visibility.Collapsed;
								block_photoinfo.Visibility           = val == "photo"    ? Visibility.Visible : Visibility.Collapsed;
								block_playbackinfo.Visibility        = val == "playback" ? Visibility.Visible : Visibility.Collapsed;
								camera_mode_video.Opacity            = val == "video"    ? 1.0 : 0.3;
								camera_mode_photo.Opacity            = val == "photo"    ? 1.0 : 0.3;
								shot_buttons.Visibility              = val == "photo"    ? Visibility.Visible : Visibility.Collapsed;
								rec_buttons.Visibility               = val == "video"    ? Visibility.Visible : Visibility.Collapsed;
								break;
							case "sd":
								value_sdfree.Text = val;
								// An empty value means there is no card, so the no-SD message
								// replaces the free-space text.
								if (val == "")
								{
									nosd_message.Visibility = Visibility.Visible;
									sd_message.Visibility = Visibility.Collapsed;
									value_sdfree.Visibility = Visibility.Collapsed;
								}
								else
								{
									nosd_message.Visibility = Visibility.Collapsed;
									sd_message.Visibility = Visibility.Visible;
									value_sdfree.Visibility = Visibility.Visible;
								}
								break;
							case "shots_left":
								value_photoleft.Text = val;
								break;
							case "rec_time_left":
								value_rectimeleft.Text = val;
								break;
							case "rec_time":
								value_rectime.Text = val;
								value_rectime2.Text = val;
								// The second recording-time display is shown only while
								// recordActive is set, and that flag comes from the last binary
								// telemetry.
								if (recordActive)
								{
									if (value_rectime2.Visibility != Visibility.Visible)
										value_rectime2.Visibility = Visibility.Visible;
								}
								else
								{
									if (value_rectime2.Visibility != Visibility.Collapsed)
										value_rectime2.Visibility = Visibility.Collapsed;
								}
								break;
							case "rec_state":
								value_recstate.Text = val;
								break;


							case "pl_state":
								value_playback_state.Text = val;
								// Only these three states switch the play controls; any other
								// value leaves them as they were.
								switch (val)
								{
									case "stopped":
										play_button.Visibility = Visibility.Visible;
										pause_button.Visibility = Visibility.Collapsed;
										resume_button.Visibility = Visibility.Collapsed;
										break;
									case "playing":
										play_button.Visibility = Visibility.Collapsed;
										pause_button.Visibility = Visibility.Visible;
										resume_button.Visibility = Visibility.Collapsed;
										break;
									case "paused":
										play_button.Visibility = Visibility.Collapsed;
										pause_button.Visibility = Visibility.Collapsed;
										resume_button.Visibility = Visibility.Visible;
										break;
								}
								break;
							case "pl_id":
								value_playback_itemid.Text = val;
								break;
							case "pl_dur":
								value_playback_duration.Text = val;
								break;
							case "pl_time":
								value_playback_time.Text = val;
								break;


							case "voltage":
								{
									ushort voltage = 0;
									// A value that does not parse as an unsigned 16-bit number
									// counts as 0, which hides the voltage.
									try { voltage = Convert.ToUInt16(val); } catch { }
									value_batteryvoltage.Text = val;
									value_batteryvoltage.Visibility = (voltage > 0) ? Visibility.Visible : Visibility.Collapsed;
								}
								break;
							case "battery_level":
								{
									ushort level = 0;
									try { level = Convert.ToUInt16(val); } catch { }
									// Charging takes priority: the level shows green while
									// charging, otherwise red at 15 or below and white above, so a
									// failed parse (0) shows red. Brushes are compared by
									// reference so that an unchanged colour is not reassigned.
									if (battery_charging)
									{
										if (value_batterylevel.Foreground != Brushes.LightGreen)
											value_batterylevel.Foreground = Brushes.LightGreen;
									}
									else
									{
										if (level <= 15)
										{
											if (value_batterylevel.Foreground != Brushes.Red)
												value_batterylevel.Foreground = Brushes.Red;
										}
										else
										{
											if (value_batterylevel.Foreground != Brushes.White)
												value_batterylevel.Foreground = Brushes.White;
										}
									}
									value_batterylevel.Text = val + "%";
								}
								break;
							case "battery_charging":
								// Only the exact string "1" means charging.
								if (val == "1")
									battery_charging = true;
								else
									battery_charging = false;
								break;


							case "shot_mode":
								value_photomode.Text = val;
								// Some keys are forwarded to the settings window, some under other
								// names, for example format as resolution. They are dropped while
								// that window is closed.
								settingsWindow?.Parse("shotmode", val);
								break;


							case "resolution":
								value_resolution.Text = val;
								break;
							case "framerate":
								value_fps.Text = val;
								break;
							case "format":
								settingsWindow?.Parse("resolution", val);
								break;


							case "shutter":
								value_shutter.Text = val;
								break;
							case "shutter_set":
								// Selected by value because the shutter combo holds plain strings
								// from ShutterOptions. A value not in the list selects nothing.
								actionComboShutter.SelectedValue = val;
								break;

							case "iso":
								value_iso.Text = val;
								break;
							case "iso_set":
								Common.SetComboValue(actionComboISO, val);
								break;

							case "ev":
								value_ev.Text = val;
								// Status.current_ev keeps its old value when the text does not
								// parse.
								try { Status.current_ev = Convert.ToDouble(val, Status.nfi); } catch { }
								Common.SetComboValue(actionComboEV, val);
								break;

							case "image_mode":
								value_vmode.Text = val;
								Common.SetComboValue(actionComboVideomode, val);
								break;

							case "color_mode":
								value_color.Text = val;
								Common.SetComboValue(actionComboColor, val);
								break;

							case "wb":
								value_wbmode.Text = val;
								Common.SetComboValue(actionComboWb, val);
								break;
							case "wb_temp":
								// Shown with a K suffix, so "5600" becomes "5600K".
								value_wb.Text = val + "K";
								wbCustomValue.Text = val + "K";
								break;




							case "ratio":
								settingsWindow?.Parse("aspect", val);
								break;
							case "sensor":
								settingsWindow?.Parse("sensor", val);
								break;
							case "video_std":
								settingsWindow?.Parse("video_std", val);
								break;
							case "antiflicker":
								settingsWindow?.Parse("antiflicker", val);
								break;
							case "histogram":
								settingsWindow?.Parse("histogram", val);
								break;
						}
					}
				}

				// Released only after every pair has been applied, so the user handlers stay muted
				// for the whole update.
				UI_locked = false;
			} );
		}

		/// <summary>
		/// Decodes binary telemetry according to the type in byte 1; byte 0 is not inspected.
		/// Multi-byte fields are little-endian. Decoding and Status updates happen on the calling
		/// thread, and widget changes go through a synchronous dispatcher call. Unlike Parse, it
		/// does not set UI_locked.
		/// </summary>
		public void ParseBinary(byte[] data)
		{
			Status.cameraTelemetryTimestamp = Network.GetTimestamp();

			if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY1)
			{
				orientation_lock = (byte)(data[2] & 0b00000001);
				upside_down = (byte)((data[2] >> 1) & 0b00000001);
				// Angles are signed 16-bit tenths of a degree. Bytes 0x2C,0x01 give 300, which is
				// 30.0. Bytes 0xFF,0xFF give 65535, which the short cast turns into -1, which is
				// -0.1.
				short gimbal_pan = (short)(data[3] + (data[4] << 8));
				short gimbal_tilt = (short)(data[5] + (data[6] << 8));
				short gimbal_roll = (short)(data[7] + (data[8] << 8));


				double gimbal_panf = gimbal_pan / 10.0;
				double gimbal_tiltf = gimbal_tilt / 10.0;
				double gimbal_rollf = gimbal_roll / 10.0;

				Status.current_pan = gimbal_panf;
				Status.current_tilt = gimbal_tiltf;
				Status.current_dutch = gimbal_rollf;

				bool position_normal = false;
				bool position_selfie = false;
				bool fpv_mode = false;

				// Byte 38 is read inside try, so a shorter packet leaves all three position flags
				// false.
				try
				{
					position_normal = ((data[38] & 0b00000001) == 0b00000001);
					position_selfie = (((data[38] >> 1) & 0b00000001) == 0b00000001);
					fpv_mode = (((data[38] >> 2) & 0b00000001) == 0b00000001);
				}
				catch { }

				byte rec_state = data[9];
				byte camera_mode3 = data[10];
				byte shooting_ui = data[11];

				bool shot_makes = false;
				bool shot_busy = false;
				string rec_state_message = "";

				photoStatusShow = false;

				// Bit 3 of the shooting byte marks busy. Bit 3 of the record byte then marks a
				// shot and overrides the message with SHOT, and any nonzero record phase below
				// overrides it again.
				if (((shooting_ui >> 3) & 0b00000001) == 0b00000001)
				{
					shot_busy = true;
					rec_state_message = "BUSY";
					photoStatusShow = true;
				}

				if (((rec_state >> 3) & 0b00000001) == 0b00000001)
				{
					shot_makes = true;
					shot_busy = true;
					rec_state_message = "SHOT";
					photoStatusShow = true;
				}

				// Bits 6 and 7 of the record byte give the recording phase. Only 0b10 counts as
				// actively recording; starting and stopping still show the status block.
				switch ((rec_state >> 6) & 0b00000011)
				{
					case 0b00:
						recordStatusShow = false;
						recordActive = false;
						break;
					case 0b01:
						rec_state_message = "REC starting";
						recordActive = false;
						recordStatusShow = true;
						break;
					case 0b10:
						rec_state_message = "REC";
						recordActive = true;
						recordStatusShow = true;
						break;
					case 0b11:
						rec_state_message = "REC stopping";
						recordActive = false;
						recordStatusShow = true;
						break;
				}


				bool focus_available = (data[12] == 0x01) ? true : false;
				byte focus_type = data[13];
				byte focus_flags = data[14];

				ushort focus_area_width = (ushort)(data[15] + ((ushort)data[16] << 8));
				ushort focus_area_height = (ushort)(data[17] + ((ushort)data[18] << 8));
				// Focus coordinates arrive in thousandths, so 500 becomes 0.5. ShowFocusPoint
				// later scales them by the control size.
				double focus_x = ((double)(ushort)(data[19] + ((ushort)data[20] << 8))) / 1000.0;
				double focus_y = ((double)(ushort)(data[21] + ((ushort)data[22] << 8))) / 1000.0;
				byte focusing = data[23];

				byte fiused_20mm = data[24];

				// Height over width as a percentage, so 50 and 100 give 50. It is displayed only
				// in the MF branch below.
				int focus_percentage = (int)((float)focus_area_height / (float)focus_area_width * 100.0);

				Status.current_afx = focus_x;
				Status.current_afy = focus_y;
				// -1 is written for the manual focus value on every packet.
				Status.current_mf = -1.0;

				switch (focus_type)
				{
					case 0x00:
						focus_type_str = "AFC";
						break;
					case 0x01:
						focus_type_str = "AFS";
						break;
					default:
						focus_type_str = "";
						break;
				}

				byte aperture_enable = data[25];

				// Zoom arrives in hundredths: 250 is shown as x2.5 and sets Status.current_zoom to
				// 2.5.
				ushort digital_zoom = (ushort)(data[34] + ((ushort)data[35] << 8));
				ushort digital_zoom_max = 0;

				// A packet without bytes 36 and 37 leaves the maximum at 0, and that 0 also
				// becomes the slider maximum.
				try
				{
					digital_zoom_max = (ushort)(data[36] + ((ushort)data[37] << 8));
				}
				catch { }

				string digital_zoom_str = "x" + (digital_zoom / 100.0).ToString("F1", nfi);

				Status.current_zoom = digital_zoom / 100.0;

				//upside down auto lens flip
				if (Status.auto_flip_upsidedown)
				{
					// With auto flip on, an upside-down camera gets flip method 2 while not
					// recording and 0 while recording; an upright camera always gets 0. The
					// current method is read first so SetFlipMethod is called only on a change.
					// This runs on the calling thread.
					if (upside_down == 1)
					{
						if (recordActive)
						{
							if (MediaHelper.camera.GetFlipMethod() != 0)
								MediaHelper.camera.SetFlipMethod(0);
						}
						else
						{
							if (MediaHelper.camera.GetFlipMethod() != 2)
								MediaHelper.camera.SetFlipMethod(2);
						}
					}
					else
					{
						if (MediaHelper.camera.GetFlipMethod() != 0)
							MediaHelper.camera.SetFlipMethod(0);
					}
				}

				// Synchronous, so the receive thread waits until the widgets are updated.
				Application.Current.Dispatcher.Invoke(() => {

					if (orientation_lock == 1)
					{
						value_orientationlocked.Foreground = Brushes.Yellow;
						actionOrientationLock.Visibility = Visibility.Visible;
						actionOrientationUnlock.Visibility = Visibility.Collapsed;
					}
					else
					{
						value_orientationlocked.Foreground = Brushes.Gray;
						actionOrientationLock.Visibility = Visibility.Collapsed;
						actionOrientationUnlock.Visibility = Visibility.Visible;
					}

					// Both position buttons are reset to gray first. If both flags are set, selfie
					// ends up highlighted.
					actionPositionNormal.Foreground = Brushes.Gray;
					actionPositionSelfie.Foreground = Brushes.Gray;
					if (position_normal)
					{
						actionPositionNormal.Foreground = Brushes.Yellow;
						actionPositionSelfie.Foreground = Brushes.Gray;
					}
					if (position_selfie)
					{
						actionPositionNormal.Foreground = Brushes.Gray;
						actionPositionSelfie.Foreground = Brushes.Yellow;
					}

					// FPV mode selects the third gimbal-mode item. Leaving FPV clears the
					// selection only if that item is still selected.
					if (fpv_mode)
					{
						actionGimbalMode.SelectedIndex = 2;
					}
					else
					{
						if (actionGimbalMode.SelectedIndex == 2)
							actionGimbalMode.SelectedIndex = -1;
					}


					value_pan.Text = Status.current_pan.ToString("F1", Status.nfi);
					value_tilt.Text = Status.current_tilt.ToString("F1", Status.nfi);
					value_dutch.Text = Status.current_dutch.ToString("F1", Status.nfi);

					if (recordActive)
					{
						record_start_image.Visibility = Visibility.Collapsed;
						record_stop_image.Visibility = Visibility.Visible;
					}
					else
					{
						record_start_image.Visibility = Visibility.Visible;
						record_stop_image.Visibility = Visibility.Collapsed;
					}

					if (shot_busy)
					{
						shot_busy_image.Visibility = Visibility.Visible;
						shot_image.Visibility = Visibility.Collapsed;
					}
					else
					{
						shot_busy_image.Visibility = Visibility.Collapsed;
						if (shot_makes)
							shot_image.Visibility = Visibility.Collapsed;
						else
							shot_image.Visibility = Visibility.Visible;
					}

					// The status block shows for any record phase other than idle, or for a busy
					// or shot photo state.
					if (recordStatusShow || photoStatusShow)
					{
						if (recordStatusBlock.Visibility != Visibility.Visible)
							recordStatusBlock.Visibility = Visibility.Visible;
					}
					else
					{
						if (recordStatusBlock.Visibility != Visibility.Collapsed)
							recordStatusBlock.Visibility = Visibility.Collapsed;
					}

					value_recstate.Text = rec_state_message;


					//focus info
					if (focus_available)
					{
						// When focus info is unavailable, the focus text and the AF set button
						// keep their last state.
						focus_type_message.Text = focus_type_str;

						if (focus_type_str == "MF")
						{
							focus_percentage_message.Text = focus_percentage.ToString() + "%";

							af_set_button.Visibility = Visibility.Collapsed;

							focusTimer?.Stop();
							focus_point_rect.Visibility = Visibility.Collapsed;
						}
						else
						{
							focus_percentage_message.Text = "";

							af_set_button.Visibility = Visibility.Visible;
						}
					}

					//focus type button visuals
					afs_button.Foreground = afc_button.Foreground = Brushes.White;
					// Both focus-type buttons are reset to white and then the active one is
					// highlighted. An unknown type leaves both white.
					switch (focus_type_str)
					{
						case "AFS":
							afs_button.Foreground = Brushes.Yellow;
							break;
						case "AFC":
							afc_button.Foreground = Brushes.Yellow;
							break;
					}

					//zoom
					zoomField.Text = digital_zoom_str;

					dzoom_value_field.Text = digital_zoom_str;

					// The slider value follows telemetry only while the pointer is not over it, so
					// a user drag is not pulled back mid-move.
					dzoom_slider.Maximum = (double)digital_zoom_max;
					if (Slider_locked != dzoom_slider)
						dzoom_slider.Value = (double)digital_zoom;


					//show focuspoint
					ShowFocusPoint(focus_x, focus_y);
					ShowFocusing(focusing);


					// Playback and unknown modes hide the live-view controls and show the playback
					// block. Every other mode shows them, including the empty mode before any text
					// telemetry arrives.
					if (camera_mode == "playback" || camera_mode == "unknown")
					{
						playback_block.Visibility = Visibility.Visible;
						
						ControlBlockRight.Visibility = Visibility.Collapsed;
						topBlock.Visibility = Visibility.Collapsed;
						focus_block.Visibility = Visibility.Collapsed;
						focus_point_rect.Visibility = Visibility.Collapsed;
						histogram_grid.Visibility = Visibility.Collapsed;
						zoom_mode_digital.Visibility = Visibility.Collapsed;
					}
					else
					{
						playback_block.Visibility = Visibility.Collapsed;

						ControlBlockRight.Visibility = Visibility.Visible;
						topBlock.Visibility = Visibility.Visible;
						focus_block.Visibility = Visibility.Visible;
						focus_point_rect.Visibility = Visibility.Visible;
						histogram_grid.Visibility = Visibility.Visible;
						zoom_mode_digital.Visibility = Visibility.Visible;
					}
				});
			}

			if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY2)
			{
				histogramTimestamp = Network.GetTimestamp();

				// The histogram receives the whole packet and a length 15 bytes shorter than the
				// packet.
				histogram?.SetHistagram(data, data.Length - 2 - 10 - 3);
				histogram?.DrawLayer();
			}

			if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY3)
			{
				bool tracking_good = (data[2] == 1) ? true : false;
				// Tracking values are fractions of the frame scaled by 65535, so 32768 gives about
				// 0.5. x and y are the centre of the box.
				double tracking_x = ((double)(ushort)(data[3] + ((ushort)data[4] << 8))) / 65535.0;
				double tracking_y = ((double)(ushort)(data[5] + ((ushort)data[6] << 8))) / 65535.0;
				double tracking_width = ((double)(ushort)(data[7] + ((ushort)data[8] << 8))) / 65535.0;
				double tracking_height = ((double)(ushort)(data[9] + ((ushort)data[10] << 8))) / 65535.0;

				// Stamped so Rectimer_Elapsed can hide the box once updates stop.
				tracking_timestamp = Network.GetTimestamp();

				Application.Current.Dispatcher.Invoke(() =>
				{
					ShowTrackingArea(tracking_good, tracking_x, tracking_y, tracking_width, tracking_height);
				});
			}
		}

		/// <summary>
		/// Places tracking_area from a normalized centre and size, scaled by the player window
		/// size. With x 0.5, w 0.2 and a player 1000 pixels wide, the left margin is 400 and the
		/// width 200. Blue marks good tracking and red marks lost tracking. An all-zero box hides
		/// it, which is how Rectimer_Elapsed clears a stale box.
		/// </summary>
		public void ShowTrackingArea(bool good, double x, double y, double w, double h)
		{
			//adapt to scale
			double winw = player.Width;
			double winh = player.Height;

			//set color
			if (good)
			{
				if (tracking_area.Background != Brushes.Blue)
				{
					tracking_area.Background = Brushes.Blue;
				}
			}
			else
			{
				if (tracking_area.Background != Brushes.Red)
				{
					tracking_area.Background = Brushes.Red;
				}
			}

			//hide if all zero
			if (x == 0 && y == 0 && w == 0 && h == 0)
			{
				tracking_area.Visibility = Visibility.Collapsed;
			}
			else
			{
				tracking_area.Visibility = Visibility.Visible;
			}

			// Any exception from setting the geometry is swallowed, leaving the previous
			// placement.
			try
			{
				tracking_area.Margin = new Thickness
					((x - w / 2.0) * winw,
					(y - h / 2.0) * winh,
					0, 0);

				tracking_area.Width = w * winw;
				tracking_area.Height = h * winh;
			}
			catch { }
		}

		/// <summary>
		/// Centres focus_point_rect on the given fractions of this control's laid-out size. For
		/// example, 0.5, 0.5 on a 960 by 540 control puts its centre at 480, 270.
		/// </summary>
		public void ShowFocusPoint(double x_percentage, double y_percentage)
		{

			double dx = (ActualWidth * x_percentage);
			double dy = (ActualHeight * y_percentage);

			try
			{
				focus_point_rect.Margin = new Thickness(dx - focus_point_rect.Width / 2.0, dy - focus_point_rect.Height / 2.0, 0, 0);
			}
			catch { }

		}

		/// <summary>
		/// Only bit 0 of the focusing byte is used: 1 starts the blink timer, and 0 stops it and
		/// leaves the marker visible. A repeated identical byte returns early, so the timer is not
		/// restarted on every packet.
		/// </summary>
		public void ShowFocusing(byte state)
		{
			if (focusing_prev_state == state)
				return;

			focusing_prev_state = state;

			switch (state & 0b00000001)
			{
				case 0:
					focusTimer?.Stop();
					focus_point_rect.Visibility = Visibility.Visible;
					break;
				case 1:
					focusTimer?.Start();
					break;
			}
		}

		/// <summary>
		/// Image buttons send a command chosen by element name. The zoom images send a step of 1 or
		/// -1 only while the left button is pressed; any other button sends 0.
		/// </summary>
		private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
		{
			switch (((System.Windows.Controls.Image)sender).Name)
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

				case "camera_mode_photo":
					NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"photo\"}");
					break;

				case "camera_mode_video":
					NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}");
					break;

				case "camera_mode_playback":
					NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"playback\"}");
					break;

				case "digital_zoom_in":
					NetworkHelper.SendBinaryCommand(5, 1, (short)((e.LeftButton == MouseButtonState.Pressed) ? 1 : 0), 0, 0);
					break;
				case "digital_zoom_out":
					NetworkHelper.SendBinaryCommand(5, 1, (short)((e.LeftButton == MouseButtonState.Pressed) ? -1 : 0), 0, 0);
					break;


			}
		}

		public void ShowCameraSettings()
		{
			ToggleSettingsWindow();
		}

		/// <summary>
		/// The settings window is created on the first call and closed on the next. Its onClosed
		/// handler also clears the field, so a window the user closed is created again on the next
		/// toggle.
		/// </summary>
		private void ToggleSettingsWindow()
		{
			if(settingsWindow == null)
			{
				settingsWindow = new DJI_Pocket3_SettingsWindow();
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

		/// <summary>
		/// Formats a count of seconds as HH:MM:SS with two-digit zero padding, so 3725 gives
		/// 01:02:05. Hours are not wrapped, so 100 hours or more print three digits.
		/// </summary>
		public static string makeTime(UInt64 value)
		{
			uint hours = (uint)(value / 3600ul);
			uint minutes = (uint)((value % 3600ul) / 60ul);
			uint seconds = (uint)(value - (hours * 3600) - (minutes * 60));

			string v1 = (10 > hours ? "0" + hours.ToString() : hours.ToString() );
			string v2 = (10 > minutes ? "0" + minutes.ToString() : minutes.ToString());
			string v3 = (10 > seconds ? "0" + seconds.ToString() : seconds.ToString());

			return v1 + ":" + v2 + ":" + v3;
		}

		/// <summary>
		/// Buttons map by element name to fixed commands. The af_set, ae_set and set_tracking_area
		/// buttons instead arm a one-shot pointer mode: they save the current mode and show a cross
		/// cursor.
		/// </summary>
		private void ActionButton_Click(object sender, RoutedEventArgs e)
		{
			switch (((System.Windows.Controls.Button)sender).Name)
            {
				case "actionPositionNormal":
					NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"normal\"}");
					break;
				case "actionPositionSelfie":
					NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"selfie\"}");
					break;
				case "actionPitchLock":
					NetworkHelper.SendString("!{\"cmd\":\"pitch\",\"param\":\"lock\"}");
					break;
				case "actionPitchUnlock":
					NetworkHelper.SendString("!{\"cmd\":\"pitch\",\"param\":\"unlock\"}");
					break;
				case "actionOrientationLock":
					NetworkHelper.SendString("!{\"cmd\":\"orientation\",\"param\":\"lock\"}");
					break;
				case "actionOrientationUnlock":
					NetworkHelper.SendString("!{\"cmd\":\"orientation\",\"param\":\"unlock\"}");
					break;

				case "wakeup_button":
					NetworkHelper.SendString("!{\"cmd\":\"power\",\"param\":\"wakeup\"}");
					break;
				case "shutdown_button":
					NetworkHelper.SendString("!{\"cmd\":\"power\",\"param\":\"shutdown\"}");
					break;

				case "follow_mode_slow":
					NetworkHelper.SendString("!{\"cmd\":\"gimbal\",\"param\":\"follow\",\"value\":\"slow\"}");
					break;
				case "follow_mode_fast":
					NetworkHelper.SendString("!{\"cmd\":\"gimbal\",\"param\":\"follow\",\"value\":\"fast\"}");
					break;

				case "afc_button":
					NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afc\"}");
					break;
				case "afs_button":
					NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afs\"}");
					break;

				case "af_set_button":
					prevMouseMoveType = mouseMoveType;
					mouseMoveType = MoveType.SET_FOCUS;
					player.Cursor = Cursors.Cross;
					break;

				case "ae_locked_button":
					NetworkHelper.SendString("!{\"cmd\":\"exposure\",\"param\":\"auto\",\"value\":\"lock\"}");
					break;
				case "ae_unlocked_button":
					NetworkHelper.SendString("!{\"cmd\":\"exposure\",\"param\":\"auto\",\"value\":\"unlock\"}");
					break;
				case "ae_clear_button":
					NetworkHelper.SendString("!{\"cmd\":\"exposure\",\"param\":\"center\"}");
					break;
				case "ae_set_button":
					prevMouseMoveType = mouseMoveType;
					mouseMoveType = MoveType.SET_EXPOSURE;
					player.Cursor = Cursors.Cross;
					break;


				case "cancel_tracking":
					NetworkHelper.SendString("!{\"cmd\":\"tracking\",\"param\":\"stop\",\"value\":\"\"}");
					break;

				case "set_tracking_area":
					prevMouseMoveType = mouseMoveType;
					mouseMoveType = MoveType.SET_TRACKING_AREA;
					player.Cursor = Cursors.Cross;
					break;
			}
		}

		/// <summary>
		/// Returns early under UI_locked, so only user selections are sent. The value is the
		/// selected ComboBoxItem's content; if the item is not a ComboBoxItem, the value stays
		/// empty.
		/// </summary>
		private void ActionComboSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			if (UI_locked)
				return;

			System.Windows.Controls.ComboBox obj = (System.Windows.Controls.ComboBox)sender;

			string value = "";
			try { value = ((System.Windows.Controls.ComboBoxItem)obj.SelectedItem).Content.ToString(); } catch { }
			string command;

			switch (obj.Name)
			{

				case "actionComboColor":
					command = "!{\"cmd\":\"color\",\"param\":\"" + value + "\"}";
					NetworkHelper.SendString(command);
					break;

				case "actionComboScene":
					command = "!{\"cmd\":\"scene\",\"param\":\"" + value + "\"}";
					NetworkHelper.SendString(command);
					break;

				case "actionComboWb":
					// Custom white balance carries the slider value as the temperature.
					if (value == "custom")
						command = "!{\"cmd\":\"wb\",\"param\":\"" + value + "\",\"value\":\"" + actionSliderCustomWB.Value.ToString() + "\"}";
					else
						command = "!{\"cmd\":\"wb\",\"param\":\"" + value + "\"}";
					NetworkHelper.SendString(command);
					break;

				case "actionComboVideomode":
					command = "!{\"cmd\":\"video_mode\",\"param\":\"" + value + "\"}";
					NetworkHelper.SendString(command);
					break;

				case "actionComboShutter":
					// The shutter combo holds plain strings, so SelectedValue is used. The seconds
					// mark in values such as 8" is escaped with a backslash for the JSON text.
					// With nothing selected, the command is skipped.
					try { value = (obj.SelectedValue.ToString()).Replace("\"", "\\\""); }
					catch { break; }
					command = "!{\"cmd\":\"shutter\",\"param\":\"" + value + "\"}";
					NetworkHelper.SendString(command);
					break;

				case "actionComboISO":
					command = "!{\"cmd\":\"iso\",\"param\":\"" + value + "\"}";
					NetworkHelper.SendString(command);
					break;

				case "actionComboEV":
					command = "!{\"cmd\":\"ev\",\"param\":\"" + value + "\"}";
					NetworkHelper.SendString(command);
					break;

				case "actionGimbalMode":
					// The displayed name is mapped to the token without a hyphen.
					if (value == "tilt-locked")
						value = "tiltlocked";
					command = "!{\"cmd\":\"gimbal\",\"param\":\"mode\",\"value\":\"" + value + "\"}";
					NetworkHelper.SendString(command);
					break;

			}
		}

		/// <summary>
		/// Ignored under UI_locked, so values set by code during Parse are not sent.
		/// </summary>
		private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (UI_locked)
				return;

			string name = ((System.Windows.Controls.Slider)sender).Name;

			if (name == "actionSliderCustomWB")
			{
				// The temperature is rounded to the nearest whole number and then cut down to a
				// multiple of 100, so 5678.4 becomes 5678 and then 5600.
				int wb = Convert.ToInt16(e.NewValue);

				wb = (wb / 100) * 100;

				wbCustomValue.Text = wb.ToString() + "K";

				NetworkHelper.SendString("!{\"cmd\":\"wb\",\"param\":\"custom\",\"value\":\"" + wb.ToString() + "\"}");
			}
			else
			if (name == "dzoom_slider")
			{
				// Zoom is sent only while the pointer is over this slider, so values set from
				// telemetry are not echoed back.
				if (Slider_locked == dzoom_slider)
				{
					int digital_zoom = Convert.ToInt16(e.NewValue);

					NetworkHelper.SendString("!{\"cmd\":\"dzoom\",\"param\":\"set\",\"value\":\"" + digital_zoom + "\"}");
				}
			}
		}

		/// <summary>
		/// Marks the hovered slider for the telemetry and echo checks above.
		/// </summary>
		private void ActionSlider_MouseEnter(object sender, MouseEventArgs e)
		{
			Slider_locked = (FormattedSlider)sender;
		}

		private void ActionSlider_MouseLeave(object sender, MouseEventArgs e)
		{
			Slider_locked = null;
		}

		/// <summary>
		/// Runs on a thread-pool thread, so all work is moved to the dispatcher. While recording,
		/// the rec circle flips on each tick, giving a one-second blink cycle. A tracking box with
		/// no update for more than 3000 Network.GetTimestamp units is hidden and its timestamp
		/// reset. The histogram timestamp is not reset, so a stale histogram is cleared on every
		/// tick until new data arrives.
		/// </summary>
		private void Rectimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(() => {
				if (recordActive)
				{
					if (rec_circle.Visibility == Visibility.Visible)
						rec_circle.Visibility = Visibility.Collapsed;
					else
						rec_circle.Visibility = Visibility.Visible;
				}
				else
				{
					if (rec_circle.Visibility != Visibility.Collapsed)
						rec_circle.Visibility = Visibility.Collapsed;
				}

				if(tracking_timestamp>0.0 && Network.GetTimestamp() - tracking_timestamp > 3000)
				{
					tracking_timestamp = 0.0;
					ShowTrackingArea(false, 0, 0, 0, 0);
				}

				if (histogramTimestamp>0.0 && Network.GetTimestamp() - histogramTimestamp > 3000)
                {
					histogram.Clear();
				}
			});
			
		}

		/// <summary>
		/// Moves the change to the dispatcher, so it can be called from any thread.
		/// </summary>
		private void ShowMainGrid(bool state)
		{
			Application.Current.Dispatcher.Invoke(() =>
			{
				maingrid.Visibility = state ? Visibility.Visible : Visibility.Collapsed;
			});
		}

		/// <summary>
		/// Any change of visibility, whether shown or hidden, closes the settings window.
		/// </summary>
		private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if(settingsWindow!=null)
			{
				settingsWindow.Close();
				settingsWindow = null;
			}
		}

		/// <summary>
		/// Stops and disposes both thread-pool timers and removes the static joystick handler. The
		/// null checks make a second call skip the timers.
		/// </summary>
		public void Close()
		{
			if (rectimer != null)
			{
				rectimer.Stop();
				rectimer.Elapsed -= Rectimer_Elapsed;
				rectimer.Dispose();
				rectimer = null;
			}
			if (joystickTimer != null)
			{
				joystickTimer.Stop();
				joystickTimer.Elapsed -= JoystickTimer_Elapsed;
				joystickTimer.Dispose();
				joystickTimer = null;
			}
			Joystick.onTriggerChanged -= Joystick_onTriggerChanged;
		}

		//input events from main window, ie from mouse, keboard, etc - universal as posible
		public void onMouseMoveUniversal(int X, int Y, uint button)
		{
			// The side panel shows while the pointer is within sidePanel.size pixels of the
			// overlay's right edge.
			if(sidePanel!=null)
            {
				if (X > Status.overlay.Width - sidePanel.size)
					sidePanel.Show();
				else
					sidePanel.Hide();
			}


			// Modes not listed, including NONE and POINTTOCENTER, behave like relative steering.
			switch (mouseMoveType)
			{
				case MoveType.RELATIVE:
				default:
					{
						// Moving over the right control block drops the anchor, so the gimbal
						// stops receiving drag updates while the user works the controls.
						if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
						{
							startX = 0.0;
							startY = 0.0;
							break;
						}

						if (button == 0 || startX == 0.0f || startY == 0.0f)
							break;

						// Speed grows with distance from the anchor. 100 pixels gives 0.25, and
						// the value is capped at plus or minus 0.5 from 200 pixels on. Scaled by
						// 65535, that is 16383 and at most 32767. Y is negated, so dragging up
						// gives positive tilt.
						double dx = ((X - startX) * 0.5) / 200.0;
						double dy = ((Y - startY) * 0.5) / 200.0;

						if (dx > 0.5)
							dx = 0.5;

						if (dx < -0.5)
							dx = -0.5;
						if (dy > 0.5)
							dy = 0.5;
						if (dy < -0.5)
							dy = -0.5;

						short value1 = (short)(dx * 65535);
						short value2 = (short)(-dy * 65535);

						// Unchanged speeds are not resent.
						if (prev_value1 == value1 && prev_value2 == value2)
							break;
						prev_value1 = value1;
						prev_value2 = value2;

						NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
					}
					break;
                case MoveType.SET_TRACKING_AREA:
					{
						// Grows the selection box from its fixed top-left corner to the pointer.
						// Dragging left of or above that corner gives a negative size, which WPF
						// rejects and the catch ignores, so the box keeps its last size.
						double x = tracking_area_select.Margin.Left;
						double y = tracking_area_select.Margin.Top;

						try
                        {
							tracking_area_select.Width = X - x;
							tracking_area_select.Height = Y - y;
						}
						catch
                        {

                        }
					}
					break;
			}
		}

		public void onMouseDownUniversal(int X, int Y, uint button)
		{
			// Any click in the view first closes an open settings window.
			if (settingsWindow != null)
			{
				ToggleSettingsWindow();
			}

			switch (mouseMoveType)
			{
				case MoveType.RELATIVE:
				case MoveType.POINTTOCENTER:
				default:
					{
						if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
						{
							startX = 0.0f;
							startY = 0.0f;
							break;
						}

						// The anchor is set only when it is empty, so a second press during a drag
						// keeps the first anchor.
						if (startX == 0)
							startX = X;

						if (startY == 0)
							startY = Y;
					}
					break;

				case MoveType.SET_FOCUS:
					{
						// Focus mode ends after one click and always returns to relative steering
						// rather than to the saved mode.
						mouseMoveType = MoveType.RELATIVE;
						player.Cursor = Cursors.SizeAll;

						// The click is sent as fractions of this control with six decimals, so X
						// 480 on a control 960 wide gives 0.500000.
						double dx = X / this.ActualWidth;
						double dy = Y / this.ActualHeight;

						string f1 = dx.ToString("F6", nfi);
						string f2 = dy.ToString("F6", nfi);

						NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"point\",\"value\":\"" + f1 + "\",\"value2\":\"" + f2 + "\"}");

					}
					break;

				case MoveType.SET_EXPOSURE:
					{
						prevMouseMoveType = MoveType.RELATIVE;
						mouseMoveType = MoveType.RELATIVE;
						player.Cursor = Cursors.SizeAll;

						// rows = 7, cols = 11
						// first row first cell index = 0, first row last cell index = 11
						// last row first cell index = 84, last row last cell index = 95

						double col = Math.Round((X / this.ActualWidth) * 11.0);
						double row = Math.Round((Y / this.ActualHeight) * 7.0);

						// Math.Round rounds halves to even. A click at the centre gives col
						// round(5.5)=6 and row round(3.5)=4, so index = 6 + 4*12 = 54.
						int index = (int)(col + (row * 12.0));

						NetworkHelper.SendString("!{\"cmd\":\"exposure\",\"param\":\"point\",\"value\":\"" + index.ToString() + "\"}");

					}
					break;

				case MoveType.SET_TRACKING_AREA:
					{
						// The press fixes the top-left corner of a zero-size selection box at the
						// pointer.
						tracking_area_select.Visibility = Visibility.Visible;
						tracking_area_select.Width = 0;
						tracking_area_select.Height = 0;
						tracking_area_select.Margin = new Thickness(X, Y, 0, 0);
					}
					break;
			}
		}

		public void onMouseUpUniversal(int X, int Y, uint button)
		{
			// Releasing in relative mode clears the anchor and sends zero speeds so the gimbal
			// stops.
			switch (mouseMoveType)
            {
				case MoveType.RELATIVE:
				default:
					{
						startX = 0.0f;
						startY = 0.0f;
						NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
					}
					break;

				case MoveType.SET_TRACKING_AREA:
					{

						// Converts the box to fractions of the player window, with x and y at its
						// centre. A box at 400,100 sized 200 by 100 in a 1000 by 500 player gives
						// x 0.5, y 0.3, width 0.2 and height 0.2.
						double width = tracking_area_select.Width / player.Width;
						double height = tracking_area_select.Height / player.Height;

						double x = tracking_area_select.Margin.Left / player.Width + width / 2.0;
						double y = tracking_area_select.Margin.Top / player.Height + height / 2.0;

						// Formatted with the dot separator and default precision.
						string fx = x.ToString(nfi);
						string fy = y.ToString(nfi);
						string fwidth = width.ToString(nfi);
						string fheight = height.ToString(nfi);

						NetworkHelper.SendString("!{\"cmd\":\"tracking\",\"param\":\"start\",\"value\":\"" + fx + "\",\"value2\":\"" + fy +
							"\",\"value3\":\"" + fwidth + "\",\"value4\":\"" + fheight + "\"}");

						// Restores the mode saved when the tracking button was pressed.
						mouseMoveType = prevMouseMoveType;

						tracking_area_select.Visibility = Visibility.Collapsed;
						tracking_area_select.Width = 0;
						tracking_area_select.Height = 0;
						tracking_area_select.Margin = new Thickness(0, 0, 0, 0);

						player.Cursor = Cursors.SizeAll;

					}
					break;
			}
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			switch (((System.Windows.Controls.Button)sender).Name)
			{
				case "play_button":
					NetworkHelper.SendString("!{\"cmd\":\"playback\",\"param\":\"play\"}");
					break;

				case "pause_button":
					NetworkHelper.SendString("!{\"cmd\":\"playback\",\"param\":\"pause\"}");
					break;

				case "resume_button":
					NetworkHelper.SendString("!{\"cmd\":\"playback\",\"param\":\"resume\"}");
					break;
			}
		}

		/// <summary>
		/// Rotation is divided by 120 with integer division. One notch of 120 sends 200, 240 sends
		/// 400, and a partial notch under 120 sends 0.
		/// </summary>
		public void onMouseWheelUniversal(int Rotation)
		{
			NetworkHelper.SendBinaryCommand(5, 0, 0, 0, (short)((Rotation / 120) * 200.0));
		}

		/// <summary>
		/// Current keyboard speed for each axis. Both are kept so each key event sends both axes,
		/// and releasing one key does not stop the other axis.
		/// </summary>
		double pan_speed_keyboard = 0.0f;
		double tilt_speed_keyboard = 0.0f;

		/// <summary>
		/// Auto-repeat events are ignored, so a held key sends one start command on press and one
		/// stop command on release. Direction keys use 0.1, which becomes 6553 after scaling by
		/// 65535; right is positive pan and up is positive tilt.
		/// </summary>
		public void ParseKey(CustomKey key, KeyEventArgs args)
		{

			switch (key)
			{
				case CustomKey.MOVE_LEFT:
					if (!args.IsRepeat)
					{
						if (args.IsDown)
							pan_speed_keyboard = -0.1;
						else
							pan_speed_keyboard = 0.0;
						short value1 = (short)(pan_speed_keyboard * 65535);
						short value2 = (short)(tilt_speed_keyboard * 65535);
						NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
					}
					break;
				case CustomKey.MOVE_RIGHT:
					if (!args.IsRepeat)
					{
						if (args.IsDown)
							pan_speed_keyboard = 0.1;
						else
							pan_speed_keyboard = 0.0;
						short value1 = (short)(pan_speed_keyboard * 65535);
						short value2 = (short)(tilt_speed_keyboard * 65535);
						NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
					}
					break;
				case CustomKey.MOVE_UP:
					if (!args.IsRepeat)
					{
						if (args.IsDown)
							tilt_speed_keyboard = 0.1;
						else
							tilt_speed_keyboard = 0.0;
						short value1 = (short)(pan_speed_keyboard * 65535);
						short value2 = (short)(tilt_speed_keyboard * 65535);
						NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
					}
					break;
				case CustomKey.MOVE_DOWN:
					if (!args.IsRepeat)
					{
						if (args.IsDown)
							tilt_speed_keyboard = -0.1;
						else
							tilt_speed_keyboard = 0.0;
						short value1 = (short)(pan_speed_keyboard * 65535);
						short value2 = (short)(tilt_speed_keyboard * 65535);
						NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
					}
					break;

				case CustomKey.REC_SHOT:
					if (!args.IsRepeat)
					{
						// Acts on the last known camera mode: a shot in photo mode, a start or
						// stop in video mode depending on recordActive, and nothing in any other
						// mode.
						switch (camera_mode)
						{
							case "photo":
								Status.overlay.ShowQuickMessage("Shot");
								NetworkHelper.SendString("!{\"cmd\":\"shot\"}");
								break;
							case "video":
								if (recordActive)
								{
									Status.overlay.ShowQuickMessage("Recording stop");
									NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}");
								}
								else
								{
									Status.overlay.ShowQuickMessage("Recording start");
									NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}");
								}
								break;
						}
					}
					break;

				case CustomKey.PHOTO_VIDEO:
					if (!args.IsRepeat)
					{
						// Switches to the other of photo and video. In any other mode nothing is
						// sent.
						switch (camera_mode)
						{
							case "photo":
								Status.overlay.ShowQuickMessage("Set video mode");
								NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}");
								break;
							case "video":
								Status.overlay.ShowQuickMessage("Set photo mode");
								NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"photo\"}");
								break;
						}
					}
					break;

				case CustomKey.ZOOM_IN:
					if (!args.IsRepeat)
					{
						if (args.IsDown)
						{
							NetworkHelper.SendBinaryCommand(5, 1, 1, 0, 0);
						}
						else
						{
							NetworkHelper.SendBinaryCommand(5, 1, 0, 0, 0);
						}
					}
					break;

				case CustomKey.ZOOM_OUT:
					if (!args.IsRepeat)
					{
						if (args.IsDown)
						{
							NetworkHelper.SendBinaryCommand(5, 1, -1, 0, 0);
						}
						else
						{
							NetworkHelper.SendBinaryCommand(5, 1, 0, 0, 0);
						}
					}
					break;
			}
		}

		/// <summary>
		/// Polls every 1000 ms until a joystick is found, then every 50 ms, skipping a tick while
		/// Joystick.Busy is set. It runs on a thread-pool thread.
		/// </summary>
		private void JoystickTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (Joystick.Found)
			{
				joystickTimer.Interval = 50;
				if (!Joystick.Busy)
					ParseJoystick();
			}
			else
			{
				joystickTimer.Interval = 1000;
			}
		}

		/// <summary>
		/// Scales the axis values by 32767, so 0.5 gives 16383. A command is sent only when any of
		/// the three values changes, so a resting stick sends nothing.
		/// </summary>
		public void ParseJoystick()
		{
			double pan = Joystick.Channels[(int)Joystick.Actions.MOVE_PAN].value;
			double tilt = Joystick.Channels[(int)Joystick.Actions.MOVE_TILT].value;
			double zoom = Joystick.Channels[(int)Joystick.Actions.MOVE_ROLL].value;

			short value1 = (short)(pan * 32767);
			short value2 = (short)(tilt * 32767);
			short value3 = (short)(zoom * 32767);

			if (joystick_prev_value1 != value1 || joystick_prev_value2 != value2 || joystick_prev_value3 != value3)
			{
				joystick_prev_value1 = value1;
				joystick_prev_value2 = value2;
				joystick_prev_value3 = value3;

				NetworkHelper.SendBinaryCommand(5, 0, value1, value2, value3);
			}
		}

		/// <summary>
		/// Each trigger acts only on press, when state is true. Toggles choose their command from
		/// the last telemetry, so two presses before new telemetry arrives send the same command
		/// twice.
		/// </summary>
		private void Joystick_onTriggerChanged(int id, bool state)
		{
			switch (id)
			{
				case (int)Joystick.Triggers.CAMERA_MODE_TOGGLE: //btnPhotoVideo
					if (state)
					{
						switch (camera_mode)
						{
							case "photo":
								Status.overlay.ShowQuickMessage("Set video mode");
								NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}");
								break;
							case "video":
								Status.overlay.ShowQuickMessage("Set photo mode");
								NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"photo\"}");
								break;
						}
					}
					break;

				case (int)Joystick.Triggers.REC_SHOT: //btnRecord
					if (state)
					{
						switch (camera_mode)
						{
							case "photo":
								Status.overlay.ShowQuickMessage("Shot");
								NetworkHelper.SendString("!{\"cmd\":\"shot\"}");
								break;
							case "video":
								if (recordActive)
								{
									Status.overlay.ShowQuickMessage("Recording stop");
									NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}");
								}
								else
								{
									Status.overlay.ShowQuickMessage("Recording start");
									NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}");
								}
								break;
						}
					}
					break;

				case (int)Joystick.Triggers.FOCUS_MODE: //btnFocus
					if (state)
					{
						// Both checks read focus_type_str, which only changes with the next
						// telemetry, so at most one of them fires per press.
						if (focus_type_str == "AFC")
						{
							Status.overlay.ShowQuickMessage("Set AFS focus");
							NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afs\"}");
						}

						if (focus_type_str == "AFS")
						{
							Status.overlay.ShowQuickMessage("Set AFC focus");
							NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afc\"}");
						}
					}
					break;

				case (int)Joystick.Triggers.CENTER_POSITION: //btnGimbalPosition
					if (state)
					{
						// A pan within 30 degrees of centre sends selfie; any other pan sends
						// normal.
						if (Math.Abs(Status.current_pan) < 30)
						{
							Status.overlay.ShowQuickMessage("Selfie position");
							NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"selfie\"}");
						}
						else
						{
							Status.overlay.ShowQuickMessage("Center position");
							NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"normal\"}");
						}
					}
					break;

				case (int)Joystick.Triggers.POSITION_LOCK: //btnGimbalLock
					if (state)
					{
						// Chooses lock or unlock from the lock bit of the last binary telemetry.
						if (orientation_lock == 0)
						{
							Status.overlay.ShowQuickMessage("Orientation lock");
							NetworkHelper.SendString("!{\"cmd\":\"orientation\",\"param\":\"lock\"}");
						}
						else
						{
							Status.overlay.ShowQuickMessage("Orientation unlock");
							NetworkHelper.SendString("!{\"cmd\":\"orientation\",\"param\":\"unlock\"}");
						}
					}
					break;
			}
		}
	}
}
