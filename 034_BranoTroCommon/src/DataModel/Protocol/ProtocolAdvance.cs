using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel.Protocol
{
    /// <summary>
    /// How a protocol moves on to the next step, stored as string.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ProtocolAdvance
    {
        [EnumMember(Value = "AUTO")]
        AUTO,
        AUTO_ADVANCE = AUTO,
        [EnumMember(Value = "NEXT")]
        NEXT,
        MANUAL = NEXT,
    }
}
