/*
 * Lets the user tick report test types and produce one ad hoc PDF report per chosen instrument. On
 * each navigation to the view, the list is rebuilt from every reportable SolmetoCalTestType, each
 * wrapped in an AdHocReportItemForDisplay whose Execute flag is the tick box. Running the
 * selection asks for instruments in a dialog, then for an output folder. It then builds one report
 * from the ticked types and has IReportRunner write a PDF for each instrument in turn, opening
 * each finished file.
 */
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.Extensions;
using BranoTro.Common.UI;
using BranoTro.DataModel;
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Reporting;
using SolmetoCal.DataModel.Results;
using SolmetoCal.UI.Properties;
using Ookii.Dialogs.Wpf;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using Unity;

namespace SolmetoCal.UI.ViewModels.Reporting
{
    public class AdHocReportItemForDisplay : INotifyPropertyChanged
    {
        private SolmetoCalTestType _testType;
        /// <summary>
        /// Execute holds the tick state. Its setter raises PropertyChanged even when the value is
        /// unchanged, while TestType raises it only on a real change.
        /// </summary>
        private bool _execute = false;

        public bool Execute
        {
            get { return _execute; }
            set
            {
                _execute = value;
                NotifyPropertyChanged("Execute");
            }
        }

        public SolmetoCalTestType TestType
        {
            get { return _testType; }
            set
            {
                if (_testType != value)
                {
                    _testType = value;
                    NotifyPropertyChanged("TestType");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public AdHocReportItemForDisplay(SolmetoCalTestType testType)
        {
            _testType = testType;
        }

        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class ReportAdHocViewModel : BaseViewModel
    {
        private log4net.ILog LCLog = log4net.LogManager.GetLogger("UI");

        private CentralControl _centralController;

        private IDialogService _dialogService;

        private IReportRunner _reportRunner;

        public DelegateCommand ReturnToReportListing { get; private set; }

        public DelegateCommand RunSelectedReportItems { get; private set; }

        public CentralSystemData SystemData
        {
            get { return UnityIoC.AppContainer.Resolve<CentralSystemData>(); }
        }

        private ObservableCollection<AdHocReportItemForDisplay> _reportsItems = new ObservableCollection<AdHocReportItemForDisplay>();

        public ObservableCollection<AdHocReportItemForDisplay> ReportItems
        {
            get { return _reportsItems; }
            set
            {
                _reportsItems = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ReportItems"));
            }
        }

        public ReportAdHocViewModel(IRegionManager regionManager, IDialogService dialogService, IReportRunner reportRunner) : base(regionManager)
        {
            Title = "Ad Hoc Reports";

            _dialogService = dialogService;
            _reportRunner = reportRunner;

            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();

            ReturnToReportListing = new DelegateCommand(OnReturnToReportListing);
            RunSelectedReportItems = new DelegateCommand(OnRunSelectedReportItems);

            LCLog.Info("ReportAdHocViewModel created");
        }
        
        /// <summary>
        /// Clears before filling, so navigating back appends no duplicates and every tick starts
        /// cleared. Distinct is needed because Enum.GetValues yields a value once per name, so two
        /// names sharing one value would otherwise give two rows.
        /// </summary>
        private void InitData()
        {
            ReportItems.Clear();

            foreach (SolmetoCalTestType testType in Enum.GetValues(typeof(SolmetoCalTestType)).Cast<SolmetoCalTestType>().Distinct())
            {
                if (testType.GetIsCoreReportableTest() || testType.GetIsInstrumentReportableTest())
                {
                    ReportItems.Add(new AdHocReportItemForDisplay(testType));
                }
            }
        }
                        
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            InitData();
        }

        private void OnReturnToReportListing()
        {
            RegionManager.RequestNavigate("Reports", "ReportListView");
        }

        private async void OnRunSelectedReportItems()
        {
            // This query is deferred: Count() and the later foreach each re-read the Execute
            // flags.
            var selectedItems = ReportItems.Where(r => r.Execute == true);
            if (selectedItems.Count() > 0)
            {
                List<InstrumentDto> instruments = null;

                // Prism's ShowDialog is modal, so the callback has run by the time the check below
                // reads instruments. Any result other than OK leaves instruments null.
                _dialogService.ShowDialog("ReportInstrumentSelectionView",
                        new Action<IDialogResult>((IDialogResult r) =>
                        {
                            if (r.Result == ButtonResult.OK)
                            {
                                instruments = new List<InstrumentDto>();
                                instruments = r.Parameters.GetValue<List<InstrumentDto>>("SelectedInstruments");
                            }
                        }));

                // A cancelled instrument dialog leaves instruments null and ends without a
                // message. Only an OK with an empty selection shows the error toast further down.
                if (instruments != null && instruments.Count > 0)
                {
                    VistaFolderBrowserDialog folderBrowserDialog = new VistaFolderBrowserDialog();

                    // The folder chosen last time is offered first and saved again on OK;
                    // cancelling the folder dialog writes nothing.
                    folderBrowserDialog.SelectedPath = Settings.Default.ReportFolder;

                    if (folderBrowserDialog.ShowDialog() == true)
                    {
                        Settings.Default.ReportFolder = folderBrowserDialog.SelectedPath;
                        Settings.Default.Save();

                        // One timestamp serves the whole run, so the files differ only by
                        // instrument DisplayName. For example, an instrument named Lab1 gives "Ad
                        // Hoc_Lab1_", then the date, a dash and the time with milliseconds, then
                        // ".pdf".
                        DateTime dtNow = DateTime.Now;

                        SolmetoCalReport report = new SolmetoCalReport();
                        report.Name = "Ad Hoc";
                        foreach (AdHocReportItemForDisplay reportItem in selectedItems)
                        {
                            report.ReportItems.Add(new SolmetoCalReportItem() { TestType = reportItem.TestType, IsActive = true });
                        }

                        foreach (InstrumentDto insData in instruments)
                        {
                            string reportPathAndName = Path.Combine(folderBrowserDialog.SelectedPath, report.Name + "_" + insData.DisplayName + "_" + dtNow.ToString("yyyyMMdd-HHmmss.fff") + ".pdf");

                            // Each instrument has its own try, so a failed report is logged and
                            // toasted and the loop moves on to the next instrument. Reports are
                            // generated one after another because each one is awaited before its
                            // file is opened.
                            try
                            {
                                await _reportRunner.GenerateHistorical(report, insData, reportPathAndName);

                                Process.Start(reportPathAndName);
                            }
                            catch (Exception ex)
                            {
                                LCLog.Error("Ad hoc report failed: " + reportPathAndName, ex);
                                ToastNotifications.ShowErrorToast("Reporting Error: " + ex.Message);
                            }
                        }
                    }
                }
                else if(instruments != null && instruments.Count == 0)
					ToastNotifications.ShowErrorToast("Reporting Error: There are no instrument selected");
            }
            else
				ToastNotifications.ShowErrorToast("Reporting Error: There is no report selected");
        }
    }
}
