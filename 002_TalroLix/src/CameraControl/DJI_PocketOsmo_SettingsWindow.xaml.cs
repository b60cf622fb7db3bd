/*
 * Shows and changes camera settings in both directions. Parse takes a parameter name and value
 * reported by the camera and reflects them in the window, either by selecting a combo item or by
 * painting the matching button yellow and its siblings light gray. The click and selection
 * handlers turn user actions into command strings sent through NetworkHelper.SendString, each a
 * "!" followed by a JSON object with a cmd field. The locked flag, shared by Parse and
 * ComboSelectionChanged, keeps state coming in from Parse from being sent back as a command.
 * Closing the window raises onClosed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Path = System.IO.Path;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Логика взаимодействия для DJI_PocketOsmo_SettingsWindow.xaml
    /// </summary>
    public partial class DJI_PocketOsmo_SettingsWindow : System.Windows.Window
    {
        /// <summary>
        /// True only while Parse runs, so that selection changes Parse makes are not sent back to
        /// the camera as commands.
        /// </summary>
        bool locked = false;

        public delegate void MethodOnClosed();
        /// <summary>
        /// Raised from Window_Closed after the window has closed; the null-conditional invoke makes
        /// it a no-op when nobody has subscribed.
        /// </summary>
        public event MethodOnClosed onClosed;

        public DJI_PocketOsmo_SettingsWindow()
        {
            InitializeComponent();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            onClosed?.Invoke();
        }

        /// <summary>
        /// Updates the window only; it sends nothing. Matching is exact and case-sensitive, so an
        /// unknown param or value leaves the controls as they were. The incoming spellings differ
        /// from the outgoing ones: Parse expects "JPG" and "50 Hz", while the buttons send "jpg"
        /// and "50".
        /// </summary>
        public void Parse(string param, string value)
        {
                // Set before any control is touched, so ComboSelectionChanged returns early for
                // selection changes raised during this call.
                locked = true;
                switch (param)
                {
                    case "resolution":
                        // Any SelectionChanged that this raises synchronously is ignored because
                        // locked is still true.
                        Common.SetComboValue(ComboVideoresolution, value);
                        break;
                    case "shotmode":
                        switch (value)
                        {
                            // Each branch paints exactly one button yellow and resets its siblings
                            // to gray, so only one option looks active. For example, "RAW" makes
                            // shotmode_RAW yellow and shotmode_JPG and shotmode_JPGRAW gray.
                            case "JPG":
                                shotmode_JPG.Background = System.Windows.Media.Brushes.Yellow;
                                shotmode_RAW.Background = shotmode_JPGRAW.Background = System.Windows.Media.Brushes.LightGray;
                                break;
                            case "RAW":
                                shotmode_RAW.Background = System.Windows.Media.Brushes.Yellow;
                                shotmode_JPG.Background = shotmode_JPGRAW.Background = System.Windows.Media.Brushes.LightGray;
                                break;
                            case "JPG+RAW":
                                shotmode_JPGRAW.Background = System.Windows.Media.Brushes.Yellow;
                                shotmode_JPG.Background = shotmode_RAW.Background = System.Windows.Media.Brushes.LightGray;
                                 break;
                        }
                        break;
                    case "antiflicker":
                        switch (value)
                        {
                            case "auto":
                                antiflicker_auto.Background = System.Windows.Media.Brushes.Yellow;
                                antiflicker_50.Background = antiflicker_60.Background = System.Windows.Media.Brushes.LightGray;
                                break;
                            // The value must include the " Hz" suffix to match.
                            case "50 Hz":
                                antiflicker_50.Background = System.Windows.Media.Brushes.Yellow;
                                antiflicker_auto.Background = antiflicker_60.Background = System.Windows.Media.Brushes.LightGray;
                                break;
                            case "60 Hz":
                                antiflicker_60.Background = System.Windows.Media.Brushes.Yellow;
                                antiflicker_50.Background = antiflicker_auto.Background= System.Windows.Media.Brushes.LightGray;
                                break;
                        }
                        break;
                case "video_std":
                        switch (value)
                        {
                            case "PAL":
                                video_std_pal.Background = System.Windows.Media.Brushes.Yellow;
                                video_std_ntsc.Background = System.Windows.Media.Brushes.LightGray;
                                break;
                            case "NTSC":
                                video_std_ntsc.Background = System.Windows.Media.Brushes.Yellow;
                                video_std_pal.Background = System.Windows.Media.Brushes.LightGray;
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
                // Cleared at the end so that later user selections reach the camera again.
                locked = false;
          
        }

        /// <summary>
        /// Sends the selected value for combos that are named in the switch. A combo wired to this
        /// handler but not listed there does nothing.
        /// </summary>
        private void ComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (locked) return;
            ComboBox combo = (ComboBox)sender;
            
            // Assumes each item is a ComboBoxItem. Its display text goes into the JSON unescaped,
            // so an item "1080p" produces !{"cmd":"video_resolution","param":"1080p"}.
            string param = ((System.Windows.Controls.ComboBoxItem)combo.SelectedItem).Content.ToString();
            switch (combo.Name)
            {
                case "ComboVideoresolution":
                    // Proceeds on any result other than No, for example Yes.
                    if (System.Windows.MessageBox.Show("Are you sure?", "Change video resolution to " + param, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.No)
                        NetworkHelper.SendString("!{\"cmd\":\"video_resolution\",\"param\":\"" + param + "\"}");
                    break;
                
            }
        }

        /// <summary>
        /// Dispatches on the button's XAML Name, so renaming a button in XAML silently disables it
        /// here. Clicking does not repaint the button; highlighting changes only when the camera's
        /// new state comes back through Parse.
        /// </summary>
        private void SettingsButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            switch (((Button)sender).Name)
            {
                case "horizont_calibrate":
                    // Calibration, aspect ratio, video standard, SD formatting and reset ask for
                    // confirmation first, and No returns before anything is sent.
                    if (System.Windows.MessageBox.Show("Are you sure?", "Gimbal auto calibrate?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.No) return;
                    NetworkHelper.SendString("!{\"cmd\":\"horizont\",\"param\":\"calibrate\"}");
                    break;

                case "aspect_4_3":
                    if (System.Windows.MessageBox.Show("Are you sure?", "Change video aspect ratio", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.No) return;
                    NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"4:3\"}");
                    break;
                case "aspect_16_9":
                    if (System.Windows.MessageBox.Show("Are you sure?", "Change video aspect ratio", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.No) return;
                    NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"16:9\"}");
                    break;
                case "video_std_pal":
                    if (System.Windows.MessageBox.Show("Are you sure?", "Change video standard", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.No) return;
                    NetworkHelper.SendString("!{\"cmd\":\"video_std\",\"param\":\"PAL\"}");
                    break;
                case "video_std_ntsc":
                    if (System.Windows.MessageBox.Show("Are you sure?", "Change video standard", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.No) return;
                    NetworkHelper.SendString("!{\"cmd\":\"video_std\",\"param\":\"NTSC\"}");
                    break;

                // Anti-flicker, shot mode and histogram commands are sent at once, without
                // confirmation.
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
                // Parse has no histogram case, so these two buttons get no highlighting.
                case "histogram_enable":
                    NetworkHelper.SendString("!{\"cmd\":\"histogram\",\"param\":\"1\"}");
                    break;
                case "histogram_disable":
                    NetworkHelper.SendString("!{\"cmd\":\"histogram\",\"param\":\"0\"}");
                    break;
                case "microsd_format":
                    if (System.Windows.MessageBox.Show("Camera SD card will be formatted, all data will be erased", "Are you sure?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.No) return;
                    NetworkHelper.SendString("!{\"cmd\":\"format\",\"param\":\"sd\"}");
                    break;
                case "camera_reset":
                    if (System.Windows.MessageBox.Show("Reset camera?", "Are you sure?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.No) return;
                    // Unlike every other command, this one carries only cmd, with no param field.
                    NetworkHelper.SendString("!{\"cmd\":\"resetcamera\"}");
                    break;
            }
        }

        /// <summary>
        /// Maps each checkbox to a command whose value field carries its new state as "1" or "0".
        /// </summary>
        private void SettingsOption_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.CheckBox checkbox = (System.Windows.Controls.CheckBox)sender;
            // IsChecked is a nullable bool, so this cast assumes a two-state checkbox whose value
            // is never null. Checking auto_focus_assistant sends
            // !{"cmd":"focus","param":"afa","value":"1"}.
            int enabled = ((bool)checkbox.IsChecked)?1:0;

            switch (checkbox.Name)
            {
                case "auto_focus_assistant":
                    NetworkHelper.SendString(@"!{""cmd"":""focus"",""param"":""afa"",""value"":""" + enabled.ToString() + @"""}");
                    break;
                case "manual_focus_assistant":
                    NetworkHelper.SendString(@"!{""cmd"":""focus"",""param"":""mfa"",""value"":""" + enabled.ToString() + @"""}");
                    break;
                case "realtime_af":
                    NetworkHelper.SendString(@"!{""cmd"":""focus"",""param"":""realtime"",""value"":""" + enabled.ToString() + @"""}");
                    break;
                case "zoom_adjusted_smothtrack":
                    // Here only the value field carries the state.
                    NetworkHelper.SendString(@"!{""cmd"":""zoomadjustedsmoothtrack"",""param"":"""",""value"":""" + enabled.ToString() + @"""}");
                    break;
            }

        }

    }
}
