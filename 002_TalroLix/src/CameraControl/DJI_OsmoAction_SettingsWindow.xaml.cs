/*
 * A WPF settings window that shows the camera options it is given and turns user clicks into
 * command strings. Parse takes a parameter name and value and marks the matching button yellow and
 * its siblings light grey, or sets the resolution combo. The locked flag is true only while Parse
 * runs, so a combo change made by Parse is not sent back out as a command. Button, checkbox and
 * combo handlers pick a command by the control's Name and pass a "!"-prefixed JSON-like string to
 * NetworkHelper.SendString, asking Yes/No first for some of them. Closing the window raises
 * onClosed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Interaction logic for DJI_OsmoAction_SettingsWindow.xaml
    /// </summary>
    public partial class DJI_OsmoAction_SettingsWindow : Window
    {
#pragma warning disable CA1003 // Suppress warning on event definition
        /// <summary>
        /// Raised with no arguments from Window_Closed; the null-conditional call there means
        /// having no subscribers is fine.
        /// </summary>
        public event MethodOnClosed onClosed;
#pragma warning restore CA1003

        public delegate void MethodOnClosed();

        /// <summary>
        /// Set only for the span of Parse; ComboSelectionChanged returns early while it is true.
        /// </summary>
        private bool locked;

		public DJI_OsmoAction_SettingsWindow()
        {
            InitializeComponent();
        }

		private void Window_Closed(object sender, EventArgs e)
		{
			// Invoke the handler if it is not empty
			onClosed?.Invoke();
		}
		public void Parse(string param, string value)
		{
			// Set before any control is touched, so if SetComboValue raises SelectionChanged the
			// handler ignores it instead of sending video_resolution.
			locked = true;

			// An unknown param or an unmatched value changes nothing; the other buttons keep their
			// previous colours.
			switch (param)
			{

				case "resolution":
					Common.SetComboValue(ComboVideoresolution, value);
					break;
				case "shotmode":
					// Values are matched exactly and case-sensitively, so "JPG" highlights
					// shotmode_JPG but "jpg" (the form SettingsButton_Click sends) matches no
					// case.
					switch (value)
					{
						case "JPG":
							shotmode_JPG.Background = Brushes.Yellow;
							shotmode_RAW.Background = shotmode_JPGRAW.Background = Brushes.LightGray;
							break;
						case "RAW":
							shotmode_RAW.Background = Brushes.Yellow;
							shotmode_JPG.Background = shotmode_JPGRAW.Background = Brushes.LightGray;
							break;
						case "JPG+RAW":
							shotmode_JPGRAW.Background = Brushes.Yellow;
							shotmode_JPG.Background = shotmode_RAW.Background = Brushes.LightGray;
							break;
					}
					break;
				case "antiflicker":
					switch (value)
					{
						case "auto":
							antiflicker_auto.Background = Brushes.Yellow;
							antiflicker_50.Background = antiflicker_60.Background = Brushes.LightGray;
							break;
						// The antiflicker frequencies are expected here with a " Hz" suffix, while
						// the outgoing commands use the bare numbers "50" and "60".
						case "50 Hz":
							antiflicker_50.Background = Brushes.Yellow;
							antiflicker_auto.Background = antiflicker_60.Background = Brushes.LightGray;
							break;
						case "60 Hz":
							antiflicker_60.Background = Brushes.Yellow;
							antiflicker_50.Background = antiflicker_auto.Background = Brushes.LightGray;
							break;
					}
					break;
				case "video_std":
					switch (value)
					{
						case "PAL":
							video_std_pal.Background = Brushes.Yellow;
							video_std_ntsc.Background = Brushes.LightGray;
							break;
						case "NTSC":
							video_std_ntsc.Background = Brushes.Yellow;
							video_std_pal.Background = Brushes.LightGray;
							break;
					}
					break;
				case "aspect":
					switch (value)
					{
						case "4:3":
							aspect_4_3.Background = Brushes.Yellow;
							aspect_16_9.Background = Brushes.LightGray;
							break;
						case "16:9":
							aspect_16_9.Background = Brushes.Yellow;
							aspect_4_3.Background = Brushes.LightGray;
							break;
					}
					break;
			}
			locked = false;
		}

		private void ComboSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (locked)
				return;

			ComboBox combo = (ComboBox)sender;
			// Assumes every combo item is a ComboBoxItem; its Content text goes into the command
			// unescaped, e.g. "4K" gives !{"cmd":"video_resolution","param":"4K"}.
			string value = ((ComboBoxItem)combo.SelectedItem).Content.ToString();
			// Only ComboVideoresolution sends anything; any other combo using this handler is
			// ignored.
			switch(combo.Name)
			{
				case "ComboVideoresolution":
					// Answering No skips sending, but the combo keeps showing the newly chosen
					// item.
					if (System.Windows.MessageBox.Show("Are you sure?", "Change video resolution to " + value, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.No)
						return;
					NetworkHelper.SendString("!{\"cmd\":\"video_resolution\",\"param\":\"" + value + "\"}");
					break;
			}
		}
		private void SettingsButton_Click(object sender, RoutedEventArgs e)
		{
			Button button = (Button)sender;
			// Dispatch is by the button's x:Name, so renaming a button in the XAML silently stops
			// it from sending.
			switch (button.Name)
			{

				case "aspect_4_3":
					if (System.Windows.MessageBox.Show("Are you sure?", "Change video aspect ratio", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.No)
						return;
					NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"4:3\"}");
					break;
				case "aspect_16_9":
					if (System.Windows.MessageBox.Show("Are you sure?", "Change video aspect ratio", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.No)
						return;
					NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"16:9\"}");
					break;
				case "video_std_pal":
					if (System.Windows.MessageBox.Show("Are you sure?", "Change video standard", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.No)
						return;
					NetworkHelper.SendString("!{\"cmd\":\"video_std\",\"param\":\"PAL\"}");
					break;
				case "video_std_ntsc":
					if (System.Windows.MessageBox.Show("Are you sure?", "Change video standard", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.No)
						return;
					NetworkHelper.SendString("!{\"cmd\":\"video_std\",\"param\":\"NTSC\"}");
					break;
				// Antiflicker, shot mode and histogram changes are sent at once, without a
				// confirmation dialog.
				case "antiflicker_auto":
					NetworkHelper.SendString("!{\"cmd\":\"antiflicker\",\"param\":\"auto\"}");
					break;
				case "antiflicker_50":
					NetworkHelper.SendString("!{\"cmd\":\"antiflicker\",\"param\":\"50\"}");
					break;
				case "antiflicker_60":
					NetworkHelper.SendString("!{\"cmd\":\"antiflicker\",\"param\":\"60\"}");
					break;
				case "shotmode_RAW":
					NetworkHelper.SendString("!{\"cmd\":\"shotmode\",\"param\":\"raw\"}");
					break;
				case "shotmode_JPG":
					NetworkHelper.SendString("!{\"cmd\":\"shotmode\",\"param\":\"jpg\"}");
					break;
				case "shotmode_JPGRAW":
					NetworkHelper.SendString("!{\"cmd\":\"shotmode\",\"param\":\"jpg+raw\"}");
					break;
				case "histogram_enable":
					NetworkHelper.SendString("!{\"cmd\":\"histogram\",\"param\":\"1\"}");
					break;
				case "histogram_disable":
					NetworkHelper.SendString("!{\"cmd\":\"histogram\",\"param\":\"0\"}");
					break;
				// Formatting and reset are confirmed first; here the warning is the message text
				// and "Are you sure?" is the caption.
				case "microsd_format":
					if (System.Windows.MessageBox.Show("Camera SD card will be formatted, all data will be erased", "Are you sure?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.No)
						return;
					NetworkHelper.SendString("!{\"cmd\":\"format\",\"param\":\"sd\"}");
					break;
				case "camera_reset":
					if (System.Windows.MessageBox.Show("Reset camera?", "Are you sure?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.No)
						return;
					// This command has no param field.
					NetworkHelper.SendString("!{\"cmd\":\"resetcamera\"}");
					break;

			}
		}
		private void SettingsOption_Click(object sender, RoutedEventArgs e)
        {
			CheckBox cb = (CheckBox)sender;
			// Nullable.Value throws if IsChecked is null, so these checkboxes must stay two-state.
			int value = cb.IsChecked.Value ? 1 : 0;

			switch (cb.Name)
			{
				case "auto_focus_assistant":
					// E.g. ticking auto_focus_assistant sends
					// !{"cmd":"focus","param":"afa","value":"1"}.
					NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"afa\",\"value\":\"" + value.ToString() + "\"}");
					break;
				case "manual_focus_assistant":
					NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"mfa\",\"value\":\"" + value.ToString() + "\"}");
					break;
				case "realtime_af":
					NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"realtime\",\"value\":\"" + value.ToString() + "\"}");
					break;
				case "zoom_adjusted_smothtrack":
					// Unlike the focus options, this command sends an empty param and carries the
					// state only in value.
					NetworkHelper.SendString("!{\"cmd\":\"zoomadjustedsmoothtrack\",\"param\":\"\",\"value\":\"" + value.ToString() + "\"}");
					break;
			}
		}
    }
}
