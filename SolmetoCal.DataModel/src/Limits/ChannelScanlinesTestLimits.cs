/*
 * Limit set for the channel scanlines test type; it holds no values, so its display text is empty.
 */
using SolmetoCal.DataModel.Results;

namespace SolmetoCal.DataModel.Limits
{
    class ChannelScanlinesTestLimits : TestLimitBase, ISolmetoCalLimit
    {
        public SolmetoCalTestType TestType => SolmetoCalTestType.ChannelScanlines;

        public string FormatLimitForDisplay()
        {
            return string.Empty;
        }
    }
}
