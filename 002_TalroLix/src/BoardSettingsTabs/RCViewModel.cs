/*
 * Holds the view-model pieces for the RC channel table. RowVm is one bindable row, addressed by
 * table and row index, that exposes the source readings, assigned function, invert, limit, expo,
 * deadzone and an activity marker. Each setter raises PropertyChanged only when the stored value
 * actually changes. RelayCommand adapts delegates to ICommand, and FunctionItem pairs an
 * identifier with a display title.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace TalroLix.BoardSettingsTabs
{
	public class RowVm : INotifyPropertyChanged
	{
		//sbus/crsf source data
		private double _value;
		private double _raw;
		private double _min;
		private double _center;
		private double _max;

		//current function
		private int _function_id;
		private string _function_title;

		//invert
		private bool _isInvChecked;

		//limit
		private int _limit;

		// exponential
		private bool _isExpChecked;
		private double _ExpValue;

		//deadzone
		private int _deadzone;

		//active channel
		private string _active_channel_background;


		public int TableIndex { get; }
		public int RowIndex { get; }
		/// <summary>
		/// The activity test reads the stored _value and runs on every assignment, even an
		/// unchanged one. A magnitude above 0.1 sets the marker to "Active"; otherwise it is set to
		/// an empty string.
		/// </summary>
		public double Value
		{
			get => _value;
			set {
				if (Math.Abs(_value) > 0.1)
				{
					ActiveChannelBackground = "Active";
				}
				else
				{
					ActiveChannelBackground = "";
				}
				OnPropertyChanged("ActiveChannelBackground");

				if (_value != value)
				{
					_value = value;
					OnPropertyChanged("Value");
					// The two progress properties have no setters, so this is the only place their
					// changes are announced.
					OnPropertyChanged("ValueProgressLeft");
					OnPropertyChanged("ValueProgressRight");
				}
			}
		}
		/// <summary>
		/// Splits the signed value into two non-negative bars. For example, -0.4 gives left 0.4 and
		/// right 0, while 0.7 gives left 0 and right 0.7.
		/// </summary>
		public double ValueProgressLeft
		{
			get {
				if (_value >= 0) return 0;
				return -_value;
			}
		}
		public double ValueProgressRight
		{
			get
			{
				if (_value <= 0) return 0;
				return _value;
			}
		}
		public double Raw { get => _raw; set { if (_raw != value) { _raw = value; OnPropertyChanged("Raw"); } } }
		public double Min { get => _min; set { if (_min != value) { _min = value; OnPropertyChanged("Min"); } } }
		public double Center { get => _center; set { if (_center != value) { _center = value; OnPropertyChanged("Center"); } } }
		public double Max { get => _max; set { if (_max != value) { _max = value; OnPropertyChanged("Max"); } } }

		public int FunctionId { get => _function_id; set { if (_function_id != value) { _function_id = value; OnPropertyChanged("FunctionId"); } } }
		public string FunctionTitle { get => _function_title; set { if (_function_title != value) { _function_title = value; OnPropertyChanged("FunctionTitle"); } } }

		public bool isInvChecked { get => _isInvChecked; set { if (_isInvChecked != value) { _isInvChecked = value; OnPropertyChanged("isInvChecked"); } } }

		/// <summary>
		/// The limit is kept within 1..100, and anything outside falls back to 100. For example,
		/// setting 150 or 0 stores 100. The getter also repairs the field, so a fresh row with
		/// _limit 0 reads as 100.
		/// </summary>
		public int Limit
		{
			get
			{
				if (_limit <= 0 || _limit > 100) _limit = 100;
				return _limit;
			}
			set { 
				if(_limit != value)
				{
					int t_value = value;
					if (t_value <= 0 || t_value > 100) t_value = 100;
					_limit = t_value;
					OnPropertyChanged("Limit");
				}
			}
		}

		public bool isExpChecked { get => _isExpChecked; set { if (_isExpChecked != value) { _isExpChecked = value; OnPropertyChanged("isExpChecked"); } } }
		public double ExpValue { get => _ExpValue; set { if (_ExpValue != value) { _ExpValue = value; OnPropertyChanged("ExpValue"); } } }

		public int Deadzone { get => _deadzone; set { if (_deadzone != value) { _deadzone = value; OnPropertyChanged("Deadzone"); } } }

		public string ActiveChannelBackground { get => _active_channel_background; set { if (_active_channel_background != value) { _active_channel_background = value; OnPropertyChanged("ActiveChannelBackground"); } } }

		/// <summary>
		/// The name argument is accepted but not stored.
		/// </summary>
		public RowVm(int tableIndex, int rowIndex, string name)
		{
			TableIndex = tableIndex;
			RowIndex = rowIndex;
		}

		public event PropertyChangedEventHandler? PropertyChanged;
		private void OnPropertyChanged([CallerMemberName] string? p = null)
			=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
	}

	public class RelayCommand<T> : ICommand
	{
		private readonly Action<T> _execute;
		private readonly Predicate<T>? _canExecute;
		public RelayCommand(Action<T> execute, Predicate<T>? canExecute = null)
		{ _execute = execute; _canExecute = canExecute; }

		/// <summary>
		/// Without a predicate the command is always executable. The parameter is cast to T, so an
		/// argument of another type makes the cast throw.
		/// </summary>
		public bool CanExecute(object? parameter) => _canExecute?.Invoke((T)parameter!) ?? true;
		public void Execute(object? parameter) => _execute((T)parameter!);
		public event EventHandler? CanExecuteChanged;
		/// <summary>
		/// CanExecuteChanged fires only when a caller invokes this method; nothing here raises it
		/// automatically.
		/// </summary>
		public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
	}

	public class FunctionItem
	{
		public string Ident;
		public string Title;
		public FunctionItem(string ident, string title) { Ident = ident; Title = title; }
	}

}
