/*
 * Represents a temperature cartridge: a set of channel sensors with their conversions and
 * calibration metadata, saved as JSON in one folder that is either found by scanning drive roots
 * or chosen by the user. Initialize picks a real or simulated driver, passes it the sensors' line
 * range and starts a one-second timer. On each tick, Read stores averaged readings into each
 * sensor's RawValue. Calibration runs InitCalibration, then AddCalibrationPoint per sensor, then
 * Calibrate, after which Save writes the file, optionally after Backup. The folder path and the
 * timer are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using Ookii.Dialogs.Wpf;
using log4net;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using SolmetoCal.DataModel;
using SolmetoCal.Hardware;
using BrineTo.DataModel;
using Newtonsoft.Json;

namespace SolmetoCal.Hardware
{
    public class TemperatureCartridge
    {
        #region private fields
        private readonly ILog LCLog = LogManager.GetLogger("UI");

        private const string TemperatureCartridgeFileName = "TemperatureCartridge.json";
        /// <summary>
        /// Folder that holds the JSON file, shared by all instances. It is set by FindExistingFile
        /// or by the Save dialog; null means unknown, which makes Save open a folder dialog.
        /// </summary>
        private static string TemperatureCartridgeFileFullPath;

        private DateTimeOffset _lastReadTimeStamp;

        /// <summary>
        /// Static, so Initialize on any instance replaces it and Close on any instance stops it.
        /// </summary>
        private static Timer _temperatureCartridgeReadTimer;

        private INIDriver _nIDriver;

        /// <summary>
        /// Lowest sensor LineID. The driver's first value belongs to this line, and Read subtracts
        /// it to index the readings.
        /// </summary>
        private int _minLineID;

        private int _maxLineID;

        #endregion

        #region public properties
        [JsonIgnore]public DateTimeOffset LastReadTimeStamp => _lastReadTimeStamp;

        [JsonProperty] public string ID { get; private set; }

        [JsonProperty] public string NICardSN { get; private set; } = "";

        [JsonIgnore]
        public string ConnectedNICardSN => _nIDriver != null ? _nIDriver.SerialNumber : "_";

        [JsonProperty] public DateTimeOffset? LastCalibrated { get; private set; }

        [JsonIgnore]
        public string LastCalibratedStr => LastCalibrated.HasValue ? $"{LastCalibrated.Value.ToString(Constants.SolmetoCalDateTimeFormat)}({LastCalibrated.Value.ToLocation()})" : "Not yet";


        [JsonProperty] public string Username { get; private set; }

        [JsonIgnore]
        public string UsernameStr => Username ?? "-";

        [JsonProperty] public List<ChannelSensor> ChannelSensors { get; private set; } = new List<ChannelSensor>();

        [JsonIgnore]
        public List<ChannelSensor> OrderedChannelSensors => ChannelSensors.OrderBy(s => s.PositionID).OrderBy(s => s.Channel).ToList();


        /// <summary>
        /// Width of the moving-average window in seconds. A value of 0 makes GetAverageValues
        /// return raw readings and stops Initialize from starting the timer.
        /// </summary>
        [JsonProperty] public int AverageIntervalInSeconds { get; private set; } = 5;   // Averaging of Calibration Readings

        [JsonIgnore]
        public string Filename => !string.IsNullOrEmpty(TemperatureCartridgeFileFullPath)
            ? Path.Combine(TemperatureCartridgeFileFullPath, TemperatureCartridgeFileName) : "";

        [JsonIgnore]
        public bool IsCalibrated => LastCalibrated.HasValue;


        #endregion

        #region constructors
        public TemperatureCartridge()
        {
        }

        /// <summary>
        /// Tries sources in order: the file in an already known folder, then a single file found on
        /// a drive root, then, if createDefault is set, a new default for the given model. If files
        /// sit on several drives, or nothing is found and createDefault is false, it returns an
        /// empty cartridge with no sensors. A default whose Save is cancelled comes back as null.
        /// </summary>
        public static TemperatureCartridge CreateTemperatureCartridge(ConversionModel model, bool createDefault, out string errMsgs)
        {
            var tc = new TemperatureCartridge();

            errMsgs = null;
            
            if (TemperatureCartridgeFileFullPath != null && File.Exists(Path.Combine(TemperatureCartridgeFileFullPath, TemperatureCartridgeFileName)))
            {
                tc = Load(TemperatureCartridgeFileFullPath);
                return tc;
            }

            var ret = FindExistingFile(out var numFilesFound);
            if (ret)
            {
                tc = Load(TemperatureCartridgeFileFullPath);
                if (tc == null)
                    errMsgs = $"Error reading temperature cartridge files: {TemperatureCartridgeFileFullPath}.";
            }
            else if (numFilesFound > 1)
            {
                errMsgs = "Temperature cartridge files found in multiple root directories.  Please only keep the desired one.";
            }
            else if (createDefault)
            {
                if (model == ConversionModel.SteinhartHart)
                {
                    tc = CreateDefaultTemperatureCartridgeWithSteinhartHartConversion();
                }
                else
                {
                    tc = CreateDefaultTemperatureCartridgeWithPolynomialConversion();
                }
            }

            return tc;
        }

        /// <summary>
        /// Looks only in the root of each ready drive. The static folder is set only when exactly
        /// one root has the file; for example, files on C:\ and E:\ give a count of 2, return false
        /// and leave the folder unchanged.
        /// </summary>
        public static bool FindExistingFile(out int numFilesFound)
        {
            var drives = DriveInfo.GetDrives();

            numFilesFound = 0;
            string foundName = null;
            foreach (var d in drives)
            {
                if (!d.IsReady)
                    continue;
                if (!File.Exists(Path.Combine(d.Name, TemperatureCartridgeFileName)))
                    continue;
                foundName = d.Name;
                numFilesFound++;

            }

            if (numFilesFound == 1)
                TemperatureCartridgeFileFullPath = foundName;
            return numFilesFound == 1;
        }

        public static TemperatureCartridge Load(string path)
        {
            var filename = Path.Combine(path, TemperatureCartridgeFileName);

            var cartridge = Serialization.FromJsonFile<TemperatureCartridge>(filename,default, null);

            // Steinhart-Hart conversions need Initialize after loading; conversions of other
            // models are left as read.
            foreach (ChannelSensor cs in cartridge.ChannelSensors)
            {
                if (cs.Conversion.Model == ConversionModel.SteinhartHart)
                    cs.Conversion.Initialize();
            }


            return cartridge;
        }

        #endregion

        #region public operations
        /// <summary>
        /// With the driver dropped, GetAverageValues returns null and Read leaves sensor values
        /// unchanged. The shared timer is also stopped and disposed.
        /// </summary>
        public bool Close()
        {
            _nIDriver = null;

            if (_temperatureCartridgeReadTimer != null)
            {
                _temperatureCartridgeReadTimer.Stop();
                _temperatureCartridgeReadTimer.Dispose();
                _temperatureCartridgeReadTimer = null;
            }

            return true;
        }

        /// <summary>
        /// Timestamped copies of recent readings used for the moving average; entries older than
        /// the window are dropped on each read.
        /// </summary>
        List<Tuple<DateTimeOffset, List<double>>> pastReadings = new List<Tuple<DateTimeOffset, List<double>>>();

        public bool Initialize(bool simulateTemperatureCartridge, string devNum)
        {
            LCLog.Debug("Initialize cartridge");
            if (simulateTemperatureCartridge)
                _nIDriver = new SimulatedNIDriver();
            else
                _nIDriver = new NIDriver(devNum);

            // Min and Max throw on an empty list, so ChannelSensors must hold at least one sensor
            // before Initialize is called.
            var lines = ChannelSensors.Select(c => c.LineID).ToList();
            _minLineID = lines.Min();
            _maxLineID = lines.Max();

            // The driver gets the stored NI card serial to choose among devices, plus the span of
            // line IDs. For LineIDs 3 to 14 it reads channels 3..14 and requires 12 channels.
            var ret = _nIDriver.Initialize(NICardSN, _minLineID, _maxLineID, lines.Count);  

            // Without a timer, GetSensorReadings reads on demand instead.
            if (ret && AverageIntervalInSeconds > 0)
            {
                // The old timer is stopped and disposed so that its Elapsed handler stops firing
                // before the new timer starts.
                if (_temperatureCartridgeReadTimer != null)
                {
                    _temperatureCartridgeReadTimer.Stop();
                    _temperatureCartridgeReadTimer.Dispose();
                }

                // Fires every second on a thread-pool thread and repeats until Close stops it.
                _temperatureCartridgeReadTimer = new Timer(1000);
                _temperatureCartridgeReadTimer.Elapsed += OnTemperatureCartridgeReadTimedEvent;
                _temperatureCartridgeReadTimer.AutoReset = true;
                _temperatureCartridgeReadTimer.Start();
            }

            

            return ret;
        }

        /// <summary>
        /// Needs an initialized driver. There is no warning when no serial is stored or when it
        /// matches. A mismatch on a calibrated cartridge advises recalibration; otherwise the
        /// warning only reports the difference.
        /// </summary>
        public void VerifySetup(out string warning_message)
        {
            warning_message = null;

            LCLog.Debug("Verify calibrated and current NIcard Serial number match");
            if (!string.IsNullOrEmpty(NICardSN) && NICardSN != _nIDriver.SerialNumber && IsCalibrated)
                warning_message = $"The temperature cartridge is calibrated with different NI card (SN: {NICardSN}). You may need to recalibrate it with the current NI card (SN: {_nIDriver.SerialNumber}).";
            else if (!string.IsNullOrEmpty(NICardSN) && NICardSN != _nIDriver.SerialNumber)
                warning_message = $"The specified NI card (SN: {NICardSN}) is different than connected (SN: {_nIDriver.SerialNumber}).";
        }

        public void InitCalibration()
        {
            ChannelSensors.ForEach(s =>
                {
                    s.Conversion.InitCalibration();
                }
            );
        }

        public void AddCalibrationPoint(string sensorLabel, CalibrationPair calibrationPoint)
        {
            // A label with no matching sensor is ignored.
            var sensor = ChannelSensors.Find(s => s.Label == sensorLabel);
            sensor?.Conversion.AddCalibrationPoint(calibrationPoint);
        }

        public void RemoveCalibrationPoints(double expected)
        {
            foreach (var cs in ChannelSensors)
            {
                cs.Conversion.RemoveCalibrationPoints(expected);
            }
        }

        public void ClearCalibrationPoints()
        {
            foreach (var cs in ChannelSensors)
            {
                cs.Conversion.ClearCalibrationPoints();
            }
        }

        public bool Calibrate()
        {
            LCLog.Debug("Calibrate all sensors.");
            var ret = true;
            // ForEach runs Calibrate on every sensor even after one fails, and &= keeps the result
            // false from then on.
            ChannelSensors.ForEach(s => { ret &= s.Conversion.Calibrate(); });
            // The card serial and the time are recorded only when all sensors calibrate.
            if (ret)
            {
                NICardSN = _nIDriver.SerialNumber;
                LastCalibrated = DateTimeOffset.Now;
            }

            return ret;
        }

        /// <summary>
        /// Username is set even if the dialog is cancelled. Returns the bare file name written,
        /// which is the main name or the .editing name when isTemp is set. Returns null on cancel
        /// or on any write error.
        /// </summary>
        public string Save(string username, bool isTemp = false)
        {
            string fname = null;
            Username = username;
            if (TemperatureCartridgeFileFullPath == null)
            {
                var dlg = new VistaFolderBrowserDialog
                {
                    Description = "Select saving location of " + ID + " cartridge config",
                    UseDescriptionForTitle = true
                };

                var result = dlg.ShowDialog();
                if (result != true)
                    return null;

                TemperatureCartridgeFileFullPath = dlg.SelectedPath;
            }

            try
            {
                fname = TemperatureCartridgeFileName;
                if (isTemp)
                    fname = GetEditingFilename();

                var filename = Path.Combine(TemperatureCartridgeFileFullPath, fname);
                Serialization.ToJsonFile(filename, this);
            }
            catch (Exception)
            {
                fname = null;
            }

            return fname;
        }

        /// <summary>
        /// Copies the current main file to a name that holds a timestamp and the username, in the
        /// same folder, overwriting any file of that name. A missing main file still returns true
        /// with an empty name. Any exception, including one from an unknown (null) folder, returns
        /// false.
        /// </summary>
        public bool Backup(string username, out string backup_fname)
        {
            var ret = true;
            backup_fname = "";
            try
            {

                var oldFn = Path.Combine(TemperatureCartridgeFileFullPath, TemperatureCartridgeFileName);
                if (File.Exists(oldFn))
                {
                    backup_fname = $"{Utility.DateTimeToFileName(DateTimeOffset.Now, true)}_{username}_Backup-Before-Calibration_{TemperatureCartridgeFileName}";
                    backup_fname = Path.Combine(TemperatureCartridgeFileFullPath, backup_fname);
                    File.Copy(oldFn,backup_fname,true);
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Removes the .editing file that Save writes when isTemp is set. file_deleted tells
        /// whether such a file existed, and any exception returns false.
        /// </summary>
        public bool DeleteEditingFile(out bool file_deleted)
        {
            var ret = true;
            file_deleted = false;
            try
            {
                var fn = Path.Combine(TemperatureCartridgeFileFullPath,GetEditingFilename());
                if (File.Exists(fn))
                {
                    File.Delete(fn);
                    file_deleted = true;
                }
            }
            catch
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Returns the live sensor list, not a copy. Values come from the timer while it runs,
        /// otherwise from a read done here.
        /// </summary>
        public List<ChannelSensor> GetSensorReadings()
        {
            if (_temperatureCartridgeReadTimer == null || !_temperatureCartridgeReadTimer.Enabled)
                Read();
            return ChannelSensors;
        }

        #endregion


        #region private operations

        /// <summary>
        /// Example with a 5 second window: channel 0 read as 1.0, 1.2 and 1.4 within the window
        /// averages to 1.2. At the next read, entries more than 5 seconds old are dropped first.
        /// </summary>
        private List<double> GetAverageValues()
        {
            if (_nIDriver == null)
                return null;
            var currentValues = _nIDriver.GetValues();

            if (AverageIntervalInSeconds == 0)
            {
                return currentValues;
            }
            var now = DateTimeOffset.Now;
            pastReadings = pastReadings.Where(x => (now - x.Item1).TotalSeconds <= AverageIntervalInSeconds).ToList();
            // A copy is stored because a driver may return a list that it later changes, as the
            // simulated driver does.
            pastReadings.Add(new Tuple<DateTimeOffset, List<double>>(now,currentValues.ToList()));

            var averageValues = new List<double>();
            // Every stored reading is indexed up to the current count, so each reading in the
            // window must hold at least that many values.
            for (var i = 0; i < currentValues.Count; i++)
            {
                var total = 0.0;
                foreach (var t in pastReadings)
                {
                    total += t.Item2[i];
                }

                averageValues.Add(total / pastReadings.Count);
            }

            return averageValues;
        }

        private string GetEditingFilename()
        {
            return TemperatureCartridgeFileName + ".editing";
        }

        /// <summary>
        /// Builds twelve sensors in four groups of three, numbered by the fourth and fifth
        /// constructor arguments. Each group gets its own lane color, and the positions within a
        /// group get input, middle and output markers. It then saves, and returns null if the save
        /// is cancelled or fails.
        /// </summary>
        private static TemperatureCartridge CreateDefaultTemperatureCartridgeWithSteinhartHartConversion()

        {
            var cartridge = new TemperatureCartridge {ID = "Default"};

            var conv = new SteinhartHartConversion("°C");

            // Each of the twelve sensors has its own conversion instance, so each is calibrated
            // separately.
            var channelSensor = new ChannelSensor(0, conv, "°C", 1, 1, Constants.TSCLane1Color, Constants.TSCLaneInputMarkerShape, Constants.TSCLaneInputMarkerSize);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(1, new SteinhartHartConversion("°C"), "°C", 1, 2, Constants.TSCLane1Color, Constants.TSCLaneMiddleMarkerShape, Constants.TSCLaneMiddleMarkerSize);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(2, new SteinhartHartConversion("°C"), "°C", 1, 3, Constants.TSCLane1Color, Constants.TSCLaneOutputMarkerShape, Constants.TSCLaneOutputMarkerSize);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(3, new SteinhartHartConversion("°C"), "°C", 2, 1, Constants.TSCLane2Color, Constants.TSCLaneInputMarkerShape, Constants.TSCLaneInputMarkerSize);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(4, new SteinhartHartConversion("°C"), "°C", 2, 2, Constants.TSCLane2Color, Constants.TSCLaneMiddleMarkerShape, Constants.TSCLaneMiddleMarkerSize);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(5, new SteinhartHartConversion("°C"), "°C", 2, 3, Constants.TSCLane2Color, Constants.TSCLaneOutputMarkerShape, Constants.TSCLaneOutputMarkerSize);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(6, new SteinhartHartConversion("°C"), "°C", 3, 1, Constants.TSCLane3Color, Constants.TSCLaneInputMarkerShape, Constants.TSCLaneInputMarkerSize);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(7, new SteinhartHartConversion("°C"), "°C", 3, 2, Constants.TSCLane3Color, Constants.TSCLaneMiddleMarkerShape, Constants.TSCLaneMiddleMarkerSize);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(8, new SteinhartHartConversion("°C"), "°C", 3, 3, Constants.TSCLane3Color, Constants.TSCLaneOutputMarkerShape, Constants.TSCLaneOutputMarkerSize);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(9, new SteinhartHartConversion("°C"), "°C", 4, 1, Constants.TSCLane4Color, Constants.TSCLaneInputMarkerShape, Constants.TSCLaneInputMarkerSize);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(10, new SteinhartHartConversion("°C"), "°C", 4, 2, Constants.TSCLane4Color, Constants.TSCLaneMiddleMarkerShape, Constants.TSCLaneMiddleMarkerSize);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(11, new SteinhartHartConversion("°C"), "°C", 4, 3, Constants.TSCLane4Color, Constants.TSCLaneOutputMarkerShape, Constants.TSCLaneOutputMarkerSize);
            cartridge.ChannelSensors.Add(channelSensor);

            cartridge.LastCalibrated = null;

            // Save(null) opens a folder dialog when no folder is known yet.
            if (cartridge.Save(null) == null) 
                return null;
            return cartridge;
        }

        /// <summary>
        /// Same layout as the Steinhart-Hart default but without colors or markers. Each sensor
        /// gets its own Poly2Conversion with three coefficients set to 1.0.
        /// </summary>
        private static TemperatureCartridge CreateDefaultTemperatureCartridgeWithPolynomialConversion()

        {
            var cartridge = new TemperatureCartridge { ID = "Default" };

            var conv = new Poly2Conversion("°C", new List<double>() {1.0, 1.0, 1.0});

            var channelSensor = new ChannelSensor(0, conv, "°C", 1, 1);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(1, new Poly2Conversion("°C", new List<double>() {1.0, 1.0, 1.0}), "°C", 1, 2);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(2, new Poly2Conversion("°C", new List<double>() {1.0, 1.0, 1.0}), "°C", 1, 3);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(3, new Poly2Conversion("°C", new List<double>() {1.0, 1.0, 1.0}), "°C", 2, 1);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(4, new Poly2Conversion("°C", new List<double>() {1.0, 1.0, 1.0}), "°C", 2, 2);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(5, new Poly2Conversion("°C", new List<double>() {1.0, 1.0, 1.0}), "°C", 2, 3);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(6, new Poly2Conversion("°C", new List<double>() {1.0, 1.0, 1.0}), "°C", 3, 1);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(7, new Poly2Conversion("°C", new List<double>() {1.0, 1.0, 1.0}), "°C", 3, 2);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(8, new Poly2Conversion("°C", new List<double>() {1.0, 1.0, 1.0}), "°C", 3, 3);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(9, new Poly2Conversion("°C", new List<double>() {1.0, 1.0, 1.0}), "°C", 4, 1);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(10, new Poly2Conversion("°C", new List<double>() {1.0, 1.0, 1.0}), "°C", 4, 2);
            cartridge.ChannelSensors.Add(channelSensor);
            channelSensor = new ChannelSensor(11, new Poly2Conversion("°C", new List<double>() {1.0, 1.0, 1.0}), "°C", 4, 3);
            cartridge.ChannelSensors.Add(channelSensor);

            cartridge.LastCalibrated = null;

            if (cartridge.Save(null) == null)
                return null;
            return cartridge;
        }

        /// <summary>
        /// Clears the calibration points on every sensor and marks the cartridge uncalibrated.
        /// </summary>
        private void ClearCalibration()
        {
            foreach (var cs in ChannelSensors)
            {
                cs.Conversion.ClearCalibrationPoints();
            }

            LastCalibrated = null;
        }

        /// <summary>
        /// Runs on the timer's thread once a second.
        /// </summary>
        private void OnTemperatureCartridgeReadTimedEvent(Object source, ElapsedEventArgs e)
        {
            Read();
        }

        private void Read()
        {
            var currentValues = GetAverageValues();
            if (currentValues == null)
                return;

            foreach (ChannelSensor s in ChannelSensors)
            {
                s.RawValue = currentValues[s.LineID - _minLineID];
            }

            // Updated only when a reading was actually taken.
            _lastReadTimeStamp = DateTimeOffset.Now;
        }

        #endregion


    }
}
