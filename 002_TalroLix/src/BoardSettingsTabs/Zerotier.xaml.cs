using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;

namespace TalroLix.BoardSettingsTabs
{
    /// <summary>
    /// VPN settings of the board: one tab each for ZeroTier, WireGuard and OpenVPN, all read and
    /// written through the "zerotier" config chapter, and a Tailscale tab that holds the board's
    /// Tailscale page with its own "tailscale" chapter and Save.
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
            owner.tailscale_dialog.Init(tab);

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



        /// <summary>
        /// Going to or from the Tailscale tab changes the chapter: the page is asked for again,
        /// and the Save below, which sends the "zerotier" chapter, is hidden on that tab.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!e.AddedItems.Contains(tab_tailscale) && !e.RemovedItems.Contains(tab_tailscale)) return;

            save_row.Visibility = tab_tailscale.IsSelected ? Visibility.Collapsed : Visibility.Visible;
            owner.SelectMenu(owner.menu14, "");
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
        /// Sends the three tabs of the chapter in one message: value2/value3 ZeroTier, value4/value5
        /// WireGuard, value8/value9 OpenVPN (enable flag, then the user's text).
        /// </summary>
        void Save()
        {
            string cmd = "{\"cmd\":\"updateconfig\",\"param\":\"zerotier\",\"value\":\"params\",";
            cmd += "\"value2\":\"" + (zerotier_enabled_field.IsChecked.Value ? "1" : "0") + "\",\"value3\":" + JsonConvert.ToString(zerotier_network_field.Text.Trim()) + ",";
            cmd += "\"value4\":\"" + (wireguard_enabled_field.IsChecked.Value ? "1" : "0") + "\",\"value5\":" + JsonConvert.ToString(wireguard_config_field.Text) + ",";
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
        /// The ZeroTier tab has a "Clear secret keys" link that asks the board to drop that VPN's
        /// keys; value2 names the VPN. WireGuard and OpenVPN keys are part of their configuration
        /// text.
        /// </summary>
        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            string vpn = "";
            switch (((TextBlock)sender).Name)
            {
                case "zerotier_clear":
                    vpn = "zerotier";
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
        public bool openvpn_enabled;
        public string openvpn_config;
        public string openvpn_status;
    }


}
