using System.Collections.Generic;
using Nano.SpectrumProcessing.Types;

namespace Rendario.Applications.NanoMineral.Report.Types
{
    /// <summary>
    ///     A spectrum as it is handed to classification, its counts given as points.
    /// </summary>
    public interface ISpectrumForClassification<T> : ISpectrumBase
    {
        IReadOnlyList<T> Points { get; }
    }
}
