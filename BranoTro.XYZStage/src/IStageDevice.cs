/*
 * Declares the per-device stage operations, addressed by integer device number: raw command
 * strings, homing, absolute and relative moves that can optionally block, velocity moves, limit
 * moves and position queries.
 */
namespace BranoTro.XYZStage
{
    public interface IStageDevice
    {
        bool SendCommand(string cmdStr);
        bool HomeDevice(int deviceNum);
        bool MoveDevice(int deviceID, double pos, bool wait_until_idle = true);
        bool MoveDeviceBy(int deviceID, double pos, bool wait_until_idle = true);
        double GetDevicePosition(int deviceID);
        bool MoveDeviceAtVelocity(int deviceNum, double velocity);
        bool MoveDeviceToMax(int deviceNum);
        bool MoveDeviceToMin(int deviceNum);
        string GetListDevices();
        string GetListDevicesPosition();
    }
}
