/*
 * Lists custom report templates and runs them. The list is loaded from the reports service,
 * filtered by ShowOnlyActive and sorted by name. It is loaded on navigation to the view, after a
 * delete and when the filter changes, and each load swaps in a new collection. Running selected
 * reports opens the instrument selection dialog and then a folder picker. It writes one PDF for
 * each ticked report and each chosen instrument, and opens each file once it is generated. Add,
 * edit and ad hoc runs navigate the "Reports" region to other views.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Reporting;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.UI;
using log4net;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Unity;
using SolmetoCal.UI.Extensions;
using Prism.Services.Dialogs;
using Ookii.Dialogs.Wpf;
using System.IO;
using System.Linq;
using System.Diagnostics;

namespace SolmetoCal.UI.ViewModels.Reporting
{
    class ReportListViewModel : BaseViewModel
    {

        private readonly ILog LCLog = LogManager.GetLogger("UI");
        private readonly CentralControl _centralController;
        private readonly ISolmetoCalReports _solmetoCalReports;



        private IDialogService _dialogService;


        private IReportRunner _reportRunner;





        public DelegateCommand AddReport { get; private set; }
        public DelegateCommand<object> EditReport { get; private set; }
        public DelegateCommand<object> DeleteReport { get; private set; }


        public DelegateCommand RunAdHocReport { get; private set; }
        public DelegateCommand RunSelectedReport { get; private set; }



        private ObservableCollection<ReportForDisplay> _reports = new ObservableCollection<ReportForDisplay>();
        public ObservableCollection<ReportForDisplay> Reports
        {
            get => _reports;
            set
            {
                _reports = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Reports"));
            }
        }



        /// <summary>
        /// Defaults to true, so only active templates load until the user turns the filter off.
        /// </summary>
        private bool _showOnlyActive = true;
        public bool ShowOnlyActive
        {
            get { return _showOnlyActive; }
            set
            {
                // The reload happens only on a real change. It runs through Task.Run and is not
                // awaited, so the setter returns before Reports is replaced.
                if (_showOnlyActive != value)
                {
                    _showOnlyActive = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ShowOnlyActive"));
                    Task.Run(async () =>
                    {
                        await InitData();
                    });                        
                }

               
            }
        }





        public ReportListViewModel(IRegionManager regionManager, IDialogService dialogService, IReportRunner reportRunner)
         : base(regionManager)
        {
            Title = "Custom Report Templates";
            _dialogService = dialogService;
            _reportRunner = reportRunner;
            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();

            AddReport = new DelegateCommand(OnAddReport);
            EditReport = new DelegateCommand<object>(OnEditReport);
            DeleteReport = new DelegateCommand<object>(OnDeleteReport);

            RunAdHocReport = new DelegateCommand(OnRunAdHocReport);
            RunSelectedReport = new DelegateCommand(OnRunSelectedReport);

            _solmetoCalReports = UnityIoC.AppContainer.Resolve<ISolmetoCalReports>();

            LCLog.Debug("ReportListViewModel created");
        }
       private async Task InitData()
        {
            // Filled off to the side and assigned in one step, so bound lists see a single Reports
            // change instead of one add per item.
            var updated_reports = new ObservableCollection<ReportForDisplay>();
            
            // ShowOnlyActive is read at call time and passed to GetAll as the filter.
            IEnumerable<ISolmetoCalReport> all = await _solmetoCalReports.GetAll(ShowOnlyActive);
            foreach (ISolmetoCalReport d in all.OrderBy(r => r.Name))
            {
               updated_reports.Add(new ReportForDisplay(d));
            }
            Reports = updated_reports;
        }

        /// <summary>
        /// Reloads on each navigation to this view, picking up whatever the service holds at that
        /// moment.
        /// </summary>
        public async override void OnNavigatedTo(NavigationContext navigationContext)
        {
            await InitData();
        }
        private async void OnRunSelectedReport()
        {
            // This is a deferred query over Reports; Count and the loop below each enumerate it
            // again, reading the Execute flags current at that time.
            IEnumerable<ReportForDisplay> selectedReports = Reports.Where(r => r.Execute == true);

            // With no ticked report, a toast says so and no dialog opens.
            if(selectedReports.Count() > 0)
            {
                List<InstrumentDto> instruments = null;

                // ShowDialog is modal, so the callback has run before the next check; instruments
                // stays null unless the dialog closed with OK.
                _dialogService.ShowDialog("ReportInstrumentSelectionView", (p) => {
                    if (p.Result == ButtonResult.OK)
                    {
                        instruments = new List<InstrumentDto>(); 
                        instruments = p.Parameters.GetValue<List<InstrumentDto>>("SelectedInstruments");  
                    }
                });

                // A Cancel leaves instruments null, so neither branch runs and nothing is shown.
                if (instruments != null && instruments.Count > 0)
                {
                    VistaFolderBrowserDialog folderBrowserDialog = new VistaFolderBrowserDialog();
                    // The picker starts at the last used folder, and the new choice is saved to
                    // user settings before any report runs.
                    folderBrowserDialog.SelectedPath = Properties.Settings.Default.ReportFolder;
                    if (folderBrowserDialog.ShowDialog() == true)
                    {
                        Properties.Settings.Default.ReportFolder = folderBrowserDialog.SelectedPath;
                        Properties.Settings.Default.Save();

                        // Taken once, so every file in this batch carries the same millisecond
                        // timestamp; for example, two ticked reports and three instruments give
                        // six files with one shared stamp.
                        DateTime dtNow = System.DateTime.Now;                       

                        foreach (ReportForDisplay report in selectedReports)
                        {
                            foreach (InstrumentDto i in instruments)
                            {
                                // Report and instrument names go into the file name unchanged, and
                                // only the timestamp tells runs apart.
                                string reportPathAndName = Path.Combine(folderBrowserDialog.SelectedPath, report.Name + "_" + i.DisplayName + "_" + dtNow.ToString("yyyyMMdd-HHmmss.fff") + ".pdf");
                                
                                // Each report and instrument pair is tried on its own: a failure
                                // is logged and shown as a toast, and the loop moves on to the
                                // next pair.
                                try
                                {
                                    await _reportRunner.GenerateHistorical(report.GetSolmetoCalReport(), i, reportPathAndName);
                                    // Runs only after generation succeeds, so a failed report is
                                    // never opened.
                                    Process.Start(reportPathAndName);
                                }
                                catch (Exception ex)
                                {
                                    LCLog.Error("Report failed: " + reportPathAndName, ex);
                                    // The toast carries only the exception message, while the log
                                    // gets the full path and the exception.
                                    ToastNotifications.ShowErrorToast("Reporting Error: " + ex.Message);
                                }
                            }
                        }

                    }
                }
                else if (instruments != null && instruments.Count == 0)
                {
                    ToastNotifications.ShowInfoToast("There are no instrument selected", true);
                }
            }
            else
            {
                ToastNotifications.ShowInfoToast("There is no report selected", true);
            }


        }

        private void OnRunAdHocReport()
        {
            // The region name matches ReportRegionNames.MainRegion.
            RegionManager.RequestNavigate("Reports", "ReportAdHocView");
        }

        private void OnAddReport()
        {
            RegionManager.RequestNavigate("Reports", "ReportEditView");
        }

        private void OnEditReport(object id)
        {            
            // The row's id is passed under the key "Id".
            var parameters = new NavigationParameters
            {
                { "Id", id }
            };

            RegionManager.RequestNavigate("Reports", "ReportEditView", parameters);
        }

        /// <summary>
        /// The argument is converted with ToString, so a null argument throws. The list reloads
        /// only after the delete has completed.
        /// </summary>
        private async void OnDeleteReport(object guid)
        {
            // A No answer leaves both the list and the stored templates untouched.
            bool deleteConfirmed = _dialogService.ShowYesNoDialog("Are you sure you want to delete this template?", "Report Confirmation", System.Windows.MessageBoxImage.Question, null);
            if (deleteConfirmed)
            {
                await _solmetoCalReports.Delete(guid.ToString());
                await InitData();
            }
            
           
        }

    }
}
