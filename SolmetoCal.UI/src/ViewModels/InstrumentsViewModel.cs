/*
 * Lists every instrument known to the results service, sorted by serial number and with a
 * connected flag, and keeps that list current from instrument events. The constructor captures the
 * current dispatcher and the active instrument, subscribes to three events and starts the initial
 * load on a background task. All changes to Datatable go through that dispatcher. Each event runs
 * AddUpdateInstrumentAsync on the thread pool, which replaces or appends the row with the same
 * serial number. Commands open the history or checklist view for a serial number or extract its
 * results to a chosen folder, and Destroy removes the event subscriptions.
 */
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Results;
using SolmetoCal.UI.Views;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using log4net;
using Ookii.Dialogs.Wpf;
using Prism.Commands;
using Prism.Common;
using Prism.Regions;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Unity;

namespace SolmetoCal.UI.ViewModels
{
    public class InstrumentsViewModel : BaseViewModel
    {
        private ILog _log = LogManager.GetLogger("UI");

        private readonly ISolmetoCalResults _solmetoCalResultsService;
        private readonly CentralControl _centralController;

        public DelegateCommand<string> HistoryNavigateCommand { get; set; }
        public DelegateCommand<string> ChecklistNavigateCommand { get; set; }
        public DelegateCommand<string> ExtractInstrumentHistoryCommand { get; set; }

        /// <summary>
        /// IsConnected raises PropertyChanged on every assignment, even when the value is
        /// unchanged. Elsewhere rows are replaced whole rather than edited.
        /// </summary>
        public class InstrumentModel : INotifyPropertyChanged
        {
            private bool _isConnected;

            public string Name { get; }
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

            public event PropertyChangedEventHandler PropertyChanged;
            
            public void NotifyPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public InstrumentModel(string name, string serialNumber, bool isConnected)
            {
                Name = name;
                SerialNumber = serialNumber;
                IsConnected = isConnected;
            }
        }

        private ObservableCollection<InstrumentModel> _datatable = new ObservableCollection<InstrumentModel>();
        private readonly SessionInsData _insData;
        private readonly Dispatcher _dispatcher;

        public ObservableCollection<InstrumentModel> Datatable
        {
            get => _datatable;
            set => SetProperty(ref _datatable, value);
        }

        public InstrumentsViewModel(IRegionManager regionManager, ISolmetoCalResults solmetoCalResultsService) : base(regionManager)
        {
            Title = "Instruments";
            // Captured here so the background load and the event handlers can change Datatable on
            // the thread that constructed the view model.
            _dispatcher = Dispatcher.CurrentDispatcher;
            _solmetoCalResultsService = solmetoCalResultsService;
            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();
            // Read once, and used only by InitiliseDataAsync to mark the row that starts
            // connected.
            _insData = _centralController.GetActiveInstrument();
            
            HistoryNavigateCommand = new DelegateCommand<string>(OnHistoryNavigate);
            ChecklistNavigateCommand = new DelegateCommand<string>(OnChecklistNavigate);
            ExtractInstrumentHistoryCommand = new DelegateCommand<string>(OnExtractInstrumentHistory);

            EventAggregator.GetEvent<ConnectInstrumentEvent>().Subscribe(OnInstrumentConnectionStatusUpdate);
            EventAggregator.GetEvent<InstrumentDisconnectedEvent>().Subscribe(OnInstrumentConnectionStatusUpdate);
            EventAggregator.GetEvent<InstrumentUserSettingsUpdatedEvent>().Subscribe(OnInstrumentUserSettingsUpdated);
            
            // Not awaited, so the constructor returns before any rows arrive; failures are only
            // logged inside the method.
            Task.Run(InitiliseDataAsync);
        }

        /// <summary>
        /// Opens the view in the tab region and passes the serial number under the key
        /// "serialNumber", as OnChecklistNavigate does for the checklist view.
        /// </summary>
        private void OnHistoryNavigate(string serialNumber)
        {
            // navigate to instrument history
            RegionManager.RequestNavigate(DataModel.Constants.Regions.TabRegion, nameof(InstrumentHistoryView), new NavigationParameters
            {
                {"serialNumber", serialNumber}
            });
        }

        private void OnChecklistNavigate(string serialNumber)
        {
            // navigate to instrument checklist
            RegionManager.RequestNavigate(DataModel.Constants.Regions.TabRegion, nameof(InstrumentChecklistView), new NavigationParameters
            {
                {"serialNumber", serialNumber}
            });
        }

        /// <summary>
        /// Results go into an SN_&lt;serial&gt; subfolder of the chosen folder, and cancelling the
        /// dialog does nothing. Directory.CreateDirectory also accepts a folder that already
        /// exists. The catch covers building the path and creating the folder. The extraction
        /// itself runs on a background task that shows a success or error toast from its boolean
        /// result.
        /// </summary>
        private void OnExtractInstrumentHistory(string serialNumber)
        {
            VistaFolderBrowserDialog dialog = new VistaFolderBrowserDialog();
            dialog.Description = "Select a Folder to Archive the Instrument-" + serialNumber + " Test Results and Associated Data";
            dialog.UseDescriptionForTitle = true;

            if (dialog.ShowDialog() != true)
                return;

            try
            {
                string instr_path = Path.Combine(dialog.SelectedPath, "SN_" + serialNumber);

                Directory.CreateDirectory(instr_path);

                ToastNotifications.ShowInfoToast("Starting to extract instrument results and files...", true);

                Task.Run(async () =>
                {
                    if (await _solmetoCalResultsService.ExtractInstrument(serialNumber, instr_path))
                        ToastNotifications.ShowInfoToast("Instrument results and files are extracted to: " + instr_path + ".", true);
                    else
                        ToastNotifications.ShowErrorToast("Error in extracting instrument history.", false);
                });
            }
            catch (Exception ex)
            {
                ToastNotifications.ShowErrorToast("Error in extracting instrument history: " + ex.Message + ".", false);
            }
        }

        /// <summary>
        /// Unsubscribes the same three handlers the constructor registered, before the base cleanup
        /// runs.
        /// </summary>
        public override void Destroy()
        {
            EventAggregator.GetEvent<ConnectInstrumentEvent>().Unsubscribe(OnInstrumentConnectionStatusUpdate);
            EventAggregator.GetEvent<InstrumentDisconnectedEvent>().Unsubscribe(OnInstrumentConnectionStatusUpdate);
            EventAggregator.GetEvent<InstrumentUserSettingsUpdatedEvent>().Unsubscribe(OnInstrumentUserSettingsUpdated);
            
            base.Destroy();
        }

        /// <summary>
        /// Each row is added through an awaited BeginInvoke, which waits until the dispatcher has
        /// run it, so rows appear in serial order. A row starts connected only when it matches the
        /// active instrument captured at construction and that instrument was connected. With no
        /// active instrument, the serial is compared to null and every row starts disconnected.
        /// Each connected known instrument is then refreshed from its session data. Any failure
        /// stops the load and is logged.
        /// </summary>
        private async Task InitiliseDataAsync()
        {
            try
            {
                var instrumentList = (await _solmetoCalResultsService.GetInstruments()).OrderBy(i => i.SerialNumber);
                
                // _insData from _centralController is static aside from these
                var activeSerialNumber = _insData?.InstrumentProductInfo.InstrumentSN;
                var activeIsConnected = _insData?.IsConnected ?? false;

                foreach (var instrument in instrumentList)
                {
                    bool isConnected = instrument.SerialNumber.Equals(activeSerialNumber) && activeIsConnected;

                    await _dispatcher.BeginInvoke(new Action(() =>
                    {
                        Datatable.Add(new InstrumentModel(instrument.Name, instrument.SerialNumber, isConnected));
                    }));
                }

                foreach (var activeInstrumentId in _centralController.SystemData.KnownInstrumentList.Where(x => x.IsConnected).Select(x => x.InstrumentID))
                    await AddUpdateInstrumentAsync(activeInstrumentId);
            }
            catch (Exception e)
            {
                _log.Error("Error loading instrument data", e);
            }
        }

        /// <summary>
        /// An empty id, or session data without a serial number, is ignored. The model is built on
        /// the calling thread, while the lookup and the replace-or-append run together on the
        /// dispatcher, so two updates for the same serial number cannot both append. A new serial
        /// number goes at the end, outside the sorted order of the initial load.
        /// </summary>
        private async Task AddUpdateInstrumentAsync(Guid instrumentId)
        {
            if (instrumentId == Guid.Empty)
                return;

            try
            {
                // get instrument from known instruments
                var ins = _centralController
                    .GetInstrumentSessionData(instrumentId);
                var sn = ins?.InstrumentProductInfo.InstrumentSN;

                if (string.IsNullOrEmpty(sn))
                    return;

                var instrument = new InstrumentModel(ins.InstrumentProductInfo.InstrumentName, ins.InstrumentProductInfo.InstrumentSN, ins.IsConnected);

                await _dispatcher.BeginInvoke(new Action(() =>
                {
                    // will replace if sn matches
                    var existingInstrument = Datatable.FirstOrDefault(x => x.SerialNumber.Equals(sn));
                    if (existingInstrument != null)
                    {
                        var index = Datatable.IndexOf(existingInstrument);
                        // Assigning by index swaps the row in place and keeps its position.
                        Datatable[index] = instrument;
                    }
                    else
                    {
                        Datatable.Add(instrument);
                    }
                }));
            }
            catch (Exception e)
            {
                _log.Error($"Error adding/updating instrumentId: {instrumentId}", e);
            }
        }

        /// <summary>
        /// Both connection events and the settings event take the same path: they refresh that
        /// instrument's row on a background task.
        /// </summary>
        private void OnInstrumentConnectionStatusUpdate(Guid instrumentId) => Task.Run(() => AddUpdateInstrumentAsync(instrumentId));

        private void OnInstrumentUserSettingsUpdated(Guid instrumentId) => Task.Run(() => AddUpdateInstrumentAsync(instrumentId));
    }
}
