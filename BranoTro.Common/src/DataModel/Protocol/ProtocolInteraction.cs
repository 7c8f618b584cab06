/*
 * Enum of protocol interaction commands numbered 0 to 4 and written and read in JSON by their
 * upper-case EnumMember strings.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace BranoTro.Common.DataModel.Protocol
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ProtocolInteraction
    {
        [EnumMember(Value = "CANCEL")]
        CANCEL,
        [EnumMember(Value = "BACK")]
        BACK,
        [EnumMember(Value = "NEXT")]
        NEXT,
        [EnumMember(Value = "GOTO")]
        GOTO,
        [EnumMember(Value = "CUSTOM")]
        CUSTOM
    }
}
