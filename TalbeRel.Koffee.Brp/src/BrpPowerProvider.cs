/*
 * Hooks station power and research accounting into Background Resource Processing (BRP) vessel
 * processors. A provider subscribes to BRP's record, state-update and restore events. On record it
 * notifies its restore queue, reconciles native converter module IDs in the saved snapshots,
 * writes live Komfort, emergency and experiment module state into those snapshots, and then makes
 * sure the processor carries its Komfort, emergency-generation and research converters. On each
 * state update, Komfort demand is published before research and engineering power. Restores are
 * only queued here and are drained by the static hooks, which reach every live provider through a
 * shared static set that the constructor fills and Dispose empties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BackgroundResourceProcessing;
using BackgroundResourceProcessing.Core;
using UnityEngine;

namespace TalbeRel.Koffee.Brp
{
    using ResourceConverter = BackgroundResourceProcessing.Core.ResourceConverter;
    /// <summary>
    /// Copies the live PersistentId of a matched BaseConverter into its saved module snapshot when
    /// the saved value is missing or zero. A conflicting nonzero, repeated or unparsable saved
    /// value is logged and left unchanged.
    /// </summary>
    internal static class BrpNativeIdentity
    {
        /// <summary>
        /// Holds vessel/part/module keys already warned about, so each conflict is logged once; the
        /// size check below stops adding keys once 2048 are held.
        /// </summary>
        private static readonly HashSet<string> warnings = new HashSet<string>(StringComparer.Ordinal);

        private static Game game;

        internal static void Preserve(BackgroundResourceProcessor processor)
        {
            // A different game object means a new or reloaded game, so earlier warning keys are
            // dropped and may be logged again.
            if (!ReferenceEquals(game, HighLogic.CurrentGame))
            {
                warnings.Clear();
                game = HighLogic.CurrentGame;
            }

            var vessel = processor.Vessel;
            if (vessel?.protoVessel?.protoPartSnapshots == null) return;
            foreach (var converter in processor.Converters)
            {
                // A converter can be tied to a live module only when it has both a flight ID and a
                // nonzero module ID.
                if (!converter.FlightId.HasValue || !converter.ModuleId.HasValue ||
                    converter.ModuleId.Value == 0) continue;
                var flightId = converter.FlightId.Value;
                var parts = vessel.parts
                    .Where(p => p != null && p.State != PartStates.DEAD && p.flightID == flightId)
                    .ToArray();
                // Exactly one living part must carry the flight ID; an absent or ambiguous match
                // is skipped.
                if (parts.Length != 1) continue;
                var part = parts[0];
                var modules = part.Modules.Cast<PartModule>()
                    .Where(m => m.PersistentId == converter.ModuleId.Value).ToArray();
                if (modules.Length != 1 || !(modules[0] is BaseConverter live)) continue;
                if (!EngineeringModuleFilter.Matches(live.GetType(), part.partInfo?.name ?? "",
                        live.UseSpecialistBonus, live.ExperienceEffect)) continue;
                var type = live.GetType().Name;
                // The module's position among same-class modules on the part pairs it with the
                // saved entry of the same moduleName. For example, the second of two converters of
                // one class maps to saved[1]. The count check below skips parts where the two
                // lists differ in length, since the positions would not line up.
                var sameType = part.Modules.Cast<PartModule>().Where(m => m.GetType() == live.GetType()).ToArray();
                var ordinal = Array.IndexOf(sameType, live);
                var snapshots = vessel.protoVessel.protoPartSnapshots.Where(p => p.flightID == part.flightID).ToArray();
                if (snapshots.Length != 1) continue;
                var saved = snapshots[0].modules.Where(m => m.moduleName == type).ToArray();
                if (ordinal < 0 || saved.Length != sameType.Length) continue;
                var snapshot = saved[ordinal];
                if (snapshot?.moduleValues == null) continue;
                var savedValues = snapshot.moduleValues.GetValues("persistentId");
                uint savedId = 0;
                // Conflict cases are more than one persistentId value, a value that
                // NumberStyles.None cannot parse (it rejects signs and whitespace), or a nonzero
                // value that differs from the live ID. A missing or zero value falls through and
                // is written.
                if (savedValues.Length > 1 || (savedValues.Length == 1 &&
                    (!uint.TryParse(savedValues[0], NumberStyles.None,
                        CultureInfo.InvariantCulture, out savedId) ||
                     (savedId != 0 && savedId != live.PersistentId))))
                {
                    var key = vessel.id + "/" + part.flightID + "/" + live.PersistentId;
                    if (warnings.Count < 2048 && warnings.Add(key))
                        Debug.LogWarning("[Koffee][BRPIdentity] Conflicting saved module identity left " +
                                         "untouched: " + key);
                    continue;
                }
                if (savedId == live.PersistentId) continue;
                // The change goes into a copy of the node, and the snapshot is then pointed at
                // that copy.
                var values = snapshot.moduleValues.CreateCopy();
                values.SetValue("persistentId",
                    live.PersistentId.ToString(CultureInfo.InvariantCulture), true);
                snapshot.moduleValues = values;
                if (EngineeringPowerDiagnostics.Enabled)
                    Debug.Log("[Koffee][BRPIdentity] Preserved recorded native module ID=" +
                              live.PersistentId.ToString(CultureInfo.InvariantCulture) + " vessel=" +
                              vessel.id + " part=" +
                              part.flightID.ToString(CultureInfo.InvariantCulture) + " module=" + type +
                              "#" + ordinal.ToString(CultureInfo.InvariantCulture) +
                              "; stock/BRP restore retains authority over the processing timestamp.");
            }
        }
    }

    public sealed class BrpPowerProvider : IStationBackgroundElectricity, IDisposable, IStationBackgroundSaveFlush
    {
        /// <summary>
        /// Lets the static hooks below reach every provider that has been created and not yet
        /// disposed.
        /// </summary>
        private static readonly HashSet<BrpPowerProvider> instances =
            new HashSet<BrpPowerProvider>();

        internal static void AfterInitialize(Vessel __instance)
        {
            // Iterates over a copy of the set, so a provider disposed during the loop does not
            // change the set being enumerated.
            foreach (var provider in instances.ToArray())
                provider.restores.AfterInitialize(__instance);
        }

        internal static void ContinueRestores()
        {
            foreach (var provider in instances.ToArray())
                provider.restores.Tick();
        }

        internal static void CancelRestores()
        {
            foreach (var provider in instances.ToArray()) provider.restores.Clear();
            EngineeringPowerPatches.ClearDiagnostics();
        }

        /// <summary>
        /// Vessel IDs already reported as lacking a processor. The error is logged once per vessel,
        /// and the ID is removed once a processor is found.
        /// </summary>
        private readonly HashSet<Guid> missing = new HashSet<Guid>();
        private readonly BrpRestoreQueue restores = new BrpRestoreQueue();

        /// <summary>
        /// Installs the power and emergency patches, registers this instance and subscribes to the
        /// three BRP events; Dispose undoes the registration and subscriptions.
        /// </summary>
        private BrpPowerProvider()
        {
            EngineeringPowerPatches.Install();
            EmergencyGeneration.Install();
            instances.Add(this);
            BackgroundResourceProcessor.onVesselRecord.Add(OnRecord);
            BackgroundResourceProcessor.onStateUpdate.Add(OnStateUpdate);
            BackgroundResourceProcessor.onVesselRestore.Add(OnRestore);
        }

        public static object Create() { return new BrpPowerProvider(); }

        /// <summary>
        /// Adds any missing converters first, then runs a background update so the processor's
        /// state is current at save time.
        /// </summary>
        public void FlushBeforeSave(Vessel vessel, double now)
        {
            Ensure(vessel, now);
            var processor = vessel.FindVesselModuleImplementing<BackgroundResourceProcessor>();
            processor?.UpdateBackgroundState();
        }

        public void Ensure(Vessel vessel, double now)
        {
            if (StationVesselScope.IsNaturalObject(vessel)) return;
            var processor = vessel.FindVesselModuleImplementing<BackgroundResourceProcessor>();
            if (processor == null)
            {
                if (missing.Add(vessel.id))
                    Debug.LogError("[Koffee] BRP selected at startup, but this vessel has no BRP processor; " +
                                   "background research is waiting: " + vessel.id);
                return;
            }
            missing.Remove(vessel.id);
            Ensure(processor, now);
            // A future deadline on every converter of an unloaded vessel means the processor was only recorded.
            // Run its background update once now so the new converters are taken into account.
            if (!vessel.loaded && processor.NextChangepoint > now &&
                processor.Converters.All(c => c.NextChangepoint > now))
                processor.UpdateBackgroundState();
        }

        /// <summary>
        /// Handles Komfort and emergency generation first. If a research converter already exists,
        /// it only reschedules that converter; otherwise it advances experiments to now and adds a
        /// new one.
        /// </summary>
        private static void Ensure(BackgroundResourceProcessor processor, double now)
        {
            if (StationVesselScope.IsNaturalObject(processor.Vessel)) return;
            EnsureKomfort(processor, now);
            EnsureEmergencyGeneration(processor, now);
            var existing = processor.Converters.FirstOrDefault(c => c.Behaviour is KoffeeResearchPowerBehaviour);
            if (existing?.Behaviour is KoffeeResearchPowerBehaviour existingResearch)
            {
                // When continuity is primed, clearing the inputs and setting the changepoint to
                // now makes the processor re-evaluate this converter straight away.
                if (existingResearch.PrimeContinuity(processor, now))
                {
                    existing.Inputs.Clear();
                    existing.NextChangepoint = now;
                    processor.MarkDirty();
                }
                // An unpaid experiment records its progress timestamp while inactive. Once the station
                // is power-positive, restart accounting from that recorded moment rather than from load.
                if (existingResearch.Idle && now > processor.LastChangepoint &&
                    processor.Vessel.protoVessel?.protoPartSnapshots != null &&
                    processor.Vessel.protoVessel.protoPartSnapshots.Any(p => p.modules.Any(m =>
                        m.moduleName == "ModuleKoffeeExperiment" && m.moduleValues.GetValue("state") == "Running")))
                {
                    existing.NextChangepoint = now;
                    processor.MarkDirty();
                }
                return;
            }
            // With no proto part snapshots, no research converter is added on this call.
            if (processor.Vessel.protoVessel?.protoPartSnapshots == null) return;

            // Move all sources first; the behaviour deliberately reports both ledgers as zero afterwards.
            var accounts = Accounts(processor);
            StationExperimentBackground.TickPowered(processor.Vessel, now, accounts, (g, a, b) => 0d);
            // The baseline is remembered at now, after the experiments have already been advanced
            // to now, so accounting starts from that moment.
            var behaviour = new KoffeeResearchPowerBehaviour
            {
                Vessel = processor.Vessel,
                AppliedUT = now
            };
            behaviour.RememberBaseline(now);
            // The converter is linked to all inventories, its inputs are cleared after linking,
            // and it is scheduled for now; the processor is then marked dirty so it re-evaluates.
            var converter = new ResourceConverter(behaviour) { Priority = -10 };
            processor.AddConverter(converter, new AddConverterOptions { LinkToAll = true });
            converter.Inputs.Clear();
            converter.NextChangepoint = now;
            processor.MarkDirty();
        }

        private static void EnsureKomfort(BackgroundResourceProcessor processor, double now)
        {
            var converter = processor.Converters.FirstOrDefault(c => c.Behaviour is KomfortPowerBehaviour);
            if (converter?.Behaviour is KomfortPowerBehaviour existing)
            {
                var newVessel = existing.Prime(processor.LastChangepoint);
                var thresholdChanged = existing.OptionsChanged(now);
                var pending = existing.PendingBoundary(now);
                // Reschedules whenever the behaviour was newly primed, its options changed, or it
                // reports a finite pending boundary. All four Komfort, research and emergency
                // converter kinds move together: with now=1000 and pending=1200 they get 1000,
                // while a newly primed vessel uses AppliedUT instead.
                if (newVessel || thresholdChanged || !double.IsPositiveInfinity(pending))
                {
                    foreach (var item in processor.Converters.Where(c =>
                        c.Behaviour is KomfortPowerBehaviour || c.Behaviour is KoffeeResearchPowerBehaviour ||
                        c.Behaviour is EmergencyGenerationBehaviour ||
                        c.Behaviour is EmergencyReactorGenerationBehaviour))
                        item.NextChangepoint = newVessel ? existing.AppliedUT : Math.Min(now, pending);
                    processor.MarkDirty();
                    // A valid future request must not become an exponentially backing-off “no progress” fault.
                    processor.SuppressNoProgressError();
                }
                return;
            }

            var behaviour = new KomfortPowerBehaviour
            {
                Vessel = processor.Vessel,
                AppliedUT = now
            };
            behaviour.Prime(now);
            var added = new ResourceConverter(behaviour) { Priority = -10 };
            processor.AddConverter(added, new AddConverterOptions { LinkToAll = true });
            added.Inputs.Clear();
            added.NextChangepoint = now;
            processor.MarkDirty();
        }

        private static void EnsureEmergencyGeneration(BackgroundResourceProcessor processor, double now)
        {
            // At most one emergency-generation converter is added per processor, and none when the
            // vessel has no captured emergency support.
            if (processor.Converters.Any(c => c.Behaviour is EmergencyGenerationBehaviour)) return;
            if (EmergencySupport.Capture(processor.Vessel).Count == 0) return;
            var behaviour = new EmergencyGenerationBehaviour { Vessel = processor.Vessel };
            var converter = new ResourceConverter(behaviour);
            processor.AddConverter(converter, new AddConverterOptions { LinkToAll = true });
            converter.NextChangepoint = now;
            processor.MarkDirty();
        }

        /// <summary>
        /// Order matters here. The restore queue hears of the record first, then native IDs are
        /// reconciled, then live module state is saved into snapshot copies, and only then are
        /// converters ensured at the processor's last changepoint.
        /// </summary>
        private void OnRecord(BackgroundResourceProcessor processor)
        {
            if (StationVesselScope.IsNaturalObject(processor.Vessel)) return;
            // BRP can legitimately record during load/reconciliation before the physical-part restore.
            restores.BeforeRecord(processor);
            BrpNativeIdentity.Preserve(processor);
            foreach (var snapshot in processor.Vessel.protoVessel?.protoPartSnapshots ??
                     Enumerable.Empty<ProtoPartSnapshot>())
            {
                var part = processor.Vessel.parts.FirstOrDefault(p => p.flightID == snapshot.flightID);
                if (part == null) continue;
                foreach (var module in part.Modules.OfType<ModuleKomfortService>())
                {
                    // Komfort services are paired with saved entries by their index among
                    // same-type modules; ElementAtOrDefault yields null when fewer entries are
                    // saved, and that module is skipped.
                    var index = part.Modules.OfType<ModuleKomfortService>().ToList().IndexOf(module);
                    var saved = snapshot.modules
                        .Where(m => m.moduleName == "ModuleKomfortService")
                        .ElementAtOrDefault(index);
                    if (saved != null) { var copy = saved.moduleValues.CreateCopy(); module.OnSave(copy); saved.moduleValues = copy; }
                }
                foreach (var module in part.Modules.OfType<ModuleEmergencySupport>())
                {
                    // Each emergency support module on the part saves into the first saved entry
                    // with this name.
                    var saved = snapshot.modules.FirstOrDefault(m => m.moduleName == "ModuleEmergencySupport");
                    if (saved != null) { var copy = saved.moduleValues.CreateCopy(); module.OnSave(copy); saved.moduleValues = copy; }
                    // Reactor state is also saved, but only for modules using the NFE reactor and
                    // only when both the live reactor and its saved entry are found.
                    if (!module.UsesNfeReactor) continue;
                    var reactor = EmergencyNfeReactor.Find(part);
                    var savedReactor = snapshot.modules.FirstOrDefault(m => m.moduleName == "ModuleSystemHeatFissionReactor");
                    if (reactor == null || savedReactor == null) continue;
                    var reactorCopy = savedReactor.moduleValues.CreateCopy();
                    reactor.OnSave(reactorCopy);
                    savedReactor.moduleValues = reactorCopy;
                }
                foreach (var module in part.Modules.OfType<ModuleKoffeeExperiment>())
                {
                    var saved = snapshot.modules.FirstOrDefault(m => m.moduleName == "ModuleKoffeeExperiment");
                    if (saved == null) continue;
                    var copy = saved.moduleValues.CreateCopy(); module.OnSave(copy); saved.moduleValues = copy;
                }
            }
            // Passing LastChangepoint instead of a current time makes any new converter start from
            // the processor's recorded moment.
            Ensure(processor, processor.LastChangepoint);
        }

        private void OnStateUpdate(BackgroundResourceProcessor processor, ChangepointEvent change)
        {
            if (StationVesselScope.IsNaturalObject(processor.Vessel)) return;
            // The restore queue is told of each publication before any behaviour publishes.
            restores.NewPublication(processor);
            // Publish demand before this processor's own pass so the paid duration delays research.
            foreach (var converter in processor.Converters)
                if (converter.Behaviour is KomfortPowerBehaviour komfort)
                    komfort.Publish(processor, change);
            foreach (var converter in processor.Converters)
                if (converter.Behaviour is KoffeeResearchPowerBehaviour research)
                    research.Publish(processor, change);
            EngineeringPowerPatches.Publish(processor, change);
        }

        /// <summary>
        /// Restores are only queued here; Tick and AfterInitialize do the work later.
        /// </summary>
        private void OnRestore(BackgroundResourceProcessor processor)
        {
            if (StationVesselScope.IsNaturalObject(processor.Vessel)) return;
            restores.Enqueue(processor);
        }

        /// <summary>
        /// Uses only vessel-level Koffee inventories (no module ID) that have a snapshot. Each
        /// account's priority is the owning part snapshot's resourcePriorityOffset, or 0 when no
        /// part snapshot matches the flight ID.
        /// </summary>
        internal static List<IResourceAccount> Accounts(BackgroundResourceProcessor processor)
        {
            return processor.Inventories.Where(i => !i.ModuleId.HasValue &&
                    i.ResourceName == "Koffee" && i.Snapshot != null)
                .Select(i => (IResourceAccount)new InventoryAccount(i,
                    processor.Vessel.protoVessel.protoPartSnapshots.FirstOrDefault(p => p.flightID == i.FlightId)
                        ?.resourcePriorityOffset ?? 0)).ToList();
        }

        /// <summary>
        /// Wraps a BRP inventory as an IResourceAccount for the experiment ticking code.
        /// </summary>
        private sealed class InventoryAccount : IResourceAccount
        {
            private readonly ResourceInventory inventory;
            public int Priority { get; }
            internal InventoryAccount(ResourceInventory inventory, int priority)
            {
                this.inventory = inventory;
                Priority = priority;
            }

            public double Amount
            {
                get { return inventory.Amount; }
                // Writes the amount, the original amount and the snapshot amount together, so the
                // processor and the saved snapshot both see the new value.
                set
                {
                    inventory.Amount = value;
                    inventory.OriginalAmount = value;
                    if (inventory.Snapshot != null) inventory.Snapshot.amount = value;
                }
            }

            public double Capacity { get { return inventory.MaxAmount; } }
            /// <summary>
            /// Withdrawal follows the snapshot's flow state and is refused when there is no
            /// snapshot.
            /// </summary>
            public bool CanWithdraw { get { return inventory.Snapshot?.flowState ?? false; } }
            public uint SourceId { get { return inventory.FlightId; } }
        }

        /// <summary>
        /// Clears this provider's queued restores as well as its registration and event
        /// subscriptions.
        /// </summary>
        public void Dispose()
        {
            instances.Remove(this);
            restores.Clear();
            BackgroundResourceProcessor.onVesselRecord.Remove(OnRecord);
            BackgroundResourceProcessor.onStateUpdate.Remove(OnStateUpdate);
            BackgroundResourceProcessor.onVesselRestore.Remove(OnRestore);
        }
    }
}
