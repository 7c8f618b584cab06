/*
 * Holds the stored outcome of a temperature-control protocol run and turns it into a pass/fail
 * verdict, a report text and exported name/value pairs. Each public path first calls UpdateLimits.
 * It copies Start and End from the base class's CurrentTestLimits onto the limits inside the
 * recorded steps, matched by UID, once per instance. Evaluate, FormatDataForReport and
 * ExportResults then walk ExecutedThermalSteps and call ThermalPerformanceEvaluator.Evaluate on
 * every step with null cartridge data, keeping only the out value each one needs. GetTestResult
 * combines the report text and the verdict.
 */
using BranoTro.Common;
using BranoTro.Common.DataModel;
using SolmetoCal.DataModel.Limits;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SolmetoCal.DataModel.Results
{
    public class TCMControlTestResults : SolmetoCalResultsBase, ISolmetoCalResult
    {
        /// <summary>
        /// TestData has a private setter; JsonProperty lets Newtonsoft still write it on
        /// deserialization.
        /// </summary>
        [JsonProperty]
        public ExecutedTemperatureControlProtocol TestData { get; private set; }

        [JsonProperty]
        public string[] ImageNames { get; set; }

        /// <summary>
        /// Marked JsonIgnore, so a deserialized instance starts with false and reapplies the
        /// current limits on first use.
        /// </summary>
        [JsonIgnore]
        private bool IsLimitUpdated { get; set; }

        /// <summary>
        /// Used by Newtonsoft to rebuild a saved result with its stored id, test type and time
        /// stamp, all forwarded to the base class.
        /// </summary>
        [JsonConstructor]
        protected TCMControlTestResults(
            string id,
            SolmetoCalTestType testType,
            string instrumentSerialNumber,
            string instrumentName,
            string coreSerialNumber,
            string brineToVersion,
            string username,
            DateTimeOffset timeStamp,
            string solmetoCalVersion,
            ExecutedTemperatureControlProtocol testData,
            string[] imageNames,
            int devicesVersion,
            string notes,
            string testRelativePath) : base(id, testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath)
        {
            this.TestData = testData;
            this.ImageNames = imageNames;
        }

        /// <summary>
        /// Creates a new result; the base receives the fixed test type TCMControlTest, and
        /// imageNames defaults to null.
        /// </summary>
        public TCMControlTestResults(
            string instrumentSerialNumber,
            string instrumentName,
            string coreSerialNumber,
            string brineToVersion,
            string username,
            string notes,
            ExecutedTemperatureControlProtocol testData,
            string[] imageNames = null) : base(SolmetoCalTestType.TCMControlTest, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)
        {
            this.TestData = testData;
            this.ImageNames = imageNames;
        }

        /// <summary>
        /// Fails on missing steps or an incomplete run; NoError is not checked here, so a run
        /// completed with deviation can still pass when every step passes.
        /// </summary>
        public EvalResult Evaluate()
        {
            UpdateLimits();
            if (this.TestData?.ExecutedThermalSteps == null)
            {
                return EvalResult.Fail;
            }

            if (!TestData.IsCompleted)
            {
                return EvalResult.Fail;
            }

            // &= does not short-circuit, so the evaluator runs on every step even after one has
            // failed.
            bool allStepsPassed = true;
            foreach (var executedThermalStep in this.TestData.ExecutedThermalSteps)
            {
                allStepsPassed &= ThermalPerformanceEvaluator.Evaluate(executedThermalStep, null, TestData.ExecutedThermalSteps, out string _, out List<string> _, out List<Tuple<string, string>> _);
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

            // Status comes from the protocol: null gives "Not available", not completed gives
            // "Aborted", completed with NoError false gives "Completed with Deviation", otherwise
            // "Completed".
            string runStatus = "Completed";
            if (this.TestData == null)
            {
                runStatus = "Not available";
            }
            else if (!this.TestData.IsCompleted)
            {
                runStatus = "Aborted";
            }
            else if (this.TestData.IsCompleted && !this.TestData.NoError)
            {
                runStatus = "Completed with Deviation";
            }

            string formatDataString = "Protocol Run Status:   " + runStatus + "\n\n";

            // With no steps the report is only the status line followed by a blank line.
            if (this.TestData?.ExecutedThermalSteps == null)
            {
                return formatDataString;
            }

            // Keyed by step Tag, so steps sharing a Tag have their lines gathered under a single
            // heading; steps that return no lines get no heading.
            Dictionary<string, List<string>> dictionary = new Dictionary<string, List<string>>();
            // ExecutedThermalSteps is null-checked above, as in Evaluate.
            foreach (var executedThermalStep in this.TestData.ExecutedThermalSteps)
            {
                List<string> resultStrings = null;
                // Only the list of report lines is used; the pass flag and the other outputs are
                // discarded.
                _ = ThermalPerformanceEvaluator.Evaluate(executedThermalStep, null, TestData.ExecutedThermalSteps, out string _, out resultStrings, out List<Tuple<string, string>> _);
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

            // Each tag is written on its own line followed by its result lines, every line ended
            // by AppendLine.
            StringBuilder builder = new StringBuilder();
            foreach (var kvp in dictionary)
            {
                builder.AppendLine(kvp.Key);
                foreach (var str in dictionary[kvp.Key])
                {
                    builder.AppendLine(str);
                }
            }
            // Join gets a single StringBuilder object here, so the result is just the builder's
            // text with no separator inserted.
            formatDataString += string.Join(Environment.NewLine, builder);
            // The save location is mentioned only when a relative path is set and at least one
            // step produced report lines; it is joined to the application history location.
            if (!string.IsNullOrWhiteSpace(this.TestRelativePath) && dictionary.Count > 0)
            {
                formatDataString += "\nData and graphs have been saved to: " + "\n    " + Path.Combine(RunningConfigManager.GetApplicationHistoryLocation(), this.TestRelativePath);
            }
            return formatDataString;
        }

        /// <summary>
        /// Returns null when there are no steps or the run did not complete, but an empty list when
        /// it completed and no step produced pairs.
        /// </summary>
        public override List<Tuple<string, string>> ExportResults()
        {
            UpdateLimits();
            if (this.TestData?.ExecutedThermalSteps == null || this.TestData.IsCompleted == false)
            {
                return null;
            }
            List<Tuple<string, string>> fullResults = new List<Tuple<string, string>>();
            foreach (var executedThermalStep in this.TestData.ExecutedThermalSteps)
            {
                List<Tuple<string, string>> resultPairList = null;
                _ = ThermalPerformanceEvaluator.Evaluate(executedThermalStep, null, TestData.ExecutedThermalSteps, out string _, out List<string> _, out resultPairList);
                if (resultPairList != null && resultPairList.Count > 0)
                {
                    string stepTag = executedThermalStep.ModelStep.Tag;
                    var customizedList = new List<Tuple<string, string>>();
                    foreach (var resultPair in resultPairList)
                    {
                        // Each name is prefixed with the step tag, e.g. tag "S1" and pair ("Max",
                        // "95") become ("S1 : Max", "95"), so names from different steps stay
                        // apart.
                        customizedList.Add(new Tuple<string, string>(stepTag + " : " + resultPair.Item1, resultPair.Item2));
                    }
                    fullResults.AddRange(customizedList);
                }
            }
            return fullResults;
        }

        /// <summary>
        /// Overwrites the ref string with the report text, then returns the verdict; the
        /// UpdateLimits calls inside both are no-ops once the flag is set.
        /// </summary>
        public override EvalResult GetTestResult(ref string formatDataString)
        {
            UpdateLimits();
            formatDataString = FormatDataForReport();
            return Evaluate();
        }

        /// <summary>
        /// Edits the limit objects inside TestData in place, so every later evaluation sees the
        /// current Start and End.
        /// </summary>
        private void UpdateLimits()
        {
            if (IsLimitUpdated)
            {
                return;
            }

            // Returns before setting the flag when there are no steps or no TCMControlTestLimits,
            // so the update is tried again on the next call.
            if (TestData?.ExecutedThermalSteps == null)
            {
                return;
            }

            var currentTestLimits = CurrentTestLimits as TCMControlTestLimits;
            if (currentTestLimits == null)
            {
                return;
            }

            foreach (var executedThermalStep in TestData.ExecutedThermalSteps)
            {
                if (executedThermalStep.ModelStep?.PerformanceCriteria?.Limits != null)
                {
                    foreach (var nr in executedThermalStep.ModelStep.PerformanceCriteria.Limits)
                    {
                        // The first current limit with the same UID wins; limits with no match
                        // keep their recorded Start and End.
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
