/*
 * Holds one analysis run's per-sample results together with where they came from: experiment name
 * and GUID, software name and version, and creation time. JsonProperty lets Newtonsoft.Json fill
 * the privately set properties when loading, while ExperimentData and Filename are left out of the
 * JSON. Folder-level steps are passed on to each sample result in list order. PostOpenOperations
 * runs after loading and PreSaveOperations runs before saving, and both record ResultFolder, which
 * DeleteAnalysisResults later removes. Export writes a tab-separated text summary, optionally
 * limited to one channel, and IsUpdateRequired pairs each sample result with the experiment sample
 * on the same channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BranoTro.Common;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using BranoTro.Experiment;
using Newtonsoft.Json;

namespace BranoTro.Analysis
{
    public class AnalysisResult
    {
        [JsonProperty]
        public AnalysisType AnalysisType { get; private set; }
        [JsonProperty]
        public string ExperimentName { get; private set; }
        [JsonProperty]
        public Guid? ExperimentGUID { get; private set; }
        [JsonProperty]
        public string ResultFolder { get; private set; }
        [JsonProperty]
        public string CreatedBySoftware { get; private set; }
        [JsonProperty]
        public string SoftwareVersion { get; private set; }
        [JsonProperty]
        public DateTimeOffset? CreatedOn { get; private set; }
        [JsonIgnore]
        public ExperimentData ExperimentData { get; set; }
        [JsonIgnore]
        public string Filename{ get; set; }

        public List<AnalysisSampleResultBase> SampleResults;
        /// <summary>
        /// A null ed is accepted: ExperimentName and ExperimentGUID then stay null. The provenance
        /// fields are stamped here, so an instance read back from JSON keeps the values from when
        /// it was first built.
        /// </summary>
        public AnalysisResult(AnalysisType type, ExperimentData ed)
        {
            AnalysisType = type;
            ExperimentData = ed;
            ExperimentName = ed?.ExperimentName;
            ExperimentGUID = ed?.ExperimentGuid;
            SampleResults = new List<AnalysisSampleResultBase>();

            CreatedBySoftware = BranoTroEnvironment.ApplicationName;
            SoftwareVersion = BranoTroEnvironment.ApplicationVersionAndBuild;
            CreatedOn = DateTimeOffset.Now;
        }

        public bool Export(IEnumerable<Tuple<string, string>> runSummaryItems, object channel_object, object select1, object select2, string filename)
        {
            // -1 means no channel filter. A non-null channel_object must hold a boxed int, or the
            // unboxing cast throws InvalidCastException.
            int channel = -1;
            if (channel_object != null)
                channel = (int)channel_object;

            var sb = new StringBuilder();

            //write out the experiment information and breakdown
            sb.AppendLine(BranoTroStrings.RunInfoLabel);

            //export the exp name
            foreach (var item in runSummaryItems)
            {
                sb.AppendLine(item.Item1 + "\t" + item.Item2);                
            }

            sb.AppendLine();
            sb.AppendLine($"{AnalysisType} {BranoTroStrings.ExportAnalysisDataLabel}");

            foreach (var result in SampleResults)
            {
                // Any channel below 1 exports every result. The last argument tells each result
                // whether a single channel was selected. File write errors propagate, so the
                // method returns true or throws.
                if (channel < 1 || result.Channel == channel)
                {
                    result.Export(sb, select1, select2, channel >= 1);
                }
            }

            File.WriteAllText(filename, sb.ToString());
            return true;
        }

        public void PostOpenOperations(string folder, double start_progress, double end_progress, Action<double> callbackProgress)
        {
            ResultFolder = folder;

            double progress = 0.0;
            foreach (var result in SampleResults)
            {
                result.PostOpenOperations(folder);

                if (callbackProgress != null)
                {
                    // Maps sample progress linearly onto the caller's sub-range. For example, with
                    // start 0.2, end 0.6 and 4 results, the reports are 0.3, 0.4, 0.5 and 0.6.
                    // With no results there is no callback and no division.
                    var p = start_progress + (end_progress - start_progress) * (++progress) / SampleResults.Count;
                    callbackProgress(p);
                }
            }
        }

        public void PreSaveOperations(string folder)
        {
            ResultFolder = folder;
            foreach (var result in SampleResults)
            {
                result.PreSaveOperations(folder);
            }
        }

        public bool IsUpdateRequired(ExperimentData ed)
        {
            // Having no results at all counts as needing an update.
            if (SampleResults == null || SampleResults.Count == 0) return true;

            bool requiresUpdate = false;

            foreach (var asr in SampleResults)
            {
                // sed is null when the experiment has no sample on this channel, and it is passed
                // on unchanged. ed itself must not be null. Because |= is used, every result is
                // asked, not just up to the first that needs an update.
                var sed = ed.Samples.FirstOrDefault(x => x.Channel == asr.Channel);
                requiresUpdate |= asr.IsUpdateRequired(sed);
            }

            return requiresUpdate;
        }

        public void DeleteAnalysisResults()
        {
            // Removes the folder recursively with everything in it. A null or missing ResultFolder
            // makes Directory.Exists false, so nothing happens.
            if (Directory.Exists(ResultFolder))
            {
                Directory.Delete(ResultFolder, true);
            }
        }
    }
}
