/*
 * Settings tab for the custom joystick, which picks a serial port and an enabled flag. The port
 * list is rebuilt from SerialPort.GetPortNames on load and on Init, then reselects the stored
 * port. Save writes both values into TalroLix.JoystickCustom, persists them through
 * Status.SaveConfig, and then calls Restart.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using Newtonsoft.Json;
using System.Net.Http;
using System.Windows.Media.Animation;
using System.Net.NetworkInformation;

namespace TalroLix.SettingsTabs
{
	/// <summary>
	/// Логика взаимодействия для JoystickCustom.xaml
	/// </summary>
	public partial class JoystickCustom : UserControl
	{
		AppSettings owner;
		bool loaded = false;

		public JoystickCustom(AppSettings owner)
		{
			this.owner = owner;
			InitializeComponent();
		}

		private void Grid_Loaded(object sender, RoutedEventArgs e)
		{
			this.loaded = true;
			UpdatePortList();
			ports_list.SelectedValue = TalroLix.JoystickCustom.ComPort;
			field_enabled.IsChecked = TalroLix.JoystickCustom.Enabled;
		}
		public void Init(string tab)
		{
			UpdatePortList();
		}
		private void Save()
		{
			try
			{
				// If nothing is selected, the exception is swallowed and the stored port stays
				// unchanged.
				TalroLix.JoystickCustom.ComPort = ports_list.SelectedValue.ToString();
			}
			catch
			{
			}
			TalroLix.JoystickCustom.Enabled = field_enabled.IsChecked.Value;
			
			
			if(TalroLix.Status.SaveConfig())
			{
				this.save_status.Content = "success";
			}
			else
			{
				this.save_status.Content = "failed";
			}
			
			// Restart is called whether or not SaveConfig succeeded.
			TalroLix.JoystickCustom.Restart();
		}

		private void Checkbox_Click(object sender, RoutedEventArgs e)
		{
			CheckBox ch = (CheckBox)sender;
		}
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Save();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString());
			}
		}

		private void UpdatePortList()
		{
			try
			{
				ports_list.Items.Clear();
			}
			catch
			{
			}
			this.save_status.Content = "";
			try
			{
				var ports = GetAvailableComPorts();
				// The blank first entry lets the user choose no port.
				this.ports_list.Items.Add("");
				foreach (var port in ports)
				{
					this.ports_list.Items.Add(port);
				}

				
			}
			catch
			{
			}
			// If the stored port is no longer present, nothing ends up selected.
			ports_list.SelectedValue = TalroLix.JoystickCustom.ComPort;
		}

		private static string[] GetAvailableComPorts()
		{
			var ports = SerialPort.GetPortNames();
			// Sorted as plain strings, so "COM10" comes before "COM2".
			Array.Sort(ports);
			return ports;
		}


        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
			// Passes the link's absolute URI to Process.Start and marks the event handled.
			Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
			e.Handled = true;
        }
    }
}
