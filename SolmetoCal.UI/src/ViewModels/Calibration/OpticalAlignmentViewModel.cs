/*
 * Drives the camera alignment and optical-centre calibration page. It sends system-init and
 * auto-detection commands to the instrument through the central controller, and handles the
 * replies published on the event aggregator. Those replies are marshalled onto the UI dispatcher,
 * where the detected reticle markers and centre cross become pixel deltas, a tilt value and ruler
 * marker positions. Slider values are averaged into the centre offset, and CurrentDatatable is
 * rebuilt from these live values, while SavedDatatable reflects what the instrument configuration
 * holds. Storing copies Xoc/Yoc into the periscope reticle configuration, marks it certified,
 * sends the configuration to the instrument and records a history entry with the current image.
 */
using log4net;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.Extensions;
using BranoTro.Common.UI;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.ImageProcessing;
using BranoTro.MessagingInterfaces;
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Results;
using SolmetoCal.UI.Extensions;
using BrineTo.DataModel;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Unity;

namespace SolmetoCal.UI.ViewModels.Calibration
{
  /// <summary>
  /// Commands bound by the view call the On... handlers, and instrument replies come back through
  /// the five event subscriptions made in the constructor.
  /// </summary>
  public class OpticalAlignmentViewModel : BaseCalibrationViewModel
  {
    private readonly IDialogService _dialogService;

    /// <summary>
    /// Bound with a string parameter. OnAutoParameters accepts only "All", and the command stays
    /// disabled while IsAutoButtonOK is false, which is the case before init and while a detection
    /// is pending.
    /// </summary>
    public DelegateCommand<object> AutoAlignCommand { get; set; }

    /// <summary>
    /// Rows for the live values that are not yet stored. UpdateCurrentDataTable rebuilds them from
    /// scratch, and they stay empty until system init succeeds.
    /// </summary>
    private ObservableCollection<ParameterModel> _currentDatatable = new ObservableCollection<ParameterModel>();
    public ObservableCollection<ParameterModel> CurrentDatatable
    {
      get { return _currentDatatable; }
      set { SetProperty(ref _currentDatatable, value); }
    }

    /// <summary>
    /// Rows describing the centre stored in the instrument configuration. They stay empty until
    /// init succeeds and a detected optical centre fiducial exists.
    /// </summary>
    private ObservableCollection<ParameterModel> _savedDatatable = new ObservableCollection<ParameterModel>();
    public ObservableCollection<ParameterModel> SavedDatatable
    {
      get { return _savedDatatable; }
      set { SetProperty(ref _savedDatatable, value); }
    }

    /// <summary>
    /// The four ruler marker values are fractions of the image size. X counts from the left edge,
    /// and Y counts from the bottom edge because of the 1 - y/height flip used when they are set.
    /// The two values on each axis bracket the detected or stored centre.
    /// </summary>
    private double _RulerMarkerX1_Percent;
    public double RulerMarkerX1_Percent
    {
      get { return _RulerMarkerX1_Percent; }
      set { SetProperty(ref _RulerMarkerX1_Percent, value); }
    }

    private double _RulerMarkerX2_Percent;
    public double RulerMarkerX2_Percent
    {
      get { return _RulerMarkerX2_Percent; }
      set { SetProperty(ref _RulerMarkerX2_Percent, value); }
    }

    private double _RulerMarkerY1_Percent;
    public double RulerMarkerY1_Percent
    {
      get { return _RulerMarkerY1_Percent; }
      set { SetProperty(ref _RulerMarkerY1_Percent, value); }
    }

    private double _RulerMarkerY2_Percent;
    public double RulerMarkerY2_Percent
    {
      get { return _RulerMarkerY2_Percent; }
      set { SetProperty(ref _RulerMarkerY2_Percent, value); }
    }

    /// <summary>
    /// Setting any of the four slider values recomputes the axis midpoint into the Xoc or Yoc
    /// backing field and rebuilds CurrentDatatable, so the table follows the sliders without a
    /// separate refresh.
    /// </summary>
    private double _X1Val;
    public double X1Val
    {
      get
      {
        return _X1Val;
      }
      set
      {
        // The out argument writes _Xoc directly, so the Xoc setter does not run; the new midpoint
        // reaches the view through the rebuilt table rows.
        SetProperty(ref _X1Val, value); CalculateCentreOffset(X1Val, X2Val, out _Xoc); this.UpdateCurrentDataTable();
      }
    }


    private double _X2Val;
    public double X2Val
    {
      get
      {
        return _X2Val;
      }
      set
      {
        SetProperty(ref _X2Val, value); CalculateCentreOffset(X1Val, X2Val, out _Xoc); this.UpdateCurrentDataTable();
      }
    }


    private double _Y1Val;
    public double Y1Val
    {
      get
      {
        return _Y1Val;
      }
      set
      {
        SetProperty(ref _Y1Val, value); CalculateCentreOffset(Y1Val, Y2Val, out _Yoc); this.UpdateCurrentDataTable();
      }
    }

    private double _Y2Val;
    public double Y2Val
    {
      get
      {
        return _Y2Val;
      }
      set
      {
        SetProperty(ref _Y2Val, value); CalculateCentreOffset(Y1Val, Y2Val, out _Yoc); this.UpdateCurrentDataTable();
      }
    }

    /// <summary>
    /// Midpoint of the two slider values on each axis. SaveCenterData writes these two numbers into
    /// the instrument configuration as the imaging offset.
    /// </summary>
    private double _Xoc;
    public double Xoc
    {
      get
      {
        return _Xoc;
      }
      set
      {
        SetProperty(ref _Xoc, value);
      }
    }

    private double _Yoc;
    public double Yoc
    {
      get
      {
        return _Yoc;
      }
      set
      {
        SetProperty(ref _Yoc, value);
      }
    }

    /// <summary>
    /// Tilt expressed in pixels: the tangent of the detected cross rotation times the image width,
    /// set when a detection reply is processed.
    /// </summary>
    private double _cameraTilt;
    public double CameraTilt
    {
      get
      {
        return _cameraTilt;
      }
      set
      {
        SetProperty(ref _cameraTilt, value);
      }
    }

    private double _deltaYmm;
    public double DeltaYmm
    {
      get
      {
        return _deltaYmm;
      }
      set
      {
        SetProperty(ref _deltaYmm, value);
      }
    }

    private double _deltaXmm;
    public double DeltaXmm
    {
      get
      {
        return _deltaXmm;
      }
      set
      {
        SetProperty(ref _deltaXmm, value);
      }
    }

    /// <summary>
    /// Absolute pixel distances between the chosen left and right reticle markers. DeltaXmm and
    /// DeltaYmm are these distances times the pixel size.
    /// </summary>
    private double _deltaYPixels;
    public double DeltaYPixels
    {
      get
      {
        return _deltaYPixels;
      }
      set
      {
        SetProperty(ref _deltaYPixels, value);
      }
    }

    private double _deltaXPixels;
    public double DeltaXPixels
    {
      get
      {
        return _deltaXPixels;
      }
      set
      {
        SetProperty(ref _deltaXPixels, value);
      }
    }

    /// <summary>
    /// Pixel coordinates of the chosen left and right markers, shown as rows in CurrentDatatable.
    /// </summary>
    private double _leftX;
    public double LeftX
    {
      get
      {
        return _leftX;
      }
      set
      {
        SetProperty(ref _leftX, value);
      }
    }

    private double _rightX;
    public double RightX
    {
      get
      {
        return _rightX;
      }
      set
      {
        SetProperty(ref _rightX, value);
      }
    }

    private double _leftY;
    public double LeftY
    {
      get
      {
        return _leftY;
      }
      set
      {
        SetProperty(ref _leftY, value);
      }
    }

    private double _rightY;
    public double RightY
    {
      get
      {
        return _rightY;
      }
      set
      {
        SetProperty(ref _rightY, value);
      }
    }
    /// <summary>
    /// Default that applies until UpdateParameters reads SplitWidth from the page parameters.
    /// Together with XFOV it scales DeltaXPixels into the DeltaY limit row.
    /// </summary>
    private double _splitWidth = 0.020;
    public double SplitWidth
    {
      get
      {
        return _splitWidth;
      }
      set
      {
        SetProperty(ref _splitWidth, value);
      }
    }

    private double _XFOV = 7.065;
    public double XFOV
    {
      get
      {
        return _XFOV;
      }
      set
      {
        SetProperty(ref _XFOV, value);
      }
    }
    private bool _autoButtonOK = true;
    /// <summary>
    /// Reads true only when the internal flag is set and system init has succeeded, so the command
    /// observing it stays disabled before init.
    /// </summary>
    public bool IsAutoButtonOK
    {
      get
      {
        return _autoButtonOK && IsSystemInitOK;
      }
      set
      {
        SetProperty(ref _autoButtonOK, value);
        // SetProperty raises nothing when the field already holds the value. This explicit raise
        // makes the view re-read the getter, whose result also depends on IsSystemInitOK.
        RaisePropertyChanged("IsAutoButtonOK");
      }
    }
    /// <summary>
    /// Shows "Detecting..." while an auto-detection request is outstanding, and goes back to "Auto"
    /// when the reply event arrives.
    /// </summary>
    private string _buttonLabel = "Auto";
    public string ButtonLabel
    {
      get
      {
        return _buttonLabel;
      }
      set
      {
        SetProperty(ref _buttonLabel, value);
      }
    }

    public OpticalAlignmentViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
    {
      _dialogService = dialogService;
      Title = "Camera Alignment and Optical Center Calibration";

      LCLog.Debug($"OpticalAlignmentViewModel created");

      _regionManager = regionManager;
      // This light is passed to live imaging, and its name goes into every auto-focus request
      // built in this class.
      _light = new Light { Name = "Green", Index = 0, Wavelength = 524 };
      _centralController = (CentralControl)UnityIoC.AppContainer.Resolve(typeof(CentralControl));
      // Each command's CanExecute is re-evaluated when the observed property raises a change, so
      // enabling follows the init state without manual RaiseCanExecuteChanged calls.
      InitSystemCommand = new DelegateCommand(OnInitSystem, CanInitSystem).ObservesCanExecute(() => EnableSystemInit);
      HomeAllCommand = new DelegateCommand(OnHomeAll, CanHomeAll).ObservesCanExecute(() => IsSystemInitOK);
      AutoAlignCommand = new DelegateCommand<object>(OnAutoParameters).ObservesCanExecute(() => IsAutoButtonOK);
      LiveImageCommand = new DelegateCommand(OnLiveImage, CanLiveImage).ObservesCanExecute(() => IsSystemInitOK);
      ResetZoomCommand = new DelegateCommand(OnInitResetZoom);
      ResetExposureCommand = new DelegateCommand(OnInitResetExposure);
      ResetFocusCommand = new DelegateCommand(OnInitResetFocus);

      // Replies to commands sent to the instrument arrive through these events. Destroy must
      // unsubscribe the same five handlers, or they could still run after the page is gone.
      EventAggregator.GetEvent<CalSystemInitReturnEvent>().Subscribe(OnSystemInitReturn);
      EventAggregator.GetEvent<CameraGetDataReturnEvent>().Subscribe(OnGetCameraDataReturn);
      EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);
      EventAggregator.GetEvent<AutoFocusReturnEvent>().Subscribe(OnAutoFocusReturn);
      EventAggregator.GetEvent<CalibrationParametersReturnEvent>().Subscribe(OnUpdateAlignmentCenterReturn);
      // Hooks this object's own change notifications so that focus changes rebuild the live table
      // through FocusPropertyChanged.
      this.PropertyChanged += FocusPropertyChanged;
      // Loads exposure defaults, focus limits and ruler markers before any instrument reply, so
      // the page has starting values.
      UpdateParameters();
      IsFocusSliderEnabled = IsSystemInitOK;
    }

    public override void Destroy()
    {
      base.Destroy();
      EventAggregator.GetEvent<CalSystemInitReturnEvent>().Unsubscribe(OnSystemInitReturn);
      EventAggregator.GetEvent<CameraGetDataReturnEvent>().Unsubscribe(OnGetCameraDataReturn);
      EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
      EventAggregator.GetEvent<AutoFocusReturnEvent>().Unsubscribe(OnAutoFocusReturn);
      EventAggregator.GetEvent<CalibrationParametersReturnEvent>().Unsubscribe(OnUpdateAlignmentCenterReturn);
    }

    /// <summary>
    /// Filters change notifications down to the one named FocusValue, which triggers a rebuild of
    /// CurrentDatatable.
    /// </summary>
    private void FocusPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "FocusValue")
      {
        UpdateCurrentDataTable();
      }
    }
    /// <summary>
    /// Starts an Alignment system init. The result is not returned here; it comes back through
    /// CalSystemInitReturnEvent to OnSystemInitReturn. Without a connected instrument, only a
    /// warning toast is shown and nothing is sent.
    /// </summary>
    protected override void OnInitSystem()
    {
      try
      {
        if (SessionInsData == null || !SessionInsData.IsConnected)
        {
          ToastNotifications.ShowWarningToast("Please Connect instrument first.", true);
          return;
        }
        LCLog.Debug($"OnInitSystem");
        // Setting CalibrateType to Alignment is what later lets OnUpdateAlignmentCenterReturn
        // accept auto-detection replies for this page.
        CalibrateType = CalibrateType.Alignment;
        SessionInsData.CalibrationText += "Init System.\n";

        _calibrationManager.OnInitCalSystem(CalibrateType.Alignment);
      }
      catch (Exception ex)
      {
        LCLog.Error($"OnInitSystem error: {ex.Message}", ex);
      }
    }
    /// <summary>
    /// Ignores init replies for other calibration types. Item1 is the success flag, and Item3 is
    /// the scan point whose Focus seeds FocusValue.
    /// </summary>
    protected void OnSystemInitReturn((bool, CalibrateType, ScanPoint4D) data)
    {
      if (data.Item2 == CalibrateType.Alignment)
      {
        IsSystemInitOK = data.Item1;
        IsLiveImage = false;
        IsFocusSliderEnabled = IsSystemInitOK;
        // Also re-raises the button state, because IsAutoButtonOK depends on IsSystemInitOK.
        IsAutoButtonOK = IsSystemInitOK;
        SessionInsData.CalibrationText += $"OnSystemInitReturn: IsSystemInitOK=> {IsSystemInitOK}\n";
        if (IsSystemInitOK)
        {
          // Queued on the UI dispatcher at Render priority, so it runs after this handler returns.
          // Focus limits from UpdateParameters are in place before FocusValue is assigned, and the
          // saved table is built last from the refreshed configuration.
          Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
          {
            UpdateInstrumentData();
            UpdateParameters();
            FocusValue = data.Item3.Focus;
            UpdateSavedDataTable(SessionInsData.InstrumentConfiguration);
          }));
        }
      }
    }
    protected override void OnHomeAll()
    {
      base.OnHomeAll(_calibrateType);
    }
    protected override void OnLiveImage()
    {
      OnLiveImage(_light);
    }
    /// <summary>
    /// Reads the "OpticalAlignment" page parameters; an empty dictionary leaves every current value
    /// unchanged. Once any key is present, every key read here must be present, because the
    /// dictionary indexer throws KeyNotFoundException. Values are parsed with the invariant
    /// culture, so "0.5" reads the same on any locale.
    /// </summary>
    private void UpdateParameters()
    {
      Dictionary<string, string> param = _calibrationManager.LoadPageParameters("OpticalAlignment");
      if (param.Count() > 0)
      {
        MinExpValue = double.Parse(param["exposureMin"], CultureInfo.InvariantCulture);
        MaxExpValue = double.Parse(param["exposureMax"], CultureInfo.InvariantCulture);
        _defaultExpValue = double.Parse(param["defaultExposure"], CultureInfo.InvariantCulture);
        ExpValue = _defaultExpValue;
        // Focus limits come from the instrument configuration rather than the page parameters.
        // They are left as they were when no configuration is loaded yet, as in the constructor
        // call.
        if (SessionInsData?.InstrumentConfiguration != null)
        {
          MinFocusValue = SessionInsData.InstrumentConfiguration.Focus.LowerLimit;
          MaxFocusValue = SessionInsData.InstrumentConfiguration.Focus.UpperLimit;
        }
        _defaultFocusValue = double.Parse(param["defaultFocus"], CultureInfo.InvariantCulture);

        RulerMarkerX2_Percent = double.Parse(param["defaultXSlider2Val"], CultureInfo.InvariantCulture);
        RulerMarkerX1_Percent = double.Parse(param["defaultXSlider1Val"], CultureInfo.InvariantCulture);

        RulerMarkerY2_Percent = double.Parse(param["defaultYSlider2Val"], CultureInfo.InvariantCulture);
        RulerMarkerY1_Percent = double.Parse(param["defaultYSlider1Val"], CultureInfo.InvariantCulture);

        SplitWidth = double.Parse(param["SplitWidth"], CultureInfo.InvariantCulture);
        XFOV = double.Parse(param["XFOV"], CultureInfo.InvariantCulture);
      }
    }

    /// <summary>
    /// Searches a window of one focus unit either side of the current focus, clipped to the limits.
    /// For example, FocusValue 4.5 with MinFocusValue 0 and MaxFocusValue 5 scans from 3.5 to 5.
    /// </summary>
    protected override void OnAutoFocus()
    {
      AutoFocusParameters param = new AutoFocusParameters()
      {
        FocusMotorType = FocusMotorType.AutoFocus,
        CalibrateType = _calibrateType,
        StepSize = _autoFocusStepSize,
        StartPosition = FocusValue,
        MaxPosition = Math.Min(MaxFocusValue, (FocusValue + 1)),
        MinPosition = Math.Max(MinFocusValue, (FocusValue - 1)),
        ROI = null,
        LightName = _light.Name
      };

      base.OnAutoFocus(param);
    }
    /// <summary>
    /// Runs automatic detection after three gates. The installed core must be the optical
    /// calibration type, the parameter must be "All", and the user must confirm the reticle is
    /// installed. This method only sends the request; the result arrives in
    /// OnUpdateAlignmentCenterReturn.
    /// </summary>
    protected override void OnAutoParameters(object val)
    {
      try
      {
        //Check calibration core is installed.
        if (!SessionInsData.InstrumentConfiguration.MgCore.InstalledCoreConfig.IsOpticalCalibrationCoreType())
        {
          _dialogService.ShowOkDialog("The Calibration Core must be installed to perform optical calibration and camera alignment.", "Optical Calibration", MessageBoxImage.Error);
          return;
        }
        // A null val throws here and is logged by the catch below, with nothing sent.
        string param = val.ToString();
        if (param != "All")
        {
          ToastNotifications.ShowWarningToast("Unknown Auto Parameter: " + param + ".", true);
          return;
        }
        bool result = _dialogService.ShowYesNoDialog("Please install the calibration reticle.  Proceed?", "Optical Alignment");
        if (!result)
        {
          return;
        }

        // Uses the same ±1 focus window as OnAutoFocus, but it is sent as JSON inside the
        // AutoParameters command instead of being run as a separate auto-focus.
        AutoFocusParameters param2 = new AutoFocusParameters()
        {
          FocusMotorType = FocusMotorType.AutoFocus,
          CalibrateType = _calibrateType,
          StepSize = _autoFocusStepSize,
          StartPosition = FocusValue,
          MaxPosition = Math.Min(MaxFocusValue, (FocusValue + 1)),
          MinPosition = Math.Max(MinFocusValue, (FocusValue - 1)),
          ROI = null,
          LightName = _light.Name
        };
        SessionInsData.CalibrationText += "Init System.\n";

        // The command carries the calibration type, the "All" parameter and the focus settings,
        // and is addressed to the session instrument's IP.
        CommandMessage commandMessage = new CommandMessage(CommandType.AutoParameters);
        commandMessage.TargetIPAddress = SessionInsData.IPAddress;
        commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CalibrateType], $"{CalibrateType}");
        commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CalibrationParameter], param ?? "");
        commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.AutoFocusData], BranoTro.Common.Serialization.ToJson(param2));
        _centralController.SendToInstrument(commandMessage);

        // Disables the button until a CalibrationParametersReturnEvent arrives. If the send
        // throws, these lines are skipped and the button keeps its previous state.
        ButtonLabel = "Detecting...";
        IsAutoButtonOK = false;
      }
      catch (Exception ex)
      {
        LCLog.Error($"OnAutoParameters error: {ex.Message}", ex);
      }
    }

    /// <summary>
    /// Rebuilds the live rows from Xoc, Yoc, CameraTilt and the pixel deltas. The results object
    /// evaluates them, and each row's status is looked up by key, showing "n/a" when that key is
    /// absent. Before init, the table is just emptied.
    /// </summary>
    protected override void UpdateCurrentDataTable()
    {
      CurrentDatatable.Clear();
      if (!IsSystemInitOK)
      {
        return;
      }

      Dictionary<string, EvalResult> values = new OpticsAlignmentTestResults(
                            SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                            SessionInsData?.InstrumentProductInfo?.InstrumentName,
                            SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                            SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                            null, null,
                            new PeriscopeCalibrationResultsData(null, 0, new Point2D(Xoc, Yoc), 0, 0),
                            CameraTilt, DeltaXPixels, DeltaYPixels).EvaluateAll();

      // N0 rounds to whole pixels with the current culture's group separator; for example, 1234.6
      // becomes "1,235" in en-US.
      CurrentDatatable.Add(new ParameterModel("Xoc", "TextBox", Xoc.ToString("N0"), "Center Position(Xoc)", true, values.ContainsKey("ImagingOffsetX") ? values["ImagingOffsetX"].ToString() : "n/a"));
      CurrentDatatable.Add(new ParameterModel("Yoc", "TextBox", Yoc.ToString("N0"), "Center Position(Yoc)", true, values.ContainsKey("ImagingOffsetY") ? values["ImagingOffsetY"].GetEnumDesc() : "n/a"));

      CurrentDatatable.Add(new ParameterModel("Rotation", "TextBox", DeltaYPixels.ToString("N1"), "DeltaY (px)", true, values.ContainsKey("CameraTilt") ? values["CameraTilt"].GetEnumDesc() : "n/a"));

      // Derived limit equal to DeltaXPixels times SplitWidth divided by XFOV. For example, 2000 ×
      // 0.020 / 7.065 ≈ 5.66, printed with two decimals.
      CurrentDatatable.Add(new ParameterModel("DeltaYLimit", "TextBox", (DeltaXPixels * SplitWidth / XFOV).ToString("F2"), "DeltaY Limit (px)", true, "n/a"));
      CurrentDatatable.Add(new ParameterModel("DeltaX", "TextBox", DeltaXPixels.ToString("N1"), "DeltaX (px)", true, "n/a"));
      CurrentDatatable.Add(new ParameterModel("LeftX", "TextBox", LeftX.ToString("N1"), "LeftX (px)", true, "n/a"));
      CurrentDatatable.Add(new ParameterModel("RightX", "TextBox", RightX.ToString("N1"), "RightX (px)", true, "n/a"));
      CurrentDatatable.Add(new ParameterModel("LeftY", "TextBox", LeftY.ToString("N1"), "LeftY (px)", true, "n/a"));
      CurrentDatatable.Add(new ParameterModel("RightY", "TextBox", RightY.ToString("N1"), "RightY (px)", true, "n/a"));
    }

    /// <summary>
    /// Shows the stored centre from the given configuration. The table is left empty before init or
    /// when no detected optical centre fiducial is stored. The evaluation uses the stored offset,
    /// or (0, 0) when that offset is null, with zero tilt and zero deltas.
    /// </summary>
    protected override void UpdateSavedDataTable(SystemConfig config)
    {
      SavedDatatable.Clear();
      if (!IsSystemInitOK)
      {
        return;
      }

      CalibrationReticlePeriScopeOpticalModuleData periConfig = config.PeriscopeReticleConfig;
      bool periocDone = periConfig.DetectedOpticalCenterFiducial != null;
      if (!periocDone)
      {
        return;
      }

      Dictionary<string, EvalResult> values = new OpticsAlignmentTestResults(
       SessionInsData?.InstrumentProductInfo?.InstrumentSN,
       SessionInsData?.InstrumentProductInfo?.InstrumentName,
       SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
       SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
       null, null,
       new PeriscopeCalibrationResultsData(null, 0,
                     config.PeriscopeReticleConfig.DetectedOpticalCenterFiducial?.DetectedImagingOffset != null ? config.PeriscopeReticleConfig.DetectedOpticalCenterFiducial.DetectedImagingOffset : new Point2D(0, 0),
                     config.PeriscopeReticleConfig.DetectedOpticalCenterFiducial != null ? config.PeriscopeReticleConfig.DetectedOpticalCenterFiducial.DetectedExposureTime : 0, 0),
       0, 0, 0).EvaluateAll();

      // periocDone is already true at this point, so the status depends only on whether the
      // evaluation produced an ImagingOffsetX or ImagingOffsetY entry. A null stored offset gives
      // an empty value cell.
      SavedDatatable.Add(new ParameterModel("Xoc", "TextBox", periConfig.DetectedOpticalCenterFiducial?.DetectedImagingOffset?.X.ToString("N0") ?? "", "Center Position(Xoc)", true, (((values.ContainsKey("ImagingOffsetX")) & periocDone)) ? values["ImagingOffsetX"].ToString() : ""));
      SavedDatatable.Add(new ParameterModel("Yoc", "TextBox", periConfig.DetectedOpticalCenterFiducial?.DetectedImagingOffset?.Y.ToString("N0") ?? "", "Center Position(Yoc)", true, (((values.ContainsKey("ImagingOffsetY")) & periocDone)) ? values["ImagingOffsetY"].ToString() : ""));
      SavedDatatable.Add(new ParameterModel("Certification", "TextBox", config.PeriscopeReticleConfig.IsCenterCertified ? "Yes" : "No", "Centre Certification", false, null));

      // The time row appears only when a calibration time is stored. It is formatted with the
      // application's date format plus the text from ToLocation.
      if (config.PeriscopeReticleConfig.CalibrationTime.HasValue)
      {
        DateTimeOffset calibTime = (DateTimeOffset)config.PeriscopeReticleConfig.CalibrationTime;
        string strDate = calibTime.ToString(Constants.SolmetoCalDateTimeFormat) + " (" + calibTime.ToLocation() + ")";
        SavedDatatable.Add(new ParameterModel("Calibration Time", "TextBox", strDate, "Calibration Time", true, null));
      }
    }

    /// <summary>
    /// Certification is a single flag on the periscope reticle configuration. Both store paths set
    /// it just before the configuration is serialized and sent.
    /// </summary>
    protected override void SetCertify(SystemConfig config, bool certify)
    {
      config.PeriscopeReticleConfig.IsCenterCertified = certify;
    }
    /// <summary>
    /// Certifying requires a stored fiducial that also has an imaging offset; if either is null,
    /// the result is false.
    /// </summary>
    protected override bool CanCertify(SystemConfig config)
    {
      CalibrationReticlePeriScopeOpticalModuleData periConfig = config.PeriscopeReticleConfig;
      return (periConfig.DetectedOpticalCenterFiducial != null && periConfig.DetectedOpticalCenterFiducial.DetectedImagingOffset != null);
    }

    /// <summary>
    /// Handles the reply to OnAutoParameters. The button is reset for any reply, but only replies
    /// matching this page's CalibrateType are processed, and that work runs on the UI dispatcher.
    /// </summary>
    private void OnUpdateAlignmentCenterReturn(CalAutoParameters data)
    {
      string username, notes;
      ButtonLabel = "Auto";
      IsAutoButtonOK = true;
      if (data.CalType == CalibrateType)
      {
        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
          LCLog.Debug($"Processing response event");
          // Notification 'response' not retrieved in the timeout duration
          if (data.ParamStr == null)
          {
            // Cancelling the popup saves nothing. Confirming records a failed run in history with
            // null results data, zero tilt and deltas, and the current image.
            if (!TryGetUsernameFromPopup(out username, out notes, "Camera Alignment Detection failed.", null, false, true))
            {
              return;
            }

            //4. Save to SolmetoCal history
            SolmetoCalResults.AddOrUpdate(new OpticsAlignmentTestResults(
              SessionInsData?.InstrumentProductInfo?.InstrumentSN,
              SessionInsData?.InstrumentProductInfo?.InstrumentName,
              SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
              SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
              username, notes, null, 0, 0, 0),
              SessionInsData.CurrentLxImage);
            LCLog.Debug($"Saved Image");
            return;
          }

          // The reply's focus position and exposure become the page values, so they are what the
          // history entry and SaveCenterData record later.
          SystemConfig instrumentConfig = SessionInsData.InstrumentConfiguration;
          FocusValue = data.FocusPos;
          ExpValue = data.Exp;

          // ParamStr holds JSON for a tuple of the centre cross and the list of detected
          // resolution markers.
          Tuple<Cross, List<ResolutionMarker>> resp = BranoTro.Common.Serialization.FromJson<Tuple<Cross, List<ResolutionMarker>>>(data.ParamStr);
          Cross crossInMiddle = resp.Item1;
          List<ResolutionMarker> detectedMarkerList = resp.Item2;
          // A payload missing the cross, the marker list or a marker on either side is recorded
          // as a failed detection in the same way as a timeout.
          if (crossInMiddle == null || detectedMarkerList == null
            || !detectedMarkerList.Any(m => m.DesignDistanceToCenterInMM.X < 0)
            || !detectedMarkerList.Any(m => m.DesignDistanceToCenterInMM.X > 0))
          {
            {
              if (!TryGetUsernameFromPopup(out username, out notes, "Camera Alignment Detection failed.", null, false, true))
              {
                return;
              }

              //4. Save to SolmetoCal history
              SolmetoCalResults.AddOrUpdate(new OpticsAlignmentTestResults(
                SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                SessionInsData?.InstrumentProductInfo?.InstrumentName,
                SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                username, notes, null, 0, 0, 0),
                SessionInsData.CurrentLxImage);
              LCLog.Debug($"Saved Image");
              return;
            }
          }

          // Markers left of centre by design have negative X and right ones positive. With several
          // markers on one side, the last one in the list wins. The check above guarantees both
          // variables end up non-null.
          BrineTo.DataModel.ResolutionMarker detectedLeftArrow = null;
          BrineTo.DataModel.ResolutionMarker detectedRightArrow = null;

          foreach (BrineTo.DataModel.ResolutionMarker r in detectedMarkerList)
          {
            if (r.DesignDistanceToCenterInMM.X < 0)
            {
              detectedLeftArrow = r;
            }
            if (r.DesignDistanceToCenterInMM.X > 0)
            {
              detectedRightArrow = r;
            }
          }
          // Pixel size falls back to 0.001725 when the configuration value is not positive. For
          // example, DeltaYPixels 10 gives DeltaYmm 0.01725.
          double imagingPixelSize = instrumentConfig.PeriscopeReticleConfig.PixelResolution > 0 ? instrumentConfig.PeriscopeReticleConfig.PixelResolution : 0.001725;

          LeftX = detectedLeftArrow.LocationInPixel.X;
          RightX = detectedRightArrow.LocationInPixel.X;
          LeftY = detectedLeftArrow.LocationInPixel.Y;
          RightY = detectedRightArrow.LocationInPixel.Y;

          DeltaYPixels = Math.Abs(detectedRightArrow.LocationInPixel.Y - detectedLeftArrow.LocationInPixel.Y);
          DeltaXPixels = Math.Abs(detectedRightArrow.LocationInPixel.X - detectedLeftArrow.LocationInPixel.X);
          DeltaYmm = DeltaYPixels * imagingPixelSize;
          DeltaXmm = DeltaXPixels * imagingPixelSize;

          // Rotation is in degrees. For example, 0.5° gives tan ≈ 0.0087269, which times an image
          // width of 2000 gives about 17.45 px of tilt.
          CameraTilt = (Math.Tan(((crossInMiddle.Rotation) * Math.PI) / 180) * ActiveLxImage.ImageWidth);
          var uCenter = crossInMiddle.CenterPosition;

          // lenX is half the tilt, and lenY is the same tangent times half the height; lenY widens
          // the X markers and lenX widens the Y markers. With width 2000, height 1500, rotation
          // 0.5° and centre (1000, 750), X1 ≈ 0.4967, X2 ≈ 0.5033, Y1 ≈ 0.5058 and Y2 ≈ 0.4942.
          double lenX = Math.Abs(CameraTilt / 2);
          double lenY = Math.Abs(Math.Tan(((crossInMiddle.Rotation) * Math.PI) / 180) * ActiveLxImage.ImageHeight / 2);
          // Zeroing first makes each following assignment a real change, so SetProperty raises a
          // notification even when the new value equals the old one, unless that value is zero.
          RulerMarkerX1_Percent = 0;
          RulerMarkerX2_Percent = 0;
          RulerMarkerY1_Percent = 0;
          RulerMarkerY2_Percent = 0;

          RulerMarkerX2_Percent = (uCenter.X + lenY) / ActiveLxImage.ImageWidth;
          RulerMarkerX1_Percent = (uCenter.X - lenY) / ActiveLxImage.ImageWidth;
          RulerMarkerY1_Percent = 1 - (uCenter.Y - lenX) / ActiveLxImage.ImageHeight;
          RulerMarkerY2_Percent = 1 - (uCenter.Y + lenX) / ActiveLxImage.ImageHeight;

          //3. Create SolmetoCal history results 
          OpticsAlignmentTestResults alignmentResults = new OpticsAlignmentTestResults(
              SessionInsData?.InstrumentProductInfo?.InstrumentSN,
              SessionInsData?.InstrumentProductInfo?.InstrumentName,
              SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
              SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
              "", "",
              new PeriscopeCalibrationResultsData(null, 0, new Point2D(uCenter.X, uCenter.Y), ExpValue, FocusValue),
              CameraTilt, DeltaXPixels, DeltaYPixels);
          // The popup reports the pass/fail evaluation. Cancelling leaves the configuration and
          // history unchanged, though the markers and deltas set above stay on screen.
          if (!TryGetUsernameFromPopup(out username, out notes, "Camera Alignment Detection is successful.\nCenter result and camera tilt is shown. Values within tolerance = " + alignmentResults.Evaluate().ToString()
            + "\nAdjust camera following MWI 514__1056, Section 2", "Camera Alignment and Center Calibration", false, isPass: alignmentResults.Evaluate() == EvalResult.Pass))
          {
            return;
          }

          // SaveCenterData stores Xoc and Yoc, the slider midpoints, not the detected cross
          // centre. The configuration is then marked certified and the saved table refreshed
          // before serialization, so the instrument receives the new offset, time and flag.
          SaveCenterData(instrumentConfig);
          SetCertify(instrumentConfig, true);
          UpdateSavedDataTable(instrumentConfig);

          //Send Store Instrument
          CommandMessage storeCalibCommandMessage = new CommandMessage(CommandType.UpdateInstrumentData);
          // The whole configuration is sent as JSON, with IsNormalSwipe set to "False".
          storeCalibCommandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.InstrumentConfig], BranoTro.Common.Serialization.ToJson(instrumentConfig));
          storeCalibCommandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.IsNormalSwipe], "False");
          storeCalibCommandMessage.TargetIPAddress = SessionInsData.IPAddress;
          _centralController.SendToInstrument(storeCalibCommandMessage);

          //4. Save to SolmetoCal history
          alignmentResults.Username = username;
          alignmentResults.Notes = notes;
          SolmetoCalResults.AddOrUpdate(alignmentResults, SessionInsData.CurrentLxImage);

          ToastNotifications.ShowInfoToast("Camera Alignment and Optical Center results are saved to history and instrument: " + SessionInsData.InstrumentProductInfo.InstrumentName + ".", true);
        }));
      }
    }
    /// <summary>
    /// Manual store path. After the core check and a confirmation popup showing the evaluation of
    /// the live values, only the "Center" parameter is accepted. Any other value throws inside the
    /// try and is logged, leaving the configuration unchanged, although the popup was already
    /// shown.
    /// </summary>
    protected override void OnUpdateParameters(object val)
    {
      //Check calibration core is installed.
      if (!SessionInsData.InstrumentConfiguration.MgCore.InstalledCoreConfig.IsOpticalCalibrationCoreType())
      {
        _dialogService.ShowOkDialog("The Calibration Core must be installed to perform optical calibration and camera alignment.", "Optical Calibration", MessageBoxImage.Error);
        return;
      }
      if (val is null)
      {
        LCLog.Error($"Error: null configuration value to store");
        return;
      }
      // Evaluates the live Xoc, Yoc, tilt and deltas; the same object later becomes the history
      // entry.
      OpticsAlignmentTestResults results = new OpticsAlignmentTestResults(
        SessionInsData?.InstrumentProductInfo?.InstrumentSN,
        SessionInsData?.InstrumentProductInfo?.InstrumentName,
        SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
        SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
        "", "",
        new PeriscopeCalibrationResultsData(null, 0, new Point2D(Xoc, Yoc), 0, 0),
        CameraTilt, DeltaXPixels, DeltaYPixels);
      //3. Get username and additional notes
      if (!TryGetUsernameFromPopup(out string username, out string notes, $"Are you sure to store the results?\nValues are within tolerance = {results.Evaluate()}", "Store Optical Center Offset", false, isPass: results.Evaluate() == EvalResult.Pass))
      {
        return;
      }

      try
      {
        SystemConfig instrumentConfig = SessionInsData.InstrumentConfiguration;
        string param = val.ToString();
        switch (param)
        {
          case "Center":
            SaveCenterData(instrumentConfig);
            break;
          default:
            throw new Exception("Unkown calibration parameter " + param);
        }
        // Runs only after a known parameter was saved. The order matches the detection path: save,
        // certify, refresh the table, send, then record history.
        SetCertify(instrumentConfig, true);
        UpdateSavedDataTable(instrumentConfig);
        LCLog.Debug($"Save calibration parameter {param}");
        SessionInsData.CalibrationText += $"Update Optical Calibration Parameter {param}.\n";

        //Send to Instrument
        CommandMessage storeCalibCommandMessage = new CommandMessage(CommandType.UpdateInstrumentData);
        storeCalibCommandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.InstrumentConfig], BranoTro.Common.Serialization.ToJson(instrumentConfig));
        storeCalibCommandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.IsNormalSwipe], "False");
        storeCalibCommandMessage.TargetIPAddress = SessionInsData.IPAddress;
        _centralController.SendToInstrument(storeCalibCommandMessage);

        //4. Save to SolmetoCal history
        results.Username = username;
        results.Notes = notes;
        SolmetoCalResults.AddOrUpdate(results, SessionInsData.CurrentLxImage);

        ToastNotifications.ShowInfoToast("Camera Alignment and Optical Center results are saved to the history and instrument: " + SessionInsData.InstrumentProductInfo.InstrumentName + ".", true);
      }
      catch (Exception ex)
      {
        LCLog.Error($"Error saving optical calibration parameters: {ex.Message}", ex);
      }
    }

    /// <summary>
    /// Loads a stored value back onto the page. Only "Center" is known; anything else is logged as
    /// an error.
    /// </summary>
    protected override void OnLoadParameters(object val)
    {
      if (val is null)
      {
        LCLog.Error($"Error: null configuration value to load");
        return;
      }
      try
      {
        string param = val.ToString();

        switch (param)
        {
          case "Center":
            RestoreCenterData(true);
            break;
          default:
            throw new Exception("Unknown calibration parameter " + param);
        }
        LCLog.Debug($"Load calibration parameter {param}");
        SessionInsData.CalibrationText += $"Load Optical Calibration Parameter {param}.\n";
      }
      catch (Exception ex)
      {
        LCLog.Error($"Error loading optical calibration parameters: {ex.Message}", ex);
      }
    }

    /// <summary>
    /// Writes the current centre into the given configuration in place, creating the detected
    /// fiducial from OpticalCenterFiducial on first use. The offset becomes (Xoc, Yoc); for
    /// example, sliders 100/300 and 200/600 give (200, 400). Calibration time and exposure are
    /// refreshed on every call.
    /// </summary>
    private void SaveCenterData(SystemConfig config)
    {
      //Store the Centre Image Parameters
      CalibrationReticlePeriScopeOpticalModuleData periConfig = config.PeriscopeReticleConfig;
      if (periConfig.DetectedOpticalCenterFiducial == null)
      {
        // Position and offset start out null; the offset is filled in just below.
        periConfig.DetectedOpticalCenterFiducial = new DetectedFiducial(periConfig.OpticalCenterFiducial)
        {
          DetectedExposureTime = ExpValue,
          DetectedLightName = periConfig.FiducialDetectionLightSource,
          DetectedPosition = null,
          DetectedImagingOffset = null
        };
      }
      periConfig.DetectedOpticalCenterFiducial.DetectedImagingOffset = new Point2D(Xoc, Yoc);

      periConfig.CalibrationTime = DateTimeOffset.Now;
      periConfig.DetectedOpticalCenterFiducial.DetectedExposureTime = ExpValue;
    }
    /// <summary>
    /// Moves the ruler markers to bracket the centre stored in the session configuration, and
    /// restores the stored exposure when it is positive. Xoc and Yoc are not changed here. Without
    /// a stored fiducial and offset, it only shows an error toast, and only when showError is set.
    /// </summary>
    private void RestoreCenterData(bool showError = true)
    {
      SystemConfig instrumentConfig = SessionInsData.InstrumentConfiguration;
      CalibrationReticlePeriScopeOpticalModuleData periConfig = instrumentConfig.PeriscopeReticleConfig;

      if (periConfig.DetectedOpticalCenterFiducial == null || periConfig.DetectedOpticalCenterFiducial.DetectedImagingOffset == null)
      {
        if (showError)
        { 
          ToastNotifications.ShowErrorToast("Load Optical Center: Periscope Optical Center is not stored", false); 
        }
        return;
      }

      if(periConfig.DetectedOpticalCenterFiducial.DetectedExposureTime > 0)
      {
        ExpValue = periConfig.DetectedOpticalCenterFiducial.DetectedExposureTime;
      }

      double lenX = periConfig.DetectedOpticalCenterFiducial.DetectedImagingOffset.X;
      double lenY = periConfig.DetectedOpticalCenterFiducial.DetectedImagingOffset.Y;
      double lineWidthPixels = 3;
      if (periConfig.PixelResolution > 0)
      {
        // Half the fiducial line thickness in pixels; for example, 0.01 / 0.002 / 2 gives 2.5. A
        // width of 3 is used when the pixel resolution is not positive.
        lineWidthPixels = periConfig.OpticalCenterFiducialLineThinkness / periConfig.PixelResolution / 2;
      }

      // Zeroing first forces a change notification for each marker, as in the detection path.
      RulerMarkerX1_Percent = 0;
      RulerMarkerX2_Percent = 0;
      RulerMarkerY1_Percent = 0;
      RulerMarkerY2_Percent = 0;

      // Markers sit half a line width either side of the stored centre, as fractions of the image,
      // with Y counted from the bottom. A centre of (1000, 750) on a 2000 × 1500 image with 2.5 px
      // gives X 0.49875 and 0.50125, and Y1 ≈ 0.5017 and Y2 ≈ 0.4983.
      RulerMarkerX2_Percent = (lenX + lineWidthPixels) / ActiveImage.Width;
      RulerMarkerX1_Percent = (lenX - lineWidthPixels) / ActiveImage.Width;
      RulerMarkerY1_Percent = 1 - (lenY - lineWidthPixels) / ActiveImage.Height;
      RulerMarkerY2_Percent = 1 - (lenY + lineWidthPixels) / ActiveImage.Height;
    }

    /// <summary>
    /// Midpoint of two slider values; for example, 100 and 300 give 200, and swapping them gives
    /// the same result.
    /// </summary>
    private void CalculateCentreOffset(double val1, double val2, out double axisCentre)
    {

      axisCentre = ((val1 + val2) / 2);
    }
  }
}
