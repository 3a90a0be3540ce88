/*
 * Captures the solar flux and sunlight that the flight integrator computes for a vessel in one
 * physics step, and publishes them only when every stage of that step agreed. Harmony hooks mark a
 * FixedUpdate as active and record the sun result after CalculateSunBodyFlux, or after the
 * ModularFI override or the Kopernicus star sum. The constants pass then confirms that result, and
 * the FixedUpdate finalizer copies the confirmed sample into a per-vessel table. TryRead hands
 * values out only while vessel, body, time, part count and integrator still match. Any hook
 * failure wipes all state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace TalbeRel.Koffee
{
    internal static class StationSolarPublication
    {
        /// <summary>
        /// Private integrator fields read by reflection. solarFlux is compared against vessel
        /// values and star sums, and currentMainBody guards against data computed for another body.
        /// </summary>
        private static readonly FieldInfo FluxField =
            AccessTools.Field(typeof(FlightIntegrator), "solarFlux");
        private static readonly FieldInfo BodyField =
            AccessTools.Field(typeof(FlightIntegrator),
                              "currentMainBody");
        /// <summary>
        /// Working sample per integrator, reused and reset every step. The keys are weak, so
        /// entries disappear with their integrator.
        /// </summary>
        private static ConditionalWeakTable<FlightIntegrator, Sample>
            integrators =
                new ConditionalWeakTable<FlightIntegrator, Sample>();
        /// <summary>
        /// Last completed snapshot per vessel. Only End adds entries, and every stage that detects
        /// inconsistency removes the vessel's entry, so TryRead fails instead of returning old
        /// data.
        /// </summary>
        private static ConditionalWeakTable<Vessel, Sample> publications =
            new ConditionalWeakTable<Vessel, Sample>();

        private static KopernicusMetadata kopernicus;
        /// <summary>
        /// Clear does not reset this flag, so the error is logged only once while later failures
        /// still wipe state.
        /// </summary>
        private static bool reportedFailure;

        /// <summary>
        /// Reflected handles into the Kopernicus star type. When the type is absent, every field
        /// stays null and the Kopernicus paths do nothing.
        /// </summary>
        private sealed class KopernicusMetadata
        {
            internal readonly System.Type Type =
                AccessTools.TypeByName(
                    "Kopernicus.Components.KopernicusStar");
            internal readonly FieldInfo Stars;
            internal readonly FieldInfo Fluxes;
            internal readonly FieldInfo StarName;

            internal KopernicusMetadata()
            {
                if (Type == null)
                    return;
                Stars = AccessTools.Field(Type, "Stars");
                Fluxes = AccessTools.Field(Type, "SolarFlux");
                StarName = AccessTools.Field(Type, "StarName");
            }
        }

        private static KopernicusMetadata Kopernicus
        {
            get { return kopernicus ?? (kopernicus =
                new KopernicusMetadata()); }
        }
        internal static System.Type KopernicusType
        { get { return Kopernicus.Type; } }

        /// <summary>
        /// Swaps in fresh weak tables, dropping every working sample and publication at once, and
        /// forces the metadata to be reflected again on next use.
        /// </summary>
        internal static void Clear()
        {
            integrators =
                new ConditionalWeakTable<FlightIntegrator, Sample>();
            publications =
                new ConditionalWeakTable<Vessel, Sample>();
            kopernicus = null;
        }

        /// <summary>
        /// The FixedUpdate prefix and finalizer bracket each step with Begin and End. A finalizer
        /// runs even when FixedUpdate throws, so End sees the exception.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(FlightIntegrator), "FixedUpdate"),
                prefix: new HarmonyMethod(typeof(StationSolarPublication),
                                          "BeginHook"),
                finalizer: new HarmonyMethod(typeof(StationSolarPublication),
                                             "EndHook"));
            harmony.Patch(
                AccessTools.Method(typeof(FlightIntegrator),
                                   "CalculateSunBodyFlux"),
                postfix: new HarmonyMethod(
                    typeof(StationSolarPublication), "SunHook"));
            // Both constants passes get the same postfix; whichever of them runs confirms the sun
            // sample.
            foreach (string name in new[] {
                "CalculateConstantsVacuum",
                "CalculateConstantsAtmosphere" })
                harmony.Patch(
                    AccessTools.Method(typeof(FlightIntegrator), name),
                    postfix: new HarmonyMethod(
                        typeof(StationSolarPublication),
                        "ConstantsHook"));
            // DeclaredMethod targets ModularFI's own overrides rather than the inherited stock
            // methods already patched above.
            System.Type modular = AccessTools.TypeByName(
                "ModularFI.ModularFlightIntegrator");
            if (modular != null)
            {
                harmony.Patch(
                    AccessTools.DeclaredMethod(
                        modular, "CalculateSunBodyFlux"),
                    prefix: new HarmonyMethod(
                        typeof(StationSolarPublication),
                        "ModularBeginHook"),
                    finalizer: new HarmonyMethod(
                        typeof(StationSolarPublication),
                        "ModularEndHook"));
                foreach (string name in new[] {
                    "CalculateConstantsVacuum",
                    "CalculateConstantsAtmosphere" })
                    harmony.Patch(
                        AccessTools.DeclaredMethod(modular, name),
                        postfix: new HarmonyMethod(
                            typeof(StationSolarPublication),
                            "ConstantsHook"));
            }
            // The Kopernicus postfix is installed only if the star type resolved.
            System.Type kopernicus = KopernicusType;
            if (kopernicus != null)
                harmony.Patch(
                    AccessTools.Method(kopernicus, "SunBodyFlux"),
                    postfix: new HarmonyMethod(
                        typeof(StationSolarPublication),
                        "KopernicusHook"));
        }

        /// <summary>
        /// Runs one hook body and keeps its exceptions out of the integrator. After a failure all
        /// state is gone, so TryRead returns false until new steps publish again.
        /// </summary>
        private static void Guard(Action observe)
        {
            try { observe(); }
            catch (Exception error)
            {
                Clear();
                if (!reportedFailure)
                    Debug.LogError(
                        "[Koffee] Solar publication unavailable: "
                        + error);
                reportedFailure = true;
            }
        }

        private static void BeginHook(FlightIntegrator __instance)
        { Guard(() => Begin(__instance)); }

        private static void SunHook(FlightIntegrator __instance)
        { Guard(() => SunCalculated(__instance)); }

        private static void ConstantsHook(FlightIntegrator __instance)
        { Guard(() => ConstantsPublished(__instance)); }

        private static void ModularBeginHook(FlightIntegrator __instance)
        { Guard(() => ModularSunBegin(__instance)); }
        private static void KopernicusHook(object __0)
        { Guard(() => KopernicusCalculated(__0)); }

        /// <summary>
        /// The incoming exception is returned unchanged, so a FixedUpdate failure still propagates;
        /// null means none occurred.
        /// </summary>
        private static Exception EndHook(FlightIntegrator __instance,
                                         Exception __exception)
        { Guard(() => End(__instance, __exception)); return __exception; }
        private static Exception ModularEndHook(
            FlightIntegrator __instance, Exception __exception)
        {
            Guard(() => ModularSunEnd(__instance, __exception));
            return __exception;
        }

        /// <summary>
        /// Marks the integrator's sample active and unconfirmed. SunCalculated is not reset here;
        /// stale sun data is rejected later by the frame check in ConstantsPublished.
        /// </summary>
        internal static void Begin(FlightIntegrator __instance)
        {
            Sample sample = integrators.GetOrCreateValue(__instance);
            sample.Active = true;
            sample.Published = false;
            sample.Complete = false;
            // Dropping the old publication at the start of each step means a step that fails to
            // publish leaves nothing readable.
            if (__instance.Vessel != null)
                publications.Remove(__instance.Vessel);
        }

        internal static void SunCalculated(FlightIntegrator __instance)
        {
            // Modular replaces solarFlux after its stock-compatible
            // calculation; only its completed override may publish this.
            if (__instance.GetType().FullName ==
                "ModularFI.ModularFlightIntegrator")
                return;
            RecordSun(__instance, "StockFlightIntegrator",
                      __instance.Vessel.directSunlight);
        }

        /// <summary>
        /// Clears the sun state before the ModularFI calculation. ModularSunEnd can then tell
        /// whether the Kopernicus hook recorded a result during this call, which sets Source to
        /// KopernicusAggregate.
        /// </summary>
        internal static void ModularSunBegin(FlightIntegrator __instance)
        {
            Sample sample = integrators.GetOrCreateValue(__instance);
            sample.SunCalculated = false;
            sample.Source = "";
            sample.Complete = false;
        }

        internal static Exception ModularSunEnd(
            FlightIntegrator __instance, Exception __exception)
        {
            Sample sample = integrators.GetOrCreateValue(__instance);
            // Without a Kopernicus type, stock sunlight is recorded after ModularFI has settled
            // solarFlux. With Kopernicus loaded, only a matching star sum records, so a failed sum
            // leaves SunCalculated false.
            if (__exception == null
                && sample.Source != "KopernicusAggregate"
                && KopernicusType == null)
                RecordSun(__instance, "StockFlightIntegrator",
                          __instance.Vessel.directSunlight);
            // A thrown override, or no recorded sun, removes the publication.
            if (__exception != null || !sample.SunCalculated)
                if (__instance.Vessel != null)
                    publications.Remove(__instance.Vessel);
            return __exception;
        }
        /// <summary>
        /// The first argument of the Kopernicus method is expected to be the integrator; anything
        /// else is ignored.
        /// </summary>
        internal static void KopernicusCalculated(object __0)
        {
            FlightIntegrator fi = __0 as FlightIntegrator;
            if (fi == null) return;
            KopernicusMetadata reflected = Kopernicus;
            // Both are static fields, read with a null target.
            IEnumerable stars = reflected.Stars?
                .GetValue(null) as IEnumerable;
            IDictionary fluxes = reflected.Fluxes?
                .GetValue(null) as IDictionary;
            if (stars == null || fluxes == null) return;
            double total = 0d;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (object star in stars)
            {
                string name = reflected.StarName?
                    .GetValue(star) as string;
                // One bad star aborts the sum without recording anything. This covers a null or
                // repeated name, a name missing from the map, and a flux that is not a double, not
                // finite, or negative.
                if (name == null || !seen.Add(name)
                    || !fluxes.Contains(name)
                    || !(fluxes[name] is double flux)
                    || !ExperimentContainerState.Finite(flux)
                    || flux < 0d) return;
                total += flux;
            }
            double integratorFlux = IntegratorFlux(fi);
            // Tolerance is the larger of 1e-6 absolute or one part per billion; for a total of
            // 1361 that is 1361e-9, since that is larger than 1e-6.
            if (seen.Count == 0 || !ExperimentContainerState.Finite(total)
                || !ExperimentContainerState.Finite(integratorFlux)
                || Math.Abs(integratorFlux - total)
                > Math.Max(1e-6, Math.Abs(total) * 1e-9)) return;
            // Sunlight comes from the sum, not directSunlight. Stars at 1000 and 0 give total 1000
            // and sunlight true, while all stars at 0 give sunlight false.
            RecordSun(fi, "KopernicusAggregate", total > 0d);
        }

        private static double IntegratorFlux(FlightIntegrator fi)
        { return (double)FluxField.GetValue(fi); }

        /// <summary>
        /// True only when the integrator's current body is the very object the vessel orbits; a
        /// null vessel compares against null.
        /// </summary>
        private static bool BodyMatches(FlightIntegrator fi)
        {
            return BodyField.GetValue(fi)
                == (object)fi.Vessel?.mainBody;
        }

        private static void RecordSun(FlightIntegrator __instance,
            string source, bool illuminated)
        {
            Vessel vessel = __instance.Vessel;
            if (vessel == null) return;
            // Data for another body drops the publication and resets the sample, so neither
            // ConstantsPublished nor End can publish it this step.
            if (!BodyMatches(__instance))
            {
                publications.Remove(vessel);
                Sample stale = integrators.GetOrCreateValue(__instance);
                stale.SunCalculated = false;
                stale.Published = false;
                stale.Complete = false;
                return;
            }
            // The existing publication survives only if every fingerprint value still matches; a
            // new source or a changed part count, for example, removes it at once.
            if (!(publications.TryGetValue(
                    vessel, out Sample previous)
                && previous.StockSunlight == vessel.directSunlight
                && previous.Sunlight == illuminated
                && previous.Source == source
                && previous.Body == vessel.mainBody
                && previous.Proto == vessel.protoVessel
                && previous.PartCount == vessel.parts.Count))
                publications.Remove(vessel);
            // Complete and Published restart false; only ConstantsPublished and End set them
            // again. The fields below form the fingerprint later checks compare.
            Sample sample = integrators.GetOrCreateValue(__instance);
            sample.Complete = false;
            sample.Published = false;
            sample.SunCalculated = true;
            sample.Vessel = vessel;
            sample.Integrator = __instance;
            sample.Proto = vessel.protoVessel;
            sample.Game = HighLogic.CurrentGame;
            sample.Body = vessel.mainBody;
            sample.Situation =
                StationExperimentRuntime.CurrentSituation(vessel);
            sample.SunUT = Planetarium.GetUniversalTime();
            sample.Sunlight = illuminated;
            sample.SunFrame = Time.frameCount;
            sample.StockSunlight = vessel.directSunlight;
            sample.Source = source;
            sample.SolarFlux = IntegratorFlux(__instance);
            sample.Flux = vessel.solarFlux;
            sample.PartCount = vessel.parts.Count;
        }

        /// <summary>
        /// Confirms the sun sample after a constants pass, but only inside an active FixedUpdate
        /// that recorded sun data.
        /// </summary>
        internal static void ConstantsPublished(FlightIntegrator __instance)
        {
            if (!integrators.TryGetValue(__instance, out Sample sample)
                || !sample.Active || !sample.SunCalculated)
                return;
            Vessel vessel = __instance.Vessel;
            double now = Planetarium.GetUniversalTime();
            // Every fingerprint value must still hold and the vessel must be in physical flight.
            // The sun must come from this frame or the previous one: SunFrame 100 passes at frames
            // 100 and 101 and fails at 102. Vessel flux and integrator flux must also equal the
            // recorded flux and be finite.
            if (!Physical(vessel) || !BodyMatches(__instance)
                || vessel != sample.Vessel
                || vessel.protoVessel != sample.Proto
                || vessel.mainBody != sample.Body
                || sample.Situation
                    != StationExperimentRuntime.CurrentSituation(
                        vessel)
                || sample.StockSunlight != vessel.directSunlight
                || now < sample.SunUT
                || Time.frameCount < sample.SunFrame
                || Time.frameCount - sample.SunFrame > 1
                || sample.PartCount != vessel.parts.Count
                || sample.Game != HighLogic.CurrentGame
                || sample.SolarFlux != IntegratorFlux(__instance)
                || vessel.solarFlux != IntegratorFlux(__instance)
                || !ExperimentContainerState.Finite(vessel.solarFlux))
                return;
            // PhysicsTime ties the publication to this fixed step; TryRead demands that
            // Time.fixedTime still equals it.
            sample.UT = now;
            sample.PhysicsTime = Time.fixedTime;
            sample.Flux = vessel.solarFlux;
            sample.Published = true;
        }

        /// <summary>
        /// Publishes only when no exception occurred, a constants pass confirmed the sample, and
        /// the integrator is still running on a physical vessel.
        /// </summary>
        internal static Exception End(FlightIntegrator __instance,
                                      Exception __exception)
        {
            if (integrators.TryGetValue(__instance, out Sample sample))
            { sample.Active = false;
                if (__exception == null && sample.Published
                    && __instance.isRunning && Physical(__instance.Vessel))
                {
                    sample.Complete = true;
                    // Remove comes before Add because ConditionalWeakTable.Add throws on an
                    // existing key. The snapshot is a shallow copy, so later resets of the working
                    // sample leave the published values untouched.
                    publications.Remove(sample.Vessel);
                    publications.Add(sample.Vessel, sample.Snapshot());
                } }
            return __exception;
        }

        /// <summary>
        /// Serves both as an integrator's working state and, through Snapshot, as a vessel's
        /// published copy; the copy still references the same vessel, integrator and body objects.
        /// </summary>
        internal sealed class Sample
        {
            internal Vessel Vessel;
            internal FlightIntegrator Integrator;
            internal System.Object Proto;
            internal System.Object Game;
            internal CelestialBody Body;
            internal double SunUT;
            internal double UT;
            internal double Flux;
            internal bool Sunlight;
            internal bool Active;
            internal bool SunCalculated;
            internal bool Published;
            internal bool Complete;
            internal bool StockSunlight;
            internal string Situation = "";
            internal string Source = "StockFlightIntegrator";
            internal double SolarFlux;
            internal int PartCount;
            internal int SunFrame;
            internal float PhysicsTime;
            internal Sample Snapshot()
            { return (Sample)MemberwiseClone(); }
        }

        /// <summary>
        /// Requires a loaded, unpacked vessel in flight at normal rate with no warp.
        /// </summary>
        private static bool Physical(Vessel vessel)
        {
            return vessel != null && HighLogic.LoadedSceneIsFlight
                && FlightGlobals.ready && vessel.loaded
                && !vessel.packed
                && TimeWarp.CurrentRateIndex == 0
                && TimeWarp.CurrentRate == 1f;
        }

        /// <summary>
        /// Shorthand that discards the source and stock sunlight.
        /// </summary>
        internal static bool TryRead(Vessel vessel, double now,
                                     out double flux,
                                     out bool sunlight)
        {
            string ignored; bool stockSunlight;
            return TryRead(vessel, now, out flux, out sunlight,
                           out ignored, out stockSunlight);
        }
        /// <summary>
        /// Returns the published values only when they describe the physics step now in progress;
        /// otherwise it returns false with zeroed outputs.
        /// </summary>
        internal static bool TryRead(Vessel vessel, double now,
                                     out double flux,
                                     out bool sunlight,
                                     out string source,
                                     out bool stockSunlight)
        {
            flux = 0d; sunlight = false; source = "";
            stockSunlight = false;
            // now must equal the current UT exactly, and the publication may be at most 1.01 fixed
            // steps old: with a 0.02 s step, that is up to 0.0202 s. The integrator's live sample
            // must still agree on source and sunlight, with finite, non-negative flux whose
            // positivity matches sunlight, so flux 0 with sunlight true fails. The integrator's
            // solarFlux must also be unchanged.
            if (!Physical(vessel) || now != Planetarium.GetUniversalTime()
                || !publications.TryGetValue(
                        vessel, out Sample sample)
                || !sample.Complete
                || sample.Game != HighLogic.CurrentGame
                || sample.Proto != vessel.protoVessel
                || sample.Body != vessel.mainBody
                || sample.PartCount != vessel.parts.Count
                || sample.PhysicsTime != Time.fixedTime
                || now < sample.UT
                || now - sample.UT > TimeWarp.fixedDeltaTime * 1.01d
                || sample.Situation
                    != StationExperimentRuntime.CurrentSituation(vessel)
                || sample.Flux != vessel.solarFlux
                || !sample.Integrator.isRunning
                || !BodyMatches(sample.Integrator)
                || !integrators.TryGetValue(
                    sample.Integrator, out Sample source_sample)
                || !source_sample.SunCalculated
                || source_sample.Source != sample.Source
                || source_sample.Sunlight != sample.Sunlight
                || !ExperimentContainerState.Finite(source_sample.SolarFlux)
                || source_sample.SolarFlux < 0d
                || (source_sample.SolarFlux > 0d)
                    != source_sample.Sunlight
                || IntegratorFlux(sample.Integrator)
                    != source_sample.SolarFlux
                || sample.StockSunlight != vessel.directSunlight)
                return false;
            // Outputs come from the snapshot, not from live vessel state.
            flux = sample.Flux;
            sunlight = sample.Sunlight;
            source = sample.Source;
            stockSunlight = sample.StockSunlight;
            return true;
        }
    }
}
