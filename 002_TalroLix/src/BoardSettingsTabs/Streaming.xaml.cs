using Newtonsoft.Json;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.BoardSettingsTabs
{
    /// <summary>
    /// Interaction logic for Streaming.xaml
    /// </summary>
    public partial class Streaming : UserControl
    {
        private BoxSettings owner;

        public Streaming(BoxSettings owner)
        {
            this.owner = owner;
            InitializeComponent();
        }


        /// <summary>
        /// The tab is a TabItem name, optionally followed by a sub-tab name after a comma, e.g.
        /// "tab_rtmp,subtab_youtube". An empty tab keeps the current selection.
        /// </summary>
        public void Init(string tab)
        {
            save_status.Content = "";

            if (string.IsNullOrEmpty(tab)) return;

            foreach (string name in tab.Split(','))
            {
                TabItem item = FindName(name.Trim()) as TabItem;
                if (item != null) item.IsSelected = true;
            }
        }


        /// <summary>
        /// Parse errors leave the fields unchanged. Enable flags count as on only when equal to 1.
        /// </summary>
        public void ParseConfig(string json_string)
        {
            ConfigStreaming config;

            try
            {
                JsonSerializerSettings settings = new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore };
                config = JsonConvert.DeserializeObject<ConfigStreaming>(json_string, settings);
            }
            catch (Exception)
            {
                return;
            }

            rtmp_custom1_en_field.IsChecked = (config.rtmp_custom1_en == 1);
            rtmp_custom1_url_field.Text = config.rtmp_custom1_url;
            rtmp_custom1_key_field.Text = config.rtmp_custom1_key;
            rtmp_custom2_en_field.IsChecked = (config.rtmp_custom2_en == 1);
            rtmp_custom2_url_field.Text = config.rtmp_custom2_url;
            rtmp_custom2_key_field.Text = config.rtmp_custom2_key;
            rtmp_youtube_en_field.IsChecked = (config.rtmp_youtube_en == 1);
            rtmp_youtube_url_field.Text = config.rtmp_youtube_url;
            rtmp_youtube_key_field.Text = config.rtmp_youtube_key;
            rtmp_insta_en_field.IsChecked = (config.rtmp_insta_en == 1);
            rtmp_insta_url_field.Text = config.rtmp_insta_url;
            rtmp_insta_key_field.Text = config.rtmp_insta_key;
            rtmp_facebook_en_field.IsChecked = (config.rtmp_facebook_en == 1);
            rtmp_facebook_url_field.Text = config.rtmp_facebook_url;
            rtmp_facebook_key_field.Text = config.rtmp_facebook_key;
            rtmp_tiktok_en_field.IsChecked = (config.rtmp_tiktok_en == 1);
            rtmp_tiktok_url_field.Text = config.rtmp_tiktok_url;
            rtmp_tiktok_key_field.Text = config.rtmp_tiktok_key;
            rtmp_telegram_en_field.IsChecked = (config.rtmp_telegram_en == 1);
            rtmp_telegram_url_field.Text = config.rtmp_telegram_url;
            rtmp_telegram_key_field.Text = config.rtmp_telegram_key;

            srt_en_field.IsChecked = (config.srt_en == 1);
            srt_addr_field.Text = config.srt_addr;
            srt_port_field.Text = config.srt_port.ToString();

            rtsp_en_field.IsChecked = (config.rtsp_en == 1);
            rtsp_port_field.Text = config.rtsp_port.ToString();
            rtsp_path_field.Text = config.rtsp_path;

            rtsp_client_en_field.IsChecked = (config.rtsp_client_en == 1);
            rtsp_client_url_field.Text = config.rtsp_client_url;

            hls_en_field.IsChecked = (config.hls_en == 1);
            hls_port_field.Text = config.hls_port.ToString();

            udp_en_field.IsChecked = (config.udp_en == 1);
            udp_addr_field.Text = config.udp_addr;
            udp_port_field.Text = config.udp_port.ToString();

            rtp_en_field.IsChecked = (config.rtp_en == 1);
            rtp_addr_field.Text = config.rtp_addr;
            rtp_port_field.Text = config.rtp_port.ToString();

            mpegts_en_field.IsChecked = (config.mpegts_en == 1);
            mpegts_addr_field.Text = config.mpegts_addr;
            mpegts_port_field.Text = config.mpegts_port.ToString();

            ndi_en_field.IsChecked = (config.ndi_en == 1);
            ndi_name_field.Text = config.ndi_name;

            ndihx_en_field.IsChecked = (config.ndihx_en == 1);
            ndihx_name_field.Text = config.ndihx_name;

            v4l2_en_field.IsChecked = (config.v4l2_en == 1);
            v4l2_dev_field.Text = config.v4l2_dev;

            dvbt_en_field.IsChecked = (config.dvbt_en == 1);
            dvbt_freq_field.Text = config.dvbt_freq.ToString();
        }


        /// <summary>
        /// Sends one output's settings. value2 and value3 name the output the same way the
        /// "control" command does (value3 is the RTMP target, empty for the others), value4 is the
        /// enable flag and value5/value6 its fields.
        /// </summary>
        private void SendOutput(string output, string target, CheckBox enabled, string value5, string value6)
        {
            NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"streaming\",\"value\":\"params\",\"value2\":\"" + output + "\",\"value3\":\"" + target + "\",\"value4\":\"" + (enabled.IsChecked.Value ? "1" : "0") + "\",\"value5\":" + JsonConvert.ToString(value5 ?? "") + ",\"value6\":" + JsonConvert.ToString(value6 ?? "") + "}");
        }


        /// <summary>
        /// Only the output on the selected tab (and RTMP sub-tab) is sent, so the other outputs
        /// are left as they are on the box.
        /// </summary>
        private void Save()
        {
            TabItem tab = (TabItem)streaming_tabs.SelectedItem;

            switch (tab.Name)
            {
                case "tab_rtmp":
                    TabItem subtab = (TabItem)rtmp_tabs.SelectedItem;
                    switch (subtab.Name)
                    {
                        case "subtab_custom1":
                            SendOutput("rtmp", "custom1", rtmp_custom1_en_field, rtmp_custom1_url_field.Text, rtmp_custom1_key_field.Text);
                            break;
                        case "subtab_custom2":
                            SendOutput("rtmp", "custom2", rtmp_custom2_en_field, rtmp_custom2_url_field.Text, rtmp_custom2_key_field.Text);
                            break;
                        case "subtab_youtube":
                            SendOutput("rtmp", "youtube", rtmp_youtube_en_field, rtmp_youtube_url_field.Text, rtmp_youtube_key_field.Text);
                            break;
                        case "subtab_insta":
                            SendOutput("rtmp", "insta", rtmp_insta_en_field, rtmp_insta_url_field.Text, rtmp_insta_key_field.Text);
                            break;
                        case "subtab_facebook":
                            SendOutput("rtmp", "facebook", rtmp_facebook_en_field, rtmp_facebook_url_field.Text, rtmp_facebook_key_field.Text);
                            break;
                        case "subtab_tiktok":
                            SendOutput("rtmp", "tiktok", rtmp_tiktok_en_field, rtmp_tiktok_url_field.Text, rtmp_tiktok_key_field.Text);
                            break;
                        case "subtab_telegram":
                            SendOutput("rtmp", "telegram", rtmp_telegram_en_field, rtmp_telegram_url_field.Text, rtmp_telegram_key_field.Text);
                            break;
                    }
                    break;
                case "tab_srt":
                    SendOutput("srt", "", srt_en_field, srt_addr_field.Text, srt_port_field.Text);
                    break;
                case "tab_rtsp":
                    SendOutput("rtsp", "", rtsp_en_field, rtsp_port_field.Text, rtsp_path_field.Text);
                    break;
                case "tab_rtsp_client":
                    SendOutput("rtsp_client", "", rtsp_client_en_field, rtsp_client_url_field.Text, "");
                    break;
                case "tab_hls":
                    SendOutput("hls", "", hls_en_field, hls_port_field.Text, "");
                    break;
                case "tab_raw":
                    SendOutput("udp", "", udp_en_field, udp_addr_field.Text, udp_port_field.Text);
                    break;
                case "tab_rtp":
                    SendOutput("rtp", "", rtp_en_field, rtp_addr_field.Text, rtp_port_field.Text);
                    break;
                case "tab_mpegts":
                    SendOutput("mpegts", "", mpegts_en_field, mpegts_addr_field.Text, mpegts_port_field.Text);
                    break;
                case "tab_ndi":
                    SendOutput("ndi", "", ndi_en_field, ndi_name_field.Text, "");
                    break;
                case "tab_ndihx":
                    SendOutput("ndihx", "", ndihx_en_field, ndihx_name_field.Text, "");
                    break;
                case "tab_v4l2":
                    SendOutput("v4l2", "", v4l2_en_field, v4l2_dev_field.Text, "");
                    break;
                case "tab_dvbt":
                    SendOutput("dvbt", "", dvbt_en_field, dvbt_freq_field.Text, "");
                    break;
            }

            save_status.Content = "changes sent";
        }


        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }
    }

    /// <summary>
    /// Field names match the JSON keys of the "streaming" config: the output's control word
    /// ("rtmp_" plus the target for RTMP) followed by _en, _url, _key, _addr, _port...
    /// </summary>
    public class ConfigStreaming
    {
        public int rtmp_custom1_en;
        public string rtmp_custom1_url;
        public string rtmp_custom1_key;
        public int rtmp_custom2_en;
        public string rtmp_custom2_url;
        public string rtmp_custom2_key;
        public int rtmp_youtube_en;
        public string rtmp_youtube_url;
        public string rtmp_youtube_key;
        public int rtmp_insta_en;
        public string rtmp_insta_url;
        public string rtmp_insta_key;
        public int rtmp_facebook_en;
        public string rtmp_facebook_url;
        public string rtmp_facebook_key;
        public int rtmp_tiktok_en;
        public string rtmp_tiktok_url;
        public string rtmp_tiktok_key;
        public int rtmp_telegram_en;
        public string rtmp_telegram_url;
        public string rtmp_telegram_key;
        public int srt_en;
        public string srt_addr;
        public int srt_port;
        public int rtsp_en;
        public int rtsp_port;
        public string rtsp_path;
        public int rtsp_client_en;
        public string rtsp_client_url;
        public int hls_en;
        public int hls_port;
        public int udp_en;
        public string udp_addr;
        public int udp_port;
        public int rtp_en;
        public string rtp_addr;
        public int rtp_port;
        public int mpegts_en;
        public string mpegts_addr;
        public int mpegts_port;
        public int ndi_en;
        public string ndi_name;
        public int ndihx_en;
        public string ndihx_name;
        public int v4l2_en;
        public string v4l2_dev;
        public int dvbt_en;
        public int dvbt_freq;
    }
}
