/*
 * Stands in for the clamp hardware when simulation is configured. It keeps the initialization and
 * clamped flags in fields, sleeps for the configured short, normal or long delays to mimic motion,
 * and logs each step. Clamp, unclamp, home and the speed variants always succeed and only change
 * the flag. Most raw motor operations throw NotImplementedException, which the execute-command
 * handler turns into Failure replies. The input read returns a fixed value.
 */
using System;
using System.Collections.Generic;
using BrineTo.DataModel;
using log4net;
using BranoTro.Common;
using Unity;

namespace BranoTro.ClampMotor
{
    public class SimulateClampMotor : IClamp, IDeviceInfo, IClampDevice
    {
        private readonly ILog LCLog = LogManager.GetLogger("HdwDev");

        private bool _isInitialized;
        private IInstrumentControl _insControl;
        private bool _isClamped;
        private ClampModuleData _clampData;
        /// <summary>
        /// -1 until GetInputOutput runs; after that it is always 5.
        /// </summary>
        private int _lastValue = -1;

        /// <summary>
        /// Resolves from the Unity container on every read; nothing is cached.
        /// </summary>
        private InstrumentData InstrumentData
        {
            get { return (InstrumentData)UnityIoC.AppContainer.Resolve(typeof(InstrumentData)); }
        }
        public string COMPort { get; set; }
        public bool IsInitialized
        {
            get { return _isInitialized; }
        }
        public bool IsClamped
        {
            get { return _isClamped; }
        }
        public bool IsUnclamped
        {
            get { return !_isClamped; }
        }
        /// <summary>
        /// Always false, because every simulated motion finishes within the caller's own sleep.
        /// </summary>
        public bool IsBusy
        {
            get { return false; }
        }
        public int LastValue
        {
            get
            {
                return _lastValue;
            }
        }
        /// <summary>
        /// Keeps the settings and copies the port name from them, so COMPort holds the configured
        /// port until a caller assigns another.
        /// </summary>
        public void SetupModuleData(ClampModuleData moduleData)
        {
            _clampData = moduleData;
            COMPort = _clampData.COMPort;
        }

        /// <summary>
        /// Only the instrument control is kept from the processor, to reach the delay settings. The
        /// device stays uninitialized until Initialize is called.
        /// </summary>
        public SimulateClampMotor(BaseCommandProcessor control)
        {
            _insControl = control.InstrumentControl;
			_isInitialized = false;
			LCLog.Debug("SimulateClamping SimulateClamping.");
		}
		/// <summary>
		/// Runs on finalization and blocks that thread for the short simulated delay.
		/// </summary>
		~SimulateClampMotor()
		{
			System.Threading.Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
			LCLog.Debug("SimulateClamping ~SimulateClamping.");
		}

        /// <summary>
        /// Always returns true. The flag is set before the delay, so IsInitialized already reads
        /// true while the call sleeps.
        /// </summary>
        public bool Initialize()
        {
            _isInitialized = true;

            System.Threading.Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayNormal);
            LCLog.Debug("SimulateClamping Initialize " + COMPort + ".");

            return true;
        }
        public bool Close()
        {
            _isInitialized = false;

            System.Threading.Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug("SimulateClamping Close.");

            return true;
        }
        public List<DeviceInfo> GetDeviceInfo()
        {
            List<DeviceInfo> theList = new List<DeviceInfo>();
            DeviceInfo di = new DeviceInfo("Clamp", "Simulated Clamp");
            theList.Add(di);

            return theList;
        }

        /// <summary>
        /// Homing leaves the simulated clamp open, so IsClamped reads false afterwards.
        /// </summary>
        public bool Home()
        {
            _isClamped = false;

            System.Threading.Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug("SimulateClamping Home.");

            return true;
        }

        /// <summary>
        /// The flag changes before the sleep, so IsClamped reads true at once; wait_until_idle only
        /// picks the long or the short delay.
        /// </summary>
        public bool Clamp(bool wait_until_idle = true)
        {
            _isClamped = true;

            if (wait_until_idle)
            {
                System.Threading.Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayLong);
            }
            else
            {
                System.Threading.Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            }
            LCLog.Debug("SimulateClamping Clamp.");

            return true;
        }
        public bool Unclamp(bool wait_until_idle = true)
        {
            _isClamped = false;

            if (wait_until_idle)
            {
                System.Threading.Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayLong);
            }
            else
            {
                System.Threading.Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            }
            LCLog.Debug("SimulateClamping Unclamp.");

            return true;
        }

        /// <summary>
        /// Index 0 returns the configured simulated core type when it is positive, and otherwise
        /// the fixed fallback 405. Every index reports success.
        /// </summary>
        public bool ReadUserData(int index, out int value)
        {
            int simulateCoreTYpe = _insControl.SystemConfig.Simulation.SimulatedCoreType;

            if (index == 0) 
            {
                value = (simulateCoreTYpe > 0 ? simulateCoreTYpe : 405);
            }
            else if (index == 1)
            {
                value = 8;  //clamping current
            }
            else
            {
                value = 0;
            }

            return true;
        }

        /// <summary>
        /// Reads through GetInputOutput, so the value is always 5.0 and the call always succeeds.
        /// </summary>
        public bool GetSensorReading(out float value)
        {
            bool retVal = GetInputOutput('\0', '\x1');
            value = this._lastValue;

            return retVal;
        }

        /// <summary>
        /// Speed and the wait flag are ignored; both speed variants always take the long delay.
        /// </summary>
        public bool ClampAtSpeed(int speed, bool wait_until_idle = true)
        {
            return Clamp(true);
        }
        public bool UnclampAtSpeed(int speed, bool wait_until_idle = true)
        {
            return Unclamp(true);
        }

        public int? GetCurrentPosition()
        {
            throw new NotImplementedException();
        }
        public bool RotateRight(int velocity)
        {
            throw new NotImplementedException();
        }
        public bool RotateLeft(int velocity)
        {
            throw new NotImplementedException();
        }
        public bool StopMotor()
        {
            throw new NotImplementedException();
        }
        public bool MoveToPosition(char moveType, int value)
        {
            throw new NotImplementedException();
        }
        public bool SetAxisParameter(char parameterNumber, int value)
        {
            throw new NotImplementedException();
        }
        public bool GetAxisParameter(char parameterNumber)
        {
            throw new NotImplementedException();
        }
        public bool StoreAxisParameter(char parameterNumber)
        {
            throw new NotImplementedException();
        }
        public bool RestoreAxisParameter(char parameterNumber)
        {
            throw new NotImplementedException();
        }
        public bool SetGlobalParameter(char parameterNumber, char motor, int value)
        {
            throw new NotImplementedException();
        }
        public bool GetGlobalParameter(char parameterNumber, char motor)
        {
            throw new NotImplementedException();
        }
        public bool StoreGlobalParameter(char parameterNumber, char motor)
        {
            throw new NotImplementedException();
        }
        public bool RestoreGlobalParameter(char parameterNumber, char motor)
        {
            throw new NotImplementedException();
        }
        public bool ReferenceSearch(char searchType)
        {
            throw new NotImplementedException();
        }
        public bool SetInputOutput(char portnumber, char bank, int value)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Ignores port and bank and records a fixed 5 as the last value.
        /// </summary>
        public bool GetInputOutput(char portnumber, char bank)
        {
            this._lastValue = 5;
            return true;
        }
        public bool SetCoordinate(char coord, int value)
        {
            throw new NotImplementedException();
        }
        public bool GetCoordinate(char coord)
        {
            throw new NotImplementedException();
        }
        public bool CaptureCoordinate(char coord)
        {
            throw new NotImplementedException();
        }

    }//end of SimulateClampMotor
}
