/*
 * Two-member enum, AUTO 0 and NEXT 1, each with one FormerNames string for its converter.
 */
using BranoTro.Common.Attributes;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel.Protocol
{
    [JsonConverter(typeof(FormerNamesEnumConverter))]
    public enum ProtocolAdvance
    {
        [FormerNames("AUTO_ADVANCE")]
        [EnumMember(Value = "AUTO")]
        AUTO,
        [FormerNames("MANUAL")]
        [EnumMember(Value = "NEXT")]
        NEXT,
    }
}
