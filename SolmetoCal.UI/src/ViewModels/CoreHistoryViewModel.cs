/*
 * Shows the stored test history of one selected core in a grid. A serial number arriving through
 * navigation, a date change, a search or reactivation of the tab starts LoadResultsAsync on a
 * thread-pool task. That method fetches the core's results, keeps only core-reportable tests and
 * turns each into a CoreHistoryModel row. It then filters the rows and replaces Datatable's
 * contents on the dispatcher captured at construction. SerialNumber, both dates and the last
 * search query are shared state that each reload reads when it runs. Row commands open a result's
 * chart dialog or navigate to device history, and print writes a PDF of the core's whole history
 * into a chosen folder.
 */
using log4net;
using Ookii.Dialogs.Wpf;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using SolmetoCal.UI.Properties;
using BranoTro.Common.Extensions;
using BranoTro.Common.UI;
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Devices;
using SolmetoCal.DataModel.Limits;
using SolmetoCal.DataModel.Reporting;
using SolmetoCal.DataModel.Results;
using SolmetoCal.UI.Helpers;
using Unity;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace SolmetoCal.UI.ViewModels
{
    /// <summary>
    /// Tab view model for one core's history; it keeps no cache, so every reload queries the
    /// results and limits services again.
    /// </summary>
    public class CoreHistoryViewModel : BaseViewModel
    {
        private readonly IRegionManager _regionManager;
        private readonly ISolmetoCalResults _solmetoCalResultsService;
        private readonly ISolmetoCalLimits _limitsService;
        private readonly IReportRunner _reportRunner;
        private readonly IDeviceService _deviceService;
        /// <summary>
        /// Dispatcher of the constructing thread; loads run on the thread pool, so changes to the
        /// bound Datatable are marshalled back through it.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Resolved from the global container rather than passed to the constructor like the other
        /// services.
        /// </summary>
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Last text sent through SearchCommand; it stays applied to every later reload, including
        /// those started by date, serial number or activation changes, until another search
        /// replaces it.
        /// </summary>
        private string _searchQuery;

        public DelegateCommand<string> SearchCommand { get; set; }
        public DelegateCommand ReportCommand { get; set; }
        public DelegateCommand PrintCommand { get; set; }
        public DelegateCommand<CoreHistoryModel> ViewChartCommand { get; set; }
        /// <summary>
        /// The int? parameter is a row's devices version, forwarded to the device history view.
        /// </summary>
        public DelegateCommand<int?> ViewSerialNumberHistory { get; set; }

        public DateTime? FromDateTime
        {
            get => _fromDateTime;
            set
            {
                // The equality guard stops a re-set of the same date from starting a reload;
                // SetProperty alone would skip the notification but not the call below.
                if (_fromDateTime == value) return;
                SetProperty(ref _fromDateTime, value);
                // Unlike a serial number change, a date change reloads without checking that a
                // core is selected.
                OnDateFilterChanged();
            }
        }
        private DateTime? _fromDateTime;

        public DateTime? ToDateTime
        {
            get => _toDateTime;
            set
            {
                if (_toDateTime == value) return;
                SetProperty(ref _toDateTime, value);
                OnDateFilterChanged();
            }
        }
        private DateTime? _toDateTime;

        public string SerialNumber
        {
            get => _serialNumber;
            set
            {
                // There is no equality guard here, so setting the same non-empty serial number
                // again still starts a reload.
                SetProperty(ref _serialNumber, value);
                OnSelectedCoreChanged();
            }
        }
        private string _serialNumber;

        public ObservableCollection<CoreHistoryModel> Datatable
        {
            get => _datatable;
            set => SetProperty(ref _datatable, value);
        }
        private ILog _log = LogManager.GetLogger("UI");
        private ObservableCollection<CoreHistoryModel> _datatable = new ObservableCollection<CoreHistoryModel>();

        public CoreHistoryViewModel(IRegionManager regionManager,
                                    ISolmetoCalResults solmetoCalResultsService,
                                    ISolmetoCalLimits limitsService,
                                    IReportRunner reportRunner,
                                    IDeviceService deviceService)
            : base(regionManager)
        {
            Title = "Core History";
            // Dispatcher.CurrentDispatcher belongs to the thread running this constructor, which
            // LoadResultsAsync later uses for collection updates.
            _dispatcher = Dispatcher.CurrentDispatcher;
            _regionManager = regionManager;
            _solmetoCalResultsService = solmetoCalResultsService;
            _limitsService = limitsService;
            _reportRunner = reportRunner;
            _deviceService = deviceService;

            _dialogService = BranoTro.Common.UnityIoC.AppContainer.Resolve<IDialogService>();

            SearchCommand = new DelegateCommand<string>(OnSearch);
            PrintCommand = new DelegateCommand(OnPrintRequest);
            ReportCommand = new DelegateCommand(OnReportRequest);
            ViewChartCommand = new DelegateCommand<CoreHistoryModel>(OnViewChartRequest);
            ViewSerialNumberHistory = new DelegateCommand<int?>(OnViewSerialNumberHistory);

            // Each activation with a core selected starts a fresh load, so the grid reflects the
            // results as they are at that moment.
            IsActiveChanged += OnIsActiveChanged;
        }

        private void OnViewSerialNumberHistory(int? version)
        {
            // Looks up an instrument serial number from the row's devices version and the current
            // core serial number, then passes both to DeviceHistoryView.
            string serialNumber = _solmetoCalResultsService.GetInstrumentSN(version, SerialNumber);

            _regionManager.RequestNavigate(Constants.Regions.TabRegion, "DeviceHistoryView", new NavigationParameters()
            {
                { "serialNumber", serialNumber},
                { "version", version}
            });
        }


        /// <summary>
        /// ChartDialog is the dialog name used with the Prism dialog service; the null callback
        /// means nothing happens when the dialog closes.
        /// </summary>
        private void OnViewChartRequest(CoreHistoryModel model)
        {
            // Launch the corresponding dialog
            _dialogService.Show(model.ChartDialog, new DialogParameters() 
            {
                { "serialNumber", SerialNumber},
                { "resultId", model.Id },
                { "resultType", "core" }
            }, null);
        }

        private void OnReportRequest()
        {
            _regionManager.RequestNavigate(Constants.Regions.TabRegion, "ReportContainerView");
        }

        private void OnIsActiveChanged(object sender, EventArgs e)
        {
            // Inactive tabs, or an active tab with no core yet, do not load.
            if (IsActive && !string.IsNullOrEmpty(SerialNumber))
            {
                _ = Task.Run(LoadResultsAsync);
            }
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // When the parameter is absent or null the current SerialNumber is kept; a present
            // value goes through the setter, which starts a load.
            string serialNumber = navigationContext.Parameters["serialNumber"]?.ToString();
            if (serialNumber != null)
                SerialNumber = serialNumber;

            base.OnNavigatedTo(navigationContext);
        }


        private void OnDateFilterChanged()
        {
            _ = Task.Run(LoadResultsAsync);
        }

        private void OnSelectedCoreChanged()
        {
            if (string.IsNullOrEmpty(SerialNumber))
                return;

            _ = Task.Run(LoadResultsAsync);
        }

        private void OnSearch(string query)
        {
            // Search needs a core, because the query is only applied to that core's rows.
            if (string.IsNullOrEmpty(SerialNumber))
            {
                ToastNotifications.ShowInfoToast("Please select a core.", true);
                return;
            }

            _searchQuery = query;
            _ = Task.Run(LoadResultsAsync);
        }

        private void OnPrintRequest()
        {
            if (!string.IsNullOrEmpty(SerialNumber))
            {
                var baseDialog = new VistaFolderBrowserDialog();
                // The dialog opens at the last folder used, kept in user settings.
                baseDialog.SelectedPath = Settings.Default.ReportFolder;
                if (baseDialog.ShowDialog() == true)
                {
                    // The chosen folder is saved only after the user confirms the dialog.
                    Settings.Default.ReportFolder = baseDialog.SelectedPath;
                    Settings.Default.Save();
                    // SerialNumber is read here on the UI thread, so the export uses the core
                    // selected when the folder was confirmed even if the selection changes before
                    // PrintAsync runs.
                    _ = Task.Run(async () => await PrintAsync(baseDialog.SelectedPath, SerialNumber));
                }
            }
            else
            {
                ToastNotifications.ShowInfoToast("Please select a core first.", true);
            }
        }

        private async Task PrintAsync(string folderPath, string serialNumber)
        {
            try
            {
                var core = await _solmetoCalResultsService.GetCore(serialNumber);
                // An unknown serial number yields no core, and then no file is written and no
                // toast is shown.
                if (core != null)
                {
                    // The name is the core's display name, an underscore, the local time as
                    // yyyyMMdd-HHmmss and .pdf, so prints into one folder get distinct names
                    // unless made within the same second.
                    string reportPathAndName = Path.Combine(folderPath, core.DisplayName + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".pdf");
                    ToastNotifications.ShowInfoToast("Generating pdf...", true);
                    await _reportRunner.GenerateCoreHistoricalAll(core, reportPathAndName);
                    // Hands the finished file's path to Process.Start so the generated PDF is
                    // opened.
                    Process.Start(reportPathAndName);
                }
            }
            catch (Exception ex)
            {
                // This runs inside a discarded Task.Run, so the wrapped exception is stored on an
                // unobserved task; the toast tells the user.
                ToastNotifications.ShowErrorToast("Export error: " + ex.Message, keepOpen: false);
                throw new Exception("Error printing instrument history", ex);
            }
        }

        private async Task LoadResultsAsync()
        {
            try
            {
                // SerialNumber is read when the task runs, not when the reload was requested.
                var history = await GetCoreHistoryAsync(SerialNumber);
                history = ApplyFilters(history);

                // Update collection on UI thread
                await _dispatcher.BeginInvoke(new Action(() =>
                {
                    // Clear and refill run together in one dispatcher operation, so the view never
                    // sees rows from two loads mixed.
                    Datatable.Clear();
                    Datatable.AddRange(history);
                }));
            }
            catch (Exception ex)
            {
                _log.Error("Error loading instrument history", ex);
                // Logged here, then rethrown into the discarded task started by the caller.
                throw;
            }
        }

        private async Task<List<CoreHistoryModel>> GetCoreHistoryAsync(string serialNumber)
        {
            try
            {
                // Get a list of all the core results for the selected core
                var results = (await _solmetoCalResultsService.GetCoreResults(serialNumber)).OrderByDescending(r => r.TimeStamp);

                // Convert into a list of core history models.
                var historyModels = new List<CoreHistoryModel>();
                foreach (var result in results)
                {
                    // Results whose test type is not core-reportable produce no row at all.
                    if (result.TestType.GetIsCoreReportableTest())
                    {
                        // Limits are fetched one result at a time; a null return leaves the row's
                        // Limits text null.
                        var limits = await _limitsService.GetLimits(result.TestType);
                        var evalStatus = result.Evaluate();
                        var chartDialog = ChartDialogHelper.GetChartDialogName(result);

                        historyModels.Add(new CoreHistoryModel(result.Id,
                                                       result.TestType.GetEnumDesc(),
                                                       result.Username,
                                                       result.TimeStamp,
                                                       result.FormatDataForReport(),
                                                       limits?.FormatLimitForDisplay(),
                                                       evalStatus,
                                                       result.DevicesVersion,
                                                       chartDialog,
                                                       result.Notes));
                    }
                }

                return historyModels;
            }
            catch (Exception ex)
            {
                _log.Error("Error reading solmetoCalResults", ex);
                throw;
            }
        }

        private List<CoreHistoryModel> ApplyFilters(List<CoreHistoryModel> history)
        {
            // Both bounds compare calendar dates only and are inclusive: with From set to day 5 at
            // 15:00, a result from day 5 at 09:00 is kept.
            var filtered = history.Where(x =>
                (!FromDateTime.HasValue || x.DateTime.Date >= FromDateTime.Value.Date) &&
                (!ToDateTime.HasValue || x.DateTime.Date <= ToDateTime.Value.Date)
            ).ToList();

            if (!string.IsNullOrWhiteSpace(_searchQuery))
            {
                // Case-insensitive substring match over outcome, user, process, limits and result
                // name; for example, the query "abc" matches a Process of "xABCy". Null fields
                // count as empty text.
                string searchQuery = _searchQuery.ToUpperInvariant();
                filtered = filtered.Where(x =>
                    (x.Outcome?.ToUpperInvariant() ?? "").Contains(searchQuery) ||
                    (x.User?.ToUpperInvariant() ?? "").Contains(searchQuery)    ||
                    (x.Process?.ToUpperInvariant() ?? "").Contains(searchQuery) ||
                    (x.Limits?.ToUpperInvariant() ?? "").Contains(searchQuery)  ||
                    (x.Result.ToString()?.ToUpperInvariant()).Contains(searchQuery)
                ).ToList();
            }

            return filtered;
        }

        /// <summary>
        /// One grid row; all values are fixed at construction except Limits and Notes, which have
        /// setters.
        /// </summary>
        public class CoreHistoryModel
        {
            public string Process { get; }
            public string User { get; }
            public DateTimeOffset DateTime { get; }
            public string Outcome { get; }
            public string Limits { get; set; }
            public EvalResult Result { get; }
            public int DevicesVersion { get; }
            public string ChartDialog { get; }
            public string Id { get; }
            public bool HasChart { get; }
            public string Notes { get; set; }

            public CoreHistoryModel(string id, 
                                    string process, 
                                    string user,
                                    DateTimeOffset dateTime, 
                                    string outcome, 
                                    string limits, 
                                    EvalResult result, 
                                    int devicesVersion,
                                    string chartDialog,
                                    string notes)
            {
                Id = id;
                Process = process;
                User = user;
                DateTime = dateTime;
                Outcome = outcome;
                Limits = limits;
                Result = result;
                DevicesVersion = devicesVersion;
                ChartDialog = chartDialog;
                // Rows without a chart dialog name have HasChart false.
                HasChart = !string.IsNullOrEmpty(chartDialog);
                Notes = notes;
            }

        }

    }
}
