using BranoTro.Common.Extensions;
using SolmetoCal.DataModel.Results;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SolmetoCal.DataModel.Reporting
{
    /// <summary>
    /// Holds rows of report text; each row is a list of strings in a fixed column order.
    /// </summary>
    public class SolmetoCalReportItemContents : ISolmetoCalReportItemContents
    {
        [JsonProperty]
        public List<List<string>> Contents { get; private set; } = new List<List<string>>();

        public void AddContents(string result)
        {
            // This row has eleven cells with the result tenth, like the other overload, which writes
            // eleven cells with the result in that same tenth slot.
            Contents.Add(new List<string> { string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, result, string.Empty });
        }

        public void AddContents(SolmetoCalTestType testType, string username, string dateTime, string location, string brineToVersion, string instrumentSNandDeviceVersion, string coreSN, string values, string limit, string result, string notes)
        {
            // Column order is test, user, time, location, version, serial and device version, core
            // serial, values, limit, result, notes.
            Contents.Add(new List<string> { testType.GetEnumDesc(), username, dateTime, location, brineToVersion, instrumentSNandDeviceVersion, coreSN, values, limit, result, notes });
        }
    }
}
