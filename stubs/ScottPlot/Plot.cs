// Stand-in for ScottPlot 4's Plot: title, axis labels, legend, palette, scatter series, tooltip, axis limits,
// pixel mapping and rendering into a System.Drawing bitmap (the calls SolmetoCal.UI LineChart makes).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using ScottPlot.Plottable;

namespace ScottPlot
{
    public class Legend
    {
        public bool IsVisible { get; set; } = true;
        public Alignment Location { get; set; } = Alignment.LowerRight;
        public Orientation Orientation { get; set; } = Orientation.Vertical;
        public float FontSize { get; set; } = 12;
    }

    public class Axis
    {
        public string Label { get; set; } = string.Empty;
        public string TickFormat { get; private set; } = "g4";

        public void TickLabelFormat(string format)
        {
            TickFormat = string.IsNullOrEmpty(format) ? "g4" : format;
        }
    }

    public class Plot
    {
        private const int TickCount = 5;
        private readonly List<IPlottable> _plottables = new List<IPlottable>();
        private readonly Legend _legend = new Legend();
        private string _title = string.Empty;
        private double _xMin = -10, _xMax = 10, _yMin = -10, _yMax = 10;
        private RectangleF _dataArea = new RectangleF(60, 30, 400, 300);

        public Axis XAxis { get; } = new Axis();
        public Axis YAxis { get; } = new Axis();
        /// <summary>
        /// This default palette holds only five colours, so the sixth scatter series added without
        /// a colour takes the first colour again. ScottPlot 4's default palette (Category10) has
        /// ten.
        /// </summary>
        public Palette Palette { get; set; } = Palette.FromHtmlColors(new[] { "#1f77b4", "#ff7f0e", "#2ca02c", "#d62728", "#9467bd" });

        public void Title(string label) => _title = label ?? string.Empty;
        public void XLabel(string label) => XAxis.Label = label ?? string.Empty;
        public void YLabel(string label) => YAxis.Label = label ?? string.Empty;

        /// <summary>
        /// Location here is not nullable and is always assigned, so Legend(false) or Legend(true)
        /// moves the legend back to LowerRight. ScottPlot 4 takes a nullable location and keeps the
        /// current one when none is given.
        /// </summary>
        public Legend Legend(bool enable = true, Alignment location = Alignment.LowerRight)
        {
            _legend.IsVisible = enable;
            _legend.Location = location;
            return _legend;
        }

        public ScatterPlot AddScatter(double[] xs, double[] ys, Color? color = null, float lineWidth = 1,
            float markerSize = 5, MarkerShape markerShape = MarkerShape.filledCircle, string label = null)
        {
            var scatter = new ScatterPlot(xs, ys)
            {
                Color = color ?? Palette.GetColor(_plottables.OfType<ScatterPlot>().Count()),
                LineWidth = lineWidth,
                MarkerSize = markerSize,
                MarkerShape = markerShape,
                Label = label,
            };
            _plottables.Add(scatter);
            return scatter;
        }

        /// <summary>
        /// Any IPlottable can be stored here, but Render draws only ScatterPlot and Tooltip
        /// objects, so other plottables are kept and never drawn. In ScottPlot 4 each added
        /// plottable draws itself.
        /// </summary>
        public void Add(IPlottable plottable) => _plottables.Add(plottable);
        public void Remove(IPlottable plottable) => _plottables.Remove(plottable);
        public IPlottable[] GetPlottables() => _plottables.ToArray();
        public void Clear() => _plottables.Clear();

        /// <summary>
        /// Fits the axes to every finite point of the visible scatter series, leaving the given
        /// fraction of the span as a margin on each axis.
        /// </summary>
        public void AxisAuto(double horizontalMargin = .05, double verticalMargin = .1)
        {
            var points = _plottables.OfType<ScatterPlot>().Where(s => s.IsVisible)
                .SelectMany(s => s.Xs.Zip(s.Ys, (x, y) => (x, y)))
                .Where(p => !double.IsNaN(p.x) && !double.IsNaN(p.y) && !double.IsInfinity(p.x) && !double.IsInfinity(p.y))
                .ToList();
            if (points.Count == 0) return;
            Fit(points.Min(p => p.x), points.Max(p => p.x), horizontalMargin, out _xMin, out _xMax);
            Fit(points.Min(p => p.y), points.Max(p => p.y), verticalMargin, out _yMin, out _yMax);
        }

        private static void Fit(double min, double max, double margin, out double low, out double high)
        {
            double span = max - min;
            if (span <= 0) span = Math.Abs(min) > 0 ? Math.Abs(min) : 1;
            low = min - span * margin;
            high = max + span * margin;
            if (low == high) { low -= 1; high += 1; }
        }

        /// <summary>Pixel position (in the last rendered image) of a point in axis units.</summary>
        public (float X, float Y) GetPixel(double x, double y)
        {
            float px = _dataArea.Left + (float)((x - _xMin) / (_xMax - _xMin) * _dataArea.Width);
            float py = _dataArea.Bottom - (float)((y - _yMin) / (_yMax - _yMin) * _dataArea.Height);
            return (px, py);
        }

        public Bitmap Render(int width, int height, bool lowQuality = false)
        {
            return Render(new Bitmap(Math.Max(width, 1), Math.Max(height, 1)), lowQuality);
        }

        /// <summary>Draws the plot over the whole of the given bitmap and returns it.</summary>
        public Bitmap Render(Bitmap bmp, bool lowQuality = false, double scaleFactor = 1.0)
        {
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericSansSerif, (float)(10 * scaleFactor)))
            using (var titleFont = new Font(FontFamily.GenericSansSerif, (float)(13 * scaleFactor), FontStyle.Bold))
            {
                g.SmoothingMode = lowQuality ? SmoothingMode.None : SmoothingMode.AntiAlias;
                g.Clear(Color.White);
                // These margins are fixed whatever the tick and axis labels measure, so long tick
                // labels can run past the left edge. ScottPlot 4 sizes its layout to the measured
                // labels.
                float left = 60, right = 20, top = string.IsNullOrEmpty(_title) ? 15 : 35, bottom = 50;
                _dataArea = new RectangleF(left, top, Math.Max(bmp.Width - left - right, 1), Math.Max(bmp.Height - top - bottom, 1));

                DrawAxes(g, font, titleFont);
                using (var clip = new Region(_dataArea))
                {
                    g.Clip = clip;
                    foreach (var scatter in _plottables.OfType<ScatterPlot>().Where(s => s.IsVisible))
                        DrawScatter(g, scatter);
                    g.ResetClip();
                }
                foreach (var tip in _plottables.OfType<Tooltip>().Where(t => t.IsVisible && !string.IsNullOrEmpty(t.Label)))
                {
                    var (px, py) = GetPixel(tip.X, tip.Y);
                    var size = g.MeasureString(tip.Label, font);
                    var box = new RectangleF(px + 8, py - size.Height - 8, size.Width + 4, size.Height + 2);
                    g.FillRectangle(Brushes.LightYellow, box);
                    g.DrawRectangle(Pens.Gray, box.X, box.Y, box.Width, box.Height);
                    g.DrawString(tip.Label, font, Brushes.Black, box.X + 2, box.Y + 1);
                }
                if (_legend.IsVisible) DrawLegend(g, font);
            }
            return bmp;
        }

        private void DrawAxes(Graphics g, Font font, Font titleFont)
        {
            g.DrawRectangle(Pens.Black, _dataArea.X, _dataArea.Y, _dataArea.Width, _dataArea.Height);
            var centre = new StringFormat { Alignment = StringAlignment.Center };
            // Ticks are always six values that split the current limits evenly, e.g. -10, -6, -2,
            // 2, 6, 10, rather than the rounded tick spacing ScottPlot 4 picks.
            for (int i = 0; i <= TickCount; i++)
            {
                double x = _xMin + (_xMax - _xMin) * i / TickCount;
                double y = _yMin + (_yMax - _yMin) * i / TickCount;
                var (px, _) = GetPixel(x, _yMin);
                var (_, py) = GetPixel(_xMin, y);
                g.DrawLine(Pens.Gainsboro, px, _dataArea.Top, px, _dataArea.Bottom);
                g.DrawLine(Pens.Gainsboro, _dataArea.Left, py, _dataArea.Right, py);
                g.DrawString(x.ToString(XAxis.TickFormat), font, Brushes.Black, px, _dataArea.Bottom + 3, centre);
                string yText = y.ToString(YAxis.TickFormat);
                var ySize = g.MeasureString(yText, font);
                g.DrawString(yText, font, Brushes.Black, _dataArea.Left - ySize.Width - 3, py - ySize.Height / 2);
            }
            if (!string.IsNullOrEmpty(_title))
                g.DrawString(_title, titleFont, Brushes.Black, _dataArea.Left + _dataArea.Width / 2, 5, centre);
            if (!string.IsNullOrEmpty(XAxis.Label))
                g.DrawString(XAxis.Label, font, Brushes.Black, _dataArea.Left + _dataArea.Width / 2, _dataArea.Bottom + 25, centre);
            if (!string.IsNullOrEmpty(YAxis.Label))
            {
                var state = g.Save();
                g.TranslateTransform(5, _dataArea.Top + _dataArea.Height / 2);
                g.RotateTransform(-90);
                g.DrawString(YAxis.Label, font, Brushes.Black, 0, 0, centre);
                g.Restore(state);
            }
        }

        private void DrawScatter(Graphics g, ScatterPlot scatter)
        {
            using (var pen = new Pen(scatter.Color, Math.Max(scatter.LineWidth, 0.1f)))
            using (var brush = new SolidBrush(scatter.Color))
            {
                PointF? previous = null;
                for (int i = 0; i < scatter.Xs.Length; i++)
                {
                    double x = scatter.Xs[i], y = scatter.Ys[i];
                    if (double.IsNaN(x) || double.IsNaN(y))
                    {
                        if (scatter.OnNaN == ScatterPlot.NanBehavior.Throw)
                            throw new InvalidOperationException("Data contains NaN");
                        if (scatter.OnNaN == ScatterPlot.NanBehavior.Gap) previous = null;
                        continue;
                    }
                    var (px, py) = GetPixel(x, y);
                    var point = new PointF(px, py);
                    if (previous.HasValue && scatter.LineWidth > 0) g.DrawLine(pen, previous.Value, point);
                    DrawMarker(g, pen, brush, scatter.MarkerShape, point, scatter.MarkerSize);
                    previous = point;
                }
            }
        }

        private static void DrawMarker(Graphics g, Pen pen, Brush brush, MarkerShape shape, PointF p, float size)
        {
            if (shape == MarkerShape.none || size <= 0) return;
            float r = size / 2;
            var box = new RectangleF(p.X - r, p.Y - r, size, size);
            var diamond = new[] { new PointF(p.X, p.Y - r), new PointF(p.X + r, p.Y), new PointF(p.X, p.Y + r), new PointF(p.X - r, p.Y) };
            var up = new[] { new PointF(p.X, p.Y - r), new PointF(p.X + r, p.Y + r), new PointF(p.X - r, p.Y + r) };
            var down = new[] { new PointF(p.X, p.Y + r), new PointF(p.X + r, p.Y - r), new PointF(p.X - r, p.Y - r) };
            switch (shape)
            {
                case MarkerShape.filledSquare: g.FillRectangle(brush, box); break;
                case MarkerShape.openCircle: g.DrawEllipse(pen, box); break;
                case MarkerShape.openSquare: g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height); break;
                case MarkerShape.filledDiamond: g.FillPolygon(brush, diamond); break;
                case MarkerShape.openDiamond: g.DrawPolygon(pen, diamond); break;
                case MarkerShape.filledTriangleUp: g.FillPolygon(brush, up); break;
                case MarkerShape.filledTriangleDown: g.FillPolygon(brush, down); break;
                case MarkerShape.triUp: g.DrawPolygon(pen, up); break;
                case MarkerShape.triDown: g.DrawPolygon(pen, down); break;
                case MarkerShape.asterisk:
                case MarkerShape.cross:
                case MarkerShape.hashTag:
                    g.DrawLine(pen, p.X - r, p.Y, p.X + r, p.Y);
                    g.DrawLine(pen, p.X, p.Y - r, p.X, p.Y + r);
                    if (shape == MarkerShape.asterisk) goto case MarkerShape.eks;
                    break;
                case MarkerShape.eks:
                    g.DrawLine(pen, p.X - r, p.Y - r, p.X + r, p.Y + r);
                    g.DrawLine(pen, p.X - r, p.Y + r, p.X + r, p.Y - r);
                    break;
                case MarkerShape.verticalBar: g.DrawLine(pen, p.X, p.Y - r, p.X, p.Y + r); break;
                default: g.FillEllipse(brush, box); break;
            }
        }

        private void DrawLegend(Graphics g, Font baseFont)
        {
            var series = _plottables.OfType<ScatterPlot>().Where(s => s.IsVisible && !string.IsNullOrEmpty(s.Label)).ToList();
            if (series.Count == 0) return;
            using (var font = new Font(baseFont.FontFamily, _legend.FontSize))
            {
                const float swatch = 14, gap = 6;
                var sizes = series.Select(s => g.MeasureString(s.Label, font)).ToList();
                float rowHeight = sizes.Max(s => s.Height);
                float width, height;
                if (_legend.Orientation == Orientation.Horizontal)
                {
                    width = sizes.Sum(s => swatch + gap + s.Width + gap) + gap;
                    height = rowHeight + 2 * gap;
                }
                else
                {
                    width = sizes.Max(s => s.Width) + swatch + 3 * gap;
                    height = rowHeight * series.Count + 2 * gap;
                }
                bool leftSide = _legend.Location == Alignment.UpperLeft || _legend.Location == Alignment.LowerLeft;
                bool upper = _legend.Location == Alignment.UpperLeft || _legend.Location == Alignment.UpperRight;
                float x0 = leftSide ? _dataArea.Left + 5 : _dataArea.Right - width - 5;
                float y0 = upper ? _dataArea.Top + 5 : _dataArea.Bottom - height - 5;
                g.FillRectangle(Brushes.White, x0, y0, width, height);
                g.DrawRectangle(Pens.Black, x0, y0, width, height);
                float x = x0 + gap, y = y0 + gap;
                for (int i = 0; i < series.Count; i++)
                {
                    using (var brush = new SolidBrush(series[i].Color))
                        g.FillRectangle(brush, x, y + (rowHeight - swatch / 2) / 2, swatch, swatch / 2);
                    g.DrawString(series[i].Label, font, Brushes.Black, x + swatch + gap, y);
                    if (_legend.Orientation == Orientation.Horizontal) x += swatch + gap + sizes[i].Width + gap;
                    else y += rowHeight;
                }
            }
        }
    }
}
