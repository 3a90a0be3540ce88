/*
 * Holds one engineer's immutable specialty profile: a primary and a different secondary category
 * plus exactly one score for each of the four categories. The constructor range-checks every score
 * against its category's role, so any existing instance obeys those ranges, and Score reads a
 * single category.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TalbeRel.Koffee {
    internal sealed class EngineerAffinityProfile {
        /// <summary>
        /// Written by the codec; a node is readable only when its schemaVersion equals
        /// CurrentSchemaVersion.
        /// </summary>
        internal const int CurrentSchemaVersion = 1;
        internal const int CurrentGeneratorVersion = 1;
        internal const string ProfessionId = "Engineer";

        internal EngineeringAffinity PrimaryCategory { get; }
        internal EngineeringAffinity SecondaryCategory { get; }
        internal IReadOnlyDictionary<EngineeringAffinity, int> Scores { get; }

        internal EngineerAffinityProfile(EngineeringAffinity primary, EngineeringAffinity secondary,
            IReadOnlyDictionary<EngineeringAffinity, int> scores) {
            if (!EngineeringAffinities.IsValid(primary)) throw new ArgumentOutOfRangeException(nameof(primary));
            if (!EngineeringAffinities.IsValid(secondary)) throw new ArgumentOutOfRangeException(nameof(secondary));
            if (primary == secondary) throw new ArgumentException("Specialty categories must differ.");
            if (scores == null) throw new ArgumentNullException(nameof(scores));
            // The count check combined with the per-category lookup below requires exactly the
            // keys in EngineeringAffinities.All.
            if (scores.Count != EngineeringAffinities.All.Count)
                throw new ArgumentException("A engineer requires exactly four affinity scores.", nameof(scores));
            var normalized = new Dictionary<EngineeringAffinity, int>();
            foreach (var category in EngineeringAffinities.All) {
                // Ranges: primary 8–10, secondary 5–7, others 1–4. Example: primary Refining,
                // secondary Systems with Refining 9, Systems 5, Extraction 3, Maintenance 1 is
                // accepted; Systems 8 throws.
                var minimum = category == primary ? 8 : category == secondary ? 5 : 1;
                var maximum = category == primary ? 10 : category == secondary ? 7 : 4;
                if (!scores.TryGetValue(category, out var value) || value < minimum || value > maximum)
                    throw new ArgumentException("Affinity is missing or outside its specialty range.", nameof(scores));
                normalized.Add(category, value);
            }
            PrimaryCategory = primary;
            SecondaryCategory = secondary;
            // Values are copied into a new dictionary, so later changes to the caller's dictionary
            // do not reach the profile.
            Scores = new ReadOnlyDictionary<EngineeringAffinity, int>(normalized);
        }

        internal int Score(EngineeringAffinity category) {
            if (!EngineeringAffinities.IsValid(category)) throw new ArgumentOutOfRangeException(nameof(category));
            // Every valid category was stored by the constructor, so this lookup cannot miss once
            // IsValid passes.
            return Scores[category];
        }
    }
}
