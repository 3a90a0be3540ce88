/*
 * Chooses which experiment-manager part on a vessel is active and since when its setup has held
 * unchanged, with Select working on loaded vessels and SelectSnapshots on unloaded part snapshots.
 * Both build a Signature of parts, crew and engineer assignments, and with update set they reset
 * the clock on any manager whose stored signature differs. They then return the first manager, in
 * persistentId order, that is enabled and names a unique engineer who passes ValidEngineer. With
 * update false nothing is written, but a pending change makes ValidSince equal now.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalbeRel.Koffee {
/// <summary>
/// ValidSince is the time from which the chosen manager and layout have held; Part stays null when
/// built from snapshots.
/// </summary>
internal sealed class ExperimentManagerContext {
    internal uint Id;
    internal string EngineerName = "";
    internal Part Part;
    internal double ValidSince;
}

internal static class ExperimentManagerService {
    internal static bool ValidEngineer(ProtoCrewMember crew) {
        return crew != null && StationPersonnelRules.Valid(crew.name, crew.trait, crew.experienceLevel, "Engineer", 0);
    }

    internal static IEnumerable<ModuleKoffeeExperimentManager> Managers(Vessel vessel) {
        // Sorting by part persistentId keeps the first eligible manager, and so the choice in
        // Select, stable between calls.
        return vessel.parts.Where(part => part != null && part.State != PartStates.DEAD).SelectMany(part => part.Modules.OfType<ModuleKoffeeExperimentManager>()).OrderBy(manager => manager.part.persistentId);
    }

    internal static string Signature(IEnumerable<uint> parts, IEnumerable<ProtoCrewMember> crew, IEnumerable<string> assignments) {
        // Parts and crew are sorted but assignments keep the caller's order, so callers must pass
        // them fixed; e.g. parts 7,3 with one crew A:Pilot give "3,7|A:Pilot|" followed by the
        // assignments.
        return string.Join(",", parts.OrderBy(id => id)) + "|" + string.Join(",", crew.Where(member => member != null).Select(member => member.name + ":" + member.trait).OrderBy(name => name, StringComparer.Ordinal)) + "|" + string.Join(",", assignments);
    }

    internal static ExperimentManagerContext Select(Vessel vessel, double now, bool update, out StationExperimentPauseReason reason, bool readOnly = false) {
        var managers = Managers(vessel).ToArray();
        if (DeadlyScenario.Active(vessel)) { reason = StationExperimentPauseReason.ManagerOff; return null; }
        if (managers.Length == 0) { reason = StationExperimentPauseReason.NoManager; return null; }
        var crew = vessel.GetVesselCrew().Where(c => c != null).ToArray();
        // Assignments are each manager's id:engineer in manager order, then every seat as
        // partId:crewName; the OrderBy sorts only the seat list.
        string signature = Signature(vessel.parts.Where(p => p.State != PartStates.DEAD).Select(p => p.persistentId), crew, managers.Select(m => m.part.persistentId + ":" + m.assignedEngineer).Concat(vessel.parts.SelectMany(p => p.protoModuleCrew.Where(c => c != null).Select(c => p.persistentId + ":" + c.name)).OrderBy(value => value, StringComparer.Ordinal)));
        reason = StationExperimentPauseReason.NoEngineerAssigned;
        foreach (var manager in managers) {
            // Stamping runs before selection so that, with update set, the chosen manager's
            // signature matches and its validSinceUT restarts after any layout or crew change.
            if (update && manager.topologySignature != signature) {
                manager.topologySignature = signature;
                manager.validSinceUT = now;
            }
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var manager in managers) {
            if (!manager.managerEnabled) { reason = StationExperimentPauseReason.ManagerOff; continue; }
            string name = manager.assignedEngineer;
            // Names are marked seen before the validity check, so a later manager naming the same
            // engineer is skipped even when the first was invalid.
            if (string.IsNullOrEmpty(name) || !seen.Add(name)) { continue; }
            if (!ValidEngineer(crew.FirstOrDefault(c => c.name == name))) { reason = StationExperimentPauseReason.EngineerAbsentOrInvalid; continue; }
            // A handoff is any manager still pointing at another active id; with update set, every
            // peer is repointed and the clock restarts.
            bool changed = managers.Any(m => m.activeManagerId != manager.part.persistentId);
            if (update && changed) {
                manager.validSinceUT = now;
                foreach (var peer in managers) { peer.activeManagerId = manager.part.persistentId; }
            }
            reason = StationExperimentPauseReason.None;
            // E.g. with update false, a matching signature and every activeManagerId already on
            // this part, the stored time is returned; if a peer points elsewhere, ValidSince is
            // now.
            return new ExperimentManagerContext { Id = manager.part.persistentId, EngineerName = name, Part = manager.part, ValidSince = manager.topologySignature == signature && (update || !changed) ? manager.validSinceUT : now };
        }
        return null;
    }

    internal static ExperimentManagerContext SelectSnapshots(List<ProtoPartSnapshot> parts, double now, out StationExperimentPauseReason reason, bool update = true) {
        // Module state lives as strings in config nodes, so fields go through GetValue/SetValue;
        // unlike Select there is no deadly-scenario check and every snapshot part counts in the
        // signature.
        var managers = parts.OrderBy(p => p.persistentId).SelectMany(part => part.modules.Where(module => module != null && module.moduleValues != null && module.moduleName == "ModuleKoffeeExperimentManager").Select(module => new { Part = part, Node = module.moduleValues })).ToArray();
        var crew = parts.SelectMany(p => p.protoModuleCrew ?? new List<ProtoCrewMember>()).Where(c => c != null).ToArray();
        string signature = Signature(parts.Select(p => p.persistentId), crew, managers.Select(m => m.Part.persistentId + ":" + m.Node.GetValue("assignedEngineer")).Concat(parts.SelectMany(p => p.protoModuleCrew.Where(c => c != null).Select(c => p.persistentId + ":" + c.name)).OrderBy(value => value, StringComparer.Ordinal)));
        reason = managers.Length == 0 ? StationExperimentPauseReason.NoManager : StationExperimentPauseReason.NoEngineerAssigned;
        foreach (var manager in managers) {
            if (update && manager.Node.GetValue("topologySignature") != signature) {
                manager.Node.SetValue("topologySignature", signature, true);
                manager.Node.SetValue("validSinceUT", now.ToString("R", CultureInfo.InvariantCulture), true);
            }
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var manager in managers) {
            bool enabled;
            // Only a value parsing as false disables a manager; a missing or unparsable
            // managerEnabled counts as enabled.
            if (bool.TryParse(manager.Node.GetValue("managerEnabled"), out enabled) && !enabled) { reason = StationExperimentPauseReason.ManagerOff; continue; }
            string name = manager.Node.GetValue("assignedEngineer") ?? "";
            if (string.IsNullOrEmpty(name) || !seen.Add(name)) { continue; }
            if (!ValidEngineer(crew.FirstOrDefault(c => c.name == name))) { reason = StationExperimentPauseReason.EngineerAbsentOrInvalid; continue; }
            bool changed = managers.Any(m => m.Node.GetValue("activeManagerId") != manager.Part.persistentId.ToString(CultureInfo.InvariantCulture));
            if (update && changed) {
                manager.Node.SetValue("validSinceUT", now.ToString("R", CultureInfo.InvariantCulture), true);
                foreach (var peer in managers) { peer.Node.SetValue("activeManagerId", manager.Part.persistentId.ToString(CultureInfo.InvariantCulture), true); }
            }
            double valid;
            double.TryParse(manager.Node.GetValue("validSinceUT"), NumberStyles.Float, CultureInfo.InvariantCulture, out valid);
            // Falls back to now when the stored time fails the Finite check, the signature is
            // stale, or a handoff is pending without update; a failed parse leaves valid at 0
            // first.
            if (!ExperimentContainerState.Finite(valid) || manager.Node.GetValue("topologySignature") != signature || (!update && changed)) { valid = now; }
            reason = StationExperimentPauseReason.None;
            return new ExperimentManagerContext { Id = manager.Part.persistentId, EngineerName = name, ValidSince = valid };
        }
        return null;
    }
}
}
