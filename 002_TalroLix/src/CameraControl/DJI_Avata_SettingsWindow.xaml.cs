/*
 * Shows the settings the remote device reports for the owning camera object and turns user edits
 * into "!"-prefixed JSON command strings sent through NetworkHelper.SendString. Incoming values
 * arrive as name/value pairs through Parse, which writes them into the controls while the locked
 * flag is set, so the selection-change handler does not echo them back as commands. The 5.8 and
 * 2.4 band and bandwidth reports are cached and used to decide which channel numbers are offered.
 * The owner's settingsWindowLastTab is written whenever a tab gets focus and read on load, so a
 * reopened window returns to the last tab. Closing the window raises onClosed.
 */
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Interaction logic for DJI_Avata_SettingsWindow.xaml
    /// </summary>
    public partial class DJI_Avata_SettingsWindow : Window
    {
        /// <summary>
        /// Signature for the onClosed notification; it takes no arguments and returns nothing.
        /// </summary>
        public delegate void MethodOnClosed();
        public event MethodOnClosed onClosed;
        /// <summary>
        /// True only while Parse is writing controls; ComboSelectionChanged returns at once while
        /// it is set, so device reports are not sent back to the device.
        /// </summary>
        private bool locked = false;
        /// <summary>
        /// Last band value reported by the device, such as "5.8" or "2.4", kept for
        /// UpdateChannelsList.
        /// </summary>
        private string link_band = "";
        /// <summary>
        /// Last bandwidth value reported by the device, such as "40", kept for UpdateChannelsList.
        /// </summary>
        private string link_bandwidth = "";
        /// <summary>
        /// Set by the first zero_lat report; later reports are ignored, so the field keeps whatever
        /// the user has typed since.
        /// </summary>
        private bool zp_lat_done = false;
        private bool zp_lng_done = false;
        private DJI_Avata owner;

        /// <summary>
        /// Keeps the owner so the last focused tab can be stored on it and restored when the window
        /// is opened again.
        /// </summary>
        public DJI_Avata_SettingsWindow(DJI_Avata owner)
        {
            InitializeComponent();
            this.owner = owner;
        }


        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // Names not listed here, including an empty value, leave the default tab selected.
            switch (owner.settingsWindowLastTab)
            {
                case "tab_video":
                    tab_video.Focus();
                    break;

                case "tab_transmission":
                    tab_transmission.Focus();
                    break;

                case "tab_zeropoint":
                    tab_zeropoint.Focus();
                    break;
            }
        }

        /// <summary>
        /// The null check lets the window close without error when nothing has subscribed.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (this.onClosed != null) this.onClosed();
        }


        /// <summary>
        /// Called once per reported setting; unknown parameter names are ignored, and locked is
        /// cleared again after every call.
        /// </summary>
        public void Parse(string param, string value)
        {
            locked = true;

            switch (param)
            {
                case "zero_lat":
                    // Only the first latitude report is applied, so refreshed telemetry does not
                    // overwrite an edit before it is saved.
                    if (zp_lat_done) break;
                    zp_lat_done = true;
                    zeropoint_lat_field.Text = value;
                    break;

                case "zero_lng":
                    if (zp_lng_done) break;
                    zp_lng_done = true;
                    zeropoint_lng_field.Text = value;
                    break;

                case "auto_onboard_rec":
                    auto_rec_enabled.IsChecked = (value == "1");
                    break;

                case "format":
                    // An empty format report leaves the current resolution selection unchanged.
                    if (String.IsNullOrEmpty(value)) break;
                    Common.SetComboValue(ComboVideoresolution, value);
                    break;

                case "bandwidth":
                    // The combo items carry a unit suffix, so "20" is looked up as "20 MHz"; the
                    // plain value is cached for the channel list.
                    Common.SetComboValue(ComboChannelWidth, value + " MHz");
                    link_bandwidth = value;
                    break;

                case "band":
                    Common.SetComboValue(ComboFrequency, value + " GHz");
                    link_band = value;
                    // The channel list is rebuilt only when a band report arrives, using whatever
                    // bandwidth was cached last, so a bandwidth report alone does not change which
                    // channels are shown.
                    UpdateChannelsList();
                    break;

                case "auto_channel":
                    switch (value)
                    {
                        // In auto mode the device chooses band, width and channel, so those three
                        // combos are disabled; index 1 is the auto item and index 2 the manual
                        // item.
                        case "1":
                            ComboChannelMode.SelectedIndex = 1;
                            ComboFrequency.IsEnabled = false;
                            ComboChannelWidth.IsEnabled = false;
                            ComboChannelNumber.IsEnabled = false;
                            break;

                        case "0":
                            ComboChannelMode.SelectedIndex = 2;
                            ComboFrequency.IsEnabled = true;
                            ComboChannelWidth.IsEnabled = true;
                            ComboChannelNumber.IsEnabled = true;
                            break;
                    }
                    break;

                case "channel":
                    Common.SetComboValue(ComboChannelNumber, value);
                    break;

                case "freq":
                    current_frequency_field.Text = value + " MHz";
                    break;
            }

            locked = false;
        }


        /// <summary>
        /// Shows or collapses channel items 1 to 7 for the cached band and bandwidth; item 0 is
        /// never changed, and any other band leaves visibility as it was. For example, band "5.8"
        /// at "40" or "60" MHz offers items 1 to 3, other 5.8 widths offer 1 to 7, band "2.4" at
        /// "10" MHz offers 1 and 2, and other 2.4 widths offer item 1 only.
        /// </summary>
        private void UpdateChannelsList()
        {
            if (link_band == "5.8")
            {
                if ((link_bandwidth == "40") || (link_bandwidth == "60"))
                {
                    ((ComboBoxItem)ComboChannelNumber.Items[1]).Visibility = Visibility.Visible;
                    ((ComboBoxItem)ComboChannelNumber.Items[2]).Visibility = Visibility.Visible;
                    ((ComboBoxItem)ComboChannelNumber.Items[3]).Visibility = Visibility.Visible;
                    ((ComboBoxItem)ComboChannelNumber.Items[4]).Visibility = Visibility.Collapsed;
                    ((ComboBoxItem)ComboChannelNumber.Items[5]).Visibility = Visibility.Collapsed;
                    ((ComboBoxItem)ComboChannelNumber.Items[6]).Visibility = Visibility.Collapsed;
                    ((ComboBoxItem)ComboChannelNumber.Items[7]).Visibility = Visibility.Collapsed;
                }
                else
                {
                    ((ComboBoxItem)ComboChannelNumber.Items[1]).Visibility = Visibility.Visible;
                    ((ComboBoxItem)ComboChannelNumber.Items[2]).Visibility = Visibility.Visible;
                    ((ComboBoxItem)ComboChannelNumber.Items[3]).Visibility = Visibility.Visible;
                    ((ComboBoxItem)ComboChannelNumber.Items[4]).Visibility = Visibility.Visible;
                    ((ComboBoxItem)ComboChannelNumber.Items[5]).Visibility = Visibility.Visible;
                    ((ComboBoxItem)ComboChannelNumber.Items[6]).Visibility = Visibility.Visible;
                    ((ComboBoxItem)ComboChannelNumber.Items[7]).Visibility = Visibility.Visible;
                }
            }
            if (link_band == "2.4")
            {
                if (link_bandwidth == "10")
                {
                    ((ComboBoxItem)ComboChannelNumber.Items[1]).Visibility = Visibility.Visible;
                    ((ComboBoxItem)ComboChannelNumber.Items[2]).Visibility = Visibility.Visible;
                    ((ComboBoxItem)ComboChannelNumber.Items[3]).Visibility = Visibility.Collapsed;
                    ((ComboBoxItem)ComboChannelNumber.Items[4]).Visibility = Visibility.Collapsed;
                    ((ComboBoxItem)ComboChannelNumber.Items[5]).Visibility = Visibility.Collapsed;
                    ((ComboBoxItem)ComboChannelNumber.Items[6]).Visibility = Visibility.Collapsed;
                    ((ComboBoxItem)ComboChannelNumber.Items[7]).Visibility = Visibility.Collapsed;
                }
                else
                {
                    ((ComboBoxItem)ComboChannelNumber.Items[1]).Visibility = Visibility.Visible;
                    ((ComboBoxItem)ComboChannelNumber.Items[2]).Visibility = Visibility.Collapsed;
                    ((ComboBoxItem)ComboChannelNumber.Items[3]).Visibility = Visibility.Collapsed;
                    ((ComboBoxItem)ComboChannelNumber.Items[4]).Visibility = Visibility.Collapsed;
                    ((ComboBoxItem)ComboChannelNumber.Items[5]).Visibility = Visibility.Collapsed;
                    ((ComboBoxItem)ComboChannelNumber.Items[6]).Visibility = Visibility.Collapsed;
                    ((ComboBoxItem)ComboChannelNumber.Items[7]).Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Turns a user's combo choice into a link or video command, picking the command from the
        /// combo's Name and the value from the selected item's text.
        /// </summary>
        private void ComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (locked) return;
            ComboBox combo = (sender as ComboBox);
            string name = combo.Name;
            string value = (((ComboBoxItem)combo.SelectedItem).Content).ToString();

            switch (name)
            {
                case "ComboVideoresolution":
                    // Resolution changes ask for confirmation first; answering No sends nothing.
                    if (MessageBox.Show("Are you sure?", "Change video resolution to " + value, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
                    string cmd_command = "!{\"cmd\":\"video_resolution\",\"param\":\"" + value + "\"}";
                    NetworkHelper.SendString(cmd_command);
                    break;

                case "ComboChannelMode":
                    string auto_manual = "";
                    switch (value)
                    {
                        case "Auto": auto_manual = "auto"; break;
                        case "Manual": auto_manual = "manual"; break;
                        // Only the "Auto" and "Manual" items send a command; any other item
                        // returns without sending.
                        default: return;
                    }
                    NetworkHelper.SendString("!{\"cmd\":\"link\",\"param\":\"channel\",\"value\":\"" + auto_manual + "\"}");
                    break;

                case "ComboChannelWidth":
                    // Strips the unit from the item text, so "40 MHz" is sent as "40".
                    value = value.Replace("MHz", "").Trim();
                    NetworkHelper.SendString("!{\"cmd\":\"link\",\"param\":\"channel-width\",\"value\":\"" + value + "\"}");
                    break;

                case "ComboFrequency":
                    if (value == "") break;
                    value = value.Replace("GHz", "").Trim();
                    NetworkHelper.SendString("!{\"cmd\":\"link\",\"param\":\"frequency\",\"value\":\"" + value + "\"}");
                    break;

                case "ComboChannelNumber":
                    NetworkHelper.SendString("!{\"cmd\":\"link\",\"param\":\"channel-number\",\"value\":\"" + value + "\"}");
                    break;
            }


        }


        /// <summary>
        /// Dispatches on the clicked button's Name; aspect ratio changes and binding ask for
        /// confirmation first, while saving the zero point and cancelling a bind send at once.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            string name = (sender as Button).Name;

            switch (name)
            {
                case "aspect_4_3":
                    if (MessageBox.Show("Are you sure?", "Change video aspect ratio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
                    NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"4:3\"}");
                    break;

                case "aspect_16_9":
                    if (MessageBox.Show("Are you sure?", "Change video aspect ratio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
                    NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"16:9\"}");
                    break;

                case "zeropoint_save_button":
                    // Sends the latitude and longitude text exactly as typed, escaped so that it
                    // cannot end the JSON string value early.
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"zeropoint\",\"value\":\"set\",\"value2\":\"" + EscapeJson(zeropoint_lat_field.Text) + "\",\"value3\":\"" + EscapeJson(zeropoint_lng_field.Text) + "\"}");
                    break;

                case "bind_button":
                    if (MessageBox.Show("Are you sure?", "Start binding?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
                    NetworkHelper.SendString("!{\"cmd\":\"link\",\"param\":\"bind\",\"value\":\"1\"}");
                    break;

                case "bind_cancel_button":
                    NetworkHelper.SendString("!{\"cmd\":\"link\",\"param\":\"bind\",\"value\":\"0\"}");
                    break;
            }
        }

        /// <summary>
        /// Escapes backslashes first so the backslashes added for quotes are not doubled; for
        /// example a"b becomes a\"b. Null gives an empty string.
        /// </summary>
        private static string EscapeJson(string text)
        {
            if (text == null) return "";
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Click is raised by user interaction and not when Parse sets IsChecked, so only the
        /// user's changes send the auto_onboard_rec command as "1" or "0".
        /// </summary>
        private void Checkbox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox check = (sender as CheckBox);
            string name = check.Name;
            switch (name)
            {
                case "auto_rec_enabled":
                    NetworkHelper.SendString("!{\"cmd\":\"config\",\"param\":\"auto_onboard_rec\",\"value\":\"" + ((check.IsChecked.Value == true) ? "1" : "0") + "\"}");
                    break;
            }
        }


        /// <summary>
        /// Stores the focused tab's Name on the owner, which Grid_Loaded matches against
        /// "tab_video", "tab_transmission" and "tab_zeropoint".
        /// </summary>
        private void TabGotFocus(object sender, RoutedEventArgs e)
        {
            TabItem tab = (sender as TabItem);
            owner.settingsWindowLastTab = tab.Name;
        }


        private void SettingsOption_Click(object sender, RoutedEventArgs e)
        {
            CheckBox control = (sender as CheckBox);
            var target = control.IsChecked.Value;
        }

    }
}
