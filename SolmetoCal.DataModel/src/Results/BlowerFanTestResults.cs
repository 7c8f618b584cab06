/*
 * Holds the recorded temperature protocol run of a blower fan test and turns it into a pass/fail
 * verdict, a report text and an export list. Each public entry point first calls UpdateLimits,
 * which copies limit ranges from the current test limits onto the run's step criteria once, so
 * ThermalPerformanceEvaluator judges steps against those ranges. Evaluate, FormatDataForReport and
 * ExportResults each run the evaluator over the executed steps separately and keep a different
 * output: the boolean, the failure texts or the failure tuples. GetTestResult combines the report
 * text and the verdict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolmetoCal.DataModel.Limits;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using Newtonsoft.Json;

namespace SolmetoCal.DataModel.Results
{
    /// <summary>
    /// Data model for thermal run through temperature performance test protocol
    /// with its limits and performance evaluation criteria
    /// </summary>
    public class BlowerFanTestResults : SolmetoCalResultsBase, ISolmetoCalResult
    {
        #region ISolmetoCalResult

        [JsonProperty]
        public ExecutedTemperatureControlProtocol TestData { get; private set; }

        /// <summary>
        /// Used by Json.NET to rebuild a saved result; when current limits are available, the
        /// stored step ranges are overwritten so a loaded run is judged against them.
        /// </summary>
        [JsonConstructor]
        protected BlowerFanTestResults(string id, SolmetoCalTestType testType, string instrumentSerialNumber, string instrumentName,
           string coreSerialNumber, string brineToVersion, string username, DateTimeOffset timeStamp, string solmetoCalVersion,
           ExecutedTemperatureControlProtocol testData, int devicesVersion, string notes, string testRelativePath)
           : base(id, testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion,
           username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath)
        {
            TestData = testData;
            UpdateLimits();
        }
        public BlowerFanTestResults(string instrumentSerialNumber, string instrumentName,
            string coreSerialNumber, string brineToVersion, string username,
            string notes, ExecutedTemperatureControlProtocol testData)
            : base(SolmetoCalTestType.BlowerFanTest, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)
        {
            TestData = testData;
            UpdateLimits();
        }

        /// <summary>
        /// Not serialized, so each loaded instance starts false and reapplies limits; it turns true
        /// only after a copy pass, so calls made while TestData or suitable limits are missing are
        /// retried later.
        /// </summary>
        [JsonIgnore]
        private bool IsLimitUpdated { get; set; }

        public EvalResult Evaluate()
        {
            UpdateLimits();
            // A missing run, a missing step list or an incomplete run counts as Fail rather than
            // NA.
            if (TestData?.ExecutedThermalSteps == null)
            {
                return EvalResult.Fail;
            }

            if (!TestData.IsCompleted)
            {
                return EvalResult.Fail;
            }
            
            bool result = true;
            foreach (ExecutedThermalStep executedStep in TestData.ExecutedThermalSteps)
            {
                // The non-short-circuit &= still evaluates every step after a failing one; each
                // call also gets the whole step list, and the three out values are discarded.
                result &= ThermalPerformanceEvaluator.Evaluate(executedStep, null,
                    TestData.ExecutedThermalSteps, out string _, out List<string> __, out List<Tuple<string, string>> ___);
            }

            if (!result)
            {
                return EvalResult.Fail;
            }

            return EvalResult.Pass;
        }

        public string FormatDataForReport()
        {
            UpdateLimits();
            // Status precedence: no data gives "Not available", an incomplete run "Aborted", a
            // completed run with NoError false "Completed with Deviation", otherwise "Completed".
            string testCompletedStatus = "Completed";
            if (TestData == null)
            {
                testCompletedStatus = "Not available";
            }
            else if (!TestData.IsCompleted)
            {
                testCompletedStatus = "Aborted";
            }
            else if (!TestData.NoError)
            {
                testCompletedStatus = "Completed with Deviation";
            }
            string dataStr = $"Protocol Run Status:   {testCompletedStatus}\n\n";
            // Returns early because the loop below needs TestData and its executed steps.
            if (TestData?.ExecutedThermalSteps == null)
            {
                return dataStr;
            }

            // Failure texts are grouped by step tag, and steps sharing a tag merge: two steps
            // tagged Hold with one and two failures give one Hold heading followed by three lines.
            Dictionary<string, List<string>> sensorsfailureDictionary = new Dictionary<string, List<string>>();
            foreach (ExecutedThermalStep executedStep in TestData.ExecutedThermalSteps)
            {
                List<string> thermalStepFailureList = null;
                ThermalPerformanceEvaluator.Evaluate(executedStep, null,
                    TestData.ExecutedThermalSteps, out string _, out thermalStepFailureList, out List<Tuple<string, string>> __);

                if (thermalStepFailureList != null && thermalStepFailureList.Count > 0)
                {
                    string tag = executedStep.ModelStep.Tag;
                    foreach (var failure in thermalStepFailureList)
                    {
                        if (sensorsfailureDictionary.ContainsKey(tag))
                        {
                            sensorsfailureDictionary[tag].Add(failure);
                        }
                        else
                        {
                            sensorsfailureDictionary.Add(tag, new List<string>{ failure});
                        }
                    }
                }
            }

            var failureListDataStr = new System.Text.StringBuilder();
            foreach(var kvp in sensorsfailureDictionary) 
            {
                failureListDataStr.AppendLine(kvp.Key);
                foreach (var failureText in sensorsfailureDictionary[kvp.Key])
                {
                    failureListDataStr.AppendLine(failureText);
                }
            }
            // With a single StringBuilder argument the join has nothing to separate, so the
            // builder's text is appended as is.
            dataStr += string.Join(Environment.NewLine, failureListDataStr);

            return dataStr;
        }

        public override List<Tuple<string, string>> ExportResults()
        {
            UpdateLimits();
            // Returns null, not an empty list, for a missing or incomplete run; a completed run
            // with no failures yields an empty list.
            if (TestData?.ExecutedThermalSteps == null || !TestData.IsCompleted)
            {
                return null;
            }

            var failureList = new List<Tuple<string, string>>();
            foreach (ExecutedThermalStep executedStep in TestData.ExecutedThermalSteps)
            {
                List<Tuple<string, string>> thermalStepFailureList = null;
                ThermalPerformanceEvaluator.Evaluate(executedStep, null,
                    TestData.ExecutedThermalSteps, out string __, out List<string> _, out thermalStepFailureList);

                if (thermalStepFailureList != null && thermalStepFailureList.Count > 0)
                {
                    string tag = executedStep.ModelStep.Tag;
                    var tempFailureList = new List<Tuple<string, string>>();
                    foreach (var failure in thermalStepFailureList)
                    {
                        // Prefixes the step tag to the first item and keeps the second, e.g. tag
                        // Ramp and ("T1", "12.5") become ("Ramp : T1", "12.5").
                        tempFailureList.Add(new Tuple<string, string>($"{tag} : {failure.Item1}", failure.Item2));
                    }

                    failureList.AddRange(tempFailureList);
                }
            }

            return failureList;
        }

        public override EvalResult GetTestResult(ref string formatDataString)
        {
            UpdateLimits();
            // The caller's string is replaced with the report text; the verdict comes from a
            // separate evaluation pass.
            formatDataString = FormatDataForReport();

            return Evaluate();
        }

        private void UpdateLimits()
        {
            if (IsLimitUpdated)
            {
                return;
            }

            if (TestData?.ExecutedThermalSteps == null)
            {
                return;
            }

            // Only a BlowerFanTestLimits instance supplies ranges; any other limits type leaves
            // step criteria untouched and the flag false.
            if (!(CurrentTestLimits is BlowerFanTestLimits limits))
            {
                return;
            }

            foreach (ExecutedThermalStep executedStep in TestData.ExecutedThermalSteps)
            {
                if (executedStep.ModelStep?.PerformanceCriteria?.Limits != null)
                {
                    foreach (NamedRange nr in executedStep.ModelStep.PerformanceCriteria.Limits)
                    {
                        // Matches by UID; a criterion with no counterpart keeps its range, and
                        // with duplicate UIDs the first entry wins. A step limit 0..10 matched to
                        // a test limit 2..8 becomes 2..8.
                        NamedRange limit = limits.PerformanceCriteria.FirstOrDefault(x => x.UID == nr.UID);
                        if (limit != null)
                        {
                            // Writes into the step's own NamedRange objects, so the evaluator and
                            // later serialization see the new bounds.
                            nr.Start = limit.Start;
                            nr.End = limit.End;
                        }
                    }
                }
            }
            IsLimitUpdated = true;
        }


        #endregion
    }
}
