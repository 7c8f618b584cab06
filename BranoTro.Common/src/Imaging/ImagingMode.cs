using System;

namespace BranoTro.Common
{
    /// <summary>
    /// An imaging mode: the light used and the detected band (wavelengths in nm).
    /// </summary>
    [System.Serializable]
    public class ImagingMode
    {
        public ImagingModeName Name { get; set; }
        public string LightName { get; set; }
        public int LightWavelength { get; set; }
        public int DetectionWavelength { get; set; }
        public bool IsFluorescence { get; set; }
        /// <summary>
        /// A stain imaged in this mode may also show up in other modes' images (emission bleeding into their band).
        /// </summary>
        public bool? StainUsingThisImagingModeMayIntroduceCrosstalkToOtherImagingModes { get; set; }

        public ImagingMode Copy()
        {
            return (ImagingMode)MemberwiseClone();
        }

        /// <summary>
        /// Short label, e.g. "Green" for green fluorescence.
        /// </summary>
        public string GetShortName()
        {
            return GetNameLabel(Name, true);
        }

        /// <summary>
        /// Display label of a mode: the full name ("Green fluorescence"), or with shortLabel the
        /// colour alone ("Green"). Null gives an empty string.
        /// </summary>
        public static string GetNameLabel(ImagingModeName? name, bool shortLabel = false)
        {
            if (name == null) return string.Empty;
            switch (name.Value)
            {
                case ImagingModeName.None: return string.Empty;
                case ImagingModeName.Brightfield: return "Brightfield";
                case ImagingModeName.GreenFluorescence: return shortLabel ? "Green" : "Green fluorescence";
                case ImagingModeName.RedFluorescence: return shortLabel ? "Red" : "Red fluorescence";
                default: return name.Value.ToString();
            }
        }

        /// <summary>
        /// The green (shorter wavelength) emission tails into the red detection band; red does not
        /// reach the green band and brightfield has no stain.
        /// </summary>
        public static bool GetDefaultStainUsingThisImagingModeMayIntroduceCrosstalkToOtherImagingModes(ImagingModeName? name)
        {
            return name == ImagingModeName.GreenFluorescence;
        }
    }

    /// <summary>
    /// An imaging mode as set up on an instrument: exposure limits, pixel size (mm per pixel),
    /// imaging offsets and the image correction for it.
    /// </summary>
    [System.Serializable]
    public class ImagingModeEx : ImagingMode, Interfaces.IConfigurationExport
    {
        public double ExposureTime { get; set; }
        public int DefaultExposureTime { get; set; }
        public int NominalExposureTime { get; set; }
        public int MaxExposureTime { get; set; } = int.MaxValue;
        public Point2D PixelResolution { get; set; } = new Point2D(1.0, 1.0);
        public Point2D BottomImagingOffset { get; set; } = new Point2D(0, 0);
        public double BottomFocusOffset { get; set; }
        public Point2D PeriscopeImagingOffset { get; set; } = new Point2D(0, 0);
        public double PeriscopeFocusOffset { get; set; }
        public ImageCorrection Correction { get; set; }

        /// <summary>
        /// Copies the mode; the correction's pixel data is copied only with copy_capture_mode_list.
        /// </summary>
        public ImagingModeEx Copy(bool copy_capture_mode_list)
        {
            ImagingModeEx copy = (ImagingModeEx)MemberwiseClone();
            copy.PixelResolution = PixelResolution?.Copy();
            copy.BottomImagingOffset = BottomImagingOffset?.Copy();
            copy.PeriscopeImagingOffset = PeriscopeImagingOffset?.Copy();
            copy.Correction = Correction?.Copy(copy_capture_mode_list);
            return copy;
        }

        public System.Collections.Generic.List<Tuple<string, string>> Export(System.Collections.Generic.List<Tuple<string, string>> commonItems, int type = 0, object param = null)
        {
            var list = new System.Collections.Generic.List<Tuple<string, string>>
            {
                new Tuple<string, string>("Module Name", GetNameLabel(Name) + " Imaging"),
            };
            list.AddRange(commonItems);
            list.Add(new Tuple<string, string>("Exposure Time", ExposureTime.ToString("F0")));
            list.Add(new Tuple<string, string>("Pixel Resolution X", PixelResolution?.X.ToString("F6")));
            list.Add(new Tuple<string, string>("Pixel Resolution Y", PixelResolution?.Y.ToString("F6")));
            list.Add(new Tuple<string, string>("Bottom Imaging Offset X", BottomImagingOffset?.X.ToString("F3")));
            list.Add(new Tuple<string, string>("Bottom Imaging Offset Y", BottomImagingOffset?.Y.ToString("F3")));
            list.Add(new Tuple<string, string>("Bottom Focus Offset", BottomFocusOffset.ToString("F3")));
            list.Add(new Tuple<string, string>("Periscope Imaging Offset X", PeriscopeImagingOffset?.X.ToString("F3")));
            list.Add(new Tuple<string, string>("Periscope Imaging Offset Y", PeriscopeImagingOffset?.Y.ToString("F3")));
            list.Add(new Tuple<string, string>("Periscope Focus Offset", PeriscopeFocusOffset.ToString("F3")));
            return list;
        }
    }
}
