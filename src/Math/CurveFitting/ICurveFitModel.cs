namespace Nano.Math.CurveFitting
{
    /// <summary>
    ///     A curve fitted to data points.
    /// </summary>
    public interface ICurveFitModel
    {
        /// <summary>
        ///     The coefficient of determination of the fit against the data it was fitted to.
        /// </summary>
        double R2 { get; }

        double ComputeValue(double x);
    }
}
