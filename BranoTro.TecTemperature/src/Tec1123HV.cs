/*
 * Drives one or more thermoelectric temperature controllers over one serial MeCom link. It
 * switches their supply through a digital output, opens the configured COM port (or, when scanning
 * is enabled, other candidate ports), resets any device in status 3, and then reads and writes
 * integer and float parameters by device address and channel. SetModuleData and SetupPower must be
 * called before Initialize, because COMPort and TECPower use the objects they store. All MeCom
 * traffic goes through the Read/Write helpers, which share one lock and return fallback values
 * once the port is closed. The _isConnected and _isInitialized flags gate most public methods, and
 * CloseCOM clears both.
 */
using BranoTro.DAQmx;
using BranoTro.ExceptionHandler;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using log4net;
using MeSoft.MeCom.Core;
using MeSoft.MeCom.PhyWrapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace BranoTro.TecTemperature
{
    /// <summary>
    /// Implements the temperature, device-info and command interfaces on a single serial port,
    /// which is shared by every device passed to Initialize; each device is reached by its Address
    /// byte.
    /// </summary>
    public class Tec1123HV : ITecTemperature, IDeviceInfo, ITecDeviceCommand
    {
        /// <summary>
        /// Becomes true only after InitializeSystem succeeds on an open port. CloseCOM resets it,
        /// so after a close the gated methods return false or null.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Mirrors whether the serial port opened; CloseCOM only tears down the link when this is
        /// set.
        /// </summary>
        private bool _isConnected;
        private readonly ILog LCLog = LogManager.GetLogger("HdwDev");

        public Tec1123HV(BaseCommandProcessor control)
        {
            _isConnected = false;
            // The instrument control supplies the port-scan switch, the port usage table and the
            // config saving that Initialize uses.
            _insControl = control.InstrumentControl;
        }
        /// <summary>
        /// On collection, closes the port if it is still connected; CloseCOM does nothing
        /// otherwise.
        /// </summary>
        ~Tec1123HV()
        {
            CloseCOM();
        }

        #region Properties

        public bool IsInitialized { get { return _isInitialized; } }

        /// <summary>
        /// Reads and writes the port name held in the module data, so SetModuleData must run first.
        /// Initialize overwrites it when a scanned port works.
        /// </summary>
        public string COMPort
        {
            get { return _tecData.COMPort; }
            set { _tecData.COMPort = value; }
        }

        /// <summary>
        /// Used to set the module specific data
        /// </summary>
        public void SetModuleData(ThermalModuleData moduleData)
        {
            _tecData = moduleData;
        }
        public void SetupPower(DigitalOutputDriver powerControl)
        {
            _thermalPowerControl = powerControl;
        }


        #endregion Properties

        #region General

        //1. Turn-on the power supply of TEC
        //2. Sets serial comm by seaching for the TEC module on the com port
        //2. Connects to each Device with save the Instrument
        // Note: each Module can have more than one TEC Connected
        public bool Initialize(List<TemperatureControlDevice> temperatureControlDevices)
        {
            // A repeat call after success returns at once without touching power or the port.
            // After Close, CloseCOM has cleared the flag, so a full initialization runs again.
            if (IsInitialized)
                return true;

            // Power is switched on before any port is opened, and the controllers get two seconds
            // before the first command.
            bool stepSuccess = TECPower(true);
            Thread.Sleep(2000);

            LCLog.Debug("TEC Initializing ...");
            try
            {
                bool comPortScanEnabled = _insControl.ScanComPort();
                Exception init_exception = null;
                try
                {
                    LCLog.Debug($"Initialize Default {COMPort} ...");
                    // The &= keeps the power result: power-on and the port open must both succeed
                    // before the devices are queried. The scan loop below instead assigns
                    // stepSuccess from InitializeCOM alone.
                    stepSuccess &= InitializeCOM(COMPort);
                    if (stepSuccess)
                        _isInitialized = InitializeSystem(temperatureControlDevices);
                }
                catch (Exception ex)
                {
                    // When port scanning is enabled, an exception on the configured port is held
                    // back so the other free ports can still be tried; it is rethrown only if no
                    // port works. Without a scan there are no alternatives, so it propagates at
                    // once.
                    if (comPortScanEnabled)
                    {
                        init_exception = ex;
                    }
                    else
                        throw;
                }
                finally
                {
                    // Any failure on the configured port, whether thrown or returned, closes the
                    // port and waits 200 ms before any other port is tried.
                    if (!_isInitialized)
                    {
                        CloseCOM();
                        Thread.Sleep(200);
                    }

                }

                //still not found, search other com port
                if (!_isInitialized & comPortScanEnabled)
                {
                    // Candidates are ports whose usage entry is an empty string, and the
                    // configured port is skipped because it has just failed. Exceptions for a port
                    // are swallowed so the next candidate is tried, and the first port on which
                    // InitializeSystem succeeds ends the loop.
                    foreach (var item in _insControl.SerialPortsUsage.Where(x => x.Value == ""))
                    {
                        if (item.Key == COMPort)
                            continue;
                        try
                        {
                            LCLog.Debug($"Try other comport {item.Key} ...");
                            stepSuccess = InitializeCOM(item.Key);
                            if (stepSuccess)
                                _isInitialized = InitializeSystem(temperatureControlDevices);
                        }
                        catch
                        {

                        }
                        finally
                        {
                            // Only a port that actually opened is closed here.
                            if (!_isInitialized & _isConnected)
                            {
                                CloseCOM();
                                Thread.Sleep(200);
                            }

                        }
                        if (_isInitialized)
                        {
                            // The working port replaces the configured one in the module data
                            // before SaveSystemConfig is called.
                            COMPort = item.Key;
                            _insControl.SaveSystemConfig();
                            break;
                        }
                    }
                }

                if (_isInitialized)
                {
                    // After success, the chosen port is marked in the usage table under the
                    // thermal key.
                    _insControl.SerialPortsUsage[COMPort] = ApiConstants.apiKeys[ParamsId.strThermal];

                    // Device info comes from the first device and, when a second device has a
                    // different address, from that one too; each is read on its own first channel.
                    // For example, devices at addresses 1 and 2 give two entries, while two
                    // devices sharing address 1 give one. An empty device list throws on this
                    // index, and the exception is wrapped below.
                    TemperatureControlDevice md = temperatureControlDevices[0];
                    TemperatureControlDevice mc = null;
                    if (temperatureControlDevices.Count > 1) mc = temperatureControlDevices[1];

                    DeviceInfo inf = new DeviceInfo("Temperature Control", $"TEC {md.Address}");
                    inf.SoftwareVersion = ReadIntValue(md.Address, (ushort)TecParamID.FirmwareVersion, md.Channels[0]).ToString();
                    inf.HardwareID = ReadIntValue(md.Address, (ushort)TecParamID.HardwareVersion, md.Channels[0]).ToString();
                    inf.SN = ReadIntValue(md.Address, (ushort)TecParamID.SerialNumber, md.Channels[0]).ToString();
                    _deviceInfors.Add(inf);
                    if (mc != null && mc.Address != md.Address)
                    { 
                        inf = new DeviceInfo("Temperature Control", $"TEC {mc.Address}");
                        inf.SoftwareVersion = ReadIntValue(mc.Address, (ushort)TecParamID.FirmwareVersion, mc.Channels[0]).ToString();
                        inf.HardwareID = ReadIntValue(mc.Address, (ushort)TecParamID.HardwareVersion, mc.Channels[0]).ToString();
                        inf.SN = ReadIntValue(mc.Address, (ushort)TecParamID.SerialNumber, mc.Channels[0]).ToString();
                        _deviceInfors.Add(inf);
                    }
                }
                else if (init_exception != null)
                {
                    // An exception held back from the configured port is rethrown only when no
                    // scanned port succeeded.
                    throw init_exception;

                }
            }
            catch (Exception ex)
            {
                // Every exception raised inside, including one that is already a
                // BranoTroException, is wrapped again with the initialization-failed code.
                throw new BranoTroException(SolmetoErrorCodes.ThermalControlInitializationFailed, ex.Message, ex);
            }
            // Together with the early return, this means the method either returns true or throws;
            // the caller never sees false. The device list is stored only on success, and
            // EnableControl depends on that list.
            if (!IsInitialized)
                throw new BranoTroException(SolmetoErrorCodes.ThermalControlInitializationFailed, "Thermal Control cannot be initialized at " + COMPort, null);
            else
                _temperatureControlDevices = temperatureControlDevices;

            LCLog.Debug($"TEC Initialize return: {_isInitialized}");
            return _isInitialized;

        }

        /// <summary>
        /// Returns false without touching power when not initialized. The optional delay is in
        /// seconds, so 3 sleeps for 3000 ms. The single &amp; runs both steps, and since CloseCOM
        /// returns true, the result is the power-off result.
        /// </summary>
        public bool Close(int delayinSec = 0)
        {
            if (!IsInitialized)
                return false;
            Thread.Sleep(delayinSec*1000);
            return CloseCOM() & TECPower(false);
        }
        /// <summary>
        /// Returns the list field itself, which Initialize fills.
        /// </summary>
        public List<DeviceInfo> GetDeviceInfo()
        {
            return _deviceInfors;
        }

        public bool Reset(TemperatureControlDevice device)
        {
            if (!IsInitialized)
                return false;
            return ResetDevice(device.Address);
        }

        /// <summary>
        /// Applies the enable flag to every channel of every stored device and ANDs the results, so
        /// a single false makes the whole result false. It returns false before any successful
        /// Initialize, because the list is still null then.
        /// </summary>
        public bool EnableControl(bool enable)
        {
            if (_temperatureControlDevices == null)
                return false;
            var result = true;
            LCLog.Debug("Enable All Devices...");
            foreach (var device in _temperatureControlDevices)
            {
                foreach (var channel in device.Channels)
                    result &= EnableControl(device, channel, enable);
            }
            LCLog.Debug($"Enable All Devices = {enable} done. Result = {result}");
            return result;
        }

        /// <summary>
        /// Switches the TEC supply through the driver set by SetupPower and returns that driver's
        /// result.
        /// </summary>
        public bool TECPower(bool enable)
        {
            bool result;
            if (enable)
                result = _thermalPowerControl.On();
            else
                result = _thermalPowerControl.Off();
            return result;
        }

        /// <summary>
        /// Writes each initial value through SetParameter, so the same initialization and channel
        /// rules apply. A null list counts as nothing to do, and the method returns true even when
        /// SetParameter returns false.
        /// </summary>
        public bool SetInitialParameters(TemperatureControlDevice device)
        {
            if (device.InitialParameterValues == null)
                return true;

            foreach (var param in device.InitialParameterValues)
            {
                // DefaultValue is parsed with the invariant culture; a value that does not parse
                // throws and stops the remaining parameters.
                SetParameter(device, param, float.Parse(param.DefaultValue, CultureInfo.InvariantCulture));
            }
            return true;
        }

        public bool SetParameter(TemperatureControlDevice device, ITecParam param, float val)
        {
            if (!IsInitialized)
                return false;

            // A parameter without multiple instances is written to channel 1 only; other channels
            // are skipped. For channels [1, 2], a multi-instance parameter is written twice and a
            // single-instance one once. A MeCom command failure on one channel is logged and the
            // loop goes on, so the result is true whenever the module is initialized.
            foreach (var channel in device.Channels)
            {
                try
                {
                    if (!param.HasMultiInstance && channel != (byte)1)
                        continue;
                    SetParameterInstance(device, param, channel, val);
                }
                catch (ComCommandException ex)
                {
                    LCLog.Error(ex.Message);
                }
            }


            return true;
        }

        public bool SetParameterInstance(TemperatureControlDevice device, ITecParam param, byte instance, float val)
        {
            if (!IsInitialized)
                return false;
            if (device.Channels.Contains(instance) == false)
                return false;

            // The dispatch compares the exact runtime type, so a parameter of any other type, a
            // subclass included, writes nothing yet still returns true. Integer parameters are
            // truncated toward zero by the cast: 2.7 becomes 2 and -2.7 becomes -2.
            if (param.GetType() == typeof(IntTECParam))
                WriteIntValue(device.Address, param.ParamID, instance, (int)val);
            else if (param.GetType() == typeof(FloatTECParam))
                WriteFloatValue(device.Address, param.ParamID, instance, val);
            return true;
        }

        /// <summary>
        /// Writes the value as a float to every channel, with no type check and no exception
        /// handling, so a write that throws stops the loop and propagates.
        /// </summary>
        public bool SetParameter(TemperatureControlDevice device, ushort paramID, float val)
        {
            if (!IsInitialized)
                return false;
            foreach (byte instance in device.Channels)
                WriteFloatValue(device.Address, paramID, instance, val);
            LCLog.Debug($"SetParameter {(TecParamID)paramID}: {val}");

            return true;
        }

        /// <summary>
        /// Does not check IsInitialized; after a close the reads return NaN, and so does the
        /// average. The second channel is read only when the device has exactly two channels, so
        /// readings of 25.0 and 27.0 give 26.0. An empty channel list makes the first index throw.
        /// </summary>
        public double GetCurrTemperature(TemperatureControlDevice device)
        {
            if (device == null)
                return double.NaN;

            var objTemps = new double[device.Channels.Count];
            objTemps[0] = ReadFloatValue(device.Address, (ushort)TecParamID.CurrentObjectTemperature, device.Channels[0]);
            if (objTemps.Length == 2)
                objTemps[1] = ReadFloatValue(device.Address, (ushort)TecParamID.CurrentObjectTemperature, device.Channels[1]);
            return objTemps.Average();
        }
        /// <summary>
        /// Device-wide values are read on instance 1. Per-channel values are stored at index
        /// instance - 1, so channel numbers are 1-based and channel 2 fills index 1. The error and
        /// status codes are turned into text through the tables below.
        /// </summary>
        public TemperatureData GetCurrentStatus(TemperatureControlDevice device)
        {
            if (!IsInitialized)
                return null;
            var result = new TemperatureData();
            result.ErrorCode = ReadIntValue(device.Address, (ushort)TecParamID.ErrorNumber, 1);
            result.ErrorMessage = ErrorMessageByErrorCode(result.ErrorCode);
            result.DeviceStatus = ReadIntValue(device.Address, (ushort)TecParamID.DriverStatus, 1);
            result.DeviceStatusString = GetStatusString(result.DeviceStatus);
            result.SerialNumber = ReadIntValue(device.Address, (ushort)TecParamID.SerialNumber, 1);
            result.TemperatureIsStable = ReadIntValue(device.Address, (ushort)TecParamID.TemperatureIsStable, 1);
            result.FanStatus = ReadIntValue(device.Address, (ushort)TecParamID.FanControlEnableStatus, 1);
            result.FanSpeed = ReadFloatValue(device.Address, (ushort)TecParamID.ActualFanSpeed, 1);

            foreach (var instance in device.Channels)
            {
                result.ObjectTemperature[instance - 1] = ReadFloatValue(device.Address, (ushort)TecParamID.CurrentObjectTemperature, instance);
                result.SinkTemperature[instance - 1] = ReadFloatValue(device.Address, (ushort)TecParamID.CurrentSinkTemperature, instance);
                result.TargetObjectTemperature[instance - 1] = ReadFloatValue(device.Address, (ushort)TecParamID.TargetObjectTemperature, instance);
                result.OutputStageEnableStatus[instance - 1] = ReadIntValue(device.Address, (ushort)TecParamID.OutputStageEnableStatus, instance);
                result.OutputCurrent[instance - 1] = ReadFloatValue(device.Address, (ushort)TecParamID.ActualOutputCurrent, instance);
                result.OutputVoltage[instance - 1] = ReadFloatValue(device.Address, (ushort)TecParamID.ActualOutputVoltage, instance);
            }
            return result;
        }
        public List<double> GetTemperaturesForAmbientDetermination(TemperatureControlDevice device)
        {
            if (!IsInitialized)
                return null;

            // Returns null when not initialized, or when an output stage is enabled (channel 1,
            // then channel 2 on two-channel devices). Otherwise the values come in pairs per
            // channel: for channels [1, 2] the list holds object 1, sink 1, object 2, sink 2.
            bool is_out_enable = ReadIntValue(device.Address, (ushort)TecParamID.OutputStageEnableStatus, 1) != 0;
            if (!is_out_enable && device.Channels.Count == 2) is_out_enable = ReadIntValue(device.Address, (ushort)TecParamID.OutputStageEnableStatus, 2) != 0;
            if (is_out_enable) return null; //BUSY

            var vals = new List<double>();
            foreach (var instance in device.Channels)
            {
                vals.Add(ReadFloatValue(device.Address, (ushort)TecParamID.CurrentObjectTemperature, instance));
                vals.Add(ReadFloatValue(device.Address, (ushort)TecParamID.CurrentSinkTemperature, instance));
            }
            return vals;
        }
        public bool GetParameter(TemperatureControlDevice device, ITecParam param, out float[] paramVals)
        {
            // The output always has two slots that start at zero. The second slot is filled only
            // for a multi-instance parameter on a device with more than one channel. Because of
            // the exact type comparison, other parameter types leave both slots at zero. The
            // method always returns true and does not check IsInitialized.
            float[] vals = new float[2] {0,0 };
            if (param.GetType() == typeof(IntTECParam))
                vals[0] = ReadIntValue(device.Address, param.ParamID, device.Channels[0]);
            else if (param.GetType() == typeof(FloatTECParam))
                vals[0] = ReadFloatValue(device.Address, param.ParamID, device.Channels[0]);

            if (param.HasMultiInstance && device.Channels.Count > 1)
            {
                if (param.GetType() == typeof(IntTECParam))
                    vals[1] = ReadIntValue(device.Address, param.ParamID, device.Channels[1]);
                else if (param.GetType() == typeof(FloatTECParam))
                    vals[1] = ReadFloatValue(device.Address, param.ParamID, device.Channels[1]);
            }
            paramVals= vals;
            return true;
        }
        public bool GetParameterInstance(TemperatureControlDevice device, byte instance, ITecParam param, out float paramVal)
        {
            // Starts at NaN, which stays when the parameter is neither exact type. Unlike
            // SetParameterInstance, the instance is not checked against the device's channels.
            paramVal = float.NaN;
            if (param.GetType() == typeof(IntTECParam))
                paramVal = ReadIntValue(device.Address, param.ParamID, instance);
            else if (param.GetType() == typeof(FloatTECParam))
                paramVal = ReadFloatValue(device.Address, param.ParamID, instance);
            return true;
        }


        #endregion General

        #region Status Codes

        /// <summary>
        /// Maps controller error numbers to text; ErrorMessageByErrorCode supplies a fallback for
        /// any number not listed.
        /// </summary>
        static readonly Dictionary<int, string> _errorMsgs = new Dictionary<int, string>
        {
            {0,"System OK"},
            {1,"MCU system malfunction"},
            {2,"MCU system malfunction"},
            {3,"MCU system malfunction"},
            {4,"MCU system malfunction"},
            {5,"MCU system malfunction"},
            {6,"MCU system malfunction"},
            {7,"MCU system malfunction"},
            {8,"MCU system malfunction"},
            {9,"MCU system malfunction"},
            {10,"MCU system malfunction"},
            {11,"Emergency stop was triggered by LTR-1200"},
            {12,"LTR-1200 HMI regularly sends 'free' signals to all rack-internal devices such that they are allowed to activate their output stages (if enabled)"},
            {20,"Internal parameter system malfunction"},
            {21,"Internal parameter system malfunction"},
            {22,"Parameter set corrupt"},
            {23,"Parameter set incompatible with current firmware version"},
            {24,"Firmware does not recognize valid device"},
            {25,"Internal parameter system malfunction"},
            {26,"Internal limit system malfunction"},
            {27,"Parameter write or read wrong datatype function used"},
            {28,"Parameter write value out of range"},
            {29,"Parameter save to flash called from interrupt"},
            {30,"Input voltage net too low"},
            {31,"Input voltage net too high"},
            {32,"Internal Medium Voltage power net too low"},
            {33,"Internal Medium Voltage power net to high"},
            {36,"Internal 3.3V power net too low"},
            {37,"Internal 3.3V power net too high"},

            {50,"On-board flash failure : Write Timeout "},
            {51,"On-board flash failure : Erase Timeout"},
            {52,"On-board flash failure : Invalid Address"},
            {53,"Send buffer overflow error"},

            {60,"Device running too hot"},
            {61,"Communication error with I/O hard-ware during factory test"},

            {100,"Overcurrent, Driver CHx OUT+ : > 'Current Error Threshold'"},
            {101,"Overcurrent, Driver CHx OUT+ : > 'Current Error Threshold'"},
            {102,"Overcurrent, Driver CHx OUT- : > 'Current Error Threshold'"},
            {103,"Overcurrent, Driver CHx OUT- : > 'Current Error Threshold'"},
            {104,"Overvoltage, Driver CHx OUT+ : > 'Voltage Error Threshold'"},
            {105,"Overvoltage, Driver CHx OUT+ : > 'Voltage Error Threshold'"},
            {106,"Residual current too high. The Current difference between OUT+ and OUT- is too big."},
            {107,"Overall current monitoring, triggers fast switch off (within 10 μs)"},
            {108,"Output Stage saturation error. Check input current is sufficient and Vout not set too close to Vin. Try to re-duce the 'Current Limitation' in the Op-eration tab."},
            {109,"Currents through OUT+ and OUT- too unequal"},
            {110,"TEC Power Output Error: Allowed total output power reached"},
            {111,"The connected load has a too low re-sistance in comparison to the input voltage"},

            {120,"Offset during initialization of current monitor too high, Driver CHx OUT+"},
            {121,"Offset during initialization of current monitor too low, Driver CHx OUT+"},
            {122,"Offset during initialization of current monitor too high, Driver CHx OUT+"},
            {123,"Offset during initialization of current monitor too low, Driver CHx OUT+"},

            {130,"Object Temperature Measurement Circuit Initialization failure."},
            {131,"Object Temperature Measurement Circuit failure."},
            {132,"External ADC supply voltage out of range"},
            {133,"23bit ADC raw value below safety margin"},
            {134,"23bit ADC raw value above safety margin or the measured resistance is too high."},
            {137,"Measured object temperature out of permitted range"},
            {138,"Measured object temperature out of permitted range"},
            {139,"Change in measured object temperature too fast (outpacing thermal inertia)"},

            {140,"12bit ADC raw value below safety margin"},
            {141,"12bit ADC raw value above safety margin"},
            {142,"Measured sink temperature too low"},
            {143,"Measured sink temperature too high"},
            {144,"Change in measured sink temperature too fast (outpacing thermal inertia)"},

            {150,"Object Temperature Measurement Circuit failure."},
            {151,"Object Temperature Measurement Circuit failure."},
            {152,"Object Temperature Measurement Circuit failure."},
            {153,"Object Temperature Measurement Circuit failure."},

            {170,"Progress Error"},
            {171,"Auto tuning failures at three consecutive attempts"},
            {172,"Auto tuning failures at three consecutive attempts"},
            {173,"The Temperature Controller is in its limitation or is not running."},
            {175,"The Fan does not reach the desired ro-tation speed."},
            {176,"The Fan does not rotate"},

            {180,"Unknown Instruction"},
            {181,"Misuse of an Instruction"},
            {182,"Temperature Stability not reached in specified time."},
            {183,"No package has been received within the specified Watchdog timeout time."},
            {184,"Syntax Error in Display Format Argu-ment String"}
        };


        public string ErrorMessageByErrorCode(int errorCode)
        {
            // An unlisted code such as 200 gives "Unknown error code 200 " with a trailing space.
            // A read made without a command object returns int.MinValue, which lands here as
            // unknown.
            if (_errorMsgs.ContainsKey(errorCode))
                return _errorMsgs[errorCode];
            else
                return $"Unknown error code {errorCode} ";
        }

        /// <summary>
        /// Codes 0 to 5 have names; anything else, including int.MinValue from a closed connection,
        /// stays "Unknown". InitializeSystem resets any device that reports 3.
        /// </summary>
        public string GetStatusString(int status)
        {
            var statusString = "Unknown";
            switch (status)
            {
                case 0:
                    statusString = "Init";
                    break;
                case 1:
                    statusString = "Ready";
                    break;
                case 2:
                    statusString = "Run";
                    break;
                case 3:
                    statusString = "Error";
                    break;
                case 4:
                    statusString = "Bootloader";
                    break;
                case 5:
                    statusString = "Device will Reset within next 200ms";
                    break;
            }
                return statusString;
        }

        #endregion Status Codes
        #region Device Communication

        /// <summary>
        /// Opens the port at 57600 baud and builds the MeCom stack in order: the physical port,
        /// then a query set with default device address 0 marked ready, then the basic command
        /// object that every Read/Write helper uses. Any failure is wrapped with the
        /// initialization-failed code, so a bad port name reaches Initialize as an exception rather
        /// than as false.
        /// </summary>
        public bool InitializeCOM(string ComName)
        {
            try
            {
                _meComPhySerialPort = new MeComPhySerialPort();
                _meComPhySerialPort.OpenWithDefaultSettings(ComName, 57600);

                _meComPhy = _meComPhySerialPort;

                _meComQuerySet = new MeComQuerySet(_meComPhy);
                _meComQuerySet.SetDefaultDeviceAddress(0x00);
                _meComQuerySet.SetIsReady(true);
                _meComBasicCmd = new MeComBasicCmd(_meComQuerySet);
                _isConnected = _meComPhySerialPort.IsOpen;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.ThermalControlInitializationFailed, ex.Message, ex);
            }
            return _isConnected;
        }

        /// <summary>
        /// Runs under the command lock, so it cannot interleave with a read or write. Nulling the
        /// command object makes later reads return their fallback value and later writes do
        /// nothing. The method returns true whether or not a port was open.
        /// </summary>
        public bool CloseCOM()
        {
            if (_isConnected)
            {
                lock (_commandLock)
                {
                    _meComPhySerialPort.Close();
                    _meComPhySerialPort.Dispose();
                    _meComBasicCmd = null;
                    _isConnected = false;
                    _isInitialized = false;
                }
            }
            return true;
        }

        /// <summary>
        /// Requires an open port and throws otherwise. Each device's driver status is read on
        /// channel 1, and a device in status 3 is reset. A read that throws aborts the remaining
        /// devices and is wrapped. The method returns true once every device has been read, without
        /// waiting for reset devices.
        /// </summary>
        public bool InitializeSystem(List<TemperatureControlDevice> temperatureControlDevices)
        {
            var result = false;
            try
            {
                if (_isConnected)
                {
                    result = true;
                    foreach (var device in temperatureControlDevices)
                    {
                        if (ReadIntValue(device.Address, (ushort)TecParamID.DriverStatus, 1) == 3)
                        {
                            ResetDevice(device.Address);
                        }
                    }
                    _isInitialized = result;
                }
                else
                    throw new BranoTroException(SolmetoErrorCodes.ThermalControlInitializationFailed, "Module is not connected", null);
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.ThermalControlInitializationFailed, ex.Message, ex);
            }

            return result;
        }

        /// <summary>
        /// Reports true whenever the port is connected, even when there is no command object to
        /// send the reset through.
        /// </summary>
        public bool ResetDevice(byte? address)
        {
            var result = false;
            if (_isConnected)
            {
                _meComBasicCmd?.ResetDevice(address);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Returns an empty string when no command object exists.
        /// </summary>
        public string ReadIfString()
        {
            lock (_commandLock)
            {
                if (_meComBasicCmd == null)
                    return string.Empty;

                return _meComBasicCmd?.GetIdentString();
            }

        }

        /// <summary>
        /// Each helper below follows one pattern: take the command lock; when no command object
        /// exists, return a fallback (int.MinValue or NaN) or do nothing; otherwise forward the
        /// call to MeCom. The fallbacks let callers keep running after CloseCOM, so
        /// GetCurrentStatus then reports error code int.MinValue.
        /// </summary>
        public int ReadIntValue(byte address, ushort parameterId, byte parameterInst)
        {
            lock (_commandLock)
            {
                if (_meComBasicCmd == null)
                    return int.MinValue;

                return _meComBasicCmd.GetINT32Value(address, parameterId, parameterInst);
            }
        }
        public void WriteIntValue(byte address, ushort parameterId, byte parameterInst, int value)
        {
            lock (_commandLock)
            {
                if (_meComBasicCmd == null)
                    return;

                _meComBasicCmd.SetINT32Value(address, parameterId, parameterInst, value);
            }
        }

        public float ReadFloatValue(byte address, ushort parameterId, byte parameterInst)
        {
            lock (_commandLock)
            {
                if (_meComBasicCmd == null)
                    return float.NaN;

                return _meComBasicCmd.GetFloatValue(address, parameterId, parameterInst);
            }
        }

        public void WriteFloatValue(byte address, ushort parameterId, byte parameterInst, float value)
        {
            lock (_commandLock)
            {
                if (_meComBasicCmd == null)
                    return;

                _meComBasicCmd.SetFloatValue(address, parameterId, parameterInst, value);
            }
        }

        public double ReadDoubleValue(byte address, ushort parameterId, byte parameterInst)
        {
            lock (_commandLock)
            {
                if (_meComBasicCmd == null)
                    return double.NaN;

                return _meComBasicCmd.GetDoubleValue(address, parameterId, parameterInst);
            }
        }
        public void WriteDoubleValue(byte address, ushort parameterId, byte parameterInst, double value)
        {
            lock (_commandLock)
            {
                if (_meComBasicCmd == null)
                    return;

                _meComBasicCmd.SetDoubleValue(address, parameterId, parameterInst, value);
            }
        }

        /// <summary>
        /// min and max are set to NaN inside the lock and stay NaN when there is no command object;
        /// the log line is written in both cases.
        /// </summary>
        public void GetLimits(byte? address, ushort parameterId, byte parameterInst, out double min, out double max)
        {

            lock (_commandLock)
            {
                min = double.NaN;
                max = double.NaN;
                if (_meComBasicCmd == null)
                    return;
                _meComBasicCmd.GetLimits(address, parameterId, parameterInst, out min, out max);
            }
            LCLog.Info($"GetLimits: id = {parameterId} min = {min}, max = {max}");
        }
        /// <summary>
        /// Writes the output-stage enable for the given instance. The fan enable is written only
        /// with instance 1, so on a two-channel device the fan follows the call for channel 1.
        /// </summary>
        private bool EnableControl(  TemperatureControlDevice device,byte instance,bool enable)
        {
            if (!IsInitialized)
                return false;
            WriteIntValue(device.Address, (ushort)TecParamID.OutputStageEnableStatus, instance, enable ? 1 : 0);
            if (instance == 1)
                WriteIntValue(device.Address, (ushort)TecParamID.FanControlEnableStatus, instance, enable ? 1 : 0);
            return true;
        }


        #endregion Device Communication

        #region Members

        private IInstrumentControl _insControl;
        private ThermalModuleData _tecData;
        private DigitalOutputDriver _thermalPowerControl;
        private List<TemperatureControlDevice> _temperatureControlDevices;

        /// <summary>
        /// Initialize adds entries here on success; nothing removes them.
        /// </summary>
        private List<DeviceInfo> _deviceInfors = new List<DeviceInfo>();
        private IMeComPhy _meComPhy;
        private MeComQuerySet _meComQuerySet;
        private MeComBasicCmd _meComBasicCmd;
        private MeComPhySerialPort _meComPhySerialPort;
        /// <summary>
        /// Serializes every MeCom exchange across threads. The physical port, the query set and the
        /// command object above are created together in InitializeCOM.
        /// </summary>
        private object _commandLock = new object();

        #endregion Members
    }
}
