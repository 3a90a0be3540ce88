/*
 * Restores scientist specialty profiles from SPECIALTY_PROFILE nodes, hands the usable ones to a
 * KerbalSpecialtyStore, and writes everything back without losing nodes it could not interpret.
 * Load sorts each node into skipped, blocked or restored. EnsureScientistProfile checks the
 * blocked set and the unnamed flag before the store may generate a new profile. Save re-emits
 * every original node unchanged and appends only the profiles generated since Load. Load must run
 * first, or Save throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalbeRel.Koffee
{
    internal sealed class KerbalSpecialtyPersistence
    {
        private readonly KerbalSpecialtyStore store;
        /// <summary>
        /// Copies of every SPECIALTY_PROFILE node seen by the last Load, including non-scientist
        /// and rejected ones; Save writes all of them back unchanged.
        /// </summary>
        private ConfigNode[] originalNodes = Array.Empty<ConfigNode>();
        /// <summary>
        /// Names whose nodes were ambiguous, unreadable or conflicting; no profile is restored or
        /// generated for them, so their original nodes remain the only record.
        /// </summary>
        private HashSet<string> blockedNames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Names whose profile came from a node; Save skips their store records because the
        /// original nodes already carry them.
        /// </summary>
        private HashSet<string> restoredNames = new HashSet<string>(StringComparer.Ordinal);
        private bool unidentifiedScientistProfile;

        internal KerbalSpecialtyPersistence(ScientistSpecialtyGenerator generator)
        {
            store = new KerbalSpecialtyStore(generator);
        }
        internal bool IsLoaded { get; private set; }

        internal IReadOnlyList<string> Load(ConfigNode node)
        {
            // Each node is copied so the retained originals are separate objects from the caller's
            // node.
            var profiles = node.GetNodes("SPECIALTY_PROFILE").Select(profile => profile.CreateCopy()).ToArray();
            var blocked = new HashSet<string>(StringComparer.Ordinal);
            var buckets = new Dictionary<string, List<ScientistSpecialtyRecord>>(StringComparer.Ordinal);
            var warnings = new List<string>();
            bool unnamed = false;

            foreach (ConfigNode profile in profiles)
            {
                string[] profession = profile.GetValues("professionId");
                // A node is skipped only when it has exactly one non-empty professionId other than
                // Scientist; a missing or repeated professionId still counts as a scientist
                // candidate.
                if (profession.Length == 1 && !string.IsNullOrEmpty(profession[0]) &&
                    profession[0] != "Scientist")
                {
                    continue;
                }
                string[] allNames = profile.GetValues("kerbalName");
                string[] names = allNames.Where(name => !string.IsNullOrEmpty(name)).Distinct(StringComparer.Ordinal).ToArray();
                // Exactly one kerbalName value is required, and it must be non-empty. For example,
                // two values 'Bob' and 'Bob' give allNames 2 but names 1, so 'Bob' is blocked.
                if (allNames.Length != 1 || names.Length != 1)
                {
                    foreach (string name in names) blocked.Add(name);
                    if (names.Length == 0) unnamed = true;
                    warnings.Add("Ambiguous or missing scientist profile name; original node retained.");
                    continue;
                }

                string kerbalName = names[0];
                if (!ScientistSpecialtyProfileCodec.TryRead(profile, out ScientistSpecialtyRecord record, out var error))
                {
                    blocked.Add(kerbalName);
                    warnings.Add("Specialty profile for '" + kerbalName + "' retained without regeneration: " + error);
                    continue;
                }
                if (!buckets.TryGetValue(kerbalName, out List<ScientistSpecialtyRecord> bucket))
                    buckets.Add(kerbalName, bucket = new List<ScientistSpecialtyRecord>());
                bucket.Add(record);
            }

            var restored = new List<ScientistSpecialtyRecord>();
            foreach (KeyValuePair<string, List<ScientistSpecialtyRecord>> bucket in buckets)
            {
                ScientistSpecialtyProfile first = bucket.Value[0].Profile;
                // Identical duplicates are accepted: two equal nodes for 'Bob' restore one record,
                // while any difference between them blocks the name.
                bool conflicting = bucket.Value.Any(entry => !SameProfile(first, entry.Profile));
                if (conflicting)
                {
                    blocked.Add(bucket.Key);
                    warnings.Add("Conflicting specialty profiles for '" + bucket.Key + "'; all original nodes retained.");
                }
                // A name blocked by an ambiguous or unreadable node elsewhere is not restored,
                // even if its other nodes are valid and agree.
                if (!blocked.Contains(bucket.Key)) restored.Add(bucket.Value[0]);
            }
            if (unnamed)
                warnings.Add("An unidentified scientist profile prevents generating absent profiles; existing valid profiles remain usable.");

            // Fields are replaced only after store.Load returns, so if it throws, the previous
            // state stays in effect.
            store.Load(restored);
            originalNodes = profiles;
            blockedNames = blocked;
            restoredNames = new HashSet<string>(restored.Select(record => record.KerbalName), StringComparer.Ordinal);
            unidentifiedScientistProfile = unnamed;
            IsLoaded = true;
            return warnings;
        }

        internal bool TryGetScientistProfile(string name, out ScientistSpecialtyProfile profile) =>
            store.TryGetScientistProfile(name, out profile);

        internal bool EnsureScientistProfile(string name, string profession, out ScientistSpecialtyProfile profile)
        {
            profile = null;
            // Blocked names never get a profile, not even one already held by the store.
            if (!IsLoaded || string.IsNullOrEmpty(name) || blockedNames.Contains(name)) return false;
            if (profession != "Scientist") return false;
            if (store.TryGetScientistProfile(name, out profile)) return true;
            // While any scientist node lacks a name, its owner cannot be identified, so no new
            // profile is generated; existing profiles are still returned above.
            if (unidentifiedScientistProfile) return false;
            return store.EnsureScientistProfile(name, profession, out profile);
        }

        internal void Save(ConfigNode node)
        {
            if (!IsLoaded) throw new InvalidOperationException(
                "Specialty profiles must load before saving.");
            // Existing profile nodes are removed first so that saving repeatedly into the same
            // node does not duplicate them.
            node.RemoveNodes("SPECIALTY_PROFILE");

            foreach (ConfigNode profile in originalNodes) node.AddNode(profile.CreateCopy());
            // store.Save is sorted by name, so newly generated profiles follow the originals in a
            // stable order.
            foreach (ScientistSpecialtyRecord record in store.Save())
            {
                if (!restoredNames.Contains(record.KerbalName))
                    node.AddNode(ScientistSpecialtyProfileCodec.Write(record));
            }
        }

        /// <summary>
        /// Two profiles match when both categories agree and every category in
        /// ScienceCategories.All has an equal score.
        /// </summary>
        private static bool SameProfile(ScientistSpecialtyProfile a, ScientistSpecialtyProfile b) =>
            a.PrimaryCategory == b.PrimaryCategory &&
            a.SecondaryCategory == b.SecondaryCategory &&
            ScienceCategories.All.All(category => a.Score(category) == b.Score(category));
    }
}
