/*
 * Collects report rows as nested string lists.
 */
using SolmetoCal.DataModel.Results;
using System.Collections.Generic;

namespace SolmetoCal.DataModel.Reporting
{
    public interface ISolmetoCalReportItemContents
    {
        List<List<string>> Contents { get; }
        void AddContents(string result);
        /// <summary>
        /// Takes the test type and ten already-formatted strings, the date and time among them. The
        /// other overload takes a single result string.
        /// </summary>
        void AddContents(SolmetoCalTestType testType, string username, string dateTime, string location, string softwareVersion, string instrumentSNandDeviceVersion, string coreSN, string values, string limits, string result, string notes);
    }
}
