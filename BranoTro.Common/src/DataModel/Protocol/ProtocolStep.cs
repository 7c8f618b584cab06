using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using Color = System.Drawing.Color;
using System.Linq;
using BranoTro.Common.Attributes;
using BranoTro.Common.DataModel.Levitation;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


namespace BranoTro.Common.DataModel.Protocol
{
    /// <summary>
    /// Class for managing the properties of steps in the Thermocycler protocol.  Steps are the 
    /// microfluidic actions to be applied to samples in the BranoTro by incubating them at different
    /// temperatures or levitation conditions or image analysis of cells using machine vision.
    /// The steps in a protocol are drawn from Recipes, which are externally developed in External Cell Analysis
    /// Software.
    /// 
    /// The thermal and fan operations use process parameters from the thermocycler protocol directly to 
    /// manage controlling the incubation of the samples.
    /// 
    /// The levitation operations use process parameters from the protocol level to properly account for
    /// time spent ramping to or from various temperatures and the target levitation temperature setting.
    /// 
    /// The vision operators use process parameters from the protocol level, which define the types of
    /// objects to be analyzed and the imaging settings to be applied throughout the analysis.  The vision
    /// operators instruct the hardware platform Vision Systems to accomplish specific image processing tasks
    /// on an image collected.
    /// 
    /// A live instance of an RECIPE is called a Protocol.  The RECIPE is a template from which one or 
    /// more Protocols may be created for handling one or more samples through all steps in a protocol.
    /// 
    /// </summary>
    [JsonObject]
    public class ProtocolStep : ProtocolBase
    {
        /// <summary>
        /// Step GUID
        /// </summary>
        public string StepID { get; set; } = null;
        /// <summary>
        /// Marks a step kept as a template rather than one meant to run as it stands.
        /// </summary>
        public bool IsTemplateStep { get; set; } = false;
        /// <summary>
        /// The Step* properties hold the ID of the step to go to on each outcome; null means none
        /// is set.
        /// </summary>
        public string StepOnSuccess { get; set; } = null;
        public string StepOnGoto { get; set; } = null;
        public string StepOnCancel { get; set; } = null;
        public string StepOnResume { get; set; } = null;
        public string OperationsTemplateStep { get; set; } = null;
        public List<ProtocolStepCondition> PreConditions { get; set; } = null;
        /// <summary>
        /// If true, it is levitation step.
        /// </summary>
        public bool IsLevitationStep { get; set; } = false;
        /// <summary>
        /// If true, uses thermal termination
        /// </summary>
        public bool ReportThermalTermination { get; set; } = false;
        /// <summary>
        /// If true, split line is shown at bottom of step.
        /// </summary>
        public bool ShowSplitLine { get; set; } = false;
        /// <summary>
        /// If true, elapsed time is shown at right bottom corner
        /// </summary>
        public bool ShowElapsedTime { get; set; } = false;
        /// <summary>
        /// Chanel display type.
        /// </summary>
        public string ChannelDisplay { get; set; } = "All";
        /// <summary>
        /// Type of resume type to be applied after protocol pause-resume.
        /// </summary>
        public ProtocolStepResumeType ResumeType { get; set; } = ProtocolStepResumeType.REPEAT;
        /// <summary>
        /// Operations.
        /// </summary>
        public List<ProtocolOperation> Operations { get; set; } = new List<ProtocolOperation>();

        /// <summary>
        /// Serialized under the public name so the fallback in the property below never gets
        /// written into the JSON.
        /// </summary>
        [JsonProperty("ImageFolderName")]
        private string _imageFolderName = null;

        [JsonIgnore]
        public string ImageFolderName
        {
            // An empty or null stored name falls back to the step Name, so image folders always
            // get a name.
            get => string.IsNullOrEmpty(_imageFolderName) ? Name : _imageFolderName;
            set => _imageFolderName = value;
        }

        #region Class methods

        /// <summary>
        /// Resets step and operations.
        /// </summary>
        public override void Reset()
        {
            // Resets the step's own state before its operations, so the step and every operation
            // start again as pending.
            base.Reset();

            foreach (ProtocolOperation operation in Operations)
                operation.Reset();
        }

        /// <summary>
        /// Return ProtocolParameter instance corresponding to name in all operations whose type is ProtocolParameter.
        /// </summary>
        /// <param name="name">Name of the parameter.</param>
        /// <returns>A list of ProtocolParameters.</returns>
        public IEnumerable<ProtocolParameter> GetProtocolParameterByName(string name)
        {
            var parameters = new List<ProtocolParameter>();

            // Search top-level parameters first.
            parameters.AddRange(InputParameters.Where(x => x.Name == name));

            // Search operation-level parameters.
            foreach (ProtocolOperation operation in Operations)
                parameters.AddRange(operation.GetProtocolParameterByName(name));

            return parameters;
        }

        /// <summary>
        /// Returns active ProtocolOperation.
        /// </summary>
        /// <returns>Active ProtocolOperation or null.</returns>
        public ProtocolOperation GetActiveProtocolOperation()
        {
            // Should normally return a protocol operation in a running state, but after cancel step it can return
            // an aborted state.
            return Operations.FirstOrDefault(x =>
                x.State == ProtocolState.RUNNING || x.State == ProtocolState.ABORTED);
        }

        /// <summary>
        /// Returns next ProtocolOperation.
        /// </summary>
        /// <returns>Found pending ProtocolOperation otherwise null.</returns>
        public ProtocolOperation GetNextProtocolOperation()
        {
            // Operations run in list order, so the first pending one is the next one.
            ProtocolOperation operation = Operations.FirstOrDefault(x => x.State == ProtocolState.PENDING);
            // Stamps the owning step GUID on the operation when it is handed out, so callers can
            // trace it back to this step.
            if (operation != null)
                operation.StepGUID = GUID;

            return operation;
        }

        /// <summary>
        /// Calculates estimated remaining time of the step.
        /// </summary>
        /// <returns>TimeSpan instance, if failed TimeSpan can be zero also.</returns>
        public override TimeSpan GetEstimatedRemainingTime()
        {
            // A fixed step duration takes priority over the sum of its operations.
            if (DurationSeconds != null)
                return base.GetEstimatedRemainingTime();

            TimeSpan time = new TimeSpan();
            // Completed, aborted and other finished operations add no remaining time.
            var opreations = Operations.Where(x => x.State == ProtocolState.PENDING ||
                                                   x.State == ProtocolState.RUNNING);
            foreach (var operation in opreations)
                time += operation.GetEstimatedRemainingTime();

            return time;
        }

        /// <summary>
        /// Resets ProtocolStep operation's state as specified.
        /// </summary>
        /// <param name="fromOperationID">It can be null.  It used when determining current ProtocolState to reset.</param>
        public void ResetProtocolOperationStates(string fromOperationID)
        {
            // With no usable ID, or an ID that isn't found, every operation is reset.
            IEnumerable<ProtocolOperation> operations = Operations;
            if (!string.IsNullOrWhiteSpace(fromOperationID))
            {
                ProtocolOperation operation = Operations.FirstOrDefault(x => x.OperationID == fromOperationID);
                if (operation != null)
                {
                    int operationIndex = Operations.IndexOf(operation);
                    // Resets the matched operation and everything after it; with 5 operations and
                    // a match at index 2, indices 2 to 4 are reset.
                    operations = Operations.GetRange(operationIndex, Operations.Count - operationIndex);
                }
            }

            foreach (var op in operations)
            {
                // Clearing both timestamps lets estimates and start times treat the operation as
                // never run.
                op.State = ProtocolState.PENDING;
                op.StartedTime = null;
                op.CompletedTime = null;
            }
        }

        /// <summary>
        /// Finds start time for the step specfied.
        /// </summary>
        /// <param name="steps">List of steps to find from.</param>
        /// <param name="stepID">ID of step.</param>
        /// <returns>Step start time.</returns>
        public static DateTimeOffset? FindStepStartTime(List<ProtocolStep> steps, string stepID)
        {
            // A null list or an unknown step ID both give null, and so does a step that has not
            // started.
            var step = steps?.FirstOrDefault(x => x.StepID == stepID);
            if (step != null)
                return step.StartedTime;

            return null;
        }

        #endregion
    }
}
