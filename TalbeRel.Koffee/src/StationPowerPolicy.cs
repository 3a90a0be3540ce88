/*
 * Decides whether station power rules apply to a vessel and remembers, by vessel id, the last
 * decision together with the vessel object, protoVessel and time. This lets a caller tell whether
 * application has been unbroken since the previous observation.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TalbeRel.Koffee
{
    internal static class StationPowerPolicy
    {
        private sealed class Observation
        {
            internal Vessel Vessel;
            internal object Proto;
            internal bool Applies;
            internal double UT;
        }
        private static readonly Dictionary<System.Guid, Observation>
            observations =
                new Dictionary<System.Guid, Observation>();
        private static Game game;

        /// <summary>
        /// True only in high (on-rails) warp mode while actually warping. High mode sitting at
        /// index 0 and rate 1 does not count.
        /// </summary>
        internal static bool HighWarp
        {
            get
            { return TimeWarp.WarpMode == TimeWarp.Modes.HIGH
                && (TimeWarp.CurrentRateIndex != 0
                 || TimeWarp.CurrentRate != 1f); }
        }

        internal static bool Applies(Vessel vessel)
        {
            return vessel.loaded
                && (!HighWarp || StationDbsIntegration.Active);
        }

        internal static void Clear()
        {
            observations.Clear();
        }

        /// <summary>
        /// Always overwrites the stored observation and returns true only if both this and the
        /// previous observation apply for the same vessel object and protoVessel, with time not
        /// running backwards. closingMode, when given, replaces the current decision in that test,
        /// but the stored Applies is still the computed one.
        /// </summary>
        internal static bool Observe(Vessel vessel, double now,
                                     bool? closingMode = null)
        {
            // A change of game discards every observation, so a vessel id from a previous game
            // cannot count as continuous.
            if (game != HighLogic.CurrentGame) { Clear();
                game = HighLogic.CurrentGame; }
            bool applies = Applies(vessel);
            observations.TryGetValue(vessel.id, out Observation old);
            bool continuous =
                (closingMode ?? applies) && old != null
                && old.Applies && old.Vessel == vessel
                && old.Proto == vessel.protoVessel && now >= old.UT;
            observations[vessel.id] = new Observation {
                Vessel = vessel, Proto = vessel.protoVessel,
                Applies = applies, UT = now };
            return continuous;
        }
    }
}
