/*
 * Shows the device records of one instrument as editable rows and saves them back through
 * IDeviceService. Setting SerialNumber loads the device list and the current version number, wraps
 * each record in a DeviceModel and subscribes to its changes. Every row change re-evaluates
 * CanSave, which drives SaveCommand, and saving is only possible while no row is dirty. A row is
 * dirty when it has been edited without a note, or when it was loaded with change tracking other
 * than EntireRecord and an empty note. OnSave asks for a username, sends the rows on a background
 * task and reloads the list when that task ends.
 */
using SolmetoCal.DataModel.Devices;
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.DataModel;
using Prism.Commands;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Unity;

namespace SolmetoCal.UI.ViewModels
{
    public class DevicesViewModel : BaseViewModel
    {
        private readonly IDeviceService _deviceService;

        #region Models
        /// <summary>
        /// One editable device row. Editing the serial number, hardware id or software version
        /// replaces that field with a new DeviceValue, clears any note and marks the row dirty.
        /// Entering a non-empty note clears the dirty flag again, so every edit needs a fresh note
        /// before the owning view model allows saving.
        /// </summary>
        public class DeviceModel : INotifyPropertyChanged
        {
            public DeviceDto.DeviceValue SerialNumber;
            public DeviceDto.DeviceValue HardwareId;
            public DeviceDto.DeviceValue SoftwareVersion;
            public DeviceDto.DeviceValue Note;

            private bool _isDirty;

            public string Name { get; }

            public bool IsDirty
            {
                get => _isDirty;
                set => SetField(ref _isDirty, value);
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public DeviceModel(string name, 
                DeviceDto.DeviceValue serialNumber, 
                DeviceDto.DeviceValue hardwareId, 
                DeviceDto.DeviceValue softwareVersion, 
                DeviceDto.DeviceValue note, 
                bool isDirty = false)
            {
                Name = name;
                SerialNumber = serialNumber;
                HardwareId = hardwareId;
                SoftwareVersion = softwareVersion;
                // A missing note becomes an empty value, so the note getter and setter always have
                // a value to read after construction.
                Note = note ?? new DeviceDto.DeviceValue(string.Empty, true);
                IsDirty = isDirty;
            }

            public string SerialNumberValue
            {
                get => SerialNumber.Value;
                set
                {
                    // Assigning the current text is ignored, so rebinding the same value neither
                    // clears the note nor dirties the row.
                    if (value.Equals(SerialNumber.Value))
                        return;

                    // If Note exists, remove it.
                    if (!string.IsNullOrWhiteSpace(NoteValue))
                        NoteValue = string.Empty;

                    // Set after the note is cleared: clearing a note already dirties the row
                    // through NoteValue, and this line also covers a row that had no note.
                    IsDirty = true;
                    // SetField takes the caller's name, so PropertyChanged is raised as
                    // SerialNumberValue; the owning view model treats any such event as a cue to
                    // recompute CanSave.
                    SetField(ref SerialNumber, new DeviceDto.DeviceValue(value, true));
                }
            }
            /// <summary>
            /// Follows the same rule as SerialNumberValue: a real change clears the note and
            /// dirties the row.
            /// </summary>
            public string HardwareIdValue
            {
                get => HardwareId.Value;
                set
                {
                    if (value.Equals(HardwareId.Value))
                        return;

                    // If Note exists, remove it.
                    if (!string.IsNullOrWhiteSpace(NoteValue))
                        NoteValue = string.Empty;

                    IsDirty = true;
                    SetField(ref HardwareId, new DeviceDto.DeviceValue(value, true));
                }
            }
            /// <summary>
            /// Follows the same rule as SerialNumberValue: a real change clears the note and
            /// dirties the row.
            /// </summary>
            public string SoftwareVersionValue
            {
                get => SoftwareVersion.Value;
                set
                {
                    if (value.Equals(SoftwareVersion.Value))
                        return;

                    // If Note exists, remove it.
                    if (!string.IsNullOrWhiteSpace(NoteValue))
                        NoteValue = string.Empty;

                    IsDirty = true;
                    SetField(ref SoftwareVersion, new DeviceDto.DeviceValue(value, true));
                }
            }
            /// <summary>
            /// Whitespace counts as empty, so setting the note to "  " marks the row dirty, while
            /// any visible text clears the flag. Text equal to the current note changes nothing.
            /// </summary>
            public string NoteValue
            {
                get => Note.Value;
                set
                {
                    if (!value.Equals(Note.Value))
                    {
                        // If NoteValue becomes empty, Dirty it.
                        if(string.IsNullOrWhiteSpace(value))
                            IsDirty = true;

                        // If NoteValue becomes not empty, clean Dirty.
                        else if (IsDirty)
                            IsDirty = false;

                        SetField(ref Note, new DeviceDto.DeviceValue(value, true));
                    }
                }
            }

            protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Stores the value and raises PropertyChanged only when it differs under the default
            /// equality comparer, and returns whether a change happened.
            /// </summary>
            protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
            {
                if (EqualityComparer<T>.Default.Equals(field, value))
                    return false;

                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }
        }
        #endregion

        /// <summary>
        /// Rows of the current load. InitData replaces the whole list, and the change handler and
        /// OnSave read it. It stays null until a serial number is first set.
        /// </summary>
        private List<DeviceModel> _manualSerialNumberDevices;

        private string _serialNumber = null;
        public string SerialNumber
        {
            get => _serialNumber;
            // Any assignment, even of the current value, reloads the rows for that serial number;
            // null skips the reload.
            set
            {
                SetProperty(ref _serialNumber, value);
                OnSelectedInstrumentChanged();
            }
        }

        private int _versionNumber;
        public int VersionNumber
        {
            get => _versionNumber;
            set => SetProperty(ref _versionNumber, value);
        }

        private void OnSelectedInstrumentChanged()
        {
            if (SerialNumber == null)
                return;

            // Turned off before reloading, so saving stays disabled unless the new rows' state
            // turns it back on.
            CanSave = false;
            InitData(SerialNumber);
        }

        public DelegateCommand SaveCommand { get; set; }

        private ObservableCollection<DeviceModel> _datatable = new ObservableCollection<DeviceModel>(); 
        public ObservableCollection<DeviceModel> Datatable
        {
            get => _datatable; 
            set => SetProperty(ref _datatable, value);
        }

        private readonly CentralSystemData _centralSystemData;

        public DevicesViewModel(IRegionManager regionManager, IDeviceService deviceService) : base(regionManager)
        {
            Title = "Devices";
            _deviceService = deviceService;
            _centralSystemData = UnityIoC.AppContainer.Resolve<CentralSystemData>();
            
            // ObservesCanExecute re-queries the command whenever CanSave raises PropertyChanged.
            SaveCommand = new DelegateCommand(OnSave)
                .ObservesCanExecute(() => CanSave);

            IsActiveChanged += OnIsActiveChanged;
        }

        private bool _canSave;
        public bool CanSave
        {
            get => _canSave;
            set => SetProperty(ref _canSave, value);
        }

        /// <summary>
        /// Reloads only when the view becomes active with a serial number set, saving not enabled
        /// and no dirty row. Rows with pending edits, whether ready to save or still dirty, are
        /// therefore kept.
        /// </summary>
        private void OnIsActiveChanged(object sender, EventArgs e)
        {
            if (!IsActive)
                return;

            if (SerialNumber == null)
                return;

            if (CanSave)
                return;

            if(!_manualSerialNumberDevices.Any(d => d.IsDirty))
            {
                Task.Run(() => 
                { InitData(SerialNumber); });
            }
        }

        /// <summary>
        /// Blocks the caller until both service calls finish. Each async call runs on the thread
        /// pool, and GetResult waits for it and rethrows any failure directly. New models are
        /// subscribed before they are published through a new Datatable collection.
        /// </summary>
        private void InitData(string serialNumber)
        {
            // The list is replaced before loading, so the change handler only sees the new rows,
            // even when it is called by a model from an earlier load that is still subscribed.
            _manualSerialNumberDevices = new List<DeviceModel>();

            var manualSerialNumberDevices = Task.Run(async () =>
            {
                return await _deviceService.GetDeviceList(serialNumber, null, false);
            }).GetAwaiter().GetResult();

            var versionNumber = Task.Run(async () =>
            {
                return await _deviceService.GetCurrentVersionNumber(serialNumber);
            }).GetAwaiter().GetResult();

            foreach (var device in manualSerialNumberDevices)
            {
                var model = MapDeviceModel(device);
                model.PropertyChanged += DeviceOnPropertyChanged;

                _manualSerialNumberDevices.Add(model);
            }

            // Below version 2 every row is cleared. A row that loaded dirty raises PropertyChanged
            // on that change, and DeviceOnPropertyChanged then turns CanSave on. At version 2 or
            // above, rows that loaded dirty keep saving disabled until they get notes.
            VersionNumber = versionNumber;

            //To initiate dirty is CanSave=true.
            if (VersionNumber < 2)
                _manualSerialNumberDevices.ForEach(d => d.IsDirty = false);

            Datatable = new ObservableCollection<DeviceModel>(_manualSerialNumberDevices);
        }

        /// <summary>
        /// Runs for any property change of any row, and sets CanSave to true only when no row in
        /// the current list is dirty. For example, three rows with one dirty give false; adding a
        /// note to that row gives true.
        /// </summary>
        private void DeviceOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_manualSerialNumberDevices.Any(d => d.IsDirty))
            {
                CanSave = false;
                return;
            }
            CanSave = true;
        }

        /// <summary>
        /// A row starts dirty when the record's change tracking is anything other than EntireRecord
        /// and its note is empty.
        /// </summary>
        private DeviceModel MapDeviceModel(DeviceDto deviceDto)
        {
            return new DeviceModel(deviceDto.Name,
                    deviceDto.SerialNumber,
                    deviceDto.HardwareId,
                    deviceDto.SoftwareVersion,
                    deviceDto.Note,
                    deviceDto.ChangeTracking != DeviceChangeTracking.EntireRecord && string.IsNullOrEmpty(deviceDto.Note.Value));
        }

        /// <summary>
        /// Copies the current DeviceValue fields back; ChangeTracking is left at its default.
        /// </summary>
        private DeviceDto MapDeviceDto(DeviceModel model)
        {
            return new DeviceDto
            {
                Name = model.Name,
                SerialNumber = model.SerialNumber,
                HardwareId = model.HardwareId,
                SoftwareVersion = model.SoftwareVersion,
                Note = model.Note
            };
        }

        /// <summary>
        /// Declining the username prompt cancels the save. Rows are mapped to DTOs before the
        /// background task starts, so the save sends the rows as they were when the command ran.
        /// ContinueWith reloads once the save task completes, whether it succeeded or failed.
        /// CanSave is turned off at once, without waiting for the save.
        /// </summary>
        private void OnSave()
        {
            if (!TryGetUsernameFromPopup(out var username, out _, null, Title, true, true, true))
                return;

            var devices = _manualSerialNumberDevices.Select(MapDeviceDto).ToList();

            Task.Run(() => _deviceService.SaveDeviceList(SerialNumber, devices, username))
                .ContinueWith(reload =>
            {
                InitData(SerialNumber);

            });

            CanSave = false;
        }
    }
}
