using System;
using System.Collections.Generic;
using System.Threading;
using log4net;
using BranoTro.Common;
using BrineTo.DataModel;
using Unity;
using BranoTro.ExceptionHandler;
using BranoTro.MessagingInterfaces;

namespace BranoTro.DAQmx
{
    public class SimulatedNI6001Driver : INIDriver, IDeviceInfo
    {
        ILog LCLog = LogManager.GetLogger("HdwDev");
        private object _taskLocker = new object();

        private IInstrumentControl _insControl;
        private SystemConfig _config;

        private bool _isInitialized = false;
        private bool _isConnected = false;

        private string _DeviceName;
        /// <summary>
        /// Null until the constructor's DoConfigureIOLines runs. Each reconfiguration replaces the
        /// table, which resets every output value to false.
        /// </summary>
        private Dictionary<ParamsId, IOChannelState> _DIOChannels = null;

        /// <summary>
        /// Resolved from the container on every access.
        /// </summary>
        private InstrumentData InstrumentData => (InstrumentData)UnityIoC.AppContainer.Resolve(typeof(InstrumentData));

        public bool IsConnected => _isConnected;
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Sets both flags. DigitalIOControl's Initialize_DIO applies the default line layout only
        /// while IsInitialized is false, so it skips that step for this driver.
        /// </summary>
        public bool Initialize()
        {
            _isInitialized = true;

            _isConnected = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayNormal);
            LCLog.Debug("SimulatedNI6001Driver Initialize.");
            return true;
        }

        public bool SetDIOAsOutput(int port, int line)
        {
            // The line now reads back as an output of the simulated board (same key as ReadDIOLinesByPort).
            if (_DIOChannels.TryGetValue(ParamsId.NI_LINE_0 + (port == 0 ? 0 : 8) + line, out IOChannelState output)) output.IsOutputChannel = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug("SimulatedNI6001Driver SetDIOAsOutput done");
            return true;
        }

        /// <summary>
        /// Does not clear IsOutputChannel, so a line that was once set as output keeps reading back
        /// its stored value.
        /// </summary>
        public bool SetDIOAsInput(int port, int line)
        {
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug("SimulatedNI6001Driver SetDIOAsInput.");
            return true;
        }

        public bool GetDIOStatus(int port, int line, out bool status)
        {
            // Lines other than the door and cartridge lines read true. Since ! binds before ^, a
            // closed door (DoorOpened false) with Inverted false gives true ^ false = true, and
            // with Inverted true it gives false.
            status = true;
            // The door and cartridge lines are those DoorLx and CartridgeLx open (Door/Cartridge settings), at the
            // level the sensor gives, so their Inverted setting turns it back into closed / inserted.
            if ((port == _insControl.SystemConfig.Door.Port) && (line == _insControl.SystemConfig.Door.Line))
                status = !InstrumentData.SimulatedInstrumentData.DoorOpened ^ _insControl.SystemConfig.Door.Inverted;
            else if ((port == _insControl.SystemConfig.Cartridge.Port) && (line == _insControl.SystemConfig.Cartridge.Line))
                status = InstrumentData.SimulatedInstrumentData.CartridgeInserted ^ _insControl.SystemConfig.Cartridge.Inverted;

            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug("SimulatedNI6001Driver GetDIOStatus.");
            return true;
        }

        public bool SetDIOStatus(int port, int line, bool value)
        {
            // Stores the value without checking IsOutputChannel, unlike SetSingleLineDIO.
            if (_DIOChannels.TryGetValue(ParamsId.NI_LINE_0 + (port == 0 ? 0 : 8) + line, out IOChannelState channel)) channel.OutputChannelValue = value;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug("SimulatedNI6001Driver SetDIOStatus.");
            return true;
        }

        public bool CreateDigitalInputDevice(int port, int line, bool inverted, out DigitalInput1Driver did)
        {
            did = new DigitalInput1Driver(this, port, line, inverted);
            LCLog.Debug("Simulated CreateDigitalInputDevice");
            return true;
        }

        public bool CreateDigitalOutputDevice(int port, int line, out DigitalOutputDriver dod)
        {
            // The DigitalOutputDriver constructor calls SetDIOAsOutput, so the line reads back as
            // an output afterwards.
            dod = new DigitalOutputDriver(this, port, line);
            LCLog.Debug("Simulated CreateDigitalOutputDevice");
            return true;
        }

        public bool CreateDigitalSelector(int port1, int line1, int port2, int line2, int port3, int line3, out DigitalSelector3Driver dsd)
        {
            // All three lines are marked as outputs in the table by the selector's constructor.
            dsd = new DigitalSelector3Driver(this, port1, line1, port2, line2, port3, line3);
            LCLog.Debug("Simulated CreateDigitalSelector");
            return true;
        }

        public List<DeviceInfo> GetDeviceInfo()
        {
            List<DeviceInfo> ls = new List<DeviceInfo>();
            DeviceInfo aDev = new DeviceInfo("NI", "Simulated NI6001");
            ls.Add(aDev);

            return ls;
        }

        public SimulatedNI6001Driver(BaseCommandProcessor control)
        {
            // _insControl must be set before the sleeps below, because the delays are read from
            // its SystemConfig.
            _insControl = control.InstrumentControl;
            _config = _insControl.SystemConfig;
            _DeviceName = "Dev1";

            _isConnected = false;
            _isInitialized = false;

            DoConfigureIOLines(new bool[] { false, false, false, false, true, true, true, false, false, false, false, false });
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug("SimulatedNI6001Driver.");
        }

        /// <summary>
        /// Packs the port's simulated lines the way NI6001Driver packs a port read (port 0: lines 0 to 7, any
        /// other port: port1 lines 0 to 3): an output line gives its last set value, an input line what
        /// GetDIOStatus reads for it.
        /// </summary>
        public bool ReadDIOLinesByPort(int port, out Byte outData)
        {
            bool success = true;
            // Port 0 gives 8 lines and every other port gives 4, matching NI_LINE_0 to 7 and
            // NI_LINE_8 to 11.
            bool[] lines = new bool[port == 0 ? 8 : 4];
            // Input lines go through GetDIOStatus, whose return value is ignored and which also
            // sleeps. A read therefore takes one short delay per input line plus one more.
            for (int line = 0; line < lines.Length; line++)
            {
                // The indexer throws if a key is missing. All twelve keys exist after
                // DoConfigureIOLines.
                IOChannelState channel = _DIOChannels[ParamsId.NI_LINE_0 + (port == 0 ? 0 : 8) + line];
                if (channel.IsOutputChannel)
                    lines[line] = channel.OutputChannelValue;
                else
                    GetDIOStatus(port == 0 ? 0 : 1, line, out lines[line]);
            }
            outData = Utility.ConvertBoolArrayToByte(lines);
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);

            LCLog.Debug("SimulatedNI6001Driver ReadDIOLinesByPort.");
            return success;
        }

        public bool SetSingleLineDIO(ParamsId line, bool state)
        {
            bool successful = false;

            try
            {
                lock (this._taskLocker)
                {
                    LCLog.Debug($"SetSingleLineDIO {line} to value {state}, start...");

                    // Lines configured as input are refused. A key missing from the table falls
                    // through to GetLinesName, which returns an empty name, so the method returns
                    // false.
                    if (_DIOChannels.ContainsKey(line) && (!_DIOChannels[line].IsOutputChannel))
                    {
                        LCLog.Debug($"Cannot set to input channel at {line}");
                        return false;
                    }

                    string lineName = GetLinesName(line);
                    if (lineName != string.Empty)
                    {
                        bool[] data = new bool[1];
                        data[0] = state;

                        // Writes the one line through a DAQmx task that is disposed at the end of
                        // the block. The stored value changes only after the write returns, so a
                        // write that throws leaves it unchanged and the catch returns false.
                        using (NationalInstruments.DAQmx.Task localTask = new NationalInstruments.DAQmx.Task())
                        {
                            localTask.DOChannels.CreateChannel(lineName, "wport1", NationalInstruments.DAQmx.ChannelLineGrouping.OneChannelForAllLines);
                            NationalInstruments.DAQmx.DigitalSingleChannelWriter writer = new NationalInstruments.DAQmx.DigitalSingleChannelWriter(localTask.Stream);

                            writer.WriteSingleSampleMultiLine(true, data);

                            _DIOChannels[line].OutputChannelValue = state;
                        }

                        successful = true;
                    }
                    else
                    {
                        LCLog.Debug($"Wrong {line} port/line to set value. ");
                        return false;
                    }

                    successful = true;
                }
            }
            catch (Exception ex)
            {
                LCLog.Error($"SetSingleLineDIO error: {ex.Message}", ex);
            }

            return successful;
        }


        /// <summary>
        /// Loads and resets the DAQmx device named by _DeviceName, then rebuilds the table from
        /// config, which needs at least 12 entries. Any exception, including one from a short
        /// array, is rethrown as BranoTroException with DO_INIT_ERR, so this method never returns
        /// false.
        /// </summary>
        public bool ConfigDIOLines(bool[] config)
        {
            bool successful = false;

            try
            {
                lock (this._taskLocker)
                {
                    LCLog.Debug("ConfigDIOLines start...");

                    NationalInstruments.DAQmx.Device device = NationalInstruments.DAQmx.DaqSystem.Local.LoadDevice(_DeviceName);
                    device.Reset();

                    DoConfigureIOLines(config);

                    successful = true;
                }
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.DO_INIT_ERR, ex.Message, ex);
            }

            LCLog.Debug("ConfigDIOLines end.");
            return successful;
        }

        public bool ConfigDefaultDIOLines()
        {
            bool successful = false;

            try
            {
                lock (this._taskLocker)
                {
                    LCLog.Debug("ConfigDefaultDIOLines start...");

                    bool[] config = new bool[12];
                    config[0] = _config.NI6001.Line00;
                    config[1] = _config.NI6001.Line01;
                    config[2] = _config.NI6001.Line02;
                    config[3] = _config.NI6001.Line03;
                    config[4] = _config.NI6001.Line04;
                    config[5] = _config.NI6001.Line05;
                    config[6] = _config.NI6001.Line06;
                    config[7] = _config.NI6001.Line07;
                    config[8] = _config.NI6001.Line10;
                    config[9] = _config.NI6001.Line11;
                    config[10] = _config.NI6001.Line12;
                    config[11] = _config.NI6001.Line13;

                    NationalInstruments.DAQmx.Device device = NationalInstruments.DAQmx.DaqSystem.Local.LoadDevice(_DeviceName);
                    device.Reset();

                    DoConfigureIOLines(config);

                    successful = true;
                    // IsInitialized becomes true only after the device reset and the table rebuild
                    // have both completed.
                    _isInitialized = successful;
                }
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.DO_INIT_ERR, ex.Message, ex);
            }

            LCLog.Info("ConfigDefaultDIOLines end.");
            return successful;
        }

        /// <summary>
        /// Adds one entry per enum value from NI_LINE_0 to NI_LINE_11, in order. config[index]
        /// becomes IsOutputChannel, and OutputChannelValue starts false.
        /// </summary>
        private void DoConfigureIOLines(bool[] config)
        {
            this._DIOChannels = new Dictionary<ParamsId, IOChannelState>();
            int index = 0;
            for (ParamsId paramName = ParamsId.NI_LINE_0; paramName <= ParamsId.NI_LINE_11; paramName++)
            {
                _DIOChannels.Add(paramName, new IOChannelState(config[index]));
                index++;
            }
        }

        /// <summary>
        /// Returns a DAQmx physical channel name, for example Dev1/port1/line2 for NI_LINE_10.
        /// Lines not in the table or outside NI_LINE_0 to 11 give an empty string.
        /// </summary>
        private string GetLinesName(ParamsId line)
        {
            string name = "";

            if (_DIOChannels.ContainsKey(line))
            {
                switch (line)
                {
                    case ParamsId.NI_LINE_0:
                        name = _DeviceName + "/port0/line0";
                        break;
                    case ParamsId.NI_LINE_1:
                        name = _DeviceName + "/port0/line1";
                        break;
                    case ParamsId.NI_LINE_2:
                        name = _DeviceName + "/port0/line2";
                        break;
                    case ParamsId.NI_LINE_3:
                        name = _DeviceName + "/port0/line3";
                        break;
                    case ParamsId.NI_LINE_4:
                        name = _DeviceName + "/port0/line4";
                        break;
                    case ParamsId.NI_LINE_5:
                        name = _DeviceName + "/port0/line5";
                        break;
                    case ParamsId.NI_LINE_6:
                        name = _DeviceName + "/port0/line6";
                        break;
                    case ParamsId.NI_LINE_7:
                        name = _DeviceName + "/port0/line7";
                        break;
                    case ParamsId.NI_LINE_8:
                        name = _DeviceName + "/port1/line0";
                        break;
                    case ParamsId.NI_LINE_9:
                        name = _DeviceName + "/port1/line1";
                        break;
                    case ParamsId.NI_LINE_10:
                        name = _DeviceName + "/port1/line2";
                        break;
                    case ParamsId.NI_LINE_11:
                        name = _DeviceName + "/port1/line3";
                        break;
                    default:
                        break;
                }
            }
            return name;
        }
    }
}
