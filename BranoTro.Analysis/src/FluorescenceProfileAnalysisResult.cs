/*
 * Holds the fluorescence-profile results for one sample and channel, and turns them into table
 * rows, tab-delimited export text and per-scan presentation data. Each ProfileResult works out its
 * top and bottom fractions and peaks once, when built, from its raw profile, the sample split line
 * and cartridge-type parameters, and stores them for JSON saving. The sample result keeps the list
 * of ProfileResults and its images. The presentation data is not serialized, so it is built in the
 * constructor and rebuilt in PostOpenOperations after the images are reloaded. Rows are matched to
 * imaging modes by name, so each mode found in the images needs a ProfileResult with that name;
 * otherwise Find returns null and the lookup that follows throws.
 */
using BranoTro.Common;
using BranoTro.Common.Strings.Properties;
using BranoTro.Experiment;
using BranoTro.SignalProcessing;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BranoTro.Analysis
{
    public class FluorescenceProfileSampleResult : AnalysisSampleResultBase
    {
        /// <summary>
        /// Never saved: it is rebuilt from ProfileResults and ResultImages, with one entry per
        /// cartridge scan index.
        /// </summary>
        [JsonIgnore]
        public List<SplitlinePresentationData> PresentationData { get; set; }
        /// <summary>
        /// Private but marked for JSON, so the per-mode results are saved and restored with the
        /// sample.
        /// </summary>
        [JsonProperty]
        List<ProfileResult> ProfileResults { get; set; }

        /// <summary>
        /// Leaves every member unset; PresentationData stays null until PostOpenOperations runs.
        /// </summary>
        public FluorescenceProfileSampleResult()
        {
        }

        public FluorescenceProfileSampleResult(AnalysisType type, string cartridgeParameterType, string sampleName, int channel, double agentConcentration, double sampleSplitlineValue, List<ProfileResult> profileResults, List<LxImage> resultImages, string warningMessage) :
            base(type, cartridgeParameterType, sampleName, channel, agentConcentration, sampleSplitlineValue, resultImages, warningMessage)
        {
            // Must be assigned before GeneratePresentationData, which looks up each imaging mode
            // in ProfileResults.
            ProfileResults = profileResults;

            // generate split line presentation that will be used in various pages such as run summary, run review etc.
            GeneratePresentationData();
        }

        /// <summary>
        /// Loads each image's data from the folder by its stored file name, then rebuilds
        /// PresentationData, which depends on the images and is not part of the saved JSON.
        /// </summary>
        public override void PostOpenOperations(string folder)
        {
            foreach (var image in ResultImages)
            {
                image.RetrieveImageData(Path.Combine(folder, image.ImageFilename));
            }

            GeneratePresentationData();
        }

        /// <summary>
        /// Writes each result image into the folder under a name built from the folder, sample
        /// name, channel, the "Profile" tag and a jpg extension.
        /// </summary>
        public override void PreSaveOperations(string folder)
        {
            foreach (var image in ResultImages)
            {
                image.SaveImageData(folder, AnalysisUtils.GetImageName(folder, SampleName, Channel, "Profile", "jpg", image));
            }
        }

        /// <summary>
        /// Labels come in the same order as the nine tuples GetMetrics returns, so a table can pair
        /// labels with values by position.
        /// </summary>
        public override List<string> GetMetricsLabels()
        {
            return new List<string> { BranoTroStrings.StainNameLabel,
                BranoTroStrings.SplitlineLabel,
                BranoTroStrings.TopPercentLabel,
                BranoTroStrings.BottomPercentLabel,
                BranoTroStrings.TopPeakLocationLabel,
                BranoTroStrings.TopPeakSpreadLabel,
                BranoTroStrings.BottomPeakLocationLabel,
                BranoTroStrings.BottomPeakSpreadLabel,
                BranoTroStrings.XtalkCorrectionLabel
            };
        }

        /// <summary>
        /// Only the agent concentration is compared, by exact double equality; no other field
        /// triggers an update.
        /// </summary>
        public override bool IsUpdateRequired(ExperimentSampleData sample)
        {
            var update_required = false;
            if (sample.AgentConcentration != AgentConcentration)
                update_required = true;

            return update_required;
        }

        /// <summary>
        /// Same check as the overload above, applied to a bare concentration value.
        /// </summary>
        public override bool IsUpdateRequired(double agentConcentration)
        {
            var update_required = false;
            if (agentConcentration != AgentConcentration)
                update_required = true;

            return update_required;
        }

        /// <summary>
        /// Writes one block per ProfileResult: lane, sample name, concentration, split line and
        /// imaging mode rows, then the stored metrics as label-tab-value rows. With report_details,
        /// two more rows follow, holding positions to three decimals and values to four, and then a
        /// blank line. select1 and select2 are not read, and the method returns true in every case.
        /// </summary>
        public override bool Export(StringBuilder tabDelimitedOutput, object select1, object select2, 
            bool report_details)
        {
            // since each image is showing the results for that image only, the entire set of results are not
            // repeated on each image
            foreach (ProfileResult profile_result in ProfileResults)
            {
                tabDelimitedOutput.AppendLine(string.Format("{0}\t{1}", BranoTroStrings.LaneLabel, Channel));             
                tabDelimitedOutput.AppendLine(BranoTroStrings.SampleNameLabel + "\t" + SampleName);
                tabDelimitedOutput.AppendLine(string.Format("{0}\t{1}", BranoTroStrings.AgentConcentrationLabel, AgentConcentration));               
                tabDelimitedOutput.AppendLine(string.Format("{0}\t{1}", BranoTroStrings.SplitlineLabel, SplitlineValue));
                tabDelimitedOutput.AppendLine(string.Format("{0}\t{1}", BranoTroStrings.ImageModeLabel, profile_result.ImagingModeName));

                // Uses the values stored in the ProfileResult when it was built, not a fresh
                // computation, and has no split line row, since that row is already written above.
                var results = GetResults(profile_result);
                foreach (var result in results)
                {
                    tabDelimitedOutput.AppendLine(result.Item1 + "\t" + result.Item2);
                }

                // Without details, the block ends with no blank line.
                if (!report_details)
                    continue;

                // Flipped, so the first exported position is -50 and the last +50; each value is
                // that point's share, in percent, of the sum of the positive raw values.
                var density_profile = NormalizedDensityInSplitlineCoord( profile_result.RawTotalProfile);
                var positions = BranoTroStrings.RDPositionLabel;
                foreach (var p in density_profile)
                {
                    positions += "\t" + p.X.ToString("0.000");
                }
                tabDelimitedOutput.AppendLine(positions);

                var values = BranoTroStrings.RDValueLabel;
                foreach (var p in density_profile)                
                    values += "\t" + p.Y.ToString("0.0000");
                
                tabDelimitedOutput.AppendLine(values);
                tabDelimitedOutput.AppendLine();
            }

            return true;
        }
        
        /// <summary>
        /// Works the fractions and peaks out again from the profile. The split-line range comes
        /// from FractionationAnalysis parameters, as in ProfileResult.GetFractions, so the
        /// figures shown here agree with the stored ones
        /// used in Export.
        /// </summary>
        public List<Tuple<string, string>> GetMetrics(Point2D[] rawDensityProfile, double splitline, string dyeName, Tuple<double, double> xtalkCorrection)
        {
            // The split-line range comes from the fractionation analysis parameters, while the
            // peak factor below comes from this analysis's own parameters.
            AnalysisParameterRange separationFactorSplitLineRange = (AnalysisParameterRange)AnalysisParameter.FindParameter(FractionationAnalysis.AnalysisParameters,
                CartridgeParameterType, "SeparationFactorSplitLineRange");

            AnalysisParameterDouble prominentPeakFactor = (AnalysisParameterDouble)AnalysisParameter.FindParameter(
                FluorescenceProfileAnalysis.AnalysisParameters, CartridgeParameterType, "ProminentPeakFactor");

            // Fractions are rounded to whole percent below; for example, 42.6 becomes "43%".
            AnalysisUtils.GetFractions(splitline, rawDensityProfile, separationFactorSplitLineRange.Value,
                out var topFraction, out var bottomFraction, out var separationFactor);


            // The rows below show "-" for a null peak location or a NaN spread and round the
            // others to two decimals; for example, 3.14159 gives 3.14.
            AnalysisUtils.GetPeaksAndPeaksFWHM(splitline, rawDensityProfile, prominentPeakFactor.Value,
                out var topPeakLocation, out var bottomPeakLocation, out var topPeakFWHM, out var bottomPeakFWHM);

            List<Tuple<string, string>> results = new List<Tuple<string, string>>
            {
                new Tuple<string, string>(BranoTroStrings.StainNameLabel, dyeName ?? ""),
                // No need to readjust splitline
                new Tuple<string, string>(BranoTroStrings.SplitlineLabel, SplitlineValue.ToString("0") ?? ""),

                new Tuple<string, string>(BranoTroStrings.TopPercentLabel, Math.Round(topFraction).ToString("0") + "%"),
                new Tuple<string, string>(BranoTroStrings.BottomPercentLabel, Math.Round(bottomFraction).ToString("0") + "%"),

                new Tuple<string, string>(BranoTroStrings.TopPeakLocationLabel, topPeakLocation!=null? Math.Round(topPeakLocation.X, 2).ToString() : "-"),
                new Tuple<string, string>(BranoTroStrings.TopPeakSpreadLabel, double.IsNaN(topPeakFWHM) ? "-" : Math.Round(topPeakFWHM, 2).ToString()),
                new Tuple<string, string>(BranoTroStrings.BottomPeakLocationLabel, bottomPeakLocation != null ? Math.Round(bottomPeakLocation.X, 2).ToString() : "-"),
                new Tuple<string, string>(BranoTroStrings.BottomPeakSpreadLabel, double.IsNaN(bottomPeakFWHM) ? "-" : Math.Round(bottomPeakFWHM, 2).ToString()),

                new Tuple<string, string>(BranoTroStrings.XtalkCorrectionLabel, xtalkCorrection != null ? BranoTroStrings.XtalkCorrectionResult : "-"),
            };

            return results;
        }
        
        /// <summary>
        /// Builds one entry per cartridge scan index found in ResultImages. Each entry keeps only
        /// that scan's images, but profiles and metrics come from all imaging modes across all
        /// images, so every entry carries the same profiles and metrics.
        /// </summary>
        void GeneratePresentationData()
        {
            PresentationData = new List<SplitlinePresentationData>();
            var scan_indices = AnalysisUtils.ExtractCartridgeScanIndex(ResultImages);
            var imagingModes = AnalysisUtils.ExtractImagingModes(ResultImages);

            foreach (var scan_index in scan_indices)
            {
                SplitlinePresentationData presentationData = new SplitlinePresentationData();
                presentationData.AgentConc = AgentConcentration;
                presentationData.CartridgeScanIndex = scan_index.Value;
                presentationData.SplitlineValue = SplitlineValue;

                // Groups images by the scan index values that ExtractCartridgeScanIndex returned.
                var results_images = ResultImages.Where(x => x.ChannelInfo.CartridgeScanIndex == scan_index.Value).ToList();
                presentationData.Images = results_images;

                presentationData.DensityProfiles = GetProfiles();
                presentationData.MetricsLabels = GetMetricsLabels();
                presentationData.SplitlinesAndMetrics = GetSplitlineAndMetrics( SplitlineValue,  imagingModes);
                PresentationData.Add(presentationData);
            }
        }

        /// <summary>
        /// Returns one array per imaging mode, in the order ExtractImagingModes gives. Each array
        /// holds the normalized values in the profile's stored, unflipped order, and the X
        /// positions are dropped.
        /// </summary>
        List<double[]> GetProfiles()
        {
            // each density graph is associated to an image mode and contains a snapshot of the results
            // metrics displayed in the table.
            List<double[]> profiles = new List<double[]>();
            List<ImagingModeEx> imagingModes = AnalysisUtils.ExtractImagingModes(ResultImages);

            foreach (var imagingMode in imagingModes)
            {
                var density_profile = ProfileResults.Find(x => x.ImagingModeName == imagingMode.Name).RawTotalProfile;

                var p = NormalizedDensityInSplitlineCoord( density_profile, false);                

                // Sized from the raw profile, which has the same length as the normalized one.
                var profile_values = new double[density_profile.Length];

                for (var n = 0; n < profile_values.Length; n++)
                    profile_values[n] = p[n].Y;

                profiles.Add(profile_values);
            }

            return profiles;
        }

        /// <summary>
        /// Gives one SplitlineMetrics per imaging mode, all with the same split line. The metrics
        /// are recomputed from the raw profile instead of being read from the stored ProfileResult
        /// fields.
        /// </summary>
        List<SplitlineMetrics> GetSplitlineAndMetrics(double splitlineValue,  List<ImagingModeEx> imagingModes)
        {
            List<SplitlineMetrics> final_results = new List<SplitlineMetrics>();

            for (int n = 0; n < imagingModes.Count; n++)
            {
                var profileResult = ProfileResults.Find(x => x.ImagingModeName == imagingModes[n].Name);
                var densityProfile = profileResult.RawTotalProfile;
                string dyeName = ProfileResults.Find(x => x.ImagingModeName == imagingModes[n].Name).DyeName;
                var xtalkCorrection = ProfileResults.Find(x => x.ImagingModeName == imagingModes[n].Name).XtalkCorrection;

                SplitlineMetrics result = new SplitlineMetrics();
                result.SplitlineValue = splitlineValue;
                // Marks whole-number split lines as default: 40.0 gives true, 40.5 gives false.
                result.IsDefault = splitlineValue == (int)Math.Round(splitlineValue);
                result.ImagingModeName = imagingModes[n].Name;
                result.Metrics = GetMetrics(densityProfile, splitlineValue, dyeName, xtalkCorrection);
                final_results.Add(result);
            }

            return final_results;
        }

        /// <summary>
        /// Maps point index i of n to X = 50 - 100*i/(n-1), so index 0 sits at +50 and the last
        /// index at -50; with 5 points, X runs 50, 25, 0, -25, -50. Flipping reverses only the
        /// output order, so the positions then rise from -50 to +50.
        /// </summary>
        Point2D[] NormalizedDensityInSplitlineCoord(Point2D[] rawTotalProfile, bool flip_curve=true)
        {
            // annotate curve in split line coordinate system: 
            // (formal lane profile stores bottom to top, convert to top to bottom)
            var npoints = rawTotalProfile.Length;
            Point2D[] density_profile = new Point2D[npoints];
            
            // normalize values to [0, 100]
            double max_height = 0.0;
            // Scales by the sum of the positive values rather than the peak height, so the outputs
            // are percentages of the total and add up to 100 when any value is positive; for
            // example, raw values 1, 3 and -2 give 25, 75 and 0.
            foreach (var p in rawTotalProfile)            
                max_height += Math.Max(0.0, p.Y);
            

            // An all-zero or all-negative profile would divide by zero; using 1 instead leaves
            // every output at 0.
            if (max_height <= 0.0)
                max_height = 1.0;

            if (flip_curve)
            {
                int j = 0;
                for (int i = rawTotalProfile.Length - 1; i >= 0; i--)
                {
                    density_profile[j] = new Point2D();
                    density_profile[j].X = 50 - (i * 100) / (npoints - 1.0);
                    density_profile[j].Y = 100.0 * Math.Max(0, rawTotalProfile[i].Y) / max_height;
                    j++;
                }
            }
            else
            {
                for (int i = 0; i <= npoints - 1; i++)
                {
                    density_profile[i] = new Point2D();
                    density_profile[i].X = 50 - (i * 100) / (npoints - 1.0);
                    density_profile[i].Y = 100.0 * Math.Max(0, rawTotalProfile[i].Y) / max_height;
                }

            }

            return density_profile;
        }

        /// <summary>
        /// Formats the values stored in the ProfileResult with the same rounding and "-"
        /// placeholders as GetMetrics, but without the split line row.
        /// </summary>
        static List<Tuple<string, string>> GetResults(ProfileResult pr)
        {
            var results = new List<Tuple<string, string>> {
                new Tuple<string, string>(BranoTroStrings.StainNameLabel, pr.DyeName ?? ""),

                // No need to readjust splitline

                new Tuple<string, string>(BranoTroStrings.TopPercentLabel, Math.Round(pr.TopFraction).ToString("0") + "%"),
                new Tuple<string, string>(BranoTroStrings.BottomPercentLabel, Math.Round(pr.BottomFraction).ToString("0") + "%"),

                new Tuple<string, string>(BranoTroStrings.TopPeakLocationLabel, pr.TopPeakLocation !=null? Math.Round(pr.TopPeakLocation.X, 2).ToString() : "-"),
                new Tuple<string, string>(BranoTroStrings.TopPeakSpreadLabel, double.IsNaN(pr.TopPeakSpread) ? "-" : Math.Round(pr.TopPeakSpread, 2).ToString()),
                new Tuple<string, string>(BranoTroStrings.BottomPeakLocationLabel, pr.BottomPeakLocation != null ? Math.Round(pr.BottomPeakLocation.X, 2).ToString() : "-"),
                new Tuple<string, string>(BranoTroStrings.BottomPeakSpreadLabel, double.IsNaN(pr.BottomPeakSpread) ? "-" : Math.Round(pr.BottomPeakSpread, 2).ToString()),

                new Tuple<string, string>(BranoTroStrings.XtalkCorrectionLabel, pr.XtalkCorrection != null ? BranoTroStrings.XtalkCorrectionResult : "-"),
            };

            return results;
        }
    }

    /// <summary>
    /// Per-imaging-mode result: the raw profile plus the fractions and peaks worked out from it
    /// once, at construction. Setters are private and marked for JSON, so loaded values are the
    /// saved ones and are not recomputed.
    /// </summary>
    public class ProfileResult
    {
        [JsonProperty]
        public double TopFraction { get; private set; }
        [JsonProperty]
        public double BottomFraction { get; private set; }
        [JsonProperty]
        public Point2D TopPeakLocation { get; private set; }
        [JsonProperty]
        public Point2D BottomPeakLocation { get; private set; }
        [JsonProperty]
        public double TopPeakSpread { get; private set; }
        [JsonProperty]
        public double BottomPeakSpread { get; private set; }
        [JsonProperty]
        public ImagingModeName? ImagingModeName { get; private set; }
        [JsonProperty]
        public string DyeName { get; private set; }  
        [JsonProperty]
        public Point2D[] RawTotalProfile { get; private set; }
        [JsonProperty]
        public Tuple<double, double> XtalkCorrection { get; private set; }

        public ProfileResult()
        {
        }

        public ProfileResult(Point2D[] rawTotalProfile, ImagingModeName? imagingModeName, string dyeName, string cartridgeParameterType, double sampleSplitLineValue,
            Tuple<double, double> xtalkCorrection)
        {
            // Must be assigned first, since both helper calls below read RawTotalProfile.
            RawTotalProfile = rawTotalProfile;
            ImagingModeName = imagingModeName;
            DyeName = dyeName;

            GetFractions(sampleSplitLineValue, cartridgeParameterType,
                out var topFraction, out var bottomFraction);
            GetPeaksAndPeaksFWHM(sampleSplitLineValue, cartridgeParameterType,
                out var topPeakLocation, out var bottomPeakLocation, out var topPeakFWHM, out var bottomPeakFWHM);

            TopFraction = topFraction;
            BottomFraction = bottomFraction;
            TopPeakLocation = topPeakLocation;
            BottomPeakLocation = bottomPeakLocation;
            TopPeakSpread = topPeakFWHM;
            BottomPeakSpread = bottomPeakFWHM;
            XtalkCorrection = xtalkCorrection;
        }

        /// <summary>
        /// Looks up the split-line range for the cartridge type among the fractionation analysis
        /// parameters, drops the separation factor and returns what AnalysisUtils.GetFractions
        /// reports.
        /// </summary>
        public bool GetFractions(double splitlineValue,
           string cartridgeParameterType, out double topFraction, out double bottomFraction)
        {
            AnalysisParameterRange separationFactorSplitLineRange = (AnalysisParameterRange)AnalysisParameter.FindParameter(FractionationAnalysis.AnalysisParameters, 
                cartridgeParameterType, "SeparationFactorSplitLineRange");

            return AnalysisUtils.GetFractions(splitlineValue, RawTotalProfile, separationFactorSplitLineRange.Value, 
                out topFraction, out bottomFraction, out var _);
        }

        /// <summary>
        /// Follows the same pattern as GetFractions, using the prominent-peak factor from the
        /// fluorescence profile analysis parameters.
        /// </summary>
        public bool GetPeaksAndPeaksFWHM(double splitlineValue,
            string cartridgeParameterType, out Point2D topPeakLocation, out Point2D bottomPeakLocation, out double topPeakFWHM, out double bottomPeakFWHM)
        {
            AnalysisParameterDouble prominentPeakFactor = (AnalysisParameterDouble)AnalysisParameter.FindParameter(
                FluorescenceProfileAnalysis.AnalysisParameters,  cartridgeParameterType, "ProminentPeakFactor");

            return AnalysisUtils.GetPeaksAndPeaksFWHM(splitlineValue, RawTotalProfile, prominentPeakFactor.Value,
                out topPeakLocation, out bottomPeakLocation, out topPeakFWHM, out bottomPeakFWHM);
        }
    }
}
