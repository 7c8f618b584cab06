/*
 * Declares the asynchronous report jobs for instruments and cores, each writing to a file path
 * chosen by the caller. Historical reports are built with or without a report definition.
 * Latest-test summaries receive their table ready-made.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolmetoCal.DataModel.Reporting
{
    public interface IReportRunner
    {
        Task GenerateHistorical(ISolmetoCalReport solmetoCalReport, InstrumentDto instrumentDto, string reportPathAndName);
        Task GenerateHistoricalAll(InstrumentDto instrumentDto, string reportPathAndName);
        Task GenerateCoreHistorical(ISolmetoCalReport solmetoCalReport, CoreDto coreDto, string reportPathAndName);
        Task GenerateCoreHistoricalAll(CoreDto coreDto, string reportPathAndName);     
        /// <summary>
        /// The caller supplies the whole table: header strings, column widths as doubles, nested
        /// string lists for the contents, and a report title.
        /// </summary>
        Task GenerateInstrumentLatestTestSummary(InstrumentDto dto, List<string> headers, List<double> columnWidths, List<List<string>> contents, string reportName, string reportPathAndName);
        Task GenerateCoreLatestTestSummary(CoreDto dto, List<string> headers, List<double> columnWidths, List<List<string>> contents, string reportName, string reportPathAndName);
    }
}
