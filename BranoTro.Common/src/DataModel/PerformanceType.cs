/*
 * Enum of performance measurement kinds, numbered 0 to 12 by declaration order and serialized
 * through FormerNamesEnumConverter. Several members pair their EnumMember text with one
 * FormerNames string.
 */
using BranoTro.Common.Attributes;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel
{
    [JsonConverter(typeof(FormerNamesEnumConverter))]
    public enum PerformanceType
    {
        [EnumMember(Value = "None")]
        None,
        /// <summary>
        /// Values are implicit, so inserting a member anywhere renumbers every member after it.
        /// </summary>
        [FormerNames("FanSpeedMeasurement")]
        [EnumMember(Value = "FanSpeed")]
        FanSpeed,
        [EnumMember(Value = "ObjectAndHeatSinkTemperatureAgreement")]
        ObjectAndHeatSinkTemperatureAgreement,
        [EnumMember(Value = "AllTemperatureAgreement")]
        AllTemperatureAgreement,
        [EnumMember(Value = "Humidity")]
        Humidity,
        [EnumMember(Value = "RampRate")]
        RampRate,
        [FormerNames("TemperatureReached")]
        [EnumMember(Value = "TemperatureReachedWithCurrentDirection")]
        TemperatureReachedWithCurrentDirection,
        [FormerNames("AmbientTemperatureAccuracy")]
        [EnumMember(Value = "AmbientTemperature")]
        AmbientTemperature,
        [FormerNames("AmbientHumidityAccuracy")]
        [EnumMember(Value = "AmbientHumidity")]
        AmbientHumidity,
        [EnumMember(Value = "ACOutputTemperatureChange")]
        ACOutputTemperatureChange,
        /// <summary>
        /// CartridgeTemperature is the only member listing two FormerNames strings.
        /// </summary>
        [FormerNames("Cartridge", "COMMISSIONING")]
        [EnumMember(Value = "CartridgeTemperature")]
        CartridgeTemperature,
        [EnumMember(Value = "Power")]
        Power,
        [EnumMember(Value = "PowerToAmbientRatio")]
        PowerToAmbientRatio,
    }
}
