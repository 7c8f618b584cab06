/*
 * Drives a three-axis motorized stage through a MimeliaMotor connection on a serial port,
 * converting between instrument axis coordinates and the raw positions each motor device reports.
 * Configuration comes from the instrument control's system config through SetModuleData. That call
 * must come before Initialize, which reads the COM port and axis data from it, opens a port and,
 * when scanning is enabled, falls back to other free ports. Motion calls convert instrument
 * positions to device positions and pass each absolute or relative target through the instrument
 * control's safety check. They then issue the command under a shared move lock and poll positions
 * or busy flags until the axes arrive or 30 seconds pass. Errors from the motor layer are logged
 * with LogWarnings and rethrown as BranoTroException carrying a stage-specific error code.
 */
using BranoTro.Common;
using BranoTro.ExceptionHandler;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace BranoTro.XYZStage
{
    /// <summary>
    /// Owns one MimeliaMotor and one XYZStageModuleData. Entries of InstrumentAxes are read both by
    /// literal index 0, 1 and 2 for X, Y and Z and by (int)InstrumentAxis, so the array order must
    /// agree with the integer values of that enum.
    /// </summary>
    public class MimeliaXYZStage : IXYZStage, IDeviceInfo, IStageDevice
    {
        private XYZStageControl _motorControl;
        /// <summary>
        /// Instrument-wide services used here: the system config, the serial port usage map, config
        /// saving and the IsMoveSafe check.
        /// </summary>
        private IInstrumentControl _insControl;
        private readonly log4net.ILog LCLog = log4net.LogManager.GetLogger("HdwDev");

        /// <summary>
        /// Connection to the motor devices, constructed with this stage as its owner; every device
        /// lookup in this class searches its AttachedDevices array by DeviceAddress.
        /// </summary>
        private readonly MimeliaMotor _mimeliaMotor;
        /// <summary>
        /// Axis configuration, COM port, thresholds and device database paths. It is null until
        /// SetModuleData runs, so any member that reads it before then throws
        /// NullReferenceException.
        /// </summary>
        private XYZStageModuleData _xyzData;
        /// <summary>
        /// Set only by Initialize after a successful open and cleared by Close. It is separate from
        /// IsConnectionOK, which MimeliaMotorOpenCOMPort sets on each open attempt.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Serializes motion commands across threads. A C# lock is reentrant for the thread that
        /// holds it, so Move and HomeAllDevices can hold it while calling MoveDevice, which takes
        /// it again.
        /// </summary>
        private object _lockMove = new object();
        /// <summary>
        /// Starts enabled. While true, absolute moves, relative moves and single-device homing go
        /// through the instrument's IsMoveSafe check, and velocity, max and min moves are refused.
        /// </summary>
        private bool _positionSafetyCheckEnabled = true;

        // Properties 
        public IInstrumentControl InstrumentControl { get { return _insControl; } }

        /// <summary>
        /// Holds the result of the last open attempt. GetDevicePosition, MoveDevice, HomeDevice,
        /// SendCommand and the list methods return a default value without touching the devices
        /// when it is false.
        /// </summary>
        public bool IsConnectionOK { get; set; }

        /// <summary>
        /// Takes the instrument control from the given XYZStageControl. The module data is not
        /// available yet; it arrives later through SetModuleData.
        /// </summary>
        public MimeliaXYZStage(XYZStageControl control)
        {
            _motorControl = control;
            _insControl = control.InstrumentControl;
            _mimeliaMotor = new MimeliaMotor(this);
        }

        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Reads and writes the port stored in the module data. Initialize writes a newly found
        /// working port here before it saves the system config.
        /// </summary>
        public string COMPort 
        { 
            get 
            {
                return _xyzData.COMPort;
            }
            set
            {
                _xyzData.COMPort = value;
            }
        }
        public Point3D InstrumentOrigin
        {
            get
            {
                // Both accessors refuse to run before Initialize has succeeded. Entries 0, 1 and 2
                // of InstrumentAxes supply X, Y and Z.
                if (!IsInitialized)
                { 
                    throw new BranoTroException(SolmetoErrorCodes.XYZStageError, "XYZ Stage must be initialized before acquiring the system origin.", null);
                }
                return new Point3D(_xyzData.InstrumentAxes[0].InstrumentOrigin, _xyzData.InstrumentAxes[1].InstrumentOrigin, _xyzData.InstrumentAxes[2].InstrumentOrigin);
            }
            set 
            { 
                if (!IsInitialized)
                { 
                    throw new BranoTroException(SolmetoErrorCodes.XYZStageError, "XYZ Stage must be initialized before acquiring the system origin.", null);
                }
                // Writes each coordinate into its axis entry's InstrumentOrigin, changing the
                // module data in place.
                _xyzData.InstrumentAxes[0].InstrumentOrigin = value.X;
                _xyzData.InstrumentAxes[1].InstrumentOrigin = value.Y;
                _xyzData.InstrumentAxes[2].InstrumentOrigin = value.Z;
            }
        }
        public Point3D CurrentPosition
        {
            get
            {
                // Reads each axis device's raw position in turn and converts it with that axis's
                // DevicePositionToAxisPosition, so the result is in instrument coordinates. The
                // three reads are separate calls, so while the stage moves the coordinates come
                // from slightly different moments.
                Point3D output = new Point3D();
                try
                {
                    double pos = GetDevicePosition(_xyzData.InstrumentAxes[0].DeviceID);
                    output.X = _xyzData.InstrumentAxes[0].DevicePositionToAxisPosition(pos);
                    pos = GetDevicePosition(_xyzData.InstrumentAxes[1].DeviceID);
                    output.Y = _xyzData.InstrumentAxes[1].DevicePositionToAxisPosition(pos);
                    pos = GetDevicePosition(_xyzData.InstrumentAxes[2].DeviceID);
                    output.Z = _xyzData.InstrumentAxes[2].DevicePositionToAxisPosition(pos);
                }
                catch (Exception ex)
                {
                    // GetDevicePosition already wraps its own failures. A read error therefore
                    // reaches callers as a BranoTroException whose inner exception is another
                    // BranoTroException.
                    _mimeliaMotor.LogWarnings();
                    throw new BranoTroException(SolmetoErrorCodes.XYZStageError, "Current Position error: " + ex.Message, ex);
                }
                return output;
            }
        }

        /// <summary>
        /// Set the module data of the xyz stage from the component loader.
        /// </summary>
        /// <param name="moduleData"></param>
        public void SetModuleData(XYZStageModuleData moduleData)
        {
            // Loads the stage configuration from the instrument control's system configuration.
            // Initialize, COMPort and every motion member depend on this having run first.
            _xyzData = _insControl.SystemConfig.XYZStage;
        }
        /// <summary>
        /// Configure and open com port to control device. 
        /// If a COM port is specified, try to connect in it. If fails, and com port initialization is scheduled, try to connect in any open com port available. 
        /// </summary>
        /// <returns></returns>
        public bool Initialize()
        {
            // Returns at once when an earlier call succeeded, so calling Initialize twice does not
            // reopen the port.
            if (_isInitialized)
            {
                return true;
            }

            LCLog.Debug("XYZ Stage initializing ...");
            try
            { 
                // The returned flag decides what a failure on the configured port means: with it
                // false the failure is fatal, with it true other free ports are scanned.
                bool com_init_enabled = _insControl.ScanComPort();

                // Keeps the configured port's failure when scanning is enabled, so it can be
                // rethrown if no other port works either.
                Exception ex = null;
                try
                {
                    LCLog.Debug("Initialize Default " + this.COMPort + " ...");
                    _isInitialized = MimeliaMotorOpenCOMPort(this.COMPort);
                }
                catch (Exception e)
                {
                    if (com_init_enabled)
                    {
                        ex = e;
                    }
                    else
                    {
                        // Without scanning, the original exception goes to the outer catch, which
                        // wraps it as an initialization error.
                        throw;
                    }
                }
                finally
                {
                    // Runs on both failure paths, a false return and an exception. It closes the
                    // half-open connection and pauses 200 ms before another port is tried or the
                    // error is reported.
                    if (!_isInitialized)
                    {
                        _mimeliaMotor.Close();
                        Thread.Sleep(200);
                    }
                }

                if (!_isInitialized && com_init_enabled)
                {
                    // Candidates are the ports in SerialPortsUsage whose usage value is an empty
                    // string. A successful open later claims its port by writing the stage's API
                    // key into this same map.
                    var availableCOMPorts = from entry in _insControl.SerialPortsUsage
                                            where entry.Value == ""
                                            select entry;

                    foreach (var entry in availableCOMPorts)
                    {
                        // The configured port already failed above, so it is skipped here.
                        if (entry.Key != this.COMPort)
                        {
                            try
                            {
                                LCLog.Debug("Try other comport " + entry.Key + " ...");
                                // Failures on a candidate port are swallowed, and the loop stops
                                // at the first port that opens.
                                _isInitialized = MimeliaMotorOpenCOMPort(entry.Key);
                            }
                            catch {}
                            finally
                            {
                                if (!_isInitialized)
                                {
                                    _mimeliaMotor.Close();
                                    Thread.Sleep(200);
                                }
                            }
                            if (_isInitialized)
                            {
                                // The working port replaces the configured one in the module data,
                                // and the system config is saved with the new port.
                                this.COMPort = entry.Key;
                                _insControl.SaveSystemConfig(false);
                                break;
                            }
                        }
                    }
                }

                if (_isInitialized)
                {
                    // Records the port as used by the XYZ stage in the shared port usage map.
                    _insControl.SerialPortsUsage[this.COMPort] = ApiConstants.apiKeys[ParamsId.XYZSTAGE];
                }
                else if (ex != null)
                {
                    // Reached only when scanning was enabled and every candidate failed. The
                    // configured port's original error is reported, not a later one. If the
                    // configured port merely returned false without throwing, ex is null and the
                    // check below reports the failure instead.
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                // Every failure inside, including the rethrows above, leaves as
                // XYZStageInitializationError with the original exception as its inner exception.
                throw new BranoTroException(SolmetoErrorCodes.XYZStageInitializationError, ex.Message, ex);
            }

            // Covers an open that returned false without throwing. Initialize therefore either
            // returns true or throws; it never returns false.
            if (!IsInitialized)
            {
                throw new BranoTroException(SolmetoErrorCodes.XYZStageInitializationError, "XYZ stage cannot be initialized at " + this.COMPort, null);
            }

            LCLog.Debug("XYZ Stage is initialized at port: " + this.COMPort + ".");
            return _isInitialized;
        }
        public bool Close()
        {
            bool result = false;
            // Does nothing and returns false when no connection is open. Otherwise it clears both
            // flags, so a later Initialize opens the port again.
            if (IsConnectionOK)
            {
                result = _mimeliaMotor.Close();
                IsConnectionOK = false;
                this._isInitialized = false;
            }
            LCLog.Debug(String.Format("XYZ Stage Close return: {0}.", result));
            return result;
        }
        public bool Home()
        {
            // Homes every axis in the configured group order; see HomeAllDevices.
            return HomeAllDevices();
        }
        public bool MoveToSafePosition()
        {
            bool result = false;
            lock (_lockMove)
            {
                // Only the Y axis moves, to raw device position 0. MoveDevice waits by default
                // until the device stops, and the move still passes the safety check while that
                // check is enabled.
                result = MoveDevice(_xyzData.InstrumentAxes[(int)InstrumentAxis.Y].DeviceID, 0);
            }
            LCLog.Info(String.Format("XYZ Stage Move to safe position return: {0}.", result));
            return result;
        }
        public List<DeviceInfo> GetDeviceInfo()
        {
            // Returns an empty list before initialization. Afterwards it returns one entry per
            // axis in X, Y, Z order, each found by matching the axis's DeviceID to a device
            // address.
            List<DeviceInfo> output = new List<DeviceInfo>();
            if (!_isInitialized)
            {
                return output;
            }

            // X-Axis
            DeviceInfo info = new DeviceInfo("XYZ Stage", "X-Axis");
            int deviceID = _xyzData.InstrumentAxes[(int)InstrumentAxis.X].DeviceID;
            Mimelia.Motion.Ascii.Device device;
            device = Array.Find(_mimeliaMotor.AttachedDevices, element => element.DeviceAddress == deviceID);
            // Firmware is shown here as major.minor.build, while GetListDevices shows only
            // major.minor.
            info.SoftwareVersion = string.Format("{0}.{1}.{2}", device.FirmwareVersion.Major, device.FirmwareVersion.Minor, device.FirmwareVersion.Build);
            info.HardwareID = device.Name;
            info.SN = device.SerialNumber.ToString();
            output.Add(info);

            // Y-Axis
            info = new DeviceInfo("XYZ Stage", "Y-Axis");
            deviceID = _xyzData.InstrumentAxes[(int)InstrumentAxis.Y].DeviceID;
            device = Array.Find(_mimeliaMotor.AttachedDevices, element => element.DeviceAddress == deviceID);
            info.SoftwareVersion = string.Format("{0}.{1}.{2}", device.FirmwareVersion.Major, device.FirmwareVersion.Minor, device.FirmwareVersion.Build);
            info.HardwareID = device.Name;
            info.SN = device.SerialNumber.ToString();
            output.Add(info);

            // Z-Axis
            info = new DeviceInfo("XYZ Stage", "Z-Axis");
            deviceID = _xyzData.InstrumentAxes[(int)InstrumentAxis.Z].DeviceID;
            device = Array.Find(_mimeliaMotor.AttachedDevices, element => element.DeviceAddress == deviceID);
            info.SoftwareVersion = string.Format("{0}.{1}.{2}", device.FirmwareVersion.Major, device.FirmwareVersion.Minor, device.FirmwareVersion.Build);
            info.HardwareID = device.Name;
            info.SN = device.SerialNumber.ToString();
            output.Add(info);

            return output;
        }

        public bool EnablePositionSafetyCheck(bool enabled)
        {
            // Returns the previous setting, which a caller can pass back later to restore the
            // state it found.
            bool prevState = _positionSafetyCheckEnabled;
            _positionSafetyCheckEnabled = enabled;
            LCLog.Debug(String.Format("XYZ Stage EnablePositionSafetyCheck: {0}", enabled));
            return prevState;
        }

        public bool Move(InstrumentAxis axis, double pos, XYZStageWaitType wait_type = XYZStageWaitType.IMAGING)
        {
            // The target is converted to raw device units first, so the close-to-target loop below
            // compares device positions, not instrument coordinates.
            int deviceID = _xyzData.InstrumentAxes[(int)axis].DeviceID;
            var devicePos = _xyzData.InstrumentAxes[(int)axis].AxisPositionToDevicePosition(pos);
            bool result = false;
            lock (_lockMove)
            {
                // MoveDevice blocks until the device is idle unless NO_WAIT was asked for. It also
                // runs the safety check and throws if the target is unsafe.
                result = MoveDevice(deviceID, devicePos, wait_type != XYZStageWaitType.NO_WAIT);

                if (wait_type != XYZStageWaitType.NO_WAIT)
                {
                    // IMAGING uses CloseToTargetThreshold. SETUP, NO_CHECK and every other type
                    // except NO_WAIT use CloseToNonImagingTargetThreshold; SETUP gets no special
                    // 0.001 threshold here, unlike in WaitUntilAllAxesCloseToTarget.
                    var threshold = (wait_type == XYZStageWaitType.IMAGING) ? _xyzData.CloseToTargetThreshold : _xyzData.CloseToNonImagingTargetThreshold;
                    var currentPos = GetDevicePosition(_xyzData.InstrumentAxes[(int)axis].DeviceID);
                    double moveDistance = Math.Abs(devicePos - currentPos);
                    var startTime = DateTime.Now;
                    // Polls the device position with no pause until the distance falls within the
                    // threshold. For example, with a threshold of 0.005, a target of 10.000 and a
                    // reading of 9.990, the distance 0.010 keeps it polling, while a reading of
                    // 9.997 ends the loop. After 30 seconds it logs warnings and throws
                    // XYZStageBusyTimeout.
                    while (moveDistance > threshold)
                    {
                        currentPos = GetDevicePosition(_xyzData.InstrumentAxes[(int)axis].DeviceID);
                        moveDistance = Math.Abs(devicePos - currentPos);
                        if ((DateTime.Now - startTime).TotalSeconds > 30) //time out
                        {
                            _mimeliaMotor.LogWarnings();
                            throw new BranoTroException(SolmetoErrorCodes.XYZStageBusyTimeout, "XYZ Stage Wait Until Close time out: Axis " + axis.ToString() + " Target Position " + devicePos.ToString("0.000") + " Current Position " + currentPos.ToString("0.000") + ".");
                        }
                    }
                    // Reaching this line means the axis is within the threshold, so the result is
                    // true whatever MoveDevice returned.
                    result = true;
                }
            }
            LCLog.Info(String.Format("XYZ Stage Move axis: {0} to position: {1} return: {2}", axis.ToString(), pos.ToString("0.000"), result));
            return result;
        }
        public bool Move(Point3D pos, XYZStageWaitType wait_type = XYZStageWaitType.IMAGING)
        {
            // AxisMoveOrder returns the axes to move, each with a MoveSequence value. Consecutive
            // axes with the same value form a group that is started together, and a change of
            // value marks the start of the next group.
            XYZStageModuleData.AxisData[] axisMoveOrder = _xyzData.AxisMoveOrder(pos, CurrentPosition);
            int prevMoveSeqValue = axisMoveOrder[0].MoveSequence;
            // Starts as the present position and takes each axis's target as that axis is
            // commanded. Each group wait therefore checks commanded axes against their targets and
            // uncommanded axes against where they already are.
            Point3D currentTargetPos = CurrentPosition;
            bool result = true; //include everything in the return

            lock (_lockMove)
            {
                foreach (var axisMoveData in axisMoveOrder)
                {
                    // Worked case: with X and Y in sequence 1 and Z in sequence 2, X and Y are
                    // started back to back. This wait runs when Z is reached, so Z starts only
                    // after X and Y have reached their targets.
                    if (axisMoveData.MoveSequence != prevMoveSeqValue)
                    {
                        if (wait_type != XYZStageWaitType.NO_WAIT)
                        {
                            WaitUntilAllAxesCloseToTarget(currentTargetPos, wait_type);
                        }
                        else
                        {
                            // With NO_WAIT a group change still waits, first for every device to
                            // be idle and then, because a target is passed, for the axes to come
                            // within the IMAGING threshold.
                            WaitUntilAllAxesIdle(currentTargetPos);
                        }
                    }


                    Mimelia.Motion.Ascii.Device device;
                    device = Array.Find(_mimeliaMotor.AttachedDevices, element => element.DeviceAddress == axisMoveData.DeviceID);

                    double axisPos = GetAxisPosition(pos, axisMoveData.InstrumentAxis);
                    // Each command is issued without waiting, so MoveDevice returns true once the
                    // command is accepted. A false result from any device clears the combined
                    // result.
                    result &= MoveDevice(axisMoveData.DeviceID, _xyzData.AxisPositionToDevicePosition(axisMoveData.InstrumentAxis, axisPos), false);
                    // Point3D is a reference type, since it accepts null elsewhere, so
                    // SetAxisPosition updates currentTargetPos in place and returns the same
                    // object.
                    currentTargetPos = SetAxisPosition(currentTargetPos, axisPos, axisMoveData.InstrumentAxis);

                    prevMoveSeqValue = axisMoveData.MoveSequence;
                }

                // A final wait covers the last group, so this overload always returns after the
                // motion has ended, even with NO_WAIT.
                if (wait_type != XYZStageWaitType.NO_WAIT)
                {
                    WaitUntilAllAxesCloseToTarget(currentTargetPos, wait_type);
                }
                else
                {
                    WaitUntilAllAxesIdle(currentTargetPos);
                }
            }    

            LCLog.Info(String.Format("XYZ Stage Move to position: {0} return : {1}.", Point3D.ToLogString(pos), result));
            return result;
        }
        public bool Move(Point3D new_pos, Point3D curr_pos, XYZStageWaitType wait_type = XYZStageWaitType.IMAGING)
        {
            // An exact match on every axis skips all motion and returns true. Otherwise a move
            // that changes only one axis by more than 0.002 goes through the single-axis overload.
            if (new_pos.MaxAxisDistance(curr_pos) == 0) //no move
                return true;

            InstrumentAxis moveAxis = (InstrumentAxis)(-1);
            double newPos = -1;
            // Example: a new position of (1, 2, 3) and a current position of (1, 2.5, 3.001)
            // differ beyond 0.002 only in Y, so Y alone moves to 2 and Z stays at 3.001. When two
            // or more axes differ, the Point3D overload runs and reads the live position itself,
            // not curr_pos.
            if (GetMoveAxisIfSingle(new_pos, curr_pos, out moveAxis, out newPos))
            {
                return Move(moveAxis, newPos, wait_type);
            }
            return Move(new_pos, wait_type);
        }

        public bool MoveBy(InstrumentAxis axis, double pos, XYZStageWaitType wait_type = XYZStageWaitType.IMAGING)
        {
            // Turns the relative move into an absolute target based on the live instrument
            // position. That position is read before Move takes the move lock.
            double newPos = pos + GetAxisPosition(CurrentPosition, axis);
            return Move(axis, newPos, wait_type);
        }
        public bool MoveBy(Point3D pos, XYZStageWaitType wait_type = XYZStageWaitType.IMAGING)
        {
            // Each offset is added to the matching coordinate of the live position, and the sum
            // goes through the grouped Point3D move, so axes with a zero offset still take part in
            // the group waits.
            Point3D newTargetPos = new Point3D();
            Point3D currPos = CurrentPosition;
            newTargetPos.X = pos.X + currPos.X;
            newTargetPos.Y = pos.Y + currPos.Y;
            newTargetPos.Z = pos.Z + currPos.Z;

            return Move(newTargetPos, wait_type);
        }

        public bool WaitUntilAllAxesIdle(Point3D targetPos = null, XYZStageWaitType position_check_type = XYZStageWaitType.IMAGING)
        {
            //no need to lock for this method
            var start_time = DateTime.Now;
            // Checks the busy state every 10 ms and throws XYZStageBusyTimeout after 30 seconds.
            while (IsBusy())
            {
                if ((DateTime.Now - start_time).TotalSeconds > 30) //time out
                {
                    _mimeliaMotor.LogWarnings();
                    throw new BranoTroException(SolmetoErrorCodes.XYZStageBusyTimeout, "XYZ Stage Wait Until Idle time out.");
                }
                Thread.Sleep(10);
            }

            if (targetPos != null)
            {
                // When a target is given, the idle wait is followed by a position wait that uses
                // the caller's check type.
                return WaitUntilAllAxesCloseToTarget(targetPos, position_check_type);
            }
            return true;
        }
        public bool IsBusy()
        {
            // Starts false and is set once any device reports not idle, so the stage counts as
            // busy while any attached device is busy. With no attached devices it reports not busy.
            bool result = false;
            try
            {
                foreach (var device in _mimeliaMotor.AttachedDevices)
                {
                    result |= !_mimeliaMotor.IsDeviceIdle(device);
                }
            }
            catch (Exception ex)
            {
                _mimeliaMotor.LogWarnings();
                throw new BranoTroException(SolmetoErrorCodes.XYZStageError, "Is busy check error: " + ex.Message + ".", ex);
            }
            return result;
        }
        public bool WaitUntilAllAxesCloseToTarget(Point3D targetPos, XYZStageWaitType wait_type = XYZStageWaitType.IMAGING)
        {
            // The distance that decides the wait is MaxAxisDistance between the target and the
            // live position, both in instrument coordinates.
            Point3D currentPos = CurrentPosition;
            double moveDistance = targetPos.MaxAxisDistance(currentPos);
            // SETUP uses a fixed threshold of 0.001, IMAGING uses CloseToTargetThreshold, and
            // every other type uses the non-imaging threshold. Because of SETUP's tight value, the
            // final wait in HomeAllDevices needs the stage to arrive almost exactly at its safe
            // position.
            double threshold = 0.001;
            if (wait_type != XYZStageWaitType.SETUP)
            {
                threshold = (wait_type == XYZStageWaitType.IMAGING) ? _xyzData.CloseToTargetThreshold : _xyzData.CloseToNonImagingTargetThreshold;
            }
            var startTime = DateTime.Now;
            // Polls with no pause. It either returns true or, after 30 seconds, throws
            // XYZStageBusyTimeout with both positions in the message.
            while (moveDistance > threshold)
            {
                currentPos = CurrentPosition;
                moveDistance = targetPos.MaxAxisDistance(currentPos);
                if ((DateTime.Now - startTime).TotalSeconds > 30) //time out
                {
                    _mimeliaMotor.LogWarnings();
                    throw new BranoTroException(SolmetoErrorCodes.XYZStageBusyTimeout, "XYZ Stage Wait Until Close time out. Current Position: " + Point3D.ToLogString(currentPos) + " to Target Position: " + Point3D.ToLogString(targetPos) + ".");
                }
            }
            return true;
        }

        public bool StopAll()
        {
            LCLog.Info("Stopping all XYZ devices ...");
            bool result = true;
            try
            {
                // Sends a stop to each attached device and ANDs the results, so one device
                // reporting false makes the whole call false. An exception ends the loop at that
                // device and is rethrown as XYZStageMoveError.
                foreach (var device in _mimeliaMotor.AttachedDevices)
                {
                    result &= _mimeliaMotor.StopOneDevice(device);
                }
            }
            catch (Exception ex)
            {
                _mimeliaMotor.LogWarnings();
                throw new BranoTroException(SolmetoErrorCodes.XYZStageMoveError, "Stop movement error: " + ex.Message, ex);
            }
            LCLog.Info(String.Format("Stop all XYZ devices return: {0}.", result));
            return result;
        }
        public double GetAxisPosition(InstrumentAxis axis)
        {
            // Reads all three axes and returns the one coordinate asked for.
            return GetAxisPosition(CurrentPosition, axis);
        }

        public Point3D InstrumentPositionFromDevicePosition(Point3D device_pos)
        {
            var new_ins_pos = new Point3D();
            // Applies each axis's own conversion to the matching coordinate. HomeAllDevices uses
            // this to turn the device origin (0, 0, 0) into instrument coordinates.
            new_ins_pos.X = _xyzData.InstrumentAxes[(int)InstrumentAxis.X].DevicePositionToAxisPosition(device_pos.X);
            new_ins_pos.Y = _xyzData.InstrumentAxes[(int)InstrumentAxis.Y].DevicePositionToAxisPosition(device_pos.Y);
            new_ins_pos.Z = _xyzData.InstrumentAxes[(int)InstrumentAxis.Z].DevicePositionToAxisPosition(device_pos.Z);

            return new_ins_pos;
        }

        public Point3D DevicePositionFromInstrumentPosition(Point3D ins_pos)
        {
            var new_device_pos = new Point3D();
            // Converts each coordinate in the other direction, from instrument coordinates to raw
            // device units, using that axis's own data.
            new_device_pos.X = _xyzData.InstrumentAxes[(int)InstrumentAxis.X].AxisPositionToDevicePosition(ins_pos.X);
            new_device_pos.Y = _xyzData.InstrumentAxes[(int)InstrumentAxis.Y].AxisPositionToDevicePosition(ins_pos.Y);
            new_device_pos.Z = _xyzData.InstrumentAxes[(int)InstrumentAxis.Z].AxisPositionToDevicePosition(ins_pos.Z);

            return new_device_pos;
        }

        public bool SendCommand(string cmdStr)
        {
            // Returns false without sending when no connection is open. A failure in the motor
            // layer becomes XYZStageCommandError.
            if (IsConnectionOK)
            {
                bool result = false;
                try
                {
                    result = _mimeliaMotor.SendCommand(cmdStr);
                }
                catch (Exception ex)
                {
                    _mimeliaMotor.LogWarnings();
                    throw new BranoTroException(SolmetoErrorCodes.XYZStageCommandError, ex.Message, ex);
                }
                return result;
            }
            return false;
        }

        #region priviate methodsMath
        private bool MimeliaMotorOpenCOMPort(string comPortName)
        {
            bool isOpen = false;
            try
            {
                // Uses the configured device database file when it exists, or else the historical
                // one when that exists. If neither exists, the configured path is passed on
                // unchanged.
                string deviceDBPath = _xyzData.DeviceDatabaseFilename;
                if (!File.Exists(deviceDBPath))
                {
                    // check historical/legacy directory
                    if (File.Exists(_xyzData.HistoricalDeviceDatabaseFilename))
                    { 
                        deviceDBPath = _xyzData.HistoricalDeviceDatabaseFilename;
                    }
                }

                // A false return from Open leaves IsConnectionOK false. If Open throws, the
                // previous value stays, the connection is closed and the exception goes on to
                // Initialize.
                IsConnectionOK = _mimeliaMotor.Open(comPortName, deviceDBPath);
                if (IsConnectionOK)
                {
                    isOpen = true;
                }
            }
            catch (Exception)
            {
                _mimeliaMotor.Close();
                throw;
            }
            return isOpen;
        }

        private bool HomeAllDevices()
        {
            bool ret = true;

            LCLog.Info("Homing All Devices ...");

            // Homing follows the configured home order, grouped by MoveSequence as in the Point3D
            // Move. Devices in one group are homed back to back, and the next group starts only
            // when every device is idle.
            XYZStageModuleData.AxisData[] axisHomeOrder = _xyzData.AxisHomeOrder;
            int prevMoveSeqValue = axisHomeOrder[0].MoveSequence;

            lock (_lockMove)
            {
                try
                {
                    // currentPos starts as the live position. As each axis is homed, its
                    // coordinate is replaced by the safe position's coordinate, giving the target
                    // for the group waits.
                    Point3D currentPos = CurrentPosition;
                    // The safe position is the instrument coordinate of raw device position 0 on
                    // every axis. The final wait expects the homed devices to end up there.
                    Point3D safePos = InstrumentPositionFromDevicePosition(new Point3D(0, 0, 0));

                    foreach (var axisHomeData in axisHomeOrder)
                    {
                        if (axisHomeData.MoveSequence != prevMoveSeqValue)
                        {
                            // NO_CHECK selects the non-imaging threshold for the position check
                            // that follows the idle wait.
                            WaitUntilAllAxesIdle(currentPos, XYZStageWaitType.NO_CHECK);
                        }


                        Mimelia.Motion.Ascii.Device device;
                        device = Array.Find(_mimeliaMotor.AttachedDevices, element => element.DeviceAddress == axisHomeData.DeviceID);
                        // A configured axis with no attached device stops homing with an
                        // exception, which the catch below reports as XYZStageHomeError.
                        if (device == null)
                        {
                            throw new Exception(String.Format("No stage device with ID {0}.", axisHomeData.DeviceID));
                        }

                        // Results are ANDed, so one device reporting false makes the call return
                        // false, while the remaining axes are still homed.
                        ret &= _mimeliaMotor.HomeOneDevice(device, false);
                        prevMoveSeqValue = axisHomeData.MoveSequence;
                        double axis_pos = GetAxisPosition(safePos, axisHomeData.InstrumentAxis);
                        currentPos = SetAxisPosition(currentPos, axis_pos, axisHomeData.InstrumentAxis);
                    }

                    // Uses SETUP, so every axis must come within 0.001 of the safe position within
                    // 30 seconds.
                    ret &= WaitUntilAllAxesIdle(safePos, XYZStageWaitType.SETUP);

                    // Logs the reached position converted back to device units.
                    var home_pos = _xyzData.AxisPositionToDevicePosition(CurrentPosition);
                    LCLog.Debug("XYZ Home position: " + home_pos);
                }
                catch (Exception ex)
                {
                    _mimeliaMotor.LogWarnings();
                    throw new BranoTroException(SolmetoErrorCodes.XYZStageHomeError, ex.Message, ex);
                }
            }

            LCLog.Info(String.Format("HomeAllDevices return: {0}.", ret));
            return ret;
        }

        /// <summary>
        /// Returns the coordinate of pos that matches the axis. Any value other than X, Y or Z
        /// throws, including the -1 that GetMoveAxisIfSingle puts out when no single axis moves.
        /// </summary>
        private double GetAxisPosition(Point3D pos, InstrumentAxis axis)
        {
            double axis_pos = 0;
            if (axis == InstrumentAxis.X)
            {
                axis_pos = pos.X;
            }
            else if (axis == InstrumentAxis.Y)
            {
                axis_pos = pos.Y;
            }
            else if (axis == InstrumentAxis.Z)
            {
                axis_pos = pos.Z;
            }
            else
            {
                throw new BranoTroException(SolmetoErrorCodes.XYZStageInitializationError, "Invalid Axis");
            }
            return axis_pos;
        }

        private Point3D SetAxisPosition(Point3D pos, double axis_pos, InstrumentAxis axis)
        {
            // new_pos refers to the same object as pos, so the caller's point is changed as well
            // as returned.
            Point3D new_pos = pos;
            if (axis == InstrumentAxis.X)
            {
                new_pos.X = axis_pos;
            }
            else if (axis == InstrumentAxis.Y)
            {
                new_pos.Y = axis_pos;
            }
            else if (axis == InstrumentAxis.Z)
            {
                new_pos.Z = axis_pos;
            }
            else
            {
                throw new BranoTroException(SolmetoErrorCodes.XYZStageInitializationError, "Invalid Axis");
            }
            return new_pos;
        }

        #region position check
        private bool IsNewPositionSafe(int deviceID, double position, bool is_absolute, out Point3D new_device_position, out Point3D curr_device_position)
        {
            new_device_position = null;
            curr_device_position = null;
            // With the check disabled, both out points stay null and the move is allowed. Callers
            // format those points only when this returns false, which cannot happen in that case.
            if (!_positionSafetyCheckEnabled)
            {
                return true;
            }

            curr_device_position = new Point3D();
            // The check works in raw device units. All three devices are read so that the full
            // current and proposed positions can be compared.
            curr_device_position.X = GetDevicePosition(_xyzData.InstrumentAxes[(int)InstrumentAxis.X].DeviceID);
            curr_device_position.Y = GetDevicePosition(_xyzData.InstrumentAxes[(int)InstrumentAxis.Y].DeviceID);
            curr_device_position.Z = GetDevicePosition(_xyzData.InstrumentAxes[(int)InstrumentAxis.Z].DeviceID);

            Point3D curr_axis_position = new Point3D();
            curr_axis_position.X = _xyzData.InstrumentAxes[(int)InstrumentAxis.X].DevicePositionToAxisPosition(curr_device_position.X);
            curr_axis_position.Y = _xyzData.InstrumentAxes[(int)InstrumentAxis.Y].DevicePositionToAxisPosition(curr_device_position.Y);
            curr_axis_position.Z = _xyzData.InstrumentAxes[(int)InstrumentAxis.Z].DevicePositionToAxisPosition(curr_device_position.Z);

            // The proposed position starts as a copy, so the current position stays unchanged for
            // the comparison.
            new_device_position = curr_device_position.Copy();

            // Only the component whose DeviceID matches is changed: it is set to position for an
            // absolute move or offset by it for a relative one. An unknown deviceID leaves the
            // proposal equal to the current position. Example: with current X at 5.0, a relative
            // move of 1.5 on the X device proposes X at 6.5.
            if (deviceID == _xyzData.InstrumentAxes[(int)InstrumentAxis.X].DeviceID)
            {
                new_device_position.X = is_absolute ? (position) : (new_device_position.X + position);
            }
            else if (deviceID == _xyzData.InstrumentAxes[(int)InstrumentAxis.Y].DeviceID)
            {
                new_device_position.Y = is_absolute ? (position) : (new_device_position.Y + position);
            }
            else if (deviceID == _xyzData.InstrumentAxes[(int)InstrumentAxis.Z].DeviceID)
            {
                new_device_position.Z = is_absolute ? (position) : (new_device_position.Z + position);
            }

            Point3D new_axis_position = new Point3D();
            new_axis_position.X = _xyzData.InstrumentAxes[(int)InstrumentAxis.X].DevicePositionToAxisPosition(new_device_position.X);
            new_axis_position.Y = _xyzData.InstrumentAxes[(int)InstrumentAxis.Y].DevicePositionToAxisPosition(new_device_position.Y);
            new_axis_position.Z = _xyzData.InstrumentAxes[(int)InstrumentAxis.Z].DevicePositionToAxisPosition(new_device_position.Z);

            // The instrument control makes the decision, given the INSTRUMENT_ORIGIN move type and
            // the current and proposed device positions.
            return _insControl.IsMoveSafe(SafeMoveType.INSTRUMENT_ORIGIN, curr_device_position, new_device_position);
        }

        private bool IsHomePositionSafe(int deviceID, out Point3D new_device_position, out Point3D curr_device_position)
        {
            new_device_position = null;
            curr_device_position = null;
            if (!_positionSafetyCheckEnabled)
            {
                return true;
            }

            curr_device_position = new Point3D();
            curr_device_position.X = GetDevicePosition(_xyzData.InstrumentAxes[(int)InstrumentAxis.X].DeviceID);
            curr_device_position.Y = GetDevicePosition(_xyzData.InstrumentAxes[(int)InstrumentAxis.Y].DeviceID);
            curr_device_position.Z = GetDevicePosition(_xyzData.InstrumentAxes[(int)InstrumentAxis.Z].DeviceID);

            // Same check as IsNewPositionSafe, except that the homed device's proposed coordinate
            // is raw 0.
            new_device_position = curr_device_position.Copy();

            // use the device position as axis position since the axis position is still the same (unchanged) 
            // at this time of the check, and will be changed after home command is issued.
            if (deviceID == _xyzData.InstrumentAxes[(int)InstrumentAxis.X].DeviceID)
            {
                new_device_position.X = 0;
            }
            else if (deviceID == _xyzData.InstrumentAxes[(int)InstrumentAxis.Y].DeviceID)
            {
                new_device_position.Y = 0;
            }
            else if (deviceID == _xyzData.InstrumentAxes[(int)InstrumentAxis.Z].DeviceID)
            {
                new_device_position.Z = 0;
            }

            Point3D curr_axis_position = new Point3D();
            curr_axis_position.X = _xyzData.InstrumentAxes[(int)InstrumentAxis.X].DevicePositionToAxisPosition(curr_device_position.X);
            curr_axis_position.Y = _xyzData.InstrumentAxes[(int)InstrumentAxis.Y].DevicePositionToAxisPosition(curr_device_position.Y);
            curr_axis_position.Z = _xyzData.InstrumentAxes[(int)InstrumentAxis.Z].DevicePositionToAxisPosition(curr_device_position.Z);

            Point3D new_axis_position = new Point3D();
            new_axis_position.X = _xyzData.InstrumentAxes[(int)InstrumentAxis.X].DevicePositionToAxisPosition(new_device_position.X);
            new_axis_position.Y = _xyzData.InstrumentAxes[(int)InstrumentAxis.Y].DevicePositionToAxisPosition(new_device_position.Y);
            new_axis_position.Z = _xyzData.InstrumentAxes[(int)InstrumentAxis.Z].DevicePositionToAxisPosition(new_device_position.Z);

            return _insControl.IsMoveSafe(SafeMoveType.INSTRUMENT_ORIGIN, curr_device_position, new_device_position);
        }
        private bool GetMoveAxisIfSingle(Point3D new_pos, Point3D curr_pos, out InstrumentAxis move_axis, out double new_axis_pos)
        {
            // Differences of 0.002 or less count as no movement on that axis.
            var TOLERANCE = 0.002;

            int count = 0;
            move_axis = (InstrumentAxis)(-1);
            new_axis_pos = 0;

            if (Math.Abs(new_pos.X - curr_pos.X) > TOLERANCE)
            {
                move_axis = InstrumentAxis.X;
                new_axis_pos = new_pos.X;
                count++;
            }

            if (Math.Abs(new_pos.Y - curr_pos.Y) > TOLERANCE)
            {
                move_axis = InstrumentAxis.Y;
                new_axis_pos = new_pos.Y;
                count++;
            }

            if (Math.Abs(new_pos.Z - curr_pos.Z) > TOLERANCE)
            {
                move_axis = InstrumentAxis.Z;
                new_axis_pos = new_pos.Z;
                count++;

            }

            // With zero or several moving axes, the outputs are reset to the invalid axis -1 and
            // 0, and false is returned. With exactly one moving axis, they hold that axis and its
            // new coordinate.
            if (count != 1)
            {
                move_axis = (InstrumentAxis)(-1);
                new_axis_pos = 0;
            }
            return count == 1;
        }

        #endregion

        #endregion

        #region public methods

        public bool HomeDevice(int deviceID)
        {
            bool ret = false;

            LCLog.Info(String.Format("Homing Device: {0} ...", deviceID));

            try
            {
                Point3D new_pos;
                Point3D curr_pos;
                // The safety check runs before the connection check and outside the move lock, and
                // it reads every device position.
                if (!IsHomePositionSafe(deviceID, out new_pos, out curr_pos))
                {
                    string msg = string.Format("XYZ stage safe move check: ({0}, {1}, {2}) is an unsafe position or ", new_pos.X, new_pos.Y, new_pos.Z);
                    msg += string.Format("it can't be directly moved to from the current position ({0}, {1}, {2}).", curr_pos.X, curr_pos.Y, curr_pos.Z);
                    throw new BranoTroException(SolmetoErrorCodes.XYZStageUnsafePosition, msg);
                }

                // When no connection is open, the device is not homed and false is returned
                // without an error.
                if (IsConnectionOK)
                {
                    lock (_lockMove)
                    {
                        Mimelia.Motion.Ascii.Device device;
                        device = Array.Find(_mimeliaMotor.AttachedDevices, element => element.DeviceAddress == deviceID);

                        if (device != null)
                        {
                            // This call passes true for HomeOneDevice's flag, where HomeAllDevices
                            // passes false.
                            ret = _mimeliaMotor.HomeOneDevice(device, true);
                        }
                        else
                        {
                            throw new Exception(String.Format("No device for device {0}.", deviceID));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The only catch wraps everything, so an unsafe-position BranoTroException reaches
                // callers as the inner exception of an XYZStageHomeError.
                _mimeliaMotor.LogWarnings();
                throw new BranoTroException(SolmetoErrorCodes.XYZStageHomeError, String.Format("Home Device: {0} error: {1}", deviceID, ex.Message), ex);
            }
            
            LCLog.Info(String.Format("Home Device: {0} return: {1}", deviceID, ret));
            return ret;
        }
        public bool MoveDevice(int deviceID, double position, bool wait_until_idle = true)
        {
            bool ret = false;
            try
            {
                Point3D new_pos;
                Point3D curr_pos;
                // The safety check reads every device position before the lock is taken; with the
                // check disabled it returns at once.
                if (!IsNewPositionSafe(deviceID, position, true, out new_pos, out curr_pos))
                {
                    string msg = string.Format("XYZ stage safe move check: ({0}, {1}, {2}) is an unsafe position or ", new_pos.X, new_pos.Y, new_pos.Z);
                    msg += string.Format("it can't be directly moved to from the current position ({0}, {1}, {2}).", curr_pos.X, curr_pos.Y, curr_pos.Z);
                    throw new BranoTroException(SolmetoErrorCodes.XYZStageUnsafePosition, msg);
                }

                // With no connection the call returns false without moving or throwing.
                if (IsConnectionOK)
                {
                    lock (_lockMove)
                    {
                        Mimelia.Motion.Ascii.Device device;
                        device = Array.Find(_mimeliaMotor.AttachedDevices, element => element.DeviceAddress == deviceID);

                        if (device != null)
                        {
                            // MoveAbsolute returns a position. When waiting, the move counts as
                            // done only if that position is within 0.01 device units of the
                            // target; for example, with a target of 12.5, a reading of 12.495
                            // passes and 12.48 throws.
                            double currPos = _mimeliaMotor.MoveAbsolute(device, position, wait_until_idle);
                            if (wait_until_idle)
                            {
                                ret = Math.Abs(currPos - position) < 0.01;
                            }
                            else
                            {
                                // Without waiting, an accepted command is enough; position checks
                                // are left to callers such as Move.
                                ret = true;
                            }
                            if (!ret)
                            {
                                throw new Exception(string.Format("Did not move to the required position: {0}. It only moved to {1}.", position, currPos));
                            }
                        }
                        else
                        {
                            throw new Exception(String.Format("No device for device {0}.", deviceID));
                        }
                    }
                }
            }
            catch (BranoTroException)
            {
                // A BranoTroException, including an unsafe-position rejection, is rethrown
                // unchanged so its error code survives; any other exception becomes
                // XYZStageMoveError.
                _mimeliaMotor.LogWarnings();
                throw;
            }
            catch (Exception ex)
            {
                _mimeliaMotor.LogWarnings();
                throw new BranoTroException(SolmetoErrorCodes.XYZStageMoveError, String.Format("Move Device {0} error: {1}", deviceID, ex.Message), ex);
            }
            
            LCLog.Debug(String.Format("Move axis: {0} to position: {1} return: {2}.", deviceID, position.ToString("0.000"), ret));
            return ret;
        }
        public bool MoveDeviceBy(int deviceID, double position, bool wait_until_idle = true)
        {
            bool ret = false;
            try
            {
                Point3D new_pos;
                Point3D curr_pos;
                // Here the safety check treats position as an offset from the current device
                // position.
                if (!IsNewPositionSafe(deviceID, position, false, out new_pos, out curr_pos))
                {
                    string msg = "XYZ stage safe move check: " + new_pos + " is an unsafe position or ";
                    msg += "it can't be directly moved to from the current position " + curr_pos + ".";
                    throw new BranoTroException(SolmetoErrorCodes.XYZStageUnsafePosition, msg);
                }

                if (IsConnectionOK)
                {
                    lock (_lockMove)
                    {
                        Mimelia.Motion.Ascii.Device device;
                        device = Array.Find(_mimeliaMotor.AttachedDevices, element => element.DeviceAddress == deviceID);

                        // The move command is relative. With wait_until_idle, the returned
                        // position is compared with position within 0.01, as in MoveDevice.
                        double currPos = _mimeliaMotor.MoveRelative(device, position, wait_until_idle);
                        if (wait_until_idle)
                        {
                            ret = Math.Abs(currPos - position) < 0.01;
                        }
                        else
                        {
                            ret = true;
                        }
                        if (!ret)
                        {
                            throw new Exception(string.Format("Did not move to the required position: {0}. It only moved to {1}.", position, currPos));
                        }
                    }
                }
            }
            catch (BranoTroException)
            {
                // Same split as MoveDevice: stage exceptions keep their code, and any other
                // exception becomes XYZStageMoveError.
                _mimeliaMotor.LogWarnings();
                throw;
            }
            catch (Exception ex)
            {
                _mimeliaMotor.LogWarnings();
                throw new BranoTroException(SolmetoErrorCodes.XYZStageMoveError, String.Format("Move Device: {0} by {1} error: {2}", deviceID, position, ex.Message), ex);
            }
            LCLog.Debug(String.Format("Move Device: {0} by {1} return: {2}.", deviceID, position.ToString("0.000"), ret));
            return ret;
        }
        public double GetDevicePosition(int deviceID)
        {
            // Returns -1 without reading when no connection is open, so CurrentPosition then
            // converts -1 on each axis instead of failing.
            double pos = -1;
            try
            {
                if (IsConnectionOK)
                {
                    Mimelia.Motion.Ascii.Device device;
                    device = Array.Find(_mimeliaMotor.AttachedDevices, element => element.DeviceAddress == deviceID);

                    if (device != null)
                    {
                        pos = _mimeliaMotor.GetPosition(device);
                    }
                    else
                    {
                        // An ID with no attached device throws, and the catch reports it as
                        // XYZStageError.
                        throw new Exception(String.Format("No device for device {0}.", deviceID));
                    }
                }
            }
            catch (Exception ex)
            {
                _mimeliaMotor.LogWarnings();
                throw new BranoTroException(SolmetoErrorCodes.XYZStageError, "GetPosition error: " + ex.Message, ex);
            }
            return pos;
        }
        public bool MoveDeviceAtVelocity(int deviceID, double velocity)
        {
            bool ret = false;
            try
            {
                // These moves run only after EnablePositionSafetyCheck(false); while the check is
                // on they throw XYZStageUnsafePosition before touching any device.
                if (_positionSafetyCheckEnabled)
                {
                    throw new BranoTroException(SolmetoErrorCodes.XYZStageUnsafePosition, "XYZ stage safe move check: Move at velocity is an unsafe move.");
                }

                if (IsConnectionOK)
                {
                    lock (_lockMove)
                    {
                        Mimelia.Motion.Ascii.Device device;
                        device = Array.Find(_mimeliaMotor.AttachedDevices, element => element.DeviceAddress == deviceID);

                        if (device != null)
                        {
                            // Starts motion at the given velocity; this method itself neither
                            // waits for nor stops that motion.
                            _mimeliaMotor.MoveVelocity(device, velocity);
                            ret = true;
                        }
                        else
                        {
                            throw new Exception(String.Format("No device for device {0}.", deviceID));
                        }
                    }
                }
            }
            catch (BranoTroException)
            {
                _mimeliaMotor.LogWarnings();
                throw;
            }
            catch (Exception ex)
            {
                _mimeliaMotor.LogWarnings();
                throw new BranoTroException(SolmetoErrorCodes.XYZStageMoveError, "MoveVelocity error: " + ex.Message, ex);
            }
            LCLog.Debug(String.Format("MoveVelocity #{0} at {1} => result: {2} ", deviceID, velocity, ret));
            return ret;
        }
        public bool MoveDeviceToMax(int deviceID)
        {
            bool ret = false;
            try
            {
                // Refused with XYZStageUnsafePosition while the safety check is on, like
                // MoveDeviceAtVelocity.
                if (_positionSafetyCheckEnabled)
                {
                    throw new BranoTroException(SolmetoErrorCodes.XYZStageUnsafePosition, "XYZ stage safe move check: Move to Max is an unsafe move.");
                }

                if (IsConnectionOK)
                {
                    lock (_lockMove)
                    {
                        Mimelia.Motion.Ascii.Device device;
                        device = Array.Find(_mimeliaMotor.AttachedDevices, element => element.DeviceAddress == deviceID);

                        if (device != null)
                        {
                            _mimeliaMotor.MoveToMax(device);
                            ret = true;
                        }
                        else
                        {
                            throw new Exception(String.Format("No device for device {0}.", deviceID));
                        }
                    }
                }
            }
            catch (BranoTroException)
            {
                _mimeliaMotor.LogWarnings();
                throw;
            }
            catch (Exception ex)
            {
                _mimeliaMotor.LogWarnings();
                throw new BranoTroException(SolmetoErrorCodes.XYZStageMoveError, "MoveToMax error: " + ex.Message, ex);
            }
            LCLog.Debug(String.Format("Move device: {0} to MAX with result {1}.", deviceID, ret));
            return ret;
        }
        public bool MoveDeviceToMin(int deviceID)
        {
            bool ret = false;
            try
            {
                // Same guard and error handling as MoveDeviceToMax, calling MoveToMin instead.
                if (_positionSafetyCheckEnabled)
                {
                    throw new BranoTroException(SolmetoErrorCodes.XYZStageUnsafePosition, "XYZ stage safe move check: Move to Min is an unsafe move.");
                }

                if (IsConnectionOK)
                {
                    lock (_lockMove)
                    {
                        Mimelia.Motion.Ascii.Device device;
                        device = Array.Find(_mimeliaMotor.AttachedDevices, element => element.DeviceAddress == deviceID);

                        if (device != null)
                        {
                            _mimeliaMotor.MoveToMin(device);
                            ret = true;
                        }
                        else
                        {
                            throw new Exception(String.Format("No device for device {0}.", deviceID));
                        }
                    }
                }
            }
            catch (BranoTroException)
            {
                _mimeliaMotor.LogWarnings();
                throw;
            }
            catch (Exception ex)
            {
                _mimeliaMotor.LogWarnings();
                throw new BranoTroException(SolmetoErrorCodes.XYZStageMoveError, "MoveToMin error: " + ex.Message, ex);
            }
            LCLog.Debug(String.Format("Move device: {0} to MIN with result {1}.", deviceID, ret));
            return ret;
        }
        public string GetListDevices()
        {
            string result = "";
            // Returns an empty string when no connection is open; otherwise a JSON array with one
            // entry per attached device.
            if (IsConnectionOK)
            {
                List<MimeliaDeviceModel> deviceModelList = new List<MimeliaDeviceModel>();
                foreach (var device in _mimeliaMotor.AttachedDevices)
                {
                    var onemodel = new MimeliaDeviceModel();
                    onemodel.DeviceNumber = device.DeviceAddress;
                    onemodel.DeviceName = device.Name;
                    onemodel.SerialNumber = device.SerialNumber;
                    onemodel.FirmwareVersion = String.Format("{0}.{1}", device.FirmwareVersion.Major, device.FirmwareVersion.Minor);
                    // Reads each device's live raw position, so the list also carries a snapshot
                    // of positions.
                    onemodel.AxisPosition = _mimeliaMotor.GetPosition(device);
                    // Single throws unless exactly one configured axis uses this device address,
                    // and that exception is not caught in this method.
                    var axis = _xyzData.InstrumentAxes.Single(i => i.DeviceID == onemodel.DeviceNumber);
                    onemodel.InstrumentAxis = axis.InstrumentAxis;
                    deviceModelList.Add(onemodel);
                }
                result = Serialization.ToJson(deviceModelList);
            }
            return result;
        }
        public string GetListDevicesPosition()
        {
            string result = "";
            if (IsConnectionOK)
            {
                // Returns an empty string without a connection; otherwise the motor layer's
                // serialized device positions.
                result = _mimeliaMotor.SerializerDevicesPosition();
            }
            return result;
        }
        #endregion
    }
}
