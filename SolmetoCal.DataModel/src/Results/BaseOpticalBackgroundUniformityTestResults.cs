/*
 * Holds the p95 background intensity and the artifact count from an optical background uniformity
 * run and grades them against OpticalBackgroundUniformityTestLimits. EvaluateAll compares each
 * value with its limit and returns one verdict per metric. GetTestResult uses that dictionary to
 * build an overall verdict and a report text. Evaluate and FormatDataForReport each call
 * GetTestResult and keep only one of its two outputs. ExportResults turns the same two values into
 * label/value rows, and the limits for all of this are read from CurrentTestLimits on the base
 * class.
 */
using SolmetoCal.DataModel.Limits;

using BrineTo.DataModel;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Text;

namespace SolmetoCal.DataModel.Results
{
    public class BaseOpticalBackgroundUniformityTestResults : SolmetoCalResultsBase, ISolmetoCalResult
    {
        /// <summary>
        /// Only the constructors assign this. The private setter with JsonProperty lets Json.NET
        /// fill it during deserialization.
        /// </summary>
        [JsonProperty]
        public BackgroundUniformityData OpticalBackgroundUniformityData { get; private set; }

        /// <summary>
        /// Json.NET restores saved results through this constructor, matching parameters to JSON
        /// fields by name. testLimits is handed to the base constructor, which the public
        /// constructor does not do.
        /// </summary>
        [JsonConstructor]
        protected BaseOpticalBackgroundUniformityTestResults(String id, SolmetoCalTestType testType, String instrumentSerialNumber, String instrumentName,
            String coreSerialNumber, String brineToVersion, String username, DateTimeOffset timeStamp, String solmetoCalVersion, BackgroundUniformityData opticalBckgroundUniformityData,
            int devicesVersion, OpticalBackgroundUniformityTestLimits testLimits, string notes, String testRelativePath)
            : base(id, testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath, testLimits)
        {
            this.OpticalBackgroundUniformityData = opticalBckgroundUniformityData;
        }

        /// <summary>
        /// Unlike the JSON constructor, this one hands no limits to the base class.
        /// </summary>
        public BaseOpticalBackgroundUniformityTestResults(SolmetoCalTestType testType, String instrumentSerialNumber, String instrumentName,
            String coreSerialNumber, String brineToVersion, String username, string notes, BackgroundUniformityData opticalBckgroundUniformityData)
            : base(testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)
        {
            this.OpticalBackgroundUniformityData = opticalBckgroundUniformityData;
        }

        public EvalResult Evaluate()
        {
            // The summary text is thrown away; only the overall verdict is returned.
            string summary = "";
            return GetTestResult(ref summary);
        }

        public Dictionary<string, EvalResult> EvaluateAll()
        {
            // A missing limits object, or one of another type, gives null here and so an empty
            // dictionary.
            OpticalBackgroundUniformityTestLimits limit = this.CurrentTestLimits as OpticalBackgroundUniformityTestLimits;
            Dictionary<string, EvalResult> resultDictionary = new Dictionary<string, EvalResult>();

            if (limit != null && this.OpticalBackgroundUniformityData != null)
            {
                // Values at or below the limit pass. With a limit of 200, a measured 200 passes
                // and 201 fails.
                resultDictionary["p95BackgroundIntensity"] = this.OpticalBackgroundUniformityData.p95BackgroundIntensity <= limit.p95BackgroundIntensity ? EvalResult.Pass : EvalResult.Fail;
                // The artifact count may equal the limit. With a limit of 3, three artifacts pass
                // and four fail.
                resultDictionary["ArtifactObjectNumber"] = this.OpticalBackgroundUniformityData.NumArtifacts > limit.ArtifactObjectNumber ? EvalResult.Fail : EvalResult.Pass;
            }

            return resultDictionary;
        }


        public override EvalResult GetTestResult(ref string formatDataString)
        {
            // Starts at Fail, so missing limits or missing data report Fail here, not NA as in the
            // other result types.
            EvalResult testResult = EvalResult.Fail;
            StringBuilder summaryBuilder = new StringBuilder();
            // This guard matches the one in EvaluateAll, which ensures that both dictionary keys
            // read below exist. Loosening one guard without the other would make the indexers
            // throw KeyNotFoundException.
            if (this.CurrentTestLimits is OpticalBackgroundUniformityTestLimits && this.OpticalBackgroundUniformityData != null)
            {
                Dictionary<string, EvalResult> resultDictionary = EvaluateAll();

                // Assume a pass, then let either metric that is out of tolerance downgrade it.
                testResult = EvalResult.Pass;

                if (resultDictionary["p95BackgroundIntensity"] == EvalResult.Fail)
                {
                    summaryBuilder.AppendLine("p95 Background Intensity: " + this.OpticalBackgroundUniformityData.p95BackgroundIntensity.ToString("F0") + " - OUT OF TOLERANCE");
                    testResult = EvalResult.Fail;
                }
                else
                {

                    summaryBuilder.AppendLine("p95 Background Intensity: " + this.OpticalBackgroundUniformityData.p95BackgroundIntensity.ToString("F0"));
                }

                if (resultDictionary["ArtifactObjectNumber"] == EvalResult.Fail)
                {
                    summaryBuilder.AppendLine("Artifact Object Number: " + this.OpticalBackgroundUniformityData.NumArtifacts.ToString("F0") + " - OUT OF TOLERANCE");
                    testResult = EvalResult.Fail;
                }
                else
                {
                    summaryBuilder.AppendLine("Artifact Object Number: " + this.OpticalBackgroundUniformityData.NumArtifacts.ToString("F0"));
                }
            }
            else
            {
                // A single generic line covers both a missing limit and missing data.
                summaryBuilder.AppendLine("Optical Background Uniformity Test Failed");
            }

            formatDataString = summaryBuilder.ToString();
            return testResult;
        }

        public string FormatDataForReport()
        {
            string formatString = "";
            GetTestResult(ref formatString);
            return formatString;
        }

        public override List<Tuple<string, string>> ExportResults()
        {
            // Null, not an empty list, signals that there is nothing to export.
            if (this.OpticalBackgroundUniformityData == null)
            {
                return null;
            }

            // Both values are printed with no decimals, the same as in the report lines.
            return new List<Tuple<string, string>>
            {
                new Tuple<string, string>("p95 Background Intensity", this.OpticalBackgroundUniformityData.p95BackgroundIntensity.ToString("F0")),
                new Tuple<string, string>("Artifact Object Number", this.OpticalBackgroundUniformityData.NumArtifacts.ToString("F0"))
            };
        }
    }
}
