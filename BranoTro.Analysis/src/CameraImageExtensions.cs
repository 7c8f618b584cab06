using BranoTro.Common;

namespace BranoTro.Analysis
{
    /// <summary>
    /// The result classes reload their images by full path; Common's CameraImage takes a folder and a file name.
    /// </summary>
    internal static class CameraImageExtensions
    {
        public static bool RetrieveImageData(this CameraImage image, string filename)
        {
            return image.RetrieveImageData(null, filename);
        }
    }
}
