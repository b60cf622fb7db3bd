/*
 * Edits and monitors RC output settings. While the control is loaded, a one-second DispatcherTimer
 * sends an "rcout-stat" config request, and text arriving through NetworkHelper.hookText is parsed
 * and shown in the info area when its param is "rcout-stat". ParseConfig fills the enable checkbox
 * and the CRSF device list from a config answer. Save sends the chosen values back as one
 * updateconfig message. Grid_Loaded and Grid_Unloaded pair up the timer and the event
 * subscription, so polling and listening happen only while the control is on screen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Threading = System.Threading;
using System.Net.NetworkInformation;

namespace TalroLix.BoardSettingsTabs
{
    public class ConfigRcout {
        public string cmd;
        public string param;
        public bool enabled;
        public string crsf_dev;
        public string uarts;
        public string info;
    }


    /// <summary>
    /// Interaction logic for RCOut.xaml
    /// </summary>
    public partial class RCOut : UserControl
    {
        BoxSettings owner;
        /// <summary>
        /// Guards Grid_Loaded so that a repeated Loaded event cannot start a second timer or add
        /// the hook handler twice.
        /// </summary>
        private bool loaded = false;
        private bool ui_locked = true;
        private System.Windows.Threading.DispatcherTimer timer;

        public RCOut(BoxSettings owner)
        {
            InitializeComponent();
            this.owner = owner;
        }

        public void Init(string tab) {
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.loaded)
                return;

            this.loaded = true;

            this.timer = new System.Windows.Threading.DispatcherTimer();
            this.timer.Tick += timer_Tick;
            this.timer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
            this.timer.Start();

            // Grid_Unloaded removes this handler again; without that, messages would keep updating
            // a control that is no longer shown.
            NetworkHelper.hookText += NetworkHelper_hookText;
        }


        private void Grid_Unloaded(object sender, RoutedEventArgs e)
        {
            this.loaded = false;

            if (this.timer != null)
            {
                this.timer.Stop();
                this.timer.Tick -= timer_Tick;
                this.timer = null;
            }

            NetworkHelper.hookText -= NetworkHelper_hookText;
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            NetworkHelper.SendString("{\"cmd\":\"config_request\",\"param\":\"rcout-stat\"}");
        }

        /// <summary>
        /// Receives every text message the hook delivers, not only replies to this poll, so the
        /// param check below filters them. A message that fails to deserialize is dropped silently.
        /// </summary>
        private void NetworkHelper_hookText(string message)
        {
            JsonSerializerSettings jsonSerializerSettings;
            ConfigRcout config;

            try
            {
                jsonSerializerSettings = new JsonSerializerSettings();
                jsonSerializerSettings.MissingMemberHandling = MissingMemberHandling.Ignore;
                config = JsonConvert.DeserializeObject<ConfigRcout>(message, jsonSerializerSettings);
            }
            catch (Exception)
            {
                return;
            }

            // The update is queued on the application dispatcher so that info_textarea is touched
            // from the UI thread.
            Application.Current.Dispatcher.BeginInvoke(new Threading.ThreadStart(movement));
            void movement()
            {
				if (config.param == "rcout-stat")
				{
					info_textarea.Text = config.info;
				}
			}
        }

        public void ParseConfig(string json_string)
        {
            JsonSerializerSettings jsonSerializerSettings;
            ConfigRcout config;

            try
            {
                jsonSerializerSettings = new JsonSerializerSettings();
                jsonSerializerSettings.MissingMemberHandling = MissingMemberHandling.Ignore;
                config = JsonConvert.DeserializeObject<ConfigRcout>(json_string, jsonSerializerSettings);
            }
            catch (Exception)
            {
                return;
            }

            if (config.cmd == "config_answer")
			{
				rcout_enabled_field.IsChecked = config.enabled;
				crsf_dev_list.Items.Clear();
				// The leading empty entry lets the user choose no device; Save then sends an empty
				// value2.
				crsf_dev_list.Items.Add("");
				// For example, uarts "ttyS1,ttyS3" yields the entries "", "/dev/ttyS1" and
				// "/dev/ttyS3", while a missing uarts adds only the empty entry.
				var items = config.uarts?.Split(',') ?? new string[0];
				for (int i = 0; i < items.Length; i++)
				{
					var i2 = "/dev/" + items[i];
					try { crsf_dev_list.Items.Add(i2); } catch { }
				}
				try { crsf_dev_list.SelectedValue = config.crsf_dev; } catch { }
			}
		}

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void Save()
        {
            save_status.Content = "";

            string value_rcout_enabled = rcout_enabled_field.IsChecked.Value ? "1" : "0";
            string value_crsf_device = crsf_dev_list.SelectedValue?.ToString() ?? "";
            // Sends the enable flag as "1" or "0" in value and the selected device path in value2.
            NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"rcout\",\"value\":\"" + value_rcout_enabled + "\",\"value2\":\"" + value_crsf_device + "\"}");

            // "Saved" is shown as soon as the message is handed to NetworkHelper, not after any
            // reply.
            save_status.Content = "Saved";
        }


    }

}
