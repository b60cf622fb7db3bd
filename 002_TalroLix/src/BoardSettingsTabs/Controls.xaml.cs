/*
 * Edits the controls settings: a movement-type option, six smoothing sliders (pan, tilt and roll
 * for the RC and app inputs) and an upside-down flag. ParseConfig copies the JSON values into the
 * controls. Setting a slider's Value raises Slider_ValueChanged, which refreshes that slider's
 * percentage label. SaveControl reads the same controls back and sends them as one updateconfig
 * command with eight value fields.
 */
using Newtonsoft.Json;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.BoardSettingsTabs
{
    /// <summary>
    /// Interaction logic for Controls.xaml
    /// </summary>
    public partial class Controls : UserControl
    {
        private BoxSettings owner;
        private bool loaded = false;

        public Controls(BoxSettings owner)
        {
            this.owner = owner;
            InitializeComponent();
        }
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded) return;
            loaded = true;
        }
        /// <summary>
        /// Unlike the other tabs, this clears the loaded flag on unload, so Grid_Loaded passes its
        /// guard again the next time the control is shown.
        /// </summary>
        private void Grid_Unloaded(object sender, RoutedEventArgs e)
        {
            loaded = false;
        }
        public void Init(string tab)
        {
            save_control_settings.Content = "";
        }
        public void ParseConfig(string json_string)
        {
            ConfigControls config;

            try
            {
                JsonSerializerSettings settings = new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore };
                config = JsonConvert.DeserializeObject<ConfigControls>(json_string, settings);
            }
            catch (Exception)
            {
                return;
            }

            // Only move_type 1 checks the absolute-movement option; any other value leaves it
            // unchecked.
            abs_movement_option.IsChecked = (config.move_type == 1);
            // WPF's Slider coerces a Value outside its Minimum and Maximum, so stored values
            // outside the slider's range are clamped on load.
            rc_pan_smooth_slider.Value = config.rc_pan;
            rc_tilt_smooth_slider.Value = config.rc_tilt;
            rc_roll_smooth_slider.Value = config.rc_roll;
            app_pan_smooth_slider.Value = config.app_pan;
            app_tilt_smooth_slider.Value = config.app_tilt;
            app_roll_smooth_slider.Value = config.app_roll;
            upsidedown_option.IsChecked = config.upsidedown;
        }
        private void SaveControl()
        {
            int settings_select = (bool)abs_movement_option.IsChecked ? 1 : 0;

            // Each slider value is rounded with "F0", so 42.6 is sent as "43". The upside-down
            // flag is sent as 1 or 0.
            NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"controls\"," +
                "\"value\":\"" + settings_select.ToString() + "\"," +
                "\"value2\":\"" + rc_pan_smooth_slider.Value.ToString("F0") + "\"," +
                "\"value3\":\"" + rc_tilt_smooth_slider.Value.ToString("F0") + "\"," +
                "\"value4\":\"" + rc_roll_smooth_slider.Value.ToString("F0") + "\"," +
                "\"value5\":\"" + app_pan_smooth_slider.Value.ToString("F0") + "\"," +
                "\"value6\":\"" + app_tilt_smooth_slider.Value.ToString("F0") + "\"," +
                "\"value7\":\"" + app_roll_smooth_slider.Value.ToString("F0") + "\"," +
                "\"value8\":\"" + (upsidedown_option.IsChecked.Value ? 1 : 0).ToString() + "\"}"
                );

            save_control_settings.Content = "changes sent";
            owner.SelectMenu(owner.menu18, "");
        }
        private void SaveControlButton_Click(object sender, RoutedEventArgs e)
        {
            SaveControl();
        }
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider slider = (Slider)sender;

            switch (slider.Name)
            {
                case "rc_pan_smooth_slider":
                    // The label shows the rounded value as a percentage: 37.4 displays "37%".
                    rc_pan_smooth_value.Text = slider.Value.ToString("F0") + "%";
                    break;
                case "rc_tilt_smooth_slider":
                    rc_tilt_smooth_value.Text = slider.Value.ToString("F0") + "%";
                    break;
                case "rc_roll_smooth_slider":
                    rc_roll_smooth_value.Text = slider.Value.ToString("F0") + "%";
                    break;
                case "app_pan_smooth_slider":
                    app_pan_smooth_value.Text = slider.Value.ToString("F0") + "%";
                    break;
                case "app_tilt_smooth_slider":
                    app_tilt_smooth_value.Text = slider.Value.ToString("F0") + "%";
                    break;
                case "app_roll_smooth_slider":
                    app_roll_smooth_value.Text = slider.Value.ToString("F0") + "%";
                    break;
            }
        }
    }

    /// <summary>
    /// Mirrors the JSON config. The smoothing values are ints, and upsidedown is a JSON boolean
    /// rather than the 1/0 form that SaveControl sends.
    /// </summary>
    public class ConfigControls
    {
        public int move_type;
        public int rc_pan;
        public int rc_tilt;
        public int rc_roll;
        public int app_pan;
        public int app_tilt;
        public int app_roll;
        public bool upsidedown;
    }
}
