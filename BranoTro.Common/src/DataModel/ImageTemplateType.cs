/*
 * Enum of image template kinds, numbered 0 to 7 and serialized through FormerNamesEnumConverter,
 * with some members carrying a FormerNames string besides their EnumMember text.
 */
using BranoTro.Common.Attributes;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel
{
    [JsonConverter(typeof(FormerNamesEnumConverter))]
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
        /// The identifier is spelled LevitationLeadMensicus while its EnumMember text reads
        /// LevitationLeadMeniscus, so code must use the identifier spelling and JSON the EnumMember
        /// spelling.
        /// </summary>
        [FormerNames("LevitationLead")]
        [EnumMember(Value = "LevitationLeadMeniscus")]
        LevitationLeadMensicus,
        [FormerNames("SampleFlowLead")]
        [EnumMember(Value = "SampleFlowLeadMeniscus")]
        SampleFlowLeadMeniscus,
        [FormerNames("SampleFlowTrail")]
        [EnumMember(Value = "SampleFlowTrailMeniscus")]
        SampleFlowTrailMeniscus,
        [EnumMember(Value = "LevitationTrail")] LevitationTrail = SampleFlowTrailMeniscus + 1,
    }
}
