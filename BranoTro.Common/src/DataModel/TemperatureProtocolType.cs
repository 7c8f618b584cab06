/*
 * Enum of temperature protocol kinds numbered 0 to 8 in declaration order, with the explicit +1
 * chain continuing from Conditioning.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace BranoTro.Common.DataModel
{
    public enum TemperatureProtocolType
    {
        Unknown,
        Control,
        PostRun,
        Testing,
        Conditioning,
        Analysis = Conditioning + 1,
        Custom = Analysis + 1,
        INLINE = Custom + 1,
        LoopClosedProtocol = INLINE + 1,
    }
}
