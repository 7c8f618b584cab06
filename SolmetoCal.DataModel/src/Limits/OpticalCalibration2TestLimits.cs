/*
 * Stores the limits for the second optical calibration: a focus range and ranges for the X and Y
 * centre of the fluoro target. All three are plain settable properties filled by the constructor,
 * and TestType is fixed. FormatLimitForDisplay prints each range as "[lower, upper]" on its own
 * line, reading LowerLimit and UpperLimit from each, so none of the three may be null when it is
 * called.
 */
using Newtonsoft.Json;
using System;
using System.Text;
using SolmetoCal.DataModel.Results;

namespace SolmetoCal.DataModel.Limits
{
    public class OpticalCalibration2TestLimits : TestLimitBase, ISolmetoCalLimit
    {
        public SolmetoCalTestType TestType => SolmetoCalTestType.OpticalCalibration2;

        public BoundLimitDoubleSided<double> FocusLimit { get; set; }

        public BoundLimitDoubleSided<double> FluoroTargetXCenter { get; set; }

        public BoundLimitDoubleSided<double> FluoroTargetYCenter { get; set; }


      

        public OpticalCalibration2TestLimits(BoundLimitDoubleSided<double> focusLimit, BoundLimitDoubleSided<double> XCenter, BoundLimitDoubleSided<double> YCenter)
        {
            FocusLimit = focusLimit;
            FluoroTargetXCenter = XCenter;
            FluoroTargetYCenter = YCenter;
        }

        public string FormatLimitForDisplay()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Focus Range (mm): [{FocusLimit.LowerLimit}, {FocusLimit.UpperLimit}]");
            sb.AppendLine($"Fluoro Target X Center: [{FluoroTargetXCenter.LowerLimit}, {FluoroTargetXCenter.UpperLimit}]");
            sb.AppendLine($"Fluoro Target Y Center: [{FluoroTargetYCenter.LowerLimit}, {FluoroTargetYCenter.UpperLimit}]");
            // Join over the single StringBuilder returns its text with a trailing newline.
            return string.Join(Environment.NewLine, sb);
        }
    }
}
