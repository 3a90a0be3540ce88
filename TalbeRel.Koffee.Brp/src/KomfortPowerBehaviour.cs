/*
 * Runs a Background Resource Processing converter that requests the ElectricCharge reported by
 * KomfortRuntime's background demand and feeds the solved fraction back to KomfortRuntime. Prime
 * rebases the state whenever the game, scene or proto vessel object changes. GetResources sets
 * demand and the next boundary, and OnRatesComputed stores the solved fraction, taking AppliedUT
 * as the start on the first solve after priming. Publish then records the interval up to the
 * changepoint, and refreshes the emergency generation converters when DeadlyScenario's revision
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BackgroundResourceProcessing;
using BackgroundResourceProcessing.Behaviour;
using BackgroundResourceProcessing.Core;
using UnityEngine;

namespace TalbeRel.Koffee.Brp
{
    using ResourceConverter = BackgroundResourceProcessing.Core.ResourceConverter;
    public sealed class KomfortPowerBehaviour : ConverterBehaviour
    {
        [KSPField(isPersistant = true)] public double AppliedUT;
        double start;
        double end = double.PositiveInfinity;
        /// <summary>
        /// Solved rate of this converter, in [0, 1], used for forecasting and publishing.
        /// </summary>
        double fraction;
        Dictionary<uint, double> demand = new Dictionary<uint, double>();
        Game baselineGame;
        object baselineProto;
        GameScenes baselineScene;
        bool failed;
        /// <summary>
        /// False after Prime until the first rates are solved. Publish does nothing until then.
        /// </summary>
        bool ratesKnown;
        KomfortOptions? observedOptions;
        DeadlyOptions? observedDeadly;

        /// <summary>
        /// Returns the next boundary only if it falls after AppliedUT and at or before now.
        /// Otherwise it returns infinity.
        /// </summary>
        internal double PendingBoundary(double now)
        {
            var boundary = KomfortRuntime.NextBoundary(Vessel, AppliedUT);
            return boundary > AppliedUT && boundary <= now ? boundary : double.PositiveInfinity;
        }

        /// <summary>
        /// The first call after construction returns false because nothing has been observed yet.
        /// </summary>
        internal bool OptionsChanged(double now)
        {
            var options = KomfortRuntime.OptionsAt(now);
            var deadly = DeadlyScenario.OptionsAt(now);
            bool changed = (observedOptions != null && !observedOptions.Equals(options)) ||
                           (observedDeadly != null && !observedDeadly.Equals(deadly));
            observedOptions = options;
            observedDeadly = deadly;
            return changed;
        }

        /// <summary>
        /// Returns false when the game, proto vessel and scene are the same objects as last time.
        /// Otherwise it moves AppliedUT up to now, clears the fraction and observes with fraction
        /// 0.
        /// </summary>
        internal bool Prime(double now)
        {
            if (ReferenceEquals(baselineGame, HighLogic.CurrentGame) &&
                ReferenceEquals(baselineProto, Vessel.protoVessel) &&
                baselineScene == HighLogic.LoadedScene) return false;
            baselineGame = HighLogic.CurrentGame;
            baselineProto = Vessel.protoVessel;
            baselineScene = HighLogic.LoadedScene;
            AppliedUT = Math.Max(now, AppliedUT);
            start = AppliedUT;
            fraction = 0.0;
            ratesKnown = false;
            OptionsChanged(now);
            KomfortRuntime.Invalidate(Vessel);
            KomfortRuntime.Observe(Vessel, AppliedUT, null, 0.0);
            return true;
        }

        public override ConverterResources GetResources(VesselState state)
        {
            var result = new ConverterResources();
            if (failed) { result.NextChangepoint = double.PositiveInfinity; return result; }
            if (state.CurrentTime < AppliedUT) { result.NextChangepoint = AppliedUT; return result; }

            start = state.CurrentTime;
            demand = KomfortRuntime.BackgroundDemand(Vessel, start);
            // The changepoint is the earlier of the two boundaries, as limited by
            // DeadlyScenario.SafeBoundary.
            end = DeadlyScenario.SafeBoundary(Vessel, start,
                Math.Min(KomfortRuntime.NextBoundary(Vessel, start),
                KomfortMaintenance.NextBoundary(Vessel, start, fraction)));
            result.NextChangepoint = end;
            double total = demand.Values.Sum();
            if (total > 0.0) result.Inputs.Add(new ResourceRatio("ElectricCharge", total, false, ResourceFlowMode.ALL_VESSEL));
            return result;
        }

        public override void OnRatesComputed(BackgroundResourceProcessor processor, ResourceConverter converter,
            RateCalculatedEvent evt)
        {
            // If demand differs from what GetResources requested, BRP is made to re-query
            // resources right away.
            if (!KomfortRuntime.BackgroundDemand(Vessel, evt.CurrentTime)
                .OrderBy(p => p.Key).SequenceEqual(
                    demand.OrderBy(p => p.Key)))
            {
                converter.NextChangepoint = evt.CurrentTime;
                processor.MarkDirty();
                processor.SuppressNoProgressError();
                return;
            }
            if (evt.CurrentTime < AppliedUT)
            {
                fraction = 0.0;
                converter.NextChangepoint = AppliedUT;
                return;
            }
            start = evt.CurrentTime;
            fraction = converter.Rate;
            if (!ExperimentContainerState.Finite(fraction) || fraction < 0.0 || fraction > 1.0)
            {
                failed = true;
                fraction = 0.0;
            }
            // The first solve after Prime restarts observation from this time with the solved
            // fraction.
            if (!failed && !ratesKnown)
            {
                AppliedUT = start;
                KomfortRuntime.Invalidate(Vessel);
                KomfortRuntime.Observe(Vessel, start, null, fraction);
                ratesKnown = true;
            }
            KomfortRuntime.Forecast(Vessel, fraction);
            end = DeadlyScenario.SafeBoundary(Vessel, start,
                Math.Min(KomfortRuntime.NextBoundary(Vessel, start),
                KomfortMaintenance.NextBoundary(Vessel, start, fraction)));
            converter.NextChangepoint = end;
        }

        internal void Publish(BackgroundResourceProcessor processor, ChangepointEvent change)
        {
            var to = Math.Min(change.CurrentChangepoint, end);
            if (failed || !ratesKnown || to <= AppliedUT || to < start || !ExperimentContainerState.Finite(to)) return;
            // If observing changes DeadlyScenario's revision, the emergency generation converters
            // get a changepoint at `to` so they are re-evaluated.
            var revision = DeadlyScenario.Revision;
            KomfortRuntime.Observe(Vessel, to, null, fraction, Math.Max(start, Math.Max(AppliedUT, change.LastChangepoint)), BrpPowerProvider.Accounts(processor));
            AppliedUT = to;
            if (revision != DeadlyScenario.Revision)
            {
                foreach (var converter in processor.Converters
                    .Where(c => c.Behaviour is EmergencyGenerationBehaviour || c.Behaviour is EmergencyReactorGenerationBehaviour))
                    converter.NextChangepoint = to;
                processor.MarkDirty();
                processor.SuppressNoProgressError();
            }
        }
    }
}
