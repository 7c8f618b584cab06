/*
 * Drives a single-axis focus stage through a PMD motion library, reached over a serial port at
 * 57600 baud, then a multi-drop peripheral at address 0, then a CANopen motor device and its first
 * axis. SetModuleData must run first, because the COM port, limits, speed, acceleration and wait
 * thresholds all come from the module data. Initialize then opens a port, scanning free ports if
 * allowed, validates the link, enables the stage and claims the port in the shared usage table.
 * Home drives the axis onto its home switch and zeroes both the controller position and the
 * tracked position. Moves convert millimetres to encoder counts and run a point-to-point profile
 * under a shared lock, and Close releases the handles in reverse order.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using PMDLibrary.PMD;
using log4net;
using BrineTo.DataModel;
using BranoTro.MessagingInterfaces;
using System.Security.AccessControl;

namespace BranoTro.Focus
{
    /// <summary>
    /// Positions are in millimetres; the class keeps its own last completed target in _currPosition
    /// rather than reading it back from the axis, so relative moves depend on that value staying in
    /// step with the hardware.
    /// </summary>
    public class DmcmMotor : IFocus, IDeviceInfo
    {
        /// <summary>
        /// Set by SetModuleData; COMPort, Initialize and every move dereference it, so calling them
        /// first throws a NullReferenceException.
        /// </summary>
        private FocusModuleData _focusData = null;
        private IInstrumentControl _insControl = null;
        private bool _isInitialized = false;
        private bool _isConnected = false;
        private const int command_response_tmout_ms = 2000;
        private PMDPeripheral _serialPeripheral;
        private PMDPeripheral _multiDropPeripheral;
        private PMDDevice _device1;
        private PMDAxis _Axis1;
        /// <summary>
        /// Encoder counts per millimetre used by every conversion below; 0.5 mm becomes 0.5 *
        /// 200000 = 100000 counts.
        /// </summary>
        private const uint _EncRes = 200000;
        /// <summary>
        /// A move is refused unless the axis's active operating mode is numerically at least this
        /// value.
        /// </summary>
        private const ushort MinMoveOperatingMode = 0x0027;
        /// <summary>
        /// Last target that completed, in mm; a successful home sets it to 0 and relative moves add
        /// to it.
        /// </summary>
        private double _currPosition = 0.0;
        private double _upperLimit = 0.0;
        private double _lowerLimit = 0.0;
        /// <summary>
        /// Held for the whole of a move, including its wait, and by IsMoveCompleted, so status
        /// reads cannot interleave with a move in progress.
        /// </summary>
        private object _objLock = new object();
        private readonly ILog LCLog = LogManager.GetLogger("HdwDev");

        /// <summary>
        /// Only the instrument control is taken here; limits and motion parameters arrive later
        /// through SetModuleData.
        /// </summary>
        public DmcmMotor(BaseCommandProcessor control)
        {
            _isConnected = false;
            _isInitialized = false;
            _currPosition = 0.0;
            NominalFocus = 0.0;
            _insControl = control.InstrumentControl;
        }

        /// <summary>
        /// Releases the PMD handles if the owner never called Close; Close ignores handles that are
        /// already null.
        /// </summary>
        ~DmcmMotor()
        {
            Close();
        }

        #region function

        // Implementation of Focus.IFocus.
        public bool IsInitialized
        {
            get { return _isInitialized; }
        }

        /// <summary>
        /// Reads and writes the module data itself, so a port found by Initialize is stored in the
        /// same object that the config save follows.
        /// </summary>
        public string COMPort
        {
            get => _focusData.COMPort;
            set => _focusData.COMPort = value;
        }

        public double CurrPosition
        {
            get { return _currPosition; }
        }

        /// <summary>
        /// Snapshot taken in SetModuleData; moves check the module data's own limits, so later
        /// edits to the module data affect moves but not this property.
        /// </summary>
        public double UpperLimit
        {
            get { return _upperLimit; }
        }

        public double LowerLimit
        {
            get { return _lowerLimit; }
        }

        public double Speed
        { get; set; }

        public double Acceleration
        { get; set; }

        public double NominalFocus { get; set; }

        /// <summary>
        /// Keeps the reference and copies limits and motion parameters out of it; must run before
        /// Initialize.
        /// </summary>
        public void SetModuleData(BrineTo.DataModel.FocusModuleData moduleData)
        {
            _focusData = moduleData;
            _upperLimit = _focusData.UpperLimit;
            _lowerLimit = _focusData.LowerLimit;
            Speed = _focusData.Speed;
            Acceleration = _focusData.Acceleration;
        }

        /// <summary>
        /// Returns true or throws a BranoTroException: a validation or enable failure with no
        /// exception still ends in the throw after the try block.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                // When scanning is allowed, a failure on the configured port is stored instead of
                // thrown so the free ports can still be tried; without scanning it is rethrown at
                // once.
                bool scan_comport = _insControl.ScanComPort();
                Exception except = null;
                string detected_COM = null;
                try
                {
                    LCLog.Debug($"Initialize Default {COMPort} ...");
                    _isConnected = InitializeCOM(COMPort, scan_comport);
                }
                catch (Exception e)
                {
                    if (scan_comport)
                    {
                        except = e;
                    }
                    else
                    {
                        throw;
                    }
                }
                finally
                {
                    // A failed attempt can leave some PMD objects open; closing them and pausing
                    // 200 ms releases the port before the next attempt.
                    if (!_isConnected)
                    {
                        Close();
                        Thread.Sleep(200);
                    }
                }

                if (!_isConnected & scan_comport)
                {
                    // Ports whose usage value is the empty string count as unclaimed; the
                    // configured port is skipped because it was already tried. Exceptions from
                    // these candidates are swallowed, so only the configured port's exception can
                    // surface.
                    foreach (var v in _insControl.SerialPortsUsage.Where(x => x.Value == ""))
                    {
                        if (v.Key == COMPort)
                            continue;
                        try
                        {
                            LCLog.Debug($"Try other comport {v.Key} ...");
                            _isConnected = InitializeCOM(v.Key, scan_comport);
                        }
                        catch { }
                        finally
                        {
                            if (!_isConnected)
                            {
                                Close();
                                Thread.Sleep(200);
                            }
                        }
                        if (_isConnected)
                        {
                            // Kept aside so the config changes only if this port also passes
                            // validation and enabling.
                            detected_COM = v.Key;
                            break;
                        }
                    }
                }

                if (_isConnected)
                {
                    // Try to initialize the focus one 10 times.
                    if (ValidateConnection(10))
                    {
                        // EnableStage reports true whenever the axis is open and connected; it
                        // does not read the resulting mode back.
                        _isInitialized = EnableStage(true);
                    }

                    // we can tolerate the unmatched Com-port as long as the ValidateConnection is okay.
                    if (_isInitialized && !string.IsNullOrEmpty(detected_COM))
                    {
                        COMPort = detected_COM;
                        _insControl.SaveSystemConfig(false, "", false);
                    }
                }

                if (_isInitialized)
                {
                    // Claims the port in the shared table so other devices scanning for free ports
                    // skip it.
                    _insControl.SerialPortsUsage[COMPort] = ApiConstants.apiKeys[ParamsId.Focus_COMPort];
                }
                else
                {
                    // No port worked after a scan: the configured port's exception is rethrown and
                    // wrapped below.
                    if (except != null)
                        throw except;
                }
            }
            catch (Exception e)
            {
                // Every failure inside the block, including the rethrown scan exception, becomes
                // an initialize error carrying the original as inner exception.
                throw new ExceptionHandler.BranoTroException(ExceptionHandler.SolmetoErrorCodes.Focus_InitializeError, "Focus motor cannot be initialized: " + e.Message, e);
            }

            // Reached without an exception when validation or enabling failed, or when no port
            // opened and no exception was stored.
            if (_isInitialized == false)
                throw new ExceptionHandler.BranoTroException(ExceptionHandler.SolmetoErrorCodes.Focus_InitializeError, "Focus motor initialization failed", null);

            return _isInitialized;
        }

        public bool Home()
        {
            bool retVal = false;
            try
            {
                // AxisHome turns any nonzero homing code into false, which becomes a motion-error
                // exception below.
                retVal = AxisHome(1);
            }
            catch (Exception e)
            {
                throw new ExceptionHandler.BranoTroException(ExceptionHandler.SolmetoErrorCodes.Focus_MotorMotionError, "Homing error: " + e.Message, e);
            }

            if (retVal == false)
                throw new ExceptionHandler.BranoTroException(ExceptionHandler.SolmetoErrorCodes.Focus_MotorMotionError, "Homing error", null);

            return retVal;
        }

        public bool MoveToFocus(FocusStageWaitType wait_type = FocusStageWaitType.Rough)
        {
            // Goes straight to the absolute move, without the single retry that Move performs.
            return MoveStageAbsolute(NominalFocus, wait_type, Speed, Acceleration);
        }

        public bool Move(double pos, FocusStageWaitType wait_type = FocusStageWaitType.Rough)
        {
            // False reaches here only when the target is outside the module data limits or the
            // axis is not open and connected; any other move failure throws. The retry after
            // EnableStage repeats those same checks.
            bool moveOK = MoveStageAbsolute(pos, wait_type, Speed, Acceleration);
            if (!moveOK)
            {
                LCLog.Warn("Move to Position " + pos.ToString("0.000") + " retry...");
                EnableStage(true);
                moveOK = MoveStageAbsolute(pos, wait_type, Speed, Acceleration);
            }
            LCLog.Info(string.Format("Move to Position {0} return {1}", pos.ToString("0.000"), moveOK));
            return moveOK;
        }

        public bool MoveBy(double delta, FocusStageWaitType wait_type = FocusStageWaitType.Rough)
        {
            // Example: with _currPosition 1.2 and delta -0.2 the axis is sent to 1.0, and on
            // success _currPosition becomes 1.0.
            bool moveOK = MoveStageRelative(delta, wait_type, Speed, Acceleration);
            if (!moveOK)
            {
                LCLog.Warn("Move by " + delta.ToString("0.000") + " retry...");
                EnableStage(true);
                moveOK = MoveStageRelative(delta, wait_type, Speed, Acceleration);
            }
            LCLog.Info(string.Format("Move by {0} return {1}", delta.ToString("0.000"), moveOK));
            return moveOK;
        }


        /// <summary>
        /// Tears down axis, device, multi-drop and serial peripheral in that order, nulling each so
        /// repeated calls and the finalizer do nothing more; clearing both flags makes later moves
        /// and EnableStage return false until Initialize runs again.
        /// </summary>
        public bool Close()
        {
            // Close handle to the Focus device.
            if (_Axis1 != null)
            {
                _Axis1.Close();
                _Axis1 = null;
            }
            if (_device1 != null)
            {
                _device1.Close();
                _device1 = null;
            }
            if (_multiDropPeripheral != null)
            {
                _multiDropPeripheral.Close();
                _multiDropPeripheral = null;
            }
            if (_serialPeripheral != null)
            {
                _serialPeripheral.Close();
                _serialPeripheral = null;
            }
            _isConnected = false;
            _isInitialized = false;
            return true;
        }


        /// <summary>
        /// True means the mode commands were issued to an open, connected axis, not that the drive
        /// confirmed them.
        /// </summary>
        public bool EnableStage(bool enable)
        {
            bool enabled = false;

            if (_Axis1 != null && _isConnected)
            {
                if (enable == true)
                {
                    DoStageEnable(_Axis1);
                }
                else
                {
                    DoStageDisable(_Axis1);
                }
                enabled = true;
            }
            LCLog.Debug(string.Format("EnableStage enable={0}, result={1}", enable, enabled));
            return enabled;
        }

        public bool IsBusy()
        {
            // Blocks while a move holds the lock, because IsMoveCompleted takes the same lock;
            // requires an opened axis.
            return !IsMoveCompleted();
        }

        public bool IsConnected
        {
            get { return _isConnected; }
        }

        #endregion

        #region local method

        /// <summary>
        /// Each PMD layer is built on the one before; a layer reporting an error returns false with
        /// the earlier layers still open, which the caller's Close releases.
        /// </summary>
        private bool InitializeCOM(string ComName, bool scan_comport)
        {
            LCLog.Debug($"Initializing with COMName={ComName} ...");

            int COMvalue = 0;
            // Takes the characters after the first three as the port number, so "COM5" gives 5 and
            // the peripheral is opened with 4; a name shorter than three characters makes
            // Substring throw, and a parse failure is ignored, leaving 0.
            _ = int.TryParse(ComName.Substring(3, ComName.Length - 3), NumberStyles.Any, CultureInfo.InvariantCulture, out COMvalue);
            uint PortNum = (uint)COMvalue;
            _serialPeripheral = new PMDPeripheralCOM(PortNum - 1, 57600, PMDSerialParity.None, PMDSerialStopBits.One);
            if (_serialPeripheral.LastError != PMDResult.NoError)
            {
                return false;
            }

            _multiDropPeripheral = new PMDPeripheralMultiDrop(ref _serialPeripheral, 0x00);
            if (_multiDropPeripheral.LastError != PMDResult.NoError)
            {
                return false;
            }

            _device1 = new PMDDevice(_multiDropPeripheral, PMDDeviceType.CANopenMotor);
            if (_device1.LastError != PMDResult.NoError)
            {
                return false;
            }

            _Axis1 = new PMDAxis(_device1, PMDAxisNumber.Axis_1);
            if (_Axis1.LastError != PMDResult.NoError)
            {
                return false;
            }

            // Read the firmware version of focus.
            if (scan_comport == false)
                return true;

            PMDMotorTypeVersion FirmwareServer;
            UInt16 MajorVersionServer;
            UInt16 MinorVersionServer;
            UInt16 MajorRevServer;
            UInt16 MinorRevServer;
            UInt16 MajorRevCPC;
            UInt16 MinorRevCPC;

            _Axis1.GetVersion(out MajorVersionServer, out FirmwareServer, out MinorVersionServer, out MajorRevServer, out MinorRevServer, out MajorRevCPC, out MinorRevCPC);

            // A CPC major revision above zero is taken as proof that a drive answered.
            bool bOK = MajorRevCPC > 0;
            LCLog.Debug(string.Format("Focus is connect to {0} is {1}", ComName, bOK));
            return bOK;
        }

        private bool ValidateConnection(int iTimeToTry = 10)
        {
            // Succeeds when the axis reports no last error after a fixed set of reads. Every retry
            // after the first resets the axis and waits 5 s, so ten failing tries spend at least
            // 45 s sleeping; exceptions are logged and count as a failed try.
            bool retVal = false;
            int counter = 0;
            while (counter < iTimeToTry && retVal == false)
            {
                LCLog.Debug("ValidateConnection start ...");
                try
                {
                    if (counter > 0)
                    {
                        _Axis1.Reset();
                        Thread.Sleep(5000);
                    }
                    counter++;

                    // Values are discarded; the reads only exercise the link so LastError reflects
                    // the outcome.
                    _ = _Axis1.ActivityStatus;
                    _ = _Axis1.Acceleration;
                    _ = _Axis1.ActualPosition;
                    _ = _Axis1.ActiveMotorCommand;
                    _ = _Axis1.Checksum;
                    _ = _Axis1.EventStatus;
                    _ = _Axis1.CurrentLimit;
                    _ = _Axis1.ActiveOperatingMode;

                    if (_Axis1.LastError == PMDResult.NoError)
                    {
                        retVal = true;
                    }
                    else
                    {
                        LCLog.Debug(string.Format("Try #{0} _Axis1.LastError: {1}", counter, _Axis1.LastError));
                    }
                }
                catch (Exception e)
                {
                    LCLog.Error(string.Format("ValidateConnection, error message: {0}, counter={1}", e, counter));
                }
            }
            LCLog.Debug(string.Format("ValidateConnection return : result={0}, counter={1}", retVal, counter));
            return retVal;
        }

        // Focus/homed move operation
        private bool AxisHome(int axis = 1)
        {
            // Stays -1, so false is returned, when the axis is not open and connected or any axis
            // other than 1 is requested.
            int retval = -1;
            try
            {
                if (_Axis1 != null && _isConnected == true)
                {
                    if (axis == 1)
                    {
                        // Must match the mode DOFhomeV2 checks first, or homing fails with code 1.
                        _Axis1.OperatingMode = (ushort)(PMDAxisControlMode.ClosedLoopEncoderCommutation | PMDAxisControlMode.VoltageControlLoop | PMDAxisControlMode.ProfileVelocityMode);
                        retval = DOFhomeV2(_Axis1, _EncRes);
                        if (retval == 0)
                        {
                            // Only the tracked position is zeroed here; DOFhomeV2 has already set
                            // the controller's actual position to 0.
                            _currPosition = 0.0;
                        }
                    }
                }
                LCLog.Debug(string.Format("AxisHome return: result={0}", retval));
            }
            catch (Exception e)
            {
                LCLog.Error(string.Format("AxisHome error: {0}", e));
                retval = -1;
                // DOFhomeV2 catches its own exceptions, so this path covers failures outside it,
                // such as setting the operating mode; Home wraps it again as a motion error.
                throw new Exception("AxisHome: " + e.Message, e);
            }
            return retval == 0;
        }

        private bool MoveStageAbsolute(double pos, FocusStageWaitType wait_type, double vel, double acc)
        {
            bool retVal = false;
            try
            {
                retVal = MoveStageMM(pos, wait_type, vel, acc);
                if (retVal)
                {
                    _currPosition = pos;
                }
            }
            catch (Exception e)
            {
                throw new ExceptionHandler.BranoTroException(ExceptionHandler.SolmetoErrorCodes.Focus_MotorMotionError, "Movement error: " + e.Message, e);
            }

            return retVal;
        }

        private bool MoveStageRelative(double pos, FocusStageWaitType wait_type, double vel, double acc)
        {
            bool retVal = false;
            try
            {
                retVal = MoveStageMM(pos + _currPosition, wait_type, vel, acc);
                if (retVal == true)
                {
                    _currPosition = _currPosition + pos;
                }
            }
            catch (Exception e)
            {
                throw new ExceptionHandler.BranoTroException(ExceptionHandler.SolmetoErrorCodes.Focus_MotorMotionError, "Movement error: " + e.Message, e);
            }

            return retVal;
        }

        private bool MoveStageMM(double pos, FocusStageWaitType wait_type, double vel, double acc)
        {
            bool retVal = false;

            if (_Axis1 != null && _isConnected == true)
            {
                retVal = DoMoveStcage_MM(_Axis1, pos, vel, acc, _EncRes, wait_type);
            }
            return retVal;
        }

        /// <summary>
        /// Returns 0 on success, 1 for a wrong operating mode, 2 for error bits before starting, 3
        /// for a timeout, 4 for error bits during motion and -1 for any other exception; every
        /// exception is caught and logged, so callers see only the code. When the axis starts on
        /// the side opposite the final approach, a first leg runs until a breakpoint stops it, then
        /// the final leg runs the other way until its breakpoint stops the motor, where the
        /// position is zeroed.
        /// </summary>
        private int DOFhomeV2(PMDAxis phAxis, uint enc_res)
        {
            int result = 0;
            double VelDirection = 1;
            double StageAcceleration = 100;
            int motionTimeoutInMilliseconds = 10000;
            long waitStart;
            int WaitEventMask = 0;
            int HomedEventMask = 0;
            try
            {
                LCLog.Debug("DOF Home ...");
                // Activity check, confirm the current Op-Mode set up correctly.
                UInt16 opMode = phAxis.ActiveOperatingMode;
                if (opMode != (UInt16)(PMDAxisControlMode.ClosedLoopEncoderCommutation | PMDAxisControlMode.VoltageControlLoop | PMDAxisControlMode.ProfileVelocityMode))
                {
                    result = 1;
                    throw new Exception(String.Format("Operating mode not set correctly. OpMode = {0:X}", opMode));
                }
                // Error check, confirm no error status bits related to wrong operation.
                ushort eventStatus = phAxis.EventStatus;
                // Any bit of 0x1090 already set aborts with code 2 before the axis moves.
                if ((eventStatus & 0x1090) != 0)
                {
                    result = 2;
                    throw new Exception(String.Format("Error prior to starting. EventStatus={0:X}", eventStatus));
                }

                phAxis.CaptureSource = PMDCaptureSource.EncoderChannel1PositionCapture;

                ushort signalSense = phAxis.SignalSense;
                Boolean startPosNeg = false;
                // When the two low sense bits are both set or both clear, the velocity sign flips
                // to -1, so the first leg moves negative and the final leg positive.
                if ((signalSense & 0x003) == 0x003 || ((signalSense & 0x003) == 0))
                    VelDirection *= -1;

                // Sense bit 0x0008 decides the start side and swaps the two breakpoint values;
                // with the bit set the first leg uses 0x00080008 and the final leg 0x00080000.
                if ((signalSense & 0x0008) == 0x0008)
                {
                    startPosNeg = false;
                    WaitEventMask = 0x00080008;
                    HomedEventMask = 0x00080000;
                }
                else
                {
                    startPosNeg = true;
                    WaitEventMask = 0x00080000;
                    HomedEventMask = 0x00080008;
                }

                ushort sigStat = phAxis.SignalStatus;
                Boolean currPosPos = false;
                // Status bit 0x0008 clear marks the axis as currently on the positive side.
                if ((sigStat & 0x0008) == 0)
                {
                    currPosPos = true;
                }
                else
                {
                    currPosPos = false;
                }

                // If the current location is opposite to the final destination, move to the final destination.
                if ((startPosNeg && !currPosPos) || (!startPosNeg && currPosPos))
                {
                    Console.WriteLine("Started in the lower half of travel. Moving up.");

                    // Clear the capture value.
                    _ = phAxis.CaptureValue;
                    // Clear status bits that may have been set by the interrupt.
                    phAxis.ResetEventStatus(0xFFF7);
                    // The three masks each leave one bit zero (0x0008, 0x0004 and 0x4000), the
                    // same inverted-mask convention WaitForEvent uses to clear only the bits it
                    // waited for.
                    phAxis.ResetEventStatus(0xFFFB);
                    phAxis.ResetEventStatus(0xBFFF);

                    // Setup breakpoint to trigger at the specified value.
                    phAxis.SetBreakpointValue(0, WaitEventMask);

                    // Breakpoint 0 fires on the event status change selected by WaitEventMask and
                    // stops the motor, ending the first leg.
                    phAxis.SetBreakpoint(0, PMDAxisNumber.Axis_1, PMDBreakpointAction.GenerateMotorStopIntervalChange, PMDBreakpointTrigger.EventStatusRegisterBitReset);

                    phAxis.ProfileMode = PMDProfileMode.Triangular;
                    phAxis.Position = 0;
                    // VelDirection is 1 or -1, so this runs at CalcVel(±1, 200000) = ±671088 with
                    // acceleration CalcAccel(100, 200000) = 3435.
                    phAxis.Velocity = CalcVel(VelDirection, enc_res);
                    phAxis.Acceleration = CalcAccel(StageAcceleration, enc_res);
                    phAxis.Update();

                    ushort stopped = 0;
                    Stopwatch watch = Stopwatch.StartNew();
                    waitStart = watch.ElapsedMilliseconds;

                    while (stopped == 0)
                    {
                        watch.Stop();
                        long elapsed = watch.ElapsedMilliseconds;
                        watch.Start();

                        // Status is read only on passes where the raw timestamp is a multiple of
                        // 100, while the timeout is checked every pass; bit 0x0004 ends the loop
                        // and any bit of 0x1E90 aborts with code 4.
                        if ((Stopwatch.GetTimestamp() % 100) == 0)
                        {
                            // Check the stop flag every once in a while.
                            ushort eStatus = phAxis.EventStatus;
                            stopped = (ushort)(eStatus & 0x0004);
                            if ((eStatus & 0x1E90) != 0)
                            {
                                // Loads a point-to-point profile with zero velocity and
                                // acceleration before throwing, so the axis does not keep running
                                // the homing velocity.
                                phAxis.ProfileMode = PMDProfileMode.PointToPoint;
                                phAxis.Position = 0;
                                phAxis.Velocity = 0;
                                phAxis.Acceleration = 0;
                                phAxis.Update();
                                result = 4;
                                throw new Exception(String.Format("Error while moving the stage: EventStatus={0:X}", eStatus));
                            }
                        }
                        // Measured from the start of this leg; past 10000 ms the axis is stopped
                        // the same way and homing fails with code 3.
                        if ((elapsed - waitStart) > motionTimeoutInMilliseconds)
                        {
                            phAxis.ProfileMode = PMDProfileMode.PointToPoint;
                            phAxis.Position = 0;
                            phAxis.Velocity = 0;
                            phAxis.Acceleration = 0;
                            phAxis.Update();
                            result = 3;
                            throw new Exception(String.Format("Homing timeout. Homing operation took longer than {0}ms.", motionTimeoutInMilliseconds));
                        }
                    }
                    watch.Stop();
                }
                // Move to the final destination.
                LCLog.Debug("Final approach to the home switch from positive half of travel.");

                // Clear the capture value.
                _ = phAxis.CaptureValue;
                // Clear status bits that may have been set by the interrupt.
                phAxis.ResetEventStatus(0xFFF7);
                phAxis.ResetEventStatus(0xFFFB);
                phAxis.ResetEventStatus(0xBFFF);

                // Setup breakpoint to trigger at the specified value.
                phAxis.SetBreakpointValue(0, HomedEventMask);
                // Same trigger as the first leg, but with HomedEventMask and an action that also
                // raises an interrupt.
                phAxis.SetBreakpoint(0, PMDAxisNumber.Axis_1, PMDBreakpointAction.StopMotorAndGenerateInterrupt, PMDBreakpointTrigger.EventStatusRegisterBitReset);

                phAxis.ProfileMode = PMDProfileMode.Triangular;
                phAxis.Position = 0;
                // Opposite sign to the first leg, so the axis returns onto the switch from the
                // other side.
                phAxis.Velocity = CalcVel(-(VelDirection), enc_res);
                phAxis.Acceleration = CalcAccel(StageAcceleration, enc_res);
                phAxis.Update();

                ushort stopped2 = 0;
                Stopwatch watch2 = Stopwatch.StartNew();
                waitStart = watch2.ElapsedMilliseconds;

                while (stopped2 == 0)
                {
                    watch2.Stop();
                    long elapsed = watch2.ElapsedMilliseconds;
                    watch2.Start();

                    // Status is read whenever the elapsed millisecond count is a multiple of 100,
                    // which can be several passes within the same millisecond.
                    if ((elapsed % 100) == 0)
                    {
                        // Check the stop flag every once in a while.
                        ushort eStatus = phAxis.EventStatus;
                        stopped2 = (ushort)(eStatus & 0x0004);
                        if ((eStatus & 0x1E90) != 0)
                        {
                            phAxis.ProfileMode = PMDProfileMode.PointToPoint;
                            phAxis.Position = 0;
                            phAxis.Velocity = 0;
                            phAxis.Acceleration = 0;
                            phAxis.Update();
                            result = 4;
                            throw new Exception(String.Format("Error while moving the stage. EventStatus= {0:X}", eStatus));
                        }
                    }
                    if ((elapsed - waitStart) > motionTimeoutInMilliseconds)
                    {
                        phAxis.ProfileMode = PMDProfileMode.PointToPoint;
                        phAxis.Position = 0;
                        phAxis.Velocity = 0;
                        phAxis.Acceleration = 0;
                        phAxis.Update();
                        result = 3;
                        throw new Exception(String.Format("Homing timeout. Homing operation took longer than {0}ms.", motionTimeoutInMilliseconds));
                    }
                }

                // We are now at the limit that corresponds to 0 position.
                phAxis.ActualPosition = 0;

                // Clear the capture value.
                _ = phAxis.CaptureValue;
                // Clear status bits that may have been set by the interrupt.
                phAxis.ResetEventStatus(0xFFF7);
                phAxis.ResetEventStatus(0xFFFB);
                phAxis.ResetEventStatus(0xBFFF);

                // Holds the axis at the new zero: CalcVel(100, 200000) = 67108864 and
                // CalcAccel(100000, 200000) = 3435973.
                phAxis.ProfileMode = PMDProfileMode.PointToPoint;
                phAxis.Position = 0;
                phAxis.Velocity = CalcVel(100, enc_res);
                phAxis.Acceleration = CalcAccel(100000, enc_res);
                phAxis.Update();

                // Mask 0xFFFE leaves only bit 0x0001 zero, so only that bit is reset.
                phAxis.ResetEventStatus(0xFFFE);
            }
            catch (Exception e)
            {
                LCLog.Error("DOF Home error: " + e.Message, e);
                // Keeps a specific code set just before the throw; only unexpected exceptions
                // become -1.
                if (result == 0)
                    result = -1;
            }

            LCLog.Debug(string.Format("DOF Home result = {0}", result));

            return result;
        }

        private uint CalcAccel(double accel, uint enc_res)
        {
            // Example: 100 * 200000 / 19531.25 / 19531.25 * 65536 ≈ 3435.97, truncated to 3435.
            return (uint)(accel * enc_res / 19531.25d / 19531.25d * 65536);
        }

        private int CalcVel(double vel, uint enc_res)
        {
            // Example: 1 * 200000 / 19531.25 = 10.24, times 65536 = 671088.64, truncated toward
            // zero to 671088; the sign of vel is kept.
            return (int)((vel * enc_res / 19531.25d) * 65536);
        }

        private int CalcPos(double mm_pos, uint enc_res)
        {
            // Truncates toward zero: 0.5 mm gives 100000 counts and 0.000004 mm gives 0.
            return (int)(mm_pos * enc_res);
        }

        private double CalcPosInMM(int pos, uint enc_res)
        {
            // Inverse of CalcPos without truncation: 100000 counts gives 0.5 mm.
            return (double)pos / (double)enc_res;
        }

        private UInt32 CalcJerk(double mmpsecpsecpsec_jerk, UInt32 enc_res)
        {
            // Scales by 2^32 after three divisions; CalcJerk(10000, 200000) ≈ 1152921.5, truncated
            // to 1152921.
            return (UInt32)(mmpsecpsecpsec_jerk * enc_res / 19531.25d / 19531.25d / 19531.25d * 4294967296L);
        }

        private void DoStageEnable(PMDAxis phAxis)
        {
            // Sets closed-loop commutation with voltage control, waits 100 ms, clears every event
            // bit (a 0x0000 mask resets all) and then adds profile velocity mode, the mode
            // DOFhomeV2 requires.
            phAxis.OperatingMode =
                (UInt16)(
                        PMDAxisControlMode.ClosedLoopEncoderCommutation |
                                PMDAxisControlMode.VoltageControlLoop);

            Thread.Sleep(100);
            phAxis.ResetEventStatus(0x0000);
            phAxis.OperatingMode =
                (UInt16)(
                        PMDAxisControlMode.ClosedLoopEncoderCommutation |
                                PMDAxisControlMode.VoltageControlLoop |
                                PMDAxisControlMode.ProfileVelocityMode);

            LCLog.Debug("Stage Enable done.");
        }

        private void DoStageDisable(PMDAxis phAxis)
        {
            // Clears every event bit and leaves only voltage control set in the operating mode.
            phAxis.ResetEventStatus(0x0000);
            phAxis.OperatingMode =
                (UInt16)(
                        PMDAxisControlMode.VoltageControlLoop);

            LCLog.Debug("Stage Disable done.");
        }


        private bool DoMoveStcage_MM(PMDAxis phAxis, double pos, double vel, double acc, uint enc_res, FocusStageWaitType wait_type)
        {
            // Checks the live module data limits before taking the lock and returns false without
            // touching the axis; with limits 0 to 10, a target of 10.5 returns false.
            if (pos < _focusData.LowerLimit || pos > _focusData.UpperLimit)
            {
                return false;
            }

            bool retVal = false;

            lock (_objLock)
            {
                // A wait type other than the three handled leaves this at 0, so the move is
                // reported successful right after Update.
                int wait_ev_code = 0;
                try
                {
                    // Below this mode no profile is sent and the move fails with code 0x11.
                    if (phAxis.ActiveOperatingMode >= MinMoveOperatingMode)
                    {
                        // Completion is judged by event status bits, which WaitForEvent and
                        // IsMoveCompleted poll.
                        phAxis.MotionCompleteMode = PMDMotionCompleteMode.EventStatusBits;
                        phAxis.ResetEventStatus(0x0000);

                        phAxis.ProfileMode = PMDProfileMode.PointToPoint;

                        // Jerk is fixed at 10000 regardless of the caller's values; acceleration
                        // and deceleration share the same setting.
                        phAxis.Jerk = CalcJerk(10000, enc_res); // mm/sec/sec/sec
                        phAxis.Acceleration = CalcAccel(acc, enc_res);
                        phAxis.Deceleration = CalcAccel(acc, enc_res);
                        phAxis.Velocity = CalcVel(vel, enc_res);
                        phAxis.Position = CalcPos(pos, enc_res);

                        // The waits below start only after Update applies the profile.
                        phAxis.Update();
                        if (wait_type == FocusStageWaitType.Fine)
                        {
                            // Fine waits for the motion-complete event; FineTarget and Rough
                            // differ only in the distance threshold taken from the module data.
                            wait_ev_code = WaitForEvent(phAxis, (int)PMDEventStatus.MotionTaskCompleted, 10000);
                        }
                        else if (wait_type == FocusStageWaitType.FineTarget)
                        {
                            wait_ev_code = WaitUntilClose(phAxis, pos, enc_res, _focusData.CloseToTargetForFineFocusThreshold, 10000);
                        }
                        else if (wait_type == FocusStageWaitType.Rough)
                        {
                            wait_ev_code = WaitUntilClose(phAxis, pos, enc_res, _focusData.CloseToTargetForRoughFocusThreshold, 10000);
                        }

                        // Clears all event bits whether the wait succeeded or timed out.
                        phAxis.ResetEventStatus(0x0000);
                        retVal = wait_ev_code == 0;
                    }
                    else
                    {
                        wait_ev_code = 0x11;
                    }
                }
                catch (Exception e)
                {
                    // MoveStageAbsolute and MoveStageRelative wrap this exception once more.
                    throw new ExceptionHandler.BranoTroException(ExceptionHandler.SolmetoErrorCodes.Focus_MotorMotionError, string.Format("Movement error: {0}", e), e);
                }
                LCLog.Debug(string.Format("DoMoveStage_MM pos={0}, vel={1}, acc={2} return: result={3} & errorCode={4}.", pos, vel, acc, wait_ev_code == 0, wait_ev_code));
                // Any false result past the limit check is thrown with its wait code, so callers
                // see false only from the limit check; the lock is released as the throw leaves
                // the block.
                if (retVal == false)
                    throw new ExceptionHandler.BranoTroException(ExceptionHandler.SolmetoErrorCodes.Focus_MotorMotionError, string.Format("Movement error {0}", wait_ev_code), null);
            }

            return retVal;
        }

        /// <summary>
        /// Polls every 10 ms until every bit of eventmask is set, then clears only those bits
        /// through the inverted mask and returns NoError as an int. Past timeoutms it stops the
        /// axis with a zero profile and returns 0x100d, leaving the bits as they were.
        /// </summary>
        private int WaitForEvent(PMDAxis phAxis, UInt16 eventmask, uint timeoutms)
        {
            PMDResult retVal = PMDResult.NoError;

            Stopwatch watch = Stopwatch.StartNew();
            ushort ret = phAxis.EventStatus;
            while ((ret & eventmask) != eventmask)
            {
                Thread.Sleep(10);
                watch.Stop();
                long elapsed = watch.ElapsedMilliseconds;
                watch.Start();
                if (elapsed > timeoutms)
                {
                    phAxis.ProfileMode = PMDProfileMode.PointToPoint;
                    phAxis.Position = 0;
                    phAxis.Velocity = 0;
                    phAxis.Acceleration = 0;
                    phAxis.Update();
                    LCLog.Error(string.Format("WaitForEvent end with timeout for eventmask={0:X}.", eventmask));
                    return 0x100d;
                }
                ret = phAxis.EventStatus;
            }

            long ellapseTime = watch.ElapsedMilliseconds;

            ushort clearMask = (ushort)(~(eventmask));
            phAxis.ResetEventStatus(clearMask);

            LCLog.Debug(string.Format("WaitForEvent end with result={0} for eventmask={1:X}.", retVal, eventmask));

            return (int)retVal;
        }

        /// <summary>
        /// True when the motion-complete bit is set; throws if the axis has not been opened.
        /// </summary>
        private bool IsMoveCompleted()
        {
            bool retVal = true;
            lock (_objLock)
            {
                ushort ret = _Axis1.EventStatus;
                retVal = (ret & (ushort)PMDEventStatus.MotionTaskCompleted) != 0;
            }

            return retVal;
        }

        /// <summary>
        /// Polls ActualPosition every 10 ms until it is within pos_thre mm of pos, so it can return
        /// while the axis is still settling; a target of 0.5 with threshold 0.001 accepts 99800 to
        /// 100200 counts. On timeout it stops the axis and returns 0x100d.
        /// </summary>
        private int WaitUntilClose(PMDAxis phAxis, double pos, uint enc_res, double pos_thre, uint timeoutms)
        {
            PMDResult retVal = PMDResult.NoError;

            double retPos = CalcPosInMM(phAxis.ActualPosition, enc_res);
            Stopwatch watch = Stopwatch.StartNew();
            while (Math.Abs(retPos - pos) > pos_thre)
            {
                Thread.Sleep(10);
                watch.Stop();
                long elapsed = watch.ElapsedMilliseconds;
                watch.Start();
                if (elapsed > timeoutms)
                {
                    phAxis.ProfileMode = PMDProfileMode.PointToPoint;
                    phAxis.Position = 0;
                    phAxis.Velocity = 0;
                    phAxis.Acceleration = 0;
                    phAxis.Update();
                    LCLog.Error(string.Format("WaitUntilClose with threshold {0} end with timeout. Target: {1} / Wait until: {2}", pos_thre, pos, retPos));
                    return 0x100d;
                }
                retPos = CalcPosInMM(phAxis.ActualPosition, enc_res);
            }

            long ellapseTime = watch.ElapsedMilliseconds;

            LCLog.Debug(string.Format("WaitUntilClose with threshold {0} end with result={1}. Target: {2} / Wait until: {3}", pos_thre, retVal, pos, retPos));

            return (int)retVal;
        }
        #endregion

        #region IDeviceInfo interface
        /// <summary>
        /// Returns an empty list unless the axis is open and connected; otherwise one entry whose
        /// hardware ID joins major version, motor type and minor version, and whose software
        /// version is the CPC revision, such as "2.5" for revisions 2 and 5.
        /// </summary>
        public List<DeviceInfo> GetDeviceInfo()
        {
            var list = new List<DeviceInfo>();

            var fw_info = new BrineTo.DataModel.DeviceInfo(ComponentDictionary.Instance[(int)BaseCommandProcessor.ShareFxComponents.Focus], "Dover");
            if (_Axis1 != null && _isConnected == true)
            {
                PMDMotorTypeVersion FirmwareServer;
                UInt16 MajorVersionServer;
                UInt16 MinorVersionServer;
                UInt16 MajorRevServer;
                UInt16 MinorRevServer;
                UInt16 MajorRevCPC;
                UInt16 MinorRevCPC;

                _Axis1.GetVersion(out MajorVersionServer, out FirmwareServer, out MinorVersionServer, out MajorRevServer, out MinorRevServer, out MajorRevCPC, out MinorRevCPC);
                fw_info.HardwareID = $"{MajorVersionServer}-{FirmwareServer}-{MinorVersionServer}";
                fw_info.SoftwareVersion = $"{MajorRevCPC}.{MinorRevCPC}";

                list.Add(fw_info);
            }

            return list;
        }
        #endregion
    }
}
