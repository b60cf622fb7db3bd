/*
 * Shows camera telemetry in a WPF user control and turns user input into camera and gimbal
 * commands. Text telemetry of comma-separated key=value pairs goes through Parse, and binary
 * telemetry goes through ParseBinary. Both update controls synchronously on the dispatcher, and
 * the recording flags that ParseBinary decodes decide what the keyboard and joystick record inputs
 * send. Mouse, wheel and arrow-key input becomes SendBinaryCommand pan and tilt messages, while
 * image buttons, combo boxes and the custom white-balance slider send '!'-prefixed JSON strings
 * through NetworkHelper.SendString. UI_locked is raised while telemetry writes into controls, so
 * their change handlers don't echo values back to the camera. A 500 ms timer blinks the recording
 * dot and clears a stale histogram, and Close must run to stop that timer and detach from the
 * static joystick event.
 */
using System;
using System.Data;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Globalization;


namespace TalroLix.CameraControl
{
    /// <summary>
    /// Interaction logic for DJI_Action234.xaml
    /// </summary>
    public partial class DJI_Action234 : UserControl, CameraControlInterface
    {
        /// <summary>
        /// Fires every 500 ms on a thread-pool thread, and Rectimer_Elapsed marshals its work to
        /// the dispatcher. Close stops, disposes and nulls it, so a later Close skips it.
        /// </summary>
        private System.Timers.Timer rectimer = null;
        public PlayerWindow player;
        private DJI_Action234_SettingsWindow settingsWindow = null;
        private Histogram histogram;
        /// <summary>
        /// Arrival time of the last histogram packet, from Network.GetTimestamp. It stays zero
        /// until the first packet arrives, and that keeps the timer from clearing a histogram that
        /// was never drawn.
        /// </summary>
        private double histogramTimestamp;
        /// <summary>
        /// Pointer position where the current mouse drag began. A zero on either axis means no drag
        /// is active, and the mouse handlers test for that.
        /// </summary>
        private double startX = 0;
        private double startY = 0;
        /// <summary>
        /// Last pan and tilt values sent by onMouseMoveUniversal. An unchanged drag position sends
        /// nothing because of them.
        /// </summary>
        private short prev_value1 = 0;
        private short prev_value2 = 0;
        NumberFormatInfo nfi = new NumberFormatInfo();
        /// <summary>
        /// Shutter choices, from the longest exposure to the shortest. A trailing double quote
        /// marks whole seconds. Loaded adds them as plain strings rather than ComboBoxItems, which
        /// is why the shutter case in ActionComboSelectionChanged reads SelectedValue instead of
        /// Content.
        /// </summary>
        public string[] ShutterOptions = { "8\"", "7\"", "6\"", "5\"", "4\"", "3.2\"", "3\"", "2.5\"", "2\"", "1.6\"", "1.3\"", "1\"", "1/1.25", "1/1.67", "1/2", "1/2.5", "1/3", "1/4", "1/5", "1/6.25", "1/8", "1/10", "1/12.5", "1/15", "1/20", "1/25", "1/30", "1/40", "1/50", "1/60", "1/80", "1/100", "1/120", "1/160", "1/200", "1/240", "1/320", "1/400", "1/500", "1/640", "1/800", "1/1000", "1/1250", "1/1600", "1/2000", "1/2500", "1/3200", "1/4000", "1/5000", "1/6400", "1/8000" };
        public enum MoveType { NONE, ABSOLUTE, RELATIVE };
        MoveType mouseMoveType = MoveType.RELATIVE;
        MoveType prevMouseMoveType = MoveType.RELATIVE;
        /// <summary>
        /// Last camera_mode value from text telemetry. The keyboard and joystick handlers pick
        /// their command from it, and they do nothing while it is empty or holds any value other
        /// than video or photo.
        /// </summary>
        protected string camera_mode = "";
        /// <summary>
        /// Set by ParseBinary only while the recording state is 2 (REC); the starting and stopping
        /// states count as not recording. It drives the start and stop icons, the blinking dot, the
        /// second rec_time display and which record command the REC_SHOT inputs send.
        /// </summary>
        public bool recordActive;
        public bool recordStatusShow;
        public bool photoStatusShow;
        PanelControl sidePanel;
        /// <summary>
        /// True while code writes into the combo boxes and the slider, so their change handlers
        /// return instead of sending the value back to the camera. It starts true and is cleared at
        /// the end of Loaded.
        /// </summary>
        protected bool UI_locked = true;
        /// <summary>
        /// Updated from the battery_charging key. A battery_level key uses whatever value an
        /// earlier key stored, whether that key came earlier in this packet or in a previous one.
        /// </summary>
        public bool battery_charging;

        /// <summary>
        /// Current keyboard pan and tilt speeds, as fractions of full scale. Each movement command
        /// sends both, so holding two arrow keys combines the axes.
        /// </summary>
        double pan_speed_keyboard = 0;
        double tilt_speed_keyboard = 0;

        /// <summary>
        /// Builds the histogram at the grid's declared Width and Height, starts the blink timer and
        /// subscribes to the static joystick event. Close undoes the last two steps, and Unloaded
        /// calls Close.
        /// </summary>
        public DJI_Action234(PlayerWindow player)
        {
            this.player = player;
            InitializeComponent();

            histogram = new Histogram(histogram_grid.Width, histogram_grid.Height);
            histogram_grid.Children.Add(histogram);

            rectimer = new System.Timers.Timer(500);
            rectimer.Elapsed += Rectimer_Elapsed;
            rectimer.Start();

            Joystick.onTriggerChanged += Joystick_onTriggerChanged;

            nfi.NumberDecimalSeparator = ".";

            // Vertical side panel attached to ControlBlockRight. onMouseMoveUniversal shows it
            // when the pointer comes within sidePanel.size of the overlay's right edge and hides
            // it otherwise.
            sidePanel = new PanelControl(PanelControl.Type.Vertical, 120, 20, ControlBlockRight);
            sidePanel.donthide = false;
        }

        /// <summary>
        /// Fills the shutter list while UI_locked is still set, so adding items cannot raise a
        /// command. It then unlocks the control for user input.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UI_locked = true;

            foreach (string item in ShutterOptions)
            {
                actionComboShutter.Items.Add(item);
            }

            UI_locked = false;
            player.Cursor = Cursors.Arrow;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Handles an ASCII text telemetry packet of comma-separated key=value pairs, such as
        /// camera_mode=video,sd=12GB. The timestamp is taken on the calling thread, and all control
        /// updates then run synchronously on the dispatcher. Unknown keys are ignored, and so are
        /// pairs without an '='. If a value itself contains '=', only the part before it is kept.
        /// </summary>
        public void Parse(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Locks the UI so the combo-box updates below don't trigger
                // ActionComboSelectionChanged and send the same setting straight back to the
                // camera.
                UI_locked = true;

                string reply = Encoding.ASCII.GetString(data);
                string[] pairs = reply.Split(',');
                foreach (string pair in pairs)
                {
                    string[] value = pair?.Split('=');

                    if (value.Length >= 2)
                    {
                        switch (value[0])
                        {
                            case "camera_model":
                                this.value_camera_model.Text = value[1];
                                break;
                            // Stores the mode for the REC_SHOT and mode-toggle inputs and shows
                            // only the info block and buttons for that mode. The unselected mode
                            // icon is dimmed to 30% opacity. A value other than video or photo
                            // hides both info blocks and both button groups.
                            case "camera_mode":
                                value_cameramode.Text = value[1];
                                camera_mode = value[1];
                                block_videoinfo.Visibility = (value[1] == "video") ? Visibility.Visible : Visibility.Collapsed;
                                block_photoinfo.Visibility = (value[1] == "photo") ? Visibility.Visible : Visibility.Collapsed;
                                camera_mode_video.Opacity = (value[1] == "video") ? 1 : 0.3;
                                camera_mode_photo.Opacity = (value[1] == "photo") ? 1 : 0.3;
                                shot_buttons.Visibility = (value[1] == "photo") ? Visibility.Visible : Visibility.Collapsed;
                                rec_buttons.Visibility = (value[1] == "video") ? Visibility.Visible : Visibility.Collapsed;
                                break;
                            // An empty sd value means there is no card, so the no-SD message
                            // replaces the free-space text.
                            case "sd":
                                value_sdfree.Text = value[1];
                                if (value[1] == "")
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
                                value_photoleft.Text = value[1];

                                break;
                            case "rec_time_left":
                                value_rectimeleft.Text = value[1];
                                break;
                            // The second recording-time display appears only while recordActive is
                            // set, which ParseBinary does. Its text is kept current either way.
                            case "rec_time":
                                value_rectime.Text = value[1];
                                value_rectime2.Text = value[1];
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
                                value_recstate.Text = value[1];
                                break;
                            // A value that doesn't parse as a UInt16 leaves v at 0, which hides
                            // the voltage text. A value of '0' hides it as well.
                            case "voltage":
                                UInt16 v = 0;
                                try
                                {
                                    v = Convert.ToUInt16(value[1]);
                                } catch
                                {}

                                value_batteryvoltage.Text = value[1];
                                value_batteryvoltage.Visibility = v > 0 ? Visibility.Visible : Visibility.Collapsed;
                                break;
                            // Colour rule: green while charging; otherwise red at 15% or below and
                            // white above. Text that doesn't parse leaves level at 0, so it shows
                            // red unless charging. Example: '12' while not charging gives a red
                            // '12%'.
                            case "battery_level":
                                UInt16 level = 0;
                                try
                                {
                                    level = Convert.ToUInt16(value[1]);
                                } catch
                                {}

                                if (this.battery_charging)
                                {
                                    if (this.value_batterylevel.Foreground != System.Windows.Media.Brushes.LightGreen)
                                        this.value_batterylevel.Foreground = System.Windows.Media.Brushes.LightGreen;
                                }
                                else
                                {
                                    if (level <= 15)
                                    {
                                        if (this.value_batterylevel.Foreground != System.Windows.Media.Brushes.Red)
                                            this.value_batterylevel.Foreground = System.Windows.Media.Brushes.Red;
                                    }
                                    else
                                    {
                                        if (this.value_batterylevel.Foreground != Brushes.White)
                                            this.value_batterylevel.Foreground = Brushes.White;
                                    }
                                }
                                this.value_batterylevel.Text = value[1] + "%";
                                break;
                            // Only '1' means charging, and any other value clears the flag. The
                            // battery colour is not recomputed here; it changes only with the next
                            // battery_level key.
                            case "battery_charging":
                                if (value[1] == "1")
                                {
                                    battery_charging = true;
                                }
                                else
                                {
                                    battery_charging = false;
                                }
                                break;
                            // Shot mode, and the format key below, are also forwarded to the
                            // settings window while it is open. The null-conditional call skips
                            // them when the window is closed.
                            case "shot_mode":
                                this.value_photomode.Text = value[1];
                                settingsWindow?.Parse("shotmode", value[1]);
                                break;
                            case "resolution":
                                this.value_resolution.Text = value[1];
                                break;
                            case "framerate":
                                this.value_fps.Text = value[1];
                                break;
                            case "format":
                                settingsWindow?.Parse("resolution", value[1]);
                                break;
                            case "shutter":
                                this.value_shutter.Text = value[1];
                                break;
                            // The shutter items are plain strings, so SelectedValue is matched
                            // directly against the ShutterOptions text.
                            case "shutter_set":
                                actionComboShutter.SelectedValue = value[1];
                                break;
                            case "iso":
                                this.value_iso.Text = value[1];
                                break;
                            case "iso_set":
                                Common.SetComboValue(actionComboISO, value[1]);
                                break;
                            case "ev":
                                this.value_ev.Text = value[1];
                                Common.SetComboValue(actionComboEV, value[1]);
                                break;
                            case "image_mode":
                                this.value_vmode.Text = value[1];
                                Common.SetComboValue(actionComboVideomode, value[1]);
                                break;
                            case "color_mode":
                                this.value_color.Text = value[1];
                                Common.SetComboValue(actionComboColor, value[1]);
                                break;
                            case "wb":
                                this.value_wbmode.Text = value[1];
                                Common.SetComboValue(actionComboWb, value[1]);
                                break;
                        }
                    }
                }

                // Unlocks only after every pair has been processed, so all the programmatic
                // selections above stay silent.
                UI_locked = false;
            }));

        }

        /// <summary>
        /// Values of data[1] in binary packets. By enum order, 0 selects the status packet and 1
        /// selects the histogram packet.
        /// </summary>
        public enum TelemetryTypes
        {
            BINARY_TELEMETRY1,
            BINARY_TELEMETRY2
        }

        /// <summary>
        /// Handles a binary telemetry packet whose second byte gives its kind. For the status kind,
        /// it decodes shot and recording bits from bytes 9 and 11 into the public flags on the
        /// calling thread, then updates the icons on the dispatcher. For the histogram kind, it
        /// passes the whole packet to the histogram along with a length 15 bytes shorter than the
        /// packet.
        /// </summary>
        public void ParseBinary(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();
            if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY1)
            {
                byte v1 = data[9];
                byte v3 = data[11];

                bool shot_makes = false;
                bool shot_busy = false;
                string rec_state_message = "";
                // Reset on every status packet, so photo status stays shown only while each packet
                // keeps reporting busy or shot.
                photoStatusShow = false;

                // Bit 3 of byte 11 means busy. Bit 3 of byte 9 means a shot is being taken and
                // also sets busy; because it is checked second, its SHOT message replaces BUSY.
                if (((v3 >> 3) & 0x01) == 0x01)
                {
                    shot_busy = true;
                    rec_state_message = "BUSY";
                    photoStatusShow = true;
                }

                if (((v1 >> 3) & 0x01) == 0x01)
                {
                    shot_makes = true;
                    shot_busy = true;
                    rec_state_message = "SHOT";
                    photoStatusShow = true;
                }

                // The top two bits of byte 9 hold the recording state, 0 to 3. Example: byte 9 =
                // 0x88 gives (0x88 >> 6) & 3 = 2, which is REC. Bit 3 is also set, so shot_makes
                // is true, but the REC message replaces SHOT because any nonzero state overwrites
                // the message.
                byte rec_state = (byte)((v1 >> 6) & 0x03);

                switch (rec_state)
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
                    // State 0 clears the record status, but the status block stays visible while
                    // photoStatusShow is set.
                    default:
                        recordStatusShow = false;
                        recordActive = false;
                        break;
                }

                // Applies the decoded flags synchronously on the UI thread, using the local
                // results captured by the lambda.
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
                        shot_image.Visibility = shot_makes ? Visibility.Collapsed : Visibility.Visible;
                    }

                    // The status block shows while either recording or shot status is reported.
                    // Its text is replaced on every status packet and becomes empty when neither
                    // applies.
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
                }));


            }

            if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY2)
            {
                // Records the arrival time so Rectimer_Elapsed can clear the histogram once these
                // packets stop.
                histogramTimestamp = Network.GetTimestamp();
                histogram?.SetHistagram(data, data.Length - 2 - 10 - 3);
                histogram?.DrawLayer();
            }
        }


        /// <summary>
        /// Mouse-down handler shared by the image buttons. The image's XAML name picks the JSON
        /// command, and names not listed send nothing.
        /// </summary>
        private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
        {
            string actionName = ((Image)sender).Name;

            switch (actionName)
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
        /// Public entry to the same toggle: a second call closes the window that the first call
        /// opened.
        /// </summary>
        public void ShowCameraSettings()
        {
            ToggleSettingsWindow();
        }

        /// <summary>
        /// Either creates the settings window, owned by the player and kept on top, or closes the
        /// open one and drops the reference. The onClosed handler clears the field when the user
        /// closes the window directly, so the next toggle creates a fresh one.
        /// </summary>
        private void ToggleSettingsWindow()
        {
            if (settingsWindow == null)
            {
                settingsWindow = new DJI_Action234_SettingsWindow();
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
        /// Formats a count of seconds as hh:mm:ss, with each part padded to two digits. Example:
        /// 3725 gives hr0 = 1, min0 = 125 / 60 = 2 and sec0 = 3725 - 3600 - 120 = 5, so '01:02:05'.
        /// Hours are not wrapped, so 360000 gives '100:00:00'.
        /// </summary>
        public static string makeTime(ulong value)
        {
            ulong hr0 = value / 3600;
            ulong min0 = (value % 3600) / 60;
            ulong sec0 = value - hr0 * 3600 - min0 * 60;
            string hr = hr0 >= 10 ? hr0.ToString() ?? "" : "0" + hr0.ToString();
            string min = min0 >= 10 ? min0.ToString() ?? "" : "0" + min0.ToString();
            string sec = sec0 >= 10 ? sec0.ToString() ?? "" : "0" + sec0.ToString();
            return hr + ":" + min + ":" + sec;
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            string actionName = ((Button)sender).Name;
        }

        /// <summary>
        /// Sends the chosen setting for whichever combo box changed, unless the change came from
        /// telemetry while UI_locked was set. Most boxes hold ComboBoxItems whose Content is the
        /// value. When that cast fails, selectedValue stays an empty string.
        /// </summary>
        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UI_locked == true)
                return;

            ComboBox cb = (ComboBox)sender;
            string selectedValue = "";
            try
            {
                selectedValue = (((ComboBoxItem)cb.SelectedItem).Content).ToString();
            }
            catch { }

            switch (cb.Name)
            {
                case "actionComboColor":
                    string color = "!{\"cmd\":\"color\",\"param\":\"" + selectedValue + "\"}";
                    NetworkHelper.SendString(color);
                    break;
                case "actionComboWb":
                    // Custom white balance also sends the slider's current value, so the camera
                    // receives a temperature together with the mode.
                    if (selectedValue == "custom")
                    {
                        string wb2 = "!{\"cmd\":\"wb\",\"param\":\"" + selectedValue + "\",\"value\":\"" + actionSliderCustomWB.Value.ToString() + "\"}";
                        NetworkHelper.SendString(wb2);
                    }
                    else
                    {
                        string wb = "!{\"cmd\":\"wb\",\"param\":\"" + selectedValue + "\"}";
                        NetworkHelper.SendString(wb);
                    }
                    break;
                case "actionComboVideomode":
                    string videomode = "!{\"cmd\":\"video_mode\",\"param\":\"" + selectedValue + "\"}";
                    NetworkHelper.SendString(videomode);
                    break;
                // The shutter items are plain strings, so the ComboBoxItem cast above failed and
                // the value comes from SelectedValue instead. Quotes are escaped for the JSON
                // string, so the item 8" is sent as "8\"". With no selection, SelectedValue is
                // null, the call throws and nothing is sent.
                case "actionComboShutter":
                    try
                    {
                        selectedValue = cb.SelectedValue.ToString().Replace("\"", "\\\"");
                    }
                    catch
                    {
                        break;
                    }
                    string shutter = "!{\"cmd\":\"shutter\",\"param\":\"" + selectedValue + "\"}";
                    NetworkHelper.SendString(shutter);
                    break;
                case "actionComboISO":
                    string iso = "!{\"cmd\":\"iso\",\"param\":\"" + selectedValue + "\"}";
                    NetworkHelper.SendString(iso);
                    break;
                case "actionComboEV":
                    string ev = "!{\"cmd\":\"ev\",\"param\":\"" + selectedValue + "\"}";
                    NetworkHelper.SendString(ev);
                    break;
                case "ComboVideoEIS":
                    string eis = "!{\"cmd\":\"video_eis\",\"param\":\"" + selectedValue + "\"}";
                    NetworkHelper.SendString(eis);
                    break;
            }

        }

        /// <summary>
        /// Only the custom white-balance slider is handled. Changes from other sliders, and changes
        /// made while UI_locked is set, send nothing.
        /// </summary>
        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UI_locked == true)
                return;
            Slider s = (Slider)sender;
            switch (s.Name)
            {
                case "actionSliderCustomWB":
                    // Rounds the slider value to an Int16, and integer division then drops it to a
                    // multiple of 100. Example: 5678.4 rounds to 5678, dividing by 100 gives 56,
                    // and multiplying by 100 gives 5600, shown as 5600K.
                    int v = Convert.ToInt16(e.NewValue) / 100 * 100;
                    wbCustomValue.Text = v.ToString() + "K";
                    NetworkHelper.SendString("!{\"cmd\":\"wb\",\"param\":\"custom\",\"value\":\"" + v.ToString() + "\"}");
                    break;
            }
        }

        /// <summary>
        /// Runs every 500 ms. While recording, it flips the red dot on each tick, which makes a
        /// one-second blink; otherwise it keeps the dot hidden. It also clears the histogram once
        /// more than 3000 Network.GetTimestamp units have passed since the last histogram packet,
        /// provided at least one packet has arrived.
        /// </summary>
        private void Rectimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (recordActive)
                {
                    if (rec_circle.Visibility == Visibility.Visible)
                        rec_circle.Visibility = Visibility.Hidden;
                    else
                        rec_circle.Visibility = Visibility.Visible;
                }
                else
                {
                    if (rec_circle.Visibility != Visibility.Hidden)
                        rec_circle.Visibility = Visibility.Hidden;
                }

                if (this.histogramTimestamp > 0)
                {
                    if (Network.GetTimestamp() - this.histogramTimestamp > 3000)
                    {
                        histogram.Clear();
                    }
                }
            }));
        }

        /// <summary>
        /// Can be called from any thread, because the change runs synchronously on the dispatcher.
        /// </summary>
        private void ShowMainGrid(bool state)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                this.maingrid.Visibility = state ? Visibility.Visible : Visibility.Collapsed;
            }));
        }


        /// <summary>
        /// Any visibility change, whether to shown or hidden, closes the settings window.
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
        /// Stops and disposes the blink timer and detaches from the static joystick event, so that
        /// event no longer calls into this control. Unloaded calls this, and a repeat call skips
        /// the timer because it has been set to null.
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
        }

        public void ShowAutoMovementStatus(bool state, byte index, byte total, byte nearest)
        {
        }


        /// <summary>
        /// Drag to steer: the pointer's offset from the drag start becomes pan and tilt speeds. The
        /// right-hand control block is excluded, and moving the pointer into it ends any drag with
        /// a zero command.
        /// </summary>
        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
            if (sidePanel != null)
            {
                if (X > Status.overlay.Width - sidePanel.size)
                    sidePanel.Show();
                else
                    sidePanel.Hide();
            }

            // The pointer is over ControlBlockRight when X is greater than the overlay width minus
            // the block's actual width.
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                if (this.startX != 0 || this.startY != 0)
                    NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
                this.startX = 0;
                this.startY = 0;
                return;
            }

            if (button == 0)
                return;

            // There is no drag anchor yet, as happens after a press over the control block.
            if (this.startX == 0 || this.startY == 0)
                return;

            // The offset is scaled by 0.5 / 200 and clamped to ±0.5, so 200 pixels reaches full
            // speed. Example: with a start X of 100 and a current X of 180, dx is 0.2 and pan is
            // (Int16)(0.2 * 65535) = 13107. At 300 or beyond, dx is 0.5 and pan is 32767. Tilt
            // uses -dy, so dragging upward gives a positive value.
            double dx = ((X - this.startX) * 0.5 / 200);
            double dy = ((Y - this.startY) * 0.5 / 200);
            if (dx > 0.5) dx = 0.5;
            if (dx < -0.5) dx = -0.5;
            if (dy > 0.5) dy = 0.5;
            if (dy < -0.5) dy = -0.5;
            Int16 value1 = (Int16)(dx * 65535);
            Int16 value2 = (Int16)(-dy * 65535);
            // Sends only when a value has changed, so moves smaller than one step don't repeat the
            // same command.
            if (this.prev_value1 != value1 || this.prev_value2 != value2)
            {
                this.prev_value1 = value1;
                this.prev_value2 = value2;
                NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
            }
        }

        /// <summary>
        /// Any press first closes an open settings window. A press over the control block clears
        /// the anchor. Elsewhere, the first press of a drag sets the anchor and later presses leave
        /// it unchanged.
        /// </summary>
        public void onMouseDownUniversal(int X, int Y, uint button)
        {
            if (settingsWindow != null)
                ToggleSettingsWindow();

            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                this.startX = 0;
                this.startY = 0;
                return;
            }

            if (this.startX == 0)
                this.startX = X;
            if (this.startY == 0)
                this.startY = Y;
        }

        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                if (this.startX != 0 || this.startY != 0)
                    NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
                this.startX = 0;
                this.startY = 0;
                return;
            }

            // Releasing the button ends the drag and sends zero pan and tilt so the gimbal stops.
            // A release over the right-hand block returns early and sends a stop only if a drag
            // was active.
            this.startX = 0;
            this.startY = 0;
            NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
        }

        public void onMouseWheelUniversal(int Rotation)
        {
            // One wheel notch of 120 maps to 32767, the Int16 maximum. Rotations beyond one notch
            // in a single event are held at full speed.
            Int16 value1 = (Int16)Math.Max(-32767, Math.Min(32767, (Rotation / 120.0) * 32767));
            // Example: a Rotation of 60 gives 0.5 * 32767 = 16383.5, which is cast to 16383, and
            // -240 is held at -32767. The value goes in the fifth argument, with pan and tilt sent
            // as zero.
            NetworkHelper.SendBinaryCommand(5, 0, 0, 0, value1);
        }


        /// <summary>
        /// A movement key sets a fixed 10% speed on one axis when pressed and zero when released.
        /// Auto-repeat events are ignored, so each press sends one start and each release sends one
        /// stop. Both stored speeds are sent: 0.1 becomes (short)(0.1 * 65535) = 6553 on its axis,
        /// while the other axis keeps its value.
        /// </summary>
        public void ParseKey(CustomKey key, KeyEventArgs args)
        {
            short x, y;
            switch (key)
            {
                case CustomKey.MOVE_LEFT:
                    if (args.IsRepeat) break;
                    if (args.IsDown)
                        pan_speed_keyboard = -0.1;
                    else
                        pan_speed_keyboard = 0;

                    x = (short)(pan_speed_keyboard * 65535);
                    y = (short)(tilt_speed_keyboard * 65535);
                    NetworkHelper.SendBinaryCommand(5, 0, x, y, 0);
                    break;

                case CustomKey.MOVE_RIGHT:
                    if (args.IsRepeat) break;
                    if (args.IsDown)
                        pan_speed_keyboard = 0.1;
                    else
                        pan_speed_keyboard = 0;

                    x = (short)(pan_speed_keyboard * 65535);
                    y = (short)(tilt_speed_keyboard * 65535);
                    NetworkHelper.SendBinaryCommand(5, 0, x, y, 0);
                    break;

                case CustomKey.MOVE_UP:
                    if (args.IsRepeat) break;
                    if (args.IsDown)
                        tilt_speed_keyboard = 0.1;
                    else
                        tilt_speed_keyboard = 0;

                    x = (short)(pan_speed_keyboard * 65535);
                    y = (short)(tilt_speed_keyboard * 65535);
                    NetworkHelper.SendBinaryCommand(5, 0, x, y, 0);
                    break;

                case CustomKey.MOVE_DOWN:
                    if (args.IsRepeat) break;
                    if (args.IsDown)
                        tilt_speed_keyboard = -0.1;
                    else
                        tilt_speed_keyboard = 0;

                    x = (short)(pan_speed_keyboard * 65535);
                    y = (short)(tilt_speed_keyboard * 65535);
                    NetworkHelper.SendBinaryCommand(5, 0, x, y, 0);
                    break;
                // Toggles recording according to recordActive in video mode and takes a shot in
                // photo mode. With any other camera_mode, nothing is sent.
                case CustomKey.REC_SHOT:
                    if (args.IsRepeat) break;

                    switch (camera_mode)
                    {
                        case "video":
                            if (recordActive)
                                NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}");
                            else
                                NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}");
                            break;
                        case "photo":
                            NetworkHelper.SendString("!{\"cmd\":\"shot\"}");
                            break;
                    }
                    break;
                // Requests the other mode. The UI switches only when telemetry reports the new
                // camera_mode.
                case CustomKey.PHOTO_VIDEO:
                    if (args.IsRepeat) break;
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
                case CustomKey.ZOOM_IN:
                    break;
                case CustomKey.ZOOM_OUT:
                    break;
            }
        }

        /// <summary>
        /// Joystick triggers act on press only (state true) and mirror the REC_SHOT and mode-toggle
        /// keys, adding a quick overlay message that names the action. The handler is attached in
        /// the constructor and removed in Close.
        /// </summary>
        private void Joystick_onTriggerChanged(int id, bool state)
        {
            switch (id)
            {
                case (int)Joystick.Triggers.CAMERA_MODE_TOGGLE:
                    if (state)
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
                    if (state)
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
            }
        }
    }
}
