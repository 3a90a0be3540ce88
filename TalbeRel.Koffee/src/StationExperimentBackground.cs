/*
 * Advances station experiments on unloaded vessels by working only on their saved part snapshots.
 * Each pass reads experiment containers and labs from the snapshots, sorts the containers by start
 * time and then container id, and allocates lab slots. It then checks each container's
 * eligibility, credits research weighted by comfort, scientist level and Koffee coverage, and
 * writes the new state back, finalizing a science result when the work is done. PowerPlan,
 * ActivatePoweredTeam and TickPowered form the powered path, where an authorize callback reports
 * funded seconds per interval. Three static fields are shared across all vessels: warned run ids,
 * logged container ids and a running failure count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KSP.Localization;
using UnityEngine;

namespace TalbeRel.Koffee
{
    internal static class StationExperimentBackground
    {
        /// <summary>
        /// Run ids that have already shown the Koffee depletion screen message; WarnKoffee adds to
        /// it and ForgetWarning removes from it, so each shortage is announced once per run until
        /// the team recovers.
        /// </summary>
        private static readonly HashSet<Guid> warnedRuns = new HashSet<Guid>();
        /// <summary>
        /// Container ids that have already logged an error through LogOnce; nothing shown ever
        /// removes from it, so each container logs at most one such error for as long as this
        /// static class lives.
        /// </summary>
        private static readonly HashSet<Guid> loggedContainers = new HashSet<Guid>();
        /// <summary>
        /// A counter that only grows: failed migrations, failed writes, failed finalizes and
        /// rejected checkpoints each add one. Only the difference before and after a call matters,
        /// which is how TickPowered detects failures.
        /// </summary>
        private static long publicationFailures;

        /// <summary>
        /// Works out which containers would earn research if powered, without spending anything. It
        /// opens Koffee transactions only to test that each team can be caffeinated, then disposes
        /// all of them uncommitted. It returns the work items, the consumer parts, the management
        /// factor and NextUT, which is the earliest time any assumption behind the plan changes.
        /// The stockLaboratory predicate, keyed by flight id, marks labs whose power is handled
        /// elsewhere.
        /// </summary>
        internal static StationBackgroundPowerPlan PowerPlan(
            Vessel vessel,
            double now,
            List<IResourceAccount> sources,
            Func<uint, bool> stockLaboratory)
        {
            // NextUT starts at the comfort boundary, and each later constraint can only lower it
            // through Math.Min. Example: a comfort boundary at 5000 and an engineering boundary at
            // 4200 leave 4200.
            var result = new StationBackgroundPowerPlan
            {
                NextUT = KomfortRuntime.NextBoundary(vessel, now)
            };
            // Null part entries are dropped here, so ReadLab and ReadExperiment never see them.
            // With no snapshot list at all, the plan carries only its initial NextUT.
            var parts = vessel.protoVessel?.protoPartSnapshots?.Where(p => p != null).ToList();
            if (parts == null)
                return result;
            // ReadLab returns null for parts that are not valid labs, and the Where filter removes
            // those before the cast.
            var labs = parts.Select(ReadLab).Where(l => l != null).Cast<BackgroundLab>().ToList();
            // Experiments are ordered by start time, with never-started ones last via
            // double.MaxValue, and then by container id, so slot allocation and Koffee spending
            // are deterministic across ticks. PowerPlan, ActivatePoweredTeam and TickCore all use
            // this same order.
            var persisted = parts.Select(ReadExperiment).Where(e => e != null).Cast<BackgroundExperiment>()
                .OrderBy(e => e.State.StartUT.GetValueOrDefault(double.MaxValue))
                .ThenBy(e => e.State.ContainerId)
                .ToList();
            // Slots are allocated over the same ordered list that TickCore uses, so the same
            // containers win the same slots in planning and in processing.
            var slots = Allocate(persisted, labs);
            StationExperimentPauseReason managerReason;
            // Without a manager no container can be eligible, so the plan is returned with no work
            // and NextUT set to the comfort boundary alone.
            var manager = ExperimentManagerService.SelectSnapshots(parts, now, out managerReason, true);
            if (manager == null)
                return result;
            result.Factor = EngineeringContribution.ManagementFactor(vessel, manager.EngineerName, now, true);
            result.NextUT = Math.Min(
                result.NextUT,
                EngineeringContribution.NextBoundary(vessel, manager.EngineerName, now));
            var body = StationExperimentRuntime.CurrentBody(vessel);
            var situation = StationExperimentRuntime.CurrentSituation(vessel);
            // Equipment comes from the snapshots here rather than from a live capture, which
            // matches what TickCore uses on the powered path, so eligibility agrees between the
            // plan and the tick.
            var equipment = SnapshotEquipment(parts);
            var koffee = new StationKoffeeSession();
            var transactions = new List<StationKoffeeSession.Transaction>();
            // Persistent ids of labs whose power is owned elsewhere. They are removed only after
            // the loop, so such a lab ends up outside Consumers even if another experiment added
            // it as a manager, container or equipment part.
            var powerOwners = new HashSet<uint>();
            try
            {
                foreach (var experiment in persisted)
                {
                    var state = experiment.State;
                    // The lab is found by the persistent id stored in the container, and the
                    // scientist by name among that lab part's crew. If the scientist is not aboard
                    // that lab, the result is null, and Eligible rejects it.
                    var lab = labs.FirstOrDefault(candidate => candidate.PersistentId == state.AssignedLaboratoryPersistentId);
                    var scientist = lab?.Part.protoModuleCrew
                        ?.FirstOrDefault(candidate => candidate?.name == state.AssignedKerbalName);
                    if (!Eligible(
                        experiment,
                        lab,
                        scientist,
                        slots,
                        manager,
                        vessel,
                        body,
                        situation,
                        equipment))
                        continue;
                    // Skips the cases in which Process would earn no points: a category that
                    // differs from the catalog, finished work, or a scientist profile that is
                    // missing or whose affinity no longer matches the stored one. The scientist is
                    // non-null here because Eligible has already checked it.
                    if (state.ResearchCategory != experiment.Definition.ScienceCategory
                        || state.WorkComplete()
                        || !KerbalSpecialtyScenario.TryGetScientistProfile(scientist.name, out var
                            profile)
                        || profile.Score(state.ResearchCategory.Value) != state.ResearchAffinity)
                        continue;
                    // The engineer's transaction is opened before the scientist's, the same order
                    // Process and ActivatePoweredTeam use, and both stay open until the finally
                    // block.
                    var engineer = koffee.Begin(manager.EngineerName, sources);
                    transactions.Add(engineer);
                    var activation = koffee.Begin(state.AssignedKerbalName, sources);
                    transactions.Add(activation);
                    // EnsureTeam is checked inside the open transactions so that a team which
                    // cannot be caffeinated adds no work and no power demand to the plan.
                    if (!engineer.EnsureTeam(activation, now))
                        continue;
                    // The hourly rate depends on the stored affinity, the scientist's current
                    // experience level and the time, and is then scaled by the projected comfort
                    // factor.
                    var rate = KoffeeResearchRates.RatePerHourAt(state.ResearchAffinity, scientist.experienceLevel, now)
                        * KomfortRuntime.ProjectedFactor(vessel, now);
                    // The seconds still needed at this rate to reach the required points from the
                    // accumulated ones. A result of zero or less means nothing is left to power,
                    // so no work item is added.
                    var remaining = StationResearchMath.RemainingSeconds(
                        state.ResearchPointsRequired,
                        state.AccumulatedResearchPoints,
                        rate);
                    if (remaining <= 0d)
                        continue;
                    // The stock-power question is asked by flight id, while powerOwners records
                    // the persistent id, because Consumers is cleaned by persistent id.
                    var sharedStock = stockLaboratory(lab.Part.flightID);
                    result.Work.Add(new StationBackgroundWork
                    {
                        ContainerId = state.ContainerId,
                        RunId = state.RunId.Value,
                        LaboratoryFlightId = lab.Part.flightID,
                        RemainingSeconds = remaining,
                        SharedStockLaboratory = sharedStock
                    });
                    // These three parts are optional consumers; only a non-stock lab is mandatory,
                    // and stock labs are removed from Consumers after the loop because their power
                    // is owned elsewhere.
                    result.Add(parts.FirstOrDefault(p => p.persistentId == manager.Id), laboratory: false);
                    // The experiment container itself is an optional consumer.
                    result.Add(experiment.Part, laboratory: false);
                    // The equipment part that the definition names; this is null when the
                    // definition names none or the catalog does not know it.
                    var required = StationExperimentCatalogLoader.EquipmentPart(
                        experiment.Definition.RequiredPartName);
                    // Among parts other than the container that match the required part info, the
                    // one with the lowest persistent id, then the lowest flight id, is picked, so
                    // the same part is chosen on every tick. When required is null or nothing
                    // matches, null is passed.
                    result.Add(
                        parts.Where(p => !ReferenceEquals(p, experiment.Part)
                                && required != null
                                && (p.partInfo ?? p.partPrefab?.partInfo) == required)
                            .OrderBy(p => p.persistentId)
                            .ThenBy(p => p.flightID)
                            .FirstOrDefault(),
                        laboratory: false);
                    if (!sharedStock)
                        result.Add(lab.Part, laboratory: true);
                    else
                        powerOwners.Add(lab.Part.persistentId);
                    // The plan must end no later than the moment either member's caffeinated
                    // window runs out, since the rate changes there.
                    foreach (var member in new[] { manager.EngineerName, state.AssignedKerbalName })
                        if (KerbalKoffeeScenario.Store.TryGetStart(member, out var activeStart)
                            && activeStart + KerbalWorkState.KaffeinatedDuration > now)
                            result.NextUT = Math.Min(result.NextUT, activeStart + KerbalWorkState.KaffeinatedDuration);
                }
            }
            finally
            {
                // Transactions are disposed in reverse order of Begin, so the session unwinds the
                // last opened reservation first; none are committed here, because this method only
                // plans.
                for (var i = transactions.Count - 1; i >= 0; i--)
                    transactions[i].Dispose();
            }
            // Done after the loop so that a later Add of the same part, through another
            // experiment, cannot restore a stock-powered lab as a consumer.
            foreach (var persistentId in powerOwners)
                result.Consumers.Remove(persistentId);
            // When the management factor is below one, the price boundary can change the cost of
            // the remaining consumers, so the plan must stop there too.
            if (result.Consumers.Count > 0 && result.Factor < 1d)
                result.NextUT = Math.Min(
                    result.NextUT,
                    KomfortRuntime.PriceBoundary(vessel, now));
            return result;
        }

        /// <summary>
        /// Buys the cups for containers that the power provider funded. Containers go in the
        /// standard order, and any container not in powered is skipped. No eligibility check is
        /// repeated here; membership in powered is the only filter.
        /// </summary>
        internal static void ActivatePoweredTeam(
            Vessel vessel,
            double now,
            List<IResourceAccount> sources,
            IReadOnlyCollection<Guid> powered)
        {
            var parts = vessel.protoVessel.protoPartSnapshots;
            StationExperimentPauseReason reason;
            // With no manager selected, no cups are bought for any container.
            var manager = ExperimentManagerService.SelectSnapshots(parts, now, out reason, true);
            if (manager == null)
                return;
            var koffee = new StationKoffeeSession();
            foreach (var experiment in parts.Select(ReadExperiment).Where(e => e != null).Cast<BackgroundExperiment>()
                .OrderBy(e => e.State.StartUT.GetValueOrDefault(double.MaxValue))
                .ThenBy(e => e.State.ContainerId))
            {
                // Only containers that the power provider funded are activated; the scientist
                // commits before the engineer, and both are committed only if the scientist's cup
                // could be ensured.
                if (!powered.Contains(experiment.State.ContainerId))
                    continue;
                // The using blocks dispose the scientist before the engineer, which is the reverse
                // of Begin. This matches the unwinding order in PowerPlan's finally block.
                using (var engineer = koffee.Begin(manager.EngineerName, sources))
                using (var scientist = koffee.Begin(experiment.State.AssignedKerbalName, sources))
                    if (scientist.Ensure(now))
                    {
                        scientist.Commit();
                        engineer.Commit();
                    }
            }
        }

        /// <summary>
        /// Indexes every part by its part info, falling back to the prefab's part info, together
        /// with the part and its persistent id. PowerPlan and the powered tick use this index
        /// instead of a live capture.
        /// </summary>
        private static StationEquipmentSnapshot SnapshotEquipment(IEnumerable<ProtoPartSnapshot> parts)
        {
            var equipment = new StationEquipmentSnapshot();
            foreach (var part in parts)
                equipment.Add(part.partInfo ?? part.partPrefab?.partInfo, part, part.persistentId);
            return equipment;
        }

        /// <summary>
        /// True only when every condition holds: the container is running and not manually paused,
        /// the named scientist is aboard the assigned lab and valid for the definition, a manager
        /// exists, and the lab supports the required capability. The allocator must also have given
        /// this container exactly the lab and slot stored in its state, and the body and the stock
        /// situation mask must allow the current context. Because &amp;&amp; short-circuits, the
        /// environment evaluation runs last and only when every cheaper check has passed.
        /// </summary>
        private static bool Eligible(
            BackgroundExperiment experiment,
            BackgroundLab lab,
            ProtoCrewMember scientist,
            IReadOnlyDictionary<Guid, StationSlotAllocation> slots,
            ExperimentManagerContext manager,
            Vessel vessel,
            string body,
            string situation,
            StationEquipmentSnapshot equipment)
        {
            var state = experiment.State;
            var definition = experiment.Definition;
            // This can be null for an id that research and development does not know, and the null
            // case is tested in the return expression before its situation mask is read.
            var experimentDefinition = ResearchAndDevelopment.GetExperiment(definition.Id);
            StationSlotAllocation allocation;
            return state.Status == ExperimentContainerStatus.Running
                && !ManuallyPaused(experiment.Part)
                && scientist != null
                && StationExperimentRuntime.ValidScientist(scientist, definition)
                && manager != null
                && lab != null
                && lab.Supports(definition.LabCapability)
                && slots.TryGetValue(state.ContainerId, out allocation)
                && allocation.LaboratoryId == state.AssignedLaboratoryPersistentId
                && allocation.Slot == state.AssignedLaboratorySlot
                && definition.AllowsBody(body)
                && experimentDefinition != null
                && StationSituationRules.Allowed(experimentDefinition.situationMask, situation)
                && StationExperimentEnvironment.Evaluate(
                    definition,
                    state,
                    vessel,
                    situation,
                    experiment.Part,
                    equipment) == StationExperimentPauseReason.None;
        }

        /// <summary>
        /// True when any module on the part is identified as the experiment module, by its module
        /// name or by its saved name value, and its manuallyPaused value parses as true. A missing
        /// or unparsable value counts as not paused.
        /// </summary>
        private static bool ManuallyPaused(ProtoPartSnapshot part)
        {
            return part.modules.Any(module =>
                (module.moduleName == "ModuleKoffeeExperiment"
                    || module.moduleValues?.GetValue("name") == "ModuleKoffeeExperiment")
                && bool.TryParse(module.moduleValues?.GetValue("manuallyPaused"), out var paused)
                && paused);
        }

        /// <summary>
        /// Ticks every unloaded vessel. The vessel list is copied with ToArray, so enumeration is
        /// not disturbed if the list changes during a tick. A non-finite time stops the whole pass.
        /// </summary>
        internal static void TickAll(double now)
        {
            if (!ExperimentContainerState.Finite(now))
                return;
            foreach (var vessel in FlightGlobals.Vessels.ToArray())
                if (vessel != null && !vessel.loaded)
                    Tick(vessel, now);
        }

        /// <summary>
        /// The entry point for one vessel on the unpowered path. Loaded vessels and natural objects
        /// are skipped.
        /// </summary>
        internal static void Tick(Vessel vessel, double now)
        {
            if (vessel == null || vessel.loaded || !ExperimentContainerState.Finite(now)
                || StationVesselScope.IsNaturalObject(vessel))
                return;
            // When an electricity provider is installed it drives the tick itself, through
            // TickPowered, so the unpowered path must not run as well.
            if (StationBackgroundElectricity.Provider != null)
            {
                StationBackgroundElectricity.Provider.Ensure(vessel, now);
                return;
            }
            TickCore(vessel, now);
        }

        /// <summary>
        /// Runs the shared tick with the caller's accounts and authorize callback, and reports
        /// whether that call avoided every counted failure.
        /// </summary>
        internal static bool TickPowered(Vessel vessel, double now, List<IResourceAccount> sources,
            Func<Guid, double, double, double> authorize)
        {
            var failures = publicationFailures;
            TickCore(vessel, now, sources, authorize);
            // publicationFailures only grows, so any failed migration, write or finalize during
            // this tick makes the powered tick report false.
            return publicationFailures == failures;
        }

        /// <summary>
        /// The shared per-vessel tick. It reads containers and labs, migrates each container's
        /// electricity state, and allocates slots. It then processes each container in start order
        /// with one Koffee session, and on productive powered ticks it may buy an extra engineer
        /// cup.
        /// </summary>
        private static void TickCore(Vessel vessel, double now, List<IResourceAccount> accounts = null,
            Func<Guid, double, double, double> authorize = null)
        {
            // A loaded vessel is only handled here when called from the powered path with an
            // authorize callback.
            if (vessel == null || (vessel.loaded && authorize == null) || !ExperimentContainerState.Finite(now)
                || StationVesselScope.IsNaturalObject(vessel))
                return;
            // Comfort is observed only on the unpowered path; on the powered path the caller
            // supplies the accounts.
            if (authorize == null)
            {
                var runtimeAccounts = KoffeeAccounts(
                    vessel.protoVessel?.protoPartSnapshots ?? new List<ProtoPartSnapshot>());
                KomfortRuntime.Observe(vessel, now, maintenanceAccounts: runtimeAccounts);
            }
            // An EVA vessel is skipped when DeadlyScenario.Members lists nobody for it.
            if (vessel == null || (vessel.isEVA && DeadlyScenario.Members(vessel).Length == 0))
                return;
            StationPowerPolicy.Observe(vessel, now);
            StationStockPower.Forget(vessel);
            var protoVessel = vessel.protoVessel;
            if (protoVessel?.protoPartSnapshots == null)
                return;
            var parts = protoVessel.protoPartSnapshots
                .Where(part => part != null)
                .ToList();
            var labs = parts.Select(ReadLab)
                .Where(lab => lab != null)
                .Cast<BackgroundLab>()
                .ToList();
            var persisted = parts
                .Select(ReadExperiment)
                .Where(experiment => experiment != null)
                .Cast<BackgroundExperiment>()
                .OrderBy(experiment => experiment.State.StartUT.GetValueOrDefault(double.MaxValue))
                .ThenBy(experiment => experiment.State.ContainerId)
                .ToList();
            // With no readable containers there is nothing to allocate, process or pay for.
            if (persisted.Count == 0)
                return;
            // Containers whose electricity migration fails are dropped from this tick and counted
            // as publication failures, so TickPowered reports the failure.
            persisted = persisted.Where(experiment =>
            {
                ExperimentContainerState migrated;
                if (StationBackgroundElectricity.Migrate(experiment.Part, experiment.State, now,
                    out migrated))
                {
                    // The migrated state replaces the in-memory state, so the allocation and
                    // processing below see it.
                    experiment.State = migrated;
                    return true;
                }
                publicationFailures++;
                return false;
            }).ToList();
            // Slots are allocated after migration, so a container dropped for a failed migration
            // neither holds nor blocks a slot this tick.
            var slots = Allocate(persisted, labs);
            var koffee = new StationKoffeeSession();
            // The powered path spends from the caller's accounts; otherwise every Koffee resource
            // in this vessel's snapshot parts is used.
            var sources = accounts ?? KoffeeAccounts(parts);
            StationExperimentPauseReason managerReason;
            // The manager may be null here. Eligible rejects a null manager, and managerReason is
            // then the last fallback pause reason, so Process reads manager only after Eligible
            // has passed.
            var manager = ExperimentManagerService.SelectSnapshots(parts, now, out managerReason, true);
            var body = StationExperimentRuntime.CurrentBody(vessel);
            var situation = StationExperimentRuntime.CurrentSituation(vessel);
            var equipment = authorize == null ? StationExperimentEquipment.Capture(vessel)
                : SnapshotEquipment(parts);
            // The sum is taken before processing to detect whether any container actually earned
            // time this tick.
            var checkpointedBefore = persisted.Sum(e => e.State.AccumulatedUT);
            // Containers run in start order with one shared session and the same accounts, so
            // earlier containers commit their cups before later ones are tried.
            foreach (var experiment in persisted)
                Process(
                    vessel,
                    experiment,
                    labs,
                    slots,
                    koffee,
                    sources,
                    manager,
                    managerReason,
                    body,
                    situation,
                    now,
                    equipment,
                    authorize);
            // The extra engineer cup is bought only on powered ticks that actually advanced
            // AccumulatedUT, while a manager exists, and only if the pool still covers the
            // scientists' cups plus one more activation. Example: 2 required cups at cost 1 needs
            // at least 3 Koffee available.
            if (authorize != null && persisted.Sum(e => e.State.AccumulatedUT) > checkpointedBefore
                && manager != null && EngineeringContribution.OptionalUseful(vessel, manager.EngineerName, now)
                && ResourcePayment.Available(sources) >=
                    (EngineeringContribution.RequiredScientistCups(vessel, now) + 1)
                    * KoffeeSettingsLoader.Current.ActivationCost)
            {
                // The plan is recomputed with no stock laboratories, so every lab counts as a
                // consumer; a zero rate means buying the optional cup would not speed up research.
                var plan = PowerPlan(vessel, now, sources, _ => false);
                if (plan.Rate > 0d)
                    using (var engineer = koffee.Begin(manager.EngineerName, sources))
                        if (engineer.Ensure(now))
                            engineer.Commit();
            }
        }

        /// <summary>
        /// Advances one container. A container that is not running is left alone. A category
        /// mismatch is logged once and left unwritten. Finished work is finalized. An ineligible
        /// container, or one without a verified research context, is checkpointed with zero
        /// progress and a pause reason. Any other container earns credit weighted by scientist
        /// level segments, funded fraction and comfort, and is published before any cup is
        /// committed.
        /// </summary>
        private static void Process(
            Vessel vessel,
            BackgroundExperiment experiment,
            IReadOnlyList<BackgroundLab> labs,
            IReadOnlyDictionary<Guid, StationSlotAllocation> slots,
            StationKoffeeSession koffee,
            List<IResourceAccount> sources,
            ExperimentManagerContext manager,
            StationExperimentPauseReason managerReason,
            string body,
            string situation,
            double now,
            StationEquipmentSnapshot equipment,
            Func<Guid, double, double, double> authorize = null)
        {
            var state = experiment.State;
            if (state.Status != ExperimentContainerStatus.Running)
                return;
            if (state.ResearchCategory != experiment.Definition.ScienceCategory)
            {
                // No write happens here, so the container stays unchanged and is skipped again on
                // every tick until its state or the catalog changes.
                LogOnce(
                    state.ContainerId,
                    "Background research category does not match its catalog definition.");
                return;
            }
            if (state.WorkComplete())
            {
                // Finished work is finalized with no transactions, so no Koffee is charged for it.
                Finalize(vessel, experiment, state, now, null);
                return;
            }
            var lab = labs.FirstOrDefault(candidate => candidate.PersistentId == state.AssignedLaboratoryPersistentId);
            // The scientist is found by an ordinal name comparison among the assigned lab's crew.
            var scientist = lab?.Part.protoModuleCrew
                ?.FirstOrDefault(candidate =>
                    candidate != null
                    && string.Equals(candidate.name, state.AssignedKerbalName, StringComparison.Ordinal));
            var definition = ResearchAndDevelopment.GetExperiment(experiment.Definition.Id);
            var manuallyPaused = ManuallyPaused(experiment.Part);
            // The environment reason and both continuity observations are computed before the
            // eligibility check, so the continuity observers are called on every tick that gets
            // this far, eligible or not.
            var equipmentReason = StationExperimentEnvironment.Evaluate(
                experiment.Definition,
                state,
                vessel,
                situation,
                experiment.Part,
                equipment);
            var equipmentContinuity = StationEquipmentContinuity.Observe(
                state,
                experiment.Definition,
                vessel,
                experiment.Part,
                equipment,
                now,
                loadedOverride: authorize != null ? false : (bool?)null);
            var surfaceContinuity = StationSurfaceContinuity.Observe(
                state,
                vessel,
                now,
                loadedOverride: authorize != null ? false : (bool?)null)
                && equipmentContinuity;
            // An ineligible container is checkpointed with zero progress; the pause reason is
            // chosen in order: manual pause, then execution rules, then equipment, then manager
            // reason.
            if (!Eligible(experiment, lab, scientist, slots, manager, vessel, body, situation, equipment))
            {
                // The checkpoint moves to now with no points and no covered seconds, and it keeps
                // the stored level. Warnings are cleared and a reason is reported only when this
                // write succeeds.
                if (Write(experiment, state.CheckpointResearch(now, 0d, 0d, false, body, situation,
                    state.CheckpointLevel), null))
                {
                    ForgetWarning(state);
                    var reason = manuallyPaused
                        ? StationExperimentPauseReason.ManuallyPaused
                        : StationExecutionRules.PrimaryReason(
                            true,
                            state.Status,
                            false,
                            state.HasAssignment,
                            scientist != null,
                            scientist != null
                                && StationExperimentRuntime.ValidScientist(scientist, experiment.Definition),
                            state.HasSlotBinding,
                            lab != null,
                            lab != null,
                            lab != null && lab.Supports(experiment.Definition.LabCapability),
                            scientist != null,
                            true,
                            slots.ContainsKey(state.ContainerId),
                            experiment.Definition.AllowsBody(body),
                            definition != null
                                && StationSituationRules.Allowed(definition.situationMask, situation));
                    if (reason == StationExperimentPauseReason.None)
                        reason = equipmentReason;
                    if (reason == StationExperimentPauseReason.None)
                        reason = managerReason;
                    StationExperimentNotifications.Observe(experiment.State, vessel.vesselName, reason);
                }
                return;
            }
            // With no previous checkpoint the interval starts at now, so it earns nothing.
            var checkpoint = state.LastCheckpointUT.GetValueOrDefault(now);
            // Any break in comfort continuity, surface or equipment continuity, verification, a
            // manager newer than the checkpoint, or a change of body or situation makes the
            // interval unverified; it then earns no credit and restarts from now.
            var uncheckpointed = !KomfortRuntime.Continuous(vessel, checkpoint, now)
                || !surfaceContinuity
                || !state.CheckpointVerified
                || manager.ValidSince > checkpoint
                || state.CheckpointBody != body
                || state.CheckpointSituation != situation;
            // The scientist's level is recorded before the level segments are requested, so the
            // segments include the current level.
            KerbalSpecialtyScenario.ObserveScientistLevelAtCheckpoint(scientist);
            // The level segments span from the checkpoint to now, or from now to now when the
            // interval is unverified. A missing profile, a changed affinity or unavailable
            // segments all produce a zero checkpoint and a ResearchContextUnverified notice.
            if (!KerbalSpecialtyScenario.TryGetScientistProfile(scientist.name, out var profile)
                || profile.Score(state.ResearchCategory.Value) != state.ResearchAffinity
                || !KerbalSpecialtyScenario.TryGetScientistLevelSegments(
                    scientist.name,
                    uncheckpointed ? now : checkpoint,
                    now,
                    out var segments))
            {
                if (Write(experiment, state.CheckpointResearch(now, 0d, 0d, false, body, situation,
                    state.CheckpointLevel), null))
                    StationExperimentNotifications.Observe(
                        experiment.State,
                        vessel.vesselName,
                        StationExperimentPauseReason.ResearchContextUnverified);
                return;
            }
            using (var engineer = koffee.Begin(manager.EngineerName, sources))
            using (var activations = koffee.Begin(state.AssignedKerbalName, sources))
            {
                // An unverified interval earns an empty credit. Otherwise ProcessWeighted walks
                // the level segments and splits them further at each comfort boundary given by the
                // last argument, asking the callback for points and covered work on each piece.
                var credit = uncheckpointed
                    ? new StationResearchCredit()
                    : StationResearchInterval.ProcessWeighted(
                        state.ResearchPointsRequired,
                        state.AccumulatedResearchPoints,
                        state.ResearchAffinity,
                        segments,
                        (from, to, remaining) =>
                        {
                            // The unpowered path always uses the full interval, so fraction stays
                            // 1.
                            var fraction = 1d;
                            if (authorize != null)
                            {
                                var funded = authorize(state.ContainerId, from, to);
                                // Funded seconds must be finite, non-negative and no more than the
                                // interval, with 1e-8 tolerance; anything else aborts processing.
                                // Example: 30 funded seconds of a 60 s interval gives fraction
                                // 0.5, which scales both points and covered work.
                                if (!ExperimentContainerState.Finite(funded) || funded < 0d || funded > to - from + 1e-8)
                                    throw new InvalidOperationException("Invalid background power coverage.");
                                // An interval with no funding returns empty coverage: no points
                                // and no work.
                                if (funded <= 0d)
                                    return new StationResearchCoverage();
                                // Math.Min absorbs the tolerance allowed above. Example:
                                // 60.000000005 funded seconds of a 60 s interval give a fraction
                                // of 1, not slightly more.
                                fraction = Math.Min(1d, funded / (to - from));
                            }
                            // Covered seconds are added up through the last callback, each piece
                            // scaled by the same funded fraction as the points.
                            double work = 0d;
                            // Points come from the team's coverage between from and to, limited by
                            // the remaining work. The rate for each piece is the fraction times
                            // the Koffee rate at the piece's start times the comfort integral over
                            // the piece.
                            var points = engineer.TeamCoverage(
                                activations,
                                from,
                                to,
                                remaining,
                                null,
                                (segmentStart, segmentEnd) => fraction * KoffeeResearchRates.At(segmentStart)
                                    * KomfortRuntime.Integral(vessel, segmentStart, segmentEnd, 0.25, 1d),
                                (segmentStart, segmentEnd) => work += fraction * (segmentEnd - segmentStart));
                            return new StationResearchCoverage(points, work);
                        },
                        ut => KomfortRuntime.NextBoundary(vessel, ut));
                // Progress counts as covered when power authorized it, when the work completed, or
                // when the team could be caffeinated for a fully covered or restarted interval.
                var hasCoveredProgress = authorize != null || credit.Complete
                    || ((uncheckpointed || credit.FullyCovered) && engineer.EnsureTeam(activations, now));
                // The new checkpoint carries the earned points, the covered seconds, the coverage
                // flag and the scientist's current experience level at now.
                var checkpointed = state.CheckpointResearch(
                    now,
                    credit.Points,
                    credit.CoveredSeconds,
                    hasCoveredProgress,
                    body,
                    situation,
                    scientist.experienceLevel);
                // An unchanged state despite earned points means the checkpoint was rejected; it
                // is counted as a failure and nothing is committed.
                if (ReferenceEquals(checkpointed, state) && credit.Points > 0d)
                {
                    publicationFailures++;
                    return;
                }
                // Exhausted means a verified powered interval earned no covered time without
                // completing; it is reported as a lack of power if the team can still be ensured.
                var exhausted = authorize != null && !uncheckpointed
                    && credit.CoveredSeconds == 0d && !credit.Complete;
                var teamEnsured = !exhausted || engineer.EnsureTeam(activations, now);
                // Completed work is finalized with both transactions. Either way, the manager is
                // named as responsible only when points were earned.
                var published = checkpointed.WorkComplete()
                    ? Finalize(vessel, experiment, checkpointed, now, activations, engineer,
                        credit.Points > 0d ? manager : null)
                    : Write(experiment, checkpointed, null, responsible: credit.Points > 0d ? manager : null);
                if (!published)
                    return;
                // Cups are committed only after publication succeeds, so a failed write leaves the
                // Koffee reserved but uncharged.
                if (credit.CoveredSeconds > 0d || (hasCoveredProgress && authorize == null))
                {
                    activations.Commit();
                    engineer.Commit();
                }
                // Progress or completion clears any standing warning; otherwise a depletion
                // warning is shown at most once per run.
                if (hasCoveredProgress || checkpointed.WorkComplete())
                    ForgetWarning(state);
                else
                    WarnKoffee(vessel, checkpointed);
                // A powered tick at the checkpoint itself (the baseline published before planning)
                // covers no time, so it reports no pause and no resumption.
                if (authorize == null || now > checkpoint)
                    StationExperimentNotifications.Observe(
                        experiment.State,
                        vessel.vesselName,
                        exhausted ? teamEnsured
                            ? StationExperimentPauseReason.NoElectricity
                            : StationExperimentPauseReason.TeamNeedsKoffee
                            : hasCoveredProgress ? StationExperimentPauseReason.None
                            : StationExperimentPauseReason.TeamNeedsKoffee);
            }
        }

        /// <summary>
        /// Turns a finished container into a science result and publishes it. The body is the bound
        /// body when the state has a context binding, otherwise the vessel's main body, at the
        /// vessel's current latitude and longitude. An exception anywhere outside the event
        /// listener counts as a failure, is logged once per container and returns false.
        /// </summary>
        private static bool Finalize(
            Vessel vessel,
            BackgroundExperiment experiment,
            ExperimentContainerState state,
            double now,
            StationKoffeeSession.Transaction activations,
            StationKoffeeSession.Transaction engineer = null,
            ExperimentManagerContext responsible = null)
        {
            try
            {
                var result = StationScienceResultFactory.Create(
                    state,
                    experiment.Definition,
                    state.HasContextBinding ? FlightGlobals.GetBodyByName(state.BoundBody) : vessel.mainBody,
                    vessel.latitude,
                    vessel.longitude,
                    experiment.Part.flightID,
                    now);
                // The state is written before the deployed event fires; a listener exception is
                // logged but does not undo the published result.
                var scienceData = new ConfigNode("ScienceData");
                // The science data is saved into its own node so that Write stores it together
                // with the final state in one call.
                result.Data.Save(scienceData);
                if (!Write(experiment, result.State, scienceData, responsible))
                    return false;
                StationExperimentNotifications.Observe(result.State, vessel.vesselName,
                    StationExperimentPauseReason.ResultAvailable);
                // Commits happen only after Write succeeded, so a failed finalize never charges
                // Koffee.
                activations?.Commit();
                engineer?.Commit();
                ForgetWarning(state);
                // The event gets its own try block, so a listener exception is not caught by the
                // outer block and is not counted as a publication failure.
                try
                {
                    GameEvents.OnExperimentDeployed.Fire(result.Data);
                }
                catch (Exception exception)
                {
                    Debug.LogError("[Koffee] Background station ScienceData was finalized, but an OnExperimentDeployed listener failed: "
                                   + exception);
                }
                return true;
            }
            catch (Exception exception)
            {
                publicationFailures++;
                LogOnce(state.ContainerId, "Background station experiment could not be finalized: " + exception);
                return false;
            }
        }

        /// <summary>
        /// Writes a state, and optionally science data, into the part snapshot with the responsible
        /// manager. On failure it counts the failure and logs the adapter's error, but only the
        /// first error ever logged for that container is shown.
        /// </summary>
        private static bool Write(
            BackgroundExperiment experiment,
            ExperimentContainerState state,
            ConfigNode scienceData,
            ExperimentManagerContext responsible = null)
        {
            string error;
            if (ExperimentContainerSnapshotAdapter.Write(experiment.Part, state, scienceData, out error,
                    responsible))
            {
                // The part is stamped and the in-memory state replaced only after a successful
                // write, keeping both in step with the snapshot.
                StationBackgroundElectricity.Stamp(experiment.Part);
                experiment.State = state;
                return true;
            }
            publicationFailures++;
            LogOnce(state.ContainerId, "Background station state was not written: " + error);
            return false;
        }

        /// <summary>
        /// Builds a container from a part snapshot, or returns null when the part is not a usable
        /// experiment. Exceptions are logged on every read rather than once, because this path does
        /// not use LogOnce.
        /// </summary>
        private static BackgroundExperiment ReadExperiment(ProtoPartSnapshot part)
        {
            try
            {
                // A part with no prefab or no prefab modules yields an empty array, so it fails
                // the one-module test below.
                var components = part.partPrefab?.Modules?.OfType<ModuleKoffeeExperiment>().ToArray()
                                 ?? Array.Empty<ModuleKoffeeExperiment>();
                StationExperimentDefinition definition;
                // Exactly one experiment module on the prefab and a known catalog id are required;
                // otherwise the part is ignored without logging.
                if (components.Length != 1
                    || string.IsNullOrWhiteSpace(ExperimentContainerSnapshotAdapter.ExperimentId(part))
                    || !StationExperimentCatalogLoader.Current.TryGet(
                        ExperimentContainerSnapshotAdapter.ExperimentId(part),
                        out definition))
                    return null;
                ExperimentContainerState state;
                string error;
                // The state is read against the catalog definition's id; only a Valid result with
                // a non-null state becomes a container.
                var result = ExperimentContainerSnapshotAdapter.Read(part, definition.Id, out state, out error);
                if (result != ExperimentContainerReadResult.Valid || state == null)
                {
                    // Only Invalid reads are logged; other non-valid results are skipped quietly.
                    if (result == ExperimentContainerReadResult.Invalid)
                        Debug.LogError("[Koffee] Background station container is disabled: " + error);
                    return null;
                }
                return new BackgroundExperiment(part, definition, state);
            }
            catch (Exception exception)
            {
                Debug.LogError("[Koffee] Background station container could not be read: " + exception);
                return null;
            }
        }

        /// <summary>
        /// Builds a lab from a part snapshot, or returns null when the part has no prefab or fails
        /// the module-count or persistent-id tests.
        /// </summary>
        private static BackgroundLab ReadLab(ProtoPartSnapshot part)
        {
            var prefab = part.partPrefab;
            if (prefab == null)
                return null;
            // A saved module counts as a lab module when its module name or its saved name value
            // matches, both compared ordinally; null modules and a null module list are skipped.
            var labs = (part.modules?.Where(module => module != null
                                                      && (string.Equals(module.moduleName, "ModuleKoffeeLab",
                                                              StringComparison.Ordinal)
                                                          || string.Equals(module.moduleValues?.GetValue("name"),
                                                              "ModuleKoffeeLab",
                                                              StringComparison.Ordinal)))
                             ?? Enumerable.Empty<ProtoPartModuleSnapshot>()).ToArray();
            var components = (prefab.Modules?.OfType<ModuleKoffeeLab>()
                              ?? Enumerable.Empty<ModuleKoffeeLab>()).ToArray();
            // A lab needs exactly one lab module in both snapshot and prefab and a non-zero
            // persistent id; if execution is unavailable it keeps its slots but supports no
            // capability.
            return labs.Length == 1 && components.Length == 1 && part.persistentId != 0u
                ? new BackgroundLab(
                    part,
                    prefab.CrewCapacity,
                    components[0].SnapshotExecutionAvailable(labs[0].moduleValues)
                        ? components[0].stationCapabilities
                        : "")
                : null;
        }

        /// <summary>
        /// Offers each lab as a slot source listing every capability enum value it supports. Only
        /// running, slot-bound, unfinished containers are requested, each with its stored lab and
        /// slot. The allocator's answer is then filtered to one slot per assigned Kerbal, in the
        /// order of experiments.
        /// </summary>
        private static Dictionary<Guid, StationSlotAllocation> Allocate(
            IEnumerable<BackgroundExperiment> experiments,
            IEnumerable<BackgroundLab> labs)
        {
            var sources = labs
                .Select(lab => new StationSlotSource(
                    lab.PersistentId,
                    lab.SlotCapacity,
                    ((StationLabCapability[])Enum.GetValues(typeof(StationLabCapability)))
                        .Where(lab.Supports)))
                .ToArray();
            var requests = experiments
                .Where(experiment => experiment.State.Status == ExperimentContainerStatus.Running
                    && experiment.State.HasSlotBinding
                    && !experiment.State.WorkComplete())
                .Select(experiment => new StationSlotRequest(
                    experiment.State.ContainerId,
                    experiment.Definition.LabCapability,
                    experiment.State.AssignedLaboratoryPersistentId,
                    experiment.State.AssignedLaboratorySlot))
                .ToArray();
            var result = new Dictionary<Guid, StationSlotAllocation>();
            var allocations = StationSlotAllocator.Allocate(requests, sources);
            // Each assigned Kerbal may hold only one slot; later experiments for the same name, in
            // start order, get none and are ineligible.
            var scientists = new HashSet<string>(StringComparer.Ordinal);
            // The filter runs after allocation, so a slot dropped for a duplicate Kerbal is not
            // reassigned this tick. Example: if two containers name the same Kerbal and both get
            // slots, only the earlier-started one keeps its slot.
            foreach (var experiment in experiments)
                if (allocations.TryGetValue(experiment.State.ContainerId, out var allocation)
                    && scientists.Add(experiment.State.AssignedKerbalName))
                    result.Add(experiment.State.ContainerId, allocation);
            return result;
        }

        /// <summary>
        /// Creates one account for each resource snapshot named exactly Koffee on any part; parts
        /// without resources add none.
        /// </summary>
        private static List<IResourceAccount> KoffeeAccounts(IEnumerable<ProtoPartSnapshot> parts)
        {
            return parts.SelectMany(part => (part.resources
                        ?? Enumerable.Empty<ProtoPartResourceSnapshot>())
                    .Where(resource => resource != null
                                       && string.Equals(resource.resourceName, "Koffee",
                                           StringComparison.Ordinal))
                    .Select(resource => (IResourceAccount)new ProtoResourceAccount(part, resource)))
                .ToList();
        }

        private static void WarnKoffee(Vessel vessel, ExperimentContainerState state)
        {
            // Warning once per run id; ForgetWarning clears it so a later shortage warns again.
            if (!state.RunId.HasValue || !warnedRuns.Add(state.RunId.Value))
                return;
            // The display name is used when present, and the internal name otherwise.
            var name = string.IsNullOrEmpty(state.AssignedKerbalDisplayName)
                ? state.AssignedKerbalName
                : state.AssignedKerbalDisplayName;
            var message = Localizer.Format("#Koffee_Station_BackgroundKoffeeDepleted", name, vessel.vesselName ?? "");
            try
            {
                // The run is already recorded in warnedRuns before this call, so if posting the
                // message fails, the failure is logged and the run still counts as warned.
                ScreenMessages.PostScreenMessage(message, 8f, ScreenMessageStyle.UPPER_LEFT);
            }
            catch (Exception exception)
            {
                Debug.LogError("[Koffee] Could not display background Koffee warning: " + exception);
            }
        }

        private static void ForgetWarning(ExperimentContainerState state)
        {
            if (state.RunId.HasValue)
                warnedRuns.Remove(state.RunId.Value);
        }

        /// <summary>
        /// Logs the message only the first time a container id is seen here, so later and different
        /// messages for the same container are dropped.
        /// </summary>
        private static void LogOnce(Guid containerId, string message)
        {
            if (loggedContainers.Add(containerId))
                Debug.LogError("[Koffee] " + message);
        }

        /// <summary>
        /// Pairs a part snapshot with its catalog definition and current state. State is settable
        /// so that migration and successful writes replace it in place for the rest of the tick.
        /// </summary>
        private sealed class BackgroundExperiment
        {
            internal BackgroundExperiment(
                ProtoPartSnapshot part,
                StationExperimentDefinition definition,
                ExperimentContainerState state)
            {
                Part = part;
                Definition = definition;
                State = state;
            }

            internal ProtoPartSnapshot Part { get; }
            internal StationExperimentDefinition Definition { get; }
            internal ExperimentContainerState State { get; set; }
        }

        /// <summary>
        /// Wraps a lab part with its slot capacity and its capability string; the string is empty
        /// when execution is unavailable.
        /// </summary>
        private sealed class BackgroundLab
        {
            private readonly string capabilities;

            internal BackgroundLab(ProtoPartSnapshot part, int crewCapacity, string capabilities)
            {
                Part = part;
                SlotCapacity = StationLabRules.SlotCapacity(crewCapacity);
                // A null capability string is stored as empty, which supports no capability.
                this.capabilities = capabilities ?? "";
            }

            internal ProtoPartSnapshot Part { get; }
            internal uint PersistentId => Part.persistentId;
            internal int SlotCapacity { get; }

            internal bool Supports(StationLabCapability capability)
            {
                // Capabilities are matched by exact enum name, separated by commas, semicolons or
                // spaces; an empty string supports nothing.
                return capabilities.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Any(value => string.Equals(value, capability.ToString(), StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Presents a saved resource snapshot as a resource account. Setting Amount writes straight
        /// into the snapshot's amount field, so spending changes the saved vessel.
        /// </summary>
        private sealed class ProtoResourceAccount : IResourceAccount
        {
            private readonly ProtoPartSnapshot part;
            private readonly ProtoPartResourceSnapshot resource;

            internal ProtoResourceAccount(ProtoPartSnapshot part, ProtoPartResourceSnapshot resource)
            {
                this.part = part;
                this.resource = resource;
            }

            public double Amount
            {
                get => resource.amount;
                set => resource.amount = value;
            }

            public double Capacity => resource.maxAmount;
            /// <summary>
            /// Only resources with flow enabled can be withdrawn.
            /// </summary>
            public bool CanWithdraw => resource.flowState;
            /// <summary>
            /// Priority is the part's resource priority offset, and SourceId is the part's flight
            /// id.
            /// </summary>
            public int Priority => part.resourcePriorityOffset;
            public uint SourceId => part.flightID;
        }
    }
}
