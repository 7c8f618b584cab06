/*
 * Builds the list of instrument view models for the run status screen and keeps it in step with
 * instrument events. Each subscribed list event rebuilds the list through RefreshInstrumentVMs. So
 * does a connection-state or active-experiment change on a connected session instrument. A rebuild
 * also recomputes HasInstruments and the empty-state text. Setting ActiveInstrumentGuid resolves
 * ActiveIndex, and a found index is pushed back to CentralControl. DisplayActiveInstrument then
 * navigates "RunsRegion" to "RunView" with that instrument's data. Both refresh and display
 * re-enter themselves on the UI dispatcher, so they can be called from any thread.
 */
using BranoTro.Common;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using BranoTro.Reports;
using BranoTro.UI.ViewModels.Instruments;
using BrineTo.DataModel;
using Prism.Common;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using static BranoTro.Common.UI.BranoTroMessageBoxes;

namespace BranoTro.UI.ViewModels
{
    class RunsViewModel 
        : BaseViewModel
    {
        #region Instruments List UI
        private bool _isInstrumentsListExpanded;
        private int _instrumentListZIndex;
        private bool _hasInstruments;
        #endregion

        /// <summary>
        /// Guid.Empty until the first refresh copies CentralControl.ActiveInstrumentID into
        /// ActiveInstrumentGuid.
        /// </summary>
        private Guid _activeInstrumentGuid = Guid.Empty;
        /// <summary>
        /// This one instance is cleared and refilled in place by RefreshInstrumentVMs, so bindings
        /// see collection changes rather than a new Instruments value.
        /// </summary>
        private ObservableCollection<InstrumentViewModel> _instrumentVMs
            = new ObservableCollection<InstrumentViewModel>();
        /// <summary>
        /// -1 means no list entry matches the active GUID; the ActiveIndex setter skips the
        /// CentralControl update for any negative value.
        /// </summary>
        private int _activeIndex = -1;

        public RunsViewModel(IRegionManager regionManager, IDialogService dialogService)
            : base(regionManager, dialogService)
        {
            LCLog.Debug("RunsViewModel created");

            Title = BranoTroStrings.RunStatusNavigationTab;
            RunStatusNoInstrumentText = BranoTroStrings.RunStatusNoInstrumentConfiguredText;
            RunStatusManageInstrumentsButtonLabel = BranoTroStrings.RunStatusManageInstrumentsButtonLabel;

            // Going through the setter also sets InstrumentListZIndex to 0, so the list starts
            // collapsed and behind the other elements.
            IsInstrumentsListExpanded = false;

            DisplayActiveInstrumentCommand = new DelegateCommand(DisplayActiveInstrument);

            // Every list event below shares OnInstrumentListChanged, which ignores the GUID
            // payload and rebuilds the whole list.
            EventAggregator
                .GetEvent<SelectedInstrumentChangedEvent>()
                .Subscribe(OnSelectedInstrumentChanged);
            EventAggregator
                .GetEvent<AddNewInstrumentEvent>()
                .Subscribe(OnInstrumentListChanged);
            EventAggregator
                .GetEvent<RemoveInstrumentEvent>()
                .Subscribe(OnInstrumentListChanged);
            EventAggregator
                .GetEvent<InstrumentOrderChangedEvent>()
                .Subscribe(OnInstrumentListChanged);
            EventAggregator
                .GetEvent<InstrumentDisconnectedEvent>()
                .Subscribe(OnInstrumentListChanged);
            EventAggregator
                .GetEvent<ConnectInstrumentEvent>()
                .Subscribe(OnInstrumentListChanged);

            // Refresh must run before display: DisplayActiveInstrument looks the active GUID up in
            // Instruments, which is empty until the refresh fills it and copies the active ID.
            RefreshInstrumentVMs();
            DisplayActiveInstrument();
        }

        #region ICommand Objects
        public DelegateCommand DisplayActiveInstrumentCommand { get; set; }
        #endregion

        #region UI Labels

        public string RunStatusManageInstrumentsButtonLabel { get; }
        #endregion
        #region Properties

        public ObservableCollection<InstrumentViewModel> Instruments
        {
            get { return _instrumentVMs; }
            private set { _instrumentVMs = value; RaisePropertyChanged(nameof(Instruments)); }
        }
        public Guid ActiveInstrumentGuid
        {
            get { return _activeInstrumentGuid; }
            set 
            { 
                _activeInstrumentGuid = value; 
                OnPropertyChanged(nameof(ActiveInstrumentGuid)); 
                // FirstOrDefault returns null when no view model has this ID, and IndexOf(null)
                // gives -1, so an unknown or empty GUID yields ActiveIndex -1 instead of throwing.
                // For example, with list [A, B] and value B, ActiveIndex becomes 1.
                ActiveIndex = _instrumentVMs.IndexOf(_instrumentVMs.FirstOrDefault(x => x.InstrumentData.InstrumentID == value));
            }
        }
        public bool IsInstrumentsListExpanded 
        {
            get { return _isInstrumentsListExpanded;  }
            set
            {
                _isInstrumentsListExpanded = value;

                // Need to manage the InstrumentListZIndex at the same time.
                // The other elements in RunsView show with a Z-order of 0.
                // When we expand the Instrument List (RunsInstrumentsView),
                // we need to bring it to the front with a Z-order of 1. 
                // When it is closed, we need to push it to the back with 
                // a Z-order of zero. 
                InstrumentListZIndex = (value ? 1 : 0);

                OnPropertyChanged(nameof(IsInstrumentsListExpanded));
                OnPropertyChanged(nameof(InstrumentListZIndex));
            }
        }

        public bool HasInstruments
        {
            get { return _hasInstruments; }
            set 
            { 
                _hasInstruments = value;
                OnPropertyChanged(nameof(HasInstruments));
            }
        }

        private string _runStatusNoInstrumentText;
        public string RunStatusNoInstrumentText
        {
            get { return _runStatusNoInstrumentText; }
            private set
            {
                _runStatusNoInstrumentText = value;
                OnPropertyChanged(nameof(RunStatusNoInstrumentText));
            }
        }

        public int InstrumentListZIndex
        {
            get { return _instrumentListZIndex; }
            set
            {
                _instrumentListZIndex = value;
                OnPropertyChanged(nameof(InstrumentListZIndex));
            }
        }

        public int ActiveIndex { 
            get => _activeIndex; 
            set 
            { 
                _activeIndex = value; 
                OnPropertyChanged(nameof(ActiveIndex));
                if (_activeIndex >= 0) {
                    // A non-negative index reports that instrument's ID to CentralControl, so a
                    // bound control changing ActiveIndex changes the active instrument for the
                    // whole application; the index must lie within the current list.
                    CentralControl.UpdateActiveInstrument(_instrumentVMs[_activeIndex].InstrumentData.InstrumentID);
                }
                
            } 
        }

        #endregion

        private void RefreshInstrumentVMs()
        {
            // Invoke runs the refresh synchronously on the UI thread, and the return keeps the
            // off-thread call from touching the bound collection.
            if (!UIDispatcher.CheckAccess())
            {
                UIDispatcher.Invoke(RefreshInstrumentVMs);
                return;
            }
            // Detaching from every session instrument before reattaching to the connected ones
            // means the handler is attached at most once per connected instrument, however often
            // this runs.
            foreach (SessionInsData ins in SystemData.ConnectedInstrumentList)
            {
                ins.PropertyChanged -= InsData_PropertyChanged;
            }
            //Begin listen to Notification from connected instrument to update HasInstruments property.
            foreach (SessionInsData ins_i in SystemData.ConnectedInstrumentList.Where(x => x.InstrumentConnectionState == ConnectionState.Connected).ToList())
            {
                ins_i.PropertyChanged += InsData_PropertyChanged;
            }
            // Clean up existing instrument vm objects
            foreach (var item in _instrumentVMs)
            {
                item.Clear();
            }
            _instrumentVMs.Clear();

            // An instrument is listed if it has an active experiment, even when disconnected, or
            // if it is both paired and connected.
            foreach (var kni in CentralControl.SystemData.KnownInstrumentList)
            {
                if(kni.ActiveExperiment != null || (kni.IsPaired && kni.IsConnected))
                {
                    _instrumentVMs.Add(new InstrumentViewModel(RegionManager, DialogService, kni));
                }
            }

            // Reassigning re-resolves ActiveIndex against the rebuilt list and, when found,
            // reports the ID to CentralControl again.
            ActiveInstrumentGuid = CentralControl.ActiveInstrumentID;

            // True when some known instrument is paired and at least one session instrument
            // exists; the next line ORs in any active experiment. For example, nothing paired but
            // one instrument still running an experiment gives true.
            HasInstruments = CentralControl.SystemData.KnownInstrumentList.Any(x => x.IsPaired)
                && CentralControl.SystemData.ConnectedInstrumentList.Any();
            HasInstruments = HasInstruments |
                    CentralControl.SystemData.KnownInstrumentList.Any(x => x.ActiveExperiment != null);


            // The empty-state text says "not connected" when something is paired and "not
            // configured" when nothing is.
            if (CentralControl.SystemData.KnownInstrumentList.Any(x => x.IsPaired))
            {
                RunStatusNoInstrumentText = BranoTroStrings.RunStatusNoInstrumentConnectedText;
            }
            else
            {
                RunStatusNoInstrumentText = BranoTroStrings.RunStatusNoInstrumentConfiguredText;
            }
        }

        private void DisplayActiveInstrument()
        {
            if (!UIDispatcher.CheckAccess())
            {
                UIDispatcher.Invoke(DisplayActiveInstrument);
                return;
            }
            // When the active GUID is not in the list, nothing is navigated and the current view
            // stays.
            InstrumentViewModel ivm = Instruments.FirstOrDefault(x => x.InstrumentData.InstrumentID == ActiveInstrumentGuid);
            if (ivm != null)
            {
                NavigationParameters parm = new NavigationParameters();
                // RunView receives the instrument's data under the key "ActiveInstrument".
                parm.Add("ActiveInstrument", ivm.InstrumentData);
                RegionManager.RequestNavigate("RunsRegion", "RunView", parm);
            }
        }

        private void OnInstrumentListChanged(Guid instrumentID)
        {
            RefreshInstrumentVMs();
        }

        private void InsData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these two properties feed the inclusion rule and HasInstruments, so other
            // changes do not trigger a rebuild.
            if (e.PropertyName == nameof(SessionInsData.InstrumentConnectionState) || e.PropertyName == nameof(SessionInsData.ActiveExperiment))
            {
                RefreshInstrumentVMs();
            }
        }

        protected void OnSelectedInstrumentChanged(Guid instrumentID)
        {
            // The GUID is set first so that DisplayActiveInstrument looks up the new selection.
            ActiveInstrumentGuid = instrumentID;
            DisplayActiveInstrument();
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
        }

    }
}
