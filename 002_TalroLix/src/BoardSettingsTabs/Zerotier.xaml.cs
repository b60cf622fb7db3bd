using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;

namespace TalroLix.BoardSettingsTabs
{
    /// <summary>
    /// VPN settings of the board: one tab each for ZeroTier, WireGuard, Tailscale and OpenVPN,
    /// all read and written through the "zerotier" config chapter.
    /// </summary>
    public partial class Zerotier : UserControl
    {
        private BoxSettings owner;
        private bool loaded = false;
        public Zerotier(BoxSettings owner)
        {
            this.owner = owner;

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

        /// <summary>
        /// Selects the tab named by the caller (the overlay's VPN labels pass one); an empty or
        /// unknown name leaves the current tab.
        /// </summary>
        public void Init(string tab)
        {
            save_status.Content = "";

            switch (tab)
            {
                case "tab_zerotier":
                    tab_zerotier.IsSelected = true;
                    break;
                case "tab_wireguard":
                    tab_wireguard.IsSelected = true;
                    break;
                case "tab_tailscale":
                    tab_tailscale.IsSelected = true;
                    break;
                case "tab_openvpn":
                    tab_openvpn.IsSelected = true;
                    break;
            }
        }



        public void ParseConfig(string json_string)
        {
            ConfigZerotier config;

            try
            {
                var settings = new JsonSerializerSettings
                {
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };
                config = JsonConvert.DeserializeObject<ConfigZerotier>(json_string, settings);
            }
            catch (Exception)
            {
                return;
            }

            zerotier_enabled_field.IsChecked = (config.zerotier_enabled == true);
            zerotier_network_field.Text = config.zerotier_network ?? "";
            zerotier_status_field.Text = StatusText(config.zerotier_status);

            wireguard_enabled_field.IsChecked = (config.wireguard_enabled == true);
            wireguard_config_field.Text = config.wireguard_config ?? "";
            wireguard_status_field.Text = StatusText(config.wireguard_status);

            tailscale_enabled_field.IsChecked = (config.tailscale_enabled == true);
            tailscale_authkey_field.Text = config.tailscale_authkey ?? "";
            tailscale_status_field.Text = StatusText(config.tailscale_status);

            openvpn_enabled_field.IsChecked = (config.openvpn_enabled == true);
            openvpn_config_field.Text = config.openvpn_config ?? "";
            openvpn_status_field.Text = StatusText(config.openvpn_status);
        }

        /// <summary>
        /// The board separates status lines with "<br>", as in the Tailscale page.
        /// </summary>
        private static string StatusText(string value)
        {
            if (value == null) return "";
            return value.Replace("<br>", "\n").Trim();
        }

        /// <summary>
        /// Sends all four tabs in one message: value2/value3 ZeroTier, value4/value5 WireGuard,
        /// value6/value7 Tailscale, value8/value9 OpenVPN (enable flag, then the user's text).
        /// </summary>
        void Save()
        {
            string cmd = "{\"cmd\":\"updateconfig\",\"param\":\"zerotier\",\"value\":\"params\",";
            cmd += "\"value2\":\"" + (zerotier_enabled_field.IsChecked.Value ? "1" : "0") + "\",\"value3\":" + JsonConvert.ToString(zerotier_network_field.Text.Trim()) + ",";
            cmd += "\"value4\":\"" + (wireguard_enabled_field.IsChecked.Value ? "1" : "0") + "\",\"value5\":" + JsonConvert.ToString(wireguard_config_field.Text) + ",";
            cmd += "\"value6\":\"" + (tailscale_enabled_field.IsChecked.Value ? "1" : "0") + "\",\"value7\":" + JsonConvert.ToString(tailscale_authkey_field.Text.Trim()) + ",";
            cmd += "\"value8\":\"" + (openvpn_enabled_field.IsChecked.Value ? "1" : "0") + "\",\"value9\":" + JsonConvert.ToString(openvpn_config_field.Text);
            cmd += "}";

            NetworkHelper.SendString(cmd);
            save_status.Content = "saved";
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        /// <summary>
        /// The ZeroTier and Tailscale tabs have a "Clear secret keys" link that asks the board to
        /// drop that VPN's keys; value2 names the VPN. WireGuard and OpenVPN keys are part of
        /// their configuration text.
        /// </summary>
        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            string vpn = "";
            switch (((TextBlock)sender).Name)
            {
                case "zerotier_clear":
                    vpn = "zerotier";
                    break;
                case "tailscale_clear":
                    vpn = "tailscale";
                    break;
            }

            if (MessageBox.Show("Do you really want to clear the secret keys of this VPN? It will cause new secret keys generation.", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"zerotier\",\"value\":\"clear\",\"value2\":\"" + vpn + "\"}");
            }
        }
    }

    public class ConfigZerotier
    {
        public bool zerotier_enabled;
        public string zerotier_network;
        public string zerotier_status;
        public bool wireguard_enabled;
        public string wireguard_config;
        public string wireguard_status;
        public bool tailscale_enabled;
        public string tailscale_authkey;
        public string tailscale_status;
        public bool openvpn_enabled;
        public string openvpn_config;
        public string openvpn_status;
    }


}
