/*
 * Holds fiducial fitting measurements (XZ angle, transform error, tilt, scanline deviation) and
 * judges them against core orthogonality limits. GetTestResult is the central routine: it builds
 * the report text and the overall verdict in one pass. Evaluate and FormatDataForReport each call
 * it and keep only one of its two outputs. EvaluateAll checks the same four values separately,
 * giving one verdict per check and allowing values equal to a maximum. ExportResults formats the
 * raw values without looking at limits.
 */
using SolmetoCal.DataModel.Limits;
using BranoTro.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
namespace SolmetoCal.DataModel.Results
{
    /// <summary>
    /// Orthogonality result from fiducial fitting, judged against core orthogonality limits.
    /// </summary>
    public class CoreCalibrationFiducialsResults : SolmetoCalResultsBase, ISolmetoCalResult
    {
        /// <summary>
        /// Public field that is null when no data was supplied. Every method that reads the four
        /// values checks it for null first.
        /// </summary>
        public CoreCalibrationFiducialsResultsData CoreCalibrationFiducialsResultsData;

        #region ISolmetoCalResult
        /// <summary>
        /// Parameter names match the JSON property names, so the serializer can bind the stored
        /// values to them.
        /// </summary>
        [JsonConstructor]
        protected CoreCalibrationFiducialsResults(string id,
                                                  SolmetoCalTestType testType,
                                                  string instrumentSerialNumber,
                                                  string instrumentName,
                                                  string coreSerialNumber,
                                                  string brineToVersion,
                                                  string username,
                                                  DateTimeOffset timeStamp,
                                                  string solmetoCalVersion,
                                                  CoreCalibrationFiducialsResultsData coreCalibrationFiducialsResultsData,
                                                  int devicesVersion,
                                                  CoreOrthogonalityTestLimits testLimits,
                                                  string notes,
                                                  string testRelativePath)
                                                  : base(id, testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath, testLimits)
        {
            // Limits passed here go to the base, so a deserialised instance keeps the limits it
            // was saved with.
            this.CoreCalibrationFiducialsResultsData = coreCalibrationFiducialsResultsData;
        }
        /// <summary>
        /// The data defaults to null, which GetTestResult reports as a failure to find fiducials.
        /// No limits argument is passed here, unlike the JSON constructor.
        /// </summary>
        public CoreCalibrationFiducialsResults(string instrumentSerialNumber,
                                               string instrumentName,
                                               string coreSerialNumber,
                                               string brineToVersion,
                                               string username,
                                               string notes,
                                               CoreCalibrationFiducialsResultsData coreCalibrationFiducialsResultsData = null)
           : base(SolmetoCalTestType.CoreModuleCalibrationFiducials, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)
        {
            this.CoreCalibrationFiducialsResultsData = coreCalibrationFiducialsResultsData;
        }
        

        /// <summary>
        /// The verdict matches GetTestResult exactly: NA with any other limit type and Fail when
        /// there is no data.
        /// </summary>
        public EvalResult Evaluate()
        {
            // Runs the full report build and throws away the text.
            string x = "";
            return GetTestResult(ref x);
        }

        /// <summary>
        /// Used for evaluating accptable results for a given data set
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, EvalResult> EvaluateAll()
        {
            // Empty when limits are of another type; also empty when there is no data.
            if (CurrentTestLimits is CoreOrthogonalityTestLimits orthLimits)
            {
                // Keys are fixed names and not display labels, so callers can look up each check
                // by name.
                Dictionary<string, EvalResult> r = new Dictionary<string, EvalResult>();
                if (CoreCalibrationFiducialsResultsData != null)
                {
                    // A value equal to the limit passes here but fails in GetTestResult, which
                    // needs strictly below. The XZ angle is checked against the XZ limit.
                    r["XZLimit"] = orthLimits.XZLimit.Evaluate(CoreCalibrationFiducialsResultsData.angleXZ) ? EvalResult.Pass : EvalResult.Fail;
                    // Example: TransformError 0.2 against MaxTransformError 0.1 gives Fail, and
                    // 0.1 against 0.1 gives Pass.
                    r["MaxTransformError"] = CoreCalibrationFiducialsResultsData.TransformError > orthLimits.MaxTransformError ? EvalResult.Fail : EvalResult.Pass;
                    r["MaxTilt"] = CoreCalibrationFiducialsResultsData.Tilt > orthLimits.MaxTilt ? EvalResult.Fail : EvalResult.Pass;
                    r["ScanLineDeviation"] = CoreCalibrationFiducialsResultsData.ScanlineDeviation > orthLimits.MaxScanLineDeviation ? EvalResult.Fail : EvalResult.Pass;
                }
                // With matching limits but no data this is empty rather than holding Fail entries,
                // unlike GetTestResult, which fails.
                return r;
            }
            else return new Dictionary<string, EvalResult>();
        }

        public override EvalResult GetTestResult(ref string formatDataString)
        {

            // NA when limits are of another type, with empty report text.
            EvalResult evalResults = EvalResult.NA;
            // Collects one line per check, so the report lists every value and not only the
            // failing ones.
            StringBuilder str = new StringBuilder();
            if (CurrentTestLimits is CoreOrthogonalityTestLimits orthLimits)
            {
                if (CoreCalibrationFiducialsResultsData != null)
                {
                    // Starts as pass and any failing check turns it to fail; every line is still
                    // written.
                    evalResults = EvalResult.Pass;

                    // The XZ bounds rule belongs to the limit object, so the same rule applies
                    // here and in EvaluateAll. Only the other three checks use strict comparisons
                    // in this method.
                    if (!orthLimits.XZLimit.Evaluate(CoreCalibrationFiducialsResultsData.angleXZ))
                    {
                        // F3 rounds to three decimals, e.g. 1.23456 becomes "1.235", and the
                        // suffix marks the failing value in the report.
                        str.AppendLine("XZ Angle (degs): " + CoreCalibrationFiducialsResultsData.angleXZ.ToString("F3") + " - OUT OF TOLERANCE");
                        evalResults = EvalResult.Fail;
                    }
                    else
                    {
                        str.AppendLine("XZ Angle (degs): " + CoreCalibrationFiducialsResultsData.angleXZ.ToString("F3"));
                    }
                    // Written as not-less-than so NaN counts as out of tolerance.
                    if (!(CoreCalibrationFiducialsResultsData.TransformError < orthLimits.MaxTransformError))
                    {
                        // Example: 0.15 against a maximum of 0.1 makes 0.15 < 0.1 false, so the
                        // value lands here and the verdict turns to Fail.
                        str.AppendLine("Transform Error: " + CoreCalibrationFiducialsResultsData.TransformError.ToString("F3") + " - OUT OF TOLERANCE");
                        evalResults = EvalResult.Fail;
                    }
                    else
                    {
                        str.AppendLine("Transform Error: " + CoreCalibrationFiducialsResultsData.TransformError.ToString("F3"));
                    }
                    // Example: Tilt 0.5 with MaxTilt 0.5 makes 0.5 < 0.5 false, so it is out of
                    // tolerance here, while EvaluateAll passes the same value.
                    if (!(CoreCalibrationFiducialsResultsData.Tilt < orthLimits.MaxTilt))
                    {
                        // The tilt and scanline failure lines put two spaces before the dash,
                        // while the first two lines use one.
                        str.AppendLine("Tilt Error: " + CoreCalibrationFiducialsResultsData.Tilt.ToString("F3") + "  - OUT OF TOLERANCE");
                        evalResults = EvalResult.Fail;
                    }
                    else
                    {
                        str.AppendLine("Tilt Error: " + CoreCalibrationFiducialsResultsData.Tilt.ToString("F3"));
                    }
                    if (!(CoreCalibrationFiducialsResultsData.ScanlineDeviation < orthLimits.MaxScanLineDeviation))
                    {
                        str.AppendLine("Scanline Deviation: " + CoreCalibrationFiducialsResultsData.ScanlineDeviation.ToString("F3") + "  - OUT OF TOLERANCE");
                        evalResults = EvalResult.Fail;
                    }
                    else
                    {
                        str.AppendLine("Scanline Deviation: " + CoreCalibrationFiducialsResultsData.ScanlineDeviation.ToString("F3"));
                    }
                }
                else
                {
                    // Missing data means the fiducials were not found, a failure rather than NA.
                    str.AppendLine("Failed to find fiducials");
                    // A missing data object gives a single report line and no per-value lines.
                    evalResults = EvalResult.Fail;
                }

            }

            // Assigned on every path, so the caller's ref string is always replaced, with empty
            // text when the verdict is NA.
            formatDataString = str.ToString();
            return evalResults;
        }

        public string FormatDataForReport()
        {
            string temp = "";
            // The verdict is discarded, and only the text filled in through the ref argument is
            // returned.
            GetTestResult(ref temp);
            return temp;
        }

        public override List<Tuple<string, string>> ExportResults()
        {
            // Null with no data; otherwise four rows with three decimals each, e.g. 0.12345
            // becomes "0.123".
            if (CoreCalibrationFiducialsResultsData == null) return null;
            // Labels are fixed and values carry no tolerance marker, so exported rows look the
            // same whether or not a value is within its limit.
            return new List<Tuple<string, string>>()
            {
                new Tuple<string, string>("XZ Angle", CoreCalibrationFiducialsResultsData.angleXZ.ToString("F3")),
                new Tuple<string, string>("Transform Error", CoreCalibrationFiducialsResultsData.TransformError.ToString("F3")),
                new Tuple<string, string>("Tilt Error", CoreCalibrationFiducialsResultsData.Tilt.ToString("F3")),
                new Tuple<string, string>("Scanline Deviation", CoreCalibrationFiducialsResultsData.ScanlineDeviation.ToString("F3"))
            };
        }

        #endregion
    }
}
