/*
 * Holds a named, versioned report definition and its list of report items, serialized with
 * Newtonsoft.Json. The public constructors start a new report with a fresh GUID id, version 1, the
 * active flag set and an empty item list. The private JSON constructor restores every field as
 * stored, so a loaded report keeps its original id.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SolmetoCal.DataModel.Reporting
{
    public class SolmetoCalReport : ISolmetoCalReport
    {
        #region Json Properties

        [JsonProperty]
        public string Id { get; private set; }

        #endregion

        #region Properties

        public string Name { get; set; }
        public int Version { get; set; }
        public bool IsActive { get; set; }

        [JsonProperty]
        public List<ISolmetoCalReportItem> ReportItems { get; private set; }

        #endregion

        /// <summary>
        /// Json.NET matches these parameters to the stored property names; if the JSON has no item
        /// list, ReportItems is set to null rather than to an empty list.
        /// </summary>
        [JsonConstructor]
        private SolmetoCalReport(string id, string name, int version, bool isActive, List<ISolmetoCalReportItem> reportItems)
        {
            Id = id;
            Name = name;
            Version = version;
            IsActive = isActive;
            ReportItems = reportItems;
        }

        /// <summary>
        /// Gives a report with an empty name but otherwise the same defaults as the named
        /// constructor.
        /// </summary>
        public SolmetoCalReport()
            : this(string.Empty)
        {
        }

        public SolmetoCalReport(string name)
        {
            // The id is what SolmetoCalReports uses to find, update and delete a report.
            Id = Guid.NewGuid().ToString();
            Name = name;
            Version = 1;
            IsActive = true;
            ReportItems = new List<ISolmetoCalReportItem>();
        }
    }
}
