using System;

using System.Collections.Generic;

using System.Linq;

using Rendario.Applications.NanoMineral.BasicTypes;

using Rendario.Applications.NanoMineral.Report.Types;

using Nano.BasicTypes.EdsCalibration;

using Nano.Math;

using Nano.Math.CurveFitting;

using Nano.SpectrumProcessing.PeakAlignment;

using Nano.SpectrumProcessing.Types;



namespace Nano.SpectrumProcessing.PeakAlignment

{

    /// <summary>

    ///     A model that attempts to find an expressioni in X that provides

    ///     the Gaussian standard deviation as a function of Eds energy.

    ///     Note that blurring can only increase the Gaussian at zero.

    /// </summary>

    public class PolynomialPeakSpreadModel : IEdsSpectrumPeakSpreadModel

    {

        // The values we pre-compute for modelling the SDD response in detail. We have an extra wide energy

        // range to avoid boundary effects.

        private const double VoltageIncrementResolution = 0.05;

        private const double ModelledPeakMax = 1.0;

        private const double ModelledChannelResolution = 0.02;

        private const uint HalfGaussianFilterLength = 10u;

        private const int GaussianKernelFilterLength = 21;

        private static readonly VoltageKv MaximumVoltageToModel = VoltageKv.Create(20);

        private static readonly VoltageKv[] Xenergy = BuildEnergyRange();



        /// <summary>

        ///     Constructor.

        /// </summary>

        /// <param name="peakFitter"></param>

        /// <param name="allPeaks"></param>

        /// <param name="curveFitFactory">The factory that supplies the appropriate curve fit.</param>

        /// <param name="elementLinearModel">Width of peaks from elemental compound estimated using linear regression.</param>

        /// <param name="mineralLinearModel">Width of peaks from mineral compounds estimated using linear regression</param>

        public PolynomialPeakSpreadModel(IPeakFit peakFitter, IReadOnlyList<SinglePeakSpread> allPeaks, ICurveFitFactory curveFitFactory, ICurveFitModel elementLinearModel, ICurveFitModel mineralLinearModel)

        {

            this.PeakFitter = peakFitter;

            this.CurveFitFactory = curveFitFactory;

            this.AllPeaks = allPeaks;

            this.ElementLinearModel = elementLinearModel;

            this.MineralLinearModel = mineralLinearModel;



            // Fitting runs in the constructor, so the linear models must be set before this call.
            this.ComputeModelFit();

        }



        /// <summary>
        /// This uses an already fitted model and does no fitting. PeakFitter, AllPeaks, the linear
        /// models, the raw sigmas and R2Error stay unset. Only the blurring methods are usable,
        /// since they read PeakSpreadCoefficients alone.
        /// </summary>
        public PolynomialPeakSpreadModel(ICurveFitModel peakSpreadModel)

        {

            this.PeakSpreadCoefficients = peakSpreadModel;

        }



        public IPeakFit PeakFitter { get; }

        public IReadOnlyList<SinglePeakSpread> AllPeaks { get; }

        public SortedDictionary<VoltageKv, double> RawGaussinStandardDeviationsToFit { get; private set; }

        public ICurveFitFactory CurveFitFactory { get; }

        public ICurveFitModel PeakSpreadCoefficients { get; protected set; }

        public double R2Error { get; private set; }

        public ICurveFitModel ElementLinearModel { get; }

        public ICurveFitModel MineralLinearModel { get; }



        private void ComputeModelFit()

        {

            // The order matters. The raw sigmas must exist before the fit, and R2 comes from the
            // fitted model.
            this.RawGaussinStandardDeviationsToFit = this.ComputeStandardDeviationForBlurringGaussianPeakToMatchMeasurements();

            this.PeakSpreadCoefficients = this.ComputePeakSpreadCoefficients(this.RawGaussinStandardDeviationsToFit);

            this.R2Error = this.PeakSpreadCoefficients.R2;

        }



        private ICurveFitModel ComputePeakSpreadCoefficients(SortedDictionary<VoltageKv, double> rawGaussinStandardDeviationsToFit)

        {

            var xEnergies = rawGaussinStandardDeviationsToFit.Keys.Select(o => o.Value).ToArray();

            var gaussianStdDeviations = rawGaussinStandardDeviationsToFit.Values.ToArray();

            // A square-root least-squares model is fitted to blur sigma against energy. Its output
            // is what ComputeStandardDeviationForEnergy evaluates for every channel.
            return this.CurveFitFactory.ComputeSqrtLeastSquaresFit(xEnergies, gaussianStdDeviations, null);

        }



        /// <summary>

        ///     Computes a curve fit to the standard deviation of the best fit blurring (i.e., widening) Gaussian that

        ///     needs to be applied to the Gaussian representing a peak produced by a pure element so that the FWHM matches that

        ///     for a mineral

        ///     that contains the element. Both the pure element and the mineral that contains it

        ///     have been 'measured' (i.e., registered on an SDD)  by exposing them to the same beam energies. The 'Measured'

        ///     FWHMs for both

        ///     compounds the pure element and the mineral that contains it are computed by fitting Gaussians over a measurement

        ///     at each beam energy.

        /// </summary>

        /// <returns></returns>

        private SortedDictionary<VoltageKv, double> ComputeStandardDeviationForBlurringGaussianPeakToMatchMeasurements()

        {

            var linearModelGaussianStandardDeviations = new SortedDictionary<VoltageKv, double>();



            // This samples energies from 0 up to just under 20 keV in 0.05 keV steps, about 400
            // points. The energy is accumulated in floating point, so the keys carry small
            // rounding drift. Add throws if two steps produce equal VoltageKv keys.
            for (double beamEnergyKev = 0.0; beamEnergyKev < MaximumVoltageToModel.Value; beamEnergyKev += VoltageIncrementResolution)

            {

                // Estimate the element gaussian std. dev. at the current beam energy with a linear model estimate (computed from multiple measurements at multiple beam

                // energies).

                var elementGaussianStdDev = this.ElementLinearModel.ComputeValue(beamEnergyKev);



                // Estimate the mineral std. dev. for the specified beam energy (the estimate was computed from measurements at multiple beam energies.

                var mineralGaussianStdDev = this.MineralLinearModel.ComputeValue(beamEnergyKev);



                var inferredBlurringStdDevForCurrentEnergy = this.ComputeSpreadForPeak(elementGaussianStdDev, mineralGaussianStdDev);



                linearModelGaussianStandardDeviations.Add(VoltageKv.Create(beamEnergyKev), inferredBlurringStdDevForCurrentEnergy);

            }



            return linearModelGaussianStandardDeviations;

        }



        private double ComputeSpreadForPeak(double elementStandardDeviation, double mineralStandardDeviation)

        {

            // A negative variance difference has no real square root. Returning 0 means the
            // spectrum is not widened at this energy.
            if (mineralStandardDeviation < elementStandardDeviation)

            {

                // Defensive strategy here. The estimated std. dev. of the element gaussian can,

                // under certain circumstances, exceed that of the equivalan mineral peak. In such a case, we have to return zero or the computation below will fail. We return zero.

                // Other alternative would be to pass back a maximum allowed standard deviation, but there is no guarantee that any particular value will not also lead to a negative numberunder

                // the radical below, see https://math.stackexchange.com/questions/1186435/deconvolving-gaussian

                return 0.0;

            }



            // Gaussian variances add under convolution, so the blur needed is the square root of
            // the difference of the two variances. For example, a mineral sigma of 0.08 and an
            // element sigma of 0.06 give sqrt(0.0064 - 0.0036) ≈ 0.053.
            return System.Math.Sqrt((mineralStandardDeviation * mineralStandardDeviation) - (elementStandardDeviation * elementStandardDeviation));

        }



        private static double FindGainFromMeasuredGaussianToBlurredGaussian(IList<double> reference, IList<double> generated)

        {

            // This comes from differentiation of the cost function which is just the sum of squared errors.

            var denominator = 0.0;

            var numerator = 0.0;



            for (int i = 0; i < reference.Count; i++)

            {

                // This minimises the sum of reference² * (gain * generated - reference)², which
                // weights high-count points more. The closed form is gain = Σ r² g r / Σ r² g². If
                // every product r*g is zero, the denominator is 0 and the division gives NaN or
                // infinity.
                var referenceSquared = reference[i] * reference[i];

                denominator += generated[i] * referenceSquared * generated[i];

                numerator += generated[i] * referenceSquared * reference[i];

            }



            return numerator / denominator;

        }



        private static double[] CreateGaussianForEnergyRange(VoltageKv[] xenergy, double standardDeviation)

        {

            double[] curve = new double[xenergy.Length];



            for (int i = 0; i < curve.Length; i++)

            {

                // This is a unit-amplitude Gaussian centred at 0 keV, evaluated on each grid
                // energy.
                curve[i] = Gaussian(xenergy[i], 1.0, 0.0, standardDeviation);

            }



            return curve;

        }



        private ICurveFitModel ComputeGainCoefficients(SortedDictionary<VoltageKv, double> rawGainDeviationFit)

        {

            var xEnergies = rawGainDeviationFit.Select(kvp => kvp.Key.Value).ToArray();

            var gaussianStdDeviationGains = rawGainDeviationFit.Values.ToArray();

            // This fits a degree-6 polynomial of gain against energy.
            return this.CurveFitFactory.ComputePolynomialFitToXY(xEnergies, gaussianStdDeviationGains, 6, null);

        }



        public Dictionary<T, ISpectrumForClassification<long>> ApplyCalibrationToSpectra<T>(IDictionary<T, ISpectrumForClassification<long>> spectra)

        {

            return this.ApplyCalibrationToSpectraImpl(

                spectra,

                CreateMeasuredEnergyArrayForSpectrum,

                (s) =>

                {

                    // Integer counts are widened to double so the convolution can produce
                    // fractional values.
                    return s

                        .Points

                        .Select(l => (double)l)

                        .ToArray();

                },

                (blurredY, spectrumToBlur) => PolynomialPeakSpreadModel.CreateSpectrumForBlurredData(blurredY, spectrumToBlur).SpectrumForClassification);

        }



        public Dictionary<T, ISpectrum> ApplyCalibrationToSpectra<T>(IDictionary<T, ISpectrum> spectra)

        {

            return this.ApplyCalibrationToSpectraImpl(

                spectra,

                CreateMeasuredEnergyArrayForSpectrum,

                (s) =>

                {

                    return s

                     .ChannelCounts

                     .Select(l => (double)l)

                     .ToArray();

                }, PolynomialPeakSpreadModel.CreateSpectrumForBlurredData);

        }



        /// <summary>

        ///     Takes an array of spectra of any type and applies the calibration with spectrum-specific beam energies.

        ///     All spectrum types are public inheritors of ISpectrumBase, so we deal generally with spectra here.

        /// </summary>

        private Dictionary<T, U> ApplyCalibrationToSpectraImpl<T, U>(IDictionary<T, U> spectra, Func<U, VoltageKv[]> getBins, Func<U, double[]> getPhotons, Func<IList<double>, U, U> storeResult) where U : ISpectrumBase

        {

            var calibratedSpectra = new Dictionary<T, U>();



            foreach (var kvp in spectra)

            {

                var reference = kvp.Key;

                var sourceSpectrum = kvp.Value;



                // bins are passed in as an array of voltages.

                var bins = getBins(sourceSpectrum);



                // obtains values corresponding to the voltages passed in as bins

                var photons = getPhotons(sourceSpectrum);



                // delegate to defeat problem that two spectra derivatives have no compatible constructor or modifier allowing us to copy both data and dependent values.

                IList<double> blurredSpectrumCounts = this.ApplyInterpolativeGaussianBlurToArray(bins, photons);

                // Building the result is left to the caller's delegate, because each spectrum type
                // needs its own construction.
                var spectrum = storeResult(blurredSpectrumCounts, sourceSpectrum);



                // Keys come from the source dictionary and so are unique. Each input spectrum
                // gives exactly one output entry.
                calibratedSpectra[reference] = spectrum;

            }



            return calibratedSpectra;

        }



        protected IList<double> ApplyInterpolativeGaussianBlurToArray(VoltageKv[] x, IList<double> y)

        {

            return ApplyGaussianBlurToArray(x, y, this.ComputeStandardDeviationForEnergy);

        }



        protected static IList<double> ApplyFixedGaussianBlurToArray(VoltageKv[] x, IList<double> y, double sigma)

        {

            // Zero is accepted. The blur loop then returns an unblurred copy.
            if (sigma < 0)

            {

                throw new ArgumentOutOfRangeException(nameof(sigma), "Sigma must be 0 or greater");

            }



            return ApplyGaussianBlurToArray(x, y, (_) => sigma);

        }



        /// <summary>Takes vectors x and y which are assumed to be the discretization of a function in the computer memory.</summary>

        /// <param name="x">bins containing VoltageKV energy, derived from spectrum beam energy.</param>

        /// <param name="y">Counts value for a specific voltage designated by x.</param>

        /// <param name="funcStandardDeviationForEnergy">a function which computes the Gaussian standard deviation for an energy.</param>

        /// <returns>blurred spectrum which convolves the data in the spectrum with a gaussian to generate a changed spectrum.</returns>

        protected static IList<double> ApplyGaussianBlurToArray(VoltageKv[] x, IList<double> y, Func<VoltageKv, double> funcStandardDeviationForEnergy)

        {

            // First, create a discretized Gaussian kernel g.



            // The convolution kernel is 'flat', i.e. is a vector. So we make an array.



            // We always filter using a gaussian of length GaussianKernelFilterLength.

            var gaussianKernel = new double[GaussianKernelFilterLength];

            int gaussianKernelLength = gaussianKernel.Length;



            // Find the standard deviation for the peak we are modelling using our linear model.

            double sigma = double.NaN; // standard deviation of the peak we will blur. current peak being spread.



            if (x == null || y == null)

            {

                throw new ArgumentNullException();

            }



            // Each count must pair with one channel energy.
            if (x.Length != y.Count)

            {

                throw new ArgumentException("X and Y must have the same length");

            }



            // Cannot blur a spectrum with less than two entries in it.

            if (x.Length < 2)

            {

                // With fewer than two points no channel width can be derived. The input instance
                // itself is returned, not a copy.
                return y;

            }



            // Compute the sampling interval.

            double samplingInterval = x[1].Value - x[0].Value; // equivalent to the channel resolution. (i.e. .02)



            // Now, compute the blurred version of y.

            double[] blurred = new double[y.Count];



            // for each channel (count) in the spectrum:

            for (int i = 0; i < x.Length; i++)

            {

                // Generate the Guassian convolution kernel.

                double standardDeviationForCurrentEnergy = funcStandardDeviationForEnergy(x[i]);



                // Too narrow: copy this channel's count unchanged.

                if (System.Math.Abs(standardDeviationForCurrentEnergy) < 1e-50)

                {

                    blurred[i] = y[i];

                    continue;

                }



                // Make a new convolution.

                if (sigma != standardDeviationForCurrentEnergy)

                {

                    // Sigma starts as NaN, and NaN never compares equal, so the kernel is always
                    // built on the first channel. After that it is rebuilt only when the
                    // energy-dependent sigma changes.
                    PopulateGaussianCoefficients(samplingInterval, standardDeviationForCurrentEnergy, gaussianKernel);



                    sigma = standardDeviationForCurrentEnergy;

                }



                // Now do the dot product of the Gaussian and y to blur it, point by point until end of spectrum.

                double point = 0.0;



                // at midway point, point increments by y value, weighted by t to account for blurring.

                for (int t = 0; t < gaussianKernelLength; t++)

                {

                    // The kernel is centred on channel i, so with 21 taps t = 0 maps to i - 10 and
                    // t = 20 maps to i + 10. Taps falling outside the spectrum are dropped, so
                    // near both ends the weights used sum to less than 1 and counts there shrink.
                    int k = (i + t) - (gaussianKernelLength / 2); // values in array for specific t.

                    if ((k >= 0) && (k < y.Count))

                    {

                        point += gaussianKernel[t] * y[k];

                    }

                }



                // page 354 of The Scientists and Engineer's guide

                // assign new count value to where we are in y axis of spectrum.

                blurred[i] = point;

            }



            return blurred;

        }



        private static Spectrum CreateSpectrumForBlurredData(IList<double> blurredSpectrumCounts, ISpectrumBase referenceSpectrum)

        {

            // Blurred counts are rounded to the nearest whole count. Calibration metadata is
            // copied from the source spectrum, and a missing zero-peak energy offset becomes 0.
            return new Spectrum(

                from d in blurredSpectrumCounts

                select (long)System.Math.Round(d),

                referenceSpectrum.BeamKeV,

                referenceSpectrum.EnergyPerChannelKeV,

                referenceSpectrum.MnFWHMKv,

                referenceSpectrum.ZeroPeakChannelOffset,

                referenceSpectrum.LiveTime,

                referenceSpectrum.RealTime,

                referenceSpectrum.ZeroPeakEnergyOffsetKeV.GetValueOrDefault());

        }



        private static VoltageKv[] CreateMeasuredEnergyArrayForSpectrum(ISpectrumBase spectrum)

        {

            // There is one energy per channel, taken from the spectrum's own calibration, so the
            // channel width comes from the spectrum itself.
            VoltageKv[] xenergy = new VoltageKv[spectrum.NumChannels];



            for (int i = 0; i < spectrum.NumChannels; i++)

            {

                xenergy[i] = VoltageKv.Create(spectrum.GetChannelEnergyKv(i));

            }



            return xenergy;

        }



        private double ComputeStandardDeviationForEnergy(VoltageKv requiredEnergy)

        {

            // This function takes the energy of a channel (bin) and generates what the standard deviation (i.e., 'sigma') should be for

            // that channel.

            if (requiredEnergy == null)

            {

                throw new ArgumentNullException(nameof(requiredEnergy), "Cannot be null");

            }



            double requiredEnergyKv = requiredEnergy.Value;



            // The 'level-2' polynomial model predicts the Gaussian standard deviation needed for a peak at every provided energy value

            // that must be convolved with a Gaussian for an element login a mineral to account for its width owing to solid angle.

            // Thus a mineral peak can by lower in intensity for a given energy than that of a pure element peak if the width of

            // the peak is much more broad after the convolution, because the convolution preserves is thus sum is preserved.

            // Thus the peak height for a given energy is reduced by the amount that element peak must be broadened by to match

            // that of the equivalen mineral peak.

            return this.PeakSpreadCoefficients.ComputeValue(requiredEnergyKv);

        }



        private static void PopulateGaussianCoefficients(double xScale, double sigma, double[] gaussianKernel)

        {

            int gaussianKernelLength = gaussianKernel.Length;

            double sum = 0.0;

            // Taps sit at offsets -10 to +10 times the channel width. With 0.02 keV channels the
            // kernel spans ±0.2 keV.
            for (int k = 0; k < gaussianKernelLength; k++)

            {

                // Gaussian function value is the sampling interval times k minus the

                // kernel length divided by two.

                double sample = Gaussian((k - (gaussianKernelLength / 2)) * xScale, 1.0, 0.0, sigma);

                gaussianKernel[k] = sample;

                sum += sample;

            }



            for (int k = 0; k < gaussianKernelLength; k++)

            {

                // Normalising to a sum of 1 keeps the total counts unchanged wherever the whole
                // kernel lies inside the spectrum.
                gaussianKernel[k] /= sum;

            }

        }



        public static double Gaussian(double x, double a, double mu, double sigma)

        {

            return Nano.Math.Gaussian.Gaussian.Value(x, a, mu, sigma);

        }



        private static double Gaussian(VoltageKv x, double a, double mu, double sigma)

        {

            return Gaussian(x.Value, a, mu, sigma);

        }



        /// <summary>

        ///     Nominally 10 KeV with 8.0 Ev channel resolution, the nano-scale FWHA database includes multiple FWHM measurements

        ///     per element and mineral at 1 volt increments down to 1 KeV and 8.0eV because that's the the maximum range, resolution

        ///     of the electron gun beams used in the Nano=scale microscope to bombard the sample with electrons. Thus 20 KeV/.01 KeV

        ///     is twice as much energy per channel as nano-scale uses. This is a hard-coded relationship in the model which is

        ///     annotated where it occurs in the code.

        /// </summary>

        private static VoltageKv[] BuildEnergyRange()

        {

            // We need to make sure that we model the range of energy values that will be used in convolution.

            var xEnergies = new List<VoltageKv>();

            // The grid runs over indices -50 to 50 inclusive, which is 101 points. At 0.02 keV per
            // step this covers -1.0 to +1.0 keV, symmetric around zero.
            int startEnergyStep = (int)System.Math.Round(-ModelledPeakMax / ModelledChannelResolution);

            int endEnergyStep = (int)System.Math.Round(ModelledPeakMax / ModelledChannelResolution);

            for (int i = startEnergyStep; i <= endEnergyStep; i++)

            {

                // compute bins in steps of the modelled channel resolution.

                var xEnergy = i * ModelledChannelResolution;

                xEnergies.Add(VoltageKv.Create(xEnergy));

            }



            // add a voltage value for each energy bin

            return xEnergies.ToArray();

        }

    }

}
