/*
 * Shows one report template in a list. Id, Name, Version and IsActive pass through to the wrapped
 * report, and an Execute flag marks the template for a batch run.
 */
using SolmetoCal.DataModel.Reporting;
using System.ComponentModel;

namespace SolmetoCal.UI.ViewModels.Reporting
{
    public class ReportForDisplay : INotifyPropertyChanged
    {
        private ISolmetoCalReport _report;
        private bool _execute;
        /// <summary>
        /// Each read goes through to the wrapped report, so the value reflects the report's current
        /// state.
        /// </summary>
        public string Id { get { return _report.Id; } }

        public string Name { get { return _report.Name; } }
        public int Version { get { return _report.Version; } }


        public string EditDeleteText
        {
            // A fixed label that does not depend on the report.
            get { return "Delete"; }
        }

        public bool IsActive { get { return _report.IsActive; } }


        public bool Execute
        {
            get { return _execute; }
            set
            {
                // Notifies on every set, even when the value has not changed.
                _execute = value;
                NotifyPropertyChanged("Execute");
            }
        }
   
        public ReportForDisplay(ISolmetoCalReport report)
        {
            _report = report;          
         }

        /// <summary>
        /// Returns the same instance given to the constructor; the list view model hands it to the
        /// report runner.
        /// </summary>
        public ISolmetoCalReport GetSolmetoCalReport()
        {
            return _report;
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
