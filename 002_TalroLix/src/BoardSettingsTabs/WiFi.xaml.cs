/*
 * Edits a board's Wi-Fi settings from a WPF tab. ParseConfig fills the camera link, network link,
 * fallback network, access point, country and static IP controls from a JSON config. Save
 * validates those controls and sends one hand-built updateconfig JSON command through
 * NetworkHelper. While the control is loaded, a one-second timer polls the board for access point
 * clients and interface info, and NetworkHelper_hookText matches the replies by their cmd field.
 * Scans started by OptionButton_Click return through hookJSON as cmd "wlanscan", and a second
 * timer marks them failed after thirty ticks. All interface combo boxes share one index scheme (0
 * none, 1 int, 2 ext, 3 ext2), which ParseConfig, ParseScanResults, Save and the scan requests
 * rely on.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using System.Threading;
using System.Windows.Threading;

namespace TalroLix.BoardSettingsTabs
{
    /// <summary>
    /// Логика взаимодействия для WiFi.xaml
    /// </summary>
    public partial class WiFi : UserControl
    {
        private BoxSettings owner;

        private bool loaded = false;

        /// <summary>
        /// Scan timeout timer. It is created on load but started only by a scan request, and each
        /// tick counts timerCounter down.
        /// </summary>
        private DispatcherTimer timer;
        /// <summary>
        /// Polling timer that asks the board for client and interface info once a second while the
        /// control is loaded.
        /// </summary>
        private DispatcherTimer timer2;
        /// <summary>
        /// Ticks left before a pending scan is reported as failed. A scan sets it to 30, which is
        /// about 30 seconds at the one-second interval.
        /// </summary>
        private int timerCounter = 0;

        /// <summary>
        /// Channel last read from the board config. FillChannels reselects it after rebuilding the
        /// channel lists, so it survives a change of country or mode.
        /// </summary>
        private int ap_channel = 0;

        public WiFi(BoxSettings owner)
        {
            this.owner = owner;
            InitializeComponent();
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Grid_Unloaded(object sender, RoutedEventArgs e)
        {
        }

            /// <summary>
            /// Runs each time the control enters the visual tree, which can happen more than once.
            /// UserControl_Unloaded removes the handlers attached here, so each handler stays
            /// subscribed once.
            /// </summary>
            private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            loaded = true;

            NetworkHelper.hookJSON += NetworkHelper_hookJSON;
            NetworkHelper.hookText += NetworkHelper_hookText;

            // Any timer left from an earlier load is stopped before it is replaced, so an old
            // instance cannot keep ticking into this handler.
            if (timer != null)
            {
                timer.Stop();
                timer = null;
            }
            timer = new DispatcherTimer();
            timer.Tick += new EventHandler(timer_Tick);
            timer.Interval = new TimeSpan(0, 0, 0, 0, 1000);

            if (timer2 != null)
            {
                timer2.Stop();
                timer2 = null;
            }
            timer2 = new DispatcherTimer();
            timer2.Tick += new EventHandler(timer2_Tick);
            timer2.Interval = new TimeSpan(0, 0, 0, 0, 1000);
            // Polling starts at once and runs until unload. The scan timer above is only
            // configured here, and OptionButton_Click starts it.
            timer2.Start();
        }

        /// <summary>
        /// Stops both timers and detaches from NetworkHelper, so a hidden tab neither polls the
        /// board nor updates its controls from replies.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (timer != null)
            {
                timer.Stop();
                timer = null;
            }
            if (timer2 != null)
            {
                timer2.Stop();
                timer2 = null;
            }

            try
            {
                NetworkHelper.hookText -= NetworkHelper_hookText;
            }
            catch { }
            try
            {
                NetworkHelper.hookJSON -= NetworkHelper_hookJSON;
            }
            catch { }
        }

        /// <summary>
        /// Only clears the "changes sent" note left by an earlier Save. The tab argument is not
        /// read.
        /// </summary>
        public void Init(string tab)
        {
            save_status.Content = "";
        }

        /// <summary>
        /// Counts down from the 30 set by a scan request. A scan reply handled in
        /// NetworkHelper_hookJSON stops the timer first, so reaching zero means no result came back
        /// in time. All three status labels are marked failed because one timer serves both the
        /// camera and the network scans.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            timerCounter -= 1;

            if (timerCounter == 0)
            {
                if (timer != null)
                {
                    timer.Stop();
                }

                cam_scan_status.Text = "failed";
                lan_scan_status.Text = "failed";
                lan_fb_scan_status.Text = "failed";
            }
        }

        /// <summary>
        /// Sends three requests on every tick. The answers are not returned here;
        /// NetworkHelper_hookText picks them up by their cmd field.
        /// </summary>
        private void timer2_Tick(object sender, EventArgs e)
        {
            NetworkHelper.JsonRequest("{\"cmd\":\"wlan\",\"param\":\"get_ap_clients\"}");
            NetworkHelper.JsonRequest("{\"cmd\":\"wlan\",\"param\":\"get_wlan_info\"}");
            NetworkHelper.JsonRequest("{\"cmd\":\"wlan\",\"param\":\"get_cam_info\"}");
        }

        /// <summary>
        /// Handles structured replies and uses only cmd "wlanscan". Here param names the scanned
        /// role or interface and value carries the network list. The timeout timer is stopped at
        /// once, and the UI work is queued to the control's dispatcher.
        /// </summary>
        private void NetworkHelper_hookJSON(BoardConfig config)
        {
            if (config == null) return;
            if (config.cmd == "wlanscan")
            {
                if (timer != null)
                {
                    timer.Stop();
                }
                // Controls are updated only inside the dispatcher callback, so they change on the
                // control's thread whichever thread raised the event.
                this.Dispatcher.BeginInvoke(new ThreadStart(delegate
                {
                    cam_scan_status.Text = "";
                    lan_scan_status.Text = "";
                    lan_fb_scan_status.Text = "";
                    ParseScanResults(config.param, config.value);
                }));
            }
        }

        /// <summary>
        /// Handles raw text replies by trying two reply shapes in turn. Each deserialization sits
        /// in its own try, so a message that fails the first shape is still tried as the second,
        /// and any parse error is swallowed.
        /// </summary>
        private void NetworkHelper_hookText(string message)
        {
            try
            {
                ApClientsAnswer ans = JsonConvert.DeserializeObject<ApClientsAnswer>(message);
                if (ans != null)
                {
                	if (ans.cmd == "ap_clients")
                    {
                        string ap_data = "";

                        // Builds one block per client: name and ip on the first line, then
                        // indented TX, RX, connection time in seconds and MAC lines, then a blank
                        // separator line. With no clients the pane is set to an empty string.
                        for (int i = 0; i < ans.value.Length; i++)
                        {
                            ap_data += ans.value[i].name + " " + ans.value[i].ip + "\n";
                            ap_data += "  TX: " + ans.value[i].tx.ToString() + " mbit/s\n";
                            ap_data += "  RX: " + ans.value[i].rx.ToString() + " mbit/s\n";
                            ap_data += "  Connection time: " + ans.value[i].time.ToString() + " seconds\n";
                            ap_data += "  MAC: " + ans.value[i].mac + "\n";
                            ap_data += "\n";
                        }

                        this.Dispatcher.BeginInvoke(new ThreadStart(delegate
                        {
                            ap_clients_list.Text = ap_data;
                        }));
                    }
                    if (ans.cmd == "ap_info")
                    {
                        string info_text = "";

                        try
                        {
                            // Turns HTML line breaks into newlines and rejoins the pieces, each
                            // ending in a newline, so "a<br>b" becomes "a\nb\n". A null text
                            // throws here, and the pane is then set to an empty string.
                            string[] t = ans.text.Replace("<br>", "\n").Split('\n');
                            for (int i = 0; i < t.Length; i++)
                            {
                                info_text += t[i] + "\n";
                            }
                        }
                        catch { }

                        this.Dispatcher.BeginInvoke(new ThreadStart(delegate
                        {
                            ap_iface_info.Text = info_text;
                        }));
                    }
                }

                ans = null;
            }
            catch { }

            // The same message is parsed again as InfoAnswer, whose value is a single string, to
            // fill the WLAN and camera interface info panes.
            try
            {
                InfoAnswer ans = JsonConvert.DeserializeObject<InfoAnswer>(message);
                if (ans != null)
                {
                    if (ans.cmd == "wlan_if_info")
                    {
                        Application.Current.Dispatcher.BeginInvoke(new ThreadStart(delegate
                        {
                            wlan_info_textarea.Text = ans.value.Replace("<br>", "\n");
                        }));
                    }
                    if (ans.cmd == "camera_if_info")
                    {
                        Application.Current.Dispatcher.BeginInvoke(new ThreadStart(delegate
                        {
                            cam_info_textarea.Text = ans.value.Replace("<br>", "\n");
                        }));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills the scan result combo boxes. param is either a role (cam, lan) or an interface
        /// name (int, ext, ext2). An interface name is matched against the role boxes by the shared
        /// index; for example, "ext" fills the camera list only when cam_ifacename.SelectedIndex is
        /// 2. A null or empty list returns before the status labels are cleared.
        /// </summary>
        private void ParseScanResults(string param, string json_string)
        {
            if (string.IsNullOrEmpty(json_string)) return;

            ComboBox list = null;
            ComboBox list2 = null;

            cam_scan_status.Text = "";
            lan_scan_status.Text = "";
            lan_fb_scan_status.Text = "";

            // An unknown param leaves both targets null, so no list changes, although the status
            // labels have already been cleared.
            switch (param)
            {
                case "cam":
                    list = cam_networks_list;
                    break;
                case "lan":
                    list = lan_networks_list;
                    break;
                // The two checks run independently. If both roles used the same interface, the
                // network check comes second and replaces the camera target. The network role
                // always fills the fallback list as well.
                case "int":
                    if (cam_ifacename.SelectedIndex == 1)
                    {
                        list = cam_networks_list;
                    }
                    if (lan_ifacename.SelectedIndex == 1)
                    {
                        list = lan_networks_list;
                        list2 = lan_fb_networks_list;
                    }
                    break;
                case "ext":
                    if (cam_ifacename.SelectedIndex == 2)
                    {
                        list = cam_networks_list;
                    }
                    if (lan_ifacename.SelectedIndex == 2)
                    {
                        list = lan_networks_list;
                        list2 = lan_fb_networks_list;
                    }
                    break;
                case "ext2":
                    if (cam_ifacename.SelectedIndex == 3)
                    {
                        list = cam_networks_list;
                    }
                    if (lan_ifacename.SelectedIndex == 3)
                    {
                        list = lan_networks_list;
                        list2 = lan_fb_networks_list;
                    }
                    break;
            }

            try
            {
                // The value is a comma-separated SSID list that may contain <br> markers; for
                // example, "HomeNet,Office<br>" yields the items "HomeNet" and "Office". Both
                // combo boxes get the same List instance as ItemsSource.
                json_string = json_string.Replace("<br>", "");

                List<string> data = new List<string>();

                string[] networks = json_string.Split(',');
                for (int i = 0; i < networks.Length; i++)
                {
                    data.Add(networks[i]);
                }

                if (list != null)
                {
                    // Setting ItemsSource replaces any earlier items. The lists were hidden when
                    // the scan started and are shown again here.
                    list.ItemsSource = data;
                    list.Visibility = Visibility.Visible;
                }

                if (list2 != null)
                {
                    list2.ItemsSource = data;
                    list2.Visibility = Visibility.Visible;
                }
            }
            catch (Exception exc) { }
        }

        /// <summary>
        /// Loads the board's Wi-Fi config JSON into the controls. Unknown JSON members are ignored,
        /// and a parse failure returns without changing any control.
        /// </summary>
        public void ParseConfig(string json_string)
        {
            ConfigWiFi m;
            try
            {
                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.MissingMemberHandling = MissingMemberHandling.Ignore;

                m = JsonConvert.DeserializeObject<ConfigWiFi>(json_string, settings);
            }
            catch (Exception exc) { return; }

            // Interface names map to the shared combo index: int is 1, ext is 2, ext2 is 3, and
            // anything else, including null or empty, is 0 (none).
            switch(m.camera_iface)
            {
            	case "int":
                    cam_ifacename.SelectedIndex = 1;
                    break;
                case "ext":
                    cam_ifacename.SelectedIndex = 2;
                    break;
                case "ext2":
                    cam_ifacename.SelectedIndex = 3;
                    break;
                default:
                    cam_ifacename.SelectedIndex = 0;
                    break;
            }

            cam_ssid_field.Text = m.camera_ssid;
            cam_psk_field.Text = m.camera_psk;

            switch (m.wifi_iface)
            {
            	case "int":
                    lan_ifacename.SelectedIndex = 1;
                    break;
                case "ext":
                    lan_ifacename.SelectedIndex = 2;
                    break;
                case "ext2":
                    lan_ifacename.SelectedIndex = 3;
                    break;
                default:
                    lan_ifacename.SelectedIndex = 0;
                    break;
            }

            lan_ssid_field.Text = m.wifi_ssid;
            lan_psk_field.Text = m.wifi_psk;

            lan_ssid_fb_field.Text = m.wifi_fb_ssid;
            lan_psk_fb_field.Text = m.wifi_fb_psk;

            // Only the exact string "1" checks the emergency access point box.
            emergency_ap_enabled_field.IsChecked = (m.wifi_em_ap == "1") ? true : false;

	        switch (m.ap_iface)
            {
            	case "int":
                    ap_ifacename.SelectedIndex = 1;
                    break;
                case "ext":
                    ap_ifacename.SelectedIndex = 2;
                    break;
                case "ext2":
                    ap_ifacename.SelectedIndex = 3;
                    break;
                default:
                    ap_ifacename.SelectedIndex = 0;
                    break;
            }

            ap_ssid_field.Text = m.ap_ssid;
            ap_psk_field.Text = m.ap_psk;

            // Selects the country whose item text equals ap_country. The loop has no break, so the
            // last match wins, and with no match the previous selection stays. A changed selection
            // triggers FillChannels through ap_wifi_country_field_SelectionChanged.
            for (int i = 0; i < ap_wifi_country_field.Items.Count; i++)
            {
                if (((ComboBoxItem)ap_wifi_country_field.Items[i]).Content.ToString() == m.ap_country)
                {
                    ap_wifi_country_field.SelectedIndex = i;
                }
            }

            // ap_mode is numeric here: 2 selects mode index 0 and the 2.4 GHz list; 5 and 52
            // select index 1; 54 selects index 2; 58 selects index 3. Save writes these indexes
            // back as "2.4", "52", "54" and "58". Setting SelectedItem selects only if the channel
            // string is already in the list.
            if (m.ap_mode == 2)
            {
                ap_mode_field.SelectedIndex = 0;
                ap_wifi_channel24_field.SelectedItem = m.ap_channel.ToString();
            }
            if (m.ap_mode == 5 || m.ap_mode == 52)
            {
                ap_mode_field.SelectedIndex = 1;
                ap_wifi_channel58_field.SelectedItem = m.ap_channel.ToString();
            }
            if (m.ap_mode == 54)
            {
                ap_mode_field.SelectedIndex = 2;
                ap_wifi_channel58_field.SelectedItem = m.ap_channel.ToString();
            }
            if (m.ap_mode == 58)
            {
                ap_mode_field.SelectedIndex = 3;
                ap_wifi_channel58_field.SelectedItem = m.ap_channel.ToString();
            }

            // Stored after the combo changes above. Their SelectionChanged handlers queue
            // FillChannels with BeginInvoke, so when it runs it reselects this channel in the
            // rebuilt lists.
            this.ap_channel = m.ap_channel;

            // Each IP label shows "Current IP: " plus the address, or is blanked when the board
            // reports none.
            if (!string.IsNullOrEmpty(m.camera_ip))
            {
                cam_iface_ip.Text = "Current IP: " + m.camera_ip;
            }
            else
            {
                cam_iface_ip.Text = "";
            }

            if (!string.IsNullOrEmpty(m.wifi_ip))
            {
                lan_iface_ip.Text = "Current IP: " + m.wifi_ip;
            }
            else
            {
                lan_iface_ip.Text = "";
            }

            if (!string.IsNullOrEmpty(m.ap_ip))
            {
                ap_iface_ip.Text = "Current IP: " + m.ap_ip;
            }
            else
            {
                ap_iface_ip.Text = "";
            }

            Common.SetComboValue(system_country_field, m.sys_country);

            manual_ip_enabled_field.IsChecked = m.wifi_s_enabled;
            manual_ip_addr_field.Text = m.wifi_s_addr;
            manual_ip_mask_field.Text = m.wifi_s_mask;
            manual_ip_gw_field.Text = m.wifi_s_gw;
            manual_ip_dns_field.Text = m.wifi_s_dns;

            // For app types 1, 2, 3, 8 and 9 the camera tab is hidden and the camera interface
            // reset to none, so a later Save sends an empty camera interface. The network tab is
            // selected so the hidden tab does not stay selected.
            switch (PacketParser.app_type)
            {
                case 1:
                case 2:
                case 3:
                case 8:
                case 9:
                    {
                        tab_camera.Visibility = Visibility.Collapsed;
                        cam_ifacename.SelectedIndex = 0;
                        tab_network.IsSelected = true;
                        break;
                    }
                default:
                    tab_camera.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Validates the form, builds the updateconfig command by string concatenation, and sends
        /// it after the user confirms. Validation stops at the first failure with a message box and
        /// sends nothing.
        /// </summary>
        private void Save()
        {
            string sys_country = GetComboBoxValue2(system_country_field);
            string ap_channel = "";

            string mode = "";
            string country_code = "";

            // The mode index chooses both the mode code and the channel list that supplies the
            // channel. Index 0 reads the 2.4 GHz list, and indexes 1 to 3 read the 5 GHz list.
            // With no mode selected, both stay empty.
            if (ap_mode_field.SelectedIndex == 0)
            {
                mode = "2.4";
                try
                {
                    ap_channel = GetComboBoxValue(ap_wifi_channel24_field);
                }
                catch { };
            }
            if (ap_mode_field.SelectedIndex == 1)
            {
                mode = "52";
                try
                {
                    ap_channel = GetComboBoxValue(ap_wifi_channel58_field);
                }
                catch { };
            }
            if (ap_mode_field.SelectedIndex == 2)
            {
                mode = "54";
                try
                {
                    ap_channel = GetComboBoxValue(ap_wifi_channel58_field);
                }
                catch { };
            }
            if (ap_mode_field.SelectedIndex == 3)
            {
                mode = "58";
                try
                {
                    ap_channel = GetComboBoxValue(ap_wifi_channel58_field);
                }
                catch { };
            }
            country_code = GetComboBoxValue2(ap_wifi_country_field);

            // Rules apply only to roles that have an interface. The camera and network passwords
            // may be empty but otherwise need 8 or more characters. The network SSID must be set,
            // and the access point needs both an SSID and a password of 8 or more characters.
            if (cam_ifacename.SelectedIndex > 0)
            {
                if (cam_psk_field.Text.Length > 0)
                {
                    if (cam_psk_field.Text.Length < 8)
                    {
                        MessageBox.Show("Camera connection password is too short. 8 or more letters needed.");
                        return;
                    }
                }
            }

            if (lan_ifacename.SelectedIndex > 0)
            {
                if (lan_ssid_field.Text.Length == 0)
                {
                    MessageBox.Show("Network connection SSID is empty");
                    return;
                }

                if (lan_psk_field.Text.Length > 0)
                {
                    if (lan_psk_field.Text.Length < 8)
                    {
                        MessageBox.Show("Network connection password is too short. 8 or more letters needed.");
                        return;
                    }
                }
            }

            if (ap_ifacename.SelectedIndex > 0)
            {
                if (ap_ssid_field.Text.Length == 0)
                {
                    MessageBox.Show("Access Point SSID is empty");
                    return;
                }

                if (ap_psk_field.Text.Length < 8)
                {
                    MessageBox.Show("Access Point password is too short. 8 or more letters needed.");
                    return;
                }
            }

            // Free-text fields go through EscapeJson so quotes or backslashes keep the hand-built
            // JSON well formed. Interface, mode, channel and country values come from fixed lists
            // and are inserted as they are.
            int wifi_manual_enabled = ((bool)manual_ip_enabled_field.IsChecked) ? 1 : 0;
            string wifi_s_addr = EscapeJson(manual_ip_addr_field.Text);
            string wifi_s_mask = EscapeJson(manual_ip_mask_field.Text);
            string wifi_s_gw = EscapeJson(manual_ip_gw_field.Text);
            string wifi_s_dns = EscapeJson(manual_ip_dns_field.Text);

            // Fields are positional. value to value3 hold camera interface, SSID and password;
            // value4 to value6 the network; value7 to value9 the access point. value10 to value12
            // hold AP mode, channel and country, and value13 the system country. value14 to
            // value18 hold the static IP flag, address, mask, gateway and DNS. value19 and value20
            // hold the fallback network, and value21 the emergency AP flag as "1" or "0".
            string cmd = "{\"cmd\":\"updateconfig\",\"param\":\"wlan\",";

            cmd += "\"value\":\"" + GetMetaIfaceByIndex(cam_ifacename.SelectedIndex) + "\",\"value2\":\"" + EscapeJson(cam_ssid_field.Text) + "\",\"value3\":\"" + EscapeJson(cam_psk_field.Text) + "\",";
            cmd += "\"value4\":\"" + GetMetaIfaceByIndex(lan_ifacename.SelectedIndex) + "\",\"value5\":\"" + EscapeJson(lan_ssid_field.Text) + "\",\"value6\":\"" + EscapeJson(lan_psk_field.Text) + "\",";
            cmd += "\"value7\":\"" + GetMetaIfaceByIndex(ap_ifacename.SelectedIndex) + "\",\"value8\":\"" + EscapeJson(ap_ssid_field.Text) + "\",\"value9\":\"" + EscapeJson(ap_psk_field.Text) + "\",";

            cmd += "\"value10\":\"" + mode + "\",\"value11\":\"" + ap_channel + "\",\"value12\":\"" + country_code + "\",";
            cmd += "\"value13\":\"" + sys_country + "\",";

            cmd += "\"value14\":\"" + wifi_manual_enabled.ToString() + "\",";
            cmd += "\"value15\":\"" + wifi_s_addr + "\",";
            cmd += "\"value16\":\"" + wifi_s_mask + "\",";
            cmd += "\"value17\":\"" + wifi_s_gw + "\",";
            cmd += "\"value18\":\"" + wifi_s_dns + "\",";

            cmd += "\"value19\":\"" + EscapeJson(lan_ssid_fb_field.Text) + "\",\"value20\":\"" + EscapeJson(lan_psk_fb_field.Text) + "\",";

            cmd += "\"value21\":\"" + (((bool)emergency_ap_enabled_field.IsChecked) ? "1":"0") + "\"";

            cmd += "}";

            // The confirmation comes after validation and building, so answering No discards the
            // built command and leaves save_status unchanged.
            if (MessageBox.Show("Wi-Fi settings will be changed", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            {
                return;
            }

            NetworkHelper.SendString(cmd);

            save_status.Content = "changes sent";
        }

        /// <summary>
        /// Inverse of the ParseConfig mapping: 1 gives int, 2 ext, 3 ext2. Index 0 or any other
        /// index gives an empty name, meaning no interface.
        /// </summary>
        private string GetMetaIfaceByIndex(int index)
        {
            switch (index)
            {
                case 1: return "int";
                case 2: return "ext";
                case 3: return "ext2";
                default:
                    return "";
            }
        }

        /// <summary>
        /// JsonConvert.ToString returns a complete JSON string literal with surrounding double
        /// quotes. Stripping the first and last character leaves the escaped body; for example,
        /// ab"c becomes ab\"c. Null is treated as empty and gives an empty result.
        /// </summary>
        private static string EscapeJson(string value)
        {
            string quoted = JsonConvert.ToString(value ?? "");
            return quoted.Substring(1, quoted.Length - 2);
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        /// <summary>
        /// Keeps one interface from serving two roles. It acts only while the dropdown is open, so
        /// programmatic changes such as those in ParseConfig are not checked. On a clash the box
        /// falls back to index 0 (none), and a warning names the role that already holds the
        /// interface. Index 0 itself never clashes.
        /// </summary>
        private void adapter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            if (cb.SelectedIndex == -1) return;
            if (!cb.IsDropDownOpen) return;

            // The item text is read before any reset, so the warning names the interface the user
            // picked.
            string iface = ((ComboBoxItem)(cb.SelectedItem)).Content.ToString();

            switch (cb.Name)
            {
                case "cam_ifacename":
                    {
                        if (cb.SelectedIndex > 0)
                        {
                            if (lan_ifacename.SelectedIndex == cb.SelectedIndex)
                            {
                                cb.SelectedIndex = 0;
                                MessageBox.Show(iface + " already used by Network Connection", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                            else
                            if (ap_ifacename.SelectedIndex == cb.SelectedIndex)
                            {
                                cb.SelectedIndex = 0;
                                MessageBox.Show(iface + " already used by Access Point", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                    }
                    break;
                case "lan_ifacename":
                    {
                        if (cb.SelectedIndex > 0)
                        {
                            if (cam_ifacename.SelectedIndex == cb.SelectedIndex)
                            {
                                cb.SelectedIndex = 0;
                                MessageBox.Show(iface + " already used by Camera Connection", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                            else
                            if (ap_ifacename.SelectedIndex == cb.SelectedIndex)
                            {
                                cb.SelectedIndex = 0;
                                MessageBox.Show(iface + " already used by Access Point", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                    }
                    break;
                case "ap_ifacename":
                    {
                        if (cb.SelectedIndex > 0)
                        {
                            if (cam_ifacename.SelectedIndex == cb.SelectedIndex)
                            {
                                cb.SelectedIndex = 0;
                                MessageBox.Show(iface + " already used by Camera connection", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                            else
                            if (lan_ifacename.SelectedIndex == cb.SelectedIndex)
                            {
                                cb.SelectedIndex = 0;
                                MessageBox.Show(iface + " already used by Network Connection", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Starts a network scan for the role whose button was clicked. The list is hidden and
        /// cleared, the request names the interface from the role's combo box, and the 30-tick
        /// timeout is armed. The result comes back through NetworkHelper_hookJSON.
        /// </summary>
        private void OptionButton_Click(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;

            switch (name)
            {
                case "cam_networks_scan_Button":
                    {
                        cam_scan_status.Text = "scanning...";
                        cam_networks_list.Visibility = Visibility.Collapsed;
                        try
                        {
                            // Items.Clear throws while ItemsSource is set, which is the case after
                            // an earlier scan result, so the exception is ignored. The hidden list
                            // gets new items when results arrive.
                            cam_networks_list.Items.Clear();
                        }
                        catch { }

                        string cam_iface = "";
                        switch (cam_ifacename.SelectedIndex)
                        {
                            // With no interface selected, nothing is requested and the timer is
                            // not started.
                            case 0: return;
                            case 1: cam_iface = "int"; break;
                            case 2: cam_iface = "ext"; break;
                            case 3: cam_iface = "ext2"; break;
                        }
                        NetworkHelper.JsonRequest("{\"cmd\":\"wlan\",\"param\":\"scan\",\"value\":\"" + cam_iface + "\"}");
                        timerCounter = 30;
                        timer.Start();
                        break;
                    }
                // Both network buttons scan the network role's interface and reset both the main
                // and fallback lists, because one scan result fills both.
                case "lan_networks_scan_Button":
                case "lan_fb_networks_scan_Button":
                    {
                        lan_scan_status.Text = "scanning...";
                        lan_networks_list.Visibility = Visibility.Collapsed;
                        try
                        {
                            lan_networks_list.Items.Clear();
                        }
                        catch { }

                        lan_fb_scan_status.Text = "scanning...";
                        lan_fb_networks_list.Visibility = Visibility.Collapsed;
                        try
                        {
                            lan_fb_networks_list.Items.Clear();
                        }
                        catch { }

                        string lan_iface = "";
                        switch (lan_ifacename.SelectedIndex)
                        {
                            case 0: return;
                            case 1: lan_iface = "int"; break;
                            case 2: lan_iface = "ext"; break;
                            case 3: lan_iface = "ext2"; break;
                        }
                        NetworkHelper.JsonRequest("{\"cmd\":\"wlan\",\"param\":\"scan\",\"value\":\"" + lan_iface + "\"}");
                        timerCounter = 30;
                        timer.Start();
                        break;
                    }
            }
        }

        /// <summary>
        /// Copies the picked SSID into the matching text field. When ItemsSource is replaced the
        /// selection can become null, and the exception from ToString is ignored.
        /// </summary>
        private void wifilist_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = (ComboBox)sender;

            try
            {
                switch (cb.Name)
                {
                    case "cam_networks_list":
                        cam_ssid_field.Text = cb.SelectedValue.ToString();
                        break;
                    case "lan_networks_list":
                        lan_ssid_field.Text = cb.SelectedValue.ToString();
                        break;
                    case "lan_fb_networks_list":
                        lan_ssid_fb_field.Text = cb.SelectedValue.ToString();
                        break;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Both country and mode changes rebuild the channel lists. The call is queued on the
        /// dispatcher, so it runs after the current handler; during ParseConfig that is after
        /// ap_channel has been stored.
        /// </summary>
        private void ap_wifi_country_field_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new ThreadStart(delegate
            {
                FillChannels(GetComboBoxValue2(ap_wifi_country_field), GetComboBoxValue2(ap_mode_field));
            }));
        }

        private void ap_mode_field_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new ThreadStart(delegate
            {
                FillChannels(GetComboBoxValue2(ap_wifi_country_field), GetComboBoxValue2(ap_mode_field));
            }));
        }

        /// <summary>
        /// Rebuilds the 2.4 GHz and 5 GHz channel lists for a country and mode, then reselects the
        /// stored ap_channel. Only CN and US are handled; any other code leaves both lists as they
        /// were. mode is the text of the mode combo item, and only "5G 40MHz" and "5G 80MHz" narrow
        /// the 5 GHz list. Any other text, including the 2.4 GHz mode, gets the full list.
        /// </summary>
        public void FillChannels(string country_code, string mode)
        {
            ComboBox apWiFiChannel24 = ap_wifi_channel24_field;
            ComboBox apWiFiChannel58 = ap_wifi_channel58_field;

                switch (country_code)
                {
                    case "CN":
                        {
                            apWiFiChannel24.Items.Clear();
                            apWiFiChannel24.Items.Add("1");
                            apWiFiChannel24.Items.Add("2");
                            apWiFiChannel24.Items.Add("3");
                            apWiFiChannel24.Items.Add("4");
                            apWiFiChannel24.Items.Add("5");
                            apWiFiChannel24.Items.Add("6");
                            apWiFiChannel24.Items.Add("7");
                            apWiFiChannel24.Items.Add("8");
                            apWiFiChannel24.Items.Add("9");
                            apWiFiChannel24.Items.Add("10");
                            apWiFiChannel24.Items.Add("11");

                            apWiFiChannel58.Items.Clear();
                            // CN lists 5 GHz channels 149 to 165 in steps of 4 and keeps only 149
                            // and 157 for 40 MHz. It adds none for 80 MHz, leaving that list
                            // empty.
                            if (mode != "5G 40MHz" && mode != "5G 80MHz")
                            {
                                apWiFiChannel58.Items.Add("149");
                                apWiFiChannel58.Items.Add("153");
                                apWiFiChannel58.Items.Add("157");
                                apWiFiChannel58.Items.Add("161");
                                apWiFiChannel58.Items.Add("165");
                            }
                            else
                            if (mode == "5G 40MHz")
                            {
                                apWiFiChannel58.Items.Add("149");
                                apWiFiChannel58.Items.Add("157");
                            }
                        }
                        break;
                    case "US":
                        {
                            apWiFiChannel24.Items.Clear();
                            apWiFiChannel24.Items.Add("1");
                            apWiFiChannel24.Items.Add("2");
                            apWiFiChannel24.Items.Add("3");
                            apWiFiChannel24.Items.Add("4");
                            apWiFiChannel24.Items.Add("5");
                            apWiFiChannel24.Items.Add("6");
                            apWiFiChannel24.Items.Add("7");
                            apWiFiChannel24.Items.Add("8");
                            apWiFiChannel24.Items.Add("9");
                            apWiFiChannel24.Items.Add("10");
                            apWiFiChannel24.Items.Add("11");

                            apWiFiChannel58.Items.Clear();
                            // US covers 36 to 64 and 149 to 165 in steps of 4. 40 MHz keeps every
                            // second channel from 36 and from 149 (36, 44, 52, 60, 149, 157), and
                            // 80 MHz keeps only 36 and 149.
                            if (mode != "5G 40MHz" && mode != "5G 80MHz")
                            {
                                apWiFiChannel58.Items.Add("36");
                                apWiFiChannel58.Items.Add("40");
                                apWiFiChannel58.Items.Add("44");
                                apWiFiChannel58.Items.Add("48");
                                apWiFiChannel58.Items.Add("52");
                                apWiFiChannel58.Items.Add("56");
                                apWiFiChannel58.Items.Add("60");
                                apWiFiChannel58.Items.Add("64");
                                apWiFiChannel58.Items.Add("149");
                                apWiFiChannel58.Items.Add("153");
                                apWiFiChannel58.Items.Add("157");
                                apWiFiChannel58.Items.Add("161");
                                apWiFiChannel58.Items.Add("165");
                            }
                            else
                            if (mode == "5G 40MHz")
                            {
                                apWiFiChannel58.Items.Add("36");
                                apWiFiChannel58.Items.Add("44");
                                apWiFiChannel58.Items.Add("52");
                                apWiFiChannel58.Items.Add("60");
                                apWiFiChannel58.Items.Add("149");
                                apWiFiChannel58.Items.Add("157");
                            }
                            else
                            if (mode == "5G 80MHz")
                            {
                                apWiFiChannel58.Items.Add("36");
                                apWiFiChannel58.Items.Add("149");
                            }
                        }
                        break;
                }

                // The same channel is set on both lists, and it is selected only in the list that
                // contains that string; for example, ap_channel 6 matches the 2.4 GHz list and 149
                // the 5 GHz one.
                apWiFiChannel24.SelectedItem = this.ap_channel.ToString();
                apWiFiChannel58.SelectedItem = this.ap_channel.ToString();
        }

        /// <summary>
        /// For combo boxes filled with plain strings, such as the channel lists. Returns "" when
        /// nothing is selected.
        /// </summary>
        private string GetComboBoxValue(ComboBox obj)
        {
            string ret = "";
            if (obj.SelectedIndex < 0) return ret;
            ret = obj.SelectedValue.ToString();
            return ret;
        }

        /// <summary>
        /// For combo boxes whose items are ComboBoxItem elements, such as the country and mode
        /// lists. Returns the item's text, or "" when nothing is selected.
        /// </summary>
        private string GetComboBoxValue2(ComboBox obj)
        {
            string ret = "";
            if (obj.SelectedIndex < 0) return ret;
            ret = ((ComboBoxItem)obj.SelectedValue).Content.ToString();
            return ret;
        }
    }
}
