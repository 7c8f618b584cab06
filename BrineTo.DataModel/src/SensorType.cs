/*
 * Sensor kinds that StringEnumConverter writes as text; each EnumMember value equals the member
 * name, and Binary implicitly takes the value 4.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BrineTo.DataModel
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SensorType
    {
        [EnumMember(Value = ("None"))]
        None = 0,
        [EnumMember(Value = ("Temperature"))]
        Temperature = 1,
        [EnumMember(Value = ("Humidity"))]
        Humidity = 2,
        [EnumMember(Value = ("Pressure"))]
        Pressure = 3,
        [EnumMember(Value = ("Binary"))]
        Binary
    }
}
