namespace Nano.Math.CurveFitting
{
    /// <summary>
    ///     A fitter of peaks.
    /// </summary>
    public interface IPeakFit
    {
    }
}
