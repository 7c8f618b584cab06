using System;
using System.IO;

namespace SolmetoCal.DataModel.Helpers
{
    /// <summary>
    /// Path helpers used when comparing paths.
    /// </summary>
    public static class PathHelper
    {
        /// <summary>
        /// Generates a platform independent relative path, which can be used when trying to compare paths
        /// </summary>
        /// <param name="relativeTo">The parent directory (should not end in a slash)</param>
        /// <param name="path">The child path</param>
        public static string GetRelativePath(string relativeTo, string path)
        {
            // The Uri constructor requires an absolute path. A relative path throws
            // UriFormatException.
            var pathUri = new Uri(path);
            //if there is no trailing slash then add one
            if (!relativeTo.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // Without the trailing separator, Uri treats the last folder as a file, and the
                // result would begin with that folder's name.
                relativeTo += Path.DirectorySeparatorChar;
            }
            var relativeToUri = new Uri(relativeTo);
            var relativeSrcUri = relativeToUri.MakeRelativeUri(pathUri);
            // Uri output uses '/' and percent escapes. Both are turned back, so C:\data with
            // C:\data\a b\x.txt gives "a b\x.txt".
            var relativeSrcPath = Uri.UnescapeDataString(relativeSrcUri.ToString().Replace('/', Path.DirectorySeparatorChar));
            return relativeSrcPath;
        }
    }
}
