/*
 * Immutable record of one initial sunlight reading for a run, optionally with a radiation-pressure
 * estimate. Both constructors end in the validating one, which throws ArgumentException for an
 * inconsistent set of fields, so any instance that is returned has passed every check.
 * EquipmentName gives the radiation-pressure equipment name when an estimate is attached and the
 * radiometer name otherwise.
 */
using System;

namespace TalbeRel.Koffee {
    internal sealed class StationSolarCapture {
        internal const string Equipment = "SHOSolarRadiometerRSA";

        internal Guid RunId { get; }
        internal double UT { get; }
        internal string Body { get; }
        internal string BodyDisplayName { get; }
        internal string Situation { get; }
        internal uint PartId { get; }
        internal double Flux { get; }
        internal string Source { get; }
        internal bool StockDirectSunlight { get; }
        internal StationRadiationPressure RadiationPressure { get; }
        internal string EquipmentName => RadiationPressure == null
            ? Equipment
            : StationRadiationPressure.Equipment;

        /// <summary>
        /// Defaults to the stock source with direct sunlight and no pressure estimate.
        /// </summary>
        internal StationSolarCapture(
            Guid runId,
            double ut,
            string body,
            string displayName,
            string situation,
            uint partId,
            double flux,
            string source = "StockFlightIntegrator",
            bool stockDirectSunlight = true
        ) : this(
            runId,
            ut,
            body,
            displayName,
            situation,
            partId,
            flux,
            source,
            stockDirectSunlight,
            null
        ) {
        }

        internal StationSolarCapture(
            Guid runId,
            double ut,
            string body,
            string displayName,
            string situation,
            uint partId,
            double flux,
            string source,
            bool stockDirectSunlight,
            StationRadiationPressure radiationPressure
        ) {
            // Accepts a non-empty run id, finite non-negative UT, non-blank names, InSpaceLow or
            // InSpaceHigh, a non-zero part id, positive finite flux, and one of two sources. The
            // stock source must report direct sunlight; KopernicusAggregate may report false.
            if (runId == Guid.Empty
                || !ExperimentContainerState.Finite(ut) || ut < 0d
                || string.IsNullOrWhiteSpace(body)
                || string.IsNullOrWhiteSpace(displayName)
                || (situation != "InSpaceLow"
                    && situation != "InSpaceHigh")
                || partId == 0 || !ExperimentContainerState.Finite(flux)
                || flux <= 0d
                || (source != "StockFlightIntegrator"
                    && source != "KopernicusAggregate")
                || (source == "StockFlightIntegrator" && !stockDirectSunlight)) {
                throw new ArgumentException("Invalid solar capture.");
            }
            RunId = runId;
            UT = ut;
            Body = body;
            BodyDisplayName = displayName;
            Situation = situation;
            PartId = partId;
            Flux = flux;
            Source = source;
            StockDirectSunlight = stockDirectSunlight;
            // An estimate additionally needs stock direct sunlight and an absorbing value exactly
            // equal to flux / c. The properties are already assigned, but the throw still keeps
            // the instance from being returned.
            if (radiationPressure != null
                && (!stockDirectSunlight
                    || !radiationPressure.MatchesFlux(flux))) {
                throw new ArgumentException(
                    "Invalid initial radiation pressure estimate."
                );
            }
            RadiationPressure = radiationPressure;
        }
    }
}
