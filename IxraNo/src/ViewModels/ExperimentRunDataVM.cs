/*
 * Builds view-models that present one stored experiment or calibration run: a run-level summary
 * and one step view-model per protocol step. The ExperimentRunDataVM constructor reads every value
 * from IExperimentRunData.ExperimentData once, fills its properties, builds the ordered
 * RunSummaryItems label/value rows, and then calls ProcessRunSteps. ProcessRunSteps creates an
 * ExperimentRunStepVM for each protocol step and hands it that step's image scan sets. Both
 * classes raise PropertyChanged from each property setter. Dispose on the run view-model releases
 * image pixel data, disposes every step view-model and drops the run data, so the object must not
 * be used afterwards.
 */
using BranoTro.Common;
using BranoTro.Common.Environment;
using BranoTro.Common.Interfaces;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.Utilities;
using BranoTro.Experiment;
using BranoTro.ImageProcessing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace IxraNo.ViewModels
{
    /// <summary>
    /// View-model for one protocol step: its identity, timing and display flags copied from the
    /// step, plus the image sets captured during it.
    /// </summary>
    public class ExperimentRunStepVM : INotifyPropertyChanged, IDisposable
    {
        #region Fields
        private DateTimeOffset? _startTime;
        private DateTimeOffset? _completedTime;
        private Guid _stepGUID;
        private ScanType _scanType;
        private string _stepID;
        private bool _showSplitLineOnImage;
        private string _channelDisplay;
        private string _stepName;
        #endregion
 
        #region Private Properties
        /// <summary>
        /// Image sets for this step, in the order they were handed in; shared by reference with the
        /// run view-model's scan sets.
        /// </summary>
        private ObservableCollection<IImageSet> _timepointImageSets = new ObservableCollection<IImageSet>();
        #endregion

        #region Overrides of INPC

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the caller's name when none is passed, although every setter
        /// here passes nameof explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Leaves every property at its default; ImageScanType stays at the enum default until
        /// UpdateImageScanType runs.
        /// </summary>
        public ExperimentRunStepVM()
        {
        }
        /// <summary>
        /// Copies the step's fields through the public setters, so each assignment raises
        /// PropertyChanged (no listeners exist yet during construction). The step must not be null.
        /// </summary>
        public ExperimentRunStepVM(BranoTro.Common.DataModel.Protocol.ProtocolStep step)
        {
            StepID = step.StepID;
            StepName = step.Name;
            StepGUID = step.GUID;
            StartTime = step.StartedTime;
            CompletedTime = step.CompletedTime;
            ChannelDisplay = step.ChannelDisplay;
            ShowSplitLineOnImage = step.ShowSplitLine;
        }
        #endregion

        /// <summary>
        /// Appends and never clears, so calling it twice adds the sets twice; each Add raises
        /// CollectionChanged on TimepointImageSets.
        /// </summary>
        public void SetStepImageSets(IEnumerable<IImageSet> montageImageSets)
        {
            foreach (var set in montageImageSets)
            {
                _timepointImageSets.Add(set);
            }
        }

        /// <summary>
        /// Only drops the reference without notifying; afterwards SetStepImageSets and
        /// UpdateImageScanType would dereference null, so neither may be called once disposed.
        /// </summary>
        public void Dispose()
        {
            _timepointImageSets = null;
        }

        #region Public Properties
        public DateTimeOffset? StartTime
        {
            get { return _startTime; }
            set 
            {
                _startTime = value;
                OnPropertyChanged(nameof(StartTime));
            }
        }
        public DateTimeOffset? CompletedTime
        {
            get { return _completedTime; }
            set
            {
                _completedTime = value;
                OnPropertyChanged(nameof(CompletedTime));
            }
        }
        public Guid StepGUID
        {
            get { return _stepGUID; }
            set
            {
                _stepGUID = value;
                OnPropertyChanged(nameof(StepGUID));
            }
        }
        public ScanType ImageScanType
        {
            get { return _scanType; }
            set
            {
                _scanType = value;
                OnPropertyChanged(nameof(ImageScanType));
            }
        }
        public string StepID
        {
            get { return _stepID; }
            set
            {
                _stepID = value;
                OnPropertyChanged(nameof(StepID));
            }
        }

        public bool ShowSplitLineOnImage
        {
            get { return _showSplitLineOnImage; }
            set
            {
                _showSplitLineOnImage = value;
                OnPropertyChanged(nameof(ShowSplitLineOnImage));
            }
        }

        public string ChannelDisplay
        {
            get { return _channelDisplay; }
            set
            {
                _channelDisplay = value;
                OnPropertyChanged(nameof(ChannelDisplay));
            }
        }


        public string StepName
        {
            get { return _stepName; }
            set
            {
                _stepName = value;
                OnPropertyChanged(nameof(StepName));
            }
        }

        /// <summary>
        /// Resets to Global first so a step without images reports Global. Otherwise it reports the
        /// scan type of the first image in enumeration order: Distinct keeps first-seen order, so
        /// Distinct().First() equals the first image's type. For example, images typed [Local,
        /// Global] give Local. Listeners may see two change notifications.
        /// </summary>
        public void UpdateImageScanType()
        {
            ImageScanType = ScanType.Global;
            // Deferred query; it is enumerated once by Any and again by the Select below.
            var unionLxImages = _timepointImageSets.SelectMany(x => x.Images);
            if (!unionLxImages.Any())
                return;
            ImageScanType = unionLxImages.Select(y => y.ChannelInfo.ChannelScanType).Distinct().First();
        }
        public ObservableCollection<IImageSet> TimepointImageSets
        {
            get { return _timepointImageSets; }
            private set 
            { 
                _timepointImageSets = value;
                OnPropertyChanged(nameof(TimepointImageSets));
            }
        }
        #endregion
    }
    /// <summary>
    /// Run-level view-model; all values are captured in the constructor, so later edits to the
    /// underlying run data are not reflected.
    /// </summary>
    public class ExperimentRunDataVM : INotifyPropertyChanged, IDisposable
    {
        #region Fields

        private IExperimentRunData _runData;
        private double _splitLineValue;
        private string _brightFieldButtonLabel;
        private string _redFieldButtonLabel;
        private string _greenFieldButtonLabel;
        private string _barcode;
        private Guid _experimentGuid;
        private string _experimentFolderPath;
        private string _experimentImageSubFolderPath;
        private string _experimentReportSubFolderPath;
        private DateTimeOffset? _startedTime;
        private string _resumedStep;
        private DateTimeOffset? _completedTime;
        private string _runTemperature;
        private string _runTemperatureAndInstrumentName;
        private string _instrumentNameAndCoreSN;
        private int? _protocolLevitationDuration;
        private int? _averageSampleLevitationDuration;
        private string _agentConcentration;
        private string _experimentNotes;
        /// <summary>
        /// Stays false until the constructor sets it to true.
        /// </summary>
        private bool _showStartedBy = false;
        private string _protocolName;
        private string _experimentName;
        private ExperimentType _experimentType;
        private bool? _experimentResult;
        private string _instrumentName;
        #endregion

        #region Properties
        public IExperimentRunData ExperimentRunData => _runData;

        #endregion
        #region Overrides of INPC

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        #region Private Properties
        /// <summary>
        /// Ordered (label, value) rows for the summary view, built once in the constructor and not
        /// rebuilt when individual properties change later.
        /// </summary>
        private List<Tuple<string, string>> _runSummaryItems = new List<Tuple<string, string>>();
        private List<string> _sampleNames = new List<string>();
        private List<string> _imageSetSampleNames = new List<string>();
        private List<string> _imageSetSteps = new List<string>();
        private List<ImagingModeName?> _imagingModes = new List<ImagingModeName?>();
        /// <summary>
        /// Starts empty instead of null; the constructor replaces it with the user name or "-".
        /// </summary>
        private string _startedBy = string.Empty;
        private List<int> _activeChannels = new List<int>();
        /// <summary>
        /// Every protocol step, in protocol order.
        /// </summary>
        private  ObservableCollection<ExperimentRunStepVM> _runSteps = new ObservableCollection<ExperimentRunStepVM>();
        /// <summary>
        /// Only steps that have at least one image scan set; the instances are the same objects
        /// held in _runSteps.
        /// </summary>
        private  ObservableCollection<ExperimentRunStepVM> _imageRunSteps = new ObservableCollection<ExperimentRunStepVM>();
        #endregion
        #region Constructors
        /// <summary>
        /// Requires runData, its ExperimentData, Protocol and Protocol.Steps to be non-null, since
        /// they are dereferenced directly; Samples and InstrumentInfo may be null. Assignment order
        /// matters: ExperimentType must be set before the IsExperimentRun checks, and
        /// RunTemperature and InstrumentName before the combined strings are built.
        /// </summary>
        public ExperimentRunDataVM(IExperimentRunData runData)
        {
            _runData = runData;
            var experimentData = _runData.ExperimentData;
            // Placeholder shown for notes, agent concentration and user when the source text is
            // null or empty.
            const string emptyEntry = @"-";

            #region Experiment & Run info
            ExperimentGuid = experimentData.ExperimentGuid;
            Barcode = experimentData.Barcode;
            ExperimentNotes = string.IsNullOrEmpty(experimentData.Notes) ? emptyEntry : experimentData.Notes;
            ProtocolLevitationDuration = experimentData.ProtocolLevitationDurationMin;
            AverageSampleLevitationDuration = experimentData.AverageSampleLevitationDurationMin;
            ImagingModes = experimentData.GetAllImagingModes();
            #endregion
            #region Imaging Summaries
            // The label is the enum name text of the first matching capture mode among the raw
            // channel images, or null when no image used that mode. The two lines below do the
            // same for MLS and GLS.
            BrightFieldButtonLabel = experimentData.RawChannelImages.Select(x => x.CaptureMode).Where(y => y.Name == ImagingModeName.Brightfield).Select(x => x.Name.ToString()).FirstOrDefault();
            RedFieldButtonLabel = experimentData.RawChannelImages.Select(x => x.CaptureMode).Where(y => y.Name == ImagingModeName.MLS).Select(x => x.Name.ToString()).FirstOrDefault();
            GreenFieldButtonLabel = experimentData.RawChannelImages.Select(x => x.CaptureMode).Where(y => y.Name == ImagingModeName.GLS).Select(x => x.Name.ToString()).FirstOrDefault();
            // Default used when there are no samples; the loop below can overwrite it.
            SplitLineValue = 0.0;
            #endregion

            if (experimentData.Samples != null)
            {
                List<string> names = new List<string>();
                // Sample position i is labelled "Sample i+1" when enabled but unnamed. For
                // example, [enabled "A", null, enabled with no name] gives ["A", "Not used",
                // "Sample 3"].
                for (int i = 0; i < experimentData.Samples.Count; i++)
                {
                    var sampleData = experimentData.Samples[i];
                    if (sampleData != null)
                    {
                        // Runs for every non-null sample, disabled ones included, so the split
                        // value of the last non-null sample wins.
                        SplitLineValue = sampleData.SplitValue;
                    }
                    if (sampleData == null || !sampleData.Enabled)
                    {
                        names.Add("Not used");
                    }
                    else if (sampleData?.Name != null)
                    {
                        names.Add(sampleData.Name);
                    }
                    else
                    {
                        names.Add("Sample " + (i + 1));
                    }
                }
                // Left as the initial empty list when Samples is null.
                SampleNames = names;
            }

            ExperimentFolderPath = experimentData.ExperimentFolderName;
            ExperimentImageSubFolderPath = experimentData.RawImagesSubFolder;
            ExperimentReportSubFolderPath = experimentData.ReportSubFolder;
            RunTemperature = experimentData.RunTemperatureName;
            AgentConcentration = string.IsNullOrEmpty(experimentData.AgentConcentration) ? emptyEntry : experimentData.AgentConcentration;
            StartedBy = string.IsNullOrEmpty(experimentData.User) ? emptyEntry : experimentData.User;
            ShowStartedBy = true;
            ProtocolName = experimentData.Protocol.Name;
            ExperimentName = experimentData.ExperimentName;
            ExperimentType = experimentData.ExperimentType;
            ExperimentResult = experimentData.ExperimentResult;
            InstrumentName = experimentData.InstrumentInfo?.InstrumentName;
            // A null instrument name interpolates as empty text, so the result then ends with " /
            // ".
            RunTemperatureAndInstrumentName = $"{RunTemperature} / {InstrumentName}";
            InstrumentNameAndCoreSN = $"{InstrumentName} / {experimentData.CoreSN}";
            // Channel numbers of enabled, non-null samples in sample order; an empty list when
            // Samples is null.
            ActiveChannels = experimentData.Samples?.Where(x => x != null && x.Enabled).Select(x => x.Channel).ToList() ?? new List<int>();
            StartedTime = experimentData.Protocol.StartedTime;
            CompletedTime = experimentData.Protocol.CompletedTime;
            // The first step whose StepID equals the resume ID; when none matches, ResumedStep
            // stays null and its summary row is skipped below.
            var resumeStep = experimentData.Protocol.Steps.FirstOrDefault(x => x.StepID == experimentData.ResumeStepID);
            if (resumeStep != null)
            {
                ResumedStep = resumeStep.Name;
            }
            // Experiment runs show, in order: name, cartridge, protocol, levitation durations and
            // split line (whole number, "N0"), then the temperature/instrument row from the else
            // branch below. Other run types show calibration result and instrument/core serial
            // instead.
            if (IsExperimentRun)
            {
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.ExperimentNameLabel, ExperimentName));
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.CartridgeLabel, Barcode));
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.ProtocolLabel, ProtocolName));

                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.LevitationTimeReportLabel, LevitationActualAndDesignDurations));
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.SplitLineValueLabel, SplitLineValue.ToString("N0") ?? "--"));
            }
            if (!IsExperimentRun)
            {
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.CalibrationResultLabel, CalibrationResult));
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.InstrumentNameAndCoreSNLabel, InstrumentNameAndCoreSN));
            }
            else
            {
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.RunTemperatureAndInstrumentLabel, RunTemperatureAndInstrumentName));
            }

            // ShowStartedBy was set to true above, so the constructor always adds this row.
            if (ShowStartedBy)
            {
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.StartedByLabel, StartedBy));
            }
            // Completed time is always listed, with "_" when absent; the resumed step is listed
            // only when one was found.
            _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.CompletedTimeLabel, CompletedTimeFull));
            if (!string.IsNullOrWhiteSpace(ResumedStep))
            {
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.ResumedStepLabel, ResumedStep));
            }

            // Runs last, after the summary, and fills RunSteps and ImageRunSteps.
            ProcessRunSteps();
        }

        /// <summary>
        /// Clears ImageData on every image in all scan sets and in the final set. The step
        /// view-models hold those same set objects, so their images lose pixel data too. Afterwards
        /// _runData is null, and GetStepImageStep or UpdateSampleNamesByImageSet would throw.
        /// </summary>
        public void Dispose()
        {
            var allSetsImages = _runData.ImageScanSets.SelectMany(x => x.Images);
            foreach (var lxImage in allSetsImages) lxImage.ImageData = null;
            var finalSetImages = _runData.FinalImageSet?.Images;
            if (finalSetImages != null)
            {
                foreach (var lxImage in finalSetImages) lxImage.ImageData = null;
            }

            foreach (var step in _runSteps)
            {
                step.Dispose();
            }
            _runSteps.Clear();
            foreach (var step in _imageRunSteps)
            {
                step.Dispose();
            }
            _runSteps.Clear();
            _imageRunSteps.Clear();
            _runData = null;
        }

        /// <summary>
        /// Every scan set recorded for the given step ID, as a deferred query over the current run
        /// data.
        /// </summary>
        private IEnumerable<ExperimentImageSet> GetStepImageStep(string stepID)
        {
            return _runData.ImageScanSets.Where(x => x.StepID == stepID);
        }

        /// <summary>
        /// One step view-model per protocol step in protocol order. A step goes into ImageRunSteps
        /// only when at least one scan set has its StepID. ImageScanType is not computed here;
        /// callers use UpdateImageScanType for that.
        /// </summary>
        private void ProcessRunSteps()
        {
            foreach (var protocolstep in _runData.ExperimentData.Protocol.Steps)
            {
                ExperimentRunStepVM stepVM = new ExperimentRunStepVM(protocolstep);
                // Deferred query enumerated by Any and again inside SetStepImageSets.
                var sets = _runData.ImageScanSets.Where(x => x.StepID == protocolstep.StepID);
                _runSteps.Add(stepVM);
                if (sets.Any())
                {
                    stepVM.SetStepImageSets(sets);
                    _imageRunSteps.Add(stepVM);
                }
            }
        }
        #endregion

        #region Public Properties

        public double SplitLineValue
        {
            get { return _splitLineValue; }
            private set
            {
                _splitLineValue = value;
                OnPropertyChanged(nameof(SplitLineValue));
            }
        }
        public string BrightFieldButtonLabel
        {
            get { return _brightFieldButtonLabel; }
            set
            {
                _brightFieldButtonLabel = value;
                OnPropertyChanged(nameof(BrightFieldButtonLabel));
            }
        }
        public string RedFieldButtonLabel
        {
            get { return _redFieldButtonLabel; }
            set
            {
                _redFieldButtonLabel = value;
                OnPropertyChanged(nameof(RedFieldButtonLabel));
            }
        }
        public string GreenFieldButtonLabel
        {
            get { return _greenFieldButtonLabel; }
            set
            {
                _greenFieldButtonLabel = value;
                OnPropertyChanged(nameof(GreenFieldButtonLabel));
            }
        }
        public string Barcode
        {
            get { return _barcode; }
            set
            {
                _barcode = value;
                OnPropertyChanged(nameof(Barcode));
            }
        }
        public Guid ExperimentGuid
        {
            get { return _experimentGuid; }
            set
            {
                _experimentGuid = value; 
                OnPropertyChanged(nameof(ExperimentGuid));
            }
        }
        public string ExperimentFolderPath
        {
            get { return _experimentFolderPath; }
            set
            {
                _experimentFolderPath = value;
                OnPropertyChanged(nameof(ExperimentFolderPath));
            }
        }
        public string ExperimentImageSubFolderPath
        {
            get { return _experimentImageSubFolderPath; }
            set
            {
                _experimentImageSubFolderPath = value;
                OnPropertyChanged(nameof(ExperimentImageSubFolderPath));
            }
        }
        public string ExperimentReportSubFolderPath
        {
            get { return _experimentReportSubFolderPath; }
            set
            {
                _experimentReportSubFolderPath = value;
                OnPropertyChanged(nameof(ExperimentReportSubFolderPath));
            }
        }
        public DateTimeOffset? StartedTime
        {
            get { return _startedTime; }
            set
            {
                _startedTime = value;
                OnPropertyChanged(nameof(StartedTime));
            }
        }

        public string ResumedStep
        {
            get { return _resumedStep; }
            set
            {
                _resumedStep = value;
                OnPropertyChanged(nameof(ResumedStep));
            }
        }

        public List<Tuple<string, string>> RunSummaryItems
        {
            get { return _runSummaryItems; }
            set 
            { 
                _runSummaryItems = value;
                OnPropertyChanged(nameof(RunSummaryItems));
            }
        }
        public DateTimeOffset? CompletedTime
        {
            get { return _completedTime; }
            set
            {
                _completedTime = value;
                OnPropertyChanged(nameof(CompletedTime));
            }
        }
        /// <summary>
        /// Formats with the "g" pattern (short date and short time in the current culture), or "_"
        /// when no completion time is recorded.
        /// </summary>
        public string CompletedTimeFull
        {
            get
            {
                if (CompletedTime != null)
                {
                    return CompletedTime.Value.ToString("g");
                }
                else
                {
                    return "_";
                }
            }
        }
        public string RunTemperature
        {
            get { return _runTemperature; }
            set
            {
                _runTemperature = value;
                OnPropertyChanged(nameof(RunTemperature));
            }
        }
        public string RunTemperatureAndInstrumentName
        {
            get { return _runTemperatureAndInstrumentName; }
            set
            {
                _runTemperatureAndInstrumentName = value;
                OnPropertyChanged(nameof(RunTemperatureAndInstrumentName));
            }
        }
        public string InstrumentNameAndCoreSN
        {
            get { return _instrumentNameAndCoreSN; }
            set
            {
                _instrumentNameAndCoreSN = value;
                OnPropertyChanged(nameof(InstrumentNameAndCoreSN));
            }
        }
        public int? ProtocolLevitationDuration
        {
            get { return _protocolLevitationDuration; }
            set
            {
                _protocolLevitationDuration = value;
                OnPropertyChanged(nameof(ProtocolLevitationDuration));
            }
        }
        public int? AverageSampleLevitationDuration
        {
            get { return _averageSampleLevitationDuration; }
            set
            {
                _averageSampleLevitationDuration = value;
                OnPropertyChanged(nameof(AverageSampleLevitationDuration));
            }
        }
 
        /// <summary>
        /// Shows actual over design time. Average 12 and protocol 15 give "12 min  /  15 min". A
        /// protocol value of null or 0 gives "12 min  /  _". A null average leaves the number out,
        /// giving " min  /  ...".
        /// </summary>
        public string LevitationActualAndDesignDurations
        {
            get 
            {
                if (ProtocolLevitationDuration == null || ProtocolLevitationDuration == 0)
                {
                    return $"{AverageSampleLevitationDuration} min  /  _";
                }
                return $"{AverageSampleLevitationDuration} min  /  {ProtocolLevitationDuration} min";
            }
        }
        public string AgentConcentration
        {
            get { return _agentConcentration; }
            set
            {
                _agentConcentration = value;
                OnPropertyChanged(nameof(AgentConcentration));
            }
        }
        public string ExperimentNotes
        {
            get { return _experimentNotes; }
            set
            {
                _experimentNotes = value;
                OnPropertyChanged(nameof(ExperimentNotes));
            }
        }
        /// <summary>
        /// Assigned only in the constructor; it holds one entry per sample slot, including "Not
        /// used" slots.
        /// </summary>
        public List<string> SampleNames
        {
            get { return _sampleNames; }
            private set
            {
                _sampleNames = value;
                OnPropertyChanged(nameof(SampleNames));
            }
        }

        /// <summary>
        /// Per-image-set copy of SampleNames, filled by UpdateSampleNamesByImageSet.
        /// </summary>
        public List<string> ImageSetSampleNames
        {
            get { return _imageSetSampleNames; }
            private set 
            {
                _imageSetSampleNames = value;
                OnPropertyChanged(nameof(ImageSetSampleNames));
            }
        }
        public List<string> ImageSetSteps
        {
            get { return _imageSetSteps; }
            private set
            {
                _imageSetSteps = value;
                OnPropertyChanged(nameof(ImageSetSteps));
            }
        }
        public List<ImagingModeName?> ImagingModes
        {
            get { return _imagingModes; }
            private set 
            {
                _imagingModes = value;
                OnPropertyChanged(nameof(ImagingModes));
            }
        }
        public bool ShowStartedBy
        {
            get { return _showStartedBy; }
            set
            {
                _showStartedBy = value;
                OnPropertyChanged(nameof(ShowStartedBy));
            }
        }
        public string StartedBy
        {
            get { return _startedBy; }
            set
            {
                _startedBy = value;
                OnPropertyChanged(nameof(StartedBy));
            }
        }
        public string ProtocolName
        {
            get { return _protocolName; }
            set 
            { 
                _protocolName = value;
                OnPropertyChanged(nameof(ProtocolName));
            }
        }
        public string ExperimentName
        {
            get { return _experimentName; }
            set
            {
                _experimentName = value;
                OnPropertyChanged(nameof(ExperimentName));
            }
        }

        public ExperimentType ExperimentType
        {
            get { return _experimentType; }
            set
            {
                _experimentType = value;
                OnPropertyChanged(nameof(ExperimentType));
            }
        }

        public bool? ExperimentResult
        {
            get { return _experimentResult; }
            set
            {
                _experimentResult = value;
                OnPropertyChanged(nameof(ExperimentResult));
            }
        }

        public string InstrumentName
        {
            get { return _instrumentName; }
            set
            {
                _instrumentName = value;
                OnPropertyChanged(nameof(InstrumentName));
            }
        }

        public List<int> ActiveChannels
        {
            get { return _activeChannels; }
            set
            {
                _activeChannels = value;
                OnPropertyChanged(nameof(ActiveChannels));
            }
        }
        /// <summary>
        /// Only the Experiment type counts as an experiment run; every other type takes the
        /// calibration layout in the summary.
        /// </summary>
        public bool IsExperimentRun => ExperimentType == ExperimentType.Experiment;

        /// <summary>
        /// Both null and false map to Fail; only true gives Pass.
        /// </summary>
        public string CalibrationResult
        {
            get
            {
                if (ExperimentResult == null || ExperimentResult == false)
                {
                    return BranoTroStrings.Fail;
                }
                else
                {
                    return BranoTroStrings.Pass;
                }
            }
        }

        public string SummaryTitle
        {
            get
            {
                if (IsExperimentRun) return BranoTroStrings.RunSummaryLabel;

                return BranoTroStrings.ProtocolSummaryLabel;
            }
        }

        public ObservableCollection<ExperimentRunStepVM> RunSteps
        {
            get { return _runSteps; }
            private set 
            { 
                _runSteps = value;
                OnPropertyChanged(nameof(RunSteps));
            }
        }
        public ObservableCollection<ExperimentRunStepVM> ImageRunSteps
        {
            get { return _imageRunSteps; }
            private set
            {
                _imageRunSteps = value;
                OnPropertyChanged(nameof(ImageRunSteps));
            }
        }
        #endregion

        /// <summary>
        /// Works on a copy so SampleNames is never changed. With a null set, the copy is used
        /// unchanged. Otherwise it looks at all scan sets that share the given set's StepID, not
        /// only the given set, and collects their channel numbers. Position i is matched to channel
        /// i+1. For example, names ["A","B","C"] with channels {1,3} give ["A","Not used","C"].
        /// </summary>
        public void UpdateSampleNamesByImageSet(IImageSet set)
        {
            if (set == null)
            {
                ImageSetSampleNames = SampleNames.ToList();
                return;
            }
            var tempSamples = SampleNames.ToList();
            var unionLxImages = GetStepImageStep(set.StepID).SelectMany(x => x.Images);
            // Distinct channel numbers across the step's images; a step with no images marks every
            // sample "Not used".
            var availableChannels = unionLxImages.Select(x => x.ChannelInfo.Channel).Distinct().ToList();
            for (int i = 0; i < tempSamples.Count; i++)
            {
                if (!availableChannels.Contains(i + 1))
                {
                    tempSamples[i] = "Not used";
                }
            }
            ImageSetSampleNames = tempSamples;
        }
    }
}
