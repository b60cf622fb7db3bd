/*
 * Drives a camera panel for a remote camera link. Text and binary telemetry come in through Parse
 * and ParseBinary, are marshalled to the WPF dispatcher, and update labels, buttons, the focus
 * overlay, the histogram and an optional settings window. User actions flow the other way:
 * buttons, combo boxes, sliders, mouse drags on the video and movement keys become JSON-like
 * strings or binary commands sent through NetworkHelper. UI_locked is shared between the parsers
 * and the input handlers so that values written from telemetry are not echoed back as commands.
 * recordActive, camera_mode and mouseMoveType carry state between telemetry, the blink timer, key
 * handling and mouse handling, and Close must run on unload to stop both timers.
 */
using System;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Globalization;

namespace TalroLix.CameraControl
{
    public partial class DJI_Phantom4 : UserControl, CameraControlInterface
    {
        /// <summary>
        /// Modes for reading mouse input. The mouse handlers here act on only two of them: RELATIVE
        /// (drag to move) and SET_FOCUS (the next click picks a focus point). Every other value
        /// falls through unhandled.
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
        /// Values of the second byte (data[1]) of a binary packet, which select the layout
        /// ParseBinary decodes.
        /// </summary>
        public enum TelemetryTypes
        {
            BINARY_TELEMETRY1 = 0x00,
            BINARY_TELEMETRY2 = 0x01
        }
        /// <summary>
        /// Forces "." as the decimal separator, so the voltage text and the focus point coordinates
        /// sent to the camera are formatted the same under any UI culture.
        /// </summary>
        NumberFormatInfo nfi = new NumberFormatInfo();
        /// <summary>
        /// Fires every 500 ms on a thread-pool thread to blink the record dot and expire stale
        /// histograms. Close stops and disposes it.
        /// </summary>
        private System.Timers.Timer rectimer;
        /// <summary>
        /// Blinks the focus rectangle every 100 ms while focusing is reported in progress. It is
        /// started and stopped only from ShowFocusing and from the MF branch of ParseBinary.
        /// </summary>
        private DispatcherTimer focusTimer;
        /// <summary>
        /// While true, ActionComboSelectionChanged and ActionSlider_ValueChanged ignore changes, so
        /// controls updated from telemetry or during setup send no commands. It starts true and
        /// stays true until the control has loaded.
        /// </summary>
        bool UI_locked = true;
        public PlayerWindow player;
        /// <summary>
        /// Last mode reported by text telemetry, either "video" or "photo". ParseKey uses it to
        /// choose between record and shot, and any other value makes those keys do nothing.
        /// </summary>
        string camera_mode = "";
        /// <summary>
        /// Plain strings placed in actionComboShutter at load. Parse selects an entry after
        /// stripping "1/" from "shutter_set", so a telemetry value must match one of these strings
        /// exactly for a selection to appear.
        /// </summary>
        public string[] ShutterOptions = new string[] { "30", "25\"", "20\"", "15\"", "10\"", "9\"", "8\"", "7\"", "6\"", "5\"", "4\"", "3.2\"", "3\"", "2.5\"", "2\"", "1.6\"", "1.3\"", "1\"", "1.25", "1.67", "2", "2.5", "3", "4", "5", "6.25", "8", "10", "12.5", "15", "20", "25", "30", "40", "50", "60", "80", "100", "120", "160", "200", "240", "320", "400", "500", "640", "800", "1000", "1250", "1600", "2000", "2500", "3200", "4000", "5000", "6400", "8000" };
        /// <summary>
        /// Current mouse interpretation. af_set_button switches it to SET_FOCUS, and the next mouse
        /// down switches it back to RELATIVE.
        /// </summary>
        MoveType mouseMoveType = MoveType.RELATIVE;
        MoveType prevMouseMoveType = MoveType.RELATIVE;
        /// <summary>
        /// Non-null only while the settings window is open. ToggleSettingsWindow,
        /// SettingsWindow_onClosed and UserControl_IsVisibleChanged keep it in step with the
        /// window, and Parse forwards some keys to it through null-conditional calls.
        /// </summary>
        DJI_Phantom4_SettingsWindow settingsWindow;
        Histogram histogram;
        /// <summary>
        /// Timestamp of the last histogram packet. It stays 0 until the first packet arrives, which
        /// keeps Rectimer_Elapsed from clearing a histogram that never received data.
        /// </summary>
        double histogramTimestamp;
        PanelControl sidePanel;

        /// <summary>
        /// Keeps the player window so the handlers can change its cursor and so it can own the
        /// settings window.
        /// </summary>
        public DJI_Phantom4(PlayerWindow player)
        {
            this.player = player;

            InitializeComponent();
            // Must follow InitializeComponent, because histogram_grid and its declared Width and
            // Height come from the XAML.
            histogram = new Histogram(histogram_grid.Width, histogram_grid.Height);
            histogram_grid.Children.Add(histogram);

            // The record timer starts at once, before the control loads; its handler touches
            // controls only through the dispatcher.
            rectimer = new System.Timers.Timer(500);
            rectimer.Elapsed += Rectimer_Elapsed;
            rectimer.Start();

            // Created but not started here; ShowFocusing starts it when the focusing bit is set.
            focusTimer = new DispatcherTimer();
            focusTimer.Tick += FocusTimer_Tick;
            focusTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            nfi.NumberDecimalSeparator = ".";

            // Wraps ControlBlockRight as a vertical panel that onMouseMoveUniversal shows or hides
            // depending on the pointer's distance from the right edge.
            sidePanel = new PanelControl(PanelControl.Type.Vertical, 120, 20, ControlBlockRight);
            sidePanel.donthide = false;
        }

        /// <summary>
        /// Fills the shutter combo under UI_locked, then unlocks the input handlers for the first
        /// time. The SizeAll cursor matches the default RELATIVE drag mode.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UI_locked = true;
            foreach (string opt in ShutterOptions)
            {
                actionComboShutter.Items.Add(opt);
            }
            UI_locked = false;

            player.Cursor = Cursors.SizeAll;
        }
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stops both timers when the control leaves the visual tree.
            Close();
        }
        private void FocusTimer_Tick(object sender, EventArgs e)
        {
            // Flips the rectangle between Visible and Hidden on each tick, which produces the 100
            // ms blink while focusing is active.
            if (focus_point_rect.Visibility == Visibility.Visible)
            {
                focus_point_rect.Visibility = Visibility.Hidden;
            }
            else
            {
                focus_point_rect.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Text telemetry is an ASCII payload of comma-separated key=value pairs. For example,
        /// "camera_mode=video,battery_level=14" shows the video blocks and paints "14%" in red.
        /// Keys that are not listed below are skipped.
        /// </summary>
        public void Parse(byte[] data)
        {
            if (data == null)
            {
                return;
            }
            if (data.Length == 0)
            {
                return;
            }

            // The telemetry timestamp is refreshed for any non-empty payload, even when no pair is
            // recognized.
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            // Dispatcher.Invoke blocks until the UI thread has applied every update below.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Locks the combo handlers so selections set from telemetry below are not sent
                // back to the camera through ActionComboSelectionChanged.
                UI_locked = true;
                foreach (string info in Encoding.ASCII.GetString(data).Split(new char[] { ',' }))
                {
                    if (!string.IsNullOrEmpty(info))
                    {
                        // "sd=" splits into "sd" and an empty value, which still passes the length
                        // check. Pairs without '=' are skipped, and for "a=b=c" only "b" is kept
                        // as the value.
                        string[] arr = info?.Split(new char[] { '=' });
                        if (arr.Length < 2)
                        {
                            continue;
                        }
                        string key = arr[0];
                        string value = arr[1];

                        switch (key)
                        {
                            case "camera_model":
                                value_camera_model.Text = value;
                                break;

                            case "camera_mode":
                                // The mode is also stored for ParseKey. Any value other than
                                // "video" or "photo" hides both info blocks and both button rows
                                // and dims both mode icons.
                                value_cameramode.Text = value;
                                camera_mode = value;
                                block_videoinfo.Visibility = (value == "video" ? Visibility.Visible : Visibility.Collapsed);
                                block_photoinfo.Visibility = (value == "photo" ? Visibility.Visible : Visibility.Collapsed);
                                camera_mode_video.Opacity = (value == "video" ? 1.0 : 0.3);
                                camera_mode_photo.Opacity = (value == "photo" ? 1.0 : 0.3);
                                shot_buttons.Visibility = (value == "photo" ? Visibility.Visible : Visibility.Collapsed);
                                rec_buttons.Visibility = (value == "video" ? Visibility.Visible : Visibility.Collapsed);
                                break;

                            case "sd":
                                value_sdfree.Text = value;
                                // An empty value (the payload had "sd=" with nothing after it)
                                // switches to the no-card message and hides the free-space text.
                                if (value == "")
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
                                value_photoleft.Text = value;
                                break;

                            case "rec_time_left":
                                value_rectimeleft.Text = value;
                                break;

                            case "rec_time":
                                {
                                    // The recording time is shown in two places; the second copy
                                    // is made visible only while recordActive is true, which
                                    // ParseBinary sets from the binary record state.
                                    value_rectime.Text = value;
                                    value_rectime2.Text = value;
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
                                }
                                break;

                            case "rec_state":
                                value_recstate.Text = value;
                                break;

                            case "voltage":
                                // Voltage arrives in thousandths: "12600" becomes 12.600 and is
                                // shown as "12.6V". Unparsable or zero input leaves 0, which
                                // collapses the label.
                                ushort u_voltage = 0;
                                try { u_voltage = Convert.ToUInt16(value); } catch { }
                                double voltage = u_voltage / 1000.0;
                                value_batteryvoltage.Text = voltage.ToString("F1", nfi) + "V";
                                value_batteryvoltage.Visibility = u_voltage > 0 ? Visibility.Visible : Visibility.Collapsed;
                                break;

                            case "current":
                                short current = 0;
                                try { current = Convert.ToInt16(value); } catch { }
                                value_batteryvoltage.ToolTip = value + "mA";
                                break;

                            case "battery_level":
                                // Unparsable text leaves 0. Any level of 15 or below, including
                                // that 0, turns the text red. The reference comparison avoids
                                // reassigning the same brush on every packet.
                                ushort battery_level = 0;
                                try { battery_level = Convert.ToUInt16(value); } catch { }
                                if (battery_level <= 15)
                                {
                                    if (value_batterylevel.Foreground != Brushes.Red)
                                    {
                                        value_batterylevel.Foreground = Brushes.Red;
                                    }
                                }
                                else
                                {
                                    if (value_batterylevel.Foreground != Brushes.White)
                                    {
                                        value_batterylevel.Foreground = Brushes.White;
                                    }
                                }
                                value_batterylevel.Text = value + "%";
                                break;

                            case "battery_temp":
                                // A value of "0.0" is ignored and leaves the previous temperature
                                // on screen.
                                if (value != "0.0")
                                {
                                    value_batterytemp.Text = value + "C";
                                }
                                break;

                            case "shot_mode":
                                value_photomode.Text = value;
                                // The null-conditional call forwards values only while the
                                // settings window is open. "format", "ratio", "video_std" and
                                // "antiflicker" are only forwarded this way and are not shown on
                                // this panel.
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
                                // A value of "1" turns the label yellow; anything else, including
                                // unparsable text, turns it gray.
                                byte ae = 0;
                                try { ae = Convert.ToByte(value); } catch { }
                                if (ae == 1)
                                {
                                    if (value_ae.Foreground != Brushes.Yellow)
                                    {
                                        value_ae.Foreground = Brushes.Yellow;
                                    }
                                }
                                else
                                {
                                    if (value_ae.Foreground != Brushes.Gray)
                                    {
                                        value_ae.Foreground = Brushes.Gray;
                                    }
                                }
                                break;

                            case "aperture":
                                value_aperture.Text = value;
                                Common.SetComboValue(actionComboAperture, value);
                                break;

                            case "shutter":
                                value_shutter.Text = value;
                                break;

                            case "shutter_set":
                                // For example, "1/500 " becomes "500", which matches a
                                // ShutterOptions entry. With plain string items, SelectedValue is
                                // the item itself. Setting it raises SelectionChanged, which
                                // UI_locked suppresses.
                                string shut = value;
                                shut = shut.Replace("1/", "");
                                shut = shut.Trim();
                                actionComboShutter.SelectedValue = shut;
                                break;

                            case "iso":
                                value_iso.Text = value;
                                break;

                            case "iso_set":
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
                }
                // Unlocks only after every pair in the payload has been applied.
                UI_locked = false;
            });
        }
        /// <summary>
        /// Binary telemetry: data[1] selects the layout and data[0] is not read. Two-byte fields
        /// are little-endian, so the low byte comes first.
        /// </summary>
        public void ParseBinary(byte[] data)
        {
            if (data == null || data.Length < 2)
            {
                return;
            }
            // Refreshed before the layout is checked, so a too-short TELEMETRY1 packet still
            // counts as telemetry received.
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();
            switch (data[1])
            {
                case (byte)TelemetryTypes.BINARY_TELEMETRY1:
                    {
                        // This layout reads up to index 24, so packets shorter than 25 bytes are
                        // dropped.
                        if (data.Length < 25)
                        {
                            break;
                        }
                        byte mode = data[2];

                        // Signed tenths. Bytes 0x2C,0x01 give 300, shown as 30.0. Bytes 0xFF,0xFF
                        // cast to short give -1, shown as -0.1.
                        short pi = (short)(data[3] + (data[4] << 8));
                        short ti = (short)(data[5] + (data[6] << 8));
                        short di = (short)(data[7] + (data[8] << 8));

                        Status.current_pan = ((double)pi) / 10;
                        Status.current_tilt = ((double)ti) / 10;
                        Status.current_dutch = ((double)di) / 10;

                        byte state = data[9];
                        byte recording_by = data[10];
                        byte camera_state = data[11];

                        bool shot_makes = false;
                        bool shot_busy = false;

                        string rec_state_message = "";
                        // Reset on every packet, so the status block hides once no photo or record
                        // condition is set.
                        photoStatusShow = false;

                        //camera_state
                        if (((camera_state >> 3) & 0x01) == 0)
                        {
                            // A clear bit 3 in camera_state marks the camera busy. Later checks
                            // may overwrite the message.
                            shot_busy = true;
                            rec_state_message = "BUSY";
                            photoStatusShow = true;
                        }

                        //state
                        byte rec_state = (byte)((state >> 6) & 0x03);
                        // Bit 3 of state marks a shot in progress and overrides "BUSY". The record
                        // state comes from bits 6-7; for example, state 0x80 gives 2, shown as
                        // "REC".
                        if (((state >> 3) & 0x01) == 1)
                        {
                            shot_makes = true;
                            shot_busy = true;
                            rec_state_message = "SHOT";
                            photoStatusShow = true;
                        }
                        //state
                        switch (rec_state)
                        {
                            // Any nonzero record state overrides the photo messages. For example,
                            // state 0xC8 has bit 3 set and record state 3, so the message ends as
                            // "REC stopping" and both show flags are true.
                            case 0x01:
                                rec_state_message = "REC starting";
                                recordActive = false;
                                recordStatusShow = true;
                                break;
                            case 0x02:
                                rec_state_message = "REC";
                                recordActive = true;
                                recordStatusShow = true;
                                break;
                            case 0x03:
                                rec_state_message = "REC stopping";
                                recordActive = false;
                                recordStatusShow = true;
                                break;
                            default:
                                // Record state 0 clears recordActive, so Rectimer_Elapsed stops
                                // the dot blinking on its next tick.
                                recordStatusShow = false;
                                recordActive = false;
                                break;
                        }

                        //Camera focus state
                        bool focus_available = data[12] == 1;
                        // Bytes 12-24 carry focus availability, a type code, state, the total and
                        // current focus positions, the focus point x and y in thousandths of the
                        // frame, and the focusing bits that are handed to ShowFocusing.
                        byte focus_type = data[13];
                        byte focus_state = data[14];
                        ushort focus_total = (ushort)(data[15] + (data[16] << 8));
                        ushort focus_value = (ushort)(data[17] + (data[18] << 8));
                        double focus_x = (ushort)(data[19] + (data[20] << 8));
                        double focus_y = (ushort)(data[21] + (data[22] << 8));
                        byte focusing = data[23];
                        byte spare = data[24];

                        // Current position as a truncated percentage of focus_total; for example,
                        // 250 of 1000 gives 25. The result is displayed only in MF mode.
                        int focus_percentage = (int)((((float)focus_value / (float)focus_total) * 100));

                        string focus_type_str = "";
                        // Two codes map to each of MF, AFS and AFC. Any other code gives an empty
                        // string, which leaves all three type buttons white.
                        switch (focus_type)
                        {
                            case 0x84:
                                focus_type_str = "MF";
                                break;
                            case 0x85:
                                focus_type_str = "AFS";
                                break;
                            case 0x86:
                                focus_type_str = "AFC";
                                break;
                            case 0xA0:
                                focus_type_str = "MF";
                                break;
                            case 0xA5:
                                focus_type_str = "AFS";
                                break;
                            case 0xA6:
                                focus_type_str = "AFC";
                                break;
                            default:
                                focus_type_str = "";
                                break;
                        }

                        // All values are decoded off the dispatcher; only the control writes run
                        // inside Invoke.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            value_pan.Text = Status.current_pan.ToString("F1", Status.nfi);
                            value_tilt.Text = Status.current_tilt.ToString("F1", Status.nfi);
                            value_dutch.Text = Status.current_dutch.ToString("F1", Status.nfi);

                            // The record button shows the stop image while recording and the start
                            // image otherwise.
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

                            // Busy hides the shot button behind the busy image. A shot in progress
                            // also sets shot_busy, so it takes this branch.
                            if (shot_busy)
                            {
                                shot_busy_image.Visibility = Visibility.Visible;
                                shot_image.Visibility = Visibility.Hidden;
                            }
                            else
                            {
                                shot_busy_image.Visibility = Visibility.Hidden;
                                if (shot_makes)
                                {
                                    shot_image.Visibility = Visibility.Collapsed;
                                }
                                else
                                {
                                    shot_image.Visibility = Visibility.Visible;
                                }
                            }

                            // The status block hides only when neither a photo message nor a
                            // record message is pending.
                            if (recordStatusShow || photoStatusShow)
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
                            value_recstate.Text = rec_state_message;

                            // When focus_available is false, the focus texts, the AF button and
                            // the focus block keep their last state, while the type-button
                            // highlight below still updates.
                            if (focus_available)
                            {
                                focus_type_message.Text = focus_type_str;
                                // MF shows the position and the focus block, hides the AF point
                                // button and stops any blink. The AF types show the AF point
                                // button instead.
                                if (focus_type_str == "MF")
                                {
                                    focus_percentage_message.Text = focus_percentage.ToString() + "%";
                                    af_set_button.Visibility = Visibility.Hidden;

                                    focusTimer?.Stop();
                                    focus_point_rect.Visibility = Visibility.Hidden;
                                    focus_block.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    focus_percentage_message.Text = "";
                                    af_set_button.Visibility = Visibility.Visible;
                                    focus_block.Visibility = Visibility.Hidden;
                                }
                            }
                            // All three buttons are reset to white, then the active type is
                            // highlighted in yellow.
                            mf_button.Foreground = afs_button.Foreground = afc_button.Foreground = Brushes.White;
                            switch (focus_type_str)
                            {
                                case "MF":
                                    mf_button.Foreground = Brushes.Yellow;
                                    break;
                                case "AFS":
                                    afs_button.Foreground = Brushes.Yellow;
                                    break;
                                case "AFC":
                                    afc_button.Foreground = Brushes.Yellow;
                                    break;
                            }

                            // Focus point coordinates arrive in thousandths; for example, x=500
                            // centres the rectangle at half the control width.
                            ShowFocusPoint(focus_x / (double)1000, focus_y / (double)1000);
                            ShowFocusing(focusing);
                        });
                    }
                    break;

                case (byte)TelemetryTypes.BINARY_TELEMETRY2:
                    {
                        // TELEMETRY2 carries histogram data. The histogram receives the whole
                        // packet plus a length 15 bytes shorter than it; for example, 271 bytes
                        // give 256. Packets under 15 bytes are dropped.
                        int histogramLength = data.Length - 2 - 10 - 3;
                        if (histogramLength < 0)
                        {
                            break;
                        }
                        // Recorded so that Rectimer_Elapsed can clear the histogram when these
                        // packets stop arriving.
                        histogramTimestamp = Network.GetTimestamp();
                        histogram?.SetHistagram(data, histogramLength);
                        histogram?.DrawLayer();
                    }
                    break;
            }
        }

        /// <summary>
        /// Converts fractions of the control size to pixels and centres focus_point_rect there
        /// through its top-left margin. For example, 0.25 of a 1920-wide control with a 100-wide
        /// rectangle gives a left margin of 430. Exceptions from the assignment are swallowed, and
        /// the rectangle stays where it was.
        /// </summary>
        public void ShowFocusPoint(double x_percentage, double y_percentage)
        {
            double x = this.ActualWidth * x_percentage;
            double y = this.ActualHeight * y_percentage;
            try
            {
                focus_point_rect.Margin = new Thickness(x - (focus_point_rect.Width / 2), y - (focus_point_rect.Height / 2), 0, 0);
            }
            catch { }
        }

        /// <summary>
        /// Last focusing byte applied. Repeated packets with the same value return early, so the
        /// blink timer is not restarted on every frame.
        /// </summary>
        byte focusing_prev_state = 0;
        public void ShowFocusing(byte state)
        {
            if (focusing_prev_state == state)
            {
                return;
            }
            focusing_prev_state = state;

            // Nonzero bits 1-2 paint the label and the focus frame red; otherwise they are light
            // green. For example, 0x03 gives red and blinking, 0x01 gives green and blinking, and
            // 0x00 gives green and hidden.
            if (((state >> 1) & 0x03) != 0)
            {
                fplabel.Foreground = fpr1.Stroke = fpl1.Stroke = fpl2.Stroke = fpl3.Stroke = fpl4.Stroke = Brushes.Red;
            }
            else
            {
                fplabel.Foreground = fpr1.Stroke = fpl1.Stroke = fpl2.Stroke = fpl3.Stroke = fpl4.Stroke = Brushes.LightGreen;
            }

            // A clear bit 0 stops the blink and hides the rectangle; a set bit 0 starts the blink
            // timer.
            if ((state & 1) == 0)
            {
                focusTimer?.Stop();
                focus_point_rect.Visibility = Visibility.Hidden;
            }
            else
            {
                if ((state & 1) == 1)
                {
                    focusTimer?.Start();
                }
                else
                {
                    focusTimer?.Stop();
                    focus_point_rect.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Image buttons are told apart by their XAML Name. Each sends a fixed command string, and
        /// the images change only when later telemetry reports the new state.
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
        /// Opens the settings window, or closes it if it is already open.
        /// </summary>
        public void ShowCameraSettings()
        {
            ToggleSettingsWindow();
        }
        /// <summary>
        /// Either creates, owns and shows the window, or closes it and clears the field. onClosed
        /// also clears the field when the window is closed on its own, so the next call creates a
        /// fresh window.
        /// </summary>
        void ToggleSettingsWindow()
        {
            if (settingsWindow == null)
            {
                settingsWindow = new DJI_Phantom4_SettingsWindow();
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
            // The three type buttons send the focus type directly. af_set_button arms SET_FOCUS so
            // the next mouse down on the video sends a focus point, and the cross cursor marks the
            // armed state.
            switch (((Button)sender).Name)
            {
                case "mf_button":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"type\",\"value\":\"mf\"}");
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
            }
        }

        //Option actions
        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Shared handler for every action combo, told apart by Name. It returns while
            // UI_locked so that selections made by telemetry or setup are not sent.
            if (UI_locked)
            {
                return;
            }

            ComboBox combo = (ComboBox)sender;
            string value = "";
            try
            {
                // Reads the content of a ComboBoxItem. For a combo holding plain strings the cast
                // throws and value stays empty, which is why the shutter case reads SelectedValue
                // instead.
                value = ((ComboBoxItem)combo.SelectedItem).Content.ToString();
            }
            catch { }

            string command;
            switch (combo.Name)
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
                    // Custom white balance also sends the slider's current value; the other modes
                    // send only the mode name.
                    if (value == "custom")
                    {
                        command = "!{\"cmd\":\"wb\",\"param\":\"" + value + "\",\"value\":\"" + actionSliderCustomWB.Value.ToString() + "\"}";
                    }
                    else
                    {
                        command = "!{\"cmd\":\"wb\",\"param\":\"" + value + "\"}";
                    }
                    NetworkHelper.SendString(command);
                    break;

                case "actionComboVideomode":
                    command = "!{\"cmd\":\"video_mode\",\"param\":\"" + value + "\"}";
                    NetworkHelper.SendString(command);
                    break;

                case "actionComboShutter":
                    try { value = combo.SelectedValue.ToString(); } catch { }
                    command = "!{\"cmd\":\"shutter\",\"param\":\"" + value + "\"}";
                    NetworkHelper.SendString(command);
                    break;

                case "actionComboAperture":
                    command = "!{\"cmd\":\"aperture\",\"param\":\"" + value + "\"}";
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
            }
        }
        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Uses the same lock as the combos, so slider positions set while the lock is held are
            // not sent.
            if (UI_locked)
            {
                return;
            }

            switch (((Slider)sender).Name)
            {
                case "actionSliderCustomWB":
                    {
                        // Convert.ToInt16 rounds the double, then integer division truncates to
                        // whole hundreds; for example, 5678 gives 56, then 5600.
                        int value = Convert.ToInt16(e.NewValue) / 100 * 100;
                        wbCustomValue.Text = value.ToString() + "K";
                        NetworkHelper.SendString("!{\"cmd\":\"wb\",\"param\":\"custom\",\"value\":\"" + value.ToString() + "\"}");
                    }
                    break;
                case "mf_slider":
                    {
                        int value = Convert.ToInt16(e.NewValue);
                        NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"manual\",\"value\":\"" + value.ToString() + "\"}");
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so all UI work goes through the dispatcher. While
        /// recording, each 500 ms tick flips the dot, giving a one-second blink cycle.
        /// </summary>
        private void Rectimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (recordActive)
                {
                    rec_circle.Visibility = rec_circle.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                }
                else
                {
                    if (rec_circle.Visibility != Visibility.Collapsed)
                    {
                        rec_circle.Visibility = Visibility.Hidden;
                    }
                }

                // Clears the histogram once more than 3000 units of Network.GetTimestamp pass
                // without a histogram packet. histogramTimestamp is not reset, so the clear
                // repeats on every tick until packets resume.
                if (histogramTimestamp > 0)
                {
                    if (Network.GetTimestamp() - histogramTimestamp > 3000)
                    {
                        histogram.Clear();
                    }
                }
            });
        }

        /// <summary>
        /// Shows or collapses maingrid from any thread by going through the dispatcher.
        /// </summary>
        private void ShowMainGrid(bool state)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                maingrid.Visibility = state ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Converts seconds to hh:mm:ss with at least two digits per field; for example, 3725 gives
        /// "01:02:05". Hours do not wrap, so 90000 gives "25:00:00".
        /// </summary>
        public static string makeTime(ulong value)
        {
            ulong hours = value / 3600;
            ulong minutes = (value - 3600 * hours) / 60;
            ulong seconds = (value - 3600 * hours - 60 * minutes);
            string result = (hours < 10 ? "0" + hours.ToString() : hours.ToString()) + ":" +
                    (minutes < 10 ? "0" + minutes.ToString() : minutes.ToString()) + ":" +
                    (seconds < 10 ? "0" + seconds.ToString() : seconds.ToString());
            return result;
        }

        /// <summary>
        /// Any visibility change of this control, whether shown or hidden, closes an open settings
        /// window.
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
        /// Stops both timers and releases them. The null checks let Close run more than once, and
        /// the null-conditional calls in ShowFocusing and ParseBinary tolerate the released focus
        /// timer.
        /// </summary>
        public void Close()
        {
            if (rectimer != null)
            {
                rectimer.Stop();
                rectimer.Dispose();
                rectimer = null;
            }
            if (focusTimer != null)
            {
                focusTimer.Stop();
                focusTimer = null;
            }
        }
        public void ShowAutoMovementStatus(bool state, byte index, byte total, byte nearest)
        {

        }

        //direct control

        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
            // Shows the side panel while the pointer is within sidePanel.size of the overlay's
            // right edge and hides it otherwise, whatever the mouse mode.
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
                    {
                        // When the pointer is over the right control block, the drag anchor is
                        // forgotten, so a drag there does not move the camera.
                        if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
                        {
                            startX = 0;
                            startY = 0;
                            return;
                        }

                        if ((button > 0))
                        {
                            // Zero start coordinates mean no anchor. onMouseDownUniversal must
                            // have set both before any movement is computed.
                            if ((startX != 0) && (startY != 0))
                            {
                                //здесь считаем сдвиг

                                double dX = (X - startX) * 0.5 / 200;
                                double dY = (Y - startY) * 0.5 / 200;

                                // The offset from the press point is scaled by 0.5/200, so a 200
                                // px drag gives 0.5, and the result is clamped to ±0.5. For
                                // example, 100 px right gives 0.25, which becomes 16383. Y is
                                // negated so an upward drag gives a positive second value, and
                                // ±0.5 truncates to ±32767, inside short range.
                                if (dX > 0.5)
                                {
                                    dX = 0.5;
                                }
                                if (dX < -0.5)
                                {
                                    dX = -0.5;
                                }
                                if (dY > 0.5)
                                {
                                    dY = 0.5;
                                }
                                if (dY < -0.5)
                                {
                                    dY = -0.5;
                                }

                                short value1 = (short)(dX * (double)65535);
                                short value2 = (short)(-dY * (double)65535);

                                // Only changed values are sent, so holding the mouse still does
                                // not repeat the command.
                                if ((prev_value1 != value1) || (prev_value2 != value2))
                                {
                                    prev_value1 = value1;
                                    prev_value2 = value2;
                                    NetworkHelper.SendBinaryCommand(0x05, 0, value1, value2, 0);
                                }
                            }
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// Any click first closes an open settings window. In RELATIVE mode the click sets the drag
        /// anchor once; in SET_FOCUS it sends the click as fractions of the control size and
        /// returns to RELATIVE.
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
                    {
                        if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
                        {
                            startX = 0;
                            startY = 0;
                            return;
                        }

                        if (startX == 0)
                        {
                            startX = X;
                        }
                        if (startY == 0)
                        {
                            startY = Y;
                        }
                    }
                    break;

                case MoveType.SET_FOCUS:
                    {
                        mouseMoveType = MoveType.RELATIVE;
                        player.Cursor = Cursors.SizeAll;

                        // For example, X=480 on a 1920-wide control gives 0.25, sent as
                        // "0.250000"; nfi keeps '.' as the separator.
                        double x_percentage = X / this.ActualWidth;
                        double y_percentage = Y / this.ActualHeight;
                        string xStr = x_percentage.ToString("F6", nfi);
                        string yStr = y_percentage.ToString("F6", nfi);

                        NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"point\",\"value\":\"" + xStr + "\",\"value2\":\"" + yStr + "\"}");
                    }
                    break;
            }
        }
        /// <summary>
        /// Every release clears the anchor and sends the binary command with zero values, whatever
        /// the mode, so any drag-driven movement ends.
        /// </summary>
        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            startX = 0;
            startY = 0;

            NetworkHelper.SendBinaryCommand(0x05, 0, 0, 0, 0);
        }
        public void onMouseWheelUniversal(int Rotation)
        {
        }

        /// <summary>
        /// Drag anchor in the same coordinates the mouse handlers receive; 0 means no anchor is
        /// set.
        /// </summary>
        double startX;
        double startY;
        /// <summary>
        /// Last values sent during a drag, used to suppress repeated sends.
        /// </summary>
        short prev_value1 = 0;
        short prev_value2 = 0;

        /// <summary>
        /// Keyboard speeds are kept per axis, so a pan key and a tilt key held together are sent in
        /// one command.
        /// </summary>
        double pan_speed_keyboard = 0;
        double tilt_speed_keyboard = 0;

        /// <summary>
        /// Written by ParseBinary from the binary record state and read by Parse, Rectimer_Elapsed
        /// and ParseKey.
        /// </summary>
        public bool recordActive = false;
        public bool recordStatusShow = false;
        public bool photoStatusShow = false;

        /// <summary>
        /// Key repeats are ignored, so a held key sends one command on press and one on release.
        /// Each movement key updates its own axis and sends both axes: ±10 becomes 10/100 × 65535,
        /// which is ±6553.
        /// </summary>
        public void ParseKey(CustomKey key, KeyEventArgs args)
        {
            switch (key)
            {
                case CustomKey.MOVE_LEFT:
                    {
                        if (args.IsRepeat)
                        {
                            return;
                        }
                        if (args.IsDown)
                        {
                            pan_speed_keyboard = -10;
                        }
                        else
                        {
                            pan_speed_keyboard = 0;
                        }
                        short value1 = (short)((pan_speed_keyboard / 100) * 65535);
                        short value2 = (short)((tilt_speed_keyboard / 100) * 65535);
                        NetworkHelper.SendBinaryCommand(0x05, 0, value1, value2, 0);
                    }
                    break;

                case CustomKey.MOVE_RIGHT:
                    {
                        if (args.IsRepeat)
                        {
                            return;
                        }
                        if (args.IsDown)
                        {
                            pan_speed_keyboard = 10;
                        }
                        else
                        {
                            pan_speed_keyboard = 0;
                        }
                        short value1 = (short)((pan_speed_keyboard / 100) * 65535);
                        short value2 = (short)((tilt_speed_keyboard / 100) * 65535);
                        NetworkHelper.SendBinaryCommand(0x05, 0, value1, value2, 0);
                    }
                    break;

                case CustomKey.MOVE_UP:
                    {
                        if (args.IsRepeat)
                        {
                            return;
                        }
                        if (args.IsDown)
                        {
                            tilt_speed_keyboard = 10;
                        }
                        else
                        {
                            tilt_speed_keyboard = 0;
                        }
                        short value1 = (short)((pan_speed_keyboard / 100) * 65535);
                        short value2 = (short)((tilt_speed_keyboard / 100) * 65535);
                        NetworkHelper.SendBinaryCommand(0x05, 0, value1, value2, 0);
                    }
                    break;

                case CustomKey.MOVE_DOWN:
                    {
                        if (args.IsRepeat)
                        {
                            return;
                        }
                        if (args.IsDown)
                        {
                            tilt_speed_keyboard = -10;
                        }
                        else
                        {
                            tilt_speed_keyboard = 0;
                        }
                        short value1 = (short)((pan_speed_keyboard / 100) * 65535);
                        short value2 = (short)((tilt_speed_keyboard / 100) * 65535);
                        NetworkHelper.SendBinaryCommand(0x05, 0, value1, value2, 0);
                    }
                    break;

                case CustomKey.REC_SHOT:
                    {
                        if (args.IsRepeat)
                        {
                            return;
                        }
                        // Depends on camera_mode from text telemetry: video toggles recording
                        // according to recordActive, photo takes a shot, and any other mode sends
                        // nothing.
                        switch (camera_mode)
                        {
                            case "video":
                                if (recordActive)
                                {
                                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}");
                                }
                                else
                                {
                                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}");
                                }
                                break;
                            case "photo":
                                {
                                    NetworkHelper.SendString("!{\"cmd\":\"shot\"}");
                                }
                                break;
                        }
                    }
                    break;

                case CustomKey.PHOTO_VIDEO:
                    {
                        if (args.IsRepeat)
                        {
                            return;
                        }
                        // Requests the opposite mode. Nothing is sent until telemetry has reported
                        // a mode.
                        switch (camera_mode)
                        {
                            case "video":
                                NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"photo\"}");
                                break;
                            case "photo":
                                {
                                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}");
                                }
                                break;
                        }
                    }
                    break;
            }
        }
    }
}
