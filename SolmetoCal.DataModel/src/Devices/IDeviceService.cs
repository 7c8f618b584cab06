/*
 * Operations over an instrument's versioned device list: read a version's devices, save a list
 * with its author, and query the latest version's number, time and author, or all versions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolmetoCal.DataModel.Devices
{
    public interface IDeviceService
    {
        Task<List<DeviceDto>> GetDeviceList(string serialNumber, int? version = null, bool everyDevice = false);
        Task SaveDeviceList(string serialNumber, List<DeviceDto> devices, string who);
        Task<int> GetCurrentVersionNumber(string serialNumber);
        (DateTimeOffset When, string who, int version) GetCurrentVersionInfo(List<DeviceHistory> histories);
        Task<List<DeviceHistory>> GetAllDeviceHistory(string serialNumber);
    }
}
