/*
 * Settings tab for the WiralLite feature. ParseConfig loads board JSON into the controls, and Save
 * builds a JSON command by hand and sends it through NetworkHelper.SendString. The scan button
 * sends a scan request, and results come back through the static NetworkHelper.hookJSON event.
 * That event is subscribed in Grid_Loaded and removed in Grid_Unloaded. ShowStatus and the scan
 * results update controls through Application.Current.Dispatcher.BeginInvoke, so the caller does
 * not wait for the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace TalroLix.BoardSettingsTabs
{
    /// <summary>
    /// Target of ParseConfig's deserialization; Newtonsoft matches JSON keys to these field names
    /// without regard to case.
    /// </summary>
    public class ConfigWiralLite
    {
        public bool enabled;
        public string addr;
        public int maxspeed;
        public int defspeed;
    }

    public partial class WiralLite : UserControl
    {
        private BoxSettings owner;
        /// <summary>
        /// Guards Grid_Loaded so the hook handler is added once per load; Grid_Unloaded clears it
        /// so a later reload subscribes again.
        /// </summary>
        private bool loaded = false;

        public WiralLite(BoxSettings owner)
        {
            this.owner = owner;
            // A failure here is only written to the console, and construction still completes.
            try { InitializeComponent(); }
            catch (Exception ex) { Console.WriteLine(ex.ToString()); }
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // WPF can raise Loaded more than once, and without this guard the handler would be
            // hooked twice and each scan reply handled twice.
            if (loaded) return;
            loaded = true;

            // Hide device scan area by default
            scan_results_area.Visibility = Visibility.Collapsed;

            // Main status and slider block starts hidden
            image_remote.Visibility = Visibility.Visible;
            // Starts in the same state as ShowStatus's "remote not connected" branch until the
            // first status arrives.
            image_mainunit.Visibility = Visibility.Collapsed;
            image_text.Text = "Remote not connected";
            slider_block.Visibility = Visibility.Collapsed;

            // Wait for JSON commands by its header
            NetworkHelper.hookJSON += NetworkHelper_hookJSON;
        }

        private void Grid_Unloaded(object sender, RoutedEventArgs e)
        {
            loaded = false;
            // The event is static and would otherwise keep a reference to this control and keep
            // updating it after it leaves the view.
            NetworkHelper.hookJSON -= NetworkHelper_hookJSON;
        }

        public void Init(string tab)
        {
            save_status.Content = "";
        }

        private void NetworkHelper_hookJSON(BoardConfig config)
        {
            // Other commands arrive through the same hook, so only "wiralremote" replies with
            // param "scan" are acted on here.
            if (config.cmd != "wiralremote")
                return;

            if (config.param == "scan")
            {
                try
                {
                    // Any exception while parsing leaves the previous list in place and shows a
                    // retry hint instead.
                    ParseDeviceList(config.value);
                }
                catch (Exception ex)
                {
                    save_status.Content = "Try again, please";
                }
            }
        }

        // Handle and show current device status.
        public void ShowStatus(WiralStatus status)
        {
            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                // Checks run in order: the remote first, then the main unit. The slider block
                // appears only when both are connected; for example, remote connected but main
                // unit not shows "Main unit not connected".
                if (!status.remote_connected)
                {
                    image_text.Text = "Remote not connected";
                    image_remote.Visibility = Visibility.Visible;
                    image_mainunit.Visibility = Visibility.Collapsed;
                    slider_block.Visibility = Visibility.Collapsed;
                    return;
                }

                if (!status.mainunit_connected)
                {
                    image_text.Text = "Main unit not connected";
                    image_mainunit.Visibility = Visibility.Visible;
                    image_remote.Visibility = Visibility.Collapsed;
                    slider_block.Visibility = Visibility.Collapsed;
                    return;
                }

                image_mainunit.Visibility = Visibility.Collapsed;
                image_remote.Visibility = Visibility.Collapsed;
                slider_block.Visibility = Visibility.Visible;
                image_text.Text = "";

                if (!status.startpoint_ready)
                {
                    startpoint_text.Text = "Start point not set";
                    startpoint_text.Foreground = Brushes.Red;
                }
                else
                {
                    // A ready start point is always shown as 0, and a ready end point as
                    // max_distance.
                    startpoint_text.Text = "0";
                    startpoint_text.Foreground = Brushes.Black;
                }

                if (!status.endpoint_ready)
                {
                    endpoint_text.Text = "End point not set";
                    endpoint_text.Foreground = Brushes.Red;
                }
                else
                {
                    endpoint_text.Text = status.max_distance.ToString();
                    endpoint_text.Foreground = Brushes.Black;
                }

                currentSpeedValue.Text = status.current_speed.ToString();
                currentPositionValue.Text = status.current_distance.ToString();
                currentPositionSlider.Maximum = status.max_distance;
                currentPositionSlider.Value = status.current_distance;
            }));
        }

        private void ParseDeviceList(string text)
        {

            // Null or empty input leaves the previous list and the results area unchanged.
            if (string.IsNullOrEmpty(text)) return;

            // Entries are separated by ';' and each is "mac,name", with any further fields
            // ignored; "m1,Wiral Remote;m2,Phone" yields ["m1"].
            var devices = text.Split(';');
            if (devices.Length == 0) return;

            var foundDevices = new List<string>();
            foreach (var device in devices)
            {
                var parts = device.Split(',');
                // Entries without a comma are skipped, including the empty one after a trailing
                // ';'.
                if (parts.Length < 2) continue;

                var mac = parts[0];
                var name = parts[1];

                // Exact, case-sensitive match; any other name is dropped.
                if (name != "Wiral Remote") continue;

                foundDevices.Add(mac);
            }

            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                save_status.Content = "";
                scan_results_area.Visibility = Visibility.Visible;
                // Clearing first and then assigning the new list replaces any earlier scan result
                // in the combo box.
                remotes_list.ItemsSource = null;
                remotes_list.ItemsSource = foundDevices;
            }));
        }


        // Заполняем интерфейс данными из JSON
        public void ParseConfig(string json_string)
        {
            ConfigWiralLite wirallite;
            try
            {
                var settings = new Newtonsoft.Json.JsonSerializerSettings();
                // Extra keys in the board's JSON are skipped rather than causing an error; a parse
                // error returns without touching the controls.
                settings.MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore;
                wirallite = Newtonsoft.Json.JsonConvert.DeserializeObject<ConfigWiralLite>(json_string, settings);
            }
            catch (Exception e)
            {
                return;
            }

            enabled_field.IsChecked = wirallite.enabled;
            addr_field.Text = wirallite.addr;
            // A slider coerces the assigned value into its own Minimum..Maximum range set in
            // markup.
            maxspeed_slider.Value = wirallite.maxspeed;
            defaultspeed_slider.Value = wirallite.defspeed;

            // Here an out-of-range default is halved from the maximum: max 40 with default 60
            // becomes 20.
            if (defaultspeed_slider.Value > maxspeed_slider.Value)
                defaultspeed_slider.Value = maxspeed_slider.Value / 2;
        }


        // Read input from Settings->WiFi->WiRal and build json string with new config
        // for sending to the main device
        private void Save()
        {
            // Save clamps to the maximum instead, so max 40 with default 60 is sent as 40.
            if (defaultspeed_slider.Value > maxspeed_slider.Value)
                defaultspeed_slider.Value = maxspeed_slider.Value;

            // value2 is "1" or "0", value3 and value5 are rounded whole numbers from F0, and
            // JsonConvert.ToString escapes and quotes the address itself. Enabled, max 40.4,
            // address "x" and default 20 give
            // "value2":"1","value3":"40","value4":"x","value5":"20".
            String data = "{\"cmd\":\"updateconfig\",\"param\":\"wirallite\",\"value\":\"params\",\"value2\":\"" + (enabled_field.IsChecked.Value ? "1" : "0") + "\",\"value3\":\"" + maxspeed_slider.Value.ToString("F0") + "\",\"value4\":" + Newtonsoft.Json.JsonConvert.ToString(addr_field.Text ?? "") + ",\"value5\":\"" + defaultspeed_slider.Value.ToString("F0") + "\"}";
            NetworkHelper.SendString(data);
            save_status.Content = "saved";

            // After sending, the owner window switches to menu16.
            owner.SelectMenu(owner.menu16, "");
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Only the button named scan_button acts; other buttons using this handler do nothing.
            if (((Button)sender).Name == "scan_button")
            {
                // Results are shown later, when a "wiralremote"/"scan" reply reaches
                // NetworkHelper_hookJSON; the results area stays hidden until then.
                String data = "{\"cmd\":\"updateconfig\",\"param\":\"wirallite\",\"value\":\"scan\",\"value2\":\"\",\"value3\":\"\",\"value4\":\"\"}";
                NetworkHelper.SendString(data);
                save_status.Content = "devices scan";
                scan_results_area.Visibility = Visibility.Collapsed;
            }
        }

        private void Remotes_list_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cmb = (ComboBox)sender;
            // SelectedValue is null when the selection is cleared, for example when
            // ParseDeviceList sets ItemsSource to null.
            if (cmb.SelectedValue == null) return;
            // Items are plain MAC strings from ParseDeviceList, so the chosen MAC fills the
            // address field.
            addr_field.Text = cmb.SelectedValue.ToString();
        }
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var slider = (Slider)sender;

            // Names come from the markup; sliders with other names leave the titles unchanged.
            switch (slider.Name)
            {
                case "maxspeed_slider":
                    maxspeed_title.Text = "Max speed " + slider.Value.ToString("F0");
                    break;
                case "defaultspeed_slider":
                    defaultspeed_title.Text = "Default speed " + slider.Value.ToString("F0");
                    break;
            }
        }

        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Places WiralLiteHelper.Window 100 units right of and below the top-left corner of
            // Status.overlay.
            WiralLiteHelper.Window.Top = Status.overlay.Top + 100;
            WiralLiteHelper.Window.Left = Status.overlay.Left + 100;
        }
    }
}
