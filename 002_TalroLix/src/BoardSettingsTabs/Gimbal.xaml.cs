/*
 * Configures a Bluetooth gimbal for a board: choosing its type, entering its address and license
 * key, scanning for nearby devices, and showing a QR code built from the type and board id.
 * ParseConfig stores the board id, rebuilds the type list with the current type selected, and
 * draws the QR code. Selecting a type above 0 requests that type's "gimbal_config", and the reply
 * that comes back through hookText fills the address and license fields and redraws the QR code.
 * Scan results arrive through hookJSON as a ";"-separated list. A thread-pool timer posts the
 * license status from Status.gimbalLisenceOk to the UI once per second while the control is
 * loaded.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Threading;
using System.Timers;
using System.Drawing;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace TalroLix.BoardSettingsTabs
{
    /// <summary>
    /// Read by ParseConfig: the selected gimbal type index and the board id used in the QR payload.
    /// </summary>
    public class ConfigGimbal
    {
        public int bt_gmb_type;
        public string board_id;
    }

    /// <summary>
    /// Parsed from every hookText message, but only messages whose cmd is "gimbal_config" are used,
    /// and only the address, license and type fields are read.
    /// </summary>
    public class ConfigGimbalExtended
    {
        public string cmd;
        public int bt_gmb_type_current;
        public int bt_gmb_type;
        public string bt_gmb_addr;
        public string bt_gmb_license;
    }

    public partial class Gimbal : UserControl
    {
        private BoxSettings owner;
        private bool loaded=false;
        /// <summary>
        /// Kept so that a click on the image can copy it; it stays null until ShowQr first
        /// succeeds.
        /// </summary>
        private BitmapSource qrImageBitmapSource = null;

        /// <summary>
        /// Remembered so that later gimbal_config replies can redraw the QR code with the same
        /// board id and the new type.
        /// </summary>
        string current_board_id = "";

        // ---- timer -------
        System.Timers.Timer timer = null;        

        public Gimbal(BoxSettings owner)
        {
            this.owner = owner;
            InitializeComponent();
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded) return;

            loaded = true;

            scan_results_area.Visibility = Visibility.Collapsed;

            // Preselects type 0 until ParseConfig supplies the board's real type.
            MakeList(0);

            // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why
            // Timer_Elapsed only touches controls inside Dispatcher.BeginInvoke.
            timer = new System.Timers.Timer(1000);
            timer.Elapsed += Timer_Elapsed;
            timer.Start();

            NetworkHelper.hookJSON += NetworkHelper_hookJSON;
            NetworkHelper.hookText += NetworkHelper_hookText;
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new ThreadStart(delegate
            {
                if (Status.gimbalLisenceOk)
                {
                    license_status.Text = "";
                    license_status.Visibility = Visibility.Collapsed;
                }
                else
                {
                    license_status.Text = "Bad gimbal license key";
                    license_status.Visibility = Visibility.Visible;
                }
            }));
        }

        private void Grid_Unloaded(object sender, RoutedEventArgs e)
        {
            loaded = false;

            if (timer != null)
            {
                // Detaching and clearing the field lets the next Loaded start a fresh timer
                // without a second handler attached.
                timer.Elapsed -= Timer_Elapsed;
                timer.Stop();
                timer = null;
            }

            NetworkHelper.hookJSON -= NetworkHelper_hookJSON;
            NetworkHelper.hookText -= NetworkHelper_hookText;
        }

        public void Init(string tab)
        {
            save_control_settings.Content = "";            
        }

        public void ParseConfig(string json_string)
        {
            
            ConfigGimbal config;
            try
            {
                var jss = new JsonSerializerSettings();
                jss.MissingMemberHandling = MissingMemberHandling.Ignore;
                config = JsonConvert.DeserializeObject<ConfigGimbal>(json_string, jss);
            }
            catch (Exception)
            {
                return;
            }
            
            // Stored before MakeList runs, because its deferred reselection raises
            // SelectionChanged, which can request a gimbal_config whose reply redraws the QR code
            // using this id.
            current_board_id = config.board_id;

            MakeList(config.bt_gmb_type);

            ShowQr(config.board_id, config.bt_gmb_type);
        }

        private void ShowQr(string board_id, int type)
        {
            try
            {
                // For example, type 2 and board id "B7" give "gimbal_type=2;board_id=B7".
                string qr_str = "gimbal_type="+type.ToString()+";board_id="+board_id;
                
                QRCodeGenerator qrGenerator = new QRCodeGenerator();
                QRCodeData qrCodeData = qrGenerator.CreateQrCode(qr_str, QRCodeGenerator.ECCLevel.M);
                QRCode qrCode = new QRCode(qrCodeData);
                // 20 is the pixel size of each QR module in the resulting bitmap.
                Bitmap qrCodeImage = qrCode.GetGraphic(20);
                // Converts the System.Drawing bitmap to a WPF BitmapSource through a GDI bitmap
                // handle, so a WPF Image can show it and the clipboard can take it.
                qrImageBitmapSource = Imaging.CreateBitmapSourceFromHBitmap(qrCodeImage.GetHbitmap(), IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                qr_image.Source = qrImageBitmapSource;

            }
            catch (Exception)
            {
                // On any failure, an error box is shown and the previous image and stored source
                // are left as they were.
                MessageBox.Show("Failed to make QR image", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Controls.Image imageControl = (System.Windows.Controls.Image)sender;
            // Only the image named qr_image acts on the click; clipboard exceptions are swallowed.
            if (imageControl.Name == "qr_image") {
                try
                {
                    if (qrImageBitmapSource != null)
                    {
                        Clipboard.SetImage(qrImageBitmapSource);
                        save_control_settings.Content = "Board ID copied to clipboard";
                    }
                    else
                    {
                        save_control_settings.Content = "Empty board ID image";
                    }
                }
                catch { }
            }
            
        }

        private void NetworkHelper_hookJSON(BoardConfig config)
        {
            // Only Bluetooth scan results are handled here; config.value carries the device list
            // text.
            if(config.cmd == "btle" && config.param == "scan")
            {
                try
                {
                    ParseDeviceList(config.value);
                }
                catch
                {
                    save_control_settings.Content = "Try again, please";
                }
            }
        }

        private void NetworkHelper_hookText(string json_string)
        {

            ConfigGimbalExtended config;
            try
            {
                var jss = new JsonSerializerSettings();
                jss.MissingMemberHandling = MissingMemberHandling.Ignore;
                config = JsonConvert.DeserializeObject<ConfigGimbalExtended>(json_string, jss);
            }
            catch (Exception)
            {
                return;
            }

            // Fills the fields for the chosen type and redraws the QR code with the reply's type
            // and the stored board id.
            if (config.cmd == "gimbal_config")
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new ThreadStart(delegate
                {
                    bt_gimbal_addr_field.Text = config.bt_gmb_addr;
                    bt_gimbal_license_field.Text = config.bt_gmb_license;
                    ShowQr(current_board_id, config.bt_gmb_type);

               }));
            }
        }

        private void ParseDeviceList(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return;
            }

            // Expected input is "mac,name;mac,name", so "m1,n1;m2,n2" gives the list entries "m1
            // n1" and "m2 n2"; pieces with fewer than two comma fields, such as an empty piece
            // after a trailing ";", are skipped, and fields after the second are ignored.
            string[] lines = text.Split(';');

            if (lines.Length == 0) return;

            List<string> foundDevices = new List<string>();           

            foreach (string dev_text in lines)
            {                
                string[] dev_attr = dev_text.Split(',');
                if(dev_attr.Length >= 2)
                {
                    string mac = dev_attr[0];
                    string name = dev_attr[1];
                    foundDevices.Add(mac + " " + name);                    
                }
            }
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new ThreadStart(delegate
            {
                save_control_settings.Content = "";
                btle_device_list.ItemsSource = null;
                scan_results_area.Visibility = Visibility.Visible;
                btle_device_list.ItemsSource = foundDevices;
            }));

        }

        private void SaveGimbalType()
        {
            
            // value2 is the list index, which equals the type id because MakeList adds one item
            // per type in order; it is -1 when nothing is selected, and the address and license
            // are JSON-escaped.
            string message =
                    "{" +
                        "\"cmd\":\"updateconfig\"," +
                        "\"param\":\"bt-gimbal-device\"," +
                        "\"value\":\"" + "set" + "\"," +
                        "\"value2\":\"" + gimbal_type_listbox.SelectedIndex.ToString() + "\"," +
                        "\"value3\":" + JsonConvert.ToString(bt_gimbal_addr_field.Text) + "," +
                        "\"value4\":" + JsonConvert.ToString(bt_gimbal_license_field.Text) +
                    "}";
            NetworkHelper.SendString(message);
            save_control_settings.Content = "changes sent";
           
        }

        private void SaveGimbalTypeButton_Click(object sender, RoutedEventArgs e)
        {
            SaveGimbalType();
        }

        private void BtDeviceScanButton_Click(object sender, RoutedEventArgs e)
        {                        
            scan_results_area.Visibility = Visibility.Collapsed;

            // Hides stale results; new results come back later, asynchronously, through
            // NetworkHelper_hookJSON.
            string message =
                "{" +
                    "\"cmd\":\"updateconfig\"," +
                    "\"param\":\"bt-gimbal-device\"," +
                    "\"value\":\"" + "scan" + "\"" +
                "}";
            NetworkHelper.SendString(message);
            save_control_settings.Content = "searching BT devices...";

        }

        private void Remotes_list_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // List entries read "mac name", so the first space-separated part is copied into
                // the address field; a null selection throws and is ignored.
                string pair = ((ComboBox)sender).SelectedValue.ToString();
                string[] props = pair.Split(' ');
                bt_gimbal_addr_field.Text = props[0];

            }
            catch { }
        }

        private void gimbal_type_listbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Stays 0 when the cast fails or nothing is selected, and is treated like type 0: no
            // request is sent and the parameter area is hidden.
            int gimbal_id = 0;
            try
            {
                GimbalTypeItem selectedItem = ((GimbalTypeItem)((ComboBox)sender).SelectedItem);
                gimbal_id = selectedItem.id;
            }
            catch { }
            if(gimbal_id > 0)
            {
                // Cleared while the reply for the newly chosen type is awaited.
                bt_gimbal_addr_field.Text = "";
                string message =
                    "{" +
                        "\"cmd\":\"config_request\"," +
                        "\"param\":\"gimbal_config\"," +
                        "\"value\":\"" + gimbal_id.ToString() + "\"" +                        
                    "}";
                NetworkHelper.SendString(message);
            }
            if(gimbal_id > 0)
            {
                gimbal_params_area.Visibility = Visibility.Visible;
            }
            else
            {
                gimbal_params_area.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Rebuilds the type list on the UI thread, asynchronously, with one item per entry of
        /// Types.GimbalTypes and an id equal to its array index. The item whose id equals current
        /// is selected, for example current 3 selects the fourth item. A value outside the array
        /// leaves the index at -1, which means no selection. The items are cleared, and any
        /// exception from that is swallowed, before the new source is bound.
        /// </summary>
        private void MakeList(int current)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new ThreadStart(delegate
            {
                // REMOVE ITEMS
                try
                {
                    gimbal_type_listbox.Items.Clear();
                }
                catch { }
                // REMOVE ITEMSOURCES
                gimbal_type_listbox.ItemsSource = null;
                List<GimbalTypeItem> algoritmList = new List<GimbalTypeItem>();
                int algoritm_index = -1;
                int item_counter = 0;

                for (int i = 0; i < Types.GimbalTypes.Length; i++)
                {
                    GimbalTypeItem algoritm_item = new GimbalTypeItem();
                    algoritm_item.id = i;
                    algoritm_item.name = Types.GimbalTypes[i];
                    if (i == current)
                    {
                        algoritm_index = item_counter;
                    }
                    algoritmList.Add(algoritm_item);
                    item_counter++;
                }
                gimbal_type_listbox.ItemsSource = algoritmList;
                gimbal_type_listbox.SelectedIndex = algoritm_index;

            }));
        }
    }
}
