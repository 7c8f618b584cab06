/*
 * Stitches overlapping scans of one cartridge channel into a single channel image per imaging
 * mode, or extracts per-scan and fixed-position channel images, by applying MontageImageTransform
 * objects to LxImage scans. CalculateUpdatedTransforms derives corrected transforms first: a
 * vertical shift from the detected splitter plus, optionally, cumulative scan-to-scan shifts found
 * by profile correlation on visible images. MontageImages then transforms each scan, levels
 * brightness across the merge strips with clipped left/right scaling factors, and pastes the scans
 * side by side. The scaling factors are also appended to the original transforms, where
 * ExtractChannelImage can later average them for fixed-position images. The static NewOffset is
 * shared by calls with use_static_offset until ResetChannelOffsetForChannelExtraction clears it.
 */
using log4net;
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BranoTro.Common;
using System.Runtime.CompilerServices;

namespace BranoTro.ImageProcessing
{
    public class Montage
    {
        #region Automatic Montage
        /// <summary>
        /// Two loggers: LCLog records splitter and alignment offsets, LCDataLog records the
        /// brightness scaling factors before and after clipping.
        /// </summary>
        private static readonly ILog LCLog = LogManager.GetLogger("DataAnlys");
        private static readonly ILog LCDataLog = LogManager.GetLogger("Data");
        /// <summary>
        /// Builds one montage per distinct imaging mode and returns them in the order the modes
        /// first appear in images. updated_transforms is computed once from all images, so every
        /// mode is stitched with the same alignment. Modes whose montage comes back null are
        /// dropped from the result.
        /// </summary>
        public static List<LxImage> MontageChannelImagesForEachImagingMode(List<LxImage> images, double x_size, double y_size, double splitterLength, string cartridgeParameterType, List<ImageTransform> transforms, int subsample, out List<ImageTransform> updated_transforms, bool performAutoContrastAndConvertTo8Bit = false)
        {
            DateTimeOffset? firstCaptureTime = LxImage.GetFirstCaptureTime(images);
            List<LxImage> montaged_images = new List<LxImage>();

            List<ImagingModeEx> mode_list = ExtractImagingModes(images);

            // Individual scan-to-scan vertical adjustment is always enabled on this path.
            bool perform_individual_adjustments = true;

            // Calculate the Updated Transforms
            updated_transforms = CalculateUpdatedTransforms(images, y_size, splitterLength, cartridgeParameterType, transforms, perform_individual_adjustments);

            foreach (ImagingModeEx mode in mode_list)
            {
                // Each call receives both the original and the updated transforms: the updated
                // ones position the pixels, the original ones receive the scaling corrections.
                LxImage montaged_image = MontageImages(images.FindAll(delegate (LxImage i) 
                                                      { 
                                                          return i.CaptureMode.Name == mode.Name; 
                                                      }), transforms, updated_transforms, subsample);

                if (montaged_image != null)
                {
                    if (performAutoContrastAndConvertTo8Bit)
                    {
                        // AutoContrast reads Start and End from the per-mode default range before
                        // its out argument overwrites auto_contrast_range.
                        Range auto_contrast_range = LxImage.GetAutoContrastMinMax(montaged_image.CaptureMode.Name);
                        montaged_image = montaged_image.AutoContrast(out auto_contrast_range, auto_contrast_range.Start, auto_contrast_range.End);
                    }

                    if (firstCaptureTime != null)
                    {
                        // Every montage takes the capture time returned by GetFirstCaptureTime for
                        // the whole input set instead of keeping the time copied from its first
                        // scan.
                        montaged_image.CaptureTime = (DateTimeOffset)firstCaptureTime;
                    }

                    montaged_images.Add(montaged_image);
                }
            }

            return montaged_images;
        }

        /// <summary>
        /// Returns each scan of a single channel as a separate transformed image with its overlap
        /// strips cut off, optionally for a single imaging mode. It returns null when images is
        /// empty, when the images do not all share the channel and cartridge scan index of the
        /// first image, or when a requested mode has no images.
        /// </summary>
        public static List<LxImage> ExtractChannelScanImagesForGivenImagingMode(List<LxImage> images, List<ImageTransform> transforms, ImagingModeName? outputImagingModeName, double y_size, double splitterLength, string cartridgeParameterType, int subsample, bool performAutoContrastAndConvertTo8Bit = false, bool calculateIndividualAdjustments = true)
        {
            if (images == null || images.Count < 1)
                return null;

            int channel = images[0].ChannelInfo.Channel;
            int cartridge_scan_index = images[0].ChannelInfo.CartridgeScanIndex;
            // Counting the images that match the first one's channel and cartridge scan index
            // detects mixed input. For example, 4 images with only 3 matches return null.
            if (images.Count != images.Where(x => x.ChannelInfo.Channel == channel && x.ChannelInfo.CartridgeScanIndex == cartridge_scan_index).ToList().Count)
                return null;

            // Calculate the Updated Transforms
            List<ImageTransform> updated_transforms = CalculateUpdatedTransforms(images, y_size, splitterLength, cartridgeParameterType, transforms, calculateIndividualAdjustments);

            List<ImagingModeEx> mode_list = ExtractImagingModes(images);
            List<LxImage> extracted_channel_scan_images = new List<LxImage>();
            foreach (ImagingMode imaging_mode in mode_list)
            {
                // A null outputImagingModeName means every mode is extracted.
                if (outputImagingModeName != null && outputImagingModeName != imaging_mode.Name)
                {
                    continue;
                }

                List<LxImage> scan_images = images.FindAll(delegate (LxImage x)
                                                           {
                                                               return x.CaptureMode.Name == imaging_mode.Name;
                                                           });
                if (scan_images == null || scan_images.Count < 1)
                    return null;

                // Reading scan_images[1] means a mode is expected to have at least two scans
                // whenever ChannelInfo is set. Descending scan indices are walked from the end, so
                // the output is always ordered by ascending scan index.
                bool ascending_order = scan_images[0].ChannelInfo == null || (scan_images[0].ChannelInfo.ChannelScanIndex < scan_images[1].ChannelInfo.ChannelScanIndex);

                for (int i = 0; i < scan_images.Count; i++)
                {
                    int index = ascending_order ? i : scan_images.Count - 1 - i;

                    MontageImageTransform t = ImageTransform.FindMatchedTransform(scan_images[index], updated_transforms) as MontageImageTransform;
                    LxImage montaged_image = t.TransformImage(scan_images[index], subsample);
                    // Merge sizes are in full-resolution pixels and are divided by subsample to
                    // match the transformed image. For example, with width 500, subsample 2 and
                    // merge sizes of 100, the first scan keeps x 0 to 449, the last keeps x 50
                    // onward, and a middle scan keeps 400 columns starting at x 50.
                    if (scan_images[index].ChannelInfo.ChannelScanIndex == 1)
                    {
                        montaged_image = montaged_image.ImageFromROI(0, 0, montaged_image.ImageWidth - t.RightMergeSize / subsample, montaged_image.ImageHeight);
                    }
                    else if (scan_images[index].ChannelInfo.ChannelScanIndex == scan_images.Count)
                    {
                        montaged_image = montaged_image.ImageFromROI(t.LeftMergeSize / subsample, 0, montaged_image.ImageWidth - t.LeftMergeSize / subsample, montaged_image.ImageHeight);
                    }
                    else
                    {
                        montaged_image = montaged_image.ImageFromROI(t.LeftMergeSize / subsample, 0, montaged_image.ImageWidth - (t.LeftMergeSize / subsample + t.RightMergeSize / subsample), montaged_image.ImageHeight);
                    }

                    if (montaged_image != null)
                    {
                        if (performAutoContrastAndConvertTo8Bit)
                        {
                            Range auto_contrast_range = LxImage.GetAutoContrastMinMax(montaged_image.CaptureMode.Name);
                            montaged_image = montaged_image.AutoContrast(out auto_contrast_range, auto_contrast_range.Start, auto_contrast_range.End);
                        }
                    }

                    // Nothing in this branch can make montaged_image null, so every scan of the
                    // mode is added.
                    extracted_channel_scan_images.Add(montaged_image);
                }
            }

            return extracted_channel_scan_images;
        }

        /// <summary>
        /// Clearing NewOffset makes the next static-offset extraction recompute it from its own
        /// visible images.
        /// </summary>
        public static void ResetChannelOffsetForChannelExtraction()
        {
            NewOffset = null;
        }

        #endregion

        #region Channel Fixed Position

        /// <summary>
        /// Static offset shared by every call that passes use_static_offset. It is computed once
        /// from the first such call's visible images and reused until
        /// ResetChannelOffsetForChannelExtraction sets it back to null.
        /// </summary>
        static Point2D NewOffset = null;
        /// <summary>
        /// Transforms a single fixed-position image per imaging mode into a channel image,
        /// translated vertically by either the shared static offset or the caller's channel_offset.
        /// The caller holds channel_offset by ref, so a value computed here is kept for later
        /// calls. updated_transform ends up holding the transform of the last mode processed.
        /// </summary>
        public static List<LxImage> ExtractChannelFixedPositionImagesForEachImagingMode(List<LxImage> images, double y_size, double splitterLength, string cartridgeParameterType, List<ImageTransform> transforms, int subsample, bool use_static_offset, ref Point2D channel_offset, ref ImageTransform updated_transform, bool performAutoContrastAndConvertTo8Bit = false)
        {
            updated_transform = null;
            DateTimeOffset? firstCaptureTime = LxImage.GetFirstCaptureTime(images);
            List<LxImage> extracted_channel_images = new List<LxImage>();

            List<ImagingModeEx> mode_list = ExtractImagingModes(images);

            // We will use CalculateOffset function to calculate the device specified and static offset for the montage process. This offset is usually calculated for the visible (or brightfield) images (which are always captured on the host or certain device). This offset can be directly calculated in the Montage process if ALL images are available. It can also be calculated on the host or device from the visible images, so that it is fixed for the rescan process. 

            // OPTION 1: The static offset has never been calculated before
            if (NewOffset == null && use_static_offset)
            {
                // Only non-fluorescence images are searched for the splitter. The result stays
                // cached in NewOffset across calls.
                NewOffset = CalculateOffset(images.FindAll(delegate (LxImage i) { return !i.CaptureMode.IsFluorescence; }), y_size, splitterLength, cartridgeParameterType, transforms);
            }
            // OPTION 2: The device specific offset will be used for the montage process and the offset has not been calculated
            else if (channel_offset == null && !use_static_offset)
            {
                List<LxImage> visible_or_brightfield_images = images.FindAll(delegate (LxImage i) { return !i.CaptureMode.IsFluorescence; });

                // The computed offset is written back through the ref parameter. A caller that
                // passes a non-null channel_offset skips this calculation and reuses its own
                // value.
                channel_offset = CalculateOffset(visible_or_brightfield_images, y_size, splitterLength, cartridgeParameterType, transforms);
            }

            // The extracted channel image is generated for each imaging mode available
            foreach (ImagingModeEx mode in mode_list)
            {
                List<LxImage> qualified_images = images.FindAll(delegate (LxImage i) { return i.CaptureMode.Name == mode.Name; });
                // Each mode in mode_list came from images, so at least one image always matches.
                // More than one image for a mode is rejected with an exception.
                if (qualified_images.Count > 1)
                {
                    throw new Exception("Multiple Images for Channel Extraction is not supported.");
                }

                LxImage extracted_channel_image = ExtractChannelImage(qualified_images[0], y_size, splitterLength, cartridgeParameterType, transforms, use_static_offset ? NewOffset : channel_offset, subsample, out updated_transform);
                if (extracted_channel_image != null)
                {
                    if (performAutoContrastAndConvertTo8Bit)
                    {
                        Range auto_contrast_range = LxImage.GetAutoContrastMinMax(extracted_channel_image.CaptureMode.Name);
                        extracted_channel_image = extracted_channel_image.AutoContrast(out auto_contrast_range, auto_contrast_range.Start, auto_contrast_range.End);
                    }

                    if (firstCaptureTime != null)
                    {
                        extracted_channel_image.CaptureTime = (DateTimeOffset)firstCaptureTime;
                    }

                    extracted_channel_images.Add(extracted_channel_image);
                }
            }

            return extracted_channel_images;
        }
        
        public static LxImage ExtractChannelImageForSaving(LxImage image, List<ImageTransform> transforms)
        {
            MontageImageTransform transform = ImageTransform.FindMatchedTransform(image, transforms) as MontageImageTransform;

            return null;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Returns per-scan transforms adjusted for this image set. For BF_Full scans it returns
        /// the input list itself when no transform has a preview height margin. Otherwise it
        /// returns copies whose top and bottom ROIs are widened by that margin. For other scan
        /// types it builds a copy for each visible image, shifted by the splitter offset and, if
        /// requested, by the cumulative correlation shift. It returns null for empty input or when
        /// there are no visible images.
        /// </summary>
        private static List<ImageTransform> CalculateUpdatedTransforms(List<LxImage> images, double y_size, double splitterLength, string cartridgeParameterType, List<ImageTransform> transforms, bool perform_individual_adjustments)
        {
            if (images == null || images.Count == 0)
                return null;

            if (images[0].ChannelInfo.ChannelScanType == ScanType.BF_Full)
            {
                // For Field-Pitch-Scan, the full image has already been diced during Slice.Split process 
                // (refer to ScanQualityCheck.GetScannedFullStripeChannelImagesAndAssicatedParameters).
                // To have the height of the output image match well with (SpecificScanWidth x ScanLength), and to better align with Top, Middle and Bottom ROIs, extend both sides of Height by PreviewHeightMarginPixel.

                if (!transforms.Any(x => (x as MontageImageTransform).PreviewHeightMarginPixel != 0))
                {
                    // This returns the caller's list rather than a copy, so later changes to these
                    // transforms affect the caller's objects.
                    return transforms;
                }
            }

            List<ImageTransform> updated_transforms = new List<ImageTransform>();

            if (images[0].ChannelInfo.ChannelScanType == ScanType.BF_Full)
            {
                bool ascending_order = images[0].ChannelInfo == null || (images[0].ChannelInfo.ChannelScanIndex < images[1].ChannelInfo.ChannelScanIndex);

                for (int i = 0; i < images.Count; i++)
                {
                    int index = ascending_order ? i : images.Count - 1 - i;

                    // The transform is copied before its ROI is changed, so the caller's
                    // transforms are not altered. The top edge moves up and the bottom edge moves
                    // down by the same margin.
                    MontageImageTransform transform = ImageTransform.FindMatchedTransform(images[index], transforms).Copy() as MontageImageTransform;
                    transform.AdjustTopROI(-transform.PreviewHeightMarginPixel);
                    transform.AdjustBottomROI(transform.PreviewHeightMarginPixel);
                    updated_transforms.Add(transform);
                }
            }
            else
            {
                // Correlation runs on full-resolution transformed images regardless of the
                // subsample passed to callers.
                int subsample = 1;
                // The strip width for profile correlation is converted to pixels through the
                // vertical pixel resolution. For example, a resolution of 0.005 gives
                // Math.Round(20.0) = 20.
                int resampleWidth = (int)Math.Round(0.1 / images[0].CaptureMode.PixelResolution.Y);
            
                // Vertical offset caused by centering the visible splitter (usually calculated in the host)
                double vertical_offset = 0;
                Transform2DTranslation vertical_translation = null;
                Point2D offsetPoint = new Point2D(0, 0);
                Splitter splitter = new Splitter();
                List<LxImage> visible_images = images.FindAll(delegate (LxImage i) { return !i.CaptureMode.IsFluorescence; });
                if (visible_images == null || visible_images.Count == 0)
                    return null;

                int splitter_image_index = Splitter.FindSplitterImageIndex(visible_images, Splitter.Type.VISIBLE);
                MontageImageTransform visible_or_brightfield_transform = ImageTransform.FindMatchedTransform(visible_images[splitter_image_index], transforms) as MontageImageTransform;
                // In the case of Historical Scan, IsSplitterFound is true for testing purpose. The Splitter X is the original splitter coordinates (IsHistoricalUsed is renamed to IsSplitterFound, due to the fact that a few check points uses Historical value)
                if (visible_or_brightfield_transform.IsSplitterFound && !visible_or_brightfield_transform.IsHistoricalUsed)
                {
                    // The splitter is searched near the position stored in the transform. When the
                    // stored position is absent or historical, splitter keeps its default state,
                    // and the IsSplitterFound check below decides whether a translation is
                    // applied.
                    splitter = Splitter.FindSplitter(visible_images, splitterLength, visible_or_brightfield_transform.SplitterPosition, cartridgeParameterType, y_size);
                }

                if (splitter.IsSplitterFound)
                {
                    // The offset is the stored splitter Y minus the detected Y. For example,
                    // stored 512 and detected 508 give 4, so every scan is translated by +4.
                    vertical_offset = visible_or_brightfield_transform.SplitterPosition.Y - splitter.SplitterPosition.Y;
                    offsetPoint.Y = vertical_offset;
                    vertical_translation = new Transform2DTranslation(offsetPoint);
                }

                ScanType scan_type = visible_images[splitter_image_index].ChannelInfo.ChannelScanType;
                int channel = visible_images[splitter_image_index].ChannelInfo.Channel;
                LCLog.Debug(String.Format("Vertical Splitter Offset ({0}) for ({1}, {2}, {3})", vertical_offset, scan_type, channel, visible_images[splitter_image_index].ChannelInfo.CartridgeScanIndex));

                // Offset introduced when the Left Side images are merged into the Right Side images. Specifically, if this offset is not 0, the Left Side images will be vertically shifted and then merged into the Right Side images
                double cumulative_accurate_individual_vertical_adjustment = 0.0;

                // Reading visible_images[1] means at least two visible scans are expected whenever
                // ChannelInfo is set.
                bool ascending_order = visible_images[0].ChannelInfo == null || (visible_images[0].ChannelInfo.ChannelScanIndex < visible_images[1].ChannelInfo.ChannelScanIndex);

                for (int i = 0; i < visible_images.Count; i++)
                {
                    int cur_index = ascending_order ? i : visible_images.Count - 1 - i;
                    // left_index is the neighbour placed just before the current scan in montage
                    // order, whichever direction the list is stored in.
                    int left_index = ascending_order ? cur_index - 1 : cur_index + 1;

                    MontageImageTransform cur_orig_transform = ImageTransform.FindMatchedTransform(visible_images[cur_index], transforms) as MontageImageTransform;
                     
                    MontageImageTransform new_transform = cur_orig_transform.Copy() as MontageImageTransform;
                    if (vertical_translation != null)
                    {
                        // The splitter translation goes at the start of the transform chain, and
                        // the per-scan adjustment goes at the end.
                        new_transform.InsertTranslationAtBeginning(vertical_translation);
                    }

                    // The first scan (ChannelScanIndex 1) is the reference and gets no correlation
                    // shift.
                    if (perform_individual_adjustments && visible_images[cur_index].ChannelInfo.ChannelScanIndex != 1)
                    {
                        scan_type = visible_images[cur_index].ChannelInfo.ChannelScanType;
                        channel = visible_images[cur_index].ChannelInfo.Channel;

                        double accurate_individual_vertical_adjustment;
                        
                        MontageImageTransform left_orig_transform = ImageTransform.FindMatchedTransform(visible_images[left_index], transforms) as MontageImageTransform;

                        // left_montaged_image holds the current scan and right_montaged_image
                        // holds its left neighbour. Both use the unadjusted original transforms.
                        LxImage left_montaged_image = cur_orig_transform.TransformImage(visible_images[cur_index], subsample);
                        LxImage right_montaged_image = left_orig_transform.TransformImage(visible_images[left_index], subsample);

                        // The neighbour's right merge strip is compared with the current scan's
                        // left merge strip, the two areas that overlap in the montage.
                        Box2D cropped_right_ROI = new Box2D(new Point2D(right_montaged_image.ImageWidth - left_orig_transform.RightMergeSize, 0), left_orig_transform.RightMergeSize, right_montaged_image.ImageHeight);
                        Box2D cropped_left_ROI = new Box2D(new Point2D(0,0), cur_orig_transform.LeftMergeSize, left_montaged_image.ImageHeight);

                        accurate_individual_vertical_adjustment = Correlation.EstimateVerticalShiftBetweenImagesByVerticalProfileCorrelation(right_montaged_image, cropped_right_ROI, left_montaged_image, cropped_left_ROI, resampleWidth);
                        // Shifts are summed so each scan is aligned to the first scan rather than
                        // only to its neighbour. For example, shifts of 2 and then -1 give scans 2
                        // and 3 totals of 2 and 1.
                        cumulative_accurate_individual_vertical_adjustment = cumulative_accurate_individual_vertical_adjustment + accurate_individual_vertical_adjustment;

                        Transform2DTranslation new_vertical_translation = new Transform2DTranslation(new Point2D(0, cumulative_accurate_individual_vertical_adjustment));
                        new_transform.InsertTranslationAtEnd(new_vertical_translation);

                        LCLog.Debug(String.Format("Individual Vertical Adjustment ({0}) for ({1}, {2}, {3}, {4})",
                        cumulative_accurate_individual_vertical_adjustment, scan_type, visible_images[cur_index].CaptureMode.Name, channel, visible_images[cur_index].ChannelInfo.ChannelScanIndex));
                    }

                    updated_transforms.Add(new_transform);
                }
            }
            
            return updated_transforms;
        }

        /// <summary>
        /// Finds the splitter in the given visible images and returns the vertical difference
        /// between the stored and detected splitter positions as a Point2D with X left at 0. It
        /// returns (0, 0) when the stored position is not found, was historical, or the detection
        /// fails.
        /// </summary>
        private static Point2D CalculateOffset(List<LxImage> images, double y_size, double splitterLength, string cartridgeParameterType, List<ImageTransform> transforms)
        {
            Point2D newOffset = new Point2D(0, 0);
            int splitter_image_index = Splitter.FindSplitterImageIndex(images, Splitter.Type.VISIBLE);

            MontageImageTransform t = ImageTransform.FindMatchedTransform(images[splitter_image_index], transforms) as MontageImageTransform;
            if (!t.IsSplitterFound || t.IsHistoricalUsed)
            {
                return newOffset;
            }

            Splitter s = Splitter.FindSplitter(images, splitterLength, t.SplitterPosition, cartridgeParameterType, y_size);
            if (!s.IsSplitterFound)
            {
                return newOffset;
            }

            double offsetY = t.SplitterPosition.Y - s.SplitterPosition.Y;
            newOffset.Y = offsetY;
            return newOffset;
        }
        
        /// <summary>
        /// Stitches the scans of one imaging mode into a single image. GetUpdatedTransforms
        /// completes the transforms, the montage canvas is sized and allocated, and then each scan
        /// is transformed, brightness-levelled and pasted at a running x position. The scaling
        /// corrections it computes are also appended to the matching original transforms.
        /// </summary>
        private static LxImage MontageImages(List<LxImage> images, List<ImageTransform> original_transforms, List<ImageTransform> updated_transforms, int subsample)
        {
            if (images == null || images.Count == 0)
                return null;

            // (2) Make sure that the transforms are complete, consistent, legal and properly ordered
            updated_transforms = MontageImageTransform.GetUpdatedTransforms(images, updated_transforms);

            // (3) Create the Montaged Image
            LxImage montaged_image;
            Size2D montage_size = MontageImageTransform.GetMontageImageSize(images, updated_transforms, subsample);
            // Ceiling or Floor disturbs the HeightRatio for Combination Images. The HeightRatio is calculated in SliceSettings.OnMontageImageReady.
            int montage_image_width = (int)(montage_size.Width);
            int montage_image_height = (int)(montage_size.Height);
            // The canvas takes its metadata from the first scan at the requested subsampling. It
            // then gets the montage size and newly created image data instead of that scan's
            // pixels.
            montaged_image = images[0].Subsample(subsample, false).Copy(false);
            montaged_image.ImageWidth = montage_image_width;
            montaged_image.ImageHeight = montage_image_height;
            montaged_image.ImageFilename = string.Empty;
            montaged_image.CreateImageData();
            if (montaged_image.ChannelInfo != null)
            {
                // The result is described as a single scan covering the whole channel. Progress is
                // the larger value of the first and last scans, and LastCartridgeScan is set if
                // either of them is the last one.
                montaged_image.ChannelInfo.ChannelScanIndex = 1;
                montaged_image.ChannelInfo.NumberOfScansPerChannel = 1;

                montaged_image.ChannelInfo.CartridgeScanProgress = Math.Max(images[0].ChannelInfo.CartridgeScanProgress, images[images.Count - 1].ChannelInfo.CartridgeScanProgress);
                montaged_image.ChannelInfo.LastCartridgeScan = (images[0].ChannelInfo.LastCartridgeScan || images[images.Count - 1].ChannelInfo.LastCartridgeScan);
            }

            bool ascending_order = images[0].ChannelInfo == null || (images[0].ChannelInfo.ChannelScanIndex < images[1].ChannelInfo.ChannelScanIndex);
            if (!ascending_order && montaged_image.ChannelInfo != null)
            {
                // With descending order the last list element is placed first, so its capture
                // position becomes the montage's position.
                montaged_image.ChannelInfo.CapturePosition = images[images.Count - 1].ChannelInfo.CapturePosition.Copy();
            }

            // (4) Merge overlap area together
            MontageImageTransform transform;
            List<LxImage> transformed_images = new List<LxImage>();
            List<ScalingCorrection> scalingCorrections = new List<ScalingCorrection>();
            // To determine Earlier/moreLeft image (Left) and Later/moreRight image (Right)

            int top = (int)(0.125 * montaged_image.ImageHeight);
            int height = (int)(0.75 * montaged_image.ImageHeight);
                

            for (int i = 0; i < images.Count; i++)
            {
                int index = ascending_order ? i : images.Count - 1 - i; 

                // Images are visited in montage order, so transformed_images and
                // scalingCorrections share the same left-to-right index.
                transform = ImageTransform.FindMatchedTransform(images[index], updated_transforms) as MontageImageTransform;
                LxImage transformed_image = transform.TransformImage(images[index], subsample);
                transformed_images.Add(transformed_image);

                // Determine the average intensity of left and right ROIs
                Box2D roiLeft = new Box2D(new Point2D(0, top), transform.LeftMergeSize, height);
                Box2D roiRight = new Box2D(new Point2D(transformed_image.ImageWidth - transform.RightMergeSize, top), transform.RightMergeSize, height);
                ScalingCorrection scalingCorrection = new ScalingCorrection();
                scalingCorrection.ImagingModeName = images[index].CaptureMode.Name;
                scalingCorrection.LeftAverage = transformed_image.GetMean(roiLeft);
                scalingCorrection.RightAverage = transformed_image.GetMean(roiRight);
                // XLeft and XRight bound the part of a scan that receives scaling. The first scan
                // runs from 0 up to its right merge strip, the last runs from its left merge size
                // up to its final column, and middle scans run between the two strips.
                if (images[index].ChannelInfo.ChannelScanIndex == 1)
                {
                    scalingCorrection.XLeft = 0;
                    scalingCorrection.XRight = transformed_image.ImageWidth - transform.RightMergeSize;
                }
                else if (images[index].ChannelInfo.ChannelScanIndex == images[0].ChannelInfo.NumberOfScansPerChannel)
                {
                    scalingCorrection.XLeft = transform.LeftMergeSize;
                    scalingCorrection.XRight = transformed_image.ImageWidth - 1;
                }
                else
                {
                    scalingCorrection.XLeft = transform.LeftMergeSize;
                    scalingCorrection.XRight = transformed_image.ImageWidth - transform.RightMergeSize;
                }
                scalingCorrections.Add(scalingCorrection);
            }

            // Calculate scaling factors
            List<double> leftScalings = new List<double>();
            List<double> rightScalings = new List<double>();
            for (int i = 0; i < transformed_images.Count; i++)
            {
                double leftScaling = double.NaN;
                double rightScaling = double.NaN;
                if (transformed_images[i].ChannelInfo.ChannelScanIndex != 1)
                {
                    // The factor moves this scan's left edge mean to the average of both sides of
                    // the seam. For example, a neighbour's right mean of 120 and this scan's left
                    // mean of 100 give 220 / 200 = 1.1. Index i - 1 is the neighbour because the
                    // lists are in montage order.
                    leftScaling = (scalingCorrections[i - 1].RightAverage + scalingCorrections[i].LeftAverage) / (2 * scalingCorrections[i].LeftAverage);
                    leftScalings.Add(leftScaling);
                }
                if (transformed_images[i].ChannelInfo.ChannelScanIndex != transformed_images[0].ChannelInfo.NumberOfScansPerChannel)
                {
                    // The right-side factor is the mirror of the left: the right neighbour's left
                    // mean averaged with this scan's right mean, divided by this scan's right
                    // mean.
                    rightScaling = (scalingCorrections[i + 1].LeftAverage + scalingCorrections[i].RightAverage) / (2 * scalingCorrections[i].RightAverage);
                    rightScalings.Add(rightScaling);
                }
                var scanInfo = transformed_images[i].ChannelInfo;
                LCDataLog.Debug(String.Format("Left-To-Right Image scaling before clipping ({0}, {1}) for ({2}, {3}, {4}, {5})",
                    leftScaling, rightScaling, scanInfo.ChannelScanType, transformed_images[i].CaptureMode.Name, scanInfo.Channel, scanInfo.ChannelScanIndex));
            }

            double medianLeftScaling = SignalProcessing.Statistics.Median(leftScalings.ToArray());
            // The first scan has no left seam and the last has no right seam, so the medians are
            // inserted at the front and end. This lines up leftScalings and rightScalings index
            // for index with transformed_images.
            leftScalings.Insert(0, medianLeftScaling);
            double medianRightScaling = SignalProcessing.Statistics.Median(rightScalings.ToArray());
            rightScalings.Add(medianRightScaling);
            var scanInfo2 = transformed_images[0].ChannelInfo;
            LCDataLog.Debug(String.Format("Left-To-Right Median Image Scaling({0}, {1}) for ({2}, {3}, {4}, {5})",
                medianLeftScaling, medianRightScaling, scanInfo2.ChannelScanType, transformed_images[0].CaptureMode.Name, scanInfo2.Channel, scanInfo2.ChannelScanIndex));

            // Each factor is clamped to within 0.05 of its median. For example, with a median of
            // 1.02, a value of 1.1 becomes 1.07 and a value of 0.9 becomes 0.97.
            double scalingClip = 0.05;
            for (int i = 0; i < transformed_images.Count; i++)
            {
                if (Double.IsNaN(leftScalings[i]))
                {
                    scalingCorrections[i].LeftScaling = medianLeftScaling;
                }
                else
                {
                    scalingCorrections[i].LeftScaling = Math.Min(Math.Max(leftScalings[i], medianLeftScaling - scalingClip), medianLeftScaling + scalingClip);
                }
                if (Double.IsNaN(rightScalings[i]))
                {
                    scalingCorrections[i].RightScaling = medianRightScaling;
                }
                else
                {
                    scalingCorrections[i].RightScaling = Math.Min(Math.Max(rightScalings[i], medianRightScaling - scalingClip), medianRightScaling + scalingClip);
                }
                LCDataLog.Debug(String.Format("Left-To-Right Image scaling after clipping ({0}, {1}) for ({2}, {3}, {4}, {5})",
                    scalingCorrections[i].LeftScaling, scalingCorrections[i].RightScaling, scanInfo2.ChannelScanType, transformed_images[i].CaptureMode.Name, scanInfo2.Channel, scanInfo2.ChannelScanIndex));
            }

            // 5.5 Montage images
            int current_montage_x = 0;

            for (int i = 0; i < transformed_images.Count; i++)
            {
                var scanInfo = transformed_images[i].ChannelInfo;
                transform = ImageTransform.FindMatchedTransform(transformed_images[i], updated_transforms) as MontageImageTransform;
                MontageImageTransform t_o = ImageTransform.FindMatchedTransform(transformed_images[i], original_transforms) as MontageImageTransform;
                
                // A blank buffer of the same size receives the scaled pixels, which leaves
                // transformed_images unchanged.
                LxImage current_transformed_scan = transformed_images[i].Copy(false);
                current_transformed_scan.ImageWidth = transformed_images[i].ImageWidth;
                current_transformed_scan.ImageHeight = transformed_images[i].ImageHeight;
                current_transformed_scan.CreateImageData();

                // The correction is stored on the original transform, not the updated one, so it
                // accumulates on the caller's transforms across calls. ExtractChannelImage
                // averages these records by imaging mode.
                t_o.ScalingCorrections.Add(scalingCorrections[i]);
                current_transformed_scan.ScaleImage(transformed_images[i], scalingCorrections[i].XLeft, scalingCorrections[i].XRight, scalingCorrections[i].LeftScaling, scalingCorrections[i].RightScaling);

                // Offsets, extensions and exclusions are converted to subsampled pixels, while
                // LeftMergeSize is passed as stored.
                montaged_image.CopyAndMergeOrExtendImageData(current_montage_x, 0, current_transformed_scan, 0, 0, transformed_images[i].ImageWidth, montaged_image.ImageHeight, transform.LeftMergeSize, transform.LeftExtendSize / subsample, transform.ExtendPixelValue / subsample, transform.XExclusionStart / subsample, transform.XExclusionSize / subsample, transform.ExclusionGapSize / subsample, transform.ExclusionPixelValue / subsample);
                // The next scan starts where this one's right merge strip begins, adjusted for
                // exclusion, extension and gap. For example, width 500, a right merge of 50 and no
                // extras give an advance of 450, so the next scan's left strip overlaps the last
                // 50 columns.
                current_montage_x += transformed_images[i].ImageWidth - (transform.RightMergeSize + transform.XExclusionSize / subsample) + transform.LeftExtendSize / subsample + transform.ExclusionGapSize / subsample;
            }

            // For accurate physical size correction
            montaged_image.IsChannelImageOnly = true;

            return montaged_image;
        }

        /// <summary>
        /// Transforms one fixed-position image with merges removed, its right-side ROI adjusted and
        /// an optional translation applied first. It then levels the result with the average of any
        /// scaling corrections recorded for its imaging mode. The adjusted transform copy is
        /// returned through updated_transform, and a null image returns null with updated_transform
        /// null.
        /// </summary>
        private static LxImage ExtractChannelImage(LxImage image, double y_size, double splitterLength, string cartridgeType, List<ImageTransform> transforms, Point2D new_translation, int subsample, out ImageTransform updated_transform)
        {
            updated_transform = null;
            if (image == null)
                return null;

            Transform2DTranslation transform_translation = null;
            if (new_translation != null)
            {
                transform_translation = new Transform2DTranslation(new_translation);
            }
                        
            double maxROIStartXPosition = double.MinValue;

            // The Height of image may vary image by image.
            // Therefore, assume the FixPos Channel image is of the same Height of one of 1x channels and takes the maximum of StartYPositions,
            // thereby using similar approach as Merge Channel w/ Masking.
            foreach (ImageTransform transform_tmp in transforms)
            {
                if (transform_tmp.ScanIndex == 1)
                {
                    MontageImageTransform montage_transform = transform_tmp as MontageImageTransform;
                    if (montage_transform.ROI.Origin.X > maxROIStartXPosition)
                    {
                        maxROIStartXPosition = montage_transform.ROI.Origin.X;
                    }
                }
            }

            MontageImageTransform t = ImageTransform.FindMatchedTransform(image, transforms).Copy() as MontageImageTransform;
            // A single fixed-position image has no neighbours, so both merge sizes are zeroed on
            // the copy, leaving the caller's transform untouched.
            t.LeftMergeSize = 0;
            t.RightMergeSize = 0;
            t.RemoveRightSideROI(image.ImageWidth);
            // The right-side ROI is shifted by the gap between the reference origin and this
            // transform's own origin. For example, a reference of 120 and an own origin of 100
            // give 20.
            t.AdjustRightSideROI(maxROIStartXPosition - t.ROI.Origin.X);
            if (transform_translation != null)
            {
                t.InsertTranslationAtBeginning(transform_translation);
            }

            LxImage montaged_image = t.TransformImage(image, subsample);

            LxImage leveled_image = null;
            ChannelInfo info = image.ChannelInfo;
            // This averages the ScalingCorrections carried by the copied transform for this
            // image's capture mode, the same kind of records MontageImages appends to original
            // transforms.
            List<ScalingCorrection> matched = t.ScalingCorrections.FindAll(delegate (ScalingCorrection j) { return j.ImagingModeName == image.CaptureMode.Name; });
            if (matched.Count > 0)
            {
                double avgLeftScaling = 0;
                double avgRightScaling = 0;
                // The x range to scale is taken from the first matching record only, while both
                // factors are averaged over all matching records.
                double scaleScanStart = matched[0].XLeft;
                double scaleScanEnd = matched[0].XRight;
                foreach (var scalingCorrection in matched)
                {
                    avgLeftScaling += scalingCorrection.LeftScaling;
                    avgRightScaling += scalingCorrection.RightScaling;
                }
                avgLeftScaling /= matched.Count;
                avgRightScaling /= matched.Count;
                LCDataLog.Debug(String.Format("Left-To-Right Average Image scaling ({0}, {1}) for ({2}, {3}, {4}, {5})",
                    avgLeftScaling, avgRightScaling, info.ChannelScanType, image.CaptureMode.Name, info.Channel, info.ChannelScanIndex));
                leveled_image = montaged_image.Copy(false);
                leveled_image.ScaleImage(montaged_image, scaleScanStart, scaleScanEnd, avgLeftScaling, avgRightScaling);
            }
            else
            {
                LCDataLog.Debug(String.Format("No Left-To-Right Image scaling factor found for ({0}, {1}, {2}, {3})",
                    info.ChannelScanType, image.CaptureMode.Name, info.Channel, info.ChannelScanIndex));
                // With no recorded factors the transformed image is returned unscaled.
                leveled_image = montaged_image;
            }

            // For accurate physical size correction
            leveled_image.IsChannelImageOnly = true;

            updated_transform = t;
            return leveled_image;
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Returns the distinct capture modes, compared by Name, in the order they first appear in
        /// images. It keeps the first image's ImagingModeEx object for each name, and empty input
        /// gives an empty list.
        /// </summary>
        private static List<ImagingModeEx> ExtractImagingModes(List<LxImage> images)
        {
            List<ImagingModeEx> mode_list = new List<ImagingModeEx>();
            foreach (LxImage image in images)
            {
                bool mode_already_exists = false;
                foreach (ImagingModeEx m in mode_list)
                {
                    if (m.Name == image.CaptureMode.Name)
                    {
                        mode_already_exists = true;
                    }
                }

                if (!mode_already_exists)
                {
                    mode_list.Add(image.CaptureMode);
                }
            }

            return mode_list;
        }
        #endregion
    }
}
