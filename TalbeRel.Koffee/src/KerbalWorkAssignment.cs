/*
 * Chooses which scientists do work from the crew attached to parts. Both methods keep only crew
 * with the ScienceSkill effect and break ties by persistent ID and then name, so the same crew
 * always yields the same choice.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalbeRel.Koffee
{
    internal static class KerbalWorkAssignment
    {
        internal static IReadOnlyList<ProtoCrewMember> LabScientists(Part part)
        {
            // A null part or crew list yields an empty array.
            return Scientists(part?.protoModuleCrew)
                .OrderBy(StableId).ThenBy(kerbal => kerbal.name, System.StringComparer.Ordinal)
                .ToArray();
        }

        internal static ProtoCrewMember ExperimentScientist(Part consumer)
        {
            if (consumer == null || consumer.vessel == null) return null;
            var candidates = new List<Candidate>();
            // The consumer's own crew get rank 0; every other part's crew gets that part's
            // position in vessel.parts plus one.
            Add(candidates, consumer.protoModuleCrew, 0);
            if (!consumer.vessel.isEVA)
            {
                // Koffee does not redistribute crew. The triggering part is the
                // hidden first priority for an experiment; the physical vessel
                // order is the deterministic fallback. EVA remains isolated, and
                // the crew of unrelated vessels is never searched.
                int rank = 1;
                foreach (Part part in consumer.vessel.parts)
                {
                    if (part != null && part != consumer)
                        Add(candidates, part.protoModuleCrew, rank);
                    // The rank advances for every slot, including the consumer and null parts, so
                    // it stays tied to the part's position.
                    rank++;
                }
            }
            // A kerbal listed more than once keeps its best rank. A Kaffeinated scientist anywhere
            // aboard then beats an unkaffeinated one in the consumer; for example, Kaffeinated Val
            // at rank 3 wins over Bob at rank 0. With no scientists, the result is null.
            return candidates.GroupBy(candidate => candidate.Kerbal)
                .Select(group => group.OrderBy(candidate => candidate.Rank).First())
                .OrderByDescending(candidate => KerbalWorkState.IsKaffeinated(candidate.Kerbal))
                .ThenBy(candidate => candidate.Rank).ThenBy(candidate => StableId(candidate.Kerbal))
                .ThenBy(candidate => candidate.Kerbal.name, System.StringComparer.Ordinal)
                .Select(candidate => candidate.Kerbal).FirstOrDefault();
        }

        private static IEnumerable<ProtoCrewMember> Scientists(
            IEnumerable<ProtoCrewMember> crew)
        {
            return crew?.Where(kerbal => kerbal != null &&
                kerbal.HasEffect<Experience.Effects.ScienceSkill>()) ??
                Enumerable.Empty<ProtoCrewMember>();
        }

        private static void Add(ICollection<Candidate> candidates,
            IEnumerable<ProtoCrewMember> crew, int rank)
        {
            foreach (ProtoCrewMember kerbal in Scientists(crew))
                candidates.Add(new Candidate(kerbal, rank));
        }
        /// <summary>
        /// Kerbals without a persistent ID (0) sort after all kerbals that have one.
        /// </summary>
        private static ulong StableId(ProtoCrewMember kerbal) =>
            kerbal.persistentID != 0 ? kerbal.persistentID : ulong.MaxValue;

        private readonly struct Candidate
        {
            internal Candidate(ProtoCrewMember kerbal, int rank)
            {
                Kerbal = kerbal;
                Rank = rank;
            }
            internal readonly ProtoCrewMember Kerbal;
            internal readonly int Rank;
        }
    }
}
