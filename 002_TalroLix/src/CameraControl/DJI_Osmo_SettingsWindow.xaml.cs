/*
 * Shows the camera's current settings and sends the user's changes back as command strings through
 * NetworkHelper.SendString. Each command is "!" followed by a small JSON object holding cmd,
 * usually param, and sometimes value. Parse pushes one reported setting at a time into the
 * controls: it selects a combo item, highlights the active choice button in yellow and greys the
 * others, ticks checkboxes or fills the focus-limit fields. While Parse runs, the locked flag
 * makes the combo and checkbox handlers return early, so those updates are not sent back out.
 * Hover and mouse-down flags stop Parse from overwriting a control the user is working with, and
 * closing the window raises onClosed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TalroLix.CameraControl
{
    public partial class DJI_Osmo_SettingsWindow : Window
    {
        public delegate void MethodOnClosed();
        /// <summary>
        /// Raised from Window_Closed, and only when at least one handler is subscribed.
        /// </summary>
        public event MethodOnClosed onClosed;
        /// <summary>
        /// True only while Parse runs; ComboSelectionChanged and SettingsOption_Click return early
        /// while it is set, so programmatic changes are not echoed back as commands.
        /// </summary>
        private bool locked = false;
        /// <summary>
        /// Holds the checkbox under the mouse pointer, or null when the pointer is over none; Parse
        /// leaves that one box unchanged.
        /// </summary>
        private CheckBox CheckBox_locked;
        /// <summary>
        /// Set by a mouse-down on a focus-limit field and cleared only after limits are
        /// successfully sent; while true, Parse writes to neither field.
        /// </summary>
        private bool TextBox_locked;

        public DJI_Osmo_SettingsWindow()
        {
            InitializeComponent();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // With no subscribers the event is null, and calling it directly would throw, hence
            // the check.
            if (onClosed != null)
                onClosed();
        }

        /// <summary>
        /// Applies one reported setting to the controls; value_int is read only for
        /// "focus_assistant". An unknown param, or a value that matches none of the inner cases,
        /// leaves the controls unchanged.
        /// </summary>
        public void Parse(string param, string value, int value_int = 0)
        {
            // Must be set before any control changes so that selection events raised during the
            // update are ignored.
            locked = true;
            switch (param)
            {
                case "resolution":
                    Common.SetComboValue(ComboVideoresolution, value);
                    break;
                case "shotmode":
                    // Matching is exact and case-sensitive; the matched button turns yellow and
                    // its siblings light gray, so exactly one shows as active after a recognised
                    // value.
                    switch (value)
                    {
                        case "JPG":
                            shotmode_JPG.Background = Brushes.Yellow;
                            shotmode_RAW.Background = shotmode_JPGRAW.Background = Brushes.LightGray;
                            break;
                        case "RAW":
                            shotmode_RAW.Background = Brushes.Yellow;
                            shotmode_JPG.Background = shotmode_JPGRAW.Background = Brushes.LightGray;
                            break;
                        case "JPG+RAW":
                            shotmode_JPGRAW.Background = Brushes.Yellow;
                            shotmode_JPG.Background = shotmode_RAW.Background = Brushes.LightGray;
                            break;
                    }
                    break;
                case "antiflicker":
                    switch (value)
                    {
                        case "auto":
                            antiflicker_auto.Background = Brushes.Yellow;
                            antiflicker_50.Background = antiflicker_60.Background = Brushes.LightGray;
                            break;
                        case "50 Hz":
                            antiflicker_50.Background = Brushes.Yellow;
                            antiflicker_auto.Background = antiflicker_60.Background = Brushes.LightGray;
                            break;
                        case "60 Hz":
                            antiflicker_60.Background = Brushes.Yellow;
                            antiflicker_50.Background = antiflicker_auto.Background = Brushes.LightGray;
                            break;
                    }
                    break;
                case "video_std":
                    switch (value)
                    {
                        case "PAL":
                            video_std_pal.Background = Brushes.Yellow;
                            video_std_ntsc.Background = Brushes.LightGray;
                            break;
                        case "NTSC":
                            video_std_ntsc.Background = Brushes.Yellow;
                            video_std_pal.Background = Brushes.LightGray;
                            break;
                    }
                    break;
                case "aspect":
                    switch (value)
                    {
                        case "4:3":
                            aspect_4_3.Background = Brushes.Yellow;
                            aspect_16_9.Background = Brushes.LightGray;
                            break;
                        case "16:9":
                            aspect_16_9.Background = Brushes.Yellow;
                            aspect_4_3.Background = Brushes.LightGray;
                            break;
                    }
                    break;
                case "focus_assistant":
                    // Bit 0 carries the manual focus assistant and bit 1 the auto one. For
                    // example, value_int 2 gives MF = 0 and AF = 1, so manual is unticked and auto
                    // ticked; 3 ticks both.
                    int MF = value_int & 1, AF = (value_int >> 1) & 1;
                    // Skips whichever box the pointer is on, so a report arriving just as the user
                    // clicks doesn't flip it back.
                    if (CheckBox_locked != manual_focus_assistant) manual_focus_assistant.IsChecked = (MF == 1);
                    if (CheckBox_locked != auto_focus_assistant) auto_focus_assistant.IsChecked = (AF == 1);
                    break;
                case "mf_min":
                    // Once the user has pressed into a field, reported values no longer replace
                    // what they type until the limits are sent.
                    if (!TextBox_locked) mf_limit_min_field.Text = value;
                    break;
                case "mf_max":
                    if (!TextBox_locked) mf_limit_max_field.Text = value;
                    break;
            }
            locked = false;
        }

        /// <summary>
        /// Acts only for the ComboVideoresolution combo; the displayed text of the chosen item is
        /// sent as the new resolution after confirmation.
        /// </summary>
        private void ComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (locked) return;
            ComboBox cb = (ComboBox)sender;
            // Assumes the selection is a ComboBoxItem with content; the text is placed directly
            // into the JSON param.
            string selectedValue = ((ComboBoxItem)cb.SelectedItem).Content.ToString();
            // Sends on any answer other than No.
            if (cb.Name == "ComboVideoresolution")
                if (MessageBox.Show("Are you sure?", "Change video resolution to " + selectedValue,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.No)
                    NetworkHelper.SendString("!{\"cmd\":\"video_resolution\",\"param\":\"" + selectedValue + "\"}");
        }

        /// <summary>
        /// Dispatches on the clicked button's Name, so a button whose name matches no case sends
        /// nothing. Disruptive actions ask first, and breaking on No skips the send. This handler
        /// never changes button highlights; only Parse does.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;
            switch (name)
            {
                case "horizont_clockwise":
                    NetworkHelper.SendString("!{\"cmd\":\"horizont\",\"param\":\"cw\"}");
                    break;
                case "horizont_contrclockwise":
                    NetworkHelper.SendString("!{\"cmd\":\"horizont\",\"param\":\"ccw\"}");
                    break;
                case "horizont_zero":
                    NetworkHelper.SendString("!{\"cmd\":\"horizont\",\"param\":\"zero\"}");
                    break;
                case "horizont_calibrate":
                    // Breaking out of the case on No is what skips the send on the next line.
                    if (MessageBox.Show("Are you sure?", "Gimbal auto calibrate?",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    NetworkHelper.SendString("!{\"cmd\":\"horizont\",\"param\":\"calibrate\"}");
                    break;
                case "aspect_4_3":
                    if (MessageBox.Show("Are you sure?", "Change video aspect ratio",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"4:3\"}");
                    break;
                case "aspect_16_9":
                    if (MessageBox.Show("Are you sure?", "Change video aspect ratio",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"16:9\"}");
                    break;
                case "video_std_pal":
                    if (MessageBox.Show("Are you sure?", "Change video standard",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    NetworkHelper.SendString("!{\"cmd\":\"video_std\",\"param\":\"PAL\"}");
                    break;
                case "video_std_ntsc":
                    if (MessageBox.Show("Are you sure?", "Change video standard",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    NetworkHelper.SendString("!{\"cmd\":\"video_std\",\"param\":\"NTSC\"}");
                    break;
                case "antiflicker_auto":
                    NetworkHelper.SendString("!{\"cmd\":\"antiflicker\",\"param\":\"auto\"}");
                    break;
                case "antiflicker_50":
                    NetworkHelper.SendString("!{\"cmd\":\"antiflicker\",\"param\":\"50\"}");
                    break;
                case "antiflicker_60":
                    NetworkHelper.SendString("!{\"cmd\":\"antiflicker\",\"param\":\"60\"}");
                    break;
                case "shotmode_RAW":
                    NetworkHelper.SendString("!{\"cmd\":\"shotmode\",\"param\":\"raw\"}");
                    break;
                case "shotmode_JPG":
                    NetworkHelper.SendString("!{\"cmd\":\"shotmode\",\"param\":\"jpg\"}");
                    break;
                case "shotmode_JPGRAW":
                    NetworkHelper.SendString("!{\"cmd\":\"shotmode\",\"param\":\"jpg+raw\"}");
                    break;
                case "histogram_enable":
                    NetworkHelper.SendString("!{\"cmd\":\"histogram\",\"param\":\"1\"}");
                    break;
                case "histogram_disable":
                    NetworkHelper.SendString("!{\"cmd\":\"histogram\",\"param\":\"0\"}");
                    break;
                // Here the warning is the message body and "Are you sure?" the caption, the
                // reverse of the gimbal and video prompts above.
                case "wifi_mode_24":
                    if (MessageBox.Show("Osmo Wi-Fi will be restarted", "Are you sure?",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    NetworkHelper.SendString("!{\"cmd\":\"wifi\",\"param\":\"mode\",\"value\":\"2.4\"}");
                    break;
                case "wifi_mode_58":
                    if (MessageBox.Show("Osmo Wi-Fi will be restarted", "Are you sure?",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    NetworkHelper.SendString("!{\"cmd\":\"wifi\",\"param\":\"mode\",\"value\":\"5.8\"}");
                    break;
                // Both format commands are guarded by a confirmation that warns all data will be
                // erased.
                case "microsd_format":
                    if (MessageBox.Show("Camera SD card will be formatted, all data will be erased", "Are you sure?",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    NetworkHelper.SendString("!{\"cmd\":\"format\",\"param\":\"sd\"}");
                    break;
                case "ssd_format":
                    if (MessageBox.Show("Camera SSD will be formatted, all data will be erased", "Are you sure?",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    NetworkHelper.SendString("!{\"cmd\":\"format\",\"param\":\"ssd\"}");
                    break;
                case "camera_reset":
                    if (MessageBox.Show("Reset camera?", "Are you sure?",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    NetworkHelper.SendString("!{\"cmd\":\"resetcamera\"}");
                    break;
                case "camera_wakeup_button":
                    NetworkHelper.SendString("!{\"cmd\":\"power\",\"param\":\"wakeup\"}");
                    break;
                case "camera_shutdown_button":
                    if (MessageBox.Show("Camera power will be turned-off", "Are you sure?",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    NetworkHelper.SendString("!{\"cmd\":\"power\",\"param\":\"shutdown\"}");
                    break;
                case "camera_sleep_button":
                    if (MessageBox.Show("Enable sleep mode for camera?", "Are you sure?",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    NetworkHelper.SendString("!{\"cmd\":\"power\",\"param\":\"sleep\"}");
                    break;
                case "camera_restart_button":
                    if (MessageBox.Show("Restart camera?", "Are you sure?",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    NetworkHelper.SendString("!{\"cmd\":\"power\",\"param\":\"restart\"}");
                    break;
                case "mf_set_limits_button":
                    // Convert.ToByte throws on empty, non-numeric, negative or above-255 text, and
                    // the empty catch leaves the value at 0.
                    int MinFocus = 0, MaxFocus = 0;
                    try { MinFocus = Convert.ToByte(mf_limit_min_field.Text); } catch { }
                    try { MaxFocus = Convert.ToByte(mf_limit_max_field.Text); } catch { }
                    if (MinFocus < 0) MinFocus = 0;
                    // A value above 100 falls back to 0 rather than being clamped to 100. For
                    // example, "120" becomes 0.
                    if (MinFocus > 100) MinFocus = 0;
                    if (MaxFocus < 0) MaxFocus = 0;
                    if (MaxFocus > 100) MaxFocus = 0;
                    // Equal values are rejected too: two unreadable fields both become 0 and fail
                    // here. For example, min "30" with max "abc" gives 30 >= 0, so the user sees
                    // the message and nothing is sent.
                    if (MinFocus >= MaxFocus)
                    {
                        MessageBox.Show("Min limit must be less than max limit");
                        break;
                    }
                    // The value and value2 keys carry the min and max limits as decimal text.
                    NetworkHelper.SendString("!{\"cmd\":\"updatecameraconfig\",\"param\":\"focus_limits\",\"value\":\"" + MinFocus
                        + "\",\"value2\":\"" + MaxFocus + "\"}");
                    // Releases the field lock so later reports from Parse fill the fields again;
                    // on the rejected path above the lock stays set.
                    TextBox_locked = false;
                    break;
            }
        }
        /// <summary>
        /// Sends the new state of an option checkbox, with 1 for ticked and 0 for unticked or
        /// indeterminate, dispatched by the box's Name.
        /// </summary>
        private void SettingsOption_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            int checked_int = (cb.IsChecked == true) ? 1 : 0;
            // The state is read before this check, but nothing is sent while Parse is updating the
            // boxes.
            if (locked) return;
            switch (cb.Name)
            {
                case "auto_focus_assistant":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"afa\",\"value\":\"" + checked_int + "\"}");
                    break;
                case "manual_focus_assistant":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"mfa\",\"value\":\"" + checked_int + "\"}");
                    break;
                case "realtime_af":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"realtime\",\"value\":\"" + checked_int + "\"}");
                    break;
                case "zoom_adjusted_smothtrack":
                    // This command sends an empty param and carries the state only in value.
                    NetworkHelper.SendString("!{\"cmd\":\"zoomadjustedsmoothtrack\",\"param\":\"\",\"value\":\"" + checked_int + "\"}");
                    break;
            }
        }

        private void CheckBox_MouseEnter(object sender, MouseEventArgs e)
        {
            // Remembers the hovered box so Parse won't overwrite it while the user may be clicking
            // it.
            CheckBox_locked = (CheckBox)sender;
        }

        private void CheckBox_MouseLeave(object sender, MouseEventArgs e)
        {
            // After the pointer leaves, Parse updates every focus-assistant box again.
            CheckBox_locked = null;
        }

        private void TextBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any mouse-down on either limit field locks both fields against updates from Parse
            // until the limits are sent.
            TextBox_locked = true;
        }
    }
}
