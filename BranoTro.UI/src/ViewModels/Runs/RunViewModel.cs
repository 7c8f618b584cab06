/*
 * Drives the run screen for one instrument. It picks which child view to show in a region named
 * after the instrument, and how the Next, Goto, Back and Cancel buttons are enabled and labelled,
 * from the instrument's active experiment, protocol state and current protocol operation. Event
 * handlers ignore other instruments, move onto the UI dispatcher and call UpdateRunViewDisplay,
 * which builds or keeps the experiment view model and then calls UpdateProtocolState. That method
 * maps the state to an interface ID that SetActiveOperationVM looks up in the table from
 * CreateViewStates. The buttons send command messages to the instrument through CentralControl, or
 * clear the experiment and route elsewhere once the protocol has ended.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using log4net.Util;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Common;
using Prism.Services.Dialogs;

using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.Common.Event;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.UI;
using BranoTro.Experiment.UI.ViewModels;
using BranoTro.MessagingInterfaces;
using BranoTro.UI.ViewModels.Instruments;
using BranoTro.UI.Events;
using BranoTro.Common.Strings.Properties;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BranoTro.Experiment;

namespace BranoTro.UI.ViewModels.Runs
{
    /// <summary>
    /// View model for one instrument's run screen; an instance binds to a single instrument on its
    /// first navigation and keeps it from then on.
    /// </summary>
    class RunViewModel : BaseViewModel, INavigationAware
    {
        #region Notifications

        /// <summary>
        /// Text of the info toast shown after a cancel is confirmed, built in OnCancelCommand from
        /// the experiment name plus either the run or the protocol cancel message.
        /// </summary>
        public string NOTIFICATION_RunCancelled { get; set; }
        #endregion

        #region Private Members

        /// <summary>
        /// Region manager used only for the child region named by InsRegionName; app-level regions
        /// such as SettingsRegion and ContentRegion go through the base RegionManager instead.
        /// </summary>
        private IRegionManager _insRegionManager;

        /// <summary>
        /// Null until the first OnNavigatedTo; every event handler tests it for null first and
        /// returns, so events that arrive before binding are ignored.
        /// </summary>
        private SessionInsData _insData;
        private ExperimentActiveRunVM _runExperimentVM;
        private OperationInterfaceVM _activeOperationVM;
        private bool _isComplete = false;
        private bool _enableNextButton = false;
        private bool _enableBackButton = false;
        private bool _enableGotoButton = false;
        private bool _enableCancelButton = false;
        private string _backButtonLabel;
        private string _cancelButtonLabel;
        private string _gotoButtonLabel;
        private string _nextButtonLabel;
        public string _userPrompt;
        private string _insRegionName;
        private ProtocolState _currentProtocolState = ProtocolState.UNKNOWN;
        /// <summary>
        /// Interface ID whose view was last navigated to; SetActiveOperationVM skips navigation
        /// while the ID is unchanged, and resetting it to null makes the next known ID navigate
        /// again.
        /// </summary>
        private string _currentInterfaceId = null;

        #endregion

        #region Public Members

        protected IRegionManager InsRegionManager { get { return _insRegionManager; } }

        /// <summary>
        /// The NEXT Command
        /// </summary>
        public DelegateCommand NextCommand { get; set; }

        /// <summary>
        /// The GOTO Command
        /// </summary>
        public DelegateCommand GotoCommand { get; set; }

        /// <summary>
        /// The CANCEL command
        /// </summary>
        public DelegateCommand CancelCommand { get; set; }

        /// <summary>
        /// The BACK command
        /// </summary>
        public DelegateCommand BackCommand { get; set; }

        /// <summary>
        /// Child region Views for each protocol state
        /// </summary>
        private Dictionary<string, OperationInterfaceVM> operationInterfaceVMs = new Dictionary<string, OperationInterfaceVM>();
        #endregion


        #region Constructors

        /// <summary>
        /// The two region managers have separate roles: the base one navigates top-level regions,
        /// insRegionManager navigates the per-instrument child region.
        /// </summary>
        public RunViewModel(IRegionManager regionManager, IDialogService dialogService, IRegionManager insRegionManager) : base(regionManager, dialogService)
        {
            LCLog.Debug("RunViewModel created");
            _insRegionManager = insRegionManager;

            // The view-state table must be filled before any update runs, because
            // SetActiveOperationVM and ClearDisplay index into it.
            CreateViewStates();

            // Each CanExecute reads the matching Enable property, and those setters call
            // RaiseCanExecuteChanged on these commands, so the commands must exist before any
            // Enable property is assigned or the setter throws NullReferenceException.
            NextCommand = new DelegateCommand(OnNextCommand, () => { return EnableNextButton; });
            GotoCommand = new DelegateCommand(OnGotoCommand, () => { return EnableGotoButton; });
            BackCommand = new DelegateCommand(OnBackCommand, () => { return EnableBackButton; });
            CancelCommand = new DelegateCommand(OnCancelCommand, () => { return EnableCancelButton; });

            // Each handler gets an instrument Guid, or a Guid and flag pair, and returns at once
            // for any instrument other than the bound one.
            EventAggregator.GetEvent<ProtocolChangedReturnEvent>().Subscribe(OnProtocolChanged);
            EventAggregator.GetEvent<StartExperimentEvent>().Subscribe(OnStartExperimentEvent);
            EventAggregator.GetEvent<RunViewEnableNextButtonEvent>().Subscribe(OnEnableDoneChanged);
            EventAggregator.GetEvent<InstrumentDisconnectedEvent>().Subscribe(OnInstrumentDisconnect);

            // Only the Cancel and Back labels get defaults here; the Next and Goto labels stay
            // null until UpdateButtonsByOp first runs.
            CancelButtonLabel = BranoTroStrings.CancelButtonLabel;
            BackButtonLabel = BranoTroStrings.BackButtonLabel;
        }

        #endregion

        #region Region Management

        /// <summary>
        /// The table entry now shown; UpdateButtonsByOp falls back on its Next and Goto labels when
        /// the operation's commands give none.
        /// </summary>
        public OperationInterfaceVM ActiveOperationVM
        {
            get
            {
                return _activeOperationVM;
            }
            set
            {
                _activeOperationVM = value;
                OnPropertyChanged("ActiveOperationVM");
            }
        }

        /// <summary>
        /// Derived from ActiveExperimentVM, whose setter also raises the change notice for this
        /// property.
        /// </summary>
        public bool HasActiveExperiment { get { return ActiveExperimentVM != null; } }

        /// <summary>
        /// Replaced with a fresh ExperimentActiveRunVM when the experiment Guid changes, and set to
        /// null by ClearDisplay and OnStartExperimentEvent.
        /// </summary>
        public ExperimentActiveRunVM ActiveExperimentVM
        {
            get
            {
                return _runExperimentVM;
            }
            set
            {
                _runExperimentVM = value;
                OnPropertyChanged("ActiveExperimentVM");
                OnPropertyChanged("HasActiveExperiment");
            }
        }

        /// <summary>
        /// Keys are the interface IDs that the protocol supplies, through an operation's
        /// InterfaceID or a protocol's RunSummaryInterfaceID, plus fixed keys such as PENDING, IDLE
        /// and ERRORED. Each entry names the view to navigate to in the instrument region and may
        /// set button visibility and default labels. Matching is exact and case-sensitive, so an ID
        /// missing here leaves the current view in place. Dictionary.Add throws on a duplicate key,
        /// so repeating a key makes the constructor fail.
        /// </summary>
        private void CreateViewStates()
        {
            // WAIT has no ViewName, so selecting it changes ActiveOperationVM and the buttons but
            // never navigates or records its ID.
            operationInterfaceVMs.Add("WAIT", new OperationInterfaceVM());
            operationInterfaceVMs.Add("CANCEL_EXPERIMENT", new OperationInterfaceVM() { ViewName = "InstructionView" });
            operationInterfaceVMs.Add("RESUME_EXPERIMENT", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible=true });
            operationInterfaceVMs.Add("OPEN_DOOR_WITH_CARTRIDGE", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("OPEN_DOOR_NO_CARTRIDGE", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("CLOSE_DOOR_WITH_CARTRIDGE", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("CLOSE_DOOR_NO_CARTRIDGE", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("INSERT_CARTRIDGE", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("REMOVE_CARTRIDGE", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("REMOVE_CARTRIDGE_PROMPT", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = true });
            operationInterfaceVMs.Add("CLAMP_CARTRIDGE", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("UNCLAMP_CARTRIDGE", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("CLAMP_CORE", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("UNCLAMP_CORE", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("SHUTDOWN_INSTRUMENT", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("DISPENSE_SAMPLES", new OperationInterfaceVM() { ViewName = "PipetteInstructionView", IsNextButtonVisible = true });
            operationInterfaceVMs.Add("START_THERMAL_PROTOCOL", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("STOP_THERMAL_PROTOCOL", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("WAITING_FOR_TEMPERATURE", new OperationInterfaceVM() { ViewName = "InstructionView", NextButtonLabel = BranoTroStrings.ContinueButtonLabel, IsNextButtonVisible = true });
            operationInterfaceVMs.Add("CONDITIONING_CORE", new OperationInterfaceVM() { ViewName = "InstructionView", NextButtonLabel = BranoTroStrings.ContinueButtonLabel, IsNextButtonVisible = true });
            operationInterfaceVMs.Add("WAITING_FOR_COOL", new OperationInterfaceVM() { ViewName = "InstructionView", NextButtonLabel = BranoTroStrings.ContinueButtonLabel, IsNextButtonVisible = true });
            operationInterfaceVMs.Add("WAITING_FOR_WARM", new OperationInterfaceVM() { ViewName = "InstructionView", NextButtonLabel = BranoTroStrings.ContinueButtonLabel, IsNextButtonVisible = true });
            operationInterfaceVMs.Add("PRE_COLLECTION_TEMPERATURE", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("START_POSTRUN_HEATING", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("STOP_POSTRUN_HEATING", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("RESUME_POSTRUN_HEATING", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("LOAD_SAMPLE_INTO_CHANNEL", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("ADVANCE_SAMPLE_IN_CHANNEL", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("INIT_LEVITATION", new OperationInterfaceVM() { ViewName = "ImagingView", IsSplitLineVisible = false });
            operationInterfaceVMs.Add("PRESCAN_CARTRIDGE", new OperationInterfaceVM() { ViewName = "ImagingView", IsNextButtonVisible = false, IsSplitLineVisible = false });
            // For this state Goto acts as the No answer and Next as the Yes answer; these labels
            // are used when the operation's commands carry none.
            operationInterfaceVMs.Add("RESUME_SCAN_CARTRIDGE", new OperationInterfaceVM() { ViewName = "ImagingView", IsNextButtonVisible = true, IsGotoButtonVisible = true, GotoButtonLabel = BranoTroStrings.NoButtonLabel, NextButtonLabel = BranoTroStrings.YesButtonLabel, IsSplitLineVisible = false });
            operationInterfaceVMs.Add("DETECT_CORE_FIDUCIALS", new OperationInterfaceVM() { ViewName = "LiveImagingView", IsNextButtonVisible = false, IsSplitLineVisible = false });
            operationInterfaceVMs.Add("DETECT_CORE_MAGNETS", new OperationInterfaceVM() { ViewName = "ImagingView", IsNextButtonVisible = false, IsSplitLineVisible = false });
            operationInterfaceVMs.Add("QUICK_IMAGE", new OperationInterfaceVM() { ViewName = "ImagingView", NextButtonLabel=BranoTroStrings.StartExtractionButtonLabel, IsNextButtonVisible = false, IsSplitLineVisible = false });
            operationInterfaceVMs.Add("FULL_SCAN", new OperationInterfaceVM() { ViewName = "ImagingView", NextButtonLabel = BranoTroStrings.StartExtractionButtonLabel });
            operationInterfaceVMs.Add("RESET_SCAN", new OperationInterfaceVM() { ViewName = "ImagingView" });
            operationInterfaceVMs.Add("STOP_SCAN", new OperationInterfaceVM() { ViewName = "InstructionView" });
            operationInterfaceVMs.Add("SCAN_3D", new OperationInterfaceVM() { ViewName = "InstructionView" });
            operationInterfaceVMs.Add("FLOW_SAMPLES", new OperationInterfaceVM() { ViewName = "LiveImagingView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("IDLE", new OperationInterfaceVM() { ViewName = "IdleView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("PENDING", new OperationInterfaceVM() { ViewName = "PendingView", IsNextButtonVisible = false });
            // The end states label Next as Done, because OnNextCommand clears the experiment when
            // the protocol has ended; ABORTED_OPERATION uses Continue instead, since the protocol
            // is still running then.
            operationInterfaceVMs.Add("CANCELLED", new OperationInterfaceVM() { ViewName = "CancelView", NextButtonLabel = BranoTroStrings.DoneButtonLabel });
            operationInterfaceVMs.Add("ABORTED_PROTOCOL", new OperationInterfaceVM() { ViewName = "AbortedView", NextButtonLabel = BranoTroStrings.DoneButtonLabel });
            operationInterfaceVMs.Add("ABORTED_OPERATION", new OperationInterfaceVM() { ViewName = "AbortedView", NextButtonLabel = BranoTroStrings.ContinueButtonLabel });
            operationInterfaceVMs.Add("ERRORED", new OperationInterfaceVM() { ViewName = "ErrorView", NextButtonLabel = BranoTroStrings.DoneButtonLabel});
            operationInterfaceVMs.Add("COMPLETED_NOREVIEW", new OperationInterfaceVM() { ViewName = "CompletedView", NextButtonLabel=BranoTroStrings.DoneButtonLabel });
            operationInterfaceVMs.Add("COMPLETED_SHIPPINGPREP", new OperationInterfaceVM() { ViewName = "ShippingPrepCompletedView", NextButtonLabel=BranoTroStrings.DoneButtonLabel });
            operationInterfaceVMs.Add("COMPLETED_EXPERIMENT", new OperationInterfaceVM() { ViewName = "ResultsView", NextButtonLabel=BranoTroStrings.DoneButtonLabel });
            operationInterfaceVMs.Add("COMPLETING_IMAGING_ANALYSIS", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible = false });
            operationInterfaceVMs.Add("MOVE_STAGE_TO_POSITION", new OperationInterfaceVM() { ViewName = "InstructionView", IsNextButtonVisible=false });
        }


        /// <summary>
        /// unload this regions controls
        /// </summary>
        /// <param name="navigationContext"></param>
        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Drops the ExperimentRunRegion registration from the region manager that owns this
            // view's region when leaving, so a view that declares that region can register it
            // again on a later visit.
            navigationContext.NavigationService.Region.RegionManager.Regions.Remove("ExperimentRunRegion");
            base.OnNavigatedFrom(navigationContext);
        }


        /// <summary>
        /// The instrument is taken from the parameters only on the first visit; later visits keep
        /// the bound instrument and just redraw. InsRegionName becomes the instrument ID string, so
        /// each instrument has its own child region.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (_insData == null)
            {
                // Throws InvalidCastException if the parameter is another type; if it is missing,
                // the cast yields null and the next line throws NullReferenceException.
                InsData = (SessionInsData)navigationContext.Parameters["ActiveInstrument"];
                InsRegionName = InsData.InstrumentID.ToString();
            }

            IsViewEnabled = true;
            UpdateRunViewDisplay();

            base.OnNavigatedTo(navigationContext);
        }

        /// <summary>
        /// Prism reuses this instance only for the same instrument. Example: bound to instrument A,
        /// a request for A returns true and a request for B returns false, so B gets its own
        /// instance. An instance not yet bound always returns false.
        /// </summary>
        public override bool IsNavigationTarget(NavigationContext navigationContext)
        {
            SessionInsData ins = (SessionInsData)navigationContext.Parameters["ActiveInstrument"];

            return (ins != null && _insData != null && ins.InstrumentID == _insData.InstrumentID);
        }

        /// <summary>
        /// After a disconnect, UpdateRunViewDisplay sees IsConnected as false, clears the display
        /// and shows IdleView.
        /// </summary>
        protected void OnInstrumentDisconnect(Guid instrumentGuid)
        {
            if (_insData == null || instrumentGuid != InsData.InstrumentID)
            {
                return;
            }

            if (!UIDispatcher.CheckAccess())
            {
                // Dispatcher.Invoke is synchronous: the publishing thread waits while this method
                // runs again on the UI thread, where the check passes.
                UIDispatcher.Invoke(() =>
                {
                    OnInstrumentDisconnect(instrumentGuid);
                });

                return;
            }

            UpdateRunViewDisplay();
        }

        /// <summary>
        /// A new start can reuse the same experiment Guid, which would keep the old view model;
        /// nulling it first forces UpdateRunViewDisplay to build a fresh one.
        /// </summary>
        protected void OnStartExperimentEvent(Guid instrumentGuid)
        {
            if (_insData == null || instrumentGuid != InsData.InstrumentID)
            {
                return;
            }

            if (!UIDispatcher.CheckAccess())
            {
                UIDispatcher.Invoke(() =>
                {
                    OnStartExperimentEvent(instrumentGuid);
                });

                return;
            }

            ActiveExperimentVM = null;
            UpdateRunViewDisplay();
        }

        protected void OnProtocolChanged(Guid instrumentGuid)
        {
            if (_insData == null || instrumentGuid != InsData.InstrumentID)
            {
                return;
            }

            if (!UIDispatcher.CheckAccess())
            {
                UIDispatcher.Invoke(() =>
                {
                    OnProtocolChanged(instrumentGuid);
                });

                return;
            }

            UpdateRunViewDisplay();
        }

        /// <summary>
        /// The tuple is the instrument Guid and the new Next state. Only Next changes, and the next
        /// UpdateButtonsByOp with an operation overwrites it from that operation's NextCommand.
        /// </summary>
        protected void OnEnableDoneChanged((Guid, bool) data)
        {
            if (_insData == null || data.Item1 != InsData.InstrumentID)
            {
                return;
            }

            if (!UIDispatcher.CheckAccess())
            {
                UIDispatcher.Invoke(() =>
                {
                    OnEnableDoneChanged(data);
                });

                return;
            }

            EnableNextButton = data.Item2;
        }


        /// <summary>
        /// A new parameter set is built on each read, so a child view receives the
        /// ActiveExperimentVM current at navigation time; IdleView navigation follows ClearDisplay
        /// and so receives a null experiment.
        /// </summary>
        private NavigationParameters SubNavigationParams
        {
            get
            {
                NavigationParameters navParams = new NavigationParameters();
                navParams.Add("ActiveExperimentVM", ActiveExperimentVM);
                navParams.Add("ActiveInstrument", _insData);
                return navParams;
            }
        }


        #endregion

        #region UI Navigation and Update

        /// <summary>
        /// Chooses among three cases. With no experiment or no connection it clears the display and
        /// shows IdleView without consulting the protocol. Otherwise it builds a view model when
        /// none exists or when the experiment Guid has changed: a change from X to Y gives a new
        /// one, and X to X keeps the old one along with state it holds, such as the split-line
        /// values sent with Next. Then it calls UpdateProtocolState.
        /// </summary>
        private void UpdateRunViewDisplay()
        {
            if (!UIDispatcher.CheckAccess())
            {
                UIDispatcher.Invoke(() =>
                {
                    UpdateRunViewDisplay();
                });

                return;
            }

            if (InsData.ActiveExperiment == null || !InsData.IsConnected)
            {
                ClearDisplay();
                // ClearDisplay has already nulled ActiveExperimentVM, so IdleView receives no
                // experiment.
                InsRegionManager.RequestNavigate(InsRegionName, "IdleView", SubNavigationParams);
                return;
            }
            else if (ActiveExperimentVM == null)
            {
                ActiveExperimentVM = new ExperimentActiveRunVM(InsData.ActiveExperiment);
            }
            else if (ActiveExperimentVM.ExperimentGuid != InsData.ActiveExperiment.ExperimentGuid)
            {
                ActiveExperimentVM = new ExperimentActiveRunVM(InsData.ActiveExperiment);
            }

            UpdateProtocolState();
        }

        /// <summary>
        /// Checks the protocol state in a fixed order and picks an interface ID for
        /// SetActiveOperationVM. End states then override some button flags, because
        /// SetActiveOperationVM without an operation sets labels but leaves Next and Cancel alone.
        /// With a null Protocol it records UNKNOWN and leaves the view and buttons unchanged.
        /// </summary>
        private void UpdateProtocolState()
        {
            if (!UIDispatcher.CheckAccess())
            {
                UIDispatcher.Invoke(() =>
                {
                    UpdateProtocolState();
                });

                return;
            }

            // Has active experiment?
            if (InsData.ActiveExperiment == null)
            {
                // With no experiment the interface ID is cleared, so the next operation navigates
                // even if it has the same ID as before.
                InsRegionManager.RequestNavigate(InsRegionName, "IdleView", SubNavigationParams);
                _currentProtocolState = ProtocolState.UNKNOWN;
                _currentInterfaceId = null;
                return;
            }

            // Stored before the branches below; a missing protocol is stored as UNKNOWN.
            _currentProtocolState = _insData.ActiveExperiment.Protocol?.State ?? ProtocolState.UNKNOWN;

            if (InsData.ActiveExperiment.Protocol != null)
            {
                if (InsData.ActiveExperiment.Protocol?.State == ProtocolState.UNKNOWN)
                {
                    // report pending state
                    SetActiveOperationVM("PENDING", null);
                }
                // complete, show run summary
                else if (InsData.ActiveExperiment.Protocol?.State == ProtocolState.COMPLETED)
                {
                    // The protocol names its own summary screen; the table has COMPLETED_NOREVIEW,
                    // COMPLETED_SHIPPINGPREP and COMPLETED_EXPERIMENT.
                    SetActiveOperationVM(InsData.ActiveExperiment.Protocol?.RunSummaryInterfaceID, null);
                    // Next, the Done button, is disabled only for the shipping-prep summary; every
                    // other summary ID enables it.
                    EnableNextButton = (InsData.ActiveExperiment.Protocol?.RunSummaryInterfaceID == "COMPLETED_SHIPPINGPREP") ? false : true;
                }
                // error complete, set screen
                else if (InsData.ActiveExperiment.Protocol?.State == ProtocolState.ERRORED)
                {
                    // With no operation, UpdateButtonsByOp only resets labels to the ERRORED
                    // entry's defaults, so Next and Cancel are set explicitly after it.
                    SetActiveOperationVM("ERRORED", null);
                    EnableNextButton = true;
                    EnableCancelButton = false;
                    IsComplete = false;
                }
                // cancelled
                else if (InsData.ActiveExperiment.Protocol?.State == ProtocolState.CANCELLED)
                {
                    // Cancel is not touched here; OnCancelCommand already disabled it after
                    // sending the cancel.
                    SetActiveOperationVM("CANCELLED", null);
                    IsComplete = false;
                    EnableNextButton = true;
                }
                // aborted, set screen
                else if (InsData.ActiveExperiment.Protocol?.State == ProtocolState.ABORTED)
                {
                    SetActiveOperationVM("ABORTED_PROTOCOL", null);
                    IsComplete = false;
                    EnableNextButton = true;
                }
                // Running, with valid ops
                else if (InsData.ActiveExperiment.Protocol?.State == ProtocolState.RUNNING)
                {
                    IsComplete = false;
                    ProtocolOperation op = InsData.ActiveProtocolOperation;
                    // An operation marked with the no-operation interface ID leaves the current
                    // view and buttons as they are.
                    if (op?.InterfaceID == ProtocolOperation.NoOperationInterfaceID)
                    {
                        return;
                    }

                    if (op != null)
                    {
                        // The operation aborted while the protocol keeps running. These settings
                        // override what UpdateButtonsByOp just set: Next follows the operation's
                        // own NextCommand, and Cancel is forced off even if the operation enables
                        // it.
                        if (op.State == ProtocolState.ABORTED) // operation abort without protocol
                        {
                            SetActiveOperationVM("ABORTED_OPERATION", op);
                            IsComplete = false;
                            EnableNextButton = op.NextCommand?.Enabled ?? false;
                            EnableCancelButton = false;
                            return;
                        }

                        // An ID missing from the table keeps the previous view, but the buttons
                        // still refresh from this operation, with fallback labels from the
                        // previous entry.
                        SetActiveOperationVM(op.InterfaceID, op);
                    }
                    else
                    {
                        // The protocol is running but no operation is active yet, so the pending
                        // screen is shown.
                        SetActiveOperationVM("PENDING", op);
                    }
                }
                else
                {
                    // Any protocol state not matched above shows the idle screen.
                    SetActiveOperationVM("IDLE", null);
                }
            }
        }

        /// <summary>
        /// Works at three levels. With no entry it uses app-wide default labels. With an entry but
        /// no operation it uses the entry's labels. With an operation, the operation's commands set
        /// every flag and label, falling back to the entry or the defaults. Only the last case
        /// changes Next, Back and Cancel enablement.
        /// </summary>
        private void UpdateButtonsByOp(ProtocolOperation op, OperationInterfaceVM opVM)
        {
            if (opVM == null)
            {
                // Reached only while ActiveOperationVM is still null, that is before any table
                // entry has been selected.
                UserPrompt = string.Empty;
                EnableGotoButton = false;
                NextButtonLabel = BranoTroStrings.NextButtonLabel;
                GotoButtonLabel = BranoTroStrings.GotoButtonLabel;
                CancelButtonLabel = BranoTroStrings.CancelButtonLabel;
                BackButtonLabel = BranoTroStrings.BackButtonLabel;
                return;
            }

            // No operation: Goto is disabled and the labels come from the table entry; Next, Back
            // and Cancel keep their current state for the caller to set.
            if (op == null) // Operation has not started
            {
                UserPrompt = string.Empty;
                EnableGotoButton = false;
                NextButtonLabel = opVM?.NextButtonLabel;
                GotoButtonLabel = opVM?.GotoButtonLabel;
                CancelButtonLabel = BranoTroStrings.CancelButtonLabel;
                BackButtonLabel = BranoTroStrings.BackButtonLabel;
                return;
            };

            // GotoCommand and NextCommand are null-checked because not every operation offers
            // them. A missing command means its button is disabled.
            EnableGotoButton = op.GotoCommand?.Enabled ?? false;
            EnableNextButton = op.NextCommand?.Enabled ?? false;
            // Back and Cancel are read without a null check, so every operation reaching here must
            // carry both; a null one throws NullReferenceException.
            EnableBackButton = op.BackCommand.Enabled;
            EnableCancelButton = op.CancelCommand.Enabled;
            // Shown only while ShowAdvancePrompt is true, that is while Next or Goto is enabled.
            UserPrompt = op.AdvancePrompt;
            // Example: under RESUME_SCAN_CARTRIDGE, an operation whose NextCommand has a null
            // label gets the table's Yes label, and one with no NextCommand at all also gets Yes.
            NextButtonLabel = op.NextCommand?.Label ?? ActiveOperationVM.NextButtonLabel;
            GotoButtonLabel = op.GotoCommand?.Label ?? ActiveOperationVM.GotoButtonLabel;
            CancelButtonLabel = op.CancelCommand?.Label ?? BranoTroStrings.CancelButtonLabel;
            BackButtonLabel = op.BackCommand?.Label ?? BranoTroStrings.BackButtonLabel;
        }

        /// <summary>
        /// Navigates only when the ID is in the table and differs from the last one navigated to.
        /// Repeated updates within one operation therefore only refresh the buttons: a second
        /// FULL_SCAN update keeps ImagingView in place and rereads the operation's commands.
        /// </summary>
        private void SetActiveOperationVM(string interfaceID, ProtocolOperation op)
        {
            // A null interfaceID throws ArgumentNullException from ContainsKey.
            if (operationInterfaceVMs.ContainsKey(interfaceID) && _currentInterfaceId != interfaceID)
            {
                ActiveOperationVM = operationInterfaceVMs[interfaceID];
                // A null ViewName, as for WAIT, leaves _currentInterfaceId unchanged. Example:
                // FULL_SCAN, then WAIT, then FULL_SCAN navigates only once, since the view was
                // never left.
                if (ActiveOperationVM.ViewName != null)
                {
                    InsRegionManager.RequestNavigate(InsRegionName, ActiveOperationVM.ViewName, SubNavigationParams);
                    _currentInterfaceId = interfaceID;
                }
            }

            // Runs whether or not navigation happened; for an unknown ID, ActiveOperationVM still
            // holds the earlier entry.
            UpdateButtonsByOp(op, ActiveOperationVM);
        }

        #endregion

        #region Observed Properties

        /// <summary>
        /// Holds the instrument ID as a string and names the child region that every
        /// RequestNavigate on InsRegionManager targets.
        /// </summary>
        public string InsRegionName
        {
            get
            {
                return _insRegionName;
            }
            set
            {
                _insRegionName = value;
                OnPropertyChanged("InsRegionName");
            }
        }

        public string CancelButtonLabel
        {
            get
            {
                return _cancelButtonLabel;
            }
            set
            {
                _cancelButtonLabel = value;
                OnPropertyChanged("CancelButtonLabel");
            }
        }

        public string NextButtonLabel
        {
            get
            {
                return _nextButtonLabel;
            }
            set
            {
                _nextButtonLabel = value;
                OnPropertyChanged("NextButtonLabel");
            }
        }

        public string GotoButtonLabel
        {
            get
            {
                return _gotoButtonLabel;
            }
            set
            {
                _gotoButtonLabel = value;
                OnPropertyChanged("GotoButtonLabel");
            }
        }

        public string BackButtonLabel
        {
            get
            {
                return _backButtonLabel;
            }
            set
            {
                _backButtonLabel = value;
                OnPropertyChanged("BackButtonLabel");
            }
        }

        public string UserPrompt
        {
            get
            {
                return _userPrompt;
            }
            set
            {
                _userPrompt = value;
                OnPropertyChanged("UserPrompt");
            }
        }

        /// <summary>
        /// Like the other Enable setters, it raises CanExecuteChanged so bound buttons pick up the
        /// new state at once.
        /// </summary>
        public bool EnableCancelButton
        {
            get
            {
                return _enableCancelButton;
            }
            set
            {
                _enableCancelButton = value;
                OnPropertyChanged("EnableCancelButton");
                CancelCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Also notifies ShowAdvancePrompt, which depends on this flag and has no setter of its
        /// own.
        /// </summary>
        public bool EnableGotoButton
        {
            get
            {
                return _enableGotoButton;
            }
            set
            {
                _enableGotoButton = value;
                OnPropertyChanged("EnableGotoButton");
                OnPropertyChanged("ShowAdvancePrompt");
                GotoCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// True when either button can advance. Example: Next enabled and Goto disabled gives true;
        /// both disabled gives false and hides the prompt.
        /// </summary>
        public bool ShowAdvancePrompt { get { return _enableGotoButton || _enableNextButton; } }

        /// <summary>
        /// Also notifies ShowAdvancePrompt, which is derived from this flag and the Goto flag.
        /// </summary>
        public bool EnableNextButton
        {
            get
            {
                return _enableNextButton;
            }
            set
            {
                _enableNextButton = value;
                OnPropertyChanged("EnableNextButton");
                OnPropertyChanged("ShowAdvancePrompt");
                NextCommand.RaiseCanExecuteChanged();
            }
        }

        public bool EnableBackButton
        {
            get
            {
                return _enableBackButton;
            }
            set
            {
                _enableBackButton = value;
                OnPropertyChanged("EnableBackButton");
                BackCommand.RaiseCanExecuteChanged();
            }
        }

        public bool IsComplete
        {
            get
            {
                return _isComplete;
            }
            set
            {
                _isComplete = value;
                OnPropertyChanged("IsComplete");
            }
        }

        public SessionInsData InsData
        {
            get
            {
                return _insData;
            }
            set
            {
                _insData = value;
                OnPropertyChanged("InsData");
            }
        }


        #endregion

        #region Command Methods

        /// <summary>
        /// Asks for confirmation, wording it for a run or for another protocol type, and builds the
        /// toast text. On confirmation it sends CANCEL_RUN with the active protocol GUID to the
        /// instrument's IP address, shows the toast and disables Cancel. Any result other than
        /// Cancel counts as confirmation. Exceptions, including the one thrown when no operation is
        /// active, are logged and swallowed, so then nothing is sent.
        /// </summary>
        private void OnCancelCommand()
        {
            try
            {
                LCLog.Info("OnTransmitCancelCommand");

                // confirm
                string noButtonLabel = BranoTroStrings.NoButtonLabel;
                string yesButtonLabel = BranoTroStrings.YesButtonLabel;
                string title = string.Empty;
                string text = string.Empty;
                if (_runExperimentVM != null && _runExperimentVM.ExperimentType == ExperimentType.RUN)
                {
                    title = BranoTroStrings.ConfirmCancelRunDialogTitle;
                    text = BranoTroStrings.ConfirmCancelRunDialogMessage;
                    NOTIFICATION_RunCancelled = $"{_runExperimentVM.ExperimentName}: {BranoTroStrings.NOTIFICATION_RunCanceled}";
                }
                else
                {
                    title = BranoTroStrings.ConfirmCancelProtocolDialogTitle;
                    text = BranoTroStrings.ConfirmCancelProtocolDialogMessage;
                    NOTIFICATION_RunCancelled = $"{_runExperimentVM.ExperimentName}: {BranoTroStrings.NOTIFICATION_ProtocolCanceled}";
                }
                // The view stays disabled while the modal dialog is open and is enabled again on
                // both outcomes before anything below can throw.
                IsViewEnabled = false;
                if (BranoTroMessageBoxes.ShowMessageBoxOKCancel(
                    DialogService,
                    text,
                    title,
                    yesButtonLabel,
                    noButtonLabel,
                    NotificationDialogViewModel.NotificationSeverities.Error) == ButtonResult.Cancel)
                {
                    IsViewEnabled = true;
                }
                else
                {
                    IsViewEnabled = true;
                    if (_insData.ActiveProtocolOperation == null)
                    {
                        // Caught by the handler below; the result is a logged error with no
                        // command sent and no toast.
                        throw new NullReferenceException("Operation not defined");
                    }

                    CommandMessage cmd = new CommandMessage(CommandType.CANCEL_RUN);

                    // The command names the protocol GUID, not the operation GUID, even though an
                    // active operation is required above.
                    cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CURRENT_PROTOCOL_GUID], _insData.ActiveProtocol.GUID.ToString());
                    cmd.TargetIPAddress = _insData.IPAddress;
                    CentralControl.SendToInstrument(cmd);
                    ToastNotifications.ShowInfoToast(NOTIFICATION_RunCancelled, true);
                    // Stops the command being sent twice; a later UpdateButtonsByOp can enable
                    // Cancel again from the operation's CancelCommand.
                    EnableCancelButton = false;
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("OnTransmitCancelCommand error: " + ex.Message, ex);
            }

        }

        /// <summary>
        /// Resets to the IDLE entry without navigating; each caller navigates itself. Clearing
        /// _currentInterfaceId makes the next known ID navigate. Back enablement and the labels are
        /// left as they are. GC.Collect with WaitForPendingFinalizers blocks the calling UI thread
        /// until a full collection and its finalizers are done.
        /// </summary>
        private void ClearDisplay()
        {
            ActiveExperimentVM = null;
            ActiveOperationVM = operationInterfaceVMs["IDLE"];
            _currentInterfaceId = null;
            EnableNextButton = false;
            EnableGotoButton = false;
            EnableCancelButton = false;

            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Builds and sends OPERATION_ADVANCE on a thread-pool thread. The returned task is not
        /// awaited by OnNextCommand, so errors inside are logged here rather than reaching the
        /// caller. With resetNextEvent it also adds the reset-next-event parameter.
        /// </summary>
        private Task SendNextMessage(bool resetNextEvent = false)
        {
            return Task.Run(() =>
            {
                // Without an active operation or an experiment view model, nothing is sent and
                // nothing is logged.
                if (InsData.ActiveProtocolOperation != null && ActiveExperimentVM != null)
                {
                    try
                    {
                        LCLog.Info("OnTransmitNextCommand");

                        CommandMessage cmd = new CommandMessage(CommandType.OPERATION_ADVANCE);

                        cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CURRENT_OPERATION_GUID], _insData.ActiveProtocolOperation.GUID.ToString());
                        if (resetNextEvent)
                        {
                            cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.RESET_NEXT_EVENT_FLAG], "FALSE");
                        }
                        // Every advance carries the experiment view model's split-line values,
                        // individual split lines and per-channel sample collection, whether or not
                        // the current view edits them.
                        cmd.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.USER_SPLITLINE_VALUES], ActiveExperimentVM.SplitLineValues);
                        cmd.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.INDIVIDUAL_SPLITLINE_VALUES], ActiveExperimentVM.IndividualSplitLines);
                        cmd.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.INDIVIDUAL_CHANNEL_SAMPLE_COLLECTION], ActiveExperimentVM.IndividualSampleCollection);
                        cmd.TargetIPAddress = InsData.IPAddress;

                        CentralControl.SendToInstrument(cmd);


                    }
                    catch (Exception ex)
                    {
                        LCLog.Error("OnTransmitNextCommand error: " + ex.Message, ex);
                    }
                }
            });
        }

        /// <summary>
        /// Picks where to go after a finished run. A configuration protocol returns to
        /// InstrumentsView in SettingsRegion with a BackToStartView flag. Otherwise the first other
        /// connected instrument that has an active experiment becomes the active instrument.
        /// Example: with A (this one), B idle and C running an experiment, C is chosen; with only
        /// B, StartView is shown.
        /// </summary>
        private void RouteToNext()
        {
            // if configuration, route them back to the Instrument Settings View
            if (ConfigurationProtocolNames.IsConfigurationProtocol(_insData.CurrentOrLastProtocolName))
            {                
                NavigationParameters navParams = new NavigationParameters();
                navParams.Add("BackToStartView", "");
                this.RegionManager.RequestNavigate("SettingsRegion", "InstrumentsView", navParams);
                return;
            }

            // make a list of connected other instruments
            ObservableCollection<InstrumentViewModel> connectedInstruments = new ObservableCollection<InstrumentViewModel>();
            // This instrument is skipped, since OnNextCommand has just cleared its experiment.
            foreach (SessionInsData si in CentralControl.SystemData.ConnectedInstrumentList)
            {
                if (si.InstrumentID != _insData.InstrumentID)
                {
                    // Each InstrumentViewModel is built only to reach its InstrumentData in the
                    // search below.
                    connectedInstruments.Add(new InstrumentViewModel(RegionManager, DialogService, si));
                }
            }

            // check if any have an experiment
            InstrumentViewModel ievm = connectedInstruments.FirstOrDefault(x => x.InstrumentData.ActiveExperiment != null);

            // if so route to instrument start
            if (ievm != null)
            {
                // The switch is passed to CentralControl by instrument ID; no region navigation
                // happens here.
                CentralControl.UpdateActiveInstrument(ievm.InstrumentData.InstrumentID);
            }
            else // else goto start view
            {                
                RegionManager.RequestNavigate("ContentRegion", "StartView");
            }
        }

        /// <summary>
        /// Sends OPERATION_GOTO for the current operation GUID to the instrument; with no active
        /// operation it does nothing, and errors are logged.
        /// </summary>
        private void OnGotoCommand()
        {
            try
            {
                LCLog.Info("OnTransmitGotoCommand");

                if (InsData.ActiveProtocolOperation != null)
                {
                    CommandMessage cmd = new CommandMessage(CommandType.OPERATION_GOTO);

                    cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CURRENT_OPERATION_GUID], _insData.ActiveProtocolOperation.GUID.ToString());
                    cmd.TargetIPAddress = InsData.IPAddress;

                    CentralControl.SendToInstrument(cmd);
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("OnTransmitBackCommand error: " + ex.Message, ex);
            }

        }

        /// <summary>
        /// Handles Routing, If we have ActiveExperiment go to next, if not route to appropriate View
        /// </summary>
        private void OnNextCommand()
        {
            // Has two roles. With no protocol or a protocol in an end state, it clears the
            // experiment through CentralControl, resets the display, then routes away. With a
            // running operation it checks the split lines and starts the advance. When the
            // protocol is active but has no operation, nothing happens.
            try
            {
                LCLog.Info("OnNextCommand");

                // The four end states here match the states whose screens label Next as Done.
                if (InsData.ActiveProtocol == null || InsData.ActiveProtocol.State == ProtocolState.COMPLETED || InsData.ActiveProtocol.State == ProtocolState.CANCELLED || InsData.ActiveProtocol.State == ProtocolState.ABORTED || InsData.ActiveProtocol.State == ProtocolState.ERRORED)
                {
                    CentralControl.ClearExperiment(_insData.InstrumentID);
                    ClearDisplay();
                    RouteToNext();

                }
                else if (InsData.ActiveProtocolOperation != null)
                {
                    // A split-line entry flagged as invalid blocks the advance and shows a warning
                    // toast instead.
                    if (ActiveExperimentVM.SplitLineValueHasError == true)
                    {
                        ToastNotifications.ShowWarningToast(BranoTroStrings.IncorrectSplitlineValue, true);
                        return;
                    }

                    // Started without waiting, so the UI thread returns at once while the command
                    // is sent in the background.
                    SendNextMessage();
                }
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnNextCommand error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Sends OPERATION_BACK for the current operation GUID to the instrument; with no active
        /// operation it does nothing, and errors are logged.
        /// </summary>
        private void OnBackCommand()
        {
            try
            {
                LCLog.Info("OnTransmitBackCommand");

                if (InsData.ActiveProtocolOperation != null)
                {
                    CommandMessage cmd = new CommandMessage(CommandType.OPERATION_BACK);

                    cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CURRENT_OPERATION_GUID], _insData.ActiveProtocolOperation.GUID.ToString());
                    cmd.TargetIPAddress = InsData.IPAddress;

                    CentralControl.SendToInstrument(cmd);
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("OnTransmitBackCommand error: " + ex.Message, ex);
            }
        }
        #endregion

    }
}
