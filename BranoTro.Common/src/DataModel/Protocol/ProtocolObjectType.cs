/*
 * Enum of protocol object types written and read in JSON by their EnumMember strings.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel.Protocol
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ProtocolObjectType
    {
        [EnumMember(Value = "None")]
        None,
        [EnumMember(Value = "Cell")]
        Cell,
        [EnumMember(Value = "Nuclei")]
        Nuclei,
        [EnumMember(Value = "Bead")]
        Bead,
        [EnumMember(Value = "CartridgeQC")]
        CartridgeQC,
        /// <summary>
        /// K18 and K20 continue the implicit sequence as 5 and 6 after CartridgeQC at 4.
        /// </summary>
        [EnumMember(Value = "K18")] K18 = CartridgeQC + 1,
        [EnumMember(Value = "K20")] K20 = K18 + 1,
    }
}
