/*
 * Holds the pass limits for the core module calibration fiducials test: a two-sided XZ bound plus
 * three single maximums for transform error, tilt and scan line deviation.
 */
using SolmetoCal.DataModel.Results;

namespace SolmetoCal.DataModel.Limits
{
    public class CoreOrthogonalityTestLimits : TestLimitBase, ISolmetoCalLimit
    {
        public SolmetoCalTestType TestType => SolmetoCalTestType.CoreModuleCalibrationFiducials;

        /// <summary>
        /// Max difference between lower limit with 0 starting point and upper limit
        /// (ie max difference between 0+- limits)
        /// </summary>
        public BoundLimitDoubleSided<double> XZLimit { get; set; }

        public double MaxTransformError { get; set; }

        public double MaxTilt { get; set; }

        public double MaxScanLineDeviation { get; set; }

        public CoreOrthogonalityTestLimits(BoundLimitDoubleSided<double> xZLimit, double maxTransformError, double maxTilt, double maxScanLineDeviation)
        {
            XZLimit = xZLimit;
            MaxScanLineDeviation = maxScanLineDeviation;
            MaxTilt = maxTilt;
            MaxTransformError = maxTransformError;
        }

        public string FormatLimitForDisplay()
        {
            // XZLimit is read through its LowerLimit and UpperLimit, so a null XZLimit makes this
            // throw; the other three values print as plain numbers, one per line, each followed by
            // a newline.
            return $@"XZLimit: [{XZLimit.LowerLimit}, {XZLimit.UpperLimit}]
" +
$@"MaxTransformError: {MaxTransformError}
" +
$@"MaxTilt: {MaxTilt}
" +
$@"MaxScanLineDeviation: {MaxScanLineDeviation}
";
        }
    }
}
