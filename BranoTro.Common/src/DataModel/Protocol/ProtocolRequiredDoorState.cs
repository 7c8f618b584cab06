using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel.Protocol
{
    /// <summary>
    /// Enumerates required door conditions before the protocol step should be entered / operation be executed
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ProtocolRequiredDoorState
    {
        /// <summary>
        /// NONE means the step has no door requirement. It does not mean the door is in some third
        /// state.
        /// </summary>
        [EnumMember(Value = "NONE")] NONE,

        [EnumMember(Value = "OPENED")] OPENED,

        [EnumMember(Value = "CLOSED")] CLOSED,
    }
}
