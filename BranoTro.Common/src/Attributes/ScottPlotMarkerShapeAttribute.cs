/*
 * Attribute holding an integer marker shape code that LineChartMarkerShape members pair with their
 * names.
 */
using System;

namespace BranoTro.Common.Attributes
{
    public class ScottPlotMarkerShapeAttribute : Attribute
    {
        public int PlotMarkerShape { get; }
        public ScottPlotMarkerShapeAttribute(int markerShape)
        {
            PlotMarkerShape = markerShape;
        }
    }
}
