using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel
{
    /// <summary>
    /// Performance metrics stored by string name; new entries can go anywhere without changing the
    /// meaning of saved data.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PerformanceType
    {
        /// <summary>
        /// None is the default value when nothing has been chosen.
        /// </summary>
        [EnumMember(Value = "None")]
        None,
        [EnumMember(Value = "FanSpeed")]
        FanSpeed,
        FanSpeedMeasurement = FanSpeed,
        [EnumMember(Value = "ObjectAndHeatSinkTemperatureAgreement")]
        ObjectAndHeatSinkTemperatureAgreement,
        [EnumMember(Value = "AllTemperatureAgreement")]
        AllTemperatureAgreement,
        [EnumMember(Value = "Humidity")]
        Humidity,
        [EnumMember(Value = "RampRate")]
        RampRate,
        [EnumMember(Value = "TemperatureReachedWithCurrentDirection")]
        TemperatureReachedWithCurrentDirection,
        TemperatureReached = TemperatureReachedWithCurrentDirection,
        [EnumMember(Value = "AmbientTemperature")]
        AmbientTemperature,
        AmbientTemperatureAccuracy = AmbientTemperature,
        [EnumMember(Value = "AmbientHumidity")]
        AmbientHumidity,
        AmbientHumidityAccuracy = AmbientHumidity,
        [EnumMember(Value = "ACOutputTemperatureChange")]
        ACOutputTemperatureChange,
        [EnumMember(Value = "CartridgeTemperature")]
        CartridgeTemperature,
        Cartridge = CartridgeTemperature,
        COMMISSIONING = CartridgeTemperature,
        [EnumMember(Value = "Power")]
        Power,
        [EnumMember(Value = "PowerToAmbientRatio")]
        PowerToAmbientRatio,
    }
}
