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
    public interface ISaveMovieVM
    {
        /// <summary>
        /// Writes a video to the given path; the callback returns an image for each int index it is
        /// called with.
        /// </summary>
        Task SaveVideoFile(string path, System.Func<int, BitmapSource> getImage);
    }
}
