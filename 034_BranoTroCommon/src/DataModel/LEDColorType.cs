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
        NoColor = None,
        [EnumMember(Value = "Error")]
        Error,
        Red = Error,
        [EnumMember(Value = "Initialization")]
        Initialization,
        Yellow = Initialization,
        Blue = Initialization,
        BLINKING_BLUE = Initialization,
        [EnumMember(Value = "Idle")]
        Idle,
        Green = Idle,
        BLINKING_YELLOW = Idle,
        [EnumMember(Value = "Selection")]
        Selection,
        [EnumMember(Value = "ReachingTemperature")]
        ReachingTemperature,
        [EnumMember(Value = "Running")]
        Running,
        Run = Running,
        [EnumMember(Value = "SoftwareUpdating")]
        SoftwareUpdating,
        [EnumMember(Value = "Off")]
        Off,
        [EnumMember(Value = "PostRunHeating")]
        PostRunHeating,
        [EnumMember(Value = "SOLID_BLUE")] SOLID_BLUE = PostRunHeating + 1,
        [EnumMember(Value = "Amber")] Amber = SOLID_BLUE + 1,
        [EnumMember(Value = "ReachingForSample")] ReachingForSample = Amber + 1,
        [EnumMember(Value = "Info")] Info = ReachingForSample + 1,
        [EnumMember(Value = "Warning")] Warning = Info + 1,
        [EnumMember(Value = "Hold")] Hold = Warning + 1,
        [EnumMember(Value = "Suspended")] Suspended = Hold + 1,
        [EnumMember(Value = "Complete")] Complete = Suspended + 1,
        [EnumMember(Value = "Aborted")] Aborted = Complete + 1,
        [EnumMember(Value = "Custom")] Custom = Aborted + 1,
    }
}
