using System;
using System.Linq;
namespace BranoTro.SignalProcessing
{
    public class Statistics
    {
        /// <summary>
        /// 求均值
        /// </summary>
        /// <param name="nums">数组</param>
        public static double Mean(double[] nums)
        {
            double sum = 0;
            if (nums.Length > 1)
            {
                for (int i = 0; i < nums.Length; i++)
                {
                    sum += nums[i];
                }

                sum = sum / (double)nums.Length;
            }
            else
            {
                sum = nums[0];
            }

            return sum;
        }

        /// <summary>
        /// 求方差
        /// </summary>
        /// <param name="nums">数组</param>
        public static double Variance(double[] nums)
        {
            double sum = 0;
            if (nums.Length > 1)
            {
                double average = Mean(nums);
                for (int i = 0; i < nums.Length; i++)
                {
                    sum += Math.Pow(nums[i] - average, 2);
                }

                sum = sum / (double)(nums.Length - 1);
            }

            return sum;
        }

        /// <summary>
        /// 中位数
        /// </summary>
        public static double Median(double[] nums)
        {
            double min = nums.Min();
            double max = nums.Max();
            double rw = 0;
            if ((max - min) > nums.Length && nums.Length > 1000
                && (max - min) <= nums.Length * Math.Log(nums.Length, 2))
            {
                // The table size follows max-min; it is used only while that stays within the cost of sorting.
                double[] histTable = new double[(int)(max - min + 1)];
                System.Array.Clear(histTable, 0, histTable.Length);
                for (int i = 0; i < nums.Length; i++)
                {
                    histTable[(int)(nums[i] - min)]++;
                }

                double sum2 = 0;
                int index = nums.Length / 2;
                for (int i = 0; i < histTable.Length; i++)
                {
                    sum2 += histTable[i];
                    if (sum2 > index)
                    {
                        rw = i + min;
                        break;
                    }
                }
            }
            else
            {
                System.Array.Sort(nums);
                int iLen = nums.Length;
                int index = iLen / 2;
                if (iLen % 2 != 0)
                {
                    rw = nums[index];
                }
                else
                {
                    rw = (nums[index] + nums[index - 1]) / 2;
                }
            }

            return rw;
        }
        /// <summary>
        /// Find x by Linear Interpolation of two points: (x1,y1) and (x2,y2)
        /// </summary>
        /// <param name="x1">Point x1</param>
        /// <param name="x2">Point x2</param>
        /// <param name="y1">Point y1</param>
        /// <param name="y2">Point y2</param>
        /// <param name="y">Given y</param>
        public static double FindXByLinearInterpolation(double x1,double x2,
            double y1, double y2,double y)
        {
            return x1 + (x2 - x1) * (y - y1) / (y2 - y1);
        }
        /// <summary>
        /// Find y by Linear Interpolation of two points: (x1,y1) and (x2,y2)
        /// </summary>
        /// <param name="x1">Point x1</param>
        /// <param name="x2">Point x2</param>
        /// <param name="y1">Point y1</param>
        /// <param name="y2">Point y2</param>
        /// <param name="x">Given x</param>
        public static double FindYByLinearInterpolation(double x1, double x2,
           double y1, double y2, double x)
        {
            return y1 + (y2 - y1) * (x - x1) / (x2 - x1);
        }
    }
}
