/*
 * Holds a brightness-uniformity measurement and judges it against uniformity limits, turning the
 * result into a verdict, report text and export rows. Limits come from the inherited
 * CurrentTestLimits and are used only when they are OpticalBrightnessUniformityTestLimits.
 * EvaluateAll gives one verdict for each of four checks. GetTestResult builds the overall verdict
 * and the report lines from those verdicts. Evaluate and FormatDataForReport each call
 * GetTestResult and keep only one of its two outputs. ExportResults formats the same four values
 * without looking at any limits.
 */
using SolmetoCal.DataModel.Limits;
using BrineTo.DataModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace SolmetoCal.DataModel.Results
{
    /// <summary>
    /// The test type is passed in by the caller rather than fixed here, so one class can back more
    /// than one uniformity test type.
    /// </summary>
    public class BaseBrightnessUniformityTestResults : SolmetoCalResultsBase, ISolmetoCalResult
    {
        /// <summary>
        /// Optical Uniformity Data that contains optical uniformity and other supporting calculations and data.
        /// </summary>
        [JsonProperty]
        public OpticalUniformityData OpticalUniformityData { get; private set; }

        #region Constructors

        /// <summary>
        /// Used when restoring from JSON. The stored id, timestamp, version and limits go to the
        /// base, so a reloaded result is judged against the limits it was saved with.
        /// </summary>
        [JsonConstructor]
        protected BaseBrightnessUniformityTestResults(string id, SolmetoCalTestType testType, string instrumentSerialNumber, string instrumentName, string coreSerialNumber,
            string brineToVersion, string username, DateTimeOffset timeStamp, string solmetoCalVersion, OpticalUniformityData opticalUniformityData, int devicesVersion, OpticalBrightnessUniformityTestLimits testLimits,
            string notes, string testRelativePath)
            : base(id, testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath, testLimits)
        {
            this.OpticalUniformityData = opticalUniformityData;
        }

        /// <summary>
        /// For a new measurement. The data may be left null; GetTestResult then reports failure and
        /// ExportResults returns null.
        /// </summary>
        public BaseBrightnessUniformityTestResults(SolmetoCalTestType testType, string instrumentSerialNumber, string instrumentName, string coreSerialNumber,
            string brineToVersion, string username, string notes, OpticalUniformityData opticalUniformityData = null)
        : base(testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)
        {
            this.OpticalUniformityData = opticalUniformityData;
        }

        #endregion

        /// <summary>
        /// Runs the full evaluation and throws away the report text.
        /// </summary>
        public EvalResult Evaluate()
        {
            string formatDataString = "";
            EvalResult evalResult = this.GetTestResult(ref formatDataString);
            return evalResult;
        }

        public Dictionary<string, EvalResult> EvaluateAll()
        {
            // The as-cast yields null when the limits are absent or of another limits type, and
            // the guard below then leaves the dictionary empty.
            OpticalBrightnessUniformityTestLimits uniformityLimits = CurrentTestLimits as OpticalBrightnessUniformityTestLimits;
            Dictionary<String, EvalResult> result = new Dictionary<string, EvalResult>();

            // When any of the three pieces is missing the dictionary comes back empty rather than
            // holding Fail entries, so callers must not assume the keys exist.
            if (uniformityLimits != null && OpticalUniformityData != null && OpticalUniformityData.OpticalUniformity != null)
            {
               result["MaxPosX"] = uniformityLimits.xPos.Evaluate(OpticalUniformityData.OpticalUniformity.MaxPos.X) ? EvalResult.Pass : EvalResult.Fail;
               result["MaxPosY"] = uniformityLimits.yPos.Evaluate(OpticalUniformityData.OpticalUniformity.MaxPos.Y) ? EvalResult.Pass : EvalResult.Fail;
               // The ratio passes when it is at least UniformityMax, e.g. 0.85 against 0.80 passes
               // and an exact 0.80 also passes.
               result["MinMaxRatio"] = OpticalUniformityData.OpticalUniformity.MinMaxRatio >= uniformityLimits.UniformityMax ? EvalResult.Pass : EvalResult.Fail;
               result["Sensitivity"] = uniformityLimits.Sensitivity.Evaluate(OpticalUniformityData.OpticalUniformity.Sensitivity) ? EvalResult.Pass : EvalResult.Fail;
            }

            return result;
        }

        public override EvalResult GetTestResult(ref string formatDataString)
        {
            // Fail stays the answer unless the guard below succeeds.
            EvalResult result = EvalResult.Fail;
            StringBuilder evalString = new StringBuilder();
            OpticalBrightnessUniformityTestLimits uniformityLimits = CurrentTestLimits as OpticalBrightnessUniformityTestLimits;

            if (uniformityLimits != null && OpticalUniformityData != null && OpticalUniformityData.OpticalUniformity != null)
            {
                // EvaluateAll checks the same three conditions as this branch, so all four keys
                // are present here; if the two guards drifted apart, the lookups below would throw
                // KeyNotFoundException.
                var subtestOutcomes = EvaluateAll();

                // Starts as Pass, and each failing check turns it to Fail. All four lines are
                // still written, so the report shows every value and not just the first failure.
                result = EvalResult.Pass;

                if (subtestOutcomes["MaxPosX"] == EvalResult.Fail)
                {
                    evalString.AppendLine("MaxPos X (px): " + OpticalUniformityData.OpticalUniformity.MaxPos.X.ToString("F0") + " - OUT OF TOLERANCE");
                    result = EvalResult.Fail;
                }
                else
                {
                    evalString.AppendLine("MaxPos X (px): " + OpticalUniformityData.OpticalUniformity.MaxPos.X.ToString("F0"));
                }

                if (subtestOutcomes["MaxPosY"] == EvalResult.Fail)
                {
                    evalString.AppendLine("MaxPos Y (px): " + OpticalUniformityData.OpticalUniformity.MaxPos.Y.ToString("F0") + " - OUT OF TOLERANCE");
                    result = EvalResult.Fail;
                }
                else
                {
                    evalString.AppendLine("MaxPos Y (px): " + OpticalUniformityData.OpticalUniformity.MaxPos.Y.ToString("F0"));
                }

                if (subtestOutcomes["MinMaxRatio"] == EvalResult.Fail)
                {
                    // The ratio is stored as a fraction and shown as a whole percent, e.g. 0.873 ×
                    // 100 = 87.3, which is written as "87".
                    evalString.AppendLine("MinMaxRatio (%): " + (OpticalUniformityData.OpticalUniformity.MinMaxRatio * 100).ToString("F0") + "  - OUT OF TOLERANCE");
                    result = EvalResult.Fail;
                }
                else
                {
                    evalString.AppendLine("MinMaxRatio (%): " + (OpticalUniformityData.OpticalUniformity.MinMaxRatio * 100).ToString("F0"));
                }

                if (subtestOutcomes["Sensitivity"] == EvalResult.Fail)
                {
                    evalString.AppendLine("Sensitivity (Intensity / us): " + OpticalUniformityData.OpticalUniformity.Sensitivity.ToString("F3") + "  - OUT OF TOLERANCE");
                    result = EvalResult.Fail;
                }
                else
                {
                    evalString.AppendLine("Sensitivity (Intensity / us): " + OpticalUniformityData.OpticalUniformity.Sensitivity.ToString("F3"));
                }
            }
            else
            {
                // Missing limits or missing data both produce this single line, with no values.
                evalString.AppendLine("Uniformity Test Failed");
                result = EvalResult.Fail;
            }

            formatDataString = evalString.ToString();

            return result;
        }

        /// <summary>
        /// Returns only the report text built by GetTestResult and drops the verdict.
        /// </summary>
        public string FormatDataForReport()
        {
            string formatDataString = "";
            this.GetTestResult(ref formatDataString);
            return formatDataString;
        }

        public override List<Tuple<string, string>> ExportResults()
        {
            // Returns null, not an empty list, when there is no data. Limits are not needed for
            // export.
            if (OpticalUniformityData?.OpticalUniformity == null)
                return null;

            return new List<Tuple<string, string>>()
            {
                new Tuple<string, string>("MaxPos X", OpticalUniformityData.OpticalUniformity.MaxPos.X.ToString("F0")),
                new Tuple<string, string>("MaxPos Y", OpticalUniformityData.OpticalUniformity.MaxPos.Y.ToString("F0")),
                new Tuple<string, string>("MinMaxRatio", (OpticalUniformityData.OpticalUniformity.MinMaxRatio * 100).ToString("F0")),
                new Tuple<string, string>("Sensitivity", OpticalUniformityData.OpticalUniformity.Sensitivity.ToString("F3"))
            };
        }
    }
}
