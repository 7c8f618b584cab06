/*
 * Drives a live imaging screen for one instrument's active run. It mirrors the instrument's
 * current protocol step and operation into bindable properties, and runs a step countdown from a
 * 250 ms timer. It also gathers the current step's image sets as scan events arrive. Navigation
 * supplies the experiment view model; a different experiment clears the display, and protocol
 * state and image sets are then rebuilt from InsData. Split-line edits are debounced by a
 * one-second timer before a StepUpdate command goes to the instrument, while changing confirmation
 * sends a ResetOperation command; aggregator events are filtered by instrument ID.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

using Prism.Common;
using Prism.Regions;
using Prism.Services.Dialogs;

using BranoTro.Common;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.Event;
using BranoTro.Common.Interfaces;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using BranoTro.DataModel;
using BranoTro.Experiment;
using BranoTro.Experiment.UI.ViewModels;
using BranoTro.MessagingInterfaces;
using BranoTro.Experiment.DataModel;

using System.Runtime;

namespace BranoTro.UI.ViewModels.Runs.Run
{
    /// <summary>
    /// Both event handlers and IsNavigationTarget compare against _insData.InstrumentID, so nothing
    /// reacts to instrument events until InsData has been assigned.
    /// </summary>
    public class ImagingViewModel : BaseViewModel, IDefaultFileNamesVM
    {
        /// <summary>
        /// Instrument session whose InstrumentID filters aggregator events; its PropertyChanged is
        /// watched only for NextImageScanTime.
        /// </summary>
        private SessionInsData _insData;
        /// <summary>
        /// Backing field for ActiveExperimentVM; the setter attaches split-line handlers to
        /// whatever instance is stored here.
        /// </summary>
        private ExperimentActiveRunVM _runExperimentVM;

        private OperationInterfaceVM _activeOperationVM;

        private string _stepTitle;
        private string _stepInstruction;

        /// <summary>
        /// Ticks every 250 ms on a thread-pool thread while the current step has a duration,
        /// recomputing countdown, percentage and next-scan text.
        /// </summary>
        private System.Timers.Timer _progressTimer;
        /// <summary>
        /// Start and length of the current step, copied from the ProtocolStep in
        /// UpdateProtocolState; every timer tick derives elapsed and remaining time from these two
        /// values.
        /// </summary>
        private DateTimeOffset _stepStartTime;
        private TimeSpan _stepDuration;
        private string _stepRemainingTime;
        private TimeSpan _stepCompletedTime;
        private double _stepPercentComplete;
        private bool _isStepTimeComplete;
        private bool _showAutoNextAfterDuration;

        /// <summary>
        /// Debounce timer: restarted on each split-line change and elapsing once, one second after
        /// the last change, to send a StepUpdate command.
        /// </summary>
        private System.Timers.Timer _spliterChangeTimer;

        private bool _isFullscreenModeActive;
        private bool _isAdvancedControlsOpen;
        private bool _showTimer;
        /// <summary>
        /// When true, the countdown keeps running past zero and shows time over as "+mm:ss" instead
        /// of settling on 00:00.
        /// </summary>
        private bool _showTimerOverrun;
        private bool _isSplitLineConfirmed;
        private bool _isSplitLineEditable;
        private bool _showSplitLineOnImage;
        private bool _showElapsedTimeOnImage;

        private string _timeRemainingLabel;
        private IImageSet _selectedImageSet;
        private ObservableCollection<IImageSet> _imageSets;

        private bool _splitLineValueHasError;
        private string _showChannels;
        private List<ImagingModeName?> _imagingModes;

        private bool _isSplitLineConfirmedEnabled;
        private bool _isIndividualSplitLineSelectionEnabled;

        /// <summary>
        /// Copied from InsData; null makes each timer tick blank the next-scan text.
        /// </summary>
        private DateTimeOffset? _nextImageScanTime;
        private string _nextImageScanTimeStr;

        public ImagingViewModel(IRegionManager regionManager, IDialogService dialogService)
            : base(regionManager, dialogService)
        {
            // Countdown starts at "00:00", and "All" is the channel display used until a step
            // supplies its own ChannelDisplay.
            _stepRemainingTime = "00:00";
            _imageSets = new ObservableCollection<IImageSet>();
            _showChannels = "All";
            _imagingModes = new List<ImagingModeName?>();
            // Confirmation is enabled from the start; only SplitLineValueHasError turns it off
            // again.
            _isSplitLineConfirmedEnabled = true;

            LCLog.Debug("ImagingViewModel created");

            Title = string.Empty;
            StepTitle = BranoTroStrings.ReadyLabel;
            StepInstruction = BranoTroStrings.InstrumentIdleInstruction;
            StartedByLabel = BranoTroStrings.StartedByLabel;
            ProtocolLabel = BranoTroStrings.ProtocolLabel;
            ConfirmSplitLineUsage = BranoTroStrings.ConfirmSplitLineUsage;
            LevitationTimeInProgressLabel = BranoTroStrings.LevitationTimeInProgressLabel;
            ImageModeLabel = BranoTroStrings.ImageModeLabel;
            CartridgeLabel = BranoTroStrings.CartridgeLabel;
            AgentConcentrationLabel = BranoTroStrings.AgentConcentrationLabel;
            TemperatureLabel = BranoTroStrings.TemperatureLabel;
            ExperimentNotesLabel = BranoTroStrings.ExperimentNotesLabel;
            ReadyLabel = BranoTroStrings.ReadyForCollectionLabel;
            IlluminationSourceLabel = BranoTroStrings.IlluminationSourceLabel;
            IlluminationLevelsLabel = BranoTroStrings.IlluminationLevelsLabel;
            SplitLineConfirmedLabel = BranoTroStrings.SplitLineConfirmedLabel;
            SplitLineValueLabel = BranoTroStrings.SplitLineValueLabel;
            TimeRemainingLabel = BranoTroStrings.TimeRemainingLabel;

            // The null-conditional chain leaves a button label null when the imaging configuration
            // or that mode is absent.
            BrightFieldButtonLabel = SystemData.CentralPCConfig.ImagingConfiguration?.BrightFieldImageMode?.Name.ToString();
            GreenFieldButtonLabel = SystemData.CentralPCConfig.ImagingConfiguration?.StainAImageMode?.Name.ToString();
            RedFieldButtonLabel = SystemData.CentralPCConfig.ImagingConfiguration?.StainBImageMode?.Name.ToString();


            // Step Progress timer
            _progressTimer = new System.Timers.Timer();
            // Created disabled; UpdateProtocolState enables it only for steps that carry
            // DurationSeconds.
            _progressTimer.Enabled = false;
            _progressTimer.Interval = 250;
            _progressTimer.Elapsed += _progressTimer_Elapsed;

            // One-second interval is the quiet period that must pass after the last split-line
            // change before its values are sent.
            _spliterChangeTimer = new System.Timers.Timer();
            _spliterChangeTimer.Enabled = false;
            _spliterChangeTimer.Interval = 1000;
            _spliterChangeTimer.Elapsed += SplitValueChanged_Elapsed;


            // Subscriptions last as long as the view model; each handler drops events whose
            // instrument GUID differs from InsData's.
            EventAggregator.GetEvent<ProtocolChangedReturnEvent>().Subscribe(OnProtocolChanged);
            EventAggregator.GetEvent<StepImageScanReturnEvent>().Subscribe(OnStepImageScanReturned);

            NextImageScanTimeStr = string.Empty;
            _nextImageScanTime = null;
        }



        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            base.OnNavigatedFrom(navigationContext);
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The cast yields null when the parameter is missing, which later clears the screen
            // through UpdateProtocolState.
            ExperimentActiveRunVM newVM = (ExperimentActiveRunVM)navigationContext.Parameters["ActiveExperimentVM"];

            // Comparing GUIDs keeps the current image sets and selection when returning to the
            // same experiment; a different or missing experiment clears them. With both sides null
            // the GUIDs compare equal, so nothing is cleared here.
            if (newVM?.ExperimentGuid != ActiveExperimentVM?.ExperimentGuid)
            {
                // clear the imaging screen
                ClearDisplay();
            }
            // Assigning through the property runs ResetView on the previous instance before the
            // new one is attached.
            ActiveExperimentVM = newVM;
            UpdateProtocolState();
            UpdateImageDisplaySets();

            IsViewEnabled = true;

            // Tells the instrument to reset the active operation with NextEvent "FALSE" each time
            // the screen is shown.
            ResetAutoAdvance();

            base.OnNavigatedTo(navigationContext);
        }

        public override bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Prism reuses this instance only for the same instrument; a missing parameter or an
            // unset InsData returns false, so the instance is not reused.
            SessionInsData data = (SessionInsData)navigationContext.Parameters["ActiveInstrument"];

            if (data != null && _insData != null)
            {
                return data.InstrumentID == _insData.InstrumentID;
            }
            else
            {
                return false;
            }
        }

        #region View Data Properties

        public string StartedByLabel { get; }
        public string ProtocolLabel { get; }
        public string LevitationTimeInProgressLabel { get; }
        /// <summary>
        /// Set from UpdateProtocolState and the timer tick, each of which raises its change
        /// notification by hand.
        /// </summary>
        public string LevitationElapsedTime { get; private set; }
        public string ConfirmSplitLineUsage { get; }
        public string ImageModeLabel { get; }
        public string CartridgeLabel { get; }
        public string AgentConcentrationLabel { get; }
        public string TemperatureLabel { get; }
        public string ExperimentNotesLabel { get; }
        public string ReadyLabel { get; }
        public string SplitLineConfirmedLabel { get; }
        public string SplitLineValueLabel { get; }
        public string BrightFieldButtonLabel { get; set; }
        public string RedFieldButtonLabel { get; set; }
        public string GreenFieldButtonLabel { get; set; }
        public string IlluminationSourceLabel { get; }
        public string IlluminationLevelsLabel { get; }
        /// <summary>
        /// Checks run in priority order: a zero levitation duration wins over a value error, which
        /// wins over the ready state, then confirmation. With no experiment, null == 0 is false, so
        /// the zero-duration text is skipped.
        /// </summary>
        public string SplitLineInstruction
        {
            get
            {
                if (ActiveExperimentVM?.ProtocolLevitationDuration == 0)
                {
                    return BranoTroStrings.INSTRUCTION_CustomLevitationZero;
                }
                if (SplitLineValueHasError)
                {
                    return BranoTroStrings.INSTRUCTION_LevitationError;
                }
                if (ShowReadyLabel)
                {
                    return BranoTroStrings.INSTRUCTION_AfterLevitation;
                }
                if (IsSplitLineConfirmed)
                {
                    return BranoTroStrings.INSTRUCTION_DuringLevitationWithSplitLineConfirmed;
                }
                return BranoTroStrings.INSTRUCTION_DuringLevitation;
            }
        }
        /// <summary>
        /// Display text only; the range is not checked in this class.
        /// </summary>
        public string SplitLineValueRangeLabel => "-15 to 15";
        public ObservableCollection<IImageSet> ImageSets
        {
            get => _imageSets;
            private set
            {
                _imageSets = value;
                OnPropertyChanged(nameof(ImageSets));
            }
        }
        /// <summary>
        /// Setting a new experiment first resets view flags, then copies its imaging modes and
        /// collection mode and subscribes to its split-line events.
        /// </summary>
        public ExperimentActiveRunVM ActiveExperimentVM
        {
            get => _runExperimentVM;
            set
            {
                ResetView();
                _runExperimentVM = value;
                if (_runExperimentVM != null)
                {
                    // Shares the experiment's list reference instead of building a new list.
                    ImagingModes = _runExperimentVM.ImagingModes;

                    _runExperimentVM.SplitLinePropertyChanged += _runExperimentVM_SplitLinePropertyChanged;
                    _runExperimentVM.SplitLineValueHasErrorPropertyChanged += _runExperimentVM_SplitLineValueHasErrorPropertyChanged;
                    // Writes the experiment's own mode back through the ParallelSampleCollection
                    // setter, which in parallel mode also clears the experiment's
                    // IndividualSplitLines.
                    ParallelSampleCollection = !_runExperimentVM.IndividualSampleCollection;
                }
                OnPropertyChanged(nameof(ActiveExperimentVM));
            }
        }

        /// <summary>
        /// Stop then Start restarts the full one-second interval, so a burst of edits produces a
        /// single StepUpdate one second after the last edit.
        /// </summary>
        private void _runExperimentVM_SplitLinePropertyChanged()
        {
            _spliterChangeTimer.Stop();
            _spliterChangeTimer.Start();
        }

        private void _runExperimentVM_SplitLineValueHasErrorPropertyChanged()
        {
            // A null experiment counts as no error.
            SplitLineValueHasError = _runExperimentVM?.SplitLineValueHasError ?? false;
        }

        private void ResetView()
        {
            // Only the split-line change handler is detached here.
            if (_runExperimentVM != null)
            {
                _runExperimentVM.SplitLinePropertyChanged -= _runExperimentVM_SplitLinePropertyChanged;
            }
            // Fullscreen, editing and individual selection all return to off whenever the
            // experiment changes.
            ImagingModes = new List<ImagingModeName?>();
            IsFullscreenModeActive = false;
            IsSplitLineEditable = false;
            IsIndividualSplitLineSelectionEnabled = false;
        }

        /// <summary>
        /// Current Operation within the Step.
        /// Used to get the Interface ID and pass into the view URL.
        /// </summary>
        public OperationInterfaceVM ActiveOperationVM
        {
            get => _activeOperationVM;
            set
            {
                _activeOperationVM = value;
                OnPropertyChanged(nameof(ActiveOperationVM));
            }
        }
        public IImageSet SelectedImageSet
        {
            get => _selectedImageSet;
            set
            {
                _selectedImageSet = value;
                OnPropertyChanged(nameof(SelectedImageSet));
            }
        }
        /// <summary>
        /// An error forces the split line back to unconfirmed, which sends ResetOperation through
        /// the IsSplitLineConfirmed setter when it was confirmed, and disables the confirm control.
        /// </summary>
        public bool SplitLineValueHasError
        {
            get => _splitLineValueHasError;
            set
            {
                _splitLineValueHasError = value;
                OnPropertyChanged(nameof(SplitLineValueHasError));
                OnPropertyChanged(nameof(SplitLineInstruction));
                if (_splitLineValueHasError)
                {
                    IsSplitLineConfirmed = false;
                }
                IsSplitLineConfirmedEnabled = !_splitLineValueHasError;
                // Evaluated after any forced unconfirm, so individual selection is enabled only
                // with no error, no confirmation and individual collection.
                IsIndividualSplitLineSelectionEnabled = !_splitLineValueHasError && !IsSplitLineConfirmed && !ParallelSampleCollection;
            }
        }

        public string ShowChannels
        {
            get
            {
                return _showChannels;
            }
            set
            {
                _showChannels = value;
                OnPropertyChanged(nameof(ShowChannels));
            }
        }
        public List<ImagingModeName?> ImagingModes
        {
            get => _imagingModes;
            set
            {
                _imagingModes = value;
                OnPropertyChanged(nameof(ImagingModes));
            }
        }

        public string StepTitle
        {
            get => _stepTitle;
            set
            {
                _stepTitle = value;
                OnPropertyChanged(nameof(StepTitle));
            }
        }
        public string StepInstruction
        {
            get => _stepInstruction;
            set
            {
                _stepInstruction = value;
                OnPropertyChanged(nameof(StepInstruction));
            }
        }
        public string TimeRemainingLabel
        {
            get => _timeRemainingLabel;
            set
            {
                _timeRemainingLabel = value;
                OnPropertyChanged(nameof(TimeRemainingLabel));
            }
        }

        public bool IsFullscreenModeActive
        {
            get => _isFullscreenModeActive;
            set
            {
                _isFullscreenModeActive = value;
                OnPropertyChanged(nameof(IsFullscreenModeActive));
            }
        }
        public bool ShowTimer
        {
            get => _showTimer;
            set
            {
                SetProperty(ref _showTimer, value);
                OnPropertyChanged(nameof(ShowTimer));
            }
        }
        public bool ShowAutoNextAfterDuration
        {
            get => _showAutoNextAfterDuration;
            set
            {
                SetProperty(ref _showAutoNextAfterDuration, value);
                OnPropertyChanged(nameof(ShowAutoNextAfterDuration));
            }
        }
        public bool IsSplitLineEditable
        {
            get => _isSplitLineEditable;
            set
            {
                _isSplitLineEditable = value;
                OnPropertyChanged(nameof(IsSplitLineEditable));
            }
        }
        public bool ShowSplitLineOnImage
        {
            get => _showSplitLineOnImage;
            set
            {
                _showSplitLineOnImage = value;
                OnPropertyChanged(nameof(ShowSplitLineOnImage));
            }
        }
        public bool ShowElapsedTimeOnImage
        {
            get => _showElapsedTimeOnImage;
            set
            {
                _showElapsedTimeOnImage = value;
                OnPropertyChanged(nameof(ShowElapsedTimeOnImage));
            }
        }
        /// <summary>
        /// Only a real change sends a message: confirming sends ResetOperation without NextEvent,
        /// unconfirming sends it with NextEvent "FALSE". The returned task is not awaited.
        /// </summary>
        public bool IsSplitLineConfirmed
        {
            get => _isSplitLineConfirmed;
            set
            {
                if (_isSplitLineConfirmed != value)
                {
                    SendNextMessage(!value);
                }
                _isSplitLineConfirmed = value;
                OnPropertyChanged(nameof(IsSplitLineConfirmed));
                OnPropertyChanged(nameof(SplitLineInstruction));
                // While confirmed the split line is locked, and individual selection follows the
                // lock and the collection mode.
                IsSplitLineEditable = !_isSplitLineConfirmed;
                IsIndividualSplitLineSelectionEnabled = IsSplitLineEditable && !ParallelSampleCollection;
            }
        }

        public bool IsSplitLineConfirmedEnabled
        {
            get => _isSplitLineConfirmedEnabled;
            set
            {
                _isSplitLineConfirmedEnabled = value;
                OnPropertyChanged(nameof(IsSplitLineConfirmedEnabled));
            }
        }

        public bool IsIndividualSplitLineSelectionEnabled
        {
            get => _isIndividualSplitLineSelectionEnabled;
            set
            {
                _isIndividualSplitLineSelectionEnabled = value;
                OnPropertyChanged(nameof(IsIndividualSplitLineSelectionEnabled));
            }
        }           

        /// <summary>
        /// Derived from the experiment: with no experiment, null == false is false, so the getter
        /// reports false. The setter writes to ActiveExperimentVM and needs it to be set.
        /// </summary>
        public bool ParallelSampleCollection
        {
            get
            {
                return ActiveExperimentVM?.IndividualSampleCollection == false;
            }
            set
            {
                ActiveExperimentVM.IndividualSampleCollection = !value;
                // Parallel collection forces the experiment's per-sample split lines off and
                // disables their selection.
                if (value)
                {
                    IsIndividualSplitLineSelectionEnabled = false;
                    ActiveExperimentVM.IndividualSplitLines = false;
                }
                else
                {
                    IsIndividualSplitLineSelectionEnabled = IsSplitLineEditable && !_splitLineValueHasError && !value;
                }
                OnPropertyChanged(nameof(ParallelSampleCollection));
            }
        }
        public bool IsAdvancedControlsOpen
        {
            get => _isAdvancedControlsOpen;
            set
            {
                _isAdvancedControlsOpen = value;
                OnPropertyChanged(nameof(IsAdvancedControlsOpen));
            }
        }
        public string NextImageScanTimeStr
        {
            get => _nextImageScanTimeStr;
            set
            {
                _nextImageScanTimeStr = value;
                OnPropertyChanged(nameof(NextImageScanTimeStr));
            }
        }
        public string StepRemainingTime
        {
            get => _stepRemainingTime;
            set
            {
                _stepRemainingTime = value;
                OnPropertyChanged(nameof(StepRemainingTime));
            }
        }
        public TimeSpan StepCompletedTime
        {
            get => _stepCompletedTime;
            set
            {
                _stepCompletedTime = value;
                OnPropertyChanged(nameof(StepCompletedTime));
            }
        }
        public double StepPercentComplete
        {
            get => _stepPercentComplete;
            set
            {
                _stepPercentComplete = value;
                OnPropertyChanged(nameof(StepPercentComplete));
            }
        }
        /// <summary>
        /// Raises SplitLineInstruction and ShowReadyLabel too, since both depend on this flag.
        /// </summary>
        public bool IsStepTimeComplete
        {
            get => _isStepTimeComplete;
            set
            {
                _isStepTimeComplete = value;
                OnPropertyChanged(nameof(IsStepTimeComplete));
                OnPropertyChanged(nameof(SplitLineInstruction));
                OnPropertyChanged(nameof(ShowReadyLabel));
            }
        }
        
        /// <summary>
        /// True only once step time is complete and the protocol has a levitation duration above
        /// zero; a null experiment counts as 0.
        /// </summary>
        public bool ShowReadyLabel
        {
            get
            {
                if (_isStepTimeComplete)
                {
                    return (ActiveExperimentVM?.ProtocolLevitationDuration ?? 0) > 0;
                }
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Moves the PropertyChanged subscription from the old session to the new one, so only the
        /// current session updates the next-scan time.
        /// </summary>
        public SessionInsData InsData {

            get => _insData;
            set
            {
                if (_insData != null)
                {
                    _insData.PropertyChanged -= _insData_PropertyChanged;
                }
                _insData = value;
                OnPropertyChanged(nameof(InsData));
                if (_insData != null)
                {
                    _insData.PropertyChanged += _insData_PropertyChanged;
                }
            }
        }

        private void _insData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the raw time is stored here; the next timer tick turns it into display text.
            if(e.PropertyName == nameof(SessionInsData.NextImageScanTime))
            {
                _nextImageScanTime = _insData.NextImageScanTime;
            }
        }

        #region Protocol State EventAggregator method
        protected void OnProtocolChanged(Guid instrumentGuid)
        {
            // Protocol changes for other instruments, or before InsData is set, are ignored.
            if (InsData == null ||
                instrumentGuid != _insData.InstrumentID)
            {
                return;
            }
            else
            {
                UpdateProtocolState();
            }
        }
        #endregion

        private void ClearDisplay()
        {
            // Nulling the experiment first runs ResetView, and the flags set below then override
            // the values it chose.
            ActiveExperimentVM = null;
            // If the split line was confirmed, this change also sends ResetOperation through the
            // property setter.
            IsSplitLineConfirmed = false;
            ShowSplitLineOnImage = false;
            ShowElapsedTimeOnImage = false;
            IsSplitLineEditable = true;
            IsIndividualSplitLineSelectionEnabled = true;
            SelectedImageSet = null;

            StepRemainingTime = "00:00";
            StepPercentComplete = 0.0;
            ImagingModes = new List<ImagingModeName?>();
            ImageSets = new ObservableCollection<IImageSet>();
            NextImageScanTimeStr = string.Empty;
            _nextImageScanTime = null;

            // Forces a full garbage collection and waits for pending finalizers, blocking the
            // calling thread until they finish.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        #region Protocol State Handling

        /// <summary>
        /// Rebuilds step title, instruction, editability, overlays, channels and timer from
        /// InsData's active experiment, step and operation.
        /// </summary>
        private void UpdateProtocolState()
        {
            // FULL_SCAN (Imaging) is the only one of interest
            string curInterface = "FULL_SCAN";

            // Any missing piece of experiment, step or operation clears the whole screen.
            if (InsData?.ActiveExperiment == null || 
                InsData?.ActiveProtocolStep == null || 
                InsData?.ActiveProtocolOperation == null)
            {
                ClearDisplay();
                return;
            }
            ProtocolStep step = InsData.ActiveProtocolStep;
            ProtocolOperation op = InsData.ActiveProtocolOperation;
            // A no-operation interface returns early and leaves the previous step's display
            // unchanged.
            if (op?.InterfaceID == ProtocolOperation.NoOperationInterfaceID)
            {
                return;
            }
            // The "FULL_SCAN" default is replaced by the operation's interface ID, and each check
            // below compares against that literal.
            curInterface = op?.InterfaceID;
            StepTitle = op?.Name;
            StepInstruction = op?.Description;

            // Image sets are kept only if at least one belongs to the active step. An empty
            // collection never contains the step ID, so it is replaced by a fresh empty one.
            if (!ImageSets.Select(x => x.StepID).Distinct().Contains(_insData.ActiveProtocolStep.StepID))
            {
                ImageSets = new ObservableCollection<IImageSet>();
                SelectedImageSet = null;
            }

            ShowAutoNextAfterDuration = curInterface == "FULL_SCAN";
            IsSplitLineEditable = (curInterface == "FULL_SCAN" && !_isSplitLineConfirmed);
            IsIndividualSplitLineSelectionEnabled = IsSplitLineEditable && !_splitLineValueHasError && !ParallelSampleCollection;
            // Split-line and elapsed-time overlays appear only for VitrocellExperiment runs whose
            // step asks for them.
            ShowSplitLineOnImage = _runExperimentVM != null && _runExperimentVM.ExperimentType == ExperimentType.VitrocellExperiment && (step?.ShowSplitLine ?? false);
            ShowElapsedTimeOnImage = _runExperimentVM != null && _runExperimentVM.ExperimentType == ExperimentType.VitrocellExperiment && (step?.ShowElapsedTime ?? false);

            // A blank ChannelDisplay keeps the previous channel choice.
            if (!string.IsNullOrWhiteSpace(step.ChannelDisplay))
            {
                ShowChannels = step.ChannelDisplay;
            }

            // Without StartedTime the previous start time stays, so elapsed time continues from
            // the earlier step's start.
            if (step.StartedTime.HasValue)
            {
                _stepStartTime = (DateTimeOffset)step.StartedTime;
            }
            if (step.DurationSeconds != null)
            {
                // Seconds are cast to int, so DurationSeconds of 600 gives a 10-minute step.
                _stepDuration = new TimeSpan(0, 0, (int)step.DurationSeconds);
                _showTimerOverrun = step.AllowDurationOverrun == true;
                // Progress is zeroed only when the timer was off, so repeated protocol updates
                // during one timed step keep the countdown going.
                if (!_progressTimer.Enabled)
                {
                    ResetTimer();
                }
                _progressTimer.Enabled = true;

                // Example: started 3.5 minutes ago with a 600-second duration gives "3", the
                // minute label, "/ 10" and the minute label again.
                TimeSpan t = (DateTimeOffset.Now - _stepStartTime);
                LevitationElapsedTime = $"{(int)t.TotalMinutes} {BranoTroStrings.AbbreviatedMinuteLabel} / {_stepDuration.TotalMinutes} {BranoTroStrings.AbbreviatedMinuteLabel}";
                OnPropertyChanged(nameof(LevitationElapsedTime));
            }
            else
            {
                _showTimerOverrun = false;
                // Steps without a duration stop the timer, and the last countdown values stay on
                // screen.
                _progressTimer.Enabled = false;
            }

            ShowTimer = curInterface == "FULL_SCAN";
            NextImageScanTimeStr = string.Empty;
            // The next-scan display is blanked and then refilled from the session on the next
            // timer tick.
            _nextImageScanTime = _insData.NextImageScanTime;
        }

        /// <summary>
        /// Zeroes the countdown and hides the next-scan time; called only when a timed step starts
        /// with the timer stopped.
        /// </summary>
        private void ResetTimer()
        {
            StepPercentComplete = 0.0;
            StepRemainingTime = "00:00";
            NextImageScanTimeStr = string.Empty;
            _nextImageScanTime = null;
        }

        /// <summary>
        /// Sends ResetOperation with NextEvent "FALSE" for the active operation; a failed send is
        /// only logged, and nothing waits on this method.
        /// </summary>
        private async void ResetAutoAdvance()
        {
            if (_insData?.ActiveProtocolOperation == null)
            {
                return;
            }
            CommandMessage msg = new CommandMessage(CommandType.ResetOperation);
            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.OperationGuid], _insData.ActiveProtocolOperation.GUID.ToString());
            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.NextEvent], "FALSE");
            msg.TargetIPAddress = _insData.IPAddress;
            if (!await CentralControl.SendToInstrumentAsync(msg))
            {
                LCLog.Error(BranoTroStrings.NOTIFICATION_FailedToSendAutoCompleteReset);
            }
        }
        #endregion

        #region ImageSet Handling
        protected void OnStepImageScanReturned((Guid instGuid, Guid setGUID) data)
        {
            if (_insData == null ||
                data.instGuid != _insData.InstrumentID)
            {
                return;
            }

            // Scan events can arrive off the UI thread; Invoke runs the same method again
            // synchronously on the dispatcher so the collection is only changed there.
            if (!UIDispatcher.CheckAccess())
            {
                UIDispatcher.Invoke(() => { OnStepImageScanReturned(data); });
            }
            else
            {
                UpdateStepImageSets(data.setGUID);
            }
        }

        /// <summary>
        /// Called from Experiment run view navigator to
        /// "reset" the experment image sets when switching to a new experiment
        /// </summary>
        private void UpdateImageDisplaySets()
        {
            // We ignore the already existing image sets.
            // - this means that the Live Imaging View will only display a single image set when it is returned active
            // - those image sets can be viewed on the image data page.

            if (_insData?.ActiveExperiment == null)
            {
                return;
            }
            // Find the step to display
            ProtocolStep step = _insData.ActiveExperiment.Protocol?.GetActiveProtocolStep();

            // With no active protocol step, falls back to the step of the most recent scan set.
            string stepID = step?.StepID;
            if (string.IsNullOrWhiteSpace(stepID))
            {
                stepID = _insData.ExperimentImageScanSets.LastOrDefault()?.StepID;
            }
            // Adds that step's sets not already shown, matched by GUID, so returning to the same
            // experiment does not duplicate entries.
            foreach (IImageSet set in _insData.ExperimentImageScanSets.Where(x => x.StepID == stepID && !ImageSets.Any(y => y.GUID == x.GUID)))
            {
                ImageSets.Add(set);
            }
        }
        /// <summary>
        /// Called in response to a StepImageScan Event.
        /// - enables display for new image sets
        /// - enables display for active image set if the selected image set is null or completed
        /// </summary>
        /// <param name="setGUID"></param>
        private void UpdateStepImageSets(Guid setGUID)
        {
            // Re-entered on the UI thread, and the return stops the original off-thread call from
            // running the body a second time.
            if (!UIDispatcher.CheckAccess())
            {
                UIDispatcher.Invoke(() => { UpdateStepImageSets(setGUID); });
                return;
            }

            // A session without an active protocol or step clears the screen instead of adding
            // images.
            if (_insData == null || 
                _insData.ActiveProtocol == null || 
                _insData.ActiveProtocolStep == null)
            {
                ClearDisplay();
                return;
            }

            // Get the set
            IImageSet set = _insData.ExperimentImageScanSets.FirstOrDefault(x => x.GUID == setGUID);
            // A GUID not yet in the session's scan sets is ignored.
            if (set == null)
            {
                return;
            }

            // Adds the set only once; later events for the same GUID just re-evaluate the
            // selection.
            if(!ImageSets.Any(x=>x.GUID == setGUID))
            {
                ImageSets.Add(set);
            }

            // If we are currently displaying the finished imagescan, switch to the newly started imagescan
            bool autoSwitch = SelectedImageSet == set || SelectedImageSet == null;
            // When a set completes and there are at least two, the second-to-last set also
            // triggers a switch. Example: sets A, B, C, C completes while B is selected, so the
            // selection moves to C.
            if (set.ImageSetComplete &&
                ImageSets.Count() > 1)
            {
                autoSwitch |= ImageSets.Take(ImageSets.Count() - 1).LastOrDefault() == SelectedImageSet;
            }
            if (autoSwitch)
            {
                SelectedImageSet = set;
            }
        }
        #endregion

        /// <summary>
        /// Runs on the thread pool and sends ResetOperation carrying the operation GUID, split-line
        /// values and both individual-mode flags; NextEvent "FALSE" is added only when
        /// resetNextEvent is true. Send exceptions inside the try are logged and swallowed.
        /// </summary>
        private Task SendNextMessage(bool resetNextEvent = false)
        {
            return Task.Run(() =>
            {
                if (InsData.ActiveProtocolOperation != null &&
                    ActiveExperimentVM != null)
                {
                    try
                    {
                        LCLog.Info("OnTransmitNextCommand");
                        CommandMessage msg = new CommandMessage(CommandType.ResetOperation);
                        msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.OperationGuid], _insData.ActiveProtocolOperation.GUID.ToString());
                        if (resetNextEvent)
                        {
                            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.NextEvent], "FALSE");
                        }
                        msg.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.SplitLineValues], ActiveExperimentVM.SplitLineValues);
                        msg.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.IndividualSplitLines], ActiveExperimentVM.IndividualSplitLines);
                        msg.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.IndividualSampleCollection], ActiveExperimentVM.IndividualSampleCollection);
                        msg.TargetIPAddress = _insData.IPAddress;
                        CentralControl.SendToInstrument(msg);

                    }
                    catch (Exception e2)
                    {
                        LCLog.Error($"OnTransmitNextCommand error: {e2.Message}", e2);
                    }
                }
            });
        }

        /// <summary>
        /// Debounce target: sends StepUpdate with the same split-line payload as SendNextMessage
        /// but without NextEvent, so the instrument gets new values without a reset.
        /// </summary>
        private void SplitValueChanged_Elapsed(object sender, ElapsedEventArgs e)
        {
            Task.Run(() =>
            {
                if (InsData.ActiveProtocolOperation != null &&
                   ActiveExperimentVM != null)
                {
                    try
                    {
                        LCLog.Info("OnTransmitNextCommand");
                        CommandMessage msg = new CommandMessage(CommandType.StepUpdate);
                        msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.OperationGuid], _insData.ActiveProtocolOperation.GUID.ToString());
                        msg.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.SplitLineValues], ActiveExperimentVM.SplitLineValues);
                        msg.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.IndividualSplitLines], ActiveExperimentVM.IndividualSplitLines);
                        msg.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.IndividualSampleCollection], ActiveExperimentVM.IndividualSampleCollection);
                        msg.TargetIPAddress = _insData.IPAddress;
                        CentralControl.SendToInstrument(msg);

                    }
                    catch (Exception e2)
                    {
                        LCLog.Error($"OnTransmitNextCommand error: {e2.Message}", e2);
                    }
                }
            });
            // Stopping makes the timer fire once per burst of changes; the next split-line change
            // starts it again.
            _spliterChangeTimer.Stop();
        }

        #region Step Progress Handling
        /// <summary>
        /// Runs on a timer thread and sets bound properties from there, so their change
        /// notifications are raised off the UI thread.
        /// </summary>
        private void _progressTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            TimeSpan elapsedTime = DateTimeOffset.Now - _stepStartTime;
            TimeSpan remainingTime = _stepDuration - elapsedTime;
            StepCompletedTime = elapsedTime;
            // Can pass 100 once time runs over: 660 seconds elapsed of 600 gives 110.
            StepPercentComplete = (elapsedTime.TotalMilliseconds / _stepDuration.TotalMilliseconds) * 100;
            // Three cases: time left, overrun allowed, or over time without overrun, which shows
            // 00:00 and never marks the step complete.
            if (remainingTime > TimeSpan.Zero)
            {
                TimeRemainingLabel = BranoTroStrings.TimeRemainingLabel;
                // Under an hour shows mm:ss; 1 hour 5 minutes left shows "1:05:00".
                if (remainingTime.TotalHours < 1)
                {
                    StepRemainingTime = remainingTime.ToString("mm\\:ss");
                }
                else
                {
                    StepRemainingTime = remainingTime.ToString("h\\:mm\\:ss");
                }
                IsStepTimeComplete = false;
            }
            else if (_showTimerOverrun)
            {
                TimeRemainingLabel = BranoTroStrings.TimeElapsedLabel;
                // The remaining time is negative here and the custom format prints no sign, hence
                // the "+" prefix: 90 seconds over shows "+01:30".
                if (remainingTime.TotalHours > -1)
                {
                    StepRemainingTime = "+" + remainingTime.ToString("mm\\:ss");
                }
                else
                {
                    StepRemainingTime = "+" + remainingTime.ToString("h\\:mm\\:ss");
                }
                // User attention is raised once, on the first overrun tick, and only while the
                // split line is unconfirmed.
                if (!IsSplitLineConfirmed && !IsStepTimeComplete)
                {
                    _insData.NeedUserAttention = true;
                }
                IsStepTimeComplete = true;
            }
            else
            {
                TimeRemainingLabel = BranoTroStrings.TimeRemainingLabel;
                StepRemainingTime = "00:00";
                IsStepTimeComplete = false;
            }

            LevitationElapsedTime = $"{(int)elapsedTime.TotalMinutes} {BranoTroStrings.AbbreviatedMinuteLabel} / {_stepDuration.TotalMinutes} {BranoTroStrings.AbbreviatedMinuteLabel}";
            OnPropertyChanged(nameof(LevitationElapsedTime));
          
            if(_nextImageScanTime != null)
            {
                TimeSpan nextScan = ((DateTimeOffset)_nextImageScanTime) - DateTimeOffset.Now;
                // Days counts whole days, so a scan at least two days away shows the stopped
                // label; 50 hours gives Days 2.
                if(nextScan.Days > 1)
                {
                    NextImageScanTimeStr = BranoTroStrings.ScanStoppedLabel;
                }
                else
                {
                    if (nextScan > TimeSpan.Zero)
                    {
                        // The mm:ss format leaves out hours, so a scan 1 hour 5 minutes away shows
                        // "05:00".
                        NextImageScanTimeStr = $"{BranoTroStrings.NextImageScanLabel}\n      {nextScan.ToString("mm\\:ss")}";
                    }
                    else
                    {
                        // A scan time already reached or passed shows nothing.
                        NextImageScanTimeStr = string.Empty;
                    }
                }
            }
            else
            {
                NextImageScanTimeStr = string.Empty;
            }
        }
        #endregion

        /// <summary>
        /// Returns null with no experiment; otherwise experiment name and step title joined by "_",
        /// passed through MakeStringPathSafe, e.g. "Run1" and "Imaging" give the safe form of
        /// "Run1_Imaging".
        /// </summary>
        public string DefaultOutputFileName()
        {
            if (ActiveExperimentVM == null)
            {
                return null;
            }
            return $"{BranoTroEnvironment.MakeStringPathSafe(ActiveExperimentVM.ExperimentName + "_" + StepTitle)}";
        }
    }
}
