/*
 * Adds a name, a category and a UID to a Range, so that limit lists such as
 * ThermalStepPerformanceCriteria.Limits can label each interval.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Windows;

namespace BranoTro.Common.DataModel
{
    public class NamedRange : Range
    {
        [JsonProperty]
        public string Name { get; private set; }
        [JsonProperty]
        public string Category { get; set; }
        [JsonProperty]
        public string UID { get; set; }
        /// <summary>
        /// Builds a new instance holding Name, Start and End; Category and UID stay null in the
        /// copy.
        /// </summary>
        public NamedRange Copy()
        {
            NamedRange copy = new NamedRange();
            copy.Name = Name;
            copy.Start = Start;
            copy.End = End;
            return copy;
        }

        public NamedRange()
        {
        }


    }
}
