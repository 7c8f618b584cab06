/*
 * Simulates a focus stage without hardware: each setup or motion call only changes in-memory
 * state, sleeps for a delay taken from the instrument's simulation settings, logs, and returns
 * true. SetModuleData copies port, limits, speed and acceleration from module data. Initialize and
 * Close switch the initialized flag, and Home, Move, MoveBy and MoveToFocus set the position.
 * Every delay is read through the instrument control taken from the command processor at
 * construction.
 */
namespace BranoTro.Focus {
    using System;
    using System.Collections.Generic;
    using log4net;
    using System.Threading;
    using BrineTo.DataModel;

    public class SimulatedFocus : IFocus, IDeviceInfo {
        private readonly ILog LCLog = LogManager.GetLogger("HdwDev");

        private FocusModuleData _focusData;
        private bool _isInitialized;
        private IInstrumentControl _insControl;
        private double _currPosition;
        private double _upperLimit;
        private double _lowerLimit;

        /// <summary>
        /// NominalFocus starts at 0, so MoveToFocus before anything sets it moves to 0. The
        /// instrument control is read here at once, so a null control throws at construction.
        /// </summary>
        public SimulatedFocus(BaseCommandProcessor control) {
            _isInitialized = false;
            _currPosition = 0;
            NominalFocus = 0;
            _insControl = control.InstrumentControl;

            LCLog.Debug("SimulatedFocus.");
        }

        /// <summary>
        /// Runs on the finalizer thread and applies the short simulated delay only when an
        /// instrument control was obtained.
        /// </summary>
        ~SimulatedFocus() {
            if (_insControl != null) Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug("SimulatedFocus ~SimulatedFocus");
        }

        public bool IsInitialized {
            get { return _isInitialized; }
        }

        public String COMPort { get; set; }

        public double CurrPosition {
            get {
                return _currPosition;
            }
        }

        public double Speed { get; set; }

        public double Acceleration { get; set; }

        public double NominalFocus { get; set; }

        public double UpperLimit {
            get {
                return _upperLimit;
            }
        }

        public double LowerLimit {
            get {
                return _lowerLimit;
            }
        }

        /// <summary>
        /// Values are copied field by field when called, so later changes to moduleData are not
        /// seen until this is called again. A null moduleData throws here.
        /// </summary>
        public void SetModuleData(FocusModuleData moduleData) {
            _focusData = moduleData;

            COMPort = _focusData.COMPort;
            _upperLimit = _focusData.UpperLimit;
            _lowerLimit = _focusData.LowerLimit;
            Speed = _focusData.Speed;
            Acceleration = _focusData.Acceleration;
        }

        public bool Initialize() {
            // A repeat call returns true at once, with no delay and no log.
            if (_isInitialized) return true;
            var result = true;
            LCLog.Debug("SimulatedFocus Initialize...");

            // The flag is set before the delay, so IsInitialized already reads true while the
            // simulated setup is still sleeping.
            _isInitialized = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayNormal);
            LCLog.Debug(String.Format("SimulatedFocus Initialize with COMPort {0} done. Result = {1}", COMPort, result));
            return result;
        }

        public bool Home() {
            var result = true;
            LCLog.Debug("SimulatedFocus Home...");

            // Homing resets the position to 0 whether or not Initialize has run.
            _currPosition = 0;

            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayNormal);
            LCLog.Debug(String.Format("SimulatedFocus Home done. Result = {0}", result));
            return result;
        }

        public bool Close() {
            // Closing an uninitialized stage returns true without a delay. Otherwise the flag is
            // cleared before the sleep.
            if (!_isInitialized) return true;
            var result = true;
            _isInitialized = false;
            LCLog.Debug("SimulatedFocus Close...");

            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug(String.Format("SimulatedFocus Close done. Result = {0}", result));
            return result;
        }

        public bool MoveToFocus(FocusStageWaitType wait_type = FocusStageWaitType.MayAbort) {
            var result = true;
            LCLog.Debug("SimulatedFocus MoveToFocus...");

            // wait_type is not used; the position jumps straight to NominalFocus.
            _currPosition = NominalFocus;

            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug(String.Format("SimulatedFocus MoveToFocus done. Result = {0}", result));
            return result;
        }

        public bool Move(double pos, FocusStageWaitType wait_type = FocusStageWaitType.MayAbort) {
            var result = true;
            LCLog.Debug(String.Format("SimulatedFocus Move to {0} ...", pos));

            // Absolute move: the position becomes pos exactly as given, with no comparison against
            // LowerLimit or UpperLimit.
            _currPosition = pos;

            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);

            LCLog.Debug(String.Format("SimulatedFocus Move done. Result = {0}", result));
            return result;
        }

        public bool MoveBy(double delta, FocusStageWaitType wait_type = FocusStageWaitType.MayAbort) {
            var result = true;
            LCLog.Debug(String.Format("SimulatedFocus MoveBy {0} ...", delta));

            // Relative move: from 5 with delta -2 the position becomes 3.
            _currPosition += delta;

            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug(String.Format("SimulatedFocus MoveBy done. Result = {0}", result));
            return result;
        }

        /// <summary>
        /// enable is only logged and changes no state.
        /// </summary>
        public bool EnableStage(bool enable) {
            var result = true;
            LCLog.Debug("SimulatedFocus EnableStage ...");
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug(String.Format("SimulatedFocus EnableStage (enable={0}) done", enable));
            return result;
        }

        /// <summary>
        /// Every simulated motion finishes before its call returns, so the stage never reports
        /// busy.
        /// </summary>
        public bool IsBusy() {
            return false;
        }

        public List<DeviceInfo> GetDeviceInfo() {
            // A new list holding one entry is built on each call.
            List<DeviceInfo> list = new List<DeviceInfo>();
            DeviceInfo SCD = new DeviceInfo("Dover Stage", "Simulated Stage");
            list.Add(SCD);
            return list;
        }
    }
}
