/*
 * Defines the fixed list of the four engineering categories and the helpers that validate and
 * strictly parse them.
 */
using System;
using System.Collections.Generic;

namespace TalbeRel.Koffee {
    internal static class EngineeringAffinities {
        /// <summary>
        /// Profile construction, node writing and display ordering all iterate in this order.
        /// </summary>
        internal static readonly IReadOnlyList<EngineeringAffinity> All =
            Array.AsReadOnly(new[] { EngineeringAffinity.Extraction,
                EngineeringAffinity.Refining, EngineeringAffinity.Systems,
                EngineeringAffinity.Maintenance });
        internal static bool IsValid(EngineeringAffinity value) =>
            value >= EngineeringAffinity.Extraction && value <= EngineeringAffinity.Maintenance;
        internal static bool TryParse(string id, out EngineeringAffinity value) {
            value = EngineeringAffinity.Extraction;
            // The exact string comparison rejects numeric and differently cased text that
            // Enum.TryParse alone would accept, such as "2" or "systems".
            return id != null &&
                Enum.TryParse(id, false, out value) && IsValid(value) &&
                string.Equals(id, value.ToString(), StringComparison.Ordinal);
        }
    }
}
