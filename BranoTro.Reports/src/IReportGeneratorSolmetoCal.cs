/*
 * Declares an interface for an asynchronous report generator that builds a report from a header,
 * tables, images, a footer, a summary page and page numbers, and saves it to a path. Implementers
 * must also be disposable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BranoTro.Reports
{
    public interface IReportGeneratorSolmetoCal : IDisposable
    {
        Task Initialize(string reportVersion, string reportPathAndName, string reportName, string limitVersion, bool limitChecksumMatches);
        Task AddHeader(string reportName, string reportVersion, string limitVersion, bool limitChecksumMatches);
        /// <summary>
        /// Each table cell reaches the generator as text, because contents is a list of string
        /// lists. Callers may leave out the heading and the page-crossing flag.
        /// </summary>
        Task AddTable(List<string> headers, List<double> columnWidths, List<List<string>> contents, string heading = null, bool allowCrossPages = false);
        Task AddFooter(string filename);
        Task Save(string filePathAndName);
        Task AddImage(string path, string heading = null);
        Task CompleteReport();
        Task AddSummaryPage();
        Task UpdateSummaryPage();
        Task AddPageNumbers();
    }
}
