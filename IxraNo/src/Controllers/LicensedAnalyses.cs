using BranoTro.Analysis;
using BranoTro.Common.Licensing;
using System.Collections.Generic;
using System.Linq;

namespace IxraNo.Controllers
{
    /// <summary>
    /// The licence gate that LicenseController consults: which licensed features the loaded licence
    /// grants, and which analyses each feature enables. Kept apart from the controller, whose
    /// constructor reads the application's resources.
    /// </summary>
    public static class LicensedAnalyses
    {
        /// <summary>
        /// Analyses under None are always available, because IsFeatureLicensed returns true for
        /// None; this version's three analyses come with the licensed feature (Feature1) only.
        /// </summary>
        public static IReadOnlyDictionary<LicensedFeature, AnalysisType[]> FeatureToAnalysisMatrix { get; } = new Dictionary<LicensedFeature, AnalysisType[]>
        {
            [LicensedFeature.None] = new AnalysisType[] { AnalysisType.OxaBatchMode, AnalysisType.OxaModel },
            [LicensedFeature.Feature1] = new AnalysisType[] { AnalysisType.Fractionation, AnalysisType.Levitation, AnalysisType.Profile },
        };

        public static bool IsFeatureLicensed(IFeatureLicense license, LicensedFeature feature)
        {
            if (feature == LicensedFeature.None)
            {
                return true;
            }
            // HasFlag is true only if every bit of the feature is set in the licence.
            return license.IsValidLicense && license.LicensedFeatures.HasFlag(feature);
        }

        public static bool IsAnalysisEnabled(IFeatureLicense license, AnalysisType analysisType)
        {
            foreach (var kv in FeatureToAnalysisMatrix)
            {
                if (IsFeatureLicensed(license, kv.Key) && kv.Value.Contains(analysisType))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
