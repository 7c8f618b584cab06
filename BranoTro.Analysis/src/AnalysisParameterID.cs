/*
 * Holds the string keys for analysis parameters as public constants. Each value is spelled exactly
 * like its field name, including unit suffixes such as InMM or InPercentage.
 */
namespace BranoTro.Analysis {
    /// <summary>
    /// Every member is a const, so the C# compiler copies each string into the code that uses it.
    /// Changing a value here only takes effect in other assemblies once they are rebuilt.
    /// </summary>
    public class AnalysisParameterID {
        public const string ExclusionBackgroundYRangeInMM = "ExclusionBackgroundYRangeInMM";
        /// <summary>
        /// Ranges for one key are expressed in percentage while neighbouring range keys end in MM.
        /// The suffix is part of the key text, so any lookup must use it verbatim.
        /// </summary>
        public const string ProfileCalculationXRangeInPercentage = "ProfileCalculationXRangeInPercentage";
        public const string ProfileCalculationYRangeInMM = "ProfileCalculationYRangeInMM";
        public const string SeparationFactorSplitLineRange = "SeparationFactorSplitLineRange";
        public const string SampleSplitLineViewRange = "SampleSplitLineViewRange";
        public const string AgentConcentrationRange = "AgentConcentrationRange";
        public const string AgentConcentrationTestRange = "AgentConcentrationTestRange";
        public const string AgentConcentrationTestStep = "AgentConcentrationTestStep";
        public const string SampleflowLeadMeniscusEstimatedDuration = "SampleflowLeadMeniscusEstimatedDuration";
        public const string ExperimentScanReviewTypes = "ExperimentScanReviewTypes";
        public const string ExperimentScanExtendedReviewType = "ExperimentScanExtendedReviewType";
        public const string ExperimentDefaultScanReviewType = "ExperimentDefaultScanReviewType";
        public const string MinimumBubbleHeightInMM = "MinimumBubbleHeightInMM";
        public const string CurveSmoothingMergeWindowInMM = "CurveSmoothingMergeWindowInMM";
        public const string NumberOfDarkArtifactImageThreshold = "NumberOfDarkArtifactImageThreshold";
        public const string MaximumBackgroundCorrectionFactor = "MaximumBackgroundCorrectionFactor";
        /// <summary>
        /// This key is spelled with a lowercase "in" ("YRangeinMM"), unlike the other "InMM" keys.
        /// Its string matches that spelling, so text comparisons must keep it as written.
        /// </summary>
        public const string AutoContrastYRangeinMM = "AutoContrastYRangeinMM";
        public const string ProminentPeakFactor = "ProminentPeakFactor";
        public const string MinCrossTalkFactor = "MinCrossTalkFactor";
        public const string MinCorrelationForCrossTalk = "MinCorrelationForCrossTalk";
    }
}
