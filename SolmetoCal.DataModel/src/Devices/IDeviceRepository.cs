/*
 * Storage contract for per-serial-number device histories: read all versions, read one version
 * (latest when none is given), and save one version.
 */
using SolmetoCal.DataModel.Repositories;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolmetoCal.DataModel.Devices
{
    public interface IDeviceRepository
    {
        Task<List<DeviceHistory>> GetAllDeviceHistory(string serialNumber);
        Task<DeviceHistory> GetDeviceHistoryAsync(string serialNumber, int? version = null);
        Task SaveDevicesHistoryAsync(string serialNumber, DeviceHistory deviceHistory);
    }
}
