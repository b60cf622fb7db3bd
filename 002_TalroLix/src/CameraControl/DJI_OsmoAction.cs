/*
 * A WPF user control that shows a camera's telemetry and turns mouse, keyboard, joystick and
 * on-screen input into commands sent over the network. Text telemetry arrives in Parse as
 * comma-separated key=value pairs, and binary telemetry arrives in ParseBinary; both update
 * controls on the UI dispatcher. The record bits from ParseBinary then drive the 500 ms blink
 * timer, the record buttons and the REC/SHOT actions, while the camera_mode key from Parse decides
 * whether those actions record or shoot. UI_locked is raised while telemetry writes into combo
 * boxes, so their change handlers don't echo the values back as commands. Close stops the timer
 * and detaches the joystick handler, and it runs on Unloaded.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Text;
using System.Globalization;
using System.Reflection.Emit;
using System.Windows.Media;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Логика взаимодействия для DJI_OsmoAction.xaml
    /// </summary>
    public partial class DJI_OsmoAction : UserControl, CameraControlInterface
    {
        /// <summary>
        /// Fires every 500 ms on a thread-pool thread, so its handler marshals to the dispatcher.
        /// Close stops it, disposes it and sets it to null.
        /// </summary>
        private System.Timers.Timer rectimer;
        public PlayerWindow player;
        /// <summary>
        /// Null whenever no settings window is open. ToggleSettingsWindow, SettingsWindow_onClosed,
        /// IsVisibleChanged and mouse-down all reset it. Parse forwards some telemetry keys to the
        /// window only while this field is non-null.
        /// </summary>
        private DJI_OsmoAction_SettingsWindow settingsWindow = null;
        private Histogram histogram;
        /// <summary>
        /// Time of the last histogram packet, taken from Network.GetTimestamp. The value 0 means
        /// none has arrived yet, which stops the timer from clearing a histogram that was never
        /// filled.
        /// </summary>
        private double histogramTimestamp = 0;

        /// <summary>
        /// The mouse handlers only handle RELATIVE. With any other value their switches match no
        /// case, and the mouse sends nothing.
        /// </summary>
        public enum MoveType
        {
            NONE,
            ABSOLUTE,
            RELATIVE
        }
        /// <summary>
        /// ParseBinary compares byte 1 of each packet with these values, so BINARY_TELEMETRY1
        /// matches 0 and BINARY_TELEMETRY2 matches 1.
        /// </summary>
        public enum TelemetryTypes
        {
            BINARY_TELEMETRY1,
            BINARY_TELEMETRY2
        }


        private NumberFormatInfo nfi = new NumberFormatInfo();
        /// <summary>
        /// Starts true, so combo or slider changes before loading finishes send nothing. Parse
        /// raises it again while it writes telemetry into combos, so the selection and slider
        /// handlers return early instead of sending the same value back to the camera.
        /// </summary>
        private bool UI_locked = true;
        // For mouse control
        private MoveType mouseMoveType = MoveType.RELATIVE;
        private MoveType prevMouseMoveType = MoveType.RELATIVE;
        /// <summary>
        /// Drag anchor for the mouse handlers. A value of 0 on either axis means no drag is in
        /// progress, so a press exactly at X=0 or Y=0 leaves that axis unset, and movement then
        /// sends nothing.
        /// </summary>
        private double startX = 0;
        private double startY = 0;
        /// <summary>
        /// Last pan and tilt values sent by mouse dragging. A command is skipped when the newly
        /// computed values equal these.
        /// </summary>
        private short prev_value1 = 0;
        private short prev_value2 = 0;
        /// <summary>
        /// Set only from the record bits in binary telemetry. It is true only in the "REC" state,
        /// not while recording is starting or stopping.
        /// </summary>
        public bool recordActive = false;
        public bool recordStatusShow = false;
        public bool photoStatusShow = false;
        public bool battery_charging = false;
        private PanelControl sidePanel = null;
        /// <summary>
        /// Speeds are kept per axis, so a key on one axis resends the other axis's held speed. For
        /// example, holding left and then pressing up sends pan -0.1 and tilt 0.1 together.
        /// </summary>
        double pan_speed_keyboard = 0;
        double tilt_speed_keyboard = 0;
        /// <summary>
        /// Holds the last camera_mode text value. It stays empty until that key first arrives, and
        /// while it is empty the REC/SHOT and PHOTO/VIDEO key and joystick actions send nothing.
        /// </summary>
        private string camera_mode = "";

        /// <summary>
        /// Labels loaded into the shutter combo in this order. The selected string itself becomes
        /// the command parameter, with its double quote escaped first.
        /// </summary>
        public string[] ShutterOptions = {
            "8\"", "7\"", "6\"", "5\"", "4\"", "3.2\"", "3\"", "2.5\"", "2\"", 
            "1.6\"", "1.3\"", "1\"", 
            "1/1.25", "1/1.67", 
            "1/2", "1/2.5", "1/3", "1/4", "1/5", "1/6.25", "1/8", "1/10", "1/12.5", 
            "1/15", "1/20", "1/25", "1/30", "1/40", "1/50", "1/60", "1/80", 
            "1/100", "1/120", "1/160", "1/200", "1/240", "1/320", 
            "1/400", "1/500", "1/640", 
            "1/800", "1/1000", "1/1250", "1/1600", "1/2000", "1/2500", "1/3200", "1/4000", "1/5000", "1/6400", 
            "1/8000"
        };


        public DJI_OsmoAction(PlayerWindow player)
        {
            this.player = player;
            InitializeComponent();
            // Created after InitializeComponent because it takes its size from histogram_grid,
            // which exists only once the XAML has been loaded.
            histogram = new Histogram(histogram_grid.Width, histogram_grid.Height);
            histogram_grid.Children.Add(histogram);
            // таймер, который каждые 500 мсек делает то или иное действие
            rectimer = new System.Timers.Timer(500);//create timer with 500 msec interval
            // The timer starts right away, before Loaded, so ticks can come early. Each tick
            // touches only rec_circle and the histogram.
            rectimer.Elapsed += Rectimer_Elapsed;
            rectimer.Start();
            // The handler stays attached until Close removes it. Until then, joystick triggers
            // keep reaching this control.
            Joystick.onTriggerChanged += Joystick_onTriggerChanged;
            nfi.NumberDecimalSeparator = ".";
            // The panel wraps ControlBlockRight. onMouseMoveUniversal shows it when the pointer
            // comes within sidePanel.size of the overlay's right edge and hides it otherwise.
            sidePanel = new PanelControl(PanelControl.Type.Vertical, 120, 20, ControlBlockRight);
            sidePanel.donthide = false;
        }

        // ------------------------------------------------------------------
        // backend functions
        // ------------------------------------------------------------------

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The lock keeps the combo from sending anything while it is filled. Clearing it
            // afterwards is the first time UI_locked becomes false, so combo and slider input is
            // only sent once the control has loaded.
            UI_locked = true;
            foreach(var item in ShutterOptions)
            {
                actionComboShutter.Items.Add(item);
            }
            UI_locked = false;

            player.Cursor = Cursors.Arrow;
        }
        // ------------------------------------------------------------------
        // backend functions
        // ------------------------------------------------------------------
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unloading runs Close, which stops the blink timer and detaches the joystick handler.
            this.Close();
        }
        // ------------------------------------------------------------------
        // parse text telemetry information (key=value pairs separated by commas)
        public void Parse(byte[] data)
        {
            // The timestamp is taken on the receiving thread before the UI work, so it marks when
            // the packet arrived even if the dispatcher is busy.
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();
            // Invoke blocks the receiving thread until the UI has applied every pair in the
            // packet.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                UI_locked = true;
                string stringData = System.Text.Encoding.ASCII.GetString(data);
                // For example, "iso=400,ev=0" gives two entries. Each entry is then split on '=',
                // and only the first two parts are used, so a value that contains '=' is cut short
                // there. Entries without '=' and unknown keys are skipped.
                string[] lines = stringData.Split(',');
                foreach (string line in lines)
                {
                    string[] parts = line?.Split('=');
                    if (parts.Length < 2) continue;
                    var key = parts[0];
                    var value = parts[1];
                    switch (key)
                    {
                        // ---------------------------------------
                        // camera model
                        case "camera_model":
                            value_camera_model.Text = value;
                            break;
                        // ---------------------------------------
                        // camera operating mode
                        case "camera_mode":
                            value_cameramode.Text = value;

                            // Stored for the key and joystick handlers. Any value other than
                            // "video" or "photo" hides both info blocks and both button groups,
                            // and dims both mode icons to 0.3.
                            camera_mode = value;
                            block_videoinfo.Visibility = value == "video" ? Visibility.Visible : Visibility.Collapsed;
                            block_photoinfo.Visibility = value == "photo" ? Visibility.Visible : Visibility.Collapsed;

                            camera_mode_video.Opacity = value == "video" ? 1 : 0.3;
                            camera_mode_photo.Opacity = value == "photo" ? 1 : 0.3;
                            shot_buttons.Visibility = value == "photo" ? Visibility.Visible : Visibility.Collapsed;
                            rec_buttons.Visibility = value == "video" ? Visibility.Visible : Visibility.Collapsed;
                            break;
                        // ---------------------------------------
                        // SD-card free space
                        case "sd":
                            value_sdfree.Text = value;
                            // An empty value, as in "sd=", means there is no card: the no-SD
                            // message replaces the free-space text.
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
                        // ---------------------------------------
                        case "shots_left":
                            value_photoleft.Text = value;
                            break;
                        // ---------------------------------------
                        case "rec_time_left":
                            value_rectimeleft.Text = value;
                            break;
                        // ---------------------------------------
                        case "rec_time":
                            value_rectime.Text = value;
                            value_rectime2.Text = value;
                            // recordActive comes from binary telemetry, so the second record-time
                            // label follows the latest binary packet. The checks avoid reassigning
                            // a visibility that is already correct on every packet.
                            if (recordActive)
                            {
                                if (value_rectime2.Visibility != Visibility.Visible) value_rectime2.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                if (value_rectime2.Visibility != Visibility.Collapsed) value_rectime2.Visibility = Visibility.Collapsed;
                            }
                            break;
                        // ---------------------------------------
                        case "rec_state":
                            value_recstate.Text = value;
                            break;
                        // ---------------------------------------
                        // Battery voltage information
                        case "voltage":
                            ushort voltage = 0;
                            // A value that does not parse as a number from 0 to 65535 leaves
                            // voltage at 0. That hides the label, although its text still holds
                            // the raw value.
                            try { voltage = Convert.ToUInt16(value); } catch { }
                            value_batteryvoltage.Text = value;
                            value_batteryvoltage.Visibility = voltage > 0 ? Visibility.Visible : Visibility.Collapsed;
                            break;
                        // ---------------------------------------
                        // Battery level information
                        case "battery_level":
                            ushort battery_level = 0;
                            // A value that fails to parse leaves the level at 0, which shows red
                            // unless the battery is charging.
                            try { battery_level = Convert.ToUInt16(value); } catch { }
                            // The flag comes from the battery_charging key, which may come later
                            // in the same packet; then the colour follows the previous packet's
                            // state. Example when not charging: "battery_level=12" gives red
                            // "12%", and 40 gives white "40%".
                            if (battery_charging)
                            {
                                if (value_batterylevel.Foreground != Brushes.LightGreen) value_batterylevel.Foreground = Brushes.LightGreen;
                            }
                            else
                            {
                                if (battery_level <= 15)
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
                        // ---------------------------------------
                        // Battery charging state
                        case "battery_charging":
                            // Only the exact string "1" means charging. Any other value, including
                            // an empty one, clears the flag.
                            if (value == "1")
                            {
                                battery_charging = true;
                            }
                            else
                            {
                                battery_charging = false;
                            }
                            break;
                        // ---------------------------------------
                        // Photo shooting mode
                        case "shot_mode":
                            value_photomode.Text = value;
                            // Besides the label, the value goes to an open settings window under
                            // the name "shotmode". Without an open window only the label changes.
                            settingsWindow?.Parse("shotmode", value);
                            break;
                        // ---------------------------------------
                        // resolution + FPS
                        case "resolution":
                            value_resolution.Text = value;
                            break;
                        case "framerate":
                            value_fps.Text = value;
                            break;
                        // "format" only goes to the settings window, as "resolution". The
                        // resolution and framerate keys fill the two labels above.
                        case "format":
                            settingsWindow?.Parse("resolution", value);
                            break;
                        // ---------------------------------------
                        // exposure and image settings
                        case "aperture":
                            value_aperture.Text = value;
                            break;
                        case "shutter":
                            value_shutter.Text = value;
                            break;
                        case "shutter_set":
                            // Selects by string value among the ShutterOptions items. Because
                            // UI_locked is set, the resulting selection change is not sent back.
                            actionComboShutter.SelectedValue = value;
                            break;
                        case "iso":
                            value_iso.Text = value;
                            break;
                        case "iso_set":
                            // For these keys the shown label and the matching combo are both
                            // updated from one value. The lock stops the combos from sending
                            // commands.
                            Common.SetComboValue(actionComboISO, value);
                            break;
                        case "ev":
                            value_ev.Text = value;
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
                        // These keys only update an open settings window, under the names given
                        // here. With no window open they are dropped.
                        case "ratio":
                            settingsWindow?.Parse("aspect", value);
                            break;
                        case "video_std":
                            settingsWindow?.Parse("video_std", value);
                            break;
                        case "antiflicker":
                            settingsWindow?.Parse("antiflicker", value);
                            break;
                    } // switch key
                }
                UI_locked = false;
            }));

        }
        // ------------------------------------------------------------------
        // parse binary telemetry information
        public void ParseBinary(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();
            // Byte 1 selects the packet type. Both branches test the same byte, so a packet runs
            // at most one of them.
            if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY1)
            {
                // The state flags are in bytes 9 and 11.
                byte cam_state_info = data[9];
                byte cam_state_info2 = data[11];
                bool shot_makes = false;
                bool shot_busy = false;
                string rec_state_message = "";
                photoStatusShow = false;

                // Bit 3 of byte 11 marks the camera as busy.
                if (((cam_state_info2 >> 3) & 1) == 1)
                {
                    shot_busy = true;
                    rec_state_message = "BUSY";
                    photoStatusShow = true;
                }

                // Bit 3 of byte 9 marks a shot in progress. It also counts as busy, and its "SHOT"
                // message replaces "BUSY".
                if (((cam_state_info >> 3) & 1) == 1)
                {
                    shot_makes = true;
                    shot_busy = true;
                    rec_state_message = "SHOT";
                    photoStatusShow = true;
                }

                // The record bits are bits 6–7 of byte 9, checked last, so any nonzero state
                // overwrites a SHOT or BUSY message. Example: byte 9 = 0x88 has bit 3 set, and
                // (0x88>>6)&3 = 2, so the message ends as "REC" and recordActive is true.
                switch ((cam_state_info >> 6) & 3)
                {
                    case 1: rec_state_message = "REC starting"; recordActive = false; recordStatusShow = true; break;
                    case 2: rec_state_message = "REC"; recordActive = true; recordStatusShow = true; break;
                    case 3: rec_state_message = "REC stopping"; recordActive = false; recordStatusShow = true; break;
                    default: recordStatusShow = false; recordActive = false; break;
                }
                // The flags are worked out on the receiving thread. The public fields are written
                // before Invoke, so the timer and key handlers see the new record state.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    record_start_image.Visibility = recordActive ? Visibility.Collapsed : Visibility.Visible;
                    record_stop_image.Visibility = recordActive ? Visibility.Visible : Visibility.Collapsed;
                    if (shot_busy)
                    {
                        shot_busy_image.Visibility = Visibility.Visible;
                        shot_image.Visibility = Visibility.Collapsed;

                    }
                    else
                    {
                        shot_busy_image.Visibility = Visibility.Collapsed;
                        // shot_makes always sets shot_busy, so in this branch shot_makes is false
                        // and shot_image shows.
                        shot_image.Visibility = shot_makes ? Visibility.Collapsed : Visibility.Visible;
                    }
                    // The status block shows while either a record state or a photo state is
                    // present. The visibility checks skip assignments that would change nothing.
                    if (recordStatusShow || photoStatusShow)
                    {
                        if (recordStatusBlock.Visibility != Visibility.Visible) recordStatusBlock.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        if (recordStatusBlock.Visibility != Visibility.Collapsed) recordStatusBlock.Visibility = Visibility.Collapsed;
                    }
                    
                    // When no bit is set the message is empty, and the block above is hidden.
                    value_recstate.Text = rec_state_message;
                }));

            } // binary telemetry 1
            if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY2) // histogram
            {
                // The Rectimer_Elapsed timeout reads this time to clear a stale histogram.
                histogramTimestamp = Network.GetTimestamp();
                // The length passed is 15 less than the packet length. For example, a 271-byte
                // packet passes 256.
                histogram?.SetHistagram(data, data.Length - 2 - 10 - 3);
                histogram?.DrawLayer();
            }
        } // ParseBinary
        // ------------------------------------------------------------------
        // BUTTONS
        // ------------------------------------------------------------------
        private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Dispatches on the XAML element's Name, so renaming an Image in XAML stops its
            // command being sent. Each command is a JSON object prefixed with '!'.
            string buttonName = ((Image)sender).Name;
            switch (buttonName)
            {
                case "record_start_image": NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}"); break;
                case "record_stop_image": NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}"); break;
                case "shot_image": NetworkHelper.SendString("!{\"cmd\":\"shot\"}"); break;
                case "camera_mode_photo": NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"photo\"}"); break;
                case "camera_mode_video": NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}"); break;
            }
        }
        // ------------------------------------------------------------------
        public void ShowCameraSettings()
        {
            // Calling this while the window is open closes it instead.
            ToggleSettingsWindow();
        }
        // ------------------------------------------------------------------
        private void ToggleSettingsWindow()
        {
            // A null field means no window is open, so a new one is created. Otherwise the open
            // window is closed and the field cleared, which makes one call toggle the window.
            if (settingsWindow == null)
            {
                settingsWindow = new DJI_OsmoAction_SettingsWindow();
                settingsWindow.Owner = player;
                settingsWindow.Topmost = true;
                // When the user closes the window directly, this handler nulls the field, so the
                // next toggle opens a new window instead of closing one that is already gone.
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
        // ------------------------------------------------------------------
        public static string makeTime(ulong value)
        {
            // Example: 3725 seconds gives hour 1, min 2 and sec 5, so the result is "01:02:05".
            // Hours above 99 print all their digits, so 360000 seconds gives "100:00:00".
            uint hour = (uint)(value / (60 * 60));
            uint min = (uint)((value % (60 * 60)) / 60);
            // Subtracting the whole hours and minutes leaves the same result as value % 60.
            uint sec = (uint)(value - hour * (60 * 60) - min * 60);

            string sHour = hour >= 10 ? $"{hour}" : $"0{hour}";
            string sMin = min >= 10 ? $"{min}" : $"0{min}";
            string sSec = sec >= 10 ? $"{sec}" : $"0{sec}";
            return $"{sHour}:{sMin}:{sSec}";
        }
        // ------------------------------------------------------------------
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            string buttonName = ((Button)sender).Name;
        }
        // ------------------------
        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UI_locked) return;
            ComboBox combo = (ComboBox)sender;
            string value = "";
            // If the selected item is null or not a ComboBoxItem, value stays "". The video mode,
            // ISO, EV, colour and WB combos then send an empty parameter.
            try { value = ((ComboBoxItem)combo.SelectedItem).Content.ToString(); } catch { }
            string json;
            switch (combo.Name)
            {
                case "actionComboVideomode":
                    json = "!{\"cmd\":\"video_mode\",\"param\":\"" + value + "\"}"; NetworkHelper.SendString(json);
                    break;
                case "actionComboShutter":
                    // The shutter combo holds plain strings from ShutterOptions, so the cast above
                    // fails and SelectedValue is read instead. The quote is escaped for JSON, so
                    // 2.5" becomes 2.5\". With nothing selected, the method returns without
                    // sending.
                    try { value = combo.SelectedValue.ToString().Replace("\"","\\\""); } catch { return; }
                    json = "!{\"cmd\":\"shutter\",\"param\":\"" + value + "\"}"; NetworkHelper.SendString(json);
                    break;
                case "actionComboISO":
                    json = "!{\"cmd\":\"iso\",\"param\":\"" + value + "\"}"; NetworkHelper.SendString(json);
                    break;
                case "actionComboEV":
                    json = "!{\"cmd\":\"ev\",\"param\":\"" + value + "\"}"; NetworkHelper.SendString(json);
                    break;
                case "actionComboColor":
                    json = "!{\"cmd\":\"color\",\"param\":\"" + value + "\"}"; NetworkHelper.SendString(json);
                    break;
                case "actionComboWb":
                    // Choosing "custom" also sends the slider's current Value as it is, without
                    // the hundreds rounding the slider handler applies.
                    if (value == "custom")
                    {
                        json = "!{\"cmd\":\"wb\",\"param\":\"" + value + "\",\"value\":\"" + actionSliderCustomWB.Value.ToString() + "\"}"; NetworkHelper.SendString(json);
                    }
                    else
                    {
                        json = "!{\"cmd\":\"wb\",\"param\":\"" + value + "\"}"; NetworkHelper.SendString(json);
                    }
                    break;
            }
        }
        // ------------------------
        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UI_locked) return;
            string name = ((Slider)sender).Name;
            if (name == "actionSliderCustomWB")
            {
                // Convert.ToInt16 rounds to the nearest whole number, then integer division drops
                // it to whole hundreds. For example, 5649.6 becomes 5650, then 5600, and is shown
                // as "5600K".
                int value = Convert.ToInt16(e.NewValue);
                value = (value / 100) * 100;
                wbCustomValue.Text = value.ToString() + "K";
                NetworkHelper.SendString("!{\"cmd\":\"wb\",\"param\":\"custom\",\"value\":\"" + value.ToString() + "\"}");
            }
        }
        // ------------------------
        private void Rectimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(new Action(() => {
                if (recordActive)
                {
                    // Flipping on each 500 ms tick gives one full blink per second while
                    // recording. Hidden, unlike Collapsed, keeps the icon's space in the layout.
                    rec_circle.Visibility = rec_circle.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
                }
                else
                {
                    if (rec_circle.Visibility != Visibility.Hidden) rec_circle.Visibility = Visibility.Hidden;
                }
                // ограничение по времени: удаление расчитанной гистограммы
                if (histogramTimestamp > 0 && Network.GetTimestamp() - histogramTimestamp > 3000)
                {
                    histogram.Clear();
                }
            }));
        }
        // ------------------------
        private void ShowMainGrid(bool state)
        {
            // Goes through the dispatcher, so it can be called from any thread.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                maingrid.Visibility = state ? Visibility.Visible : Visibility.Collapsed;
            }));
        }
        // ------------------------
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any visibility change of the control closes an open settings window, whether the
            // control is being shown or hidden.
            if (settingsWindow != null)
            {
                settingsWindow.Close();
                settingsWindow = null;
            }
        }

        // -------------------
        public void Close()
        {
            // The null check lets Close run more than once, for example from Unloaded and again
            // from its caller.
            if (rectimer != null)
            {
                rectimer.Stop();
                rectimer.Dispose();
                rectimer = null;
            }
            Joystick.onTriggerChanged -= Joystick_onTriggerChanged;
        }

        ///////////////////////////////////////////////////////////////
        // AUTOMOVEMENT
        ///////////////////////////////////////////////////////////////

        public void ShowAutoMovementStatus(bool state, byte index, byte total, byte nearest)
        {
        }


        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
            // Showing and hiding the side panel depends only on the pointer position, whatever the
            // move type.
            if (sidePanel != null)
            {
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
                    // A pointer over the right control block clears the anchor and returns, so
                    // using those controls does not also move pan and tilt.
                    if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
                    {
                        startX = 0;
                        startY = 0;
                        return;
                    }
                    // Commands are sent only while a button is held and both anchor values are
                    // set.
                    if (button != 0 && startX != 0 && startY != 0)
                    {
                        // The offset is divided by 400 and held to ±0.5. Dragging 100 px right
                        // gives 0.25, which becomes 16383; 200 px or more gives 32767, the full
                        // positive value. Tilt is negated, so dragging down gives a negative tilt.
                        double dX = ((X - startX) * 0.5 / 200);
                        double dY = ((Y - startY) * 0.5 / 200);
                        if (dX > 0.5) dX = 0.5;
                        if (dX < -0.5) dX = -0.5;
                        if (dY > 0.5) dY = 0.5;
                        if (dY < -0.5) dY = -0.5;

                        short value1 = (short)(dX * 0xFFFF);
                        short value2 = (short)(-dY * 0xFFFF);
                        // Sending only changed values stops repeated move events at the same
                        // position from flooding the network.
                        if (prev_value1 != value1 || prev_value2 != value2)
                        {
                            prev_value1 = value1;
                            prev_value2 = value2;
                            NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                        }
                    }
                    break;
            } // switch mouseMoveType
        }
        public void onMouseDownUniversal(int X, int Y, uint button)
        {
            // Any press on the view closes an open settings window first.
            if (settingsWindow != null)
            {
                ToggleSettingsWindow();
            }
            switch (mouseMoveType)
            {
                case MoveType.RELATIVE:
                    if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
                    {
                        startX = 0;
                        startY = 0;
                        return;
                    }
                    // Each axis is set only while it is 0, so further down events during a drag
                    // keep the first anchor.
                    if (startX == 0) startX = X;
                    if (startY == 0) startY = Y;
                    break;
            } // switch mouseMoveType
        }
        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            switch (mouseMoveType)
            {
                case MoveType.RELATIVE:
                    // Clearing the anchor ends the drag, so later moves send nothing until the
                    // next press.
                    startX = 0;
                    startY = 0;
                    // Release sends zero pan, tilt and zoom, so the gimbal stops.
                    NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
                    break;
            } // switch mouseMoveType
        }
        public void onMouseWheelUniversal(int Rotation)
        {
            // One standard wheel notch (Rotation = 120) maps to 0x7FFF, the full positive zoom. A
            // multi-notch delta such as 240 gives 65534, which is held at full speed.
            short value = (short)Math.Max(-0x7FFF, Math.Min(0x7FFF, (double)Rotation / (double)120 * 0x7FFF));
            NetworkHelper.SendBinaryCommand(5, 0, 0, 0, value);
        }


        // ------------------------------------------------------------------
        // KEYBINDINGS
        // ------------------------------------------------------------------
        public void ParseKey(CustomKey key, KeyEventArgs args)
        {
            switch (key)
            {
                case CustomKey.ZOOM_IN:
                case CustomKey.ZOOM_OUT:
                        break;

                case CustomKey.MOVE_LEFT:
                        // Auto-repeat events are skipped, so a held key sends once on press and
                        // once on release.
                        if (args.IsRepeat) break;
                        if(args.IsDown)
                        {
                            pan_speed_keyboard = -0.1;
                        }
                        else
                        {
                            pan_speed_keyboard =  0;
                        }
                        {
                            // -0.1 × 65535 = -6553.5, which the cast truncates to -6553. Tilt is
                            // sent at its current value, so a held vertical key keeps moving.
                            short value1 = (short)(pan_speed_keyboard * 0xFFFF);
                            short value2 = (short)(tilt_speed_keyboard * 0xFFFF);
                            NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                        }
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
                        {
                            short value1 = (short)(pan_speed_keyboard * 0xFFFF);
                            short value2 = (short)(tilt_speed_keyboard * 0xFFFF);
                            NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                        }
                        break;

                case CustomKey.MOVE_UP:
                    // Up gives a positive tilt and down a negative one, the same sign as the
                    // mouse's negated Y.
                    if (args.IsRepeat) break;
                    if (args.IsDown)
                        {
                            tilt_speed_keyboard = 0.1;
                        }
                        else
                        {
                            tilt_speed_keyboard = 0;
                        }
                        {
                            short value1 = (short)(pan_speed_keyboard * 0xFFFF);
                            short value2 = (short)(tilt_speed_keyboard * 0xFFFF);
                            NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                        }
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
                        {
                            short value1 = (short)(pan_speed_keyboard * 0xFFFF);
                            short value2 = (short)(tilt_speed_keyboard * 0xFFFF);
                            NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                        }
                        break;
                // The result depends on camera_mode from text telemetry and on recordActive from
                // binary telemetry. In video mode it stops recording if active and starts it
                // otherwise; in photo mode it takes a shot.
                case CustomKey.REC_SHOT:
                        if (args.IsRepeat) break;
                        switch(camera_mode)
                        {
                            case "video":
                                if(recordActive)
                                {
                                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}");
                                }
                                else
                                {
                                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}");
                                }
                                break;
                            case "photo":
                                NetworkHelper.SendString("!{\"cmd\":\"shot\"}");
                                break;
                        }
                        break;
                case CustomKey.PHOTO_VIDEO:
                        if (args.IsRepeat) break;
                        // Sends the opposite of the current mode. With an unknown or empty
                        // camera_mode nothing is sent.
                        switch (camera_mode)
                        {
                            case "video":
                                NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"photo\"}");
                                break;
                            case "photo":
                                NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}");
                                break;
                        }
                        break;
            }
        }
        // ------------------------------------------------------------------
        // JOYSTICK
        // ------------------------------------------------------------------
        // эта функция вызывается из класса Joystick
        private void Joystick_onTriggerChanged(int id, bool state)
        {
            // The id is compared with Joystick.Triggers values cast to int. Other ids are ignored.
            switch (id)
            {
                // PHOTO/VIDEO
                case (int)Joystick.Triggers.CAMERA_MODE_TOGGLE:
                    // Acts only on press, when state is true; the release is ignored. A quick
                    // overlay message is shown before the command goes out.
                    if(state)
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
                // REC/SHOT
                case (int)Joystick.Triggers.REC_SHOT:
                    // Same choice as the REC_SHOT key, triggered on press, with an overlay message
                    // telling which command was sent.
                    if (state)
                    {
                        switch (camera_mode)
                        {
                            case "video":
                                if(recordActive)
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
            }
        }
    } // class
} // namespace
