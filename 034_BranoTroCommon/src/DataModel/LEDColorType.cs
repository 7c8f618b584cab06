using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel
{
    /// <summary>
    /// Stored by string, so status colours can be reordered or added without breaking saved JSON.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum LEDColorType
    {
        [EnumMember(Value = "None")]
        None,
        [EnumMember(Value = "Error")]
        Error,
        [EnumMember(Value = "Initialization")]
        Initialization,
        [EnumMember(Value = "Idle")]
        Idle,
        [EnumMember(Value = "Selection")]
        Selection,
        [EnumMember(Value = "ReachingTemperature")]
        ReachingTemperature,
        [EnumMember(Value = "Running")]
        Running,
        [EnumMember(Value = "SoftwareUpdating")]
        SoftwareUpdating,
        [EnumMember(Value = "Off")]
        Off,
        [EnumMember(Value = "PostRunHeating")]
        PostRunHeating
    }
}
