/*
 * Drives a page that compresses a batch of experiment runs and reports progress for the current
 * run and for the whole batch. On navigation it takes the run list from the navigation parameters,
 * hands the uncompressed, transferred runs to the experiment log controller and awaits it. The
 * controller's started and completed callbacks feed UpdateCompressingRun and UpdateProgress, which
 * marshal to the captured dispatcher and refresh the bound messages and percentages. IsCompressing
 * gates the Cancel and Close commands, and one cancellation token source carries a confirmed
 * cancel to both the task and the message logic.
 */
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using BranoTro.Experiment;
using Prism;
using Prism.Commands;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unity;

namespace BranoTro.UI.ViewModels.History
{
    public class HistoryCompressViewModel : BaseViewModel
    {
        private bool _isCompressing;
        private int _compressCompletePercent;
        private int _compressExperimentPercent;

        private string _compressExperimentMessage;
        private string _compressOverallMessage;

        /// <summary>
        /// Created once per instance and never replaced, so after one cancel the token stays
        /// cancelled and later progress messages show the cancelled text.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        private Task _compressionTask;

        /// <summary>
        /// Captured in the constructor from the thread that builds the view model; calls arriving
        /// on any other thread are sent back to it synchronously through Invoke.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _dispatcher;

        public DelegateCommand CancelCommand { get; private set; }
        public DelegateCommand CloseCommand { get; private set; }

        private List<ExperimentDataViewModel> _experimentVMs = new List<ExperimentDataViewModel>();

        /// <summary>
        /// Resolved from the application container when the instance is created, not injected
        /// through the constructor.
        /// </summary>
        private ExperimentLogController ExperimentLogControl =
            UnityIoC.AppContainer.Resolve<ExperimentLogController>();

        public HistoryCompressViewModel(
           IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            Title = string.Empty;
            CompressExperimentMessage = BranoTroStrings.CompressRun_CompressionPending;
            CancelButtonLabel = BranoTroStrings.CancelButtonLabel;
            CloseButtonLabel = BranoTroStrings.CloseButtonLabel;

            PageTitle = BranoTroStrings.CompressMultipleExperimentTitle;
            PageSubTitle = BranoTroStrings.CompressMultipleExperimentSubTitle;

            _cancellationTokenSource = new CancellationTokenSource();

            // Cancel is allowed only while compressing and before a cancel has been requested, so
            // a confirmed cancel disables the button; Close is allowed only when no compression is
            // running.
            CancelCommand = new DelegateCommand(Cancel, () => IsCompressing && !_cancellationTokenSource.IsCancellationRequested);
            CloseCommand = new DelegateCommand(Close, () => !IsCompressing);

            LCLog.Debug("HistoryCompressViewModel created");
        }

        public string PageTitle { get; }
        public string PageSubTitle { get; set; }
        public string CancelButtonLabel { get; }
        public string CloseButtonLabel { get; }

        public string CompressOverallMessage
        {
            get => _compressOverallMessage;
            set
            {
                _compressOverallMessage = value;
                OnPropertyChanged(nameof(CompressOverallMessage));
            }
        }

        public string CompressExperimentMessage
        {
            get => _compressExperimentMessage;
            set
            {
                _compressExperimentMessage = value;
                OnPropertyChanged(nameof(CompressExperimentMessage));
            }
        }

        public bool IsCompressing
        {
            get => _isCompressing;
            set
            {
                _isCompressing = value;
                OnPropertyChanged(nameof(IsCompressing));

                // Raising these after every change makes bound buttons re-query their CanExecute
                // conditions, which both depend on this flag.
                CancelCommand.RaiseCanExecuteChanged();
                CloseCommand.RaiseCanExecuteChanged();
            }
        }

        public int CompressionCompletePercent
        {
            get => _compressCompletePercent;
            set
            {
                _compressCompletePercent = value;
                OnPropertyChanged(nameof(CompressionCompletePercent));
            }
        }
        public int CompressionExperimentPercent
        {
            get => _compressExperimentPercent;
            set
            {
                _compressExperimentPercent = value;
                OnPropertyChanged(nameof(CompressionExperimentPercent));
            }
        }

        public override async void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (navigationContext.Parameters != null)
            {
                // The parameter is read with an as cast, so only a List<ExperimentDataViewModel>
                // is taken as the run list.
                var compressExperimentsObject = navigationContext.Parameters["CompressExperiments"];
                if (compressExperimentsObject != null)
                {
                    _experimentVMs = compressExperimentsObject as List<ExperimentDataViewModel>;
                }
            }

            // Resetting with no current run clears the per-run percent and sets the pending or
            // complete message before any work starts.
            UpdateCompressingRun(null);

            if (_experimentVMs is null || !_experimentVMs.Any())
            {
                return;
            }

            // Only runs not yet compressed whose log has a transferred time are sent; already
            // compressed runs still count toward the overall totals.
            List<ExperimentDataViewModel> uncompressedRuns =
                _experimentVMs.Where(x => !x.IsCompressed && x.ExperimentLog?.TransferredTime != null).ToList();

            // The first callback reports the run being started with its percent; the second only
            // recomputes overall progress from the IsCompressed flags.
            _compressionTask = ExperimentLogControl
                .CompressExperiments(uncompressedRuns.Select(x => x.ExperimentLogQueue),
                    show_notice: true,
                    _cancellationTokenSource.Token,
                    startedRun => UpdateCompressingRun(startedRun),
                    completedRun => UpdateProgress());

            await _compressionTask;

            // The error flag is set when any run is still uncompressed and no cancel was
            // requested, which also covers runs skipped by the filter above; after a cancel the
            // cancelled message is shown instead.
            UpdateCompressingRun(null,
                _experimentVMs.Where(x => !x.IsCompressed).ToList().Count > 0 && !_cancellationTokenSource.Token.IsCancellationRequested);
        }

        /// <summary>
        /// A null runProgress means no run is active, so it clears the flag and the per-run
        /// percent; otherwise Item1 names the run and Item2 is its percent. Both paths end by
        /// refreshing overall progress.
        /// </summary>
        private void UpdateCompressingRun(Tuple<IExperimentRunLogQueueItem, int> runProgress, bool errored = false)
        {
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.Invoke(new Action(() => UpdateCompressingRun(runProgress, errored)));
                return;
            }

            if (runProgress is null)
            {
                IsCompressing = false;

                int numberCompressed = _experimentVMs.Count(x => x.IsCompressed);

                CompressionExperimentPercent = 0;

                // Any run still uncompressed keeps the pending message; otherwise it reports how
                // many were compressed.
                if (_experimentVMs.Count(x => !x.IsCompressed) > 0)
                {
                    CompressExperimentMessage = BranoTroStrings.CompressRun_CompressionPending;
                }
                else
                {
                    CompressExperimentMessage = string.Format(BranoTroStrings.CompressRun_CompressionComplete, numberCompressed);
                }
            }
            else
            {
                // Null-conditional access lets a missing queue item or log item format as an empty
                // name.
                CompressExperimentMessage = string.Format(BranoTroStrings.CompressRun_ProgressMessage,
                    runProgress.Item1?.ExperimentRunLogItem?.ExperimentName);

                CompressionExperimentPercent = runProgress.Item2;

                IsCompressing = true;
            }

            UpdateProgress(errored);
        }

        /// <summary>
        /// The message is chosen in order: error first, then cancellation, then all compressed,
        /// else a compressed-of-total count.
        /// </summary>
        private void UpdateProgress(bool errored = false)
        {
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.Invoke(new Action(() => UpdateProgress(errored)));
                return;
            }

            // With no runs it shows zero of zero and returns before the percent, which would
            // divide by a zero count.
            if (_experimentVMs is null || !_experimentVMs.Any())
            {
                CompressionCompletePercent = 0;
                CompressOverallMessage = string.Format(BranoTroStrings.CompressRun_OverallProgressMessage,
                        0,
                        0);
                return;
            }

            int numberCompressed = _experimentVMs.Count(x => x.IsCompressed);
            int remainingRuns = _experimentVMs.Count(x => !x.IsCompressed);
            // Counts above one use the plural ManyRuns text; zero and one use OneOrLessRun.
            string completedMessage = numberCompressed > 1 ? string.Format(BranoTroStrings.ManyRuns, numberCompressed) :
                string.Format(BranoTroStrings.OneOrLessRun, numberCompressed);

            string remainingMessage = remainingRuns > 1 ? string.Format(BranoTroStrings.ManyRuns, remainingRuns) :
              string.Format(BranoTroStrings.OneOrLessRun, remainingRuns);

            if (errored)
            {
                CompressOverallMessage = string.Format(BranoTroStrings.CompressRun_Errored,
                        completedMessage,
                        remainingMessage);
            }
            else if (_cancellationTokenSource.IsCancellationRequested)
            {
                CompressOverallMessage = string.Format(BranoTroStrings.CompressRun_Cancelled,
                        completedMessage,
                        remainingMessage);
            }
            else if (_experimentVMs.All(x => x.IsCompressed))
            {
                CompressOverallMessage = string.Format(BranoTroStrings.CompressRun_CompressionComplete,
                    completedMessage);
            }
            else
            {
                CompressOverallMessage = string.Format(BranoTroStrings.CompressRun_OverallProgressMessage,
                    _experimentVMs.Count(x => x.IsCompressed),
                    _experimentVMs.Count());
            }

            // Float division before scaling, then truncation: 3 of 4 compressed gives 75, 1 of 3
            // gives 33.
            CompressionCompletePercent = (int)(((float)_experimentVMs.Count(x => x.IsCompressed) / (float)_experimentVMs.Count()) * 100.0f);
        }

        private void Close()
        {
            // Closing removes every view from the settings region.
            RegionManager.Regions[RegionNames.SettingsRegion].RemoveAll();
        }

        private void Cancel()
        {
            // Only a confirmed OK requests cancellation; the token was passed to the compression
            // task, and the cancelled message appears on the next progress update.
            if (BranoTroMessageBoxes.ShowMessageBoxOKCancel(DialogService,
                    messageBoxMessage: BranoTroStrings.CompressRun_ConfirmCancel,
                    caption: BranoTroStrings.CompressMultipleExperimentTitle,
                    okText: BranoTroStrings.YesButtonLabel,
                    cancelText: BranoTroStrings.NoButtonLabel) != ButtonResult.OK)
            {
                return;
            }

            _cancellationTokenSource.Cancel();
        }
    }
}
