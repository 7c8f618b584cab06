using System;

namespace BranoTro.Common
{
    /// <summary>
    /// A mutable 3D point (stage positions in mm); null stands for "not set".
    /// </summary>
    [System.Serializable]
    public class Point3D
    {
        public Point3D() { }
        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
        public Point3D(Point3D point)
        {
            X = point.X;
            Y = point.Y;
            Z = point.Z;
        }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Point3D Copy() { return new Point3D(X, Y, Z); }
        /// <summary>
        /// The larger of the per-axis distances to another point (how far the slowest axis has to move).
        /// </summary>
        public double MaxAxisDistance(Point3D point)
        {
            return Math.Max(Math.Abs(X - point.X), Math.Max(Math.Abs(Y - point.Y), Math.Abs(Z - point.Z)));
        }
        public override string ToString()
        {
            return String.Format("({0}, {1}, {2})", X, Y, Z);
        }
        public static string ToLogString(Point3D point)
        {
            if (point == null) return "(null)";
            return String.Format("({0:F3}, {1:F3}, {2:F3})", point.X, point.Y, point.Z);
        }
    }
}
