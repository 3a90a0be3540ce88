/*
 * Validates experiment choices on a craft at launch. Parts whose experiment module carries an
 * editorExperimentFamily let the player pick an experiment id, and each pick must map to a loaded
 * fixed-experiment part of the same family that is unlocked and, if surface use was chosen, has
 * surface capability unlocked. LaunchErrors walks every craft part and crew inventory, recursing
 * into stored parts, and returns deduplicated localized messages.
 */
using KSP.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
namespace TalbeRel.Koffee {
internal static class ExperimentSelectionRules {
    internal const string TextureRoot = "TalbeRel/Koffee/Parts/Experiment_Container_62/";
    /// <summary>
    /// Matches only parts whose own experiment module has no family, with the given id and model
    /// family; the first in load order wins.
    /// </summary>
    internal static AvailablePart Source(string id, string family) { return PartLoader.LoadedPartsList.FirstOrDefault(p => p?.partPrefab != null && p.partPrefab.Modules.OfType<ModuleKoffeeExperiment>().Any(m => string.IsNullOrEmpty(m.editorExperimentFamily) && m.experimentID == id) && Family(p) == family); }
    /// <summary>
    /// Family comes from the exact MODEL path: one gives Container, one gives Device, anything else
    /// an empty string that matches no selectable family.
    /// </summary>
    internal static string Family(AvailablePart source) { string model = source.partConfig?.GetNode("MODEL")?.GetValue("model") ?? ""; return model == TextureRoot + "Experiment_Container_625" ? "Container" : model == "TalbeRel/Koffee/Parts/Experiments_Device_ED-01/Experiment_Device_ED01" ? "Device" : ""; }
    internal static bool Unlocked(AvailablePart source) {
        var game = HighLogic.CurrentGame;
        if (game == null) { return false; }
        // Sandbox unlocks everything; career and science modes need the tech node Available; any
        // other mode or no game counts as locked.
        if (game.Mode == Game.Modes.SANDBOX) { return true; }
        if (game.Mode != Game.Modes.CAREER && game.Mode != Game.Modes.SCIENCE_SANDBOX) { return false; }
        if (ResearchAndDevelopment.Instance == null || ResearchAndDevelopment.GetTechnologyState(source.TechRequired) != RDTech.State.Available) { return false; }
        return true;
    }
    internal static string TechnologyTitle(AvailablePart source) { return TechnologyTitle(source.TechRequired); }
    static string TechnologyTitle(string id) { string title = ResearchAndDevelopment.GetTechnologyTitle(id); return string.IsNullOrEmpty(title) ? id : Localizer.Format(title); }
    internal static string[] SurfaceTechnologyTitles(AvailablePart source) {
        // SingleOrDefault throws if the config holds more than one ModuleKoffeeExperiment node.
        var module = source.partConfig?.GetNodes("MODULE").SingleOrDefault(n => n.GetValue("name") == "ModuleKoffeeExperiment");
        return (module?.GetNode("UPGRADES")?.GetNodes("UPGRADE") ?? Array.Empty<ConfigNode>()).Where(n => { bool enabled; return bool.TryParse(n.GetValue("surfaceEnabled"), out enabled) && enabled; }).Select(n => n.GetValue("name__")).Where(id => !string.IsNullOrEmpty(id)).Select(id => PartUpgradeManager.Handler?.GetUpgrade(id)?.techRequired).Where(id => !string.IsNullOrEmpty(id)).Select(TechnologyTitle).Distinct(StringComparer.Ordinal).ToArray();
    }
    internal static bool SurfaceCapability(AvailablePart source) {
        bool enabled = source.partPrefab.FindModuleImplementing<ModuleKoffeeExperiment>().surfaceEnabled;
        var module = source.partConfig?.GetNodes("MODULE").SingleOrDefault(n => n.GetValue("name") == "ModuleKoffeeExperiment");
        // Upgrades apply in config order, each unlocked and enabled one refining the value so far,
        // starting from the prefab default.
        foreach (var upgrade in module?.GetNode("UPGRADES")?.GetNodes("UPGRADE") ?? Array.Empty<ConfigNode>()) {
            string name = upgrade.GetValue("name__");
            if (!string.IsNullOrEmpty(name) && PartUpgradeManager.Handler != null && PartUpgradeManager.Handler.IsUnlocked(name) && PartUpgradeManager.Handler.IsEnabled(name)) { enabled = StationExperimentEnvironment.SurfaceCapability(upgrade, enabled); }
        }
        return enabled;
    }

    internal static string[] LaunchErrors(ConfigNode craft, IEnumerable<ConfigNode> crewInventories) {
        var errors = new List<string>();
        foreach (var part in craft.GetNodes("PART")) { CheckPart(part, errors); }
        foreach (var inventory in crewInventories) { CheckInventory(inventory, errors); }
        // Distinct keeps the first occurrence of each message, so identical problems from repeated
        // parts or inventories appear once.
        return errors.Distinct(StringComparer.Ordinal).ToArray();
    }

    static void CheckPart(ConfigNode node, List<string> errors) {
        string name = node.GetValue("name") ?? "";
        // When name is missing, the part value is resolved through KSPUtil.GetPartName.
        if (string.IsNullOrEmpty(name)) {
            string part = node.GetValue("part");
            if (part != null) { name = KSPUtil.GetPartName(part); }
        }
        var source = PartLoader.LoadedPartsList.FirstOrDefault(p => p.name == name);
        var module = source?.partPrefab?.FindModuleImplementing<ModuleKoffeeExperiment>();
        if (!string.IsNullOrEmpty(module?.editorExperimentFamily)) {
            var modules = node.GetNodes("MODULE").Where(n => n.GetValue("name") == "ModuleKoffeeExperiment").ToArray();
            // One module node with one experimentID is required; more of either is invalid, while
            // none leaves id empty and the part passes unselected.
            string[] ids = modules.Length == 1 ? modules[0].GetValues("experimentID") : Array.Empty<string>();
            string id = ids.Length == 1 ? ids[0] : "";
            if (modules.Length > 1 || ids.Length > 1) { errors.Add(Localizer.Format("#Koffee_Selector_LaunchInvalid", source.title)); }
            else if (!string.IsNullOrEmpty(id)) {
                var containerSource = Source(id, module.editorExperimentFamily);
                StationExperimentDefinition existing;
                // Only the first failure per part is reported: unknown id or source, then lock
                // state, then surface use requested but not unlocked.
                if (containerSource == null || !StationExperimentCatalogLoader.Current.TryGet(id, out existing)) { errors.Add(Localizer.Format("#Koffee_Selector_LaunchInvalid", source.title)); }
                else if (!Unlocked(containerSource)) { errors.Add(Localizer.Format("#Koffee_Selector_LaunchLocked", containerSource.title)); }
                else if (StationExperimentEnvironment.SurfaceCapability(modules[0], module.surfaceEnabled) && !SurfaceCapability(containerSource)) { errors.Add(Localizer.Format("#Koffee_Selector_LaunchSurfaceLocked", containerSource.title)); }
            }
        }
        // CheckInventory calls back into CheckPart, so parts stored inside inventories are checked
        // at every nesting depth.
        foreach (var inventory in node.GetNodes("MODULE").Where(n => n.GetValue("name") == "ModuleInventoryPart")) { CheckInventory(inventory, errors); }
    }

    static void CheckInventory(ConfigNode inventory, List<string> errors) {
        foreach (var stack in inventory.GetNodes("STOREDPARTS"))
        foreach (var stored in stack.GetNodes("STOREDPART"))
        foreach (var partNode in stored.GetNodes("PART")) { CheckPart(partNode, errors); }
    }
}
}
