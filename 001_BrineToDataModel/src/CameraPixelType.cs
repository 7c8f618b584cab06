using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BrineTo.DataModel
{
    /// <summary>
    /// Serialized as the name string, so renaming a member breaks stored JSON.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CameraPixelType
    {
        [EnumMember(Value = ("Mono8"))]
        Mono8,
        [EnumMember(Value = ("Mono16"))]
        Mono16,
    }
}
