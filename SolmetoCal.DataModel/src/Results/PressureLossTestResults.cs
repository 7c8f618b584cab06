/*
 * Holds the results of a pressure loss test: per-channel pressure series, optional sensor offsets
 * and the pump run parameters. It grades the series against pressure test limits, builds report
 * text and export rows, and turns the series into chart points. GetTestResult splits each
 * channel's samples into ramp-up, steady-hold and final dwell windows from the run parameters and
 * limits. Evaluate and FormatDataForReport both run it and keep only the verdict or only the text.
 * ExportResults uses the same windows to emit absolute minimum and maximum pressures per channel.
 */
using BranoTro.Common.DataModel;
using BranoTro.Common.UI;
using SolmetoCal.DataModel.Charts;
using SolmetoCal.DataModel.Limits;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmetoCal.DataModel.Results
{
	public class PressureLossTestResults : SolmetoCalResultsBase, ISolmetoCalResult, IHaveReportImages, IHaveLineChart, IHaveChart
	{
		#region Fields
		/// <summary>
		/// Offsets keyed by sensor; they are only listed in the report text and are not applied to
		/// the samples here.
		/// </summary>
		public Dictionary<int, double> OffsetValues;
		/// <summary>
		/// Samples per channel key, indexed from the start of the run; GetTestResult and
		/// ExportResults treat two samples as one second.
		/// </summary>
		public Dictionary<int, List<double>> PressureSensorsData;
		public PumpRunParameters RunParameters;
		public string[] ImageNames { get; set; }

		/// <summary>
		/// Chart labels are not stored; both constructors rebuild them through SetChartValues.
		/// </summary>
		[JsonIgnore]
		public string ChartTitle { get; set; }
		[JsonIgnore]
		public string XLabel { get; set; }
		[JsonIgnore]
		public string YLabel { get; set; }
		#endregion
		#region Constructor
		/// <summary>
		/// Restores a stored result; the single chart image path becomes the only entry of
		/// ImageNames.
		/// </summary>
		[JsonConstructor]
		protected PressureLossTestResults(string id, SolmetoCalTestType testType, string instrumentSerialNumber, string instrumentName, string coreSerialNumber, string brineToVersion, string username,
			DateTimeOffset timeStamp, string solmetoCalVersion, int devicesVersion, string notes, PressureTestLimits testLimits, string testRelativePath, Dictionary<int, double> offsetValues,
			Dictionary<int, List<double>> pressureSensorsData, PumpRunParameters runParameters, string chartImagePath)
			: base(id, testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath, testLimits)
		{
			PressureSensorsData = pressureSensorsData;
			RunParameters = runParameters;
			ImageNames = new[] { chartImagePath };
			OffsetValues = offsetValues;
			SetChartValues();
		}

		/// <summary>
		/// Records a new run; with no imageName, ImageNames holds one null entry rather than being
		/// empty.
		/// </summary>
		public PressureLossTestResults(string instrumentSerialNumber, string instrumentName, string coreSerialNumber, string brineToVersion, string username, string notes,
			Dictionary<int, double> offsetValues, Dictionary<int, List<double>> pressureSensorsData, PumpRunParameters runParameters, string imageName = null)
			: base(SolmetoCalTestType.PressureLossTest, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)

		{
			PressureSensorsData = pressureSensorsData;
			RunParameters = runParameters;
			ImageNames = new[] { imageName };
			OffsetValues = offsetValues;
			SetChartValues();
		}
		private void SetChartValues()
		{
			ChartTitle = "Pressure Sensors - " + InstrumentName + " " + InstrumentSerialNumber;
			XLabel = "Time (sec)";
			YLabel = "Pressure (kPa)";
		}
		#endregion
		#region Public Methods
		/// <summary>
		/// The report text from GetTestResult is discarded; only the verdict is returned.
		/// </summary>
		public EvalResult Evaluate()
		{
			var dummyString = "";
			return GetTestResult(ref dummyString);
		}
		public string FormatDataForReport()
		{
			var resultString = "";
			GetTestResult(ref resultString);
			return resultString;
		}
		/// <summary>
		/// Runs lazily as the caller enumerates, yielding one point per channel per time step in
		/// ascending channel order. Only as many steps as the shortest channel has are emitted, so
		/// every step has a point for each channel. X advances by the refresh interval in seconds,
		/// starting at 0. An empty PressureSensorsData makes Min throw InvalidOperationException.
		/// </summary>
		public IEnumerable<LineChartData> GetLineChartData()
		{
			var refreshInterval = Constants.PressureSensorRefreshInMs / 1000.0;
			var pressureSensorsData = PressureSensorsData.OrderBy((x) => x.Key).ToList();
			var runningTotal = 0.0;
			var dataCount = pressureSensorsData.Select((x) => x.Value.Count()).Min();
			for (var i = 0; i < dataCount; i++)
			{
				foreach (var sensorData in pressureSensorsData)
				{
					var channel = sensorData.Key;
					var val = sensorData.Value[i];
					yield return new LineChartData($"Channel {channel}", runningTotal, val);
				}
				runningTotal += refreshInterval;
			}
		}
		#endregion
		#region Override Method
		/// <summary>
		/// Returns NA without touching formatDataString when the current limits are not
		/// PressureTestLimits. Otherwise the verdict starts as Pass and any failing check on any
		/// channel turns it to Fail, while every channel is still written to the text.
		/// </summary>
		public override EvalResult GetTestResult(ref string formatDataString)
		{
			var stringToInspect = "";
			var result = EvalResult.Pass;
			if (!(CurrentTestLimits is PressureTestLimits limits))
			{
				return EvalResult.NA;
			}
			stringToInspect += $"Input parameters\nVolume: {RunParameters.Volume} Speed: {RunParameters.Speed}\n";
			if (OffsetValues?.Count > 0)
			{
				stringToInspect += "Offset values used:\n";
				foreach (var val in OffsetValues)
				{
					stringToInspect += $" Sensor {val.Key}:{val.Value,10:F2} kPa\n";
				}
			}
			stringToInspect += "\n";
			// Pump time in seconds plus settling time, then doubled into a sample index. With
			// Volume 10, Speed 5 and SettlingTime 4: 10/5*60 + 4 = 124 s, index 248.
			var rampUpRampDownTimeSeconds = (int)Math.Round(RunParameters.Volume / RunParameters.Speed * 60 + RunParameters.SettlingTime);
			var rampUpRampDownTimeIndex = rampUpRampDownTimeSeconds * 2;
			var holdDwellPeriodInIndexs = limits.PressureRampDownLimit * 2;
			#region Iterate through sensors
			// Iterate through sensors
			foreach (var record in PressureSensorsData)
			{
				// With 1000 samples, index 248 and a dwell limit of 30 (60 samples), the windows
				// are [0,248), [248,939) and [939,999). A series too short for these windows makes
				// GetRange throw ArgumentException.
				var rampUpResults = record.Value.GetRange(0, rampUpRampDownTimeIndex);
				var steadyPressureResults = record.Value.GetRange(rampUpRampDownTimeIndex, record.Value.Count - 1 - holdDwellPeriodInIndexs - rampUpRampDownTimeIndex);
				var rampDownResults = record.Value.GetRange(record.Value.Count - 1 - holdDwellPeriodInIndexs, holdDwellPeriodInIndexs);

				// The lowest ramp-up sample must fall inside the target pressure range.
				var minRampUpPressure = rampUpResults.Min();
				//check the ramp up passed limits
				if (limits.TargetPressure.Evaluate(minRampUpPressure))
				{
					stringToInspect += $"S:{record.Key} Successful Ramp Up to target range in {rampUpRampDownTimeSeconds.ToString("F0")} secs.  Min pressure: {minRampUpPressure.ToString("F2")}.\n";
				}
				else
				{
					stringToInspect += $"S:{record.Key} Failed Ramp Down to target range in {rampUpRampDownTimeSeconds.ToString("F0")} secs.  Min pressure: {minRampUpPressure.ToString("F2")}.\n";
					result = EvalResult.Fail;
				}
				//take the min pressure and check if some lower percentage is greater than it
				var steadyPressureMin = steadyPressureResults.Min();
				var steadyPressureMax = steadyPressureResults.Max();
				// Loss limit is the steady minimum reduced by the tolerance: with 5 percent and a
				// minimum of 200 kPa it is 190 kPa, and the hold fails if the steady maximum
				// exceeds it.
				var adjMinPressure = (1 - limits.PressureTolerancePercentage / 100) * steadyPressureResults.Min();
				if (steadyPressureMax > adjMinPressure)
				{
					result = EvalResult.Fail;
					stringToInspect += $"      Failed Hold.  Pressure range: [{steadyPressureMin.ToString("F2")}, {steadyPressureMax.ToString("F2")}] is partially above Loss limit: {adjMinPressure.ToString("F2")}.\n";
				}
				else
				{
					stringToInspect += $"      Successful Hold.  Pressure range: [{steadyPressureMin.ToString("F2")}, {steadyPressureMax.ToString("F2")}] is below Loss limit: {adjMinPressure.ToString("F2")}.\n";
				}

				//check that the ramp down passed limits
				var rampDownPressure = rampDownResults.Max();
				// The highest sample in the final dwell window must reach at least
				// PressureOffLimit.
				if (rampDownPressure < limits.PressureOffLimit)
				{
					result = EvalResult.Fail;
					stringToInspect += $"      Failed Ramp Up.  Max pressure: {rampDownPressure.ToString("F2")} is below the Off limit.\n";
				}
				else
				{
					stringToInspect += $"      Successful Ramp Up.  Max pressure: {rampDownPressure.ToString("F2")} is above the Off limit.\n";
				}
			}
			#endregion
			formatDataString = stringToInspect;
			return result;
		}

		/// <summary>
		/// Uses the same window sizes as GetTestResult, but the last window here is the final 2 ×
		/// PressureRampDownLimit samples. Values are absolute before taking min or max. Current
		/// limits must be PressureTestLimits, or the null cast result is dereferenced.
		/// </summary>
		public override List<Tuple<string, string>> ExportResults()
		{
			var list = new List<Tuple<string, string>>();
			var limits = CurrentTestLimits as PressureTestLimits;
			var rampUpRampDownTime = (int)Math.Round(RunParameters.Volume / RunParameters.Speed * 60 + RunParameters.SettlingTime);
			foreach (var record in PressureSensorsData)
			{
				var rampUpResults = record.Value.GetRange(0, rampUpRampDownTime * 2);
				var steadyPressureResults = record.Value.GetRange(rampUpRampDownTime * 2, record.Value.Count - 1 - limits.PressureRampDownLimit * 2 - rampUpRampDownTime * 2);
				var rampDownResults = record.Value.GetRange(record.Value.Count - limits.PressureRampDownLimit * 2, limits.PressureRampDownLimit * 2);

				var maxRampUpPressure = rampUpResults.Select(Math.Abs).Max();
				list.Add(new Tuple<string, string>($"{record.Key} Ramp up", maxRampUpPressure.ToString("F2")));
				var minSteadyPressure = steadyPressureResults.Select(Math.Abs).Min();
				var maxSteadyPressure = steadyPressureResults.Select(Math.Abs).Max();
				list.Add(new Tuple<string, string>($"{record.Key} Steady Min Pressure", minSteadyPressure.ToString("F2")));
				list.Add(new Tuple<string, string>($"{record.Key} Steady Max Pressure", maxSteadyPressure.ToString("F2")));
				var minRampDownPressure = rampDownResults.Select(Math.Abs).Min();
				list.Add(new Tuple<string, string>($"{record.Key} Ramp Down", minRampDownPressure.ToString("F2")));

			}
			return list;
		}
		#endregion
	}
}
