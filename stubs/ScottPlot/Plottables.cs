// Stand-in for ScottPlot 4's ScottPlot.Plottable types used by SolmetoCal.UI LineChart: ScatterPlot and Tooltip.
using System;
using System.Drawing;

namespace ScottPlot.Plottable
{
    /// <summary>
    /// This interface has only IsVisible, so Plot draws only the types it checks for. In ScottPlot
    /// 4, every IPlottable renders itself.
    /// </summary>
    public interface IPlottable
    {
        bool IsVisible { get; set; }
    }

    public class ScatterPlot : IPlottable
    {
        public enum NanBehavior
        {
            Throw,
            Ignore,
            Gap,
        }

        public double[] Xs { get; private set; }
        public double[] Ys { get; private set; }
        public Color Color { get; set; }
        public float LineWidth { get; set; } = 1;
        public float MarkerSize { get; set; } = 5;
        public MarkerShape MarkerShape { get; set; } = MarkerShape.filledCircle;
        public string Label { get; set; }
        public NanBehavior OnNaN { get; set; } = NanBehavior.Throw;
        public bool IsVisible { get; set; } = true;

        public ScatterPlot(double[] xs, double[] ys)
        {
            Update(xs, ys);
        }

        public void Update(double[] xs, double[] ys)
        {
            if (xs == null || ys == null) throw new ArgumentNullException(xs == null ? nameof(xs) : nameof(ys));
            if (xs.Length != ys.Length) throw new ArgumentException("xs and ys must have the same length");
            Xs = xs;
            Ys = ys;
        }
    }

    public class Tooltip : IPlottable
    {
        public double X { get; set; }
        public double Y { get; set; }
        public string Label { get; set; }
        public bool IsVisible { get; set; } = true;
    }
}
