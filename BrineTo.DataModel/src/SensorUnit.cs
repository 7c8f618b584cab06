/*
 * Unit strings stored in Sensor.Unit; Celsius is the unit Sensor uses by default.
 */
namespace BrineTo.DataModel
{
    public class SensorUnit
    {
        public const string None = "";
        public const string Celsius = "°C";
        public const string PSI = "PSI";
        public const string Percent = "%";
        public const string Volt = "V";
    }
}
