// Stand-in for Emgu.CV structures (Emgu.CV.Structure), handing the work to OpenCvSharp4; written from this repo's callers.
using System.Drawing;
using Emgu.CV.CvEnum;

namespace Emgu.CV.Structure
{
    /// <summary>Colour type of an Image: how many channels a pixel has.</summary>
    public interface IColor
    {
        int Dimension { get; }
    }

    /// <summary>One-channel grey pixel.</summary>
    public struct Gray : IColor
    {
        public int Dimension => 1;
    }

    public struct MCvScalar
    {
        public double V0, V1, V2, V3;

        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0)
        {
            V0 = v0; V1 = v1; V2 = v2; V3 = v3;
        }

        internal OpenCvSharp.Scalar ToScalar() => new OpenCvSharp.Scalar(V0, V1, V2, V3);

        internal static MCvScalar From(OpenCvSharp.Scalar s) => new MCvScalar(s.Val0, s.Val1, s.Val2, s.Val3);
    }

    public struct MCvTermCriteria
    {
        public TermCritType Type;
        public int MaxIter;
        public double Epsilon;

        internal OpenCvSharp.TermCriteria ToTermCriteria() =>
            new OpenCvSharp.TermCriteria((OpenCvSharp.CriteriaTypes)(int)Type, MaxIter, Epsilon);
    }

    public struct LineSegment2D
    {
        public Point P1;
        public Point P2;

        public LineSegment2D(Point p1, Point p2)
        {
            P1 = p1; P2 = p2;
        }
    }

    public struct CircleF
    {
        public PointF Center;
        public float Radius;

        public CircleF(PointF center, float radius)
        {
            Center = center; Radius = radius;
        }
    }

    /// <summary>A detected key point: its centre and diameter in pixels.</summary>
    public struct MKeyPoint
    {
        public PointF Point;
        public float Size;
    }
}
