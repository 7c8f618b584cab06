/*
 * Holds one sample's fractionation results: the top fraction, bottom fraction and separation
 * factor, all derived from the stored raw total profile at the sample's splitline. The constructor
 * computes these metrics once and then builds the on-screen presentation data. That presentation
 * data is not serialized, so after a result is read back from JSON, PostOpenOperations must reload
 * the images and rebuild it. GetFractions is the single place where metrics are computed; the
 * per-splitline explorer table and the tab-delimited export both reuse it.
 */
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
    public class FractionationSampleResult : AnalysisSampleResultBase //Levitation results
    {
        /// <summary>
        /// Private but JSON-serialized, so the values computed at construction survive a save and
        /// reload without being recomputed.
        /// </summary>
        [JsonProperty]
        private double TopFraction { get; set; }
        [JsonProperty]
        private double BottomFraction { get; set; }
        [JsonProperty]
        private double SeparationFactor { get; set; }
        /// <summary>
        /// Kept in the JSON so that fractions at any splitline, and the display profiles, can be
        /// rebuilt after reopening; only the Y values are read directly in this class.
        /// </summary>
        [JsonProperty]
        private Point2D[] RawTotalProfile { get; set; }

        /// <summary>
        /// Not persisted; it is rebuilt by the main constructor and by PostOpenOperations, and
        /// stays unset after the parameterless constructor alone.
        /// </summary>
        [JsonIgnore]
        public List<SplitlinePresentationData> PresentationData { get; set; }

        public FractionationSampleResult() : base()
        {

        }

        public FractionationSampleResult(AnalysisType type,
                                         string cartridgeParameterType,
                                         string sampleName,
                                         int channel,
                                         double agentConcentration,
                                         double sampleSplitlineValue,
                                         Point2D[] rawProfile,
                                         List<LxImage> resultImages,
                                         string warningMessage)
            : base(type, cartridgeParameterType, sampleName, channel, agentConcentration, sampleSplitlineValue, resultImages, warningMessage)
        {
            // This parameter is used in GetFractions.
            RawTotalProfile = rawProfile;

            GetFractions(SplitlineValue, out double top, out double bottom, out double separation_factor);

            TopFraction = top;
            BottomFraction = bottom;
            SeparationFactor = separation_factor;
            // Runs last because it needs RawTotalProfile, and it calls GetFractions again for
            // every splitline in the explorer range.
            GeneratePresentationData();
        }

        /// <summary>
        /// Each image is cast to CameraImage and its pixel data reloaded from the folder joined
        /// with its stored file name; presentation data is rebuilt afterwards because it groups
        /// these images by scan index.
        /// </summary>
        public override void PostOpenOperations(string folder)
        {
            // Reload images
            foreach (CameraImage image in ResultImages)
            {
                image.RetrieveImageData(Path.Combine(folder, image.ImageFilename));
            }

            // Recreate presentation data.
            GeneratePresentationData();
        }

        /// <summary>
        /// Writes every result image into the folder under a name built from the sample name,
        /// channel, the "Levitation" tag and the jpg extension.
        /// </summary>
        public override void PreSaveOperations(string folder)
        {
            foreach (LxImage image in ResultImages)
            {
                image.SaveImageData(folder, AnalysisUtils.GetImageName(folder, SampleName, Channel, "Levitation", "jpg", image));
            }
        }

        public override List<string> GetMetricsLabels()
        {
            return new List<string>()
            {
                BranoTroStrings.TopFractionLabel,
                BranoTroStrings.BottomFractionLabel,
                BranoTroStrings.SeparationFactorLabel
            };
        }

        /// <summary>
        /// True only when the sample's concentration differs from the stored one; the comparison is
        /// an exact double equality.
        /// </summary>
        public override bool IsUpdateRequired(ExperimentSampleData sample)
        {
            bool result = false;

            if (sample.AgentConcentration != AgentConcentration)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Same exact-equality test as the overload above, against a raw concentration value.
        /// </summary>
        public override bool IsUpdateRequired(double agentConcentration)
        {
            bool result = false;

            if (agentConcentration != AgentConcentration)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Values are rounded to whole numbers with Math.Round's default to-even rule, so 42.6
        /// becomes "43%" and 42.5 becomes "42%"; the separation factor gets no percent sign.
        /// </summary>
        public override List<Tuple<string, string>> GetResults()
        {
            return new List<Tuple<string, string>>()
            {
                new Tuple<string, string>(BranoTroStrings.TopFractionLabel, Math.Round(TopFraction).ToString("0") + "%"),
                new Tuple<string, string>(BranoTroStrings.BottomFractionLabel, Math.Round(BottomFraction).ToString("0") + "%"),
                new Tuple<string, string>(BranoTroStrings.SeparationFactorLabel, Math.Round(SeparationFactor).ToString("0")?? "")
            };
        }

        /// <summary>
        /// Writes the summary rows first; only when report_details is true does it append the
        /// normalized 1D profile and the per-splitline metric table. It returns true in both cases.
        /// </summary>
        public override bool Export(System.Text.StringBuilder tabDelimitedOutput, object select1, object select2, bool report_details)
        {
            tabDelimitedOutput.AppendLine($"{BranoTroStrings.LaneLabel}\t{Channel}");
            tabDelimitedOutput.AppendLine(BranoTroStrings.SampleNameLabel + "\t" + SampleName);
            tabDelimitedOutput.AppendLine($"{BranoTroStrings.AgentConcentrationLabel}\t{AgentConcentration}");
            tabDelimitedOutput.AppendLine($"{BranoTroStrings.SplitlineLabel}\t{SplitlineValue}");

            foreach (var tuple in GetResults())
            {
                tabDelimitedOutput.AppendLine(tuple.Item1 + "\t" + tuple.Item2);
            }

            if (report_details == false)
            {
                return true;
            }

            // appending 1D profile for the sample.
            Point2D[] pts = NormalizedDensityInSplitlineCoord();

            // One row holds the label followed by each point's position to three decimals; the row
            // below it holds the matching values to four decimals.
            string line1d_label1 = BranoTroStrings.RDPositionLabel;
            foreach (var pt in pts)
            {
                line1d_label1 += "\t" + pt.X.ToString("0.000");
            }
            tabDelimitedOutput.AppendLine(line1d_label1);

            string line1d_label2 = BranoTroStrings.RDValueLabel;
            foreach (var pt in pts)
            {
                line1d_label2 += "\t" + pt.Y.ToString("0.0000");
            }
            tabDelimitedOutput.AppendLine(line1d_label2);

            // appending 2D profiles for the sample.
            var results_and_splitline = PresentationData[0].SplitlinesAndMetrics;
            // Only the first presentation entry is exported, so PresentationData must hold at
            // least one entry, which requires at least one scan index among the images.
            var results_lables = PresentationData[0].MetricsLabels;

            // Header row for the splitline table, with one column per explorer splitline written
            // as an integer.
            string line_top = BranoTroStrings.SplitlineLabel + " (" + BranoTroStrings.EvaluationLabel + ")";
            foreach (var item in results_and_splitline)
            {
                line_top += "\t" + item.SplitlineValue.ToString("0");
            }
            tabDelimitedOutput.AppendLine(line_top);

            // One row per metric, labelled from the first splitline's metrics, with that metric's
            // value under each splitline column; explorer values from -2 to 2 give five columns.
            for (int index = 0; index < results_and_splitline[0].Metrics.Count; index++)
            {
                string line_item = results_and_splitline[0].Metrics[index].Item1 + " (" + BranoTroStrings.EvaluationLabel + ")";
                foreach (var item in results_and_splitline)
                {
                    line_item += "\t" + item.Metrics[index].Item2;
                }
                tabDelimitedOutput.AppendLine(line_item);
            }

            return true;
        }

        /// <summary>
        /// Recomputes the three formatted metrics at any splitline without changing the stored
        /// fractions, using the same rounding as GetResults.
        /// </summary>
        public List<Tuple<string, string>> GetResultsBySplitline(double splitline)
        {
            GetFractions(splitline, out double top, out double bottom, out double separation_factor);

            return new List<Tuple<string, string>>()
            {
                new Tuple<string, string>(BranoTroStrings.TopFractionLabel, Math.Round(top).ToString("0") + "%"),
                new Tuple<string, string>(BranoTroStrings.BottomFractionLabel, Math.Round(bottom).ToString("0") + "%"),
                new Tuple<string, string>(BranoTroStrings.SeparationFactorLabel, Math.Round(separation_factor).ToString("0")?? "")
            };

        }

        /// <summary>
        /// Returns consecutive integers from the rounded SplitlineValue + range.Start up to the
        /// rounded SplitlineValue + range.End, clipped to the interval [-15, 15]. For example, a
        /// splitline of 3.4 and a range of -5..5 give -2..8, which is eleven values. A splitline of
        /// 12 with the same range gives 7..15.
        /// </summary>
        public List<int> GetSampleSplitlineExplorerValues()
        {
            var range_param =
                (AnalysisParameterRange)AnalysisParameter.FindParameter(FractionationAnalysis.AnalysisParameters,
                                                                        CartridgeParameterType,
                                                                        "SampleSplitLineViewRange");

            var range = range_param.Value;
            // Splitline explorer range can be out of analysis limits for sample flaged with warnings, which could lead to an out of range for r and d profile index when extracting fractions.
            // So we need to clip the splitline explorer range to a certain limit.
            int start_value = (int)Math.Round(Math.Max(SplitlineValue + range.Start, -15));
            int end_value = (int)Math.Round(Math.Min(SplitlineValue + range.End, 15));

            List<int> values = new();

            for (int index = start_value; index <= end_value; index++)
            {
                values.Add(index);
            }

            return values;
        }

        /// <summary>
        /// Looks up the separation-factor range configured for this cartridge type and delegates
        /// the computation to AnalysisUtils; callers in this class use only the out values and not
        /// the returned bool.
        /// </summary>
        public bool GetFractions(double splitlineValue,
                                 out double topFraction, out double bottomFraction, out double separationFactor)
        {
            var range_param =
                (AnalysisParameterRange)AnalysisParameter.FindParameter(FractionationAnalysis.AnalysisParameters,
                                                                        CartridgeParameterType,
                                                                        "SeparationFactorSplitLineRange");

            var range = range_param.Value;
            return AnalysisUtils.GetFractions(splitlineValue,
                                              RawTotalProfile,
                                              range,
                                              out topFraction, out bottomFraction, out separationFactor);
        }

        /// <summary>
        /// Downsamples the profile to one value per row of the first image, stepping by
        /// round(profileLength / imageHeight). For example, 1000 points and 480 rows give a step of
        /// 2, so rows read points 0 to 958. With 300 points the step is 1 and rows from 300 onwards
        /// are set to 0.
        /// </summary>
        public double[] GetDensityProfileForImageDisplay()
        {
            var image = (CameraImage)ResultImages[0];
            double[] profile = new double[image.ImageHeight];
            int skip = (int)Math.Round(RawTotalProfile.Length * 1.0 / image.ImageHeight);
            for (int yy = 0; yy < profile.Length; yy++)
            {
                if ((yy * skip) < RawTotalProfile.Length)
                {
                    profile[yy] = RawTotalProfile[yy * skip].Y;
                }
                else
                {
                    profile[yy] = 0;
                }
            }

            return profile;
        }

        /// <summary>
        /// Builds one entry per cartridge scan index, each holding only the images taken at that
        /// index. Every entry shares the same profile and the same metrics, which are computed with
        /// the first imaging mode found.
        /// </summary>
        private void GeneratePresentationData()
        {
            PresentationData = new List<SplitlinePresentationData>();

            var scanIndexs = AnalysisUtils.ExtractCartridgeScanIndex(ResultImages);
            var imaging_modes = AnalysisUtils.ExtractImagingModes(ResultImages);

            foreach (var scan_index in scanIndexs)
            {
                var data = new SplitlinePresentationData
                {
                    AgentConc = AgentConcentration,
                    CartridgeScanIndex = scan_index!.Value,
                    SplitlineValue = SplitlineValue,
                    Images = ResultImages.Where(x => x.ChannelInfo.CartridgeScanIndex == scan_index.Value).ToList(),
                    DensityProfiles = GetProfiles(),
                    MetricsLabels = GetMetricsLabels(),
                    SplitlinesAndMetrics = GetSplitlineAndMetrics(SplitlineValue, imaging_modes[0])
                };

                PresentationData.Add(data);
            }
        }

        /// <summary>
        /// Copies the Y values into a fresh array, returned as the single profile in the list.
        /// </summary>
        private List<double[]> GetProfiles()
        {
            List<double[]> list = new();

            var profile = new double[RawTotalProfile.Length];
            for (int j = 0; j < profile.Length; j++)
            {
                profile[j] = RawTotalProfile[j].Y;
            }
            list.Add(profile);

            return list;
        }

        /// <summary>
        /// Produces one metrics entry per explorer splitline and marks as default the entry equal
        /// to the rounded stored splitline; for example, 3.4 marks 3, and 2.5 marks 2 under to-even
        /// rounding.
        /// </summary>
        private List<SplitlineMetrics> GetSplitlineAndMetrics(double splitlineValue,
                                                              ImagingModeEx imagingMode)
        {
            List<SplitlineMetrics> list = new();

            foreach (int splitline in GetSampleSplitlineExplorerValues())
            {
                var result = new SplitlineMetrics
                {
                    SplitlineValue = splitline,
                    IsDefault = (splitline == (int)(Math.Round(SplitlineValue))),
                    ImagingModeName = imagingMode.Name,
                    Metrics = GetResultsBySplitline(splitline)
                };
                list.Add(result);
            }

            return list;
        }

        /// <summary>
        /// Clamps negative values to zero and scales each Y to a percentage of the positive total,
        /// so the values sum to 100; a non-positive total is replaced by 1 to avoid dividing by
        /// zero.
        /// </summary>
        private Point2D[] NormalizedDensityInSplitlineCoord()
        {
            int size = RawTotalProfile.Length;
            Point2D[] coord = new Point2D[size];

            double yTotal = 0.0;
            foreach (Point2D pt in RawTotalProfile)
            {
                yTotal += Math.Max(0, pt.Y);
            }

            if (yTotal <= 0)
            {
                yTotal = 1;
            }

            // Walks the raw profile backwards, so the last raw point comes first. X then runs
            // linearly from -50 to 50; with 5 points the X values are -50, -25, 0, 25 and 50.
            for (int index = size - 1, point_idx = 0; index >= 0; index--, point_idx++)
            {
                coord[point_idx] = new();
                coord[point_idx].X = 50 - index * 100 / (size - 1.0);
                coord[point_idx].Y = 100 * Math.Max(0, RawTotalProfile[index].Y) / yTotal;
            }

            return coord;
        }
    }
}
