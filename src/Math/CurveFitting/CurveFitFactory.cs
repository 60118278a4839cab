/*
 * Both public fits share FitPolynomialCoefficients, which picks MathNet's Fit.Polynomial when
 * weights is null and Fit.PolynomialWeighted otherwise. Each wraps the coefficients in a
 * CurveFitModel, which scores R2 against the caller's own x and y.
 */
using System.Linq;
using MathNet.Numerics;

namespace Nano.Math.CurveFitting
{
    /// <summary>
    ///     Least-squares curve fits, computed by MathNet.Numerics.
    /// </summary>
    public class CurveFitFactory : ICurveFitFactory
    {
        public ICurveFitModel ComputeSqrtLeastSquaresFit(double[] x, double[] y, double[] weights)
        {
            // y = sqrt(c0 + c1 * x) is a straight line in y squared.
            var coefficients = FitPolynomialCoefficients(x, y.Select(v => v * v).ToArray(), 1, weights);
            // The line is fitted to y squared, but R2 is measured against the unsquared y. Where
            // c0 + c1 * x turns negative, Math.Sqrt yields NaN.
            return new CurveFitModel(v => System.Math.Sqrt(Polynomial.Evaluate(v, coefficients)), x, y);
        }

        public ICurveFitModel ComputePolynomialFitToXY(double[] x, double[] y, int degree, double[] weights)
        {
            var coefficients = FitPolynomialCoefficients(x, y, degree, weights);
            return new CurveFitModel(v => Polynomial.Evaluate(v, coefficients), x, y);
        }

        private static double[] FitPolynomialCoefficients(double[] x, double[] y, int degree, double[] weights)
        {
            return weights == null ? Fit.Polynomial(x, y, degree) : Fit.PolynomialWeighted(x, y, weights, degree);
        }
    }
}
