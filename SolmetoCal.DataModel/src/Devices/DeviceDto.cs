/*
 * Holds one device record as a name plus several DeviceValue fields, each of which pairs a text
 * value with a flag marking it as manually edited. Equality and hashing cover only Name,
 * SerialNumber, HardwareId and SoftwareVersion, so Note, ChangeTracking and IsHardwareSourced can
 * differ between records that still compare equal. DeviceValue compares by its text alone, so a
 * hardware-read value and a manually typed one with the same text are equal.
 */
using System;

namespace SolmetoCal.DataModel.Devices
{
    public class DeviceDto : IEquatable<DeviceDto>
    {
        public string Name { get; set; }

        public DeviceValue SerialNumber { get; set; }

        public DeviceValue HardwareId { get; set; }

        public DeviceValue SoftwareVersion { get; set; }

        /// <summary>
        /// Note starts as an empty DeviceValue, so it is non-null on a new object even though the
        /// other DeviceValue properties start null.
        /// </summary>
        public DeviceValue Note { get; set; } = new DeviceValue();

        public DeviceChangeTracking ChangeTracking { get; set; }

        public bool IsHardwareSourced { get; set; }

        public class DeviceValue : IEquatable<DeviceValue>
        {
            public string Value { get; set; }
            public bool IsManualEdit { get; set; }

            /// <summary>
            /// A parameterless value counts as a manual edit with empty text.
            /// </summary>
            public DeviceValue()
            {
                Value = string.Empty;
                IsManualEdit = true;
            }

            public DeviceValue(string value, bool isManualEdit = true)
            {
                Value = value;
                IsManualEdit = isManualEdit;
            }

            public override string ToString()
            {
                return Value;
            }

            public bool Equals(DeviceValue other)
            {
                if (other is null)
                {
                    return false;
                }
                if (ReferenceEquals(this, other))
                {
                    return true;
                }
                // IsManualEdit is ignored here, so the hash below can depend on Value alone and
                // stay consistent with this equality.
                return Value == other.Value;
            }

            public override bool Equals(object obj)
            {
                if (obj is null)
                {
                    return false;
                }
                if (ReferenceEquals(this, obj))
                {
                    return true;
                }
                // Requires the exact same runtime type, so a subclass instance never equals a base
                // DeviceValue.
                if (obj.GetType() != GetType())
                {
                    return false;
                }
                return Equals((DeviceValue)obj);
            }

            public override int GetHashCode()
            {
                // A null Value hashes to 0, matching Equals, where two null Values compare equal.
                return Value?.GetHashCode() ?? 0;
            }
        }

        public bool Equals(DeviceDto other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Calls Equals on this record's SerialNumber, HardwareId and SoftwareVersion, so those
            // three must be non-null on this instance; nulls on the other side just give false.
            return Name == other.Name 
                && SerialNumber.Equals(other.SerialNumber)
                && HardwareId.Equals(other.HardwareId)
                && SoftwareVersion.Equals(other.SoftwareVersion);
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((DeviceDto)obj);
        }

        public override int GetHashCode()
        {
            // Unchecked lets the repeated multiply by 397 wrap on overflow instead of throwing;
            // null parts contribute 0.
            unchecked
            {
                var hashCode = Name != null ? Name.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (SerialNumber != null ? SerialNumber.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (HardwareId != null ? HardwareId.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (SoftwareVersion != null ? SoftwareVersion.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
