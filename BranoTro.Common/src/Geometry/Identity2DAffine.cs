namespace BranoTro.Common
{
    /// <summary>
    /// Builds a fresh 3x3 identity each call (the 2D twin of Identity3DAffine), so callers may change the result freely.
    /// </summary>
    public class Identity2DAffine
    {
        public static double[,] Identity()
        {
            double[,] ret = new double[3, 3];
            ret[0, 0] = ret[1, 1] = ret[2, 2] = 1.0;
            return ret;
        }
    }
}
