/*
 * Fits polynomials to paired x and y samples with MathNet's QR least-squares regression, then
 * reads off the vertex of a quadratic, its value at a point, or the slope of a degree 1 to 3 fit.
 * Each call fits on its own, with no shared state.
 */
using System;
using BranoTro;
using MathNet.Numerics;
using MathNet.Numerics.LinearRegression;
using BranoTro.Common;



namespace BranoTro.Common
{
    public class CurveFitting
    {

        public static Point2D FitQuadraticAndGetXValOfMax(double[] x, double[] y)
        {
            // fit quadratic
            double[] fit_coeff = Fit.Polynomial(x, y, 2, DirectRegressionMethod.QR);
            Point2D max_val_fit = new Point2D();

            // The vertex is where the slope c1 + 2·c2·x is zero. For example, c1 = 4 and c2 = −1
            // give X = 2. It is a maximum when c2 is negative.
            max_val_fit.X = -fit_coeff[1] / (2 * fit_coeff[2]);
            max_val_fit.Y = fit_coeff[0] + fit_coeff[1] * max_val_fit.X + fit_coeff[2] * Math.Pow(max_val_fit.X, 2);

            return max_val_fit;
        }

        public static double[] FitPolynomialWithGivenDegree(double[] x, double[] y, int degree)
        {
            return Fit.Polynomial(x, y, degree, DirectRegressionMethod.QR);
        }

        public static double FitQuadraticAndGetValAtGivenX(double[] x, double[] y, double x_pos)
        {
            // fit quadratic
            double[] fit_coeff = Fit.Polynomial(x, y, 2, DirectRegressionMethod.QR);
            
            // find the value at a position 
            return fit_coeff[0] + fit_coeff[1] * x_pos + fit_coeff[2] * Math.Pow(x_pos, 2);
        }


        public static double FitQuadraticAndGetFirstDerivativeAtGivenX(double[] x, double[] y, double x_pos, int order)
        {
            // Only degrees 1 to 3 are handled. Any other value returns NaN before any fit is done.
            if (order > 3 || order <= 0)
            {
                return Double.NaN;
            }
            double[] fit_coeff = Fit.Polynomial(x, y, order, DirectRegressionMethod.QR);
            
            if (order == 1)
            {
                // A line's slope is constant, so x_pos is not used.
                return fit_coeff[1];
            }
            else if (order == 3)
            {
                return fit_coeff[1] + 2 * fit_coeff[2] * x_pos + 3 * fit_coeff[3] * Math.Pow(x_pos, 2);
            }
            else
            {
                // Degree 2 slope, for example c1 = 4, c2 = −1 at x_pos = 1 gives 2.
                return fit_coeff[1] + 2 * fit_coeff[2] * x_pos;
            }
        }
        





    }
}
