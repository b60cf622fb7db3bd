/*
 * Edits the settings for an internal camera and a GStreamer pipeline. ParseConfig fills two
 * checkboxes and two parameter boxes from JSON whose flags are the strings "1" or "0". The default
 * buttons put fixed parameter strings into the boxes. Save sends an internal_camera updateconfig
 * command with the text escaped by EscapeJson. checkbox_Click keeps a click from leaving both
 * sources checked.
 */
using Newtonsoft.Json;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.BoardSettingsTabs
{
    /// <summary>
    /// Interaction logic for Camera.xaml
    /// </summary>
    public partial class Camera : UserControl
    {
        private BoxSettings owner;
        private bool loaded = false;

        /// <summary>
        /// These are the preset strings that the set-default buttons copy into the parameter text
        /// boxes.
        /// </summary>
        string default_camera_params = "-w 1280 -h 720 -fps 48 --bitrate 2000000 --preview 100,100,320,200";
        string default_gst_params = "videotestsrc is-live=1 do-timestamp=true ! video/x-raw,width=320,height=200 ! v4l2h264enc";


        public Camera(BoxSettings owner)
        {
            this.owner = owner;
            this.InitializeComponent();
        }


        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded)
                return;

            loaded = true;
        }


        public void Init(string tab)
        {
            save_status.Content = "";
        }


        public void ParseConfig(string json_string)
        {
            ConfigCamera config;

            try
            {
                JsonSerializerSettings settings = new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore };
                config = JsonConvert.DeserializeObject<ConfigCamera>(json_string, settings);
            }
            catch (Exception)
            {
                return;
            }

            // Deserializing the JSON text "null" returns null without throwing, so this check is
            // needed as well as the catch.
            if (config == null)
                return;

            enabled_field.IsChecked = (config.enabled == "1");
            camera_param_string.Text = config.camera_params;

            gst_enabled_field.IsChecked = (config.gst_enabled == "1");
            gst_param_string.Text = config.gst_params;
        }


        private void button_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            switch (button.Name)
            {
                case "set_default_button":
                    {
                        camera_param_string.Text = default_camera_params;
                    }
                    break;
                case "set_gst_default_button":
                    {
                        gst_param_string.Text = default_gst_params;
                    }
                    break;
            }
        }


        /// <summary>
        /// JsonConvert.ToString returns a quoted, escaped JSON literal, and Substring strips the
        /// surrounding quotes. For example, a"b becomes "a\"b", which is returned as a\"b. A null
        /// value becomes an empty string.
        /// </summary>
        private static string EscapeJson(string value)
        {
            string quoted = JsonConvert.ToString(value ?? "");
            return quoted.Substring(1, quoted.Length - 2);
        }


        private void Save()
        {
            string command_enable = enabled_field.IsChecked.Value ? "1" : "0";
            string command_gst_enable = gst_enabled_field.IsChecked.Value ? "1" : "0";

            NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"internal_camera\",\"value\":\"" + command_enable + "\",\"value2\":\"" + EscapeJson(camera_param_string.Text) + "\",\"value3\":\"" + command_gst_enable + "\",\"value4\":\"" + EscapeJson(gst_param_string.Text) + "\"}");

            save_status.Content = "changes sent";
            owner.SelectMenu(owner.menu8, "");
        }


        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }




        private void checkbox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox = (CheckBox)sender;

            switch (checkbox.Name)
            {
                case "enabled_field":
                    // Any click on one box, whether it checks or unchecks it, clears the other.
                    // Setting IsChecked in ParseConfig raises no Click, so loaded values are not
                    // changed here.
                    gst_enabled_field.IsChecked = false;
                    break;
                case "gst_enabled_field":
                    enabled_field.IsChecked = false;
                    break;
            }
        }
    }

    public class ConfigCamera
    {
        public string enabled;
        public string camera_params;
        public string gst_enabled;
        public string gst_params;
    }
}
