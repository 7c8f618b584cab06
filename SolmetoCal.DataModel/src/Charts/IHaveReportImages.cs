/*
 * Names of the images an object contributes to a report.
 */
namespace SolmetoCal.DataModel.Charts
{
    public interface IHaveReportImages
    {
        string[] ImageNames { get; set; }
    }
}
