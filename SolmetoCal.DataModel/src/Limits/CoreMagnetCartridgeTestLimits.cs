/*
 * Holds the pass limits for the core magnet cartridge test as two start/end ranges, cartridge
 * offset and top-bottom magnet gap, set by the constructor and rendered as text for display.
 */
using SolmetoCal.DataModel.Results;

namespace SolmetoCal.DataModel.Limits
{
    public class CoreMagnetCartridgeTestLimits : TestLimitBase, ISolmetoCalLimit
    {
        public SolmetoCalTestType TestType => SolmetoCalTestType.CoreMagnetCartridgeTest;


        public double CartridgeOffsetRangeStart { get; set; }
        public double CartridgeOffsetRangeEnd { get; set; }

        public double TopBottomMagnetGapRangeStart { get; set; }
        public double TopBottomMagnetGapRangeEnd { get; set; }

        /// <summary>
        /// Parameters go in the order cartridge start, cartridge end, gap start, gap end, and each
        /// value is stored as given, with no ordering between a start and its end enforced.
        /// </summary>
        public CoreMagnetCartridgeTestLimits(double cartridgestart, double cartridgeend, double topstart, double topend)
        {
            CartridgeOffsetRangeStart = cartridgestart;
            CartridgeOffsetRangeEnd = cartridgeend;

            TopBottomMagnetGapRangeStart = topstart;
            TopBottomMagnetGapRangeEnd = topend;

        }

        public string FormatLimitForDisplay()
        {
            return $@"CartridgeOffsetRange: [{CartridgeOffsetRangeStart}, {CartridgeOffsetRangeEnd}]
" +
$@"TopBottomMagnetGapRange: [{TopBottomMagnetGapRangeStart}, {TopBottomMagnetGapRangeEnd}]
";
        }
    }
}
