/*
 * Wraps a ScottPlot WPF chart as a line chart whose title, axis labels, legend, axis scaling and
 * data are set through dependency properties, with each property callback making its plot change
 * on the control's dispatcher. Assigning ChartData rebuilds the plot: Clear empties both the plot
 * and the series map, then each data item appends one point to the scatter series named by its
 * Series value, creating that series the first time the name appears. The _series map is shared by
 * the rebuild, the mouse-move tooltip lookup and Clear. Chart_OnLoaded must run before Render or
 * the hover tooltip, since it creates the tooltip and sets the legend, palette and tick formats.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BranoTro.Common.DataModel;
using BranoTro.Common.Extensions;
using ScottPlot;
using ScottPlot.Plottable;

namespace SolmetoCal.UI.Views.Charts
{
    public partial class LineChart : IDisposable
    {
        /// <summary>
        /// Created in Chart_OnLoaded and reused. It is on the plot only while the mouse is near a
        /// point, and it is null until the control has loaded.
        /// </summary>
        private Tooltip _toolTip;
        /// <summary>
        /// One scatter series per LineChartData.Series name, so UpdateChart can group items and the
        /// mouse-move handler can search every plotted point; Clear empties it.
        /// </summary>
        private readonly Dictionary<string, ScatterPlot> _series = new Dictionary<string, ScatterPlot>();

        public LineChart()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
        }

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(LineChart),
                new PropertyMetadata("Title", OnTitleChanged));

        private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var lineChart = d as LineChart;
            var newValue = (string)e.NewValue;
            // Runs on the control's UI thread. No Refresh follows, so the new title shows at the
            // chart's next redraw.
            lineChart?.Dispatcher.Invoke(new Action(() => { lineChart.Chart.Plot.Title(newValue); }));
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public static readonly DependencyProperty YLabelProperty =
            DependencyProperty.Register(nameof(YLabel), typeof(string), typeof(LineChart),
                new PropertyMetadata("Y Axis", OnYLabelChanged));

        private static void OnYLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var lineChart = d as LineChart;
            var newValue = (string)e.NewValue;
            lineChart?.Dispatcher.Invoke(new Action(() => { lineChart.Chart.Plot.YLabel(newValue); }));
        }

        public string YLabel
        {
            get => (string)GetValue(YLabelProperty);
            set => SetValue(YLabelProperty, value);
        }

        public static readonly DependencyProperty XLabelProperty =
            DependencyProperty.Register(nameof(XLabel), typeof(string), typeof(LineChart),
                new PropertyMetadata("X Axis", OnXLabelChanged));

        private static void OnXLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var lineChart = d as LineChart;
            var newValue = (string)e.NewValue;
            lineChart?.Dispatcher.Invoke(new Action(() => { lineChart.Chart.Plot.XLabel(newValue); }));
        }

        public string XLabel
        {
            get => (string)GetValue(XLabelProperty);
            set => SetValue(XLabelProperty, value);
        }

        public static readonly DependencyProperty ShowLegendProperty =
            DependencyProperty.Register(nameof(ShowLegend), typeof(bool), typeof(LineChart),
                new PropertyMetadata(true, OnShowLegendChanged));

        private static void OnShowLegendChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var lineChart = d as LineChart;
            var newValue = (bool)e.NewValue;
            lineChart?.Dispatcher.Invoke(new Action(() =>
            {
                // Uses the same lower-left placement as Chart_OnLoaded, and redraws at once,
                // unlike the label callbacks.
                lineChart.Chart.Plot.Legend(newValue, Alignment.LowerLeft);
                lineChart.Chart.Refresh();
            }));
        }

        public bool ShowLegend
        {
            get => (bool)GetValue(ShowLegendProperty);
            set => SetValue(ShowLegendProperty, value);
        }

        public static readonly DependencyProperty AutoAxisProperty =
            DependencyProperty.Register(nameof(AutoAxis), typeof(bool), typeof(LineChart),
                new PropertyMetadata(true, OnAutoAxisChanged));

        private static void OnAutoAxisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var lineChart = d as LineChart;
            var autoAxis = (bool)e.NewValue;

            lineChart?.Dispatcher.Invoke(new Action(() =>
            {
                // Only switching AutoAxis on rescales to fit the data; switching it off keeps the
                // current limits, and nothing is refreshed here.
                if (autoAxis)
                {
                    lineChart.Chart.Plot.AxisAuto();
                }
            }));
        }

        public bool AutoAxis
        {
            get => (bool)GetValue(AutoAxisProperty);
            set => SetValue(AutoAxisProperty, value);
        }

        public static readonly DependencyProperty ChartDataProperty =
            DependencyProperty.Register(nameof(ChartData), typeof(ObservableCollection<LineChartData>),
                typeof(LineChart),
                new PropertyMetadata(new ObservableCollection<LineChartData>(), OnChartDataChanged));

        public ObservableCollection<LineChartData> ChartData
        {
            get => (ObservableCollection<LineChartData>)GetValue(ChartDataProperty);
            set => SetValue(ChartDataProperty, value);
        }

        /// <summary>
        /// WPF raises this only when a different collection is assigned; adding items to the
        /// current ObservableCollection does not redraw the chart.
        /// </summary>
        private static void OnChartDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var lineChart = d as LineChart;
            lineChart?.Dispatcher.Invoke(new Action(() => { lineChart.UpdateChart(lineChart.ChartData); }));
        }

        /// <summary>
        /// Rebuilds from scratch, one point per item in input order: items for series A, B, A give
        /// series A two points and B one. Null data leaves the plot empty.
        /// </summary>
        private void UpdateChart(ObservableCollection<LineChartData> data)
        {
            Clear();
            if (data == null)
            {
                return;
            }

            // Create new series
            foreach (var dataPoint in data)
            {
                // The first item of a name fixes the series style; MarkerShape, LineColor and
                // MarkerSize on later items with that name are not used.
                if (!_series.ContainsKey(dataPoint.Series))
                {
                    ScatterPlot newSeries;
                    // Without a marker shape the series gets filled circles and no explicit color,
                    // so ScottPlot picks its color from the plot palette set in Chart_OnLoaded.
                    if (dataPoint.MarkerShape == null)
                    {
                        newSeries = Chart.Plot.AddScatter(Array.Empty<double>(), Array.Empty<double>(),
                            markerShape: MarkerShape.filledCircle,
                            label: dataPoint.Series);
                    }
                    else
                    {
                        // Styled series take the item's own line color, a 1-pixel line, and its
                        // marker size and shape.
                        newSeries = Chart.Plot.AddScatter(Array.Empty<double>(), Array.Empty<double>(),
                            color: dataPoint.LineColor,
                            lineWidth: 1.0f,
                            markerSize: (float)dataPoint.MarkerSize,
                            markerShape: (MarkerShape)dataPoint.MarkerShape.GetScottPlotMarkerShape(),
                            label: dataPoint.Series);
                    }
                    // A point whose X or Y is NaN splits the line at that place, leaving a gap.
                    newSeries.OnNaN = ScatterPlot.NanBehavior.Gap;
                    _series.Add(dataPoint.Series, newSeries);
                }

                // Update existing series
                var series = _series[dataPoint.Series];
                // Copies the current arrays, appends one point and replaces the series data, so Xs
                // and Ys stay the same length, which the Zip in the mouse-move handler relies on.
                var xs = new List<double>(series.Xs) { dataPoint.X };
                var ys = new List<double>(series.Ys) { dataPoint.Y };
                series.Update(xs.ToArray(), ys.ToArray());
            }
            // One redraw after all items, not one per point.
            Chart.Refresh();
        }

        /// <summary>
        /// Sets the one-time plot styling and creates the tooltip object, which Render and the
        /// hover tooltip both need.
        /// </summary>
        private void Chart_OnLoaded(object sender, RoutedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                var legend = Chart.Plot.Legend(ShowLegend, Alignment.LowerLeft);
                legend.Orientation = ScottPlot.Orientation.Horizontal;
                legend.FontSize = 9;

                // Sixteen colors in four groups of three plus one of four; series created without
                // their own color take theirs from this palette.
                string[] customColorScheme = new string[]
                {
                // red
                "#922B21", "#C0392B", "#D98880",
                // purple
                "#6C3483", "#8E44AD", "#BB8FCE",
                // blue
                "#2874A6", "#3498DB", "#85C1E9",
                // green
                "#117A65", "#16A085", "#73C6B6",
                // orange
                "#7E5109", "#B9770E", "#F39C12", "#F8C471"
                };

                Chart.Plot.Palette = Palette.FromHtmlColors(customColorScheme);

                // Starts at the origin and is not added to the plot; the mouse-move handler adds
                // it when the cursor nears a point.
                _toolTip = new Tooltip { X = 0, Y = 0 };

                // Tick labels show one decimal place on both axes.
                Chart.Plot.XAxis.TickLabelFormat("f1");
                Chart.Plot.YAxis.TickLabelFormat("f1");

                Chart.Refresh();
            });
        }

        /// <summary>
        /// Requires Chart_OnLoaded to have run. Hides the tooltip so the image leaves it out, fits
        /// the axes with a 5% margin on each, and renders at full quality and scale 1 into the
        /// given bitmap. The axis change also stays on the on-screen chart.
        /// </summary>
        public Bitmap Render(Bitmap bitmap)
        {
            _toolTip.IsVisible = false;
            Chart.Plot.AxisAuto(0.05, 0.05);
            var renderedBitmap = Chart.Plot.Render(bitmap, lowQuality: false, scaleFactor: 1.0);
            _toolTip.IsVisible = true;
            return renderedBitmap;
        }

        public void Clear()
        {
            // This also removes the tooltip, so the next mouse move finds it missing and adds it
            // again.
            Chart.Plot.Clear();
            _series.Clear();
        }

        private void Chart_OnMouseMove(object sender, MouseEventArgs e)
        {
            // With no series there is nothing to hover, and the tooltip is left as it is.
            if (!_series.Any())
            {
                return;
            }

            var (xPixel, yPixel) = Chart.GetMousePixel();
            var points = new List<(string Series, double X, double Y)>();
            foreach (var kvp in _series)
            {
                var seriesName = kvp.Key;
                // Flattens every series into (name, x, y) tuples so one search covers all lines.
                points.AddRange(kvp.Value.Xs.Zip(kvp.Value.Ys, (x, y) => (seriesName, x, y)).ToList());
            }
            // Decides whether a hit adds the tooltip or only moves it, and whether a miss must
            // remove it, so it is never added twice.
            var hasTooltip = Chart.Plot.GetPlottables().Contains(_toolTip);
            var tooltipAdded = false;
            if (TryGetPointNearestPointByPixels(xPixel, yPixel, points, out var point))
            {
                Dispatcher.Invoke(() =>
                {
                    _toolTip.X = point.X;
                    _toolTip.Y = point.Y;
                    // For example, a hit on series "Temp" at (1.5, 20.25) reads "Temp (1.50,
                    // 20.25)".
                    _toolTip.Label = $@"{point.Series} ({point.X:F2}, {point.Y:F2})";
                    if (!hasTooltip)
                    {
                        Chart.Plot.Add(_toolTip);
                    }
                    Chart.Refresh();
                });
                tooltipAdded = true;
            }
            // No point is close but the tooltip is still on the plot from an earlier hit, so it is
            // taken off.
            if (!tooltipAdded && hasTooltip)
            {
                Dispatcher.Invoke(() =>
                {
                    Chart.Plot.Remove(_toolTip);
                    Chart.Refresh();
                });
            }
        }

        /// <summary>
        /// Finds the point nearest the cursor in screen pixels by converting each data point with
        /// GetPixel, accepting only those within withinRange pixels.
        /// </summary>
        private bool TryGetPointNearestPointByPixels(double x, double y, List<(string Series, double X, double Y)> points,
            out (string Series, double X, double Y) point, double withinRange = 30)
        {
            // Returns the plain Euclidean distance, not its square, so withinRange is a 30-pixel
            // radius. With the cursor at (100,100) and a point at (118,124): sqrt(18² + 24²) =
            // sqrt(900) = 30, which is accepted.
            double PointDistanceSquared(double x1, double y1) => Math.Sqrt((x1 - x) * (x1 - x) + (y1 - y) * (y1 - y));

            var pointIndex = -1;
            point = ("", 0.0, 0.0);
            var distanceSquared = double.PositiveInfinity;
            for (var i = 0; i < points.Count; i++)
            {
                // NaN points are gaps in the line and have no pixel position, so they are skipped.
                if (double.IsNaN(points[i].X) || double.IsNaN(points[i].Y))
                {
                    continue;
                }
                var (pointPxX, pointPxY) = Chart.Plot.GetPixel(points[i].X, points[i].Y);
                var newDistanceSquared = PointDistanceSquared(pointPxX, pointPxY);
                // Strict less-than keeps the earlier point on a tie.
                if (newDistanceSquared <= withinRange && newDistanceSquared < distanceSquared)
                {
                    pointIndex = i;
                    distanceSquared = newDistanceSquared;
                }
            }

            // -1 means nothing lay within range; point then stays ("", 0, 0) and the caller
            // removes the tooltip.
            if (pointIndex == -1)
            {
                return false;
            }

            point = points[pointIndex];
            return true;
        }
    }
}
