/*
 * Computes a levitation profile value at a position from a cubic polynomial in that position,
 * scaled by susceptibility terms and gravity, and derives an interpolation map between the
 * profiles for two Gd values. GetLevitationProfiles applies the single-point formula to each
 * position, and GetInterpolationParams calls it once per Gd, then locates each new-profile value
 * inside the old profile with FindInterpolationIndex to derive two blending weights. All members
 * are static and hold no state.
 */
using BranoTro.Common.DataModel.Protocol;

namespace BranoTro.Common.DataModel.Levitation
{
    /// <summary>
    /// The Levitation class is extended by 
    /// * LevitationProtoclType
    /// * LevitationOperation
    /// * ChannelProcess
    /// * ChannelProcessEstimationContext.
    /// </summary>
    public class Levitation
    {
        public const double PBSDensity = 1007.3;
        public const double ChiBeads = 0;
        public const double ChiCells = -9.035E-06;
        private const double ChiGdFactor = 3.2E-07;

        private const double mu = 0.0000012566370616;
        private const double g = 9.80665;

        private const double a = 1.0699E+13;
        private const double b = -5.627E+13;
        private const double d = -2.16E+14;
        private const double c = 1.8925E+14;

        /// <summary>
        /// Levitation Profile (10^2 cm per sec)
        /// </summary>
        public static double GetLevitationProfile (double Gd, double pos, double chiSample = ChiCells, double mediaDensity = PBSDensity)
        {
            // Worked example: with Gd 0 and chiSample ChiBeads (0), chiGd and chiFl are both 0,
            // the magnetic term vanishes and the result is 1007.3 × 0.1 = 100.73; with Gd 0,
            // ChiCells and pos 0 the cubic reduces to d and the term adds about 125.0, giving
            // about 113.2.
            double chiGd = Gd * ChiGdFactor;
            double chiFl = chiSample;

            double densityL = 0.275 * Gd + mediaDensity;

            double lpv = densityL + (3 * mu * (1 + chiGd) * (chiFl - chiGd) * (a* pos* pos* pos + b* pos* pos + c* pos + d))/(2 * g* (3 + chiFl + 2 *chiGd));

            return lpv * 0.1;
        }

        public static double[] GetLevitationProfiles(double Gd, double[] pos, double chiSample = ChiCells, double mediaDensity = PBSDensity)
        {
            if (pos == null)
                return null;

            double[] lpv = new double[pos.Length];

            for (int i = 0; i < pos.Length; i++)
                lpv[i] = GetLevitationProfile(Gd, pos[i], chiSample, mediaDensity);

            return lpv;
        }

        public static LinearInterpolationMapping[] GetInterpolationParams(double oldGd, double newGd, double[] pos, double chiSample = ChiCells, double mediaDensity = PBSDensity)
        {
            if (pos == null)
                return null;

            int noOfPoints = pos.Length;
            LinearInterpolationMapping[] interpolationMap = new LinearInterpolationMapping[noOfPoints];

            double[] lpvs1 = GetLevitationProfiles(oldGd, pos, chiSample, mediaDensity);
            double[] lpvs2 = GetLevitationProfiles(newGd, pos, chiSample, mediaDensity);

            for (int i = 0; i < noOfPoints; i++)
            {
                // The new-profile value at position i is searched for across all old-profile
                // values, not at the same index, so the mapping records which two old positions
                // bracket it.
                int index = FindInterpolationIndex(lpvs2[i], lpvs1);
                interpolationMap[i] = new LinearInterpolationMapping();
                // FindInterpolationIndex returns only -1 or an index below noOfPoints - 1, so this
                // test in effect drops the not-found case, and such entries keep their constructed
                // state.
                if (index >= 0 && index < noOfPoints - 1)
                {
                    interpolationMap[i].InRange = true;
                    interpolationMap[i].Index1 = index;
                    interpolationMap[i].Index2 = index + 1;
                    // W1 is the closeness to the lower-index neighbour: for old values 10 and 12
                    // and a new value 10.5, W1 = 1 − 0.5/2 = 0.75 and W2 = 0.25. If both
                    // neighbours are equal the divisor is zero and the weights become NaN.
                    interpolationMap[i].W1 = 1 - System.Math.Abs(lpvs1[index] - lpvs2[i]) / System.Math.Abs(lpvs1[index] - lpvs1[index + 1]);
                    interpolationMap[i].W2 = 1 - interpolationMap[i].W1;
                }
            }

            return interpolationMap;
        }

        /// <summary>
        /// Scans adjacent pairs in order and returns the first whose inclusive min-to-max span
        /// holds lp, so rising and falling profiles both work and a value on a shared endpoint goes
        /// to the earlier pair; fewer than two values or no bracketing pair gives -1.
        /// </summary>
        private static int FindInterpolationIndex(double lp, double[] lps)
        {
            int N = lps.Length;
            for (int i = 0; i < N - 1; i++)
            {
              if (lp >= System.Math.Min(lps[i], lps[i + 1]) && lp <= System.Math.Max(lps[i], lps[i + 1]))
                    return i;                
            }
            return -1;
        }
    }
}
