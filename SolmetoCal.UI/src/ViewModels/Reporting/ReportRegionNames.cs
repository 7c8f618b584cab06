/*
 * Names the region, "Reports", that the reporting views navigate in.
 */
namespace SolmetoCal.UI.ViewModels.Reporting
{
    public class ReportRegionNames
    {
        public const string MainRegion = "Reports";
    }
}
