/*
 * Title and axis labels for an object that can be drawn as a chart.
 */
namespace SolmetoCal.DataModel.Charts
{
    public interface IHaveChart
    {
        string ChartTitle { get; set; }
        string XLabel { get; set; }
        string YLabel { get; set; }
    }
}
