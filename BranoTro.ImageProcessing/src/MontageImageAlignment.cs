/*
 * Builds one rotation-and-shift transform for each montage scan image of a channel, and later
 * trims the first and last images' regions to fit a display range. EstablishMontageImageTransforms
 * finds the splitter, derives pixel geometry through MontageParameters, and walks the images in
 * scan order. Each image's rotation comes from a vertical profile correlation. Its vertical offset
 * is the correlation shift against the neighbour handled just before, added to a running total. A
 * running horizontal offset tx maps montage x positions into each image. AlignDisplays then takes
 * those transforms and moves their left and right ROI edges in place.
 */
using BranoTro.Common;
using System;
using System.Collections.Generic;

namespace BranoTro.ImageProcessing
{
    /// <summary>
    /// This class includes methods to perform montage image aligment.
    /// </summary>
    public class MontageImageAlignment
    {
        #region Public Properties and Methods

        /// <summary>
        /// This method establishes montage image transforms for montage images.
        /// </summary>
        /// <param name="images">List of images to establish image transforms.</param>
        /// <param name="x_size">X size of channel (in microns).</param>
        /// <param name="y_size">Y size of channel (in microns).</param>
        /// <param name="excludeRangeX">Range to exclude when calculating rotation and vertical shift.</param>
        /// <param name="estimateRotation">Option to estimate montage rotations or skip them to use default value = 0.</param>
        /// <returns>List of created image transforms, or null if the images are not montage images.</returns>
        public static List<ImageTransform> EstablishMontageImageTransforms(List<LxImage> images, double x_size,
            double y_size, Range excludeRangeX, Range noAlignmentRangeX, Range alignmentRangeY, double AlignmentStartX, double previewHeightMargin, double splitterLength,
            Point2D default_splitterPosition, string cartridgeParameterType, List<ImageTransform> existingTransforms, string coreBarcode, DateTimeOffset? coreCalibrationTime, bool estimateRotation = true)
        {
            // Returns null, not an empty list, both for an empty input and when the first image is
            // not a montage scan; the scan type of the other images is not checked.
            if (images == null || images.Count == 0) { return null; }
            if (images[0].ChannelInfo.ChannelScanType != ScanType.MONTAGE) { return null; }

            // The splitter position found here is the pivot for every rotation and the reference
            // for the channel's vertical band, so it is computed once for the whole list.
            Splitter splitter = Splitter.FindSplitter(images, splitterLength,
                default_splitterPosition, cartridgeParameterType, y_size, true, coreBarcode, coreCalibrationTime, 1);
            MontageParameters parameters = new MontageParameters(images, splitter, y_size);

            double rotation, vertical_shift;
            double tx, ty, chi;
            // tx and ty carry state from one loop pass to the next: tx is the montage x where the
            // current image starts, and ty is the summed vertical shift. chi is passed unchanged
            // to every correlation call.
            tx = 0.0; ty = 0.0; chi = 0.85;
            List<double> rotations = new List<double>();
            List<ImageTransform> imageTransforms = new List<ImageTransform>();
            // delta is the blend width around each seam, and each side of a seam gets delta / 2,
            // that is 30 pixels.
            int delta = 60;
            int leftMergeSize = 0;
            // The micron inputs become pixel counts by dividing by the pixel resolution. Only
            // previewOffset is rounded; the others are truncated by the int cast. alignmentStartY
            // is measured from the rounded splitter Y.
            int previewOffset = (int)Math.Round(previewHeightMargin / parameters.Pixel_Resolution.Y);
            int AlignmentStartPix = (int)(AlignmentStartX / parameters.Pixel_Resolution.X);
            int noAlignmentStart = (int)(noAlignmentRangeX.Start / parameters.Pixel_Resolution.X);
            int noAlignmentEnd = (int)(noAlignmentRangeX.End / parameters.Pixel_Resolution.X);
            int alignmentStartY = (int)(Math.Round(splitter.SplitterPosition.Y) + alignmentRangeY.Start / parameters.Pixel_Resolution.Y);
            int alignmentHeight = (int)(alignmentRangeY.Size / parameters.Pixel_Resolution.Y);

            // These are, in pixels, the width of the rotation patch, the span the rotation
            // estimate works over, and the margin kept clear of an exclusion range when the patch
            // is narrowed.
            int verticalShiftPatch_aligned_XSize = 300;
            int verticalShiftPatch_estimate_XSize = 600;
            int rotationPatch_alignment_XShrink = 10;
            Box2D shiftAreaLeftBox, shiftAreaRightBox, roi_merged;

            // Example with ImageWidth 2048 and OverlapInPixels 200 (half 100): mergeAreaRightWidth
            // = 100 - 30 = 70 and middleMergeWidth = 2048 - 200 + 60 = 1908. A middle image
            // therefore keeps x 70 to 1978, which is 30 pixels past each half-overlap seam.
            int mergeAreaRightWidth = parameters.HalfOverlapInPixels - delta / 2;
            int middleMergeWidth = images[0].ImageWidth - parameters.OverlapInPixels + delta;

            // Without an exclude range both ends become -1, giving a Range of -1 to -1 instead of
            // null, so later Overlap calls and comparisons need no null checks.
            int excludeStart = excludeRangeX == null ? -1 : (int)(excludeRangeX.Start / parameters.Pixel_Resolution.X);
            int excludeEnd = excludeRangeX == null ? -1 : (int)(excludeRangeX.End / parameters.Pixel_Resolution.X);
            Range excludeRange = new Range(excludeStart, excludeEnd);
            Range noAlignmentRange = new Range(noAlignmentStart, noAlignmentEnd);

            // This is the channel length in pixels; it only feeds the ChannelEndPosition of the
            // last image.
            int endChannelEnd = (int)(x_size / parameters.Pixel_Resolution.X);

            // This line reads images[1], so at least two images are needed here. When the first
            // image has the lower scan index, the list is taken as ascending and indexID follows
            // i. Otherwise indexID runs from the end, so scans are still visited from the lowest
            // index. Either way, rotations[i - 1] belongs to the neighbour handled on the previous
            // pass.
            bool isPlusImageIndex = images[0].ChannelInfo != null ? images[0].ChannelInfo.ChannelScanIndex < images[1].ChannelInfo.ChannelScanIndex : true;

            for (int i = 0; i < images.Count; i++)
            {
                // Images that already have a matching transform are skipped, and a zero rotation
                // is recorded for them so that rotations stays indexed by i.
                ImageTransform matchedTransform = ImageTransform.FindMatchedTransform(images[i], existingTransforms);

                if (matchedTransform != null) { rotations.Add(0); continue; }

                int indexID = isPlusImageIndex == true ? i : images.Count - 1 - i;

                bool isFirstImage = images[indexID].ChannelInfo != null ? images[indexID].ChannelInfo.ChannelScanIndex == 1 : indexID == 0;
                bool isLastImage = images[indexID].ChannelInfo != null ? images[indexID].ChannelInfo.ChannelScanIndex == images[indexID].ChannelInfo.NumberOfScansPerChannel : indexID == images.Count - 1;

                // This is the stretch of the montage x axis, in pixels, that this image supplies:
                // from tx to tx plus the image width less one overlap.
                Range currentImageXRange = new Range(tx, tx + images[indexID].ImageWidth - parameters.OverlapInPixels);

                if (isFirstImage)
                {
                    // On the first image, the rotation patch sits AlignmentStartPix to the right
                    // of the splitter and starts at alignmentStartY, so it follows wherever the
                    // splitter was found.
                    shiftAreaLeftBox = new Box2D(new Point2D(splitter.SplitterPosition.X + AlignmentStartPix, alignmentStartY), verticalShiftPatch_aligned_XSize, alignmentHeight);
                    rotation = 0;

                    if (estimateRotation)
                    {
                        rotation = Correlation.EstimateImageRotationByVerticalProfileCorrelation(images[indexID],
                        shiftAreaLeftBox, verticalShiftPatch_estimate_XSize, chi: chi);
                    }

                    rotations.Add(rotation);

                    // The first image keeps x from 0 up to delta / 2 past its right half-overlap
                    // seam; with width 2048 and half overlap 100, that is 1978 pixels wide.
                    roi_merged = new Box2D(new Point2D(0, parameters.UpChannel),
                        images[indexID].ImageWidth - parameters.HalfOverlapInPixels + delta / 2, parameters.ChannelHeight);

                    // The first image sets the vertical reference, so ty stays at 0 for it.
                    vertical_shift = 0;
                }
                else
                {
                    if (isLastImage)
                    {
                        // A last image starts at the same x as a middle one; with the example
                        // figures, 70 + 1978 reaches exactly the image width of 2048.
                        roi_merged = new Box2D(new Point2D(mergeAreaRightWidth, parameters.UpChannel),
                            images[indexID].ImageWidth - parameters.HalfOverlapInPixels + delta / 2, parameters.ChannelHeight);
                    }
                    else
                    {
                        roi_merged = new Box2D(new Point2D(mergeAreaRightWidth, parameters.UpChannel),
                        middleMergeWidth, parameters.ChannelHeight);
                    }

                    // shiftAreaRightBox is the right overlap strip and is applied to the neighbour
                    // image, while shiftAreaRigthCompare is the left overlap strip of the current
                    // image. Correlating the two gives the vertical offset across the seam.
                    shiftAreaRightBox = new Box2D(new Point2D(images[indexID].ImageWidth - parameters.OverlapInPixels, parameters.UpChannel),
                          parameters.OverlapInPixels, parameters.ChannelHeight);

                    Box2D shiftAreaRigthCompare = new Box2D(new Point2D(0, parameters.UpChannel), parameters.OverlapInPixels, parameters.ChannelHeight);

                    // This is reset on each pass because the exclusion case below may have changed
                    // it for an earlier image.
                    verticalShiftPatch_estimate_XSize = 600;

                    // Later images use a fixed patch start of x 100 instead of an offset from the
                    // splitter.
                    shiftAreaLeftBox = new Box2D(new Point2D(100, alignmentStartY), verticalShiftPatch_aligned_XSize, alignmentHeight);

                    Range currentImageRange = null;

                    if (currentImageXRange.Overlap(excludeRange))
                    {
                        // This moves the exclude range from montage coordinates into this image by
                        // subtracting tx and adding the half overlap. Example: tx 1848, exclude
                        // range 2000 to 2300 and half overlap 100 give 252 to 552.
                        currentImageRange = new Range(excludeRange.Start - tx + parameters.HalfOverlapInPixels, excludeRange.End - tx + parameters.HalfOverlapInPixels);

                        // Only one case applies. A range past the right edge is cut at the last
                        // column, and one before the left edge starts at 0. Only a range lying
                        // wholly inside the image narrows the patch.
                        if (currentImageRange.End >= images[indexID].ImageWidth)
                        {
                            currentImageRange.End = images[indexID].ImageWidth - 1;
                        }
                        else if (currentImageRange.Start < 0)
                        {
                            currentImageRange.Start = 0;
                        }
                        else
                        {
                            // The patch takes the smaller free width to the left or right of the
                            // excluded part, each less 10 pixels. With 252 to 552 in a 2048-wide
                            // image, min(242, 2048 - 562) = 242, so the patch is 242 wide at x 0
                            // and the estimate span becomes 2048 - 242 = 1806.
                            int xpatchSize = (int)Math.Min(currentImageRange.Start - rotationPatch_alignment_XShrink, images[indexID].ImageWidth - (currentImageRange.End + rotationPatch_alignment_XShrink));
                            verticalShiftPatch_estimate_XSize = images[indexID].ImageWidth - xpatchSize;
                            shiftAreaLeftBox = new Box2D(new Point2D(0, alignmentStartY), xpatchSize, alignmentHeight);
                        }
                    }
                    else if (currentImageXRange.Overlap(noAlignmentRange))
                    {
                        // The no-alignment range is used only when the exclude range does not
                        // overlap this image. It is shifted the same way but not clamped, and is
                        // only passed on as the x range to leave out.
                        currentImageRange = new Range(noAlignmentRange.Start - tx + parameters.HalfOverlapInPixels, noAlignmentRange.End - tx + parameters.HalfOverlapInPixels);
                    }

                    rotation = 0;

                    if (estimateRotation)
                    {
                        rotation = Correlation.EstimateImageRotationByVerticalProfileCorrelation(images[indexID],
                    shiftAreaLeftBox, verticalShiftPatch_estimate_XSize, chi: chi, excludeXRange: currentImageRange);
                    }

                    rotations.Add(rotation);

                    // k1 and k2 remove the vertical offset that the two rotations about the
                    // splitter add at the centres of the overlap strips. k1 covers the neighbour's
                    // rotation at its right strip centre, and k2 covers this image's rotation at
                    // its left strip centre. The two branches differ only in the neighbour,
                    // indexID - 1 or indexID + 1, which is the image handled on the previous pass.
                    if (isPlusImageIndex)
                    {
                        double k1 = Math.Sin(-rotations[i - 1]) * (shiftAreaRightBox.Origin.X + shiftAreaRightBox.XSize / 2 - splitter.SplitterPosition.X);
                        double k2 = -Math.Sin(-rotations[i]) * (splitter.SplitterPosition.X - (shiftAreaRigthCompare.Origin.X + shiftAreaRigthCompare.XSize / 2));

                        vertical_shift = Correlation.EstimateVerticalShiftBetweenImagesByVerticalProfileCorrelation(
                            images[indexID - 1], shiftAreaRightBox, images[indexID], shiftAreaRigthCompare, 100, chi) + (k1 - k2);
                    }
                    else
                    {
                        double k1 = Math.Sin(-rotations[i - 1]) * (shiftAreaRightBox.Origin.X + shiftAreaRightBox.XSize / 2 - splitter.SplitterPosition.X);
                        double k2 = -Math.Sin(-rotations[i]) * (splitter.SplitterPosition.X - (shiftAreaRigthCompare.Origin.X + shiftAreaRigthCompare.XSize / 2));

                        vertical_shift = Correlation.EstimateVerticalShiftBetweenImagesByVerticalProfileCorrelation(
                            images[indexID + 1], shiftAreaRightBox, images[indexID], shiftAreaRigthCompare, 100, chi) + (k1 - k2);
                    }
                }

                // The order matters: move the splitter to the origin, rotate by the negated
                // rotation, move back, then shift by ty. This way every rotation pivots on the
                // splitter and the images stack vertically from the first. The transform carries
                // no x translation.
                Transform2D transform = new Transform2D();
                Transform2DOperation translate1 = new Transform2DTranslation(new Point2D(-splitter.SplitterPosition.X, -splitter.SplitterPosition.Y));
                Transform2DOperation rotate = new Transform2DRotation(-rotations[i]);
                Transform2DOperation translate2 = new Transform2DTranslation(new Point2D(splitter.SplitterPosition.X, splitter.SplitterPosition.Y));

                // ty accumulates, so each image is shifted by the sum of all seam shifts between
                // it and the first image.
                ty += vertical_shift;

                Transform2DOperation translate3 = new Transform2DTranslation(new Point2D(0, ty));

                transform.AddOperation(translate1);
                transform.AddOperation(rotate);
                transform.AddOperation(translate2);
                transform.AddOperation(translate3);

                MontageImageTransform imageTransform;

                if (isFirstImage)
                {
                    // Only the first image records the splitter data that AlignDisplays later
                    // reads. It has no left neighbour, so its LeftMergeSize is 0.
                    imageTransform = new MontageImageTransform(images[indexID].ChannelInfo.Channel,
                                images[indexID].ChannelInfo.ChannelScanIndex, images[indexID].ChannelInfo.NumberOfScansPerChannel,
                                images[indexID].ChannelInfo.CapturePosition, transform, roi_merged)
                    {
                        LeftMergeSize = 0,
                        RightMergeSize = delta / 2,
                        SplitterPosition = splitter.SplitterPosition.Copy(),
                        IsSplitterFound = splitter.IsSplitterFound,
                        IsHistoricalUsed = splitter.IsHistoricalUsed,
                        PreviewHeightMarginPixel = previewOffset,
                    };
                }
                else if (isLastImage)
                {
                    imageTransform = new MontageImageTransform(images[indexID].ChannelInfo.Channel,
                                images[indexID].ChannelInfo.ChannelScanIndex, images[indexID].ChannelInfo.NumberOfScansPerChannel,
                                images[indexID].ChannelInfo.CapturePosition, transform, roi_merged)
                    {
                        LeftMergeSize = delta / 2,
                        RightMergeSize = 0,
                        ChannelEndPosition = endChannelEnd - tx + parameters.HalfOverlapInPixels,
                        PreviewHeightMarginPixel = previewOffset,
                    };
                }
                else
                {
                    int XExclusionStart = 0;
                    int ExclusionGapSize = 0;
                    int XExclusionSize = 0;
                    // This value is passed on unchanged as ExclusionPixelValue and is not used
                    // otherwise here.
                    int ExclusionPixelValue = 65535;
                    int leftMerge = delta / 2;
                    int rightMerge = delta / 2;

                    // Three cases are tested in order: the exclude range covers the right end of
                    // the image's x range (no right blend), covers its start (no left blend), or
                    // lies wholly inside it (both blends kept). If none holds, no exclusion is set
                    // and both blends are delta / 2.
                    if (excludeRange.Start < currentImageXRange.End && currentImageXRange.End < excludeRange.End)
                    {
                        XExclusionStart = (int)(excludeRange.Start - tx);
                        // The exclusion runs from its start to the right edge of roi_merged, less
                        // the right blend width.
                        XExclusionSize = (int)roi_merged.XSize - delta / 2 - XExclusionStart;
                        ExclusionGapSize = leftMergeSize / 2;
                        leftMerge = delta / 2;
                        rightMerge = 0;
                    }
                    else if (excludeRange.Start < currentImageXRange.Start && currentImageXRange.Start < excludeRange.End)
                    {
                        XExclusionStart = 0;
                        // Measured from x 0, the exclusion ends delta / 2 past where the exclude
                        // range ends in this image.
                        XExclusionSize = (int)(excludeRange.End - tx) + delta / 2;
                        ExclusionGapSize = leftMergeSize / 2;
                        leftMerge = 0;
                        rightMerge = delta / 2;
                    }
                    else if (currentImageXRange.Start < excludeRange.Start && excludeRange.End < currentImageXRange.End)
                    {
                        XExclusionStart = (int)(excludeRange.Start - tx);
                        XExclusionSize = (int)(excludeRange.End - excludeRange.Start);
                        ExclusionGapSize = leftMergeSize;
                        leftMerge = delta / 2;
                        rightMerge = delta / 2;
                    }

                    imageTransform = new MontageImageTransform(
                                images[indexID].ChannelInfo.Channel,
                                images[indexID].ChannelInfo.ChannelScanIndex, images[indexID].ChannelInfo.NumberOfScansPerChannel,
                                images[indexID].ChannelInfo.CapturePosition, transform, roi_merged)
                    { LeftMergeSize = leftMerge, RightMergeSize = rightMerge, XExclusionStart = XExclusionStart, ExclusionGapSize = ExclusionGapSize,
                        ExclusionPixelValue = ExclusionPixelValue, XExclusionSize = XExclusionSize, PreviewHeightMarginPixel = previewOffset };
                }

                if (isFirstImage)
                {
                    // After the first image, tx is set so that montage x 0 is where the splitter
                    // sits. With width 2048, half overlap 100 and splitter X 300, tx becomes 1648;
                    // each later image then adds 2048 - 200 = 1848.
                    tx += images[indexID].ImageWidth - (parameters.HalfOverlapInPixels + splitter.SplitterPosition.X);
                }
                else
                {
                    tx += images[indexID].ImageWidth - parameters.OverlapInPixels;
                }

                imageTransforms.Add(imageTransform);
            }

            // Images that had a matching transform add nothing here, so this list can be shorter
            // than images.
            return imageTransforms;
        }

        /// <summary>
        /// Moves the left ROI edge of each first image and the right ROI edge of each last image so
        /// the shown area follows displayRange. Every element must be a MontageImageTransform or
        /// the cast throws. The first pass gathers, over all channels, the smallest splitter X and
        /// the range of channel end positions. The second pass applies one shared adjustment to
        /// each channel. The method returns true in every case.
        /// </summary>
        public static bool AlignDisplays(List<ImageTransform> imageTransforms, Range displayRange, double channelSize,
            double pixelResolution, int imageWidth)
        {
            List<int> alignedChannels = new List<int>();
            double maxSplitterPosition = double.MinValue;
            double minSplitterPosition = double.MaxValue;
            double minChannelEndPosition = double.MaxValue;
            double maxChannelEndPosition = double.MinValue;
            double lastImageLeftPos = 0;
          

            foreach (ImageTransform imageTransform in imageTransforms)
            {
                MontageImageTransform montageImageTransform = (MontageImageTransform)imageTransform;
                if (imageTransform.ScanIndex == 1)
                {
                    Point2D splitterPosition = montageImageTransform.SplitterPosition;

                    if (splitterPosition.X < minSplitterPosition)
                    {
                        minSplitterPosition = splitterPosition.X;
                    }

                    if (splitterPosition.X > maxSplitterPosition)
                    {
                        maxSplitterPosition = splitterPosition.X;
                    }

                    alignedChannels.Add(imageTransform.Channel);
                }
                else if (imageTransform.ScanIndex == imageTransform.NumberOfScansPerChannel)
                {
                    if (montageImageTransform.ChannelEndPosition < minChannelEndPosition)
                    {
                        minChannelEndPosition = montageImageTransform.ChannelEndPosition;
                    }

                    if (montageImageTransform.ChannelEndPosition > maxChannelEndPosition)
                    {
                        maxChannelEndPosition = montageImageTransform.ChannelEndPosition;
                    }

                    // This keeps the value from the last matching transform in list order, not a
                    // minimum or maximum.
                    lastImageLeftPos = (montageImageTransform.ROI.Origin.X + montageImageTransform.LeftMergeSize);
                }
                
            }

            // displayRange is in the same units as pixelResolution. The start becomes a pixel
            // offset from the splitter, and the end becomes the pixel distance by which the
            // display end passes channelSize.
            int displayRangeMinXPos = (int)(displayRange.Start / pixelResolution);
            int displayRangeMaxXPos = (int)((displayRange.End - channelSize) / pixelResolution);
            double adjSplitterPos = 0;

            // A negative start widens the view left of the splitter, but by no more than the
            // smallest splitter X, so no channel's left edge goes below 0. Example: a start of
            // -0.2 at resolution 0.002 gives -100, and with a smallest splitter X of 300 the shift
            // is 100. A non-negative start moves the edge right.
            if (displayRangeMinXPos < 0)
            {
                adjSplitterPos = Math.Min(minSplitterPosition, -displayRangeMinXPos);
            }
            else
            {
                adjSplitterPos = -displayRangeMinXPos;
            }

            double adjChannelEndPos = 0;

            // Past the channel end, the extension is capped by the room between the largest
            // channel end and the image width. Before the channel end, the cut is used only if the
            // smallest channel end less the cut stays right of the last image's left edge;
            // otherwise nothing is cut.
            if (displayRangeMaxXPos > 0)
            {
                adjChannelEndPos = Math.Min(imageWidth - maxChannelEndPosition, displayRangeMaxXPos);
            }
            else
            {
                if (minChannelEndPosition + displayRangeMaxXPos > lastImageLeftPos)
                {
                    adjChannelEndPos = displayRangeMaxXPos;
                }
                else
                {
                    adjChannelEndPos = 0;
                }
            }
            // Both edge changes use the shared adjSplitterPos and adjChannelEndPos, so every
            // channel moves by the same amount. Channels without a scan index 1 transform are left
            // unchanged.
            foreach (int channel in alignedChannels)
            {
                foreach (ImageTransform imageTransform in imageTransforms)
                {
                    MontageImageTransform montageImageTransform = (MontageImageTransform)imageTransform;

                    if (imageTransform.ScanIndex == 1 && imageTransform.Channel == channel)
                    {
                        double newLeftPos = montageImageTransform.SplitterPosition.X - adjSplitterPos;
                        montageImageTransform.AdjustLeftSideROI(newLeftPos);
                    }
                    else if (imageTransform.ScanIndex == imageTransform.NumberOfScansPerChannel && imageTransform.Channel == channel)
                    {
                        // The value passed is the image width less the adjusted channel end
                        // position.
                        double newRightPos = (imageWidth - (montageImageTransform.ChannelEndPosition + adjChannelEndPos));
                        montageImageTransform.AdjustRightSideROI(newRightPos);
                    }
                }
            }

            return true;
        }

        #endregion Public Properties and Methods

        #region Internal Helpers

        /// <summary>
        /// Holds the pixel geometry used by the alignment loop, computed from the first image, the
        /// last image's capture X and the splitter.
        /// </summary>
        public class MontageParameters
        {
            public int UpChannel { get; set; }
            public int LowChannel { get; set; }
            public int HalfChannelHeight { get; set; }
            public int ChannelHeight { get; set; }
            public int OverlapInPixels { get; set; }
            public int HalfOverlapInPixels { get; set; }
            public double ScanInterval { get; set; }
            public Point2D Pixel_Resolution { get; set; }

            public MontageParameters(List<LxImage> images, Splitter splitter, double y_size)
            {
                // Fixed resolution and scan interval values are used when the capture mode or
                // channel info is missing.
                Pixel_Resolution = images[0].CaptureMode != null ? images[0].CaptureMode.PixelResolution : new Point2D(0.0017, 0.0017);
                // The scan interval is the X distance from the first to the last capture divided
                // by the number of steps between scans, NumberOfScansPerChannel - 1.
                ScanInterval = images[0].ChannelInfo != null
                    ? Math.Abs(images[0].ChannelInfo.CapturePosition.XYZ.X - images[images.Count - 1].ChannelInfo.CapturePosition.XYZ.X) / (images[0].ChannelInfo.NumberOfScansPerChannel - 1)
                    : 6.1;
                // The overlap is the physical image width less one scan step, converted back to
                // pixels. For example, width 2048 at 0.002 is 4.096; less a 3.696 step that leaves
                // 0.4, which is 200 pixels. HalfOverlapInPixels uses integer division, so 201
                // would give 100.
                OverlapInPixels = (int)Math.Round(((images[0].ImageWidth) * Pixel_Resolution.X - ScanInterval) / Pixel_Resolution.X);
                HalfOverlapInPixels = OverlapInPixels / 2;
                // The channel band is centred on the rounded splitter Y and reaches half of y_size
                // up and down, so ChannelHeight is always twice HalfChannelHeight.
                HalfChannelHeight = (int)Math.Round(y_size / 2 / Pixel_Resolution.Y);
                UpChannel = (int)Math.Round(splitter.SplitterPosition.Y) - HalfChannelHeight;
                LowChannel = (int)Math.Round(splitter.SplitterPosition.Y) + HalfChannelHeight;
                ChannelHeight = LowChannel - UpChannel;
            }
        }

        #endregion Internal Helpers
    }
}
