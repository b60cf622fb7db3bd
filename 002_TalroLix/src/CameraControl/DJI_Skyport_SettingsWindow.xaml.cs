/*
 * Code-behind for a settings window that mirrors camera, gimbal, stream and transcoding settings
 * reported as parameter/value pairs, and turns user edits into command strings passed to
 * NetworkHelper.SendString. Parse writes incoming values into the controls. The combo box, button
 * and checkbox handlers read the controls, build a "!"-prefixed JSON-style command and send it.
 * The locked flag stops values written by Parse from being sent straight back as commands.
 * current_tab, set when a tab gets focus, lets Parse skip the IMU fields while the user may be
 * editing them.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.CameraControl
{
    public partial class DJI_Skyport_SettingsWindow : Window
    {
        /// <summary>
        /// True only while Parse is running, so that combo selection changes it makes in code are
        /// ignored by ComboSelectionChanged.
        /// </summary>
        private bool locked = false;
        /// <summary>
        /// Name of the tab that last got focus. It stays empty until a tab is focused, so Parse
        /// updates the IMU fields until then.
        /// </summary>
        private string current_tab = "";
        /// <summary>
        /// Last raw stream2_win value applied, so a repeated report does not overwrite text the
        /// user is typing.
        /// </summary>
        private string stream2_win_prev = "";

        public delegate void MethodOnClosed();
        /// <summary>
        /// Raised from Window_Closed so the owner can react when this window goes away, for example
        /// by dropping its reference.
        /// </summary>
        public event MethodOnClosed onClosed;

        public DJI_Skyport_SettingsWindow()
        {
            InitializeComponent();
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            if (onClosed != null)
            {
                onClosed();
            }
        }

        /// <summary>
        /// Applies one reported setting to its control. Unknown parameter names fall through the
        /// switch and change nothing.
        /// </summary>
        public void Parse(string param, string value)
        {
            locked = true;

            switch (param)
            {
                case "format":
                    Common.SetComboValue(ComboVideoresolution, value);
                    break;
                case "stream2_en":
                    // Flags arrive as "1" for on. Any other string, including "0" or empty,
                    // unchecks the box.
                    stream2_enabled.IsChecked = (value == "1");
                    break;
                case "streams_swap":
                    swap_streams_enabled.IsChecked = (value == "1");
                    break;
                case "stream2_fs":
                    stream2_fullscreen.IsChecked = (value == "1");
                    break;
                case "transcoding":
                    transcoding_enabled.IsChecked = (value == "1");
                    break;
                case "ir_ext":
                    ir_temp_extended_enabled.IsChecked = (value == "1");
                    break;
                case "stream2_on":
                    Common.SetComboValue(stream2_showon_listbox, value);
                    break;
                // The window geometry arrives with ':' separators and is shown with ','. For
                // example "10:20:640:480" becomes "10,20,640,480", and that comma form is what
                // stream2_setwindo_button sends back.
                case "stream2_win":
                    if (value != stream2_win_prev)
                    {
                        stream2_win_prev = value;
                        stream2_window.Text = value.Replace(':', ',');
                    }
                    break;
                // Bitrates arrive in bit/s and are shown as whole Mbit/s, so "8000000" gives 8 and
                // selects "8 Mbit/s". A value of zero or less selects the first entry. A value
                // that does not parse leaves the combo unchanged.
                case "transcoding_bitrate":
                    try
                    {
                        int bitrate1 = int.Parse(value);
                        // Integer division truncates, so 2500000 is shown as "2 Mbit/s".
                        if (bitrate1 > 0)
                        {
                            int b1 = bitrate1 / 1000000;
                            string v = b1.ToString() + " Mbit/s";
                            Common.SetComboValue(transcoding_bitrate, v);
                        }
                        else
                        {
                            transcoding_bitrate.SelectedIndex = 0;
                        }
                    }
                    catch { }
                    break;
                case "transcoding_bitrate2":
                    try
                    {
                        int bitrate2 = int.Parse(value);
                        if (bitrate2 > 0)
                        {
                            int b2 = bitrate2 / 1000000;
                            string v2 = b2.ToString() + " Mbit/s";
                            Common.SetComboValue(transcoding_bitrate2, v2);
                        }
                        else
                        {
                            transcoding_bitrate2.SelectedIndex = 0;
                        }
                    }
                    catch { }
                    break;
                // While the gimbal tab is current, incoming IMU corrections are ignored so that
                // values being edited there are not replaced before imu_set_button sends them.
                case "imu_cor_yaw":
                    if (current_tab != "tab_gimbal")
                    {
                        imu_yaw_option.Text = value;
                    }
                    break;
                case "imu_cor_pitch":
                    if (current_tab != "tab_gimbal")
                    {
                        imu_pitch_option.Text = value;
                    }
                    break;
                case "imu_cor_roll":
                    if (current_tab != "tab_gimbal")
                    {
                        imu_roll_option.Text = value;
                    }
                    break;
            }

            locked = false;
        }

        /// <summary>
        /// Handles every settings combo and picks the command by the control's Name. The selected
        /// item's text is the value sent.
        /// </summary>
        private void ComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (locked) return;

            ComboBox combo = (ComboBox)sender;
            string value = ((ComboBoxItem)combo.SelectedItem).Content.ToString();
            string name = combo.Name;

            switch (name)
            {
                case "ComboVideoresolution":
                    // Answering No returns before anything is sent.
                    if (MessageBox.Show("Are you sure?", "Change video resolution to " + value, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;

                    NetworkHelper.SendString("!{\"cmd\":\"video_resolution\",\"param\":\"" + value + "\"}");
                    break;
                case "stream2_showon_listbox":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"stream2-show\",\"value\":\"" + value + "\"}");
                    break;
                // Turns the "N Mbit/s" label back into bit/s, so "8 Mbit/s" is sent as "8000000".
                // If the first word is not a number, value2 is sent as an empty string.
                case "transcoding_bitrate":
                    string tdata1 = "";
                    try
                    {
                        string v1 = value.Split(' ')[0];
                        int iv1 = int.Parse(v1) * 1000000;
                        tdata1 = iv1.ToString();
                    }
                    catch { }
                    NetworkHelper.SendString("!{\"cmd\":\"config\",\"param\":\"transcoding\",\"value\":\"bitrate\",\"value2\":\"" + tdata1 + "\"}");
                    break;
                case "transcoding_bitrate2":
                    string tdata2 = "";
                    try
                    {
                        string v2 = value.Split(' ')[0];
                        int iv2 = int.Parse(v2) * 1000000;
                        tdata2 = iv2.ToString();
                    }
                    catch { }
                    NetworkHelper.SendString("!{\"cmd\":\"config\",\"param\":\"transcoding\",\"value\":\"bitrate2\",\"value2\":\"" + tdata2 + "\"}");
                    break;
            }
        }

        /// <summary>
        /// Handles the action buttons, chosen by Name. Gimbal calibration and camera reset ask for
        /// confirmation first, and the other buttons send at once.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            string name = btn.Name;

            switch (name)
            {
                case "horizont_calibrate":
                    if (MessageBox.Show("Gimbal auto calibrate?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
                    NetworkHelper.SendString("!{\"cmd\":\"gimbal\",\"param\":\"calibrate\"}");
                    break;
                case "imu_set_button":
                    // Decimal commas are changed to points, so "1,5" is sent as "1.5", whatever
                    // the user's locale shows.
                    string y = imu_yaw_option.Text.Replace(',', '.');
                    string p = imu_pitch_option.Text.Replace(',', '.');
                    string r = imu_roll_option.Text.Replace(',', '.');
                    NetworkHelper.SendString("!{\"cmd\":\"imu\",\"param\":\"correction\",\"value\":\"" + y + "\",\"value2\":\"" + p + "\",\"value3\":\"" + r + "\"}");
                    break;
                case "camera_reset":
                    if (MessageBox.Show("Reset camera?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"reset\"}");
                    break;
                case "ffc_calibrate":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"ffc-calibrate\"}");
                    break;
                case "stream2_setwindo_button":
                    NetworkHelper.SendString("!{\"cmd\":\"config\",\"param\":\"stream2-window\",\"value\":\"" + stream2_window.Text + "\"}");
                    break;
            }
        }

        /// <summary>
        /// Checkboxes send 1 or 0 on Click. WPF raises Click only for user interaction, so the
        /// IsChecked updates made by Parse send nothing and need no locked check.
        /// </summary>
        private void SettingsOption_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            int enabled = (bool)cb.IsChecked ? 1 : 0;
            string name = cb.Name;

            switch (name)
            {
                case "ir_temp_extended_enabled":
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"ir-range\",\"value\":\"" + enabled.ToString() + "\"}");
                    break;
                case "swap_streams_enabled":
                    NetworkHelper.SendString("!{\"cmd\":\"config\",\"param\":\"swap\",\"value\":\"" + enabled.ToString() + "\"}");
                    break;
                case "stream2_enabled":
                    NetworkHelper.SendString("!{\"cmd\":\"config\",\"param\":\"stream2\",\"value\":\"" + enabled.ToString() + "\"}");
                    break;
                case "stream2_fullscreen":
                    NetworkHelper.SendString("!{\"cmd\":\"config\",\"param\":\"stream2-fullscreen\",\"value\":\"" + enabled.ToString() + "\"}");
                    break;
                case "transcoding_enabled":
                    NetworkHelper.SendString("!{\"cmd\":\"config\",\"param\":\"transcoding\",\"value\":\"enabled\",\"value2\":\"" + enabled.ToString() + "\"}");
                    break;
            }
        }

        /// <summary>
        /// Records the focused tab's Name for the IMU check in Parse.
        /// </summary>
        private void tab_GotFocus(object sender, RoutedEventArgs e)
        {
            TabItem tab = (TabItem)sender;
            current_tab = tab.Name;
        }
    }
}
