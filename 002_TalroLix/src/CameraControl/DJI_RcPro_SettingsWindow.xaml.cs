/*
 * Settings window for a remote controller. Combo boxes, buttons, check boxes and sliders are
 * turned into JSON command strings prefixed with "!" and passed to NetworkHelper.SendString. Parse
 * does the reverse: it takes incoming parameter/value pairs and shows them in the link combo
 * boxes. It sets the locked flag while it does so, so selection events raised by its own changes
 * return early instead of being sent back out. The owner is told the name of the last focused tab,
 * and closing the window invokes the onClosed subscribers.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Remoting.Contexts;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TalroLix;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using SharpDX.XInput;
using static QRCoder.PayloadGenerator;
using static System.Net.Mime.MediaTypeNames;
using Brushes = System.Windows.Media.Brushes;
using ComboBox = System.Windows.Controls.ComboBox;
using Common = TalroLix.Common;
using Image = System.Windows.Controls.Image;
using Size = System.Windows.Size;
using Timer = System.Threading.Timer;

namespace TalroLix.CameraControl
{
    /// <summary>
    ///     Interaction logic for DJI_RcPro_SettingsWindow.xaml
    /// </summary>
    public partial class DJI_RcPro_SettingsWindow : Window
    {
        public delegate void MethodOnClosed();

        /// <summary>
        /// True only while Parse runs. ComboSelectionChanged checks it so that selections made by
        /// code are not sent as commands.
        /// </summary>
        private bool locked = false;

        /// <summary>
        /// Holds the slider under the mouse pointer. It is set on mouse enter and reset to null on
        /// mouse leave.
        /// </summary>
        private Slider Slider_locked;
        private DJI_RcPro owner;
        /// <summary>
        /// Name of the tab that most recently got focus, written by TabGotFocus.
        /// </summary>
        public string show_chaper = "";
        /// <summary>
        /// Band value last received by Parse, kept as it arrived, without the " GHz" suffix the
        /// combo box shows.
        /// </summary>
        private string link_band="";
        /// <summary>
        /// Channel width last received by Parse, kept as it arrived, without the " MHz" suffix.
        /// </summary>
        private string link_bandwidth="";

        public DJI_RcPro_SettingsWindow(DJI_RcPro owner)
        {
            InitializeComponent();

            this.owner = owner;
            // Makes XAML bindings resolve against this window's public members.
            DataContext = this;
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // An event with no subscribers is null, so it is checked before being invoked.
            if (onClosed != null)
                onClosed();
        }

        public event MethodOnClosed onClosed;

      

        /// <summary>
        /// Shows a value reported for one link parameter. For example, bandwidth "20" selects "20
        /// MHz", and band "5" selects "5 GHz". Band "dual" or "dualband" both select "dualband". An
        /// unknown param changes nothing, but locked is still cleared at the end.
        /// </summary>
        public void Parse(string param, string value)
        {
            locked = true;
            try
            {
                var i = int.Parse(value);
            }
            catch { }
          
            switch (param)
            {
                case "bandwidth":
                    Common.SetComboValue(ComboChannelWidth, value + " MHz");
                    link_bandwidth = value;
                    break;
                case "band":
                    if (value == "dualband" || value=="dual")
                        Common.SetComboValue(ComboFrequency, "dualband");
                    else
                        Common.SetComboValue(ComboFrequency, value + " GHz");
                    link_band = value;
                    break;
                case "auto_channel":
                    // Only "1" and "0" change the selection. Any other value leaves the channel
                    // mode combo as it is.
                    if (value == "1")
                    {
                        ComboChannelMode.SelectedIndex = 1;
                    }
                    else if (value == "0")
                    {
                        ComboChannelMode.SelectedIndex = 2;
                    }
                    break;
                   
                
            }
            locked = false;
        }


        /// <summary>
        /// The sender's Name chooses the command, and the selected ComboBoxItem's Content becomes
        /// the value. This handler therefore assumes each item is a ComboBoxItem.
        /// </summary>
        private void ComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (locked) return;

            var control = (ComboBox)sender;
            var value = ((ComboBoxItem)control.SelectedItem).Content.ToString();
            var name = control.Name;

            switch (name)
            {
                case "ComboVideoresolution":
                    // Answering No returns before anything is sent.
                    if (MessageBox.Show("Are you sure?", "Change video resolution to " + value, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
                    NetworkHelper.SendString("!{\"cmd\":\"video_resolution\",\"param\":\"" + value + "\"}");
                    break;
                case "ComboImageTransmissionMode":
                    if (MessageBox.Show("Are you sure?", "Change image transmission mode to " + value, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
                    NetworkHelper.SendString("!{\"cmd\":\"video_transmission\",\"param\":\"" + value + "\"}");
                    break;
                case "ComboChannelMode":
                    // Maps the display labels to the lowercase words used in the command. Any
                    // other label returns without sending.
                    string val = "";
                    switch (value)
                    {
                        case "Auto":
                            val = "auto";
                            break;
                        case "Manual":
                            val = "manual";
                            break;
                        default:
                            return;
                    }
                    NetworkHelper.SendString("!{\"cmd\":\"link\",\"param\":\"channel\",\"value\":\"" + val + "\"}");
                    break;
                case "ComboChannelWidth":
                    // Strips the unit, so "40 MHz" is sent as "40".
                    value=value.Replace("MHz", "").Trim();
                    NetworkHelper.SendString("!{\"cmd\":\"link\",\"param\":\"channel-width\",\"value\":\"" + value + "\"}");
                    break;
                case "ComboFrequency":
                    // An empty label sends nothing.
                    if (value == "")break;
                    value = value.Replace("GHz", "").Trim();
                    NetworkHelper.SendString("!{\"cmd\":\"link\",\"param\":\"frequency\",\"value\":\"" + value + "\"}");
                    break;
                case "ComboDroneModelsList":
                    // The fixed value "override" goes with the selected model name, which is
                    // carried in value2.
                    NetworkHelper.SendString("!{\"cmd\":\"fc\",\"param\":\"model\",\"value\":\"override\",\"value2\":\"" + value + "\"}");
                    break;
            }
        }

        /// <summary>
        /// The button's Name chooses the command. Starting a bind asks for confirmation first;
        /// cancelling a bind is sent straight away.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var control = ((Button)sender).Name;

            switch (control)
            {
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
        /// Returns the match at the given position among the children with that name. It returns
        /// null if there are too few matches or if the lookup throws.
        /// </summary>
        private T FindControlByName<T>(ListBox listBox, int position, string name) where T : FrameworkElement
        {
            try
            {
                return listBox.FindChildrenByName<T>(name).ToList()[position];
            }
            catch { return null; }
        }

        private void SettingsOption_Click(object sender, RoutedEventArgs e)
        {
            var control = ((CheckBox)sender);

            var value = control.IsChecked.Value;
        }

        private void ActionSlider_MouseEnter(object sender, MouseEventArgs e)
        {
            Slider_locked = ((Slider)sender);
        }
        private void ActionSlider_MouseLeave(object sender, MouseEventArgs e)
        {
            Slider_locked = null;
        }
        /// <summary>
        /// Sends on mouse release, so a drag produces one command rather than one per value change.
        /// The value is truncated toward zero, so 120.7 is sent as "120" in value2.
        /// </summary>
        private void Slider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            var slider = ((Slider)sender);

            int mode = (int)slider.Value;

            switch(slider.Name)
            {
                case "max_altitude_slider":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"set-limit\",\"value\":\"max-altitude\",\"value2\":\"" + mode.ToString() + "\"}");
                    break;
                case "max_distance_slider":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"set-limit\",\"value\":\"max-distance\",\"value2\":\"" + mode.ToString() + "\"}");
                    break;
                case "rth_altitude_slider":
                    NetworkHelper.SendString("!{\"cmd\":\"drone\",\"param\":\"set-limit\",\"value\":\"rth-altitude\",\"value2\":\"" + mode.ToString() + "\"}");
                    break;
            }              
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            var ctrl = sender as CheckBox;

            // A checked box sends "1" and an unchecked box sends "0".
            var val = ctrl.IsChecked.Value ? 1 : 0;

            switch(ctrl.Name)
            {
                case "use_fcc_option":
                    NetworkHelper.SendString("!{\"cmd\":\"link\",\"param\":\"fcc\",\"value\":\"" + val.ToString() + "\"}");
                    break;                
            }
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var ctrl = sender as Slider;
        }

        /// <summary>
        /// Records the focused tab's name on the owner and in show_chaper.
        /// </summary>
        private void TabGotFocus(object sender, RoutedEventArgs e)
        {           
            var _tab = ((TabItem)sender);
            owner.settingsWindowLastTab= _tab.Name;
            show_chaper = _tab.Name;           
        }
    }
}
