/*
 * Turns off a vessel's non-Emergency comfort services, science stores and experiment managers,
 * marking each one it switched off with energySupportRestore, and later turns on again only the
 * marked ones. Suppress and Restore work on live part modules when the vessel is loaded and on
 * saved module nodes when it is not. Each returns whether it changed anything. Modules that were
 * already off carry no mark, so Restore leaves them off.
 */
using System;
using System.Linq;
using System.Globalization;

namespace TalbeRel.Koffee
{
    static class EnergySupportControl
    {
        internal static bool Suppress(Vessel vessel)
        {
            bool disabled = false;
            if (vessel.loaded)
                foreach (var part in vessel.parts.Where(p => p.State != PartStates.DISABLED)) {
                    // The "Emergency" service is skipped so it keeps running.
                    foreach (var s in part.Modules.OfType<ModuleKomfortService>().Where(s => s.service != "Emergency")) if (s.serviceEnabled) {
                        s.energySupportRestore = true; s.SetServiceEnabled(false, true); disabled = true;
                    }
                    foreach (var s in part.Modules.OfType<ModuleKoffeeScienceStore>()) if (s.managerEnabled) {
                        s.energySupportRestore = true; s.managerEnabled = false; disabled = true;
                    }
                    foreach (var m in part.Modules.OfType<ModuleKoffeeExperimentManager>()) if (m.managerEnabled) {
                        m.energySupportRestore = true; m.SetManagerEnabled(false, true); disabled = true;
                    }
                }
            else foreach (var proto in vessel.protoVessel?.protoPartSnapshots ?? new System.Collections.Generic.List<ProtoPartSnapshot>()) {
                // Saved ModuleKomfortService nodes are paired with prefab modules by position: the
                // i-th node with the i-th prefab module. Nodes beyond the prefab count get null
                // and are not treated as Emergency.
                var modules = (proto.partPrefab ?? proto.partInfo?.partPrefab)?.Modules.OfType<ModuleKomfortService>().ToArray() ?? Array.Empty<ModuleKomfortService>();
                int i = 0;
                foreach (var m in proto.modules.Where(m => m.moduleName == "ModuleKomfortService")) {
                    var p = i < modules.Length ? modules[i] : null; i++;
                    if (p?.service == "Emergency") continue;
                    // A missing or unparsable saved flag falls back to the prefab's
                    // serviceEnabled; with no prefab, the service counts as off.
                    bool value; bool old = bool.TryParse(m.moduleValues.GetValue("serviceEnabled"), out value) ? value : p != null && p.serviceEnabled;
                    if (old) {
                        Off(m.moduleValues, "serviceEnabled"); disabled = true;
                    }
                }
                foreach (var m in proto.modules.Where(m => m.moduleName == "ModuleKoffeeExperimentManager" || m.moduleName == "ModuleKoffeeScienceStore")) {
                    // Managers and stores without a parsable true flag are left untouched.
                    bool old; if (bool.TryParse(m.moduleValues.GetValue("managerEnabled"), out old) && old) {
                        Off(m.moduleValues, "managerEnabled"); disabled = true;
                    }
                }
            }
            return disabled;
        }

        /// <summary>
        /// Writes the restore mark and the off flag, creating either key if the node lacks it.
        /// </summary>
        static void Off(ConfigNode n, string key)
        {
            n.SetValue("energySupportRestore", "True", true);
            n.SetValue(key, "False", true);
        }

        internal static bool Restore(Vessel vessel, double now)
        {
            bool restored = false;
            if (vessel.loaded)
                foreach (var part in vessel.parts.Where(p => p.State != PartStates.DISABLED)) {
                    // The mark is cleared before re-enabling, so a second Restore finds nothing to
                    // do.
                    foreach (var s in part.Modules.OfType<ModuleKomfortService>().Where(s => s.energySupportRestore)) {
                        restored = true; s.energySupportRestore = false; s.SetServiceEnabled(true, true);
                    }
                    foreach (var s in part.Modules.OfType<ModuleKoffeeScienceStore>().Where(s => s.energySupportRestore)) {
                        restored = true; s.energySupportRestore = false; s.managerEnabled = true;
                    }
                    foreach (var m in part.Modules.OfType<ModuleKoffeeExperimentManager>().Where(m => m.energySupportRestore)) {
                        restored = true; m.energySupportRestore = false; m.SetManagerEnabled(true, true);
                    }
                }
            else foreach (var proto in vessel.protoVessel?.protoPartSnapshots ?? new System.Collections.Generic.List<ProtoPartSnapshot>()) {
                foreach (var m in proto.modules.Where(m => m.moduleName == "ModuleKomfortService" || m.moduleName == "ModuleKoffeeExperimentManager" || m.moduleName == "ModuleKoffeeScienceStore")) {
                    // Only nodes whose mark parses as true are restored.
                    bool old; if (!bool.TryParse(m.moduleValues.GetValue("energySupportRestore"), out old) || !old) continue;
                    restored = true;
                    m.moduleValues.SetValue("energySupportRestore", "False", true);
                    m.moduleValues.SetValue(m.moduleName == "ModuleKomfortService" ? "serviceEnabled" : "managerEnabled", "True", true);
                    // Restored experiment managers also get an empty topologySignature and a
                    // validSinceUT set to now, written in round-trip format.
                    if (m.moduleName == "ModuleKoffeeExperimentManager") {
                        m.moduleValues.SetValue("topologySignature", "", true);
                        m.moduleValues.SetValue("validSinceUT", now.ToString("R", CultureInfo.InvariantCulture), true);
                    }
                }
            }
            return restored;
        }
    }
}
