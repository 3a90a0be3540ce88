/*
 * Holds a checked radiation-pressure estimate for one star. The absorbing pressure is flux divided
 * by the speed of light, and the reflecting pressure is exactly twice that. Calculate builds an
 * instance from a flux, and MatchesFlux lets a capture confirm that the stored absorbing value
 * still equals flux / c exactly.
 */
using System;

namespace TalbeRel.Koffee {
    internal sealed class StationRadiationPressure {
        internal const string Equipment = "SHORadiationPressureRPA";
        internal const string Model = "IdealNormalIncidenceV1";
        internal const string LightTest = "SingleStarFiveApertureRaysV1";
        internal const double LightSpeed = 299792458d;

        internal double AbsorbingPa { get; }
        internal double ReflectingPa { get; }
        internal string Star { get; }
        internal double IncidenceCosine { get; }

        internal StationRadiationPressure(
            double absorbingPa,
            double reflectingPa,
            string star,
            double incidenceCosine
        ) {
            // Rejects non-finite or non-positive pressures, a cosine outside (0, 1], a blank star,
            // and any reflecting value that is not exactly twice the absorbing one. The comparison
            // is exact, so the reflecting value must come from the same doubling arithmetic.
            if (!ExperimentContainerState.Finite(absorbingPa)
                || absorbingPa <= 0d
                || !ExperimentContainerState.Finite(reflectingPa)
                || reflectingPa <= 0d
                || !ExperimentContainerState.Finite(incidenceCosine)
                || incidenceCosine <= 0d || incidenceCosine > 1d
                || string.IsNullOrWhiteSpace(star)
                || reflectingPa != 2d * absorbingPa) {
                throw new ArgumentException(
                    "Invalid radiation pressure estimate."
                );
            }
            AbsorbingPa = absorbingPa;
            ReflectingPa = reflectingPa;
            Star = star;
            IncidenceCosine = incidenceCosine;
        }

        /// <summary>
        /// This is an exact double comparison. For a flux of 1361, the absorbing value must be
        /// bit-identical to 1361 / 299792458, about 4.54e-6 Pa.
        /// </summary>
        internal bool MatchesFlux(double flux) =>
            AbsorbingPa == flux / LightSpeed;

        internal static StationRadiationPressure Calculate(
            double flux,
            string star,
            double cosine
        ) {
            // A zero or negative flux gives a non-positive pressure, and a cosine out of range is
            // also rejected; in both cases the constructor throws ArgumentException.
            double absorbing = flux / LightSpeed;
            return new StationRadiationPressure(
                absorbing,
                2d * absorbing,
                star,
                cosine
            );
        }
    }
}
