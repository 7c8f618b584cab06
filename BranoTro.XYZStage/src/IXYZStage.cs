/*
 * Declares the contract for a three-axis stage that is reached through a COM port name and also
 * exposes IDeviceInfo. It covers module data, initialize and close, homing, absolute and relative
 * moves per axis or by Point3D, waiting and position queries.
 */
using BranoTro.Common;
using BrineTo.DataModel;

namespace BranoTro.XYZStage
{
    public interface IXYZStage : IDeviceInfo
    {
        string COMPort { get; set; }
        bool IsInitialized { get; }
        Point3D InstrumentOrigin { get; set; }
        Point3D CurrentPosition { get; }

        void SetModuleData(XYZStageModuleData moduleData);
        bool Initialize();
        bool Close();
        bool Home();
        bool MoveToSafePosition();
        bool EnablePositionSafetyCheck(bool enabled);
        bool Move(InstrumentAxis axis, double pos, XYZStageWaitType wait_type = XYZStageWaitType.WaitUntilIdle);
        bool Move(Point3D pos, XYZStageWaitType wait_type = XYZStageWaitType.WaitUntilIdle);
        /// <summary>
        /// Takes the current position as an explicit argument as well as the target, unlike the
        /// overload above, which receives only the target.
        /// </summary>
        bool Move(Point3D new_pos, Point3D curr_pos, XYZStageWaitType wait_type = XYZStageWaitType.WaitUntilIdle);
        bool MoveBy(InstrumentAxis axis, double pos, XYZStageWaitType wait_type = XYZStageWaitType.WaitUntilIdle);
        bool MoveBy(Point3D pos, XYZStageWaitType wait_type = XYZStageWaitType.WaitUntilIdle);
        bool IsBusy();
        /// <summary>
        /// targetPos defaults to null, so a caller can wait for idle without naming a target
        /// position.
        /// </summary>
        bool WaitUntilAllAxesIdle(Point3D targetPos = null, XYZStageWaitType position_check_type = XYZStageWaitType.WaitUntilIdle);
        bool WaitUntilAllAxesCloseToTarget(Point3D targetPos, XYZStageWaitType wait_type = XYZStageWaitType.WaitUntilIdle);
        bool StopAll();
        double GetAxisPosition(InstrumentAxis axis);
        Point3D InstrumentPositionFromDevicePosition(Point3D device_pos);
        Point3D DevicePositionFromInstrumentPosition(Point3D ins_pos);
    }
}
