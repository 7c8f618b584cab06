using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel.Protocol
{
    /// <summary>
    /// Enumerates parameters/settings used by protocols within the script, usage will be determined on protocol script.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ProtocolParameterType
    {
        /// <summary>
        /// The JSON text is the EnumMember value, not the member name. For example, Boolean
        /// serializes as "BOOL". Protocol scripts must use these texts.
        /// </summary>
        [EnumMember(Value = "STRING")] String,

        [EnumMember(Value = "INTEGER")] Integer,

        [EnumMember(Value = "DOUBLE")] Double,

        /// <summary>
        /// Renaming a member is invisible in JSON, but changing a Value string breaks existing
        /// scripts.
        /// </summary>
        [EnumMember(Value = "BOOL")] Boolean,
    }
}
