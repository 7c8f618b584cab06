/*
 * Backs the instrument management page with a collection of instrument view models. The collection
 * is rebuilt from the central system data and padded with blank entries up to four, and it is
 * rebuilt again whenever add, remove, reorder or connect events arrive through the event
 * aggregator. The selected instrument is tracked by ID and by position: setting the ID derives the
 * index, and a valid index is pushed to the central controller as the active instrument. Commands
 * navigate InstrumentRegion to edit, add or software-update views, and the update is refused while
 * log or file transfers run. Closing clears SettingsRegion and optionally returns to StartView
 * when the last navigation asked for it.
 */
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.Common.Strings.Properties;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.UI.ViewModels.Instruments;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Unity;
using static BranoTro.Common.UI.NotificationDialogViewModel;

namespace BranoTro.UI.ViewModels
{
    class InstrumentsViewModel : BaseViewModel
    {
        /// <summary>
        /// Display strings read once from the resource class when the view model is created.
        /// </summary>
        public string ManageInstrumentsTitle { get; } = BranoTroStrings.ManageInstrumentsTitle;
        public string ManageInstrumentsSubTitle { get; } = BranoTroStrings.ManageInstrumentsSubTitle;
        public string UpgradeSoftwareButtonLabel { get; } = BranoTroStrings.UpgradeSoftwareButtonLabel;

        public string UnableToUpgradeSoftwareDialogTitle { get; } = BranoTroStrings.UnableToUpgradeSoftwareDialogTitle;
        public string UnableToUpgradeSoftwarerDialogWarning { get; } = BranoTroStrings.UnableToUpgradeSoftwarerDialogWarning;
        public string UnableToUpgradeSoftwareDuringTransferDialogWarning { get; } = BranoTroStrings.UnableToUpgradeSoftwareDuringTransfer;
        public string UnableToUpgradeSoftwareDialogDismissButtonLabel { get; } = BranoTroStrings.UnableToUpgradeSoftwareDialogDismissButtonLabel;
        public string UnableToUpgradeSoftwareDialogSubmitButtonLabel { get; } = BranoTroStrings.UnableToUpgradeSoftwareDialogSubmitButtonLabel;


        /// <summary>
        /// RefreshInstrumentVMs rebuilds this collection in place rather than replacing it, so
        /// views bound to Instruments see the clears and adds as collection changes.
        /// </summary>
        private ObservableCollection<InstrumentViewModel> _instrumentVMs = new ObservableCollection<InstrumentViewModel>();

        /// <summary>
        /// Start as Guid.Empty and -1; a negative index is never forwarded to the central
        /// controller.
        /// </summary>
        private Guid _activeInstrumentGuid = Guid.Empty;
        private int _activeIndex = -1;

        public DelegateCommand EditActiveInstrumentCommand { get; set; }
        public DelegateCommand AddActiveInstrumentCommand { get; set; }

        public DelegateCommand NewInstrument { get; set; }

        public DelegateCommand RemoveInstrument { get; set; }
        public DelegateCommand StartUpgradeSoftwareCommand { get; set; }

        public DelegateCommand CloseCommand { get; set; }

        /// <summary>
        /// Resolved in the constructor; its busy flag blocks software upgrades.
        /// </summary>
        private ExperimentLogController experimentController;
        public ObservableCollection<InstrumentViewModel> Instruments
        {
            get => _instrumentVMs;
            private set
            {
                _instrumentVMs = value;
                OnPropertyChanged("Instruments");
            }
        }

        /// <summary>
        /// True when at least one entry has an IP address defined; the command re-queries it only
        /// when RefreshInstrumentVMs calls RaiseCanExecuteChanged.
        /// </summary>
        bool CanStartUpgradeSoftware
        {
            get
            {
                return _instrumentVMs.Where(x => x.IsIPdefined).ToList().Count > 0;
            }
        }
        /// <summary>
        /// Reached from the button and from UpdateSoftwareEvent. Shows a warning toast and stops
        /// while the experiment log is busy or any file transfer runs. It navigates to
        /// UpdateSoftwareView unless some entry flagged as a connected instrument reports
        /// IsConnected false; one such offline slot leads to the OK/Cancel warning instead. The
        /// view is re-enabled whichever button is chosen, and exceptions are logged rather than
        /// rethrown.
        /// </summary>
        protected void OnStartUpgradeSoftware()
        {
            try
            {
                LCLog.Info("OnStartUpgradeSoftware");
                if (experimentController.ExperimentLogBusy || CentralControl.AnyInstrumentFileTransferRunning)
                {
                    ToastNotifications.ShowWarningToast(BranoTroStrings.UnableToUpgradeSoftwareDuringTransfer, true);
                    return;
                }
                if (!_instrumentVMs.Any(x => !x.IsConnected && x.IsConnectedInstrument))//all instruments are connected
                {
                    RegionManager.RequestNavigate("InstrumentRegion", "UpdateSoftwareView");
                }
                else
                {
                    // if any of the instrument is disconnected, pop up a warning dialog to inform user to connect on all instruments 
                    // otherwise only info the ones who has been upgraded will do self restarts during reboot while others may fail the conneciton
                    string dialogTitle = UnableToUpgradeSoftwareDialogTitle;
                    string warningMessage = UnableToUpgradeSoftwarerDialogWarning;
                    string dismissButtonLabel = UnableToUpgradeSoftwareDialogDismissButtonLabel;
                    string submitBottonLabel = UnableToUpgradeSoftwareDialogSubmitButtonLabel;

                    IsViewEnabled = false;
                    ButtonResult result = BranoTroMessageBoxes.ShowMessageBoxOKCancel(DialogService, warningMessage, dialogTitle,
                        submitBottonLabel, dismissButtonLabel, NotificationSeverities.Warning);

                    if (result == ButtonResult.Cancel)
                    {
                        IsViewEnabled = true;
                    }
                    else
                    {
                        IsViewEnabled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("Fail to go to OnStartUpgradeSoftware: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Enables NewInstrument only while fewer than four entries are held.
        /// </summary>
        private bool CanNewInstrument()
        {
            // We use 4 tabs for 4 microscopes
            return _instrumentVMs.Count < 4;
        }

        /// <summary>
        /// Only logs and shows the instrument-added toast; exceptions are logged, not rethrown.
        /// </summary>
        protected void OnAddNewInstrument()
        {
            try
            {
                LCLog.Info("OnAddNewInstrument");
                ToastNotifications.ShowInfoToast(BranoTroStrings.NOTIFICATION_InstrumentAdded, true);
            }
            catch (Exception ex)
            {
                LCLog.Error("Fail to go to OnAddnewInstrument: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Closing is refused with a toast while any file transfer runs. Otherwise every view in
        /// SettingsRegion is removed, and ContentRegion goes to StartView only if the last
        /// OnNavigatedTo carried BackToStartView.
        /// </summary>
        protected void OnClose()
        {
            if (CentralControl.AnyInstrumentFileTransferRunning)
            {
                ToastNotifications.ShowInfoToast(BranoTroStrings.NOTIFICATION_WaitWhileDownloadLogInProgress, true);
                return;
            }

            RegionManager.Regions["SettingsRegion"].RemoveAll();
            if (_forceBackToStartView)
            {
                RegionManager.RequestNavigate("ContentRegion", "StartView");
            }
        }

        // Upon modifying the stored instrument list in the CentralSystemData object
        //  Notify the view models to rebuild to incorporate the change.
        private void OnInstrumentListChanged(Guid instrumentID)
        {
            // The ID from the event is ignored; every list change triggers a full rebuild.
            RefreshInstrumentVMs();
        }

        /// <summary>
        /// Upon chnaging the number of displayed instruments, take the stored list of instrument and build associated 
        ///  view models. 
        /// </summary>
        private void RefreshInstrumentVMs()
        {
            // When called off the dispatcher's thread, the method re-enters itself synchronously
            // through the UI dispatcher and returns, so all collection changes happen on that
            // thread.
            if (!UIDispatcher.CheckAccess())
            {
                UIDispatcher.Invoke(() => { RefreshInstrumentVMs(); });
                return;
            }
            //There are 4 instrument tabs, we should always have 4 instruments
            foreach (var instrumentVM in _instrumentVMs)
            {
                // Each old entry is cleared before the collection drops it.
                instrumentVM.Clear();
            }
            _instrumentVMs.Clear();
            List<SessionInsData> instruments = CentralControl.SystemData.ListInsData.ToList<SessionInsData>();
            foreach (var insData in instruments)
            {
                _instrumentVMs.Add(new InstrumentViewModel(RegionManager, DialogService, insData));
            }

            // Pads with blank SessionInsData entries up to four; two stored instruments give two
            // real and two blank slots, while five stored give five with no padding.
            for (int i = _instrumentVMs.Count; i < 4; i++)
                _instrumentVMs.Add(new InstrumentViewModel(RegionManager, DialogService, new SessionInsData()));

            // Assigning the ID derives ActiveIndex from the rebuilt list and forwards a found
            // instrument to the central controller.
            ActiveInstrumentGuid = CentralControl.ActiveInstrumentID;

            // Both can-execute checks depend on the rebuilt list, so the bound controls are told
            // to re-query them; the commands must exist before the first refresh.
            NewInstrument.RaiseCanExecuteChanged();
            StartUpgradeSoftwareCommand.RaiseCanExecuteChanged();
        }

        private bool _forceBackToStartView = false;
        /// <summary>
        /// Overrides without calling the base method, so no navigation-to debug line is written.
        /// PopupMessage wins over NotificationMessage: the first opens a modal box titled by
        /// PopupMessageTitle or the information label, the second only shows a toast.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // if the popup dialog message is in the navigation context, show it. 
            if (navigationContext.Parameters.ContainsKey("PopupMessage") && navigationContext.Parameters["PopupMessage"] != null)
            {
                string titleMessage = BranoTroStrings.InformationLabel;
                if (navigationContext.Parameters.ContainsKey("PopupMessageTitle") && navigationContext.Parameters["PopupMessageTitle"] != null)
                {
                    titleMessage = navigationContext.Parameters["PopupMessageTitle"].ToString();
                }
                BranoTroMessageBoxes.ShowMessageBoxOK(DialogService, navigationContext.Parameters["PopupMessage"].ToString(), titleMessage,
                        NotificationSeverities.Info);
            }
            else if (navigationContext.Parameters.ContainsKey("NotificationMessage") && navigationContext.Parameters["NotificationMessage"] != null)
            {
                ToastNotifications.ShowInfoToast(navigationContext.Parameters["NotificationMessage"].ToString(), true);
            }

            // Only the presence of BackToStartView counts, not its value, and the flag is reset on
            // every navigation here so OnClose uses the latest one.
            if (navigationContext.Parameters.ContainsKey("BackToStartView"))
            {
                _forceBackToStartView = true;
            }
            else
            {
                _forceBackToStartView = false;
            }
        }

        /// <summary>
        /// Looks up the entry whose InstrumentData ID equals ActiveInstrumentGuid and does nothing
        /// when none matches; the instrument data object itself is passed to EditView.
        /// </summary>
        private void EditActiveInstrument()
        {
            InstrumentViewModel activeInstrument = _instrumentVMs.FirstOrDefault(x => x.InstrumentData.InstrumentID == ActiveInstrumentGuid);

            if (activeInstrument != null)
            {
                NavigationParameters para = new NavigationParameters();
                para.Add("ActiveInstrument", activeInstrument.InstrumentData);
                RegionManager.RequestNavigate("InstrumentRegion", "EditView", para);
            }
        }

        /// <summary>
        /// Uses the same lookup as EditActiveInstrument and likewise does nothing without a match.
        /// </summary>
        private void AddActiveInstrument()
        {
            InstrumentViewModel activeInstrument = _instrumentVMs.FirstOrDefault(x => x.InstrumentData.InstrumentID == ActiveInstrumentGuid);

            if (activeInstrument != null)
            {
                NavigationParameters para = new NavigationParameters();
                // Sets the placeholder address on the shared instrument data object of a slot with
                // no address defined before handing it to the add view, which will see that value.
                if (!activeInstrument.IsIPdefined)
                    activeInstrument.InstrumentData.IPAddress = "255.x.x.x";
                para.Add("ActiveInstrument", activeInstrument.InstrumentData);
                RegionManager.RequestNavigate("InstrumentRegion", "AddView", para);

                // The added toast is shown as soon as navigation is requested.
                ToastNotifications.ShowInfoToast(BranoTroStrings.NOTIFICATION_InstrumentAdded, true);
            }
        }

        /// <summary>
        /// Handler for SelectedInstrumentChangedEvent; the ID goes through ActiveInstrumentGuid so
        /// the index and controller follow.
        /// </summary>
        protected void OnSelectedInstrumentChanged(Guid instrumentID)
        {
            ActiveInstrumentGuid = instrumentID;
        }

        /// <summary>
        /// Setting the ID derives the index: a match in the third slot gives 2, while no match
        /// makes FirstOrDefault return null and IndexOf return -1.
        /// </summary>
        public Guid ActiveInstrumentGuid
        {
            get => _activeInstrumentGuid;
            set
            {
                _activeInstrumentGuid = value;
                OnPropertyChanged("ActiveInstrumentGuid");
                ActiveIndex = _instrumentVMs.IndexOf(_instrumentVMs.FirstOrDefault(x => x.InstrumentData.InstrumentID == value));
            }
        }

        /// <summary>
        /// Non-negative values are forwarded through UpdateActiveInstrument and must lie within the
        /// collection; negative values are only stored and announced.
        /// </summary>
        public int ActiveIndex
        {
            get => _activeIndex;
            set
            {
                _activeIndex = value;
                OnPropertyChanged("ActiveIndex");
                if (_activeIndex >= 0)
                {
                    CentralControl.UpdateActiveInstrument(_instrumentVMs[_activeIndex].InstrumentData.InstrumentID);
                }
            }
        }
        bool _hasInstruments;
        public bool HasInstruments
        {
            get => _hasInstruments;
            set
            {
                _hasInstruments = value;
                OnPropertyChanged("HasInstruments");
            }
        }

        /// <summary>Creates a new instance of the InstrumentsViewModel class.</summary>
        public InstrumentsViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            // Resolved before any command can run, since OnStartUpgradeSoftware reads its busy
            // flag.
            experimentController = UnityIoC.AppContainer.Resolve<ExperimentLogController>();
            Title = BranoTroStrings.ManagingInstrumentMenuText;

            // Commands are created before RefreshInstrumentVMs, which calls RaiseCanExecuteChanged
            // on two of them.
            StartUpgradeSoftwareCommand = new DelegateCommand(OnStartUpgradeSoftware, () => CanStartUpgradeSoftware);
            NewInstrument = new DelegateCommand(OnAddNewInstrument, CanNewInstrument);
            EditActiveInstrumentCommand = new DelegateCommand(EditActiveInstrument);
            AddActiveInstrumentCommand = new DelegateCommand(AddActiveInstrument);

            CloseCommand = new DelegateCommand(OnClose);
            // Add, remove, reorder and connect events all lead to a full rebuild, and
            // UpdateSoftwareEvent runs the same upgrade path as the button.
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<AddNewInstrumentEvent>().Subscribe(OnInstrumentListChanged);
            EventAggregator.GetEvent<RemoveInstrumentEvent>().Subscribe(OnInstrumentListChanged);
            EventAggregator.GetEvent<InstrumentOrderChangedEvent>().Subscribe(OnInstrumentListChanged);
            EventAggregator.GetEvent<ConnectInstrumentEvent>().Subscribe(OnInstrumentListChanged);
            EventAggregator.GetEvent<UpdateSoftwareEvent>().Subscribe(OnStartUpgradeSoftware);

            // The first refresh fills the list and sets the active instrument from
            // CentralControl.ActiveInstrumentID.
            RefreshInstrumentVMs();
            LCLog.Debug("SettingsViewModel created");
        }
    }
}
