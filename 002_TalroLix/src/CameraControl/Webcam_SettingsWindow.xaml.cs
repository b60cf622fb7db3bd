/*
 * Edits the webcam's encoding and display settings in a separate window. On first load it asks for
 * the camera configuration with a getcameraconfig string. The reply's key=value pieces reach Parse
 * through Webcam.Parse and set the check boxes and combos. The save button reads every control
 * back and sends them in one updatecameraconfig command. Closing the window raises onClosed so the
 * owner can drop its reference.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.CameraControl
{
    public partial class Webcam_SettingsWindow : Window
    {
        string current_dev_name = "";
        string current_dev_file = "";
        List<DeviceItem> last_dev_list = new List<DeviceItem>();
        string platform = "";
        /// <summary>
        /// Guards Grid_Loaded so the configuration request goes out once per window, even if Loaded
        /// fires again.
        /// </summary>
        bool loaded = false;
        string setname = "";

        public delegate void MethodOnClosed();
        /// <summary>
        /// Raised from Window_Closed with no arguments; Webcam uses it to clear its reference to
        /// this window.
        /// </summary>
        public event MethodOnClosed onClosed;

        public Webcam_SettingsWindow()
        {
            InitializeComponent();
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded)
                return;
            loaded = true;

            NetworkHelper.SendString("!{\"cmd\":\"getcameraconfig\"}");
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (onClosed != null)
                onClosed.Invoke();
        }

        /// <summary>
        /// Each piece is logged and split on '='; segments after the first are joined back with
        /// '=', so "cfg_x=a=b" gives param cfg_x and value "a=b". Unknown keys and pieces without
        /// '=' are skipped.
        /// </summary>
        public void Parse(string[] _params)
        {
            foreach (string part in _params)
            {
                Log.Show("param: " + part);
                var pieces = part?.Split('=');
                if (pieces.Length >= 2)
                {
                    string param = pieces[0];
                    string value = pieces[1];
                    if (pieces.Length > 2)
                    {
                        for (int i = 2; i < pieces.Length; i++)
                        {
                            value += "=" + pieces[i];
                        }
                    }
                    switch (param)
                    {
                        case "cfg_encode":
                            cfg_encode.IsChecked = value == "1";
                            // Called directly so the block visibility matches even when IsChecked
                            // did not change and no Checked event fired.
                            cfg_encode_Checked(null, null);
                            break;
                        case "cfg_format":
                            Common.SetComboValue(cfg_video_format, value);
                            break;
                        case "cfg_resolution":
                            Common.SetComboValue(cfg_video_resolution, value);
                            break;
                        case "cfg_fps":
                            // "0" becomes "auto", the same mapping Webcam.Parse uses for its FPS
                            // label.
                            if (value == "0")
                                value = "auto";
                            Common.SetComboValue(cfg_video_fps, value);
                            break;
                        case "cfg_bitrate":
                            Common.SetComboValue(cfg_video_bitrate, value);
                            break;
                        case "cfg_show_on":
                            Common.SetComboValue(cfg_showon, value);
                            break;
                        case "cfg_sync":
                            cfg_sync.IsChecked = value == "1";
                            break;
                        case "cfg_convert":
                            cfg_convert.IsChecked = value == "1";
                            break;
                        case "cfg_resize":
                            Common.SetComboValue(cfg_resize, value);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// With encoding on, the encode block is shown and the show-on block hidden; with it off,
        /// the reverse.
        /// </summary>
        private void cfg_encode_Checked(object sender, RoutedEventArgs e)
        {
            if (cfg_encode.IsChecked.Value)
            {
                encode_block.Visibility = Visibility.Visible;
                show_block.Visibility = Visibility.Collapsed;
            }
            else
            {
                encode_block.Visibility = Visibility.Collapsed;
                show_block.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Dispatches by button name; only savebutton1 acts.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var name = ((Button)sender).Name;
            switch (name)
            {
                case "savebutton1":
                    string res =  Common.GetComboValue(cfg_video_resolution);
                    // Check boxes are sent as 1 or 0, and combo values as read.
                    int en = cfg_encode.IsChecked.Value ? 1 : 0;
                    string fps = Common.GetComboValue(cfg_video_fps);
                    string bit = Common.GetComboValue(cfg_video_bitrate);
                    string fmt = Common.GetComboValue(cfg_video_format);
                    string sync = cfg_sync.IsChecked.Value ? "1" : "0";
                    string convert = cfg_convert.IsChecked.Value ? "1" : "0";
                    string show = Common.GetComboValue(cfg_showon);
                    string resize = Common.GetComboValue(cfg_resize);
                    // Values are concatenated into the JSON text in fixed slots: value is the
                    // encode flag, value2 resolution, value3 fps, value4 bitrate, value5 format,
                    // value6 sync, value7 show-on, value8 resize, value9 convert.
                    NetworkHelper.SendString("!{\"cmd\":\"updatecameraconfig\",\"param\":\"webcam\",\"value\":\"" + en + "\",\"value2\":\"" + res + "\",\"value3\":\"" + fps + "\",\"value4\":\"" + bit + "\",\"value5\":\"" + fmt + "\",\"value6\":\"" + sync + "\",\"value7\":\"" + show + "\",\"value8\":\"" + resize + "\",\"value9\":\"" + convert + "\"}");
                    break;
                default: break;
            }
        }
    }
}
