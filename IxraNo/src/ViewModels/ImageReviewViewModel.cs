/*
 * Drives the review screen for a completed experiment run. It picks a run step with images, then a
 * timepoint image set within that step, then a Z offset within that set, and keeps the menu's sub
 * views matched to those choices. LoadExperiment builds the sub views from the run's image steps.
 * Choosing a sub view sets SelectedImageStep, which chooses an image set, refreshes
 * DisplayImageSets and rebuilds the Z offset list. Two System.Timers timers step through image
 * sets or Z offsets on their own and share one direction flag. SaveVideoFile walks the image sets
 * in index order and records each rendered image as a video frame, and Export writes a PDF report.
 */
using BranoTro.Analysis;
using BranoTro.Common;
using BranoTro.Common.Interfaces;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using BranoTro.Experiment;
using BranoTro.Experiment.UI.ViewModels;
using BranoTro.Reports;
using BranoTro.ImageProcessing;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using BranoTro.Common.UI;
using System.Timers;
using static IxraNo.ViewModels.ExperimentMenuViewModel;
using CartridgeConfig = BranoTro.Common.DataModel.CartridgeConfig;

namespace IxraNo.ViewModels
{
    /// <summary>
    /// Implements ISaveMovieVM through SaveVideoFile. SelectedImageSet, DisplayImageSets,
    /// ExperimentVM and the process status members used here come from ExperimentBaseViewModel,
    /// since this class does not declare them.
    /// </summary>
    public class ImageReviewViewModel : ExperimentBaseViewModel, ISaveMovieVM
    {
        /// <summary>
        /// Pairs a Z scan index taken from an image's ChannelInfo with the label shown for it.
        /// UpdateZOffsetScanList builds one entry per distinct index.
        /// </summary>
        public class ZOffsetSelection
        {
            public int ZOffsetIndex { get; set; }
            public String DisplayName { get; set; }
        }

        /// <summary>
        /// Read by the image set timer when it runs past either end: true wraps around and false
        /// stops the timer. It is exposed through AutoStepAutoRestart.
        /// </summary>
        public bool _autoStepAutoRestart = false;

        /// <summary>
        /// The Z offset chosen for each run step, keyed by StepGUID. A null value is stored when
        /// the selection is cleared, and UpdateZOffsetScanList then finds no matching entry and
        /// leaves the selection null.
        /// </summary>
        private Dictionary<Guid, int?> _selectedStepZOffsetIndex = new Dictionary<Guid, int?>();

        /// <summary>
        /// The same wrap-or-stop choice as _autoStepAutoRestart, but for the Z offset timer.
        /// </summary>
        public bool _autoStepZOffsetAutoRestart = false;

        private bool _showMovieExport;

        /// <summary>
        /// Reset to 0 on each step change and raised to 1 for composite ASPIRATE_SAMPLES sets.
        /// </summary>
        private int _minimumZoomLevel;

        /// <summary>
        /// Elapsed is raised on a thread-pool thread, so its handler changes SelectedImageSet off
        /// the UI thread. The timer's Enabled value is the running state itself, as
        /// AutoStepTimerRunning shows.
        /// </summary>
        public System.Timers.Timer _autoStepTimer = new System.Timers.Timer();

        /// <summary>
        /// One direction flag serves both timers. The image set commands and the Z offset commands
        /// each overwrite it, so starting one timer also changes the direction of the other if that
        /// one is running.
        /// </summary>
        private bool _autoStepTimerForward = true;

        public System.Timers.Timer _autoStepZOffsetTimer = new System.Timers.Timer();

        private IEnumerable<ZOffsetSelection> _zOffsetCaptures;

        private ZOffsetSelection _selectedZOffsetCapture;

        /// <summary>
        /// Mirrors the index of SelectedZOffsetCapture so CanPrevZOffset and CanNextZOffset can
        /// compare against it. It is null when nothing is selected.
        /// </summary>
        private int? _selectedZOffset;

        private bool _showZOffsetList;

        /// <summary>
        /// Starts as "All", is taken from the step's ChannelDisplay on each step change, and is
        /// forced back to "All" for composite aspirate images.
        /// </summary>
        private string _showChannels = "All";

        /// <summary>
        /// Width in pixels passed to the image callback in SaveVideoFile. The FPS value goes to
        /// VideoGenerator, so at 1 each image set fills one second of video.
        /// </summary>
        private int _videoCaptureWidth = 1920;
        private int _videoCaptureFPS = 1;

        /// <summary>
        /// Item1 is the PDF target path and Item2 is the image placed in the report; see Export.
        /// </summary>
        public Prism.Commands.DelegateCommand<Tuple<string, Image>> ExportCommand { get; private set; }
        public DelegateCommand AutoStepImageSet { get; private set; }
        public DelegateCommand StopAutoStep { get; private set; }
        public DelegateCommand StopAutoStepZOffsetCommand { get; private set; }
        public DelegateCommand AutoStepZOffsetForwardCommand { get; private set; }
        public DelegateCommand AutoStepImageSetForward { get; private set; }
        public DelegateCommand AutoStepZOffsetBackwardsCommand { get; private set; }
        public DelegateCommand AutoStepImageSetBackwards { get; private set; }
        public DelegateCommand CancelProcessingCommand { get; private set; }

        public DelegateCommand NextZOffsetCommand { get; private set; }

        public DelegateCommand PrevZOffsetCommand { get; private set; }

        public DelegateCommand FirstZOffsetCommand { get; private set; }

        public DelegateCommand LastZOffsetCommand { get; private set; }

        // feature flag to show the export tab
        public bool ShowMovieExport
        {
            get => _showMovieExport;
            set
            {
                _showMovieExport = value;

                OnPropertyChanged(nameof(ShowMovieExport));
            }
        }

        /// <summary>
        /// Wires both timer handlers and sets both intervals to 1000 ms. Only
        /// CancelProcessingCommand has a real can-execute test, and SaveVideoFile refreshes it
        /// whenever it creates or clears the token source.
        /// </summary>
        public ImageReviewViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            _autoStepTimer.Elapsed += _autoStepTimer_Elapsed;

            //Set default to 1 second
            AutoStepTimerInterval = 1 * 1000;

            _autoStepZOffsetTimer.Elapsed += _autoStepZOffsetTimer_Elapsed;

            //Set default to 1 second
            AutoStepZOffsetTimerInterval = 1 * 1000;

            Title = BranoTroStrings.ViewExperimentSummary;

            ExportCommand = new DelegateCommand<Tuple<string, Image>>(Export);

            // AutoStepImageSet and AutoStepImageSetForward run the same toggle, so either one
            // starts forward stepping or stops a running timer.
            AutoStepImageSet = new DelegateCommand(AutoStep, () => { return true; });

            AutoStepImageSetForward = new DelegateCommand(AutoStep, () => { return true; });
            AutoStepZOffsetForwardCommand = new DelegateCommand(AutoStepZOffsetForward, () => { return true; });

            AutoStepImageSetBackwards = new DelegateCommand(AutoStepBackwards, () => { return true; });
            AutoStepZOffsetBackwardsCommand = new DelegateCommand(AutoStepZOffsetBackwards, () => { return true; });

            StopAutoStep = new DelegateCommand(OnStopAutoStep, () => { return true; });
            StopAutoStepZOffsetCommand = new DelegateCommand(OnStopAutoStepZOffset, () => { return true; });

            CancelProcessingCommand = new DelegateCommand(OnCancelMovie, () => { return _cancelMovieCreation != null; });

            NextZOffsetCommand = new DelegateCommand(NextZOffset);
            PrevZOffsetCommand = new DelegateCommand(PrevZOffset);

            FirstZOffsetCommand = new DelegateCommand(FirstZOffset);
            LastZOffsetCommand = new DelegateCommand(LastZOffset);
        }

        /// <summary>
        /// Non-null only while SaveVideoFile runs. Its presence is what enables
        /// CancelProcessingCommand.
        /// </summary>
        private CancellationTokenSource _cancelMovieCreation = null;

        public override void OnClose()
        {
            base.OnClose();
        }

        /// <summary>
        /// Moves the Z offset one step on each tick. Forward takes the smallest index above the
        /// current one and backward takes the largest index below it. With captures 0, 1 and 2 and
        /// index 1 selected, forward gives 2 and backward gives 0. A null capture list stops the
        /// timer.
        /// </summary>
        private void _autoStepZOffsetTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (ZOffsetCaptures == null)
            {
                AutoStepZOffsetTimerRunning = false;
                return;
            }

            ZOffsetSelection newSelection = null;
            // This branch tests SelectedImageSet and SelectedZOffsetCapture, so with no image set
            // or no Z offset chosen each tick goes back to the first Z offset.
            if (SelectedImageSet != null && SelectedZOffsetCapture != null)
            {
                if (_autoStepTimerForward == true)
                {
                    newSelection = ZOffsetCaptures.Where(x => x.ZOffsetIndex > SelectedZOffsetCapture.ZOffsetIndex).OrderBy(x => x.ZOffsetIndex).FirstOrDefault();
                }
                else
                {
                    newSelection = ZOffsetCaptures.Where(x => x.ZOffsetIndex < SelectedZOffsetCapture.ZOffsetIndex).OrderBy(x => x.ZOffsetIndex).LastOrDefault();
                }
            }
            else
            {
                newSelection = ZOffsetCaptures.FirstOrDefault();
            }

            // At the end of the range the timer wraps only when auto-restart is on, to the first
            // entry going forward and to the last entry going backward. Otherwise it stops itself.
            if (newSelection == null)
            {
                if (AutoStepZOffsetAutoRestart == true)
                {
                    newSelection = _autoStepTimerForward ? ZOffsetCaptures.FirstOrDefault() : ZOffsetCaptures.OrderBy(x => x.ZOffsetIndex).LastOrDefault();
                }
            }

            if (newSelection != null)
            {
                SelectedZOffsetCapture = newSelection;
            }
            else
            {
                AutoStepZOffsetTimerRunning = false;
            }
        }

        /// <summary>
        /// Applies the same stepping rule to DisplayImageSets by ImageSetIndex. With sets 0, 1 and
        /// 2 and set 2 selected, forward finds nothing and then either wraps or stops.
        /// </summary>
        private void _autoStepTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (DisplayImageSets == null)
            {
                AutoStepTimerRunning = false;
                // A missing set list stops stepping and also clears the shared VideoProcessRunning
                // flag.
                ExperimentVM.VideoProcessRunning = false;
                return;
            }

            IImageSet newImageSet = null;
            if (SelectedImageSet != null)
            {
                if (_autoStepTimerForward == true)
                {
                    newImageSet = DisplayImageSets.Where(x => x.ImageSetIndex > SelectedImageSet.ImageSetIndex).OrderBy(x => x.ImageSetIndex).FirstOrDefault();
                }
                else
                {
                    newImageSet = DisplayImageSets.Where(x => x.ImageSetIndex < SelectedImageSet.ImageSetIndex).OrderBy(x => x.ImageSetIndex).LastOrDefault();
                }
            }
            else
            {
                newImageSet = DisplayImageSets.FirstOrDefault();
            }

            // Running off either end either wraps (to the first set going forward, to the last set
            // going backward) or stops the timer, and the shared VideoProcessRunning flag is
            // cleared with it.
            if (newImageSet == null)
            {
                if (AutoStepAutoRestart == true)
                {
                    newImageSet = _autoStepTimerForward ? DisplayImageSets.FirstOrDefault() : DisplayImageSets.OrderBy(x => x.ImageSetIndex).LastOrDefault();
                }
            }

            if (newImageSet != null)
            {
                SelectedImageSet = newImageSet;
            }
            else
            {
                AutoStepTimerRunning = false;
                ExperimentVM.VideoProcessRunning = false;
            }
        }

        /// <summary>
        /// Each of these four handlers sets the direction first and then toggles its timer: a
        /// running timer is stopped and a stopped one is started. The image set variants also set
        /// ExperimentVM.VideoProcessRunning to match, while the Z offset variants leave it alone.
        /// </summary>
        private void AutoStepZOffsetBackwards()
        {
            _autoStepTimerForward = false;
            if (_autoStepZOffsetTimer.Enabled)
            {
                AutoStepZOffsetTimerRunning = false;
            }
            else
            {
                AutoStepZOffsetTimerRunning = true;
            }
        }

        private void AutoStepZOffsetForward()
        {
            _autoStepTimerForward = true;
            if (_autoStepZOffsetTimer.Enabled)
            {
                AutoStepZOffsetTimerRunning = false;
            }
            else
            {
                AutoStepZOffsetTimerRunning = true;
            }
        }

        private void AutoStepBackwards()
        {
            _autoStepTimerForward = false;
            if (_autoStepTimer.Enabled)
            {
                AutoStepTimerRunning = false;
                ExperimentVM.VideoProcessRunning = false;
            }
            else
            {
                AutoStepTimerRunning = true;
                ExperimentVM.VideoProcessRunning = true;
            }
        }

        private void AutoStep()
        {
            _autoStepTimerForward = true;
            if (_autoStepTimer.Enabled)
            {
                AutoStepTimerRunning = false;
                ExperimentVM.VideoProcessRunning = false;
            }
            else
            {
                AutoStepTimerRunning = true;
                ExperimentVM.VideoProcessRunning = true;
            }
        }

        /// <summary>
        /// Stops only the Z offset timer but clears the shared VideoProcessRunning flag as well.
        /// </summary>
        private void OnStopAutoStepZOffset()
        {
            AutoStepZOffsetTimerRunning = false;
            ExperimentVM.VideoProcessRunning = false;
        }

        private void OnStopAutoStep()
        {
            AutoStepTimerRunning = false;
            ExperimentVM.VideoProcessRunning = false;
        }

        /// <summary>
        /// Only requests cancellation. The loop in SaveVideoFile sees the request before the next
        /// image set, and its finally block reports the result and cleans up.
        /// </summary>
        private void OnCancelMovie()
        {
            if (_cancelMovieCreation != null)
            {
                _cancelMovieCreation.Cancel();
            }
        }

        // Properties
        public double AutoStepTimerInterval
        {
            // Reads and writes the timer's Interval directly in milliseconds, so 1000 means one
            // tick a second. No change notification is raised, here or in the Z offset version.
            get
            {
                return _autoStepTimer.Interval;
            }
            set
            {
                _autoStepTimer.Interval = value;
            }
        }

        public bool AutoStepAutoRestart
        {
            get => _autoStepAutoRestart;
            set
            {
                _autoStepAutoRestart = value;
                OnPropertyChanged(nameof(AutoStepAutoRestart));
            }
        }

        public double AutoStepZOffsetTimerInterval
        {
            get
            {
                return _autoStepZOffsetTimer.Interval;
            }
            set
            {
                _autoStepZOffsetTimer.Interval = value;
            }
        }

        public bool AutoStepZOffsetAutoRestart
        {
            get => _autoStepZOffsetAutoRestart;
            set
            {
                _autoStepZOffsetAutoRestart = value;
                OnPropertyChanged(nameof(AutoStepZOffsetAutoRestart));
            }
        }

        public bool AutoStepZOffsetTimerRunning
        {
            // Setting Enabled to true starts the timer and false stops it.
            // AutoStepZOffsetTimerIdle is also notified because it is derived from this value.
            get
            {
                return _autoStepZOffsetTimer.Enabled;
            }
            set
            {
                _autoStepZOffsetTimer.Enabled = value;
                OnPropertyChanged(nameof(AutoStepZOffsetTimerRunning));
                OnPropertyChanged(nameof(AutoStepZOffsetTimerIdle));
            }
        }

        public bool AutoStepZOffsetTimerIdle
        {
            get
            {
                return !AutoStepZOffsetTimerRunning;
            }
        }

        /// <summary>
        /// Same pattern as AutoStepZOffsetTimerRunning, for the image set timer.
        /// </summary>
        public bool AutoStepTimerRunning
        {
            get
            {
                return _autoStepTimer.Enabled;
            }
            set
            {
                _autoStepTimer.Enabled = value;
                OnPropertyChanged(nameof(AutoStepTimerRunning));
                OnPropertyChanged(nameof(AutoStepTimerIdle));
            }
        }
        public bool AutoStepTimerIdle
        {
            get
            {
                return !AutoStepTimerRunning;
            }
        }

        /// <summary>
        /// Bound setter for the shared direction flag. The commands write the field directly and
        /// raise no notification.
        /// </summary>
        public bool AutoStepTimerForward
        {
            get
            {
                return _autoStepTimerForward;
            }
            set
            {
                _autoStepTimerForward = value;
                OnPropertyChanged(nameof(AutoStepTimerForward));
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

        public int MinimumZoomLevel
        {
            get => _minimumZoomLevel;
            set
            {
                _minimumZoomLevel = value;
                OnPropertyChanged(nameof(MinimumZoomLevel));
            }

        }

        public int VideoCaptureWidth
        {
            get => _videoCaptureWidth;
            set
            {
                _videoCaptureWidth = value;
                OnPropertyChanged(nameof(VideoCaptureWidth));
            }
        }
        public int VideoCaptureFPS
        {
            get => _videoCaptureFPS;
            set
            {
                _videoCaptureFPS = value;
                OnPropertyChanged(nameof(VideoCaptureFPS));
            }
        }
        /// <summary>
        /// Replacing the list notifies CanPrevZOffset and CanNextZOffset, because both are computed
        /// from it.
        /// </summary>
        public IEnumerable<ZOffsetSelection> ZOffsetCaptures
        {
            get => _zOffsetCaptures; set
            {
                _zOffsetCaptures = value;

                OnPropertyChanged(nameof(ZOffsetCaptures));
                OnPropertyChanged(nameof(CanPrevZOffset));
                OnPropertyChanged(nameof(CanNextZOffset));
            }
        }
        public ZOffsetSelection SelectedZOffsetCapture
        {
            get => _selectedZOffsetCapture;
            set
            {
                _selectedZOffsetCapture = value;
                // SelectedZOffset follows the capture, and its setter refreshes the can-previous
                // and can-next flags.
                SelectedZOffset = _selectedZOffsetCapture?.ZOffsetIndex;
                // The chosen Z offset is remembered per run step by StepGUID, so going back to a
                // step brings back its depth. Nothing is remembered while no step is selected.
                if (_selectedImageStep != null)
                    _selectedStepZOffsetIndex[_selectedImageStep.StepGUID] = _selectedZOffsetCapture?.ZOffsetIndex;

                OnPropertyChanged(nameof(SelectedZOffsetCapture));
            }
        }

        public int? SelectedZOffset
        {
            get => _selectedZOffset;
            set
            {
                _selectedZOffset = value;
                OnPropertyChanged(nameof(SelectedZOffset));

                OnPropertyChanged(nameof(CanPrevZOffset));
                OnPropertyChanged(nameof(CanNextZOffset));
            }
        }

        public bool ShowZOffsetList
        {
            get
            {
                return _showZOffsetList;
            }
            set
            {
                _showZOffsetList = value;
                OnPropertyChanged(nameof(ShowZOffsetList));
            }
        }
        /// <summary>
        /// Builds one entry per distinct ChannelZScanIndex among the selected set's images that
        /// have ChannelInfo. Each entry is labelled by the first such image's ChannelZScanName or,
        /// when that name is empty, by its index, so index 2 becomes Z2. The selection is set
        /// before ZOffsetCaptures is replaced.
        /// </summary>
        private void UpdateZOffsetScanList()
        {
            var zOffsets = new List<ZOffsetSelection>();

            if (SelectedImageSet != null)
            {
                foreach (int zScanIndex in SelectedImageSet.Images.Where(x => x.ChannelInfo != null).Select(x => x.ChannelInfo.ChannelZScanIndex).Distinct())
                {
                    ChannelInfo zChannelInfo = SelectedImageSet.Images.FirstOrDefault(x => x.ChannelInfo == null ? false : x.ChannelInfo.ChannelZScanIndex == zScanIndex)?.ChannelInfo;
                    if (zChannelInfo != null)
                    {
                        string displayName = zChannelInfo.ChannelZScanName;
                        if (String.IsNullOrEmpty(displayName))
                        {
                            displayName = $"Z{zChannelInfo.ChannelZScanIndex}";
                        }

                        if (zChannelInfo != null)
                        {
                            zOffsets.Add(new ZOffsetSelection() { ZOffsetIndex = zChannelInfo.ChannelZScanIndex, DisplayName = displayName });
                        }
                    }
                }
            }

            // A remembered index that is missing from the new list makes FirstOrDefault return
            // null. The selection is then cleared, not moved, and the setter records null for the
            // step.
            if (_selectedImageStep != null && _selectedStepZOffsetIndex.ContainsKey(_selectedImageStep.StepGUID))
            {
                SelectedZOffsetCapture = zOffsets.FirstOrDefault(x => x.ZOffsetIndex == _selectedStepZOffsetIndex[_selectedImageStep.StepGUID]);
            }
            else
            {
                SelectedZOffsetCapture = zOffsets.FirstOrDefault();
            }

            ZOffsetCaptures = zOffsets;

            // The list is hidden when there is one Z offset or none.
            ShowZOffsetList = ZOffsetCaptures.Count() > 1;

            // The image set list shows when there is more than one set or when the Z offset list
            // is hidden. One set with three offsets hides it; one set with one offset shows it.
            ShowImageSetList = (DisplayImageSets?.Count() ?? 0) > 1 || ZOffsetCaptures.Count() <= 1;
        }

        /// <summary>
        /// Comparisons with a null SelectedZOffset are false, so both flags are false when nothing
        /// is selected. With offsets 0 to 3 and 0 selected, only CanNextZOffset is true.
        /// </summary>
        public bool CanPrevZOffset => ZOffsetCaptures == null ? false : ZOffsetCaptures.Any(x => x.ZOffsetIndex < SelectedZOffset);

        public bool CanNextZOffset => ZOffsetCaptures == null ? false : ZOffsetCaptures.Any(x => x.ZOffsetIndex > SelectedZOffset);

        /// <summary>
        /// Looks for the index exactly one above the current value, so with 1 selected it picks the
        /// entry with index 2. If no entry has that index, the selection becomes null. PrevZOffset
        /// mirrors this one below.
        /// </summary>
        private void NextZOffset()
        {
            SelectedZOffsetCapture = ZOffsetCaptures.FirstOrDefault(x => x.ZOffsetIndex == SelectedZOffset + 1);
        }
        private void PrevZOffset()
        {
            SelectedZOffsetCapture = ZOffsetCaptures.FirstOrDefault(x => x.ZOffsetIndex == SelectedZOffset - 1);
        }

        /// <summary>
        /// First and last follow list order, which is the order UpdateZOffsetScanList met the
        /// indexes in; the list is not sorted.
        /// </summary>
        private void FirstZOffset()
        {
            SelectedZOffsetCapture = ZOffsetCaptures.FirstOrDefault();
        }

        private void LastZOffset()
        {
            SelectedZOffsetCapture = ZOffsetCaptures.LastOrDefault();
        }

        // select one of the run steps that has image scans
        public override ExperimentRunStepVM SelectedImageStep
        {
            get => _selectedImageStep;
            set
            {
                // Only a real change does any work, so setting the same step again keeps the
                // current set and Z offset.
                if (_selectedImageStep != value)
                {
                    _selectedImageStep = value;
                    // Movie export is offered only when the step has more than one timepoint image
                    // set.
                    ShowMovieExport = _selectedImageStep?.TimepointImageSets == null ? false : _selectedImageStep.TimepointImageSets.Count() > 1;

                    // -1 marks that no set is remembered for this step. A remembered index that no
                    // set has gives a null SelectedImageSet.
                    int previousSelectedImageSetIndex = -1;

                    ShowChannels = _selectedImageStep?.ChannelDisplay;
                    if (_selectedImageStep != null)
                    {
                        if (_selectedImageSetIndex.ContainsKey(_selectedImageStep.StepGUID))
                        {
                            previousSelectedImageSetIndex = _selectedImageSetIndex[_selectedImageStep.StepGUID];
                        }

                        if (previousSelectedImageSetIndex >= 0)
                        {
                            SelectedImageSet = _selectedImageStep?.TimepointImageSets?.FirstOrDefault(x => x.ImageSetIndex == previousSelectedImageSetIndex);
                        }
                        else
                        {
                            SelectedImageSet = _selectedImageStep?.TimepointImageSets?.FirstOrDefault();
                        }

                        // Reset before the composite check so the zoom floor of the previous step
                        // does not carry over. Two or more distinct channels in an aspirate set
                        // count as composite.
                        MinimumZoomLevel = 0;

                        // This reads _selectedImageSet right after SelectedImageSet is set, and
                        // skips the check when that assignment gives no set.
                        if (_selectedImageSet?.StepID == "ASPIRATE_SAMPLES")
                        {
                            var channelCount = _selectedImageSet.Images.Where(x => x.ChannelInfo != null).Select(x => x.ChannelInfo.Channel).Distinct().Count();
                            if (channelCount > 1)
                            {
                                //We have composite image, set minimum zoom level to 1
                                MinimumZoomLevel = 1;
                                ShowChannels = "All";
                            }
                        }
                    }
                    else
                    {
                        SelectedImageSet = null;
                    }

                    // DisplayImageSets must be set before UpdateZOffsetScanList, which reads its
                    // count to decide ShowImageSetList.
                    DisplayImageSets = _selectedImageStep?.TimepointImageSets;
                    UpdateZOffsetScanList();



                    // Both overlays can only be on for RISA20 runs, and then they follow the
                    // step's own flags. A null step gives false.
                    ShowSplitLineOnImage = (_experimentRunDataVM.ExperimentType == BranoTro.Experiment.ExperimentType.RISA20) && _selectedImageStep?.ShowSplitLineOnImage == true;
                    ShowElapsedTimeOnImage = (_experimentRunDataVM.ExperimentType == BranoTro.Experiment.ExperimentType.RISA20) && _selectedImageStep?.ShowElapsedTimeOnImage == true;

                    OnPropertyChanged(nameof(SelectedImageStep));
                }
            }
        }

        private bool _showSplitLineOnImage = false;
        public bool ShowSplitLineOnImage
        {
            get => _showSplitLineOnImage;
            set
            {
                _showSplitLineOnImage = value;
                OnPropertyChanged(nameof(ShowSplitLineOnImage));
            }
        }

        private bool _showElapsedTimeOnImage = false;
        public bool ShowElapsedTimeOnImage
        {
            get => _showElapsedTimeOnImage;
            set
            {
                _showElapsedTimeOnImage = value;
                OnPropertyChanged(nameof(ShowElapsedTimeOnImage));
            }
        }

        private bool _isFullscreenModeActive = false;
        public bool IsFullscreenModeActive
        {
            get => _isFullscreenModeActive;
            set
            {
                _isFullscreenModeActive = value;
                OnPropertyChanged(nameof(IsFullscreenModeActive));
            }
        }

        /// <summary>
        /// Exceptions from PreparePDF and SavePDF are caught here and shown as an error toast with
        /// the exception message. On success the report has been written to Item1 and an info toast
        /// is shown.
        /// </summary>
        private async void Export(Tuple<string, Image> data)
        {
            try
            {
                var generator = new PDFReportGenerator();
                await generator.PreparePDF(data.Item2, _experimentRunDataVM.ExperimentRunData.ExperimentData, _experimentRunDataVM.ExperimentRunData.ExperimentData.ExperimentName);
                await generator.SavePDF(data.Item1);

                ToastNotifications.ShowInfoToast(BranoTroStrings.SaveReportSucceeded, true);
            }
            catch (Exception e)
            {
                ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.SaveReportFailed, e.Message), false);
            }
        }

        /// <summary>
        /// Prefers the first image step of ScanType.ImageScan and falls back to the first image
        /// step. UpdateImageScanType runs on every step first because the ImageScanType filter
        /// depends on it.
        /// </summary>
        private void SelecteDefaultImageStep()
        {
            if (_experimentRunDataVM == null)
            {
                return;
            }

            // update imagescantype for all the run steps in advance so that Where statements work
            foreach (ExperimentRunStepVM runStep in _experimentRunDataVM.RunSteps)
            {
                runStep.UpdateImageScanType();
            }

            //Make sure a step is selected and an image set within the step
            if (SelectedImageStep == null)
            {
                SelectedImageStep = _experimentRunDataVM.ImageRunSteps.FirstOrDefault(x => x.ImageScanType == ScanType.ImageScan);
                if (SelectedImageStep == null)
                {
                    SelectedImageStep = _experimentRunDataVM.ImageRunSteps.FirstOrDefault();
                }
                // Clears the set that the SelectedImageStep setter just chose, so the next block
                // picks the step's first timepoint set and ignores any remembered index.
                SelectedImageSet = null;
            }

            if (SelectedImageStep != null && SelectedImageSet == null)
            {
                SelectedImageSet = SelectedImageStep.TimepointImageSets.FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns at once when run data is already set and the menu has sub views. Otherwise it
        /// fills the sub views with the run's image steps allowed for the cartridge, then selects
        /// the configured default sub view or the first one. Errors go into LoadingError instead of
        /// being thrown.
        /// </summary>
        public override void LoadExperiment(ExperimentCompletedRunVM experimentRunVM, ExperimentMenuViewModel menuVM)
        {
            // Views are initially loaded when the menu is created.  We adjust the menu items on load to something more appropriate
            if (ExperimentRunDataVM != null && menuVM.SubViews.Any())
            {
                return;
            }

            try
            {
                MenuItemVM = menuVM;

                LoadingError = null;
                ExperimentRunDataVM = experimentRunVM;
                ExperimentVM = menuVM.ExperimentVM;
                Title = ExperimentRunDataVM.ExperimentName;

                if (menuVM != null)
                {
                    // Detaching before attaching means repeated loads leave only one handler.
                    menuVM.PropertyChanged -= MenuVM_PropertyChanged;

                    List<string> allowed_run_steps = null;
                    string default_step = null;
                    GetSubViewsAndDefaultView(out allowed_run_steps, out default_step);

                    List<SubMenuView> new_sub_views = new List<SubMenuView>();
                    foreach (ExperimentRunStepVM image_step in _experimentRunDataVM.ImageRunSteps)
                    {
                        // A null allow list lets every image step through.
                        if (allowed_run_steps == null || allowed_run_steps.FirstOrDefault(x => x == image_step.StepID) != null)
                        {
                            new_sub_views.Add(new SubMenuView() { Title = image_step.StepName, Tag = image_step.StepID });
                        }
                    }
                    // The extended step is looked up only when no step was added. It stays null on
                    // runs other than RISA20.
                    if (new_sub_views.Count == 0)
                    {
                        string extended_step = null;
                        GetExtendedSubView(out extended_step);
                        foreach (ExperimentRunStepVM image_step in _experimentRunDataVM.ImageRunSteps)
                        {
                            if (extended_step == image_step.StepID)
                            {
                                new_sub_views.Add(new SubMenuView() { Title = image_step.StepName, Tag = image_step.StepID });
                            }
                        }
                    }

                    MenuItemVM.SubViews = new_sub_views;

                    // The handler is attached after SubViews is replaced and before the default is
                    // chosen, so the SelectedSubView change notification is what selects the
                    // matching image step.
                    menuVM.PropertyChanged += MenuVM_PropertyChanged;

                    SubMenuView new_default_view = menuVM.SubViews.FirstOrDefault(x => (string)x.Tag == default_step);
                    // A default_step that matches no Tag falls back to the first sub view. With no
                    // sub views the selection is null.
                    if (new_default_view == null && menuVM.SubViews.Count > 0)
                    {
                        new_default_view = menuVM.SubViews[0];
                    }
                    menuVM.SelectedSubView = new_default_view;
                }

                IsLoaded = true;
            }
            catch (Exception e)
            {
                LoadingError = string.Format(BranoTroStrings.FailedToLoadExperiment, ExperimentRunDataVM.ExperimentName) + ": " + e.Message;
            }
        }

        /// <summary>
        /// Maps the chosen sub view back to a run step through its Tag, which holds a StepID. An
        /// unmatched tag gives a null step.
        /// </summary>
        private void MenuVM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedSubView")
            {
                // select the run step that matches the selected sub view
                SelectedImageStep = _experimentRunDataVM.ImageRunSteps.FirstOrDefault(x => x.StepID == (string)MenuItemVM.SelectedSubView?.Tag);
            }
        }

        public override string DefaultReportFileName()
        {
            if (_experimentRunDataVM == null)
            {
                return string.Empty;
            }
            // Run "RunA", menu "Images" and sub view "Scan1" give "RunA_Images_Scan1" before
            // MakeStringPathSafe. Null titles leave empty segments.
            return BranoTroEnvironment.MakeStringPathSafe(_experimentRunDataVM.ExperimentName + "_" + MenuItemVM?.Title + "_" + MenuItemVM?.SelectedSubView?.Title);
        }

        /// <summary>
        /// Records one video frame per image set. It selects each set in turn, waits a second,
        /// takes the image through getImage, pads it and appends it. The frame size comes from one
        /// padded image taken before the loop. The finally block restores the selection, busy flags
        /// and CanClose whatever the outcome.
        /// </summary>
        public async Task SaveVideoFile(string path, Func<int, BitmapSource> getImage)
        {
            ProcessRunning = true;
            ExperimentVM.VideoProcessRunning = true;

            ProcessPercentComplete = 0;
            ProcessMessage = BranoTroStrings.SavingChannelVideoLabel;
            CanClose = false;
            // Starts from the first display set, then walks upward by ImageSetIndex.
            IImageSet newSet = DisplayImageSets?.FirstOrDefault();
            int imageSetCount = DisplayImageSets.Count();

            _cancelMovieCreation = new CancellationTokenSource();
            CancelProcessingCommand.RaiseCanExecuteChanged();

            var currentSelectedImageSet = SelectedImageSet;
            bool videoCreationFailed = false;

            await Task.Delay(500);

            try
            {
                await Task.Run(() =>
                {
                    // The same padding goes into the size probe and into every frame, so each
                    // frame matches the size the video was opened with.
                    int padX = 10;
                    int padY = 30;
                    var img = getImage(VideoCaptureWidth);
                    var paddedSource = Utility.PadBitmapSource(img, padX, padY);
                    using (var videoGen = new VideoGenerator(path, (int)paddedSource.Width, (int)paddedSource.Height, VideoCaptureFPS))
                    {
                        int counter = 0;
                        while (newSet != null)
                        {
                            // Cancellation is checked once per set, so a request takes effect
                            // after the current set's wait and capture.
                            if (_cancelMovieCreation.IsCancellationRequested == true)
                            {
                                break;
                            }
                            SelectedImageSet = newSet;

                            // allow the image on screen to catch up with the selected image set
                            Thread.Sleep(1 * 1000);

                            var imgSource = getImage(VideoCaptureWidth);
                            // A null image or a failed conversion skips the frame, but the set
                            // still counts toward progress.
                            if (imgSource != null)
                            {
                                var imgWithWhitespace = Utility.PadBitmapSource(imgSource, padX, padY);
                                var img_o = Utility.BitmapSource2Bitmap(imgWithWhitespace);
                                if (img_o != null)
                                {
                                    videoGen.AddBitmap(img_o);
                                }
                            }
                            // Percent of sets done: with 4 sets, the first frame gives 1 / (4 /
                            // 100.0) = 25.
                            ProcessPercentComplete = ++counter / ((imageSetCount) / 100.0);
                            // The next set above the current index; null after the last set, which
                            // ends the loop.
                            newSet = DisplayImageSets.Where(x => x.ImageSetIndex > SelectedImageSet.ImageSetIndex).OrderBy(x => x.ImageSetIndex).FirstOrDefault();
                        }
                    }
                });
            }
            catch (Exception)
            {
                videoCreationFailed = true;
                ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_VideoCreationFailed, false);
            }
            finally
            {
                // The finally block runs after the catch as well, so the success toast is only
                // shown when the recording was neither cancelled nor failed.
                if (_cancelMovieCreation.IsCancellationRequested == true)
                {
                    ToastNotifications.ShowInfoToast(BranoTroStrings.NOTIFICATION_VideoUserCanceled, true);
                }
                else if (!videoCreationFailed)
                {
                    ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.SUCCESS_VideoCreation, path), true);
                }

                // Progress is set to 100, and the set captured before recording is selected again
                // when there was one.
                ProcessMessage = String.Empty;
                ProcessPercentComplete = 100;
                if (currentSelectedImageSet != null)
                    SelectedImageSet = currentSelectedImageSet;

                // Clearing the token source disables CancelProcessingCommand again.
                _cancelMovieCreation = null;
                CancelProcessingCommand.RaiseCanExecuteChanged();
                ProcessRunning = false;
                ExperimentVM.VideoProcessRunning = false;
                CanClose = true;
            }
        }

        public override string DefaultImageFileName()
        {
            // Returns null rather than an empty string when there is no run data or no step.
            // Otherwise it joins the experiment and step names with an underscore and makes the
            // result path safe.
            if (_experimentRunDataVM == null || _selectedImageStep == null)
            {
                return null;
            }
            return BranoTroEnvironment.MakeStringPathSafe(_experimentRunDataVM.ExperimentName + "_" + _selectedImageStep.StepName);
        }

        /// <summary>
        /// For RISA20 runs, looks up the cartridge's ExperimentScanReviewTypes and
        /// ExperimentDefaultScanReviewType in RunReview.AnalysisParameters. Any other run type or a
        /// missing parameter leaves the value null, which LoadExperiment treats as all steps
        /// allowed and no preferred default.
        /// </summary>
        private void GetSubViewsAndDefaultView(out List<string> allowed_run_steps, out string default_step)
        {
            allowed_run_steps = null;
            default_step = null;

            if (_experimentRunDataVM.ExperimentType == BranoTro.Experiment.ExperimentType.RISA20)
            {
                CartridgeConfig cartridgeDefinition = _experimentRunDataVM.ExperimentRunData?.ExperimentData?.CartridgeDefinition;
                string cartridgeType = cartridgeDefinition?.CartridgeParameterType;

                // first: list of allowed steps
                AnalysisParameterStrings allowed_run_steps_parameter = (AnalysisParameterStrings)AnalysisParameter.FindParameter(RunReview.AnalysisParameters, cartridgeType, "ExperimentScanReviewTypes");
                allowed_run_steps = allowed_run_steps_parameter?.Value;

                // second: default step to select to start off
                AnalysisParameterString default_step_parameter = (AnalysisParameterString)AnalysisParameter.FindParameter(RunReview.AnalysisParameters, cartridgeType, "ExperimentDefaultScanReviewType");
                default_step = default_step_parameter?.Value;
            }
        }

        /// <summary>
        /// Same lookup for ExperimentScanExtendedReviewType, the one step offered when the allow
        /// list matched nothing. It is null outside RISA20 runs or when the parameter is not set.
        /// </summary>
        private void GetExtendedSubView(out string extended_run_step)
        {
            extended_run_step = null;

            if (_experimentRunDataVM.ExperimentType == BranoTro.Experiment.ExperimentType.RISA20)
            {
                CartridgeConfig cartridgeDefinition = _experimentRunDataVM.ExperimentRunData?.ExperimentData?.CartridgeDefinition;
                string cartridgeType = cartridgeDefinition?.CartridgeParameterType;

                // first: extended submenu step
                AnalysisParameterString extended_run_step_parameter = (AnalysisParameterString)AnalysisParameter.FindParameter(RunReview.AnalysisParameters, cartridgeType, "ExperimentScanExtendedReviewType");
                extended_run_step = extended_run_step_parameter?.Value;
            }
        }
    }
}
