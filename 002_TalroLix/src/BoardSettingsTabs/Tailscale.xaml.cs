/*
 * Provides the Tailscale settings tab: ParseConfig fills the enable switches and the read-only
 * status, IP and network check text from a JSON config. It builds a link to the device's port 8088
 * and pulls a login URL out of the status text. User actions go back to the box as updateconfig
 * commands through NetworkHelper.SendString: saving the two switches, or clearing the keys after
 * confirmation. The login URL is kept in a field between ParseConfig and the auth button.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Newtonsoft.Json;

namespace TalroLix.BoardSettingsTabs
{
    public partial class Tailscale : UserControl
    {
        private BoxSettings owner;
        private bool loaded = false;
        /// <summary>
        /// Set by ParseConfig from the status text and opened by the auth button; it keeps its old
        /// value if a later status has no login line.
        /// </summary>
        private string auth_url = "";
        public Tailscale(BoxSettings owner)
        {
            this.owner = owner;

            // An exception from loading the XAML is printed to the console and the control is
            // still created.
            try
            {
                InitializeComponent();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }

        }
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded) return;


            loaded = true;
        }
        public void Init(string tab)
        {
            save_status.Content = "";
        }



        /// <summary>
        /// If deserialization fails, nothing on the tab changes. Otherwise the switches, text
        /// fields, link and login block are all refreshed from the new config.
        /// </summary>
        public void ParseConfig(string json_string)
        {
            ConfigTailscale config;

            try
            {

                var microsoftDateFormatSettings = new JsonSerializerSettings
                {
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };
                config = JsonConvert.DeserializeObject<ConfigTailscale>(json_string, microsoftDateFormatSettings);
            }
            catch(Exception e)
            {
                return;
            }

          // Fails, and leaves the previous link, when there is no current device or the host does
          // not make a valid URI.
          try
            {
                tailscale_web_link_text.Text = "http://" + NetworkHelper.currentDevice.Host + ":8088";
                tailscale_web_link.NavigateUri = new Uri(tailscale_web_link_text.Text);
            }
            catch { }

            // Hidden first, so the login block shows only when this config's status contains a
            // login line.
            auth_block.Visibility = Visibility.Collapsed;

            enabled_field.IsChecked = (config.enabled == true);
            web_enabled_field.IsChecked = (config.web == true);
            string status = "";
            string netinfo = "";
            string ip = "";
            try
            {
                // Each text field turns "<br>" into a newline and trims. A null field throws
                // inside its own try and stays "", so one missing key does not blank the others.
                status = config.status.Replace("<br>", "\n").Trim();

            }
            catch { }
            try
            {
                netinfo = config.netcheck.Replace("<br>", "\n").Trim();
            }
            catch { }

            try
            {
                ip = config.ip.Replace("<br>", "\n").Trim();
            }
            catch { }
            ip_field.Text = ip;
            status_field.Text = status;
            netinfo_field.Text = netinfo;

            if (!String.IsNullOrEmpty(status))
            {
                
                // Every line containing "Log in at:" is checked; if several match, the last one's
                // URL is kept.
                string[] items = status.Split('\n');
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i].Contains("Log in at:"))
                    {
                        auth_url = items[i].Replace("Log in at:", "").Trim();
                        auth_block.Visibility = Visibility.Visible;
                    }
                }
            
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            }
            catch { }
            // Marks the event handled so the Hyperlink does not also try to navigate inside the
            // WPF app.
            e.Handled = true;
        }

        void Save()
        {
            // Both switches are sent together as "1"/"0" in value2 and value3. value is the
            // literal "params", which tells this command apart from the "clear" command below.
            NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"tailscale\",\"value\":\"params\",\"value2\":\"" + (enabled_field.IsChecked.Value ? "1" : "0") + "\",\"value3\":\"" + (web_enabled_field.IsChecked.Value ? "1" : "0") + "\",\"value4\":\"\"}");
            save_status.Content = "saved";
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string button_name = ((Button)sender).Name;

            if(button_name == "auth_button")
            {
                try
                {
                    Uri uri;
                    // Only an absolute http or https URL is opened; any other text left after the
                    // marker is ignored.
                    if (Uri.TryCreate(auth_url, UriKind.Absolute, out uri) &&
                        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                    {
                        Process.Start(uri.AbsoluteUri);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Clicking this text block sends the clear command only after a Yes, and changes no
        /// control on the tab.
        /// </summary>
        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (MessageBox.Show("Do you really want to clear Tailscale secret keys? It will cause new secret keys generation.", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"tailscale\",\"value\":\"clear\"}");
            }
        }
    }

    /// <summary>
    /// Shape of the Tailscale config JSON; missing keys leave the bools false and the strings null,
    /// which ParseConfig treats as empty.
    /// </summary>
    public class ConfigTailscale
    {
        public bool enabled;
        public bool web;
        public string ip;
        public string status;
        public string netcheck;

    }


}
