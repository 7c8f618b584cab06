using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace BranoTro.Common.DataModel
{
    /// <summary>
    /// Serialized as an integer, so adding values only at the end keeps stored data valid.
    /// </summary>
    public enum FanOnWhen
    {
        Never,
        Immediate,
        WhenTemperatureReady,
        ChanegFanSpeedWhenHeatSinkTemperatureReady,
        NoChange
    }
}
