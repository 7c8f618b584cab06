/*
 * Checks sample agent concentrations against the allowed range that RunReview's parameters give
 * for the experiment's cartridge type. The single-value overload hands back a copy of the range
 * and accepts values at both ends. The experiment overload checks only enabled samples and stops
 * at the first one out of range.
 */
using System;
using System.Collections.Generic;
using BranoTro.Common;
using BranoTro.Experiment;

namespace BranoTro.Analysis
{
    public class RunReview : AnalysisBase
    {
        static public bool IsAgentConcentrationRangeValid(ExperimentData ed, double agentConcentration, out Range validRange)
        {
            var cartridgeParameterType = ed.CartridgeDefinition?.CartridgeParameterType;
            AnalysisParameterRange agentConcRange = (AnalysisParameterRange)AnalysisParameter.FindParameter(AnalysisParameters, cartridgeParameterType, "AgentConcentrationRange");

            validRange = agentConcRange.Value.Copy();

            if (agentConcentration < validRange.Start || agentConcentration > validRange.End)
                return false;

            return true;
        }

        static public bool IsAgentConcentrationRangeValid(ExperimentData ed, out Range validRange)
        {
            // Stays null when no sample is enabled, since the range is fetched only for each
            // sample that is checked.
            validRange = null;

                foreach (var sample in ed.Samples)
                {
                    if (!sample.Enabled) continue;

                    if (!IsAgentConcentrationRangeValid(ed, sample.AgentConcentration, out validRange))
                        return false;
                }


            return true;
        }

        public RunReview()
        {
        }

        public static List<AnalysisParameter> AnalysisParameters { get; } = AnalysisParameter.GetAnalysisParameters(AnalysisType.RunReview);
    }
}
