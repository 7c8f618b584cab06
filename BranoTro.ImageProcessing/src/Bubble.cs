/*
 * Locates at most one bubble per grayscale image by searching, to the right of a given x position,
 * for tall regions where a filtered copy of the image falls below a threshold. FindBubbles fixes a
 * subsample factor of 4, converts the minimum height from millimetres to pixels with the first
 * image's vertical resolution, and calls FindBubble on each image in order. FindBubble shrinks the
 * image, log-scales it, filters, thresholds and dilates it, inverts the result and boxes the outer
 * contours. The leftmost box that is tall enough is reported in full-resolution pixel coordinates.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using BranoTro.Common;
using BranoTro.ImageProcessing.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace BranoTro.ImageProcessing
{
    /// <summary>
    /// Each instance holds the result for one image: its scan index, whether a bubble was found
    /// and, only when found, the bubble's box.
    /// </summary>
    public class Bubble
    {
        private static readonly log4net.ILog LCLog = log4net.LogManager.GetLogger("DataAnlys");
        private static readonly log4net.ILog LCDataLog = log4net.LogManager.GetLogger("Data");

        public int ScanIndex { get; private set; }
        public Box2D BubbleLocation { get; private set; }
        public bool IsBubbleFound { get; private set; }

        /// <summary>
        /// Find Bubbles along x-axis.
        /// </summary>
        /// <param name="images">The list of images</param> the input images
        /// <param name="x_splitter_position">The SplitterPosition  after left ion channel </param> the maxmum free x length in the image
        /// <param name="min_bubble_height_mm">The minimum bubble height (milli-meter)</param> the minimal length to be bubble
        /// <returns></returns>
        public static List<Bubble> FindBubbles(List<LxImage> images, int x_splitter_position, double min_bubble_height_mm)
        {
            // Null or empty input returns null, not an empty list.
            if (images == null || !images.Any())
            {
                return null;
            }

            // Only the first image is checked for colour, and only its pixel resolution is used
            // for every image.
            if (images[0].IsColorImage)
            {
                throw new Exception("Finding bubbles in color images is not supported.");
            }

            int sub_sample = 4;
            // Example: 2 mm at 0.01 mm per pixel gives 200 pixels, which FindBubble later divides
            // by the subsample factor.
            double min_bubble_height_pixels = min_bubble_height_mm / images[0].CaptureMode.PixelResolution.Y;
            List<Bubble> bubble_list = new List<Bubble>();

          
            // One entry is added per input image, including images without a bubble, so list
            // indices match the input.
            for (int i = 0; i < images.Count; i++)
            {
                // Otsu may also be tried.
                bubble_list.Add(FindBubble(images[i], x_splitter_position, min_bubble_height_pixels, sub_sample, 0, 255, ThresholdType.Triangle));
            }

            return bubble_list;
        }

        public static Bubble FindBubble(LxImage image, int x_splitter_position, double min_bubble_height_pixels, int subsample, int lower_threshold, int higher_threshold, ThresholdType thresholdType)
        {
            Bubble b = new Bubble();
            b.IsBubbleFound = false;
            b.ScanIndex = image.ChannelInfo.CartridgeScanIndex;
            double gaborPsi = 0,
                   gaborGamma = 1.5,
                   gaborSigma = 1,
                   gaborTheta = 90,
                   gaborLambda = 7;
            int gaborKernelSize = 27;

            Mat hierarchy = new Mat();
            Mat thresImg = new Mat();
            VectorOfVectorOfPoint contours = new VectorOfVectorOfPoint();

            // Subsample image first.
            image = image.Subsample(subsample);
            // The ROI runs from the splitter position, in subsampled pixels, to the right edge;
            // for splitter 400 and factor 4 it starts at column 100.
            Rectangle roi = new Rectangle(x_splitter_position / subsample, 0, image.ImageWidth - x_splitter_position / subsample, image.ImageHeight);

            Mat cvImage = LxImage.LxImageToCvImage(image);
            cvImage.ConvertTo(cvImage, DepthType.Cv32F, 1, 0);
            // Adding 1 keeps the logarithm defined for zero pixels; the log, min-max stretch to
            // 0..255 and 8-bit conversion compress bright values before filtering.
            cvImage += 1;
            CvInvoke.Log(cvImage, cvImage);
            CvInvoke.Normalize(cvImage, cvImage, 0, 255, NormType.MinMax);
            CvInvoke.ConvertScaleAbs(cvImage, cvImage, 1, 0);

            // With the Triangle type OpenCV computes the threshold itself and ignores
            // lower_threshold; higher_threshold is the value given to pixels above it.
            CvInvoke.Threshold(Smoothing.Texture(cvImage, gaborKernelSize, gaborSigma, gaborTheta, gaborLambda, gaborGamma, gaborPsi), thresImg, lower_threshold, higher_threshold, thresholdType);

            Mat kernel = CvInvoke.GetStructuringElement(Emgu.CV.CvEnum.ElementShape.Rectangle, new Size(5, 5), new Point(-1, -1));
            CvInvoke.Dilate(thresImg, thresImg, kernel, new Point(-1, -1), 1, BorderType.Replicate, new MCvScalar(255));

            // Cropping comes after filtering and dilation, so those steps still see pixels left of
            // the splitter; contour coordinates are then relative to the ROI.
            thresImg = ImageProcessingUtils.CropImage(thresImg, roi);

            // Now find bubbles
            CvInvoke.BitwiseNot(thresImg, thresImg);
            // After inversion, pixels that were below the threshold become foreground; only outer
            // contours are kept, so regions nested inside others are not reported separately.
            CvInvoke.FindContours(thresImg, contours, hierarchy, RetrType.External, ChainApproxMethod.ChainApproxNone);

            List<Rectangle> rect_list = new List<Rectangle>();

            for (int i = 0; i < contours.Size; i++)
            {
                rect_list.Add(CvInvoke.BoundingRectangle(contours[i]));
            }

            // Rectangles are extracted left to right.
            // Need sorting based on X.
            rect_list = rect_list.OrderBy(rect => rect.X).ToList();

            // The loop stops at the first rectangle, ordered by X, whose height exceeds the limit,
            // so only the leftmost qualifying region is reported.
            for (int i = 0; (i < rect_list.Count()) && (!b.IsBubbleFound); i++)
            {
                // Check height.
                if (rect_list[i].Height > min_bubble_height_pixels / subsample)
                {
                    b.IsBubbleFound = true;
                    // A box at subsampled X 10 with splitter 400 and factor 4 starts at 400 + 10 *
                    // 4 = 440; Y, width and height are only multiplied by the factor.
                    b.BubbleLocation = new Box2D(new Point2D(x_splitter_position + rect_list[i].X * subsample, rect_list[i].Y * subsample), rect_list[i].Width * subsample, rect_list[i].Height * subsample);
                    LCLog.Debug(
                        $"Bubble Found : Image Name = {image.ImageFilename}, Scan Index = {b.ScanIndex}, Bubble Location = {Box2D.ToLogString(b.BubbleLocation)}"
                    );
                }
            }

            // If no rectangle qualifies, IsBubbleFound stays false and BubbleLocation is left
            // unset.
            return b;
        }
    }
}
