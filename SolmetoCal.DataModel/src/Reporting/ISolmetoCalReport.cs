/*
 * A named, versioned report with an active flag and a list of report items.
 */
using System.Collections.Generic;

namespace SolmetoCal.DataModel.Reporting
{
    public interface ISolmetoCalReport
    {
        string Id { get; }
        string Name { get; set; }
        int Version { get; set; }
        bool IsActive { get; set; }
        List<ISolmetoCalReportItem> ReportItems { get; }
    }
}
