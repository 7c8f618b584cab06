/*
 * Reads analog input voltages from a DAQmx device. On its first call, Initialize picks a physical
 * device, builds a channel string such as "Dev1/ai0:11" and does a trial read to confirm the
 * channel count. Each GetValues call then creates a DAQmx task, reads one sample per channel and
 * disposes the task, under a lock shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.DAQmx;
using log4net;
using Task = NationalInstruments.DAQmx.Task;


namespace SolmetoCal.Hardware
{
    public class NIDriver : INIDriver
    {
        #region private fields

        public string SerialNumber { get; private set; }

        private bool _isInitialized;
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// A shared lock working at the module level. It ensures that the NI
        /// operation that uses the module is not used by the other at the same
        /// time. 
        /// </summary>
        private static readonly object _niLock = new object();
        private ILog LCLog = LogManager.GetLogger("HdwDev");

        /// <summary>
        /// Device name used in the channel string. InitialiseDeviceAI replaces it with the name of
        /// the device it selects, so the constructor value lasts only until the first device
        /// search.
        /// </summary>
        private string _DevNum = "Dev1";
        private string _physicalChannelName;
        private string Name = "analogIn";
        private int _firstInput;
        private int _lastInput = 15;
        #endregion

        #region public properties
        /// <summary>
        /// Voltage range passed to CreateVoltageChannel on every read; a change takes effect on the
        /// next GetValues call.
        /// </summary>
        public double MinValue { get; set; } = -5.0;

        public double MaxValue { get; set; } = 5.0;

        #endregion


        public NIDriver(string devNum)
        {
            if (!string.IsNullOrEmpty(devNum))
                _DevNum = devNum;
        }

        #region public auxiliary methods

        public bool Initialize(string sn, int firstAIChannel, int lastAIChannel, int numAIChannels)
        {
            LCLog.Debug("NIDriver Initialize");

            _firstInput = firstAIChannel;
            _lastInput = lastAIChannel;

            // Once a device is set up, a later call only rebuilds the channel string for the new
            // range and skips the device search and the trial read.
            if (IsInitialized)
            {
                _physicalChannelName = $"{_DevNum}/ai{_firstInput}:{_lastInput}";
                return true;
            }

            _isInitialized = InitialiseDeviceAI(sn, numAIChannels);


            return IsInitialized;
        }

        private bool InitialiseDeviceAI(string sn, int numAIChannels)
        {
            var system = DaqSystem.Local;
            var devices = system.Devices;
            Device selectedDevice = null;
            if (devices.Length == 0)
            {
                throw new Exception("No DAQ device was found.");
            }
            else if (devices.Length == 1)
            {
                // A single device is taken without comparing serial numbers, as long as it is not
                // simulated and has at least numAIChannels AI channels.
                _DevNum = devices[0];
                selectedDevice = system.LoadDevice(_DevNum);
                if (selectedDevice == null || selectedDevice.IsSimulated || selectedDevice.AIPhysicalChannels.Length < numAIChannels)
                {
                    throw new Exception($"No NI device with {numAIChannels} AI channels or more is found.");
                }
            }
            else
            {
                // Every qualifying device is counted and the last one stays selected, unless one
                // matches sn, which resets the count to 1 and stops the loop. Example: three
                // qualifying devices with no match give 3 and throw below; a match on the second
                // device gives 1. An empty sn never matches, so several qualifying devices always
                // throw.
                int numGoodDevices = 0;
                foreach (var devName in devices)
                {
                    var device = system.LoadDevice(devName);
                    if (device != null && !device.IsSimulated && device.AIPhysicalChannels.Length >= numAIChannels)
                    {
                        selectedDevice = device;
                        _DevNum = devName;
                        numGoodDevices++;
                        if (SameSN(device, sn))
                        {
                            numGoodDevices = 1;
                            break;
                        }

 
                    }
                }

                if (numGoodDevices < 1)
                {
                    throw new Exception($"No NI device with {numAIChannels} AI channels or more is found.");
                }
                if (numGoodDevices > 1)
                {
                    throw new Exception($"There is more than one NI device with {numAIChannels} AI channels are found.  Please only connect the desired one.");
                }
            }

            LCLog.Debug("Start Initalising ...");
            _physicalChannelName = $"{_DevNum}/ai{_firstInput}:{_lastInput}";
            SerialNumber = selectedDevice.SerialNumber.ToString();

            LCLog.Debug($"NI {SerialNumber} is connected.");

            // Trial read: for the range 0..11 the device must return 12 values, otherwise
            // initialization reports failure.
            var values = GetValues();
            if (values.Count != (_lastInput - _firstInput + 1))
                return false;

            return true;
        }

        public List<double> GetValues()
        {

            double[] dataRead = null;
 
            LCLog.Debug("Start getting values ...");
            // The lock is static, so reads from any two NIDriver instances never overlap.
            lock (_niLock)
            {
                // Creates a new task on each call with referenced single-ended terminals;
                // _physicalChannelName must already be set by Initialize.
                using (var ainTask = new Task())
                {
                    ainTask.AIChannels.CreateVoltageChannel(_physicalChannelName, Name,
                        AITerminalConfiguration.Rse, MinValue, MaxValue, AIVoltageUnits.Volts);
                    var reader = new AnalogMultiChannelReader(ainTask.Stream);
                    dataRead = reader.ReadSingleSample();
                    ainTask.Dispose();
                }
            }

            LCLog.Debug($"Finished getting values.");

            return dataRead.ToList();

        }

        #endregion

        #region private operations
        
        private bool SameSN(Device device, string sn)
        {
            if (string.IsNullOrEmpty(sn))
                return false;

            var devSN = device.SerialNumber.ToString();

            return devSN == sn;
        }

        #endregion
    }
}
