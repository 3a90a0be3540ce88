/*
 * Holds one instrument temperature sample (part name and id, universal time, Kelvin value),
 * checked once at construction.
 */
using System;

namespace TalbeRel.Koffee
{
    internal sealed class StationTemperatureReading
    {
        internal string PartName { get; }
        internal uint PartId { get; }
        internal double UT { get; }
        internal double Kelvin { get; }
        internal StationTemperatureReading(string partName, uint partId, double ut,
            double kelvin)
        {
            // Rejects a blank name, a non-finite or negative time, and a non-finite or
            // non-positive temperature, so 0 K is refused.
            if (string.IsNullOrWhiteSpace(partName) || !ExperimentContainerState.Finite(ut)
                || ut < 0 || !ExperimentContainerState.Finite(kelvin) || kelvin <= 0)
                throw new ArgumentException("Invalid initial instrument temperature reading.");
            PartName = partName; PartId = partId; UT = ut; Kelvin = kelvin;
        }
    }
}
