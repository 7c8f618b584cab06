/*
 * Grades the magnet notch pairs found during core module calibration against
 * CoreCalibrationTestLimits. Each pair yields three measurements: a lower-notch offset derived
 * from image rows, the pixel resolution and an imaging offset; the spacing between upper top and
 * lower bottom; and the absolute difference of the two F values. EvaluateAll turns these into
 * per-notch verdicts keyed by a 1-based counter. GetTestResult repeats the same formulas to build
 * the report text and the overall verdict, which Evaluate and FormatDataForReport reuse.
 * ExportResults lists raw and derived values per pair, labelled by each pair's PairID instead of
 * the counter.
 */
using System;
using System.Collections.Generic;

using SolmetoCal.DataModel.Limits;

using BrineTo.DataModel;

using Newtonsoft.Json;

namespace SolmetoCal.DataModel.Results
{
    public class CoreCalibrationResults : SolmetoCalResultsBase, ISolmetoCalResult
    {
        /// <summary>
        /// This is a public field, so Json.NET serializes it without an attribute. It is null when
        /// the public constructor is called without data.
        /// </summary>
        public CoreCalibrationResultsData CoreCalibrationResultsData;

        /// <summary>
        /// Json.NET's entry point for reloading a saved result. testLimits is passed to the base
        /// class together with the stored metadata.
        /// </summary>
        [JsonConstructor]
        protected CoreCalibrationResults(String id, SolmetoCalTestType testType, String instrumentSerialNumber, String instrumentName,
            String coreSerialNumber, String brineToVersion, String username, DateTimeOffset timeStamp, String solmetoCalVersion, CoreCalibrationResultsData coreCalibrationResultsData,
            int devicesVersion, CoreCalibrationTestLimits testLimits, string notes, String testRelativePath)
            : base(id, testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath, testLimits)
        {
            this.CoreCalibrationResultsData = coreCalibrationResultsData;

        }
        /// <summary>
        /// The test type is fixed to core module calibration. The data may be left out and stays
        /// null, and GetTestResult then reports that no magnets were found.
        /// </summary>
        public CoreCalibrationResults(String instrumentSerialNumber, String instrumentName,
            String coreSerialNumber, String brineToVersion, String username, string notes, CoreCalibrationResultsData coreCalibrationResultsData = null)
            : base(SolmetoCalTestType.CoreModuleCalibration, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)
        {
            this.CoreCalibrationResultsData = coreCalibrationResultsData;
        }

        /// <summary>
        /// Core Calibration Evaluate will not be meant to be the final return results of the test
        /// but will be the overall status of whether the test passed and failed.  The more detailed
        /// status will be provided by the format data function.
        /// </summary>
        public EvalResult Evaluate()
        {
            string summary = "";
            return GetTestResult(ref summary);
        }

        public Dictionary<string, EvalResult> EvaluateAll()
        {
            CoreCalibrationTestLimits limit = this.CurrentTestLimits as CoreCalibrationTestLimits;
            Dictionary<string, EvalResult> resultDictionary = new Dictionary<string, EvalResult>();

            // Both limits and data are required. Without either, the result is an empty
            // dictionary, not a failure.
            if (limit != null && this.CoreCalibrationResultsData != null)
            {
                // Keys are named by this counter, not by PairID. The first pair gives
                // Notch1Offset, Notch1Gap, Notch1ZDiff and Notch1.
                int notchNum = 1;
                foreach (var pair in this.CoreCalibrationResultsData.DetectedMagnetNotchPairs)
                {
                    // The lower notch's row distance is converted to length, then the imaging
                    // offset is subtracted. Bottom row 120, top row 100, resolution 0.005 and
                    // offset 0.02 give 20 × 0.005 − 0.02 = 0.08.
                    var measuredNotchOffset = (pair.DetectedLowerNotchBottomInY - pair.DetectedLowerNotchTopInY) * CoreCalibrationResultsData.PixelResolution - pair.DetectedLowerNotchBottomImagingPositionOffset;
                    var measuredNotchGap = pair.DetectedUpperTopAndLowerBottomSpacing;
                    // Taking the absolute value makes the order irrelevant: F values 1.25 and 1.18
                    // give 0.07 either way.
                    var measuredMagnetZDiff = Math.Abs(pair.DetectedUpperNotchTopInF - pair.DetectedLowerNotchBottomInF);
                    // Ranges are inclusive, so only a value strictly below the start or above the
                    // end fails.
                    resultDictionary[$"Notch{notchNum}Offset"] = measuredNotchOffset < limit.BottomMagnetOffsetRangeStart || measuredNotchOffset > limit.BottomMagnetOffsetRangeEnd ? EvalResult.Fail : EvalResult.Pass;
                    resultDictionary[$"Notch{notchNum}Gap"] = measuredNotchGap < limit.TopBottomMagnetGapRangeStart || measuredNotchGap > limit.TopBottomMagnetGapRangeEnd ? EvalResult.Fail : EvalResult.Pass;
                    resultDictionary[$"Notch{notchNum}ZDiff"] = measuredMagnetZDiff > limit.MaxTopBottomMagnetZDifference ? EvalResult.Fail : EvalResult.Pass;
                    // The combined notch verdict fails if any of its three checks fails.
                    resultDictionary[$"Notch{notchNum}"] = resultDictionary[$"Notch{notchNum}ZDiff"] == EvalResult.Fail || resultDictionary[$"Notch{notchNum}Gap"] == EvalResult.Fail || resultDictionary[$"Notch{notchNum}Offset"] == EvalResult.Fail ? EvalResult.Fail : EvalResult.Pass;
                    notchNum++;
                }
            }

            return resultDictionary;
        }

        public override EvalResult GetTestResult(ref string formatDataString)
        {
            // NA survives only when the limits are missing or of another type, and the summary
            // then stays empty.
            EvalResult testResult = EvalResult.NA;
            string summary = "";

            CoreCalibrationTestLimits limit = this.CurrentTestLimits as CoreCalibrationTestLimits;
            if (limit != null)
            {
                if (this.CoreCalibrationResultsData != null)
                {
                    // Starts as Pass, so an empty DetectedMagnetNotchPairs list passes with an
                    // empty summary.
                    testResult = EvalResult.Pass;
                    int notchNum = 1;
                    foreach (var pair in this.CoreCalibrationResultsData.DetectedMagnetNotchPairs)
                    {
                        // These are the same three formulas and limit comparisons as in
                        // EvaluateAll. A change must be made in both places for the report and the
                        // dictionary to agree.
                        var measuredNotchOffset = (pair.DetectedLowerNotchBottomInY - pair.DetectedLowerNotchTopInY) * CoreCalibrationResultsData.PixelResolution - pair.DetectedLowerNotchBottomImagingPositionOffset;
                        var measuredNotchGap = pair.DetectedUpperTopAndLowerBottomSpacing;
                        var measuredMagnetZDiff = Math.Abs(pair.DetectedUpperNotchTopInF - pair.DetectedLowerNotchBottomInF);

                        string title = "Magnet Notch #" + notchNum;
                        // The gap prints with two decimals; the offset and the F values print with
                        // three.
                        string gap = "Gap: " + measuredNotchGap.ToString("F2");
                        string offset = "Notch Offset: " + measuredNotchOffset.ToString("F3");
                        // Both F values are printed rather than their difference, although the
                        // difference is what gets checked below.
                        string magnetZ = "UF: " + pair.DetectedUpperNotchTopInF.ToString("F3") + " LF: " + pair.DetectedLowerNotchBottomInF.ToString("F3");

                        // Any failing check sets the overall result to Fail and tags its line. A
                        // later notch that passes cannot bring back Pass.
                        if (measuredNotchOffset < limit.BottomMagnetOffsetRangeStart || measuredNotchOffset > limit.BottomMagnetOffsetRangeEnd)
                        {
                            testResult = EvalResult.Fail;
                            offset += "- OUT OF TOLERANCE";
                        }

                        if (measuredNotchGap < limit.TopBottomMagnetGapRangeStart || measuredNotchGap > limit.TopBottomMagnetGapRangeEnd)
                        {
                            testResult = EvalResult.Fail;
                            gap += "- OUT OF TOLERANCE";
                        }

                        if (measuredMagnetZDiff > limit.MaxTopBottomMagnetZDifference)
                        {
                            testResult = EvalResult.Fail;
                            magnetZ += "- OUT OF TOLERANCE";
                        }

                        // Each notch adds four lines: title, gap, offset and the F values.
                        summary += title + "\n" + gap + "\n" + offset + "\n" + magnetZ + "\n";

                        notchNum++;
                    }
                }
                else
                {
                    // Missing data with valid limits counts as a failure, not NA.
                    summary = "Failed to find magnets";
                    testResult = EvalResult.Fail;
                }
            }
            formatDataString = summary;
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
            // Returns null rather than an empty list when there is no data.
            if (this.CoreCalibrationResultsData == null)
            {
                return null;
            }

            var list = new List<Tuple<string, string>>();
            // The resolution is exported once, with six decimals, ahead of the per-pair rows.
            list.Add(new Tuple<string, string>("Pixel Resolution", this.CoreCalibrationResultsData.PixelResolution.ToString("F6")));

            foreach (var pair in this.CoreCalibrationResultsData.DetectedMagnetNotchPairs)
            {
                var notchGap = pair.DetectedUpperTopAndLowerBottomSpacing;
                var notchOffset = (pair.DetectedLowerNotchBottomInY - pair.DetectedLowerNotchTopInY) * CoreCalibrationResultsData.PixelResolution - pair.DetectedLowerNotchBottomImagingPositionOffset;
                // This difference is signed, unlike the absolute value used when grading, so the
                // export shows which F value is larger.
                var notchZDiff = pair.DetectedUpperNotchTopInF - pair.DetectedLowerNotchBottomInF;

                // Labels use PairID, so they need not match the 1-based numbering in the report
                // text.
                var title = $"Magnet Notch #{pair.PairID}";

                list.Add(new Tuple<string, string>($"{title} Gap", notchGap.ToString("F3")));
                list.Add(new Tuple<string, string>($"{title} Offset", notchOffset.ToString("F3")));
                list.Add(new Tuple<string, string>($"{title} Z-Diff", notchZDiff.ToString("F3")));
                list.Add(new Tuple<string, string>($"{title} UF", pair.DetectedUpperNotchTopInF.ToString("F3")));
                list.Add(new Tuple<string, string>($"{title} LF", pair.DetectedLowerNotchBottomInF.ToString("F3")));
                // Each pair gives ten rows, covering the lower notch imaging position and the raw
                // pixel row as well as the derived values.
                list.Add(new Tuple<string, string>($"{title} LX", pair.DetectedLowerNotchImagingPosition.X.ToString("F3")));
                list.Add(new Tuple<string, string>($"{title} LY", pair.DetectedLowerNotchImagingPosition.Y.ToString("F3")));
                list.Add(new Tuple<string, string>($"{title} LZ", pair.DetectedLowerNotchImagingPosition.Z.ToString("F3")));
                list.Add(new Tuple<string, string>($"{title} LY-BMDO", pair.DetectedLowerNotchBottomImagingPositionOffset.ToString("F3")));
                list.Add(new Tuple<string, string>($"{title} L-Image-Y (pixel)", pair.DetectedLowerNotchBottomInY.ToString("F0")));
            }
            return list;
        }
    }
}
