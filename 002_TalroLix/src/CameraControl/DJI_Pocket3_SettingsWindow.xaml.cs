/*
 * Provides a WPF settings window that turns user actions on buttons, combo boxes and check boxes
 * into command strings and passes them to NetworkHelper.SendString. Each command is a "!" followed
 * by JSON-shaped text with "cmd", and usually "param" and "value", fields. Handlers find the
 * control by its Name, so the XAML names must match the case labels exactly. Parse goes the other
 * way: it writes a received value into a control and sets the locked flag so that change is not
 * sent back. The onClosed event is raised when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Логика взаимодействия для DJI_Pocket3_SettingsWindow.xaml
    /// </summary>
    public partial class DJI_Pocket3_SettingsWindow : Window
    {
        /// <summary>
        /// Signature for the onClosed notification; it takes no arguments, so subscribers learn
        /// only that the window has closed.
        /// </summary>
        public delegate void MethodOnClosed();
        public event MethodOnClosed onClosed;
        /// <summary>
        /// True only while Parse is updating controls, so ComboSelectionChanged can tell
        /// programmatic changes from user choices.
        /// </summary>
        private bool locked;

        public DJI_Pocket3_SettingsWindow()
        {
            InitializeComponent();
        }
        private void Window_Closed(object sender, EventArgs e)
        {
            // Raises onClosed only when at least one handler is subscribed.
            if (onClosed != null) onClosed?.Invoke();
        }



        /// <summary>
        /// Applies a setting value received for this window; only "resolution" is handled and any
        /// other param is ignored.
        /// </summary>
        public void Parse(string param, string value)
        {
            // Set before touching the combo, because changing its selection fires
            // ComboSelectionChanged, which would otherwise send the same value straight back as a
            // command.
            locked = true;

            switch (param)
            {
                case "resolution":
                    Common.SetComboValue(ComboVideoresolution, value);
                    break;
                default:
                    break;
            }

            locked = false;
        }

        private void ComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made during Parse stop here, so no command is sent for them.
            if (locked) return;

            ComboBox combobox = (ComboBox)sender;
            // Reads the selected ComboBoxItem's Content text and inserts it into the command
            // unescaped; for example, choosing "4K" sends
            // !{"cmd":"video_resolution","param":"4K"}.
            string value = ((ComboBoxItem)combobox.SelectedItem).Content.ToString();
            
            // Dispatches on the control's XAML Name; combo boxes whose names have no case send
            // nothing.
            switch (combobox.Name)
            {
                case "ComboVideoresolution":
                    // Answering No only skips the send; the combo keeps showing the newly chosen
                    // value.
                    if (MessageBox.Show("Are you sure?", "Change video resolution to " + value, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) break;
                    NetworkHelper.SendString("!{\"cmd\":\"video_resolution\",\"param\":\""+value+"\"}");
                    break;

            }
        }



        /// <summary>
        /// Each button Name maps to one fixed command string; gimbal calibration, SD format and
        /// camera reset ask for confirmation first, and the other buttons send immediately.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;

            switch (button.Name)
            {
                case "horizont_calibrate":
                    if (MessageBox.Show("Are you sure?", "Gimbal auto calibrate?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) break;
                    NetworkHelper.SendString("!{\"cmd\":\"horizont\",\"param\":\"calibrate\"}");
                    break;



                case "aspect_4_3":
                    NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"4:3\"}");
                    break;

                case "aspect_16_9":
                    NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"16:9\"}");
                    break;

                case "sensor_16":
                    NetworkHelper.SendString("!{\"cmd\":\"sensor_res\",\"param\":\"16\"}");
                    break;

                case "sensor_64":
                    NetworkHelper.SendString("!{\"cmd\":\"sensor_res\",\"param\":\"64\"}");
                    break;

                case "video_std_pal":
                    NetworkHelper.SendString("!{\"cmd\":\"video_std\",\"param\":\"PAL\"}");
                    break;

                case "video_std_ntsc":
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

                case "microsd_format":
                    // Formatting erases the card, so the command is sent only after the user
                    // answers Yes.
                    if (MessageBox.Show("Camera SD card will be formatted, all data will be erased", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) break;
                    NetworkHelper.SendString("!{\"cmd\":\"format\",\"param\":\"sd\"}");
                    break;

                case "camera_reset":
                    if (MessageBox.Show("Reset camera?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) break;
                    // This command carries only "cmd", with no param field.
                    NetworkHelper.SendString("!{\"cmd\":\"resetcamera\"}");
                    break;


                    // ----------- PLAYBACK ------------
                case "enterplayback_button":
                    // Entering and leaving playback both use the "camera" command with param
                    // "mode"; leaving playback sets the mode to "video".
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"playback\"}");
                    break;

                case "exitplayback_button":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}");
                    break;

                case "play_button":
                    NetworkHelper.SendString("!{\"cmd\":\"playback\",\"param\":\"play\"}");
                    break;

                case "pause_button":
                    NetworkHelper.SendString("!{\"cmd\":\"playback\",\"param\":\"pause\"}");
                    break;

                case "resume_button":
                    NetworkHelper.SendString("!{\"cmd\":\"playback\",\"param\":\"resume\"}");
                    break;

            }
        }


        /// <summary>
        /// Shared Click handler for the option check boxes; it sends the box's new state under a
        /// command chosen by its Name.
        /// </summary>
        private void SettingsOption_Click(object sender, RoutedEventArgs e)
        {
            CheckBox element = (CheckBox)sender;
            // IsChecked is a nullable bool, so both false and the indeterminate null map to 0;
            // only a checked box sends 1.
            var val = element.IsChecked == true ? 1 : 0;

            switch (element.Name)
            {
                case "auto_focus_assistant":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"afa\",\"value\":\"" + val + "\"}");
                    break;
                case "manual_focus_assistant":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"mfa\",\"value\":\"" + val + "\"}");
                    break;
                case "realtime_af":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"realtime\",\"value\":\"" + val + "\"}");
                    break;
                case "zoom_adjusted_smothtrack":
                    // This option sends an empty param and carries its state only in "value", for
                    // example "1" when checked.
                    NetworkHelper.SendString("!{\"cmd\":\"zoomadjustedsmoothtrack\",\"param\":\"\",\"value\":\"" + val + "\"}");
                    break;

            }
        }
    }
}
