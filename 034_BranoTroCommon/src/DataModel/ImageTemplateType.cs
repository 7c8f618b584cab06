using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel
{
    /// <summary>
    /// Serialized by EnumMember string; the C# member name and its string differ for the levitation
    /// meniscus value.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ImageTemplateType
    {
        [EnumMember(Value = "Invalid")]
        Invalid,
        [EnumMember(Value = "Splitter")]
        Splitter,
        [EnumMember(Value = "CoreMagnetNotchTop")]
        CoreMagnetNotchTop,
        [EnumMember(Value = "CoreMagnetNotchBottom")]
        CoreMagnetNotchBottom,
        /// <summary>
        /// JSON uses this spelling, not the member name, so stored data is unaffected by the name.
        /// </summary>
        [EnumMember(Value = "LevitationLeadMeniscus")]
        LevitationLeadMensicus,
        LevitationLead = LevitationLeadMensicus,
        [EnumMember(Value = "SampleFlowLeadMeniscus")]
        SampleFlowLeadMeniscus,
        SampleFlowLead = SampleFlowLeadMeniscus,
        [EnumMember(Value = "SampleFlowTrailMeniscus")]
        SampleFlowTrailMeniscus,
        SampleFlowTrail = SampleFlowTrailMeniscus,
        [EnumMember(Value = "LevitationTrail")] LevitationTrail = SampleFlowTrailMeniscus + 1,
    }
}
