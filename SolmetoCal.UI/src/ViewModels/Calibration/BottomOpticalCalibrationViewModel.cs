/*
 * Runs the second optical calibration step for the bottom optics. It sends init, auto-detection
 * and configuration-update commands to the connected instrument through the central controller,
 * and handles the instrument's replies, which arrive as Prism aggregator events and are acted on
 * only when their calibration type matches CalibrateType. The measured focus, exposure and imaging
 * offset are bound properties; changing them rebuilds the current table, while the saved table is
 * rebuilt from the instrument's SystemConfig. Storing a result, by hand or after an auto
 * detection, writes a DetectedFiducial into the bottom reticle configuration, certifies it, adds a
 * history entry with user name and notes, and pushes the serialized configuration to the
 * instrument. Most commands and both tables are gated by IsSystemInitOK, which OnSystemInitReturn
 * sets from the init reply.
 */
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.CntControl;
using BranoTro.DataModel.Event;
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
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using Unity;

namespace SolmetoCal.UI.ViewModels.Calibration
{
    /// <summary>
    /// Manages the bottom optical calibration.  Which allows the user to set
    /// the focus value and set the imaging offset to represent the center.
    /// </summary>
    public class BottomOpticalCalibrationViewModel : BaseCalibrationViewModel
    {
        #region Fields
        /// <summary>
        /// Shows the modal OK and Yes/No dialogs for the calibration-core check and the reticle
        /// install prompt.
        /// </summary>
        private readonly IDialogService _dialogService;
        /// <summary>
        /// These four values place the rectangle drawn over the image. X and Y are the detected
        /// imaging offset minus half the scaled width and height.
        /// </summary>
        private double _originDrawingActualX;
        private double _originDrawingActualY;
        /// <summary>
        /// Image size divided by a pixel resolution. For example, an ImageSize.Width of 2000 with a
        /// resolution of 0.5 gives 4000.
        /// </summary>
        private double _originDrawingActualWidth;
        private double _originDrawingActualHeight;
        private double _centerX;
        private double _centerY;
        /// <summary>
        /// Measured imaging offset. Setting it through the property also rebuilds CurrentDatatable.
        /// </summary>
        private double _actualCenterX;
        private double _actualCenterY;
        /// <summary>
        /// Rows for the live, not yet stored measurement. UpdateCurrentDataTable clears and refills
        /// them rather than editing rows in place.
        /// </summary>
        private ObservableCollection<ParameterModel> _currentdatatable = new ObservableCollection<ParameterModel>();
        /// <summary>
        /// Rows showing what the instrument configuration currently holds, rebuilt by
        /// UpdateSavedDataTable.
        /// </summary>
        private ObservableCollection<ParameterModel> _saveddatatable = new ObservableCollection<ParameterModel>();
        /// <summary>
        /// This view model's own half of the Auto button state. The public getter also requires
        /// IsSystemInitOK.
        /// </summary>
        private bool _autoButtonOK = true;
        /// <summary>
        /// Caption of the Auto button. It becomes "Detecting..." while a detection request is
        /// outstanding and goes back to "Auto" when a reply arrives.
        /// </summary>
        private string _autoLabel = "Auto";
        private bool _userCanEditData;
        #endregion

        #region Properties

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

        public bool UserCanEditData
        {
            get { return _userCanEditData; }
            set
            {
                SetProperty(ref _userCanEditData, value);
            }
        }

        public double OriginDrawingActualX
        {
            get { return _originDrawingActualX; }
            set
            {
                SetProperty(ref _originDrawingActualX, value);
            }
        }

        public double OriginDrawingActualY
        {
            get { return _originDrawingActualY; }
            set { SetProperty(ref _originDrawingActualY, value); }
        }

        public double OriginDrawingActualWidth
        {
            get { return _originDrawingActualWidth; }
            set { SetProperty(ref _originDrawingActualWidth, value); }
        }

        public double OriginDrawingActualHeight
        {
            get { return _originDrawingActualHeight; }
            set
            {
                SetProperty(ref _originDrawingActualHeight, value);
            }
        }

        public double CenterX
        {
            get { return _centerX; }
            set
            {
                SetProperty(ref _centerX, value);
            }
        }

        public double CenterY
        {
            get { return _centerY; }
            set
            {
                SetProperty(ref _centerY, value);
            }
        }

        /// <summary>
        /// Each setter rebuilds CurrentDatatable at once. Restoring X and then Y therefore rebuilds
        /// the table twice, the first time with the new X and the old Y.
        /// </summary>
        public double ActualCenterX
        {
            get { return _actualCenterX; }
            set
            {
                SetProperty(ref _actualCenterX, value);
                UpdateCurrentDataTable();
            }
        }

        public double ActualCenterY
        {
            get { return _actualCenterY; }
            set
            {
                SetProperty(ref _actualCenterY, value);
                UpdateCurrentDataTable();
            }
        }

        /// <summary>
        /// True only when both this flag and IsSystemInitOK are true. For example, after a
        /// successful init with a detection running, the flag is false and Auto stays disabled.
        /// </summary>
        public bool IsAutoButtonOK
        {
            get
            {
                return _autoButtonOK & IsSystemInitOK;
            }

            set
            {
                SetProperty(ref _autoButtonOK, value);
                RaisePropertyChanged("IsAutoButtonOK");
            }
        }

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

        #region Constructors
        /// <summary>
        /// Wires the commands to their can-execute properties and subscribes to the instrument
        /// reply events. Destroy removes the same subscriptions, so any subscription added here
        /// needs a matching Unsubscribe there.
        /// </summary>
        public BottomOpticalCalibrationViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
        {
            _dialogService = dialogService;
            Title = "Optical Calibration Part 2";
            LCLog.Debug("BottomOpticalCalibrationViewModel created");
            _regionManager = regionManager;

            // default
            _light = new Light() { Name = "Blue", Index = 1, Wavelength = 479 };

            // Taken from the application-wide Unity container. Every CommandMessage sent by this
            // class goes through it.
            _centralController = (CentralControl)UnityIoC.AppContainer.Resolve(typeof(CentralControl));

            // ObservesCanExecute makes each command re-evaluate when the named property raises
            // PropertyChanged. That is how the buttons follow EnableSystemInit, IsSystemInitOK and
            // IsAutoButtonOK.
            InitSystemCommand = (new DelegateCommand(OnInitSystem, CanInitSystem)).ObservesCanExecute(() => EnableSystemInit);
            HomeAllCommand = (new DelegateCommand(OnHomeAll, CanHomeAll)).ObservesCanExecute(() => IsSystemInitOK);
            LiveImageCommand = (new DelegateCommand(OnLiveImage, CanLiveImage)).ObservesCanExecute(() => IsSystemInitOK);
            // ResetZoom observes no property, so it stays available before initialization.
            ResetZoomCommand = new DelegateCommand(OnInitResetZoom);
            ResetExposureCommand = (new DelegateCommand(OnInitResetExposure)).ObservesCanExecute(() => IsSystemInitOK);
            ResetFocusCommand = (new DelegateCommand(OnInitResetFocus)).ObservesCanExecute(() => IsSystemInitOK);
            AutoCommand = (new DelegateCommand(OnAutoCommand)).ObservesCanExecute(() => IsAutoButtonOK);

            // Each reply handler compares the event's calibration type with CalibrateType before
            // doing any work.
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Subscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<CameraGetDataReturnEvent>().Subscribe(OnGetCameraDataReturn);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<AutoFocusReturnEvent>().Subscribe(OnAutoFocusReturn);
            EventAggregator.GetEvent<DetectedFiducialReturnEvent>().Subscribe(OnDetectedFiducialReturn);
            EventAggregator.GetEvent<DetectedFiducialListReturnEvent>().Subscribe(OnDetectedFiducialListReturn);
            // Rebuilds the current table whenever FocusValue changes, by listening to this
            // object's own PropertyChanged.
            this.PropertyChanged += FocusPropertyChanged;

            // Loads the exposure and focus limits at construction. If SessionInsData has no
            // configuration yet, only the page defaults from the parameter dictionary are applied.
            UpdateParameters();
        }
        #endregion

        #region Methods
        /// <summary>
        /// DeInitialze whatever the ViewModel is used.
        /// </summary>
        public override void Destroy()
        {
            // Base cleanup runs first. Then every subscription made in the constructor is removed,
            // so the aggregator stops calling into this view model.
            base.Destroy();

            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Unsubscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<CameraGetDataReturnEvent>().Unsubscribe(OnGetCameraDataReturn);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<AutoFocusReturnEvent>().Unsubscribe(OnAutoFocusReturn);
            EventAggregator.GetEvent<DetectedFiducialReturnEvent>().Unsubscribe(OnDetectedFiducialReturn);
            EventAggregator.GetEvent<DetectedFiducialListReturnEvent>().Unsubscribe(OnDetectedFiducialListReturn);
            PropertyChanged -= FocusPropertyChanged;
        }

        protected override void OnInitSystem()
        {
            // Any exception is logged and swallowed, which leaves IsSystemInitOK unchanged.
            try
            {
                // Without a connected instrument there is no target for the init command, so only
                // a warning toast is shown.
                if (SessionInsData == null || !SessionInsData.IsConnected)
                {
                    ToastNotifications.ShowWarningToast("Please Connect instrument first.", true);
                    return;
                }

                LCLog.Debug("OnInitSystem");
                // Set before sending, because OnSystemInitReturn ignores replies whose type
                // differs from CalibrateType.
                CalibrateType = CalibrateType.Bottom;
                SessionInsData.CalibrationText += "Init System.\n";
                // The outcome arrives later as a CalSystemInitReturnEvent, handled by
                // OnSystemInitReturn.
                _calibrationManager.OnInitCalSystem(CalibrateType);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnInit BottomOpticalCalibration error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Handle the system initialization return.
        /// </summary>
        /// <param name="data">A tuble containing data.</param>
        protected void OnSystemInitReturn((bool, CalibrateType, ScanPoint4D) data)
        {
            // Replies for another calibration type are ignored entirely.
            if (data.Item2 == CalibrateType)
            {
                // Item1 is the success flag. Live image is switched off either way, while the
                // focus slider and Auto follow the flag.
                IsSystemInitOK = data.Item1;
                IsLiveImage = false;
                IsFocusSliderEnabled = IsSystemInitOK;
                IsAutoButtonOK = IsSystemInitOK;
                SessionInsData.CalibrationText += $"OnSystemInitReturn: IsSystemInitOK=> {IsSystemInitOK}, calType=> {data.Item2}\n";

                // In case the InstrumentConfiguration object reference was updated.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,

                (Action)delegate
                {
                    // This block runs later on the UI thread at Render priority. Order matters:
                    // UpdateParameters reads the refreshed configuration, then the restore may
                    // overwrite ExpValue and FocusValue with stored values.
                    UpdateInstrumentData();
                    UpdateParameters();  // exposures may have changed.
                    // Item3 is the position reported by init. Its focus is the starting value
                    // unless a stored calibration replaces it below, and setting it rebuilds the
                    // current table.
                    FocusValue = data.Item3.Focus;

                    // Restore the calibration values.
                    RestoreCalibrationDataFromConfig();
                    // Runs after IsSystemInitOK is set. The saved table would stay empty
                    // otherwise.
                    UpdateSavedDataTable(SessionInsData.InstrumentConfiguration);
                });
            }
        }

        /// <summary>
        /// Only FocusValue is watched; all other property changes are ignored.
        /// </summary>
        private void FocusPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FocusValue))
                UpdateCurrentDataTable();
        }

        /// <summary>
        /// Update and Restore parameter values from current instrument configuration.
        /// </summary>
        private void UpdateParameters()
        {
            // Page defaults come as text by key. An empty dictionary leaves every limit and
            // default unchanged.
            var dict = _calibrationManager.LoadPageParameters("BottomOpticalCalibration");
            if (dict.Count() > 0)
            {
                // Parsed with the invariant culture, so the decimal point is read the same under
                // any system locale. Text that is not a number makes double.Parse throw.
                MinExpValue = double.Parse(dict["exposureMin"], System.Globalization.CultureInfo.InvariantCulture);
                MaxExpValue = double.Parse(dict["exposureMax"], System.Globalization.CultureInfo.InvariantCulture);
                _defaultExpValue = double.Parse(dict["defaultExposure"], System.Globalization.CultureInfo.InvariantCulture);

                // Exposures could have been changed.
                if (SessionInsData?.InstrumentConfiguration != null)
                {
                    var config = SessionInsData.InstrumentConfiguration;
                    // A positive configured fiducial exposure overrides the page default, and zero
                    // or less keeps it. For example, a default of 20 and a configured 35 give
                    // ExpValue 35.
                    if (config.BottomReticleConfig.FiducialDetectionExposureTime > 0)
                    {
                        _defaultExpValue = config.BottomReticleConfig.FiducialDetectionExposureTime;
                    }
                    ExpValue = _defaultExpValue;

                    // The MaxExpValue may have changed from instrument configuration.
                    Light light = config.LightSource.GetLightByName(config?.BottomReticleConfig?.FiducialDetectionLightSource);
                    // If the name does not resolve to a light, the previous light is kept; it
                    // starts as the constructor's blue default.
                    if (light != null)
                    {
                        _light = light;
                    }

                    // The MinFocusValue and MaxFocusValue may have changed from instrument configuration.
                    MinFocusValue = config.Focus.LowerLimit;
                    MaxFocusValue = config.Focus.UpperLimit;
                }
                // The default focus is read even when no configuration exists, unlike the exposure
                // override above.
                _defaultFocusValue = double.Parse(dict["defaultFocus"], System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Writes the current UI values into the live configuration object as the detected
        /// optical-center fiducial, certifies it, and sends the whole configuration to the
        /// instrument. The caller passes calTime so the stored time matches its history record.
        /// </summary>
        private void SaveBottomReticle(DateTimeOffset calTime)
        {
            SystemConfig config = SessionInsData.InstrumentConfiguration;
            CalibrationReticleBottomOpticalModuleData bottomReticle = config.BottomReticleConfig;
            bottomReticle.CalibrationTime = calTime;
            // The position is stored with X, Y and Z of zero and only the focus set. The imaging
            // offset comes from ActualCenterX and ActualCenterY.
            bottomReticle.DetectedOpticalCenterFiducial = new DetectedFiducial(bottomReticle.OpticalCenterFiducial)
            {
                DetectedExposureTime = ExpValue,
                DetectedLightName = bottomReticle.FiducialDetectionLightSource,
                DetectedPosition = new ScanPoint4D(new Point3D(0, 0, 0), FocusValue),
                DetectedImagingOffset = new Point2D(ActualCenterX, ActualCenterY)
            };
            // Certified before the saved table is rebuilt, so its Certification row reads Yes.
            SetCertify(config, true);
            UpdateSavedDataTable(config);

            /* Save the calibration configuration to instrument. */
            CommandMessage commandMessage = new CommandMessage(CommandType.UpdateConfiguration);
            // The configuration goes as JSON under the SystemConfig key. This message carries no
            // persist flag, unlike the one built in OnUpdateParameters.
            commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SystemConfig], config.ToJson());

            // Set target identifier.
            commandMessage.TargetIPAddress = SessionInsData.IPAddress;

            // Addressed by the session IP address. No reply is awaited here.
            _centralController.SendToInstrument(commandMessage);
        }

        /// <summary>
        /// Update the table with current values.
        /// </summary>
        protected override void UpdateCurrentDataTable()
        {
            // Cleared first, so the table is empty whenever the system is not initialized.
            CurrentDatatable.Clear();

            if (!IsSystemInitOK)
                return;

            // Evaluates the unsaved values against their tolerances. User and notes are null
            // because nothing is recorded.
            var results = (new OpticalCalibration2Results(SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                                          SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                                          SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                                          SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                                                          null,
                                                          null,
                                                          new BottomCalibrationResultsData(
                                                    DateTimeOffset.Now,
                                                    new Point2D(ActualCenterX, ActualCenterY),
                                                    ExpValue,
                                                    FocusValue))).EvaluateAll();
            // Each row pairs a formatted value with its evaluation. Focus uses three decimals
            // (12.3456 shows as 12.346); offsets use N0 (1234.6 shows as 1,235).
            CurrentDatatable.Add(new ParameterModel("LatestFBpnp", "TextBox", FocusValue.ToString("F3", System.Globalization.CultureInfo.InvariantCulture), "Nominal Focus Position (FBpnp)", true, results["Focus"].ToString()));
            CurrentDatatable.Add(new ParameterModel("LatestXBoc", "TextBox", ActualCenterX.ToString("N0", System.Globalization.CultureInfo.InvariantCulture), "Center Position (XBoc)", true, results["ImagingOffsetX"].ToString()));
            CurrentDatatable.Add(new ParameterModel("LatestZBoc", "TextBox", ActualCenterY.ToString("N0", System.Globalization.CultureInfo.InvariantCulture), "Center Position (ZBoc)", true, results["ImagingOffsetY"].ToString()));
        }

        /// <summary>
        /// Update the table with Saved instrument configuration values.
        /// </summary>
        protected override void UpdateSavedDataTable(SystemConfig config)
        {
            // Cleared first. It stays empty before init and when no detected fiducial is stored.
            SavedDatatable.Clear();

            if (!IsSystemInitOK)
                return;

            var results = new Dictionary<string, EvalResult>();
            // Offset and focus come from the configuration passed in. ExpValue, however, is the
            // current UI exposure.
            DetectedFiducial detectedFiducial = config.BottomReticleConfig.DetectedOpticalCenterFiducial;
            if (detectedFiducial == null)
                return;

            // Evaluated like the current table but with the stored values. A missing evaluation
            // key shows as n/a in the rows below.
            results = (new OpticalCalibration2Results(SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                                          SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                                          SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                                          SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                                                          null,
                                                          null,
                                                          new BottomCalibrationResultsData(
                                                    DateTimeOffset.Now,
                                                    detectedFiducial != null ? detectedFiducial.DetectedImagingOffset : new Point2D(0, 0),
                                                    ExpValue,
                                                    detectedFiducial != null ? detectedFiducial.DetectedPosition.Focus : 0))).EvaluateAll();


            SavedDatatable.Add(new ParameterModel("SavedFBpnp", "TextBox", detectedFiducial != null ? detectedFiducial.DetectedPosition.Focus.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) : "", "Nominal Focus Position (FBpnp)", true, results.ContainsKey("Focus") ? results["Focus"].ToString() : "n/a"));
            SavedDatatable.Add(new ParameterModel("SavedXBoc", "TextBox", detectedFiducial != null ? detectedFiducial.DetectedImagingOffset.X.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : "", "Center Position (XBoc)", true, results.ContainsKey("ImagingOffsetX") ? results["ImagingOffsetX"].ToString() : "n/a"));
            SavedDatatable.Add(new ParameterModel("SavedZBoc", "TextBox", detectedFiducial != null ? detectedFiducial.DetectedImagingOffset.Y.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : "", "Center Position (ZBoc)", true, results.ContainsKey("ImagingOffsetY") ? results["ImagingOffsetY"].ToString() : "n/a"));
            // The certification row has no evaluation, so its last argument is null.
            SavedDatatable.Add(new ParameterModel("Certification", "TextBox", config.BottomReticleConfig.IsCertified ? "Yes" : "No", "Certification", false, null));

            // Added only when a calibration time is stored. It shows the app's date format
            // followed by the location text from DateTimeUtilities.
            if (config.BottomReticleConfig.CalibrationTime != null)
            {
                var calTime = (DateTimeOffset)config.BottomReticleConfig.CalibrationTime;
                var timeStr = $"{calTime.ToString(Constants.SolmetoCalDateTimeFormat)} ({DateTimeUtilities.ToLocation(calTime)})";
                SavedDatatable.Add(new ParameterModel("Calibration Time", "TextBox", timeStr, "Calibration Time", true, null));
            }
        }

        #region Button Event Handling Methods
        /// <summary>
        /// Store button. Checks the core and pixel resolution, evaluates the current values, asks
        /// for user name and notes, then saves to the configuration and to the history.
        /// </summary>
        protected override void OnUpdateParameters(object val)
        {
            try
            {
                // Storing needs an optical calibration core installed; otherwise an error dialog
                // ends the step.
                if (!SessionInsData.InstrumentConfiguration.MgCore.InstalledCoreConfig.IsOpticalCalibrationCoreType())
                {
                    _dialogService.ShowOkDialog("The Calibration Core must be installed to perform optical calibration.", "Optical Calibration", MessageBoxImage.Error);
                    return;
                }

                var config = SessionInsData.InstrumentConfiguration;
                CalibrationReticlePeriScopeOpticalModuleData periscope = config.PeriscopeReticleConfig;
                CalibrationReticleBottomOpticalModuleData bottomReticle = config.BottomReticleConfig;
                // A missing periscope configuration or a zero pixel resolution stops the store
                // with an error toast.
                if (periscope == null || periscope.PixelResolution == 0)
                {
                    ToastNotifications.ShowErrorToast("Store Bottom Center and Focus calibration: Pixel Resolution is not defined or restored.", false);
                    return;
                }

                // One timestamp shared by the history record and SaveBottomReticle, so both carry
                // the same time.
                var calTime = DateTimeOffset.Now;
                OpticalCalibration2Results results = new OpticalCalibration2Results(SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                                                                     SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                                                                     SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                                                                     SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                                                                                     "", "",
                                                                                     new BottomCalibrationResultsData(calTime, new Point2D(ActualCenterX, ActualCenterY), ExpValue, FocusValue));
                // The single EvalResult is shown in the prompt, and whether it is NA goes to the
                // popup as its last flag.
                var evaluation = results.Evaluate();
                // Cancelling the popup stops before anything is saved or sent.
                if (!TryGetUsernameFromPopup(out string usernameStr, out string notes,
                    $"Are you sure to store the calibration result?\nValues are within tolerance = {evaluation}",
                    "Store Bottom Center and Focus Calibration",
                    false, true, evaluation == EvalResult.NA))
                    return;

                LCLog.Debug("OnUpdate");
                SessionInsData.CalibrationText += "Update.\n";
                // Updates and sends the configuration. The message built below sends the same
                // configuration again, this time with the persist flag false.
                SaveBottomReticle(calTime);

                // Save the record data to lexical calibration results to display on grid.
                results.Username = usernameStr;
                results.Notes = notes;
                // The history entry carries the user name and notes and is added together with the
                // current image.
                SolmetoCalResults.AddOrUpdate(results, SessionInsData.CurrentLxImage);

                /* Save the calibration configuration to instrument. */
                CommandMessage commandMessage = new CommandMessage(CommandType.UpdateConfiguration);
                commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SystemConfig], config.ToJson());

                // Do not save configuration the file.  This is dangerous.
                commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.IsPersistThemAll], false.ToString());

                // Set target identifier.
                commandMessage.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(commandMessage);
                // The toast reads the instrument name from InstrumentProductInfo; if that is null,
                // the exception goes to the catch below.
                ToastNotifications.ShowInfoToast($"Bottom Center and Focus calibration results are saved to history and instrument {SessionInsData.InstrumentProductInfo.InstrumentName}.", true);
            }
            catch (Exception ex)
            {
                // Exceptions are logged only; this catch shows the user nothing.
                LCLog.Error("OnUpdate error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Load button. Shows a toast for each precondition that RestoreCalibrationDataFromConfig
        /// would otherwise fail silently, then restores the UI from the stored bottom calibration.
        /// </summary>
        protected override void OnLoadParameters(object val)
        {
            try
            {
                var config = SessionInsData.InstrumentConfiguration;
                CalibrationReticlePeriScopeOpticalModuleData periscope = config.PeriscopeReticleConfig;
                if (periscope == null || periscope.PixelResolution == 0)
                {
                    ToastNotifications.ShowErrorToast("Store Calibration: Pixel Resolution is not defined or restored.", false);
                    return;
                }

                if (config.BottomReticleConfig.DetectedOpticalCenterFiducial == null)
                {
                    ToastNotifications.ShowErrorToast("Bottom Center and Focus calibration results are not stored.", false);
                    return;
                }

                RestoreCalibrationDataFromConfig();
            }
            catch (Exception ex)
            {
                LCLog.Error("OnUpdateParameters error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Certification is possible only once a detected fiducial is stored.
        /// </summary>
        protected override bool CanCertify(SystemConfig config)
        {
            return config.BottomReticleConfig.DetectedOpticalCenterFiducial != null;
        }

        /// <summary>
        /// Only sets the flag on the configuration object. Sending it to the instrument is left to
        /// the caller, as SaveBottomReticle does.
        /// </summary>
        protected override void SetCertify(SystemConfig config, bool certify)
        {
            config.BottomReticleConfig.IsCertified = certify;
        }

        /// <summary>
        /// Home and live image pass this page's calibration type and light to the base
        /// implementations.
        /// </summary>
        protected override void OnHomeAll()
        {
            base.OnHomeAll(_calibrateType);
        }

        protected override void OnLiveImage()
        {
            base.OnLiveImage(_light);
        }

        /// <summary>
        /// Searches one focus unit either side of the current focus, clipped to the limits. With
        /// FocusValue 5, MinFocusValue 0 and MaxFocusValue 5.5, the range is 4 to 5.5.
        /// </summary>
        protected override void OnAutoFocus()
        {
            AutoFocusParameters parms = new AutoFocusParameters()
            {
                FocusMotorType = FocusMotorType.TopAndBottomMotorLinkedTo31Whenever,
                ExposureTime = _expValue,
                StepSize = _autoFocusStepSize,
                StartPosition = FocusValue,
                MaxPosition = Math.Min(MaxFocusValue, FocusValue + 1d),
                MinPosition = Math.Max(MinFocusValue, FocusValue - 1d),
                ROI = null, // in case of external light, no ROI normalization is required.
                CalibrateType = CalibrateType,
                LightName = _light.Name
            };

            base.OnAutoFocus(parms);
        }

        /// <summary>
        /// Auto button. After the core check, turns live image off if needed, asks the user to
        /// install the reticle, then sends the determine focus and imaging center command and
        /// disables Auto until a reply arrives.
        /// </summary>
        protected override void OnAutoCommand()
        {
            if (!SessionInsData.InstrumentConfiguration.MgCore.InstalledCoreConfig.IsOpticalCalibrationCoreType())
            {
                _dialogService.ShowOkDialog("The Calibration Core must be installed to perform optical calibration.", "Optical Calibration", MessageBoxImage.Error);
                return;
            }

            // Make sure the live image is off
            if (IsLiveImage)
            {
                // Toggles live image off, pauses 300 ms and returns without detecting, so the user
                // presses Auto again to start.
                OnLiveImage();
                Thread.Sleep(300);
                return;
            }

            // Declining sends nothing and leaves Auto enabled.
            var result = _dialogService.ShowYesNoDialog("Please install the calibration reticle. Proceed?", "Optical Calibration 2", MessageBoxImage.None);
            if (!result)
                return;

            CommandMessage commandMessage = new CommandMessage(CommandType.CalibrationSystemDetermineFocusImagingCenter);
            bool isWantScanFocusPositions = false;  // Only searching around the focus position.

            // Create a param list to stash away
            commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SaveImages], isWantScanFocusPositions.ToString());
            // The calibration type travels with the command; the reply handlers compare it with
            // CalibrateType.
            commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CalType], CalibrateType.ToString());

            commandMessage.TargetIPAddress = SessionInsData.IPAddress; // Set target identifier.
            _centralController.SendToInstrument(commandMessage);
            // Auto stays disabled with the "Detecting..." label until OnDetectedFiducialReturn or
            // OnDetectedFiducialListReturn restores it.
            IsAutoButtonOK = false;
            AutoLabel = "Detecting...";
        }

        #endregion

        /// <summary>
        /// Restor the ui data from system configuration.
        /// </summary>
        private void RestoreCalibrationDataFromConfig()
        {
            var config = SessionInsData.InstrumentConfiguration;
            CalibrationReticlePeriScopeOpticalModuleData periscope = config.PeriscopeReticleConfig;
            CalibrationReticleBottomOpticalModuleData bottomReticle = config.BottomReticleConfig;
            // Nothing changes when the periscope configuration is missing, its pixel resolution is
            // zero, or no fiducial is stored. The resolution check also keeps the divisions below
            // off zero.
            if (periscope == null || periscope.PixelResolution == 0 || bottomReticle.DetectedOpticalCenterFiducial == null)
                return;

            // A stored exposure of zero or less keeps the current ExpValue.
            if (bottomReticle.DetectedOpticalCenterFiducial.DetectedExposureTime > 0)
                ExpValue = bottomReticle.DetectedOpticalCenterFiducial.DetectedExposureTime;
            // Setting the focus and both offsets each rebuild the current table.
            FocusValue = bottomReticle.DetectedOpticalCenterFiducial.DetectedPosition.Focus;
            ActualCenterX = bottomReticle.DetectedOpticalCenterFiducial.DetectedImagingOffset.X;
            ActualCenterY = bottomReticle.DetectedOpticalCenterFiducial.DetectedImagingOffset.Y;
            // Drawing size is image size over pixel resolution, and the origin sits half a size
            // left and up from the offset. For example, width 4000 and offset X 100 give
            // OriginDrawingActualX -1900.
            OriginDrawingActualWidth = bottomReticle.DetectedOpticalCenterFiducial.ImageSize.Width / periscope.PixelResolution;
            OriginDrawingActualHeight = bottomReticle.DetectedOpticalCenterFiducial.ImageSize.Height / periscope.PixelResolution;
            OriginDrawingActualX = bottomReticle.DetectedOpticalCenterFiducial.DetectedImagingOffset.X - (OriginDrawingActualWidth / 2);
            OriginDrawingActualY = bottomReticle.DetectedOpticalCenterFiducial.DetectedImagingOffset.Y - (OriginDrawingActualHeight / 2);
        }

        /// <summary>
        /// Update UI for detected fiducial data
        /// </summary>
        /// <param name="data"></param>
        private void OnDetectedFiducialReturn((DetectedFiducial, CalibrateType) data)
        {
            // A reply of another type only produces an error toast, and Auto stays disabled with
            // the "Detecting..." label.
            if (CalibrateType != data.Item2)
            {
                ToastNotifications.ShowErrorToast($"Expected to received calibration type {CalibrateType} return message.  Not return message from type {data.Item2}.", false);
                return;
            }

            var df = data.Item1;
            LCLog.Debug("DetectedFiducial " + df.Index);

            // In case the InstrumentConfiguration object reference was updated.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
            (Action)delegate
            {
                // Auto is re-enabled first, so it is usable again whether detection succeeded or
                // not.
                IsAutoButtonOK = true;
                AutoLabel = "Auto";
                string usernameStr, notes;
                // A null DetectedPosition means detection failed. A failure entry with no results
                // data is recorded only if the user confirms the popup.
                if (df.DetectedPosition == null)
                {
                    // Failed to detect the autofocus or fiducial
                    if (!TryGetUsernameFromPopup(out usernameStr, out notes,
                        "Bottom Fiducial can't be detected", Title, false, true, false))
                        return;

                    SolmetoCalResults.AddOrUpdate(new OpticalCalibration2Results(SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                                                              SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                                                              SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                                                              SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                                                                              usernameStr, notes, null)
                                              , SessionInsData.CurrentLxImage);
                    return;
                }

                // On success, the detected values replace the UI exposure, focus and center, which
                // also rebuilds the current table.
                Point2D imagingOffset = df.DetectedImagingOffset;
                ExpValue = df.DetectedExposureTime;
                FocusValue = df.DetectedPosition.Focus;

                // Store the results for later storage (if needed)
                ActualCenterX = imagingOffset.X;
                ActualCenterY = imagingOffset.Y;

                // Update  the drawing parameters.
                double res = SessionInsData.InstrumentConfiguration.Imaging.BrightField.PixelResolution.X;
                // Scaled by the bright-field pixel resolution X, whereas
                // RestoreCalibrationDataFromConfig scales by the periscope pixel resolution.
                OriginDrawingActualWidth = df.ImageSize.Width / res;
                OriginDrawingActualHeight = df.ImageSize.Height / res;
                OriginDrawingActualX = imagingOffset.X - (OriginDrawingActualWidth / 2);
                OriginDrawingActualY = imagingOffset.Y - (OriginDrawingActualHeight / 2);

                // Calls the base load with this page's calibration type after the UI values are
                // set.
                base.OnLoadParameters(_calibrateType);

                var calTime = DateTimeOffset.Now;
                // Evaluated from the reply's own values rather than the UI properties, with the
                // same calTime later given to SaveBottomReticle.
                OpticalCalibration2Results results = new OpticalCalibration2Results(SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                                                                     SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                                                                     SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                                                                     SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                                                                                     "", "",
                                                                                     new BottomCalibrationResultsData(calTime, df.DetectedImagingOffset, df.DetectedExposureTime, df.DetectedPosition.Focus));

                // Declining keeps the detected values on screen but saves nothing to the
                // configuration or the history.
                if (!TryGetUsernameFromPopup(out usernameStr, out notes,
                    $"Save Bottom Center and Focus calibration results?\nValues are within tolerance = {results.Evaluate()}",
                    "Auto Calibration",
                    false, true, results.Evaluate() == EvalResult.NA))
                    return;

                // Save into the instrument configuration.
                SaveBottomReticle(calTime);

                // Save the record data to lexical calibration results.
                results.Username = usernameStr;
                results.Notes = notes;
                SolmetoCalResults.AddOrUpdate(results, SessionInsData.CurrentLxImage);
                ToastNotifications.ShowInfoToast($"Bottom Center and Focus calibration results are saved to history and instrument {SessionInsData.InstrumentProductInfo.InstrumentName}.", true);
                return;
            }
            );
        }

        /// <summary>
        /// Handles the list form of the detection reply. It re-enables Auto and, on failure,
        /// records a failure entry after the popup; on success it does nothing more.
        /// </summary>
        private void OnDetectedFiducialListReturn((bool, List<DetectedFiducial>, CalibrateType) data)
        {
            if (CalibrateType != data.Item3)
            {
                ToastNotifications.ShowErrorToast($"Expected to received calibration type {CalibrateType} return message.  Not return message from type {data.Item3}.", false);
                return;
            }

            // In case the InstrumentConfiguration object reference was updated.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
            (Action)delegate
            {
                IsAutoButtonOK = true;
                AutoLabel = "Auto";
                // Item1 false marks a failed detection. The list in Item2 is not read here.
                if (data.Item1 == false)
                {
                    // Failed to detect the autofocus or fiducial
                    if (!TryGetUsernameFromPopup(out string usernameStr, out string notes,
                        "Bottom fiducial was not successfully detected", Title, false, true, false))
                        return;

                    SolmetoCalResults.AddOrUpdate(new OpticalCalibration2Results(SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                                                              SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                                                              SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                                                              SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                                                                              usernameStr, notes, null)
                                              , SessionInsData.CurrentLxImage);
                    return;
                }
                return;
            }
            );
        }
        #endregion
    }
}
