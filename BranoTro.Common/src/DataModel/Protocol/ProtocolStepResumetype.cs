using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel.Protocol
{
    /// <summary>
    /// Enumerates types of Resuming step in protocol execution
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ProtocolStepResumeType
    {
        /// <summary>
        /// Both texts are read from protocol data. They choose whether a resumed step runs again
        /// from its start or carries on.
        /// </summary>
        [EnumMember(Value = "REPEAT")] REPEAT,

        [EnumMember(Value = "CONTINUE")] CONTINUE,
    }
}
