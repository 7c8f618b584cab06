/*
 * Builds a levitation analysis result for one sample in one channel. Each sample-flow image is
 * auto-contrasted into ResultImages and turned into a density image: if a background of the same
 * imaging mode exists, the image is subtracted from it and the exclusion rows are rebuilt from
 * that background. GeneratePresentationData then derives, per cartridge scan index, the measured
 * splitline data plus simulated data for a range of other agent concentrations; for the simulated
 * data, density rows are remapped with Levitation interpolation and the splitline is moved to
 * match. Background and density lists are serialized while the presentation lists are not, so
 * PreSaveOperations writes the pixel files and PostOpenOperations reloads them and rebuilds
 * everything.
 */
using BranoTro.Common;
using BranoTro.Common.DataModel.Levitation;
using BranoTro.Common.Strings.Properties;
using BranoTro.Experiment;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BranoTro.Analysis
{
    public class LevitationSampleResult : AnalysisSampleResultBase
    {
        /// <summary>
        /// Serialized even though private, and assigned straight from the constructor argument.
        /// Lookups into it use null-conditional access, so null entries are tolerated there.
        /// </summary>
        [JsonProperty]
        private List<LxImage> BackgroundImages { get; set; }
        /// <summary>
        /// One entry per sample-flow image, grouped by imaging mode. Every entry is an LxIntImage,
        /// which GetTransformedDensityAndProfiles relies on when it casts.
        /// </summary>
        [JsonProperty]
        private List<LxImage> DensityImages { get; set; }
        /// <summary>
        /// One entry per cartridge scan index. It is not serialized, so it exists only after the
        /// constructor or PostOpenOperations has called GeneratePresentationData.
        /// </summary>
        [JsonIgnore]
        public List<SplitlinePresentationData> SampleFlowData { get; set; }
        /// <summary>
        /// Holds scan-index count times simulated-concentration count entries; Export finds an
        /// entry by both scan index and concentration.
        /// </summary>
        [JsonIgnore]
        public List<SplitlinePresentationData> TransformedSampleFlowData { get; set; }

        /// <summary>
        /// Creates an empty instance; the image lists are expected to come from JSON
        /// deserialization, and the presentation lists from PostOpenOperations.
        /// </summary>
        public LevitationSampleResult() { }

        /// <summary>
        /// The order of steps matters: ResultImages must be filled before GeneratePresentationData,
        /// because scan indexes and image geometry are read from it.
        /// </summary>
        public LevitationSampleResult(AnalysisType type, string cartridgeParameterType, string sampleName, int channel, double agentConcentration,
            double sampleSplitlineValue, List<LxImage> sampleFlowImages, List<LxImage> backgroundImages, string warningMessage)
            : base(type, cartridgeParameterType, sampleName, channel, agentConcentration, sampleSplitlineValue, null, warningMessage)
        {
            // ResultImages keeps only the contrast-adjusted copies; density below is computed from
            // the untouched sample-flow images.
            ResultImages = new List<LxImage>();
            Range contrast_range = default;
            foreach (LxImage image in sampleFlowImages)
            {
                ImagingModeName? mode = image.CaptureMode.Name;
                // The contrast limits depend on the imaging mode. The out range is overwritten on
                // every pass and is not read afterwards.
                Range autocontrast_range = LxImage.GetAutoContrastMinMax(mode.Value);
                ResultImages.Add(image.AutoContrast(out contrast_range, autocontrast_range.Start, autocontrast_range.End));
            }
            DensityImages = new List<LxImage>();
            BackgroundImages = backgroundImages;
            // Images are handled one imaging mode at a time, so that each image is paired with the
            // background taken in the same mode.
            foreach (ImagingModeEx mode in AnalysisUtils.ExtractImagingModes(sampleFlowImages))
            {
                List<LxImage> images_in_this_mode = sampleFlowImages.FindAll(i => i.CaptureMode.Name == mode.Name);
                // Takes the first background whose mode matches; if none matches, this is null.
                LxImage background = BackgroundImages.Find(i => i?.CaptureMode.Name == mode.Name);
                foreach (LxImage image in images_in_this_mode)
                {
                    LxIntImage density_image;
                    // Without a background, the raw intensities are used directly as density.
                    if (background == null)
                    {
                        density_image = LxIntImage.LxImageToLxIntImage(image);
                    }
                    else
                    {
                        // The density is computed from background and image; the rows inside the
                        // configured exclusion band are then replaced with values derived from the
                        // background.
                        density_image = LxIntImage.Subtract(background, image);
                        InterpolateExclusiveRegion(density_image, background);
                    }
                    // Copies give each density image its own scan index and mode, which later
                    // filtering by scan index and mode depends on.
                    density_image.ChannelInfo = image.ChannelInfo?.Copy();
                    density_image.CaptureMode = image.CaptureMode?.Copy(copy_capture_mode_list: false);
                    DensityImages.Add(density_image);
                }
            }
            // Must run last, because it reads ResultImages, DensityImages and BackgroundImages.
            GeneratePresentationData();
        }

        /// <summary>
        /// Pixel data is read back from the file named in each image's ImageFilename. This must
        /// finish before GeneratePresentationData, because the profiles and simulations are
        /// computed from pixels.
        /// </summary>
        public override void PostOpenOperations(string folder)
        {
            foreach (LxImage image in ResultImages)
                image.RetrieveImageData(Path.Combine(folder, image.ImageFilename));
            foreach (LxImage image in BackgroundImages)
                image.RetrieveImageData(Path.Combine(folder, image.ImageFilename));
            foreach (LxImage image in DensityImages)
                image.RetrieveImageData(Path.Combine(folder, image.ImageFilename));
            GeneratePresentationData();
        }

        /// <summary>
        /// Each file name is built from the folder, sample name, channel, a type tag and an
        /// extension: sample flow as jpg, backgrounds as png, density as raw.
        /// </summary>
        public override void PreSaveOperations(string folder)
        {
            foreach (LxImage image in ResultImages)
                image.SaveImageData(folder, AnalysisUtils.GetImageName(folder, SampleName, Channel, "SampleFlow", "jpg", image));
            foreach (LxImage image in BackgroundImages)
                image.SaveImageData(folder, AnalysisUtils.GetImageName(folder, SampleName, Channel, "Background", "png", image));
            foreach (LxImage image in DensityImages)
                image.SaveImageData(folder, AnalysisUtils.GetImageName(folder, SampleName, Channel, "Density", "raw", image));
        }

        /// <summary>
        /// Only the agent concentration is compared, with exact double equality, so any difference
        /// at all forces an update.
        /// </summary>
        public override bool IsUpdateRequired(ExperimentSampleData sample)
        {
            bool update_required = false;
            if (sample.AgentConcentration != AgentConcentration)
                update_required = true;
            return update_required;
        }

        /// <summary>
        /// Same rule as the overload above, applied to a bare concentration value.
        /// </summary>
        public override bool IsUpdateRequired(double agentConcentration)
        {
            bool update_required = false;
            if (agentConcentration != AgentConcentration)
                update_required = true;
            return update_required;
        }

        /// <summary>
        /// The label order matches the order of the tuples built in GetMetrics.
        /// </summary>
        public override List<string> GetMetricsLabels()
        {
            return new List<string> { BranoTroStrings.TopFractionLabel, BranoTroStrings.BottomFractionLabel, BranoTroStrings.SeparationFactorLabel };
        }

        /// <summary>
        /// Always empty; per-splitline metrics live in SplitlinesAndMetrics instead.
        /// </summary>
        public override List<Tuple<string, string>> GetResults() { return new List<Tuple<string, string>>(); }

        /// <summary>
        /// Writes nothing and returns false unless details are requested and both selectors match
        /// stored data. select1 must be a boxed int scan index and select2 a boxed double
        /// concentration, or unboxing throws InvalidCastException. Matching uses exact equality, so
        /// select2 has to be one of the values GetNewAgentConcentrations produced.
        /// </summary>
        public override bool Export(StringBuilder tabDelimitedOutput, object select1, object select2, bool report_details)
        {
            if (!report_details || select1 == null || select2 == null)
                return false;
            SplitlinePresentationData original_data = SampleFlowData.Find(x => x.CartridgeScanIndex == (int)select1);
            SplitlinePresentationData transformed_data = TransformedSampleFlowData.Find(x => x.CartridgeScanIndex == (int)select1 &&
                x.AgentConc == (double)select2);
            if (original_data == null || transformed_data == null)
                return false;
            tabDelimitedOutput.AppendLine(string.Format("{0}\t{1}", BranoTroStrings.LaneLabel, Channel));
            tabDelimitedOutput.AppendLine(BranoTroStrings.SampleNameLabel + "\t" + SampleName);
            // The position of the padding-mode image selects which density profile is exported.
            // This relies on Images and DensityProfiles being built in the same order.
            int padding_image_index = original_data.Images.FindIndex(x => x.CaptureMode.Name == ImagingModeName.Padding);
            tabDelimitedOutput.AppendLine(string.Format("{0}\t{1}", BranoTroStrings.LevitationAnalysisScanIndexLabel, (int)select1));
            tabDelimitedOutput.AppendLine(string.Format("{0}\t{1}", BranoTroStrings.AgentConcentrationLabel, AgentConcentration));
            tabDelimitedOutput.AppendLine(string.Format("{0} ({1})\t{2}", BranoTroStrings.AgentConcentrationLabel, BranoTroStrings.EvaluationLabel, transformed_data.AgentConc));
            // X is the splitline coordinate of each row and Y is the row's share of the total
            // density, in percent.
            Point2D[] result = NormalizedDensityInSplitlineCoord(original_data.DensityProfiles[padding_image_index]);
            string text = BranoTroStrings.RDPositionLabel;
            foreach (Point2D point in result)
                text = text + "\t" + point.X.ToString("0.000");
            tabDelimitedOutput.AppendLine(text);
            text = BranoTroStrings.RDValueLabel;
            foreach (Point2D point in result)
                text = text + "\t" + point.Y.ToString("0.0000");
            tabDelimitedOutput.AppendLine(text);
            // The simulated profile has as many rows as the measured one, so its positions match
            // the RD position row already written; only its values are added.
            Point2D[] transformed = NormalizedDensityInSplitlineCoord(transformed_data.DensityProfiles[padding_image_index]);
            text = BranoTroStrings.RDValueLabel + " (" + BranoTroStrings.EvaluationLabel + ")";
            foreach (Point2D point in transformed)
                text = text + "\t" + point.Y.ToString("0.0000");
            tabDelimitedOutput.AppendLine(text);
            return true;
        }

        private void GeneratePresentationData()
        {
            SampleFlowData = new List<SplitlinePresentationData>();
            TransformedSampleFlowData = new List<SplitlinePresentationData>();
            // Scan indexes come from ResultImages, and each one is expected to have a value.
            List<int?> scan_indexes = AnalysisUtils.ExtractCartridgeScanIndex(ResultImages);
            // Computed once and reused for every scan index.
            List <double> new_agent_concs = GetNewAgentConcentrations();
            List<ImagingModeEx> imaging_modes = AnalysisUtils.ExtractImagingModes(DensityImages);
            foreach (int? scan_index in scan_indexes)
            {
                SplitlinePresentationData original_data = new SplitlinePresentationData();
                original_data.AgentConc = AgentConcentration;
                original_data.CartridgeScanIndex = scan_index.Value;
                original_data.SplitlineValue = SplitlineValue;
                original_data.Images = ResultImages.Where(x => x.ChannelInfo.CartridgeScanIndex == scan_index.Value).ToList();
                // The density profiles follow the list order of DensityImages for this scan, which
                // GetSplitlineAndMetrics pairs by position with the imaging modes.
                original_data.DensityProfiles = GetProfiles(DensityImages.Where(x => x.ChannelInfo.CartridgeScanIndex == scan_index.Value).ToList());
                original_data.MetricsLabels = GetMetricsLabels();
                original_data.SplitlinesAndMetrics = GetSplitlineAndMetrics(SplitlineValue, original_data.DensityProfiles, imaging_modes);
                foreach (double new_agent_conc in new_agent_concs)
                {
                    SplitlinePresentationData transformed_data = new SplitlinePresentationData();
                    transformed_data.AgentConc = new_agent_conc;
                    transformed_data.CartridgeScanIndex = scan_index.Value;
                    // Each simulated concentration gets its own splitline and its own remapped
                    // images and profiles.
                    transformed_data.SplitlineValue = GetTransformedSplitline(AgentConcentration, new_agent_conc, SplitlineValue);
                    GetTransformedDensityAndProfiles(AgentConcentration, new_agent_conc, scan_index.Value,
                        out List<LxImage> images, out List<double[]> profiles);
                    transformed_data.Images = images;
                    transformed_data.DensityProfiles = profiles;
                    transformed_data.MetricsLabels = GetMetricsLabels();
                    transformed_data.SplitlinesAndMetrics = GetSplitlineAndMetrics(transformed_data.SplitlineValue, profiles, imaging_modes);
                    TransformedSampleFlowData.Add(transformed_data);
                }
                // The measured entry is added after all of its simulated entries, but to a
                // separate list, so both lists stay in scan order.
                SampleFlowData.Add(original_data);
            }
        }

        /// <summary>
        /// Example: concentration 100, test range -20 to +27, allowed range 0 to 200, step 10.
        /// Start is 80 and end is 127; the loop yields 80 to 120, and 127 is greater than 125, so
        /// 127 is appended. With an end of 123, nothing is appended. If start exceeds end, the list
        /// is empty and no simulated data is built.
        /// </summary>
        private List<double> GetNewAgentConcentrations()
        {
            List<double> result = new List<double>();
            AnalysisParameterRange range_param = AnalysisParameter.FindParameter(LevitationAnalysis.AnalysisParameters, CartridgeParameterType, "AgentConcentrationRange") as AnalysisParameterRange;
            AnalysisParameterRange test_range_param = AnalysisParameter.FindParameter(LevitationAnalysis.AnalysisParameters, CartridgeParameterType, "AgentConcentrationTestRange") as AnalysisParameterRange;
            AnalysisParameterDouble test_step_param = AnalysisParameter.FindParameter(LevitationAnalysis.AnalysisParameters, CartridgeParameterType, "AgentConcentrationTestStep") as AnalysisParameterDouble;
            double sc_agent_conc = range_param.Value.Start;
            double ec_agent_conc = range_param.Value.End;
            double new_agent_conc_start = Math.Max(AgentConcentration + test_range_param.Value.Start, sc_agent_conc);
            double new_agent_conc_end = Math.Min(AgentConcentration + test_range_param.Value.End, ec_agent_conc);
            double new_agent_conc_step = test_step_param.Value;
            double agent_conc = new_agent_conc_start;
            while (agent_conc <= new_agent_conc_end)
            {
                result.Add(agent_conc);
                agent_conc = agent_conc + new_agent_conc_step;
            }
            // The end value is appended only when it lies more than half a step beyond the last
            // stepped value, which avoids two almost identical entries.
            if (result.Any() && new_agent_conc_end > result.Last() + new_agent_conc_step / 2)
            {
                result.Add(new_agent_conc_end);
            }
            return result;
        }

        /// <summary>
        /// The parameter hides the DensityImages property, so only the images passed in are
        /// profiled.
        /// </summary>
        private List<double[]> GetProfiles(List<LxImage> DensityImages)
        {
            List<double[]> result = new List<double[]>();
            foreach (CameraImage image in DensityImages)
            {
                // Each vertical profile has its negative values set to 0 before use.
                result.Add(this.ClipProfile(image.GetVerticalProfile()));
            }
            return result;
        }

        /// <summary>
        /// Example: with 501 rows and a splitline of 10, the old row is 40/100*500 = 200. If
        /// mapping 210 is the first whose Index1..Index2 range contains 200, the new value is
        /// round(50 - 210*100/500) = 8.
        /// </summary>
        private double GetTransformedSplitline(double oldAgentConcentration, double newAgentConcentration, double splitline)
        {
            double[] ch_mag_pos = this.GetChannelMagnetPosition();
            LinearInterpolationMapping[] interpol_params = Levitation.GetInterpolationParams(oldAgentConcentration, newAgentConcentration, ch_mag_pos);
            // Splitline values run from 50 at the top row to -50 at the bottom row, and the cast
            // truncates to a row.
            int old_spl_idx = (int)((50d - splitline) / 100d * (ch_mag_pos.Length - 1));
            int new_spl_idx = 0;
            // The position in the mapping array is taken as the new row; the first mapping that
            // covers the old row wins.
            for (int i = 0; i < interpol_params.Length; i++)
            {
                if (interpol_params[i].Index1 <= old_spl_idx && old_spl_idx <= interpol_params[i].Index2)
                {
                    new_spl_idx = i;
                    break;
                }
            }
            // If no mapping covers the old row, the row stays 0, giving 50, which the clamp below
            // reduces to 15. The result is always a whole number within -15 to 15.
            double new_spl_val = (int)Math.Round(50d - new_spl_idx * 100d / (ch_mag_pos.Length - 1));
            if (new_spl_val < -15d)
            {
                new_spl_val = -15d;
            }
            else if (new_spl_val > 15d)
            {
                new_spl_val = 15d;
            }
            return new_spl_val;
        }

        /// <summary>
        /// The result is ordered by splitline first and then by imaging mode.
        /// </summary>
        private List<SplitlineMetrics> GetSplitlineAndMetrics(double splitlineValue, List<double[]> densityProfiles, List<ImagingModeEx> imagingModes)
        {
            List<SplitlineMetrics> result = new List<SplitlineMetrics>();
            foreach (int splitline in GetSampleSplitlineExplorerValues(splitlineValue))
            {
                int i = 0;
                foreach (ImagingModeEx mode in imagingModes)
                {
                    SplitlineMetrics spl_metrs = new SplitlineMetrics();
                    spl_metrs.SplitlineValue = splitline;
                    // Math.Round uses banker's rounding, so a splitline of 2.5 marks 2 as the
                    // default.
                    spl_metrs.IsDefault = splitline == (int)Math.Round(splitlineValue);
                    spl_metrs.ImagingModeName = mode.Name;
                    // Profiles are paired with modes by position, so densityProfiles needs at
                    // least as many entries as imagingModes.
                    spl_metrs.Metrics = GetMetrics(densityProfiles[i], splitline);
                    result.Add(spl_metrs);
                    i++;
                }
            }
            return result;
        }

        private List<Tuple<string, string>> GetMetrics(double[] densityProfile, double splitlineValue)
        {
            AnalysisParameterRange range_param = AnalysisParameter.FindParameter(LevitationAnalysis.AnalysisParameters, CartridgeParameterType, "SeparationFactorSplitLineRange") as AnalysisParameterRange;
            AnalysisUtils.GetFractions(splitlineValue, densityProfile, range_param.Value, out double top_fraction, out double bottom_fraction, out double sep_factor);
            // Each fraction and the separation factor are rounded to whole numbers for display.
            return new List<Tuple<string, string>> { new Tuple<string, string>(BranoTroStrings.TopFractionLabel, Math.Round(top_fraction).ToString("0") + "%"),
                new Tuple<string, string>(BranoTroStrings.BottomFractionLabel, Math.Round(bottom_fraction).ToString("0") + "%"),
                new Tuple<string, string>(BranoTroStrings.SeparationFactorLabel, Math.Round(sep_factor).ToString("0") ?? "")};
        }

        /// <summary>
        /// For each imaging mode, the density image of the given scan is remapped row by row to the
        /// new concentration, and a display image and clipped profile are produced from it.
        /// </summary>
        private void GetTransformedDensityAndProfiles(double oldAgentConcentration, double newAgentConcentration, int scanIndex, out List<LxImage> images, out List<double[]> profiles)
        {
            images = new List<LxImage>();
            profiles = new List<double[]>();
            double[] ch_mag_pos = this.GetChannelMagnetPosition();
            LinearInterpolationMapping[] interpol_params = Levitation.GetInterpolationParams(oldAgentConcentration, newAgentConcentration, ch_mag_pos);
            Range contrast_range = default;
            foreach (ImagingModeEx ime in AnalysisUtils.ExtractImagingModes(DensityImages))
            {
                LxImage ori_img = ResultImages.FirstOrDefault(x => x.CaptureMode.Name == ime.Name && x.ChannelInfo.CartridgeScanIndex == scanIndex);
                LxImage bkgd_img = BackgroundImages.FirstOrDefault(x => x.CaptureMode.Name == ime.Name);
                LxIntImage density_img = (LxIntImage)DensityImages.FirstOrDefault(x => x.CaptureMode.Name == ime.Name && x.ChannelInfo.CartridgeScanIndex == scanIndex);
                // The copy receives the remapped rows, while the source density image is left
                // unchanged.
                LxIntImage new_density = density_img.Copy(copy_capture_mode_list: false);
                LinearInterpolationMapping.InterpolateImageDataRow(density_img.ImageData, new_density.ImageData, density_img.ImageWidth, interpol_params, 0);
                LxImage new_img = null;
                // Without a background, the remapped density is shown directly. At an unchanged
                // concentration, the measured image is reused. Otherwise, a simulated image is
                // rebuilt by Subtract with the background and the remapped density.
                if (bkgd_img == null)
                {
                    new_img = new_density.ConvertToLxImage();
                }
                else if (oldAgentConcentration == newAgentConcentration)
                {
                    new_img = ori_img.Copy(true);
                }
                else
                {
                    new_img = LxIntImage.Subtract(bkgd_img, new_density).ConvertToLxImage();
                }
                ImagingModeName? mode_name = new_density.CaptureMode.Name;
                Range autocontrast_range = LxImage.GetAutoContrastMinMax(mode_name.Value);
                new_img.ChannelInfo = ori_img.ChannelInfo?.Copy();
                new_img.CaptureMode = ori_img.CaptureMode?.Copy(copy_capture_mode_list: false);
                // The display name carries the simulated concentration, formatted without
                // decimals.
                new_img.ChannelInfo.ImageDisplayName = string.Format(BranoTroStrings.SimulatedLACondition, newAgentConcentration.ToString("0"));
                images.Add(new_img.AutoContrast(out contrast_range, autocontrast_range.Start, autocontrast_range.End));
                // The profile always comes from the remapped density, whichever branch produced
                // the display image.
                profiles.Add(this.ClipProfile(new_density.GetVerticalProfile()));
            }
        }

        /// <summary>
        /// Returns, for each row, a distance in mm taken from the first result image's geometry.
        /// Example: magnet at pixel 1200, channel at pixel 200, resolution 0.01 gives 10.0 for row
        /// 0, 9.99 for row 1, and so on, decreasing by one pixel per row.
        /// </summary>
        private double[] GetChannelMagnetPosition()
        {
            int image_height = ResultImages[0].ImageHeight;
            double pix_res = ResultImages[0].CaptureMode.PixelResolution.Y;
            double[] ch_mag_pos = new double[image_height];
            int channel_pos = ResultImages[0].ChannelInfo.TopChannelPosition;
            int magnet_pos = ResultImages[0].ChannelInfo.BottomMagnetPosition;
            // A channel position of 0 is treated as unknown, and the fixed offset is used instead.
            if (channel_pos == 0)
                ch_mag_pos[0] = 2.3d; // Typical channel offset from FOV top in mm
            else
                ch_mag_pos[0] = (magnet_pos - channel_pos) * pix_res;
            for (int i = 1; i < image_height; i++)
                ch_mag_pos[i] = ch_mag_pos[i - 1] - pix_res;
            return ch_mag_pos;
        }

        /// <summary>
        /// Modifies the array in place and returns the same array.
        /// </summary>
        private double[] ClipProfile(double[] ary)
        {
            for (int i = 0; i < ary.Length; i++)
            {
                if (ary[i] < 0d)
                {
                    ary[i] = 0d;
                }
            }
            return ary;
        }

        /// <summary>
        /// Example: splitline 3.4 with a view range of -5 to 5 gives round(-1.6) = -2 to round(8.4)
        /// = 8, which is 11 integer splitlines; both ends are clamped to -15 and 15.
        /// </summary>
        private List<int> GetSampleSplitlineExplorerValues(double splitlineValue)
        {
            AnalysisParameterRange range_param = AnalysisParameter.FindParameter(LevitationAnalysis.AnalysisParameters, CartridgeParameterType, "SampleSplitLineViewRange") as AnalysisParameterRange;
            int ss_splitline_start = (int)Math.Round(Math.Max(splitlineValue + range_param.Value.Start, -15));
            int ss_splitline_end = (int)Math.Round(Math.Min(splitlineValue + range_param.Value.End, 15));
            List<int> result = new List<int>();
            for (int i = ss_splitline_start; i <= ss_splitline_end; i++)
            {
                result.Add(i);
            }
            return result;
        }

        /// <summary>
        /// The rows are reversed, so the first point is the bottom row. Example: with 101 rows, row
        /// 100 gives X = -50 and row 0 gives X = 50.
        /// </summary>
        private Point2D[] NormalizedDensityInSplitlineCoord(double[] density)
        {
            int len = density.Length;
            Point2D[] point = new Point2D[len];
            double density_sum = density.Sum();
            // A total of 0 or less is replaced by 1 to avoid dividing by zero; the values are then
            // not percentages.
            if (density_sum <= 0)
                density_sum = 1;
            for (int density_dr = len - 1, point_idx = 0; density_dr >= 0; density_dr--, point_idx++)
            {
                point[point_idx] = new Point2D();
                point[point_idx].X = 50 - density_dr * 100 / (len - 1d);
                point[point_idx].Y = 100 * density[density_dr] / density_sum;
            }
            return point;
        }

        /// <summary>
        /// Rebuilds density rows from the background: first between consecutive interpolation
        /// positions, then across the exclusion band. Changes are written straight into
        /// density_image's pixel array.
        /// </summary>
        private void InterpolateExclusiveRegion(LxIntImage density_image, LxImage bkgd_image)
        {
            int[] p_density_image_data = density_image.ImageData;

            double[] total_density_profile = density_image.GetVerticalProfile();
            AnalysisParameterRange range_param = AnalysisParameter.FindParameter(LevitationAnalysis.AnalysisParameters, CartridgeParameterType, "ExclusionBackgroundYRangeInMM") as AnalysisParameterRange;
            AnalysisParameterDouble merge_window_param = AnalysisParameter.FindParameter(LevitationAnalysis.AnalysisParameters, CartridgeParameterType, "CurveSmoothingMergeWindowInMM") as AnalysisParameterDouble;
            AnalysisParameterDouble peak_factor_param = AnalysisParameter.FindParameter(LevitationAnalysis.AnalysisParameters, CartridgeParameterType, "ProminentPeakFactor") as AnalysisParameterDouble;
            // If any of the three parameters is missing, the image is left untouched.
            if (range_param == null || merge_window_param == null || peak_factor_param == null)
                return;
            List<int> interpolation_positions;
            // Besides the smoothed background profile, this returns the row positions that bound
            // the bands filled below.
            double[] smthed_bg_profile = AnalysisUtils.SmoothDensityProfileCurve(bkgd_image, total_density_profile,
                range_param.Value, merge_window_param.Value, peak_factor_param.Value, 0.05, out interpolation_positions);
            // Background pixels are read as integers so that they can be indexed like the density
            // data.
            int[] p_bkgd_image_data = LxIntImage.LxImageToLxIntImage(bkgd_image).ImageData;

            System.Random random_number = new System.Random();

            // Each pair of consecutive interpolation positions bounds a band of rows. Pixels in the band
            // are blended between the values at the two band edges, weighted by how far down the
            // band the row lies.
            for (int i = 0; i < interpolation_positions.Count - 1; i++)
            {
                int start_index = interpolation_positions[i];
                int end_index = interpolation_positions[i + 1];
                int image_width = density_image.ImageWidth;
                // The column shift is drawn from -100 to 99, since Next excludes its upper bound.
                // It shifts every background read so the fill is not a plain copy.
                int bkgd_offset = random_number.Next(-100, 100);
                int random_offset_range = 0;
                for (int index = start_index; index <= end_index; index++)
                {
                    int pixel_index = index * image_width;
                    int start_row_pixel_index = start_index * image_width;
                    int end_row_pixel_index = end_index * image_width;
                    for (int col = 0; col < image_width; col++)
                    {
                        // The counter carries across rows within a band, so each shift value is
                        // used for 11 consecutive pixels before a new one is drawn.
                        if (random_offset_range > 10)
                        {
                            random_offset_range = 0;
                            bkgd_offset = random_number.Next(-100, 100);
                        }
                        double linear_dy = (index - start_index) / (double)(end_index - start_index);
                        double random_bkgd_value = p_bkgd_image_data[start_row_pixel_index + bkgd_offset] * (1d - linear_dy) + p_bkgd_image_data[end_row_pixel_index + bkgd_offset] * linear_dy;
                        double smthed_bkgd_value = total_density_profile[start_index] * (1d - linear_dy) + total_density_profile[end_index] * linear_dy;
                        // The weight grows when the row's own density is small compared with the
                        // edge blend. Example: an edge blend of 300 and a row profile of 100 give
                        // 0.75 toward the edge-blended background. Math.Max keeps the divisor at
                        // least 1.
                        double weighted_dy = smthed_bkgd_value / Math.Max(1, smthed_bkgd_value + total_density_profile[index]);
                        p_density_image_data[pixel_index] = (int)(p_bkgd_image_data[pixel_index + bkgd_offset] * (1d - weighted_dy) + random_bkgd_value * weighted_dy);
                        pixel_index++;
                        start_row_pixel_index++;
                        end_row_pixel_index++;
                        random_offset_range++;
                    }
                }
            }

            double[] smoothed_density_profile = density_image.GetVerticalProfile();
            // Millimetres are converted to rows with the vertical pixel resolution. Example: 1.0
            // to 2.0 mm at 0.01 mm per pixel covers rows 100 to 200.
            int exclusion_row_start = (int)(range_param.Value.Start / bkgd_image.CaptureMode.PixelResolution.Y);
            int exclusion_row_end = (int)(range_param.Value.End / bkgd_image.CaptureMode.PixelResolution.Y);
            for (int dr = exclusion_row_start; dr <= exclusion_row_end; dr++)
            {
                int pixel_index = dr * density_image.ImageWidth;
                int col = 0;
                while (col < density_image.ImageWidth)
                {
                    // Every pixel in a row of the exclusion range is scaled so that the row's profile
                    // matches the smoothed background profile. A row whose profile is 0 or less is
                    // filled with the smoothed value instead.
                    p_density_image_data[pixel_index] = smoothed_density_profile[dr] > 0 ? (int)(p_density_image_data[pixel_index] * smthed_bg_profile[dr] / smoothed_density_profile[dr]) : (int)smthed_bg_profile[dr];
                    col++;
                    pixel_index++;
                }
            }
        }
    }
}
