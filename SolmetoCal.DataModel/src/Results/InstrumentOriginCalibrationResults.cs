/*
 * Records one instrument origin calibration run and judges it against
 * InstrumentOriginCalibrationTestLimits taken from the base class's CurrentTestLimits. EvaluateAll
 * compares the detected stage position, focus and imaging offset with those limits and fills a
 * six-key pass/fail dictionary. GetTestResult reads that dictionary to build both an overall
 * result and a multi-line text summary; Evaluate returns only the result and FormatDataForReport
 * only the summary. ExportResults lists the raw detected values as name/value pairs with no
 * pass/fail judgement. Every method checks whether the data object is null before reading it.
 */
using SolmetoCal.DataModel.Limits;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Text;

namespace SolmetoCal.DataModel.Results
{
		/// <summary>
		/// Holds the instrument origin calibration result: detected stage position, focus and
		/// imaging offset compared with the origin fiducial.
		/// </summary>
		public class InstrumentOriginCalibrationResults : SolmetoCalResultsBase, ISolmetoCalResult
		{
				/// <summary>
				/// The setter is private, so outside code sets the data only through a constructor;
				/// JsonProperty lets Newtonsoft.Json read and write it anyway.
				/// </summary>
				[JsonProperty]
				public InstrumentOriginCalibrationResultsData InstrumentOriginCalibrationResultsData { get; private set; }

				/// <summary>
				/// Newtonsoft.Json matches these parameters to saved JSON properties by name, so
				/// renaming a parameter stops that field from loading.
				/// </summary>
				[JsonConstructor]
				protected InstrumentOriginCalibrationResults(String id, SolmetoCalTestType testType, String instrumentSerialNumber, String instrumentName,
						String coreSerialNumber, String brineToVersion, String username, DateTimeOffset timeStamp, String solmetoCalVersion, InstrumentOriginCalibrationResultsData instrumentOriginCalibrationResultsData,
						int devicesVersion, InstrumentOriginCalibrationTestLimits testLimits, string notes, String testRelativePath)
						: base(id, testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath, testLimits)
				{
						this.InstrumentOriginCalibrationResultsData = instrumentOriginCalibrationResultsData;
				}
				/// <summary>
				/// The test type is fixed to InstrumentOriginCalibration. If data is left null,
				/// ExportResults returns null, and GetTestResult reports "Failed to find fiducial"
				/// with Fail when the limits are of the right type.
				/// </summary>
				public InstrumentOriginCalibrationResults(string instrumentSerialNumber, string instrumentName,
						string coreSerialNumber, string brineToVersion, string username, string notes, InstrumentOriginCalibrationResultsData instrumentOriginCalibrationResultsData = null)
						: base(SolmetoCalTestType.InstrumentOriginCalibration, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)
				{
						this.InstrumentOriginCalibrationResultsData = instrumentOriginCalibrationResultsData;
				}

				/// <summary>
				/// The summary text is built and then thrown away; only the overall result is
				/// returned.
				/// </summary>
				public EvalResult Evaluate()
				{
						string summary = "";
						return GetTestResult(ref summary);
				}

				/// <summary>
				/// Returns an empty dictionary when the limits are null or of another type, or when
				/// there is no data; otherwise it always fills exactly the six keys StageX, StageY,
				/// StageZ, Focus, TargetCenterX and TargetCenterY.
				/// </summary>
				public Dictionary<string, EvalResult> EvaluateAll()
				{
						InstrumentOriginCalibrationTestLimits limit = this.CurrentTestLimits as InstrumentOriginCalibrationTestLimits;
						Dictionary<string, EvalResult> resultDictionary = new Dictionary<string, EvalResult>();

						if (limit != null && this.InstrumentOriginCalibrationResultsData != null)
						{
								// Each axis passes while the absolute distance from the fiducial
								// position is at most its tolerance; exactly equal passes.
								resultDictionary["StageX"] = Math.Abs(this.InstrumentOriginCalibrationResultsData.DetectedPositionXYZ.X - this.InstrumentOriginCalibrationResultsData.OriginFiducialPosition.X) > limit.xStageRelTol ? EvalResult.Fail : EvalResult.Pass;
								// Example: detected Y 10.05 against fiducial Y 10.00 with
								// yStageRelTol 0.03 gives |0.05| > 0.03, so StageY is Fail.
								resultDictionary["StageY"] = Math.Abs(this.InstrumentOriginCalibrationResultsData.DetectedPositionXYZ.Y - this.InstrumentOriginCalibrationResultsData.OriginFiducialPosition.Y) > limit.yStageRelTol ? EvalResult.Fail : EvalResult.Pass;
								resultDictionary["StageZ"] = Math.Abs(this.InstrumentOriginCalibrationResultsData.DetectedPositionXYZ.Z - this.InstrumentOriginCalibrationResultsData.OriginFiducialPosition.Z) > limit.zStageRelTol ? EvalResult.Fail : EvalResult.Pass;
								// Focus and target centre are judged by their own limit objects
								// rather than a plain range here.
								resultDictionary["Focus"] = limit.FocusLimit.Evaluate(this.InstrumentOriginCalibrationResultsData.DetectedFocus) ? EvalResult.Pass : EvalResult.Fail;
								resultDictionary["TargetCenterX"] = limit.FluoroTargetXCenter.Evaluate(this.InstrumentOriginCalibrationResultsData.DetectedImagingOffset.X) ? EvalResult.Pass : EvalResult.Fail;
								resultDictionary["TargetCenterY"] = limit.FluoroTargetYCenter.Evaluate(this.InstrumentOriginCalibrationResultsData.DetectedImagingOffset.Y) ? EvalResult.Pass : EvalResult.Fail;
						}

						return resultDictionary;
				}

				/// <summary>
				/// The result stays NA unless the limits have the right type. Once data is present
				/// it becomes Pass, and the summary lists lines in a fixed order: time, exposure,
				/// expected position, stage X, Y, Z, target centre, focus.
				/// </summary>
				public override EvalResult GetTestResult(ref string formatDataString)
				{
						EvalResult testResult = EvalResult.NA;
						StringBuilder summaryBuilder = new StringBuilder();
						// With limits of another type the result stays NA and the summary is
						// empty.
						if (this.CurrentTestLimits is InstrumentOriginCalibrationTestLimits)
						{
								if (this.InstrumentOriginCalibrationResultsData != null)
								{
										// The summary reads the dictionary keys directly, so
										// EvaluateAll must fill all six keys whenever limits and
										// data are both present.
										Dictionary<string, EvalResult> resultDictionary = EvaluateAll();

										// Each failing key below turns this to Fail, and nothing
										// sets it back to Pass, so one failing check fails the
										// whole test.
										testResult = EvalResult.Pass;

										// Data is non-null here, so the null-conditional is not
										// what matters; Value fails only if CalibrationTime itself
										// is a null value.
										DateTimeOffset calibrationTime = (this.InstrumentOriginCalibrationResultsData?.CalibrationTime).Value;
										// The time is written twice: in
										// Constants.SolmetoCalDateTimeFormat and then in brackets
										// as returned by DateTimeUtilities.ToLocation.
										summaryBuilder.AppendLine("Calibration Time: " + calibrationTime.ToString(Constants.SolmetoCalDateTimeFormat) + " (" + DateTimeUtilities.ToLocation(calibrationTime) + ")");
										// The exposure time uses default formatting here, while
										// ExportResults rounds it to a whole number with "0".
										summaryBuilder.AppendLine($"Exposure Time: {this.InstrumentOriginCalibrationResultsData?.DetectedExposureTime}");
										// The expected position is printed through its own
										// ToString, so its format is not controlled here, unlike
										// the F3 detected values below.
										summaryBuilder.AppendLine($"Expected Stage XYZ: {this.InstrumentOriginCalibrationResultsData.OriginFiducialPosition}");

										// Only the detected value is printed on each stage line; a
										// reader compares it with the expected position line
										// above.
										if (resultDictionary["StageX"] == EvalResult.Fail)
										{
												summaryBuilder.AppendLine("Stage X (mm): " + this.InstrumentOriginCalibrationResultsData.DetectedPositionXYZ.X.ToString("F3") + " - OUT OF TOLERANCE");
												testResult = EvalResult.Fail;
										}
										else
										{
												summaryBuilder.AppendLine("Stage X (mm): " + this.InstrumentOriginCalibrationResultsData.DetectedPositionXYZ.X.ToString("F3"));
										}

										if (resultDictionary["StageY"] == EvalResult.Fail)
										{
												summaryBuilder.AppendLine("Stage Y (mm): " + this.InstrumentOriginCalibrationResultsData.DetectedPositionXYZ.Y.ToString("F3") + " - OUT OF TOLERANCE");
												testResult = EvalResult.Fail;
										}
										else
										{
												summaryBuilder.AppendLine("Stage Y (mm): " + this.InstrumentOriginCalibrationResultsData.DetectedPositionXYZ.Y.ToString("F3"));
										}

										if (resultDictionary["StageZ"] == EvalResult.Fail)
										{
												summaryBuilder.AppendLine("Stage Z (mm): " + this.InstrumentOriginCalibrationResultsData.DetectedPositionXYZ.Z.ToString("F3") + " - OUT OF TOLERANCE");
												testResult = EvalResult.Fail;
										}
										else
										{
												summaryBuilder.AppendLine("Stage Z (mm): " + this.InstrumentOriginCalibrationResultsData.DetectedPositionXYZ.Z.ToString("F3"));
										}

										// X and Y of the target centre share one line and one
										// tolerance flag; either failing fails the test.
										if (resultDictionary["TargetCenterX"] == EvalResult.Fail || resultDictionary["TargetCenterY"] == EvalResult.Fail)
										{
												testResult = EvalResult.Fail;
												// Pixel offsets are shown whole with F0, rounding
												// any fraction.
												summaryBuilder.AppendLine("Target Center (px): (" + this.InstrumentOriginCalibrationResultsData.DetectedImagingOffset.X.ToString("F0") + "," + this.InstrumentOriginCalibrationResultsData.DetectedImagingOffset.Y.ToString("F0") + ") - OUT OF TOLERANCE");
										}
										else
										{
												summaryBuilder.AppendLine("Target Center (px): (" + this.InstrumentOriginCalibrationResultsData.DetectedImagingOffset.X.ToString("F0") + "," + this.InstrumentOriginCalibrationResultsData.DetectedImagingOffset.Y.ToString("F0") + ")");
										}

										// Focus pass or fail comes from limit.FocusLimit through
										// the Focus key, not from a range compared here.
										if (resultDictionary["Focus"] == EvalResult.Fail)
										{
												testResult = EvalResult.Fail;
												summaryBuilder.AppendLine("Focus (mm): " + this.InstrumentOriginCalibrationResultsData.DetectedFocus.ToString("F3") + " - OUT OF TOLERANCE");
										}
										else
										{
												summaryBuilder.AppendLine("Focus (mm): " + this.InstrumentOriginCalibrationResultsData?.DetectedFocus.ToString("F3"));
										}
								}
								else
								{
										// Valid limits but no data counts as a Fail, not NA.
										summaryBuilder.AppendLine("Failed to find fiducial");
										testResult = EvalResult.Fail;
								}
						}

						// The output string is assigned on every path, so with limits of the wrong
						// type the caller receives an empty string.
						formatDataString = summaryBuilder.ToString();
						return testResult;
				}

				/// <summary>
				/// The overall result is thrown away; only the summary text is returned.
				/// </summary>
				public string FormatDataForReport()
				{
						string formatString = "";
						GetTestResult(ref formatString);
						return formatString;
				}

				public override List<Tuple<string, string>> ExportResults()
				{
						// Null rather than an empty list when there is no data.
						if (this.InstrumentOriginCalibrationResultsData == null)
						{
								return null;
						}

						// The export has no fiducial position and no pass/fail flags. Image
						// offsets use F0, so 12.6 exports as 13; a reader cannot recheck the
						// limits exactly from this list.
						return new List<Tuple<string, string>>
						{
								new Tuple<string, string>("Exposure Time", this.InstrumentOriginCalibrationResultsData.DetectedExposureTime.ToString("0")),
								new Tuple<string, string>("Focus", this.InstrumentOriginCalibrationResultsData.DetectedFocus.ToString("F3")),
								new Tuple<string, string>("Stage X", this.InstrumentOriginCalibrationResultsData.DetectedPositionXYZ.X.ToString("F3")),
								new Tuple<string, string>("Stage Y", this.InstrumentOriginCalibrationResultsData.DetectedPositionXYZ.Y.ToString("F3")),
								new Tuple<string, string>("Stage Z", this.InstrumentOriginCalibrationResultsData.DetectedPositionXYZ.Z.ToString("F3")),
								new Tuple<string, string>("Image Offset X", this.InstrumentOriginCalibrationResultsData.DetectedImagingOffset.X.ToString("F0")),
								new Tuple<string, string>("Image Offset Y", this.InstrumentOriginCalibrationResultsData.DetectedImagingOffset.Y.ToString("F0"))
						};
				}
		}
}
