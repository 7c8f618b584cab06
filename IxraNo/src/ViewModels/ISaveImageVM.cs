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
    public interface ISaveImageVM
    {
        /// <summary>
        /// Saves an image to the given path; the callback renders the image for a given int
        /// argument.
        /// </summary>
        void SaveImageFile(string path, System.Func<int, BitmapSource> getImage);
    }
}
