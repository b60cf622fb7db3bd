/*
 * Plain data record of the board's Wi-Fi settings, with public fields and no behavior. Fields are
 * grouped by prefix: ap_ for the access point, wifi_ for a second link with an extra
 * wifi_fb_ssid/wifi_fb_psk pair, wifi_s_ for an address block with its own enabled flag, camera_
 * for a third link, plus country fields.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using QRCoder;
using Color = System.Drawing.Color;
using MessageBox = System.Windows.MessageBox;

namespace TalroLix.BoardSettingsTabs
{
	public class ConfigWiFi
	{
		public string ap_iface;

		public string ap_ssid;

		public string ap_psk;

		public byte ap_mode;

		public byte ap_channel;

		public string ap_country;

		public string ap_ip;

		public string wifi_iface;

		public string wifi_ssid;

		public string wifi_psk;

		public string wifi_fb_ssid;

		public string wifi_fb_psk;

		public string wifi_ip;

		public bool wifi_s_enabled;

		public string wifi_s_addr;

		public string wifi_s_mask;

		public string wifi_s_gw;

		public string wifi_s_dns;

		public string camera_iface;

		public string camera_ssid;

		public string camera_psk;

		public string camera_ip;

		public string sys_country;

		public string wifi_em_ap;
	}
}
