/*
 * Edits one report template: navigation with an "Id" parameter loads that report through
 * ISolmetoCalReports, and navigation without one starts a new report. Only the report's active
 * items are wrapped for display, and each ReportItemForDisplay holds its own item, so edits do not
 * touch the stored report until save. Save validates, then either adds the new report with its
 * active items or raises the existing report's version and merges the displayed items back by Id.
 * Both save and cancel return the region to ReportListView.
 */
using BranoTro.Common;
using BranoTro.Common.Extensions;
using BranoTro.DataModel;
using SolmetoCal.DataModel.Reporting;
using SolmetoCal.DataModel.Results;
using SolmetoCal.UI.Extensions;
using SolmetoCal.UI.Helpers;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using Unity;


namespace SolmetoCal.UI.ViewModels.Reporting
{
    class ReportEditViewModel : BaseViewModel
    {   
        private readonly IDialogService _dialogService;
        private readonly log4net.ILog LCLog = log4net.LogManager.GetLogger("UI");

        private ISolmetoCalReport _solmetoCalReport;
        private ISolmetoCalReports _solmetoCalReports;

        /// <summary>
        /// Chooses the save path: Add with only the active items, or Update after the version bump
        /// and merge.
        /// </summary>
        private bool _isNew = false;

        #region Commands
        public DelegateCommand AddReportItem { get; private set; }
        public DelegateCommand CancelEdit { get; private set; }
        public DelegateCommand SaveChanges { get; private set; }
        public DelegateCommand<object> RemoveReportItem { get; private set; }

        #endregion

        #region Properties


        private System.String _name;

        public System.String Name
        {
            get { return _name; }
            set { SetProperty(ref _name, value); }
        }

        private ObservableCollection<ReportItemForDisplay> _reportItems = new ObservableCollection<ReportItemForDisplay>();

        public ObservableCollection<ReportItemForDisplay> ReportItems
        {
            get { return _reportItems; }
            set
            {
                _reportItems = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ReportItems"));
            }
        }
        #endregion


        public ReportEditViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
        {
            _dialogService = dialogService;

            AddReportItem = new DelegateCommand(OnAddReportItem);
            CancelEdit = new DelegateCommand(OnCancelEdit);
            SaveChanges = new DelegateCommand(OnSaveChanges);
            RemoveReportItem = new DelegateCommand<object>(OnRemoveReportItem);

            _solmetoCalReports = UnityIoC.AppContainer.Resolve<SolmetoCal.DataModel.Reporting.ISolmetoCalReports>();

            LCLog.Debug("ReportEditViewModel created");
        }

        /// <summary>
        /// This is async void, so the fields are filled only after Get completes, and an exception
        /// from Get is not caught here. Stored items with IsActive false are neither shown nor
        /// dropped; they stay in _solmetoCalReport untouched.
        /// </summary>
        public override async void OnNavigatedTo(Prism.Regions.NavigationContext navigationContext)
        {
            _isNew = false;

            object id = navigationContext.Parameters["Id"];

            if (id == null)
            {
                _isNew = true;

                _solmetoCalReport = new SolmetoCalReport();
            }
            else
            {
                _solmetoCalReport = await _solmetoCalReports.Get(id.ToString());
            }

            Name = _solmetoCalReport.Name;
            IsActive = _solmetoCalReport.IsActive;

            ReportItems.Clear();
            foreach (ISolmetoCalReportItem solmetoCalReportItem in _solmetoCalReport.ReportItems.Where(ri => ri.IsActive == true))
            {
                ReportItems.Add(new ReportItemForDisplay(solmetoCalReportItem));
            }
        }

        private void OnSaveChanges()
        {
            if (ValidateInput())
            {
                _solmetoCalReport.Name = Name;
                _solmetoCalReport.IsActive = IsActive;

                if (_isNew)
                {
                    foreach (ReportItemForDisplay reportItem in ReportItems)
                    {
                        if (reportItem.IsActive)
                            _solmetoCalReport.ReportItems.Add(reportItem.GetSolmetoCalReportItem());
                    }

                    _solmetoCalReports.Add(_solmetoCalReport);
                }
                else
                {
                    // Each save of an existing report raises its version by one, for example from
                    // 3 to 4.
                    _solmetoCalReport.Version = _solmetoCalReport.Version + 1;

                    //set all as Inactive
                    foreach (ISolmetoCalReportItem solmetoCalReportItem in _solmetoCalReport.ReportItems)
                    {
                        solmetoCalReportItem.IsActive = false;
                    }

                    // Clearing every stored item first turns removal into deactivation: each shown
                    // item is then put back by Id, replacing the stored entry, or appended if it
                    // is new. For example, if A is stored active and B inactive, and the user
                    // removes A and adds C, then A and B end inactive, C is appended, and nothing
                    // is deleted.
                    foreach (ReportItemForDisplay reportItem in ReportItems)
                    {
                        int index = _solmetoCalReport.ReportItems.FindIndex(ri => ri.Id == reportItem.Id);

                        if (index >= 0)
                            _solmetoCalReport.ReportItems[index] = reportItem.GetSolmetoCalReportItem();
                        else
                            _solmetoCalReport.ReportItems.Add(reportItem.GetSolmetoCalReportItem());
                    }

                    _solmetoCalReports.Update(_solmetoCalReport);
                }

                RegionManager.RequestNavigate("Reports", "ReportListView");
            }
        }

        /// <summary>
        /// Collects every problem before showing a single dialog, with the messages joined by
        /// newlines. Each active item still on Unknown adds its own line, so two such items repeat
        /// the message. Returns true only when no problem was found.
        /// </summary>
        private bool ValidateInput()
        {
            List<string> errors = new List<string>();

            if (string.IsNullOrEmpty(Name))
            {
                errors.Add("Please enter a report name.");
            }

            if (ReportItems.Where(ri => ri.IsActive == true).Count() == 0)
            {
                errors.Add("Please enter a report item.");
            }

            foreach(ReportItemForDisplay reportItem in ReportItems.Where(ri=>ri.IsActive==true))
            {
                if(reportItem.TestType==SolmetoCalTestType.Unknown)
                {
                    errors.Add("Please enter a test type.");
                }
            }

            //show error message to user
            if (errors.Count > 0)
            {
                _dialogService.ShowOkDialog(string.Join(Environment.NewLine, errors), "Report Edit Error", MessageBoxImage.Error);
            }

            return (errors.Count == 0);
        }

        private void OnCancelEdit()
        {
            RegionManager.RequestNavigate("Reports", "ReportListView");
        }

        private void OnAddReportItem()
        {
            ReportItems.Add(new ReportItemForDisplay(new SolmetoCalReportItem() { IsActive = true }));
        }

        /// <summary>
        /// Compares the string form of the command parameter with each Id. If nothing matches,
        /// FirstOrDefault yields null and Remove leaves the list unchanged. The item only leaves
        /// the display list; on save it stays stored, but inactive.
        /// </summary>
        private void OnRemoveReportItem(object guid)
        {
            ReportItems.Remove(ReportItems.Where(ri => ri.Id == guid.ToString()).FirstOrDefault());
        }
    }
}
