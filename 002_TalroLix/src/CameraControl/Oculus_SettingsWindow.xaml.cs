/*
 * A window that shows and edits the camera configuration. The first time its grid loads it asks
 * for the config. The owning control then passes the returned name=value fields to Parse, which
 * fills the controls. Two save buttons send the video settings or the connection settings back as
 * JSON commands, and two preset buttons only fill the crop text. Closing the window raises
 * onClosed so the owner can drop its reference.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Interaction logic for Oculus_SettingsWindow.xaml
    /// </summary>
    public partial class Oculus_SettingsWindow : Window
    {
        public delegate void MethodOnClosed();
        public event MethodOnClosed onClosed;

        /// <summary>
        /// Loaded can fire more than once for the same grid, so this flag keeps the config request
        /// to a single send.
        /// </summary>
        bool loaded;

        public Oculus_SettingsWindow()
        {
            InitializeComponent();
        }

        void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.loaded)
            {
                return;
            }
            this.loaded = true;

            NetworkHelper.SendString("!{\"cmd\":\"getcameraconfig\"}");
        }

        /// <summary>
        /// The owner uses this event to clear its reference, whether the window was closed by the
        /// user or in code.
        /// </summary>
        void Window_Closed(object sender, EventArgs e)
        {
            if (this.onClosed != null)
            {
                this.onClosed();
            }
        }

        public void Parse(String[] _params)
        {
            foreach (string line in _params)
            {
                String[] param = line?.Split('=');

                if (param.Length >= 2)
                {
                    String name = param[0];
                    String value = param[1];

                    // Values that contain '=' are joined back together; "cfg_con_host=a=b" gives
                    // the name cfg_con_host and the value "a=b".
                    if (param.Length > 2)
                    {
                        for (int i = 2; i < param.Length; i++)
                        {
                            value += "=" + param[i];
                        }
                    }

                    Console.WriteLine("config parse name=" + name + " value=" + value);

                    switch (name)
                    {
                        case "cfg_con_mode":
                            try
                            {
                                // Convert.ToByte throws on text that is not a number or on values
                                // above 255; the catch leaves the selection unchanged.
                                var connection_mode = Convert.ToByte(value);
                                this.connection_combo.SelectedIndex = connection_mode;
                            }
                            catch { }
                            break;

                        case "cfg_con_host":
                            host_field.Text = value;
                            break;

                        case "cfg_resolution":
                            // Resolution, bitrate and fps are matched against combo items by value
                            // through Common.SetComboValue, not by index.
                            Common.SetComboValue(resolution_combo, value);
                            break;

                        case "cfg_bitrate":
                            Common.SetComboValue(bitrate_combo, value);
                            break;

                        case "cfg_fps":
                            Common.SetComboValue(fps_combo, value);
                            break;

                        case "cfg_crop":
                            crop_field.Text = value;
                            break;

                        case "cfg_lock":
                            try
                            {
                                this.lock_combo.SelectedIndex = (int)Convert.ToByte(value);
                            }
                            catch { }

                            break;
                    }
                }
            }
        }

        static string EscapeJson(string value)
        {
            // Backslashes are doubled first so that the backslashes added before quotes are not
            // doubled again; for example a"b\c becomes a\"b\\c, and null becomes empty.
            return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var button_name = ((Button)sender).Name;

            switch (button_name)
            {
                case "savebutton":
                    {
                        int lock_value = 0;
                        try
                        {
                            // SelectedIndex is -1 when nothing is selected, so "-1" is sent in
                            // that case.
                            lock_value = this.lock_combo.SelectedIndex;
                        }
                        catch { }

                        // The crop text goes through EscapeJson; the combo values are inserted
                        // exactly as GetComboValue returns them.
                        NetworkHelper.SendString("!{\"cmd\":\"updatecameraconfig\",\"param\":\"video\"," +
                                                            "\"value\":\"" + Common.GetComboValue(resolution_combo) + "\"," +
                                                            "\"value2\":\"" + Common.GetComboValue(bitrate_combo) + "\"," +
                                                            "\"value3\":\"" + Common.GetComboValue(fps_combo) + "\"," +
                                                            "\"value4\":\"" + EscapeJson(this.crop_field.Text) + "\"," +
                                                            "\"value5\":\"" + lock_value.ToString() + "\"}");
                        break;
                    }
                case "savebutton2":
                    {
                        int connection_mode = 0;
                        try
                        {
                            connection_mode = this.connection_combo.SelectedIndex;
                        }
                        catch { }

                        // The unused value3 to value5 are sent as empty strings, so both updates
                        // carry the same set of fields.
                        NetworkHelper.SendString("!{\"cmd\":\"updatecameraconfig\",\"param\":\"connection\"," +
                                                            "\"value\":\"" + connection_mode.ToString() + "\"," +
                                                            "\"value2\":\"" + EscapeJson(this.host_field.Text) + "\"," +
                                                            "\"value3\":\"" + "" + "\"," +
                                                            "\"value4\":\"" + "" + "\"," +
                                                            "\"value5\":\"" + "" + "\"}");
                        break;
                    }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var button_name = ((Button)sender).Name;

            switch (button_name)
            {
                case "set_q1_crop":
                    {
                        // Presets only fill the crop field; nothing is sent until savebutton is
                        // clicked.
                        this.crop_field.Text = "1280:720:1500:350";
                        break;
                    }
                case "set_q2_crop":
                    {
                        this.crop_field.Text = "1600:900:2017:510";
                        break;
                    }
            }

        }
    }
}
