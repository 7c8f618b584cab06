/*
 * Runs instrument self-tests on a background worker thread: clamp cycling, focus repeatability,
 * stage repeatability, a pump pressure hold and door-state monitoring. The constructor pulls each
 * device interface from the instrument control once, and every worker uses those cached handles. A
 * single `_thread` field holds the current worker, so only one test or monitor runs at a time;
 * each start method throws while it is alive. Callers poll `IsWorkflowCompleted` and then
 * `GetTestResult` for the shared pass flag. The cycle tests report progress through the calibrator
 * module after each cycle. The focus and stage tests also append rows to a time-stamped CSV in the
 * local experiment data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

using BranoTro.Common;
using BranoTro.Common.OS;
using BranoTro.Common.UI;
using BranoTro.DAQmx;

using BranoTro.DerivedDevices;
using BranoTro.Focus;
using BranoTro.ImageProcessing;
using BranoTro.SolmetoCamera;
using BranoTro.TecTemperature;
using BranoTro.ClampMotor;
using BranoTro.TecanPump;
using BranoTro.XYZStage;

using BranoTro.InsControl;
using log4net;
using BrineTo.DataModel;
using BranoTro.Common.Strings;

namespace BranoTro.InsControl
{
    /// <summary>
    /// Holds one worker thread at a time plus the parameters and result flag it shares with
    /// callers; the fields are written by the start methods before the thread starts and read by
    /// the thread procedures.
    /// </summary>
    public class DoTestWorkflow
    {
        CalibratorModule _calibratorModule;
        IInstrumentControl _insControl;
        SystemConfig _config;
        CancellationTokenSource _cts;

        IFocus _focusMotor;
        IXYZStage _xyzStage;
        readonly ILog LCLog = LogManager.GetLogger("FunctModule");
        ISolmetoCamera _solmetoCamera;
        IStatusLED _statusLED;
        IClamp _clamp;
        IPump _pump;
        ILightSourceLx _lightsourceLx;
        CalibratorLx _calibratorLx;
        ICartridgeLx _cartridgeLx;
        IDoorLx _doorLx;
        ITecTemperature _tecLx;
        INIDriver _nI6001Driver;
        ILCDBacklight _lcdBacklight;
        /// <summary>
        /// Cycle count for the clamp, focus and stage tests, copied from the `cycles` argument just
        /// before the thread starts; a value of 0 or less runs no cycles.
        /// </summary>
        int _threadCycles = 1;

        /// <summary>
        /// Requires `control` to be an `InstrumentControl`: each `as` cast yields null otherwise
        /// and the member access throws. The TEC handle comes from the static
        /// `TemperatureControl.MyControl`, not from `control`.
        /// </summary>
        public DoTestWorkflow(IInstrumentControl control, CalibratorModule calibratorModule, CalibratorLx calibratorLx)
        {
            _calibratorModule = calibratorModule;
            _insControl = control;
            _config = _insControl.SystemConfig;

            _focusMotor = (_insControl as InstrumentControl).FocusControl.FocusMotor;
            _solmetoCamera = (_insControl as InstrumentControl).CameraControl.SolmetoCamera;
            _pump = (_insControl as InstrumentControl).PumpControl.Pump;
            _xyzStage = (_insControl as InstrumentControl).XYZStageControl.XYZStage;
            _clamp = (_insControl as InstrumentControl).ClampMotorControl.Clamp;
            _statusLED = (_insControl as InstrumentControl).StatusLEDControl.StatusLed;
            _lcdBacklight = (_insControl as InstrumentControl).LCDBacklightControl.LCDBacklight;

            _lightsourceLx = (_insControl as InstrumentControl).LightSourceControl.LightSourceLx;
            _cartridgeLx = (_insControl as InstrumentControl).CartridgeControl.CartridgeLx;
            _doorLx = (_insControl as InstrumentControl).DoorControl.DoorLx;
            _tecLx = TemperatureControl.MyControl.TecTemperature;
            _calibratorLx = calibratorLx;
        }

        /// <summary>
        /// Current or last worker of any kind: the door monitor, the pressure test or a cycle test.
        /// The start methods, `IsWorkflowCompleted` and the thread procedures' log lines all read
        /// this one field.
        /// </summary>
        Thread _thread = null;
        /// <summary>
        /// Shared pass flag for the clamp, focus and stage tests. Each run sets it true near its
        /// start, so it is only meaningful after `IsWorkflowCompleted` returns true.
        /// </summary>
        bool _threadSuccessfulCompleted = false;

        /// <summary>
        /// The clamp, focus and stage tests share one flag, so the answer describes whichever of
        /// them ran last, not necessarily `testType`. Pressure and any other type report true
        /// whatever happened in their thread.
        /// </summary>
        public bool GetTestResult(FunctionalTestType testType)
        {
            bool ret = true;
            switch (testType)
            {
                case FunctionalTestType.Clamp:
                case FunctionalTestType.Focus:
                case FunctionalTestType.Stages:
                    ret = _threadSuccessfulCompleted;
                    break;

                case FunctionalTestType.Pressure:
                    ret = true;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Throws if any worker, not only a monitor, is still alive. A fresh
        /// `CancellationTokenSource` is created for every run, so a token cancelled by an earlier
        /// stop does not end the new monitor at once.
        /// </summary>
        public bool StartMonitorWorkflow()
        {
            if (_thread != null && _thread.IsAlive)
            {
                throw new Exception("Can't start another workflow unless the previous workflow is completed.");
            }
            if (_thread == null)
            {
                _thread = new Thread(DoorMonitorThreadProc);
                _thread.Name = "Door Monitor task";
                _thread.IsBackground = true;
            }
            if (_thread.IsAlive)
            {
                LCLog.Error("The clamp thread can't be alive at the start of new workflow.");
                throw new Exception("Clamp thread is still alive");
            }
            _thread = new Thread(DoorMonitorThreadProc);
            _thread.Name = "Door Monitor task";
            _cts = new CancellationTokenSource();
            _thread.Start();
            LCLog.Debug("Initialize Door Monitor Thread End");
            return true;
        }

        /// <summary>
        /// Door transitions counted since the current monitor started; the monitor thread resets it
        /// to 0 at its start and increments it.
        /// </summary>
        int _doorStateChanged = 0;

        /// <summary>
        /// Valid only after `StartMonitorWorkflow` has created `_cts`; before that the call throws.
        /// The 500 ms pause covers the monitor's 250 ms poll, so the thread usually has seen the
        /// cancellation and stopped counting before the count is returned.
        /// </summary>
        public int StopMonitorWorkflow()
        {
            _cts.Cancel();

            System.Threading.Thread.Sleep(500);

            return _doorStateChanged;
        }

        /// <summary>
        /// Only `Pressure` starts a thread here; any other type returns true without doing
        /// anything. The pump parameters are stored in fields before `Start`, so the new thread
        /// reads them. `volume` is widened to double in `_pumpVolume`.
        /// </summary>
        public bool StartWorkflow(FunctionalTestType testType, int volume, int testTime, int speed, int rampDownTime, int settleTime)
        {
            if (_thread != null && _thread.IsAlive)
            {
                throw new Exception("Can't start another workflow unless the previous workflow is completed.");
            }
            if (testType == FunctionalTestType.Pressure)
            {
                if (_thread == null)
                {
                    _thread = new Thread(PressureThreadProc);
                    _thread.Name = "Pressure task";
                    _thread.IsBackground = true;
                }
                if (_thread.IsAlive)
                {
                    LCLog.Error("The Pressure thread can't be alive at the start of new workflow.");
                    throw new Exception("Pressure thread is still alive");
                }
                _thread = new Thread(PressureThreadProc);
                _thread.Name = "Pressure task";
                _pumpVolume = volume;
                _pumpHoldTimeSecs = testTime;
                _pumpSpeed = speed;
                _pumpRampDownTime = rampDownTime;
                _pumpSettlingTime = settleTime;
                _thread.Start();
                LCLog.Debug("Initialize PressurenThread End");
            }
            return true;
        }

        double _pumpVolume;
        int _pumpHoldTimeSecs;
        int _pumpSpeed;
        int _pumpSettlingTime;
        int _pumpRampDownTime;

        /// <summary>
        /// Sets the top speed on pump indices 1 and 2, aspirates, holds, then switches the valve to
        /// bypass and waits for the ramp-down. Failures are only logged; no result flag is set, and
        /// `GetTestResult` reports Pressure as passed regardless.
        /// </summary>
        void PressureThreadProc()
        {
            LCLog.Debug("PressureThreadProc " + _thread.Name + ": Start...");
            try
            {
                bool ret = _pump.SetTopSpeedULPerMin(1, _pumpSpeed);
                // `&=` on bool does not short-circuit, so the second speed setting and the
                // aspirate still run after an earlier call returns false. A single false skips the
                // hold and bypass steps.
                ret &= _pump.SetTopSpeedULPerMin(2, _pumpSpeed);
                ret &= _pump.Aspirate(_pumpVolume, _pumpVolume);
                // The hold clock starts only after `Aspirate` returns, so the time spent
                // aspirating is not part of the wait.
                DateTime start = DateTime.Now;

                if (!ret)
                {
                    LCLog.Error("Pump Aspirate Failed");
                }
                else
                {
                    // The sum is in seconds: it is added to the hold time in seconds and then
                    // multiplied by 1000. Worked example: volume 500, speed 250 µL/min,
                    // settle 5 gives 500/250*60 + 5 = 125. With a 60 s hold the total wait is (60
                    // + 125) * 1000 ms = 185 s. A speed of 0 makes the quotient infinite or NaN,
                    // so the wait never ends or is skipped.
                    double holdWaitSeconds = (_pumpVolume / _pumpSpeed) * 60 + _pumpSettlingTime;
                    // Busy-waits in 100 ms sleeps, so the real wait overshoots by up to about 100
                    // ms. Because `_pumpVolume` is a double, the division is not integer division:
                    // volume 100 at speed 300 adds 20 s, not 0.
                    while ((DateTime.Now - start).TotalMilliseconds < (_pumpHoldTimeSecs + holdWaitSeconds) * 1000)
                    {
                        Thread.Sleep(100);
                    }

                    // The bypass switch happens only after the full hold. The ramp-down wait runs
                    // only if the switch reports success.
                    bool bypassModeReturn = _pump.SetValvePositionBypass(0);
                    DateTime rampDownStart = DateTime.Now;

                    if (!bypassModeReturn)
                    {
                        LCLog.Error("Failed to change to bypass mode");
                    }
                    else
                    {
                        // `_pumpRampDownTime` is in seconds. For example, 10 gives a 10 000 ms
                        // wait in 100 ms polls.
                        while ((DateTime.Now - rampDownStart).TotalMilliseconds < _pumpRampDownTime * 1000)
                        {
                            Thread.Sleep(100);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("Pressure Exception: " + ex.Message, ex);
            }
            LCLog.Debug("PressureThreadProc " + _thread.Name + ": End.");
        }

        /// <summary>
        /// Each branch replaces `_thread` with a new thread, sets the cycle count and starts it. A
        /// type without a branch, including `Pressure`, starts nothing and still returns true.
        /// </summary>
        public bool StartWorkflow(FunctionalTestType testType, int cycles)
        {
            if (_thread != null && _thread.IsAlive)
            {
                throw new Exception("Can't start another workflow unless the previous workflow is completed.");
            }
            switch (testType)
            {
                case FunctionalTestType.Clamp:
                    if (_thread == null)
                    {
                        _thread = new Thread(ClampThreadProc);
                        _thread.Name = "Clamp task";
                        _thread.IsBackground = true;
                    }
                    if (_thread.IsAlive)
                    {
                        LCLog.Error("The clamp thread can't be alive at the start of new workflow.");
                        throw new Exception("Clamp thread is still alive");
                    }
                    _thread = new Thread(ClampThreadProc);
                    _thread.Name = "Clamp task";
                    _threadCycles = cycles;
                    _thread.Start();
                    LCLog.Debug("Initialize Clamp Thread End");
                    break;
                case FunctionalTestType.Focus:
                    if (_thread == null)
                    {
                        _thread = new Thread(FocusThreadProc);
                        _thread.Name = "Focus task";
                        _thread.IsBackground = true;
                    }
                    if (_thread.IsAlive)
                    {
                        LCLog.Error("The Focus thread can't be alive at the start of new workflow.");
                        throw new Exception("Focus thread is still alive");
                    }
                    _thread = new Thread(FocusThreadProc);
                    _thread.Name = "Focus task";
                    _threadCycles = cycles;
                    _thread.Start();
                    LCLog.Debug("Initialize Focus Thread End");
                    break;

                case FunctionalTestType.Stages:
                    if (_thread == null)
                    {
                        _thread = new Thread(StagesThreadProc);
                        _thread.Name = "Stages task";
                        _thread.IsBackground = true;
                    }
                    if (_thread.IsAlive)
                    {
                        LCLog.Error("The Stages thread can't be alive at the start of new workflow.");
                        throw new Exception("Stages thread is still alive");
                    }
                    _thread = new Thread(StagesThreadProc);
                    _thread.Name = "Stages task";
                    _threadCycles = cycles;
                    _thread.Start();
                    LCLog.Debug("Initialize Stages Thread End");
                    break;
            }
            return true;
        }

        /// <summary>
        /// True before any workflow has started. It also stays false while the door monitor runs,
        /// because the monitor occupies the same `_thread` field.
        /// </summary>
        public bool IsWorkflowCompleted()
        {
            return _thread == null || !_thread.IsAlive;
        }

        /// <summary>
        /// Returns true without touching the monitor thread. Cancelling the door monitor is done by
        /// `StopMonitorWorkflow`.
        /// </summary>
        public bool StopMonitoring()
        {
            return true;
        }

        /// <summary>
        /// Passes only if every cycle both clamps and unclamps. An exception marks the test failed,
        /// and zero cycles leaves it passed.
        /// </summary>
        void ClampThreadProc()
        {
            LCLog.Debug("ClampThreadProc " + _thread.Name + ": Start...");
            try
            {

            // Set before the loop, so a caller polling mid-run sees true until a cycle fails.
            _threadSuccessfulCompleted = true;
            for (int i = 0; i < _threadCycles; i++)
            {
                bool r1 = true, r2 = true;
                if (!_clamp.Clamp(true))
                {
                    r1 = false;
                    LCLog.Error(string.Format("Failed Clamp Test - Unclamping on cycle : {0} of {1}", i, _threadCycles));
                }
                // The unclamp runs even when the clamp in the same cycle failed, so the mechanism
                // is not left clamped by a clamp failure.
                if (!_clamp.Unclamp(true))
                {
                    r2 = false;
                    LCLog.Error(string.Format("Failed Clamp Test - Unclamping on cycle : {0} of {1}", i, _threadCycles));
                }
                // Progress is reported before the failure check. The cycle that failed is
                // therefore still reported (as `i + 1`) before the loop stops.
                _calibratorModule.SendTestCycleChangeResult(i + 1);
                if (!r1 || !r2)
                {
                    _threadSuccessfulCompleted = false;
                    break;
                }
            }

            }
            catch (Exception ex)
            {
                LCLog.Error("Clamp Thread Exception: " + ex.Message, ex);
                _threadSuccessfulCompleted = false;
            }
            LCLog.Debug("ClampThreadProc " + _thread.Name + ": End.");
        }

        /// <summary>
        /// Each cycle visits every detected fiducial, records the circle centre found in its image
        /// and the bottom-magnet image Y of every magnet notch pair, and appends one CSV row. An
        /// uncalibrated system fails at once, before any motion.
        /// </summary>
        void StagesThreadProc()
        {
            _threadSuccessfulCompleted = true;
            LCLog.Debug("StagesThreadProc " + _thread.Name + ": Start...");

            if (!_insControl.SystemConfig.IsSystemCalibrated)
            {
                LCLog.Error("StagesThreadProc " + _thread.Name + ": Error: System is not calibrated");
                _threadSuccessfulCompleted = false;
                return;
            }

            // Homes the stage and clamps before the first cycle; the stage is homed again after
            // the loop, including after a failed cycle.
            _xyzStage.Home();
            _clamp.Clamp(true);

            string resultFile = System.IO.Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.LocalExperimentDataPath), "StageReliability_" + Utility.DateTimeToFileName(DateTimeOffset.Now, false) + ".csv");

            var startTime = DateTimeOffset.Now;

            bool first = true;

            for (int i = 0; i < _threadCycles; i++)
            {
                try
                {
                    List<double> xPositions = new List<double>();
                    List<double> yPositions = new List<double>();
                    List<double> zPositions = new List<double>();
                    // Each cycle starts from the safe position, so every fiducial approach repeats
                    // the same path.
                    _xyzStage.MoveToSafePosition();

                    foreach (DetectedFiducial fiducial in _insControl.SystemConfig.MgCore.DetectedFiducials)
                    {
                        _xyzStage.Move(_xyzStage.InstrumentPositionFromDevicePosition(fiducial.DetectedPosition.XYZ), XYZStageWaitType.MovementAndSettlingTime);
                        _focusMotor.Move(fiducial.DetectedPosition.Focus, FocusStageWaitType.NormalSettleTime);
                        var img = this.CaptureOneImage(fiducial.DetectedPosition.XYZ, fiducial.DetectedPosition.Focus, fiducial.DetectedExposureTime, fiducial.DetectedLightName);
                        // The expected circle diameter is the fiducial image width, with a 15%
                        // tolerance; the remaining arguments are passed unchanged to `FindCircle`.
                        var c = Circle.FindCircle(img, fiducial.ImageSize.Width, fiducial.ImageSize.Width * 0.15, false, false, 0.9, 0.15);
                        if (c != null && c.CenterPosition != null)
                        {
                            xPositions.Add(c.CenterPosition.X);
                            // The circle's image X goes to the X columns and its image Y to the Z
                            // columns. The Y columns come from the magnet pairs below.
                            zPositions.Add(c.CenterPosition.Y);
                        }
                        else
                        {
                            // A fiducial with no circle found writes -1 in both its columns, so
                            // every row keeps one column per fiducial and stays aligned with the
                            // header.
                            xPositions.Add(-1);
                            zPositions.Add(-1);
                        }
                    }

                    foreach (DetectedMagnetNotchPair pair in _insControl.SystemConfig.MgCore.DetectedMagnetNotchPairs)
                    {
                        var y = this._calibratorLx.GetBottomMagnetImageYInPlace(pair);
                        yPositions.Add(y);
                    }

                    // The header is written once, from the list sizes of the first cycle. For
                    // example, 2 fiducials and 3 magnet pairs give "Cycle,Time
                    // (s),X1,X2,Y1,Y2,Y3,Z1,Z2".
                    if (first)
                    {
                        string header = "Cycle,Time (s)";
                        for (int j = 0; j < xPositions.Count; j++) header += String.Format(",X{0}", j + 1);
                        for (int j = 0; j < yPositions.Count; j++) header += String.Format(",Y{0}", j + 1);
                        for (int j = 0; j < zPositions.Count; j++) header += String.Format(",Z{0}", j + 1);
                        header += "\n";
                        first = false;

                        File.AppendAllText(resultFile, header);
                    }

                    // Elapsed time is measured from just before the first cycle and rounded to
                    // whole seconds. The positions are also rounded to whole numbers by the "0"
                    // format.
                    string line = string.Format("{0},{1}", i + 1, (DateTimeOffset.Now - startTime).TotalSeconds.ToString("0"));
                    for (int j = 0; j < xPositions.Count; j++) line += "," + xPositions[j].ToString("0");
                    for (int j = 0; j < yPositions.Count; j++) line += "," + yPositions[j].ToString("0");
                    for (int j = 0; j < zPositions.Count; j++) line += "," + zPositions[j].ToString("0");
                    line += "\n";
                    File.AppendAllText(resultFile, line);
                    _calibratorModule.SendTestCycleChangeResult(i + 1);
                }
                catch (Exception ex)
                {
                    LCLog.Error(String.Format("Stages Thread Exception: Cycle: {0} Message: {1}", i + 1, ex.Message));
                    _threadSuccessfulCompleted = false;
                    break;
                }
            }

            _xyzStage.Home();

            LCLog.Debug("StagesThreadProc " + _thread.Name + ": End.");
        }

        /// <summary>
        /// First runs a coarse autofocus over the full range in 0.05 steps, then a fine search of
        /// ±0.1 in 0.01 steps around the coarse result, clamped to the motor limits. Each cycle
        /// starts from the opposite end of travel before the fine autofocus, so the logged F values
        /// show repeatability from both directions. The result is set to failed only when an exception ends the test.
        /// </summary>
        void FocusThreadProc()
        {
            LCLog.Debug("FocusThreadProc " + _thread.Name + ": Start...");
            try
            {

            // The configured fiducial exposure is only a starting point and is replaced by the
            // camera's auto-exposure result.
            double exposure = _insControl.SystemConfig.PeriscopeReticleConfig.FiducialDetectionExposureTime;
            string lightName = _insControl.SystemConfig.PeriscopeReticleConfig.FiducialDetectionLightSource;

            // Aims for an intensity of 45000 out of 65535 at the 99th percentile.
            exposure = GetBestExposureTime(lightName, exposure, 45000, 99);

            var initialParameters = new AutoFocusParameters()
            {
                LightName = lightName,
                ExposureTime = exposure,
                FocusMotorType = FocusMotorType.RightFocus,
                MinPosition = _focusMotor.LowerLimit,
                MaxPosition = _focusMotor.UpperLimit,
                StepSize = 0.05,
                WaitType = FocusStageWaitType.MovementAndSettlingTime
            };

            // The coarse pass runs once and only sets the centre of the fine window. Its position
            // is not written to the CSV.
            _calibratorLx.OnAutoFocus(initialParameters, out double focusPos, out LxImage focusedImage);

            var finalParameters = new AutoFocusParameters()
            {
                LightName = lightName,
                ExposureTime = exposure,
                FocusMotorType = FocusMotorType.RightFocus,
                MinPosition = Math.Max(_focusMotor.LowerLimit, focusPos - 0.1),
                MaxPosition = Math.Min(_focusMotor.UpperLimit, focusPos + 0.1),
                StepSize = 0.01,
                WaitType = FocusStageWaitType.MovementAndSettlingTime
            };

            string resultFile = System.IO.Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.LocalExperimentDataPath), "FocusReliability_" + Utility.DateTimeToFileName(DateTimeOffset.Now, false) + ".csv");

            // The header is written before the first cycle, so a run that throws during the first
            // cycle leaves a file with only this line.
            File.AppendAllText(resultFile, "Cycle,Time (s),F\n");

            _threadSuccessfulCompleted = true;

            DateTimeOffset start = DateTimeOffset.Now;

            for (int i = 0; i < _threadCycles; i++)
            {
                LCLog.Debug(string.Format("Focus Test Main Cycle:{0}", i + 1));

                // Even-numbered cycles (0, 2, …) start from the lower limit and odd-numbered
                // cycles from the upper limit.
                if (i % 2 == 0) _focusMotor.Move(_focusMotor.LowerLimit, FocusStageWaitType.NormalSettleTime);
                else _focusMotor.Move(_focusMotor.UpperLimit, FocusStageWaitType.NormalSettleTime);

                _calibratorLx.OnAutoFocus(finalParameters, out focusPos, out focusedImage);
                // Focus positions are written with three decimals (the "N3" format), and elapsed
                // time with whole seconds.
                File.AppendAllText(resultFile, string.Format("{0},{1},{2}\n", i + 1, (DateTimeOffset.Now - start).TotalSeconds.ToString("0"), focusPos.ToString("N3")));

                _calibratorModule.SendTestCycleChangeResult(i + 1);
            }

            }
            catch (Exception ex)
            {
                LCLog.Error("Focus Thread Exception: " + ex.Message, ex);
                _threadSuccessfulCompleted = false;
            }
            LCLog.Debug("FocusThreadProc " + _thread.Name + ": End.");
        }

        /// <summary>
        /// Runs until `_cts` is cancelled. The state read before the loop is the baseline, so the
        /// door position at start is not counted as a change.
        /// </summary>
        void DoorMonitorThreadProc()
        {
            LCLog.Debug("DoorMonitorThreadProc " + _thread.Name + ": Start...");
            var lastState = _doorLx.DoorState;
            _doorStateChanged = 0;
            while (!_cts.Token.IsCancellationRequested)
            {
                // Polls every 250 ms, so a door that changes and changes back between two polls is
                // not counted.
                Thread.Sleep(TimeSpan.FromMilliseconds(250));
                var state = _doorLx.DoorState;
                if (state != lastState)
                {
                    // Every differing reading counts once: open, then closed, then open again
                    // gives a count of 2. Each new count is sent to the calibrator module as it
                    // happens.
                    _doorStateChanged++;
                    _calibratorModule.SendMonitoringChangeResult(_doorStateChanged);
                    LCLog.Debug(string.Format("Door State Change: {0}, counter: {1}", _doorLx.DoorState, _doorStateChanged));
                }
                lastState = state;
            }
            LCLog.Debug("DoorMonitorThreadProc " + _thread.Name + ": End.");
        }

        /// <summary>
        /// Normalises the target to 16-bit full scale and lets the camera search for the exposure.
        /// For example, 45000 / 65535 ≈ 0.6867, so the accepted band is about 0.6798 to 0.6935. The
        /// light is on only while the search runs.
        /// </summary>
        double GetBestExposureTime(string light_name, double initial_exp, double target_intensity, double percentile)
        {
            _solmetoCamera.StartOneShotCaptureStream(CameraPixelType.Mono16);
            _lightsourceLx.TurnOn(light_name);
            var lower_bound = target_intensity / 65535.0 * 0.99;
            var higher_bound = target_intensity / 65535.0 * 1.01;

            // The initial exposure is truncated to an int for the camera call. The exposure
            // returned is the one recorded on the final image.
            var cali_img = _solmetoCamera.OneShotWithAutoExposure((int)initial_exp, percentile, lower_bound, higher_bound, int.MaxValue, CameraPixelType.Mono16);

            _lightsourceLx.TurnOff(light_name);
            _solmetoCamera.EndOneShotCaptureStream();

            return cali_img.ExposureTime;
        }

        /// <summary>
        /// Switches the light on only for the single shot. Returns null when the camera returns no
        /// image, and otherwise tags the image with the given stage and focus positions. The
        /// image's capture mode is copied from the imaging mode configured for that light.
        /// </summary>
        LxImage CaptureOneImage(Point3D xyzPos, double focusPos, double exposure, string light_name)
        {
            _lightsourceLx.TurnOn(light_name);
            var cameraImage = _solmetoCamera.OneShot((int)exposure, CameraPixelType.Mono16);
            _lightsourceLx.TurnOff(light_name);

            if (cameraImage != null)
            {
                return new LxImage(cameraImage, xyzPos, focusPos, false) { CaptureMode = _insControl.SystemConfig.Imaging.GetImageMode(light_name).Copy(false) };
            }
            else
            {
                return null;
            }
        }
    }
}
