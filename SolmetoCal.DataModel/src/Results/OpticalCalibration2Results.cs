/*
 * Holds the bottom-calibration outcome (imaging offset, focus, exposure time and calibration time)
 * and judges it against OpticalCalibration2TestLimits. EvaluateAll gives one verdict for each of
 * three checks. GetTestResult repeats those limit checks directly and also writes the report text.
 * Evaluate and FormatDataForReport each call GetTestResult and keep only its verdict or only its
 * text. ExportResults formats the stored values without needing any limits.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Text;
using SolmetoCal.DataModel.Limits;

namespace SolmetoCal.DataModel.Results
{
    /// <summary>
    /// Result for Optical Calibration 2
    /// </summary>
    public class OpticalCalibration2Results : SolmetoCalResultsBase, ISolmetoCalResult
    {

        #region public properties

        [JsonProperty]
        public BottomCalibrationResultsData BottomCalibrationResultsData { get; private set; }
        #endregion

        #region constructors

        /// <summary>
        /// Used when restoring from JSON. It hands the stored identity, timestamp and limits to the
        /// base so earlier results keep their original limits.
        /// </summary>
        [JsonConstructor]
        protected OpticalCalibration2Results(String id, SolmetoCalTestType testType, String instrumentSerialNumber, String instrumentName, String coreSerialNumber,
            String brineToVersion, String username, DateTimeOffset timeStamp, string solmetoCalVersion, BottomCalibrationResultsData bottomCalibrationResultsData,
            int devicesVersion, OpticalCalibration2TestLimits testLimits, string notes, string testRelativePath)
            : base(id, testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath, testLimits)

        {
            this.BottomCalibrationResultsData = bottomCalibrationResultsData;
        }

        /// <summary>
        /// Always tags the result as OpticalCalibration2; callers cannot choose another test type.
        /// </summary>
        public OpticalCalibration2Results(string instrumentSerialNumber, string instrumentName, string coreSerialNumber,
                            string brineToVersion, string username, string notes, BottomCalibrationResultsData bottomCalibrationResultsData)
         : base(SolmetoCalTestType.OpticalCalibration2, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)
        {
            this.BottomCalibrationResultsData = bottomCalibrationResultsData;
        }


        #endregion constructors

        #region ISolmetoCalResult Implementation

        /// <summary>
        /// Runs the full evaluation and discards the report text.
        /// </summary>
        public EvalResult Evaluate()
        {
            string formatDataString = "";
            EvalResult evalResult = this.GetTestResult(ref formatDataString);
            return evalResult;
        }


        public Dictionary<string, EvalResult> EvaluateAll()
        {
            OpticalCalibration2TestLimits testLimits = CurrentTestLimits as OpticalCalibration2TestLimits;
            Dictionary<String, EvalResult> result = new Dictionary<string, EvalResult>();

            // Only the limits and the data object are checked here. With either missing, the
            // dictionary is returned empty.
            if (testLimits != null && BottomCalibrationResultsData != null)
            {
                result["ImagingOffsetX"] = testLimits.FluoroTargetXCenter.Evaluate(BottomCalibrationResultsData.DetectedImagingOffset.X) ? EvalResult.Pass : EvalResult.Fail;
                result["ImagingOffsetY"] = testLimits.FluoroTargetYCenter.Evaluate(BottomCalibrationResultsData.DetectedImagingOffset.Y) ? EvalResult.Pass : EvalResult.Fail;
                result["Focus"] = testLimits.FocusLimit.Evaluate(BottomCalibrationResultsData.DetectedFocus) ? EvalResult.Pass : EvalResult.Fail;
            }

            return result;
        }

        /// <summary>
        /// Returns NA with empty text when the limits are missing or of another type, unlike the
        /// uniformity result, which reports Fail in that case. It does not call EvaluateAll, so any
        /// change to a limit check has to be made in both places.
        /// </summary>
        public override EvalResult GetTestResult(ref string formatDataString)
        {
            EvalResult result = EvalResult.NA;
            StringBuilder evalString = new StringBuilder();

            if (CurrentTestLimits is OpticalCalibration2TestLimits testLimits)
            {
                result = EvalResult.Pass;

                // Data present means the lines below are written. A null data object, with limits
                // present, gives Fail and the fiducial message instead.
                if (BottomCalibrationResultsData != null)
                {
                    DateTimeOffset calibrationTime = (BottomCalibrationResultsData?.CalibrationTime).Value;
                    // The calibration time uses the shared date format, followed by the
                    // DateTimeUtilities.ToLocation text in parentheses.
                    evalString.AppendLine("Calibration Time: " + calibrationTime.ToString(Constants.SolmetoCalDateTimeFormat) + "(" + DateTimeUtilities.ToLocation(calibrationTime) + ")");
                    // The exposure time uses default formatting here, while ExportResults rounds
                    // it with the "0" format.
                    evalString.AppendLine($"Exposure Time: {BottomCalibrationResultsData?.DetectedExposureTime}");

                    // Either axis out of limits marks the single combined offset line. For
                    // example, X in range with Y out of range prints both values followed by OUT
                    // OF TOLERANCE.
                    if (!testLimits.FluoroTargetXCenter.Evaluate(BottomCalibrationResultsData.DetectedImagingOffset.X) || !testLimits.FluoroTargetYCenter.Evaluate(BottomCalibrationResultsData.DetectedImagingOffset.Y))
                    {
                        result = EvalResult.Fail;
                        evalString.AppendLine("Imaging Offset (px): (" + BottomCalibrationResultsData.DetectedImagingOffset.X.ToString("F0") + "," + BottomCalibrationResultsData.DetectedImagingOffset.Y.ToString("F0") + ") - OUT OF TOLERANCE");
                    }
                    else
                    {
                        evalString.AppendLine("Imaging Offset (px): (" + BottomCalibrationResultsData.DetectedImagingOffset.X.ToString("F0") + "," + BottomCalibrationResultsData.DetectedImagingOffset.Y.ToString("F0") + ")");
                    }

                    // Focus is judged separately, so an offset failure still lets the focus line
                    // be written and checked.
                    if (!testLimits.FocusLimit.Evaluate(BottomCalibrationResultsData.DetectedFocus))
                    {
                        result = EvalResult.Fail;
                        evalString.AppendLine("Focus (mm): " + BottomCalibrationResultsData.DetectedFocus.ToString("F3") + " - OUT OF TOLERANCE");
                    }
                    else
                    {
                        evalString.AppendLine("Focus (mm): " + BottomCalibrationResultsData?.DetectedFocus.ToString("F3"));
                    }
                }
                else
                {
                    evalString.AppendLine("Failed to find fiducial");
                    result = EvalResult.Fail;
                }
            }
            // Assigned on every path, including the NA path, where it is an empty string.
            formatDataString = evalString.ToString();
            return result;
        }


        /// <summary>
        /// Returns only the report text and ignores the verdict.
        /// </summary>
        public string FormatDataForReport()
        {
            string formatDataString = "";
            this.GetTestResult(ref formatDataString);
            return formatDataString;
        }


        /// <summary>
        /// Returns null when there is no calibration data. The exposure time "0" format rounds to a
        /// whole number, e.g. 1499.6 becomes "1500".
        /// </summary>
        public override List<Tuple<string, string>> ExportResults()
        {
            if (this.BottomCalibrationResultsData == null)
                return null;

            return new List<Tuple<string, string>>()
            {
                new Tuple<string, string>("Exposure Time", this.BottomCalibrationResultsData.DetectedExposureTime.ToString("0")),
                new Tuple<string, string>("Focus", this.BottomCalibrationResultsData.DetectedFocus.ToString("F3")),
                new Tuple<string, string>("Image Offset X", this.BottomCalibrationResultsData.DetectedImagingOffset.X.ToString("F0")),
                new Tuple<string, string>("Image Offset Y", this.BottomCalibrationResultsData.DetectedImagingOffset.Y.ToString("F0"))
            };
        }
        #endregion
    }
}
