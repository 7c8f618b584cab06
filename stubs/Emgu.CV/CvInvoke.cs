// Stand-in for Emgu.CV CvInvoke (the OpenCV functions), handing the work to OpenCvSharp4; written from this repo's callers.
// Argument order and defaults follow Emgu's; enum values are OpenCV's, so they cast straight across.
using System;
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Cv2 = OpenCvSharp.Cv2;
using CvBorder = OpenCvSharp.BorderTypes;

namespace Emgu.CV
{
    /// <summary>
    /// Hands each Emgu-style OpenCV call to its OpenCvSharp counterpart. Arr unwraps the array
    /// arguments, enums are cast across by value, and results return as System.Drawing or Emgu
    /// structures. Every image argument must be a Mat and every point set a VectorOfPoint, or this
    /// stub throws NotSupportedException, whereas Emgu accepts any of its input array types. A null
    /// mask is passed on as no mask.
    /// </summary>
    public static class CvInvoke
    {
        // ---- arithmetic and statistics ----
        public static void Add(IInputArray src1, IInputArray src2, IOutputArray dst, IInputArray mask = null) =>
            Cv2.Add(Arr.In(src1), Arr.In(src2), Arr.Out(dst), Arr.InOrNull(mask));

        public static void Subtract(IInputArray src1, IInputArray src2, IOutputArray dst, IInputArray mask = null) =>
            Cv2.Subtract(Arr.In(src1), Arr.In(src2), Arr.Out(dst), Arr.InOrNull(mask));

        public static void Multiply(IInputArray src1, IInputArray src2, IOutputArray dst, double scale = 1) =>
            Cv2.Multiply(Arr.In(src1), Arr.In(src2), Arr.Out(dst), scale);

        public static void Max(IInputArray src1, IInputArray src2, IOutputArray dst) =>
            Cv2.Max(Arr.In(src1), Arr.In(src2), Arr.Out(dst));

        public static void Log(IInputArray src, IOutputArray dst) => Cv2.Log(Arr.In(src), Arr.Out(dst));

        public static void BitwiseAnd(IInputArray src1, IInputArray src2, IOutputArray dst, IInputArray mask = null) =>
            Cv2.BitwiseAnd(Arr.In(src1), Arr.In(src2), Arr.Out(dst), Arr.InOrNull(mask));

        public static void BitwiseNot(IInputArray src, IOutputArray dst, IInputArray mask = null) =>
            Cv2.BitwiseNot(Arr.In(src), Arr.Out(dst), Arr.InOrNull(mask));

        public static void ConvertScaleAbs(IInputArray src, IOutputArray dst, double scale, double shift) =>
            Cv2.ConvertScaleAbs(Arr.In(src), Arr.Out(dst), scale, shift);

        public static void Normalize(IInputArray src, IOutputArray dst, double alpha, double beta, NormType normType) =>
            Cv2.Normalize(Arr.In(src), Arr.M(dst), alpha, beta, (OpenCvSharp.NormTypes)(int)normType);

        public static MCvScalar Sum(IInputArray src) => MCvScalar.From(Cv2.Sum(Arr.In(src)));

        public static MCvScalar Mean(IInputArray src, IInputArray mask = null) => MCvScalar.From(Cv2.Mean(Arr.In(src), Arr.InOrNull(mask)));

        public static void MeanStdDev(IInputArray arr, ref MCvScalar mean, ref MCvScalar stdDev, IInputArray mask = null)
        {
            Cv2.MeanStdDev(Arr.In(arr), out OpenCvSharp.Scalar m, out OpenCvSharp.Scalar s, Arr.InOrNull(mask));
            mean = MCvScalar.From(m);
            stdDev = MCvScalar.From(s);
        }

        public static void MinMaxLoc(IInputArray arr, ref double minVal, ref double maxVal, ref Point minLoc, ref Point maxLoc, IInputArray mask = null)
        {
            Cv2.MinMaxLoc(Arr.In(arr), out minVal, out maxVal, out OpenCvSharp.Point min, out OpenCvSharp.Point max, Arr.InOrNull(mask));
            minLoc = new Point(min.X, min.Y);
            maxLoc = new Point(max.X, max.Y);
        }

        public static double Threshold(IInputArray src, IOutputArray dst, double threshold, double maxValue, ThresholdType thresholdType) =>
            Cv2.Threshold(Arr.In(src), Arr.Out(dst), threshold, maxValue, (OpenCvSharp.ThresholdTypes)(int)thresholdType);

        // ---- arrays ----
        public static void CvtColor(IInputArray src, IOutputArray dst, ColorConversion code, int dstCn = 0) =>
            Cv2.CvtColor(Arr.In(src), Arr.Out(dst), (OpenCvSharp.ColorConversionCodes)(int)code, dstCn);

        /// <summary>
        /// Takes only a VectorOfMat, whereas Emgu's Merge accepts any array-of-arrays input.
        /// </summary>
        public static void Merge(VectorOfMat mv, IOutputArray dst) => Cv2.Merge(mv.ToCvMats(), Arr.M(dst));

        public static void HConcat(IInputArray src1, IInputArray src2, IOutputArray dst) =>
            Cv2.HConcat(Arr.In(src1), Arr.In(src2), Arr.Out(dst));

        public static void CopyMakeBorder(IInputArray src, IOutputArray dst, int top, int bottom, int left, int right, BorderType bordertype, MCvScalar value = default) =>
            Cv2.CopyMakeBorder(Arr.In(src), Arr.Out(dst), top, bottom, left, right, (CvBorder)bordertype, value.ToScalar());

        /// <summary>
        /// Interpolation is always bilinear, since this stub has no interpolation parameter; Emgu's
        /// Resize takes one, which defaults to linear.
        /// </summary>
        public static void Resize(IInputArray src, IOutputArray dst, Size dsize, double fx = 0, double fy = 0) =>
            Cv2.Resize(Arr.In(src), Arr.Out(dst), Arr.S(dsize), fx, fy, OpenCvSharp.InterpolationFlags.Linear);

        // ---- filters ----
        public static void GaussianBlur(IInputArray src, IOutputArray dst, Size ksize, double sigmaX, double sigmaY = 0, BorderType borderType = BorderType.Default) =>
            Cv2.GaussianBlur(Arr.In(src), Arr.Out(dst), Arr.S(ksize), sigmaX, sigmaY, (CvBorder)borderType);

        public static void MedianBlur(IInputArray src, IOutputArray dst, int ksize) => Cv2.MedianBlur(Arr.In(src), Arr.Out(dst), ksize);

        public static void BilateralFilter(IInputArray src, IOutputArray dst, int d, double sigmaColor, double sigmaSpace, BorderType borderType = BorderType.Default) =>
            Cv2.BilateralFilter(Arr.In(src), Arr.Out(dst), d, sigmaColor, sigmaSpace, (CvBorder)borderType);

        /// <summary>Correlates with the kernel; the result keeps the source depth.</summary>
        public static void Filter2D(IInputArray src, IOutputArray dst, IInputArray kernel, Point anchor, double delta = 0, BorderType borderType = BorderType.Default) =>
            Cv2.Filter2D(Arr.In(src), Arr.Out(dst), -1, Arr.In(kernel), Arr.P(anchor), delta, (CvBorder)borderType);

        public static void Sobel(IInputArray src, IOutputArray dst, DepthType ddepth, int xorder, int yorder, int kSize = 3, double scale = 1, double delta = 0, BorderType borderType = BorderType.Default) =>
            Cv2.Sobel(Arr.In(src), Arr.Out(dst), (int)ddepth, xorder, yorder, kSize, scale, delta, (CvBorder)borderType);

        public static void Laplacian(IInputArray src, IOutputArray dst, DepthType ddepth, int ksize = 1, double scale = 1, double delta = 0, BorderType borderType = BorderType.Default) =>
            Cv2.Laplacian(Arr.In(src), Arr.Out(dst), (int)ddepth, ksize, scale, delta, (CvBorder)borderType);

        public static Mat GetGaborKernel(Size ksize, double sigma, double theta, double lambd, double gamma, double psi = Math.PI * 0.5, DepthType ktype = DepthType.Cv64F) =>
            new Mat(Cv2.GetGaborKernel(Arr.S(ksize), sigma, theta, lambd, gamma, psi, (int)ktype));

        public static void FastNlMeansDenoising(IInputArray src, IOutputArray dst, float h = 3, int templateWindowSize = 7, int searchWindowSize = 21) =>
            Cv2.FastNlMeansDenoising(Arr.In(src), Arr.Out(dst), h, templateWindowSize, searchWindowSize);

        public static void PyrMeanShiftFiltering(IInputArray src, IOutputArray dst, double sp, double sr, int maxLevel, MCvTermCriteria termcrit) =>
            Cv2.PyrMeanShiftFiltering(Arr.In(src), Arr.Out(dst), sp, sr, maxLevel, termcrit.ToTermCriteria());

        /// <summary>Contrast-limited adaptive histogram equalisation.</summary>
        public static void CLAHE(IInputArray src, double clipLimit, Size tileGridSize, IOutputArray dst)
        {
            using (var clahe = Cv2.CreateCLAHE(clipLimit, Arr.S(tileGridSize)))
                clahe.Apply(Arr.In(src), Arr.Out(dst));
        }

        public static void MatchTemplate(IInputArray image, IInputArray templ, IOutputArray result, TemplateMatchingType method, IInputArray mask = null) =>
            Cv2.MatchTemplate(Arr.In(image), Arr.In(templ), Arr.Out(result), (OpenCvSharp.TemplateMatchModes)(int)method, Arr.InOrNull(mask));

        // ---- morphology ----
        public static Mat GetStructuringElement(ElementShape shape, Size ksize, Point anchor) =>
            new Mat(Cv2.GetStructuringElement((OpenCvSharp.MorphShapes)(int)shape, Arr.S(ksize), Arr.P(anchor)));

        public static void Dilate(IInputArray src, IOutputArray dst, IInputArray element, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue) =>
            Cv2.Dilate(Arr.In(src), Arr.Out(dst), Arr.In(element), Arr.P(anchor), iterations, (CvBorder)borderType, borderValue.ToScalar());

        public static void Erode(IInputArray src, IOutputArray dst, IInputArray element, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue) =>
            Cv2.Erode(Arr.In(src), Arr.Out(dst), Arr.In(element), Arr.P(anchor), iterations, (CvBorder)borderType, borderValue.ToScalar());

        public static void MorphologyEx(IInputArray src, IOutputArray dst, MorphOp operation, IInputArray kernel, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue) =>
            Cv2.MorphologyEx(Arr.In(src), Arr.Out(dst), (OpenCvSharp.MorphTypes)(int)operation, Arr.In(kernel), Arr.P(anchor), iterations, (CvBorder)borderType, borderValue.ToScalar());

        // ---- contours and shapes ----
        /// <summary>Fills <paramref name="contours"/>; a Mat hierarchy gets one [next, previous, child, parent] entry per contour (1xN, 4 ints), a null one is skipped.</summary>
        public static void FindContours(IInputOutputArray image, IOutputArray contours, IOutputArray hierarchy, RetrType mode, ChainApproxMethod method, Point offset = default)
        {
            Cv2.FindContours(Arr.M(image), out OpenCvSharp.Point[][] found, out OpenCvSharp.HierarchyIndex[] tree,
                (OpenCvSharp.RetrievalModes)(int)mode, (OpenCvSharp.ContourApproximationModes)(int)method, Arr.P(offset));
            // Only a VectorOfVectorOfPoint is filled here, and any other contours output throws
            // after the search has run. Emgu fills any array-of-arrays output.
            if (!(contours is VectorOfVectorOfPoint vv))
                throw new NotSupportedException("FindContours fills a VectorOfVectorOfPoint here.");
            vv.Fill(found);
            if (hierarchy == null) return;
            OpenCvSharp.Mat h = Arr.M(hierarchy);
            if (tree.Length == 0) { h.Release(); return; }
            h.Create(1, tree.Length, OpenCvSharp.MatType.CV_32SC4);
            var values = new int[tree.Length * 4];
            for (int i = 0; i < tree.Length; i++)
            {
                values[4 * i] = tree[i].Next;
                values[4 * i + 1] = tree[i].Previous;
                values[4 * i + 2] = tree[i].Child;
                values[4 * i + 3] = tree[i].Parent;
            }
            System.Runtime.InteropServices.Marshal.Copy(values, 0, h.Data, values.Length);
        }

        public static double ContourArea(IInputArray contour, bool oriented = false) => Cv2.ContourArea(Arr.Points(contour), oriented);

        public static Rectangle BoundingRectangle(IInputArray points)
        {
            OpenCvSharp.Rect r = Cv2.BoundingRect(Arr.Points(points));
            return new Rectangle(r.X, r.Y, r.Width, r.Height);
        }

        public static CircleF MinEnclosingCircle(IInputArray points)
        {
            Cv2.MinEnclosingCircle(Arr.Points(points), out OpenCvSharp.Point2f center, out float radius);
            return new CircleF(new PointF(center.X, center.Y), radius);
        }

        /// <summary>
        /// The returned Moments carries only M00, M10 and M01 in this stub, whereas Emgu's Moments
        /// exposes every spatial, central and normalised moment.
        /// </summary>
        public static Moments Moments(IInputArray arr, bool binaryImage = false) =>
            new Moments(arr is VectorOfPoint ? Cv2.Moments(Arr.Points(arr), binaryImage) : Cv2.Moments(Arr.In(arr), binaryImage));

        public static CircleF[] HoughCircles(IInputArray image, HoughModes method, double dp, double minDist, double param1 = 100, double param2 = 100, int minRadius = 0, int maxRadius = 0) =>
            Array.ConvertAll(Cv2.HoughCircles(Arr.In(image), (OpenCvSharp.HoughModes)(int)method, dp, minDist, param1, param2, minRadius, maxRadius),
                c => new CircleF(new PointF(c.Center.X, c.Center.Y), c.Radius));

        public static LineSegment2D[] HoughLinesP(IInputArray image, double rho, double theta, int threshold, double minLineLength = 0, double maxGap = 0) =>
            Array.ConvertAll(Cv2.HoughLinesP(Arr.In(image), rho, theta, threshold, minLineLength, maxGap),
                l => new LineSegment2D(new Point(l.P1.X, l.P1.Y), new Point(l.P2.X, l.P2.Y)));

        // ---- drawing ----
        public static void Line(IInputOutputArray img, Point pt1, Point pt2, MCvScalar color, int thickness = 1, LineType lineType = LineType.EightConnected) =>
            Cv2.Line(Arr.InOut(img), Arr.P(pt1), Arr.P(pt2), color.ToScalar(), thickness, (OpenCvSharp.LineTypes)(int)lineType);

        public static void Circle(IInputOutputArray img, Point center, int radius, MCvScalar color, int thickness = 1, LineType lineType = LineType.EightConnected) =>
            Cv2.Circle(Arr.InOut(img), Arr.P(center), radius, color.ToScalar(), thickness, (OpenCvSharp.LineTypes)(int)lineType);

        /// <summary>Fills the one polygon given by <paramref name="points"/>.</summary>
        public static void FillPoly(IInputOutputArray img, IInputArray points, MCvScalar color, LineType lineType = LineType.EightConnected) =>
            Cv2.FillPoly(Arr.M(img), new[] { Arr.Points(points) }, color.ToScalar(), (OpenCvSharp.LineTypes)(int)lineType);

        // ---- files and windows (the callers' debug output) ----
        public static bool Imwrite(string filename, IInputArray image) => Cv2.ImWrite(filename, Arr.M(image));

        public static void Imshow(string name, IInputArray image) => Cv2.ImShow(name, Arr.M(image));

        public static int WaitKey(int delay = 0) => Cv2.WaitKey(delay);
    }
}
