/*
 * Plain 2D and 3D geometry types: line segments, axis-aligned boxes given by an origin and
 * extents, sizes and per-side lengths. Each Copy method builds new point objects, so a copy can be
 * edited without touching the source. Line2D.Intersect relies on Contain to limit the result to
 * the segments. Box2D.Clip calls Overlap before it trims. Containment tests include the edges.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

namespace BranoTro.Common
{
    public class Line2D
    {
        public Line2D()
        { }
        public Line2D(Point2D a, Point2D b)
        {
            A = a;
            B = b;
        }
        public Point2D A { get; set; }
        public Point2D B { get; set; }
        public Line2D Copy()
        {
            return new Line2D(new Point2D(A), new Point2D(B));
        }
        /// <summary>
        /// Both A and B must be set; only a null argument is handled.
        /// </summary>
        public bool Contain(Point2D point)
        {
            if (point == null) return false;
            // Bounding-box test only; it does not check that the point lies on the line itself.
            return (Math.Min(A.X, B.X) <= point.X && point.X <= Math.Max(A.X, B.X)
                && Math.Min(A.Y, B.Y) <= point.Y && point.Y <= Math.Max(A.Y, B.Y));
        }

        // The intersection point is computed on the infinite lines and returned only if it lies within both segments' bounding ranges.
        public Point2D Intersect(Line2D line)
        {
            // Each segment is written as a*x + b*y = c. Example: A(0,0), B(2,2) gives a1=2, b1=-2,
            // c1=0.
            double a1 = this.B.Y - this.A.Y;
            double b1 = this.A.X - this.B.X;
            double c1 = a1 * this.A.X + b1 * this.A.Y;
            double a2 = line.B.Y - line.A.Y;
            double b2 = line.A.X - line.B.X;
            double c2 = a2 * line.A.X + b2 * line.A.Y;


            // A zero determinant means the lines are parallel or coincident, or a segment has A
            // equal to B; all of these return null.
            double det = (a1 * b2 - a2 * b1);
            if (det == 0)
                return null;

            // Cramer's rule. Example: (0,0)-(2,2) against (0,2)-(2,0) gives a2=-2, b2=-2, c2=-4
            // and det=-8. So x=(0-8)/-8=1 and y=(-8-0)/-8=1, which is the point (1,1).
            double x = (b2 * c1 - b1 * c2) / det;
            double y = (a1 * c2 - a2 * c1) / det;

            // For a vertical segment (b==0) x is set to that segment's exact X, and for a
            // horizontal one (a==0) y is set to its exact Y. This keeps rounding from pushing the
            // point just outside that segment's range.
            if (b1 == 0) x = this.A.X; else if (b2 == 0) x = line.A.X;
            if (a1 == 0) y = this.A.Y; else if (a2 == 0) y = line.A.Y;
            Point2D ret = new Point2D(x, y);
            // The bounds comparison is exact, so rounding of a computed intersection that falls
            // right on an endpoint can cause it to be rejected.
            if (line.Contain(ret) && this.Contain(ret)) return ret;
            else return null;
        }
    }
    [System.Serializable]
    public class Box2D
    {
        public Box2D() { }
        public Box2D(Point2D org, double xSize, double ySize) { Origin = org; XSize = xSize; YSize = ySize; }
        public Point2D Origin { get; set; }
        public double XSize { get; set; }
        public double YSize { get; set; }
        public Box2D Copy() { return new Box2D(new Point2D(Origin), XSize, YSize); }
        public bool Contain(Point2D pos)
        {
            if (pos == null) return false;
            // Both edges count as inside. A negative size leaves no point inside.
            bool inX = pos.X >= Origin.X && pos.X <= Origin.X + XSize;
            bool inY = pos.Y >= Origin.Y && pos.Y <= Origin.Y + YSize;
            return inX && inY;
        }
        /// <summary>
        /// No null check is needed for the struct point, but Origin must be set.
        /// </summary>
        public bool Contain(System.Drawing.Point pos)
        {
            bool inX, inY;

            inX = pos.X >= Origin.X && pos.X <= Origin.X + XSize;
            inY = pos.Y >= Origin.Y && pos.Y <= Origin.Y + YSize;
            return inX && inY;
        }
        /// <summary>
        /// Overlap is decided by testing whether the X ranges and the Y ranges of the two boxes
        /// both intersect, edges included.
        /// </summary>
        public bool Overlap(Box2D box)
        {
            if (box == null) return false;
            // Boxes that only touch at an edge count as overlapping.
            return Origin.X <= box.Origin.X + box.XSize && box.Origin.X <= Origin.X + XSize
                && Origin.Y <= box.Origin.Y + box.YSize && box.Origin.Y <= Origin.Y + YSize;
        }
        /// <summary>
        /// Mutates Origin in place; because Copy makes a new Point2D, any copies made beforehand
        /// are unaffected. Returns false and leaves the box unchanged when there is no overlap.
        /// </summary>
        public bool Clip(Box2D boundingBox)
        {
            // Clip trims only after an overlap is found, so the sizes it produces stay
            // non-negative. Example: box (0,0) 10x10 clipped to (5,-5) 20x8 becomes origin (5,0)
            // with XSize 5 and YSize 3.
            if (!Overlap(boundingBox)) return false;

            double prtx = 0, prty = 0;
            if (Origin.X < boundingBox.Origin.X)
            {
                prtx = boundingBox.Origin.X - Origin.X;
                // Origin is the Point2D object that was handed to the constructor, so whoever
                // still holds that object sees the change.
                Origin.X = boundingBox.Origin.X;
                XSize -= prtx;
            }
            if (Origin.Y < boundingBox.Origin.Y)
            {
                prty = boundingBox.Origin.Y - Origin.Y;
                Origin.Y = boundingBox.Origin.Y;
                YSize -= prty;
            }
            if (Origin.X + XSize > boundingBox.Origin.X + boundingBox.XSize)
                XSize -= Origin.X + XSize - (boundingBox.Origin.X + boundingBox.XSize);
            if (Origin.Y + YSize > boundingBox.Origin.Y + boundingBox.YSize)
                YSize -= Origin.Y + YSize - (boundingBox.Origin.Y + boundingBox.YSize);
            return true;
        }

        public System.Drawing.Rectangle ToRectangle()
        {
            // Origin and size are rounded separately. Example: X 2.6 with XSize 3.3 gives X 3 and
            // Width 3, so the right edge is 6 instead of 5.9. Math.Round also rounds exact halves
            // to the even number.
            System.Drawing.Point point_base = new System.Drawing.Point((int)Math.Round(Origin.X), (int)Math.Round(Origin.Y));
            System.Drawing.Size size = new System.Drawing.Size((int)Math.Round(XSize), (int)Math.Round(YSize));
            System.Drawing.Rectangle rec = new System.Drawing.Rectangle(point_base, size);
            return rec;
        }
        public static string ToLogString(Box2D box2D)
        {
            // A null box stands for the whole image in log output.
            if (box2D == null) return "(Full Range)";
            // Uses the same rounding as ToRectangle, so logged values match the rectangle used for
            // drawing.
            return String.Format("({0}, {1}, {2}, {3})", (int)Math.Round(box2D.Origin.X), (int)Math.Round(box2D.Origin.Y), (int)Math.Round(box2D.XSize), (int)Math.Round(box2D.YSize));
        }
    }
    [System.Serializable]
    public class Size2D
    {
        public Size2D() { }
        public Size2D(double width, double height)
        {
            Width = width;
            Height = height;
        }
        /// <summary>
        /// Copies the values; a null argument throws.
        /// </summary>
        public Size2D(Size2D size)
        {
            Width = size.Width;
            Height = size.Height;
        }
        public double Width { get; set; }
        public double Height { get; set; }
        public Size2D Copy() { return new Size2D(Width, Height); }
    };

    [System.Serializable]
    public class LengthLRTB
    {
        public LengthLRTB() { }
        /// <summary>
        /// Holds one length per side and does no checks.
        /// </summary>
        public LengthLRTB(double left, double right, double top, double bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }
        public LengthLRTB(LengthLRTB lrtb)
        {
            Left = lrtb.Left;
            Right = lrtb.Right;
            Top = lrtb.Top;
            Bottom = lrtb.Bottom;
        }
        public double Left { get; set; }
        public double Right { get; set; }
        public double Top { get; set; }
        public double Bottom { get; set; }
        public LengthLRTB Copy() { return new LengthLRTB(Left, Right, Top, Bottom); }
    };

    public class Line3D
    {
        public Line3D()
        { }
        public Line3D(Point3D a, Point3D b)
        {
            A = a;
            B = b;
        }
        public Point3D A { get; set; }
        public Point3D B { get; set; }
        /// <summary>
        /// Computed from A and B each time and left out of JSON. Example: (0,0,0) to (1,2,2) gives
        /// 3.
        /// </summary>
        [JsonIgnore]
        public double Length
        {
            get
            {
                return Math.Sqrt((A.X - B.X) * (A.X - B.X) + (A.Y - B.Y) * (A.Y - B.Y) + (A.Z - B.Z) * (A.Z - B.Z));
            }
        }
        public Line3D Copy()
        {
            return new Line3D(new Point3D(A), new Point3D(B));
        }
    }
    [System.Serializable]
    public class Box3D
    {
        public Box3D() { }
        public Box3D(Point3D org, double xSize, double ySize, double zSize) { Origin = org; XSize = xSize; YSize = ySize; ZSize = zSize; }
        public Point3D Origin { get; set; }
        public double XSize { get; set; }
        public double YSize { get; set; }
        public double ZSize { get; set; }
        /// <summary>
        /// A new Point3D origin keeps the copy independent when its origin is edited.
        /// </summary>
        public Box3D Copy() { return new Box3D(new Point3D(Origin), XSize, YSize, ZSize); }
        /// <summary>
        /// All three ranges include both ends.
        /// </summary>
        public bool Contain(Point3D pos)
        {
            if (pos == null) return false;
            bool inX = pos.X >= Origin.X && pos.X <= Origin.X + XSize;
            bool inY = pos.Y >= Origin.Y && pos.Y <= Origin.Y + YSize;
            bool inZ = pos.Z >= Origin.Z && pos.Z <= Origin.Z + ZSize;
            return inX && inY && inZ;
        }
    }
}
