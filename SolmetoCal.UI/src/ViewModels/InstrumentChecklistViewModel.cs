/*
 * Builds a per-test-type checklist for one instrument serial number. For each reportable test type
 * it fetches the stored results and sums up the latest result, its time and the pass and total
 * counts into a ReportProcessModel. The rows are published sorted by checklist display order.
 * Loads start on the thread pool when SerialNumber is set or the view is activated. Connect and
 * disconnect events update each row's connection flag from session data held by CentralControl;
 * Destroy removes those subscriptions. ReportCommand writes a PDF summary of the current rows into
 * a chosen folder and opens it. NavigateCommand opens a test view in the tab region.
 */
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Limits;
using SolmetoCal.DataModel.Reporting;
using SolmetoCal.DataModel.Results;
using SolmetoCal.UI.Helpers;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.Event;
using BranoTro.Common.Extensions;
using BranoTro.Common.OS;
using BranoTro.Common.UI;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using log4net;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Ookii.Dialogs.Wpf;
using Unity;
using static SolmetoCal.DataModel.Constants;

namespace SolmetoCal.UI.ViewModels
{
    public class InstrumentChecklistViewModel : BaseViewModel
    {
        private log4net.ILog _log = log4net.LogManager.GetLogger("UI");
        private string _serialNumber;
        private readonly IRegionManager _regionManager;
        private readonly ISolmetoCalResults _solmetoCalResultsService;
        private readonly ISolmetoCalLimits _limitsService;
        private readonly ISolmetoCalResults _resultsService;
        private readonly IReportRunner _reportRunner;
        private readonly CentralControl _centralController;
        /// <summary>
        /// Session data of the instrument last reported. It starts as the active instrument at
        /// construction and is replaced on every connection event with a non-empty id.
        /// GetProcessModel reads it to set the connection flag of newly built rows.
        /// </summary>
        private SessionInsData _insData;

        private ObservableCollection<ReportProcessModel> _datatable = new();
        
        public DelegateCommand<string> NavigateCommand { get; set; }
        public DelegateCommand ReportCommand { get; set; }
        public ObservableCollection<ReportProcessModel> Datatable { get => _datatable;
            set => SetProperty(ref _datatable, value); }

        public string SerialNumber
        {
            get { return _serialNumber; }
            set
            {
                SetProperty(ref _serialNumber, value);
                OnSelectedInstrumentChanged();
            }
        }

        public InstrumentChecklistViewModel(
            IRegionManager regionManager,
            ISolmetoCalResults solmetoCalResultsService,
            ISolmetoCalLimits limitsService,
            ISolmetoCalResults resultsService,
            IReportRunner reportRunner
        ) : base(regionManager)
        {
            Title = "Instrument Checklist";
            _regionManager = regionManager;
            _solmetoCalResultsService = solmetoCalResultsService;
            _limitsService = limitsService;
            _resultsService = resultsService;
            _reportRunner = reportRunner;
            NavigateCommand = new DelegateCommand<string>(OnNavigationRequest);
            ReportCommand = new DelegateCommand(OnReportRequest);
            // Taken from the global container rather than from constructor injection.
            _centralController = BranoTro.Common.UnityIoC.AppContainer.Resolve<CentralControl>();
            _insData = _centralController.GetActiveInstrument();
            // Both events use one handler, which rereads the session state to decide whether the
            // instrument is connected, so which event fired makes no difference.
            EventAggregator.GetEvent<ConnectInstrumentEvent>().Subscribe(OnInstrumentConnectionStatusUpdate);
            EventAggregator.GetEvent<InstrumentDisconnectedEvent>().Subscribe(OnInstrumentConnectionStatusUpdate);
            IsActiveChanged += OnIsActiveChanged;
        }

        public override void Destroy()
        {
            // Mirrors the constructor's subscriptions, so the event aggregator stops calling into
            // this view model once it is destroyed.
            EventAggregator.GetEvent<ConnectInstrumentEvent>().Unsubscribe(OnInstrumentConnectionStatusUpdate);
            EventAggregator.GetEvent<InstrumentDisconnectedEvent>()
    .Unsubscribe(OnInstrumentConnectionStatusUpdate);
            base.Destroy();
        }

        private void OnReportRequest()
        {
            // A report needs a chosen instrument; otherwise only a toast is shown.
            if (!string.IsNullOrEmpty(SerialNumber))
            {
                var dialog = new VistaFolderBrowserDialog();
                // Starts at the last folder used; the setting is overwritten and saved only when
                // the user confirms.
                dialog.SelectedPath = Properties.Settings.Default.ReportFolder;
                if (dialog.ShowDialog() == true)
                {
                    Properties.Settings.Default.ReportFolder = dialog.SelectedPath;
                    Properties.Settings.Default.Save();
                    // Report generation runs on a background task, so the UI returns as soon as
                    // the folder is chosen.
                    Task.Run(async () => await PrintAsync(dialog.SelectedPath, SerialNumber));
                }
            }
            else
            {
                ToastNotifications.ShowInfoToast("Please select an instrument first.", true);
            }
        }

        private async Task PrintAsync(string folderPath, string serialNumber)
        {
            // The order of these nine headers must match the order of the values in each row list
            // and of the widths in colWd.
            var headers = new List<string>
            {
                "Test Type",
                "Latest Test Result",
                "Date/Time",
                "Location",
                "Core SN",
                "Device Version",
                "Software Version",
                "Performed Tests (Passed / Total)",
                "Report Software Version"
            };

            // One width per header, in the same order; the test type column gets 30 and the others
            // 10 or 12.
            var colWd = new List<double> { 30d, 10, 12, 10, 10, 10, 10, 10, 10 };

            try
            {
                var instrument = await _solmetoCalResultsService.GetInstrument(serialNumber);

                // When no instrument is found for the serial number, no file is written and no
                // message is shown.
                if (instrument != null)
                {
                    // The yyyyMMdd-HHmmss timestamp in the name keeps repeated exports into the
                    // same folder apart, down to the second.
                    var reportPathAndName = Path.Combine(folderPath, $"Instrument_{instrument.SerialNumber}_LatestTestResultSummary_{DateTime.Now.ToString("yyyyMMdd-HHmmss")}.pdf");
                    var data = new List<List<string>>();
                    // Rows come from the table currently shown rather than a new query, so the
                    // report reflects the last completed load.
                    foreach (var row in Datatable)
                    {
                        var dr = new List<string>
                        {
                            row.Name,
                            row.LastTestResultStr,
                            row.LastTestOnStr,
                            row.LastTestAtStr,
                            row.LastTestModuleSN,
                            row.LastTestDeviceVersion,
                            row.TestSoftwareVersion,
                            row.TestNumbersStr,
                            row.ReportSoftwareVersion
                        };
                        data.Add(dr);
                    }

                    await _reportRunner.GenerateInstrumentLatestTestSummary(instrument, headers, colWd, data, $"Instrument {instrument.SerialNumber} Latest Test Result Summary", reportPathAndName);

                    Process.Start(reportPathAndName);
                }
            }
            catch (Exception ex)
            {
                // The user sees the message, and the exception is thrown again wrapped around the
                // original as its inner exception.
                ToastNotifications.ShowErrorToast($"Export error: {ex.Message}", false);
                throw new Exception($"Error printing instrument history", ex);
            }
        }

        private void OnIsActiveChanged(object sender, EventArgs e)
        {
            // Reloads only on activation, not on deactivation.
            if (!IsActive) return;
            Task.Run(LoadData);
        }

        private void OnNavigationRequest(string route)
        {
            if (string.IsNullOrEmpty(route))
            {
                return;
            }

            // A count above 1 means the checklist and one other view are already open. For
            // example, checklist plus one test view gives 2, so the request is refused with a
            // toast.
            if (_regionManager.Regions[Regions.TabRegion].Views.ToList().Count > 1)
            {
                ToastNotifications.ShowInfoToast("Only one view in the checklist can be opened at one time, in additional to this check list view.  Close the opened view and try again.", true);
            }
            else
            {
                _regionManager.RequestNavigate(Constants.Regions.TabRegion, route);
            }
        }

        private void OnSelectedInstrumentChanged()
        {
            Task.Run(LoadData);
        }

        private async Task LoadData()
        {
            if (string.IsNullOrEmpty(SerialNumber))
            {
                return;
            }

            try
            {
                // GetValues lists every enum member, and Distinct drops repeated values before
                // filtering.
                var testTypes = Enum.GetValues(typeof(SolmetoCalTestType)).Cast<SolmetoCalTestType>().Distinct().ToList();
                // Keeps only test types that belong in the instrument report.
                testTypes.RemoveAll(x => x.GetIsInstrumentReportableTest() == false);
                var processes = new List<ReportProcessModel>();

                // Types are queried one at a time, each awaited before the next.
                foreach (var testType in testTypes)
                {
                    var route = ProcessRoutes.GetProcessRoute(testType);
                    var process = await GetProcessModel(testType, SerialNumber, route);
                    processes.Add(process);
                }

                // Ordered by GetChecklistDisplayOrder rather than enum order; the whole table is
                // replaced at once.
                Datatable = new ObservableCollection<ReportProcessModel>(processes.OrderBy(p => p.TestType.GetChecklistDisplayOrder()));
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the table keeps its previous content.
                _log.Error("Error loading instrument checklist data", ex);
            }
        }

        private void OnInstrumentConnectionStatusUpdate(Guid instrumentId)
        {
            // An empty id carries no instrument and is ignored.
            if (instrumentId == Guid.Empty)
            {
                return;
            }

            try
            {
                _insData = _centralController.GetInstrumentSessionData(instrumentId);

                // With no instrument serial number the rows are left as they were, though _insData
                // has already been replaced.
                if (string.IsNullOrEmpty(_insData?.InstrumentProductInfo.InstrumentSN))
                {
                    return;
                }

                // Rows count as connected only when the session's serial number equals the one
                // shown and its state is Connected. Connecting a different instrument therefore
                // sets every row to false.
                var isConnected = _insData is not null &&
                    _insData.InstrumentProductInfo.InstrumentSN == SerialNumber &&
                    _insData.InstrumentConnectionState == BrineTo.DataModel.ConnectionState.Connected;

                foreach (var row in Datatable)
                {
                    row.IsInstrumentConnected = isConnected;
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Error adding/updating instrumentId: {instrumentId}", ex);
            }
        }

        public async Task<ReportProcessModel> GetProcessModel(SolmetoCalTestType testType, string serialNumber, string route)
        {
            var results = await _resultsService.GetResults(serialNumber, testType);
            // Latest result by timestamp, or null when the instrument has no results for this
            // type.
            var lastTest = results.OrderByDescending(x => x.TimeStamp).FirstOrDefault();
            // False both when there are no results and when the latest one does not evaluate to
            // Pass.
            var isPassed = lastTest?.Evaluate() == EvalResult.Pass;
            // Stays at the default DateTimeOffset when no test exists.
            DateTimeOffset testDateTime = default;

            if (lastTest != null)
            {
                testDateTime = lastTest.TimeStamp;
            }

            var testCounts = results.Count;
            // Counts passes across all results, e.g. 5 results of which 3 evaluate to Pass give
            // testCounts 5 and passCounts 3.
            var passCounts = 0;

            foreach (var result in results)
            {
                if (result.Evaluate() == EvalResult.Pass) passCounts++;
            }

            // Same rule as in the connection handler, applied to the current _insData and compared
            // with the SerialNumber property.
            var isInstrumentConnected = _insData is not null &&
                _insData.InstrumentProductInfo.InstrumentSN == SerialNumber &&
                _insData.InstrumentConnectionState == BrineTo.DataModel.ConnectionState.Connected;

            // Core serial number, device version and software version are null when there are no
            // results; the report version is always this application's version and build.
            var process = new ReportProcessModel(testType,
                isPassed,
                testDateTime,
                testCounts,
                passCounts,
                lastTest?.CoreSerialNumber,
                lastTest?.DevicesVersion.ToString(),
                lastTest?.BrineToVersion,
                BranoTroEnvironment.ApplicationVersionAndBuild,
                route,
                isInstrumentConnected);

            return process;
        } 

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // A missing parameter gives null through ?., which keeps the current serial number and
            // starts no reload.
            var serialNumber =  navigationContext.Parameters["serialNumber"]?.ToString();
            if (serialNumber != null)
            {
                SerialNumber = serialNumber;
            }

            base.OnNavigatedTo(navigationContext);
        }
    }

}
