using System;
using System.Windows.Media.Imaging;

namespace BranoTro.UI.ViewModels
{
    /// <summary>
    /// Implemented by view models whose content can be written to an image file.
    /// </summary>
    public interface ISaveImageVM
    {
        // path) the file to save the image to
        // getImage) function that returns a bitmap source to capture from the control for imaging
        void SaveImageFile(string path, Func<int, BitmapSource> getImage);
    }
}
