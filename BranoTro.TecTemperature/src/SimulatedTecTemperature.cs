/*
 * Simulates a thermoelectric temperature controller in memory so the instrument can run without
 * hardware. Initialize builds one SimulatedTECDevice per address/channel pair. Each read or write
 * primitive finds that entry by address and channel instance, then either maps the parameter ID
 * onto a device property or stores the value in the device's parameter dictionary. The
 * higher-level calls (SetParameter, GetParameter, GetCurrentStatus, GetCurrTemperature) all go
 * through these primitives. Setters return false until Initialize succeeds, while most reads do
 * not check that flag, and simulated temperatures follow wall-clock time after each target change.
 */
using BranoTro.DAQmx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrineTo.DataModel;
using log4net;
using Unity;
using BranoTro.Common;

namespace BranoTro.TecTemperature
{
    /// <summary>
    /// Device-independent simulator behind the TEC interfaces. COM, power and reset calls succeed
    /// without doing anything, and all per-channel state lives in tecDevices.
    /// </summary>
    public class SimulatedTecTemperature : ITecTemperature, IDeviceInfo, ITecDeviceCommand
    {
        private bool _isInitialized;
        private bool _isConnected;
        private IInstrumentControl _insControl;
        /// <summary>
        /// Resolved from the application container on every access rather than cached.
        /// </summary>
        private InstrumentData InstrumentData {
            get {
                return UnityIoC.AppContainer.Resolve<InstrumentData>();
            }
        }
        private ThermalModuleData _tecData;
        private readonly ILog LCLog = LogManager.GetLogger("HdwDev");

        /// <summary>
        /// One entry per address and channel. Lookups match both fields and take the first match,
        /// so a duplicate address/channel pair shadows later entries.
        /// </summary>
        private List<SimulatedTECDevice> tecDevices = new List<SimulatedTECDevice>();

        #region Public methods

        /// <summary>
        /// Keeps the instrument control so Initialize and GetTemperaturesForAmbientDetermination
        /// can read the simulation settings from its SystemConfig.
        /// </summary>
        public SimulatedTecTemperature(BaseCommandProcessor control)
        {
            _insControl = control.InstrumentControl;
        }

        public bool IsInitialized
        {
            get { return _isInitialized; }
        }

        public string COMPort { get; set; }

        /// <summary>
        /// Keeps the module data and mirrors its COM port into COMPort. InitializeCOM ignores that
        /// port.
        /// </summary>
        public void SetModuleData(ThermalModuleData moduleData)
        {
            _tecData = moduleData;
            COMPort = _tecData.COMPort;
        }

        public void SetupPower(DigitalOutputDriver powerControl)
        {
            
        }

        /// <summary>
        /// Rebuilds the simulated device list from the given configuration. Each channel starts
        /// with its target equal to the configured initial object temperature and no ramp, so reads
        /// return that value immediately.
        /// </summary>
        public bool Initialize(List<TemperatureControlDevice> devices)
        {
            // An empty device list leaves the simulator uninitialized, so later setters return
            // false.
            bool result = devices.Count() > 0;
            // Clearing first lets a repeated Initialize replace the previous devices instead of
            // adding duplicates.
            tecDevices.Clear();
            foreach (var device in devices)
            {
                foreach (var channel in device.Channels)
                {
                    var objTemp = _insControl.SystemConfig.Simulation.SimulatedInitialObjectTemperature;
                    tecDevices.Add(new SimulatedTECDevice(device.Address, channel, objTemp));
                }
            }
            LCLog.Debug("SimulatedTec1123HV Initialize...");

            _isConnected = result;

            _isInitialized = result;

            LCLog.Debug(string.Format("SimulatedTec1123HV Initialize done. Result = {0}", result));
            return result;
        }

        /// <summary>
        /// Only clears the flags and keeps tecDevices. Reads still return the last simulated values
        /// afterwards, but setters return false until Initialize runs again.
        /// </summary>
        public bool Close(int delayInSec = 0)
        {
            LCLog.Debug("SimulatedTec1123HV Close...");
            _isConnected = false;
            _isInitialized = false;
            LCLog.Debug("SimulatedTec1123HV Close done.");
            return true;
        }

        public List<DeviceInfo> GetDeviceInfo()
        {
            List<DeviceInfo> infos = new List<DeviceInfo>();
            // device info
            DeviceInfo info = new DeviceInfo("Temperature Control", "Simulated TEC");
            infos.Add(info);
            return infos;
        }

        #region not used

        public bool Reset(TemperatureControlDevice device)
        {
            bool result = true;
            LCLog.Debug("SimulatedTec1123HV Reset...");
            LCLog.Debug(string.Format("SimulatedTec1123HV Reset done. Result = {0}", result));
            return result;
        }

        /// <summary>
        /// Does not touch any device's IsEnabled. The simulated output stage is switched only by
        /// writing PID_COOLER.
        /// </summary>
        public bool EnableControl(bool enable)
        {
            bool result = true;
            LCLog.Debug("SimulatedTec1123HV Enable All Devices...");
            LCLog.Debug(string.Format("SimulatedTec1123HV Enable All Devices = {0} done. Result = {1}", enable, result));
            return result;
        }

        public bool TECPower(bool enable)
        {
            return true;
        }

        #endregion not used

        /// <summary>
        /// Applies each configured default through SetParameter. If the simulator is not
        /// initialized, those calls return false, yet this method still returns true.
        /// </summary>
        public bool SetInitialParameters(TemperatureControlDevice device)
        {
            // Set initial startup parameters
            if (device.InitialParameterValues == null) { 
                return true;
            }
            foreach (ITecParam param in device.InitialParameterValues)
            {
                // float.Parse uses the invariant culture and throws on a malformed default, which
                // stops the remaining parameters from being set.
                SetParameter(device, param, float.Parse(param.DefaultValue, CultureInfo.InvariantCulture));
            }
            return true;
        }

        /// <summary>
        /// Writes one value to every channel of the device that the parameter applies to. Failures
        /// are logged per channel, so one failing channel does not stop the rest, and the method
        /// returns true even then.
        /// </summary>
        public bool SetParameter(TemperatureControlDevice device, ITecParam param, float val)
        {
            // need to check whether parameter has multi instance
            if (!IsInitialized)
                return false;

            foreach (var channel in device.Channels)
            {
                try {
                    // A single-instance parameter is written only to channel 1. For a device whose
                    // channel list lacks 1, nothing is written.
                    if (!param.HasMultiInstance && channel != 1)
                    {
                        // skip
                        continue;
                    }
                    SetParameterInstance(device, param, channel, val);
                }
                catch (MeSoft.MeCom.Core.ComCommandException ex)
                {
                    LCLog.Error(ex.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// Writes the raw ID as a float to every listed channel, including channels beyond 1,
        /// regardless of whether the parameter is multi-instance.
        /// </summary>
        public bool SetParameter(TemperatureControlDevice device, ushort paramID, float val)
        {
            // doesn't check whether parameter has multi instance
            if (!IsInitialized)
                return false;

            foreach (var channel in device.Channels)
            {
                WriteFloatValue(device.Address, paramID, channel, val);
            }
            LCLog.Debug(String.Format("SetParameter {0}: {1}", (TecParamID)paramID, val));
            return true;
        }

        /// <summary>
        /// Averages the actual temperature of the first channel, and of the second when the device
        /// has exactly two. A channel with no simulated device reads 25, so an unknown address
        /// averages to 25.
        /// </summary>
        public double GetCurrTemperature(TemperatureControlDevice device)
        {
            if (device == null)
                return Double.NaN;

            double[] temps = new double[device.Channels.Count];
            temps[0] = (double)ReadFloatValue(device.Address, (ushort)TecParamID.PID_ACTUAL_TEMPERATURE, device.Channels[0]);
            if (temps.Length == 2)
            {
                temps[1] = (double)ReadFloatValue(device.Address, (ushort)TecParamID.PID_ACTUAL_TEMPERATURE, device.Channels[1]);
            }
            return temps.Average();
        }

        public TemperatureData GetCurrentStatus(TemperatureControlDevice device)
        {
            // A null result here means not initialized. Callers must handle it before reading any
            // fields.
            if (!IsInitialized)
                return null;

            TemperatureData tecData = new TemperatureData();

            // get error status
            tecData.ErrorCode = ReadIntValue(device.Address, (ushort)TecParamID.ERROR_MESSAGE, 1);
            tecData.ErrorMessage = "";

            // device status
            tecData.DeviceStatus = ReadIntValue(device.Address, (ushort)TecParamID.STATUS_MESSAGE, 1);
            // The simulator reports the same status text for every status code.
            tecData.DeviceStatusString = GetStatusString(tecData.DeviceStatus);

            // device serial number
            tecData.SerialNumber = ReadIntValue(device.Address, (ushort)TecParamID.PID_DEVICE_SERIAL_NUMBER, 1);

            // temperature status
            tecData.TemperatureIsStable = ReadIntValue(device.Address, (ushort)TecParamID.TEMPERATURE_STABLE, 1);

            // fan status
            tecData.FanStatus = ReadIntValue(device.Address, (ushort)TecParamID.FAN_MODE, 1);
            // Device-level values are read from instance 1. With no channel-1 entry, the int reads
            // return 0 and this float read returns 25.
            tecData.FanSpeed = ReadFloatValue(device.Address, (ushort)TecParamID.PID_FAN_SPEED, 1);

            // per channel status
            foreach (var channel in device.Channels)
            {
                // object temperature
                tecData.ObjectTemperature[channel - 1] = ReadFloatValue(device.Address, (ushort)TecParamID.PID_ACTUAL_TEMPERATURE, channel);

                // heatsink temperature
                tecData.SinkTemperature[channel - 1] = ReadFloatValue(device.Address, (ushort)TecParamID.PID_SINK_TEMPERATURE, channel);

                // target temperature
                tecData.TargetObjectTemperature[channel - 1] = ReadFloatValue(device.Address, (ushort)TecParamID.TargetObjectTemperature, channel);

                // control loop on or off
                tecData.OutputStageEnableStatus[channel - 1] = ReadIntValue(device.Address, (ushort)TecParamID.PID_COOLER, channel);

                // load current
                tecData.OutputCurrent[channel - 1] = ReadFloatValue(device.Address, (ushort)TecParamID.PID_ACTUAL_OUTPUT_CURRENT, channel);

                // load voltage
                tecData.OutputVoltage[channel - 1] = ReadFloatValue(device.Address, (ushort)TecParamID.PID_ACTUAL_OUTPUT_VOLTAGE, channel);
            }
            // The per-channel arrays above are indexed by channel - 1, so channels are treated as
            // 1-based.
            return tecData;
        }

        /// <summary>
        /// Ignores the device and returns a single configured ambient value.
        /// </summary>
        public List<double> GetTemperaturesForAmbientDetermination(TemperatureControlDevice device)
        {
            return new List<double> { _insControl.SystemConfig.Simulation.SimulatedAmbientTemperature };
        }

        public bool InitializeCOM(string ComName)
        {
            return true;
        }

        public bool CloseCOM()
        {
            return true;
        }

        public bool InitializeSystem(List<TemperatureControlDevice> device)
        {
            return true;
        }

        public bool ResetDevice(byte? address)
        {
            return true;
        }

        public string GetStatusString(int status)
        {
            return "Simulated";
        }

        public string ReadIfString()
        {
            return "";
        }

        /// <summary>
        /// Same dispatch as ReadFloatValue, but the result is truncated toward zero by the int
        /// cast. An object temperature of 59.7 reads as 59.
        /// </summary>
        public int ReadIntValue(byte address, ushort parameterId, byte parameterInst)
        {
            var thisDevice = tecDevices.Find(x => x.Address == address && x.Channel == parameterInst);
            if (thisDevice == null)
                return 0;

            // The checks run in a fixed order: live properties first, then the dictionary. IDs
            // handled here are therefore never served from paramList, even if a value was written
            // there.
            if (parameterId == (ushort)TecParamID.PID_FAN_SPEED)
            {
                return (int)thisDevice.CurrSetFanSpeed;
            }

            if (parameterId == (ushort)TecParamID.PID_ACTUAL_TEMPERATURE)
            {
                return (int)thisDevice.CurrObjectTemperature;
            }

            if (parameterId == (ushort)TecParamID.TargetObjectTemperature || parameterId == (ushort)TecParamID.NominalTemperatureTargetObjectTemp)
            {
                return (int)thisDevice.CurrSetTemperature;
            }

            if (parameterId == (ushort)TecParamID.PID_SINK_TEMPERATURE)
            {
                return (int)thisDevice.CurrHeatSinkTemperature;
            }

            if (parameterId == (ushort)TecParamID.PID_COOLER)
            {
                return thisDevice.IsEnabled ? 1 : 0;
            }

            // Any other ID returns the last value written to it, or 0 if it was never written.
            if (thisDevice.paramList.ContainsKey(parameterId))
            {
                return (int)thisDevice.paramList[parameterId];
            }
            return 0;
        }
        /// <summary>
        /// Mirrors WriteFloatValue after converting the int to float. Writes to an unknown
        /// address/channel pair are dropped silently.
        /// </summary>
        public void WriteIntValue(byte address, ushort parameterId, byte parameterInst, int value)
        {
            var thisDevice = tecDevices.Find(x => x.Address == address && x.Channel == parameterInst);
            if (thisDevice == null)
                return;

            // Writes to 3000 change the target that reads of 1010 (and of 3000 itself) return, as
            // the controller reports the nominal target it was given.
            if (parameterId == (ushort)TecParamID.NominalTemperatureTargetObjectTemp)
            {
                thisDevice.CurrSetTemperature = (float)value;
                return;
            }

            // Fan speed is written through either set-point ID but read back through
            // PID_FAN_SPEED. Both set-point IDs update the same single value.
            if (parameterId == (ushort)TecParamID.PID_FAN_SPEED_SET1 || parameterId == (ushort)TecParamID.PID_FAN_SPEED_SET2)
            {
                thisDevice.CurrSetFanSpeed = (float)value;
                return;
            }

            if (parameterId == (ushort)TecParamID.PID_COOLER)
            {
                thisDevice.IsEnabled = value > 0;
                return;
            }

            // IDs not mapped above are stored as-is. A write to TargetObjectTemperature, the
            // actual temperature or the sink temperature lands here, but reads of those IDs return
            // the live properties instead.
            thisDevice.paramList[parameterId] = (float)value;
        }
        /// <summary>
        /// Returns 25 both for an unknown address/channel pair and for an ID never written, so
        /// callers cannot tell a missing value from a stored 25.
        /// </summary>
        public float ReadFloatValue(byte address, ushort parameterId, byte parameterInst)
        {
            var thisDevice = tecDevices.Find(x => x.Address == address && x.Channel == parameterInst);
            if (thisDevice == null)
                return 25;

            if (parameterId == (ushort)TecParamID.PID_FAN_SPEED)
            {
                return thisDevice.CurrSetFanSpeed;
            } 

            if (parameterId == (ushort)TecParamID.PID_ACTUAL_TEMPERATURE)
            {
                return thisDevice.CurrObjectTemperature;
            }

            if (parameterId == (ushort)TecParamID.TargetObjectTemperature || parameterId == (ushort)TecParamID.NominalTemperatureTargetObjectTemp)
            {
                return thisDevice.CurrSetTemperature;
            } 

            if (parameterId == (ushort)TecParamID.PID_SINK_TEMPERATURE)
            {
                return thisDevice.CurrHeatSinkTemperature;
            }

            if (parameterId == (ushort)TecParamID.PID_COOLER)
            {
                return thisDevice.IsEnabled ? 1 : 0;
            }

            if (thisDevice.paramList.ContainsKey(parameterId))
            {
                return thisDevice.paramList[parameterId];
            }

            return 25;
        }
        /// <summary>
        /// Only NominalTemperatureTargetObjectTemp changes the simulated target. Assigning it
        /// restarts the 10-second ramp unless the new target is within 1 degree of the current
        /// object temperature.
        /// </summary>
        public void WriteFloatValue(byte address, ushort parameterId, byte parameterInst, float value)
        {
            var thisDevice = tecDevices.Find(x => x.Address == address && x.Channel == parameterInst);
            if (thisDevice == null)
                return;

            if (parameterId == (ushort)TecParamID.NominalTemperatureTargetObjectTemp)
            {
                thisDevice.CurrSetTemperature = value;
                return;
            }

            if (parameterId == (ushort)TecParamID.PID_FAN_SPEED_SET1 || parameterId == (ushort)TecParamID.PID_FAN_SPEED_SET2)
            {
                thisDevice.CurrSetFanSpeed = value;
                return;
            }

            if (parameterId == (ushort)TecParamID.PID_COOLER)
            {
                thisDevice.IsEnabled = value > 0;
                return;
            }

            // The dictionary key is int, so the ushort ID widens without loss.
            thisDevice.paramList[parameterId] = value;
        }
        /// <summary>
        /// Same dispatch as ReadFloatValue, but both a missing device and an unknown ID yield NaN
        /// instead of 25.
        /// </summary>
        public double ReadDoubleValue(byte address, ushort parameterId, byte parameterInst)
        {
            var thisDevice = tecDevices.Find(x => x.Address == address && x.Channel == parameterInst);
            if (thisDevice == null)
                return Double.NaN;

            if (parameterId == (ushort)TecParamID.PID_FAN_SPEED)
            {
                return thisDevice.CurrSetFanSpeed;
            }

            if (parameterId == (ushort)TecParamID.PID_ACTUAL_TEMPERATURE)
            {
                return thisDevice.CurrObjectTemperature;
            }

            if (parameterId == (ushort)TecParamID.TargetObjectTemperature || parameterId == (ushort)TecParamID.NominalTemperatureTargetObjectTemp)
            {
                return thisDevice.CurrSetTemperature;
            }

            if (parameterId == (ushort)TecParamID.PID_SINK_TEMPERATURE)
            {
                return thisDevice.CurrHeatSinkTemperature;
            }

            if (parameterId == (ushort)TecParamID.PID_COOLER)
            {
                return thisDevice.IsEnabled ? 1 : 0;
            }

            if (thisDevice.paramList.ContainsKey(parameterId))
            {
                return thisDevice.paramList[parameterId];
            }

            return Double.NaN;
        }
        /// <summary>
        /// The double is narrowed to float before storing, so precision beyond float is lost on
        /// read-back.
        /// </summary>
        public void WriteDoubleValue(byte address, ushort parameterId, byte parameterInst, double value)
        {
            var thisDevice = tecDevices.Find(x => x.Address == address && x.Channel == parameterInst);
            if (thisDevice == null)
                return;

            if (parameterId == (ushort)TecParamID.NominalTemperatureTargetObjectTemp)
            {
                thisDevice.CurrSetTemperature = (float)value;
                return;
            }

            if (parameterId == (ushort)TecParamID.PID_FAN_SPEED_SET1 || parameterId == (ushort)TecParamID.PID_FAN_SPEED_SET2)
            {
                thisDevice.CurrSetFanSpeed = (float)value;
                return;
            }

            if (parameterId == (ushort)TecParamID.PID_COOLER)
            {
                thisDevice.IsEnabled = value > 0;
                return;
            }

            thisDevice.paramList[parameterId] = (float)value;
        }
        /// <summary>
        /// Limits are not simulated, and callers must expect this exception.
        /// </summary>
        public void GetLimits(byte? address, ushort parameterId, byte parameterInst, out double min, out double max)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Fills slot 0 from the first channel, and slot 1 from the second only for multi-instance
        /// parameters on multi-channel devices; otherwise slot 1 stays 0. The exact type comparison
        /// means subclasses of IntTECParam or FloatTECParam leave slot 0 at 0. The method always
        /// returns true.
        /// </summary>
        public bool GetParameter(TemperatureControlDevice device, ITecParam param, out float[] paramVals)
        {
            float[] vals = new float[2];
            if (param.GetType() == typeof(IntTECParam))
            {
                vals[0] = ReadIntValue(device.Address, param.ParamID, device.Channels[0]);
            }
            else if (param.GetType() == typeof(FloatTECParam))
            {
                vals[0] = ReadFloatValue(device.Address, param.ParamID, device.Channels[0]);
            }

            if (param.HasMultiInstance && device.Channels.Count > 1)
            {
                if (param.GetType() == typeof(IntTECParam))
                {
                    vals[1] = ReadIntValue(device.Address, param.ParamID, device.Channels[1]);
                }
                else if (param.GetType() == typeof(FloatTECParam))
                {
                    vals[1] = ReadFloatValue(device.Address, param.ParamID, device.Channels[1]);
                }
            }
            paramVals = vals;
            return true;
        }

        /// <summary>
        /// Refuses writes before Initialize and to channels not listed for the device. An int
        /// parameter's value is truncated, so 2.9 is written as 2.
        /// </summary>
        public bool SetParameterInstance(TemperatureControlDevice device, ITecParam param, byte instance, float val)
        {
            if (!IsInitialized)
                return false;

            if (!device.Channels.Contains(instance))
                return false;

            if (param.GetType() == typeof(IntTECParam))
            {
                WriteIntValue(device.Address, param.ParamID, instance, (int)val);
            }
            else if (param.GetType() == typeof(FloatTECParam))
            {
                WriteFloatValue(device.Address, param.ParamID, instance, val);
            }
            return true;
        }

        /// <summary>
        /// Reads one channel instance without checking that the device lists it. A parameter of
        /// neither exact type leaves NaN, and the method still returns true.
        /// </summary>
        public bool GetParameterInstance(TemperatureControlDevice device, byte instance, ITecParam param, out float paramVal)
        {
            paramVal = float.NaN;
            if (param.GetType() == typeof(IntTECParam))
            {
                paramVal = ReadIntValue(device.Address, param.ParamID, instance);
            }
            else if (param.GetType() == typeof(FloatTECParam))
            {
                paramVal = ReadFloatValue(device.Address, param.ParamID, instance);
            }
            return true;
        }


        #endregion Public methods
    }

    /// <summary>
    /// Holds the state of one simulated channel. After a target change that differs from the
    /// current object temperature by at least 1 degree, the object temperature starts 10 degrees
    /// above the target and falls linearly to it over 10 seconds. The heat sink meanwhile falls
    /// from 30 to 20.
    /// </summary>
    public class SimulatedTECDevice
    {

        private bool _isEnabled;
        private float _currSetTemperature;
        /// <summary>
        /// Wall-clock start of the current ramp, so simulated temperatures depend on DateTime.Now
        /// at read time.
        /// </summary>
        private DateTime _lastTemperatureSetTime;
        /// <summary>
        /// 1 while a ramp is in effect and 0 otherwise. It multiplies the ramp term, so with 0 both
        /// temperatures sit at their resting values.
        /// </summary>
        private int _isSet;

        public byte Address { get; private set; }
        public byte Channel { get; private set; }
        public bool IsEnabled {
            get { return _isEnabled; }
            set { 
                _isEnabled = value;
                if (_isEnabled)
                {
                    // Re-assigning the target restarts the ramp timer. If enabling happens 3 s
                    // into a ramp to 60, the object reads 67, differs by 7, and a new 10-second
                    // ramp from 70 begins.
                    CurrSetTemperature = CurrSetTemperature;
                }
            }
        }
        /// <summary>
        /// Starts at 2000 until a fan set-point write changes it.
        /// </summary>
        public float CurrSetFanSpeed { get; set; } = 2000;
        /// <summary>
        /// Setting the target compares it against the object temperature computed from the previous
        /// target and ramp, and only then replaces the target and restarts the timer.
        /// </summary>
        public float CurrSetTemperature { 
            get { return _currSetTemperature; } 
            set {
                // Going from 25 to 25.5 counts as the same temperature, so there is no ramp. Going
                // from 25 to 60 starts one.
                bool sameTemp = Math.Abs(value - CurrObjectTemperature) < 1;
                _currSetTemperature = value;
                _lastTemperatureSetTime = DateTime.Now;
                _isSet = sameTemp ? 0 : 1;
            }
        }

        /// <summary>
        /// Rests at 20. During a ramp it reads 20 + max(0, 10 - elapsed seconds): 30 at the set
        /// time, 25 after 5 s, and 20 from 10 s on.
        /// </summary>
        public float CurrHeatSinkTemperature {
            get {
                // cold plate temperature always 20 degree C
                // arrive at set temperature in 10s
                float temp = 20 + _isSet * (float)Math.Max(0, 10 - (DateTime.Now - _lastTemperatureSetTime).TotalSeconds);
                return temp; 
            }
        }

        /// <summary>
        /// Reads target + max(0, 10 - elapsed seconds) during a ramp, capped at 99. For a target of
        /// 60, it reads 70 at set time, 67 after 3 s and 60 from 10 s on. For a target of 95, it
        /// reads 99 until the ramp term drops below 4.
        /// </summary>
        public float CurrObjectTemperature
        {
            get
            {
                // arrive at set temperature in 10s
                return (float)Math.Min(99, _currSetTemperature + _isSet * Math.Max(0, 10 - (DateTime.Now - _lastTemperatureSetTime).TotalSeconds));
            }
        }

        /// <summary>
        /// Backing store for every parameter ID the simulator does not model, written through and
        /// read back by the value methods.
        /// </summary>
        public Dictionary<int, float> paramList = new Dictionary<int, float>();

        /// <summary>
        /// Seeds the target directly, bypassing the property setter, so a new device starts at rest
        /// with object temperature equal to objTemp.
        /// </summary>
        public SimulatedTECDevice(byte address, byte channel, double objTemp)
        {
            Address = address;
            Channel = channel;
            _currSetTemperature = (float)objTemp;
            _isSet = 0;
        }

    }
}
