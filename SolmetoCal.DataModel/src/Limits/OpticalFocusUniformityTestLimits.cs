/*
 * Stores the limits for the focus-uniformity check: a minimum image quality and two one-sided
 * limits on left-right MTF differences, each judged by BoundLimitSingleSided.Evaluate against its
 * own type. TestType is fixed. FormatLimitForDisplay prints only the Limit numbers of the two
 * one-sided limits, not their types, so the text does not show which side each bound applies to.
 */
using Newtonsoft.Json;
using System;
using System.Text;
using SolmetoCal.DataModel.Results;

namespace SolmetoCal.DataModel.Limits
{
    public class OpticalFocusUniformityTestLimits : TestLimitBase, ISolmetoCalLimit
    {
        public SolmetoCalTestType TestType => SolmetoCalTestType.OpticalFocusUniformity;

        public double MinImageQuality { get; set; }

        public BoundLimitSingleSided<double> LR_MaxMTFDiff { get; set; }

        public BoundLimitSingleSided<double> LR_MaxMTFFocusDiff { get; set; }

        public OpticalFocusUniformityTestLimits(double minImageQuality, BoundLimitSingleSided<double> lr_MaxMTFDiff, BoundLimitSingleSided<double> lr_MaxMTFFocusDiff)
        {
            MinImageQuality = minImageQuality;
            LR_MaxMTFDiff = lr_MaxMTFDiff;
            LR_MaxMTFFocusDiff = lr_MaxMTFFocusDiff;
        }

        public string FormatLimitForDisplay()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Max Left-right MTF Diff: {LR_MaxMTFDiff.Limit}");
            sb.AppendLine($"Max Left-right MTF Focus Position Diff: {LR_MaxMTFFocusDiff.Limit}");
            sb.AppendLine($"Min Image Quality: {MinImageQuality}");
            // One StringBuilder passed to Join yields its text unchanged.
            return string.Join(Environment.NewLine, sb);
        }
    }
}
