using System;
using System.Collections.Generic;
using System.Linq;

using BranoTro.Common;
using BranoTro.Experiment;

using log4net;
using BranoTro.Common.Strings.Properties;
using BranoTro.ImageProcessing;
using BranoTro.ImageProcessing.Utilities;
using System.Drawing;
using Emgu.CV;

namespace BranoTro.Analysis
{
    public class FractionationAnalysis: AnalysisBase
    {
        public static List<AnalysisParameter> AnalysisParameters { get; } = AnalysisParameter.GetAnalysisParameters(AnalysisType.Fractionation);

        //
        // Properties
        //
        private double _totalProgress = 0;
        /// <summary>
        /// Setting the value raises ReportProgress with the total fraction in 0..1.
        /// </summary>
        private double TotalProgress
        {
            get { return _totalProgress; }
            set 
            { 
                _totalProgress = value;

                if (ReportProgress != null)
                {
                    ReportProgress(_totalProgress);
                }
            }
        }
        
        /// <summary>
        /// Call back to report progress
        /// </summary>
        public Action<double> ReportProgress;
        
        #region Public Class Methods
        /// <summary>
        /// This function is called by AnalysisWorker.
        /// It only looks at processed channel image files for scan Type 1 and raw channel image files for scan type 5
        /// Raw channel image files for scan type 5 are used for background subtraction.
        /// </summary>
        public override AnalysisResult AnalyzeRun(ExperimentData experimentData)
        {
            // 2nd scan processed images are used during profile calculation
            List<LxImage> processed_fullchannel_imgs = experimentData.ProcessedChannelImages.Where(x => x.ChannelInfo.ChannelScanType == ScanType.ExperimentScan_2nd).ToList();
            // 5th scan raw images are used for background subtraction
            List<LxImage> raw_sampleflowchannel_imgs = experimentData.RawChannelImages.Where(x => x.ChannelInfo.ChannelScanType == ScanType.FlowScan_5th).ToList();

            // At least a few 2nd scan and 5th scan images need to be available.  If they are not found, something is wrong with the data.
            if ((processed_fullchannel_imgs == null || !processed_fullchannel_imgs.Any()) || (raw_sampleflowchannel_imgs == null || !raw_sampleflowchannel_imgs.Any()))
            {
                throw new NullReferenceException(BranoTro.Common.Strings.Properties.BranoTroStrings.ERROR_NoFractionationAnalysisData);
            }

            // At this point, the data has been confirmed.
            AnalysisResult analysis_result = new (AnalysisType.Fractionation, experimentData);

            // Iterate through the samples
            int num_eligible_samples = GetNumberOfEligibeSamples(experimentData);

            // Progress is also advanced inside each sample. The finally block then snaps it to the
            // exact fraction of completed samples, even when a sample throws.
            TotalProgress = 0;
            // With zero eligible samples this division yields infinity, but the loop body never
            // runs.
            double progress_per_sample = 1.0 / num_eligible_samples;
            double progress = 0;

            foreach (ExperimentSampleData sample in experimentData.Samples)
            {
                // Only run analysis on the eligible, enabled, samples
                if (!IsSampleEligible(sample, experimentData))
                {
                    continue;
                }

                // Perform the analysis for the sample
                try
                {
                    FractionationSampleResult sample_analysis_result = PerformFractionationAnalysis(sample, experimentData, AnalysisParameters, processed_fullchannel_imgs, raw_sampleflowchannel_imgs, progress_per_sample);

                    // A null sample result is treated as a failure and aborts the whole run.
                    if (sample_analysis_result != null) analysis_result.SampleResults.Add(sample_analysis_result);
                    else throw new Exception(string.Format(BranoTroStrings.SampleAnalysisFailed, sample.Name));
                }
                catch (Exception exception)
                {
                    throw exception;
                }
                finally
                {
                    progress++;
                    TotalProgress = progress / num_eligible_samples;
                }
            }

            return analysis_result;
        }

        /// <summary>
        /// A sample is eligible only if it is enabled and has at least one 5th scan raw image on
        /// its channel.
        /// </summary>
        public override bool IsSampleEligible(ExperimentSampleData sample, ExperimentData experimentData)
        {
            // Do any analysis only if the sample is enabled
            if (!sample.Enabled) return false;

            // All samples without any 5th scan raw images are not processed
            if (experimentData.RawChannelImages.FirstOrDefault(x => x.ChannelInfo.Channel == sample.Channel &&  x.ChannelInfo.ChannelScanType == ScanType.FlowScan_5th) == null) return false;

            return true;
        }

        public override int GetNumberOfEligibeSamples(ExperimentData experimentData)
        { 
            int cnt = 0;

            // Count the number of eligible, enabled, samples
            foreach (ExperimentSampleData sample in experimentData.Samples)
            {
                // Check if the sample is eligible
                if (IsSampleEligible(sample, experimentData)) cnt++;
            }

            return cnt;
        }

        #endregion

        #region Private Class Methods

        private FractionationSampleResult PerformFractionationAnalysis(ExperimentSampleData sample, ExperimentData experimentData, List<AnalysisParameter> analysisParameters, List<LxImage> processedFullChannelImages, List<LxImage> rawSampleFlowChannelImages, double progressPerSample)
        {
            // Start Analysis
            LCLog.Debug(string.Format("Start Fractionation Analysis : Experiment Name = {0}, Sample Name = {1}, Channel = {2}", experimentData.ExperimentName, sample.Name, sample.Channel));

            // Only take the 5th scan brightfield images of this sample
            List<LxImage> raw_sample_flow_images = rawSampleFlowChannelImages.Where(x => x.ChannelInfo.Channel == sample.Channel).Where(x => x.CaptureMode.Name == ImagingModeName.Brightfield).OrderBy(x => x.ChannelInfo.CartridgeScanIndex).ToList();

            if (raw_sample_flow_images == null || !raw_sample_flow_images.Any())
            {
                throw new NullReferenceException(BranoTroStrings.ERROR_NoFractionationAnalysisData);
            }

            // Variables to find levitation meniscus from 2nd scan
            int subsample = 1;
            int levitation_scan_idx = 2;
            double min_matching_score = 0.75;
            double subsequent_min_matching_score = 0.5;
            int background_outlier_threshold = 20;
            int background_avg_filter_size = 5;
            bool is_outlier_bright = false;

            // Load Analysis parameters
            string cartridge_parameter_type = experimentData.CartridgeDefinition.CartridgeParameterType;
            LxImage bkgd_img;
            Point2D bkgd_img_cropped_from_xy = null;
            string analysis_alert_msg = "";
            AnalysisParameterDouble num_darkframes = (AnalysisParameterDouble)AnalysisParameter.FindParameter(analysisParameters, cartridge_parameter_type, "NumberOfDarkArtifactImageThreshold");
            AnalysisParameterDouble min_bubble_height_mm = (AnalysisParameterDouble)AnalysisParameter.FindParameter(analysisParameters, cartridge_parameter_type, "MinimumBubbleHeightInMM");
            bool bubble_free_frame_found = false;
            List<Bubble> bubbles_per_darkframe = new();

            // Keep names for images in list
            List<LxImage> images_to_save = new();

            // 5th scan images cropped to the channel of this sample
            List<LxImage> sample_flow_images = new();

            // Only take 2nd scan images for now in this fractionation analysis
            List<LxImage> processed_sample_images = processedFullChannelImages.Where(x => x.ChannelInfo.Channel == sample.Channel).Where(x => x.CaptureMode.Name == ImagingModeName.Brightfield).OrderBy(x => x.ChannelInfo.CartridgeScanIndex).ToList();

            // Find the 2nd scan of the sample for marker to find lead meniscus, and trail meniscus
            LxImage levitation_img = processed_sample_images.Find(x => x.ChannelInfo.CartridgeScanIndex == levitation_scan_idx);
            // The levitation scan is looked up by CartridgeScanIndex 2. The loaded image data is
            // cached on the image object.
            if (levitation_img.ImageData == null)
            {
                // Attempt to load the missing image
                if (!levitation_img.RetrieveImageData(experimentData.ExperimentFullPathFolderName, levitation_img.ImageFilename))
                {
                    throw new Exception(string.Format(BranoTroStrings.MissingImageForAnalysis, levitation_img.ImageFilename));
                }
            }

            // Step #1: find droplet sample flow early meniscus 
            Meniscus levitationLeadMeniscus = BranoTro.ImageProcessing.Meniscus.FindLevitationLeadMeniscusFromMontage(levitation_img, experimentData.CartridgeDefinition, min_matching_score, null);

            // Progress budget per sample: 0.05 + 0.05 for the levitation menisci, 0.4 spread
            // across flow frames, 0.1 each for three flow menisci, background, and profile. The
            // total is 1.0.
            TotalProgress += 0.05 * progressPerSample;

            // Step #2: find droplet sample flow trail meniscus 
            Meniscus levitationTrailMeniscus = BranoTro.ImageProcessing.Meniscus.FindLevitationTrailMeniscusFromMontage(levitation_img, experimentData.CartridgeDefinition, min_matching_score, null);

            TotalProgress += 0.05 * progressPerSample;

            LxImage processed_sample_img_full_display = GenerateDisplayImage(processed_sample_images, experimentData, levitationLeadMeniscus, levitationTrailMeniscus, min_bubble_height_mm.Value);
            images_to_save.Add(processed_sample_img_full_display);

            // Step #3: extract 5th scan images
            double progress_per_flow_image = 0.4 * progressPerSample / raw_sample_flow_images.Count;
            ImageTransform channel_transform = null;
            foreach (LxImage raw_sample_flow_img in raw_sample_flow_images)
            {
                if (raw_sample_flow_img.ImageData == null)
                {
                    // Attempt to load the missing image
                    if (!raw_sample_flow_img.RetrieveImageData(experimentData.ExperimentFullPathFolderName, raw_sample_flow_img.ImageFilename))
                    {
                        throw new Exception(string.Format(BranoTroStrings.MissingImageForAnalysis, raw_sample_flow_img.ImageFilename));
                    }
                }
                // Getting the separation channels and cropping only the one for this sample
                List<LxImage> raw_sample_flow_img_frame = new() { raw_sample_flow_img };

                // Crops the channel for this sample from each 5th scan frame using the first
                // separation channel's geometry. Only the first returned image is kept.
                sample_flow_images.Add(BranoTro.ImageProcessing.Montage.ExtractChannelFixedPositionImagesForEachImagingMode(raw_sample_flow_img_frame, experimentData.CartridgeDefinition.SeparationChannels[0].SeparationChannel.YSize, experimentData.CartridgeDefinition.SeparationChannels[0].SplitterLength, cartridge_parameter_type, experimentData.ImageTransforms.ToList(), subsample, false, ref bkgd_img_cropped_from_xy, ref channel_transform, false).First());

                TotalProgress += progress_per_flow_image;
            }

            // Step #4: find droplet sample flow lead meniscus of the 5th scan

            double flow_distance_per_sec_mm = experimentData.CartridgeDefinition.GetFlowDistancePerSec(); // generates mm per sec
            AnalysisParameterDouble sampleflow_leadmeniscus_estimated_duration = (AnalysisParameterDouble)AnalysisParameter.FindParameter(analysisParameters, cartridge_parameter_type, "SampleflowLeadMeniscusEstimatedDuration"); // in secs

            Meniscus sampleflow_early_leadmeniscus = BranoTro.ImageProcessing.Meniscus.FindSampleFlowEarlyLeadMeniscus(sample_flow_images, experimentData.CartridgeDefinition, sampleflow_leadmeniscus_estimated_duration.Value, min_matching_score, levitationLeadMeniscus, true);
            TotalProgress += 0.1 * progressPerSample;

            Meniscus sampleflowLeadMeniscus = BranoTro.ImageProcessing.Meniscus.FindSampleFlowLeadMeniscus(sample_flow_images, experimentData.CartridgeDefinition, sampleflow_leadmeniscus_estimated_duration.Value, subsequent_min_matching_score, false);
            TotalProgress += 0.1 * progressPerSample;

            Meniscus sampleflowTrailMeniscus = BranoTro.ImageProcessing.Meniscus.FindSampleFlowTrailMeniscus(sample_flow_images, experimentData.CartridgeDefinition, min_matching_score, false);
            TotalProgress += 0.1 * progressPerSample;

            // Step #5: Load the background and profile parameters
            AnalysisParameterRange profileCalculationYRangeParameter = (AnalysisParameterRange)AnalysisParameter.FindParameter(analysisParameters, cartridge_parameter_type, "ProfileCalculationYRangeInMM");
            AnalysisParameterDouble maximumBackgroundCorrectionFactor = (AnalysisParameterDouble)AnalysisParameter.FindParameter(analysisParameters, cartridge_parameter_type, "MaximumBackgroundCorrectionFactor");

            AnalysisParameterRange exclusionBackgroundYRangeParameter = (AnalysisParameterRange)AnalysisParameter.FindParameter(analysisParameters, cartridge_parameter_type, "ExclusionBackgroundYRangeInMM");
            
            {
                int start_idx = 1;
                // The background window ends one scan before the trail meniscus scan. This keeps
                // the trailing sample edge out of the background.
                int end_idx = sample_flow_images.Find(x => x.ChannelInfo.CartridgeScanIndex == sampleflowTrailMeniscus.CartridgeScanIndex).ChannelInfo.CartridgeScanIndex - 1;

                double diff = 0;
                // start_idx becomes the first scan whose cumulative time since the first frame
                // exceeds the estimated lead meniscus duration. If that time is never exceeded,
                // start_idx stays 1.
                for (int i = 1; i < sample_flow_images.Count; i++)
                {
                    diff += (sample_flow_images[i].CaptureTime.DateTime - sample_flow_images[i - 1].CaptureTime.DateTime).TotalSeconds;
                    if (diff > sampleflow_leadmeniscus_estimated_duration.Value)
                    {
                        start_idx = sample_flow_images[i].ChannelInfo.CartridgeScanIndex;
                        break;
                    }
                }

                List<LxImage> processed_slim_background_images = new();

                // Filter out all removed scans
                List<LxImage> processed_images = sample_flow_images.FindAll(x => start_idx <= x.ChannelInfo.CartridgeScanIndex && x.ChannelInfo.CartridgeScanIndex <= end_idx);

                // Calculate the bubbles first
                bubbles_per_darkframe = Bubble.FindBubbles(processed_images, (int)experimentData.ImageTransforms.ToList()[0].ROI.Origin.X, min_bubble_height_mm.Value);

                int bubble_cnt = 0;
                // Images without a bubble are used for the background
                for (int i = 0; i < processed_images.Count; ++i)
                {
                    // Frames with no bubble are the ones used for the background.
                    // bubble_free_frame_found records that at least one such frame exists, and later
                    // makes the profile skip the bubble frames.
                    if (!bubbles_per_darkframe[i].IsBubbleFound)
                    {
                        bubble_free_frame_found = true;
                        // Add this image to the background
                        processed_slim_background_images.Add(processed_images[i]);
                    }
                    else
                    {
                        bubble_cnt++;
                    }
                }

                // Issue warning if more than the allowed number of dark artifact images are present
                if (bubble_cnt >= num_darkframes.Value)
                {
                    analysis_alert_msg = BranoTroStrings.FractionationDarkArtifactWarning;
                }

                // Bubbles found in all scans. Use the entire scans
                if (processed_slim_background_images.Count == 0)
                {
                    bubble_free_frame_found = false;
                    processed_slim_background_images = processed_images;
                }

                Range exclude_yrange = exclusionBackgroundYRangeParameter?.Value;
    
                // Step #6: Generate background by subtracting all processed 5th scan images
                bkgd_img = BranoTro.ImageProcessing.Background.Extract(processed_slim_background_images, BackgroundExtractionMethod.MaxAndMedian, exclude_yrange, maximumBackgroundCorrectionFactor.Value);

                // Do smoothing to remove noise (and remove any jaggedness due to similar structure as droplet across background and fillat)
                bkgd_img = AnalysisUtils.SmoothBackground(bkgd_img, background_avg_filter_size, background_outlier_threshold, is_outlier_bright, background_avg_filter_size, exclude_yrange);
            }
            TotalProgress += 0.1 * progressPerSample;

            // Step #7
            // Apply mask for the sample-flow early lead meniscus to the first image of the list
            ApplyMeniscusBinaryMask(sample_flow_images, bkgd_img, sampleflow_early_leadmeniscus);

            // Step #8
            // Subtract the bkgd_img from the images
            Range profileCalculationYRange = profileCalculationYRangeParameter.Value;
            Point2D[] flow_profile;

            flow_profile = SubtractBackgroundAndGetProfile(sample_flow_images, bkgd_img, bubbles_per_darkframe, sampleflow_early_leadmeniscus, sampleflowLeadMeniscus, sampleflowTrailMeniscus, profileCalculationYRange, flow_distance_per_sec_mm, bubble_free_frame_found);
            
            // Get specific analysis parameters for profiles
            AnalysisParameterDouble neighbor_merge_window_mm = (AnalysisParameterDouble)AnalysisParameter.FindParameter(analysisParameters, cartridge_parameter_type, "CurveSmoothingMergeWindowInMM");
            AnalysisParameterDouble min_relative_peak_prominence_parameter = (AnalysisParameterDouble)AnalysisParameter.FindParameter(analysisParameters, cartridge_parameter_type, "ProminentPeakFactor");

            // Filter profile
            Point2D[] smoothed_flow_profile = flow_profile;
            // Smoothing is only applied when the exclusion range parameter exists. Otherwise the
            // raw profile is returned. The 0.05 passed in is a fixed argument, not a loaded
            // parameter.
            if (exclusionBackgroundYRangeParameter != null)
            {
                smoothed_flow_profile = AnalysisUtils.SmoothDensityProfileCurve(bkgd_img, flow_profile, exclusionBackgroundYRangeParameter.Value, neighbor_merge_window_mm.Value, min_relative_peak_prominence_parameter.Value, 0.05, out List<int> peak_indices);
            }

            TotalProgress += 0.1 * progressPerSample;

            // We can now export the code for the sample
            FractionationSampleResult sampleAnalysisResult = new(AnalysisType.Fractionation, cartridge_parameter_type, sample.Name, sample.Channel, sample.AgentConcentration, sample.SplitValue, smoothed_flow_profile, images_to_save, analysis_alert_msg);

            // The raw frame pixel data is dropped after each sample to bound memory. Later samples
            // reload it through RetrieveImageData if it is needed.
            foreach(LxImage image in raw_sample_flow_images)
            {
                image.ImageData = null;
            }

            GC.Collect();

            // End analysis
            AnalysisBase.LCLog.Debug(string.Format("End Fractionation Analysis : Experiment Name = {0}, Sample Name = {1}, Channel = {2}", experimentData.ExperimentName, sample.Name, sample.Channel));

            return sampleAnalysisResult;
        }

        /// <summary>
        /// Generate image to append to all the processed second scan images. 
        /// This processed scan images will be used to identify the border of the droplet/particle zone so the background image can be generated
        /// </summary>
        private LxImage GenerateDisplayImage(List<LxImage> processed_smple_imgs, ExperimentData ed, Meniscus levitationLeadMeniscus, Meniscus levitationTrailMeniscus, double min_bubble_height_mm)
        {
            // Variables to find levitation meniscus from 2nd scan
            int subsample = 1;
            int bubble_search_offset_x = 100;
            double min_bubble_height_px = min_bubble_height_mm / processed_smple_imgs[0].CaptureMode.PixelResolution.Y;

            // Find the last image and try to find the lead levitation meniscus
            int DISPLAY_IMAGE_IDX = processed_smple_imgs.Count;
            LxImage img = processed_smple_imgs.Find(x => x.ChannelInfo.CartridgeScanIndex == DISPLAY_IMAGE_IDX);
            if (img.ImageData == null)
            {
                // Attempt to load the missing image
                if (!img.RetrieveImageData(ed.ExperimentFullPathFolderName, img.ImageFilename))
                {
                    throw new Exception(string.Format(BranoTroStrings.MissingImageForAnalysis, img.ImageFilename));
                }
            }

            double min_matching_score = 0.75;

            Meniscus levitationLeadMeniscusDisplayImage = BranoTro.ImageProcessing.Meniscus.FindLevitationLeadMeniscusFromMontage(img, ed.CartridgeDefinition, min_matching_score, levitationLeadMeniscus, false);
            Meniscus levitationTrailMeniscusDisplayImage = BranoTro.ImageProcessing.Meniscus.FindLevitationTrailMeniscusFromMontage(img, ed.CartridgeDefinition, min_matching_score, levitationTrailMeniscus, false);

            #region Generate Lead Edge Meniscus

            int WIDTH_BUBBLE_SEARCH = img.ImageWidth / 3;
            int xshift = 0;
            // Lead edge priority: the meniscus refined on this image, then the 2nd scan meniscus,
            // then a bubble in the left third, then one fifth of the width.
            if (levitationLeadMeniscusDisplayImage != null)
            {
                xshift = (int)(levitationLeadMeniscusDisplayImage.MeniscusLocation.Origin.X + levitationLeadMeniscusDisplayImage.MeniscusLocation.XSize);
                AnalysisBase.LCLog.Debug(string.Format("Leading Meniscus in Display Image found using refined meniscus : Meniscus Position = {0}", xshift));
            }
            else if (levitationLeadMeniscus != null)
            {
                xshift = (int)(levitationLeadMeniscus.MeniscusLocation.Origin.X + levitationLeadMeniscus.MeniscusLocation.XSize);
                AnalysisBase.LCLog.Debug(string.Format("Leading Meniscus in Display Image found using meniscus from 2nd scan: Meniscus Position = {0}", xshift));
            }
            else
            {
                int ROIWIDTH = WIDTH_BUBBLE_SEARCH;
                int ROIXLOC = 0;

                Bubble bubble = Bubble.FindBubble(img.ImageFromROI(ROIXLOC, 0, ROIWIDTH, img.ImageHeight), bubble_search_offset_x, min_bubble_height_px, subsample, 0, byte.MaxValue, Emgu.CV.CvEnum.ThresholdType.Triangle);

                if (bubble.IsBubbleFound)
                {
                    // The bubble position is relative to the search region, so add the search offset
                    xshift = bubble_search_offset_x + (int)(bubble.BubbleLocation.Origin.X + bubble.BubbleLocation.XSize);
                    AnalysisBase.LCLog.Debug(string.Format("Leading Meniscus in Display Image found using Bubble: Bubble Position = {0}", xshift));
                }
                else
                {
                    xshift = img.ImageWidth / 5;
                    AnalysisBase.LCLog.Debug(string.Format("Leading Meniscus in Display Image found using default: Default Position = {0}", xshift));
                }
            }
            #endregion

            #region Generate Trail Edge Meniscus
            int zoom_width;
            // zoom_width is measured from xshift, so the crop runs from the lead edge to the trail
            // edge. The default leaves one fifth of the width on the right.
            if (levitationTrailMeniscusDisplayImage != null)
            {
                zoom_width = (int)(levitationTrailMeniscusDisplayImage.MeniscusLocation.Origin.X) - xshift;
                AnalysisBase.LCLog.Debug(string.Format("Trailing Meniscus in Display Image found using refined meniscus : Meniscus Position = {0}", xshift + zoom_width));
            }
            else if (levitationTrailMeniscus != null)
            {
                zoom_width = (int)(levitationTrailMeniscus.MeniscusLocation.Origin.X) - xshift;
                AnalysisBase.LCLog.Debug(string.Format("Trailing Meniscus in Display Image found using meniscus from 2nd scan : Meniscus Position = {0}", xshift + zoom_width));
            }
            else
            {
                // Determine where trail edge begins
                int ptrail_edge = img.ImageWidth - img.ImageWidth / 3;

                // ROI is in terms of orginal image width
                int ROIWIDTH = WIDTH_BUBBLE_SEARCH;
                int ROIXLOC = ptrail_edge;

                Bubble bubble = Bubble.FindBubble(img.ImageFromROI(ROIXLOC, 0, ROIWIDTH, img.ImageHeight), 0, min_bubble_height_px, subsample, 0, byte.MaxValue, Emgu.CV.CvEnum.ThresholdType.Triangle);

                if (bubble.IsBubbleFound)
                {
                    // The bubble position is relative to the search region, so add the trail edge position
                    zoom_width = ptrail_edge + (int)(bubble.BubbleLocation.Origin.X) - xshift;
                    AnalysisBase.LCLog.Debug(string.Format("Trailing Meniscus in Display Image found using Bubble: Bubble Position = {0}", xshift + zoom_width));
                }
                else
                {
                    zoom_width = img.ImageWidth - xshift - img.ImageWidth / 5;
                    AnalysisBase.LCLog.Debug(string.Format("Trailing Meniscus in Display Image found using default: Default Position = {0}", xshift + zoom_width));
                }
            }
            #endregion

            // Generate the image
            return img.ImageFromROI(xshift, 0, zoom_width, img.ImageHeight);
        }

        /// <summary>
        /// Mask the bright image with sample flow early meniscus
        /// </summary>
        private void ApplyMeniscusBinaryMask(List<LxImage> images, LxImage bkgd_img, Meniscus sampleflow_early_leadmeniscus)
        {

            LxImage early_lead_img;
            Mat early_lead_mat;
            Mat bkgd_mat;

            Mat bkgd_mask_mat = new Mat();
            Mat bkgd_I_mat = new Mat();

            // When no early lead meniscus is found, the images are left unchanged.
            if (sampleflow_early_leadmeniscus.IsMeniscusFound)
            {
                int sampleflow_early_leadmeniscus_index = images.FindIndex(x => x.ChannelInfo.CartridgeScanIndex == sampleflow_early_leadmeniscus.CartridgeScanIndex);
                // A copy is taken because the list entry is replaced below, while its ChannelInfo,
                // CaptureMode and CaptureTime are still needed afterwards.
                early_lead_img = images[sampleflow_early_leadmeniscus_index].Copy(true);

                early_lead_mat = LxImage.LxImageToCvImage(early_lead_img, Emgu.CV.CvEnum.DepthType.Cv16U);
                Mat sf_early_lm_mask_mat = LxImage.LxImageToCvImage(sampleflow_early_leadmeniscus.MeniscusMask, Emgu.CV.CvEnum.DepthType.Cv16U);
                
                // Convert the background image
                bkgd_mat = LxImage.LxImageToCvImage(bkgd_img, Emgu.CV.CvEnum.DepthType.Cv16U);

                // Get sample channel image that covers the lead meniscus
                Rectangle roi_lead_meniscus = new Rectangle((int)sampleflow_early_leadmeniscus.MeniscusLocation.Origin.X, 0, sf_early_lm_mask_mat.Cols,  early_lead_img.ImageHeight);

                // Crop the region of interest (Lead edge) from the first image of the list
                Mat roi_leadmeniscus_mat = ImageProcessingUtils.CropImage(early_lead_mat, roi_lead_meniscus);

                // Apply a binary mask to mask out that black parts of the mask and thus keep the pixel values from the original image
                CvInvoke.BitwiseAnd(roi_leadmeniscus_mat, sf_early_lm_mask_mat, roi_leadmeniscus_mat);

                // Invert the lead edge mask so as to black out the parts that were kept above
                CvInvoke.BitwiseNot(sf_early_lm_mask_mat, bkgd_mask_mat);

                // Crop an area covering the lead edge from the background image
                Mat background_cropped_leadmeniscus_mat = ImageProcessingUtils.CropImage(bkgd_mat, roi_lead_meniscus);

                // Black out the parts where the lead meniscus resides
                CvInvoke.BitwiseAnd(background_cropped_leadmeniscus_mat, bkgd_mask_mat, background_cropped_leadmeniscus_mat);

                // Add the two together
                CvInvoke.Add(roi_leadmeniscus_mat, background_cropped_leadmeniscus_mat, bkgd_I_mat);

                // Crop the section covering images to the left of the lead meniscus - if sample flow start marker is not on this leftmost column
                roi_lead_meniscus = new Rectangle(0, 0, (int)sampleflow_early_leadmeniscus.MeniscusLocation.Origin.X, early_lead_img.ImageHeight);
                if (roi_lead_meniscus.Width > 0)
                {
                    roi_leadmeniscus_mat = ImageProcessingUtils.CropImage(early_lead_mat, roi_lead_meniscus);
                    CvInvoke.HConcat(roi_leadmeniscus_mat, bkgd_I_mat, bkgd_I_mat);
                }

                // Crop the section covering images to the right of the lead meniscus - if sample flow start marker is not on this rightmost column
                int remaing_width_pos = (int)(sampleflow_early_leadmeniscus.MeniscusLocation.Origin.X + sampleflow_early_leadmeniscus.MeniscusLocation.XSize);
                int remaing_width = early_lead_img.ImageWidth - remaing_width_pos;

                roi_lead_meniscus = new Rectangle(remaing_width_pos, 0, remaing_width, early_lead_img.ImageHeight);
                if (roi_lead_meniscus.Width > 0)
                {
                    roi_leadmeniscus_mat = ImageProcessingUtils.CropImage(early_lead_mat, roi_lead_meniscus);
                    CvInvoke.HConcat(bkgd_I_mat, roi_leadmeniscus_mat, bkgd_I_mat);
                }

                // Finally store it back to the list
                images[sampleflow_early_leadmeniscus_index] = LxImage.CvImageToLxImage(bkgd_I_mat);

                // Add back the channel info
                images[sampleflow_early_leadmeniscus_index].ChannelInfo = early_lead_img.ChannelInfo;
                images[sampleflow_early_leadmeniscus_index].CaptureMode = early_lead_img.CaptureMode;
                images[sampleflow_early_leadmeniscus_index].CaptureTime = early_lead_img.CaptureTime;

                AnalysisUtils.DebugDisplayImage(bkgd_I_mat, null, "Masked Lead Mensicus Image");
            }
        }

        /// <summary>
        /// Subtract background from images found from the sample flow images.  Bubbles are found from those images.
        /// </summary>
        private Point2D[] SubtractBackgroundAndGetProfile(List<LxImage> images, LxImage bkgd_img, List<Bubble> imgs_with_bubbles, Meniscus sampleflowEarlyLeadMeniscus, Meniscus sampleflowLeadMeniscus, Meniscus sampleflowTrailMeniscus, Range profileCalculationRange, double flow_distance_per_sec_mm, bool is_bubble_present)
        {
            LxImage img, subtracted_img;
            Box2D roi = new Box2D();
            Point2D[] profile = new Point2D[bkgd_img.ImageHeight];

            // Keep track of the ROIs
            int roi_origin_x = 0;
            int roi_width = 0;

            // Include the cropped region in the grand profile
            int startScanIdx = sampleflowEarlyLeadMeniscus.IsMeniscusFound ? sampleflowEarlyLeadMeniscus.CartridgeScanIndex : sampleflowLeadMeniscus.CartridgeScanIndex;
            int endScanIdx = sampleflowTrailMeniscus.CartridgeScanIndex;

            double[] background_corrected_profile = new double[bkgd_img.ImageHeight];
            Array.Clear(background_corrected_profile, 0, background_corrected_profile.Length);

            // Number of pixels between the end of the early lead meniscus and the right edge of its scan
            int shifted_pixels = 0;

            // Get the shifted pixels to account for the unknown of the end of early lead meniscus to the start of the lead meniscus
            if (sampleflowEarlyLeadMeniscus.IsMeniscusFound && sampleflowLeadMeniscus.IsMeniscusFound == true && sampleflowEarlyLeadMeniscus.CartridgeScanIndex < sampleflowLeadMeniscus.CartridgeScanIndex)
            {
                LxImage early_lead_scan_img = images.Find(x => x.ChannelInfo.CartridgeScanIndex == sampleflowEarlyLeadMeniscus.CartridgeScanIndex);
                shifted_pixels = (int)(early_lead_scan_img.ImageWidth - (sampleflowEarlyLeadMeniscus.MeniscusLocation.Origin.X + sampleflowEarlyLeadMeniscus.MeniscusLocation.XSize));
            }

            // If early lead meniscus not found.  We will start counting from regular lead meniscus
            for (int scan_idx = startScanIdx; scan_idx < endScanIdx; scan_idx++)
            {
                // Skip images with a found bubble when bubbles are present
                if (imgs_with_bubbles.Exists(x => x.ScanIndex == scan_idx && x.IsBubbleFound) && is_bubble_present == true)
                {
                    continue;
                }

                // Get the scan corresponding to the scan number
                img = images.Find(x => x.ChannelInfo.CartridgeScanIndex == scan_idx);

                // Figure out the ROIs
                if (scan_idx == sampleflowEarlyLeadMeniscus.CartridgeScanIndex)
                {
                    // The scan where the sampleflow_early_leadmeniscus was found has been masked, so only the part from the meniscus on is used
                    roi_origin_x = (int)sampleflowEarlyLeadMeniscus.MeniscusLocation.Origin.X;
                    roi_width = img.ImageWidth - roi_origin_x;

                    roi = new Box2D(new Point2D(roi_origin_x, 0), roi_width, img.ImageHeight);
                }
                else if (scan_idx == sampleflowLeadMeniscus.CartridgeScanIndex)
                {
                    if (sampleflowLeadMeniscus.IsMeniscusFound)
                    {
                        // The ROI starts after the lead meniscus and is pushed right by
                        // shifted_pixels, the part already counted from the early lead scan. If
                        // that start falls at or past the image width, this scan contributes
                        // nothing.
                        roi_origin_x = (int)(sampleflowLeadMeniscus.MeniscusLocation.Origin.X + sampleflowLeadMeniscus.MeniscusLocation.XSize + shifted_pixels);
                        if (roi_origin_x < img.ImageWidth)
                        {
                            roi_width = img.ImageWidth - roi_origin_x;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        LxImage prev_img = images.Find(x => x.ChannelInfo.CartridgeScanIndex == scan_idx - 1);
                        roi_origin_x = img.ImageWidth - (int)(flow_distance_per_sec_mm * (img.CaptureTime.DateTime - prev_img.CaptureTime.DateTime).TotalSeconds / img.CaptureMode.PixelResolution.X);
                        roi_width = img.ImageWidth - roi_origin_x;
                    }

                    roi = new Box2D(new Point2D(roi_origin_x, 0), roi_width, img.ImageHeight);
                }    // block is to exclude dark portion that is covered by the previous subtracted image
                else if (scan_idx > sampleflowLeadMeniscus.CartridgeScanIndex)
                { 
                    LxImage prev_img = images.Find(x => x.ChannelInfo.CartridgeScanIndex == scan_idx - 1);
                    // Each later scan contributes only the strip that flowed in since the previous
                    // frame. The rest of that frame is already covered by the earlier frame. The
                    // width is mm/s × seconds ÷ mm per pixel, measured back from the right edge.
                    roi_width = (int)(flow_distance_per_sec_mm * (img.CaptureTime.DateTime - prev_img.CaptureTime.DateTime).TotalSeconds / img.CaptureMode.PixelResolution.X);

                    roi = new Box2D(new Point2D(img.ImageWidth - roi_width, 0), roi_width, img.ImageHeight);
                }
                else
                {
                    continue;
                }

                // Subtract the background
                subtracted_img = AnalysisUtils.GetSubtractedImage(bkgd_img, img, roi);

                // Get its vertical profile
                double[] profile_temp = subtracted_img.GetVerticalProfile();

                // Add this to the total profile
                background_corrected_profile = background_corrected_profile.Zip(profile_temp, (a, b) => a + b).ToArray();

            }

            // Get the respective indices
            int min_idx = (int)Math.Round((profileCalculationRange.Start) / images[0].CaptureMode.PixelResolution.Y);
            int max_idx = (int)Math.Round((profileCalculationRange.End) / images[0].CaptureMode.PixelResolution.Y);

            // Convert to physical units
            for (int i = 0; i < background_corrected_profile.Length; i++)
            {
                profile[i] = new Point2D();
                // X is the row's offset from the image centre in mm. Rows above the centre are
                // negative, so the profile is centred on the channel's mid-height. The integer
                // division halves the height before scaling.
                profile[i].X = (i - (images[0].ImageHeight) / 2) * images[0].CaptureMode.PixelResolution.Y;
                if (i < min_idx || i > max_idx)
                {
                    profile[i].Y = 0;
                    continue;
                }
                else
                {
                    profile[i].Y = background_corrected_profile[i];
                }

                // Negative sums after background subtraction are clipped to zero, so the density
                // profile is never negative.
                if (profile[i].Y < 0)
                {
                    profile[i].Y = 0;
                }
            }

            return profile;
        }

        #endregion

    }
}
