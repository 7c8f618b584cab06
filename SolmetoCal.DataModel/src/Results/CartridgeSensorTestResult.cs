/*
 * Records whether a cartridge sensor check succeeded and evaluates that flag against the current
 * limits when they are a BooleanTestLimit. The report text is the flag itself, and no export rows
 * are produced.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SolmetoCal.DataModel.Limits;
using BranoTro.Common;

namespace SolmetoCal.DataModel.Results
{
    /// <summary>
    /// Data model for a cartridge sensor test
    /// </summary>
    public class CartridgeSensorTestResult : SolmetoCalResultsBase, ISolmetoCalResult
    {
        #region ISolmetoCalResult

        [JsonProperty]
        public bool Success { get; private set; }

        [JsonConstructor]
        protected CartridgeSensorTestResult(string id, SolmetoCalTestType testType, string instrumentSerialNumber, string instrumentName,
           string coreSerialNumber, string brineToVersion, string username, DateTimeOffset timeStamp, string solmetoCalVersion, 
           int devicesVersion, string notes, string testRelativePath, bool success)
           : base(id, testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath)
        {
            Success = success;
        }

        public CartridgeSensorTestResult(string instrumentSerialNumber, string instrumentName, string coreSerialNumber, string brineToVersion,
            string username, string notes, bool success)
           : base(SolmetoCalTestType.CartridgeSensor, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)
        {
            Success = success;
        }

        public EvalResult Evaluate()
        {
            EvalResult evalResults = EvalResult.NA;
            // Any other limits type, or no limits at all, leaves the verdict NA instead of Pass or
            // Fail.
            var CartridgeSensorLimits = CurrentTestLimits as BooleanTestLimit;
            if (CartridgeSensorLimits != null)
            {
                evalResults = CartridgeSensorLimits.Evaluate(Success);
            }

            return evalResults;
        }

        public string FormatDataForReport()
        {
            // Yields "True" or "False" from the stored flag.
            return Success.ToString();
        }

        public override List<Tuple<string, string>> ExportResults()
        {
            // No export rows exist for this test, and null is returned rather than an empty list.
            return null;
        }

        #endregion
    }
}
