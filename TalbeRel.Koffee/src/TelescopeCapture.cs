/*
 * Records one telescope acquisition in an optical frame where the target's centre is at (X, Y, Z)
 * and the boresight is the Z axis. Every rule is checked at construction, so a built instance
 * always satisfies them. Distance, angular radius and pointing error are derived in degrees from
 * the coordinates rather than stored, and Tolerance reuses TelescopeOptics. A capture either
 * stands alone and must pass the optical failure test, or carries planet/moon pair evidence that
 * must agree exactly with its own fields.
 */
using System;

namespace TalbeRel.Koffee
{
    /// <summary>Observation header and deterministic optical pointing/resolution rules.</summary>
    public sealed class TelescopeCapture
    {
        internal const string ScienceSituation = "InSpaceHigh";
        public Guid ObservationId { get; }
        public string Target { get; }
        internal TelescopePairEvidence Pair { get; }
        public string CompanionPlanet => Pair?.Planet ?? "";
        /// <summary>
        /// Each capture holds one sample, so this count is fixed at 1.
        /// </summary>
        public int AcquiredSampleCount => 1;
        public string ObserverBody { get; }
        public string ObserverSituation { get; }
        public Guid VesselId { get; }
        public uint InstrumentId { get; }
        public double UT { get; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Radius { get; }
        public double FieldOfView { get; }
        public double MaximumError { get; }
        public double FieldFraction { get; }
        public double MinimumPixels { get; }
        public double Distance => Math.Sqrt(X * X + Y * Y + Z * Z);
        /// <summary>
        /// Example: a target at (0, 0, 1000) with radius 10 gives Distance 1000, AngularRadius
        /// asin(0.01) ≈ 0.573° and PointingError 0°; at (1000, 0, 1000) PointingError becomes 45°.
        /// </summary>
        public double AngularRadius => Math.Asin(Radius / Distance) * 180 / Math.PI;
        public double PointingError => Math.Atan2(Math.Sqrt(X * X + Y * Y), Z) * 180 / Math.PI;
        public double Tolerance => TelescopeOptics.CaptureTolerance(FieldOfView,
            AngularRadius, MaximumError, FieldFraction);
        internal TelescopeCapture(string target, string observerBody, string observerSituation,
            Guid vesselId, uint instrumentId, double ut, double x, double y, double z,
            double radius, double fieldOfView, double maximumError, double fieldFraction,
            double minimumPixels, Guid? observationId = null,
            TelescopePairEvidence pair = null)
        {
            // Only InSpaceLow and InSpaceHigh observers are accepted. Ids must be non-empty or
            // non-zero, time finite and non-negative, coordinates finite, and radius positive.
            if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(observerBody)
                || (observerSituation != "InSpaceLow"
                    && observerSituation != ScienceSituation)
                || vesselId == Guid.Empty || instrumentId == 0
                || !Finite(ut) || ut < 0 || !Finite(x) || !Finite(y)
                || !Finite(z) || !Finite(radius) || radius <= 0)
                throw new ArgumentException("Invalid telescope acquisition identity or geometry.");
            // A new id is generated when none is given; an explicitly passed Guid.Empty is
            // rejected.
            ObservationId = observationId ?? Guid.NewGuid();
            if (ObservationId == Guid.Empty)
                throw new ArgumentException("Invalid observation identity.");
            Target = target; ObserverBody = observerBody;
            ObserverSituation = observerSituation; VesselId = vesselId;
            InstrumentId = instrumentId; UT = ut; X = x; Y = y; Z = z;
            Radius = radius; FieldOfView = fieldOfView;
            MaximumError = maximumError; FieldFraction = fieldFraction;
            MinimumPixels = minimumPixels;
            Pair = pair;
            // Pair evidence may not name the target as its planet. Its sample time, moon position,
            // moon radius and field must equal this capture's values exactly, which the codec's
            // round-trip number format preserves across a reload.
            if (pair != null && (pair.Planet == target
                || pair.Sample.UT != ut || pair.Sample.MX != x
                || pair.Sample.MY != y || pair.Sample.MZ != z
                || pair.Sample.MoonRadius != radius || pair.Sample.Fov != fieldOfView))
                throw new ArgumentException("Planet/moon endpoint does not match capture.");
            // The origin must lie outside the target sphere and the settings must be in range.
            // Pair captures skip CaptureFailure; single captures must get an empty failure code
            // from it.
            if (!Finite(Distance) || Distance <= radius
                || !TelescopeOptics.CaptureSettingsValid(fieldOfView, maximumError,
                    fieldFraction, minimumPixels)
                || pair == null && TelescopeOptics.CaptureFailure(fieldOfView,
                    AngularRadius, PointingError, maximumError, fieldFraction,
                    minimumPixels) != "")
                throw new ArgumentException("Telescope acquisition is outside the optical limits.");
        }
        private static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }
    }
}
