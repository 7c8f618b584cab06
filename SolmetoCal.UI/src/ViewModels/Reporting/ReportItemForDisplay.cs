/*
 * Presents one report item for editing: a test-type choice list shared by every instance, plus
 * properties that pass straight through to an item built from the one given. Of these properties,
 * only TestType's setter raises PropertyChanged; Description and IsActive write through without
 * notice.
 */
using BranoTro.Common.Extensions;
using SolmetoCal.DataModel.Reporting;
using SolmetoCal.DataModel.Results;
using SolmetoCal.UI.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace SolmetoCal.UI.ViewModels.Reporting
{
    /// <summary>
    /// Wraps a copy of a report item, so edits reach the stored report only when the save copies
    /// GetSolmetoCalReportItem back into it.
    /// </summary>
    public class ReportItemForDisplay : INotifyPropertyChanged
    {
        private ISolmetoCalReportItem _reportItem;
        /// <summary>
        /// Static, so the list is built on the first read and then shared by all instances.
        /// Distinct drops the repeat a value gets from Enum.GetValues when two names share it, and
        /// the filter keeps core- or instrument-reportable types, each paired with its EnumHelper
        /// description.
        /// </summary>
        private static List<ValueDescription> _reportableTestTypes;

        public List<ValueDescription> ReportableTestTypes
        {
            get
            {
                if (_reportableTestTypes == null)
                {
                    _reportableTestTypes = new List<ValueDescription>();
                    foreach (SolmetoCalTestType testType in Enum.GetValues(typeof(SolmetoCalTestType)).Cast<SolmetoCalTestType>().Distinct())
                    {
                        if (testType.GetIsCoreReportableTest() || testType.GetIsInstrumentReportableTest())
                        {
                            _reportableTestTypes.Add(new ValueDescription() { Value = testType, Description = EnumHelper.Description(testType) });
                        }
                    }
                }
                return _reportableTestTypes;
            }
        }

        public string Id
        {
            get { return _reportItem.Id; }
        }

        public string Description
        {
            get { return _reportItem.Name; }
            set { _reportItem.Name = value; }
        }

        public bool IsActive
        {
            get { return _reportItem.IsActive; }
            set { _reportItem.IsActive = value; }
        }

        public SolmetoCalTestType TestType
        {
            get { return _reportItem.TestType; }
            set
            {
                // Notifies only on a real change, so setting the same type again raises nothing.
                if (_reportItem.TestType != value)
                {
                    _reportItem.TestType = value;
                    NotifyPropertyChanged("TestType");
                }
            }
        }

        public ReportItemForDisplay(ISolmetoCalReportItem reportItem)
        {
            _reportItem = new SolmetoCalReportItem(reportItem);
        }

        /// <summary>
        /// Returns the held instance itself, not another copy, so edits made through this wrapper
        /// after a save still reach the object that was put into the report.
        /// </summary>
        public ISolmetoCalReportItem GetSolmetoCalReportItem()
        {
            return _reportItem;
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
