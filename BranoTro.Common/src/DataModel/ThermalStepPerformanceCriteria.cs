/*
 * Pairs a performance type with a list of named limit ranges that a thermal step loads from JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BranoTro.Common.DataModel
{
    public class ThermalStepPerformanceCriteria
    {
        [JsonProperty]
        public PerformanceType Type { get; private set; }
        [JsonProperty]
        public List<NamedRange> Limits { get; private set; }
    }
}
