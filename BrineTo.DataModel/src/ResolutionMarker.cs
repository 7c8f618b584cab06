/*
 * Stores one resolution marker's pixel location, its design offset from center and its detected
 * offset from center. All three start null and must be set before use.
 */
using BranoTro.Common;

namespace BrineTo.DataModel
{
    public class ResolutionMarker
    {
        public Point2D LocationInPixel;
        public Point2D DesignDistanceToCenterInMM;
        public Point2D DetectedDistanceToCenterInPixel;

        public ResolutionMarker()
        {
            LocationInPixel = null;
            DesignDistanceToCenterInMM = null;
            DetectedDistanceToCenterInPixel = null;
        }
    }
}
