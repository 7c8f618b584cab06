/*
 * Drives a pump-module test page that reads eight pressure sensor channels and runs two hardware
 * tests, a pressure loss test and a pump connection test. Commands send CommandMessages to the
 * instrument through CentralControl or the calibration managers. Replies come back as
 * EventAggregator events, and their handlers update state and labels, marshalling UI work onto the
 * WPF dispatcher. A timer started by sensor initialisation samples the sensor hub on a timer
 * thread. Each sample feeds the live values, the chart recording and the per-channel test buffer,
 * which the test-completion handlers copy into result objects. The expected order is system init
 * (which opens the clamp and enables clamping), then sensor init, clamping, and only then a test;
 * the command guards and start checks enforce this.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.UI;
using BranoTro.CntControl;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Results;
using SolmetoCal.UI.Extensions;
using SolmetoCal.UI.Hardware;
using SolmetoCal.UI.Views.Calibration;
using BrineTo.DataModel;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using Unity;
using System.Timers;
using System.Drawing.Imaging;
using System.Drawing;
using System.IO;
using SolmetoCal.Controls;
using static BranoTro.Common.UnityIoC;

namespace SolmetoCal.UI.ViewModels.Calibration
{
    /// <summary>
    /// Button enablement comes from computed properties that the DelegateCommands observe. Any
    /// change to the flags behind them must therefore be followed by a RaisePropertyChanged for the
    /// computed name, as is done after each change to _testInProgress.
    /// </summary>
    public class PressureSensorsViewModel: BaseCalibrationViewModel
    {
        private readonly IDialogService _dialogService;
        public DelegateCommand InitSensorsCommand { get; set; }
        public DelegateCommand LossTestCommand { get; set; }
        public DelegateCommand HomePumpCommand { get; set; }
        public DelegateCommand ClampCoreActionCommand { get; set; }
        public DelegateCommand ConnectionTestCommand { get; set; }
        public DelegateCommand RecordCommand { get; set; }
        /// <summary>
        /// Receives the view once its chart has loaded. SaveChartImage renders that view's
        /// LineChart, so it has nothing to render before this command has run.
        /// </summary>
        public DelegateCommand<PressureSensorsView> ChartLoadedCommand { get; set; }        
        
        /// <summary>
        /// Latest reading of channel 1, written on the UI thread by OnTimedEvent. The connection
        /// test snapshots Sensor1Val to Sensor8Val, not the raw hub, whenever an aspirate step
        /// returns.
        /// </summary>
        public double Sensor1Val
        {
            get => _sensor1Val;
            set => SetProperty(ref _sensor1Val, value);

        }
        public double Sensor2Val
        {
            get => _sensor2Val;
            set => SetProperty(ref _sensor2Val, value);

        }
        public double Sensor3Val
        {
            get => _sensor3Val;
            set => SetProperty(ref _sensor3Val, value);

        }
        public double Sensor4Val
        {
            get => _sensor4Val;
            set => SetProperty(ref _sensor4Val, value);

        }
        public double Sensor5Val
        {
            get => _sensor5Val;
            set => SetProperty(ref _sensor5Val, value);

        }
        public double Sensor6Val
        {
            get => _sensor6Val;
            set => SetProperty(ref _sensor6Val, value);

        }
        public double Sensor7Val
        {
            get => _sensor7Val;
            set => SetProperty(ref _sensor7Val, value);

        }
        public double Sensor8Val
        {
            get => _sensor8Val;
            set => SetProperty(ref _sensor8Val, value);

        }

        /// <summary>
        /// Volume, TestTime and Speed are sent as strings in the test commands. Volume and Speed
        /// also go into each aspirate step and into the loss test's PumpRunParameters, while
        /// TestTime is sent only with the loss test.
        /// </summary>
        public int Volume
        {
            get => _volume;
            set => SetProperty(ref _volume, value);

        }

        public int TestTime
        {
            get => _testTime;
            set => SetProperty(ref _testTime, value);

        }

        public int Speed
        {
            get => _speed;
            set => SetProperty(ref _speed, value);
        }

        public string LossTestLabel
        {
            get => _lossTestLabel;
            set => SetProperty(ref _lossTestLabel, value);
        }

        public string HomePumpLabel
        {
            get => _HomePumpLabel;
            set => SetProperty(ref _HomePumpLabel, value);
        }

        /// <summary>
        /// Raises change notification again after SetProperty, so bindings are notified even when
        /// the same text is assigned. OnInitSensors sets it from a thread-pool thread.
        /// </summary>
        public string InitSensorsLabel
        {
            get => _initSensorsLabel;
            set { SetProperty(ref _initSensorsLabel, value); RaisePropertyChanged(nameof(InitSensorsLabel)); }
        }

        /// <summary>
        /// Reads true only when the stored flag and IsSystemInitOK are both true, so the clamp
        /// command stays disabled until system init has succeeded. Setting it notifies only this
        /// name, which is what ClampCoreActionCommand observes.
        /// </summary>
        public bool IsClampButtonOK
        {
            get => _clampButtonOK && IsSystemInitOK;

            set => SetProperty(ref _clampButtonOK, value);

        }

        /// <summary>
        /// Set only by the clamp return handlers, and it raises no change notification. The two
        /// test starts read it to refuse running while unclamped.
        /// </summary>
        public bool IsClamped
        {
            get => _isClamped;
            set => _isClamped = value;

        }

        /// <summary>
        /// Computed, with no setter. The loss test, connection test and home pump commands observe
        /// it, so each change to _testInProgress, IsInitSensorsOK or IsSystemInitOK is followed by
        /// an explicit RaisePropertyChanged of this name.
        /// </summary>
        public bool IsTestButtonOK
        {
            get => !_testInProgress && IsInitSensorsOK && IsSystemInitOK;
        }

        /// <summary>
        /// Setting it re-raises the three computed properties that depend on _initSensorsOK, so the
        /// Init Sensors, Record and test commands are re-evaluated together.
        /// </summary>
        public bool IsInitSensorsOK
        {
            get => _initSensorsOK;

            set
            {
                SetProperty(ref _initSensorsOK, value);
                RaisePropertyChanged(nameof(IsRecordButtonOK));
                RaisePropertyChanged(nameof(IsTestButtonOK));
                RaisePropertyChanged(nameof(EnableInitSensors));
            }
        }

        /// <summary>
        /// Guards InitSensorsCommand, so sensors are initialised once. After success, nothing in
        /// this class sets IsInitSensorsOK back to false.
        /// </summary>
        bool EnableInitSensors => !_initSensorsOK;

        /// <summary>
        /// Recording can be toggled once sensors are initialised, but not while a test runs,
        /// because the tests take over _recordData and reset it on completion.
        /// </summary>
        public bool IsRecordButtonOK
        {
            get => _initSensorsOK && !_testInProgress;
        }

        public string ConnectionTestLabel
        {
            get => _connectionTestLabel;
            set => SetProperty(ref _connectionTestLabel, value);
        }

        public string RecordLabel
        {
            get => _recordLabel;
            set => SetProperty(ref _recordLabel, value);
        }

        public string ClampActionLabel
        {
            get => _clampActionLabel;
            set => SetProperty(ref _clampActionLabel, value);
        }

        public string ChartTitle
        {
            get => _chartTitle;
            set => SetProperty(ref _chartTitle, value);
        }

        public string PressureTestPassed
        {
            get => _pressureTestPassed;
            set => SetProperty(ref _pressureTestPassed, value);
        }

        public string ConnectionTestPassed
        {
            get => _connectionTestPassed;
            set => SetProperty(ref _connectionTestPassed, value);
        }

        /// <summary>
        /// Resolved from the container at construction. Only OnInitSystem uses it; clamping and
        /// parameter loading go through _calibrationManager.
        /// </summary>
        private CalManager calManager = AppContainer.Resolve<CalManager>();
        // Pressure sensor values recorded for each sensor channel during a test.
        private Dictionary<int, List<double>> _testPressureValues = new();
        /// <summary>
        /// Pump and outlet of the next aspirate step of the connection test. SendAspirateOutletCmd
        /// reads them and OnAspirateOutletReturn advances them.
        /// </summary>
        int _pumpId = 1;
        int _pumpOutlet = 1;
        // Pressure sensor values recorded for each pump configuration in connection test.
        private Dictionary<string, List<double>> _testConnectionValues = new();

        /// <summary>
        /// Title restored when recording is toggled; the two tests replace it with their own
        /// titles.
        /// </summary>
        readonly string _defaultChartTitle = "Sensor Data";
        /// <summary>
        /// Maps a "pump,outlet" key (the same format as the _testConnectionValues keys) to a number
        /// read from the page parameters. It is passed unchanged to the connection test results.
        /// </summary>
        Dictionary<string, int> _outletSensorMapping = new();

        /// <summary>
        /// UpdateParameters must run before the sensor hub is chosen, because it sets
        /// _simulatePressureSensor; with no parameters the flag stays false and Manifold4AM01 is
        /// used. SessionInsData is looked up by the active instrument ID, and FirstOrDefault can
        /// still yield null despite the null-forgiving operator; OnInitSystem checks for that.
        /// </summary>
        public PressureSensorsViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
        {
            _dialogService = dialogService;
            Title = "Pump Module Tests";
            ChartTitle = _defaultChartTitle;

            _regionManager = regionManager;
            _centralController = AppContainer.Resolve<CentralControl>();

            // Each ObservesCanExecute re-queries its guard whenever the view model raises
            // PropertyChanged for that property name.
            InitSystemCommand = new DelegateCommand(OnInitSystem).ObservesCanExecute(() => EnableSystemInit);
            InitSensorsCommand = new DelegateCommand(OnInitSensors).ObservesCanExecute(() => EnableInitSensors);
            LossTestCommand = new DelegateCommand(OnLossTestStart).ObservesCanExecute(() => IsTestButtonOK);
            RecordCommand = new DelegateCommand(OnRecordStart).ObservesCanExecute(() => IsRecordButtonOK);
            ConnectionTestCommand = new DelegateCommand(OnConnectionTestStart).ObservesCanExecute(() => IsTestButtonOK);
            HomePumpCommand = new DelegateCommand(OnHomePump).ObservesCanExecute(() => IsTestButtonOK);
            ClampCoreActionCommand = new DelegateCommand(OnClampCoreActionCommand).ObservesCanExecute(() => IsClampButtonOK);
            ChartLoadedCommand = new DelegateCommand<PressureSensorsView>(OnChartLoaded);

            // Instrument replies arrive as events; Destroy unsubscribes these same eight handlers.
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Subscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<TestStartReturnEvent>().Subscribe(OnTestStartReturn);
            EventAggregator.GetEvent<TestCompletedReturnEvent>().Subscribe(OnTestCompletedReturn);
            EventAggregator.GetEvent<TecanAspirateOutletReturnEvent>().Subscribe(OnAspirateOutletReturn);
            EventAggregator.GetEvent<TecanInitPumpReturnEvent>().Subscribe(OnHomePumpReturn);
            EventAggregator.GetEvent<ClampOpenClampReturnEvent>().Subscribe(OnOpenClampReturn);
            EventAggregator.GetEvent<ClampCloseClampReturnEvent>().Subscribe(OnCloseClampReturn);
            EventAggregator.GetEvent<IsClampedReturnEvent>().Subscribe(OnIsClampedReturn);
            UpdateParameters();

            if (_simulatePressureSensor)
            {
                _pressureSensorHub = new SimulatedPressureSensorsHub();
            }
            else
            {
                _pressureSensorHub = new Manifold4AM01();
            }

            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID)!;
            LCLog.Debug("PressureSensorsViewModel created");
        }

        /// <summary>
        /// Disables the clamp button before sending the request. One of OnOpenClampReturn,
        /// OnCloseClampReturn or OnIsClampedReturn re-enables it later. The direction is chosen
        /// from the cached IsClamped value, not a fresh query.
        /// </summary>
        private void OnClampCoreActionCommand()
        {
            try
            {
                LCLog.Debug($"OnClampCoreActionCommand");
                IsClampButtonOK = false;

                if (IsClamped)
                {
                    _calibrationManager.OnUnclamp();
                    ClampActionLabel = "Unclamping";
                }
                else
                {
                    _calibrationManager.OnClamp();
                    ClampActionLabel = "Clamping";
                }

            }
            catch (Exception ex)
            {
                LCLog.Error("OnClampCoreActionCommand error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs on the dispatcher because it changes bound properties. On failure IsClamped is left
        /// unchanged and the label again offers Unclamp. Either way the button is re-enabled.
        /// </summary>
        protected void OnOpenClampReturn(bool bOK)
        {
            global::System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, (global::System.Action)(() =>
            {
                if (!bOK)
                {
                    BranoTro.Common.UI.ToastNotifications.ShowErrorToast("Unclamp Core failed! Make sure that the instrument door is closed or a cartridge is present.");
                    ClampActionLabel = "Unclamp";
                }
                else
                {
                    IsClamped = false;
                    ClampActionLabel = "Clamp";
                }
                IsClampButtonOK = true;

            }));
        }

        /// <summary>
        /// Mirror of OnOpenClampReturn: success marks the core clamped and offers Unclamp, while
        /// failure keeps the Clamp label and IsClamped unchanged.
        /// </summary>
        protected void OnCloseClampReturn(bool bOK)
        {
            global::System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, (global::System.Action)(() =>
            {
                if (!bOK)
                {
                    BranoTro.Common.UI.ToastNotifications.ShowErrorToast("Clamp Core failed! Make sure that the instrument door is closed or the presure sensor cartridge is inserted.");
                    ClampActionLabel = "Clamp";
                }
                else
                {
                    IsClamped = true;
                    ClampActionLabel = "Unclamp";
                }
                IsClampButtonOK = true;

            }));
        }

        /// <summary>
        /// The tuple holds whether the query succeeded and the clamp state. After a failed query
        /// nothing changes, so the clamp button keeps whatever state it had.
        /// </summary>
        protected void OnIsClampedReturn((bool, bool) data)
        {
            var (status, isClamped) = data;
            global::System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, (global::System.Action)(() =>
            {
                if (status)
                {
                    IsClamped = isClamped;
                    ClampActionLabel = IsClamped ? "Unclamp" : "Clamp";
                    IsClampButtonOK = true;
                }
            }));
        }

        void OnChartLoaded(PressureSensorsView view)
        {
            _pressureSensorsView = view;
        }

        /// <summary>
        /// Unsubscribes before closing the hub. The timer is stopped only if sensor init created
        /// one. Because _refreshTimer is static, it is the one timer shared by every instance of
        /// this class.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Unsubscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<TestStartReturnEvent>().Unsubscribe(OnTestStartReturn);
            EventAggregator.GetEvent<TestCompletedReturnEvent>().Unsubscribe(OnTestCompletedReturn);
            EventAggregator.GetEvent<TecanInitPumpReturnEvent>().Unsubscribe(OnHomePumpReturn);
            EventAggregator.GetEvent<ClampOpenClampReturnEvent>().Unsubscribe(OnOpenClampReturn);
            EventAggregator.GetEvent<ClampCloseClampReturnEvent>().Unsubscribe(OnCloseClampReturn);
            EventAggregator.GetEvent<IsClampedReturnEvent>().Unsubscribe(OnIsClampedReturn);
            EventAggregator.GetEvent<TecanAspirateOutletReturnEvent>().Unsubscribe(OnAspirateOutletReturn);

            _pressureSensorHub.Close();
            if (_refreshTimer != null)

            {
                _refreshTimer.Stop();
                _refreshTimer.Dispose();
            }
        }

        /// <summary>
        /// Reads the "PressureSensors" page parameters. An empty set leaves the defaults:
        /// simulation off, COM port 0, ramp-down limit 0 and an empty outlet mapping. A parse error
        /// is logged and swallowed, and the assignments after the failing one are skipped.
        /// </summary>
        private void UpdateParameters()
        {
            try
            {
                var dic = _calibrationManager.LoadPageParameters("PressureSensors");
                if (dic.Any())
                {
                    _simulatePressureSensor = bool.Parse(dic["simulatePressureSensors"]);
                    _comPortNum = int.Parse(dic["comPortNum"], System.Globalization.CultureInfo.InvariantCulture);
                    _rampDownTimeLimit = int.Parse(dic["rampDownTimeLimit"], System.Globalization.CultureInfo.InvariantCulture);

                    // Each outlet key is looked up with FirstOrDefault. A missing key therefore
                    // yields a default pair whose null string Value Convert.ToInt16 turns into 0
                    // rather than throwing.
                    _outletSensorMapping["1,1"] = Convert.ToInt16(dic.Where(p => p.Key == "1,1").FirstOrDefault().Value);
                    _outletSensorMapping["1,2"] = Convert.ToInt16(dic.Where(p => p.Key == "1,2").FirstOrDefault().Value);
                    _outletSensorMapping["1,3"] = Convert.ToInt16(dic.Where(p => p.Key == "1,3").FirstOrDefault().Value);
                    _outletSensorMapping["1,4"] = Convert.ToInt16(dic.Where(p => p.Key == "1,4").FirstOrDefault().Value);
                    _outletSensorMapping["2,1"] = Convert.ToInt16(dic.Where(p => p.Key == "2,1").FirstOrDefault().Value);
                    _outletSensorMapping["2,2"] = Convert.ToInt16(dic.Where(p => p.Key == "2,2").FirstOrDefault().Value);
                    _outletSensorMapping["2,3"] = Convert.ToInt16(dic.Where(p => p.Key == "2,3").FirstOrDefault().Value);
                    _outletSensorMapping["2,4"] = Convert.ToInt16(dic.Where(p => p.Key == "2,4").FirstOrDefault().Value);
                }
            }
            catch (Exception e)
            {
                LCLog.Error(string.Format("UpdateParameters : error occured while reading configure file: {0}", e));
            }
        }

        /// <summary>
        /// Refuses to run unless the session instrument is connected. The result arrives later in
        /// OnSystemInitReturn, filtered by CalibrateType.InitSystem.
        /// </summary>
        protected override void OnInitSystem()
        {

            try
            {
                if (SessionInsData == null || SessionInsData.InstrumentConnectionState != ConnectionState.Connected)
                {
                    ToastNotifications.ShowWarningToast("Please Connect instrument first.");
                    return;
                }

                LCLog.Debug("OnInitSystem");
                SessionInsData.CalibrationText += "Init System.\n";
                calManager.OnInitCalSystem(CalibrateType.InitSystem);

            }
            catch (Exception ex)
            {
                LCLog.Error("OnInitSystem error: " + ex.Message, ex);
            }
        }


        /// <summary>
        /// Sends the pump init command, then an inlet aspirate for pumps 1 and 2, without waiting
        /// for the init reply. Only OnHomePumpReturn resets the label. The connection test also
        /// calls this when it finishes.
        /// </summary>
        protected void OnHomePump()
        {
            try
            {
                LCLog.Debug("OnHomePump");
                SessionInsData.CalibrationText += "Home Pump.\n";

                var initMsg = new CommandMessage(CommandType.TecanInitPump);
                initMsg.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(initMsg);

                OnPumpBypass(1);
                OnPumpBypass(2);
                HomePumpLabel = "Homing Pump...";

            }
            catch (Exception ex)
            {
                LCLog.Error("OnHomePump error: " + ex.Message, ex);
            }

        }

        /// <summary>
        /// Only logs and restores the label; it changes no enablement flag.
        /// </summary>
        protected void OnHomePumpReturn(bool value)
        {
            bool status = value;
            LCLog.Debug(string.Format("OnHomePumpReturn status: {0}", status));
            SessionInsData.CalibrationText += string.Format("OnHomePumpReturn status: {0}\n", status);
            HomePumpLabel = "Home Pump";
        }

        /// <summary>
        /// Hub initialisation runs on a thread-pool task. On success it starts an auto-reset timer
        /// that calls OnTimedEvent every Constants.PressureSensorRefreshInMs, and it sets
        /// IsInitSensorsOK, which disables this command and enables recording and tests. On failure
        /// the flag stays false, so the command can be retried.
        /// </summary>
        protected void OnInitSensors()
        {
            try
            {

                Task.Run(() =>
                {
                    ToastNotifications.ShowInfoToast("Initializing sensors...");
                    LCLog.Debug("OnInitSensors");
                    SessionInsData.CalibrationText += "Init Sensors.\n";

                    InitSensorsLabel = "Initializing...";
                    // The COM port must be assigned before Initialize; its value comes from
                    // UpdateParameters.
                    _pressureSensorHub.COMPortNumber = _comPortNum;
                    if (_pressureSensorHub.Initialize())
                    {
                        _refreshTimer = new System.Timers.Timer();
                        _refreshTimer.Interval = Constants.PressureSensorRefreshInMs;
                        _refreshTimer.Elapsed += OnTimedEvent;
                        _refreshTimer.AutoReset = true;
                        _refreshTimer.Enabled = true;
                        SessionInsData.CalibrationText += "Init Sensors Done.\n";
                        IsInitSensorsOK = true;
                    }
                    else
                    {
                        SessionInsData.CalibrationText += "Init Sensors Failed.\n";
                    }
                    InitSensorsLabel = "Init Sensors";
                }).ContinueWith(t =>
                {
                    // Runs only when the task faulted, and restores the label that the faulted
                    // body may have left as "Initializing...".
                    LCLog.Error("OnInitSensors error: " + t.Exception?.GetBaseException().Message, t.Exception);
                    InitSensorsLabel = "Init Sensors";
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                // This catch only sees failures in starting the task; exceptions thrown inside the
                // task reach the continuation instead.
                LCLog.Error("OnInitSystem error: " + ex.Message, ex);
            }

            
        }

        /// <summary>
        /// Bound chart data; OnTimedEvent reassigns the same _sensorRecording instance on every
        /// tick.
        /// </summary>
        public ObservableCollection<LineChartData> SensorChartData {
            get=>_sensorChartData; 
            set
            {
                // hack to get chart to refresh
                SetProperty(ref _sensorChartData, null);
                // SetProperty raises nothing when the new value equals the stored one, so without
                // the null step, reassigning the same collection would not notify.
                SetProperty(ref _sensorChartData, value);
            }
        }

        /// <summary>
        /// Called at the start of both tests. The returned values are discarded; the completion
        /// handlers read OffsetValues instead and clear the offsets again when done.
        /// </summary>
        protected void ZeroSensors()
        {
            _pressureSensorHub.ClearOffsets();
            _ = _pressureSensorHub.GetOffsetValues();
        }

        /// <summary>
        /// Record sensor data.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Runs on a timer thread every refresh interval. A tick is skipped unless recording or
            // a test is running.
            if (!_recordData && !_testInProgress)
            {
                return;
            }
            
            List<double> vals = new List<double>();
            List<LineChartData> points = new List<LineChartData>();
            // Captures the collection now, so this tick's points land in the recording that was
            // active when they were sampled, even if a test or OnRecordStart replaces
            // _sensorRecording before the dispatcher runs.
            var recording = _sensorRecording;

            // Elapsed time advances by one interval per sampled tick, in seconds; for example,
            // with a 250 ms interval four ticks make 1.0. It is the x value of each chart point
            // and keeps advancing during tests that are not recording.
            _runningTime += Constants.PressureSensorRefreshInMs / 1000.0;

            // Channels are numbered 1 to 8; vals[i - 1] holds channel i.
            for (int i = 1; i <= 8; i++)
            {
                vals.Add(_pressureSensorHub.GetSensorValue(i));

                if (_testInProgress)
                {
                    // Locked because the UI-thread completion handlers copy this dictionary and
                    // the test starts clear it.
                    lock (_testPressureValues)
                    {
                        if (_testPressureValues.ContainsKey(i))
                        {
                            _testPressureValues[i].Add(vals[i - 1]);
                        }
                        else
                        {
                            _testPressureValues.Add(i, new List<double>() { vals[i - 1] });
                        }
                    }
                }

                if (_recordData)
                {
                    points.Add(new LineChartData($"Channel {i}", _runningTime, vals[i - 1]));
                }
            }

            // Chart and sensor properties are bound, so they are updated on the dispatcher. vals
            // and points are local to this tick, so later ticks cannot change them.
            global::System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, (global::System.Action)(() =>
            {
                foreach (var p in points)
                {
                    recording.Add(p);
                }
                // Assigns the current field, not the captured collection, so the chart shows
                // whichever recording is active when this runs.
                SensorChartData = _sensorRecording;
                Sensor1Val = vals[0];
                Sensor2Val = vals[1];
                Sensor3Val = vals[2];
                Sensor4Val = vals[3];
                Sensor5Val = vals[4];
                Sensor6Val = vals[5];
                Sensor7Val = vals[6];
                Sensor8Val = vals[7];
            }));
        }

        /// <summary>
        /// Handles only the InitSystem reply. The open-clamp command is sent whether or not init
        /// succeeded, and IsClamped is not changed here. The clamp button is enabled exactly when
        /// init succeeded.
        /// </summary>
        protected void OnSystemInitReturn((bool, CalibrateType, ScanPoint4D) data)
        {
            if (data.Item2 == CalibrateType.InitSystem)
            {
                CommandMessage msgSend = new CommandMessage(CommandType.ClampOpenClamp);
                msgSend.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(msgSend);
                IsSystemInitOK = data.Item1;
                SessionInsData.CalibrationText += $"OnSystemInitReturn: IsSystemInitOK=> {IsSystemInitOK}\n";
                IsClampButtonOK = IsSystemInitOK;
                RaisePropertyChanged(nameof(IsTestButtonOK));
            }

        }

        /// <summary>
        /// Toggles recording. Stopping saves the chart image under a path built from
        /// "PressureRecording" and the instrument serial number. Starting replaces the recording
        /// with an empty collection and restarts the time axis at zero.
        /// </summary>
        private void OnRecordStart()
        {
            try
            {
                LCLog.Debug("OnRecordStart");
                ChartTitle = _defaultChartTitle;
                _recordData = !_recordData;

                if (!_recordData)
                {
                    SessionInsData.CalibrationText += ("Stop Recording Sensor Data\n");
                    var testPath = RunningConfigManager.GetTestPath("PressureRecording", SessionInsData.InstrumentProductInfo.InstrumentSN);
                    SaveChartImage(testPath);
                    RecordLabel = "Start Recording";
                }
                else
                {
                    SessionInsData.CalibrationText += ("Start Recording Sensor Data\n");
                    _sensorRecording = new ObservableCollection<LineChartData>();
                    SensorChartData = _sensorRecording;
                    _runningTime = 0.0;
                    RecordLabel = "Stop Recording";
                }

            }
            catch (Exception ex)
            {
                LCLog.Error("OnRecordStart error: " + ex.Message, ex);
            }

        }
        /// <summary>
        /// Starts the loss test after a confirmation and a clamp check. Sensors are zeroed and a
        /// fresh recording begins before the FunctionalTest command is sent. Completion comes back
        /// through OnTestCompletedReturn.
        /// </summary>
        private void OnLossTestStart()
        {
            try
            {
                if (!_dialogService.ShowYesNoDialog("Please ensure clamp is closed and pumps have been homed. Proceed?", "Pressure Loss Test"))
                {
                    return;
                }

                if (!IsClamped)
                {
                    ToastNotifications.ShowWarningToast("Please clamp the core.");
                    return;
                }
                // Zero sensors.
                ZeroSensors();
                _sensorRecording = new ObservableCollection<LineChartData>();
                SensorChartData = _sensorRecording;
                _recordData = true;

                LCLog.Debug("OnTestStart");
                ChartTitle = "Pressure Sensors";
                SessionInsData.CalibrationText += "Start Pressure Loss Test\n";

                var pressureLossTestMessage = new CommandMessage(CommandType.FunctionalTest);
                // Values are sent as strings under keys from ApiConstants.apiKeys. The ramp-down
                // limit comes from the page parameters and the settling time from _settleTime.
                pressureLossTestMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.FunctionTestType], FunctionalTestType.PressureLossTest.ToString());
                pressureLossTestMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Volume], Volume.ToString());
                pressureLossTestMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TestTime], TestTime.ToString());
                pressureLossTestMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Speed], Speed.ToString());
                pressureLossTestMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.RampDownTimeLimit], _rampDownTimeLimit.ToString());
                pressureLossTestMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SettlingTime], _settleTime.ToString());
                pressureLossTestMessage.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(pressureLossTestMessage);

                LossTestLabel = "Testing...";
                // Setting _testInProgress makes OnTimedEvent append samples to
                // _testPressureValues. Once the change is raised, it also disables the test, home
                // and record commands.
                _testInProgress = true;
                RaisePropertyChanged(nameof(IsTestButtonOK));
                RaisePropertyChanged(nameof(IsRecordButtonOK));

                // Cleared under the lock after the flag is set, so samples from an earlier test do
                // not carry into this one.
                lock (_testPressureValues)
                {
                    _testPressureValues.Clear();
                }

                // Restarts the time axis, so the loss test chart begins at zero.
                _runningTime = 0.0;
            }
            catch (Exception ex)
            {
                LCLog.Error("OnTestStart error: " + ex.Message, ex);
                ToastNotifications.ShowErrorToast("Pressure Loss Test Failed: " + ex.Message);
            }

        }

        /// <summary>
        /// Aspirates from the outlet given by _pumpId and _pumpOutlet, using the current Volume and
        /// Speed. The reply arrives in OnAspirateOutletReturn.
        /// </summary>
        private void SendAspirateOutletCmd()
        {
            CommandMessage tecanAspirateOutletMsg = new CommandMessage(CommandType.TecanAspirateOutlet);
            tecanAspirateOutletMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PumpId], _pumpId.ToString());
            tecanAspirateOutletMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PumpOutlet], _pumpOutlet.ToString());
            tecanAspirateOutletMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Volume], Volume.ToString());
            tecanAspirateOutletMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PUMP_TOP_SPEED_ULPERMIN], Speed.ToString());
            tecanAspirateOutletMsg.TargetIPAddress = SessionInsData.IPAddress;
            LCLog.Debug($"SendAspirateOutletCmd - _pumpid: {_pumpId}, _pumpOutlet: {_pumpOutlet}");
            _centralController.SendToInstrument(tecanAspirateOutletMsg);
        }

        /// <summary>
        /// Starts the connection test at pump 1, outlet 1. No test command is sent: the sequence is
        /// driven by OnAspirateOutletReturn, which sends each next step after the previous one
        /// returns.
        /// </summary>
        private void OnConnectionTestStart()
        {
            try
            {
                if (!_dialogService.ShowYesNoDialog("Please ensure clamp is closed and pumps have been homed. Proceed?", "Pressure Loss Test"))
                {
                    return;
                }

                if (!IsClamped)
                {
                    ToastNotifications.ShowWarningToast("Please clamp the core.");
                    return;
                }
                ZeroSensors();

                LCLog.Debug("OnTestStart");
                SessionInsData.CalibrationText += "Start Connection Test\n";
                ChartTitle = "Pump Connections";

                // Reset so a new run starts at the first outlet, even after an earlier run stopped
                // midway.
                _pumpId = 1;
                _pumpOutlet = 1;
                SendAspirateOutletCmd();

                _sensorRecording = new ObservableCollection<LineChartData>();
                SensorChartData = _sensorRecording;
                _recordData = true;

                ConnectionTestLabel = "Testing...";
                _testInProgress = true;
                RaisePropertyChanged(nameof(IsTestButtonOK));
                RaisePropertyChanged(nameof(IsRecordButtonOK));

                lock (_testPressureValues)
                {
                    _testPressureValues.Clear();
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("OnTestStart error: " + ex.Message, ex);
                ToastNotifications.ShowErrorToast("Connection Test Failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Walks eight steps: pump 1 outlets 1 to 4, then pump 2 outlets 1 to 4. After each
        /// successful step it stores the eight displayed sensor values under "pumpId,pumpOutlet",
        /// then moves to the next outlet, switches to pump 2, or finishes. A failed step stops the
        /// test without saving anything.
        /// </summary>
        private void OnAspirateOutletReturn((bool status, int pumpId, int pumpOutlet) data)
        {
            var (status, pumpId, pumpOutlet) = data;
            {
                LCLog.Debug(string.Format("OnAspirateOutletReturn status: {0}", status));
                SessionInsData.CalibrationText += string.Format("OnAspirateOutletReturn status: {0}\n", status);
                if (status)
                {
                    LCLog.Debug(string.Format("OnAspirateOutletReturn pumpId: {0}, pumpOutlet: {1}", pumpId, pumpOutlet));
                    SessionInsData.CalibrationText += string.Format("OnAspirateOutletReturn pumpId: {0}, pumpOutlet: {1}\n", pumpId, pumpOutlet);

                    // The values come from Sensor1Val to Sensor8Val, which can lag the hub by up
                    // to one timer tick. Entries from an earlier run are overwritten by key rather
                    // than cleared.
                    _testConnectionValues[$"{pumpId},{pumpOutlet}"] = new List<double>() { Sensor1Val, Sensor2Val, Sensor3Val, Sensor4Val, Sensor5Val, Sensor6Val, Sensor7Val, Sensor8Val };
                    
                    // Pump 1 outlet 4 is done, so the next step, sent below, is pump 2 outlet 1.
                    if (pumpId == 1 && pumpOutlet == 4)
                    {
                        _pumpId = 2;
                        _pumpOutlet = 1;
                        LCLog.Debug("Switch pump");
                    }
                    else if (pumpId == 2 && pumpOutlet == 4)
                    {
                        // Homes the pumps, then blocks this handler's thread for 15000 ms before
                        // ending the test. Because _testInProgress is still true during the wait,
                        // the timer keeps collecting samples.
                        OnHomePump();
                        System.Threading.Thread.Sleep(15000);
                        _recordData = false;
                        _testInProgress = false;
                        RaisePropertyChanged(nameof(IsTestButtonOK));
                        RaisePropertyChanged(nameof(IsRecordButtonOK));

                        global::System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, (global::System.Action)(() =>
                        {
                            ConnectionTestLabel = "Pump Connections Test";
                            LCLog.Debug($"{ConnectionTestLabel} completed. Logging starts...");
                            // Copies are taken on the dispatcher: offsets before ClearOffsets
                            // runs, and pressures under the lock. The dictionary copies are
                            // shallow, so the per-channel lists themselves are not duplicated.
                            var offsets = new Dictionary<int, double>(_pressureSensorHub.OffsetValues);
                            LCLog.Debug($"{ConnectionTestLabel}: Offset Values Created.");
                            Dictionary<int, List<double>> pressures;
                            lock (_testPressureValues)
                            {
                                pressures = new Dictionary<int, List<double>>(_testPressureValues);
                            }
                            LCLog.Debug($"{ConnectionTestLabel}: Pressure Values Created.");
                            var testConnectionVals = new Dictionary<string, List<double>>(_testConnectionValues);
                            LCLog.Debug($"{ConnectionTestLabel}: Connection Values Created.");

                            PumpConnectionsTestResults pumpConnectionsTestResults = new(SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                                                                            SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                                                                            SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                                                                            SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                                                                                            "", "", offsets,
                                                                                            testConnectionVals, pressures, _outletSensorMapping);

                            ConnectionTestPassed = pumpConnectionsTestResults.Evaluate().ToString();
                            LCLog.Debug($"{ConnectionTestLabel}: Connection Results Evaluated.");

                            // If the popup is declined, the handler returns before the image and
                            // results are saved and before ClearOffsets runs.
                            if (!TryGetUsernameFromPopup(out var username, out var notes, $"Pump Connections Test Completed.\nValues are within tolerance = {ConnectionTestPassed}", null, showRepeatTestWarning: false, shouldWarnBeforeSaving: false, testPassed: ConnectionTestPassed == "Pass"))
                            { return; }

                            // Save chart image.
                            var testPath = Path.Combine(RunningConfigManager.GetApplicationHistoryLocation(), pumpConnectionsTestResults.TestRelativePath);
                            // The image goes into the results' own folder under the history
                            // location, and only its file name is stored in the results.
                            var imagePath = SaveChartImage(testPath);
                            LCLog.Debug($"{ConnectionTestLabel}: Chart Image Saved.");

                            pumpConnectionsTestResults.ImageNames = [Path.GetFileName(imagePath)];

                            pumpConnectionsTestResults.Username = username;
                            pumpConnectionsTestResults.Notes = notes;
                            SolmetoCalResults.AddOrUpdate(pumpConnectionsTestResults);
                            LCLog.Debug($"{ConnectionTestLabel}: Test Results Updated.");
                            _pressureSensorHub.ClearOffsets();
                            ToastNotifications.ShowInfoToast("Test result saved");
                        }));
                        return;
                    }
                    else
                    {
                        // Switching outlets, values should be recorded during this time.
                        _pumpOutlet += 1;
                        LCLog.Debug($"Pump outlet changed: ID={_pumpId}, Outlet={_pumpOutlet}");
                    }
                    // Both the pump-switch branch and the outlet-increment branch fall through to
                    // here and send the next step.
                    LCLog.Debug($"OnAspirateOutletReturn Prepare to send - _pumpid: {_pumpId}, _pumpOutlet: {_pumpOutlet}");
                    SendAspirateOutletCmd();
                }
                else
                {
                    // A failed step ends the test. The flags are reset here; the label and offsets
                    // are reset on the dispatcher.
                    ToastNotifications.ShowErrorToast("Pump Connections Test Failed.");
                    _recordData = false;
                    _testInProgress = false;
                    RaisePropertyChanged(nameof(IsTestButtonOK));
                    RaisePropertyChanged(nameof(IsRecordButtonOK));

                    global::System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, (global::System.Action)(() =>
                    {
                        ConnectionTestLabel = "Pump Connections Test";
                        _pressureSensorHub.ClearOffsets();
                    }));
                }
            }
        }

        /// <summary>
        /// Aspirates pump pumpId from inlet pumpId - 1, so pump 1 uses inlet 0 and pump 2 uses
        /// inlet 1.
        /// </summary>
        private void OnPumpBypass(int pumpId)
        {
            var inletId = pumpId - 1;
            var bypassMsg = new CommandMessage(CommandType.TecanAspirateInlet);
            bypassMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PumpId], $"{pumpId}");
            bypassMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PumpInlet], inletId.ToString());
            bypassMsg.TargetIPAddress = SessionInsData.IPAddress;

            _centralController.SendToInstrument(bypassMsg);
        }

        private void OnTestStartReturn(object value)
        {
            // The payload is unboxed to bool, so anything other than a boxed bool throws. The
            // handler only logs the status.
            var status = (bool)value;
            LCLog.Debug(string.Format("OnTestStartReturn status: {0}", status));
            SessionInsData.CalibrationText += string.Format("OnTestStartReturn status: {0}\n", status);
        }

        /// <summary>
        /// Creates the folder if needed and renders the view's LineChart into a bitmap sized by
        /// Constants.DefaultChartImageSizeWh. It writes image.png, replacing any earlier file of
        /// that name in the folder, and returns the full path.
        /// </summary>
        string SaveChartImage(string basePath)
        {
            Directory.CreateDirectory(basePath);
            var imagePath = Path.Combine(basePath, "image.png");
            var (width, height) = Constants.DefaultChartImageSizeWh;
            using (var bitmap = new Bitmap(width, height))
            {
                _pressureSensorsView.LineChart.Render(bitmap);
                // Store as png.
                bitmap.Save(imagePath, ImageFormat.Png);
            }
            return imagePath;
        }

        /// <summary>
        /// Handles only PressureLossTest completions. Flags are reset on the event thread so the
        /// commands re-enable. Result building runs on the dispatcher and uses the samples
        /// collected while _testInProgress was true.
        /// </summary>
        private void OnTestCompletedReturn((bool status, FunctionalTestType type) data)
        {
            if (data.type == FunctionalTestType.PressureLossTest)
            {
                _recordData = false;
                _testInProgress = false;
                RaisePropertyChanged(nameof(IsTestButtonOK));
                RaisePropertyChanged(nameof(IsRecordButtonOK));
                var status = data.status;
                LCLog.Debug(string.Format("OnTestCompletedReturn status: {0}", status));
                SessionInsData.CalibrationText += string.Format("OnTestCompletedReturn status: {0}\n", status);


                global::System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, (global::System.Action)(() =>
                {
                    LossTestLabel = "Pressure Loss Test";
                    // Offsets are copied before the status check but used only on success.
                    // ClearOffsets at the end also runs for a failed test, while a declined popup
                    // returns before it.
                    var offsets = new Dictionary<int, double>(_pressureSensorHub.OffsetValues);
                    if (status)
                    {
                        
                        Dictionary<int, List<double>> pressures;
                        lock (_testPressureValues)
                        {
                            pressures = new Dictionary<int, List<double>>(_testPressureValues);
                        }
                        // Built from a shallow copy of the samples taken under the lock, plus the
                        // offsets and the run parameters Volume, Speed and _settleTime.
                        PressureLossTestResults pressureLossTestResults = new(SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                                                                SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                                                                SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                                                                SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                                                                                 "", "", offsets, pressures,
                                                                                 new PumpRunParameters(Volume, Speed, _settleTime));

                        // Evaluate supplies the pass text shown in the popup and in
                        // PressureTestPassed. The popup's testPassed flag is true only for the
                        // exact text "Pass".
                        PressureTestPassed = pressureLossTestResults.Evaluate().ToString();

                        if (!TryGetUsernameFromPopup(out var username, out var notes, $"Pressure Loss Test Completed.\nValues are within tolerance = {PressureTestPassed}", "Pressure Loss Test", showRepeatTestWarning: false, shouldWarnBeforeSaving: false, testPassed: PressureTestPassed == "Pass"))
                        { return; }

                        // Save chart image.
                        var testPath = Path.Combine(RunningConfigManager.GetApplicationHistoryLocation(), pressureLossTestResults.TestRelativePath);
                        var imagePath = SaveChartImage(testPath);

                        pressureLossTestResults.ImageNames =[ Path.GetFileName(imagePath)];
                        
                        pressureLossTestResults.Username = username;
                        pressureLossTestResults.Notes = notes;
                        SolmetoCalResults.AddOrUpdate(pressureLossTestResults);
                        ToastNotifications.ShowInfoToast("Pressure Loss Test result saved");
                    }
                    else
                    {
                        ToastNotifications.ShowErrorToast("Pressure Loss Test failed");
                    }
                    _pressureSensorHub.ClearOffsets();
                }));
            }
        }

        /// <summary>
        /// The inherited home-all, live-image and autofocus actions do nothing on this page.
        /// </summary>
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
        /// Set by ChartLoadedCommand and dereferenced by SaveChartImage.
        /// </summary>
        PressureSensorsView? _pressureSensorsView;

        bool _simulatePressureSensor;
        int _comPortNum;

        int _rampDownTimeLimit;

        /// <summary>
        /// Static, so one timer is shared across instances. Destroy stops and disposes it but
        /// leaves the reference in place.
        /// </summary>
        static System.Timers.Timer? _refreshTimer;

        /// <summary>
        /// _testInProgress routes samples into _testPressureValues and _recordData routes them into
        /// the chart; OnTimedEvent skips the tick when both are false. Both flags are written from
        /// event threads and read from the timer thread.
        /// </summary>
        bool _testInProgress = false;
        bool _recordData = false;

        IPressureSensorHub? _pressureSensorHub;

        double _sensor1Val = 0.0;
        double _sensor2Val = 0.0;
        double _sensor3Val = 0.0;
        double _sensor4Val = 0.0;
        double _sensor5Val = 0.0;
        double _sensor6Val = 0.0;
        double _sensor7Val = 0.0;
        double _sensor8Val = 0.0;

        /// <summary>
        /// Starting values for the bound Volume, TestTime and Speed. _settleTime has no property
        /// and is not changed anywhere in this class.
        /// </summary>
        int _volume = 130;
        int _testTime = 30;
        int _speed = 1000;
        int _settleTime = 2;

        string _lossTestLabel = "Pressure Loss Test";
        string _HomePumpLabel = "Home Pump";
        string _initSensorsLabel = "Init Sensors";
        string _connectionTestLabel = "Pump Connections Test";
        string _recordLabel = "Start Recording";
        string _clampActionLabel = "Clamp";
        /// <summary>
        /// Result texts stay "N/A" until the matching test's Evaluate runs.
        /// </summary>
        string _pressureTestPassed = "N/A";
        string _connectionTestPassed = "N/A";

        bool _clampButtonOK = false;
        bool _isClamped = false;

        bool _initSensorsOK = false;

        double _runningTime = 0.0;

        /// <summary>
        /// The current chart recording. Tests and OnRecordStart replace it rather than clearing it,
        /// so a tick already queued on the dispatcher still adds to the old one.
        /// </summary>
        ObservableCollection<LineChartData> _sensorRecording = new();

        private ObservableCollection<LineChartData>? _sensorChartData;

        /// <summary>
        /// Set in the constructor from _defaultChartTitle.
        /// </summary>
        string _chartTitle;
    }
}
