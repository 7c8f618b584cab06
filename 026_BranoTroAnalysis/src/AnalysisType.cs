using System.Runtime.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BranoTro.Analysis {
    /// <summary>
    /// StringEnumConverter writes members as text, so JSON stays valid if members are reordered;
    /// renaming a member changes the stored text.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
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
        Profile
    }
}
