using System.Windows.Media.Imaging;
using BranoTro.Common;

namespace SolmetoCal.UI.ViewModels
{
    /// <summary>
    /// The view models show camera frames as bitmap.Bitmap2BitmapImage(); the conversion itself is
    /// BranoTro.Common.Utility's.
    /// </summary>
    public static class BitmapExtensions
    {
        public static BitmapImage Bitmap2BitmapImage(this System.Drawing.Bitmap bitmap)
        {
            return Utility.Bitmap2BitmapImage(bitmap);
        }
    }
}
