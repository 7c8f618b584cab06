using BranoTro.Common;
using System;
using System.Drawing;

namespace BranoTro.ImageProcessing
{
    /// <summary>
    /// SCF-200 Update
    /// Implementation of different cross-correlation methods.
    /// </summary>
    public class Correlation
    {
        /// <summary>
        /// Estimates the vertical shift between two given images by cross-correlation by vertical profiles of the images.
        /// </summary>
        /// <param name="image1">First image.</param>
        /// <param name="roi1">Region of interest for the first image.</param>
        /// <param name="image2">Second image.</param>
        /// <param name="roi2">Region of interest for the second image.</param>
        /// <param name="max_shift">Maximum permissible shift.</param>
        /// <param name="min_r">Minimum correlation coefficient.</param>
        /// <returns>The vertical shift.</returns>
        public static double EstimateVerticalShiftBetweenImagesByVerticalProfileCorrelation(LxImage image1, Box2D roi1, LxImage image2, Box2D roi2, int max_shift, double min_r = 0.85)
        {
            // Any null argument gives a shift of 0.
            if (image1 == null || roi1 == null || image2 == null || roi2 == null)
            {
                return 0;
            }

            double[] vp1 = image1.GetVerticalProfile(roi1);
            double[] vp2 = image2.GetVerticalProfile(roi2);

            // By comparing vertical profiles of two images, get vertical shift between two images by cross correlation.
            double shift = 0;
            double best_r = 0;
            // A shift of 0 is returned both when nothing correlated and when the best r falls
            // below min_r. With estimateMaxPosition false, the shift is an integer.
            if (!BestCrossCorrelation(vp1, vp2, max_shift, false, out shift, out best_r) || (best_r < min_r))
            {
                shift = 0;
            }

            return shift;
        }

        /// <summary>
        /// Estimates the image rotation by performing cross-correlation of vertical profiles of neighbourhoods in the given image.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="firstROI">The first region of interest to start from.</param>
        /// <param name="corrInterval">The correlation interval (in pixel).</param>
        /// <param name="maxRotation">The maximum permissible rotation.</param>
        /// <param name="minR">The minimum correlation coefficient.</param>
        /// <returns>The rotation.</returns>
        public static double EstimateImageRotationByVerticalProfileCorrelation(LxImage image, Box2D firstROI, int corrInterval, double maxRotation, double minR,
            bool estimateMaxPosition, Range noOpRange)
        {
            if (image == null || firstROI == null)
            {
                return 0;
            }

            // This is the number of ROI steps for which the second ROI, corrInterval to the right,
            // still starts inside the image. Width 1000, origin 100, interval 200 and XSize 50
            // give (1000 - 300) / 50 = 14.
            int maxIters = (int)((image.ImageWidth - (firstROI.Origin.X + corrInterval)) / firstROI.XSize);

            if (maxIters < 1)
            {
                return 0;
            }

            Box2D NOOP_area = new Box2D(new Point2D(-1, -1), 0, 0);

            // Start is clamped in place, so the caller's Range object is changed.
            if (noOpRange != null)
            {
                // Need check whether noOpRange is overlapped with Image Size.
                if (noOpRange.Start < 0)
                    noOpRange.Start = 0;

                NOOP_area.Origin.X = noOpRange.Start;
                NOOP_area.Origin.Y = 0;
                NOOP_area.XSize = noOpRange.End - noOpRange.Start;
                NOOP_area.YSize = image.ImageHeight;
            }


            // The search range is the shift expected at maxRotation (radians) over corrInterval,
            // rounded, plus a 5-pixel margin. For example, 0.05 rad over 200 gives 10 + 5 = 15.
            int newRange = (int)(Math.Sin(maxRotation) * corrInterval + 0.5) + 5;

            double[] shifts = new double[maxIters];
            Box2D roi1 = firstROI.Copy();
            Box2D roi2 = firstROI.Copy();
            for (int i = 0; i < maxIters; i++)
            {
                roi1.Origin.X = firstROI.Origin.X + firstROI.XSize * i;
                roi2.Origin.X = roi1.Origin.X + corrInterval;

                // double.MinValue marks pairs that were skipped or failed, so the averaging below
                // leaves them out.
                shifts[i] = double.MinValue;

                if (!NOOP_area.Overlap(roi1) && !NOOP_area.Overlap(roi2))
                {
                    double[] vpInt1 = image.GetVerticalProfile(roi1);
                    double[] vpInt2 = image.GetVerticalProfile(roi2);
                    double roi_shift;
                    double r;

                    if (BestCrossCorrelation(vpInt1, vpInt2, newRange, estimateMaxPosition, out roi_shift, out r) && r >= minR)
                    {
                        shifts[i] = roi_shift;
                    }
                }
            }

            double shift = 0;
            int validShifts = 0;
            for (int i = 0; i < maxIters; i++)
            {
                if (shifts[i] != double.MinValue)
                {
                    shift += shifts[i];
                    validShifts++;
                }
            }

            // Average of new shifts
            if (validShifts > 0)
            {
                shift /= validShifts;
            }

            // Return radians
            return Math.Atan(-shift / corrInterval);
        }

        /// <summary>
        /// The montage alignment form: chi is the minimum correlation coefficient, excludeXRange the x range left out,
        /// rotations up to 0.05 rad are sought and each shift is refined to sub-pixel.
        /// </summary>
        public static double EstimateImageRotationByVerticalProfileCorrelation(LxImage image, Box2D firstROI, int corrInterval, double chi, Range excludeXRange = null)
        {
            return EstimateImageRotationByVerticalProfileCorrelation(image, firstROI, corrInterval, 0.05, chi, true, excludeXRange);
        }

        /// <summary>
        /// Calculates the best cross correlation coefficient between two profiles.
        /// </summary>
        /// <param name="profile1">First profile.</param>
        /// <param name="profile2">Second profile.</param>
        /// <param name="r">The best cross corellation coefficient.</param>
        /// <param name="range">The max range on the horizontal axis to look for.</param>
        /// <returns>The displacement between the two images.</returns>
        public static bool BestCrossCorrelation(double[] profile1, double[] profile2, int range, bool estimateMaxPosition, out double p2_shift, out double r)
        {
            // These track the largest r. max_r starts at MinValue so any computed r wins.
            double max_r = Double.MinValue;
            int index_of_max_r = 0;
            // The array is indexed by shift + range. Shifts that fail keep MinValue here, because
            // CrossCorrelation sets r to MinValue before returning false.
            double[] r_values = new double[range * 2 + 1];

            for (int i = -range; i <= range; i++)
            {
                double tmp_r;
                if (CrossCorrelation(profile1, profile2, i, out tmp_r) && (tmp_r > max_r))
                {
                    // The strict > keeps the most negative shift when r values tie. A NaN r never
                    // compares greater, so it is never chosen.
                    index_of_max_r = i;
                    max_r = tmp_r;
                }

                r_values[i + range] = tmp_r;
            }

            p2_shift = index_of_max_r;
            if(estimateMaxPosition)
            {
                // Refinement needs four samples on each side inside the search window; otherwise
                // the integer shift stands.
                if (index_of_max_r - 4 >= -range && index_of_max_r + 4 <= range)
                {
                    double[] x = new double[9];
                    double[] y = new double[9];

                    for (int i = 0; i < 9; i++)
                    {
                        y[i] = r_values[index_of_max_r + range - 4 + i];
                        x[i] = (index_of_max_r - 4 + i);
                    }

                    double[] poly_coef = CurveFitting.FitPolynomialWithGivenDegree(x, y, 2);
                    // poly_coef[1] and poly_coef[2] are used as the linear and quadratic terms,
                    // and -c1 / (2 c2) is the parabola's vertex. For example, c1 = 0.6 and c2 =
                    // -0.1 give 3.
                    p2_shift = -poly_coef[1] / (2 * poly_coef[2]);
                }
            }
            
            r = max_r;
            // False only when no shift produced an r. p2_shift is then 0 and r is MinValue.
            return (max_r != Double.MinValue);
        }

        /// <summary>
        /// Calculates the cross correlation coefficient between two profiles.
        /// </summary>
        /// <param name="p1">First profile.</param>
        /// <param name="p2">Second profile.</param>
        /// <param name="p2_shift">Allowed displacement between two profiles.</param>
        /// <param name="r">The cross corellation coefficient.</param>
        /// <returns>Result of cross correlation.</returns>
        public static bool CrossCorrelation(double[] profile1, double[] profile2, double p2_shift, out double r)
        {
            r = double.MinValue;

            if (profile1 == null || profile2 == null)
            {
                return false;
            }

            // p2_shift is the shift of profile2 to profile1, which means displacement of profile 2 axis relative to profile1 axis.
            int shift = (int)p2_shift;

            // Calculate shift
            int pos1 = Math.Max(0, shift);
            // A positive shift pairs profile1[i + shift] with profile2[i]; a negative shift pairs
            // profile1[i] with profile2[i - shift]. Two length-100 profiles with shift 3 overlap
            // on 97 samples.
            int pos2 = Math.Max(0, -shift);
            int range = Math.Min(profile1.Length - 1, profile2.Length - 1 + shift) - pos1 + 1;

            // If there is no overlap, return.
            if (range < 2)
            {
                return false;
            }

            double mean1 = 0;
            double mean2 = 0;
            for (int i = 0; i < range; i++)
            {
                mean1 += profile1[i + pos1];
                mean2 += profile2[i + pos2];
            }

            mean1 /= range;
            mean2 /= range;

            double top = 0;
            double bottom1 = 0;
            double bottom2 = 0;
            for (int i = 0; i < range; i++)
            {
                top += (profile1[i + pos1] - mean1) * (profile2[i + pos2] - mean2);
                bottom1 += (profile1[i + pos1] - mean1) * (profile1[i + pos1] - mean1);
                bottom2 += (profile2[i + pos2] - mean2) * (profile2[i + pos2] - mean2);
            }

            bottom1 = Math.Sqrt(bottom1);
            bottom2 = Math.Sqrt(bottom2);

            // This is Pearson's r over the overlap. A constant profile there makes the result 0/0,
            // which is NaN.
            r = top / (bottom1 * bottom2);

            // True for any computed r, including NaN.
            return r != double.MinValue;
        }

        /// <summary>
        /// Cross correlation between two rectangle regions of interest of two images.
        /// </summary>
        /// <param name="image1">The first image operand.</param>
        /// <param name="roi1">The rectangle ROI of the first image.</param>
        /// <param name="image2">The second image operand.</param>
        /// <param name="roi2">The rectangle ROI of the second image.</param>
        /// <param name="r">The cross correlation between ROIs of the two images.</param>
        /// <returns>True if successful.</returns>
        public static bool CrossCorrelation(LxImage image1, Box2D roi1, LxImage image2, Box2D roi2, out double r)
        {
            r = double.MinValue;

            if (image1 == null || image2 == null)
            {
                return false;
            }

            if (roi1 == null || roi2 == null)
            {
                return false;
            }

            // Both ROIs should have equal width and height for this method.
            if (roi1.XSize != roi2.XSize || roi1.YSize != roi2.YSize)
            {
                return false;
            }

            double mean1 = image1.GetMean(roi1);
            double mean2 = image2.GetMean(roi2);

            double top = 0;
            double bottom1 = 0;
            double bottom2 = 0;

            int rows = (int)roi1.YSize;
            int cols = (int)roi1.XSize;
            int col_start1 = (int)roi1.Origin.X;
            int row_start1 = (int)roi1.Origin.Y;
            int col_start2 = (int)roi2.Origin.X;
            int row_start2 = (int)roi2.Origin.Y;

            for (int i = 0; i < rows; ++i)
            {
                // Indices are row-major with each image's own width, so both ROIs have to lie
                // inside their images.
                int index1 = (i + row_start1) * image1.ImageWidth + col_start1;
                int index2 = (i + row_start2) * image2.ImageWidth + col_start2;

                for (int j = 0; j < cols; ++j)
                {
                    // image1's depth decides the element type for both images, so both must share
                    // a pixel type.
                    if (image1.PixelByteDepth == 1)
                    {
                        // bottom1 sums over image2 and bottom2 over image1. The denominator is
                        // their product, so r is unaffected.
                        top += (((byte[])image2.ImageData)[index2] - mean2) * (((byte[])image1.ImageData)[index1] - mean1);
                        bottom1 += (((byte[])image2.ImageData)[index2] - mean2) * (((byte[])image2.ImageData)[index2] - mean2);
                        bottom2 += (((byte[])image1.ImageData)[index1] - mean1) * (((byte[])image1.ImageData)[index1] - mean1);
                    }
                    else
                    {
                        top += (((ushort[])image2.ImageData)[index2] - mean2) * (((ushort[])image1.ImageData)[index1] - mean1);
                        bottom1 += (((ushort[])image2.ImageData)[index2] - mean2) * (((ushort[])image2.ImageData)[index2] - mean2);
                        bottom2 += (((ushort[])image1.ImageData)[index1] - mean1) * (((ushort[])image1.ImageData)[index1] - mean1);
                    }

                    ++index1;
                    ++index2;
                }
            }

            bottom1 = Math.Sqrt(bottom1);
            bottom2 = Math.Sqrt(bottom2);

            // As in the profile overload, a constant ROI makes r NaN, and NaN still returns true.
            r = top / (bottom1 * bottom2);

            return r != double.MinValue;
        }
    }
}
