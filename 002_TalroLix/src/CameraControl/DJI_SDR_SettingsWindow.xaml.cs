/*
 * Shows gimbal-control settings reported by the remote side and sends user changes back as JSON
 * command strings through NetworkHelper.SendString, each prefixed with '!'. Incoming reports
 * arrive through Parse, which fills sliders, checkboxes and the link channel combo while the
 * locked flag is set. The change handlers that then fire still update their labels, but they do
 * not echo the values back as commands. Each slider group is filled only from its first report,
 * and an active auto-channel report makes later channel reports leave the combo alone. Closing the
 * window raises onClosed for whoever subscribed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Логика взаимодействия для DJI_SDR_SettingsWindow.xaml
    /// </summary>
    public partial class DJI_SDR_SettingsWindow : Window
    {

        public delegate void MethodOnClosed();
        /// <summary>
        /// Raised from Window_Closed only when at least one handler is attached.
        /// </summary>
        public event MethodOnClosed onClosed;

        /// <summary>
        /// True only while Parse is applying a report, so the slider and combo handlers skip
        /// sending commands for changes that came from the remote side.
        /// </summary>
        bool locked = false;
        /// <summary>
        /// Once set, later "jd" reports are ignored, so the dpad sliders take values from the first
        /// valid report only; jp_done and js_done do the same for their groups.
        /// </summary>
        bool jd_done = false;
        bool jp_done = false;
        bool js_done = false;

        /// <summary>
        /// Set by an "auto_channel" report of "1" and cleared by any other value. While it is true,
        /// "current_ch" and "current_ch_freq" reports do not overwrite the "auto" selection, so the
        /// result depends on the order in which these reports arrive.
        /// </summary>
        bool auto_channel = false;

        public DJI_SDR_SettingsWindow()
        {
            InitializeComponent();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (onClosed != null)
                onClosed();
        }

        /// <summary>
        /// param selects the setting. For "jd", "jp" and "js", value holds six colon-separated
        /// numbers in the order speed pan, tilt, roll, then smooth pan, tilt, roll. For example,
        /// "10:20:30:1:2:3" sets speed pan to 10 and smooth roll to 3. Other params use value as
        /// given.
        /// </summary>
        public void Parse(string param, string value)
        {
            ushort[] vv = null;

            // Conversion failures are swallowed. Single-token values such as a channel name fail
            // here harmlessly because their cases read value directly. If a token fails partway,
            // vv stays allocated, with the earlier entries converted and zeros after them. Only a
            // null value leaves vv null.
            try
            {
                string[] values = value.Split(':');
                vv = new ushort[values.Length];
                for (int i = 0; i < values.Length; i++)
                    vv[i] = Convert.ToUInt16(values[i]);
            }
            catch
            {

            }

            // Setting slider and combo values below fires their change handlers synchronously;
            // locked makes those handlers update labels only.
            locked = true;

            switch (param)
            {
                case "jd":
                    // The vv null check skips the group when value could not even be split.
                    if ((!jd_done) && (vv!=null))
                    {
                        dpad_speed_pan_slider.Value = vv[0];
                        dpad_speed_tilt_slider.Value = vv[1];
                        dpad_speed_roll_slider.Value = vv[2];
                        dpad_smooth_pan_slider.Value = vv[3];
                        dpad_smooth_tilt_slider.Value = vv[4];
                        dpad_smooth_roll_slider.Value = vv[5];
                        jd_done = true;
                    }
                    break;
                case "jp":
                    if ((!jp_done) && (vv != null))
                    {
                        phone_speed_pan_slider.Value = vv[0];
                        phone_speed_tilt_slider.Value = vv[1];
                        phone_speed_roll_slider.Value = vv[2];
                        phone_smooth_pan_slider.Value = vv[3];
                        phone_smooth_tilt_slider.Value = vv[4];
                        phone_smooth_roll_slider.Value = vv[5];
                        jp_done = true;
                    }
                    break;
                case "js":
                    if ((!js_done) && (vv != null))
                    {
                        stick_speed_pan_slider.Value = vv[0];
                        stick_speed_tilt_slider.Value = vv[1];
                        stick_speed_roll_slider.Value = vv[2];
                        stick_smooth_pan_slider.Value = vv[3];
                        stick_smooth_tilt_slider.Value = vv[4];
                        stick_smooth_roll_slider.Value = vv[5];
                        js_done = true;
                    }
                    break;
                // Only the exact string "1" checks the box; any other value unchecks it.
                case "novideo": novideo_checkbox.IsChecked = (value == "1"); break;
                case "noaudio": noaudio_checkbox.IsChecked = (value == "1"); break;

                case "auto_channel":

                    if (value=="1")
                    {
                        Common.SetComboValue(link_channel, "auto");
                        auto_channel = true;
                    }
                    else
                    {
                        auto_channel = false;
                    }

                    break;
                case "current_ch":
                    // Breaking out here keeps the "auto" entry selected while auto channel is on.
                    if (auto_channel) break;

                    Common.SetComboValue(link_channel, value);
                    break;

                case "current_ch_freq":
                    if (!auto_channel)
                    {
                        // Logs the reported frequency before it is used as the combo value.
                        Log.Show("ch " + value);

                        Common.SetComboValue(link_channel, value);
                    }

                    break;
            }

            // Released so later user edits are sent again.
            locked = false;
        }

        private void ComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // Ignores selection changes caused by Parse.
            if (locked) return;

            ComboBox combo = (ComboBox)sender;
            ComboBoxItem li = (ComboBoxItem)combo.SelectedItem;
            // The command sends the selected item's display text, such as "auto", not an index.
            string value = li.Content.ToString();

            // Only the link_channel combo produces a command; selections in other combos are
            // ignored.
            if (combo.Name == "link_channel")
                NetworkHelper.SendString("!{\"cmd\":\"link\",\"param\":\"channel\",\"value\":\"" + value + "\"}");
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            string name = btn.Name;

            switch (name)
            {
                case "gimbal_calibration":

                    // Calibration is sent only after a confirmation dialog; answering No sends
                    // nothing.
                    MessageBoxResult dr =  MessageBox.Show("Calibrate gimbal?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (dr == MessageBoxResult.No) break;
                    NetworkHelper.SendString("!{\"cmd\":\"gimbal\",\"param\":\"calibration\"}");
                    break;
            }
            
        }



        /// <summary>
        /// Sends the checkbox state as "1" or "0" under the common command, matched by the checkbox
        /// name.
        /// </summary>
        private void SettingsOption_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            int val = 0;
            // IsChecked is nullable, so both false and an indeterminate null send 0.
            if (cb.IsChecked == true) val = 1;
            string name = cb.Name;
            switch (name)
            {
                case "novideo_checkbox": NetworkHelper.SendString("!{\"cmd\":\"common\",\"param\":\"novideo\",\"value\":\"" + val.ToString() + "\"}"); break;
                case "noaudio_checkbox": NetworkHelper.SendString("!{\"cmd\":\"common\",\"param\":\"noaudio\",\"value\":\"" + val.ToString() + "\"}"); break;

            }
        }

        /// <summary>
        /// Handles every gimbal slider. It mirrors the value into the matching text label and then,
        /// unless Parse is running, sends it as a gimbal-control command.
        /// </summary>
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            FormattedSlider slider = (FormattedSlider)sender;
            string name = slider.Name;
            // The double value is truncated toward zero before it is shown and sent.
            int value = (int)e.NewValue;

            // Runs even while locked, so labels follow values set by Parse. Note that the dpad
            // labels are named with the dpan_ prefix.
            switch (name)
            {
                case "dpad_speed_pan_slider":  dpan_speed_pan_value.Text = value.ToString(); break;
                case "dpad_speed_tilt_slider": dpan_speed_tilt_value.Text = value.ToString(); break;
                case "dpad_speed_roll_slider": dpan_speed_roll_value.Text = value.ToString(); break;

                case "dpad_smooth_pan_slider": dpan_smooth_pan_value.Text = value.ToString(); break;
                case "dpad_smooth_tilt_slider": dpan_smooth_tilt_value.Text = value.ToString(); break;
                case "dpad_smooth_roll_slider": dpan_smooth_roll_value.Text = value.ToString(); break;

                case "phone_speed_pan_slider": phone_speed_pan_value.Text = value.ToString(); break;
                case "phone_speed_tilt_slider": phone_speed_tilt_value.Text = value.ToString(); break;
                case "phone_speed_roll_slider": phone_speed_roll_value.Text = value.ToString(); break;

                case "phone_smooth_pan_slider": phone_smooth_pan_value.Text = value.ToString(); break;
                case "phone_smooth_tilt_slider": phone_smooth_tilt_value.Text = value.ToString(); break;
                case "phone_smooth_roll_slider": phone_smooth_roll_value.Text = value.ToString(); break;

                case "stick_speed_pan_slider": stick_speed_pan_value.Text = value.ToString(); break;
                case "stick_speed_tilt_slider": stick_speed_tilt_value.Text = value.ToString(); break;
                case "stick_speed_roll_slider": stick_speed_roll_value.Text = value.ToString(); break;

                case "stick_smooth_pan_slider": stick_smooth_pan_value.Text = value.ToString(); break;
                case "stick_smooth_tilt_slider": stick_smooth_tilt_value.Text = value.ToString(); break;
                case "stick_smooth_roll_slider": stick_smooth_roll_value.Text = value.ToString(); break;
            }

            // A slider name with fewer than two underscores makes the indexing throw; the catch
            // drops the send for that slider.
            try
            {
                // find direction and ctype
                string[] nn = name.Split('_');

                string ctype = nn[0];
                // For example, "dpad_speed_pan_slider" gives ctype "dpad" and direction
                // "speed-pan", and a value of 40 is sent as value2 "40".
                string direction = nn[1] + "-" + nn[2];

                if (!string.IsNullOrEmpty(ctype) && !locked)
                    NetworkHelper.SendString("!{\"cmd\":\"gimbal-control\",\"param\":\"" + ctype + "\",\"value\":\"" + direction + "\",\"value2\":\"" + value.ToString() + "\"}");
            }
            catch
            {

            }
        }

        /// <summary>
        /// Sends a motor command for focus, iris or zoom when the mouse button is released over the
        /// button. Move buttons in both directions send "move" with value2 "0". Calibration buttons
        /// send auto, min, max, manual (for the start button) or stop.
        /// </summary>
        private void Button_MouseUp(object sender , MouseButtonEventArgs e)
        {
            Button btn = (Button)sender;
            string name = btn.Name;

            switch (name)
            {
                case "motor_focus_move_back": NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"focus\",\"value\":\"move\",\"value2\":\"0\"}"); break;
                case "motor_focus_move_fwd":  NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"focus\",\"value\":\"move\",\"value2\":\"0\"}"); break;

                case "motor_focus_calibrate_auto":  NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"focus\",\"value\":\"calibration\",\"value2\":\"auto\"}"); break;
                case "motor_focus_calibrate_min":   NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"focus\",\"value\":\"calibration\",\"value2\":\"min\"}"); break;
                case "motor_focus_calibrate_max":   NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"focus\",\"value\":\"calibration\",\"value2\":\"max\"}"); break;
                case "motor_focus_calibrate_start": NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"focus\",\"value\":\"calibration\",\"value2\":\"manual\"}"); break;
                case "motor_focus_calibrate_stop":  NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"focus\",\"value\":\"calibration\",\"value2\":\"stop\"}"); break;

                case "motor_iris_move_back": NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"iris\",\"value\":\"move\",\"value2\":\"0\"}"); break;
                case "motor_iris_move_fwd":  NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"iris\",\"value\":\"move\",\"value2\":\"0\"}"); break;

                case "motor_iris_calibrate_auto":  NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"iris\",\"value\":\"calibration\",\"value2\":\"auto\"}"); break;
                case "motor_iris_calibrate_min":   NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"iris\",\"value\":\"calibration\",\"value2\":\"min\"}"); break;
                case "motor_iris_calibrate_max":   NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"iris\",\"value\":\"calibration\",\"value2\":\"max\"}"); break;
                case "motor_iris_calibrate_start": NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"iris\",\"value\":\"calibration\",\"value2\":\"manual\"}"); break;
                case "motor_iris_calibrate_stop":  NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"iris\",\"value\":\"calibration\",\"value2\":\"stop\"}"); break;


                case "motor_zoom_move_back": NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"zoom\",\"value\":\"move\",\"value2\":\"0\"}"); break;
                case "motor_zoom_move_fwd":  NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"zoom\",\"value\":\"move\",\"value2\":\"0\"}"); break;

                case "motor_zoom_calibrate_auto":  NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"zoom\",\"value\":\"calibration\",\"value2\":\"auto\"}"); break;
                case "motor_zoom_calibrate_min":   NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"zoom\",\"value\":\"calibration\",\"value2\":\"min\"}"); break;
                case "motor_zoom_calibrate_max":   NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"zoom\",\"value\":\"calibration\",\"value2\":\"max\"}"); break;
                case "motor_zoom_calibrate_start": NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"zoom\",\"value\":\"calibration\",\"value2\":\"manual\"}"); break;
                case "motor_zoom_calibrate_stop":  NetworkHelper.SendString("!{\"cmd\":\"motor\",\"param\":\"zoom\",\"value\":\"calibration\",\"value2\":\"stop\"}"); break;

            }
        }
    }
}
