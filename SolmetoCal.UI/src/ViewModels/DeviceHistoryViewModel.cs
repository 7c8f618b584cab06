/*
 * Loads the change history of one device, identified by serial number, and flattens it into grid
 * rows. Setting SerialNumber, directly or from the "serialNumber" navigation parameter, or
 * activating the view starts LoadData on a thread-pool task. LoadData awaits the service and
 * builds one row per device in each history version under a lock. It then replaces Datatable with
 * the rows sorted by version, newest first, then by name. A "version" navigation parameter is
 * stored in _version and used once, to pick the row selected after the next load; otherwise the
 * selection is cleared.
 */
using SolmetoCal.DataModel.Devices;
using SolmetoCal.DataModel;
using BranoTro.Common.Event;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using BranoTro.Common.Extensions;
using System.Collections.ObjectModel;

namespace SolmetoCal.UI.ViewModels
{
    public class DeviceHistoryViewModel : BaseViewModel
    {
        /// <summary>
        /// Rebuilt as a new list on every load, inside _lockDeviceUpdate, so rows from an earlier
        /// load never mix with a later one.
        /// </summary>
        private List<DeviceHistoryModel> _devices;
        /// <summary>
        /// Version to preselect after the next load; LoadData clears it once used, so only the
        /// first load after a navigation selects a row.
        /// </summary>
        private int? _version;
        private readonly IDeviceService _deviceService;
        private string _serialNumber;
        /// <summary>
        /// -1 means no row is selected.
        /// </summary>
        private int _selectedIndex = -1;
        private ObservableCollection<DeviceHistoryModel> _datatable = new();
        /// <summary>
        /// Serializes the rebuild of _devices and the replacement of Datatable when two loads
        /// overlap, for example one from activation and one from a serial number change.
        /// </summary>
        private object _lockDeviceUpdate = new();

        /// <summary>
        /// One grid row: one device as it stood in one history version.
        /// </summary>
        public class DeviceHistoryModel
        {
            public int Version { get; }
            public string Who { get; }
            public string When { get; }
            
            public string Location { get; }
            public string Name { get; }
            public string SerialNumber { get; }
            public string HardwareId { get; }
            public string SoftwareVersion { get; }
            public string ChangeTracking { get; }

            public string Note { get; }

            /// <summary>
            /// True for even versions, e.g. 4 gives true and 3 gives false; every row of the same
            /// version gets the same value.
            /// </summary>
            public bool IsVersionEven => Version % 2 == 0;

            public DeviceHistoryModel(int version, string who, string when, string location, string name, string serialNumber, string hardwareId, string softwareVersion, DeviceChangeTracking changeTracking, string note)
            {
                Version = version;
                Name = name;
                SerialNumber = serialNumber;
                HardwareId = hardwareId;
                SoftwareVersion = softwareVersion;
                Note = note;

                // Who, When, Location and ChangeTracking are filled only for devices changed in
                // this version; for Unchanged devices they stay null. ChangeTracking holds the
                // enum's description text from GetEnumDesc.
                if (changeTracking != DeviceChangeTracking.Unchanged)
                {
                    Who = who;
                    When = when;
                    Location = location;
                    ChangeTracking = changeTracking.GetEnumDesc();
                }
            }
        }

        public ObservableCollection<DeviceHistoryModel> Datatable
        {
            get { return _datatable; }
            set { SetProperty(ref _datatable, value); }
        }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                SetProperty(ref _selectedIndex, value);
            }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
            set
            {
                // OnSelectedInstrumentChanged runs even when SetProperty sees no change, so
                // assigning the same serial number again also reloads.
                SetProperty(ref _serialNumber, value);
                OnSelectedInstrumentChanged();
            }
        }

        public DeviceHistoryViewModel(IRegionManager regionManager, IDeviceService deviceService) : base(regionManager)
        {
            Title = "Device History";
            _deviceService = deviceService;
            // Makes activating the view reload the history.
            IsActiveChanged += OnIsActiveChanged;
        }

        private void OnIsActiveChanged(object sender, EventArgs e)
        {
            // Nothing to load while deactivating or before a serial number is known.
            if (!IsActive || string.IsNullOrEmpty(SerialNumber)) return;
            Task.Run(() => LoadData(SerialNumber));
        }

        private void OnSelectedInstrumentChanged()
        {
            // No guard is needed here because LoadData returns at once on a null or empty serial
            // number.
            Task.Run(() => LoadData(SerialNumber));
        }

        private async Task LoadData(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                return;
            }

            // Awaited before taking the lock, so the lock is never held across an await.
            var deviceHistories = await _deviceService.GetAllDeviceHistory(serialNumber);

            lock (_lockDeviceUpdate)
            {
                _devices = new List<DeviceHistoryModel>();
                foreach (var deviceHistory in deviceHistories)
                {
                    var version = deviceHistory.Version;
                    var who = deviceHistory.Who;
                    var when = deviceHistory.TimeStamp.ToString(Constants.SolmetoCalDateTimeFormat);
                    // The location is derived from the timestamp through the ToLocation extension.
                    var where = deviceHistory.TimeStamp.ToLocation();

                    // Every device in a version becomes a row sharing that version's who, when and
                    // where; a version listing 3 devices yields 3 rows.
                    foreach (var deviceDto in deviceHistory.Devices)
                    {
                        var deviceHistoryModel = MapDeviceHistoryModel(version, who, when, where, deviceDto);
                        _devices.Add(deviceHistoryModel);
                    }
                }

                Dispatcher.CurrentDispatcher.Invoke(() =>
                {
                    // Example: rows (5,B), (5,A), (4,C) are shown as 5A, 5B, 4C.
                    Datatable = new ObservableCollection<DeviceHistoryModel>(_devices.OrderByDescending(x => x.Version).ThenBy(x => x.Name));
                    if (_version != null)
                    {
                        // FindIndex gives -1 when no row has that version, which leaves nothing
                        // selected; _version is then cleared either way.
                        SelectedIndex = Datatable.ToList().FindIndex(x => x.Version == _version);
                        _version = null;
                    }
                    else
                    {
                        SelectedIndex = -1;
                    }
                });
            }
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The cast accepts a null value, leaving _version null. It is set before SerialNumber,
            // so the load started by the setter already sees it.
            _version = (int?)navigationContext.Parameters["version"];

            var serialNumber = (string)navigationContext.Parameters["serialNumber"];
            // A null serial number keeps the current device and starts no reload.
            if (serialNumber != null)
            {
                SerialNumber = serialNumber;
            }

            base.OnNavigatedTo(navigationContext);
        }

        /// <summary>
        /// The device's serial number, hardware id and software version are read through .Value;
        /// Note uses ?. so a device without a note gets a null Note.
        /// </summary>
        private DeviceHistoryModel MapDeviceHistoryModel(int version, string who, string when, string location, DeviceDto deviceDto)
        {
            var deviceHistoryModel = new DeviceHistoryModel(
                version,
                who,
                when,
                location,
                deviceDto.Name,
                deviceDto.SerialNumber.Value,
                deviceDto.HardwareId.Value,
                deviceDto.SoftwareVersion.Value,
                deviceDto.ChangeTracking,
                deviceDto.Note?.Value
            );

            return deviceHistoryModel;
        }
    }
}
