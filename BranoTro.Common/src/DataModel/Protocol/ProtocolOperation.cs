/*
 * One operation within a step, holding its instrument operation type, door and LED requirements,
 * how it advances, and the commands offered to the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

namespace BranoTro.Common.DataModel.Protocol
{
    [JsonObject]
    public class ProtocolOperation : ProtocolBase
    {
        public static readonly string NoOperationInterfaceID = "NONE";

        public string OperationID { get; set; }

        public ProtocolOperationType InstrumentOperationID { get; set; }

        public bool NeedUserAttention { get; set; } = false;

        /// <summary>
        /// Not serialized, so it holds only for the current run; Export leaves out operations with
        /// this flag set.
        /// </summary>
        [JsonIgnore]
        public bool IsNoOpForThisRun { get; set; } = false;

        public ProtocolRequiredDoorState RequiredDoorState { get; set; } = ProtocolRequiredDoorState.NONE;

        public LEDColorType DisplayColorType { get; set; } = LEDColorType.None;

        public string BackOperationID { get; set; } = null;

        public IList<ProtocolOperation> BackOperations { get; set; } = new List<ProtocolOperation>();

        public ProtocolAdvance AdvanceType { get; set; } = ProtocolAdvance.AUTO;

        public string AdvancePrompt { get; set; } = string.Empty;

        public string OperationWarning { get; set; } = string.Empty;

        /// <summary>
        /// Each operation gets its own command objects, built with these default interactions.
        /// </summary>
        public ProtocolCommand NextCommand { get; set; } = new ProtocolCommand(ProtocolInteraction.NEXT);

        public ProtocolCommand GotoCommand { get; set; } = new ProtocolCommand(ProtocolInteraction.GOTO);

        public ProtocolCommand BackCommand { get; set; } = new ProtocolCommand(ProtocolInteraction.BACK);

        public ProtocolCommand CancelCommand { get; set; } = new ProtocolCommand(ProtocolInteraction.CANCEL);

        public Guid? StepGUID { get; set; }

        /// <summary>
        /// Returns a deferred query over InputParameters, so it reflects later changes to that
        /// list.
        /// </summary>
        public IEnumerable<ProtocolParameter> GetProtocolParameterByName(string name)
        {
            return InputParameters.Where(x => x.Name == name);
        }

    }
}
