/*
 * Shows a checklist for one core serial number, with one row per core-reportable test type giving
 * its latest result, pass count and versions; the rows can be exported to a PDF. Setting
 * SerialNumber, directly or through the "serialNumber" navigation parameter, starts LoadData on a
 * background task. So does the view becoming active. LoadData builds a ReportProcessModel per test
 * type through GetProcessModel and replaces Datatable. Instrument connect and disconnect events
 * update the rows' IsInstrumentConnected flag. NavigateCommand opens one test view in the tab
 * region, and ReportCommand picks a folder and runs PrintAsync over the current rows.
 */
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Limits;
using SolmetoCal.DataModel.Reporting;
using SolmetoCal.DataModel.Results;
using SolmetoCal.UI.Helpers;
using SolmetoCal.UI.Properties;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.Extensions;
using BranoTro.Common.OS;
using BranoTro.Common.UI;
using BranoTro.DataModel.Event;
using log4net;
using Ookii.Dialogs.Wpf;
using Prism.Commands;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Unity;
using Unity.Resolution;

namespace SolmetoCal.UI.ViewModels {
    public class CoreChecklistViewModel : BaseViewModel {
        private ILog _log = LogManager.GetLogger("UI");
        private string _serialNumber;
        /// <summary>
        /// LoadData replaces this whole collection instead of editing it in place. PrintAsync and
        /// the connection handler work on whichever instance is current when they run.
        /// </summary>
        private ObservableCollection<ReportProcessModel> _datatable = new ObservableCollection<ReportProcessModel>();
        private readonly IRegionManager _regionManager;
        private readonly ISolmetoCalResults _solmetoCalResultsService;
        private readonly ISolmetoCalLimits _limitsService;
        /// <summary>
        /// Resolved as the same interface as _solmetoCalResultsService; GetCore uses the former and
        /// GetCoreResults this one.
        /// </summary>
        private readonly ISolmetoCalResults _resultsService;
        private readonly IReportRunner _reportRunner;

        /// <summary>
        /// This is resolved from the application container rather than injected. It is used to look
        /// up instrument sessions and the active instrument.
        /// </summary>
        private readonly CentralControl _centralController;

        public DelegateCommand<string> NavigateCommand { get; set; }

        public DelegateCommand ReportCommand { get; set; }

        public ObservableCollection<ReportProcessModel> Datatable {
            get => _datatable;
            set => SetProperty(ref _datatable, value);
        }

        public string SerialNumber {
            get => _serialNumber;
            set {
                SetProperty(ref _serialNumber, value);
                // The reload runs on every assignment, even when the value is unchanged, because
                // the result of SetProperty is not checked.
                OnSelectedCoreChanged();
            }
        }

        public CoreChecklistViewModel(
            IRegionManager regionManager,
            ISolmetoCalResults solmetoCalResultsService,
            ISolmetoCalLimits limitsService,
            ISolmetoCalResults resultsService,
            IReportRunner reportRunner
        ) : base(regionManager) {
            Title = "Core Checklist";
            _regionManager = regionManager;
            _solmetoCalResultsService = solmetoCalResultsService;
            _limitsService = limitsService;
            _resultsService = resultsService;
            _reportRunner = reportRunner;

            NavigateCommand = new DelegateCommand<string>(OnNavigationRequest);
            ReportCommand = new DelegateCommand(OnReportRequest);

            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();

            // Both events carry an instrument Guid and share one handler. Destroy removes both
            // subscriptions.
            EventAggregator.GetEvent<ConnectInstrumentEvent>().Subscribe(OnInstrumentConnectionStatusUpdate);
            EventAggregator.GetEvent<InstrumentDisconnectedEvent>().Subscribe(OnInstrumentConnectionStatusUpdate);

            IsActiveChanged += OnIsActiveChanged;
        }

        /// <summary>
        /// Unsubscribing before base cleanup stops a destroyed view model from updating rows when
        /// instruments connect or disconnect.
        /// </summary>
        public override void Destroy() {
            EventAggregator.GetEvent<ConnectInstrumentEvent>().Unsubscribe(OnInstrumentConnectionStatusUpdate);
            EventAggregator.GetEvent<InstrumentDisconnectedEvent>().Unsubscribe(OnInstrumentConnectionStatusUpdate);

            base.Destroy();
        }

        private void OnNavigationRequest(string route) {
            if (string.IsNullOrEmpty(route)) {
                return;
            }

            // With two or more views already in the tab region, navigation is refused with an info
            // toast. With zero or one view it proceeds.
            if(_regionManager.Regions[Constants.Regions.TabRegion].Views.ToList().Count > 1) {
                ToastNotifications.ShowInfoToast("Only one view in the checklist can be opened at one time, in additional to this check list view.  Close the opened view and try again.");
                return;
            }

            _regionManager.RequestNavigate(
                Constants.Regions.TabRegion,
                route
            );
        }

        private void OnIsActiveChanged(object sender, EventArgs e) {
            if (!IsActive) {
                return;
            }

            // LoadData runs on a thread-pool task so the UI is not blocked. It returns at once
            // when no serial number is set.
            Task.Run(LoadData);
        }

        private void OnReportRequest() {
            if (!String.IsNullOrEmpty(SerialNumber)) {
                VistaFolderBrowserDialog folderBrowserDialog = new VistaFolderBrowserDialog();
                // The dialog starts at the last folder used. Only a confirmed dialog (true) saves
                // the new folder and starts the export; cancel or null does nothing.
                folderBrowserDialog.SelectedPath = Properties.Settings.Default.ReportFolder;
                bool? successfulPath = folderBrowserDialog.ShowDialog();

                if(successfulPath == true) {
                    Properties.Settings.Default.ReportFolder = folderBrowserDialog.SelectedPath;
                    Properties.Settings.Default.Save(); // Remember the hard drive location used.
                    // The export task is not awaited, so this handler returns straight away while
                    // the PDF is built in the background.
                    Task.Run(async () => await PrintAsync(folderBrowserDialog.SelectedPath, SerialNumber));
                }
            } else {
                ToastNotifications.ShowInfoToast("Please select a core first.");
            }
        }

        private async Task PrintAsync(string folderPath, string serialNumber) {
            // The nine headers and nine column widths match, by position, the nine values each row
            // adds below.
            var headers = new List<string>() {
                "Test Type",
                "Latest Test Result",
                "Date/Time",
                "Location",
                "Instrument SN",
                "Device Version",
                "Software Version",
                "Performed Tests (Passed / Total)",
                "Report Software Version"
            };
            var colWd = new List<double>() {
                30.0,
                10.0,
                12.0,
                10.0,
                10.0,
                10.0,
                10.0,
                10.0,
                10.0
            };

            try {
                // When no core is found, no file is written and no message is shown.
                var core = await _solmetoCalResultsService.GetCore(serialNumber);

                if (core != null) {
                    var reportPathAndName = Path.Combine(folderPath,
                        "Core_" + core.SerialNumber + "_LatestTestResultSummary_" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".pdf");

                    List<List<string>> cData = new List<List<string>>();

                    // Rows come from the Datatable already loaded, so the report shows the last
                    // LoadData rather than a fresh query.
                    foreach (ReportProcessModel c in Datatable) {
                        var allrowData = new List<string>() { c.Name, c.LastTestResultStr, c.LastTestOnStr, c.LastTestAtStr, c.LastTestModuleSN,
                            c.LastTestDeviceVersion, c.TestSoftwareVersion, c.TestNumbersStr, c.ReportSoftwareVersion };

                        cData.Add(allrowData);
                    }

                    await _reportRunner.GenerateCoreLatestTestSummary(core, headers, colWd, cData, "Core " + core.SerialNumber + " Latest Test Result Summary", reportPathAndName);
                    // On the .NET Framework this opens the generated PDF with the shell's default
                    // handler for the file type.
                    System.Diagnostics.Process.Start(reportPathAndName);
                }
            } catch (Exception e) {
                // The error is shown to the user as a toast first, then rethrown wrapped with
                // context.
                ToastNotifications.ShowErrorToast($"Export error: {e.Message}");
                throw new Exception("Error printing instrument history", e);
            }
        }

        private void OnSelectedCoreChanged() {
            Task.Run(LoadData);
        }

        private async Task LoadData() {
            if (string.IsNullOrEmpty(SerialNumber)) {
                return;
            }

            try {
                // GetValues lists a numeric value once per name. Distinct keeps one entry per
                // value, so enum names that share a value produce a single row.
                var resultTypes =
                Enum.GetValues(typeof(SolmetoCalTestType))
                    .Cast<SolmetoCalTestType>().Distinct()
                    .ToList();

                // Keeps only the test types for which GetIsCoreReportableTest returns true.
                resultTypes.RemoveAll(x => x.GetIsCoreReportableTest() == false);

                var processes = new List<ReportProcessModel>();
                // Test types are queried one after another, with one GetCoreResults call each. Any
                // exception stops the load and is only logged, leaving the previous Datatable in
                // place.
                foreach (var testType in resultTypes) {
                    var route = ProcessRoutes.GetProcessRoute(testType);
                    ReportProcessModel r = await GetProcessModel(testType, SerialNumber, route);
                    processes.Add(r);
                }

                // We OrderBy here because we want our checklist display order to follow
                // what is defined in the enum. (As it is a dependency order.)
                Datatable = new ObservableCollection<ReportProcessModel>(processes.OrderBy(p => p.TestType.GetChecklistDisplayOrder()));
            } catch (Exception ex) {
                _log.Error("Error loading core checklist data", ex);
            }
        }

        private void OnInstrumentConnectionStatusUpdate(Guid instrumentId) {
            // An empty Guid is ignored, and so is an instrument with no product serial number.
            if (instrumentId == Guid.Empty) {
                return;
            }

            try {
                var instrument = _centralController.GetInstrumentSessionData(instrumentId);

                if (String.IsNullOrEmpty(instrument?.InstrumentProductInfo.InstrumentSN)) {
                    return;
                }

                // This instrument is the one we're operating on, and is connected.
                // Update the SN, and the state of the connection.
                bool instrumentConnected = instrument != null &&
                    instrument?.InstrumentConfiguration?.MgCore.InstalledSerialNumber == SerialNumber &&
                    instrument.InstrumentConnectionState == BrineTo.DataModel.ConnectionState.Connected;

                // Every row gets the same flag. It is true only when this instrument's installed
                // core matches SerialNumber and the instrument is Connected. An event for a
                // different core, or a disconnect, sets every row to false.
                foreach (var item in Datatable) {
                    item.IsInstrumentConnected = instrumentConnected;
                }
            } catch (Exception e) {
                _log.Error($"Error adding/updating instrumentId: {instrumentId}", e);
            }
        }

        public async Task<ReportProcessModel> GetProcessModel(SolmetoCalTestType testType, string serialNumber, string route) {
            var results = await _resultsService.GetCoreResults(serialNumber, testType);
            // The latest result is chosen by TimeStamp. With no results, lastTest is null: the row
            // shows not passed, a default DateTimeOffset and null version fields.
            var lastTest = results.OrderByDescending(x => x.TimeStamp).FirstOrDefault();
            var lastTestResult = lastTest?.Evaluate() == EvalResult.Pass ? true : false; // no point in showing other colors for last test, besides the green to indicate testing is done. Failures (red) we can encourage users to review on the default views instead (per test).
            var lastTestOn = lastTest?.TimeStamp ?? new DateTimeOffset();
            // The counts cover every stored result of this type. For example, three Pass results
            // out of five give a passCount of 3 and a testCount of 5.
            var testCount = results.Count;
            var passCount = 0;

            foreach (var result in results) {
                if (result.Evaluate() == EvalResult.Pass) {
                    passCount += 1;
                }
            }

            // This method reads the connection state from the active instrument. The event handler
            // instead uses the instrument named by the event.
            var activeInstrument = _centralController.GetActiveInstrument();

            var isInstrumentConnected = activeInstrument != null &&
                activeInstrument?.InstrumentConfiguration?.MgCore.InstalledSerialNumber == SerialNumber &&
                activeInstrument.InstrumentConnectionState == BrineTo.DataModel.ConnectionState.Connected;

            return new ReportProcessModel(
                testType,
                lastTestResult,
                lastTestOn,
                testCount,
                passCount,
                lastTest?.InstrumentSerialNumber,
                lastTest?.DevicesVersion.ToString(),
                lastTest?.BrineToVersion,
                BranoTroEnvironment.ApplicationVersionAndBuild,
                route,
                isInstrumentConnected
            );
        }

        public override void OnNavigatedTo(NavigationContext navigationContext) {
            // A missing parameter leaves SerialNumber as it was. A present one goes through the
            // setter, which starts a reload.
            var serialNumber = navigationContext.Parameters["serialNumber"]?.ToString();

            if (serialNumber != null) {
                SerialNumber = serialNumber;
            }

            base.OnNavigatedTo(navigationContext);
        }
    }
}
