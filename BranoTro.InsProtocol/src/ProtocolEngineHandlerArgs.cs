/*
 * Bundles what a handler receives: step, operation, named parameters, a validate-only flag and
 * cancellation tokens.
 */
using BranoTro.Common.DataModel.Protocol;
using System.Collections.Generic;

namespace BranoTro.InsProtocol
{
    public class ProtocolEngineHandlerArgs
    {
        public ProtocolStep Step { get; set; }
        public ProtocolOperation Operation { get; set; }
        public IDictionary<string, ProtocolParameter> Parameters { get; set; } = new Dictionary<string, ProtocolParameter>();
        public bool ValidateOnly { get; set; }
        /// <summary>
        /// A fresh instance holds default tokens that never cancel until real tokens are assigned.
        /// </summary>
        public ProtocolEngineCancelTokens CancelTokens { get; set; } = new ProtocolEngineCancelTokens();
    }
}
