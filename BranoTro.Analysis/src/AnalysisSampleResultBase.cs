/*
 * Base record for one sample's result from one analysis. It carries identifying fields, the agent
 * concentration, a split line value, result images and a warning, all serialized with Json.NET.
 * Virtual hooks for folder load and save, update checks, metrics, result pairs and tab-delimited
 * export do nothing, return false or return null by default, so subclasses override only what they
 * support.
 */
using System;
using System.Collections.Generic;
using BranoTro.Common;
using BranoTro.Experiment;
using Newtonsoft.Json;
using BranoTro.Common.OS;
using BranoTro.SignalProcessing;
using System.Text;

namespace BranoTro.Analysis
{
    public class AnalysisSampleResultBase
    {
        [JsonProperty]
        public AnalysisType AnalysisType { get; private set; }

        [JsonProperty]
        public string CartridgeParameterType { get; private set; }

        [JsonProperty]
        public string SampleName { get; private set; }

        [JsonProperty]
        public int Channel { get; private set; }

        /// <summary>
        /// This is the only property with a protected setter, so subclasses can change the
        /// concentration after construction.
        /// </summary>
        [JsonProperty]
        public double AgentConcentration { get; protected set; }

        [JsonProperty]
        public double SplitlineValue { get; private set; }

        [JsonProperty]
        public List<LxImage> ResultImages { get; set; }

        /// <summary>
        /// The parameterless constructor leaves this as an empty string, but the other constructor
        /// stores whatever it is given, null included.
        /// </summary>
        [JsonProperty]
        public string WarningMessage { get; private set; } = "";

        public AnalysisSampleResultBase()
        {
            // AgentConcentration is not set here and stays 0.
            this.AnalysisType = AnalysisType.None;
            this.CartridgeParameterType = null;
            this.SampleName = null;
            this.Channel = 0;
            this.SplitlineValue = 0.0;
            this.ResultImages = null;
        }

        public AnalysisSampleResultBase(AnalysisType analysisType, string cartridgeParameterType,
            string sampleName, int channel, double agentConcentration, double splitlineValue,
            List<LxImage> resultImages, string warningMessage)
        {
            this.AnalysisType = analysisType;
            this.CartridgeParameterType = cartridgeParameterType;
            this.SampleName = sampleName;
            this.Channel = channel;
            this.AgentConcentration = agentConcentration;
            this.SplitlineValue = splitlineValue;
            this.ResultImages = resultImages;
            this.WarningMessage = warningMessage;
        }

        public virtual void PostOpenOperations(string folder)
        {

        }

        public virtual void PreSaveOperations(string folder)
        {

        }

        /// <summary>
        /// Both overloads report that no update is needed unless a subclass overrides them.
        /// </summary>
        public virtual bool IsUpdateRequired(ExperimentSampleData sample)
        {
            return false;
        }

        public virtual bool IsUpdateRequired(double agentConcentration)
        {
            return false;
        }

        public virtual List<string> GetMetricsLabels()
        {
            return null;
        }

        public virtual List<Tuple<string, string>> GetResults()
        {
            return null;
        }

        /// <summary>
        /// The base appends nothing to the builder and returns false.
        /// </summary>
        public virtual bool Export(StringBuilder tabDelimitedOutput, object select1, object select2, bool report_details)
        {
            return false;
        }
    }
}
