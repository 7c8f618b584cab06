// Stand-in for Emgu.CV vectors (Emgu.CV.Util) and Emgu.Util, handing the work to OpenCvSharp4; written from this repo's callers.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Emgu.Util
{
    /// <summary>Base of the objects that hold native or pinned memory.</summary>
    public abstract class DisposableObject : IDisposable
    {
        public void Dispose()
        {
            DisposeObject();
            GC.SuppressFinalize(this);
        }

        /// <summary>Releases the memory; may run more than once.</summary>
        protected abstract void DisposeObject();

        ~DisposableObject()
        {
            DisposeObject();
        }
    }
}

namespace Emgu.CV.Util
{
    /// <summary>A contour: a list of points.</summary>
    public class VectorOfPoint : IInputOutputArray
    {
        private readonly Point[] _points;

        internal VectorOfPoint(Point[] points)
        {
            _points = points;
        }

        public int Size => _points.Length;

        public Point this[int index] => _points[index];

        public Point[] ToArray() => (Point[])_points.Clone();

        internal OpenCvSharp.Point[] ToCvPoints() => Array.ConvertAll(_points, p => new OpenCvSharp.Point(p.X, p.Y));
    }

    /// <summary>A list of contours, as FindContours fills it.</summary>
    public class VectorOfVectorOfPoint : IInputOutputArray
    {
        private VectorOfPoint[] _contours = new VectorOfPoint[0];

        public int Size => _contours.Length;

        public VectorOfPoint this[int index] => _contours[index];

        internal void Fill(OpenCvSharp.Point[][] contours)
        {
            _contours = Array.ConvertAll(contours, c => new VectorOfPoint(Array.ConvertAll(c, p => new Point(p.X, p.Y))));
        }
    }

    /// <summary>A list of Mats (the planes that Merge joins).</summary>
    public class VectorOfMat : IInputArray
    {
        private readonly List<Mat> _mats = new List<Mat>();

        public void Push(Mat value) => _mats.Add(value);

        internal OpenCvSharp.Mat[] ToCvMats() => _mats.ConvertAll(m => m.Native).ToArray();
    }
}
