namespace Nano.SpectrumProcessing.Types
{
    /// <summary>
    ///     The calibration and acquisition values that every kind of spectrum carries.
    /// </summary>
    public interface ISpectrumBase
    {
        double BeamKeV { get; }

        double EnergyPerChannelKeV { get; }

        double MnFWHMKv { get; }

        int ZeroPeakChannelOffset { get; }

        double LiveTime { get; }

        double RealTime { get; }

        double? ZeroPeakEnergyOffsetKeV { get; }

        int NumChannels { get; }

        /// <summary>
        ///     The energy of a channel: (channel - ZeroPeakChannelOffset) * EnergyPerChannelKeV.
        /// </summary>
        double GetChannelEnergyKv(int channel);
    }
}
