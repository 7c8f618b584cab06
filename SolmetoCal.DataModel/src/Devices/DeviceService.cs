/*
 * Keeps a versioned list of an instrument's devices, merging hardware-reported modules with
 * manually entered ones. When an instrument connects, its reported device info is merged on a
 * background task into the latest saved list and saved under the author "Instrument".
 * SaveDeviceList diffs any new list against the latest stored version, marks devices Added,
 * Modified, Removed or None, and either creates the next version or rewrites the current one. With
 * no stored history, reads return a default list of manual entry devices.
 */
using BranoTro.Common;
using BranoTro.Common.Extensions;
using BranoTro.Common.UI;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BrineTo.DataModel;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity;

namespace SolmetoCal.DataModel.Devices
{
    /// <summary>
    /// Each Description becomes the name of a default device when an instrument has no stored
    /// history.
    /// </summary>
    public enum ManualEntryDevices
    {
        [System.ComponentModel.Description("SBC")] SBC,
        [System.ComponentModel.Description("LED driver PCBA")] LedDriverPcba,
        [System.ComponentModel.Description("Main PCB-A")] MainPcba,
        [System.ComponentModel.Description("LCD PCBA")] LCDPcba,
        [System.ComponentModel.Description("Button PCBA")] ButtonPcba,
        [System.ComponentModel.Description("Optics LED - Brightfield PCBA")] BrightfieldPcba,
        [System.ComponentModel.Description("Optics LED - Green Fluoro PCBA")] GreenFPcba,
        [System.ComponentModel.Description("Optics LED - Red Fluoro PCBA")] RedFPcba
    }

    public class DeviceService : IDeviceService
    {
        private readonly IDeviceRepository _deviceRepository;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Resolved from the application container, not passed in; used to look up a connected
        /// instrument's data.
        /// </summary>
        private readonly CentralSystemData _centralSystemData;

        public DeviceService(IDeviceRepository deviceRepository, IEventAggregator eventAggregator)
        {
            _deviceRepository = deviceRepository;
            _eventAggregator = eventAggregator;
            _centralSystemData = UnityIoC.AppContainer.Resolve<CentralSystemData>();

            _eventAggregator.GetEvent<ConnectInstrumentEvent>().Subscribe(OnConnectedInstrument);
        }

        private void OnConnectedInstrument(Guid instrumentId)
        {
            var insData = _centralSystemData.GetInstrumentByID(instrumentId);
            var hardwareDevicesInfo = insData.InstrumentConfiguration.HardwareDeviceInfo;

            // The task is not awaited, so the handler returns before the merge and save finish.
            Task.Run(() => UpdateDeviceHardware(hardwareDevicesInfo, insData.InstrumentProductInfo.InstrumentSN));
        }

        private async Task UpdateDeviceHardware(List<DeviceInfo> hardwareDevices, string serialnumber)
        {
            // The baseline is the latest version without Removed entries, or the default manual
            // list when none is stored.
            var savedDevices = await GetDeviceList(serialnumber);
            var hardwareDeviceDtos = hardwareDevices.Select(MapDeviceInfo).ToList();

            var devicesToAdd = hardwareDeviceDtos.Except(savedDevices).ToList();
            // A saved hardware-sourced device is dropped only when no reported device shares its
            // name; a name match is merged in the loop below instead.
            var devicesToRemove = savedDevices
                .Where(s => s.IsHardwareSourced)
                .Except(hardwareDeviceDtos)
                .Where(x => !hardwareDeviceDtos.Any(d => d.Name == x.Name))
                .ToList();
            devicesToRemove.ForEach(r => savedDevices.Remove(r));

            var hasChanges = devicesToRemove.Any();

            // With nothing new and nothing dropped, no version is written.
            if (!devicesToAdd.Any() && !devicesToRemove.Any()) return;

            foreach (var deviceDto in devicesToAdd)
            {
                var savedDeviceIndex = savedDevices.FindIndex(x => x.Name == deviceDto.Name);
                // An unseen name is appended as is; a known name is rebuilt field by field.
                if (savedDeviceIndex == -1)
                {
                    savedDevices.Add(deviceDto);
                    hasChanges = true;
                    continue;
                }

                var saved = savedDevices[savedDeviceIndex];
                // The merged device takes the reported empty note and default tracking;
                // SaveDeviceList assigns the real tracking state.
                var newDevice = new DeviceDto
                {
                    Name = deviceDto.Name,
                    SoftwareVersion = CalculateDeviceValueChange(saved.SoftwareVersion, deviceDto.SoftwareVersion),
                    HardwareId = CalculateDeviceValueChange(saved.HardwareId, deviceDto.HardwareId),
                    SerialNumber = CalculateDeviceValueChange(saved.SerialNumber, deviceDto.SerialNumber),
                    Note = deviceDto.Note,
                    IsHardwareSourced = deviceDto.IsHardwareSourced
                };

                if (!saved.Equals(newDevice))
                {
                    savedDevices[savedDeviceIndex] = newDevice;
                    hasChanges = true;
                }
            }

            if (hasChanges)
            {
                // No toast on the first save, when no version exists yet.
                if (await GetCurrentVersionNumber(serialnumber) > 0)
                {
                    ToastNotifications.ShowInfoToast("Hardware devices have changed, please add notes in Instrument Reports -> Devices", false);
                }
                await SaveDeviceList(serialnumber, savedDevices, "Instrument");
            }
        }

        /// <summary>
        /// A manual value survives when the hardware reports nothing for that field; otherwise the
        /// reported value wins, marked not manual. E.g. saved ("1.2", manual) with reported ""
        /// stays ("1.2", manual); reported "1.3" gives ("1.3", not manual).
        /// </summary>
        private DeviceDto.DeviceValue CalculateDeviceValueChange(DeviceDto.DeviceValue saved, DeviceDto.DeviceValue hardwareChange)
        {
            return string.IsNullOrEmpty(hardwareChange.Value) && saved.IsManualEdit
                ? new DeviceDto.DeviceValue(saved.Value, true)
                : new DeviceDto.DeviceValue(hardwareChange.Value, false);
        }

        /// <summary>
        /// Module and device names are joined with " - ", e.g. "A" and "B" give "A - B", the name
        /// used to match saved entries.
        /// </summary>
        private DeviceDto MapDeviceInfo(DeviceInfo deviceInfo)
        {
            return new DeviceDto
            {
                Name = deviceInfo.DeviceModuleName + " - " + deviceInfo.DeviceBrineToName,
                SoftwareVersion = new DeviceDto.DeviceValue(deviceInfo.SoftwareVersion, false),
                HardwareId = new DeviceDto.DeviceValue(deviceInfo.HardwareID, false),
                SerialNumber = new DeviceDto.DeviceValue(deviceInfo.SN, false),
                Note = new DeviceDto.DeviceValue(string.Empty, true),
                IsHardwareSourced = true
            };
        }

        /// <summary>
        /// A null version reads the latest; everyDevice keeps entries marked Removed. With no
        /// matching history the default manual list is returned.
        /// </summary>
        public async Task<List<DeviceDto>> GetDeviceList(string serialNumber, int? version = null, bool everyDevice = false)
        {
            var history = await _deviceRepository.GetDeviceHistoryAsync(serialNumber, version);

            if(everyDevice)
                return history?.Devices ?? GetNewDeviceList();

            return history?.Devices.Where(x => x.ChangeTracking != DeviceChangeTracking.Removed).ToList() ?? GetNewDeviceList();
        }

        private List<DeviceDto> GetNewDeviceList()
        {
            // One entry per ManualEntryDevices value, with empty manual-edit fields.
            return Enum.GetValues(typeof(ManualEntryDevices)).Cast<ManualEntryDevices>().Select(device => new DeviceDto
            {
                Name = device.GetEnumDesc(),
                HardwareId = new DeviceDto.DeviceValue(string.Empty),
                SerialNumber = new DeviceDto.DeviceValue(string.Empty),
                SoftwareVersion = new DeviceDto.DeviceValue(string.Empty),
                Note = new DeviceDto.DeviceValue(string.Empty, true),
                ChangeTracking = DeviceChangeTracking.None,
                IsHardwareSourced = false
            }).ToList();
        }

        public async Task SaveDeviceList(string serialNumber, List<DeviceDto> devices, string newWho)
        {
            var version = 1;
            var when = DateTimeOffset.Now;
            var who = newWho;

            var histories = await _deviceRepository.GetAllDeviceHistory(serialNumber);

            // On a first save the change flag is ignored and version 1 is written.
            var (currentDevices, hasChanges) = await GetDeviceChangesAsync(serialNumber, devices);

            // With existing history the latest version, time and author are kept unless something
            // changed. E.g. latest version 3: a change writes version 4 stamped now with newWho;
            // no change rewrites version 3 with its original time and author.
            if (histories.Count() > 0)
            {
                (when, who, version) = GetCurrentVersionInfo(histories);

                if (hasChanges)
                {
                    version += 1;
                    when = DateTimeOffset.Now;
                    who = newWho;
                }
            }

            var newDeviceHistory = new DeviceHistory
            {
                Devices = currentDevices.OrderBy(x => x.Name).ToList(),
                TimeStamp = when,
                Who = who,
                Version = version
            };

            await _deviceRepository.SaveDevicesHistoryAsync(serialNumber, newDeviceHistory);
        }

        /// <summary>
        /// Expects at least one history; SaveDeviceList checks the count before calling.
        /// </summary>
        public (DateTimeOffset When, string who, int version) GetCurrentVersionInfo(List<DeviceHistory> histories)
        {
            var version = histories.Max(x => x?.Version) ?? 0;
            var when = histories.Find(h => h.Version == version).TimeStamp;
            var who = histories.Find(h => h.Version == version).Who;
            return (when, who, version);
        }

        public async Task<int> GetCurrentVersionNumber(string serialNumber)
        {
            var histories = await _deviceRepository.GetAllDeviceHistory(serialNumber);
            // Returns 0 when nothing is stored.
            return histories.Max(x => x?.Version) ?? 0;
        }

        public Task<List<DeviceHistory>> GetAllDeviceHistory(string serialNumber)
        {
            return _deviceRepository.GetAllDeviceHistory(serialNumber);
        }

        /// <summary>
        /// Returns the list to store and whether anything changed. Devices are matched first by
        /// DeviceDto's Equals, then by Name to tell a modification from a removal. Incoming objects
        /// flagged Modified or Added are changed in place, so the caller's list sees the new
        /// values.
        /// </summary>
        private async Task<(List<DeviceDto>, bool)> GetDeviceChangesAsync(string serialNumber, List<DeviceDto> devices)
        {
            var currentDeviceHistory = await _deviceRepository.GetDeviceHistoryAsync(serialNumber);
            // A new list over the stored objects, or empty when nothing is stored, so every
            // incoming device then counts as added.
            var currentDevices = currentDeviceHistory?.Devices.ToList() ?? new List<DeviceDto>();

            var devicesToAdd = devices.Except(currentDevices.Where(x => x.ChangeTracking != DeviceChangeTracking.Removed)).ToList();
            var devicesToRemove = currentDevices.Where(x => x.ChangeTracking != DeviceChangeTracking.Removed).Except(devices).ToList();
            // Stored Removed entries not sent again are carried forward only when nothing changed.
            var devicesToIgnore = currentDevices.Where(x => x.ChangeTracking == DeviceChangeTracking.Removed).Except(devices).ToList();
            var modifiedChangeTrackedDevices = new List<DeviceDto>();
            var hasChanges = false;

            foreach (var oldDevice in devicesToRemove)
            {
                // No same-named incoming device means a Removed entry with a null note; a
                // same-named one is a modification, keeps the stored hardware-sourced flag and
                // leaves devicesToAdd so it is not also counted as Added.
                var newDevice = devices.FirstOrDefault(n => n.Name == oldDevice.Name);

                if (newDevice == null)
                {
                    modifiedChangeTrackedDevices.Add(new DeviceDto
                    {
                        Name = oldDevice.Name,
                        SerialNumber = oldDevice.SerialNumber,
                        HardwareId = oldDevice.HardwareId,
                        SoftwareVersion = oldDevice.SoftwareVersion,
                        ChangeTracking = DeviceChangeTracking.Removed,
                        IsHardwareSourced = oldDevice.IsHardwareSourced
                    });
                }
                else
                {
                    newDevice.ChangeTracking = DeviceChangeTracking.Modified;
                    newDevice.IsHardwareSourced = oldDevice.IsHardwareSourced;
                    modifiedChangeTrackedDevices.Add(newDevice);
                    hasChanges = true;
                    devicesToAdd.Remove(newDevice);
                }
            }

            foreach (var modifiedDevice in devicesToAdd)
            {
                modifiedDevice.ChangeTracking = DeviceChangeTracking.Added;
                modifiedChangeTrackedDevices.Add(modifiedDevice);
                hasChanges = true;
            }

            var untrackedDevice = new List<DeviceDto>();
            // Incoming devices with no tracked entry of their name are copied, so resetting their
            // flags leaves the caller's objects alone.
            foreach (var device in devices)
            {
                if (modifiedChangeTrackedDevices.All(r => r.Name != device.Name))
                {
                    untrackedDevice.Add(new DeviceDto
                    {
                        Name = device.Name,
                        SerialNumber = device.SerialNumber,
                        HardwareId = device.HardwareId,
                        SoftwareVersion = device.SoftwareVersion,
                        Note = device.Note,
                        ChangeTracking = device.ChangeTracking,
                        IsHardwareSourced = device.IsHardwareSourced
                    });
                }
            }

            // With no tracked entries the copies keep the stored tracking and hardware flag.
            // Otherwise the list counts as changed even for removals alone, copies reset to None,
            // and a note equal to the stored one is cleared, so each version shows only new notes.
            // E.g. an unchanged "fan replaced" becomes empty; a new "checked" is kept.
            if (modifiedChangeTrackedDevices.Count < 1)
            {
                untrackedDevice.ForEach(u =>
                {
                    var currentDevice = currentDevices.Find(c => c.Equals(u));
                    u.ChangeTracking = currentDevice.ChangeTracking;
                    u.IsHardwareSourced = currentDevice.IsHardwareSourced;
                });
            }
            else
            {
                hasChanges = true;
                untrackedDevice.ForEach(u =>
                {
                    var currentDevice = currentDevices.Find(c => c.Equals(u));
                    u.ChangeTracking = DeviceChangeTracking.None;
                    u.IsHardwareSourced = currentDevice.IsHardwareSourced;
                    if (currentDevice.Note.Value == u.Note.Value)
                    {
                        u.Note = new DeviceDto.DeviceValue(string.Empty, true);
                    }
                });
            }

            // A Removed entry thus stays through rewrites of the version that recorded it and is
            // dropped from the next new version.
            if (!hasChanges)
            {
                modifiedChangeTrackedDevices.AddRange(devicesToIgnore);
            }

            modifiedChangeTrackedDevices.AddRange(untrackedDevice);

            return (modifiedChangeTrackedDevices, hasChanges);
        }
    }
}
