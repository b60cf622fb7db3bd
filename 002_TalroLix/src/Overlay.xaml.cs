/*
 * Runs the control and status overlay that belongs to a PlayerWindow. A one-second DispatcherTimer
 * polls shared static state (NetworkHelper, MediaHelper, Status, Pinger, Update) and refreshes
 * labels, icons and voice alerts. The public Show* methods queue their UI work through
 * Application.Current.Dispatcher.BeginInvoke, so they can be called from any thread. Mouse and key
 * input is handled here for panels, fullscreen, settings windows and tracking-box selection, and
 * is otherwise forwarded to currentControlInterface. That is the camera view picked by
 * ShowCameraInterface, created once per type. Window_Loaded must run first because it builds the
 * panels, help view and timers that later handlers null-check; Window_Closed stops the timers and
 * closes every camera view.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using System.Threading;
using System.Windows.Threading;

using System.IO;
using TalroLix.Restreaming;

namespace TalroLix
{
	public partial class Overlay : Window
	{
		/// <summary>
		/// Guards Window_Loaded so the panels, timers, help view and joystick are built only once,
		/// even if the Loaded event is raised again.
		/// </summary>
		bool loaded = false;
		
		/// <summary>
		/// The owning player window. The constructor sets it, and it is used for focus, window
		/// state, the owner of the settings windows, and mirroring data to its restreaming window.
		/// </summary>
		public PlayerWindow player = null;
		
		/// <summary>
		/// Auto-hiding panels created in Window_Loaded. They are null before load and after
		/// Window_Closed, which is why every use is null-checked. topPanel.mouseDown is also the
		/// drag flag for presses on the side panel.
		/// </summary>
		PanelControl topPanel = null;
		PanelControl sidePanel = null;

		/// <summary>
		/// Created on load and ended on close.
		/// </summary>
		QuickMessagePanel quickMessagePanel = null;

		/// <summary>
		/// References to the open settings windows, kept so the next request can close the existing
		/// window before opening a new one.
		/// </summary>
		public AppSettings         appSettingsWindow = null;
		public BoxSettings         boxSettingsWindow = null;
		/// <summary>
		/// Set when ToggleConnectionSpeedTestWindow opens the speed test and cleared when the
		/// toggle closes it. The toggle decides what to do by whether this is null.
		/// </summary>
		public ConnectionSpeedTest connectionSpeedTestWindows = null;

		/// <summary>
		/// Drives Timer_Tick once per second. It starts in Window_Loaded and is stopped and
		/// unsubscribed in Window_Closed.
		/// </summary>
		DispatcherTimer timer = null;

		/// <summary>
		/// Drives RecTimer_Tick once per second, but only between RecordStart and RecordStop.
		/// </summary>
		DispatcherTimer recTimer = null;

		UserInterface.HelpInterface helpInterface = null;
		
		/// <summary>
		/// True while the pointer is over the device list. While it is set, UpdateDeviceList skips
		/// rebuilding the list under the cursor.
		/// </summary>
		bool devicelistlocked = false;

		/// <summary>
		/// The id last passed to ShowCameraInterface. It starts at -1, so the first call with any
		/// id other than -1 builds a view.
		/// </summary>
		public int current_camera_control_id = -1;

		/// <summary>
		/// ToggleFullscreen saves the bounds here when entering fullscreen and writes them back to
		/// the player when leaving. They stay -1 until the first switch.
		/// </summary>
		double window_top = -1, window_left = -1, window_width = -1, window_height = -1;

		/// <summary>
		/// Start point of a tracking-box drag, in overlay coordinates. When both values are -1 no
		/// drag is in progress, and TrackingSelectorArea_MouseMove ignores the move.
		/// </summary>
		double trackingSelectionStartX = -1, trackingSelectionStartY = -1;

		/// <summary>
		/// DeviceConnected sets this back to true on every new device connection.
		/// </summary>
		bool needCheckRemoteFwVersion = true;
		string newFirmwareVersion = "";

		/// <summary>
		/// Written from outside this class. Timer_Tick shows the packet-loss block whenever the
		/// value is above 1.
		/// </summary>
		public int packet_delta = 0;
		/// <summary>
		/// Board telemetry that Timer_Tick displays. A value of 0 means no reading, and the
		/// matching label is then left unchanged rather than cleared.
		/// </summary>
		public byte board_temperature = 0;
		public byte board_cpu_load = 0;
		/// <summary>
		/// Timer_Tick shows audio_buttons_panel only while this is true; DeviceDisconnected also
		/// hides that panel.
		/// </summary>
		public bool audio_available = false;

		/// <summary>
		/// Cleared on every device connect and disconnect.
		/// </summary>
		bool newFirmwareAvailable = false;
		/// <summary>
		/// Set by the update Close button. Once true, the update section of Timer_Tick is skipped,
		/// so update_block is not shown again.
		/// </summary>
		bool updateClosed = false;

		/// <summary>
		/// Edge-trigger flags. Each voice alert plays once when its condition starts and is
		/// re-armed only after the condition clears, so a steady high ping, high temperature or
		/// power state does not replay the alert every second.
		/// </summary>
		bool alertTemperature = false;
		bool alertPing = false;
		bool alertPowerGood = false;
		bool alertPowerBad = false;

		// Camera control
		public CameraControl.Default_camera         ControlDefault_Camera = null;
		/// <summary>
		/// Each camera view is created on demand by ShowCameraInterface the first time one of its
		/// ids arrives. It is reused afterwards and closed and cleared in Window_Closed.
		/// </summary>
		public CameraControl.DJI_Osmo               ControlDJI_Osmo = null;
		public CameraControl.DJI_PocketOsmo         ControlDJI_PocketOsmo = null;
		public CameraControl.DJI_OsmoAction         ControlDJI_OsmoAction = null;
		public CameraControl.DJI_Phantom4           ControlDJI_Phantom4 = null;
		public CameraControl.StereoPi               ControlStereoPi = null;
		public CameraControl.Insta360               ControlInsta360 = null;
		public CameraControl.RTSP_camera            ControlRTSPcamera = null;
		public CameraControl.Oculus                 ControlOculus = null;
		public CameraControl.OBSBOT_Tail            ControlOBSBOTTail = null;
		public CameraControl.DJI_Pocket2            ControlDJI_Pocket2 = null;
		public CameraControl.RemoteClient           ControlRemoteClient = null;
		public CameraControl.DJI_FPV_Goggles        ControlDJIFpvGoggles = null;
		public CameraControl.GoPro                  ControlGoPro = null;
		public CameraControl.NDI_Receiver           ControlNdiReceiver = null;
		public CameraControl.DJI_RenroTec           ControlDJI_RenroTec = null;
		public CameraControl.Webcam                 ControlWebcam = null;
		public CameraControl.DJI_Mini2              ControlDJI_Mini2 = null;
		public CameraControl.DJI_Avata              ControlDJI_Avata = null;
		public CameraControl.JetsonCamera           ControlJetsonCamera = null;
		public CameraControl.DJI_Action234          ControlDJI_Action234 = null;
		public CameraControl.DJI_Pocket3            ControlDJI_Pocket3 = null;
		public CameraControl.DJI_Skyport            ControlDJI_Skyport = null;
		public CameraControl.DJI_Pilot              ControlDJI_Pilot = null;
		public CameraControl.DJI_Sdr                ControlDJI_Sdr = null;
		public CameraControl.DJI_webcam             ControlDJI_Webcam = null;
		public CameraControl.YoutubeReceiver        ControlYoutubeReceiver = null;
		public CameraControl.DJI_RcPro              ControlDJIRcProReceiver = null;
		public CameraControl.DJI_Goggles3           ControlDJIGoggles3 = null;

		/// <summary>
		/// The view currently shown in cameraControl. Mouse and key input is forwarded to it. While
		/// it is null, the mouse handlers return immediately, and that includes the auto-show of
		/// the panels.
		/// </summary>
		public CameraControlInterface currentControlInterface = null;

		/// <summary>
		/// Created in Window_Loaded and placed into servo_joystick_control.
		/// </summary>
		public ServoScreenJoystick servoScreenJoystick = null;

		/// <summary>
		/// Filled by ShowOnboardRecordingTime with the latest onboard recording report: duration,
		/// storage and free space.
		/// </summary>
		public OnboardRecordingState onboardRecordingState = new OnboardRecordingState();

		/// <summary>
		/// Re-entrancy flag checked and set at the start of Timer_Tick and cleared at its end.
		/// </summary>
		private bool busy = false;

		/// <summary>
		/// Only stores the player and loads the XAML. Panels, timers and views wait for
		/// Window_Loaded, so nothing that depends on them may run before the window loads.
		/// </summary>
		public Overlay(PlayerWindow player)
		{
			this.player = player;
			InitializeComponent();
		}

		/// <summary>
		/// Builds the runtime pieces once and in order: both panels, which start pinned through
		/// donthide until a camera becomes active; then the message panel, help view and joystick;
		/// then the status timer, which starts at once, and the recording timer, which stays idle.
		/// Finally it focuses the player and shows the changelog if one is pending.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			if (loaded) return;
			loaded = true;

			// Show help on first run
			if (Status.runCounter == 1)
			{
				// ShowHelp queues its work on the dispatcher, so the help view appears after this
				// method has created helpInterface, even though the call comes first.
				ShowHelp();
			}
			
			// Side panel create
			sidePanel = new PanelControl(PanelControl.Type.Vertical, 60, 20, sidePanelArea);
			topPanel =  new PanelControl(PanelControl.Type.Horizontal, 40, 10, topPanelArea);

			topPanel.donthide = true;
			sidePanel.donthide = true;

			// Create quick message object
			quickMessagePanel = new QuickMessagePanel(quickMessageArea);

			// Init help window
			helpInterface = new UserInterface.HelpInterface(this);

			// Create servo joystick and insert it to ContentControl
			servoScreenJoystick = new ServoScreenJoystick();
			// The joystick lives inside a ContentControl from the XAML, so it can be placed
			// without changing the markup.
			servo_joystick_control.Content = servoScreenJoystick;

			// The timer is created on the UI thread, so its ticks run there and Timer_Tick can
			// touch controls directly.
			timer = new DispatcherTimer();
			timer.Tick += new EventHandler(Timer_Tick);
			timer.Interval = new TimeSpan(0, 0, 0, 1, 0);
			timer.Start();
			
			// Init recording timer. No start until rec start
			recTimer = new DispatcherTimer();
			// The handler is wired here, but only RecordStart starts the timer, so the blinking
			// border appears only while recording.
			recTimer.Tick += new EventHandler(RecTimer_Tick);
			recTimer.Interval = new TimeSpan(0, 0, 0, 1, 0);
			
			// Set player window fo focus
			player.Focus();

			// If Application updated - show changelog window
			if (Status.showChangelog) ShowChangelog();
		}

		/// <summary>
		/// Refreshes every status element from shared static state once per tick. Each section
		/// reads its source again, so a change made elsewhere shows up within one second. Null
		/// sources are handled section by section, so one missing object does not stop the other
		/// sections.
		/// </summary>
		private void Timer_Tick(object sender, EventArgs e)
		{
			if (busy) return; // for stopping incoming ticks if busy
			busy = true;
			
			// Current device info section
			if (NetworkHelper.currentDevice != null && NetworkHelper.currentDevice.Connected)
			{
				// A device name that is null, empty or only whitespace falls back to the device's
				// AppTypeStr; otherwise the trimmed name is shown.
				if (string.IsNullOrEmpty(NetworkHelper.currentDevice?.Name?.Trim()))
				{
					currentDeviceAppTypeStr.Text = NetworkHelper.currentDevice?.AppTypeStr;
				}
				else
				{
					currentDeviceAppTypeStr.Text = NetworkHelper.currentDevice?.Name?.Trim();
				}

				currentDeviceAddr.Text = NetworkHelper.currentDevice?.Host;
				currentDeviceClientsCount.Text = NetworkHelper.currentDevice?.ClientsCount.ToString();
				
				// Visibility is assigned only when it differs from the target. The same pattern
				// appears throughout this class.
				if (currentDeviceHeader.Visibility != Visibility.Visible) currentDeviceHeader.Visibility = Visibility.Visible;

				// Show board_not_connected hint
				ShowDirectConnectionLabel(false);

				// Show decoder state
				ShowDecoderState();

				// Show packet loss while the last packet's counter skipped ahead
				packetloss_block.Visibility = packet_delta > 1 ? Visibility.Visible : Visibility.Collapsed;
			}
			else
			{
				// Without a connected device, the header and decoder banner are hidden, and the
				// direct-connection hint may appear, depending on Status.localConnectionType.
				if (currentDeviceHeader.Visibility != Visibility.Collapsed) currentDeviceHeader.Visibility = Visibility.Collapsed;

				// Show board_not_connected hint
				ShowDirectConnectionLabel(true);

				// Hide decoder state
				video_decoder_disabled_block.Visibility = Visibility.Collapsed;
			}


			// Device list
			try
			{
				// Any failure while fetching or posting the device list is swallowed, so the rest
				// of the tick still runs.
				if(NetworkHelper.network != null)
				{
					UpdateDeviceList(NetworkHelper.network.GetDeviceList());
				}
			}
			catch
			{

			}
			
			// Visibility for OSD
			if (Math.Abs(Network.GetTimestamp() - Status.cameraTelemetryTimestamp) > 5000)
			{
				// When Network.GetTimestamp and the last camera telemetry timestamp differ by more
				// than 5000 in either direction, the OSD is hidden.
				if(cameraControl.Visibility != Visibility.Collapsed) cameraControl.Visibility = Visibility.Collapsed;
			}
			else
			{
				// With recent telemetry, the OSD is shown unless the user turned it off. In that
				// case its visibility is left as the OSD button set it.
				if (!Status.doNotShowOSD)
				{
					if (cameraControl.Visibility != Visibility.Visible) cameraControl.Visibility = Visibility.Visible;
				}
			}

			// Show connected alert or camera selection menu
			if(Status.camera_active != Status.camera_active_prev)
			{
				// Edge detection: camera_active_prev is updated first, so the message, sound and
				// panel changes run once per change rather than on every tick.
				Status.camera_active_prev = Status.camera_active;

				// ShowQuickMessage only writes this text to the log.
				ShowQuickMessage(Status.camera_active? "Camera connected" : "Camera disconnected");

				if (Status.camera_active)
				{
					OnCameraActive();
				}
				else
				{
					OnCameraInactive();
				}
			}

			// Show connection status
			var show_connection_status = false;
			// The connection-status block shows only while a device is connected but its camera is
			// not active. For example, a connected device with camera_active false shows it; once
			// the camera turns active, it hides on the next tick.
			if (Status.camera_active)
			{
				show_connection_status = false;
			}
			else
			{
				if (NetworkHelper.currentDevice != null && NetworkHelper.currentDevice.Connected)
				{
					show_connection_status = true;
				}
			}

			// Show-hide connecting/disconnected message on player window
			if (show_connection_status)
			{
				// Whenever show_connection_status is false, this block is collapsed.
				if (connection_status_block.Visibility != Visibility.Visible) connection_status_block.Visibility = Visibility.Visible;
			}
			else
			{
				if (connection_status_block.Visibility != Visibility.Collapsed) connection_status_block.Visibility = Visibility.Collapsed;
			}

			// Common network labels
			if (NetworkHelper.currentBitrate != 0)
			{
				// The bitrate is divided by 1024 and formatted with one decimal using Status.nfi.
				// For 2,097,152 this gives "2048.0 Kbit/s". A rate of zero blanks the field.
				bitrate_field.Text = (((double)NetworkHelper.currentBitrate) / 1024d).ToString("F1", Status.nfi) + " Kbit/s";
			}
			else
			{
				bitrate_field.Text = "";
			}

			// The audio bitrate uses the same conversion and blanks the field at zero.
			if (NetworkHelper.currentBitrateAudio != 0)
			{
				audio_bitrate_field.Text = (((double)NetworkHelper.currentBitrateAudio) / 1024d).ToString("F1", Status.nfi) + " Kbit/s";
			}
			else
			{
				audio_bitrate_field.Text = "";
			}


			// Shows the transport chosen by Status.usetcp.
			connproto_field.Text = Status.usetcp? "TCP" : "UDP";
			if (MediaHelper.camera != null)
			{
				// The codec label follows the camera's useH265 flag; with no camera the label is
				// blanked.
				video_codec_field.Text = MediaHelper.camera.useH265 ? "HEVC" : "AVC";
			}
			else
			{
				video_codec_field.Text = "";
			}

			// Filled by reference from the camera. They stay 0 when there is no active camera,
			// which leads to the blanking branches below.
			int video_width = 0, video_height = 0;
			double video_fps = 0;

			if (MediaHelper.camera != null)
			{
				if (MediaHelper.camera.active)
				{
					// Width, height and fps come back by reference. The rate is appended only when
					// it is positive, and F0 rounds it: 1920, 1080 and 29.97 give "1920x1080@30".
					// A zero width or height blanks the field. With no camera at all, the field
					// keeps its last text.
					MediaHelper.camera.GetCurrentVideoParams(ref video_width, ref video_height, ref video_fps);
					if (video_width != 0 && video_height != 0 && MediaHelper.camera.active)
					{
						if (video_fps >0 )
						{
							resolution_field.Text = video_width.ToString() + "x" + video_height.ToString() + "@" + video_fps.ToString("F0", Status.nfi);
						}
						else
						{
							resolution_field.Text = video_width.ToString() + "x" + video_height.ToString();
						}
					}
					else
					{
						resolution_field.Text = "";
					}
				}
				else
				{
					resolution_field.Text = "";
				}
			}

			// Pinger.lastTime of -1 marks a failed ping. A time at or above
			// VoiceAlerts.pingAlertMs plays the unstable-connection alert once, and a lower time
			// re-arms it.
			if (Pinger.lastTime != -1)
			{
				ping_field.Text = Pinger.lastTime.ToString() + " ms";
				
				if (Pinger.lastTime >= VoiceAlerts.pingAlertMs)
				{
					if (!alertPing)
					{
						alertPing = true;

						// Play alert
						VoiceAlerts.Play(VoiceAlerts.AlertType.ConnectionUnstable);
					}
				}
				else
				{
					alertPing = false;
				}
			}
			else
			{
				// A failed ping does not change alertPing, so the alert can fire again only after
				// a successful ping below the threshold.
				ping_field.Text = "ping failed";
			}


			// Board temperature
			if (board_temperature > 0)
			{
				// Readings of 0 skip this block, so the label keeps its last value.
				boardtemperature_field.Text = board_temperature.ToString() + "℃";

				// At 80 or more the temperature alert plays once per crossing. For readings 79,
				// 81, 85, 78, 82 it plays at 81 and again at 82.
				if (board_temperature >= 80)
				{
					if (!alertTemperature)
					{
						alertTemperature = true;

						// Play alert
						VoiceAlerts.Play(VoiceAlerts.AlertType.TemperatureDanger);
					}
				}
				else
				{
					alertTemperature = false;
				}
			}

			// Board CPU load
			if (board_cpu_load > 0)
			{
				// A cpu load of 0 leaves the previous text in place.
				boardcpuload_field.Text = board_cpu_load.ToString() + "%";
			}

			// The panel follows the audio_available field on each tick.
			audio_buttons_panel.Visibility = audio_available ? Visibility.Visible : Visibility.Collapsed;

			var audio_mute = false;
			if(MediaHelper.audioOutput != null)
			{
				// Mute is taken from a volume of 0, not from a separate flag. The two icons are
				// always opposite, and clicking either one calls SetAudioMute the other way; the
				// icons then switch on the next tick.
				audio_mute = MediaHelper.audioOutput.GetAudioVolume() == 0;
			}
			audio_off_icon.Visibility = audio_mute ? Visibility.Visible : Visibility.Collapsed;
			audio_on_icon.Visibility  = audio_mute ? Visibility.Collapsed : Visibility.Visible;

			// The mic icons mirror Microphone.Active. Clicking mic_off_icon enables the
			// microphone, and clicking mic_on_icon disables it.
			mic_off_icon.Visibility = Microphone.Active ? Visibility.Collapsed : Visibility.Visible;
			mic_on_icon.Visibility  = Microphone.Active ? Visibility.Visible : Visibility.Collapsed;
			
			// Info on main window (left side)
			if (NetworkHelper.currentDevice != null)
			{
				// The restream info block needs a current device, even one that is not connected,
				// and is hidden while the OSD is switched off.
				restream_info_block.Visibility = Status.doNotShowOSD? Visibility.Collapsed : Visibility.Visible;
			}
			else
			{
				restream_info_block.Visibility = Visibility.Collapsed;
			}

			// Switch OSD visibility button
			osdbuttonIcon.Visibility      = Status.doNotShowOSD? Visibility.Collapsed : Visibility.Visible;
			// Exactly one of the two OSD buttons is visible at a time. Clicking it flips
			// Status.doNotShowOSD and saves the config.
			osdbuttonIcon2.Visibility     = Status.doNotShowOSD? Visibility.Visible : Visibility.Collapsed;


			// The local restream counters are redrawn on every tick from the static counters of
			// NDI, NDIHX and VirtualCamHelper.
			restream_app_ndi_counter.Content   = NDI.FrameCounter.ToString() + " frames";
			restream_app_ndihx_counter.Content = NDIHX.PacketCounter.ToString() + " packets";

			restream_vcam_counter.Content = VirtualCamHelper.FrameCounter.ToString() + " frames";

			// Application update: the file and its percentage while it downloads, then Restart and
			// Close once it has finished with files replaced. Close hides it for good.
			if (Update.updateResults.updateNeeded && !updateClosed)
			{
				// restart is true only when the update has finished and needs a restart.
				// Unfinished shows the file name and progress; finished with restart shows the
				// restart buttons; finished without restart hides the whole block.
				bool restart = Update.updateResults.finished && Update.updateResults.restartNeeded;
				filename.Text = Update.updateResults.currentFile;
				progress.Value = Update.updateResults.percentage;
				update_block1.Visibility = restart ? Visibility.Collapsed : Visibility.Visible;
				update_block2.Visibility = restart ? Visibility.Visible : Visibility.Collapsed;
				update_block.Visibility = (restart || !Update.updateResults.finished) ? Visibility.Visible : Visibility.Collapsed;
			}

			// busy is cleared only after every section has run.
			busy = false;
		}

		// Recorder timer function
		private void RecTimer_Tick(object sender, EventArgs e)
		{
			// Recording counts when either camera records. camera2 is checked only inside the
			// check that camera is non-null.
			bool somebodyrec = false;

			if (MediaHelper.camera != null )
			{
				if (MediaHelper.camera.isRecordStarted() || (MediaHelper.camera2 != null && MediaHelper.camera2.isRecordStarted()))
				{
					somebodyrec = true;
				}
			}

			if (somebodyrec)
			{
				recstartbuttonIcon.Visibility = Visibility.Collapsed;
				recstopbuttonIcon.Visibility  = Visibility.Visible;
				recduration.Visibility = Visibility.Visible;
				// getRecordDuration is divided by 1000 and truncated before Common.makeTime, so
				// 65,400 becomes 65. The duration is always read from MediaHelper.camera, even
				// when only camera2 is recording.
				recduration.Text = Common.makeTime((ulong)(MediaHelper.camera.getRecordDuration() / 1000d));


				// Switch border color every tick
				if(windowBorderTop.BorderBrush == Brushes.Red)
				{
					// The top border's current brush picks the phase, so all four borders switch
					// between red and black on every tick: one second red, one second black.
					windowBorderTop.   BorderBrush = Brushes.Black;
					windowBorderBottom.BorderBrush = Brushes.Black;
					windowBorderLeft.  BorderBrush = Brushes.Black;
					windowBorderRight. BorderBrush = Brushes.Black;
				}
				else
				{
					windowBorderTop.   BorderBrush = Brushes.Red;
					windowBorderBottom.BorderBrush = Brushes.Red;
					windowBorderLeft.  BorderBrush = Brushes.Red;
					windowBorderRight. BorderBrush = Brushes.Red;
				}
			}
			else
			{
				// With nothing recording, the icons, duration and borders are reset on every tick.
				recstartbuttonIcon.Visibility = Visibility.Visible;
				recstopbuttonIcon.Visibility  = Visibility.Collapsed;
				recduration.Visibility = Visibility.Collapsed;

				windowBorderTop.   BorderBrush = Brushes.Black;
				windowBorderBottom.BorderBrush = Brushes.Black;
				windowBorderLeft.  BorderBrush = Brushes.Black;
				windowBorderRight. BorderBrush = Brushes.Black;
			}

		}
		
		/// <summary>
		/// A DispatcherTimer does not fire when it starts, so the recording icons and blinking
		/// border first appear one second after recording begins.
		/// </summary>
		public void RecordStart()
		{
			MediaHelper.RecordStart();
			recTimer?.Start();
		}
		
		/// <summary>
		/// The timer stops first so no later tick repaints the recording state. The icons and
		/// border are then reset here, because no further tick will do it.
		/// </summary>
		public void RecordStop() 
		{
			recTimer?.Stop();
			MediaHelper.RecordStop();

			recstartbuttonIcon.Visibility = Visibility.Visible;
			recstopbuttonIcon.Visibility  = Visibility.Collapsed;

			recduration.Visibility = Visibility.Collapsed;

			windowBorderTop.   BorderBrush = Brushes.Black;
			windowBorderBottom.BorderBrush = Brushes.Black;
			windowBorderLeft.  BorderBrush = Brushes.Black;
			windowBorderRight. BorderBrush = Brushes.Black;
		}

		/// <summary>
		/// Reads changelog.txt relative to the current working directory. A missing or empty file
		/// shows nothing, and any read error is ignored.
		/// </summary>
		private void ShowChangelog()
		{
			string text;
			try
			{
				text = File.ReadAllText("changelog.txt");
				if (!string.IsNullOrEmpty(text))
				{
					// The UI update is queued on the dispatcher and captures the text that was
					// read.
					Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
					{
						// Set changelog text
						changelogText.Text = text;
						// The version shown comes from Status.version, not from the file.
						changelog_version_field.Text = Status.version.ToString();
						// Show changelog block
						changelogBlock.Visibility = Visibility.Visible;
					}), null);
				}
			}
			catch
			{

			}
		}


		// Event for porting Mouse Events to CameraControl classes
		public void onMouseMoveUniversal(int X, int Y, uint button)
		{
			// Nothing happens until a camera view exists, and that includes the panel auto-show.
			if (currentControlInterface == null) return;

			// The top panel is asked to show while the pointer is less than topPanel.size from the
			// top edge, and to hide otherwise. The side panel does the same with sidePanel.size
			// from the left edge.
			if (topPanel != null)
			{
				if (Y < topPanel.size)
				{
					topPanel.Show();
				}
				else
				{
					topPanel.Hide();
				}
			}

			if (sidePanel != null)
			{
				if (X < sidePanel.size)
				{
					sidePanel.Show();
				}
				else
				{
					sidePanel.Hide();
				}
			}

			// Panel handling runs first, so the camera view still receives every move.
			currentControlInterface?.onMouseMoveUniversal(X, Y, button);
		}

		public void onMouseDownUniversal(int X, int Y, uint button)
		{
			// These handlers only forward to the camera view when one is set. X and Y are
			// overlay-relative integers as produced by Window_MouseMove.
			if (currentControlInterface == null) return;

			currentControlInterface?.onMouseDownUniversal(X, Y, button);
		}
		public void onMouseUpUniversal(int X, int Y, uint button)
		{
			if (currentControlInterface == null) return;

			currentControlInterface?.onMouseUpUniversal(X, Y, button);
		}
		public void onMouseWheelUniversal(int Rotation)
		{
			if (currentControlInterface == null) return;

			currentControlInterface?.onMouseWheelUniversal(Rotation);
		}

		/// <summary>
		/// Handles both KeyDown and KeyUp, told apart by e.IsDown and e.IsUp. Local actions run in
		/// the switch. Unless a case returns, the resulting CustomKey goes to the camera view, and
		/// the event is marked handled. Keys handled locally or not mapped pass CustomKey.NONE.
		/// </summary>
		public void Window_Key(object sender, KeyEventArgs e)
		{
			 CustomKey key = CustomKey.NONE;

			switch (e.Key)
			{                                                    
				case Key.F1:
					if (e.IsRepeat) return;
					// F1 toggles the log on release only; auto-repeat events return before
					// reaching the camera view.
					if (e.IsUp) LogWindowToggle();
				    break;

				case Key.Escape:
					if (e.IsRepeat) return;
					if (e.IsDown) return; // Avoid bounce count
					// Escape only closes the log; it never opens it.
					if(log_block.Visibility == Visibility.Visible) LogWindowToggle();
					break;

				case Key.F8:
					if (e.IsRepeat) return;
					if (e.IsDown) return; // Avoid bounce count
					try
					{
						// F8 flips the camera's decoder drop flag on release. ShowDecoderState
						// shows the matching banner on the next tick while a device is connected.
						// Errors, including a missing camera, are ignored.
						bool cur_state = MediaHelper.camera.getDecoderValveDrop();
						MediaHelper.camera.setDecoderValveDrop(!cur_state);
					}
					catch (Exception)
					{
						// do nothing
					}
					break;

				// Arrow keys, Enter, plus and minus (on both the main row and the keypad), F and
				// Space become CustomKey values for the camera view, on press and on release
				// alike.
				case Key.Left:
					key = CustomKey.MOVE_LEFT;
					break;

				case Key.Right:
					key = CustomKey.MOVE_RIGHT;
					break;

				case Key.Up:
					key = CustomKey.MOVE_UP;
					break;

				case Key.Down:
					key = CustomKey.MOVE_DOWN;
					break;

				case Key.Return:
					key = CustomKey.REC_SHOT;
					break;


				case Key.OemPlus:
					key = CustomKey.ZOOM_IN;
					break;

				case Key.OemMinus:
					key = CustomKey.ZOOM_OUT;
					break;
 
				// Num keys
				case Key.Add:
					key = CustomKey.ZOOM_IN;
					break;
				
				case Key.Subtract:
					key = CustomKey.ZOOM_OUT;
					break;

				case Key.Tab:
					if (e.IsRepeat) return;
					if (e.IsDown) return; // Avoid bounce count
					// Swap image rect
					try
					{
						// Tab swaps the two video containers on release; any failure is ignored.
						player.videoWindow.SwapVideoContainers();
					}
					catch
					{
						// do nothing
					}
					break;

				case Key.F:
					key = CustomKey.FOCUSING;
					break;

				case Key.Space:
					key = CustomKey.MENU;
					break;

				case Key.D1:
					if (e.IsDown)
					{
						// Each digit key sends an automovement "move" command on every key-down,
						// including auto-repeats. D1 sends value2 "0" up to D9 sending "8", and D0
						// sends "9".
						NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"move\",\"value2\":\"0\",\"value3\":\"\"}");
					}
					break;

				case Key.D2:
					if (e.IsDown)
					{
						NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"move\",\"value2\":\"1\",\"value3\":\"\"}");
					}
					break;

				case Key.D3:
					if (e.IsDown)
					{
						NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"move\",\"value2\":\"2\",\"value3\":\"\"}");
					}
					break;

				case Key.D4:
					if (e.IsDown)
					{
						NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"move\",\"value2\":\"3\",\"value3\":\"\"}");
					}
					break;

				case Key.D5:
					if (e.IsDown)
					{
						NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"move\",\"value2\":\"4\",\"value3\":\"\"}");
					}
					break;

				case Key.D6:
					if (e.IsDown)
					{
						NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"move\",\"value2\":\"5\",\"value3\":\"\"}");
					}
					break;

				case Key.D7:
					if (e.IsDown)
					{
						NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"move\",\"value2\":\"6\",\"value3\":\"\"}");
					}
					break;

				case Key.D8:
					if (e.IsDown)
					{
						NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"move\",\"value2\":\"7\",\"value3\":\"\"}");
					}
					break;

				case Key.D9:
					if (e.IsDown)
					{
						NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"move\",\"value2\":\"8\",\"value3\":\"\"}");
					}
					break;

				case Key.D0:
					if (e.IsDown)
					{
						NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"move\",\"value2\":\"9\",\"value3\":\"\"}");
					}
					break;

				case Key.Q:
					if (e.IsDown)
					{
						// Q and W send moveprev and movenext on every key-down event.
						NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"moveprev\",\"value2\":\"\",\"value3\":\"\"}");
					}
					break;

				case Key.W:
					if (e.IsDown)
					{
						NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"movenext\",\"value2\":\"\",\"value3\":\"\"}");
					}
					break;

				case Key.N:
					if (e.IsDown && !e.IsRepeat)
					{
						// N and M start a move on the first press, using the current speed slider
						// value, and hide the position slider. Release sends Move(0, 0) and shows
						// the slider again. N passes 0 as the first argument and M passes -1.
						WiralLiteHelper.Move(0, (short)WiralLiteHelper.Window.setSpeedSlider.Value);
						WiralLiteHelper.Window.setPositionSlider.Visibility = Visibility.Collapsed;
					}
					if (e.IsUp)
					{
						WiralLiteHelper.Move(0, 0);
						WiralLiteHelper.Window.setPositionSlider.Visibility = Visibility.Visible;
					}
					break;

				case Key.M:
					if (e.IsDown && !e.IsRepeat)
					{
						WiralLiteHelper.Move(-1, (short)WiralLiteHelper.Window.setSpeedSlider.Value);
						WiralLiteHelper.Window.setPositionSlider.Visibility = Visibility.Collapsed;
					}
					if (e.IsUp)
					{
						WiralLiteHelper.Move(0, 0);
						WiralLiteHelper.Window.setPositionSlider.Visibility = Visibility.Visible;
					}
					break;
			}
			
			// Pass key to camera received
			currentControlInterface?.ParseKey(key, e);
			
			// Every key that reaches this point is marked handled, including keys with no mapping.
			e.Handled = true;
		}
		
		public void SetPosition(double top, double left, double width, double height)
		{
			Top    = top;
			Left   = left;
			Width  = width;
			Height = height;
		}
		
		// Drag window by panels
		private void Panel_MouseMove(object sender, MouseEventArgs e)
		{
			// Dragging the window needs the left button held and the mouseDown flag set by a press
			// on either panel. If topPanel is null, the flag check is skipped.
			if (e.LeftButton != MouseButtonState.Pressed) return;
			if (topPanel != null)
			{
				if (!topPanel.mouseDown) return;
			}

			player?.WindowMove();
		}

		private void topPanel_MouseLeave(object sender, MouseEventArgs e)
		{
			// Leaving the top panel hides it and ends any drag in progress.
			if (topPanel != null)
			{
				topPanel.Hide();
				topPanel.mouseDown = false;
			}
		}

		private void TopPanelArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// A double click toggles fullscreen and returns without arming the drag flag.
			if (e.ClickCount == 2)
			{
				// Special case - double-click on top panel to switch fullscreen mode
				ToggleFullscreen();
				return;
			}

			if (topPanel != null)
			{
				topPanel.mouseDown = true;
			}
		}
		private void topPanelArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (topPanel != null)
			{
				topPanel.mouseDown = false;
			}
		}

		private void leftPanel_MouseLeave(object sender, MouseEventArgs e)
		{
			// The side panel shares topPanel.mouseDown as its drag flag, so leaving it, pressing
			// on it and releasing it all act on that flag.
			sidePanel?.Hide();

			if (topPanel != null)
			{
				topPanel.mouseDown = false;
			}
		}
		private void sidePanelArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (topPanel != null)
			{
				topPanel.mouseDown = true;
			}
		}
		private void sidePanelArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (topPanel != null)
			{
				topPanel.mouseDown = false;
			}
		}

		// Click on panel icons
		private void PanelIconClicked(object sender, MouseButtonEventArgs e)
		{

			// The clicked Image's XAML Name selects the action; names not listed do nothing. A
			// sender that is not an Image throws InvalidCastException.
			string controlName = ((Image)sender).Name;

			switch (controlName)
			{
				case "helpIcon":
					ShowHelp();
					break;

				case "exitIcon":
				case "closebuttonIcon":
					player?.Close();
					break;

				case "settingsIcon":
					// The settings icon toggles: if the window is open, state false closes it;
					// otherwise it opens at the last used chapter.
					if (appSettingsWindow != null)
					{
						ShowSettingsWindow(false, Status.prevSettingsItem, null);
					}
					else
					{
						ShowSettingsWindow(true, Status.prevSettingsItem, null);
					}
					break;

				case "stickbuttonIcon":
					// Pin-on-top applies to the player window, not to this overlay.
					player.Topmost = !player.Topmost;
					break;

				case "toppanelstickbuttonIcon":
					Status.dontHideTopPanel = !Status.dontHideTopPanel;
					break;

				case "minimizebuttonIcon":
					player.WindowState = WindowState.Minimized;
					break;

				case "fullscreenbuttonIcon":
					ToggleFullscreen();
					break;

				case "disconnectIcon":
					NetworkHelper.DisconnectDevice(true);
					break;

				case "boxsettingsIcon":
					if (boxSettingsWindow != null)
					{
						ShowBoxSettingsWindow(false, Status.prevBoxSettingsItem, "");
					}
					else
					{
						ShowBoxSettingsWindow(true, Status.prevBoxSettingsItem, "");
					}
					break;

				case "osdbuttonIcon":
					// The OSD choice is saved with SaveConfig, so it persists, and Timer_Tick
					// respects it when deciding OSD visibility.
					cameraControl.Visibility = Visibility.Collapsed;
					Status.doNotShowOSD = true;
					Status.SaveConfig();
					break;

				case "osdbuttonIcon2":
					cameraControl.Visibility = Visibility.Visible;
					Status.doNotShowOSD = false;
					Status.SaveConfig();
					break;

				case "camerasettingsIcon":
					ShowCameraSettings();
					break;

				case "screenshotbuttonIcon":
					MakeScreenShot();
					break;

				case "recstartbuttonIcon":
					RecordStart();
					break;

				case "recstopbuttonIcon":
					RecordStop();
					break;

				case "mic_off_icon":
					Microphone.Enable();
					break;

				case "mic_on_icon":
					Microphone.Disable();
					break;

				case "trackingbuttonIcon":
					TrackingSelectionStart();
					break;

				case "trackingCancelIcon":
					Tracking.Stop();
					break;

				case "camerawebIcon":
					try
					{
						// Opens the device host as an http URL with the shell's default handler. A
						// null device or a launch failure is ignored.
						System.Diagnostics.Process.Start("http://" + NetworkHelper.currentDevice.Host);
					}
					catch
					{

					}
					break;

				case "camerasshIcon":
					try
					{
						// A null currentDevice throws here and is swallowed by the catch below. A
						// host that passes the check is given to the external executable as its
						// only argument.
						var sshHost = NetworkHelper.currentDevice.Host;
						// Host is passed as a single argument; reject values that could carry extra options
						if (!string.IsNullOrEmpty(sshHost) && sshHost.IndexOfAny(new char[] { ' ', '\t', '"', '\'' }) < 0 && !sshHost.StartsWith("-"))
						{
							System.Diagnostics.Process.Start("kitty.exe", sshHost);
						}
					}
					catch
					{

					}
					break;

				case "iperfIcon":
					// Opens the speed-test window, or closes it if it is already open.
					ToggleConnectionSpeedTestWindow();
					break;

				case "onboardRecStartIcon":
					// Onboard recording is controlled by an updateconfig command with param "rec":
					// value "1" starts it and "0" stops it. The icons switch later, when
					// ShowBoxRestreams reports the recorder bit.
					NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"rec\",\"value\":\"1\",\"value2\":\"\",\"value3\":\"\"}");
					break;

				case "onboardRecStopIcon":
					NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"rec\",\"value\":\"0\",\"value2\":\"\",\"value3\":\"\"}");
					break;

				case "audio_off_icon":
					if (MediaHelper.audioOutput != null)
					{
						// Clicking the muted icon unmutes and the other icon mutes. The visible
						// icon is recalculated from the volume on the next tick.
						MediaHelper.audioOutput.SetAudioMute(false);
					}
					break;

				case "audio_on_icon":
					if (MediaHelper.audioOutput != null)
					{
						MediaHelper.audioOutput.SetAudioMute(true);
					}
					break;
			}
		}

		// Click on hints
		private void TextBlockClicked(object sender, MouseButtonEventArgs e)
		{
			// Each hint opens box settings at its chapter, and only on the press event. The four
			// header labels that share "menu14" each pass their own tab name so the window opens
			// on that tab.
			string controlName = ((TextBlock)sender).Name;

			switch(controlName)
			{
				case "rcout_active_field":
					if (e.ButtonState == MouseButtonState.Pressed)
					{
						// The rcout hint opens "menu21", and the RC hints below open "menu6".
						ShowBoxSettingsWindow(true, "menu21", "");
					}
					break;

				case "rc1_active_field":
				case "rc2_active_field":
				case "rc1_state_field":
				case "rc2_state_field":
					if (e.ButtonState == MouseButtonState.Pressed)
					{
						ShowBoxSettingsWindow(true, "menu6", "");
					}
					break;

				case "header_label_cam":
				case "header_label_ap":
				case "header_label_ap_clients_count":
                case "header_label_wlan":
					if (e.ButtonState == MouseButtonState.Pressed)
					{
						ShowBoxSettingsWindow(true, "menu3", "");
					}
					break;

				case "header_label_zerotier":
					if (e.ButtonState == MouseButtonState.Pressed)
					{
						ShowBoxSettingsWindow(true, "menu14", "tab_zerotier");
					}
					break;

				case "header_label_wireguard":
					if (e.ButtonState == MouseButtonState.Pressed)
					{
						ShowBoxSettingsWindow(true, "menu14", "tab_wireguard");
					}
					break;

				case "header_label_tailscale":
					if (e.ButtonState == MouseButtonState.Pressed)
					{
						ShowBoxSettingsWindow(true, "menu14", "tab_tailscale");
					}
					break;

				case "header_label_openvpn":
					if (e.ButtonState == MouseButtonState.Pressed)
					{
						ShowBoxSettingsWindow(true, "menu14", "tab_openvpn");
					}
					break;
			}
		}

		/// <summary>
		/// Hover raises any icon to full opacity.
		/// </summary>
		private void WindowButtonIcon_MouseMove(object sender, MouseEventArgs e)
		{
			((Image)sender).Opacity = 1;
		}

		private void WindowButtonIcon_MouseLeave(object sender, MouseEventArgs e)
		{
			string controlName = ((Image)sender).Name;

			// These two icons stay fully opaque after the pointer leaves; every other icon dims
			// back to 0.5.
			if (controlName == "mic_on_icon" || controlName == "recstopbuttonIcon") return;

			((Image)sender).Opacity = 0.5;
		}

		private void ToggleFullscreen()
		{
			// Picks the screen whose working-area horizontal span contains the overlay's Left. If
			// several match, the last one wins; if none match, screen 0 is used. With screens at
			// 0–1920 and 1920–3840 and Left at 2000, screen 1 is chosen.
			int displayNum = 0;
			int i = 0;
			System.Drawing.Rectangle[] r = new System.Drawing.Rectangle[16];
			for (i = 0; i < System.Windows.Forms.Screen.AllScreens.Length; i++)
			{
				r[i] = System.Windows.Forms.Screen.AllScreens[i].WorkingArea;

				// Find display of player window
				if (Left >= r[i].Left && Left < r[i].Right)
				{
					displayNum = i;
				}
			}

			// Entering fullscreen saves this overlay's Top, Left, Width and Height, sizes the
			// player to the chosen working area, maximizes both windows and hides all eight resize
			// borders. Leaving writes the saved values onto the player and shows the borders
			// again.
			if (player.WindowState != WindowState.Maximized)
			{
				window_top = Top;
				window_left = Left;
				window_width = Width;
				window_height = Height;

				// The rectangle is read again from AllScreens rather than from r, using the index
				// found above.
				System.Drawing.Rectangle rect = System.Windows.Forms.Screen.AllScreens[displayNum].WorkingArea;

				player.Left = rect.Left;
				player.Top = rect.Top;
				player.Width = rect.Width;
				player.Height = rect.Height;

				player.WindowState = WindowState.Maximized;
				WindowState = WindowState.Maximized;
				windowBorderLeft.Visibility = Visibility.Hidden;
				windowBorderRight.Visibility = Visibility.Hidden;
				windowBorderTop.Visibility = Visibility.Hidden;
				windowBorderBottom.Visibility = Visibility.Hidden;
				windowBorderTopLeft.Visibility = Visibility.Hidden;
				windowBorderTopRight.Visibility = Visibility.Hidden;
				windowBorderBottomLeft.Visibility = Visibility.Hidden;
				windowBorderBottomRight.Visibility = Visibility.Hidden;
			}
			else
			{
				// These are the values saved from the overlay on entry; they are still -1 if
				// fullscreen was never entered.
				player.Top = window_top;
				player.Left = window_left;
				player.Width = window_width;
				player.Height = window_height;

				player.WindowState = WindowState.Normal;
				WindowState = WindowState.Normal;
				windowBorderLeft.Visibility = Visibility.Visible;
				windowBorderRight.Visibility = Visibility.Visible;
				windowBorderTop.Visibility = Visibility.Visible;
				windowBorderBottom.Visibility = Visibility.Visible;
				windowBorderTopLeft.Visibility = Visibility.Visible;
				windowBorderTopRight.Visibility = Visibility.Visible;
				windowBorderBottomLeft.Visibility = Visibility.Visible;
				windowBorderBottomRight.Visibility = Visibility.Visible;
			}
		}

		public void ToggleConnectionSpeedTestWindow()
		{
			if (connectionSpeedTestWindows != null)
			{
				connectionSpeedTestWindows.Close();
				connectionSpeedTestWindows = null;
			}
			else
			{
				// The speed-test window is owned by the player, so it stays tied to the player
				// window.
				connectionSpeedTestWindows = new ConnectionSpeedTest(player);
				connectionSpeedTestWindows.Owner = player;
				connectionSpeedTestWindows.Show();
			}
		}

		public void ShowHelp()
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				// Runs on the dispatcher and toggles help. Opening pins and shows both panels and
				// places the help view in secondaryControl. Closing empties secondaryControl and
				// hides help, but leaves both panels pinned.
				if (helpInterface.isActive())
				{
					secondaryControl.Visibility = Visibility.Collapsed;
					secondaryControl.Content = null;

					if (topPanel != null)
					{
						topPanel.donthide = true;
					}

					if (sidePanel != null)
					{
						sidePanel.donthide = true;
					}

					helpInterface.Hide();
				}
				else
				{
					if (topPanel != null)
					{
						topPanel.donthide = true;
					}

					if (sidePanel != null)
					{
						sidePanel.donthide = true;
					}

					if (topPanel != null) topPanel.Show();
					if (sidePanel != null) sidePanel.Show();

					secondaryControl.Content = helpInterface;
					secondaryControl.Visibility = Visibility.Visible;
					helpInterface.Show();
				}
			}), null);
		}
		/// <summary>
		/// The banner follows the camera's decoder drop flag. With no camera the banner is left as
		/// it is, and errors are ignored. Timer_Tick calls this every second while a device is
		/// connected.
		/// </summary>
		public void ShowDecoderState()
		{
			try
			{
				if (MediaHelper.camera != null)
				{
					if (MediaHelper.camera.getDecoderValveDrop())
					{
						video_decoder_disabled_block.Visibility = Visibility.Visible;
					}
					else
					{
						video_decoder_disabled_block.Visibility = Visibility.Collapsed;
					}
				}
			}
			catch
			{

			}
		}
		
		public void ShowSettingsWindow(bool state, string chapter, string tab)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				if (appSettingsWindow != null)
				{
					// Any open app settings window is closed first. State true then opens a new
					// one at the given chapter and tab, and state false only closes. The work is
					// queued, so it runs after the caller returns.
					appSettingsWindow.Close();
					appSettingsWindow = null;
				}

				if (state)
				{
					appSettingsWindow = new AppSettings(player, chapter, tab);
					appSettingsWindow.Owner = player;
					appSettingsWindow.Show();
					appSettingsWindow.Focus();
				}
			}), null);
		}

		public void ShowBoxSettingsWindow(bool state, string chapter, string tab)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				try
				{
                    // Box settings use the same close-then-open pattern. Any exception inside is
                    // swallowed.
                    if (boxSettingsWindow != null)
					{
						boxSettingsWindow.Close();
						boxSettingsWindow = null;
					}

					if (state)
					{
						boxSettingsWindow = new BoxSettings(player, chapter, tab);
						boxSettingsWindow.Owner = player;
						boxSettingsWindow.Show();
						boxSettingsWindow.Focus();
					}
				}
				catch
				{

				}
			}), null);
		}
			

		// Camera settings join
		public void ShowCameraSettings()
		{
			try
			{
				// Opens the current camera view's own settings, if a view is set. Errors are
				// ignored.
				currentControlInterface?.ShowCameraSettings();
			}
			catch
			{

			}
		}

		public void ShowQuickMessage(string message)
		{
			// Output to log instead of quick-message area
			Log.Show(message);
		}


		public void ShowDeviceButtons(bool state, bool show_settings)
		{
			// show_settings controls the device-only icons and the ping, temperature, cpu, health
			// and interface readouts. state separately controls iconsConnected.
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				// First, show/hide optional buttons 
				if (show_settings)
				{
					if(boxsettingsIcon.Visibility != Visibility.Visible) boxsettingsIcon.Visibility = Visibility.Visible;
					if (onboardRecGroup.Visibility != Visibility.Visible) onboardRecGroup.Visibility = Visibility.Visible;
					if (camerawebIcon.Visibility != Visibility.Visible) camerawebIcon.Visibility = Visibility.Visible;
					if (camerasshIcon.Visibility != Visibility.Visible) camerasshIcon.Visibility = Visibility.Visible;
					if (iperfIcon.Visibility != Visibility.Visible) iperfIcon.Visibility = Visibility.Visible;

					if (ping_field.Visibility != Visibility.Visible) ping_field.Visibility = Visibility.Visible;
					if (boardtemperature_field.Visibility != Visibility.Visible) boardtemperature_field.Visibility = Visibility.Visible;
					if (boardcpuload_field.Visibility != Visibility.Visible) boardcpuload_field.Visibility = Visibility.Visible;

					if (health_block.Visibility != Visibility.Visible) health_block.Visibility = Visibility.Visible;

					if (header_label_ifaces.Visibility != Visibility.Visible) header_label_ifaces.Visibility = Visibility.Visible;
				}
				else
				{
					if (boxsettingsIcon.Visibility != Visibility.Collapsed) boxsettingsIcon.Visibility = Visibility.Collapsed;
					if (onboardRecGroup.Visibility != Visibility.Collapsed) onboardRecGroup.Visibility = Visibility.Collapsed;
					if (camerawebIcon.Visibility != Visibility.Collapsed) camerawebIcon.Visibility = Visibility.Collapsed;
					if (camerasshIcon.Visibility != Visibility.Collapsed) camerasshIcon.Visibility = Visibility.Collapsed;
					if (iperfIcon.Visibility != Visibility.Collapsed) iperfIcon.Visibility = Visibility.Collapsed;

					if (ping_field.Visibility != Visibility.Collapsed) ping_field.Visibility = Visibility.Collapsed;
					if (boardtemperature_field.Visibility != Visibility.Collapsed) boardtemperature_field.Visibility = Visibility.Collapsed;
					if (boardcpuload_field.Visibility != Visibility.Collapsed) boardcpuload_field.Visibility = Visibility.Collapsed;

					if (health_block.Visibility != Visibility.Collapsed) health_block.Visibility = Visibility.Collapsed;

					if (header_label_ifaces.Visibility != Visibility.Collapsed) header_label_ifaces.Visibility = Visibility.Collapsed;
				}

				if (state)
				{
					if (iconsConnected.Visibility != Visibility.Visible) iconsConnected.Visibility = Visibility.Visible;
				}
				else
				{
					if (iconsConnected.Visibility != Visibility.Collapsed) iconsConnected.Visibility = Visibility.Collapsed;
				}
			}), null);
		}

		public void ShowDeviceList(bool state)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				// Shows or hides the device list area on the dispatcher.
				if (state)
				{
					if (deviceListPanelArea.Visibility != Visibility.Visible)
					{
						deviceListPanelArea.Visibility = Visibility.Visible;
					}
				}
				else
				{
					if (deviceListPanelArea.Visibility != Visibility.Collapsed)
					{
						deviceListPanelArea.Visibility = Visibility.Collapsed;
					}
				}
			}), null);
		}

		public void UpdateDeviceList(List<Device> devices)
		{
			// While the pointer is over the list, the update is skipped entirely, and the next
			// tick tries again.
			if (devicelistlocked) return;

			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				// An empty list shows nodevices_label instead of the list box. The count is read
				// when the queued action runs, not when it is queued.
				if (devices.Count > 0)
				{
					nodevices_label.Visibility = Visibility.Collapsed;
					deviceListBox.Visibility   = Visibility.Visible;
				}
				else
				{
					nodevices_label.Visibility = Visibility.Visible;
					deviceListBox.Visibility   = Visibility.Collapsed;
				}

				// Clearing ItemsSource before assigning it makes the ListView rebind even when the
				// same list instance comes back.
				deviceListBox.ItemsSource = null;
				deviceListBox.ItemsSource = devices;
			}), null);
		}

		private void DeviceListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			try
			{
				Device d = (Device)((ListView)sender).SelectedItem;

				// A click connects to the selected device only when no device is current, so
				// switching devices needs a disconnect first. An empty selection or any error does
				// nothing.
				if (d != null)
					if (NetworkHelper.currentDevice == null)
						NetworkHelper.ConnectDevice(d);

			}
			catch
			{

			}
		}

		private void Window_MouseMove(object sender, MouseEventArgs e)
		{
			// Truncates the WPF position to integers and passes the left button state as a uint, 0
			// for Released and 1 for Pressed, into the same path the other mouse sources use.
			int x = (int) e.GetPosition(this).X;
			int y = (int) e.GetPosition(this).Y;
			uint button = (uint) e.LeftButton;

			onMouseMoveUniversal(x, y, button);
		}

		public void ShowWlanStatusShort(byte status)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				// Bit 0 is the AP, bit 1 the WLAN and bit 2 the camera. Status 5 (binary 101)
				// shows the AP and camera labels and hides the WLAN label. Higher bits are
				// ignored.
				bool ap_status = (status & 0x01) == 1;
				bool wlan_status = ((status >> 1) & 0x01) == 1;
				bool cam_status = ((status >> 2) & 0x01) == 1;

				// AP status icon
				if (ap_status)
				{
					if (header_label_ap.Visibility != Visibility.Visible) header_label_ap.Visibility = Visibility.Visible;
				}
				else
				{
					if (header_label_ap.Visibility != Visibility.Collapsed) header_label_ap.Visibility = Visibility.Collapsed;
				}

				// WLAN status icon
				if (wlan_status)
				{
					if (header_label_wlan.Visibility != Visibility.Visible) header_label_wlan.Visibility = Visibility.Visible;
				}
				else
				{
					if (header_label_wlan.Visibility != Visibility.Collapsed) header_label_wlan.Visibility = Visibility.Collapsed;
				}

				// CAM status icon
				if (cam_status)
				{
					if(header_label_cam.Visibility != Visibility.Visible) header_label_cam.Visibility = Visibility.Visible;
				}
				else
				{
					if(header_label_cam.Visibility != Visibility.Collapsed) header_label_cam.Visibility = Visibility.Collapsed;
				}
			}), null);
		}

		public void ShowZerotierStatus(byte status)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				switch (status)
				{
					// 0 hides the label, 1 shows it red and 2 shows it light green, each with its
					// own tooltip. Any other value leaves the label as it was. The next three
					// methods use the same scheme for their own labels.
					case 0: // Disabled
						header_label_zerotier.Visibility = Visibility.Collapsed;
						break;

					case 1: // Enabled but not connected
						header_label_zerotier.Visibility = Visibility.Visible;
						header_label_zerotier.Foreground = Brushes.Red;
						header_label_zerotier.ToolTip = "Zerotier connected but not authorized";
						break;

					case 2: // Connected
						header_label_zerotier.Visibility = Visibility.Visible;
						header_label_zerotier.Foreground = Brushes.LightGreen;
						header_label_zerotier.ToolTip = "Zerotier connected and auth OK";
						break;

					default:
						break;
				}
			}), null);
		}

		public void ShowWireguardStatus(byte status)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				switch (status)
				{
					case 0: // Disabled
						header_label_wireguard.Visibility = Visibility.Collapsed;
						break;

					case 1: // Enabled but not connected
						header_label_wireguard.Visibility = Visibility.Visible;
						header_label_wireguard.Foreground = Brushes.Red;
						header_label_wireguard.ToolTip = "Wireguard connected but no handshake";
						break;

					case 2: // Connected
						header_label_wireguard.Visibility = Visibility.Visible;
						header_label_wireguard.Foreground = Brushes.LightGreen;
						header_label_wireguard.ToolTip = "Wireguard connected";
						break;

					default:
						break;
				}
			}), null);
		}

		public void ShowTailscaleStatus(byte status)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				switch (status)
				{
					case 0: // Disabled
						header_label_tailscale.Visibility = Visibility.Collapsed;
						break;

					case 1: // Enabled but not connected
						header_label_tailscale.Visibility = Visibility.Visible;
						header_label_tailscale.Foreground = Brushes.Red;
						header_label_tailscale.ToolTip = "Tailscale enabled but no interface found";
						break;

					case 2: // Connected
						header_label_tailscale.Visibility = Visibility.Visible;
						header_label_tailscale.Foreground = Brushes.LightGreen;
						header_label_tailscale.ToolTip = "Tailscale connected";
						break;

					default:
						break;
				}
			}), null);
		}

		public void ShowOpenvpnStatus(byte status)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				switch (status)
				{
					case 0: // Disabled
						header_label_openvpn.Visibility = Visibility.Collapsed;
						break;

					case 1: // Enabled but not connected
						header_label_openvpn.Visibility = Visibility.Visible;
						header_label_openvpn.Foreground = Brushes.Red;
						header_label_openvpn.ToolTip = "OpenVPN enabled but no interface found";
						break;

					case 2: // Connected
						header_label_openvpn.Visibility = Visibility.Visible;
						header_label_openvpn.Foreground = Brushes.LightGreen;
						header_label_openvpn.ToolTip = "OpenVPN connected";
						break;

					default:
						break;
				}
			}), null);
		}

		public void ShowDirectConnectionLabel(bool state)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				string t = "";
				switch (Status.localConnectionType)
				{
					case Types.LocalServerType.OsmoAction:
						t = "DJI Osmo Action";
						break;
					case Types.LocalServerType.PocketOsmo:
						t = "DJI Pocket Osmo";
						break;
					case Types.LocalServerType.Pocket2:
						t = "DJI Pocket 2";
						break;
					case Types.LocalServerType.RenroTec:
						t = "DJI RenroTec";
						break;
					case Types.LocalServerType.Osmo:
						t = "DJI Osmo/Osmo+/Osmo Pro/Osmo RAW";
						break;
					case Types.LocalServerType.FpvGoggles:
						t = "DJI FPV Goggles";
						break;
					case Types.LocalServerType.Insta360:
						t = "Insta360";
						break;
					case Types.LocalServerType.Goggles3Usba:
						t = "DJI Goggles 3";
						break;
					default:
						break;
				}

				// The label text is taken from Status.localConnectionType. Types not listed give
				// an empty string, which keeps the block hidden.
				direct_connection_label.Text = t;

				// Timer_Tick passes false while a device is connected and true otherwise, so the
				// hint appears only when nothing is connected.
				if (state && !string.IsNullOrEmpty(t))
				{
					direct_connection_block.Visibility = Visibility.Visible;
				}
				else
				{
					direct_connection_block.Visibility = Visibility.Collapsed;
				}
			}), null);
		}


		/// <summary>
		/// The id check and assignment happen on the caller's thread before the switch is queued,
		/// so a repeat call with the same id does nothing even if the first has not run yet. Ids
		/// not listed fall to the default camera view. Some ids share a view, such as 0 and 1, 3
		/// and 4, 14 and 15, 22 and 32, 23 and 33.
		/// </summary>
		public void ShowCameraInterface(int id)
		{
			// Check for already opened
			if (current_camera_control_id == id)
			{
				return;
			}
			current_camera_control_id = id;
			
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				switch (id)
				{
					default:
						// Every branch follows the same steps: create the view once with the
						// player, reuse it afterwards, make it currentControlInterface, place it
						// in cameraControl and set the disconnect message.
						if (ControlDefault_Camera == null)
						{
							ControlDefault_Camera = new CameraControl.Default_camera(player);
						}
						currentControlInterface = ControlDefault_Camera;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "Camera disconnected";
						break;

					case 0:
					case 1:
						if (ControlDJI_Osmo == null)
						{
							ControlDJI_Osmo = new CameraControl.DJI_Osmo(player);
						}
						currentControlInterface = ControlDJI_Osmo;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "DJI Osmo disconnected";
						break;

					case 3:
					case 4:
						if (ControlDJI_PocketOsmo == null)
						{
							ControlDJI_PocketOsmo = new CameraControl.DJI_PocketOsmo(player);
						}
						currentControlInterface = ControlDJI_PocketOsmo;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "DJI Pocket Osmo disconnected";
						break;

					case 5:
						if (ControlDJI_OsmoAction == null)
						{
							ControlDJI_OsmoAction = new CameraControl.DJI_OsmoAction(player);
						}
						currentControlInterface = ControlDJI_OsmoAction;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "DJI Action disconnected";
						break;

					case 8:
						if (ControlDJI_Phantom4 == null)
						{
							ControlDJI_Phantom4 = new CameraControl.DJI_Phantom4(player);
						}
						currentControlInterface = ControlDJI_Phantom4;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "DJI controller disconnected";
						break;

					case 9:
						if (ControlStereoPi == null)
						{
							ControlStereoPi = new CameraControl.StereoPi(player);
						}
						currentControlInterface = ControlStereoPi;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "Camera disconnected";
						break;

					case 10:
						if (ControlInsta360 == null)
						{
							ControlInsta360 = new CameraControl.Insta360(player);
						}
						currentControlInterface = ControlInsta360;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "Insta360 camera disconnected";
						break;

					case 13:
						if (ControlRTSPcamera == null)
						{
							ControlRTSPcamera = new CameraControl.RTSP_camera(player);
						}
						currentControlInterface = ControlRTSPcamera;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "RTSP camera disconnected";
						break;

					case 11:
						if (ControlOculus == null)
						{
							ControlOculus = new CameraControl.Oculus(player);
						}
						currentControlInterface = ControlOculus;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "Android device disconnected";
						break;

					case 12:
						if (ControlOBSBOTTail == null)
						{
							ControlOBSBOTTail = new CameraControl.OBSBOT_Tail(player);
						}
						currentControlInterface = ControlOBSBOTTail;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "OBSBot disconnected";
						break;

					case 14:
					case 15:
						if (ControlDJI_Pocket2 == null)
						{
							ControlDJI_Pocket2 = new CameraControl.DJI_Pocket2(player);
						}
						currentControlInterface = ControlDJI_Pocket2;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "DJI Pocket2 disconnected";
						break;

					case 16:
						if (ControlRemoteClient == null)
						{
							ControlRemoteClient = new CameraControl.RemoteClient(player);
						}
						currentControlInterface = ControlRemoteClient;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "Remote Cosmo disconnected";
						break;

					case 17:
						if (ControlDJIFpvGoggles == null)
						{
							ControlDJIFpvGoggles = new CameraControl.DJI_FPV_Goggles(player);
						}
						currentControlInterface = ControlDJIFpvGoggles;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "Goggles disconnected";
						break;

					case 30:
						if (ControlDJIGoggles3 == null)
						{
							ControlDJIGoggles3 = new CameraControl.DJI_Goggles3(player);
						}
						currentControlInterface = ControlDJIGoggles3;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "Goggles disconnected";
						break;

					case 6:
						if (ControlGoPro == null)
						{
							ControlGoPro = new CameraControl.GoPro(player);
						}
						currentControlInterface = ControlGoPro;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "GoPro disconnected";
						break;

					case 18: 
						if (ControlNdiReceiver == null)
						{
							ControlNdiReceiver = new CameraControl.NDI_Receiver(player);
						}
						currentControlInterface = ControlNdiReceiver;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "Camera disconnected";
						break;

					case 20:
						if (ControlDJI_RenroTec == null)
						{
							ControlDJI_RenroTec = new CameraControl.DJI_RenroTec(player);
						}
						currentControlInterface = ControlDJI_RenroTec;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "RenroTec disconnected";
						break;

					case 21:
						if (ControlWebcam == null)
						{
							ControlWebcam = new CameraControl.Webcam(player);
						}
						currentControlInterface = ControlWebcam;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "Camera disconnected";
						break;

					case 22:
					case 32:
						if (ControlDJI_Mini2 == null)
						{
							ControlDJI_Mini2 = new CameraControl.DJI_Mini2(player);
						}
						currentControlInterface = ControlDJI_Mini2;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "Drone controller disconnected";
						break;

					case 23:
					case 33:
						if (ControlDJI_Avata == null)
						{
							ControlDJI_Avata = new CameraControl.DJI_Avata(player);
						}
						currentControlInterface = ControlDJI_Avata;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "Goggles disconnected";
						break;

					case 24:
						if (ControlJetsonCamera == null)
						{
							ControlJetsonCamera = new CameraControl.JetsonCamera(player);
						}
						currentControlInterface = ControlJetsonCamera;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "Camera disconnected";
						break;

					case 25:
						if (ControlDJI_Action234 == null)
						{
							ControlDJI_Action234 = new CameraControl.DJI_Action234(player);
						}
						currentControlInterface = ControlDJI_Action234;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "DJI Action disconnected";
						break;

					case 26:
						if (ControlDJI_Pocket3 == null)
						{
							ControlDJI_Pocket3 = new CameraControl.DJI_Pocket3(player);
						}
						currentControlInterface = ControlDJI_Pocket3;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "DJI Pocket 3 disconnected";
						break;

					case 29:
						if (ControlDJI_Skyport == null)
						{
							ControlDJI_Skyport = new CameraControl.DJI_Skyport(player);
						}
						currentControlInterface = ControlDJI_Skyport;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "Camera disconnected";
						break;

					case 28:
						if (ControlDJI_Pilot == null)
						{
							ControlDJI_Pilot = new CameraControl.DJI_Pilot(player);
						}
						currentControlInterface = ControlDJI_Pilot;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "Controller disconnected";
						break;

					case 31:
						if (ControlDJI_Sdr == null)
						{
							ControlDJI_Sdr = new CameraControl.DJI_Sdr(player);
						}
						currentControlInterface = ControlDJI_Sdr;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "DJI SDR RX disconnected";
						break;

					case 34:
						if (ControlDJI_Webcam == null)
						{
							ControlDJI_Webcam = new CameraControl.DJI_webcam(player);
						}
						currentControlInterface = ControlDJI_Webcam;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "DJI webcam disconnected";
						break;

					case 37:
						if (ControlYoutubeReceiver == null)
						{
							ControlYoutubeReceiver = new CameraControl.YoutubeReceiver(player);
						}
						currentControlInterface = ControlYoutubeReceiver;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "Disconnected";
						break;

					case 38:
						if (ControlDJIRcProReceiver == null)
						{
							ControlDJIRcProReceiver = new CameraControl.DJI_RcPro(player);
						}
						currentControlInterface = ControlDJIRcProReceiver;
						cameraControl.Content = currentControlInterface;
						camera_disconnected_message.Content = "Disconnected";

						break;

				}
			}),
			null);
			
		}

		public void OnCameraActive()
		{
			// Play sound
			VoiceAlerts.Play(VoiceAlerts.AlertType.CameraConnected);

			// Hide panels
			if (topPanel != null)
			{
				// Unpinning before Hide lets both panels auto-hide, and onMouseMoveUniversal then
				// shows them again near the edges.
				topPanel.donthide = false;
				topPanel.Hide();
			}
			if (sidePanel != null)
			{
				sidePanel.donthide = false;
				sidePanel.Hide();
			}

			try
			{
				if (MediaHelper.camera != null)
				{
					// The camera state is reset on both activation and deactivation; errors from
					// the reset are ignored.
					MediaHelper.camera.ResetState();
				}
			}
			catch
			{

			}
		}

		public void OnCameraInactive()
		{
			// Play sound
			try
			{
				// The camera-disconnected sound plays only while the device itself is still
				// connected. A null device throws into the empty catch, and the sound is skipped.
				if (NetworkHelper.currentDevice.Connected)
				{
					VoiceAlerts.Play(VoiceAlerts.AlertType.CameraDisconnected);
				}
			}
			catch
			{
			}

			// Restore panels
			if (topPanel != null)
			{
				// Both panels are pinned open again while no camera is active.
				topPanel.donthide = true;
				topPanel.Show();
			}
			if (sidePanel != null)
			{
				sidePanel.donthide = true;
				sidePanel.Show();
			}

			try
			{
				if (MediaHelper.camera != null)
				{
					MediaHelper.camera.ResetState();
				}
			}
			catch
			{

			}
		}


		/// <summary>
		/// The sound plays on the calling thread and the UI changes are queued. The firmware flags
		/// are then reset, and Update.CheckCritical runs with the device's AppType and LocalApp. A
		/// null currentDevice or any other failure there is ignored.
		/// </summary>
		public void DeviceConnected()
		{
			// Play sound
			VoiceAlerts.Play(VoiceAlerts.AlertType.DeviceConnected);

			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				restream_info_block.Visibility = Visibility.Visible;
				trackingbuttonIcon.Visibility = Visibility.Visible;
				servo_joystick_area_container.Visibility = Visibility.Visible;
				top_panel_labels_container.Visibility = Visibility.Visible;

				// Also switches on the player's board restreaming window, which DeviceDisconnected
				// switches off.
				player.BoardRestreamingWindowSetState(true);
			}), null);

			newFirmwareAvailable = false;
			needCheckRemoteFwVersion = true;
			try
			{
				Update.CheckCritical(NetworkHelper.currentDevice.AppType, NetworkHelper.currentDevice.LocalApp);
			}
			catch
			{

			}
		}

		/// <summary>
		/// Resets to the no-device state. Label and icon resets are queued on the dispatcher, while
		/// hiding the automovement window, pinning the panels, hiding the two messages and stopping
		/// tracking run directly on the calling thread. The two message methods queue their own UI
		/// work.
		/// </summary>
		public void DeviceDisconnected()
		{
			// Play sound
			VoiceAlerts.Play(VoiceAlerts.AlertType.DeviceDisconnected);

			// Clear info and restream labels
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				// Clears the values that Timer_Tick and the Show* methods filled, so nothing from
				// the old device remains visible.
				currentDeviceAppTypeStr.Text = "";
				currentDeviceAddr.Text = "";
				currentDeviceClientsCount.Text = "";

				resolution_field.Text = "";
				bitrate_field.Text = "";

				header_label_ap.Visibility = Visibility.Collapsed;
				header_label_wlan.Visibility = Visibility.Collapsed;
				header_label_cam.Visibility = Visibility.Collapsed;

				packetloss_block.Visibility = Visibility.Collapsed;

				restream_info_block.Visibility = Visibility.Collapsed;

				trackingbuttonIcon.Visibility = Visibility.Collapsed;
				servo_joystick_area_container.Visibility = Visibility.Collapsed;
				top_panel_labels_container.Visibility = Visibility.Collapsed;

				// The firmware update block and its label are cleared together with
				// newFirmwareAvailable below.
				firmwareUpdateBlock.Visibility = Visibility.Collapsed;
				fwUpdateLabel.Content = "";

				audio_buttons_panel.Visibility = Visibility.Collapsed;

				WiralLiteHelper.HideWindow();

				player.BoardRestreamingWindowSetState(false);
				// Returns the player to its first stub state after the board restreaming window is
				// switched off.
				player.SetStubState(PlayerWindow.StubState.PlayVideo1);
			}), null);

			// Auto movements window close
			AutoMovementsHelper.HideWindow();

			// Show panels
			if (topPanel != null)
			{
				topPanel.donthide = true;
				topPanel.Show();
			}
			if (sidePanel != null)
			{
				sidePanel.donthide = true;
				sidePanel.Show();
			}

			// Licence block hide
			ShowLicenseMessage(false, "");

			// Hide hw not supported message
			ShowBoardNotSupportedMessage(false);

			// Tracking stop
			Tracking.Stop();

			// Set after the queued UI work is posted, so the flag is cleared before that work has
			// necessarily run.
			newFirmwareAvailable = false;
		}

		public void ShowRCState(byte rc1_state, byte rc2_state)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				try
				{
					// Each state indexes Types.RC_State_Strings. An index out of range is caught,
					// and the field keeps its previous text.
					rc1_state_field.Text = Types.RC_State_Strings[(int)rc1_state].ToString();
				}
				catch
				{

				}

				try
				{
					rc2_state_field.Text = Types.RC_State_Strings[(int)rc2_state].ToString();
				}
				catch
				{

				}

				// A state above 0 shows both the active and the state label for that RC input; 0
				// hides both.
				if (rc1_state > 0)
				{
					if(rc1_active_field.Visibility != Visibility.Visible) rc1_active_field.Visibility = Visibility.Visible;
					if(rc1_state_field.Visibility != Visibility.Visible)  rc1_state_field.Visibility = Visibility.Visible;
				}
				else
				{
					if(rc1_active_field.Visibility != Visibility.Collapsed) rc1_active_field.Visibility = Visibility.Collapsed;
					if(rc1_state_field.Visibility != Visibility.Collapsed)  rc1_state_field.Visibility = Visibility.Collapsed;
				}

				if (rc2_state > 0)
				{
					if (rc2_active_field.Visibility != Visibility.Visible) rc2_active_field.Visibility = Visibility.Visible;
					if (rc2_state_field.Visibility != Visibility.Visible)  rc2_state_field.Visibility = Visibility.Visible;
				}
				else
				{
					if (rc2_active_field.Visibility != Visibility.Collapsed) rc2_active_field.Visibility = Visibility.Collapsed;
					if (rc2_state_field.Visibility != Visibility.Collapsed)  rc2_state_field.Visibility = Visibility.Collapsed;
				}
			}), null);
		}

		public void ShowRCOutState(byte state)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				if (state > 0)
				{
					if (rcout_active_field.Visibility != Visibility.Visible) rcout_active_field.Visibility = Visibility.Visible;
				}
				else
				{
					if (rcout_active_field.Visibility != Visibility.Collapsed) rcout_active_field.Visibility = Visibility.Collapsed;
				}
			}), null);
		}

		public void ShowInterfacesState(string iface_info)
		{
			// Null or empty input leaves the tooltip unchanged.
			if (string.IsNullOrEmpty(iface_info)) return;
			
			// Entries separated by ';' are joined with CRLF, and empty entries are skipped, so
			// "a;b;" becomes "a", CRLF, "b". The string is built on the calling thread; only the
			// tooltip assignment is queued.
			string[] lines = iface_info.Split(new char[] { ';' });
			string info_str = "";
			for (int i = 0; i < lines.Length; i++)
			{
				if (!string.IsNullOrEmpty(lines[i]))
				{
					if (i > 0) info_str += "\r\n";
					info_str += lines[i];
				}
			}
			
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				header_label_ifaces.ToolTip = info_str;
			}), null);
		}

		public void ShowHealthStatus(byte status)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				// Each of the low four bits adds a phrase: status 3 gives "under-voltage,
				// currently throttled". Status 0 shows the OK label. Any other value, including
				// bits 4–7 on their own, shows the bad label with whatever tooltip was built.
				string tooltip = "";

				if ((status & 1) == 1) tooltip += "under-voltage";
				if (((status >> 1) & 1) == 1) tooltip += ", currently throttled";
				if (((status >> 2) & 1) == 1) tooltip += ", arm frequency capped";
				if (((status >> 3) & 1) == 1) tooltip += ", soft temperature reached";

				if (status == 0)
				{
					header_label_healthok.Visibility = Visibility.Visible;
					header_label_badhealth.Visibility = Visibility.Collapsed;

					header_label_badhealth.ToolTip = "";

					// The good and bad power alerts re-arm each other, so each plays once per
					// transition. For example, 0, 0, 1, 1, 0 plays good, then bad, then good.
					alertPowerBad = false;
					if (!alertPowerGood)
					{
						alertPowerGood = true;

						// Play alert
						VoiceAlerts.Play(VoiceAlerts.AlertType.PowerGood);
					}
				}
				else
				{
					header_label_healthok.Visibility = Visibility.Collapsed;
					header_label_badhealth.Visibility = Visibility.Visible;

					header_label_badhealth.ToolTip = tooltip;

					alertPowerGood = false;
					if (!alertPowerBad)
					{
						alertPowerBad = true;

						// Play alert
						VoiceAlerts.Play(VoiceAlerts.AlertType.PowerBad);
					}
				}
			}), null);
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			if(timer != null)
			{
				// Stopping and unsubscribing both timers means no tick reaches the controls after
				// close.
				timer.Stop();
				timer.Tick -= Timer_Tick;
				timer = null;
			}

			if(recTimer != null)
			{
				recTimer.Stop();
				recTimer.Tick -= RecTimer_Tick;
				recTimer = null;
			}

			// The panels and the message panel are ended and dropped, and the current view is
			// detached from cameraControl before the views are closed.
			topPanel?.End();
			topPanel = null;

			sidePanel?.End();
			sidePanel = null;

			quickMessagePanel?.End();
			quickMessagePanel = null;

			cameraControl.Content = null;

			// Every camera view that was ever created is closed and cleared. Views never created
			// are still null and are skipped.
			if(ControlDefault_Camera != null)
			{
				ControlDefault_Camera.Close();
				ControlDefault_Camera = null;
			}

			if (ControlDJI_Osmo != null)
			{
				ControlDJI_Osmo.Close();
				ControlDJI_Osmo = null;
			}

			if (ControlDJI_PocketOsmo != null)
			{
				ControlDJI_PocketOsmo.Close();
				ControlDJI_PocketOsmo = null;
			}

			if (ControlDJI_OsmoAction != null)
			{
				ControlDJI_OsmoAction.Close();
				ControlDJI_OsmoAction = null;
			}

			if (ControlDJI_Phantom4 != null)
			{
				ControlDJI_Phantom4.Close();
				ControlDJI_Phantom4 = null;
			}

			if (ControlStereoPi != null)
			{
				ControlStereoPi.Close();
				ControlStereoPi = null;
			}

			if (ControlInsta360 != null)
			{
				ControlInsta360.Close();
				ControlInsta360 = null;
			}

			if (ControlOBSBOTTail != null)
			{
				ControlOBSBOTTail.Close();
				ControlOBSBOTTail = null;
			}

			if (ControlRTSPcamera != null)
			{
				ControlRTSPcamera.Close();
				ControlRTSPcamera = null;
			}

			if (ControlOculus != null)
			{
				ControlOculus.Close();
				ControlOculus = null;
			}

			if (ControlDJI_Pocket2 != null)
			{
				ControlDJI_Pocket2.Close();
				ControlDJI_Pocket2 = null;
			}

			if (ControlRemoteClient != null)
			{
				ControlRemoteClient.Close();
				ControlRemoteClient = null;
			}

			if (ControlDJIFpvGoggles != null)
			{
				ControlDJIFpvGoggles.Close();
				ControlDJIFpvGoggles = null;
			}

			if (ControlDJIGoggles3 != null)
			{
				ControlDJIGoggles3.Close();
				ControlDJIGoggles3 = null;
			}

			if (ControlGoPro != null)
			{
				ControlGoPro.Close();
				ControlGoPro = null;
			}

			if (ControlNdiReceiver != null)
			{
				ControlNdiReceiver.Close();
				ControlNdiReceiver = null;
			}

			if (ControlDJI_RenroTec != null)
			{
				ControlDJI_RenroTec.Close();
				ControlDJI_RenroTec = null;
			}

			if (ControlWebcam != null)
			{
				ControlWebcam.Close();
				ControlWebcam = null;
			}

			if (ControlDJI_Mini2 != null)
			{
				ControlDJI_Mini2.Close();
				ControlDJI_Mini2 = null;
			}

			if (ControlDJI_Avata != null)
			{
				ControlDJI_Avata.Close();
				ControlDJI_Avata = null;
			}

			if (ControlJetsonCamera != null)
			{
				ControlJetsonCamera.Close();
				ControlJetsonCamera = null;
			}

			if (ControlDJI_Action234 != null)
			{
				ControlDJI_Action234.Close();
				ControlDJI_Action234 = null;
			}

			if (ControlDJI_Pocket3 != null)
			{
				ControlDJI_Pocket3.Close();
				ControlDJI_Pocket3 = null;
			}

			if (ControlDJI_Skyport != null)
			{
				ControlDJI_Skyport.Close();
				ControlDJI_Skyport = null;
			}

			if (ControlDJI_Pilot != null)
			{
				ControlDJI_Pilot.Close();
				ControlDJI_Pilot = null;
			}

			if (ControlDJI_Sdr != null)
			{
				ControlDJI_Sdr.Close();
				ControlDJI_Sdr = null;
			}

			if (ControlDJI_Webcam != null)
			{
				ControlDJI_Webcam.Close();
				ControlDJI_Webcam = null;
			}

			if (ControlYoutubeReceiver != null)
			{
				ControlYoutubeReceiver.Close();
				ControlYoutubeReceiver = null;
			}

			if (ControlDJIRcProReceiver != null)
			{
				ControlDJIRcProReceiver.Close();
				ControlDJIRcProReceiver = null;
			}
		}

		private void DeviceListBox_MouseEnter(object sender, MouseEventArgs e)
		{
			// The lock lasts from entering the list until leaving it; see UpdateDeviceList.
			devicelistlocked = true;
		}

		private void DeviceListBox_MouseLeave(object sender, MouseEventArgs e)
		{
			devicelistlocked = false;
		}

		// Restream info blocks click
		private void Border_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// Restream blocks for this application open app settings at "menu2". Blocks for
			// onboard streams open box settings at "menu5" with a tab name, and the RTMP targets
			// use a comma-separated "tab,subtab" pair. The other names open their own chapters,
			// and unknown names do nothing.
			string controlName = ((FrameworkElement)sender).Name;

			switch(controlName)
			{
				case "restream_app_rtmp":
					ShowSettingsWindow(true, "menu2", null);
					break;

				case "restream_app_ndi":
					ShowSettingsWindow(true, "menu2", null);
					break;

				case "restream_app_ndihx":
					ShowSettingsWindow(true, "menu2", null);
					break;

				case "restream_app_udp":
					ShowSettingsWindow(true, "menu2", null);
					break;

				case "restream_app_rtp":
					ShowSettingsWindow(true, "menu2", null);
					break;

				case "restream_app_mpegts_udp":
					ShowSettingsWindow(true, "menu2", null);
					break;

				case "restream_app_mediamtx":
					ShowSettingsWindow(true, "menu2", null);
					break;

				case "restream_rtmp_custom1":
					ShowBoxSettingsWindow(true, "menu5", "tab_rtmp,subtab_custom1");
					break;

				case "restream_rtmp_custom2":
					ShowBoxSettingsWindow(true, "menu5", "tab_rtmp,subtab_custom2");
					break;

				case "restream_rtmp_youtube":
					ShowBoxSettingsWindow(true, "menu5", "tab_rtmp,subtab_youtube");
					break;

				case "restream_rtmp_insta":
					ShowBoxSettingsWindow(true, "menu5", "tab_rtmp,subtab_insta");
					break;

				case "restream_rtmp_facebook":
					ShowBoxSettingsWindow(true, "menu5", "tab_rtmp,subtab_facebook");
					break;

				case "restream_rtmp_tiktok":
					ShowBoxSettingsWindow(true, "menu5", "tab_rtmp,subtab_tiktok");
					break;

				case "restream_rtmp_telegram":
					ShowBoxSettingsWindow(true, "menu5", "tab_rtmp,subtab_telegram");
					break;

				case "restream_srt":
					ShowBoxSettingsWindow(true, "menu5", "tab_srt");
					break;

				case "restream_mpegts":
					ShowBoxSettingsWindow(true, "menu5", "tab_mpegts");
					break;

				case "restream_hls":
					ShowBoxSettingsWindow(true, "menu5", "tab_hls");
					break;

				case "restream_rtsp":
					ShowBoxSettingsWindow(true, "menu5", "tab_rtsp");
					break;

				case "restream_rtsp_client":
					ShowBoxSettingsWindow(true, "menu5", "tab_rtsp_client");
					break;

				case "restream_udp":
					ShowBoxSettingsWindow(true, "menu5", "tab_raw");
					break;

				case "restream_rtp":
					ShowBoxSettingsWindow(true, "menu5", "tab_rtp");
					break;

				case "restream_ndi":
					ShowBoxSettingsWindow(true, "menu5", "tab_ndi");
					break;

				case "restream_ndihx":
					ShowBoxSettingsWindow(true, "menu5", "tab_ndihx");
					break;

				case "restream_v4l2":
					ShowBoxSettingsWindow(true, "menu5", "tab_v4l2");
					break;

				case "restream_dvbt":
					ShowBoxSettingsWindow(true, "menu5", "tab_dvbt");
					break;

				case "restream_vcam":
					ShowSettingsWindow(true, "menu2", null);
					break;

				case "onboard_recorder":
					ShowBoxSettingsWindow(true, "menu10", "");
					break;

				case "license_border":
					ShowBoxSettingsWindow(true, "menu2", "");
					break;

				case "direct_connection_block":
					ShowSettingsWindow(true, "menu9", null);
					break;

				case "restream_transcoding_enabled":
					ShowBoxSettingsWindow(true, "menu4", "");
					break;
			}
		}

		public void ShowTranscodingIcon(byte state, byte type)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				// Type 0 and type 1 set their own label text, and any other type shows "Unknown".
				// The icon shows only when state is exactly 1.
				switch (type)
				{
					case 0:
						transcoding_type_label.Content = "Display capture";
						break;

					case 1:
						transcoding_type_label.Content = "Transcoding";
						break;

					default:
						transcoding_type_label.Content = "Unknown";
						break;
				}

				restream_transcoding_enabled.Visibility = state == 1 ? Visibility.Visible : Visibility.Collapsed;

			}), null);
		}

		public void MakeScreenShot()
		{
			try
			{
				// Screenshots go into a fixed folder under My Pictures, created if missing.
				string ddir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "CosmoViewer");

				if (!System.IO.Directory.Exists(ddir))
				{
					System.IO.Directory.CreateDirectory(ddir);
				}
				// Both cameras use this single timestamp, so their file names match apart from the
				// cam1 or cam2 part.
				System.DateTime now = System.DateTime.Now;

				try
				{
					if (MediaHelper.camera != null)
					{
						// Each camera's snapshot is in its own try, so a failure on camera 1 still
						// lets camera 2 save. Each saved file is then opened with its default
						// application.
						var path1 = System.IO.Path.Combine(ddir, "cosmoviewer-cam1-screenshot-" + Common.MakeDateString(now, "-", true) + "_" + Common.MakeTimeString(now, "-") + ".png");
						MediaHelper.camera.SaveSnapshot(path1);
						System.Diagnostics.Process.Start(path1);
					}
				}
				catch
				{

				}

				try
				{
					if (MediaHelper.camera2 != null)
					{
						var path2 = System.IO.Path.Combine(ddir, "cosmoviewer-cam2-screenshot-" + Common.MakeDateString(now, "-", true) + "_" + Common.MakeTimeString(now, "-") + ".png");
						MediaHelper.camera2.SaveSnapshot(path2);
						System.Diagnostics.Process.Start(path2);
					}
				}
				catch
				{

				}

			}
			catch (Exception)
			{
			}
		}
		public void ShowBoxRestreams(byte state, byte state2, byte state3)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				// The raw bytes are first passed to the restreaming window when one is open; the
				// rest maps single bits to blocks.
				if (player.restreamingWindow != null)
				{
					player.restreamingWindow.ShowBoxRestreams(state, state2, state3);
				}

				// State bit 0 is the onboard recorder; it shows the recorder block and also swaps
				// the onboard start and stop icons. Example: state 0x09 shows the recorder (bit 0)
				// and restream_srt (bit 3) and hides the other blocks driven by state.
				if (((state >> 0) & 0x01) == 1)
				{
					if (onboard_recorder.Visibility != Visibility.Visible) onboard_recorder.Visibility = Visibility.Visible;
					if (onboardRecStartIcon.Visibility != Visibility.Collapsed) onboardRecStartIcon.Visibility = Visibility.Collapsed;
					if (onboardRecStopIcon.Visibility != Visibility.Visible) onboardRecStopIcon.Visibility = Visibility.Visible;
				}
				else
				{
					if (onboard_recorder.Visibility != Visibility.Collapsed) onboard_recorder.Visibility = Visibility.Collapsed;
					if (onboardRecStartIcon.Visibility != Visibility.Visible) onboardRecStartIcon.Visibility = Visibility.Visible;
					if (onboardRecStopIcon.Visibility != Visibility.Collapsed) onboardRecStopIcon.Visibility = Visibility.Collapsed;
				}

				// The checks do not follow bit order: state bit 1 drives restream_udp, bit 5
				// restream_rtp, then bits 2, 3, 4, 6 and 7.
				if (((state >> 1) & 0x01) == 1)
				{
					if (restream_udp.Visibility != Visibility.Visible) restream_udp.Visibility = Visibility.Visible;
				}
				else
				{
					if (restream_udp.Visibility != Visibility.Collapsed) restream_udp.Visibility = Visibility.Collapsed;
				}

				if (((state >> 5) & 0x01) == 1)
				{
					if (restream_rtp.Visibility != Visibility.Visible) restream_rtp.Visibility = Visibility.Visible;
				}
				else
				{
					if (restream_rtp.Visibility != Visibility.Collapsed) restream_rtp.Visibility = Visibility.Collapsed;
				}

				if (((state >> 2) & 0x01) == 1)
				{
					if (restream_rtmp_custom1.Visibility != Visibility.Visible) restream_rtmp_custom1.Visibility = Visibility.Visible;
				}
				else
				{
					if (restream_rtmp_custom1.Visibility != Visibility.Collapsed) restream_rtmp_custom1.Visibility = Visibility.Collapsed;
				}

				if (((state >> 3) & 0x01) == 1)
				{
					if (restream_srt.Visibility != Visibility.Visible) restream_srt.Visibility = Visibility.Visible;
				}
				else
				{
					if (restream_srt.Visibility != Visibility.Collapsed) restream_srt.Visibility = Visibility.Collapsed;
				}

				if (((state >> 4) & 0x01) == 1)
				{
					if (restream_rtsp.Visibility != Visibility.Visible) restream_rtsp.Visibility = Visibility.Visible;
				}
				else
				{
					if (restream_rtsp.Visibility != Visibility.Collapsed) restream_rtsp.Visibility = Visibility.Collapsed;
				}

				if (((state >> 6) & 0x01) == 1)
				{
					if (restream_ndi.Visibility != Visibility.Visible) restream_ndi.Visibility = Visibility.Visible;
				}
				else
				{
					if (restream_ndi.Visibility != Visibility.Collapsed) restream_ndi.Visibility = Visibility.Collapsed;
				}

				if (((state >> 7) & 0x01) == 1)
				{
					if (restream_v4l2.Visibility != Visibility.Visible) restream_v4l2.Visibility = Visibility.Visible;
				}
				else
				{
					if (restream_v4l2.Visibility != Visibility.Collapsed) restream_v4l2.Visibility = Visibility.Collapsed;
				}

				// Every bit of state2, from 0 to 7, drives one restream block.
				if (((state2 >> 0) & 0x01) == 1)
				{
					if (restream_dvbt.Visibility != Visibility.Visible) restream_dvbt.Visibility = Visibility.Visible;
				}
				else
				{
					if (restream_dvbt.Visibility != Visibility.Collapsed) restream_dvbt.Visibility = Visibility.Collapsed;
				}

				if (((state2 >> 1) & 0x01) == 1)
				{
					if (restream_ndihx.Visibility != Visibility.Visible) restream_ndihx.Visibility = Visibility.Visible;
				}
				else
				{
					if (restream_ndihx.Visibility != Visibility.Collapsed) restream_ndihx.Visibility = Visibility.Collapsed;
				}

				if (((state2 >> 2) & 0x01) == 1)
				{
					if (restream_mpegts.Visibility != Visibility.Visible) restream_mpegts.Visibility = Visibility.Visible;
				}
				else
				{
					if (restream_mpegts.Visibility != Visibility.Collapsed) restream_mpegts.Visibility = Visibility.Collapsed;
				}

				if (((state2 >> 3) & 0x01) == 1)
				{
					if (restream_rtmp_custom2.Visibility != Visibility.Visible) restream_rtmp_custom2.Visibility = Visibility.Visible;
				}
				else
				{
					if (restream_rtmp_custom2.Visibility != Visibility.Collapsed) restream_rtmp_custom2.Visibility = Visibility.Collapsed;
				}

				if (((state2 >> 4) & 0x01) == 1)
				{
					if (restream_rtmp_youtube.Visibility != Visibility.Visible) restream_rtmp_youtube.Visibility = Visibility.Visible;
				}
				else
				{
					if (restream_rtmp_youtube.Visibility != Visibility.Collapsed) restream_rtmp_youtube.Visibility = Visibility.Collapsed;
				}

				if (((state2 >> 5) & 0x01) == 1)
				{
					if (restream_rtmp_insta.Visibility != Visibility.Visible) restream_rtmp_insta.Visibility = Visibility.Visible;
				}
				else
				{
					if (restream_rtmp_insta.Visibility != Visibility.Collapsed) restream_rtmp_insta.Visibility = Visibility.Collapsed;
				}

				if (((state2 >> 6) & 0x01) == 1)
				{
					if (restream_rtmp_facebook.Visibility != Visibility.Visible) restream_rtmp_facebook.Visibility = Visibility.Visible;
				}
				else
				{
					if (restream_rtmp_facebook.Visibility != Visibility.Collapsed) restream_rtmp_facebook.Visibility = Visibility.Collapsed;
				}

				if (((state2 >> 7) & 0x01) == 1)
				{
					if (restream_rtmp_tiktok.Visibility != Visibility.Visible) restream_rtmp_tiktok.Visibility = Visibility.Visible;
				}
				else
				{
					if (restream_rtmp_tiktok.Visibility != Visibility.Collapsed) restream_rtmp_tiktok.Visibility = Visibility.Collapsed;
				}

				// Only bits 0–3 of state3 are read. Bit 3 is checked first, then bits 0, 1 and 2,
				// and bit 2 drives video_pause_enabled rather than a restream block.
				if (((state3 >> 3) & 0x01) == 1)
				{
					if (restream_rtmp_telegram.Visibility != Visibility.Visible) restream_rtmp_telegram.Visibility = Visibility.Visible;
				}
				else
				{
					if (restream_rtmp_telegram.Visibility != Visibility.Collapsed) restream_rtmp_telegram.Visibility = Visibility.Collapsed;
				}

				if (((state3 >> 0) & 0x01) == 1)
				{
					if (restream_hls.Visibility != Visibility.Visible) restream_hls.Visibility = Visibility.Visible;
				}
				else
				{
					if (restream_hls.Visibility != Visibility.Collapsed) restream_hls.Visibility = Visibility.Collapsed;
				}

				if (((state3 >> 1) & 0x01) == 1)
				{
					if (restream_rtsp_client.Visibility != Visibility.Visible) restream_rtsp_client.Visibility = Visibility.Visible;
				}
				else
				{
					if (restream_rtsp_client.Visibility != Visibility.Collapsed) restream_rtsp_client.Visibility = Visibility.Collapsed;
				}

				if (((state3 >> 2) & 0x01) == 1)
				{
					if (video_pause_enabled.Visibility != Visibility.Visible) video_pause_enabled.Visibility = Visibility.Visible;
				}
				else
				{
					if (video_pause_enabled.Visibility != Visibility.Collapsed) video_pause_enabled.Visibility = Visibility.Collapsed;
				}
			}), null);
		}

		public void ShowOnboardRtmpCustom1Time(uint value)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				// A positive value is formatted with Common.makeTime and 0 clears the label. The
				// same value is mirrored to the restreaming window under "rtmp_custom1". The time
				// methods that follow repeat this pattern with their own label and key.
				if (value > 0)
				{
					restream_rtmp_custom1_time.Text = Common.makeTime(value);
				}
				else
				{
					restream_rtmp_custom1_time.Text = "";
				}

				// Mirror data to restreaming window
				if (player.restreamingWindow != null)
				{
					// The mirror is skipped while no restreaming window is open; the overlay label
					// is updated either way.
					player.restreamingWindow.ShowStreamTiming("rtmp_custom1", value);
				}

			}), null);
		}

		public void ShowOnboardRtmpCustom2Time(uint value)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				if (value > 0)
				{
					restream_rtmp_custom2_time.Text = Common.makeTime(value);
				}
				else
				{
					restream_rtmp_custom2_time.Text = "";
				}

				// Mirror data to restreaming window
				if (player.restreamingWindow != null)
				{
					// Mirrored under the key "rtmp_custom2".
					player.restreamingWindow.ShowStreamTiming("rtmp_custom2", value);
				}

			}), null);
		}

		public void ShowOnboardRtmpYoutubeTime(uint value)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				if (value > 0)
				{
					restream_rtmp_youtube_time.Text = Common.makeTime(value);
				}
				else
				{
					restream_rtmp_youtube_time.Text = "";
				}

				// Mirror data to restreaming window
				if (player.restreamingWindow != null)
				{
					// Mirrored under the key "rtmp_youtube".
					player.restreamingWindow.ShowStreamTiming("rtmp_youtube", value);
				}

			}), null);
		}

		public void ShowOnboardRtmpInstagramTime(uint value)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				if (value > 0)
				{
					restream_rtmp_instagram_time.Text = Common.makeTime(value);
				}
				else
				{
					restream_rtmp_instagram_time.Text = "";
				}

				// Mirror data to restreaming window
				if (player.restreamingWindow != null)
				{
					// Mirrored under "rtmp_insta", although the overlay label is named
					// restream_rtmp_instagram_time.
					player.restreamingWindow.ShowStreamTiming("rtmp_insta", value);
				}

			}), null);
		}

		public void ShowOnboardRtmpFacebookTime(uint value)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				if (value > 0)
				{
					restream_rtmp_facebook_time.Text = Common.makeTime(value);
				}
				else
				{
					restream_rtmp_facebook_time.Text = "";
				}

				// Mirror data to restreaming window
				if (player.restreamingWindow != null)
				{
					// Mirrored under the key "rtmp_facebook".
					player.restreamingWindow.ShowStreamTiming("rtmp_facebook", value);
				}

			}), null);
		}

		public void ShowOnboardRtmpTikTokTime(uint value)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				if (value > 0)
				{
					restream_rtmp_tiktok_time.Text = Common.makeTime(value);
				}
				else
				{
					restream_rtmp_tiktok_time.Text = "";
				}

				// Mirror data to restreaming window
				if (player.restreamingWindow != null)
				{
					// Mirrored under the key "rtmp_tiktok".
					player.restreamingWindow.ShowStreamTiming("rtmp_tiktok", value);
				}

			}), null);
		}

		public void ShowOnboardRtmpTelegramTime(uint value)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				if (value > 0)
				{
					restream_rtmp_telegram_time.Text = Common.makeTime(value);
				}
				else
				{
					restream_rtmp_telegram_time.Text = "";
				}

				// Mirror data to restreaming window
				if (player.restreamingWindow != null)
				{
					// Mirrored under the key "rtmp_telegram".
					player.restreamingWindow.ShowStreamTiming("rtmp_telegram", value);
				}

			}), null);
		}

		public void ShowOnboardSRTTime(uint value)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				if (value > 0)
				{
					restream_srt_time.Text = Common.makeTime(value);
				}
				else
				{
					restream_srt_time.Text = "";
				}

				// Mirror data to restreaming window
				if (player.restreamingWindow != null)
				{
					// Mirrored under the key "srt".
					player.restreamingWindow.ShowStreamTiming("srt", value);
				}

			}), null);
		}

		public void ShowOnboardHLSTime(uint value)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				if (value > 0)
				{
					restream_hls_time.Text = Common.makeTime(value);
				}
				else
				{
					restream_hls_time.Text = "";
				}

				// Mirror data to restreaming window
				if (player.restreamingWindow != null)
				{
					// Mirrored under the key "hls".
					player.restreamingWindow.ShowStreamTiming("hls", value);
				}

			}), null);
		}

		public void ShowOnboardRTSPTime(uint value)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				if (value > 0)
				{
					restream_rtsp_time.Text = Common.makeTime(value);
				}
				else
				{
					restream_rtsp_time.Text = "";
				}

				// Mirror data to restreaming window
				if (player.restreamingWindow != null)
				{
					// Mirrored under the key "rtsp".
					player.restreamingWindow.ShowStreamTiming("rtsp", value);
				}

			}), null);
		}

		public void ShowOnboardRecordingTime(uint value, byte storage, uint freespace)
		{
			// Duration, storage id and free space are stored on the calling thread at once. Active
			// and DurationString change only when the queued UI update runs.
			onboardRecordingState.Duration = value;
			onboardRecordingState.StorageId = storage;
			onboardRecordingState.FreeSpace = freespace;

			// Storage ids 1 to 3 map to names; any other id gives an empty name.
			switch (storage)
			{
				case 1: 
					onboardRecordingState.StorageName = "MicroSD";
					break;
				case 2: 
					onboardRecordingState.StorageName = "USB flash";
					break;
				case 3: 
					onboardRecordingState.StorageName = "DJI FPV Goggles MicroSD";
					break;
				default: 
					onboardRecordingState.StorageName = ""; 
					break;
			}

			// Show duration
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				if (value > 0)
				{
					onboardRecordingState.Active = true;
					onboardRecordingState.DurationString = Common.makeTime(value);

					onboard_recorder_time.Text = onboardRecordingState.DurationString;
					storage_place.Content = onboardRecordingState.StorageName;
					// Free space is divided by 1000 and shown with two decimals as GB, so 15500
					// shows "15.50 GB".
					storage_freespace.Content = ((freespace / 1000d).ToString("F2", Status.nfi)) + " GB";
				}
				else
				{
					// A zero duration shows the waiting text, clears the storage labels and marks
					// recording inactive.
					onboard_recorder_time.Text = "Waiting video...";
					storage_place.Content = "";
					storage_freespace.Content = "";

					onboardRecordingState.Active = false;
					onboardRecordingState.DurationString = "";
				}
			}), null);
		}

		public void ShowLocaVcamStatus(string value)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				restream_vcam_title.Content = value;

				// The title is assigned even when empty; an empty or null value hides the block.
				if (!string.IsNullOrEmpty(value))
				{
					restream_vcam.Visibility = Visibility.Visible;
				}
				else
				{
					restream_vcam.Visibility = Visibility.Collapsed;
				}
			}), null);
		}

		public void ShowLocaNDIStatus(bool state)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				if(state)
				{
					restream_app_ndi.Visibility = Visibility.Visible;
				}
				else
				{
					restream_app_ndi.Visibility = Visibility.Collapsed;
				}
			}), null);
		}

		public void ShowLocaNDIHXStatus(bool state)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				if (state)
				{
					restream_app_ndihx.Visibility = Visibility.Visible;
				}
				else
				{
					restream_app_ndihx.Visibility = Visibility.Collapsed;
				}
			}), null);
		}

		public void ShowApClientsCount(int count)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				if (count != 0)
				{
					// Any nonzero count is shown, negative values included; 0 clears and hides the
					// label.
					header_label_ap_clients_count.Text = count.ToString() + " clients";
					header_label_ap_clients_count.Visibility = Visibility.Visible;
				}
				else
				{
					header_label_ap_clients_count.Text = "";
					header_label_ap_clients_count.Visibility = Visibility.Collapsed;
				}
			}), null);
		}

		public void ShowLicenseMessage(bool state, string message)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				if(state)
				{
					// The message text changes only when showing; hiding keeps the old text.
					if (license_block.Visibility != Visibility.Visible) license_block.Visibility = Visibility.Visible;
					license_app_name.Content = message;
				}
				else
				{
					if(license_block.Visibility != Visibility.Collapsed) license_block.Visibility = Visibility.Collapsed;
				}
			}), null);
		}

		public void ShowBoardNotSupportedMessage(bool state)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				if (state)
				{
					// Shows or hides the board-not-supported block; DeviceDisconnected always
					// hides it.
					if (boardnotsupported_block.Visibility != Visibility.Visible)
						boardnotsupported_block.Visibility = Visibility.Visible;
				}
				else
				{
					if (boardnotsupported_block.Visibility != Visibility.Collapsed)
						boardnotsupported_block.Visibility = Visibility.Collapsed;
				}
			}), null);
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			string controlName = ((Button)sender).Name;

			switch(controlName)
			{
				case "onboard_recorder_stop_button":
					// Sends the same rec "0" command as the onboard stop icon.
					NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"rec\",\"value\":\"0\",\"value2\":\"\",\"value3\":\"\"}");
					break;

				case "update_button_restart_app":
					player.AppRestart();
					break;

				case "update_button_close":
					update_block.Visibility = Visibility.Collapsed;
					// The block is hidden now, and updateClosed keeps Timer_Tick from showing it
					// again for the rest of the session.
					updateClosed = true;
					break;

				case "log_close":
					LogWindowToggle();
					break;
			}
		}

		private void CheckBox_Click(object sender, RoutedEventArgs e)
		{
			string controlName = ((System.Windows.Controls.CheckBox)sender).Name;
		}

		private void TextBlock_MouseUp(object sender, MouseButtonEventArgs e)
		{
			string controlName = ((System.Windows.Controls.TextBlock)sender).Name;

			switch (controlName)
			{
				case "connproto_field":
					// Clicking the protocol label opens app settings at "menu1" on "tab_options".
					ShowSettingsWindow(true, "menu1", "tab_options");
					break;
			}
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			// Both key events go through one handler; Window_Key tells press from release with
			// e.IsDown and e.IsUp.
			Window_Key(sender, e);
		}

		private void Window_KeyUp(object sender, KeyEventArgs e)
		{
			Window_Key(sender, e);
		}

		private void FirmwareUpdateBlock_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Any mouse press on the firmware block opens box settings at "menu7".
			ShowBoxSettingsWindow(true, "menu7", "");
		}

		public void ShowMyTrackingStatus(TrackingState state)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				// The tracking state is normalized: x and y give the box centre and w and h its
				// size, as fractions of the overlay. On a 1000x500 overlay, x 0.5, y 0.4, w 0.2
				// and h 0.2 give a top-left of (400, 150) and a size of 200x100.
				double tposx = (state.x - (state.w / 2d)) * Width;
				double tposy = (state.y - (state.h / 2d)) * Height;
				double tw = state.w * Width;
				double th = state.h * Height;

				// Negative corners are clamped to 0, but the width and height are not reduced to
				// match.
				if (tposx < 0) tposx = 0;
				if (tposy < 0) tposy = 0;

				// Set area frame
				tracking_area.Margin = new Thickness(tposx, tposy, 0, 0);
				tracking_area.Width = tw;
				tracking_area.Height = th;
				tracking_area.Visibility = Visibility.Visible;
				
				// Stop button
				trackingCancelIcon.Visibility = Visibility.Visible;
				// The cancel icon sits one pixel past the bottom-right corner. The label sits one
				// pixel right of the box and 10 above its top edge.
				trackingCancelIcon.Margin = new Thickness(tracking_area.Margin.Left + tw + 1, tracking_area.Margin.Top + th + 1, 0, 0);
				
				// Set label
				trackingLabel.Visibility = Visibility.Visible;
				trackingLabel.Margin = new Thickness(tracking_area.Margin.Left + tw + 1, tracking_area.Margin.Top - 10, 0, 0);

				// A found value above 0 shows the found frame; otherwise the lost frame is shown.
				if (state.found > 0)
				{
					// Found
					tracking_area_found.Visibility = Visibility.Visible;
					tracking_area_lost.Visibility = Visibility.Collapsed;
				}
				else
				{
					// Searching
					tracking_area_found.Visibility = Visibility.Collapsed;
					tracking_area_lost.Visibility = Visibility.Visible;
				}

			}), null);
		}

		public void HideMyTrackingStatus()
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				// Clear area frame
				tracking_area.Visibility = Visibility.Collapsed;
				// Margins and sizes are reset as well as hidden, so a later ShowMyTrackingStatus
				// starts from zero.
				tracking_area.Margin = new Thickness(0, 0, 0, 0);
				tracking_area.Width = 0;
				tracking_area.Height = 0;

				// Stop button
				trackingCancelIcon.Visibility = Visibility.Collapsed;
				trackingCancelIcon.Margin = new Thickness(0, 0, 0, 0);

				// Main label
				trackingLabel.Visibility = Visibility.Collapsed;
				trackingLabel.Margin = new Thickness(0, 0, 0, 0);

			}), null);
		}

		private void ShowTrackingAreaSelectorBox(double x1, double y1, double x2, double y2)
		{
			double px, py;
			double px2, py2;

			// Both axes are ordered, so a drag in any direction gives a box with non-negative
			// size. Starting at (300, 200) and moving to (100, 50) gives a margin of (100, 50),
			// 200 wide and 150 high.
			if (x1 < x2)
			{
				px = x1;
				px2 = x2;
			}
			else
			{
				px = x2;
				px2 = x1;
			}

			if (y1 < y2)
			{
				py = y1;
				py2 = y2;
			}
			else
			{
				py = y2;
				py2 = y1;
			}

			tracking_area_select.Margin = new Thickness(px, py, 0, 0);

			var left = tracking_area_select.Margin.Left;
			var top = tracking_area_select.Margin.Top;

			// If a size assignment throws, the box keeps its previous size.
			try
			{
				tracking_area_select.Width = px2 - left;
				tracking_area_select.Height = py2 - top;
			}
			catch
			{
				// do not resize
			}
		}

		private void TrackingSelectorArea_MouseMove(object sender, MouseEventArgs e)
		{
			// Moves before a mouse-down on the selector are ignored.
			if (trackingSelectionStartX == -1 && trackingSelectionStartY == -1) return;

			ShowTrackingAreaSelectorBox(trackingSelectionStartX, trackingSelectionStartY, e.GetPosition(this).X, e.GetPosition(this).Y);
		}

		private void TrackingSelectorArea_MouseUp(object sender, MouseButtonEventArgs e)
		{
			TrackingSelectionEnd();
		}

		private void TrackingSelectorArea_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// Records the drag start and collapses the visible box to zero until the first move.
			trackingSelectionStartX = e.GetPosition(this).X;
			trackingSelectionStartY = e.GetPosition(this).Y;

			tracking_area_select.Margin = new Thickness(0, 0, 0, 0);
			tracking_area_select.Width = 0;
			tracking_area_select.Height = 0;
		}

		private void TrackingSelectionStart()
		{
			// Shows the full-window selector with no drag in progress; the next press on it starts
			// the box.
			trackingSelectionStartX = -1;
			trackingSelectionStartY = -1;

			tracking_area_select.Margin = new Thickness(0, 0, 0, 0);
			tracking_area_select.Width = 0;
			tracking_area_select.Height = 0;

			trackingSelectorArea.Visibility = Visibility.Visible;
		}

		private void Button_Click_1(object sender, RoutedEventArgs e)
		{
			// Hides the changelog and saves showChangelog as false with SaveShortConfig, so
			// Window_Loaded does not show it on the next start.
			changelogBlock.Visibility = Visibility.Collapsed;

			Status.showChangelog = false;

			Status.SaveShortConfig();
		}

		private void TrackingSelectionEnd()
		{
			// A box under 5 pixels in both width and height counts as a click and stops tracking.
			// A thin box with one side of 5 or more still starts tracking.
			if (tracking_area_select.Width < 5 && tracking_area_select.Height < 5)
			{
				// Just click - stop tracking
				Tracking.Stop();
			}
			else
			{
				// Normal selection end
				double pos_x = (tracking_area_select.Margin.Left + (tracking_area_select.Width / 2d)) / Width;
				// The centre and size are divided by the overlay size. On 1000x500 with margin
				// (100, 50) and a 200x150 box this calls Tracking.Start(0.2, 0.25, 0.2, 0.3).
				double pox_y = (tracking_area_select.Margin.Top + (tracking_area_select.Height / 2d)) / Height;
				
				Tracking.Start(pos_x, pox_y, tracking_area_select.Width / Width, tracking_area_select.Height / Height);
			}

			// Either way the drag state is reset and the selector is hidden, which ends selection
			// mode.
			trackingSelectionStartX = -1;
			trackingSelectionStartY = -1;

			tracking_area_select.Margin = new Thickness(0, 0, 0, 0);
			tracking_area_select.Width = 0;
			tracking_area_select.Height = 0;

			trackingSelectorArea.Visibility = Visibility.Collapsed;
		}

		private void ResizeEnd(object sender, MouseButtonEventArgs e)
		{
			// Marks left-button presses handled so they do not reach other handlers.
			if (e.LeftButton != MouseButtonState.Pressed) return;

			e.Handled = true;
		}

		private void ResizeBegin(object sender, MouseButtonEventArgs e)
		{
			if (e.LeftButton != MouseButtonState.Pressed) return;

			// The press is marked handled only after passing the sender on, so it goes no further.
			if (player.ob != null) player.ob.resizeWindow(sender);

			e.Handled = true;
		}

		private void video_decoder_disabled_block_MouseDown(object sender, MouseButtonEventArgs e)
		{
			ShowSettingsWindow(true, "menu7", null);
		}

		private void ResetCursor(object sender, MouseEventArgs e)
		{
			// Restores the arrow cursor and stops the event there.
			Cursor = Cursors.Arrow; e.Handled = true;
		}

		public void LogWindowShow(bool state)
		{
			if (state)
			{
				// Sets the log's visibility directly, unlike LogWindowToggle.
				log_block.Visibility = Visibility.Visible;
			}
			else
			{
				log_block.Visibility = Visibility.Collapsed;
			}
		}

		public void LogWindowToggle()
		{
			// F1, Escape and the log_close button all toggle the log through this method.
			if (log_block.Visibility == Visibility.Collapsed)
			{
				log_block.Visibility = Visibility.Visible;
			}
			else
			{
				log_block.Visibility = Visibility.Collapsed;
			}
		}

		public void LogWindowAdd(string text)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				try
				{
					// Startup messages gathered in Log.init_messages are put in front of the log
					// once, by the first call that finds them non-empty, and then cleared.
					if (!string.IsNullOrEmpty(Log.init_messages))
					{
						log_text.Text = Log.init_messages.TrimStart() + log_text.Text;
						Log.init_messages = "";
					}

					// Once the log passes 100,000 characters, it is replaced by a single marker
					// line before the new text goes in. The size therefore drops back near zero
					// instead of shrinking gradually.
					if (log_text.Text.Length > 100000)
					{
						log_text.Text = "Log trimmed\r\n";
					}
						
					// The newest text goes on top, so the log reads from newest to oldest.
					log_text.Text = text + log_text.Text;
				}
				catch
				{
				}
			}), null);
		}
	}
}
