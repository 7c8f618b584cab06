// Stand-in for ScottPlot 4's Alignment, Orientation and MarkerShape enums (members used by SolmetoCal.UI LineChart and
// the ScottPlotMarkerShape numbers of BranoTro.Common LineChartMarkerShape).
namespace ScottPlot
{
    public enum Alignment
    {
        UpperLeft,
        UpperRight,
        LowerLeft,
        LowerRight,
    }

    public enum Orientation
    {
        Vertical,
        Horizontal,
    }

    public enum MarkerShape
    {
        none = 0,
        filledCircle = 1,
        filledSquare = 2,
        openCircle = 3,
        openSquare = 4,
        filledDiamond = 5,
        openDiamond = 6,
        asterisk = 7,
        hashTag = 8,
        cross = 9,
        eks = 10,
        verticalBar = 11,
        triUp = 12,
        triDown = 13,
        filledTriangleUp = 14,
        filledTriangleDown = 15,
    }
}
