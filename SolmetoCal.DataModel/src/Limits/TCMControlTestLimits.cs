/*
 * Builds the temperature control limits by loading a temperature-control protocol from a JSON file
 * and collecting the named ranges of every thermal step into one flat list, stamping each with its
 * step's tag as its category. FormatLimitForDisplay groups those ranges by category and prints a
 * heading per category followed by one indented line per range. The private JsonProperty setter
 * lets saved limits be reloaded through the empty constructor.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System;
using BranoTro.Common.DataModel;
using SolmetoCal.DataModel.Results;
using BranoTro.Common;
using System.Text;


namespace SolmetoCal.DataModel.Limits
{
    public class TCMControlTestLimits : TestLimitBase, ISolmetoCalLimit
    {
        public SolmetoCalTestType TestType => SolmetoCalTestType.TCMControlTest;

        [JsonProperty]
        public List<BranoTro.Common.DataModel.NamedRange> PerformanceCriteria { get; private set; }

        /// <summary>
        /// Leaves PerformanceCriteria null for JSON deserialization to fill.
        /// </summary>
        public TCMControlTestLimits()
        {
        }

        /// <summary>
        /// With a null or empty file name, or a file that gives no protocol, PerformanceCriteria
        /// stays null. FormatLimitForDisplay then returns empty text.
        /// </summary>
        public TCMControlTestLimits(string protocolFilename)
        {
            TemperatureControlProtocol protocol = null;
            if (!String.IsNullOrEmpty(protocolFilename))
            {
                protocol = BranoTro.Common.Serialization.FromJsonFile<TemperatureControlProtocol>(protocolFilename);
            }
            if (protocol != null)
            {
                // The list is created only when a protocol loaded, so it stays null otherwise.
                PerformanceCriteria = new List<NamedRange>();
                foreach (var step in protocol.ThermalSteps)
                {
                    if (step.PerformanceCriteria?.Limits != null)
                    {
                        var perfcriteria = step.PerformanceCriteria?.Limits;
                        foreach (var range in perfcriteria)
                        {
                            // Overwrites Category on the loaded range objects with the step tag;
                            // the display groups by this value.
                            range.Category = step.Tag;
                        }
                        // Ranges are appended in step order, then in their order within the step.
                        PerformanceCriteria.AddRange(perfcriteria);
                    }
                }
            }
        }

        public string FormatLimitForDisplay()
        {
            
            Dictionary<string, List<string>> dictionary = new Dictionary<string, List<string>>();
            // A null list is treated as empty.
            foreach (var item in PerformanceCriteria ?? new List<NamedRange>())
            {
                // Each range becomes an indented line, e.g. Name "Ramp", Start 55, End 65 gives "
                // Ramp: [55, 65]".
                var tempstr = $"    {item.Name}: [{item.Start}, {item.End}]";
                // Groups lines by category so that ranges from steps sharing a tag end up under
                // one heading.
                if (dictionary.ContainsKey(item.Category))
                {
                    dictionary[item.Category].Add(tempstr);
                }
                else
                {
                    dictionary.Add(item.Category, new List<string> { tempstr });
                }
            }

            StringBuilder sb = new StringBuilder();
            foreach (var item in dictionary)
            {
                // Each group prints a heading such as "Hold Range" followed by its lines.
                sb.AppendLine(item.Key+" Range");
                foreach (var item2 in dictionary[item.Key])
                {
                    sb.AppendLine(item2);
                }
            }
            return string.Join(Environment.NewLine, sb);
        }
    }
}
