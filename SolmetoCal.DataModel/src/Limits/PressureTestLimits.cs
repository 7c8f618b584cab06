/*
 * Stores the limits for the pressure loss test: a target pressure range, a minimum off pressure, a
 * loss tolerance percentage and a ramp-down time in seconds. TestType is fixed. Constructor
 * arguments come in the order off limit, ramp-down, percentage, target range, which differs from
 * the property order, so callers must match it.
 */
using Newtonsoft.Json;
using System;
using System.Text;
using SolmetoCal.DataModel.Results;

namespace SolmetoCal.DataModel.Limits
{
    public class PressureTestLimits : TestLimitBase, ISolmetoCalLimit
    {
        public SolmetoCalTestType TestType => SolmetoCalTestType.PressureLossTest;

        public int PressureRampDownLimit { get; set; }

        public double PressureTolerancePercentage { get; set; }

        public double PressureOffLimit { get; set; }

        public BoundLimitDoubleSided<double> TargetPressure { get; set; }

        public PressureTestLimits(double offlimit, int rampDown, double percentage, BoundLimitDoubleSided<double> targetPressure)
        {
            PressureOffLimit = offlimit;
            PressureRampDownLimit = rampDown;
            PressureTolerancePercentage = percentage;
            TargetPressure = targetPressure;
        }

        public string FormatLimitForDisplay()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Target Pressure Range (kPa): [{TargetPressure.LowerLimit}, {TargetPressure.UpperLimit}]");
            sb.AppendLine($"Min Off Pressure: {PressureOffLimit}");
            // The embedded \n plus AppendLine's own newline leave an empty line after this one.
            sb.AppendLine($"Pressure Loss Tolerance: {PressureTolerancePercentage}%\n");
            sb.AppendLine($"Pressure Ramp Down Time (secs): {PressureRampDownLimit}");
            // Join over the single StringBuilder yields its text.
            return string.Join(Environment.NewLine, sb);
        }
    }
}
