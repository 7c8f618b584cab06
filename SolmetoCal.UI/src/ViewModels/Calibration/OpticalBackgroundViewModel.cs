/*
 * Runs the optical background uniformity test for brightfield, green fluorescence and red
 * fluorescence from a WPF page, and records the results. Initialization goes through the
 * calibration manager. Its reply on CalSystemInitReturnEvent enables testing and loads each mode's
 * test settings from page parameter sets. A test button sends an OPTICAL_ARTIFACT_TEST command to
 * the instrument with that mode's settings, and the metrics come back later on
 * BackgroundUniformityMetricsReturnEvent. The reply handler asks the user whether to save, stores
 * the evaluated result and fills the two-row table, with _lastTestType linking each send to its
 * reply.
 */
using SolmetoCal.DataModel.Results;
using BrineTo.DataModel;
using Prism.Commands;
using SolmetoCal.UI.ViewModels;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Reflection;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Control = System.Windows.Controls.Control;
using Unity;
using System.Diagnostics.Eventing.Reader;
using BranoTro.MessagingInterfaces;
using BranoTro.Common;
using BranoTro.Common.Extensions;
using BranoTro.Common.UI;
using BranoTro.DataModel.Event;
using BranoTro.CntControl;

namespace SolmetoCal.UI.ViewModels.Calibration
{
    public class OpticalBackgroundViewModel : BaseCalibrationViewModel
    {
        #region Private members

        private readonly IDialogService _dialogService;

        // Brightfield parameters
        private double _brightfieldTestExpVal;
        /// <summary>
        /// The subtraction flags start true, and the other values stay 0, until UpdateParameters
        /// overwrites them after a successful init. Tests cannot run before then, because
        /// IsTestEnabled also requires IsSystemInitOK.
        /// </summary>
        private bool _brightfieldSubtraction = true;
        private double _brightfieldObjectSize;
        private double _brightfieldObjectROIYSize;
        private double _brightfieldObjectThreSDScaler;

        // Green Fluoro parameters
        private double _greenFluoroTestExpVal;
        private bool _greenFluoroSubtraction = true;
        private double _greenFluoroObjectSize;
        private double _greenFluoroObjectROIYSize;
        private double _greenFluoroObjectThreSDScaler;

        // Red Fluoro parameters
        private double _redFluoroTestExpVal;
        private bool _redFluoroSubtraction = true;
        private double _redFluoroObjectSize;
        private double _redFluoroObjectROIYSize;
        private double _redFluoroObjectThreSDScaler;

        // Test type
        private SolmetoCalTestType _lastTestType;
        #endregion
        #region Commands
        /// <summary>
        /// Bound to the three test buttons, whose command parameter must be the string "BF",
        /// "Green" or "Red". The command can execute only while IsTestEnabled is true.
        /// </summary>
        public DelegateCommand<object> CalculateUniformityCommand { get; set; }
        #endregion
        #region Public members
        public enum SelectedLight
        {
            Off = 0,
            Green,
            Blue,
            Yellow
        }
        private ObservableCollection<ParameterModel> _datatable = new ObservableCollection<ParameterModel>();
        public ObservableCollection<ParameterModel> Datatable
        {
            get { return _datatable; }
            set { SetProperty(ref _datatable, value); RaisePropertyChanged(); }
        }
        private ObservableCollection<ParameterModel> _dataTableSaved = new ObservableCollection<ParameterModel>();
        public ObservableCollection<ParameterModel> DataTableSaved
        {
            get { return _dataTableSaved; }
            set { SetProperty(ref _dataTableSaved, value); RaisePropertyChanged(); }
        }

        private bool _isTestEnabled = true;
        public bool IsTestEnabled
        {
            // Testing needs both the local flag and a successful system init. OnSystemInitReturn
            // assigns IsTestEnabled after it changes IsSystemInitOK, so that this property raises
            // a change and the command observing it re-evaluates.
            get { return _isTestEnabled && IsSystemInitOK; }
            set { SetProperty(ref _isTestEnabled, value); RaisePropertyChanged(); }
        }

        /// <summary>
        /// The label setters raise PropertyChanged on every assignment, even when the text is
        /// unchanged. While a test runs, the active button shows "Testing ..." and the other two
        /// are blanked; the reply handler restores all three.
        /// </summary>
        private string _bfButtonLabel = "Test Brightfield";
        public string BFButtonLabel
        {
            get { return _bfButtonLabel; }
            set { _bfButtonLabel = value; RaisePropertyChanged(); }
        }

        private string _greenButtonLabel = "Test Green Fluoro";
        public string GreenButtonLabel
        {
            get { return _greenButtonLabel; }
            set { _greenButtonLabel = value; RaisePropertyChanged(); }
        }

        private string _redButtonLabel = "Test Red Fluoro";
        public string RedButtonLabel
        {
            get { return _redButtonLabel; }
            set { _redButtonLabel = value; RaisePropertyChanged(); }
        }

        #endregion

        /// <summary>
        /// Wires the commands and subscribes to the three events that carry init results,
        /// instrument changes and uniformity metrics. Destroy removes the same three subscriptions,
        /// so any event subscribed here needs a matching Unsubscribe there.
        /// </summary>
        public OpticalBackgroundViewModel(IRegionManager regionManager,
            IDialogService dialogService)
            : base(regionManager)
        {
            _dialogService = dialogService;

            Title = "Optical Background Uniformity";
            LCLog.Debug("OpticalBackgroundViewModel created");

            _regionManager = regionManager;
            // OnCalculateUniformity uses the controller resolved here to send the test command to
            // the instrument.
            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();

            InitSystemCommand = new DelegateCommand(OnInitSystem, CanInitSystem).ObservesCanExecute(() => EnableSystemInit);
            ResetZoomCommand = new DelegateCommand(OnInitResetZoom);

            CalculateUniformityCommand = new DelegateCommand<object>(OnCalculateUniformity).ObservesCanExecute(() => IsTestEnabled);

            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Subscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<BackgroundUniformityMetricsReturnEvent>().Subscribe(OnBackgroundUniformityReturn);
        }

        public override void Destroy()
        {
            base.Destroy();
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Unsubscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<BackgroundUniformityMetricsReturnEvent>().Unsubscribe(OnBackgroundUniformityReturn);
        }
        /// <summary>
        /// Starts system initialization for this page once both guards pass. The outcome is not
        /// returned here; it arrives later through CalSystemInitReturnEvent in OnSystemInitReturn.
        /// Exceptions are only logged, and the user gets no toast for them.
        /// </summary>
        protected override void OnInitSystem()
        {
            try
            {
                // Refuse to initialize the system if the instrument is not connected
                // OR if no illumination pattern exists.
                if (SessionInsData == null || !SessionInsData.IsConnected)
                {
                    ToastNotifications.ShowWarningToast("Please Connect instrument first.");
                    return;
                }

                if (!SessionInsData.InstrumentConfiguration.Imaging.IsIlluminationUniformityCalibrated())
                {
                    ToastNotifications.ShowWarningToast("Please calibrate illumination uniformity first before performing this test.");
                    return;
                }

                LCLog.Debug("OnInitSystem");
                // Each step is appended as one newline-terminated line to the session's running
                // CalibrationText.
                SessionInsData.CalibrationText += "Init System.\n";

                _calibrationManager.OnInitCalSystem(CalibrateType.OpticalBackground);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnInitSystem error: {ex.Message}", ex);
            }
        }
        protected override void OnHomeAll()
        {
            
        }
        protected override void OnLiveImage()
        {
           
        }
        protected override void OnAutoFocus()
        {
           
        }
        /// <summary>
        /// Rebuilds the result table. It is always cleared first, so null data leaves it empty;
        /// otherwise two rows are added, for p95 background intensity and artifact count. A results
        /// object with blank username and notes is built only to evaluate the metrics. EvaluateAll
        /// yields statuses keyed by metric name, and a missing key leaves that row's status blank.
        /// </summary>
        private void UpdateDataTable(BackgroundUniformityData data)
        {
            Datatable.Clear();
            if (data == null) { return; }

            var opticalResults = new BaseOpticalBackgroundUniformityTestResults(ImagingModeToTestType(data.ImagingModeName),
                SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                SessionInsData?.InstrumentProductInfo?.InstrumentName,
                SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                SessionInsData?.InstrumentProductInfo?.SoftwareVersion, "", "", data);

            var evRes = opticalResults.EvaluateAll();
            string name_label = ImagingMode.GetNameLabel(data.ImagingModeName, true);

            string header = name_label + " p95 Bkgd Intensity";
            // Format "0" rounds to a whole number; for example, a p95 of 123.6 is shown as 124.
            Datatable.Add(new ParameterModel(header, "TextBox", data.p95BackgroundIntensity.ToString("0"), header, true, evRes.ContainsKey("p95BackgroundIntensity") ? evRes["p95BackgroundIntensity"].GetEnumDesc() : ""));

            string artifactHeader = name_label + " Artifact Object Number";
            // This row is passed the artifact header as its first and fourth arguments, as the
            // first row passes its own header in both places.
            Datatable.Add(new ParameterModel(artifactHeader, "TextBox", data.NumArtifacts.ToString("0"), artifactHeader, true, evRes.ContainsKey("ArtifactObjectNumber") ? evRes["ArtifactObjectNumber"].GetEnumDesc() : ""));
        }        
        /// <summary>
        /// Calibration pages share the init-return event, so replies for other CalibrateType values
        /// are ignored. The tuple holds the success flag, the calibration type and a scan point
        /// that this handler does not use.
        /// </summary>
        private void OnSystemInitReturn((bool, CalibrateType, ScanPoint4D) data)
        {
            if (data.Item2 == CalibrateType.OpticalBackground)
            {
                IsSystemInitOK = data.Item1;
                SessionInsData.CalibrationText += string.Format("OnSystemInitReturn: IsSystemInitOK=> {0}, calType=> {1}\n", IsSystemInitOK, data.Item2);

                // Properties bound to the UI are changed through the dispatcher, so the work runs
                // on the UI thread whichever thread raised the event. Both posts use Render
                // priority and run in the order they were posted.
                Application.Current.Dispatcher.BeginInvoke(((Action)delegate
                {
                    IsTestEnabled = IsSystemInitOK;
                }), DispatcherPriority.Render);

                if (IsSystemInitOK)
                {
                    // On success, the instrument data and per-mode parameters are refreshed first.
                    // The table is then emptied, so results from an earlier run are not shown.
                    Application.Current.Dispatcher.BeginInvoke(((Action)delegate
                {
                    UpdateInstrumentData();
                    UpdateParameters();
                    UpdateDataTable(null);
                }), DispatcherPriority.Render);
                }
            }
        }        
        /// <summary>
        /// Loads each mode's test settings from its own page parameter set. Brightfield exposure
        /// comes from the instrument's imaging configuration, while the two fluorescence modes read
        /// TestExposure. Numbers are parsed with the invariant culture, so "0.5" reads the same on
        /// any locale. A missing key throws from the dictionary indexer, and a malformed value
        /// throws from the parse call.
        /// </summary>
        private void UpdateParameters()
        {
            //read parameters for testing ...
            var dictionaryTestParams = _calibrationManager.LoadPageParameters("BrightfieldBackground");
            _brightfieldTestExpVal = _sessionInsData.InstrumentConfiguration.Imaging.BrightField.ExposureTime;
            _brightfieldSubtraction = bool.Parse(dictionaryTestParams["IlluminationPatternSubtraction"]);
            _brightfieldObjectSize = double.Parse(dictionaryTestParams["MinArtifactObjectArea"], CultureInfo.InvariantCulture);
            _brightfieldObjectROIYSize = double.Parse(dictionaryTestParams["ArtifactObjectROIYSize"], CultureInfo.InvariantCulture);
            _brightfieldObjectThreSDScaler = double.Parse(dictionaryTestParams["ArtifactObjectThreSDScaler"], CultureInfo.InvariantCulture);

            dictionaryTestParams = _calibrationManager.LoadPageParameters("GreenFluoroBackground");
            _greenFluoroTestExpVal = double.Parse(dictionaryTestParams["TestExposure"], CultureInfo.InvariantCulture);
            _greenFluoroSubtraction = bool.Parse(dictionaryTestParams["IlluminationPatternSubtraction"]);
            _greenFluoroObjectSize = double.Parse(dictionaryTestParams["MinArtifactObjectArea"], CultureInfo.InvariantCulture);
            _greenFluoroObjectROIYSize = double.Parse(dictionaryTestParams["ArtifactObjectROIYSize"], CultureInfo.InvariantCulture);
            _greenFluoroObjectThreSDScaler = double.Parse(dictionaryTestParams["ArtifactObjectThreSDScaler"], CultureInfo.InvariantCulture);

            dictionaryTestParams = _calibrationManager.LoadPageParameters("RedFluoroBackground");
            _redFluoroTestExpVal = double.Parse(dictionaryTestParams["TestExposure"], CultureInfo.InvariantCulture);
            _redFluoroSubtraction = bool.Parse(dictionaryTestParams["IlluminationPatternSubtraction"]);
            _redFluoroObjectSize = double.Parse(dictionaryTestParams["MinArtifactObjectArea"], CultureInfo.InvariantCulture);
            _redFluoroObjectROIYSize = double.Parse(dictionaryTestParams["ArtifactObjectROIYSize"], CultureInfo.InvariantCulture);
            _redFluoroObjectThreSDScaler = double.Parse(dictionaryTestParams["ArtifactObjectThreSDScaler"], CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Starts one test, where the string parameter picks the mode whose stored settings are
        /// sent. Clearing IsTestEnabled first disables all three buttons until
        /// OnBackgroundUniformityReturn re-enables them. Any other string, null or a non-string
        /// parameter throws before sending, and the catch then shows an error toast and re-enables
        /// testing.
        /// </summary>
        private void OnCalculateUniformity(object param)
        {
            try
            {
                IsTestEnabled = false;

                double exposureTime = -1;
                bool isBackgroundSubtraction = true;
                double cellSize = 0;
                double cellRoiY = 0;
                double cellThreSDScaler = 0;
                string imagingMode = "";

                if ((string)param == "BF")
                {
                    exposureTime = _brightfieldTestExpVal;
                    isBackgroundSubtraction = _brightfieldSubtraction;
                    cellSize = _brightfieldObjectSize;
                    cellRoiY = _brightfieldObjectROIYSize;
                    cellThreSDScaler = _brightfieldObjectThreSDScaler;
                    imagingMode = nameof(ImagingModeName.Brightfield);

                    BFButtonLabel = "Testing ...";
                    GreenButtonLabel = "";
                    RedButtonLabel = "";
                    // The reply handler reads _lastTestType and falls back to it when the
                    // instrument returns no data.
                    _lastTestType = SolmetoCalTestType.BrightfieldOpticalBackgroundUniformityTest;
                }
                else if ((string)param == "Green")
                {
                    exposureTime = _greenFluoroTestExpVal;
                    isBackgroundSubtraction = _greenFluoroSubtraction;
                    cellSize = _greenFluoroObjectSize;
                    cellRoiY = _greenFluoroObjectROIYSize;
                    cellThreSDScaler = _greenFluoroObjectThreSDScaler;
                    imagingMode = nameof(ImagingModeName.GreenFluorescence);

                    BFButtonLabel = "";
                    GreenButtonLabel = "Testing ...";
                    RedButtonLabel = "";
                    _lastTestType = SolmetoCalTestType.GreenFluorescenceOpticalBackgroundUniformityTest;
                }
                else if ((string)param == "Red")
                {
                    exposureTime = _redFluoroTestExpVal;
                    isBackgroundSubtraction = _redFluoroSubtraction;
                    cellSize = _redFluoroObjectSize;
                    cellRoiY = _redFluoroObjectROIYSize;
                    cellThreSDScaler = _redFluoroObjectThreSDScaler;
                    imagingMode = nameof(ImagingModeName.RedFluorescence);

                    BFButtonLabel = "";
                    GreenButtonLabel = "";
                    RedButtonLabel = "Testing ...";
                    _lastTestType = SolmetoCalTestType.RedFluorescenceOpticalBackgroundUniformityTest;
                }
                else
                {
                    throw new Exception("Wrong imaging mode parameter");
                }

                // Numbers are sent as invariant-culture strings, so 0.5 becomes "0.5", and the
                // flag is sent as "True" or "False". The Y ROI size travels under the
                // CELL_ROI_WIDTH key. The result does not come back from SendToInstrument but
                // arrives on BackgroundUniformityMetricsReturnEvent.
                var message = new CommandMessage(CommandType.OPTICAL_ARTIFACT_TEST);
                message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.IMAGING_MODE], imagingMode);
                message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.EXP_TIME], exposureTime.ToString(CultureInfo.InvariantCulture));
                message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CELL_SIZE], cellSize.ToString(CultureInfo.InvariantCulture));
                message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CELL_ROI_WIDTH], cellRoiY.ToString(CultureInfo.InvariantCulture));
                message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CELL_THRE_SCALE], cellThreSDScaler.ToString(CultureInfo.InvariantCulture));
                message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.EXP_SUBTRACT_BACKGROUND], isBackgroundSubtraction.ToString());
                message.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(message);
            }
            catch (Exception ex)
            {
                ToastNotifications.ShowErrorToast("Calculate Background Uniformity: Unexpected Error Calculating Background Uniformity Values: " + ex.Message, false);
                LCLog.Error("Error Testing Optical Uniformity: " + ex.Message, ex);
                IsTestEnabled = true;
            }
        }
        /// <summary>
        /// Handles the metrics reply on the UI thread. The buttons and labels are restored before
        /// any prompt, so testing is re-enabled even if the user then cancels. The test type comes
        /// from the data's imaging mode, or from _lastTestType when the reply is null.
        /// </summary>
        private void OnBackgroundUniformityReturn(BackgroundUniformityData bkgd_data)
        {
            Application.Current.Dispatcher.BeginInvoke(((Action)delegate
            {
                IsTestEnabled = true;
                BFButtonLabel = "Test Brightfield";
                GreenButtonLabel = "Test Green Fluoro";
                RedButtonLabel = "Test Red Fluoro";

                var testType = _lastTestType;
                if (bkgd_data != null) { testType = ImagingModeToTestType(bkgd_data.ImagingModeName); }
                           
                // Null data means the calculation failed. If the user confirms the popup, a result
                // with no data and no image is still recorded and the table is cleared; if the
                // user cancels, nothing is recorded.
                if (bkgd_data == null)
                {
                    if (!TryGetUsernameFromPopup(out string usernameInner, out string notesInner,
                        "Optical background uniformity calculation failed.",
                        "Calculate Background Uniformity", false, false, false))
                    {
                        return;
                    }
                    var opticalResults = new BaseOpticalBackgroundUniformityTestResults(testType,
                        SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                        SessionInsData?.InstrumentProductInfo?.InstrumentName,
                        SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                        SessionInsData?.InstrumentProductInfo?.SoftwareVersion, usernameInner, notesInner, null);
                    
                    SolmetoCalResults.AddOrUpdate(opticalResults, null);
                    UpdateDataTable(null);

                    return;
                }

                try
                {
                    var opticalResults = new BaseOpticalBackgroundUniformityTestResults(testType,
                        SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                        SessionInsData?.InstrumentProductInfo?.InstrumentName,
                        SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                        SessionInsData?.InstrumentProductInfo?.SoftwareVersion, "", "", bkgd_data);

                    // The prompt shows the overall Evaluate result, and the last argument is true
                    // only when that result is Pass. Declining the save returns before
                    // UpdateDataTable, so nothing is stored and the table keeps its previous rows.
                    if (!TryGetUsernameFromPopup(out string usernameInner, out string notesInner, 
                        string.Format("Optical background uniformity calculation for {0} is completed. Save result?\nValues are within tolerance = {1}", bkgd_data.ImagingModeName, opticalResults.Evaluate()),
                        null, false, false,
                        opticalResults.Evaluate() == EvalResult.Pass))
                    {
                        return;
                    }

                    opticalResults.Username = usernameInner;
                    opticalResults.Notes = notesInner;
                    // The saved record carries the user's name and notes and the session's
                    // CurrentLxImage. The table is refreshed only after this save.
                    SolmetoCalResults.AddOrUpdate(opticalResults, SessionInsData.CurrentLxImage);
                    
                    UpdateDataTable(bkgd_data);
                    //apply contrast to all images
                    AutoContrast = true;
                }
                catch (Exception ex)
                {
                    ToastNotifications.ShowErrorToast("Unexpected Error Calculating background Values", false);
                    LCLog.Error("Error Testing Optical Background: " + ex.Message, ex);
                }
            }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Maps the three imaging modes to their test types, and any other mode yields Unknown.
        /// Both UpdateDataTable and the reply handler pass the result straight into the results
        /// object.
        /// </summary>
        private SolmetoCalTestType ImagingModeToTestType(ImagingModeName name)
        {
            if (name == ImagingModeName.Brightfield)
            {
                return SolmetoCalTestType.BrightfieldOpticalBackgroundUniformityTest;
            }
            else if (name == ImagingModeName.GreenFluorescence)
            {
                return SolmetoCalTestType.GreenFluorescenceOpticalBackgroundUniformityTest;
            }
            else if (name == ImagingModeName.RedFluorescence)
            {
                return SolmetoCalTestType.RedFluorescenceOpticalBackgroundUniformityTest;
            }

            return SolmetoCalTestType.Unknown;
        }
    }
}
