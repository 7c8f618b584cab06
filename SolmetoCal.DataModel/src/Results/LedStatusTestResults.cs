/*
 * Records the pass/fail outcome of an LED status test and judges it against a boolean limit. The
 * public constructor creates a result with the test type fixed to LedStatus. Json.NET uses the
 * protected constructor to restore saved results with their original id and time stamp. Evaluate
 * returns NA unless CurrentTestLimits is a BooleanTestLimit.
 */
using SolmetoCal.DataModel.Limits;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SolmetoCal.DataModel.Results
{
    public class LedStatusTestResults : SolmetoCalResultsBase, ISolmetoCalResult
    {
        #region Public Properties

        /// <summary>
        /// Serialized through [JsonProperty] despite the private setter.
        /// </summary>
        [JsonProperty]
        public bool Success { get; private set; }
        #endregion Public Properties

        #region Public Constructors

        /// <summary>
        /// Deserialization entry point: Json.NET binds these parameters to JSON properties by name;
        /// this constructor passes no test limits to the base.
        /// </summary>
        [JsonConstructor]
        protected LedStatusTestResults(string     id,
                                       SolmetoCalTestType testType,
                                       string     instrumentSerialNumber,
                                       string     instrumentName,
                                       string     coreSerialNumber,
                                       string     brineToVersion,
                                       string     username,
                                       DateTimeOffset timeStamp,
                                       string     solmetoCalVersion,
                                       bool       success,
                                       int        devicesVersion,
                                       string     notes,
                                       string     testRelativePath) :
            base(id,
                 testType,
                 instrumentSerialNumber,
                 instrumentName,
                 coreSerialNumber,
                 brineToVersion,
                 username,
                 timeStamp,
                 solmetoCalVersion,
                 devicesVersion,
                 notes,
                 testRelativePath)
        {
            Success = success;
        }

        /// <summary>
        /// Notes precede success, matching the LCD classes but not DoorSensorTestResult.
        /// </summary>
        public LedStatusTestResults(string     instrumentSerialNumber,
                                    string     instrumentName,
                                    string     coreSerialNumber,
                                    string     brineToVersion,
                                    string     username,
                                    string     notes,
                                    bool       success) :
            base(SolmetoCalTestType.LedStatus,
                 instrumentSerialNumber,
                 instrumentName,
                 coreSerialNumber,
                 brineToVersion,
                 username,
                 notes)
        {
            Success = success;
        }

        #endregion Public Constructors

        #region ISolmetoCalTestResult Implementation

        public EvalResult Evaluate()
        {
            // Without a BooleanTestLimit the answer stays NA; with one, it is the limit's verdict
            // on Success.
            EvalResult evalResult = EvalResult.NA;

            if (CurrentTestLimits is BooleanTestLimit booleanLimit)
            {
                evalResult = booleanLimit.Evaluate(Success);
            }

            return evalResult;
        }

        public string FormatDataForReport()
        {
            // Gives "True" or "False", the raw flag rather than the evaluated verdict.
            return Success.ToString();
        }

        public override List<Tuple<string, string>> ExportResults()
        {
            // Returns null instead of an empty list, so export callers must handle null for this
            // result type.
            return null;
        }

        #endregion ISolmetoCalTestResult Implementation
    }
}
