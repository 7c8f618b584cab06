/*
 * Records one background-uniformity result for an imaging mode: the 95th-percentile background
 * intensity, the smallest artifact area counted and the number of artifacts found.
 */
using BranoTro.Common;

namespace BrineTo.DataModel
{
    public class BackgroundUniformityData
    {
        public ImagingModeName ImagingModeName
        { get; set; }
        public double p95BackgroundIntensity
        { get; set; }
        public double MinArtifactArea
        { get; set; }
        public int NumArtifacts
        { get; set; }

        /// <summary>
        /// With no arguments, the intensity and artifact count start at their largest possible
        /// values and the area starts at zero, rather than all being zero.
        /// </summary>
        public BackgroundUniformityData()
        {
            ImagingModeName = ImagingModeName.None;
            p95BackgroundIntensity = double.MaxValue;
            MinArtifactArea = 0;
            NumArtifacts = int.MaxValue;
        }

        public BackgroundUniformityData(ImagingModeName imaging_mode, double bkgd_intensity, double min_artifact_area, int artifact_num)
        {
            ImagingModeName = imaging_mode;
            p95BackgroundIntensity = bkgd_intensity;
            MinArtifactArea = min_artifact_area;
            NumArtifacts = artifact_num;
        }
    }
}
