/*
 * Drives a calibration page that measures how evenly each light channel of a connected instrument
 * illuminates the camera field, and stores the resulting flat-field corrections. The system must
 * be initialised first: OnInitSystem asks the calibration manager to start, and OnSystemInitReturn
 * enables the page, loads exposure and focus parameters and fills both tables. A light command
 * picks the light and its exposure. The test command sends a CalUniformity message, and
 * OnUniformityReturn stores the returned metrics, asks the user to confirm and record the result,
 * then sends a SaveFlatfield message. OnSaveFlatFieldReturn writes the returned correction into
 * the instrument configuration and refreshes the saved table. The light names "Green", "Blue" and
 * "Yellow" map to the brightfield, green-fluorescence and red-fluorescence channels, and the
 * per-channel metric properties rebuild the live table whenever they are set.
 */
using BranoTro.CtConnector;
using BranoTro.Common;
using BranoTro.Common.Extensions;
using BranoTro.Common.UI;
using BranoTro.CntControl;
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
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Unity;
using BranoTro.DataModel.Event;

namespace SolmetoCal.UI.ViewModels.Calibration
{
    /// <summary>
    /// Uses inherited members such as SessionInsData, ExpValue, IsSystemInitOK, IsLiveImage,
    /// _calibrationManager and EventAggregator, which this class reads and assigns but does not
    /// declare.
    /// </summary>
    public class IlluminationBrightnessViewModel : BaseCalibrationViewModel
    {
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Static, so the value is shared by every instance of this page and kept after navigating
        /// away. It starts true, is sent with each CalUniformity command, and is cleared after a
        /// fluorescence result arrives while the origin jig is in use.
        /// </summary>
        private static bool _checkInstrumentOrigin = true;
        /// <summary>
        /// Static, so it is shared across instances. It is set true once a Blue or Yellow test
        /// passes the core-type and calibrated-system checks, and is then sent as the
        /// UsingOriginJig parameter of each later CalUniformity command.
        /// </summary>
        private static bool _usingOriginJig = false;
        /// <summary>
        /// Brightfield metrics, filled when the "Green" light returns a uniformity result or when a
        /// brightfield flat field is saved.
        /// </summary>
        private Point2D _maxBrightfieldPos = new Point2D(0, 0);
        /// <summary>
        /// Green-fluorescence metrics belong to the "Blue" light, and red-fluorescence metrics
        /// belong to the "Yellow" light.
        /// </summary>
        private Point2D _maxGreenFPos = new Point2D(0, 0);
        private Point2D _maxRedFPos = new Point2D(0, 0);
        private double _uniformityBrightfield = 0;
        private double _uniformityGreenFluoro = 0;
        private double _uniformityRedFluoro = 0;
        private double _sensitivityBrightfield = 0;
        private double _sensitivityGreenFluoro = 0;
        private double _sensitivityRedFluoro = 0;
        private double _averageBrightnessBrightfield = 0;
        private double _averageBrightnessGreenFluoro = 0;
        private double _averageBrightnessRedFluoro = 0;
        /// <summary>
        /// Each flag becomes true only after the instrument confirms a flat field was saved for
        /// that channel. UpdateDataTable passes the flag so the "FlatField Image" row reads
        /// "Defined".
        /// </summary>
        private bool _flatfieldSavedBrightfield;
        private bool _flatfieldSavedGreenFluoro;
        private bool _flatfieldSavedRedFluoro;
        /// <summary>
        /// Null until a light other than "Off" is chosen. Its Name is parsed into SelectedLight in
        /// several places, so the name must match one of that enum's members.
        /// </summary>
        private Light _selectedLight;
        private SelectedLight _currentLight = SelectedLight.Off;
        /// <summary>
        /// The command parameter is the light name ("Off", "Green", "Blue" or "Yellow"), which is
        /// also the key into _configExpValue.
        /// </summary>
        public DelegateCommand<string> LightCommand { get; set; }
        public DelegateCommand CalculateUniformityCommand { get; set; }
       

        /// <summary>
        /// Every metric property below follows the same pattern: after SetProperty, the live table
        /// is rebuilt from all current values. When OnUniformityReturn sets four properties in a
        /// row, the table is rebuilt four times, and the last rebuild reflects every new value.
        /// </summary>
        public Point2D MaxBrightfieldPos
        {
            get => _maxBrightfieldPos;
            set
            {
                SetProperty(ref _maxBrightfieldPos, value);
                UpdateDataTable();
            }
        }

        public Point2D MaxGreenFPos
        {
            get => _maxGreenFPos;
            set
            {
                SetProperty(ref _maxGreenFPos, value);
                UpdateDataTable();
            }
        }
        public Point2D MaxRedFPos
        {
            get => _maxRedFPos;
            set
            {
                SetProperty(ref _maxRedFPos, value);
                UpdateDataTable();
            }
        }
        public double UniformityBrightfield
        {
            get => _uniformityBrightfield;
            set
            {
                SetProperty(ref _uniformityBrightfield, value);
                UpdateDataTable();
            }
        }
        public double UniformityGreenFluoro
        {
            get => _uniformityGreenFluoro;
            set
            {
                SetProperty(ref _uniformityGreenFluoro, value);
                UpdateDataTable();
            }
        }
        public double UniformityRedFluoro
        {
            get => _uniformityRedFluoro;
            set
            {
                SetProperty(ref _uniformityRedFluoro, value);
                UpdateDataTable();
            }
        }

        public double SensitivityBrightfield
        {
            get => _sensitivityBrightfield;
            set
            {
                SetProperty(ref _sensitivityBrightfield, value);
                UpdateDataTable();
            }
        }
        public double SensitivityGreenFluoro
        {
            get => _sensitivityGreenFluoro;
            set
            {
                SetProperty(ref _sensitivityGreenFluoro, value);
                UpdateDataTable();
            }
        }
        public double SensitivityRedFluoro
        {
            get => _sensitivityRedFluoro;
            set
            {
                SetProperty(ref _sensitivityRedFluoro, value);
                UpdateDataTable();
            }
        }
        public double AverageBrightnessBrightfield
        {
            get => _averageBrightnessBrightfield;
            set
            {
                SetProperty(ref _averageBrightnessBrightfield, value);
                UpdateDataTable();
            }
        }
        public double AverageBrightnessGreenFluoro
        {
            get => _averageBrightnessGreenFluoro;
            set
            {
                SetProperty(ref _averageBrightnessGreenFluoro, value);
                UpdateDataTable();
            }
        }
        public double AverageBrightnessRedFluoro
        {
            get => _averageBrightnessRedFluoro;
            set
            {
                SetProperty(ref _averageBrightnessRedFluoro, value);
                UpdateDataTable();
            }
        }
        
        public bool FlatFieldSavedBrightfield
        {
            get => _flatfieldSavedBrightfield;
            set
            {
                SetProperty(ref _flatfieldSavedBrightfield, value);
                UpdateDataTable();
            }
        }
        public bool FlatFieldSavedGreenFluoro
        {
            get => _flatfieldSavedGreenFluoro;
            set
            {
                SetProperty(ref _flatfieldSavedGreenFluoro, value);
                UpdateDataTable();
            }
        }
        public bool FlatFieldSavedRedFluoro
        {
            get => _flatfieldSavedRedFluoro;
            set
            {
                SetProperty(ref _flatfieldSavedRedFluoro, value);
                UpdateDataTable();
            }
        }

        /// <summary>
        /// Holds the rows for the most recent measurement of the selected light. UpdateDataTable
        /// clears and refills this same instance rather than replacing it, so bound views keep
        /// watching one collection.
        /// </summary>
        private ObservableCollection<ParameterModel> _datatable = new ObservableCollection<ParameterModel>();
        public ObservableCollection<ParameterModel> Datatable
        {
            get => _datatable;
            set
            {
                SetProperty(ref _datatable, value);
                RaisePropertyChanged(nameof(Datatable));
            }
        }

        /// <summary>
        /// Holds the rows stored in the instrument configuration for the selected light.
        /// UpdateSavedDataTable clears and refills it in place.
        /// </summary>
        private ObservableCollection<ParameterModel> _dataTableSaved = new ObservableCollection<ParameterModel>();
        public ObservableCollection<ParameterModel> DataTableSaved
        {
            get => _dataTableSaved;
            set
            {
                SetProperty(ref _dataTableSaved, value);
                RaisePropertyChanged(nameof(DataTableSaved));
            }
        }

        private bool _isTestEnabled = true;
        public bool IsTestEnabled
        {
            // The getter also requires IsSystemInitOK, so the test command, which observes this
            // property, stays disabled until initialisation succeeds, whatever the field holds.
            get => _isTestEnabled && IsSystemInitOK;
            set
            {
                SetProperty(ref _isTestEnabled, value);
                // SetProperty raises a notification only when the value changes. This extra raise
                // forces the command to re-query even when the field is unchanged, which matters
                // because the getter also depends on IsSystemInitOK.
                RaisePropertyChanged(nameof(IsTestEnabled));
            }
        }

        private string _testButtonText = "Test";
        public string TestButtonText
        {
            get => _testButtonText;
            set
            {
                SetProperty(ref _testButtonText, value);
            }
        }

        private string _autoButtonText = "Auto";
        public string AutoButtonText
        {
            get => _autoButtonText;
            set
            {
                SetProperty(ref _autoButtonText, value);
            }
        }
        private string _SaveButtonLabel = "Save";
        public string SaveButtonLabel
        {
            get {return _SaveButtonLabel;}
            set { SetProperty(ref _SaveButtonLabel, value);}
        }

        public IlluminationBrightnessViewModel.SelectedLight CurrentLight
        {
            get => _currentLight;
            set => SetProperty(ref _currentLight, value);
        }

        /// <summary>
        /// Member names must match the light names exactly, because values are produced by
        /// Enum.Parse on Light.Name. Off is handled by name in OnLightCommand before any parsing.
        /// </summary>
        public enum SelectedLight
        {
            Off = 0,
            Green = 1,
            Blue = 2,
            Yellow = 3
        }

        /// <summary>
        /// Default exposure per light name, filled by UpdateParameters. Reading a key before that
        /// has run throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, double> _configExpValue = new Dictionary<string, double>();

        /// <summary>
        /// Sets up the commands and subscribes to the five reply events from the instrument side.
        /// Destroy removes the same subscriptions.
        /// </summary>
        public IlluminationBrightnessViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
        {
            _dialogService = dialogService;
            this.Title = "Optical Illumination and Detection Uniformity";
            LCLog.Debug("IlluminationBrightnessViewModel created");
            _regionManager = regionManager;
            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();
            
            // InitSystemCommand follows EnableSystemInit. LightCommand can only run after a
            // successful init, and the test command follows IsTestEnabled.
            this.InitSystemCommand = new DelegateCommand(OnInitSystem, CanInitSystem).ObservesCanExecute(() => EnableSystemInit);
            this.ResetZoomCommand = new DelegateCommand(OnInitResetZoom);
            this.LightCommand = new DelegateCommand<string>(OnLightCommand).ObservesCanExecute(() => IsSystemInitOK);
            this.CalculateUniformityCommand = new DelegateCommand(OnCalculateUniformity).ObservesCanExecute(() => IsTestEnabled);

            // Prism delivers these events on the publisher's thread by default, so every handler
            // that touches bound state first marshals its work to the UI dispatcher.
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Subscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<CameraGetDataReturnEvent>().Subscribe(OnGetCameraDataReturn);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<UniformityMetricsReturnEvent>().Subscribe(this.OnUniformityReturn);
            EventAggregator.GetEvent<SaveFlatFieldReturnEvent>().Subscribe(OnSaveFlatFieldReturn);
        }

        /// <summary>
        /// Each Unsubscribe must mirror a Subscribe in the constructor; a handler left subscribed
        /// would keep this instance reachable and reacting after the page is destroyed.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Unsubscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<CameraGetDataReturnEvent>().Unsubscribe(OnGetCameraDataReturn);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<UniformityMetricsReturnEvent>().Unsubscribe(this.OnUniformityReturn);
            EventAggregator.GetEvent<SaveFlatFieldReturnEvent>().Unsubscribe(OnSaveFlatFieldReturn);
        }

        /// <summary>
        /// Builds the brightfield display rows. Each metric row is blank, with an empty status,
        /// unless AverageIntensity is above zero. Each status comes from EvaluateAll, looked up by
        /// metric key, and a missing key also gives an empty status. The capture-time row appears
        /// only when a time is supplied, which happens on the saved-data path.
        /// </summary>
        private List<ParameterModel> GetBrightfieldDisplayData(Uniformity uniformity, bool flatFieldSavedBrightfield, DateTimeOffset? capturetime = null)
        {
            List<ParameterModel> datatable = new List<ParameterModel>();
            bool valid_data = (uniformity.AverageIntensity > 0);
            // The result object is created only to evaluate the metrics, so username and notes are
            // null and it is not recorded anywhere.
            IDictionary<string, EvalResult> results = new BaseBrightnessUniformityTestResults(SolmetoCalTestType.BrightfieldOpticalBrightnessUniformity, SessionInsData?.InstrumentProductInfo?.InstrumentSN, SessionInsData?.InstrumentProductInfo?.InstrumentName, SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, SessionInsData?.InstrumentProductInfo?.SoftwareVersion, null, null, new OpticalUniformityData(uniformity)).EvaluateAll();
            // The ratio is shown as a percentage with no decimals, for example a MinMaxRatio of
            // 0.873 becomes 87.3 and is shown as "87 %".
            datatable.Add(new ParameterModel("Uniformity Brightfield", "TextBox", valid_data ? $"{uniformity.MinMaxRatio * 100:N0} %" : "", "Uniformity", true, results.ContainsKey("MinMaxRatio") && valid_data ? results["MinMaxRatio"].GetEnumDesc() : ""));
            datatable.Add(new ParameterModel("Sensitivity Brightfield", "TextBox", valid_data ? uniformity.Sensitivity.ToString("N2") : "", "Sensitivity (Intensity / us)", true, results.ContainsKey("Sensitivity") && valid_data ? results["Sensitivity"].GetEnumDesc() : ""));
            datatable.Add(new ParameterModel("Average Brightness Brightfield", "TextBox", valid_data ? uniformity.AverageIntensity.ToString("0") : "", "Average Intensity", true, results.ContainsKey("AverageIntensity") && valid_data ? results["AverageIntensity"].GetEnumDesc() : ""));
            datatable.Add(new ParameterModel("Max Brightfield Pos X", "TextBox", valid_data ? uniformity.MaxPos.X.ToString("0") : "", "Max Position X", true, results.ContainsKey("MaxPosX") && valid_data ? results["MaxPosX"].GetEnumDesc() : ""));
            datatable.Add(new ParameterModel("Max Brightfield Pos Y", "TextBox", valid_data ? uniformity.MaxPos.Y.ToString("0") : "", "Max Position Y", true, results.ContainsKey("MaxPosY") && valid_data ? results["MaxPosY"].GetEnumDesc() : ""));
            // This row reflects the flag argument rather than the measurement, and its fifth
            // argument is false, unlike the metric rows.
            datatable.Add(new ParameterModel("FlatField Image", "TextBox", flatFieldSavedBrightfield ? "Defined" : "", "FlatField", false));
            if (capturetime.HasValue) 
            { 
                var ds = capturetime.Value;
                // Formats the time with the shared display format, then appends the location text
                // from DateTimeUtilities.ToLocation in parentheses.
                var ds_str = ds.ToString(Constants.SolmetoCalDateTimeFormat) + " (" + DateTimeUtilities.ToLocation(ds) + ")";
                datatable.Add(new ParameterModel("Capture time", "TextBox", ds_str, "Capture Time", false, null)); 
            }
            return datatable; 
        }
        /// <summary>
        /// Same row layout as the brightfield builder; only the test type and the row labels
        /// differ, so changes to one builder usually belong in all three.
        /// </summary>
        private List<ParameterModel> GetGreenDisplayData(Uniformity uniformity, bool flatFieldSavedGreenFluoro, DateTimeOffset? capturetime = null)
        {
            List<ParameterModel> datatable = new List<ParameterModel>();
            bool valid_data = (uniformity.AverageIntensity > 0);
            IDictionary<string, EvalResult> results = new BaseBrightnessUniformityTestResults(SolmetoCalTestType.GreenFluorescenceOpticalBrightnessUniformity, SessionInsData?.InstrumentProductInfo?.InstrumentSN, SessionInsData?.InstrumentProductInfo?.InstrumentName, SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, SessionInsData?.InstrumentProductInfo?.SoftwareVersion, null, null, new OpticalUniformityData(uniformity)).EvaluateAll();
            datatable.Add(new ParameterModel("Uniformity Green Fluoro", "TextBox", valid_data ? $"{uniformity.MinMaxRatio * 100:N0} %" : "", "Uniformity", true, results.ContainsKey("MinMaxRatio") && valid_data ? results["MinMaxRatio"].GetEnumDesc() : ""));
            datatable.Add(new ParameterModel("Sensitivity Green Fluoro", "TextBox", valid_data ? uniformity.Sensitivity.ToString("N2") : "", "Sensitivity (Intensity / us)", true, results.ContainsKey("Sensitivity") && valid_data ? results["Sensitivity"].GetEnumDesc() : ""));
            datatable.Add(new ParameterModel("Average Brightness Green Fluoro", "TextBox", valid_data ? uniformity.AverageIntensity.ToString("0") : "", "Average Intensity", true, results.ContainsKey("AverageIntensity") && valid_data ? results["AverageIntensity"].GetEnumDesc() : ""));
            datatable.Add(new ParameterModel("Max Green Fluoro Pos X", "TextBox", valid_data ? uniformity.MaxPos.X.ToString("0") : "", "Max Position X", true, results.ContainsKey("MaxPosX") && valid_data ? results["MaxPosX"].GetEnumDesc() : ""));
            datatable.Add(new ParameterModel("Max Green Fluoro Pos Y", "TextBox", valid_data ? uniformity.MaxPos.Y.ToString("0") : "", "Max Position Y", true, results.ContainsKey("MaxPosY") && valid_data ? results["MaxPosY"].GetEnumDesc() : ""));
            datatable.Add(new ParameterModel("FlatField Image", "TextBox", flatFieldSavedGreenFluoro ? "Defined" : "", "FlatField", false));
            if (capturetime.HasValue) 
            { 
                var ds = capturetime.Value;
                var ds_str = ds.ToString(Constants.SolmetoCalDateTimeFormat) + " (" + DateTimeUtilities.ToLocation(ds) + ")";
                datatable.Add(new ParameterModel("Capture time", "TextBox", ds_str, "Capture Time", false, null)); 
            }
            return datatable;
        }
        /// <summary>
        /// Red-fluorescence counterpart of the two builders above, evaluated against the
        /// red-fluorescence test type.
        /// </summary>
        private List<ParameterModel> GetRedDisplayData(Uniformity uniformity, bool flatFieldSavedRedFluoro, DateTimeOffset? capturetime = null)
        {
            List<ParameterModel> datatable = new List<ParameterModel>();
            bool valid_data = (uniformity.AverageIntensity > 0);
            IDictionary<string, EvalResult> results = new BaseBrightnessUniformityTestResults(SolmetoCalTestType.RedFluorescenceOpticalBrightnessUniformity, SessionInsData?.InstrumentProductInfo?.InstrumentSN, SessionInsData?.InstrumentProductInfo?.InstrumentName, SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, SessionInsData?.InstrumentProductInfo?.SoftwareVersion, null, null, new OpticalUniformityData(uniformity)).EvaluateAll();
            datatable.Add(new ParameterModel("Uniformity Red Fluoro", "TextBox", valid_data ? $"{uniformity.MinMaxRatio * 100:N0} %" : "", "Uniformity", true, results.ContainsKey("MinMaxRatio") && valid_data ? results["MinMaxRatio"].GetEnumDesc() : ""));
            datatable.Add(new ParameterModel("Sensitivity Red Fluoro", "TextBox", valid_data ? uniformity.Sensitivity.ToString("N2") : "", "Sensitivity (Intensity / us)", true, results.ContainsKey("Sensitivity") && valid_data ? results["Sensitivity"].GetEnumDesc() : ""));
            datatable.Add(new ParameterModel("Average Brightness Red Fluoro", "TextBox", valid_data ? uniformity.AverageIntensity.ToString("0") : "", "Average Intensity", true, results.ContainsKey("AverageIntensity") && valid_data ? results["AverageIntensity"].GetEnumDesc() : ""));
            datatable.Add(new ParameterModel("Max Red Fluoro Pos X", "TextBox", valid_data ? uniformity.MaxPos.X.ToString("0") : "", "Max Position X", true, results.ContainsKey("MaxPosX") && valid_data ? results["MaxPosX"].GetEnumDesc() : ""));
            datatable.Add(new ParameterModel("Max Red Fluoro Pos Y", "TextBox", valid_data ? uniformity.MaxPos.Y.ToString("0") : "", "Max Position Y", true, results.ContainsKey("MaxPosY") && valid_data ? results["MaxPosY"].GetEnumDesc() : ""));
            datatable.Add(new ParameterModel("FlatField Image", "TextBox", flatFieldSavedRedFluoro ? "Defined" : "", "FlatField", false));
            if (capturetime.HasValue) 
            { 
                var ds = capturetime.Value;
                var ds_str = ds.ToString(Constants.SolmetoCalDateTimeFormat) + " (" + DateTimeUtilities.ToLocation(ds) + ")";
                datatable.Add(new ParameterModel("Capture time", "TextBox", ds_str, "Capture Time", false, null)); 
            }
            return datatable; 
        }
        /// <summary>
        /// Rebuilds the live table from the per-channel properties of the selected light, using the
        /// current ExpValue as exposure. It clears first, so the table ends up empty when init has
        /// not succeeded or no light is selected.
        /// </summary>
        private void UpdateDataTable()
        {
            Datatable.Clear();
            if (!IsSystemInitOK || _selectedLight == null) 
                return;

            // For example, a light named "Blue" parses to SelectedLight.Blue and selects the
            // green-fluorescence fields. A name outside the enum makes Enum.Parse throw.
            SelectedLight SelectedLight = (SelectedLight)Enum.Parse(typeof(SelectedLight), _selectedLight.Name);
            switch (SelectedLight)
            {
                case SelectedLight.Green:
                    {
                        Uniformity uniformity = new Uniformity(ExpValue, UniformityBrightfield, SensitivityBrightfield, AverageBrightnessBrightfield, MaxBrightfieldPos);
                        Datatable.AddRange(GetBrightfieldDisplayData(uniformity, FlatFieldSavedBrightfield));
                        break;
                    }
                case SelectedLight.Blue:
                    {
                        Uniformity uniformity = new Uniformity(ExpValue, UniformityGreenFluoro, SensitivityGreenFluoro, AverageBrightnessGreenFluoro, MaxGreenFPos);
                        Datatable.AddRange(GetGreenDisplayData(uniformity, FlatFieldSavedGreenFluoro));
                        break;
                    }
                case SelectedLight.Yellow:
                    {
                        Uniformity uniformity = new Uniformity(ExpValue, UniformityRedFluoro, SensitivityRedFluoro, AverageBrightnessRedFluoro, MaxRedFPos);
                        Datatable.AddRange(GetRedDisplayData(uniformity, FlatFieldSavedRedFluoro));
                        break;
                    }
            }
        }

        /// <summary>
        /// The same init event carries other calibration types, and only Brightness replies are
        /// handled here. A failed init leaves the tables untouched, while success loads parameters
        /// and refreshes the page on the UI thread.
        /// </summary>
        private void OnSystemInitReturn((bool isSuccess, CalibrateType calType, ScanPoint4D scanPoint) data)
        {
            if (data.calType == CalibrateType.Brightness)
            {
                IsSystemInitOK = data.isSuccess;
                IsLiveImage = false;
                IsFocusSliderEnabled = IsSystemInitOK;
                SessionInsData.CalibrationText += $"OnSystemInitReturn: IsSystemInitOK=> {IsSystemInitOK}, calType=> {data.calType}\n";
                
                // BeginInvoke queues the work without waiting. Both actions use Render priority,
                // so IsTestEnabled is updated before the refresh below runs.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    IsTestEnabled = IsSystemInitOK;
                }), DispatcherPriority.Render);
                
                if (IsSystemInitOK)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        UpdateInstrumentData();
                        // UpdateParameters must run before the table refreshes, because the
                        // saved-table fallback reads _configExpValue.
                        UpdateParameters();
                        this.FocusValue = data.scanPoint.Focus;
                        UpdateDataTable();
                        UpdateSavedDataTable(SessionInsData.InstrumentConfiguration);
                    }), DispatcherPriority.Render);
                }
            }
        }

        /// <summary>
        /// Only requests initialisation; the outcome arrives later through
        /// CalSystemInitReturnEvent. Any exception is logged and nothing else changes.
        /// </summary>
        protected override void OnInitSystem()
        {
            try
            {
                if (SessionInsData == null || SessionInsData.IsConnected == false)
                {
                    ToastNotifications.ShowWarningToast("Please Connect instrument first.");
                    return;
                }

                LCLog.Debug("OnInitSystem");
                SessionInsData.CalibrationText += "Init System.\n";
                _calibrationManager.OnInitCalSystem(CalibrateType.Brightness);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnInitSystem error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Loads this page's stored parameters. Values are parsed with the invariant culture, so
        /// "0.5" reads the same on any OS locale. An empty dictionary leaves all limits and
        /// exposures unchanged, and any missing key throws KeyNotFoundException.
        /// </summary>
        private void UpdateParameters()
        {
            var dictP = _calibrationManager.LoadPageParameters("IlluminationBrightnessGeneral");
            if (dictP.Count() > 0)
            {
                MinExpValue = double.Parse(dictP["exposureMin"], System.Globalization.CultureInfo.InvariantCulture);
                MaxExpValue = double.Parse(dictP["exposureMax"], System.Globalization.CultureInfo.InvariantCulture);
                // The light-name keys here are the same names used by LightCommand and
                // SelectedLight, which ties each light to its channel's exposure setting.
                _configExpValue["Green"] = double.Parse(dictP["exposureBrightfield"], System.Globalization.CultureInfo.InvariantCulture);
                _configExpValue["Blue"] = double.Parse(dictP["exposureGreenFluoro"], System.Globalization.CultureInfo.InvariantCulture);
                _configExpValue["Yellow"] = double.Parse(dictP["exposureRedFluoro"], System.Globalization.CultureInfo.InvariantCulture);

                if (SessionInsData != null)
                {
                    // Focus limits come from the instrument configuration and are only set when a
                    // session exists, while the default focus is read from the page parameters in
                    // either case.
                    MinFocusValue = SessionInsData.InstrumentConfiguration.Focus.LowerLimit;
                    MaxFocusValue = SessionInsData.InstrumentConfiguration.Focus.UpperLimit;
                }
                _defaultFocusValue = double.Parse(dictP["defaultFocus"], System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Left empty, so the home-all action does nothing on this page.
        /// </summary>
        protected override void OnHomeAll()
        {
        }

        /// <summary>
        /// Live imaging needs a chosen light, and without one the user only gets a warning.
        /// </summary>
        protected override void OnLiveImage()
        {
            if (_selectedLight != null)
                OnLiveImage(_selectedLight);
            else
                ToastNotifications.ShowWarningToast("Select a LED before Live Image");
        }

        /// <summary>
        /// Always switches the current light off first, so at most one light is lit. For "Off" it
        /// returns straight away, leaving _selectedLight and both tables as they were.
        /// </summary>
        private void OnLightCommand(string lightName)
        {
            try
            {
                TurnOffLight();
                if (lightName == "Off")
                    return;

                // A name missing from _configExpValue, for example before parameters have loaded,
                // throws here; the catch below logs it and the light stays off.
                ExpValue = _configExpValue[lightName];
                _selectedLight = SessionInsData.InstrumentConfiguration.LightSource.GetLightByName(lightName);

                UpdateDataTable();
                UpdateSavedDataTable(SessionInsData.InstrumentConfiguration);

                // The new light is switched on only while live imaging runs; otherwise choosing a
                // light only changes the selection, exposure and tables.
                if (IsLiveImage)
                    TurnOnLight(_selectedLight);
            }
            catch (Exception ex)
            {
                LCLog.Error("Error Turning on Light: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Checks the preconditions, then sends a CalUniformity request to the instrument. The
        /// reply arrives through UniformityMetricsReturnEvent and is handled by OnUniformityReturn,
        /// which restores the button.
        /// </summary>
        private void OnCalculateUniformity()
        {
            if (_selectedLight == null)
            {
                ToastNotifications.ShowWarningToast("Select a LED before starting test");
                return;
            }

            // While live imaging is on, the live-image handler is called and the calling thread
            // then sleeps 100 ms before the request is built.
            if (IsLiveImage)
            {
                OnLiveImage();
                Thread.Sleep(100);
            }

            // CurrentLight is read again in OnUniformityReturn's failure path to choose which test
            // the failure is recorded under.
            CurrentLight = (SelectedLight)Enum.Parse(typeof(SelectedLight), _selectedLight.Name);

            // Brightfield ("Green") needs no extra checks. Both fluorescence lights need the
            // optical calibration core installed and a fully calibrated system; if either is
            // missing, a dialog is shown and no request is sent.
            switch (CurrentLight)
            {
                case SelectedLight.Green:
                    { IsTestEnabled = false; break; }
                case SelectedLight.Blue:
                case SelectedLight.Yellow:
                    {
                        if (!SessionInsData.InstrumentConfiguration.MgCore.InstalledCoreConfig.IsOpticalCalibrationCoreType())
                        {
                            _dialogService.ShowOkDialog("The Calibration Core and System Origin jig must be used to perform this test.",
                                                         "Calculate Uniformity", MessageBoxImage.Error);
                            return;
                        }
                        if (!SessionInsData.InstrumentConfiguration.IsSystemCalibrated)
                        {
                            _dialogService.ShowOkDialog("The system must be fully calibrated before using the System Origin jig.\n" +
                                                        "Check that all calibrations have been completed and saved before proceeding.",
                                                         "Calculate Uniformity");
                            return;
                        }
                        _usingOriginJig = true;
                        break;
                    }
            }

            try
            {
                // The button shows progress and is disabled until OnUniformityReturn or the catch
                // below re-enables it.
                TestButtonText = "Calculating...";
                IsTestEnabled = false;
                CommandMessage msg = new CommandMessage(CommandType.CalUniformity);
                Light light = SessionInsData.InstrumentConfiguration.LightSource.GetLightByName(_selectedLight.Name);
                // The light goes as JSON, and both flags go as bool.ToString text ("True" or
                // "False").
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.LightName], light.ToJson());
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.UsingOriginJig], _usingOriginJig.ToString());
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CheckInstrumentOrigin], _checkInstrumentOrigin.ToString());
                msg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(msg);
            }
            catch (Exception ex)
            {
                ToastNotifications.ShowErrorToast("Calculate Uniformity: Unexpected Error Calculating Brightness Values: " + ex.Message);
                LCLog.Error("Error Testing LED Brightness: " + ex.Message, ex);
                TestButtonText = "Test";
                IsTestEnabled = true;
            }
        }

        /// <summary>
        /// Handles the measurement reply on the UI thread. A null payload means the calculation
        /// failed: after the user gives a name, an entry without data is recorded. Otherwise the
        /// metrics are stored by light name, the user is asked whether to save, and confirmation
        /// records the result and starts the flat-field save.
        /// </summary>
        private void OnUniformityReturn(OpticalUniformityData ou_data)
        {
            Application.Current.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                TestButtonText = "Test";
                IsTestEnabled = true;
                TurnOffLight();

                if (ou_data == null)
                {
                    // If the user dismisses the popup, nothing is recorded for the failed run.
                    if (!TryGetUsernameFromPopup(out var username, out var notes, "Optical uniformity calculation failed.", "Calculate Uniformity")) return;

                    CurrentLight = (SelectedLight)Enum.Parse(typeof(SelectedLight), _selectedLight.Name);
                    // Starts at the brightfield test, so brightfield remains the fallback if the
                    // switch matches no case.
                    var test = SolmetoCalTestType.BrightfieldOpticalBrightnessUniformity;
                    switch (CurrentLight)
                    {
                        case SelectedLight.Green:
                            test = SolmetoCalTestType.BrightfieldOpticalBrightnessUniformity;
                            break;
                        case SelectedLight.Blue:
                            test = SolmetoCalTestType.GreenFluorescenceOpticalBrightnessUniformity;
                            break;
                        case SelectedLight.Yellow:
                            test = SolmetoCalTestType.RedFluorescenceOpticalBrightnessUniformity;
                            break;
                    }

                    // Records the failure with only instrument details, user and notes; no
                    // uniformity data is passed.
                    SolmetoCalResults.AddOrUpdate(new BaseBrightnessUniformityTestResults(test, SessionInsData?.InstrumentProductInfo?.InstrumentSN, SessionInsData?.InstrumentProductInfo?.InstrumentName, SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, SessionInsData?.InstrumentProductInfo?.SoftwareVersion, username, notes));
                    return;
                }

                try
                {
                    Uniformity uniformity = ou_data.OpticalUniformity;
                    SolmetoCalTestType TestType = default(SolmetoCalTestType);
                    // The channel is chosen from the light name in the reply, not from
                    // _selectedLight. An unrecognised name leaves TestType at its default value
                    // and updates no channel fields.
                    switch (ou_data.LightName)
                    {
                        case "Green":
                            {
                                MaxBrightfieldPos = uniformity.MaxPos;
                                SensitivityBrightfield = uniformity.Sensitivity;
                                UniformityBrightfield = uniformity.MinMaxRatio;
                                AverageBrightnessBrightfield = uniformity.AverageIntensity;
                                TestType = SolmetoCalTestType.BrightfieldOpticalBrightnessUniformity;
                            }
                            break;
                        case "Blue":
                            {
                                MaxGreenFPos = uniformity.MaxPos;
                                SensitivityGreenFluoro = uniformity.Sensitivity;
                                UniformityGreenFluoro = uniformity.MinMaxRatio;
                                AverageBrightnessGreenFluoro = uniformity.AverageIntensity;
                                TestType = SolmetoCalTestType.GreenFluorescenceOpticalBrightnessUniformity;

                                // After a fluorescence result taken with the origin jig, later
                                // requests ask the instrument to skip its origin check. Because
                                // the field is static, this also applies to other instances.
                                if (_usingOriginJig)
                                    _checkInstrumentOrigin = false;

                                break;
                            }
                        case "Yellow":
                            {
                                MaxRedFPos = uniformity.MaxPos;
                                SensitivityRedFluoro = uniformity.Sensitivity;
                                UniformityRedFluoro = uniformity.MinMaxRatio;
                                AverageBrightnessRedFluoro = uniformity.AverageIntensity;
                                TestType = SolmetoCalTestType.RedFluorescenceOpticalBrightnessUniformity;

                                if (_usingOriginJig)
                                    _checkInstrumentOrigin = false;

                                break;
                            }
                    }
                    // The page adopts the focus and exposure the instrument actually used for this
                    // measurement.
                    FocusValue = ou_data.Focus;
                    this.ExpValue = ou_data.ExposureTime;

                    // Username and notes start empty and are filled in only after the user
                    // confirms the popup.
                    BaseBrightnessUniformityTestResults newResults = new BaseBrightnessUniformityTestResults(TestType, SessionInsData?.InstrumentProductInfo?.InstrumentSN, SessionInsData?.InstrumentProductInfo?.InstrumentName, SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, SessionInsData?.InstrumentProductInfo?.SoftwareVersion, "", "", ou_data);

                    // The message shows the overall evaluation, and the final argument is true
                    // only when that evaluation is Pass.
                    bool go = TryGetUsernameFromPopup(
                        out var username1, 
                        out var notes1, 
                        $"Optical uniformity calculation for {LightNameToChannelName(ou_data.LightName)} is completed. Save result?\nValues are within tolerance = {newResults.Evaluate()}",
                        null,
                        false,
                        false,
                        newResults.Evaluate() == EvalResult.Pass
                        );
                    if (!go) return;

                    newResults.Username = username1;
                    newResults.Notes = notes1;
                    // The result is recorded together with the session's current image.
                    SolmetoCalResults.AddOrUpdate(newResults, SessionInsData.CurrentLxImage);

                    // SendSaveFlatfield looks up the light from _selectedLight, so the flat field
                    // is saved for whichever light is selected when this line runs.
                    SendSaveFlatfield();

                    ToastNotifications.ShowInfoToast("Saving Optical uniformity and flatfield calculation for " + LightNameToChannelName(ou_data.LightName) + " to history and instrument " + (SessionInsData.InstrumentProductInfo.InstrumentName) + " ...");
                }
                catch (Exception ex)
                {
                    ToastNotifications.ShowErrorToast("Unexpected Error Calculating Brightness Values");
                    LCLog.Error("Error Testing LED Brightness: " + ex.Message, ex);
                }
            }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Sends the active image to the instrument to be saved as the flat field of the selected
        /// light. The pixel array goes as byte[] for 1-byte pixels or ushort[] for 2-byte pixels;
        /// any other depth sends only the image metadata. Test stays disabled until
        /// OnSaveFlatFieldReturn.
        /// </summary>
        private void SendSaveFlatfield()
        {
            SaveButtonLabel = "Saving";
            IsTestEnabled = false;
            try
            {
                CommandMessage msg = new CommandMessage(CommandType.SaveFlatfield);
                Light light = SessionInsData.InstrumentConfiguration.LightSource.GetLightByName(_selectedLight.Name);
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.LightName], light.ToJson());
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CurrentImage], this.ActiveLxImage.ToJson());
                // Each cast throws InvalidCastException if ImageData is not that array type; the
                // catch below reports it.
                if (ActiveLxImage.PixelByteDepth == 1)
                    msg.CommandParamsByte.Add(ApiConstants.apiKeys[ParamsId.ImageByteData], (byte[])ActiveLxImage.ImageData);
                else if (ActiveLxImage.PixelByteDepth == 2)
                    msg.CommandParamsUshort.Add(ApiConstants.apiKeys[ParamsId.ImageByteData], (ushort[])ActiveLxImage.ImageData);
                msg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(msg);
            }
            catch (Exception ex)
            {
                ToastNotifications.ShowErrorToast("Save Flatfield: unexpected Error " + ex.Message);
                LCLog.Error("Error Save Flatfield: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Handles the save reply on the UI thread. A null payload means the save failed. Otherwise
        /// the correction is matched to a channel by imaging-mode name, stored in the instrument
        /// configuration, and its uniformity is copied into that channel's properties, which
        /// rebuilds the live table.
        /// </summary>
        private void OnSaveFlatFieldReturn(ImageCorrectionComponent flatfield)
        {
            Application.Current.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                SaveButtonLabel = "Save";
                IsTestEnabled = true;
                if (flatfield == null)
                {
                    ToastNotifications.ShowErrorToast("Flatfield could not be saved due to error.");
                    return;
                }

                var uniformity = flatfield.ComponentUniformity;
                var imaging = SessionInsData.InstrumentConfiguration.Imaging;
                // Matched by name: BrightField goes to the brightfield fields, Fluorescence1 to
                // green fluorescence and Fluorescence2 to red fluorescence. A name matching none
                // still refreshes the saved table and shows the success toast.
                if (flatfield.ImagingModeName == imaging.BrightField.Name)
                {
                    // A missing Correction container is created first, so the assignment below
                    // cannot dereference null.
                    if (imaging.BrightField.Correction == null)
                    {
                        imaging.BrightField.Correction = new ImageCorrection();
                    }
                    imaging.BrightField.Correction.FlatFieldCorrection = flatfield;
                    MaxBrightfieldPos = uniformity.MaxPos;
                    SensitivityBrightfield = uniformity.Sensitivity;
                    UniformityBrightfield = uniformity.MinMaxRatio;
                    AverageBrightnessBrightfield = uniformity.AverageIntensity;
                    FlatFieldSavedBrightfield = true;
                }
                else if (flatfield.ImagingModeName == imaging.Fluorescence1.Name)
                {
                    if (imaging.Fluorescence1.Correction == null)
                    {
                        imaging.Fluorescence1.Correction = new ImageCorrection();
                    }
                    imaging.Fluorescence1.Correction.FlatFieldCorrection = flatfield;
                    MaxGreenFPos = uniformity.MaxPos;
                    SensitivityGreenFluoro = uniformity.Sensitivity;
                    UniformityGreenFluoro = uniformity.MinMaxRatio;
                    AverageBrightnessGreenFluoro = uniformity.AverageIntensity;
                    FlatFieldSavedGreenFluoro = true;
                }
                else if (flatfield.ImagingModeName == imaging.Fluorescence2.Name)
                {
                    if (imaging.Fluorescence2.Correction == null)
                    {
                        imaging.Fluorescence2.Correction = new ImageCorrection();
                    }
                    imaging.Fluorescence2.Correction.FlatFieldCorrection = flatfield;
                    MaxRedFPos = uniformity.MaxPos;
                    SensitivityRedFluoro = uniformity.Sensitivity;
                    UniformityRedFluoro = uniformity.MinMaxRatio;
                    AverageBrightnessRedFluoro = uniformity.AverageIntensity;
                    FlatFieldSavedRedFluoro = true;
                }
                UpdateSavedDataTable(SessionInsData.InstrumentConfiguration);
                ToastNotifications.ShowInfoToast($"Flat Field and Uniformity data for {flatfield.ImagingModeName} is successfully saved.");
            }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Maps a channel to its light name, for example RedFluorescence gives "Yellow". Null,
        /// brightfield and any other channel all give "Green".
        /// </summary>
        private string ChannelNameToLightName(ImagingModeName? channel_name)
        {
            string light_name = "Green";
            if (channel_name == ImagingModeName.GreenFluorescence)
            {
                light_name = "Blue";
            }
            else if (channel_name == ImagingModeName.RedFluorescence)
            {
                light_name = "Yellow";
            }
            return light_name;
        }

        /// <summary>
        /// Used in user messages. For example, "Yellow" gives "RedFluorescence", and any unknown
        /// name falls back to "Brightfield".
        /// </summary>
        private string LightNameToChannelName(string light_name)
        {
            string channel_name;
            switch (light_name)
            {
                case "Green":
                    channel_name = ImagingModeName.Brightfield.ToString();
                    break;
                case "Blue":
                    channel_name = ImagingModeName.GreenFluorescence.ToString();
                    break;
                case "Yellow":
                    channel_name = ImagingModeName.RedFluorescence.ToString();
                    break;
                default:
                    channel_name = ImagingModeName.Brightfield.ToString();
                    break;
            }
            return channel_name;
        }

        /// <summary>
        /// Left empty, so autofocus does nothing on this page.
        /// </summary>
        protected override void OnAutoFocus()
        {
        }

        /// <summary>
        /// Rebuilds the saved table from the correction stored in the configuration for the
        /// selected light. If none is stored, an empty Uniformity carrying only the configured
        /// exposure is shown instead. valid_data is passed as the flat-field flag, so "Defined"
        /// appears only when stored data exists.
        /// </summary>
        protected override void UpdateSavedDataTable(SystemConfig config)
        {
            DataTableSaved.Clear();
            if (!IsSystemInitOK || _selectedLight == null) return;

            SelectedLight SelectedLight = (SelectedLight)Enum.Parse(typeof(SelectedLight), _selectedLight.Name);
            bool valid_data = true;

            Uniformity uniformity;
            DateTimeOffset? capturetime = null;
            switch (SelectedLight)
            {
                case SelectedLight.Green:
                    {
                        uniformity = config.Imaging?.BrightField?.Correction?.FlatFieldCorrection?.ComponentUniformity;
                        capturetime = config.Imaging?.BrightField?.Correction?.FlatFieldCorrection?.CaptureTime;
                        if (uniformity == null)
                        {
                            uniformity = new Uniformity();
                            // Indexing by light name requires UpdateParameters to have filled
                            // _configExpValue already.
                            uniformity.ExposureTime = _configExpValue[_selectedLight.Name];
                            valid_data = false;
                            capturetime = null;
                        }
                        DataTableSaved.AddRange(GetBrightfieldDisplayData(uniformity, valid_data, capturetime));
                        break;
                    }
                case SelectedLight.Blue:
                    {
                        uniformity = config.Imaging?.Fluorescence1?.Correction?.FlatFieldCorrection?.ComponentUniformity;
                        capturetime = config.Imaging?.Fluorescence1?.Correction?.FlatFieldCorrection?.CaptureTime;
                        if (uniformity == null)
                        {
                            uniformity = new Uniformity();
                            uniformity.ExposureTime = _configExpValue[_selectedLight.Name];
                            valid_data = false;
                        }
                        DataTableSaved.AddRange(GetGreenDisplayData(uniformity, valid_data, capturetime));
                        break;
                    }
                case SelectedLight.Yellow:
                    {
                        uniformity = config.Imaging?.Fluorescence2?.Correction?.FlatFieldCorrection?.ComponentUniformity;
                        capturetime = config.Imaging?.Fluorescence2?.Correction?.FlatFieldCorrection?.CaptureTime;
                        if (uniformity == null)
                        {
                            uniformity = new Uniformity();
                            uniformity.ExposureTime = _configExpValue[_selectedLight.Name];
                            valid_data = false;
                        }
                        DataTableSaved.AddRange(GetRedDisplayData(uniformity, valid_data, capturetime));
                        break;
                    }
            }
            // The base implementation runs after this class has filled the table.
            base.UpdateSavedDataTable(config);
        }
    }
}
