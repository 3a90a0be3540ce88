/*
 * Reads KOFFEE_SCIENCE_SETTINGS nodes, passes each node's scientistKoffeeBonus value to
 * ScienceKoffeeSettings.Parse, logs any parse errors, and then logs whether the bonus is enabled.
 * Until Load runs, Current stays Disabled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TalbeRel.Koffee {
    internal static class ScienceSettingsLoader {
        internal static ScienceKoffeeSettings Current { get; private set; }
            = ScienceKoffeeSettings.Disabled;

        internal static void Load() {
            ConfigNode[] nodes = GameDatabase.Instance
                .GetConfigNodes("KOFFEE_SCIENCE_SETTINGS");
            var values = new List<IReadOnlyDictionary<string, string>>(nodes.Length);
            foreach (ConfigNode node in nodes) {
                // Each node becomes one dictionary with a case-insensitive key, so Parse receives
                // one entry per node in order.
                values.Add(new System.Collections.Generic.Dictionary<string, string>(
                        System.StringComparer.OrdinalIgnoreCase) {
                    ["scientistKoffeeBonus"] = node.GetValue("scientistKoffeeBonus")
                });
            }
            IReadOnlyList<string> errors;
            // Current is replaced by whatever Parse returns, even when errors were reported.
            Current = ScienceKoffeeSettings.Parse(values, out errors);
            foreach (string error in errors)
                Debug.LogError("[Koffee] " + error);
            Debug.Log("[Koffee] Scientist Koffee bonus "
                + (Current.Enabled ? "enabled" : "disabled") + ".");
        }
    }
}
