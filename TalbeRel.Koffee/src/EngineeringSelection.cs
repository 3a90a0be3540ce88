using System;
using System.Collections.Generic;
using System.Linq;
using static TalbeRel.Koffee.EngineeringMath;

namespace TalbeRel.Koffee {
    /// <summary>A crew member offered for engineering work, with the score, persistent id and name that order it.</summary>
    internal readonly struct EngineeringCandidate<T>
    {
        internal readonly T Worker;
        internal readonly int Score;
        internal readonly uint PersistentId;
        internal readonly string Name;
        /// <summary>
        /// A null name becomes an empty string so the ordinal sort never sees null.
        /// </summary>
        internal EngineeringCandidate(T worker, int score, uint persistentId, string name) { Worker = worker; Score = score; PersistentId = persistentId; Name = name ?? ""; }
    }

    internal static class EngineeringSelection
    {
        /// <summary>Fully stable score/persistent-identity/name order without price or boost overrides.</summary>
        internal static IReadOnlyList<EngineeringCandidate<T>> Order<T>(IEnumerable<EngineeringCandidate<T>> candidates)
        {
            // Higher score comes first; among equal scores, a persistentId of 0 sorts last, and
            // remaining ties are broken by ordinal name, so the order does not depend on input
            // order.
            return candidates.OrderByDescending(candidate => candidate.Score).ThenBy(candidate => candidate.PersistentId == 0 ? uint.MaxValue : candidate.PersistentId)
                .ThenBy(candidate => candidate.Name, StringComparer.Ordinal).ToArray();
        }
    }
}
