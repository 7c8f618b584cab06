/*
 * Sums curve values over an inclusive range as a plain sum with no spacing factor. The first
 * overload selects samples by their index, and the second selects points by their X value.
 */
namespace BranoTro.SignalProcessing
{
    using System;
    public class CurveMetrics
    {
        public static double GetCurveArea(double[] curve, BranoTro.Common.Range range)
        {
            double sum = 0;
            for (int pos = 0; pos < curve.Length; pos++)
            {
                // Both range ends are included, so a range from 1 to 3 adds curve[1] + curve[2] +
                // curve[3].
                if (pos >= range.Start && pos <= range.End)
                {
                    sum += curve[pos];
                }
            }
            return sum;
        }
        public static double GetCurveArea(BranoTro.Common.Point2D[] curve, BranoTro.Common.Range range)
        {
            double sum = 0;
            for (int p = 0; p < curve.Length; p++)
            {
                // Points are kept by X value, not by position, so unordered or repeated X values
                // are still counted each time they fall inside the range.
                if ((curve[p].X >= range.Start) && (curve[p].X <= range.End))
                {
                    sum += curve[p].Y;
                }
            }
            return sum;
        }
    }
}
