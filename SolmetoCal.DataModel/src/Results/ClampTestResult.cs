/*
 * Stores one pass/fail flag from a clamp test and judges it against the current limits. Evaluate
 * gives the flag to boolean limits when the limits are of that type. The report text is the flag
 * alone, and export gives no rows. The flag is set once by either constructor and is the only
 * value that Evaluate and FormatDataForReport read.
 */
using System;
using System.Collections.Generic;
using SolmetoCal.DataModel.Limits;
using BranoTro.Common;
using Newtonsoft.Json;

namespace SolmetoCal.DataModel.Results
{
    /// <summary>
    /// Data model for a clamp test
    /// </summary>
    public class ClampTestResult : SolmetoCalResultsBase, ISolmetoCalResult
    {
        #region ISolmetoCalResult

        /// <summary>
        /// The private setter makes the flag read-only after construction, and JsonProperty still
        /// lets the serializer set it when loading.
        /// </summary>
        [JsonProperty]
        public bool Success { get; private set; }

        /// <summary>
        /// JSON path: every stored field goes to the base unchanged, and success restores the flag;
        /// unlike the fiducials result, no limits argument is passed.
        /// </summary>
        [JsonConstructor]
        protected ClampTestResult(string id, SolmetoCalTestType testType, string instrumentSerialNumber, string instrumentName, 
            string coreSerialNumber, string brineToVersion, string username, DateTimeOffset timeStamp, string solmetoCalVersion, 
            int devicesVersion, string notes, string testRelativePath, bool success)
            : base(id, testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath)
        {
            Success = success;
        }

        /// <summary>
        /// The fourth argument is passed in the base slot the other results fill with
        /// brineToVersion.
        /// </summary>
        public ClampTestResult(string instrumentSerialNumber, string instrumentName, string coreSerialNumber, string brineToVersion, 
            string username, string notes, bool success)
            : base(SolmetoCalTestType.Clamp, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)
        {
            Success = success;
        }

        public EvalResult Evaluate()
        {
            // NA unless the current limits are boolean limits.
            EvalResult evalResults = EvalResult.NA;
            if (CurrentTestLimits is BooleanTestLimit clampLimits)
            {
                // The limit object alone decides Pass or Fail from the flag.
                evalResults = clampLimits.Evaluate(Success);
            }

            return evalResults;
        }

        public string FormatDataForReport()
        {
            // bool.ToString gives "True" or "False", so the report shows only the raw outcome with
            // no limit verdict.
            return Success.ToString();
        }

        public override List<Tuple<string, string>> ExportResults()
        {
            // No export rows for this test.
            return null;
        }

        #endregion
    }
}
