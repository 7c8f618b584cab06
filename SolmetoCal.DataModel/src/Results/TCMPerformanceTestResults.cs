/*
 * Stores a temperature-control performance run together with cartridge channel sensor readings and
 * derives from them a pass/fail verdict, a report text and exported name/value pairs.
 * TCMPerformanceTestData bundles the executed protocol with the ChannelSensor list, and
 * TCMPerformanceTestResults wraps that bundle. Every public path first calls UpdateLimits, which
 * copies Start and End from the base class's CurrentTestLimits onto the limits inside the recorded
 * steps, matched by UID, once per instance. The other methods then hand each step, the cartridge
 * list and the full step list to ThermalPerformanceEvaluator.Evaluate and keep the out value they
 * need.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using SolmetoCal.DataModel.Limits;
using BrineTo.DataModel;

namespace SolmetoCal.DataModel.Results
{
    /// <summary>
    /// Pairs the executed protocol with the cartridge sensor list that ThermalPerformanceEvaluator
    /// receives alongside each step.
    /// </summary>
    public class TCMPerformanceTestData
    {

        /// <summary>
        /// Leaves both properties null; Newtonsoft can fill them afterwards through their private
        /// setters marked JsonProperty.
        /// </summary>
        public TCMPerformanceTestData()
        {
        }

        public TCMPerformanceTestData(ExecutedTemperatureControlProtocol edata, List<ChannelSensor> cdata)
        {
            this.ProtocolTestData = edata;
            this.CartridgeTestData = cdata;
        }

        [JsonProperty]
        public ExecutedTemperatureControlProtocol ProtocolTestData { get; private set; }

        [JsonProperty]
        public List<ChannelSensor> CartridgeTestData { get; private set; }

    }

    public class TCMPerformanceTestResults : SolmetoCalResultsBase, ISolmetoCalResult
    {
        [JsonProperty] 
        public TCMPerformanceTestData TestData { get; private set; }

        [JsonProperty]
        public string[] ImageNames { get; set; }

        /// <summary>
        /// JsonIgnore means a deserialized result starts with false, so the current limits are
        /// reapplied on first use.
        /// </summary>
        [JsonIgnore]
        private bool IsLimitUpdated { get; set; }

        /// <summary>
        /// Rebuilds a saved result with its stored id, test type and time stamp, all forwarded to
        /// the base class.
        /// </summary>
        [JsonConstructor]
        protected TCMPerformanceTestResults(
            string id,
            SolmetoCalTestType testType,
            string instrumentSerialNumber,
            string instrumentName,
            string coreSerialNumber,
            string brineToVersion,
            string username,
            DateTimeOffset timeStamp,
            string solmetoCalVersion,
            TCMPerformanceTestData testData,
            string[] imageNames,
            int devicesVersion,
            string notes,
            string testRelativePath) : base(id, testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath)

        {
            this.ImageNames = imageNames;
            this.TestData = testData;
        }

        /// <summary>
        /// The base receives the fixed test type TCMPerformanceTest; imageNames defaults to null.
        /// </summary>
        public TCMPerformanceTestResults(
            string instrumentSerialNumber,
            string instrumentName,
            string coreSerialNumber,
            string brineToVersion,
            string username,
            string notes,
            TCMPerformanceTestData testData,
            string[] imageNames = null) : base(SolmetoCalTestType.TCMPerformanceTest, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)
        {
            this.ImageNames = imageNames;
            this.TestData = testData;
        }

        /// <summary>
        /// Fails when steps are missing, the run did not complete or cartridge data is null;
        /// NoError is not checked, so a run completed with deviation still passes if each step
        /// passes.
        /// </summary>
        public EvalResult Evaluate()
        {
            UpdateLimits();
            if (this.TestData?.ProtocolTestData?.ExecutedThermalSteps == null)
            {
                return EvalResult.Fail;
            }

            if (!TestData.ProtocolTestData.IsCompleted)
            {
                return EvalResult.Fail;
            }

            if (this.TestData?.CartridgeTestData == null)
            {
                return EvalResult.Fail;
            }

            // &= keeps evaluating every step after a failure, with no short-circuit.
            bool allStepsPassed = true;
            foreach (var executedThermalStep in this.TestData.ProtocolTestData.ExecutedThermalSteps)
            {
                allStepsPassed &= ThermalPerformanceEvaluator.Evaluate(executedThermalStep, this.TestData.CartridgeTestData, TestData.ProtocolTestData.ExecutedThermalSteps, out string _, out List<string> _, out List<Tuple<string, string>> _);
            }

            if (allStepsPassed == false)
            {
                return EvalResult.Fail;
            }

            return EvalResult.Pass;
        }

        public string FormatDataForReport()
        {
            UpdateLimits();
            // Status depends only on the protocol: missing gives "Not available", incomplete gives
            // "Aborted", complete with NoError false gives "Completed with Deviation", otherwise
            // "Completed".
            string runStatus = "Completed";
            if (this.TestData?.ProtocolTestData == null)
            {
                runStatus = "Not available";
            }
            else if (!this.TestData.ProtocolTestData.IsCompleted)
            {
                runStatus = "Aborted";
            }
            else if (this.TestData.ProtocolTestData.IsCompleted && !this.TestData.ProtocolTestData.NoError)
            {
                runStatus = "Completed with Deviation";
            }
            
            string formatDataString = "Protocol Run Status:   " + runStatus + "\n\n";

            // Unlike ExportResults, missing cartridge data also stops here, leaving only the
            // status line even for a completed run.
            if (this.TestData?.ProtocolTestData?.ExecutedThermalSteps == null || this.TestData?.CartridgeTestData == null)
            {
                return formatDataString;
            }

            // Keyed by step Tag: lines of steps sharing a Tag are merged under one heading, and
            // steps yielding no lines get none.
            Dictionary<string, List<string>> dictionary = new Dictionary<string, List<string>>();
            // ExecutedThermalSteps is null-checked above, before this loop.
            foreach (var executedThermalStep in this.TestData.ProtocolTestData.ExecutedThermalSteps)
            {
                List<string> resultStrings = null;
                // Only the report lines are kept; the pass flag is discarded.
                _ = ThermalPerformanceEvaluator.Evaluate(executedThermalStep, this.TestData.CartridgeTestData, TestData.ProtocolTestData.ExecutedThermalSteps, out string _, out resultStrings, out List<Tuple<string, string>> _);
                if (resultStrings != null && resultStrings.Count > 0)
                {
                    string stepTag = executedThermalStep.ModelStep.Tag;
                    foreach (var resultString in resultStrings)
                    {
                        if (dictionary.ContainsKey(stepTag))
                        {
                            dictionary[stepTag].Add(resultString);
                        }
                        else
                        {
                            dictionary.Add(stepTag, new List<string> { resultString });
                        }
                    }
                }
            }

            StringBuilder builder = new StringBuilder();
            foreach (var kvp in dictionary)
            {
                builder.AppendLine(kvp.Key);
                foreach (var str in dictionary[kvp.Key])
                {
                    builder.AppendLine(str);
                }
            }
            // Join receives one StringBuilder object, so this appends the builder's text with no
            // separator added.
            formatDataString += string.Join(Environment.NewLine, builder);
            // The save path is added only when a relative path is set and some step produced
            // lines; it is combined with the application history location.
            if (!string.IsNullOrWhiteSpace(this.TestRelativePath) && dictionary.Count > 0)
            {
                formatDataString += "\nData and graphs have been saved to: " + "\n    " + Path.Combine(RunningConfigManager.GetApplicationHistoryLocation(), this.TestRelativePath);
            }

            return formatDataString;
        }

        /// <summary>
        /// Returns null when there are no protocol steps or the run did not complete. Cartridge data
        /// is not required here and is passed through even when null.
        /// </summary>
        public override List<Tuple<string, string>> ExportResults()
        {
            UpdateLimits();
            if (this.TestData?.ProtocolTestData?.ExecutedThermalSteps == null || this.TestData.ProtocolTestData.IsCompleted == false)
            {
                return null;
            }
            // A completed run whose steps yield no pairs returns an empty list, not null.
            List<Tuple<string, string>> fullResults = new List<Tuple<string, string>>();
            foreach (var executedThermalStep in this.TestData.ProtocolTestData.ExecutedThermalSteps)
            {
                List<Tuple<string, string>> resultPairList = null;
                _ = ThermalPerformanceEvaluator.Evaluate(executedThermalStep, this.TestData.CartridgeTestData, TestData.ProtocolTestData.ExecutedThermalSteps, out string _, out List<string> _, out resultPairList);
                if (resultPairList != null && resultPairList.Count > 0)
                {
                    string stepTag = executedThermalStep.ModelStep.Tag;
                    var customizedList = new List<Tuple<string, string>>();
                    foreach (var resultPair in resultPairList)
                    {
                        // Prefixes each name with the step tag and " : ", e.g. tag "S1" and
                        // ("Max", "95") give ("S1 : Max", "95").
                        customizedList.Add(new Tuple<string, string>(stepTag + " : " + resultPair.Item1, resultPair.Item2));
                    }
                    fullResults.AddRange(customizedList);
                }
            }
            return fullResults;
        }

        /// <summary>
        /// Writes the report text into the ref string before returning the verdict; the repeated
        /// UpdateLimits calls inside are no-ops once the flag is set.
        /// </summary>
        public override EvalResult GetTestResult(ref string formatDataString)
        {
            UpdateLimits();
            formatDataString = FormatDataForReport();
            return Evaluate();
        }

        /// <summary>
        /// Overwrites Start and End on the limit objects held inside TestData, so later evaluations
        /// on this instance see the current values.
        /// </summary>
        private void UpdateLimits()
        {
            if (IsLimitUpdated)
            {
                return;
            }

            // Returns without setting the flag when steps or a TCMPerformanceTestLimits instance
            // are missing, so the next call tries again.
            if (TestData?.ProtocolTestData?.ExecutedThermalSteps == null)
            {
                return;
            }

            var currentTestLimits = CurrentTestLimits as TCMPerformanceTestLimits;
            if (currentTestLimits == null)
            {
                return;
            }

            foreach (var executedThermalStep in TestData.ProtocolTestData.ExecutedThermalSteps)
            {
                if (executedThermalStep.ModelStep?.PerformanceCriteria?.Limits != null)
                {
                    foreach (var nr in executedThermalStep.ModelStep.PerformanceCriteria.Limits)
                    {
                        // The first current limit with an equal UID is used; unmatched limits keep
                        // their recorded values.
                        var updatedLimit = currentTestLimits.PerformanceCriteria.FirstOrDefault(x => x.UID == nr.UID);
                        if (updatedLimit != null)
                        {
                            nr.Start = updatedLimit.Start;
                            nr.End = updatedLimit.End;
                        }
                    }
                }
            }

            IsLimitUpdated = true;
        }
    }
}
