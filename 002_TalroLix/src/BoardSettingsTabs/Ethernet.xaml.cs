/*
 * Shows and edits a board's manual Ethernet settings inside a settings tab owned by BoxSettings.
 * On the first Loaded event it starts a one-second UI timer that sends an "ethernet-stat"
 * config_request, and it subscribes to NetworkHelper.hookText so that matching replies refresh the
 * info text. ParseConfig fills the form from a "config_answer" JSON string. Save asks for
 * confirmation, sends an "updateconfig" message built from the form, and then switches the owner
 * to another menu. Grid_Unloaded stops the timer and unsubscribes, so the next Loaded sets
 * everything up again.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TalroLix.BoardSettingsTabs
{
    /// <summary>
    /// One shape is used for both the periodic status replies and the config answers; with
    /// MissingMemberHandling.Ignore, unknown keys are dropped and absent keys leave fields null or
    /// false.
    /// </summary>
    public class ConfigEthernet
    {
        public string cmd;
        public string param;
        public bool enabled;
        public string ip;
        public string mask;
        public string gw;
        public string dns;
        public string info;      
        
    }

    

  
    /// <summary>
    /// Логика взаимодействия для Ethernet.xaml
    /// </summary>
    public partial class Ethernet : UserControl
    {
        private BoxSettings owner;
        /// <summary>
        /// Stops Grid_Loaded from repeating its setup, which would create a second timer and a
        /// duplicate hookText subscription, while the control is already loaded.
        /// </summary>
        private bool loaded=false;

        // ---- timer -------
        DispatcherTimer timer = null;

        public Ethernet(BoxSettings owner)
        {
            this.owner = owner;
            // Exceptions from building the XAML are written to the console instead of being
            // propagated to the owner.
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

            manual_ip_addr_field.Text = "";
            // These are starting values only; a later config_answer passed to ParseConfig
            // overwrites both fields.
            manual_ip_mask_field.Text = "255.255.255.0";

            // ---- timer -------
            timer = new DispatcherTimer();
            timer.Tick += new EventHandler(timer_Tick);
            // 1000 ms, so a status request goes out once per second for as long as the control
            // stays loaded.
            timer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
            timer.Start();
                        
            // This subscription must be matched by the removal in Grid_Unloaded, or every status
            // message would keep updating this control after it is gone.
            NetworkHelper.hookText += NetworkHelper_hookText;

        }
        
        private void Grid_Unloaded(object sender, RoutedEventArgs e)
        {
            loaded = false;
            if (timer != null)
            {
                timer.Stop();
                // Removing a fresh EventHandler works because delegate equality compares the
                // target and the method, not the instance.
                timer.Tick -= new EventHandler(timer_Tick);                
                timer = null;
            }
            NetworkHelper.hookText -= NetworkHelper_hookText;
            
        }

        public void Init(string tab)
        {
            save_status.Content = "";
        }

        /// <summary>
        /// A DispatcherTimer ticks on the UI thread; the reply arrives separately through
        /// NetworkHelper_hookText.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {            
            string packet = "{\"cmd\":\"config_request\",\"param\":\"ethernet-stat\"}";
            NetworkHelper.SendString(packet);
        }

        // ----------- NetworkHelper events -------------

       private void NetworkHelper_hookText(string message)
        {            
            ConfigEthernet config;
            try
            {
                var jss = new JsonSerializerSettings();
                jss.MissingMemberHandling = MissingMemberHandling.Ignore;
                // Every text message reaches this handler; text that is not valid JSON is ignored,
                // and valid JSON for other tabs is filtered out below by its param.
                config = JsonConvert.DeserializeObject<ConfigEthernet>(message, jss);
            }
            catch (Exception)
            {
                return;
            }

            // Control updates are posted to the application dispatcher because the handler is not
            // assumed to run on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(delegate
            {
                if (config.param == "ethernet-stat")
                {
                    try
                    {
                        // The device separates lines with "<br>", so "a<br>b" becomes two lines;
                        // the empty catch also absorbs a null info.
                        info_textarea.Text = config.info.Replace("<br>", "\n");
                    }
                    catch { }
                }
            }));
            
        }


        public void ParseConfig(string json_string)
        {

            ConfigEthernet config;
            try
            {
                var jss = new JsonSerializerSettings();
                jss.MissingMemberHandling = MissingMemberHandling.Ignore;
                config = JsonConvert.DeserializeObject<ConfigEthernet>(json_string, jss);
            }
            catch (Exception)
            {
                return;
            }
            // Only "config_answer" replies fill the form; any other cmd leaves the fields
            // untouched.
            if (config.cmd == "config_answer")
            {
                manual_ip_enabled_field.IsChecked = config.enabled;
                manual_ip_addr_field.Text = config.ip;
                manual_ip_mask_field.Text = config.mask;
                manual_ip_gw_field.Text = config.gw;
                manual_ip_dns_field.Text = config.dns;              
                try
                {
                    info_textarea.Text = config.info.Replace("<br>", "\n");
                }
                catch { }
            }
        }

        private void Save()
        {
            MessageBoxResult result = MessageBox.Show("Do you really wants to change IP?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // The checkbox state is sent as the string "1" or "0" in "value".
                int manual_ip_enabled_flag = (bool)manual_ip_enabled_field.IsChecked ? 1 : 0;
                string manual_ip_addr = manual_ip_addr_field.Text;
                string manual_ip_mask = manual_ip_mask_field.Text;
                string manual_ip_gw = manual_ip_gw_field.Text;
                string manual_ip_dns = manual_ip_dns_field.Text;
                // JsonConvert.ToString quotes and escapes each typed field, so a quote or
                // backslash in user text cannot break the JSON structure.
                string message =
                    "{" +
                        "\"cmd\":\"updateconfig\"," +
                        "\"param\":\"ethernet\"," +
                        "\"value\":\"" + manual_ip_enabled_flag.ToString() + "\"," +
                        "\"value2\":" + JsonConvert.ToString(manual_ip_addr) + "," +
                        "\"value3\":" + JsonConvert.ToString(manual_ip_mask) + "," +
                        "\"value4\":" + JsonConvert.ToString(manual_ip_gw) + "," +
                        "\"value5\":" + JsonConvert.ToString(manual_ip_dns) +
                    "}";
                NetworkHelper.SendString(message);
                save_status.Content = "changes sent";
                // After sending, the owner switches to menu12 with an empty tab argument.
                owner.SelectMenu(owner.menu12, "");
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
    }
   
}
