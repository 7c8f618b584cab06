/*
 * A report entry that can be named, switched on or off, and bound to one test type.
 */
using SolmetoCal.DataModel.Results;
using System.Threading.Tasks;

namespace SolmetoCal.DataModel.Reporting
{
    public interface ISolmetoCalReportItem
    {
        string Id { get; }
        string Name { get; set; }
        bool IsActive { get; set; }
        SolmetoCalTestType TestType { get; set; }
        /// <summary>
        /// Both overloads yield contents asynchronously, one from an instrument serial number and
        /// the other from a single result plus its test type.
        /// </summary>
        Task<ISolmetoCalReportItemContents> Execute(string instrumentSerialNumber);
        Task<ISolmetoCalReportItemContents> Execute(SolmetoCalTestType solmetoCalTestType, ISolmetoCalResult solmetoCalResult);
    }
}
