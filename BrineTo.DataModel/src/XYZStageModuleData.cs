/*
 * Stage configuration that maps each instrument axis to a device ID, device axis index, origin,
 * direction and move sequence, and converts points and boxes between device and instrument
 * coordinates. XAxis, YAxis and ZAxis read the list at positions 0 to 2, while the per-axis
 * conversions index it by the cast axis value, so the list must be kept in that order. Move and
 * home orders come from sorting the same list by MoveSequence. Most members need InstrumentAxes to
 * be filled by InitWithDefault or by deserialization first.
 */
using System.Collections.Generic;
using System.Linq;
using BranoTro.Common;
using Newtonsoft.Json;

namespace BrineTo.DataModel
{
    [System.Serializable]
    public class XYZStageModuleData : ModuleData
    {
        /// <summary>
        /// COM Port
        /// </summary>
        public string COMPort { get; set; }
        /// <summary>
        /// The private setter, together with JsonProperty, lets a saved value replace this default
        /// on load; InitWithDefault writes the same default again.
        /// </summary>
        [JsonProperty]
        public string DeviceDatabaseFilename { get; private set; } =
            @"c:\GartaTro\DeviceData\mimelia-devices-v6_(53024-53025-53114)_FW_v7.31_to_v7.41.sqlite";
        /// <summary>
        /// Computed on every read and never serialized.
        /// </summary>
        [JsonIgnore]
        public string HistoricalDeviceDatabaseFilename { get { return @"c:\GartaTro\DeviceData\Mimelia-devices-v5-for-fw-7.31.sqlite"; } }

        /// <summary>
        /// operation speed
        /// </summary>
        public int OperationSpeed { get; set; }
        /// <summary>
        /// Each entry describes one axis, and the position in the list matters, as the axis getters
        /// and the conversions index it directly.
        /// </summary>
        public List<AxisData> InstrumentAxes { get; set; }
        /// <summary>
        /// [mm]
        /// </summary>
        public double CloseToTargetThreshold { get; set; }
        public double CloseToNonImagingTargetThreshold { get; set; }
        /// <summary>
        /// Not serialized because each axis record already stores its own origin; the setter writes
        /// the three values straight into those records.
        /// </summary>
        [JsonIgnore]
        public Point3D InstrumentOrigin
        {
            get
            {
                // Built fresh on each read, so changing the returned point does not change the
                // axes; the getter fails if the list is null, because XAxis is then null.
                return new Point3D() { X = XAxis.InstrumentOrigin, Y = YAxis.InstrumentOrigin, Z = ZAxis.InstrumentOrigin };
            }
            set
            {
                XAxis.InstrumentOrigin = value.X;
                YAxis.InstrumentOrigin = value.Y;
                ZAxis.InstrumentOrigin = value.Z;
            }
        }
        /// <summary>
        /// The constructor sets this to (10, 0, 0), but InitWithDefault resets it to (0, 0, 0).
        /// </summary>
        public Point3D LockingPosition { get; set; }

        [JsonIgnore]
        public AxisData XAxis
        {
            get
            {
                // A null list gives null; a list with fewer than two entries makes the index below
                // throw ArgumentOutOfRangeException.
                if (InstrumentAxes == null)
                    return null;
                return InstrumentAxes[0];
            }
        }
        [JsonIgnore]
        public AxisData YAxis
        {
            get
            {
                if (InstrumentAxes == null)
                    return null;
                return InstrumentAxes[1];
            }
        }
        [JsonIgnore]
        public AxisData ZAxis
        {
            get
            {
                if (InstrumentAxes == null)
                    return null;
                return InstrumentAxes[2];
            }
        }
        [JsonIgnore]
        public AxisData[] AxisHomeOrder
        {
            get
            {
                // With the default axes the order is Y (1), then X (2) and Z (2); OrderBy is
                // stable, so tied entries keep their list order.
                if (InstrumentAxes == null)
                    return null;
                return InstrumentAxes.OrderBy(x => x.MoveSequence).ToArray();
            }
        }
        /// <summary>
        /// One instrument axis tied to a device axis; the two conversions below are each other's
        /// inverse.
        /// </summary>
        public class AxisData
        {
            public InstrumentAxis InstrumentAxis { get; set; }
            public int DeviceID { get; set; }
            public int DeviceAxisIndex { get; set; }
            public double InstrumentOrigin { get; set; }
            //when they are in same direction, device's axis increase 1 while moving forward. 
            public bool DevAxisAndInsAxisAreInTheSameDirection { get; set; }
            public int MoveSequence { get; set; }
            public double DevicePositionToAxisPosition(double stagePos)
            {
                // Same direction with origin 5: device 12 gives axis 7, while the opposite
                // direction gives 5 - 12 = -7.
                if (DevAxisAndInsAxisAreInTheSameDirection) return stagePos - InstrumentOrigin;
                return InstrumentOrigin - stagePos;
            }
            public double AxisPositionToDevicePosition(double axisPos)
            {
                if (DevAxisAndInsAxisAreInTheSameDirection) return axisPos + InstrumentOrigin;
                // The opposite-direction formula is its own inverse: 5 - (-7) returns device 12.
                return InstrumentOrigin - axisPos;
            }
        }
        /// <summary>
        /// InstrumentAxes stays null here, so the axis getters return null until InitWithDefault or
        /// deserialization fills the list.
        /// </summary>
        public XYZStageModuleData()
        {
            ModuleName = "StageModule";
            LockingPosition = new Point3D(10, 0, 0);
        }


        /// <summary>
        /// Replaces the whole axis list and the thresholds, which discards any earlier axis
        /// settings.
        /// </summary>
        public override void InitWithDefault()
        {
            DeviceDatabaseFilename = @"c:\GartaTro\DeviceData\mimelia-devices-v6_(53024-53025-53114)_FW_v7.31_to_v7.41.sqlite";            
            COMPort = "COM10";
            OperationSpeed = 30; // (mm/s)

            InstrumentAxes = new List<AxisData>();

            InstrumentAxes.Add(new AxisData { InstrumentAxis = InstrumentAxis.X, DeviceID = 1, DeviceAxisIndex = 0, DevAxisAndInsAxisAreInTheSameDirection = true, InstrumentOrigin = 0, MoveSequence = 2 });
            // Y is reversed and its origin is 0, so Y axis position = -device position; for
            // example, device 4 gives axis -4.
            InstrumentAxes.Add(new AxisData { InstrumentAxis = InstrumentAxis.Y, DeviceID = 2, DeviceAxisIndex = 0, DevAxisAndInsAxisAreInTheSameDirection = false, InstrumentOrigin = 0, MoveSequence = 1 });
            InstrumentAxes.Add(new AxisData { InstrumentAxis = InstrumentAxis.Z, DeviceID = 3, DeviceAxisIndex = 0, DevAxisAndInsAxisAreInTheSameDirection = true, InstrumentOrigin = 0, MoveSequence = 2 });
            CloseToTargetThreshold = 0.05; //mm
            CloseToNonImagingTargetThreshold = 0.5;
            LockingPosition = new Point3D(0, 0, 0);
        }
        /// <summary>
        /// Moving toward a larger Y sorts by MoveSequence ascending, which gives Y, X, Z with the
        /// defaults. Any other move, equal Y included, sorts by the negated key (-2, -1, -2), which
        /// gives X, Z, Y, so Y moves last. A null list makes OrderBy throw ArgumentNullException.
        /// </summary>
        public AxisData[] AxisMoveOrder(Point3D target_pos, Point3D curr_pos)
        {
            //Y needs to be moved first because X could be blocked by camera (ie if X is in negative position) and camera could hit Y fork
            AxisData[] asisMoveOrder = null;
            if (target_pos.Y > curr_pos.Y)
            {
                asisMoveOrder = InstrumentAxes.OrderBy(x => x.MoveSequence).ToArray();
            }
            else
            {
                asisMoveOrder = InstrumentAxes.OrderBy(x => -x.MoveSequence).ToArray();
            }
            return asisMoveOrder;
        }
        public InstrumentAxis DeviceIDToAxis(int deviceID)
        {
            // The value -1 is returned when the list is null or no entry has this device ID; with
            // duplicate IDs the first match wins.
            InstrumentAxis rst = (InstrumentAxis)(-1);
            var axisData = InstrumentAxes?.FirstOrDefault(x => x.DeviceID == deviceID);
            if (axisData != null)
                rst = axisData.InstrumentAxis;
            return rst;
        }
        public int AxisToDeviceID(InstrumentAxis axis)
        {
            // -1 marks a null list or an axis with no entry.
            int rst = -1;
            var axisData = InstrumentAxes?.FirstOrDefault(x => x.InstrumentAxis == axis);
            if (axisData != null)
                rst = axisData.DeviceID;
            return rst;
        }
        public double DevicePositionToAxisPosition(InstrumentAxis axis, double stagePos)
        {
            // No null or range check is made; a null list throws NullReferenceException.
            AxisData axisData = InstrumentAxes[(int)axis];
            return axisData.DevicePositionToAxisPosition(stagePos);
        }
        public double AxisPositionToDevicePosition(InstrumentAxis axis, double axisPos)
        {
            AxisData axisData = InstrumentAxes[(int)axis];
            return axisData.AxisPositionToDevicePosition(axisPos);
        }
        public Point3D DevicePositionToAxisPosition(Point3D stagePos)
        {
            // Converts each coordinate separately with that axis's origin and direction.
            return new Point3D()
            {
                X = DevicePositionToAxisPosition(InstrumentAxis.X, stagePos.X),
                Y = DevicePositionToAxisPosition(InstrumentAxis.Y, stagePos.Y),
                Z = DevicePositionToAxisPosition(InstrumentAxis.Z, stagePos.Z),
            };
        }
        public Point3D AxisPositionToDevicePosition(Point3D axisPos)
        {
            return new Point3D()
            {
                X = AxisPositionToDevicePosition(InstrumentAxis.X, axisPos.X),
                Y = AxisPositionToDevicePosition(InstrumentAxis.Y, axisPos.Y),
                Z = AxisPositionToDevicePosition(InstrumentAxis.Z, axisPos.Z),
            };
        }
        /// <summary>
        /// Converts both ends of each edge and keeps the smaller one as the origin, because a
        /// reversed axis swaps the ends. Example: Y reversed, origin 0, device box Y origin 2 and
        /// size 3 give ends -2 and -5, so the new origin is -5 and the size 3 is kept from the
        /// copy.
        /// </summary>
        public Box3D DeviceBoxToAxisBox(Box3D stageBox)
        {
            // The sizes come from this copy unchanged, which is valid because both conversions
            // have a slope of plus or minus 1 and so keep lengths.
            Box3D axisBox = stageBox.Copy();
            double xMin = DevicePositionToAxisPosition(InstrumentAxis.X, stageBox.Origin.X);
            double xMax = DevicePositionToAxisPosition(InstrumentAxis.X, stageBox.Origin.X + stageBox.XSize);
            axisBox.Origin.X = xMax > xMin ? xMin : xMax;

            double yMin = DevicePositionToAxisPosition(InstrumentAxis.Y, stageBox.Origin.Y);
            double yMax = DevicePositionToAxisPosition(InstrumentAxis.Y, stageBox.Origin.Y + stageBox.YSize);
            axisBox.Origin.Y = yMax > yMin ? yMin : yMax;

            double zMin = DevicePositionToAxisPosition(InstrumentAxis.Z, stageBox.Origin.Z);
            double zMax = DevicePositionToAxisPosition(InstrumentAxis.Z, stageBox.Origin.Z + stageBox.ZSize);
            axisBox.Origin.Z = zMax > zMin ? zMin : zMax;

            return axisBox;
        }
        /// <summary>
        /// Inverse of DeviceBoxToAxisBox, using the same both-ends-then-minimum rule in the other
        /// direction.
        /// </summary>
        public Box3D AxisBoxToDeviceBox(Box3D axisBox)
        {
            Box3D stageBox = axisBox.Copy();
            double xMin = AxisPositionToDevicePosition(InstrumentAxis.X, axisBox.Origin.X);
            double xMax = AxisPositionToDevicePosition(InstrumentAxis.X, axisBox.Origin.X + axisBox.XSize);
            stageBox.Origin.X = xMax > xMin ? xMin : xMax;

            double yMin = AxisPositionToDevicePosition(InstrumentAxis.Y, axisBox.Origin.Y);
            double yMax = AxisPositionToDevicePosition(InstrumentAxis.Y, axisBox.Origin.Y + axisBox.YSize);
            stageBox.Origin.Y = yMax > yMin ? yMin : yMax;

            double zMin = AxisPositionToDevicePosition(InstrumentAxis.Z, axisBox.Origin.Z);
            double zMax = AxisPositionToDevicePosition(InstrumentAxis.Z, axisBox.Origin.Z + axisBox.ZSize);
            stageBox.Origin.Z = zMax > zMin ? zMin : zMax;

            return stageBox;
        }
    }
}
