using System;
using System.Linq;
using MathNet.Numerics;

namespace Nano.Math.CurveFitting
{
    /// <summary>
    ///     A fitted function, with its coefficient of determination against the data it was fitted to.
    /// </summary>
    public class CurveFitModel : ICurveFitModel
    {
        private readonly Func<double, double> function;

        public CurveFitModel(Func<double, double> function, double[] x, double[] y)
        {
            this.function = function;
            this.R2 = GoodnessOfFit.CoefficientOfDetermination(x.Select(function), y);
        }

        public double R2 { get; }

        public double ComputeValue(double x)
        {
            return this.function(x);
        }
    }
}
