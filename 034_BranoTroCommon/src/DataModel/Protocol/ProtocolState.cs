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
        NEW = PENDING,

        [EnumMember(Value = "RUNNING")] RUNNING,
        ACTIVE = RUNNING,
        ActiveExecution = RUNNING,
        Running = RUNNING,
        Protocol = RUNNING,

        [EnumMember(Value = "CANCELLED")] CANCELLED,
        CANCELED = CANCELLED,

        [EnumMember(Value = "COMPLETED")] COMPLETED,
        COMPLETE = COMPLETED,
        Completed = COMPLETED,

        [EnumMember(Value = "ERRORED")] ERRORED,
        ERROR = ERRORED,

        [EnumMember(Value = "ABORTED")] ABORTED,
        Aborted = ABORTED,

        /// <summary>
        /// NEXT is read by the state machine along with the terminal states. Its text must stay as
        /// is for existing data.
        /// </summary>
        [EnumMember(Value = "NEXT")] NEXT,
        SKIP_PENDING = NEXT,
        [EnumMember(Value = "PreProtocol")] PreProtocol = NEXT + 1,
        [EnumMember(Value = "UNKNOWN")] UNKNOWN = PreProtocol + 1,
    }
}
