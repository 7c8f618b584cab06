/*
 * Abstract WPF view model that calibration screens build on: it holds the camera image, exposure,
 * focus and zoom state shown on screen and turns user actions into command messages. Each command
 * goes through the central controller to the instrument whose address is stored on the active
 * session object. Replies come back three ways: aggregator events, PropertyChanged on that session
 * object, and callbacks passed to the CalManager. Every UI change from those replies is marshalled
 * onto the application dispatcher. The session object must be resolved before any sender runs,
 * because every message reads its IPAddress; the constructor does this first and Destroy detaches
 * everything the constructor attached.
 */
using SolmetoCal.Controls;
using SolmetoCal.DataModel.Limits;
using SolmetoCal.DataModel.Results;
using SolmetoCal.UI.Extensions;
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.CntControl;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using Unity;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using Prism.Services.Dialogs;

namespace SolmetoCal.UI.ViewModels.Calibration
{
    /// <summary>
    /// Subclasses supply the abstract entry points (init, home, live image, autofocus) and usually
    /// forward to the protected overloads here with their own light or calibrate type.
    /// </summary>
    public abstract class BaseCalibrationViewModel : BaseViewModel
    {
        /// <summary>
        /// IsEqual uses this tolerance for every double comparison here. The float literal is
        /// widened to double there, so the threshold is roughly one billionth.
        /// </summary>
        protected const float Tolerance = 0.000000001f;
        protected IRegionManager _regionManager;
        protected CentralControl _centralController;
        /// <summary>
        /// Mirrors IsSystemInitOK and gates whether a change to FocusValue also sends a focus-motor
        /// move; while false, FocusValue changes only update the UI.
        /// </summary>
        protected bool _movingSingleAxisEabled = false;
        protected BrineTo.DataModel.Light _light;
        protected readonly bool _authMode;

        protected SessionInsData _sessionInsData;
        public ISolmetoCalResults SolmetoCalResults;
        public ISolmetoCalLimits SolmetoCalLimits;
        /// <summary>
        /// Compared with the type carried by an autofocus reply, so a reply for another calibration
        /// type is ignored by this view model.
        /// </summary>
        protected BrineTo.DataModel.CalibrateType _calibrateType;
        
        private bool _isLiveImage;
        protected System.Windows.Media.Imaging.BitmapImage _activeImage;
        protected LxImage _activeLxImage;
        protected string _commandName = "Init System";
        private string _testPassed = "N/A";
        protected bool _autoContrast = false;
        protected string _liveImageName = "Live image";
        protected string _displayRangeText = "Display Range: 0 - 1";
        /// <summary>
        /// Matches the "0 - 1" text above; DisplayRange falls back to this same 0..1 range whenever
        /// no auto-contrast range is computed.
        /// </summary>
        protected Range _displayRange = new Range(0, 1);

        private bool _isStopImage;

        protected bool _isSystemInitOK = false;

        protected double _minExpValue;
        /// <summary>
        /// Target of ResetExposureCommand. While ExpValue equals it within Tolerance, the
        /// reset-exposure button stays disabled.
        /// </summary>
        protected double _defaultExpValue = 30;
        /// <summary>
        /// Starts at 1, not at the default of 30, and MinExpValue starts at 0, so the first valid
        /// exposure write enables the reset button unless it writes 30.
        /// </summary>
        protected double _expValue = 1;
        protected double _maxExpValue = 10000;
        protected double _focusValue;
        protected double _minimumScale = 0.2;
        protected double _maximumScale = 2;
        /// <summary>
        /// Same 0.3 that ResetZoomCommand restores; MinimumScale and MaximumScale (0.2 to 2) only
        /// describe the slider range, since Scale itself is stored unchecked.
        /// </summary>
        protected double _scale = 0.3;
        protected double _minFocusValue = -1.0;
        /// <summary>
        /// Starts at 0 and is never assigned in this class; OnInitResetFocus moves focus to it and
        /// IsResetFocusEnabled compares against it.
        /// </summary>
        protected double _defaultFocusValue;
        protected double _maxFocusValue = 5;
        /// <summary>
        /// One increment/decrement step. It equals the three-decimal precision ("F3") used when
        /// OnMoveFocusMotor formats the focus position.
        /// </summary>
        protected double _focusStep = 0.001;
        protected bool _autoFocus = false;
        protected double _autoFocusStepSize = 0.1;
        protected bool _isFocusSliderEnabled = true;
        protected bool _isResetFocusEnabled = false;
        protected bool _isResetExposureEnabled = false;
        protected bool _xyzTravelRangeCheck = true;
        protected bool _isAutoFocusActive;

        /// <summary>
        /// C# runs field initializers before the constructor body and the base constructor, so the
        /// manager and logger already exist when the constructor logs and wires commands.
        /// </summary>
        protected CalManager _calibrationManager = UnityIoC.AppContainer.Resolve<CalManager>();
        protected log4net.ILog LCLog = log4net.LogManager.GetLogger("UI");

        readonly IDialogService _dialogService;

        /// <summary>
        /// Replaced in InitImageData and again by every camera-data reply, so OnSetCameraData
        /// always sends the most recently received settings with only exposure and grab time
        /// rewritten.
        /// </summary>
        protected BrineTo.DataModel.SolmetoCameraCaptureSettings _captureSettings = new BrineTo.DataModel.SolmetoCameraCaptureSettings();  

        public BaseCalibrationViewModel(IRegionManager regionManager) : base(regionManager)
        {
            LCLog.Debug("BaseCalibrationViewModel created");
            // Runs the lookup on the thread pool and blocks the constructor until it returns, so
            // building the view model waits for the result.
            _authMode = Task.Run(LdapHelper.IsAuthMode).GetAwaiter().GetResult();
            // With Prism's ObservesCanExecute, the observed property decides whether the command
            // can run and triggers the re-query when it raises a change. Init is therefore enabled
            // only while IsSystemInitOK is false, through EnableSystemInit.
            InitSystemCommand = new DelegateCommand(OnInitSystem, CanInitSystem)
                .ObservesCanExecute(() => EnableSystemInit);

            HomeAllCommand = new DelegateCommand(OnHomeAll, CanHomeAll)
                .ObservesCanExecute(() => IsSystemInitOK);

            LiveImageCommand = new DelegateCommand(OnLiveImage, CanLiveImage).ObservesCanExecute(() => IsSystemInitOK);
            LoadParametersCommand = new DelegateCommand<object>(OnLoadParameters).ObservesCanExecute(() => IsSystemInitOK);
            UpdateParametersCommand = new DelegateCommand<object>(OnUpdateParameters).ObservesCanExecute(() => IsSystemInitOK);
            AutoParametersCommand = new DelegateCommand<object>(OnAutoParameters).ObservesCanExecute(() => IsSystemInitOK);
            AutoCommand = new DelegateCommand(OnAutoCommand).ObservesCanExecute(() => IsSystemInitOK);
            // The three reset commands have no can-execute condition, so they can run before init;
            // resetting focus then only updates the UI, because motor moves are gated by
            // _movingSingleAxisEabled.
            ResetZoomCommand = new DelegateCommand(OnInitResetZoom);
            ResetExposureCommand = new DelegateCommand(OnInitResetExposure);
            ResetFocusCommand = new DelegateCommand(OnInitResetFocus);
            AutoFocusCommand = new DelegateCommand(OnAutoFocus, CanAutoFocus).ObservesCanExecute(() => IsSystemInitOK);
            FocusIncrCommand = new DelegateCommand(OnFocusIncrement).ObservesCanExecute(() => IsSystemInitOK);
            FocusDecrCommand = new DelegateCommand(OnFocusDecrement).ObservesCanExecute(() => IsSystemInitOK);

            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();

            // Both handlers only raise failure toasts; Destroy unsubscribes the same delegates so
            // a closed view model no longer reacts.
            EventAggregator.GetEvent<FocusMoveDeviceReturnEvent>().Subscribe(OnFocusMoveReturn);
            EventAggregator.GetEvent<XYZStageMovementReturnEvent>().Subscribe(OnXYZStageMovementReturn);
            // Must come before InitImageData, which reads the camera configuration of the session
            // found here; if no session matches, InitImageData falls back to its default image
            // size.
            InitSessionInsData();
            InitImageData();
            SolmetoCalResults = UnityIoC.AppContainer.Resolve<ISolmetoCalResults>();
            SolmetoCalLimits = UnityIoC.AppContainer.Resolve<ISolmetoCalLimits>();
            _dialogService = UnityIoC.AppContainer.Resolve<IDialogService>();
        }

        /// <summary>
        /// Tears down in reverse of the constructor: stops any live stream, detaches the session
        /// handler and aggregator subscriptions, then drops image references.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            // OnLiveImage toggles, so calling it while live sends the stop command and schedules
            // the light off before the view model goes away.
            if (IsLiveImage)
                OnLiveImage();

            if (_sessionInsData != null)
                _sessionInsData.PropertyChanged -= SessionInsData_PropertyChanged;

            EventAggregator.GetEvent<FocusMoveDeviceReturnEvent>().Unsubscribe(OnFocusMoveReturn);
            EventAggregator.GetEvent<XYZStageMovementReturnEvent>().Unsubscribe(OnXYZStageMovementReturn);

            //clean up image 
            ActiveImage = null;
            ActiveLxImage = null;
            // Also clears the image held on the shared session object, not just this view model's
            // copy.
            if (SessionInsData != null) SessionInsData.CurrentLxImage = null;
        }

        public DelegateCommand InitSystemCommand { get; set; }

        public DelegateCommand HomeAllCommand {  get; set; }

        public DelegateCommand LiveImageCommand { get; set; }

        public DelegateCommand MoveFocusMotorCommand { get; set; }

        public DelegateCommand<object> LoadParametersCommand { get; set; }

        public DelegateCommand<object> UpdateParametersCommand { get; set; }

        public DelegateCommand<object> AutoParametersCommand { get; set; }

        public DelegateCommand AutoCommand { get; set; }

        public DelegateCommand ResetZoomCommand { get; set; }

        public DelegateCommand ResetExposureCommand { get; set; }

        public DelegateCommand ResetFocusCommand { get; set; }

        public DelegateCommand AutoFocusCommand { get; set; }


        public DelegateCommand FocusIncrCommand { get; set; }
        public DelegateCommand FocusDecrCommand { get; set; }

        /// <summary>
        /// Resolved from the container on every read rather than cached.
        /// </summary>
        public CentralSystemData SystemData => UnityIoC.AppContainer.Resolve<CentralSystemData>();

        public LxImage ActiveLxImage
        {
            get => _activeLxImage;
            set
            {
                SetProperty(ref _activeLxImage, value);
            }
        }


        public SessionInsData SessionInsData
        {
            get => _sessionInsData;

            set
            {
                SetProperty(ref _sessionInsData, value);
            }
        }


        public string CommandName
        {
            get => _commandName;
            set
            {
                SetProperty(ref _commandName, value);
            }
        }

        public string TestPassed
        {
            get => _testPassed;
            set
            {
                SetProperty(ref _testPassed, value);
            }
        }

        public string LiveImageName
        {
            get => _liveImageName;
            set
            {
                SetProperty(ref _liveImageName, value);
            }
        }

        public bool IsLiveImage
        {
            get => _isLiveImage;

            set
            {
                // Every change also sets IsStopImage to the opposite value, so the two flags are
                // never both true after this setter runs.
                SetProperty(ref _isLiveImage, value);
                IsStopImage = !value;
            }
        }

        public bool AutoContrast
        {
            get => _autoContrast;

            // Re-renders only when the flag actually changes and an image is loaded, comparing
            // against the old value because _autoContrast is stored last. In every other case,
            // including turning it off or setting the same value, DisplayRange is reset to 0..1.
            set
            {
                Range range = new Range(0, 1);
                if (_autoContrast != value && ActiveLxImage != null)
                {
                    if (value)
                    {
                        // AutoContrast fills range with the stretch it applied, which DisplayRange
                        // then shows; the 0.01 and 0.99 arguments are the same ones used for every
                        // auto-contrast render here.
                        ActiveImage = ActiveLxImage.AutoContrast(out range, 0.01, 0.99).ToBitmap().Bitmap2BitmapImage();
                    }
                    else
                    {
                        ActiveImage = ActiveLxImage.ToBitmap().Bitmap2BitmapImage();
                    }

                }
                DisplayRange = range;
                SetProperty(ref _autoContrast, value);
            }
        }
        
        public string DisplayRangeText
        {
            get => _displayRangeText;
            set => SetProperty(ref _displayRangeText, value);
        }

        public Range DisplayRange
        {
            get => _displayRange;
            set
            {
                SetProperty(ref _displayRange, value);
                // For example, a range of 0 to 1 becomes "Display Range: 0.000 - 1.000"; the text
                // uses the current culture, so the decimal separator can vary.
                DisplayRangeText = "Display Range: " + value.Start.ToString("0.000") + " - " + value.End.ToString("0.000");
            }
        }

        public bool IsStopImage
        {
            get => _isStopImage;

            set
            {
                SetProperty(ref _isStopImage, value);
            }
        }

        
        public BitmapImage ActiveImage
        {
            get => _activeImage;

            set
            {
                SetProperty(ref _activeImage, value);
            }
        }
        
        public BrineTo.DataModel.CalibrateType CalibrateType
        {
            get => _calibrateType;
            set => SetProperty(ref _calibrateType, value);
        }
        
        public double MinimumScale
        {
            get => _minimumScale;
            set
            {
                SetProperty(ref _minimumScale, value);
            }
        }

        public double MaximumScale
        {
            get => _maximumScale;
            set
            {
                SetProperty(ref _maximumScale, value);
            }
        }

        public double Scale
        {
            get => _scale;
            set
            {
                SetProperty(ref _scale, value);
            }
        }

        public double ScaleStep
        {
            get { return 0.1; }
        }

        public bool IsSystemInitOK
        {
            get => _isSystemInitOK;
            // Besides its own notification, raises EnableSystemInit so the init command
            // re-queries, and arms or disarms focus-motor moves through _movingSingleAxisEabled.
            set
            {
                SetProperty(ref _isSystemInitOK, value);
                RaisePropertyChanged(nameof(EnableSystemInit));
                _movingSingleAxisEabled = _isSystemInitOK;
            }
        }

        public bool EnableSystemInit => !IsSystemInitOK;

        /// <summary>
        /// Writes the same backing field as IsSystemInitOK but raises only its own change, and
        /// leaves EnableSystemInit and _movingSingleAxisEabled as they were.
        /// </summary>
        public bool IsCameraInitOK
        {
            get => _isSystemInitOK;
            set
            {
                SetProperty(ref _isSystemInitOK, value);
            }
        }
        public double ExpValue
        {
            get => _expValue;
            set
            {
                // Values outside MinExpValue..MaxExpValue are dropped silently and the old
                // exposure stays. With the defaults (0 to 10000), 12000 is ignored.
                if (value>= MinExpValue && value <= MaxExpValue)
                {
                    SetProperty(ref _expValue, value);
                    IsResetExposureEnabled = !IsEqual(_expValue, _defaultExpValue);
                    // Sends the camera settings on every in-range write while connected, even when
                    // SetProperty found no change.
                    if (SessionInsData != null && SessionInsData.IsConnected)
                    {
                        OnSetCameraData();
                    }
                }                
            }
        }
        public double MinExpValue
        {
            get => _minExpValue;
            set
            {
                SetProperty(ref _minExpValue, value);
            }
        }
        
        public double MaxExpValue
        {
            get => _maxExpValue;
            set
            {
                SetProperty(ref _maxExpValue, value);
            }
        }
        
        public double FocusValue
        {
            get => _focusValue;
            set
            {
                // Out-of-range values are dropped silently. With limits -1 to 5, a write of 5.0005
                // leaves focus where it was.
                if (value >= MinFocusValue && value <= MaxFocusValue)
                {
                    // Only a change larger than Tolerance updates the value and moves the motor,
                    // so writing back the same focus sends no motor command.
                    if (!IsEqual(_focusValue, value))
                    {
                        SetProperty(ref _focusValue, value);
                        IsResetFocusEnabled = !IsEqual(_focusValue, _defaultFocusValue);
                        // OnMoveFocusMotor reads FocusValue, so it must run after SetProperty has
                        // stored the new value.
                        if (_movingSingleAxisEabled) OnMoveFocusMotor();
                    }                    
                }                
            }
        }

        public double MinFocusValue
        {
            get => _minFocusValue;
            set
            {
                SetProperty(ref _minFocusValue, value);
            }
        }

        public double MaxFocusValue
        {
            get => _maxFocusValue;
            set
            {
                SetProperty(ref _maxFocusValue, value);
            }
        }
        
        public bool AutoFocus
        {
            get => _autoFocus;
            set
            {
                SetProperty(ref _autoFocus, value);
            }
        }

        public bool IsFocusSliderEnabled
        {
            // The getter combines the init state with the backing field written by
            // IsAutoFocusActive.
            get => _isSystemInitOK && _isFocusSliderEnabled;
            set
            {
                // Raised even when the field keeps its value, since the init state may have
                // changed the result.
                _isFocusSliderEnabled = value;
                RaisePropertyChanged();
            }
        }

        public bool IsResetFocusEnabled
        {
            get => _isResetFocusEnabled;
            set
            {
                SetProperty(ref _isResetFocusEnabled, value);
            }
        }

        public bool IsResetExposureEnabled
        {
            get => _isResetExposureEnabled;
            set
            {
                SetProperty(ref _isResetExposureEnabled, value);
            }
        }

        public bool IsAutoFocusActive
        {
            get => _isAutoFocusActive;
            set
            {
                SetProperty(ref _isAutoFocusActive, value);
                // While autofocus runs, the focus slider is disabled through the field that the
                // IsFocusSliderEnabled getter combines with the init state.
                IsFocusSliderEnabled = !_isAutoFocusActive;
            }
        }


        #region Genernal Functions
        protected abstract void OnInitSystem();

        /// <summary>
        /// Returns true unconditionally; the command's enablement comes from the observed
        /// EnableSystemInit.
        /// </summary>
        protected bool CanInitSystem()
        {
            return true;
        }
        protected void OnInitResetZoom()
        {
            Scale = 0.3;
        }
        protected void OnInitResetExposure()
        {
            // Goes through the ExpValue setter, so the range check applies and, when connected,
            // the default exposure is sent to the camera.
            ExpValue = _defaultExpValue;
        }
        protected void OnInitResetFocus()
        {
            // Goes through the FocusValue setter, so the reset moves the motor only when
            // single-axis moves are enabled and 0 lies within the focus limits.
            FocusValue = _defaultFocusValue;
        }

        protected abstract void OnHomeAll();

        protected bool CanHomeAll()
        {
            return IsSystemInitOK;
        }

        /// <summary>
        /// Subclasses call this with their own calibrate type; the manager does the homing, and
        /// this method only logs a line to the session's calibration text.
        /// </summary>
        protected virtual void OnHomeAll(BrineTo.DataModel.CalibrateType calibrateType)
        {
            try
            {
                LCLog.Debug($"OnHomeAll");
                // Resolves the session lazily if construction found none. Any exception, including
                // one from an unresolved session, is logged and not rethrown.
                if (SessionInsData == null) InitSessionInsData();
                _calibrationManager.OnHomeAllCalSystem(calibrateType);
#pragma warning disable CS0618 // Type or member is obsolete
                SessionInsData.CalibrationText += "Home System.\n";
#pragma warning restore CS0618 // Type or member is obsolete
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnHomeAll error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// The old session's handler is detached before replacing it, so image changes on a
        /// previously active instrument no longer refresh this view.
        /// </summary>
        protected void InitSessionInsData()
        {
            if (_sessionInsData != null)
                _sessionInsData.PropertyChanged -= SessionInsData_PropertyChanged;

            // Picks the first session whose InstrumentID matches the controller's active
            // instrument. With no match SessionInsData becomes null and no handler is attached.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
            if (SessionInsData != null)
                SessionInsData.PropertyChanged += SessionInsData_PropertyChanged;
        }

        protected void InitImageData()
        {
            // Any missing link in the configuration chain yields null and leads to the 4096 by
            // 2160 fallback below.
            _captureSettings = SessionInsData?.InstrumentConfiguration?.Camera?.GetSolmetoCameraCaptureSettings();
            if (_captureSettings == null)
            {
                _captureSettings = new BrineTo.DataModel.SolmetoCameraCaptureSettings();
                _captureSettings.ImageWidth = 4096;
                _captureSettings.ImageHeight = 2160;
            }

            // Shows a blank single-channel image of the capture size, so the view has something to
            // lay out before the first frame arrives.
            ActiveImage = new LxImage(_captureSettings.ImageWidth, _captureSettings.ImageHeight, 1, false).ToBitmap().Bitmap2BitmapImage();

            // Cleared so AutoContrast toggles and autofocus rendering work only on a real frame,
            // not on the placeholder.
            ActiveLxImage = null;
        }

        protected bool CanLiveImage()
        {
            return IsSystemInitOK;
        }

        protected abstract void OnLiveImage();

        /*Clicking onLiveImageButton*/
        protected void OnLiveImage(Light light)
        {
            try
            {
                LCLog.Debug($"OnLiveImage {_isLiveImage}");
                if (SessionInsData == null) InitSessionInsData();
#pragma warning disable CS0618 // Type or member is obsolete
                SessionInsData.CalibrationText += "Live stream image.\n";
#pragma warning restore CS0618 // Type or member is obsolete
                CommandMessage cmdMsg;
                // Decides from the current flag: when not live it starts streaming and turns the
                // light on; when live it stops and turns the light off later.
                if (_isLiveImage == false)
                {
                    cmdMsg = new CommandMessage(CommandType.CmdToInstrument_SetCameraLive);
                    LiveImageName = "Stop image";
                    // TurnOnLight sends its own message at once, so the light command reaches the
                    // instrument before the live command sent at the end.
                    TurnOnLight(light);
                }
                else
                {
                    cmdMsg = new CommandMessage(CommandType.CmdToInstrument_SetCameraStop);
                    LiveImageName = "Live image";
                    // The delayed light-off runs on a pool thread so the delay does not block the
                    // UI thread that handles the click.
                    ThreadPool.QueueUserWorkItem((func) =>
                    {
                        _calibrationManager.OnDelayTurnOffLight(1000);
                    });
                }
                // Flipped before sending, so the button label and IsStopImage update even if
                // SendToInstrument then throws.
                IsLiveImage = !_isLiveImage;
                cmdMsg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmdMsg);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnLiveImage error: {ex.Message}", ex);
            }
        }

        protected virtual void OnUpdateParameters(object val)
        {
            try
            {
                LCLog.Debug($"OnUpdateParameters");
#pragma warning disable CS0618 // Type or member is obsolete
                SessionInsData.CalibrationText += $"Init System.\n";
#pragma warning restore CS0618 // Type or member is obsolete
                CommandMessage cmdMsg = new CommandMessage(CommandType.CmdToInstrument_UpdateOpticalCalibrateParameters);
                cmdMsg.TargetIPAddress = SessionInsData.IPAddress;
                // Uses this view model's CalibrateType property, while OnLoadParameters sends the
                // calibrate type it is given.
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CalibrateType], $"{CalibrateType}");
                _centralController.SendToInstrument(cmdMsg);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnUpdateParameters error: {ex.Message}", ex);
            }
        }

        protected virtual void OnAutoParameters(object val)
        {
        }

        protected virtual void OnLoadParameters(object val)
        {
        }

        protected virtual void OnAutoCommand()
        {
        }

        /// <summary>
        /// Base rule: not certifiable unless a subclass says otherwise, so the base Certify path
        /// only succeeds when the system is already calibrated with a core calibration time.
        /// </summary>
        protected virtual bool CanCertify(SystemConfig config)
        {
            return false;
        }

        protected virtual void SetCertify(SystemConfig config, bool certify)
        {
        }

        protected virtual void OnTestCalibration()
        {
        }

        /// <summary>
        /// val selects the action by its string: "Certify", "Uncertify" or "Test". A null val or
        /// any other text throws inside the try and is only logged.
        /// </summary>
        protected virtual void OnCertifyCalibrationValue(object val)
        {
            try
            {
                var config = SessionInsData.InstrumentConfiguration;
                bool forceSave = false;
                bool saveCal = false;

                switch (val.ToString())
                {
                    case "Certify":
                        // A calibrated system with a recorded core calibration time gets the
                        // stronger warning. Confirming marks certification and forces a save, like
                        // the CanCertify branch.
                        if (config.IsSystemCalibrated && config.MgCore?.CalibrationTime != null)
                        {
                            if (_dialogService.ShowYesNoDialog("Are you sure to certify the calibration?  You will need to recalibrate the core again after this certification.", "Calibration Certification"))
                            {
                                SetCertify(config, true);
                                forceSave = true;
                                saveCal = true;
                            }
                        }
                        else if (CanCertify(config))
                        {
                            if (_dialogService.ShowYesNoDialog("Are you sure to certify the calibration?", "Calibration Certification"))
                            {
                                SetCertify(config, true);
                                forceSave = true;
                                saveCal = true;
                            }
                        }
                        else
                        {
                            ToastNotifications.ShowWarningToast("Calibration is not ready for certification yet.");
                        }
                        break;
                    case "Uncertify":
                        // Uncertify sets saveCal but never forceSave, so the message below carries
                        // SaveConfig "False" and no certification file name.
                        if (config.IsSystemCalibrated && config.MgCore?.CalibrationTime != null)
                        {
                            if (_dialogService.ShowYesNoDialog("Are you sure to remove the calibration certification?  It will also remove the core calibration.", "Calibration Certification"))
                            {
                                SetCertify(config, false);
                                saveCal = true;
                            }
                        }
                        else
                        {
                            if (_dialogService.ShowYesNoDialog("Are you sure to remove the calibration certification?", "Calibration Certification"))
                            {
                                SetCertify(config, false);
                                saveCal = true;
                            }
                        }
                        break;
                    case "Test":
                        OnTestCalibration();
                        break;
                    default:
                        throw new Exception($"Unkown periscope certification parameter {val}");
                }

                // Runs only after a confirmed dialog. Declined dialogs and "Test" send nothing to
                // the instrument.
                if (saveCal)
                {
                    LCLog.Debug($"Certify calibration parameter {val}");
                    SessionInsData.CalibrationText += $"Optical Certification Calibration Parameter {val}.\n";
                    // The component calibration is refreshed on the config before it is
                    // serialized, so the instrument receives the updated state.
                    config.UpdateSystemComponentCalibration(null);
                    CommandMessage cmdMsg = new CommandMessage(CommandType.CmdToInstrument_UpdateSystemConfiguration);
                    cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SystemConfig], Serialization.ToJson(config));
                    // bool.ToString gives "True" or "False". A confirmed Certify sends "True" plus
                    // a file-name parameter; a confirmed Uncertify sends "False" only.
                    cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SaveConfig], (forceSave).ToString());
                    if (forceSave)
                        cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TempOriolesFileName], $"Calibration_Certification");
                    cmdMsg.TargetIPAddress = SessionInsData.IPAddress;
                    _centralController.SendToInstrument(cmdMsg);
                }
                // Called on every path that reaches here, including declined dialogs and "Test",
                // so the saved-data table is refreshed from the current config.
                UpdateSavedDataTable(config);
            }
            catch (Exception ex)
            {
                LCLog.Error($"Error certify calibrations: {ex.Message}", ex);
            }
        }

        protected virtual void UpdateDataTable(SystemConfig config)
        {
        }

        protected virtual void UpdateCurrentDataTable()
        {
        }

        protected virtual void UpdateSavedDataTable(SystemConfig config)
        {
        }

        protected virtual void OnLoadParameters(BrineTo.DataModel.CalibrateType calibrateType)
        {
            try
            {
                LCLog.Debug($"OnLoadParameters");
#pragma warning disable CS0618 // Type or member is obsolete
                SessionInsData.CalibrationText += $"Load calibration parameters.\n";
#pragma warning restore CS0618 // Type or member is obsolete
                CommandMessage cmdMsg = new CommandMessage(CommandType.CmdToInstrument_GetOpticalCalibrateParameters);
                cmdMsg.TargetIPAddress = SessionInsData.IPAddress;
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CalibrateType], $"{calibrateType}");
                _centralController.SendToInstrument(cmdMsg);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnUpdateParameters error: {ex.Message}", ex);
            }
        }

        /*this function updates camera read data*/
        protected void OnSetCameraData()
        {
            try
            {
                LCLog.Debug($"OnSetCameraData");
                CommandMessage cmdMsg = new CommandMessage(CommandType.CmdToInstrument_SetCameraData);
                // The cast truncates toward zero, so an exposure of 30.9 is sent as 30.
                _captureSettings.ExposureTime = (int)(ExpValue);
                // The grab time is copied from the calibration manager at send time, so each
                // message carries the manager's current figure.
                _captureSettings.GrabbingElapsedMilliseconds = _calibrationManager.GrabbingElapsedMilliseconds;
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CameraData], Serialization.ToJson(_captureSettings));
                cmdMsg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmdMsg);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnSetCameraData error: {ex.Message}", ex);
            }
        }

        protected void OnMoveFocusMotor()
        {
            try
            {
                LCLog.Debug($"OnMoveFocusMotor");

                MovementType movementType = MovementType.Absolute;
                CommandMessage cmdMsg = new CommandMessage(CommandType.CmdToInstrument_MoveFocusMotorInDeviceCoordinate);
                // "F3" with the invariant culture rounds to three decimals with a dot, so 1.23456
                // is sent as "1.235", matching the 0.001 focus step.
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.FocusPosition], FocusValue.ToString("F3", CultureInfo.InvariantCulture));
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MovementType], movementType.ToString());
                cmdMsg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmdMsg);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnMoveMotor error: {ex.Message}", ex);
            }
        }

        
        protected void OnMoveStageInDeviceCoordinate(InstrumentAxis axis, double pos)
        {
            try
            {
                // The position uses the invariant culture, like the focus move, so the decimal
                // separator is always a dot.
                string sPos = pos.ToString(CultureInfo.InvariantCulture);
                LCLog.Debug($"OnMoveStageInDeviceCoordinate: {axis} - {pos}");
                SessionInsData.MimeliaMotorText += $"OnMoveStageInDeviceCoordinate move {axis}\n";
                CommandMessage cmdMsg = new CommandMessage(CommandType.CmdToInstrument_MoveStageInDeviceCoordinate);
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Axis], $"{axis}");
                // Interpolating true gives "True", so stage moves from this helper always request
                // the safety option and an absolute move.
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.EnableSafety], $"{true}");
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MovementType], MovementType.Absolute.ToString());
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Position], $"{sPos ?? ""}");
                cmdMsg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmdMsg);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnMoveStageInDeviceCoordinate error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// EnableSafety is always sent as "True", while MovementCheck carries safety_check, so
        /// callers can turn off only the movement check.
        /// </summary>
        protected virtual void UpdateXYZInDeviceCoordinate(Point3D pos, bool safety_check = true)
        {
            try
            {
                LCLog.Debug($"UpdateXYZInDeviceCoordinate: X: {pos.X}, Y: {pos.Y}, Z:{pos.Z}");

                bool old_movingSingleAxisEabled = _movingSingleAxisEabled;
                _movingSingleAxisEabled = false;
                bool old_xyzTravelRangeCheck = _xyzTravelRangeCheck;
                _xyzTravelRangeCheck = safety_check;
                _xyzTravelRangeCheck = old_xyzTravelRangeCheck;
                _movingSingleAxisEabled = old_movingSingleAxisEabled;
                // The whole point is serialized to JSON into one parameter, so X, Y and Z travel
                // together in a single command.
                CommandMessage cmdMsg = new CommandMessage(CommandType.CmdToInstrument_UpdateXYZInDeviceCoordinate);
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Point], Serialization.ToJson(pos));
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.EnableSafety], $"{true}");
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MovementCheck], $"{safety_check}");
                cmdMsg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmdMsg);
            }
            catch (Exception ex)
            {
                LCLog.Error($"UpdateXYZInDeviceCoordinate error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Has no try block, so exceptions reach the caller; OnLiveImage catches and logs them
        /// around its call.
        /// </summary>
        protected void TurnOnLight(BrineTo.DataModel.Light theLight)
        {
            LCLog.Debug($"TurnOnLight {theLight.Name}");
            CommandMessage cmdMsg = new CommandMessage(CommandType.CmdToInstrument_TurnOnLight);
            cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Light], Serialization.ToJson(theLight));
            cmdMsg.TargetIPAddress = SessionInsData.IPAddress;
            _centralController.SendToInstrument(cmdMsg);
        }
        /// <summary>
        /// Like TurnOnLight, it needs a resolved session and lets exceptions reach the caller.
        /// </summary>
        protected void TurnOffLight()
        {
            LCLog.Debug($"TurnOffLight");
            CommandMessage cmdMsg = new CommandMessage(CommandType.CmdToInstrument_TurnOffLight);
            cmdMsg.TargetIPAddress = SessionInsData.IPAddress;
            _centralController.SendToInstrument(cmdMsg);
        }

        protected void GetDeviceList()
        {
            try
            {
                LCLog.Debug($"GetDeviceList");
#pragma warning disable CS0618 // Type or member is obsolete
                SessionInsData.CalibrationText += $"Get devices list\n";
#pragma warning restore CS0618 // Type or member is obsolete
                // Only asks the controller; the device list itself comes back through the
                // controller, not from this call.
                _centralController.GetDeviceList(SessionInsData.IPAddress);
            }
            catch (Exception ex)
            {
                LCLog.Error($"GetDeviceList error: {ex.Message}", ex);
            }
        }
        /// <summary>
        /// The session is found again from the central controller's active instrument, then the
        /// display shows that session's current image.
        /// </summary>
        protected void OnSelectedInstrumentChanged(Guid instrumentId)
        {
            InitSessionInsData();
            UpdateInstrumentData();
        }


        protected bool CanAutoFocus()
        {
            return IsSystemInitOK;
        }

        protected abstract void OnAutoFocus();
        protected virtual void OnAutoFocus(BrineTo.DataModel.AutoFocusParameters parameter)
        {
            // A running live stream is stopped first; the 100 ms sleep blocks the calling thread
            // to give the stop command a head start before autofocus begins.
            if (IsLiveImage)
            {
                OnLiveImage();
                Thread.Sleep(100);
            }

            try
            {
                LCLog.Debug($"OnAutoFocus");
#pragma warning disable CS0618 // Type or member is obsolete
                SessionInsData.CalibrationText += $"Auto Focus.\n";
#pragma warning restore CS0618 // Type or member is obsolete
                // The manager runs the autofocus; its outcome arrives in the tuple that
                // OnAutoFocusReturn expects.
                _calibrationManager.OnAutoFocusCalSystem(parameter);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnAutoFocus error: {ex.Message}", ex);
            }
        }
        protected void OnAutoFocusReturn((bool ret, BrineTo.DataModel.CalibrateType calibrateType, float focus, LxImage image) data)
        {
            // Results may arrive off the UI thread, so all property and toast updates are queued
            // onto the dispatcher.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!data.ret)
                {
                    ToastNotifications.ShowErrorToast("Autofocus failed!");
                }
                // A failed run shows one error toast and nothing else; a success for another
                // calibrate type is ignored without a message.
                if (data.ret && data.calibrateType == CalibrateType)
                {
                    // Checked against the limits before writing, because the FocusValue setter
                    // would silently drop an out-of-range focus. For example, 6.2 with a maximum
                    // of 5 shows the invalid-result toast and changes nothing.
                    if (data.focus >= _minFocusValue && data.focus <= _maxFocusValue)
                    {
                        // Goes through the setter, so when single-axis moves are enabled this also
                        // sends a focus-motor move to the new position.
                        FocusValue = data.focus;
                        ActiveLxImage = data.image;
                        Range range = new Range(0, 1);
                        // Uses the same rendering rule as UpdateInstrumentData: auto-contrast when
                        // enabled, otherwise a plain render with DisplayRange reset to 0..1.
                        if (AutoContrast)
                        {
                            ActiveImage = data.image.AutoContrast(out range, 0.01, 0.99).ToBitmap().Bitmap2BitmapImage();
                        }
                        else
                        {
                            ActiveImage = data.image.ToBitmap().Bitmap2BitmapImage();
                        }
                        DisplayRange = range;
                        ToastNotifications.ShowInfoToast($"Autofocus completed successfully.  New focus value: {data.focus}");
                    }
                    else
                    {
                        ToastNotifications.ShowErrorToast($"Autofocus failed!  Autofocus result {data.focus} is invalid.");
                }
            }
        }), DispatcherPriority.Normal);
    }

        protected void OnFocusIncrement()
        {
            LCLog.Debug($"OnFocusIncrement");
            // Subject to the setter's range check: at 4.9995 with a maximum of 5, the step gives
            // 5.0005, which is dropped, so focus stays at 4.9995.
            FocusValue += _focusStep;
        }
        protected void OnFocusDecrement()
        {
            LCLog.Debug($"OnFocusDecrement");
            FocusValue -= _focusStep;
        }
        protected bool IsEqual(double value1, double value2)
        {
            // Absolute difference below Tolerance counts as equal: 30 and 30.0000000001 are equal,
            // 30 and 30.001 are not.
            return Math.Abs(value1 - value2) < Tolerance;
        }

        /// <summary>
        /// Success is silent; only a failed focus move shows an error, queued onto the dispatcher
        /// because the event may be raised off the UI thread.
        /// </summary>
        protected void OnFocusMoveReturn(bool result)
        {
            if (result == false)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { ToastNotifications.ShowErrorToast("Focus Stage movement failed!"); }), DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Same pattern as the focus reply: a failed XYZ stage move shows a toast, and success
        /// needs no action.
        /// </summary>
        private void OnXYZStageMovementReturn(bool result)
        {
            if (result == false)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { ToastNotifications.ShowErrorToast("XYZ Stage movement failed!"); }), DispatcherPriority.Normal);
            }
        }

        private void SessionInsData_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a new current image triggers a refresh; other session property changes are
            // ignored here.
            if (e.PropertyName == nameof(SessionInsData.CurrentLxImage))
            {
                UpdateInstrumentData();
            }
        }
        protected void UpdateInstrumentData()
        {
            // With no session or no current image the displayed image and DisplayRange are left
            // unchanged.
            if (SessionInsData == null)
            {
                return;
            }

            Range range = new Range(0, 1);
            if (SessionInsData.CurrentLxImage != null)
            {
                ActiveLxImage = SessionInsData.CurrentLxImage;
                if (AutoContrast)
                {
                    ActiveImage = ActiveLxImage.AutoContrast(out range, 0.01, 0.99).ToBitmap().Bitmap2BitmapImage();
                }
                else
                {
                    ActiveImage = ActiveLxImage.ToBitmap().Bitmap2BitmapImage();
                }
                DisplayRange = range;
            }
        }
        protected void OnGetCameraDataReturn(object obj)
        {
            // Camera settings are applied only when the reply has the expected type, but the
            // status line is appended for any reply.
            if (obj is BrineTo.DataModel.SolmetoCameraCaptureSettings)
            { 
                SetCameraReadData(obj as BrineTo.DataModel.SolmetoCameraCaptureSettings);
            }
            if (SessionInsData == null) InitSessionInsData();
#pragma warning disable CS0618 // Type or member is obsolete
            SessionInsData.CameraStatusText += "OnGetCameraDataReturn\n";
#pragma warning restore CS0618 // Type or member is obsolete
        }

        protected void SetCameraReadData(BrineTo.DataModel.SolmetoCameraCaptureSettings data)
        {
            // The received object becomes the capture settings used by later OnSetCameraData
            // sends.
            _captureSettings = data;

            // Goes through the ExpValue setter. An out-of-range exposure keeps the old ExpValue
            // although _captureSettings already holds the new one, and an in-range one is sent
            // back to the instrument when connected.
            ExpValue = _captureSettings.ExposureTime;
        }
        #endregion

        /// <summary>
        /// Shows one toast per calibration result on the dispatcher: an info toast on success,
        /// otherwise an error toast naming the failure reason.
        /// </summary>
        private void OnReturnResult((bool result, string calibrationType, string failureReason) data)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (data.result)
                {
                    ToastNotifications.ShowInfoToast($"Calibration: {data.calibrationType} is succcessful.");
                }
                else
                {
                    ToastNotifications.ShowErrorToast($"Calibration: {data.calibrationType} is failed due to: {data.failureReason}.");
                }
            }), DispatcherPriority.Normal);
        }
    }
}
