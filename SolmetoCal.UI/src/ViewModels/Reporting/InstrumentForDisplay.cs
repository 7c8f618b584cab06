/*
 * Wraps an instrument record for a tickable list: the display text is copied once at construction,
 * and IsSelected is a plain flag that is read back when the selection is confirmed.
 */
using SolmetoCal.DataModel;
using System.ComponentModel;

namespace SolmetoCal.UI.ViewModels.Reporting
{
    public class InstrumentForDisplay : INotifyPropertyChanged
    {

        public string DisplayText { get; }

        public InstrumentDto InstrumentDto;

        public bool IsSelected { set; get; }

        public InstrumentForDisplay(InstrumentDto instrumentDto) 
        {
            InstrumentDto = instrumentDto;
            // DisplayName is read immediately, so a null instrumentDto throws here.
            DisplayText = InstrumentDto.DisplayName;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
