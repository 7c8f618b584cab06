/*
 * Runs a levitation analysis over each eligible sample of an experiment and turns its sample-flow
 * channel images into per-sample results holding cropped profile images, background images and an
 * optional warning. AnalyzeRun filters the experiment's sample-flow images, walks the samples that
 * IsSampleEligible accepts, and collects what PerformLevitationAnalysis returns, raising progress
 * through TotalProgress, which forwards each new value to the ReportProgress callback. For each
 * sample, PerformLevitationAnalysis loads and montages the Normal-mode images, bounds an analysis
 * window by elapsed capture time and the trailing meniscus, and detects bubbles in that window. It
 * then builds a background from bubble-free frames for each non-fluorescence imaging mode and
 * crops profile images from the first third of the window. PrecheckAnalysisPrompt is a separate
 * gate that returns a user message and clears canProceed when the run cannot be analysed.
 */
using BranoTro.Common;
using BranoTro.Common.Strings.Properties;
using BranoTro.Experiment;
using BranoTro.ImageProcessing;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BranoTro.Analysis
{

    /// <summary>
    /// Levitation implementation of the AnalysisBase overrides; the progress value is instance
    /// state and is reset to zero at the start of each AnalyzeRun call.
    /// </summary>
    public class LevitationAnalysis : AnalysisBase
    {
        /// <summary>
        /// Built once, the first time the type is used, from the Levitation parameter set;
        /// PerformLevitationAnalysis looks up entries in it by cartridge parameter type and
        /// parameter name.
        /// </summary>
        static public List<AnalysisParameter> AnalysisParameters { get; }
            = AnalysisParameter.GetAnalysisParameters(AnalysisType.Levitation);

        private double _totalProgress;

        /// <summary>
        /// Optional callback that receives each progress value; when null, progress is still
        /// tracked but not reported.
        /// </summary>
        public System.Action<double> ReportProgress;

        /// <summary>
        /// The setter runs on every assignment, including each += step, so the callback sees every
        /// intermediate value and not just the per-sample totals.
        /// </summary>
        private double TotalProgress {    // Progress information only (0 - 1.0)
            get
            {
                return _totalProgress;
            }
            set
            {
                _totalProgress = value;
                if(ReportProgress != null)
                {
                    ReportProgress(_totalProgress);
                }
            }
        }

        /// <summary>
        /// Throws when the experiment has no raw sample-flow images at all, and lets any per-sample
        /// exception end the whole run, so results already gathered for earlier samples are not
        /// returned in that case.
        /// </summary>
        public override AnalysisResult AnalyzeRun(ExperimentData experimentData)
        {
            // get images from the selected channels
            List<LxImage> rawSampleFlowChannelImages = experimentData.RawChannelImages.Where(x => x.ChannelInfo.ChannelScanType == ScanType.SampleFlow).ToList();
            // Processed images are filtered the same way but are not checked for emptiness; they
            // are only needed later to discover imaging modes.
            List<LxImage> procSampleFlowChannelImages = experimentData.ProcessedChannelImages.Where(x => x.ChannelInfo.ChannelScanType == ScanType.SampleFlow).ToList();

            if (rawSampleFlowChannelImages == null || !rawSampleFlowChannelImages.Any())
            {
                throw new NullReferenceException(BranoTroStrings.ERROR_NoLevitationAnalysisData);
            }

            AnalysisResult analysisResult = new AnalysisResult(AnalysisType.Levitation, experimentData);
           
            // Counted with the same IsSampleEligible predicate the loop uses, so the progress
            // denominator matches the number of samples actually analysed.
            int numOfEligibleSamples = GetNumberOfEligibeSamples(experimentData);
            TotalProgress = 0;
            // Each sample's share of the 0–1 range; with 4 eligible samples each share is 0.25.
            // With zero eligible samples the double division gives positive infinity, no sample is
            // processed, and the empty result is returned.
            double progressPerSample = 1.0 / numOfEligibleSamples;
            double accumuatedProgressPerSample = 0.0;

            foreach (ExperimentSampleData sample in experimentData.Samples)
            {
                if(IsSampleEligible(sample, experimentData))
                {
                    try
                    {
                        LevitationSampleResult analysisResultSample = PerformLevitationAnalysis(sample, experimentData, AnalysisParameters, rawSampleFlowChannelImages, procSampleFlowChannelImages, progressPerSample);
                        if (analysisResultSample != null)
                        {
                            analysisResult.SampleResults.Add(analysisResultSample);
                        }
                        else
                        {
                            // A null per-sample result becomes an exception naming the sample,
                            // which stops the run instead of skipping the sample.
                            throw new Exception(string.Format(BranoTroStrings.SampleAnalysisFailed, sample.Name));
                        }
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                    finally
                    {
                        // Runs even when the sample throws, and snaps progress to the sample
                        // boundary, replacing the fractional steps added inside
                        // PerformLevitationAnalysis; after the second of 4 samples it is exactly
                        // 2/4 = 0.5.
                        TotalProgress = (++accumuatedProgressPerSample) / numOfEligibleSamples;
                    }
                }
            }

            return analysisResult;
        }

        /// <summary>
        /// Returns null with canProceed true when analysis may run; otherwise returns a formatted
        /// message with canProceed false. The compression check comes first, so the concentration
        /// check is reached only when no compression is in progress.
        /// </summary>
        public override string PrecheckAnalysisPrompt(ExperimentData experimentData, out bool canProceed)
        {
            Range outRange = null;

            canProceed = true;
            if (experimentData.IsCompressionInProgress())
            {
                canProceed = false;
                return BranoTroStrings.CannotPerformAnalysisInTheMiddleOfCompression;
            }
            else if (!RunReview.IsAgentConcentrationRangeValid(experimentData, out outRange))
            {
                canProceed = false;
                // Relies on IsAgentConcentrationRangeValid having filled outRange when it reports
                // an invalid range; both bounds are printed with no decimal places.
                return string.Format(BranoTroStrings.InvalidAgentConcentrationRangeErrorMessageForLevitationAnalysis, outRange.Start.ToString("0"), outRange.End.ToString("0"));
            }

            return null;
        }

        /// <summary>
        /// Only raw images count toward eligibility; a sample whose channel has processed images
        /// but no raw sample-flow image is skipped.
        /// </summary>
        public override bool IsSampleEligible(ExperimentSampleData sa, ExperimentData experimentData)
        {
            // Condition 1: The sample must be enabled
            // Condition 2: The sample must contain sampleflow movie
            return sa.Enabled && experimentData.RawChannelImages.FirstOrDefault(x => x.ChannelInfo.Channel == sa.Channel && x.ChannelInfo.ChannelScanType == ScanType.SampleFlow) != null;
        }

        /// <summary>
        /// Same predicate as the loop in AnalyzeRun; this must stay in step with IsSampleEligible
        /// or the progress fractions no longer add up.
        /// </summary>
        public override int GetNumberOfEligibeSamples(ExperimentData experimentData)
        {
            int result = 0;
            foreach (ExperimentSampleData sa in experimentData.Samples)
            {
                if (IsSampleEligible(sa, experimentData))
                {
                    result++;
                }
            }
            return result;
        }

        /// <summary>
        /// Each sample's progress share is split as about 30% for montaging raw images, about 30%
        /// for per-mode image preparation and 10% across imaging modes; whatever remains is covered
        /// when AnalyzeRun sets progress to the sample boundary.
        /// </summary>
        private LevitationSampleResult PerformLevitationAnalysis(
            ExperimentSampleData sample,
            ExperimentData experimentData,
            List<AnalysisParameter> analysisParameters,
            List<LxImage> rawSampleFlowChannelImages,
            List<LxImage> procSampleFlowChannelImages,
            double progressPerSample)
        {
            LCLog.Debug($"Start Levitation Analysis : Experiment Name = {experimentData.ExperimentName}, Sample Name = {sample.Name}, Channel = {sample.Channel}");

            // Key used for every parameter lookup below, so parameters are chosen per cartridge
            // parameter type.
            string cartridgeParameterType = experimentData.CartridgeDefinition.CartridgeParameterType;
            // Sorting by scan index matters: the last element seeds end_scan_index, and elapsed
            // time is later summed between consecutive images.
            var sampleImages = rawSampleFlowChannelImages.Where(x => x.ChannelInfo.Channel == sample.Channel).OrderBy(x => x.ChannelInfo.CartridgeScanIndex).ToList();

            // filter out any bad PMF images
            sampleImages = sampleImages.Where(x => x.CaptureMode.Name == ImagingModeName.Normal).ToList();

            // Throws when the sample's channel has no Normal-mode images, which can happen even
            // though the sample passed the eligibility check.
            if (sampleImages == null || !sampleImages.Any())
            {
                throw new NullReferenceException(BranoTroStrings.ERROR_NoLevitationAnalysisData);
            }
            
            // Recomputed for each imaging mode; every crop in that mode uses the same box.
            Box2D roi = null; // region of interest for bubble profile and mask regions
            // Stays empty unless the dark-artifact threshold is reached for some non-fluorescence
            // mode.
            string messagesResult = "";

            // Get parameters' values
            AnalysisParameterDouble darkArtifactImageThreshold = (AnalysisParameterDouble)AnalysisParameter.FindParameter(analysisParameters, cartridgeParameterType, "NumberOfDarkArtifactImageThreshold");
            // Subsampling factor handed to every Montage extraction, so all transformed images
            // share one scale.
            const int SUBSAMPLE = 2;
            // extract the channel from the sample
            int start_scan_index = 1;
            // Provisional value only; it is replaced by the index derived from the trailing
            // meniscus.
            int end_scan_index = sampleImages[sampleImages.Count - 1].ChannelInfo.CartridgeScanIndex;
            Meniscus sampleflowTrailMeniscus = null;
            List<Bubble> bubbles = new List<Bubble>();
            List<LxImage> all_darkcopy_imgs = new List<LxImage>();
            List<LxImage> sample_flow_roi_imgs = new List<LxImage>();
            List<LxImage> all_bg_blur_imgs = new List<LxImage>();
            List<ImagingModeEx> img_modes = new List<ImagingModeEx>();
            // profileOrigin and imageTransform are passed by ref to every Montage call, so
            // whatever one call leaves in them is what the next call receives, across both
            // extraction loops.
            Point2D profileOrigin = null;
            // Example: a share of 0.25 over 10 Normal-mode images gives 0.3 × 0.25 / 10 = 0.0075
            // per image.
            double progressPerRawImage = 0.3 * progressPerSample / sampleImages.Count;
            double progressPerFlImage;
            List<LxImage> processedSampleImages, rawSampleImages;
            List<ImagingModeEx> imagingModes;
            double progressPerMode;
            double totalTimeInSecBeforeBeginning = 0;
            // Minimum match score passed to the trailing-meniscus search.
            double minMatchingScore = 0.6;
            List<LxImage> actual_sample_images = new List<LxImage>();

            // extract images from two channels
            string cartridgeType = experimentData.CartridgeDefinition.CartridgeParameterType;

            // Extract actual flow images
            ImageTransform imageTransform = default(ImageTransform);
            // Image data is loaded lazily from the experiment folder; a failed load aborts the
            // sample with the missing file name.
            foreach (var image in sampleImages)
            {
                if(image.ImageData == null)
                {
                    if (!image.RetrieveImageData(experimentData.ExperimentFullPathFolderName, image.ImageFilename))
                    {
                        throw new Exception(string.Format(BranoTroStrings.MissingImageForAnalysis, image.ImageFilename));
                    }
                }
                // Montage takes a list, so each image is wrapped alone and only the first
                // extracted image is kept.
                List<LxImage> preMontageImg = new List<LxImage>() { image };

                actual_sample_images.Add(Montage.ExtractChannelFixedPositionImagesForEachImagingMode(preMontageImg,
                                                                                                experimentData.CartridgeDefinition.SeparationChannels[0].SeparationChannel.YSize,
                                                                                                experimentData.CartridgeDefinition.SeparationChannels[0].SplitterLength,
                                                                                                cartridgeType,
                                                                                                experimentData.ImageTransforms.ToList(),
                                                                                                SUBSAMPLE, false, ref profileOrigin, ref imageTransform, false).First());

                TotalProgress += progressPerRawImage;
            }
            
            // Extract sampleflow leading and trailing meniscus
            AnalysisParameterDouble analysisParameterDouble_Memiscus = (AnalysisParameterDouble)AnalysisParameter.FindParameter(analysisParameters, cartridgeParameterType, "SampleflowLeadMeniscusEstimatedDuration");
            // Searched over the montaged Normal-mode images, so the meniscus scan index refers to
            // that sequence.
            sampleflowTrailMeniscus = Meniscus.FindSampleFlowTrailMeniscus(actual_sample_images, experimentData.CartridgeDefinition,
                minMatchingScore, false);
            // The window ends on the frame just before the trailing meniscus; a meniscus found at
            // scan 42 gives end_scan_index 41.
            end_scan_index = actual_sample_images.Find(x => x.ChannelInfo.CartridgeScanIndex == sampleflowTrailMeniscus.CartridgeScanIndex).ChannelInfo.CartridgeScanIndex - 1;

            // Sums capture-time gaps from the second image onward, and the first image whose
            // cumulative time reaches the lead-meniscus duration becomes the window start.
            // Example: images 2 s apart with a duration of 5 give totals 2, 4, 6, so the start is
            // the fourth image's scan index. If the total never reaches the duration, the start
            // stays at 1.
            for (int i = 1; i < actual_sample_images.Count; i++)
            {
                totalTimeInSecBeforeBeginning += (actual_sample_images[i].CaptureTime.DateTime - actual_sample_images[i - 1].CaptureTime.DateTime).TotalSeconds;
                if (totalTimeInSecBeforeBeginning >= analysisParameterDouble_Memiscus.Value)
                {
                    start_scan_index = actual_sample_images[i].ChannelInfo.CartridgeScanIndex;
                    break;
                }
            }

            // Inclusive window; every later step works only on frames between the two indices.
            actual_sample_images = actual_sample_images.FindAll(x => x.ChannelInfo.CartridgeScanIndex >= start_scan_index && x.ChannelInfo.CartridgeScanIndex <= end_scan_index);

            // Detect bubble
            AnalysisParameterDouble analysisParameterBubbleSize = (AnalysisParameterDouble)AnalysisParameter.FindParameter(analysisParameters, cartridgeParameterType, "MinimumBubbleHeightInMM");
            // Bubbles are detected only inside the window, using the X origin of the first image
            // transform's ROI and the minimum bubble height parameter.
            bubbles = Bubble.FindBubbles(actual_sample_images, (int)experimentData.ImageTransforms.ToList()[0].ROI.Origin.X, analysisParameterBubbleSize.Value);

            // Unlike sampleImages, these lists are not limited to Normal mode, because every
            // imaging mode is processed below.
            processedSampleImages = procSampleFlowChannelImages.Where(x => x.ChannelInfo.Channel == sample.Channel).ToList();
            rawSampleImages = rawSampleFlowChannelImages.Where(x => x.ChannelInfo.Channel == sample.Channel).ToList();

            // Modes come from the processed images, so a mode that has only raw images is never
            // visited.
            imagingModes = AnalysisUtils.ExtractImagingModes(processedSampleImages); // extracting all unique imaging mode from the channel
            progressPerFlImage = 0.3 * progressPerSample / rawSampleImages.Count;
            // Example: a share of 0.25 over 2 modes adds 0.1 × 0.25 / 2 = 0.0125 per mode.
            progressPerMode = 0.1 * progressPerSample / imagingModes.Count;

            foreach (var mode in imagingModes)
            {
                bool doBackgroundCorrection = false;

                // Raw images of the mode are preferred; only when none exist are processed images
                // used, and doBackgroundCorrection marks that fallback.
                var sampleFlowChannelImagesWithCurrentMode = rawSampleImages.OrderBy(x => x.ChannelInfo.CartridgeScanIndex).Where(x => x.CaptureMode.Name == mode.Name).ToList();
                if (sampleFlowChannelImagesWithCurrentMode == null || !sampleFlowChannelImagesWithCurrentMode.Any())
                {
                    sampleFlowChannelImagesWithCurrentMode = processedSampleImages.OrderBy(x => x.ChannelInfo.CartridgeScanIndex).Where(x => x.CaptureMode.Name == mode.Name).ToList(); // using processed i.e., normalized images
                    doBackgroundCorrection = true;
                }

                List<LxImage> transformed_smple_imgs = new List<LxImage>();
                foreach (var img in sampleFlowChannelImagesWithCurrentMode)
                {
                    // Frames outside the meniscus-bounded window are skipped and do not add
                    // progress.
                    if (start_scan_index <= img.ChannelInfo.CartridgeScanIndex && img.ChannelInfo.CartridgeScanIndex <= end_scan_index)
                    {
                        if (img.ImageData == null)
                        {
                            if (!img.RetrieveImageData(experimentData.ExperimentFullPathFolderName, img.ImageFilename))
                            {
                                throw new Exception(string.Format(BranoTroStrings.MissingImageForAnalysis, img.ImageFilename));
                            }
                        }

                        if (doBackgroundCorrection) //this is true if raw image with the imaging mode cannot be found in the channel
                        {
                            if (!mode.IsFluorescence)
                            {
                                LxImage restored = img.RestoreBackToRaw(); // restoring the raw image that has been used to create processed version of the image
                                transformed_smple_imgs.Add(restored);
                            }
                            else
                            {
                                transformed_smple_imgs.Add(img);
                            }
                            // note: processed fluorescence image (Yi,t/Ii) are simply used for the average fluorescence value calculation where we don't need to apply transform and montage again
                            

                        }
                        else
                        {
                            // Same single-image montage call as the first extraction loop, sharing
                            // the ref state.
                            List<LxImage> preMontageImg = new List<LxImage>() { img };

                            transformed_smple_imgs.Add(Montage.ExtractChannelFixedPositionImagesForEachImagingMode(preMontageImg,
                                                                                                experimentData.CartridgeDefinition.SeparationChannels[0].SeparationChannel.YSize,
                                                                                                experimentData.CartridgeDefinition.SeparationChannels[0].SplitterLength,
                                                                                                cartridgeType,
                                                                                                experimentData.ImageTransforms.ToList(),
                                                                                                SUBSAMPLE, false, ref profileOrigin, ref imageTransform, false).First());
                            // Drops the source image's pixel data once its montage copy exists;
                            // the ImageData null check reloads it if the image is needed again.
                            img.ImageData = null;
                            
                        }
                        TotalProgress += progressPerFlImage;
                    }
                }

                // Only non-fluorescence modes get a background; fluorescence modes keep it null
                // and add nothing to all_bg_blur_imgs.
                LxImage channelBg = null;
                if (!mode.IsFluorescence)
                {
                    bool isOutlierBright = false;

                    // Set default for bg smooth parameters
                    int minimumKernelSize = 5;
                    // Fixed smoothing settings handed to SmoothBackground; they are not read from
                    // the analysis parameters.
                    int outlierKernelSize = 5;
                    int outlierThreshold = 20;

                    // assign to default in case no parameters are found for the particular cartridge type (e.g. Standard)
                    AnalysisParameterRange excludeBackgroundYRangeInMM = (AnalysisParameterRange)AnalysisParameter.FindParameter(analysisParameters, cartridgeParameterType, "ExclusionBackgroundYRangeInMM");
                    AnalysisParameterDouble maxBgCorrectionFactor = (AnalysisParameterDouble)AnalysisParameter.FindParameter(analysisParameters, cartridgeParameterType, "MaximumBackgroundCorrectionFactor");

                    // Counts windowed frames of this mode that contain a detected bubble.
                    int number_of_images_with_bubble = 0;
                    all_darkcopy_imgs = new List<LxImage>();

                    for (int j = 0; j < transformed_smple_imgs.Count; j++) //transformed
                    {
                        // Bubble frames are matched by scan index, as in the profile step below.
                        if (!bubbles.Exists(x => x.ScanIndex == transformed_smple_imgs[j].ChannelInfo.CartridgeScanIndex && x.IsBubbleFound == true))
                        {
                            // all_darkcopy_imgs is restarted for each mode, so only this mode's
                            // bubble-free frames feed its background.
                            all_darkcopy_imgs.Add(transformed_smple_imgs[j]);
                        }
                        else
                        {
                            number_of_images_with_bubble += 1;
                        }
                    }
                    // Example: with a threshold of 3, three bubble frames set the warning. The
                    // message is only ever set to this warning, so a later mode cannot clear it.
                    if (number_of_images_with_bubble >= darkArtifactImageThreshold.Value)
                    {
                        messagesResult = BranoTroStrings.LevitationDarkArtifactWarning;
                    }

                    // When every frame has a bubble, the whole windowed set is used for the median
                    // so Background.Extract still gets input. This assigns the list itself rather
                    // than a copy.
                    if (all_darkcopy_imgs.Count == 0)
                        all_darkcopy_imgs = transformed_smple_imgs; // use all available images if no consecutive frame for background extraction could be found
                    // A cartridge type may have no exclusion parameter; the null-conditional then
                    // passes a null range to both extraction and smoothing.
                    Range exclusionRange = excludeBackgroundYRangeInMM?.Value;
                    channelBg = Background.Extract(all_darkcopy_imgs, BackgroundExtractionMethod.MaxAndMedian, exclusionRange, maxBgCorrectionFactor.Value); // 3rd parameter is to exclude those mask's y coordinates
                
                    // Indexing the first transformed image requires at least one frame of this
                    // mode inside the window.
                    channelBg.CaptureMode = transformed_smple_imgs[0].CaptureMode;

                    // Smooth the background image
                    channelBg = AnalysisUtils.SmoothBackground(channelBg, outlierKernelSize, outlierThreshold, isOutlierBright, minimumKernelSize, exclusionRange);

                    // Debug display hook for the smoothed background.
                    AnalysisUtils.DebugDisplayImage(null, channelBg, "Background Image");
                }
                else
                {
                    channelBg = null;
                }
                
                // Profile constraint ROI Calculation
                AnalysisParameterRange analysisParameterRange_ProfileRoi = (AnalysisParameterRange)AnalysisParameter.FindParameter(analysisParameters, cartridgeParameterType, "ProfileCalculationXRangeInPercentage");
                // Converts the percentage range to pixel columns with integer division by 100.
                // Example: width 201 and range 10–90 give origin 200×10/100 = 20 and x2 = 180, so
                // the box is 161 pixels wide and spans the full image height.
                int profileroixorigin = (int)((transformed_smple_imgs[0].ImageWidth - 1) * analysisParameterRange_ProfileRoi.Value.Start) / 100;
                int profileroix2 = (int)((transformed_smple_imgs[0].ImageWidth - 1) * analysisParameterRange_ProfileRoi.Value.End) / 100;
                roi = new Box2D(new Point2D(profileroixorigin, 0), 
                    profileroix2 - profileroixorigin + 1, transformed_smple_imgs[0].ImageHeight);

                // compute the darkcopy using the fl bg_image
                if (!mode.IsFluorescence)
                {
                    // The background is cropped to the same box as the profile images, and one
                    // cropped background is kept per non-fluorescence mode.
                    channelBg = channelBg.ImageFromROI((int)roi.Origin.X, (int)roi.Origin.Y, (int)roi.XSize, (int)roi.YSize);
                    all_bg_blur_imgs.Add(channelBg);
                }

                // Only frames in the first third of the analysis window go into the profile
                // images. Example: start 10 and end 40 give limitScanIndex = 10 + 30/3 = 20.
                int limitScanIndex = start_scan_index + (end_scan_index - start_scan_index) / 3;
                // The limit uses integer division, so start 10 and end 41 also give 20.
                for (int i = 0; i < transformed_smple_imgs.Count; i++)
                {
                    if (transformed_smple_imgs[i].ChannelInfo.CartridgeScanIndex <= limitScanIndex)
                    {
                        // Bubble frames are matched by scan index here, as in the background step
                        // above.
                        if (!bubbles.Exists(x => x.ScanIndex == transformed_smple_imgs[i].ChannelInfo.CartridgeScanIndex && x.IsBubbleFound == true))
                        {
                            // Each early bubble-free frame is cropped to the profile box.
                            LxImage tmp = transformed_smple_imgs[i].ImageFromROI((int)roi.Origin.X, (int)roi.Origin.Y, (int)roi.XSize, (int)roi.YSize);
                            sample_flow_roi_imgs.Add(tmp);
                        }
                    }
                }
                // When no early bubble-free frame exists, the first windowed frame is still
                // cropped so the result holds at least one profile image.
                // sample_flow_roi_imgs spans all modes, so this fallback applies only
                // while the list is still empty.
                if (sample_flow_roi_imgs.Count == 0)
                {
                    // use first consecutive frame for mask computation if no consecutive frame for background extraction could be found
                    LxImage imageroi = transformed_smple_imgs[0].ImageFromROI((int)roi.Origin.X, (int)roi.Origin.Y, (int)roi.XSize, (int)roi.YSize);
                    sample_flow_roi_imgs.Add(imageroi);
                }
                img_modes.Add(mode);
                TotalProgress += progressPerMode;
                // Forces a garbage collection after each mode, once that mode's image lists are no
                // longer referenced.
                GC.Collect();
            }

            // The result carries the profile crops gathered over all modes, the backgrounds from
            // non-fluorescence modes, and any dark-artifact warning.
            LevitationSampleResult result = new LevitationSampleResult(AnalysisType.Levitation,
                                                                                cartridgeParameterType,
                                                                                sample.Name,
                                                                                sample.Channel,
                                                                                sample.AgentConcentration,
                                                                                sample.SplitValue,
                                                                                sample_flow_roi_imgs,
                                                                                all_bg_blur_imgs,
                                                                                messagesResult);
            // Written only when the sample completes; an exception above skips this log entry.
            LCLog.Debug($"End Levitation Analysis : Experiment Name = {experimentData.ExperimentName}, Sample Name = {sample.Name}, Channel = {sample.Channel}");
            return result;
        }
    }
}
