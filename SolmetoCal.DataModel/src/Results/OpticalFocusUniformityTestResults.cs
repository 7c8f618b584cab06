/*
 * Evaluates an optical focus uniformity test from per-target MTF measurements, each with a column,
 * row, orientation, modulation ratio and focus position. GetTestResult is the single evaluation
 * path. It compares the outer left and right columns, checks horizontal and vertical targets
 * against a minimum image quality, and builds report text with two grids. Evaluate and
 * FormatDataForReport each call it and keep only one of its two outputs. The limits must be the
 * focus-uniformity limits type, or the result is NA with empty text. SaveFocusStack runs in the
 * background, writing the given images and a CSV of the target results under the test's history
 * folder.
 */
using BranoTro.Common;

using BrineTo.DataModel;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SolmetoCal.DataModel.Results
{
	public class OpticalFocusUniformityTestResults : SolmetoCalResultsBase, ISolmetoCalResult
	{
		public List<MTFTargetResult> MTFResults { get; set; }

		/// <summary>
		/// Used when deserializing: restores the stored id, time stamp, versions, limits and
		/// relative path along with the target list.
		/// </summary>
		[JsonConstructor]
		protected OpticalFocusUniformityTestResults(string id, SolmetoCalTestType testType, string instrumentSerialNumber, string instrumentName, string coreSerialNumber,
			string brineToVersion, string username, DateTimeOffset timeStamp, string solmetoCalVersion, 
			List<MTFTargetResult> mtfResults, int devicesVersion, Limits.OpticalFocusUniformityTestLimits testLimits, string notes, string testRelativePath) 
			: base(id, testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath, testLimits)
		{
			MTFResults = mtfResults;
		}

		/// <summary>
		/// Creates a new result with the test type fixed to OpticalFocusUniformity and no id, time
		/// stamp or limits passed in.
		/// </summary>
		public OpticalFocusUniformityTestResults(string instrumentSerialNumber, string instrumentName, string coreSerialNumber, string brineToVersion, string username, string notes, List<MTFTargetResult> mtfResults) :
			base(SolmetoCalTestType.OpticalFocusUniformity,
				instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)
		{
			MTFResults = mtfResults;
		}

		/// <summary>
		/// Runs the full evaluation and discards the report text.
		/// </summary>
		public EvalResult Evaluate()
		{
			string dummy = "";
			return GetTestResult(ref dummy);
		}

		public override EvalResult GetTestResult(ref string formatDataString)
		{
			EvalResult resultValue = EvalResult.NA;
			StringBuilder formatedTestData = new StringBuilder();
			// Any other limits type, including null, leaves the result NA and the text empty.
			if(CurrentTestLimits is Limits.OpticalFocusUniformityTestLimits currentTestLimits)
			{
				if(MTFResults != null)
				{
					// Removes null targets from the stored list itself, so any later read of
					// MTFResults sees the trimmed list.
					MTFResults.RemoveAll(item => item == null);
					resultValue = EvalResult.Pass;

					// Left-right diff
					List<int> included_xpos = new List<int> { 0, 9 };
					List<int> included_ypos = new List<int> { 1, 2 };
					// Columns 0 and 9, rows 1 and 2 are compared. The result is Fail
					// if either column has no target in those rows.
					// Example: left 0.40 and right 0.35 give a diff of 0.050.
					bool lr_targets_found = included_xpos.All(x => MTFResults.Any(r => r.Xpos == x && included_ypos.Any(y => y == r.Ypos)));
					// Each side is the mean over its targets in rows 1 and 2. For example, column
					// 0 with 0.40 and 0.44 averages 0.42, and column 9 with 0.36 gives a diff of
					// 0.060. Without targets on both sides the value is NaN and is printed as the
					// NaN symbol.
					double lr_MTF_diff = lr_targets_found ? Math.Abs(MTFResults.Where(r => r.Xpos == included_xpos[0] && included_ypos.Any(y => y == r.Ypos)).Average(r => r.ModulationRatio) - MTFResults.Where(r => r.Xpos == included_xpos[1] && included_ypos.Any(y => y == r.Ypos)).Average(r => r.ModulationRatio)) : double.NaN;
					// Same comparison, made on MRPosition instead of the modulation ratio.
					double lr_MTFFocusPosition_diff = lr_targets_found ? Math.Abs(MTFResults.Where(r => r.Xpos == included_xpos[0] && included_ypos.Any(y => y == r.Ypos)).Average(r => r.MRPosition) - MTFResults.Where(r => r.Xpos == included_xpos[1] && included_ypos.Any(y => y == r.Ypos)).Average(r => r.MRPosition)) : double.NaN;

					formatedTestData.Append("Left-right MTF diff: " + lr_MTF_diff.ToString("F3"));
					if(!currentTestLimits.LR_MaxMTFDiff.Evaluate(lr_MTF_diff))
					{
						resultValue = EvalResult.Fail;
						formatedTestData.Append(" - OUT OF TOLERANCE");
					}

					formatedTestData.Append("\nLeft-right MTF focus position diff: " + lr_MTFFocusPosition_diff.ToString("F3"));
					if(!currentTestLimits.LR_MaxMTFFocusDiff.Evaluate(lr_MTFFocusPosition_diff))
					{
						resultValue = EvalResult.Fail;
						formatedTestData.Append(" - OUT OF TOLERANCE");
					}
					// Missing targets fail the test whatever the limit checks above made of NaN.
					if(!lr_targets_found)
					{
						resultValue = EvalResult.Fail;
					}

					// MTF Quality
					List<int> unecessary_xpos = new List<int> { 0, 1, 8, 9 };
					List<int> unecessary_ypos = new List<int> { 0, 3 };
					List<MTFOrientation> included_mtfOrientation = new List<MTFOrientation> { MTFOrientation.Horizontal, MTFOrientation.Vertical };
					List<MTFTargetResult> badImageQuality = new List<MTFTargetResult>();
					foreach(var item in MTFResults)
					{
						// Ignore the corner squares; only horizontal and vertical targets count
						if(unecessary_xpos.Contains(item.Xpos) && unecessary_ypos.Contains(item.Ypos))
						{
							continue;
						}
						// Strict less-than, so a ratio equal to MinImageQuality passes; targets
						// with other orientations are not checked.
						if(included_mtfOrientation.Contains(item.MTFOrientation) && item.ModulationRatio < currentTestLimits.MinImageQuality)
						{
							badImageQuality.Add(item);
						}
					}
					string qualityResult = badImageQuality.Count() < 1 ? "All targets pass" : "Failing targets";
					formatedTestData.AppendLine("\nImage Quality: " + qualityResult);

					if(badImageQuality.Count() >= 1)
					{
						resultValue = EvalResult.Fail;
						foreach(var item in badImageQuality)
						{
							// Positions are printed 1-based, so target (0,2) shows as (1,3); the
							// ratio uses current-culture formatting, unlike the invariant-culture
							// grids below.
							formatedTestData.AppendLine(string.Format("\t({0},{1}) : {2}", item.Xpos + 1, item.Ypos + 1, item.ModulationRatio.ToString("F2")));
						}
					}

					// The grid spans index 0 to the largest index found, so targets up to column 9
					// give ten columns labelled 1 to 10; if every index is 0, the grid has a
					// single column.
					int max_x = MTFResults.Select(r => r.Xpos).Where(r => r != 0).DefaultIfEmpty(0).Max();
					int max_y = MTFResults.Select(r => r.Ypos).Where(r => r != 0).DefaultIfEmpty(0).Max();

					var format_string = "\nMTF Values:\nY\\X:";
					var data_string = "";
					for(int y = 0; y <= max_y; y++)
					{
						data_string += string.Format("{0,3}|", y + 1);
						for(int x = 0; x <= max_x; x++)
						{
							// -100 marks an empty cell; if two targets share a cell, the first in
							// list order is shown.
							double measureValue = MTFResults.Where(r => r.Ypos == y).Where(r => r.Xpos == x).Select(r => r.ModulationRatio).DefaultIfEmpty(-100).First();
							// Column labels are added only during the first row, so the header
							// holds each label once.
							if(y == 0)
							{
								format_string += string.Format("\t{0,-6}", x + 1);
							}
							if(measureValue == -100)
							{
								data_string += "\t  ---  ";
							}
							else
							{
								data_string += "\t" + measureValue.ToString("F2",System.Globalization.CultureInfo.InvariantCulture);
							}
						}
						data_string += "\n";
					}
					formatedTestData.Append(format_string + "\n" + data_string);

					format_string = "\nMTF-Derived Focus Position:\nY\\X:";
					data_string = "";
					for(int y = 0; y <= max_y; y++)
					{
						data_string += string.Format("{0,3}|", y + 1);
						for(int x = 0; x <= max_x; x++)
						{
							// Same layout as the MTF grid, filled with MRPosition values.
							double measureValue = MTFResults.Where(r => r.Ypos == y).Where(r => r.Xpos == x).Select(r => r.MRPosition).DefaultIfEmpty(-100).First();
							if(y == 0)
							{
								format_string += string.Format("\t{0,-6}", x + 1);
							}
							if(measureValue == -100)
							{
								data_string += "\t  ---  ";
							}
							else
							{
								data_string += "\t" + measureValue.ToString("F2",System.Globalization.CultureInfo.InvariantCulture);
							}
						}
						data_string += "\n";
					}
					formatedTestData.Append(format_string + "\n" + data_string);
				}
				else
				{
					// A null target list fails the test rather than returning NA.
					formatedTestData.AppendLine("Test failed to run.");
					resultValue = EvalResult.Fail;
				}
			}
			formatDataString = formatedTestData.ToString();

			return resultValue;
		}

		/// <summary>
		/// Returns only the report text; every call re-runs the evaluation, including the null
		/// removal.
		/// </summary>
		public string FormatDataForReport()
		{
			string dummyString = "";
			GetTestResult(ref dummyString);
			return dummyString;
		}

		/// <summary>
		/// Exceptions thrown while saving surface through the returned task rather than at the
		/// call.
		/// </summary>
		public Task SaveFocusStack(List<LxImage> focusStack)
		{
			// Save in a background thread so the test can stop
			return Task.Run(() =>
			{
				var saveDirectory = Path.Combine(RunningConfigManager.GetApplicationHistoryLocation(), TestRelativePath);
				if(focusStack != null)
				{
					Directory.CreateDirectory(saveDirectory);
					foreach(var item in focusStack)
					{
						// Null images are skipped; each remaining image is saved under its channel
						// display name.
						item?.SaveImageData(saveDirectory, item.ChannelInfo.ImageDisplayName);
					}
				}

				if(MTFResults != null)
				{
					// Replaces any earlier file and writes one comma-separated line per target in
					// list order, with 0-based positions unlike the 1-based report.
					using(StreamWriter outputFile = File.CreateText(Path.Combine(saveDirectory, "MTFTargetResults.txt")))
					{
						outputFile.WriteLine(string.Join(",", "XPos", "YPos", "ModulationRatio"));

						foreach(var item in MTFResults)
						{
							outputFile.WriteLine(string.Format("{0},{1},{2}", item.Xpos, item.Ypos, item.ModulationRatio));
						}
					}
				}
			});

		}
	}
}
