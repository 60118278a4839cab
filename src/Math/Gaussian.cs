namespace Nano.Math.Gaussian
{
    /// <summary>
    ///     The Gaussian function.
    /// </summary>
    public static class Gaussian
    {
        /// <summary>
        ///     a * exp(-(x - mu)^2 / (2 * sigma^2)).
        /// </summary>
        public static double Value(double x, double a, double mu, double sigma)
        {
            var offset = x - mu;
            return a * System.Math.Exp(-(offset * offset) / (2.0 * sigma * sigma));
        }
    }
}
