using System.Collections.Generic;

namespace Nano.SpectrumProcessing.Types
{
    /// <summary>
    ///     A spectrum of photon counts, one per channel.
    /// </summary>
    public interface ISpectrum : ISpectrumBase
    {
        IReadOnlyList<long> ChannelCounts { get; }
    }
}
