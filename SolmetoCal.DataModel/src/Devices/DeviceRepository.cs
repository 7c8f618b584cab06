/*
 * Loads and saves versioned device histories per instrument serial number, caching each list in
 * memory after its first read from a Devices.json file in that serial number's history folder.
 * Saves change the cached list in place, then write the whole list back.
 */
using SolmetoCal.DataModel.Repositories;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SolmetoCal.DataModel.Devices
{
    public class DeviceRepository : IDeviceRepository
    {
        private readonly Dictionary<string, List<DeviceHistory>> _deviceHistory = new Dictionary<string, List<DeviceHistory>>();

        public async Task<DeviceHistory> GetDeviceHistoryAsync(string serialNumber, int? version = null)
        {
            var histories = await GetAllDeviceHistory(serialNumber);
            // No version means the highest stored one; an empty history gives 0, which matches no
            // entry, so null is returned. E.g. versions 1, 2, 3 with no argument return version 3.
            version ??= histories.Max(x => x?.Version) ?? 0;

            return histories.FirstOrDefault(h => h.Version == version);
        }

        public async Task<List<DeviceHistory>> GetAllDeviceHistory(string serialNumber)
        {
            if (!_deviceHistory.ContainsKey(serialNumber))
            {
                // A null result from the file store is cached as an empty list.
                var histories = await GetRepository(serialNumber).Get<DeviceHistory>() ?? new List<DeviceHistory>();
                _deviceHistory[serialNumber] = histories;
            }

            return _deviceHistory[serialNumber];
        }

        public async Task SaveDevicesHistoryAsync(string serialNumber, DeviceHistory deviceHistory)
        {
            var updatedHistory = await GetAllDeviceHistory(serialNumber);

            // An entry with the same version is replaced, not duplicated, so saving an unchanged
            // list overwrites the latest version.
            var existingHistory = updatedHistory.Find(h => h.Version == deviceHistory.Version);
            if (existingHistory != null)
            {
                updatedHistory.Remove(existingHistory);
            }

            updatedHistory.Add(deviceHistory);
            await GetRepository(serialNumber).Persist(updatedHistory);
        }

        private IRepository GetRepository(string serialNumber)
        {
            var filePath = RunningConfigManager.GetApplicationHistoryLocation(serialNumber);
            return new RepositoryJson(Path.Combine(filePath, "Devices.json"));

        }
    }
}
