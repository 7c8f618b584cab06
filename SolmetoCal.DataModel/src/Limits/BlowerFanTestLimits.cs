/*
 * Builds blower fan test limits from a temperature control protocol file and renders them as text
 * grouped by category. The constructor that takes a filename reads the protocol JSON and collects
 * every step's performance ranges into one list. It stamps each range with its step's tag as its
 * category, and FormatLimitForDisplay groups the ranges by that category. The parameterless
 * constructor leaves PerformanceCriteria null so the JSON serializer can fill it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BranoTro.Common.DataModel;
using BranoTro.Common;
using SolmetoCal.DataModel.Results;
using Newtonsoft.Json;

namespace SolmetoCal.DataModel.Limits
{
    public class BlowerFanTestLimits : TestLimitBase, ISolmetoCalLimit
    {
        /// <summary>
        /// Type of test
        /// </summary>
        public SolmetoCalTestType TestType => SolmetoCalTestType.BlowerFanTest;

        /// <summary>
        /// Acceptable performance criterion
        /// </summary>
        [JsonProperty]
        public List<NamedRange> PerformanceCriteria { get; private set; }

        /// <summary>
        /// Constructor for deserialization
        /// </summary>
        public BlowerFanTestLimits()
        {
        }

        /// <summary>
        /// Constructor for limit checks
        /// </summary>
        /// <param name="protocolFilename">Filename of TCP</param>
        public BlowerFanTestLimits(string protocolFilename)
        {
            // A null or empty filename leaves protocol null, so PerformanceCriteria stays null
            // rather than becoming an empty list.
            TemperatureControlProtocol protocol = null;
            if (!string.IsNullOrEmpty(protocolFilename))
            {
                protocol = Serialization.FromJsonFile<TemperatureControlProtocol>(protocolFilename);
            }

            if (protocol != null)
            {
                PerformanceCriteria = new List<NamedRange>();
                foreach (ThermalStep step in protocol.ThermalSteps)
                {
                    // Steps without performance limits are skipped and add no category.
                    if (step.PerformanceCriteria?.Limits != null)
                    {
                        // Add bounds categories from tcp step tag
                        List<NamedRange> criteria = step.PerformanceCriteria?.Limits;
                        foreach(NamedRange limit in criteria)
                        {
                            // The category is written onto the range objects taken from the step
                            // itself, so the step's own list is tagged as well.
                            limit.Category = step.Tag;
                        }

                        PerformanceCriteria.AddRange(criteria);
                    }
                }
            }
        }
        /// <summary>
        /// Formats the limits for display
        /// </summary>
        public string FormatLimitForDisplay()
        {
            Dictionary<string, List<string>> temp = new Dictionary<string, List<string>>();
            // A null list is treated as empty, which yields an empty string.
            foreach (NamedRange limit in PerformanceCriteria ?? new List<NamedRange>())
            {
                // A range named Speed with Start 10 and End 20 becomes "    Speed: [10, 20]".
                string str = $"    {limit.Name}: [{limit.Start}, {limit.End}]";
                if (temp.ContainsKey(limit.Category))
                {
                    temp[limit.Category].Add(str);
                }
                else
                {
                    temp.Add(limit.Category, new List<string> { str });
                }
            }

            StringBuilder stringBuilder = new StringBuilder();

            // Each category is written once as a heading line ending in " Range", followed by its
            // indented ranges.
            foreach (KeyValuePair<string, List<string>> kvp in temp)
            {
                // Print category
                stringBuilder.AppendLine(kvp.Key + " Range");
                foreach(string str in temp[kvp.Key])
                { 
                    stringBuilder.AppendLine(str);
                }
            }


            // With the builder as the only value, Join adds no separator and returns the builder's
            // text.
            return string.Join(Environment.NewLine, stringBuilder);
        }
    }
}
