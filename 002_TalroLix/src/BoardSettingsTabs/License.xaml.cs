/*
 * Shows a board's license state in a WPF settings tab and lets the user replace the license key.
 * ParseConfig reads a JSON config and fills the key box, app type label and board id. It picks one
 * of two license blocks, renders a QR image, and stores the starting key and app type in fields.
 * Save compares the edited key with that stored key and, after a yes/no prompt, sends an update
 * command through NetworkHelper and asks the owner to select menu2. Click handlers copy the QR
 * image or board id to the clipboard and open a product page chosen by the stored app type.
 */
using Newtonsoft.Json;
using QRCoder;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

namespace TalroLix.BoardSettingsTabs
{
	public partial class License : UserControl
	{
		private BoxSettings owner;
		private bool loaded = false;
		private int current_app_type;
		/// <summary>
		/// Key from the last ParseConfig, or "" when none was given; Save treats any text that
		/// differs from it, even by whitespace, as a change.
		/// </summary>
		private string initial_license_key;
		private BitmapSource qrImageBitmapSource;

		public License(BoxSettings owner)
		{
			this.owner = owner;
			InitializeComponent();
		}

		private void Grid_Loaded(object sender, RoutedEventArgs e)
		{			
			if (loaded)
				return;
			loaded = true;
		}

		private void Grid_Unloaded(object sender, RoutedEventArgs e)
		{
			// Drops the rendered QR image; only a later ParseConfig with a non-empty board id
			// builds a new one, and until then a click on the image reports it as empty.
			qr_image.Source = null;
			if (qrImageBitmapSource != null)
			{
				qrImageBitmapSource = null;
			}
		}

		public void Init(string tab)
		{
			save_status.Content = "";
			initial_license_key = "";
		}

		public void ParseConfig(string json_string)
		{
			ConfigLicense c;

			bool app_display_enabled = false;
			// Unknown JSON members are ignored and absent ones keep the ConfigLicense defaults; if
			// parsing still throws, the method returns before touching any control, so the
			// previous values stay on screen.
			try
			{
				JsonSerializerSettings jss = new JsonSerializerSettings();
				jss.MissingMemberHandling = MissingMemberHandling.Ignore;
				c = JsonConvert.DeserializeObject<ConfigLicense>(json_string, jss);
			}
			catch(Exception e)
			{
				return;
			}

			license_key.Text = c.license_key;

			current_app_type = c.app_type;
			try
			{
				// Versions of 0.22.1 or later set new=1 in the QR text, e.g. "0.23.0" gives
				// (0,23,0) >= (0,22,1). A two-part string like "0.22" or an empty one throws here,
				// is caught, and leaves new=0.
				var sp = c.app_version.Split('.');
				System.Version current_ver = new System.Version(Convert.ToInt16(sp[0]), Convert.ToInt16(sp[1]), Convert.ToInt16(sp[2]));
				System.Version compare_ver = new System.Version(0, 22, 1);
				if (current_ver >= compare_ver)
				{
					app_display_enabled = true;
				}
			}
			catch
			{
			}

			try
			{
				// Any failed lookup of the app type name leaves the label blank instead of
				// aborting the parse.
				app_type_str.Text = Types.AppTypes[c.app_type];
			}
			catch
			{
				app_type_str.Text = "";
			}

			initial_license_key = c.license_key;

			if (string.IsNullOrEmpty(initial_license_key))
				initial_license_key = "";


			// App types 9 and 7 show the second license block; every other type shows the first.
			if ((c.app_type == 9) ||
				(c.app_type == 7))
			{
				license_block1.Visibility = Visibility.Collapsed;
				license_block2.Visibility = Visibility.Visible;
			}
			else
			{
				license_block1.Visibility = Visibility.Visible;
				license_block2.Visibility = Visibility.Collapsed;
			}

			board_id_string.Text = c.board_id;
			// With no board id no QR image is built, so qr_image keeps whatever source it already
			// had.
			if (string.IsNullOrEmpty(c.board_id))
			{
				save_status.Content = "empty board id";
			}
			else
			{
				try
				{
					var generator = new QRCodeGenerator();
					string qr_str = "";
					if (app_display_enabled)
					{
						// The QR text is semicolon-separated key=value pairs, e.g. board id
						// "AB12", type 3, version "0.23.0" gives
						// "board_id=AB12;app_type=3;ver=0.23.0;new=1".
						qr_str = "board_id=" + c.board_id + ";app_type=" + c.app_type.ToString() + ";ver=" + c.app_version + ";new=1";
					}
					else
					{
						qr_str = "board_id=" + c.board_id + ";app_type=" + c.app_type.ToString() + ";ver=" + c.app_version + ";new=0";
					}

					var qrCode = generator.CreateQrCode(qr_str, QRCodeGenerator.ECCLevel.M);
					// 20 pixels per QR module; the GDI bitmap is then converted to a WPF
					// BitmapSource so it can be shown and later copied.
					var qrCodeImage = new QRCode(qrCode).GetGraphic(20);

					qrImageBitmapSource = Imaging.CreateBitmapSourceFromHBitmap(qrCodeImage.GetHbitmap(), IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
					qr_image.Source = qrImageBitmapSource;
				}
				catch(Exception e)
				{
					MessageBox.Show("Failed to make QR image", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}

			license_key.Focus();
		}

		private void Save()
		{
			string license_key_str = this.license_key.Text;

			if (initial_license_key != license_key_str)
			{
				if (System.Windows.MessageBox.Show("Do you really want to change license?", "Are you sure?",
					MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
				{
					// JsonConvert.ToString quotes and escapes the key so it forms a valid JSON
					// string; the status is set right after sending, without waiting for any
					// reply.
					NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"license\",\"value\":" + JsonConvert.ToString(license_key_str) + "}");
					save_status.Content = "key installed";
					owner.SelectMenu(owner.menu2, "");
				}
				else
				{
					save_status.Content = "canceled";
				}
			}
			else
			{
				save_status.Content = "key not changed";
			}
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Save();
		}

		private void Image_MouseDown(object sender, MouseButtonEventArgs e)
		{
			Image item = ((Image)sender);
			string item_name = item.Name;

			if (item_name == "qr_image")
			{
				try
				{
					if (qrImageBitmapSource != null)
					{
						// Clipboard errors are swallowed, leaving the status unchanged.
						Clipboard.SetImage(qrImageBitmapSource);
						save_status.Content = "Board ID copied to clipboard";
					}
					else
					{
						save_status.Content = "Empty board ID image";
					}

				}
				catch
				{

				}
			}
		}

		private void Image_MouseEnter(object sender, MouseEventArgs e)
		{
			try
			{
				((Image)sender).Opacity = 0.7;
			}
			catch
			{

			}
		}

		private void Image_MouseLeave(object sender, MouseEventArgs e)
		{
			try
			{
				((Image)sender).Opacity = 1.0;
			}
			catch
			{

			}
		}

		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			// App types with no matching case open the general products page; setting Handled
			// stops the hyperlink's own navigation.
			switch ((Types.AppType)current_app_type)
			{
				case Types.AppType.APP_CS_DJI_AVATA:
					Process.Start(new ProcessStartInfo(@"https://shop.example/products/djigoggles2/#buy"));
					break;
				case Types.AppType.APP_CS_DJI_FPV_GOGGLES:
					Process.Start(new ProcessStartInfo(@"https://shop.example/products/djifpvgoggles/#buy"));
					break;
				case Types.AppType.APP_CS_DJI_MINI2:
					Process.Start(new ProcessStartInfo(@"https://shop.example/products/djiflydrones/#buy"));
					break;
				case Types.AppType.APP_CS_PHANTOM_USB:
					Process.Start(new ProcessStartInfo(@"https://shop.example/products/djigo4drones/#buy"));
					break;
				case Types.AppType.APP_CS_DJI_SDR:
					Process.Start(new ProcessStartInfo(@"https://shop.example/products/djisdr/#buy"));
					break;
				case Types.AppType.APP_CS_DJI_POCKET2_USB:
					Process.Start(new ProcessStartInfo(@"https://shop.example/products/pocket2/#buy"));
					break;
				case Types.AppType.APP_CS_DJI_POCKET_USB:
					Process.Start(new ProcessStartInfo(@"https://shop.example/products/pocketosmo/#buy"));
					break;
				case Types.AppType.APP_CS_DJI_OSMO_WIRED_USB:
					Process.Start(new ProcessStartInfo(@"https://shop.example/products/osmopro/#buy"));
					break;
				case Types.AppType.APP_CS_DJI_OSMO:
					Process.Start(new ProcessStartInfo(@"https://shop.example/products/osmo/#buy"));
					break;
				default:
					Process.Start(new ProcessStartInfo(@"https://shop.example/products/"));
					break;
			}
			e.Handled = true;
		}

		private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
		{
			TextBlock item = ((TextBlock)sender);
			string item_name = item.Name;

			if (item_name == "board_id_string")
			{
				try
				{
					// Copies the board id with the app type appended, e.g. "AB12 id=3".
					Clipboard.SetDataObject(item.Text + " id=" + current_app_type.ToString());
					save_status.Content = "Board ID copied to clipboard";
				}
				catch
				{

				}
			}
		}
	}

	/// <summary>
	/// Deserialization target for ParseConfig; field names match the JSON keys, and the "" defaults
	/// stand in for keys missing from the config.
	/// </summary>
	public class ConfigLicense
	{
		public int app_type;
		public string app_version = "";
		public string license_key = "";
		public string board_id = "";
	}
}
