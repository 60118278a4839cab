namespace Nano.BasicTypes.EdsCalibration
{
    /// <summary>
    ///     The spread of a single measured peak.
    /// </summary>
    public class SinglePeakSpread
    {
    }
}
