/*
 * Finds peaks, valleys, half-maximum widths and steepest slopes in sampled curves held as parallel
 * x and y arrays. Several public methods accept a null x and then use sample indices 0..n-1 as x.
 * Index-based steps, such as the prominence test and the difference slopes, work on positions in y
 * either way. FindPeakOrValley takes the global extreme and can refine it with a quadratic fit,
 * keeping the fit only when IsFitPosNextToPeakPos accepts its position. The slope finders compute
 * a slope at each sample inside a value band and then pick the largest or smallest one.
 */
using BranoTro.Common;
using System;
using System.Collections.Generic;
using System.Linq;
namespace BranoTro.SignalProcessing
{
    public class PeakAndValley
    {

        public static List<Point2D> FindPeaks(double[] x, double[] y)
        {
            if (y == null)
            {
                return null;
            }
            if (x == null)
            {
                x = new double[y.Length];
                for (int i = 0; i < y.Length; i++)
                {
                    x[i] = i;
                }
            }
            List<Point2D> peaks = new List<Point2D>();
            // Only strict local maxima of interior samples count, so plateaus and the first and
            // last samples never qualify: y = [1, 3, 3, 1] yields no peak.
            for (int i = 1; i < y.Length - 1; i++)
            {
                if ((y[i - 1] < y[i]) && (y[i + 1] < y[i]))
                {
                    peaks.Add(new BranoTro.Common.Point2D(x[i], y[i]));
                }
            }
            return peaks;
        }
        public static bool IsPeakProminent(BranoTro.Common.Point2D peak, double[] y, double prominence)
        {
            if ((y == null) || (peak == null))
            {
                return false;
            }
            // peak.X is cast to an index into y, so it must hold a sample index, as FindPeaks
            // gives when x is null; a peak on either edge sample is rejected.
            if ((peak.X <= 0) || (peak.X >= y.Length - 1))
            {
                return false;
            }
            // Each side extends to the nearest sample higher than the peak, or to the array end.
            // Example: with y = [0, 3, 1, 5, 2] and peak (1, 3), left is 0 and right is 3, so the
            // parts are [0] and [3, 1]; the higher minimum is 1, and the peak passes when 3 - 1
            // exceeds prominence.
            int left_loc = FindLeftIntersectLoc((int)peak.X, y);
            int right_loc = FindRightIntersectLoc((int)peak.X, y);
            double[] left_curve, right_curve;
            left_curve = new double[(int)peak.X - left_loc];
            right_curve = new double[right_loc - (int)peak.X];
            Array.Copy(y, left_loc, left_curve, 0, (int)peak.X - left_loc);
            Array.Copy(y, (int)peak.X, right_curve, 0, right_loc - (int)peak.X);
            // Using the higher of the two side minima means the peak must rise above both
            // surrounding valleys by more than prominence; an exact tie fails.
            double max_valley = Math.Max(left_curve.Min(), right_curve.Min());
            if (peak.Y - max_valley > prominence)
            {
                return true;
            }
            return false;
        }
        public static BranoTro.Common.Point2D FindPeakOrValley(double[] x, double[] y, bool find_peak, int polynomial_estimate_range)
        {
            if (y == null)
            {
                return null;
            }
            if (x == null)
            {
                x = new double[y.Length];
                for (int i = 0; i < y.Length; i++)
                {
                    x[i] = i;
                }
            }
            int xpeak = 0;
            double ypeak = double.MinValue;
            // Strict comparisons keep the first index when several samples share the extreme
            // value.
            if (find_peak)
            {
                ypeak = double.MinValue;
                for (int p = 0; p < y.Length; p++)
                {
                    if (y[p] > ypeak)
                    {
                        ypeak = y[p];
                        xpeak = p;
                    }
                }
            }
            else
            {
                ypeak = double.MaxValue;
                for (int p = 0; p < y.Length; p++)
                {
                    if (y[p] < ypeak)
                    {
                        ypeak = y[p];
                        xpeak = p;
                    }
                }
            }
            // A range of zero or less skips fitting and returns the raw extreme sample with its x
            // value.
            if (polynomial_estimate_range <= 0)
            {
                Point2D rough_peak = new Point2D(xpeak, ypeak);
                rough_peak.X = x[xpeak];
                return rough_peak;
            }
            // The fit window is clipped at the array ends, so a peak at index 0 with range 2 fits
            // only indices 0 to 2.
            int lbound = Math.Max(0, xpeak - polynomial_estimate_range);
            int rbound = Math.Min(y.Length - 1, xpeak + polynomial_estimate_range);
            // With a range of 2 and a peak at index 10, bounds are 8 and 12 and fit_range is 5, so
            // indices 8 to 12 are fitted, rbound included.
            int fit_range = rbound - lbound + 1;
            double[] xsfit = new double[fit_range];
            double[] ysfit = new double[fit_range];
            for (int i = 0; i < fit_range; i++)
            {
                ysfit[i] = y[i + lbound];
                xsfit[i] = x[i + lbound];
            }
            var peak = BranoTro.Common.CurveFitting.FitQuadraticAndGetXValOfMax(xsfit, ysfit);
            // A fit whose x falls outside the neighbouring samples is discarded, and the raw
            // sample, including its y, is returned instead.
            if (!IsFitPosNextToPeakPos(x, xpeak, peak.X))
            {
                //Use roughly found peak value
                peak.X = x[xpeak];
                peak.Y = y[xpeak];
            }
            return peak;
        }
        public static bool IsFitPosNextToPeakPos(double[] x, int peak_pos, double fit_pos)
        {
            bool valid = true;
            // For an interior peak, the fitted x must lie between the x values of the samples on
            // either side.
            if (peak_pos > 0 && peak_pos < x.Length - 1)
            {
                if (fit_pos < x[peak_pos - 1] || fit_pos > x[peak_pos + 1])
                {
                    valid = false;
                    return valid;
                }
            }
            //Fitted peak pos is out of range
            if (fit_pos < x[0] || fit_pos > x[x.Length - 1])
            {
                valid = false;
            }
            else if (peak_pos == 0 && fit_pos > x[1])
            {
                // At the edges only the inner neighbour bounds the fit: with x = [0, 1, 2, 3] and
                // peak_pos 0, a fit at 1.5 lies past x[1] and is rejected.
                valid = false;
            }
            else if (peak_pos == x.Length - 1 && fit_pos < x[x.Length - 2])
            {
                valid = false;
            }
            return valid;
        }

        public static double FindFullWidthHalfMaximumOfPeak(double[] x, double[] y, int ypeak_index)
        {
            // The width is measured in x units between the interpolated crossings; a null y gives
            // NaN.
            BranoTro.Common.Range range = FindFullWidthHalfMaximumRangeOfPeak(x, y, ypeak_index);
            if (range == null)
            {
                return double.NaN;
            }
            return range.End - range.Start;
        }
        public static BranoTro.Common.Range FindFullWidthHalfMaximumRangeOfPeak(double[] x, double[] y, int ypeak_index)
        {
            if (y == null)
            {
                return null;
            }
            if (x == null)
            {
                x = new double[y.Length];
                for (int i = 0; i < y.Length; i++)
                {
                    x[i] = i;
                }
            }
            // Half is taken from zero, not from the curve minimum, so on a curve with a raised
            // baseline the scans may never reach it.
            double half = y[ypeak_index] / 2;
            bool find = false, find2 = false;
            int left = 0, right = y.Length - 1;
            // Each scan starts at the peak itself and stops at the first sample at or below half.
            // A side that never reaches half keeps the array end as its bound, without
            // interpolation.
            for (int p = ypeak_index; p >= 0; p--)
            {
                if (y[p] <= half)
                {
                    left = p;
                    find = true;
                    break;
                }
            }
            for (int p = ypeak_index; p < y.Length; p++)
            {
                if (y[p] <= half)
                {
                    right = p;
                    find2 = true;
                    break;
                }
            }
            double left_start = x[left];
            double right_end = x[right];
            if (find)
            {
                // The crossing is interpolated between the found sample and its neighbour toward
                // the peak. Example: with y = [0, 2, 4, 2, 0], x null and peak index 2, half is 2,
                // the scans stop at 1 and 3, interpolation gives 1 and 3, and the width is 2.
                left_start = Statistics.FindXByLinearInterpolation(x[left], x[left + 1], y[left], y[left + 1], half);
            }
            if (find2)
            {
                right_end = Statistics.FindXByLinearInterpolation(x[right - 1], x[right], y[right - 1], y[right], half);
            }
            return new BranoTro.Common.Range(left_start, right_end);
        }
        public static Point2D FindMaxSlopeAndPosByFitting(double[] x, double[] y,
            bool find_positive_slope,
            int polynomial_estimate_half_range,
            int order)
        {
            if (y == null)
            {
                return null;
            }
            if (x == null)
            {
                x = new double[y.Length];
                for (int i = 0; i < y.Length; i++)
                {
                    x[i] = i;
                }
            }
            if(x.Length!=y.Length)
            {
                return null;
            }
            // The window holds 2h - 1 samples centred on one point, so it must fit within the
            // curve; with h = 3, five samples are needed.
            if (polynomial_estimate_half_range < 1 || polynomial_estimate_half_range * 2 - 1 > x.Length)
            {
                return null;
            }
            var max = y.Max();
            var min = y.Min();
            // Only samples whose y lies strictly between 25% and 75% of the way from min to max
            // get a slope, which leaves flat baselines and plateaus out.
            var base_10_percent_max = min + (max - min) * 0.25;
            var base_90_percent_max = min + (max - min) * 0.75;
            var y_range = new double[polynomial_estimate_half_range * 2 - 1];
            var x_range = new double[polynomial_estimate_half_range * 2 - 1];
            var slope = new double[y.Length];
            // Centres start at h - 1 so that each window begins at or after index 0; with h = 3
            // and 10 samples, i runs from 2 to 5.
            for (int i = polynomial_estimate_half_range - 1; i < x.Length- polynomial_estimate_half_range - 1; i++)
            {
                if (base_10_percent_max < y[i] && y[i] < base_90_percent_max)
                {
                    Array.Copy(y, i - (polynomial_estimate_half_range - 1), y_range, 0, polynomial_estimate_half_range * 2 - 1);
                    Array.Copy(x, i - (polynomial_estimate_half_range - 1), x_range, 0, polynomial_estimate_half_range * 2 - 1);
                    var slope_i =
                        BranoTro.Common.CurveFitting.FitQuadraticAndGetFirstDerivativeAtGivenX(x_range, y_range, x[i], order);
                    slope[i] = slope_i;
                }
            }
            // Samples outside the band or the loop keep slope 0 and still take part in the search.
            // If no slope beats 0 in the wanted direction, the result is 0 at the first such
            // sample, and IndexOf returns the first position of the extreme.
            var slope_max = new Point2D();
            if (find_positive_slope)
            {
                slope_max.Y = slope.Max();
                slope_max.X = x[slope.ToList().IndexOf(slope.Max())];
            }
            else
            {
                slope_max.Y = slope.Min();
                slope_max.X = x[slope.ToList().IndexOf(slope.Min())];
            }
            return slope_max;
        }
        public static Point2D FindMaxSlopeAndPosByDifferences(double[] x, double[] y,
            bool find_positive_slope,
            double min_percentile,
            double max_percentile,
            int difference_half_range
            )
        {
            if (y == null)
            {
                return null;
            }
            if (x == null)
            {
                x = new double[y.Length];
                for (int i = 0; i < y.Length; i++)
                {
                    x[i] = i;
                }
            }
            if (x.Length != y.Length)
            {
                return null;
            }
            if (difference_half_range < 1 || difference_half_range * 2 - 1 > x.Length)
            {
                return null;
            }
            var max = y.Max();
            var min = y.Min();
            // min_percentile and max_percentile are fractions of the value range: with min 0 and
            // max 10, the values 0.1 and 0.9 give a band from 1 to 9, with both ends excluded.
            var min_y = min + (max - min) * min_percentile;
            var max_y = min + (max - min) * max_percentile;
            var slope = new double[y.Length];
            // Centres start at h so that the offsets -h to +h stay inside y; slopes are per sample
            // index and ignore the spacing of x.
            for (int i = difference_half_range; i < y.Length - difference_half_range - 1; i++)
            {
                if (min_y < y[i] && y[i] < max_y)
                {
                    slope[i] = CalculateSlopeByDifferences(y, i, difference_half_range);
                }
            }
            // As in the fitting variant, zero slopes of skipped samples join the search, and the
            // first matching index wins.
            var slope_max = new Point2D();
            if (find_positive_slope)
            {
                slope_max.Y = slope.Max();
                slope_max.X = x[slope.ToList().IndexOf(slope.Max())];
            }
            else
            {
                slope_max.Y = slope.Min();
                slope_max.X = x[slope.ToList().IndexOf(slope.Min())];
            }
            return slope_max;
        }
        public static double GetSumOfSquaredSlopesByDifferences(double[] y,
            int difference_half_range
            )
        {
            if (y == null)
            {
                return double.NaN;
            }
            if (difference_half_range < 1 || difference_half_range * 2 - 1 > y.Length)
            {
                return double.NaN;
            }
            double sum = 0;
            // Every centre in the same range as the difference slope finder is used, with no value
            // band, so the sum grows with both steepness and curve length.
            for (int i = difference_half_range; i < y.Length - difference_half_range - 1; i++)
            {
                var slope_i=CalculateSlopeByDifferences(y, i, difference_half_range);
                sum +=Math.Pow(slope_i,2);
            }
            return sum;
        }
        private static double CalculateSlopeByDifferences(double[] y, int x ,int difference_half_range)
        {
            // Pairs symmetric around x are differenced from the outermost inward, and the sum is
            // divided by the weight h + (h - 1) + ... + 1. For h = 2 on y[i] = i, this gives (4 /
            // 2 + 2 / 2) / 3 = 1, one unit per sample.
            double sum = 0;
            int lbound = x - difference_half_range;
            int rbound = x + difference_half_range;
            double weight = 0;
            for (int i = 0; i < difference_half_range; i++)
            {
                sum += (y[rbound-i]-y[lbound+i]) / 2;
                weight += difference_half_range - i;
            }
            return sum/weight;
        }
        private static int FindLeftIntersectLoc(int x, double[] y)
        {
            if (y == null)
            {
                return 0;
            }
            // Walks left from the peak and returns the first index whose value exceeds the peak's,
            // or 0 once the walk reaches index 0.
            int oripos = x;
            for (; x != 0; x--)
            {
                if (y[x] > y[oripos])
                {
                    return x;
                }
            }
            return 0;
        }
        private static int FindRightIntersectLoc(int x, double[] y)
        {
            if (y == null)
            {
                return y.Length - 1;
            }
            // Walks right and returns the first higher sample, or the last index once the walk
            // reaches the end.
            int oripos = x;
            for (; x != y.Length - 1; x++)
            {
                if (y[x] > y[oripos])
                {
                    return x;
                }
            }
            return y.Length - 1;
        }
    }
}
