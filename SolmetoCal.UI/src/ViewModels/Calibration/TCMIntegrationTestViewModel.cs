/*
 * Runs two temperature-control test protocols on a connected instrument and records their data for
 * charts, a results table and saved files. Initialisation sends an open-connection command for the
 * main and air-conditioning control devices; the reply sets up the local temperature cartridge,
 * the readiness flag and a refresh timer. Starting either test sends its protocol as inline JSON
 * to run step by step, starts polling and starts recording. Polled readings arrive by event into
 * latestTCMData, and each timer tick plots that reading and stores it under the elapsed seconds.
 * Step-completion events fill the results table, and the protocol-completion event stops polling,
 * asks for a user name and saves the result record, chart images and a CSV of the recorded data.
 */
using System;
using Unity;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;

using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.OS;
using static BranoTro.Common.UnityIoC;
using BranoTro.Common.UI;
using BranoTro.CntControl;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;

using SolmetoCal.Hardware;

using SolmetoCal.Controls;
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Results;
using SolmetoCal.UI.Extensions;
using SolmetoCal.UI.Views.Calibration;

using BrineTo.DataModel;

using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;

using Unity.Injection;
using System.Windows.Threading;
using SolmetoCal.UI.Views.Charts;
using System.Windows.Documents;

namespace SolmetoCal.UI.ViewModels.Calibration
{
    /// <summary>
    /// Runs SolmetoCal TCM (Temperature Control Module) integration tests.
    /// Start TCM monitoring
    /// Start TCM Test protocols
    /// Monitor status and display to UI
    /// </summary>
    public class TCMIntegrationTestViewModel : BaseCalibrationViewModel
    {
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Created in InitSensors on each open-device reply. Its ChannelSensors are copied into
        /// performance-test data and step snapshots, and it is closed in Destroy.
        /// </summary>
        private TemperatureCartridge temperatureCartridge;
        /// <summary>
        /// Set only by ChartLoadedCommand. SaveChartImage and Destroy dereference it, so the view
        /// must have raised its loaded command before either runs.
        /// </summary>
        private TCMIntegrationTestView _tcmIntegrationTestView;

        /// <summary>
        /// Holds the result of the cartridge's Initialize call. It gates the performance test and
        /// whether GraphTSCData plots anything.
        /// </summary>
        private bool _isSensorInit;

        #region Private fields for UI related

        /// <summary>
        /// Elapsed seconds since recording started, advanced once per tick and reset to 0 in
        /// OnStartRecording. With a 5000 ms rate the ticks give 5, 10, 15 and so on. It is the key
        /// of _currentData and, divided by 60, the x value in minutes of cartridge points.
        /// </summary>
        private double _runningTime = 0;
        private bool _isRecordingData;
        private DateTimeOffset _startingTime;
        /// <summary>
        /// Static, so it is shared by every instance of this view model. OnOpenDeviceReturn
        /// replaces it with a new, unstarted timer each time the devices open successfully.
        /// </summary>
        private static Timer _refreshTimer;
        private ObservableCollection<LineChartData> _tempChartData;
        private ObservableCollection<LineChartData> _humChartData;
        private ObservableCollection<LineChartData> _powerChartData;

        #endregion

        #region Private Fields for testing
        /// <summary>
        /// Loaded from the control-test parameter page by GetWorkflowParameters and sent as inline
        /// JSON by OnStartTECTest.
        /// </summary>
        private TemperatureControlProtocol _tcmControlTestProtocol;
        /// <summary>
        /// True from a control-test start until completion, a stop reply or a refused start.
        /// handleStepResult uses it to choose which protocol to look up the next step name in.
        /// </summary>
        private bool _isTecTestProtocolRunning;
        /// <summary>
        /// Built by GetWorkflowParameters from before, transition and after protocols. It is null
        /// when any of the three is missing.
        /// </summary>
        private TemperatureControlProtocol _tcmPerformanceTestProtocol;
        /// <summary>
        /// True while a performance test runs. It makes each tick plot and store cartridge
        /// readings, and it decides whether a refused start unclamps.
        /// </summary>
        private bool _isPerformanceTestProtocolRunning;
        /// <summary>
        /// Records which kind of test was last started. Completion and refusal do not clear it, so
        /// OnProtocolCompletionReturn can still read it to pick the result type and CSV name.
        /// </summary>
        private bool _isControlTestRun;
        /// <summary>
        /// Snapshot of the cartridge sensors taken when a step with cartridge-temperature criteria
        /// completes. It is set to null at each start, so a control test passes null to the
        /// evaluator unless such a step occurs.
        /// </summary>
        private List<ChannelSensor> _cartridgeData;
        /// <summary>
        /// Set once a stop command is sent and cleared only at the next start. While set, step
        /// completions are ignored and completion is reported as stopped and aborted.
        /// </summary>
        private bool _stoppingTest;
        #endregion

        /// <summary>
        /// Timer interval in milliseconds. OnTimedEvent divides it by 1000, so each tick adds 5
        /// seconds to _runningTime.
        /// </summary>
        private double CHART_REFRESH_RATE => 5000;

        public string ChartYAxisLabel { get; private set; } = "Temp";

        public DelegateCommand StartTECTestCommand { get; set; }
        public DelegateCommand StartPerformanceTestCommand { get; set; }
        public DelegateCommand StopTestCommand { get; set; }
        public DelegateCommand<TCMIntegrationTestView> ChartLoadedCommand { get; set; }


        #region Public Properties

        /// <summary>
        /// Private, but it raises change notifications because the Can* properties below depend on
        /// it.
        /// </summary>
        private bool IsSensorInit
        {
            get
            {
                return _isSensorInit;
            }
            set
            {
                SetProperty(ref _isSensorInit, value);
                // The Can* properties are computed, so they must be raised by hand. Otherwise the
                // commands that observe them would not re-query their enabled state.
                RaisePropertyChanged(nameof(CanRunPerformanceTest));
                RaisePropertyChanged(nameof(CanRunTECTest));
                RaisePropertyChanged(nameof(CanStopTestRun));
            }
        }

        /// <summary>
        /// A performance test also needs an initialised cartridge, while a control test does not.
        /// Both starts are disabled while recording, and stopping is enabled only while recording,
        /// so the buttons are mutually exclusive.
        /// </summary>
        public bool CanRunPerformanceTest => IsSystemInitOK && IsSensorInit && !IsRecordingData;
        public bool CanRunTECTest => IsSystemInitOK && !IsRecordingData;
        public bool CanStopTestRun => IsSystemInitOK && IsRecordingData;

        /// <summary>
        /// Set true by OnStartRecording and false by OnStopRecording. CanClose, Destroy and every
        /// tick read it.
        /// </summary>
        private bool IsRecordingData
        {
            get { return _isRecordingData; }
            set
            {
                SetProperty(ref _isRecordingData, value);
                RaisePropertyChanged(nameof(CanRunPerformanceTest));
                RaisePropertyChanged(nameof(CanRunTECTest));
                RaisePropertyChanged(nameof(CanStopTestRun));
            }
        }

        private bool _showLegendInPlot = true;
        public bool ShowLegendInPlot
        {
            get { return _showLegendInPlot; }
            set { SetProperty(ref _showLegendInPlot, value); }
        }

        private string _tempChartTitle = "Temperature Plot";
        public string TempChartTitle
        {
            get { return _tempChartTitle; }
            set { SetProperty(ref _tempChartTitle, value); }
        }

        private string _humChartTitle = "Humidity Plot";
        public string HumChartTitle
        {
            get { return _humChartTitle; }
            set { SetProperty(ref _humChartTitle, value); }
        }

        private string _powerChartTitle = "Power Plot";
        public string PowerChartTitle
        {
            get { return _powerChartTitle; }
            set { SetProperty(ref _powerChartTitle, value); }
        }

        public ObservableCollection<LineChartData> TempChartData
        {
            get
            {
                return _tempChartData;
            }
            set
            {
                // SetProperty raises a change only when the new value differs, and the graph
                // methods reassign the same collection instance on every tick. Setting null first
                // makes each assignment raise two changes, so bound charts reload even when the
                // instance is unchanged.
                SetProperty(ref _tempChartData, null);
                SetProperty(ref _tempChartData, value);
            }
        }

        public ObservableCollection<LineChartData> HumChartData
        {
            get
            {
                return _humChartData;
            }
            set
            {
                SetProperty(ref _humChartData, null);
                SetProperty(ref _humChartData, value);
            }
        }

        public ObservableCollection<LineChartData> PowerChartData
        {
            get
            {
                return _powerChartData;
            }
            set
            {
                SetProperty(ref _powerChartData, null);
                SetProperty(ref _powerChartData, value);
            }
        }

        /// <summary>
        /// Guards the three recording collections while ticks append to them and OnStartRecording
        /// replaces them.
        /// </summary>
        private object _chartDataLock = new object();
        //---------------------------------Datatable variable start here---------------------------------
        /// <summary>
        /// Data tables to store 
        /// </summary>
        private ObservableCollection<StepResults> _datatable = new ObservableCollection<StepResults>();
        /// <summary>
        /// Rows are added by handleStepResult only for steps that carry a Tag, and the table is
        /// cleared at each test start.
        /// </summary>
        public ObservableCollection<StepResults> Datatable
        {
            get { return _datatable; }
            set
            {
                SetProperty(ref _datatable, value);
            }
        }

        /// <summary>
        /// Made visible at a test start and collapsed when the run completes or ends through
        /// EndTestRun.
        /// </summary>
        private Visibility _showCurrentStep = Visibility.Collapsed;
        public Visibility ShowCurrentStep
        {
            get { return _showCurrentStep; }
            set
            {
                SetProperty(ref _showCurrentStep, value);
            }
        }

        private Visibility _showTestStatus = Visibility.Collapsed;
        public Visibility ShowTestStatus
        {
            get { return _showTestStatus; }
            set
            {
                SetProperty(ref _showTestStatus, value);
            }
        }

        private string _currentStep = "";
        public string CurrentStep
        {
            get { return _currentStep; }
            set
            {
                SetProperty(ref _currentStep, value);
            }
        }

        /// <summary>
        /// Moves through "Running", then "Completed", "Completed with deviation" or "Aborted", as
        /// set by the start, completion and end handlers.
        /// </summary>
        private string _testStatus = "To be started";
        public string TestStatus
        {
            get { return _testStatus; }
            set
            {
                SetProperty(ref _testStatus, value);
            }
        }
        private string _testResultLabel = "Test Results";
        public string TestResultLabel
        {
            get { return _testResultLabel; }
            set
            {
                SetProperty(ref _testResultLabel, value);
            }
        }        
        #endregion

        #region private variables
        /// <summary>
        /// Working collections that the graph methods append to. The chart properties point at
        /// these same instances, and OnStartRecording replaces all three so a new run starts with
        /// empty plots.
        /// </summary>
        private ObservableCollection<LineChartData> _tempRecording = new ObservableCollection<LineChartData>();
        private ObservableCollection<LineChartData> _humRecording = new ObservableCollection<LineChartData>();
        private ObservableCollection<LineChartData> _powerRecording = new ObservableCollection<LineChartData>();
        /// <summary>
        /// Recorded readings keyed by elapsed seconds. Ticks at 5, 10 and 15 seconds give three
        /// entries. It is written by ticks under _currentDataLockObj, cleared at each recording
        /// start and written to CSV at completion.
        /// </summary>
        private Dictionary<double, TCMData> _currentData = new Dictionary<double, TCMData>();
        private readonly object _currentDataLockObj = new object();
        /// <summary>
        /// Most recent polled reading, overwritten by each data event and cleared when polling
        /// starts. If no new reading arrives between two ticks, the same object is stored under
        /// both keys, and its TSCData is replaced each time.
        /// </summary>
        private TCMData latestTCMData;
        /// <summary>
        /// CSV column names taken from the first row written. It is set back to null at each
        /// recording start, so each recording writes its header once.
        /// </summary>
        private List<string> _dataHeader;
        /// <summary>
        /// Supplies the named parameter pages read by the Get* helpers and GetWorkflowParameters.
        /// </summary>
        private CalManager calManager = AppContainer.Resolve<CalManager>();
        #endregion

        public TCMIntegrationTestViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
        {
            Title = "TCM Commissioning Tests";
            _regionManager = regionManager;
            _dialogService = dialogService;
            _centralController = AppContainer.Resolve<CentralControl>();

            // ObservesCanExecute re-evaluates each command whenever the named property raises a
            // change. That is why IsSensorInit and IsRecordingData raise all three Can* names.
            StartTECTestCommand = new DelegateCommand(OnStartTECTest).ObservesCanExecute(() => CanRunTECTest);
            StartPerformanceTestCommand = new DelegateCommand(OnStartPerformanceTest).ObservesCanExecute(() => CanRunPerformanceTest);
            StopTestCommand = new DelegateCommand(OnStopTest).ObservesCanExecute(() => CanStopTestRun);
            ChartLoadedCommand = new DelegateCommand<TCMIntegrationTestView>(OnChartLoaded);

            // Every instrument reply reaches this class through these subscriptions, and Destroy
            // removes each of the seven. The handlers may run off the UI thread, which is why the
            // UI work below is posted to the dispatcher.
            _ = EventAggregator.GetEvent<TecOpenDeviceReturnEvent>().Subscribe(OnOpenDeviceReturn);
            _ = EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);
            _ = EventAggregator.GetEvent<TecDeviceDataReturnEvent>().Subscribe(OnTempDeviceDataReturn);
            _ = EventAggregator.GetEvent<TecRunProtocolStepCompletionReturnEvent>().Subscribe(OnProtocolStepCompletionReturn);
            _ = EventAggregator.GetEvent<TecRunProtocolCompletionReturnEvent>().Subscribe(OnProtocolCompletionReturn);
            _ = EventAggregator.GetEvent<TecStopProtocolReturnEvent>().Subscribe(OnStopProtocolReturn);
            _ = EventAggregator.GetEvent<TecRunProtocolReturnEvent>().Subscribe(OnRunProtocolReturn);
        }

        /// <summary>
        /// Unsubscribes first so no reply arrives during teardown. It then disposes the charts,
        /// stops the timer, stops a run in progress, closes the cartridge and finally asks the
        /// instrument to close thermal control.
        /// </summary>
        public override void Destroy()
        {
            EventAggregator.GetEvent<TecOpenDeviceReturnEvent>().Unsubscribe(OnOpenDeviceReturn);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<TecDeviceDataReturnEvent>().Unsubscribe(OnTempDeviceDataReturn);
            EventAggregator.GetEvent<TecRunProtocolStepCompletionReturnEvent>().Unsubscribe(OnProtocolStepCompletionReturn);
            EventAggregator.GetEvent<TecRunProtocolCompletionReturnEvent>().Unsubscribe(OnProtocolCompletionReturn);
            EventAggregator.GetEvent<TecStopProtocolReturnEvent>().Unsubscribe(OnStopProtocolReturn);
            EventAggregator.GetEvent<TecRunProtocolReturnEvent>().Unsubscribe(OnRunProtocolReturn);

            // Needs _tcmIntegrationTestView to have been set by ChartLoadedCommand.
            _tcmIntegrationTestView.HumChart.Dispose();
            _tcmIntegrationTestView.PowerChart.Dispose();
            _tcmIntegrationTestView.TempChart.Dispose();
            if (_refreshTimer != null)
            {
                _refreshTimer.Stop();
                _refreshTimer.Dispose();
            }

            // A run still in progress is stopped both by ending the poll and by sending the
            // protocol stop command. The stop reply can no longer arrive here because the handlers
            // were unsubscribed above.
            if (IsRecordingData)
            {
                StopPollTCM();
                OnStopTest();
            }

            if (temperatureCartridge != null)
            {
                temperatureCartridge.Close();
            }

            // Runs before base.Destroy, while IsSystemInitOK still holds its value, because
            // ResetThermalControl only sends the close command when that flag is true.
            ResetThermalControl();

            base.Destroy();
            
        }

        public override bool CanClose()
        {
            // Before a successful device open nothing can be recording, so closing is always
            // allowed.
            if (!IsSystemInitOK)//No instrrunning, can close
            {
                return true;
            }

            // After initialisation, closing is refused only while a recording is running.
            if (IsRecordingData)
            {
                ToastNotifications.ShowWarningToast("Testing is in progress.  Please wait for completion before closing.", true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks that an instrument is connected with a thermal control unit, and loads both
        /// protocols before sending the open-connection command. A missing protocol therefore stops
        /// the open command from being sent at all. The outcome arrives later as
        /// TecOpenDeviceReturnEvent, handled by OnOpenDeviceReturn.
        /// </summary>
        protected override void OnInitSystem()
        {
            try
            {
                if (SessionInsData == null || SessionInsData.InstrumentConnectionState != ConnectionState.Connected)
                {
                    ToastNotifications.ShowWarningToast("Please Connect instrument first.", true);
                    return;
                }

                LCLog.Debug("OnInitSystem");
                var tcmInfo = SessionInsData.InstrumentConfiguration.MgCore.InstalledCoreConfig.ThermalControlUnit;
                if (!tcmInfo.HasThermalControl)
                {
                    ToastNotifications.ShowWarningToast("This core configuration doesn't have thermal control.", true);
                    return;
                }

                // GetWorkflowParameters shows its own error toasts, so only a silent return is
                // needed here.
                if (!GetWorkflowParameters())
                {
                    return;
                }

                CommandMessage cmdPayload = new CommandMessage(CommandType.OPEN_CONNECTION);
                // Both device descriptors from the installed core configuration go in one list
                // under the temperature-devices key.
                cmdPayload.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.TemperatureDevicesInfo],
                        new List<TemperatureControlDevice>() { tcmInfo.MainControlDevice, tcmInfo.AirCondControlDevice });

                cmdPayload.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(cmdPayload);
            }
            catch (Exception exp)
            {
                LCLog.Error($"OnInitSystem error: {exp.Message}", exp);
            }
        }

        /// <summary>
        /// Cartridge setup runs before the success check, so the cartridge is set up even when the
        /// devices failed to open. The Can* properties still require IsSystemInitOK, so no test can
        /// start in that case.
        /// </summary>
        private void OnOpenDeviceReturn(bool bOK)
        {
            InitSensors();

            IsSystemInitOK = bOK;

            if (!IsSystemInitOK)
            {
                return;
            }

            // BeginInvoke posts the visibility change to the UI dispatcher without waiting,
            // because this handler may run on a messaging thread.
            Application.Current.Dispatcher.BeginInvoke((Action)(() => 
            {
                ShowTestStatus = Visibility.Visible;
            }));

            RaisePropertyChanged(nameof(CanRunPerformanceTest));
            RaisePropertyChanged(nameof(CanRunTECTest));
            RaisePropertyChanged(nameof(CanStopTestRun));

            // The timer is configured but not started here, and OnStartRecording starts it.
            // System.Timers.Timer raises Elapsed on thread-pool threads, which is why OnTimedEvent
            // posts its work to the dispatcher.
            _refreshTimer = new Timer(CHART_REFRESH_RATE);
            _refreshTimer.Elapsed += OnTimedEvent;
            _refreshTimer.AutoReset = true;
        }

        #region Init TempCartridge
        /// <summary>
        /// Reads the simulation flag, device number and conversion model, then creates the
        /// cartridge and initialises it. Any missing calibration or setup problems are reported as
        /// toasts. An early return leaves IsSensorInit at its previous value, which is false on
        /// first use.
        /// </summary>
        private void InitSensors()
        {
            try
            {
                LCLog.Debug("OnInitSensors");
                //get the Sensor parameters from TemperatureSensors
                var isSimulated = IsTempCartridgeSimulated();
                var niDevNum = GetNIDevNum();
                string errMsg = null;
                // Creation runs on a pool thread, and GetAwaiter().GetResult() blocks the caller
                // until it finishes. An exception from creation is rethrown unwrapped and reaches
                // the catch below.
                temperatureCartridge = Task.Run(() => //running NI cDAQ device init in another thread to avoid deadlock
                    { return TemperatureCartridge.CreateTemperatureCartridge(GetConversionModel(), isSimulated, out errMsg); }).GetAwaiter().GetResult();

                if (!string.IsNullOrEmpty(errMsg))
                {
                    ToastNotifications.ShowErrorToast(errMsg);
                    return;
                }

                // Null or empty ChannelSensors means no cartridge is attached. That is an
                // informational case, not an error.
                if ((temperatureCartridge?.ChannelSensors == null) || (temperatureCartridge?.ChannelSensors.Count == 0))
                {
                    ToastNotifications.ShowInfoToast("No temperature cartridge is connected.", true);
                    return;
                }

                // A missing calibration date only warns, and initialisation still goes ahead.
                if (temperatureCartridge.LastCalibrated == null)
                {
                    ToastNotifications.ShowWarningToast("The connected temperature cartridge was not calibrated.", true);
                }
                IsSensorInit = temperatureCartridge.Initialize(isSimulated, niDevNum);

                if (IsSensorInit)
                {
                    // VerifySetup runs only after a successful Initialize. A non-empty reason is
                    // shown as a warning and does not change IsSensorInit.
                    temperatureCartridge.VerifySetup(out string reason);
                    if (!string.IsNullOrEmpty(reason))
                    {
                        ToastNotifications.ShowWarningToast(reason, true);
                    }
                }
                else
                {
                    LCLog.Debug($"Init cartridge {temperatureCartridge.ID}: Failed.\n");
                }
            }
            catch (Exception exp)
            {
                LCLog.Error($"OnInitSensors error: {exp}", exp);
                // If the exception came after Initialize had already succeeded, such as from
                // VerifySetup, it is only logged and no error toast appears.
                if (!IsSensorInit)
                {
                    ToastNotifications.ShowErrorToast("Sensor initialization error: " + exp.Message);
                }
            }
        }

        /// <summary>
        /// Defaults to true, meaning simulated, when the TemperatureSensors page is empty or cannot
        /// be read. A missing key or an unparsable value throws, is caught, and also yields true.
        /// bool.Parse ignores case, so "False" and "false" both give false.
        /// </summary>
        private bool IsTempCartridgeSimulated()
        {
            bool retVal = true;
            try
            {
                var parameters = calManager.LoadPageParameters("TemperatureSensors");

                if (parameters.Any())
                {
                    retVal = bool.Parse(parameters["simulateTemperatureSensors"]);
                }
                return retVal;
            }
            catch (Exception e)
            {
                LCLog.Error($"UpdateParameters : error occured while reading configure file: {e}");
                return retVal;
            }
        }

        /// <summary>
        /// Defaults to "Dev1" when the page is empty. A missing key throws KeyNotFoundException,
        /// which is caught and keeps the default.
        /// </summary>
        private string GetNIDevNum()
        {
            string retVal = "Dev1";
            try
            {
                var parameters = calManager.LoadPageParameters("TemperatureSensors");

                if (parameters.Any())
                {
                    retVal = parameters["niDevNum"];
                }
            }
            catch (Exception e)
            {
                LCLog.Error($"UpdateParameters : error occured while reading configure file: {e}");
            }
            return retVal;
        }

        /// <summary>
        /// Defaults to LabView. Enum.Parse here is case-sensitive, so a name that does not exactly
        /// match a ConversionModel member throws, is caught and keeps the default.
        /// </summary>
        private ConversionModel GetConversionModel()
        {
            ConversionModel retVal = ConversionModel.LabView;
            try
            {
                var parameters = calManager.LoadPageParameters("TemperatureSensors");

                if (parameters.Any())
                {
                    retVal = (ConversionModel)Enum.Parse(typeof(ConversionModel), parameters["conversionModel"]);
                }
            }
            catch (Exception e)
            {
                LCLog.Error($"UpdateParameters : error occured while reading configure file: {e}");
            }
            return retVal;
        }
        #endregion

        #region Testing public functions
        /// <summary>
        /// Builds the performance protocol as the before steps, then the transition steps up to and
        /// including the first step marked ThermalReadyWhenStepComplete, then the after steps. With
        /// before [B1], transition [T1, T2(ready), T3] and after [A1], the result is [B1, T1, T2,
        /// A1]. The control protocol is loaded separately. Both loads are attempted so both error
        /// toasts can show, and the method returns false if either protocol is null or anything
        /// throws.
        /// </summary>
        private bool GetWorkflowParameters()
        {
            bool retVal = true;
            try
            {
                //check that we have the correct files
                var parameters = calManager.LoadPageParameters("TCMPerformanceTestParameters");

                // Cleared first so a failed reload cannot leave the protocol from an earlier
                // initialisation in place.
                _tcmPerformanceTestProtocol = null;
                TemperatureControlProtocol beforeProtocol = null, transitionProtocol = null, afterProtocol = null;
                string fname = null;
                if (parameters.Any())
                {
                    fname = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.Protocol, parameters["BeforeProtocolFileName"]);
                }
                // A configured name whose file is missing leaves the protocol null, which the
                // check below reports.
                if (!string.IsNullOrEmpty(fname) && System.IO.File.Exists(fname))
                {
                    beforeProtocol = Serialization.FromJsonFile<TemperatureControlProtocol>(fname);
                }

                fname = null;
                if (parameters.Any())
                {
                    fname = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.Protocol, parameters["AfterProtocolFileName"]);
                }
                if (!string.IsNullOrEmpty(fname) && System.IO.File.Exists(fname))
                {
                    afterProtocol = Serialization.FromJsonFile<TemperatureControlProtocol>(fname);
                }

                if (parameters.Any())
                {
                    // An unknown temperature name throws here. The outer catch then returns false,
                    // and the control protocol is not loaded on that call.
                    Temperature testProtocolTemperature = (Temperature)Enum.Parse(typeof(Temperature), parameters["TestProtocolTemperature"]);
                    // The transition protocol comes from the instrument's installed incubation
                    // temperatures, not from a file. The first entry whose ProtocolTemperature
                    // matches is used.
                    transitionProtocol = SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledCoreConfig?.ThermalControlUnit?.IncubationTemperatures?.FirstOrDefault(x => x.ProtocolTemperature == testProtocolTemperature)?.ControlProtocol;
                    if (beforeProtocol != null && afterProtocol != null && transitionProtocol != null)
                    {
                        // The deserialized before protocol is renamed and extended in place. It is
                        // freshly read on each call, so earlier calls are unaffected.
                        _tcmPerformanceTestProtocol = beforeProtocol;
                        _tcmPerformanceTestProtocol.UpdateName("TCM Performance Test Protocol");
                        foreach (ThermalStep ts in transitionProtocol.ThermalSteps)
                        {
                            _tcmPerformanceTestProtocol.ThermalSteps.Add(ts);
                            if (ts.ThermalReadyWhenStepComplete)
                            {
                                break;
                            }
                        }
                        _tcmPerformanceTestProtocol.ThermalSteps.AddRange(afterProtocol.ThermalSteps);

                    }
                }
                if (_tcmPerformanceTestProtocol == null)
                {
                    ToastNotifications.ShowErrorToast("Get Performance Test Protocol Error.  Check running.xml in the ProgramData folder.");
                    retVal = false;
                }

                parameters = calManager.LoadPageParameters("TCMControlTestParameters");
                _tcmControlTestProtocol = null;
                fname = null;
                if (parameters.Any())
                {
                    fname = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.Protocol, parameters["ProtocolFileName"]);
                }
                if (!string.IsNullOrEmpty(fname) && System.IO.File.Exists(fname))
                {
                    _tcmControlTestProtocol = Serialization.FromJsonFile<TemperatureControlProtocol>(fname);
                }
                if (_tcmControlTestProtocol == null)
                {
                    ToastNotifications.ShowErrorToast("Get Control Test Protocol Error. Check running.xml in the ProgramData folder.");
                    retVal = false;
                }
            }
            catch (Exception e)
            {
                LCLog.Error($"GetWorkflowParameters Error: {e}");
                ToastNotifications.ShowErrorToast($"GetWorkflowParameters Error: {e}");
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Resets the results table, run flags and cartridge snapshot. It then sends the control
        /// protocol and starts recording. Progress arrives later through the step-completion,
        /// completion, stop and start-reply handlers.
        /// </summary>
        private void OnStartTECTest()
        {
            Datatable.Clear();

            _isTecTestProtocolRunning = true;
            _isPerformanceTestProtocolRunning = false;
            _isControlTestRun = true;
            _stoppingTest = false;
            _cartridgeData = null;

            TestResultLabel = "TCM Control Test Results";
            TestStatus = "Running";
            ShowCurrentStep = Visibility.Visible;
            // Shows the first step as current, and handleStepResult moves this forward as each
            // step completes. An empty step list would throw here.
            CurrentStep = _tcmControlTestProtocol.ThermalSteps[0].Name;
            CommandMessage cmdPayload = new CommandMessage(CommandType.RUN_TEMPERATURE_CONTROL_PROTOCOL);
            // INLINE means the protocol travels as JSON in the command. The step-wise flag "True"
            // makes per-step completion events arrive, and those drive the results table.
            cmdPayload.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureProtocolTypeApiKey], TemperatureProtocolType.INLINE.ToString()); //i.e. a new protocol in json format
            cmdPayload.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureProtocolRunStepWiseApiKey], "True");
            cmdPayload.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureProtocolStringApiKey], Serialization.ToJson(_tcmControlTestProtocol));

            cmdPayload.TargetIPAddress = SessionInsData.IPAddress;

            _centralController.SendToInstrument(cmdPayload);

            // Recording starts right after the command is sent. If the instrument refuses the
            // start, OnRunProtocolReturn ends the run through EndTestRun.
            OnStartRecording();
        }

        /// <summary>
        /// Needs the user's confirmation that the cartridge is inserted, and does nothing if it is
        /// declined. Unlike the control test, it clamps before sending the protocol. Unclamping
        /// happens at completion or when the start is refused.
        /// </summary>
        private void OnStartPerformanceTest()
        {
            if (!_dialogService.ShowYesNoDialog("The temperature cartridge must be inserted.  Continue?", "TCM Performance Test", MessageBoxImage.None))
            {
                return;
            }

            Datatable.Clear();

            _isTecTestProtocolRunning = false;
            _isPerformanceTestProtocolRunning = true;
            _isControlTestRun = false;

            _stoppingTest = false;

            _cartridgeData = null;

            TestResultLabel = "TCM Performance Test Results";
            TestStatus = "Running";
            ShowCurrentStep = Visibility.Visible;
            CurrentStep = _tcmPerformanceTestProtocol.ThermalSteps[0].Name;

            // Clamping happens before the run command is sent, so the protocol does not start
            // unclamped.
            _calibrationManager.OnClamp();

            CommandMessage cmdPayload = new CommandMessage(CommandType.RUN_TEMPERATURE_CONTROL_PROTOCOL);
            cmdPayload.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureProtocolTypeApiKey], TemperatureProtocolType.INLINE.ToString()); //i.e. a new protocol in json format
            cmdPayload.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureProtocolRunStepWiseApiKey], "True");
            cmdPayload.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureProtocolStringApiKey], Serialization.ToJson(_tcmPerformanceTestProtocol));

            cmdPayload.TargetIPAddress = SessionInsData.IPAddress;

            _centralController.SendToInstrument(cmdPayload);

            OnStartRecording();
        }

        /// <summary>
        /// Only requests a stop, and the run ends when the stop reply reaches OnStopProtocolReturn
        /// or the completion event arrives. The flag is set after sending, so step results still
        /// pending from before the request may still be shown.
        /// </summary>
        private void OnStopTest()
        {
            CommandMessage cmdPayload = new CommandMessage(CommandType.STOP_TEMPERATURE_CONTROL_PROTOCOL);
            cmdPayload.TargetIPAddress = SessionInsData.IPAddress;
            _centralController.SendToInstrument(cmdPayload);
            _stoppingTest = true;
            ToastNotifications.ShowInfoToast("Stopping test...");
        }

        /// <summary>
        /// Clears latestTCMData so the first ticks cannot store a reading left from an earlier run.
        /// Readings then arrive through TecDeviceDataReturnEvent into OnTempDeviceDataReturn.
        /// </summary>
        private void StartPollTCM()
        {
            if (SessionInsData == null)
            {
                ToastNotifications.ShowErrorToast("No connected instrument to start polling.");
                return;
            }

            latestTCMData = null;
            LCLog.Debug("StartPollObjectTemp");
            CommandMessage cmdPayload = new CommandMessage(CommandType.POLL_TEMP);
            cmdPayload.TargetIPAddress = SessionInsData.IPAddress;
            _centralController.SendToInstrument(cmdPayload);
        }

        private void StopPollTCM()
        {
            if (SessionInsData == null)
            {
                ToastNotifications.ShowErrorToast("No connected instrument for stop polling.");
                return;
            }

            LCLog.Debug("StopPollObjectTemp");
            CommandMessage cmdPayload = new CommandMessage(CommandType.STOP_POLL_TEMP);
            cmdPayload.TargetIPAddress = SessionInsData.IPAddress;
            _centralController.SendToInstrument(cmdPayload);
        }

        #endregion

        #region Communication with Instrument
        /// <summary>
        /// Writes one CSV row per recorded reading, named after the recording start time and the
        /// test kind. The file is opened in append mode, so a file that already exists with that
        /// name is extended. For a performance test, entries without cartridge readings are
        /// skipped. Each row is the time key followed by the reading's values. A key of 10 with
        /// values {a: 21.5, b: 3} gives "10,21.5,3".
        /// </summary>
        private async Task SaveDataAsync(Dictionary<double, TCMData> data, string outputPath, bool is_control_test)
        {
            var dataLine = new List<double>();

            string filename = _startingTime.ToString(Constants.ImageFolderDateTimeFormat) + " - TCM Performance Test Data.csv";
            if (is_control_test)
            {
                filename = _startingTime.ToString(Constants.ImageFolderDateTimeFormat) + " - TCM Control Test Data.csv";
            }
            using (StreamWriter writer = new StreamWriter(Path.Combine(outputPath, filename), append: true, encoding: Encoding.UTF8))
            {
                foreach (var kvp in data)
                {
                    if (!is_control_test)
                    {
                        if (kvp.Value?.TSCData == null)
                        {
                            continue;
                        }
                        if (kvp.Value?.TSCData.Count < 1)
                        {
                            continue;
                        }
                    }
                    var allData = kvp.Value.GetAllDataDict();
                    // The header comes from the first row written, so later rows line up with it
                    // only while GetAllDataDict returns the same keys in the same order.
                    if (_dataHeader == null)
                    {
                        _dataHeader = new List<string>();
                        _dataHeader.Add("Time");
                        _dataHeader.AddRange(allData.Keys.ToList());
                        await writer.WriteLineAsync(string.Join(",", _dataHeader));
                    }
                    dataLine.Add(kvp.Key);
                    dataLine.AddRange(allData.Values.ToList());
                    // Invariant culture keeps the decimal point as '.' on every locale, so values
                    // never contain the comma used as the field separator.
                    await writer.WriteLineAsync(string.Join(",", dataLine.Select(v => v.ToString(CultureInfo.InvariantCulture))));
                    dataLine.Clear();
                }
            }
            LCLog.Info("Finished saving data");
        }
        #endregion

        protected override void OnHomeAll()
        {
        }

        protected override void OnLiveImage()
        {
        }

        protected override void OnAutoFocus()
        {
        }

        /// <summary>
        /// Called through ChartLoadedCommand when the view's charts load. It stores the view for
        /// image export and disposal.
        /// </summary>
        private void OnChartLoaded(TCMIntegrationTestView view)
        {
            _tcmIntegrationTestView = view;
        }

        /// <summary>
        /// Item1 false means the instrument failed to read the module. The test is then stopped and
        /// the current reading is kept unchanged.
        /// </summary>
        private void OnTempDeviceDataReturn((bool, TCMData) data)
        {
            if (data.Item1 == false)
            {
                OnStopTest();
                LCLog.Error("OnTempDeviceDataReturn error");
                ToastNotifications.ShowErrorToast("Error reading core temp data, and test stopped.");
                return;
            }
            LCLog.Debug("OnTempDeviceDataReturn");

            // Same lock as the tick that reads latestTCMData, so a reading is never swapped while
            // a tick is graphing or storing it.
            lock (_currentDataLockObj)
            {
                latestTCMData = data.Item2;
            }
        }

        /// <summary>
        /// Runs on the UI thread through the step-completion handler. It evaluates the finished
        /// step, advances the displayed step name, adds a row for tagged steps and stops the run if
        /// a failed step requires it.
        /// </summary>
        private void handleStepResult(ExecutedThermalStep stepResult)
        {
            StepResults opStepResult = null;
            string stepReason = null;
            // A step judged on cartridge temperature needs the cartridge readings taken at its
            // completion. That snapshot stays in _cartridgeData for later steps and for the
            // performance result.
            if (stepResult?.ModelStep?.PerformanceCriteria?.Type == PerformanceType.CartridgeTemperature)
            {
                _cartridgeData = ChannelSensor.CopyList(temperatureCartridge.ChannelSensors);
            }
            bool testPassed = ThermalPerformanceEvaluator.Evaluate(stepResult, _cartridgeData, out stepReason);
            string testResult = testPassed ? "Pass" : "Fail";

            ThermalStep currentStep = null;
            if (_isTecTestProtocolRunning)
            {
                // The next step is found by the completed step's name. With steps [S0, S1, S2],
                // finishing S1 gives index 1 and shows S2. Finishing S2 gives index 2, which is
                // not below 2, so the display stays unchanged. FindIndex returns the first match,
                // so a repeated name always resolves to its first occurrence.
                int i = _tcmControlTestProtocol.ThermalSteps.FindIndex(x => x.Name == stepResult.ModelStep.Name);
                if (i >= 0 && i < (_tcmControlTestProtocol.ThermalSteps.Count - 1))
                {
                    currentStep = _tcmControlTestProtocol.ThermalSteps[i + 1];
                }
            }
            else
            {
                int i = _tcmPerformanceTestProtocol.ThermalSteps.FindIndex(x => x.Name == stepResult.ModelStep.Name);
                if (i >= 0 && i < (_tcmPerformanceTestProtocol.ThermalSteps.Count - 1))
                {
                    currentStep = _tcmPerformanceTestProtocol.ThermalSteps[i + 1];
                }
            }

            if (currentStep != null)
            {
                CurrentStep = currentStep.Name;
            }

            // Only tagged steps appear in the results table, though every completed step gets a
            // toast.
            if (stepResult.ModelStep.Tag != null)
            {
                opStepResult = new StepResults(stepResult.ModelStep.Tag, stepResult.ModelStep.Name, stepReason, testResult);
            }

            ToastNotifications.ShowInfoToast($"Test Protocol Step {stepResult.ModelStep.Name} is completed.");

            if (opStepResult != null)
            {
                Datatable.Add(opStepResult);
            }

            // Sends the stop request only when the step failed and the step itself asks for the
            // protocol to stop on failure.
            if (testPassed == false && stepResult.ModelStep.StopProtocolIfStepFailed)
            {
                OnStopTest();                
            }
        }

        /// <summary>
        /// Once a stop has been requested, further step results are dropped. Otherwise the result
        /// is handled on the UI dispatcher at Render priority, since it updates bound properties.
        /// </summary>
        private void OnProtocolStepCompletionReturn((bool, ExecutedThermalStep, List<ExecutedThermalStep>) data)
        {
            if (_stoppingTest)
            {
                return;
            }
            Application.Current.Dispatcher.BeginInvoke(
            (Action)delegate
            {
                handleStepResult(data.Item2);
            }, priority: DispatcherPriority.Render);
        }

        /// <summary>
        /// Reads the test kind and clears the run flags at once, on the calling thread. Unclamping
        /// runs for both test kinds. Reporting, status, stopping the recording, the user prompt and
        /// saving are then posted to the UI dispatcher.
        /// </summary>
        private void OnProtocolCompletionReturn((bool, ExecutedTemperatureControlProtocol) data)
        {
            bool is_control_test = _isControlTestRun;
            _isTecTestProtocolRunning = false;
            _isPerformanceTestProtocolRunning = false;
            _calibrationManager.OnUnclamp();
            Application.Current.Dispatcher.BeginInvoke(
            (Action)delegate
            {
                // The message is chosen in this order: a requested stop, then completed without
                // error, then not completed, and otherwise completed with error flags, reported as
                // a deviation.
                string testCompleteMsg = "Test Protocol didn't complete";
                if (_stoppingTest)
                {
                    testCompleteMsg = "Test Protocol stopped";
                }
                else if (data.Item2.IsCompleted && data.Item2.NoError)
                {
                    testCompleteMsg = "Test Protocol successfully completed.";
                }
                else if (!data.Item2.IsCompleted)
                {
                    testCompleteMsg = "Test Protocol aborted due to error.";
                }
                else //!data.Item2.NoError
                {
                    testCompleteMsg = "Test Protocol completed with deviation.";
                }

                // Only "aborted due to error" contains the lowercase word "error", so it is the
                // only message shown as an error toast.
                if (testCompleteMsg.Contains("error"))
                {
                    ToastNotifications.ShowErrorToast(testCompleteMsg);
                }
                else
                {
                    ToastNotifications.ShowInfoToast(testCompleteMsg);
                }

                // A missing or incomplete protocol and a requested stop all count as aborted,
                // whichever message was shown above.
                if (_stoppingTest || data.Item2?.IsCompleted != true)
                {
                    TestStatus = "Aborted";
                }
                else if (data.Item2.IsCompleted && data.Item2.NoError)
                {
                    TestStatus = "Completed";
                }
                else if (data.Item2.IsCompleted && !data.Item2.NoError)
                {
                    TestStatus = "Completed with deviation";
                }
                ShowCurrentStep = Visibility.Collapsed;
                // Polling and recording stop before the user prompt, so no ticks add data while
                // the dialog is open.
                StopPollTCM();
                OnStopRecording();
                string inputUser, inputNotes;
                string outputPath = "";
                if (is_control_test)
                {
                    var result = new TCMControlTestResults(SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                    SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                    SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                    SessionInsData?.InstrumentProductInfo?.SoftwareVersion, "", "", data.Item2);

                    // If the user cancels the prompt, the method returns here, so neither the
                    // result, the chart images nor the CSV are saved.
                    if (!TryGetUsernameFromPopup(out inputUser, out inputNotes,
                        message: $"{testCompleteMsg}\nTest results = {result.Evaluate()}",
                        title: "TCM Control Test", false, true, result.Evaluate() == EvalResult.Fail))
                    {
                        return;
                    }

                    var showLegend = ShowLegendInPlot;
                    ShowLegendInPlot = true;//to include the legend in the Chart Image
                    // The result's relative path decides the folder under the application history
                    // location. The images and the CSV below both go there.
                    outputPath = CreateOutputFile(result.TestRelativePath);
                    result.ImageNames = SaveChartImage(outputPath);
                    result.Username = inputUser;
                    result.Notes = inputNotes;
                    SolmetoCalResults.AddOrUpdate(result);
                    ToastNotifications.ShowInfoToast("TCM Control Test result saved.\nDetailed data can be found in: " + outputPath);
                    ShowLegendInPlot = showLegend;
                }
                else
                {
                    var result = new TCMPerformanceTestResults(SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                    SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                    SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                    SessionInsData?.InstrumentProductInfo?.SoftwareVersion, "", "", new TCMPerformanceTestData(data.Item2, _cartridgeData));

                    if (!TryGetUsernameFromPopup(out inputUser, out inputNotes,
                        message: $"{testCompleteMsg}\nTest results = {result.Evaluate()}",
                        title: "TCM Performance Test", false, true, result.Evaluate() == EvalResult.Fail))
                    {
                        return;
                    }
                    var showLegend = ShowLegendInPlot;
                    ShowLegendInPlot = true;//to include the legend in the Chart Image
                    outputPath = CreateOutputFile(result.TestRelativePath);
                    result.ImageNames = SaveChartImage(outputPath);
                    result.Username = inputUser;
                    result.Notes = inputNotes;
                    SolmetoCalResults.AddOrUpdate(result);
                    ToastNotifications.ShowInfoToast("TCM Performance Test result saved.\nDetailed data can be found in: " + outputPath);
                    ShowLegendInPlot = showLegend;
                }

                // CSV data is written only when at least one tick stored a reading. It goes into
                // the same folder as the result, or into "" if the prompt branch never set
                // outputPath.
                if (_currentData.Any())
                {
                    SaveDataAsync(_currentData, outputPath, is_control_test).Await();
                }

            }, priority: DispatcherPriority.Render);         
        }

        /// <summary>
        /// The start reply: only a refusal (failed, no end state) is handled here; it ends the run as a stop does.
        /// </summary>
        private void OnRunProtocolReturn((bool, bool?) data)
        {
            // Continues only when Item1 is false, Item2 is null and a run flag is still set. For
            // example, (false, null) during a running test is handled, while (false, true) or a
            // reply after completion is ignored.
            if (data.Item1 || data.Item2.HasValue || !(_isTecTestProtocolRunning || _isPerformanceTestProtocolRunning))
            {
                return;
            }
            // Only the performance test clamps, so only it needs unclamping here.
            if (_isPerformanceTestProtocolRunning)
            {
                _calibrationManager.OnUnclamp();
            }
            ToastNotifications.ShowErrorToast("Test Protocol failed to start.");
            EndTestRun();
        }

        /// <summary>
        /// Either outcome ends the run locally. Results are not saved here, since saving happens
        /// only in the completion handler.
        /// </summary>
        private void OnStopProtocolReturn(bool rtn)
        {
            if (rtn)
            {
                ToastNotifications.ShowInfoToast("Test Protocol stopped.");
            }
            else
            {
                ToastNotifications.ShowWarningToast("Error while stopping Test Protocol.");
            }
            EndTestRun();
        }

        /// <summary>
        /// Shared ending for a stop reply and a refused start. It leaves _stoppingTest as it is, so
        /// later step events stay ignored until the next start.
        /// </summary>
        private void EndTestRun()
        {
            TestStatus = "Aborted";
            ShowCurrentStep = Visibility.Collapsed;
            _isTecTestProtocolRunning = false;
            _isPerformanceTestProtocolRunning = false;
            StopPollTCM();
            OnStopRecording();           
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread, so the work is posted to the UI dispatcher. Each
        /// tick advances the elapsed time, plots the cartridge for a performance test, and plots
        /// and stores the latest module reading under the new time key. Exceptions are logged so
        /// one bad tick does not stop later ones.
        /// </summary>
        private void OnTimedEvent(object sender, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(
            (Action)delegate
            {
                try
                {
                    // The time advances even when nothing is stored. Recording reset it to 0, so
                    // the first stored key is 5, then 10, and so on.
                    _runningTime += CHART_REFRESH_RATE / 1000;
                    if (IsRecordingData)
                    {
                        if (_isPerformanceTestProtocolRunning)
                        {
                            GraphTSCData();
                        }
                        lock (_currentDataLockObj)
                        {
                            // Graphing runs even when the reading is null, because
                            // GraphTECDeviceData returns early in that case.
                            GraphTECDeviceData(latestTCMData);
                            if (latestTCMData != null)
                            {
                                // Only performance-test readings carry cartridge data. A
                                // control-test reading is given null, so SaveDataAsync's cartridge
                                // filter applies only to performance runs.
                                if (_isPerformanceTestProtocolRunning)
                                {
                                    latestTCMData.TSCData = ChannelSensor.CopyList(temperatureCartridge.ChannelSensors);
                                }
                                else
                                {
                                    latestTCMData.TSCData = null;
                                }
                                _currentData[_runningTime] = latestTCMData;
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    LCLog.Error("OnTimedEvent error: " + exp.Message, exp);
                }
            }, priority: DispatcherPriority.Render);
        }

        #region Recording
        /// <summary>
        /// Adds one point per temperature or humidity channel of the cartridge, at the current
        /// elapsed time in minutes. At 15 seconds the x value is 0.25. Other sensor types are
        /// ignored, and a chart property is reassigned only when its kind of data was added.
        /// </summary>
        private void GraphTSCData()
        {
            
            if (!IsSensorInit)
            {
                return;
            }
            bool hasTempData = false;
            bool hasHumData = false;
            lock (_chartDataLock) //add
            {
                foreach (ChannelSensor ch in temperatureCartridge.GetSensorReadings())
                {
                    switch (ch.Type)
                    {
                        case BrineTo.DataModel.SensorType.Temperature:
                            _tempRecording.Add(new LineChartData($"{ch.Label}", _runningTime / 60, ch.ConvertedValue, ch.DisplayColor, ch.DisplayMarkerShape, ch.DisplayMarkerSize));
                            hasTempData = true;
                            break;
                        case BrineTo.DataModel.SensorType.Humidity:
                            _humRecording.Add(new LineChartData($"{ch.Label}", _runningTime / 60, ch.ConvertedValue, ch.DisplayColor, ch.DisplayMarkerShape, ch.DisplayMarkerSize));//add to queue
                            hasHumData = true;
                            break;
                    }
                }

                if (hasHumData)
                    HumChartData = _humRecording;

                if (hasTempData)
                    TempChartData = _tempRecording;
            }
        }

        /// <summary>
        /// Adds the set point, object and sink temperatures and the power for both main channels,
        /// and for the air-conditioning device when present, plus any additional sensors. Main
        /// device arrays must hold at least two entries and air-conditioning arrays at least one.
        /// The x value is the reading's own timestamp minus the start, in minutes.
        /// </summary>
        private void GraphTECDeviceData(TCMData tempData)
        {
            if (tempData == null)
            {
                return;
            }
            // This uses the reading's timestamp rather than _runningTime, so device points and
            // cartridge points follow different clocks.
            var timespan = tempData.Timestamp - _startingTime;
            var time = (double)timespan.TotalMinutes;

            lock (_chartDataLock) //add
            {
                _tempRecording.Add(new LineChartData("Main CH1 Set Point", time, tempData.MainDeviceData.TargetObjectTemperature[0], Constants.SetPointColor,
                                                            Constants.MainCH1MarkerShape, Constants.MainCH1MarkerSize));
                _tempRecording.Add(new LineChartData("Main CH1 Object", time, tempData.MainDeviceData.ObjectTemperature[0], Constants.ObjectColor,
                                                            Constants.MainCH1MarkerShape, Constants.MainCH1MarkerSize));
                _tempRecording.Add(new LineChartData("Main CH1 Sink", time, tempData.MainDeviceData.SinkTemperature[0], Constants.SinkColor,
                                                            Constants.MainCH1MarkerShape, Constants.MainCH1MarkerSize));
                // Power is output current times output voltage. A current of 2 and a voltage of 12
                // give a point at 24.
                _powerRecording.Add(new LineChartData("Main CH1", time, tempData.MainDeviceData.OutputCurrent[0] * tempData.MainDeviceData.OutputVoltage[0]));

                _tempRecording.Add(new LineChartData("Main CH2 Set Point", time, tempData.MainDeviceData.TargetObjectTemperature[1], Constants.SetPointColor,
                                                            Constants.MainCH2MarkerShape, Constants.MainCH2MarkerSize));
                _tempRecording.Add(new LineChartData("Main CH2 Object", time, tempData.MainDeviceData.ObjectTemperature[1], Constants.ObjectColor,
                                                            Constants.MainCH2MarkerShape, Constants.MainCH2MarkerSize));
                _tempRecording.Add(new LineChartData("Main CH2 Sink", time, tempData.MainDeviceData.SinkTemperature[1], Constants.SinkColor,
                                                            Constants.MainCH2MarkerShape, Constants.MainCH2MarkerSize));
                _powerRecording.Add(new LineChartData("Main CH2", time, tempData.MainDeviceData.OutputCurrent[1] * tempData.MainDeviceData.OutputVoltage[1]));

                if (tempData.AirCondDeviceData != null)
                {
                    _tempRecording.Add(new LineChartData("AirCond Set Point", time, tempData.AirCondDeviceData.TargetObjectTemperature[0], Constants.SetPointColor,
                                                            Constants.ACMarkerShape, Constants.ACMarkerSize));
                    _tempRecording.Add(new LineChartData("AirCond Object", time, tempData.AirCondDeviceData.ObjectTemperature[0], Constants.ObjectColor,
                                                            Constants.ACMarkerShape, Constants.ACMarkerSize));
                    _tempRecording.Add(new LineChartData("AirCond Sink", time, tempData.AirCondDeviceData.SinkTemperature[0], Constants.SinkColor,
                                                            Constants.ACMarkerShape, Constants.ACMarkerSize));
                    _powerRecording.Add(new LineChartData("AirCond", time, tempData.AirCondDeviceData.OutputCurrent[0] * tempData.AirCondDeviceData.OutputVoltage[0]));
                }

                // Extra sensors are routed to the temperature or humidity chart by their type. Any
                // other type is dropped.
                foreach (var kvp in tempData.AdditionalSensors)
                {
                    (string name, BrineTo.DataModel.SensorType type, float value) = (kvp.Key, kvp.Value.Item1, kvp.Value.Item2);
                    switch (type)
                    {
                        case BrineTo.DataModel.SensorType.Temperature:
                            _tempRecording.Add(new LineChartData($"{name}", time, value));
                            break;
                        case BrineTo.DataModel.SensorType.Humidity:
                            _humRecording.Add(new LineChartData($"{name}", time, value));
                            break;
                    }
                }
                // All three chart properties are reassigned on every call, even when the
                // air-conditioning and extra-sensor blocks added nothing.
                TempChartData = _tempRecording;
                HumChartData = _humRecording;
                PowerChartData = _powerRecording;
            }

        }

        /// <summary>
        /// Sets the recording flag and starts polling. It then stamps the start time used for
        /// titles, device x values and the CSV name, swaps in empty chart collections, clears the
        /// header and stored data, and starts the timer. If anything fails, it stops polling and
        /// the timer and reports the error in a dialog.
        /// </summary>
        private void OnStartRecording()
        {
            try
            {
                LCLog.Debug("OnStartRecording");
                IsRecordingData = true;
                StartPollTCM();
                _startingTime = DateTimeOffset.Now;
                TempChartTitle = $"Temperature Plot ({_startingTime.ToString(Constants.SolmetoCalDateTimeFormat)})";
                HumChartTitle = $"Humidity Plot ({_startingTime.ToString(Constants.SolmetoCalDateTimeFormat)})";
                PowerChartTitle = $"Power Plot ({_startingTime.ToString(Constants.SolmetoCalDateTimeFormat)})";

                lock (_chartDataLock)
                {
                    _tempRecording = new ObservableCollection<LineChartData>();
                    _humRecording = new ObservableCollection<LineChartData>();
                    _powerRecording = new ObservableCollection<LineChartData>();
                    TempChartData = _tempRecording;
                    HumChartData = _humRecording;
                    PowerChartData = _powerRecording;
                }

                // Dropping the header makes the next save write a fresh header line for this
                // recording.
                if (_dataHeader != null)
                {
                    _dataHeader.Clear();
                    _dataHeader = null;
                }
                _runningTime = 0;
                lock (_currentDataLockObj)
                {
                    _currentData.Clear();
                }
                // Requires the timer created by a successful open-device reply.
                _refreshTimer.Start();
                LCLog.Info("Start Timer");
            }
            catch (Exception exp)
            {
                StopPollTCM();
                IsRecordingData = false;
                _refreshTimer.Stop();
                LCLog.Error("OnStartRecording error: " + exp.Message, exp);
                _dialogService.ShowOkDialog("Recording error: " + exp.Message, "", MessageBoxImage.None);

            }
        }
        /// <summary>
        /// Clears the recording flag first, so a tick already posted to the dispatcher stores
        /// nothing more. It then stops polling and the timer.
        /// </summary>
        private void OnStopRecording()
        {
            try
            {
                LCLog.Debug("OnStopRecording");
                IsRecordingData = false;
                StopPollTCM();
                _refreshTimer.Stop();
                LCLog.Info("End Timer");
            }
            catch (Exception exp)
            {
                StopPollTCM();
                IsRecordingData = false;
                _refreshTimer.Stop();
                LCLog.Error("OnStopRecording error: " + exp.Message, exp);
                _dialogService.ShowOkDialog("Recording error: " + exp.Message, "", MessageBoxImage.None);
            }
            
        }
        #endregion

        /// <summary>
        /// CreateDirectory does nothing if the folder already exists, so a repeated relative path
        /// reuses the same folder.
        /// </summary>
        private string CreateOutputFile(string testRelativePath)
        {
            var outputPath = Path.Combine(RunningConfigManager.GetApplicationHistoryLocation(), testRelativePath);

            Directory.CreateDirectory(outputPath); //create the output directory

            return outputPath;
        }

        /// <summary>
        /// Renders each chart from the view into one shared bitmap of the default size and saves it
        /// as PNG. File names are the chart name plus ".Png", and the method returns those names
        /// without paths. Invoke runs the work on the UI thread and waits for it, and runs it
        /// directly when the caller is already on that thread.
        /// </summary>
        private string[] SaveChartImage(string path)
        {
            var imgFormat = ImageFormat.Png;

            return Application.Current.Dispatcher.Invoke(() =>
            {
                var listofcharts = _tcmIntegrationTestView.GetCharts();
                var chartfilelist = new List<string>();

                var whTuple = Constants.DefaultChartImageSizeWh;
                using (var im = new System.Drawing.Bitmap(whTuple.w, whTuple.h))
                {
                    foreach (LineChart chart in listofcharts)
                    {
                        
                        var filename = chart.Name + "." + imgFormat.ToString();
                        // The same bitmap is reused, so each render overwrites the previous chart
                        // before its Save.
                        chart.Render(im);
                        im.Save(Path.Combine(path, filename), imgFormat);
                        chartfilelist.Add(filename);
                    }
                }
                return chartfilelist.ToArray();
            });
        }

        /// <summary>
        /// Sends the close command only after a successful device open, because before that there
        /// is no thermal control to close.
        /// </summary>
        private void ResetThermalControl()
        {
            if (SessionInsData != null && IsSystemInitOK)
            {
                CommandMessage cmdPayload = new CommandMessage(CommandType.CLOSE_THERMAL_CONTROL);
                cmdPayload.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmdPayload);
            }
        }
    }
}
