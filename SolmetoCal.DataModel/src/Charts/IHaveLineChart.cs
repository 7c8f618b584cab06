/*
 * Adds line chart data to a chart's title and axis labels.
 */
using BranoTro.Common.DataModel;
using System.Collections.Generic;

namespace SolmetoCal.DataModel.Charts
{
    public interface IHaveLineChart : IHaveChart
    {
        IEnumerable<LineChartData> GetLineChartData();
    }
}
