/*
 * Turns seat counts and amenities into a Komfort score from 0 to 1, and KomfortOptions carries the
 * settings that shape it.
 */
using System;

namespace TalbeRel.Koffee
{
    internal readonly struct KomfortOptions : IEquatable<KomfortOptions>
    {
        internal readonly bool Enabled;
        internal readonly int Seats;
        internal readonly bool Labs;
        /// <summary>
        /// Seat counts outside 1 to 6 become 3.
        /// </summary>
        internal KomfortOptions(bool enabled, int seats, bool labs) { Enabled = enabled; Seats = seats >= 1 && seats <= 6 ? seats : 3; Labs = labs; }
        public bool Equals(KomfortOptions other) { return Enabled == other.Enabled && Labs == other.Labs && Seats == other.Seats; }
    }

    internal static class KomfortMath
    {
        internal static double? Calculate(int crew, int seats, int laboratorySeats, KomfortOptions options,
            double climate, double air, double leisure, bool home, double hygiene = 0d)
        {
            if (crew <= 0) return null;
            if (!options.Enabled) return 1d;
            // Half the score is seats against the required count: 4 seats, crew 2 and 3 required
            // per kerbal give 4/6.
            double baseSeats = Clamp((double)(Math.Max(0, seats) + (options.Labs ? Math.Max(0, laboratorySeats) : 0))
                / (options.Seats * crew));
            // Each amenity per crew member, and home, adds at most 0.1, so the total tops out at
            // 1.
            return .5 * baseSeats + .1 * (Clamp(climate / crew) + Clamp(air / crew) +
                Clamp(leisure / crew) + Clamp(hygiene / crew) + (home ? 1 : 0));
        }

        internal static double Factor(double? komfort)
        {
            // No crew counts as 1; otherwise the score is held to 0.25..1.
            return komfort.HasValue ? Math.Max(.25, Math.Min(1, komfort.Value)) : 1d;
        }

        private static double Clamp(double value)
        {
            return double.IsNaN(value) || value < 0 ? 0 : Math.Min(1, value);
        }
    }
}
