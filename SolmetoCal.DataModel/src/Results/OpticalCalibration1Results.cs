/*
 * Holds periscope calibration measurements and checks focus and pixel resolution against
 * OpticalCalibration1TestLimits. GetTestResult does the real work: it builds the report text and
 * the overall verdict together, and both Evaluate and FormatDataForReport go through it.
 * EvaluateAll gives a separate verdict for each measurement, and ExportResults gives formatted
 * values without checking them. Unlike the boolean result classes, limits are restored with the
 * result from JSON. Every member tolerates null calibration data.
 */
using SolmetoCal.DataModel.Limits;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace SolmetoCal.DataModel.Results
{
    public class OpticalCalibration1Results : SolmetoCalResultsBase, ISolmetoCalResult
    {
        #region Public Properties

        /// <summary>
        /// May be null, for example when no cross was found; GetTestResult treats that as a
        /// failure, and the other members return empty or null output.
        /// </summary>
        [JsonProperty]
        public PeriscopeCalibrationResultsData PeriscopeCalibrationResultsData { get; private set; }
        #endregion Public Properties

        #region Public Constructors

        /// <summary>
        /// Json.NET deserialization path; unlike the boolean result classes it passes the stored
        /// testLimits to the base, so a reloaded result can be re-evaluated against the limits it
        /// was saved with.
        /// </summary>
        [JsonConstructor]
        protected OpticalCalibration1Results(string id,
                                             SolmetoCalTestType testType,
                                             string instrumentSerialNumber,
                                             string instrumentName,
                                             string coreSerialNumber,
                                             string brineToVersion,
                                             string username,
                                             DateTimeOffset timeStamp,
                                             string solmetoCalVersion,
                                             PeriscopeCalibrationResultsData periscopeCalibrationResultsData,
                                             int devicesVersion,
                                             OpticalCalibration1TestLimits testLimits,
                                             string notes,
                                             string testRelativePath) :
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
                 testRelativePath,
                 testLimits)
        {
            PeriscopeCalibrationResultsData = periscopeCalibrationResultsData;
        }

        /// <summary>
        /// Creates a new result with the test type fixed to OpticalCalibration1;
        /// periscopeCalibrationResultsData may be null.
        /// </summary>
        public OpticalCalibration1Results(string instrumentSerialNumber,
                                          string instrumentName,
                                          string coreSerialNumber,
                                          string brineToVersion,
                                          string username,
                                          string notes,
                                          PeriscopeCalibrationResultsData periscopeCalibrationResultsData) :
            base(SolmetoCalTestType.OpticalCalibration1,
                 instrumentSerialNumber,
                 instrumentName,
                 coreSerialNumber,
                 brineToVersion,
                 username,
                 notes)
        {
            PeriscopeCalibrationResultsData = periscopeCalibrationResultsData;
        }

        #endregion Public Constructors

        #region ISolmetoCalTestResult Implementation

        public EvalResult Evaluate()
        {
            // The report text is built and thrown away; only the overall verdict is returned.
            string formatData = "";
            return GetTestResult(ref formatData);
        }

        public Dictionary<string, EvalResult> EvaluateAll()
        {
            // Both conditions must hold; otherwise the dictionary is empty, so a missing key means
            // the check was not made, not that it failed.
            if (CurrentTestLimits is OpticalCalibration1TestLimits testLimits && PeriscopeCalibrationResultsData != null)
            {
                return new Dictionary<string, EvalResult>() {
                    { "Focus", testLimits.FocusLimit.Evaluate(PeriscopeCalibrationResultsData.DetectedFocus) ? EvalResult.Pass : EvalResult.Fail },
                    { "PixelRes", testLimits.pixelResLimit.Evaluate(PeriscopeCalibrationResultsData.PixelResolution) ? EvalResult.Pass : EvalResult.Fail }
                };
            }
            // Empty on purpose, so callers can iterate it without a null check.
            return new Dictionary<string, EvalResult>();
        }

        public override EvalResult GetTestResult(ref string formatDataString)
        {
            // Stays NA, with an empty string, when the limits are not
            // OpticalCalibration1TestLimits, even if measurement data exists.
            EvalResult evalResult = EvalResult.NA;
            var sb = new StringBuilder();

            if (CurrentTestLimits is OpticalCalibration1TestLimits testLimits)
            {
                // With limits present, missing data is reported as a failure rather than NA.
                if (PeriscopeCalibrationResultsData != null)
                {
                    // Starts at Pass and only moves to Fail. Both checks always run, so the report
                    // lists both values even after the first one fails.
                    evalResult = EvalResult.Pass;

                    // The ?. makes the expression nullable, and the cast turns it back into a
                    // DateTimeOffset for formatting.
                    DateTimeOffset dt = (DateTimeOffset)(PeriscopeCalibrationResultsData?.CalibrationTime);
                    // The location text from DateTimeUtilities.ToLocation is added straight after
                    // the formatted time, in parentheses, with no space before them.
                    sb.AppendLine("Calibration Time: " + dt.ToString(Constants.SolmetoCalDateTimeFormat) + "(" + DateTimeUtilities.ToLocation(dt) + ")");
                    sb.AppendLine($"Exposure Time: {PeriscopeCalibrationResultsData?.DetectedExposureTime}");

                    // F3 gives three decimals, so a focus of 1.23456 prints as "1.235", and " -
                    // OUT OF TOLERANCE" is added when the limit rejects it.
                    if (!testLimits.FocusLimit.Evaluate(PeriscopeCalibrationResultsData.DetectedFocus))
                    {
                        evalResult = EvalResult.Fail;
                        sb.AppendLine("Focus (mm): " + PeriscopeCalibrationResultsData.DetectedFocus.ToString("F3") + " - OUT OF TOLERANCE");
                    }
                    else
                        sb.AppendLine("Focus (mm): " + PeriscopeCalibrationResultsData.DetectedFocus.ToString("F3"));

                    // Pixel resolution uses six decimals because its values are much smaller than
                    // focus values.
                    if (!testLimits.pixelResLimit.Evaluate(PeriscopeCalibrationResultsData.PixelResolution))
                    {
                        evalResult = EvalResult.Fail;
                        sb.AppendLine("Pixel Resolution (mm): " + PeriscopeCalibrationResultsData.PixelResolution.ToString("F6") + " - OUT OF TOLERANCE");
                    }
                    else
                        sb.AppendLine("Pixel Resolution (mm): " + PeriscopeCalibrationResultsData.PixelResolution.ToString("F6"));
                }
                else
                {
                    // Without data there are no values to list, so the report holds only this
                    // line.
                    sb.AppendLine("Failed to find cross");
                    evalResult = EvalResult.Fail;
                }
            }
            // The out parameter is always assigned, and is empty in the NA case.
            formatDataString = sb.ToString();
            return evalResult;
        }

        public string FormatDataForReport()
        {
            string data = "";
            // Runs the full evaluation only for its text; the verdict is discarded.
            GetTestResult(ref data);
            return data;
        }

        public override List<Tuple<string, string>> ExportResults()
        {
            // Null here matches the boolean result classes, so export callers must check for null.
            if (PeriscopeCalibrationResultsData == null)
                return null;

            // Exports the raw values without checking limits. Exposure time is formatted with no
            // decimals, while focus and pixel resolution keep the report's F3 and F6 precision;
            // calibration time is left out.
            return new List<Tuple<string, string>>() {
                new Tuple<string, string>("Exposure Time", PeriscopeCalibrationResultsData.DetectedExposureTime.ToString("0")),
                new Tuple<string, string>("Focus", PeriscopeCalibrationResultsData.DetectedFocus.ToString("F3")),
                new Tuple<string, string>("Pixel Resolution", PeriscopeCalibrationResultsData.PixelResolution.ToString("F6")) };
        }

        #endregion ISolmetoCalTestResult Implementation
    }
}
