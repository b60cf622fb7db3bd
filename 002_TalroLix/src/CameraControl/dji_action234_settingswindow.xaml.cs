/*
 * Shows camera settings that arrive from elsewhere and sends the user's changes back as command
 * strings. Incoming values come through Parse. It either selects a combo item or paints one button
 * of a group yellow and the rest of that group light gray. While it runs it sets the locked flag,
 * so ComboSelectionChanged ignores any selection event raised in the meantime. Combo, button and
 * checkbox handlers switch on the control's Name. Each builds a string of "!" followed by a JSON
 * object and passes it to NetworkHelper.SendString. Resolution, aspect, video standard, SD format
 * and reset ask for Yes/No confirmation first.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.CameraControl
{
    public partial class DJI_Action234_SettingsWindow : Window
    {
        public delegate void MethodOnClosed();
        /// <summary>
        /// Raised from Window_Closed so that owners can learn when this window has been closed.
        /// </summary>
        public event MethodOnClosed onClosed;
        /// <summary>
        /// True only while Parse runs, so that incoming values shown in the combo boxes do not get
        /// echoed back as outgoing commands.
        /// </summary>
        bool locked = false;
        public DJI_Action234_SettingsWindow()
        {
            InitializeComponent();
        }
        private void Window_Closed(object sender, EventArgs e)
        {
            // The event is null when nothing has subscribed, so it is only invoked when a handler
            // is attached.
            if (onClosed != null)
            {
                onClosed();
            }
        }
        /// <summary>
        /// Handles only the "resolution", "antiflicker" and "aspect" parameters. Other parameters,
        /// and values not listed in the inner switches, leave the window unchanged. For example,
        /// Parse("antiflicker", "50 Hz") turns antiflicker_50 yellow and antiflicker_auto and
        /// antiflicker_60 light gray. Incoming antiflicker values carry " Hz", while the commands
        /// sent by SettingsButton_Click use "50" and "60".
        /// </summary>
        public void Parse(string param, string value)
        {
            // Set before any control is touched, so a selection change caused by the update
            // returns early in ComboSelectionChanged.
            locked = true;
            switch (param)
            {
                case "resolution":
                    Common.SetComboValue(ComboVideoresolution, value);
                    break;
                case "antiflicker":
                    switch (value)
                    {
                        case "auto":
                            antiflicker_auto.Background = System.Windows.Media.Brushes.Yellow;
                            antiflicker_50.Background = antiflicker_60.Background = System.Windows.Media.Brushes.LightGray;
                            break;
                        case "50 Hz":
                            antiflicker_50.Background = System.Windows.Media.Brushes.Yellow;
                            antiflicker_auto.Background = antiflicker_60.Background = System.Windows.Media.Brushes.LightGray;
                            break;
                        case "60 Hz":
                            antiflicker_60.Background = System.Windows.Media.Brushes.Yellow;
                            antiflicker_50.Background = antiflicker_auto.Background = System.Windows.Media.Brushes.LightGray;
                            break;
                    }
                    break;
                case "aspect":
                    switch (value)
                    {
                        case "4:3":
                            aspect_4_3.Background = System.Windows.Media.Brushes.Yellow;
                            aspect_16_9.Background = System.Windows.Media.Brushes.LightGray;
                            break;
                        case "16:9":
                            aspect_16_9.Background = System.Windows.Media.Brushes.Yellow;
                            aspect_4_3.Background = System.Windows.Media.Brushes.LightGray;
                            break;
                    }
                    break;
            }
            // Cleared so that later user changes in the combo boxes send commands again.
            locked = false;
        }
        private void ComboSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Skips selection changes that Parse made, as opposed to ones the user made.
            if (locked)
                return;
            ComboBox cb = (ComboBox)sender;
            ComboBoxItem cbi = (ComboBoxItem)cb.SelectedItem;
            // The item's displayed text becomes the command parameter and is inserted into the
            // JSON as is.
            string param = cbi.Content.ToString();
            switch(cb.Name)
            {
                case "ComboVideoresolution":
                    // Answering No only skips the send. Any other answer goes on to send the
                    // command.
                    if (MessageBox.Show("Are you sure?", "Change video resolution to " + param, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    // For instance, an item showing "1080p" produces
                    // !{"cmd":"video_resolution","param":"1080p"}.
                    NetworkHelper.SendString("!{\"cmd\":\"video_resolution\",\"param\":\"" + param + "\"}");
                    break;
                case "ComboVideoEIS":
                    // EIS changes are sent without confirmation.
                    NetworkHelper.SendString("!{\"cmd\":\"video_eis\",\"param\":\"" + param + "\"}");
                    break;
            }
        }
        /// <summary>
        /// Each button name maps to a fixed command and parameter. Names not listed do nothing, and
        /// the button's own colour is not changed here.
        /// </summary>
        private void SettingsButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Button bt = (Button)sender;
            switch (bt.Name)
            {
                // The aspect and video-standard buttons ask the same Yes/No question before
                // sending.
                case "aspect_4_3":
                    if (MessageBox.Show("Are you sure?", "Change video aspect ratio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"4:3\"}");
                    break;
                case "aspect_16_9":
                    if (MessageBox.Show("Are you sure?", "Change video aspect ratio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"16:9\"}");
                    break;
                case "video_std_pal":
                    if (MessageBox.Show("Are you sure?", "Change video standard", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    NetworkHelper.SendString("!{\"cmd\":\"video_std\",\"param\":\"PAL\"}");
                    break;
                case "video_std_ntsc":
                    if (MessageBox.Show("Are you sure?", "Change video standard", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    NetworkHelper.SendString("!{\"cmd\":\"video_std\",\"param\":\"NTSC\"}");
                    break;
                // Antiflicker, shot mode and histogram buttons send at once without confirmation.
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
                case "microsd_format":
                    // Formatting erases the card, so it needs an explicit Yes.
                    if (MessageBox.Show("Camera SD card will be formatted, all data will be erased",
                        "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    NetworkHelper.SendString("!{\"cmd\":\"format\",\"param\":\"sd\"}");
                    break;
                case "camera_reset":
                    if (MessageBox.Show("Reset camera?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        break;
                    // Unlike the other commands, the reset command has no "param" field.
                    NetworkHelper.SendString("!{\"cmd\":\"resetcamera\"}");
                    break;
            }
        }
        /// <summary>
        /// Sends the checkbox's new state as "value" "1" or "0". The focus options share the
        /// "focus" command and differ only in "param".
        /// </summary>
        private void SettingsOption_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            // The cast from bool? assumes IsChecked has a value. A checked box yields 1, an
            // unchecked one 0.
            int val = ((bool)cb.IsChecked) ? 1 : 0;
            switch (cb.Name)
            {
                case "auto_focus_assistant":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"afa\",\"value\":\"" + val.ToString() + "\"}");
                    break;
                case "manual_focus_assistant":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"mfa\",\"value\":\"" + val.ToString() + "\"}");
                    break;
                case "realtime_af":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"realtime\",\"value\":\"" + val.ToString() + "\"}");
                    break;
                case "zoom_adjusted_smothtrack":
                    // This command carries an empty "param" and puts the state only in "value".
                    NetworkHelper.SendString("!{\"cmd\":\"zoomadjustedsmoothtrack\",\"param\":\"\",\"value\":\"" + val.ToString()+"\"}");
                    break;
            }

        }
    }
}
