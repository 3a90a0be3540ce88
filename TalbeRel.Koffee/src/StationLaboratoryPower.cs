/*
 * Lets stock science labs on parts with a ModuleKoffeeLab run on station power instead of drawing
 * ElectricCharge through their recipe. Observe records, per converter, whether the station power
 * policy applied at each update and whether it held across the whole interval since the last
 * update. Begin uses that interval flag to decide how StationStockPower charges the interval, and
 * OnWarp clears the flag during high warp. Observations live in a weak table that is reset
 * whenever the current game object changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TalbeRel.Koffee
{
    internal static class StationLaboratoryPower
    {
        private sealed class Observation
        {
            internal object Proto;
            internal bool Applies;
            internal bool IntervalApplies;
            internal double UT;
            internal double Start;
        }

        /// <summary>
        /// Weak keys mean an entry disappears with its converter and never keeps a converter alive.
        /// </summary>
        private static ConditionalWeakTable<ModuleScienceConverter, Observation>
            observations = new ConditionalWeakTable<ModuleScienceConverter, Observation>();
        private static Game game;

        internal static void Clear() =>
            observations = new ConditionalWeakTable<ModuleScienceConverter, Observation>();

        /// <summary>
        /// The exact type match excludes subclasses of ModuleScienceConverter.
        /// </summary>
        internal static bool Enabled(PartModule module) =>
            module is ModuleScienceConverter &&
            module.GetType() == typeof(ModuleScienceConverter) &&
            module.part != null &&
            module.part.Modules.OfType<ModuleKoffeeLab>().Any() &&
            StationStockPower.Rate(module.part, true) > 0;

        internal static void Observe(ModuleScienceConverter converter)
        {
            if (converter == null || converter.vessel == null || !Enabled(converter))
                return;
            if (!ReferenceEquals(game, HighLogic.CurrentGame)) {
                Clear();
                game = HighLogic.CurrentGame;
            }
            double now = Planetarium.GetUniversalTime();
            KomfortRuntime.Observe(converter.vessel, now);
            bool applies = StationPowerPolicy.Applies(converter.vessel);
            observations.TryGetValue(converter, out var old);
            // The interval counts only if the policy held at both ends, time did not run backward,
            // and the vessel still has the same protoVessel object.
            bool intervalApplies = applies && old != null && old.Applies &&
                                   now >= old.UT && ReferenceEquals(
                                       old.Proto, converter.vessel.protoVessel);
            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first.
            observations.Remove(converter);
            observations.Add(converter, new Observation {
                Proto = converter.vessel.protoVessel,
                Applies = applies,
                IntervalApplies = intervalApplies,
                UT = now,
                Start = LabPatches.UpdateEndUT(converter)
            });
        }

        internal static void OnWarp(Vessel vessel)
        {
            // Marks the next interval as not covered by the policy, but only when high warp
            // applies and DBS integration is inactive.
            if (!StationPowerPolicy.HighWarp || StationDbsIntegration.Active)
                return;
            foreach (var converter in vessel.parts
                .SelectMany(p => p.Modules.OfType<ModuleScienceConverter>()))
                if (observations.TryGetValue(converter, out var observation)) {
                    observation.Applies = false;
                    observation.IntervalApplies = false;
                }
        }

        /// <summary>
        /// Earliest recorded Start among live, activated, enabled labs. A lab that has not been
        /// observed counts as now, and so does having no lab at all.
        /// </summary>
        internal static double RetentionFloor(Vessel vessel, double now) =>
            vessel.parts.Where(p => p != null &&
                    p.State != PartStates.DEAD)
                .SelectMany(p => p.Modules.OfType<ModuleScienceConverter>())
                .Where(c => Enabled(c) && c.IsActivated &&
                            c.isEnabled && c.isActiveAndEnabled)
                .Select(c => observations.TryGetValue(c, out var old)
                    ? old.Start : now)
                .DefaultIfEmpty(now).Min();

        internal static ConversionRecipe Recipe(ConversionRecipe original,
                                                PartModule caller)
        {
            if (!Enabled(caller))
                return original;
            var recipe = new ConversionRecipe {
                FillAmount = original.FillAmount,
                TakeAmount = original.TakeAmount
            };
            // ElectricCharge is dropped from the inputs because power is paid through the station
            // lease instead. All other inputs, outputs and requirements are copied as they are.
            recipe.Inputs.AddRange(original.Inputs.Where(
                r => r.ResourceName != "ElectricCharge"));
            recipe.Outputs.AddRange(original.Outputs);
            recipe.Requirements.AddRange(original.Requirements);
            return recipe;
        }

        internal static Lease Begin(ModuleScienceConverter converter, double start,
                                    double end, double interval, bool processable)
        {
            if (!ExperimentContainerState.Finite(start) ||
                !ExperimentContainerState.Finite(end) || start < 0 || end < start)
                throw new ArgumentException("Invalid stock laboratory interval.");
            // The policy must hold now and must also have held over the whole observed interval.
            bool applies = StationPowerPolicy.Applies(converter.vessel) &&
                           observations.TryGetValue(converter, out var observed)
                           && observed.IntervalApplies;
            // Charges go through the part's ModuleKoffeePowerConsumer if it has one, otherwise
            // through its ModuleKoffeeLab.
            var relay = converter.part.Modules.OfType<ModuleKoffeePowerConsumer>()
                             .FirstOrDefault() ??
                        (PartModule)converter.part.Modules.OfType<ModuleKoffeeLab>()
                        .First();
            var payment = StationStockPower.For(relay, applies, end).BeginLaboratory(
                converter.part, relay);
            try {
                bool dbsWithoutPolicy = StationDbsIntegration.Active && !applies;
                // Authorizes at most the interval length from start, clipped to end. For example,
                // start 100, end 160 and interval 90 ask for 100..160, while a negative interval
                // asks for zero seconds.
                double seconds = processable && !dbsWithoutPolicy
                    ? payment.Authorize(start, start +
                        Math.Min(end - start, Math.Max(0, interval))) : 0;
                return new Lease(payment, start, seconds);
            } catch {
                payment.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Seconds is the time authorized from Start. Commit and Dispose pass straight through to
        /// the underlying transaction.
        /// </summary>
        internal sealed class Lease : IDisposable
        {
            private readonly StationStockPower.Transaction transaction;

            internal double Start { get; }
            internal double Seconds { get; }
            internal double End => Start + Seconds;
            internal bool Blocked => transaction.Blocked;

            internal Lease(StationStockPower.Transaction transaction, double start,
                           double seconds)
            {
                this.transaction = transaction;
                Start = start;
                Seconds = seconds;
            }

            internal void Commit() => transaction.Commit();
            public void Dispose() => transaction.Dispose();
        }
    }
}
