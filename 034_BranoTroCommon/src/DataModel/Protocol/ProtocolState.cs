using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel.Protocol
{
    /// <summary>
    /// Enumerates types of state protocols handled by the state machine.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ProtocolState
    {
        /// <summary>
        /// These states are serialized by their EnumMember text. Renaming a member keeps stored
        /// protocols readable; changing a Value string does not.
        /// </summary>
        [EnumMember(Value = "PENDING")] PENDING,

        [EnumMember(Value = "RUNNING")] RUNNING,

        [EnumMember(Value = "CANCELLED")] CANCELLED,

        [EnumMember(Value = "COMPLETED")] COMPLETED,

        [EnumMember(Value = "ERRORED")] ERRORED,

        [EnumMember(Value = "ABORTED")] ABORTED,

        /// <summary>
        /// NEXT is read by the state machine along with the terminal states. Its text must stay as
        /// is for existing data.
        /// </summary>
        [EnumMember(Value = "NEXT")] NEXT,
    }
}
