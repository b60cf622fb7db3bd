/*
 * Drives a gimbal camera from the player window by turning telemetry into on-screen readouts and
 * user input into commands sent through NetworkHelper, either as "!"-prefixed JSON strings or as
 * binary speed and zoom commands. Text telemetry arrives in Parse and binary telemetry in
 * ParseBinary. Both update the display through the dispatcher and write angles, exposure and focus
 * into the shared Status object. UI_locked and Slider_locked keep values written by telemetry from
 * being echoed back as commands. Close must run to stop the three timers and detach the static
 * joystick event.
 */
using System;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Net.Sockets;

namespace TalroLix.CameraControl
{
	public partial class DJI_Pilot : System.Windows.Controls.UserControl, CameraControlInterface
	{
		/// <summary>
		/// Fires every 500 ms on a thread-pool thread; its handler blinks the record indicator.
		/// </summary>
		System.Timers.Timer rectimer;
		/// <summary>
		/// Ticks on the UI thread every 100 ms once started, toggling the focus marker so it
		/// blinks; only ShowFocusing starts it.
		/// </summary>
		System.Windows.Threading.DispatcherTimer focusTimer;
		/// <summary>
		/// Polls the joystick; its handler switches the interval between 1000 ms while no joystick
		/// is found and 50 ms once one is.
		/// </summary>
		System.Timers.Timer joystickTimer;
		public PlayerWindow player;
		DJI_Skyport_SettingsWindow settingsWindow;
		/// <summary>
		/// Screen position where a relative drag began; zero in both means no drag is in progress,
		/// and onMouseMoveUniversal checks this before sending speeds.
		/// </summary>
		double startX = 0;
		double startY = 0;
		
		/// <summary>
		/// Last pan and tilt speeds sent from a mouse drag, so a move that produces the same values
		/// sends nothing.
		/// </summary>
		short prev_value1 = 0;
		short prev_value2 = 0;
		short prev_value3 = 0;
		
		/// <summary>
		/// Last pan, tilt and roll values sent from the joystick, compared on each poll so that
		/// only changes are sent.
		/// </summary>
		short joystick_prev_value1 = 0;
		short joystick_prev_value2 = 0;
		short joystick_prev_value3 = 0;
		
		/// <summary>
		/// True only while binary telemetry reports the recording phase, not while it is starting
		/// or stopping; the REC/SHOT key and trigger use it to choose between start and stop.
		/// </summary>
		public bool recordActive;
		public bool recordStatusShow = false;
		public bool photoStatusShow = false;
		
		/// <summary>
		/// Formats numbers with a "." decimal separator whatever the user's culture, for focus
		/// values placed into commands.
		/// </summary>
		NumberFormatInfo nfi = new NumberFormatInfo();
		/// <summary>
		/// While true, the combo box and slider handlers return without sending. Selections made by
		/// code, such as filling the shutter list or applying telemetry, are therefore not echoed
		/// back to the camera. It starts true until the control has loaded.
		/// </summary>
		bool UI_locked = true;
		/// <summary>
		/// Last focusing byte passed to ShowFocusing, which reacts only when this changes.
		/// </summary>
		byte focusing_prev_state = 0;
		/// <summary>
		/// "MF", "AFS", "AFC" or empty, taken from the binary focus type; the joystick focus
		/// trigger also reads it.
		/// </summary>
		string focus_type_str = "";
		/// <summary>
		/// Last camera mode text from telemetry; the REC/SHOT and photo/video toggles act only when
		/// it is "video" or "photo".
		/// </summary>
		string camera_mode = "";
		/// <summary>
		/// Slider currently under the mouse pointer, or null. Telemetry does not overwrite this
		/// slider, and only this slider sends commands when its value changes, so user drags win
		/// over incoming values.
		/// </summary>
		FormattedSlider Slider_locked;
		
		/// <summary>
		/// Loaded into actionComboShutter on load; entries containing a double quote have it
		/// escaped before being placed into the JSON command.
		/// </summary>
		public string[] ShutterOptions = new string[] { "8\"", "7\"", "6\"", "5\"", "4\"", "3.2\"", "3\"", "2.5\"", "2\"", "1.6\"", "1.3\"", "1\"", "1/1.25", "1/1.67", "1/2", "1/2.5", "1/3", "1/4", "1/5", "1/6.25", "1/8", "1/10", "1/12.5", "1/15", "1/20", "1/25", "1/30", "1/40", "1/50", "1/60", "1/80", "1/100", "1/120", "1/160", "1/200", "1/240", "1/320", "1/400", "1/500", "1/640", "1/800", "1/1000", "1/1250", "1/1600", "1/2000", "1/2500", "1/3200", "1/4000", "1/5000", "1/6400", "1/8000" };

		/// <summary>
		/// Decides what a mouse press does. RELATIVE drags steer the gimbal by speed. SET_FOCUS and
		/// SET_EXPOSURE make the next press pick a point and then fall back to RELATIVE.
		/// </summary>
		public enum MoveType
		{
			NONE = 0,
			ABSOLUTE,
			RELATIVE,
			POINTTOCENTER,
			SET_EXPOSURE,
			SET_FOCUS,
			SET_TRACKING_AREA,
		}

		MoveType mouseMoveType = MoveType.RELATIVE;
		MoveType prevMouseMoveType = MoveType.RELATIVE;
		
		/// <summary>
		/// Expected value of byte 1 of a binary telemetry packet; ParseBinary handles only
		/// BINARY_TELEMETRY1.
		/// </summary>
		public enum TelemetryTypes
		{
			BINARY_TELEMETRY1 = 0,
			BINARY_TELEMETRY2,
			BINARY_TELEMETRY3
		}

		PanelControl sidePanel;
		/// <summary>
		/// Keyboard pan and tilt speeds are kept between key events, so holding one arrow key while
		/// pressing another sends both axes together.
		/// </summary>
		double pan_speed_keyboard = 0;
		double tilt_speed_keyboard = 0;

		/// <summary>
		/// Builds the UI, then starts the record and joystick timers and subscribes to the static
		/// Joystick event; Close reverses each of these. The side panel is made after
		/// InitializeComponent because it wraps the named ControlBlockRight element.
		/// </summary>
		public DJI_Pilot(PlayerWindow player)
		{
			this.player = player;

			this.InitializeComponent();
			
			rectimer = new System.Timers.Timer(500);
			rectimer.Elapsed += Rectimer_Elapsed;
			rectimer.Start();
			
			// Created but not started; it runs only while telemetry reports focusing in progress.
			focusTimer = new System.Windows.Threading.DispatcherTimer();
			focusTimer.Tick += FocusTimer_Tick;
			focusTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
			
			joystickTimer = new System.Timers.Timer(1000);
			joystickTimer.Elapsed += JoystickTimer_Elapsed;
			joystickTimer.Start();
			
			// Because the event is static, this subscription keeps the control referenced and
			// called until Close removes it.
			Joystick.onTriggerChanged += Joystick_onTriggerChanged;
			
			nfi.NumberDecimalSeparator = ".";
			
			sidePanel = new PanelControl(PanelControl.Type.Vertical, 150, 20, ControlBlockRight);
			sidePanel.donthide = false;
		}
		
		/// <summary>
		/// Fills the shutter combo with plain strings under UI_locked, so no shutter command is
		/// sent while items are added.
		/// </summary>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			UI_locked = true;
			foreach (string s in ShutterOptions)
			{
				actionComboShutter.Items.Add(s);
			}
			UI_locked = false;
			player.Cursor = Cursors.SizeAll;
		}
		
		/// <summary>
		/// Unloading releases the timers and the joystick subscription through Close.
		/// </summary>
		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			Close();
		}
		
		/// <summary>
		/// Called every 100 ms while focusing, flipping the marker between visible and hidden.
		/// </summary>
		private void FocusTimer_Tick(object sender, EventArgs e)
		{
			if (focus_point_rect.Visibility != Visibility.Visible)
			{
				focus_point_rect.Visibility = Visibility.Visible;
			}
			else
			{
				focus_point_rect.Visibility = Visibility.Hidden;
			}
		}
		
		/// <summary>
		/// Handles text telemetry of the form "key=value,key=value", for example
		/// "camera_mode=video,sd=12GB". Each pair is split on '=' and only the first two parts are
		/// used, so a value cannot contain a comma and anything after a second '=' is dropped.
		/// Unknown keys are ignored. The loop runs synchronously on the UI thread with UI_locked
		/// set, so combo selections made here do not trigger outgoing commands.
		/// </summary>
		public void Parse(byte[] data)
		{
			// The timestamp is updated before any parsing, so even a packet with no known keys
			// counts as fresh telemetry.
			Status.cameraTelemetryTimestamp = Network.GetTimestamp();
			
			App.Current.Dispatcher.Invoke(() =>
			{
				UI_locked = true;
				string[] parts = System.Text.Encoding.ASCII.GetString(data).Split(',');
				foreach (string part in parts)
				{
					string[] keyval = part?.Split('=');
					// Pieces without an '=' are skipped.
					if (keyval.Length >= 2)
					{
						string key = keyval[0];
						string val = keyval[1];
						switch (key)
						{
							case "camera_model":
								value_camera_model.Text = val;
								break;
							// The mode decides which info block and which set of shot or record
							// buttons is shown; any value other than "video" or "photo" hides
							// both.
							case "camera_mode":
								value_cameramode.Text = val;
								this.camera_mode = val;
								this.block_videoinfo.Visibility = (val == "video") ? Visibility.Visible : Visibility.Collapsed;
								this.block_photoinfo.Visibility = (val == "photo") ? Visibility.Visible : Visibility.Collapsed;
								this.camera_mode_video.Opacity = (val == "video") ? 1 : 0.3;
								this.camera_mode_photo.Opacity = (val == "photo") ? 1 : 0.3;
								this.shot_buttons.Visibility = (val == "photo") ? Visibility.Visible : Visibility.Collapsed;
								this.rec_buttons.Visibility = (val == "video") ? Visibility.Visible : Visibility.Collapsed;
								break;
							// An empty value means there is no card, and the "no SD" message
							// replaces the free-space text.
							case "sd":
								value_sdfree.Text = val;
								if (val == "")
								{
									nosd_message.Visibility = Visibility.Visible;
									sd_message.Visibility = Visibility.Hidden;
									value_sdfree.Visibility = Visibility.Hidden;
								}
								else
								{
									nosd_message.Visibility = Visibility.Hidden;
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
							// The second recording-time display is shown only while recordActive,
							// which comes from the binary telemetry.
							case "rec_time":
								value_rectime.Text = val;
								value_rectime2.Text = val;
								if (recordActive)
								{
									if (value_rectime2.Visibility != Visibility.Visible) value_rectime2.Visibility = Visibility.Visible;
								}
								else
								{
									if (value_rectime2.Visibility != Visibility.Collapsed) value_rectime2.Visibility = Visibility.Hidden;
								}
								break;
							case "rec_state":
								value_recstate.Text = val;
								break;
							case "resolution":
								value_resolution.Text = val;
								break;
							// Handled by the settings window only when it is open; otherwise the
							// value is dropped.
							case "format":
								settingsWindow?.Parse(key, val);
								break;
							case "framerate":
								value_fps.Text = val;
								break;
							// "1" highlights the locked state and "0" the unlocked state.
							case "ae_lock":
								value_ae.Foreground = (val == "1") ? Brushes.Yellow : Brushes.Gray;
								ae_locked_button.Foreground = (val == "1") ? Brushes.Yellow : Brushes.Gray;
								ae_unlocked_button.Foreground = (val == "0") ? Brushes.Yellow : Brushes.Gray;
								break;
							case "ae_point":
								try
								{
									byte region = Convert.ToByte(val);
								}
								catch { }
								break;
							case "aperture":
								value_aperture.Text = val;
								break;
							case "shutter":
								value_shutter.Text = val;
								break;
							// Only the combo selection changes here; UI_locked keeps it from
							// sending a shutter command back.
							case "shutter_set":
								this.actionComboShutter.SelectedValue = val;
								break;
							case "iso":
								value_iso.Text = val;
								break;
							case "iso_set":
								Common.SetComboValue(this.actionComboISO, val);
								break;
							// A value that is not a number leaves Status.current_ev unchanged, but
							// the text still goes to the combo box.
							case "ev":
								value_ev.Text = val;
								try
								{
									Status.current_ev = Convert.ToDouble(val, Status.nfi);
								}
								catch { }
								Common.SetComboValue(this.actionComboEV, val);
								break;
							case "image_mode":
								value_vmode.Text = val;
								Common.SetComboValue(this.actionComboVideomode, val);
								break;
							// Each camera type highlights its own button and shows its own blocks.
							// Zoom and IR both show the zoom controls, only zoom shows the focus
							// point area, and only IR shows the IR block. Unrecognised values
							// change nothing.
							case "cam_type":
								switch (val)
								{
									case "wide":
										type_wide_button.Foreground = Brushes.Yellow;
										type_zoom_button.Foreground = Brushes.Gray;
										type_ir_button.Foreground = Brushes.Gray;
										zoomcam_block.Visibility = Visibility.Hidden;
										zoom_block.Visibility = Visibility.Hidden;
										optical_zoom_block.Visibility = Visibility.Hidden;
										ir_block.Visibility = Visibility.Hidden;
										focus_point_area.Visibility = Visibility.Hidden;
										break;
									case "zoom":
										type_wide_button.Foreground = Brushes.Gray;
										type_zoom_button.Foreground = Brushes.Yellow;
										type_ir_button.Foreground = Brushes.Gray;
										zoomcam_block.Visibility = Visibility.Visible;
										zoom_block.Visibility = Visibility.Visible;
										optical_zoom_block.Visibility = Visibility.Visible;
										ir_block.Visibility = Visibility.Hidden;
										focus_point_area.Visibility = Visibility.Visible;
										break;
									case "ir":
										type_wide_button.Foreground = Brushes.Gray;
										type_zoom_button.Foreground = Brushes.Gray;
										type_ir_button.Foreground = Brushes.Yellow;
										zoomcam_block.Visibility = Visibility.Hidden;
										zoom_block.Visibility = Visibility.Visible;
										optical_zoom_block.Visibility = Visibility.Visible;
										ir_block.Visibility = Visibility.Visible;
										focus_point_area.Visibility = Visibility.Hidden;
										break;
								}
								break;
							case "zoom":
								zoomField.Text = val;
								break;
							// Rounded to a whole number to match the "Nx" combo entries, so "2.6"
							// gives "3x"; text that does not parse gives "0x".
							case "zoom_set":
								double val2 = 0;
								try
								{
									val2 = Convert.ToDouble(val, Status.nfi);
									val2 = Math.Round(val2);
								}
								catch { }
								Common.SetComboValue(this.actionComboZoom, val2.ToString("F0") + "x");
								break;
							// Any value other than "full" or "half" leaves both buttons grey.
							case "ir_mode":
								if (val == "full")
								{
									type_ir_full_button.Foreground = Brushes.Yellow;
									type_ir_half_button.Foreground = Brushes.Gray;
								}
								else if (val == "half")
								{
									type_ir_full_button.Foreground = Brushes.Gray;
									type_ir_half_button.Foreground = Brushes.Yellow;
								}
								else
								{
									type_ir_full_button.Foreground = Brushes.Gray;
									type_ir_half_button.Foreground = Brushes.Gray;
								}
								break;
							// Integer division by 100, so "200" gives "2x"; values that are not
							// numbers or do not fit in a byte give "0x".
							case "ir_zoom":
								int irzoom = 0;
								try
								{
									irzoom = Convert.ToByte(val) / 100;
								}
								catch { }
								Common.SetComboValue(this.actionComboIrZoom, irzoom.ToString() + "x");
								break;
							case "ir_color_mode":
								Common.SetComboValue(this.actionComboIrColor, val);
								break;
							case "ir_color_en":
								this.ir_temp_enabled.IsChecked = (val == "1");
								break;
							// Skipped while the user's pointer is on this slider; otherwise a
							// non-numeric value sets both the slider and the label to 0.
							case "ir_color_min":
								if (Slider_locked != ir_min_temp_slider)
								{
									int ircomin = 0;
									try
									{
										ircomin = Convert.ToInt16(val);
									}
									catch { }
									ir_min_temp_slider.Value = ircomin;
									ir_min_temp_val.Text = ircomin.ToString();
								}
								break;
							case "ir_color_max":
								if (Slider_locked != ir_max_temp_slider)
								{
									int ircomax = 0;
									try
									{
										ircomax = Convert.ToInt16(val);
									}
									catch { }
									ir_max_temp_slider.Value = ircomax;
									ir_max_temp_val.Text = ircomax.ToString();
								}
								break;
							case "range_dist":
								lidar_distance_value.Text = val + "m";
								break;
							case "range_en":
								lidar_block.Visibility = (val == "1") ? Visibility.Visible : Visibility.Collapsed;
								break;
							// "1" raises both temperature sliders' maximum to 550 and anything
							// else sets it to 150. The value also goes to the settings window when
							// it is open.
							case "ir_ext":
								settingsWindow?.Parse(key, val);
								if (val == "1")
								{
									ir_min_temp_slider.Maximum = 550;
									ir_max_temp_slider.Maximum = 550;
								}
								else
								{
									ir_min_temp_slider.Maximum = 150;
									ir_max_temp_slider.Maximum = 150;
								}
								break;
							// These keys matter only to the settings window and are dropped while
							// it is closed.
							case "streams_swap":
							case "imu_cor_roll":
							case "stream2_win":
							case "imu_cor_yaw":
							case "stream2_en":
							case "stream2_on":
							case "stream2_fs":
							case "imu_cor_pitch":
								settingsWindow?.Parse(key, val);
								break;
							default:
								break;
						}
					}
				}
				
				UI_locked = false;
			});
		}
		
		/// <summary>
		/// Decodes a binary telemetry packet of at least 32 bytes whose byte 1 is
		/// BINARY_TELEMETRY1; any other packet only refreshes the timestamp. Sixteen-bit fields are
		/// little-endian. Angles and flags are decoded on the calling thread into Status and this
		/// control's record fields, and then one synchronous dispatcher call updates the display.
		/// </summary>
		public void ParseBinary(byte[] data)
		{
			Status.cameraTelemetryTimestamp = Network.GetTimestamp();
			
			if (data != null && data.Length >= 32 && data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY1)
			{
				// The low byte comes first, and the cast to short makes values above 32767
				// negative. Bytes 0xD4 0xFE give 0xFED4, which is -300 and shows as -30.0 after
				// the division by 10 below.
				short cval1 = (short)(UInt16)(((UInt16)data[3]) + ((UInt16)data[4] << 8));
				short cval2 = (short)(UInt16)(((UInt16)data[5]) + ((UInt16)data[6] << 8));
				short cval3 = (short)(UInt16)(((UInt16)data[7]) + ((UInt16)data[8] << 8));
				
				// Bytes 26 to 31 are the highest indexes read, which is why the packet must be at
				// least 32 bytes long.
				short rval1 = (short)(UInt16)(((UInt16)data[26]) + ((UInt16)data[27] << 8));
				short rval2 = (short)(UInt16)(((UInt16)data[28]) + ((UInt16)data[29] << 8));
				short rval3 = (short)(UInt16)(((UInt16)data[30]) + ((UInt16)data[31] << 8));
				
				// Values arrive in tenths, so 300 becomes 30.0. The rval triple feeds current_pan,
				// tilt and dutch, and the cval triple feeds the _abs values.
				Status.current_pan = rval1 / 10.0;
				Status.current_tilt = rval2 / 10.0;
				Status.current_dutch = rval3 / 10.0;
				
				Status.current_pan_abs = cval1 / 10.0;
				Status.current_tilt_abs = cval2 / 10.0;
				Status.current_dutch_abs = cval3 / 10.0;

				byte rec_state = data[9];
				byte shotz = data[10];
				byte shot_progress = data[11];

				bool shot_makes = false;
				bool shot_busy = false;
				string rec_state_message = "";

				// Reset on each packet and set again only if one of the shot bits below is
				// present.
				photoStatusShow = false;
				
				// Bit 3 of byte 11 marks the camera as busy with a shot.
				if (((shot_progress >> 3) & 1) == 1)
				{
					shot_busy = true;
					rec_state_message = "BUSY";
					photoStatusShow = true;
				}
					
				// Bit 3 of byte 9 marks a shot being taken; its message replaces "BUSY".
				if (((rec_state >> 3) & 1) == 1)
				{
					shot_makes = true;
					shot_busy = true;
					rec_state_message = "SHOT";
					photoStatusShow = true;
				}

				// The top two bits of byte 9 give the recording phase, and their message wins over
				// the shot messages. For example, 0x80 gives 2 ("REC") and 0xC0 gives 3 ("REC
				// stopping"). Only phase 2 sets recordActive.
				switch ((rec_state >> 6) & 3)
				{
					case 1:
						rec_state_message = "REC starting";
						recordActive = false;
						recordStatusShow = true;
						break;
					case 2:
						rec_state_message = "REC";
						recordActive = true;
						recordStatusShow = true;
						break;
					case 3:
						rec_state_message = "REC stopping";
						recordActive = false;
						recordStatusShow = true;
						break;
					default:
						recordStatusShow = false;
						recordActive = false;
						break;
				}
				
				bool focus_available = data[12] == 1;
				byte focus_type = data[13];
				byte measure_mode = data[14];
				// Focus distances are used only as a ratio, so current 250 of max 1000 gives 25.0
				// percent. With max 0 the ratio is not a finite number, which is why the manual
				// focus slider is updated only when max is non-zero.
				ushort max_distance = (ushort)(UInt16)(((UInt16)data[15]) + ((UInt16)data[16] << 8));
				ushort curr_distance = (ushort)(UInt16)(((UInt16)data[17]) + ((UInt16)data[18] << 8));
				
				// Focus point coordinates come in thousandths of the frame, so 500 becomes 0.5,
				// the middle.
				double focus_x = (ushort)(UInt16)(((UInt16)data[19]) + ((UInt16)data[20] << 8)) / 1000.0;
				double focus_y = (ushort)(UInt16)(((UInt16)data[21]) + ((UInt16)data[22] << 8)) / 1000.0;
				double focus_percentage = ((double)curr_distance / (double)max_distance) * 100.0;
				
				byte focusing = data[23];
				
				Status.current_afx = focus_x;
				Status.current_afy = focus_y;
				
				// Set to -1 on every binary packet.
				Status.current_mf = -1;
				// Codes 4, 5 and 6 map to MF, AFS and AFC; any other code clears the label.
				switch (focus_type)
				{
					case 4: focus_type_str = "MF"; break;
					case 5: focus_type_str = "AFS"; break;
					case 6: focus_type_str = "AFC"; break;
					default: focus_type_str = ""; break;
				}
				
				// Everything below touches controls and therefore runs on the UI thread, with this
				// thread waiting until it finishes.
				App.Current.Dispatcher.Invoke(() =>
				{
					value_pan.Text = Status.current_pan.ToString("F1", Status.nfi);
					value_tilt.Text = Status.current_tilt.ToString("F1", Status.nfi);
					value_dutch.Text = Status.current_dutch.ToString("F1", Status.nfi);
					
					value_pan_abs.Text = Status.current_pan_abs.ToString("F1", Status.nfi);
					value_tilt_abs.Text = Status.current_tilt_abs.ToString("F1", Status.nfi);
					value_dutch_abs.Text = Status.current_dutch_abs.ToString("F1", Status.nfi);
					
					record_start_image.Visibility = recordActive ? Visibility.Collapsed : Visibility.Visible;
					record_stop_image.Visibility = recordActive ? Visibility.Visible : Visibility.Collapsed;

					// While the camera is busy, the busy icon replaces the shot button; otherwise
					// the shot button is collapsed while a shot is being taken.
					if (shot_busy)
					{
						shot_busy_image.Visibility = Visibility.Visible;
						shot_image.Visibility = Visibility.Hidden;
					}
					else
					{
						shot_busy_image.Visibility = Visibility.Hidden;
						shot_image.Visibility = shot_makes ? Visibility.Collapsed : Visibility.Visible;
					}
					
					// The status block is shown for any recording phase or shot state.
					if (recordStatusShow || photoStatusShow)
					{
						if (recordStatusBlock.Visibility != Visibility.Visible) recordStatusBlock.Visibility = Visibility.Visible;
					}
					else
					{
						if (recordStatusBlock.Visibility != Visibility.Collapsed) recordStatusBlock.Visibility = Visibility.Hidden;
					}

					value_recstate.Text = rec_state_message;

					// Focus controls change only when byte 12 reports focus as available. In MF
					// the autofocus button and marker are hidden and blinking stops. The manual
					// slider then follows the reported percentage unless the user is on it.
					if (focus_available)
					{
						focus_type_message.Text = focus_type_str;
						if (focus_type_str == "MF")
						{
							af_set_button.Visibility = Visibility.Hidden;
							if (focusTimer != null) focusTimer.Stop();
							focus_point_rect.Visibility = Visibility.Hidden;
							focus_block.Visibility = Visibility.Visible;
							if (Slider_locked != manual_focus_slider && max_distance != 0)
							{
								manual_focus_value_field.Text = ("MF " + focus_percentage.ToString("F1", Status.nfi));
								manual_focus_slider.Value = (focus_percentage);
							}
						}
						else
						{
							af_set_button.Visibility = Visibility.Visible;
							focus_point_rect.Visibility = Visibility.Visible;
							focus_block.Visibility = Visibility.Hidden;
						}
					}

					// All three focus-mode buttons are reset to white first, so that only the
					// current mode is yellow.
					afs_button.Foreground = afc_button.Foreground = mf_button.Foreground = Brushes.White;
					switch (focus_type_str)
					{
						case "AFS":
							afs_button.Foreground = Brushes.Yellow;
							break;
						case "AFC":
							afc_button.Foreground = Brushes.Yellow;
							break;
						case "MF":
							mf_button.Foreground = Brushes.Yellow;
							break;
					}
					
					fplabel.Content = focus_type_str;

					// The marker is repositioned on every packet, while ShowFocusing starts or
					// stops blinking only when the focusing byte changes.
					ShowFocusPoint(focus_x, focus_y);
					ShowFocusing(focusing);
				});
			}
		}
		
		/// <summary>
		/// Turns an exposure region index into a marker position. Indexes run in rows of 12, so
		/// region 30 is row 2, column 6. Each step is the control width divided by 13 and the
		/// height divided by 8, and the marker is centred on that grid point. Errors from setting
		/// the margin are ignored.
		/// </summary>
		void ShowAEPoint(byte point_region)
		{
			int y = (int)Math.Floor((double)point_region / (double)12);
			int x = point_region % 12;

			double wr = this.ActualWidth / (double)13;
			double hr = this.ActualHeight / (double)8;
			
			double pos_x = x * wr;
			double pos_y = y * hr;
			
			try
			{
				ae_point_rect.Margin = new Thickness(pos_x - (ae_point_rect.Width / 2), pos_y - (ae_point_rect.Height / 2), 0, 0);
			}
			catch { }
		}
		
		/// <summary>
		/// Converts 0-to-1 fractions into pixels and centres the marker there. For example, 0.5,
		/// 0.5 on a 1000 by 600 control puts the marker's centre at 500, 300.
		/// </summary>
		public void ShowFocusPoint(double x_percentage, double y_percentage)
		{
			double posx = this.ActualWidth * x_percentage;
			double posy = this.ActualHeight * y_percentage;
			
			try
			{
				focus_point_rect.Margin = new Thickness(posx - (focus_point_rect.Width / 2), posy - (focus_point_rect.Height / 2), 0, 0);
			}
			catch { }
		}
		
		/// <summary>
		/// Bit 0 of the state starts the blink timer; when the bit is clear, blinking stops and the
		/// marker stays visible. A repeated identical state is ignored, so the timer is not
		/// restarted on every packet.
		/// </summary>
		public void ShowFocusing(byte state)
		{
			if (focusing_prev_state == state) return;
			focusing_prev_state = state;
			if ((state & 1) == 0)
			{
				if (focusTimer != null) focusTimer.Stop();
				focus_point_rect.Visibility = Visibility.Visible;
			}
			else if ((state & 1) == 1)
			{
				if (focusTimer != null) focusTimer.Start();
			}
			else
			{
				if (focusTimer != null) focusTimer.Stop();
				focus_point_rect.Visibility = Visibility.Visible;
			}
		}
		
		/// <summary>
		/// Picks the command from the clicked image's name. The zoom images send direction 1 or -1
		/// while the left button is down and 0 otherwise, in the same binary command form that
		/// ParseKey uses for the zoom keys.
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
				case "optical_zoom_in":
					if (e.LeftButton == MouseButtonState.Pressed)
						NetworkHelper.SendBinaryCommand(5, 0x02, 1, 0, 0);
					else
						NetworkHelper.SendBinaryCommand(5, 0x02, 0, 0, 0);
					break;
				case "optical_zoom_out":
					if (e.LeftButton == MouseButtonState.Pressed)
						NetworkHelper.SendBinaryCommand(5, 0x02, (short)(-1), 0, 0);
					else
						NetworkHelper.SendBinaryCommand(5, 0x02, 0, 0, 0);
					break;
			}
		}
		
		/// <summary>
		/// Opens the settings window, or closes it if it is already open.
		/// </summary>
		public void ShowCameraSettings()
		{
			ToggleSettingsWindow();
		}
		
		/// <summary>
		/// Only one settings window exists at a time. The field holds the window while it is open
		/// and is cleared on close, whether the close comes from here or from the window itself
		/// through onClosed.
		/// </summary>
		void ToggleSettingsWindow()
		{
			if (settingsWindow == null)
			{
				settingsWindow = new DJI_Skyport_SettingsWindow();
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
		
		void SettingsWindow_onClosed()
		{
			settingsWindow = null;
		}

		/// <summary>
		/// Formats seconds as hh:mm:ss with two-digit padding, so 3725 gives "01:02:05"; hours
		/// above 99 keep all their digits.
		/// </summary>
		public static string makeTime(UInt64 value)
		{
			UInt32 hour = (UInt32)(value / 3600);
			UInt32 min = (UInt32)((value % 3600) / 60);
			UInt32 sec = (UInt32)(value - (hour * 3600) - (min * 60));
			return (hour >= 10 ? hour.ToString() : "0" + hour) + ":" + (min >= 10 ? min.ToString() : "0" + min) + ":" + (sec >= 10 ? sec.ToString() : "0" + sec);
		}
		
		void Button_Click(object sender, RoutedEventArgs e)
		{
			switch (((System.Windows.Controls.Button)sender).Name)
			{
				case "optical_zoom_zero":
					NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"zoom\",\"value\":\"0\"}");
					break;
			}
		}
		
		/// <summary>
		/// Sends 1 or 0 from the checkbox's new state, under a command chosen by the checkbox's
		/// name.
		/// </summary>
		void Checkbox_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Controls.CheckBox chk = (System.Windows.Controls.CheckBox)sender;
			int newval = chk.IsChecked.Value ? 1 : 0;
			switch (chk.Name)
			{
				case "ir_temp_enabled":
					NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"ir-color\",\"value\":\"enabled\",\"value2\":\"" + newval.ToString() + "\"}");
					break;
				case "noise_reduction_checkbox":
					NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"noise-reduction\",\"value\":\"" + newval.ToString() + "\"}");
					break;
				case "ir_light_checkbox":
					NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"ir-light\",\"value\":\"" + newval.ToString() + "\"}");
					break;
			}
		}
		
		/// <summary>
		/// Most buttons send a fixed command. af_set_button and ae_set_button instead arm the next
		/// mouse press to pick a focus or exposure point and switch to a cross cursor.
		/// </summary>
		void ActionButton_Click(object sender, RoutedEventArgs e)
		{
			switch (((System.Windows.Controls.Button)sender).Name)
			{
				case "actionPositionNormal":
					NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"normal\"}");
					break;
				case "actionPositionSelfie":
					NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"selfie\"}");
					break;
				case "actionPositionGimbalDown":
					NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"gimbaldown\"}");
					break;
				case "actionPositionRecenterPan":
					NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"recenterpan\"}");
					break;
				case "actionPositionPitchDown":
					NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"pitchdown\"}");
					break;
				case "type_wide_button":
					NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"type\",\"value\":\"wide\"}");
					break;
				case "type_zoom_button":
					NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"type\",\"value\":\"zoom\"}");
					break;
				case "type_ir_button":
					NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"type\",\"value\":\"ir\"}");
					break;
				case "afc_button":
					NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afc\"}");
					break;
				case "afs_button":
					NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afs\"}");
					break;
				case "mf_button":
					NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"mf\"}");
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
				case "type_ir_full_button":
					NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"ir-view\",\"value\":\"full\"}");
					break;
				case "type_ir_half_button":
					NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"ir-view\",\"value\":\"half\"}");
					break;
			}
		}

		/// <summary>
		/// Ignored while UI_locked. The value normally comes from the content of a ComboBoxItem; if
		/// the selection is not a ComboBoxItem, the value stays empty.
		/// </summary>
		void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (UI_locked) return;
			System.Windows.Controls.ComboBox cb = (System.Windows.Controls.ComboBox)sender;
			string val = "";
			try
			{
				val = ((System.Windows.Controls.ComboBoxItem)cb.SelectedItem).Content.ToString();
			}
			catch { }
			switch (cb.Name)
			{
				case "actionComboVideomode":
					NetworkHelper.SendString("!{\"cmd\":\"video_mode\",\"param\":\"" + val + "\"}");
					break;
				// The shutter combo holds plain strings, so its value is read from SelectedValue.
				// Double quotes are escaped for the JSON text, so 8" becomes 8\". With no
				// selection, nothing is sent.
				case "actionComboShutter":
					try
					{
						val = cb.SelectedValue.ToString().Replace("\"", "\\\"");
					}
					catch
					{
						break;
					}
					NetworkHelper.SendString("!{\"cmd\":\"shutter\",\"param\":\"" + val + "\"}");
					break;
				case "actionComboISO":
					NetworkHelper.SendString("!{\"cmd\":\"iso\",\"param\":\"" + val + "\"}");
					break;
				case "actionComboEV":
					NetworkHelper.SendString("!{\"cmd\":\"ev\",\"param\":\"" + val + "\"}");
					break;
				// "3x" becomes 3; text that is not a number sends 0.
				case "actionComboZoom":
					double newval = 0;
					try
					{
						newval = Convert.ToDouble(val.Replace("x", ""));
					}
					catch { }
					NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"zoom\",\"value\":\"" + newval.ToString() + "\"}");
					break;
				case "actionComboIrZoom":
					NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"ir-zoom\",\"value\":\"" + val.Replace("x", "") + "\"}");
					break;
				case "actionComboIrColor":
					NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"ir-color\",\"value\":\"" + val + "\"}");
					break;
				case "night_view_option":
					NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"nightview\",\"value\":\"" + val + "\"}");
					break;
			}
		}
		
		/// <summary>
		/// Only the slider under the pointer sends, so values set by telemetry do not go back out.
		/// Manual focus sends the raw value with a "." separator. The temperature sliders send
		/// whole numbers, so 42.7 sends 42.
		/// </summary>
		void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (UI_locked) return;
			System.Windows.Controls.Slider slider = (System.Windows.Controls.Slider)sender;
			double val = slider.Value;
			int newval = (int)val;
			
			switch (slider.Name)
			{
				case "manual_focus_slider":
					if (Slider_locked == manual_focus_slider)
					{
						manual_focus_value_field.Text = ("MF " + val.ToString("F1", Status.nfi));
						NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"manual\",\"value\":\"" + val.ToString(nfi) + "\"}");
					}
					break;
				case "ir_min_temp_slider":
					if (Slider_locked == ir_min_temp_slider)
					{
						ir_min_temp_val.Text = newval.ToString();
						NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"ir-color\",\"value\":\"min\",\"value2\":\"" + newval.ToString() + "\"}");
					}
					break;
				case "ir_max_temp_slider":
					if (Slider_locked == ir_max_temp_slider)
					{
						ir_max_temp_val.Text = newval.ToString();
						NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"ir-color\",\"value\":\"max\",\"value2\":\"" + newval.ToString() + "\"}");
					}
					break;
			}
		}
		
		/// <summary>
		/// From mouse enter to mouse leave, Slider_locked marks this slider as the one the user is
		/// handling.
		/// </summary>
		void ActionSlider_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			Slider_locked = (FormattedSlider)sender;
		}
		
		void ActionSlider_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			Slider_locked = null;
		}
		
		/// <summary>
		/// Runs on a thread-pool thread, so it switches to the UI thread. While recording it flips
		/// the dot on every call, giving a one-second blink cycle; otherwise it hides a visible
		/// dot.
		/// </summary>
		void Rectimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			App.Current.Dispatcher.Invoke(() =>
			{
				if (recordActive)
				{
					rec_circle.Visibility = (rec_circle.Visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
				}
				else
				{
					if (rec_circle.Visibility != Visibility.Collapsed) rec_circle.Visibility = Visibility.Hidden;
				}
			});
		}

		/// <summary>
		/// Can be called from any thread, because the change is made through the dispatcher.
		/// </summary>
		void ShowMainGrid(bool state)
		{
			App.Current.Dispatcher.Invoke(() =>
			{
				maingrid.Visibility = (state == true) ? Visibility.Visible : Visibility.Collapsed;
			});
		}
		
		/// <summary>
		/// Any change in this control's visibility, in either direction, closes the settings
		/// window.
		/// </summary>
		void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (settingsWindow != null)
			{
				settingsWindow.Close();
				settingsWindow = null;
			}
		}
		
		/// <summary>
		/// Stops and detaches all three timers and the static joystick handler. Each timer field is
		/// nulled, so a second call skips that timer.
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
			if (focusTimer != null)
			{
				focusTimer.Stop();
				focusTimer.Tick -= FocusTimer_Tick;
				focusTimer = null;
			}
			Joystick.onTriggerChanged -= Joystick_onTriggerChanged;
		}
		
		/// <summary>
		/// Shows the side panel while the pointer is within its size of the overlay's right edge,
		/// and cancels drags over the right control block. During a drag, the offset from the start
		/// point is multiplied by 0.5 / 600, clamped to ±0.5 and then multiplied by 65535. A 300 px
		/// move to the right gives 0.25, or 16383; 600 px or more reaches the cap of 32767.
		/// </summary>
		public void onMouseMoveUniversal(int X, int Y, uint button)
		{
			if (sidePanel != null)
			{
				if (X > Status.overlay.Width - (double)sidePanel.size)
				{
					sidePanel.Show();
				}
				else
				{
					sidePanel.Hide();
				}
			}
			
			MoveType t = mouseMoveType;
			
			if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
			{
				startX = 0;
				startY = 0;
				return;
			}
			if (button != 0 && startX != 0 && startY != 0)
			{
				const double k = 0.5;
				const double m = 600;
				double a = (X - startX) * k / m;
				double b = (Y - startY) * k / m;
				if (a > k) a = k; if (a < -k) a = -k;
				if (b > k) b = k; if (b < -k) b = -k;
				// Tilt is negated because screen Y grows downward, so dragging up gives a positive
				// tilt value.
				short val1 = (short)(a * 65535);
				short val2 = (short)((-b) * 65535);
				
				// Only changes are sent, so holding the mouse still sends nothing.
				if (prev_value1 != val1 || prev_value2 != val2)
				{
					prev_value1 = val1;
					prev_value2 = val2;
					
					NetworkHelper.SendBinaryCommand(5, 0, val1, val2, (short)0);
				}
			}
		}
		
		/// <summary>
		/// Any press first closes the settings window if it is open. An armed focus or exposure
		/// pick uses up this press and returns to relative dragging. Otherwise the press records
		/// the drag start, unless it lands on the right control block.
		/// </summary>
		public void onMouseDownUniversal(int X, int Y, uint button)
		{
			if (settingsWindow != null)
			{
				ToggleSettingsWindow();
			}

			MoveType t = mouseMoveType;

			if (t == MoveType.SET_FOCUS)
			{
				mouseMoveType = MoveType.RELATIVE;
				player.Cursor = Cursors.SizeAll;
				// The focus point is sent as fractions of the control size with six decimals and a
				// "." separator, so a click at 250 of 1000 gives "0.250000".
				double fx = X / this.ActualWidth;
				double fy = Y / this.ActualHeight;
				string x2 = fx.ToString("F6", nfi);
				string y2 = fy.ToString("F6", nfi);
				NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"point\",\"value\":\"" + x2 + "\",\"value2\":\"" + y2 + "\"}");
			}
			else if (t == MoveType.SET_EXPOSURE)
			{
				prevMouseMoveType = MoveType.RELATIVE;
				mouseMoveType = MoveType.RELATIVE;
				player.Cursor = Cursors.SizeAll;

				// Maps the click onto a grid of 12 columns by 8 rows, numbered row by row. A click
				// at the centre gives 5.5 and 3.5, which Math.Round rounds to even as 6 and 4, so
				// the region is 6 + 4 * 12 = 54.
				double x3 = Math.Round(((double)X / this.ActualWidth) * 11);
				double y3 = Math.Round(((double)Y / this.ActualHeight) * 7);
				int pointr = (int)(x3 + y3 * 12);
				NetworkHelper.SendString("!{\"cmd\":\"exposure\",\"param\":\"point\",\"value\":\"" + pointr.ToString() + "\"}");
			}
			else
			{
				if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
				{
					startX = 0;
					startY = 0;
					return;
				}

				// Zero is the no-drag marker, so only the first press sets the start point.
				if (startX == 0) startX = X;
				if (startY == 0) startY = Y;
			}
		}
		
		/// <summary>
		/// Clears the start point so the next press begins a fresh drag, whatever mode was active.
		/// </summary>
		public void onMouseUpUniversal(int X, int Y, uint button)
		{
			MoveType t = mouseMoveType;

			startX = 0;
			startY = 0;
			// Releasing the mouse always sends zero speeds to stop the gimbal.
			NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
		}

		/// <summary>
		/// One wheel notch of 120 gives 200 on the third axis, and two notches back give -400. This
		/// is sent on every wheel event, with pan and tilt set to zero.
		/// </summary>
		public void onMouseWheelUniversal(int Rotation)
		{
			NetworkHelper.SendBinaryCommand(5, 0, 0, 0, (short)((((double)Rotation / 120)) * 200.0));
		}
		
		/// <summary>
		/// Key repeats are ignored. Arrow keys set a ±0.1 speed on press and 0 on release, and both
		/// axes are sent each time: 0.1 * 65535 * 0.2 is 1310.7, sent as 1310. REC/SHOT and
		/// photo/video act on key release and depend on camera_mode from telemetry. Zoom keys send
		/// 1 or -1 on press and 0 on release.
		/// </summary>
		public void ParseKey(CustomKey key, KeyEventArgs args)
		{
			switch (key)
			{
				case CustomKey.MOVE_LEFT:
					if (args.IsRepeat == false)
					{
						if (args.IsDown) pan_speed_keyboard = -0.1; else pan_speed_keyboard = 0;
						short val1n = (short)(pan_speed_keyboard * 65535 * 0.2);
						short val2n = (short)(tilt_speed_keyboard * 65535 * 0.2);
						NetworkHelper.SendBinaryCommand(5, 0, val1n, val2n, (short)0);
					}
					break;
				case CustomKey.MOVE_RIGHT:
					if (args.IsRepeat == false)
					{
						if (args.IsDown) pan_speed_keyboard = 0.1; else pan_speed_keyboard = 0;
						short val1p = (short)(pan_speed_keyboard * 65535 * 0.2);
						short val2p = (short)(tilt_speed_keyboard * 65535 * 0.2);
						NetworkHelper.SendBinaryCommand(5, 0, val1p, val2p, (short)0);
					}
					break;
				case CustomKey.MOVE_UP:
					if (args.IsRepeat == false)
					{
						if (args.IsDown) tilt_speed_keyboard = 0.1; else tilt_speed_keyboard = 0;
						short val1p = (short)(pan_speed_keyboard * 65535 * 0.2);
						short val2p = (short)(tilt_speed_keyboard * 65535 * 0.2);
						NetworkHelper.SendBinaryCommand(5, 0, val1p, val2p, (short)0);
					}
					break;
				case CustomKey.MOVE_DOWN:
					if (args.IsRepeat == false)
					{
						if (args.IsDown) tilt_speed_keyboard = -0.1; else tilt_speed_keyboard = 0;
						short val1p = (short)(pan_speed_keyboard * 65535 * 0.2);
						short val2p = (short)(tilt_speed_keyboard * 65535 * 0.2);
						NetworkHelper.SendBinaryCommand(5, 0, val1p, val2p, (short)0);
					}
					break;
				case CustomKey.REC_SHOT:
					if (args.IsRepeat == false)
					{
						if (!args.IsDown)
						{
							switch (camera_mode)
							{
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
								case "photo":
									Status.overlay.ShowQuickMessage("Shot");
									NetworkHelper.SendString("!{\"cmd\":\"shot\"}");
									break;
							}
						}
					}
					break;
				case CustomKey.PHOTO_VIDEO:
					if (args.IsRepeat == false)
					{
						if (!args.IsDown)
						{
							switch (camera_mode)
							{
								case "video":
									Status.overlay.ShowQuickMessage("Set photo mode");
									NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"photo\"}");
									break;
								case "photo":
									Status.overlay.ShowQuickMessage("Set video mode");
									NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}");
									break;
							}
						}
					}
					break;
				case CustomKey.ZOOM_IN:
					if (args.IsRepeat == false)
					{
						if (args.IsDown)
							NetworkHelper.SendBinaryCommand(5, 0x02, 1, 0, 0);
						else
							NetworkHelper.SendBinaryCommand(5, 0x02, 0, 0, 0);
					}
					break;
				case CustomKey.ZOOM_OUT:
					if (args.IsRepeat == false)
					{
						if (args.IsDown)
							NetworkHelper.SendBinaryCommand(5, 0x02, (short)(-1), 0, 0);
						else
							NetworkHelper.SendBinaryCommand(5, 0x02, 0, 0, 0);
					}
					break;
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread and polls only when a joystick is found and is not busy.
		/// </summary>
		private void JoystickTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			if (Joystick.Found)
			{
				joystickTimer.Interval = 50;
				if (!Joystick.Busy)
				{
					ParseJoystick();
				}
			}
			else
			{
				joystickTimer.Interval = 1000;
			}
		}

		/// <summary>
		/// Channel values are multiplied by 32767, so 0.5 becomes 16383. They are sent as pan, tilt
		/// and roll only when one of them has changed since the last send.
		/// </summary>
		public void ParseJoystick()
		{
			double val1 = Joystick.Channels[(int)Joystick.Actions.MOVE_PAN].value;
			double val2 = Joystick.Channels[(int)Joystick.Actions.MOVE_TILT].value;
			double val3 = Joystick.Channels[(int)Joystick.Actions.MOVE_ROLL].value;
			
			short val1n = (short)(val1 * 32767);
			short val2n = (short)(val2 * 32767);
			short val3n = (short)(val3 * 32767);
			
			if (joystick_prev_value1 != val1n || joystick_prev_value2 != val2n || joystick_prev_value3 != val3n)
			{
				joystick_prev_value1 = val1n;
				joystick_prev_value2 = val2n;
				joystick_prev_value3 = val3n;
				
				NetworkHelper.SendBinaryCommand(5, 0, val1n, val2n, val3n);
			}
		}

		/// <summary>
		/// Triggers act on press, when state is true, and toggle from the current state. Camera
		/// mode flips between photo and video, REC/SHOT starts, stops or shoots, and focus mode
		/// swaps AFC and AFS while leaving MF alone.
		/// </summary>
		private void Joystick_onTriggerChanged(int id, bool state)
		{
			switch (id)
			{
				case (int)Joystick.Triggers.CAMERA_MODE_TOGGLE: // Camera mode (video/photo)
					if ((state == true))
					{
						switch (camera_mode)
						{
							case "video":
								Status.overlay.ShowQuickMessage("Set photo mode");
								NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"photo\"}");
								break;
							case "photo":
								Status.overlay.ShowQuickMessage("Set video mode");
								NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}");
								break;
						}
					}
					break;
				case (int)Joystick.Triggers.REC_SHOT: // REC/SHOT
					if ((state == true))
					{
						switch (camera_mode)
						{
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
							case "photo":
								Status.overlay.ShowQuickMessage("Shot");
								NetworkHelper.SendString("!{\"cmd\":\"shot\"}");
								break;
						}
					}
					break;
				case (int)Joystick.Triggers.FOCUS_MODE: // Focus mode
					if ((state == true))
					{
						if (focus_type_str == "AFC")
						{
							Status.overlay.ShowQuickMessage("Set AFS focus");
							NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afs\"}");
						}
						else if (focus_type_str == "AFS")
						{
							Status.overlay.ShowQuickMessage("Set AFC focus");
							NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afc\"}");
						}
					}
					break;
				case (int)Joystick.Triggers.OPTICAL_ZOOM_IN:
					break;
				case (int)Joystick.Triggers.OPTICAL_ZOOM_OUT:
					break;
				// A pan within ±30 of zero sends the selfie position; any other pan sends the
				// normal position.
				case (int)Joystick.Triggers.CENTER_POSITION: // Selfie/center position
					if ((state == true))
					{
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
				case (int)Joystick.Triggers.POSITION_LOCK:
					break;
			}
		}
	}
}
