/*
 * Plain data holders for RC input settings, live channel readings and USB button bindings.
 * ConfigRC carries a list of UsbButtonsConfigItem entries, and RCState carries an RCChannel array
 * alongside a command string and a state word. UsbButtonsListItem keeps its enabled flag as an int
 * and also exposes it as a bool for two-state controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace TalroLix.BoardSettingsTabs
{
	public class ConfigRC
	{
		public byte enabled;
		public string rc1_mode;
		public string rc2_mode;
		public List<UsbButtonsConfigItem> arr;
		public string rc1_sbus_dev;
		public string rc2_sbus_dev;
		public string rc1_crsf_dev;
		public string rc2_crsf_dev;
		public string uarts;
		public string uarts_conf;
		public string fns;
		public string usb_list;
		public string rc1_device;
		public string rc2_device;
	}

	public class RCChannel
	{
		public int raw;
		public int min;
		public int max;
		public int c;
		public int i;
		public double val;
		public int d;
		public int e;
		public double ev;
		public int f;
		public int l;
	}

	public class RCState
	{
		public string cmd;
		public UInt32 state;
		public RCChannel[] ch;
	}

	public class UsbButtonsListItem : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler? PropertyChanged;

		public int Number { get; set; }
		public string? OnPressed { get; set; }
		public string? OnReleased { get; set; }
		public string? OnTriggered { get; set; }
		public string? OnUntriggered { get; set; }
		public int Enabled { get; set; }
		public bool EnabledBool
		{
			get
			{
				// Only exactly 1 reads as enabled, so 0, 2 or -1 all give false. Setting true
				// writes 1 back, and setting false writes 0.
				if (Enabled != 1) return false;
				return true;
			}
			set { Enabled = (value ? 1 : 0);}
		}

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

	}

	public class UsbButtonsConfigItem
	{
		public string? en;
		public string? s1;
		public string? s2;
		public string? s3;
		public string? s4;
	}
}
