/*
 * Adds module and connection details to a Sensor so it can be reached through a device. The
 * properties have private setters, so only the constructor and the JSON deserializer, through
 * their JsonProperty marks, fill them.
 */
using Newtonsoft.Json;

namespace BrineTo.DataModel
{
    public class DeviceSensor : Sensor
    {
        [JsonProperty]
        public string ModuleID { get; private set; }
        [JsonProperty]
        public string ConnectionID { get; private set; }
        [JsonProperty]
        public object ConnectionParam1 { get; private set; }
        [JsonProperty]
        public object ConnectionParam2 { get; private set; }
        /// <summary>
        /// Used by the deserializer: it leaves all four device fields null and keeps the Sensor
        /// defaults.
        /// </summary>
        public DeviceSensor()
            : base()
        {
        }
        /// <summary>
        /// Passes the common sensor fields to Sensor and then stores the device routing; param1 and
        /// param2 are optional and stay null when omitted.
        /// </summary>
        public DeviceSensor(string label, int lineID, BranoTro.Common.DataModel.ConversionBase conversion, string unit, SensorType type,
            string moduleID, string connectionID, object param1 = null, object param2 = null)
            : base(label, lineID, conversion, unit, type)
        {
            ModuleID = moduleID;
            ConnectionID = connectionID;
            ConnectionParam1 = param1;
            ConnectionParam2 = param2;
        }
    }
}
