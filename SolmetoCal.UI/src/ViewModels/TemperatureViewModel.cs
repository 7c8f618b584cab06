/*
 * Drives a thermoelectric temperature control screen in a Prism WPF application. Init loads the
 * saved page settings and builds the parameter lists. It starts an optional sensor cartridge, asks
 * the instrument through the central controller to open the main and optional air-conditioning
 * controllers, and starts one-second data polling. The instrument replies through event-aggregator
 * events, whose handlers fill displayed parameter values, the latest controller data snapshot and
 * the protocol running state. Recording toggles a timer whose ticks run on the UI dispatcher. Each
 * tick appends cartridge and controller points to the chart collections and writes one row to each
 * CSV file. Stopping a recording closes the files and renders the charts to PNG images, and
 * Cleanup unsubscribes, stops polling and releases the controllers.
 */
using BranoTro.Common.DataModel;
using BranoTro.DataModel;
using BranoTro.CntControl;
using BranoTro.MessagingInterfaces;
using SolmetoCal.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SolmetoCal.UI.Views;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using Prism.Regions;
using BrineTo.DataModel;
using BranoTro.Common;
using SolmetoCal.Hardware;
using System.Timers;
using Prism.Services.Dialogs;
using SolmetoCal.DataModel;
using Prism.Commands;
using BranoTro.Common.UI;
using System.Windows.Controls;
using log4net;
using SolmetoCal.UI.Views.Charts;
using BranoTro.Common.OS;
using BranoTro.Common.Extensions;
using Unity;

namespace SolmetoCal.UI.ViewModels
{
    /// <summary>
    /// View model for the thermoelectric temperature calibration screen. It starts the instrument's
    /// controllers and an optional sensor cartridge, relays parameter reads and writes, runs stored
    /// protocols, and plots and records readings while recording is on.
    /// </summary>
    public class TemperatureViewModel : BaseViewModel
    {
        private readonly IRegionManager _regionManager;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Resolved in the constructor. Every command for the instrument goes through its
        /// SendToInstrument, addressed by the current session's IP address.
        /// </summary>
        private CentralControl _centralController;
        /// <summary>
        /// Resolved from the application container when the field is initialized, before the
        /// constructor body runs. It is used only by UpdateParameters to load the saved page
        /// parameters.
        /// </summary>
        private SolmetoCal.Controls.CalManager calManager = BranoTro.Common.UnityIoC.AppContainer.Resolve<SolmetoCal.Controls.CalManager>();
        private readonly ILog LCLog = LogManager.GetLogger("UI");

        /// <summary>
        /// Filled by InitCommands with four entries whose CommandId values are 0 to 3. SaveData
        /// maps each device's output-stage status number to one of these names for the Control
        /// columns. InitCommands appends without clearing, so pressing Init again after a failed
        /// open adds repeat entries. Lookups take the first match, so the names written stay the
        /// same.
        /// </summary>
        private ObservableCollection<OutputStageCommand> _outputStageCommands = new ObservableCollection<OutputStageCommand>();

        /// <summary>
        /// Set by InitSensors from the cartridge's Initialize result. It gates cartridge plotting,
        /// the cartridge CSV columns and the raw data file.
        /// </summary>
        private bool _isSensorInit = false;
        /// <summary>
        /// Toggled by OnStartStopRecording. Cleanup reads it to decide whether files and images
        /// still have to be finished.
        /// </summary>
        private bool _recordData = false;
        /// <summary>
        /// Static, so one timer is shared by every instance of this view model. Init replaces it,
        /// and Cleanup stops, disposes and clears it.
        /// </summary>
        private static System.Timers.Timer _refreshTimer;
        /// <summary>
        /// Taken at recording start. It is the zero point for controller elapsed time, and it is
        /// formatted into the CSV file names and chart titles.
        /// </summary>
        private DateTimeOffset _startingTime;
        /// <summary>
        /// Passed to the cartridge's Initialize. UpdateParameters overwrites it from the saved
        /// "niDevNum" page parameter when that parameter exists.
        /// </summary>
        private string _niDevNumber = "Dev1";
        /// <summary>
        /// Passed to CreateTemperatureCartridge. UpdateParameters can replace it with the saved
        /// "conversionModel" name parsed as an enum value.
        /// </summary>
        private ConversionModel _conversionModel = ConversionModel.BranotroInternal;
        /// <summary>
        /// Folder returned by CreateOutputFile. FinishDataCollection saves the chart images there
        /// and shows it in the closing toast.
        /// </summary>
        string outputPath;
        /// <summary>
        /// Opened by CreateOutputFile and closed by FinishDataCollection. SaveData writes one
        /// converted row per timer tick.
        /// </summary>
        StreamWriter _convertedDataWriter;
        /// <summary>
        /// Gets a header and rows only while a cartridge is initialized. It is opened and closed
        /// together with the converted writer.
        /// </summary>
        StreamWriter _rawDataWriter;
        /// <summary>
        /// Starts as an empty object and is replaced on the UI thread each time a controller data
        /// reply arrives.
        /// </summary>
        private TemperatureData _mainDeviceTempData = new TemperatureData();
        private TemperatureData _airconDeviceTempData = new TemperatureData();
        /// <summary>
        /// Latest controller data snapshot from the instrument. It stays null until the first
        /// successful data reply, and recording cannot start while it is null.
        /// </summary>
        private BrineTo.DataModel.TCMData BrineToTempData;
        /// <summary>
        /// Null when the core configuration has no air-conditioning controller. Many branches test
        /// this to skip that device's columns, plots and reads.
        /// </summary>
        private BrineTo.DataModel.TemperatureControlDevice _airCondDevice;
        private BrineTo.DataModel.TemperatureControlDevice _mainDevice;
        /// <summary>
        /// Holds the same reference as the private temperatureCartridge property. Some methods read
        /// the field and others the property.
        /// </summary>
        private TemperatureCartridge _temperatureCartridge;
        /// <summary>
        /// One entry per setting parameter of the main controller. Read replies, saved defaults and
        /// writes are matched to entries by ParamID.
        /// </summary>
        private ObservableCollection<DisplayableParam> _mainParams = new ObservableCollection<DisplayableParam>();
        private ObservableCollection<DisplayableParam> _airCondParams = new ObservableCollection<DisplayableParam>();
        /// <summary>
        /// Display labels built by ListCoreProtocols. OnRunProtocol splits the selected label back
        /// into a name and a kind.
        /// </summary>
        private List<string> _coreProtocols;
        private string _selectedProtocol;
        /// <summary>
        /// Set true by OnRunProtocol before any reply arrives. Each of the three protocol reply
        /// handlers sets it back to false.
        /// </summary>
        private bool _protocolRunning;

        private string _openCloseButtonLabel = "Init";
        private bool _isOpenOK = false;
        /// <summary>
        /// Remembers whether the last protocol request was a stop. OnProtocolCompletionReturn uses
        /// it to report a failed completion as stopped instead of as an error.
        /// </summary>
        private bool _isStoppingProtocol = false;
        /// <summary>
        /// Parsed from the saved "simulateTemperatureSensors" parameter and passed to the
        /// cartridge's Initialize.
        /// </summary>
        private bool _simulateTemperatureSensors = false;
        /// <summary>
        /// True when the main controller has more than one channel. Second-channel plots, CSV
        /// columns and visibility depend on it.
        /// </summary>
        private bool _multiChannelMain = false;
        private SessionInsData _sessionInsData;
        /// <summary>
        /// Three set-point slots that the view edits: main channel 1, main channel 2 and the
        /// air-conditioning device. OnSetTemperature reads them by index.
        /// </summary>
        private List<float> _temperatureTargets = new List<float> { 0.0f, 0.0f, 0.0f };

        // Recording
        private string _recordLabel = "Start Recording";
        private string _pollingLabel = "Poll";
        /// <summary>
        /// Interval in milliseconds, used for both the timer period and the nominal elapsed time.
        /// </summary>
        public Double LoggingInterval { get; set; } = 5000;  // 5 sec

        // Sensors
        private ObservableCollection<ChannelSensor> _channel1Data;
        /// <summary>
        /// Channels 2 to 4 are filled the same way as channel 1, by filtering the cartridge sensors
        /// on their channel number.
        /// </summary>
        private ObservableCollection<ChannelSensor> _channel2Data;
        private ObservableCollection<ChannelSensor> _channel3Data;
        private ObservableCollection<ChannelSensor> _channel4Data;

        // Plot
        private TemperatureView _temperatureView;
        /// <summary>
        /// Default chart titles. Each recording start replaces them with the same text plus the
        /// start time.
        /// </summary>
        private string _tempChartTitle = "Temperature Plot";
        private string _humChartTitle = "Humidity Plot";
        private string _powerChartTitle = "Power Plot";
        /// <summary>
        /// The static dictionary is set up before any instance exists, so this lookup of "Temp"
        /// finds the temperature axis label.
        /// </summary>
        private string _chartYAxisLable = _yAxisLabels["Temp"];
        /// <summary>
        /// Nominal seconds since recording started. OnTimedEvent advances it, and it supplies the
        /// cartridge x values and the first CSV column.
        /// </summary>
        private double _runningTime;
        /// <summary>
        /// These three collections hold every point of the current recording. OnStartStopRecording
        /// replaces them with empty ones at each start.
        /// </summary>
        private ObservableCollection<LineChartData> _tempRecording = new ObservableCollection<LineChartData>();
        private ObservableCollection<LineChartData> _humRecording = new ObservableCollection<LineChartData>();
        private ObservableCollection<LineChartData> _powerRecording = new ObservableCollection<LineChartData>();

        /// <summary>
        /// Bound chart collections. They always point at the recording collections and are
        /// reassigned after points are added so the charts redraw.
        /// </summary>
        private ObservableCollection<LineChartData> _tempChartData;
        private ObservableCollection<LineChartData> _humChartData;
        private ObservableCollection<LineChartData> _powerChartData;

        // y-Axis label for graph
        private static ReadOnlyDictionary<string, string> _yAxisLabels = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>() {
            { "Volt", "Voltage (V)" },
            { "Temp", "Temperature(°C)" },
            { "RH", "Relative Humidity (%)" },
            { "Unitless", "Sensor Data" }
        });

        /// <summary>
        /// Hidden until the cartridge initializes successfully.
        /// </summary>
        private Visibility _sensorVisible = Visibility.Hidden;
        /// <summary>
        /// Cleared while recording runs and set again when it stops.
        /// </summary>
        private bool _buttonsEnabled = true;
        private bool _showLegendInPlot = true;
        /// <summary>
        /// Exposes the same collection that InitCommands fills. It stays empty until Init runs.
        /// </summary>
        public ObservableCollection<OutputStageCommand> OutputStageCommands
        {
            get { return _outputStageCommands; }
        }
        /// <summary>
        /// Full parameter definitions loaded at Init. Only those marked IsSetting appear in the
        /// displayed lists, but OnSetTemperature, OnOutputStage and OnSetFanControlStatus look
        /// parameters up here by ID with First, which throws when the ID is absent.
        /// </summary>
        public List<BrineTo.DataModel.ITecParam> tecParams { get; set; }
        public bool IsSensorInit
        {
            get { return _isSensorInit; }
            set
            {
                SetProperty(ref _isSensorInit, value);
                // DisableSensorInit is derived from the same field, so its binding must be told
                // separately.
                RaisePropertyChanged(nameof(DisableSensorInit));
                // Raising these names tells the bound commands to re-query whether they can
                // execute.
                RaisePropertyChanged(nameof(_canRecord));
            }
        }

        /// <summary>
        /// The setter is private and only Init sets it. Visibility of the air-conditioning panel
        /// follows whether it is null.
        /// </summary>
        public BrineTo.DataModel.TemperatureControlDevice AirCondDevice
        {
            get => _airCondDevice;
            private set
            {
                SetProperty(ref _airCondDevice, value);
                RaisePropertyChanged(nameof(AirCondVisibility));
            }
        }
        /// <summary>
        /// Init sets it from the thermal control configuration. The main panel stays collapsed
        /// while it is null.
        /// </summary>
        public BrineTo.DataModel.TemperatureControlDevice MainDevice
        {
            get => _mainDevice;
            private set
            {
                SetProperty(ref _mainDevice, value);
                RaisePropertyChanged(nameof(MainControlVisibility));    // Make this visible when the main device data becomes available
            }
        }
        /// <summary>
        /// InitSensors assigns the created cartridge through this property so bindings are
        /// notified.
        /// </summary>
        private TemperatureCartridge temperatureCartridge
        {
            get => _temperatureCartridge;
            set
            {
                SetProperty(ref _temperatureCartridge, value);
                RaisePropertyChanged(nameof(temperatureCartridge));
            }
        }

        public List<string> CoreProtocols
        {
            get { return _coreProtocols; }
            set { SetProperty(ref _coreProtocols, value); }
        }
        public string SelectedProtocol
        {
            get { return _selectedProtocol; }
            set { SetProperty(ref _selectedProtocol, value); }
        }
        /// <summary>
        /// Besides the value itself, the two derived flags EnableIndividualControl and ProtocolIdle
        /// are notified so their bindings refresh.
        /// </summary>
        public bool ProtocolRunning
        {
            get { return _protocolRunning; }
            set
            {
                SetProperty(ref _protocolRunning, value);
                RaisePropertyChanged(nameof(ProtocolRunning));
                RaisePropertyChanged(nameof(EnableIndividualControl));
                RaisePropertyChanged(nameof(ProtocolIdle));
            }
        }
        public bool ProtocolIdle { get { return !_protocolRunning; } }
        /// <summary>
        /// Set false in the constructor and afterwards only by OnOpenDeviceReturn. Most commands
        /// observe it as their enabling condition.
        /// </summary>
        public bool IsOpenOK
        {
            get => _isOpenOK;
            set
            {
                SetProperty(ref _isOpenOK, value);
                RaisePropertyChanged(nameof(_canRecord));
                RaisePropertyChanged(nameof(EnableInit));
            }
        }
        /// <summary>
        /// Init stays available until an open reply succeeds. After a failed open it can be pressed
        /// again.
        /// </summary>
        public bool EnableInit => !IsOpenOK;
        public bool EnableIndividualControl => !_protocolRunning;
        /// <summary>
        /// Recording needs both a successful open and at least one controller data snapshot.
        /// CreateOutputFile builds its device columns from that snapshot.
        /// </summary>
        private bool _canRecord => IsOpenOK && BrineToTempData != null;
        /// <summary>
        /// All commands are created in the constructor. Their enabling conditions come from the
        /// properties passed to ObservesCanExecute.
        /// </summary>
        public DelegateCommand OpenCloseButtonCommand { get; set; }
        public DelegateCommand<BrineTo.DataModel.TemperatureControlDevice> ResetDeviceCommand { get; set; }
        public DelegateCommand ReadDevicesCommand { get; set; }
        public DelegateCommand<BrineTo.DataModel.TemperatureControlDevice> WriteConfigCommand { get; set; }
        public DelegateCommand<object> SetOutputStageCommand { get; set; }
        public DelegateCommand<System.Collections.IList> SaveDefaultMainControlCommand { get; set; }
        public DelegateCommand<System.Collections.IList> SaveDefaultAirCondControlCommand { get; set; }
        public DelegateCommand<object> SetTemperatureCommand { get; set; }
        public DelegateCommand<BrineTo.DataModel.TemperatureControlDevice> ResetConfigCommand { get; set; }
        public DelegateCommand<object> SetFanControlStatusCommand { get; set; }
        public DelegateCommand<TemperatureView> ChartLoadedCommand { get; set; }
        public DelegateCommand StartStopRecordingCommand { get; set; }
        public DelegateCommand<object> RunProtocolCommand { get; set; }

        /// <summary>
        /// Assigned on the UI dispatcher from each data reply. It becomes null if a reply carries
        /// no main device data.
        /// </summary>
        public BrineTo.DataModel.TemperatureData MainDeviceTempData
        {
            get => _mainDeviceTempData;
            private set => SetProperty(ref _mainDeviceTempData, value);
        }
        /// <summary>
        /// Setting it also refreshes MainCh2Visibility, which collapses the second-channel controls
        /// for single-channel controllers.
        /// </summary>
        public bool MultiChannelMain
        {
            get => _multiChannelMain;
            private set
            {
                SetProperty(ref _multiChannelMain, value);
                RaisePropertyChanged(nameof(MainCh2Visibility));
            }
        }
        public Visibility MainCh2Visibility => MultiChannelMain ? Visibility.Visible : Visibility.Collapsed;

        public Visibility MainControlVisibility => MainDevice == null ? Visibility.Collapsed : Visibility.Visible;
        public BrineTo.DataModel.TemperatureData AirConDeviceTempData
        {
            get => _airconDeviceTempData;
            private set => SetProperty(ref _airconDeviceTempData, value);
        }
        public Visibility AirCondVisibility => AirCondDevice == null ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Rebuilt on each Init from the setting parameters. OnOpenDeviceReturn then fills control
        /// values from saved defaults and current values from the first read.
        /// </summary>
        public ObservableCollection<DisplayableParam> MainParams
        {
            get => _mainParams;
            set => SetProperty(ref _mainParams, value);
        }
        public ObservableCollection<DisplayableParam> AirCondParams
        {
            get => _airCondParams;
            set => SetProperty(ref _airCondParams, value);
        }
        public string OpenCloseButtonLabel
        {
            get { return _openCloseButtonLabel; }
            set { SetProperty(ref _openCloseButtonLabel, value); }
        }

        /// <summary>
        /// Resolved from the container on each access rather than cached.
        /// </summary>
        public CentralSystemData SystemData => Unity.UnityContainerExtensions.Resolve(BranoTro.Common.UnityIoC.AppContainer, typeof(CentralSystemData)) as CentralSystemData;
        /// <summary>
        /// Session of the active instrument, or null when none matches. The constructor and
        /// OnSelectedInstrumentChanged look it up by the central controller's ActiveInstrumentID.
        /// </summary>
        public SessionInsData SessionInsData
        {
            get { return _sessionInsData; }
            set { SetProperty(ref _sessionInsData, value); }
        }
        /// <summary>
        /// The view writes edited set points into this list by index, and OnSetTemperature reads
        /// them.
        /// </summary>
        public List<float> TECTemperatureTargets
        {
            get { return _temperatureTargets; }
            set { SetProperty(ref _temperatureTargets, value); }
        }

        private OutputStageCommand _myCh1SelectedItem;
        /// <summary>
        /// InitCommands sets both selections to the first entry, "Static OFF".
        /// </summary>
        public OutputStageCommand MyCH1SelectedCommand
        {
            get { return _myCh1SelectedItem; }
            set
            {
                SetProperty(ref _myCh1SelectedItem, value);
            }
        }
        private OutputStageCommand _myCh2SelectedItem;
        public OutputStageCommand MyCH2SelectedCommand
        {
            get { return _myCh2SelectedItem; }
            set
            {
                SetProperty(ref _myCh2SelectedItem, value);
            }
        }
        /// <summary>
        /// Sensors of cartridge channel 1. All four channel lists are assigned only when the
        /// cartridge initializes successfully.
        /// </summary>
        public ObservableCollection<ChannelSensor> Channel1Data
        {
            get { return _channel1Data; }
            set { SetProperty(ref _channel1Data, value); }
        }
        public ObservableCollection<ChannelSensor> Channel2Data
        {
            get { return _channel2Data; }
            set { SetProperty(ref _channel2Data, value); }
        }
        public ObservableCollection<ChannelSensor> Channel3Data
        {
            get { return _channel3Data; }
            set { SetProperty(ref _channel3Data, value); }
        }
        public ObservableCollection<ChannelSensor> Channel4Data
        {
            get { return _channel4Data; }
            set { SetProperty(ref _channel4Data, value); }
        }
        /// <summary>
        /// Switched between "Start Recording" and "Stop Recording" by OnStartStopRecording.
        /// </summary>
        public string RecordLabel
        {
            get { return _recordLabel; }
            set { SetProperty(ref _recordLabel, value); }
        }
        public string PollingLabel
        {
            get { return _pollingLabel; }
            set { SetProperty(ref _pollingLabel, value); }
        }

        public ObservableCollection<LineChartData> TempChartData
        {
            get => _tempChartData;
            set
            {
                // SetProperty skips a value equal to the current one, so the same recording
                // collection is first swapped out for null. That forces a change notification and
                // a chart redraw even though the collection reference is unchanged.
                SetProperty(ref _tempChartData, null);
                SetProperty(ref _tempChartData, value);
            }
        }
        public ObservableCollection<LineChartData> HumChartData
        {
            get => _humChartData;
            set
            {
                SetProperty(ref _humChartData, null);
                SetProperty(ref _humChartData, value);
            }
        }
        public ObservableCollection<LineChartData> PowerChartData
        {
            get => _powerChartData;
            set
            {
                SetProperty(ref _powerChartData, null);
                SetProperty(ref _powerChartData, value);
            }
        }
        public string TempChartTitle
        {
            get => _tempChartTitle;
            set => SetProperty(ref _tempChartTitle, value);
        }
        public string HumChartTitle
        {
            get => _humChartTitle;
            set => SetProperty(ref _humChartTitle, value);
        }
        public string PowerChartTitle
        {
            get => _powerChartTitle;
            set => SetProperty(ref _powerChartTitle, value);
        }
        /// <summary>
        /// Starts as the temperature label from the axis-label dictionary.
        /// </summary>
        public string ChartYAxisLabel
        {
            get { return _chartYAxisLable; }
            set { SetProperty(ref _chartYAxisLable, value); }
        }
        /// <summary>
        /// Becomes Visible once the cartridge initializes.
        /// </summary>
        public Visibility IsSensorVisible
        {
            get { return _sensorVisible; }
            set
            {
                SetProperty(ref _sensorVisible, value);
                RaisePropertyChanged(nameof(IsSensorVisible));
            }
        }
        public bool DisableSensorInit { get { return !_isSensorInit; } }

        /// <summary>
        /// Bound to the controls that must not be used during recording.
        /// </summary>
        public bool ButtonsEnabled
        {
            get { return _buttonsEnabled; }
            set { SetProperty(ref _buttonsEnabled, value); }
        }
        /// <summary>
        /// FinishDataCollection sets it true while the images are rendered and then restores the
        /// value it had before.
        /// </summary>
        public bool ShowLegendInPlot
        {
            get => _showLegendInPlot;
            set
            {
                SetProperty(ref _showLegendInPlot, value);
            }
        }

        #region c'tor / d'tor
        /// <summary>
        /// Builds every command, subscribes to the instrument reply events and picks the session of
        /// the active instrument. The controllers are not opened here; that waits for the Init
        /// command.
        /// </summary>
        public TemperatureViewModel(IRegionManager regionManager) : base(regionManager)
        {
            Title = "Temperature-TEC";
            _regionManager = regionManager;
            _centralController = BranoTro.Common.UnityIoC.AppContainer.Resolve<CentralControl>();
            // ObservesCanExecute replaces the enabling check with the observed property and
            // re-evaluates it whenever that property raises PropertyChanged. Init is therefore
            // enabled exactly while IsOpenOK is false.
            OpenCloseButtonCommand = new DelegateCommand(OnInitCommand).ObservesCanExecute(() => EnableInit);
            ResetDeviceCommand = new DelegateCommand<BrineTo.DataModel.TemperatureControlDevice>(OnResetDevice, CanResetDevice).ObservesCanExecute(() => IsOpenOK);
            ReadDevicesCommand = new DelegateCommand(OnReadDevices, CanReadDevice).ObservesCanExecute(() => IsOpenOK);
            WriteConfigCommand = new DelegateCommand<BrineTo.DataModel.TemperatureControlDevice>(OnWriteConfig).ObservesCanExecute(() => IsOpenOK);
            SetOutputStageCommand = new DelegateCommand<object>(OnOutputStage).ObservesCanExecute(() => IsOpenOK);
            // The two save-default commands observe no property, so they stay enabled even before
            // the controllers are open.
            SaveDefaultMainControlCommand = new DelegateCommand<System.Collections.IList>(OnSaveDefaultMainControlParams);
            SaveDefaultAirCondControlCommand = new DelegateCommand<System.Collections.IList>(OnSaveDefaultAirCondControlParams);
            SetTemperatureCommand = new DelegateCommand<object>(OnSetTemperature).ObservesCanExecute(() => IsOpenOK);
            ResetConfigCommand = new DelegateCommand<BrineTo.DataModel.TemperatureControlDevice>(OnResetConfig).ObservesCanExecute(() => IsOpenOK);
            SetFanControlStatusCommand = new DelegateCommand<object>(OnSetFanControlStatus).ObservesCanExecute(() => IsOpenOK);
            ChartLoadedCommand = new DelegateCommand<TemperatureView>(OnChartLoaded);
            // Observes a private property by name. This is why IsOpenOK, IsSensorInit and the data
            // reply handler raise PropertyChanged for "_canRecord".
            StartStopRecordingCommand = new DelegateCommand(OnStartStopRecording).ObservesCanExecute(() => _canRecord);
            RunProtocolCommand = new DelegateCommand<object>(OnRunProtocol).ObservesCanExecute(() => IsOpenOK);

            // Subscribe without a thread option uses Prism's default publisher-thread delivery, so
            // each handler runs on whichever thread publishes the reply.
            EventAggregator.GetEvent<BranoTro.DataModel.Event.TecOpenDeviceReturnEvent>().Subscribe(OnOpenDeviceReturn);
            EventAggregator.GetEvent<BranoTro.DataModel.Event.SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<BranoTro.DataModel.Event.TecDeviceDataReturnEvent>().Subscribe(OnTempDeviceDataReturn);
            EventAggregator.GetEvent<BranoTro.DataModel.Event.TecReadParamReturnEvent>().Subscribe(OnReadParamReturn);
            EventAggregator.GetEvent<BranoTro.DataModel.Event.TecReadParamsReturnEvent>().Subscribe(OnReadParamsReturn);
            EventAggregator.GetEvent<BranoTro.DataModel.Event.TecRunProtocolReturnEvent>().Subscribe(OnRunProtocolReturn);
            EventAggregator.GetEvent<BranoTro.DataModel.Event.TecStopProtocolReturnEvent>().Subscribe(OnStopProtocolReturn);
            EventAggregator.GetEvent<BranoTro.DataModel.Event.TecRunProtocolCompletionReturnEvent>().Subscribe(OnProtocolCompletionReturn);

            // Assigning through the property raises the change notifications, so every
            // IsOpenOK-gated command starts disabled.
            IsOpenOK = false;
            BrineToTempData = null;
            // FirstOrDefault leaves SessionInsData null when no session matches the active
            // instrument. OnInitCommand checks for that before doing anything.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
            _dialogService = Unity.UnityContainerExtensions.Resolve(BranoTro.Common.UnityIoC.AppContainer, typeof(IDialogService)) as IDialogService;
            
            LCLog.Debug("TemperatureViewModel created");
        }
        /// <summary>
        /// The base teardown runs first, then Cleanup releases this view model's timer, files,
        /// charts and instrument controllers.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            Cleanup();
        }
        public override bool CanClose()
        {
            // Before initialization nothing is running, so the screen can close freely. After it,
            // closing is refused only while a protocol runs.
            if (!IsOpenOK)  // not initialized so nothing going on
            {
                return true;
            }
            // A running protocol keeps the screen open and tells the user why.
            if (ProtocolRunning)
            {
                ToastNotifications.ShowWarningToast("Protocol is in progress.  Please wait for completion before closing or stop it and then close.", true);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Events are unsubscribed first, so replies arriving during teardown do not touch a view
        /// model being torn down.
        /// </summary>
        public override void Cleanup()
        {
            EventAggregator.GetEvent<BranoTro.DataModel.Event.TecOpenDeviceReturnEvent>().Unsubscribe(OnOpenDeviceReturn);
            EventAggregator.GetEvent<BranoTro.DataModel.Event.SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<BranoTro.DataModel.Event.TecDeviceDataReturnEvent>().Unsubscribe(OnTempDeviceDataReturn);
            EventAggregator.GetEvent<BranoTro.DataModel.Event.TecReadParamReturnEvent>().Unsubscribe(OnReadParamReturn);
            EventAggregator.GetEvent<BranoTro.DataModel.Event.TecReadParamsReturnEvent>().Unsubscribe(OnReadParamsReturn);
            EventAggregator.GetEvent<BranoTro.DataModel.Event.TecRunProtocolReturnEvent>().Unsubscribe(OnRunProtocolReturn);
            EventAggregator.GetEvent<BranoTro.DataModel.Event.TecStopProtocolReturnEvent>().Unsubscribe(OnStopProtocolReturn);
            EventAggregator.GetEvent<BranoTro.DataModel.Event.TecRunProtocolCompletionReturnEvent>().Unsubscribe(OnProtocolCompletionReturn);

            // The timer is static, so clearing it here also removes it for any other instance.
            if (_refreshTimer != null)
            {
                _refreshTimer.Stop();
                _refreshTimer.Dispose();
                _refreshTimer = null;
            }

            // Polling is stopped before the recording is finished, and the controllers are
            // released afterwards.
            StopPollObjectTemp();

            if (_recordData)
            {
                FinishDataCollection();
            }

            // The charts are disposed only after FinishDataCollection above, which renders them
            // into the saved images.
            _temperatureView.HumChart.Dispose();
            _temperatureView.PowerChart.Dispose();
            _temperatureView.TempChart.Dispose();
            // Uninit is sent only when an open reply succeeded and a session still exists,
            // matching the earlier InitTemperatureControl command.
            if (SessionInsData != null && IsOpenOK)
            {
                var command = new CommandMessage(CommandType.UninitTemperatureControl);
                command.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(command);
            }
            // The cartridge is closed last, after its final readings have been written.
            _temperatureCartridge?.Close();
        }
        #endregion
        #region Initializations
        /// <summary>
        /// The CommandId values are compared against the output-stage status numbers from the
        /// devices when SaveData fills the Control columns.
        /// </summary>
        private void InitCommands()
        {
            _outputStageCommands.Add(new OutputStageCommand() { CommandId = 0, CommandName = "Static OFF" });
            _outputStageCommands.Add(new OutputStageCommand() { CommandId = 1, CommandName = "Static ON" });
            _outputStageCommands.Add(new OutputStageCommand() { CommandId = 2, CommandName = "Live OFF/ON" });
            _outputStageCommands.Add(new OutputStageCommand() { CommandId = 3, CommandName = "HW Enable" });

            MyCH1SelectedCommand = _outputStageCommands[0];
            MyCH2SelectedCommand = _outputStageCommands[0];
        }
        /// <summary>
        /// Runs the open sequence, and the order of its steps matters. Saved page parameters come
        /// first, so the timer interval and the cartridge settings use them. The controller open
        /// command is sent before the parameter lists are rebuilt, and polling is started without
        /// waiting for the open reply.
        /// </summary>
        private void OnInitCommand()
        {
            try
            {
                // Both a session and a connected state are required. Otherwise the method returns
                // with a warning and changes nothing.
                if (SessionInsData == null || SessionInsData.InstrumentConnectionState != ConnectionState.Connected)
                {
                    ToastNotifications.ShowWarningToast("Please Connect instrument first.", true);
                    return;
                }
                // The thermal control unit from the installed core configuration supplies both
                // controller device descriptions.
                ThermalControl thermalControl = SessionInsData.InstrumentConfiguration.MgCore.InstalledCoreConfig.ThermalControlUnit;

                if (!thermalControl.HasThermalControl)
                {
                    ToastNotifications.ShowWarningToast("This core configuration doesn't have thermal control.", true);
                    return;
                }

                // Must run before the timer and InitSensors, which read LoggingInterval, the
                // conversion model, the simulate flag and the device number that it may overwrite.
                UpdateParameters();
                InitCommands();

                bool isDefaultParams = false;
                // GetParams reports through the out flag when it fell back to the default
                // definitions. The user is then told with a persistent error toast.
                tecParams = TECParamsDefinition.GetParams(out isDefaultParams);
                if (isDefaultParams)
                {
                    ToastNotifications.ShowErrorToast("Error reading custom TecParams. SolmetoCal uses the default instead.", false);
                }

                // The timer is created with the interval in force when Init runs. It is started
                // only when recording begins.
                _refreshTimer = new System.Timers.Timer(LoggingInterval);
                _refreshTimer.Elapsed += OnTimedEvent;
                _refreshTimer.AutoReset = true;

                // check sensor connection
                InitSensors();

                // The air-conditioning device may be null. Everything that follows handles that
                // case.
                MainDevice = thermalControl.MainControlDevice;
                AirCondDevice = thermalControl.AirCondControlDevice;
                // The main device is always the first entry in the list sent to the instrument.
                List<BrineTo.DataModel.TemperatureControlDevice> controlDevices = new List<BrineTo.DataModel.TemperatureControlDevice>() { MainDevice };
                if (AirCondDevice != null)
                    controlDevices.Add(AirCondDevice);

                // The second-channel columns and plots depend on this flag.
                MultiChannelMain = MainDevice.Channels.Count > 1;

                var openTECMessage = new CommandMessage(CommandType.InitTemperatureControl);
                // The air-conditioning device is sent only when the configuration has one. The
                // main device is always first in the list.
                openTECMessage.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.TemperatureDevicesInfo], controlDevices);
                openTECMessage.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(openTECMessage);

                // MainParams is rebuilt here. When the open reply arrives, OnOpenDeviceReturn
                // fills these entries with saved defaults and read values.
                MainParams = new ObservableCollection<DisplayableParam>(InitDisplayableParams(tecParams, MainDevice));
                if (AirCondDevice != null)
                {
                    AirCondParams = new ObservableCollection<DisplayableParam>(InitDisplayableParams(tecParams, AirCondDevice));
                }
                // Polling starts whether or not the open succeeds. Controller data replies begin
                // arriving through OnTempDeviceDataReturn.
                StartPollObjectTemp();
            }
            catch (Exception error)
            {
                // Any exception ends the sequence at the failing step. It is only logged, with no
                // toast.
                LCLog.Error("OnOpenCloseCommand error: " + error.Message, error);

            }
        }
        /// <summary>
        /// Defaults, the first device read and the protocol list are loaded only while not yet
        /// open. They run whatever bOK is, and before IsOpenOK changes, so a second reply after a
        /// successful open does not reload them.
        /// </summary>
        protected void OnOpenDeviceReturn(bool bOK)
        {
            if (!IsOpenOK)
            {
                GetDefaultControlParams();
                OnReadDevices();
                ListCoreProtocols();
            }
            IsOpenOK = bOK;
        }

        #endregion
        #region Control methods
        /// <summary>
        /// Reads TECControlConfig.json from the control protocol folder. The file maps "MainDevice"
        /// and "AirCondDevice" to parameter lists, and each saved DefaultValue is copied into the
        /// ControlValue of the displayed parameter with the same ID. If the file is missing,
        /// nothing changes.
        /// </summary>
        private void GetDefaultControlParams()
        {
            string path = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.ControlProtocol), "TECControlConfig.json");
            if (File.Exists(path))
            {
                var deviceDefaultParams = BranoTro.Common.Serialization.FromJsonFile<Dictionary<string, List<ITecParam>>>(path);
                if (deviceDefaultParams != null && deviceDefaultParams.ContainsKey("MainDevice"))
                {
                    deviceDefaultParams["MainDevice"].ForEach(param =>
                    {
                        // A saved parameter ID that is not among the displayed settings is
                        // skipped.
                        MainParams.Where(p => p.Param.ParamID == param.ParamID).ToList().ForEach(p => p.ControlValue = param.DefaultValue);
                    });
                }
                // Each device's entry is optional, so a file saved for only one device still
                // loads.
                if (deviceDefaultParams != null && deviceDefaultParams.ContainsKey("AirCondDevice"))
                {
                    deviceDefaultParams["AirCondDevice"].ForEach(param =>
                    {
                        AirCondParams.Where(p => p.Param.ParamID == param.ParamID).ToList().ForEach(p => p.ControlValue = param.DefaultValue);
                    });
                }
            }
        }
        /// <summary>
        /// Called by the view with its current selection of main parameters.
        /// </summary>
        public void OnSaveDefaultMainControlParams(System.Collections.IList selectedParams)
        {
            SaveDefaultControlParams(selectedParams, "MainDevice");
        }
        public void OnSaveDefaultAirCondControlParams(System.Collections.IList selectedParams)
        {
            SaveDefaultControlParams(selectedParams, "AirCondDevice");
        }
        /// <summary>
        /// Merges the selected parameters' current values into the saved defaults of one device and
        /// rewrites the file. The selection items must be DisplayableParam, because each one is
        /// cast. Both the on-screen ControlValue and the parameter's own default are updated, so a
        /// later reset writes the new value.
        /// </summary>
        private void SaveDefaultControlParams(System.Collections.IList selectedParams, string deviceName)
        {
            string path = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.ControlProtocol), "TECControlConfig.json");
            Dictionary<string, List<ITecParam>> deviceDefaultParams = new Dictionary<string, List<ITecParam>>();
            if (File.Exists(path))
            {
                // The existing file is read first, so a save for one device keeps the other
                // device's entries.
                deviceDefaultParams = BranoTro.Common.Serialization.FromJsonFile<Dictionary<string, List<ITecParam>>>(path);
            }
            ObservableCollection<DisplayableParam> paramToWorkOn = new ObservableCollection<DisplayableParam>();
            if (deviceName == "MainDevice")
            {
                paramToWorkOn = MainParams;
            }
            else if (deviceName == "AirCondDevice")
            {
                paramToWorkOn = AirCondParams;
            }
            // A device with no saved entry yet gets an empty list, so saving never fails on a
            // first save.
            if (!deviceDefaultParams.ContainsKey(deviceName))
            {
                deviceDefaultParams[deviceName] = new List<ITecParam>();
            }
            foreach (var p in selectedParams)
            {
                // The selection holds untyped items from the view, so each one is cast before use.
                var param = ((DisplayableParam)p).Param;
                // The device's current read value becomes the new default.
                var newDefault = ((DisplayableParam)p).GetNumberValue(((DisplayableParam)p).CurrentValue);
                // The default also becomes the control value on screen, so a later reset uses it.
                paramToWorkOn.Where(p => p?.Param.ParamID == param.ParamID).First().ControlValue = newDefault;
                param.UpdateDefault(newDefault);
                if (deviceDefaultParams[deviceName].Exists(p => p.ParamID == param.ParamID))
                {
                    // Only the default of an existing entry is updated, so its other stored fields
                    // stay as they were.
                    deviceDefaultParams[deviceName].Where(p => p.ParamID == param.ParamID).First().UpdateDefault(newDefault);
                }
                else
                {
                    // A parameter that is not yet in the file is stored whole; one that is already
                    // there only has its default updated.
                    deviceDefaultParams[deviceName].Add(param);
                }
            }
            // The whole file is rewritten, so defaults of the other device read from it are kept.
            Serialization.ToJsonFile(path, deviceDefaultParams);
        }

        /// <summary>
        /// Keeps only the definitions marked IsSetting, so read-only values never get an editable
        /// row. Both devices receive rows built from the same definition list.
        /// </summary>
        private List<DisplayableParam> InitDisplayableParams(List<ITecParam> tecParams, BrineTo.DataModel.TemperatureControlDevice device)
        {
            List<DisplayableParam> displayableParams = new List<DisplayableParam>();
            foreach (ITecParam param in tecParams)
            {
                if (param.IsSetting)
                {
                    displayableParams.Add(new DisplayableParam { Param = param });
                }
            }
            return displayableParams;
        }
        private void OnResetConfig(BrineTo.DataModel.TemperatureControlDevice device)
        {
            // Reset writes the stored default (ControlValue), while OnWriteConfig writes the
            // edited current value. Parameters with no default are skipped.
            foreach (var param in device.Equals(MainDevice) ? MainParams.ToList() : AirCondParams.ToList())
            {
                if (!string.IsNullOrEmpty(param.ControlValue))
                {
                    // CurrentValue is set locally before the write is sent, so the grid shows the
                    // written value before any read-back.
                    var newVal = param.GetNumberValue(param.ControlValue);
                    param.CurrentValue = newVal;
                    WriteParam(device, param.Param, newVal);
                }
            }
        }

        private bool CanInitialize() { return IsOpenOK; }
        private bool CanResetDevice(BrineTo.DataModel.TemperatureControlDevice b) { return IsOpenOK; }
        /// <summary>
        /// Sends a reset for one controller, with the device description serialized to JSON.
        /// Failures while building or sending are only logged.
        /// </summary>
        private void OnResetDevice(BrineTo.DataModel.TemperatureControlDevice controlDevice)
        {
            try
            {
                LCLog.Debug("OnResetDevice");

                LCLog.Debug("Reset TEC device\n");

                var command = new CommandMessage(CommandType.ResetTemperatureControlDevice);
                command.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureDevice], Serialization.ToJson(controlDevice));
                command.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(command);
            }
            catch (Exception error)
            {
                LCLog.Error("OnResetDevice error: " + error.Message, error);

            }
        }
        private bool CanReadDevice() { return IsOpenOK; }
        /// <summary>
        /// Sends one ReadDevices command per present controller, each carrying that device's
        /// displayed parameter definitions. A ReadProtocolStatus request follows, so reply handlers
        /// refresh values and protocol state.
        /// </summary>
        private void OnReadDevices()
        {
            try
            {
                LCLog.Debug("OnReadDevices");
                LCLog.Debug("Read devices\n");

                var command = new CommandMessage(CommandType.ReadDevices);
                // The device is sent as JSON text, and the parameter list is attached as an
                // object.
                command.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureDevice], Serialization.ToJson(MainDevice));
                command.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.TemperatureParams], MainParams.Select(x => x.Param).ToList());
                command.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(command);

                if (AirCondDevice != null)
                {
                    command = new CommandMessage(CommandType.ReadDevices);
                    command.TargetIPAddress = SessionInsData.IPAddress;
                    command.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureDevice], Serialization.ToJson(AirCondDevice));
                    command.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.TemperatureParams], AirCondParams.Select(x => x.Param).ToList());
                    _centralController.SendToInstrument(command);
                }

                // A separate command that asks for the protocol status.
                command = new CommandMessage(CommandType.ReadProtocolStatus);
                command.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(command);
            }
            catch (Exception error)
            {
                LCLog.Error("OnReadDevices error: " + error.Message, error);

            }
        }
        /// <summary>
        /// The tuple holds the success flag, the device, one parameter with its values and a
        /// timestamp. A failure is reported, but the returned values are still shown.
        /// </summary>
        private void OnReadParamReturn((bool, BrineTo.DataModel.TemperatureControlDevice, Tuple<ITecParam, float[]>, System.Nullable<DateTimeOffset>) obj)
        {
            if (!obj.Item1)
            {
                LCLog.Error("OnReadParamReturn error: Param " + obj.Item3?.Item1?.ParamName);
                ToastNotifications.ShowErrorToast("Error returned reading parameter " + obj.Item3?.Item1?.ParamName + ".", false);
            }
            ProcessReadParam(obj.Item2, obj.Item3, obj.Item4);
        }
        /// <summary>
        /// Same shape as the single-parameter reply, but with a list of parameter-value pairs for
        /// one device. Each pair goes through ProcessReadParam.
        /// </summary>
        private void OnReadParamsReturn((bool, BrineTo.DataModel.TemperatureControlDevice, List<Tuple<ITecParam, float[]>>, System.Nullable<DateTimeOffset>) obj)
        {
            if (!obj.Item1)
            {
                LCLog.Error("OnReadParamsReturn error");
                ToastNotifications.ShowErrorToast("Error returned reading parameters.", false);
            }
            foreach (var param_Val in obj.Item3)
            {
                ProcessReadParam(obj.Item2, param_Val, obj.Item4);
            }
        }
        private void OnRunProtocolReturn((bool, bool?) obj)
        {
            // A null second value means the reply is the start acknowledgement. True means
            // completed and false means stopped; both end the run.
            if (!obj.Item2.HasValue)
            {
                if (obj.Item1)
                {
                    ToastNotifications.ShowInfoToast("EOS Protocol started.", true);
                }
                else
                {
                    ToastNotifications.ShowWarningToast("EOS Protocol failed to start.", true);
                    ProtocolRunning = false;
                }
                return;
            }
            if (obj.Item2 == true)
            {
                ToastNotifications.ShowInfoToast("EOS Protocol completed.", true);
            }
            else
            {
                ToastNotifications.ShowInfoToast("EOS Protocol stopped.", true);
            }
            ProtocolRunning = false;
        }
        /// <summary>
        /// Whatever the result, the run is treated as ended.
        /// </summary>
        private void OnStopProtocolReturn(bool rtn)
        {
            if (rtn)
            {
                ToastNotifications.ShowInfoToast("EOS Protocol stopped.", true);
            }
            else
            {
                ToastNotifications.ShowWarningToast("Error while stopping EOS Protocol.", true);
            }
            ProtocolRunning = false;
        }
        /// <summary>
        /// A true success flag means completed. A false flag after a stop request is reported as
        /// stopped. Any other false flag is a completion with error. Each case clears the running
        /// state.
        /// </summary>
        private void OnProtocolCompletionReturn((bool, ExecutedTemperatureControlProtocol) data)
        {
            if (data.Item1)
            {
                ToastNotifications.ShowInfoToast("EOS Protocol completed.", true);
            }
            else if (_isStoppingProtocol)
            {
                ToastNotifications.ShowInfoToast("EOS Protocol stopped.", true);
            }
            else
            {
                ToastNotifications.ShowWarningToast("EOS Protocol completed with error.", true);
            }
            ProtocolRunning = false;
        }
        /// <summary>
        /// Finds the displayed row with the same ParamID on the device that replied and sets its
        /// CurrentValue text. First throws when the parameter is not among that device's displayed
        /// settings. A device matching neither controller is reported as invalid.
        /// </summary>
        private void ProcessReadParam(BrineTo.DataModel.TemperatureControlDevice device, Tuple<ITecParam, float[]> param_val, DateTimeOffset? dateTime)
        {
            var param = param_val.Item1;
            var currVals = param_val.Item2;
            if (device.Equals(MainDevice))
            {
                var targetParam = MainParams.Where(x => x.Param.ParamID == param_val.Item1.ParamID).First();
                if (param.HasMultiInstance)
                {
                    // Several instances that are all equal show as one value, e.g. [25, 25] gives
                    // "25". Differing instances are listed, e.g. [25, 26] gives "25, 26".
                    targetParam.CurrentValue = currVals.All(x => (x == currVals.Average())) ? currVals.Average().ToString() : string.Join(", ", currVals);
                }
                else
                {
                    // A single-instance parameter shows only its first value.
                    targetParam.CurrentValue = currVals[0].ToString();
                }
                return;
            }
            if (device.Equals(AirCondDevice))
            {
                var targetParam = AirCondParams.Where(x => x.Param.ParamID == param_val.Item1.ParamID).First();
                // The air-conditioning rows always take the first value, even for multi-instance
                // parameters.
                targetParam.CurrentValue = currVals[0].ToString();
                return;
            }
            LCLog.Error("OnProcessReadParam error: Invalid device returned");
            ToastNotifications.ShowErrorToast("Invalid device returned.", false);
        }
        #endregion
        #region data collection and plotting
        /// <summary>
        /// The tuple holds the success flag and the data snapshot. A failed reply returns before
        /// the snapshot is replaced, so later ticks still plot and write the previous snapshot.
        /// </summary>
        private void OnTempDeviceDataReturn((bool, BrineTo.DataModel.TCMData) data)
        {
            if (!data.Item1)
            {
                LCLog.Error("OnTempDeviceDataReturn error");
                ToastNotifications.ShowErrorToast("Error reading core temp data.", true);
                return;
            }

            // Device data may arrive off the UI thread, so bound properties are updated through
            // the dispatcher.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                LCLog.Debug("OnTempDeviceDataReturn");
                // Assigning the snapshot can make recording possible for the first time, so the
                // recording command is told to re-check.
                BrineToTempData = data.Item2;
                RaisePropertyChanged(nameof(_canRecord));
                // The air-conditioning data is copied only when that device exists; otherwise the
                // empty initial object stays.
                MainDeviceTempData = BrineToTempData?.MainDeviceData;
                if (AirCondDevice != null)
                    AirConDeviceTempData = BrineToTempData.AirCondDeviceData;

                if (!TECTemperatureTargets.Any())
                {
                    TECTemperatureTargets.AddRange(MainDeviceTempData.TargetObjectTemperature);
                    TECTemperatureTargets.AddRange(AirConDeviceTempData.TargetObjectTemperature);
                }
            }));
        }
        /// <summary>
        /// Appends one point per series from the latest controller snapshot to the recording
        /// collections. Channel 1 is always plotted, channel 2 only for multi-channel controllers,
        /// and the air-conditioning series only when that device exists. Returns the snapshot
        /// timestamp, or the default value when there is no snapshot yet.
        /// </summary>
        private DateTimeOffset GraphTECDeviceData()
        {
            if (BrineToTempData == null)
            {
                return default;
            }
            // TEC points use the instrument timestamp minus the local recording start. Cartridge
            // points use the nominal running time, so the two series are timed by different
            // clocks.
            var timeElapsed = BrineToTempData.Timestamp - _startingTime;
            // The x axis is in minutes, so a snapshot stamped 90 s after the recording start plots
            // at 1.5.
            var _elapsedTime = timeElapsed.TotalMinutes;

            // append data to temperature plot
            _tempRecording.Add(new LineChartData("Main CH1 Set Point", _elapsedTime, MainDeviceTempData.TargetObjectTemperature[0], DataModel.Constants.SetPointColor, DataModel.Constants.MainCH1MarkerShape, DataModel.Constants.MainCH1MarkerSize));
            _tempRecording.Add(new LineChartData("Main CH1 Object", _elapsedTime, MainDeviceTempData.ObjectTemperature[0], DataModel.Constants.ObjectColor, DataModel.Constants.MainCH1MarkerShape, DataModel.Constants.MainCH1MarkerSize));
            _tempRecording.Add(new LineChartData("Main CH1 Sink", _elapsedTime, MainDeviceTempData.SinkTemperature[0], DataModel.Constants.SinkColor, DataModel.Constants.MainCH1MarkerShape, DataModel.Constants.MainCH1MarkerSize));

            // Power is output current times output voltage, so 2 A at 6 V plots as 12.
            _powerRecording.Add(new LineChartData("Main CH1", _elapsedTime, MainDeviceTempData.OutputCurrent[0] * MainDeviceTempData.OutputVoltage[0]));

            if (MultiChannelMain)
            {
                _tempRecording.Add(new LineChartData("Main CH2 Set Point", _elapsedTime, MainDeviceTempData.TargetObjectTemperature[1], DataModel.Constants.SetPointColor, DataModel.Constants.MainCH2MarkerShape, DataModel.Constants.MainCH2MarkerSize));
                _tempRecording.Add(new LineChartData("Main CH2 Object", _elapsedTime, MainDeviceTempData.ObjectTemperature[1], DataModel.Constants.ObjectColor, DataModel.Constants.MainCH2MarkerShape, DataModel.Constants.MainCH2MarkerSize));
                _tempRecording.Add(new LineChartData("Main CH2 Sink", _elapsedTime, MainDeviceTempData.SinkTemperature[1], DataModel.Constants.SinkColor, DataModel.Constants.MainCH2MarkerShape, DataModel.Constants.MainCH2MarkerSize));

                _powerRecording.Add(new LineChartData("Main CH2", _elapsedTime, MainDeviceTempData.OutputCurrent[1] * MainDeviceTempData.OutputVoltage[1]));
            }

            if (AirCondDevice != null)
            {
                _tempRecording.Add(new LineChartData("AirCond Set Point", _elapsedTime, AirConDeviceTempData.TargetObjectTemperature[0], DataModel.Constants.SetPointColor, DataModel.Constants.ACMarkerShape, DataModel.Constants.ACMarkerSize));
                _tempRecording.Add(new LineChartData("AirCond Object", _elapsedTime, AirConDeviceTempData.ObjectTemperature[0], DataModel.Constants.ObjectColor, DataModel.Constants.ACMarkerShape, DataModel.Constants.ACMarkerSize));
                _tempRecording.Add(new LineChartData("AirCond Sink", _elapsedTime, AirConDeviceTempData.SinkTemperature[0], DataModel.Constants.SinkColor, DataModel.Constants.ACMarkerShape, DataModel.Constants.ACMarkerSize));

                _powerRecording.Add(new LineChartData("AirCond", _elapsedTime, AirConDeviceTempData.OutputCurrent[0] * AirConDeviceTempData.OutputVoltage[0]));
            }

            // Extra sensors in the snapshot are routed by type to the temperature or humidity
            // chart. Other types are not plotted.
            foreach (var sensor in BrineToTempData.AdditionalSensors)
            {
                string name = sensor.Key;
                SensorType type = sensor.Value.Item1;
                float sensorVal = sensor.Value.Item2;
                switch (type)
                {
                    case SensorType.Temperature:
                        _tempRecording.Add(new LineChartData(name ?? "", _elapsedTime, sensorVal));
                        break;
                    case SensorType.Humidity:
                        _humRecording.Add(new LineChartData(name ?? "", _elapsedTime, sensorVal));
                        break;
                }
            }

            // Reassigning forces the charts to redraw, because the property setters pass through
            // null first.
            HumChartData = _humRecording;
            PowerChartData = _powerRecording;
            TempChartData = _tempRecording;
            LCLog.Debug(String.Format($"All data graphed: {_elapsedTime}"));
            return BrineToTempData.Timestamp;
        }
        /// <summary>
        /// Writes every displayed parameter of the chosen device that has a non-empty CurrentValue,
        /// one WriteParameter command each. An exception stops the remaining writes and is only
        /// logged.
        /// </summary>
        private void OnWriteConfig(BrineTo.DataModel.TemperatureControlDevice device)
        {
            try
            {
                foreach (var param in device.Equals(MainDevice) ? MainParams.ToList() : AirCondParams.ToList())
                {
                    if (!string.IsNullOrEmpty(param.CurrentValue)) 
                    {
                        var newVal = param.GetNumberValue(param.CurrentValue);
                        WriteParam(device, param.Param, newVal);
                    }
                }
            }
            catch (Exception error)
            {
                LCLog.Error("OnWriteConfig error: " + error.Message, error);

            }
        }
        /// <summary>
        /// Builds a WriteParameter command with the parameter definition as an object, the value as
        /// text and the device as JSON. The instance key is added only when an instance is given,
        /// so callers without one leave it out.
        /// </summary>
        private void WriteParam(BrineTo.DataModel.TemperatureControlDevice device, ITecParam param, string value, int? instance = null)
        {
            LCLog.Debug("OnWriteConfig");

            var command = new CommandMessage(CommandType.WriteParameter);
            command.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.TemperatureParam], param);
            command.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureParamValue], value);
            command.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureDevice], Serialization.ToJson(device));
            if (instance.HasValue)
            {
                command.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureDeviceInstance], instance.ToString());
            }
            command.TargetIPAddress = SessionInsData.IPAddress;
            LCLog.Debug("Set " + param.ParamName + " to: " + value + "\n");

            _centralController.SendToInstrument(command);
        }

        private bool CanSetTempreature(BrineTo.DataModel.TemperatureControlDevice b) { return IsOpenOK; }
        private void OnSetTemperature(object instance)
        {
            // The instance number from the view is 1 or 2 for the main device channels and 3 for
            // the air-conditioning device. It indexes TECTemperatureTargets from 1.
            int i = Convert.ToInt32(instance);
            BrineTo.DataModel.TemperatureControlDevice device;
            // The index is read before the switch, so an instance of 3 takes the air-conditioning
            // target from the third slot.
            float targetTemperature = TECTemperatureTargets[i - 1];
            switch (i)
            {
                case 1:
                case 2:
                    device = MainDevice;
                    break;
                case 3:
                    device = AirCondDevice;
                    // The air-conditioning device is addressed as its own instance 1, after its
                    // target has already been read from slot 3.
                    i = 1;
                    break;
                default:
                    return;
            }
            // The nominal object target temperature definition is looked up by ID in the full
            // definition list.
            var targetTempParam = tecParams.First(p => p.ParamID == (ushort)TecParamID.NominalTemperatureTargetObjectTemp);  
            WriteParam(device, targetTempParam, targetTemperature.ToString(), i);
        }
        private bool CanSetOutputStage(double? b) { return IsOpenOK; }
        /// <summary>
        /// Writes the output-stage enable status for one channel. View instances 1 and 2 are the
        /// main controller's channels, and 3 is the air-conditioning controller. Other values
        /// return without writing.
        /// </summary>
        private void OnOutputStage(object instance)
        {
            int i = Convert.ToInt32(instance);
            BrineTo.DataModel.TemperatureControlDevice device;
            TemperatureData deviceTemp;
            // First throws when the definitions contain no output-stage parameter.
            var param = tecParams.First(p => p.ParamID == (ushort)TecParamID.OutputStageEnableStatus);  // output stage
            switch (i)
            {
                case 1:
                case 2:
                    device = MainDevice;
                    deviceTemp = MainDeviceTempData;
                    break;
                case 3:
                    device = AirCondDevice;
                    deviceTemp = AirConDeviceTempData;
                    // Same mapping as OnSetTemperature: view instance 3 is instance 1 of the
                    // air-conditioning device.
                    i = 1;
                    break;
                default:
                    return;
            }
            // The value written is the output-stage status the view has bound into the latest
            // device data, not one of the OutputStageCommand IDs directly.
            WriteParam(device, param, deviceTemp.OutputStageEnableStatus[i - 1].ToString(), i);
        }
        /// <summary>
        /// The view passes "Main" or "AirCond". Any other name returns without writing. The fan
        /// status bound into that device's latest data is written without an instance number.
        /// </summary>
        private void OnSetFanControlStatus(object deviceName)
        {
            BrineTo.DataModel.TemperatureControlDevice device;
            TemperatureData deviceTemp;
            var param = tecParams.First(p => p.ParamID == (ushort)TecParamID.FanControlEnableStatus);    // change fan control to auto
            switch ((string)deviceName)
            {
                case "Main":
                    device = MainDevice;
                    deviceTemp = MainDeviceTempData;
                    break;
                case "AirCond":
                    device = AirCondDevice;
                    deviceTemp = AirConDeviceTempData;
                    break;
                default:
                    return;
            }
            WriteParam(device, param, deviceTemp.FanStatus.ToString());
        }
        /// <summary>
        /// The session is looked up again by the controller's active instrument ID.
        /// </summary>
        protected void OnSelectedInstrumentChanged(Guid instrumentID)
        {
            this.SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
        }
        /// <summary>
        /// Loads the saved "TemperatureSensors" page parameters into the sensor and logging fields.
        /// Any exception, including a missing key or a bad value, is logged, and the fields already
        /// set keep their new values.
        /// </summary>
        private void UpdateParameters()
        {
            try
            {
                Dictionary<string, string> paramDict = calManager.LoadPageParameters("TemperatureSensors");
                // With no saved page parameters, every field keeps its initial value, including
                // the 5000 ms interval.
                if (paramDict.Any())
                {
                    // The keys are read in order. If a later key is missing or cannot be parsed,
                    // the values already assigned stay and the rest keep their defaults.
                    _simulateTemperatureSensors = bool.Parse(paramDict["simulateTemperatureSensors"]);
                    _niDevNumber = paramDict["niDevNum"];
                    _conversionModel = (ConversionModel)Enum.Parse(typeof(ConversionModel), paramDict["conversionModel"]); ;
                    if (paramDict["loggingInterval"] != null)
                    {
                        // Invariant culture, so "5000.5" parses the same on any regional setting.
                        LoggingInterval = Double.Parse(paramDict["loggingInterval"], System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (Exception ex)
            {
                LCLog.Error($"UpdateParameters : error occured while reading configure file: {ex}");
            }
        }
        void InitSensors()
        {
            try
            {
                LCLog.Debug("OnInitSensors");
                // Appends a line to the session's temperature text.
                SessionInsData.TemperatureText += string.Format("Init Sensors.\n");

                string errMsg = null;
                // Cartridge creation runs on the thread pool while this thread blocks for the
                // result. errMsg is read only after GetResult has returned.
                temperatureCartridge = Task.Run(() => SolmetoCal.Hardware.TemperatureCartridge.CreateTemperatureCartridge(_conversionModel, false, out errMsg)).GetAwaiter().GetResult();
                if (!string.IsNullOrEmpty(errMsg))
                {
                    ToastNotifications.ShowErrorToast(errMsg, false);
                    return;
                }

                // A null cartridge or one with no sensors counts as no cartridge, and the screen
                // continues with controller data only.
                if (temperatureCartridge?.ChannelSensors == null || temperatureCartridge?.ChannelSensors.Count == 0)
                {
                    // The screen continues without cartridge plots or columns. IsSensorInit keeps
                    // its previous value.
                    ToastNotifications.ShowInfoToast("No temperature cartridge is connected.", true);
                    return;
                }


                // A cartridge with no calibration date is still used. The user only gets an
                // information toast.
                if (temperatureCartridge.LastCalibrated == null)
                {
                    ToastNotifications.ShowInfoToast("The connected temperature cartridge was not calibrated.", true);
                }

                // Sensor plots and columns are produced only when this returns true. Every later
                // IsSensorInit check depends on it.
                IsSensorInit = temperatureCartridge.Initialize(_simulateTemperatureSensors, _niDevNumber);
                if (IsSensorInit)
                {
                    LCLog.Debug("Init cartridge " + temperatureCartridge.ID + ": Done.\n");

                    IsSensorVisible = Visibility.Visible;
                    // Sensors are grouped into four fixed channel lists. A sensor on any other
                    // channel number is not shown.
                    Channel1Data = new ObservableCollection<ChannelSensor>(temperatureCartridge.ChannelSensors.Where(s => s.Channel == 1).Select(s => s));
                    Channel2Data = new ObservableCollection<ChannelSensor>(temperatureCartridge.ChannelSensors.Where(s => s.Channel == 2).Select(s => s));
                    Channel3Data = new ObservableCollection<ChannelSensor>(temperatureCartridge.ChannelSensors.Where(s => s.Channel == 3).Select(s => s));
                    Channel4Data = new ObservableCollection<ChannelSensor>(temperatureCartridge.ChannelSensors.Where(s => s.Channel == 4).Select(s => s));

                    // VerifySetup returns its findings through the out message, and a non-empty
                    // message is shown as a warning.
                    temperatureCartridge.VerifySetup(out var message);  // issue a warning if suspicious sensors are detected
                    if (!string.IsNullOrEmpty(message))
                    {
                        ToastNotifications.ShowWarningToast(message, true);
                    }
                }
                else
                {
                    ToastNotifications.ShowErrorToast("Init cartridge " + temperatureCartridge.ID + ": Failed", false);
                    LCLog.Debug("Init cartridge " + temperatureCartridge.ID + ": Failed.\n");
                }
            }
            catch (Exception error)
            {
                LCLog.Error("OnInitSensors error: " + error.Message, error);
                ToastNotifications.ShowErrorToast("Init Sensors error: " + error.Message, false);
                // Any exception leaves the cartridge marked as not initialized, so plotting and
                // saving skip it.
                IsSensorInit = false;
            }
        }
        

        /// <summary>
        /// Builds the protocol labels for the selection list in the form "name  :  kind". Active
        /// incubation temperatures come first, then the system post-run protocol and the custom
        /// protocol when they exist. OnRunProtocol depends on this label format.
        /// </summary>
        private void ListCoreProtocols()
        {
            List<string> protocolList = new List<string>();
            // The null-conditional chain gives null when any level of the configuration is
            // missing, and then no incubation entries are added.
            var tecPreconditioningConfiguration = _sessionInsData.InstrumentConfiguration?.MgCore?.InstalledCoreConfig?.ThermalControlUnit?.IncubationTemperatures;
            if (tecPreconditioningConfiguration != null)
            {
                foreach (var t in tecPreconditioningConfiguration)
                {
                    if (t.IsActive)
                    {
                        // Each active incubation temperature can add up to three entries, one for
                        // each protocol it defines.
                        if (t.ConditioningProtocol != null) { protocolList.Add(t.ProtocolTemperature.GetDisplayName() + "  :  Pre-Cool"); }
                        if (t.ControlProtocol != null) { protocolList.Add(t.ProtocolTemperature.GetDisplayName() + "  :  Control"); }
                        if (t.PostRunProtocol != null) { protocolList.Add(t.ProtocolTemperature.GetDisplayName() + "  :  Post-Run"); }
                    }
                }
            }
            // The system post-run label uses the name "System", which OnRunProtocol checks for.
            if (_sessionInsData.InstrumentConfiguration?.MgCore?.InstalledCoreConfig?.ThermalControlUnit?.SystemPostRunProtocol != null)
            {
                protocolList.Add("System  :  Post-Run");
            }
            // The custom protocol is listed only while its JSON file exists. It is loaded again
            // when run, so edits made in between are picked up.
            var cp = LoadCustomProtocol();
            if (cp != null)
            {
                protocolList.Add("Custom  :  " + cp.Name);
            }

            CoreProtocols = protocolList;
        }


        #endregion
        #region Commands
        // file timer
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Elapsed is raised on a thread-pool thread. The work is marshalled to the UI
            // dispatcher because it changes bound collections, chart properties and the shared
            // writers.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Elapsed time is nominal: it adds the interval on each tick rather than
                    // reading a clock. With the 5000 ms default, each tick adds 5, so the third
                    // tick records 15 s.
                    _runningTime += LoggingInterval / 1000;     //In seconds
                    // GraphTSCData calls GetSensorReadings. SaveData afterwards writes the
                    // cartridge's converted values and LastReadTimeStamp without reading again.
                    GraphTSCData();
                    GraphTECDeviceData();
                    SaveData();
                }
                catch (Exception error)
                {
                    LCLog.Error("OnTimedEvent error: " + error.Message, error);

                }
            }), DispatcherPriority.Render);
        }
        /// <summary>
        /// The view passes itself when its charts load. Cleanup and SaveChartImage need its three
        /// chart controls.
        /// </summary>
        private void OnChartLoaded(TemperatureView view)
        {
            _temperatureView = view;
        }
        private void OnStartStopRecording()
        {
            try
            {
                LCLog.Debug("OnStartStopRecording");

                // One command both starts and stops recording. The flag is toggled first, and the
                // branches act on its new value.
                _recordData = !_recordData;  // toggle recording mode
                if (!_recordData)
                {
                    // The timer exists here because recording is only enabled after an open reply,
                    // and the open reply follows Init, which created the timer.
                    if (_refreshTimer.Enabled)
                    {
                        _refreshTimer.Stop();
                    }

                    LCLog.Debug("Stop Recording Sensor Data\n");
                    RecordLabel = "Start Recording";
                    // Closes the files and saves the chart images for the recording just stopped.
                    FinishDataCollection();
                    ButtonsEnabled = true;
                }
                else
                {
                    // The start time must be set before CreateOutputFile, because the file names
                    // and chart titles are derived from it.
                    _startingTime = DateTimeOffset.Now;

                    if (!_refreshTimer.Enabled)
                    {
                        _refreshTimer.Start();
                    }
                    // Reset so that the first tick of the new recording records one interval.
                    _runningTime = 0;

                    TempChartTitle = "Temperature Plot (" + _startingTime.ToString(DataModel.Constants.SolmetoCalDateTimeFormat) + ")";
                    HumChartTitle = "Humidity Plot (" + _startingTime.ToString(DataModel.Constants.SolmetoCalDateTimeFormat) + ")";
                    PowerChartTitle = "Power Plot (" + _startingTime.ToString(DataModel.Constants.SolmetoCalDateTimeFormat) + ")";

                    LCLog.Debug("Start Recording Sensor Data\n");
                    RecordLabel = "Stop Recording";
                    outputPath = CreateOutputFile();    // Sets up data files for recording test results

                    // New collections are created so that a new recording starts with empty
                    // charts. The earlier recording's points stay in the old collections.
                    _tempRecording = new ObservableCollection<LineChartData>();
                    _humRecording = new ObservableCollection<LineChartData>();
                    _powerRecording = new ObservableCollection<LineChartData>();
                    HumChartData = _humRecording;
                    PowerChartData = _powerRecording;
                    TempChartData = _tempRecording;
                    // Other buttons stay disabled until recording stops, so settings cannot be
                    // changed during data collection.
                    ButtonsEnabled = false; // Don't allow interrupting data collection
                }
            }
            catch (Exception error)
            {
                LCLog.Error("OnStartStopRecording error: " + error.Message, error);

            }
        }
        /// <summary>
        /// Asks the instrument to push controller data. Without a session it shows an error and
        /// sends nothing.
        /// </summary>
        private void StartPollObjectTemp()
        {
            if (SessionInsData == null)
            {
                BranoTro.Common.UI.ToastNotifications.ShowErrorToast("No connected instrument to start polling.", false);
                return;
            }
            LCLog.Debug("StartPollObjectTemp");
            var pollMessage = new CommandMessage(CommandType.StartPollTecData);
            // The instrument pushes TEC data every second, independent of LoggingInterval. The
            // grid and file therefore sample only the latest value on each tick.
            var pollInterval = 1000;     //1 second
            pollMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Interval], pollInterval.ToString());
            pollMessage.TargetIPAddress = SessionInsData.IPAddress;
            _centralController.SendToInstrument(pollMessage);
        }
        /// <summary>
        /// Does nothing before a successful open, because polling is stopped only for opened
        /// controllers.
        /// </summary>
        private void StopPollObjectTemp()
        {
            if (!IsOpenOK)
            {
                return;
            }
            if (SessionInsData == null)
            {
                BranoTro.Common.UI.ToastNotifications.ShowErrorToast("No connected instrument for stop polling.", false);
                return;
            }
            LCLog.Debug("StopPollObjectTemp");
            var pollMessage = new CommandMessage(CommandType.StopPollTecData);
            pollMessage.TargetIPAddress = SessionInsData.IPAddress;
            _centralController.SendToInstrument(pollMessage);
        }
        // take a reading every time a timer message is received
        private void GraphTSCData()
        {
            if (!IsSensorInit)                    // no sensors in Cartridge
            {
                return;
            }
            bool tempDataPresent = false;
            bool humDataPresent = false;
            foreach (ChannelSensor sensor in temperatureCartridge.GetSensorReadings())
            {
                switch (sensor.Type)
                {
                    case SensorType.Temperature:
                        // The x axis is in minutes, so 90 s of running time plots at 1.5.
                        _tempRecording.Add(new LineChartData(sensor.Label ?? "", _runningTime / 60, sensor.ConvertedValue, sensor.DisplayColor, sensor.DisplayMarkerShape, sensor.DisplayMarkerSize));
                        tempDataPresent = true;
                        break;
                    case SensorType.Humidity:
                        _humRecording.Add(new LineChartData(sensor.Label ?? "", _runningTime / 60, sensor.ConvertedValue, sensor.DisplayColor, sensor.DisplayMarkerShape, sensor.DisplayMarkerSize));
                        humDataPresent = true;
                        break;
                    default:
                        break;
                }
            }
            // Only charts that received new points are reassigned and redrawn.
            if (humDataPresent)
            {
                HumChartData = _humRecording;
            }
            if (tempDataPresent)
            {
                TempChartData = _tempRecording;
            }
        }

        /// <summary>
        /// Creates the instrument's recording folder, opens both CSV writers named after the
        /// recording start time and writes the headers. Columns are decided by the controller
        /// snapshot and cartridge state at this moment, and SaveData must produce values in the
        /// same order. Returns the folder path.
        /// </summary>
        private string CreateOutputFile()
        {
            string path = RunningConfigManager.GetTestPath("TemperatureRecording", SessionInsData.InstrumentProductInfo.InstrumentSN);
            // CreateDirectory does nothing when the folder already exists.
            System.IO.Directory.CreateDirectory(path);

            // Files are opened in append mode. A second start whose time formats to the same
            // folder-format string adds to the existing file.
            _convertedDataWriter = new StreamWriter(Path.Combine(path, _startingTime.ToString(DataModel.Constants.ImageFolderDateTimeFormat) + " - TCM Data.csv"), true, Encoding.UTF8);
            _rawDataWriter = new StreamWriter(Path.Combine(path, _startingTime.ToString(DataModel.Constants.ImageFolderDateTimeFormat) + " - TCM RawCartridgeData.csv"), true, Encoding.UTF8);

            // Header columns must stay in the order that SaveData writes values.
            List<string> headerLine = new List<string>();
            headerLine.Add("Nominal Elapsed Time (s)");
            headerLine.Add("TEC Timestamp");

            List<string> devices = new List<string>();
            // Device columns appear only for controller data present in the snapshot when
            // recording starts.
            if (BrineToTempData?.MainDeviceData != null)
                devices.Add("Main");
            if (BrineToTempData?.AirCondDeviceData != null)
                devices.Add("AirCond");

            foreach (string d in devices)
            {
                if (d == "Main")
                {
                    headerLine.Add($"{d} CH1 Object ({'\u00B0'}C)");
                    headerLine.Add($"{d} CH1 Sink ({'\u00B0'}C)");
                    headerLine.Add($"{d} CH1 Set Point ({'\u00B0'}C)");
                    headerLine.Add($"{d} CH1 Output Current (A)");
                    headerLine.Add($"{d} CH1 Output Voltage (V)");
                    headerLine.Add($"{d} CH1 Control");
                    headerLine.Add($"{d} Fan speed");
                    // The second-channel columns sit between the main device's fan speed and its
                    // error code, which is the order SaveData writes them in.
                    if (MultiChannelMain)
                    {
                        headerLine.Add($"{d} CH2 Object ({'\u00B0'}C)");
                        headerLine.Add($"{d} CH2 Sink ({'\u00B0'}C)");
                        headerLine.Add($"{d} CH2 Set Point ({'\u00B0'}C)");
                        headerLine.Add($"{d} CH2 Output Current (A)");
                        headerLine.Add($"{d} CH2 Output Voltage (V)");
                        headerLine.Add($"{d} CH2 Control");
                    }
                }
                else
                {
                    headerLine.Add($"{d} Object ({'\u00B0'}C)");
                    headerLine.Add($"{d} Sink ({'\u00B0'}C)");
                    headerLine.Add($"{d} Set Point ({'\u00B0'}C)");
                    headerLine.Add($"{d} Output Current (A)");
                    headerLine.Add($"{d} Output Voltage (V)");
                    headerLine.Add($"{d} Control");
                    headerLine.Add($"{d} Fan speed");
                }

                // Each device block ends with its error code column.
                headerLine.Add($"{d} TEC Error Code");
            }

            // Extra sensor columns follow the dictionary order of the data present at start.
            // SaveData writes values in the same dictionary order.
            if (BrineToTempData?.AdditionalSensors != null)
            {
                headerLine.AddRange(BrineToTempData.AdditionalSensors.Select(x => x.Key));
            }

            // Cartridge columns follow the sensors' OrderedChannelSensors order and show each
            // label with its unit.
            if (IsSensorInit)
            {
                headerLine.Add("Temperature Cartridge Timestamp");
                headerLine.AddRange(temperatureCartridge.OrderedChannelSensors.Select(x => x.Label + " (" + x.Unit + ")"));
            }
            // Header columns are joined with commas. A label that contains a comma would add an
            // extra column.
            _convertedDataWriter.WriteLine(String.Join(",", headerLine));

            // The raw file gets a header only when a cartridge is initialized. Without one it
            // stays empty, because SaveData writes raw rows only in that case.
            if (IsSensorInit)
            {
                headerLine.Clear();
                headerLine.Add("Nominal Elapsed Time (s)");
                headerLine.Add("Temperature Cartridge Timestamp");

                headerLine.AddRange(temperatureCartridge.OrderedChannelSensors.Select(x => x.Label + " (raw v)"));
                _rawDataWriter.WriteLine(String.Join(",", headerLine));
            }

            return path;
        }

        // save data based on last time
        private void SaveData()
        {
            // Both writers exist only after recording has started once. Ticks before that write
            // nothing.
            if (_convertedDataWriter == null || _rawDataWriter == null)  // there was an error on initialization, so don't do anything
            {
                return;
            }
            // file of converted data
            List<string> data = new List<string>();
            // Invariant culture keeps the decimal point fixed, so 7.5 s is written as "7.5" on any
            // regional setting.
            data.Add(_runningTime.ToString(CultureInfo.InvariantCulture));
            // The controller columns are written only when a snapshot exists.
            if (BrineToTempData != null)
            {
                data.Add(BrineToTempData.Timestamp.ToString(DataModel.Constants.SolmetoCalDateTimeFormat));
                List<TemperatureData> TemperatureDatas = new List<TemperatureData>();
                // The main data is always listed first and the air-conditioning data second,
                // matching the header order.
                TemperatureDatas.Add(MainDeviceTempData);
                if (AirCondDevice != null)
                    TemperatureDatas.Add(AirConDeviceTempData);
                foreach (var tempData in TemperatureDatas)
                {
                    // A missing data object is written as NaN, so the column count still matches
                    // the header.
                    data.Add(tempData != null ? tempData.ObjectTemperature[0].ToString(CultureInfo.InvariantCulture) : Double.NaN.ToString(CultureInfo.InvariantCulture));
                    data.Add(tempData != null ? tempData.SinkTemperature[0].ToString(CultureInfo.InvariantCulture) : Double.NaN.ToString(CultureInfo.InvariantCulture));
                    data.Add(tempData != null ? tempData.TargetObjectTemperature[0].ToString(CultureInfo.InvariantCulture) : Double.NaN.ToString(CultureInfo.InvariantCulture));
                    data.Add(tempData != null ? tempData.OutputCurrent[0].ToString(CultureInfo.InvariantCulture) : Double.NaN.ToString(CultureInfo.InvariantCulture));
                    data.Add(tempData != null ? tempData.OutputVoltage[0].ToString(CultureInfo.InvariantCulture) : Double.NaN.ToString(CultureInfo.InvariantCulture));
                    // The Control column writes the name of the output-stage entry whose CommandId
                    // equals the channel status. FirstOrDefault returns null when no entry
                    // matches, and ToString on that null throws.
                    data.Add(tempData != null ? _outputStageCommands.Where(x => x.CommandId == tempData?.OutputStageEnableStatus[0]).Select(x => x.CommandName).FirstOrDefault().ToString() : string.Empty);
                    data.Add(tempData != null ? tempData.FanSpeed.ToString(CultureInfo.InvariantCulture) : Double.NaN.ToString(CultureInfo.InvariantCulture));
                    // A reference comparison picks out the main device's data, so only that block
                    // gets the second-channel values.
                    if (tempData == MainDeviceTempData && MultiChannelMain)
                    {
                        data.Add(tempData != null ? tempData.ObjectTemperature[1].ToString(CultureInfo.InvariantCulture) : Double.NaN.ToString(CultureInfo.InvariantCulture));
                        data.Add(tempData != null ? tempData.SinkTemperature[1].ToString(CultureInfo.InvariantCulture) : Double.NaN.ToString(CultureInfo.InvariantCulture));
                        data.Add(tempData != null ? tempData.TargetObjectTemperature[1].ToString(CultureInfo.InvariantCulture) : Double.NaN.ToString(CultureInfo.InvariantCulture));
                        data.Add(tempData != null ? tempData.OutputCurrent[1].ToString(CultureInfo.InvariantCulture) : Double.NaN.ToString(CultureInfo.InvariantCulture));
                        data.Add(tempData != null ? tempData.OutputVoltage[1].ToString(CultureInfo.InvariantCulture) : Double.NaN.ToString(CultureInfo.InvariantCulture));
                        data.Add(tempData != null ? _outputStageCommands.Where(x => x.CommandId == tempData?.OutputStageEnableStatus[1]).Select(x => x.CommandName).FirstOrDefault().ToString() : string.Empty);
                    }
                    // The error code closes each device block, after any second-channel values.
                    data.Add(tempData != null ? tempData.ErrorCode.ToString(CultureInfo.InvariantCulture) : Double.NaN.ToString(CultureInfo.InvariantCulture));
                }
                // Values follow the dictionary order of the current snapshot, just as the header
                // followed the order at recording start.
                foreach (var sensor in BrineToTempData.AdditionalSensors)
                {
                    string name = sensor.Key;
                    SensorType type = sensor.Value.Item1;
                    float sensorVal = sensor.Value.Item2;
                    data.Add(sensorVal.ToString(CultureInfo.InvariantCulture));
                }
            }
            if (IsSensorInit)
            {
                // The cartridge timestamp and converted values follow the controller columns,
                // matching the header.
                data.Add(_temperatureCartridge.LastReadTimeStamp.ToString(DataModel.Constants.SolmetoCalDateTimeFormat));
                data.AddRange(temperatureCartridge.OrderedChannelSensors.Select(x => x.ConvertedValue.ToString(CultureInfo.InvariantCulture)));
            }
            _convertedDataWriter.WriteLine(String.Join(",", data));

            //file of raw data
            if (IsSensorInit)
            {
                // The raw row reuses the list and repeats the nominal time and cartridge
                // timestamp, followed by raw sensor values.
                data.Clear();
                data.Add(_runningTime.ToString(CultureInfo.InvariantCulture));
                data.Add(_temperatureCartridge.LastReadTimeStamp.ToString(DataModel.Constants.SolmetoCalDateTimeFormat));
                data.AddRange(temperatureCartridge.OrderedChannelSensors.Select(x => x.RawValue.ToString(CultureInfo.InvariantCulture)));
                _rawDataWriter.WriteLine(String.Join(",", data));
            }
        }

        /// <summary>
        /// Closes both CSV writers, renders the three charts to PNG files in the recording folder
        /// and reports the folder. Errors are shown in a toast instead of being thrown.
        /// </summary>
        private void FinishDataCollection()
        {
            try
            {
                // The legend is forced on so the saved images always include it. The user's choice
                // is put back afterwards.
                var legendFlag = ShowLegendInPlot;
                ShowLegendInPlot = true;
                // The writers are closed before the images are rendered, so the CSV files are
                // complete even if saving an image throws.
                _convertedDataWriter.Close();
                _rawDataWriter.Close();
                // finish the charts and save the images
                SaveChartImage(outputPath);

                // The legend setting is restored only after the images have been saved.
                ToastNotifications.ShowInfoToast("Data csv and graph saved to " + outputPath, true);
                ShowLegendInPlot = legendFlag;
            }
            catch (Exception error)
            {
                ToastNotifications.ShowErrorToast("Error saving data: " + error.Message, false);
            }
        }

        // renders chart to an image and saves it in a file in the given folder
        private void SaveChartImage(string path)
        {
            // Renders each chart into a fixed-size bitmap and saves it as PNG in the given folder.
            List<LineChart> charts = new List<LineChart> { _temperatureView.TempChart, _temperatureView.HumChart, _temperatureView.PowerChart };
            foreach (var chart in charts)
            {
                // Each image is named after the chart control's Name, so a later recording into
                // the same folder overwrites it.
                var imageName = System.IO.Path.Combine(path, chart.Name + ".png");
                // Every chart image uses the same fixed size, whatever size the chart has on
                // screen.
                var (bmpWidth, bmpHeight) = DataModel.Constants.DefaultChartImageSizeWh;
                using Bitmap bmp = new Bitmap(bmpWidth, bmpHeight);
                // The using declaration disposes the bitmap at the end of each loop iteration,
                // after it has been saved.
                chart.Render(bmp);
                bmp.Save(imageName, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Starts or stops a stored protocol on the instrument. Without a session it returns
        /// silently, and without a selected label it asks the user to choose one. A run sends the
        /// temperature, the protocol type, the system post-run flag and, for the custom protocol,
        /// its JSON. A stop sends only the stop command.
        /// </summary>
        private void OnRunProtocol(object operation)
        {
            if (SessionInsData == null)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(SelectedProtocol))
            {
                BranoTro.Common.UI.ToastNotifications.ShowInfoToast("Please select a protocol.", true);
                return;
            }
            // Only the string "Stop" stops the protocol; any other operation value runs the
            // selected one.
            _isStoppingProtocol = operation.ToString() == "Stop";
            // The command type is fixed here, and the run-only parameters are added below.
            var command = new CommandMessage(_isStoppingProtocol ? CommandType.StopTecProtocol : CommandType.RunTecProtocol);
            // Labels are built in ListCoreProtocols as "name  :  kind". Splitting on ':' and
            // trimming gives the name and the kind. Every label except the custom one has a second
            // part.
            var split = SelectedProtocol.Split(':');
            if (!_isStoppingProtocol)
            {
                var protocolType = TemperatureProtocolType.Control;
                var temp = Temperature.Invalid;
                TemperatureControlProtocol customProtocol = null;
                bool postRunProtocolFromSystem = false;
                // The system label is recognised by its name "System" and the kind "Post-Run", and
                // it sends no temperature.
                if (split[0].Trim() == "System" && split[1].Trim() == "Post-Run")
                {
                    protocolType = TemperatureProtocolType.PostRun;
                    temp = Temperature.Invalid;
                    postRunProtocolFromSystem = true;
                }
                else if (split[0].Trim() == "Custom")
                {
                    protocolType = TemperatureProtocolType.Custom;
                    temp = Temperature.Invalid;
                    customProtocol = LoadCustomProtocol();
                }
                else
                {
                    // A kind other than Post-Run or Pre-Cool keeps the Control default.
                    if (split[1].Trim() == "Post-Run")
                    {
                        protocolType = TemperatureProtocolType.PostRun;
                    }
                    else if (split[1].Trim() == "Pre-Cool")
                    {
                        protocolType = TemperatureProtocolType.Conditioning;
                    }
                    // The display name is matched back against every Temperature value. A name
                    // with no match gives Temperature.Invalid.
                    temp = TemperatureDisplayNameToTemperature(split[0].Trim());
                }
                // Every run command carries these three values as text, even when the temperature
                // is Invalid.
                command.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Temperature], temp.ToString());
                command.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureProtocolType], protocolType.ToString());
                command.CommandParams.Add(ApiConstants.apiKeys[ParamsId.IsPostRunFromSystem], postRunProtocolFromSystem.ToString());
                if (customProtocol != null)
                {
                    command.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CustomProtocol], Serialization.ToJson(customProtocol));
                }
                // The running state is set optimistically here. OnRunProtocolReturn clears it if
                // the start fails.
                ProtocolRunning = true;
            }
            // Stop and run commands both go to the session's instrument. A stop leaves
            // ProtocolRunning to be cleared by the stop reply.
            command.TargetIPAddress = SessionInsData.IPAddress;
            _centralController.SendToInstrument(command);
            if (_isStoppingProtocol)
            {
                ToastNotifications.ShowInfoToast("Stopping EOS protocol: " + SelectedProtocol + "...", true);
            }
            else
            {
                ToastNotifications.ShowInfoToast("Starting EOS protocol: " + SelectedProtocol, true);
            }

        }
        /// <summary>
        /// Scans every Temperature value and returns the first one whose display name equals the
        /// given text.
        /// </summary>
        private Temperature TemperatureDisplayNameToTemperature(string displayName)
        {
            foreach (var value in Enum.GetValues(typeof(Temperature)))
            {
                if (((Temperature)value).GetDisplayName() == displayName)
                {
                    return (Temperature)value;
                }
            }
            return Temperature.Invalid;
        }
        /// <summary>
        /// Reads TemperatureControlProtocol.json from the custom protocol folder. ListCoreProtocols
        /// and OnRunProtocol call it separately, so each reads the file as it is at that moment.
        /// </summary>
        private TemperatureControlProtocol LoadCustomProtocol()
        {
            string path = System.IO.Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.CustomProtocol), "TemperatureControlProtocol.json");
            // Returns null when no custom protocol file exists.
            if (!File.Exists(path))
            {
                return null;
            }
            TemperatureControlProtocol cp = BranoTro.Common.Serialization.FromJsonFile<TemperatureControlProtocol>(path);
            return cp;
        }

        #endregion

    }
}
