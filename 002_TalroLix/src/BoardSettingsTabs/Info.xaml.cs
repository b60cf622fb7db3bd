/*
 * Code-behind for a board settings tab that shows device info and lets the user pick the board's
 * camera/app type, device name, autodetection flag and a Bluetooth device, then sends the choices
 * as a JSON "updateconfig" command through NetworkHelper. ParseConfig fills the controls from a
 * config reply and records the initial values, and MakeList builds the type list on the UI
 * dispatcher. Changing the selected type toggles the extra panels and asks the board for its
 * stored Bluetooth device. Replies arrive through NetworkHelper.hookText, which is subscribed only
 * while the control is loaded. Replies either update the Bluetooth label or fill the scan result
 * list.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TalroLix.BoardSettingsTabs
{
    public partial class Info : UserControl
    {
        /// <summary>
        /// Settings window that hosts this tab; Save uses it to switch the view after sending.
        /// </summary>
        private BoxSettings owner = null;
        /// <summary>
        /// Guards Grid_Loaded so the hookText handler is added once per load, even if Loaded fires
        /// more than once.
        /// </summary>
        bool loaded = false;
        /// <summary>
        /// Values from the last ParseConfig, reused by Show_all_cam_type_checkbox_Click to rebuild
        /// the list.
        /// </summary>
        int initial_app_type = 0;
        string initial_licenses_list = "";
        string initial_device_name = "";
        /// <summary>
        /// Fixed display order of selectable types. Entries with id -1 are separators or headings:
        /// MakeList never filters them out and never selects them.
        /// </summary>
        List<ApptypeItem> license_types_list = new List<ApptypeItem>();

        public Info(BoxSettings owner)
        {
            this.owner = owner;

            // A failed XAML load is only written to the console, so the constructor still finishes
            // and the type table below is still built.
            try
            {
                InitializeComponent();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }

            // The list is empty here because the constructor runs once. The order of these
            // additions is the order shown after any activated licenses.
            license_types_list.Clear();
            license_types_list.Add(new ApptypeItem(23, "DJI Goggles3/Goggles2/Integra/N3"));
            license_types_list.Add(new ApptypeItem(33, "DJI Goggles3/Goggles2/Integra/N3 Pro"));
            license_types_list.Add(new ApptypeItem(30, "DJI Goggles3 USB-A"));
            license_types_list.Add(new ApptypeItem(22, "DJI RC-N1,RC-N2,RC-N3"));
            license_types_list.Add(new ApptypeItem(32, "DJI RC-N1,RC-N2,RC-N3 Pro"));
            license_types_list.Add(new ApptypeItem(17, "DJI FPV Goggles V1/V2"));
            license_types_list.Add(new ApptypeItem(8, "DJI Go4 drones"));
            license_types_list.Add(new ApptypeItem(31, "DJI SDR"));
            license_types_list.Add(new ApptypeItem(38, "DJI RC Pro/Pro2"));
            license_types_list.Add(new ApptypeItem(-1, ""));
            license_types_list.Add(new ApptypeItem(0, "DJI Osmo/Osmo+/Pro/RAW Wi-Fi"));
            license_types_list.Add(new ApptypeItem(1, "DJI Osmo Pro/RAW with Wired video adapter"));
            license_types_list.Add(new ApptypeItem(3, "DJI Pocket Osmo USB"));
            license_types_list.Add(new ApptypeItem(4, "DJI Pocket Osmo Wi-Fi"));
            license_types_list.Add(new ApptypeItem(5, "DJI Osmo Action"));
            license_types_list.Add(new ApptypeItem(14, "DJI Pocket 2 USB"));
            license_types_list.Add(new ApptypeItem(15, "DJI Pocket 2 Wi-Fi"));
            license_types_list.Add(new ApptypeItem(26, "DJI Pocket 3"));
            license_types_list.Add(new ApptypeItem(34, "DJI Webcam"));
            license_types_list.Add(new ApptypeItem(29, "DJI Skyport cams"));
            license_types_list.Add(new ApptypeItem(-1, ""));
            license_types_list.Add(new ApptypeItem(-1, "--- Test stage devices ---"));
            license_types_list.Add(new ApptypeItem(25, "DJI Action 2/3/4"));
            license_types_list.Add(new ApptypeItem(28, "DJI Pilot drones"));
            license_types_list.Add(new ApptypeItem(-1, ""));
            license_types_list.Add(new ApptypeItem(-1, "--- Legacy devices ---"));
            license_types_list.Add(new ApptypeItem(2, "DJI Zenmuse"));
            license_types_list.Add(new ApptypeItem(6, "GoPro"));
            license_types_list.Add(new ApptypeItem(7, "Xiaomi Yi"));
            license_types_list.Add(new ApptypeItem(9, "StereoPi/Raspberry Pi"));
            license_types_list.Add(new ApptypeItem(10, "Insta360"));
            license_types_list.Add(new ApptypeItem(11, "Meta Quest (Android screen capture)"));
            license_types_list.Add(new ApptypeItem(12, "OBSBOT Tail"));
            license_types_list.Add(new ApptypeItem(13, "RTSP/ONVIF camera"));
            license_types_list.Add(new ApptypeItem(16, "Cosmostreamer Remote Client"));
            license_types_list.Add(new ApptypeItem(18, "NDI receiver"));
            license_types_list.Add(new ApptypeItem(19, "RTMP receiver"));
            license_types_list.Add(new ApptypeItem(20, "DJI RenroTec"));
            license_types_list.Add(new ApptypeItem(21, "UVC Webcam"));
            license_types_list.Add(new ApptypeItem(24, "Jetson Nano Camera"));
            license_types_list.Add(new ApptypeItem(27, "AirPlay"));
            license_types_list.Add(new ApptypeItem(37, "Youtube Receiver"));
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded) return;
            loaded = true;
            // Results from an earlier scan stay hidden until a new scan reply arrives.
            scan_results_area.Visibility = Visibility.Collapsed;

            NetworkHelper.hookText += NetworkHelper_hookText;
        }

        private void Grid_Unloaded(object sender, RoutedEventArgs e)
        {
            loaded = false;
            // Unsubscribing keeps an unloaded tab from handling network replies. Grid_Loaded
            // re-subscribes when the tab is shown again.
            NetworkHelper.hookText -= NetworkHelper_hookText;
        }

        /// <summary>
        /// Clears the status text and the remembered type and name. The `tab` argument and
        /// initial_licenses_list are left untouched.
        /// </summary>
        public void Init(string tab)
        {
            save_status.Content = "";
            initial_app_type = 0;
            initial_device_name = "";
        }

        public void ParseConfig(string json_string)
        {
            ConfigInfo JDS;

            try
            {
                JsonSerializerSettings settings = new JsonSerializerSettings();
                // Unknown JSON properties are ignored, so a reply may carry more fields than
                // ConfigInfo declares. Absent ones keep their defaults (null or 0).
                settings.MissingMemberHandling = MissingMemberHandling.Ignore;
                JDS = JsonConvert.DeserializeObject<ConfigInfo>(json_string, settings);
            }
            catch (Exception e)
            {
                // If the reply cannot be parsed, it is logged and no control is changed.
                Log.Show(e.ToString());
                return;
            }

            board_model.Text = JDS.board_model;
            app_version.Text = JDS.app_version;
            device_name_field.Text = JDS.device_name;

            // MakeList only queues its work on the dispatcher, so this catch covers the queueing
            // step; errors while the list is built are handled inside MakeList.
            try
            {
                MakeList(JDS.app_type, JDS.licenses_list);
            }
            catch
            {
                app_type_listbox.SelectedIndex = -1;
            }

            initial_app_type = JDS.app_type;
            initial_licenses_list = JDS.licenses_list;
            initial_device_name = JDS.device_name;

            // The flag is on only when the board reports exactly 1.
            allow_autodetection_checkbox.IsChecked = (JDS.app_type_autodetect == 1);

            // Name and MAC are joined with one space; Save later splits the text at its last space
            // to recover them.
            current_bt_dev_name.Text = JDS.bt_dev_name + " " + JDS.bt_dev_mac;

            ShowImage(JDS.app_type);
            // With a null sender, the cast inside the handler throws and is caught, so the
            // Bluetooth request and panel visibility use type 0.
            App_type_listbox_SelectionChanged(null, null);
        }

        /// <summary>
        /// Older list builder: it parses the licenses with Convert.ToInt16 and walks Types.AppTypes
        /// by index. Each type is shown when "show all" is checked or when its index is licensed.
        /// An empty or unparsable license string forces "show all" on. The selected index counts
        /// only the rows that were added.
        /// </summary>
        private void MakeListOld(int current, string available_licenses_list_str)
        {
            App.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                List<int> available_licenses_list = new List<int>();

                if (!string.IsNullOrEmpty(available_licenses_list_str))
                {
                    try
                    {
                        string[] lic_items = available_licenses_list_str.Split(',');
                        for (int i = 0; i < lic_items.Length; i++)
                        {
                            if (!string.IsNullOrEmpty(lic_items[i]) )
                                available_licenses_list.Add(Convert.ToInt16(lic_items[i]));
                        }
                    } catch { }
                }

                if (available_licenses_list.Count == 0)
                {
                    show_all_cam_type_checkbox.IsChecked = true;
                }

                app_type_listbox.ItemsSource = null;

                List<ApptypeItem> items = new List<ApptypeItem>();
                int selected_index = -1;
                int added_counter = 0;

                app_type_listbox.Items.Clear();
                for (int i = 0; i < Types.AppTypes.Length; i++)
                {
                    // Example: with licenses "3,5" and "show all" unchecked, only types 3 and 5
                    // are added. A current type of 5 then gives selected_index 1.
                    if (show_all_cam_type_checkbox.IsChecked.Value || available_licenses_list.Contains(i) )
                    {
                        ApptypeItem st = new ApptypeItem();
                        st.id = i;
                        st.name = Types.AppTypes[i];

                        if (i == current)
                            selected_index = added_counter;

                        items.Add(st);
                        added_counter++;
                    }
                }
                app_type_listbox.ItemsSource = items;
                app_type_listbox.SelectedIndex = selected_index;
            }), null);
        }

        /// <summary>
        /// Runs on the UI dispatcher because it replaces the list control's ItemsSource. Example:
        /// licenses "23,5," give a count of 2 (the trailing empty item is skipped). The items are
        /// then the "Activated licenses" heading, type 23, type 5, a blank row, the "Other
        /// licenses" heading, and then every license_types_list entry except ids 23 and 5.
        /// </summary>
        private void MakeList(int current, string available_licenses_list_str)
        {
            App.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                int available_licenses_list_count = 0;
                string[] lic_items = null;

                try
                {
                    // A null license string makes Split throw; the catch leaves the count at 0, so
                    // the activated section is skipped and lic_items is never read.
                    lic_items = available_licenses_list_str.Split(',');
                    for (int i = 0; i < lic_items.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(lic_items[i]) )
                            available_licenses_list_count++;
                    }
                }
                catch { }

                // ItemsSource is cleared before Items.Clear, because WPF refuses to clear Items
                // while an ItemsSource is bound.
                app_type_listbox.ItemsSource = null;

                List<ApptypeItem> items = new List<ApptypeItem>();
                int selected_index = -1;
                int added_counter = 0;

                app_type_listbox.Items.Clear();

                if (available_licenses_list_count > 0)
                {
                    items.Add(new ApptypeItem(-1, "--- Activated licenses ---"));
                    for (int i = 0; i < lic_items.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(lic_items[i]) )
                        {
                            try
                            {
                                // A value that is not a number, or is outside Types.AppTypes,
                                // throws here and is dropped without a row.
                                int v = int.Parse(lic_items[i]);
                                string name = Types.AppTypes[v] + "     (type " + v.ToString() + ")";
                                items.Add(new ApptypeItem(v, name));
                            }
                            catch { }
                        }
                    }
                    items.Add(new ApptypeItem(-1, ""));
                    items.Add(new ApptypeItem(-1, "--- Other licenses ---"));
                }

                for (int i = 0; i < license_types_list.Count; i++)
                {
                    int id = license_types_list[i].id;
                    string name = license_types_list[i].name;

                    bool skip = false;
                    // Licensed types already listed above are not repeated. Separator rows (-1)
                    // never match, so every heading and blank row is kept.
                    for (int j = 0; j < items.Count; j++)
                    {
                        if (items[j].id != -1 && items[j].id == id)
                            skip = true;
                    }

                    if (skip == false)
                    {
                        ApptypeItem st = new ApptypeItem();
                        st.id = id;

                        if (id == -1)
                        {
                            st.name = name;
                        }
                        else
                        {
                            st.name = name + "     (type " + id.ToString() + ")";
                        }

                        items.Add(st);
                        added_counter++;
                    }
                }

                // The selection goes to the first row whose id equals the current type. If no row
                // matches, SelectedIndex stays -1 and nothing is selected.
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i].id != -1 && items[i].id == current)
                    {
                        selected_index = i;
                        break;
                    }
                }

                app_type_listbox.ItemsSource = items;
                app_type_listbox.SelectedIndex = selected_index;
            }), null);
        }

        private void ShowImage(int type)
        {
            // Relative pack URI built from the file name that Device.GetImageFilename returns for
            // the type; types without a bundled file show no picture.
            string filename = Device.GetImageFilename(type);
            camera_image.Source = filename == null ? null : new BitmapImage(new Uri("../Resources/cams/" + filename, UriKind.Relative));
        }

        /// <summary>
        /// Escapes only backslash and double quote, for the hand-built JSON in Save. Backslashes go
        /// first so the quote escapes are not doubled. Example: a"b\c becomes a\"b\\c. Null gives
        /// "".
        /// </summary>
        private static string JsonEscape(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value ?? "";

            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private void Save()
        {
            int type = -1;

            try
            {
                // With nothing selected, reading id throws and the catch reports it without
                // sending anything.
                type = ((ApptypeItem)app_type_listbox.SelectedItem).id;
            }
            catch
            {
                save_status.Content = "Camera type is not selected";
                return;
            }

            string device_name = device_name_field.Text;

            string app_type_autodetect = allow_autodetection_checkbox.IsChecked.Value ? "1" : "0";

            // The text is split at its last space. "My Gimbal AA:BB" gives the user name
            // "My Gimbal" and the MAC "AA:BB". Missing parts stay "" because the index failures
            // are caught.
            string bt_text = current_bt_dev_name.Text;
            int bt_sep = bt_text.LastIndexOf(' ');
            string[] tmp = bt_sep < 0 ? new[] { bt_text } : new[] { bt_text.Substring(0, bt_sep), bt_text.Substring(bt_sep + 1) };
            string bt_username = "";
            try
            {
                bt_username = tmp[0];
            }
            catch { }

            string bt_macaddress = "";
            try
            {
                bt_macaddress = tmp[1];
            }
            catch { }

            // The command is sent only after the user confirms; "No" only sets the status text.
            MessageBoxResult result = MessageBox.Show("Do you really wants to change settings?", "Are you sure?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // Field mapping: value is the type id, value2 the device name, value3 the
                // autodetect flag "1"/"0", value4 the Bluetooth name and value5 the MAC. The id
                // and flag are inserted unescaped because they are digits.
                NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"app_type\",\"value\":\"" + type + "\",\"value2\":\"" + JsonEscape(device_name) + "\",\"value3\":\"" + app_type_autodetect + "\",\"value4\":\"" + JsonEscape(bt_username) + "\",\"value5\":\"" + JsonEscape(bt_macaddress) + "\"}");
                save_status.Content = "changes sent";
                // After sending, the owner window switches to its menu1 page.
                owner.SelectMenu(owner.menu1, "");
            }
            else
            {
                save_status.Content = "canceled";
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void App_type_listbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int current_selection = 0;

            try
            {
                // The sender is assumed to be the type ComboBox. Any failure, including a null
                // sender or no selection, leaves current_selection at 0 and keeps the current
                // image.
                current_selection = ((ApptypeItem)((ComboBox)sender).SelectedItem).id;
                ShowImage(current_selection);
            }
            catch
            {
            }

            // A request is sent on every selection change. The reply comes back through
            // NetworkHelper_hookText with part "btledevice" and refreshes the Bluetooth label.
            BtInfoRequest(current_selection);

            // Both panels are collapsed first, so a type missing from a switch always leaves its
            // panel hidden.
            autodetection_block.Visibility = Visibility.Collapsed;
            switch (current_selection)
            {
                case 17: // DJI FPV Goggles V1/V2
                case 23: // DJI Goggles3/Goggles2/Integra/N3
                case 22: // DJI RC-N1,RC-N2,RC-N3
                case 33: // DJI Goggles3/Goggles2/Integra/N3 Pro
                case 32: // DJI RC-N1,RC-N2,RC-N3 Pro
                case 31: // DJI SDR
                case 30: // DJI Goggles3 USB-A
                    autodetection_block.Visibility = Visibility.Visible;
                    break;
            }

            btdevice_search.Visibility = Visibility.Collapsed;
            switch (current_selection)
            {
                case 5:  // DJI Osmo Action
                case 25: // DJI Action 2/3/4
                case 26: // DJI Pocket 3
                case 15: // DJI Pocket 2 Wi-Fi
                    btdevice_search.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void Show_all_cam_type_checkbox_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilds the list from the values stored by the last ParseConfig, not from the
            // current selection.
            MakeList(initial_app_type, initial_licenses_list);
        }

        /// <summary>
        /// Sends config_request/info/btledevice with the type id as value2, asking which Bluetooth
        /// device the board has stored for that type.
        /// </summary>
        void BtInfoRequest(int app_id)
        {
            NetworkHelper.SendString(
                "{" +
                "\"cmd\":\"config_request\"," +
                "\"param\":\"info\"," +
                "\"value\":\"btledevice\"," +
                "\"value2\":\"" + app_id.ToString() + "\"" +
                "}"
                );
        }

        private void BtDeviceScanButton_Click(object sender, RoutedEventArgs e)
        {
            // Old results are hidden until ParseDeviceList shows the new list.
            scan_results_area.Visibility = Visibility.Collapsed;
            NetworkHelper.SendString(
                "{" +
                "\"cmd\":\"updateconfig\"," +
                "\"param\":\"bt-gimbal-device\"," +
                "\"value\":\"scan\"" +
                "}"
                );
            save_status.Content = "searching BT devices...";
        }

        /// <summary>
        /// Each incoming message is first read as ConfigInfo. If its part is "btledevice", only the
        /// Bluetooth label is updated. Otherwise it is read again as ConfigBtScan, and only cmd
        /// "btle" with param "scan" is treated as scan results.
        /// </summary>
        private void NetworkHelper_hookText(string json_string)
        {
            ConfigInfo config;

            try
            {
                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.MissingMemberHandling = MissingMemberHandling.Ignore;
                config = JsonConvert.DeserializeObject<ConfigInfo>(json_string, settings);
            }
            catch (Exception e)
            {
                // A message that cannot be read as ConfigInfo is logged and never reaches the
                // scan-result check.
                Log.Show(e.ToString());
                return;
            }

            if (config.part == "btledevice")
            {
                // The label is updated through the dispatcher because this handler is called from
                // NetworkHelper rather than from a UI event.
                App.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
                {
                    current_bt_dev_name.Text = config.bt_dev_name + " " + config.bt_dev_mac;
                }), null);
                return;
            }

            ConfigBtScan btscan;

            try
            {
                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.MissingMemberHandling = MissingMemberHandling.Ignore;
                btscan = JsonConvert.DeserializeObject<ConfigBtScan>(json_string, settings);
            }
            catch (Exception)
            {
                return;
            }

            if (btscan.cmd == "btle" && btscan.param == "scan")
            {
                try
                {
                    ParseDeviceList(btscan.value);
                }
                catch
                {
                    save_status.Content = "Try again, please";
                }
            }
        }

        /// <summary>
        /// Expects "service,name" pairs separated by semicolons. Example: "svcA,Gim1;svcB," yields
        /// "" and "Gim1 svcA". The second pair is dropped because its name part is empty, and pairs
        /// with fewer than two fields are dropped too.
        /// </summary>
        private void ParseDeviceList(string text)
        {
            if (string.IsNullOrEmpty(text) )
                return;

            string[] device_items = text.Split(';');
            if (device_items.Length == 0)
                return;

            List<string> foundDevices = new List<string>();
            // The leading empty string gives the list a blank first choice; picking it clears the
            // Bluetooth label.
            foundDevices.Add("");
            foreach (string device_item in device_items)
            {
                string[] p = device_item.Split(',');
                if (p.Length >= 2)
                {
                    string bt_service_name = p[0];
                    string bt_service_dev_name = p[1];

                    if (!string.IsNullOrEmpty(bt_service_dev_name) )
                    {
                        // The name comes first and the service field last. Save's last-space split
                        // therefore sends the service field as value5 and the rest as value4.
                        foundDevices.Add(bt_service_dev_name + " " + bt_service_name);
                    }
                }
            }

            // Only the UI changes are dispatched. The device list is fully built before the lambda
            // reads it.
            App.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                save_status.Content = "";
                btle_device_list.ItemsSource = null;
                btle_device_list.ItemsSource = foundDevices;
                scan_results_area.Visibility = Visibility.Visible;
            }), null);
        }

        private void devlice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox cb = (ComboBox)sender;
                // Copies the chosen "name service" string into the label that Save parses. A null
                // selection throws and is ignored.
                current_bt_dev_name.Text = cb.SelectedValue.ToString();
            }
            catch { }
        }
    }


    #region JSON parsing

    /// <summary>
    /// Shared shape of the config reply and the "btledevice" reply; part tells them apart, and
    /// fields missing from a reply keep their defaults.
    /// </summary>
    public class ConfigInfo
    {
        public string board_model;
        public string app_version;
        public int app_type;
        public string part;
        public string device_name;
        public string licenses_list;
        public int app_type_autodetect;
        public string bt_dev_name;
        public string bt_dev_mac;
    }

    /// <summary>
    /// Shape of a Bluetooth scan reply. value holds the semicolon/comma list that ParseDeviceList
    /// reads.
    /// </summary>
    public class ConfigBtScan
    {
        public string cmd;
        public string param;
        public string value;
    }
    #endregion
}
