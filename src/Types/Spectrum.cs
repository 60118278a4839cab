/*
 * Holds one spectrum's counts and calibration values and serves as both ISpectrum and
 * ISpectrumForClassification<long>. The counts are copied once into an array by ToArray.
 * ChannelCounts and Points return that same array, and SpectrumForClassification returns the
 * object itself, so both views always show identical counts.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.NanoMineral.Report.Types;

namespace Nano.SpectrumProcessing.Types
{
    /// <summary>
    ///     A spectrum of counts with its calibration, usable both as a spectrum and as a spectrum for classification.
    /// </summary>
    public class Spectrum : ISpectrum, ISpectrumForClassification<long>
    {
        public Spectrum(IEnumerable<long> channelCounts, double beamKeV, double energyPerChannelKeV, double mnFWHMKv, int zeroPeakChannelOffset, double liveTime, double realTime, double zeroPeakEnergyOffsetKeV)
        {
            this.ChannelCounts = channelCounts.ToArray();
            this.BeamKeV = beamKeV;
            this.EnergyPerChannelKeV = energyPerChannelKeV;
            this.MnFWHMKv = mnFWHMKv;
            this.ZeroPeakChannelOffset = zeroPeakChannelOffset;
            this.LiveTime = liveTime;
            this.RealTime = realTime;
            // The parameter is a plain double, so a spectrum built here never has a null
            // ZeroPeakEnergyOffsetKeV.
            this.ZeroPeakEnergyOffsetKeV = zeroPeakEnergyOffsetKeV;
        }

        public IReadOnlyList<long> ChannelCounts { get; }

        public IReadOnlyList<long> Points => this.ChannelCounts;

        public ISpectrumForClassification<long> SpectrumForClassification => this;

        public double BeamKeV { get; }

        public double EnergyPerChannelKeV { get; }

        public double MnFWHMKv { get; }

        public int ZeroPeakChannelOffset { get; }

        public double LiveTime { get; }

        public double RealTime { get; }

        public double? ZeroPeakEnergyOffsetKeV { get; }

        /// <summary>
        /// The channel count always equals the length of the counts array.
        /// </summary>
        public int NumChannels => this.ChannelCounts.Count;

        public double GetChannelEnergyKv(int channel)
        {
            // With an offset of 2 and 0.02 keV per channel, channel 50 gives 48 * 0.02 = 0.96 keV.
            // Channels below the offset give negative energies.
            return (channel - this.ZeroPeakChannelOffset) * this.EnergyPerChannelKeV;
        }
    }
}
