/*
 * Holds a title, a set temperature and an object temperature range that a thermal step lists in
 * DisplayInfos.
 */
using Newtonsoft.Json;
using System;

namespace BranoTro.Common.DataModel
{
    public class StepDisplayInfo
    {
        [JsonProperty]
        public Temperature SetTemperature { get; private set; }
        [JsonProperty]
        public string Title { get; private set; }
        [JsonProperty]
        public Range ObjectTemperatureRange { get; private set; }
    }
}
