/*
 * Shows and edits recording settings. ParseConfig deserializes the JSON into the config field and
 * pushes each value into its control. Save reads the controls back and sends them as one
 * updateconfig message with positional value fields. The format button asks for confirmation
 * before sending a format-storage command.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Threading = System.Threading;
using System.Net.NetworkInformation;

namespace TalroLix.BoardSettingsTabs
{
	public class ConfigRecording
	{
		public int place;
		public int free0;
		public int free1;
		public int free2;
		public int gpio;
		public int gpio2;
		public int gpio3;
		public int gpio4;
		public int split;
		public int conv;
		public string fconv;
		public int thumb;
		public int exp;
		public string icon;
    }

	/// <summary>
	/// Interaction logic for Recording.xaml
	/// </summary>
	public partial class Recording : UserControl
    {
        BoxSettings owner;
        private bool loaded = false;

		/// <summary>
		/// Replaced only on a successful parse, so a failed parse leaves the previous values in
		/// place.
		/// </summary>
		ConfigRecording config = new ConfigRecording();

		public Recording(BoxSettings owner)
        {
            this.owner = owner;
            InitializeComponent();
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.loaded)
                return;

            this.loaded = true;
        }

        /// <summary>
        /// Clears any status left over from an earlier save when the tab is opened.
        /// </summary>
        public void Init(string tab) {
			save_status.Content = "";
		}

        public void ParseConfig(string json_string)
        {
            JsonSerializerSettings jsonSerializerSettings;

            try
            {
                jsonSerializerSettings = new JsonSerializerSettings();
                jsonSerializerSettings.MissingMemberHandling = MissingMemberHandling.Ignore;
                config = JsonConvert.DeserializeObject<ConfigRecording>(json_string, jsonSerializerSettings);
            }
			catch (Exception)
            {
                return;
            }

			// The stored place number is used directly as the combo box index.
			recording_place.SelectedIndex = config.place;
			// Free space is divided by 1000 and shown with one decimal place using Status.nfi. For
			// example, 15234 becomes "15.2 GB".
			storage0_freespace.Text = ((double)config.free0 / 1000.0).ToString("F1", Status.nfi) + " GB";
			storage1_freespace.Text = ((double)config.free1 / 1000.0).ToString("F1", Status.nfi) + " GB";
			storage2_freespace.Text = ((double)config.free2 / 1000.0).ToString("F1", Status.nfi) + " GB";
			// The numeric values are matched against combo entries by their string form through
			// Common.SetComboValue.
			Common.SetComboValue(recording_gpio, config.gpio.ToString());
			Common.SetComboValue(recording_gpio2, config.gpio2.ToString());
			Common.SetComboValue(recording_gpio3, config.gpio3.ToString());
			Common.SetComboValue(recording_gpio4, config.gpio4.ToString());
			Common.SetComboValue(split_time, config.split.ToString());
			// Only a value of exactly 1 checks these boxes.
			post_convert.IsChecked = (config.conv == 1);
			make_thumbnails.IsChecked = (config.thumb == 1);
			experimental_recording.IsChecked = (config.exp == 1);
			Common.SetComboValue(convert_format, config.fconv);
			Common.SetComboValue(recording_icon, config.icon);
		}

		private void Recording_enabled_Click(object sender, RoutedEventArgs e)
        {

        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void Save()
        {
			int value_place = 0;
			try { value_place = recording_place.SelectedIndex; } catch { }
			int value_gpio = 0;
			// If the combo text is not a number or falls outside the Int16 range, Convert.ToInt16
			// throws and the value stays 0.
			try { value_gpio = Convert.ToInt16(Common.GetComboValue(recording_gpio)); } catch { }
			int value_gpio2 = 0;
			try { value_gpio2 = Convert.ToInt16(Common.GetComboValue(recording_gpio2)); } catch { }
			int value_gpio3 = 0;
			try { value_gpio3 = Convert.ToInt16(Common.GetComboValue(recording_gpio3)); } catch { }
			int value_gpio4 = 0;
			try { value_gpio4 = Convert.ToInt16(Common.GetComboValue(recording_gpio4)); } catch { }
			string value_split = Common.GetComboValue(split_time);
			string value_conv = (post_convert.IsChecked.Value ? "1" : "0");
			string value_fconv = (Common.GetComboValue(convert_format));
			string value_thumb = (make_thumbnails.IsChecked.Value ? "1" : "0");
			string value_exp = (experimental_recording.IsChecked.Value ? "1" : "0");
			string value_icon = Common.GetComboValue(recording_icon);
			// Fields are positional: value is empty, value2 is place, value3 to value5 are GPIO 1
			// to 3, value6 is split time, value7 is conversion, value8 is thumbnails, value9 is
			// the experimental flag, value10 is the format, value11 is the icon and value12 is
			// GPIO 4. The receiver depends on this order.
			NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"recording\",\"value\":\"\",\"value2\":\"" + value_place.ToString() + "\",\"value3\":\"" + value_gpio.ToString() + "\",\"value4\":\"" + value_gpio2.ToString() + "\",\"value5\":\"" + value_gpio3.ToString() + "\",\"value6\":\"" + value_split + "\",\"value7\":\"" + value_conv + "\",\"value8\":\"" + value_thumb + "\",\"value9\":\"" + value_exp + "\",\"value10\":\"" + value_fconv + "\",\"value11\":\"" + value_icon + "\",\"value12\":\"" + value_gpio4.ToString() + "\"}");

			// Reports only that the message was sent, not that it was applied.
			save_status.Content = "changes sent";
		}

		private void format_microsd_button_Click(object sender, RoutedEventArgs e)
		{
			// The format command is sent only when the user answers Yes.
			if (MessageBox.Show("Do you really wants to format media storage on MicroSD?", "Are you sure?",
							MessageBoxButton.YesNo,
							MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				NetworkHelper.SendString("{\"cmd\":\"format-storage\",\"param\":\"microsd\",\"value\":\"\",\"value2\":\"\"}");
			}
		}

	}

}
