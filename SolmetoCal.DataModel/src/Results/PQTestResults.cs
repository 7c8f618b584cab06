/*
 * Stores the outcome of a performance qualification test together with who ran it and when. It
 * grades the outcome through a BooleanTestLimit and formats all three for a report. PQTestData
 * holds the operator and the date and is serialized alongside the success flag.
 */
using SolmetoCal.DataModel.Limits;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;

namespace SolmetoCal.DataModel.Results
{
		public class PQTestData
		{
				[JsonProperty]
				public DateTime TestDate { get; private set; }

				[JsonProperty]
				public string Username { get; private set; }

				public PQTestData(DateTime testDate, string username)
				{
						this.Username = username;
						this.TestDate = testDate;
				}

				/// <summary>
				/// Leaves Username null and TestDate at DateTime's default value.
				/// </summary>
				public PQTestData()
				{
				}
		}
		public class PQTestResults : SolmetoCalResultsBase, ISolmetoCalResult
		{
				[JsonProperty]
				public Boolean Success { get; private set; }

				[JsonProperty]
				public PQTestData PQTestData { get; private set; }

				/// <summary>
				/// Json.NET restores saved results through this constructor; no limits are passed
				/// to the base class.
				/// </summary>
				[JsonConstructor]
				protected PQTestResults(String id, SolmetoCalTestType testType, String instrumentSerialNumber, String instrumentName,
						String coreSerialNumber, String brineToVersion, String username, DateTimeOffset timeStamp, String solmetoCalVersion, PQTestData pqTestData,
						Boolean success, int devicesVersion, string notes, String testRelativePath)
						: base(id, testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath)
				{
						this.PQTestData = pqTestData;
						Success = success;
				}

				public PQTestResults(String instrumentSerialNumber, String instrumentName,
						String coreSerialNumber, String brineToVersion, String username, string notes, PQTestData pqTestData, Boolean success)
						: base(SolmetoCalTestType.PerformanceQualificationTest, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)
				{
						Success = success;
						this.PQTestData = pqTestData;
				}

				public EvalResult Evaluate()
				{
						EvalResult testResult = EvalResult.NA;
						// The result is NA unless the limits are a BooleanTestLimit.
						if (CurrentTestLimits is BooleanTestLimit limits)
						{
								testResult = limits.Evaluate(Success);
						}
						return testResult;
				}

				public string FormatDataForReport()
				{
						// Requires PQTestData to be set, because its fields are read directly. The
						// date uses Constants.SolmetoCalDateFormat, and Success prints as True or
						// False.
						return "Username: " + this.PQTestData.Username + "\nDate: " + this.PQTestData.TestDate.ToString(Constants.SolmetoCalDateFormat) + $"\nSuccess: {Success}";
				}

				public override List<Tuple<string, string>> ExportResults()
				{
						// Always returns null; nothing is exported for this test.
						return null;
				}
		}
}
