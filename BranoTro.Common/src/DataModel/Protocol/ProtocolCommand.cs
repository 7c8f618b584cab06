/*
 * Describes one user command offered during an operation: either a standard interaction or,
 * through the string constructor, a CUSTOM action named in CustomAction, along with its label and
 * flags.
 */
using System;
using Newtonsoft.Json;

namespace BranoTro.Common.DataModel.Protocol
{
    [JsonObject]
    public class ProtocolCommand
    {
        public ProtocolCommand() { }

        public ProtocolCommand(ProtocolInteraction action)
        {
            Action = action;
        }

        public ProtocolCommand(string action)
        {
            Action = ProtocolInteraction.CUSTOM;
            CustomAction = action;
        }

        public ProtocolInteraction Action { get; set; }
        public string CustomAction { get; set; }
        public string Label { get; set; }
        public bool Enabled { get; set; }
        public bool OnInstrument { get; set; }
        public bool Value { get; set; }
    }
}
