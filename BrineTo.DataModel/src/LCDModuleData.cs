/*
 * Holds idle and active screen brightness, each a 0-100 percentage, and an operational flag. All
 * three are read-only to other code and filled by Json.NET through JsonProperty.
 */
using Newtonsoft.Json;

namespace BrineTo.DataModel
{
    public class LCDModuleData : ModuleData
    {
        [JsonProperty]
        public int IdleBrightness { get; private set; }    // percentage, 0-100

        [JsonProperty]
        public int ActiveBrightness { get; private set; }  // percentage, 0-100

        [JsonProperty]
        public bool Operational { get; private set; }

        public LCDModuleData()
        {
            ModuleName = "LCDModule";
            IdleBrightness = 10;
            ActiveBrightness = 80;
            // A freshly built object reports not operational; only InitWithDefault turns the flag
            // on.
            Operational = false;
        }

        public override void InitWithDefault()
        {
            IdleBrightness = 10;
            ActiveBrightness = 80;
            Operational = true;
        }
    }
}
