/*
 * Runs a Background Resource Processing converter that draws ElectricCharge for background
 * research and turns BRP's solved operating rate into research progress. GetResources publishes a
 * zero-progress baseline, builds a power plan and requests its total rate. OnRatesComputed checks
 * that the plan still matches, stores a rate for each container and picks the next changepoint.
 * Publish then credits each container for the part of its powered interval that falls inside the
 * solved window. AppliedUT marks how far progress has been published and never moves back. An
 * exception caught on these paths sets failed, after which the converter requests nothing and
 * publishes nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BackgroundResourceProcessing;
using BackgroundResourceProcessing.Behaviour;
using BackgroundResourceProcessing.Collections;
using BackgroundResourceProcessing.Core;
using UnityEngine;

namespace TalbeRel.Koffee.Brp
{
    using ResourceConverter = BackgroundResourceProcessing.Core.ResourceConverter;
    public sealed class KoffeeResearchPowerBehaviour : ConverterBehaviour
    {
        /// <summary>
        /// Progress before this time is never credited again, and the converter stays idle until
        /// simulated time reaches it.
        /// </summary>
        [KSPField(isPersistant = true)] public double AppliedUT;
        /// <summary>
        /// StartUT is when the current plan was adopted. EndUT is the earliest time a container
        /// finishes or the plan expires, and Publish clips crediting to it.
        /// </summary>
        [KSPField(isPersistant = true)] public double StartUT;
        [KSPField(isPersistant = true)] public double EndUT;
        /// <summary>
        /// Saved by OnSave and restored by OnLoad, so a disabled converter stays disabled across
        /// reloads.
        /// </summary>
        bool failed;
        StationBackgroundPowerPlan plan = new StationBackgroundPowerPlan();
        /// <summary>
        /// Solved operating rate for each container id, each value in [0, 1]. ComputeRates rebuilds
        /// it, and Publish and OnSave read it.
        /// </summary>
        readonly Dictionary<Guid, double> rates = new Dictionary<Guid, double>();
        /// <summary>
        /// The game, scene and proto vessel recorded at the last baseline. PrimeContinuity compares
        /// them by reference.
        /// </summary>
        bool baselineKnown;
        Game baselineGame;
        GameScenes baselineScene;
        object baselineProto;

        /// <summary>
        /// True when nothing is failing and the plan holds no work.
        /// </summary>
        internal bool Idle => !failed && plan.Work.Count == 0;

        internal void RememberBaseline(double now)
        {
            baselineKnown = true;
            baselineGame = HighLogic.CurrentGame;
            baselineScene = HighLogic.LoadedScene;
            baselineProto = Vessel.protoVessel;
            // Max keeps AppliedUT from moving back when the baseline is taken at an earlier time.
            AppliedUT = Math.Max(AppliedUT, now);
        }

        /// <summary>
        /// Returns false when failed, or when the game, scene and proto vessel are the same objects
        /// as at the last baseline. Otherwise it publishes a zero-progress tick up to now, so any
        /// gap is credited with nothing, records the baseline and returns true, even if that tick
        /// just set failed.
        /// </summary>
        internal bool PrimeContinuity(BackgroundResourceProcessor processor, double now)
        {
            if (failed || baselineKnown &&
                ReferenceEquals(baselineGame, HighLogic.CurrentGame) &&
                baselineScene == HighLogic.LoadedScene &&
                ReferenceEquals(baselineProto, Vessel.protoVessel)) return false;
            if (!StationExperimentBackground.TickPowered(Vessel, now, BrpPowerProvider.Accounts(processor),
                (_, __, ___) => 0.0))
                failed = true;
            RememberBaseline(now);
            return true;
        }

        public override ConverterResources GetResources(VesselState state)
        {
            var processor = Vessel.FindVesselModuleImplementing<BackgroundResourceProcessor>();
            if (processor == null || failed) return Empty();
            ConverterResources result;
            // Before AppliedUT, no input is requested and BRP is asked to come back exactly at
            // AppliedUT.
            if (state.CurrentTime < AppliedUT)
            {
                result = new ConverterResources();
                result.NextChangepoint = AppliedUT;
                return result;
            }
            try
            {
                var accounts = BrpPowerProvider.Accounts(processor);
                // The progress function returns 0, so this publishes state up to now without
                // crediting research, and the plan below starts from current state.
                if (!StationExperimentBackground.TickPowered(Vessel, state.CurrentTime, accounts, (_, __, ___) => 0.0))
                    throw new InvalidOperationException("Could not publish background baseline.");
                // A work item can count on a laboratory only when NativeLaboratory finds a
                // matching stock lab converter for that flight id.
                plan = StationExperimentBackground.PowerPlan(Vessel, state.CurrentTime, accounts,
                    id => NativeLaboratory(processor, id) != null);
                StartUT = state.CurrentTime;
                EndUT = plan.NextUT;
                rates.Clear();
                result = new ConverterResources();
                result.NextChangepoint = plan.NextUT;
                // The charge input is added only when there is work and a positive rate. Otherwise
                // the converter only sets a changepoint.
                if (plan.Work.Count > 0 && plan.Rate > 0.0)
                    result.Inputs.Add(new ResourceRatio("ElectricCharge", plan.Rate, false, ResourceFlowMode.ALL_VESSEL));
            }
            catch (Exception e)
            {
                failed = true;
                Debug.LogError("[Koffee] BRP research recipe disabled for this vessel; scientific progress is waiting: " + e);
                result = Empty();
            }
            return result;
        }

        /// <summary>
        /// An infinite changepoint means BRP never needs to query this converter again on its own.
        /// </summary>
        static ConverterResources Empty()
        {
            return new ConverterResources { NextChangepoint = double.PositiveInfinity };
        }

        public override void OnRatesComputed(BackgroundResourceProcessor processor, ResourceConverter converter,
            RateCalculatedEvent evt)
        {
            try
            {
                ComputeRates(processor, converter, evt);
            }
            catch (Exception e)
            {
                failed = true;
                rates.Clear();
                // Forcing the changepoint to now and marking the processor dirty makes BRP re-run
                // immediately without this converter's work.
                converter.NextChangepoint = evt.CurrentTime;
                processor.MarkDirty();
                processor.SuppressNoProgressError();
                Debug.LogError("[Koffee] BRP operating-rate update failed; this vessel's research is waiting: " + e);
            }
        }

        void ComputeRates(BackgroundResourceProcessor processor, ResourceConverter converter, RateCalculatedEvent evt)
        {
            if (failed) return;
            if (evt.CurrentTime < AppliedUT)
            {
                rates.Clear();
                converter.NextChangepoint = AppliedUT;
                return;
            }
            // The Komfort converter's solved rate is forecast before the plan is rebuilt below.
            var komfort = processor.Converters.FirstOrDefault(c => c.Behaviour is KomfortPowerBehaviour);
            if (komfort != null) KomfortRuntime.Forecast(Vessel, komfort.Rate);
            var next = StationExperimentBackground.PowerPlan(Vessel, evt.CurrentTime, BrpPowerProvider.Accounts(processor),
                id => NativeLaboratory(processor, id) != null);
            // Consumers are compared in key order, and work is compared by container, run and
            // shared-lab flag. Any difference means the resources BRP solved for are stale, so it
            // is asked to recompute now instead of adopting the new plan.
            if (!next.Consumers.OrderBy(p => p.Key)
                    .SequenceEqual(plan.Consumers.OrderBy(p => p.Key)) ||
                !next.Work.Select(w => new { w.ContainerId, w.RunId, w.SharedStockLaboratory })
                     .SequenceEqual(plan.Work.Select(w => new { w.ContainerId, w.RunId, w.SharedStockLaboratory })))
            {
                converter.NextChangepoint = evt.CurrentTime;
                processor.SuppressNoProgressError();
                processor.MarkDirty();
                return;
            }
            plan = next;
            StartUT = evt.CurrentTime;
            EndUT = plan.NextUT;
            rates.Clear();
            foreach (var work in plan.Work)
            {
                // Each container starts from this converter's solved rate. Work that shares a
                // stock lab is capped by that lab's rate, or 0 if no such lab is found now.
                var rate = converter.Rate;
                if (work.SharedStockLaboratory)
                    rate = Math.Min(rate,
                        NativeLaboratory(processor, work.LaboratoryFlightId)?.Rate ?? 0.0);
                if (!ExperimentContainerState.Finite(rate) || rate < 0.0 || rate > 1.0)
                    throw new InvalidOperationException("BRP returned an invalid operating rate.");
                rates[work.ContainerId] = rate;
                // A container with 3600 remaining seconds at rate 0.5 finishes 7200 s after now,
                // which can pull EndUT earlier.
                if (rate > 0.0) EndUT = Math.Min(EndUT, evt.CurrentTime + work.RemainingSeconds / rate);
            }
            converter.NextChangepoint = EndUT;
            // Only for unloaded vessels with some powered container, the containers with positive
            // rates are passed on as the active team.
            if (!processor.Vessel.loaded && rates.Values.Any(r => r > 0.0))
            {
                StationExperimentBackground.ActivatePoweredTeam(Vessel, evt.CurrentTime,
                    BrpPowerProvider.Accounts(processor),
                    rates.Where(r => r.Value > 0.0).Select(r => r.Key).ToArray());
                processor.MarkDirty();
            }
        }

        /// <summary>
        /// Credits research from the last solved point up to this changepoint, or up to EndUT if
        /// that comes first. It does nothing if the interval is empty or already published.
        /// </summary>
        internal void Publish(BackgroundResourceProcessor processor, ChangepointEvent change)
        {
            if (failed || change.CurrentChangepoint <= AppliedUT ||
                change.CurrentChangepoint <= change.LastChangepoint) return;
            var end = Math.Min(change.CurrentChangepoint, EndUT);
            if (!ExperimentContainerState.Finite(end) || end < AppliedUT) return;
            // begin is the latest of plan start, last published time and last changepoint, so no
            // time is credited twice.
            var begin = Math.Max(StartUT, Math.Max(AppliedUT, change.LastChangepoint));
            var matching = new HashSet<Guid>();
            // Only parts whose snapshot reads as valid and whose container and run both match plan
            // work get credited.
            foreach (var part in Vessel.protoVessel.protoPartSnapshots)
            {
                ExperimentContainerState state = null;
                string error = null;
                if (ExperimentContainerSnapshotAdapter.Read(part, ExperimentContainerSnapshotAdapter.ExperimentId(part), out state, out error) != ExperimentContainerReadResult.Valid || state == null ||
                    !plan.Work.Any(w => w.ContainerId == state.ContainerId && w.RunId == state.RunId))
                    continue;
                matching.Add(state.ContainerId);
            }
            try
            {
                // Credit is the overlap of [from, to] with [begin, end], multiplied by the stored
                // rate. With begin 100, end 200, rate 0.5 and from 50 to 150, that is 50 × 0.5 =
                // 25.
                if (!StationExperimentBackground.TickPowered(Vessel, end, BrpPowerProvider.Accounts(processor),
                    (id, from, to) => matching.Contains(id) && rates.TryGetValue(id, out double r)
                        ? Math.Max(0.0, Math.Min(to, end) - Math.Max(from, begin)) * r
                        : 0.0))
                    throw new InvalidOperationException("Could not publish powered research checkpoint.");
                // AppliedUT advances only after a successful tick.
                AppliedUT = end;
                processor.MarkDirty();
            }
            catch (Exception e)
            {
                failed = true;
                // Only converters driven by this behaviour are pointed at the current changepoint
                // so BRP re-queries them and receives the empty result.
                foreach (var converter in processor.Converters)
                    if (ReferenceEquals(converter.Behaviour, this))
                        converter.NextChangepoint = change.CurrentChangepoint;
                processor.MarkDirty();
                processor.SuppressNoProgressError();
                Debug.LogError("[Koffee] BRP publication failed; this vessel's research is waiting: " + e);
            }
        }

        /// <summary>
        /// Finds a converter on the given flight id, other than a Koffee research converter, that
        /// consumes ElectricCharge and produces BRPScience. It must also pull from a
        /// BRPScienceLabData inventory holding more than 1e-8 and push to a BRPScience inventory
        /// with more than 1e-8 room. The first match is returned, or null.
        /// </summary>
        static ResourceConverter NativeLaboratory(BackgroundResourceProcessor processor, uint flightId)
        {
            foreach (var converter in processor.Converters)
            {
                if (converter.FlightId != flightId || converter.Behaviour is KoffeeResearchPowerBehaviour) continue;
                if (!converter.Inputs.Any(r => r.Value.ResourceName == "ElectricCharge" && r.Value.Ratio > 0.0) ||
                    !converter.Outputs.Any(r => r.Value.ResourceName == "BRPScience"  && r.Value.Ratio > 0.0))
                    continue;
                bool source = false, sink = false;
                // Pull and Push are indexed in parallel with processor.Inventories.
                for (int i = 0; i < processor.Inventories.Count; i++)
                {
                    var inventory = processor.Inventories[i];
                    if (inventory == null) continue;
                    if (converter.Pull[i] && inventory.ResourceName == "BRPScienceLabData" && inventory.Amount > 1e-8) source = true;
                    if (converter.Push[i] && inventory.ResourceName == "BRPScience" && inventory.Available > 1e-8) sink = true;
                }
                if (source && sink) return converter;
            }
            return null;
        }

        protected override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            node.AddValue("failed", failed.ToString());
            // "R" with the invariant culture writes a round-trippable value that OnLoad parses
            // back with the same culture.
            node.AddValue("planNextUT", plan.NextUT.ToString("R", CultureInfo.InvariantCulture));
            foreach (var work in plan.Work)
            {
                var child = node.AddNode("KOFFEE_WORK");
                child.AddValue("container", work.ContainerId.ToString("N"));
                child.AddValue("run", work.RunId.ToString("N"));
                child.AddValue("lab", work.LaboratoryFlightId.ToString(CultureInfo.InvariantCulture));
                child.AddValue("sharedLab", work.SharedStockLaboratory.ToString());
                child.AddValue("remaining", work.RemainingSeconds.ToString("R", CultureInfo.InvariantCulture));
                // A work item without a stored rate is saved with rate 0.
                child.AddValue("rate", (rates.TryGetValue(work.ContainerId, out double rate) ? rate : 0.0).ToString("R", CultureInfo.InvariantCulture));
            }
        }

        protected override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            if (bool.TryParse(node.GetValue("failed"), out bool restored)) failed = restored;
            plan = new StationBackgroundPowerPlan();
            rates.Clear();
            if (double.TryParse(node.GetValue("planNextUT"), NumberStyles.Float, CultureInfo.InvariantCulture, out double planNext)) plan.NextUT = planNext;
            // StartUT and AppliedUT must be finite and non-negative. EndUT and planNextUT may be
            // infinite but not NaN or earlier than StartUT.
            if (!ExperimentContainerState.Finite(StartUT) || StartUT < 0.0 ||
                !ExperimentContainerState.Finite(AppliedUT) || AppliedUT < 0.0 ||
                double.IsNaN(EndUT) || EndUT < StartUT || double.IsNaN(plan.NextUT) || plan.NextUT < StartUT)
                failed = true;
            foreach (ConfigNode child in node.GetNodes("KOFFEE_WORK"))
            {
                Guid id, run;
                uint lab;
                bool shared;
                double remaining, rate;
                // A child with missing or empty ids, non-positive remaining time, a rate outside
                // [0, 1] or a repeated container id sets failed and is skipped. Valid children are
                // still restored.
                if (!Guid.TryParseExact(child.GetValue("container"), "N", out id) || id == Guid.Empty ||
                    !Guid.TryParseExact(child.GetValue("run"), "N", out run) || run == Guid.Empty ||
                    !uint.TryParse(child.GetValue("lab"), out lab) || !bool.TryParse(child.GetValue("sharedLab"), out shared) ||
                    !double.TryParse(child.GetValue("remaining"), NumberStyles.Float, CultureInfo.InvariantCulture, out remaining) ||
                    !ExperimentContainerState.Finite(remaining) || remaining <= 0.0 ||
                    !double.TryParse(child.GetValue("rate"), NumberStyles.Float, CultureInfo.InvariantCulture, out rate) ||
                    !ExperimentContainerState.Finite(rate) || rate < 0.0 || rate > 1.0 ||
                    rates.ContainsKey(id))
                { failed = true; continue; }
                plan.Work.Add(new StationBackgroundWork { ContainerId = id, RunId = run, LaboratoryFlightId = lab,
                    SharedStockLaboratory = shared, RemainingSeconds = remaining });
                rates.Add(id, rate);
            }
        }
    }
}
