/*
 * Holds the capture settings for one camera: driver, image size, pixel type, exposure, gain, gamma
 * and the measured grab time. It derives the bytes per pixel from the pixel type, and this derived
 * value is left out of JSON.
 */
using Newtonsoft.Json;

namespace BrineTo.DataModel
{
    public class SolmetoCameraCaptureSettings
    {
        public SolmetoCameraCaptureSettings()
        {
        }

        /// <summary>
        /// Copies each of the eight stored settings one by one. A null argument throws
        /// NullReferenceException.
        /// </summary>
        public SolmetoCameraCaptureSettings(SolmetoCameraCaptureSettings settings)
        {
            CameraSoftwareDriver = settings.CameraSoftwareDriver;
            ImageWidth = settings.ImageWidth;
            ImageHeight = settings.ImageHeight;
            PixelType = settings.PixelType;
            ExposureTime = settings.ExposureTime;
            Gain = settings.Gain;
            Gamma = settings.Gamma;
            GrabbingElapsedMilliseconds = settings.GrabbingElapsedMilliseconds;
        }

        public string CameraSoftwareDriver { get; set; }

        public int ImageWidth { get; set; }

        public int ImageHeight { get; set; }

        public CameraPixelType PixelType { get; set; }

        public int ExposureTime { get; set; }

        public float Gain { get; set; }

        public float Gamma { get; set; }

        public int GrabbingElapsedMilliseconds { get; set; }

        /// <summary>
        /// Bytes per pixel: 1 for Mono8 and 2 for every other pixel type. A 100×100 Mono8
        /// frame takes 10,000 bytes; in any other format it takes 20,000.
        /// </summary>
        [JsonIgnore]
        public int PixelByteDepth
        {
            get
            {
                // Two bytes is the default, so any pixel type other than Mono8, including ones
                // added later, counts as two bytes.
                int depth = 2;
                if ( PixelType == CameraPixelType.Mono8)
                    depth = 1;
                return depth;
            }
        }

    }
}
