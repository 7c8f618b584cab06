using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace BranoTro.Common
{
    /// <summary>
    /// The 2D transform that maps one channel scan image (channel, scan index) into its montage or
    /// template frame, and the region (ROI, in transformed pixels) that is kept.
    /// </summary>
    public class ImageTransform
    {
        public int Channel { get; set; }
        public int ScanIndex { get; set; }
        public int NumberOfScansPerChannel { get; set; }
        public ScanPoint4D CapturePosition { get; set; }
        public Transform2D Transform { get; set; }
        /// <summary>
        /// Kept region of the transformed image; null keeps the source image's extent.
        /// </summary>
        public Box2D ROI { get; set; }

        public ImageTransform() { }

        public ImageTransform(int channel, int scanIndex, int numberOfScansPerChannel, ScanPoint4D capturePosition, Transform2D transform, Box2D roi)
        {
            Channel = channel;
            ScanIndex = scanIndex;
            NumberOfScansPerChannel = numberOfScansPerChannel;
            CapturePosition = capturePosition;
            Transform = transform;
            ROI = roi;
        }

        public virtual ImageTransform Copy()
        {
            ImageTransform copy = (ImageTransform)MemberwiseClone();
            copy.CapturePosition = CapturePosition?.Copy();
            copy.Transform = Transform?.Copy();
            copy.ROI = ROI?.Copy();
            return copy;
        }

        /// <summary>
        /// Source-image position of a point given in transformed coordinates.
        /// </summary>
        public Point2D InverseTransformPoint(Point2D point)
        {
            return Transform == null ? point?.Copy() : Transform.InverseTransformPoint(point);
        }

        /// <summary>
        /// The transform for an image: same channel and channel scan index.
        /// </summary>
        public static ImageTransform FindMatchedTransform(LxImage image, List<ImageTransform> transforms)
        {
            if (image?.ChannelInfo == null || transforms == null) return null;
            return transforms.FirstOrDefault(t => t != null && t.Channel == image.ChannelInfo.Channel && t.ScanIndex == image.ChannelInfo.ChannelScanIndex);
        }

        /// <summary>
        /// Resamples the image into the ROI of the transformed frame, one output pixel per
        /// subsample transformed pixels (nearest source pixel; outside the source gives 0).
        /// </summary>
        public virtual LxImage TransformImage(LxImage image, int subsample)
        {
            if (image == null || ((CameraImage)image).ImageData == null || subsample < 1) return null;

            Box2D roi = ROI ?? new Box2D(new Point2D(0, 0), image.ImageWidth, image.ImageHeight);
            int width = (int)(roi.XSize / subsample);
            int height = (int)(roi.YSize / subsample);
            if (width < 1 || height < 1) return null;

            LxImage result = image.Copy(false);
            result.ImageWidth = width;
            result.ImageHeight = height;
            result.CreateImageData(-1);

            int channels = image.IsColorImage ? image.NumberOfColorChannels : 1;
            object src = ((CameraImage)image).ImageData;
            object dst = ((CameraImage)result).ImageData;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Point2D p = new Point2D(roi.Origin.X + x * subsample, roi.Origin.Y + y * subsample);
                    Point2D s = InverseTransformPoint(p);
                    int sx = (int)Math.Round(s.X), sy = (int)Math.Round(s.Y);
                    if (sx < 0 || sy < 0 || sx >= image.ImageWidth || sy >= image.ImageHeight) continue;
                    int si = (sx + sy * image.ImageWidth) * channels;
                    int di = (x + y * width) * channels;
                    if (src is byte[] b) Array.Copy(b, si, (byte[])dst, di, channels);
                    else Array.Copy((ushort[])src, si, (ushort[])dst, di, channels);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// An ImageTransform for one tile of a channel montage: how many transformed columns overlap
    /// (merge) with the left and right neighbours, an excluded column band filled with a fixed
    /// value, the splitter found in the tile, and the brightness corrections applied.
    /// </summary>
    public class MontageImageTransform : ImageTransform
    {
        public int LeftMergeSize { get; set; }
        public int RightMergeSize { get; set; }
        public int LeftExtendSize { get; set; }
        public int ExtendPixelValue { get; set; }
        public int XExclusionStart { get; set; }
        public int XExclusionSize { get; set; }
        public int ExclusionGapSize { get; set; }
        public int ExclusionPixelValue { get; set; }
        public double ChannelEndPosition { get; set; }
        public int PreviewHeightMarginPixel { get; set; }
        public Point2D SplitterPosition { get; set; }
        public bool IsSplitterFound { get; set; }
        public bool IsHistoricalUsed { get; set; }
        public List<ScalingCorrection> ScalingCorrections { get; set; } = new List<ScalingCorrection>();

        public MontageImageTransform() { }

        public MontageImageTransform(int channel, int scanIndex, int numberOfScansPerChannel, ScanPoint4D capturePosition, Transform2D transform, Box2D roi)
            : base(channel, scanIndex, numberOfScansPerChannel, capturePosition, transform, roi)
        { }

        public override ImageTransform Copy()
        {
            MontageImageTransform copy = (MontageImageTransform)base.Copy();
            copy.SplitterPosition = SplitterPosition?.Copy();
            copy.ScalingCorrections = ScalingCorrections?.ToList();
            return copy;
        }

        public void InsertTranslationAtBeginning(Point2D translation)
        {
            if (Transform == null) Transform = new Transform2D();
            Transform.InsertOperation(0, new Transform2DTranslation(translation));
        }

        public void InsertTranslationAtEnd(Point2D translation)
        {
            if (Transform == null) Transform = new Transform2D();
            Transform.AddOperation(new Transform2DTranslation(translation));
        }

        /// <summary>
        /// Moves the left edge of the ROI right by delta (left when negative), keeping the right edge.
        /// </summary>
        public void AdjustLeftSideROI(double delta)
        {
            if (ROI == null) return;
            ROI.Origin.X += delta;
            ROI.XSize -= delta;
        }

        /// <summary>
        /// Moves the right edge of the ROI left by delta (right when negative).
        /// </summary>
        public void AdjustRightSideROI(double delta)
        {
            if (ROI == null) return;
            ROI.XSize -= delta;
        }

        /// <summary>
        /// Moves the top edge of the ROI down by delta (up when negative), keeping the bottom edge.
        /// </summary>
        public void AdjustTopROI(double delta)
        {
            if (ROI == null) return;
            ROI.Origin.Y += delta;
            ROI.YSize -= delta;
        }

        /// <summary>
        /// Moves the bottom edge of the ROI down by delta (up when negative).
        /// </summary>
        public void AdjustBottomROI(double delta)
        {
            if (ROI == null) return;
            ROI.YSize += delta;
        }

        /// <summary>
        /// Lets the ROI reach the left image edge (column 0).
        /// </summary>
        public void RemoveLeftSideROI(int imageWidth)
        {
            if (ROI == null) return;
            ROI.XSize += ROI.Origin.X;
            ROI.Origin.X = 0;
        }

        /// <summary>
        /// Lets the ROI reach the right image edge.
        /// </summary>
        public void RemoveRightSideROI(int imageWidth)
        {
            if (ROI == null) return;
            ROI.XSize = imageWidth - ROI.Origin.X;
        }

        /// <summary>
        /// As ImageTransform.TransformImage, then fills the excluded column band with ExclusionPixelValue.
        /// </summary>
        public override LxImage TransformImage(LxImage image, int subsample)
        {
            LxImage result = base.TransformImage(image, subsample);
            if (result == null || XExclusionSize <= 0) return result;

            int start = Math.Max(0, XExclusionStart / subsample);
            int end = Math.Min(result.ImageWidth, (XExclusionStart + XExclusionSize) / subsample);
            int channels = result.IsColorImage ? result.NumberOfColorChannels : 1;
            object data = ((CameraImage)result).ImageData;
            for (int y = 0; y < result.ImageHeight; y++)
                for (int x = start; x < end; x++)
                    for (int c = 0; c < channels; c++)
                    {
                        int i = (x + y * result.ImageWidth) * channels + c;
                        if (data is byte[] b) b[i] = (byte)Math.Min(255, ExclusionPixelValue);
                        else ((ushort[])data)[i] = (ushort)Math.Min(65535, ExclusionPixelValue);
                    }
            return result;
        }

        /// <summary>
        /// The matched montage transform of each image, in image order (images without one are skipped).
        /// </summary>
        public static List<ImageTransform> GetUpdatedTransforms(List<LxImage> images, List<ImageTransform> transforms)
        {
            List<ImageTransform> result = new List<ImageTransform>();
            if (images == null || transforms == null) return result;
            foreach (LxImage image in images)
            {
                ImageTransform t = FindMatchedTransform(image, transforms);
                if (t != null) result.Add(t);
            }
            return result;
        }

        /// <summary>
        /// Size of the montage built from the images' tiles at a subsample: the tile widths less
        /// each right merge and exclusion, plus left extensions; the tallest tile's height.
        /// </summary>
        public static Size2D GetMontageImageSize(List<LxImage> images, List<ImageTransform> transforms, int subsample)
        {
            double width = 0, height = 0;
            if (images == null || transforms == null || subsample < 1) return new Size2D(0, 0);
            for (int i = 0; i < images.Count; i++)
            {
                MontageImageTransform t = FindMatchedTransform(images[i], transforms) as MontageImageTransform;
                if (t == null) continue;
                Box2D roi = t.ROI ?? new Box2D(new Point2D(0, 0), images[i].ImageWidth, images[i].ImageHeight);
                int tileWidth = (int)(roi.XSize / subsample);
                width += tileWidth - (t.RightMergeSize + t.XExclusionSize / subsample) + t.LeftExtendSize / subsample;
                height = Math.Max(height, (int)(roi.YSize / subsample));
            }
            return new Size2D(width, height);
        }
    }
}
