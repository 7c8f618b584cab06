/*
 * Divides a total flow rate and total volume between a top and a bottom stream according to a
 * split-line setting, using a cubic weighting curve.
 */
using BranoTro.Common.DataModel;
using System;

namespace BrineTo.DataModel
{
    public class SplitLine
    {
        public static bool SplitLineToFlowRateAndVolume(double splitline, 
            double total_flowrate, double total_volume,
            out double top_flowrate, out double bottom_flowrate,
            out double top_volume, out double bottom_volume)
        {
            bool rlt = true;

            // Maps the split line onto a coordinate, so -50..50 covers 0..1. Values outside that
            // range are not clamped.
            double pr_x_sq = splitline / 100.0 + 0.5;

            double fr_upper_norm = (2.0 / 3.0) * (1 - 3 * Math.Pow(pr_x_sq, 2.0) + 2 * Math.Pow(pr_x_sq, 3.0));
            double fr_bottom_norm = (2.0 / 3.0) * (3 * Math.Pow(pr_x_sq, 2.0) - 2 * Math.Pow(pr_x_sq, 3.0));

            top_flowrate = total_flowrate * fr_upper_norm / (fr_bottom_norm + fr_upper_norm);
            bottom_flowrate = total_flowrate * fr_bottom_norm / (fr_bottom_norm + fr_upper_norm);


            top_volume = total_volume * fr_upper_norm / (fr_bottom_norm + fr_upper_norm);
            bottom_volume = total_volume * fr_bottom_norm / (fr_bottom_norm + fr_upper_norm);

            return rlt;
        }
    }
}
