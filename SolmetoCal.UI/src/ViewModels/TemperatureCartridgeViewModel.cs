/*
 * Drives calibration of a temperature cartridge's channel sensors and the recording of their
 * readings. InitSensors builds the cartridge from the "TemperatureSensors" page parameters and
 * creates the refresh timer. It also fills a DataTable with one row per expected temperature and
 * one column per sensor label. Adding, removing or clearing calibration points changes both the
 * cartridge and that table, then saves an editing file. CalibrateAllSensors checks every sensor's
 * pair count, calibrates, asks for a user, backs up and saves. Recording only works after a
 * successful init: timer ticks append chart points and CSV rows, and stopping writes a chart PNG
 * and closes the CSV.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using log4net;
using BrineTo.DataModel;
using BranoTro.CntControl;
using SolmetoCal.UI.Views;
using SolmetoCal.Controls;
using SolmetoCal.DataModel;
using SolmetoCal.UI.Extensions;
using SolmetoCal.Hardware;
using Unity;
using BranoTro.Common.UI;


namespace SolmetoCal.UI.ViewModels
{
    public class TemperatureCartridgeViewModel : BaseViewModel
    {
        /// <summary>
        /// Name of the primary-key column that holds the expected temperature, shared by table
        /// creation, row lookup and point removal.
        /// </summary>
        private string ExpectedTemperatureColumnLabel = "Expected (°C)";
        /// <summary>
        /// Source of the "TemperatureSensors" page parameters read by the four configuration
        /// helpers below.
        /// </summary>
        CalManager calManager = (CalManager)UnityIoC.AppContainer.Resolve(typeof(CalManager));
        private readonly IRegionManager _regionManager;
        private readonly IDialogService _dialogService;
        private readonly ILog LCLog = LogManager.GetLogger("UI");
        private CentralControl _centralController;
        /// <summary>
        /// Static, so it is shared by every instance; InitSensors creates it only on a successful
        /// init, and Destroy stops, disposes and clears it.
        /// </summary>
        private static Timer _refreshTimer;
       
        /// <summary>
        /// Starts as an empty cartridge so bindings have an object to read before InitSensors
        /// replaces it.
        /// </summary>
        private TemperatureCartridge _temperatureCartridge = new TemperatureCartridge();
        private TemperatureCartridge TemperatureCartridge
        {
            get
            {
                return _temperatureCartridge;
            }
            set
            {
                // Replacing the cartridge changes every value derived from it, so each dependent
                // property is announced again for the bindings to refresh.
                SetProperty(ref _temperatureCartridge, value);
                RaisePropertyChanged(nameof(TemperatureCartridge));
                RaisePropertyChanged(nameof(TemperatureCartridgeID));
                RaisePropertyChanged(nameof(TemperatureCartridgeSensors));
                RaisePropertyChanged(nameof(LastCalibratedStr));
                RaisePropertyChanged(nameof(UsernameStr));
                RaisePropertyChanged(nameof(InterfaceCardSN));
            }
        }

        /// <summary>
        /// Set when recording starts; it supplies both the chart title and the CSV file name.
        /// </summary>
        private DateTimeOffset _startingTime;
        /// <summary>
        /// Toggled by OnStartStopRecording; timer ticks record only while it is true, and Destroy
        /// finishes an open recording when it is set.
        /// </summary>
        private bool _recordData = false;
        /// <summary>
        /// Set through ChartLoadedCommand; SaveChartImage renders its LineChart, so the chart must
        /// have loaded before a recording is stopped.
        /// </summary>
        private TemperatureCartridgeView _temperatureCartridgeView;
        /// <summary>
        /// Holds the output folder, not the CSV path; the chart image is written into this folder.
        /// </summary>
        private string outputPath;
        /// <summary>
        /// Open from the start of a recording until FinishDataCollection closes it.
        /// </summary>
        private StreamWriter _streamWriter;
        /// <summary>
        /// Nominal elapsed seconds, advanced by LoggingInterval/1000 on each tick: with 5000 ms the
        /// rows read 5, 10, 15, because it is incremented before the first row is written.
        /// </summary>
        private double _runningTime = 0;

        public DelegateCommand InitCommand { get; set; }
        public DelegateCommand<TemperatureCartridgeView> ChartLoadedCommand { get; set; }
        public DelegateCommand StartStopRecordingCommand { get; set; }
        public DelegateCommand CalibrateSensorsCommand { get; set; }
        public DelegateCommand<IList> AddCalibrationPointCommand { get; set; }
        public DelegateCommand ClearCalibrationPointsCommand { get; set; }
        public DelegateCommand<IList> RemoveCalibrationPointCommand { get; set; }

        private string _recordLabel = "Start Recording";
        public string RecordLabel
        {
            get
            {
                return _recordLabel;
            }
            set
            {
                SetProperty(ref _recordLabel, value);
            }
        }

        /// <summary>
        /// Milliseconds. InitSensors overwrites it from configuration before creating the timer,
        /// and a later change affects only the elapsed-time step, not the timer period.
        /// </summary>
        public double LoggingInterval { get; set; } = 5000;

        private bool _isSensorInit;
        public bool IsSensorInit
        {
            get
            {
                return _isSensorInit;
            }
            set
            {
                SetProperty(ref _isSensorInit, value);
                RaisePropertyChanged(nameof(EnableInitButton));
            }
        }
        /// <summary>
        /// Inverse of IsSensorInit, announced from its setter so the init button disables once the
        /// sensors are up.
        /// </summary>
        public bool EnableInitButton
        {
            get
            {
                return !IsSensorInit;
            }
        }

        public string TemperatureCartridgeID
        {
            get
            {
                return TemperatureCartridge.ID;
            }
        }

        /// <summary>
        /// When the stored and connected card numbers match, shows the single number; otherwise
        /// shows "stored / connected", with "-" for an empty stored value, e.g. stored "" and
        /// connected "X" gives "- / X".
        /// </summary>
        public string InterfaceCardSN
        {
            get
            {
                if ((TemperatureCartridge != null) && (TemperatureCartridge.NICardSN == TemperatureCartridge.ConnectedNICardSN))
                {
                    return TemperatureCartridge.ConnectedNICardSN;
                }
                string niCardSN = TemperatureCartridge.NICardSN;
                if (String.IsNullOrEmpty(niCardSN))
                {
                    niCardSN = "-";
                }
                if (TemperatureCartridge != null)
                {
                    niCardSN += " / " + TemperatureCartridge.ConnectedNICardSN;
                }
                else
                {
                    niCardSN += " / -";
                }
                return niCardSN;
            }
        }

        public string LastCalibratedStr
        {
            get
            {
                return TemperatureCartridge.LastCalibratedStr;
            }
        }

        public string UsernameStr
        {
            get
            {
                return TemperatureCartridge.UsernameStr;
            }
        }

        /// <summary>
        /// Sensor labels in the order of ChannelSensors.
        /// </summary>
        public List<string> AllSensors
        {
            get
            {
                return TemperatureCartridge.ChannelSensors.Select(x => x.Label).ToList();
            }
        }
        private string _readingLabels;
        public string ReadingsLabel
        {
            get
            {
                return _readingLabels;
            }
            set
            {
                SetProperty(ref _readingLabels, value);
            }
        }
        private double _expectedTemp;
        public double ExpectedTemp
        {
            get
            {
                return _expectedTemp;
            }
            set
            {
                SetProperty(ref _expectedTemp, value);
            }
        }
        /// <summary>
        /// Builds a new collection on every read, so callers receive a snapshot rather than a
        /// shared instance.
        /// </summary>
        public ObservableCollection<ChannelSensor> TemperatureCartridgeSensors
        {
            get
            {
                return new ObservableCollection<ChannelSensor>(TemperatureCartridge?.ChannelSensors);
            }
        }

        /// <summary>
        /// Replaced on every init by CreateCalibrationDataTable, so its columns always match the
        /// current cartridge's sensors.
        /// </summary>
        private DataTable _calibrationPointsDT = new DataTable();
        public DataTable CalibrationPointsDT
        {
            get
            {
                return _calibrationPointsDT;
            }
            set
            {
                SetProperty(ref _calibrationPointsDT, value);
            }
        }

        /// <summary>
        /// Accumulates every chart point of the current recording; a new instance is created each
        /// time recording starts.
        /// </summary>
        private ObservableCollection<LineChartData> _sensorRecordingData = new ObservableCollection<LineChartData>();

        private ObservableCollection<LineChartData> _sensorChartData = new ObservableCollection<LineChartData>();
        public ObservableCollection<LineChartData> SensorChartData
        {
            get
            {
                return _sensorChartData;
            }
            set
            {
                // Assigning null first means the same collection instance, which OnTimedEvent
                // passes on every tick, still counts as a change, so the chart is notified to
                // redraw.
                SetProperty(ref _sensorChartData, null);
                SetProperty(ref _sensorChartData, value);
            }
        }
        
        private string _chartTitle = "Temperature Plot";
        public string ChartTitle
        {
            get
            {
                return _chartTitle;
            }
            set
            {
                SetProperty(ref _chartTitle, value);
            }
        }
        private string _chartYAxisLable = "";
        public string ChartYAxisLabel
        {
            get
            {
                return _chartYAxisLable;
            }
            set
            {
                SetProperty(ref _chartYAxisLable, value);
            }
        }
        /// <summary>
        /// Maps unit keys to axis titles; this view model only looks up "Temp".
        /// </summary>
        private static ReadOnlyDictionary<string, string> _yAxisLabels = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()
        {
            {"Volt", "Voltage (V)" },
            {"Temp", "Temperature (°C)" },
            {"RH", "Relative Humidity (%)" },
            {"Unitless", "Sensor Data" }
        });

        /// <summary>
        /// Hidden until InitSensors succeeds.
        /// </summary>
        System.Windows.Visibility _sensorVisible = System.Windows.Visibility.Hidden;
        public System.Windows.Visibility IsSensorVisible
        {
            get
            {
                return _sensorVisible;
            }
            set
            {
                SetProperty(ref _sensorVisible, value);
                RaisePropertyChanged(nameof(IsSensorVisible));
            }
        }

        /// <summary>
        /// FinishDataCollection forces this to true while exporting the chart image, then restores
        /// the user's choice.
        /// </summary>
        private bool _showLegendInPlot = true;
        public bool ShowLegendInPlot
        {
            get
            {
                return _showLegendInPlot;
            }
            set
            {
                SetProperty(ref _showLegendInPlot, value);
            }
        }

        /// <summary>
        /// Only wires commands and resolves services; no hardware is touched until InitCommand
        /// runs.
        /// </summary>
        public TemperatureCartridgeViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
        {
            Title = "Temperature Cartridge Calibration";
            _regionManager = regionManager;
            _dialogService = dialogService;

            _centralController = (CentralControl)UnityIoC.AppContainer.Resolve(typeof(CentralControl));

            InitCommand = new DelegateCommand(OnInit);
            ChartLoadedCommand = new DelegateCommand<TemperatureCartridgeView>(OnChartLoaded);
            StartStopRecordingCommand = new DelegateCommand(OnStartStopRecording);
            CalibrateSensorsCommand = new DelegateCommand(CalibrateAllSensors);
            
            AddCalibrationPointCommand = new DelegateCommand<IList>(AddCalPoint);

            ClearCalibrationPointsCommand = new DelegateCommand(ClearCalPoints);
            RemoveCalibrationPointCommand = new DelegateCommand<IList>(RemoveCalPoint);
        }

        /// <summary>
        /// Stops the shared timer first, finishes a recording still in progress so the chart image
        /// is written and the CSV closed, then closes the cartridge.
        /// </summary>
        public override void Destroy()
        {
            if (_refreshTimer != null)
            {
                _refreshTimer.Stop();
                _refreshTimer.Dispose();
                _refreshTimer = null;
            }
            if (_recordData)
            {
                FinishDataCollection();
            }
            TemperatureCartridge.Close();
            base.Destroy();
        }

        private void OnInit()
        {
            InitSensors();
        }
        /// <summary>
        /// Order matters: create the cartridge, build the calibration table from its sensors, read
        /// the logging interval, initialize the hardware, then create the timer only if the
        /// hardware came up.
        /// </summary>
        private void InitSensors()
        {
            try
            {
                LCLog.Debug("OnInitSensors");
                String err = null;
                // A non-empty error or a null result aborts before the current cartridge is
                // replaced, so the previous state stays in place.
                TemperatureCartridge temp = TemperatureCartridge.CreateTemperatureCartridge(GetConversionModel(), true, out err);
                if (!string.IsNullOrEmpty(err))
                {
                    ToastNotifications.ShowErrorToast(err, false);
                    return;
                }
                if (temp == null)
                {
                    ToastNotifications.ShowWarningToast("Create temperature cartridge failed.");
                    return;
                }
                TemperatureCartridge = temp;
                // An average interval of 0 shows "Readings (No Average)"; a value such as 10 shows
                // "Readings (10 Seconds Average)".
                if (TemperatureCartridge.AverageIntervalInSeconds == 0)
                {
                    ReadingsLabel = "Readings (No Average)";
                }
                else
                {
                    ReadingsLabel = $"Readings ({TemperatureCartridge.AverageIntervalInSeconds} Seconds Average)";
                }
                // The table has to be rebuilt from the new cartridge's sensor labels before
                // LoadDataTable writes cells into those columns.
                CalibrationPointsDT = CreateCalibrationDataTable();
                LoadDataTable();
                // Read before the timer is constructed, because the timer takes its period only at
                // construction.
                LoggingInterval = GetLoggingInterval();
                // Uses the configured simulation flag and device name; the result drives
                // IsSensorInit and, through it, the init button.
                IsSensorInit = TemperatureCartridge.Initialize(IsTempCartridgeSimulated(), GetNIDevNum());
                if (IsSensorInit)
                {
                    ChartYAxisLabel = _yAxisLabels["Temp"];
                    
                    // Created but not started; OnStartStopRecording starts and stops it, and
                    // AutoReset keeps it firing until then.
                    _refreshTimer = new Timer(LoggingInterval);
                    _refreshTimer.Elapsed += OnTimedEvent;
                    _refreshTimer.AutoReset = true;
                    RaisePropertyChanged(nameof(InterfaceCardSN));
                    IsSensorVisible = System.Windows.Visibility.Visible;
                    LCLog.Debug("OnInitSensors done");
                    String verrMsg;
                    // Setup problems only raise a warning and do not undo a successful init.
                    TemperatureCartridge.VerifySetup(out verrMsg);
                    if (!String.IsNullOrEmpty(verrMsg))
                    {
                        ToastNotifications.ShowWarningToast(verrMsg, true);
                    }
                }
                else
                {
                    LCLog.Debug($"Init Sensors Failed.");
                }
            }
            catch (Exception ex)
            {
                LCLog.Error($"Initializing error: {ex.Message}", ex);
                _dialogService.ShowOkDialog($"Initializing error: {ex.Message}", "Temperature Cartridge Initialization", System.Windows.MessageBoxImage.Information);
            }
        }
        private bool IsTempCartridgeSimulated()
        {
            bool isTemperatureCartridgeSimulated = true; // init as true if the config is missed
            try
            {
                var sensorsConfig = calManager.LoadPageParameters("TemperatureSensors");
                if (sensorsConfig.Any())
                {
                    // A missing key or an unparsable value throws into the catch, so the default
                    // of true is returned.
                    isTemperatureCartridgeSimulated = bool.Parse(sensorsConfig["simulateTemperatureSensors"]);
                }
            }
            catch (Exception ex)
            {
                LCLog.Error(string.Format("UpdateParameters : error occured while reading configure file: {0}", ex));
            }
            return isTemperatureCartridgeSimulated;
        }
        /// <summary>
        /// Falls back to "Dev1" when the section is empty, the key is missing or reading fails.
        /// </summary>
        private String GetNIDevNum()
        {
            String niDevNum = "Dev1";
            try
            {
                var sensorsConfig = calManager.LoadPageParameters("TemperatureSensors");
                if (sensorsConfig.Any())
                {
                     niDevNum = sensorsConfig["niDevNum"];
                }
            }
            catch (Exception ex)
            {
                LCLog.Error(string.Format("UpdateParameters : error occured while reading configure file: {0}", ex));
            }
            return niDevNum;
        }
        /// <summary>
        /// Falls back to Polynomial3; a name that Enum.Parse cannot match is logged and the default
        /// is kept.
        /// </summary>
        private ConversionModel GetConversionModel()
        {
            ConversionModel conversionModel = ConversionModel.Polynomial3;
            try
            {
                var sensorsConfig = calManager.LoadPageParameters("TemperatureSensors");
                if (sensorsConfig.Any())
                {
                    conversionModel = (ConversionModel)Enum.Parse(typeof(ConversionModel), sensorsConfig["conversionModel"]);
                }
            }
            catch (Exception ex)
            {
                LCLog.Error(string.Format("UpdateParameters : error occured while reading configure file: {0}", ex));
            }
            return conversionModel;
        }

        /// <summary>
        /// Milliseconds, parsed with the invariant culture so "2500.5" is read the same on any
        /// locale; any failure keeps 5000.
        /// </summary>
        private double GetLoggingInterval()
        {
            double dataLoggingInterval = 5000;
            try
            {
                var sensorsConfig = calManager.LoadPageParameters("TemperatureSensors");
                if (sensorsConfig.Any())
                {
                    dataLoggingInterval = Double.Parse(sensorsConfig["loggingInterval"], CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                LCLog.Error(string.Format("UpdateParameters : error occured while reading configure file: {0}", ex));
            }
            return dataLoggingInterval;
        }

        /// <summary>
        /// Making the expected column unique and the primary key lets UpdateDataTable find a row by
        /// expected value and rejects duplicate expected rows. Sensor labels become column names,
        /// so two sensors sharing a label would make Columns.Add throw.
        /// </summary>
        private DataTable CreateCalibrationDataTable()
        {
            DataTable dataTable = new DataTable();
            DataColumn dataColumn = new DataColumn();
            dataColumn.ColumnName = ExpectedTemperatureColumnLabel;
            dataColumn.Unique = true;
            dataTable.Columns.Add(dataColumn);
            dataTable.PrimaryKey = new[] { dataColumn };

            foreach (var sensor in TemperatureCartridge.ChannelSensors)
            {
                dataColumn = new DataColumn();
                dataColumn.ColumnName = sensor.Label;
                dataTable.Columns.Add(dataColumn);
            }
            return dataTable;
        }

        /// <summary>
        /// Copies each sensor's stored calibration pairs into the table; sensors without pairs are
        /// skipped.
        /// </summary>
        private void LoadDataTable()
        {
            foreach (var sensor in TemperatureCartridge.ChannelSensors)
            {
                if (sensor.Conversion.CalibrationPairs != null)
                {
                    foreach (var calPair in sensor.Conversion.CalibrationPairs)
                    {
                        UpdateDataTable(sensor.Label ?? "", calPair);
                    }
                }
            }
        }

        /// <summary>
        /// One row per expected value, with one cell per sensor. For example, sensor A at (25,
        /// 0.123456) then sensor B at (25, 0.5) gives a single row 25 whose A cell is "0.1235" and
        /// B cell is "0.5000".
        /// </summary>
        private void UpdateDataTable(string sensorLabel, CalibrationPair calPair)
        {
            // Search whether the Expected Temp exists in the DataTable. If yes, update the value otherwise create a new row
            DataRow dataRow = CalibrationPointsDT.Rows.Find(calPair.Expected);
            if (dataRow == null)
            {
                dataRow = CalibrationPointsDT.NewRow();
                dataRow[ExpectedTemperatureColumnLabel] = calPair.Expected;
                // "F4" formats with the current culture, so the decimal separator follows the
                // machine's locale.
                dataRow[sensorLabel ?? ""] = calPair.Measured.ToString("F4");
                CalibrationPointsDT.Rows.Add(dataRow);
            }
            else
            {
                dataRow[sensorLabel ?? ""] = calPair.Measured.ToString("F4");
            }
            // Commits the row so it shows as unchanged, since the cartridge rather than this table
            // is the record that gets saved.
            dataRow.AcceptChanges();
        }

        /// <summary>
        /// Clears the table and the cartridge together, then saves the editing file so the cleared
        /// state is kept.
        /// </summary>
        private void ClearCalPoints()
        {
            // Clear calibration points
            var result = MessageBox.Show("Are you sure to clear all calibration points?", "Clear All", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.No) return;
            CalibrationPointsDT.Clear();
            TemperatureCartridge.ClearCalibrationPoints();
            UpdateCartridgeFile();
        }

        /// <summary>
        /// An empty or null selection means every sensor. Each sensor gets a pair of ExpectedTemp
        /// and its current raw reading, e.g. ExpectedTemp 25 with sensors A and B adds (25, rawA)
        /// and (25, rawB) to row 25.
        /// </summary>
        private void AddCalPoint(IList selectedCollection)
        {
            IList sensorsToAdd;
            if ((selectedCollection == null) || (selectedCollection.Count < 1))
            {
                sensorsToAdd = TemperatureCartridgeSensors;
            }
            else
            {
                sensorsToAdd = selectedCollection;
            }

            foreach (var item in sensorsToAdd)
            {
                // Items must be ChannelSensor instances; any other item type throws
                // InvalidCastException.
                ChannelSensor selectedChannelSensor = (ChannelSensor)item;
                string label = selectedChannelSensor.Label;
                CalibrationPair calPair = new CalibrationPair
                {
                    Expected = ExpectedTemp,
                    Measured = GrabReading(label)
                };
                TemperatureCartridge.AddCalibrationPoint(label, calPair);
                UpdateDataTable(label, calPair);
            }
            // Saves once after all sensors have been added, not once per sensor.
            UpdateCartridgeFile();
        }

        /// <summary>
        /// Selected items are DataRowView rows of the calibration table; each one removes the
        /// cartridge's points at that row's expected value.
        /// </summary>
        private void RemoveCalPoint(IList selectedCollection)
        {
            if (selectedCollection == null || selectedCollection.Count < 1)
            {
                ToastNotifications.ShowInfoToast("Please select the undesired calibration points and then click remove.", true);
                return;
            }

            var result = MessageBox.Show("Are you sure to clear the selected calibration points?", "Clear Calibration Points", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.No)
            {
                return;
            }
            // Rows are deleted only after the loop, so the enumeration over selectedCollection
            // finishes before any row leaves the table.
            List<DataRowView> deletedRows = new List<DataRowView>();
            foreach (var item in selectedCollection)
            {
                DataRowView selectedRow = item as DataRowView;
                TemperatureCartridge.RemoveCalibrationPoints(double.Parse(selectedRow[ExpectedTemperatureColumnLabel].ToString()));
                deletedRows.Add(selectedRow);
            }
            foreach (var row in deletedRows)
            {
                // Marking row for delete
                row.Delete();
            }
            UpdateCartridgeFile();
        }

        /// <summary>
        /// All sensors are checked before any is calibrated, so one sensor with too few or too many
        /// pairs stops the whole calibration.
        /// </summary>
        private void CalibrateAllSensors()
        {
            try
            {
                // Verify if all sensors can be calibrated
                foreach (var sensor in TemperatureCartridge.ChannelSensors)
                {
                    if (!sensor.Conversion.CanCalibration())
                    {
                        // A null pair list counts as 0; for example, 2 pairs against a range of
                        // [3, 6] produces the warning and returns.
                        int numOfCalPairs = sensor.Conversion.CalibrationPairs == null ? 0 : sensor.Conversion.CalibrationPairs.Count;
                        int minCalPairs = sensor.Conversion.MinNumberOfCalibrationParis;
                        int maxCalPairs = sensor.Conversion.MaxNumberOfCalibrationParis;
                        ToastNotifications.ShowWarningToast($"The number ({numOfCalPairs}) of calibration points of Channel sensor {sensor.Label} " +
                            $"does not meet the requirement: [{minCalPairs}, {maxCalPairs}].", true);
                        return;
                    }
                }
                bool calibrateStatus = TemperatureCartridge.Calibrate();
                // If the popup returns false, nothing is backed up or saved. The calibration
                // outcome is shown in the popup and passed to it.
                if (!TryGetUsernameFromPopup(out var dialogUser, out var dialogRemarks, "Calibration was " + (calibrateStatus? "successful": "unsuccessful"),
                    "Save Cartridge Calibration", false, true, calibrateStatus))
                {
                    return;
                }
                String backupFile;
                // A failed backup is reported but does not stop the save below, and the editing
                // file is deleted only after a successful backup.
                if (TemperatureCartridge.Backup(dialogUser, out backupFile))
                {
                    ToastNotifications.ShowInfoToast("Temperature cartridge file before the new calibration is backed up to " + backupFile + ".", true);
                    bool delExists;
                    if (TemperatureCartridge.DeleteEditingFile(out delExists))
                    {
                        if (delExists)
                        {
                            ToastNotifications.ShowInfoToast("Temperature cartridge editing file is removed.", true);
                        }
                    }
                    else
                    {
                        ToastNotifications.ShowErrorToast("Error when deleting temperature cartridge editing file.", false);
                    }
                }
                else
                {
                    ToastNotifications.ShowErrorToast("Temperature cartridge backup failed.", false);
                }
                // The false flag, unlike the true flag used by UpdateCartridgeFile, saves the
                // calibrated cartridge file instead of the editing file.
                String saveFile = TemperatureCartridge.Save(dialogUser, false);
                if (saveFile != null)
                {
                    ToastNotifications.ShowInfoToast("Temperature cartridge file " + saveFile + " is updated with the new calibration.", true);
                }
                else
                {
                    ToastNotifications.ShowErrorToast("Failed to update temperature cartridge file " + saveFile + " with the new calibration.", false);
                }
                RaisePropertyChanged(nameof(LastCalibratedStr));
                RaisePropertyChanged(nameof(InterfaceCardSN));
                RaisePropertyChanged(nameof(UsernameStr));
            }
            catch (Exception ex)
            {
                LCLog.Error($"CalibrateAllSensors error: {ex.Message}", ex);
                _dialogService.ShowOkDialog($"CalibrateAllSensors error: {ex.Message}", "", MessageBoxImage.None);
            }
        }

        /// <summary>
        /// Returns the raw, not converted, value of the first sensor with that label; First throws
        /// if no label matches.
        /// </summary>
        private double GrabReading(string sensor)
        {
            return TemperatureCartridgeSensors.Where(x => x.Label == sensor).Select(x => x.RawValue).First();
        }

        /// <summary>
        /// Saves the editing file under the user "Auto Update"; a null path means the save failed.
        /// </summary>
        private void UpdateCartridgeFile()
        {
            String saveFile =TemperatureCartridge.Save("Auto Update", true);
            if (saveFile != null)
            {
                ToastNotifications.ShowInfoToast("Calibration point update is saved to: " + saveFile + ".", true);
            }
            else
            {
                ToastNotifications.ShowErrorToast("Failed to update the temperature cartridge editing file.", false);
            }
        }

        /// <summary>
        /// Elapsed fires on a thread-pool thread, so the work is posted to the UI dispatcher, where
        /// the bound chart collection and properties can be changed. Exceptions are only logged and
        /// the timer keeps running.
        /// </summary>
        private void OnTimedEvent(Object sender, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(
                 System.Windows.Threading.DispatcherPriority.Render,
                (Action)(() =>
                {
                    try
                    {
                        _runningTime += LoggingInterval / 1000;
                        if (_recordData)
                        {
                            // Adds one chart point per sensor reading at the current elapsed time.
                            // SaveData then writes the OrderedChannelSensors values and
                            // LastReadTimeStamp, not the list returned here.
                            foreach (var sensorValue in TemperatureCartridge.GetSensorReadings())
                            {
                                _sensorRecordingData.Add(new LineChartData(sensorValue.Label ?? "", _runningTime, sensorValue.ConvertedValue, sensorValue.DisplayColor,
                                    sensorValue.DisplayMarkerShape, sensorValue.DisplayMarkerSize));
                            }
                            SensorChartData = _sensorRecordingData;
                            SaveData(_runningTime);
                        }
                    }
                    catch (Exception ex)
                    {
                        LCLog.Error("OnTimedEvent error: " + ex.Message, ex);
                    }
                })
            );
        }

        /// <summary>
        /// The flag is flipped first, and both branches follow its new value. _refreshTimer exists
        /// only after a successful InitSensors.
        /// </summary>
        private void OnStartStopRecording()
        {
            try
            {
                LCLog.Debug("OnStartStopRecording");
                _recordData = !_recordData; 
                if (!_recordData)
                {
                    _refreshTimer.Stop();
                    FinishDataCollection();
                    RecordLabel = "Start Recording";
                }
                else
                {
                    _refreshTimer.Start();
                    _startingTime = DateTimeOffset.Now;
                    ChartTitle = "Temperature Plot (" + _startingTime.ToString(Constants.SolmetoCalDateTimeFormat) + ")";
                    // A new collection per recording keeps the previous run's points off the new
                    // chart.
                    _sensorRecordingData = new ObservableCollection<LineChartData>();
                    SensorChartData = _sensorRecordingData;
                    outputPath = CreateOutputFile();
                    _runningTime = 0;
                    RecordLabel = "Stop Recording";
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("OnStartStopRecording error: " + ex.Message, ex);
                _dialogService.ShowOkDialog("Recording error: " + ex.Message, "", MessageBoxImage.None);

            }
        }

        private void OnChartLoaded(TemperatureCartridgeView view)
        {
            _temperatureCartridgeView = view;
        }

        /// <summary>
        /// GetTestPath supplies the folder, which is created if missing. The file is opened in
        /// append mode, so a name that already exists is extended. For sensors A and B in °C the
        /// header is "Nominal Elasped Time (s),Timestamp,A (°C),B (°C),,A (raw v),B (raw v)".
        /// </summary>
        private string CreateOutputFile()
        {
            string outputFolder = Path.Combine(RunningConfigManager.GetTestPath("TemperatureRecording", "TemperatureCartridge"));
            Directory.CreateDirectory(outputFolder);
            _streamWriter = new StreamWriter(Path.Combine(outputFolder, _startingTime.ToString(Constants.ImageFolderDateTimeFormat) + " - RecordedTemperatureData.csv"), true, Encoding.UTF8);
            
            // Write header row
            _streamWriter.Write("Nominal Elasped Time (s),Timestamp,");
            List<string> headers = TemperatureCartridge.OrderedChannelSensors.Select(x => x.Label + " (" + x.Unit + ")").ToList();
            headers.Add("");
            headers.AddRange(TemperatureCartridge.OrderedChannelSensors.Select(x => x.Label + " (raw v)").ToList());
            _streamWriter.WriteLine(String.Join(",", headers));
            // Returns the folder rather than the file, because FinishDataCollection places
            // image.png next to the CSV.
            return outputFolder;
        }

        /// <summary>
        /// Row layout matches the header: elapsed seconds, read timestamp, converted values, an
        /// empty separator, then raw values. Numbers use the invariant culture so decimal commas
        /// cannot split columns.
        /// </summary>
        private void SaveData(double timestamp)
        {
            List<string> temperatures = new List<string>();
            _streamWriter.Write(timestamp.ToString(CultureInfo.InvariantCulture) + "," + TemperatureCartridge.LastReadTimeStamp.ToString(Constants.SolmetoCalDateTimeFormat) + ",");
            temperatures.AddRange(TemperatureCartridge.OrderedChannelSensors.Select(x => x.ConvertedValue.ToString(CultureInfo.InvariantCulture)).ToList());
            temperatures.Add("");
            temperatures.AddRange(TemperatureCartridge.OrderedChannelSensors.Select(x => x.RawValue.ToString(CultureInfo.InvariantCulture)).ToList());
            _streamWriter.WriteLine(String.Join(",", temperatures));
        }

        /// <summary>
        /// Needs the chart view to be loaded and the writer to be open. The legend is forced
        /// visible only while the image is rendered.
        /// </summary>
        private void FinishDataCollection()
        {
            var oldFlag = ShowLegendInPlot;
            ShowLegendInPlot = true;
            SaveChartImage(outputPath);
            _streamWriter.Close();
            LCLog.Debug("Data csv and graph saved to " + outputPath);
            ToastNotifications.ShowInfoToast("Data csv and graph saved to " + outputPath, true);
            ShowLegendInPlot = oldFlag;
        }

        /// <summary>
        /// Renders the chart into a bitmap of the default size and writes it as PNG; the using
        /// block disposes the bitmap after saving.
        /// </summary>
        private string SaveChartImage(string path)
        {
            string filepath = Path.Combine(path, "image.png");
            var (width, height) = Constants.DefaultChartImageSizeWh;
            using (Bitmap bitmap = new Bitmap(width, height))
            {
                _temperatureCartridgeView.LineChart.Render(bitmap);
                bitmap.Save(filepath, System.Drawing.Imaging.ImageFormat.Png);
            }
            return filepath;
        }
    }
}
