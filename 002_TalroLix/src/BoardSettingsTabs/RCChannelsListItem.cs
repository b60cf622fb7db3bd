/*
 * Holds one RC channel's row for a data-bound list: its raw reading with min, max and center, a
 * scaled Value, and the channel's Function, Limit, Deadzone, Inverse and Exp settings. Limit and
 * Deadzone clamp on write, and the two bool wrappers turn the 0/1 Inverse and Exp integers into
 * checkbox values. Read-only properties derive display text, a bar split around zero and a
 * highlight color. Only setting PrevRawValue raises a change notification, and it is for
 * Background, so RawValue should hold its new reading before PrevRawValue is assigned for the
 * highlight to reflect both.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalroLix.BoardSettingsTabs
{
    public class RCChannelsListItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public int Id { get; set; }
        public int Number { get; set; }

        public int _PrevRawValue;
        public int PrevRawValue
        {
            get
            {
                return _PrevRawValue;
            }
            set
            {
                _PrevRawValue = value;
                // Background depends on this value, so bound views are told to re-read it; other
                // properties raise no notification of their own.
                OnPropertyChanged("Background");
            }
        }
        public int RawValue { get; set; }
        public int MinRawValue { get; set; }
        public int MaxRawValue { get; set; }
        public int CenterRawValue { get; set; }
        public double Value { get; set; }
        public List<string> FunctionsList { get; set; }
        int _Function { get; set; }
        public int Function
        {
            get
            {
                return _Function;
            }
            set
            {
                _Function = value;
            }
        }
        int _Limit { get; set; }
        public int Limit
        {
            get
            {
                // The getter applies the same rule as the setter, so an unset field (0) reads as
                // 100.
                if (_Limit <= 0)
                {
                    _Limit = 100;
                }
                if (_Limit > 100)
                {
                    _Limit = 100;
                }
                return _Limit;
            }
            set
            {
                var val = value;
                // Zero or negative means 100, and anything above 100 is capped: -5 gives 100, 150
                // gives 100, 40 stays 40.
                if (val <= 0)
                {
                    val = 100;
                }
                if (val > 100)
                {
                    val = 100;
                }
                _Limit = val;
            }
        }
        int _Deadzone { get; set; }
        public int Deadzone
        {
            get
            {
                return _Deadzone;
            }
            set
            {
                var val = value;
                // Clamped to 0..1500: 2000 is stored as 1500, -3 as 0.
                if (val > 1500)
                {
                    val = 1500;
                }
                if (val < 0)
                {
                    val = 0;
                }
                _Deadzone = val;
            }
        }
        public int Inverse { get; set; }
        public bool InverseBool
        {
            get
            {
                // Only exactly 1 reads as true; any other stored value, such as 2, reads as false,
                // while the setter writes only 1 or 0.
                if (Inverse == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                if (value == true)
                {
                    Inverse = 1;
                }
                else
                {
                    Inverse = 0;
                }
            }
        }
        public int Exp { get; set; }
        public bool ExpBool
        {
            get
            {
                // Same 0/1 mapping as InverseBool: only Exp equal to 1 is true.
                if (Exp == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                if (value == true)
                {
                    Exp = 1;
                }
                else
                {
                    Exp = 0;
                }
            }
        }
        public string ValueStr
        {
            get
            {
                // Three decimals using the Status.nfi format provider, so 0.5 becomes "0.500" with
                // that provider's decimal separator.
                return Value.ToString("F3", Status.nfi);
            }
        }
        public double ValueProgressLeft
        {
            get
            {
                // Splits Value into two non-negative bar lengths: -0.4 gives left 0.4 and right 0,
                // while 0.7 gives left 0 and right 0.7.
                if (Value < 0.0)
                {
                    return -Value;
                }
                else
                {
                    return 0;
                }
            }
        }
        public double ValueProgressRight
        {
            get
            {
                if (Value > 0.0)
                {
                    return Value;
                }
                else
                {
                    return 0;
                }
            }
        }
        public string Background
        {
            get
            {
                // A jump of more than 20 raw units is flagged: 1500 against 1521 differs by 21 and
                // returns "Red", while a difference of exactly 20 returns an empty string.
                if (Math.Abs(RawValue - PrevRawValue) > 20)
                {
                    return "Red";
                }
                else
                {
                    return "";
                }
            }
        }
        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null and nothing is raised.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
