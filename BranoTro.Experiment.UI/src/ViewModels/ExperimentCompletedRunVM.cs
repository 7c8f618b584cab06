using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using BranoTro.Common;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Analysis;

namespace BranoTro.Experiment.UI.ViewModels
{
    /// <summary>
    /// View model for a completed run
    /// </summary>
    public class ExperimentCompletedRunVM : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Backing field for ExperimentRunData
        /// </summary>
        private IExperimentRunData _runData;

        /// <summary>
        /// Backing field for Samples
        /// </summary>
        private List<ExperimentRunSampleVM> _samples = new List<ExperimentRunSampleVM>();

        /// <summary>
        /// Backing field for RunSummaryItems
        /// </summary>
        private List<Tuple<string, string>> _runSummaryItems = new List<Tuple<string, string>>();

        /// <summary>
        /// Backing field for RunSummaryCompactItems
        /// </summary>
        private List<Tuple<string, string>> _runSummaryCompactItems = new List<Tuple<string, string>>();

        /// <summary>
        /// Backing field for SamplesCollected
        /// </summary>
        private bool _samplesCollected = true;

        /// <summary>
        /// Backing field for Label 1 under Bright Field button.
        /// </summary>
        private string _brightFieldButtonLabel;

        /// <summary>
        /// Backing field for Label 2 under Red Field button.
        /// </summary>
        private string _redFieldButtonLabel;

        /// <summary>
        /// Backing field for Label 3 under Green Field button.
        /// </summary>
        private string _greenFieldButtonLabel;

        /// <summary>
        /// Backing field for Barcode
        /// </summary>
        private string _barcode;

        /// <summary>
        /// Backing field for ExperimentGuid
        /// </summary>
        private Guid _experimentGuid;

        /// <summary>
        /// Backing field for ExperimentFolderPath
        /// </summary>
        private string _experimentFolderPath;

        /// <summary>
        /// Backing field for ExperimentImageSubFolderPath
        /// </summary>
        private string _experimentImageSubFolderPath;

        /// <summary>
        /// Backing field for ExperimentReportSubFolderPath
        /// </summary>
        private string _experimentReportSubFolderPath;

        /// <summary>
        /// Backing field for StartedTime
        /// </summary>
        private DateTimeOffset? _startedTime;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="runData">The run data to show</param>
        public ExperimentCompletedRunVM(IExperimentRunData runData)
        {
            // runData and its ExperimentData must not be null. The field is set before
            // UpdateRunDataFields because ProcessRunSteps reads _runData.
            _runData = runData;
            UpdateRunDataFields(_runData.ExperimentData);
        }

        /// <summary>
        /// Label under the Bright Field button
        /// </summary>
        public string BrightFieldButtonLabel
        {
            get => _brightFieldButtonLabel;
            set
            {
                _brightFieldButtonLabel = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Label under the Red Field button
        /// </summary>
        public string RedFieldButtonLabel
        {
            get => _redFieldButtonLabel;
            set
            {
                _redFieldButtonLabel = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Label under the Green Field button
        /// </summary>
        public string GreenFieldButtonLabel
        {
            get => _greenFieldButtonLabel;
            set
            {
                _greenFieldButtonLabel = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The cartridge barcode
        /// </summary>
        public string Barcode
        {
            get => _barcode;
            set
            {
                _barcode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The experiment guid
        /// </summary>
        public Guid ExperimentGuid
        {
            get => _experimentGuid;
            set
            {
                _experimentGuid = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The experiment folder path
        /// </summary>
        public string ExperimentFolderPath
        {
            get => _experimentFolderPath;
            set
            {
                _experimentFolderPath = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The experiment image sub folder path
        /// </summary>
        public string ExperimentImageSubFolderPath
        {
            get => _experimentImageSubFolderPath;
            set
            {
                _experimentImageSubFolderPath = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The experiment report sub folder path
        /// </summary>
        public string ExperimentReportSubFolderPath
        {
            get => _experimentReportSubFolderPath;
            set
            {
                _experimentReportSubFolderPath = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The started time
        /// </summary>
        public DateTimeOffset? StartedTime
        {
            get => _startedTime;
            set
            {
                _startedTime = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Copy of the sample view models
        /// </summary>
        public IList<ExperimentRunSampleVM> Samples => _samples.ToList();

        /// <summary>
        /// Backing field for ResumedStep
        /// </summary>
        private string _resumedStep;

        /// <summary>
        /// The name of the step the experiment was resumed at
        /// </summary>
        public string ResumedStep
        {
            get => _resumedStep;
            set
            {
                _resumedStep = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The run summary items
        /// </summary>
        public List<Tuple<string, string>> RunSummaryItems
        {
            get => _runSummaryItems;
            set
            {
                _runSummaryItems = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// RunSummaryItems plus Experiment Notes if there's any.
        /// </summary>
        public List<Tuple<string, string>> RunSummaryItemsWithNotes
        {
            get
            {
                // Works on a copy, so the notes row never enters _runSummaryItems. The notes row
                // is always appended, even when ExperimentNotes is null or empty.
                List<Tuple<string, string>> retVal = _runSummaryItems.ToList();
                retVal.Add(new Tuple<string, string>(BranoTroStrings.ExperimentNotesLabel, 
                                                    ExperimentNotes));

                return retVal;
            }
        }

        /// <summary>
        /// The compact run summary items
        /// </summary>
        public List<Tuple<string, string>> RunSummaryCompactItems
        {
            get => _runSummaryCompactItems;
            set
            {
                _runSummaryCompactItems = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Backing field for CompletedTime
        /// </summary>
        private DateTimeOffset? _completedTime;

        /// <summary>
        /// The completed time
        /// </summary>
        public DateTimeOffset? CompletedTime
        {
            get => _completedTime;
            set
            {
                _completedTime = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// CompletedTime in full string format
        /// </summary>
        public string CompletedTimeFull => CompletedTime == null ? "_" : CompletedTime.Value.ToString("g");

        /// <summary>
        /// Backing field for RunTemperature
        /// </summary>
        private string _runTemperature;

        /// <summary>
        /// Backing field for ProtocolNameAndRunTemperature
        /// </summary>
        private string _protocolNameAndRunTemperature;

        /// <summary>
        /// Backing field for RunTemperatureAndInstrumentName
        /// </summary>
        private string _runTemperatureAndInstrumentName;

        /// <summary>
        /// Backing field for _instrumentNameAndCoreSN
        /// </summary>
        private string _instrumentNameAndCoreSN;

        /// <summary>
        /// Backing field for ProtocolLevitationDuration
        /// </summary>
        private int? _protocolLevitationDuration;

        /// <summary>
        /// Backing field for AverageSampleLevitationDuration
        /// </summary>
        private int? _averageSampleLevitationDuration;

        /// <summary>
        /// Backing field for MinSampleLevitationDuration
        /// </summary>
        private int? _minSampleLevitationDuration;

        /// <summary>
        /// The split values of the samples
        /// </summary>
        public List<double> GetSampleSplitValues()
        {
            // Samples builds a new list on every read. The order is that of _samples, i.e. the
            // order in which channels were first seen in ed.Samples.
            if (Samples == null)
            {
                return new List<double>();
            }
            return Samples.Select(x => x.SplitValue).ToList();
        }

        /// <summary>
        /// The run temperature
        /// </summary>
        public string RunTemperature
        {
            get => _runTemperature;
            set
            {
                _runTemperature = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The protocol name and run temperature
        /// </summary>
        public string ProtocolNameAndRunTemperature
        {
            get => _protocolNameAndRunTemperature;
            set
            {
                _protocolNameAndRunTemperature = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The run temperature and instrument name
        /// </summary>
        public string RunTemperatureAndInstrumentName
        {
            get => _runTemperatureAndInstrumentName;
            set
            {
                _runTemperatureAndInstrumentName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The instrument name and Core SN
        /// </summary>
        public string InstrumentNameAndCoreSN
        {
            get => _instrumentNameAndCoreSN;
            set
            {
                _instrumentNameAndCoreSN = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The protocol's defined total levitation duration
        /// </summary>
        public int? ProtocolLevitationDuration
        {
            get => _protocolLevitationDuration;
            set
            {
                _protocolLevitationDuration = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Average sample total levitation duration
        /// </summary>
        public int? AverageSampleLevitationDuration
        {
            get => _averageSampleLevitationDuration;
            set
            {
                _averageSampleLevitationDuration = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Minimum sample total levitation duration
        /// </summary>
        public int? MinSampleLevitationDuration
        {
            get => _minSampleLevitationDuration;
            set
            {
                _minSampleLevitationDuration = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Whether fractions have been or are to be collected
        /// </summary>
        public bool SamplesCollected
        {
            get => _samplesCollected;
            set
            {
                _samplesCollected = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Backing field for LevitationDurationDefined
        /// </summary>
        private bool _levitationDurationDefined = true;

        /// <summary>
        /// Whether the levitation duration is defined
        /// </summary>
        public bool LevitationDurationDefined
        {
            get => _levitationDurationDefined;
            set
            {
                _levitationDurationDefined = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Levitation duration plus the design duration
        /// </summary>
        public string LevitationActualAndDesignDurations
        {
            get
            {
                // When the duration is not defined, the whole value is "_" whatever the numbers
                // are.
                if (!LevitationDurationDefined)
                {
                    return "_";
                }
                if (ProtocolLevitationDuration == null ||
                ProtocolLevitationDuration == 0)
                {
                    // Example: minimum 42 and protocol 45 give "42 <minute label>  /  45 <minute
                    // label>". A protocol duration of null or 0 replaces the second half with "_".
                    // A null minimum leaves the number empty.
                    return $"{MinSampleLevitationDuration} {BranoTroStrings.AbbreviatedMinuteLabel}  /  _";
                }
                else
                {
                    return $"{MinSampleLevitationDuration} {BranoTroStrings.AbbreviatedMinuteLabel}  /  {ProtocolLevitationDuration} {BranoTroStrings.AbbreviatedMinuteLabel}";
                }
            }
        }

        /// <summary>
        /// Sample collection method string
        /// </summary>
        public string SampleCollectionMethodStr
        {
            get
            {
                if (SamplesCollected == false)
                {
                    return "_";
                }
                else if (IndividualSampleCollection)
                {
                    return BranoTroStrings.SequentialMode;
                }
                else
                {
                    return BranoTroStrings.ParallelMode;
                }
            }
        }

        /// <summary>
        /// Is sample collection individual?
        /// </summary>
        public bool IndividualSampleCollection => ExperimentRunData.ExperimentData.IndividualSampleCollection;

        /// <summary>
        /// Are the split lines of sample collection independently positioned?
        /// </summary>
        public bool IndividualSplitLines => ExperimentRunData.ExperimentData.IndividualSplitLines;

        /// <summary>
        /// Backing field for AgentConcentration
        /// </summary>
        private string _agentConcentration;

        /// <summary>
        /// Backing field for ExperimentNotes
        /// </summary>
        private string _experimentNotes;

        /// <summary>
        /// The agent concentration
        /// </summary>
        public string AgentConcentration
        {
            get => _agentConcentration;
            set
            {
                _agentConcentration = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The experiment notes
        /// </summary>
        public string ExperimentNotes
        {
            get => _experimentNotes;
            set
            {
                _experimentNotes = value;
                OnPropertyChanged();
                // ExperimentNotesDisplay derives from this field, so it is notified here.
                OnPropertyChanged(nameof(ExperimentNotesDisplay));
            }
        }

        /// <summary>
        /// ExperimentNotes if not empty or '-'
        /// </summary>
        public string ExperimentNotesDisplay
        {
            get
            {
                // Null, empty or whitespace-only notes display as "-".
                if (!string.IsNullOrWhiteSpace(_experimentNotes))
                {
                    return _experimentNotes;
                }
                return "-";
            }
        }

        /// <summary>
        /// Backing field for ImageSetSteps
        /// </summary>
        private List<string> _imageSetSteps = new List<string>();

        /// <summary>
        /// Backing field for ImagingModes
        /// </summary>
        private List<ImagingModeName?> _imagingModes = new List<ImagingModeName?>();

        /// <summary>
        /// The steps that have image sets
        /// </summary>
        public List<string> ImageSetSteps
        {
            get => _imageSetSteps;
            private set
            {
                _imageSetSteps = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The imaging modes used in imageSets within the experiment
        /// </summary>
        public List<ImagingModeName?> ImagingModes
        {
            get => _imagingModes;
            private set
            {
                _imagingModes = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Backing field for ShowStartedBy
        /// </summary>
        private bool _showStartedBy = false;

        /// <summary>
        /// Backing field for StartedBy
        /// </summary>
        private string _startedBy = string.Empty;

        /// <summary>
        /// Backing field for UpdatedBy
        /// </summary>
        private string _updatedBy = string.Empty;

        /// <summary>
        /// Backing field for protocol name
        /// </summary>
        private string _protocolName;

        /// <summary>
        /// Backing field for experiment name
        /// </summary>
        private string _experimentName;

        /// <summary>
        /// Backing field for ExperimentType
        /// </summary>
        private ExperimentType _experimentType;

        /// <summary>
        /// Backing field for experiment result
        /// </summary>
        private bool? _experimentResult;

        /// <summary>
        /// Backing field for deviation result
        /// </summary>
        private bool? _deviationFound;

        /// <summary>
        /// Backing field for InstrumentName
        /// </summary>
        private string _instrumentName = null;

        /// <summary>
        /// Backing field for LevitationProfile
        /// </summary>
        private bool _levitationProfile = false;

        /// <summary>
        /// Whether to show who started the experiment
        /// </summary>
        public bool ShowStartedBy
        {
            get => _showStartedBy;
            set
            {
                _showStartedBy = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The user who started the experiment
        /// </summary>
        public string StartedBy
        {
            get => _startedBy;
            set
            {
                _startedBy = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The user who remotely changed something (such as sample labels)
        /// </summary>
        public string UpdatedBy
        {
            get => _updatedBy;
            set
            {
                _updatedBy = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The name of the protocol used for the experiment
        /// </summary>
        public string ProtocolName
        {
            get => _protocolName;
            set
            {
                _protocolName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The name of the experiment
        /// </summary>
        public string ExperimentName
        {
            get => _experimentName;
            set
            {
                _experimentName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The type of the experiment, realtime or calibration
        /// </summary>
        public ExperimentType ExperimentType
        {
            get => _experimentType;
            set
            {
                _experimentType = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The result of the experiment
        /// </summary>
        public bool? ExperimentResult
        {
            get => _experimentResult;
            set
            {
                _experimentResult = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The deviation found during the experiment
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
        /// InstrumentName
        /// </summary>
        public string InstrumentName
        {
            get => _instrumentName;
            set
            {
                _instrumentName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Property value for LevitationProfile
        /// </summary>
        public bool LevitationProfile
        {
            get => _levitationProfile;
            set
            {
                _levitationProfile = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The calibration result
        /// </summary>
        public string CalibrationResult
        {
            get
            {
                // Derived from both nullable flags on every read and not notified when they
                // change. The summary rows pick it up when UpdateRunInfo runs.
                return ExperimentData.ExperimentResultString(ExperimentResult, DeviationFound);
            }
        }

        /// <summary>
        /// Title display for the experiment or protocol summary
        /// </summary>
        public string SummaryTitle
        {
            get
            {
                // Any type other than Realtime counts as a protocol summary.
                if (!IsExperimentRun)
                {
                    return BranoTroStrings.ProtocolSummaryLabel;
                }
                return BranoTroStrings.RunSummaryLabel;
            }
        }

        /// <summary>
        /// Backing field for RunSteps
        /// </summary>
        private ObservableCollection<ExperimentRunStepVM> _runSteps = new ObservableCollection<ExperimentRunStepVM>();

        /// <summary>
        /// All experiment run steps to display
        /// </summary>
        public ObservableCollection<ExperimentRunStepVM> RunSteps
        {
            get => _runSteps;
            private set
            {
                _runSteps = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Backing field for ImageRunSteps
        /// </summary>
        private ObservableCollection<ExperimentRunStepVM> _imageRunSteps = new ObservableCollection<ExperimentRunStepVM>();

        /// <summary>
        /// All experiment run steps that have image sets to display
        /// </summary>
        public ObservableCollection<ExperimentRunStepVM> ImageRunSteps
        {
            get => _imageRunSteps;
            private set
            {
                _imageRunSteps = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Backing field for experiment analysis results
        /// </summary>
        private ExperimentAnalysisResults _experimentAnalysisResults = new ExperimentAnalysisResults();

        /// <summary>
        /// Filled with all analysis results for the experiment
        /// </summary>
        public ExperimentAnalysisResults ExperimentAnalysisResults
        {
            get => _experimentAnalysisResults;
            set
            {
                _experimentAnalysisResults = value;
                OnPropertyChanged();
                // Every assignment, null included, re-links all samples to the new results.
                UpdateSampleAnalysisResults();
            }
        }

        /// <summary>
        /// Returns the levitation analysis from the full list of experiment analyses
        /// </summary>
        public AnalysisResult LevitationAnalysisResult => ExperimentAnalysisResults?.Results.FirstOrDefault(x => x?.AnalysisType == AnalysisType.Levitation);

        /// <summary>
        /// Returns the fractionation analysis from the full list of experiment analyses
        /// </summary>
        public AnalysisResult FractionationAnalysisResult => ExperimentAnalysisResults?.Results.FirstOrDefault(x => x?.AnalysisType == AnalysisType.Fractionation);

        /// <summary>
        /// Returns the fluorescence profile analysis from the full list of experiment analyses
        /// </summary>
        public AnalysisResult ProfileAnalysisResult => ExperimentAnalysisResults?.Results.FirstOrDefault(x => x?.AnalysisType == AnalysisType.Profile);

        /// <summary>
        /// Update the per-sample analysis results
        /// </summary>
        private void UpdateSampleAnalysisResults()
        {
            // Every sample is re-linked by Channel. A sample with no result of a type, or whose
            // match has another class, gets null. When ExperimentAnalysisResults is null, all
            // three become null.
            foreach (var sample in Samples)
            {
                // Fractionation results
                sample.FractionationResult = FractionationAnalysisResult?.SampleResults.FirstOrDefault(x => x.Channel == sample.Channel) as FractionationSampleResult;
                // Levitation results
                sample.LevitationResult = LevitationAnalysisResult?.SampleResults.FirstOrDefault(x => x.Channel == sample.Channel) as LevitationSampleResult;
                // Profile results
                sample.FluorescenceProfileResult = ProfileAnalysisResult?.SampleResults.FirstOrDefault(x => x.Channel == sample.Channel) as FluorescenceProfileSampleResult;
            }
        }

        /// <summary>
        /// Call if the FractionationAnalysisResult has changed or been deleted
        /// </summary>
        /// <param name="fractionationAnalysis">Null is acceptable input and is handled by deleting the old analysis result</param>
        public void SetFractionationAnalysisResult(AnalysisResult fractionationAnalysis)
        {
            // Removal only takes the result out of the in-memory list and raises notifications.
            // Nothing is saved here, and the samples keep their current per-sample result
            // references.
            if (fractionationAnalysis == null)
            {
                if (FractionationAnalysisResult != null)
                {
                    ExperimentAnalysisResults?.Results.Remove(FractionationAnalysisResult);
                    OnPropertyChanged(nameof(FractionationAnalysisResult));
                    OnPropertyChanged(nameof(HasFractionationAnalysis));
                }
                return;
            }
            // This path dereferences ExperimentAnalysisResults without a null check, so it must
            // not be null here; Dispose sets it to null. The lookup properties return the first
            // result of each type, so the added result is the one they return only when no earlier
            // fractionation result remains in the list.
            ExperimentAnalysisResults.Results.Add(fractionationAnalysis);
            foreach (var sample in Samples)
            {
                // Re-links every sample by Channel. A sample with no matching channel, or whose
                // match is not a FractionationSampleResult, gets null.
                sample.FractionationResult = FractionationAnalysisResult?.SampleResults.FirstOrDefault(x => x.Channel == sample.Channel) as FractionationSampleResult;
            }
            // Only the add path saves; the removal path above does not.
            ExperimentAnalysisResults.Save();
            OnPropertyChanged(nameof(FractionationAnalysisResult));
            OnPropertyChanged(nameof(HasFractionationAnalysis));
        }

        /// <summary>
        /// Call if the LevitationAnalysisResult has changed or been deleted
        /// </summary>
        /// <param name="levitationAnalysis">Null is acceptable input and is handled by deleting the old analysis result</param>
        public void SetLevitationAnalysisResult(AnalysisResult levitationAnalysis)
        {
            if (levitationAnalysis == null)
            {
                if (LevitationAnalysisResult != null)
                {
                    ExperimentAnalysisResults?.Results.Remove(LevitationAnalysisResult);
                    OnPropertyChanged(nameof(LevitationAnalysisResult));
                    OnPropertyChanged(nameof(HasLevitationAnalysis));
                }
                return;
            }
            ExperimentAnalysisResults.Results.Add(levitationAnalysis);
            // Unlike the fractionation and profile setters, notifications go out before the
            // samples are re-linked. Handlers reacting to them still see the old per-sample
            // levitation results.
            OnPropertyChanged(nameof(LevitationAnalysisResult));
            OnPropertyChanged(nameof(HasLevitationAnalysis));
            foreach (var sample in Samples)
            {
                sample.LevitationResult = LevitationAnalysisResult?.SampleResults.FirstOrDefault(x => x.Channel == sample.Channel) as LevitationSampleResult;
            }
            ExperimentAnalysisResults.Save();
        }

        /// <summary>
        /// Call if the ProfileAnalysisResult has changed or been deleted
        /// </summary>
        /// <param name="profileAnalysis">Null is acceptable input and is handled by deleting the old analysis result</param>
        public void SetProfileAnalysisResult(AnalysisResult profileAnalysis)
        {
            if (profileAnalysis == null)
            {
                if (ProfileAnalysisResult != null)
                {
                    ExperimentAnalysisResults?.Results.Remove(ProfileAnalysisResult);
                    OnPropertyChanged(nameof(ProfileAnalysisResult));
                    OnPropertyChanged(nameof(HasProfileAnalysis));
                }
                return;
            }
            ExperimentAnalysisResults.Results.Add(profileAnalysis);
            foreach (var sample in Samples)
            {
                sample.FluorescenceProfileResult = ProfileAnalysisResult?.SampleResults.FirstOrDefault(x => x.Channel == sample.Channel) as FluorescenceProfileSampleResult;
            }
            ExperimentAnalysisResults.Save();
            OnPropertyChanged(nameof(ProfileAnalysisResult));
            OnPropertyChanged(nameof(HasProfileAnalysis));
        }

        /// <summary>
        /// The ExperimentRunData for this view
        /// </summary>
        public IExperimentRunData ExperimentRunData
        {
            get => _runData;
            set
            {
                _runData = value;
                // Only replaces the reference. The displayed fields still show the old data until
                // UpdateRunDataFields runs with the new object.
                OnPropertyChanged(nameof(ExperimentRunData));
            }
        }

        /// <summary>
        /// The final image set of the run
        /// </summary>
        public ExperimentImageSet FinalImageSet => _runData.FinalImageSet;

        /// <summary>
        /// Whether the analysis is an experiment (true) or a calibration run (false)
        /// </summary>
        public bool IsExperimentRun => ExperimentType == ExperimentType.Realtime;

        /// <summary>
        /// Whether analysis can be performed
        /// </summary>
        public bool CanPerformAnalysis => AnalysisBase.CanPerformAnalysis(ExperimentRunData.ExperimentData);

        /// <summary>
        /// Whether the experiment has levitation analysis
        /// </summary>
        public bool HasLevitationAnalysis => LevitationAnalysisResult != null;

        /// <summary>
        /// Whether the experiment has fractionation analysis
        /// </summary>
        public bool HasFractionationAnalysis => FractionationAnalysisResult != null;

        /// <summary>
        /// Whether the experiment has fluorescence profile analysis
        /// </summary>
        public bool HasProfileAnalysis => ProfileAnalysisResult != null;

        /// <summary>
        /// Commit/save the ExperimentData
        /// This does not include image labels in its scope as it is called during an analysis workflow that is in progress
        /// </summary>
        public void CommitExperimentData()
        {
            // Copies the edits into the in-memory data only; nothing is persisted until
            // SaveExperimentData calls SaveExperiment.
            _runData.ExperimentData.Notes = ExperimentNotes;
            _runData.ExperimentData.UpdatedByUser = UpdatedBy;
            // Local time with offset. It is written to the data only, not to the UpdatedTime
            // property.
            _runData.ExperimentData.UpdatedTime = DateTimeOffset.Now;
            foreach (var sample in Samples)
            {
                // Matched by Channel. A view model without matching sample data is skipped, and
                // its concentration is not stored.
                var sampleData = _runData.ExperimentData.Samples.FirstOrDefault(x => x.Channel == sample.Channel);
                if (sampleData != null)
                {
                    sampleData.AgentConcentration = sample.SampleConc;
                }
            }
            // The rows are rebuilt here with the view model's previous UpdatedTime, since only
            // _runData received the new time above.
            UpdateRunInfo();
            _runData.ExperimentData.UpdateImageLabels();
        }

        /// <summary>
        /// Cancel edit experiment data
        /// </summary>
        public void CancelEditExperimentData()
        {
            // Restores only notes, updater, updated time and concentrations from the stored data;
            // every other field keeps its current value.
            ExperimentNotes = _runData.ExperimentData.Notes;
            UpdatedBy = _runData.ExperimentData.UpdatedByUser;
            UpdatedTime = _runData.ExperimentData.UpdatedTime;
            foreach (var sample in Samples)
            {
                var sampleData = _runData.ExperimentData.Samples.FirstOrDefault(x => x.Channel == sample.Channel);
                if (sampleData != null)
                {
                    sample.SampleConc = sampleData.AgentConcentration;
                }
            }
            UpdateRunInfo();
        }

        /// <summary>
        /// Commit/save the data
        /// </summary>
        public void SaveExperimentData()
        {
            CommitExperimentData();
            // Runs after CommitExperimentData so that what is saved includes the edits.
            _runData.SaveExperiment();
            // Reloading from the saved data brings the UpdatedTime set by CommitExperimentData
            // into the view model. Existing sample view models are kept and only their
            // concentrations refresh, and ProcessRunSteps does not rebuild the steps.
            UpdateRunDataFields(_runData.ExperimentData);
            UpdateRunInfo();
        }

        /// <summary>
        /// Backing field for UpdatedTime
        /// </summary>
        private DateTimeOffset? _updatedTime;

        /// <summary>
        /// The last updated time
        /// </summary>
        public DateTimeOffset? UpdatedTime
        {
            get => _updatedTime;
            set
            {
                _updatedTime = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// UpdatedTime in full string format
        /// </summary>
        public string UpdatedTimeFull => UpdatedTime == null ? "_" : UpdatedTime.Value.ToString("g");

        /// <summary>
        /// Remove pre-existing analysis results when they are rendered invalid by the changes
        /// Differs from the RunSummary ViewModel, which is part of an active workflow.
        /// </summary>
        /// <returns>Analysis results removed</returns>
        public bool UpdateAnalysisResults()
        {
            // The three checks run independently, so one call may remove several analyses and show
            // one toast per removed type. They compare against _runData.ExperimentData, so edits
            // made on this view model count only after CommitExperimentData has copied them there.
            // A missing result makes the ?. chain yield null, which "== true" treats as no update
            // needed.
            var retVal = false;
            // Update analysis results if no longer matching
            if(FractionationAnalysisResult?.IsUpdateRequired(_runData.ExperimentData) == true)
            {
                // Delete analysis results
                FractionationAnalysisResult.DeleteAnalysisResults();
                // Delete existing run summary VM fractionation result
                SetFractionationAnalysisResult(null);
                // Show notification
                ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.FractionationAnalysisRemoved, _runData.ExperimentData.ExperimentName), true);
                retVal = true;
            }
            if(LevitationAnalysisResult?.IsUpdateRequired(_runData.ExperimentData) == true)
            {
                // DeleteAnalysisResults must run before SetLevitationAnalysisResult(null). Once
                // the result leaves the list, LevitationAnalysisResult no longer returns it, so
                // its stored results could not be reached from here. The fractionation and profile
                // blocks follow the same order.
                LevitationAnalysisResult.DeleteAnalysisResults();
                SetLevitationAnalysisResult(null);
                ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.LevitationAnalysisRemoved, _runData.ExperimentData.ExperimentName), true);
                retVal = true;
            }
            if(ProfileAnalysisResult?.IsUpdateRequired(_runData.ExperimentData) == true)
            {
                // Delete analysis results
                ProfileAnalysisResult.DeleteAnalysisResults();
                // Delete existing run summary VM profile result
                SetProfileAnalysisResult(null);
                // Show notification
                ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.ProfileAnalysisRemoved, _runData.ExperimentData.ExperimentName), true);
                retVal = true;
            }
            // True when at least one analysis was removed. False also when no analysis existed at
            // all.
            return retVal;
        }

        /// <summary>
        /// Check and return whether analysis results are to be removed when saving the experiment data
        /// Differs from the RunSummary ViewModel, which is part of an active workflow.
        /// </summary>
        /// <returns>Whether pre-existing analysis results are rendered invalid by the changes</returns>
        public bool IsUpdateRequiredCheckBeforeSaving()
        {
            // Any updates that mean the analysis results are no longer valid
            var retVal = false;
            // Fractionation check
            if (FractionationAnalysisResult != null)
            {
                // If one that matters here mismatches --> bang
                foreach (var sd in _runData.ExperimentData.Samples)
                {
                    // Compares the uncommitted concentrations held by the sample view models with
                    // the stored per-sample results, so the check can run before anything is
                    // written. Only enabled samples are checked, matched by Channel. A sample
                    // lacking either a view model or a stored result for its channel is skipped,
                    // not counted as a mismatch.
                    if (sd.Enabled == true)
                    {
                        // Get appropriate VM and popultation data
                        var s = Samples?.FirstOrDefault(x => x.Channel == sd.Channel);
                        // If several stored results share a channel, only the first one is
                        // compared.
                        var y = FractionationAnalysisResult.SampleResults?.FirstOrDefault(x => x.Channel == sd.Channel);
                        if (s != null && y != null)
                        {
                            // "|=" keeps checking the remaining samples after a mismatch. The
                            // result is true if any enabled sample needs an update in any of the
                            // three analyses.
                            retVal |= y.IsUpdateRequired(s.SampleConc);
                        }
                    }
                }
            }
            // Levitation check
            if (LevitationAnalysisResult != null)
            {
                // If one that matters here mismatches --> bang
                foreach (var sd in _runData.ExperimentData.Samples)
                {
                    if (sd.Enabled == true)
                    {
                        // Get appropriate VM and population data
                        var s = Samples?.FirstOrDefault(x => x.Channel == sd.Channel);
                        var sp = LevitationAnalysisResult.SampleResults?.FirstOrDefault(x => x.Channel == sd.Channel);
                        if (s != null && sp != null)
                        {
                            retVal |= sp.IsUpdateRequired(s.SampleConc);
                        }
                    }
                }
            }
            // Profile check
            if (ProfileAnalysisResult != null)
            {
                // If one that matters here mismatches --> bang
                foreach (var sd in _runData.ExperimentData.Samples)
                {
                    if (sd.Enabled == true)
                    {
                        // Get appropriate VM and popultation data
                        var s = Samples?.FirstOrDefault(x => x.Channel == sd.Channel);
                        var y = ProfileAnalysisResult.SampleResults?.FirstOrDefault(x => x.Channel == sd.Channel);
                        if (s != null && y != null)
                        {
                            retVal |= y.IsUpdateRequired(s.SampleConc);
                        }
                    }
                }
            }
            // False when none of the three analyses exist.
            return retVal;
        }

        /// <summary>
        /// Updates the view fields from the experiment data
        /// </summary>
        /// <param name="ed">The experiment data</param>
        public void UpdateRunDataFields(ExperimentData ed)
        {
            // Called from the constructor and after every save. Copies every displayed field from
            // ed, merges the sample view models, then rebuilds the summary rows. ed.Protocol is
            // dereferenced without a check and must not be null.
            string NONE_LABEL = "-";
            // User info and basic things
            // Experiment Info
            ExperimentGuid = ed.ExperimentGuid;
            Barcode = ed.Barcode;
            // Goes through the setter, so ExperimentNotesDisplay is notified as well.
            ExperimentNotes = ed.Notes;
            // Levitation info
            ProtocolLevitationDuration = ed.ProtocolTotalLevitationDurationMin;
            AverageSampleLevitationDuration = ed.AverageSampleLevitationDurationMin;
            MinSampleLevitationDuration = ed.MinSampleLevitationDurationMin;
            SamplesCollected = ed.SamplesCollected;
            LevitationDurationDefined = ed.LevitationDurationDefined;
            ImagingModes = ed.GetAllImagingModes();
            // Null when no raw image was captured in that mode; otherwise the enum name as text.
            // The first matching image decides.
            BrightFieldButtonLabel = ed.RawChannelImages.Select(x => x.CaptureMode).
                                              Where(y => y.Name == ImagingModeName.Brightfield).
                                              Select(x => x.Name.ToString()).FirstOrDefault();
            RedFieldButtonLabel = ed.RawChannelImages.Select(x => x.CaptureMode).
                                              Where(y => y.Name == ImagingModeName.RedFluorescence).
                                              Select(x => x.Name.ToString()).FirstOrDefault();
            GreenFieldButtonLabel = ed.RawChannelImages.Select(x => x.CaptureMode).
                                              Where(y => y.Name == ImagingModeName.GreenFluorescence).
                                              Select(x => x.Name.ToString()).FirstOrDefault();
            ExperimentFolderPath = ed.ExperimentFolderName;
            ExperimentImageSubFolderPath = ed.RawImagesSubFolder;
            ExperimentReportSubFolderPath = ed.ReportSubFolder;
            RunTemperature = ed.RunTemperatureName;
            // Null or empty becomes "-"; whitespace-only text is kept as is.
            AgentConcentration = string.IsNullOrEmpty(ed.AgentConcentration) ? NONE_LABEL : ed.AgentConcentration;
            StartedBy = string.IsNullOrEmpty(ed.User) ? NONE_LABEL : ed.User;
            UpdatedBy = ed.UpdatedByUser;
            // Always true after a load, so the StartedBy row is always shown.
            ShowStartedBy = true;
            ProtocolName = ed.Protocol.Name;
            // A null part becomes an empty string: protocol "P" with a null temperature gives "P /
            // ".
            ProtocolNameAndRunTemperature = ed.Protocol.Name + " / " + RunTemperature;
            ExperimentName = ed.ExperimentName;
            ExperimentType = ed.ExperimentType;
            ExperimentResult = ed.ExperimentResult;
            DeviationFound = ed.DeviationFound;
            // Null when InstrumentInfo is null. The combined strings below then hold an empty
            // name, e.g. " / " followed by the core SN.
            InstrumentName = ed.InstrumentInfo?.InstrumentName;
            RunTemperatureAndInstrumentName = RunTemperature + " / " + InstrumentName;
            InstrumentNameAndCoreSN = InstrumentName + " / " + ed.CoreSN;
            StartedTime = ed.Protocol.StartedTime;
            UpdatedTime = ed.UpdatedTime;
            CompletedTime = ed.Protocol.CompletedTime;
            // Find the resumed step name
            var step = ed.Protocol.Steps.FirstOrDefault(x => x.StepID == ed.ResumeStepID);
            // When no step matches ResumeStepID, ResumedStep keeps its previous value, so a reload
            // never clears it.
            if (step != null)
            {
                ResumedStep = step.Name;
            }

            // Sample info
            foreach (var sample in ed.Samples)
            {
                // Find sample VM
                var sVM = _samples.FirstOrDefault(x => x.Channel == sample.Channel);
                // Update
                if (sVM != null)
                {
                    // Sample view models are merged by Channel. An existing one keeps its instance
                    // and only takes the stored concentration. A new channel gets a new view
                    // model. View models whose channel no longer appears in ed.Samples stay.
                    sVM.SampleConc = sample.AgentConcentration;
                }
                else
                {
                    // Create new
                    _samples.Add(new ExperimentRunSampleVM(sample));
                }
            }

            // Must stay after all assignments above. UpdateRunInfo reads ExperimentType,
            // ShowStartedBy, ResumedStep, UpdatedBy, UpdatedTime and the combined strings.
            UpdateRunInfo();
            // Runs after _runData is set; it reads steps and image sets from _runData, not from
            // ed.
            ProcessRunSteps();
        }

        /// <summary>
        /// Rebuilds the run summary items
        /// </summary>
        private void UpdateRunInfo()
        {
            // Both lists are cleared and refilled in place rather than replaced, so anything
            // holding the list references sees the new rows. No notification is raised for
            // RunSummaryItems or RunSummaryCompactItems themselves.
            _runSummaryItems.Clear();
            _runSummaryCompactItems.Clear();
            // Experiment
            if (IsExperimentRun)
            {
                // The experiment layout has six rows. In both branches, the compact list gets only
                // the protocol row.
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.ExperimentNameLabel, ExperimentName));
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.CartridgeLabel, Barcode));
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.ProtocolAndTemperatureLabel, ProtocolNameAndRunTemperature));
                _runSummaryCompactItems.Add(new Tuple<string, string>(BranoTroStrings.ProtocolLabel, ProtocolName));
                // Evaluated now, so the text stays fixed until the rows are rebuilt.
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.LevitationTimeReportLabel, LevitationActualAndDesignDurations));
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.SampleCollectionLabel, SampleCollectionMethodStr));
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.InstrumentNameAndCoreSNLabel, InstrumentNameAndCoreSN));
            }
            // Calibration
            else
            {
                // Every type other than Realtime takes this branch.
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.ProtocolLabel, ProtocolName));
                _runSummaryCompactItems.Add(new Tuple<string, string>(BranoTroStrings.ProtocolLabel, ProtocolName));
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.CalibrationResultLabel, CalibrationResult));
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.InstrumentNameAndCoreSNLabel, InstrumentNameAndCoreSN));
            }
            // Common
            if (ShowStartedBy)
            {
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.StartedByLabel, StartedBy));
            }
            // Always added. Shows "_" when CompletedTime is null, otherwise the "g" format: short
            // date plus short time in the current culture.
            _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.CompletedTimeLabel, CompletedTimeFull));
            // Optional items
            // Resumed experiment
            if (!string.IsNullOrWhiteSpace(ResumedStep))
            {
                // Added only when ResumedStep holds non-whitespace text.
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.ResumedStepLabel, ResumedStep));
            }
            // Updated by
            if (UpdatedBy != null)
            {
                // Hidden only for null. An empty updater name still adds a row with an empty
                // value.
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.UpdatedByReportLabel, UpdatedBy));
            }
            // Updated time
            if (UpdatedTime != null)
            {
                // UpdatedTimeFull uses the same "g" format as the completed time.
                _runSummaryItems.Add(new Tuple<string, string>(BranoTroStrings.UpdatedTimeReportLabel, UpdatedTimeFull));
            }

            OnPropertyChanged(nameof(RunSummaryItems));
            OnPropertyChanged(nameof(RunSummaryCompactItems));
        }

        /// <summary>
        /// Creates the run step view models for experiment review, once
        /// Steps with image sets are also added to the image run steps
        /// </summary>
        private void ProcessRunSteps()
        {
            // Step view models are built once per view model, so reloading fields after a save
            // keeps the existing steps and their image sets.
            if (_runSteps.Any())
            {
                return;
            }
            foreach (var protocolstep in _runData.ExperimentData.Protocol.Steps)
            {
                var runStepVM = new ExperimentRunStepVM(protocolstep);
                // Image sets belong to a step by matching StepID. The query is deferred and is
                // enumerated again by each consumer.
                var stepImageSets = _runData.ImageScanSets.Where(x => x.StepID == protocolstep.StepID);
                _runSteps.Add(runStepVM);
                if (stepImageSets.Any())
                {
                    runStepVM.SetStepImageSets(stepImageSets);
                    // The same view model instance is held in both _runSteps and _imageRunSteps.
                    _imageRunSteps.Add(runStepVM);
                }
            }
        }


        private IEnumerable<ExperimentImageSet> GetStepImageStep(string stepID)
        {
            return _runData.ImageScanSets.Where(x => x.StepID == stepID);
        }

        #region INotifyPropertyChanged


        /// <summary>
        /// Event to be fired when a property has changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given property
        /// </summary>
        /// <param name="name">Property name</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // CallerMemberName supplies the calling property's name. Setters raise this
            // unconditionally, even when the value is unchanged.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Handle unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Have to remove the image data for the labels being shown to not leak memory
            foreach (var image in _runData.ImageScanSets.SelectMany(x => x.Images))
            {
                // ImageData is cleared on the image objects held by _runData itself, so any other
                // holder of the same run data loses the image data too. ImageScanSets has no null
                // check and must not be null.
                image.ImageData = null;
            }
            // The final, processed and raw image lists may be null and are then skipped.
            if (_runData.FinalImageSet?.Images != null)
            {
                foreach (var image in _runData.FinalImageSet.Images)
                {
                    image.ImageData = null;
                }
            }
            if (_runData.ExperimentData?.ProcessedChannelImages != null)
            {
                foreach (var image in _runData.ExperimentData.ProcessedChannelImages)
                {
                    image.ImageData = null;
                }
            }
            if (_runData.ExperimentData?.RawChannelImages != null)
            {
                foreach (var image in _runData.ExperimentData.RawChannelImages)
                {
                    image.ImageData = null;
                }
            }
            // Dispose step VMs
            foreach (var runStepVM in _runSteps)
            {
                runStepVM.Dispose();
            }
            _runSteps.Clear();
            // Dispose sample VMs
            foreach (var sampleVM in Samples)
            {
                // Samples is a copy, so clearing _samples afterwards does not touch the list being
                // iterated.
                sampleVM.Dispose();
            }
            _samples.Clear();
            // Dispose image step VMs
            foreach (var stepVM in _imageRunSteps)
            {
                stepVM.Dispose();
            }
            _runSteps.Clear();
            _imageRunSteps.Clear();
            // _samples is already empty here, so the setter's per-sample refresh has nothing to
            // update.
            ExperimentAnalysisResults = null;

            // After this, members that read _runData, such as FinalImageSet and
            // IndividualSampleCollection, throw. The view model must not be used after Dispose.
            ExperimentRunData = null;
        }
        #endregion
    }
}
