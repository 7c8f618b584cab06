/*
 * Records the single pass/fail outcome of the chassis fan test and grades it through a
 * BooleanTestLimit; there is nothing to export.
 */
using SolmetoCal.DataModel.Limits;

using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SolmetoCal.DataModel.Results
{
		public class FanTestResults : SolmetoCalResultsBase, ISolmetoCalResult
		{
				/// <summary>
				/// The private setter with JsonProperty lets Json.NET restore the value.
				/// </summary>
				[JsonProperty]
				public Boolean Success { get; private set; }

				/// <summary>
				/// Unlike the measured tests, this JSON constructor passes no limits to the base
				/// class.
				/// </summary>
				[JsonConstructor]
				protected FanTestResults(String id, SolmetoCalTestType testType, String instrumentSerialNumber, String instrumentName,
						String coreSerialNumber, String brineToVersion, String username, DateTimeOffset timeStamp, String solmetoCalVersion, Boolean success, int devicesVersion,
						string notes, String testRelativePath)
						: base(id, testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath)
				{
						Success = success;
				}

				public FanTestResults(String instrumentSerialNumber, String instrumentName,
						String coreSerialNumber, String brineToVersion, String username, string notes, Boolean success)
						: base(SolmetoCalTestType.ChassisFan, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)
				{
						Success = success;
				}

				public EvalResult Evaluate()
				{
						EvalResult testResult = EvalResult.NA;
						// With no limits, or limits other than a BooleanTestLimit, the result
						// stays NA. Otherwise the verdict comes from the limit's own Evaluate.
						if (CurrentTestLimits is BooleanTestLimit limits)
						{
								testResult = limits.Evaluate(Success);
						}
						return testResult;
				}

				public string FormatDataForReport()
				{
						// Prints the standard Boolean text, True or False.
						return this.Success.ToString();
				}

				public override List<Tuple<string, string>> ExportResults()
				{
						// Always returns null, because this test has no values to export.
						return null;
				}
		}
}
