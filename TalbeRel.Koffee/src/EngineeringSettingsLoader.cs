/*
 * Copies each KOFFEE_ENGINEERING_SETTINGS node's known keys into a case-insensitive dictionary and
 * lets EngineeringKoffeeSettings.Parse build the active settings. It then sets the
 * power-diagnostics flag and logs Parse's warnings as errors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TalbeRel.Koffee
{
    // Loader for the optional KOFFEE_ENGINEERING_SETTINGS nodes.
    static class EngineeringSettingsLoader
    {
        /// <summary>
        /// Stays Disabled until Load assigns the parsed result.
        /// </summary>
        internal static EngineeringKoffeeSettings Current { get; private set; }
          = EngineeringKoffeeSettings.Disabled;

        internal static void Load()
        {
            var nodes = new List<IReadOnlyDictionary<string, string>>();
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("KOFFEE_ENGINEERING_SETTINGS"))
            {
                var values = new Dictionary<string, string>(
                    StringComparer.OrdinalIgnoreCase);
                // Only keys listed in EngineeringKoffeeSettings.Keys are copied, so other fields
                // never reach Parse, and absent ones are stored as GetValue returns them.
                foreach (string key in EngineeringKoffeeSettings.Keys)
                {
                    values[key] = node.GetValue(key);
                }
                nodes.Add(values);
            }

            // The diagnostics flag below is read straight from the config node and compared with
            // "true" ignoring case but without trimming, so a padded value such as " true" leaves
            // it off.
            Current = EngineeringKoffeeSettings.Parse(nodes, out IReadOnlyList<string> warnings);
            // Diagnostic mode is opt-in and only honoured when exactly one settings node exists.
            EngineeringPowerDiagnostics.Enabled = nodes.Count == 1
                && string.Equals(
                    GameDatabase.Instance.GetConfigNodes("KOFFEE_ENGINEERING_SETTINGS")[0]
                        .GetValue(
                            "engineeringPowerDiagnostics"),
                    "true",
                    StringComparison.OrdinalIgnoreCase);
            foreach (string warning in warnings)
                Debug.LogError($"[Koffee] {warning}");
        }
    }
}
