/*
 * Defines the common base for the analysis kinds. Subclasses override AnalyzeRun, IsSampleEligible
 * and GetNumberOfEligibeSamples, whose base bodies throw. The static CanPerformAnalysis decides
 * whether an experiment can be analyzed at all. PrecheckAnalysisPrompt returns a message and a
 * flag that says whether to go on, and AvailableAnalysisTypes lists the kinds offered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BranoTro.Experiment;
using BranoTro.Common.Strings.Properties;
using Newtonsoft.Json;
using System.Diagnostics.Eventing.Reader;
using BranoTro.Common;
using BranoTro.Common.DataModel.Protocol;

namespace BranoTro.Analysis
{
    public class AnalysisBase
    {
        public AnalysisType analysisType;

        /// <summary>
        /// One static logger, shared by every instance of every subclass.
        /// </summary>
        protected static readonly log4net.ILog LCLog = log4net.LogManager.GetLogger("DataAnlys");

        public virtual AnalysisResult AnalyzeRun(ExperimentData experimentData)
        {
            throw new Exception("Not Implemented.");
        }

        /// <summary>
        /// Returns null with canProceed true when nothing is wrong. A compression in progress
        /// blocks analysis, but an invalid agent concentration range only returns a warning and
        /// leaves canProceed true.
        /// </summary>
        public virtual string PrecheckAnalysisPrompt(ExperimentData experimentData, out bool canProceed)
        {
            canProceed = true;

            if (experimentData.IsCompressionInProgress())
            {
                canProceed = false;
                return BranoTroStrings.CannotPerformAnalysisInTheMiddleOfCompression;
            }

            Range concRange = null;
            if (!RunReview.IsAgentConcentrationRangeValid(experimentData, out concRange))
            {
                // The range bounds are formatted with no decimals, so 2.6 shows as 3.
                return String.Format(BranoTroStrings.InvalidAgentConcentrationRangeWarningMessage,
                    concRange.Start.ToString("0"), concRange.End.ToString("0"));
            }

            return null;
        }

        public virtual bool IsSampleEligible(ExperimentSampleData sa, ExperimentData experimentData)
        {
            throw new Exception("Not Implemented.");
        }

        public virtual int GetNumberOfEligibeSamples(ExperimentData experimentData)
        {
            throw new Exception("Not Implemented.");
        }

        public static bool CanPerformAnalysis(ExperimentData experimentData)
        {
            // Null is checked first so that the property reads below never touch a null
            // experiment; only regular experiments qualify.
            if (experimentData == null || experimentData.ExperimentType != ExperimentType.Regular)
            {
                return false;
            }

            if (experimentData.RawChannelImages == null)
            {
                return false;
            }

            if (experimentData.Protocol.ObjectType != ProtocolObjectType.K18
                && experimentData.Protocol.ObjectType != ProtocolObjectType.K20)
            {
                return false;
            }

            // Check if any enabled sample has > 10 trajectory images
            foreach(var sd in experimentData.Samples)
            {
                if (!sd.Enabled)
                {
                    continue;
                }

                var images = experimentData.RawChannelImages.Where(x => 
                {
                    return (x.ChannelInfo.ChannelScanType == ScanType.Fractionation_TrajectoryCapture
                    && x.ChannelInfo.Channel == sd.Channel
                    && x.CaptureMode.Name == ImagingModeName.G3_Trajectory);
                });

                // The threshold is strict: a sample with exactly 10 matching trajectory images
                // doesn't qualify but one with 11 does, and a single such sample is enough.
                if (images.Count() > 10)
                {
                    return true;
                }
            }
            return false;
        }

        public static List<AnalysisType> AvailableAnalysisTypes()
        {
            // A new list is built on each call, so changing the returned list doesn't affect later
            // calls.
            return new List<AnalysisType>()
            {
                AnalysisType.Fractionation,
                AnalysisType.Levitation,
                AnalysisType.Profile
            };
        }
    }
}
