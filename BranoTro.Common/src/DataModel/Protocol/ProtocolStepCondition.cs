using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel.Protocol
{
    /// <summary>
    /// Enumerates required conditions before the procol step should be entered / operation be executed
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ProtocolStepCondition
    {
        [EnumMember(Value = "CLAMP_OFF")] CLAMP_OFF,

        [EnumMember(Value = "CLAMP_ON")] CLAMP_ON,

        [EnumMember(Value = "DOOR_OPEN")] DOOR_OPEN,

        [EnumMember(Value = "DOOR_CLOSE")] DOOR_CLOSE,

        /// <summary>
        /// The misspelled "CATRIDGE_IN" is the serialized text. Protocol files must spell it this
        /// way, and correcting it would stop existing files from matching.
        /// </summary>
        [EnumMember(Value = "CATRIDGE_IN")] CATRIDGE_IN,

        [EnumMember(Value = "CARTRIDGE_OUT")] CARTRIDGE_OUT,
    }
}
