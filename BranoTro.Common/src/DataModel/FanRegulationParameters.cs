/*
 * Holds fan regulation settings that Newtonsoft fills from JSON through the JsonProperty
 * attributes on private setters; a ThermalStep carries one as FanRegulationParams.
 */
using Newtonsoft.Json;

namespace BranoTro.Common.DataModel
{
    public class FanRegulationParameters
    {
        [JsonProperty]
        public double RegulationDuration { get; private set; }
        [JsonProperty]
        public double[] HeatSinkTemperatureThreshold { get; private set; }
        [JsonProperty]
        public double HeatSinkTemperatureThresholdIncrement { get; private set; }
        [JsonProperty]
        public double FanSpeedIncrement { get; private set; }
        [JsonProperty]
        public double MaxFanSpeed { get; private set; }
    }
}
