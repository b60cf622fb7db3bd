/*
 * Edits the settings of the secondary application. ParseConfig fills the checkboxes, show-on list
 * and window position from SecondaryDeviceInfo, then MakeList converts the numeric app2_type code
 * into a position in app_type_listbox. Save converts the selected position back into a code, sends
 * all values in one updateconfig message and switches the owner to menu20. The code-to-index
 * switch in MakeList and the index-to-code switch in Save must be kept in step, or a saved type
 * will not reselect itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Threading = System.Threading;
using System.Windows.Media.Animation;

namespace TalroLix.BoardSettingsTabs
{
     public class SecondaryDeviceInfo
    {
        public int app_type;
        public int app2_enabled;
        public int app2_type;
        public string app2_showon;
        public int app2_fullscreen;
        public string app2_winpos;
        public int app2_send_mainapp;
        public int app2_send_web;
        public int app2_ex;
    }
    /// <summary>
    /// Interaction logic for SecondaryDevice.xaml
    /// </summary>
    public partial class SecondaryDevice : UserControl
    {
        BoxSettings owner;
        private bool loaded = false;

        public SecondaryDevice(BoxSettings owner)
        {
            this.owner = owner;
            InitializeComponent();
        }


        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.loaded)
                return;

            this.loaded = true;

        }

        private void Grid_Unloaded(object sender, RoutedEventArgs e)
        {
            this.loaded = false;
        }

        public void Init(string tab)
        {
            save_status.Content = "";
        }

        public void ParseConfig(string json_string)
        {
            JsonSerializerSettings jsonSerializerSettings;
            SecondaryDeviceInfo config;

            try
            {
                jsonSerializerSettings = new JsonSerializerSettings();
                jsonSerializerSettings.MissingMemberHandling = MissingMemberHandling.Ignore;
                config = JsonConvert.DeserializeObject<SecondaryDeviceInfo>(json_string, jsonSerializerSettings);
            }
            catch (Exception)
            {
                return;
            }

            // Each flag checks its box only when it equals exactly 1.
            secondary_device_enabled.IsChecked = config.app2_enabled == 1;
            Common.SetComboValue(showon_listbox, config.app2_showon);
            app2_fullscreen.IsChecked = config.app2_fullscreen == 1;
            app2_window.Text = config.app2_winpos;
            app2_send_mainapp.IsChecked = config.app2_send_mainapp == 1;
            app2_send_web.IsChecked = config.app2_send_web == 1;
            app2_exclusive.IsChecked = config.app2_ex == 1;

            // Runs last, after the other controls have been filled.
            MakeList(config.app2_type);

        }

        /// <summary>
        /// Maps a type code to a list position. Codes 14, 15, 18 and 20, and any unknown code, fall
        /// to index 0. Both 22 and 32 select index 6, but Save writes 22 for index 6, so a stored
        /// 32 becomes 22 after the next save.
        /// </summary>
        private void MakeList(int current)
        {
            int new_index = 0;
            switch (current)
            {
                case 17:    // cosmic horizon
                    new_index = 1;
                    break;
                case 23:    //cosmic solarix
                    new_index = 2;
                    break;
                case 19:    //cosmic heaven
                    new_index = 3;
                    break;
                case 21:    // cosmic orion
                    new_index = 4;
                    break;
                case 16:    //beryl
                    new_index = 5;
                    break;
                case 22:    //crystal / artosyn lunar
                case 32:
                    new_index = 6;
                    break;
                case 13:    //webfpv
                    new_index = 7;
                    break;
                case 37:    //rpi wfb
                    new_index = 8;
                    break;
                case 14:    //browser
                case 15:    //moonlight
                case 18:    //cosmic natural
                case 20:    // cosmic spatial
                default:
                    break;
            }

            // The selection is queued on the dispatcher, so it takes effect after ParseConfig
            // returns. The local function captures new_index for that later call.
            Application.Current.Dispatcher.BeginInvoke(new Threading.ThreadStart(SelectNewIndex));
            void SelectNewIndex()
            {
                try { app_type_listbox.SelectedIndex = new_index; } catch { }
            }
        }

        private void Save()
        {
            // Index 0, or -1 when nothing is selected, falls to the default case and sends -1.
            int app_type = -1;
            int app_type_index = -1;
            try { app_type_index = app_type_listbox.SelectedIndex; } catch { }
            switch (app_type_index)
            {
                case 1: // cosmic horizon
                    app_type = 17;
                    break;
                case 2: //cosmic solarix
                    app_type = 23;
                    break;
                case 3: //cosmic heaven
                    app_type = 19;
                    break;
                case 4: // cosmic orion
                    app_type = 21;
                    break;
                case 5: //beryl
                    app_type = 16;
                    break;
                case 6: //crystal lite / artosyn lunar
                    app_type = 22;
                    break;
                case 7: //webfpv
                    app_type = 13;
                    break;
                case 8: //rpi wfb
                    app_type = 37;
                    break;
                default:
                    app_type = -1;
                    break;
            }

            string value_app2_enabled = secondary_device_enabled.IsChecked.Value ? "1" : "0";
            string value_app2_showon = Common.GetComboValue(showon_listbox);
            string value_app2_fullscreen = app2_fullscreen.IsChecked.Value ? "1" : "0";
            // JsonConvert.ToString returns a quoted, escaped JSON string, and the Substring drops
            // the outer quotes so the text can sit inside the hand-built message. For example, a"b
            // becomes "a\"b" and then a\"b.
            string value_app2_winpos = JsonConvert.ToString(app2_window.Text ?? "");
            value_app2_winpos = value_app2_winpos.Substring(1, value_app2_winpos.Length - 2);
            string value_app2_send_mainapp = app2_send_mainapp.IsChecked.Value ? "1" : "0";
            string value_app2_send_web = app2_send_web.IsChecked.Value ? "1" : "0";
            string value_app2_ex = app2_exclusive.IsChecked.Value ? "1" : "0";
            // Fields are positional: value is the type code, value2 is enabled, value3 is show-on,
            // value4 is fullscreen, value5 is window position, value6 is send-to-main-app, value7
            // is send-to-web and value8 is exclusive.
            NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"app2_type\",\"value\":\"" + app_type.ToString() + "\",\"value2\":\"" + value_app2_enabled + "\",\"value3\":\"" + value_app2_showon + "\",\"value4\":\"" + value_app2_fullscreen + "\",\"value5\":\"" + value_app2_winpos + "\",\"value6\":\"" + value_app2_send_mainapp + "\",\"value7\":\"" + value_app2_send_web + "\",\"value8\":\"" + value_app2_ex + "\"}");

            save_status.Content = "changes sent";

            // After sending, the owner's menu20 is selected with an empty tab argument.
            owner.SelectMenu(owner.menu20, "");
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }
    }
}
