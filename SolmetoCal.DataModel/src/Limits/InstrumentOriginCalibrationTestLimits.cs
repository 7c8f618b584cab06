/*
 * Holds the pass limits for the instrument origin calibration test, built either by Json.NET
 * through the attributed constructor or directly by code. Stage tolerances come in two forms: a
 * two-sided bound per axis, whose setter is private, and a relative tolerance per axis. Focus and
 * fluoro target center bounds stay publicly settable. Only the relative tolerances, focus and
 * target centers appear in the display text.
 */
using SolmetoCal.DataModel.Results;

using Newtonsoft.Json;

namespace SolmetoCal.DataModel.Limits
{
    public class InstrumentOriginCalibrationTestLimits : TestLimitBase, ISolmetoCalLimit
    {
        [JsonProperty]
        public SolmetoCalTestType TestType => SolmetoCalTestType.InstrumentOriginCalibration;

        /// <summary>
        /// The attribute lets Json.NET write this property despite the private setter, while other
        /// code can set it only through the constructor.
        /// </summary>
        [JsonProperty]
        public BoundLimitDoubleSided<double> xStageTol { get; private set; }
        [JsonProperty]
        public BoundLimitDoubleSided<double> yStageTol { get; private set; }
        [JsonProperty]
        public BoundLimitDoubleSided<double> zStageTol { get; private set; }
        [JsonProperty]
        public BoundLimitDoubleSided<double> FocusLimit { get; set; }

        [JsonProperty]
        public BoundLimitDoubleSided<double> FluoroTargetXCenter { get; set; }

        [JsonProperty]
        public BoundLimitDoubleSided<double> FluoroTargetYCenter { get; set; }

        [JsonProperty]
        public double xStageRelTol { get; private set; }
        [JsonProperty]
        public double yStageRelTol { get; private set; }
        [JsonProperty]
        public double zStageRelTol { get; private set; }

        [JsonConstructor]
        public InstrumentOriginCalibrationTestLimits(BoundLimitDoubleSided<double> xT, BoundLimitDoubleSided<double> yT, BoundLimitDoubleSided<double> zT,
                                                     BoundLimitDoubleSided<double> focusLimit,
                                                     BoundLimitDoubleSided<double> xCenter, BoundLimitDoubleSided<double> yCenter, 
                                                     double xRelTol, double yRelTol, double zRelTol)
        {
            this.xStageRelTol = xRelTol;
            this.yStageRelTol = yRelTol;
            this.zStageRelTol = zRelTol;
            this.xStageTol = xT;
            this.yStageTol = yT;
            this.zStageTol = zT;

            FocusLimit = focusLimit;
            FluoroTargetXCenter = xCenter;
            FluoroTargetYCenter = yCenter;
        }

        public string FormatLimitForDisplay()
        {
            // The per-axis stage bounds are not printed; the "Max Deviation" lines show the
            // relative tolerances, and each bound shows as "[lower, upper]".
            return $@"Origin X Stage Max Deviation: {this.xStageRelTol}
" +
$@"Origin Y Stage Max Deviation: {this.yStageRelTol}
" +
$@"Origin Z Stage Max Deviation: {this.zStageRelTol}
" +
$@"Focus: [{FocusLimit.LowerLimit}, {FocusLimit.UpperLimit}]
" +
$@"Fluoro Target X Center: [{FluoroTargetXCenter.LowerLimit}, {FluoroTargetXCenter.UpperLimit}]
" +
$@"Fluoro Target Y Center: [{FluoroTargetYCenter.LowerLimit}, {FluoroTargetYCenter.UpperLimit}]
";
        }
    }
}
