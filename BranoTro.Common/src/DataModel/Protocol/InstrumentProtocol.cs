/*
 * Holds a run protocol as an ordered list of steps, together with duration and timeout overrides,
 * and answers questions about how far the run has got. ReadFromFile loads the protocol JSON. When
 * StepsProtocolFile is set, it also pulls the steps and extra input parameters from a second file,
 * and then LoadProtocolDuration picks out the levitation duration. That duration is kept in whole
 * minutes in a private field and is mirrored, in seconds, into DurationOverrides under
 * _levitationDurationKey. UpdateDurationOverrides copies the overrides into each step's
 * DurationSeconds. Step state drives the helpers: the RUNNING step is the active one, and
 * remaining time follows the StepOnSuccess chain from it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BranoTro.Common;
using BranoTro.Common.Interfaces;
using BranoTro.Common.Strings.Properties;

namespace BranoTro.Common.DataModel.Protocol
{
    [JsonObject]
    public class InstrumentProtocol : ProtocolBase, IRunExpExport
    {
        /// <summary>
        /// Logger used to report a steps file that yields no steps.
        /// </summary>
        private static readonly log4net.ILog LCLog = log4net.LogManager.GetLogger("General");

        public InstrumentProtocol() { }

        public string Version { get; set; }
        public ProtocolObjectType ObjectType { get; set; } = ProtocolObjectType.Cell;

        public string CreatedBy { get; set; }

        public string IconID { get; set; }

        public int SortIndex { get; set; }

        /// <summary>
        /// Set by ExpandStepTemplateDefinitions. Because it is serialized, a protocol saved after
        /// expansion is not expanded a second time when it is read back.
        /// </summary>
        public bool HasBeenExpanded { get; set; }

        /// <summary>
        /// Name of a separate steps file, looked up first beside the protocol file and then in the
        /// default steps folder passed to ReadFromFile.
        /// </summary>
        public string StepsProtocolFile { get; set; }

        public List<string> CartridgeTypes { get; set; } = new List<string>();

        public List<Temperature> CompatibleRunTemperatures { get; set; } = null;

        public List<ProtocolStep> Steps { get; set; } = new List<ProtocolStep>();

        /// <summary>
        /// Values are seconds keyed by a step's DurationKey: UpdateDurationOverrides copies them
        /// into DurationSeconds, and LoadProtocolDuration divides them by 60.
        /// </summary>
        public Dictionary<string, int> DurationOverrides { get; set; } = new Dictionary<string, int>();

        public Dictionary<string, int> TimeoutOverrides { get; set; } = new Dictionary<string, int>();

        public string ReportImageStepID { get; set; } = "LEVITATION";

        public string RunSummaryInterfaceID { get; set; } = "COMPLETED_NOREVIEW";

        public bool UserDurationOverride { get; set; }

        /// <summary>
        /// Time at which samples were placed in the instrument and therefore can begin reconstitution.
        /// </summary>
        public DateTimeOffset? SamplesLoadedTime { get; set; }

        #region helper functions

        /// <summary>
        /// If several steps are RUNNING, the first in list order is returned; if none is, the
        /// result is null.
        /// </summary>
        public ProtocolStep GetActiveProtocolStep()
        {
            return Steps.FirstOrDefault(x => x.State == ProtocolState.RUNNING);
        }

        /// <summary>
        /// Delegates to the running step, so it returns null when no step is running.
        /// </summary>
        public ProtocolOperation GetActiveProtocolOperation()
        {
            var step = GetActiveProtocolStep();
            if (step != null)
                return step.GetActiveProtocolOperation();

            return null;
        }

        public ProtocolStep GetNextProtocolStep()
        {
            return Steps.FirstOrDefault(x => x.State == ProtocolState.NEXT);
        }

        /// <summary>
        /// Template steps are skipped, so the result is the first non-template step whose State is
        /// still PENDING, or null.
        /// </summary>
        public ProtocolStep GetFirstProtocolStep()
        {
            return Steps.Where(x => !x.IsTemplateStep).FirstOrDefault(x => x.State == ProtocolState.PENDING);
        }

        /// <summary>
        /// Searches every operation of every step in list order and returns the first one with that
        /// GUID, or null.
        /// </summary>
        public ProtocolOperation GetOperationByGuid(Guid guid)
        {
            return Steps.SelectMany(x => x.Operations).FirstOrDefault(y => y.GUID == guid);
        }

        public ProtocolStep GetStepByGuid(Guid guid)
        {
            return Steps.FirstOrDefault(y => y.GUID == guid);
        }

        /// <summary>
        /// Protocol-level InputParameters come first, followed by each step's matches in Steps
        /// order; parameters with the same name are all kept.
        /// </summary>
        public IEnumerable<ProtocolParameter> GetProtocolParamterByName(string name)
        {
            List<ProtocolParameter> l = new List<ProtocolParameter>();
            l.AddRange(InputParameters.Where(x => x.Name == name));
            foreach(var s in Steps)
            {
                l.AddRange(s.GetProtocolParameterByName(name));
            }
            return l;
        }

        /// <summary>
        /// Returns a fraction from 0 to 1. For example, 300 s elapsed and 900 s estimated remaining
        /// give 1 - 900 / 1200 = 0.75. A completed or cancelled protocol reports 1.0 whatever steps
        /// were left.
        /// </summary>
        public double CalculateCompletionPercent()
        {
            if (!StartedTime.HasValue)
                return 0;

            if (CompletedTime.HasValue || CancelledTime.HasValue)
                return 1.0;

            TimeSpan remainingTime = GetEstimatedRemainingTime();
            return 1.0 - (remainingTime.TotalSeconds / (ElapsedTime.TotalSeconds + remainingTime.TotalSeconds));
        }

        /// <summary>
        /// Starts at the running step, or at the first step in the list when none is running. It
        /// then follows each step's StepOnSuccess to the step with that StepID and stops when no
        /// such step exists. The starting step itself is included.
        /// </summary>
        public List<ProtocolStep> GetRemainingStepList()
        {
            var retVal = new List<ProtocolStep>();
            var currentStep = GetActiveProtocolStep();
            if (currentStep == null)
                currentStep = Steps.FirstOrDefault();

            while(currentStep != null)
            {
                retVal.Add(currentStep);
                currentStep = Steps.FirstOrDefault(x => x.StepID == currentStep.StepOnSuccess);
            }
            return retVal;
        }

        /// <summary>
        /// Sums each step's own estimate along the StepOnSuccess chain only, so steps reached by
        /// other paths are not counted.
        /// </summary>
        public override TimeSpan GetEstimatedRemainingTime()
        {
            var retVal = new TimeSpan();

            var lst = GetRemainingStepList();
            foreach(var step in lst)
            {
                retVal += step.GetEstimatedRemainingTime();
            }
            return retVal;
        }

        #endregion

        #region serialization (functions run by both Framework and Instrument library)

        /// <summary>
        /// Returns whatever the main file yields. It returns null when a named steps file gives no
        /// steps.
        /// </summary>
        public static InstrumentProtocol ReadFromFile(string filePath, string defStepFilePath)
        {
			// Old V2.10 protocol files withOUT separated steps file
			InstrumentProtocol result = Serialization.FromJsonFile<InstrumentProtocol>(filePath);

            // NEW in V2.11 - protocol file MAY have a associated step protocol file (stored with the same name, relative to the path of the protocol file)
            if (result != null && !string.IsNullOrWhiteSpace(result.StepsProtocolFile))   // if the StepsProtocolFile property is filled
            {
                // A relative StepsProtocolFile is resolved against the protocol file's folder
                // first, and against defStepFilePath if nothing exists there.
                string fullFilePath = Path.Combine(Path.GetDirectoryName(filePath), result.StepsProtocolFile);
                if (!File.Exists(fullFilePath))  // look for it in the default step file path
                    fullFilePath = Path.Combine(defStepFilePath, result.StepsProtocolFile);

                // Serialization error logging stays off across both parse attempts of the steps
                // file and is turned back on once they are done.
                Serialization.LogError = false;
                InstrumentProtocol sp = Serialization.FromJsonFile<InstrumentProtocol>(fullFilePath);
                if (sp != null)
                {
                    // Steps come from the steps file. An input parameter from that file is added
                    // only when the main file has none of the same name, so the main file's values
                    // win.
                    result.Steps = sp?.Steps;
                    if (sp?.InputParameters != null)
                    {
                        foreach (var pp in sp.InputParameters)
                        {
                            if (result.InputParameters.FirstOrDefault(x => x.Name == pp.Name) == null)
                                result.InputParameters.Add(pp);
                        }
                    }
                }
                else
                {
                    // When the file does not parse as a protocol object, it is read again as a
                    // bare list of steps.
                    result.Steps = Serialization.FromJsonFile<List<ProtocolStep>>(fullFilePath);
                    // fallback to old V2.1 protocol file configuration without Input Parameters OR 3.1 file
                }
                Serialization.LogError = true;
                // A protocol without steps is not returned, as for an unreadable protocol file.
                if (result.Steps == null)
                {
                    LCLog.Error("Protocol Step File " + fullFilePath + " does not exist or does not contain correct content.");
                    return null;
                }

                // The levitation duration is derived here only when a separate steps file was
                // loaded; otherwise the field keeps its current value until LoadProtocolDuration
                // is called.
                result.LoadProtocolDuration();   // extract duration for a later use
			}
            return result;
        }

        /// <summary>
        /// Scans, in list order, the steps that contain an INIT_LEVITATION operation and stops at
        /// the first one that gives a nonzero whole-minute duration. An override under the step's
        /// DurationKey takes precedence over its DurationSeconds, and it also makes that key the
        /// one that SetDurationOverride and LevitationDurationMinutes write to. Both sources are
        /// seconds cut down by integer division: 150 s gives 2 minutes, while 45 s gives 0 and the
        /// search goes on.
        /// </summary>
        public void LoadProtocolDuration()
        {
            _levitationDurationMinutes = 0;

            // find step that has flow operation, to extract duration
            var levitationSteps = Steps.Where(x => x.Operations.Any(y => y.InstrumentOperationID == ProtocolOperationType.INIT_LEVITATION));
            foreach (var step in levitationSteps)
            {
                if (!string.IsNullOrWhiteSpace(step.DurationKey) && DurationOverrides.ContainsKey(step.DurationKey))
                {
                    _levitationDurationKey = step.DurationKey;
                    _levitationDurationMinutes = DurationOverrides[step.DurationKey] / 60;
                }
                else
                if (step.DurationSeconds.HasValue)
                {
                    _levitationDurationMinutes = step.DurationSeconds.Value / 60;
                }
                if (_levitationDurationMinutes > 0)
                {
                    break;  // break when duration is found
                }
            }
        }

        /// <summary>
        /// Stores the value as given, with no unit conversion, and only when the levitation key
        /// already exists in DurationOverrides; a missing key is not added.
        /// </summary>
        public void SetDurationOverride(int duration)
        {
            if (!string.IsNullOrWhiteSpace(_levitationDurationKey) && DurationOverrides.ContainsKey(_levitationDurationKey))
                DurationOverrides[_levitationDurationKey] = duration;
        }

        /// <summary>
        /// Update all Durations based on override duration values
        /// </summary>
        public void UpdateDurationOverrides()
        {
            // Steps without a DurationKey, or whose key has no override, keep their
            // DurationSeconds.
            foreach (var step in Steps)
            {
                if (!string.IsNullOrWhiteSpace(step.DurationKey) && DurationOverrides.ContainsKey(step.DurationKey))
                    step.DurationSeconds = DurationOverrides[step.DurationKey];
            }
        }

        /// <summary>
        /// Update all operations from a separated OperationTemplateStep (used to save space and time - it is expanded at time of deserialisation).
        /// </summary>
        public void ExpandStepTemplateDefinitions()
        {
            // HasBeenExpanded guards this method, so a second call does not prepend the template
            // operations again.
            if (HasBeenExpanded)
                return;

            foreach (var step in Steps.Where(x => !string.IsNullOrWhiteSpace(x.OperationsTemplateStep)))
            {
                // A step that names a missing template, or a step whose template is not marked
                // IsTemplateStep, is left unchanged.
                var templateStep = Steps.FirstOrDefault(x => x.StepID == step.OperationsTemplateStep);
                if (templateStep == null)
                    continue;
                if (!templateStep.IsTemplateStep)
                    continue;

                // deep copy the operations using Newtonsoft
                var json = Serialization.ToJson(templateStep.Operations);
                // The JSON round trip gives each step its own operation objects, so state changes
                // on one step's operations do not reach the template or other steps. The copied
                // template operations are placed before the step's own operations.
                var ops = Serialization.FromJson<List<ProtocolOperation>>(json);
                ops.AddRange(step.Operations);
                step.Operations = ops;
            }

            HasBeenExpanded = true;
        }

        #endregion

        #region data export

        /// <summary>
        /// Export all assay step results to CSV
        /// </summary>
        /// <returns></returns>
        public List<List<Tuple<string, string>>> Export()
        {
            // Each row is a list of column-name and value pairs. Operations that never started or
            // are marked as no-ops for this run are left out, and rows follow Steps order and then
            // each step's Operations order.
            var rows = new List<List<Tuple<string, string>>>();

            // return the step name, operation name, start time and duration of each executed operation
            foreach (var step in Steps)
            {
                foreach (var op in step.Operations)
                {
                    if (!op.IsNoOpForThisRun && op.StartedTime.HasValue)
                    {
                        var row = new List<Tuple<string, string>>();
                        row.Add(new Tuple<string, string>("Section", "Run Protocol Details"));
                        row.Add(new Tuple<string, string>("Step Name", step.Name));
                        row.Add(new Tuple<string, string>("Operation Name", op.Name));
                        // G formats the start with the current culture's general date and long
                        // time pattern. The duration is whole seconds, so 12.6 s becomes 13.
                        row.Add(new Tuple<string, string>("Op Start Time", op.StartedTime.Value.ToString("G")));
                        // An operation that has started but not completed has an empty
                        // duration.
                        row.Add(new Tuple<string, string>("Op Duration (s)", op.CompletedTime.HasValue ? (op.CompletedTime.Value - op.StartedTime.Value).TotalSeconds.ToString("F0") : string.Empty));


                        rows.Add(row);
                    }
                }
            }

            return rows;
        }

        #endregion

        #region properties for protocol duration cut (enables user to specify different run time duration)

        /// <summary>
        /// Not serialized; LoadProtocolDuration rebuilds it. Setting it always updates the minutes
        /// field, but it updates the override dictionary only when the levitation key is present,
        /// storing minutes times 60, so 45 becomes 2700.
        /// </summary>
        [JsonIgnore]
        public int LevitationDurationMinutes
        {
            get { return _levitationDurationMinutes; }
            set
            {
                _levitationDurationMinutes = value;
                if (!string.IsNullOrWhiteSpace(_levitationDurationKey) && DurationOverrides.ContainsKey(_levitationDurationKey))
                    DurationOverrides[_levitationDurationKey] = _levitationDurationMinutes * 60;
            }
        }
        private int _levitationDurationMinutes;
        /// <summary>
        /// Starts as LEVITATION_DURATION and is replaced by the DurationKey of the step whose
        /// override LoadProtocolDuration used.
        /// </summary>
        private string _levitationDurationKey = "LEVITATION_DURATION";

        [JsonIgnore]
        public string LevitationDurationMinutesFormatted
        {
            get
            {
                // Whole minutes followed by the localized minute abbreviation, replaced by the
                // fixed text User defined when UserDurationOverride is set.
                var retVal = string.Format("{0} {1}", _levitationDurationMinutes, Strings.Properties.BranoTroStrings.AbbreviatedMinuteLabel);
                if (UserDurationOverride)
                    retVal = "User defined";
                return retVal;
            }
        }
        #endregion
    }
}
