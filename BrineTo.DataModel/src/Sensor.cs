/*
 * Describes a labelled sensor line: its conversion, unit and type. The setters are private but
 * marked JsonProperty, so only the constructor or the JSON deserializer assigns them.
 */
using BranoTro.Common.DataModel;
using Newtonsoft.Json;

namespace BrineTo.DataModel
{
    public class Sensor
    {
        [JsonProperty]
        public string Label { get; private set; }
        [JsonProperty]
        public ConversionBase Conversion { get; private set; }
        /// <summary>
        /// The initializer also runs before the second constructor, which then overwrites it; only
        /// the parameterless path keeps Celsius.
        /// </summary>
        [JsonProperty]
        public string Unit { get; private set; } = SensorUnit.Celsius;
        [JsonProperty]
        public int LineID { get; private set; }
        [JsonProperty]
        public SensorType Type { get; private set; } = SensorType.Temperature;
        /// <summary>
        /// Used by deserialization; Unit stays Celsius and Type stays Temperature unless the JSON
        /// gives them.
        /// </summary>
        public Sensor()
        {
        }
        public Sensor(string label, int lineID, ConversionBase conversion, string unit, SensorType type = SensorType.Temperature)
        {
            Label = label;
            Conversion = conversion;
            Unit = unit;
            LineID = lineID;
            Type = type;
        }
    }
}
