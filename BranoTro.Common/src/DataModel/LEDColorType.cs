/*
 * Defines the LED status values, each written through FormerNamesEnumConverter as its EnumMember
 * string, with FormerNames attributes giving some values one or more older strings.
 */
using BranoTro.Common.Attributes;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel
{
    /// <summary>
    /// Stored by string, so status colours can be reordered or added without breaking saved JSON.
    /// </summary>
    [JsonConverter(typeof(FormerNamesEnumConverter))]
    public enum LEDColorType
    {
        /// <summary>
        /// No string appears in more than one FormerNames list, and none repeats another value's
        /// EnumMember string, so each older string points at exactly one value.
        /// </summary>
        [FormerNames("NoColor")]
        [EnumMember(Value = "None")]
        None,
        [FormerNames("Red")]
        [EnumMember(Value = "Error")]
        Error,
        /// <summary>
        /// One value can carry several older strings: Yellow, Blue and BLINKING_BLUE all belong to
        /// Initialization.
        /// </summary>
        [FormerNames("Yellow", "Blue", "BLINKING_BLUE")]
        [EnumMember(Value = "Initialization")]
        Initialization,
        [FormerNames("Green", "BLINKING_YELLOW")]
        [EnumMember(Value = "Idle")]
        Idle,
        [EnumMember(Value = "Selection")]
        Selection,
        [EnumMember(Value = "ReachingTemperature")]
        ReachingTemperature,
        [FormerNames("Run")]
        [EnumMember(Value = "Running")]
        Running,
        [EnumMember(Value = "SoftwareUpdating")]
        SoftwareUpdating,
        [EnumMember(Value = "Off")]
        Off,
        [EnumMember(Value = "PostRunHeating")]
        PostRunHeating,
        /// <summary>
        /// From here each value is set to the previous one plus one, which continues the implicit
        /// numbering, so SOLID_BLUE is 10 and Custom is 19.
        /// </summary>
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
