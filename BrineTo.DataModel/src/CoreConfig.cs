/*
 * Describes a core as configuration data: its offset in instrument coordinates, safe zones,
 * fiducials, optical lines, magnet notch geometry, light and exposure settings, thermal control,
 * sensors and detection error limits. CoreConfig.Open deserializes a file and then, if a thermal
 * control unit is present, has it update its temperature protocols from that file's directory;
 * deserializing directly skips that second step. InitializeForJsonCreation fills an instance with
 * a complete set of fixed values. Static helpers classify hardware ID strings by prefix against
 * fixed core-type lists. DetectedMagnetNotchPair adds measured values to the design notch geometry
 * and copies itself through a JSON round trip, SafeZone adds a condition to a box, and
 * BranoTroTask holds task settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using Newtonsoft.Json;


namespace BrineTo.DataModel
{
    /// <summary>
    /// Design geometry of one magnet notch pair. The setters are protected and marked JsonProperty
    /// so the serializer can fill them, and so DetectedMagnetNotchPair can assign them in its copy
    /// constructor.
    /// </summary>
    public class MagnetNotchPair
    {
        [JsonProperty] public int PairID { get; protected set; }
        // positions and sizes as defined by the design drawings
        [JsonProperty] public Point3D LowerNotchImagingPosition { get; protected set; }
        [JsonProperty] public Line3D LowerNotchLeft { get; protected set; }
        [JsonProperty] public Line3D LowerNotchRight { get; protected set; }
        [JsonProperty] public Line3D LowerNotchBottom { get; protected set; }
        [JsonProperty] public Line3D UpperNotchTop { get; protected set; }

        public MagnetNotchPair()
        { }
        public MagnetNotchPair(int pairID, Point3D imgPos, Line3D lowerLeft, Line3D lowerRight, Line3D lowerBottom, Line3D upperTop)
        {
            PairID = pairID;
            LowerNotchImagingPosition = imgPos;
            LowerNotchLeft = lowerLeft;
            LowerNotchRight = lowerRight;
            LowerNotchBottom = lowerBottom;
            UpperNotchTop = upperTop;
        }

        /// <summary>
        /// Measures from the right edge's B endpoint X to the left edge's A endpoint X. Math.Abs
        /// makes the order of those two points irrelevant. For pair 1 in InitializeForJsonCreation
        /// this is |19.64 - 18.14| = 1.5.
        /// </summary>
        public double GetLowerNotchTopWidth()
        {
            return Math.Abs(LowerNotchRight.B.X - LowerNotchLeft.A.X);
        }
        /// <summary>
        /// Vertical distance from the bottom edge's A point Y to the left edge's A point Y. For
        /// pair 1 this is |-0.22 - 0| = 0.22, and every pair in InitializeForJsonCreation gives the
        /// same value.
        /// </summary>
        public double GetLowerNotchHeight()
        {
            return Math.Abs(LowerNotchBottom.A.Y - LowerNotchLeft.A.Y);
        }
    }

    /// <summary>
    /// The Detected* properties are public and settable without JsonProperty, and they take part in
    /// the JSON round trip that Copy relies on. They start at 0 or null until detection code sets
    /// them.
    /// </summary>
    public class DetectedMagnetNotchPair : MagnetNotchPair
    {
        public Point3D DetectedLowerNotchImagingPosition { get; set; }
        public double DetectedLowerNotchLeftInX { get; set; }
        public double DetectedLowerNotchTopInY { get; set; }
        public double DetectedLowerNotchTopLeftInF { get; set; }
        public double DetectedLowerNotchBottomImagingPositionOffset { get; set; }
        public double DetectedLowerNotchBottomInY { get; set; }
        public double DetectedLowerNotchBottomInF { get; set; }
        public Point3D DetectedUpperNotchImagingPosition { get; set; }
        public double DetectedUpperNotchTopInY { get; set; }
        public double DetectedUpperNotchTopInF { get; set; }
        public double DetectedUpperTopAndLowerBottomSpacing { get; set; }
        public double DetectedExposureTime { get; set; }

        public DetectedMagnetNotchPair()
        { }

        /// <summary>
        /// Calls Copy on each design geometry member instead of assigning the reference taken from
        /// mnp. The Detected* values stay at their defaults, and a null geometry member in mnp
        /// would throw here.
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

        /// <summary>
        /// Makes the copy by serializing this instance to JSON and parsing the result back. Only
        /// what the serializer writes and reads survives, which covers the base geometry and the
        /// detected values.
        /// </summary>
        public DetectedMagnetNotchPair Copy()
        {
            return Serialization.FromJson<DetectedMagnetNotchPair>(Serialization.ToJson(this));
        }
    }

    /// <summary>
    /// Limits used to judge core detection results. The setters are private with JsonProperty, so
    /// the values can only come from JSON. A default-constructed instance has zeros and null
    /// ranges.
    /// </summary>
    public class CoreDetectionErrorLimit
    {
        [JsonProperty] public double MaxTransformError { get; private set; }
        [JsonProperty] public double MaxTilt { get; private set; }
        [JsonProperty] public double MaxScanLineDeviation { get; private set; }
        [JsonProperty] public double MaxTopBottomMagnetZDifference { get; private set; }
        [JsonProperty] public Range BottomMagnetOffsetRange { get; private set; }
        [JsonProperty] public Range TopBottomMagnetGapRange { get; private set; }

        [JsonProperty] public double ZDifferenceErrorRetryYOffset { get; private set; }

        public CoreDetectionErrorLimit()
        { }
    }

    /// <summary>
    /// Configuration for one core, read with Open or filled by InitializeForJsonCreation. Most
    /// setters are private, so outside this class the values come only from JSON.
    /// ThermalControlUnit and SerialNumber are the two publicly settable exceptions.
    /// </summary>
    public class CoreConfig
    {
        [JsonProperty] public string Name { get; private set; }                         // Core Name String
        [JsonProperty] public string CoreType { get; private set; }                     // this is a hardware id for a standard core
        [JsonProperty] public bool CanBeCalibrated { get; private set; }                // this field is for distinguish calibration from dynamic with CoreType
        [JsonProperty] public bool Clampable { get; private set; }                      // hardware clamping system
        [JsonProperty] public List<string> CompatibleCartridges { get; private set; }  // List of valid cartrigdes that could be placed in this core
        [JsonProperty] public Point3D InstrumentReferencePosition { get; private set; }// Instrument Position of the Core zero
        [JsonProperty] public double MagnetSpacing { get; private set; }                // Physical core dimension, distance between magnets
        [JsonProperty] public double SafeYPosition { get; private set; }                // Y position instrument must be in for core move
        [JsonProperty] public List<SafeZone> SafeZones { get; private set; }
        [JsonProperty] public List<Fiducial> AlignmentFiducials { get; private set; }   // Optical alignment fiducials
        [JsonProperty] public List<Line3D> OpticalPositions { get; private set; }       // Optical Positions
        [JsonProperty] public List<double> MagnetCenterPositionsInZ { get; private set; }    // Optical Focus Positions
        [JsonProperty] public string FiducialDetectionLightSource { get; private set; } // Fiducial center detection light
        [JsonProperty] public double FiducialDetectionExposureTime { get; private set; }
        [JsonProperty] public List<MagnetNotchPair> MagnetNotchPairs { get; private set; }  // center of the magnet alignment notch, relative to CorePosition
        [JsonProperty] public string NotchDetectionLightSource { get; private set; }        // Notch center detection light
        [JsonProperty] public double NotchDetectionExposureTime { get; private set; }
        [JsonProperty] public ThermalControl ThermalControlUnit { get; set; }
        [JsonProperty] public List<DeviceSensor> DeviceSensors { get; private set; }
        [JsonProperty] public CoreDetectionErrorLimit ErrorLimit { get; private set; }
        public string SerialNumber { get; set; }

        // construction protocols ( initializing data )
        public CoreConfig()
        { }

        /// <summary>
        /// A core counts as real when it has at least one alignment fiducial. For a null list,
        /// null?.Count &gt; 0 evaluates to false, and an empty list also gives false.
        /// </summary>
        public bool IsRealCore()
        {
            return AlignmentFiducials?.Count > 0;
        }

        /// <summary>
        /// Core-to-instrument conversion adds InstrumentReferencePosition to each axis. With the
        /// values from InitializeForJsonCreation, core (0,0,0) becomes instrument (3.34, -32.729,
        /// -39).
        /// </summary>
        public Point3D CorePositionToInstrumentPosition(Point3D pos)
        {
            return new Point3D(pos.X + InstrumentReferencePosition.X, pos.Y + InstrumentReferencePosition.Y, pos.Z + InstrumentReferencePosition.Z);
        }

        /// <summary>
        /// Single-axis form of the same offset. An axis other than X, Y or Z returns pos unchanged.
        /// </summary>
        public double CorePositionToInstrumentPosition(InstrumentAxis axis, double pos)
        {
            double newPos = pos;
            if (axis == InstrumentAxis.X)
                newPos += InstrumentReferencePosition.X;
            else if (axis == InstrumentAxis.Y)
                newPos += InstrumentReferencePosition.Y;
            else if (axis == InstrumentAxis.Z)
                newPos += InstrumentReferencePosition.Z;
            return newPos;
        }

        /// <summary>
        /// Chains two offsets: the cartridge's CoreReferencePosition takes a cartridge point into
        /// core space, and InstrumentReferencePosition takes that into instrument space.
        /// </summary>
        public Point3D CartridgePositionToInstrumentPosition(CartridgeConfig cc, Point3D pos)
        {
            return new Point3D(pos.X + InstrumentReferencePosition.X + cc.CoreReferencePosition.X,
                                pos.Y + InstrumentReferencePosition.Y + cc.CoreReferencePosition.Y,
                                pos.Z + InstrumentReferencePosition.Z + cc.CoreReferencePosition.Z);
        }

        /// <summary>
        /// These static lookup values are private and JsonIgnore, so they are never read from or
        /// written to a config file.
        /// </summary>
        [JsonIgnore]
        static private List<string> _opticalCalibrationCoreTypes { get; } = new List<string> { "405", "406" };

        [JsonIgnore]
        static private List<string> _coreTypes { get; } = new List<string> { "200", "201", "202", "405", "406", "407" };

        [JsonIgnore]
        static private string _magnetOffsetTestCoreType { get; } = "407";

        /// <summary>
        /// The instance check needs CoreType to equal a list entry exactly, while the static
        /// overload only checks the prefix. CoreType "4051" therefore fails here but passes the
        /// static version.
        /// </summary>
        public bool IsOpticalCalibrationCoreType() => _opticalCalibrationCoreTypes.Any(x => x == this.CoreType);

        /// <summary>
        /// Check if a core is an optical calibration core based on its hardware ID.
        /// </summary>
        /// <param name="core_id">
        /// HardwareID of the core
        /// </param>
        /// <returns></returns>
        static public bool IsOpticalCalibrationCoreType(string core_id)
        {
            // A null or empty ID is rejected before StartsWith, which would throw on null.
            if (string.IsNullOrEmpty(core_id))
                return false;
            // Prefix test: "405A" matches "405", but "40" does not, because the ID must begin with
            // the whole type string.
            foreach (string ctype in _opticalCalibrationCoreTypes)
                if (core_id.StartsWith(ctype)) return true;
            return false;
        }

        /// <summary>
        /// Check if a hardware id is a core; The core ID strings are used in the class
        /// CoreWrapper
        /// </summary>
        /// <param name="hwid"></param>
        /// <returns></returns>
        static public bool IsCoreHardwareID(string hwid)
        {
            if (string.IsNullOrEmpty(hwid))
                return false;
            // Matches any ID that begins with one of the six listed types. The "015" that
            // InitializeForJsonCreation assigns as CoreType begins with none of them, so
            // IsCoreHardwareID("015") returns false.
            foreach (string ctype in _coreTypes)
                if (hwid.StartsWith(ctype)) return true;
            return false;
        }

        /// <summary>
        /// Exact string match on "407". IsAlwaysInClampedState returns this same result.
        /// </summary>
        public bool IsMagnetOffsetTestCoreType() => CoreType == _magnetOffsetTestCoreType;

        /// <summary>
        /// Check the core is always in clamped state
        /// </summary>
        /// <returns></returns>
        public bool IsAlwaysInClampedState() => IsMagnetOffsetTestCoreType();

        /// <summary>
        /// Check if this core with the hardware ID is a magnet offset test core.
        /// </summary>
        /// <param name="core_id"></param>
        /// <returns></returns>
        static public bool IsMagnetOffsetTestCoreType(string core_id)
        {
            if (string.IsNullOrEmpty(core_id))
                return false;

            // Prefix test, so any ID starting with "407" qualifies.
            return core_id.StartsWith(_magnetOffsetTestCoreType);
        }

        /// <summary>
        /// Overwrites every JSON-backed property except ErrorLimit with fixed values and sets
        /// SerialNumber to an empty string. ErrorLimit is not assigned here and keeps whatever
        /// value the instance already had.
        /// </summary>
        public void InitializeForJsonCreation()
        {
            Name = "BranoTro EOS-4-Core";
            CoreType = "015";
            CanBeCalibrated = false;
            Clampable = false;
            CompatibleCartridges = new List<string> { "012", "013", "912" };
            InstrumentReferencePosition = new Point3D(3.34, -32.729, -39);
            MagnetSpacing = 3.5;
            SafeYPosition = 25;

            // Three zones are added in order: Any, Unclamped and Clamped. Each is built from a
            // Box3D origin plus X, Y and Z sizes, and the Unclamped and Clamped zones share an
            // origin and differ only in Y size (13 vs 29).
            SafeZones = new List<SafeZone>();
            var zone = new SafeZone(SafeZoneCondition.Any, true, new Box3D(new Point3D(0, 0, 0), 110, 1, 85));
            SafeZones.Add(zone);
            zone = new SafeZone(SafeZoneCondition.Unclamped, true, new Box3D(new Point3D(30, 0, 0), 80, 13, 85));
            SafeZones.Add(zone);
            zone = new SafeZone(SafeZoneCondition.Clamped, true, new Box3D(new Point3D(30, 0, 0), 80, 29, 85));
            SafeZones.Add(zone);

            // Three fiducials are added, so IsRealCore returns true after this method runs.
            AlignmentFiducials = new List<Fiducial>
            {
                new Fiducial(Fiducial.FiducialImageShape.Circle, new Size2D(1.6,1.6), new Point3D(-3.34, 18.6, 39), Fiducial.FiducialIndex.Fiducial1),
                new Fiducial(Fiducial.FiducialImageShape.Circle, new Size2D(1.6,1.6), new Point3D(71.66, 18.6, 39), Fiducial.FiducialIndex.Fiducial2),
                new Fiducial(Fiducial.FiducialImageShape.Circle, new Size2D(1.6,1.6), new Point3D(71.66, 18.6, -13), Fiducial.FiducialIndex.Fiducial3),
            };

            // Four optical lines span X -0.5 to 77 at Z 52, 26, 0 and -26. Each entry of
            // MagnetCenterPositionsInZ sits 13 below the matching line: 52-13=39, 26-13=13,
            // 0-13=-13, -26-13=-39.
            OpticalPositions = new List<Line3D>
            {
                new Line3D(new Point3D(-0.5,0,52), new Point3D(77,0,52)),
                new Line3D(new Point3D(-0.5,0,26), new Point3D(77,0,26)),
                new Line3D(new Point3D(-0.5,0,0), new Point3D(77,0,0)),
                new Line3D(new Point3D(-0.5,0,-26), new Point3D(77,0,-26))
            };
            MagnetCenterPositionsInZ = new List<double> { 39, 13, -13, -39 };

            FiducialDetectionLightSource = "Blue";
            FiducialDetectionExposureTime = 200000;

            // Eight pairs, two per optical Z level, at imaging X 18.89 and 71.89, which are 53
            // apart. Each imaging Z equals one of the OpticalPositions Z values, and the notch
            // lines lie about 10 lower in Z (for example 52 against 42.03).
            MagnetNotchPairs = new List<MagnetNotchPair>
            {
                new MagnetNotchPair(1, new Point3D(18.89,0.5,52), new Line3D(new Point3D(18.14,0,42.03),new Point3D(18.54,-0.4,42.03)), 
                                 new Line3D(new Point3D(19.24,-0.4,42.03),new Point3D(19.64,0,42.03)),new Line3D(new Point3D(18.36,-0.22,40), new Point3D(19.42,-0.22,40.6)),
                                 new Line3D(new Point3D(18.36,3.28,40),new Point3D(19.42,3.28,40.6)) ),
                new MagnetNotchPair(2, new Point3D(71.89,0.5,52), new Line3D(new Point3D(71.14,0,42.03),new Point3D(71.54,-0.4,42.03)),
                                 new Line3D(new Point3D(72.24,-0.4,42.03),new Point3D(72.64,0,42.03)), new Line3D(new Point3D(71.36,-0.22,40), new Point3D(72.42,-0.22,40.6)),
                                 new Line3D(new Point3D(71.36,3.28,40), new Point3D(72.42,3.28,40.6)) ),
                new MagnetNotchPair(3, new Point3D(18.89,0.5,26), new Line3D(new Point3D(18.14,0,16.03),new Point3D(18.54,-0.4,16.03)),
                                 new Line3D(new Point3D(19.24,-0.4,16.03),new Point3D(19.64,0,16.03)), new Line3D(new Point3D(18.36,-0.22,14), new Point3D(19.42,-0.22,14.6)),
                                 new Line3D(new Point3D(18.36,3.28,14), new Point3D(19.42,3.28,14.6)) ),
                new MagnetNotchPair(4, new Point3D(71.89,0.5,26), new Line3D(new Point3D(71.14,0,16.03),new Point3D(71.54,-0.4,16.03)),
                                 new Line3D(new Point3D(72.24,-0.4,16.03),new Point3D(72.64,0,16.03)), new Line3D(new Point3D(71.36,-0.22,14), new Point3D(72.42,-0.22,14.6)),
                                 new Line3D(new Point3D(71.36,3.28,14), new Point3D(72.42,3.28,14.6)) ),
                new MagnetNotchPair(5, new Point3D(18.89,0.5,0), new Line3D(new Point3D(18.14,0,-9.97),new Point3D(18.54,-0.4,-9.97)),
                                 new Line3D(new Point3D(19.24,-0.4,-9.97),new Point3D(19.64,0,-9.97)), new Line3D(new Point3D(18.36,-0.22,-12), new Point3D(19.42,-0.22,-11.4)),
                                 new Line3D(new Point3D(18.36,3.28,-12), new Point3D(19.42,3.28,-11.4)) ),
                new MagnetNotchPair(6, new Point3D(71.89,0.5,0), new Line3D(new Point3D(71.14,0,-9.97),new Point3D(71.54,-0.4,-9.97)),
                                 new Line3D(new Point3D(72.24,-0.4,-9.97),new Point3D(72.64,0,-9.97)), new Line3D(new Point3D(71.36,-0.22,-12), new Point3D(72.42,-0.22,-11.4)),
                                 new Line3D(new Point3D(71.36,3.28,-12), new Point3D(72.42,3.28,-11.4)) ),
                new MagnetNotchPair(7, new Point3D(18.89,0.5,-26), new Line3D(new Point3D(18.14,0,-35.97),new Point3D(18.54,-0.4,-35.97)),
                                 new Line3D(new Point3D(19.24,-0.4,-35.97),new Point3D(19.64,0,-35.97)), new Line3D(new Point3D(18.36,-0.22,-38), new Point3D(19.42,-0.22,-37.4)),
                                 new Line3D(new Point3D(18.36,3.28,-38), new Point3D(19.42,3.28,-37.4)) ),
                new MagnetNotchPair(8, new Point3D(71.89,0.5,-26), new Line3D(new Point3D(71.14,0,-35.97),new Point3D(71.54,-0.4,-35.97)),
                                 new Line3D(new Point3D(72.24,-0.4,-35.97),new Point3D(72.64,0,-35.97)), new Line3D(new Point3D(71.36,-0.22,-38), new Point3D(72.42,-0.22,-37.4)),
                                 new Line3D(new Point3D(71.36,3.28,-38), new Point3D(72.42,3.28,-37.4)) ),
            };

            NotchDetectionLightSource = "Green";
            NotchDetectionExposureTime = 100;

            // Builds one temperature profile entry made of a two-step main protocol and a two-step
            // post protocol, and passes both to TemperatureControlParameters together.
            List<TemperatureControlParameters> tempProfile = new List<TemperatureControlParameters>();
            List<ThermalStep> tpStep = new List<ThermalStep>();
            tpStep.Add( new ThermalStep("1", "AirCond", new[] { 1 }, new[] { 0.5 },
                                        new[] { new Range(0, 0.75) }, new[] { new Range(0, 2.5) }, FanOnWhen.CurrentToTarget, 3000, 1200, 0, null, false, false));

            tpStep.Add( new ThermalStep("2", "Main", new[] { 1, 2 }, new[] { 2.0, 2.5 }, new[] { new Range(0, 2.25), new Range(0, 2.75) },
                        new[] { new Range(0, 4.0), new Range(0, 4.5) }, FanOnWhen.PreviousToTarget, 7000, 1200, 300, null, false, false));

            List<ThermalStep> postStep = new List<ThermalStep>();
            postStep.Add(new ThermalStep("3", "AirCond", new[] { 1 }, new[] { 10.0 },
                                        new[] { new Range(0, 10.25) }, new[] { new Range(9.0, 12.0) }, FanOnWhen.CurrentToTarget, 2000, 60, 0));

            postStep.Add(new ThermalStep("4", "Main", new[] { 1, 2 }, new[] { 10.0, 10.0 }, new[] { new Range(0, 20.0), new Range(0, 20.0) },
                        new[] { new Range(10.0, 12.0), new Range(10.0, 12.0) }, FanOnWhen.PreviousToTarget, 5000, 60, 1800));

            var protocol = new TemperatureControlProtocol("main", 1, tpStep);
            var postProtocol = new TemperatureControlProtocol("post main", 1, postStep);

            var tempParam = new TemperatureControlParameters((Temperature)10, true, protocol, postProtocol);
            tempProfile.Add(tempParam);

            // Tec mode
            List<ITecParam> oneTECParam = new List<ITecParam>();
            // A single TEC parameter goes to headTEC, while armTEC uses its default constructor.
            // Both devices and the profile then go to the ThermalControl constructor.
            oneTECParam.Add(new FloatTECParam("a", (ushort)1, false, false, false, float.NaN));
            TemperatureControlDevice headTEC = new TemperatureControlDevice(2, new List<byte>() { 1, 2 }, oneTECParam);
            TemperatureControlDevice armTEC = new TemperatureControlDevice();
            ThermalControlUnit = new ThermalControl(true, headTEC, armTEC, tempProfile);

            // The list is created before any sensor is added, because Add on the previous value,
            // which may be null, could throw.
            SerialNumber = "";
            DeviceSensors = new List<DeviceSensor> { };


            // Five sensors are added in order. Each pairs a TCMDataLabels entry with a
            // LinearConversion, a unit and a sensor type, then a device name and input kind; some
            // calls also give two numbers.
            var sensor = new DeviceSensor(TCMDataLabels.InstrumentTemperature, 0, new LinearConversion("°C", new List<double> { 0, 1 }),
                "°C", SensorType.Temperature, "TEC", "Channel", 2, 1045);
            DeviceSensors.Add(sensor);
            sensor = new DeviceSensor(TCMDataLabels.ACOutputTemperature, 0, new LinearConversion("°C", new List<double> { 0, 1 }),
                "°C", SensorType.Temperature, "TEC", "Channel", 2, 1044);
            DeviceSensors.Add(sensor);

            sensor = new DeviceSensor(TCMDataLabels.InstrumentHumidity, 0, new LinearConversion("%", new List<double> { -12.5, 0.06471306471306472 }),
                "%", SensorType.Humidity, "Trinamic", "Analog Input");
            DeviceSensors.Add(sensor);
            sensor = new DeviceSensor(TCMDataLabels.ACOutputHumidity, 0, new LinearConversion("", new List<double> { 0, 100 }),
                "", SensorType.Humidity, "TEC", "GPIO", 6, 52103);
            DeviceSensors.Add(sensor);

            sensor = new DeviceSensor(TCMDataLabels.Moisture, 0, new LinearConversion("", new List<double> { 0, 100 }),
                "", SensorType.Humidity, "TEC", "GPIO", 8, 52103);
            DeviceSensors.Add(sensor);
        }

        /// <summary>
        /// Loads a config from a JSON file. The thermal protocols are updated only after
        /// deserialization, with the config file's directory passed in, and only when a thermal
        /// control unit is present. A config without one is returned exactly as read.
        /// </summary>
        public static CoreConfig Open(string filename)
        {
            var coreConfig = Serialization.FromJsonFile<CoreConfig>(filename);

            if (coreConfig.ThermalControlUnit != null)
            {
                string dir = Path.GetDirectoryName(filename);
                coreConfig.ThermalControlUnit.UpdateTemperatureProtocols(dir);
            }

            return coreConfig;
        }
    }

    /// <summary>
    /// A Box3D that also carries the clamp condition it applies to, plus a flag for whether its
    /// coordinates are in device or core space.
    /// </summary>
    public class SafeZone : Box3D
    {
        [JsonProperty] public SafeZoneCondition Condition { get; private set; }
        // Whether the zone is presented in the Device space or the Core space
        [JsonProperty] public bool IsDeviceCoordinate { get; private set; } = true;

        public SafeZone()
        { }

        /// <summary>
        /// The parameter shares the property's name, so this. is needed; without it the assignment
        /// would set the parameter to itself and leave the property at its default true.
        /// </summary>
        public SafeZone(SafeZoneCondition condition, bool IsDeviceCoordinate, Box3D zone) : base(zone.Origin, zone.XSize, zone.YSize, zone.ZSize)
        {
            Condition = condition;
            this.IsDeviceCoordinate = IsDeviceCoordinate;
        }

        /// <summary>
        /// Builds a new zone by copying each field. The origin goes through Origin.Copy rather than
        /// being shared by reference, and the result is a SafeZone rather than a bare Box3D.
        /// </summary>
        public SafeZone Copy()
        {
            return new SafeZone()
            {
                Condition = this.Condition,
                IsDeviceCoordinate = this.IsDeviceCoordinate,
                XSize = this.XSize, YSize = this.YSize, ZSize = this.ZSize,
                Origin = this.Origin.Copy()
            };
        }
    }

    /// <summary>
    /// Settings for one task request. ScheduledRunTime is a public field, not a property, unlike
    /// the other members.
    /// </summary>
    public class BranoTroTask
    {
        public BranoTroTaskType TaskType { get; set; }
        public string Notification { get; set; }
        public bool AllowDuplicateTasks { get; set; }
        public bool Silent { get; set; }
        public DateTimeOffset? ScheduledRunTime;
        public double Duration { get; set; }

        /// <summary>
        /// With only the two required arguments, a task disallows duplicates, is not silent, has no
        /// scheduled time and has zero duration.
        /// </summary>
        public BranoTroTask(BranoTroTaskType type, string notification, bool allowDuplicate = false, bool silent = false, DateTimeOffset? scheduledRunTime = null, double duration = 0)
        {
            TaskType = type;
            Notification = notification;
            AllowDuplicateTasks = allowDuplicate;
            Silent = silent;
            ScheduledRunTime = scheduledRunTime;
            Duration = duration;
        }
    }
}
