using System;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.CameraControl
{
    public partial class RTSP_camera_SettingsWindow : Window
    {
        public delegate void MethodOnClosed();
        public event MethodOnClosed onClosed;

        public RTSP_camera_SettingsWindow()
        {
            this.InitializeComponent();
        }

        bool loaded = false;
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded) { return; }
            loaded = true;

            NetworkHelper.SendString("!{\"cmd\":\"getcameraconfig\"}");
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (onClosed != null) { onClosed(); }
        }

        /// <summary>
        /// Gets the same comma-split pairs as RTSP_camera.Parse. Values may hold '=', so everything
        /// after the first '=' is rejoined.
        /// </summary>
        public void Parse(string[] _params)
        {
            foreach (string sss in _params)
            {
                var kv = sss?.Split('=');
                // A null entry makes kv null and this check throw; Split never returns null
                // entries.
                if (kv.Length >= 2)
                {
                    var key = kv[0];
                    var value = kv[1];
                    if (kv.Length > 2)
                    {
                        for (int j = 2; j < kv.Length; j++)
                        {
                            value += "=" + kv[j];
                        }
                    }

                    switch (key)
                    {
                        case "cfg_rtsp_url": rtsp_url.Text = value; break;
                        case "cfg_rtsp_username": rtsp_username.Text = value; break;
                        case "cfg_rtsp_password": rtsp_password.Text = value; break;
                        case "cfg_rtsp_protocol": Common.SetComboValue(rtsp_protocol, value); break;

                        case "cfg_onvif_enabled": onvif_enabled.IsChecked = (value == "1"); break;
                        case "cfg_onvif_addr": onvif_addr.Text = value; break;
                        case "cfg_onvif_username": onvif_username.Text = value; break;
                        case "cfg_onvif_password": onvif_password.Text = value; break;
                        case "cfg_onvif_control_only": onvif_control_only.IsChecked = (value == "1"); break;

                        // 2025/03/19 add autoscan
                        case "onvif_scan_result": 
                            // A blank first entry means the real cameras start at index 1, and
                            // picking one fires SelectionChanged.
                            onvif_camlist.Items.Add("");
                            scan_status.Visibility = Visibility.Collapsed;
                            try
                            {
                                // The result is "name:address" items separated by ';'. Only the
                                // text before the second ':' is shown, so an address with a port
                                // is cut. Any bad item stops the rest via the empty catch and
                                // leaves the list hidden.
                                string[] sp = value.Split(';');
                                for (int j = 0; j < sp.Length; j++)
                                {
                                    if (!string.IsNullOrEmpty(sp[j]))
                                    {
                                        string[] sp2 = sp[j].Split(':');
                                        string s2 = sp2[0];
                                        string s3 = sp2[1];
                                        onvif_camlist.Items.Add(s2 + " " + s3);
                                    }
                                }
                                onvif_camlist.Visibility = Visibility.Visible;
                            }
                            catch { }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// JsonConvert.ToString returns a quoted JSON string; the outer quotes are removed so the
        /// text can go inside the hand-built command. Null becomes an empty string.
        /// </summary>
        private static string JsonEscape(string value)
        {
            string quoted = Newtonsoft.Json.JsonConvert.ToString(value ?? "");
            return quoted.Substring(1, quoted.Length - 2);
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;

            switch (name)
            {
                case "savebutton1":
                    NetworkHelper.SendString("!{\"cmd\":\"updatecameraconfig\",\"param\":\"rtsp\",\"value\":\"" + JsonEscape(rtsp_url.Text) + "\",\"value2\":\"" + JsonEscape(rtsp_username.Text) + "\",\"value3\":\"" + JsonEscape(rtsp_password.Text) + "\",\"value4\":\"" + JsonEscape(Common.GetComboValue(rtsp_protocol)) + "\"}");
                    break;

                case "savebutton2":
                    // The values are sent as "1"/"0" strings, matching how Parse reads
                    // cfg_onvif_enabled and cfg_onvif_control_only.
                    NetworkHelper.SendString("!{\"cmd\":\"updatecameraconfig\",\"param\":\"onvif\",\"value\":\"" + JsonEscape(onvif_addr.Text) + "\",\"value2\":\"" + JsonEscape(onvif_username.Text) + "\",\"value3\":\"" + JsonEscape(onvif_password.Text) + "\",\"value4\":\"" + (onvif_enabled.IsChecked.Value ? "1" : "0") + "\",\"value5\":\"" + (onvif_control_only.IsChecked.Value ? "1" : "0") + "\"}");
                    break;
            }
        }

        private void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            // Old results are cleared first, because each scan result adds its own blank entry and
            // items.
            onvif_camlist.Items.Clear();
            scan_status.Visibility = Visibility.Visible;
            // 2025/03/19 add autoscan
            NetworkHelper.SendString("!{\"cmd\":\"onvif_scan\",\"param\":\"" + "" + "\",\"value\":\"" + "" + "\",\"value2\":\"" + "" + "\",\"value3\":\"" + "" + "\"}"); 
        }

        private void Onvif_camlist_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cmb = (ComboBox)sender;
            try
            {
                // The address is the last space-separated word of "name address", so names with
                // spaces still work. The blank entry and a cleared selection give an empty or null
                // value, and the catch leaves the address unchanged.
                string[] sp = cmb.SelectedValue.ToString().Split(' ');
                string s2 = sp[sp.Length-1];
                onvif_addr.Text = s2;
            } catch { }
        }
    }
}
