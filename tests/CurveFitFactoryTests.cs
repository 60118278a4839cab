/*
 * Checks that CurveFitFactory recovers known polynomial and square-root curves exactly, with an R2
 * of 1. It also checks that weights pull an inexact line toward the heavily weighted point.
 */
using System;
using System.Linq;
using Nano.Math.CurveFitting;
using Xunit;

namespace Nano.SpectrumProcessing.Tests
{
    public class CurveFitFactoryTests
    {
        private readonly CurveFitFactory factory = new CurveFitFactory();

        [Fact]
        public void PolynomialFitRecoversItsCoefficientsAndFollowsWeights()
        {
            var x = new[] { 0.0, 1.0, 2.0, 3.0, 4.0 };
            // For y = 1 + 2x + 3x², the fit extrapolated to x = 5 must give 1 + 10 + 75 = 86.
            var fit = this.factory.ComputePolynomialFitToXY(x, x.Select(v => 1 + (2 * v) + (3 * v * v)).ToArray(), 2, null);
            Assert.Equal(86.0, fit.ComputeValue(5.0), 9);
            Assert.Equal(1.0, fit.R2, 9);

            var y = new[] { 0.0, 0.0, 3.0 };
            var unweighted = this.factory.ComputePolynomialFitToXY(x.Take(3).ToArray(), y, 1, null);
            var weighted = this.factory.ComputePolynomialFitToXY(x.Take(3).ToArray(), y, 1, new[] { 1.0, 1.0, 100.0 });
            // The unweighted line through (0,0), (1,0), (2,3) is y = 1.5x - 0.5, which gives 2.5
            // at x = 2, an error of 0.5. With weight 100 on the last point, the error must fall
            // below 0.05.
            Assert.True(System.Math.Abs(weighted.ComputeValue(2.0) - 3.0) < System.Math.Abs(unweighted.ComputeValue(2.0) - 3.0) / 10);
        }

        [Fact]
        public void SquareRootFitRecoversTheCurve()
        {
            var x = Enumerable.Range(0, 11).Select(i => (double)i).ToArray();
            var fit = this.factory.ComputeSqrtLeastSquaresFit(x, x.Select(v => System.Math.Sqrt(0.001 + (0.0002 * v))).ToArray(), null);

            // Extrapolates past the data, which ends at x = 10: sqrt(0.001 + 0.0002 * 15) =
            // sqrt(0.004).
            Assert.Equal(System.Math.Sqrt(0.004), fit.ComputeValue(15.0), 9);
            Assert.Equal(1.0, fit.R2, 9);
        }
    }
}
