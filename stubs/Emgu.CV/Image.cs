// Stand-in for Emgu.CV Image<TColor,TDepth>, handing the work to OpenCvSharp4; written from this repo's callers.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.Util;

namespace Emgu.CV
{
    /// <summary>
    /// An image whose pixels live in the managed array Data[row, column, channel]. The array is pinned and
    /// the Mat views read and write it directly, so changes through Data and through Mat are the same pixels.
    /// </summary>
    public class Image<TColor, TDepth> : DisposableObject
        where TColor : struct, IColor
        where TDepth : new()
    {
        private readonly TDepth[,,] _data;
        private GCHandle _pin;
        private Rectangle? _roi;

        internal Image(int width, int height)
        {
            _data = new TDepth[height, width, new TColor().Dimension];
            _pin = GCHandle.Alloc(_data, GCHandleType.Pinned);
        }

        internal static DepthType DepthOf()
        {
            Type t = typeof(TDepth);
            if (t == typeof(byte)) return DepthType.Cv8U;
            if (t == typeof(ushort)) return DepthType.Cv16U;
            if (t == typeof(short)) return DepthType.Cv16S;
            if (t == typeof(float)) return DepthType.Cv32F;
            if (t == typeof(double)) return DepthType.Cv64F;
            throw new NotSupportedException("Image depth " + t.Name + " is not supported.");
        }

        /// <summary>A new OpenCvSharp header over the whole pinned array.</summary>
        internal OpenCvSharp.Mat Header()
        {
            int rows = _data.GetLength(0), cols = _data.GetLength(1), ch = _data.GetLength(2);
            long step = (long)cols * ch * Marshal.SizeOf(typeof(TDepth));
            return OpenCvSharp.Mat.FromPixelData(rows, cols, Mat.MakeType(DepthOf(), ch), _pin.AddrOfPinnedObject(), step);
        }

        private Rectangle Full => new Rectangle(0, 0, _data.GetLength(1), _data.GetLength(0));

        public TDepth[,,] Data => _data;

        /// <summary>Region the Mat and Copy work on; the whole image when unset. Set it to Rectangle.Empty to clear; a region is clipped to the image.</summary>
        public Rectangle ROI
        {
            get => _roi ?? Full;
            set => _roi = value.IsEmpty ? (Rectangle?)null : Rectangle.Intersect(value, Full);
        }

        public int Rows => ROI.Height;
        public int Cols => ROI.Width;

        /// <summary>A Mat over the ROI's pixels (shared, not copied).</summary>
        public Mat Mat
        {
            get
            {
                Rectangle r = ROI;
                using (OpenCvSharp.Mat whole = Header())
                    return new Mat(new OpenCvSharp.Mat(whole, new OpenCvSharp.Rect(r.X, r.Y, r.Width, r.Height)), this);
            }
        }

        /// <summary>A new image holding a copy of the ROI's pixels.</summary>
        public Image<TColor, TDepth> Copy()
        {
            Rectangle r = ROI;
            var copy = new Image<TColor, TDepth>(r.Width, r.Height);
            using (OpenCvSharp.Mat whole = Header())
            using (var region = new OpenCvSharp.Mat(whole, new OpenCvSharp.Rect(r.X, r.Y, r.Width, r.Height)))
            using (OpenCvSharp.Mat dst = copy.Header())
                region.CopyTo(dst);
            return copy;
        }

        protected override void DisposeObject()
        {
            if (_pin.IsAllocated) _pin.Free();
        }
    }
}
