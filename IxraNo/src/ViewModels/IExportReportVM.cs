using System.Threading.Tasks;
using System.Windows.Media.Imaging;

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
    public interface IExportReportVM
    {
        /// <summary>
        /// Writes a report for the view model to the given path.
        /// </summary>
        Task SaveReportToFile(string path);
        /// <summary>
        /// The callback supplies an image for a given int argument, for embedding in the report.
        /// </summary>
        Task SaveReportToFile(string path, System.Func<int, BitmapSource> getImage);
    }
}
