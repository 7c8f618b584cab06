/*
 * Carries the protocol, and optionally the step and operation, that an engine event concerns; the
 * exception is not set by the constructor and stays null unless assigned afterward.
 */
using System;
using BranoTro.ExceptionHandler;
using BranoTro.Common.DataModel.Protocol;

namespace BranoTro.InsProtocol
{
    public class ProtocolEngineEventArgs : EventArgs
    {
        public ProtocolEngineEventArgs(InstrumentProtocol protocol, ProtocolStep step = null, ProtocolOperation operation = null)
        {
            InstrumentProtocol = protocol;
            Step = step;
            Operation = operation;
        }
        public InstrumentProtocol InstrumentProtocol { get; set; }
        public ProtocolStep Step { get; set; }
        public ProtocolOperation Operation { get; set; }
        public BranoTroException BranoTroException { get; set; }   
    }
}
