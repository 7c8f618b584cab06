/*
 * Device records whose fields carry a manual-edit flag and a change-tracking state, plus versioned
 * snapshots of a device list with author and time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmetoCal.DataModel.Devices
{

    public class DeviceDto
    {
        public string Name { get; set; }
        public DeviceValue SoftwareVersion { get; set; }
        public DeviceValue HardwareId { get; set; }
        public DeviceValue SerialNumber { get; set; }
        public DeviceValue Note { get; set; }
        public DeviceChangeTracking ChangeTracking { get; set; }
        public bool IsHardwareSourced { get; set; } = false;

        public class DeviceValue
        {
            public DeviceValue()
            {
            }
            /// <summary>
            /// Omitting isManualEdit marks the value as manually edited.
            /// </summary>
            public DeviceValue(string value, bool isManualEdit = true)
            {
                Value = value;
                IsManualEdit = isManualEdit;
            }

            public string Value { get; set; }
            public bool IsManualEdit { get; set; }
        }
    }

    public class DeviceHistory : IEquatable<DeviceHistory>
    {
        public int Version { get; set; }
        public DateTimeOffset TimeStamp { get; set; }
        public string Who { get; set; }
        public List<DeviceDto> Devices { get; set; }

        /// <summary>
        /// Equal means the same version and both lists non-null, holding equal devices in the same
        /// order; TimeStamp and Who are ignored, and two null lists are unequal.
        /// </summary>
        public bool Equals(DeviceHistory other)
        {
            return other != null &&
                   Version == other.Version &&
                   Devices != null &&
                   other.Devices != null &&
                   Devices.SequenceEqual(other.Devices);
        }
    }
}
