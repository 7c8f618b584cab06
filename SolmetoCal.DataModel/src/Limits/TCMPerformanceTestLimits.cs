/*
 * Builds the temperature performance limits from two temperature-control protocol files, loaded
 * one after the other, taking every thermal step's named ranges and stamping each with its step's
 * tag as category. Both files feed one list, the before file first. FormatLimitForDisplay groups
 * the ranges by category and prints a heading per group with one indented line per range.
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
    public class TCMPerformanceTestLimits : TestLimitBase, ISolmetoCalLimit
    {

        public SolmetoCalTestType TestType => SolmetoCalTestType.TCMPerformanceTest;

        [JsonProperty]
        public List<BranoTro.Common.DataModel.NamedRange> PerformanceCriteria { get; private set; }

        /// <summary>
        /// Leaves PerformanceCriteria null for JSON deserialization to fill through the private
        /// setter.
        /// </summary>
        public TCMPerformanceTestLimits()
        {
        }

        public TCMPerformanceTestLimits(string beforeProtocolFilename, string afterProtocolFilename)
        {
            // Neither file name is checked for null or empty before loading, unlike the
            // single-file control limits.
            var protocol = BranoTro.Common.Serialization.FromJsonFile<TemperatureControlProtocol>(beforeProtocolFilename);
            // Created before any load result is checked, so after this constructor the list is
            // non-null even if neither file gives a protocol.
            PerformanceCriteria = new List<NamedRange>();
            if (protocol != null)
            {
                foreach (var step in protocol.ThermalSteps)
                {
                    if (step.PerformanceCriteria?.Limits != null)
                    {
                        foreach (var range in step.PerformanceCriteria?.Limits)
                        {
                            // Overwrites Category on the loaded range objects with the step tag,
                            // which the display groups by.
                            range.Category = step.Tag;
                        }
                        PerformanceCriteria.AddRange(step.PerformanceCriteria?.Limits);
                    }
                }
            }
            // Reuses the protocol variable; ranges from this second file are appended after those
            // of the first.
            protocol = BranoTro.Common.Serialization.FromJsonFile<TemperatureControlProtocol>(afterProtocolFilename);
            if (protocol != null)
            {
                foreach (var step in protocol.ThermalSteps)
                {
                    if (step.PerformanceCriteria?.Limits != null)
                    {
                        foreach (var range in step.PerformanceCriteria?.Limits)
                        {
                            range.Category = step.Tag;
                        }
                        PerformanceCriteria.AddRange(step.PerformanceCriteria?.Limits);
                    }
                }
            }
        }

        public string FormatLimitForDisplay()
        {

            Dictionary<string, List<string>> dictionary = new Dictionary<string, List<string>>();
            // A null list, possible after the empty constructor, is treated as empty.
            foreach (var item in PerformanceCriteria ?? new List<NamedRange>())
            {
                var tempstr = $"    {item.Name}: [{item.Start}, {item.End}]";
                // Steps with the same tag in both files merge into one group: a "Hold" step in
                // each gives a single "Hold Range" heading with the before lines then the after
                // lines.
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
                sb.AppendLine(item.Key + " Range");
                foreach (var item2 in dictionary[item.Key])
                {
                    sb.AppendLine(item2);
                }
            }
            // Join over one StringBuilder returns its text with a trailing newline.
            return string.Join(Environment.NewLine, sb);
        }
    }
}
