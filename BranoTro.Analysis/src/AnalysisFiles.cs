/*
 * Maps each analysis type to the fixed names of its config file, result folder and result file,
 * and also holds one shared result file name. The three lookups check Fractionation, Levitation,
 * RunReview and Profile in turn and return null for any other type, such as AnalysisType.None.
 * GetConfigFileName feeds AnalysisParameter.GetAnalysisParameters, which joins the name to the
 * application folder to load the parameter list.
 */
namespace BranoTro.Analysis
{
    public class AnalysisFiles
    {
        /// <summary>
        /// This name is not tied to any analysis type; it is exposed through
        /// AnalysisResultFilenName.
        /// </summary>
        private const string _analysisResultFileName = "AnalysisResult.json";

        /// <summary>
        /// The .apf config files are read through Serialization.FromJsonFile in
        /// AnalysisParameter.GetAnalysisParameters.
        /// </summary>
        private const string _fractionationConfigFileName = "Fractionation.apf";
        private const string _fractionationResultFolder = "FractionationAnalysis";
        private const string _fractionationResultFileName = "FractionationAnalysis.json";

        private const string _levitationConfigFileName = "Levitation.apf";
        private const string _levitationResultFolder = "LevitationAnalysis";
        private const string _levitationResultFileName = "LevitationAnalysis.json";

        private const string _profileConfigFileName = "Profile.apf";
        private const string _profileResultFolder = "ProfileAnalysis";
        /// <summary>
        /// Unlike the other result files, this name doesn't repeat its folder name.
        /// </summary>
        private const string _profileResultFileName = "Profile.json";

        private const string _runReviewConfigFileName = "RunReview.apf";
        private const string _runReviewResultFolder = "RunReview";
        private const string _runReviewResultFileName = "RunReview.json";

        public static string AnalysisResultFilenName
        {
            get
            {
                return _analysisResultFileName;
            }
        }
        /// <summary>
        /// To add an analysis type, add a branch here and in the two methods below; otherwise its
        /// lookups return null.
        /// </summary>
        public static string GetConfigFileName(AnalysisType atype)
        {
            if (atype == AnalysisType.Fractionation)
            {
                return _fractionationConfigFileName;
            }

            if (atype == AnalysisType.Levitation)
            {
                return _levitationConfigFileName;
            }
            
            if (atype == AnalysisType.RunReview)
            {
                return _runReviewConfigFileName;
            }

            if (atype == AnalysisType.Profile)
            {
                return _profileConfigFileName;
            }

            // Callers get null for unmapped types and must check for it before building paths.
            return null;
        }

        public static string GetResultFolder(AnalysisType atype)
        {
            if (atype == AnalysisType.Fractionation)
            {
                return _fractionationResultFolder;
            }

            if (atype == AnalysisType.Levitation)
            {
                return _levitationResultFolder;
            }
            
            if (atype == AnalysisType.RunReview)
            {
                return _runReviewResultFolder;
            }

            if (atype == AnalysisType.Profile)
            {
                return _profileResultFolder;
            }

            return null;
        }

        public static string GetResultFileName(AnalysisType atype)
        {
            if (atype == AnalysisType.Fractionation)
            {
                return _fractionationResultFileName;
            }

            if (atype == AnalysisType.Levitation)
            {
                return _levitationResultFileName;
            }
            
            if (atype == AnalysisType.RunReview)
            {
                return _runReviewResultFileName;
            }

            if (atype == AnalysisType.Profile)
            {
                return _profileResultFileName;
            }

            return null;
        }
    }
}
