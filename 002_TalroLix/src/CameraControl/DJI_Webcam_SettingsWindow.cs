/*
 * Holds the settings window opened from a DJI_webcam control. Parse copies an incoming
 * video_format value into the resolution combo box, and a user change to that combo sends a
 * video_resolution JSON command after a Yes/No prompt. Parse sets the locked flag around its
 * update, so the SelectionChanged event it causes sends nothing back. Closing the window raises
 * onClosed, and the owning control uses that to drop its reference.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Interaction logic for DJI_Webcam_SettingsWindow.xaml
    /// </summary>
    public partial class DJI_Webcam_SettingsWindow : Window
    {
        /// <summary>
        /// Set only while Parse updates controls, so programmatic selection changes are told apart
        /// from user changes.
        /// </summary>
        bool locked = false;
        bool zp_lat_done = false;
        bool zp_lng_done = false;

        DJI_webcam owner;
        public DJI_Webcam_SettingsWindow(DJI_webcam owner)
        {
            InitializeComponent();
            this.owner = owner;
        }
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public delegate void MethodOnClosed();
        public event MethodOnClosed onClosed;
        private void Window_Closed(object sender, EventArgs e)
        {
            // The owning DJI_webcam subscribes here and clears its reference, so its next toggle
            // builds a fresh window.
            if (onClosed != null) onClosed();
        }
       
        public void Parse(string param, string value)
        {
            locked = true;

            if ((param == "video_format") && (!string.IsNullOrEmpty(value)))
            {
                Common.SetComboValue(ComboVideoresolution, value);
            }

            locked = false;
        }

        string link_band = "";
        string link_bandwidth = "";

        private void ComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (locked) return;

            ComboBox c = ((ComboBox)sender);

            string value = ((ComboBoxItem)c.SelectedItem).Content.ToString();

            if (c.Name == "ComboVideoresolution")
            {
                MessageBoxResult result = MessageBox.Show("Are you sure?", "Change video resolution to " + value, MessageBoxButton.YesNo, MessageBoxImage.Question);

                // With YesNo buttons only Yes gets past this check.
                if (result != MessageBoxResult.No)
                {
                    // The chosen item's text is placed unchanged into the param field.
                    NetworkHelper.SendString("!{\"cmd\":\"video_resolution\",\"param\":\"" + value + "\"}");
                };
            }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;
        }

        private void Checkbox_Click(object sender, RoutedEventArgs e)
        {
            string name = ((CheckBox)sender).Name;
        }

        private void TabGotFocus(object sender, RoutedEventArgs e)
        {
            TabItem name = (TabItem)sender;
        }

        private void SettingsOption_Click(object sender, RoutedEventArgs e)
        {
            bool value = ((CheckBox)sender).IsChecked.Value;
        }
    }
}
