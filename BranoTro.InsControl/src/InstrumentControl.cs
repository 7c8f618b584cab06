/*
 * Central instrument controller that builds per-device child controls on demand, dispatches
 * incoming command messages to them and sends results back to the central PC. Commands arrive as
 * bytes in InsertCommand, are parsed and queued under a lock, and the queue event is signalled.
 * RunActions then routes each command, first to a command processor whose inclusive ID range
 * covers it, otherwise to a handler in command_dictionary, and turns any exception into an
 * instrument error state. Replies go through RunCallbackCommand, which needs both a connector from
 * SetupConnector and a non-blank CentralPCIpAddress. The class also decides whether stage and
 * clamp moves are safe against safe zones converted to device coordinates, whether the instrument
 * may shut down, and how configuration and scheduled tasks are saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows;
using Prism.Events;
using Unity;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.Event;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using BranoTro.DAQmx;
using BranoTro.ExceptionHandler;
using BranoTro.Experiment;
using BrineTo.DataModel;
using BranoTro.SolmetoCamera;
using BranoTro.DerivedDevices;
using BranoTro.MessagingInterfaces;
using BranoTro.ClampMotor;
using log4net;
using BranoTro.TecTemperature;
using BranoTro.Reports;
using BranoTro.InsProtocol;
using BranoTro.FTDI;
using BranoTro.TecanPump;

namespace BranoTro.InsControl
{
    /// <summary>
    /// This class contains BranoTro machine control logic.
    /// </summary>
    public partial class InstrumentControl : IInstrumentControl
    {
        #region Member Variables
        /// <summary>
        /// Named log4net loggers; every logger requested with the same name shares one
        /// configuration, so command, data and protocol output can be routed apart.
        /// </summary>
        readonly ILog LCLog = LogManager.GetLogger("CmdProc");
        readonly ILog LCDataLog = LogManager.GetLogger("Data");
        readonly ILog LCProtocolLog = LogManager.GetLogger("Protocol");

        /// <summary>
        /// Maps integer command IDs to handler delegates. RunActions consults it only when no entry
        /// of _commandProcessors covers the ID, and calls ContainsKey on it, so it must be assigned
        /// before the first dispatch.
        /// </summary>
        Dictionary<int, COMMAND_HANDLER> command_dictionary;

        /// <summary>
        /// Backing field for SerialPortsUsage; that setter replaces the whole dictionary rather
        /// than merging entries.
        /// </summary>
        Dictionary<string, string> _serialPortUsage_dictionary;

        // List of processors for specific commands.
        private List<BaseCommandProcessor> _commandProcessors = new List<BaseCommandProcessor>();

        /// <summary>
        /// While _qMainJobs is null, InsertCommand logs a warning and drops every incoming message.
        /// </summary>
        SafeQueue<CommandMessage> _qMainJobs;
        SafeQueue<CommandMessage> _qResultJobs;
        /// <summary>
        /// Held by InsertCommand around parsing, enqueueing and signalling, so concurrent producers
        /// cannot interleave those steps.
        /// </summary>
        private object _mainQueuelocker = new object();
        private object _lockCallBackObj = new object();
        /// <summary>
        /// Starts unsignalled. Each Set releases a single waiter and then resets, and several Sets
        /// made before anyone waits collapse into one signal, so a waiter should drain the queue
        /// rather than take one item per wake-up.
        /// </summary>
        private AutoResetEvent _queueMainEvt = new AutoResetEvent(false);
        /// <summary>
        /// Set by SetupConnector; RunCallbackCommand cannot send anything until it is non-null.
        /// </summary>
        IRmConnector _connectorWrapper;

        Thread _threadMain;
        /// <summary>
        /// Backing field for Stopper; CloseAll sets it to signal shutdown.
        /// </summary>
        AutoResetEvent _stopper;
        /// <summary>
        /// Disposed in CloseAll through a null-conditional call, so it may still be null at close.
        /// </summary>
        Timer _pingTimer;
        private string _LocalIPAddress;
        private List<string> _PotentialCentralPCIPs;

        private string _defaultConfigFilename = "DefaultSystemConfig.json";
        private string _runningConfigFilename = "SystemConfig.json";
        private string _runningConfigFilenameWithoutExtension = "SystemConfig";
        private List<string> _simulatedDevices = new List<string>();
        /// <summary>
        /// Both safety flags start enabled. EnableSafeMoveCheck toggles them and IsMoveSafe reads
        /// them.
        /// </summary>
        private bool _safeXYZMoveCheck = true;
        private bool _safeClampMoveCheck = true;
        private ScheduledBranoTroTasks _scheduledTasks = new ScheduledBranoTroTasks();

        /// <summary>
        /// Stays null until UpdateSafeZonesInDeviceCoordinates runs. While it is null, IsMoveSafe
        /// skips the zone branch and falls through to the clamp rule, which passes any XYZ move.
        /// </summary>
        private List<SafeZone> _safeZones;
        private int serverPingCount;
        private CancellationTokenSource _transferLogThreadTokenSource;
        private DateTimeOffset? _stepStartTime;
        private DateTimeOffset? _currentCartridgeScanTime;
        private bool _checkNextScanTime;
        private bool _saveRawImages = true;
        /// <summary>
        /// These step and scan counters start at -1 and the scan interval at 1.
        /// </summary>
        private int _stepMaxNumberOfImages = -1;
        private double _stepDurationInMin = -1;
        private int _currentCartridgeScanIndex = -1;
        private int _lastSavedCompressionIndex = -1;
        private double _scanInterval = 1;

        /// <summary>
        /// Resolved from the container on every access instead of being cached.
        /// </summary>
        private IEventAggregator EventAggregator { get { return UnityIoC.AppContainer.Resolve<IEventAggregator>(); } }

        private SystemConfig _systemConfig;
        private bool _temperatureProtocolCompleted;

        #region Child Controls
        /// <summary>
        /// Every child control below follows one pattern: it is created on first property access,
        /// given this controller and the shared InstrumentData, and later accesses return the same
        /// instance.
        /// </summary>
        DigitalIOControl _DigitalControl;
        public DigitalIOControl DigitalIOControl
        {
            get
            {
                if (_DigitalControl == null)
                {
                    _DigitalControl = new DigitalIOControl(this, InstrumentData);
                    // Start and end command types give the inclusive ID bounds, the same form
                    // RunActions compares for each entry of _commandProcessors.
                    _DigitalControl.StartCommandType = CommandType.CONTROL_DIGITAL_START;
                    _DigitalControl.EndCommandType = CommandType.CONTROL_DIGITAL_END;
                }
                return _DigitalControl;
            }
        }

        CameraControl _CameraControl;
        public CameraControl CameraControl
        {
            get
            {
                if (_CameraControl == null)
                {
                    _CameraControl = new CameraControl(this, InstrumentData);
                    _CameraControl.StartCommandType = CommandType.CONTROL_CAMERA_START;
                    _CameraControl.EndCommandType = CommandType.CONTROL_CAMERA_END;
                }
                return _CameraControl;
            }
        }

        XYZStage.XYZStageControl _MimeliaMotorControl;
        public XYZStage.XYZStageControl XYZStageControl
        {
            get
            {
                if (_MimeliaMotorControl == null)
                {
                    _MimeliaMotorControl = new XYZStage.XYZStageControl(this, InstrumentData);
                    _MimeliaMotorControl.StartCommandType = CommandType.CONTROL_ZABERMOTOR_START;
                    _MimeliaMotorControl.EndCommandType = CommandType.CONTROL_ZABERMOTOR_END;
                }
                return _MimeliaMotorControl;
            }
        }

        PumpControl _PumpControl;
        public PumpControl PumpControl
        {
            get
            {
                if (_PumpControl == null)
                {
                    _PumpControl = new PumpControl(this, InstrumentData);
                    _PumpControl.StartCommandType = CommandType.CONTROL_SYRINGEPUMP_START;
                    _PumpControl.EndCommandType = CommandType.CONTROL_SYRINGEPUMP_END;
                }
                return _PumpControl;
            }
        }

        ClampMotorControl _clampMotorControl;
        public ClampMotorControl ClampMotorControl
        {
            get
            {
                if (_clampMotorControl == null)
                {
                    _clampMotorControl = new ClampMotorControl(this, InstrumentData);
                    _clampMotorControl.StartCommandType = CommandType.CONTROL_CLAMPMOTOR_START;
                    _clampMotorControl.EndCommandType = CommandType.CONTROL_CLAMPMOTOR_END;
                }
                return _clampMotorControl;
            }
        }

        Focus.FocusControl _Focus;
        public Focus.FocusControl FocusControl
        {
            get
            {
                if (_Focus == null)
                {
                    _Focus = new Focus.FocusControl(this, InstrumentData);
                    _Focus.StartCommandType = CommandType.CONTROL_FOCUSMOTOR_START;
                    _Focus.EndCommandType = CommandType.CONTROL_FOCUSMOTOR_END;
                }
                return _Focus;
            }
        }

        FTDIControl _ftdiControl;
        public FTDIControl FtdiControl
        {
            get
            {
                if (_ftdiControl == null)
                {
                    // Unlike the other children, the FTDI control is given no command-ID range.
                    _ftdiControl = new FTDIControl(this, InstrumentData);
                }
                return _ftdiControl;
            }
        }

        TemperatureControl _TecTemperatureControl;
        public TemperatureControl TemperatureControl
        {
            get
            {
                if (_TecTemperatureControl == null)
                {
                    _TecTemperatureControl = new TemperatureControl(this, InstrumentData);
                    _TecTemperatureControl.StartCommandType = CommandType.CONTROL_TECTEMPERATURE_START;
                    _TecTemperatureControl.EndCommandType = CommandType.CONTROL_TECTEMPERATURE_END;
                }
                return _TecTemperatureControl;
            }
        }

        MagneticCoreControl _MagneticCoreControl;
        public MagneticCoreControl MagneticCoreControl
        {
            get
            {
                if (_MagneticCoreControl == null)
                {
                    _MagneticCoreControl = new MagneticCoreControl(this, InstrumentData);
                    _MagneticCoreControl.StartCommandType = CommandType.CONTROL_MAGNETIC_CORE_START;
                    _MagneticCoreControl.EndCommandType = CommandType.CONTROL_MAGNETIC_CORE_END;
                }
                return _MagneticCoreControl;
            }
        }

    CartridgeControl _CartridgeControl;
        public CartridgeControl CartridgeControl
        {
            get
            {
                if (_CartridgeControl == null)
                {
                    _CartridgeControl = new CartridgeControl(this, InstrumentData);
                    _CartridgeControl.StartCommandType = CommandType.CONTROL_CARTRIDGE_START;
                    _CartridgeControl.EndCommandType = CommandType.CONTROL_CARTRIDGE_END;
                }
                return _CartridgeControl;
            }
        }
        DoorControl _doorControl;
        public DoorControl DoorControl
        {
            get
            {
                if (_doorControl == null)
                {
                    _doorControl = new DoorControl(this, InstrumentData);
                    _doorControl.StartCommandType = CommandType.CONTROL_DOOR_START;
                    _doorControl.EndCommandType = CommandType.CONTROL_DOOR_END;
                }
                return _doorControl;
            }
        }
        EnclosureFanControl _enclosureFanControl;
        public EnclosureFanControl EnclosureFanControl
        {
            get
            {
                if (_enclosureFanControl == null)
                {
                    _enclosureFanControl = new EnclosureFanControl(this, InstrumentData);
                    _enclosureFanControl.StartCommandType = CommandType.CONTROL_ENCLOSURE_FAN_START;
                    _enclosureFanControl.EndCommandType = CommandType.CONTROL_ENCLOSURE_FAN_END;
                }
                return _enclosureFanControl;
            }
        }
        LightSourceControl _lightSourceControl;
        public LightSourceControl LightSourceControl
        {
            get
            {
                if (_lightSourceControl == null)
                {
                    _lightSourceControl = new LightSourceControl(this, InstrumentData);
                    _lightSourceControl.StartCommandType = CommandType.CONTROL_LIGHTSOURCE_START;
                    _lightSourceControl.EndCommandType = CommandType.CONTROL_LIGHTSOURCE_END;
                }
                return _lightSourceControl;
            }
        }
        StatusLEDControl _statusLEDControl;
        public StatusLEDControl StatusLEDControl
        {
            get
            {
                if (_statusLEDControl == null)
                {
                    _statusLEDControl = new StatusLEDControl(this, InstrumentData);
                    _statusLEDControl.StartCommandType = CommandType.CONTROL_STATUSLEDIODIMMER_START;
                    _statusLEDControl.EndCommandType = CommandType.CONTROL_STATUSLEDIODIMMER_END;
                }
                return _statusLEDControl;
            }
        }
        LCDBacklightControl _LCDBacklightControl;
        public LCDBacklightControl LCDBacklightControl
        {
            get
            {
                if (_LCDBacklightControl == null)
                {
                    _LCDBacklightControl = new LCDBacklightControl(this, InstrumentData);
                    _LCDBacklightControl.StartCommandType = CommandType.CONTROL_LCD_BACKLIGHT_START;
                    _LCDBacklightControl.EndCommandType = CommandType.CONTROL_LCD_BACKLIGHT_END;
                }
                return _LCDBacklightControl;
            }
        }

        CalibratorModule _calibratorModule;
        public CalibratorModule CalibratorModule
        {
            get
            {
                if (_calibratorModule == null)
                {
                    _calibratorModule = new CalibratorModule(this, InstrumentData);
                    _calibratorModule.StartCommandType = CommandType.CONTROL_CALIBRATOR_MODULE_START;
                    _calibratorModule.EndCommandType = CommandType.CONTROL_CALIBRATOR_MODULE_END;
                }
                return _calibratorModule;
            }
        }
       
        HousingModule _housingModule;
        public HousingModule HousingModule
        {
            get
            {
                if (_housingModule == null)
                {
                    _housingModule = new HousingModule(this, InstrumentData);
                    _housingModule.StartCommandType = CommandType.CONTROL_HOUSING_MODULE_START;
                    _housingModule.EndCommandType = CommandType.CONTROL_HOUSING_MODULE_END;
                }
                return _housingModule;
            }
        }

        ImagingModule _imagingModule;
        public ImagingModule ImagingModule
        {
            get
            {
                if (_imagingModule == null)
                {
                    _imagingModule = new ImagingModule(this, InstrumentData);
                    _imagingModule.StartCommandType = CommandType.CONTROL_IMAGING_MODULE_START;
                    _imagingModule.EndCommandType = CommandType.CONTROL_IMAGING_MODULE_END;
                }
                return _imagingModule;
            }
        }

        SampleProcessorModule _sampleProcessorModule;
        public SampleProcessorModule SampleProcessorModule
        {
            get
            {
                if (_sampleProcessorModule == null)
                {
                    _sampleProcessorModule = new SampleProcessorModule(this, InstrumentData);
                    _sampleProcessorModule.StartCommandType = CommandType.CONTROL_SAMPLE_PROCESSOR_MODULE_START;
                    _sampleProcessorModule.EndCommandType = CommandType.CONTROL_SAMPLE_PROCESSOR_MODULE_END;
                }
                return _sampleProcessorModule;
            }
        }

        FunctionalCommand _functionalCommand;
        public FunctionalCommand FunctionalCommand 
        {
            get
            {
                if (_functionalCommand == null)
                {
                    // Constructing it reads the four module properties, so the first access here
                    // also creates any of those modules that do not exist yet.
                    _functionalCommand = new FunctionalCommand(this, InstrumentData, SampleProcessorModule, ImagingModule, HousingModule, CalibratorModule);
                    _functionalCommand.StartCommandType = CommandType.CONTROL_FUNCTIONAL_COMMAND_START;
                    _functionalCommand.EndCommandType = CommandType.CONTROL_FUNCTIONAL_COMMAND_END;
                }
                return _functionalCommand;
            }
        }


        /// <summary>
        /// Holds the configuration that SaveSystemConfig writes and IsMoveSafe reads. It is null
        /// after the parameterless constructor until something assigns it.
        /// </summary>
        public SystemConfig SystemConfig
        {
            get { return _systemConfig; }
            set { _systemConfig = value; }
        }
        #endregion

        #endregion

        #region Public Properties
        public AutoResetEvent Stopper
        {
            get { return _stopper; }
            set { _stopper = value; }
        }
        public string CentralPCIpAddress { get; set; }
        public string CentralPCSoftwareVersion { get; set; }

        public CommandMessage LastCommand { get; set; }

        /// <summary>
        /// Resolved from the container on each access. The child controls get the instance returned
        /// at the moment they are created.
        /// </summary>
        public InstrumentData InstrumentData
        {
            get
            {
                return UnityIoC.AppContainer.Resolve<InstrumentData>();
            }
        }

        public ProtocolEngine ProtocolEngine
        {
            get
            {
                return UnityIoC.AppContainer.Resolve<ProtocolEngine>();
            }
        }

        ExperimentLogController ExperimentLogControl
        {
            get
            {
                return UnityIoC.AppContainer.Resolve<ExperimentLogController>();
            }
        }

        public IExperimentProvider ExperimentProvider
        {
            get
            {
                return UnityIoC.AppContainer.Resolve<IExperimentProvider>();
            }
        }

        public string LocalIPAddress
        {
            get { return _LocalIPAddress; }
            private set { _LocalIPAddress = value; }
        }

        /// <summary>
        /// Only this class can set it.
        /// </summary>
        public bool IsReleaseMode { get; private set;  }
        public  Dictionary<string, string> SerialPortsUsage
        {
            get { return _serialPortUsage_dictionary; }
            set { _serialPortUsage_dictionary = value; }
        }
        #endregion

        #region Construct
        /// <summary>
        /// Contructor of BrineTotrument
        /// </summary>
        public InstrumentControl()
        {
            // Associate controller methods with messages
            CreateDelegates();

            try
            {
                #region PubSubEvents
                
                // Event subscriptions are made only in the parameterless constructor. Failures are
                // swallowed, so the object is still built when no event aggregator can be
                // resolved.
                EventAggregator.GetEvent<TemperatureProtocolStarted>().Subscribe(OnTemperatureProtocolStarted);
                EventAggregator.GetEvent<TemperatureProtocolCompletion>().Subscribe(OnTemperatureProtocolCompletion);
                EventAggregator.GetEvent<TemperatureProtocolStepDisplayInfoUpdate>().Subscribe(OnTemperatureProtocolStepDisplayInfoUpdate);
                EventAggregator.GetEvent<ScheduledTasksToStartEvent>().Subscribe(RunScheduledTasks);

                #endregion
            }
            catch { }
        }

        /// <summary>
        /// Constructor with config parameter
        /// </summary>
        public InstrumentControl(SystemConfig config)
        {
            // This constructor stores the config and registers handlers but makes none of the
            // event subscriptions.
            _systemConfig = config;
            CreateDelegates();
        }

        /// <summary>
        /// Runs on the finalizer thread. Exceptions are swallowed because an unhandled exception in
        /// a finalizer terminates the process.
        /// </summary>
        ~InstrumentControl()
        {
            try
            {
                // PubSubEvents
                EventAggregator.GetEvent<TemperatureProtocolStarted>().Unsubscribe(OnTemperatureProtocolStarted);
                EventAggregator.GetEvent<TemperatureProtocolCompletion>().Unsubscribe(OnTemperatureProtocolCompletion);
                EventAggregator.GetEvent<TemperatureProtocolStepDisplayInfoUpdate>().Unsubscribe(OnTemperatureProtocolStepDisplayInfoUpdate);
            }
            catch { }
        }

        #endregion

        /// <summary>
        /// Until this is called, every RunCallbackCommand returns false.
        /// </summary>
        public void SetupConnector(IRmConnector theCntr)
        {
            _connectorWrapper = theCntr; 
        }

        #region Close Instrument
        /// <summary>
        /// Signals the instrument to stop.
        /// </summary>
        public void CloseAll()
        {
            // Signal the event to kill BranoTro instrument
            if (Stopper != null)
            {
                // Any thread waiting on Stopper is released to begin shutdown.
                Stopper.Set();
            }
            // The null-conditional call also covers a ping timer that was never created.
            _pingTimer?.Dispose(); // a closed instrument no longer pings the central PC
        }

        /// <summary>
        /// Enable or disable Safe Move Check
        /// </summary>
        /// <param name="enable"></param>
        public bool EnableSafeMoveCheck(SafeMoveType sf_type, bool enable)
        {
            // Returns the previous value of the chosen flag so the caller can restore it. Any
            // other SafeMoveType changes nothing and returns true.
            bool retValue = true;
            if (sf_type == SafeMoveType.ClampOperation)
            {
                retValue = _safeClampMoveCheck;
                _safeClampMoveCheck = enable;
            }
            else if (sf_type == SafeMoveType.XYZCoordinate)
            {
                // Check if turning clamp, when it is not clamped.
                if (!enable && !_clampMotorControl.Clamp.IsClamped && !SystemConfig.MgCore.InstalledCoreConfig.IsAlwaysInClampedState())
                {
                    // Precondition: the clamp control must already exist through
                    // ClampMotorControl, because this line uses the backing field directly. XYZ
                    // safety may be switched off only when the clamp reports clamped or the
                    // installed core is always treated as clamped.
                    throw new Exception("Cannot turn off XYZ safety while unclamped.");
                }

                retValue = _safeXYZMoveCheck;
                _safeXYZMoveCheck = enable;
                // Passes the new setting on to the stage, so its own position check follows this
                // flag.
                this._MimeliaMotorControl.XYZStage.EnablePositionSafetyCheck(enable);
            }
            
            return retValue;
        }

        /// <summary>
        /// Checks whether a move will occur in the designated safe zones given the current device coordinates and the requested new device coordinates
        /// </summary>
        /// <param name="move">The type of move being performed</param>
        /// <param name="currDevicePos">Current device position</param>
        /// <param name="newDevicePos">New device position</param>
        /// <returns>Returns true if the move is designated as "safe," otherwise 
        /// it returns false</returns>
        public bool IsMoveSafe(SafeMoveType move, 
                               Point3D currDevicePos, 
                               Point3D newDevicePos)
        {
            // Is this an XYZ-Stage move and is safety check enabled
            if (_safeXYZMoveCheck == true && move == SafeMoveType.XYZCoordinate && _safeZones != null)
            {
                // Check if any of the current or new points reside in safe zones
                if (currDevicePos != null && 
                    newDevicePos != null)
                {
                    // The code treats a simulated clamp, or one whose two sensors agree (both set
                    // or both clear), as unclamped. That selects only Any and Unclamped zones.
                    bool isClampSimulated = _systemConfig.Clamp.IsSimulated;
                    // when clamp device is simulated, take domain as clamped
                    bool isUnclamped = _clampMotorControl.Clamp.IsUnclamped;
                    bool isClamped = _clampMotorControl.Clamp.IsClamped;
                    if (isUnclamped == isClamped || isClampSimulated)
                    {
                        isUnclamped = true;
                        isClamped = false;
                    }

                    // A move counts as safe if any applicable zone contains both endpoints. For
                    // example, when unclamped, a Clamped-only zone is skipped even if it holds
                    // both points.
                    foreach (var safeZone in _safeZones)
                    {
                        // If we're in a special case,
                        if (safeZone.Condition == SafeZoneCondition.Any ||
                            (isUnclamped == true && safeZone.Condition == SafeZoneCondition.Unclamped) ||
                            (isClamped == true && safeZone.Condition == SafeZoneCondition.Clamped))
                        {
                            if (safeZone.Contain(currDevicePos) == true &&
                                safeZone.Contain(newDevicePos) == true)
                            {
                                return true;
                            }
                        }
                    }

                    {
                        // Check for special "move faltop" exception
                        double epsilon = 0.01;
                        // Outside all zones, a pure Y decrease still passes. For example, (10, 5,
                        // 2) to (10.005, 3, 2) is safe because X and Z differ by less than 0.01.
                        if (newDevicePos.Y < currDevicePos.Y &&
                            Math.Abs(newDevicePos.X - currDevicePos.X) < epsilon &&
                            Math.Abs(newDevicePos.Z - currDevicePos.Z) < epsilon)
                        {
                            return true;
                        }
                    }
                }
            }
            else
            {
                // clamp operation is safe only when the Y axis is very close to 0, use 0.1 (10um) as the threshold
                return _safeClampMoveCheck == false
                    || move != SafeMoveType.ClampOperation
                    || Math.Abs(_MimeliaMotorControl.StageDevice.GetDevicePosition(SystemConfig.XYZStage.YAxis.DeviceID)) < 0.1;
            }

            // Reached for XYZ moves with null endpoints or with no matching zone and no Y-only
            // retreat.
            return false;
        }

        /// <summary>
        /// Updates safe zone to device coordinates. Default configuration file
        /// contains safe zone in physical coordinates. This step converts it to
        /// device coordinates so it is easier to check safe zone later
        /// </summary>
        public void UpdateSafeZonesInDeviceCoordinates(List<SafeZone> safeZones)
        {
            // The old list is replaced first, so a null argument leaves an empty list rather than
            // null. IsMoveSafe then runs the zone branch with no zones, and only the Y-retreat
            // exception can pass a move.
            _safeZones = new List<SafeZone>();

            // Return if the safe zone is empty
            if (safeZones == null)
            {
                return;
            }

            foreach (var safeZone in safeZones)
            {
                SafeZone sz = safeZone;
                if (!sz.IsDeviceCoordinate)
                {
                    // Zones for which the conversion returns null are dropped instead of added.
                    sz = ConvertToDeviceCoord(safeZone);
                }

                if (sz != null)
                {
                    _safeZones.Add(sz);

                    // Debug print safe zones
                    LCLog.Debug(String.Format("Safezone: <{0}, {1}, {2}, {3}>", Point3D.ToLogString(sz.Origin), sz.XSize, sz.YSize, sz.ZSize));
                }
            }
        }

        /// <summary>
        /// Determines if the instrument can shut down. It cannot while a run or
        /// scheduled tasks are in progress or pending.
        /// </summary>
        /// <param name="cannotCloseMessages"></param>
        /// <returns></returns>
        public bool CanInstrumentShutDown(out List<string> cannotCloseMessages, out bool showAsInfo, out bool startScheduledTask)
        {
            // Out parameters are assigned first so every return path leaves them defined.
            showAsInfo = false;
            startScheduledTask = false;

            cannotCloseMessages = new List<string>();
            // The checks run in priority order. An active run refuses outright, while scheduled
            // tasks, running or pending, also queue a shutdown task so the instrument closes after
            // them.
            if (InstrumentData.InstrumentState == InstrumentState.Running)
            {
                cannotCloseMessages.Add(BranoTroStrings.EOSModuleCannotBeShutdownDuringRun);
                return false;
            }

            if (InstrumentData.InstrumentState == InstrumentState.RunningScheduledTasks)
            {
                cannotCloseMessages.Add(BranoTroStrings.EOSModuleCannotBeShutdownDuringScheduledTasks);
                cannotCloseMessages.Add(BranoTroStrings.EOSModuleWillBeShutDownAfterScheduledTasks);

                AddShutDownTask();

                return false;
            }

            if (_scheduledTasks.HaveTasks())
            {
                cannotCloseMessages.Add(BranoTroStrings.EOSModuleStartingScheduledTasks);
                cannotCloseMessages.Add(BranoTroStrings.EOSModuleWillBeShutDownAfterScheduledTasks);
                AddShutDownTask();

                // Only the pending-tasks case asks the caller to start the tasks and to show the
                // message as information rather than as an error.
                startScheduledTask = true;
                showAsInfo = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Being async void, callers cannot await the send or observe its failure.
        /// </summary>
        public async void SendShutdownNotification()
        {
            var theCmd = new CommandMessage(CommandType.LAST_RCHARGE_END_NOTIFY, StatusCode.SUCCESS);
            await RunCallbackCommandAsync(theCmd);
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Saves SystemConfig setup and optionally sends it to the client.
        /// </summary>
        public bool SaveSystemConfig(bool backup_config, string backup_reason, bool send_config_to_client)
        {
            bool retValue = UpdateAndWriteConfig(
                SystemConfig,
                backup_config,
                backup_reason,
                false);

            // The config and product info are sent only when the write succeeded and the caller
            // asked for it. Both are serialized to JSON under their API keys.
            if (retValue && send_config_to_client)
            {
                CommandMessage theCmd = new CommandMessage(CommandType.SEND_INFO, StatusCode.SUCCESS);
                theCmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ConfigFile], Serialization.ToJson(_systemConfig));
                theCmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ProductInfo], Serialization.ToJson(ProductInfo.GetInstrumentProductInfo()));

                RunCallbackCommand(theCmd);
            }

            if (retValue)
            {
                // Safe zones are rebuilt from the saved config. A missing MgCore or core config
                // passes null, which leaves _safeZones empty.
                this.UpdateSafeZonesInDeviceCoordinates(_systemConfig.MgCore?.InstalledCoreConfig?.SafeZones);
            }

            return retValue;
        }

        public bool ScanComPort()
        {
            // Enabled only when the value found for -sc equals "true" ignoring case; a missing,
            // empty or other value gives false.
            var scanComPort = Utility.GetArgumentValue(Environment.GetCommandLineArgs(), "-sc");

            if (string.IsNullOrEmpty(scanComPort))
            {
                return false;
            }
            return scanComPort.ToLower() == "true";
        }
        #endregion

        public void SaveAndClearScheduledTasks()
        {
            // Only a non-empty schedule is written and then cleared, so an empty schedule leaves
            // any earlier file as it is.
            if (_scheduledTasks.HaveTasks())
            {
                // save it
                string scheduledTasksFilePath = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.AppDataLocal, "ScheduledTasks.json");
                Serialization.ToJsonFile(scheduledTasksFilePath, _scheduledTasks);

                // clear it
                _scheduledTasks.ClearTasks();
                LCLog.Debug("Scheduled task is saved and cleared.");
            }
        }

        /// <summary>
        /// Dispatches a command to its command processor or handler
        /// </summary>
        public bool RunActions(CommandMessage theCmd)
        {
            bool retValue = false;

            COMMAND_HANDLER theCommand = null;

            int theCmdID_I = theCmd.CommandID;

            try
            {
                // The first processor in list order whose inclusive range holds the ID wins. For
                // example, a range of 100 to 199 takes ID 150.
                BaseCommandProcessor theCommandProcessor = _commandProcessors.FirstOrDefault(x => theCmd.CommandID >= ((int)x.StartCommandType) && theCmd.CommandID <= ((int)x.EndCommandType));

                if (theCommandProcessor != null)
                {
                    var theResultCmd = theCommandProcessor.RunActions(theCmd);
                    // The processor path returns early. It skips the LastCommand update and
                    // LocalCmdText logging, but its exceptions are still caught below.
                    return theResultCmd.IsStatusCodeOK;
                }

                if (command_dictionary.ContainsKey(theCmdID_I) == true)
                {
                    theCommand = command_dictionary[theCmdID_I];
                    if (theCommand != null)
                    {
                        RunActionsLog(theCmd.CommandID, theCmd.CommandName + " start (InstrumentControl)->" + theCommand.Method.Name);

                        // Set before the handler runs so the handler can read the command it is
                        // serving.
                        LastCommand = theCmd;
                        retValue = theCommand(theCmd);

                        RunActionsLog(theCmd.CommandID, String.Format("{0} end {1} (InstrumentControl)->{2}", theCmd.CommandName, retValue, theCommand.Method.Name));

                        InstrumentData.LocalCmdText += String.Format("{0} end {1} (InstrumentControl)->{2}\n", theCmd.CommandName, retValue, theCommand.Method.Name);
                    }
                }
                else
                {
                    // Unknown IDs are only logged, and the method returns false.
                    RunActionsLog(theCmd.CommandID, string.Format("InstrumentControl:RunActions, cannot find handler for (comid= {0})", (CommandType)theCmdID_I));
                }
            }
            catch (BranoTroException ex)
            {
                // A BranoTroException keeps its display message. Other exceptions are wrapped with
                // ExceptionNotCategorized. In both cases the instrument enters the error state and
                // the method returns false.
                LCLog.Error(string.Format("InstrumentControl:RunActions, ID={0} error: {1}", (CommandType)theCmdID_I, ex.SolmetoErrorDisplayMessage), ex);
                InstrumentData.LocalCmdText += string.Format("InstrumentControl:RunActions, ID={0}, error message: {1}\n", (CommandType)theCmdID_I, ex.SolmetoErrorDisplayMessage);

                // Set instrument to error state
                SetInstrumentErrorState(ex);
            }
            catch (Exception ex)
            {
                LCLog.Error(string.Format("InstrumentControl:RunActions, ID={0} error: {1}", (CommandType)theCmdID_I, ex.Message), ex);
                InstrumentData.LocalCmdText += string.Format("InstrumentControl:RunActions, ID={0}, error message: {1}\n", (CommandType)theCmdID_I, ex.Message);

                // Set instrument to error state
                SetInstrumentErrorState(new BranoTroException(SolmetoErrorCodes.ExceptionNotCategorized, ex.Message, ex));
            }
            return retValue;
        }

        /// <summary>
        /// Inserts a command into the main instrument queue.
        /// </summary>
        /// <param name="cmdID"></param>
        /// <param name="byteArrayP"></param>
        /// <returns></returns>
        public bool InsertCommand(CommandType cmdID, byte[] byteArrayP)
        {
            // A message that arrives before the queue exists is rejected with false.
            if (_qMainJobs == null)
            {
                LCLog.Warn(string.Format("Message received before queue initialized ignored: {0}", cmdID));
                return false;
            }

            lock (_mainQueuelocker)
            {
                try
                {
                    // The command is parsed from the raw bytes; cmdID is used only in log text.
                    CommandMessage newCmdMessage = new CommandMessage(byteArrayP);
                    InstrumentData.ReceivedText += "Received cmd: " + newCmdMessage.ToString() + "\n";

                    _qMainJobs.Enqueue(newCmdMessage);
             
                    _queueMainEvt.Set();
                }
                catch (Exception e)
                {
                    // Parse and enqueue errors are logged and swallowed, so the method still
                    // returns true.
                    LCLog.Error(string.Format("InsertCommand {0} error: {1}", cmdID, e.Message), e);
                }
            }

            return true;
        }

        public bool RunCallbackCommand(CommandMessage rtnCmdMsg)
        {
            // Sending needs both a connector and a non-blank central PC address.
            if (_connectorWrapper != null &&
                string.IsNullOrWhiteSpace(CentralPCIpAddress) == false)
            {
                return _connectorWrapper.SendCallbackCommand(rtnCmdMsg);
            }
            else
            {
                // The warning appears only for an exactly empty address; a null or whitespace
                // address returns false without logging.
                if (CentralPCIpAddress == string.Empty)
                {
                    LCLog.Warn("Instrument disconnected, " + rtnCmdMsg.CommandName + " discarded");
                }
                return false;
            }
        }
    }
}
