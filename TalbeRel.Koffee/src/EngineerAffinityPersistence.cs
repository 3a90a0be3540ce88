/*
 * Reads engineer specialty profile nodes from a save node and keeps a copy of every original node.
 * Only names with exactly one consistent, readable profile are restored into an
 * EngineerAffinityStore. Names with malformed, ambiguous or conflicting nodes are blocked, so no
 * new profile is ever generated over them. Save writes the originals back unchanged, then appends
 * nodes only for profiles generated since the load. Load must run before EnsureEngineerProfile can
 * succeed and before Save, which throws otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalbeRel.Koffee {
    /// <summary>Atomically binds specialty profiles to original and future saves.</summary>
    internal sealed class EngineerAffinityPersistence {
        private readonly EngineerAffinityStore store;
        /// <summary>
        /// Set when an engineer node had no nonempty kerbalName; that node could belong to anyone,
        /// so generating any absent profile is refused.
        /// </summary>
        private bool unidentifiedEngineerProfile;
        internal bool IsLoaded { get; private set; }
        /// <summary>
        /// Copies of every profile node from the last Load, including non-engineer and unreadable
        /// ones; Save re-emits all of them verbatim.
        /// </summary>
        private ConfigNode[] originalNodes = Array.Empty<ConfigNode>();
        /// <summary>
        /// Names whose nodes could not be restored unambiguously; EnsureEngineerProfile refuses
        /// them even if the store holds nothing for them.
        /// </summary>
        private HashSet<string> blockedNames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Names whose store profile came from originalNodes; Save skips these so the retained
        /// original is not written a second time.
        /// </summary>
        private HashSet<string> restoredNames = new HashSet<string>(StringComparer.Ordinal);

        internal EngineerAffinityPersistence(EngineerAffinityGenerator generator) =>
            store = new EngineerAffinityStore(generator);

        /// <summary>
        /// All results are built in locals and assigned to fields only after store.Load, so the
        /// previous state stays in place until the new one is complete; the returned list holds
        /// human-readable warnings.
        /// </summary>
        internal IReadOnlyList<string> Load(ConfigNode node) {
            var nodes = node.GetNodes(EngineerAffinityProfileCodec.NodeName)
                            .Select(profile => profile.CreateCopy()).ToArray();
            var blocked = new HashSet<string>(StringComparer.Ordinal);
            var valid = new Dictionary<string, List<EngineerAffinityRecord>>(StringComparer.Ordinal);
            var warnings = new List<string>();
            var hasUnidentifiedEngineerProfile = false;

            foreach (var profileNode in nodes) {
                var professionValues = profileNode.GetValues("professionId");
                // A node is skipped only when it has one nonempty professionId other than
                // "Engineer"; a missing, empty or repeated professionId falls through and is
                // treated as a possible engineer; skipped nodes still stay in originalNodes.
                if (professionValues.Length == 1 && !string.IsNullOrEmpty(professionValues[0]) &&
                    professionValues[0] != "Engineer") continue;

                var kerbalNames = profileNode.GetValues("kerbalName");
                var names = kerbalNames.Where(kerbalName => !string.IsNullOrEmpty(kerbalName))
                                       .Distinct(StringComparer.Ordinal).ToArray();
                // Example: values "Bob","Bob" give one distinct name but two raw values, so Bob is
                // blocked; no values, or only empty ones, give zero names and set the unidentified
                // flag.
                if (kerbalNames.Length != 1 || names.Length != 1) {
                    foreach (var blockedName in names) blocked.Add(blockedName);
                    if (names.Length == 0) hasUnidentifiedEngineerProfile = true;
                    warnings.Add("Ambiguous or missing engineer profile name; original node retained.");
                    continue;
                }
                var name = names[0];
                // An unreadable node blocks its name so that a fresh profile is never generated
                // beside the retained node.
                if (!EngineerAffinityProfileCodec.TryRead(
                        profileNode, out var record, out var error)) {
                    blocked.Add(name);
                    warnings.Add("Specialty profile for '" + name + "' retained without regeneration: " +
                        error);
                    continue;
                }
                if (!valid.TryGetValue(name, out var entries)) valid.Add(name, entries = new List<EngineerAffinityRecord>());
                entries.Add(record);
            }

            var restored = new List<EngineerAffinityRecord>();
            foreach (var pair in valid) {
                var first = pair.Value[0].Profile;
                // Repeated nodes that agree are restored once; any disagreement blocks the name.
                if (pair.Value.Any(entry => !SameProfile(first, entry.Profile))) {
                    blocked.Add(pair.Key);
                    warnings.Add("Conflicting specialty profiles for '" + pair.Key +
                        "'; all original nodes retained.");
                }
                // A name blocked earlier, for example one valid node plus one unreadable node, is
                // not restored even when its valid entries agree.
                if (!blocked.Contains(pair.Key)) restored.Add(pair.Value[0]);
            }
            if (hasUnidentifiedEngineerProfile)
                warnings.Add("An unidentified engineer profile prevents generating absent profiles; existing valid profiles remain usable.");
            // Replaces the store's whole content, discarding profiles generated before this load.
            store.Load(restored);
            originalNodes = nodes;
            blockedNames = blocked;
            restoredNames = new HashSet<string>(restored.Select(restoredRecord => restoredRecord.KerbalName), StringComparer.Ordinal);
            unidentifiedEngineerProfile = hasUnidentifiedEngineerProfile;
            IsLoaded = true;
            return warnings;
        }

        internal bool TryGetEngineerProfile(string name, out EngineerAffinityProfile profile) =>
            store.TryGetEngineerProfile(name, out profile);

        internal bool EnsureEngineerProfile(string name, string profession,
            out EngineerAffinityProfile profile) {
            profile = null;
            // Blocked names fail here before the store is consulted, so even a restored-looking
            // name stays unusable once blocked.
            if (!IsLoaded || string.IsNullOrEmpty(name) || blockedNames.Contains(name)) return false;
            if (profession != EngineerAffinityProfile.ProfessionId) return false; // Non-participating
            if (store.TryGetEngineerProfile(name, out profile)) return true;
            // When some profile node lacked a name, existing profiles are still returned above;
            // only generating a new one is refused.
            if (unidentifiedEngineerProfile) return false;
            return store.EnsureEngineerProfile(name, profession, out profile);
        }

        internal void Save(ConfigNode node) {
            if (!IsLoaded) throw new InvalidOperationException("Specialty profiles must load before saving.");
            // Existing profile nodes are removed first so repeated saves into the same node do not
            // accumulate duplicates.
            node.RemoveNodes(EngineerAffinityProfileCodec.NodeName);
            foreach (var original in originalNodes) node.AddNode(original.CreateCopy());
            foreach (var record in store.Save()) {
                // Records absent from restoredNames were generated after the load and are written
                // with the current schema and generator versions.
                if (!restoredNames.Contains(record.KerbalName))
                    node.AddNode(EngineerAffinityProfileCodec.Write(record));
            }
        }

        /// <summary>
        /// Two profiles match when both categories agree and every category in
        /// EngineeringAffinities.All has an equal score.
        /// </summary>
        private static bool SameProfile(EngineerAffinityProfile a, EngineerAffinityProfile b) =>
            a.PrimaryCategory == b.PrimaryCategory &&
            a.SecondaryCategory == b.SecondaryCategory &&
            EngineeringAffinities.All.All(category => a.Score(category) == b.Score(category));
    }
}
