/*
 * Builds pass/fail criteria for a TCM integration test, one named state at a time, and turns them
 * into a verdict and report text. The public Evaluate methods for each state take that state's
 * samples and check them against the TCMIntegrationTestLimits held as the current limits and
 * against values in TestParameters. When every criterion is built, they append the resulting
 * CriteriaResult entries to the shared TestResults list under a lock. EvaluateAmbientCriteria
 * supplies the ambient checks that each of those methods includes, and a state whose evaluation
 * throws gets a single failing entry instead. GetTestResult, reached through Evaluate and
 * FormatDataForReport, writes grouped report text and passes only when TestResults is non-empty
 * and every entry passed.
 */
using BranoTro.Common.UI;
using BranoTro.DataModel;
using SolmetoCal.DataModel.Charts;
using SolmetoCal.DataModel.Limits;
using SolmetoCal.DataModel.ResultData;
using BrineTo.DataModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolmetoCal.DataModel.Results
{
    /// <summary>
    /// This holds the results for the TCM integration test.
    /// </summary>
    public class TCMIntegrationTestResults : SolmetoCalResultsBase, ISolmetoCalResult, IHaveReportImages
    {
        /// <summary>
        /// The test parameters.
        /// </summary>
        public Dictionary<string, double> TestParameters
        {
            // Starts as null, so it must be assigned before any state is evaluated: the evaluation
            // methods read keys such as "TemperatureMargin" with the indexer. A missing dictionary
            // or key throws inside their try blocks and records an evaluation error. GetTestResult
            // omits the Parameters section while this is null.
            get; set;
        } = null;

        /// <summary>
        /// Any test results that are child to an overall the test.
        /// </summary>
        public List<CriteriaResult> TestResults
        {
            // Filled by the state evaluation methods and by AddEvaluationError, always under
            // _resultsLock. It drives both the report text and the overall verdict, where an empty
            // list counts as a failure.
            get; set;
        } = new List<CriteriaResult>();

        /// <summary>
        /// The names of the images captured. This will be populated when
        /// they are saved.
        /// </summary>
        public string[] ImageNames { get; set; }

        // Locking when evaluating and adding to test results
        private Object _resultsLock = new Object();


        /// <summary>
        /// Newtonsoft.Json uses this constructor to rebuild saved results, so its parameters line
        /// up with the serialized properties. The base class receives identity, version and limit
        /// data, and the dictionary, list and array are assigned to the properties without being
        /// copied.
        /// </summary>
        [JsonConstructor()]
        protected TCMIntegrationTestResults(
            string id,
            SolmetoCalTestType testType,
            string instrumentSerialNumber,
            string instrumentName,
            string coreSerialNumber,
            string brineToVersion,
            string username,
            DateTimeOffset timeStamp,
            string solmetoCalVersion,
            int devicesVersion,
            string notes,
            string testRelativePath,
            TCMIntegrationTestLimits testLimits,
            Dictionary<string, double> testParams,
            List<CriteriaResult> testResult,

            string[] imageNames
            ) : base(
                id,
                testType,
                instrumentSerialNumber,
                instrumentName,
                coreSerialNumber,
                brineToVersion,
                username,
                timeStamp,
                solmetoCalVersion,
                devicesVersion,
                notes,
                testRelativePath,
                testLimits)
        {
            // Per-state parameter keys carry the state name as a prefix, such as "SetupACTemp" for
            // a state named "Setup".
            this.TestParameters = testParams;
            this.TestResults = testResult;

            this.ImageNames = imageNames;
        }

		/// <summary>
		/// Create a new results class for a TCM Integration test.
		/// </summary>
		/// <param name="instrumentSerialNumber">The instrument that was tested.</param>
		/// <param name="instrumentName">The name of the instrument that was tested.</param>
		/// <param name="coreSerialNumber">The active sensor core used.</param>
		/// <param name="brineToVersion">
		/// The current BrineTo version used when the data was captured.
		/// </param>
		/// <param name="username">The username of the logged in user.</param>
		/// <param name="notes">Any notes for the test.</param>
		public TCMIntegrationTestResults(
            string instrumentSerialNumber,
            string instrumentName,
            string coreSerialNumber,
            string brineToVersion,
            string username,
            string notes
            ) : base (
                SolmetoCalTestType.TCMIntegrationTest,
                instrumentSerialNumber,
                instrumentName,
                coreSerialNumber,
                brineToVersion,
                username,
                notes)
        {
        }

        /// <summary>
        /// Scores the setup state: the time for the air-conditioner object to reach its target, the
        /// lowest object temperature reached, the ambient checks, and the final main and AC fan
        /// speeds. Returns an empty list, adding nothing to TestResults, when the current limits
        /// are not TCMIntegrationTestLimits.
        /// </summary>
        public List<CriteriaResult> EvaluateSetup(Dictionary<double, TCMData> stateData, string stateName)
        {
            List<CriteriaResult> evals = new List<CriteriaResult>();
            if (!(this.CurrentTestLimits is TCMIntegrationTestLimits limit))
            {
                return evals;
            }

			try
			{
				// Keeps only this state's prefixed keys, but lookups below still use the full key
				// names, such as "SetupACTemp".
				Dictionary<string, double> testParamsState = TestParameters?.Where(p => p.Key.StartsWith(stateName)).ToDictionary(p => p.Key, p => p.Value) ?? new Dictionary<string, double>();
				// Starts as a failure with a NaN time, so a target never reached inside the time
				// window stays failing.
				CriteriaResult result = new CriteriaResult(stateName)
				{
					CriteriaName = "AC Object TimeToTemp",
					Result = EvalResult.Fail,
					Values = new double[] { double.NaN }
				};
				// The window runs from the timestamp of the first enumerated sample to
				// SetupAirconObjectTimeToTempMax minutes later. An empty stateData throws here,
				// which ends in an evaluation error entry.
				DateTimeOffset startTime = stateData.First().Value.Timestamp, maxTime = startTime.AddMinutes(limit.SetupAirconObjectTimeToTempMax);
				foreach (var state in stateData.Values.Where(data => data.Timestamp <= maxTime).ToList().Select((data, temp) => new { data.Timestamp, data.AirCondDeviceData.ObjectTemperature }))
				{
                    // The first in-window sample whose channel 0 object temperature lies strictly
                    // within the margin of the target wins. Example: target 20, margin 0.5, and a
                    // reading of 20.3 taken 90 s after the start gives a pass with value 1.5 and
                    // the name "AC Object TimeToTemp (mins)".
                    if (Math.Abs(state.ObjectTemperature[0] - testParamsState["SetupACTemp"]) < TestParameters["TemperatureMargin"])
                    {
						TimeSpan t = state.Timestamp - startTime;
						result.Result = EvalResult.Pass;
                        (var units, result.Values[0]) = GetTimeUnit(t);
                        result.CriteriaName += $" ({units})";
                        result.Result = EvalResult.Pass;
						break;
					}
				}
                evals.Add(result);

				// Reports the minimum channel 0 object temperature over all samples, not only
				// those inside the window.
				result = new CriteriaResult(stateName)
				{
					CriteriaName = "Lowest AC Temp Reached (°C)",
					Values = new double[] { stateData.Values.Select(d => d.AirCondDeviceData.ObjectTemperature[0]).Min() }
				};
				evals.Add(result);

				evals.AddRange(EvaluateAmbientCriteria(stateName, stateData));

				// Uses only the last enumerated sample, and both fans must be within a fractional
				// tolerance of their set speeds. Example: a set speed of 1000 RPM with tolerance
				// 0.1 passes readings from 900 to 1100 inclusive.
				result = new CriteriaResult(stateName)
				{
					CriteriaName = " Reached Fan speed Main, AC (RPM)",
					Values = new double[] { stateData.Last().Value.MainDeviceData.FanSpeed, stateData.Last().Value.AirCondDeviceData.FanSpeed },
					Result = Math.Abs(stateData.Last().Value.AirCondDeviceData.FanSpeed - testParamsState["SetupACFanSpeed"]) <= testParamsState["SetupACFanSpeed"] * limit.SetupFanTolerance && Math.Abs(stateData.Last().Value.MainDeviceData.FanSpeed - testParamsState["SetupMainFanSpeed"]) <= testParamsState["SetupMainFanSpeed"] * limit.SetupFanTolerance ? EvalResult.Pass : EvalResult.Fail,
				};

				evals.Add(result);
                // Results reach the shared list only when every criterion above was built. If an
                // exception occurs, the partial list is still returned and only a failing entry
                // for the state is added to TestResults.
                lock (this._resultsLock)
                {
					TestResults.AddRange(evals);
				}
                
			}
			catch (Exception ex)
			{
				// The partial evals list is still returned to the caller, but TestResults gets
				// only the failing error entry for this state.
				ToastNotifications.ShowErrorToast($"Error evaluating result: {ex.Message}");
				AddEvaluationError(stateName);
			}
            return evals;
		}

        /// <summary>
        /// Scores the cooling state: how long it takes main-device object channels 1 and 2 to reach
        /// their targets, the heatsink temperature range, the AC output temperature and humidity,
        /// and the ambient checks.
        /// </summary>
        public List<CriteriaResult> EvaluateCooling(Dictionary<double, TCMData> stateData, string stateName)
        {
            List<CriteriaResult> evals = new List<CriteriaResult>();
            if (!(this.CurrentTestLimits is TCMIntegrationTestLimits limit))
            {
                return evals;
            }

            try
            {
				// The time window is CoolingObjectTimeToTempMax minutes from the first enumerated
				// sample.
				DateTimeOffset startTime = stateData.First().Value.Timestamp, maxTime = startTime.AddMinutes(limit.CoolingObjectTimeToTempMax);
				Dictionary<string, double> testParamsState = TestParameters?.Where(p => p.Key.StartsWith(stateName)).ToDictionary(p => p.Key, p => p.Value) ?? new Dictionary<string, double>();
                double margin = TestParameters["TemperatureMargin"];
				CriteriaResult result = new CriteriaResult(stateName)
                {
                    CriteriaName = "Main TimeToTemp CH1, CH2",
                    Result = EvalResult.Fail,
					Values = new double[] { double.NaN, double.NaN }
				};
                // Each channel is timed only once, at its first in-window sample within the
                // margin. The flags stop later samples from overwriting that time.
                bool ch1Pass = false, ch2Pass = false;
				foreach (var state in stateData.Values.Where(data => data.Timestamp <= maxTime).ToList().Select((data, temp) => new { data.Timestamp, data.MainDeviceData.ObjectTemperature }))
				{
					if (Math.Abs(state.ObjectTemperature[0] - testParamsState["CoolingMainCh1Temp"]) < margin && !ch1Pass)
					{
                        var t = state.Timestamp - startTime;
						(var units, result.Values[0]) = GetTimeUnit(t);
						// A unit is appended per channel in the order the channels reach target.
						// For example, CH2 at 40 s and then CH1 at 2 min give "Main TimeToTemp
						// CH1, CH2(secs)(mins)".
						result.CriteriaName += $"({units})";
						ch1Pass = true;
					}
					if (Math.Abs(state.ObjectTemperature[1] - testParamsState["CoolingMainCh2Temp"]) < margin && !ch2Pass)
					{
						TimeSpan t = state.Timestamp - startTime;
						(var units, result.Values[1]) = GetTimeUnit(t);
						result.CriteriaName += $"({units})";
						ch2Pass = true;
					}
                    // The criterion passes only when both channels reach target inside the window.
                    // If only one does, the result stays failing, with NaN kept for the other
                    // channel.
                    if (ch1Pass && ch2Pass)
                    {
                        result.Result = EvalResult.Pass;
                        break;
                    }
				}
				evals.Add(result);

				// Takes the minimum and maximum over every heatsink sensor in every sample, and
				// CoolingHeatSinkTemp judges that pair.
				result = new CriteriaResult(stateName)
				{
					CriteriaName = "Heatsink Temp Min, Max (°C)",
					Values = new double[] { stateData.Values.SelectMany(d => d.MainDeviceData.SinkTemperature).Min(), stateData.Values.SelectMany(d => d.MainDeviceData.SinkTemperature).Max() }
                };
                result.Result = limit.CoolingHeatSinkTemp.Evaluate(result.Values) ? EvalResult.Pass : EvalResult.Fail;
				evals.Add(result);

				// Only additional-sensor entries labelled ACOutputTemperature count, using the
				// second tuple item as the reading. If no sample has one, Min throws and the state
				// records an evaluation error.
				result = new CriteriaResult(stateName)
				{
					CriteriaName = "AC Output Temp Min, Max (°C)",
					Values = new double[] { stateData.Values.SelectMany(d => d.AdditionalSensors.Where(s => s.Key == TCMDataLabels.ACOutputTemperature).Select(s => s.Value.Item2)).Min(), stateData.Values.SelectMany(d => d.AdditionalSensors.Where(s => s.Key == TCMDataLabels.ACOutputTemperature).Select(s => s.Value.Item2)).Max() }
				};
				result.Result = limit.CoolingACOutputTemp.Evaluate(result.Values) ? EvalResult.Pass : EvalResult.Fail;
				evals.Add(result);

				result = new CriteriaResult(stateName)
				{
					CriteriaName = "AC Output Humidity (Low/High)",
					Values = new double[] { stateData.Values.SelectMany(d => d.AdditionalSensors.Where(s => s.Key == TCMDataLabels.ACOutputHumidity).Select(s => s.Value.Item2)).Max() }
				};
				// Uses the highest humidity reading seen. It passes only when that value equals
				// CoolingACOutputRH exactly.
				result.Result = limit.CoolingACOutputRH == result.Values[0] ? EvalResult.Pass : EvalResult.Fail;
				evals.Add(result);
				evals.AddRange(EvaluateAmbientCriteria(stateName, stateData));

                lock (this._resultsLock)
                {
					TestResults.AddRange(evals);
				}
			}
			catch (Exception ex)
			{
                ToastNotifications.ShowErrorToast($"Error evaluating {stateName} result: {ex.Message}");
                Console.WriteLine(ex.ToString());
                AddEvaluationError(stateName);
			}
            
            return evals;
		}

        /// <summary>
        /// Scores the holding state. It checks the cartridge (TSC) temperature range, the variation
        /// within each lane and across lanes, the ambient and AC output conditions, and the peak
        /// total power.
        /// </summary>
        public List<CriteriaResult> EvaluateHolding(Dictionary<double, TCMData> stateData, string stateName)
        {
            List<CriteriaResult> evals = new List<CriteriaResult>();
            if (!(this.CurrentTestLimits is TCMIntegrationTestLimits limit))
            {
                return evals;
            }

            try
            {
				Dictionary<string, double> testParamsState = TestParameters?.Where(p => p.Key.StartsWith(stateName)).ToDictionary(p => p.Key, p => p.Value) ?? new Dictionary<string, double>();

                // Evaluate the TSC/Cartridge temperatures
				CriteriaResult result = new CriteriaResult()
				{
                    CriteriaName = "TSC Temp Min, Max (°C)",
                    State = stateName,
					Values = new double[] { stateData.Values.SelectMany(d => d.TSCData.Select(s => s.ConvertedValue)).Min(), stateData.Values.SelectMany(d => d.TSCData.Select(s => s.ConvertedValue)).Max() }
				};
                result.Result = limit.HoldingTSCTemp.Evaluate(result.Values) ? EvalResult.Pass : EvalResult.Fail;
				evals.Add(result);

                // Groups every TSC reading by channel, giving each lane's minimum and maximum over
                // the whole state. Lanes come out in the order each channel first appears.
                var laneMinMax = stateData.Values.SelectMany(data => data.TSCData).GroupBy(sensor => sensor.Channel, sensor => sensor.ConvertedValue, (ch, vals) => new { Channel = ch, Min = vals.Min(), Max = vals.Max() });
                result = new CriteriaResult(stateName)
                {
                    CriteriaName = "TSC lane Max Var (L1, L2, L3, L4) (°C)"
				};
                List<double> laneVar = new List<double>();
                foreach (var lane in laneMinMax)
                {
                    laneVar.Add(lane.Max - lane.Min);
                }
                result.Values = laneVar.ToArray();
                // Each lane's spread (max minus min) must be no more than
                // HoldingTSCWithinLaneVarMax. The number of values follows the number of distinct
                // channels.
                result.Result = result.Values.All(v => v <= limit.HoldingTSCWithinLaneVarMax) ? EvalResult.Pass : EvalResult.Fail;
				evals.Add(result);

                result = new CriteriaResult(stateName)
                {
					CriteriaName = "TSC Inter-lane Max Var (°C)"
				};
                // Computes, for each sample, the spread across all TSC sensors at that instant,
                // and keeps the sample with the largest spread. Example: readings of 40, 41 and 43
                // at one sample give a spread of 3.
                var cartridgeTempVar = stateData.Select(data => new
                {
                    time = data.Key,
                    sensorMin = data.Value.TSCData.Min(sensor => sensor.ConvertedValue),
                    sensorMax = data.Value.TSCData.Max(sensor => sensor.ConvertedValue)
                }).OrderBy(sensor => sensor.sensorMax - sensor.sensorMin).Last();
				result.Values = new double[] { cartridgeTempVar.sensorMax - cartridgeTempVar.sensorMin };

				// The sample key is logged as seconds.
				Console.WriteLine($"Max cartridge varibility at {cartridgeTempVar.time}s");
				result.Result = result.Values.All(v => v <= limit.HoldingTSCInterLaneVarMax) ? EvalResult.Pass : EvalResult.Fail;
				evals.Add(result);

                evals.AddRange(EvaluateAmbientCriteria(stateName, stateData));

                result = new CriteriaResult(stateName)
                {
                    CriteriaName = "AC Output Temp Min, Max (°C)",
                    Values = new double[] { stateData.Values.SelectMany(d => d.AdditionalSensors.Where(s => s.Key == TCMDataLabels.ACOutputTemperature).Select(s => s.Value.Item2)).Min(), stateData.Values.SelectMany(d => d.AdditionalSensors.Where(s => s.Key == TCMDataLabels.ACOutputTemperature).Select(s => s.Value.Item2)).Max() }
				};
                result.Result = limit.HoldingACOutputTemp.Evaluate(result.Values) ? EvalResult.Pass : EvalResult.Fail;
				evals.Add(result);

				result = new CriteriaResult(stateName)
				{
					CriteriaName = "AC Output Humidity (Low/High)",
					Values = new double[] { stateData.Values.SelectMany(d => d.AdditionalSensors.Where(s => s.Key == TCMDataLabels.ACOutputHumidity).Select(s => s.Value.Item2)).Max() }
				};
                // Passes only when the highest humidity reading equals HoldingACOutputRH exactly.
                result.Result = result.Values.All(v => v == limit.HoldingACOutputRH) ? EvalResult.Pass : EvalResult.Fail;
				evals.Add(result);

				result = new CriteriaResult(stateName)
				{
					CriteriaName = "Total Power (W)"
				};
				// Keeps the highest total power of any single sample, not an average.
				double power = 0;
				foreach (var data in stateData)
				{
					// Sums voltage times current for main outputs 0 and 1 and AC output 0.
					// Example: 12 V × 2 A + 12 V × 1 A + 24 V × 0.5 A gives 48 W.
					double p = data.Value.MainDeviceData.OutputVoltage[0] * data.Value.MainDeviceData.OutputCurrent[0] + data.Value.MainDeviceData.OutputVoltage[1] * data.Value.MainDeviceData.OutputCurrent[1] + data.Value.AirCondDeviceData.OutputVoltage[0] * data.Value.AirCondDeviceData.OutputCurrent[0];
					if (p > power) power = p;
				}
				result.Values = new double[] { power };
				result.Result = result.Values.All(v => v <= limit.HoldingTotalPowerMax) ? EvalResult.Pass : EvalResult.Fail;
				evals.Add(result);

                lock (this._resultsLock)
                {
					TestResults.AddRange(evals);
				}
                
			}
			catch (Exception ex)
			{
				ToastNotifications.ShowErrorToast($"Error evaluating {stateName} result: {ex.Message}");
				AddEvaluationError(stateName);
			}

            return evals;
		}

        /// <summary>
        /// Scores the heating state with the ambient checks and the peak heatsink temperature.
        /// </summary>
        public List<CriteriaResult> EvaluateHeating(Dictionary<double, TCMData> stateData, string stateName)
        {
            List<CriteriaResult> evals = new List<CriteriaResult>();
            var result = new CriteriaResult(stateName);
            if (!(this.CurrentTestLimits is TCMIntegrationTestLimits limit))
            {
                return evals;
            }

            try
            {
				Dictionary<string, double> testParamsState = TestParameters?.Where(p => p.Key.StartsWith(stateName)).ToDictionary(p => p.Key, p => p.Value) ?? new Dictionary<string, double>();

				evals.AddRange(EvaluateAmbientCriteria(stateName, stateData));

				result = new CriteriaResult(stateName)
				{
					CriteriaName = "Heatsink Temp Max (°C)",
					Values = new double[] { stateData.Values.SelectMany(d => d.MainDeviceData.SinkTemperature).Max() }
				};
				// Strictly below the limit: a maximum equal to HeatingHeatSinkTempMax fails.
				result.Result = result.Values.All(v => v < limit.HeatingHeatSinkTempMax) ? EvalResult.Pass : EvalResult.Fail;
				evals.Add(result);

				lock (this._resultsLock)
                {
					TestResults.AddRange(evals);
				}
                
			}
			catch (Exception ex)
			{
				ToastNotifications.ShowErrorToast($"Error evaluating {stateName} result: {ex.Message}");
				AddEvaluationError(stateName);
			}
            return evals;
		}

        /// <summary>
        /// Scores the resetting state with the ambient checks and the highest Moisture reading.
        /// That reading may equal ResettingMoisture and still pass.
        /// </summary>
        public List<CriteriaResult> EvaluateResetting(Dictionary<double, TCMData> stateData, string stateName)
        {
			List<CriteriaResult> evals = new List<CriteriaResult>();
			var result = new CriteriaResult(stateName);
			if (!(this.CurrentTestLimits is TCMIntegrationTestLimits limit))
			{
				return evals;
			}

			try
			{
				Dictionary<string, double> testParamsState = TestParameters?.Where(p => p.Key.StartsWith(stateName)).ToDictionary(p => p.Key, p => p.Value) ?? new Dictionary<string, double>();

				evals.AddRange(EvaluateAmbientCriteria(stateName, stateData));

				result = new CriteriaResult(stateName)
				{
					CriteriaName = "Moisture (Low/High)",
					Values = new double[] { stateData.Values.SelectMany(d => d.AdditionalSensors.Where(s => s.Key == TCMDataLabels.Moisture).Select(s => s.Value.Item2)).Max() }
				};
                result.Result = result.Values.All(v => v <= limit.ResettingMoisture) ? EvalResult.Pass : EvalResult.Fail;
				evals.Add(result);

				lock (this._resultsLock)
				{
					TestResults.AddRange(evals);
				}

			}
			catch (Exception ex)
			{
				ToastNotifications.ShowErrorToast($"Error evaluating {stateName} result: {ex.Message}");
				AddEvaluationError(stateName);
			}
			return evals;
		}

        /// <summary>
        /// Records a failing entry for a state whose evaluation threw, so the verdict cannot pass.
        /// </summary>
        private void AddEvaluationError(string stateName)
        {
            // Shares the lock with the evaluation methods, because more than one state's
            // evaluation may add to TestResults at the same time.
            lock (this._resultsLock)
            {
                TestResults.Add(new CriteriaResult(stateName)
                {
                    CriteriaName = "Evaluation Error",
                    Result = EvalResult.Fail,
                    Values = new double[] { double.NaN }
                });
            }
        }

        /// <inheritdoc/>
        public EvalResult Evaluate()
        {
            // The report text is built and discarded; only the verdict is returned.
            string formatStr = "";
            return this.GetTestResult(ref formatStr);
        }

        /// <inheritdoc/>
        public string FormatDataForReport()
        {
            string data = "";
            this.GetTestResult(ref data);

            return data;
        }

        /// <inheritdoc/>
        public override EvalResult GetTestResult(ref string formatDataString)
        {
			// Build the result data string to display, and add all test data.
			string format = "";
            if (this.TestParameters != null)
            {
                format = "Parameters:\n\t";
                // Each entry prints as "[key, value]"; the replacements turn it into "key:
                // value", one entry per indented line.
                format += string.Join("\n\t", this.TestParameters).Replace(",", ": ").Replace("[", "").Replace("]", "");
                format += "\n";
            }
            format += "Results:";
            if (this.TestResults.Count > 0)
            {
                // Groups results under their State, in the order each state first appears in
                // TestResults.
                foreach (var state in TestResults.GroupBy(r => r.State))
                {
                    format += $"\n\t{state.Key}:\n\t\t";
                    format += string.Join("\n\t\t", state);
                }
            }
            else
            {
                format += "\n\tNone\n\t\t";
            }
            if (!string.IsNullOrWhiteSpace(this.TestRelativePath))
            {
                // Add the directory the results were saved to, if there is one.
                format += "\n\nData and graphs have been saved to: " + Path.Combine(RunningConfigManager.GetApplicationHistoryLocation(), this.TestRelativePath);
            }
            formatDataString = format;

            // Perform the test evaluation
            if (this.TestResults.Count == 0)
            {
                // A test with no recorded criteria fails, so running no evaluations cannot produce
                // a pass.
                return EvalResult.Fail;
            }

            // Any entry that is not Pass fails the whole test, including every evaluation error
            // entry.
            if (!this.TestResults.All(r => r.Result == EvalResult.Pass))
            {
                return EvalResult.Fail;
            }

            return EvalResult.Pass;
        }

        /// <inheritdoc/>
        public override List<Tuple<string, string>> ExportResults()
        {
            // Produces one pair per criterion: its name and its values joined by commas. State
            // names are not included, so criteria repeated across states share names.
            List < Tuple<string, string>> results = new List<Tuple<string, string>>();

            foreach (var result in TestResults)
            {
                results.Add(new Tuple<string, string>(result.CriteriaName, string.Join(",", result.Values)));
            }
            return results;
        }


        /// <summary>
        /// Times under a minute come back in seconds and longer ones in minutes, both as fractional
        /// values. Example: 45 s gives ("secs", 45), and 90 s gives ("mins", 1.5).
        /// </summary>
        private (string, double) GetTimeUnit(TimeSpan timeSpan)
        {
            if (timeSpan.TotalSeconds < 60)
            {
                return ("secs", timeSpan.TotalSeconds);
            }

            return ("mins", timeSpan.TotalMinutes);
        }

        /// <summary>
        /// Builds the ambient temperature range and maximum humidity criteria that each state
        /// evaluation includes. It has no try block of its own, so a state with no readings under
        /// these labels throws into the caller's catch.
        /// </summary>
        private List<CriteriaResult> EvaluateAmbientCriteria(string stateName, Dictionary<double, TCMData> stateData)
        {
            List<CriteriaResult> evals = new List<CriteriaResult>();
            if (!(this.CurrentTestLimits is TCMIntegrationTestLimits limit))
            {
                return evals;
            }

			CriteriaResult result = new CriteriaResult(stateName);
			result.CriteriaName = "Ambient Temp Min, Max (°C)";
			result.Values = new double[2];
			result.Values[0] = stateData.Values.SelectMany(d => d.AdditionalSensors.Where(s => s.Key == TCMDataLabels.InstrumentTemperature).Select(s => s.Value.Item2)).Min();
			result.Values[1] = stateData.Values.SelectMany(d => d.AdditionalSensors.Where(s => s.Key == TCMDataLabels.InstrumentTemperature).Select(s => s.Value.Item2)).Max();
			// Both the minimum and the maximum of the InstrumentTemperature readings go to
			// AmbientTemp for judging.
			result.Result = limit.AmbientTemp.Evaluate(result.Values) ? EvalResult.Pass : EvalResult.Fail;
			evals.Add(result);

			result = new CriteriaResult(stateName);
			result.CriteriaName = "Ambient RH Max (%)";
			var maxHumidity = stateData.Values.SelectMany(d => d.AdditionalSensors.Where(s => s.Key == TCMDataLabels.InstrumentHumidity).Select(s => s.Value.Item2)).Max();
			result.Values = new double[] { maxHumidity };
			// The highest InstrumentHumidity reading must be no more than AmbientRHMax; a reading
			// equal to the limit passes.
			result.Result = maxHumidity <= limit.AmbientRHMax ? EvalResult.Pass : EvalResult.Fail;
			evals.Add(result);
            return evals;
		}
    }
}
