/*
 * Tests PolynomialPeakSpreadModel through shared helpers. Line makes an exact straight
 * sigma-versus-energy fit. FittedModel builds a model from an element fit and a mineral fit.
 * SpectrumWithPeak makes a 200-channel spectrum with a single peak. The tests check the raw blur
 * sigmas, the fit's R2, blurring through both overloads, the one-argument constructor, the
 * Gaussian helper, and the fixed-sigma array blur, which is reached through a derived class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nano.Math.CurveFitting;
using Nano.SpectrumProcessing.PeakAlignment;
using Nano.SpectrumProcessing.Types;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.Report.Types;
using Xunit;

namespace Nano.SpectrumProcessing.Tests
{
    public class PolynomialPeakSpreadModelTests
    {
        private static readonly CurveFitFactory Factory = new CurveFitFactory();

        private static ICurveFitModel Line(double sigmaAtZero, double sigmaAtTen)
        {
            // A degree-1 fit through two points is exact: sigma(e) = sigmaAtZero + (sigmaAtTen -
            // sigmaAtZero) * e / 10.
            return Factory.ComputePolynomialFitToXY(new[] { 0.0, 10.0 }, new[] { sigmaAtZero, sigmaAtTen }, 1, null);
        }

        private static PolynomialPeakSpreadModel FittedModel(ICurveFitModel element, ICurveFitModel mineral)
        {
            return new PolynomialPeakSpreadModel(null, null, Factory, element, mineral);
        }

        /// <summary>
        /// Uses a zero-peak channel offset of 2, so channel c lies at (c - 2) * 0.02 keV.
        /// </summary>
        private static Spectrum SpectrumWithPeak(int peakChannel, long peakCounts)
        {
            var counts = new long[200];
            counts[peakChannel] = peakCounts;
            return new Spectrum(counts, 15.0, 0.02, 0.13, 2, 60.0, 65.0, 0.01);
        }

        [Fact]
        public void FittingGivesTheBlurSigmaAtEachEnergyAndTheFitsR2()
        {
            var element = Line(0.03, 0.06);
            var mineral = Line(0.04, 0.08);
            var model = FittedModel(element, mineral);

            var energies = model.RawGaussinStandardDeviationsToFit.Keys.Select(k => k.Value).ToArray();
            // The test expects the raw sigmas at 400 energies spaced 0.05 keV apart, from 0 to
            // 19.95 keV.
            Assert.Equal(400, energies.Length);
            Assert.Equal(0.0, energies[0]);
            Assert.Equal(19.95, energies[399], 9);
            foreach (var kvp in model.RawGaussinStandardDeviationsToFit)
            {
                var e = element.ComputeValue(kvp.Key.Value);
                var m = mineral.ComputeValue(kvp.Key.Value);
                // Each raw sigma must equal sqrt(m² - e²). At 0 keV that is sqrt(0.0016 - 0.0009)
                // ≈ 0.0265 keV.
                Assert.Equal(System.Math.Sqrt((m * m) - (e * e)), kvp.Value, 12);
            }

            Assert.Equal(model.PeakSpreadCoefficients.R2, model.R2Error);
            // R2Error must be the R2 of the fitted PeakSpreadCoefficients and lie between 0.9 and
            // 1.
            Assert.InRange(model.R2Error, 0.9, 1.0);
        }

        [Fact]
        public void RawBlurSigmaIsZeroWhereTheMineralIsNarrower()
        {
            // The lines cross at 10/3 keV.
            var raw = FittedModel(Line(0.05, 0.06), Line(0.04, 0.08)).RawGaussinStandardDeviationsToFit;

            // Below the crossing, m² - e² is negative, and the test expects the raw sigma to be
            // exactly 0 there. Energies between 3.3 and 3.4 keV, next to the crossing, are left
            // out of both checks.
            Assert.All(raw.Where(kvp => kvp.Key.Value < 3.3), kvp => Assert.Equal(0.0, kvp.Value));
            Assert.All(raw.Where(kvp => kvp.Key.Value > 3.4), kvp => Assert.True(kvp.Value > 0.0));
        }

        [Fact]
        public void BlurringSpectraWidensEachPeakKeepingItsCountsAndCalibration()
        {
            var model = FittedModel(Line(0.03, 0.06), Line(0.04, 0.08));
            // Peaks at channels 50 and 150 lie at 0.96 and 2.96 keV.
            var spectra = new Dictionary<string, ISpectrum> { ["a"] = SpectrumWithPeak(50, 10000), ["b"] = SpectrumWithPeak(150, 10000) };

            var blurred = model.ApplyCalibrationToSpectra(spectra);

            Assert.Equal(new[] { "a", "b" }, blurred.Keys.OrderBy(k => k));
            foreach (var (key, peak) in new[] { ("a", 50), ("b", 150) })
            {
                var result = blurred[key];
                // The peak must lose counts but not vanish, while channels two away gain counts.
                // The total may drift by up to 10 counts.
                Assert.InRange(result.ChannelCounts[peak], 1, 9999);
                Assert.True(result.ChannelCounts[peak - 2] > 0 && result.ChannelCounts[peak + 2] > 0);
                Assert.InRange(result.ChannelCounts.Sum(), 9990, 10010);
                // The calibration and timing values must be carried over unchanged.
                Assert.Equal(
                    (15.0, 0.02, 0.13, 2, 60.0, 65.0, (double?)0.01),
                    (result.BeamKeV, result.EnergyPerChannelKeV, result.MnFWHMKv, result.ZeroPeakChannelOffset, result.LiveTime, result.RealTime, result.ZeroPeakEnergyOffsetKeV));
            }

            // The blur widens with energy, so the higher peak comes out lower.
            Assert.True(blurred["b"].ChannelCounts[150] < blurred["a"].ChannelCounts[50]);
        }

        [Fact]
        public void BlurringClassificationSpectraGivesTheSameCountsThroughPoints()
        {
            var model = FittedModel(Line(0.03, 0.06), Line(0.04, 0.08));
            var spectrum = SpectrumWithPeak(120, 10000);

            var viaSpectrum = model.ApplyCalibrationToSpectra(new Dictionary<int, ISpectrum> { [1] = spectrum });
            var viaPoints = model.ApplyCalibrationToSpectra(new Dictionary<int, ISpectrumForClassification<long>> { [1] = spectrum });

            // The output's points must differ from the input's counts, so the blur is not written
            // back into the input. Both overloads must give the same counts.
            Assert.NotEqual(spectrum.ChannelCounts, viaPoints[1].Points);
            Assert.Equal(viaSpectrum[1].ChannelCounts, viaPoints[1].Points);
        }

        [Fact]
        public void AnAlreadyFittedModelBlursWithItsSigma()
        {
            // A constant sigma of one channel width (0.02 keV).
            var sigma = Factory.ComputePolynomialFitToXY(new[] { 0.0, 10.0 }, new[] { 0.02, 0.02 }, 0, null);
            // The one-argument constructor takes an already-fitted sigma curve instead of element
            // and mineral fits.
            var model = new PolynomialPeakSpreadModel(sigma);

            var counts = model.ApplyCalibrationToSpectra(new Dictionary<int, ISpectrum> { [1] = SpectrumWithPeak(50, 1000000) })[1].ChannelCounts;

            // With sigma equal to one channel, channels 1 and 2 away must hold exp(-1/2) and
            // exp(-2) of the peak. A million counts keep rounding small enough to match four
            // decimals.
            Assert.Equal(System.Math.Exp(-0.5), counts[51] / (double)counts[50], 4);
            Assert.Equal(System.Math.Exp(-2.0), counts[48] / (double)counts[50], 4);

            // A sigma of zero at one channel (0 keV, channel 2) does not stop the other channels blurring.
            var zeroAtOrigin = new PolynomialPeakSpreadModel(new CurveFitModel(e => 0.02 * e, new[] { 0.0, 1.0 }, new[] { 0.0, 0.02 }));
            var partlyBlurred = zeroAtOrigin.ApplyCalibrationToSpectra(new Dictionary<int, ISpectrum> { [1] = SpectrumWithPeak(50, 1000000) })[1].ChannelCounts;
            Assert.InRange(partlyBlurred[50], 1, 999999);
        }

        [Fact]
        public void GaussianIsTheAmplitudeAtItsMeanAndFallsByExpMinusHalfOneSigmaAway()
        {
            Assert.Equal(3.0, PolynomialPeakSpreadModel.Gaussian(2.0, 3.0, 2.0, 0.5), 12);
            // The arguments are x, amplitude, mean and sigma. At the mean the result is the
            // amplitude, 3. At 2.5, one sigma of 0.5 away, it is 3 * exp(-0.5).
            Assert.Equal(3.0 * System.Math.Exp(-0.5), PolynomialPeakSpreadModel.Gaussian(2.5, 3.0, 2.0, 0.5), 12);
        }

        [Fact]
        public void FixedBlurRejectsANegativeSigmaAndLeavesCountsAsTheyWereForZero()
        {
            // Five energies, 0 to 0.08 keV, spaced one 0.02 keV channel apart.
            var x = Enumerable.Range(0, 5).Select(i => VoltageKv.Create(i * 0.02)).ToArray();
            var y = new double[] { 0, 1, 8, 1, 0 };

            Assert.Throws<ArgumentOutOfRangeException>(() => FixedBlurModel.Blur(x, y, -0.01));
            Assert.Equal(y, FixedBlurModel.Blur(x, y, 0.0));
        }

        [Fact]
        public void BlurLeavesShortSpectraAndRejectsMismatchedOrMissingData()
        {
            var oneChannel = new double[] { 5 };
            // A single channel must come back as the same list instance, unblurred.
            Assert.Same(oneChannel, FixedBlurModel.Blur(new[] { VoltageKv.Create(0.0) }, oneChannel, 0.02));

            // Energies and values of different lengths must raise ArgumentException, and null
            // energies must raise ArgumentNullException.
            Assert.Throws<ArgumentException>(() => FixedBlurModel.Blur(new[] { VoltageKv.Create(0.0) }, new double[] { 1, 2 }, 0.02));
            Assert.Throws<ArgumentNullException>(() => FixedBlurModel.Blur(null, oneChannel, 0.02));
        }

        /// <summary>
        /// Gives the tests a public static wrapper around ApplyFixedGaussianBlurToArray. Only its
        /// static Blur is used here.
        /// </summary>
        private class FixedBlurModel : PolynomialPeakSpreadModel
        {
            private FixedBlurModel()
                : base(null)
            {
            }

            public static IList<double> Blur(VoltageKv[] x, IList<double> y, double sigma)
            {
                return ApplyFixedGaussianBlurToArray(x, y, sigma);
            }
        }
    }
}
