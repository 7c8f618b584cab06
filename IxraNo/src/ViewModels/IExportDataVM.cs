using System.IO;

namespace IxraNo.ViewModels
{
    /// <summary>
    /// Many view models should show (ISaveImageVM) or
    /// export (IExportDataVM) a image from a graph.
    /// Some view models can be exported as reports (IExportReportVM).
    /// 
    /// The View of each view model, has a menu item in the
    /// File menu to save an image or data.  
    /// </summary>
    public interface IExportDataVM
    {
        /// <summary>
        /// Writes the view model's data to the given path.
        /// </summary>
        void SaveDataToFile(string path);
    }
}
