using System.Linq;

namespace BranoTro.ImageProcessing
{
    /// <summary>
    /// The model is VerticalOffset + Amplitude * sin(AngularFrequency * x + Phase). All four are
    /// zero until a fit sets them.
    /// </summary>
    public class SineFitResult
    {
        /// <summary>
        /// Amplitude (width) of sine wave that was fit to focus data
        /// </summary>
        public double Amplitude;

        /// <summary>
        /// Angular frequency (wavelength) of the sine wave that was fit to the data
        /// </summary>
        public double AngularFrequency;

        /// <summary>
        /// Initial sine phase (horizontal offset)
        /// </summary>
        public double Phase;

        /// <summary>
        /// Vertical offset from x axis
        /// </summary>
        public double VerticalOffset;


        public SineFitResult()
        {
            Amplitude = 0;
            AngularFrequency = 0;
            Phase = 0;
            VerticalOffset = 0;
        }
    }
}
