using BranoTro.Common;
using BranoTro.Common.Strings.Properties;
using BranoTro.Experiment;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BranoTro.Analysis
{
    /// <summary>
    /// This class contains all the analysis results for an experiment.
    /// </summary>
    public class ExperimentAnalysisResults
    {
        [JsonProperty]
        public List<AnalysisResult> Results { get; private set; }

        [JsonProperty]
        public string FileFolderName { get; private set; }

        /// <summary>
        /// Experiment the data belongs to
        /// </summary>
        [JsonIgnore]
        public ExperimentData ExperimentData { get; private set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ExperimentAnalysisResults()
        {
            Results = new List<AnalysisResult>();
            ExperimentData = null;
            FileFolderName = null;
        }

        /// <summary>
        /// Constructor to be used when creating a
        /// new ExperimentAnalysisResults object.
        /// </summary>
        /// <param name="ed">The experiment the results belong to.</param>
        public ExperimentAnalysisResults(ExperimentData ed)
        {
            Results = new List<AnalysisResult>();
            ExperimentData = ed;
            FileFolderName = ed.ExperimentFullPathFolderName;
        }

        /// <summary>
        /// Save all the results
        /// </summary>
        public void Save()
        {
            foreach (AnalysisResult r in Results)
            {
                var path = Path.Combine(FileFolderName, AnalysisFiles.GetResultFolder(r.AnalysisType));
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                var filename = Path.Combine(path, AnalysisFiles.GetResultFileName(r.AnalysisType));
                // Pre-save work runs before the JSON is written, so anything it writes to the
                // folder exists before the result file does.
                r.PreSaveOperations(path);
                Serialization.ToJsonFile(filename, r);
                // Filename is set only after a successful write; if serialization throws, it keeps
                // its previous value.
                r.Filename = string.Copy(filename);
            }
        }

        /// <summary>
        /// Determines whether an analysis of a certain type has been done.
        /// </summary>
        /// <param name="analysisType">Type to look for</param>
        /// <returns>Returns true if the type is found.</returns>
        public bool HasResultFor(AnalysisType analysisType)
        {
            // Results can be replaced during deserialization because it has a private setter, so a
            // null list counts as no result.
            if (Results == null)
            {
                return false;
            }

            return Results.Any(x => x.AnalysisType == analysisType);
        }

        /// <summary>
        /// This method takes an analysis result and save to the file system
        /// </summary>
        /// <param name="analysisResult">
        /// The analysis result to be saved
        /// </param>
        /// <param name="ed">
        /// The ExperimentData corresponding to the result
        /// </param>
        public static void SaveResult(AnalysisResult analysisResult, ExperimentData ed)
        {
            // The result is saved in the experiment's own folder, under the folder for its
            // analysis type.
            ExperimentAnalysisResults results = new(ed);
            results.Results.Add(analysisResult);
            results.Save();
        }

        /// <summary>
        /// This method read result files from the file system according to
        /// the info in the ExperimentData parameter
        /// </summary>
        /// <param name="ed">
        /// The ExperimentData used to find the corresponding analysis results.
        /// </param>
        public static ExperimentAnalysisResults Open(ExperimentData ed,
                                                     double start_progress,
                                                     double end_progress,
                                                     Action<double> callbackProgress,
                                                     out string analysisTypeInError)
        {
            analysisTypeInError = null;
            var results = new ExperimentAnalysisResults(ed);
            AnalysisType analysisType = AnalysisType.None;
            try
            {
                var analysis_types = AnalysisBase.AvailableAnalysisTypes();

                // Each available analysis type gets an equal share of the progress span; Math.Max
                // keeps the division defined when there are no types. With a span of 0 to 90 and
                // three types, each type gets 30.
                double progress = (end_progress - start_progress) / Math.Max(1, analysis_types.Count);
                var start_progress_for_result_item = start_progress;
                var end_progress_for_result_item = start_progress + progress;

                foreach (var type in analysis_types)
                {
                    analysisType = type;
                    var path = Path.Combine(results.FileFolderName, AnalysisFiles.GetResultFolder(type));
                    var filename = Path.Combine(path,
                        AnalysisFiles.GetResultFileName(type));
                    if (File.Exists(filename))
                    {
                        // Deserialization targets the base type, so the concrete result class must
                        // be recoverable from the JSON itself.
                        var analysisResult = Serialization.FromJsonFile<AnalysisResult>(Path.Combine(filename));
                        if (analysisResult != null)
                        {
                            analysisResult.Filename = string.Copy(filename);
                            analysisResult.PostOpenOperations(path, start_progress_for_result_item, end_progress_for_result_item, callbackProgress);
                            results.Results.Add(analysisResult);
                        }
                        else
                        {
                            // A file that deserializes to null is skipped and its type is
                            // reported, while loading continues with the remaining types.
                            analysisTypeInError = string.Format("{0}", analysisType);
                        }
                    }

                    // The progress window advances even when no file exists for this type, so each
                    // type keeps its fixed slot and later results report the same bounds.
                    start_progress_for_result_item += progress;
                    end_progress_for_result_item += progress;
                }
            }
            catch (Exception)
            {
                // Any exception stops the loop; the type being processed is reported and the
                // results already loaded are still returned.
                analysisTypeInError = string.Format("{0}", analysisType);
            }

            return results;
        }
    }
}
