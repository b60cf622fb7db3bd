/*
 * Settings tab that maps joystick axes to actions and buttons to triggers, and edits per-channel
 * limits, inversion, axis centers and deadzones. Loading the tab starts two System.Timers timers:
 * a 3-second one that refreshes the device list, and a 100 ms one that either runs axis or button
 * detection or shows live values for the selected action. Both timers touch controls only through
 * Dispatcher.BeginInvoke. Edits are written straight into the static TalroLix.Joystick state. Save
 * then flattens that state into comma-separated strings and persists it through Status.SaveConfig.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Timers;
using System.Threading;


namespace TalroLix.SettingsTabs
{
	/// <summary>
	/// Логика взаимодействия для Joystick.xaml
	/// </summary>
	public partial class Joystick : UserControl
	{
		AppSettings owner;
		/// <summary>
		/// Guards Grid_Loaded so a repeated Loaded event does not start a second pair of timers;
		/// Grid_Unloaded clears it again.
		/// </summary>
		bool loaded = false;

		private System.Timers.Timer timer,slowTimer;


		public Joystick(AppSettings owner)
		{
			this.owner = owner;
			InitializeComponent();
		}

		private void Grid_Loaded(object sender, RoutedEventArgs e)
		{
			if (loaded) return;
			loaded = true;

			// Busy stays true only while the tab is loaded; Grid_Unloaded resets it.
			TalroLix.Joystick.Busy = true;

			slowTimer = new System.Timers.Timer();
			slowTimer.Elapsed += new System.Timers.ElapsedEventHandler(SlowTimer_Elapsed);
			slowTimer.Interval = 3000;
			slowTimer.Start();
			// Called once directly so the device list fills at once instead of after the first
			// 3-second interval.
			this.SlowTimer_Elapsed(null, null);

			timer = new System.Timers.Timer();
			timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Tick);
			timer.Interval = 100;
			timer.Start();
		}

		private void Grid_Unloaded(object sender, RoutedEventArgs e)

		{
			// Unhooks and stops both timers so their handlers no longer post UI updates to a
			// control that is gone.
			if (timer != null)
			{
				timer.Elapsed -= new System.Timers.ElapsedEventHandler(timer_Tick);
				timer?.Stop();
				timer = null;
			}

			if (slowTimer != null)
			{
				slowTimer.Elapsed -= new System.Timers.ElapsedEventHandler(SlowTimer_Elapsed);
				slowTimer?.Stop();
				slowTimer = null;
			}
			TalroLix.Joystick.Busy = false;
			loaded = false;
		}

		public void Init(string tab)
		{
			field_enabled.IsChecked = TalroLix.Joystick.Enabled;
			field_dont_send_direct.IsChecked = TalroLix.Joystick.donSendDirect;
			actions_listbox.Items.Clear();
			// Starts at 1 and stops before the last entry, so list position k corresponds to
			// action id k+1; Actions_listbox_SelectionChanged relies on this offset.
			for (int i = 1; i < TalroLix.Joystick.ActionNames.Length - 1; ++i)
			{
				actions_listbox.Items.Add(TalroLix.Joystick.ActionNames[i]);
			}
			combobox_axis_list.Items.Clear();
			// Blank entry at index 0 makes combobox index equal to the AxisNames index, so the
			// selected index can be stored directly as the axis id.
			combobox_axis_list.Items.Add("");
			for (int i = 1; i < TalroLix.Joystick.AxisNames.Length - 1; ++i)
			{
				combobox_axis_list.Items.Add(TalroLix.Joystick.AxisNames[i]);
			}
			actions_listbox.SelectedIndex = 0;
			triggers_listbox.Items.Clear();
			for (int i = 1; i < TalroLix.Joystick.TrigersNames.Length - 1; ++i)
			{
				triggers_listbox.Items.Add(TalroLix.Joystick.TrigersNames[i]);
			}
			triggers_buttons_list.Items.Clear();
			// Index 0 is blank and index k is "BUTTON_k", so the stored trigger value is the
			// button number and 0 means none.
			triggers_buttons_list.Items.Add("");
			for (int i = 0; i < 16; ++i)
			{
				triggers_buttons_list.Items.Add("BUTTON_" + (i + 1).ToString());
			}
			triggers_listbox.SelectedIndex = 0;
			save_status.Content = "";
		}
		private void ShowDeviceList()
		{
			// Runs on the slow timer's thread; only the control updates are marshalled to the UI
			// thread below.
			JoystickHelper.SearchDevices();
			// Suppresses the SelectionChanged handler while the combobox is cleared and refilled,
			// so the rebuild does not overwrite SelectedGuid.
			joystick_device_list_combobox_locked = true;
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				try
				{
					joystick_device_list_combobox.Items.Clear();

					int sel = -1;
					for (int i = 0; i < JoystickHelper.devices.Count; ++i)
					{
						JoystickDevice dev = JoystickHelper.devices[i];
						joystick_device_list_combobox.Items.Add(dev.Name);
						if (dev.Id == TalroLix.Joystick.SelectedGuid)
						{
							sel = i;
						}
					}
					// If the saved device is not among those found, nothing is selected.
					if (sel != -1) joystick_device_list_combobox.SelectedIndex = sel;
				}
				catch
				{
				}
				joystick_device_list_combobox_locked = false;
			}));
		}
		private void SlowTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// No device scanning while the joystick is disabled.
			if (!TalroLix.Joystick.Enabled) return;
			this.ShowDeviceList();
		}

		private bool detection_axis_active = false;
		private bool detection_button_active = false;




		/// <summary>
		/// Runs every 100 ms with three exclusive modes checked in order: axis detection, then
		/// button detection, otherwise the live readout for the current action.
		/// </summary>
		private void timer_Tick(object sender, EventArgs e)
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				if (detection_axis_active)
				{
					for (int i = 1; i < TalroLix.Joystick.joystickValues.axis.Length; ++i)
					{
						// An axis counts as moved when it drifts more than 10000 raw units from
						// the snapshot taken by Detect_axis_button_Click. The loop does not break,
						// so if several axes move in one tick the highest index wins.
						if (Math.Abs(TalroLix.Joystick.joystickValues.axis[i].save_value - TalroLix.Joystick.joystickValues.axis[i].value) > 10000)
						{
							this.detection_axis_active = false;
							detect_axis_message.Text = "";
							detect_axis_message.Visibility = Visibility.Collapsed;
							// Axis index i equals combobox index i because of the blank entry
							// added in Init, and selecting it goes through the normal confirmation
							// handler.
							this.combobox_axis_list.SelectedIndex = i;
						}
					}
				}
				else
				if (detection_button_active)
				{
					// XOR against the snapshot from Detect_trigger_button_Click leaves only the
					// bits whose state changed.
					uint val = (TalroLix.Joystick.joystickValues.buttons ^ TalroLix.Joystick.joystickValues.buttons_save);
					if (val != 0)
					{
						int button = -1;
						for (button = 0; button < 16; ++button)
						{
							// A shift that leaves exactly 1 means this is the highest changed bit.
							// For example, val = 0b0100 stops at button 2, which selects index 3,
							// "BUTTON_3".
							if ((val >> button) == 1)
							{
								break;
							}
						}
						this.detection_button_active = false;
						// Refreshes the snapshot so the same change is not detected again.
						TalroLix.Joystick.joystickValues.buttons_save = TalroLix.Joystick.joystickValues.buttons;
						detect_axis_message.Text = "";
						detect_axis_message.Visibility = Visibility.Collapsed;
						if (button != -1) this.triggers_buttons_list.SelectedIndex = button + 1;
					}
				}
				else
				{
					this.main_block.Visibility = TalroLix.Joystick.Found ? Visibility.Visible : Visibility.Collapsed;

					if (this.current_action_id > 0)
					{
						double val = 0.0;
						// Each lookup is guarded separately, so a missing channel, mapping or axis
						// only leaves its own value at the default of 0 or "".
						try
						{
							val = TalroLix.Joystick.Channels[this.current_action_id].value;
						}
						catch
						{
						}

						double limit = 0.0;
						try
						{
							limit = TalroLix.Joystick.Channels[this.current_action_id].limit_value;
						}
						catch
						{
						}

						int axis = 0;
						try
						{
							axis = TalroLix.Joystick.ActionMatrix[this.current_action_id];
						}
						catch
						{
						}

						string trigger = "";
						try
						{
							trigger = TalroLix.Joystick.ActionNames[this.current_action_id];
						}
						catch
						{
						}
						string sAxis = "";
						try
						{
							sAxis = TalroLix.Joystick.AxisNames[axis];
						}
						catch
						{
						}
						int val2 = 0;
						try
						{
							val2 = TalroLix.Joystick.joystickValues.axis[axis].value;
						}
						catch
						{
						}

						int center = 0;
						try
						{
							center = TalroLix.Joystick.joystickValues.axis[axis].center;
						}
						catch
						{
						}
						int deadzone = 0;
						try
						{
							deadzone = TalroLix.Joystick.joystickValues.axis[axis].deadzone;
						}
						catch
						{
						}

						this.field_action_name.Text = trigger;
						this.field_action_value.Text = val.ToString("F3", nfi);
						this.field_action_axis_value.Text = val2.ToString();

						this.slider_value_channel.Value = val;
						this.slider_value_axis.Value = val2;
						this.field_center_value.Text = center.ToString();

						// Focused boxes are not overwritten, so the 100 ms refresh does not
						// replace text the user is typing.
						if (!this.field_limit_value.IsFocused) this.field_limit_value.Text = limit.ToString("F3", nfi);

						// Shades the band from -limit to +limit on the channel slider to show the
						// allowed output range.
						this.slider_value_channel.SelectionStart = -limit;
						this.slider_value_channel.SelectionEnd = +limit;
						if (!this.field_deadzone_value.IsFocused) this.field_deadzone_value.Text = deadzone.ToString();
					}
				}
			}));
		}

		private void Save()
		{
			// Each matrix is flattened from index 1 into a string with a trailing comma. For
			// example, ActionMatrix {x, 2, 0, 5} becomes "2,0,5,".
			TalroLix.Joystick.joystick_triggers = "";
			for (int i = 1; i < TalroLix.Joystick.TriggerMatrix.Length; ++i)
			{
				TalroLix.Joystick.joystick_triggers =
					TalroLix.Joystick.joystick_triggers
					+ TalroLix.Joystick.TriggerMatrix[i].ToString()
					+ ",";
			}
			TalroLix.Joystick.joystick_actions = "";
			for (int i = 1; i < TalroLix.Joystick.ActionMatrix.Length; ++i)
			{
				TalroLix.Joystick.joystick_actions =
					TalroLix.Joystick.joystick_actions
					+ TalroLix.Joystick.ActionMatrix[i].ToString()
					+ ",";
			}
			TalroLix.Joystick.joystick_limits = "";
			for (int i = 1; i < TalroLix.Joystick.Channels.Length; ++i)
			{
				TalroLix.Joystick.joystick_limits =
					TalroLix.Joystick.joystick_limits
					+ TalroLix.Joystick.Channels[i].limit_value.ToString("F3", nfi)
					+ ",";
			}
			TalroLix.Joystick.joystick_inverses = "";
			for (int i = 1; i < TalroLix.Joystick.Channels.Length; ++i)
			{
				TalroLix.Joystick.joystick_inverses =
					TalroLix.Joystick.joystick_inverses
					+ TalroLix.Joystick.Channels[i].inverse.ToString()
					+ ",";
			}
			TalroLix.Joystick.joystick_deadzones = "";
			for (int i = 1; i < TalroLix.Joystick.joystickValues.axis.Length; ++i)
			{
				TalroLix.Joystick.joystick_deadzones =
					TalroLix.Joystick.joystick_deadzones
					+ TalroLix.Joystick.joystickValues.axis[i].deadzone.ToString()
					+ ",";
			}
			TalroLix.Joystick.joystick_centers = "";
			for (int i = 1; i < TalroLix.Joystick.joystickValues.axis.Length; ++i)
			{
				TalroLix.Joystick.joystick_centers =
					TalroLix.Joystick.joystick_centers
					+ TalroLix.Joystick.joystickValues.axis[i].center.ToString()
					+ ",";
			}

			// Applies the checkbox state before SaveConfig so the persisted config reflects it.
			if (this.field_enabled.IsChecked.Value)
			{
				TalroLix.Joystick.Enable();
			}
			else
			{
				TalroLix.Joystick.Disable();
			}

			if (this.field_dont_send_direct.IsChecked.Value)
			{
				TalroLix.Joystick.donSendDirect = true;
			}
			else
			{
				TalroLix.Joystick.donSendDirect = false;
			}
			
			if(TalroLix.Status.SaveConfig())
			{
				this.save_status.Content = "success";
			}
			else
			{
				this.save_status.Content = "failed";
			}
		}

		/// <summary>
		/// Any exception from Save is shown in a message box instead of propagating out of the
		/// click handler.
		/// </summary>
		private void SaveButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				this.Save();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString());
			}

		}
		private bool joystick_device_list_combobox_locked = false;
		private void joystick_device_list_combobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (joystick_device_list_combobox_locked) return;
			ComboBox comboBox = (ComboBox)sender;
			int selIndex = -1;
			try
			{
				// Index -1 (no selection) clears SelectedGuid. Otherwise the index maps to
				// JoystickHelper.devices because ShowDeviceList added the names in that order.
				selIndex = comboBox.SelectedIndex;
			}
			catch { }

			if (selIndex != -1)
			{
				TalroLix.Joystick.SelectedGuid = JoystickHelper.devices[selIndex].Id;
			}
			else
			{
				TalroLix.Joystick.SelectedGuid = "";
			}
		}
		/// <summary>
		/// Action id currently being edited; starts at 1, matching list position 0.
		/// </summary>
		private int current_action_id = 1;
		private void Field_enabled_Click(object sender, RoutedEventArgs e)
		{
			CheckBox ch = (CheckBox)sender;
			try
			{
				if (ch.IsChecked.Value)
				{
					TalroLix.Joystick.Enable();
				}
				else
				{
					TalroLix.Joystick.Disable();
				}
			}
			catch
			{
			}
		}
		private void Actions_listbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try
			{
				ComboBox comboBox = (ComboBox)sender;
				// Adds 1 to undo the index-0 skip applied in Init.
				int cmd = comboBox.SelectedIndex + 1;
				this.current_action_id = cmd;

				int axis = TalroLix.Joystick.ActionMatrix[this.current_action_id];
				string sAxis = TalroLix.Joystick.AxisNames[axis];

				field_inverse.IsChecked = TalroLix.Joystick.Channels[this.current_action_id].inverse;
				// Clearing handleSelection makes the resulting axis-list SelectionChanged skip the
				// confirmation dialog and the ActionMatrix write.
				this.handleSelection = false;
				combobox_axis_list.SelectedValue = sAxis;
				this.handleSelection = true;
			}
			catch
			{
			}
		}

		/// <summary>
		/// When false, the next axis-list SelectionChanged only resets it to true. This covers
		/// programmatic selections and the revert after a declined dialog.
		/// </summary>
		private bool handleSelection = true;
		private void Combobox_axis_list_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (this.handleSelection)
			{
				ComboBox comboBox = (ComboBox)sender;
				string sname;
				int id;
				string action_name;
				try
				{
					sname = comboBox.SelectedValue.ToString();
				}
				catch
				{
					return;
				}
				try
				{
					id = comboBox.SelectedIndex;
				}
				catch
				{
					return;
				}
				try
				{
					action_name = TalroLix.Joystick.ActionNames[this.current_action_id];
				}
				catch
				{
					return;
				}
				string mess = "";
				
				if(String.IsNullOrEmpty(sname))
				{
					mess = "Clear axis for action \"" + action_name + "\" ? ";
				}
				else
				{
					mess = "Set axis \"" + sname + "\" for trigger \"" + action_name + "\" ? ";
				}
				// Declining restores the previous item with handling off, so the revert neither
				// prompts again nor writes to ActionMatrix.
				if (MessageBox.Show(mess, "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
				{
					this.handleSelection = false;
					comboBox.SelectedItem = e.RemovedItems[0];
					return;
				}
				else
				{
					
					// Stores the combobox index, which equals the AxisNames index; choosing the
					// blank entry stores 0.
					TalroLix.Joystick.ActionMatrix[this.current_action_id] = id;
				}

			}
			handleSelection = true;
		}

		private void Detect_axis_button_Click(object sender, RoutedEventArgs e)
		{
			// Snapshots every axis so timer_Tick can measure how far each one moves from here.
			for (int i = 0; i < TalroLix.Joystick.joystickValues.axis.Length; ++i)
			{
				TalroLix.Joystick.joystickValues.axis[i].save_value = TalroLix.Joystick.joystickValues.axis[i].value;
			}
			detect_axis_message.Text = "Move Joystick Axis";
			detect_axis_message.Visibility = Visibility.Visible;
			this.detection_axis_active = true;
		}

		/// <summary>
		/// Takes the current raw value of the axis mapped to the selected action as that axis's
		/// center.
		/// </summary>
		private void SetCenter_button_Click(object sender, RoutedEventArgs e)
		{
			try
			{


				int axis = 0;

				axis = TalroLix.Joystick.ActionMatrix[this.current_action_id];

				Int16 val = 0;
				val = TalroLix.Joystick.joystickValues.axis[axis].value;
				TalroLix.Joystick.joystickValues.axis[axis].center = val;


			}
			catch
			{
			}
		}

		private void Field_limit_value_TextChanged(object sender, TextChangedEventArgs e)
		{
			TextBox tb = (TextBox)sender;
			// Only typing by the user counts; text set programmatically while the box is unfocused
			// is ignored.
			if (!tb.IsFocused) return;
			double val = 0;
			// Text that cannot be parsed becomes 0. The result is clamped to 0..1, so "1.5" is
			// stored as 1.0.
			try { val = Convert.ToDouble(tb.Text, nfi); } catch { }

			if (val > 1.0) val = 1.0;
			if (val < 0) val = 0.0;

			try
			{
				TalroLix.Joystick.Channels[this.current_action_id].limit_value = val;
			}
			catch
			{
			}
		}

		private void Field_deadzone_value_TextChanged(object sender, TextChangedEventArgs e)
		{
			TextBox tb = (TextBox)sender;
			if (!tb.IsFocused) return;
			Int16 val = 0;
			// Parsed as a 16-bit integer; text that fails to parse or exceeds the Int16 range
			// gives a deadzone of 0.
			try { val = Convert.ToInt16(tb.Text); } catch { }
			try
			{
				int axis = 0;

				axis = TalroLix.Joystick.ActionMatrix[this.current_action_id];

				TalroLix.Joystick.joystickValues.axis[axis].deadzone = val;


			}
			catch
			{
			}
		}

		/// <summary>
		/// Sets the limit from the magnitude of the channel's current value. For example, a value
		/// of -0.42 stores 0.420.
		/// </summary>
		private void Set_limit_button_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				double val = Math.Abs(TalroLix.Joystick.Channels[this.current_action_id].value);

				TalroLix.Joystick.Channels[this.current_action_id].limit_value = val;

				field_limit_value.Text = val.ToString("F3", nfi);
			}
			catch
			{
			}
		}

		/// <summary>
		/// A limit of 1.0 is the same upper bound that Field_limit_value_TextChanged clamps to.
		/// </summary>
		private void Clear_limit_button_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				double val = 1.0;

				TalroLix.Joystick.Channels[this.current_action_id].limit_value = val;

				field_limit_value.Text = val.ToString("F3", nfi);
			}
			catch
			{
			}
		}

		private void Field_inverse_Click(object sender, RoutedEventArgs e)
		{
			CheckBox ch = (CheckBox)sender;
			try
			{
				TalroLix.Joystick.Channels[this.current_action_id].inverse = ch.IsChecked.Value;
			}
			catch
			{
			}
		}
		/// <summary>
		/// Shared by every limit format and parse in this class, so saved and typed limits use the
		/// same separator.
		/// </summary>
		NumberFormatInfo nfi = new NumberFormatInfo();

		/// <summary>
		/// Trigger id currently being edited; list position k maps to id k+1, as with actions.
		/// </summary>
		private int current_trigger_id = 1;
		private void Triggers_listbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try
			{
				ComboBox comboBox = (ComboBox)sender;
				int cmd = comboBox.SelectedIndex + 1;
				this.current_trigger_id = cmd;

				int button = TalroLix.Joystick.TriggerMatrix[this.current_trigger_id];
				string sbutton = "BUTTON_" + button.ToString();

				this.handleSelectionTriggers = false;
				// Looks the item up by its "BUTTON_n" text, with handling switched off so no
				// confirmation is shown.
				triggers_buttons_list.SelectedValue = sbutton;
				this.handleSelectionTriggers = true;
			}
			catch
			{
			}
		}

		private bool handleSelectionTriggers = true;
		private void Combobox_buttons_list_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (this.handleSelectionTriggers)
			{
				ComboBox comboBox = (ComboBox)sender;
				string sname;
				int id;
				string trigger_name;
				try
				{
					sname = comboBox.SelectedValue.ToString();
				}
				catch
				{
					return;
				}
				try
				{
					id = comboBox.SelectedIndex;
				}
				catch
				{
					return;
				}
				try
				{
					trigger_name = TalroLix.Joystick.TrigersNames[this.current_trigger_id];
				}
				catch
				{
					return;
				}
				string mess = "";

				if(String.IsNullOrEmpty(sname))
				{
					mess = "Clear button for trigger \"" + trigger_name + "\" ? ";
				}
				else
				{
					mess = "Set " + sname + " for trigger \"" + trigger_name + "\" ? ";
				}
				if (MessageBox.Show(mess, "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
				{
					this.handleSelectionTriggers = false;
					// Unlike the axis handler, this revert falls back to clearing the selection
					// when there is no previous item.
					comboBox.SelectedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
					return;
				}
				else
				{
					
					// Stores the combobox index, which is the button number, or 0 for the blank
					// entry.
					TalroLix.Joystick.TriggerMatrix[this.current_trigger_id] = id;
				}

			}
			handleSelectionTriggers = true;
		}

		private void Detect_trigger_button_Click(object sender, RoutedEventArgs e)
		{
			// Records the current button bits as the baseline that timer_Tick XORs against.
			TalroLix.Joystick.joystickValues.buttons_save = TalroLix.Joystick.joystickValues.buttons;
			detect_axis_message.Text = "Press button on Joystick";
			detect_axis_message.Visibility = Visibility.Visible;
			this.detection_button_active = true;
		}
	}
}
