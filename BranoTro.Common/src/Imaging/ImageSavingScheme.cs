using System.Collections.Generic;
using System.Linq;

namespace BranoTro.Common
{
    /// <summary>
    /// How the images of one imaging mode / scan type are saved during a run: whether at all, in
    /// which file format, whether listed in the run file, and whether only the channel part is kept.
    /// A null field matches any image.
    /// </summary>
    public class ImageSavingScheme
    {
        /// <summary>
        /// Extension used when no scheme applies.
        /// </summary>
        public const string DefaultFileExtension = "tif";

        /// <summary>
        /// The schemes in force, searched in order by FindScheme; empty means the defaults (save everything as tif).
        /// </summary>
        public static List<ImageSavingScheme> Schemes { get; set; } = new List<ImageSavingScheme>();

        public ImagingModeName? ImagingModeName { get; set; }
        public ScanType? ScanType { get; set; }
        public bool IsRawImage { get; set; } = true;
        public bool SaveImage { get; set; } = true;
        public bool SaveToRunFile { get; set; } = true;
        public bool ExtractChannel { get; set; }
        public string Extension { get; set; } = DefaultFileExtension;

        /// <summary>
        /// The first scheme for the image's imaging mode and raw/processed kind (and, with
        /// matchScanType, its scan type); null when none applies.
        /// </summary>
        public static ImageSavingScheme FindScheme(LxImage image, bool isRawImage, bool matchScanType)
        {
            if (image == null || Schemes == null) return null;
            return Schemes.FirstOrDefault(s => s != null
                && s.IsRawImage == isRawImage
                && (s.ImagingModeName == null || s.ImagingModeName == image.CaptureMode?.Name)
                && (!matchScanType || s.ScanType == null || s.ScanType == image.ChannelInfo?.ChannelScanType));
        }

        /// <summary>
        /// File extension (without dot) for a scheme; the default for null.
        /// </summary>
        public static string FileExtension(ImageSavingScheme scheme)
        {
            return string.IsNullOrEmpty(scheme?.Extension) ? DefaultFileExtension : scheme.Extension.TrimStart('.');
        }
    }

    /// <summary>
    /// Brightness matching of one montage tile against its neighbours: the tile is scaled by
    /// LeftScaling at XLeft and RightScaling at XRight (linearly in between), from the mean
    /// intensities measured in the overlaps.
    /// </summary>
    public class ScalingCorrection
    {
        public ImagingModeName? ImagingModeName { get; set; }
        public double XLeft { get; set; }
        public double XRight { get; set; }
        public double LeftScaling { get; set; } = 1.0;
        public double RightScaling { get; set; } = 1.0;
        public double LeftAverage { get; set; }
        public double RightAverage { get; set; }
    }
}
