using System;

namespace Rendario.Applications.NanoMineral.BasicTypes
{
    /// <summary>
    ///     An energy in keV, ordered by its value. Negative energies are allowed.
    /// </summary>
    public class VoltageKv : IComparable<VoltageKv>
    {
        private VoltageKv(double value)
        {
            this.Value = value;
        }

        public double Value { get; }

        public static VoltageKv Create(double value)
        {
            return new VoltageKv(value);
        }

        public int CompareTo(VoltageKv other)
        {
            return this.Value.CompareTo(other.Value);
        }
    }
}
