using System;

namespace BranoTro.Common
{
    /// <summary>
    /// A mutable 2D point (positions in mm or pixels); null stands for "not set".
    /// </summary>
    [System.Serializable]
    public class Point2D
    {
        public Point2D() { }
        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }
        public Point2D(Point2D point)
        {
            X = point.X;
            Y = point.Y;
        }
        public double X { get; set; }
        public double Y { get; set; }
        public Point2D Copy() { return new Point2D(X, Y); }
        /// <summary>
        /// The larger of the per-axis distances to another point.
        /// </summary>
        public double MaxAxisDistance(Point2D point)
        {
            return Math.Max(Math.Abs(X - point.X), Math.Abs(Y - point.Y));
        }
        public override string ToString()
        {
            return String.Format("({0}, {1})", X, Y);
        }
        public static string ToLogString(Point2D point)
        {
            if (point == null) return "(null)";
            return String.Format("({0:F3}, {1:F3})", point.X, point.Y);
        }
    }
}
