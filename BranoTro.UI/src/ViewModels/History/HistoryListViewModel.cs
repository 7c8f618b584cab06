/*
 * Backs a history screen of completed experiment runs. It turns the experiment log controller's
 * history items into item view models, filters them by text and a whole-day date range, and shows
 * them 20 at a time through a PagedCollectionView. A rebuild flows UpdateExperimentVMs →
 * ExperimentVMs setter → UpdateFilteredExperiments → a new paged view → UpdatePageIndex, which
 * sets the counters that the pagination strings read. A log-changed event starts the rebuild on
 * the UI dispatcher. Delete, compress, export and open commands check toasts, guards and
 * confirmation boxes before passing work to the log controller, region navigation or the shell.
 * Each item's IsSelected is carried across rebuilds by experiment ID.
 */
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.CntControl;
using BranoTro.Experiment;
using Ookii.Dialogs.Wpf;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using Unity;

using static BranoTro.Common.UI.BranoTroMessageBoxes;
using static BranoTro.Common.UI.ToastNotifications;

namespace BranoTro.UI.ViewModels.History
{
    public class HistoryListViewModel : BaseViewModel
    {
        /// <summary>
        /// Resolved when the field is initialised, so it exists before the constructor body runs.
        /// It supplies the history items, the run counts and CanCompress, and it takes delete and
        /// download requests.
        /// </summary>
        private ExperimentLogController ExperimentLogControl = UnityIoC.AppContainer.Resolve<ExperimentLogController>();

        /// <summary>
        /// private backing variable for StorageCapacityPercent
        /// </summary>
        private string _storageCapacityPercentRemainingText;

        /// <summary>
        /// Used only by OpenExperiment, to load an experiment file from disk before navigating to
        /// the detail view.
        /// </summary>
        private IExperimentProvider _provider;

        /// <summary>
        /// Experiments
        /// </summary>
        private List<ExperimentDataViewModel> _experimentVMs = [];

        /// <summary>
        /// Filtered experiments
        /// </summary>
        private List<ExperimentDataViewModel> _filteredExperimentVMs = [];

        /// <summary>
        /// Paged Experiments used for display.
        /// </summary>
        private PagedCollectionView _pagedExperimentVMs;

        /// <summary>
        /// Whether the advanced search panel is open. ShowAdvanceSearchCommand is disabled while
        /// this is true.
        /// </summary>
        private bool _showRunSearch;
        /// <summary>
        /// Set by ApplyRunFilter and reset by ShowAdvanceSearch and CloseRunFilter. CloseRunFilter
        /// reads it to skip the rebuild when no search was applied since the panel opened.
        /// ClearFilter leaves it unchanged.
        /// </summary>
        private bool _searchPerformed;

        /// <summary>
        /// Items per page. MaxPages, the paged view's PageSize and the range text all read this one
        /// field, so changing it keeps them consistent.
        /// </summary>
        private int _pageSize = 20;
        /// <summary>
        /// Set only by UpdateFilteredExperiments. It is 0 when the filter matches nothing, so the
        /// next-page check CurrentPage &lt; MaxPages is false.
        /// </summary>
        private int _maxPages;
        private int _currentPage = 1;
        /// <summary>
        /// One-based position of the first item on the current page, for example 41 on the third
        /// page with 20 per page.
        /// </summary>
        private int _currentPageItemNumber = 1;
        private int _totalItemNumber;

        /// <summary>
        /// Gets or sets property <see cref="CanDelete" />
        /// </summary>
        public bool CanDelete { get; set; } = true;

        /// <summary>
        /// Gets or sets property <see cref="CanExport" />
        /// </summary>
        public bool CanExport { get; set; } = true;

        /// <summary>
        /// Search inputs are only read by UpdateFilteredExperiments. Editing them changes nothing
        /// on screen until a search, clear or close command runs.
        /// </summary>
        private string _runFilter;
        private DateTime? _runFilterDateStart;
        private DateTime? _runFilterDateEnd;

        /// <summary>
        /// Command to compress selected runs
        /// </summary>
        public DelegateCommand CompressCommand { get; private set; }

        /// <summary>
        /// Command to delete selected runs
        /// </summary>
        public DelegateCommand DeleteCommand { get; private set; }

        /// <summary>
        /// Export selected runs
        /// </summary>
        public DelegateCommand ExportSelectionCommand { get; private set; }

        /// <summary>
        /// Open advance search
        /// </summary>
        public DelegateCommand ShowAdvanceSearchCommand { get; private set; }

        /// <summary>
        /// Close advance search
        /// </summary>
        public DelegateCommand CloseFilterCommand { get; private set; }

        /// <summary>
        /// Clear filter
        /// </summary>
        public DelegateCommand ClearFilterCommand { get; private set; }

        /// <summary>
        /// Search using filter text
        /// </summary>
        public DelegateCommand SearchFilterCommand { get; private set; }

        /// <summary>
        /// Move to next page in experiment display
        /// </summary>
        public DelegateCommand NextPageCommand { get; private set; }

        /// <summary>
        /// Move to previous page in experiment display
        /// </summary>
        public DelegateCommand PreviousPageCommand { get; private set; }

        /// <summary>
        /// Open selected experiment
        /// </summary>
        public DelegateCommand<ExperimentDataViewModel> OpenExperimentCommand { get; private set; }

        /// <summary>
        /// Open the run explorer for a selected experiment
        /// </summary>
        public DelegateCommand<ExperimentDataViewModel> OpenExperimentFolderCommand { get; private set; }

        /// <summary>
        /// StorageCapacityPercent text access and change property change notification event trigger.
        /// </summary>
        public string StorageCapacityPercentRemainingText
        {
            get => _storageCapacityPercentRemainingText;
            set
            {
                _storageCapacityPercentRemainingText = value;
                OnPropertyChanged(nameof(StorageCapacityPercentRemainingText));
            }
        }

        /// <summary>
        /// ExperimentVMs text access and change property change notification event trigger.
        /// </summary>
        public List<ExperimentDataViewModel> ExperimentVMs
        {
            get => _experimentVMs;
            set
            {
                // Replacing the list re-runs the current filter on the new items, so an active
                // search stays applied after a log refresh.
                _experimentVMs = value;
                UpdateFilteredExperiments();
                OnPropertyChanged(nameof(ExperimentVMs));
                OnPropertyChanged(nameof(AnyExperiment));
                OnPropertyChanged(nameof(ShowRunSearchButton));
                // The advanced search button depends on whether the list has items, so its command
                // must be re-queried. This is why the constructor creates the commands before the
                // first load.
                ShowAdvanceSearchCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// FilteredExperimentVMs text access and change property change notification event trigger.
        /// </summary>
        public List<ExperimentDataViewModel> FilteredExperimentVMs
        {
            get => _filteredExperimentVMs;
            set
            {
                // Only replaces the list and raises notifications. The paged view over it is
                // rebuilt by UpdateFilteredExperiments, which assigns this property first.
                _filteredExperimentVMs = value;
                OnPropertyChanged(nameof(FilteredExperimentVMs));
                OnPropertyChanged(nameof(AnyExperiment));
                OnPropertyChanged(nameof(ShowNoFilteredExperimentResult));
            }
        }

        /// <summary>
        /// PagedExperimentVMs access and change property change notification event trigger.
        /// </summary>
        public PagedCollectionView PagedExperimentVMs
        {
            get => _pagedExperimentVMs;
            private set
            {
                _pagedExperimentVMs = value;
                OnPropertyChanged(nameof(PagedExperimentVMs));
            }
        }

        /// <summary>
        /// Every page move on the current view recomputes the one-based page, the first item number
        /// and the total.
        /// </summary>
        private void PagedExperimentVMs_PageChanged(object sender, EventArgs e) => UpdatePageIndex();

        /// <summary>
        /// Show the advance search UI
        /// </summary>
        public bool ShowRunSearch
        {
            get => _showRunSearch;
            set
            {
                _showRunSearch = value;
                OnPropertyChanged(nameof(ShowRunSearch));
                // EnableAdvanceSearchButton includes !ShowRunSearch, so opening or closing the
                // panel changes whether the command can run.
                ShowAdvanceSearchCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// True, if there's any experiment to search in
        /// </summary>
        public bool ShowRunSearchButton => _experimentVMs?.Count > 0;

        /// <summary>
        /// True, if there's any experiment to search in and the search is hidden
        /// </summary>
        public bool EnableAdvanceSearchButton => ShowRunSearchButton && !ShowRunSearch;

        /// <summary>
        /// Give the max pages currently available
        /// </summary>
        public int MaxPages
        {
            get => _maxPages;
            set
            {
                _maxPages = value;
                OnPropertyChanged(nameof(MaxPages));
            }
        }

        /// <summary>
        /// Current string for pagination. 1-20 of 256
        /// </summary>
        public string CurrentPaginationString1
        {
            get
            {
                // Example with 20 per page and 45 items: CurrentPageItemNumber 21 gives "21 - 40",
                // and 41 gives Min(45, 60), so "41 - 45". With no items it shows just "0".
                if (TotalItemNumber > 0)
                {
                    return string.Format("{0} - {1}", CurrentPageItemNumber, Math.Min(TotalItemNumber, CurrentPageItemNumber + _pageSize - 1));
                }
                else
                {
                    return "0";
                }
            }
        }

        public string CurrentPaginationString2
        {
            get
            {
                if (TotalItemNumber > 0)
                {
                    // Second half of the pagination label, for example "of 45".
                    return string.Format("of {0}", TotalItemNumber);
                }
                else
                {
                    return "of 0";
                }
            }
        }

        /// <summary>
        /// Current page of the history
        /// </summary>
        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                _currentPage = value;
                OnPropertyChanged(nameof(CurrentPage));
                // Next and previous depend on CurrentPage, so both commands are re-queried here.
                // UpdatePageIndex sets the item number and total before this property, so the
                // string notifications below see the new values.
                NextPageCommand.RaiseCanExecuteChanged();
                PreviousPageCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(CurrentPaginationString1));
                OnPropertyChanged(nameof(CurrentPaginationString2));
            }
        }

        /// <summary>
        /// Current item number of the history
        /// </summary>
        public int CurrentPageItemNumber
        {
            get => _currentPageItemNumber;
            set
            {
                _currentPageItemNumber = value;
                OnPropertyChanged(nameof(CurrentPageItemNumber));
            }
        }

        /// <summary>
        /// Total item numbers of current experiment filter
        /// </summary>
        public int TotalItemNumber
        {
            get => _totalItemNumber;
            set
            {
                _totalItemNumber = value;
                OnPropertyChanged(nameof(TotalItemNumber));
            }
        }

        /// <summary>
        /// Current run to search for
        /// </summary>
        public string RunFilter
        {
            get => _runFilter;
            set
            {
                _runFilter = value;
                OnPropertyChanged(nameof(RunFilter));
            }
        }

        /// <summary>
        /// The start date to search for. Local time.
        /// </summary>
        public DateTime? RunFilterDateStart
        {
            get => _runFilterDateStart;
            set
            {
                _runFilterDateStart = value;
                OnPropertyChanged(nameof(RunFilterDateStart));
            }
        }

        /// <summary>
        /// The end date to search for. Local time.
        /// Adds the end date selected before applying the filter
        /// </summary>
        public DateTime? RunFilterDateEnd
        {
            get => _runFilterDateEnd;
            set
            {
                _runFilterDateEnd = value;
                OnPropertyChanged(nameof(RunFilterDateEnd));
            }
        }

        /// <summary>
        /// Apply the run filter
        /// </summary>
        public void ApplyRunFilter()
        {
            // Clears the selection on the full list, not just the matches. Delete and Export act
            // on selected items in _experimentVMs, so without this, runs hidden by the new filter
            // could still be deleted or exported.
            _experimentVMs?.ForEach(x => x.IsSelected = false);
            UpdateFilteredExperiments();
            _searchPerformed = true;
        }

        /// <summary>
        /// Clear the filter and show the full history
        /// </summary>
        public void ClearFilter()
        {
            // Resets the inputs and shows the whole list again. The panel stays open and the
            // selection is left as it is.
            RunFilter = string.Empty;
            RunFilterDateEnd = null;
            RunFilterDateStart = null;
            UpdateFilteredExperiments();
        }

        /// <summary>
        /// Close the advance search
        /// </summary>
        public void CloseRunFilter()
        {
            //Clear search properties
            RunFilter = string.Empty;
            RunFilterDateEnd = null;
            RunFilterDateStart = null;

            // reload the full list if a search was performed
            if (_searchPerformed)
            {
                // With no search applied since opening, the displayed list already reflects the
                // empty inputs, so the rebuild is skipped.
                UpdateFilteredExperiments();
            }
            _searchPerformed = false;
            ShowRunSearch = false;
        }

        /// <summary>
        /// True, if there is at least one experiment available
        /// </summary>
        public bool AnyExperiment
        {
            get
            {
                // Reads the full history, not the filtered list.
                return ExperimentVMs != null && ExperimentVMs.Count > 0;
            }
        }

        public bool ShowNoFilteredExperimentResult
        {
            // True when the history has runs but the current filter matches none. For example, 30
            // runs and a search text matching none of them.
            get { return (FilteredExperimentVMs == null || FilteredExperimentVMs.Count == 0) && AnyExperiment; }
        }

        /// <summary>
        /// HistoryListViewModel constructor.  Subscribes to several events.
        /// </summary>
        public HistoryListViewModel(IRegionManager regionManager, IDialogService dialogService, IExperimentProvider provider) : base(regionManager, dialogService)
        {
               _provider = provider;
            LCLog.Debug("HistoryListViewModel created");
            Title = Common.Strings.Properties.BranoTroStrings.RunHistoryNavigationTab;
            // Starts with a view over the empty list so bindings and the -= in
            // UpdateFilteredExperiments have an instance. The first rebuild replaces it.
            PagedExperimentVMs = new PagedCollectionView(FilteredExperimentVMs);
            PagedExperimentVMs.PageChanged += PagedExperimentVMs_PageChanged;
            StorageCapacityPercentRemainingText = "";
            // Commands are created before UpdateExperimentVMs runs, because the property setters
            // it reaches call RaiseCanExecuteChanged on them.
            CompressCommand = new DelegateCommand(Compress, () => CanCompress);
            DeleteCommand = new DelegateCommand(Delete, () => CanDelete);
            ExportSelectionCommand = new DelegateCommand(Export, () => CanExport);
            ShowAdvanceSearchCommand = new DelegateCommand(ShowAdvanceSearch, () => EnableAdvanceSearchButton);
            CloseFilterCommand = new DelegateCommand(CloseRunFilter);
            ClearFilterCommand = new DelegateCommand(ClearFilter);
            SearchFilterCommand = new DelegateCommand(ApplyRunFilter);
            OpenExperimentCommand = new DelegateCommand<ExperimentDataViewModel>(OpenExperiment);
            OpenExperimentFolderCommand = new DelegateCommand<ExperimentDataViewModel>(OpenExperimentFolder);
            // Moving the page raises PageChanged, then UpdatePageIndex, then the CurrentPage
            // setter, which re-queries both paging commands. Example: 3 pages on page 3 disables
            // next, and page 1 disables previous.
            NextPageCommand = new DelegateCommand(() => { PagedExperimentVMs.MoveToNextPage(); }, () => CurrentPage < MaxPages);
            PreviousPageCommand = new DelegateCommand(() => { PagedExperimentVMs.MoveToPreviousPage(); }, () => CurrentPage > 1);
            // Later changes to the experiment log rebuild the list through
            // ExperimentLogCollectionChanged.
            EventAggregator.GetEvent<DataModel.Event.ExperimentLogChangedEvent>().Subscribe(ExperimentLogCollectionChanged);

            // Async void, so the constructor returns while the item view models are still being
            // built. The list stays empty until the awaited work finishes.
            UpdateExperimentVMs();
        }

        /// <summary>
        /// Called when the view is navigated to.
        /// </summary>
        /// <param name="navigationContext"></param>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Does nothing beyond the base call. The list is kept current by the log-changed
            // event, not reloaded on each navigation.
            base.OnNavigatedTo(navigationContext);
        }

        private void UpdatePageIndex()
        {
            // PageIndex is zero-based. PageIndex 2 with 20 per page gives first item 41 and
            // CurrentPage 3.
            CurrentPageItemNumber = _pageSize * PagedExperimentVMs.PageIndex + 1;
            TotalItemNumber = PagedExperimentVMs.ItemCount;
            CurrentPage = PagedExperimentVMs.PageIndex + 1;
        }

        /// <summary>
        /// Called when the experiment log has changed.  Updates the experiments list.
        /// </summary>
        /// <param name="changed">Didn't use this parameter.</param>
        private void ExperimentLogCollectionChanged(bool changed)
        {
            // The log event may be published off the UI thread. Invoke runs the rebuild on the
            // dispatcher, because the property setters and collections here are bound to the view.
            if (!UIDispatcher.CheckAccess())
            {
                UIDispatcher.Invoke(new Action(() => { UpdateExperimentVMs(); }));
            }
            else
            {
                // The bool argument is ignored. Every notification triggers a full rebuild.
                UpdateExperimentVMs();
            }
        }

        /// <summary>
        /// Updates the currently displayed experiments
        /// </summary>
        private void UpdateFilteredExperiments()
        {
            DateTimeOffset? startDay = default;
            if (_runFilterDateStart.HasValue)
            {
                // Only the calendar date of the picked value is kept, at midnight with the
                // machine's current UTC offset. This makes the start bound inclusive of the whole
                // day.
                startDay = new DateTimeOffset(_runFilterDateStart.Value.Year, _runFilterDateStart.Value.Month, _runFilterDateStart.Value.Day, 0, 0, 0, DateTimeOffset.Now.Offset);
            }
            DateTimeOffset? endDay = default;
            if (_runFilterDateEnd.HasValue)
            {
                // The end bound is 23:59:59 of the picked day. Choosing the same day for start and
                // end keeps runs completed at any time that day.
                endDay = new DateTimeOffset(_runFilterDateEnd.Value.Year, _runFilterDateEnd.Value.Month, _runFilterDateEnd.Value.Day, 23, 59, 59, DateTimeOffset.Now.Offset);
            }

            IEnumerable<ExperimentDataViewModel> vms = _experimentVMs;
            // Leading and trailing spaces are ignored. A null, empty or whitespace-only search
            // adds no text condition.
            string search_str = _runFilter?.Trim();

            if (!string.IsNullOrWhiteSpace(search_str))
            {
                vms = vms.Where(x => x.ContainsFilterText(search_str));
            }
            // Each bound is optional. Leaving a date empty leaves that side of the range open, and
            // any present conditions combine with AND.
            if (startDay.HasValue && startDay > DateTimeOffset.MinValue)
            {
                vms = vms.Where(x => x.CompletedTime >= startDay.Value);
            }
            if (endDay.HasValue && endDay > DateTimeOffset.MinValue)
            {
                vms = vms.Where(x => x.CompletedTime <= endDay.Value);
            }

            // The Where chain is lazy, so each Count() and the spread below run the filters again.
            // Example: 45 matches give 45/20 = 2.25, rounded up to 3 pages. 40 give 2 pages, and 0
            // give 0.
            MaxPages = (int)Math.Ceiling((float)vms.Count() / _pageSize);
            TotalItemNumber = vms.Count();

            FilteredExperimentVMs = [.. vms];

            // Detached so the discarded view can no longer call UpdatePageIndex with its stale
            // index and count.
            PagedExperimentVMs.PageChanged -= PagedExperimentVMs_PageChanged;
            // A new paged view is built over the fresh list instead of refreshing the old one,
            // because the old view wraps the previous list instance. PageSize must be set here or
            // paging falls back to the view's default size while MaxPages still assumes
            // _pageSize.
            PagedExperimentVMs = new PagedCollectionView(FilteredExperimentVMs) { PageSize = _pageSize };
            PagedExperimentVMs.PageChanged += PagedExperimentVMs_PageChanged;
            PagedExperimentVMs.Refresh();

            // Called directly rather than waiting for PageChanged, so the counters, page number
            // and command states match the new view after every rebuild.
            UpdatePageIndex();
        }

        /// <summary>
        /// Update the experiments from the experiment log.
        /// </summary>
        private async void UpdateExperimentVMs()
        {
            // Remember existing experiment selection.
            List<Guid> existingSelected = _experimentVMs.Where(x => x.IsSelected).Select(x => x.ExperimentID).ToList();

            // Filled on a worker thread inside Task.Run and read only after the await, once it is
            // complete.
            List<ExperimentDataViewModel> vms = [];
            await Task.Run(() =>
            {
                // Newest completed runs come first. Paging and the date filter both work on this
                // order.
                foreach (IExperimentRunLogQueueItem item in ExperimentLogControl.HistoryExperimentLogQueueItems.OrderByDescending(x => x.ExperimentRunLogItem.CompletedTime))
                {
                    ExperimentDataViewModel vm = new(RegionManager, DialogService, item);
                    // Restores a checked state the user set before the rebuild, matched by
                    // ExperimentID. Runs that were removed from the log simply drop out.
                    vm.IsSelected = existingSelected.Contains(vm.ExperimentID);
                    vms.Add(vm);
                }
            });

            // The summary text uses one format when RemainingExperimentCount is positive and
            // another when it is zero or less. Both include the total history count.
            int totalCount = ExperimentLogControl.HistoryExperimentLogQueueItems.Count;
            if (ExperimentLogControl.RemainingExperimentCount > 0)
            {
                StorageCapacityPercentRemainingText = string.Format(Common.Strings.Properties.BranoTroStrings.TotalRunsAndNewRuns, totalCount, ExperimentLogControl.RemainingExperimentCount);
            }
            else
            {
                StorageCapacityPercentRemainingText = string.Format(Common.Strings.Properties.BranoTroStrings.TotalRunsAndNoNewRun, totalCount);
            }
            // After the await the method is back on the dispatcher's context, so the setter's
            // filtering, paging and notifications happen on the UI thread.
            ExperimentVMs = vms;
            // Restored selections can change the tri-state header box, which is computed rather
            // than stored.
            OnPropertyChanged(nameof(AllSelected));
            // CanCompress reads the controller's items directly, so it is re-evaluated after each
            // reload.
            CompressCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(CanCompress));
        }

        /// <summary>
        /// True, if there is at least one experiment in the list that can be compressed.
        /// </summary>
        public bool CanCompress => ExperimentLogControl.HistoryExperimentLogQueueItems.Any(x => x.ExperimentRunLogItem?.IsCompressed == false && x.ExperimentRunLogItem?.TransferredTime != null);

        /// <summary>
        /// Called when experiment selection changes so the select all experiments check box can be updated
        /// </summary>
        public void UpdateExperimentSelection()
        {
            // Only re-raises the AllSelected notification so the header checkbox recomputes from
            // the items.
            OnPropertyChanged(nameof(AllSelected));
        }

        /// <summary>
        /// All experiment check box status (checked or unchecked), which also toggles the experiment checkboxes.
        /// </summary>
        public bool? AllSelected
        {
            get
            {
                // Only the filtered list counts, so selected runs hidden by the filter do not
                // affect the header box.
                int numSelected = _filteredExperimentVMs.Count(item => item.IsSelected);
                // All filtered items selected gives true. Some gives null, the indeterminate
                // state. None, or an empty list, gives false. Example: 2 of 5 selected gives null.
                if (numSelected == _filteredExperimentVMs.Count && numSelected > 0)
                {
                    return true;
                }
                if (numSelected > 0)
                {
                    return null;
                }
                return false;
            }
            set
            {
                // The incoming value is ignored. If any filtered item is unchecked, every filtered
                // item is checked. Otherwise all are unchecked. Example: 3 of 5 checked makes all
                // 5 checked, and the next click clears them.
                bool toggle = _filteredExperimentVMs.Any(item => item.IsSelected == false);
                foreach (ExperimentDataViewModel item in _filteredExperimentVMs.Where(item => item.IsSelected != toggle))
                {
                    item.IsSelected = toggle;
                }
            }
        }

        /// <summary>
        /// Deletes the selected experiments after the user confirms.
        /// </summary>
        private async void Delete()
        {
            // Counts selected runs across the full list, including any hidden by the current
            // filter.
            int totalExperimentCount = _experimentVMs.Count(x => x.IsSelected);
            if (totalExperimentCount < 1)
            {
                ShowInfoToast(Common.Strings.Properties.BranoTroStrings.NOTIFICATION_NoExperiment);
                return;
            }

            string fileNames = "\n\n";
            int count = 0;
            int maxCount = 10;
            // At most 10 names are listed. count increments for every selected run, so with 13
            // selected the first 10 names are added and "..." follows.
            foreach (var exp in _experimentVMs)
            {
                if (exp.IsSelected)
                {
                    if (count++ < maxCount)
                    {
                        fileNames += exp.Name + "\n";
                    }
                }
            }
            if (totalExperimentCount > maxCount)
            {
                fileNames += "...";
            }
            // Singular or plural title and text. The plural text carries the selected count.
            string dialogTitle = totalExperimentCount > 1 ? Common.Strings.Properties.BranoTroStrings.DeleteMultipleExperimentTitle : Common.Strings.Properties.BranoTroStrings.DeleteExperimentTitle;
            string dialogText = totalExperimentCount > 1 ? string.Format(Common.Strings.Properties.BranoTroStrings.DeleteMultipleExperimentText, totalExperimentCount) : Common.Strings.Properties.BranoTroStrings.DeleteExperimentText;
            dialogText += fileNames;
            // Only OK continues. No or closing the box leaves every run untouched.
            if (ShowMessageBoxOKCancel(DialogService, dialogText, dialogTitle, Common.Strings.Properties.BranoTroStrings.YesButtonLabel, Common.Strings.Properties.BranoTroStrings.NoButtonLabel) != ButtonResult.OK)
            {
                return;
            }

            // Materialised after confirmation, so the set passed to the controller is fixed, even
            // if a log-changed rebuild replaces _experimentVMs during the await.
            var selectedVms = _experimentVMs.Where(x => x.IsSelected).ToList();
            await ExperimentLogControl.DeleteExperiments(selectedVms.Select(x => x.ExperimentLogQueue), show_notice: true);
        }

        /// <summary>
        /// Compresses all runs selected
        /// </summary>
        private void Compress()
        {
            // Counts every uncompressed, transferred run in the full list, whether selected or
            // not. The same condition picks the runs passed on below.
            int totalExperimentCount = _experimentVMs.Where(x => x.IsCompressed == false && x.ExperimentLog?.TransferredTime != null).ToList().Count;
            if (totalExperimentCount < 1)
            {
                ShowInfoToast(Common.Strings.Properties.BranoTroStrings.NoUncompressedExperimentText);
                return;
            }
            CentralControl cc = UnityIoC.AppContainer.Resolve<CentralControl>();
            ExperimentLogController logController = UnityIoC.AppContainer.Resolve<ExperimentLogController>();
            // Compression is refused while any instrument is running an experiment. The next check
            // also refuses it while the log is busy, a file transfer runs or a deletion is in
            // progress. Each refusal is a toast with no dialog.
            if (cc.AnyInstrumentRunningExperiment())
            {
                ShowInfoToast(Common.Strings.Properties.BranoTroStrings.CannotCompressWhileRun);
                return;
            }
            if (logController.ExperimentLogBusy || cc.AnyInstrumentFileTransferRunning || logController.DeleteFilesInProgress)
            {
                ShowInfoToast(Common.Strings.Properties.BranoTroStrings.CannotCompressWhileTransfers);
                return;
            }

            // Plural wording includes the count. A single run uses fixed text.
            string dialogTitle = totalExperimentCount > 1 ? Common.Strings.Properties.BranoTroStrings.CompressMultipleExperimentTitle : Common.Strings.Properties.BranoTroStrings.CompressOneExperimentTitle;
            string dialogText = Common.Strings.Properties.BranoTroStrings.CompressOneExperimentText;
            if (totalExperimentCount > 1)
            {
                dialogText = string.Format(Common.Strings.Properties.BranoTroStrings.CompressMultipleExperimentText, totalExperimentCount);
            }

            if (ShowMessageBoxOKCancel(DialogService, dialogText, dialogTitle, Common.Strings.Properties.BranoTroStrings.YesButtonLabel, Common.Strings.Properties.BranoTroStrings.NoButtonLabel) != ButtonResult.OK)
            {
                return;
            }

            LCLog.Info("Compress experiments");
            NavigationParameters parameters = new();
            // The view models are handed under the key "CompressExperiments" to
            // HistoryCompressView in SettingsRegion. That view is navigated to here, and nothing
            // is compressed in this method.
            parameters.Add("CompressExperiments", _experimentVMs.Where(x => x.IsCompressed == false && x.ExperimentLog?.TransferredTime != null).ToList());
            RegionManager.RequestNavigate("SettingsRegion", "HistoryCompressView", parameters);
        }

        /// <summary>
        /// Downloads all selected experiment runs
        /// </summary>
        private void Export()
        {
            // Requires at least one selected run in the full list before the folder picker opens.
            if (!_experimentVMs.Any(x => x.IsSelected))
            {
                ShowInfoToast(Common.Strings.Properties.BranoTroStrings.NOTIFICATION_NoExperiment);
                return;
            }
            try
            {
                VistaFolderBrowserDialog folderDialog = new()
                {
                    UseDescriptionForTitle = true,
                    Description = Common.Strings.Properties.BranoTroStrings.SelectDownloadFolderTitle
                };

                bool? result = folderDialog.ShowDialog();
                string selectedPath = "";
                // Three outcomes: OK with a path continues, OK with a blank path logs and warns,
                // and cancelling returns silently.
                if (result == true && !string.IsNullOrWhiteSpace(folderDialog.SelectedPath))
                {
                    selectedPath = folderDialog.SelectedPath;
                }
                else if (result == true && string.IsNullOrWhiteSpace(folderDialog.SelectedPath))
                {
                    LCLog.Error("Folder Selection return empty string.");
                    ShowWarningToast(Common.Strings.Properties.BranoTroStrings.NOTIFICATION_FolderSelectionError);
                    return;
                }
                else
                {
                    return;
                }
                long totalSize = 0;

                // Every selected run's folder must exist. The first missing one stops the export
                // before any download is queued. Otherwise the folder sizes are summed in bytes.
                foreach (var experiment in _experimentVMs.Where(x => x.IsSelected))
                {
                    if (!Directory.Exists(experiment.ExperimentLog.ExperimentFullFolderPath))
                    {
                        ShowErrorToast(experiment.ExperimentLog.ExperimentName + ": " + Common.Strings.Properties.BranoTroStrings.NOTIFICATION_ExperimentFolderDeleted);
                        return;
                    }
                    totalSize += experiment.ExperimentLog.GetExperimentFolderBytes();
                }

                // If the summed size exceeds the value GetDriveSpace returns for the chosen path,
                // nothing is queued.
                if (totalSize > Common.OS.SysUtils.GetDriveSpace(selectedPath))
                {
                    // Bytes to GiB, where 1073741824 is 2^30. Example: 3.6 GiB shows "4", and
                    // 0.456 GiB shows "0.46". Exactly 1.0 takes the two-decimal branch, giving
                    // "1.00".
                    double GBsize = totalSize / 1073741824.0;
                    string number = "";
                    if (GBsize > 1)
                    {
                        number = Math.Round(GBsize).ToString("0");
                    }
                    else
                    {
                        number = Math.Round(GBsize, 2).ToString("0.00");
                    }
                    ShowErrorToast(string.Format(Common.Strings.Properties.BranoTroStrings.NOTIFICATION_Selected_Folder_Donot_Have_Required_Space, number));
                    return;
                }

                // Second pass, per run. Confirmations here can skip single runs without stopping
                // the rest.
                foreach (var experiment in _experimentVMs.Where(x => x.IsSelected))
                {
                    if (!experiment.ExperimentLog.TransferredTime.HasValue)
                    {
                        string selectedText = experiment.ExperimentLog.ExperimentName + ": " + Common.Strings.Properties.BranoTroStrings.NOTIFICATION_Transfer_Not_Completed_Yet;
                        // A run whose transfer has not finished asks first. Only a Cancel result
                        // skips it, and any other result goes on to the folder check.
                        if (ShowMessageBoxOKCancel(DialogService, selectedText, Common.Strings.Properties.BranoTroStrings.DownloadExperimentTitle, Common.Strings.Properties.BranoTroStrings.DownloadButtonLabel, Common.Strings.Properties.BranoTroStrings.CancelButtonLabel) == ButtonResult.Cancel)
                        {
                            continue;
                        }
                    }

                    if (ExperimentLogControl.DownloadDirectoryAlreadyExisted(experiment.ExperimentLogQueue, selectedPath))
                    {
                        string selectedText = experiment.ExperimentLog.ExperimentName + ": " + Common.Strings.Properties.BranoTroStrings.NOTIFICATION_RunFolderExists;
                        // An existing download folder asks overwrite or skip. Cancel, the skip
                        // button, leaves this run out.
                        if (ShowMessageBoxOKCancel(DialogService, selectedText, Common.Strings.Properties.BranoTroStrings.DownloadExperimentTitle, Common.Strings.Properties.BranoTroStrings.OverwiteButtonLabel, Common.Strings.Properties.BranoTroStrings.SkipButtonLabel) == ButtonResult.Cancel)
                        {
                            continue;
                        }
                    }

                    // Only queues the run. The copy itself is done by the controller after this
                    // method returns.
                    ExperimentLogControl.QueueExperimentLogDownload(experiment.ExperimentLogQueue, selectedPath);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the dialog, the size checks or queuing ends the loop with an
                // error toast. Runs queued earlier stay queued.
                ShowErrorToast(ex.Message);
            }
        }

        /// <summary>
        /// Show the advance search
        /// </summary>
        private void ShowAdvanceSearch()
        {
            ShowRunSearch = true;
            // Reset so that closing the panel without searching skips the list rebuild.
            _searchPerformed = false;
        }

        /// <summary>
        /// Opens the selected experiment data and navigates to the run results view.
        /// </summary>
        /// <param name="vm">The selected experiment vm to open</param>
        private async void OpenExperiment(ExperimentDataViewModel vm)
        {
            if (vm != null)
            {
                try
                {
                    // The file to load is the run's FileName inside its FullPath folder.
                    IExperimentDataListItem item = new ExperimentDiskDataListItem()
                    {
                        ExperimentFilePath = Path.Combine(vm.FullPath, vm.FileName)
                    };
                    // Matches the controller's history item by full folder path. First throws if
                    // none matches, and that lands in the catch below as a failed-load toast.
                    var log = ExperimentLogControl.HistoryExperimentLogQueueItems.First(x => x.ExperimentRunLogItem.ExperimentFullFolderPath == vm.ExperimentLog?.ExperimentFullFolderPath);
                    // An untransferred run opens only after the user presses the Open button,
                    // which returns OK.
                    if (!log?.ExperimentRunLogItem.TransferredTime.HasValue ?? true)
                    {
                        string selectedText = " " + log?.ExperimentRunLogItem.ExperimentName + ": " + Common.Strings.Properties.BranoTroStrings.NOTIFICATION_Transfer_Not_Completed_Yet;
                        if (ShowMessageBoxOKCancel(DialogService, selectedText, Common.Strings.Properties.BranoTroStrings.OpenExperimentTitle, Common.Strings.Properties.BranoTroStrings.OpenButtonLabel, Common.Strings.Properties.BranoTroStrings.CancelButtonLabel) != ButtonResult.OK)
                        {
                            return;
                        }
                    }

                    // Awaited inside the try, so load failures in this async void method become a
                    // toast instead of going unhandled.
                    var data = await _provider.LoadExperiment(item);
                    NavigationParameters parameters = new();
                    // The detail view receives the loaded ExperimentData and the string
                    // "HistoryView" under the key "ContentRegion".
                    parameters.Add("ExperimentData", data.ExperimentData);
                    parameters.Add("ContentRegion", "HistoryView");
                    RegionManager.RequestNavigate("HistoryRegion", "HistoryDetailView", parameters);
                }
                catch (Exception ex)
                {
                    ShowErrorToast(string.Format(Common.Strings.Properties.BranoTroStrings.FailedToLoadExperiment, ex.Message));
                }
            }
        }
        /// <summary>
        /// Opens the selected experiment log folder.
        /// </summary>
        /// <param name="vm">The selected experiment vm to open</param>
        private void OpenExperimentFolder(ExperimentDataViewModel vm)
        {
            if (vm != null)
            {
                try
                {
                    // Same folder-path lookup and transfer prompt as OpenExperiment. A missing
                    // match throws and is reported by the catch below.
                    var log = ExperimentLogControl.HistoryExperimentLogQueueItems.First(x => x.ExperimentRunLogItem.ExperimentFullFolderPath == vm.ExperimentLog?.ExperimentFullFolderPath);
                    if (!log?.ExperimentRunLogItem.TransferredTime.HasValue ?? true)
                    {
                        string selectedText = " " + log?.ExperimentRunLogItem.ExperimentName + ": " + Common.Strings.Properties.BranoTroStrings.NOTIFICATION_Transfer_Not_Completed_Yet;
                        if (ShowMessageBoxOKCancel(DialogService, selectedText, Common.Strings.Properties.BranoTroStrings.OpenExperimentFolderTitle, Common.Strings.Properties.BranoTroStrings.OpenButtonLabel, Common.Strings.Properties.BranoTroStrings.CancelButtonLabel) != ButtonResult.OK)
                        {
                            return;
                        }
                    }

                    // Hands the run's folder path to the operating system shell. Errors from
                    // starting it are shown as a toast.
                    System.Diagnostics.Process.Start(vm.FullPath);
                }
                catch (Exception ex)
                {
                    ShowErrorToast(string.Format(Common.Strings.Properties.BranoTroStrings.FailedToOpenExperimentFolder, ex.Message));
                }
            }
        }
    }
}
