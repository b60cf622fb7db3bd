/*
 * This window mirrors camera settings that arrive as name and value strings, and turns user
 * actions on its controls into command strings sent through NetworkHelper.SendString, each a "!"
 * followed by a JSON-like object with a cmd and a param. Incoming state enters through Parse,
 * which sets checkboxes, combo selections and button highlight colors while the locked flag is
 * raised, so the combo and checkbox handlers do not send those programmatic changes back. Changes
 * to resolution, encoding, aspect, calibration and the SD card ask for Yes/No confirmation before
 * sending. Outside code pushes calibration progress and roll correction into text blocks, and the
 * onClosed event tells a subscriber when the window has closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Логика взаимодействия для OBSBOT_Tail_SettingsWindow.xaml
    /// </summary>
    public partial class OBSBOT_Tail_SettingsWindow : Window
    {
        /// <summary>
        /// InitializeComponent creates the named XAML controls, so it must run before Parse or any
        /// handler touches them.
        /// </summary>
        public OBSBOT_Tail_SettingsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised with no arguments from Window_Closed, so subscribers learn only that the window
        /// closed, not which instance.
        /// </summary>
        public event MethodOnClosed onClosed;
        public delegate void MethodOnClosed();

        private void Window_Closed(object sender, EventArgs e)
        {
            // The null check covers the case with no subscribers, where invoking the event
            // directly would throw a NullReferenceException.
            if (onClosed != null) onClosed();
        }

        /// <summary>
        /// True only while Parse runs. ComboSelectionChanged and SettingsOption_Click return at
        /// once while it is set, so values applied from the camera are not echoed back as commands.
        /// </summary>
        private bool locked = false;
        /// <summary>
        /// Applies one setting reported by the camera. A param name that matches no case changes
        /// nothing. For the boolean settings only the exact string "1" checks the box, and any
        /// other value, such as "0" or an empty string, unchecks it.
        /// </summary>
        public void Parse(string param, string value)
        {
            locked = true;
            switch (param)
            {
                case "auto_zoom": autozoom_enabled.IsChecked = value == "1"; break;
                case "gimbal_lock": gimballock_enabled.IsChecked = value == "1"; break;
                case "pan_lock": panlock_enabled.IsChecked = value == "1"; break;
                case "pitch_lock": pitchlock_enabled.IsChecked = value == "1"; break;
                // If selecting the item raises SelectionChanged, the raised locked flag makes
                // ComboSelectionChanged return before it shows any confirmation or sends any
                // command.
                case "resolution": Common.SetComboValue(ComboVideoresolution, value); break;
                case "smart_capture": smart_capture_enabled.IsChecked = value == "1"; break;
                case "speed_mode": Common.SetComboValue(ComboTrackingSpeed, value); break;
                // The chosen mode's button turns yellow and the other turns light gray. A value
                // other than "human" or "pet" leaves both colors as they were.
                case "target_type":
                    if (value == "human")
                    {
                        human_tracking.Background = Brushes.Yellow;
                        pet_tracking.Background = Brushes.LightGray;
                    }
                    if (value == "pet")
                    {
                        pet_tracking.Background = Brushes.Yellow;
                        human_tracking.Background = Brushes.LightGray;
                    }
                    break;
                case "def_orientation": Common.SetComboValue(ComboDefaultOrientation, value); break;
                // "1" highlights portrait; any other value, including an empty one, highlights
                // landscape.
                case "rotation":
                    if (value == "1")
                    {
                        orientation_landscape.Background = Brushes.LightGray;
                        orientation_portrait.Background = Brushes.Yellow;
                    }
                    else
                    {
                        orientation_portrait.Background = Brushes.LightGray;
                        orientation_landscape.Background = Brushes.Yellow;
                    }
                    break;
                case "mirror": mirror_enabled.IsChecked = value == "1"; break;
            }
            locked = false;
        }

        /// <summary>
        /// One handler serves several combo boxes and picks the command by the control's Name. The
        /// param is the selected item's Content as text. For example, choosing an item whose
        /// content is "1080p" in ComboVideoresolution and confirming sends
        /// !{"cmd":"video_resolution","param":"1080p"}.
        /// </summary>
        private void ComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (locked) return;
            var combo = (ComboBox)sender;
            // Requires every item to be a ComboBoxItem and the selection to be non-null, because
            // both casts and the Content access run before the switch.
            var value = ((ComboBoxItem)combo.SelectedItem).Content.ToString();
            switch (combo.Name)
            {
                case "ComboVideoresolution":
                    // Answering No skips only the send; the combo keeps the new selection, because
                    // nothing here reverts it.
                    if (MessageBox.Show("Are you sure?", "Change video resolution to " + value, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) break;
                    NetworkHelper.SendString("!{\"cmd\":\"video_resolution\",\"param\":\"" + value + "\"}");
                    break;
                case "ComboSlowmoVideoresolution":
                    if (MessageBox.Show("Are you sure?", "Change slow motion video resolution to " + value, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) break;
                    NetworkHelper.SendString("!{\"cmd\":\"video_resolution_slowmo\",\"param\":\"" + value + "\"}");
                    break;
                case "ComboLivestreamVideoresolution":
                    if (MessageBox.Show("Are you sure?", "Change live stream video resolution to " + value, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) break;
                    NetworkHelper.SendString("!{\"cmd\":\"video_resolution_livestream\",\"param\":\"" + value + "\"}");
                    break;
                case "ComboEncoding":
                    if (MessageBox.Show("Are you sure?", "Change encoding to  " + value, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) break;
                    NetworkHelper.SendString("!{\"cmd\":\"video_encoding\",\"param\":\"" + value + "\"}");
                    break;
                // The remaining combo boxes send their value right away, without confirmation.
                case "ComboDefaultOrientation":
                    NetworkHelper.SendString("!{\"cmd\":\"default_orientation\",\"param\":\"" + value + "\"}");
                    break;
                case "ComboSharp":
                    NetworkHelper.SendString("!{\"cmd\":\"sharp_mode\",\"param\":\"" + value + "\"}");
                    break;
                case "actionComboWb":
                    NetworkHelper.SendString("!{\"cmd\":\"wb\",\"param\":\"" + value + "\"}");
                    break;
                case "ComboTrackingSpeed":
                    NetworkHelper.SendString("!{\"cmd\":\"tracking_speed\",\"param\":\"" + value + "\"}");
                    break;

            }
        }

        /// <summary>
        /// Each button maps by its Name to one fixed command. When a confirmation is declined the
        /// method returns, so nothing is sent.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            switch (((Button)sender).Name)
            {
                // The four horizon buttons send cw, ccw, zero and end as the param of the same
                // horizont command.
                case "horizont_clockwise": NetworkHelper.SendString("!{\"cmd\":\"horizont\",\"param\":\"cw\"}"); break;
                case "horizont_contrclockwise": NetworkHelper.SendString("!{\"cmd\":\"horizont\",\"param\":\"ccw\"}"); break;
                case "horizont_zero": NetworkHelper.SendString("!{\"cmd\":\"horizont\",\"param\":\"zero\"}"); break;
                case "horizont_end_correction": NetworkHelper.SendString("!{\"cmd\":\"horizont\",\"param\":\"end\"}"); break;
                case "horizont_calibrate":
                    if (MessageBox.Show("Are you sure?", "Gimbal auto calibrate?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
                    NetworkHelper.SendString("!{\"cmd\":\"horizont\",\"param\":\"calibrate\"}"); break;
                case "aspect_4_3":
                    if (MessageBox.Show("Are you sure?", "Change frame type", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
                    NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"4:3\"}");
                    break;
                case "aspect_16_9":
                    if (MessageBox.Show("Are you sure?", "Change frame type", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
                    NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"16:9\"}");
                    break;
                case "aspect_1_1":
                    if (MessageBox.Show("Are you sure?", "Change frame type", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
                    NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"1:1\"}");
                    break;
                case "antiflicker_auto": NetworkHelper.SendString("!{\"cmd\":\"antiflicker\",\"param\":\"auto\"}"); break;
                case "antiflicker_50": NetworkHelper.SendString("!{\"cmd\":\"antiflicker\",\"param\":\"50\"}"); break;
                case "antiflicker_60": NetworkHelper.SendString("!{\"cmd\":\"antiflicker\",\"param\":\"60\"}"); break;
                case "shotmode_JPG": NetworkHelper.SendString("!{\"cmd\":\"shotmode\",\"param\":\"jpg\"}"); break;
                case "shotmode_JPGRAW": NetworkHelper.SendString("!{\"cmd\":\"shotmode\",\"param\":\"jpg+raw\"}"); break;
                // The orientation and tracking buttons send a request but do not recolor
                // themselves here; their highlight changes only when Parse receives "rotation" or
                // "target_type".
                case "orientation_landscape": NetworkHelper.SendString("!{\"cmd\":\"video_orientation\",\"param\":\"landscape\"}"); break;
                case "orientation_portrait": NetworkHelper.SendString("!{\"cmd\":\"video_orientation\",\"param\":\"portrait\"}"); break;
                case "human_tracking": NetworkHelper.SendString("!{\"cmd\":\"tracking_mode\",\"param\":\"human\"}"); break;
                case "pet_tracking": NetworkHelper.SendString("!{\"cmd\":\"tracking_mode\",\"param\":\"pet\"}"); break;
                case "microsd_format":
                    // Formatting erases the card, so this command is sent only after the user
                    // answers Yes.
                    if (MessageBox.Show("Camera SD card will be formatted, all data will be erased", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
                    NetworkHelper.SendString("!{\"cmd\":\"format\",\"param\":\"sd\"}");
                    break;
            }
        }

        /// <summary>
        /// Sends the checkbox's new state as 1 or 0 under a command named by the checkbox. For
        /// example, unchecking mirror_enabled sends !{"cmd":"mirror","param":"0"}.
        /// </summary>
        private void SettingsOption_Click(object sender, RoutedEventArgs e)
        {
            var element = (CheckBox)sender;
            // IsChecked.Value throws when IsChecked is null, so these checkboxes must stay
            // two-state. The value is read before the lock check, and this read still runs while
            // Parse holds the lock.
            int value = element.IsChecked.Value ? 1 : 0;
            // Returns while Parse is applying camera state, the same guard ComboSelectionChanged
            // uses.
            if (locked) return;
            switch (element.Name)
            {
                case "rec_slow_mo_enabled": NetworkHelper.SendString("!{\"cmd\":\"rec_slow_mo\",\"param\":\"" + value + "\"}"); break;
                case "olog_enabled": NetworkHelper.SendString("!{\"cmd\":\"o_log\",\"param\":\"" + value + "\"}"); break;
                case "smart_exposure_enabled": NetworkHelper.SendString("!{\"cmd\":\"smart_exposure\",\"param\":\"" + value + "\"}"); break;
                case "mirror_enabled": NetworkHelper.SendString("!{\"cmd\":\"mirror\",\"param\":\"" + value + "\"}"); break;
                case "gesture_control": NetworkHelper.SendString("!{\"cmd\":\"gesture_control\",\"param\":\"" + value + "\"}"); break;
                case "beep_enabled": NetworkHelper.SendString("!{\"cmd\":\"beep\",\"param\":\"" + value + "\"}"); break;
                case "usbflashdisk_enabled": NetworkHelper.SendString("!{\"cmd\":\"usbflashdisk\",\"param\":\"" + value + "\"}"); break;
                case "riding_mode_enabled": NetworkHelper.SendString("!{\"cmd\":\"riding_mode\",\"param\":\"" + value + "\"}"); break;
                case "smart_capture_enabled": NetworkHelper.SendString("!{\"cmd\":\"smart_capture\",\"param\":\"" + value + "\"}"); break;
                case "autozoom_enabled": NetworkHelper.SendString("!{\"cmd\":\"auto_zoom\",\"param\":\"" + value + "\"}"); break;
                case "panlock_enabled": NetworkHelper.SendString("!{\"cmd\":\"pan_lock\",\"param\":\"" + value + "\"}"); break;
                case "pitchlock_enabled": NetworkHelper.SendString("!{\"cmd\":\"pitch_lock\",\"param\":\"" + value + "\"}"); break;
                case "gimballock_enabled": NetworkHelper.SendString("!{\"cmd\":\"gimbal_lock\",\"param\":\"" + value + "\"}"); break;

            }

        }
        /// <summary>
        /// Shows progress only for values from 1 through 99. A value of 0 or 100, or a negative
        /// one, clears the text. For example, 42 shows "Calibration 42%", and 100 shows nothing.
        /// </summary>
        public void ShowCalibrationStatus(int value)
        {
            if ((value > 0) && (value < 100)) calibration_status.Text = "Calibration " + value + "%";
            else calibration_status.Text = "";
        }

        /// <summary>
        /// An sbyte covers -128 through 127 and is shown as a signed decimal, so a negative
        /// correction keeps its minus sign.
        /// </summary>
        public void ShowRollCorrection(sbyte value)
        {
            rollCorrection.Text = value.ToString();
        }

        /// <summary>
        /// Holds the checkbox that is currently under the mouse pointer. MouseEnter sets it and
        /// MouseLeave sets it back to null.
        /// </summary>
        private CheckBox CheckBox_locked = null;

        private void CheckBox_MouseEnter(object sender, MouseEventArgs e)
        {
            CheckBox_locked = (CheckBox)sender;
        }

        private void CheckBox_MouseLeave(object sender, MouseEventArgs e)
        {
            CheckBox_locked = null;
        }

        /// <summary>
        /// Becomes true when a text box wired to TextBox_MouseDown receives a mouse-button press.
        /// </summary>
        private bool TextBox_locked = false;
        private void TextBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TextBox_locked = true;
        }

    }
}
