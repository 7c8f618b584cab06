/*
 * Exposes the installed magnetic core as a device: it detects and configures the core, drives its
 * clamp motor, runs thermal protocols and reports temperatures and sensor values. The constructor
 * takes the shared clamp, digital I/O and TEC controllers. SetModuleData must come next, then
 * Initialize. Initialize reads the core's identity from the clamp motor's user data, loads the
 * matching ".cdf" definition and, if the core has thermal control, starts a ThermalExecutor and a
 * one-minute ambient-temperature timer. Clamp operations are allowed only while a digital
 * condition input is active. Thermal requests go to the ThermalExecutor, and the timer caches an
 * ambient value under a lock for GetAmbientTemperature.
 */
using BranoTro.ClampMotor;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.OS;
using BranoTro.DAQmx;
using BranoTro.ExceptionHandler;
using BranoTro.MessagingInterfaces;
using BranoTro.TecTemperature;
using log4net;
using BrineTo.DataModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;

namespace BranoTro.DerivedDevices
{
	public class MagneticCoreLx : IMagneticCore, IDeviceInfo
	{
		private readonly ILog LCLog = LogManager.GetLogger("DerivedDev");

		private readonly ILog LCDataLog = LogManager.GetLogger("Data");

		private IInstrumentControl _insControl;

		private MagneticCoreControl _magneticCoreControl;

		private IClamp _clampMotor;

		private INIDriver _nI6001Driver;

		private ClampMotorControl _clampMotorControl;

		/// <summary>
		/// Reader for the first of two digital inputs; the clamp counts as enabled while either
		/// input reads true. It is created in Initialize, so clamp checks need Initialize to have
		/// run.
		/// </summary>
		private DigitalInput1Driver _condition1Reader;

		private DigitalInput1Driver _condition2Reader;

		private bool _isInitialized;

		private MagneticCoreState _state;

		private MagneticCoreModuleData _coreData;

		private DigitalOutputDriver _thermalPowerControl;

		private ITecTemperature _temperatureLx;

		/// <summary>
		/// Holds the thermal devices under the keys "Main" and "AirCond". It is built only when the
		/// installed core has thermal control and stays null otherwise.
		/// </summary>
		private Dictionary<string, TemperatureControlDevice> _temperatureControlDevices;

		private ThermalExecutor _thermalExecutor;

		private System.Timers.Timer _ambientReadingTimer;

		private DateTimeOffset? _lastAmbientTemperatureReadTime;

		private object _temperatureSync = new object();

		private object _lastAmbientTemperatureLock = new object();

		/// <summary>
		/// Last accepted ambient reading, written by the timer thread and read by
		/// GetAmbientTemperature under _lastAmbientTemperatureLock. It stays NaN until a reading
		/// passes the spread check.
		/// </summary>
		private double _lastAmbientTemperature = double.NaN;

		private ManualResetEvent _abortEvent = new ManualResetEvent(initialState: false);

		/// <summary>
		/// Time of the last temperature log from IsProtocolTemperatureWaitCompleted, used to limit
		/// that log to one entry per ten seconds.
		/// </summary>
		private DateTimeOffset lastTimeLogged = DateTimeOffset.Now;

		public bool IsInitialized
		{
			get
			{
				return _isInitialized;
			}
		}

		public MagneticCoreState MagneticCoreState
		{
			get
			{
				return _state;
			}
		}

		/// <summary>
		/// Converts the core's configured safe Y position from device coordinates into Y-axis
		/// coordinates through the stage configuration.
		/// </summary>
		public double SafeYPosition
		{
			get
			{
				return _insControl.SystemConfig.XYZStage.DevicePositionToAxisPosition(InstrumentAxis.Y, _coreData.InstalledCoreConfig.SafeYPosition);
			}
		}

		public List<Fiducial> AlignmentFiducials
		{
			get
			{
				return _coreData.InstalledCoreConfig.AlignmentFiducials;
			}
		}

		public List<Line3D> OpticalPositions
		{
			get
			{
				return _coreData.InstalledCoreConfig.OpticalPositions;
			}
		}

		public Point3D InstrumentReferencePosition
		{
			get
			{
				return _coreData.InstalledCoreConfig.InstrumentReferencePosition;
			}
		}

		public string FiducialDetectionLightSource
		{
			get
			{
				return _coreData.InstalledCoreConfig.FiducialDetectionLightSource;
			}
		}

		public double FiducialDetectionExposureTime
		{
			get
			{
				return _coreData.InstalledCoreConfig.FiducialDetectionExposureTime;
			}
		}

		public List<double> MagnetCenterPositionsInZ
		{
			get
			{
				return _coreData.InstalledCoreConfig.MagnetCenterPositionsInZ;
			}
		}

		public double MagnetSpacing
		{
			get
			{
				return _coreData.InstalledCoreConfig.MagnetSpacing;
			}
		}

		public string Name
		{
			get
			{
				return _coreData.InstalledCoreConfig.Name;
			}
		}

		public string Type
		{
			get
			{
				return _coreData.InstalledCoreConfig.CoreType;
			}
		}

		public List<string> CompatibleCatridges
		{
			get
			{
				return _coreData.InstalledCoreConfig.CompatibleCartridges;
			}
		}

		public string SN
		{
			get
			{
				return _coreData.InstalledSerialNumber;
			}
			set
			{
				_coreData.InstalledSerialNumber = value;
			}
		}

		/// <summary>
		/// Reports false whenever neither condition input is active, without asking the motor.
		/// </summary>
		public bool IsClamped
		{
			get
			{
				bool result = false;
				if (IsClampEnabled())
				{
					result = _clampMotor.IsClamped;
				}
				return result;
			}
		}

		/// <summary>
		/// Reports true whenever the clamp is not enabled, so a disabled clamp counts as unclamped.
		/// </summary>
		public bool IsUnclamped
		{
			get
			{
				bool result = true;
				if (IsClampEnabled())
				{
					result = _clampMotor.IsUnclamped;
				}
				return result;
			}
		}

		/// <summary>
		/// The cast throws InvalidCastException if control is not a MagneticCoreControl. The clamp,
		/// NI driver and TEC objects come from the shared controllers' MyControl instances, so they
		/// are shared with the rest of the program.
		/// </summary>
		public MagneticCoreLx(BaseCommandProcessor control)
		{
			_isInitialized = false;
			_magneticCoreControl = (MagneticCoreControl)control;
			_insControl = _magneticCoreControl.InstrumentControl;
			_clampMotorControl = ClampMotorControl.MyControl;
			_clampMotor = _clampMotorControl.Clamp;
			_nI6001Driver = DigitalIOControl.MyControl.NI6001Driver;
			_temperatureLx = TemperatureControl.MyControl.TecTemperature;
			_state = MagneticCoreState.Unintialized;
		}

		/// <summary>
		/// Must be called before Initialize and the config-backed properties, because they all read
		/// _coreData.
		/// </summary>
		public void SetModuleData(MagneticCoreModuleData moduleData)
		{
			_coreData = moduleData;
		}

		/// <summary>
		/// A repeated call returns true at once. The NI driver and clamp motor must come up first,
		/// because the condition readers are created on the NI driver and the core identity is read
		/// from the motor's user data. Every failure before the thermal section throws
		/// BranoTroException instead of returning false.
		/// </summary>
		public bool Initialize()
		{
			if (IsInitialized)
			{
				return true;
			}
			bool succeeded = true;
			LCLog.Debug("MgCore Initialize...");
			if (!_nI6001Driver.IsInitialized)
			{
				succeeded = _nI6001Driver.Initialize();
			}
			if (!_clampMotor.IsInitialized)
			{
				// &= keeps a driver failure from being hidden by a successful motor start.
				succeeded &= _clampMotor.Initialize();
			}
			if (!succeeded)
			{
				throw new BranoTroException(SolmetoErrorCodes.MagneticCore_CannotBeInitialized, "Magnet Core cannot be initialized", null);
			}
			if (!_nI6001Driver.CreateDigitalInputDevice(_coreData.ClampCondition1Port, _coreData.ClampCondition1Line, _coreData.ClampCondition1Inverted, out _condition1Reader))
			{
				throw new BranoTroException(SolmetoErrorCodes.MagneticCore_CannotBeInitialized, "Magnet Core cannot be initialized because Condition1 port cannot be created");
			}
			if (!_nI6001Driver.CreateDigitalInputDevice(_coreData.ClampCondition2Port, _coreData.ClampCondition2Line, _coreData.ClampCondition2Inverted, out _condition2Reader))
			{
				throw new BranoTroException(SolmetoErrorCodes.MagneticCore_CannotBeInitialized, "Magnet Core cannot be initialized because Condition2 port cannot be created");
			}
			if (!GetCoreTypeAndBarcode(out string core_type, out string core_barcode))
			{
				throw new BranoTroException(SolmetoErrorCodes.MagneticCore_CannotBeInitialized, "Magnet Core cannot be initialized because core barcode cannot be read.");
			}
			_coreData.InstalledCoreType = core_type;
			_coreData.InstalledSerialNumber = core_barcode;
			try
			{
				// The definition file is named after the three-digit core type, for example
				// "042.cdf", and sits in the application's local data folder.
				string coreDefinitionFile = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.ApplicationLocalData), _coreData.InstalledCoreType + ".cdf");
				if (!File.Exists(coreDefinitionFile))
				{
					throw new BranoTroException(SolmetoErrorCodes.MagneticCore_CannotBeInitialized, "Magnet Core cannot be initialized because core definition file does not exist.");
				}
				_coreData.InstalledCoreConfig = CoreConfig.Open(coreDefinitionFile);
				_insControl.UpdateSafeZonesInDeviceCoordinates(_coreData.InstalledCoreConfig.SafeZones);
			}
			catch (BranoTroException)
			{
				throw;
			}
			catch (Exception ex2)
			{
				throw new BranoTroException(SolmetoErrorCodes.MagneticCore_CannotBeInitialized, ex2.Message, ex2);
			}
			_coreData.InstalledCoreConfig.SerialNumber = core_barcode;
			// A different core from the calibrated one clears the stored calibration, notch pairs
			// and fiducials, then saves the system config without blocking, so stale calibration
			// is not applied to the new core.
			if (_coreData.InstalledSerialNumber != _coreData.CalibratedCoreSN)
			{
				_coreData.CalibratedCoreSN = null;
				_coreData.CalibrationTime = null;
				_coreData.DetectedMagnetNotchPairs = null;
				_coreData.DetectedFiducials = null;
				_insControl.SaveSystemConfig(attachDateTime: false, "", blocking: false);
			}
			ThermalControl thermalControlUnit = _insControl.SystemConfig.MgCore.InstalledCoreConfig.ThermalControlUnit;
			bool tecCalibOn = false;
			if (succeeded && thermalControlUnit.HasThermalControl)
			{
				_temperatureControlDevices = new Dictionary<string, TemperatureControlDevice>();
				_temperatureControlDevices.Add("Main", thermalControlUnit.MainControlDevice);
				if (thermalControlUnit.AirCondControlDevice != null)
				{
					_temperatureControlDevices.Add("AirCond", thermalControlUnit.AirCondControlDevice);
				}
				// When thermal control is simulated no power output is created, and SetupPower
				// receives null.
				_thermalPowerControl = null;
				if (!_insControl.SystemConfig.Thermal.IsSimulated)
				{
					succeeded &= _nI6001Driver.CreateDigitalOutputDevice(_insControl.SystemConfig.MgCore.ThermalPowerPort, _insControl.SystemConfig.MgCore.ThermalPowerLine, out _thermalPowerControl);
				}
				_temperatureLx.SetupPower(_thermalPowerControl);
				succeeded &= _temperatureLx.Initialize(_temperatureControlDevices.Values.ToList());
				// Puts the TEC back to control-disabled with its initial parameters before the
				// executor is built.
				ResetThermalControls();
				_thermalExecutor = new ThermalExecutor(_magneticCoreControl, this, _temperatureLx, _temperatureControlDevices, TECParamsDefinition.GetParams(out tecCalibOn));
				// Runs one ambient reading right away so a value can be cached before the first
				// 60-second timer tick. From then on, the AutoReset timer fires on a thread-pool
				// thread.
				OnTimedAmbientReadingEvent(null, null);
				_ambientReadingTimer = new System.Timers.Timer(60000.0);
				_ambientReadingTimer.Elapsed += OnTimedAmbientReadingEvent;
				_ambientReadingTimer.AutoReset = true;
				_ambientReadingTimer.Start();
			}
			// Only the thermal section can make succeeded false at this point, and it then throws
			// instead of returning false.
			_isInitialized = succeeded;
			if (!_isInitialized)
			{
				throw new BranoTroException(SolmetoErrorCodes.MagneticCore_CannotBeInitialized, "Magnet Core cannot be initialized.");
			}
			_state = MagneticCoreState.Initialized;
			LCLog.Debug("MgCore Initialize done.");
			return succeeded;
		}

		/// <summary>
		/// Returns true with nothing to do if the core was never initialized. Otherwise it closes
		/// the motor, both condition readers and the TEC, and stops and disposes the ambient timer
		/// so no tick runs after Close. _state is left unchanged.
		/// </summary>
		public bool Close()
		{
			if (!IsInitialized)
			{
				return true;
			}
			_clampMotor.Close();
			_condition1Reader.Close();
			_condition2Reader.Close();
			_temperatureLx.Close();
			if (_ambientReadingTimer != null)
			{
				_ambientReadingTimer.Stop();
				_ambientReadingTimer.Dispose();
				_ambientReadingTimer = null;
			}
			_isInitialized = false;
			return true;
		}

		public List<DeviceInfo> GetDeviceInfo()
		{
			List<DeviceInfo> list = new List<DeviceInfo>();
			// The null-conditional lets device info be reported before a core definition is
			// loaded.
			list.Add(new DeviceInfo("Magnetic Core", _coreData.InstalledCoreConfig?.Name)
			{
				HardwareID = _coreData.InstalledCoreType,
				SN = _coreData.InstalledSerialNumber
			});
			return list;
		}

		/// <summary>
		/// Cores marked not clampable succeed without changing state. Magnet-offset test core
		/// types, or a disabled clamp, skip motor homing but still move to Standby.
		/// </summary>
		public bool Home()
		{
			if (_coreData?.InstalledCoreConfig?.Clampable == false)
			{
				return true;
			}
			bool succeeded = true;
			if (IsClampEnabled() && _coreData?.InstalledCoreConfig?.IsMagnetOffsetTestCoreType() == false)
			{
				succeeded = _clampMotor.Home();
			}
			_state = ((!succeeded) ? MagneticCoreState.Error : MagneticCoreState.Standby);
			return succeeded;
		}

		/// <summary>
		/// Does nothing when the installed core has no thermal control unit. Otherwise it disables
		/// control first and then restores initial parameters for whichever of Main and AirCond
		/// exist.
		/// </summary>
		public void ResetThermalControls()
		{
			ThermalControl thermalControlUnit = _insControl.SystemConfig.MgCore.InstalledCoreConfig.ThermalControlUnit;
			if (thermalControlUnit != null && thermalControlUnit.HasThermalControl)
			{
				_temperatureLx.EnableControl(enable: false);
				if (_temperatureControlDevices != null && _temperatureControlDevices.ContainsKey("Main"))
				{
					_temperatureLx.SetInitialParameters(_temperatureControlDevices["Main"]);
				}
				if (_temperatureControlDevices != null && _temperatureControlDevices.ContainsKey("AirCond"))
				{
					_temperatureLx.SetInitialParameters(_temperatureControlDevices["AirCond"]);
				}
				LCLog.Debug("Thermal control is resetted.");
			}
		}

		/// <summary>
		/// Non-clampable cores report success with no motion, and a disabled clamp returns false.
		/// During the move _state is Busy, and on failure it goes back to the earlier value, so a
		/// failed clamp leaves the state unchanged.
		/// </summary>
		public bool Clamp(bool wait_until_finish = true)
		{
			if (_coreData?.InstalledCoreConfig?.Clampable == false)
			{
				return true;
			}
			if (!IsClampEnabled())
			{
				return false;
			}
			MagneticCoreState state = _state;
			_state = MagneticCoreState.Busy;
			bool succeeded = _clampMotor.Clamp(wait_until_finish);
			if (succeeded)
			{
				_state = MagneticCoreState.Clamped;
				return succeeded;
			}
			_state = state;
			return succeeded;
		}

		/// <summary>
		/// Follows the same rules as Clamp, but a successful unclamp moves the state to Standby.
		/// </summary>
		public bool Unclamp(bool wait_until_finish = true)
		{
			if (_coreData?.InstalledCoreConfig?.Clampable == false)
			{
				return true;
			}
			if (!IsClampEnabled())
			{
				return false;
			}
			MagneticCoreState state = _state;
			_state = MagneticCoreState.Busy;
			bool succeeded = _clampMotor.Unclamp(wait_until_finish);
			if (succeeded)
			{
				_state = MagneticCoreState.Standby;
				return succeeded;
			}
			_state = state;
			return succeeded;
		}

		public bool IsBusy()
		{
			if (!IsClampEnabled())
			{
				return false;
			}
			return _clampMotor.IsBusy;
		}

		/// <summary>
		/// Ambient needs no protocol and returns false. If the config has no control protocol for
		/// the temperature, the TEC is reset and the result is false. A protocol already running
		/// raises an exception instead of being replaced. The protocol starts on the executor, and
		/// completionAction is passed through to it.
		/// </summary>
		public bool RunThermalProtocol(Temperature temperature, Action<bool, ExecutedTemperatureControlProtocol> completionAction = null)
		{
			if (temperature == Temperature.Ambient)
			{
				return false;
			}
			TemperatureControlProtocol controlProtocol = _coreData.InstalledCoreConfig?.ThermalControlUnit?.GetControlProtocol(temperature);
			bool result = false;
			if (controlProtocol != null)
			{
				result = true;
				if (!_temperatureLx.IsInitialized)
				{
					result = _temperatureLx.Initialize(_temperatureControlDevices.Values.ToList());
				}
				if (_thermalExecutor.IsProtocolRunning())
				{
					throw new Exception("Protocol must be stopped before starting a new one.");
				}
				_thermalExecutor.RunThermalProtocols(controlProtocol, null, completionAction);
			}
			else
			{
				ResetThermalControls();
			}
			return result;
		}

		/// <summary>
		/// Returns false unless the TEC is initialized and a protocol is running.
		/// </summary>
		public bool ContinueToPreCollection()
		{
			if (!_temperatureLx.IsInitialized)
			{
				return false;
			}
			if (!_thermalExecutor.IsProtocolRunning())
			{
				return false;
			}
			_thermalExecutor.ContinueToPreCollection();
			return true;
		}

		public bool EnableReportTECInternalErrors(bool enable)
		{
			if (!_temperatureLx.IsInitialized)
			{
				return false;
			}
			if (!_thermalExecutor.IsProtocolRunning())
			{
				return false;
			}
			_thermalExecutor.EnableReportTECInternalErrors(enable);
			return true;
		}

		/// <summary>
		/// Works like RunThermalProtocol, but chooses the conditioning protocol, and the
		/// temperature range it returns is discarded.
		/// </summary>
		public bool RunConditioningProtocol(Temperature temperature, Action<bool, ExecutedTemperatureControlProtocol> completionAction = null)
		{
			if (temperature == Temperature.Ambient)
			{
				return false;
			}
			TemperatureControlProtocol conditioningProtocol = _coreData.InstalledCoreConfig?.ThermalControlUnit?.GetConditioningProtocol(temperature, out Range _);
			bool result = false;
			if (conditioningProtocol != null)
			{
				result = true;
				if (!_temperatureLx.IsInitialized)
				{
					result = _temperatureLx.Initialize(_temperatureControlDevices.Values.ToList());
				}
				if (_thermalExecutor.IsProtocolRunning())
				{
					throw new Exception("Protocol must be stopped before starting a new one.");
				}
				_thermalExecutor.RunThermalProtocols(conditioningProtocol, null, completionAction);
			}
			else
			{
				ResetThermalControls();
			}
			return result;
		}

		/// <summary>
		/// Unlike the other run methods, this stops a running protocol before starting the post-run
		/// one. useSystemPostRun chooses the core's system post-run protocol; otherwise ownOnly and
		/// resumeOnly are passed to GetPostRunProtocol.
		/// </summary>
		public bool RunPostRunProtocol(Temperature temperature, bool ownOnly, bool resumeOnly, bool useSystemPostRun, Action<bool, ExecutedTemperatureControlProtocol> completionAction = null)
		{
			if (!_coreData.HasThermalControl)
			{
				return false;
			}
			if (temperature == Temperature.Ambient)
			{
				return false;
			}
			if (!_temperatureLx.IsInitialized)
			{
				return false;
			}
			if (_thermalExecutor.IsProtocolRunning())
			{
				_thermalExecutor.StopCurrProtocols();
			}
			TemperatureControlProtocol protocol = null;
			if (useSystemPostRun)
			{
				protocol = _coreData.InstalledCoreConfig.ThermalControlUnit.SystemPostRunProtocol;
			}
			else
			{
				protocol = _coreData.InstalledCoreConfig.ThermalControlUnit.GetPostRunProtocol(temperature, ownOnly, resumeOnly);
			}
			_thermalExecutor.RunThermalProtocols(protocol, null, completionAction);
			return true;
		}

		/// <summary>
		/// Returns false for a core without thermal control, a null protocol or an uninitialized
		/// TEC. completionStepAction is passed to the executor alongside completionAction.
		/// </summary>
		public bool RunCustomProtocol(TemperatureControlProtocol protocol, Action<bool, ExecutedThermalStep, List<ExecutedThermalStep>> completionStepAction = null, Action<bool, ExecutedTemperatureControlProtocol> completionAction = null)
		{
			if (!_coreData.HasThermalControl)
			{
				return false;
			}
			if (protocol == null)
			{
				return false;
			}
			if (!_temperatureLx.IsInitialized)
			{
				return false;
			}
			if (_thermalExecutor.IsProtocolRunning())
			{
				throw new Exception("Protocol must be stopped before starting a new one.");
			}
			_thermalExecutor.RunThermalProtocols(protocol, completionStepAction, completionAction);
			return true;
		}

		/// <summary>
		/// Returns null when no executor exists, for example on a core without thermal control.
		/// </summary>
		public ExecutedTemperatureControlProtocol StopCurrThermalProtocol()
		{
			if (_thermalExecutor == null)
			{
				return null;
			}
			return _thermalExecutor.StopCurrProtocols();
		}

		/// <summary>
		/// With no executor it reports completed, with all outputs false or NaN. Because of the ||,
		/// a reached target skips the deviation query, so temperatureDeviation stays NaN in that
		/// case.
		/// </summary>
		public bool IsProtocolTemperatureWaitCompleted(out bool reached, out double timeToReach, out bool reachedWithinAllowableDeviation, out double temperatureDeviation)
		{
			reachedWithinAllowableDeviation = false;
			reached = false;
			timeToReach = double.NaN;
			temperatureDeviation = double.NaN;
			if (_thermalExecutor == null)
			{
				return true;
			}
			bool result = _thermalExecutor.isTemperatureReadyStepCompleted();
			reached = _thermalExecutor.isTemperatureReached();
			reachedWithinAllowableDeviation = reached || _thermalExecutor.IsWithinAllowableDeviationRange(out temperatureDeviation);
			timeToReach = _thermalExecutor.GetTimeToReadyTemperature();
			DateTimeOffset now = DateTimeOffset.Now;
			// Logs at every call once the target is reached; before that, it logs when more than
			// 10 seconds have passed since the last entry.
			if (reached || (now - lastTimeLogged).TotalSeconds > 10.0)
			{
				LCLog.Info($"Temperature reading={_thermalExecutor.CurrTemperature()}.");
				lastTimeLogged = DateTimeOffset.Now;
			}
			return result;
		}

		public bool IsCurrPostRunProtocolCompleted()
		{
			if (_thermalExecutor == null)
			{
				return true;
			}
			return !_thermalExecutor.IsProtocolRunning();
		}

		/// <summary>
		/// Signals the abort event and stops any running thermal protocol. It always returns true.
		/// </summary>
		public bool Abort()
		{
			_abortEvent.Set();
			_thermalExecutor?.StopCurrProtocols();
			return true;
		}

		/// <summary>
		/// Collects the status of the main TEC device, the AirCond device if present, and each
		/// configured extra sensor. Sensors that fail to read are left out of AdditionalSensors. It
		/// returns true whatever the individual reads give.
		/// </summary>
		public bool ReadTempStatus(out TCMData data)
		{
			data = new TCMData();
			TemperatureControlDevice mainControlDevice = _coreData.InstalledCoreConfig.ThermalControlUnit.MainControlDevice;
			DateTime now = DateTime.Now;
			System.Console.WriteLine("Start: " + now.ToLongTimeString());
			data.MainDeviceData = _temperatureLx.GetCurrentStatus(mainControlDevice);
			mainControlDevice = _coreData.InstalledCoreConfig.ThermalControlUnit.AirCondControlDevice;
			if (mainControlDevice != null)
			{
				data.AirCondDeviceData = _temperatureLx.GetCurrentStatus(mainControlDevice);
			}
			if (_coreData.InstalledCoreConfig.DeviceSensors != null)
			{
				foreach (DeviceSensor deviceSensor in _coreData.InstalledCoreConfig.DeviceSensors)
				{
					if (ReadSensor(deviceSensor, out float convertedValue))
					{
						data.AdditionalSensors[deviceSensor.Label] = new Tuple<SensorType, float>(deviceSensor.Type, convertedValue);
					}
				}
			}
			System.Console.WriteLine($"End: {DateTime.Now.ToLongTimeString()} ({(DateTime.Now - now).TotalMilliseconds}ms)");
			return true;
		}

		/// <summary>
		/// Returns the cached timer value, not a live reading. The result is NaN without thermal
		/// control or before any reading has been accepted.
		/// </summary>
		public double GetAmbientTemperature()
		{
			if (_coreData?.InstalledCoreConfig?.ThermalControlUnit == null)
			{
				return double.NaN;
			}
			if (_coreData?.InstalledCoreConfig?.ThermalControlUnit?.HasThermalControl == false)
			{
				return double.NaN;
			}
			lock (_lastAmbientTemperatureLock)
			{
				return _lastAmbientTemperature;
			}
		}

		public double GetObjectTemperature()
		{
			if (_coreData?.InstalledCoreConfig?.ThermalControlUnit == null)
			{
				return double.NaN;
			}
			if (_coreData?.InstalledCoreConfig?.ThermalControlUnit?.HasThermalControl == false)
			{
				return double.NaN;
			}
			return _temperatureLx.GetCurrTemperature(_coreData?.InstalledCoreConfig?.ThermalControlUnit?.MainControlDevice);
		}

		/// <summary>
		/// Returns NaN for an unknown label. For a known sensor the read's success flag is ignored,
		/// and the converted value is returned as is.
		/// </summary>
		public double GetSensorReading(string sensorLabel)
		{
			DeviceSensor deviceSensor = _coreData.InstalledCoreConfig?.DeviceSensors?.Find((DeviceSensor x) => x.Label == sensorLabel);
			if (deviceSensor == null)
			{
				return double.NaN;
			}
			ReadSensor(deviceSensor, out float convertedValue);
			return convertedValue;
		}

		/// <summary>
		/// Either input being true enables the clamp, for example input 1 false and input 2 true
		/// gives enabled.
		/// </summary>
		private bool IsClampEnabled()
		{
			_condition1Reader.GetStatus(out bool status);
			_condition2Reader.GetStatus(out bool status2);
			return status || status2;
		}

		/// <summary>
		/// User-data slot 0 holds the core type and slot 1 the serial part. Example: 42 and 7 give
		/// type "042" and barcode "042-0007". Only types from 1 to 999 count as valid, so 0 or a
		/// four-digit value fails initialization.
		/// </summary>
		private bool GetCoreTypeAndBarcode(out string core_type, out string core_barcode)
		{
			_clampMotor.ReadUserData(0, out int data);
			_clampMotor.ReadUserData(1, out int data2);
			core_type = data.ToString("000");
			core_barcode = core_type + "-" + data2.ToString("0000");
			LCLog.Debug("CoreType=" + core_type + " and CoreBarcode=" + core_barcode);
			return data > 0 && data < 1000;
		}

		/// <summary>
		/// ConnectionParam2 gives the TEC parameter code. ConnectionParam1 is the channel instance
		/// for "Channel" sensors or a one-based bit number for "GPIO". The module ID "Trinamic"
		/// reads from the clamp motor. Any other module or connection ID leaves the value NaN and
		/// the result false, though the conversion is still applied.
		/// </summary>
		private bool ReadSensor(DeviceSensor deviceSensor, out float convertedValue)
		{
			bool result = false;
			float value = float.NaN;
			if (deviceSensor.ModuleID == "TEC")
			{
				ITecParam tecParam;
				TemperatureControlDevice airCondControlDevice = _coreData.InstalledCoreConfig.ThermalControlUnit.AirCondControlDevice;
				ushort parameterCode = Convert.ToUInt16(deviceSensor.ConnectionParam2);
				int connectionParam = Convert.ToInt16(deviceSensor.ConnectionParam1);
				if (deviceSensor.ConnectionID == "Channel")
				{
					tecParam = new FloatTECParam("AdditionalTemp", parameterCode, isWritable: false, hasMultiInstance: true, isSetting: false, float.NaN);
					result = _temperatureLx.GetParameterInstance(airCondControlDevice, (byte)connectionParam, tecParam, out value);
				}
				else if (deviceSensor.ConnectionID == "GPIO")
				{
					tecParam = new IntTECParam("GPIOReadout", parameterCode, isWritable: false, hasMultiInstance: false, isSetting: false);
					result = _temperatureLx.GetParameterInstance(airCondControlDevice, 1, tecParam, out float value2);
					// Takes one bit from the GPIO word: for bit number 3 the mask is 1<<2 = 4, so
					// a readout of 6 gives (6 & 4) >> 2 = 1.
					value = ((int)value2 & (1 << connectionParam - 1)) >> connectionParam - 1;
				}
			}
			else if (deviceSensor.ModuleID == "Trinamic")
			{
				result = _clampMotor.GetSensorReading(out value);
			}
			convertedValue = (float)deviceSensor.Conversion.Convert((double)value);
			return result;
		}

		/// <summary>
		/// Called once from Initialize and then on each timer tick. It returns without updating
		/// when the Main device has no ambient parameters or no temperatures come back. The
		/// instrument temperature sensor is added only on non-simulated systems, and only if it
		/// reads a number.
		/// </summary>
		private void OnTimedAmbientReadingEvent(object sender, ElapsedEventArgs e)
		{
			TemperatureControlDevice temperatureControlDevice = _temperatureControlDevices["Main"];
			if (temperatureControlDevice?.AmbientReadingParams == null)
			{
				return;
			}
			List<double> list = _temperatureLx.GetTemperaturesForAmbientDetermination(temperatureControlDevice);
			if (list == null)
			{
				return;
			}
			if (!_insControl.SystemConfig.IsSimulated)
			{
				double sensorReading = GetSensorReading(TCMDataLabels.InstrumentTemperature);
				if (!double.IsNaN(sensorReading))
				{
					list.Add(sensorReading);
				}
			}
			// A reading is accepted only when the spread stays within the first element of
			// AmbientReadingParams. Example: 24.1, 24.6 and 24.3 with an allowance of 1.0 give a
			// spread of 0.5, so the average 24.33 is cached. A larger spread leaves the previous
			// value in place.
			if (list.Max() - list.Min() <= temperatureControlDevice.AmbientReadingParams.Item1)
			{
				double averageFromClean = list.Average();
				lock (_lastAmbientTemperatureLock)
				{
					_lastAmbientTemperature = averageFromClean;
					_lastAmbientTemperatureReadTime = DateTimeOffset.Now;
					LCDataLog.Debug("Reading Ambient Temperature: " + averageFromClean.ToString("F2"));
					CommandMessage commandMessage = new CommandMessage(CommandType.LogTemperature, StatusCode.OK);
					// The value is formatted with the invariant culture so the decimal point does
					// not depend on the machine's locale.
					commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Param_Float1], averageFromClean.ToString(CultureInfo.InvariantCulture));
					_insControl.RunCallbackCommand(commandMessage);
				}
			}
		}
	}
}
