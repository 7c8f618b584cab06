/*
 * Holds one exposure of a scan step: imaging mode, dye and sample names, and exposure passed to
 * the camera.
 */
using BranoTro.Common.DataModel;
using BrineTo.DataModel;

namespace BranoTro.InsControl
{
    public class ImagingModeAndExposure
    {
        public BranoTro.Common.ImagingModeEx ImagingMode;
        public string DyeName;
        public string SampleName;
        public string SampleDyeAndAgentName;
        public int Exposure;
    }
}
