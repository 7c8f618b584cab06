/*
 * Lists the lifecycle states of a protocol and pairs each current EnumMember string with any
 * earlier names given in FormerNames, with JSON handled by FormerNamesEnumConverter.
 */
using Newtonsoft.Json;
using BranoTro.Common.Attributes;
using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel.Protocol
{
    /// <summary>
    /// Enumerates types of state protocols handled by the state machine.
    /// </summary>
    [JsonConverter(typeof(FormerNamesEnumConverter))]
    public enum ProtocolState
    {
        [FormerNames("NEW")]
        [EnumMember(Value = "PENDING")] PENDING,

        /// <summary>
        /// RUNNING lists three earlier names, so several old strings share this one value.
        /// </summary>
        [FormerNames("ACTIVE", "ActiveExecution", "Protocol")]
        [EnumMember(Value = "RUNNING")] RUNNING,

        [FormerNames("CANCELED")]
        [EnumMember(Value = "CANCELLED")] CANCELLED,

        [FormerNames("COMPLETE")]
        [EnumMember(Value = "COMPLETED")] COMPLETED,

        [FormerNames("ERROR")]
        [EnumMember(Value = "ERRORED")] ERRORED,

        [EnumMember(Value = "ABORTED")] ABORTED,

        [FormerNames("SKIP_PENDING")]
        [EnumMember(Value = "NEXT")] NEXT,
        /// <summary>
        /// Values count up from PENDING at 0, so NEXT is 6, PreProtocol is 7 and UNKNOWN is 8.
        /// </summary>
        [EnumMember(Value = "PreProtocol")] PreProtocol = NEXT + 1,
        [EnumMember(Value = "UNKNOWN")] UNKNOWN = PreProtocol + 1,
    }
}
