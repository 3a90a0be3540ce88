/*
 * Finds whether a vessel carries the part an experiment requires, and whether that equipment
 * stayed the same across observations of a run. StationExperimentEquipment.Capture lists a loaded
 * or unloaded vessel's parts in a StationEquipmentSnapshot. Evaluate uses that snapshot to pause
 * runs whose required part is unresolved, or absent apart from the container itself.
 * StationEquipmentContinuity compares a signature of the matching part ids between observations,
 * keyed by run id, and Invalidate rebases checkpoints of running runs that require equipment. The
 * remaining helpers turn required part names and pause reasons into localized text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using KSP.Localization;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// Groups part entries by AvailablePart; each entry keeps its source object and persistent id.
    /// </summary>
    internal sealed class StationEquipmentSnapshot
    {
        private readonly Dictionary<AvailablePart, List<Entry>> installed =
            new Dictionary<AvailablePart, List<Entry>>();
        private sealed class Entry { internal object Source; internal uint Id; }
        /// <summary>
        /// A null part is ignored; repeated adds of the same source are kept as separate entries.
        /// </summary>
        internal void Add(AvailablePart part, object source, uint id)
        {
            if (part == null) return;
            if (!installed.TryGetValue(part, out List<Entry> entries))
                installed.Add(part, entries = new List<Entry>());
            entries.Add(new Entry { Source = source, Id = id });
        }
        /// <summary>
        /// Only entries from objects other than the container count. A vessel whose only matching
        /// part is the container itself therefore does not satisfy the requirement.
        /// </summary>
        internal bool Contains(AvailablePart part, object container) =>
            installed.TryGetValue(part, out List<Entry> entries) &&
            entries.Any(e => !ReferenceEquals(e.Source, container));
        /// <summary>
        /// Lists the ids of the other matching entries in ascending order, joined by commas; for
        /// example ids 42 and 7 give "7,42". A null or absent part gives "".
        /// </summary>
        internal string Signature(AvailablePart part, object container)
        {
            if (part == null || !installed.TryGetValue(part, out List<Entry> entries)) return "";
            return string.Join(",", entries.Where(e => !ReferenceEquals(e.Source, container))
                .Select(e => e.Id).OrderBy(id => id));
        }
    }

    internal static class StationExperimentEquipment
    {
        internal static StationEquipmentSnapshot Capture(Vessel vessel)
        {
            var snapshot = new StationEquipmentSnapshot();
            // When no catalog definition requires a part, an empty snapshot is returned without
            // walking the vessel.
            if (!StationExperimentCatalogLoader.Current.Definitions.Any(
                    d => !string.IsNullOrEmpty(d.RequiredPartName))) return snapshot;
            if (vessel.loaded)
            {
                // Dead parts and parts now attached to another vessel are left out.
                foreach (Part p in vessel.parts)
                    if (p != null && p.State != PartStates.DEAD && p.vessel == vessel)
                        snapshot.Add(p.partInfo, p, p.persistentId);
            }
            else if (vessel.protoVessel?.protoPartSnapshots != null)
            {
                foreach (ProtoPartSnapshot p in vessel.protoVessel.protoPartSnapshots)
                    if (p != null) snapshot.Add(p.partInfo ?? p.partPrefab?.partInfo, p, p.persistentId);
            }
            return snapshot;
        }
        /// <summary>
        /// No requirement gives None. A name that does not resolve to a part gives
        /// RequiredEquipmentUnresolved. A null container, or no matching part other than the
        /// container, gives MissingEquipment.
        /// </summary>
        internal static StationExperimentPauseReason Evaluate(
            StationExperimentDefinition definition, Vessel vessel, object container,
            StationEquipmentSnapshot equipment = null)
        {
            if (string.IsNullOrEmpty(definition.RequiredPartName))
                return StationExperimentPauseReason.None;
            AvailablePart part = StationExperimentCatalogLoader.EquipmentPart(definition.RequiredPartName);
            if (part == null) return StationExperimentPauseReason.RequiredEquipmentUnresolved;
            if (container == null || !(equipment ?? Capture(vessel)).Contains(part, container))
                return StationExperimentPauseReason.MissingEquipment;
            return StationExperimentPauseReason.None;
        }
        internal static string Name(string name)
        {
            AvailablePart part = StationExperimentCatalogLoader.EquipmentPart(name);
            // Uses the part's title when it has one, otherwise the raw name.
            return Localizer.Format(string.IsNullOrEmpty(part?.title) ? name : part.title);
        }
        internal static string Description(StationExperimentDefinition definition) =>
            definition == null ? KoffeeResearchDisplay.Unknown
                : string.IsNullOrEmpty(definition.RequiredPartName)
                    ? Localizer.Format("#Koffee_Equipment_None")
                    : Name(definition.RequiredPartName);
        /// <summary>
        /// The enum name becomes the localization key suffix, for example
        /// "#Koffee_Station_Pause_MissingEquipment".
        /// </summary>
        internal static string PauseText(StationExperimentPauseReason reason,
            StationExperimentDefinition definition) =>
            PauseText(reason.ToString(), definition?.RequiredPartName ?? "");
        internal static string PauseText(string reason, string equipmentName)
        {
            // Only the two equipment reasons take an argument, the equipment's display name, or
            // Unknown when no name is given.
            return reason == "MissingEquipment" || reason == "RequiredEquipmentUnresolved"
                ? Localizer.Format("#Koffee_Station_Pause_" + reason,
                    string.IsNullOrEmpty(equipmentName) ? KoffeeResearchDisplay.Unknown
                        : Name(equipmentName))
                : Localizer.Format("#Koffee_Station_Pause_" + reason);
        }
    }

    internal static class StationEquipmentContinuity
    {
        /// <summary>
        /// Like the surface version, but it stores the equipment signature instead of a position.
        /// </summary>
        private sealed class Observation
        {
            internal Vessel Vessel;
            internal object Proto;
            internal bool Loaded;
            internal GameScenes Scene;
            internal string Signature = "";
            internal double UT;
        }
        private static readonly Dictionary<Guid, Observation> observations =
            new Dictionary<Guid, Observation>();
        private static Game game;
        internal static void Clear() => observations.Clear();
        /// <summary>
        /// Returns true when the definition needs no part or the run has no id. Otherwise a first
        /// observation, a change of vessel, protoVessel, loaded flag, scene or signature, time
        /// going backwards, or a checkpoint older than the previous observation breaks continuity.
        /// For example, a signature that changes from "7,42" to "7" breaks it.
        /// </summary>
        internal static bool Observe(ExperimentContainerState state,
            StationExperimentDefinition definition, Vessel vessel, object container,
            StationEquipmentSnapshot equipment,
            double? observedUT = null, bool? loadedOverride = null)
        {
            if (string.IsNullOrEmpty(definition.RequiredPartName) || state.RunId == null)
                return true;
            if (!ReferenceEquals(game, HighLogic.CurrentGame)) { Clear(); game = HighLogic.CurrentGame; }
            string signature = equipment.Signature(
                StationExperimentCatalogLoader.EquipmentPart(definition.RequiredPartName), container);
            double ut = observedUT ?? Planetarium.GetUniversalTime();
            bool loaded = loadedOverride ?? vessel.loaded;
            observations.TryGetValue(state.RunId.Value, out Observation previous);
            bool continuous = previous != null && ReferenceEquals(previous.Vessel, vessel) &&
                              ReferenceEquals(previous.Proto, vessel.protoVessel) &&
                              previous.Loaded == loaded &&
                              previous.Scene == HighLogic.LoadedScene &&
                              previous.Signature == signature && ut >= previous.UT &&
                              state.LastCheckpointUT != null &&
                              state.LastCheckpointUT.Value >= previous.UT;
            // The current observation always replaces the previous one, so each break is reported
            // only once.
            observations[state.RunId.Value] = new Observation
            { Vessel = vessel, Proto = vessel.protoVessel, Loaded = loaded,
              Scene = HighLogic.LoadedScene, Signature = signature, UT = ut };
            return continuous;
        }
        /// <summary>
        /// Rebases every run on the vessel that Restricted accepts to now at the current body and
        /// situation, and drops its record so the next Observe reports a break.
        /// </summary>
        internal static void Invalidate(Vessel vessel)
        {
            if (vessel == null) return;
            double now = Planetarium.GetUniversalTime();
            if (vessel.loaded)
            {
                foreach (ModuleKoffeeExperiment module in vessel.parts
                             .SelectMany(p => p.Modules.OfType<ModuleKoffeeExperiment>()))
                    if (Restricted(module.State))
                    {
                        observations.Remove(module.State.RunId.Value);
                        module.RebaseCheckpoint(now,
                            StationExperimentRuntime.CurrentBody(vessel),
                            StationExperimentRuntime.CurrentSituation(vessel));
                    }
            }
            else if (vessel.protoVessel?.protoPartSnapshots != null)
            {
                foreach (ProtoPartSnapshot proto in vessel.protoVessel.protoPartSnapshots)
                {
                    bool host = proto.partPrefab?.Modules?.OfType<ModuleKoffeeExperiment>()
                                    .FirstOrDefault() != null;
                    if (!host || ExperimentContainerSnapshotAdapter.Read(proto,
                            ExperimentContainerSnapshotAdapter.ExperimentId(proto),
                            out ExperimentContainerState state,
                            out string _) != ExperimentContainerReadResult.Valid ||
                        !Restricted(state))
                        continue;
                    observations.Remove(state.RunId.Value);
                    ExperimentContainerSnapshotAdapter.Write(proto,
                        state.RebaseCheckpoint(now,
                            StationExperimentRuntime.CurrentBody(vessel),
                            StationExperimentRuntime.CurrentSituation(vessel)), out string _);
                }
            }
        }
        /// <summary>
        /// Accepts only Running runs with a run id and unfinished work whose catalog definition
        /// exists and names a required part.
        /// </summary>
        private static bool Restricted(ExperimentContainerState state)
        {
            return state?.Status == ExperimentContainerStatus.Running &&
                   state.RunId != null && !state.WorkComplete() &&
                   StationExperimentCatalogLoader.Current.TryGet(
                       state.ExperimentId, out StationExperimentDefinition definition) &&
                   !string.IsNullOrEmpty(definition.RequiredPartName);
        }
    }
}
