/*
 * Drives the reliability-test page, where the user picks one of three functional tests and a cycle
 * count, runs it on the connected instrument, or toggles door-state recording. Start and stop
 * requests go out through the central controller as command messages. Replies arrive as Prism
 * events subscribed in the constructor and unsubscribed in Destroy. The test and record buttons
 * share one gate: each combines its own flag with IsSystemInitOK, so nothing can run until a
 * system init for CalibrateType.Test reports success. Running a test disables both buttons until
 * the completion event re-enables them.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using Unity;

using BranoTro.Common;
using BranoTro.MessagingInterfaces;
using BranoTro.CntControl;
using BrineTo.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.Common.UI;
using SolmetoCal.UI.Extensions;
using SolmetoCal.Controls;
using SolmetoCal.UI.InstrumentSelector;

namespace SolmetoCal.UI.ViewModels.Calibration
{    
    public class TestViewModel : BaseCalibrationViewModel
    {
        readonly IDialogService _dialogService;
        /// <summary>
        /// Resolved once when the view model is created and used only to start the system init.
        /// </summary>
        CalManager calManager = UnityIoC.AppContainer.Resolve<CalManager>();

        public DelegateCommand TestStartCommand { get; set; }
        public DelegateCommand DoorMonitorStartCommand { get; set; }

        /// <summary>
        /// Sent to the instrument as typed text; OnTestStart only rejects an empty string.
        /// </summary>
        public string CyclesStr { get; set; }
        ObservableCollection<TestCommand> testCommands = new ObservableCollection<TestCommand>();
        public ObservableCollection<TestCommand> TestCommands { get { return testCommands; } }

        private TestCommand _mySelectedItem;
        public TestCommand MySelectedCommand
        {
            get
            {
                return _mySelectedItem;
            }
            set
            {
                if (_mySelectedItem != value)
                {
                    _mySelectedItem = value;
                    UpdateCommandParameter();
                }
            }
        }
        bool _testButtonOK = true;
        /// <summary>
        /// The backing field starts true, but the getter also requires IsSystemInitOK, so the
        /// button stays disabled until init succeeds.
        /// </summary>
        public bool IsTestButtonOK
        {
            get => _testButtonOK && IsSystemInitOK;
            set
            {
                SetProperty(ref _testButtonOK, value);
                // Raised again even when SetProperty saw no change to the field, so
                // ObservesCanExecute re-reads the combined value after IsSystemInitOK has moved.
                this.RaisePropertyChanged(nameof(IsTestButtonOK));
            }
        }

        bool _isRecordButtonOK = true;
        public bool IsRecordButtonOK
        {
            get => _isRecordButtonOK && IsSystemInitOK;
            set
            {
                SetProperty(ref _isRecordButtonOK, value);
                this.RaisePropertyChanged(nameof(IsRecordButtonOK));
            }
        }

        string _testLabel = "Test";
        public string TestLabel
        {
            get => _testLabel;
            set
            {
                SetProperty(ref _testLabel, value);
            }
        }

        string _doorLabel = "Start Door State Recording";
        public string DoorLabel
        {
            get => _doorLabel;
            set
            {
                SetProperty(ref _doorLabel, value);
            }
        }

        bool _isMonitoring = false;
        public bool IsMonitoring
        {
            get => _isMonitoring;
            set
            {
                SetProperty(ref _isMonitoring, value);
            }
        }

        /// <summary>
        /// A dash means no count yet; it becomes "0" when a test start succeeds, then follows the
        /// cycle inquiries.
        /// </summary>
        string _completedCycles = "-";
        public string CompletedCycles
        {
            get => _completedCycles;
            set
            {
                SetProperty(ref _completedCycles, value);
            }
        }

        /// <summary>
        /// Counts door state changes as text: a dash before recording, "0" at start, then the
        /// reported number.
        /// </summary>
        string _lastStateChange = "-";
        public string LastStateChange
        {
            get => _lastStateChange;
            set
            {
                SetProperty(ref _lastStateChange, value);
            }
        }


        public TestViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
        {
            _dialogService = dialogService;
            Title = "Reliability Tests";
            
            _regionManager = regionManager;

            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();

            // Each command's enabled state follows the named property through PropertyChanged, so
            // the setters above must raise for these names.
            InitSystemCommand = new DelegateCommand(OnInitSystem).ObservesCanExecute(() => EnableSystemInit);
            TestStartCommand = new DelegateCommand(OnTestStart).ObservesCanExecute(() => IsTestButtonOK);
            DoorMonitorStartCommand = new DelegateCommand(OnDoorMonitor).ObservesCanExecute(() => IsRecordButtonOK);

            // Every subscription here has a matching Unsubscribe in Destroy; adding an event means
            // adding it to both lists.
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Subscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<TestStartReturnEvent>().Subscribe(OnTestStartReturn);
            EventAggregator.GetEvent<TestCycleInquiryReturnEvent>().Subscribe(OnTestCycleInquiryReturn);
            EventAggregator.GetEvent<TestCompletedReturnEvent>().Subscribe(OnTestCompletedReturn);            
            EventAggregator.GetEvent<CalMonitoringStartReturnEvent>().Subscribe(OnMonitorStartReturn);
            EventAggregator.GetEvent<CalMonitoringChangeInquiryReturnEvent>().Subscribe(OnMonitorChangeReturn);
            EventAggregator.GetEvent<CalMonitoringStopReturnEvent>().Subscribe(OnMonitorStopReturn);

            CyclesStr = "1";
            InitCommands();

            // Null when no instrument data matches the active instrument ID. Only OnInitSystem
            // checks for that before use.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);

            LCLog.Debug("TestViewModel created");
        }

        /// <summary>
        /// Closing is always allowed if init never succeeded. While recording, OnDoorMonitor has
        /// also cleared IsTestButtonOK, so both warnings show and the page refuses to close until
        /// recording stops.
        /// </summary>
        public override bool CanClose()
        {
            if (!IsSystemInitOK) return true;

            if (IsMonitoring) BranoTro.Common.UI.ToastNotifications.ShowWarningToast("Monitoring is in progress.  Please stop it before closing.", true);
            if (!IsTestButtonOK) BranoTro.Common.UI.ToastNotifications.ShowWarningToast("Test is in progress.  Please wait for completion before closing.", true);

            return (!IsMonitoring && IsTestButtonOK);
        }

        /// <summary>
        /// Builds the fixed list of three tests and selects the clamp limit switch test as the
        /// default.
        /// </summary>
        void InitCommands()
        {
            TestCommands.Add(new TestCommand
            {
                CommandType = FunctionalTestType.ClampLimitSwitch,
                CommandName = "Clamp Limit Switch Test",
                CommandTooltip = "Moving the clamp motor back and forth N times (cycle number).  See Data.Log in Instrument Log for movement results."
            });
            TestCommands.Add(new TestCommand
            {
                CommandType = FunctionalTestType.FocusReliability,
                CommandName = "Focus Reliability Test",
                CommandTooltip = "Focus on the optical calibration reticle N times (cycle number), and store the reliability results in the instrument Log directory."
            });
            TestCommands.Add(new TestCommand
            {
                CommandType = FunctionalTestType.XYZStagesReliability,
                CommandName = "XYZ Stages Reliability Test",
                CommandTooltip = "Detect core fiducials N times (cycle number), and store the reliability results in the instrument Log directory."
            });

            MySelectedCommand = testCommands[0];
        }
        void UpdateCommandParameter()
        {
        }

        /// <summary>
        /// After unsubscribing, an active recording is stopped by calling the toggle, which sends
        /// the stop request because IsMonitoring is still true. The stop reply no longer reaches
        /// this view model.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Unsubscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<TestStartReturnEvent>().Unsubscribe(OnTestStartReturn);
            EventAggregator.GetEvent<TestCycleInquiryReturnEvent>().Unsubscribe(OnTestCycleInquiryReturn);
            EventAggregator.GetEvent<TestCompletedReturnEvent>().Unsubscribe(OnTestCompletedReturn);
            EventAggregator.GetEvent<CalMonitoringStartReturnEvent>().Unsubscribe(OnMonitorStartReturn);
            EventAggregator.GetEvent<CalMonitoringChangeInquiryReturnEvent>().Unsubscribe(OnMonitorChangeReturn);
            EventAggregator.GetEvent<CalMonitoringStopReturnEvent>().Unsubscribe(OnMonitorStopReturn);

            if (IsMonitoring)
            {
                OnDoorMonitor();
                BranoTro.Common.UI.ToastNotifications.ShowInfoToast("Door monitoring stopped.", true);
            }
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Matches any run of non-digits; marking the event handled discards that keystroke.
            // For example "7" passes and "x" is dropped.
            Regex regex = new Regex("[^0-9]+"); //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }

        protected override void OnInitSystem()
        {
            try
            {
                // Init is refused unless matching instrument data exists and reports a connected
                // state.
                if (SessionInsData == null || SessionInsData.InstrumentConnectionState != ConnectionState.Connected)
                {
                    BranoTro.Common.UI.ToastNotifications.ShowWarningToast("Please Connect instrument first.", true);
                    return;
                }

                LCLog.Debug("OnInitSystem");

                SessionInsData.CalibrationText += "Init System.\n";

                // The outcome comes back later through CalSystemInitReturnEvent, handled in
                // OnSystemInitReturn.
                calManager.OnInitCalSystem(CalibrateType.Test);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnInitSystem error: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// The init event is shared by calibration types, so only replies for CalibrateType.Test
        /// are acted on; the scan point is not used here.
        /// </summary>
        protected void OnSystemInitReturn((bool, CalibrateType, BranoTro.Common.ScanPoint4D) data)
        {
            if (data.Item2 == CalibrateType.Test)
            {
                IsSystemInitOK = data.Item1;
                SessionInsData.CalibrationText += $"OnSystemInitReturn: IsSystemInitOK=> {IsSystemInitOK}\n";

                // Button flags are set on the application dispatcher at Render priority, because
                // the event may be raised off the UI thread.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    IsTestButtonOK = IsSystemInitOK;
                    IsRecordButtonOK = IsSystemInitOK;
                }), DispatcherPriority.Render);
            }
        }
        /// <summary>
        /// Marks recording as active, which also makes the shared toggle send a stop request next
        /// time.
        /// </summary>
        protected void OnMonitorStartReturn(bool result)
        {
            IsMonitoring = true;
            LastStateChange = $"0";
            SessionInsData.CalibrationText += $"OnMonitorStartReturn.\n";
        }

        protected void OnMonitorChangeReturn(int number)
        {
            LastStateChange = $"{number}";
            SessionInsData.CalibrationText += $"OnMonitorChangeReturn: State change => {number}\n";
        }
        /// <summary>
        /// Item2 is the total number of door state changes. Both buttons are re-enabled, undoing
        /// the test-button lock set when recording started.
        /// </summary>
        protected void OnMonitorStopReturn((bool, int) data)
        {
            IsMonitoring = false;

            IsTestButtonOK = true;
            IsRecordButtonOK = true;
            LastStateChange = $"{data.Item2}";
            BranoTro.Common.UI.ToastNotifications.ShowInfoToast($"Door state recording stopped.  Recorded # of door state changes: {data.Item2}", true);
            SessionInsData.CalibrationText += $"OnMonitorStopReturn: Total number of changes:  {data.Item2}\n";
        }

        /// <summary>
        /// Focus tests need an optical calibration core and a confirmed reticle, and XYZ tests need
        /// a calibrated core. The clamp test has no pre-check.
        /// </summary>
        void OnTestStart()
        {
            try
            {
                LCLog.Debug("OnTestStart");
                SessionInsData.CalibrationText += $"Start Test\n";
                if(MySelectedCommand.CommandType == FunctionalTestType.FocusReliability)
                {
                    if(SessionInsData.InstrumentConfiguration.MgCore.InstalledCoreConfig.IsOpticalCalibrationCoreType() == false)
                    {
                        BranoTro.Common.UI.ToastNotifications.ShowWarningToast("The Calibration Core must be installed to perform focus test.", true);
                        return;
                    }
                    if (_dialogService.ShowYesNoDialog("Is the calibration reticle installed?", "Focus Test", MessageBoxImage.None) == false) return;
                }
                else if(MySelectedCommand.CommandType == FunctionalTestType.XYZStagesReliability)
                {
                    if(SessionInsData.InstrumentConfiguration.MgCore.IsCalibrated == false)
                    {
                        BranoTro.Common.UI.ToastNotifications.ShowWarningToast("Core must be calibrated to perform the XYZ stage testing.", true);
                        return;
                    }
                }

                // For example, with "25" and the focus test selected, the request carries "25" and
                // "FocusReliability" as its two parameters.
                if (CyclesStr != string.Empty)
                {
                    CommandMessage request = new CommandMessage(CommandType.MCTStartTest);
                    request.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_TEST_CARTRIDGE], CyclesStr);
                    request.CommandParams.Add(ApiConstants.apiKeys[ParamsId.FunctionTestType], MySelectedCommand.CommandType.ToString());
                    request.TargetIPAddress = SessionInsData.IPAddress;
                    _centralController.SendToInstrument(request);

                    TestLabel = "Testing...";
                    CompletedCycles = "-";
                    // Both buttons stay disabled until OnTestCompletedReturn re-enables them;
                    // CanClose refuses to close meanwhile.
                    IsTestButtonOK = false;
                    IsRecordButtonOK = false;
                }
                else
                {
                    BranoTro.Common.UI.ToastNotifications.ShowWarningToast("Please enter the number of test cycles!", true);
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("OnTestStart error: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// One command both starts and stops recording, chosen by IsMonitoring. The label flips at
        /// once, but IsMonitoring itself only changes when the start or stop reply arrives.
        /// </summary>
        void OnDoorMonitor()
        {
            try
            {
                LCLog.Debug("OnDoorMonitor");
                SessionInsData.CalibrationText += $"Start Door Monitor\n";

                CommandMessage request = new CommandMessage(CommandType.MCTStartMonitoring);
                DoorLabel = "Stop Door State Recording";
                if (IsMonitoring)
                {
                    request = new CommandMessage(CommandType.MCTStopMonitoring);
                    DoorLabel = "Start Door State Recording";
                }
                else
                {
                    LastStateChange = $"-";
                    // Only the test button is locked; the record button stays enabled so the same
                    // command can send the stop request.
                    IsTestButtonOK = false;
                    BranoTro.Common.UI.ToastNotifications.ShowInfoToast("Door state recording started.  You can now open and close door and count the number of state change.", true);
                }
                request.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(request);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnDoorMonitor error: " + ex.Message, ex);
            }
        }
        private void OnTestStartReturn(Object value)
        {
            // The payload is unboxed as a bool, so any other type throws an InvalidCastException
            // here.
            bool bOK = (bool)value;
            // A failed start leaves the dash in place.
            if (bOK) CompletedCycles = "0";
            LCLog.Debug($"OnTestStartReturn status: {bOK}");
            SessionInsData.CalibrationText += $"OnTestStartReturn status: {bOK}\n";
        }
        private void OnTestCycleInquiryReturn(int cycle_num)
        {
            // Shows the latest cycle count reported by the instrument.
            CompletedCycles = $"{cycle_num}";
        }
        private void OnTestCompletedReturn((bool, FunctionalTestType) data)
        {
            bool bOK = data.Item1;
            LCLog.Debug($"OnTestCompletedReturn status: {bOK}");
            SessionInsData.CalibrationText += $"OnTestCompletedReturn status: {bOK}\n";

            // UI changes are queued on the application dispatcher. Success shows a toast naming
            // the test type; failure shows an error toast.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                TestLabel = "Test";
                IsTestButtonOK = true;
                IsRecordButtonOK = true;
                if (bOK == true)
                    BranoTro.Common.UI.ToastNotifications.ShowInfoToast($"Test: {data.Item2} completed successfully. Test results are stored in instrument Log folder.", true);
                else
                    BranoTro.Common.UI.ToastNotifications.ShowErrorToast($"Test: {data.Item2} failed.", false);
            }), DispatcherPriority.Render);
        }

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
        /// One entry of the test list. CommandType is sent to the instrument by its enum name, and
        /// CommandName and CommandTooltip are display text.
        /// </summary>
        public class TestCommand
        {
            public FunctionalTestType CommandType { get; set; }
            public string CommandName { get; set; }
            public string CommandTooltip { get; set; }
        }
    }
}
