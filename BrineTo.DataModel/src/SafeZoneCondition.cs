/*
 * Clamp conditions that StringEnumConverter writes to JSON as text, with EnumMember values
 * matching the member names.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BrineTo.DataModel
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SafeZoneCondition
    {
        [EnumMember(Value = ("Any"))]
        Any,
        [EnumMember(Value = ("Clamped"))]
        Clamped,
        [EnumMember(Value = ("Unclamped"))]
        Unclamped
    }
}
