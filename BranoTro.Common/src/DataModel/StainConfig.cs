using System;
using System.Linq;

using Newtonsoft.Json;

namespace BranoTro.Common.DataModel
{
    /// <summary>
    /// Defines parameters for fluorescence imaging for one stain.
    /// </summary>
    public class StainConfig
    {
        public const double MaxExposureFactor = 100;

        /// <summary>
        /// Initialize exposure factor (and other properties)
        /// </summary>
        public StainConfig()
        {
            ExposureFactor = 10;
        }


        /// <summary>
        /// Imaging Mode of a fluorescence stain (FITC, Cy5, etc.)
        /// </summary>
        [JsonIgnore]
        public ImagingModeName? ImagingModeName
        {
            get { return _imagingModeName; }
            set { _imagingModeName = value; }
        }

        /// <summary>
        /// Name of the stain's dye.
        /// </summary>
        public string DyeName { get; set; }

        /// <summary>
        /// Excitation wavelength of the stain's dye, in nanometers.
        /// </summary>
        public int ExcitationWavelength { get; set; }

        /// <summary>
        /// Emission wavelength of the stain's dye, in nanometers.
        /// </summary>
        public int EmissionWavelength { get; set; }

        /// <summary>
        /// Exposure time factor with respect to nominal
        /// </summary>
        public double ExposureFactor { get; set; }

        /// <summary>
        /// The backing field is what gets serialized, under the name "ImagingMode"; the public
        /// property is JSON-ignored.
        /// </summary>
        [JsonProperty("ImagingMode")]
        private ImagingModeName? _imagingModeName = null;

        /// <summary>
        /// This stain may have cross-talk.
        /// 
        /// If this _mayHaveCrossTalk value is null, the ImagingMode's default value is returned.
        /// </summary>
        [JsonIgnore]
        public bool? MayHaveCrossTalk
        {
            get 
            {
                // When no explicit value was set or loaded, the default is taken from the imaging
                // mode, which may itself be null.
                if (_mayHaveCrossTalk == null)
                    return ImagingMode.GetDefaultStainUsingThisImagingModeMayIntroduceCrosstalkToOtherImagingModes(_imagingModeName);
                else
                    return _mayHaveCrossTalk;
            }
            set
            {
                _mayHaveCrossTalk = value;
            }
        }


        /// <summary>
        /// Serializing the field rather than the property keeps a null in files, so the mode
        /// default still applies after a reload.
        /// </summary>
        [JsonProperty("MayHaveCrossTalk")]
        private bool? _mayHaveCrossTalk = null;

        /// <summary>
        /// This stain is user-modifiable.
        /// </summary>
        public bool IsModifiable { get; set; }

        /// <summary>
        /// The exposure factor is capped at maxExpFactor. Example: nominal 100 ms, factor 10, cap
        /// 100, ratio 2 gives 500 ms.
        /// </summary>
        public double GetExposureTime(double nominalExposureTime, double sensitivityRatio, double maxExpFactor)
        {
            // A ratio of 0 is treated as 1 to avoid division by zero.
            if (sensitivityRatio == 0)  // should never happen, but to protect us
                sensitivityRatio = 1;

            return nominalExposureTime * Math.Min(ExposureFactor, maxExpFactor) / sensitivityRatio;
        }
    }
}
