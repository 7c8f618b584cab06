/*
 * Describes a fiducial mark by its image shape, image size, 3D position and role index.
 * DetectedFiducial adds what was recorded when the mark was found, and CircleFiducialQCCriteria
 * holds thresholds for checking circle marks. The copy constructor copies the size and position
 * objects and keeps nulls as null. AreaInPixels gives a nonzero area only for circles.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace BranoTro.Common
{
    [System.Serializable]
    public class Fiducial
    {
        /// <summary>
        /// StringEnumConverter makes JSON write and read the shape as its name. The EnumMember
        /// values equal the member names, so the text matches the enum.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum FiducialImageShape
        { [EnumMember(Value = "Circle")] Circle, [EnumMember(Value = "Cross")] Cross, [EnumMember(Value = "Rectangular")] Rectangular, [EnumMember(Value = "Square")] Square }
        // FiducialIndex for DetectedFiducial: Center=-1; Origin=0; Fiducial1=1; Fiducial2=2; Fiducial3=3
        // FiducialIndex for blueprint holder's fiducials: Origin=0; Fiducial1=1; Fiducial2=2; Fiducial3=3
        public enum FiducialIndex { Center = -1, Origin = 0, Fiducial1 = 1, Fiducial2 =2, Fiducial3 = 3};

        public FiducialImageShape Shape { get; set; }
        public Size2D ImageSize { get; set; }
        public Point3D Position { get; set; }
        public FiducialIndex Index { get; set; }

        public Fiducial(FiducialImageShape shape, Size2D size, Point3D pos = null, FiducialIndex index = FiducialIndex.Center)
        { Shape = shape; ImageSize = size; Position = pos; Index = index; }
        /// <summary>
        /// Null size or position is passed through as null, so this constructor works on partly
        /// filled fiducials.
        /// </summary>
        public Fiducial(Fiducial fiducial)
        {
            Shape = fiducial.Shape;
            ImageSize = fiducial.ImageSize?.Copy();
            Position = fiducial.Position?.Copy();
            Index = fiducial.Index;
        }
        public Fiducial()
        { }

        public Fiducial Copy()
        {
            // Unlike the copy constructor, this throws when ImageSize or Position is null.
            return new Fiducial(Shape, new Size2D( ImageSize), new Point3D(Position), Index);
        }

        // inpixels x,y
        public double AreaInPixels(Point2D pixel_resolution)
        {
            double area = 0;
            // Circle, Cross, Rectangular and Square all share this method, but any shape other
            // than Circle returns 0.
            if (Shape == FiducialImageShape.Circle)
            {
                // Width and Height are used as ellipse diameters, giving pi*w*h/4. Dividing by the
                // per-pixel X and Y size turns this into pixels. Example: size 10x20 at resolution
                // (0.5, 0.5) gives 157.08 / 0.25 = 628.3.
                area = Math.PI * ImageSize.Width * ImageSize.Height / 4;
                area /= pixel_resolution.X * pixel_resolution.Y;
            }
            return area;
        }
    }

    [System.Serializable]
    public class DetectedFiducial : Fiducial
    {
        public string DetectedLightName { get; set; }
        public double DetectedExposureTime { get; set; }
        public ScanPoint4D DetectedPosition { get; set; }
        public Point2D DetectedImagingOffset { get; set; }

        /// <summary>
        /// Only the base fields are copied; the detection fields keep their default values until
        /// set.
        /// </summary>
        public DetectedFiducial(Fiducial fiducial) : base(fiducial) { }
        public DetectedFiducial() : base() { }
    }

    [System.Serializable]
    public class CircleFiducialQCCriteria
    {
        public bool ReportMisMatch { get; set; }
        public double SizeDeviationMM { get; set; }
        public double MinTemplateMatchingScore { get; set; }
        public double MaxTemplateAndCircleDeviationMM { get; set; }

        public CircleFiducialQCCriteria()
        {
        }
    }
}
