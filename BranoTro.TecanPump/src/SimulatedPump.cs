/*
 * Stands in for a pump controller with no hardware attached. Most commands block for a short,
 * normal or long simulation delay read from the instrument control's system configuration, write a
 * debug log line and return a fixed result. Only two values carry over between calls: the last
 * volume from Aspirate or Dispense, and a top speed in µL/min from SetTopSpeedULPerMin.
 * WaitUntilReady and WaitUntilAllReady use those two values to size their sleep. The constructor's
 * processor must supply a non-null InstrumentControl, and SetupModuleData must run before COMPort
 * is read or written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using Unity;
using BrineTo.DataModel;
using BranoTro.Common;

namespace BranoTro.TecanPump
{
    public class SimulatedPump : IPump, IDeviceInfo
    {
        #region Member Variables

        /// <summary>
        /// Resolved from the Unity application container on every access rather than cached, so
        /// each read returns whatever the container currently holds for InstrumentData.
        /// </summary>
        private InstrumentData InstrumentData
        {
            get
            {
                return UnityIoC.AppContainer.Resolve<InstrumentData>();
            }
        }

        /// <summary>
        /// Taken from the constructor's processor; every simulated delay is read through its
        /// SystemConfig.Simulation, so most methods throw if it is null.
        /// </summary>
        private IInstrumentControl _insControl = null;
        /// <summary>
        /// Stays null until SetupModuleData is called, and COMPort dereferences it, so reading or
        /// writing the port before then throws NullReferenceException.
        /// </summary>
        private PumpModuleData _pumpParameter = null;
        private readonly ILog LCLog = LogManager.GetLogger("HdwDev");

        private bool _isInitialized = false;
        public bool IsConnected
        {
            get { return _isConnected; }
        }

        private bool _isConnected = false;
        public bool IsInitialized
        {
            get { return _isInitialized; }
        }
        /// <summary>
        /// Valid indexes are 0 to 2, so IsBusy accepts pump ids 1 and 2 and throws
        /// IndexOutOfRangeException for any other id.
        /// </summary>
        private bool[] _isBusy = new bool[3]; //_isBusy[0] is an dummy variable to make the list start from pump 1

        private const int command_response_tmout_ms = 2000;

        private const int _pumpversion = 2;

        private object _objLock = new object();
        /// <summary>
        /// The constructor and Close set this to NotConfigured; the setter is public, so callers
        /// may change it in between.
        /// </summary>
        public PumpState PumpState { get; set; }

        public string COMPort
        {
            get { return _pumpParameter.COMPort; }
            set { _pumpParameter.COMPort = value; }
        }
        /// <summary>
        /// Shared by every pump id. A value of 0.0 means no µL/min speed is known, and the wait
        /// methods then fall back to the long delay.
        /// </summary>
        private double _topSpeedPumpULMin { get; set; }
        /// <summary>
        /// Holds the most recent Aspirate or Dispense volume, overwritten each time and never
        /// accumulated; it feeds the wait-time calculation.
        /// </summary>
        private double _volumeUL { get; set; }

        #endregion

        /// <summary>
        /// Starts disconnected with zero volume and speed; _pumpParameter is left null until
        /// SetupModuleData supplies it.
        /// </summary>
        public SimulatedPump(BaseCommandProcessor control)
        {
            _isConnected = false;
            _topSpeedPumpULMin = 0.0;
            _volumeUL = 0.0;
            PumpState = PumpState.NotConfigured;
            _insControl = control.InstrumentControl;
            LCLog.Debug("SimulatedPump.");
        }

        /// <summary>
        /// Runs on the finalizer thread during garbage collection, so the short delay also holds up
        /// finalization of other objects queued behind this one.
        /// </summary>
        ~SimulatedPump()
        {
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            _isConnected = false;
        }

        /// <summary>
        /// Keeps a reference to the caller's module data, so COMPort reads and writes go straight
        /// to that shared object.
        /// </summary>
        public void SetupModuleData(PumpModuleData pumpData)
        {
            _pumpParameter = pumpData;
        }

        /// <summary>
        /// Sets both flags before the delay, so another thread sees the pump as connected during
        /// the simulated startup.
        /// </summary>
        public bool Initialize()
        {
            _isConnected = true;
            _isInitialized = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug("SimulatedPump Initialize");
            return true;
        }

        /// <summary>
        /// Clears both flags and resets PumpState, so a later Initialize is needed for IsConnected
        /// and IsInitialized to read true again.
        /// </summary>
        public void Close()
        {
            _isConnected = false;
            _isInitialized = false;
            PumpState = PumpState.NotConfigured;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug("SimulatedPump Close");
        }

        /// <summary>
        /// Returns a new single-entry list on each call, with no delay and no dependence on
        /// connection state.
        /// </summary>
        public List<DeviceInfo> GetDeviceInfo()
        {
            List<DeviceInfo> devInfo = new List<DeviceInfo>();
            DeviceInfo PumpDev = new DeviceInfo("Pump", "Simulated Pump");
            devInfo.Add(PumpDev);
            return devInfo;
        }

        public bool SetBacklash(int idPump, int backlash)
        {
            bool result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug(string.Format("SetBacklash Pump{0} to {1} return : {2}", idPump, backlash, result));
            return result;
        }

        public bool SetValvePositionBypass(int idPump)
        {
            bool result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug(string.Format("SetValvePositionBypass Pump{0} return : {1}", idPump, result));
            return result;
        }

        public bool SetValvePositionInput(int idPump)
        {
            bool result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug(string.Format("SetValvePositionInput Pump{0} return : {1}", idPump, result));
            return result;
        }

        public bool SetValvePositionOutput(int idPump)
        {
            bool result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug(string.Format("SetValvePositionOutput Pump{0} return : {1}", idPump, result));
            return result;
        }

        /// <summary>
        /// The reported position is always the empty string, whichever valve setter ran last.
        /// </summary>
        public bool GetValvePosition(int idPump, out string valvePosition)
        {
            bool result = true;
            valvePosition = "";
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug(string.Format("GetValvePosition Pump{0} return : {1} & {2}", idPump, valvePosition, result));
            return result;
        }

        public bool SetPosition(int idPump, int pos)
        {
            bool result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug(string.Format("SetPosition Pump{0} {1} return : {2}", idPump, pos, result));
            return result;
        }

        public bool SetPositionUL(int idPump, double pos_ul)
        {
            bool result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug(string.Format("SetPositionUL Pump{0} {1} ul return : {2}", idPump, pos_ul, result));
            return result;
        }

        /// <summary>
        /// Unlike the other commands, this writes no log line; state is always empty and iCommand
        /// has no effect.
        /// </summary>
        public bool Query(int idPump, int iCommand, out string state)
        {
            bool result = true;
            state = "";
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            return result;
        }

        /// <summary>
        /// Always reports 0.0 µL, independent of the volume stored by Aspirate or Dispense.
        /// </summary>
        public bool GetPositionUL(int idPump, out double volume)
        {
            bool result = true;
            volume = 0.0;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug(string.Format("GetPositionUL Pump{0} return : {1} & {2}", idPump, volume, result));
            return result;
        }

        /// <summary>
        /// Uses the normal delay rather than the short one and homes without a pump id.
        /// </summary>
        public bool Home()
        {
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayNormal);
            bool result = true;
            LCLog.Debug(string.Format("Home return : {0}", result));
            return result;
        }

        public bool TerminateMovesOnAllPumps()
        {
            bool result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug(string.Format("TerminateMovesOnAllPumps return : {0}", result));
            return result;
        }

        public bool Abort(int idPump)
        {
            bool result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug(string.Format("Abort Pump{0} return : {1}", idPump, result));
            return result;
        }

        /// <summary>
        /// Sets the flag and clears it again straight away, so after the call the flag is false and
        /// the method returns false.
        /// </summary>
        public bool IsBusy(int idPump)
        {
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            bool result = false;
            _isBusy[idPump] = true;
            _isBusy[idPump] = false;
            return result;
        }

        /// <summary>
        /// Sleep time is volume divided by speed in minutes, converted to milliseconds and
        /// truncated by the int cast. For example, 500 µL at 1000 µL/min gives 0.5 × 60 × 1000 =
        /// 30000 ms, and 100 µL at 7000 µL/min gives 857.14, which becomes 857 ms. A negative
        /// volume gives a negative sleep, and Thread.Sleep throws ArgumentOutOfRangeException for
        /// any negative value other than -1.
        /// </summary>
        public bool WaitUntilReady(int idPump, int timeout_ms = 20000)
        {
            LCLog.Debug(string.Format("WaitUntilReady Pump{0} start...", idPump));
            if (_topSpeedPumpULMin==0.0)
                Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayLong);
            else
                Thread.Sleep((int)((_volumeUL / _topSpeedPumpULMin) * 60 * 1000));
            bool result = true;
            LCLog.Debug(string.Format("WaitUntilReady Pump{0} return : {1}", idPump, result));
            return result;
        }

        /// <summary>
        /// Same calculation as WaitUntilReady. One shared volume and speed stand for all pumps, so
        /// the wait reflects only the last move.
        /// </summary>
        public bool WaitUntilAllReady(int timeout_ms = 20000)
        {
            LCLog.Debug(string.Format("WaitUntilAllReady start..."));
            if (_topSpeedPumpULMin == 0.0)
                Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayLong);
            else
                Thread.Sleep((int)((_volumeUL / _topSpeedPumpULMin) * 60 * 1000));
            bool result = true;

            LCLog.Debug(string.Format("WaitUntilAllReady return : {0}", result));
            return result;
        }

        public bool SetPumpMode(int idPump, int mode)
        {
            bool result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug(string.Format("SetPumpMode Pump{0} {1} return : {2}", idPump, mode, result));
            return result;
        }

        /// <summary>
        /// Stores volume so the next wait lasts as long as this move would take at the stored top
        /// speed.
        /// </summary>
        public bool Aspirate(int idPump, double volume)
        {
            bool result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayNormal);
            _volumeUL = volume;            
            LCLog.Debug(string.Format("Aspirate Pump{0} {1} return : {2}", idPump, volume, result));
            return result;
        }

        /// <summary>
        /// Only volume2 is kept for the wait calculation; volume1 is logged and then discarded.
        /// </summary>
        public bool Aspirate(double volume1, double volume2)
        {
            bool result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayNormal);
            _volumeUL = volume2;
            LCLog.Debug(string.Format("Aspirate {0} and {1} return : {2}", volume1, volume2, result));
            return result;
        }

        public bool Aspirate(int idPump, int outlet, double volume)
        {
            bool result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayNormal);
            _volumeUL = volume;
            LCLog.Debug(string.Format("Aspirate Pump{0} channel {1} {2} ul return : {3}", idPump, outlet, volume, result));
            return result;
        }

        /// <summary>
        /// A null or empty outlet list falls back to the single-pump overload, which applies the
        /// same delay and stores the same volume.
        /// </summary>
        public bool Aspirate(int idPump, List<int> outlets, double volume)
        {
            if (outlets == null || outlets.Count < 1)
            {
                return Aspirate(idPump, volume);
            }

            bool result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayNormal);
            _volumeUL = volume;
            LCLog.Debug(string.Format("Aspirate Pump{0} channels {1} {2} ul return : {3}", idPump, outlets.ListToString(), volume, result));
            return result;
        }

        /// <summary>
        /// As with the other two-volume overloads, volume2 alone becomes the stored volume.
        /// </summary>
        public bool Aspirate(int outlet, double volume1, double volume2)
        {
            bool result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayNormal);
            _volumeUL = volume2;
            LCLog.Debug(string.Format("Aspirate channel {0} {1} ul and {2} ul return : {3}", outlet, volume1, volume2, result));
            return result;
        }

        /// <summary>
        /// A null or empty outlet list falls back to the two-volume overload, so volume2 is stored
        /// either way.
        /// </summary>
        public bool Aspirate(List<int> outlets, double volume1, double volume2)
        {
            if (outlets == null || outlets.Count < 1)
            {
                return Aspirate(volume1, volume2);
            }
            
            bool result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayNormal);
            _volumeUL = volume2;
            LCLog.Debug(string.Format("Aspirate channels {0} {1} ul and {2} ul return : {3}", outlets.ListToString(), volume1, volume2, result));
            return result;
        }

        /// <summary>
        /// Replaces the stored volume with the dispensed amount instead of subtracting it, so the
        /// following wait is sized by this dispense alone.
        /// </summary>
        public bool Dispense(int idPump, double volume)
        {
            bool result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayNormal);
            _volumeUL = volume;
            LCLog.Debug(string.Format("Dispense Pump{0} {1} ul return : {2}", idPump, volume, result));
            return result;
        }

        /// <summary>
        /// Returns immediately, with no simulated delay.
        /// </summary>
        public bool Levitate()
        {
            bool result = true;
            LCLog.Debug(string.Format("Levitate start return : {0}", result));
            return result;
        }

        /// <summary>
        /// The speed is stored for all pumps whatever idPump is; a value of 0.0 switches the waits
        /// back to the long delay.
        /// </summary>
        public bool SetTopSpeedULPerMin(int idPump, double top_speed_ul_per_min)
        {
            bool result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            _topSpeedPumpULMin = top_speed_ul_per_min;
            LCLog.Debug(string.Format("SetTopSpeedULPerMin Pump{0} to {1} ul/min return : {2}", idPump, top_speed_ul_per_min, result));
            return result;
        }

        /// <summary>
        /// Echoes the stored speed, which is 0.0 until SetTopSpeedULPerMin has been called or after
        /// SetTopSpeed has reset it.
        /// </summary>
        public bool GetTopSpeedULPerMin(int idPump, out double top_speed_ul_per_min)
        {
            bool result = true;
            top_speed_ul_per_min = _topSpeedPumpULMin;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug(string.Format("GetTopSpeedULPerMin Pump{0} return : {1} ul/min & {2}", idPump, top_speed_ul_per_min, result));
            return result;
        }

        /// <summary>
        /// The topSpeed argument is not converted to µL/min. The stored speed is zeroed instead, so
        /// later waits use the long delay until SetTopSpeedULPerMin is called again.
        /// </summary>
        public bool SetTopSpeed(int idPump, int topSpeed)
        {
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            bool result = true;
            _topSpeedPumpULMin = 0.0;
            LCLog.Debug(string.Format("SetTopSpeed Pump{0} to {1} return : {2}", idPump, topSpeed, result));
            return result;
        }

        /// <summary>
        /// Always reports 0, independent of any speed set earlier.
        /// </summary>
        public bool GetTopSpeed(int idPump, out int speed)
        {
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            bool result = true;
            speed = 0;
            LCLog.Debug(string.Format("GetTopSpeed Pump{0} return : {1} & {2}", idPump, speed, result));
            return result;
        }

        /// <summary>
        /// Start speed is always reported as 0.
        /// </summary>
        public bool GetStartSpeed(int idPump, out int speed)
        {
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            bool result = true;
            speed = 0;
            LCLog.Debug(string.Format("GetStartSpeed Pump{0} return : {1} & {2}", idPump, speed, result));
            return result;
        }

        /// <summary>
        /// Cutoff speed is always reported as 0.
        /// </summary>
        public bool GetCutoffSpeed(int idPump, out int speed)
        {
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            bool result = true;
            speed = 0;
            LCLog.Debug(string.Format("GetCutoffSpeed Pump{0} return : {1} & {2}", idPump, speed, result));
            return result;
        }

        /// <summary>
        /// Always reports 0, whatever value SetBacklash was given.
        /// </summary>
        public bool GetBacklash(int idPump, out int position)
        {
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            bool result = true;
            position = 0;
            LCLog.Debug(string.Format("GetBacklash Pump{0} return : {1} & {2}", idPump, position, result));
            return result;
        }

        /// <summary>
        /// Always reports position 0, regardless of earlier SetPosition, Aspirate or Dispense
        /// calls.
        /// </summary>
        public bool GetPosition(int idPump, out int position)
        {
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            bool result = true;
            position = 0;
            LCLog.Debug(string.Format("GetPosition Pump{0} return : {1} & {2}", idPump, position, result));
            return result;
        }
    }
}
