using System;
using System.Windows;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Interaction logic for DJI_Mini2_SettingsWindow.xaml
    /// </summary>
    public partial class DJI_Mini2_SettingsWindow : Window
    {
        public delegate void MethodOnClosed();
        public event MethodOnClosed onClosed;
        // Tab to open; set by the owner before Show and updated when a tab gets focus.
        public string show_chaper = "";
        private DJI_Mini2 owner;

        public DJI_Mini2_SettingsWindow(DJI_Mini2 owner)
        {
            InitializeComponent();
            this.owner = owner;
        }


        /// <summary>
        /// Focuses the tab named by show_chaper, or the last focused tab when none was asked for;
        /// an unknown name leaves the default tab.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            string tab = String.IsNullOrEmpty(show_chaper) ? owner.settingsWindowLastTab : show_chaper;

            switch (tab)
            {
                case "tab_transmission":
                    tab_transmission.Focus();
                    break;

                case "tab_zeropoint":
                    tab_zeropoint.Focus();
                    break;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (this.onClosed != null) this.onClosed();
        }


        public void Parse(string param, string value)
        {
            switch (param)
            {
                case "zero_lat":
                    zeropoint_lat_field.Text = value;
                    break;

                case "zero_lng":
                    zeropoint_lng_field.Text = value;
                    break;

                case "bandwidth":
                    bandwidth_field.Text = value + " MHz";
                    break;

                case "band":
                    band_field.Text = (value == "dualband") ? value : value + " GHz";
                    break;

                case "auto_channel":
                    // Values other than "1" and "0" leave the field unchanged.
                    switch (value)
                    {
                        case "1": channel_mode_field.Text = "Auto"; break;
                        case "0": channel_mode_field.Text = "Manual"; break;
                    }
                    break;

                case "freq":
                    current_frequency_field.Text = value + " MHz";
                    break;
            }
        }


        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            string name = (sender as Button).Name;

            switch (name)
            {
                case "zeropoint_set_current":
                    if (MessageBox.Show("Set current point as a zero point?", "Are sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"zeropoint\",\"value\":\"set_current\"}");
                    break;
            }
        }


        private void TabGotFocus(object sender, RoutedEventArgs e)
        {
            TabItem tab = (sender as TabItem);
            // Kept on the owner and in show_chaper so the same tab opens next time.
            owner.settingsWindowLastTab = tab.Name;
            show_chaper = tab.Name;
        }

    }
}
