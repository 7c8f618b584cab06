/*
 * Keeps a parameter's current and control values as display text for binding. When Param is
 * exactly an IntTECParam, a value that parses as an integer is stored as the text GetParamString
 * gives for that number. GetNumberValue turns display text back into a number string. Each setter
 * raises PropertyChanged so the bound view refreshes.
 */
using BrineTo.DataModel;
using System;
using System.ComponentModel;

namespace SolmetoCal.UI.ViewModels
{
    public class DisplayableParam : INotifyPropertyChanged
    {
        private string _currentValue;
        private string _controlValue;

        /// <summary>
        /// Must be assigned before CurrentValue or ControlValue is set, because SetValue calls
        /// Param.GetType() and would throw on null.
        /// </summary>
        public ITecParam Param { get; set; }

        public string CurrentValue
        {
            get
            {
                return _currentValue;
            }
            set
            {
                _currentValue = SetValue(value);
                OnPropertyChanged(nameof(CurrentValue));
            }
        }

        public string ControlValue
        {
            get
            {
                return _controlValue;
            }
            set
            {
                _controlValue = SetValue(value);
                OnPropertyChanged(nameof(ControlValue));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The check is an exact type match, so a subclass of IntTECParam keeps its raw text. For
        /// example, "3" on an IntTECParam is stored as GetParamString(3). "abc" on the same param,
        /// or any value on another param type, is returned unchanged.
        /// </summary>
        public string SetValue(string val)
        {
            int intVal;
            if (Param.GetType() == typeof(IntTECParam))
            {
                if (Int32.TryParse(val, out intVal))
                {
                    return ((IntTECParam)(Param)).GetParamString(intVal);
                }
            }
            return val;
        }

        /// <summary>
        /// Reverses SetValue for an IntTECParam by passing the text to GetParamFromString and
        /// returning the result as a string. For any other param type, retVal stays null and the
        /// input is returned unchanged.
        /// </summary>
        public string GetNumberValue(string val)
        {
            string retVal = null;
            if(Param.GetType() == typeof(IntTECParam))
            {
                retVal = ((IntTECParam)(Param)).GetParamFromString(val).ToString();
            }
            if (retVal != null)
                return retVal;
            return val;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
