using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using BranoTro.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BranoTro.Common.DataModel
{
    /// <summary>
    /// Notch pair on the core
    /// </summary>
    public class MagnetNotchPair
    {
        /// <summary>
        /// [JsonProperty] lets Newtonsoft.Json set the protected setter when reading a config file.
        /// </summary>
        [JsonProperty]
        public int PairID { get; protected set; }

        /// <summary>
        /// start position for imaging, for bottom of notches
        /// </summary>
        [JsonProperty]
        public Point3D LowerNotchImagingPosition { get; protected set; }

        /// <summary>
        /// bottom of left notch has 45 degree angle, slid laser on this line for edge detection
        /// </summary>
        [JsonProperty]
        public Line3D LowerNotchLeft { get; protected set; }

        /// <summary>
        /// bottom of right notch has 45 degree angle, slid laser on this line for edge detection
        /// </summary>
        [JsonProperty]
        public Line3D LowerNotchRight { get; protected set; }

        /// <summary>
        /// bottom of notches (flat line), slide laser on this line for edge detection
        /// </summary>
        [JsonProperty]
        public Line3D LowerNotchBottom { get; protected set; }

        /// <summary>
        /// top of upper notch (short flat line), slide laser on this line for edge detection
        /// </summary>
        [JsonProperty]
        public Line3D UpperNotchTop { get; protected set; }

        /// <summary>
        /// Parameterless constructor used by the JSON deserializer.
        /// </summary>
        public MagnetNotchPair()
        {
        }

        /// <param name="pairID">Pair ID</param>
        /// <param name="imgPos">lower left corner of lower notch</param>
        /// <param name="lowerLeft">Left corner of lower notch</param>
        /// <param name="lowerRight">right corner of 2nd lower notch</param>
        /// <param name="lowerBottom">center bottom of 2nd notch</param>
        /// <param name="upperTop">upper notch of ME-Core notch pair</param>
        public MagnetNotchPair(int pairID, Point3D imgPos, Line3D lowerLeft, Line3D lowerRight, Line3D lowerBottom, Line3D upperTop)
        {
            PairID = pairID;

            LowerNotchImagingPosition = imgPos;

            LowerNotchLeft = lowerLeft;
            LowerNotchRight = lowerRight;
            LowerNotchBottom = lowerBottom;

            UpperNotchTop = upperTop;
        }

        public double GetLowerNotchTopWidth()
        {
            // Width across the top of the lower notch, taken from the right line's far end to the
            // left line's near end. Sample pair 1 gives |19.64 - 18.14| = 1.50.
            return Math.Abs(this.LowerNotchRight.B.X - this.LowerNotchLeft.A.X);
        }

        // Notice: The returned value is always positive.
        public double GetLowerNotchHeight()
        {
            // Height measured in Y, from the start of the bottom line to the start of the left
            // line. Sample pair 1 gives |-0.22 - (-0.00)| = 0.22.
            return Math.Abs(this.LowerNotchBottom.A.Y - this.LowerNotchLeft.A.Y);
        }
    }

    /// <summary>
    /// Subclass of <see cref="MagnetNotchPair"/> while carring 
    /// position and size informations by detection or calculation.
    /// </summary>
    public class DetectedMagnetNotchPair : MagnetNotchPair
    {
        /// <summary>
        /// The Detected* members carry no [JsonProperty] but have public setters, so they are still
        /// serialized.
        /// </summary>
        public Point3D DetectedLowerNotchImagingPosition { get; set; }

        public double DetectedLowerNotchLeftInX { get; set; }

        public double DetectedLowerNotchTopInY { get; set; }

        public double DetectedLowerNotchTopLeftInF { get; set; }

        public double DetectedLowerNotchBottomInY { get; set; }

        public double DetectedLowerNotchBottomInF { get; set; }

        public Point3D DetectedUpperNotchImagingPosition { get; set; }

        public double DetectedUpperNotchTopInY { get; set; }

        public double DetectedUpperNotchTopInF { get; set; }

        public double DetectedUpperTopAndLowerBottomSpacing { get; set; }

        public double DetectedExposureTime { get; set; }

        public DetectedMagnetNotchPair() : base()
        {

        }

        /// <summary>
        /// Copy() is called on every geometry member, so a null position or line in mnp throws
        /// here. The detected values start at their defaults.
        /// </summary>
        public DetectedMagnetNotchPair(MagnetNotchPair mnp)
        {
            PairID = mnp.PairID;

            LowerNotchImagingPosition = mnp.LowerNotchImagingPosition.Copy();

            LowerNotchLeft = mnp.LowerNotchLeft.Copy();
            LowerNotchRight = mnp.LowerNotchRight.Copy();
            LowerNotchBottom = mnp.LowerNotchBottom.Copy();
            UpperNotchTop = mnp.UpperNotchTop.Copy();
        }

        public DetectedMagnetNotchPair Copy()
        {
            // Deep copy by a JSON round trip. Public get/set properties are serialized by default,
            // so the Detected* values survive it along with the [JsonProperty] geometry. Any new
            // member must be serializable to be copied.
            return Serialization.FromJson<DetectedMagnetNotchPair>(Serialization.ToJson<DetectedMagnetNotchPair>(this));
        }

    }

    /// <summary>
    /// Tolerances checked against detected notch and fiducial geometry. The values come only from
    /// JSON, since the setters are private and no other constructor exists.
    /// </summary>
    public class CoreDetectionErrorLimit
    {
        /// <summary>
        /// The maximum error between transfromed geometry and fiducial geometry.
        /// </summary>
        [JsonProperty]
        public double MaxTransformError { get; private set; }
        /// <summary>
        /// The maximum tilt degree of a scanning line during the MagnetNotchPair detection.
        /// </summary>
        [JsonProperty]
        public double MaxTilt { get; private set; }
        /// <summary>
        /// maximum acceptable deviation of between scan lines
        /// </summary>
        [JsonProperty]
        public double MaxScanLineDeviation { get; private set; }
        /// <summary>
        /// The maximum acceptable difference between the upper top and the lower bottom in the Z axis
        /// </summary>
        [JsonProperty]
        public double MaxTopBottomMagnetZDifference { get; private set; }
        /// <summary>
        /// The acceptable  height difference between the detected notch pair's lower bottom and the core config setting value
        /// </summary>
        [JsonProperty]
        public Range BottomMagnetOffsetRange { get; private set; }
        /// <summary>
        /// Gap between top and bottom magnet
        /// </summary>
        [JsonProperty]
        public Range TopBottomMagnetGapRange { get; private set; }

        public CoreDetectionErrorLimit()
        {
        }
    }

    /// <summary>
    /// Core description loaded from JSON. Most setters are private, so the values are set by the
    /// deserializer or by InitializeForJsonCreation.
    /// </summary>
    public class CoreConfig
    {
        /// <summary>
        /// Fixed list of calibration core types. It is never written to or read from JSON.
        /// </summary>
        [JsonIgnore]
        private List<string> _calibrationCoreTypes { get; } = new List<string>() { "405", "406" };

        [JsonProperty]
        public string Name { get; private set; }

        [JsonProperty]
        public string CoreType { get; private set; }

        [JsonProperty]
        public bool CanBeCalibrated { get; private set; }

        [JsonProperty]
        public List<string> CompatibleCartridges { get; private set; }

        /// <summary>
        /// calibration values for the core<br/>
        /// confirmed that X axis intersects the left magnet wall at X0 to the notch                                                               
        /// </summary>
        [JsonProperty]
        public Point3D InstrumentReferencePosition { get; private set; }

        [JsonProperty]
        public double MagnetSpacing { get; private set; }

        [JsonProperty]
        public double SafeYPosition { get; private set; }

        [JsonProperty]
        public List<SafeZone> SafeZones { get; private set; }
        [JsonProperty]
        public List<Fiducial> AlignmentFiducials { get; private set; }
        [JsonProperty]
        public List<Line3D> OpticalPositions { get; private set; }
        [JsonProperty]
        public List<Double> MagnetCenterPositionsInZ { get; private set; }
        [JsonProperty]
        public string FiducialDetectionLightSource { get; private set; }
        [JsonProperty]
        public double FiducialDetectionExposureTime { get; private set; }

        [JsonProperty]
        public List<MagnetNotchPair> MagnetNotchPairs { get; private set; }

        [JsonProperty]
        public string NotchDetectionLightSource { get; private set; }
        [JsonProperty]
        public double NotchDetectionExposureTime { get; private set; }

        [JsonProperty]
        public ThermalControl ThermalControlUnit { get; set; }   

        [JsonProperty]
        public CoreDetectionErrorLimit ErrorLimit { get; private set; }

        /// <summary>
        /// Not marked [JsonProperty] but public get/set, so Newtonsoft.Json still reads and writes
        /// it.
        /// </summary>
        public string SerialNumber { get; set; }

        public CoreConfig()
        {           
        }       

        /// <summary>
        /// Check if this core and notch data is from a real fiducial
        /// </summary>
        public bool IsRealCore()
        {
            // With a null list the null-conditional yields null, and null > 0 is false, so a
            // missing list counts the same as an empty one.
            if (this.AlignmentFiducials?.Count > 0) { return true; }

            return false;
        }

        /// <summary>
        /// Convert a position from core coordinates to instrument coordinates
        /// </summary>
        public Point3D CorePositionToInstrumentPosition(Point3D pos)
        {
            // Core-to-instrument conversion is a plain offset with no rotation or scale. With the
            // sample reference (3.34, -32.729, -39.0), fiducial 1 at (-3.34, 18.60, 39.0) maps to
            // (0, -14.129, 0).
            return new Point3D(pos.X + InstrumentReferencePosition.X,
                               pos.Y + InstrumentReferencePosition.Y,
                               pos.Z + InstrumentReferencePosition.Z);
        }

        /// <summary>
        /// Convert a specific axis position from core coordinates to instrument coordinates
        /// </summary>
        public double CorePositionToInstrumentPosition(InstrumentAxis axis, double pos)
        {
            // Any axis other than X, Y or Z falls through the switch, and the value comes back
            // unchanged.
            double result = pos;

            switch (axis)
            {
                case InstrumentAxis.X:
                    result += this.InstrumentReferencePosition.X;
                    break;
                case InstrumentAxis.Y:
                    result += this.InstrumentReferencePosition.Y;
                    break;
                case InstrumentAxis.Z:
                    result += this.InstrumentReferencePosition.Z;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Convert a position from cartridge coordinates to instrument coordinates
        /// </summary>
        public Point3D CartridgePositionToInstrumentPosition(CartridgeConfig cc, Point3D pos)
        {
            // Cartridge positions are offset twice: by the cartridge's core reference and then by
            // the core's instrument reference. Both InstrumentReferencePosition and cc must be
            // non-null.
            return new Point3D(pos.X + InstrumentReferencePosition.X + cc.CoreReferencePosition.X,
                               pos.Y + InstrumentReferencePosition.Y + cc.CoreReferencePosition.Y,
                               pos.Z + InstrumentReferencePosition.Z + cc.CoreReferencePosition.Z);
        }

        /// <summary>
        /// Check if the core type is calibartion core type
        /// </summary>
        public bool IsCalibrationCoreType()
        {
            // Exact, case-sensitive match against the fixed list; a null CoreType gives false.
            // CanBeCalibrated is not consulted here.
            return _calibrationCoreTypes.Any(x => x == this.CoreType); ;
        }

        /// <summary>
        /// Used by serializer to generate a default CoreConfig.json (for testing purposes only)
        /// </summary>
        public void InitializeForJsonCreation()
        {
            // The sample leaves CanBeCalibrated false and ErrorLimit null, so a file written from
            // it has no detection limits.
            Name = "BranoTro EOS-4-Core";
            CoreType = "015";
            CompatibleCartridges = new List<string> { "012", "013", "912" };
            InstrumentReferencePosition = new Point3D(3.34, -32.729, -39.0);
            MagnetSpacing = 3.5;
            SafeYPosition = 25d;
            SafeZones = new List<SafeZone>();
            // Zone for every clamp state: 110 x 1 x 85 from the origin, a thin slab in Y.
            var box3d = new SafeZone(SafeZoneCondition.Any,
                              true,
                              new Box3D(new Point3D(0.0, 0.0, 0.0),
                                      110.0,
                                      1.0,
                                      85.0));
            SafeZones.Add(box3d);
            // When unclamped, X 30..110 is allowed up to Y = 13. The clamped zone below extends
            // the same X/Z footprint to Y = 29.
            box3d = new SafeZone(SafeZoneCondition.Unclamped,
                              true,
                              new Box3D(new Point3D(30.00, 0.00, 0.00),
                                      80.00,
                                      13.00,
                                      85.00));
            SafeZones.Add(box3d);
            box3d = new SafeZone(SafeZoneCondition.Clamped,
                              true,
                              new Box3D(new Point3D(30.00, 0.00, 0.00),
                                      80.00,
                                      29.00,
                                      85.00));
            SafeZones.Add(box3d);

            // Three fiducials forming a right angle: 1 to 2 along X (75.0 apart) and 2 to 3 along
            // Z (52.0 apart). Their count also makes IsRealCore() true.
            AlignmentFiducials = new List<Fiducial> {
                            new Fiducial(Fiducial.FiducialImageShape.Circle,
                                         new Size2D(1.600, 1.600),
                                         new Point3D(-3.34, 18.60, 39.0),
                                         Fiducial.FiducialIndex.Fiducial1),
                            new Fiducial(Fiducial.FiducialImageShape.Circle,
                                         new Size2D(1.600, 1.600),
                                         new Point3D(71.66, 18.60, 39.0),
                                         Fiducial.FiducialIndex.Fiducial2),
                            new Fiducial(Fiducial.FiducialImageShape.Circle,
                                         new Size2D(1.600, 1.600),
                                         new Point3D(71.66, 18.60, -13),
                                         Fiducial.FiducialIndex.Fiducial3) };
            // One scan line per magnet row, at Z = 52, 26, 0 and -26, each running X from -0.5 to
            // 77.
            OpticalPositions = new List<Line3D>
            {
                new Line3D(new Point3D(-0.50, 0.00, 52.000),
                                new Point3D(77.00, 0.00, 52.00)),
                new Line3D(new Point3D(-0.50, 0.00, 26.000),
                                new Point3D(77.00, 0.00, 26.00)),
                new Line3D(new Point3D(-0.50, 0.00, 00.000),
                                new Point3D(77.00, 0.00, +0.00)),
                new Line3D(new Point3D(-0.50, 0.00, -26.00),
                new Point3D(77.00, 0.00, -26.00))

            };
            // Four magnet centres spaced 26 apart in Z, matching the 26-unit pitch of the scan
            // lines.
            MagnetCenterPositionsInZ = new List<Double> { 39.0, 13.0, -13, -39.0 };

            FiducialDetectionLightSource = "Blue";
            FiducialDetectionExposureTime = 200000;

            // Eight pairs in two X columns (about 18.9 and 71.9), two per Z row. Within a row only
            // X differs, by 53.0.
            MagnetNotchPairs = new List<MagnetNotchPair>
            {
                new MagnetNotchPair(1,
                                    new Point3D(18.890, 0.50, 52.0),
                                    new Line3D(new Point3D(18.14,-0.00,42.03),
                                               new Point3D(18.54,-0.40,42.03)),
                                    new Line3D(new Point3D(19.24,-0.40,42.03),
                                               new Point3D(19.64,-0.00,42.03)),
                                    new Line3D(new Point3D(18.36,-0.22,40.00),
                                               new Point3D(19.42,-0.22,40.60)),
                                    new Line3D(new Point3D(18.36,3.28,40.00),
                                               new Point3D(19.42,3.28,40.60))
                                    ),
                new MagnetNotchPair(2,
                                    new Point3D(71.890, 0.50, 52.0),
                                    new Line3D(new Point3D(71.14,-0.00,42.03),
                                               new Point3D(71.54,-0.40,42.03)),
                                    new Line3D(new Point3D(72.24,-0.40,42.03),
                                               new Point3D(72.64,-0.00,42.03)),
                                    new Line3D(new Point3D(71.36,-0.22,40.00),
                                               new Point3D(72.42,-0.22,40.60)),
                                    new Line3D(new Point3D(71.36,3.28,40.00),
                                               new Point3D(72.42,3.28,40.60))
                                    ),
                new MagnetNotchPair(3,
                                    new Point3D(18.890, 0.50, 26.00),
                                    new Line3D(new Point3D(18.14,-0.00,16.03),
                                               new Point3D(18.54,-0.40,16.03)),
                                    new Line3D(new Point3D(19.24,-0.40,16.03),
                                               new Point3D(19.64,-0.00,16.03)),
                                    new Line3D(new Point3D(18.36,-0.22,14.00),
                                               new Point3D(19.42,-0.22,14.60)),
                                    new Line3D(new Point3D(18.36,3.28,14.00),
                                               new Point3D(19.42,3.28,14.60))
                                    ),
                new MagnetNotchPair(4,
                                    new Point3D(71.890, 0.50, 26.00),
                                    new Line3D(new Point3D(71.14,-0.00,16.03),
                                               new Point3D(71.54,-0.40,16.03)),
                                    new Line3D(new Point3D(72.24,-0.40,16.03),
                                               new Point3D(72.64,-0.00,16.03)),
                                    new Line3D(new Point3D(71.36,-0.22,14.00),
                                               new Point3D(72.42,-0.22,14.60)),
                                    new Line3D(new Point3D(71.36,3.28,14.00),
                                               new Point3D(72.42,3.28,14.60))
                                    ),
                new MagnetNotchPair(5,
                                    new Point3D(18.890, 0.50, 00.00),
                                    new Line3D(new Point3D(18.14,-0.00,-9.97),
                                               new Point3D(18.54,-0.40,-9.97)),
                                    new Line3D(new Point3D(19.24,-0.40,-9.97),
                                               new Point3D(19.64,-0.00,-9.97)),
                                    new Line3D(new Point3D(18.36,-0.22,-12.00),
                                               new Point3D(19.42,-0.22,-11.40)),
                                    new Line3D(new Point3D(18.36,3.28,-12.00),
                                               new Point3D(19.42,3.28,-11.40))
                                    ),
                new MagnetNotchPair(6,
                                    new Point3D(71.890, 0.50, 00.00),
                                    new Line3D(new Point3D(71.14,-0.00,-9.97),
                                               new Point3D(71.54,-0.40,-9.97)),
                                    new Line3D(new Point3D(72.24,-0.40,-9.97),
                                               new Point3D(72.64,-0.00,-9.97)),
                                    new Line3D(new Point3D(71.36,-0.22,-12.00),
                                               new Point3D(72.42,-0.22,-11.40)),
                                    new Line3D(new Point3D(71.36,3.28,-12.00),
                                               new Point3D(72.42,3.28,-11.40))
                                    ),
                new MagnetNotchPair(7,
                                    new Point3D(18.890, 0.50, -26.00),
                                    new Line3D(new Point3D(18.14,-0.00,-35.97),
                                               new Point3D(18.54,-0.40,-35.97)),
                                    new Line3D(new Point3D(19.24,-0.40,-35.97),
                                               new Point3D(19.64,-0.00,-35.97)),
                                    new Line3D(new Point3D(18.36,-0.22,-38.00),
                                               new Point3D(19.42,-0.22,-37.40)),
                                    new Line3D(new Point3D(18.36,3.28,-38.00),
                                               new Point3D(19.42,3.28,-37.40))
                                    ),
               new MagnetNotchPair(8,
                                    new Point3D(71.890, 0.50, -26.00),
                                    new Line3D(new Point3D(71.14,-0.00,-35.97),
                                               new Point3D(71.54,-0.40,-35.97)),
                                    new Line3D(new Point3D(72.24,-0.40,-35.97),
                                               new Point3D(72.64,-0.00,-35.97)),
                                    new Line3D(new Point3D(71.36,-0.22,-38.00),
                                               new Point3D(72.42,-0.22,-37.40)),
                                    new Line3D(new Point3D(71.36,3.28,-38.00),
                                               new Point3D(72.42,3.28,-37.40))
                                    )
            };

            NotchDetectionLightSource = "Green";
            NotchDetectionExposureTime = 100;

            // Default ThermalControl: HasThermalControl is false and the devices and temperature
            // list are null.
            ThermalControlUnit = new ThermalControl();

            // Empty serial number; the sample config is not tied to a specific core.
            SerialNumber = "";
        }
    }

    /// <summary>
    /// Serialized as the EnumMember strings, not as integers, so renaming a value changes the JSON.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SafeZoneCondition
    {
        [EnumMember(Value = "Any")]
        Any,
        [EnumMember(Value = "Clamped")]
        Clamped,
        [EnumMember(Value = "Unclamped")]
        Unclamped,
    }

    /// <summary>
    /// Defines the instrument safe zone as a <see cref="Box3D"/> related to <see cref="InstrumentAxis"/>
    /// </summary>
    /// <seealso cref="BranoTro.Common.Box3D" />
    public class SafeZone : Box3D
    {
        /// <summary>
        /// Gets the zone condition.
        /// </summary>
        /// <value>
        /// The condition.
        /// </value>
        [JsonProperty]
        public SafeZoneCondition Condition { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the zone is defined as device coordinates.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is device coordinate; otherwise, <c>false</c>.
        /// </value>
        [JsonProperty]
        public bool IsDeviceCoordinate { get; private set; } = true;

        public SafeZone()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SafeZone"/> class.
        /// </summary>
        /// <param name="condition">The condition.</param>
        /// <param name="IsDeviceCoordinate">if set to <c>true</c> [is device coordinate].</param>
        /// <param name="zone">The <see cref="Box3D"/> defining the safe zone.</param>
        public SafeZone(SafeZoneCondition condition,
                        bool IsDeviceCoordinate,
                        Box3D zone) :
                            base(zone.Origin, zone.XSize, zone.YSize, zone.ZSize)
        {
            Condition = condition;
            // The parameter shares the property's name, so "this." is needed to assign the
            // property rather than the parameter.
            this.IsDeviceCoordinate = IsDeviceCoordinate;
        }

        /// <summary>
        /// Creates a copy of this instance.
        /// </summary>
        /// <returns>a copy</returns>
        public SafeZone Copy()
        {
            // Builds the copy field by field through the parameterless constructor. Origin gets
            // its own Copy() so the new zone does not share the origin object.
            var zone = new SafeZone();
            zone.Condition = Condition;
            zone.IsDeviceCoordinate = IsDeviceCoordinate;

            zone.XSize = XSize;
            zone.YSize = YSize;
            zone.ZSize = ZSize;

            zone.Origin = Origin.Copy();

            return zone;
        }
    }

    /// <summary>
    /// Enumerators of predefined Temperatures used in protocols or incubations
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Temperature
    {
        /// <summary>
        /// -999 is a sentinel for "no temperature"; it is never a real setpoint. The other values
        /// equal their degrees Celsius.
        /// </summary>
        [EnumMember(Value = "Invalid")]
        Invalid = -999,
        [EnumMember(Value = "Ambient")]
        Ambient = 25,

        [EnumMember(Value = "4C")]
        T4C = 4,
        [EnumMember(Value = "10C")]
        T10C = 10,
        [EnumMember(Value = "15C")]
        T15C = 15,
        [EnumMember(Value = "20C")]
        T20C = 20,
        [EnumMember(Value = "37C")]
        T37C = 37,
    }

    /// <summary>
    /// TemperatureControlParameters to all perform the following functions in Defaults.Core.json:
    /// *define a protocol temperature
    /// *define TEC behavior required to reach that temperature
    /// *define AirCon behavior associated with TEC behavior
    /// </summary>
    public class TemperatureControlParameters
    {
        /// <summary>
        /// The temperature that will be established by TEC control with
        /// the TEC control setpoint.  Defines protocol incubation temperatures.
        /// </summary>
        /// <value>
        /// protocol temperature
        /// </value>
        [JsonProperty]
        public Temperature ProtocolTemperature { get; private set; }

        /// <summary>
        /// The temperature to set the TEC control
        /// </summary>
        /// <value>
        /// temperature control value
        /// </value>
        [JsonProperty]
        public double ControlTemperature { get; private set; }

        /// <summary>
        /// The approaching temperature of the AirCon.
        /// </summary>
        /// <value>
        /// approaching temperataure
        /// </value>
        [JsonProperty]
        public double AirCondTemperature { get; private set; }

        /// <summary>
        /// The highest temperature at which the core is ready for analysis
        /// </summary>
        [JsonProperty]
        public double ReadyTemperatureMax { get; private set; }

        /// <summary>
        /// The lowest temperature at which the core is ready for analysis
        /// </summary>
        [JsonProperty]
        public double ReadyTemperatureMin { get; private set; }

        /// <summary>
        /// The max duration to wait for temperature to move from the original to 
        /// the target temperature, in Seconds
        /// </summary>
        /// <value>
        /// time to wait
        /// </value>
        [JsonProperty]
        public double MaximumWaitDuration { get; private set; }

        /// <summary>
        /// The acceptable deviation.
        /// A way to skip the waiting before moving on  
        /// </summary>
        /// <value>
        /// The allowable deviation.
        /// </value>
        [JsonProperty]
        public double AllowableDeviation { get; set; }


        /// <summary>
        /// Identified if the temperature is required
        /// </summary>
        /// <value>
        /// `true` if required; otherwise, `false`
        /// </value>
        [JsonProperty]
        public bool RequireControl { get; private set; }

        /// <summary>
        /// Post heating steps, Item2 is TEC setPoint
        /// for core temperature control
        /// </summary>
        /// <value>
        /// temperature control setpoint 
        /// </value>
        [JsonProperty]
        public List<Tuple<double, double>> PostHeatingProcedure { get; private set; }

        /// <summary>
        /// Gets the name of the protocol incubation temperature.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [JsonIgnore]
        public string Name
        {
            get
            {
                // Ambient is tested before the numeric format, so it reads "Ambient" and not
                // "25°C". Invalid gives an empty string, and the rest give the enum value, e.g.
                // T37C gives "37°C".
                if (ProtocolTemperature == Temperature.Ambient)
                    return "Ambient";
                else if (ProtocolTemperature == Temperature.Invalid)
                    return "";
                else
                    return $"{(int)ProtocolTemperature}°C";
            }
        }

        /// <summary>
        /// Converts the named temperature into a protocol temperature name string
        /// </summary>
        /// <param name="temp">The temp.</param>
        /// <returns>name of the protocol temperature</returns>
        public static string TemperatureName(Temperature temp)
        {
            // The private setter is reachable here because the call is inside the class. This
            // builds a throwaway instance only to reuse Name.
            var tc = new TemperatureControlParameters() { ProtocolTemperature = temp };
            return tc.Name;
        }
    }

    [Serializable]
    public class TemperatureControlDevice
    {
        [JsonProperty]
        public byte Address { get; private set; }

        [JsonProperty]
        public List<byte> Channels { get; private set; }


        public override bool Equals(object obj)
        {
            // Comparing GetType() means a subclass instance is never equal to a base instance,
            // even with the same data.
            if ((obj == null) || !this.GetType().Equals(obj.GetType()))
            {
                return false;
            }
            else
            {
                TemperatureControlDevice device = (TemperatureControlDevice)obj;
                // Channels must be non-null on both sides, because SequenceEqual throws on a null
                // sequence. Channel order matters.
                return (Address == device.Address) && this.Channels.SequenceEqual(device.Channels);
            }

        }
        public override int GetHashCode()
        {
            // The hash uses Address only, so objects that compare equal always share a hash.
            // Devices on one address with different channels collide but are not equal.
            return Address.GetHashCode();
        }

    }

    /// <summary>
    /// Defines the cores TEC and AirCond device addresses and Temperature Control Paremeters
    /// </summary>
    public class ThermalControl
    {
        /// <summary>
        /// `true` if core uses active thermal control; otherwise, `false`
        /// </summary>
        [JsonProperty]
        public bool HasThermalControl { get; private set; }

        /// <summary>
        /// TEC control device address
        /// </summary>
        [JsonProperty]
        public TemperatureControlDevice MainControlDevice { get; private set; }

        /// <summary>
        /// AirCon control device address
        /// </summary>
        [JsonProperty]
        public TemperatureControlDevice AirCondControlDevice { get; private set; }

        /// <summary>
        /// Temperature Control Parameters for every supported protocol temperature
        /// </summary>
        [JsonProperty]
        public List<TemperatureControlParameters> IncubationTemperatures { get; private set; }
    }


}
