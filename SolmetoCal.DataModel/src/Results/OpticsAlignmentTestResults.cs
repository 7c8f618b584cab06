/*
 * Holds and evaluates an optics alignment result: the imaging offset from periscope calibration
 * data, plus a camera tilt measured as DeltaY against DeltaX. The tilt tolerance scales DeltaX by
 * the limits' SplitWidth over XFOV, and DeltaY passes only when its magnitude is below that
 * tolerance. GetTestResult gives one overall result with report text, EvaluateAll gives a result
 * per check, and ExportResults gives formatted name-value pairs including a tilt angle. All three
 * need the periscope data, and the first two also need alignment limits.
 */
using BranoTro.Common;

using BrineTo.DataModel;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SolmetoCal.DataModel.Results
{
	public class OpticsAlignmentTestResults : SolmetoCalResultsBase, ISolmetoCalResult
	{
		/// <summary>
		/// Source of the imaging offset, exposure time and focus; when null, evaluation fails and
		/// export returns null.
		/// </summary>
		public PeriscopeCalibrationResultsData PeriscopeCalibrationResultsData { get; set; }

		// Merged results
		public double ImagingTilt { get; set; }
		/// <summary>
		/// DeltaX scales the tilt tolerance and is the adjacent side of the exported tilt angle.
		/// </summary>
		public double DeltaX { get; set; }
		public double DeltaY { get; set; }

		/// <summary>
		/// Used when deserializing: restores the stored id, time stamp, versions, limits and
		/// relative path with the measured values.
		/// </summary>
		[JsonConstructor]
		protected OpticsAlignmentTestResults(string id, SolmetoCalTestType testType, string instrumentSerialNumber, 
			string instrumentName, string coreSerialNumber, string brineToVersion, string username, 
			DateTimeOffset timeStamp, string solmetoCalVersion, PeriscopeCalibrationResultsData periscopeCalibrationResultsData, 
			double imagingTilt, double deltaX, double deltaY, int devicesVersion, Limits.OpticsAlignmentTestLimits testLimits,
			string notes, string testRelativePath) : base(id, testType, instrumentSerialNumber, instrumentName, 
				coreSerialNumber, brineToVersion, username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath, testLimits)
		{
			PeriscopeCalibrationResultsData = periscopeCalibrationResultsData;
			ImagingTilt = imagingTilt;
			DeltaX = deltaX;
			DeltaY = deltaY;
		}

		/// <summary>
		/// Creates a new result with the test type fixed to OpticsAlignment and no id, time stamp
		/// or limits passed in.
		/// </summary>
		public OpticsAlignmentTestResults(string instrumentSerialNumber, string instrumentName, 
			string coreSerialNumber, string brineToVersion, string username, string notes, 
			PeriscopeCalibrationResultsData periscopeCalibrationResultsData, 
			double imagingTilt, double deltaX, double deltaY) :
			base(SolmetoCalTestType.OpticsAlignment,
				instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)
		{
			PeriscopeCalibrationResultsData = periscopeCalibrationResultsData;
			ImagingTilt = imagingTilt;
			DeltaX = deltaX;
			DeltaY = deltaY;
		}

		public EvalResult Evaluate()
		{
			string dummy = "";
			return GetTestResult(ref dummy);
		}

		/// <summary>
		/// Reports each check separately under ImagingOffsetX, ImagingOffsetY and CameraTilt. The
		/// dictionary is empty when the limits are of another type or the periscope data is null,
		/// and it never holds NA.
		/// </summary>
		public Dictionary<string, EvalResult> EvaluateAll()
		{
			Limits.OpticsAlignmentTestLimits currentTestLimits = this.CurrentTestLimits as Limits.OpticsAlignmentTestLimits;
			Dictionary<string, EvalResult> resultDict = new Dictionary<string, EvalResult>();

			if(currentTestLimits != null && PeriscopeCalibrationResultsData != null)
			{
				resultDict["ImagingOffsetX"] = currentTestLimits.BFTargetXCenter.Evaluate(this.PeriscopeCalibrationResultsData.DetectedImagingOffset.X) ? EvalResult.Pass : EvalResult.Fail;
				resultDict["ImagingOffsetY"] = currentTestLimits.BFTargetYCenter.Evaluate(this.PeriscopeCalibrationResultsData.DetectedImagingOffset.Y) ? EvalResult.Pass : EvalResult.Fail;
				// Passes when the magnitude of DeltaY is below the tolerance, as in
				// GetTestResult. Example: DeltaX 10, SplitWidth 200, XFOV 1000 gives
				// a tolerance of 2.
				resultDict["CameraTilt"] = Math.Abs(DeltaY) < (DeltaX * currentTestLimits.SplitWidth / currentTestLimits.XFOV) ? EvalResult.Pass : EvalResult.Fail;
			}
			return resultDict;
		}

		public override EvalResult GetTestResult(ref string formatDataString)
		{
			EvalResult resultValue = EvalResult.NA;
			StringBuilder formatedTestData = new StringBuilder();
			if(CurrentTestLimits is Limits.OpticsAlignmentTestLimits currentTestLimits)
			{
				if(this.PeriscopeCalibrationResultsData != null)
				{
					resultValue = EvalResult.Pass;

					// Either axis out of range fails the offset; the report line shows both values
					// rounded to whole pixels.
					if(!currentTestLimits.BFTargetXCenter.Evaluate(this.PeriscopeCalibrationResultsData.DetectedImagingOffset.X) || !currentTestLimits.BFTargetYCenter.Evaluate(this.PeriscopeCalibrationResultsData.DetectedImagingOffset.Y))
					{
						formatedTestData.AppendLine("Imaging Offset (px): (" + this.PeriscopeCalibrationResultsData.DetectedImagingOffset.X.ToString("F0") + "," + this.PeriscopeCalibrationResultsData.DetectedImagingOffset.Y.ToString("F0") + ") - OUT OF TOLERANCE");

						//Set evaluation result to Fail
						resultValue = EvalResult.Fail;
					}
					else
					{
						formatedTestData.AppendLine("Imaging Offset (px): (" + this.PeriscopeCalibrationResultsData.DetectedImagingOffset.X.ToString("F0") + "," + this.PeriscopeCalibrationResultsData.DetectedImagingOffset.Y.ToString("F0") + ")");
					}

					//Calculate camera tilt tolerance
					double camera_tilt_tolerance = DeltaX * currentTestLimits.SplitWidth / currentTestLimits.XFOV;
					formatedTestData.AppendLine("Camera Tilt Tolerance (from Delta X) pixels: " + camera_tilt_tolerance.ToString("F4"));

					double cameraTiltDeltaValue = DeltaY;
					// The flip changes only the printed sign, since the check below uses the
					// magnitude; a zero DeltaY or ImagingTilt never flips it. Example: DeltaY -3
					// with ImagingTilt 0.5 prints 3.0.
					if(DeltaY * ImagingTilt < 0)  // if the clockwise rotations of the cameras don't agree
					{
						cameraTiltDeltaValue *= -1;
					}

					// Strict less-than on the magnitude, so a value equal to the tolerance fails.
					if(Math.Abs(cameraTiltDeltaValue) < camera_tilt_tolerance) // Keep the tolerance check to the default
					{
						formatedTestData.AppendLine("Camera Tilt (Delta Y) pixels: " + cameraTiltDeltaValue.ToString("F1"));
					}
					else
					{
						formatedTestData.AppendLine("Camera Tilt (Delta Y) pixels: " + cameraTiltDeltaValue.ToString("F1") + " - OUT OF TOLERANCE");

						//Set evaluation result to Fail
						resultValue = EvalResult.Fail;
					}

				}
				else
				{
					// Null periscope data fails the test rather than giving NA.
					formatedTestData.AppendLine("Imaging Tilt (px): Failed To Find Target Cross");
					formatedTestData.AppendLine("Imaging Offset (px): Failed To Find Target Cross");

					//Set evaluation result to Fail
					resultValue = EvalResult.Fail;
				}
			}
			formatDataString = formatedTestData.ToString();
			return resultValue;
		}

		/// <summary>
		/// Returns the report text only; each call re-evaluates.
		/// </summary>
		public string FormatDataForReport()
		{
			string dummyString = "";
			GetTestResult(ref dummyString);
			return dummyString;
		}

		/// <summary>
		/// Returns null when there is no periscope data; otherwise returns seven name-value pairs
		/// formatted for export.
		/// </summary>
		public override List<Tuple<string, string>> ExportResults()
		{
			if(PeriscopeCalibrationResultsData == null)
			{
				return null;
			}

			// Same sign rule as GetTestResult, so the exported delta matches the report. Here it
			// also sets the sign of the angle: Delta Y 5 and Delta X 50 give an atan2 of about
			// 0.0997 radians, exported as 5.71 degrees.
			double cameraTiltDeltaValue = DeltaY;
			if(DeltaY * ImagingTilt < 0)  // if the clockwise rotations of the cameras don't agree
			{
				cameraTiltDeltaValue *= -1;
			}

			//tan(^) = O/A DeltaY/DeltaX
			return new List<Tuple<string, string>>
			{
				new Tuple<string,string>("Exposure Time", PeriscopeCalibrationResultsData.DetectedExposureTime.ToString("F0")),
				new Tuple<string,string>("Focus", PeriscopeCalibrationResultsData.DetectedFocus.ToString("F3")),
				new Tuple<string,string>("Image Offset X", PeriscopeCalibrationResultsData.DetectedImagingOffset.X.ToString("F0")),
				new Tuple<string,string>("Image Offset Y", PeriscopeCalibrationResultsData.DetectedImagingOffset.Y.ToString("F0")),
				new Tuple<string,string>("Tilt Delta X", DeltaX.ToString("F1")),
				new Tuple<string,string>("Tilt Delta Y", cameraTiltDeltaValue.ToString("F1")),
				new Tuple<string,string>("Tilt Angle (Degree)", (Math.Atan2(cameraTiltDeltaValue, DeltaX) * 180 / Math.PI).ToString("F2"))
			};
		}
	}
}
