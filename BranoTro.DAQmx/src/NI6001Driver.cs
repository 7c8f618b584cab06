/*
 * Drives the digital lines of the DAQmx device "Dev1": eight lines on port 0 and four on port 1,
 * which map in order to ParamsId Line00–Line07 and Line10–Line13. Initialize reads both ports once
 * to check that the device answers, then ConfigDefaultDIOLines resets the device and fills
 * _DIOChannels from the configured direction flags. _DIOChannels is null until one of the two
 * config calls runs, so every single-line read, write or direction change must come after
 * Initialize or ConfigDIOLines. Each hardware access creates a short-lived DAQmx Task under
 * _taskLocker, and DAQmx failures are rethrown as BranoTroException with a read, write, operation
 * or resource error code.
 */
using System;
using System.Collections.Generic;

using BrineTo.DataModel;

using BranoTro.Common;
using BranoTro.ExceptionHandler;
using BranoTro.MessagingInterfaces;
using log4net;
using NationalInstruments;
using NationalInstruments.DAQmx;


namespace BranoTro.DAQmx
{
    /// <summary>
    /// National Instrument PXIe 6001 driver
    /// </summary>
    public class NI6001Driver : INIDriver, IDeviceInfo
    {
        private ILog LCLog = LogManager.GetLogger("HdwDev");
        private IInstrumentControl _insControl;
        /// <summary>
        /// Holds the NI6001 LineXX flags, where true means output; they are only read when
        /// ConfigDefaultDIOLines builds the default direction table.
        /// </summary>
        private SystemConfig _config;
        /// <summary>
        /// Every physical channel name is built by prefixing this device name, for example
        /// "Dev1/port0/line3".
        /// </summary>
        private string _DeviceName = "Dev1";
        private bool _isInitialized;
        public bool IsConnected => _isConnected;

        public bool IsInitialized => _isInitialized;

        private string _port0Line = "port0/line0:7";
        private string _port1Line = "port1/line0:3";

        /// <summary>
        /// Filled by the reads in Initialize; their lengths (8 and 4) decide whether the device
        /// counts as connected.
        /// </summary>
        private bool[] _port0Data;
        private bool[] _port1Data;
        /// <summary>
        /// Direction and last written value per line; GetLinesName only resolves lines that have an
        /// entry here, so a line without an entry can be neither read nor written.
        /// </summary>
        private Dictionary<ParamsId, IOChannelState> _DIOChannels;

        private bool _isConnected = false;
        /// <summary>
        /// Serializes every DAQmx task and reset so that two threads never open channels on the
        /// device at the same moment.
        /// </summary>
        private object _taskLocker = new object();
        #region Constructor and Destructor

        /// <summary>
        /// Construct a National Instrument object
        /// </summary>
        /// <param name="control"></param>
        public NI6001Driver(BaseCommandProcessor control)
        {
            // Only captures references; no hardware is touched until Initialize.
            _insControl = control.InstrumentControl;
            _config = _insControl.SystemConfig;
            _DeviceName = "Dev1";

            _isConnected = false;
            _isInitialized = false;
        }
        #endregion

        #region IHdwDevice implementation

        /// <summary>
        /// Returns true or throws, never false: a device that fails to answer or to configure ends
        /// in the BranoTroException thrown below.
        /// </summary>
        public bool Initialize()
        {
            // Repeated calls after a success do nothing, so the device is not reset again.
            if (IsInitialized)
                return true;

            bool result = false;
            try
            {
                // ConfigDefaultDIOLines takes the same lock again on this thread, which works
                // because C# lock is re-entrant.
                lock (_taskLocker)
                {
                    LCLog.Debug("InitializeSystem DIO, start...");

                    string port0Name = _DeviceName + "/" + _port0Line;
                    using (Task taskPort0 = new Task())
                    {
                        // Reading both ports is the connection probe; a missing device makes
                        // CreateChannel or the read throw, and the catch below turns that into a
                        // resource error.
                        taskPort0.DIChannels.CreateChannel(port0Name, "InitPort0", ChannelLineGrouping.OneChannelForAllLines);
                        DigitalSingleChannelReader reader = new DigitalSingleChannelReader(taskPort0.Stream);
                        _port0Data = reader.ReadSingleSampleMultiLine();
                        taskPort0.Dispose();
                    }

                    string port1Name = _DeviceName + "/" + _port1Line;
                    using (Task taskPort1 = new Task())
                    {
                        taskPort1.DIChannels.CreateChannel(port1Name, "InitPort1", ChannelLineGrouping.OneChannelForAllLines);
                        DigitalSingleChannelReader reader = new DigitalSingleChannelReader(taskPort1.Stream);
                        _port1Data = reader.ReadSingleSampleMultiLine();
                        taskPort1.Dispose();
                    }

                    // Connected only when port 0 yields 8 values and port 1 yields 4; any other
                    // count leaves result false.
                    _isConnected = _port0Data.Length == 8
                        && _port1Data.Length == 4;

                    if(_isConnected)
                    {
                        // ConfigDefaultDIOLines resets the device and builds _DIOChannels, which
                        // single-line reads and writes need.
                        result = ConfigDefaultDIOLines();
                    }
                }
            }
            catch (Exception ex)
            {
                // Also catches the BranoTroException thrown by ConfigDefaultDIOLines and rewraps
                // it, so callers see DAQmxResourceError instead of DAQmxOperationError.
                throw new BranoTroException(SolmetoErrorCodes.DAQmxResourceError, ex.Message, ex);
            }

            // A false result here means the port probe gave the wrong line counts.
            _isInitialized = result;
            if (!_isInitialized)
                throw new BranoTroException(SolmetoErrorCodes.DAQmxResourceError,
                    "Cannot initialize NI6001 adaptor", null);

            LCLog.Debug(string.Format("InitializeSystem DIO, end at {0}", result));

            return result;
        }

        /// <summary>
        /// Resets the device and rebuilds the direction table from the stored configuration; it
        /// sets _isInitialized itself, so it can also serve as a re-initialization.
        /// </summary>
        public bool ConfigDefaultDIOLines()
        {
            bool result = false;
            bool[] config = new bool[1];

            try
            {
                lock (_taskLocker)
                {
                    LCLog.Debug("ConfigDefaultDIOLines start...");

                    bool[] config_value = new bool[]
                    {
                        _config.NI6001.Line00
                        , _config.NI6001.Line01
                        , _config.NI6001.Line02
                        , _config.NI6001.Line03
                        , _config.NI6001.Line04
                        , _config.NI6001.Line05
                        , _config.NI6001.Line06
                        , _config.NI6001.Line07
                        , _config.NI6001.Line10
                        , _config.NI6001.Line11
                        , _config.NI6001.Line12
                        , _config.NI6001.Line13
                    };

                    //先复位，将所有的线都复位为In模式，避免出错；后面再根据配置进行设置。
                    DaqSystem.Local.LoadDevice(_DeviceName).Reset();
                    // Direction is only recorded here; each later read or write opens a DI or DO
                    // task for its single line.
                    DoConfigureIOLines(config_value);

                    result = true;
                    _isInitialized = result;
                }
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.DAQmxOperationError, ex.Message, ex);
            }
            LCLog.Debug($"ConfigDefaultDIOLines return: result={result}");
            return result;
        }

        /// <summary>
        /// 该操作实际上无需执行任何实际的DIO访问，只更新该线的配置状态.
        /// </summary>
        /// <param name="port"></param>
        /// <param name="line"></param>
        /// <returns></returns>
        public bool SetDIOAsOutput(int port, int line)
        {
            // Only the table entry changes, and it is replaced with a fresh IOChannelState, so the
            // previously recorded output value is not carried over; the method always returns
            // true.
            UpdateConfigureIOLineStatus(port, line, true);
            return true;
        }

        /// <summary>
        /// 该操作实际上无需执行任何实际的DIO访问，只更新该线的配置状态.
        /// </summary>
        /// <param name="port"></param>
        /// <param name="line"></param>
        /// <returns></returns>
        public bool SetDIOAsInput(int port, int line)
        {
            UpdateConfigureIOLineStatus(port, line, false);
            return true;
        }

        /// <summary>
        /// 该操作需要执行实际的DIO读取，同时需要验证当前通道是否是可作为输入的DIO.
        /// </summary>
        /// <param name="port">端口序号！</param>
        /// <param name="line">线序号，必须是0~7中的整数</param>
        /// <param name="status"></param>
        /// <returns></returns>
        public bool GetDIOStatus(int port, int line, out bool status)
        {
            ParamsId dioId = GetParamsID(port, line);
            return ReadSingleLineDIO(dioId, out status);
        }

        /// <summary>
        /// 该操作需要执行实际的 DIO 写操作，同时需要验证当前通道是否是可以作为输出的DIO.
        /// </summary>
        /// <param name="port"></param>
        /// <param name="line"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool SetDIOStatus(int port, int line, bool value)
        {
            // Goes through the same direction check as SetSingleLineDIO, so writing to a line
            // configured as input returns false.
            ParamsId dioId = GetParamsID(port, line);
            return SetSingleLineDIO(dioId, value);
        }


        /// <summary>
        /// 创建一个独占NI6001上某个DI信号的设备给外部功能模块使用
        /// </summary>
        /// <param name="port">端口序号！</param>
        /// <param name="line">线序号，必须是0~7中的整数</param>
        /// <param name="inverted"></param>
        /// <param name="did"></param>
        /// <returns></returns>
        public bool CreateDigitalInputDevice(int port, int line, bool inverted, out DigitalInput1Driver did)
        {
            //此处的port或line有错误没有检查，rude offer
            did = new DigitalInput1Driver(this, port, line, inverted);
            // The three Create methods always return true and pass this driver to the new object,
            // which then reaches the hardware through it.
            return true;
        }

        /// <summary>
        /// 创建一个独占NI6001上某个DO信号的设备给外部功能模块使用
        /// </summary>
        /// <param name="port">端口序号！</param>
        /// <param name="line">线序号，必须是0~7中的整数</param>
        /// <param name="dod"></param>
        /// <returns></returns>
        public bool CreateDigitalOutputDevice(int port, int line, out DigitalOutputDriver dod)
        {
            //此处的port或line有错误没有检查，rude offer
            dod = new DigitalOutputDriver(this, port, line);
            return true;
        }

        /// <summary>
        /// 创建一个独占NI6001上某三个DI信号的设备给外部功能模块使用，这样可以实现对26个发动机的选择。
        /// </summary>
        /// <param name="port1">端口序号！</param>
        /// <param name="line1">线序号，必须是0~7中的整数</param>
        /// <param name="port2">端口序号！</param>
        /// <param name="line2">线序号，必须是0~7中的整数</param>
        /// <param name="port3">端口序号！</param>
        /// <param name="line3">线序号，必须是0~7中的整数</param>
        /// <param name="dsd"></param>
        /// <returns></returns>
        public bool CreateDigitalSelector(int port1, int line1,
            int port2, int line2, int port3, int line3, out DigitalSelector3Driver dsd)
        {
            //此处的port或line有错误没有检查，rude offer
            dsd = new DigitalSelector3Driver(this, port1, line1, port2, line2, port3, line3);
            return true;
        }

        /// <summary>
        /// 应用程序设备列表显示该adaptor
        /// </summary>
        /// <returns></returns>
        public List<DeviceInfo> GetDeviceInfo()
        {
            // Loads the device on every call, so a missing device throws from DaqSystem instead of
            // producing an empty list.
            List<DeviceInfo> list = new List<DeviceInfo>();

            DeviceInfo info = new DeviceInfo("NI", "NI6001");

            Device device = DaqSystem.Local.LoadDevice(_DeviceName);
            info.SN = device.SerialNumber.ToString();
            info.HardwareID = string.Format("Type:{0}, Num: {1}",
                device.ProductType, device.ProductNumber);

            list.Add(info);
            return list;
        }

        /// <summary>
        /// Reads a whole port as one byte; the result is only valid when true is returned, and any
        /// DAQmx error is thrown instead.
        /// </summary>
        public bool ReadDIOLinesByPort(int port, out byte outData)
        {
            bool result = false;
            outData = 0;

            try
            {
                lock (_taskLocker)
                {
                    string lineName;
                    if (port == 0)
                        lineName = _DeviceName + "/" + _port0Line;
                    else
                        lineName = _DeviceName + "/" + _port1Line;

                    using (Task taskReader = new Task())
                    {
                        string taskName = $"reader_port_{port}";
                        ChannelLineGrouping clg = ChannelLineGrouping.OneChannelForAllLines;
                        var channel = taskReader.DIChannels.CreateChannel(lineName,
                            taskName, clg);

                        DigitalSingleChannelReader reader = new DigitalSingleChannelReader(taskReader.Stream);
                        // The read returns one bool per line: 8 values for port 0 and 4 for port
                        // 1.
                        _port0Data = reader.ReadSingleSampleMultiLine();
                        taskReader.Dispose();
                    }
                    // Utility.ConvertBoolArrayToByte packs those bools into outData.
                    outData = Utility.ConvertBoolArrayToByte(_port0Data);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.DAQmxReadError, ex.Message, ex);
            }
            return result;
        }

        /// <summary>
        /// Returns false without reading when the line is configured as output or has no physical
        /// name; state is false in those cases.
        /// </summary>
        public bool ReadSingleLineDIO(BranoTro.MessagingInterfaces.ParamsId line, out bool state)
        {
            bool result = false;
            state = false;

            string lineName;
            bool[] taskArgument = new bool[1];

            try
            {
                lock (_taskLocker)
                {

                    // The direction check runs before the name lookup, so a line that is not in
                    // the table falls through to the empty-name branch below.
                    if (_DIOChannels.ContainsKey(line)
                        && _DIOChannels[line].IsOutputChannel)
                    {
                        LCLog.Debug($"Cannot read to output channel at {line}");
                        return false;
                    }
                    // An empty name means the line is either unknown to the table or not one of
                    // the twelve mapped ids.
                    lineName = GetLinesName(line);
                    if (lineName != string.Empty)
                    {
                        taskArgument[0] = state;

                        using (Task task = new Task())
                        {
                            string taskName = $"reader_port0_{line}";
                            ChannelLineGrouping clg = ChannelLineGrouping.OneChannelForAllLines;
                            var channel = task.DIChannels.CreateChannel(lineName,
                                taskName, clg);
                            DigitalSingleChannelReader reader = new DigitalSingleChannelReader(task.Stream);
                            // The channel names one physical line, so a single-line read gives
                            // exactly that line's level.
                            state = reader.ReadSingleSampleSingleLine();
                            task.Dispose();
                        }
                        result = true;
                    }
                    else
                    {
                        LCLog.Warn($"Wrong {line} port/line to set value. ");
                        result = false;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.DAQmxReadError, ex.Message, ex);
            }

            return result;
        }

        /// <summary>
        /// Set the output state of a single DIO line
        /// </summary>
        /// <param name="line"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public bool SetSingleLineDIO(ParamsId line, bool state)
        {
            bool result = false;
            string lineName;
            bool[] taskArgument = new bool[1];

            try
            {
                // Lines configured as input are refused before any task is created, so no DO
                // channel is ever opened on them.
                lock (_taskLocker)
                {
                    //写在 input line 上的数据将被忽略 
                    if (_DIOChannels.ContainsKey(line)
                        && !_DIOChannels[line].IsOutputChannel)
                    {
                        LCLog.Warn($"Cannot set to input channel at {line}");
                        return false;
                    }
                    // A non-empty name guarantees that the line has a table entry, which is why
                    // the indexer used after the write cannot miss.
                    lineName = GetLinesName(line);
                    if (lineName != string.Empty)
                    {
                        // The writer takes an array with one value for each line in the channel;
                        // this channel has exactly one line.
                        taskArgument[0] = state;

                        using (Task task = new Task())
                        {
                            string taskName = $"writter_port0_{line}";
                            ChannelLineGrouping clg = ChannelLineGrouping.OneChannelForAllLines;
                            var channel = task.DOChannels.CreateChannel(lineName,
                                taskName, clg);
                            DigitalSingleChannelWriter writer
                                = new DigitalSingleChannelWriter(task.Stream);

                            // Passing true starts the task automatically, so the value reaches the
                            // line without an explicit Start.
                            writer.WriteSingleSampleMultiLine(true, taskArgument);
                            // The value is recorded only after the write returns, so a failed
                            // write leaves the previous recorded value in place.
                            _DIOChannels[line].OutputChannelValue = state;
                            task.Dispose();
                        }
                        result = true;
                    }
                    else
                    {
                        LCLog.Warn($"Wrong {line} port/line to set value. ");
                        result = false;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.DAQmxWriteError, ex.Message, ex);
            }

            return result;
        }

        /// <summary>
        /// Config DIO lines as In/Out
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public bool ConfigDIOLines(bool[] config)
        {
            // Same reset and table rebuild as ConfigDefaultDIOLines, but with a caller-supplied
            // array that uses the same twelve-entry order; it leaves _isInitialized unchanged.
            bool result = false;

            try
            {
                lock (_taskLocker)
                {
                    LCLog.Debug("ConfigDIOLines start...");

                    //先复位，将所有的线都复位为In模式，避免出错；后面再根据配置进行设置。
                    DaqSystem.Local.LoadDevice(_DeviceName).Reset();

                    // An array that is too short makes the indexing in DoConfigureIOLines throw,
                    // which the catch turns into DAQmxOperationError after the device has already
                    // been reset.
                    DoConfigureIOLines(config);

                    result = true;
                    LCLog.Debug("ConfigDIOLines completes");
                }
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.DAQmxOperationError, ex.Message, ex);
            }
            return result;
        }
        #endregion
        /// <summary>
        /// Replaces the whole table, so changes made through SetDIOAsInput or SetDIOAsOutput and
        /// recorded output values are dropped.
        /// </summary>
        private void DoConfigureIOLines(bool[] config)
        {
            //删除所有已配置的通道状态
            _DIOChannels = new Dictionary<ParamsId, IOChannelState>();
            int index = 0;
            // Steps through ParamsId by integer value from Line00 to Line13, taking config entries
            // in the same order, so config needs at least as many entries as that range holds.
            for (ParamsId line = ParamsId.Line00; line <= ParamsId.Line13; line++)
            {
                _DIOChannels.Add(line, new IOChannelState(config[index]));
                if (config[index])
                    LCLog.Debug("DoConfigureIOLines " + line + " as output");
                else
                    LCLog.Debug("DoConfigureIOLines " + line + " as input");
                index++;
            }
        }

        /// <summary>
        /// Does not touch the hardware; it throws if the table does not exist yet or if the port
        /// and line form no ParamsId name.
        /// </summary>
        private void UpdateConfigureIOLineStatus(int port, int line, bool is_output)
        {
            ParamsId dioId = GetParamsID(port, line);
            var state = new IOChannelState(is_output);
            // The indexer adds the line if it is missing, so any valid ParamsId can be given a
            // direction here.
            _DIOChannels[dioId] = state;
            if (is_output)
            {
                LCLog.Debug($"Port={port} Line={line} is updated to output");
            }
            else
            {
                LCLog.Debug($"Port={port} Line={line} is updated to input");
            }
        }

        private ParamsId GetParamsID(int port, int line)
        {
            string strLine = $"Line{port}{line}";
            ParamsId id = (ParamsId)Enum.Parse(typeof(ParamsId), strLine);

            return id;
        }

        private string GetLinesName(ParamsId line)
        {
            string lineName = "";

            // Lines that are not in the table get no name, which makes the read and write methods
            // treat them as invalid.
            if (_DIOChannels.ContainsKey(line))
            {
                switch (line)
                {
                    case ParamsId.Line00:
                        lineName = _DeviceName + "/port0/line0";
                        break;
                    case ParamsId.Line01:
                        lineName = _DeviceName + "/port0/line1";
                        break;
                    case ParamsId.Line02:
                        lineName = _DeviceName + "/port0/line2";
                        break;
                    case ParamsId.Line03:
                        lineName = _DeviceName + "/port0/line3";
                        break;
                    case ParamsId.Line04:
                        lineName = _DeviceName + "/port0/line4";
                        break;
                    case ParamsId.Line05:
                        lineName = _DeviceName + "/port0/line5";
                        break;
                    case ParamsId.Line06:
                        lineName = _DeviceName + "/port0/line6";
                        break;
                    case ParamsId.Line07:
                        lineName = _DeviceName + "/port0/line7";
                        break;

                    case ParamsId.Line10:
                        lineName = _DeviceName + "/port1/line0";
                        break;
                    case ParamsId.Line11:
                        lineName = _DeviceName + "/port1/line1";
                        break;
                    case ParamsId.Line12:
                        lineName = _DeviceName + "/port1/line2";
                        break;
                    case ParamsId.Line13:
                        lineName = _DeviceName + "/port1/line3";
                        break;
                    // Ids outside the twelve mapped lines keep the empty name.
                    default:
                        break;
                }
            }
            // Callers treat the empty string as "no such line" and return false.
            return lineName;
        }
    }
}
