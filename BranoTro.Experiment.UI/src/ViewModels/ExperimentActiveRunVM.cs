/*
 * Builds a display model for one experiment or calibration run from an ExperimentData record. The
 * constructor copies the record's fields into properties that raise PropertyChanged, replaces
 * empty notes, concentration and user with "-", and composes the joined display strings. It then
 * wraps each sample in an ExperimentRunSampleVM, subscribes to that sample's split-line events,
 * and fills the label/value run summary with rows chosen by experiment type. All samples share one
 * split value unless individual split lines are on. Turning individual sample collection off also
 * turns individual split lines off. Split-line changes are reported through two parameterless
 * events, not through PropertyChanged.
 */
using BranoTro.Common;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.Strings.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BranoTro.Experiment.UI.ViewModels
{
    public class ExperimentActiveRunVM : INotifyPropertyChanged
    {
        private string _barcode;
        private Guid _experimentGuid;
        private string _experimentFolderPath;
        private string _experimentRawImageSubFolderPath;
        private string _experimentProcessedImageSubFolderPath;
        private string _experimentReportSubFolderPath;
        private DateTimeOffset? _startedTime;
        private DateTimeOffset? _completedTime;
        private string _resumedStep;
        private string _runTemperature;
        private int? _protocolLevitationDuration;
        private int? _averageSampleLevitationDuration;
        private int? _minSampleLevitationDuration;
        /// <summary>
        /// Both flags start true, but the constructor always overwrites them from the record.
        /// </summary>
        private bool _samplesCollected = true;
        private bool _levitationDurationDefined = true;
        private string _agentConcentration;
        private string _experimentNotes;
        /// <summary>
        /// Filled only by the constructor, so each row holds the value it had at that time and does
        /// not follow later property changes.
        /// </summary>
        private List<Tuple<string, string>> _runSummaryItems = new List<Tuple<string, string>>();
        private List<ImagingModeName?> _imagingModes = new List<ImagingModeName?>();
        private bool _showStartedBy;
        private string _startedBy = string.Empty;
        private string _protocolName;
        private string _protocolNameAndRunTemperature;
        private string _experimentName;
        private ExperimentType _experimentType;
        private bool? _experimentResult;
        private bool? _deviationFound;
        private string _instrumentName;
        private string _runTemperatureAndInstrumentName;
        private string _instrumentNameAndCoreSN;
        /// <summary>
        /// Owned list of sample view models, built once in the constructor and exposed only as
        /// copies through Samples.
        /// </summary>
        private List<ExperimentRunSampleVM> _samples = new List<ExperimentRunSampleVM>();
        private bool _individualSplitLines;
        private bool _individualSampleCollection;
        /// <summary>
        /// Source record, kept so callers can reach fields this view model does not copy.
        /// </summary>
        private ExperimentData _runData;
        private IList<int> _activeChannels = new List<int>();


        public ExperimentData RunData => _runData;
        /// <summary>
        /// Raised when split values or split-line mode may have changed, with no arguments, so
        /// handlers must read SplitLineValues or the mode properties themselves.
        /// </summary>
        public event Action SplitLinePropertyChanged;
        /// <summary>
        /// Raised whenever any sample reports a change in its split-line error state; read
        /// SplitLineValueHasError for the combined result.
        /// </summary>
        public event Action SplitLineValueHasErrorPropertyChanged;


        public ExperimentActiveRunVM(ExperimentData ed)
        {
            // Placeholder for missing free-text fields, unlike the "_" that the computed display
            // properties return for missing values.
            var unspecifiedStr = "-";
            _runData = ed;

            ExperimentGuid = ed.ExperimentGuid;
            Barcode = ed.Barcode;
            ExperimentNotes = string.IsNullOrEmpty(ed.Notes) ? unspecifiedStr : ed.Notes;
            ProtocolLevitationDuration = ed.ProtocolTotalLevitationDurationMin;
            AverageSampleLevitationDuration = ed.AverageSampleLevitationDurationMin;
            MinSampleLevitationDuration = ed.MinSampleLevitationDurationMin;
            SamplesCollected = ed.SamplesCollected;
            LevitationDurationDefined = ed.LevitationDurationDefined;
            ImagingModes = ed.GetAllImagingModes();
            ExperimentFolderPath = ed.ExperimentFolderName;
            ExperimentProcessedImagesSubFolderPath = ed.ProcessedImagesSubFolder;
            ExperimentRawImagesSubFolderPath = ed.RawImagesSubFolder;
            ExperimentReportSubFolderPath = ed.ReportSubFolder;
            RunTemperature = ed.RunTemperatureName;
            AgentConcentration = string.IsNullOrEmpty(ed.AgentConcentration) ? unspecifiedStr : ed.AgentConcentration;
            StartedBy = string.IsNullOrEmpty(ed.User) ? unspecifiedStr : ed.User;
            ShowStartedBy = true;
            ProtocolName = ed.Protocol.Name;
            // Relies on RunTemperature being set above; a null temperature concatenates as empty,
            // giving "Name / ".
            ProtocolNameAndRunTemperature = ed.Protocol.Name + " / " + RunTemperature;
            ExperimentName = ed.ExperimentName;
            ExperimentType = ed.ExperimentType;
            ExperimentResult = ed.ExperimentResult;
            DeviationFound = ed.DeviationFound;
            // When InstrumentInfo is null the name is null, so the two joined strings below begin
            // with an empty part, for example "X / " and " / X".
            InstrumentName = ed.InstrumentInfo?.InstrumentName;
            RunTemperatureAndInstrumentName = RunTemperature + " / " + InstrumentName;
            InstrumentNameAndCoreSN = InstrumentName + " / " + ed.CoreSN;
            StartedTime = ed.Protocol.StartedTime;
            CompletedTime = ed.Protocol.CompletedTime;
            // A ResumeStepID that matches no step leaves ResumedStep null, which also keeps the
            // resumed-step row out of the summary.
            var s = ed.Protocol.Steps.FirstOrDefault(x => x.StepID == ed.ResumeStepID);
            if (s != null)
            {
                ResumedStep = s.Name;
            }
            // Set before the samples are added, so the copy step in the IndividualSplitLines
            // setter finds no samples yet, and no handler can be subscribed to
            // SplitLinePropertyChanged during construction.
            IndividualSplitLines = ed.IndividualSplitLines;
            // If the record has individual split lines on but individual sample collection off,
            // this setter switches IndividualSplitLines back to false.
            IndividualSampleCollection = ed.IndividualSampleCollection;

            // Each sample view model is subscribed for the life of this object and is never
            // unsubscribed.
            foreach (var s1 in ed.Samples)
            {
                var rs = new ExperimentRunSampleVM(s1);
                _samples.Add(rs);
                rs.SplitLineValueChanged += Svm_SplitLineValueChanged;
                rs.SplitLineValueHasErrorChanged += Svm_SplitLineValueHasErrorChanged;
            }
            // Channel numbers of the enabled samples, in sample order; disabled samples are left
            // out, so this can hold fewer entries than Samples.
            ActiveChannels = _samples?.Where(x => x.Enabled).Select(x => x.Channel).ToList();

            // Experiment runs get six descriptive rows; any other type gets protocol, calibration
            // result and instrument rows.
            if (IsExperimentRun)
            {
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.ExperimentNameLabel, ExperimentName));
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.CartridgeLabel, Barcode));
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.ProtocolAndTemperatureLabel, ProtocolNameAndRunTemperature));
                // Evaluated once here, so the levitation text is fixed in the summary even if the
                // duration properties change later.
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.LevitationTimeReportLabel, LevitationActualAndDesignDurations));
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.SampleCollectionLabel, SampleCollectionMethodStr));
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.InstrumentNameAndCoreSNLabel, InstrumentNameAndCoreSN));
            }
            else
            {
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.ProtocolLabel, ProtocolName));
                // Computed from ExperimentResult and DeviationFound, which are both set earlier in
                // the constructor.
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.CalibrationResultLabel, CalibrationResult));
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.InstrumentNameAndCoreSNLabel, InstrumentNameAndCoreSN));
            }
            

            // ShowStartedBy was set to true above, so this row is always added during
            // construction.
            if (ShowStartedBy)
            {
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.StartedByLabel, StartedBy));
            }

            // Always added; shows "_" when the run has no completion time.
            _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.CompletedTimeLabel, CompletedTimeFull));

            if (!string.IsNullOrWhiteSpace(ResumedStep))
            {
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.ResumedStepLabel, ResumedStep));
            }

            if (ed.UpdatedByUser != null)
            {
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.UpdatedByReportLabel, $"{ed.UpdatedByUser}"));
            }

            if (ed.UpdatedTime != null)
            {
                // "g" is the culture-dependent general short date and short time format.
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.UpdatedTimeReportLabel, $"{ed.UpdatedTime.Value.ToString("g")}"));
            }
        }

        /// <summary>
        /// Returns one value per sample in sample order, disabled samples included. Samples is
        /// never null here because its getter always builds a list, so the empty branch is only a
        /// guard.
        /// </summary>
        public List<double> GetSampleSplitValues()
        {
            if (Samples == null)
            {
                return new List<double>();
            }
            return Samples.Select(x => x.SplitValue).ToList();
        }

        /// <summary>
        /// When split lines are shared, the value reported by one sample is pushed to every sample,
        /// including the sender. The change event is raised in both modes, but a null sender is
        /// ignored and raises nothing.
        /// </summary>
        private void Svm_SplitLineValueChanged(ExperimentRunSampleVM svm, double obj)
        {
            if (svm != null)
            {
                if (!IndividualSplitLines)
                {
                    foreach (var s in Samples)
                    {
                        if (s != null)
                        {
                            s.SplitValue = obj;
                        }
                    }
                }

                SplitLinePropertyChanged?.Invoke();
            }
        }

        /// <summary>
        /// Only forwards the change; the combined state is recomputed each time
        /// SplitLineValueHasError is read.
        /// </summary>
        private void Svm_SplitLineValueHasErrorChanged(ExperimentRunSampleVM svm, bool obj)
        {
            SplitLineValueHasErrorPropertyChanged?.Invoke();
        }

        /// <summary>
        /// Returns a new list on every read, so adding or removing entries does not affect this
        /// model, while changes to the sample objects themselves do.
        /// </summary>
        public IList<ExperimentRunSampleVM> Samples { get => _samples.ToList(); }
        /// <summary>
        /// The getter hands out a copy, but the setter keeps the caller's list itself and raises
        /// PropertyChanged.
        /// </summary>
        public IList<int> ActiveChannels { get => _activeChannels.ToList(); set { _activeChannels = value; OnPropertyChanged(); } }
        /// <summary>
        /// True when at least one sample reports an error; false when there are no samples.
        /// </summary>
        public bool SplitLineValueHasError => _samples?.Any(x => x.SplitLineValueHasError) ?? false;

        /// <summary>
        /// Barcode for experiment cartridge.
        /// </summary>
        public string Barcode
        {
            get => _barcode; set
            {
                _barcode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Guid of experiment
        /// </summary>
        public Guid ExperimentGuid
        {
            get => _experimentGuid; set
            {
                _experimentGuid = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Path to experiment folder
        /// </summary>
        public string ExperimentFolderPath
        {
            get => _experimentFolderPath; set
            {
                _experimentFolderPath = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Containing folder for experiment raw images
        /// </summary>
        public string ExperimentRawImagesSubFolderPath
        {
            get => _experimentRawImageSubFolderPath; set
            {
                _experimentRawImageSubFolderPath = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Containing folder for experiment processed images
        /// </summary>
        public string ExperimentProcessedImagesSubFolderPath
        {
            get => _experimentProcessedImageSubFolderPath; set
            {
                _experimentProcessedImageSubFolderPath = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Computed on each read and never announced through PropertyChanged, so bindings refresh
        /// only when they read it again.
        /// </summary>
        public string CalibrationResult
        {
            get => ExperimentData.ExperimentResultString(ExperimentResult, DeviationFound);
        }

        /// <summary>
        /// Containing folder for experiment report
        /// </summary>
        public string ExperimentReportSubFolderPath
        {
            get => _experimentReportSubFolderPath; set
            {
                _experimentReportSubFolderPath = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Start Time of experiment
        /// </summary>
        public DateTimeOffset? StartedTime
        {
            get => _startedTime; set
            {
                _startedTime = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Resumed step name in step times box
        /// </summary>
        public string ResumedStep
        {
            get => _resumedStep; set
            {
                _resumedStep = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Completed time for report and step times box in summary
        /// </summary>
        public DateTimeOffset? CompletedTime
        {
            get => _completedTime; set
            {
                _completedTime = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Full completed time to display for summary tab
        /// </summary>
        public string CompletedTimeFull
        {
            // Returns "_" rather than an empty string when no completion time is known, matching
            // the other computed display values.
            get
            {
                if (CompletedTime.HasValue)
                {
                    return CompletedTime.Value.ToString("g");
                }
                return "_";
            }
        }

        /// <summary>
        /// Equipment run temperature
        /// </summary>
        public string RunTemperature
        {
            get => _runTemperature; set
            {
                _runTemperature = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Equipment run temperature and instrument name
        /// </summary>
        public string RunTemperatureAndInstrumentName
        {
            get => _runTemperatureAndInstrumentName; set
            {
                _runTemperatureAndInstrumentName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Instrument name and serial number for report
        /// </summary>
        public string InstrumentNameAndCoreSN
        {
            get => _instrumentNameAndCoreSN; set
            {
                _instrumentNameAndCoreSN = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Total design levitation duration in minutes.
        /// </summary>
        public int? ProtocolLevitationDuration
        {
            get => _protocolLevitationDuration; set
            {
                _protocolLevitationDuration = value;
                OnPropertyChanged();
            }
        }

        public int? AverageSampleLevitationDuration
        {
            get => _averageSampleLevitationDuration; set
            {
                _averageSampleLevitationDuration = value;
                OnPropertyChanged();
            }
        }

        public int? MinSampleLevitationDuration
        {
            get => _minSampleLevitationDuration; set
            {
                _minSampleLevitationDuration = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Set to false when samples are discarded for this dataset.
        /// </summary>
        public bool SamplesCollected
        {
            get => _samplesCollected; set
            {
                _samplesCollected = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Set to false when we don't know how long the experiment levitated, such as
        /// counters that just levitated until all particles passed through.
        /// </summary>
        public bool LevitationDurationDefined
        {
            get => _levitationDurationDefined; set
            {
                _levitationDurationDefined = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// String presenting actual levitation duration and the design duration, format: _min  /  _min
        /// </summary>
        public string LevitationActualAndDesignDurations
        {
            // Example: duration defined, minimum sample 25, protocol 30 gives "25 <minute label>
            // /  30 <minute label>". A protocol value of 0 or null gives "25 <minute label>  /
            // _", a null minimum leaves the first number empty, and an undefined duration gives
            // "_".
            get
            {
                if (LevitationDurationDefined == true)
                {
                    if (ProtocolLevitationDuration == null || ProtocolLevitationDuration == 0)
                    {
                        return ($"{MinSampleLevitationDuration} {BranoTroStrings.AbbreviatedMinuteLabel}  /  _");
                    }

                    return ($"{MinSampleLevitationDuration} {BranoTroStrings.AbbreviatedMinuteLabel}  /  {ProtocolLevitationDuration} {BranoTroStrings.AbbreviatedMinuteLabel}");
                }

                return "_";
            }
        }

        /// <summary>
        /// Sequential or Parallel mode used
        /// </summary>
        public string SampleCollectionMethodStr
        {
            // Uncollected samples give "_". Otherwise individual collection maps to the sequential
            // label and shared collection maps to the parallel label.
            get
            {
                if (SamplesCollected == true)
                {
                    if (IndividualSampleCollection == true)
                        return BranoTroStrings.SequentialMode;
                    else
                        return BranoTroStrings.ParallelMode;
                }
                return "_";

            }
        }

        /// <summary>
        /// Agent concentration used for this run
        /// </summary>
        public string AgentConcentration
        {
            get => _agentConcentration; set
            {
                _agentConcentration = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Notes applied to this run
        /// </summary>
        public string ExperimentNotes
        {
            get => _experimentNotes; set
            {
                _experimentNotes = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// List of items for run summary, ex: "Cartridge", "Sample Collection"
        /// </summary>
        public List<Tuple<string, string>> RunSummaryItems
        {
            get => _runSummaryItems; set
            {
                _runSummaryItems = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// List of imaging modes used for this run, displayed as icons.
        /// </summary>
        public List<ImagingModeName?> ImagingModes { get => _imagingModes; set { _imagingModes = value; OnPropertyChanged(); } }

        /// <summary>
        /// Whether this run used individual split lines
        /// </summary>
        public bool IndividualSplitLines
        {
            // Acts only on a real change, which prevents repeated notifications and repeated
            // copying.
            get => _individualSplitLines; set
            {
                if (_individualSplitLines != value)
                {
                    _individualSplitLines = value;

                    OnPropertyChanged();

                    // Returning to a shared split line takes the value of the first enabled sample
                    // and writes it to every sample, disabled ones included. If no sample is
                    // enabled, each keeps its own value.
                    if (_individualSplitLines == false)
                    {
                        var s = _samples.FirstOrDefault(x => x.Enabled);
                        if (s != null)
                        {
                            foreach (var s1 in _samples)
                            {
                                s1.SplitValue = s.SplitValue;
                            }
                        }
                    }

                    // Raised after PropertyChanged and after any copying, so handlers see the
                    // unified values.
                    SplitLinePropertyChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Whether this run used individual sample collection
        /// </summary>
        public bool IndividualSampleCollection
        {
            get => _individualSampleCollection;
            set
            {
                // The notifications fire only on a real change, but the check below runs on every
                // assignment.
                if (_individualSampleCollection != value)
                {
                    _individualSampleCollection = value;

                    OnPropertyChanged();

                    SplitLinePropertyChanged?.Invoke();
                }

                // Keeps the rule that individual split lines require individual sample collection.
                // Example: both true, then collection set false raises PropertyChanged and
                // SplitLinePropertyChanged here, then again from the IndividualSplitLines setter,
                // which also unifies the split values.
                if (IndividualSplitLines && !_individualSampleCollection)
                {
                    IndividualSplitLines = false;
                }
            }
        }

        /// <summary>
        /// Gets split lines per sample, only relevant when run used individual split lines
        /// </summary>
        public List<double> SplitLineValues
        {
            get
            {
                // Builds a new list on each read, as GetSampleSplitValues does, and raises no
                // PropertyChanged of its own.
                return GetSampleSplitValues();
            }
        }

        /// <summary>
        /// Whether run summary should show started by user
        /// </summary>
        public bool ShowStartedBy

        {
            // Read only by the constructor when it builds the summary, so changing it afterwards
            // does not add or remove the started-by row.
            get => _showStartedBy; set
            {
                _showStartedBy = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// User for a started run
        /// </summary>
        public string StartedBy
        {
            get => _startedBy; set
            {
                _startedBy = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Name of protocol for this run
        /// </summary>
        public string ProtocolName
        {
            get => _protocolName; set
            {
                _protocolName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Protocol name and run temperature
        /// </summary>
        public string ProtocolNameAndRunTemperature
        {
            get => _protocolNameAndRunTemperature; set
            {
                _protocolNameAndRunTemperature = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Experiment name for this run
        /// </summary>
        public string ExperimentName
        {
            get => _experimentName; set
            {
                _experimentName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Experiment type, run or counter
        /// </summary>
        public ExperimentType ExperimentType
        {
            get => _experimentType; set
            {
                _experimentType = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Calibration result, true or false for fail / passed, null for counters.
        /// </summary>
        public bool? ExperimentResult
        {
            get => _experimentResult; set
            {
                _experimentResult = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Whether a deviation was found between nominal / actuals for this run
        /// </summary>
        public bool? DeviationFound
        {
            get => _deviationFound;
            set
            {
                _deviationFound = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Actual instrument name
        /// </summary>
        public string InstrumentName
        {
            get => _instrumentName; set
            {
                _instrumentName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Is this an experiment run VM or calibration run VM
        /// </summary>
        public bool IsExperimentRun => ExperimentType == ExperimentType.ExperimentRun;

        /// <summary>
        /// Summary title for this run
        /// </summary>
        public string SummaryTitle
        {
            // Any type other than ExperimentRun gets the protocol summary title, the same test
            // IsExperimentRun uses to pick the summary rows.
            get => ExperimentType == ExperimentType.ExperimentRun ? BranoTroStrings.RunSummaryLabel : BranoTroStrings.ProtocolSummaryLabel;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters pass nothing. Computed
        /// properties such as CalibrationResult, CompletedTimeFull and
        /// LevitationActualAndDesignDurations get no notification when their inputs change.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
