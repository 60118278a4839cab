/*
 * Fits a straight line to three element sigmas and another to three mineral sigmas, then builds a
 * PolynomialPeakSpreadModel from the two fits. It prints the model's R2Error and its blur sigma at
 * each of the three energies. It then makes two 500-channel spectra, each holding one
 * three-channel peak, and blurs both through the model's ISpectrum overload. Finally it prints
 * eleven channels around each peak, with the spectrum totals, before and after blurring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nano.BasicTypes.EdsCalibration;
using Nano.Math.CurveFitting;
using Nano.SpectrumProcessing.PeakAlignment;
using Nano.SpectrumProcessing.Types;

namespace Nano.SpectrumProcessing.Example
{
    /// <summary>
    ///     Fits a blur model from element and mineral peak widths, then blurs two spectra with it.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var curveFitFactory = new CurveFitFactory();
            double[] energies = { 1.0, 5.0, 10.0 };

            // Gaussian sigmas (keV) of the pure element's peaks and of the wider mineral's peaks.
            var elementModel = curveFitFactory.ComputePolynomialFitToXY(energies, new[] { 0.030, 0.045, 0.060 }, 1, null);
            // Neither set of three points is collinear (the element sigmas rise by 0.00375 keV per
            // keV, then by 0.003), so each degree-1 fit is a least-squares line, not an exact one.
            var mineralModel = curveFitFactory.ComputePolynomialFitToXY(energies, new[] { 0.040, 0.060, 0.080 }, 1, null);
            var model = new PolynomialPeakSpreadModel(null, new List<SinglePeakSpread>(), curveFitFactory, elementModel, mineralModel);

            Console.WriteLine($"R2Error: {model.R2Error:F6}");
            foreach (var energy in energies)
            {
                Console.WriteLine($"blur sigma at {energy} keV: {model.PeakSpreadCoefficients.ComputeValue(energy):F4} keV");
            }

            // Two spectra of 500 channels of 0.02 keV, each with one peak.
            var peakChannels = new Dictionary<string, int> { ["low"] = 100, ["high"] = 300 };
            var spectra = new Dictionary<string, ISpectrum>();
            foreach (var peak in peakChannels)
            {
                var counts = new long[500];
                counts[peak.Value] = 10000;
                counts[peak.Value - 1] = counts[peak.Value + 1] = 5000;
                // With a zero-peak channel offset of 0 and 0.02 keV per channel, channel 100 lies
                // at 2.0 keV and channel 300 at 6.0 keV, so the two peaks are blurred at different
                // energies.
                spectra[peak.Key] = new Spectrum(counts, 20.0, 0.02, 0.13, 0, 60.0, 65.0, 0.0);
            }

            // Because the dictionary's values are typed ISpectrum, this call resolves to the
            // ISpectrum overload rather than the classification one.
            var blurred = ((IEdsSpectrumPeakSpreadModel)model).ApplyCalibrationToSpectra(spectra);
            foreach (var peak in peakChannels)
            {
                Console.WriteLine($"{peak.Key} peak at channel {peak.Value}, channels {peak.Value - 5} to {peak.Value + 5}:");
                // Skip(peak - 5).Take(11) shows channels peak-5 through peak+5; the total before
                // blurring is 10000 + 5000 + 5000 = 20000.
                Console.WriteLine($"  before: {string.Join(" ", spectra[peak.Key].ChannelCounts.Skip(peak.Value - 5).Take(11))}, total {spectra[peak.Key].ChannelCounts.Sum()}");
                Console.WriteLine($"  after:  {string.Join(" ", blurred[peak.Key].ChannelCounts.Skip(peak.Value - 5).Take(11))}, total {blurred[peak.Key].ChannelCounts.Sum()}");
            }
        }
    }
}
