/*
 * Picks the dialog that shows a result's chart: a result that is both IHaveChart and
 * IHaveLineChart gets "LineChartDialog", and any other result gets null.
 */
using SolmetoCal.DataModel.Charts;
using SolmetoCal.DataModel.Results;

namespace SolmetoCal.UI.Helpers
{
    public static class ChartDialogHelper
    {
        public static string GetChartDialogName(ISolmetoCalResult result)
        {
            switch (result)
            {
                case IHaveChart _ when result is IHaveLineChart:
                    return "LineChartDialog";
                default: return null;
            }
        }
    }
}
