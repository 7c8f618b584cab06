/*
 * Enum of value conversion models numbered 0 to 6, written and read in JSON by their EnumMember
 * strings; Polynomial3 continues the sequence at 4.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ConversionModel
    {
        [EnumMember(Value = "None")]
        None,
        [EnumMember(Value = "SteinhartHart")]
        SteinhartHart,
        [EnumMember(Value = "Linear")]
        Linear,
        [EnumMember(Value = "Poly2")]
        Poly2,
        [EnumMember(Value = "Polynomial3")] Polynomial3 = Poly2 + 1,
        [EnumMember(Value = "LabView")] LabView = Polynomial3 + 1,
        [EnumMember(Value = "BranotroInternal")] BranotroInternal = LabView + 1,
    }
}
