/*
 * Reads the scientist Koffee bonus from a single settings node, supplied as a string dictionary,
 * and reports each problem through the errors list. Missing, duplicated or invalid input yields
 * the shared Disabled instance together with one message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TalbeRel.Koffee
{
    internal sealed class ScienceKoffeeSettings
    {
        internal const double MaximumBonus = 10.0;

        internal bool Enabled { get; }

        internal double ScientistBonus { get; }

        private ScienceKoffeeSettings(bool enabled, double scientistBonus)
        {
            Enabled = enabled;
            ScientistBonus = scientistBonus;
        }

        internal static ScienceKoffeeSettings Parse(
            IReadOnlyList<IReadOnlyDictionary<string, string>> nodes,
            out IReadOnlyList<string> errors)
        {
            var problems = new List<string>();
            // Zero nodes and more than one node are both rejected, so a value is read only when
            // exactly one node exists.
            if (nodes == null || nodes.Count != 1)
            {
                problems.Add(nodes == null || nodes.Count == 0
                    ? "KOFFEE_SCIENCE_SETTINGS is missing; the scientist Koffee bonus is disabled."
                    : "Multiple KOFFEE_SCIENCE_SETTINGS nodes found; the scientist Koffee bonus is disabled.");
                errors = problems;
                return Disabled;
            }

            // The bonus is parsed with the invariant culture, so "0.5" parses in any locale and
            // "0,5" fails. It must lie between 0 and MaximumBonus inclusive. A bonus of 0 is
            // accepted and still yields Enabled true.
            if (!TryGet(nodes[0], "scientistKoffeeBonus", out string raw) ||
                !double.TryParse(
                    raw,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double bonus) ||
                double.IsNaN(bonus) ||
                double.IsInfinity(bonus) ||
                bonus < 0.0 ||
                bonus > MaximumBonus)
            {
                problems.Add(
                    "Invalid or missing scientistKoffeeBonus; the scientist Koffee bonus is disabled.");
                errors = problems;
                return Disabled;
            }

            errors = problems;
            return new ScienceKoffeeSettings(true, bonus);
        }

        private static bool TryGet(
            IReadOnlyDictionary<string, string> node,
            string key,
            out string value)
        {
            // An exact match under the dictionary's own comparer wins. Otherwise the first key
            // that matches ignoring case is used, so among several case variants the pick follows
            // the dictionary's enumeration order.
            if (node.TryGetValue(key, out value))
            {
                return true;
            }

            foreach (KeyValuePair<string, string> pair in node)
            {
                if (string.Equals(
                        pair.Key,
                        key,
                        StringComparison.OrdinalIgnoreCase))
                {
                    value = pair.Value;
                    return true;
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Shared instance with Enabled false and a bonus of 0, returned by each failing path of
        /// Parse.
        /// </summary>
        internal static ScienceKoffeeSettings Disabled { get; } =
            new ScienceKoffeeSettings(false, 0.0);
    }
}
