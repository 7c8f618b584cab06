/*
 * Lists the kinds of analysis, serialized through Newtonsoft.Json with the
 * FormerNamesEnumConverter set on the enum. Each member's EnumMember value gives its serialized
 * text, and some members also carry FormerNames with older names.
 */
using System.Runtime.Serialization;

using BranoTro.Common.Attributes;
using Newtonsoft.Json;

namespace BranoTro.Analysis {
    [JsonConverter(typeof(FormerNamesEnumConverter))]
    public enum AnalysisType {
        /// <summary>
        /// As the first member, None has the value 0, so a default AnalysisType is None.
        /// </summary>
        [EnumMember(Value = "None")]
        None,
        // IxraNo's names for its three analyses (F-report): the same analyses, so saved results match.
        [FormerNames("FractionationBox")]
        [EnumMember(Value = "Fractionation")]
        Fractionation,
        [FormerNames("LevitationSlope")]
        [EnumMember(Value = "Levitation")]
        Levitation,
        [EnumMember(Value = "RunReview")]
        RunReview,
        /// <summary>
        /// Profile lists two former names, whereas Fractionation and Levitation list one each.
        /// </summary>
        [FormerNames("FluorescenceProfile", "FluorescencePlotAnalysis")]
        [EnumMember(Value = "Profile")]
        Profile,
        [EnumMember(Value = "OxaBatchMode")]
        OxaBatchMode,
        [EnumMember(Value = "OxaModel")]
        OxaModel,
        [EnumMember(Value = "SpikeBatchMode")]
        SpikeBatchMode
    }
}
