/*
 * Holds one pump connections run: a list of readings per outlet (position n holds sensor n+1), raw
 * pressure traces per channel, the offsets used and which sensor each outlet maps to.
 * GetTestResult judges every outlet against the limits in CurrentTestLimits and builds the
 * pass/fail text. Evaluate, FormatDataForReport and the base class's Export all call it.
 * GetLineChartData turns the traces into chart points, and ExportResults gives one ON pressure row
 * per outlet.
 */
using BranoTro.Common.UI;
using SolmetoCal.DataModel.Charts;
using SolmetoCal.DataModel.Limits;
using BranoTro.Common.DataModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmetoCal.DataModel.Results
{
	public class PumpConnectionsTestResults : SolmetoCalResultsBase, ISolmetoCalResult, IHaveReportImages, IHaveLineChart, IHaveChart
	{
		#region Fields
		/// <summary>
		/// Keyed by sensor number; these offsets are only printed in the report, not applied to any
		/// reading here.
		/// </summary>
		public Dictionary<int, double> OffsetValues;
		public Dictionary<string, List<double>> AspirateData;
		/// <summary>
		/// Keyed by channel number; charted in ascending key order.
		/// </summary>
		public Dictionary<int, List<double>> PressureSensorsData;
		/// <summary>
		/// Maps each outlet key to a 1-based sensor number; every key in AspirateData must have an
		/// entry.
		/// </summary>
		public Dictionary<string, int> OutletSensorMapping;

		[JsonIgnore]
		public string ChartTitle { get; set; }
		[JsonIgnore]
		public string XLabel { get; set; }
		[JsonIgnore]
		public string YLabel { get; set; }
		public string[] ImageNames { get; set; }
		#endregion
		#region Constructor

		/// <summary>
		/// The limits passed in are kept as the saved TestLimits, while evaluation uses the
		/// CurrentTestLimits looked up by the base constructor.
		/// </summary>
		[JsonConstructor]
		protected PumpConnectionsTestResults(string id, SolmetoCalTestType testType, string instrumentSerialNumber, string instrumentName, string coreSerialNumber, string brineToVersion,
			string username, DateTimeOffset timeStamp, string solmetoCalVersion, int devicesVersion, string notes, PumpConnectionsTestLimits testLimits, string testRelativePath,
			Dictionary<int, double> offsetValues, Dictionary<string, List<double>> aspirateData, Dictionary<int, List<double>> pressureSensorsData, Dictionary<string, int> outletSensorMapping,
			string chartImage)
			: base(id, testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath, testLimits)
		{
			PressureSensorsData = pressureSensorsData;
			AspirateData = aspirateData;
			OutletSensorMapping = outletSensorMapping;
			// ImageNames always has exactly one entry, which may be null.
			ImageNames = new[] { chartImage };
			OffsetValues = offsetValues;
			SetChartValues();
		}
		/// <summary>
		/// The base constructor resolves services and blocks until the device version is read, so
		/// this needs the Unity container set up.
		/// </summary>
		public PumpConnectionsTestResults(string instrumentSerialNumber, string instrumentName, string coreSerialNumber, string brineToVersion, string username, string notes, 
			Dictionary<int, double> offsetValues, Dictionary<string, List<double>> aspirateData, Dictionary<int, List<double>> pressureSensorsData, Dictionary<string,int> outletSensorMapping,
			string chartImage = null)
			: base(SolmetoCalTestType.PumpConnectionsTest, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)

		{
			PressureSensorsData = pressureSensorsData;
			AspirateData = aspirateData;
			ImageNames = new[] { chartImage };
			OutletSensorMapping = outletSensorMapping;
			OffsetValues = offsetValues;
			SetChartValues();
		}

		/// <summary>
		/// The title uses the name and serial at construction time; later changes are not
		/// reflected.
		/// </summary>
		private void SetChartValues()
		{
			ChartTitle = "Pump Connections - " + InstrumentName + " " + InstrumentSerialNumber;
			XLabel = "Time (sec)";
			YLabel = "Pressure (kPa)";
		}

		#endregion
		#region Public Methods
		/// <summary>
		/// Only the verdict is returned; the evaluation text is discarded.
		/// </summary>
		public EvalResult Evaluate()
		{
			var dummyString = "";
			return GetTestResult(ref dummyString);
		}
		/// <summary>
		/// Offsets and the raw values for each outlet come first, then the evaluation text.
		/// </summary>
		public string FormatDataForReport()
		{
			var resultString = "";
			if (OffsetValues?.Count > 0)
			{
				resultString += "Offset values used:\n";
				foreach (var val in OffsetValues)
				{
					resultString += $" Sensor {val.Key}:{val.Value,10:F2} kPa\n";
				}
				resultString += "\n";
			}
			// Each outlet's readings are written in sensor order, comma-separated, with a trailing
			// ", ".
			foreach (var outlet in AspirateData)
			{
				resultString += "Pump,Outlet: " + outlet.Key + "\n";
				foreach (var val in outlet.Value)
					resultString += val.ToString("F2") + ", ";
				resultString += '\n';
			}

			// If the limits are not pump connection limits, this stays empty and only the raw data
			// is reported.
			var dummyString = "";
			GetTestResult(ref dummyString);
			resultString += dummyString;
			return resultString;
		}
		public IEnumerable<LineChartData> GetLineChartData()
		{
			// A 500 ms refresh would give 0.5 s per X step.
			var refreshInterval = Constants.PressureSensorRefreshInMs / 1000.0;
			// Sorting makes index 0 the lowest channel; an empty dictionary throws at the loop
			// test below.
			var pressureSensorsData = PressureSensorsData.OrderBy((x) => x.Key).ToList();
			var runningTotal = 0.0;
			// The sample count is taken from the lowest-numbered channel only. A channel with fewer
			// samples is skipped once its samples run out.
			for (var i = 0; i < pressureSensorsData[0].Value.Count; i++)
			{
				foreach (var sensorData in pressureSensorsData)
				{
					if (i >= sensorData.Value.Count)
						continue;
					var channel = sensorData.Key;
					var val = sensorData.Value[i];
					yield return new LineChartData($"Channel {channel}", runningTotal, val);
				}
				runningTotal += refreshInterval;
			}
		}
		#endregion
		#region Override Methods

		/// <summary>
		/// For each outlet, the sensor mapped to it must read within the ON range. Every other
		/// sensor must read at or above OutletOffLimit.
		/// </summary>
		public override EvalResult GetTestResult(ref string formatDataString)
		{
			var stringToInspect = "";
			var result = EvalResult.Pass;
			if (!(CurrentTestLimits is PumpConnectionsTestLimits limits))
			{
				return EvalResult.NA;
			}
			foreach (var record in AspirateData)
			{
				// The mapping is 1-based, while positions in the value list are 0-based. An outlet
				// missing from OutletSensorMapping throws.
				var outletIndex = OutletSensorMapping[record.Key] - 1;
				// The counter's value is the reading's position, so sensor number is counter + 1.
				var outletIndexCounter = 0;
				foreach (var val in record.Value)
				{
					if (outletIndexCounter == outletIndex)
					{
						if (!limits.TargetPressure.Evaluate(val))
						{
							// If the mapped sensor is past the end of the readings, no ON line is
							// written and the outlet does not fail here.
							stringToInspect += $"Outlet {record.Key} ON test failed.  Sensor {outletIndexCounter + 1} pressure: {val.ToString("F2")} is outside ON range.\n";
							result = EvalResult.Fail;
						}
						else
						{
							stringToInspect += $"Outlet {record.Key} ON test passed.  Sensor {outletIndexCounter + 1} pressure: {val.ToString("F2")} is within On range.\n";
						}
					}
					outletIndexCounter++;
				}
				outletIndexCounter = 0;
				// This counts failing channels. The OFF pass line is written
				// only when the count is zero.
				var failingOffChannels = 0;
				foreach (var val in record.Value)
				{
					if (outletIndexCounter != outletIndex)
					{
						// A reading exactly at OutletOffLimit passes.
						if (val < limits.OutletOffLimit)
						{
							stringToInspect += $"      OFF test failed. Sensor {outletIndexCounter + 1} pressure: {val.ToString("F2")} is below Off limit.\n";
							result = EvalResult.Fail;
							failingOffChannels += 1;
						}
					}
					outletIndexCounter++;
				}
				// With four readings and mapping 2, sensors 1, 3 and 4 are checked; if none is
				// below the limit, this single line replaces per-sensor lines.
				if (failingOffChannels == 0)
				{
					stringToInspect += "      OFF test passed. All other Sensors are above OFF pressure limit.\n";
				}
			}
			// Any failing outlet makes the whole result Fail; empty AspirateData returns Pass with
			// empty text.
			formatDataString = stringToInspect;
			return result;
		}
		/// <summary>
		/// Limits are not needed here, so rows are produced even when evaluation would return NA.
		/// </summary>
		public override List<Tuple<string, string>> ExportResults()
		{
			var list = new List<Tuple<string, string>>();
			foreach (var record in AspirateData)
			{
				// An outlet missing from the mapping throws, as in GetTestResult.
				var outletIndex = OutletSensorMapping[record.Key] - 1;
				var outletIndexCounter = 0;
				// The value stays 0 if the mapped sensor is beyond the recorded values.
				var onPressure = 0.0;
				foreach (var val in record.Value)
				{
					if (outletIndexCounter == outletIndex)
					{
						onPressure = val;
					}
					outletIndexCounter++;
				}
				list.Add(new Tuple<string, string>($"{record.Key} On Pressure", onPressure.ToString("F2")));
			}
			return list;
		}
		#endregion
	}
}
