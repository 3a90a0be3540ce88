/*
 * Routes climate heat into a loaded flight part. Readiness reports inactive outside loaded flight,
 * defers to the SystemHeat bridge when that mod is present, and otherwise requires stock thermal
 * data and a vessel whose last physics UT is no more than about one thermal cadence behind. Apply
 * computes energy as served times kilowatts per kerbal times seconds and, only when ready, queues
 * it for SystemHeat or adds it as stock flux, reporting through diagnostics each time.
 */
using System;
using UnityEngine;

namespace TalbeRel.Koffee {
/// Climate heat injection into a loaded flight part: stock thermal flux when
/// SystemHeat is absent, queued loop flux when it is present.
internal static class KomfortThermal {
 internal static string Readiness(Part part) {
  if (part == null || part.State == PartStates.DEAD || part.vessel?.loaded != true || !HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready) return "inactive";
  if (KomfortSystemHeat.Present) return KomfortSystemHeat.Readiness(part);
  if (part.ptd == null || !ExperimentContainerState.Finite(part.thermalMass) || part.thermalMass <= 0
   || !ExperimentContainerState.Finite(part.temperature) || part.temperature <= 0
   || !ExperimentContainerState.Finite(part.skinTemperature) || part.skinTemperature <= 0) return "initializing";
  double ut = Planetarium.GetUniversalTime();
  double physicsUT = part.vessel.lastUT;
  double step = TimeWarp.fixedDeltaTime;
  double stockLimit = PhysicsGlobals.ThermalIntegrationMinStep;
  // Example: with a step of 0.02 and a minimum thermal step of 0.1, cadence is 0.12 and the
  // allowed lag is 0.132 + 1e-6.
  double maximumCadence = Math.Max(step, stockLimit + step);
  if (!ExperimentContainerState.Finite(ut) || !ExperimentContainerState.Finite(physicsUT) || physicsUT < 0
   || !ExperimentContainerState.Finite(step) || step <= 0 || !ExperimentContainerState.Finite(maximumCadence)
   || ut < physicsUT - 1e-6 || ut - physicsUT > maximumCadence * 1.1 + 1e-6) return "catchup";
  return "ready";
 }
 internal static void Apply(Part part, double served, double kilowattsPerKerbal, double seconds, bool readyAtStart = true) {
  if (part == null || part.State == PartStates.DEAD || part.vessel?.loaded != true || !HighLogic.LoadedSceneIsFlight || seconds <= 0) return;
  double step = TimeWarp.fixedDeltaTime;
  double energy = served * kilowattsPerKerbal * seconds;
  string readiness = Readiness(part);
  // A part that became ready during this span is reported as baseline and receives no heat.
  bool rateOnlyBaseline = readiness == "ready" && !readyAtStart;
  if (rateOnlyBaseline) readiness = "baseline";
  if (readiness == "ready" && served > 0 && ExperimentContainerState.Finite(served) && kilowattsPerKerbal > 0 && ExperimentContainerState.Finite(kilowattsPerKerbal)
      && step > 0 && ExperimentContainerState.Finite(energy) && ExperimentContainerState.Finite(step)) {
   if (KomfortSystemHeat.Present) {
    // Only a single physics step is queued; longer spans queue nothing.
    if (seconds > step * 1.1 + 1e-6 || !KomfortSystemHeat.Queue(part, energy)) KomfortThermalDiagnostics.Report(part, served, kilowattsPerKerbal, seconds, 0, readiness);
    else KomfortThermalDiagnostics.Report(part, served, kilowattsPerKerbal, seconds, energy, readiness);
   } else {
    // The span's energy becomes a rate per physics step; 3 served at 0.5 for 0.02 s gives 0.03, so
    // the flux is 1.5.
    part.AddThermalFlux(energy / step);
    KomfortThermalDiagnostics.Report(part, served, kilowattsPerKerbal, seconds, energy, readiness);
   }
  } else KomfortThermalDiagnostics.Report(part, served, kilowattsPerKerbal, seconds, 0, readiness);
 }
}
} // namespace TalbeRel.Koffee
