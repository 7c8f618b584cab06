/*
 * Lists the test history of one instrument, chosen by serial number, and lets the user filter it,
 * open charts, jump to device history and export a PDF. Setting SerialNumber (directly or from the
 * navigation parameter), changing either date bound, running a search or reactivating the view
 * each start LoadResultsAsync on a background task. That method fetches results, keeps reportable
 * tests newest first and turns them into InstrumentHistoryModel rows. It then applies the date and
 * text filters and refills the bound Datatable on the dispatcher captured at construction. The
 * last search text is kept in _searchQuery and applies to every later reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BranoTro.Common;
using BranoTro.Common.Extensions;
using BranoTro.Common.UI;
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Charts;
using SolmetoCal.DataModel.Devices;
using SolmetoCal.DataModel.Limits;
using SolmetoCal.DataModel.Reporting;
using SolmetoCal.DataModel.Results;
using SolmetoCal.UI.Helpers;
using SolmetoCal.UI.Properties;
using log4net;
using Ookii.Dialogs.Wpf;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using Unity;

namespace SolmetoCal.UI.ViewModels;

public class InstrumentHistoryViewModel : BaseViewModel
{
	/// <summary>
	/// One row of the history grid. HasChart is worked out once from the chart dialog name, and
	/// that name is the dialog OnViewChartRequest opens.
	/// </summary>
	public class InstrumentHistoryModel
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

		public InstrumentHistoryModel(string id, string process, string user, DateTimeOffset dateTime, string outcome, string limits, EvalResult result, int devicesVersion, string chartDialog, string notes)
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
			HasChart = !string.IsNullOrEmpty(chartDialog);
			Notes = notes;
		}
	}

	private readonly IRegionManager _regionManager;

	private readonly ISolmetoCalResults _solmetoCalResultsService;

	private readonly ISolmetoCalLimits _limitsService;

	private readonly IReportRunner _reportRunner;

	private readonly IDeviceService _deviceService;

	private readonly Dispatcher _dispatcher;

	private readonly IDialogService _dialogService;

	private DateTime? _fromDateTime;

	private DateTime? _toDateTime;

	private string _serialNumber;

	private string _searchQuery;

	private ILog _log = LogManager.GetLogger("UI");

	public DelegateCommand<string> SearchCommand { get; set; }

	public DelegateCommand ReportCommand { get; set; }

	public DelegateCommand PrintCommand { get; set; }

	public DelegateCommand<InstrumentHistoryModel> ViewChartCommand { get; set; }

	public DelegateCommand<int?> ViewSerialNumberHistory { get; set; }

	public DateTime? FromDateTime
	{
		get
		{
			return _fromDateTime;
		}
		set
		{
			// Skips the update when both values are null or hold the same DateTime, so a reload
			// starts only on a real change of the lower bound.
			DateTime? dateTime = _fromDateTime;
			DateTime? dateTime2 = value;
			if (dateTime.HasValue == dateTime2.HasValue && (!dateTime.HasValue || dateTime.GetValueOrDefault() == dateTime2.GetValueOrDefault()))
			{
				return;
			}
			SetProperty(ref _fromDateTime, value, "FromDateTime");
			OnDateFilterChanged();
		}
	}

	public DateTime? ToDateTime
	{
		get
		{
			return _toDateTime;
		}
		set
		{
			// Same equality guard as FromDateTime, here for the upper bound.
			DateTime? dateTime = _toDateTime;
			DateTime? dateTime2 = value;
			if (dateTime.HasValue == dateTime2.HasValue && (!dateTime.HasValue || dateTime.GetValueOrDefault() == dateTime2.GetValueOrDefault()))
			{
				return;
			}
			SetProperty(ref _toDateTime, value, "ToDateTime");
			OnDateFilterChanged();
		}
	}

	public string SerialNumber
	{
		get
		{
			return _serialNumber;
		}
		set
		{
			// Unlike the date bounds there is no equality guard here, so assigning the same serial
			// number again still triggers a reload.
			SetProperty(ref _serialNumber, value, "SerialNumber");
			OnSelectedInstrumentChanged();
		}
	}

	private ObservableCollection<InstrumentHistoryModel> _datatable = new ObservableCollection<InstrumentHistoryModel>();


	public ObservableCollection<InstrumentHistoryModel> Datatable
	{
		get
		{
			return _datatable;
		}
		set
		{
			SetProperty(ref _datatable, value, "Datatable");
		}
	}

	public InstrumentHistoryViewModel(IRegionManager regionManager, ISolmetoCalResults solmetoCalResultsService, ISolmetoCalLimits limitsService, IReportRunner reportRunner, IDeviceService deviceService)
		: base(regionManager)
	{
		Title = "Instrument History";
		// Captures the constructing thread's dispatcher, which LoadResultsAsync uses from pool
		// threads to update Datatable.
		_dispatcher = Dispatcher.CurrentDispatcher;
		_regionManager = regionManager;
		_solmetoCalResultsService = solmetoCalResultsService;
		_limitsService = limitsService;
		_reportRunner = reportRunner;
		_deviceService = deviceService;
		_dialogService = (IDialogService)BranoTro.Common.UnityIoC.AppContainer.Resolve(typeof(IDialogService));
		SearchCommand = new DelegateCommand<string>(OnSearch);
		PrintCommand = new DelegateCommand(OnPrintRequest);
		ReportCommand = new DelegateCommand(OnReportRequest);
		ViewChartCommand = new DelegateCommand<InstrumentHistoryModel>(OnViewChartRequest);
		ViewSerialNumberHistory = new DelegateCommand<int?>(OnViewSerialNumberHistory);
		base.IsActiveChanged += OnIsActiveChanged;
	}

	private void OnViewSerialNumberHistory(int? version)
	{
		// Opens device history for the current serial number. The version comes from the command
		// parameter and may be null.
		_regionManager.RequestNavigate(Constants.Regions.TabRegion, "DeviceHistoryView", new NavigationParameters
		{
			{ "serialNumber", SerialNumber },
			{ "version", version }
		});
	}

	private void OnViewChartRequest(InstrumentHistoryModel model)
	{
		IDialogService dialogService = _dialogService;
		string chartDialog = model.ChartDialog;
		DialogParameters dialogParameters = new DialogParameters();
		dialogParameters.Add("serialNumber", SerialNumber);
		dialogParameters.Add("resultId", model.Id);
		// "instrument" is not "core", so LineChartDialogViewModel looks this result up among
		// GetResults rather than GetCoreResults.
		dialogParameters.Add("resultType", "instrument");
		dialogService.Show(chartDialog, dialogParameters, null);
	}

	private void OnReportRequest()
	{
		_regionManager.RequestNavigate(Constants.Regions.TabRegion, "ReportContainerView");
	}

	private void OnIsActiveChanged(object sender, EventArgs e)
	{
		// The event fires on both activation and deactivation. Only activation with an instrument
		// selected reloads, which refreshes the grid when the tab is revisited.
		if (IsActive && !string.IsNullOrEmpty(SerialNumber))
		{
			Task.Run(LoadResultsAsync);
		}
	}

	public override void OnNavigatedTo(NavigationContext navigationContext)
	{
		string text = navigationContext.Parameters["serialNumber"]?.ToString();
		// A navigation without serialNumber keeps the current selection instead of clearing it.
		if (text != null)
		{
			SerialNumber = text;
		}
		base.OnNavigatedTo(navigationContext);
	}

	private void OnDateFilterChanged()
	{
		if (!string.IsNullOrEmpty(SerialNumber))
		{
			Task.Run(LoadResultsAsync);
		}
	}

	private void OnSelectedInstrumentChanged()
	{
		Task.Run(LoadResultsAsync);
	}

	private void OnSearch(string query)
	{
		if (string.IsNullOrEmpty(SerialNumber))
		{
			ToastNotifications.ShowInfoToast("Please select an instrument.", keepOpen: false);
			return;
		}
		// The query is stored before loading, so later reloads caused by date or instrument
		// changes keep filtering by it.
		_searchQuery = query;
		Task.Run(LoadResultsAsync);
	}

	private void OnPrintRequest()
	{
		if (string.IsNullOrEmpty(SerialNumber))
		{
			ToastNotifications.ShowInfoToast("Please select an instrument first.", keepOpen: false);
			return;
		}
		VistaFolderBrowserDialog vistaFolderBrowserDialog = new VistaFolderBrowserDialog();
		// The folder picker starts at the last used report folder, and the chosen folder is saved
		// to settings before generation starts.
		vistaFolderBrowserDialog.SelectedPath = Settings.Default.ReportFolder;
		if (vistaFolderBrowserDialog.ShowDialog() == true)
		{
			Settings.Default.ReportFolder = vistaFolderBrowserDialog.SelectedPath;
			Settings.Default.Save();
			Task.Run(async delegate
			{
				await PrintAsync(vistaFolderBrowserDialog.SelectedPath, SerialNumber);
			});
		}
	}

	private async Task PrintAsync(string folderPath, string serialNumber)
	{
		try
		{
			InstrumentDto instrumentDto = await _solmetoCalResultsService.GetInstrument(serialNumber);
			if (instrumentDto != null)
			{
				// The file name is the instrument's display name, an underscore, the local time to
				// the second and ".pdf". For example, display name "X" gives "X_" followed by
				// yyyyMMdd-HHmmss. No report is written when GetInstrument returns null.
				string reportPathAndName = Path.Combine(folderPath, instrumentDto.DisplayName + "_" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".pdf");
				ToastNotifications.ShowInfoToast("Generating pdf...", keepOpen: false);
				await _reportRunner.GenerateHistoricalAll(instrumentDto, reportPathAndName);
				// Opens the finished PDF once GenerateHistoricalAll has completed.
				Process.Start(reportPathAndName);
			}
		}
		catch (Exception ex)
		{
			// The toast is what the user sees; the wrapped exception is thrown into the background
			// task started by OnPrintRequest.
			ToastNotifications.ShowErrorToast("Export error: " + ex.Message, keepOpen: false);
			throw new Exception("Error printing instrument history", ex);
		}
	}

	private async Task LoadResultsAsync()
	{
		try
		{
			// OnSelectedInstrumentChanged queues this without checking, so an empty serial number
			// is caught here.
			if (string.IsNullOrEmpty(SerialNumber))
			{
				return;
			}
			List<InstrumentHistoryModel> history = await GetInstrumentHistoryAsync(SerialNumber);
			history = ApplyFilters(history);
			// Fetching and filtering run off the UI thread. Only clearing and refilling the bound
			// collection is marshalled to the dispatcher, because the grid binds to it.
			await _dispatcher.BeginInvoke((Action)delegate
			{
				Datatable.Clear();
				Datatable.AddRange(history);
			}, new object[0]);
		}
		catch (Exception ex)
		{
			ToastNotifications.ShowErrorToast("Result loading error: " + ex.Message, keepOpen: false);
			_log.Error("Error loading instrument history", ex);
			throw;
		}
	}

	private async Task<List<InstrumentHistoryModel>> GetInstrumentHistoryAsync(string serialNumber)
	{
		try
		{
			// Sorted newest first before filtering, so the grid shows the most recent tests at the
			// top.
			IOrderedEnumerable<ISolmetoCalResult> results = (await _solmetoCalResultsService.GetResults(serialNumber)).OrderByDescending((ISolmetoCalResult r) => r.TimeStamp);
			List<InstrumentHistoryModel> historyModels = new List<InstrumentHistoryModel>();
			foreach (ISolmetoCalResult result in results)
			{
				// Non-reportable test types are skipped. For the rest, limits are looked up one
				// result at a time, and a null limit leaves the Limits column null.
				if (result.TestType.GetIsInstrumentReportableTest())
				{
					ISolmetoCalLimit limits = await _limitsService.GetLimits(result.TestType);
					EvalResult evaluation = result.Evaluate();
					string chartDialog = ChartDialogHelper.GetChartDialogName(result);
					historyModels.Add(new InstrumentHistoryModel(result.Id, result.TestType.GetEnumDesc(), result.Username, result.TimeStamp, result.FormatDataForReport(), limits?.FormatLimitForDisplay(), evaluation, result.DevicesVersion, chartDialog, result.Notes));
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

	private List<InstrumentHistoryModel> ApplyFilters(List<InstrumentHistoryModel> history)
	{
		// Both bounds compare only calendar dates and are inclusive. With To set to some day, a
		// result stamped at 23:59 on that day still passes. An unset bound does not filter.
		List<InstrumentHistoryModel> list = (from x in history
			where (!FromDateTime.HasValue || x.DateTime.Date >= FromDateTime.Value.Date) && (!ToDateTime.HasValue || x.DateTime.Date <= ToDateTime.Value.Date)
			select x).ToList();
		// The text search ignores case by upper-casing with the invariant culture. It matches a
		// substring in outcome, user, process, limits or the evaluation result's text, and null
		// fields count as empty. A blank or whitespace query skips this step.
		if (!string.IsNullOrWhiteSpace(_searchQuery))
		{
			string query = _searchQuery.ToUpperInvariant();
			list = (from x in list
				where ((x.Outcome?.ToUpperInvariant() ?? "").Contains(query) || (x.User?.ToUpperInvariant() ?? "").Contains(query) || (x.Process?.ToUpperInvariant() ?? "").Contains(query) || (x.Limits?.ToUpperInvariant() ?? "").Contains(query) || x.Result.ToString()?.ToUpperInvariant().Contains(query) == true)
				select x).ToList();
		}
		return list;
	}
}
