/*
 * Lets a view model suggest default file names for image, report and export saves.
 */
namespace IxraNo.ViewModels
{
    public interface IDefaultFileNamesVM
    {
        string DefaultImageFileName();
        string DefaultReportFileName();
        string DefaultExportFileName();
    }
}
