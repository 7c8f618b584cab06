/*
 * Stores one optical-uniformity measurement together with the light name, focus position and
 * exposure time used for it.
 */
using BranoTro.Common;

namespace BrineTo.DataModel
{
    public class OpticalUniformityData
    {
        public string LightName
        { get; set; }

        public Uniformity OpticalUniformity
        { get; set; }

        public double Focus
        { get; set; }

        public double ExposureTime
        { get; set; }

        /// <summary>
        /// OpticalUniformity stays null until a result is given. Readers must check for null before
        /// using it.
        /// </summary>
        public OpticalUniformityData()
        {
            OpticalUniformity = null;
        }

        public OpticalUniformityData(Uniformity uniformity)
        {
            OpticalUniformity = uniformity;
        }

    }
}
