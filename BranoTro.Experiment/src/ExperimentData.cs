using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.Extensions;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace BranoTro.Experiment
{
    /// <summary>
    /// One experiment run: its setup (cartridge, protocol, temperature, samples), the images
    /// captured and processed, and the results. Saved as JSON in the experiment folder
    /// (ExperimentDiskProvider) and sent between the central workstation and the instrument.
    /// </summary>
    public class ExperimentData : INotifyPropertyChanged
    {
        protected static ILog LCLog = LogManager.GetLogger("General");

        /// <summary>
        /// Name of the zip file that Compress writes the raw image folder into.
        /// </summary>
        public const string CompressedRawImagesFileName = "RawImages.zip";

        /// <summary>
        /// Folders of experiments whose compression is running in this process.
        /// </summary>
        private static readonly HashSet<string> _compressingFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly object _imageLock = new object();

        private string _experimentName;
        private string _user;
        private string _barcode;
        private string _instrumentIPAddress;
        private ProductInfo _instrumentInfo;
        private CartridgeConfig _cartridgeDefinition;
        private InstrumentProtocol _protocol;
        private Temperature _runTemperature = Temperature.Ambient;
        private int? _protocolLevitationStepDurationMin;

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid ExperimentGuid { get; set; } = Guid.NewGuid();

        public ExperimentType ExperimentType { get; set; } = ExperimentType.Experiment;

        public string ExperimentName
        {
            get => _experimentName;
            set { _experimentName = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The operator that started the run.
        /// </summary>
        public string User
        {
            get => _user;
            set { _user = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The cartridge barcode.
        /// </summary>
        public string Barcode
        {
            get => _barcode;
            set { _barcode = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Serial number of the magnetic core installed when the run was set up.
        /// </summary>
        public string CoreSN { get; set; }

        public string InstrumentIPAddress
        {
            get => _instrumentIPAddress;
            set { _instrumentIPAddress = value; OnPropertyChanged(); }
        }

        public ProductInfo InstrumentInfo
        {
            get => _instrumentInfo;
            set { _instrumentInfo = value; OnPropertyChanged(); }
        }

        public string AgentConcentration { get; set; }

        public string Notes { get; set; }
        public string UpdatedByUser { get; set; }
        public DateTimeOffset? UpdatedTime { get; set; }

        public DateTimeOffset CreatedTime { get; set; } = DateTimeOffset.Now;

        /// <summary>
        /// Set when an interrupted run is resumed on the instrument.
        /// </summary>
        public DateTimeOffset? ResumedRunTime { get; set; }

        /// <summary>
        /// The protocol step the run resumed from; null when it was never resumed.
        /// </summary>
        public string ResumeStepID { get; set; }

        [JsonProperty]
        public CartridgeConfig CartridgeDefinition
        {
            get => _cartridgeDefinition;
            private set { _cartridgeDefinition = value; OnPropertyChanged(); }
        }

        [JsonProperty]
        public InstrumentProtocol Protocol
        {
            get => _protocol;
            private set { _protocol = value; OnPropertyChanged(); }
        }

        [JsonProperty]
        public Temperature RunTemperature
        {
            get => _runTemperature;
            set { _runTemperature = value; OnPropertyChanged(); }
        }

        [JsonIgnore]
        public string RunTemperatureName => RunTemperature.GetDisplayName();

        /// <summary>
        /// The temperature protocol the instrument executed for this run.
        /// </summary>
        public ExecutedTemperatureControlProtocol RunTemperatureProtocol { get; set; }

        public bool TemperatureProtocolEndedDuringRun { get; set; }
        public bool TemperatureProtocolEndedDuringLevitation { get; set; }

        public AnalysisMode AnalysisScanMode { get; set; } = AnalysisMode.None;

        public bool IndividualSplitLines { get; set; }
        public bool IndividualSampleCollection { get; set; }

        /// <summary>
        /// Pass (true) or fail of a calibration run; null when the run has no result.
        /// </summary>
        public bool? ExperimentResult { get; set; }
        public bool? DeviationFound { get; set; }

        public bool IsCompressed { get; set; }

        /// <summary>
        /// Levitation step duration chosen at setup, in minutes; null when the protocol has no
        /// levitation step duration.
        /// </summary>
        public int? ProtocolLevitationStepDurationMin
        {
            get => _protocolLevitationStepDurationMin;
            set { _protocolLevitationStepDurationMin = value; OnPropertyChanged(); }
        }

        [JsonIgnore]
        public bool ProtocolLevitationDurationHasError { get; set; }

        /// <summary>
        /// Extra levitation time the user added during the run, in seconds.
        /// </summary>
        public double? ExtendedLevitationDesignDuration { get; set; }

        public List<ExperimentSampleData> Samples { get; set; } = new List<ExperimentSampleData>();

        public List<LxImage> RawChannelImages { get; set; } = new List<LxImage>();
        public List<LxImage> ProcessedChannelImages { get; set; } = new List<LxImage>();
        public List<ImageTransform> ImageTransforms { get; set; } = new List<ImageTransform>();

        /// <summary>
        /// The protocol operations in the order the instrument executed them.
        /// </summary>
        public List<ProtocolOperation> OperationExecutionList { get; set; } = new List<ProtocolOperation>();

        /// <summary>
        /// Name of the experiment folder, without its parent path.
        /// </summary>
        public string ExperimentFolderName { get; set; }

        /// <summary>
        /// Name of the experiment data file inside the experiment folder.
        /// </summary>
        public string ExperimentDataFileName { get; set; }

        /// <summary>
        /// Full path of the folder the experiment was loaded from; set by the provider, not saved.
        /// </summary>
        [JsonIgnore]
        public string ExperimentFullPathFolderName { get; set; }

        [JsonIgnore]
        public string RawImagesSubFolder => "RawImages";
        [JsonIgnore]
        public string ProcessedImagesSubFolder => "ProcessedImages";
        [JsonIgnore]
        public string ReportSubFolder => "Report";

        /// <summary>
        /// Design levitation duration including any extension made during the run, in minutes.
        /// </summary>
        [JsonIgnore]
        public int? ProtocolTotalLevitationDurationMin
        {
            get
            {
                if (!ProtocolLevitationStepDurationMin.HasValue)
                    return null;
                return ProtocolLevitationStepDurationMin.Value + (int)Math.Round((ExtendedLevitationDesignDuration ?? 0) / 60.0);
            }
        }

        /// <summary>
        /// Same as ProtocolTotalLevitationDurationMin.
        /// </summary>
        [JsonIgnore]
        public int? ProtocolLevitationDurationMin => ProtocolTotalLevitationDurationMin;

        private IEnumerable<int> SampleLevitationDurationsMin =>
            Samples.Where(x => x != null && x.Enabled && x.LevitationStart.HasValue && x.LevitationEnd.HasValue)
                   .Select(x => (int)Math.Round((x.LevitationEnd.Value - x.LevitationStart.Value).TotalMinutes));

        [JsonIgnore]
        public int? AverageSampleLevitationDurationMin
        {
            get
            {
                var durations = SampleLevitationDurationsMin.ToList();
                return durations.Count == 0 ? (int?)null : (int)Math.Round(durations.Average());
            }
        }

        [JsonIgnore]
        public int? MinSampleLevitationDurationMin
        {
            get
            {
                var durations = SampleLevitationDurationsMin.ToList();
                return durations.Count == 0 ? (int?)null : durations.Min();
            }
        }

        /// <summary>
        /// True when every enabled sample has a levitation end time, i.e. has been collected.
        /// </summary>
        [JsonIgnore]
        public bool SamplesCollected => Samples.Any(x => x != null && x.Enabled) && Samples.Where(x => x != null && x.Enabled).All(x => x.LevitationEnd.HasValue);

        [JsonIgnore]
        public bool LevitationDurationDefined => ProtocolLevitationStepDurationMin.HasValue;

        /// <summary>
        /// "actual / design" levitation time in minutes for reports.
        /// </summary>
        [JsonIgnore]
        public string LevitationActualAndDesignDurations
        {
            get
            {
                string actual = AverageSampleLevitationDurationMin?.ToString() ?? "-";
                string design = ProtocolTotalLevitationDurationMin?.ToString() ?? "-";
                return $"{actual} / {design} {BranoTroStrings.AbbreviatedMinuteLabel}";
            }
        }

        [JsonIgnore]
        public string SampleCollectionMethodStr => IndividualSampleCollection ? "Individual" : "All samples together";

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Tells listeners that a sample's properties changed.
        /// </summary>
        public void SamplePropertyChanged()
        {
            OnPropertyChanged(nameof(Samples));
        }

        /// <summary>
        /// Sets the cartridge and makes one sample per separation channel; null clears both. The
        /// bright field imaging mode, when given, is imaged for every sample.
        /// </summary>
        public void SetCartridgeConfiguration(CartridgeConfig config, ImagingModeName? brightFieldImagingMode = null)
        {
            var samples = new List<ExperimentSampleData>();
            if (config != null)
            {
                foreach (var channel in config.SeparationChannels)
                {
                    var sample = new ExperimentSampleData { Channel = channel.Channel, Enabled = true };
                    if (brightFieldImagingMode.HasValue)
                        sample.BrightField = new StainConfig { ImagingModeName = brightFieldImagingMode.Value };
                    samples.Add(sample);
                }
            }
            Samples = samples;
            CartridgeDefinition = config;
            OnPropertyChanged(nameof(Samples));
        }

        /// <summary>
        /// Sets the protocol and run temperature and takes the levitation step duration from the
        /// protocol's levitation step ("LevitationDuration" parameter, in minutes).
        /// </summary>
        public void SetInstrumentProtocol(InstrumentProtocol protocol, Temperature temperature)
        {
            RunTemperature = temperature;
            int? duration = null;
            var levitationStep = protocol?.Steps?.FirstOrDefault(x => x.IsLevitationStep);
            var parameter = levitationStep?.GetProtocolParameterByName("LevitationDuration")?.FirstOrDefault();
            if (parameter != null)
                duration = (int)parameter.DoubleValue;
            ProtocolLevitationStepDurationMin = duration;
            Protocol = protocol;
        }

        public void EnableSample(ExperimentSampleData sample, bool enabled)
        {
            if (sample == null)
                return;
            sample.Enabled = enabled;
            SamplePropertyChanged();
        }

        /// <summary>
        /// True when at least one sample is enabled and every enabled sample has a name.
        /// </summary>
        public bool AreAllEnabledSamplePropertyDefined()
        {
            var enabled = Samples.Where(x => x != null && x.Enabled).ToList();
            return enabled.Count > 0 && enabled.All(x => !string.IsNullOrWhiteSpace(x.Name));
        }

        public void TrimSampleNames()
        {
            foreach (var sample in Samples.Where(x => x?.Name != null))
                sample.Name = sample.Name.Trim();
        }

        public List<int> GetChannelsOfEnabledChannels()
        {
            return Samples.Where(x => x != null && x.Enabled).Select(x => x.Channel).OrderBy(x => x).ToList();
        }

        /// <summary>
        /// The imaging modes used by the enabled samples, each once.
        /// </summary>
        public List<ImagingModeName?> GetAllImagingModes()
        {
            return Samples.Where(x => x != null && x.Enabled)
                          .SelectMany(x => x.GetImagingModes())
                          .Select(x => x.ImagingModeName)
                          .Where(x => x != null)
                          .Distinct()
                          .ToList();
        }

        /// <summary>
        /// True once images of the channel were captured in the given step.
        /// </summary>
        public bool IsChannelCollected(int channel, string stepID)
        {
            lock (_imageLock)
            {
                return RawChannelImages.Concat(ProcessedChannelImages)
                    .Any(x => x.ChannelInfo != null && x.ChannelInfo.Channel == channel && x.ChannelInfo.StepID == stepID);
            }
        }

        public void AddRawChannelImage(LxImage image)
        {
            lock (_imageLock)
                RawChannelImages.Add(image);
        }

        public void AddProcessedImage(LxImage image)
        {
            lock (_imageLock)
                ProcessedChannelImages.Add(image);
        }

        public void RemoveProcessedImage(LxImage image)
        {
            lock (_imageLock)
                ProcessedChannelImages.Remove(image);
        }

        public void AddImageTransforms(IEnumerable<ImageTransform> transforms)
        {
            lock (_imageLock)
                ImageTransforms.AddRange(transforms);
        }

        /// <summary>
        /// The highest cartridge scan index below the given one that has saved raw images in the
        /// step; 0 when there is none.
        /// </summary>
        public int GetLastSavedCartridgeScanIndex(string stepID, int cartridgeScanIndex)
        {
            lock (_imageLock)
            {
                return RawChannelImages.Where(x => x.ChannelInfo?.StepID == stepID && x.ChannelInfo.CartridgeScanIndex < cartridgeScanIndex)
                                       .Select(x => x.ChannelInfo.CartridgeScanIndex)
                                       .DefaultIfEmpty(0)
                                       .Max();
            }
        }

        /// <summary>
        /// Capture time of the last saved raw cartridge scan before the given one in the step;
        /// null when there is none.
        /// </summary>
        public DateTimeOffset? GetLastSavedCartridgeScanTime(string stepID, int cartridgeScanIndex)
        {
            int lastIndex = GetLastSavedCartridgeScanIndex(stepID, cartridgeScanIndex);
            if (lastIndex == 0)
                return null;
            lock (_imageLock)
            {
                return RawChannelImages.Where(x => x.ChannelInfo?.StepID == stepID && x.ChannelInfo.CartridgeScanIndex == lastIndex)
                                       .Select(x => (DateTimeOffset?)x.CaptureTime)
                                       .Min();
            }
        }

        /// <summary>
        /// True when raw images of this cartridge scan are already saved (the scan is being saved).
        /// </summary>
        public bool IsScanCurrentSavedCartridgeScan(string stepID, int cartridgeScanIndex)
        {
            lock (_imageLock)
                return RawChannelImages.Any(x => x.ChannelInfo?.StepID == stepID && x.ChannelInfo.CartridgeScanIndex == cartridgeScanIndex);
        }

        /// <summary>
        /// Removes the saved raw images of one channel and cartridge scan in the step and returns
        /// them so their files can be deleted.
        /// </summary>
        public List<LxImage> DeleteSavedRawImages(string stepID, int channel, int cartridgeScanIndex)
        {
            lock (_imageLock)
            {
                var removed = RawChannelImages.Where(x => x.ChannelInfo?.StepID == stepID && x.ChannelInfo.Channel == channel && x.ChannelInfo.CartridgeScanIndex == cartridgeScanIndex).ToList();
                RawChannelImages.RemoveAll(x => removed.Contains(x));
                return removed;
            }
        }

        /// <summary>
        /// The image set shown in reports: the processed images of the last cartridge scan of the
        /// protocol's report step. Image data is not read.
        /// </summary>
        public ExperimentImageSet CreateFinalImageSet()
        {
            ExperimentImageSet finalSet = new ExperimentImageSet();
            string stepID = Protocol?.ReportImageStepID;
            List<LxImage> stepImages;
            lock (_imageLock)
                stepImages = ProcessedChannelImages.Where(x => x.ChannelInfo != null && x.ChannelInfo.StepID == stepID).ToList();

            finalSet.StepID = stepID;
            finalSet.IsLevitationStep = Protocol?.Steps?.FirstOrDefault(x => x.StepID == stepID)?.IsLevitationStep ?? false;
            if (stepImages.Count == 0)
                return finalSet;

            int lastScan = stepImages.Max(x => x.ChannelInfo.CartridgeScanIndex);
            var images = stepImages.Where(x => x.ChannelInfo.CartridgeScanIndex == lastScan).OrderBy(x => x.ChannelInfo.Channel).ToArray();
            finalSet.ImageSetIndex = lastScan;
            finalSet.AddImages(images);
            finalSet.CaptureStartTime = images.Min(x => x.CaptureTime);
            finalSet.CaptureEndTime = images.Max(x => x.CaptureTime);
            finalSet.ImageSetComplete = true;
            return finalSet;
        }

        /// <summary>
        /// Copies sample names into the channel info of the images.
        /// </summary>
        public void UpdateImageLabels()
        {
            lock (_imageLock)
            {
                foreach (var image in RawChannelImages.Concat(ProcessedChannelImages).Where(x => x.ChannelInfo != null))
                {
                    var sample = Samples.FirstOrDefault(x => x?.Channel == image.ChannelInfo.Channel);
                    if (sample != null)
                        image.ChannelInfo.SampleName = sample.Name;
                }
            }
        }

        /// <summary>
        /// Fixes up data read from a file: missing lists become empty.
        /// </summary>
        public void UpdateExperimentInfo()
        {
            Samples = Samples ?? new List<ExperimentSampleData>();
            RawChannelImages = RawChannelImages ?? new List<LxImage>();
            ProcessedChannelImages = ProcessedChannelImages ?? new List<LxImage>();
            ImageTransforms = ImageTransforms ?? new List<ImageTransform>();
            OperationExecutionList = OperationExecutionList ?? new List<ProtocolOperation>();
        }

        /// <summary>
        /// Saves the experiment through the provider and returns the file path.
        /// </summary>
        public string SaveExperimentFile(IExperimentProvider provider)
        {
            string path = provider.SaveExperiment(this);
            ExperimentFullPathFolderName = Path.GetDirectoryName(path);
            return path;
        }

        public void SetIsCompressed()
        {
            IsCompressed = true;
        }

        /// <summary>
        /// True while Compress runs on this experiment's folder in this process.
        /// </summary>
        public bool IsCompressionInProgress()
        {
            if (string.IsNullOrWhiteSpace(ExperimentFullPathFolderName))
                return false;
            lock (_compressingFolders)
                return _compressingFolders.Contains(ExperimentFullPathFolderName);
        }

        /// <summary>
        /// Packs the raw image folder into RawImages.zip, removes the folder and saves the
        /// experiment as compressed. Returns true when the experiment is compressed; a cancelled
        /// or failed run leaves the raw images in place and returns false.
        /// </summary>
        public bool Compress(IExperimentProvider provider, CancellationToken cancelToken, Action<float> progress)
        {
            string folder = ExperimentFullPathFolderName;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return false;

            lock (_compressingFolders)
            {
                if (!_compressingFolders.Add(folder))
                    return false;
            }

            string zipPath = Path.Combine(folder, CompressedRawImagesFileName);
            string tmpPath = zipPath + ".tmp";
            try
            {
                string rawFolder = Path.Combine(folder, RawImagesSubFolder);
                if (Directory.Exists(rawFolder))
                {
                    string[] files = Directory.GetFiles(rawFolder, "*", SearchOption.AllDirectories);
                    if (File.Exists(tmpPath))
                        File.Delete(tmpPath);
                    using (ZipArchive archive = ZipFile.Open(tmpPath, ZipArchiveMode.Create))
                    {
                        for (int i = 0; i < files.Length; i++)
                        {
                            if (cancelToken.IsCancellationRequested)
                                break;
                            string entryName = files[i].Substring(rawFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');
                            archive.CreateEntryFromFile(files[i], entryName, CompressionLevel.Optimal);
                            progress?.Invoke((float)(i + 1) / files.Length);
                        }
                    }

                    if (cancelToken.IsCancellationRequested)
                    {
                        File.Delete(tmpPath);
                        return false;
                    }

                    if (File.Exists(zipPath))
                        File.Delete(zipPath);
                    File.Move(tmpPath, zipPath);
                    Directory.Delete(rawFolder, true);
                }

                progress?.Invoke(1.0f);
                IsCompressed = true;
                provider?.SaveExperiment(this);
                return true;
            }
            catch (Exception e)
            {
                LCLog.Error("Failed to compress experiment " + folder, e);
                if (File.Exists(tmpPath))
                    File.Delete(tmpPath);
                return false;
            }
            finally
            {
                lock (_compressingFolders)
                    _compressingFolders.Remove(folder);
            }
        }

        /// <summary>
        /// Writes the whole experiment folder into one zip file; false when the folder is missing
        /// or writing fails.
        /// </summary>
        public bool ExportToFlatFile(string fileName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ExperimentFullPathFolderName) || !Directory.Exists(ExperimentFullPathFolderName))
                    return false;
                if (File.Exists(fileName))
                    File.Delete(fileName);
                ZipFile.CreateFromDirectory(ExperimentFullPathFolderName, fileName, CompressionLevel.Optimal, true);
                return true;
            }
            catch (Exception e)
            {
                LCLog.Error("Failed to export experiment to " + fileName, e);
                return false;
            }
        }

        /// <summary>
        /// True when the executed temperature protocol is for this run's temperature and, once one
        /// is stored, has the same protocol key as the stored one.
        /// </summary>
        public bool IsMyTemperatureProtocol(ExecutedTemperatureControlProtocol protocol)
        {
            if (protocol == null || protocol.ProtocolTemperature != RunTemperature)
                return false;
            return RunTemperatureProtocol == null || RunTemperatureProtocol.GetProtocolKey() == protocol.GetProtocolKey();
        }

        /// <summary>
        /// Text for a calibration result; empty when there is no result.
        /// </summary>
        public static string ExperimentResultString(bool? result, bool? deviationFound)
        {
            if (result == null)
                return string.Empty;
            if (result == false)
                return BranoTroStrings.Fail;
            return deviationFound == true ? BranoTroStrings.CoreCalibrationPassedWithDeviationMessage : BranoTroStrings.Pass;
        }
    }
}
