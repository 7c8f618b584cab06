/*
 * Estimates, from a stack of images taken at different focus positions, which image is sharpest at
 * a horizontal edge and at which row that edge lies. Each column of the roi is read as a vertical
 * line profile: the steepest slope marks the edge row, and the sum of squared slopes in a band
 * around that row is the focus score. GetBestFocusImageAndYPos finds the edge row per image and
 * then interpolates the focus peak. GetBestFocusImageAndYPosFromBestMedianYPos takes the edge row
 * as input, picks the best image and then refines the row on it through GetYPosUsingSlope.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BranoTro.Common;
using BranoTro.SignalProcessing;

namespace BranoTro.ImageProcessing
{
    public class EdgeDetection
    {
        /// <summary>
        /// Result of both public methods; FocusPosition and Score are filled differently by each,
        /// as noted at their return statements.
        /// </summary>
        public class HorizontalEdgePosAndFocusResult
        {
            //image horizontal position for focus
            public int YPos;

            //image index in images, which best focus
            public int ImgIndex;

            //image focus position
            public double FocusPosition;
            public double Score; //how good the focus is

            public HorizontalEdgePosAndFocusResult(int yPos, int imgIndex, double focusPos, double score)
            {
                this.YPos = yPos;
                this.ImgIndex = imgIndex;
                this.FocusPosition = focusPos;
                this.Score = score;
            }
        }

        private static readonly log4net.ILog LCLog = log4net.LogManager.GetLogger("DataAnlys");

        /// <summary>
        /// Runs two passes over the images. The first finds a median edge row per image from the
        /// steepest-slope position of each column. The second scores each image by its squared
        /// slopes in a band around that row. The scores, taken against the images' focus positions,
        /// give the best focus.
        /// </summary>
        public static HorizontalEdgePosAndFocusResult GetBestFocusImageAndYPos(List<LxImage> images,
           Box2D roi, bool is_slope_positive, double min_percentile, double max_percentile, 
           int polynomial_estimate_half_range, int y_pos_half_range, int differences_half_range)
        {
            if (images.Count == 0)
            {
                throw new ArgumentException("Cannot calculate focus on an empty image list.");
            }

            LCLog.Debug("GetBestFocusImage...");

            if (roi == null)
            {
                // A null roi means the full frame of the first image, and that one roi is then
                // used for every image.
                roi = new Box2D(new Point2D(0, 0), images[0].ImageWidth, images[0].ImageHeight);
            }

            Point2D maxXandYPos = null;
            // Shared by all images: each pass over the roi columns overwrites every entry before
            // the median is taken.
            double[] arrayYPos = new double[(int)roi.XSize];

            double[] arrMedianYpos = new double[images.Count];
            double[] arrFocusScore = new double[images.Count];

            double[] zAxis = new double[images.Where(img => true).Count()];

            // Arange x axis value
            double[] xAxis = Enumerable.Range(1, (int)roi.YSize).Select(x => (double)x).ToArray();

            for (int k = 0; k < images.Where(img => true).Count(); k++)
            {
                zAxis[k] = images[k].ChannelInfo.CapturePosition.Focus;

                //first, estimate Y pos for each image and calculate each ROI Y.
                int i = (int)roi.Origin.X;
                int j = 0;
                while (i < (int)(roi.Origin.X + roi.XSize))
                {
                    Point2D pos = new Point2D(i, roi.Origin.Y);

                    // Profile of roi.YSize pixels running down from the roi top in column i.
                    Array yArr = images[k].GetVerticalLineProfile(pos, (int)roi.YSize);

                    maxXandYPos = PeakAndValley.FindMaxSlopeAndPosByDifferences(
                        xAxis, (double[])yArr, is_slope_positive, min_percentile, max_percentile,
                        differences_half_range);

                    // The slope position is a 1-based index into the profile, because xAxis starts
                    // at 1, and is truncated to whole rows.
                    arrayYPos[j] = (int)maxXandYPos.X;
                    i += 1;
                    j++;
                }
                // Taking the median over columns keeps a few columns with a misplaced slope from
                // shifting the edge row.
                arrMedianYpos[k] = Statistics.Median(arrayYPos);
            }

            int rHS = 0;
            int rHR = 0;
            for (int k = 0; k < images.Where(img => true).Count(); k++)
            {
                double xTotal = 0;
                int i = (int)roi.Origin.X;
                int j = 0;
                while (i < (int)roi.Origin.X + (int)roi.XSize)
                {
                    // The band spans y_pos_half_range + differences_half_range rows on each side
                    // of the median row and is clamped at the roi top. Example: roi top 0, half
                    // ranges 5 and 2, median 40 gives start 33 and length 15, which is rows 33 to
                    // 47. A median of 4 would start below 0, so the start becomes 0 and the length
                    // becomes 2*4+1 = 9.
                    rHS = roi.Origin.Y + arrMedianYpos[k] - (y_pos_half_range + differences_half_range) < roi.Origin.Y ?
                        (int)roi.Origin.Y : (int)(roi.Origin.Y + arrMedianYpos[k] -
                        (y_pos_half_range + differences_half_range));
                    rHR = roi.Origin.Y + (int)arrMedianYpos[k] - (y_pos_half_range + differences_half_range) < roi.Origin.Y ?
                        2 * (int)arrMedianYpos[k] + 1 : (y_pos_half_range * 2 + differences_half_range * 2) + 1;

                    Point2D linePos = new Point2D(i, rHS);

                    double[] yArr = images[k].GetVerticalLineProfile(linePos, rHR);

                    // Column scores are summed, so the image score is the total squared slope over
                    // the whole band.
                    xTotal += PeakAndValley.GetSumOfSquaredSlopesByDifferences(yArr, differences_half_range);

                    i += 1;
                    j += 1;
                }
                arrFocusScore[k] = xTotal;
            }

            // IndexOf returns the first maximum, so ties go to the earlier image.
            int bestFocusImgIndex = arrFocusScore.ToList().IndexOf(arrFocusScore.Max());

            // A peak at either end of the stack lacks neighbours on one side to fit, so the
            // captured focus position and the raw score of that image are used instead.
            if (bestFocusImgIndex == 0 || bestFocusImgIndex == images.Count - 1)
            {
                maxXandYPos = new Point2D();
                maxXandYPos.X = zAxis[bestFocusImgIndex];
                maxXandYPos.Y = arrFocusScore[bestFocusImgIndex];
            }
            else
            {
                // Otherwise a peak is fitted to score against focus position, using
                // polynomial_estimate_half_range as the fitting half-range, which can give a focus
                // position between captured ones.
                maxXandYPos = PeakAndValley.FindPeakOrValley(zAxis,
                     arrFocusScore, true, polynomial_estimate_half_range);
            }

            // The returned row is the median edge row of the best image, truncated to an int.
            return new HorizontalEdgePosAndFocusResult((int)arrMedianYpos[bestFocusImgIndex], bestFocusImgIndex,
                maxXandYPos.X, maxXandYPos.Y);

        }

        /// <summary>
        /// Refines the edge row on a single image from one vertical profile of a band across the
        /// full roi width. The band is placed around the given row by the same rule used in focus
        /// scoring. A null image gives null.
        /// </summary>
        private static Point2D GetYPosUsingSlope(LxImage image, Box2D roi, double best_focus_median_y_pos,
           bool is_slope_positive, double min_percentile, double max_percentile,
           int polynomial_estimate_half_range, int y_pos_half_range, int differences_half_range)
        {
            if (image == null)
            {
                return null;
            }

            if (roi == null)
            {
                roi = new Box2D(new Point2D(0, 0), image.ImageWidth, image.ImageHeight);
            }

            int rHS = roi.Origin.Y + best_focus_median_y_pos - (y_pos_half_range + differences_half_range) < roi.Origin.Y ?
                (int)roi.Origin.Y : (int)(roi.Origin.Y + best_focus_median_y_pos - (y_pos_half_range + differences_half_range));

            double rWI = roi.XSize;

            double rHR = roi.Origin.Y + best_focus_median_y_pos - (y_pos_half_range + differences_half_range) < roi.Origin.Y
                ?
                        2 * (int)(best_focus_median_y_pos) + 1 :
                        (y_pos_half_range * 2 + differences_half_range * 2) + 1;

            Box2D profileROI = new Box2D(new Point2D(roi.Origin.X, rHS), rWI, rHR);

            Array yArr = image.GetVerticalProfile(profileROI, true);

            // The slope search runs on a 1-based axis as long as the profile, so X comes back as a
            // row index within the band.
            Point2D yPos2D = PeakAndValley.FindMaxSlopeAndPosByDifferences(
                Enumerable.Range(1, yArr.Length).Select(x => (double)x).ToArray(),
                (double[])yArr, is_slope_positive, min_percentile, max_percentile,
                differences_half_range);

            // Turns the 1-based index within the band back into a position relative to the roi, by
            // adding the band's start offset, clamped at the roi top.
            yPos2D.X += Math.Max(0.0, best_focus_median_y_pos - (y_pos_half_range + differences_half_range));

            return yPos2D;


        }

        /// <summary>
        /// Finds the best focused image around the given median Y position by summing the squared slopes
        /// of the vertical line profiles, then estimates the edge Y position on that image.
        /// </summary>
        public static HorizontalEdgePosAndFocusResult GetBestFocusImageAndYPosFromBestMedianYPos(List<LxImage> images, Box2D roi, double best_focus_median_y_pos,
           bool is_slope_positive, double min_percentile, double max_percentile,
           int polynomial_estimate_half_range, int y_pos_half_range, int differences_half_range)
        {
            // A null list yields null here, whereas GetBestFocusImageAndYPos throws on an empty
            // list.
            if (images == null)
            {
                return null;
            }

            if (roi == null)
            {
                roi = new Box2D(new Point2D(0, 0), images[0].ImageWidth, images[0].ImageHeight);
            }

            int rHS = 0;
            int rHR = 0;

            double[] zAxis = new double[images.Count()];

            double[] arrFocusScore = new double[images.Count];

            for (int k = 0; k < images.Count(); k++)
            {

                double xTotal = 0;

                zAxis[k] = images[k].ChannelInfo.CapturePosition.Focus;

                int i = (int)roi.Origin.X;
                int j = 0;
                while (i < (int)roi.Origin.X + (int)roi.XSize)
                {
                    // The band depends on neither the column nor the image, so every column of
                    // every image is scored over the same rows.
                    rHS = roi.Origin.Y + best_focus_median_y_pos - (y_pos_half_range + differences_half_range) < roi.Origin.Y ?
                        (int)roi.Origin.Y : (int)(roi.Origin.Y + best_focus_median_y_pos -
                        (y_pos_half_range + differences_half_range));
                    rHR = roi.Origin.Y + best_focus_median_y_pos - (y_pos_half_range + differences_half_range) < roi.Origin.Y ?
                        2 * (int)best_focus_median_y_pos + 1 : (y_pos_half_range * 2 + differences_half_range * 2) + 1;

                    Point2D linePos = new Point2D(i, rHS);

                    double[] yArr = images[k].GetVerticalLineProfile(linePos, rHR);

                    xTotal += PeakAndValley.GetSumOfSquaredSlopesByDifferences(yArr, differences_half_range);

                    i += 1;
                    j += 1;
                }
                // The array starts at zero, so += simply stores xTotal.
                arrFocusScore[k] += xTotal;
            }

            int bestFocusImgIndex = arrFocusScore.ToList().IndexOf(arrFocusScore.Max());

            // Only the sharpest image is searched again for the edge row.
            Point2D yPos2D = GetYPosUsingSlope(images[bestFocusImgIndex], roi, best_focus_median_y_pos,
                is_slope_positive, min_percentile, max_percentile,
                polynomial_estimate_half_range, y_pos_half_range, differences_half_range);

            // Here the focus position is the captured one of the chosen image, not an interpolated
            // peak, and the score is the Y of the slope point returned by GetYPosUsingSlope.
            return new HorizontalEdgePosAndFocusResult((int)yPos2D.X, bestFocusImgIndex,
                zAxis[bestFocusImgIndex], yPos2D.Y);

        }
    }
}
