/*
 * Locates a cross-shaped mark in a grayscale image and can also estimate its rotation. FindCross
 * crops to an optional region, smooths and equalizes contrast, builds one edge mask per derivative
 * direction through FindEdges and finds line segments in each with probabilistic Hough. Every
 * pairing of segments from the two sets is intersected, and the intersections are drawn as dots
 * whose blob centers become candidates. A candidate is accepted when edge pixels can be traced far
 * enough in all four directions. The last accepted one is refined with intensity-profile peaks,
 * and null is returned when none qualifies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;
using BranoTro.Common;
using Emgu.CV.Structure;
using BranoTro.SignalProcessing;

namespace BranoTro.ImageProcessing
{
    public class Cross
    {
        // Properties
        public Point2D CenterPosition { get; set; }
        /// <summary>
        /// In degrees, set only when FindCross is called with estimate_rotation true; otherwise it
        /// keeps its default of 0.
        /// </summary>
        public double Rotation { get; set; }

        /// <summary>
        /// Returns a 0/255 mask: Sobel derivative of the given order, absolute value scaled to 8
        /// bits, a morphological open then close with a rectangular kernel, then an Otsu threshold.
        /// The open first removes features smaller than the kernel, and the close then bridges
        /// small gaps.
        /// </summary>
        static Mat FindEdges(Mat image, int xorder, int yorder, DepthType depthType, Size morphKernelSize)
        {
            Mat f = new Mat(image.Size, depthType, 1);
            CvInvoke.Sobel(image, f, depthType, xorder, yorder, 3, 1, 0, BorderType.Default);
            CvInvoke.ConvertScaleAbs(f, f, 1, 0);

            // The anchor (-1,-1) is the kernel center. FindCross passes 5x15 (width x height) for
            // the x derivative and 15x5 for the y derivative, so each opening keeps only features
            // elongated along its own edge direction.
            IInputArray element = CvInvoke.GetStructuringElement(ElementShape.Rectangle, morphKernelSize, new Point(-1, -1));
            CvInvoke.MorphologyEx(f, f, MorphOp.Open, element, new Point(-1, -1), 1, BorderType.Reflect, new MCvScalar(0));
            CvInvoke.MorphologyEx(f, f, MorphOp.Close, element, new Point(-1, -1), 1, BorderType.Reflect, new MCvScalar(0));
            // With Otsu the threshold argument 0 is ignored and the level is computed from the
            // histogram.
            CvInvoke.Threshold(f, f, 0, 255, ThresholdType.Otsu);

            return f;
        }

        /// <summary>
        /// roi may be null to use the whole image. The returned center is in the coordinates of the
        /// cropped image, because no roi offset is added back. min_line_length_pixels sets a
        /// minimum arm length per side, and line_thickness_pixels sets the tracing allowance and
        /// the size of the profile boxes.
        /// </summary>
        public static Cross FindCross(LxImage src_image, Box2D roi, LengthLRTB min_line_length_pixels, double line_thickness_pixels, bool estimate_rotation = false)
        {
            LxImage actualImage = src_image;

            Cross retval = null;

            if (roi != null)
            {
                // The roi origin and size are truncated to whole pixels.
                actualImage = src_image.ImageFromROI((int)roi.Origin.X, (int)roi.Origin.Y, (int)roi.XSize, (int)roi.YSize);
            }

            Mat temp = LxImage.LxImageToCvImage(actualImage);
            // Sigma 0 lets OpenCV derive it from the 5x5 kernel; CLAHE then runs with clip limit 1
            // over an 8x8 tile grid.
            CvInvoke.GaussianBlur(temp, temp, new Size(5, 5), 0, 0, BorderType.Default);
            CvInvoke.CLAHE(temp, 1, new Size(8, 8), temp);
            Mat horEdges = FindEdges(temp, 1, 0, DepthType.Cv16S, new Size(5, 15));
            Mat verEdges = FindEdges(temp, 0, 1, DepthType.Cv16S, new Size(15, 5));
            Mat edges = new Mat(temp.Size, DepthType.Cv16S, 1);
            // The per-pixel maximum merges both masks into edgesI, which is used only by the arm
            // tracing below.
            CvInvoke.Max(horEdges, verEdges, edges);
            var edgesI = edges.ToImage<Gray, byte>();
            // Both calls use 1-pixel rho, 50 votes, a 50-pixel minimum length and a 1-pixel
            // maximum gap; the angle steps of π and π/2 allow only one and two orientations
            // respectively.
            LineSegment2D[] horLines = CvInvoke.HoughLinesP(horEdges, 1, Math.PI * 1, 50, 50, 1.0);
            LineSegment2D[] verLines = CvInvoke.HoughLinesP(verEdges, 1, Math.PI / 2 * 1, 50, 50, 1.0);
            
            // Blank 8-bit canvas on which the intersections are marked.
            Mat cornersImage = Mat.Zeros(temp.Rows, temp.Cols, DepthType.Cv8U, 1);
            // The loop variables are named the reverse of the lists they iterate. Every pair is
            // tested, so the work grows with the product of the two segment counts.
            foreach (LineSegment2D horLine in verLines)
            {
                foreach (LineSegment2D verLine in horLines)
                {
                    // Before intersecting, endpoints are pushed out by line_thickness_pixels, in x
                    // for one segment and in y for the other.
                    Point2D beg_min = new Point2D(horLine.P1.X - line_thickness_pixels, horLine.P1.Y);
                    Point2D end_min = new Point2D(horLine.P2.X + line_thickness_pixels, horLine.P2.Y);
                    Point2D posCheck = new Point2D(verLine.P1.X, verLine.P1.Y + line_thickness_pixels);
                    Point2D negCheck = new Point2D(verLine.P2.X, verLine.P2.Y - line_thickness_pixels);

                    Line2D preferedLine = new Line2D(beg_min, end_min);
                    Line2D orthoginal = new Line2D(posCheck, negCheck);

                    Point2D intersect = preferedLine.Intersect(orthoginal);
                    // A null from Intersect is treated as no crossing for this pair.
                    if (intersect != null)
                    {
                        // Radius 0 with thickness 5 paints a dot about 5 pixels across, so
                        // near-duplicate intersections overlap into one blob.
                        CvInvoke.Circle(cornersImage, new Point((int)intersect.X, (int)intersect.Y), 0, new MCvScalar(255), 5);
                    }

                }
            }

            //extract possible intersection centers
            Mat hierarchy = new Mat();
            VectorOfVectorOfPoint contours = new VectorOfVectorOfPoint();

            // External retrieval yields one outer contour per merged blob, so each blob gives one
            // candidate.
            CvInvoke.FindContours(cornersImage, contours, hierarchy, RetrType.External, ChainApproxMethod.ChainApproxNone);

            List<PointF> points = new List<PointF>();

            for (int i = 0; i < contours.Size; i++)
            {
                points.Add(CvInvoke.MinEnclosingCircle(contours[i]).Center);
            }



            // Every tracing loop below runs at least once, so these values are overwritten for
            // each candidate and hold the last traced arm ends.
            int top = int.MinValue;
            int bottom = int.MinValue;
            int leftY = int.MinValue;
            int rightY = int.MinValue;
            int leftX = int.MinValue;
            int rightX = int.MinValue;
            // Profile box sizes: a thickness of 3 gives boxes 60 long and 12 across.
            double widthLinePixels = line_thickness_pixels * 20;
            double heightLinePixels = line_thickness_pixels * 4;
            foreach (PointF point in points)
            {
                int x = (int)point.X;
                int y = (int)point.Y;

                bool search = true;
                //search toward the bottom
                while (search)
                {
                    // The x bounds keep x-1 and x+1 readable, and y stops at the row count. A dark
                    // start pixel with dark neighbours leaves bottom at the candidate row.
                    if (y >= edgesI.Rows || x <= 0 || x >= edgesI.Cols - 1)
                    {
                        search = false;
                    }
                    else if (edgesI.Data[y, x, 0] > 0)
                    {
                        y++;
                    }
                    else if (edgesI.Data[y, x - 1, 0] > 0)
                    {
                        y++;
                        x--;
                    }
                    else if (edgesI.Data[y, x + 1, 0] > 0)
                    {
                        y++;
                        x++;
                    }
                    else
                    {
                        search = false;
                    }
                    bottom = y;
                }
                x = (int)point.X;
                y = (int)point.Y;
                search = true;
                //search toward up
                while (search)
                {
                    // This is the upward mirror of the trace above; it stops at row 1 without
                    // reading row 0.
                    if (y <= 0 || x <= 0 || x >= edgesI.Cols - 1)
                    {
                        search = false;
                    }
                    else if (edgesI.Data[y, x, 0] > 0)
                    {
                        y--;
                    }
                    else if (edgesI.Data[y, x - 1, 0] > 0)
                    {
                        y--;
                        x--;
                    }
                    else if (edgesI.Data[y, x + 1, 0] > 0)
                    {
                        y--;
                        x++;
                    }
                    else
                    {
                        search = false;
                    }
                    top = y;
                }
                x = (int)point.X;
                y = (int)point.Y;
                search = true;
                //search toward right
                while (search)
                {
                    // Follows the row rightward, preferring straight, then up-right, then
                    // down-right. Both coordinates of the end are kept for the rotation estimate.
                    if (x >= edgesI.Cols || y <= 0 || y >= edgesI.Rows - 1)
                    {
                        search = false;
                    }
                    else if (edgesI.Data[y, x, 0] > 0)
                    {
                        x++;
                    }
                    else if (edgesI.Data[y - 1, x, 0] > 0)
                    {
                        y--;
                        x++;
                    }
                    else if (edgesI.Data[y + 1, x, 0] > 0)
                    {
                        y++;
                        x++;
                    }
                    else
                    {
                        search = false;
                    }
                    rightX = x;
                    rightY = y;
                }
                x = (int)point.X;
                y = (int)point.Y;
                search = true;
                //search toward left
                while (search)
                {
                    // This is the leftward mirror of the right trace.
                    if (x <= 0 || y <= 0 || y >= edgesI.Rows - 1)
                    {
                        search = false;
                    }
                    else if (edgesI.Data[y, x, 0] > 0)
                    {
                        x--;
                    }
                    else if (edgesI.Data[y - 1, x, 0] > 0)
                    {
                        y--;
                        x--;
                    }
                    else if (edgesI.Data[y + 1, x, 0] > 0)
                    {
                        y++;
                        x--;
                    }
                    else
                    {
                        search = false;
                    }
                    leftX = x;
                    leftY = y;
                }
                // Each arm, measured from the candidate plus a line_thickness_pixels allowance,
                // must reach its LengthLRTB minimum. For example, point.Y 100, bottom 140 and
                // thickness 3 give 43 for Bottom. A later passing candidate replaces retval, so
                // the last one in contour order wins.
                if (bottom + line_thickness_pixels - point.Y >= min_line_length_pixels.Bottom && point.Y - (top - line_thickness_pixels) >= min_line_length_pixels.Top && rightX + line_thickness_pixels - point.X >= min_line_length_pixels.Right && point.X - (leftX - line_thickness_pixels) >= min_line_length_pixels.Left)
                {
                    retval = new Cross();
                    // The center is truncated to whole pixels before refinement.
                    retval.CenterPosition = new Point2D((int)point.X, (int)point.Y);

                    if (estimate_rotation)
                    {                        
                        //sample a vertical profile at the inside edge of the right line and find the peak.
                        Box2D verBox1 = new Box2D(new Point2D(leftX, leftY - 2 * line_thickness_pixels), widthLinePixels, heightLinePixels);
                        // Each box is 20t long and 4t tall, where t is line_thickness_pixels. The
                        // left box starts at the left arm end, 2t (half its height) above leftY.
                        // The right box ends at the right arm end and is centered on rightY.
                        Box2D verBox2 = new Box2D(new Point2D(rightX - widthLinePixels, rightY - heightLinePixels / 2), widthLinePixels, heightLinePixels);

                        double[] profile1 = actualImage.GetVerticalProfile(verBox1);
                        double[] profile2 = actualImage.GetVerticalProfile(verBox2);
                        Point2D peak1 = PeakAndValley.FindPeakOrValley(null, profile1, true, 2);
                        Point2D peak2 = PeakAndValley.FindPeakOrValley(null, profile2, true, 2);

                        
                        // Each arm point moves to its box's horizontal middle, and its y becomes
                        // the box top plus the profile peak index.
                        leftX = leftX + (int)(widthLinePixels/2);
                        leftY = (int)(leftY - heightLinePixels/ 2 + peak1.X);
                        rightX = rightX - (int)(widthLinePixels / 2);
                        rightY = (int)(rightY - heightLinePixels / 2 + peak2.X);

                        // atan2 of the rise over the run, converted to degrees. For example, left
                        // (40,100) and right (240,103) give atan2(3,200) ≈ 0.86°.
                        retval.Rotation = 180 / Math.PI * Math.Atan2((rightY - leftY),(rightX - leftX));
                    }
                }
            }
            // Both boxes are centered on the integer center. The peak of the vertical profile in
            // the wide box corrects Y, and the peak of the horizontal profile in the tall box
            // corrects X.
            if (retval != null)
            {
                Box2D hrz = new Box2D(new Point2D(retval.CenterPosition.X - widthLinePixels / 2, retval.CenterPosition.Y - heightLinePixels / 2) , widthLinePixels, heightLinePixels);
                double[] horzProfile = actualImage.GetVerticalProfile(hrz);
                Point2D horzFound = PeakAndValley.FindPeakOrValley(null, horzProfile, true, 2);

                Box2D ver = new Box2D(new Point2D(retval.CenterPosition.X - heightLinePixels / 2, retval.CenterPosition.Y - widthLinePixels / 2), heightLinePixels, widthLinePixels);
                double[] vertProfile = actualImage.GetHorizontalProfile(ver);
                Point2D vertFound = PeakAndValley.FindPeakOrValley(null, vertProfile, true, 2);

                // Each new coordinate is the box's near edge (center minus half of 4t) plus the
                // peak index. With t = 3 and a peak at 7, the coordinate shifts by +1.
                retval.CenterPosition.X = retval.CenterPosition.X - heightLinePixels / 2 + vertFound.X;
                retval.CenterPosition.Y = retval.CenterPosition.Y - heightLinePixels / 2 + horzFound.X;
                
            }

            // Null when no candidate met all four arm-length minimums.
            return retval;
        }
    }
}
