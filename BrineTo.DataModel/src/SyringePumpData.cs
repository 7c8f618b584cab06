/*
 * Holds per-pump syringe state in parallel arrays: step positions, speeds, backlash, positions in
 * microliters, top speed in microliters per minute and valve positions.
 */
namespace BrineTo.DataModel
{
    public class SyringePumpData
    {
        public int[] position;
        public int[] cutoffSpeed;
        public int[] backlash;
        public int[] startSpeed;
        public int[] topSpeed;
        public double[] positionUL;
        public double[] topSpeedUlPerMin;

        public string[] valvePosition;

        public SyringePumpData()
        {
        }

        /// <summary>
        /// Every array is null until Init runs. Init allocates two-element arrays, so valid indexes
        /// are 0 and 1. Calling it again replaces the arrays and drops any earlier values.
        /// </summary>
        public void Init()
        {
            position = new int[2];
            positionUL = new double[2];
            cutoffSpeed = new int[2];
            backlash = new int[2];
            startSpeed = new int[2];
            topSpeed = new int[2];
            topSpeedUlPerMin = new double[2];
            valvePosition = new string[2];
        }
    }
}
