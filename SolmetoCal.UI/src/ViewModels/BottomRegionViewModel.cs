/*
 * Keeps one tab per instrument in step with the instrument events from the event aggregator and
 * with the controller's active instrument. Adding, removing and selecting tabs all go through
 * SelectedTab, whose setter tells the controller which instrument is active. Connect and
 * disconnect events toggle CanSelectTab, which locks tab switching while an instrument reports
 * itself connected. Removal also drops the instrument's session and rewrites the instrument
 * configuration file.
 */
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.Common.UI;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Unity;
using System.Windows.Threading;
using log4net;

namespace SolmetoCal.UI.ViewModels
{
    public class BottomRegionViewModel : BaseViewModel
    {
        private readonly IRegionManager _regionManager;
        private readonly IDialogService _dialogService;
        private readonly Dispatcher _dispatcher;
        private readonly CentralControl _centralController;
        private ILog LCLog = LogManager.GetLogger("UI");
        private ObservableCollection<object> _instrument = new ObservableCollection<object>();
        private bool canSelectTab = true;
        private int selectedTab;

        public int SelectedTab
        {
            get
            {
                return selectedTab;
            }
            set
            {
                // The value -1, which a selector reports when nothing is selected, is stored but
                // skipped; any other value indexes Instruments, so it has to lie within
                // 0..Count-1.
                selectedTab = value;
                if (value != -1)
                {
                    var cvm = (ConnectionViewModel)Instruments[selectedTab];
                    // The tab's ConnectionViewModel carries only the ID, so the matching session
                    // is looked up in the controller's list and its ID becomes the active
                    // instrument.
                    var instrument = _centralController.SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == cvm.InstrumentID);
                    _centralController.UpdateActiveInstrument(instrument.InstrumentID);
                }
                RaisePropertyChanged();
            }
        }

        public bool CanSelectTab
        {
            get { return canSelectTab; }
            set
            {
                canSelectTab = value;
                RaisePropertyChanged();
            }
        }

        public ObservableCollection<object> Instruments
        {
            get { return _instrument; }
            private set
            {
                _instrument = value;
                RaisePropertyChanged();
            }
        }


        public BottomRegionViewModel(IRegionManager regionManager, IDialogService dialogService)
            : base(regionManager)
        {
            _regionManager = regionManager;
            _dialogService = dialogService;
            // CurrentDispatcher belongs to the thread running this constructor, so the view model
            // has to be built on the UI thread for OnNewInstrument's marshalling to reach the
            // thread that owns the bound collection.
            _dispatcher = Dispatcher.CurrentDispatcher;

            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();

            EventAggregator.GetEvent<AddNewInstrumentEvent>().Subscribe(OnNewInstrument);
            EventAggregator.GetEvent<RemoveInstrumentEvent>().Subscribe(OnRemoveInstrument);
            EventAggregator.GetEvent<ConnectInstrumentEvent>().Subscribe(OnConnectInstrument);
            EventAggregator.GetEvent<InstrumentDisconnectedEvent>().Subscribe(OnDisconnectInstrument);
        }

        public override void Destroy()
        {
            base.Destroy();
            EventAggregator.GetEvent<AddNewInstrumentEvent>().Unsubscribe(OnNewInstrument);
            EventAggregator.GetEvent<RemoveInstrumentEvent>().Unsubscribe(OnRemoveInstrument);
            EventAggregator.GetEvent<ConnectInstrumentEvent>().Unsubscribe(OnConnectInstrument);
            EventAggregator.GetEvent<InstrumentDisconnectedEvent>().Unsubscribe(OnDisconnectInstrument);
        }

        protected void OnNewInstrument(Guid instrumentID)
        {
            if (!_dispatcher.CheckAccess()) //http://stackoverflow.com/questions/16150392/call-calling-thread-cannot-access-this-object-because-a-different-thread-owns
            {
                // Invoke blocks until the re-entrant call finishes on the owning thread, and the
                // return keeps the rest of the method from running a second time on the calling
                // thread.
                _dispatcher.Invoke(() =>
                {
                    OnNewInstrument(instrumentID);
                });
                return;
            }

            Instruments.Add(new ConnectionViewModel(_regionManager, _dialogService, instrumentID));

            // Only the first instrument is made active and selected automatically; adding a third
            // leaves the current selection alone. Setting SelectedTab to 0 calls
            // UpdateActiveInstrument again through the setter.
            if (Instruments?.Count == 1)
            {
                _centralController.UpdateActiveInstrument(instrumentID);
                SelectedTab = 0;
            }
        }

        protected void OnConnectInstrument(Guid instrumentID)
        {
            if(_centralController.SystemData.GetInstrumentByID(instrumentID)?.IsConnected == true)
            {
                CanSelectTab = false;
                ToastNotifications.ShowInfoToast("SolmetoCal supports connecting one instrument at a time.", true);
            }
        }
        
        protected void OnDisconnectInstrument(Guid instrumentID)
        {
            BranoTro.DataModel.SessionInsData ins = _centralController.SystemData.GetInstrumentByID(instrumentID);
            // Comparing the nullable to false means a missing session gives null == false, which
            // is false, so CanSelectTab stays locked.
            if (ins?.IsConnected == false)
            {
                CanSelectTab = true;
            }
        }

        protected void OnRemoveInstrument(Guid instrumentID)
        {
            if (Instruments.Count > 0)
            {
                // Removes the tab at the current selection, not a tab matched by the passed ID;
                // the ID is used only to find the session to drop.
                Instruments.RemoveAt(SelectedTab);
                SessionInsData instrument = _centralController.SystemData.GetInstrumentByID(instrumentID);
                if (instrument != null)
                {
                    _centralController.SystemData.RemoveInstrumentSession(instrument.IPAddress);
                    LCLog.Debug($"Removing {instrument.InstrumentID} {instrument.IPAddress}");
                }
                else
                {
                    LCLog.Debug($"Failed to find instrument by ID:{instrumentID} in list:");
                    foreach (SessionInsData each in _centralController.SystemData.ListInsData)
                    {
                        LCLog.Debug($"ID: {each.InstrumentID}");
                    }
                }
                
                // The configuration file is rewritten whether or not the session was found.
                _centralController.WriteInstrumentConfigurationFile();

                // With tabs left, selection returns to the first tab and its instrument becomes
                // active; with none left, SelectedTab keeps its old index.
                if (Instruments.Count != 0)
                {
                    SelectedTab = 0;
                }
            }
        }
    }
}
