/*
 * Lists every stored core in a grid and keeps each row's connection flag current. A background
 * load started by the constructor adds one row per core in serial-number order. The row whose
 * serial number equals the active instrument's serial number is flagged connected when that
 * instrument is connected. The load then refreshes rows for each instrument the central controller
 * reports as connected. Connect, disconnect and user-settings events rerun that per-instrument
 * refresh, which reads the core serial installed on the instrument and replaces the matching row
 * or appends one. Collection changes go through the dispatcher captured in the constructor; row
 * commands navigate to other views or archive a core's data.
 */
using log4net;
using Prism.Commands;
using Prism.Regions;
using BranoTro.Common.UI;
using BranoTro.CntControl;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Results;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Ookii.Dialogs.Wpf;
using BranoTro.Common;
using Unity;

namespace SolmetoCal.UI.ViewModels
{
    /// <summary>
    /// Tab view model for the core list, subscribing to instrument events from construction until
    /// Destroy.
    /// </summary>
    public class CoresViewModel : BaseViewModel
    {
        private readonly ISolmetoCalResults _solmetoCalResultsService;
        private readonly CentralControl _centralController;
        /// <summary>
        /// Active instrument session captured once in the constructor; only the initial load reads
        /// it.
        /// </summary>
        private readonly SessionInsData _insData;
        private readonly Dispatcher _dispatcher;

        public DelegateCommand<string> HistoryNavigateCommand { get; set; }
        public DelegateCommand<string> ChecklistNavigateCommand { get; set; }
        public DelegateCommand<string> ExtractCoreHistoryCommand { get; set; }

        public ObservableCollection<CoreModel> Datatable
        {
            get => _datatable;
            set => SetProperty(ref _datatable, value);
        }
        private ILog _log = LogManager.GetLogger("UI");
        private ObservableCollection<CoreModel> _datatable = new ObservableCollection<CoreModel>();

        public CoresViewModel(IRegionManager regionManager, ISolmetoCalResults solmetoCalResultsService) : base(regionManager)
        {
            Title = "Cores";
            _dispatcher = Dispatcher.CurrentDispatcher;
            _solmetoCalResultsService = solmetoCalResultsService;
            _centralController = BranoTro.Common.UnityIoC.AppContainer.Resolve<CentralControl>();
            // The result may be null; InitiliseDataAsync reads it only through null-conditional
            // access.
            _insData = _centralController.GetActiveInstrument();

            HistoryNavigateCommand = new DelegateCommand<string>(OnHistoryNavigate);
            ChecklistNavigateCommand = new DelegateCommand<string>(OnChecklistNavigate);
            ExtractCoreHistoryCommand = new DelegateCommand<string>(OnExtractCoreHistory);

            // Both connect and disconnect events share one handler, because the refresh reads the
            // current IsConnected value from the session data.
            EventAggregator.GetEvent<ConnectInstrumentEvent>().Subscribe(OnInstrumentConnectionStatusUpdate);
            EventAggregator.GetEvent<InstrumentDisconnectedEvent>().Subscribe(OnInstrumentConnectionStatusUpdate);
            EventAggregator.GetEvent<InstrumentUserSettingsUpdatedEvent>().Subscribe(OnInstrumentUserSettingsUpdated);

            // Fire-and-forget: the constructor returns before any rows exist, and the grid fills
            // in as rows are marshalled to the dispatcher.
            _ = Task.Run(InitiliseDataAsync);
        }

        private void OnHistoryNavigate(string serialNumber)
        {
            RegionManager.RequestNavigate(Constants.Regions.TabRegion, "CoreHistoryView", new NavigationParameters() 
            { 
                { "serialNumber", serialNumber}
            });
        }

        private void OnChecklistNavigate(string serialNumber)
        {
            RegionManager.RequestNavigate(Constants.Regions.TabRegion, "CoreChecklistView", new NavigationParameters()
            {
                { "serialNumber", serialNumber}
            });
        }

        private void OnExtractCoreHistory(string serialNumber)
        {
            var dlg = new VistaFolderBrowserDialog();
            // UseDescriptionForTitle shows this text as the dialog's title, naming the core being
            // archived.
            dlg.Description = "Select a Folder to Archive the Core-" + serialNumber + " Test Results and Associated Data";
            dlg.UseDescriptionForTitle = true;

            var sel = dlg.ShowDialog();
            if (sel != true)
                return;

            try
            {
                // Create a subfolder for the core history export
                string core_path = Path.Combine(dlg.SelectedPath, "SN_Core_" + serialNumber);
                Directory.CreateDirectory(core_path);
                ToastNotifications.ShowInfoToast("Starting to extract core results and files...", true);

                _ = Task.Run(async () => {
                    // ExtractCore reports success as a bool, which picks the toast shown when
                    // extraction finishes.
                    if (await _solmetoCalResultsService.ExtractCore(serialNumber, core_path))
                    { 
                        ToastNotifications.ShowInfoToast("Core results and files are extracted to: "
                            + core_path + ".", true);
                    }
                    else
                    {
                        ToastNotifications.ShowErrorToast("Error in extracting core history.", false);
                    }
                });
            }
            catch (Exception ex)
            {
                ToastNotifications.ShowErrorToast("Error in extracting core history: " + ex.Message + ".", false);
            }
        }

        /// <summary>
        /// Unsubscribing stops the event aggregator from calling handlers on this instance after
        /// the view is destroyed.
        /// </summary>
        public override void Destroy()
        {
            EventAggregator.GetEvent<ConnectInstrumentEvent>().Unsubscribe(OnInstrumentConnectionStatusUpdate);
            EventAggregator.GetEvent<InstrumentDisconnectedEvent>().Unsubscribe(OnInstrumentConnectionStatusUpdate);
            EventAggregator.GetEvent<InstrumentUserSettingsUpdatedEvent>().Unsubscribe(OnInstrumentUserSettingsUpdated);
            base.Destroy();
        }

        private async Task InitiliseDataAsync()
        {
            try
            {
                var cores = (await _solmetoCalResultsService.GetCores()).OrderBy(i => i.SerialNumber);

                string activeSerialNumber = _insData?.InstrumentProductInfo.InstrumentSN;
                bool activeIsConnected = _insData?.IsConnected ?? false;

                foreach (var core in cores)
                {
                    // A core is flagged connected only when its serial number equals the active
                    // instrument's serial number and that instrument is connected; with no active
                    // instrument both values are null/false and every row starts disconnected.
                    bool isConnected = core.SerialNumber.Equals(activeSerialNumber) && activeIsConnected;

                    // Each row is added in its own awaited dispatcher operation, which keeps
                    // serial-number order in the grid.
                    await _dispatcher.BeginInvoke(new Action(() =>
                    {
                        Datatable.Add(new CoreModel(core.SerialNumber, core.InstrumentSN, isConnected));
                    }));
                }

                var connectedInstruments = _centralController.SystemData.KnownInstrumentList
                    .Where(x => x.IsConnected)
                    .Select(x => x.InstrumentID);

                // Instruments are refreshed one after another, so each replace-or-add sees the
                // rows added before it.
                foreach (var instrumentId in connectedInstruments)
                {
                    await AddUpdateInstrumentAsync(instrumentId);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error loading instrument data", ex);
            }
        }

        private async Task AddUpdateInstrumentAsync(Guid instrumentId)
        {
            // An empty instrument id is ignored.
            if(instrumentId == Guid.Empty)
                return;

            try
            {
                var sessionData = _centralController.GetInstrumentSessionData(instrumentId);

                var serialNumber = sessionData?.InstrumentProductInfo.InstrumentSN;
                // Null if the session, configuration or core entry is missing; any of these ends
                // the refresh below without changing the grid.
                string coreSN = sessionData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber;

                if (string.IsNullOrEmpty(coreSN))
                    return;

                // Built from the session's current IsConnected, so a disconnect event produces a
                // replacement row with the flag false.
                var core = new CoreModel(coreSN, serialNumber, sessionData.IsConnected);

                await _dispatcher.BeginInvoke(new Action(() =>
                {
                    // Rows are matched on core serial number: if instrument A reports core C1 and
                    // a C1 row exists, that row is replaced in place; otherwise C1 is appended at
                    // the end, outside the sorted order.
                    var found = Datatable.FirstOrDefault(x => x.SerialNumber.Equals(coreSN));
                    if (found != null)
                    {
                        // Replace the list item with the latest version
                        int index = Datatable.IndexOf(found);
                        // The whole row is replaced rather than only IsConnected being set, so the
                        // instrument serial number shown is updated as well.
                        Datatable[index] = core;
                    }
                    else
                    {
                        Datatable.Add(core);
                    }
                }));
            }
            catch (Exception ex)
            {
                _log.Error($"Error adding/updating instrumentId: {instrumentId}", ex);
            }
        }

        private void OnInstrumentConnectionStatusUpdate(Guid instrumentId)
        {
            _ = Task.Run(async () =>
            {
                await AddUpdateInstrumentAsync(instrumentId); 
            });
        }

        private void OnInstrumentUserSettingsUpdated(Guid instrumentId)
        {
            _ = Task.Run(async () =>
            {
                await AddUpdateInstrumentAsync(instrumentId);
            });
        }

        /// <summary>
        /// Grid row for one core; only IsConnected raises change notifications, and its setter
        /// raises one even when the value is unchanged.
        /// </summary>
        public class CoreModel : INotifyPropertyChanged
        {
            private bool _isConnected;

            public string InstrumentSerialNumber { get; }
            public string SerialNumber { get; }

            public bool IsConnected
            {
                get => _isConnected;
                set
                {
                    _isConnected = value;
                    NotifyPropertyChanged(nameof(IsConnected));
                }
            }

            public CoreModel(string serialNumber, string instrumentSN, bool isConnected)
            {
                InstrumentSerialNumber = instrumentSN;
                SerialNumber = serialNumber;
                IsConnected = isConnected;
            }

            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChanged(string propertyName) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        }

    }
}
