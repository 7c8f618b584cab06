/*
 * Stores the limits for optics alignment: ranges for the X and Y centre of the BF target, in
 * pixels by the display labels, plus split width and field-of-view values in mm. TestType is
 * fixed. FormatLimitForDisplay prints the two ranges followed by the two single values.
 */
using Newtonsoft.Json;
using System;
using System.Text;
using SolmetoCal.DataModel.Results;

namespace SolmetoCal.DataModel.Limits
{
    public class OpticsAlignmentTestLimits : TestLimitBase, ISolmetoCalLimit
    {
        public SolmetoCalTestType TestType => SolmetoCalTestType.OpticsAlignment;

        public double SplitWidth {  get; set; }

        public double XFOV {  get; set; }

        public BoundLimitDoubleSided<double> BFTargetXCenter { get; set; }

        public BoundLimitDoubleSided<double> BFTargetYCenter { get; set; }

        public OpticsAlignmentTestLimits(double splitWidth, double xFOV, BoundLimitDoubleSided<double> XCenter, BoundLimitDoubleSided<double> YCenter)
        {
            SplitWidth = splitWidth;
            XFOV = xFOV;
            BFTargetXCenter = XCenter;
            BFTargetYCenter = YCenter;
        }

        public string FormatLimitForDisplay()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"BF Target X Center Range (px): [{BFTargetXCenter.LowerLimit}, {BFTargetXCenter.UpperLimit}]");
            sb.AppendLine($"BF Target Y Center Range (px): [{BFTargetYCenter.LowerLimit}, {BFTargetYCenter.UpperLimit}]");
            // F4 fixes four decimals: 1.5 shows as "1.5000" and 0.12345 as "0.1235".
            sb.AppendLine("Split Width (mm): " + SplitWidth.ToString("F4"));
            sb.AppendLine("X FOV (mm): " + XFOV.ToString("F4"));
            // Join over one StringBuilder returns its text with a trailing newline.
            return string.Join(Environment.NewLine, sb);
        }
    }
}
