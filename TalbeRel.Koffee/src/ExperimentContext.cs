/*
 * Carries out player commands on station experiment containers and keeps their runtime state in
 * step with flight-scene events. Every command first resolves the container through TryContainer,
 * which accepts either the container module itself or a manager module on the same loaded vessel,
 * and reports failure as false plus a localized error string. Start walks through a long chain of
 * checks before calling TryStartRun. The checks cover the assignment, scientist, environment, lab,
 * busy scientists, free lab slot, preparation, optional lid animation and engineer context. It
 * then takes either a stock-power path or a koffee session path. StationExperimentCoordinator
 * subscribes to game events to invalidate or clear shared static caches, and ticks the runtime on
 * every loaded vessel each physics frame.
 */
using Expansions.Serenity;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static TalbeRel.Koffee.ExperimentManagerService;
using static TalbeRel.Koffee.StationExperimentRuntime;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// Stateless entry points. Each command validates against the live vessel and delegates the
    /// actual state change to the container module's Try methods.
    /// </summary>
    internal static class StationExperimentCommands
    {
        /// <summary>
        /// The scientist must currently sit in the crew of the part whose persistent id is given,
        /// and that part must hold a lab supporting the experiment's capability. The final outcome
        /// and error text come from TryAssignScientist.
        /// </summary>
        internal static bool Assign(PartModule requester, Guid containerId, string kerbalName, uint laboratoryPersistentId,
            out string error)
        {
            // The default error is set before any check, so a false return from TryContainer still
            // carries a message.
            error = KSP.Localization.Localizer.Format("#Koffee_Station_Error_ContainerOrScientistNotFound");
            if (!TryContainer(requester, containerId, out var module, out var definition)) return false;
            // Only live parts with the requested persistent id are considered. If no lab module on
            // them supports the capability, part is null and the scientist lookup below yields
            // null.
            var part = module.part.vessel.parts
                .Where(part => part.State != PartStates.DEAD && part.persistentId == laboratoryPersistentId)
                .SelectMany(part => part.Modules.OfType<ModuleKoffeeLab>()).FirstOrDefault(candidate => candidate.Supports(definition.LabCapability))?.part;
            // Name matching is ordinal, so it is exact and case-sensitive.
            var scientist = part?.protoModuleCrew.FirstOrDefault(candidate => candidate != null && string.Equals(candidate.name, kerbalName, StringComparison.Ordinal));
            if (!ValidScientist(scientist, definition))
            {
                error = KSP.Localization.Localizer.Format("#Koffee_Station_Error_ScientistNotInLab");
                return false;
            }
            // A scientist already holding another container's assignment on this vessel is refused
            // before the module is asked to assign.
            if (ScientistAssignedElsewhere(module, kerbalName))
            {
                error = KSP.Localization.Localizer.Format("#Koffee_Station_Error_ScientistBusy");
                return false;
            }
            return module.TryAssignScientist(scientist, definition, laboratoryPersistentId, out error);
        }
        /// <summary>
        /// Only a container whose state reports Running can be paused or resumed. A null state also
        /// fails this check.
        /// </summary>
        internal static bool SetPaused(PartModule requester, Guid containerId, bool paused, out string error)
        {
            error = KSP.Localization.Localizer.Format("#Koffee_Station_Error_ContainerNotFound");
            if (!TryContainer(requester, containerId, out var module, out var definition)) return false;
            if (module.State?.Status != ExperimentContainerStatus.Running)
            {
                error = KSP.Localization.Localizer.Format("#Koffee_Station_Error_ContainerUnavailable");
                return false;
            }
            var now = Planetarium.GetUniversalTime();
            // Before a new manual pause, the vessel is ticked at the current time with electrical
            // accounting, so the runtime is brought up to now first. Resuming, or pausing an
            // already paused container, skips the tick.
            if (paused && !module.manuallyPaused)
                Tick(module.vessel, now, electricalMode: true);
            return module.TrySetPaused(paused, now, out error);
        }
        internal static bool ClearAssignment(PartModule requester, Guid containerId, out string error)
        {
            error = KSP.Localization.Localizer.Format("#Koffee_Station_Error_ContainerNotFound");
            // The && short-circuits. If the container is not found, error keeps the not-found text
            // and TryClearScientist is never called.
            return TryContainer(requester, containerId, out var module, out _) &&
                   module.TryClearScientist(out error);
        }
        /// <summary>
        /// preparedInstrument is null on a direct request. When it is supplied, it must still be
        /// the instrument the definition requires, and its clip must be open.
        /// </summary>
        internal static bool Start(PartModule requester, Guid containerId, out string error,
            Part preparedInstrument = null)
        {
            error = KSP.Localization.Localizer.Format("#Koffee_Station_Error_ContainerNotFound");
            if (!TryContainer(requester, containerId, out var module, out var definition)) return false;
            var vessel = module.part.vessel;
            var state = module.State;
            // HasAssignment != true also rejects a null state.
            if (state?.HasAssignment != true)
            {
                error = KSP.Localization.Localizer.Format("#Koffee_Station_Error_AssignScientist");
                return false;
            }
            // The lab is looked up only by the stored persistent id and is not filtered by
            // capability here. Capability is checked after the environment evaluation.
            var lab = vessel.parts
                .Where(part => part.State != PartStates.DEAD && part.persistentId == state.AssignedLaboratoryPersistentId)
                .SelectMany(part => part.Modules.OfType<ModuleKoffeeLab>()).FirstOrDefault();
            var scientist = lab?.part.protoModuleCrew?.FirstOrDefault(kerbal =>
                kerbal != null && string.Equals(kerbal.name, state.AssignedKerbalName, StringComparison.Ordinal));
            if (!ValidScientist(scientist, definition))
            {
                error = KSP.Localization.Localizer.Format("#Koffee_Station_Error_AssignedScientistInvalid");
                return false;
            }
            var body = CurrentBody(vessel);
            var situation = CurrentSituation(vessel);
            // Any pause reason other than None from the environment check blocks the start, and
            // its display text becomes the error.
            var pause = StationExperimentEnvironment.Evaluate(
                definition,
                state,
                vessel,
                situation,
                module.part,
                null);
            if (pause != StationExperimentPauseReason.None)
            {
                error = StationExperimentEquipment.PauseText(pause, definition);
                return false;
            }
            if (lab == null || !lab.Supports(definition.LabCapability))
            {
                error = KSP.Localization.Localizer.Format("#Koffee_Station_Error_AssignedLabUnavailable");
                return false;
            }
            // This collects lab slots already used by other unfinished running containers assigned
            // to the same lab part.
            var occupied = new HashSet<int>();
            foreach (var other in vessel.parts.SelectMany(part => part.Modules.OfType<ModuleKoffeeExperiment>()))
            {
                var otherState = other.State;
                // Containers are skipped when they are not running, have an id missing from the
                // catalog, or have finished their work. Such containers neither block the
                // scientist nor hold a slot.
                if (otherState?.Status != ExperimentContainerStatus.Running ||
                    !StationExperimentCatalogLoader.Current.TryGet(other.experimentID, out var otherDefinition) ||
                    otherState.WorkComplete()) continue;
                // The container being started is also enumerated. If it were itself running with
                // unfinished work, its own scientist would be reported as busy.
                if (string.Equals(otherState.AssignedKerbalName, state.AssignedKerbalName, StringComparison.Ordinal))
                {
                    error = KSP.Localization.Localizer.Format("#Koffee_Station_Error_ScientistBusy");
                    return false;
                }
                if (otherState.AssignedLaboratoryPersistentId == lab.part.persistentId &&
                    otherState.AssignedLaboratorySlot >= 0)
                    occupied.Add(otherState.AssignedLaboratorySlot);
            }
            // FirstOrDefault returns 0 when no free slot exists, so the next check re-tests the
            // slot. Example: capacity 2 with occupied {0} gives slot 1. With occupied {0,1} it
            // gives 0, which is occupied, so the start fails.
            var slot = Enumerable.Range(0, lab.StationSlotCapacity)
                .FirstOrDefault(candidate => !occupied.Contains(candidate));
            if (lab.StationSlotCapacity <= 0 || occupied.Contains(slot))
            {
                error = KSP.Localization.Localizer.Format("#Koffee_Station_Error_NoAssignedLabSlot");
                return false;
            }
            var now = Planetarium.GetUniversalTime();
            // The last argument tells the module whether the definition has a non-empty animation
            // clip.
            if (!module.TryPrepareResearch(now, out var hostDefinition, out var hostScientist, out var hostProfile, out _,
                    StationExperimentAnimationPreparation.Clip(definition) != ""))
            {
                error = KSP.Localization.Localizer.Format("#Koffee_Station_Error_ContainerNotReady");
                return false;
            }
            // An experiment with an animation clip needs the required instrument's lid open before
            // the run can start.
            if (StationExperimentAnimationPreparation.Clip(definition) != "")
            {
                // On this path the container must be Available, not already running or in any
                // other status.
                if (state.Status != ExperimentContainerStatus.Available)
                {
                    error = KSP.Localization.Localizer.Format("#Koffee_Station_Error_ContainerUnavailable");
                    return false;
                }
                // If a preparation is already pending for this container, the request counts as
                // accepted with an empty error, and nothing else is started.
                if (preparedInstrument == null &&
                    StationExperimentAnimationPreparation.Pending(module))
                {
                    error = "";
                    return true;
                }
                // An empty blocker string means the solar acquisition reports ready. Any other
                // value is turned into the error text.
                var blocker = StationSolarAcquisition.Readiness(
                    definition,
                    vessel,
                    module.part,
                    now,
                    false);
                if (blocker != "")
                {
                    error = StationSolarAcquisition.Error(blocker);
                    return false;
                }
                if (preparedInstrument == null)
                {
                    // Without an engineer context, checked here without updating it, the call
                    // fails here and leaves error as set by earlier steps.
                    if (Select(vessel, now, update: false, out _) == null) return false;
                    var instrument = StationExperimentReadings.RequiredInstrument(
                        definition,
                        vessel,
                        module.part);
                    // The animation module is looked up on the required instrument by the
                    // definition's clip name.
                    var animation = ModuleKoffeeExperimentAnimation.Find(
                        instrument,
                        StationExperimentAnimationPreparation.Clip(definition));
                    // If the lid is not open, the animation preparation is begun instead, and its
                    // result is returned as the result of Start.
                    if (animation?.Open != true)
                        return StationExperimentAnimationPreparation.Begin(requester, module, definition, out error);
                    // A lid that is already open is treated exactly like a prepared instrument.
                    preparedInstrument = instrument;
                }
                // This covers both paths. The prepared part must be the same object as the
                // currently required instrument, and its clip must still be open; otherwise the
                // start fails with the lid-closed error.
                if (!ReferenceEquals(preparedInstrument,
                    StationExperimentReadings.RequiredInstrument(definition, vessel, module.part)) ||
                    ModuleKoffeeExperimentAnimation.Find(
                        preparedInstrument,
                        StationExperimentAnimationPreparation.Clip(definition))?.Open != true)
                {
                    error = StationSolarAcquisition.Error("LidClosed");
                    return false;
                }
            }
            var hostSession = new StationKoffeeSession();
            // This Select call updates the engineer context. When none is found, reason selects
            // the localized pause message by appending it to the key prefix.
            var context = Select(vessel, now, update: true, out var reason);
            if (context?.Part == null)
            {
                error = KSP.Localization.Localizer.Format("#Koffee_Station_Pause_" + reason);
                return false;
            }
            // Null parts are dropped. If the engineer's part, the container part or the instrument
            // has a positive stock power rate, the run starts without a koffee session.
            var stockPowered = new[] { context.Part, module.part, StationExperimentReadings.RequiredInstrument(definition, vessel, module.part) }
                .Where(part => part != null)
                .Any(part => StationStockPower.Rate(part) > 0);
            if (stockPowered)
            {
                StationPowerPolicy.Observe(vessel, now);
                return module.TryStartRun(
                    now,
                    body,
                    situation,
                    slot,
                    out error);
            }
            // The engineer is matched by name in the vessel crew, and First throws if no crew
            // member has that name. Both session handles are using declarations and are disposed
            // when the method returns.
            using var manager = hostSession.Begin(
                vessel.GetVesselCrew().First(c => c.name == context.EngineerName),
                context.Part);
            using var scientistTransaction = hostSession.Begin(scientist, module.part);
            // If the manager cannot supply the team with koffee, the start is refused before
            // TryStartRun is called.
            if (!manager.EnsureTeam(scientistTransaction, now))
            {
                error = KSP.Localization.Localizer.Format("#Koffee_Manager_TeamNeedsKoffee");
                return false;
            }
            if (!module.TryStartRun(
                now,
                body,
                situation,
                slot,
                out error))
                return false;
            // The scientist transaction is committed only after TryStartRun succeeds. Every
            // earlier return disposes it uncommitted.
            scientistTransaction.Commit();
            return true;
        }

        /// <summary>
        /// Resolves the container and its catalog definition. Any failure leaves both outputs null,
        /// except that definition may stay null when the catalog lookup fails.
        /// </summary>
        private static bool TryContainer(PartModule requester, Guid id, out ModuleKoffeeExperiment module,
            out StationExperimentDefinition definition)
        {
            module = null;
            definition = null;
            var vessel = requester?.part?.vessel;
            // Only loaded vessels are accepted, so commands from unloaded vessels always fail.
            if (vessel == null || !vessel.loaded) return false;
            if (requester is ModuleKoffeeExperiment experiment)
            {
                // A container acting as its own requester must match the requested id, still
                // belong to the vessel, be on a live part and still be attached to that part.
                if (experiment.State?.ContainerId != id || !vessel.parts.Contains(experiment.part) ||
                    experiment.part.State == PartStates.DEAD || !experiment.part.Modules.OfType<ModuleKoffeeExperiment>().Contains(experiment))
                    return false;
                module = experiment;
            }
            else
            {
                // Any other requester must be a manager registered on the same vessel. It may then
                // address the first container on any of the vessel's parts whose state has the id.
                if (requester is not ModuleKoffeeExperimentManager manager || !Managers(vessel).Contains(manager)) return false;
                module = vessel.parts.SelectMany(part => part.Modules.OfType<ModuleKoffeeExperiment>()).FirstOrDefault(candidate =>
                    candidate.State?.ContainerId == id);
            }
            return module != null && StationExperimentCatalogLoader.Current.TryGet(module.experimentID, out definition);
        }
    }

    /// <summary>
    /// The addon is created for each flight scene start, not kept alive across scenes.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class StationExperimentCoordinator : MonoBehaviour
    {
        /// <summary>
        /// Holds the high-warp flag as it stood after the last warp-rate change, so OnWarp can see
        /// the previous rate.
        /// </summary>
        private bool wasHighWarp;
        private void Awake()
        {
            wasHighWarp = StationPowerPolicy.HighWarp;
            GameEvents.onVesselSituationChange.Add(OnSituation);
            GameEvents.onVesselSOIChanged.Add(OnBody);
            GameEvents.onGameStateLoad.Add(OnLoad);
            GameEvents.onVesselWasModified.Add(OnComposition);
            GameEvents.onPartDie.Add(OnPartChanged);
            // Part death is routed to two handlers, one for composition caches and one for thermal
            // diagnostics.
            GameEvents.onPartDie.Add(OnThermalPartDie);
            GameEvents.onPartUndock.Add(OnPartChanged);
            GameEvents.onPartCouple.Add(OnCouple);
            GameEvents.onPartActionUIDismiss.Add(OnDismiss);
            GameEvents.onTimeWarpRateChanged.Add(OnWarp);
        }
        /// <summary>
        /// Clears the shared static runtime caches and removes every handler added in Awake.
        /// </summary>
        private void OnDestroy()
        {
            StationExperimentAnimationPreparation.Clear();
            KomfortRuntime.Clear();
            StationPowerPolicy.Clear();
            StationStockPower.Clear();
            StationLaboratoryPower.Clear();
            GameEvents.onVesselSituationChange.Remove(OnSituation);
            GameEvents.onVesselSOIChanged.Remove(OnBody);
            GameEvents.onGameStateLoad.Remove(OnLoad);
            GameEvents.onVesselWasModified.Remove(OnComposition);
            GameEvents.onPartDie.Remove(OnPartChanged);
            GameEvents.onPartDie.Remove(OnThermalPartDie);
            GameEvents.onPartUndock.Remove(OnPartChanged);
            GameEvents.onPartCouple.Remove(OnCouple);
            GameEvents.onPartActionUIDismiss.Remove(OnDismiss);
            GameEvents.onTimeWarpRateChanged.Remove(OnWarp);
        }
        private void OnDismiss(Part part) => StationExperimentAnimationPreparation.Dismiss(part);
        /// <summary>
        /// Any warp change cancels pending animation preparations, then closes the interval on each
        /// loaded vessel at the current time.
        /// </summary>
        private void OnWarp()
        {
            StationExperimentAnimationPreparation.Clear();
            var now = Planetarium.GetUniversalTime();
            foreach (var vessel in FlightGlobals.Vessels.ToArray())
                if (vessel != null && vessel.loaded)
                {
                    // Power accounting closes the interval only when leaving a warp that was not high, or
                    // when the integration handles it; wasHighWarp still holds the rate from
                    // before this change.
                    StationExperimentRuntime.Tick(vessel, now, electricalMode: !wasHighWarp || StationDbsIntegration.Active);
                    StationLaboratoryPower.OnWarp(vessel);
                }

            // The stored flag is updated only after all vessels are ticked, so the electrical-mode
            // choice above uses the rate from before the change.
            wasHighWarp = StationPowerPolicy.HighWarp;
        }
        /// <summary>
        /// A change of situation or of sphere of influence invalidates surface continuity for that
        /// vessel only.
        /// </summary>
        private void OnSituation(GameEvents.HostedFromToAction<Vessel, Vessel.Situations> change) =>
            StationSurfaceContinuity.Invalidate(change.host);
        private void OnBody(GameEvents.HostedFromToAction<Vessel, CelestialBody> change) =>
            StationSurfaceContinuity.Invalidate(change.host);
        /// <summary>
        /// A change in vessel composition invalidates the komfort, animation preparation and
        /// equipment caches for that vessel, and drops its cached stock power data.
        /// </summary>
        private void OnComposition(Vessel vessel)
        {
            KomfortRuntime.Invalidate(vessel);
            StationExperimentAnimationPreparation.Invalidate(vessel);
            StationEquipmentContinuity.Invalidate(vessel);
            StationStockPower.Forget(vessel);
        }
        private void OnThermalPartDie(Part part) => KomfortThermalDiagnostics.Destroyed(part);
        private void OnPartChanged(Part part)
        { if (part?.vessel != null) OnComposition(part.vessel); }
        /// <summary>
        /// The source vessel is always invalidated. The target vessel is invalidated only when it
        /// differs, which avoids a second pass over the same vessel.
        /// </summary>
        private void OnCouple(GameEvents.FromToAction<Part, Part> change)
        {
            OnPartChanged(change.from);
            if (change.from?.vessel != change.to?.vessel) OnPartChanged(change.to);
        }
        /// <summary>
        /// Loading a game state resets every shared static cache, including the engineering service
        /// and both continuity caches, which OnDestroy does not clear.
        /// </summary>
        private void OnLoad(ConfigNode node)
        {
            EngineeringKoffeeService.Clear();
            KomfortRuntime.Clear();
            StationExperimentAnimationPreparation.Clear();
            StationSurfaceContinuity.Clear();
            StationEquipmentContinuity.Clear();
            StationPowerPolicy.Clear();
            StationStockPower.Clear();
            StationLaboratoryPower.Clear();
        }
        private void Update() => StationExperimentAnimationPreparation.Update();
        /// <summary>
        /// The vessel list is copied with ToArray, so ticking cannot disturb the enumeration if the
        /// list changes. The background driver runs after all loaded vessels are ticked.
        /// </summary>
        private void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready) return;
            var now = Planetarium.GetUniversalTime();
            foreach (var vessel in FlightGlobals.Vessels.ToArray())
                if (vessel != null && vessel.loaded)
                    StationExperimentRuntime.Tick(vessel, now);
            StationExperimentBackgroundDriver.Update();
        }
    }
}
