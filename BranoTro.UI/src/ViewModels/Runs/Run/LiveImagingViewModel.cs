/*
 * Drives the live imaging panel for one instrument's running experiment. Navigation supplies the
 * active run view model, and IsNavigationTarget reuses this instance only for the instrument whose
 * ID matches InsData. Two aggregated events feed it, and each is ignored unless its instrument
 * GUID matches InsData. A protocol change refreshes the step title, instruction, channel display,
 * overlay flags and countdown from the active step and operation. An image scan result adds the
 * scanned set to ImageSets on the UI thread and may select it, while a 250 ms timer recomputes
 * elapsed and remaining step time from the stored start time and duration.
 */
using BranoTro.Common;
using BranoTro.Common.Event;
using BranoTro.Common.Interfaces;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using BranoTro.DataModel;
using BranoTro.Experiment;
using BranoTro.Experiment.UI.ViewModels;
using BranoTro.UI.Views.Runs.Run;
using Ookii.Dialogs.Wpf;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;
using BranoTro.Common.DataModel.Protocol;
using Timer = System.Timers.Timer;

namespace BranoTro.UI.ViewModels.Runs.Run
{
    /// <summary>
    /// The step timing fields (_stepStartTime, _stepDuration, _showTimerOverrun) are written by
    /// UpdateProtocolState and read by the timer callback, which runs on a thread-pool thread.
    /// </summary>
    public class LiveImagingViewModel : BaseViewModel, IDefaultFileNamesVM
    {
        private SessionInsData _insData;
        private ExperimentActiveRunVM _runExperimentVM;
        private OperationInterfaceVM _activeOperationVM;
        private string _stepTitle;
        private string _stepInstruction;
        private bool _isFullscreenModeActive;
        private bool _isAdvancedControlsOpen;
        /// <summary>
        /// Starts disabled and is enabled by UpdateProtocolState only when the active step has a
        /// duration; once enabled it raises Elapsed every 250 ms on a thread-pool thread.
        /// </summary>
        private Timer _progressTimer;
        /// <summary>
        /// Copied from the step's StartedTime, and kept from the previous step when the new step's
        /// StartedTime is null.
        /// </summary>
        private DateTimeOffset _stepStartTime;
        /// <summary>
        /// Assigned only when the active step has DurationSeconds; otherwise the previous duration
        /// is kept.
        /// </summary>
        private TimeSpan _stepDuration;
        private string _stepRemainingTime;
        private TimeSpan _stepCompletedTime;
        private double _stepPercentComplete;
        private bool _isStepTimeComplete;
        private bool _showSplitLineOnImage;
        private bool _showElapsedTimeOnImage;
        private bool _showTimer;
        /// <summary>
        /// When true, the timer keeps counting past the end with a "+" prefix instead of holding at
        /// 00:00.
        /// </summary>
        private bool _showTimerOverrun;
        private string _timeRemainingLabel;
        private IImageSet _selectedImageSet;
        /// <summary>
        /// Holds the run's samples whose channel appears in the newest image set;
        /// UpdateStepImageSets replaces the whole collection.
        /// </summary>
        public ObservableCollection<ExperimentRunSampleVM> _runSamples;

        private ObservableCollection<IImageSet> _imageSets;

        /// <summary>
        /// Starts as "All" and changes only when a protocol step supplies a channel display.
        /// </summary>
        private string _showChannels;

        private List<ImagingModeName?> _imagingModes;

        public LiveImagingViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            LCLog.Debug(nameof(LiveImagingViewModel) + " " + "created");
            Title = string.Empty;
            StepTitle = BranoTroStrings.ReadyLabel;
            StepInstruction = BranoTroStrings.InstrumentIdleInstruction;
            StartedByLabel = BranoTroStrings.StartedByLabel;
            ProtocolLabel = BranoTroStrings.ProtocolLabel;
            ReadyLabel = BranoTroStrings.ReadyLabel;
            SplitLineValueLabel = BranoTroStrings.SplitLineValueLabel;
            TimeRemainingLabel = BranoTroStrings.TimeRemainingLabel;
            // Each button label is the configured imaging mode's name, or null when the imaging
            // configuration or that mode is absent.
            BrightFieldButtonLabel = SystemData.CentralPCConfig.ImagingConfiguration?.BrightFieldImageMode?.Name.ToString();
            GreenFieldButtonLabel = SystemData.CentralPCConfig.ImagingConfiguration?.StainAImageMode?.Name.ToString();
            RedFieldButtonLabel = SystemData.CentralPCConfig.ImagingConfiguration?.StainBImageMode?.Name.ToString();
            // Same text that ResetTimer and the non-overrun case show, so the countdown reads
            // 00:00 before any step starts.
            _stepRemainingTime = "00:00";
            _progressTimer = new Timer();
            _progressTimer.Enabled = false;
            _progressTimer.Interval = 250;
            _progressTimer.Elapsed += _progressTimer_Elapsed;
            _runSamples = new ObservableCollection<ExperimentRunSampleVM>();
            _imageSets = new ObservableCollection<IImageSet>();
            _showChannels = "All";
            _imagingModes = new List<ImagingModeName?>();
            // Both handlers filter by instrument ID, so instances for different instruments can
            // share these events.
            EventAggregator.GetEvent<ProtocolChangedReturnEvent>().Subscribe(OnProtocolChanged);
            EventAggregator.GetEvent<StepImageScanReturnEvent>().Subscribe(OnStepImageScanReturned);
        }

        public string StartedByLabel { get; }

        public string ProtocolLabel { get; }

        public string ReadyLabel { get; }

        public string ElapsedTimeLabel { get; }
        public string SplitLineValueLabel { get; }
        public string BrightFieldButtonLabel { get; set; }
        public string RedFieldButtonLabel { get; set; }
        public string GreenFieldButtonLabel { get; set; }

        public ObservableCollection<ExperimentRunSampleVM> RunSampleVMs
        {
            get { return _runSamples; }
            private set
            {
                // The collection is replaced instead of cleared, so the view rebinds through the
                // change notification.
                _runSamples = value;
                OnPropertyChanged(nameof(RunSampleVMs));
            }
        }

        public ObservableCollection<IImageSet> ImageSets
        {
            get { return _imageSets; }
            private set
            {
                _imageSets = value;
                OnPropertyChanged(nameof(ImageSets));
            }
        }

        public ExperimentActiveRunVM ActiveExperimentVM
        {
            get { return _runExperimentVM; }
            set
            {
                // ResetView runs before the new run is stored, so every assignment turns off
                // fullscreen and the overlays, even when the same run is assigned again; with a
                // null value ImagingModes stays empty.
                ResetView();
                _runExperimentVM = value;
                if (_runExperimentVM != null)
                {
                    ImagingModes = _runExperimentVM.ImagingModes;
                }
                OnPropertyChanged(nameof(ActiveExperimentVM));
            }
        }
        /// <summary>
        /// The ResetView method resets a list of ImagingModes to an empty state.
        /// The IsFullscreenModeActive property of the ViewModel is set to false.
        /// </summary>

        private void ResetView()
        {
            // Leaves ImageSets, SelectedImageSet and the timer untouched; ClearDisplay handles the
            // image state.
            ImagingModes = new List<ImagingModeName?>();
            IsFullscreenModeActive = false;
            IsSplitLineEditable = false;
            ShowSplitLineOnImage = false;
            ShowElapsedTimeOnImage = false;

        }

        public OperationInterfaceVM ActiveOperationVM
        {
            get { return _activeOperationVM; }
            set
            {
                _activeOperationVM = value;
                OnPropertyChanged(nameof(ActiveOperationVM));
            }
        }

        public IImageSet SelectedImageSet
        {
            get { return _selectedImageSet; }
            set
            {
                _selectedImageSet = value;
                OnPropertyChanged(nameof(SelectedImageSet));
            }
        }

        public bool IsSplitLineEditable { get; set; }

        public bool ShowSplitLineOnImage
        {
            get { return _showSplitLineOnImage; }
            set
            {
                _showSplitLineOnImage = value;
                OnPropertyChanged(nameof(ShowSplitLineOnImage));
            }
        }

        public bool ShowElapsedTimeOnImage
        {
            get { return _showElapsedTimeOnImage; }
            set
            {
                _showElapsedTimeOnImage = value;
                OnPropertyChanged(nameof(ShowElapsedTimeOnImage));
            }
        }

        public string ShowChannels
        {
            get { return _showChannels; }
            set
            {
                _showChannels = value;
                OnPropertyChanged(nameof(ShowChannels));
            }
        }

        public List<ImagingModeName?> ImagingModes
        {
            get { return _imagingModes; }
            set
            {
                _imagingModes = value;
                OnPropertyChanged(nameof(ImagingModes));
            }
        }

        public bool IsAdvancedControlsOpen
        {
            get { return _isAdvancedControlsOpen; }
            set
            {
                _isAdvancedControlsOpen = value;
                OnPropertyChanged(nameof(IsAdvancedControlsOpen));
            }
        }

        public bool IsFullscreenModeActive
        {
            get { return _isFullscreenModeActive; }
            set
            {
                _isFullscreenModeActive = value;
                OnPropertyChanged(nameof(IsFullscreenModeActive));
            }
        }
        /// <summary>
        /// The method being overridden (OnNavigatedFrom) is called when navigation has occurred away from the current view
        /// </summary>

        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            base.OnNavigatedFrom(navigationContext);
        }
        /// <summary>
        /// The OnNavigatedTo method updates the current view with the new active run ViewModel and marks the view
        /// as "IsViewEnabled".
        /// </summary>
        /// <param name="navigationContext">The navigation context containing the active run ViewModel.</param>

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            ExperimentActiveRunVM newActiveExperimentVM = (ExperimentActiveRunVM)navigationContext.Parameters[nameof(ActiveExperimentVM)];
            // Comparing through ?. treats two null runs as equal. The display is therefore cleared
            // only when switching to a different experiment or between null and a run, and
            // returning to the same run keeps the image sets already collected.
            if (newActiveExperimentVM?.ExperimentGuid != ActiveExperimentVM?.ExperimentGuid)
                ClearDisplay();
            ActiveExperimentVM = newActiveExperimentVM;
            // Order matters: the run must be assigned before UpdateProtocolState, which reads
            // _runExperimentVM for the split-line and elapsed-time flags. UpdateImageDisplaySets
            // then merges in stored sets for the active step that are not yet shown.
            UpdateProtocolState();
            UpdateImageDisplaySets();
            IsViewEnabled = true;
            base.OnNavigatedTo(navigationContext);
        }
        /// <summary>
        /// Determines whether this view handles the navigation, based on the instrument passed in the navigation context.
        /// </summary>
        /// <param name="navigationContext">The navigation context containing the active instrument.</param>

        public override bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returns false whenever either side lacks instrument data, so Prism does not reuse
            // this instance for that request.
            SessionInsData newInsData = (SessionInsData)navigationContext.Parameters["ActiveInstrument"];
            return newInsData != null && _insData != null && newInsData.InstrumentID == _insData.InstrumentID;
        }
        public SessionInsData InsData
        {
            get { return _insData; }
            set
            {
                _insData = value;
                OnPropertyChanged(nameof(InsData));
            }
        }

        protected void OnProtocolChanged(Guid instrumentGuid)
        {
            // Events for other instruments, or ones arriving before InsData is set, are ignored.
            if (InsData == null || instrumentGuid != _insData.InstrumentID)
                return;
            UpdateProtocolState();
        }

        private void ClearDisplay()
        {
            // Setting ActiveExperimentVM to null also runs ResetView through its setter.
            ActiveExperimentVM = null;
            SelectedImageSet = null;
            ImagingModes = new List<ImagingModeName?>();
            ImageSets = new ObservableCollection<IImageSet>();
            // After the references to the old image sets are dropped, a full collection is forced
            // and the call blocks until pending finalizers have run, so memory from the released
            // images is reclaimed at this point.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        private void UpdateProtocolState()
        {
            // Any missing piece of the active run clears the whole display, including the run view
            // model itself.
            if (InsData == null ||
                InsData.ActiveExperiment == null ||
                InsData.ActiveProtocolStep == null ||
                InsData.ActiveProtocolOperation == null)
            {
                ClearDisplay();
                return;
            }
            ProtocolStep protocolStep = InsData.ActiveProtocolStep;
            ProtocolOperation protocolOperation = InsData.ActiveProtocolOperation;

            // For an operation with no interface the method returns early, leaving the previous
            // title, instruction, overlays and timer as they were.
            if (protocolOperation?.InterfaceID == ProtocolOperation.NoOperationInterfaceID)
                return;
            StepTitle = protocolOperation?.Name;
            StepInstruction = protocolOperation?.Description;
            if (protocolStep.StartedTime != null)
                _stepStartTime = (DateTimeOffset)protocolStep.StartedTime;
            // A blank channel display keeps the previous selection instead of overwriting it.
            if(!string.IsNullOrWhiteSpace(protocolStep.ChannelDisplay))
                ShowChannels = protocolStep.ChannelDisplay;
            // The overlays apply only to multi-sample experiments; for other types they are off
            // even when the step asks for them.
            ShowSplitLineOnImage = _runExperimentVM != null && _runExperimentVM.ExperimentType == ExperimentType.MultiSample && protocolStep?.ShowSplitLine == true;
            ShowElapsedTimeOnImage = _runExperimentVM != null && _runExperimentVM.ExperimentType == ExperimentType.MultiSample && protocolStep?.ShowElapsedTime == true;
            if (protocolStep.DurationSeconds != null)
            {
                // For example, DurationSeconds of 90 gives a 00:01:30 span.
                _stepDuration = new TimeSpan(0, 0, (int)protocolStep.DurationSeconds);
                _showTimerOverrun = protocolStep.AllowDurationOverrun == true;
                // Progress is reset only when the timer is idle. A step change while it runs keeps
                // it ticking, and the next tick recomputes from the new duration and start time.
                if (_progressTimer.Enabled == false)
                    ResetTimer();
                _progressTimer.Enabled = true;
                ShowTimer = true;
            }
            else
                ShowTimer = false;
        }

        /// <summary>
        /// Clears the displayed progress before the timer starts, so values from a previous step do
        /// not linger until the first tick 250 ms later.
        /// </summary>
        private void ResetTimer()
        {
            StepPercentComplete = 0;
            StepRemainingTime = "00:00";
        }

        /// <summary>
        /// Runs on whichever thread publishes the event. After the instrument check it re-enters
        /// itself synchronously on the UI thread through Invoke, so the bound image collections are
        /// changed only there.
        /// </summary>
        protected void OnStepImageScanReturned((Guid instrumentGuid, Guid setGUID) data)
        {
            if (_insData == null || data.instrumentGuid != _insData.InstrumentID)
                return;
            if (!UIDispatcher.CheckAccess())
            {
                UIDispatcher.Invoke(() => { OnStepImageScanReturned(data); });
            }
            else
            {
                UpdateStepImageSets(data.setGUID);
            }
        }

        private void UpdateImageDisplaySets()
        {
            if (_insData?.ActiveExperiment == null)
                return;
            string stepID = _insData.ActiveExperiment.Protocol?.GetActiveProtocolStep()?.StepID.ToString();
            if (string.IsNullOrWhiteSpace(stepID))
                stepID = _insData.ExperimentImageScanSets.LastOrDefault()?.StepID;
            // Appends to the existing collection, skipping sets that are already shown.
            foreach (IImageSet set in _insData.ExperimentImageScanSets.Where(x => x.StepID == stepID))
                if (!ImageSets.Any(x => x.GUID == set.GUID))
                    ImageSets.Add(set);
        }

        private void UpdateStepImageSets(Guid setGUID)
        {
            // Repeats the dispatcher check because this method changes ObservableCollections bound
            // to the view; Invoke blocks the caller until the UI thread has run it.
            if (!UIDispatcher.CheckAccess())
            {
                UIDispatcher.Invoke(() => { UpdateStepImageSets(setGUID); });
                return;
            }
            // Losing the active protocol or step while a scan result arrives clears the whole
            // display.
            if (_insData == null || _insData.ActiveProtocol == null || _insData.ActiveProtocolStep == null)
            {
                ClearDisplay();
                return;
            }
            // Only live scan sets belonging to the currently active step are accepted. A set from
            // an earlier step, or an unknown GUID, is ignored without clearing anything.
            IImageSet updatedSet = _insData.ExperimentLiveImageScanSets.FirstOrDefault(x => x.GUID == setGUID && x.StepID == _insData.ActiveProtocolStep.StepID);
            if (updatedSet == null || ActiveExperimentVM == null)
            {
                return;
            }
            // A set seen for the first time narrows RunSampleVMs to the samples whose Channel
            // matches one of its image channels. For example, images on channels 1 and 3 keep only
            // the samples on channels 1 and 3. A repeat update of a set already shown leaves the
            // samples and channel display unchanged.
            if (!ImageSets.Any(x => x.GUID == setGUID))
            {
                var newRunSamples = new ObservableCollection<ExperimentRunSampleVM>();
                List<int> distinctChannels = updatedSet.Images.Select(x => x.ChannelInfo.Channel).Distinct().ToList();
                foreach (ExperimentRunSampleVM sampleVM in ActiveExperimentVM.Samples)
                {
                    if(distinctChannels.Contains(sampleVM.Channel))
                        newRunSamples.Add(sampleVM);
                }
                // Unlike UpdateProtocolState, this copies the channel display even when it is
                // blank.
                ShowChannels = _insData.ActiveProtocolStep.ChannelDisplay;
                ImageSets.Add(updatedSet);
                RunSampleVMs = newRunSamples;
            }
            // The display follows the updated set when the user is already viewing it or has
            // nothing selected.
            bool autoSwitch = (SelectedImageSet == updatedSet) || (SelectedImageSet == null);
            // A completed set also takes over from the set just before the last one in ImageSets.
            // With sets A, B and C, where C arrived last and is now complete, a user viewing B is
            // moved to C while a user viewing A stays put.
            if (updatedSet.ImageSetComplete && ImageSets.Count() > 1)
            {
                autoSwitch |= ImageSets.Take(ImageSets.Count() - 1).LastOrDefault() == SelectedImageSet;
            }
            if (autoSwitch)
                SelectedImageSet = updatedSet;
        }

        public bool IsStepTimeComplete
        {
            get { return _isStepTimeComplete; }
            set
            {
                _isStepTimeComplete = value;
                OnPropertyChanged(nameof(IsStepTimeComplete));
            }
        }


        public string StepTitle
        {
            get { return _stepTitle; }
            set
            {
                _stepTitle = value;
                OnPropertyChanged(nameof(StepTitle));
            }
        }

        public string StepInstruction
        {
            get { return _stepInstruction; }
            set
            {
                _stepInstruction = value;
                OnPropertyChanged(nameof(StepInstruction));
            }
        }

        public string TimeRemainingLabel
        {
            get { return _timeRemainingLabel; }
            set
            {
                _timeRemainingLabel = value;
                OnPropertyChanged(nameof(TimeRemainingLabel));
            }
        }

        public bool ShowTimer
        {
            get { return _showTimer; }
            set
            {
                SetProperty(ref _showTimer, value);
                OnPropertyChanged(nameof(ShowTimer));
            }
        }

        public string StepRemainingTime
        {
            get { return _stepRemainingTime; }
            set
            {
                _stepRemainingTime = value;
                OnPropertyChanged(nameof(StepRemainingTime));
            }
        }

        public TimeSpan StepCompletedTime
        {
            get { return _stepCompletedTime; }
            set
            {
                _stepCompletedTime = value;
                OnPropertyChanged(nameof(StepCompletedTime));
            }
        }

        public double StepPercentComplete
        {
            get { return _stepPercentComplete; }
            set
            {
                _stepPercentComplete = value;
                OnPropertyChanged(nameof(StepPercentComplete));
            }
        }

        /// <summary>
        /// Raises property changes from the timer's thread-pool thread, using the start time and
        /// duration last written by UpdateProtocolState.
        /// </summary>
        private void _progressTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var timeElapsed = DateTimeOffset.Now - _stepStartTime;


            var remainingTime = _stepDuration - timeElapsed;
            StepCompletedTime = timeElapsed;
            // For example, 30 s into a 120 s step gives 25. The value keeps growing past 100
            // during an overrun, and a zero duration yields an infinite or NaN percentage.
            StepPercentComplete = timeElapsed.TotalMilliseconds / _stepDuration.TotalMilliseconds * 100;
            if (remainingTime > TimeSpan.Zero)
            {
                TimeRemainingLabel = BranoTroStrings.TimeRemainingLabel;
                // The mm\:ss pattern shows only the minutes component (0 to 59) and the seconds,
                // so hours are dropped: 1 h 5 min remaining shows as 05:00.
                StepRemainingTime = remainingTime.ToString(@"mm\:ss");
                IsStepTimeComplete = false;
            }
            else
            {
                // Ten seconds past the end gives a negative span, which a custom TimeSpan pattern
                // formats without its sign, so "+00:10" appears under the elapsed label. Without
                // overrun the countdown holds at 00:00 and IsStepTimeComplete stays false.
                if (_showTimerOverrun)
                {
                    TimeRemainingLabel = BranoTroStrings.TimeElapsedLabel;
                    StepRemainingTime = "+" + remainingTime.ToString(@"mm\:ss");
                    IsStepTimeComplete = true;
                }
                else
                {
                    TimeRemainingLabel = BranoTroStrings.TimeRemainingLabel;
                    StepRemainingTime = "00:00";
                    IsStepTimeComplete = false;
                }
            }
        }

        public string DefaultOutputFileName()
        {
            // Without an active run there is no default name, and null is returned.
            if (ActiveExperimentVM == null)
                return null;
            // For example, experiment "Run1" with step title "Stain" gives "Run1_Stain" before
            // MakeStringPathSafe processes it; while idle, StepTitle still holds the ready label.
            return BranoTroEnvironment.MakeStringPathSafe($"{ActiveExperimentVM.ExperimentName}_{StepTitle}");
        }
    }
}
