/*
 * Drives a gimbal camera from a WPF overlay: it turns device telemetry into on-screen state and
 * turns user input into commands sent through NetworkHelper. Text telemetry arrives in Parse as
 * comma-separated key=value pairs. Binary telemetry arrives in ParseBinary, where byte 1 selects
 * one of three packet layouts. Both record a receive time in Status and push updates onto the UI
 * thread with Dispatcher.Invoke. Mouse, keyboard and joystick input share one set of speed and
 * mode fields, and the action buttons switch the mouse path into focus, exposure or tracking-area
 * picking through mouseMoveType. Three timers blink the record dot and expire stale data, blink
 * the focus marker, and poll the joystick; Close stops them and detaches the static joystick
 * trigger handler, and UserControl_Unloaded calls it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TalroLix.CameraControl;

/// <summary>
/// Логика взаимодействия для DJI_PocketOsmo.xaml
/// </summary>
public partial class DJI_PocketOsmo : UserControl, CameraControlInterface
{
    /// <summary>
    /// Number format whose decimal separator the constructor sets to ".", so the focus points and
    /// tracking rectangles written into commands keep a dot whatever the system culture is.
    /// </summary>
    private System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();
    /// <summary>
    /// Fires every 500 ms on a thread-pool thread and drives Rectimer_Elapsed; Close stops it,
    /// disposes it and sets it to null.
    /// </summary>
    private System.Timers.Timer? rectimer;
    /// <summary>
    /// Runs on the UI thread with a 100 ms interval; each tick toggles the focus marker, so the
    /// marker blinks while the timer runs. Only ShowFocusing and the MF branch of ParseBinary start
    /// or stop it.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? focusTimer;
    /// <summary>
    /// Joystick poll timer; JoystickTimer_Elapsed switches its interval between 1000 ms while no
    /// joystick is found and 50 ms once one is.
    /// </summary>
    private System.Timers.Timer? joystickTimer;
    public PlayerWindow player;
    /// <summary>
    /// Set while code fills controls from telemetry or adds list items, so the SelectionChanged and
    /// ValueChanged handlers return early instead of sending those values back as commands. It
    /// starts true and stays true until Loaded has filled the shutter list.
    /// </summary>
    private bool UI_locked = true;
    private DJI_PocketOsmo_SettingsWindow? settingsWindow;
    private Histogram histogram;
    private double histogramTimestamp;
    /// <summary>
    /// Drag origin for relative gimbal moves, in overlay pixels. A value of 0 in either coordinate
    /// means no drag has started, so a press exactly at X or Y zero is treated the same as no
    /// press.
    /// </summary>
    private double startX = 0;
    private double startY = 0;
    /// <summary>
    /// Last pan and tilt speeds sent by a mouse drag; onMouseMoveUniversal compares against them
    /// and sends only when the new value differs.
    /// </summary>
    private short prev_value1 = 0;
    private short prev_value2 = 0;
    private short prev_value3 = 0;
    /// <summary>
    /// Last pan, tilt and roll speeds sent from the joystick; ParseJoystick sends a command only
    /// when at least one of the three has changed.
    /// </summary>
    private short joystick_prev_value1 = 0;
    private short joystick_prev_value2 = 0;
    private short joystick_prev_value3 = 0;
    /// <summary>
    /// Set by ParseBinary from the two status bits of the record-state byte, and true only in the
    /// state labelled REC. It is read by the record icons, the REC_SHOT key and trigger, the
    /// blinking dot and the upside-down flip logic.
    /// </summary>
    public bool recordActive = false;
    public bool recordStatusShow = false;
    public bool photoStatusShow = false;
    /// <summary>
    /// Shutter choices added to actionComboShutter on Loaded, from longest to shortest. The entries
    /// that end in a quote mark keep it in their text, and ActionComboSelectionChanged escapes it
    /// before the text goes into a JSON command.
    /// </summary>
    public string[] ShutterOptions = [
                "8\"",
        "7\"",
        "6\"",
        "5\"",
        "4\"",
        "3.2\"",
        "3\"",
        "2.5\"",
        "2\"",
        "1.6\"",
        "1.3\"",
        "1\"",
        "1/1.25",
        "1/1.67",
        "1/2",
        "1/2.5",
        "1/3",
        "1/4",
        "1/5",
        "1/6.25",
        "1/8",
        "1/10",
        "1/12.5",
        "1/15",
        "1/20",
        "1/25",
        "1/30",
        "1/40",
        "1/50",
        "1/60",
        "1/80",
        "1/100",
        "1/120",
        "1/160",
        "1/200",
        "1/240",
        "1/320",
        "1/400",
        "1/500",
        "1/640",
        "1/800",
        "1/1000",
        "1/1250",
        "1/1600",
        "1/2000",
        "1/2500",
        "1/3200",
        "1/4000",
        "1/5000",
        "1/6400",
        "1/8000"
    ];
    /// <summary>
    /// Focus mode label from the last BINARY_TELEMETRY1 packet: MF, AFS, AFC, or empty for any
    /// other code. The FOCUS_MODE joystick trigger toggles AFS and AFC based on it.
    /// </summary>
    private String focus_type_str = "";
    /// <summary>
    /// Last camera_mode value from text telemetry. The REC_SHOT and PHOTO_VIDEO actions do nothing
    /// while it is neither video nor photo.
    /// </summary>
    private String camera_mode = "";
    /// <summary>
    /// Network timestamp of the last tracking packet, or 0 when no tracking box is shown;
    /// Rectimer_Elapsed hides the box once this value is too old.
    /// </summary>
    private double tracking_timestamp = 0;
    public bool battery_charging = false;
    /// <summary>
    /// Last focusing byte passed to ShowFocusing, which returns early when the same byte arrives
    /// again.
    /// </summary>
    private byte focusing_prev_state = 0;
    /// <summary>
    /// Bit 0 of byte 2 of a BINARY_TELEMETRY1 packet; the POSITION_LOCK trigger sends unlock when
    /// it is 1 and lock when it is 0.
    /// </summary>
    private byte orientation_lock = 0;
    /// <summary>
    /// Bit 1 of the same byte; only the auto-flip logic in ParseBinary reads it.
    /// </summary>
    private byte upside_down = 0;

    /// <summary>
    /// Selects what the mouse handlers do with a position. RELATIVE drags the gimbal by speed,
    /// while SET_EXPOSURE, SET_FOCUS and SET_TRACKING_AREA are one-shot picks entered from
    /// ActionButton_Click. NONE and ABSOLUTE fall into the default branches. POINTTOCENTER shares
    /// the press handling of RELATIVE and the default move and release handling.
    /// </summary>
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
    /// Packet kinds compared against byte 1 of a binary packet; in declaration order their values
    /// are 0, 1 and 2.
    /// </summary>
    public enum TelemetryTypes
    {
        BINARY_TELEMETRY1,
        BINARY_TELEMETRY2,
        BINARY_TELEMETRY3,
    }

    /// <summary>
    /// Current mouse mode, and the mode that a finished tracking-area pick returns to.
    /// </summary>
    MoveType mouseMoveType = MoveType.RELATIVE;
    MoveType prevMouseMoveType = MoveType.RELATIVE;


    /// <summary>
    /// Wires the control to its player window. Both System.Timers timers start here, while
    /// focusTimer only gets its interval and stays stopped until ShowFocusing starts it. The
    /// trigger handler is added to a static Joystick event and stays attached until Close removes
    /// it.
    /// </summary>
    public DJI_PocketOsmo(PlayerWindow player)
    {
        this.player = player;
        InitializeComponent();
        // The histogram takes the grid's Width and Height properties, not its rendered size, right
        // after InitializeComponent has built the grid.
        histogram = new Histogram(histogram_grid.Width, histogram_grid.Height);
        histogram_grid.Children.Add(histogram);
        rectimer = new System.Timers.Timer(500);
        rectimer.Elapsed += Rectimer_Elapsed;
        rectimer.Start();
        focusTimer = new System.Windows.Threading.DispatcherTimer();
        focusTimer.Tick += FocusTimer_Tick;
        focusTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
        joystickTimer = new System.Timers.Timer(1000);
        joystickTimer.Elapsed += JoystickTimer_Elapsed;
        joystickTimer.Start();
        // Joystick is a class here, so this event is static and holds a reference to this control
        // until Close unsubscribes.
        Joystick.onTriggerChanged += new Joystick.MethodOnTriggerChanged(Joystick_onTriggerChanged);
        nfi.NumberDecimalSeparator = ".";
        // Side panel for ControlBlockRight; onMouseMoveUniversal shows and hides it according to
        // how close the cursor is to the overlay's right edge.
        sidePanel = new PanelControl(PanelControl.Type.Vertical, 140, 20, ControlBlockRight);
        sidePanel.donthide = false;
    }

    // Camera
    //
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Locked while items are added, so any selection change this causes cannot send a shutter
        // command.
        UI_locked = true;

        foreach (var item in ShutterOptions)
        {
            actionComboShutter.Items.Add(item);
        }

        UI_locked = false;

        // SizeAll matches the default RELATIVE drag mode; the picking modes switch to Cross and
        // put SizeAll back when they finish.
        player.Cursor=Cursors.SizeAll;
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        // Unloading stops the timers and detaches the joystick handler through Close.
        Close();
    }

    /// <summary>
    /// Runs on the UI thread at each focusTimer tick and flips the focus marker between visible and
    /// collapsed, so the marker blinks every 100 ms while the timer runs.
    /// </summary>
    private void FocusTimer_Tick(object? sender, EventArgs e)
    {
        if (focus_point_rect.Visibility != Visibility.Visible)
        {
            focus_point_rect.Visibility = Visibility.Visible;
        }
        else
        {
            focus_point_rect.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Handles text telemetry. The timestamp is taken on the calling thread, and the rest runs
    /// synchronously on the UI thread. Each comma-separated item is split on '=': items without '='
    /// are skipped, and only the text between the first and second '=' is used, so "a=b=c" gives
    /// the value b. Unknown keys are ignored, and items are applied in order, so a later duplicate
    /// key overwrites an earlier one.
    /// </summary>
    public void Parse(Byte[] data)
    {
        Status.cameraTelemetryTimestamp = Network.GetTimestamp();
        Application.Current.Dispatcher.Invoke(delegate
        {
            // Stops the combo handlers from echoing the values set below back to the device; the
            // lock is released after the loop.
            UI_locked = true;
            String data_str = System.Text.Encoding.ASCII.GetString(data);
            String[] sp = data_str.Split(',');
            foreach (String line in sp)
            {
                String[] temp = line.Split('=');
                if (temp.Length < 2) continue;
                String param = temp[0];
                String value = temp[1];
                switch (param)
                {
                    case "camera_model":
                        value_camera_model.Text = value;
                        break;
                    case "camera_mode":
                        value_cameramode.Text = value;
                        camera_mode = value;
                        // Only the exact values video and photo show their blocks. Any other value
                        // hides both info blocks and both button rows and dims both mode icons to
                        // 0.3.
                        block_videoinfo.Visibility = value == "video" ? Visibility.Visible : Visibility.Collapsed;
                        block_photoinfo.Visibility = value == "photo" ? Visibility.Visible : Visibility.Collapsed;
                        camera_mode_video.Opacity = value == "video" ? 1 : 0.3;
                        camera_mode_photo.Opacity = value == "photo" ? 1 : 0.3;
                        shot_buttons.Visibility = value == "photo" ? Visibility.Visible : Visibility.Collapsed;
                        rec_buttons.Visibility = value == "video" ? Visibility.Visible : Visibility.Collapsed;
                        break;
                    case "sd":
                        value_sdfree.Text = value;
                        // An empty sd value is treated as no card: the no-card message shows, and
                        // the free-space text and its label hide.
                        if (value == "")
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
                        value_photoleft.Text = value;
                        break;
                    case "rec_time_left":
                        value_rectimeleft.Text = value;
                        break;
                    case "rec_time":
                        value_rectime.Text = value;
                        value_rectime2.Text = value;
                        // recordActive comes from binary telemetry, so whether the second
                        // recording-time label is visible follows the last binary packet, not this
                        // one.
                        if (recordActive)
                        {
                            if (value_rectime2.Visibility != Visibility.Visible) value_rectime2.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            if (value_rectime2.Visibility != Visibility.Collapsed) value_rectime2.Visibility = Visibility.Collapsed;
                        }
                        break;
                    case "rec_state":
                        value_recstate.Text = value;
                        break;
                    case "voltage":
                        ushort voltage = 0;
                        // A value that does not parse as a 16-bit unsigned number leaves voltage
                        // at 0. The label still gets the raw text but is collapsed.
                        try { voltage = System.Convert.ToUInt16(value); }
                        catch { }
                        value_batteryvoltage.Text = value;
                        value_batteryvoltage.Visibility = voltage > 0 ? Visibility.Visible : Visibility.Collapsed;
                        break;
                    case "battery_level":
                        ushort batt = 0;
                        try { batt = System.Convert.ToUInt16(value); }
                        catch { }
                        // The level is green while charging; otherwise it is red at 15 or below
                        // and white above. battery_charging holds the value from an earlier item
                        // or packet, so when the battery_charging key comes after battery_level
                        // the colour lags by one update. A level that does not parse counts as 0
                        // and shows red when not charging.
                        if (battery_charging)
                        {
                            if (value_batterylevel.Foreground != Brushes.LightGreen) value_batterylevel.Foreground = Brushes.LightGreen;
                        }
                        else
                        {
                            if (batt <= 15)
                            {
                                if (value_batterylevel.Foreground != Brushes.Red) value_batterylevel.Foreground = Brushes.Red;
                            }
                            else
                            {
                                if (value_batterylevel.Foreground != Brushes.White) value_batterylevel.Foreground = Brushes.White;
                            }
                        }
                        value_batterylevel.Text = value + "%";
                        break;
                    case "battery_charging":
                        // Only the exact text 1 means charging; anything else clears the flag.
                        if (value == "1") battery_charging = true; else battery_charging = false;
                        break;
                    case "shot_mode":
                        value_photomode.Text = value;
                        // settingsWindow is null unless the settings window is open, so these
                        // forwards are dropped while it is closed. Some keys are renamed on the
                        // way: format becomes resolution, shot_mode becomes shotmode, and ratio
                        // becomes aspect.
                        settingsWindow?.Parse("shotmode", value);
                        break;
                    case "resolution":
                        value_resolution.Text = value;
                        break;
                    case "framerate":
                        value_fps.Text = value;
                        break;
                    case "format":
                        settingsWindow?.Parse("resolution", value);
                        break;
                    case "ae":
                        // With ae 1 the AE label and the locked button are yellow. With ae 0 the
                        // unlocked button is yellow and the AE point marker shows. Any other value
                        // greys both buttons and hides the marker.
                        value_ae.Foreground = value == "1" ? Brushes.Yellow : Brushes.Gray;
                        ae_locked_button.Foreground = (value == "1" ? Brushes.Yellow : Brushes.Gray);
                        ae_unlocked_button.Foreground = (value == "0" ? Brushes.Yellow : Brushes.Gray);
                        ae_point_rect.Visibility = value == "0" ? Visibility.Visible : Visibility.Collapsed;
                        break;
                    case "aperture":
                        value_aperture.Text = value;
                        break;
                    case "shutter":
                        value_shutter.Text = value;
                        break;
                    case "shutter_set":
                        // Matched against the ShutterOptions strings held by the combo. This runs
                        // under UI_locked, so no shutter command is sent back.
                        actionComboShutter.SelectedValue = value;
                        break;
                    case "iso":
                        value_iso.Text = value;
                        break;
                    case "iso_set":
                        Common.SetComboValue(actionComboISO, value);
                        break;
                    case "ev":
                        value_ev.Text = value;
                        // Parsed with Status.nfi into the shared current EV; a value that does not
                        // parse keeps the previous EV, but the text and the combo are still
                        // updated.
                        try { Status.current_ev = Convert.ToDouble(value, Status.nfi); }
                        catch { }
                        Common.SetComboValue(actionComboEV, value);
                        break;
                    case "image_mode":
                        value_vmode.Text = value;
                        Common.SetComboValue(actionComboVideomode, value);
                        break;
                    case "color_mode":
                        value_color.Text = value;
                        Common.SetComboValue(actionComboColor, value);
                        break;
                    case "wb":
                        value_wbmode.Text = value;
                        Common.SetComboValue(actionComboWb, value);
                        break;
                    case "wb_temp":
                        value_wb.Text = value + "K";
                        break;
                    case "ratio":
                        settingsWindow?.Parse("aspect", value);
                        break;
                    case "video_std":
                        settingsWindow?.Parse("video_std", value);
                        break;
                    case "antiflicker":
                        settingsWindow?.Parse("antiflicker", value);
                        break;
                }
            }

            UI_locked = false;
        });
    }

    /// <summary>
    /// Handles binary telemetry. Byte 1 selects the layout, fields start at byte 2, and 16-bit
    /// values are little-endian with the low byte first. Each kind is checked separately, so a
    /// packet of any other kind only refreshes the timestamp. Only byte 38 is read inside a catch,
    /// so callers need to pass packets that hold every other field of their kind.
    /// </summary>
    public void ParseBinary(Byte[] data)
    {
        Status.cameraTelemetryTimestamp = Network.GetTimestamp();
        if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY1)
        {
            orientation_lock = (byte)(data[2] & 0x1);
            upside_down = (byte)((data[2] >> 1) & 0x1);
            // Signed tenths. Bytes 0x84,0x03 give 900 and a pan of 90.0. Bytes 0xF6,0xFF give
            // 0xFFF6, which the short cast turns into -10 and then -1.0.
            Int16 pan = (short)(data[3] + (data[4] << 8));
            Int16 tilt = (short)(data[5] + (data[6] << 8));
            Int16 dutch = (short)(data[7] + (data[8] << 8));
            Status.current_pan = pan / 10.0;
            Status.current_tilt = tilt / 10.0;
            Status.current_dutch = dutch / 10.0;
            bool position_normal = false;
            bool position_selfie = false;
            bool fpv_mode = false;
            // Byte 38 is optional. On a shorter packet the index throws, the catch swallows it,
            // and all three flags stay false.
            try
            {
                position_normal = ((data[38] & 0x1) == 0x1);
                position_selfie = (((data[38] >> 1) & 0x1) == 0x1);
                fpv_mode = (((data[38] >> 2) & 0x1) == 0x1);
            }
            catch { }
            byte rec_state = data[9];
            byte battery_level = data[10];
            byte shot_state = data[11];
            bool shot_makes = false;
            bool shot_busy = false;
            String rec_state_message = "";
            // Reset on every packet so the status block hides once neither the photo nor the
            // record flag is set.
            photoStatusShow = false;
            // Bit 3 of shot_state means busy and bit 3 of rec_state means a shot in progress. The
            // SHOT message replaces BUSY, and a nonzero record status below replaces either.
            if (((shot_state >> 3) & 0x1) == 0x1)
            {
                shot_busy = true;
                rec_state_message = "BUSY";
                photoStatusShow = true;
            }
            if (((rec_state >> 3) & 0x1) == 0x1)
            {
                shot_makes = true;
                shot_busy = true;
                rec_state_message = "SHOT";
                photoStatusShow = true;
            }
            // The top two bits of rec_state are 1 for starting, 2 for recording, 3 for stopping
            // and 0 for idle. Example: rec_state 0x88 has status 2 and bit 3 set, so shot_makes is
            // true, but the message ends as REC and recordActive is true.
            byte rec_state_status = (byte)((rec_state >> 6) & 0x3);
            switch (rec_state_status)
            {
                case 0x1:
                    rec_state_message = "REC starting";
                    recordActive = false;
                    recordStatusShow = true;
                    break;
                case 0x2:
                    rec_state_message = "REC";
                    recordActive = true;
                    recordStatusShow = true;
                    break;
                case 0x3:
                    rec_state_message = "REC stopping";
                    recordActive = false;
                    recordStatusShow = true;
                    break;
                default:
                    recordStatusShow = false;
                    recordActive = false;
                    break;
            }
            bool focus_available = (data[12] == 0x1);
            byte focus_type = data[13];
            byte focus_status = data[14];
            UInt16 focus_width = (UInt16)(data[15] + (data[16] << 8));
            UInt16 focus_progress = (UInt16)(data[17] + (data[18] << 8));
            UInt16 focus_x = (UInt16)(data[19] + (data[20] << 8));
            UInt16 focus_y = (UInt16)(data[21] + (data[22] << 8));
            byte focusing = data[23];
            byte zoom_status = data[24];
            // Progress as a percentage of focus_width, truncated: 250 of 1000 gives 25.0 and then
            // 25.
            double progress = (float)focus_progress / focus_width * 100.0;
            int focus_percentage = (int)(progress);
            // Focus coordinates arrive in thousandths of the frame, so 500 becomes 0.5;
            // ShowFocusPoint later scales that by the control's size.
            Status.current_afx = focus_x / 1000.0;
            Status.current_afy = focus_y / 1000.0;
            Status.current_mf = -1;
            // Only these three codes produce a label. Any other code clears it, which also leaves
            // both AF buttons white below.
            switch (focus_type)
            {
                case 0x84: focus_type_str = "MF"; break;
                case 0x85: focus_type_str = "AFS"; break;
                case 0x86: focus_type_str = "AFC"; break;
                default: focus_type_str = ""; break;
            }
            byte ae_point = data[25];
            // With auto flip on, an upside-down camera gets flip method 2 while not recording and
            // 0 while recording, and an upright one always gets 0. Each set is guarded by
            // GetFlipMethod, so it only happens on a change. This runs on the calling thread,
            // before the UI block.
            if (Status.auto_flip_upsidedown)
            {
                if (upside_down == 1)
                {
                    if (recordActive)
                    {
                        if (MediaHelper.camera.GetFlipMethod()!=0) MediaHelper.camera.SetFlipMethod(0);
                    } else
                    {
                        if (MediaHelper.camera.GetFlipMethod()!=2) MediaHelper.camera.SetFlipMethod( 2);
                    }
                } else
                {
                    if (MediaHelper.camera.GetFlipMethod()!=0) MediaHelper.camera.SetFlipMethod(0);
                }
            }

            // The UI block runs synchronously on the UI thread and uses the locals parsed above.
            Application.Current.Dispatcher.Invoke(delegate
            {
                if (orientation_lock == 1)
                {
                    value_orientationlocked.Foreground = Brushes.Yellow;
                    actionOrientationLock.Visibility = Visibility.Hidden;
                    actionOrientationUnlock.Visibility = Visibility.Visible;
                }
                else
                {
                    value_orientationlocked.Foreground = Brushes.Gray;
                    actionOrientationLock.Visibility = Visibility.Visible;
                    actionOrientationUnlock.Visibility = Visibility.Hidden;
                }
                // When neither position bit is set, both position buttons keep their previous
                // colours; when both are set, the selfie branch runs last and wins.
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
                // Index 2 is selected while the FPV flag is set, and is cleared only if it is
                // still selected, so another mode the user picked stays. This block does not set
                // UI_locked, so the change reaches ActionComboSelectionChanged the same way a user
                // selection does.
                if (fpv_mode)
                {
                    actionGimbalMode.SelectedIndex = 2;
                } else
                {
                    if (actionGimbalMode.SelectedIndex == 2) actionGimbalMode.SelectedIndex = -1;
                }
                value_pan.Text = Status.current_pan.ToString("F1", Status.nfi);
                value_tilt.Text = Status.current_tilt.ToString("F1", Status.nfi);
                value_dutch.Text = Status.current_dutch.ToString("F1", Status.nfi);
                record_start_image.Visibility = recordActive ? Visibility.Collapsed : Visibility.Visible;
                record_stop_image.Visibility = recordActive ? Visibility.Visible : Visibility.Collapsed;
                // Busy takes priority over the shot icon; when not busy, the shot icon is hidden
                // only while a shot is being made.
                if (shot_busy)
                {
                    shot_busy_image.Visibility = Visibility.Visible;
                    shot_image.Visibility = Visibility.Collapsed;
                }
                else
                {
                    shot_busy_image.Visibility = Visibility.Collapsed;
                    shot_image.Visibility = shot_makes ? Visibility.Collapsed : Visibility.Visible;
                }
                if (recordStatusShow || photoStatusShow)
                {
                    if (recordStatusBlock.Visibility != Visibility.Visible) recordStatusBlock.Visibility = Visibility.Visible;
                } else
                {
                    if (recordStatusBlock.Visibility != Visibility.Collapsed) recordStatusBlock.Visibility = Visibility.Collapsed;
                }
                value_recstate.Text = rec_state_message;
                // The focus widgets change only when focus is reported available. In MF the
                // percentage shows, the point-set button hides, and the blinking marker is stopped
                // and collapsed. The AF highlight, marker position, focusing state and AE point
                // below are updated either way.
                if (focus_available)
                {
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
                // Both AF buttons are reset to white first, so at most one of them is highlighted.
                afs_button.Foreground = afc_button.Foreground = Brushes.White;
                switch (focus_type_str)
                {
                    case "AFS": afs_button.Foreground = Brushes.Yellow; break;
                    case "AFC": afc_button.Foreground = Brushes.Yellow; break;
                }
                if (fplabel.Content != focus_type_str) fplabel.Content = focus_type_str;
                ShowFocusPoint(focus_x / 1000.0, focus_y / 1000.0);
                ShowFocusing(focusing);
                ShowAEPoint(ae_point);
            });
        }
        // The whole packet goes to Histogram together with a count of data.Length minus 15, and
        // Histogram reads it from there. This branch does not marshal to the UI thread itself.
        if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY2)
        {
            // This timestamp lets Rectimer_Elapsed clear the histogram once packets stop arriving.
            histogramTimestamp = Network.GetTimestamp();
            histogram?.SetHistagram(data, data.Length - 2 - 10 - 3);
            histogram?.DrawLayer();
        }
        // Tracking box: byte 2 equal to 1 means good tracking. x and y are the box centre and w
        // and h its size, each a 16-bit fraction of the frame, so 32768 gives about 0.5.
        if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY3)
        {
            bool tracking_good = (data[2] == 1) ? true : false;
            double x = (data[3] + (data[4] << 8)) / 65535.0;
            double y = (data[5] + (data[6] << 8)) / 65535.0;
            double w = (data[7] + (data[8] << 8)) / 65535.0;
            double h = (data[9] + (data[10] << 8)) / 65535.0;
            tracking_timestamp = Network.GetTimestamp();
            Application.Current.Dispatcher.Invoke(delegate
            {
                ShowTrackingArea(tracking_good, x, y, w, h);
            });
        }
    }

    /// <summary>
    /// Places the tracking overlay in player-window pixels from a normalised centre and size.
    /// Example: x 0.5 and w 0.2 on a player 1000 wide give a left margin of 400 and a width of 200.
    /// Blue means good tracking and red means not good.
    /// </summary>
    public void ShowTrackingArea(bool good, double x, double y, double w, double h)
    {
        double width = player.Width;
        double height = player.Height;
        if (good)
        {
            if (tracking_area.Background != Brushes.Blue) tracking_area.Background = Brushes.Blue;
        }
        else
        {
            if (tracking_area.Background != Brushes.Red) tracking_area.Background = Brushes.Red;
        }
        // All-zero input collapses the box; Rectimer_Elapsed uses exactly this to remove a stale
        // one.
        if (x == 0 && y == 0 && w == 0 && h == 0)
        {
            tracking_area.Visibility = Visibility.Collapsed;
        }
        else
        {
            tracking_area.Visibility = Visibility.Visible;
        }
        try
        {
            // The catch covers sizes that the Width and Height setters reject, such as negative or
            // non-finite values, and leaves the previous geometry in place.
            tracking_area.Margin = new Thickness((x - w / 2) * width, (y - h / 2) * height, 0, 0);
            tracking_area.Width = w * width;
            tracking_area.Height = h * height;
        }
        catch { }
    }

    private void ShowAEPoint(byte point_region)
    {
        // The region index is row-major with 12 cells per row. Region 30 gives column 6 and row 2,
        // which puts the marker at x = 6·ActualWidth/13 and y = 2·ActualHeight/8.
        int row = (int)Math.Floor(point_region / 12.0);
        int col = point_region % 12;
        double cellWidth = ActualWidth / 13;
        double cellHeight = ActualHeight / 8;
        double pos_x = col * cellWidth;
        double pos_y = row * cellHeight;
        try
        {
            ae_point_rect.Margin = new Thickness(pos_x - ae_point_rect.Width / 2, pos_y - ae_point_rect.Height / 2, 0, 0);
        }
        catch { }
    }

    /// <summary>
    /// Takes fractions of this control's rendered size and offsets the margin by half the marker,
    /// so 0.5 and 0.5 centre the marker in the control.
    /// </summary>
    public void ShowFocusPoint(double x_percentage, double y_percentage)
    {
        double pos_x = ActualWidth * x_percentage;
        double pos_y = ActualHeight * y_percentage;
        try
        {
            focus_point_rect.Margin = new Thickness(pos_x - focus_point_rect.Width / 2, pos_y - focus_point_rect.Height / 2, 0, 0);
        }
        catch { }
    }

    /// <summary>
    /// Bit 0 of the focusing byte drives the marker: when it is set the blink timer starts, and
    /// when it is clear the timer stops and the marker stays visible. A byte identical to the
    /// previous one returns at once, while a byte that differs only in other bits applies the same
    /// bit 0 result again.
    /// </summary>
    public void ShowFocusing(byte state)
    {
        if (focusing_prev_state == state) return;
        focusing_prev_state = state;
        if ((state & 0x1) == 0)
        {
            focusTimer?.Stop();
            focus_point_rect.Visibility = Visibility.Visible;
            return;
        }
        if ((state & 0x1) == 0x1)
        {
            focusTimer?.Start();
            return;
        }
        focusTimer?.Stop();
        focus_point_rect.Visibility = Visibility.Visible;
    }


    /// <summary>
    /// Images are told apart by their XAML Name, so an image with a name not listed here sends
    /// nothing. Each case sends one fixed command: a '!' followed by a JSON object.
    /// </summary>
    private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
    {
        switch (((Image)sender).Name)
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
        }
    }

    /// <summary>
    /// Every call toggles, so calling it while the window is open closes it.
    /// </summary>
    public void ShowCameraSettings()
    {
        ToggleSettingsWindow();
    }

    /// <summary>
    /// Keeps at most one settings window, owned by the player window and kept on top. onClosed
    /// clears the field when the window closes some other way, so the next call opens a fresh one.
    /// </summary>
    private void ToggleSettingsWindow()
    {
        if (settingsWindow == null)
        {
            settingsWindow = new DJI_PocketOsmo_SettingsWindow();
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
    /// Formats a count of seconds as hh:mm:ss, padding each part to two digits: 3725 gives
    /// 01:02:05. Hours do not wrap at 24, so 90000 gives 25:00:00.
    /// </summary>
    public static String makeTime(UInt64 value)
    {
        UInt32 hours = (UInt32)(value / 3600);
        UInt32 minutes = (UInt32)((value % 3600) / 60);
        UInt32 seconds = (UInt32)((value) - (hours * 3600) - (minutes * 60));
        String hours_str = (hours >= 10) ? (hours.ToString() ?? "") : ("0" + hours.ToString());
        String minutes_str = (minutes >= 10) ? (minutes.ToString() ?? "") : ("0" + minutes.ToString());
        String seconds_str = (seconds >= 10) ? (seconds.ToString() ?? "") : ("0" + seconds.ToString());
        return hours_str + ":" + minutes_str + ":" + seconds_str;
    }

    // Button
    private void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        // Buttons are told apart by Name, like the images. Most cases send one command. The three
        // set buttons instead save the current mouse mode, switch to a picking mode and show a
        // cross cursor, and the next press on the video makes the pick.
        String name = ((Button)sender).Name;
        switch (name)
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
                // Saving the previous mode only matters for the tracking pick, which restores it
                // on release; the focus and exposure picks return straight to RELATIVE.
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
    /// Reads the chosen item as a ComboBoxItem's content. If nothing is selected or the item is
    /// some other type, the catch leaves an empty value, and the cases below still send it. The one
    /// exception is the shutter combo, whose items are plain strings and which is read separately.
    /// </summary>
    private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (UI_locked) return;
        ComboBox combobox = (ComboBox)sender;
        String combobox_value = "";
        try
        {
            combobox_value = ((ComboBoxItem)combobox.SelectedItem).Content.ToString();
        }
        catch { }
        String cmd;
        switch (combobox.Name)
        {
            case "actionComboColor":
                cmd = "!{\"cmd\":\"color\",\"param\":\"" + combobox_value + "\"}";
                NetworkHelper.SendString(cmd);
                break;
            case "actionComboScene":
                cmd = "!{\"cmd\":\"scene\",\"param\":\"" + combobox_value + "\"}";
                NetworkHelper.SendString(cmd);
                break;
            case "actionComboWb":
                // Custom white balance sends the slider's current value along with the mode.
                if (combobox_value == "custom")
                {
                    cmd = "!{\"cmd\":\"wb\",\"param\":\"" + combobox_value + "\",\"value\":\"" + actionSliderCustomWB.Value.ToString() + "\"}";
                }
                else
                {
                    cmd = "!{\"cmd\":\"wb\",\"param\":\"" + combobox_value + "\"}";
                }
                NetworkHelper.SendString(cmd);
                break;
            case "actionComboVideomode":
                cmd = "!{\"cmd\":\"video_mode\",\"param\":\"" + combobox_value + "\"}";
                NetworkHelper.SendString(cmd);
                break;
            case "actionComboShutter":
                // Shutter items are strings, so SelectedValue is read directly and each quote mark
                // gets a backslash so it stays inside the JSON string. A null selection makes
                // Replace throw; the catch then breaks and nothing is sent.
                try { combobox_value = ((String)combobox.SelectedValue).Replace("\"", "\\\""); }
                catch { break; }
                cmd = "!{\"cmd\":\"shutter\",\"param\":\"" + combobox_value + "\"}";
                NetworkHelper.SendString(cmd);
                break;
            case "actionComboISO":
                cmd = "!{\"cmd\":\"iso\",\"param\":\"" + combobox_value + "\"}";
                NetworkHelper.SendString(cmd);
                break;
            case "actionComboEV":
                cmd = "!{\"cmd\":\"ev\",\"param\":\"" + combobox_value + "\"}";
                NetworkHelper.SendString(cmd);
                break;
            case "actionGimbalMode":
                // The label tilt-locked is sent as tiltlocked; every other label is sent as it is.
                if (combobox_value == "tilt-locked") combobox_value = "tiltlocked";
                cmd = "!{\"cmd\":\"gimbal\",\"param\":\"mode\",\"value\":\"" + combobox_value + "\"}";
                NetworkHelper.SendString(cmd);
                break;
        }
    }

    /// <summary>
    /// Only the custom white-balance slider is handled; any other slider that uses this handler is
    /// ignored.
    /// </summary>
    private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (UI_locked) return;
        var slider = (Slider)sender;
        if (slider.Name == "actionSliderCustomWB")
        {
            // Convert.ToInt16 rounds to the nearest integer, and the integer division then
            // truncates to a multiple of 100: 5649.7 becomes 5650 and then 5600. A command goes
            // out on every value change that gets past the lock.
            int v = Convert.ToInt16(e.NewValue);
            v = (v / 100) * 100;
            wbCustomValue.Text = v.ToString() + "K";
            var cmd = "!{\"cmd\":\"wb\",\"param\":\"custom\",\"value\":\"" + v.ToString() + "\"}";
            NetworkHelper.SendString(cmd);
        }
    }

    /// <summary>
    /// Runs every 500 ms on a pool thread and does its work on the UI thread. While recording, the
    /// red dot toggles on each tick, giving a one-second blink cycle; otherwise it is kept
    /// collapsed.
    /// </summary>
    private void Rectimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        Application.Current.Dispatcher.Invoke(delegate
        {
            if (recordActive)
            {
                rec_circle.Visibility = (rec_circle.Visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                if (rec_circle.Visibility != Visibility.Collapsed) rec_circle.Visibility = Visibility.Collapsed;
            }
            if (tracking_timestamp > 0)
            {
                // Tracking data older than 3 * 1000 Network.GetTimestamp units is dropped once:
                // the timestamp is reset to 0 and the box is hidden through its all-zero case.
                if ((Network.GetTimestamp() - tracking_timestamp) > 3 * 1000)
                {
                    tracking_timestamp = 0;
                    ShowTrackingArea(false, 0, 0, 0, 0);
                }
            }
            // histogramTimestamp is not reset here, so Clear runs again on every tick until a new
            // histogram packet arrives.
            if (histogramTimestamp > 0)
            {
                if ((Network.GetTimestamp() - histogramTimestamp) > 3 * 1000)
                {
                    histogram.Clear();
                }
            }
        });
    }


    /// <summary>
    /// Marshals to the UI thread, so it can be called from timer or network threads.
    /// </summary>
    private void ShowMainGrid(bool state)
    {
        Application.Current.Dispatcher.Invoke(delegate
        {
            maingrid.Visibility = state ? Visibility.Visible : (Visibility.Collapsed);
        });
    }

    // Close all modals on controller vissibility lost
    private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Fires whether the control is hidden or shown, and closes any open settings window in
        // both cases.
        if (settingsWindow != null)
        {
            settingsWindow.Close();
            settingsWindow = null;
        }
    }

    /// <summary>
    /// Each timer is stopped, unhooked, disposed where it supports that, and set to null, so a
    /// second call skips them. focusTimer is only unhooked and set to null.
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
        // Without this, the static event would keep this control reachable and its trigger handler
        // would keep sending commands after unload.
        Joystick.onTriggerChanged -= Joystick_onTriggerChanged;
    }

    private PanelControl? sidePanel;

    // MOUSE AND KEYBOARD
    private double pan_speed_keyboard = 0;
    private double tilt_speed_keyboard = 0;

    /// <summary>
    /// X and Y are compared with the overlay's width, so they are taken in overlay pixels.
    /// </summary>
    public void onMouseMoveUniversal(int X, int Y, UInt32 button)
    {
        if (sidePanel != null)
        {
            // The side panel shows while the cursor is within sidePanel.size of the overlay's
            // right edge and hides everywhere else.
            if (X > Status.overlay.Width - sidePanel.size)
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
                // Over the right control block the drag is cancelled by clearing the origin, so no
                // further speed updates are sent; no stop command is sent here, and that is left
                // to mouse up.
                if (X > (Status.overlay.Width - ControlBlockRight.ActualWidth))
                {
                    startX = 0;
                    startY = 0;
                    return;
                }
                // Speed grows with distance from the press point at 0.5 per 200 pixels, is clamped
                // to ±0.5 and is scaled by 65535, so the limits still fit a short. Example: 100
                // pixels right gives 0.25 and v1 16383, and 400 pixels or more gives 32767. Tilt
                // is negated, so dragging down gives a negative value.
                if (((button != 0) && (startX != 0) && (startY != 0)))
                {
                    var a1 = (X - startX) * 0.5 / 200.0;
                    var a2 = (Y - startY) * 0.5 / 200.0;
                    if (a1 > 0.5) a1 = 0.5;
                    if (a1 < -0.5) a1 = -0.5;
                    if (a2 > 0.5) a2 = 0.5;
                    if (a2 < -0.5) a2 = -0.5;

                    Int16 v1 = (Int16)(a1 * 65535);
                    Int16 v2 = (Int16)(-a2 * 65535);
                    // An unchanged pair is not resent, so small moves that round to the same
                    // values send nothing.
                    if ((prev_value1 == v1) && (prev_value2 == v2)) return;
                    prev_value1 = v1;
                    prev_value2 = v2;
                    NetworkHelper.SendBinaryCommand(5, 0, v1, v2, 0); // move gimbal by speed
                }
                break;
            case MoveType.SET_TRACKING_AREA:
                // While picking, the selection grows from its press point to the cursor. Dragging
                // left or up gives a negative size, which the setters reject, and the catch keeps
                // the last valid size.
                double rec_startX = tracking_area_select.Margin.Left;
                double rec_startY = tracking_area_select.Margin.Top;
                try
                {
                    tracking_area_select.Width = X - rec_startX;
                    tracking_area_select.Height = Y - rec_startY;
                }
                catch { }
                break;
        }
    }

    public void onMouseDownUniversal(int X, int Y, UInt32 button)
    {
        // Any press closes an open settings window before it is handled.
        if (settingsWindow != null)
        {
            ToggleSettingsWindow();
        }

        switch (mouseMoveType)
        {
            case MoveType.RELATIVE:
            case MoveType.POINTTOCENTER:
            default:
                if (X > (Status.overlay.Width - ControlBlockRight.ActualWidth))
                {
                    startX = 0;
                    startY = 0;
                    return;
                }
                // The origin is only set while empty, so it stays fixed for the whole drag until
                // mouse up clears it.
                if (startX == 0) startX = X;
                if (startY == 0) startY = Y;
                break;
            // One-shot focus pick: the mode goes straight back to RELATIVE, and the press is sent
            // as fractions of this control's size with six decimals and a dot. Example: X 480 on a
            // control 960 wide gives 0.500000.
            case MoveType.SET_FOCUS:
                mouseMoveType = MoveType.RELATIVE;
                player.Cursor = Cursors.SizeAll;
                double x_percentage = X / (ActualWidth);
                double y_percentage = Y / (ActualHeight);
                String x1 = x_percentage.ToString("F6", nfi);
                String y1 = y_percentage.ToString("F6", nfi);
                NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"point\",\"value\":\"" + x1 + "\",\"value2\":\"" + y1 + "\"}");
                break;
            case MoveType.SET_EXPOSURE:
                prevMouseMoveType = MoveType.RELATIVE;
                mouseMoveType = MoveType.RELATIVE;
                player.Cursor = Cursors.SizeAll;
                // The exposure pick maps the press onto regions numbered row by row, 12 per row,
                // using 11 steps across and 7 down. Math.Round rounds halves to even: half the
                // width gives 5.5, which rounds to 6, and 0.3 of the height gives 2.1, which
                // rounds to 2, so region 30 is sent.
                double x_cell = Math.Round((X / (ActualWidth)) * 11);
                double y_cell = Math.Round((Y / (ActualHeight)) * 7);

                int v = (int)(x_cell + (y_cell * 12));
                NetworkHelper.SendString("!{\"cmd\":\"exposure\",\"param\":\"point\",\"value\":\"" + v.ToString() + "\"}");
                break;
            case MoveType.SET_TRACKING_AREA:
                // Starts an empty selection at the press point; the move handler grows it and the
                // release sends it.
                tracking_area_select.Visibility = Visibility.Visible;
                tracking_area_select.Width = 0;
                tracking_area_select.Height = 0;
                tracking_area_select.Margin = new Thickness(X, Y, 0, 0);
                break;
        }
    }

    /// <summary>
    /// In RELATIVE and the default modes, every release clears the origin and sends an all-zero
    /// speed.
    /// </summary>
    public void onMouseUpUniversal(int X, int Y, UInt32 button)
    {
        switch (mouseMoveType)
        {
            case MoveType.RELATIVE:
            default:
                startX = 0; startY = 0;
                NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0); // stop
                break;
            case MoveType.SET_TRACKING_AREA:
                // Turns the pixel rectangle into a centre and size in fractions of the player
                // window. Example: left 200 and width 200 on a player 1000 wide give a width of
                // 0.2 and a centre x of 0.3.
                double rec_width = tracking_area_select.Width / player.Width;
                double rec_height = tracking_area_select.Height / player.Height;
                double rec_x = tracking_area_select.Margin.Left / player.Width + (rec_width / 2);
                double rec_y = tracking_area_select.Margin.Top / player.Height + (rec_height / 2);

                var c1 = rec_x.ToString(nfi);
                var c2 = rec_y.ToString(nfi);
                var c3 = rec_width.ToString(nfi);
                var c4 = rec_height.ToString(nfi);
                NetworkHelper.SendString("!{\"cmd\":\"tracking\",\"param\":\"start\",\"value\":\"" + c1 + "\",\"value2\":\"" + c2 + "\",\"value3\":\"" + c3 + "\",\"value4\":\"" + c4 + "\"}");
                // Returns to the mode saved when the button was pressed, then resets and hides the
                // selection so the next pick starts clean.
                mouseMoveType = prevMouseMoveType;
                tracking_area_select.Visibility = Visibility.Collapsed;
                tracking_area_select.Width = 0;
                tracking_area_select.Height = 0;
                tracking_area_select.Margin = new Thickness(0, 0, 0, 0);
                player.Cursor = Cursors.SizeAll;
                break;
        }
    }

    public void onMouseWheelUniversal(int Rotation)
    {
        // Zoom speed is 200 per 120 units of wheel rotation: 120 gives 200 and 240 gives 400.
        // Integer division truncates any rotation smaller than 120 to 0.
        NetworkHelper.SendBinaryCommand(5, 0, 0, 0, (Int16)((Rotation / 120) * 200)); // zoom by speed
    }

    /// <summary>
    /// Each arrow key sets one axis to ±0.1 on press and 0 on release, ignoring auto-repeat. Every
    /// event resends both axes, so holding two keys moves diagonally. 0.1 times 65535 truncates to
    /// 6553. Up gives positive tilt, the same sign as dragging the mouse upward.
    /// </summary>
    public void ParseKey(CustomKey key, KeyEventArgs args)
    {
        switch (key)
        {
            case CustomKey.MOVE_LEFT:
                if (args.IsRepeat == false)
                {
                    if (args.IsDown == true)
                    {
                        pan_speed_keyboard = -0.1;
                    }
                    else
                    {
                        pan_speed_keyboard = 0;
                    }

                    // move by speed
                    var p = (Int16)(pan_speed_keyboard * 65535);
                    var t = (Int16)(tilt_speed_keyboard * 65535);
                    NetworkHelper.SendBinaryCommand(5, 0, p, t, 0);
                }
                break;
            case CustomKey.MOVE_RIGHT:
                if (args.IsRepeat == false)
                {
                    if (args.IsDown == true)
                    {
                        pan_speed_keyboard = 0.1;
                    }
                    else
                    {
                        pan_speed_keyboard = 0;
                    }

                    // move by speed
                    var p = (Int16)(pan_speed_keyboard * 65535);
                    var t = (Int16)(tilt_speed_keyboard * 65535);
                    NetworkHelper.SendBinaryCommand(5, 0, p, t, 0);
                }
                break;
            case CustomKey.MOVE_UP:
                if (args.IsRepeat == false)
                {
                    if (args.IsDown == true)
                    {
                        tilt_speed_keyboard = 0.1;
                    }
                    else
                    {
                        tilt_speed_keyboard = 0;
                    }

                    // move by speed
                    var p = (Int16)(pan_speed_keyboard * 65535);
                    var t = (Int16)(tilt_speed_keyboard * 65535);
                    NetworkHelper.SendBinaryCommand(5, 0, p, t, 0);
                }
                break;
            case CustomKey.MOVE_DOWN:
                if (args.IsRepeat == false)
                {
                    if (args.IsDown == true)
                    {
                        tilt_speed_keyboard = -0.1;
                    }
                    else
                    {
                        tilt_speed_keyboard = 0;
                    }

                    // move by speed
                    var p = (Int16)(pan_speed_keyboard * 65535);
                    var t = (Int16)(tilt_speed_keyboard * 65535);
                    NetworkHelper.SendBinaryCommand(5, 0, p, t, 0);
                }
                break;
            // Record toggles on recordActive from telemetry, not on the last command sent, so a
            // second press before telemetry updates sends the same command again.
            case CustomKey.REC_SHOT:
                if (args.IsRepeat == false)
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
            // Switches to the other mode based on the last text telemetry; an unknown mode sends
            // nothing.
            case CustomKey.PHOTO_VIDEO:
                if (args.IsRepeat == false)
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
            // Zoom keys are accepted and ignored for this camera.
            case CustomKey.ZOOM_IN:
            case CustomKey.ZOOM_OUT:
                break;
        }
    }

    #region JOYSTICK
    /// <summary>
    /// Runs on a pool thread and touches no UI. It polls at 1000 ms until Joystick.Found, then at
    /// 50 ms, and skips a poll while Joystick.Busy.
    /// </summary>
    private void JoystickTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        if (Joystick.Found)
        {
            if (joystickTimer != null) joystickTimer.Interval = 50;
            if (!Joystick.Busy)
            {
                ParseJoystick();
            }
        }
        else
        {
            if (joystickTimer != null) joystickTimer.Interval = 1000;
        }
    }

    /// <summary>
    /// Scales the three channel values by 32767 and sends only when one of them has changed, so a
    /// stick held still sends nothing after its last value. Example: 0.5 gives 16383.
    /// </summary>
    public void ParseJoystick()
    {
        double pan = Joystick.Channels[(int)Joystick.Actions.MOVE_PAN].value;
        double tilt = Joystick.Channels[(int)Joystick.Actions.MOVE_TILT].value;
        double roll = Joystick.Channels[(int)Joystick.Actions.MOVE_ROLL].value;

        Int16 v1 = (Int16)(pan * 32767);
        Int16 v2 = (Int16)(tilt * 32767);
        Int16 v3 = (Int16)(roll * 32767);
        if ((v1 != joystick_prev_value1) || (v2 != joystick_prev_value2) || (v3 != joystick_prev_value3))
        {
            joystick_prev_value1 = v1;
            joystick_prev_value2 = v2;
            joystick_prev_value3 = v3;
            NetworkHelper.SendBinaryCommand(5, 0, v1, v2, v3); // move gimbal by speed
        }
    }

    /// <summary>
    /// Acts only on presses, when state is true. Each trigger toggles from the state last reported
    /// by telemetry, not from what it last sent.
    /// </summary>
    private void Joystick_onTriggerChanged(int id, bool state)
    {
        switch (id)
        {
            case (int)Joystick.Triggers.CAMERA_MODE_TOGGLE:
                if (state == true)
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
            case (int)Joystick.Triggers.REC_SHOT:
                if (state == true)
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
            // Toggles only between AFS and AFC; in MF or an unknown mode the trigger does nothing.
            case (int)Joystick.Triggers.FOCUS_MODE:
                if (state == true)
                {
                    switch (focus_type_str)
                    {
                        case "AFC":
                            Status.overlay.ShowQuickMessage("Set AFS focus");
                            NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afs\"}");
                            break;
                        case "AFS":
                            Status.overlay.ShowQuickMessage("Set AFC focus");
                            NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"afc\"}");
                            break;
                    }
                }
                break;
            // A pan within 30 of zero either way counts as centred, so the trigger goes to selfie;
            // otherwise it goes to normal. Example: pan 12.5 sends selfie and pan -45.0 sends
            // normal.
            case (int)Joystick.Triggers.CENTER_POSITION:
                if (state == true)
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
            case (int)Joystick.Triggers.OPTICAL_ZOOM_IN:
            case (int)Joystick.Triggers.OPTICAL_ZOOM_OUT:
                break;
            // Uses orientation_lock from the last binary packet: 0 sends lock and any other value
            // sends unlock.
            case (int)Joystick.Triggers.POSITION_LOCK:
                if (state == true)
                {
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
    #endregion
}
