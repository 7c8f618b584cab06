/*
 * Simulates an XYZ stage without hardware. It keeps one in-memory Point3D as the position, sleeps
 * for the delays configured under SystemConfig.Simulation to mimic motion timing, and reports
 * success from every command. Axis moves, homing and relative moves change that shared position,
 * and GetAxisPosition and CurrentPosition read it back. SetModuleData must run before
 * InstrumentOrigin, MoveToSafePosition or the coordinate conversions, since they dereference the
 * stage data it stores. The device-number methods only sleep and log; they leave the simulated
 * position unchanged.
 */
using BrineTo.DataModel;
using System.Collections.Generic;
using System.Threading;
using Mimelia.Motion.Ascii;
using BranoTro.Common;
using log4net;
using BranoTro.ExceptionHandler;
using Unity;

namespace BranoTro.XYZStage
{
    /// <summary>
    /// Implements the stage, device-info and stage-device interfaces so the simulator can be
    /// resolved wherever the real stage is expected.
    /// </summary>
    public class SimulatedXYZStage : IXYZStage, IDeviceInfo, IStageDevice
    {
        private readonly ILog LCLog = LogManager.GetLogger("HdwDev");
        /// <summary>
        /// The single source of truth for the simulated position; CurrentPosition hands out this
        /// same reference, so per-axis moves that mutate it in place are visible through an earlier
        /// CurrentPosition result.
        /// </summary>
        private Point3D _currPosition = new Point3D();

        private XYZStageControl _motorControl;
        private IInstrumentControl _insControl;

        private bool _isInitialized;
        private XYZStageModuleData _xyzData;
        /// <summary>
        /// Resolved from the container on every read rather than cached.
        /// </summary>
        private InstrumentData InstrumentData => UnityIoC.AppContainer.Resolve<InstrumentData>();

        public IInstrumentControl InstrumentControl => _insControl;

        public bool IsConnectionOK { get; set; }


        public SimulatedXYZStage(XYZStageControl control)
        {
            // init
            _motorControl = control;
            // All simulated delays are read through this instrument control's SystemConfig at each
            // call, so configuration changes take effect on the next command.
            _insControl = control.InstrumentControl;
            _isInitialized = false;
            LCLog.Debug("SimulatedXYZStage");
        }
        public bool IsInitialized => _isInitialized;
        public string COMPort { get; set; }

        public Point3D CurrentPosition => _currPosition;
        public Point3D InstrumentOrigin {
            get { 
                // Builds a new point from the per-axis origins, indexing InstrumentAxes by the
                // enum value; throws NullReferenceException if SetModuleData has not run yet.
                return new Point3D(_xyzData.InstrumentAxes[(int)InstrumentAxis.X].InstrumentOrigin, 
                                _xyzData.InstrumentAxes[(int)InstrumentAxis.Y].InstrumentOrigin,
                            _xyzData.InstrumentAxes[(int)InstrumentAxis.Z].InstrumentOrigin);
            }
            // Writes straight into the stage data held from the system config, so the change is
            // seen by everything else sharing that config object.
            set {
                // only assgin to moduleData. no need to assign to deviceAxes
                _xyzData.InstrumentAxes[(int)InstrumentAxis.X].InstrumentOrigin = value.X;
                _xyzData.InstrumentAxes[(int)InstrumentAxis.Y].InstrumentOrigin = value.Y;
                _xyzData.InstrumentAxes[(int)InstrumentAxis.Z].InstrumentOrigin = value.Z;
            }
        }
        /// <summary>
        /// The stored reference comes from the instrument's SystemConfig.XYZStage, so the
        /// moduleData argument does not decide what is kept; later origin edits and conversions
        /// work on the shared config object.
        /// </summary>
        public void SetModuleData(XYZStageModuleData moduleData)
        {
            // just get the reference
            _xyzData = _insControl.SystemConfig.XYZStage;
        }

        /// <summary>
        /// Sets the flag before the normal-length delay, so IsInitialized already reads true while
        /// the delay runs; the result is always true.
        /// </summary>
        public bool Initialize()
        {
            _isInitialized = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayNormal);
            LCLog.Debug("SimulatedXYZStage Initialize " + COMPort + ".");
            return _isInitialized;
        }

        /// <summary>
        /// Waits the short delay and returns the initialized flag, which this method sets to true.
        /// </summary>
        public bool Close()
        {
            _isInitialized = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug("SimulatedXYZStage Close " + COMPort + ".");
            return _isInitialized;
        }
        /// <summary>
        /// Returns a one-element list describing the simulated stage.
        /// </summary>
        public List<DeviceInfo> GetDeviceInfo()
        {
            var devicesInfo = new List<DeviceInfo>();

            var xyzStageInfo = new DeviceInfo("XYZ Stage", "Simulated Stage");
            devicesInfo.Add(xyzStageInfo);

            return devicesInfo;
        }

        public bool Home()
        {
            LCLog.Debug("SimulatedXYZStage Home.");
            // The chained assignment zeroes all three axes in place on the existing point, before
            // the delay.
            _currPosition.Z = _currPosition.Y = _currPosition.X = 0;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayNormal);
            return true;
        }
        public bool MoveToSafePosition()
        {
            LCLog.Debug("SimulatedXYZStage MoveToSafePosition.");
            // Only Y moves, to the axis position that corresponds to device position 0 in the
            // stage data; X and Z keep their values.
            _currPosition.Y = _xyzData.DevicePositionToAxisPosition(InstrumentAxis.Y, 0);
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayNormal);
            return true;
        }
        /// <summary>
        /// The flag is not stored, so the simulator's behaviour does not change whether the check
        /// is enabled or not.
        /// </summary>
        public bool EnablePositionSafetyCheck(bool enabled)
        {
            LCLog.Info("SimulatedXYZStage EnablePositionSafetyCheck.");
            return true;
        }
        /// <summary>
        /// Any axis other than X or Y falls through to Z; the wait type has no effect, and the
        /// position is updated before the fast delay rather than after it.
        /// </summary>
        public bool Move(InstrumentAxis axis, double pos, XYZStageWaitType wait_type = XYZStageWaitType.PositionCheck)
        {
            LCLog.Debug($"SimulatedXYZStage Move axis {axis} at postion {pos}.");
            if (axis == InstrumentAxis.X)
            {
                _currPosition.X = pos;
            }
            else if (axis == InstrumentAxis.Y)
            {
                _currPosition.Y = pos;
            }
            else
            {
                _currPosition.Z = pos;
            }
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayFast);
            return true;
        }

        /// <summary>
        /// Replaces the stored point with pos.Copy(), so a point obtained earlier from
        /// CurrentPosition is no longer the object that later moves update.
        /// </summary>
        public bool Move(Point3D pos, XYZStageWaitType wait_type = XYZStageWaitType.PositionCheck)
        {
            LCLog.Info($"SimulatedXYZStage Move X at {pos.X}, Y at {pos.Y}, Z at {pos.Z} with result true.");
            _currPosition = pos.Copy();
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayFast);
            return true;
        }

        /// <summary>
        /// Behaves like the single-point Move, storing a copy of new_pos.
        /// </summary>
        public bool Move(Point3D new_pos, Point3D prev_pos, XYZStageWaitType wait_type = XYZStageWaitType.PositionCheck)
        {
            LCLog.Info($"SimulatedXYZStage Move X at {new_pos.X}, Y at {new_pos.Y}, Z at {new_pos.Z} with result true.");
            _currPosition = new_pos.Copy();
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayFast);
            return true;
        }

        /// <summary>
        /// Adds pos to one axis; for example X at 5.0 with MoveBy(X, -2.0) ends at 3.0. As in Move,
        /// any axis other than X or Y is treated as Z.
        /// </summary>
        public bool MoveBy(InstrumentAxis axis, double pos, XYZStageWaitType wait_type = XYZStageWaitType.PositionCheck)
        {
            LCLog.Info($"SimulatedXYZStage Move axis {axis} by {pos}.");
            if (axis == InstrumentAxis.X)
            {
                _currPosition.X += pos;
            }
            else if (axis == InstrumentAxis.Y)
            {
                _currPosition.Y += pos;
            }
            else
            {
                _currPosition.Z += pos;
            }
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayFast);
            return true;
        }

        /// <summary>
        /// Adds each component in place; for example a position of (1, 2, 3) moved by (0.5, 0, -1)
        /// becomes (1.5, 2, 2).
        /// </summary>
        public bool MoveBy(Point3D pos, XYZStageWaitType wait_type = XYZStageWaitType.PositionCheck)
        {
            LCLog.Info($"SimulatedXYZStage Move X by {pos.X}, Y at {pos.Y}, Z at {pos.Z} with result true.");
            this._currPosition.X += pos.X;
            this._currPosition.Y += pos.Y;
            this._currPosition.Z += pos.Z;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayFast);
            return true;
        }
        /// <summary>
        /// Always reports idle, so callers that poll this return on the first check.
        /// </summary>
        public bool IsBusy()
        {
            return false;
        }

        /// <summary>
        /// The target and check type are not used; the method just waits the normal delay and
        /// reports success.
        /// </summary>
        public bool WaitUntilAllAxesIdle(Point3D targetPos = null, XYZStageWaitType position_check_type = XYZStageWaitType.PositionCheck)
        {
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayNormal);
            LCLog.Debug("SimulatedXYZStage WaitUntilAllAxesIdle with result true.");
            return true;
        }

        /// <summary>
        /// Waits only the fast delay and reports that the target was reached, whatever targetPos
        /// holds.
        /// </summary>
        public bool WaitUntilAllAxesCloseToTarget(Point3D targetPos, XYZStageWaitType wait_type = XYZStageWaitType.PositionCheck)
        {
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayFast);
            LCLog.Debug("SimulatedXYZStage WaitUntilAllAxesCloseToTarget with result true.");
            return true;
        }
        /// <summary>
        /// There is no motion to stop; only the short delay is simulated.
        /// </summary>
        public bool StopAll()
        {
            var result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug("SimulatedXYZStage StopAll with result true.");
            return result;
        }

        /// <summary>
        /// The short delay runs before the read, and the same X, Y, otherwise Z selection as Move
        /// picks the value.
        /// </summary>
        public double GetAxisPosition(InstrumentAxis axis)
        {
            var result = 0.0;

            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            if (axis == InstrumentAxis.X)
            {
                result = _currPosition.X;
            }
            else if (axis == InstrumentAxis.Y)
            {
                result = _currPosition.Y;
            }
            else
            {
                result = _currPosition.Z;
            }

            LCLog.Debug("SimulatedXYZStage GetAxisPosition with result true.");

            return result;
        }

        /// <summary>
        /// Converts each axis independently through its own axis data, so X, Y and Z never
        /// influence one another; requires SetModuleData first.
        /// </summary>
        public Point3D InstrumentPositionFromDevicePosition(Point3D device_pos)
        {
            var ins_pos = new Point3D();

            ins_pos.X = _xyzData.InstrumentAxes[(int)InstrumentAxis.X].DevicePositionToAxisPosition(device_pos.X);
            ins_pos.Y = _xyzData.InstrumentAxes[(int)InstrumentAxis.Y].DevicePositionToAxisPosition(device_pos.Y);
            ins_pos.Z = _xyzData.InstrumentAxes[(int)InstrumentAxis.Z].DevicePositionToAxisPosition(device_pos.Z);
            return ins_pos;
        }
        /// <summary>
        /// Same per-axis pattern as InstrumentPositionFromDevicePosition, using
        /// AxisPositionToDevicePosition for each component.
        /// </summary>
        public Point3D DevicePositionFromInstrumentPosition(Point3D ins_pos)
        {
            var device_pos = new Point3D();

            device_pos.X = _xyzData.InstrumentAxes[(int)InstrumentAxis.X].AxisPositionToDevicePosition(ins_pos.X);
            device_pos.Y = _xyzData.InstrumentAxes[(int)InstrumentAxis.Y].AxisPositionToDevicePosition(ins_pos.Y);
            device_pos.Z = _xyzData.InstrumentAxes[(int)InstrumentAxis.Z].AxisPositionToDevicePosition(ins_pos.Z);
            return device_pos;
        }

        /// <summary>
        /// The command string goes nowhere; the call costs the short delay and returns true.
        /// </summary>
        public bool SendCommand(string cmdStr)
        {
            var result = true;

            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug("SimulatedXYZStage SendCommand with result true.");
            return result;
        }
        /// <summary>
        /// Device-level calls leave the simulated position untouched, so GetAxisPosition reads the
        /// same before and after them.
        /// </summary>
        public bool HomeDevice(int deviceNum)
        {
            var result = true;

            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Debug($"SimulatedXYZStage HomeDevice with id = {deviceNum} return result true.");
            return result;
        }

        public bool MoveDevice(int deviceID, double pos, bool wait_until_idle = true)
        {
            var result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);

            LCLog.Debug($"SimulatedXYZStage MoveDevice with id = {deviceID} and pos= {pos} return result true.");
            return result;
        }
        public bool MoveDeviceBy(int deviceID, double pos, bool wait_until_idle = true)
        {
            var result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);

            LCLog.Debug($"SimulatedXYZStage MoveDeviceBy with id = {deviceID} and pos= {pos} return result true.");
            return result;
        }

        /// <summary>
        /// Always returns 0.0 for any device ID, whatever MoveDevice or MoveDeviceBy were called
        /// with earlier.
        /// </summary>
        public double GetDevicePosition(int deviceID)
        {
            var result = 0.0;

            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);

            LCLog.Debug($"SimulatedXYZStage GetDevicePosition with id = {deviceID} return result ={result}.");
            return result;
        }

        /// <summary>
        /// The velocity is only logged; no position changes over time.
        /// </summary>
        public bool MoveDeviceAtVelocity(int deviceNum, double velocity)
        {
            var result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);

            LCLog.Debug($"SimulatedXYZStage MoveDeviceAtVelocity with id = {deviceNum} and velocity ={velocity} return result true.");
            return result;
        }

        /// <summary>
        /// Does not move any simulated axis to a limit; only the short delay is simulated.
        /// </summary>
        public bool MoveDeviceToMax(int deviceNum)
        {
            var result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);

            LCLog.Debug($"SimulatedXYZStage MoveDeviceToMax with id = {deviceNum} return result true.");
            return result;
        }

        /// <summary>
        /// Same as MoveDeviceToMax: delay, log and a true result.
        /// </summary>
        public bool MoveDeviceToMin(int deviceNum)
        {
            var result = true;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);

            LCLog.Debug($"SimulatedXYZStage MoveDeviceToMin with id = {deviceNum} return result true.");
            return result;
        }
        /// <summary>
        /// Builds three fixed entries numbered 1 to 3 with zero axis positions and serializes them
        /// to JSON; unlike most methods here it applies no delay.
        /// </summary>
        public string GetListDevices()
        {
            var devInfoList = new List<MimeliaDeviceModel>();

            var dev1 = new MimeliaDeviceModel();

            dev1.DeviceNumber = 1;
            dev1.DeviceName = "Dev1";
            dev1.SerialNumber = 1;
            dev1.FirmwareVersion = "Firm1";
            dev1.AxisPosition = 0;

            devInfoList.Add(dev1);

            var dev2 = new MimeliaDeviceModel();
            dev2.DeviceNumber = 2;
            dev2.DeviceName = "Dev2";
            dev2.SerialNumber = 2;
            dev2.FirmwareVersion = "Firm2";
            dev2.AxisPosition = 0;

            devInfoList.Add(dev2);

            var dev3 = new MimeliaDeviceModel();

            dev3.DeviceNumber = 3;
            dev3.DeviceName = "Dev3";
            dev3.SerialNumber = 3;
            dev3.FirmwareVersion = "Firm3";
            dev3.AxisPosition = 0;

            devInfoList.Add(dev3);


            return Serialization.ToJson(devInfoList);
        }

        /// <summary>
        /// Returns an empty string after the short delay, so callers parsing this must handle empty
        /// input.
        /// </summary>
        public string GetListDevicesPosition()
        {
            var result = string.Empty;
            Thread.Sleep(_insControl.SystemConfig.Simulation.SimulatedDelayShort);

            LCLog.Debug($"SimulatedXYZStage GetListDevicesPosition return result {result}.");
            return result;

        }
    }
}
