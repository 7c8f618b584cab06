/*
 * Finds leading and trailing meniscus positions in channel images by template matching, and builds
 * a binary mask of each match. The public Find methods choose the candidate images, a horizontal
 * search window and the templates. When a previous result is given, its mask is tried first as the
 * template; otherwise the stored template images for the cartridge type are used. The list-based
 * FindMeniscus slides the window across each image and calls the single-image FindMeniscus for
 * every template until one scores above the threshold. On success the caller crops the matched
 * columns and GetMeniscusBinaryMask fills the largest textured region, which a later call can
 * reuse as its template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using System.Drawing;
using BranoTro.Common;
using BranoTro.Common.DataModel;


namespace BranoTro.ImageProcessing
{
    /// <summary>
    /// Holds the result of one search: where the best template match lies, how well it scored,
    /// which scan it came from, and optionally a filled mask of the meniscus region.
    /// </summary>
    public class Meniscus
    {
        /// <summary>
        /// Receives one debug line per match attempt, written by the single-image FindMeniscus.
        /// </summary>
        private static readonly log4net.ILog LCLog = log4net.LogManager.GetLogger("DataAnlys");
        private static readonly log4net.ILog LCDataLog = log4net.LogManager.GetLogger("Data");

        public int CartridgeScanIndex { get; private set; }     // cartridge scan index containing the meniscus, scan index of the center-most channel
        public int ChannelScanIndex { get; private set; }       // channel scan index corresponding to the meniscus

        /// <summary>
        /// Full-resolution pixel coordinates in the searched image, with X already offset by the
        /// start of the search window that produced the match.
        /// </summary>
        public Box2D MeniscusLocation { get; private set; }       // location of matched template
        public LxImage MeniscusMask { get; private set; }       // Binary image with meniscus

        /// <summary>
        /// Set to the matched image's resolution divided by the subsampling factor of 4. When this
        /// result is later passed in as an old meniscus, this value becomes the template resolution
        /// for its MeniscusMask.
        /// </summary>
        public Point2D PixelResolution { get; set; }

        /// <summary>
        /// Score of the last match attempt. It is kept even when the attempt falls below the
        /// threshold, so a not-found result still reports how close it came.
        /// </summary>
        public double MatchingScore { get; set; }

        /// <summary>
        /// True only when MatchingScore is strictly greater than the threshold; a score exactly
        /// equal to it counts as not found.
        /// </summary>
        public bool IsMeniscusFound { get; private set; }

        /// <summary>
        /// Searches one montage image for the levitation leading meniscus between the channel's
        /// analysis start and the image centre. Returns null when the image is null or when neither
        /// the old-mask search nor the stored-template search succeeds.
        /// </summary>
        public static Meniscus FindLevitationLeadMeniscusFromMontage(LxImage image, CartridgeConfig cartridgeConfig,  
            double min_corr_threshold, Meniscus oldlevitationleadMeniscus = null, bool create_meniscus_mask = true)
        {
            if (image == null) return null;

            Meniscus levitationLeadMeniscus = new Meniscus();

            List<LxImage> images = new List<LxImage>() { image };

            // The previous mask is tried first, at the resolution recorded for it. Only if it
            // fails does the code load the stored templates.
            if (oldlevitationleadMeniscus != null)
            {
                // AnalysisStartX is divided by the pixel width to convert it to a pixel column,
                // for example 500 / 2 = column 250.
                int x_start = (int)(cartridgeConfig.SeparationChannels[image.ChannelInfo.Channel - 1].AnalysisStartX / image.CaptureMode.PixelResolution.X);
                // The window is five mask widths, capped at the image width; successive windows
                // overlap by one third. Example: mask 40 px wide, image 2000 px, x_start 250 gives
                // width 200 and shift 133. The shift count is ceil((1000 - 200 - 250) / 133) = 5,
                // so six windows start at 250, 383, 516, 649, 782 and 915. The last one reaches
                // past the centre.
                int width = Math.Min(5 * oldlevitationleadMeniscus.MeniscusMask.ImageWidth, image.ImageWidth);
                int x_shift = (width * 2) / 3;
                int max_num_shifts = (int)Math.Ceiling((float)((image.ImageWidth / 2) - width - x_start)/(float)x_shift);
 
                List<LxImage> oldlevitationleadTemplates = new List<LxImage>() { oldlevitationleadMeniscus.MeniscusMask };

                levitationLeadMeniscus = FindMeniscus(images, oldlevitationleadTemplates, oldlevitationleadMeniscus.PixelResolution, min_corr_threshold, x_start, width, x_shift, max_num_shifts, "Levitation Leading Meniscus with Created Mask");
            }

            if (!levitationLeadMeniscus.IsMeniscusFound)
            {
                // Starts at int.MinValue so that the first template always sets the maximum.
                int max_template_width = int.MinValue;
                List<LxImage> levitationleadTemplates = new List<LxImage>();

                ImageTemplate templates = ImageTemplate.GetTemplate(ImageTemplateType.LevitationLeadMensicus, cartridgeConfig.CartridgeParameterType);

                foreach (string file in templates.TemplateImages)
                {
                    LxImage template = new LxImage(file);
                    // Template width is converted to source pixels by the ratio of resolutions.
                    // Example: a 40 px template at resolution 2 against an image at resolution 1
                    // counts as 80 px, so the window becomes 400 px wide.
                    int adjust_meniscus_mask_width = (int)(template.ImageWidth * (templates.PixelResolution.X / image.CaptureMode.PixelResolution.X));
                    max_template_width = Math.Max(max_template_width, adjust_meniscus_mask_width);

                    levitationleadTemplates.Add(template);
                }

                int x_start = (int)(cartridgeConfig.SeparationChannels[image.ChannelInfo.Channel - 1].AnalysisStartX / image.CaptureMode.PixelResolution.X);
                int width = Math.Min(5 * max_template_width, image.ImageWidth);
                int x_shift = (width * 2) / 3;
                int max_num_shifts = (int)Math.Ceiling((float)((image.ImageWidth / 2) - width - x_start) / (float)x_shift);

                levitationLeadMeniscus = FindMeniscus(images, levitationleadTemplates, templates.PixelResolution, min_corr_threshold, x_start, width, x_shift, max_num_shifts, "Levitation Leading Meniscus with Template Images");
            }
            
            // The lead mask is padded by one column on the right only; the trailing methods pad on
            // the left instead.
            if (levitationLeadMeniscus.IsMeniscusFound)
            {
                int crop_padding_for_contour = 0;
                int crop_padding_for_contour_opposite = 1;

                // The list holds only the input image, so this lookup returns it whenever its
                // cartridge scan index matches the one recorded by FindMeniscus.
                Mat m = LxImage.LxImageToCvImage(images.Find(x => x.ChannelInfo.CartridgeScanIndex == levitationLeadMeniscus.CartridgeScanIndex), DepthType.Cv8U);
                // The crop spans the matched columns over the full image height, not just the
                // matched rows.
                Rectangle crop_rectangle = new Rectangle((int)levitationLeadMeniscus.MeniscusLocation.Origin.X, 0, (int)levitationLeadMeniscus.MeniscusLocation.XSize, m.Rows);
                levitationLeadMeniscus.MeniscusMask = GetMeniscusBinaryMask(m, crop_rectangle, Emgu.CV.CvEnum.ThresholdType.Otsu, 0, 255, crop_padding_for_contour, crop_padding_for_contour_opposite, create_meniscus_mask);
            }
            else
            {
                // Montage searches report failure as null, while the tile and sample-flow searches
                // return a not-found object.
                levitationLeadMeniscus = null;
            }
            
            return levitationLeadMeniscus;
        }

        /// <summary>
        /// Same flow as the leading montage search, but the window starts at the image centre and
        /// slides toward the right edge. Returns null on null input or when no match is found.
        /// </summary>
        public static Meniscus FindLevitationTrailMeniscusFromMontage(LxImage image, CartridgeConfig cartridgeConfig,  
            double min_corr_threshold, Meniscus oldlevitationtrailMeniscus = null, bool create_meniscus_mask = true)
        {
            if (image == null) return null;

            Meniscus levitationTrailMeniscus = new Meniscus();
            List<LxImage> images = new List<LxImage>() { image };

            if (oldlevitationtrailMeniscus != null)
            {
                // Example: image 2000 px, window 200, shift 133 gives ceil((1000 - 200) / 133) =
                // 7, so eight windows start at 1000, 1133 and so on up to 1931. The last window is
                // clipped to the remaining 69 columns.
                int x_start = image.ImageWidth / 2;
                int width = Math.Min(5 * oldlevitationtrailMeniscus.MeniscusMask.ImageWidth, image.ImageWidth);
                int x_shift = (width * 2) / 3;
                int max_num_shifts = (int)Math.Ceiling((float)((image.ImageWidth / 2) - width) / (float)x_shift);

                List<LxImage> oldlevitationtrailTemplates = new List<LxImage>() { oldlevitationtrailMeniscus.MeniscusMask };

                levitationTrailMeniscus = FindMeniscus(images, oldlevitationtrailTemplates, oldlevitationtrailMeniscus.PixelResolution, min_corr_threshold, x_start, width, x_shift, max_num_shifts, "Levitation Trailing Meniscus with Created Mask");
            }
            
            if (!levitationTrailMeniscus.IsMeniscusFound)
            {
                int max_template_width = int.MinValue;
                List<LxImage> levitationtrailTemplates = new List<LxImage>();

                ImageTemplate templates = ImageTemplate.GetTemplate(ImageTemplateType.LevitationTrail, cartridgeConfig.CartridgeParameterType);

                foreach (string file in templates.TemplateImages)
                {
                    LxImage template = new LxImage(file);
                    int adjust_meniscus_mask_width = (int)(template.ImageWidth * (templates.PixelResolution.X / image.CaptureMode.PixelResolution.X));
                    max_template_width = Math.Max(max_template_width, adjust_meniscus_mask_width);

                    levitationtrailTemplates.Add(template);
                }

                int x_start = image.ImageWidth / 2;
                int width = Math.Min(5 * max_template_width, image.ImageWidth);
                int x_shift = (width * 2) / 3;
                int max_num_shifts = (int)Math.Ceiling((float)((image.ImageWidth / 2) - width) / (float)x_shift);

                levitationTrailMeniscus = FindMeniscus(images, levitationtrailTemplates, templates.PixelResolution, min_corr_threshold, x_start, width, x_shift, max_num_shifts, "Levitation Trailing Meniscus with Template Images");
            }

            if (levitationTrailMeniscus.IsMeniscusFound)
            {
                // The trail mask is padded by one white column on the left side of the crop.
                int crop_padding_for_contour = 1;
                int crop_padding_for_contour_opposite = 0;

                Mat m = LxImage.LxImageToCvImage(images.Find(x => x.ChannelInfo.CartridgeScanIndex == levitationTrailMeniscus.CartridgeScanIndex), DepthType.Cv8U);
                Rectangle crop_rectangle = new Rectangle((int)levitationTrailMeniscus.MeniscusLocation.Origin.X, 0, (int)levitationTrailMeniscus.MeniscusLocation.XSize, m.Rows);
                levitationTrailMeniscus.MeniscusMask = GetMeniscusBinaryMask(m, crop_rectangle, Emgu.CV.CvEnum.ThresholdType.Otsu, 0, 255, crop_padding_for_contour, crop_padding_for_contour_opposite, create_meniscus_mask);
            }
            else
            {
                levitationTrailMeniscus = null;
            }

            return levitationTrailMeniscus;
        }

        /// <summary>
        /// Looks for the leading meniscus among sample-flow frames captured up to roughly half the
        /// expected lead duration. It tries the levitation lead mask first, then the stored
        /// levitation lead templates. It never returns null for a non-empty list; on failure it
        /// returns the not-found result of the last attempt.
        /// </summary>
        public static Meniscus FindSampleFlowEarlyLeadMeniscus(List<LxImage> images, CartridgeConfig cartridgeConfig,  
            double sflow_leadmeniscus_duration, double min_corr_threshold, Meniscus levitationLeadMeniscus, bool create_meniscus_mask = true)
        {
            if (images == null || images.Count == 0) return null;

            Meniscus sampleflowEarlyLeadMeniscus = new Meniscus();

            // Each image gets one window from the channel's analysis start to the right edge: zero
            // shifts means exactly one window, and the shift size is never used.
            int x_start = (int)(cartridgeConfig.SeparationChannels[images[0].ChannelInfo.Channel - 1].AnalysisStartX / images[0].CaptureMode.PixelResolution.X);
            int width = images[0].ImageWidth;
            int x_shift = 0;
            int max_num_shifts = 0;

            int default_scan_idx = 0;
            int sampleInputJetSettlingtime = 0;

            double captureDuration = 0;

            // Sums the intervals between consecutive capture times and stops at the first frame
            // whose running total exceeds half the duration. Example: frames 2 s apart with a
            // duration of 20 s give a cutoff of 10 s. The total reaches 10 at i = 5, which is not
            // strictly greater, so the frame at i = 6 (12 s) sets the cutoff index. The settling
            // time is zero, so it adds nothing.
            for (int i = 1; i < images.Count && default_scan_idx == 0; i++)
            {
                captureDuration += (images[i].CaptureTime.DateTime - images[i - 1].CaptureTime.DateTime).TotalSeconds;

                if (captureDuration > (sflow_leadmeniscus_duration / 2) + sampleInputJetSettlingtime)
                {
                    default_scan_idx = images[i].ChannelInfo.CartridgeScanIndex;
                }
            }

            // If the cutoff was never exceeded, default_scan_idx stays 0 and only frames with scan
            // index 0 or below are searched.
            List<LxImage> lead_early_images = images.FindAll(x => x.ChannelInfo.CartridgeScanIndex <= default_scan_idx);

            if (levitationLeadMeniscus != null)
            {
                List<LxImage> sampleflowEarlyLeadTemplates = new List<LxImage>() { levitationLeadMeniscus.MeniscusMask};

                sampleflowEarlyLeadMeniscus = FindMeniscus(lead_early_images, sampleflowEarlyLeadTemplates, levitationLeadMeniscus.PixelResolution, min_corr_threshold, x_start, width, x_shift, max_num_shifts, "Sample flow Early Leading Meniscus with Created Mask");
            }

            // Runs when there was no levitation mask, or when that mask did not match in any early
            // frame.
            if (!sampleflowEarlyLeadMeniscus.IsMeniscusFound)
            {
                List<LxImage> sampleflowEarlyLeadTemplates = new List<LxImage>();
                ImageTemplate templates = ImageTemplate.GetTemplate(ImageTemplateType.LevitationLeadMensicus, cartridgeConfig.CartridgeParameterType);
                foreach (string file in templates.TemplateImages)
                {
                    sampleflowEarlyLeadTemplates.Add(new LxImage(file));
                }

                sampleflowEarlyLeadMeniscus = FindMeniscus(lead_early_images, sampleflowEarlyLeadTemplates, templates.PixelResolution, min_corr_threshold, x_start, width, x_shift, max_num_shifts, "Sample flow Early Leading Meniscus with Template Images");
            }

            // The mask is built from the full input list, looked up by the cartridge scan index of
            // the match.
            if (sampleflowEarlyLeadMeniscus.IsMeniscusFound)
            {
                int crop_padding_for_contour = 0;
                int crop_padding_for_contour_opposite = 1;

                Mat m = LxImage.LxImageToCvImage(images.Find(x => x.ChannelInfo.CartridgeScanIndex == sampleflowEarlyLeadMeniscus.CartridgeScanIndex), DepthType.Cv8U);
                Rectangle crop_rectangle = new Rectangle((int)sampleflowEarlyLeadMeniscus.MeniscusLocation.Origin.X, 0, (int)sampleflowEarlyLeadMeniscus.MeniscusLocation.XSize, m.Rows);
                sampleflowEarlyLeadMeniscus.MeniscusMask = GetMeniscusBinaryMask(m, crop_rectangle, Emgu.CV.CvEnum.ThresholdType.Otsu, 0, 255, crop_padding_for_contour, crop_padding_for_contour_opposite, create_meniscus_mask);
            }
            return sampleflowEarlyLeadMeniscus;
        }

        /// <summary>
        /// Searches sample-flow frames up to the full lead duration, latest first, using the stored
        /// sample-flow lead templates only. On failure the returned object still carries the cutoff
        /// scan index as an estimate.
        /// </summary>
        public static Meniscus FindSampleFlowLeadMeniscus(List<LxImage> images, CartridgeConfig cartridgeConfig,  
            double sflow_leadmeniscus_duration, double min_corr_threshold, bool create_meniscus_mask = true)
        {
            if (images == null || images.Count == 0) return null;

            int x_start = (int)(cartridgeConfig.SeparationChannels[images[0].ChannelInfo.Channel - 1].AnalysisStartX / images[0].CaptureMode.PixelResolution.X);
            int width = images[0].ImageWidth;
            int x_shift = 0;
            int max_num_shifts = 0;

            int default_scan_idx = 0;
            int sampleInputJetSettlingtime = 0;

            double captureDuration = 0;

            for (int i = 1; i < images.Count && default_scan_idx == 0; i++)
            {
                captureDuration += (images[i].CaptureTime.DateTime - images[i - 1].CaptureTime.DateTime).TotalSeconds;

                // Uses the whole duration, where the early-lead search uses half, so the candidate
                // set reaches later frames.
                if (captureDuration > sflow_leadmeniscus_duration + sampleInputJetSettlingtime)
                {
                    default_scan_idx = images[i].ChannelInfo.CartridgeScanIndex;
                }
            }

            List<LxImage> lead_images = images.FindAll(x => x.ChannelInfo.CartridgeScanIndex <= default_scan_idx);
            // Reversed so that the search starts from the frame nearest the cutoff and works back,
            // stopping at the first frame with a match.
            lead_images.Reverse();

            List<LxImage> sampleflowLeadTemplates = new List<LxImage>();

            ImageTemplate templates = ImageTemplate.GetTemplate(ImageTemplateType.SampleFlowLeadMeniscus, cartridgeConfig.CartridgeParameterType);
            foreach (string file in templates.TemplateImages)
            {
                sampleflowLeadTemplates.Add(new LxImage(file));
            }
            // Template order decides which template is tried first within each frame, because the
            // inner loop breaks on the first match.
            sampleflowLeadTemplates.Reverse();

            Meniscus sampleflowLeadMeniscus = FindMeniscus(lead_images, sampleflowLeadTemplates, templates.PixelResolution, min_corr_threshold, x_start, width, x_shift, max_num_shifts, "Sample flow Leading Meniscus with Template Images");

            if (sampleflowLeadMeniscus.IsMeniscusFound)
            {
                int crop_padding_for_contour = 0;
                int crop_padding_for_contour_opposite = 1;

                Mat m = LxImage.LxImageToCvImage(images.Find(x => x.ChannelInfo.CartridgeScanIndex == sampleflowLeadMeniscus.CartridgeScanIndex), DepthType.Cv8U);
                Rectangle crop_rectangle = new Rectangle((int)sampleflowLeadMeniscus.MeniscusLocation.Origin.X, 0, (int)sampleflowLeadMeniscus.MeniscusLocation.XSize, m.Rows);
                sampleflowLeadMeniscus.MeniscusMask = GetMeniscusBinaryMask(m, crop_rectangle, Emgu.CV.CvEnum.ThresholdType.Otsu, 0, 255, crop_padding_for_contour, crop_padding_for_contour_opposite, create_meniscus_mask);
            }
            else
            {
                // Gives callers a usable scan index even when no template matched.
                sampleflowLeadMeniscus.CartridgeScanIndex = default_scan_idx;
            }

            return sampleflowLeadMeniscus;
        }

        /// <summary>
        /// Estimates from the sample volume and flow speed when the trailing meniscus should
        /// appear, then searches frames from that scan index onward. On failure the estimated index
        /// is stored in the returned result.
        /// </summary>
        public static Meniscus FindSampleFlowTrailMeniscus(List<LxImage> images, CartridgeConfig cartridgeConfig, 
            double min_corr_threshold, bool create_meniscus_mask = true)
        {
            if (images == null || images.Count == 0) return null;

            int x_start = (int)(cartridgeConfig.SeparationChannels[images[0].ChannelInfo.Channel - 1].AnalysisStartX / images[0].CaptureMode.PixelResolution.X);
            int width = images[0].ImageWidth;
            int x_shift = 0;
            int max_num_shifts = 0;

            // Subtracted from the expected arrival time so that the search starts somewhat earlier
            // than the estimate.
            double buffer_estimate_error = 5;   // seconds

            double captureDuration = 0;
            for (int i = 1; i < images.Count; i++)
            {
                captureDuration += (images[i].CaptureTime.DateTime - images[i - 1].CaptureTime.DateTime).TotalSeconds;
            }
            // Average frame interval: total elapsed time divided by the number of gaps between
            // frames.
            double timeBetweenFrames = captureDuration / (images.Count - 1);

            double sampleVolume = cartridgeConfig.SampleInputVolume;
            double speedPerSec = (cartridgeConfig.FlowParamsPerPump.Speed * 2) / 60;
            // Example: volume 100, Speed 30 gives 60 / 60 = 1 per second and 100 s of flow.
            // Subtracting 5 leaves 95 s; at 2 s per frame that is Math.Round(47.5) = 48, because
            // Math.Round rounds halves to even.
            int default_scan_idx = (int)Math.Round(((sampleVolume/speedPerSec) - buffer_estimate_error) / timeBetweenFrames);

            // Clamps the estimate to the last frame's scan index, so at least that frame stays in
            // the candidate set.
            default_scan_idx = (default_scan_idx > images[images.Count - 1].ChannelInfo.CartridgeScanIndex) ? images[images.Count - 1].ChannelInfo.CartridgeScanIndex : default_scan_idx;
            // Keeps frames at or after the estimate, in their original order, so the earliest
            // candidate is searched first.
            List<LxImage> trail_images = images.FindAll(x => x.ChannelInfo.CartridgeScanIndex >= default_scan_idx);

            List<LxImage> sampleflowTrailTemplates = new List<LxImage>() {};

            ImageTemplate templates = ImageTemplate.GetTemplate(ImageTemplateType.SampleFlowTrailMeniscus, cartridgeConfig.CartridgeParameterType);
            foreach (string file in templates.TemplateImages)
            {
                sampleflowTrailTemplates.Add(new LxImage(file));
            }

            Meniscus sampleflowTrailMeniscus = FindMeniscus(trail_images, sampleflowTrailTemplates, templates.PixelResolution, min_corr_threshold, x_start, width, x_shift, max_num_shifts, "Sample flow Trailing Meniscus with Template Images");
            
            if (sampleflowTrailMeniscus.IsMeniscusFound)
            {
                int crop_padding_for_contour = 1;
                int crop_padding_for_contour_opposite = 0;

                Mat m = LxImage.LxImageToCvImage(images.Find(x => x.ChannelInfo.CartridgeScanIndex == sampleflowTrailMeniscus.CartridgeScanIndex), DepthType.Cv8U);
                Rectangle crop_rectangle = new Rectangle((int)sampleflowTrailMeniscus.MeniscusLocation.Origin.X, 0, (int)sampleflowTrailMeniscus.MeniscusLocation.XSize, m.Rows);
                sampleflowTrailMeniscus.MeniscusMask = GetMeniscusBinaryMask(m, crop_rectangle, Emgu.CV.CvEnum.ThresholdType.Otsu, 0, 255, crop_padding_for_contour, crop_padding_for_contour_opposite, create_meniscus_mask);
            }
            else {
                sampleflowTrailMeniscus.CartridgeScanIndex = default_scan_idx;
            }

            return sampleflowTrailMeniscus;
        }

        /// <summary>
        /// Searches each tile in turn with the stored levitation lead templates, using one window
        /// from the analysis start to the tile's right edge. Returns the not-found result of the
        /// last attempt instead of null.
        /// </summary>
        public static Meniscus FindLevitationLeadMeniscusFromTiles(List<LxImage> images, CartridgeConfig cartridgeConfig,  
            double min_corr_threshold, bool create_meniscus_mask = true)
        {
            if (images == null || images.Count == 0) return null;

            int x_start = (int)(cartridgeConfig.SeparationChannels[images[0].ChannelInfo.Channel - 1].AnalysisStartX / images[0].CaptureMode.PixelResolution.X);
            int width = images[0].ImageWidth;
            int x_shift = 0;
            int max_num_shifts = 0;

            Meniscus levitationLeadMeniscus = new Meniscus();

            List<LxImage> levitationleadTemplates = new List<LxImage>();

            ImageTemplate templates = ImageTemplate.GetTemplate(ImageTemplateType.LevitationLeadMensicus, cartridgeConfig.CartridgeParameterType);
            foreach (string file in templates.TemplateImages)
            {
                levitationleadTemplates.Add(new LxImage(file));
            }

            levitationLeadMeniscus = FindMeniscus(images, levitationleadTemplates, templates.PixelResolution, min_corr_threshold, x_start, width, x_shift, max_num_shifts, "Raw Leviation Lead Meniscus with Template Images");

            if (levitationLeadMeniscus.IsMeniscusFound)
            {
                int crop_padding_for_contour = 0;
                int crop_padding_for_contour_opposite = 1;

                // Tiles are matched back by channel scan index rather than cartridge scan index,
                // unlike the montage and sample-flow methods.
                Mat m = LxImage.LxImageToCvImage(images.Find(x => x.ChannelInfo.ChannelScanIndex == levitationLeadMeniscus.ChannelScanIndex), DepthType.Cv8U);
                Rectangle crop_rectangle = new Rectangle((int)levitationLeadMeniscus.MeniscusLocation.Origin.X, 0, (int)levitationLeadMeniscus.MeniscusLocation.XSize, m.Rows);
                levitationLeadMeniscus.MeniscusMask = GetMeniscusBinaryMask(m, crop_rectangle, Emgu.CV.CvEnum.ThresholdType.Otsu, 0, 255, crop_padding_for_contour, crop_padding_for_contour_opposite, create_meniscus_mask);
            }
            
            return levitationLeadMeniscus;
        }

        /// <summary>
        /// Trailing counterpart of the tile search: it uses the stored levitation trail templates
        /// and the same single window from the analysis start. The mask is padded on the left.
        /// </summary>
        public static Meniscus FindLevitationTrailMeniscusFromTiles(List<LxImage> images, CartridgeConfig cartridgeConfig, 
            double min_corr_threshold, bool create_meniscus_mask = true)
        {
            if (images == null || images.Count == 0) return null;

            Meniscus levitationTrailMeniscus = new Meniscus();

            int x_start = (int)(cartridgeConfig.SeparationChannels[images[0].ChannelInfo.Channel - 1].AnalysisStartX / images[0].CaptureMode.PixelResolution.X); ;
            int width = images[0].ImageWidth;
            int x_shift = 0;
            int max_num_shifts = 0;

            List<LxImage> levitationtrailTemplates = new List<LxImage>();

            ImageTemplate templates = ImageTemplate.GetTemplate(ImageTemplateType.LevitationTrail, cartridgeConfig.CartridgeParameterType);
            foreach (string file in templates.TemplateImages)
            {
                levitationtrailTemplates.Add(new LxImage(file));
            }

            levitationTrailMeniscus = FindMeniscus(images, levitationtrailTemplates, templates.PixelResolution, min_corr_threshold, x_start, width, x_shift, max_num_shifts, "Raw Leviation Trail Meniscus with Template Images");

            if (levitationTrailMeniscus.IsMeniscusFound)
            {
                int crop_padding_for_contour = 1;
                int crop_padding_for_contour_opposite = 0;

                Mat m = LxImage.LxImageToCvImage(images.Find(x => x.ChannelInfo.ChannelScanIndex == levitationTrailMeniscus.ChannelScanIndex), DepthType.Cv8U);
                Rectangle crop_rectangle = new Rectangle((int)levitationTrailMeniscus.MeniscusLocation.Origin.X, 0, (int)levitationTrailMeniscus.MeniscusLocation.XSize, m.Rows);
                levitationTrailMeniscus.MeniscusMask = GetMeniscusBinaryMask(m, crop_rectangle, Emgu.CV.CvEnum.ThresholdType.Otsu, 0, 255, crop_padding_for_contour, crop_padding_for_contour_opposite, create_meniscus_mask);
            }

            return levitationTrailMeniscus;
        }

        public static void DebugDisplayImage(Mat image, LxImage lximage, string displayName, double resizeFactor = 2)
        {
        }

        /// <summary>
        /// Matches one template against one image at a quarter of the resolution and maps the best
        /// peak back to full-size coordinates. The result is overwritten by the caller on every
        /// attempt.
        /// </summary>
        private static Meniscus FindMeniscus(LxImage src_image, LxImage template_image, Point2D template_pixel_resolution, double min_corr_threshold, string report_string)
        {
            Meniscus meniscus = new Meniscus();
            // Both the image and the template are reduced by this factor before matching, and the
            // peak location and box size are multiplied by it afterwards.
            int scale_factor = 4;

            double x_scale_factor = 1.0, y_scale_factor = 1.0;
            // The scale factors fall back to 1.0 when the source has no resolution or a
            // non-positive one, so the template is then used at its stored size.
            if (src_image.CaptureMode != null && src_image.CaptureMode.PixelResolution != null &&
                src_image.CaptureMode.PixelResolution.X > 0)
                x_scale_factor = template_pixel_resolution.X / src_image.CaptureMode.PixelResolution.X;

            if (src_image.CaptureMode != null && src_image.CaptureMode.PixelResolution != null &&
                src_image.CaptureMode.PixelResolution.Y > 0)
                y_scale_factor = template_pixel_resolution.Y / src_image.CaptureMode.PixelResolution.Y;

            Transform2D transform = new Transform2D();
            Transform2DOperation scaling_operation = new Transform2DScaling(new Point2D(x_scale_factor, y_scale_factor));
            transform.AddOperation(scaling_operation);

            // The target box gives the template's size in source pixels. Example: a 30 x 20
            // template with x and y factors of 2 becomes a 60 x 40 box.
            Box2D location = new Box2D(new Point2D(0, 0), (int)(template_image.ImageWidth * x_scale_factor), (int)(template_image.ImageHeight * y_scale_factor));
            ImageTransform image_transform = new ImageTransform(
                src_image.ChannelInfo.Channel,
                src_image.ChannelInfo.ChannelScanIndex,
                src_image.ChannelInfo.NumberOfScansPerChannel,
                src_image.ChannelInfo.CapturePosition,
                transform,
                location);

            // From this point src_image refers to the subsampled copy, so the scan indexes and
            // resolution recorded below are read from it.
            src_image = src_image.Subsample(scale_factor, false);
            template_image = image_transform.TransformImage(template_image, scale_factor);

            Point2D peak_location;
            peak_location = TemplateMatching.MatchTemplate(src_image, template_image, out double max_val);

            meniscus.MatchingScore = max_val;
            // Strict comparison: a score equal to min_corr_threshold counts as not found.
            meniscus.IsMeniscusFound = (max_val > min_corr_threshold);

            meniscus.CartridgeScanIndex = src_image.ChannelInfo.CartridgeScanIndex;
            meniscus.ChannelScanIndex = src_image.ChannelInfo.ChannelScanIndex;
            meniscus.PixelResolution = new Point2D(
                (src_image.CaptureMode.PixelResolution.X / scale_factor),
                (src_image.CaptureMode.PixelResolution.Y / scale_factor));
            // Example: a peak at subsampled x 25 becomes 100 in the crop. A transformed template
            // 15 px wide gives a 60 px box.
            meniscus.MeniscusLocation = new Box2D(
                new Point2D(peak_location.X * scale_factor, peak_location.Y * scale_factor),
                template_image.ImageWidth * scale_factor,
                template_image.ImageHeight * scale_factor);

            LCLog.Debug(string.Format("{0} : Meniscus Found = {1}, Matching Score = {2}, Threshold = {3}, ", report_string, meniscus.IsMeniscusFound, meniscus.MatchingScore.ToString("F3"), min_corr_threshold.ToString("F3")) +
                string.Format("Channel Scan Index = {0}, Cartridge Scan Index = {1}, Meniscus X Location = {2}, Meniscus Template X Size = {3}",
                meniscus.ChannelScanIndex, meniscus.CartridgeScanIndex, (int)meniscus.MeniscusLocation.Origin.X, (int)meniscus.MeniscusLocation.XSize));


            return meniscus;
        }

        /// <summary>
        /// Scans the images in list order, slides the window max_num_shifts + 1 times per image,
        /// and tries every template in each window. It stops at the first match. When nothing
        /// matches, the result of the last attempt is returned. An empty image list returns a new
        /// not-found Meniscus.
        /// </summary>
        private static Meniscus FindMeniscus(List<LxImage> src_images, List<LxImage> template_images, Point2D template_pixel_resolution, 
            double min_corr_threshold, int x_start, int width, int x_shift, int max_num_shifts, string report_string)
        {
            Meniscus meniscus = new Meniscus();

            for (int i = 0; i < src_images.Count && !meniscus.IsMeniscusFound; i++)
            {
                int start_x = x_start;
                int num_shifts = max_num_shifts;

                // A negative max_num_shifts skips this loop entirely, so that image is never
                // searched.
                while (num_shifts >= 0 && !meniscus.IsMeniscusFound)
                {
                    // The crop width is clipped so that a window starting near the right edge
                    // never extends past the image.
                    LxImage crop_image = src_images[i].ImageFromROI(start_x, 0, Math.Min(width, src_images[i].ImageWidth - start_x), src_images[i].ImageHeight);

                    foreach (LxImage template_image in template_images)
                    {
                        // Each call replaces meniscus, so the loop conditions above see the latest
                        // attempt.
                        meniscus = FindMeniscus(crop_image, template_image, template_pixel_resolution, min_corr_threshold, report_string);
                        if (meniscus.IsMeniscusFound)
                        {
                            // The match was found in the cropped window, so its X is shifted by
                            // the window start to convert it to image columns.
                            meniscus.MeniscusLocation.Origin.X += start_x;
                            break;
                        }
                    }

                    num_shifts--;
                    start_x += x_shift;
                }
            }

            return meniscus;
        }

        /// <summary>
        /// Crops the matched columns, enhances texture, thresholds and dilates the result, then
        /// fills the largest contour and erodes it into a 16-bit mask. The padding arguments add
        /// white columns at the crop's left or right edge before contours are traced. When
        /// create_meniscus_mask is false, only an empty LxImage is returned.
        /// </summary>
        private static LxImage GetMeniscusBinaryMask(Mat image, Rectangle crop_rectangle, Emgu.CV.CvEnum.ThresholdType thresholdType,
            int lower_threshold = 0, int upper_threshold = 255, int left_padding_for_contour = 0, int right_padding_for_contour = 0, bool create_meniscus_mask = true)
        {
            LxImage meniscusMask = new LxImage();

            double gaborPsi = 0;
            double gaborGamma = 1.5;
            double gaborSigma = 1;
            double gaborLambda = 7;
            double gaborTheta = 90;
            int gaborKernelSize = 27;

            double maxArea = 0;
            int maxContourIdx = 0;
            IOutputArray hierarchy = null;
            VectorOfVectorOfPoint contours = new VectorOfVectorOfPoint();

            image = BranoTro.ImageProcessing.Utilities.ImageProcessingUtils.CropImage(image, crop_rectangle);
            DebugDisplayImage(image, null, "Meniscus Image");

            if (create_meniscus_mask)
            {
                // A 3 x 3 median filter suppresses isolated noisy pixels before the log stretch.
                CvInvoke.MedianBlur(image, image, 3);
                image.ConvertTo(image, Emgu.CV.CvEnum.DepthType.Cv32F);
                // Adding 1 before the log maps a zero pixel to log(1) = 0 instead of an undefined
                // value. For example, 255 maps to about 5.55.
                image += 1;
                CvInvoke.Log(image, image);
                // Stretches the log values back to the range 0 to 255, and ConvertScaleAbs then
                // returns the image to 8 bits.
                CvInvoke.Normalize(image, image, 0, 255, Emgu.CV.CvEnum.NormType.MinMax);
                CvInvoke.ConvertScaleAbs(image, image, 1, 0);

                // Gabor-based texture filter with a 27-pixel kernel at 90 degrees.
                Mat imgTextureDir = Smoothing.Texture(image, gaborKernelSize, gaborSigma, gaborTheta, gaborLambda, gaborGamma, gaborPsi);
                DebugDisplayImage(imgTextureDir, null, "Texture Image");

                Mat bin_img = new Mat();
                // With Otsu, OpenCV computes the threshold from the histogram, so lower_threshold
                // is not used as the cut value.
                CvInvoke.Threshold(imgTextureDir, bin_img, lower_threshold, upper_threshold, thresholdType);

                DebugDisplayImage(bin_img, null, "Binary Image");
                // One pass of a 5 x 5 rectangle grows white regions by 2 pixels on each side,
                // joining nearby fragments before contours are traced.
                CvInvoke.Dilate(bin_img, bin_img, CvInvoke.GetStructuringElement(Emgu.CV.CvEnum.ElementShape.Rectangle, 
                    new Size(5, 5), new Point(-1, -1)), new Point(-1, -1), 1, Emgu.CV.CvEnum.BorderType.Replicate, new MCvScalar(255));

                // Adds the requested number of constant white columns at the left and right edges.
                // White regions that touch the padded edge are joined along that column.
                CvInvoke.CopyMakeBorder(bin_img, bin_img, 0, 0, left_padding_for_contour, right_padding_for_contour, Emgu.CV.CvEnum.BorderType.Constant, new MCvScalar(255));

                CvInvoke.FindContours(bin_img, contours, hierarchy, Emgu.CV.CvEnum.RetrType.List, Emgu.CV.CvEnum.ChainApproxMethod.ChainApproxNone);
                // Picks the contour with the largest enclosed area; with equal areas the first one
                // found is kept.
                for (int i = 0; i < contours.Size; i++)
                {
                    var myArea = CvInvoke.ContourArea(contours[i]);
                    if (myArea > maxArea)
                    {
                        maxArea = myArea;
                        maxContourIdx = i;
                    }
                }

                // The mask has the size of the unpadded crop and is single-channel 16-bit, so a
                // filled pixel takes the maximum value, 65535.
                Mat mask = Mat.Zeros(image.Rows, image.Cols, Emgu.CV.CvEnum.DepthType.Cv16U, 1);
                CvInvoke.FillPoly(mask, contours[maxContourIdx], new MCvScalar(65535));
                DebugDisplayImage(mask, null, "Meniscus Binary Image");
                // Four passes of a 5 x 5 erosion shrink the filled region by about 2 pixels per
                // pass, or 8 pixels on each side in total.
                CvInvoke.Erode(mask, mask, CvInvoke.GetStructuringElement(Emgu.CV.CvEnum.ElementShape.Rectangle, new Size(5, 5), new Point(-1, -1)), new Point(-1, -1), 4, Emgu.CV.CvEnum.BorderType.Replicate, new MCvScalar(255));
                DebugDisplayImage(mask, null, "Meniscus Binary Image");

                meniscusMask = LxImage.CvImageToLxImage(mask);
            }
            return meniscusMask;
        }
    }
}
