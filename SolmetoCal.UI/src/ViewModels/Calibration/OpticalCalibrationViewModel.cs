/*
 * Runs a periscope optical calibration page: two ruler markers per axis are placed over a reticle,
 * either by hand or from an instrument-side auto routine. Their pixel positions and known
 * millimetre spacing become per-axis and average pixel resolution, a centre offset and a focus
 * position. Requests to the instrument go out through the calibration manager, the base class or
 * CentralControl, and replies arrive as aggregator events whose handlers queue UI work on the
 * dispatcher. Saving writes the current values into the session's PeriscopeReticleConfig, sends
 * the whole configuration back and records an OpticalCalibration1Results entry; loading only
 * copies stored values back into the UI. CurrentDatatable reflects live values and SavedDatatable
 * the stored configuration, and both stay empty until the optical init reply reports success.
 */
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.UI;
using static BranoTro.Common.UnityIoC;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Results;
using BrineTo.DataModel;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using Unity;
using SolmetoCal.UI.Extensions;
using System.ComponentModel;
using System.Globalization;

namespace SolmetoCal.UI.ViewModels.Calibration
{
    /// <summary>
    /// Class to handle the Instrument Optical Calibration Part 1.  This tab is used to calibrate pixel resolution and focus.
    /// </summary>
    public class OpticalCalibrationViewModel : BaseCalibrationViewModel
    {
        #region Public properties

        /// <summary>
        /// Rows for the live, not yet stored values. UpdateCurrentDataTable clears and refills this
        /// same collection rather than assigning a new one.
        /// </summary>
        private ObservableCollection<ParameterModel> _currentdatatable = new ObservableCollection<ParameterModel>();
        public ObservableCollection<ParameterModel> CurrentDatatable
        {
            get => _currentdatatable;
            set
            {
                SetProperty(ref _currentdatatable, value);
                // SetProperty only notifies when the reference changes; this extra call notifies
                // again even when the same collection is assigned.
                RaisePropertyChanged("CurrentDatatable");
            }
        }

        /// <summary>
        /// Rows for the values held in the instrument configuration, cleared and refilled by
        /// UpdateSavedDataTable.
        /// </summary>
        private ObservableCollection<ParameterModel> _saveddatatable = new ObservableCollection<ParameterModel>();
        public ObservableCollection<ParameterModel> SavedDatatable
        {
            get => _saveddatatable;
            set
            {
                SetProperty(ref _saveddatatable, value);
                RaisePropertyChanged("SavedDatatable");
            }
        }

        /// <summary>
        /// Used for the modal dialogs in this class: the missing calibration core error and the
        /// reticle confirmation before an auto run.
        /// </summary>
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Pixel position of the first X marker. UpdateCurrentDataTable shows X2Val - X1Val, and
        /// SaveResolutionData stores the pair as a Range.
        /// </summary>
        private double _X1Val;
        public double X1Val
        {
            get => _X1Val;
            set
            {
                SetProperty(ref _X1Val, value);
                // The out argument is the backing field, so _xResolution is written directly and
                // the XResolution setter is bypassed. Inside CalculateResolution the new value is
                // already visible to the PixelResolution average.
                CalculateResolution(X1Val, X2Val, PixelUserMeasurementX, out _xResolution);
                // Xoc is also written through its field. It is the truncated midpoint of the two X
                // markers.
                CalculateCentreOffset(X1Val, X2Val, out _Xoc);
            }
        }

        private double _X2Val;
        public double X2Val
        {
            get => _X2Val;
            set
            {
                SetProperty(ref _X2Val, value);
                CalculateResolution(X1Val, X2Val, PixelUserMeasurementX, out _xResolution);
                CalculateCentreOffset(X1Val, X2Val, out _Xoc);
            }
        }

        private double _Y1Val;
        public double Y1Val
        {
            get => _Y1Val;
            set
            {
                SetProperty(ref _Y1Val, value);
                CalculateResolution(Y1Val, Y2Val, PixelUserMeasurementY, out _yResolution);
                CalculateCentreOffset(Y1Val, Y2Val, out _Yoc);
            }
        }

        private double _Y2Val;
        public double Y2Val
        {
            get => _Y2Val;
            set
            {
                SetProperty(ref _Y2Val, value);
                CalculateResolution(Y1Val, Y2Val, PixelUserMeasurementY, out _yResolution);
                CalculateCentreOffset(Y1Val, Y2Val, out _Yoc);
            }
        }

        /// <summary>
        /// Known millimetre distance between the two X markers. Changing it affects only the
        /// resolution, not the centre offset, so CalculateCentreOffset is not called here.
        /// </summary>
        private double _PixelUserMeasurementX;
        public double PixelUserMeasurementX
        {
            get => _PixelUserMeasurementX;
            set
            {
                SetProperty(ref _PixelUserMeasurementX, value);
                // The setters for X1Val, X2Val and this property are the only places XResolution
                // is recomputed.
                CalculateResolution(X1Val, X2Val, PixelUserMeasurementX, out _xResolution);
            }
        }

        /// <summary>
        /// Millimetres per pixel along X, set only through the out argument of CalculateResolution.
        /// </summary>
        private double _xResolution;
        public double XResolution
        {
            get => _xResolution;
            set => SetProperty(ref _xResolution, value);
        }

        /// <summary>
        /// Integer pixel midpoint of the X markers. SaveCenterData stores it with Yoc as the
        /// detected imaging offset.
        /// </summary>
        private int _Xoc;
        public int Xoc
        {
            get => _Xoc;
            set => SetProperty(ref _Xoc, value);
        }

        private int _Yoc;
        public int Yoc
        {
            get => _Yoc;
            set => SetProperty(ref _Yoc, value);
        }

        private double _PixelUserMeasurementY;
        public double PixelUserMeasurementY
        {
            get => _PixelUserMeasurementY;
            set
            {
                SetProperty(ref _PixelUserMeasurementY, value);
                CalculateResolution(Y1Val, Y2Val, PixelUserMeasurementY, out _yResolution);
            }
        }

        /// <summary>
        /// Millimetres per pixel along Y, set the same way as XResolution.
        /// </summary>
        private double _yResolution;
        public double YResolution
        {
            get => _yResolution;
            set => SetProperty(ref _yResolution, value);
        }

        /// <summary>
        /// Average pixel resolution in mm/pixel. When page parameters load, setting the marker
        /// lengths recomputes it from the current marker positions, so this starting value lasts
        /// only if no parameters are found.
        /// </summary>
        private double _PixelResolution = 17.0;
        public double PixelResolution
        {
            get => _PixelResolution;
            set
            {
                SetProperty(ref _PixelResolution, value);
                // Every change rebuilds the current table. A single slider move therefore rebuilds
                // it once through CalculateResolution.
                UpdateCurrentDataTable();
            }
        }

        /// <summary>
        /// Marker positions as fractions of the active image. X is measured from the left as
        /// pixel/width, while the Y fractions are written as 1 - pixel/height, so they count from
        /// the bottom edge.
        /// </summary>
        private double _RulerMarkerX1_Percent;
        public double RulerMarkerX1_Percent
        {
            get => _RulerMarkerX1_Percent;
            set => SetProperty(ref _RulerMarkerX1_Percent, value);
        }

        private double _RulerMarkerX2_Percent;
        public double RulerMarkerX2_Percent
        {
            get => _RulerMarkerX2_Percent;
            set => SetProperty(ref _RulerMarkerX2_Percent, value);
        }

        private double _RulerMarkerY1_Percent;
        public double RulerMarkerY1_Percent
        {
            get => _RulerMarkerY1_Percent;
            set => SetProperty(ref _RulerMarkerY1_Percent, value);
        }

        private double _RulerMarkerY2_Percent;
        public double RulerMarkerY2_Percent
        {
            get => _RulerMarkerY2_Percent;
            set => SetProperty(ref _RulerMarkerY2_Percent, value);
        }

        /// <summary>
        /// The four auto buttons show these labels when idle and AUTO_IN_PROGRESS_LABEL while an
        /// auto run is pending; SetAutoButtonsStatus switches between them.
        /// </summary>
        private const string DEFAULT_AUTO_CENTER_LABEL = "Auto Center";
        private const string DEFAULT_AUTO_PR_LABEL = "Auto Pr";
        private const string DEFAULT_AUTO_FPNP_LABEL = "Auto Fpnp";
        private const string DEFAULT_AUTO_ALL_LABEL = "Auto";
        private const string AUTO_IN_PROGRESS_LABEL = "Detecting...";

        private bool _autoOK = true;
        public bool IsAutoOK
        {
            // Auto commands are enabled only when the last auto run has finished and the optical
            // system init has succeeded. The non-short-circuit & still evaluates both sides.
            get => _autoOK & IsSystemInitOK;
            set
            {
                SetProperty(ref _autoOK, value);
                // Raised unconditionally so that AutoParametersCommand, which observes this
                // property, re-reads the combined value even when _autoOK itself did not change.
                RaisePropertyChanged("IsAutoOK");
            }
        }

        private string _autoCentreLabel = DEFAULT_AUTO_CENTER_LABEL;
        public string AutoCentreLabel
        {
            get => _autoCentreLabel;
            set => SetProperty(ref _autoCentreLabel, value);
        }

        private string _autoPrLabel = DEFAULT_AUTO_PR_LABEL;
        public string AutoPrLabel
        {
            get => _autoPrLabel;
            set => SetProperty(ref _autoPrLabel, value);
        }

        private string _autoFpnpLabel = DEFAULT_AUTO_FPNP_LABEL;
        public string AutoFpnpLabel
        {
            get => _autoFpnpLabel;
            set => SetProperty(ref _autoFpnpLabel, value);
        }

        private string _autoAllLabel = DEFAULT_AUTO_ALL_LABEL;
        public string AutoAllLabel
        {
            get => _autoAllLabel;
            set => SetProperty(ref _autoAllLabel, value);
        }

        #endregion Public properties

        #region constructor and destructor
        public OpticalCalibrationViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
        {
            _dialogService = dialogService;
            Title = "Optical Calibration Part 1";
            LCLog.Debug("OpticalCalibrationViewModel created");
            _regionManager = regionManager;

            // Fallback light for live image and auto focus. UpdateParameters replaces it when the
            // configuration names a fiducial detection light that GetLightByName can find.
            _light = new Light() { Name = "Green", Index = 0, Wavelength = 524 };
            _centralController = AppContainer.Resolve<CentralControl>();

            // Each command is re-evaluated when the Boolean property it observes raises
            // PropertyChanged, so init depends on EnableSystemInit and homing and live image
            // depend on IsSystemInitOK.
            InitSystemCommand = new DelegateCommand(OnInitSystem, CanInitSystem).ObservesCanExecute(() => EnableSystemInit);
            HomeAllCommand = new DelegateCommand(OnHomeAll, CanHomeAll).ObservesCanExecute(() => IsSystemInitOK);
            LiveImageCommand = new DelegateCommand(OnLiveImage, CanLiveImage).ObservesCanExecute(() => IsSystemInitOK);

            ResetZoomCommand = new DelegateCommand(OnInitResetZoom);
            ResetExposureCommand = new DelegateCommand(OnInitResetExposure);
            ResetFocusCommand = new DelegateCommand(OnInitResetFocus);
            // The command parameter is the operation name; OnAutoParameters accepts only "Center",
            // "Fpnp", "Pr" and "All".
            AutoParametersCommand = new DelegateCommand<object>(OnAutoParameters).ObservesCanExecute(() => IsAutoOK);

            // These five subscriptions carry the asynchronous replies for init, camera data,
            // instrument selection, auto focus and auto calibration. Destroy removes the same
            // five.
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Subscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<CameraGetDataReturnEvent>().Subscribe(OnGetCameraDataReturn);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<AutoFocusReturnEvent>().Subscribe(OnAutoFocusReturn);
            EventAggregator.GetEvent<CalibrationParametersReturnEvent>().Subscribe(OnUpdateCalibrationParameters);

            // When user has changed the focus slider, update the datatable with the new focus values.
            this.PropertyChanged += FocusPropertyChanged;

            // Runs at construction time. If SessionInsData or its configuration is not available
            // yet, the configuration-dependent limits and light are skipped and only the file
            // defaults apply.
            UpdateParameters();

            // The focus slider stays disabled until OnSystemInitReturn reports a successful
            // optical init.
            IsFocusSliderEnabled = IsSystemInitOK;
        }
        public override void Destroy()
        {
            base.Destroy();
            // Each unsubscribe mirrors a constructor subscription. A handler left subscribed would
            // keep this view model reachable from the aggregator and reacting after Destroy.
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Unsubscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<CameraGetDataReturnEvent>().Unsubscribe(OnGetCameraDataReturn);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<AutoFocusReturnEvent>().Unsubscribe(OnAutoFocusReturn);
            EventAggregator.GetEvent<CalibrationParametersReturnEvent>().Unsubscribe(OnUpdateCalibrationParameters);

            this.PropertyChanged -= FocusPropertyChanged;
        }
        #endregion constructor and destructor

        #region Public API

        /// <summary>
        /// Initialize the optical calibration system
        /// </summary>
        protected override void OnInitSystem()
        {
            try
            {
                // Nothing is sent without a connected instrument. The warning toast is the only
                // feedback and no state changes.
                if (SessionInsData == null || !SessionInsData.IsConnected)
                {
                    ToastNotifications.ShowWarningToast("Please Connect instrument first.");
                    return;
                }
                LCLog.Debug("OnInitSystem");
                // Setting the type before the request lets OnHomeAll and the auto-focus parameters
                // use the optical type. OnSystemInitReturn also accepts only replies tagged
                // Optical.
                CalibrateType = CalibrateType.Optical;
                SessionInsData.CalibrationText += $"Init System.\n";
                // The result does not come back from this call; it arrives later through
                // CalSystemInitReturnEvent and is handled by OnSystemInitReturn.
                _calibrationManager.OnInitCalSystem(CalibrateType.Optical);
            }
            catch (Exception ex)
            {
                // Failures are logged only; the user sees no dialog or toast from this path.
                LCLog.Error("OnInitCamera error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Move all axis to their home position
        /// </summary>
        protected override void OnHomeAll()
        {
            // Homes using the calibration type set by the last init request.
            base.OnHomeAll(_calibrateType);
        }

        /// <summary>
        /// Get one instance of the live image and update the main view window.
        /// </summary>
        protected override void OnLiveImage()
        {
            // Passes the light chosen by UpdateParameters or the constructor default.
            OnLiveImage(_light);
        }

        protected override void OnAutoFocus()
        {
            // The search window is one focus unit either side of the current position, clamped to
            // the configured limits. Example: FocusValue 5.2 with MaxFocusValue 6.0 and
            // MinFocusValue 0 gives MaxPosition 6.0 and MinPosition 4.2.
            AutoFocusParameters afParameters = new AutoFocusParameters
            {
                FocusMotorType = FocusMotorType.Periscope,
                CalibrateType = _calibrateType,
                StepSize = _autoFocusStepSize,
                StartPosition = FocusValue,
                MaxPosition = Math.Min(MaxFocusValue, FocusValue + 1),
                MinPosition = Math.Max(MinFocusValue, FocusValue - 1),
                ROI = null,
                LightName = _light.Name
            };

            base.OnAutoFocus(afParameters);
        }

        /// <summary>
        /// Update the display of values which can be certified with the current instrument readings
        /// </summary>
        protected override void UpdateCurrentDataTable()
        {
            // Cleared before the init check, so an uninitialised system shows an empty table
            // instead of stale rows.
            CurrentDatatable.Clear();
            if (!IsSystemInitOK)
            {
                return;
            }
            // A results object with no calibration time is built from the live values only to get
            // pass/fail text for each row. The centre offset comes from the current marker
            // midpoints.
            OpticalCalibration1Results results = new OpticalCalibration1Results(
                                            SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                            SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                            SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                            SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                                            null, null,
                                            new PeriscopeCalibrationResultsData(null, PixelResolution, new Point2D(Xoc, Yoc), ExpValue, FocusValue));
            // The Fpnp and Pr rows below read the "Focus" and "PixelRes" entries of this
            // evaluation as their status text.
            var evaluated = results.EvaluateAll();
            // Current Focus
            CurrentDatatable.Add(new ParameterModel("Fpnp", "TextBox",
            FocusValue.ToString("N3") ?? "",
            "Nominal Focus Position(Fpnp)", true, evaluated["Focus"].ToString()));
            // Current Pixel Resolution
            CurrentDatatable.Add(new ParameterModel("Pr", "TextBox",
            PixelResolution.ToString("N6") + " mm/pixel",
            "Average Pixel Resolution(Pr)", true, evaluated["PixelRes"].ToString()));
            // Not evaluated results
            CurrentDatatable.Add(new ParameterModel("Prx", "TextBox",
            XResolution.ToString("N6") + " mm/pixel",
            "X-Axis Pixel Resolution(Prx)"));
            // The per-axis rows show the two values that PixelResolution averages and carry no
            // evaluation text.
            CurrentDatatable.Add(new ParameterModel("Pry", "TextBox",
            YResolution.ToString("N6") + " mm/pixel",
            "Y-Axis Pixel Resolution(Pry)"));
            // Pixel span between the X markers with no decimals, using the current culture. For
            // example, 100.2 and 600.9 differ by 500.7, which shows as "501".
            CurrentDatatable.Add(new ParameterModel("XSliderDiff", "TextBox",
            string.Format("{0:N0}", X2Val - X1Val),
            "X Slider pixel difference", true));
            // The millimetre spacing entered for the X markers, shown with one decimal.
            CurrentDatatable.Add(new ParameterModel("XSliderMarkerDiff", "TextBox",
            string.Format("{0:N1} mm", PixelUserMeasurementX),
            "X Slider Marker difference", true));
            CurrentDatatable.Add(new ParameterModel("YSliderDiff", "TextBox",
            string.Format("{0:N0}", Y2Val - Y1Val),
            "Y Slider pixel difference", true));
            CurrentDatatable.Add(new ParameterModel("YSliderMarkerDiff", "TextBox",
            string.Format("{0:N1} mm", PixelUserMeasurementY),
            "Y Slider Marker difference", true));
        }

        /// <summary>
        /// Update the display of values which are stored on the instrument
        /// </summary>
        protected override void UpdateSavedDataTable(SystemConfig config)
        {
            // Cleared before the init check for the same reason as the current table.
            SavedDatatable.Clear();
            if (!IsSystemInitOK)
            {
                return;
            }
            // All displayed values come from the stored periscope reticle section, not from the
            // live sliders.
            CalibrationReticlePeriScopeOpticalModuleData scopeConf = config.PeriscopeReticleConfig;
            // Missing fiducial data falls back to a zero offset, zero exposure and zero focus, so
            // evaluation always has values to work on.
            OpticalCalibration1Results results = new OpticalCalibration1Results(
                                                SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                                SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                                SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                                SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                                                null, null,
                                                new PeriscopeCalibrationResultsData(
                                                    scopeConf.CalibrationTime,
                                                    scopeConf.PixelResolution,
                                                    scopeConf.DetectedOpticalCenterFiducial != null ? scopeConf.DetectedOpticalCenterFiducial.DetectedImagingOffset : new Point2D(0, 0),
                                                    scopeConf.DetectedOpticalCenterFiducial != null ? scopeConf.DetectedOpticalCenterFiducial.DetectedExposureTime : 0,
                                                    (scopeConf.DetectedOpticalCenterFiducial != null && scopeConf.DetectedOpticalCenterFiducial.DetectedPosition != null) ? scopeConf.DetectedOpticalCenterFiducial.DetectedPosition.Focus : 0)); // focus is calibration value not actual position
            // Unlike the current table, the rows below check each key before indexing and show
            // "n/a" when an entry is absent.
            var evaluated = results.EvaluateAll();
            // A stored resolution of zero or less is treated as no stored calibration, and the
            // table stays empty.
            if (scopeConf.PixelResolution > 0)
            {
                // The focus cell is blank when no detected position is stored, even though the
                // evaluation above then used a focus of 0.
                SavedDatatable.Add(new ParameterModel("Fpnp", "TextBox",
                    (scopeConf.DetectedOpticalCenterFiducial == null || scopeConf.DetectedOpticalCenterFiducial.DetectedPosition == null) ? "" : scopeConf.DetectedOpticalCenterFiducial.DetectedPosition.Focus.ToString("N3") ?? "",
                    "Nominal Focus Position(Fpnp)", true, evaluated.ContainsKey("Focus") ? evaluated["Focus"].ToString() : "n/a"));
                // Stored Pixel Resolution
                SavedDatatable.Add(new ParameterModel("Pr", "TextBox",
                    scopeConf.PixelResolution.ToString("N6") + " mm/pixel",
                    "Average Pixel Resolution(Pr)", true, evaluated.ContainsKey("PixelRes") ? evaluated["PixelRes"].ToString() : "n/a"));
                // Not evaluated results
                SavedDatatable.Add(new ParameterModel("Certification", "TextBox",
                    config.PeriscopeReticleConfig.IsCertified ? "Yes" : "No",
                    "Certification"));
                // The time row appears only when a calibration time is stored. It shows the shared
                // date format followed by the ToLocation text in parentheses.
                if (config.PeriscopeReticleConfig.CalibrationTime != null)
                {
                    DateTimeOffset stamp = config.PeriscopeReticleConfig.CalibrationTime.Value;
                    string timestamp = stamp.ToString(DataModel.Constants.SolmetoCalDateTimeFormat) + " (" + stamp.ToLocation() + ")";
                    SavedDatatable.Add(new ParameterModel("Calibration Time", "TextBox",
                        timestamp,
                        "Calibration Time", true));
                }
            }
        }

        private void FocusPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Moving the focus slider changes FocusValue, and the Fpnp row has to follow it.
            if (e.PropertyName == "FocusValue")
            {
                UpdateCurrentDataTable();
            }
        }

        protected void OnSystemInitReturn((bool result, CalibrateType calType, ScanPoint4D location) data)
        {
            // Replies for other calibration types share this event and are ignored here.
            if (data.calType == CalibrateType.Optical)
            {
                // The init result drives the focus slider and the auto buttons, and live image is
                // marked off after every optical init reply.
                IsSystemInitOK = data.result;
                IsLiveImage = false;
                IsFocusSliderEnabled = IsSystemInitOK;
                IsAutoOK = IsSystemInitOK;

                SessionInsData.CalibrationText += $"OnSystemInitReturn: IsSystemInitOK=> {IsSystemInitOK}, calType=> {data.calType}\n";

                if (IsSystemInitOK)
                {
                    // The event may be raised off the UI thread, so the bound properties are
                    // changed inside a dispatcher callback at Render priority.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new System.Action(() =>
                    {
                        UpdateInstrumentData();

                        // Order matters: UpdateParameters loads the file defaults first, then the
                        // reported focus position is applied. The stored Fpnp, centre and
                        // resolution values then overwrite both, and because resolution is
                        // restored last, its marker placement replaces the one from the centre
                        // restore.
                        UpdateParameters();
                        FocusValue = data.location.Focus;
                        // The false arguments suppress the "not stored" error toasts when a value
                        // is missing after init.
                        RestoreFpnpData(false);
                        RestoreCenterData(false);
                        RestoreResolutionData(false);

                        // Built last, after the restores, from the session configuration.
                        UpdateSavedDataTable(SessionInsData.InstrumentConfiguration);
                    }));
                }
            }
        }

        protected override void OnUpdateParameters(object val)
        {
            // Saving requires an optical calibration core; without one, only the dialog is shown
            // and nothing is changed.
            if (!SessionInsData.InstrumentConfiguration.MgCore.InstalledCoreConfig.IsOpticalCalibrationCoreType())
            {
                this._dialogService.ShowOkDialog("The Calibration Core must be installed to perform optical calibration.", "Optical Calibration", System.Windows.MessageBoxImage.Error);
                return;
            }
            if (val == null)
            {
                LCLog.Error("Error: null configuration value to store");
                return;
            }
            // The session configuration is edited directly by the Save methods below and then
            // serialised into the command message.
            SystemConfig config = SessionInsData.InstrumentConfiguration;
            // One timestamp is used for the preview results and for every CalibrationTime written
            // by the Save methods in this call.
            DateTimeOffset calTime = DateTimeOffset.Now;
            // Built from the live values before anything is saved, so the popup can show whether
            // they pass tolerance. The centre offset comes from the stored fiducial, not from Xoc
            // and Yoc.
            OpticalCalibration1Results results = new OpticalCalibration1Results(
                                            SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                            SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                            SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                            SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                                            "", "",
                                            new PeriscopeCalibrationResultsData(calTime, PixelResolution, config.PeriscopeReticleConfig.DetectedOpticalCenterFiducial != null ? config.PeriscopeReticleConfig.DetectedOpticalCenterFiducial.DetectedImagingOffset : new Point2D(0, 0), ExpValue, FocusValue));
            // The last argument tells the popup whether evaluation passed. Returning false cancels
            // the save before the configuration is touched.
            if (!this.TryGetUsernameFromPopup(out string name, out string notes, $"Are you sure to store the results?\nValues are within tolerance = {results.Evaluate()}", "Store Optical Calibration 1", false, true, results.Evaluate() == EvalResult.Pass))
            {
                // Cancel pressed from username input
                return;
            }
            try
            {
                string strVal = val.ToString();
                // An unknown name is detected only after the user has confirmed the popup. It
                // throws, is logged by the catch below, and no message is sent.
                switch (strVal)
                {
                    case "Fpnp":
                        SaveFpnpData(config, calTime);
                        break;

                    // Pr also stores the current focus, because the resolution is only valid for
                    // the focus it was measured at.
                    case "Pr":
                        SaveResolutionData(config, calTime);
                        SaveFpnpData(config, calTime);
                        break;

                    case "Center":
                        SaveCenterData(config, calTime);
                        break;

                    // All writes the same two groups as Pr; the centre offset is written only by
                    // the Center case.
                    case "All":
                        SaveResolutionData(config, calTime);
                        SaveFpnpData(config, calTime);
                        break;

                    default:
                        throw new Exception("Unkown calibration parameter " + strVal);
                }
                // Certification is set from CanCertify after any partial save, then the saved table
                // is rebuilt from the edited configuration before it is sent.
                this.SetCertify(config, CanCertify(config));
                UpdateSavedDataTable(config);
                #region Send Command to Instrument
                LCLog.Debug("Save calibration parameter " + strVal);
                SessionInsData.CalibrationText += $"Update Optical Calibration Parameter {strVal}.\n";

                // The entire configuration is sent, not just the changed section. The init
                // indicator is sent as the string "False".
                CommandMessage msg = new CommandMessage(CommandType.UpdateInstrumentConfiguration);
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Config], config.ToJson<SystemConfig>());
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.InitInd], false.ToString());
                msg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(msg);
                #endregion Send Command to Instrument
                // Save results
                results.Username = name;
                results.Notes = notes;
                // The history entry is recorded after the message is handed to CentralControl and
                // carries the user name and notes from the popup.
                SolmetoCalResults.AddOrUpdate(results, SessionInsData.CurrentLxImage);
                // Display toast with result
                ToastNotifications.ShowInfoToast("Pixel Resolution and Focus calibration results are saved to history and instrument " +
                    $"{SessionInsData.InstrumentProductInfo.InstrumentName}.");
            }
            catch (Exception ex)
            {
                LCLog.Error("Error saving optical calibration parameters: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Loading only changes UI properties. Nothing is sent to the instrument here, and the
        /// restore methods show error toasts when a value is missing.
        /// </summary>
        protected override void OnLoadParameters(object val)
        {
            if (val == null)
            {
                LCLog.Error("Error: null configuration value to load");
                return;
            }
            try
            {
                string strVal = val.ToString();
                switch (strVal)
                {
                    case "Fpnp":
                        RestoreFpnpData(true);
                        break;

                    // Pr also restores focus, matching the pairing used when saving.
                    case "Pr":
                        RestoreResolutionData(true);
                        RestoreFpnpData(true);
                        break;

                    case "Center":
                        RestoreCenterData(true);
                        break;

                    case "All":
                        // The resolution restore runs last, so when resolution markers are stored
                        // they replace the marker placement set by the centre restore.
                        RestoreFpnpData(true);
                        RestoreCenterData(true);
                        RestoreResolutionData(true);
                        break;

                    default:
                        // Caught below and only logged, so an unknown name gives no visible
                        // message.
                        throw new Exception("Unkown calibration parameter " + strVal);
                }
                LCLog.Debug("Load calibration parameter " + strVal);
                SessionInsData.CalibrationText += $"Load Optical Calibration Parameter {strVal}.\n";
            }
            catch (Exception ex)
            {
                LCLog.Error("Error loading optical calibration parameters: " + ex.Message, ex);
            }
        }

        protected override void OnAutoParameters(object val)
        {
            try
            {
                // Same core check as saving; without the optical core no auto run is started.
                if (!SessionInsData.InstrumentConfiguration.MgCore.InstalledCoreConfig.IsOpticalCalibrationCoreType())
                {
                    this._dialogService.ShowOkDialog("The Calibration Core must be installed to perform optical calibration.", "Optical Calibration", System.Windows.MessageBoxImage.Error);
                    return;
                }
                string strVal = val.ToString();
                // Names are checked before the reticle prompt so an unknown request never reaches
                // the instrument.
                if (strVal != "Center" && strVal != "Fpnp" && strVal != "Pr" && strVal != "All")
                {
                    ToastNotifications.ShowWarningToast("Unknown auto parameter " + strVal + ".");
                    return;
                }

                // Declining leaves the auto buttons enabled and sends nothing.
                bool confirm = this._dialogService.ShowYesNoDialog($"Please install the calibration reticle.  Proceed?", "Optical Calibration 1", MessageBoxImage.None);
                if (!confirm) return;

                // Stop camera
                if (IsLiveImage)
                {
                    OnLiveImage();
                    // Blocks the calling thread for 100 ms after the live image call and before
                    // the auto request is built.
                    Thread.Sleep(100);
                }

                // Same window as OnAutoFocus: one focus unit either side of the current position,
                // clamped to the limits.
                AutoFocusParameters afParameters = new AutoFocusParameters
                {
                    FocusMotorType = FocusMotorType.Periscope,
                    CalibrateType = _calibrateType,
                    StepSize = _autoFocusStepSize,
                    StartPosition = FocusValue,
                    MaxPosition = Math.Min(MaxFocusValue, FocusValue + 1),
                    MinPosition = Math.Max(MinFocusValue, FocusValue - 1),
                    ROI = null,
                    LightName = _light.Name
                };
                // The step size set in the initializer is overridden here, so auto calibration
                // always searches with 0.035 regardless of _autoFocusStepSize.
                afParameters.StepSize = 0.035; // Use finer step
                LCLog.Debug("OnAutoParameters");
                SessionInsData.CalibrationText += $"Init System.\n";
                // The operation name and the focus-search settings travel together. The reply
                // comes back through CalibrationParametersReturnEvent and is handled by
                // OnUpdateCalibrationParameters.
                CommandMessage msg = new CommandMessage(CommandType.AutoCalibratePeriscope);
                msg.TargetIPAddress = SessionInsData.IPAddress;
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CalibrateType], $"{CalibrateType}");
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CalParam], val.ToString());
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.AutoFocusData], afParameters.ToJson<AutoFocusParameters>());

                _centralController.SendToInstrument(msg);

                // Disables the auto buttons and shows the in-progress label.
                // OnUpdateCalibrationParameters turns them back on when the reply is handled.
                SetAutoButtonsStatus(false);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnAutoParameters error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Look for the presence of values to certify before writing the certify bit.
        /// </summary>
        protected override bool CanCertify(SystemConfig config)
        {
            // A configuration is certifiable when a focus position and resolution markers are
            // stored. The centre imaging offset is not part of this check.
            CalibrationReticlePeriScopeOpticalModuleData dataConf = config.PeriscopeReticleConfig;
            return (dataConf.DetectedOpticalCenterFiducial != null
                && dataConf.DetectedOpticalCenterFiducial.DetectedPosition != null
                && dataConf.PixelResolutionMarkers != null);
        }

        protected override void SetCertify(SystemConfig config, bool certify)
        {
            // Only sets the flag on the given configuration; it reaches the instrument when that
            // configuration is sent.
            config.PeriscopeReticleConfig.IsCertified = certify;
        }
        #endregion Public API

        #region Private helpers
        /// <summary>
        /// Integer midpoint truncated toward zero. Example: 101 and 600 average to 350.5, giving
        /// 350.
        /// </summary>
        void CalculateCentreOffset(double val1, double val2, out int axisCentre)
        {
            axisCentre = (int)((val1 + val2) / 2);
        }

        /// <summary>
        /// mm per pixel is the known spacing divided by the absolute pixel span, so marker order
        /// does not matter. Example: markers at 100 and 600 with 10 mm gives 0.02. Equal positions
        /// give 0 instead of a division by zero.
        /// </summary>
        void CalculateResolution(double val1, double val2, double pixelUserMeasurement, out double coordinateResolution)
        {
            if (val2 - val1 != 0)
            {
                coordinateResolution = pixelUserMeasurement / Math.Abs(val2 - val1);
            }
            else
            {
                coordinateResolution = 0;
            }
            // Averages both axes on every call. With X at 0.02 and Y at 0.03 the result is 0.025,
            // and an axis still at 0 halves the other. Assigning PixelResolution rebuilds the
            // current table.
            PixelResolution = (XResolution + YResolution) / 2;
        }

        private void UpdateParameters()
        {
            // Page defaults are read as string pairs. If any are present, every key read below
            // must exist, because the dictionary indexer throws on a missing key.
            Dictionary<string, string> fileContents = _calibrationManager.LoadPageParameters("OpticalCalibration");
            if (fileContents.Count() > 0)
            {
                // Invariant culture keeps "0.5" parsing the same on systems that use a comma as
                // decimal separator.
                MinExpValue = double.Parse(fileContents["exposureMin"], CultureInfo.InvariantCulture);
                MaxExpValue = double.Parse(fileContents["exposureMax"], CultureInfo.InvariantCulture);
                _defaultExpValue = double.Parse(fileContents["defaultExposure"], CultureInfo.InvariantCulture);
                if (SessionInsData?.InstrumentConfiguration != null)
                {
                    var config = SessionInsData.InstrumentConfiguration;
                    // A positive exposure stored for fiducial detection takes precedence over the
                    // file default.
                    if (config.PeriscopeReticleConfig.FiducialDetectionExposureTime > 0) _defaultExpValue = config.PeriscopeReticleConfig.FiducialDetectionExposureTime;
                    ExpValue = _defaultExpValue;
                    // If the named light is not found, the light chosen earlier is kept.
                    Light configLight = config.LightSource.GetLightByName(config?.PeriscopeReticleConfig?.FiducialDetectionLightSource);
                    if (configLight != null) _light = configLight;
                    // These limits clamp the auto-focus windows in OnAutoFocus and
                    // OnAutoParameters.
                    MinFocusValue = config.Focus.LowerLimit;
                    MaxFocusValue = config.Focus.UpperLimit;
                }
                _defaultFocusValue = double.Parse(fileContents["defaultFocus"], CultureInfo.InvariantCulture);
                // Marker defaults are fractions of the image in the same form the restore paths
                // write: X from the left, Y from the bottom.
                RulerMarkerX2_Percent = double.Parse(fileContents["defaultXSlider2Val"], CultureInfo.InvariantCulture);
                RulerMarkerX1_Percent = double.Parse(fileContents["defaultXSlider1Val"], CultureInfo.InvariantCulture);
                RulerMarkerY2_Percent = double.Parse(fileContents["defaultYSlider2Val"], CultureInfo.InvariantCulture);
                RulerMarkerY1_Percent = double.Parse(fileContents["defaultYSlider1Val"], CultureInfo.InvariantCulture);

                // Setting either length recomputes that axis's resolution, and therefore
                // PixelResolution.
                PixelUserMeasurementX = double.Parse(fileContents["defaultPixelUserMeasurementXMM"], CultureInfo.InvariantCulture);
                // This assignment runs last, so the PixelResolution it produces replaces the
                // earlier value and any default.
                PixelUserMeasurementY = double.Parse(fileContents["defaultPixelUserMeasurementYMM"], CultureInfo.InvariantCulture);
            }
        }
        private void SaveFpnpData(SystemConfig config, DateTimeOffset calTime)
        {
            CalibrationReticlePeriScopeOpticalModuleData scopeConf = config.PeriscopeReticleConfig;

            // A detected fiducial is created from the configured optical centre fiducial when none
            // exists yet. It starts with no position and no offset, so a later save or restore can
            // tell which parts are stored.
            if (scopeConf.DetectedOpticalCenterFiducial == null)
            {
                scopeConf.DetectedOpticalCenterFiducial = new DetectedFiducial(scopeConf.OpticalCenterFiducial)
                {
                    DetectedExposureTime = ExpValue,
                    DetectedLightName = scopeConf.FiducialDetectionLightSource,
                    DetectedPosition = null,
                    DetectedImagingOffset = null
                };
            }
            // Only the focus part of the position is meaningful; X, Y and Z are written as zero.
            scopeConf.DetectedOpticalCenterFiducial.DetectedPosition = new ScanPoint4D(new Point3D(0, 0, 0), FocusValue);
            // The shared CalibrationTime is overwritten by every save, so it records the latest
            // partial save.
            scopeConf.CalibrationTime = calTime;
            scopeConf.DetectedOpticalCenterFiducial.DetectedExposureTime = ExpValue;
        }

        private void SaveResolutionData(SystemConfig config, DateTimeOffset calTime)
        {
            CalibrationReticlePeriScopeOpticalModuleData scopeConf = config.PeriscopeReticleConfig;

            // Stores the average together with the marker geometry it was derived from, so
            // RestoreResolutionData can put the markers back.
            scopeConf.PixelResolution = PixelResolution;
            scopeConf.CalibrationTime = calTime;
            // The ranges hold pixel positions and the lengths hold millimetres. The Y range keeps
            // Y1Val and Y2Val as given, before any bottom-edge conversion.
            scopeConf.PixelResolutionMarkers = new ResolutionMarkerPositions()
            {
                HorizontalMarkerLength = PixelUserMeasurementX,
                HorizonalLinePlacement = new Range(X1Val, X2Val),
                VerticalMarkerLength = PixelUserMeasurementY,
                VerticalLinePlacement = new Range(Y1Val, Y2Val)
            };
        }

        private void SaveCenterData(SystemConfig config, DateTimeOffset calTime)
        {
            CalibrationReticlePeriScopeOpticalModuleData scopeConf = config.PeriscopeReticleConfig;
            // Same lazy creation as SaveFpnpData, so either save may run first.
            if (scopeConf.DetectedOpticalCenterFiducial == null)
            {
                scopeConf.DetectedOpticalCenterFiducial = new DetectedFiducial(scopeConf.OpticalCenterFiducial)
                {
                    DetectedExposureTime = ExpValue,
                    DetectedLightName = scopeConf.FiducialDetectionLightSource,
                    DetectedPosition = null,
                    DetectedImagingOffset = null
                };
            }
            // The offset is the pair of integer marker midpoints, not the fiducial detected by an
            // auto run.
            scopeConf.DetectedOpticalCenterFiducial.DetectedImagingOffset = new Point2D(Xoc, Yoc);
            scopeConf.CalibrationTime = calTime;
            scopeConf.DetectedOpticalCenterFiducial.DetectedExposureTime = ExpValue;
        }

        private void RestoreFpnpData(bool showError = true)
        {
            CalibrationReticlePeriScopeOpticalModuleData scopeConf = SessionInsData.InstrumentConfiguration.PeriscopeReticleConfig;
            // Without a stored detected position there is no Fpnp to load; the toast shows only
            // when showError is true.
            if (scopeConf.DetectedOpticalCenterFiducial == null || scopeConf.DetectedOpticalCenterFiducial.DetectedPosition == null)
            {
                if (showError) ToastNotifications.ShowErrorToast("Load Fpnp: Periscope Imaging Nominal Focus is not stored");
                return;
            }
            // Exposure is restored only when a positive value was stored; otherwise the current
            // exposure is kept.
            if (scopeConf.DetectedOpticalCenterFiducial.DetectedExposureTime > 0)
            {
                // These UI values will be cached by the instrument when the command arrives and used to set the optical path.
                ExpValue = scopeConf.DetectedOpticalCenterFiducial.DetectedExposureTime;
            }
            // Update the UI
            FocusValue = scopeConf.DetectedOpticalCenterFiducial.DetectedPosition.Focus;
        }

        private void RestoreResolutionData(bool showError = true)
        {
            CalibrationReticlePeriScopeOpticalModuleData scopeConf = SessionInsData.InstrumentConfiguration.PeriscopeReticleConfig;

            // PixelResolutionMarkers is the only presence check. A stored resolution without
            // markers is not loaded.
            if (scopeConf.PixelResolutionMarkers == null)
            {
                if (showError) ToastNotifications.ShowErrorToast("Load Resolution: Periscope Resolution is not stored");
                return;
            }
            // Set first, but the marker length assignments at the end recompute and overwrite it
            // from X1Val through Y2Val.
            PixelResolution = scopeConf.PixelResolution;

            ResolutionMarkerPositions positions = scopeConf.PixelResolutionMarkers;
            // Zeroing first means the following assignments raise PropertyChanged even when the
            // restored fraction equals the current one, since SetProperty notifies only on change.
            RulerMarkerX1_Percent = 0;
            RulerMarkerX2_Percent = 0;
            RulerMarkerY1_Percent = 0;
            RulerMarkerY2_Percent = 0;

            // Pixel positions become fractions of the active image. Example: with width 1280, an
            // end at 960 gives 0.75.
            RulerMarkerX2_Percent = positions.HorizonalLinePlacement.End / ActiveImage.Width;
            RulerMarkerX1_Percent = positions.HorizonalLinePlacement.Start / ActiveImage.Width;
            // Y is inverted so the fraction counts from the bottom. With height 1000, a start at
            // 200 gives 0.8.
            RulerMarkerY1_Percent = 1 - positions.VerticalLinePlacement.Start / ActiveImage.Height;
            RulerMarkerY2_Percent = 1 - positions.VerticalLinePlacement.End / ActiveImage.Height;
            // These setters recompute each axis resolution and PixelResolution from the current
            // X1Val through Y2Val.
            PixelUserMeasurementX = positions.HorizontalMarkerLength;
            PixelUserMeasurementY = positions.VerticalMarkerLength;
        }

        private void RestoreCenterData(bool showError = true)
        {
            CalibrationReticlePeriScopeOpticalModuleData scopeConf = SessionInsData.InstrumentConfiguration.PeriscopeReticleConfig;
            // The centre needs a stored detected fiducial with an imaging offset; otherwise the
            // optional toast is shown and nothing changes.
            if (scopeConf.DetectedOpticalCenterFiducial == null || scopeConf.DetectedOpticalCenterFiducial.DetectedImagingOffset == null)
            {
                if (showError) ToastNotifications.ShowErrorToast("Load Optical Center: Periscope Optical Center is not stored");
                return;
            }
            if (scopeConf.DetectedOpticalCenterFiducial.DetectedExposureTime > 0)
            {
                // These UI values will be cached by the instrument when the command arrives and used to set the optical path.
                ExpValue = scopeConf.DetectedOpticalCenterFiducial.DetectedExposureTime;
            }
            // The stored offset is in pixels and is used as the centre of the marker pairs below.
            double xPixelOffset = scopeConf.DetectedOpticalCenterFiducial.DetectedImagingOffset.X;
            double yPixelOffset = scopeConf.DetectedOpticalCenterFiducial.DetectedImagingOffset.Y;

            // The default value of 3 pixels is only used in case the data contains no PR value
            double halfLineWidthPixels = 3;
            if (scopeConf.PixelResolution > 0)
            {
                // Converts the line thickness in mm into pixels and halves it. Example: 0.1 mm at
                // 0.01 mm/pixel is a 10-pixel line, so each marker sits 5 pixels from the centre.
                halfLineWidthPixels = scopeConf.OpticalCenterFiducialLineThinkness / scopeConf.PixelResolution / 2;
            }

            // Same zero-then-set pattern as RestoreResolutionData, so bindings are notified even
            // for unchanged positions.
            RulerMarkerX1_Percent = 0;
            RulerMarkerX2_Percent = 0;
            RulerMarkerY1_Percent = 0;
            RulerMarkerY2_Percent = 0;

            // The markers are placed half the line width either side of the stored centre offset on each
            // axis, so they bracket the fiducial line.
            RulerMarkerX2_Percent = (xPixelOffset + halfLineWidthPixels) / ActiveImage.Width;
            // Example: offset 640 with a half width of 5 on a 1280 wide image puts X1 at 635/1280
            // and X2 at 645/1280.
            RulerMarkerX1_Percent = (xPixelOffset - halfLineWidthPixels) / ActiveImage.Width;
            // Y uses the same bottom-edge inversion, so Y1, from the lower pixel value, ends up as
            // the larger fraction.
            RulerMarkerY1_Percent = 1 - (yPixelOffset - halfLineWidthPixels) / ActiveImage.Height;
            RulerMarkerY2_Percent = 1 - (yPixelOffset + halfLineWidthPixels) / ActiveImage.Height;

        }

        private void SetAutoButtonsStatus(bool status)
        {
            // Goes through IsAutoOK, so the buttons stay disabled after a reset when system init
            // has not succeeded.
            IsAutoOK = status;
            if (status)
            {
                // Reset default status
                AutoCentreLabel = DEFAULT_AUTO_CENTER_LABEL;
                AutoPrLabel = DEFAULT_AUTO_PR_LABEL;
                AutoFpnpLabel = DEFAULT_AUTO_FPNP_LABEL;
                AutoAllLabel = DEFAULT_AUTO_ALL_LABEL;
            }
            else
            {
                AutoCentreLabel = AUTO_IN_PROGRESS_LABEL;
                AutoPrLabel = AUTO_IN_PROGRESS_LABEL;
                AutoFpnpLabel = AUTO_IN_PROGRESS_LABEL;
                AutoAllLabel = AUTO_IN_PROGRESS_LABEL;
            }
        }

        private void OnUpdateCalibrationParameters(CalAutoParameters data)
        {
            // The reply may arrive off the UI thread, so everything is done in a Render-priority
            // dispatcher callback. The auto buttons are re-enabled first, before any early return.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new System.Action(() =>
            {
                SetAutoButtonsStatus(true);

                // A null payload means the instrument could not complete the auto run.
                if (data.ParamStr == null)
                {
                    // Failed
                    if (!TryGetUsernameFromPopup(out string userName, out string userNotes, "Auto Calibration failed.", evaluateFail: false))
                    {
                        // Cancel pressed from username input
                        return;
                    }
                    // The failure is recorded in history with no periscope data. The configuration
                    // is not changed and nothing is sent.
                    SolmetoCalResults.AddOrUpdate(new OpticalCalibration1Results(
                                            SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                            SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                            SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                            SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                                            userName,
                                            userNotes,
                                            null),
                                            SessionInsData.CurrentLxImage);
                    return;
                }
                // The requested operation tells how to parse the payload.
                CalAutoParams calParam = data.CalParam;
                // The focus and exposure the instrument ended with are applied before the markers,
                // and are what SaveFpnpData stores below.
                FocusValue = data.FocusPos;
                ExpValue = data.Exp;
                SystemConfig config = SessionInsData.InstrumentConfiguration;
                // "All" answers with the cross and the markers (the instrument's FindAllOptical); this page uses the markers.
                List<ResolutionMarker> markerList = calParam == CalAutoParams.All
                    ? BranoTro.Common.Serialization.FromJson<Tuple<BranoTro.ImageProcessing.Cross, List<ResolutionMarker>>>(data.ParamStr).Item2
                    : BranoTro.Common.Serialization.FromJson<List<ResolutionMarker>>(data.ParamStr);
                ResolutionMarker marker1 = null;
                ResolutionMarker marker2 = null;
                ResolutionMarker marker3 = null;
                ResolutionMarker marker4 = null;
                // Markers are assigned by the sign of their design distance from the centre:
                // negative X is the first X marker, positive X the second, negative Y the first Y
                // marker, positive Y the second. A later marker with the same sign replaces an
                // earlier one.
                foreach (ResolutionMarker r in markerList)
                {
                    if (r.DesignDistanceToCenterInMM.X < 0) marker1 = r;
                    if (r.DesignDistanceToCenterInMM.X > 0) marker2 = r;
                    if (r.DesignDistanceToCenterInMM.Y < 0) marker3 = r;
                    if (r.DesignDistanceToCenterInMM.Y > 0) marker4 = r;
                }
                // All four markers are required. If one is missing the run is abandoned with an
                // error toast; the buttons are already enabled again.
                if (marker1 == null || marker2 == null || marker3 == null || marker4 == null)
                {
                    LCLog.Error("Auto calibration reply is missing a resolution marker");
                    ToastNotifications.ShowErrorToast("Auto Calibration: resolution markers are incomplete");
                    return;
                }

                // Zeroed first so the new positions below always raise change notifications.
                RulerMarkerX1_Percent = 0;
                RulerMarkerX2_Percent = 0;
                RulerMarkerY1_Percent = 0;
                RulerMarkerY2_Percent = 0;

                // The known spacing is the difference of the design distances. Example: -5 mm and
                // +5 mm give 10 mm. These setters also recompute the axis resolutions and
                // PixelResolution.
                PixelUserMeasurementX = marker2.DesignDistanceToCenterInMM.X - marker1.DesignDistanceToCenterInMM.X;
                PixelUserMeasurementY = marker4.DesignDistanceToCenterInMM.Y - marker3.DesignDistanceToCenterInMM.Y;

                // Detected pixel positions become image fractions in the same form as the restore
                // paths, with Y counted from the bottom.
                RulerMarkerX2_Percent = marker2.LocationInPixel.X / ActiveImage.Width;
                RulerMarkerX1_Percent = marker1.LocationInPixel.X / ActiveImage.Width;
                RulerMarkerY1_Percent = 1 - marker3.LocationInPixel.Y / ActiveImage.Height;
                RulerMarkerY2_Percent = 1 - marker4.LocationInPixel.Y / ActiveImage.Height;

                DateTimeOffset calTime = DateTimeOffset.Now;
                // Evaluated from the values just applied. The centre offset still comes from the
                // stored fiducial, as in the manual save.
                OpticalCalibration1Results results = new OpticalCalibration1Results(
                                            SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                            SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                            SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                            SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                                            "", "",
                                            new PeriscopeCalibrationResultsData(calTime, PixelResolution, config.PeriscopeReticleConfig.DetectedOpticalCenterFiducial != null ? config.PeriscopeReticleConfig.DetectedOpticalCenterFiducial.DetectedImagingOffset : new Point2D(0, 0), ExpValue, FocusValue));
                // Cancelling here discards the auto result: the UI shows the new values, but
                // nothing is stored or sent.
                if (!this.TryGetUsernameFromPopup(out string name, out string notes, $"Auto Calibration has successfully completed.\nValues are within tolerance = {results.Evaluate()}", evaluateFail: results.Evaluate() == EvalResult.Pass))
                {
                    // Cancel pressed from username input
                    return;
                }
                // Auto calibration always stores focus and resolution, never the centre offset.
                SaveFpnpData(config, calTime);
                SaveResolutionData(config, calTime);
                // Certification is set to true directly, without the CanCertify check used by
                // manual saves.
                this.SetCertify(config, true);
                UpdateSavedDataTable(config);
                // Same full-configuration update as the manual save path.
                CommandMessage msg = new CommandMessage(CommandType.UpdateInstrumentConfiguration);
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Config], config.ToJson<SystemConfig>());
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.InitInd], false.ToString());
                msg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(msg);
                // Save results
                results.Username = name;
                // Username and notes come from the popup and are attached before the result is
                // added to history with the current image.
                results.Notes = notes;
                SolmetoCalResults.AddOrUpdate(results, SessionInsData.CurrentLxImage);
                // Display toast with result
                ToastNotifications.ShowInfoToast("Pixel Resolution and Focus calibration results are saved to history and instrument " +
                    $"{SessionInsData.InstrumentProductInfo.InstrumentName}.");
            }));
        }
        #endregion Private helpers
    }
}
