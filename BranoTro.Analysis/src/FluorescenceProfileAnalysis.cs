/*
 * Runs a fluorescence profile analysis on every eligible sample of an experiment and reports
 * progress to an optional callback. AnalyzeRun walks the samples and calls
 * PerformFluorescenceProfileAnalysis for each one. That method loads the metadata images of a
 * levitation scan and locates the lead and trail menisci on their montage.
 * GenerateFluoroscentDisplayImages then removes cross-talk from the last full-channel scan,
 * refines the menisci and crops each fluorescence montage to the region between them.
 * GetTotalProfile builds a tapered vertical profile from each crop, and
 * AutoContrastAndSubsampleResultImage prepares the crops for display. Every step adds fractions of
 * the per-sample share to the shared TotalProgress value.
 */
using Emgu.CV.CvEnum;
using BranoTro.Common;
using BranoTro.Common.Strings.Properties;
using BranoTro.Experiment;
using BranoTro.ImageProcessing;
using BranoTro.SignalProcessing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace BranoTro.Analysis
{
    public class FluorescenceProfileAnalysis : AnalysisBase
    {
        /// <summary>
        /// Parameter set for the Profile analysis type, built once per process and shared by all
        /// instances; individual values are looked up by name and cartridge type in
        /// PerformFluorescenceProfileAnalysis.
        /// </summary>
        public static List<AnalysisParameter> AnalysisParameters { get; } = AnalysisParameter.GetAnalysisParameters(AnalysisType.Profile);
        
        private double _totalProgress = 0.0;
        /// <summary>
        /// Optional callback that receives the overall fraction done, from 0 to 1; a null value
        /// simply turns progress reporting off.
        /// </summary>
        public Action<double> ReportProgress = null;
        /// <summary>
        /// Every assignment, including each compound += in the analysis steps, reads the current
        /// value and then fires ReportProgress with the new total.
        /// </summary>
        private double TotalProgress
        {
            get { return _totalProgress; }
            set { _totalProgress = value; ReportProgress?.Invoke(_totalProgress); }
        }
        /// <summary>
        /// canProceed is set to true only when a null prompt is returned; any non-null string is
        /// the message that explains why the analysis cannot start.
        /// </summary>
        public override string PrecheckAnalysisPrompt(ExperimentData experimentData, out bool canProceed)
        {
            canProceed = false;

            // The compression check comes first, so a running compression blocks the analysis even
            // when eligible samples exist.
            if(experimentData.IsCompressionInProgress())
            {
                return BranoTroStrings.CannotPerformAnalysisInTheMiddleOfCompression;
            }
            else
            {
                foreach (ExperimentSampleData sa in experimentData.Samples)
                {
                    // Returns as soon as the first eligible sample is found, so the remaining
                    // samples are not checked.
                    if (IsSampleEligible(sa, experimentData))
                    {
                        canProceed = true;
                        return null;
                    }
                }
                return BranoTroStrings.ERROR_NoProfileAnalysisSamples;
            }
        }

        public override AnalysisResult AnalyzeRun(ExperimentData experimentData)
        {
            // Only full-channel scan images are passed on; each sample later narrows this list to
            // its own channel.
            List<LxImage> rawFullChannelScanImages = experimentData.RawChannelImages.Where(x => x.ChannelInfo.ChannelScanType == ScanType.FullChannel).ToList();
            if (rawFullChannelScanImages == null || (!rawFullChannelScanImages.Any()))
            { throw new NullReferenceException(BranoTroStrings.ERROR_NoProfileAnalysisData); }

            AnalysisResult result = new AnalysisResult(AnalysisType.Profile, experimentData);

            // The eligible count sets each sample's share of the progress bar. For example, 4
            // eligible samples give 0.25 per sample.
            int numberOfSamplesForAnalysis = GetNumberOfEligibeSamples(experimentData);
            TotalProgress = 0.0;
            double analysisProgressPerSample = 1.0 / numberOfSamplesForAnalysis;
            double processedSamples = 0;
            foreach (ExperimentSampleData sample in experimentData.Samples)
            {
                // Samples that are disabled or have no full-channel fluorescence image are skipped
                // and add nothing to the result.
                if (IsSampleEligible(sample, experimentData))
                {
                    try
                    {
                        FluorescenceProfileSampleResult fluoroscenceResult = PerformFluorescenceProfileAnalysis(sample, experimentData, AnalysisParameters, rawFullChannelScanImages, analysisProgressPerSample);
                        if (fluoroscenceResult != null)
                        {
                            result.SampleResults.Add(fluoroscenceResult);
                        }
                        else
                        {
                            // A null sample result is turned into an exception naming the sample,
                            // so one failed sample stops the whole run instead of producing a
                            // partial result.
                            throw new Exception(string.Format(BranoTroStrings.SampleAnalysisFailed, sample.Name));
                        }
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                    finally
                    {
                        // Runs even when the sample throws. Setting TotalProgress to
                        // processed/total snaps the progress value back to an exact boundary,
                        // which drops any drift from the fractional increments added inside the
                        // sample. With 4 samples, the second one ends at exactly 0.5.
                        processedSamples++;
                        TotalProgress = (processedSamples / numberOfSamplesForAnalysis);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Per-sample progress is spent as follows: 0.1 for fetching metadata images, 0.1 for the
        /// montage, 0.1 each for the lead and trail meniscus, 0.45 inside
        /// GenerateFluoroscentDisplayImages, and 0.05 for each display image.
        /// </summary>
        private FluorescenceProfileSampleResult PerformFluorescenceProfileAnalysis(ExperimentSampleData sample, ExperimentData ed, List<AnalysisParameter> analysisParameters, List<LxImage> rawFullChannelScanImages, double progressPerSample)
        {
            LCLog.Debug($"Start Fluorescence Profile Analysis : Experiment Name = {ed.ExperimentName}, Sample Name = {sample.Name}, Channel = {sample.Channel}");
            // Images are ordered by cartridge scan index, so the last element belongs to the
            // latest scan; GenerateFluoroscentDisplayImages depends on this order.
            List<LxImage> raw_sample_imgs = rawFullChannelScanImages.FindAll(x => (x.ChannelInfo.Channel == sample.Channel)).OrderBy(x => x.ChannelInfo.CartridgeScanIndex).ToList();

            if (raw_sample_imgs == null || (!raw_sample_imgs.Any()))
            { throw new NullReferenceException(BranoTroStrings.ERROR_NoProfileAnalysisData); }

            int subsample = 1;
            List<int> channel_scans = raw_sample_imgs.Select(x => x.ChannelInfo.ChannelScanIndex).Distinct().OrderBy(x => x).ToList(); //Get unique channel scan index
            // The levitation scan is taken as the second distinct channel scan index when at least
            // two exist, and as the only one otherwise. For example, indexes {1,2,3} select 2.
            int lev_scan_ptr = channel_scans.Count < 2 ? 0 : 1;
            int lev_scan_index = channel_scans[lev_scan_ptr];

            Meniscus lead_meniscus = null;
            Meniscus trail_meniscus = null;

            string warning_message = "";
            // Minimum template-match score passed to every meniscus search in this analysis.
            double min_matching_score = 0.75;

            // These casts assume each named parameter exists for the cartridge type and has the
            // matching parameter kind.
            AnalysisParameterDouble min_crstlk_factor_param = (AnalysisParameterDouble)AnalysisParameter.FindParameter(analysisParameters, ed.CartridgeDefinition.CartridgeParameterType, "MinCrossTalkFactor");
            AnalysisParameterDouble min_bubble_height_param = (AnalysisParameterDouble)AnalysisParameter.FindParameter(analysisParameters, ed.CartridgeDefinition.CartridgeParameterType, "MinimumBubbleHeightInMM");
            AnalysisParameterRange autocontrast_yrange_mm_param = (AnalysisParameterRange)AnalysisParameter.FindParameter(analysisParameters, ed.CartridgeDefinition.CartridgeParameterType, "AutoContrastYRangeinMM");
            AnalysisParameterRange profile_calculation_range_mm_param = (AnalysisParameterRange)AnalysisParameter.FindParameter(analysisParameters, ed.CartridgeDefinition.CartridgeParameterType, "ProfileCalculationYRangeInMM");
            AnalysisParameterDouble curve_smoothing_mergewindow_mm_param = (AnalysisParameterDouble)AnalysisParameter.FindParameter(analysisParameters, ed.CartridgeDefinition.CartridgeParameterType, "CurveSmoothingMergeWindowInMM");
            AnalysisParameterDouble min_corr_crstlk_param = (AnalysisParameterDouble)AnalysisParameter.FindParameter(analysisParameters, ed.CartridgeDefinition.CartridgeParameterType, "MinCorrelationForCrossTalk");

            // Keeps only the metadata-mode images of the selected levitation scan; they are used
            // solely to locate the menisci.
            List<LxImage> sample_metadata_images = raw_sample_imgs.FindAll(x => (x.ChannelInfo.CartridgeScanIndex == lev_scan_index) && (x.CaptureMode.Name == ImagingModeName.Metadata)).OrderBy(x => x.ChannelInfo.CartridgeScanIndex).ToList();
            if (sample_metadata_images == null || (!sample_metadata_images.Any()))
            {
                // The fallback needs a third distinct scan index, so with two or fewer scans there
                // is nothing to move on to and the analysis stops.
                if (channel_scans.Count() <= 2)
                {
                    throw new NullReferenceException(BranoTroStrings.ERROR_NoProfileAnalysisData);
                }
                // Moves from the second distinct scan index to the third and retries the same
                // filter once.
                lev_scan_ptr++;
                lev_scan_index = channel_scans[lev_scan_ptr];
                sample_metadata_images = raw_sample_imgs.FindAll(x => (x.ChannelInfo.CartridgeScanIndex == lev_scan_index) && (x.CaptureMode.Name == ImagingModeName.Metadata)).OrderBy(x => x.ChannelInfo.CartridgeScanIndex).ToList();
                if (sample_metadata_images == null || (!sample_metadata_images.Any()))
                {
                    throw new NullReferenceException(BranoTroStrings.ERROR_NoProfileAnalysisData);
                }
            }
            // The 0.1 share for loading images is split evenly over the images. With 0.25 per
            // sample and 5 images, each image adds 0.005.
            double image_fetch_prog_per_img = ((0.1 * progressPerSample) / sample_metadata_images.Count);
            foreach (LxImage img in sample_metadata_images)
            {
                // Pixel data is loaded from the experiment folder only when it is not already in
                // memory; a failed load aborts the sample with the file name.
                if (img.ImageData == null && (!img.RetrieveImageData(ed.ExperimentFullPathFolderName, img.ImageFilename)))
                {
                    throw new Exception(string.Format(BranoTroStrings.MissingImageForAnalysis, img.ImageFilename));
                }
                TotalProgress += image_fetch_prog_per_img;
            }
            #region Create FSDisplay images, compute meniscus and the profile calculation roi


            #region Get the Meniscus
            {
                List<ImageTransform> outXform;
                // Montages are built separately for each imaging mode; only the first montage is
                // used below for the meniscus search.
                List<LxImage> metadataMontageUnFiltered = Montage.MontageChannelImagesForEachImagingMode(sample_metadata_images, ed.CartridgeDefinition.SeparationChannels[0].SeparationChannel.XSize,
                                                                                                             ed.CartridgeDefinition.SeparationChannels[0].SeparationChannel.YSize, ed.CartridgeDefinition.SeparationChannels[0].SplitterLength,
                                                                                                             ed.CartridgeDefinition.CartridgeParameterType, ed.ImageTransforms.ToList(),
                                                                                                             subsample, out outXform);
                TotalProgress += (0.1 * progressPerSample);
                LxImage montageImage = metadataMontageUnFiltered[0];
                // This first search runs without a prior meniscus. Its results are passed into
                // GenerateFluoroscentDisplayImages as starting estimates and as fallbacks when the
                // refined search finds nothing.
                lead_meniscus = Meniscus.FindLevitationLeadMeniscusFromMontage(montageImage, ed.CartridgeDefinition, min_matching_score, lead_meniscus, true);
                TotalProgress += (0.1 * progressPerSample);
                trail_meniscus = Meniscus.FindLevitationTrailMeniscusFromMontage(montageImage, ed.CartridgeDefinition, min_matching_score, trail_meniscus, true);
                TotalProgress += (0.1 * progressPerSample);
            }
            #endregion

            // Besides the cropped fluorescence images, this returns the imaging mode judged to
            // carry cross-talk and the estimated cross-talk values.
            List<LxImage> display_imgs = GenerateFluoroscentDisplayImages(raw_sample_imgs, ed, lead_meniscus, trail_meniscus, min_matching_score, min_bubble_height_param.Value,
                                                                            min_crstlk_factor_param.Value, min_corr_crstlk_param.Value, progressPerSample,
                                                                            out ImagingModeName? imaging_mode_with_crstlk, out Tuple<double, double> crstlk_values);

            List<ProfileResult> profileResults = new List<ProfileResult>();
            for (int j = 0; j < display_imgs.Count; j++)
            {
                Point2D[] TotalProfile = GetTotalProfile(display_imgs[j], profile_calculation_range_mm_param.Value, curve_smoothing_mergewindow_mm_param.Value);
                // The correction values go only to images whose mode differs from the cross-talk
                // mode. When no stain flags cross-talk, the mode is null, so every image receives
                // crstlk_values.
                Tuple<double, double> xtalk_correction = (display_imgs[j].CaptureMode.Name != imaging_mode_with_crstlk ? crstlk_values : null);
                ProfileResult result = new ProfileResult(TotalProfile, display_imgs[j].CaptureMode.Name, display_imgs[j].ChannelInfo.DyeName, ed.CartridgeDefinition.CartridgeParameterType, sample.SplitValue, xtalk_correction);
                profileResults.Add(result);
                // The profiles are computed from the full-resolution crops, before the subsampling
                // and auto-contrast below change the images.
                TotalProgress += (0.05 * progressPerSample);
            }
            // The subsampled, auto-contrasted images replace the crops and are stored only for
            // display in the sample result.
            display_imgs = AutoContrastAndSubsampleResultImage(display_imgs, autocontrast_yrange_mm_param.Value);
            FluorescenceProfileSampleResult resultSample = new FluorescenceProfileSampleResult(AnalysisType.Profile, ed.CartridgeDefinition.CartridgeParameterType, sample.Name, sample.Channel, sample.AgentConcentration, sample.SplitValue, profileResults, display_imgs, warning_message);
            #endregion

            // Clearing the pixel buffers keeps one sample's images from staying in memory while
            // the next sample runs. Any later use reloads them, because both fetch loops call
            // RetrieveImageData when ImageData is null.
            foreach (LxImage img in raw_sample_imgs)
            {
                img.ImageData = null;
            }
            GC.Collect();
            LCLog.Debug($"End Fluorescence Profile Analysis: Experiment Name = {ed.ExperimentName}, Sample Name = {sample.Name}, Channel = {sample.Channel}");
            return resultSample;
        }

        private Point2D[] GetTotalProfile(LxImage montage_image, Common.Range profile_calculation_range_mm, double curve_smoothing_mergewindow_mm)
        {
            // The profile has one point per image row, and each row is later turned into an X
            // position in millimetres.
            Point2D[] result = new Point2D[montage_image.ImageHeight];

            // Holds one intensity value per row and is indexed by row below.
            double[] totalprofile = montage_image.GetVerticalProfile();

            // Trim the profile to only consider the image in the range specified...
            int start_y = (int)Math.Round(profile_calculation_range_mm.Start / montage_image.CaptureMode.PixelResolution.Y);
            // The millimetre bounds are turned into row indexes by dividing by the vertical pixel
            // size. For example, 2 mm at 0.01 mm per pixel gives row 200.
            int end_y = (int)Math.Round(profile_calculation_range_mm.End / montage_image.CaptureMode.PixelResolution.Y);

            // Truncated rather than rounded; the result is both the half-width of each taper ramp
            // and the width of its overlap into the range.
            int smoothingWindowPixels = (int)(curve_smoothing_mergewindow_mm / montage_image.CaptureMode.PixelResolution.Y);
            // The smallest value inside [start_y, end_y) is used as the baseline that is
            // subtracted from every kept row.
            double minValueInProfileRange = double.MaxValue;

            for (int k = start_y; k < end_y; k++)
            {
                minValueInProfileRange = Math.Min(minValueInProfileRange, totalprofile[k]);
            }

            //Taper the profile beyond 'Smoothing Window' to 'mild taper window'  
            int taper_start_pos = start_y - smoothingWindowPixels;
            // The kernel is a trapezoid. Take start_y=200, end_y=800 and a window of 50: it rises
            // over rows 150–249, is flat at 1 over rows 250–749, and falls over rows 750–849.
            int taper_plateau_start_pos = start_y + smoothingWindowPixels;
            int taper_plateau_end_pos = end_y - smoothingWindowPixels;
            int taper_end_pos = end_y + smoothingWindowPixels;

            double[] filtering_kernel = new double[totalprofile.Length];
            Array.Clear(filtering_kernel, 0, filtering_kernel.Length);
            //Adjust for a linear rise in rising half of the kernel
            for (int k = taper_start_pos; k < taper_plateau_start_pos; k++)
            {
                // Linear rise from 0 at taper_start_pos. In the example, row 175 gets 25/100 =
                // 0.25.
                filtering_kernel[k] = ((float)(k - taper_start_pos) / (float)(taper_plateau_start_pos - taper_start_pos));
            }
            for (int k = taper_plateau_start_pos; k < taper_plateau_end_pos; k++)
            {
                filtering_kernel[k] = 1.0f;
            }
            //Adjust for a linear fall in the falling half of the kernel
            for (int k = taper_plateau_end_pos; k < taper_end_pos; k++)
            {
                // Linear fall from 1 at taper_plateau_end_pos. In the example, row 825 gets 1 −
                // 75/100 = 0.25.
                filtering_kernel[k] = 1.0f - ((float)(k - taper_plateau_end_pos) / (float)(taper_end_pos - taper_plateau_end_pos));
            }

            for (int i = 0; i < totalprofile.Length; i++)
            {
                result[i] = new Point2D();
                // X is centred on the middle row in millimetres. For a height of 1000 and 0.01 mm
                // per pixel, row 0 maps to −5.0 and row 500 maps to 0.
                result[i].X = (i - montage_image.ImageHeight / 2) * montage_image.CaptureMode.PixelResolution.Y;
                // Row taper_end_pos itself is kept, but its kernel value was never set, so
                // it stays 0.
                if (i < taper_start_pos || i > taper_end_pos)
                {
                    result[i].Y = 0.0f;
                }
                else
                {
                    // Subtracting the baseline and then weighting by the kernel gives zero at the
                    // ends of the tapers and the full baseline-corrected value on the plateau.
                    result[i].Y = (totalprofile[i] - minValueInProfileRange) * filtering_kernel[i];
                }
                // Rows outside the calculation range can fall below the baseline minimum, so
                // negative values are clamped to zero.
                if (result[i].Y < 0)
                    result[i].Y = 0;
            }
            return result;
        }

        private List<LxImage> GenerateFluoroscentDisplayImages(List<LxImage> raw_sample_imgs, ExperimentData ed, Meniscus lead_meniscus, Meniscus trail_meniscus, double min_matching_score, double min_bubble_height_mm, double min_crstlk_factor, double min_corr_crstlk, double progress_per_sample, out ImagingModeName? imaging_mode_with_crstlk, out Tuple<double, double> crstlk_values)
        {
            Box2D displayROI = null;
            int lead_meniscus_location = 0, trailMeniscusLocation;
            int subsample = 1;
            // The lead bubble search skips this many pixels at the left edge of its window, and
            // the same offset is added back to the bubble's X position.
            int left_vicinity_limit = 100;
            double min_bubble_height_pixels = min_bubble_height_mm / raw_sample_imgs[0].CaptureMode.PixelResolution.Y;
            // Relies on raw_sample_imgs being ordered by cartridge scan index, so this picks the
            // latest scan.
            int last_cart_scan_index = raw_sample_imgs[raw_sample_imgs.Count - 1].ChannelInfo.CartridgeScanIndex;

            List<LxImage> last_full_channel_scan_fluoro_imgs = raw_sample_imgs.FindAll(x => (x.ChannelInfo.CartridgeScanIndex == last_cart_scan_index)).OrderBy(x => x.ChannelInfo.CartridgeScanIndex).ToList(); //Last Full Channel Scan
            if (last_full_channel_scan_fluoro_imgs == null || (!last_full_channel_scan_fluoro_imgs.Any()))
            { throw new NullReferenceException(BranoTroStrings.ERROR_NoProfileAnalysisData); }

            double image_fetch_prog_per_img = ((0.1 * progress_per_sample) / last_full_channel_scan_fluoro_imgs.Count);
            foreach (LxImage img in last_full_channel_scan_fluoro_imgs)
            {
                if (img.ImageData == null)
                {
                    if (img.RetrieveImageData(ed.ExperimentFullPathFolderName, img.ImageFilename) == false)
                        throw new Exception(string.Format(BranoTroStrings.MissingImageForAnalysis, img.ImageFilename));
                }
                TotalProgress += image_fetch_prog_per_img;
            }

            // Looks up the experiment sample that owns this channel in order to read which stain
            // may cause cross-talk.
            var sampleData = ed.Samples.FirstOrDefault(x => x.Channel == raw_sample_imgs[0].ChannelInfo.Channel);
            imaging_mode_with_crstlk = null;
            // StainA is checked first, so when both stains are flagged, StainA's imaging mode is
            // used.
            if (sampleData.StainA?.MayHaveCrossTalk == true)
                imaging_mode_with_crstlk = sampleData.StainA.ImagingModeName;
            else if (sampleData.StainB?.MayHaveCrossTalk == true)
                imaging_mode_with_crstlk = sampleData.StainB.ImagingModeName;

            // The cross-talk estimate and removal run on the single images before they are
            // montaged, so the montages and crops below carry the corrected data.
            last_full_channel_scan_fluoro_imgs = CrossTalk.EstimateAndRemoveCrossTalk(last_full_channel_scan_fluoro_imgs, imaging_mode_with_crstlk, min_crstlk_factor, min_corr_crstlk, out crstlk_values);
            TotalProgress += (0.05 * progress_per_sample);
            List<ImageTransform> outXform;
            List<LxImage> montages = Montage.MontageChannelImagesForEachImagingMode(last_full_channel_scan_fluoro_imgs, ed.CartridgeDefinition.SeparationChannels[0].SeparationChannel.XSize,
                                                                                           ed.CartridgeDefinition.SeparationChannels[0].SeparationChannel.YSize, ed.CartridgeDefinition.SeparationChannels[0].SplitterLength,
                                                                                           ed.CartridgeDefinition.CartridgeParameterType, ed.ImageTransforms.ToList(),
                                                                                           subsample, out outXform);
            TotalProgress += (0.1 * progress_per_sample);
            // The metadata montage is used only to locate the menisci; only fluorescence montages
            // are cropped below.
            LxImage montage_image_w_ill_on = montages.Find(x => x.CaptureMode.Name == ImagingModeName.Metadata);
            // This second search takes the first-pass meniscus as its prior estimate and works on
            // the last scan instead of the levitation scan.
            Meniscus refined_lead_meniscus = Meniscus.FindLevitationLeadMeniscusFromMontage(montage_image_w_ill_on, ed.CartridgeDefinition, min_matching_score, lead_meniscus, false);
            TotalProgress += (0.1 * progress_per_sample);
            Meniscus refined_trail_meniscus = Meniscus.FindLevitationTrailMeniscusFromMontage(montage_image_w_ill_on, ed.CartridgeDefinition, min_matching_score, trail_meniscus, false);
            TotalProgress += (0.1 * progress_per_sample);

            if (refined_lead_meniscus != null)
            {
                // The lead location is the right edge of the meniscus box, so the crop starts just
                // after the lead meniscus.
                lead_meniscus_location = (int)(refined_lead_meniscus.MeniscusLocation.Origin.X + refined_lead_meniscus.MeniscusLocation.XSize);
                LCLog.Debug($"Leading Meniscus in Display Image found using refined meniscus : Meniscus Position = {lead_meniscus_location}");
            }
            else if (lead_meniscus != null)
            {
                lead_meniscus_location = (int)(lead_meniscus.MeniscusLocation.Origin.X + lead_meniscus.MeniscusLocation.XSize);
                LCLog.Debug($"Leading Meniscus in Display Image found using meniscus from 2nd scan: Meniscus Position = {lead_meniscus_location}");
            }
            else
            {
                // The bubble search is limited to the left third of the montage and is the third
                // choice, after the refined and first-pass menisci.
                Bubble bubble = Bubble.FindBubble(montage_image_w_ill_on.ImageFromROI(0, 0, montage_image_w_ill_on.ImageWidth / 3, montage_image_w_ill_on.ImageHeight), left_vicinity_limit, min_bubble_height_pixels, subsample, 0, 255, ThresholdType.Triangle);
                if (bubble.IsBubbleFound)
                {
                    lead_meniscus_location = left_vicinity_limit + (int)(bubble.BubbleLocation.Origin.X + bubble.BubbleLocation.XSize);
                    LCLog.Debug($"Leading Meniscus in Display Image found using Bubble: Bubble Position = {lead_meniscus_location}");
                }
                else
                {
                    // When no bubble is found either, the lead location falls back to one fifth of
                    // the width. For a 3000-pixel montage that is 600.
                    lead_meniscus_location = montage_image_w_ill_on.ImageWidth / 5;
                    LCLog.Debug($"Leading Meniscus in Display Image found using default: Default Position = {lead_meniscus_location}");
                }
            }

            if (refined_trail_meniscus != null)
            {
                // trailMeniscusLocation holds a width measured from the lead location, not an
                // absolute column. The crop therefore ends at the left edge of the trail meniscus.
                trailMeniscusLocation = (int)refined_trail_meniscus.MeniscusLocation.Origin.X - lead_meniscus_location;
                LCLog.Debug($"Trailing Meniscus in Display Image found using refined meniscus : Meniscus Position = {lead_meniscus_location + trailMeniscusLocation}");
            }
            else if (trail_meniscus != null)
            {
                trailMeniscusLocation = (int)trail_meniscus.MeniscusLocation.Origin.X - lead_meniscus_location;
                LCLog.Debug($"Trailing Meniscus in Display Image found using meniscus from 2nd scan : Meniscus Position = {lead_meniscus_location + trailMeniscusLocation}");
            }
            else
            {
                // Start column of the right third of the montage; the bubble X found in that
                // window is shifted by this value to become an absolute column.
                int right_vicinity_limit = montage_image_w_ill_on.ImageWidth - (montage_image_w_ill_on.ImageWidth / 3);
                Bubble bubble = Bubble.FindBubble(montage_image_w_ill_on.ImageFromROI(right_vicinity_limit, 0, montage_image_w_ill_on.ImageWidth / 3, montage_image_w_ill_on.ImageHeight), 0, min_bubble_height_pixels, subsample, 0, 255, ThresholdType.Triangle);
                if (bubble.IsBubbleFound)
                {
                    trailMeniscusLocation = (right_vicinity_limit + (int)bubble.BubbleLocation.Origin.X) - lead_meniscus_location;
                    LCLog.Debug($"Trailing Meniscus in Display Image found using Bubble: Bubble Position = {lead_meniscus_location + trailMeniscusLocation}");
                }
                else
                {
                    // Default width that leaves one fifth of the image on the right. For a width
                    // of 3000 with the lead at 600, this gives 3000 − 600 − 600 = 1800, so the
                    // crop spans columns 600–2400.
                    trailMeniscusLocation = montage_image_w_ill_on.ImageWidth - lead_meniscus_location - (montage_image_w_ill_on.ImageWidth / 5);
                    LCLog.Debug($"Trailing Meniscus in Display Image found using default: Default Position = {lead_meniscus_location + trailMeniscusLocation}");
                }
            }

            // The crop box spans the full height, and its width comes from trailMeniscusLocation;
            // the same box is applied to every fluorescence montage.
            displayROI = new Box2D(new Point2D(lead_meniscus_location, 0), trailMeniscusLocation, montage_image_w_ill_on.ImageHeight);

            //Extract LeadMeniscus and TrailMeniscus for each image in montages and each imaging mode (where Incandescent is Metadata)
            List<LxImage> selected_ss_imgs = new List<LxImage>();
            // The images are sorted by AnalysisOrder, so the crops, and the profile results built
            // from them, follow that mode order.
            foreach (LxImage img in montages.Where(x => x.CaptureMode.IsFluorescence).ToList().OrderBy(x => AnalysisOrder(x.CaptureMode.Name)).ToList())
            {
                LxImage xcut = img.ImageFromROI((int)displayROI.Origin.X, 0, (int)displayROI.XSize, img.ImageHeight);
                selected_ss_imgs.Add(xcut);
            }
            return selected_ss_imgs;
        }
        private List<LxImage> AutoContrastAndSubsampleResultImage(List<LxImage> images, Common.Range autocontrast_yrange_mm)
        {
            // Every display image is subsampled by this factor before auto-contrast is applied.
            int subsampling_factor = 2; // subsample the 20x images by this factor for display and analysis 

            List<LxImage> ss_images = new List<LxImage>();
            for (int i = 0; i < images.Count; i++)
            {
                LxImage img = images[i].Subsample(subsampling_factor);
                // The auto-contrast row band is converted with the resolution of the subsampled
                // image's capture mode.
                int autocontrast_yrange_pixels_start = (int)(autocontrast_yrange_mm.Start / img.CaptureMode.PixelResolution.Y);
                int autocontrast_yrange_pixels_end = (int)(autocontrast_yrange_mm.End / img.CaptureMode.PixelResolution.Y);

                // The band covers the full image width and runs from the start row to the end row.
                // The contrast statistics are taken only from the rows inside it.
                Box2D YRange = new Box2D(new Point2D(0, autocontrast_yrange_pixels_start), img.ImageWidth, (autocontrast_yrange_pixels_end - autocontrast_yrange_pixels_start));

                if (img != null)
                {
                    // The contrast limits depend only on the imaging mode, so all images of one
                    // mode use the same limits.
                    var autocontrast_range = LxImage.GetAutoContrastMinMax(img.CaptureMode.Name);
                    img = img.AutoContrast(out Common.Range _, autocontrast_range.Start, autocontrast_range.End, YRange);

                    ss_images.Add(img);
                }
            }
            return ss_images;
        }

        /// <summary>
        /// Gives the sort key for display and profile order: DartClassic comes first, Multifluor
        /// second, and every other mode or null last. Because OrderBy keeps ties in their original
        /// order, modes ranked 3 stay in montage order.
        /// </summary>
        private int AnalysisOrder(ImagingModeName? name)
        {
            var order = 3;
            if (name == ImagingModeName.DartClassic)
                order = 1;
            else if (name == ImagingModeName.Multifluor)
                order = 2;

            return order;
        }

        /// <summary>
        /// Uses the same eligibility test as AnalyzeRun, so the count matches the number of samples
        /// actually processed and the progress shares add up to 1.
        /// </summary>
        public override int GetNumberOfEligibeSamples(ExperimentData experimentData)
        {
            int numberOfSamplesForAnalysis = 0;
            foreach (ExperimentSampleData sample in experimentData.Samples)
            {
                if (IsSampleEligible(sample, experimentData))
                {
                    numberOfSamplesForAnalysis++;
                }
            }
            return numberOfSamplesForAnalysis;
        }
        public override bool IsSampleEligible(ExperimentSampleData sa, ExperimentData experimentData)
        {
            // A sample is eligible when it is enabled and its channel has at least one
            // full-channel scan image in a fluorescence capture mode. Metadata-only images do not
            // count.
            return (sa.Enabled && experimentData.RawChannelImages.FirstOrDefault(x => x.ChannelInfo.Channel == sa.Channel && x.ChannelInfo.ChannelScanType == ScanType.FullChannel && x.CaptureMode.IsFluorescence) != null);
        }
    }
}
