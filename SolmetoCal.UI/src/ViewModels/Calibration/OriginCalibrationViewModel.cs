/*
 * Runs the instrument-origin calibration panel. It keeps a stage X/Y/Z position whose setters
 * check travel limits, the focus and exposure values inherited from the base class, and a
 * rectangle that marks the origin fiducial on the image. View commands either move the stage
 * through base-class methods or send command messages to the instrument through the central
 * controller. Replies come back as event-aggregator events and are handled on the UI dispatcher,
 * which rebuilds the current and saved parameter tables. Storing a result writes a detected
 * fiducial into the session's system config, marks it certified, sends the serialized config to
 * the instrument and adds a record to calibration history.
 */
using BranoTro.Common;
using BranoTro.CntControl;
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
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Unity;


namespace SolmetoCal.UI.ViewModels.Calibration
{
    /// <summary>
    /// ViewModel class to handle origin calibration panel
    /// </summary>
    public class OriginCalibrationViewModel : BaseCalibrationViewModel
    {
        // Stage
        protected double _stageXMin;
        /// <summary>
        /// Travel limits checked by the StageX/StageY/StageZ setters when _xyzTravelRangeCheck is
        /// set. Until UpdateParameters overwrites them from the page parameters, the unset fields
        /// default to 0. That gives X [0, 200], Y [-10, 0] and Z [0, 200].
        /// </summary>
        protected double _stageXMax = 200.0;
        protected double _stageYMin = -10.0;
        protected double _stageYMax;
        protected double _stageZMin;
        protected double _stageZMax = 200.0;

        /// <summary>
        /// Distance moved by one jog click, either added or subtracted. For example, StageX 10.0
        /// jogs to 9.9 or 10.1. UpdateParameters can replace it with the "stageStep" page
        /// parameter.
        /// </summary>
        protected double _stageStep = 0.1;

        /// <summary>
        /// Display string for the three axes. It shows "0,0,0" until UpdateStageXYZParameters first
        /// formats real positions.
        /// </summary>
        protected string _stageXYZ = "0,0,0";

        private readonly IDialogService _dialogService;
        /// <summary>
        /// Top-left corner and size of the fiducial marker drawn over the image. Every caller
        /// derives the corner as the center minus half the size.
        /// </summary>
        private double _originDrawingActualX;
        private double _originDrawingActualY;
        private double _originDrawingActualWidth;
        private double _originDrawingActualHeight;
        private double _centerX;
        private double _centerY;

        /// <summary>
        /// Fiducial center in image coordinates. It is shown as Target Center X/Y and goes into the
        /// evaluated and stored results.
        /// </summary>
        private double _actualCenterX;
        private double _actualCenterY;

        private Point3D _originCenter = new Point3D(0, 0, 0);
        /// <summary>
        /// Rows for the live values under test; the saved table holds the rows read back from the
        /// stored config.
        /// </summary>
        private ObservableCollection<ParameterModel> _currentdatatable = new ObservableCollection<ParameterModel>();
        private ObservableCollection<ParameterModel> _saveddatatable = new ObservableCollection<ParameterModel>();

        #region public properties

        protected double _stageX;
        /// <summary>
        /// The setter works in a fixed order. First it checks the range, which rejects the value
        /// with a toast and raises no change. Then it compares within the base IsEqual tolerance,
        /// stores the value, and optionally requests an axis move. The raised StageX change also
        /// reaches XYZFPropertyChanged, which rebuilds the current table. Example: with limits [0,
        /// 200], assigning 205 only shows the toast.
        /// </summary>
        public double StageX
        {
            get
            {
                return _stageX;
            }
            set
            {
                if (_xyzTravelRangeCheck)
                {
                    if (value < _stageXMin || value > _stageXMax)
                    {
                        ToastNotifications.ShowErrorToast($"Stage X cannot move to {value}. Limit range [{_stageXMin}, {_stageXMax}].", false);
                        return;
                    }
                }

                if (!IsEqual(_stageX, value))
                {
                    SetProperty(ref _stageX, value);

                    // When _movingSingleAxisEabled is false, only the view state and the display
                    // string change, and no single-axis move is requested from here.
                    if (_movingSingleAxisEabled)
                    {
                        OnMoveStageInDeviceCoordinate(InstrumentAxis.X, _stageX);
                    }

                    // Keeps the comma-joined StageXYZ string in step with every accepted change.
                    UpdateStageXYZParameters();
                }
            }
        }

        protected double _stageY;
        /// <summary>
        /// Follows the same rules as StageX, checked against the Y limits, whose defaults are [-10,
        /// 0]. The equality test reads through the StageY getter, which returns _stageY.
        /// </summary>
        public double StageY
        {
            get
            {
                return _stageY;
            }
            set
            {
                if (_xyzTravelRangeCheck)
                {
                    if (value < _stageYMin || value > _stageYMax)
                    {
                        ToastNotifications.ShowErrorToast($"Stage Y cannot move to {value}. Limits is [{_stageYMin}, {_stageYMax}].", false);
                        return;
                    }
                }

                if (!IsEqual(StageY, value))
                {
                    SetProperty(ref _stageY, value);

                    if (_movingSingleAxisEabled)
                    {
                        OnMoveStageInDeviceCoordinate(InstrumentAxis.Y, _stageY);
                    }

                    UpdateStageXYZParameters();
                }
            }
        }

        protected double _stageZ;
        /// <summary>
        /// Follows the same rules as StageX, checked against the Z limits. An accepted value can
        /// request a Z-axis move and rebuilds the current table through the property-change hook.
        /// </summary>
        public double StageZ
        {
            get
            {
                return _stageZ;
            }
            set
            {
                if (_xyzTravelRangeCheck)
                {
                    if (value < _stageZMin || value > _stageZMax)
                    {
                        ToastNotifications.ShowErrorToast($"Stage Z cannot move to {value}. Limits is [{_stageZMin}, {_stageZMax}].", false);
                        return;
                    }
                }

                if (!IsEqual(_stageZ, value))
                {
                    SetProperty(ref _stageZ, value);

                    if (_movingSingleAxisEabled)
                    {
                        OnMoveStageInDeviceCoordinate(InstrumentAxis.Z, _stageZ);
                    }

                    UpdateStageXYZParameters();
                }
            }
        }

        /// <summary>
        /// Invariant-culture "X,Y,Z" text produced by UpdateStageXYZParameters. Assigning it
        /// directly changes only the displayed text, not the stage.
        /// </summary>
        public string StageXYZ
        {
            get { return _stageXYZ; }
            set { SetProperty(ref _stageXYZ, value); }
        }

        /// <summary>
        /// Origin Drawing Actual X.
        /// </summary>
        public double OriginDrawingActualX
        {
            get
            {
                return _originDrawingActualX;
            }
            set
            {
                SetProperty(ref _originDrawingActualX, value);
            }
        }

        /// <summary>
        /// Origin Drawing Actual Y.
        /// </summary>
        public double OriginDrawingActualY
        {
            get
            {
                return _originDrawingActualY;
            }
            set
            {
                SetProperty(ref _originDrawingActualY, value);
            }
        }

        /// <summary>
        /// Origin Drawing Actual width.
        /// </summary>
        public double OriginDrawingActualWidth
        {
            get
            {
                return _originDrawingActualWidth;
            }
            set
            {
                SetProperty(ref _originDrawingActualWidth, value);
            }
        }

        /// <summary>
        /// Origin Drawing Actual height.
        /// </summary>
        public double OriginDrawingActualHeight
        {
            get
            {
                return _originDrawingActualHeight;
            }
            set
            {
                SetProperty(ref _originDrawingActualHeight, value);
            }
        }

        /// <summary>
        /// Origin Graph Center X.
        /// </summary>
        public double CenterX
        {
            get
            {
                return _centerX;
            }
            set
            {
                SetProperty(ref _centerX, value);
            }
        }

        /// <summary>
        /// Origin Graph Center Y.
        /// </summary>
        public double CenterY
        {
            get
            {
                return _centerY;
            }
            set
            {
                SetProperty(ref _centerY, value);
            }
        }

        /// <summary>
        /// Origin Actual Center X.
        /// </summary>
        public double ActualCenterX
        {
            get
            {
                return _actualCenterX;
            }
            // Rebuilds the current table on every assignment, even when SetProperty finds the
            // value unchanged. Setting X and then Y therefore rebuilds the table twice.
            set
            {
                SetProperty(ref _actualCenterX, value);
                UpdateCurrentDataTable();
            }
        }

        /// <summary>
        /// Origin Actual Center Y.
        /// </summary>
        public double ActualCenterY
        {
            get
            {
                return _actualCenterY;
            }
            // Same as ActualCenterX: stores the value, then rebuilds the current table
            // unconditionally.
            set
            {
                SetProperty(ref _actualCenterY, value);
                UpdateCurrentDataTable();
            }
        }

        /// <summary>
        /// Origin Center.
        /// </summary>
        public Point3D OriginCenter
        {
            get
            {
                return _originCenter;
            }
            set
            {
                SetProperty(ref _originCenter, value);
            }
        }

        /// <summary>
        /// Current DataTable.
        /// </summary>
        public ObservableCollection<ParameterModel> CurrentDatatable
        {
            get
            {
                return _currentdatatable;
            }
            set
            {
                SetProperty(ref _currentdatatable, value);
            }
        }

        /// <summary>
        /// Saved DataTable.
        /// </summary>
        public ObservableCollection<ParameterModel> SavedDatatable
        {
            get
            {
                return _saveddatatable;
            }
            set
            {
                SetProperty(ref _saveddatatable, value);
            }
        }

        #region AutoButton
        private bool _autoButtonOK = true;
        /// <summary>
        /// The getter ANDs the stored flag with IsSystemInitOK, so the Auto command stays disabled
        /// before a successful init whatever the flag holds. The extra RaisePropertyChanged makes
        /// observers re-read it even when SetProperty sees no change in the stored flag.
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
                RaisePropertyChanged("IsAutoButtonOK");
            }
        }

        /// <summary>
        /// Caption of the Auto button. OnAutoCommand sets it to "Detecting..." and both detection
        /// reply handlers set it back to "Auto".
        /// </summary>
        private string _autoLabel="Auto";
        public string AutoLabel
        {
            get
            {
                return _autoLabel;
            }
            set
            {
                SetProperty(ref _autoLabel, value);
            }
        }
        #endregion

        #region Commands

        /// <summary>
        /// The Test command is wired to OnTestCalibration and enabled through IsTestButtonOK.
        /// </summary>
        public DelegateCommand TestCommand { get; set; }

        public DelegateCommand DriveCommand { get; set; }
        /// <summary>
        /// Jog commands take the axis name as a string command parameter, parsed into
        /// InstrumentAxis.
        /// </summary>
        public DelegateCommand<object> JogToMinPositionCommand { get; set; }
        public DelegateCommand<object> JogToMaxPositionCommand { get; set; }

        #endregion

        #region TestButton
        private bool _testButtonOK = true;
        /// <summary>
        /// Gated by IsSystemInitOK like IsAutoButtonOK, and re-raised explicitly for the same
        /// reason. The detection reply handlers set it back to true.
        /// </summary>
        public bool IsTestButtonOK
        {
            get
            {
                return _testButtonOK && IsSystemInitOK;
            }
            set
            {
                SetProperty(ref _testButtonOK, value);
                RaisePropertyChanged("IsTestButtonOK");
            }
        }

        private string _testLabel = "Test";
        public string TestLabel
        {
            get
            {
                return _testLabel;
            }
            set
            {
                SetProperty(ref _testLabel, value);
            }
        }

        #endregion
        #endregion

        #region Constructor and init methods

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="regionManager">Region Manager</param>
        /// <param name="dialogService">Dialog Service</param>
        public OriginCalibrationViewModel(IRegionManager regionManager, IDialogService dialogService)
            : base(regionManager)
        {
            _dialogService = dialogService;

            Title = "Instrument Origin Calibration";

            LCLog.Debug($"OriginCalibrationViewModel created");

            _regionManager = regionManager;

            // Default light for live imaging and auto focus. UpdateParameters swaps in the
            // configured fiducial-detection light when the config names one that exists.
            _light = new Light() { Name = "Blue", Index = 1, Wavelength = 479 };

            // CentralControl carries every command message this panel sends to the instrument.
            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();

            // ObservesCanExecute makes Prism re-evaluate each command whenever the observed
            // property raises a change. That is why the button flags raise their own names
            // explicitly.
            InitSystemCommand = new DelegateCommand(OnInitSystem, CanInitSystem)
                .ObservesCanExecute(() => EnableSystemInit);

            HomeAllCommand = new DelegateCommand(OnHomeAll, CanHomeAll)
                .ObservesCanExecute(() => IsSystemInitOK);

            LiveImageCommand = new DelegateCommand(OnLiveImage, CanLiveImage)
                .ObservesCanExecute(() => IsSystemInitOK);

           
            // Auto and Test follow their own button flags, so they are disabled while a detection
            // is pending.
            AutoCommand = new DelegateCommand(OnAutoCommand)
                .ObservesCanExecute(() => IsAutoButtonOK);
            TestCommand = new DelegateCommand(OnTestCalibration)
                .ObservesCanExecute(() => IsTestButtonOK);

            DriveCommand = new DelegateCommand(OnDriveCommand)
                .ObservesCanExecute(() => IsSystemInitOK);

            ResetZoomCommand = new DelegateCommand(OnInitResetZoom);


            // Jog commands use both a can-execute delegate and the observed IsSystemInitOK; both
            // reduce to the same init state.
            JogToMinPositionCommand = new DelegateCommand<object>(OnJogToMinPosition, CanJogToMinPosition).ObservesCanExecute(() => IsSystemInitOK);
            JogToMaxPositionCommand = new DelegateCommand<object>(OnJogToMaxPosition, CanJogToMaxPosition).ObservesCanExecute(() => IsSystemInitOK);

            // Instrument replies arrive as these six events. Destroy must unsubscribe exactly the
            // same handlers.
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Subscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<CameraGetDataReturnEvent>().Subscribe(OnGetCameraDataReturn);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<AutoFocusReturnEvent>().Subscribe(OnAutoFocusReturn);
            EventAggregator.GetEvent<DetectedFiducialReturnEvent>().Subscribe(OnDetectedFiducialReturn);
            EventAggregator.GetEvent<DetectedFiducialListReturnEvent>().Subscribe(OnDetectedFiducialListReturn);

            // Any change to focus or a stage axis rebuilds the current table through this hook.
            PropertyChanged += XYZFPropertyChanged;
        }


        /// <summary>
        /// Mirrors the constructor's subscriptions and PropertyChanged hook so the instance stops
        /// reacting to events after teardown.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Unsubscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<CameraGetDataReturnEvent>().Unsubscribe(OnGetCameraDataReturn);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<AutoFocusReturnEvent>().Unsubscribe(OnAutoFocusReturn);
            EventAggregator.GetEvent<DetectedFiducialReturnEvent>().Unsubscribe(OnDetectedFiducialReturn);
            EventAggregator.GetEvent<DetectedFiducialListReturnEvent>().Unsubscribe(OnDetectedFiducialListReturn);

            PropertyChanged -= XYZFPropertyChanged;
        }
        #endregion

        #region protected methods
        /// <summary>
        /// Requires a connected instrument. It sets CalibrateType to Optical before asking for
        /// init, because OnSystemInitReturn only acts on Optical replies and the detection handlers
        /// compare against CalibrateType. The result arrives later through
        /// CalSystemInitReturnEvent; exceptions here are only logged.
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

                CalibrateType = CalibrateType.Optical;

                SessionInsData.CalibrationText += $"Init System.\n";
                _calibrationManager.OnInitCalSystem(CalibrateType);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnInitSystem error: {ex.Message}", ex);
            }
        }

        protected override void OnHomeAll()
        {
            // Homes using the panel's calibrate type, which OnInitSystem sets to Optical.
            base.OnHomeAll(_calibrateType);
        }
 

        /// <summary>
        /// Stores the values currently on screen as the instrument origin. It refuses when the
        /// installed core is not the optical calibration type, then builds a result from the live
        /// center, exposure, focus and stage position against the configured nominal fiducial
        /// position. It asks for a username with the pass/fail outcome, then writes the config and
        /// the history record. Any exception is logged and swallowed.
        /// </summary>
        protected override void OnUpdateParameters(object val)
        {
            try
            {
                if (!SessionInsData.InstrumentConfiguration.MgCore.InstalledCoreConfig.IsOpticalCalibrationCoreType())
                {
                    _dialogService.ShowOkDialog("The Calibration Core and System Origin jig must be used to perform the origin calibration.", "Instrument Origin Calibration", MessageBoxImage.Error);
                    return;
                }

                // The same timestamp goes into the history record and, through
                // SaveInstrumentOrigin, into the config's CalibrationTime, so the two match.
                DateTimeOffset calTime = DateTimeOffset.Now;

                InstrumentOriginCalibrationResults calResults = new InstrumentOriginCalibrationResults(
                    SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                    SessionInsData?.InstrumentProductInfo?.InstrumentName,
                    SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                    SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                    string.Empty,string.Empty,
                    new InstrumentOriginCalibrationResultsData(
                        calTime, 
                        new Point2D(ActualCenterX, ActualCenterY), 
                        ExpValue, 
                        FocusValue, 
                        new Point3D(StageX, StageY, StageZ),
                        SessionInsData.InstrumentConfiguration.SystemOriginReticleConfig.OriginFiducial.Position)
                    );

                // The prompt shows the Evaluate outcome, and the final argument passes whether it
                // is Pass. Declining the prompt leaves the config and history untouched.
                if (!TryGetUsernameFromPopup(out var username, out var notes, $"Are you sure to store the calibration result?\nValues are within tolerance = {calResults.Evaluate()}", "Store Origin Calibration", false, true,
                    calResults.Evaluate() == EvalResult.Pass))
                {
                    return;
                }


                LCLog.Debug($"OnUpdateParameters");
                SessionInsData.CalibrationText += $"Update config.\n";

                // Updates and sends the config first. The history record is then completed with
                // the username and notes from the prompt.
                SaveInstrumentOrigin(calTime);

                calResults.Username = username;
                calResults.Notes = notes;
                SolmetoCalResults.AddOrUpdate(calResults, SessionInsData.CurrentLxImage);
                ToastNotifications.ShowInfoToast($"Instrument Origin calibration results are saved to history and instrument {SessionInsData.InstrumentProductInfo.InstrumentName}.", true);

            }
            catch (Exception ex)
            {
                LCLog.Error($"OnUpdateParameters error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Guards on a defined periscope pixel resolution, restores the stored origin (which may
        /// move the stage), then hands over to the base loader with the panel's calibrate type.
        /// </summary>
        protected override void OnLoadParameters(object val)
        {
            try
            {
                LCLog.Debug($"OnLoadParameters");
                SessionInsData.CalibrationText += $"Load calibration parameters.\n";

                var periscopeConfig = SessionInsData.InstrumentConfiguration.PeriscopeReticleConfig;

                if (periscopeConfig == null ||
                    periscopeConfig.PixelResolution == 0)
                {
                    ToastNotifications.ShowErrorToast("Optical Calibration: Pixel Resolution is not defined.", false);
                    return;
                }

                RestoreCalibrationDataFromConfig();

                base.OnLoadParameters(_calibrateType);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnLoadParameters error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Loads the stored origin into the view and, after confirmation, moves the stage there.
        /// Without a detected fiducial it offers the nominal position with the marker centered in
        /// the image. Otherwise it uses the stored focus, exposure, stage position and image
        /// offset. The marker size is the fiducial image size divided by the periscope pixel
        /// resolution. Example: a size of 2.0 at resolution 0.004 gives 500; with a center of 500,
        /// the corner lands at 250.
        /// </summary>
        private void RestoreCalibrationDataFromConfig()
        {
            var config = SessionInsData.InstrumentConfiguration;

            var imageParam = config.PeriscopeReticleConfig;

            if (imageParam == null ||
                imageParam.PixelResolution == 0)
            {
                ToastNotifications.ShowErrorToast("Optical Calibration: Pixel Resolution is not defined.", false);
                return;
            }

            // The core-type check comes after the pixel-resolution check, so either failure ends
            // the restore before any view value changes.
            if (!SessionInsData.InstrumentConfiguration.MgCore.InstalledCoreConfig.IsOpticalCalibrationCoreType())
            {
                _dialogService.ShowOkDialog("The Calibration Core and System Origin jig must be used to perform the origin calibration.", "Instrument Origin Calibration", MessageBoxImage.Error);
                return;
            }

            var detectedOrigin = config.SystemOriginReticleConfig.DetectedOriginFiducial;

            bool use_default = false;

            if (detectedOrigin == null)
            {
                // Answering No leaves every view value and the stage as they were.
                if (!_dialogService.ShowYesNoDialog("Instrument Origin Calibration Data not available.  Do you want to use the default position?", "Load Instrument Origin Data"))
                {
                    return;
                }

                use_default = true;
            }

            Point3D origin;

            if (use_default)
            {
                var fiducialData = config.SystemOriginReticleConfig.OriginFiducial;

                origin = fiducialData.Position;

                // In the default path the target center is the image midpoint. Each assignment
                // rebuilds the current table.
                ActualCenterX = ActiveImage.Width / 2;
                ActualCenterY = ActiveImage.Height / 2;

                OriginDrawingActualWidth = fiducialData.ImageSize.Width / imageParam.PixelResolution;
                OriginDrawingActualHeight = fiducialData.ImageSize.Height / imageParam.PixelResolution;

                OriginDrawingActualX = ActualCenterX - OriginDrawingActualWidth / 2;
                OriginDrawingActualY = ActualCenterY - OriginDrawingActualHeight / 2;
            }
            else
            {
                FocusValue = detectedOrigin.DetectedPosition.Focus;
                // A stored exposure of zero or less keeps the current ExpValue instead of
                // overwriting it.
                if (detectedOrigin.DetectedExposureTime > 0)
                {
                    ExpValue = detectedOrigin.DetectedExposureTime;
                }
                
                origin = detectedOrigin.DetectedPosition.XYZ;

                ActualCenterX = detectedOrigin.DetectedImagingOffset.X;
                ActualCenterY = detectedOrigin.DetectedImagingOffset.Y;

                OriginDrawingActualWidth = detectedOrigin.ImageSize.Width / imageParam.PixelResolution;
                OriginDrawingActualHeight = detectedOrigin.ImageSize.Height / imageParam.PixelResolution;

                OriginDrawingActualX = detectedOrigin.DetectedImagingOffset.X - OriginDrawingActualWidth / 2;
                OriginDrawingActualY = detectedOrigin.DetectedImagingOffset.Y - OriginDrawingActualHeight / 2;
            }

            // Answering No here keeps the updated center, focus and marker, but the stage does not
            // move.
            if (!_dialogService.ShowYesNoDialog($"The stage will move to the Instrument Origin {(use_default ? "default" : "saved")} position. Proceed?", "Load Instrument Origin Data"))
            {
                return;
            }

            // Moves with the safety check enabled, then mirrors the target into StageX/Y/Z.
            UpdateXYZInDeviceCoordinate(origin, true);
        }

        protected override bool CanCertify(SystemConfig config)
        {
            // Certification is possible only once a detected origin fiducial has been stored in
            // the config.
            return (config.SystemOriginReticleConfig.DetectedOriginFiducial != null);
        }
        protected override void SetCertify(SystemConfig config, bool certify)
        {
            // Only flips the flag on the given config object. Sending it to the instrument happens
            // elsewhere, as in SaveInstrumentOrigin.
            config.SystemOriginReticleConfig.IsCertified = certify;
        }

        protected override void OnLiveImage()
        {
            // Live imaging uses the panel's current light, which is the blue default or the
            // configured detection light.
            OnLiveImage(_light);
        }
        protected override void OnAutoFocus()
        {
            // Searches a window of ±1 around the current focus, clipped to the focus limits, with
            // the stage held at its current X/Y/Z. Example: focus 5.2 with limits [0, 6.0] gives a
            // range of 4.2 to 6.0.
            var param = new AutoFocusParameters() { FocusMotorType = FocusMotorType.ImagingStage, CalibrateType = _calibrateType, StepSize = _autoFocusStepSize, StartPosition = FocusValue, MaxPosition = Math.Min(MaxFocusValue, FocusValue + 1), MinPosition = Math.Max(MinFocusValue, FocusValue - 1), StageX = StageX, StageY = StageY, StageZ = StageZ, ROI = null, LightName = _light.Name };

            base.OnAutoFocus(param);
        }

        /// <summary>
        /// Asks the instrument to detect the origin fiducial and to write the result into its
        /// config. It first requires the calibration core and the operator's confirmation that the
        /// fiducial is in view and roughly focused. While live imaging is on, it calls OnLiveImage
        /// and waits 100 ms on the calling thread before sending.
        /// </summary>
        protected override void OnAutoCommand()
        {
            if (!SessionInsData.InstrumentConfiguration.MgCore.InstalledCoreConfig.IsOpticalCalibrationCoreType())
            {
                _dialogService.ShowOkDialog("The Calibration Core and System Origin jig must be used to perform the origin calibration.", "Instrument Origin Calibration", MessageBoxImage.Error);
                return;
            }

            if (!_dialogService.ShowYesNoDialog("Origin Detection requires the origin fiducial is within the image view and it is roughly in focus.  Proceed?", "Origin Auto Calibration"))
            {
                return;
            }

            if (IsLiveImage)
            {
                OnLiveImage();
                Thread.Sleep(100);
            }

            var commandMessage = new CommandMessage(CommandType.JqSystem_DetectedFiducialSetup);
            bool update = true;
            // bool.ToString sends the flag as "True". The calibrate type lets the reply handlers
            // match the answer to this panel.
            commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.UPDATE_DATA_CONFIG], update.ToString());
            commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CALIBRATE_TYPE], CalibrateType.ToString());
            commandMessage.TargetIPAddress = SessionInsData.IPAddress;
            _centralController.SendToInstrument(commandMessage);

            // The Auto button stays disabled and relabeled until OnDetectedFiducialReturn or
            // OnDetectedFiducialListReturn restores it.
            IsAutoButtonOK = false;
            AutoLabel = "Detecting...";
        }

        /// <summary>
        /// Rebuilds the table of live values with a pass/fail entry per row. The table is cleared
        /// first, so it stays empty before init or when the core is explicitly not the optical
        /// calibration type. It evaluates a throwaway result with null username and notes; an empty
        /// evaluation shows a toast and leaves the table empty.
        /// </summary>
        protected override void UpdateCurrentDataTable()
        {
            CurrentDatatable.Clear();

            // The comparison with false only returns early when the core check actually yields
            // false. A null link anywhere in the chain does not stop the rebuild here.
            if (!IsSystemInitOK ||
                SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledCoreConfig.IsOpticalCalibrationCoreType() == false)
            {
                return;
            }

            var evalResults = new InstrumentOriginCalibrationResults(
                    SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                    SessionInsData?.InstrumentProductInfo?.InstrumentName,
                    SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                    SessionInsData?.InstrumentProductInfo?.SoftwareVersion, null, null,
                    new InstrumentOriginCalibrationResultsData(new DateTimeOffset(DateTime.Now),
                        new Point2D(ActualCenterX, ActualCenterY), ExpValue, FocusValue,
                        new Point3D(StageX, StageY, StageZ),
                        SessionInsData.InstrumentConfiguration.SystemOriginReticleConfig.OriginFiducial.Position)
                ).EvaluateAll();

            if (evalResults.Count < 1)
            {
                ToastNotifications.ShowErrorToast("Error in retrieving instrument origin pass-fail criteria", false);
                return;
            }

            // N3 shows three decimals with current-culture grouping. The center rows below use
            // "#", which rounds to a whole number: 512.6 shows as 513, and 0 shows as an empty
            // string.
            CurrentDatatable.Add(new ParameterModel("ori_f", "TextBox", FocusValue.ToString("N3"), "Focus", true, evalResults["Focus"].ToString()) );
            CurrentDatatable.Add(new ParameterModel("ori_x", "TextBox", StageX.ToString("N3"), "Stage X", true, evalResults["StageX"].ToString()));
            CurrentDatatable.Add(new ParameterModel("ori_y", "TextBox", StageY.ToString("N3"), "Stage Y", true, evalResults["StageY"].ToString()));
            CurrentDatatable.Add(new ParameterModel("ori_z", "TextBox", StageZ.ToString("N3"), "Stage Z", true, evalResults["StageZ"].ToString()));
            CurrentDatatable.Add(new ParameterModel("ori_ox", "TextBox", ActualCenterX.ToString("#"), "Target Center X", true, evalResults["TargetCenterX"].ToString()));
            CurrentDatatable.Add(new ParameterModel("ori_oy", "TextBox", ActualCenterY.ToString("#"), "Target Center Y", true, evalResults["TargetCenterY"].ToString()));
        }
        
        /// <summary>
        /// Rebuilds the table of stored values from the given config's detected fiducial, evaluated
        /// against the nominal fiducial position. It is left empty before init or when no detection
        /// has been stored. Rows whose key is missing from the evaluation show "n/a" instead of a
        /// verdict.
        /// </summary>
        protected override void UpdateSavedDataTable(SystemConfig config)
        {
            SavedDatatable.Clear();

            if (!IsSystemInitOK)
            {
                return;
            }

            var origin = config.SystemOriginReticleConfig.DetectedOriginFiducial;

            if (origin == null)
            {
                return;
            }

            var evalResults = new InstrumentOriginCalibrationResults(
                    SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                    SessionInsData?.InstrumentProductInfo?.InstrumentName,
                    SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                    SessionInsData?.InstrumentProductInfo?.SoftwareVersion, null, null,
                    new InstrumentOriginCalibrationResultsData(new DateTimeOffset(DateTime.Now), 
                        origin?.DetectedImagingOffset ?? new Point2D(0, 0), origin?.DetectedExposureTime ?? 0, origin?.DetectedPosition.Focus ?? 0,
                        origin?.DetectedPosition.XYZ ?? new Point3D(0, 0, 0), config.SystemOriginReticleConfig.OriginFiducial.Position)
                ).EvaluateAll();

            if (evalResults.Count < 1)
            {
                ToastNotifications.ShowErrorToast("Error in retrieving instrument origin pass-fail criteria", false);
                return;
            }

            SavedDatatable.Add(new ParameterModel("ori_f", "TextBox", origin?.DetectedPosition.Focus.ToString("N3") ?? "", "Focus", true, evalResults.ContainsKey("Focus") ?  evalResults["Focus"].ToString() : "n/a") ); 
            SavedDatatable.Add(new ParameterModel("ori_x", "TextBox", origin?.DetectedPosition.XYZ.X.ToString("N3") ?? "", "Stage X", true, evalResults.ContainsKey("StageX") ? evalResults["StageX"].ToString() : "n/a") ); 
            SavedDatatable.Add(new ParameterModel("ori_y", "TextBox", origin?.DetectedPosition.XYZ.Y.ToString("N3") ?? "", "Stage Y", true, evalResults.ContainsKey("StageY") ? evalResults["StageY"].ToString() : "n/a")); 
            SavedDatatable.Add(new ParameterModel("ori_z", "TextBox", origin?.DetectedPosition.XYZ.Z.ToString("N3") ?? "", "Stage Z", true, evalResults.ContainsKey("StageZ") ? evalResults["StageZ"].ToString() : "n/a")); 
            SavedDatatable.Add(new ParameterModel("ori_ox", "TextBox", origin?.DetectedImagingOffset.X.ToString("#") ?? "", "Target Center X", true, evalResults.ContainsKey("TargetCenterX") ? evalResults["TargetCenterX"].ToString() : "n/a")); 
            SavedDatatable.Add(new ParameterModel("ori_oy", "TextBox", origin?.DetectedImagingOffset.Y.ToString("#") ?? "", "Target Center Y", true, evalResults.ContainsKey("TargetCenterY") ? evalResults["TargetCenterY"].ToString() : "n/a")); 
            // The certification row is always present once a detection exists. The calibration
            // time row is added only when the config holds a time.
            SavedDatatable.Add(new ParameterModel("Certification", "TextBox", config.SystemOriginReticleConfig.IsCertified ? "Yes" : "No", "Certification"));
            if (config.SystemOriginReticleConfig.CalibrationTime != null)
            {
                var t = config.SystemOriginReticleConfig.CalibrationTime.Value;
                // The time is written with the shared format followed by its ToLocation text in
                // parentheses.
                var calTimeLabel = t.ToString(Constants.SolmetoCalDateTimeFormat) + " (" + t.ToLocation() + ")";
                SavedDatatable.Add(new ParameterModel("Calibration Time", "TextBox", calTimeLabel, "Calibration Time", true, null));
            }
        }


        protected override void UpdateXYZInDeviceCoordinate(Point3D pos, bool safety_check = true)
        {
            // The base class performs the move first, then the three setters mirror the target.
            // Those setters still apply the range check and IsEqual, and each accepted axis
            // rebuilds the current table through the property-change hook.
            base.UpdateXYZInDeviceCoordinate(pos, safety_check);
            StageX = pos.X;
            StageY = pos.Y;
            StageZ = pos.Z;

            // Appends the resulting position to the session's motor text, which collects motion
            // messages.
            SessionInsData.MimeliaMotorText += $"UpdateXYZInDeviceCoordinate: X: {StageX}, Y: {StageY}, Z:{StageZ}\n";
        }

        protected void UpdateStageXYZParameters()
        {
            // Uses the invariant culture so the decimal separator is always '.' and does not clash
            // with the comma separators. Example: 12.5, -3 and 100 give "12.500,-3.000,100.000".
            StageXYZ = StageX.ToString("N3", CultureInfo.InvariantCulture) + "," + StageY.ToString("N3", CultureInfo.InvariantCulture) + "," + StageZ.ToString("N3", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Drives to the nominal origin fiducial position with the default safety check and centers
        /// the marker in the image. The target center values stay unchanged, so the table still
        /// reports the previous center.
        /// </summary>
        protected void OnDriveCommand()
        {
            try
            {
                LCLog.Debug($"OnDriveCommand");

                if (!SessionInsData.InstrumentConfiguration.MgCore.InstalledCoreConfig.IsOpticalCalibrationCoreType())
                {
                    _dialogService.ShowOkDialog("The Calibration Core and System Origin jig must be used to perform the origin calibration.", "Instrument Origin Calibration", MessageBoxImage.Error);
                    return;
                }

                var config = SessionInsData.InstrumentConfiguration;

                var imageParam = config.PeriscopeReticleConfig;

                if (imageParam == null ||
                    imageParam.PixelResolution == 0)
                {
                    ToastNotifications.ShowWarningToast("Drive to Default Origin: Pixel Resolution is not defined.", true);
                    return;
                }

                var fiducialData = config.SystemOriginReticleConfig.OriginFiducial;

                UpdateXYZInDeviceCoordinate(fiducialData.Position);

                OriginDrawingActualWidth = fiducialData.ImageSize.Width / imageParam.PixelResolution;
                OriginDrawingActualHeight = fiducialData.ImageSize.Height / imageParam.PixelResolution;

                // The marker is centered on the image midpoint, the point where the fiducial is
                // expected when the stage sits at its nominal position.
                OriginDrawingActualX = ActiveImage.Width / 2 - OriginDrawingActualWidth / 2;
                OriginDrawingActualY = ActiveImage.Height / 2 - OriginDrawingActualHeight / 2;
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnDriveCommand error: {ex.Message}", ex);
            }
        }

        protected void OnJogToMinPosition(object parameter)
        {
            LCLog.Debug($"OnJogToMinPosition");

            // The command parameter must be an axis name string such as "X", "Y" or "Z".
            InstrumentAxis stage = (InstrumentAxis)Enum.Parse(typeof(InstrumentAxis), (string)parameter);

            // The minimum direction is the same step negated, so one click moves by -_stageStep.
            CalculatePosition(stage, -1.0 * _stageStep);
        }

        protected void OnJogToMaxPosition(object parameter)
        {
            LCLog.Debug($"OnJogToMaxPosition");

            InstrumentAxis stage = (InstrumentAxis)Enum.Parse(typeof(InstrumentAxis), (string)parameter);

            CalculatePosition(stage, _stageStep);
        }

        /// <summary>
        /// Adds the delta through the axis property, so the range check, optional single-axis move
        /// and table rebuild all apply. Example: at StageX 200 with a maximum of 200, a +0.1 jog is
        /// rejected with a toast. Axis values outside X, Y and Z fall through the switch without
        /// effect.
        /// </summary>
        private void CalculatePosition(InstrumentAxis axis, double dltP)
        {
            try
            {
                switch (axis)
                {
                    case InstrumentAxis.X:
                        {
                            StageX += dltP;
                        }
                        break;
                    case InstrumentAxis.Y:
                        {
                            StageY += dltP;
                        }
                        break;
                    case InstrumentAxis.Z:
                        {
                            StageZ += dltP;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                LCLog.Error($"CalculateAndMoveToPosition error: {ex.Message}", ex);
            }
        }

        private bool CanJogToMinPosition(object parameter)
        {
            // Jogging is allowed only after a successful init; the observed property re-queries it
            // when the init state changes.
            return IsSystemInitOK;
        }

        private bool CanJogToMaxPosition(object parameter)
        {
            return IsSystemInitOK;
        }

        /// <summary>
        /// Mutates the session's system config in place. It sets the calibration time and replaces
        /// the detected fiducial with one built from the nominal fiducial plus the current
        /// exposure, detection light, stage position, focus and target center. It then marks the
        /// config certified, refreshes the saved table, and sends the whole config as JSON in a
        /// DynamicConfigSet message.
        /// </summary>
        private void SaveInstrumentOrigin(DateTimeOffset calTime)
        {
            var configData = SessionInsData.InstrumentConfiguration;
            var origin = configData.SystemOriginReticleConfig;

            origin.CalibrationTime = calTime;

            origin.DetectedOriginFiducial = new DetectedFiducial(origin.OriginFiducial)
                {
                    DetectedExposureTime = ExpValue,
                    DetectedLightName = origin.FiducialDetectionLightSource,
                    DetectedPosition = new ScanPoint4D(new Point3D(StageX, StageY, StageZ), FocusValue),
                    DetectedImagingOffset = new Point2D(ActualCenterX, ActualCenterY)
                };

            SetCertify(configData, true);

            // The saved table is rebuilt from the local config before the message is sent, so it
            // shows the new values without waiting for any instrument reply.
            UpdateSavedDataTable(configData);

            var commandMessage = new CommandMessage(CommandType.DynamicConfigSet);
            commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SYSTEM_CONFIG], Serialization.ToJson(configData));
            commandMessage.TargetIPAddress = SessionInsData.IPAddress;
            _centralController.SendToInstrument(commandMessage);
        }
        #endregion

        #region private methods
        /// <summary>
        /// Reacts only to focus and the three stage axes. The target center has its own rebuild in
        /// its setters.
        /// </summary>
        private void XYZFPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FocusValue) || e.PropertyName == nameof(StageX) || e.PropertyName == nameof(StageY) || e.PropertyName == nameof(StageZ))
            {
                UpdateCurrentDataTable();
            }
        }
        /// <summary>
        /// Reads the "OriginCalibration" page parameters; an empty dictionary leaves every limit
        /// and default unchanged. A positive detection exposure in the config overrides the page's
        /// default exposure, and focus limits come from the config. Every value is parsed with the
        /// invariant culture. A missing key or bad number is caught and logged, but values assigned
        /// before it stay applied.
        /// </summary>
        private void UpdateParameters()
        {
            try
            {
                Dictionary<string, string> paramDict = _calibrationManager.LoadPageParameters("OriginCalibration");

                if (paramDict.Count() > 0)
                {
                    var config = SessionInsData.InstrumentConfiguration;

                    MinExpValue = Double.Parse(paramDict["exposureMin"], CultureInfo.InvariantCulture);
                    MaxExpValue = Double.Parse(paramDict["exposureMax"], CultureInfo.InvariantCulture);
                    _defaultExpValue = Double.Parse(paramDict["defaultExposure"], CultureInfo.InvariantCulture);

                    if (config.SystemOriginReticleConfig.FiducialDetectionExposureTime > 0)
                    {
                        _defaultExpValue = config.SystemOriginReticleConfig.FiducialDetectionExposureTime;
                    }

                    ExpValue = _defaultExpValue;

                    // The detection light is looked up by name in the configured light sources.
                    // When it is not found, the previous light stays in use.
                    var det_light = config.LightSource.GetLightByName(config?.SystemOriginReticleConfig?.FiducialDetectionLightSource);
                    if (det_light != null)
                    {
                        _light = det_light;
                    }

                    MinFocusValue =config.Focus.LowerLimit;
                    MaxFocusValue = config.Focus.UpperLimit;
                    _defaultFocusValue = Double.Parse(paramDict["defaultFocus"], CultureInfo.InvariantCulture);

                    // These replace the stage travel limits and jog step checked by the StageX/Y/Z
                    // setters and used by CalculatePosition.
                    _stageXMin = Double.Parse(paramDict["stageXMin"], CultureInfo.InvariantCulture);
                    _stageXMax = Double.Parse(paramDict["stageXMax"], CultureInfo.InvariantCulture);
                    _stageYMin = Double.Parse(paramDict["stageYMin"], CultureInfo.InvariantCulture);
                    _stageYMax = Double.Parse(paramDict["stageYMax"], CultureInfo.InvariantCulture);
                    _stageZMin = Double.Parse(paramDict["stageZMin"], CultureInfo.InvariantCulture);
                    _stageZMax = Double.Parse(paramDict["stageZMax"], CultureInfo.InvariantCulture);
                    _stageStep = Double.Parse(paramDict["stageStep"], CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnInitCamera error: {ex.Message}", ex);
            }
        }

        #endregion
        #region private event handlers
        /// <summary>
        /// Handles only Optical init replies. The visible state is set right away and the rest is
        /// queued on the UI dispatcher, so this returns before that work runs.
        /// </summary>
        private void OnSystemInitReturn((bool init_success, CalibrateType type, ScanPoint4D curr_pos) data)
        {
            if (data.type == CalibrateType.Optical)
            {
                IsSystemInitOK = data.init_success;
                IsLiveImage = false;
                CommandName = "Init System";
                
                SessionInsData.CalibrationText += $"OnSystemInitReturn: IsSystemInitOK=> {IsSystemInitOK}\n";

                if (SessionInsData == null)
                {
                    InitSessionInsData();
                }

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    // The order inside the queued action matters. The device position is loaded
                    // without moving the stage. Page parameters and the default exposure are
                    // applied next, so the stored exposure restored afterwards is not overwritten.
                    // The saved table is built last.
                    InitXYZF(data.curr_pos);

                    GetDeviceList();

                    UpdateInstrumentData();

                    UpdateParameters();

                    RestoreCalibrationDataFromConfig();

                    UpdateSavedDataTable(SessionInsData.InstrumentConfiguration);

                    // IsSystemInitOK is narrowed here to also require the optical calibration
                    // core. Until this line the queued steps see the raw init result, so the
                    // restore and saved-table steps run with it.
                    IsSystemInitOK = data.init_success && (SessionInsData?.InstrumentConfiguration?.MgCore.InstalledCoreConfig.IsOpticalCalibrationCoreType() == true);
                    IsFocusSliderEnabled = IsSystemInitOK;

                    // Both button flags follow the final init state, enabling or disabling Auto
                    // and Test through their observed commands.
                    IsAutoButtonOK = IsSystemInitOK;
                    IsTestButtonOK = IsSystemInitOK;
                }));
            }
        }

        /// <summary>
        /// Handles the instrument's single-fiducial detection reply. A reply for another calibrate
        /// type only shows a toast. The rest runs on the UI dispatcher: it re-enables Auto and
        /// Test, records a failed detection when the position is missing, and otherwise applies the
        /// detected values and offers to store them as the origin.
        /// </summary>
        private void OnDetectedFiducialReturn((DetectedFiducial fiducial, CalibrateType type) data)
        {
            if (CalibrateType!= data.type)
            {
                ToastNotifications.ShowErrorToast($"Expected to received calibration type {CalibrateType.ToString()} return message.  Not return message from type {data.type}.", false);

                return;
            }

            var detectedFiducial  = data.fiducial;

            LCLog.Debug($"DetectedFiducial {detectedFiducial.Index}");

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                IsAutoButtonOK = true;
                AutoLabel = "Auto";
                TestLabel = "Test";
                IsTestButtonOK = true;
                string username, notes;
                if (detectedFiducial.DetectedPosition == null)
                {
                    // Recording the failure needs a username from the prompt. The history record
                    // then carries no measurement data; cancelling skips the record.
                    if (!TryGetUsernameFromPopup(out username, out notes, "Fiducial can't be detected"))
                    {
                        return;
                    }

                    SolmetoCalResults.AddOrUpdate(new InstrumentOriginCalibrationResults(
                        SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                        SessionInsData?.InstrumentProductInfo?.InstrumentName,
                        SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                        SessionInsData?.InstrumentProductInfo?.SoftwareVersion, username, notes), SessionInsData.CurrentLxImage);
                    return;
                }

                var center = detectedFiducial.DetectedImagingOffset;

                ExpValue = detectedFiducial.DetectedExposureTime;
                FocusValue = detectedFiducial.DetectedPosition.Focus;
                // Moves the stage to the detected position with the default safety check, which
                // also refreshes StageX/Y/Z and the current table.
                UpdateXYZInDeviceCoordinate(detectedFiducial.DetectedPosition.XYZ);

                ActualCenterX = center.X;
                ActualCenterY = center.Y;

                var config = SessionInsData.InstrumentConfiguration;

                // The marker size here is the detected image size divided by the bright-field X
                // pixel resolution. Example: width 1.0 at 0.005 gives 200, and a center X of 640
                // puts the corner at 540.
                var pixelResolution = config.Imaging.BrightField.PixelResolution.X;

                OriginDrawingActualWidth = detectedFiducial.ImageSize.Width / pixelResolution;
                OriginDrawingActualHeight = detectedFiducial.ImageSize.Height / pixelResolution;

                OriginDrawingActualX = center.X - OriginDrawingActualWidth / 2;
                OriginDrawingActualY = center.Y - OriginDrawingActualHeight / 2;

                DateTimeOffset calTime = DateTimeOffset.Now;

                InstrumentOriginCalibrationResults calResults = new InstrumentOriginCalibrationResults(
                    SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                    SessionInsData?.InstrumentProductInfo?.InstrumentName,
                    SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                    SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                    string.Empty, string.Empty,
                    new InstrumentOriginCalibrationResultsData(
                        calTime,
                        detectedFiducial.DetectedImagingOffset,
                        detectedFiducial.DetectedExposureTime,
                        detectedFiducial.DetectedPosition.Focus,
                        detectedFiducial.DetectedPosition.XYZ,
                        config.SystemOriginReticleConfig.OriginFiducial.Position)
                    );

                // Declining keeps the detected values on screen without touching the config or
                // history. Accepting stores them exactly as OnUpdateParameters does.
                if (!TryGetUsernameFromPopup(out username, out notes, $"System Origin fiducial is displayed.  Save it?\nValues are within tolerance = {calResults.Evaluate()}", "Auto Calibration", false, true,
                    calResults.Evaluate() == EvalResult.Pass))
                {
                    return;
                }

                SaveInstrumentOrigin(calTime);

                calResults.Username = username;
                calResults.Notes = notes;
                SolmetoCalResults.AddOrUpdate(calResults, SessionInsData.CurrentLxImage);
                ToastNotifications.ShowInfoToast($"Instrument Origin calibration results are saved to history and instrument {SessionInsData.InstrumentProductInfo.InstrumentName}.", true);
            }));
        }

 
        /// <summary>
        /// Handles the list-form detection reply. It resets the Auto and Test buttons and, only
        /// when the instrument reports failure, records a failed entry in history after the
        /// username prompt. A successful list reply changes nothing else.
        /// </summary>
        private void OnDetectedFiducialListReturn((bool func_success, List<DetectedFiducial> fiducials, CalibrateType type) data)
        {
            if (CalibrateType != data.type)
            {
                ToastNotifications.ShowErrorToast($"Expected to received calibration type {CalibrateType.ToString()} return message.  Not return message from type {data.type}.", false);

                return;
            }

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                IsAutoButtonOK = true;
                AutoLabel = "Auto";
                TestLabel = "Test";
                IsTestButtonOK = true;

                if (!data.func_success)
                {
                    if (!TryGetUsernameFromPopup(out var username, out var notes, "System Origin fiducial was not successfully detected"))
                    {
                        return;
                    }

                    SolmetoCalResults.AddOrUpdate(new InstrumentOriginCalibrationResults(
                        SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                        SessionInsData?.InstrumentProductInfo?.InstrumentName,
                        SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                        SessionInsData?.InstrumentProductInfo?.SoftwareVersion, username, notes), SessionInsData.CurrentLxImage);

                    return;
                }
            }));
        }
        #endregion

        #region XYZF update

        /// <summary>
        /// Update XYZF values from device if succeeds.
        /// </summary>
        private void InitXYZF(ScanPoint4D curr_pos)
        {
            // Writes the backing fields directly, so the device's reported position skips the
            // range check and no axis move is requested. The change events raised afterwards reach
            // XYZFPropertyChanged and rebuild the current table once per raised name.
            _stageX = curr_pos.XYZ.X;
            _stageY = curr_pos.XYZ.Y;
            _stageZ = curr_pos.XYZ.Z;
            _focusValue = curr_pos.Focus;

            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(this.StageX)));
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(this.StageY)));
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(this.StageZ)));
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(this.FocusValue)));

            // The display string is refreshed explicitly because the setters, which normally do
            // it, were bypassed.
            UpdateStageXYZParameters();
        }
        #endregion
    }
}
