/*
 * Lowers the ElectricCharge cost of drills, converters and labs run by Background Resource
 * Processing, based on the engineer assigned to each, through Harmony postfixes on its behaviours.
 * Install wires GetResources to Adjust, which scales the EC inputs and pulls the next changepoint
 * forward. It wires OnRatesComputed to Boundary, which rebuilds the recipe and forces a re-solve
 * when EC demand has moved. TryWorker, used by all three paths, maps a live behaviour to its proto
 * part and picks the engineer. Publish handles a changepoint event: it buys Coffee for engineers
 * when that raises their contribution, and can log readings that Adjust stored in a static
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BackgroundResourceProcessing;
using BackgroundResourceProcessing.Behaviour;
using BackgroundResourceProcessing.Core;
using HarmonyLib;
using UnityEngine;

namespace TalbeRel.Koffee.Brp
{
    using ResourceConverter = BackgroundResourceProcessing.Core.ResourceConverter;
    internal static class EngineeringPowerPatches
    {
        /// <summary>
        /// Latest diagnostic reading per behaviour, written by Adjust and read by Publish. Entries
        /// stay until ClearDiagnostics runs or Adjust resets the dictionary at 2048 entries.
        /// </summary>
        static readonly Dictionary<ConverterBehaviour, DiagnosticRecipe> diagnosticRecipes =
            new Dictionary<ConverterBehaviour, DiagnosticRecipe>();

        /// <summary>
        /// Record of one Adjust call, kept for logging. Game records which game wrote it, so
        /// Publish ignores readings left from another game. Level stays -1 when the engineer is not
        /// found among the vessel's crew.
        /// </summary>
        sealed class DiagnosticRecipe
        {
            internal Game Game;
            internal string Engineer = "";
            internal EngineeringAffinity Affinity;
            internal double UT, Nominal, Adjusted, Saving, Komfort;
            internal int Score, Level = -1;
            internal bool Coffee;
        }

        static Harmony harmony;

        internal static void ClearDiagnostics() => diagnosticRecipes.Clear();

        /// <summary>
        /// A second call returns early because the Harmony instance is kept.
        /// AccessTools.DeclaredMethod only finds a method declared on that exact type, so each
        /// owner listed must declare its own override.
        /// </summary>
        internal static void Install()
        {
            if (harmony != null)
                return;
            harmony = new Harmony("TalbeRel.Koffee.Brp.Engineering");
            foreach (var owner in new[] { typeof(ConstantConverter), typeof(ResourceRelativeBehaviour) })
            {
                harmony.Patch(AccessTools.DeclaredMethod(owner, "GetResources"), postfix: new HarmonyMethod(
                    typeof(EngineeringPowerPatches), nameof(Adjust)));
            }
            foreach (var owner in new[] { typeof(ConverterBehaviour), typeof(ResourceRelativeBehaviour) })
            {
                harmony.Patch(
                    AccessTools.DeclaredMethod(owner, "OnRatesComputed"),
                    postfix: new HarmonyMethod(typeof(EngineeringPowerPatches), nameof(Boundary)));
            }
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(Vessel), "Initialize", new[] {
                    typeof(bool), typeof(bool), typeof(bool), typeof(bool) }),
                postfix: new HarmonyMethod(typeof(BrpPowerProvider), nameof(BrpPowerProvider.AfterInitialize)));
        }

        /// <summary>
        /// Postfix to GetResources that rewrites the recipe BRP just built. For example, a saving
        /// of 0.25 turns an ElectricCharge input of 2 EC/s into 1.5 EC/s, while other inputs keep
        /// their ratio. Without a worker the recipe is returned unchanged, apart from the
        /// diagnostic record.
        /// </summary>
        static void Adjust(ConverterBehaviour __instance, VesselState state, ref ConverterResources __result)
        {
            var vessel = __instance.Vessel;
            // With no inputs or no vessel there is nothing to scale or record.
            if (__result.Inputs == null || vessel == null) return;
            bool found = TryWorker(__instance, state.CurrentTime, out var name, out var affinity);
            double saving = found
                ? EngineeringContribution.Savings(vessel, name, affinity, state.CurrentTime, true) : 0;
            if (EngineeringPowerDiagnostics.Enabled && (
                    __instance.SourceModule == "ModuleResourceConverter" ||
                    __instance.SourceModule == "ModuleResourceHarvester" ||
                    __instance.SourceModule == "ModuleScienceConverter"))
            {
                // Keeps memory bounded by dropping every reading at once rather than evicting
                // single entries.
                if (diagnosticRecipes.Count >= 2048)
                    diagnosticRecipes.Clear();
                int score = 0;
                // Used only to report the stock experience level, and null when no crew member has
                // that name.
                var crew = vessel.protoVessel?.protoPartSnapshots
                    ?.SelectMany(p => p.protoModuleCrew)
                    .FirstOrDefault(c => c.name == name);
                if (KerbalSpecialtyScenario.TryGetEngineerProfile(name, out var diagnosticProfile))
                    score = diagnosticProfile.Score(affinity);
                // Sums every EC input before the saving, so Adjusted matches what the scaling
                // below produces.
                double nominal = __result.Inputs
                    .Where(r => r.ResourceName == "ElectricCharge")
                    .Sum(r => r.Ratio);
                diagnosticRecipes[__instance] = new DiagnosticRecipe {
                    Game = HighLogic.CurrentGame,
                    Engineer = name, Affinity = affinity, UT = state.CurrentTime,
                    Nominal = nominal, Adjusted = nominal * (1 - saving), Saving = saving,
                    Score = score, Level = crew != null ? crew.experienceLevel : -1,
                    Coffee = found &&
                        EngineeringContribution.CoffeeAt(vessel, name, state.CurrentTime),
                    Komfort = found ?
                        KomfortRuntime.ProjectedFactor(vessel, state.CurrentTime) : 1d
                };
            }
            if (!found)
                return;
            // The scaled recipe only holds until the Komfort price or the engineer's contribution
            // changes, so the changepoint is clamped to both. Math.Min keeps any earlier
            // changepoint BRP already set.
            __result.NextChangepoint = Math.Min(
                __result.NextChangepoint,
                KomfortRuntime.PriceBoundary(vessel, state.CurrentTime));
            __result.Inputs = __result.Inputs.Select(r => r.ResourceName == "ElectricCharge"
                ? new ResourceRatio(r.ResourceName, r.Ratio * (1 - saving), r.DumpExcess, r.FlowMode) : r).ToList();
            __result.NextChangepoint = Math.Min(__result.NextChangepoint,
                EngineeringContribution.NextBoundary(vessel, name, state.CurrentTime));
        }

        /// <summary>
        /// Postfix to OnRatesComputed. The filter lets through only the exact types and source
        /// modules that TryWorker handles. Calling GetResources here runs Adjust again, so
        /// comparing its EC total with the converter's stored inputs shows whether the saving
        /// changed at this time.
        /// </summary>
        static void Boundary(
            ConverterBehaviour __instance,
            BackgroundResourceProcessor processor,
            ResourceConverter converter,
            ConverterBehaviour.RateCalculatedEvent evt)
        {
            if ((__instance.GetType() != typeof(ConstantConverter) ||
                    (__instance.SourceModule != "ModuleResourceHarvester" &&
                     __instance.SourceModule != "ModuleResourceConverter")) &&
                (__instance.GetType() != typeof(ResourceRelativeBehaviour) ||
                    __instance.SourceModule != "ModuleScienceConverter"))
                return;
            // Komfort is solver-visible demand, not reactive reporting. Feed the
            // BRP-selected Komfort rate into the Komfort forecast before recipe prices
            // or EC loss are evaluated at this same CurrentTime.
            var komfortConverter = processor.Converters.FirstOrDefault(
                c => c.Behaviour is KomfortPowerBehaviour);
            if (komfortConverter != null)
                KomfortRuntime.Forecast(__instance.Vessel, komfortConverter.Rate);
            var after = __instance.GetResources(processor.GetVesselState(evt.CurrentTime));
            double before = converter.Inputs
                .Where(r => r.Value.ResourceName == "ElectricCharge")
                .Sum(r => r.Value.Ratio);
            double value = after.Inputs?.Where(r => r.ResourceName == "ElectricCharge")
                .Sum(r => r.Ratio) ?? 0;
            // A difference above 1e-9 sets the changepoint to now and marks the processor dirty,
            // so BRP re-solves with the new recipe. The no-progress error is suppressed because
            // this re-solve happens at the same time.
            if (Math.Abs(before - value) > 1e-9) { converter.NextChangepoint = evt.CurrentTime;
                processor.MarkDirty(); processor.SuppressNoProgressError(); return; }
            // Only a changepoint later than now is taken from the fresh recipe, so the converter
            // is never handed one that lies at or before the current time.
            if (after.NextChangepoint > evt.CurrentTime)
                converter.NextChangepoint = Math.Min(converter.NextChangepoint, after.NextChangepoint);
            if (TryWorker(__instance, evt.CurrentTime, out var name, out var affinity))
                converter.NextChangepoint = Math.Min(converter.NextChangepoint,
                    EngineeringContribution.NextBoundary(__instance.Vessel, name, evt.CurrentTime));
        }

        /// <summary>
        /// Finds the engineer working this behaviour at ut. It returns true with a non-empty name,
        /// or false with name left "". Affinity comes out as Systems for labs, Extraction for
        /// drills and Refining for converters.
        /// </summary>
        static bool TryWorker(
            ConverterBehaviour behaviour,
            double ut,
            out string name,
            out EngineeringAffinity affinity)
        {
            name = "";
            // Systems is the affinity left for lab behaviours; drills and converters overwrite it
            // below.
            affinity = EngineeringAffinity.Systems;
            var vessel = behaviour.Vessel;
            if (vessel?.protoVessel?.protoPartSnapshots == null) return false;
            // SourceModule alone is ambiguous on multi-drill/converter/lab vessels.
            // Retain BRP's native ConsumerId through the per-vessel processor so
            // this live behaviour maps to exactly one proto part.
            var processor = vessel.FindVesselModuleImplementing<BackgroundResourceProcessor>();
            // native is null when the processor is missing or does not list this behaviour. Then
            // no snapshot matches, part stays null, and every branch below returns false.
            var native = processor?.Converters.FirstOrDefault(c => c.Behaviour == behaviour);
            var snapshot = vessel.protoVessel.protoPartSnapshots.FirstOrDefault(
                p => p.flightID == native?.FlightId);
            // Prefers the snapshot's partPrefab and falls back to the prefab on its part info.
            var part = snapshot?.partPrefab ?? snapshot?.partInfo?.partPrefab;
            if (behaviour.GetType() == typeof(ResourceRelativeBehaviour) &&
                behaviour.SourceModule == "ModuleScienceConverter")
            {
                // BRP can have duplicate component instances during vessel
                // transition/packing. Require the native per-consumer record,
                // Lab part/module identity and support on this resource instance.
                if (part == null ||
                    !part.Modules.OfType<ModuleKoffeeLab>().Any() ||
                    !part.Modules.OfType<ModuleScienceConverter>()
                        .Any(m => m.GetType() == typeof(ModuleScienceConverter)))
                    return false;
                // Whatever SelectSnapshots returns for ut supplies the engineer's name; the pause
                // reason is not read.
                var pauseReason = default(StationExperimentPauseReason);
                var science = ExperimentManagerService.SelectSnapshots(
                    vessel.protoVessel.protoPartSnapshots, ut, out pauseReason, false);
                name = science?.EngineerName ?? "";
                return !string.IsNullOrEmpty(name);
            }
            if (behaviour.GetType() != typeof(ConstantConverter)) return false;
            string skill;
            EngineeringModuleFamily family;
            if (behaviour.SourceModule == "ModuleResourceHarvester") {
                affinity = EngineeringAffinity.Extraction; family = EngineeringModuleFamily.ResourceHarvester;
                skill = "DrillSkill";
            } else if (behaviour.SourceModule == "ModuleResourceConverter") {
                affinity = EngineeringAffinity.Refining; family = EngineeringModuleFamily.ResourceConverter;
                skill = "ConverterSkill";
            } else return false;
            // Takes the part name from the snapshot first, then from the prefab; it is "" when
            // neither is known.
            var partName = snapshot?.partInfo?.name ?? part?.partInfo?.name ?? "";
            if (!EngineeringTargetLoader.Current.Matches(family, partName, skill))
                return false;
            // The exact type check excludes subclasses of the stock modules. The module must also
            // grant the specialist bonus through the same skill.
            var expected = family == EngineeringModuleFamily.ResourceHarvester
                ? typeof(ModuleResourceHarvester) : typeof(ModuleResourceConverter);
            if (part == null || !part.Modules.OfType<BaseConverter>().Any(m =>
                    m.GetType() == expected && m.UseSpecialistBonus && m.ExperienceEffect == skill))
                return false;
            // Crew from every part of the vessel are candidates, not only this part's, and the
            // first assignment wins.
            var assigned = EngineeringWorkAssignment.FromCrew(
                vessel.protoVessel.protoPartSnapshots.SelectMany(p => p.protoModuleCrew),
                skill, affinity);
            name = assigned.FirstOrDefault().Name ?? "";
            return name != "";
        }

        /// <summary>
        /// Acts only for unloaded vessels, and only when the changepoint moved forward.
        /// </summary>
        internal static void Publish(BackgroundResourceProcessor processor, ChangepointEvent change)
        {
            if (processor.Vessel.loaded || change.CurrentChangepoint <= change.LastChangepoint) return;
            var session = new StationKoffeeSession();
            if (EngineeringPowerDiagnostics.Enabled)
            {
                foreach (var consumer in processor.Converters)
                {
                    // Passes a short key of engineer, saving and rate. The long message is built
                    // inside the delegate, so its formatting cost is only paid if Solver invokes
                    // it.
                    if (diagnosticRecipes.TryGetValue(consumer.Behaviour, out var reading) &&
                        reading.Game == HighLogic.CurrentGame)
                        EngineeringPowerDiagnostics.Solver(
                            consumer,
                            reading.Engineer + "/" +
                            reading.Saving.ToString("R", CultureInfo.InvariantCulture) + "/" +
                            consumer.Rate.ToString(),
                            () => string.Format(CultureInfo.InvariantCulture,
                            "route=BRP UT=[{0:R},{1:R}] vessel={2} part={3} module={4}/{5} consumer={6} " +
                            "loaded={7} packed={8} warp={9}/{10:R} activity={11} engineer={12} score={13} " +
                            "stockLevel={14} coffee={15} komfort={16:R} saving={17:R} recipeAtUT={18:R} nominalCoeff={19:R}EC/s " +
                            "adjustedCoeff={20:R}EC/s solverRateNow={21:R} activeTimeCumulative={22:R}s " +
                            "observed=solver-recipe-and-rate physicalRequested=unobserved physicalReceived=unobserved " +
                            "(no per-consumer withdrawal or historical rate inferred)",
                            change.LastChangepoint, change.CurrentChangepoint,
                            processor.Vessel.id, consumer.FlightId, consumer.Behaviour.SourceModule,
                            consumer.ModuleId, RuntimeHelpers.GetHashCode(consumer),
                            processor.Vessel.loaded, processor.Vessel.packed, TimeWarp.WarpMode,
                            TimeWarp.CurrentRate, reading.Affinity, reading.Engineer, reading.Score,
                            reading.Level, reading.Coffee, reading.Komfort, reading.Saving, reading.UT,
                            reading.Nominal, reading.Adjusted, consumer.Rate, consumer.ActiveTime));
                }
            }
            foreach (var consumer in processor.Converters)
            {
                // Only consumers that actually ran, at a positive rate, drawing EC, and with an
                // engineer assigned qualify.
                if (consumer.ActiveTime <= 0 || consumer.Rate <= 0 ||
                    !consumer.Inputs.Any(r => r.Value.ResourceName == "ElectricCharge" &&
                        r.Value.Ratio > 0) ||
                    !TryWorker(consumer.Behaviour, change.CurrentChangepoint, out var name, out var affinity))
                    continue;
                double ut = change.CurrentChangepoint;
                // Skips the engineer if they already have Coffee at ut or have no specialty
                // profile.
                if (EngineeringContribution.CoffeeAt(processor.Vessel, name, ut) ||
                    !KerbalSpecialtyScenario.TryGetEngineerProfile(name, out var profile)) continue;
                double projected = KomfortRuntime.ProjectedFactor(processor.Vessel, ut);
                var settings = EngineeringSettingsLoader.Current;
                // Coffee is bought only when it raises the contribution for the same score and
                // Komfort factor. It must also be affordable with room to spare: with 2 required
                // scientist cups and an ActivationCost of 5, at least 15 must be available.
                if (settings.Contribution(profile.Score(affinity), true, projected, false) <=
                    settings.Contribution(profile.Score(affinity), false, projected, false)) continue;
                // Make the Coffee debit atomic with rate admission.
                if (ResourcePayment.Available(BrpPowerProvider.Accounts(processor)) <
                    (EngineeringContribution.RequiredScientistCups(processor.Vessel, ut) + 1) *
                        KoffeeSettingsLoader.Current.ActivationCost)
                    continue;
                // The using block disposes the transaction whether or not Commit ran, including
                // when Ensure fails.
                using (var transaction = session.Begin(name, BrpPowerProvider.Accounts(processor)))
                {
                    if (!transaction.Ensure(ut))
                        continue;
                    transaction.Commit();
                    // Setting the changepoint to ut and marking the processor dirty makes BRP
                    // rebuild the recipes at this time, after the purchase.
                    consumer.NextChangepoint = ut;
                    processor.MarkDirty();
                }
            }
        }
    }
}
