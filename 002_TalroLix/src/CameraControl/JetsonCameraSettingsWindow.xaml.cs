/*
 * Camera settings dialog. On its first grid load it asks for the camera configuration, and Parse
 * fills the combos from the key=value pairs that the owning camera control forwards. User changes
 * then send "updatecameraconfig" commands, while the locked flag keeps Parse's own writes from
 * being sent back. Closing raises onClosed so the owner can drop its reference.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.CameraControl
{
	public partial class JetsonCameraSettingsWindow : Window
	{
		/// <summary>
		/// Keeps Grid_Loaded from sending the configuration request more than once.
		/// </summary>
		bool loaded = false;
		/// <summary>
		/// True until the grid loads and during Parse, so change handlers send nothing then.
		/// </summary>
		bool locked = true;

		public delegate void MethodOnClosed();
		/// <summary>
		/// Raised from Window_Closed when a handler is attached.
		/// </summary>
		public event MethodOnClosed onClosed;

		public JetsonCameraSettingsWindow()
		{
			locked = true;

			InitializeComponent();
		}

		private void Grid_Loaded(object sender, RoutedEventArgs e)
		{
			if (loaded) return;

			loaded = true;
			locked = false;

			var msg = "!{\"cmd\":\"getcameraconfig\"}";
			NetworkHelper.SendString(msg);
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			if (onClosed != null) onClosed();
		}

		/// <summary>
		/// Called from the camera control inside its Dispatcher call, so it runs on the UI thread.
		/// </summary>
		public void Parse(string[] _params)
		{
			locked = true;

			foreach (var param in _params)
			{
				var pair = param?.Split('=');
				if (pair.Length >= 2)
				{
					var key = pair[0];
					var value = pair[1];

					switch (key)
					{
						case "camera_number":
							Common.SetComboValue(ComboCameraNum, value);
							break;

						case "resolution":
							Common.SetComboValue(ComboVideoresolution, value);
							break;

						case "flicker":
							Common.SetComboValue(ComboFlicker, value);
							break;

						case "fps":
							// Maps 0 to "auto" so it matches the combo item, as the camera label
							// does.
							if (value == "0") value = "auto";
							Common.SetComboValue(ComboFramerate, value);
							break;

						case "wb":
							Common.SetComboValue(ComboWB, value);
							break;

						case "bitrate":
							Common.SetComboValue(ComboBitrate, value);
							break;

						case "codec":
							Common.SetComboValue(ComboCodec, value);
							break;

						case "dgrmin":
							Common.SetComboValue(ComboDGRmin, value);
							break;

						case "dgrmax":
							Common.SetComboValue(ComboDGRmax, value);
							break;

						case "gainmin":
							Common.SetComboValue(ComboGainMin, value);
							break;

						case "gainmax":
							Common.SetComboValue(ComboGainMax, value);
							break;

						case "expotimemin":
							// Exposure times are written to Text and not matched against items,
							// and SettingsButton_Click sends that Text.
							ComboExpoTimeMin.Text = value;
							break;

						case "expotimemax":
							ComboExpoTimeMax.Text = value;
							break;

						case "ev":
							Common.SetComboValue(ComboEV, value);
							break;


					}
				}
			}

			locked = false;
		}

		/// <summary>
		/// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
		/// are not doubled again: a"b becomes a\"b; null gives "".
		/// </summary>
		private static string EscapeJson(string s)
		{
			if (s == null) return "";
			return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
		}

		/// <summary>
		/// Only the ExpoTimeRangeSet button builds a message, sending the min and max times as
		/// value and value2.
		/// </summary>
		private void SettingsButton_Click(object sender, RoutedEventArgs e)
		{
			var name = ((Button)sender).Name;

			string msg = "";
			switch (name)
			{
				case "ExpoTimeRangeSet":
					msg = "!{\"cmd\":\"updatecameraconfig\",\"param\":\"expotimerange\",\"value\":\"" + EscapeJson(this.ComboExpoTimeMin.Text) + "\",\"value2\":\"" + EscapeJson(this.ComboExpoTimeMax.Text) + "\"}";
					break;
			}

			if (!String.IsNullOrEmpty(msg))
			{
				NetworkHelper.SendString(msg);
			}
		}

		private void ComboSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (locked) return;

			ComboBox c = (ComboBox)sender;

			// The selected item's content is sent as the value text.
			string value = ((ComboBoxItem)c.SelectedItem).Content.ToString();

			string msg = null;
			string name = c.Name;
			switch (name)
			{
				case "ComboVideoresolution":
					try
					{
						// "1920x1080" is sent as value 1920 and value2 1080; text without 'x'
						// throws on val[1], which is caught, so msg stays null and nothing is
						// sent.
						var val = value.Split('x');
						msg = "!{\"cmd\":\"updatecameraconfig\",\"param\":\"resolution\",\"value\":\"" + val[0] + "\",\"value2\":\"" + val[1] + "\"}";
					} catch { }
					break;

				case "ComboFramerate":
					msg = "!{\"cmd\":\"updatecameraconfig\",\"param\":\"fps\",\"value\":\"" + value + "\"}";
					break;

				case "ComboBitrate":
					msg = "!{\"cmd\":\"updatecameraconfig\",\"param\":\"bitrate\",\"value\":\"" + value + "\"}";
					break;

				case "ComboFlicker":
					msg = "!{\"cmd\":\"updatecameraconfig\",\"param\":\"flicker\",\"value\":\"" + value + "\"}";
					break;

				case "ComboWB":
					msg = "!{\"cmd\":\"updatecameraconfig\",\"param\":\"wb\",\"value\":\"" + value + "\"}";
					break;

				case "ComboCameraNum":
					msg = "!{\"cmd\":\"updatecameraconfig\",\"param\":\"camera_number\",\"value\":\"" + value + "\"}";
					break;

				case "ComboCodec":
					msg = "!{\"cmd\":\"updatecameraconfig\",\"param\":\"codec\",\"value\":\"" + value + "\"}";
					break;

				case "ComboDGRmin":
					msg = "!{\"cmd\":\"updatecameraconfig\",\"param\":\"dgrmin\",\"value\":\"" + value + "\"}";
					break;

				case "ComboDGRmax":
					msg = "!{\"cmd\":\"updatecameraconfig\",\"param\":\"dgrmax\",\"value\":\"" + value + "\"}";
					break;

				case "ComboGainMin":
					msg = "!{\"cmd\":\"updatecameraconfig\",\"param\":\"gainmin\",\"value\":\"" + value + "\"}";
					break;

				case "ComboGainMax":
					msg = "!{\"cmd\":\"updatecameraconfig\",\"param\":\"gainmax\",\"value\":\"" + value + "\"}";
					break;

				case "ComboEV":
					msg = "!{\"cmd\":\"updatecameraconfig\",\"param\":\"ev\",\"value\":\"" + value + "\"}";
					break;


			}

			// Combos not listed above leave msg null, so nothing is sent.
			if (!String.IsNullOrEmpty(msg))
			{
				NetworkHelper.SendString(msg);
			}

		}

		private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (locked) return;

			var name = ((Slider)sender).Name;
		}

		private void Checkbox_Click(object sender, RoutedEventArgs e)
		{
			if (locked) return;

			CheckBox c = (CheckBox)sender;

			string msg = null;
			bool value = c.IsChecked.Value;

			string name = c.Name;

			if (!String.IsNullOrEmpty(msg))
			{
				NetworkHelper.SendString(msg);
			}
		}

	}
}
