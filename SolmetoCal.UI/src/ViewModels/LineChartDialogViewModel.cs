/*
 * Shows one test result as a line chart in a Prism dialog. OnDialogOpened must run first. It loads
 * the instrument's or the core results for the given serial number, picks the one whose Id equals
 * resultId and, when it supplies line data, stores it and sets the title and axis labels.
 * LoadedCommand, run when the view loads, then copies that result's points into ChartData on a
 * background task.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BranoTro.Common.DataModel;
using BranoTro.Common.UI;
using SolmetoCal.DataModel.Charts;
using SolmetoCal.DataModel.Results;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace SolmetoCal.UI.ViewModels;

public class LineChartDialogViewModel : BaseViewModel, IDialogAware
{
	private readonly ISolmetoCalResults _solmetoCalResultsService;

	private string _serialNumber;

	private string _testResultId;

	private string _testResultType;

	private IHaveLineChart _result;

	private string _xLabel;

	private string _yLabel;

	public DelegateCommand LoadedCommand { get; set; }

	public ObservableCollection<LineChartData> ChartData
	{
		get
		{
			return _chartData;
		}
		set
		{
			SetProperty(ref _chartData, value, "ChartData");
		}
	}

	private ObservableCollection<LineChartData> _chartData = new ObservableCollection<LineChartData>();


	public string YLabel
	{
		get
		{
			return _yLabel;
		}
		set
		{
			SetProperty(ref _yLabel, value, "YLabel");
		}
	}

	public string XLabel
	{
		get
		{
			return _xLabel;
		}
		set
		{
			SetProperty(ref _xLabel, value, "XLabel");
		}
	}

	public event Action<IDialogResult> RequestClose;

	public LineChartDialogViewModel(IRegionManager regionManager, ISolmetoCalResults solmetoCalResultsService)
		: base(regionManager)
	{
		_solmetoCalResultsService = solmetoCalResultsService;
		LoadedCommand = new DelegateCommand(OnLoaded);
	}

	private void OnLoaded()
	{
		Task.Run(LoadResults);
	}

	public bool CanCloseDialog()
	{
		return true;
	}

	public void OnDialogClosed()
	{
	}

	public void OnDialogOpened(IDialogParameters parameters)
	{
		parameters.TryGetValue<string>("serialNumber", out _serialNumber);
		parameters.TryGetValue<string>("resultId", out _testResultId);
		parameters.TryGetValue<string>("resultType", out _testResultType);
		// This blocks the opening call until the results arrive. Only a resultType of "core", in
		// any case, reads core results; every other value, including null, reads the normal
		// results.
		List<ISolmetoCalResult> list = ((!(_testResultType?.ToLower() == "core")) ? Task.Run(() => _solmetoCalResultsService.GetResults(_serialNumber)).GetAwaiter().GetResult() : Task.Run(() => _solmetoCalResultsService.GetCoreResults(_serialNumber)).GetAwaiter().GetResult());
		// Single throws when no result, or more than one result, has the requested Id.
		ISolmetoCalResult solmetoCalResult = ((list != null) ? list.Single((ISolmetoCalResult r) => r.Id == _testResultId) : null);
		// A result without line data, including a null one, gets an error toast, and opening fails
		// with NotSupportedException.
		if (!(solmetoCalResult is IHaveLineChart))
		{
			ToastNotifications.ShowErrorToast((solmetoCalResult as IHaveChart)?.ChartTitle + " has no supported line data");
			throw new NotSupportedException();
		}
		_result = solmetoCalResult as IHaveLineChart;
		Title = _result.ChartTitle;
		XLabel = _result.XLabel;
		YLabel = _result.YLabel;
	}

	private void LoadResults()
	{
		if (_result.GetLineChartData() == null)
		{
			ToastNotifications.ShowErrorToast(_result.ChartTitle + " has no chart data");
			return;
		}
		ObservableCollection<LineChartData> observableCollection = new ObservableCollection<LineChartData>();
		foreach (LineChartData item in _result.GetLineChartData())
		{
			observableCollection.Add(item);
		}
		// The collection is filled completely and then assigned, so the chart gets one ChartData
		// change notification rather than one per point.
		ChartData = observableCollection;
	}
}
