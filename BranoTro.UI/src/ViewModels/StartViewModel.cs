/*
 * Drives the start screen. It shows the three most recently completed runs and works out from the
 * shared instrument lists whether an experiment can start and what messages to show about managing
 * instruments. Event aggregator events for log changes, instrument list changes and experiment
 * start trigger refreshes, and each handler re-runs on the UI dispatcher when it is called from
 * another thread. Property changes on connected instruments also recompute the instrument state.
 * Opening a recent run loads its experiment file through the provider and navigates to the history
 * detail view.
 */
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.Experiment;
using BranoTro.UI.Views;
using BranoTro.UI.Views.History;
using BrineTo.DataModel;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Unity;

namespace BranoTro.UI.ViewModels
{
    class StartViewModel : BaseViewModel
    {
        /// <summary>
        /// Caps the recent runs list: UpdateExperimentVMs sorts by completion time, newest first,
        /// and takes this many.
        /// </summary>
        private static int _recentRunsMaxCount = 3;
        private IExperimentProvider _provider;
        private ExperimentLogController ExperimentLogControl = UnityIoC.AppContainer.Resolve<ExperimentLogController>();
        private System.Collections.Generic.List<ExperimentDataViewModel> _experimentVMs = new System.Collections.Generic.List<ExperimentDataViewModel>();

        public DelegateCommand<ExperimentDataViewModel> OpenExperimentCommand { get; private set; }

        public StartViewModel(IRegionManager regionManager, IDialogService dialogService, IExperimentProvider provider) : base(regionManager, dialogService)
        {
            _provider = provider;
            Title = BranoTroStrings.StartNavigationTab;
            LCLog.Debug("StartViewModel created");

            Title = BranoTroStrings.StartNavigationTab;

            EventAggregator.GetEvent<ExperimentLogChangedEvent>().Subscribe(ExperimentLogCollectionChanged);

            OpenExperimentCommand = new DelegateCommand<ExperimentDataViewModel>(OpenExperiment);

            // Both lists are filled once here, so the screen is complete before any event arrives.
            UpdateExperimentVMs(); RefreshInstrumentVMs();
            EventAggregator.GetEvent<AddNewInstrumentEvent>().Subscribe(OnInstrumentListChanged);
            EventAggregator.GetEvent<RemoveInstrumentEvent>().Subscribe(OnInstrumentListChanged);
            EventAggregator.GetEvent<ConnectInstrumentEvent>().Subscribe(OnInstrumentListChanged);
            EventAggregator.GetEvent<StartExperimentEvent>().Subscribe(OnExperimentStart);
        }

        private void OnInstrumentListChanged(Guid instrumentID)
        {
            RefreshInstrumentVMs();
        }

        private void OnExperimentStart(Guid instrumentID)
        {
            // When called off the UI thread, the method re-enters itself through the dispatcher
            // and returns, so navigation runs on the UI thread.
            if (!UIDispatcher.CheckAccess())
            {
                UIDispatcher.Invoke(() =>
                {
                    OnExperimentStart(instrumentID);
                });
                return;
            }
            RegionManager.RequestNavigate("ContentRegion", nameof(RunsView));
        }

        private bool _hasAvailableInstrument = false;
        private bool _requireManageInstruments = true;
        private string _manageInstrumentMessage;
        private string _startExperimentMessage;
        private void RefreshInstrumentVMs()
        {
            if (!UIDispatcher.CheckAccess())
            {
                UIDispatcher.Invoke(() =>
                {
                    RefreshInstrumentVMs();
                });
                return;
            }

            // Handlers are removed from every listed instrument and then added back to the
            // connected ones only. This keeps repeated refreshes from stacking duplicate handlers
            // and stops instruments that lost their connection from triggering refreshes. Removing
            // a handler that was never added does nothing.
            foreach (var ins in SystemData.ConnectedInstrumentList)
            {
                ins.PropertyChanged -= InsData_PropertyChanged;
            }
            var connected = SystemData.ConnectedInstrumentList.Where(x => x.InstrumentConnectionState == ConnectionState.Connected).ToList();
            foreach (var ins in connected)
            {
                ins.PropertyChanged += InsData_PropertyChanged;
            }
            bool hasConnectedInstrument = connected.Any();
            bool hasNeedUpdate = connected.Any(x => x.InstrumentState == InstrumentState.Incompatible);
            bool hasNeedCore = connected.Any(x => x.InstrumentState == InstrumentState.RequiresCoreCalibration);
            bool hasNeedOptical = connected.Any(x => x.InstrumentState == InstrumentState.RequiresOpticalCalibration);
            // The pairing and configuration checks read the known list, not only the connected
            // instruments, so an unpaired instrument counts even while it is disconnected.
            bool hasNeedSync = SystemData.KnownInstrumentList.Any(x => !x.IsPaired);
            bool hasConfig = SystemData.KnownInstrumentList.Any();
            bool hasErrored = connected.Any(x => x.InstrumentState == InstrumentState.Error);

            HasAvailableInstruments = connected.Any(x => x.InstrumentState == InstrumentState.Idle || x.InstrumentState == InstrumentState.Idle);
            // Managing is required for any calibration, update or pairing need, or when nothing is
            // connected or configured; an Error state alone does not require it.
            RequireManageInstruments = hasNeedCore || hasNeedOptical || hasNeedUpdate || hasNeedSync || (!hasConnectedInstrument && !hasConfig);

            // The first matching case wins, in this order: nothing configured, update, core
            // calibration, optical calibration, pairing. For example, one connected instrument
            // needing core calibration plus one unpaired known instrument shows the core
            // calibration message.
            if (!hasConnectedInstrument && !hasConfig)
            {
                ManageInstrumentMessage = BranoTroStrings.InstrumentConnection_NoInstrumentsConfigured;
            }
            else if (hasNeedUpdate)
            {
                ManageInstrumentMessage = BranoTroStrings.InstrumentConnection_SoftwareUpdateRequired;
            }
            else if (hasNeedCore)
            {
                ManageInstrumentMessage = BranoTroStrings.InstrumentConnection_CoreCalibrationRequired;
            }
            else if (hasNeedOptical)
            {
                ManageInstrumentMessage = BranoTroStrings.InstrumentConnection_OpticalCalibrationRequired;
            }
            else if (hasNeedSync)
            {
                ManageInstrumentMessage = BranoTroStrings.InstrumentConnection_InstrumentPairingRequired;
            }
            else
            {
                ManageInstrumentMessage = string.Empty;
            }

            // StartExperimentMessage is set only when no experiment can start; while an instrument
            // is Idle it keeps its previous text.
            if (!hasConnectedInstrument)
            {
                StartExperimentMessage = BranoTroStrings.InstrumentConnection_WaitingForConnection;
            }
            else if (!HasAvailableInstruments)
            {
                // Plural wording applies when more than one instrument is connected. For example,
                // two connected instruments, one in Error and one in another non-Idle state, give
                // the busy-or-errored message.
                if (connected.Count > 1)
                {
                    StartExperimentMessage = hasErrored ? BranoTroStrings.InstrumentConnection_InstrumentsBusyOrErrored : BranoTroStrings.InstrumentConnection_InstrumentsBusy;
                }
                else
                {
                    StartExperimentMessage = hasErrored ? BranoTroStrings.InstrumentConnection_InstrumentErrored : BranoTroStrings.InstrumentConnection_InstrumentBusy;
                }
            }
        }


        /// <summary>
        /// The flag argument is ignored; any log change rebuilds the recent runs list.
        /// </summary>
        private void ExperimentLogCollectionChanged(bool changed)
        {
            if (!UIDispatcher.CheckAccess())
            {
                UIDispatcher.Invoke(() =>
                {
                    UpdateExperimentVMs();
                });
                return;
            }
            UpdateExperimentVMs();
        }

        /// <summary>
        /// Any property change on a connected instrument recomputes all flags and messages, not
        /// only those tied to that instrument.
        /// </summary>
        private void InsData_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RefreshInstrumentVMs();
        }

        private async void UpdateExperimentVMs()
        {
            List<ExperimentDataViewModel> vms = new List<ExperimentDataViewModel>();

            // The sort and the view model creation run on a worker thread. When this method is
            // called from the UI thread, the code after the await resumes there, so ExperimentVMs
            // is set on the UI thread.
            await Task.Run(() =>
            {
                var qItems = ExperimentLogControl.HistoryExperimentLogQueueItems;
                var items = qItems.OrderByDescending(x => x.ExperimentRunLogItem.CompletedTime).Take(_recentRunsMaxCount);
                foreach (var li in items)
                {
                    vms.Add(new ExperimentDataViewModel(RegionManager, DialogService, li));
                }
            });
            // A new list is assigned instead of changing the old one, because only the setter
            // raises the notifications that the view and HasRecentRuns rely on.
            ExperimentVMs = vms;


            // Called after every rebuild, so each log change runs the storage check again.
            ExperimentLogControl.NotifyUserIfStorageCapacityIsLow();

            LCLog.Debug(string.Format("Total of {0} ExperimentDataViewModel created", ExperimentVMs.Count));
        }



        public List<ExperimentDataViewModel> ExperimentVMs
        {
            get { return _experimentVMs; }
            set
            {
                _experimentVMs = value;
                OnPropertyChanged(nameof(HasRecentRuns));
                OnPropertyChanged(nameof(ExperimentVMs));
            }
        }
        public bool HasAvailableInstruments
        {
            get { return _hasAvailableInstrument; }
            set
            {
                _hasAvailableInstrument = value;
                OnPropertyChanged(nameof(HasAvailableInstruments));
            }
        }
        public bool RequireManageInstruments
        {
            get { return _requireManageInstruments; }
            set
            {
                _requireManageInstruments = value;
                OnPropertyChanged(nameof(RequireManageInstruments));
            }
        }
        public string ManageInstrumentMessage
        {
            get { return _manageInstrumentMessage; }
            set
            {
                _manageInstrumentMessage = value;
                OnPropertyChanged(nameof(ManageInstrumentMessage));
            }
        }
        public string StartExperimentMessage
        {
            get { return _startExperimentMessage; }
            set
            {
                _startExperimentMessage = value;
                OnPropertyChanged(nameof(StartExperimentMessage));
            }
        }
        /// <summary>
        /// Derived from the list count, and raised only through the ExperimentVMs setter.
        /// </summary>
        public bool HasRecentRuns { get { return ExperimentVMs.Count > 0; } }
        async void OpenExperiment(ExperimentDataViewModel vm)
        {
            if (vm != null)
            {
                try
                {
                    // The experiment file is always Run.Exp inside the run's folder.
                    var di = new ExperimentDiskDataListItem() { ExperimentFilePath = Path.Combine(vm.FullPath, "Run.Exp") };
                    // The queue item is found again by matching folder path. If none matches,
                    // First throws and the catch below shows the load failure toast.
                    var qItem = ExperimentLogControl.HistoryExperimentLogQueueItems.First(x => x.ExperimentRunLogItem.ExperimentFullFolderPath == vm.ExperimentLog?.ExperimentFullFolderPath);
                    // A null TransferredTime means the transfer has not finished; the user can
                    // still choose to open the run.
                    if (qItem?.ExperimentRunLogItem.TransferredTime == null)
                    {
                        var msg = " " + qItem?.ExperimentRunLogItem.ExperimentName + ": " + BranoTroStrings.NOTIFICATION_Transfer_Not_Completed_Yet;
                        var res = BranoTroMessageBoxes.ShowMessageBoxOKCancel(DialogService, msg, BranoTroStrings.OpenExperimentTitle, BranoTroStrings.OpenButtonLabel, BranoTroStrings.CancelButtonLabel);
                        if (res != ButtonResult.OK)
                        {
                            return;
                        }
                    }
                    // Awaited inside the try, so a failed load also ends in the error toast.
                    var expData = await _provider.LoadExperiment(di);
                    var parameters = new Prism.Regions.NavigationParameters();
                    parameters.Add("ExperimentData", expData.ExperimentData);
                    // The detail view receives the loaded data plus the start view's name under
                    // the ContentRegion key. It is placed in HistoryRegion before the content
                    // region switches to the history view.
                    parameters.Add("ContentRegion", nameof(StartView));
                    RegionManager.RequestNavigate("HistoryRegion", nameof(HistoryDetailView), parameters);
                    RegionManager.RequestNavigate("ContentRegion", nameof(HistoryView));
                }
                catch (Exception ex)
                {
                    ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.FailedToLoadExperiment, ex.Message));
                }
            }
        }
    }
}
