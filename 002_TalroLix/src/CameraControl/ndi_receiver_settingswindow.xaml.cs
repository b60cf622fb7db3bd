/*
 * Edits the NDI settings on the remote device. When its grid first loads, it hides the scan list
 * and sends getcameraconfig. The answers come back through NDI_Receiver.Parse, which hands the
 * split key=value pairs to Parse here to fill the sender name, the HX checkbox and the scan
 * results. Save sends the name and HX flag as updatecameraconfig, scan sends ndi_scan, and
 * choosing a scan result copies it into the name field.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Логика взаимодействия для NDI_Receiver_SettingsWindow.xaml
    /// </summary>
    public partial class NDI_Receiver_SettingsWindow : Window
    {
        public delegate void MethodOnClosed();

        /// <summary>
        /// Raised from Window_Closed; NDI_Receiver uses it to clear its reference to this window.
        /// </summary>
        public event MethodOnClosed onClosed;


        /// <summary>
        /// Guards Grid_Loaded, because Loaded can fire again if the grid re-enters the visual tree,
        /// so the config request goes out once per window.
        /// </summary>
        private bool loaded = false;
        public NDI_Receiver_SettingsWindow()
        {
            this.InitializeComponent();
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.loaded)
                return;

            this.loaded = true;

            this.ndi_senders_list.Visibility = Visibility.Collapsed;
            this.scan_status.Text = "";
            this.save_status.Text = "";

            NetworkHelper.SendString("!{\"cmd\":\"getcameraconfig\"}");
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (this.onClosed != null)
                this.onClosed();
        }

        public void Parse(string[] _params)
        {
            foreach (var pair in _params)
            {
                var key_value = pair?.Split('=');

                if (key_value.Length < 2)
                    continue;

                string key = key_value[0];
                string value = key_value[1];

                // Re-joins the extra '=' segments, so sender_name=A=B yields the value A=B.
                if (key_value.Length > 2)
                {
                    for (int i = 2; i < key_value.Length; i++)
                    {
                        value += "=" + key_value[i];
                    }
                }

                switch (key)
                {
                    case "sender_name":
                        this.ndi_sender_name.Text = value;
                        break;

                    case "use_ndi_hx":
                        this.use_ndi_hx.IsChecked = value == "1";
                        break;

                    case "ndi_scan_result":
                        // The list is rebuilt with a leading empty entry followed by each
                        // non-empty name. Choosing that empty entry empties the name field.
                        this.ndi_senders_list.Items.Clear();
                        this.ndi_senders_list.Items.Add("");
                        this.scan_status.Text = "";

                        try
                        {
                            string[] senders = value.Split(';');
                            for (int i = 0; i < senders.Length; i++)
                            {
                                if (!string.IsNullOrEmpty(senders[i]))
                                    this.ndi_senders_list.Items.Add(senders[i]);
                            }
                        }
                        catch { }

                        this.ndi_senders_list.Visibility = Visibility.Visible;
                        break;
                }
            }
        }

        #region Control Actions

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;

            string name = button.Name;
            switch (name)
            {
                case "savebutton":
                {
                    string senderName = EscapeJson(this.ndi_sender_name.Text);
                    string preferNdiHx = this.use_ndi_hx.IsChecked.Value ? "1" : "0";

                    NetworkHelper.SendString("!{\"cmd\":\"updatecameraconfig\",\"param\":\"ndi\",\"value\":\"" + senderName + "\",\"value2\":\"" + preferNdiHx + "\",\"value3\":\"\",\"value4\":\"\"}");

                    this.save_status.Text = "new config sent";
                    break;
                }

                case "scanbutton":
                    // The list stays hidden until an ndi_scan_result arrives in Parse, which shows
                    // it again.
                    this.ndi_senders_list.Items.Clear();
                    this.ndi_senders_list.Visibility = Visibility.Collapsed;
                    this.scan_status.Text = "searching...";
                    NetworkHelper.SendString("!{\"cmd\":\"ndi_scan\",\"param\":\"\",\"value\":\"\",\"value2\":\"\",\"value3\":\"\"}");
                    break;
            }
        }

        /// <summary>
        /// Same escaping as in NDI_Receiver: backslashes first, then quotes.
        /// </summary>
        private static string EscapeJson(string value)
        {
            return value == null ? "" : value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private void Ndi_senders_list_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;

            // Clearing the list leaves nothing selected, so SelectedValue is null. The exception
            // from that is swallowed and the name field keeps its text.
            try
            {
                this.ndi_sender_name.Text = comboBox.SelectedValue.ToString();
            }
            catch { }
        }


        #endregion


    }
}
