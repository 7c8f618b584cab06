/*
 * Runs the optical focus uniformity page: it initializes the calibration system, toggles the live
 * image, runs autofocus, sends a focus uniformity test to the instrument and shows per-target MTF
 * figures in four 40-cell grids. The constructor builds the commands and subscribes to
 * event-aggregator events, and Destroy unsubscribes the same handlers. OnInitSystem asks the
 * calibration manager to initialize, and OnSystemInitReturn enables the page and reloads stored
 * results. OnFocusTest checks its preconditions, sends the test with an autofocus window around
 * the detected optical-center fiducial, and disables the test button. OnFocusTestReturn re-enables
 * the button on the UI thread, asks for a user name, records the results and writes them back to
 * the instrument configuration.
 */
namespace SolmetoCal.UI.ViewModels.Calibration
{
    using BranoTro.CntControl;
    using BranoTro.Common;
    using BranoTro.Common.UI;
    using BranoTro.DataModel;
    using BranoTro.DataModel.Event;
    using BranoTro.MessagingInterfaces;
    using SolmetoCal.DataModel;
    using SolmetoCal.DataModel.Results;
    using SolmetoCal.UI.Extensions;
    using BrineTo.DataModel;
    using Prism.Commands;
    using Prism.Regions;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data;
    using CommandType = BranoTro.MessagingInterfaces.CommandType;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using Unity;
    using static BranoTro.Common.UnityIoC;
    using DispatcherPage = System.Windows.Threading.DispatcherObject;
    using ToastNotification = BranoTro.Common.UI.ToastNotifications;
    using Prism.Services.Dialogs;

    /// <summary>
    /// OpticalFocusUniformity
    /// </summary>
    public class FocusTestViewModel : BaseCalibrationViewModel
    {
        #region Private variables

        /// <summary>
        /// Shows the OK, yes/no and error dialogs that gate the focus test.
        /// </summary>
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Parameter rows for the page. They are exposed through Datatable and are not filled
        /// anywhere in this class.
        /// </summary>
        private ObservableCollection<ParameterModel> _datatable = new ObservableCollection<ParameterModel>();

        /// <summary>
        /// Autofocus step in focus units. Calls use 0.2 until UpdateParameters replaces it with the
        /// page's "focusStepSize" value after a successful init.
        /// </summary>
        private double _FocusStepSize = 0.2;

        /// <summary>
        /// Fixed grid of 40 display cells. Cell Xpos + Ypos * 10 belongs to one reticle target, so
        /// 10 columns by 4 rows. The cells are overwritten in place rather than added, so the list
        /// must keep all 40 entries.
        /// </summary>
        private ObservableCollection<string> _MaxMTFPositions = new ObservableCollection<string>(new List<string> { "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", ""});

        /// <summary>
        /// Focus position with the highest focus score for each target, in the same 40-cell layout
        /// as MaxMTFPositions.
        /// </summary>
        private ObservableCollection<string> _MaxFocusScorePositions = new ObservableCollection<string>(new List<string> { "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", ""});

        /// <summary>
        /// Full width at half maximum of each target's modulation-ratio curve, in the same 40-cell
        /// layout.
        /// </summary>
        private ObservableCollection<string> _MTFFWHM = new ObservableCollection<string>(new List<string> { "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "" });

        /// <summary>
        /// Peak modulation ratio for each target, in the same 40-cell layout.
        /// </summary>
        private ObservableCollection<string> _MTFMax = new ObservableCollection<string>(new List<string> { "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "",
                                                                                                              "", "", "", "", "" });
        #endregion Private variables

        #region Public Properties

        /// <summary>
        /// Starts the uniformity test. Its enabled state follows IsFocusTestButtonOK.
        /// </summary>
        public DelegateCommand FocusTestCommand { get; set; }
        private bool _isInstrumentConnected;
        /// <summary>
        /// Set only from OnInstrumentConnected, by comparing the session's connection state with
        /// Connected.
        /// </summary>
        public bool IsInstrumentConnected
        {
            get => _isInstrumentConnected;
            set => SetProperty(ref _isInstrumentConnected, value);
        }


        public ObservableCollection<ParameterModel> Datatable
        {
            get { return _datatable; }
            set { SetProperty(ref _datatable, value); }
        }

        public double FocusStepSize
        {
            get { return _FocusStepSize; }
            set { SetProperty(ref _FocusStepSize, value); }
        }

        public ObservableCollection<string> MaxMTFPositions
        {
            get { return _MaxMTFPositions; }
            set { SetProperty(ref _MaxMTFPositions, value); }
        }

        public ObservableCollection<string> MaxFocusScorePositions
        {
            get { return _MaxFocusScorePositions; }
            set { SetProperty(ref _MaxFocusScorePositions, value); }
        }

        public ObservableCollection<string> MTFFWHM
        {
            get { return _MTFFWHM; }
            set { SetProperty(ref _MTFFWHM, value); }
        }

        public ObservableCollection<string> MTFMax
        {
            get { return _MTFMax; }
            set { SetProperty(ref _MTFMax, value); }
        }

        /// <summary>
        /// Local half of the test button's enabled state. It is false while a test is running.
        /// </summary>
        private bool _focusTestButtonOK = true;

        /// <summary>
        /// Gets or sets IsFocusTestButtonOK =>
        /// </summary>
        public bool IsFocusTestButtonOK
        {
            // Combines the local flag with IsSystemInitOK, so the button stays disabled until the
            // system init for this page has succeeded.
            get { return _focusTestButtonOK && IsSystemInitOK; }
            set
            {
                SetProperty(ref _focusTestButtonOK, value);
                // SetProperty raises nothing when the backing value is unchanged. This explicit
                // raise makes FocusTestCommand re-query even then, so a change in IsSystemInitOK
                // alone is picked up whenever this property is assigned.
                RaisePropertyChanged(nameof(IsFocusTestButtonOK));
            }
        }

        /// <summary>
        /// "Test" when idle and "Testing..." between sending the test and its return.
        /// </summary>
        private string _focusTestLabel = "Test";

        /// <summary>
        /// Gets or sets FocusTestLabel =>
        /// </summary>
        public string FocusTestLabel
        {
            get { return _focusTestLabel; }
            set { SetProperty(ref _focusTestLabel, value); }
        }

        private string _testTime = "N/A";

        /// <summary>
        /// Time of the last saved focus test, formatted with Constants.SolmetoCalDateTimeFormat, or
        /// "N/A" when none is stored.
        /// </summary>
        public string TestTime
        {
            get { return _testTime; }
            set { SetProperty(ref _testTime, value); }
        }

        #endregion Public Properties

        /// <summary>
        /// Wires commands and event subscriptions. Every subscription made here has a matching
        /// Unsubscribe in Destroy, so any new subscription needs one there too.
        /// </summary>
        public FocusTestViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
        {
            _dialogService = dialogService;
            Title = "Optical Focus Uniformity";

            LCLog.Debug("FocusTestViewModel created");
            _regionManager = regionManager;
            // The central controller is the path used by every SendToInstrument call on this page.
            _centralController = AppContainer.Resolve<CentralControl>();

            // Light used for the live image and the focus test. Its Name travels in the test
            // parameters, and the whole object is passed to TurnOnLight.
            _light = new Light { Name = "Green", Index = 0, Wavelength = 524 };

            // ObservesCanExecute makes each command re-evaluate when the observed property raises
            // PropertyChanged, so the buttons follow init state without manual
            // RaiseCanExecuteChanged calls.
            InitSystemCommand = new DelegateCommand(OnInitSystem, CanInitSystem).ObservesCanExecute(() => EnableSystemInit);
            HomeAllCommand = new DelegateCommand(OnHomeAll, CanHomeAll).ObservesCanExecute(() => IsSystemInitOK);
            LiveImageCommand = new DelegateCommand(OnLiveImage, CanLiveImage).ObservesCanExecute(() => IsSystemInitOK);
            ResetZoomCommand = new DelegateCommand(OnInitResetZoom);
            ResetExposureCommand = new DelegateCommand(OnInitResetExposure);
            ResetFocusCommand = new DelegateCommand(OnInitResetFocus);

            // No CanExecute delegate is given. Enablement comes only from the observed
            // IsFocusTestButtonOK.
            FocusTestCommand = new DelegateCommand(OnFocusTest).ObservesCanExecute(() => IsFocusTestButtonOK);

            // Autofocus is available only while IsStopImage is true.
            AutoFocusCommand = new DelegateCommand(OnAutoFocus).ObservesCanExecute(() => IsStopImage);

            // These handlers receive results from the calibration manager and the instrument.
            // Several of them filter or marshal to the UI thread themselves.
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Subscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<CameraGetDataReturnEvent>().Subscribe(OnGetCameraDataReturn);
            EventAggregator.GetEvent<FocusTestReturnEvent>().Subscribe(OnFocusTestReturn);

            EventAggregator.GetEvent<InstrumentConfigurationReturnEvent>().Subscribe(OnInstrumentConfigurationChanged);
            EventAggregator.GetEvent<ConnectInstrumentEvent>().Subscribe(OnInstrumentConnected);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);

            EventAggregator.GetEvent<AutoFocusReturnEvent>().Subscribe(OnAutoFocusReturn);
            EventAggregator.GetEvent<FocusMoveDeviceReturnEvent>().Subscribe(OnFocusMoveReturn);
            EventAggregator.GetEvent<FocusStackCompleteEvent>().Subscribe(OnFocusStackComplete);

            // Before any init return arrives, the focus slider follows whatever IsSystemInitOK
            // already holds.
            IsFocusSliderEnabled = IsSystemInitOK;

            InitSessionInsData();
            InitImageData();
        }

        /// <summary>
        /// Removes every handler added in the constructor, so events for later pages no longer
        /// reach this view model. It also drops the image references it holds.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Unsubscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<CameraGetDataReturnEvent>().Unsubscribe(OnGetCameraDataReturn);
            EventAggregator.GetEvent<FocusTestReturnEvent>().Unsubscribe(OnFocusTestReturn);
            EventAggregator.GetEvent<InstrumentConfigurationReturnEvent>().Unsubscribe(OnInstrumentConfigurationChanged);
            EventAggregator.GetEvent<ConnectInstrumentEvent>().Unsubscribe(OnInstrumentConnected);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<AutoFocusReturnEvent>().Unsubscribe(OnAutoFocusReturn);
            EventAggregator.GetEvent<FocusMoveDeviceReturnEvent>().Unsubscribe(OnFocusMoveReturn);
            EventAggregator.GetEvent<FocusStackCompleteEvent>().Unsubscribe(OnFocusStackComplete);

            ActiveImage = null;
            ActiveLxImage = null;
        }

        /// <summary>
        /// Builds a coarse autofocus sweep within ±1.0 of the current focus, clipped to the focus
        /// limits. Example: FocusValue 5.3, MinFocusValue 0 and MaxFocusValue 6.0 give MinPosition
        /// 4.3 and MaxPosition min(6.0, 6.3) = 6.0.
        /// </summary>
        protected override void OnAutoFocus()
        {
            try
            {
                LCLog.Debug("OnAutoFocus");
                SessionInsData.CalibrationText += "Auto Focus.\n";

                var param = new AutoFocusParameters
                {
                    FocusMotorType = FocusMotorType.Coarse,
                    StepSize = FocusStepSize,
                    StartPosition = FocusValue,
                    MaxPosition = Math.Min(MaxFocusValue, FocusValue + 1.0),
                    MinPosition = Math.Max(MinFocusValue, FocusValue - 1.0),
                    ROI = null,
                    LightName = "Green"
                };

                // The result comes back later through OnAutoFocusReturn, not from this call.
                _calibrationManager.OnAutoFocusCalSystem(param);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnAutoFocus error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Runs checks in a fixed order before sending anything: the core type, stopping the live
        /// image, periscope certification, then user confirmation. Any failed check returns with
        /// the button still enabled and no command sent.
        /// </summary>
        protected void OnFocusTest()
        {
            try
            {
                // The test needs the optical calibration core type in the installed core
                // configuration. Otherwise an error dialog is shown and nothing else happens.
                if (!SessionInsData.InstrumentConfiguration.MgCore.InstalledCoreConfig.IsOpticalCalibrationCoreType())
                {
                    _dialogService.ShowOkDialog("The Calibration Core must be installed to perform optical focus uniformity test.", "Optical Focus Uniformity", MessageBoxImage.Error);
                    return;
                }

                // OnLiveImage toggles, so calling it while live sends StopLiveImage and schedules
                // the light turn-off. The thread then pauses 300 ms before continuing.
                if (IsLiveImage)
                {
                    OnLiveImage();
                    Thread.Sleep(300);
                }

                // The test uses the periscope reticle's detected optical-center fiducial, so an
                // uncertified periscope configuration stops here with a warning toast.
                if (!SessionInsData.InstrumentConfiguration.PeriscopeReticleConfig.IsCertified)
                {
                    ToastNotification.ShowWarningToast("Periscope optical calibration must be completed before performing uniformity test.", true);
                    return;
                }

                // Answering no returns without logging or sending the test command.
                if (!_dialogService.ShowYesNoDialog("Please install the calibration reticle. Proceed?", "Optical Uniformity", MessageBoxImage.None, null))
                {
                    return;
                }

                LCLog.Debug("OnFocusTest");
                SessionInsData.CalibrationText += "Focus Test.\n";
                // Addressed to the session instrument. The autofocus parameters ride along as JSON
                // under the CAL_DATA key.
                var commandMessage = new CommandMessage(CommandType.StartOpticalUniformityTest)
                {
                    TargetIPAddress = SessionInsData.IPAddress
                };

                // The fiducial's detected focus becomes both the displayed FocusValue and the
                // centre of the sweep.
                var pointFocus = SessionInsData.InstrumentConfiguration.PeriscopeReticleConfig.DetectedOpticalCenterFiducial.DetectedPosition.Focus;
                FocusValue = pointFocus;

                // Uses the same ±1.0 clipped window as OnAutoFocus, but centred on the fiducial
                // focus. It adds the exposure time detected for that fiducial and the name of the
                // page light.
                var param = new AutoFocusParameters
                {
                    FocusMotorType = FocusMotorType.Coarse,
                    StepSize = FocusStepSize,
                    StartPosition = pointFocus,
                    MaxPosition = Math.Min(MaxFocusValue, pointFocus + 1.0),
                    MinPosition = Math.Max(MinFocusValue, pointFocus - 1.0),
                    ROI = null,
                    LightName = _light.Name,
                    ExposureTime = SessionInsData.InstrumentConfiguration.PeriscopeReticleConfig.DetectedOpticalCenterFiducial.DetectedExposureTime
                };

                commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_DATA], param.ToJson());
                _centralController.SendToInstrument(commandMessage);

                // The button stays disabled and labelled "Testing..." until OnFocusTestReturn
                // resets it. If no return event arrives, it remains that way.
                FocusTestLabel = "Testing...";
                IsFocusTestButtonOK = false;
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnFocusTest error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Item1 reports instrument success and Item2 carries the JSON list of per-target MTF
        /// results. The outcome is one of three: parsed results, success with unparseable or null
        /// results, or failure.
        /// </summary>
        protected void OnFocusTestReturn((bool, string) data)
        {
            try
            {
                LCLog.Debug("OnFocusTestReturn");
                SessionInsData.CalibrationText += "Focus Test Return.\n";

                // The work is queued to the UI dispatcher at Render priority and runs after this
                // method returns. Exceptions thrown inside the action are therefore not caught by
                // this try block.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The button is reset before any popup, so it is re-enabled even if the user
                    // cancels the name prompt.
                    FocusTestLabel = "Test";
                    IsFocusTestButtonOK = true;

                    if (data.Item1)
                    {
                        LCLog.Debug($"OnFocusTestReturn");

                        // A null result here sends the flow to the failure branch below, even
                        // though the instrument reported success.
                        var mtfResults = data.Item2.FromJson<List<MTFTargetResult>>();

                        if (mtfResults != null)
                        {
                            // User name and notes start empty and are filled in only after the
                            // popup succeeds.
                            var results = new OpticalFocusUniformityTestResults(SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                                                                SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                                                                SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                                                                SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                                                                                "", "", mtfResults);

                            // The enum result is stored as text. The popup's pass flag compares it
                            // with "Pass".
                            var result = results.Evaluate();
                            TestPassed = result.ToString();

                            // Cancelling the popup returns before the grid update, the history
                            // save and the configuration push, so those results are not kept
                            // anywhere.
                            if (!TryGetUsernameFromPopup(out string username, out string notes, $"Focus test completed.\n\nValues are within tolerance = {results.Evaluate()}", "Optical Uniformity Test", false, false, TestPassed == "Pass"))
                            {
                                return;
                            }

                            // The grid is refreshed only after the user confirms, so cancelled
                            // results never appear on screen.
                            UpdateMTFResult(mtfResults);

                            results.Username = username;
                            results.Notes = notes;

                            // Stored in the results history together with the session's current
                            // image, followed by the session's current focus stack.
                            SolmetoCalResults.AddOrUpdate(results, SessionInsData.CurrentLxImage);
                            results.SaveFocusStack(SessionInsData.CurrentFocusStack);

                            // Results and timestamp are written into the session configuration
                            // first, because the whole configuration is serialized and sent to the
                            // instrument just below.
                            _sessionInsData.InstrumentConfiguration.PeriscopeReticleConfig.MTFResults = mtfResults;
                            _sessionInsData.InstrumentConfiguration.PeriscopeReticleConfig.FocusTestTime = DateTimeOffset.Now;
                            TestTime = _sessionInsData.InstrumentConfiguration.PeriscopeReticleConfig.FocusTestTime.Value.ToString(Constants.SolmetoCalDateTimeFormat);

                            // Sends the full instrument configuration with IsSaveToRecipes set to
                            // "False", so the MTF results and test time reach the instrument.
                            var commandMessage = new CommandMessage(CommandType.SetSystemConfig);
                            commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.InstrumentConfig], _sessionInsData.InstrumentConfiguration.ToJson());
                            commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.IsSaveToRecipes], false.ToString());
                            commandMessage.TargetIPAddress = SessionInsData.IPAddress;
                            _centralController.SendToInstrument(commandMessage);

                            ToastNotification.ShowInfoToast("Focus Test results are saved to history and instrument " + SessionInsData.InstrumentProductInfo.InstrumentName + ".", true);
                        }
                        else // failed to get results
                        {
                            // Success with no parsed results is treated as a failure. After the
                            // popup, a result with a null MTF list is saved to history with the
                            // image and focus stack, and the grid and instrument configuration are
                            // left unchanged.
                            if (!TryGetUsernameFromPopup(out string username, out string notes, $"Focus test failed.", "Optical Uniformity Test", false, false, false))
                            {
                                return;
                            }

                            var results = new OpticalFocusUniformityTestResults(SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                                            SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                                            SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                                            SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                                                            username, notes, null);
                            SolmetoCalResults.AddOrUpdate(results, SessionInsData.CurrentLxImage);
                            results.SaveFocusStack(SessionInsData.CurrentFocusStack);
                        }

                    }
                    else
                    {
                        // Same handling as the null-results case. Cancelling the popup here also
                        // records nothing.
                        if (!TryGetUsernameFromPopup(out string username, out string notes, $"Focus test failed.", "Optical Uniformity Test", false, false, false))
                        {
                            return;
                        }

                        var results = new OpticalFocusUniformityTestResults(SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                                        SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                                        SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                                        SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                                                        username, notes, null);
                        SolmetoCalResults.AddOrUpdate(results, SessionInsData.CurrentLxImage);
                        results.SaveFocusStack(SessionInsData.CurrentFocusStack);

                    }
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnFocusTestReturn error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Logs the focus stack completion on the calibration text. Saving the stack happens in
        /// OnFocusTestReturn through SessionInsData.CurrentFocusStack.
        /// </summary>
        protected void OnFocusStackComplete(bool result)
        {
            try
            {
                LCLog.Debug("OnFocusStackComplete");
                SessionInsData.CalibrationText += "Focus Stack Return.\n";

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (result)
                    {
                        _ = SessionInsData.CurrentFocusStack;
                    }
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnFocusStackComplete error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// The init-return event carries the calibrate type, so returns for other calibration types
        /// are ignored. Item1 is success and Item3 is the position after init, whose Focus seeds
        /// FocusValue.
        /// </summary>
        protected void OnSystemInitReturn((bool, CalibrateType, ScanPoint4D) data)
        {
            if (data.Item2 == CalibrateType.FocusTest)
            {
                // These assignments run on the raising thread. Only the data refresh below is
                // marshalled to the dispatcher.
                IsSystemInitOK = data.Item1;

                // Init ends any live stream state on this page, so the live command starts from
                // "not live".
                IsLiveImage = false;
                IsFocusSliderEnabled = IsSystemInitOK;

                // Assigning here also raises the notification that refreshes FocusTestCommand
                // after IsSystemInitOK changes.
                IsFocusTestButtonOK = IsSystemInitOK;

                SessionInsData.CalibrationText += $"OnSystemInitReturn: IsSystemInitOK=> {IsSystemInitOK}\n";

                if (IsSystemInitOK)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Parameters load before FocusValue is set, because UpdateParameters sets
                        // the focus limits from the instrument configuration.
                        UpdateInstrumentData();
                        UpdateParameters();

                        FocusValue = data.Item3.Focus;

                        // Restores the results stored in the instrument configuration. A null list
                        // leaves all 40 cells blank.
                        UpdateMTFResult(SessionInsData?.InstrumentConfiguration?.PeriscopeReticleConfig?.MTFResults);

                        if (SessionInsData?.InstrumentConfiguration?.PeriscopeReticleConfig?.FocusTestTime != null)
                        {
                            TestTime = SessionInsData.InstrumentConfiguration.PeriscopeReticleConfig.FocusTestTime.Value.ToString(Constants.SolmetoCalDateTimeFormat);
                        }
                        else
                        {
                            TestTime = "N/A";
                        }

                        // Rebuilt from the stored MTF results only to recompute TestPassed. It is
                        // not saved.
                        var results = new OpticalFocusUniformityTestResults(
                                                                            SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                                                                            SessionInsData?.InstrumentProductInfo?.InstrumentName,
                                                                            SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                                                                            SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                                                                            "",
                                                                            "",
                                                                            SessionInsData?.InstrumentConfiguration?.PeriscopeReticleConfig.MTFResults);

                        TestPassed = results.Evaluate().ToString();

                    }), System.Windows.Threading.DispatcherPriority.Render);
                }
            }
        }

        /// <summary>
        /// Needs a connected session. Otherwise it shows a warning toast and does not call the
        /// calibration manager.
        /// </summary>
        protected override void OnInitSystem()
        {
            try
            {
                if (SessionInsData == null || !SessionInsData.IsConnected)
                {
                    ToastNotification.ShowWarningToast("Please Connect instrument first.", true);
                    return;
                }
                LCLog.Debug("OnInitSystem");
                SessionInsData.CalibrationText += "Init System.\n";
                _calibrationManager.OnInitCalSystem(CalibrateType.FocusTest);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnInitSystem error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Creates the session data if it is missing, homes all axes for the focus test, and then
        /// sends CloseCover tagged with CalibrateType.Periscope.
        /// </summary>
        protected override void OnHomeAll()
        {
            try
            {
                LCLog.Debug("OnHomeAll");
                if (SessionInsData == null)
                {
                    InitSessionInsData();
                }

                SessionInsData.CalibrationText += "Home System.\n";
                _calibrationManager.OnHomeAllCalSystem(CalibrateType.FocusTest);

                var commandMessage = new CommandMessage(CommandType.CloseCover)
                {
                    TargetIPAddress = SessionInsData.IPAddress
                };
                commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CalibrateType], $"{CalibrateType.Periscope}");
                _centralController.SendToInstrument(commandMessage);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnHomeAll error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Toggles streaming. Starting turns the page light on at once, while stopping queues the
        /// light turn-off on a thread-pool thread with a 1000 delay argument, so the calling thread
        /// is not held.
        /// </summary>
        protected override void OnLiveImage()
        {
            try
            {
                LCLog.Debug($"OnLiveImage {IsLiveImage}");

                if (SessionInsData == null)
                {
                    InitSessionInsData();
                }

                SessionInsData.CalibrationText += "Live stream image.\n";

                CommandMessage commandMessage;
                if (!IsLiveImage)
                {
                    commandMessage = new CommandMessage(CommandType.StartLiveImage);
                    LiveImageName = "Stop image";
                    TurnOnLight(_light);
                }
                else
                {
                    commandMessage = new CommandMessage(CommandType.StopLiveImage);
                    LiveImageName = "Live image";
                    ThreadPool.QueueUserWorkItem((func) =>
                    {
                        _calibrationManager.OnDelayTurnOffLight(1000);
                    });
                }
                // The flag flips after the command is chosen, so the branch above always reflects
                // the state before the click.
                IsLiveImage = !IsLiveImage;
                commandMessage.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(commandMessage);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnLiveImage error: {ex.Message}", ex);
            }
        }

        #region Private methods

        /// <summary>
        /// Reads the "FocusTest" page parameters. Nothing changes when the set is empty. All
        /// numbers are parsed with the invariant culture, so "0.25" reads as 0.25 whatever the
        /// machine's locale.
        /// </summary>
        private void UpdateParameters()
        {
            var pars = _calibrationManager.LoadPageParameters("FocusTest");
            if (pars.Count() > 0)
            {
                // Minimum exposure value
                MinExpValue = double.Parse(pars["exposureMin"], CultureInfo.InvariantCulture);
                // Maximum exposure value
                MaxExpValue = double.Parse(pars["exposureMax"], CultureInfo.InvariantCulture);
                // Default exposure value
                _defaultExpValue = double.Parse(pars["defaultExposure"], CultureInfo.InvariantCulture);
                ExpValue = _defaultExpValue;

                // Focus limits come from the instrument configuration rather than the page
                // parameters. Both autofocus windows clip to these limits.
                MinFocusValue = SessionInsData.InstrumentConfiguration.Focus.LowerLimit;
                MaxFocusValue = SessionInsData.InstrumentConfiguration.Focus.UpperLimit;

                // Default focus value
                _defaultFocusValue = double.Parse(pars["defaultFocus"], CultureInfo.InvariantCulture);

                // Replaces the 0.2 default used by later autofocus and focus test calls.
                FocusStepSize = double.Parse(pars["focusStepSize"], CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Blanks all 40 cells, then fills one cell per non-null result at index Xpos + Ypos * 10,
        /// so Xpos must be 0–9 and Ypos 0–3. Example: Xpos 3, Ypos 2 writes cell 23. A value of 1.5
        /// shows as "1.50" and NaN shows as an empty cell.
        /// </summary>
        private void UpdateMTFResult(List<MTFTargetResult> mtf_results)
        {
            // Clear values
            for (int i = 0; i < 40; i++)
            {
                MTFFWHM[i] = "";
                MTFMax[i] = "";
                MaxMTFPositions[i] = "";
                MaxFocusScorePositions[i] = "";
            }

            // A null list leaves the grid fully blank, which is the state after init when no test
            // results are stored.
            if (mtf_results == null) return;

            foreach (var item in mtf_results)
            {
                if (item != null)
                {
                    MaxFocusScorePositions[item.Xpos + (item.Ypos * 10)] = double.IsNaN(item.FocusScorePosition) ? "" : item.FocusScorePosition.ToString("F2", CultureInfo.InvariantCulture);

                    MaxMTFPositions[item.Xpos + (item.Ypos * 10)] = double.IsNaN(item.MRPosition) ? "" : item.MRPosition.ToString("F2", CultureInfo.InvariantCulture);

                    MTFMax[item.Xpos + (item.Ypos * 10)] = double.IsNaN(item.ModulationRatio) ? "" : item.ModulationRatio.ToString("F2", CultureInfo.InvariantCulture);

                    MTFFWHM[item.Xpos + (item.Ypos * 10)] = double.IsNaN(item.MRFWHM) ? "" : item.MRFWHM.ToString("F2", CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Has no body, so configuration return events are received but change nothing on this
        /// page.
        /// </summary>
        protected void OnInstrumentConfigurationChanged(object obj)
        {
        }

        /// <summary>
        /// The Guid argument is not read. Connection state comes from the session data and is left
        /// unchanged when the session is null.
        /// </summary>
        protected void OnInstrumentConnected(System.Guid obj)
        {
            if (SessionInsData != null)
            {
                IsInstrumentConnected = SessionInsData.InstrumentConnectionState == BrineTo.DataModel.ConnectionState.Connected;
            }
        }

        #endregion Private methods

    }
}
