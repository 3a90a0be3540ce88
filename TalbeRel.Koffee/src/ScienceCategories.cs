/*
 * Lists the seven valid science categories with strict name parsing, and keeps a case-sensitive
 * set of experiment ids whose deployment the science patches gate.
 */
using System;
using System.Collections.Generic;

namespace TalbeRel.Koffee
{
    internal static class ScienceCategories
    {
        internal static readonly IReadOnlyList<ScienceCategory> All =
            Array.AsReadOnly(new[] { ScienceCategory.Biology, ScienceCategory.Geology,
                ScienceCategory.MaterialsChemistry, ScienceCategory.Technology,
                ScienceCategory.Environment, ScienceCategory.Astronomy, ScienceCategory.Physics });
        internal static bool IsValid(ScienceCategory category)
        {
            return category >= ScienceCategory.Biology && category <= ScienceCategory.Physics;
        }

        /// <summary>
        /// Accepts only the exact, case-sensitive name of an in-range category; numeric text such
        /// as "2" can pass Enum.TryParse but fails the name comparison. On a false return the out
        /// value need not be Biology.
        /// </summary>
        internal static bool TryParse(string id, out ScienceCategory category)
        {
            category = ScienceCategory.Biology;
            return id != null && Enum.TryParse(id, false, out category)
                && IsValid(category) && string.Equals(id, category.ToString(), StringComparison.Ordinal);
        }
    }

    /// <summary>API for modded science instruments whose start method is separately gated.</summary>
    public static class ScienceExperimentKoffeeRegistry
    {
        private static readonly HashSet<string> Experiments = new HashSet<string>(StringComparer.Ordinal);
        public static void Register(string experimentId)
        {
            // Null, empty or whitespace ids throw; registering an id twice is harmless.
            if (string.IsNullOrWhiteSpace(experimentId))
                throw new ArgumentException("experimentId");
            Experiments.Add(experimentId);
        }
        public static bool Contains(string experimentId) { return experimentId != null && Experiments.Contains(experimentId); }
        internal static void Clear() { Experiments.Clear(); }
    }
}
