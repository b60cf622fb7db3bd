/*
 * A WPF control that edits a remote device's video transcoding, audio and voice control settings
 * by sending JSON command strings through NetworkHelper.SendString. ParseConfig fills the controls
 * from a configuration JSON and then asks for the voice control configuration text. Replies come
 * in through the static NetworkHelper.hookText event and are applied on the UI thread. While the
 * control is loaded, a one-second timer polls for the voice control log. Loaded wires up the timer
 * and hook, Unloaded removes them, and the save handlers turn control values back into commands
 * and then switch the owner's menu.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using System.Windows.Threading;
using Newtonsoft.Json;
using System.Threading;

namespace TalroLix.BoardSettingsTabs
{
    public partial class VideoAudio : UserControl
    {
        /// <summary>
        /// Hosting settings window; after a save, its SelectMenu is called with its menu4.
        /// </summary>
        BoxSettings owner;
        /// <summary>
        /// Guards against repeated Loaded events wiring the timer and hook twice; Unloaded resets
        /// it so the next Loaded wires them again.
        /// </summary>
        bool loaded = false;
        /// <summary>
        /// Name of the selected TabItem; it starts empty, so the timer sends nothing until a tab
        /// has been selected.
        /// </summary>
        string current_tab = "";

        public VideoAudio(BoxSettings owner)
        {
            this.owner = owner;
            InitializeComponent();
        }


        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded) return;
            loaded = true;

            // An app_type of 9 collapses the video tab; any other value shows it.
            if (PacketParser.app_type == 9)
            {
                tab_video.Visibility = Visibility.Collapsed;
            }
            else
            {
                tab_video.Visibility = Visibility.Visible;
            }

            // The interval of 1000 ms gives one tick per second.
            timer = new DispatcherTimer();
            timer.Tick += timer_Tick;
            timer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
            timer.Start();
 
            // The event is static and holds this handler, so Unloaded must remove it, or messages
            // would keep reaching this control after it is gone.
            NetworkHelper.hookText += NetworkHelper_hookText;
        }

        private void Grid_Unloaded(object sender, RoutedEventArgs e)
        {
            loaded = false;
            // The null check lets Unloaded run safely even if Loaded never created a timer.
            if(timer != null)
            {
                timer.Stop();
                timer.Tick -= timer_Tick;
                timer = null;
            }
            NetworkHelper.hookText -= NetworkHelper_hookText;
        }

        DispatcherTimer timer;
        void timer_Tick(Object sender, EventArgs e)
        {
            // issue a get command for the log display periodically while voice control tab is active
            if (vc_enable_output_field.IsChecked.Value && current_tab == "tab_voice")
            {
                NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"voicecontrol\",\"value\":\"get_log\"}");
            }

        }


        /// <summary>
        /// The tab argument is not used; only the save status label is cleared.
        /// </summary>
        public void Init(string tab)
        {
            save_status.Content = "";
        }



        /*
         * Network response
         */
        private void NetworkHelper_hookText(string message)
        {
            // Every incoming network message is tried as a ConfigVideoAudio, and text that fails
            // to deserialize is dropped silently.
            ConfigVideoAudio config;
            try
            {
                JsonSerializerSettings _settings = new JsonSerializerSettings();
                // Ignoring missing members lets messages with extra JSON fields deserialize
                // without throwing.
                _settings.MissingMemberHandling = MissingMemberHandling.Ignore;
                config = JsonConvert.DeserializeObject<ConfigVideoAudio>(message, _settings);
            }
            catch(Exception)
            {
                return;
            }
   
            // The update is queued on the application dispatcher so that controls are only touched
            // on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(delegate
            {
                // here is UI-Thread
                if(config.cmd == "voice_control")
                {
                    if(config.param == "log")
                    {
                        // Log lines arrive joined by "<br>", which becomes a newline; scrolling to
                        // the end keeps the newest entries visible.
                        this.vc_info_textarea.Text = config.value.Replace("<br>", "\n");
                        this.vc_info_textarea.ScrollToEnd();
                    }
                    if(config.param == "config")
                    {
                        // This reverses the quote swap done before set_config is sent: single
                        // quotes become double quotes, so 'a' shows as "a".
                        this.vc_config_textarea.Text = config.value.Replace('\'', '"').Replace("<br>", "\n");
                    }
                }
            }));
        }


        /*
         * Parse config file
         */
        public void ParseConfig(String json_string)
        {
            ConfigVideoAudio config;
            try
            {
                JsonSerializerSettings _settings = new JsonSerializerSettings();
                _settings.MissingMemberHandling = MissingMemberHandling.Ignore;
                config = JsonConvert.DeserializeObject<ConfigVideoAudio>(json_string, _settings);
            }
            catch (Exception)
            {
                return;
            }

            // Only 1 means enabled; any other integer leaves the checkbox unchecked. The same rule
            // applies to the other flags below.
            this.video_transcoding_enabled_field.IsChecked = config.transcoding_enabled == 1 ? true : false;
            // The bitrate is in bit/s and is converted with integer division: 2500000 becomes
            // "2500 kbit/s", which must match a combo entry exactly.
            string br_str = (config.transcoding_bitrate / 1000).ToString();
            Common.SetComboValue(this.video_transcoding_bitrate_field, br_str + " kbit/s");
            this.video_resize_enabled_field.IsChecked = config.resize_enabled == 1 ? true : false;
            // The pair 9 and 16 stands for the "vertical" entry; any other pair is shown as "WxH",
            // for example "1280x720".
            if(config.resize_width == 9 && config.resize_height == 16)
            {
                Common.SetComboValue(this.video_resize_field, "vertical");
            }
            else
            {
                Common.SetComboValue(this.video_resize_field, config.resize_width.ToString() + "x" + config.resize_height.ToString());
            }
            // Type 0 checks capture and type 1 checks real; any other value leaves both unchecked.
            this.trans_type_capture.IsChecked = config.transcoding_type == 0 ? true : false;
            this.trans_type_real.IsChecked = config.transcoding_type == 1 ? true : false;
            this.audio_engine_enabled_field.IsChecked = config.audio_engine_enabled == 1 ? true : false;
            this.audio_enabled_field.IsChecked = config.audio_enabled == 1 ? true : false;


            // Values 0 to 2 select the same index; any other value leaves the current selection
            // unchanged.
            if (config.audio_dst == 0)
            {
                this.audio_dst_field.SelectedIndex = 0;
            }
            if (config.audio_dst == 1)
            {
                this.audio_dst_field.SelectedIndex = 1;
            }
            if (config.audio_dst == 2)
            {
                this.audio_dst_field.SelectedIndex = 2;
            }

            this.audio_autogain_field.IsChecked = config.autogain_enabled == 1 ? true : false;
            this.audio_volume_slider.Value = config.audio_volume;
            this.audio_delay_field.Text = config.audio_delay;
            this.vc_enabled_field.IsChecked = config.vc_en == 1 ? true : false;
            // vc_av equal to 1 collapses the link block; any other value shows it.
            this.vc_link_block.Visibility = (config.vc_av == 1) ? Visibility.Collapsed : Visibility.Visible;

            // get voice control configuration file contents
            NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"voicecontrol\",\"value\":\"get_config\"}");
        }


        /// <summary>
        /// Reverses ParseConfig's mappings and sends the transcoding command with positional value
        /// fields.
        /// </summary>
        private void SaveVideo()
        {
            // create the command string
            string transenabled = this.video_transcoding_enabled_field.IsChecked.Value ? "1" : "0";

            // fetch and parse the bitrate
            string bitrate = Common.GetComboValue(this.video_transcoding_bitrate_field);
            if (!string.IsNullOrEmpty(bitrate))
            {
                // The unit suffix is removed, so "2500 kbit/s" becomes "2500" and then 2500000
                // below.
                bitrate = bitrate.Replace(" kbit/s", "");
            }
            int bitrate_i = 0;
            try
            {
                // A string that is empty, non-numeric or outside Int16 (above 32767 kbit/s)
                // throws; the exception is swallowed and 0 is sent.
                bitrate_i = Convert.ToInt16(bitrate) * 1000;
            }
            catch
            {
            }

            int trans_type = 0;
            if(this.trans_type_real.IsChecked.Value)
            {
                trans_type = 1;
            }

            // parse the video resize settings
            string resize_enabled = this.video_resize_enabled_field.IsChecked.Value ? "1" : "0";
            string resize = Common.GetComboValue(this.video_resize_field);
            string resize_width = "";
            string resize_height = "";
            // "vertical" maps back to 9 and 16. Otherwise "1280x720" splits into "1280" and "720".
            // With no 'x', f[1] throws after the width is set, so the height stays empty. A null
            // selection leaves both empty.
            if(resize == "vertical")
            {
                resize_width = "9";
                resize_height = "16";
            }
            else
            {
                try
                {
                    string[] f = resize.Split('x');
                    resize_width = f[0];
                    resize_height = f[1];
                }
                catch
                {

                }
            }
            // value6 and value7 are sent empty, and value8 carries the transcoding type (0
            // capture, 1 real).
            NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"transcoding\",\"value\":\"" + transenabled +
                "\",\"value2\":\"" + bitrate_i.ToString() + "\",\"value3\":\"" + resize_enabled +
                "\",\"value4\":\"" + resize_width + "\",\"value5\":\"" + resize_height +
                "\",\"value6\":\"\",\"value7\":\"\",\"value8\":\"" + trans_type.ToString() + "\"}");
            save_status.Content = "changes sent";
            // After sending, the owner window switches its menu, moving away from this control.
            owner.SelectMenu(owner.menu4, "");
        }


        /// <summary>
        /// Builds the audio command. value2 and value6 are empty, value7 is absent, value8 is the
        /// engine flag, and value9 is the delay text exactly as typed.
        /// </summary>
        private void SaveAudio()
        {
            string enabled = this.audio_enabled_field.IsChecked.Value ? "1" : "0";
            string enabled2 = this.audio_engine_enabled_field.IsChecked.Value ? "1" : "0";
            int audio_dst = 0;
            // A SelectedIndex outside 0 to 2, such as -1 when nothing is selected, sends 0.
            if (this.audio_dst_field.SelectedIndex == 0)
            {
                audio_dst = 0;
            }
            if (this.audio_dst_field.SelectedIndex == 1)
            {
                audio_dst = 1;
            }
            if (this.audio_dst_field.SelectedIndex == 2)
            {
                audio_dst = 2;
            }
            string autogain_enabled = this.audio_autogain_field.IsChecked.Value ? "1" : "0";
            // "F0" rounds to a whole number, so 73.6 becomes "74", matching the slider label.
            string volume = this.audio_volume_slider.Value.ToString("F0");
            string delay = this.audio_delay_field.Text;

            // send the command
            NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"audio\",\"value\":\"" + enabled + "\",\"value2\":\"\"," +
                "\"value3\":\"" + audio_dst.ToString() + "\"" +
                ",\"value4\":\"" + autogain_enabled + "\"" +
                ",\"value5\":\"" + volume + "\"" +
                ",\"value6\":\"" + "\"" +
                ",\"value8\":\"" + enabled2 + "\"" +
                ",\"value9\":\"" + delay + "\"" +
                "}");
            save_status.Content = "changes sent";
            owner.SelectMenu(owner.menu4, "");
        }

        /*
         * Handler for button clicks
         */
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // One handler serves all the buttons and dispatches on the name of the button that was
            // clicked.
            Button b = sender as Button;
            switch (b.Name)
            {
                case "save_button1":
                    SaveVideo();
                    break;
                case "save_button2":
                    SaveAudio();
                    break;
                case "save_button3":
                    // Double quotes become single quotes so the text can sit inside the JSON
                    // string; the "config" reply handler swaps them back.
                    string config = this.vc_config_textarea.Text.Replace('"', '\'');
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"voicecontrol\",\"value\":\"set_config\",\"value2\":\"" + config + "\"}");
                    this.save_status3.Content = "Sent";
                    break;
                case "get_default_config_button":
                    // value2 "default" asks for the default configuration. A reply that comes back
                    // as a voice_control config message replaces the textarea text.
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"voicecontrol\",\"value\":\"get_config\",\"value2\":\"default\"}");
                    break;
            }
        }

        //----------------------------------------------- Volume slider
        private void Audio_volume_slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider slider = (Slider)sender;
            // Shows the rounded value with a percent sign, for example 50 becomes "50%".
            this.audio_volume_value.Text = slider.Value.ToString("F0") + "%";
        }

        //----------------------------------------------- Checkbox change
        private void Checkbox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox = (CheckBox)sender;
            // The voice control toggle is sent as soon as it is clicked, unlike the other fields,
            // which wait for a save button.
            string enabled = checkbox.IsChecked.Value ? "1" : "0";
            switch (checkbox.Name)
            {
                case "vc_enabled_field":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"voicecontrol\",\"value\":\"enable\",\"value2\":\"" + enabled + "\"}");
                    break;
            }
        }


        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabItem selecteditem = (sender as TabControl).SelectedItem as TabItem;
            // Only "tab_voice" matters here, because the timer polls the log only while that tab
            // is selected.
            current_tab = selecteditem.Name;

        }



        void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link's absolute URI through the shell; Handled stops the hosting frame
            // from navigating itself.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }

    /// <summary>
    /// One type serves both the configuration file and network replies. Json.NET fills the public
    /// fields by name, and fields absent from the JSON stay 0 or null.
    /// </summary>
    public class ConfigVideoAudio
    {
        public string cmd;
        public string param;
        public string value;
        public int transcoding_enabled;
        public int transcoding_bitrate;
        public int resize_enabled;
        public int resize_width;
        public int resize_height;
        public int transcoding_type;
        public int audio_enabled;
        public int audio_bitrate;
        public int audio_dst;
        public int autogain_enabled;
        public int audio_volume;
        public int audio_engine_enabled;
        public string audio_delay;

        public int vc_en;
        public int vc_av;
    }
}
