/*
 * Locates the splitter tip in the visible scan of a lane and records where it is, falling back to
 * stored or default positions when image analysis fails. FindSplitter slides a window across the
 * left third of the auto-contrasted image, thresholds and cleans it, takes contours that enter
 * from the window's left edge, fits a quadratic X(Y) to each and takes the fitted tip as a
 * candidate. A candidate is accepted only if a channel of the given height fits vertically around
 * it and it cross-correlates with a stored splitter template. SplitterPositionDatabase keeps
 * detected positions in a shared JSON file so later runs can average them when detection fails;
 * only detected, non-historical positions are written back.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.OS;
using BranoTro.ImageProcessing.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace BranoTro.ImageProcessing
{
    /// <summary>
    /// Result of a splitter search: the position found, which image it came from, and whether it
    /// was detected, taken from history, or defaulted.
    /// </summary>
    public class Splitter
    {
        /// <summary>
        /// The kind of image the splitter is sought in; the splitter shows in the visible (non-fluorescence) scans.
        /// </summary>
        public enum Type { VISIBLE }

        /// <summary>
        /// Pixel coordinates of the splitter tip in the scan image; after FindSplitter returns
        /// normally, X is an even integer.
        /// </summary>
        public Point2D SplitterPosition { get; set; }

        /// <summary>
        /// Index into the images list of the image the splitter was detected in; set only on
        /// detection, otherwise left at 0.
        /// </summary>
        public int SplitterImageIndex { get; set; }

        /// <summary>
        /// True for image detection and for an accepted historical position; false when the default
        /// is used or an exception occurred.
        /// </summary>
        public bool IsSplitterFound { get; set; }

        /// <summary>
        /// Distinguishes a historical position from a detected one, since IsSplitterFound is true
        /// for both.
        /// </summary>
        public bool IsHistoricalUsed { get; set; }

        /// <summary>
        /// Processes only the first image whose ChannelScanIndex equals splitter_image_scan_index;
        /// every branch inside breaks out of the image loop. splitterLength and y_size are in mm
        /// and are converted to pixels with the image's pixel resolution. Any exception, including
        /// a null SplitterPosition dereference when no image carries that scan index, is caught and
        /// leaves IsSplitterFound false.
        /// </summary>
        public static  Splitter FindSplitter(List<LxImage> images, double splitterLength, Point2D default_splitterPosition, string cartridgeParameterType, double y_size, bool useHistoricalData = false, string coreBarcode = null, System.DateTimeOffset? coreCalibrationTime = null, int splitter_image_scan_index = 1)
        {
            var splitter = new Splitter();
            try
            {
                splitter.IsSplitterFound = true;
                splitter.IsHistoricalUsed = false;

                for (int i = 0; i < images.Count; i++)
                {
                    if (images[i].ChannelInfo.ChannelScanIndex == splitter_image_scan_index)
                    {
                        var image = images[i];
                        // Falls back to 0.0017 mm per pixel when the image has no capture mode.
                        var pixel_resolution = image.CaptureMode != null ? image.CaptureMode.PixelResolution : new Point2D(0.0017, 0.0017);

                        bool isFound = false;
                        Point2D splitterLocation = null;
                        double threshold1 = 0;
                        double threshold2 = 0;
                        // A near-uniform image skips detection entirely, so isFound stays false
                        // and the historical or default branch is taken.
                        if (!IsBlankImage(image, pixel_resolution))
                        {
                            // Calculations based on a default scan resolution of 0.0017 mm per pixel
                            // Convert all physical coordinates from mm to pixels
                            BranoTro.Common.Range contrastRange;
                            // Stretches contrast between the 1% and 99% intensity points before
                            // conversion, so the thresholds below see a comparable range on every
                            // image.
                            Mat imageMat = LxImage.LxImageToCvImage(image.AutoContrast(out contrastRange, 0.01, 0.99));
                            int currentPositionToSplit = 0;
                            // Example: splitterLength 1.0 mm at 0.0017 mm/px gives 1.25 / 0.0017 =
                            // 735 px window width.
                            int maxsplitLength = (int)((splitterLength * 1.25) / pixel_resolution.X);   // Calculating upto 125% of the expected splitter length size
                            int currentPositiontoScanFromTop = 0;
                            int splitHeight = imageMat.Rows;
                            // With the same numbers the window advances 0.25 / 0.0017 = 147 px per
                            // iteration, so consecutive windows overlap by about 80%.
                            int scanWindowStep = (int)((splitterLength / 4) / pixel_resolution.X);  //Calculating a quarter of the expected splitter length as the step between scan windows
                            Mat splitImage = null;
                            Mat destinationImage1 = new Mat();
                            VectorOfVectorOfPoint contours1 = new VectorOfVectorOfPoint();

                            while (!isFound)
                            {
                                // The search covers only the left third of the image. If no window
                                // start within that range yields a match, isFound stays false and the
                                // fallback positions are used.
                                if (currentPositionToSplit > imageMat.Cols / 3)
                                {
                                    break;
                                }

                                Rectangle split_rect = new Rectangle(currentPositionToSplit, currentPositiontoScanFromTop, maxsplitLength, splitHeight);
                                splitImage = ImageProcessingUtils.CropImage(imageMat, split_rect);

                                Mat destinationImage = new Mat(splitImage.Rows, splitImage.Cols, DepthType.Cv8U, 1);
                                CvInvoke.FastNlMeansDenoising(splitImage, destinationImage, 3, 7, 21);
                                Mat outputImage = new Mat(splitImage.Rows, splitImage.Cols, DepthType.Cv8U, 1);
                                // Both Threshold calls are made only for the threshold value they
                                // return; the binary image they write is overwritten by the final
                                // call.
                                threshold1 = CvInvoke.Threshold(destinationImage, outputImage, 0, 255, ThresholdType.Otsu);
                                threshold2 = CvInvoke.Threshold(destinationImage, outputImage, 0, 255, ThresholdType.Triangle);
                                // Example: Otsu 120 and Triangle 80 give a binary cut at 100, so
                                // pixels above 100 become 255.
                                var meanThreshold = (threshold1 + threshold2) / 2;
                                CvInvoke.Threshold(destinationImage, outputImage, meanThreshold, 255, ThresholdType.Binary);
                                LCLog.Debug($"Splitter Detection Threshold at Lane: {image?.ChannelInfo.Channel}; Triangle Threshold: {threshold2}; Otsu Threshold: {threshold1}");

                                Mat kernel = CvInvoke.GetStructuringElement(ElementShape.Rectangle, new Size(3, 3), new Point(-1, -1));
                                // Opening with a 3x3 kernel removes specks smaller than the kernel
                                // before contour search.
                                CvInvoke.MorphologyEx(outputImage, outputImage, MorphOp.Open, kernel, new Point(-1, -1), 1, BorderType.Default, new MCvScalar(255, 255, 255));
                                // External contours only, with every boundary pixel kept, so the
                                // fit below gets the full outline.
                                CvInvoke.FindContours(outputImage, contours1, destinationImage1, RetrType.External, ChainApproxMethod.ChainApproxNone);

                                for (int j = 0; j < contours1.Size; j++)
                                {
                                    var Xaxismin1 = contours1[j].ToArray().Min(point => point.X);
                                    var Xaxismax1 = contours1[j].ToArray().Max(point => point.X);
                                    // Keeps only shapes that touch the window's left edge but end
                                    // before its right edge, i.e. a structure entering from the
                                    // left whose tip lies inside this window.
                                    if (Xaxismin1 == 0 && Xaxismax1 < splitImage.Cols - 1)
                                    {
                                        // Drops the points on the left border column and orders by
                                        // Y, so fitted values and points share indices row by row.
                                        Point[] nonZeroPoints = contours1[j].ToArray().Where(point => (point.X != 0)).OrderBy(point => point.Y).ToArray();
                                        // Expected splitter length in pixels, e.g. 1.0 / 0.0017 =
                                        // 588 px.
                                        double maxLimit = splitterLength / pixel_resolution.X;
                                        double Xaxismax = nonZeroPoints.Max(point => point.X);
                                        Point[] nonZeroPoints_sorted = nonZeroPoints;
                                        // When the shape reaches farther than one splitter length,
                                        // only its rightmost splitterLength of X is kept. Example:
                                        // Xaxismax 700 and maxLimit 588 keep points with X greater
                                        // than 112. The two passes count then copy, preserving the
                                        // Y order.
                                        if ((Xaxismax - maxLimit) > 0)
                                        {
                                            int keepCount = 0;
                                            for (int i1 = 0; i1 < nonZeroPoints.Length; i1++)
                                            {
                                                if (nonZeroPoints[i1].X > (Xaxismax - maxLimit))
                                                {
                                                    keepCount++;
                                                }
                                            }
                                            nonZeroPoints_sorted = new Point[keepCount];

                                            int j1 = 0;
                                            int k = 0;
                                            for (; j1 < nonZeroPoints.Length; j1++)
                                            {
                                                if (nonZeroPoints[j1].X > (Xaxismax - maxLimit))
                                                {
                                                    nonZeroPoints_sorted[k++] = nonZeroPoints[j1];
                                                }
                                            }
                                            if (nonZeroPoints_sorted.Length == 0)
                                            {
                                                // Leaves the contour loop, not the window loop; the
                                                // window still advances.
                                                break;
                                            }
                                        }
                                        List<double> curvefitContourX = FitPolynomial(nonZeroPoints_sorted);
                                        // The tip is the row where the fitted curve reaches
                                        // farthest right; IndexOf returns the first such row on
                                        // ties.
                                        int index = curvefitContourX.IndexOf(curvefitContourX.Max());

                                        // Fitted X is relative to the window, so the window offset
                                        // is added back; Y comes from the contour point at the
                                        // same index.
                                        splitterLocation = new Point2D((int)(curvefitContourX[index] + currentPositionToSplit), nonZeroPoints_sorted[index].Y);
                                        // The frame check runs first, so the template match is
                                        // skipped for tips too close to the top or bottom edge.
                                        isFound = IsChannelinFrame(image, splitterLocation, y_size) && MatchSplitterTemplate(image, splitterLocation, cartridgeParameterType, pixel_resolution, 0.85);
                                        if (isFound)
                                        {
                                            LCLog.Debug($"Splitter Found for Lane: {image?.ChannelInfo.Channel}; Detected Position: ({(int)curvefitContourX[index] + currentPositionToSplit}, {nonZeroPoints_sorted[index].Y});" +
                                                $" X Position Between: ({currentPositionToSplit}, {currentPositionToSplit + maxsplitLength})");
                                            // Ends the contour loop; the while condition then sees
                                            // isFound and stops without further windows.
                                            break;
                                        }
                                    }
                                }
                                currentPositionToSplit += scanWindowStep;
                            }
                        }

                        if (isFound)
                        {
                            splitter.SplitterImageIndex = i;
                            splitter.SplitterPosition = splitterLocation;
                            LCLog.Debug($"Splitter Found for Lane: {images[0]?.ChannelInfo.Channel}; Using Detected Position");
                            break;
                        }
                        else if (useHistoricalData)
                        {
                            // Lookup uses the channel of the first image in the list, averaged
                            // over matching stored records.
                            splitter.SplitterPosition = SplitterPositionDatabase.GetHistoricalSplitterPosition(cartridgeParameterType, images[0].ChannelInfo.Channel, coreBarcode, coreCalibrationTime);
                            if (splitter.SplitterPosition != null)
                            {
                                // Rounds to the nearest integer, then integer division truncates
                                // to an even value, e.g. 101.4 gives 101 then 100 and 101.6 gives
                                // 102.
                                splitter.SplitterPosition.X = (int)Math.Round(splitter.SplitterPosition.X) / 2 * 2;
                                // Historical positions must still fit the channel vertically but
                                // are not template-matched.
                                if (IsChannelinFrame(image, splitter.SplitterPosition, y_size))
                                {
                                    splitter.IsSplitterFound = true;
                                    splitter.IsHistoricalUsed = true;
                                    LCLog.Debug($"Splitter Not Found for Lane: {images[0]?.ChannelInfo.Channel}; Using Historical Position");
                                    break;
                                }
                                else
                                {
                                    splitter.IsSplitterFound = false;
                                    splitter.IsHistoricalUsed = false;
                                    // Default position is used as passed, then evened at the end
                                    // like every other outcome.
                                    splitter.SplitterPosition = default_splitterPosition;
                                    LCLog.Error($"Splitter Not Found for Lane: {images[0]?.ChannelInfo.Channel}; Historical Data Present and not in Frame; Using Default Position");
                                    break;
                                }
                            }
                            else
                            {
                                splitter.IsHistoricalUsed = false;
                                splitter.IsSplitterFound = false;
                                splitter.SplitterPosition = default_splitterPosition;
                                LCLog.Debug($"Splitter Not Found for Lane: {images[0]?.ChannelInfo.Channel}; Historical Data Absent; Using Default Position");
                                break;
                            }
                        }
                        else
                        {
                            splitter.IsHistoricalUsed = false;
                            splitter.IsSplitterFound = false;
                            splitter.SplitterPosition = default_splitterPosition;
                            LCLog.Debug($"Splitter Not Found for Lane: {images[0]?.ChannelInfo.Channel}; Using Default Position");
                            break;
                        }
                    }
                }
                // Applies the same even rounding to whichever position was chosen, so every
                // returned X is even.
                splitter.SplitterPosition.X = (int)Math.Round(splitter.SplitterPosition.X) / 2 * 2;
                LCLog.Debug($"Splitter Position: ({splitter.SplitterPosition.X}, {splitter.SplitterPosition.Y})");
            }
            catch (System.Exception e)
            {
                // Position is left as set before the exception, possibly null.
                splitter.IsSplitterFound = false;
                LCLog.Error($"Splitter finding error: " + e.Message);
            }
            return splitter;
        }

        /// <summary>
        /// The type argument is not used; the search uses scan index 1.
        /// </summary>
        public static int FindSplitterImageIndex(List<LxImage> images, Type type) => FindSplitterImageIndex(images);

        /// <summary>
        /// Returns the index of the first image with the given scan index, or -1 when none has it.
        /// </summary>
        public static int FindSplitterImageIndex(List<LxImage> images, int splitter_image_scan_index = 1)
        {
            for (int i = 0; i < images.Count; i++)
            {
                if (images[i].ChannelInfo.ChannelScanIndex == splitter_image_scan_index)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Debug display: draws a 4-px horizontal line at the splitter Y from its X to the right
        /// edge at value 65535, shows the image at one third size, writes that reduced image over
        /// image.ImageFilename and blocks until a key is pressed.
        /// </summary>
        public static void DrawSplitter(Splitter splitter, LxImage image)
        {
            var imageMat = LxImage.LxImageToCvImage(image);
            Emgu.CV.CvInvoke.Line(imageMat, new Point { X = (int)splitter.SplitterPosition.X, Y = (int)splitter.SplitterPosition.Y }, new Point { X = imageMat.Cols, Y = (int)splitter.SplitterPosition.Y }, new MCvScalar(65535), 4, LineType.FourConnected);
            Emgu.CV.CvInvoke.Resize(imageMat, imageMat, new Size(imageMat.Cols / 3, imageMat.Rows / 3));
            // X of 0 is taken as no detection, only for the window title.
            if (splitter.SplitterPosition.X == 0)
            {
                Emgu.CV.CvInvoke.Imshow("No Splitter Detected", imageMat);
            }
            else
            {
                Emgu.CV.CvInvoke.Imshow(image.ImageFilename, imageMat);
            }
            
            Emgu.CV.CvInvoke.Imwrite(image.ImageFilename, imageMat);
            Emgu.CV.CvInvoke.WaitKey(0);
        }

        /// <summary>
        /// Adds two lists element by element plus a constant; the length comes from x2, so x1 must
        /// be at least as long.
        /// </summary>
        private static List<double> Sum(List<double> x2, List<double> x1, double C)
        {
            List<double> Sum = new List<double>();
            for (int i = 0; i < x2.Count; i++)
            {
                Sum.Add(x2[i] + x1[i] + C);
            }
            return Sum;
        }

        /// <summary>
        /// Least-squares fit of X = a + bY + cY^2 through the normal equations. Returns [a, b, c].
        /// Needs at least three distinct Y values for a unique solution.
        /// </summary>
        private static double[] CurveFitting(Point[] nonzeropoints_sorted)
        {


            int n = nonzeropoints_sorted.Length; // Number of points

            // Sx[i] is the sum of Y^i for i from 0 to 4; Sx[0] is the point count.
            double[] Sx = new double[5];
            // Calculate Sx
            for (int i = 0; i <= 4; i++)
            {
                Sx[i] = 0;
                for (int j = 0; j < n; j++)
                {
                    Sx[i] += Math.Pow(nonzeropoints_sorted[j].Y, i);
                }
            }

            // Calculate Sxy
            double[] Sxy = new double[3];
            for (int i = 0; i <= 2; i++)
            {
                Sxy[i] = 0;
                for (int j = 0; j < n; j++)
                {
                    // Sxy[i] is the sum of Y^i times X, the right-hand side of the normal
                    // equations.
                    Sxy[i] += Math.Pow(nonzeropoints_sorted[j].Y, i) * nonzeropoints_sorted[j].X;
                }
            }

            // Construct matrix symmetricMatrix
            double[,] B = new double[3, 4];
            for (int i = 0; i <= 2; i++)
            {
                for (int j = 0; j <= 2; j++)
                {
                    // Row i of the coefficient matrix holds Sx[i], Sx[i+1], Sx[i+2], giving the
                    // symmetric 3x3 normal matrix with Sxy as the fourth, augmented column.
                    B[i, j] = Sx[i + j];
                }
            }
            for (int i = 0; i <= 2; i++)
            {
                B[i, 3] = Sxy[i];
            }

            // Guass elimination begins
            int R = 3; // Number of rows
            int C = 4; // Number of columns

            for (int i = 0; i < R - 1; i++)
            {
                for (int j = i + 1; j < R; j++)
                {
                    // Partial pivoting: each larger-magnitude entry below the diagonal is swapped
                    // up, so row i ends with the largest pivot in its column before elimination.
                    if (Math.Abs(B[i, i]) < Math.Abs(B[j, i]))
                    {
                        for (int k = 0; k < C; k++)
                        {
                            double temp = B[i, k];
                            B[i, k] = B[j, k];
                            B[j, k] = temp;
                        }
                    }
                }

                for (int j = i + 1; j < R; j++)
                {
                    // Eliminates column i from every row below, leaving an upper-triangular
                    // system.
                    double ratio = B[j, i] / B[i, i];
                    for (int k = 0; k < C; k++)
                    {
                        B[j, k] -= ratio * B[i, k];
                    }
                }
            }

            double[] XValues = new double[3];
            // Back substitution from the last row up, each unknown using those already solved to
            // its right.
            for (int i = R - 1; i >= 0; i--)
            {
                XValues[i] = B[i, C - 1];
                for (int j = i + 1; j < C - 1; j++)
                {
                    XValues[i] = XValues[i] - (B[i, j] * XValues[j]);
                }
                XValues[i] = XValues[i] / B[i, i];
            }
            return XValues;


        }

        /// <summary>
        /// Evaluates the fitted quadratic at each point's Y, returning one fitted X per point in
        /// input order. Example: points (1,0), (2,1), (5,2) give a=1, b=0, c=1 and fitted values 1,
        /// 2, 5.
        /// </summary>
        private static List<double> FitPolynomial(Point[] nonzeropoints_sorted)
        {
            var XValues = CurveFitting(nonzeropoints_sorted);
            var c = XValues[2];
            var b = XValues[1];
            var a = XValues[0];
            List<double> x1 = new List<double>();
            List<double> x2 = new List<double>();
            for (int i = 0; i < nonzeropoints_sorted.Length; i++)
            {
                var ySquared = Math.Pow(nonzeropoints_sorted[i].Y, 2);
                x1.Add(ySquared * c);
                x2.Add(nonzeropoints_sorted[i].Y * b);
            }
            return Sum(x1, x2, a);
        }

        /// <summary>
        /// Resamples the image around the candidate into the template's frame and returns true as
        /// soon as any template image correlates above minMatchingScore.
        /// </summary>
        private static bool MatchSplitterTemplate(LxImage lximage, Point2D splitterLocation, string cartridgeParameterType, Point2D imagePixelResolution, double minMatchingScore = 0.85)
        {
            ImageTemplate template = ImageTemplate.GetTemplate(ImageTemplateType.Splitter, cartridgeParameterType);
            var height = (int)template.ImageSize.Height;
            var width = (int)template.ImageSize.Width;

            // Only ReferencePositions[0] is used for every template image, so a template set
            // without a shared reference position is refused; the exception reaches FindSplitter's
            // catch and marks the splitter not found.
            if (!template.SameReferencePosition)
            {
                throw new System.Exception("Image Template not meeting performance requirement.");
            }

            Transform2D transform2D = new Transform2D();
            // Moves the candidate to the origin, scales by the ratio of image to template pixel
            // resolution (e.g. 0.0017 / 0.0034 = 0.5), then moves the origin onto the template's
            // reference position.
            Transform2DOperation translationTransformToTemplate = new Transform2DTranslation(new Point2D(-splitterLocation.X, -splitterLocation.Y));
            Transform2DOperation scalingTransform = new Transform2DScaling(
                new Point2D(imagePixelResolution.X / template.PixelResolution.X, imagePixelResolution.Y / template.PixelResolution.Y));
            Transform2DOperation translationTransformFromTemplate = new Transform2DTranslation(new Point2D(template.ReferencePositions[0].X, template.ReferencePositions[0].Y));
            transform2D.AddOperation(translationTransformToTemplate);
            transform2D.AddOperation(scalingTransform);
            transform2D.AddOperation(translationTransformFromTemplate);

            Box2D destRegion = new Box2D(new Point2D(0.0, 0.0), width, height);
            LxImage transformedImage = (new ImageTransform(lximage.ChannelInfo.Channel, lximage.ChannelInfo.ChannelScanIndex, lximage.ChannelInfo.NumberOfScansPerChannel,
            lximage.ChannelInfo.CapturePosition, transform2D, destRegion)).TransformImage(lximage, 1);

            // The same template-sized region is compared in both images, since the transform
            // already aligned them.
            Box2D TestRegion = new Box2D(new Point2D(0.0, 0.0), width, height);
            
            for (int i = 0; i < template.TemplateImages.Count; i++)
            {
                LxImage matchingTemplateImage = new LxImage(template.TemplateImages[i]);
                double crossCorrelation;
                Correlation.CrossCorrelation(transformedImage, TestRegion, matchingTemplateImage, TestRegion, out crossCorrelation);
                LCLog.Debug($"Splitter Matched for Lane: {lximage?.ChannelInfo.Channel}; Match Score: {crossCorrelation}; using Template {Path.GetFileName(template.TemplateImages.ElementAt(i))}");

                if (crossCorrelation > minMatchingScore)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks that a window of y_size mm centred on the candidate row lies inside the image.
        /// Example: y_size 0.5 mm at 0.0017 mm/px gives a half-height of 147 px, so Y = 100 fails
        /// with top = -47.
        /// </summary>
        private static bool IsChannelinFrame(LxImage lximage, Point2D splitterLocation, double y_size)
        {
            if (splitterLocation == null)
            {
                return false;
            }
            var pixel_resolution = lximage.CaptureMode != null ? lximage.CaptureMode.PixelResolution : new Point2D(0.0017, 0.0017);
            var y_size_2 = (int)Math.Round((y_size / 2) / pixel_resolution.Y);

            var top = (int)Math.Round(splitterLocation.Y) - y_size_2;
            var bottom = (int)Math.Round(splitterLocation.Y) + y_size_2;
            if ((top < 0) || (bottom > lximage.ImageHeight))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Measures a 2 mm by 1 mm strip at the left edge, centred vertically, and calls the image
        /// blank when its coefficient of variation (standard deviation over mean) is below 0.05.
        /// Example: mean 1000 and variance 400 give 20 / 1000 = 0.02, blank.
        /// </summary>
        private static bool IsBlankImage(LxImage lximage, Point2D pixel_resolution)
        {
            var origin = new Point2D(0, lximage.ImageHeight / 2 - 0.5 / pixel_resolution.Y);
            var width = (int)(2 / pixel_resolution.X);
            var height = (int)(1 / pixel_resolution.Y);

            var testRegion = new Box2D(origin, width, height);

            var mean = lximage.GetMean(testRegion);
            var variance = lximage.GetVariance(testRegion);
            var cov = Math.Sqrt(variance) / mean;
            return cov < 0.05;
        }

        private static void DrawContour(LxImage lximage, VectorOfPoint original_splitter_contour, List<double> curvefitContourX, Point[] filteredContourXY, int leftCrop)
        {
        }

        /// <summary>
        /// Pairs each fitted X, shifted by Xdelta and rounded, with the Y of the contour point at
        /// the same index; filteredContourXY must be at least as long as the fitted list.
        /// </summary>
        private static Point[] ConvertListToVectorOfPoint(List<double> curvefitContourX, Point[] filteredContourXY, int Xdelta)
        {
            Point[] resultArray = new Point[curvefitContourX.Count()];
            for (int k = 0; k < curvefitContourX.Count; k++)
            {
                int y1 = filteredContourXY[k].Y;
                int x1 = (int)Math.Round(curvefitContourX[k] + Xdelta);
                resultArray[k] = new Point(x1, y1);
            }
            return resultArray;
        }

        private static readonly log4net.ILog LCLog = log4net.LogManager.GetLogger("DataAnlys");
    }

    /// <summary>
    /// One stored splitter detection, keyed by cartridge parameter type, channel, core barcode and
    /// calibration time; Datetime is when it was saved.
    /// </summary>
    public class SplitterPositionData
    {
        public string CartridgeParameterType { get; set; }

        public string CoreBarcode { get; set; }

        public System.DateTimeOffset? CoreCalibrationTime { get; set; }

        public Point2D SplitterPosition { get; set; }

        public int Channel { get; set; }

        public System.DateTimeOffset Datetime { get; set; }
    }

    public class SplitterPositionDatabase
    {
        /// <summary>
        /// Reads the whole JSON list, appends a record for each scan-index-1 transform whose
        /// splitter was detected from the image, and rewrites the file. Records are only appended,
        /// never replaced. Returns false on any error, such as a scan-index-1 transform that is not
        /// a MontageImageTransform.
        /// </summary>
        public static bool UpdateSplitterPositionDatabase(string cartridgeParameterType, List<ImageTransform> imageTransforms, string coreBarcode, System.DateTimeOffset? coreCalibrationTime)
        {
            bool status = true;

            try
            {
                // Load the database file
                string path = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.CommonDataPath, "SplitterPositions.json");

                List<SplitterPositionData> dataBase = null;

                if (File.Exists(path))
                {
                    dataBase = Serialization.FromJsonFile<List<SplitterPositionData>>(path);
                }

                if (dataBase == null)
                {
                    dataBase = new List<SplitterPositionData>();
                }


                foreach (var imageTransform in imageTransforms)
                {
                    if (imageTransform.ScanIndex == 1)
                    {
                        var montageImageTransform = (MontageImageTransform)imageTransform;
                        var splitterPosition = montageImageTransform.SplitterPosition;

                        // Historical and default positions are excluded so the stored averages are
                        // built only from image detections.
                        if (montageImageTransform.IsSplitterFound && !montageImageTransform.IsHistoricalUsed)
                        {
                            var splitterPostionData = new SplitterPositionData()
                            {
                                CartridgeParameterType = cartridgeParameterType,
                                CoreCalibrationTime = coreCalibrationTime,
                                CoreBarcode = coreBarcode,
                                Channel = imageTransform.Channel,
                                SplitterPosition = splitterPosition.Copy(),
                                Datetime = System.DateTimeOffset.Now
                            };

                            dataBase.Add(splitterPostionData);
                        }
                    }
                    
                }

                var json = Serialization.ToJson(dataBase);

                // Save the database file
                File.WriteAllText(path, json);
            }
            catch
            {
                status = false;
            }
            return status;
        }

        /// <summary>
        /// Averages all records matching type, channel, barcode and calibration time; if none
        /// match, calibration time is dropped from the criteria. Returns null when nothing matches
        /// or on error. Example: (100, 200) and (103, 201) average to 101.5 and 200.5, which
        /// Math.Round takes to the even values 102 and 200.
        /// </summary>
        public static Point2D GetHistoricalSplitterPosition(string cartridgeParameterType, int channel, string coreBarcode, System.DateTimeOffset? coreCalibrationTime)
        {
            Point2D splitterPosition = null;

            try
            {
                // Load the database file
                string path = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.CommonDataPath, "SplitterPositions.json");
                double avgX = 0;
                double avgY = 0;

                List<SplitterPositionData> dataBase = new List<SplitterPositionData>();

                if (File.Exists(path))
                {
                    dataBase = Serialization.FromJsonFile<List<SplitterPositionData>>(path);
                }

                if (dataBase == null)
                {
                    dataBase = new List<SplitterPositionData>();
                }

                // String and nullable comparisons use ==, so a null barcode or calibration time
                // matches only records stored with null.
                var matchingDataBase = dataBase.FindAll(x => x.CartridgeParameterType == cartridgeParameterType
                && x.Channel == channel && x.CoreBarcode == coreBarcode && x.CoreCalibrationTime == coreCalibrationTime);

                if (matchingDataBase.Count == 0)
                {
                    matchingDataBase = dataBase.FindAll(x => x.CartridgeParameterType == cartridgeParameterType
                    && x.Channel == channel && x.CoreBarcode == coreBarcode);
                }

                if (matchingDataBase.Count == 0)
                {
                    return null;
                }

                for (int i = 0; i < matchingDataBase.Count; i++)
                {
                    avgX += matchingDataBase[i].SplitterPosition.X;
                    avgY += matchingDataBase[i].SplitterPosition.Y;
                }

                splitterPosition = new Point2D(Math.Round(avgX / matchingDataBase.Count), Math.Round(avgY / matchingDataBase.Count));
            }
            catch
            {
                splitterPosition = null;
            }
            return splitterPosition;
        }

        /// <summary>
        /// Returns the last record in file order for the channel and cartridge type, ignoring
        /// barcode and calibration time, or null when none matches or on error.
        /// </summary>
        public static Point2D GetLastHistoricalSplitterPosition(string cartridgeParameterType, int channel)
        {
            Point2D splitterPosition = null;

            try
            {
                // Load the database file
                string path = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.CommonDataPath, "SplitterPositions.json");

                List<SplitterPositionData> dataBase = new List<SplitterPositionData>();

                if (File.Exists(path))
                {
                    dataBase = Serialization.FromJsonFile<List<SplitterPositionData>>(path);
                }

                var lastEntry = dataBase.LastOrDefault(x => x.Channel == channel && x.CartridgeParameterType == cartridgeParameterType);

                if (lastEntry != null)
                {
                    splitterPosition = lastEntry.SplitterPosition;
                }
            }
            catch
            {
                splitterPosition = null;
            }
            return splitterPosition;
        }
    }

}
