using System.Runtime.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BranoTro.Analysis {
    /// <summary>
    /// StringEnumConverter writes members as text, so JSON stays valid if members are reordered;
    /// renaming a member changes the stored text.
    /// </summary>
    [JsonConverter(typeof(AnalysisTypeJsonConverter))]
    public enum AnalysisType {
        [EnumMember(Value = "None")]
        None,
        [EnumMember(Value = "Fractionation")]
        Fractionation,
        [EnumMember(Value = "Levitation")]
        Levitation,
        [EnumMember(Value = "RunReview")]
        RunReview,
        [EnumMember(Value = "Profile")]
        Profile,
        FluorescenceProfile = Profile,
        // IxraNo's names for its three analyses (F-report): the same analyses, so saved results match.
        FractionationBox = Fractionation,
        LevitationSlope = Levitation,
        FluorescencePlotAnalysis = Profile,
        [EnumMember(Value = "OxaBatchMode")]
        OxaBatchMode,
        [EnumMember(Value = "OxaModel")]
        OxaModel,
        [EnumMember(Value = "SpikeBatchMode")]
        SpikeBatchMode
    }

    /// <summary>
    /// Writes each value under its first declared member's string, so an alias (FluorescenceProfile) never
    /// replaces the stored text ("Profile"); reading accepts every name.
    /// </summary>
    public class AnalysisTypeJsonConverter : StringEnumConverter {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            if (value is AnalysisType type) {
                foreach (var field in typeof(AnalysisType).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)) {
                    if ((AnalysisType)field.GetValue(null) == type) {
                        var member = (EnumMemberAttribute)System.Attribute.GetCustomAttribute(field, typeof(EnumMemberAttribute));
                        writer.WriteValue(member?.Value ?? field.Name);
                        return;
                    }
                }
            }
            base.WriteJson(writer, value, serializer);
        }
    }
}
