// Stand-in for Emgu.CV Mat and the array interfaces, handing the work to OpenCvSharp4; written from this repo's callers.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.Util;

namespace Emgu.CV
{
    public interface IInputArray { }

    public interface IOutputArray : IInputArray { }

    public interface IInputOutputArray : IOutputArray { }

    /// <summary>An OpenCV matrix, kept as an OpenCvSharp Mat.</summary>
    public class Mat : DisposableObject, IInputOutputArray
    {
        // Keeps alive whatever owns the pixels this header points at (a parent Mat or an Image's pinned array).
        private readonly object _owner;

        internal OpenCvSharp.Mat Native { get; }

        internal Mat(OpenCvSharp.Mat native, object owner = null)
        {
            Native = native;
            _owner = owner;
        }

        public Mat() : this(new OpenCvSharp.Mat()) { }

        public Mat(int rows, int cols, DepthType type, int channels)
            : this(new OpenCvSharp.Mat(rows, cols, MakeType(type, channels))) { }

        public Mat(Size size, DepthType type, int channels) : this(size.Height, size.Width, type, channels) { }

        /// <summary>A header over the region <paramref name="roi"/> of <paramref name="mat"/>; the pixels are shared.</summary>
        public Mat(Mat mat, Rectangle roi)
            : this(new OpenCvSharp.Mat(mat.Native, new OpenCvSharp.Rect(roi.X, roi.Y, roi.Width, roi.Height)), mat) { }

        internal static OpenCvSharp.MatType MakeType(DepthType depth, int channels) => (int)depth + ((channels - 1) << 3);

        public int Rows => Native.Rows;
        public int Cols => Native.Cols;
        public int Width => Native.Cols;
        public int Height => Native.Rows;
        public Size Size => new Size(Native.Cols, Native.Rows);
        public DepthType Depth => (DepthType)Native.Depth();
        public int NumberOfChannels => Native.Channels();
        public bool IsEmpty => Native.Empty();

        public Mat Clone() => new Mat(Native.Clone());

        public void ConvertTo(IOutputArray m, DepthType rtype, double alpha = 1, double beta = 0)
        {
            Native.ConvertTo(Arr.Out(m), (int)rtype, alpha, beta);
        }

        /// <summary>Copies the array into the pixels, row by row. The array must hold at least Rows*Cols*channels values.</summary>
        public void SetTo<T>(T[] data) where T : unmanaged => CopyPixels(data, toMat: true);

        /// <summary>Copies the pixels into the array, row by row. The array must hold at least Rows*Cols*channels values.</summary>
        public void CopyTo<T>(T[] data) where T : unmanaged => CopyPixels(data, toMat: false);

        private unsafe void CopyPixels<T>(T[] data, bool toMat) where T : unmanaged
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            long rowBytes = (long)Native.Cols * Native.ElemSize();
            if ((long)data.Length * sizeof(T) < rowBytes * Native.Rows)
                throw new ArgumentException("The array is smaller than the Mat's pixel data.", nameof(data));
            long step = Native.Step();
            int rows = Native.Rows;
            byte* mat = (byte*)Native.Data.ToPointer();
            fixed (T* arr = data)
            {
                byte* a = (byte*)arr;
                for (int r = 0; r < rows; r++)
                {
                    if (toMat) Buffer.MemoryCopy(a + r * rowBytes, mat + r * step, rowBytes, rowBytes);
                    else Buffer.MemoryCopy(mat + r * step, a + r * rowBytes, rowBytes, rowBytes);
                }
            }
        }

        /// <summary>A copy of the pixels as an Image; the depth is converted (saturating, no scaling) and colour reduced to grey when they differ.</summary>
        public Image<TColor, TDepth> ToImage<TColor, TDepth>(bool tryShareData = false)
            where TColor : struct, IColor
            where TDepth : new()
        {
            var image = new Image<TColor, TDepth>(Cols, Rows);
            OpenCvSharp.Mat src = Native;
            OpenCvSharp.Mat colour = null;
            int channels = new TColor().Dimension;
            if (channels != NumberOfChannels)
            {
                colour = new OpenCvSharp.Mat();
                OpenCvSharp.ColorConversionCodes code;
                if (channels == 1) code = NumberOfChannels == 4 ? OpenCvSharp.ColorConversionCodes.BGRA2GRAY : OpenCvSharp.ColorConversionCodes.BGR2GRAY;
                else throw new NotSupportedException("Only grey images are converted to.");
                OpenCvSharp.Cv2.CvtColor(src, colour, code);
                src = colour;
            }
            using (OpenCvSharp.Mat dst = image.Header())
                src.ConvertTo(dst, (int)Image<TColor, TDepth>.DepthOf());
            colour?.Dispose();
            return image;
        }

        public static Mat Zeros(int rows, int cols, DepthType type, int channels) =>
            new Mat(OpenCvSharp.Mat.ZerosMat(rows, cols, MakeType(type, channels)));

        /// <summary>As in OpenCV, only the first channel is set to one.</summary>
        public static Mat Ones(int rows, int cols, DepthType type, int channels) =>
            new Mat(OpenCvSharp.Mat.OnesMat(rows, cols, MakeType(type, channels)));

        // Scalar arithmetic as OpenCV's matrix expressions do it for one-channel matrices: a scaled or shifted copy of the same type.
        public static Mat operator /(Mat mat, double scale) => Scaled(mat, 1.0 / scale, 0);
        public static Mat operator *(double scale, Mat mat) => Scaled(mat, scale, 0);
        public static Mat operator +(Mat mat, double value) => Scaled(mat, 1, value);

        private static Mat Scaled(Mat mat, double alpha, double beta)
        {
            var result = new OpenCvSharp.Mat();
            mat.Native.ConvertTo(result, -1, alpha, beta);
            return new Mat(result);
        }

        protected override void DisposeObject() => Native.Dispose();
    }

    /// <summary>Spatial moments of a contour or image.</summary>
    public class Moments
    {
        public double M00 { get; }
        public double M10 { get; }
        public double M01 { get; }

        internal Moments(OpenCvSharp.Moments m)
        {
            M00 = m.M00; M10 = m.M10; M01 = m.M01;
        }
    }

    /// <summary>Bitmap to Mat conversion (Emgu.CV.Bitmap's extension).</summary>
    public static class BitmapExtension
    {
        /// <summary>24-bit bitmaps give 3-channel BGR Mats; every other format is read as 32-bit BGRA (4 channels).</summary>
        public static Mat ToMat(this Bitmap bitmap)
        {
            var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            bool bgr = bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb;
            var format = bgr ? System.Drawing.Imaging.PixelFormat.Format24bppRgb : System.Drawing.Imaging.PixelFormat.Format32bppArgb;
            var data = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, format);
            try
            {
                using (var view = OpenCvSharp.Mat.FromPixelData(bitmap.Height, bitmap.Width, bgr ? OpenCvSharp.MatType.CV_8UC3 : OpenCvSharp.MatType.CV_8UC4, data.Scan0, data.Stride))
                    return new Mat(view.Clone());
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }
    }

    /// <summary>Turns the interface arguments of CvInvoke into OpenCvSharp arrays.</summary>
    internal static class Arr
    {
        internal static OpenCvSharp.Mat M(IInputArray a)
        {
            if (a is Mat m) return m.Native;
            throw new NotSupportedException((a == null ? "null" : a.GetType().Name) + " is not an image array here.");
        }

        internal static OpenCvSharp.InputArray In(IInputArray a) => M(a);
        internal static OpenCvSharp.InputArray InOrNull(IInputArray a) => a == null ? null : M(a);
        internal static OpenCvSharp.OutputArray Out(IOutputArray a) => M(a);
        internal static OpenCvSharp.InputOutputArray InOut(IInputOutputArray a) => M(a);

        internal static OpenCvSharp.Point[] Points(IInputArray a)
        {
            if (a is Util.VectorOfPoint v) return v.ToCvPoints();
            throw new NotSupportedException((a == null ? "null" : a.GetType().Name) + " is not a point vector here.");
        }

        internal static OpenCvSharp.Point P(Point p) => new OpenCvSharp.Point(p.X, p.Y);
        internal static OpenCvSharp.Size S(Size s) => new OpenCvSharp.Size(s.Width, s.Height);
    }
}
