/*
 * Holds the pass limits for core module calibration: one maximum for the top-to-bottom magnet Z
 * difference and two start/end ranges, one for bottom magnet offset and one for top-bottom magnet
 * gap. All five values are set through the constructor and rendered as text for display.
 */
using SolmetoCal.DataModel.Results;

namespace SolmetoCal.DataModel.Limits
{
    public class CoreCalibrationTestLimits : TestLimitBase, ISolmetoCalLimit
    {
        public SolmetoCalTestType TestType => SolmetoCalTestType.CoreModuleCalibration;

        public double MaxTopBottomMagnetZDifference { get; set; }

        public double BottomMagnetOffsetRangeStart { get; set; }
        public double BottomMagnetOffsetRangeEnd { get; set; }

        public double TopBottomMagnetGapRangeStart { get; set; }
        public double TopBottomMagnetGapRangeEnd { get; set; }

        public CoreCalibrationTestLimits(double topZdiff, double bottomstart, double bottomend, double gapstart, double gapend)
        {
            MaxTopBottomMagnetZDifference = topZdiff;

            BottomMagnetOffsetRangeStart = bottomstart;
            BottomMagnetOffsetRangeEnd = bottomend;

            TopBottomMagnetGapRangeStart = gapstart;
            TopBottomMagnetGapRangeEnd = gapend;

        }

        public string FormatLimitForDisplay()
        {
            // Each part ends with a newline inside its verbatim string, so the text has three
            // lines plus a trailing newline, e.g. gap limits 1 and 2 show as
            // "TopBottomMagnetGapRange: [1, 2]"; numbers use the current culture's formatting.
            return $@"MaxTopBottomMagnetZDifference: {MaxTopBottomMagnetZDifference}
" +
$@"BottomMagnetOffsetRange: [{BottomMagnetOffsetRangeStart}, {BottomMagnetOffsetRangeEnd}]
" +
$@"TopBottomMagnetGapRange: [{TopBottomMagnetGapRangeStart}, {TopBottomMagnetGapRangeEnd}]
";
        }
    }
}
