/*
 * Decides whether a station experiment may progress on a vessel at this moment, and builds the
 * localized body, atmosphere, context and surface text for display. Evaluate runs its checks in a
 * fixed order and returns the first pause reason that applies, or None: equipment, initial
 * captures, body, solid surface, situation, atmosphere, then bound execution and surface context.
 * SurfaceAllowed, SurfaceCapability and TryBiome supply the surface and biome answers.
 * StationSurfaceContinuity keeps a static record per run id of the last observation, so Observe
 * can tell whether a context-bound run was watched without a break. Invalidate drops those records
 * and rebases checkpoints, and the records are cleared whenever the current game object changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using KSP.Localization;

namespace TalbeRel.Koffee
{
    internal static class StationExperimentEnvironment
    {
        /// <summary>
        /// Only the first failing check is reported. For example, a vessel that lacks the required
        /// part and also sits on a disallowed body gets MissingEquipment, because equipment is
        /// checked before the body.
        /// </summary>
        internal static StationExperimentPauseReason Evaluate(
            StationExperimentDefinition definition,
            ExperimentContainerState state,
            Vessel vessel,
            string situation,
            object container = null,
            StationEquipmentSnapshot equipment = null)
        {
            // Without a vessel there is no body or position to test, so the result is WrongBody
            // before any other check runs.
            if (vessel == null) return StationExperimentPauseReason.WrongBody;
            // The equipment check is skipped only for Finalized or Spent runs, or Running runs
            // whose work is complete. A null state or an Available state is still checked.
            if (state == null ||
                state.Status != ExperimentContainerStatus.Finalized &&
                state.Status != ExperimentContainerStatus.Spent &&
                (state.Status != ExperimentContainerStatus.Running || !state.WorkComplete()))
            {
                // A snapshot passed in by the caller is reused. When it is null, the equipment
                // check captures the vessel itself.
                StationExperimentPauseReason equipmentReason =
                    StationExperimentEquipment.Evaluate(definition, vessel, container, equipment);
                if (equipmentReason != StationExperimentPauseReason.None) return equipmentReason;
            }
            // While a run is Running, its recorded telescope or solar capture must still match the
            // definition; otherwise the run pauses as InitialCaptureUnavailable.
            if (StationTelescopeObservation.Required(definition) &&
                state?.Status == ExperimentContainerStatus.Running &&
                !StationTelescopeObservation.Matches(state, definition))
                return StationExperimentPauseReason.InitialCaptureUnavailable;
            if (StationSolarAcquisition.Required(definition) &&
                state?.Status == ExperimentContainerStatus.Running &&
                !StationSolarAcquisition.Matches(state, definition))
                return StationExperimentPauseReason.InitialCaptureUnavailable;
            CelestialBody body = vessel.mainBody;
            // The body must be one of FlightGlobals.Bodies, not just a non-null object, and its
            // name must be allowed by the definition.
            if (body == null || FlightGlobals.Bodies == null ||
                !FlightGlobals.Bodies.Contains(body) || !definition.AllowsBody(body.bodyName))
                return StationExperimentPauseReason.WrongBody;
            // Surface rules apply when the result reading needs a surface capture or when the
            // state already holds one. Stars and bodies without a solid surface are rejected
            // first.
            if (StationSurfaceCapture.Required(definition.ResultReading) ||
                state?.SurfaceCapture != null)
            {
                if (!body.hasSolidSurface || body.isStar)
                    return StationExperimentPauseReason.NoSolidSurface;
                if (state?.Status == ExperimentContainerStatus.Running &&
                    !StationSurfaceAcquisition.Matches(state, definition))
                    return StationExperimentPauseReason.InitialCaptureUnavailable;
            }
            // The situation string must parse exactly as an ExperimentSituations name, since case
            // is not ignored. It must also pass the experiment's situation mask and the
            // container's surface setting.
            ScienceExperiment experiment = ResearchAndDevelopment.GetExperiment(definition.Id);
            ExperimentSituations current;
            if (experiment == null ||
                !Enum.TryParse(situation, false, out current) ||
                !StationSituationRules.Allowed(experiment.situationMask, situation) ||
                !SurfaceAllowed(container, situation))
                return StationExperimentPauseReason.WrongSituation;
            // An experiment that requires both an atmosphere and no atmosphere is reported as a
            // configuration error before IsAvailableWhile is consulted.
            if (experiment.requireAtmosphere && experiment.requireNoAtmosphere)
                return StationExperimentPauseReason.EnvironmentConfigurationInvalid;
            if (!experiment.IsAvailableWhile(current, body))
                return StationExperimentPauseReason.WrongAtmosphere;
            // A bound run must stay on its bound body and situation. If it also has a surface
            // binding, the mismatch is reported as SurfaceContextChanged.
            if (state?.HasContextBinding == true)
            {
                if (body.bodyName != state.BoundBody || situation != state.BoundSituation)
                    return state.HasSurfaceBinding
                        ? StationExperimentPauseReason.SurfaceContextChanged
                        : StationExperimentPauseReason.ExecutionContextChanged;
            }
            // A surface-bound run must be SrfLanded on its bound body, and the biome lookup must
            // succeed and equal the stored biome and has-biome flag. An Available state that is
            // landed must also have a biome that can be certified before it may start.
            if (state?.HasSurfaceBinding == true)
            {
                if (situation != "SrfLanded" || body.bodyName != state.SurfaceBody)
                    return StationExperimentPauseReason.SurfaceContextChanged;
                string biome;
                bool hasBiome;
                if (!TryBiome(body, vessel.latitude, vessel.longitude, out biome, out hasBiome))
                    return StationExperimentPauseReason.SurfaceContextUnverified;
                if (hasBiome != state.SurfaceHasBiome || biome != state.SurfaceBiome)
                    return StationExperimentPauseReason.SurfaceContextChanged;
            }
            else if (state != null &&
                     state.Status == ExperimentContainerStatus.Available &&
                     situation == "SrfLanded" &&
                     !TryBiome(body, vessel.latitude, vessel.longitude, out _, out _))
                return StationExperimentPauseReason.SurfaceContextUnverified;
            return StationExperimentPauseReason.None;
        }

        /// <summary>
        /// Only SrfLanded and SrfSplashed are restricted. A live part uses its first
        /// ModuleKoffeeExperiment and allows the surface when there is none. Containers that are
        /// neither parts nor snapshots are always allowed.
        /// </summary>
        internal static bool SurfaceAllowed(object container, string situation)
        {
            if (situation != "SrfLanded" && situation != "SrfSplashed") return true;
            if (container is Part live)
                return live.FindModuleImplementing<ModuleKoffeeExperiment>()?.surfaceEnabled ?? true;
            if (container is ProtoPartSnapshot proto)
            {
                var modules = ExperimentContainerSnapshotAdapter.Modules(proto);
                // A snapshot carrying more than one experiment module is ambiguous, so the surface
                // is refused.
                if (modules.Length > 1) return false;
                ConfigNode persisted = modules.FirstOrDefault()?.moduleValues;
                // A persisted surfaceEnabled value overrides the prefab. Because the key is known
                // to exist here, the false default passed in is never used.
                if (persisted?.HasValue("surfaceEnabled") == true)
                    return SurfaceCapability(persisted, false);
                return proto.partInfo?.partPrefab?.FindModuleImplementing<ModuleKoffeeExperiment>()?.surfaceEnabled ?? true;
            }
            return true;
        }

        /// <summary>
        /// An absent key yields defaultValue. Exactly one value that parses as true yields true.
        /// Duplicates or text that does not parse yield false; for example "True","True" gives
        /// Length 2, so the result is false.
        /// </summary>
        internal static bool SurfaceCapability(ConfigNode node, bool defaultValue)
        {
            string[] values = node.GetValues(nameof(ModuleKoffeeExperiment.surfaceEnabled));
            return values.Length == 0
                ? defaultValue
                : values.Length == 1 && bool.TryParse(values[0], out bool parsed) && parsed;
        }

        /// <summary>
        /// The return value says whether the position's biome could be certified, and hasBiome says
        /// whether a biome exists there. A body with no biome map returns true with hasBiome false
        /// and biome "".
        /// </summary>
        internal static bool TryBiome(CelestialBody body, double latitude, double longitude,
            out string biome, out bool hasBiome)
        {
            biome = "";
            hasBiome = false;
            try
            {
                // NaN or infinite coordinates cannot be placed on the map, so they fail before any
                // lookup.
                if (body == null || !ExperimentContainerState.Finite(latitude) ||
                    !ExperimentContainerState.Finite(longitude))
                    return false;
                if (body.BiomeMap == null) return true;
                var attributes = body.BiomeMap.Attributes;
                // A map that exists but has no attributes cannot certify any name, unlike a body
                // with no map at all.
                if (attributes == null || attributes.Length == 0) return false;
                // biome keeps the looked-up text even when it matches no attribute; the false
                // return is what tells the caller.
                biome = ScienceUtil.GetExperimentBiome(body, latitude, longitude);
                string identity = biome;
                // The biome name must match one of the map's attribute names with spaces removed,
                // so an empty or unmapped result is not accepted as a biome.
                hasBiome = !string.IsNullOrWhiteSpace(identity) &&
                           attributes.Any(a => IsExperimentBiome(a, identity));
                return hasBiome;
            }
            catch (Exception e)
            {
                // Any failure in the lookup is logged and reported as not certified, which
                // Evaluate turns into SurfaceContextUnverified.
                UnityEngine.Debug.LogError($"[Koffee] Surface biome could not be certified: {e.Message}");
                return false;
            }
        }

        /// <summary>An experiment's biome is a map attribute's name with its spaces removed.</summary>
        internal static bool IsExperimentBiome(CBAttributeMapSO.MapAttribute attribute, string biome) =>
            attribute?.name != null && attribute.name.Replace(" ", "") == biome;

        /// <summary>
        /// A null definition shows the Unknown text. Any-body mode shows a single label; otherwise
        /// each allowed body name is shown and the names are joined with ", ".
        /// </summary>
        internal static string Bodies(StationExperimentDefinition definition)
        {
            if (definition == null) return KoffeeResearchDisplay.Unknown;
            return definition.BodyMode == StationExperimentBodyMode.Any
                ? Localizer.Format("#Koffee_Environment_AnyBody")
                : string.Join(", ", definition.Bodies.Select(BodyName));
        }

        /// <summary>
        /// Falls back to the raw name when no loaded body has that name.
        /// </summary>
        private static string BodyName(string name) =>
            (FlightGlobals.GetBodyByName(name)?.bodyDisplayName ?? name).LocalizeRemoveGender();

        /// <summary>
        /// A missing experiment and contradictory atmosphere flags both map to the invalid label,
        /// matching the EnvironmentConfigurationInvalid rule in Evaluate.
        /// </summary>
        internal static string Atmosphere(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return KoffeeResearchDisplay.Unknown;
            ScienceExperiment experiment = ResearchAndDevelopment.GetExperiment(id);
            return Localizer.Format(experiment == null ||
                (experiment.requireAtmosphere && experiment.requireNoAtmosphere)
                ? "#Koffee_Environment_Invalid"
                : experiment.requireAtmosphere ? "#Koffee_Environment_Required"
                : experiment.requireNoAtmosphere ? "#Koffee_Environment_Absent"
                : "#Koffee_Environment_Unrestricted");
        }

        /// <summary>
        /// A solar capture takes precedence over the bound context and shows its captured body and
        /// situation. The situation key is built by concatenation, for example
        /// "#Koffee_Environment_Situation_SrfLanded".
        /// </summary>
        internal static string Context(ExperimentContainerState state)
        {
            if (state?.SolarCapture != null)
                return Localizer.Format(FlightGlobals.GetBodyByName(state.SolarCapture.Body)
                    ?.bodyDisplayName ?? state.SolarCapture.BodyDisplayName).LocalizeRemoveGender() +
                       " / " + Localizer.Format("#Koffee_Environment_Situation_" + state.SolarCapture.Situation);
            if (state?.HasContextBinding != true) return Localizer.Format("#Koffee_Environment_NoContext");
            return BodyName(state.BoundBody) + " / " +
                   Localizer.Format("#Koffee_Environment_Situation_" + state.BoundSituation);
        }

        /// <summary>
        /// Shows the bound body and the biome's display name. If the body is no longer found, the
        /// raw stored biome is shown; if no biome was bound, the NoBiome label is shown.
        /// </summary>
        internal static string Surface(ExperimentContainerState state)
        {
            if (state?.HasSurfaceBinding != true) return Localizer.Format("#Koffee_Environment_NoBinding");
            CelestialBody body = FlightGlobals.GetBodyByName(state.SurfaceBody);
            string biome = state.SurfaceHasBiome
                ? body == null ? state.SurfaceBiome : ScienceUtil.GetBiomedisplayName(body, state.SurfaceBiome)
                : Localizer.Format("#Koffee_Environment_NoBiome");
            return BodyName(state.SurfaceBody) + " / " + biome;
        }
    }

    internal static class StationSurfaceContinuity
    {
        /// <summary>
        /// Holds what one observation saw: the vessel and protoVessel object identities, the loaded
        /// flag, the scene, the position and the universal time.
        /// </summary>
        private sealed class Observation
        {
            internal object Vessel;
            internal object Proto;
            internal bool Loaded;
            internal GameScenes Scene;
            internal double Latitude;
            internal double Longitude;
            internal double UT;
        }
        private static readonly Dictionary<Guid, Observation> observations =
            new Dictionary<Guid, Observation>();
        /// <summary>
        /// The game object the records belong to; Observe clears all records when
        /// HighLogic.CurrentGame is a different object.
        /// </summary>
        private static object game;
        internal static void Clear() => observations.Clear();
        /// <summary>
        /// For every Running, unfinished, context-bound run on the vessel, drops its record and
        /// rebases its checkpoint to now at the current body and situation. Loaded vessels go
        /// through their modules; unloaded vessels go through a snapshot read and write.
        /// </summary>
        internal static void Invalidate(Vessel vessel)
        {
            if (vessel == null) return;
            double now = Planetarium.GetUniversalTime();
            if (vessel.loaded)
            {
                foreach (ModuleKoffeeExperiment module in vessel.parts
                             .SelectMany(p => p.Modules.OfType<ModuleKoffeeExperiment>()))
                    if ((module.State?.HasContextBinding ?? false) &&
                        module.State.Status == ExperimentContainerStatus.Running &&
                        !module.State.WorkComplete())
                    {
                        // With the record gone, the next Observe for this run finds no previous
                        // entry and reports a break.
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
                    // Only parts whose prefab hosts the experiment module are read, and only
                    // states that read as Valid are touched.
                    bool host = proto.partPrefab?.Modules?.OfType<ModuleKoffeeExperiment>()
                                    .FirstOrDefault() != null;
                    if (!host || ExperimentContainerSnapshotAdapter.Read(proto,
                            ExperimentContainerSnapshotAdapter.ExperimentId(proto),
                            out ExperimentContainerState state,
                            out string _) != ExperimentContainerReadResult.Valid ||
                        state?.HasContextBinding != true ||
                        state.Status != ExperimentContainerStatus.Running ||
                        state.WorkComplete())
                        continue;
                    observations.Remove(state.RunId.Value);
                    // The rebased state is written back into the snapshot, and any write message
                    // is discarded.
                    ExperimentContainerSnapshotAdapter.Write(proto,
                        state.RebaseCheckpoint(now,
                            StationExperimentRuntime.CurrentBody(vessel),
                            StationExperimentRuntime.CurrentSituation(vessel)), out string _);
                }
            }
        }
        /// <summary>
        /// Returns true for runs without a context binding or run id. Otherwise it compares against
        /// the previous observation and then records the current one, so the first observation of a
        /// run returns false. For example, previous UT 100, now 150 and checkpoint 120 is
        /// continuous, but checkpoint 90 is not.
        /// </summary>
        internal static bool Observe(ExperimentContainerState state, Vessel vessel,
            double? observedUT = null, bool? loadedOverride = null)
        {
            if (!state.HasContextBinding || state.RunId == null) return true;
            if (!ReferenceEquals(game, HighLogic.CurrentGame))
            {
                observations.Clear();
                game = HighLogic.CurrentGame;
            }
            observations.TryGetValue(state.RunId.Value, out Observation previous);
            double ut = observedUT ?? Planetarium.GetUniversalTime();
            bool loaded = loadedOverride ?? vessel.loaded;
            // The same vessel and protoVessel objects, loaded flag and scene are required, and
            // time must not go backwards. Unloaded surface-bound vessels must also report exactly
            // the same latitude and longitude.
            bool continuous = previous != null && ReferenceEquals(previous.Vessel, vessel) &&
                              ReferenceEquals(previous.Proto, vessel.protoVessel) &&
                              previous.Loaded == loaded && ut >= previous.UT &&
                              state.LastCheckpointUT != null &&
                              state.LastCheckpointUT.Value >= previous.UT &&
                              previous.Scene == HighLogic.LoadedScene &&
                              (!state.HasSurfaceBinding || loaded ||
                               previous.Latitude == vessel.latitude &&
                               previous.Longitude == vessel.longitude);
            // The record is overwritten on every call whatever the result, so a break is reported
            // once and the next call can be continuous again.
            observations[state.RunId.Value] = new Observation
            { Vessel = vessel, UT = ut, Proto = vessel.protoVessel, Loaded = loaded,
              Scene = HighLogic.LoadedScene, Latitude = vessel.latitude, Longitude = vessel.longitude };
            return continuous;
        }
    }
}
