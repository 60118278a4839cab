namespace Nano.Math.CurveFitting
{
    /// <summary>
    ///     Makes least-squares curve fits. Null weights give an unweighted fit.
    /// </summary>
    public interface ICurveFitFactory
    {
        /// <summary>
        ///     Fits y = sqrt(c0 + c1 * x).
        /// </summary>
        ICurveFitModel ComputeSqrtLeastSquaresFit(double[] x, double[] y, double[] weights);

        ICurveFitModel ComputePolynomialFitToXY(double[] x, double[] y, int degree, double[] weights);
    }
}
