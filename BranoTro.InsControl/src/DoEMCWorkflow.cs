/*
 * Runs a one-shot device check across the instrument's hardware, with each subsystem exercised on
 * its own thread. StartWorkflow starts threads for imaging, clamp, status LED, sensors and pump,
 * plus a TEC monitor when the core has thermal control. Each thread sets its own result flag to
 * true, under its own lock, only when every step succeeds. The caller polls IsWorkflowCompleted
 * with out parameters until it returns true; only then are the flags read and the all-movement
 * safe-move check turned back on. The TEC thread runs for as long as any other thread is alive.
 */
using BranoTro.SolmetoCamera;
using BranoTro.XYZStage;
using BranoTro.Focus;
using log4net;
using BranoTro.Common;
using BranoTro.Common.OS;
using System;
using System.Threading;
using System.Collections.Generic;
using BranoTro.TecanPump;
using System.IO;
using BrineTo.DataModel;
using BranoTro.DerivedDevices;
using BranoTro.ClampMotor;
using BranoTro.TecTemperature;
using System.Linq;

namespace BranoTro.InsControl
{
    /// <summary>
    /// The hardware handles are taken once in the constructor, so one instance can run the workflow
    /// repeatedly, but only after the previous run's threads have all ended.
    /// </summary>
    public class DoEMCWorkflow
    {
        private readonly ILog LCLog = LogManager.GetLogger("FunctModule");
        private IInstrumentControl _insControl = null;
        private SystemConfig _config = null;

        private IFocus _focusMotor = null;
        private IXYZStage _xyzStage = null;
        private ISolmetoCamera _solmetoCamera = null;
        private IStatusLED _statusLED = null;
        private IClamp _clamp = null;
        private IPump _pump = null;
        private ILightSourceLx _lightsourceLx = null;
        private ICartridgeLx _cartridgeLx = null;
        private IDoorLx _doorLx = null;
        private ITecTemperature _tecLx = null;

        private ILCDBacklight _lcdBacklight = null;

        /// <summary>
        /// Recreated on every StartWorkflow; a null reference means that thread has never run and
        /// counts as finished in the completion checks.
        /// </summary>
        private Thread _threadImage = null;
        private Thread _threadClamp = null;
        private Thread _threadStatusLED = null;
        private Thread _threadSensor = null;
        private Thread _threadPump = null;
        private Thread _threadTEC = null;
        /// <summary>
        /// One lock per result flag, because each flag is written by its worker thread and read by
        /// the caller's thread.
        /// </summary>
        private object _ImageResultLock = new object();
        private object _ClampResultLock = new object();
        private object _StatusLEDResultLock = new object();
        private object _SensorResultLock = new object();
        private object _PumpResultLock = new object();
        private object _TECResultLock = new object();
        /// <summary>
        /// Reset to false before each thread starts, so a thread that fails, returns early or
        /// throws leaves its flag false.
        /// </summary>
        private bool _threadImageResult;
        private bool _threadClampResult;
        private bool _threadStatusLEDResult;
        private bool _threadSensorResult;
        private bool _threadPumpResult;
        private bool _threadTECResult;

        /// <summary>
        /// Brightfield exposure is used for the Green capture and fluorescence exposure for the
        /// Blue and Yellow captures.
        /// </summary>
        private int _fluoroExposure = 0;
        private int _brightfieldExposure = 0;
        /// <summary>
        /// Set only when the core has thermal control; GetThermalEMCStatus reads it on the TEC
        /// thread to choose which temperature rule to apply.
        /// </summary>
        private TecEMCMode _tecEMCMode;
        private float _tempThreshold;

        private List<LxImage> _images = new List<LxImage>();

        /// <summary>
        /// Every device is resolved through a cast to the concrete InstrumentControl, so a
        /// different IInstrumentControl implementation makes the constructor throw
        /// InvalidCastException.
        /// </summary>
        public DoEMCWorkflow(IInstrumentControl control, CalibratorModule calibratorModule, CalibratorLx calibratorLx)
        {
            _insControl = control;
            _config = _insControl.SystemConfig;

            _focusMotor = ((InstrumentControl)_insControl).FocusControl.FocusMotor;
            _solmetoCamera = ((InstrumentControl)_insControl).CameraControl.SolmetoCamera;
            _pump = ((InstrumentControl)_insControl).PumpControl.Pump;
            _xyzStage = ((InstrumentControl)_insControl).XYZStageControl.XYZStage;
            _clamp = ((InstrumentControl)_insControl).ClampMotorControl.Clamp;
            _statusLED = ((InstrumentControl)_insControl).StatusLEDControl.StatusLed;
            _lcdBacklight = ((InstrumentControl)_insControl).LCDBacklightControl.LCDBacklight;
            _lightsourceLx = ((InstrumentControl)_insControl).LightSourceControl.LightSourceLx;
            _cartridgeLx = ((InstrumentControl)_insControl).CartridgeControl.CartridgeLx;
            _doorLx = ((InstrumentControl)_insControl).DoorControl.DoorLx;
            // The TEC handle comes from the TemperatureControl singleton rather than from the
            // passed control object.
            _tecLx = TemperatureControl.MyControl.TecTemperature;

            // Exposure times from the config are truncated to int before being passed to OneShot.
            _brightfieldExposure = (int)_config.PeriscopeReticleConfig.FiducialDetectionExposureTime;
            _fluoroExposure = (int)_config.BottomReticleConfig.FiducialDetectionExposureTime;
        }

        /// <summary>
        /// Starts all worker threads without waiting for them and returns at once; progress is
        /// observed through IsWorkflowCompleted. Returns false only when thermal control is
        /// configured but the TEC is not initialized, and by then the five other threads are
        /// already running.
        /// </summary>
        public bool StartWorkflow(TecEMCMode tecEMCMode, float tempThreshold)
        {
            // Refuses to overlap runs, because the threads share the same hardware and the same
            // result fields.
            if (!IsWorkflowCompleted())
            {
                throw new Exception("Can't start another workflow unless the previous workflow is completed.");
            }

            // Safe-move checks stay disabled for the whole run and are re-enabled only by the
            // IsWorkflowCompleted overload that reports results.
            _insControl.EnableSafeMoveCheck(SafeMoveType.AllMovement, false);
            //Initialize Threads
            LCLog.Debug($" Initialize Threads");

            if (_threadImage == null)
            {
                _threadImage = new Thread(ImagingThreadProc);
                _threadImage.Name = "Image task";
                _threadImage.IsBackground = true;
            }
            if (_threadImage.IsAlive)
            {
                LCLog.Error("The imaging thread can't be alive at the start of new scan.");
                throw new Exception("Imaging thread is still alive");
            }

            // A new Thread is created each time because a .NET Thread object cannot be started
            // twice.
            _threadImage = new Thread(ImagingThreadProc);
            _threadImageResult = false;
            _threadImage.Start();

            LCLog.Info($" Initialize Clamp Thread");

            if (_threadClamp == null)
            {
                _threadClamp = new Thread(ClampThreadProc);
                _threadClamp.Name = "Clamp tasks";
                _threadClamp.IsBackground = true;
            }

            if (_threadClamp.IsAlive)
            {
                LCLog.Error("The clamp thread can't be alive at the start of new workflow.");
                throw new Exception("Clamp thread is still alive");
            }
            _threadClamp = new Thread(ClampThreadProc);
            _threadClampResult = false;
            _threadClamp.Start();

            LCLog.Debug($" Initialize Status LEDs Thread");

            if (_threadStatusLED == null)
            {
                _threadStatusLED = new Thread(StatusLEDThreadProc);
                _threadStatusLED.Name = "StatusLED Task";
                _threadStatusLED.IsBackground = true;
            }

            if (_threadStatusLED.IsAlive)
            {
                LCLog.Error("The Status LED thread can't be alive at the start of new workflow.");
                throw new Exception("Status LED thread is still alive");
            }
            _threadStatusLED = new Thread(StatusLEDThreadProc);
            _threadStatusLED.Name = "StatusLED Task";
            _threadStatusLEDResult = false;
            _threadStatusLED.Start();

            LCLog.Debug($" Initialize Sensor Thread");

            if (_threadSensor == null)
            {
                _threadSensor = new Thread(SensorThreadProc);
                _threadSensor.Name = "Sensor task";
                _threadSensor.IsBackground = true;
            }

            if (_threadSensor.IsAlive)
            {
                LCLog.Error("The Sensor thread can't be alive at the start of new workflow.");
                throw new Exception("Sensor thread is still alive");
            }
            _threadSensor = new Thread(SensorThreadProc);
            _threadSensorResult = false;
            _threadSensor.Start();

            LCLog.Debug($" Initialize Pump Thread");
            if (_threadPump == null)
            {
                _threadPump = new Thread(PumpThreadProc);
                _threadPump.Name = "Pump task";
                _threadPump.IsBackground = true;
            }

            if (_threadPump.IsAlive)
            {
                LCLog.Error("The Pump thread can't be alive at the start of new workflow.");
                throw new Exception("Pump thread is still alive");
            }
            _threadPump = new Thread(PumpThreadProc);
            _threadPumpResult = false;
            _threadPump.Start();

            // The TEC mode and threshold are stored before the initialization check, so
            // GetThermalEMCStatus sees the values of the current run.
            if (_config.MgCore.HasThermalControl)
            {
                _tecEMCMode = tecEMCMode;
                _tempThreshold = tempThreshold;

                // Returning here means no TEC thread starts, so TECResult stays false for this
                // run.
                if (!_tecLx.IsInitialized)
                {
                    LCLog.Error("TEC not initialized, TEC thread cannot be started.");
                    return false;
                }

                LCLog.Debug($" Initialize TEC Thread");
                if (_threadTEC == null)
                {
                    _threadTEC = new Thread(TECThreadProc);
                    _threadTEC.Name = "Tec task";
                    _threadTEC.IsBackground = true;
                }

                if (_threadTEC.IsAlive)
                {
                    LCLog.Error("The TEC thread can't be alive at the start of new workflow.");
                    throw new Exception("TEC thread is still alive");
                }
                _threadTEC = new Thread(TECThreadProc);
                _threadTEC.Name = "Tec Task";
                _threadTECResult = false;
                _threadTEC.Start();
            }

            LCLog.Debug("CalibratorLx Initialize Threads End");
            return true;
        }

        /// <summary>
        /// Used as a start guard: true when no thread exists or none is alive. It does not touch
        /// the safe-move setting.
        /// </summary>
        private bool IsWorkflowCompleted()
        {
            if (_threadImage != null && _threadImage.IsAlive)
                return false;
            if (_threadClamp != null && _threadClamp.IsAlive)
                return false;
            if (_threadSensor != null && _threadSensor.IsAlive)
                return false;
            if (_threadPump != null && _threadPump.IsAlive)
                return false;
            if (_threadStatusLED != null && _threadStatusLED.IsAlive)
                return false;
            if (_threadTEC != null && _threadTEC.IsAlive)
                return false;

            return true;
        }

        /// <summary>
        /// Reports false with all outputs false while any thread is alive. Once all have ended it
        /// copies the six flags and re-enables all safe-move checks, so every call that returns
        /// true re-enables them again.
        /// </summary>
        public bool IsWorkflowCompleted(out bool ImageResult, out bool ClampResult, out bool StatusLEDResult, out bool SensorResult, out bool PumpResult, out bool TECResult)
        {
            ImageResult = false;
            ClampResult = false;
            StatusLEDResult = false;
            SensorResult = false;
            PumpResult = false;
            TECResult = false;

            if (_threadImage != null && _threadImage.IsAlive)
                return false;
            if (_threadClamp != null && _threadClamp.IsAlive)
                return false;
            if (_threadSensor != null && _threadSensor.IsAlive)
                return false;
            if (_threadPump != null && _threadPump.IsAlive)
                return false;
            if (_threadStatusLED != null && _threadStatusLED.IsAlive)
                return false;
            if (_threadTEC != null && _threadTEC.IsAlive)
                return false;

            // Reads happen only after every thread has ended, and the locks match the ones used by
            // the writers.
            lock (_ImageResultLock)
            {
                ImageResult = _threadImageResult;
            }
            lock (_ClampResultLock)
            {
                ClampResult = _threadClampResult;
            }
            lock (_StatusLEDResultLock)
            {
                StatusLEDResult = _threadStatusLEDResult;
            }
            lock (_SensorResultLock)
            {
                SensorResult = _threadSensorResult;
            }
            lock (_PumpResultLock)
            {
                PumpResult = _threadPumpResult;
            }
            lock (_TECResultLock)
            {
                TECResult = _threadTECResult;
            }

            _insControl.EnableSafeMoveCheck(SafeMoveType.AllMovement, true);

            return true;
        }

        #region Image Thread

        /// <summary>
        /// Approaches the fiducial from a point offset by one unit on each axis, so the following
        /// MoveToFiducialPosition ends with a short final move. Example: axis position (10, 20, 5)
        /// becomes (11, 21, 6).
        /// </summary>
        private bool MoveToNearFiducialPosition()
        {
            // Uses only the first detected fiducial; an empty list throws here, and
            // ImagingThreadProc catches it as a failure.
            var fiducialPosition = _config.MgCore.DetectedFiducials[0].DetectedPosition;
            var fiducialFocus = _config.MgCore.DetectedFiducials[0].DetectedPosition.Focus + 0.1;//添加额外0.1mm的偏移量

            //此处的XYZ坐标为星镜曝光坐标位置，相对于里侧的荧光调焦会有偏移。
            var fiducialXYZ = fiducialPosition.XYZ;
            //转换为星镜的XYZ坐标
            var fiducialAxisXYZ = _config.XYZStage.DevicePositionToAxisPosition(fiducialXYZ);
            var axisOffset = new Point3D(1, 1, 1);
            var NearFiducialAxisXYZ = new Point3D(fiducialAxisXYZ.X + axisOffset.X, fiducialAxisXYZ.Y + axisOffset.Y, fiducialAxisXYZ.Z + axisOffset.Z);

            LCLog.Debug($"Move to near the core module fiducial {NearFiducialAxisXYZ}");
            // Focus moves before the stage, and the stage move is still attempted when the focus
            // move fails; both must succeed for a true result.
            bool focusResult = _focusMotor.Move(fiducialFocus);
            if (!focusResult)
                LCLog.Error("Move to near fiducial focus position failed");

            bool stageResult = _xyzStage.Move(NearFiducialAxisXYZ);
            if (!stageResult)
                LCLog.Error("Move to near the core module fiducial XYZ position failed");

            return focusResult && stageResult;
        }

        /// <summary>
        /// Same conversion as the near move but without the focus and axis offsets, so this is the
        /// position the images are taken at.
        /// </summary>
        private bool MoveToFiducialPosition()
        {
            var fiducialPosition = _config.MgCore.DetectedFiducials[0].DetectedPosition;
            var fiducialFocus = _config.MgCore.DetectedFiducials[0].DetectedPosition.Focus;
            var fiducialXYZ = fiducialPosition.XYZ;
            var fiducialAxisXYZ = _config.XYZStage.DevicePositionToAxisPosition(fiducialXYZ);

            LCLog.Debug($"Move to Core Module Fiducial {fiducialAxisXYZ}");

            bool focusResult = _focusMotor.Move(fiducialFocus);
            if (!focusResult)
                LCLog.Error("Move to the core module fiducial focus position failed");

            bool stageResult = _xyzStage.Move(fiducialAxisXYZ);
            if (!stageResult)
                LCLog.Error("Move to the core module fiducial XYZ position failed");

            return focusResult && stageResult;
        }

        /// <summary>
        /// Only the camera result decides the return value; LED switching failures are logged but
        /// do not fail the capture.
        /// </summary>
        private bool CaptureImage(string LightName, int exposure, string Prefix = "")
        {
            bool result = false;

            // All LEDs are switched off before and after the shot, so each image is lit only by
            // the named LED and nothing stays lit afterwards.
            if (!_lightsourceLx.TurnAllOff())
                LCLog.Error($"Failed to turn off all LEDs");

            if (!_lightsourceLx.TurnOn(LightName))
                LCLog.Error($"Failed to turn on {LightName} LED");

            var image = _solmetoCamera.OneShot(exposure);

            if (!_lightsourceLx.TurnAllOff())
                LCLog.Error($"Failed to turn off {LightName} LED");

            //Check OneShot result
            if (image != null)
            {
                // The file goes into the log directory as Prefix, light name and a millisecond
                // timestamp, for example "Green" followed by
                // year_month_day'T'hour_minute_second_millisecond and ".png".
                image.ImageFilename = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.LOG_PATH), Prefix + LightName+ DateTime.Now.ToString("yyyy_MM_dd'T'HH_mm_ss_fff") +".png");
                image.SaveImageData();
                LCLog.Debug($"Image File {image.ImageFilename}");
                result = true;
            }
            else
            {
                LCLog.Error($"Image Capture Failed for {LightName} LED");
                result = false;
            }
            return result;
        }

        /// <summary>
        /// The result is set only if both moves and all three captures succeed. The capture stream
        /// is ended on both the normal path and the exception path.
        /// </summary>
        private void ImagingThreadProc()
        {
            LCLog.Debug($"ImagingThreadProc {_threadImage.Name}: Start...");
            try
            {
                // OneShot calls in CaptureImage depend on this stream being open, which is why it
                // is started before any move.
                _solmetoCamera.StartOneShotCaptureStream();

                if (!MoveToNearFiducialPosition())
                {
                    LCLog.Error("Move to Near Fiducial Position Failed");
                }
                else
                {
                    LCLog.Debug($"ImagingThreadProc: Moved Near Fiducial");
                    if (!MoveToFiducialPosition())
                    {
                        LCLog.Error("Move to Fiducial Position Failed");
                    }
                    else
                    {
                        LCLog.Debug($"ImagingThreadProc: Moved To Fiducial");

                        // Uses a non-short-circuit & so all three colors are captured and saved
                        // even when an earlier one fails.
                        bool imagesCaptured = CaptureImage("Green", _brightfieldExposure) & CaptureImage("Blue", _fluoroExposure) & CaptureImage("Yellow", _fluoroExposure);
                        LCLog.Debug($"ImagingThreadProc: Images Taken");

                        if (!imagesCaptured)
                        {
                            LCLog.Error("Imaging Fiducial Failed");
                        }
                        else
                        {
                            lock (_ImageResultLock)
                            {
                                _threadImageResult = true;
                            }
                        }
                    }
                }
                _solmetoCamera.EndOneShotCaptureStream();
            }
            catch (Exception ex)
            {
                LCLog.Error($"Imaging Thread Exception: {ex.Message}", ex);
                _solmetoCamera.EndOneShotCaptureStream();
            }
            LCLog.Debug($"ImagingThreadProc {_threadImage.Name}: End.");
        }

        #endregion Image Thread

        /// <summary>
        /// Releases and then re-closes the clamp to prove the motor moves both ways, with the
        /// clamp-specific safe-move check disabled while it runs.
        /// </summary>
        private void ClampThreadProc()
        {
            LCLog.Debug($"ClampThreadProc {_threadClamp.Name}: Start...");

            try
            {
                //Unclamp
                _insControl.EnableSafeMoveCheck(SafeMoveType.ClampMotorMovement, false);
                // Unclamp failure returns before Clamp is tried, leaving the clamp open and the
                // result false.
                if (!_clamp.Unclamp(false))
                {
                    LCLog.Error("Unclamp Failed");
                    return;
                }
                // Short pause before reading the clamp sensors, so the logged IsClamped and
                // IsUnclamped reflect the state after the unclamp.
                System.Threading.Thread.Sleep(100);
                LCLog.Debug($"IsClamped: {_clamp.IsClamped}");
                LCLog.Debug($"IsUnclamped: {_clamp.IsUnclamped}");

                //Clamp
                if (!_clamp.Clamp(true))
                {
                    LCLog.Error("Clamp Failed");
                    return;
                }
                // Set only after both directions succeed.
                lock (_ClampResultLock)
                {
                    _threadClampResult = true;
                }
            }
            catch (Exception ex)
            {
                LCLog.Error($"Clamp Thread Exception: {ex.Message}", ex);
            }

            _insControl.EnableSafeMoveCheck(SafeMoveType.ClampMotorMovement, true);

            LCLog.Debug($"ClampThreadProc {_threadClamp.Name}: End.");
        }

        /// <summary>
        /// Cycles the status LED through three colors and sets the LCD backlight; the result
        /// depends only on whether the backlight call succeeded.
        /// </summary>
        private void StatusLEDThreadProc()
        {
            LCLog.Debug($"StatusLEDThreadProc {_threadStatusLED.Name}: Start...");

            // Called before the try block, so an exception from SetBrightness ends the thread
            // without the catch logging it.
            bool lcdBrightnessSet = _lcdBacklight.SetBrightness(90);
            try
            {
                // Runs a single pass, about 1.5 seconds at 500 ms per color.
                for (int ii = 0; ii < 1; ii++)
                {
                    _statusLED.SetRGBValue(255, 0, 0);//红色
                    LCLog.Debug($"Red light {ii}");
                    Thread.Sleep(500);
                    _statusLED.SetRGBValue(0, 255, 0);//蓝色
                    LCLog.Debug($"Blue light");
                    Thread.Sleep(500);
                    _statusLED.SetRGBValue(0, 0, 255);//绿色
                    LCLog.Debug($"Green light");
                    Thread.Sleep(500);
                }

                //reset to all off
                _statusLED.SetRGBValue(0, 0, 0);

                if (!lcdBrightnessSet)
                {
                    LCLog.Debug("Failed to set LCD backlight brightness");
                }
                else
                {
                    lock (_StatusLEDResultLock)
                    {
                        _threadStatusLEDResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LCLog.Error($"StatusLEDs Exception: {ex.Message}", ex);
            }

            LCLog.Debug($"StatusLEDThreadProc {_threadStatusLED.Name}: End.");
        }

        /// <summary>
        /// Homes both syringes to 0 and then moves them to 50.0, waiting for readiness after each
        /// step. Returns false if any position command failed; the readiness waits do not affect
        /// the result.
        /// </summary>
        private bool EMCPumpHome()
        {
            bool success = true;

            LCLog.Info("Pump Homing ...");

            //Set home position as bypass valve position
            _pump.SetValvePositionInput(0);

            // Sets a high top speed on both syringes so the homing moves finish quickly.
            _pump.SetTopSpeedULPerMin(1, 10000);
            _pump.SetTopSpeedULPerMin(2, 10000);
            Thread.Sleep(10);
            //Initialize carrier position of pump
            success &= _pump.SetPosition(1, 0);
            // Both syringes receive the command before either wait, so they move at the same time.
            success &= _pump.SetPosition(2, 0);

            // Evaluates to 3,010,000, given to WaitUntilReady for each syringe.
            const int TIMEOUT = 3000 * 1000 + 10000;
            _pump.WaitUntilReady(1, TIMEOUT);
            _pump.WaitUntilReady(2, TIMEOUT);

            //Go to 50ul position and wait pump ready
            success &= _pump.SetPositionUL(1, 50.0);
            // Moving to 50.0 leaves room for the 10.0 aspirated in PumpThreadProc.
            success &= _pump.SetPositionUL(2, 50.0);

            _pump.WaitUntilReady(1, TIMEOUT);
            _pump.WaitUntilReady(2, TIMEOUT);

            LCLog.Info("Pump Home Finished");
            // Later failures cannot be hidden by earlier successes, because success is combined
            // with &=.
            return success;
        }

        /// <summary>
        /// Homes the pump, lowers the top speed, aspirates 10.0 on each syringe and then switches
        /// both valves to bypass. Each stage runs only if the previous one succeeded, and the
        /// result flag is set only when all of them pass.
        /// </summary>
        private void PumpThreadProc()
        {
            LCLog.Debug($"PumpThreadProc {_threadPump.Name}: Start...");
            bool success = false;
            try
            {
                //Pump Home
                success = EMCPumpHome();
                if (!success)
                {
                    LCLog.Error("Pump Home Failed");
                }
                else
                {
                    //Set top speeds for syringes
                    success &= _pump.SetTopSpeedULPerMin(1, 5000.0);
                    // Top speed is lowered from the 10000 used for homing to 5000 for the aspirate
                    // step.
                    success &= _pump.SetTopSpeedULPerMin(2, 5000.0);

                    double volume = 10.0;
                    success &= _pump.Aspirate(1, volume);
                    success &= _pump.Aspirate(2, volume);

                    if (!success)
                    {
                        LCLog.Error("Failed to Aspirate Pumps");
                    }
                    else
                    {
                        // Reached only if both aspirates succeeded.
                        success &= _pump.SetValvePositionBypass(1);
                        success &= _pump.SetValvePositionBypass(2);

                        if (!success)
                        {
                            LCLog.Error("Failed to change to bypass mode");
                        }
                        else
                        {
                            lock (_PumpResultLock)
                            {
                                _threadPumpResult = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LCLog.Error($"Pump Exception: {ex.Message}", ex);
            }

            LCLog.Debug($"PumpThreadProc {_threadPump.Name}: End.");
        }

        /// <summary>
        /// Samples the cartridge and door states once, then rechecks them once a second for five
        /// seconds. Any change ends the thread early with a false result, so success means both
        /// states stayed stable for the whole window.
        /// </summary>
        private void SensorThreadProc()
        {
            LCLog.Debug($"SensorThreadProc {_threadSensor.Name}: Start...");
            try
            {
                // The first readings are the reference; a changed state, not any particular state,
                // counts as failure.
                CartridgeState cartridgeState = _cartridgeLx.CartridgeState;
                DoorState doorState = _doorLx.DoorState;
                LCLog.Debug($"Cartridge State - {cartridgeState.ToString()}");
                LCLog.Debug($"Door State - {doorState.ToString()}");

                // Five one-second waits give about five seconds of monitoring, running alongside
                // the other threads.
                for (int ii = 0; ii < 5; ii++)
                {

                    Thread.Sleep(1000);
                    var currCartridgeState = _cartridgeLx.CartridgeState;
                    if (currCartridgeState != cartridgeState)
                    {
                        LCLog.Error($"Cartridge state unexpectedly changed - {cartridgeState.ToString()} -> {_cartridgeLx.CartridgeState.ToString()}");
                        cartridgeState = _cartridgeLx.CartridgeState;
                        // Returning inside try still runs the finally block, so the end message is
                        // logged on early exit too.
                        return;
                    }
                    LCLog.Debug($"Cartridge State - {cartridgeState.ToString()}");

                    var currDoorState = _doorLx.DoorState;
                    if (currDoorState != doorState)
                    {
                        LCLog.Error($"Door state unexpectedly changed - {doorState.ToString()} -> {_doorLx.DoorState.ToString()}");
                        doorState = _doorLx.DoorState;
                        return;
                    }
                    LCLog.Debug($"Door State - {doorState.ToString()}");
                }

                lock (_SensorResultLock)
                {
                    _threadSensorResult = true;
                }
            }
            catch (Exception ex)
            {
                LCLog.Error($"SensorThread Exception: {ex.Message}", ex);
            }
            finally
            {
                LCLog.Debug($"SensorThreadProc {_threadSensor.Name}: End.");
            }
        }

        /// <summary>
        /// Polls every TEC device every 200 ms for as long as any other workflow thread is alive. A
        /// single failed poll on any device makes the result false for the run.
        /// </summary>
        private void TECThreadProc()
        {
            LCLog.Debug($"TECThreadProc {_threadTEC.Name}: Start...");

            // Checked again here because the TEC can change state between StartWorkflow and the
            // start of this thread; if it is not initialized the thread only logs start and end.
            if (_tecLx.IsInitialized)
            {
                try
                {
                    var coreConfig = _insControl.SystemConfig.MgCore.InstalledCoreConfig;
                    var devices = new Dictionary<string, TemperatureControlDevice>();
                    // The main device is always polled; the air-conditioning device is added only
                    // when it is configured.
                    devices.Add("Main", coreConfig.ThermalControlUnit.MainControlDevice);

                    if (coreConfig.ThermalControlUnit.AirCondControlDevice != null)
                        devices.Add("AirCond", coreConfig.ThermalControlUnit.AirCondControlDevice);

                    bool successStatus = true;
                    // This thread does not include itself in the wait. If all other threads have
                    // already ended, the loop body never runs and the result is true without any
                    // poll.
                    while (_threadImage != null && _threadImage.IsAlive || _threadClamp != null && _threadClamp.IsAlive || 
                        _threadSensor != null && _threadSensor.IsAlive || _threadPump != null && _threadPump.IsAlive || _threadStatusLED != null && _threadStatusLED.IsAlive)
                    {
                        foreach (var device in devices)
                        {
                            successStatus &= GetThermalEMCStatus(device.Key, device.Value);
                        }

                        Thread.Sleep(200);
                    }

                    // successStatus starts true and is combined with &= on every poll, so it stays
                    // true only if every poll of every device passed.
                    if (successStatus)
                    {
                        lock (_TECResultLock)
                        {
                            _threadTECResult = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LCLog.Error($"TEC Exception: {ex.Message}", ex);
                }
            }

            LCLog.Debug($"TECThreadProc {_threadTEC.Name}: End.");
        }

        /// <summary>
        /// Logs a status snapshot for one device and fails on three conditions: a non-zero error
        /// code, any heatsink temperature of 55 or more, or a channel temperature that does not fit
        /// the mode's rule.
        /// </summary>
        private bool GetThermalEMCStatus(string deviceName, TemperatureControlDevice device)
        {
            bool success = true;
            var deviceData = _tecLx.GetCurrentStatus(device);
            LCLog.Debug($"{deviceName} TEC Device Status - Status: {deviceData.DeviceStatus} Message: {deviceData.DeviceStatusString}");
            LCLog.Debug($"{deviceName} TEC Fan Speed:{deviceData.FanSpeed}  - OutputStageEnableStatus: {string.Join(", ", deviceData.OutputStageEnableStatus)}");
            // Power per channel is current times voltage, for example currents [1.5, 2] and
            // voltages [4, 3] give [6, 6] with a total of 12. Zip stops at the shorter array.
            var outputPower = deviceData.OutputCurrent.Zip(deviceData.OutputVoltage, (c, v) => c * v).ToArray();
            LCLog.Debug($"{deviceName} TEC Power output:{string.Join(", ", outputPower)}  - Total: {outputPower.Sum()}");

            // Any non-zero code fails the poll, whatever the temperatures are.
            if (deviceData.ErrorCode != 0)
            {
                LCLog.Error($"{deviceName} TEC Error - Number: {deviceData.ErrorCode} Message: {deviceData.ErrorMessage}");
                success = false;
            }

            // Fails when any heatsink reading is 55 or higher, including channels the device does
            // not control.
            if (deviceData.SinkTemperature.Any(t => t >= 55))
            {
                LCLog.Error($"{deviceName} TEC Heatsink temperature is too high: " + string.Join(", ", deviceData.SinkTemperature));
                success = false;
            }

            var expectedTemp = deviceData.TargetObjectTemperature;
            var currTemp = deviceData.ObjectTemperature;
            LCLog.Debug($"{deviceName} TEC Current Temp: " + string.Join(",", currTemp));
            // Absolute distance from the target per channel, for example current 24.0 and target
            // 25.0 give 1.0.
            var tempDiff = currTemp.Zip(expectedTemp, (c, t) => Math.Abs(c - t)).ToArray();

            // In BeforeReachSetPoint, each controlled channel must be within the threshold. With
            // threshold 2 and a difference of 1.0 the channel passes; a difference of exactly 2
            // fails, because the comparison is strict.
            if (_tecEMCMode == TecEMCMode.BeforeReachSetPoint)
            {
                foreach (var c in device.Channels)
                {
                    // Channel numbers are 1-based, so channel 1 reads tempDiff[0]. A channel
                    // number larger than the array throws, and TECThreadProc catches it as a
                    // failure.
                    success &= tempDiff[c - 1] < _tempThreshold;
                }

                if (!success)
                    LCLog.Error($"{deviceName} TEC Temperature outside expected range. Curr Temp: [" + string.Join(", ", currTemp) + "]; Expected temp: [" + string.Join(", ", expectedTemp) + "]");
            }
            else if (_tecEMCMode == TecEMCMode.AfterReachSetPoint)
            {
                // In AfterReachSetPoint the rule is reversed: each controlled channel must still
                // be more than the threshold away from its target, so a channel that has reached
                // the set point fails.
                foreach (var c in device.Channels)
                {
                    success &= tempDiff[c - 1] > _tempThreshold;
                }

                if (!success)
                    LCLog.Error($"{deviceName} TEC unexpectedly reached set point. Curr Temp: [" + string.Join(", ", currTemp) + "]; Set point: [" + string.Join(", ", expectedTemp) + "]");
            }
            // Returns the combined result of the error-code, heatsink and temperature checks;
            // TECThreadProc folds it into its running status.
            return success;
        }
    }
}
