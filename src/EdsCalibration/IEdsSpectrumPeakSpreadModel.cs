using System.Collections.Generic;
using Nano.SpectrumProcessing.Types;
using Rendario.Applications.NanoMineral.Report.Types;

namespace Nano.BasicTypes.EdsCalibration
{
    /// <summary>
    ///     A model that widens the peaks of EDS spectra so that they match a calibration.
    /// </summary>
    public interface IEdsSpectrumPeakSpreadModel
    {
        Dictionary<T, ISpectrumForClassification<long>> ApplyCalibrationToSpectra<T>(IDictionary<T, ISpectrumForClassification<long>> spectra);

        Dictionary<T, ISpectrum> ApplyCalibrationToSpectra<T>(IDictionary<T, ISpectrum> spectra);
    }
}
