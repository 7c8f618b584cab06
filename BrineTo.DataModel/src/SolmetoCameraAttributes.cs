/*
 * Collects the read-only facts about a camera: identity, sensor size, maximum image size,
 * supported pixel types and firmware.
 */
using System.Collections.Generic;

namespace BrineTo.DataModel
{
    public class SolmetoCameraAttributes
    {
        public string SerialNumber { get; set; }
        public string ModelName { get; set; }
        public long SensorWidth { get; set; }
        public long SensorHeight { get; set; }
        public long MaxImageWidth { get; set; }
        public long MaxImageHeight { get; set; }
        /// <summary>
        /// The list starts empty, not null, so it can be enumerated before the camera reports its
        /// pixel types.
        /// </summary>
        public List<string> SupportedPixelTypes { get; set; } = new List<string>();
        public string FirmwareVersion { get; set; }

        public SolmetoCameraAttributes()
        {

        }
    }
}
