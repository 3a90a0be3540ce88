/*
 * Feeds climate heat into the SystemHeat mod through reflection and Harmony patches. Initialize
 * requires exactly one SystemHeat assembly, resolves its members in Configure, and patches the
 * simulator's Simulate with a prefix and postfix and SimulateEditor with a prefix. Queue stores
 * per-module energy for the current UT; BeforeSimulation turns it into flux on each climate module
 * of every loop, and the flight postfix compares loop temperatures with part limits and explodes
 * overheated parts. Per-module records live in weak tables keyed by module, and any exception
 * clears them and logs once.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace TalbeRel.Koffee {
/// Publishes each climate module's heat into its SystemHeat loop and destroys
/// parts whose loop overheats.
internal static class KomfortSystemHeat {
 /// <summary>
 /// SystemHeat modules whose moduleID equals this value are the ones treated as climate modules.
 /// </summary>
 internal const string ModuleId = "KoffeeClimate";
 private const string SourceId = "Koffee.Climate";
 /// <summary>
 /// active gates every hook; failed limits error logging to a single message until Configure
 /// succeeds or Shutdown runs.
 /// </summary>
 private static bool active, failed;
 private static Type heatType;
 private static FieldInfo id, used, totalFlux, loopTemperature, loopId, overheatMarker;
 private static PropertyInfo loop, loops, members;
 private static MethodInfo addFlux;
 internal static bool Present { get; private set; }
 internal static void Initialize(Harmony harmony) {
  var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == "SystemHeat").ToArray();
  // Present stays true even if setup later fails, so KomfortThermal keeps stock heat off while the
  // bridge is inactive.
  Present = assemblies.Length != 0;
  if (!Present) { Debug.Log("[Koffee][SystemHeat] Absent; stock climate heat retained."); return; }
  try {
   if (assemblies.Length != 1) throw new InvalidOperationException("Multiple SystemHeat assemblies.");
   Configure(assemblies[0]);
   var ownerType = assemblies[0].GetType("SystemHeat.SystemHeatSimulator", true);
   foreach (var name in new[] {"Simulate", "SimulateEditor"}) {
    // Only the parameterless overloads are patched.
    var simulate = ownerType.GetMethod(name, Type.EmptyTypes);
    if (simulate == null || simulate.ReturnType != typeof(void)) throw new MissingMethodException(ownerType.FullName, name);
    // Flight passes are also checked for overheat after SystemHeat's own
    // simulation; the editor has no such check.
    if (name == "Simulate") harmony.Patch(simulate, prefix: new HarmonyMethod(typeof(KomfortSystemHeat), nameof(BeforeFlightSimulation)), postfix: new HarmonyMethod(typeof(KomfortSystemHeat), nameof(AfterFlightSimulation)));
    else harmony.Patch(simulate, prefix: new HarmonyMethod(typeof(KomfortSystemHeat), nameof(BeforeSimulation)));
   }
   Debug.Log("[Koffee][SystemHeat] Climate loop backend ready: " + assemblies[0].FullName);
  } catch (Exception error) { active = false; Failure(error); }
 }
 internal static void Configure(Assembly assembly) {
  // Any missing or unsupported member leaves the bridge inactive.
  Present = true;
  // Cleared first so that a throw partway through leaves every hook disabled.
  active = false;
  heatType = assembly.GetType("SystemHeat.ModuleSystemHeat", true);
  var simulatorType = assembly.GetType("SystemHeat.SystemHeatSimulator", true);
  var loopType = assembly.GetType("SystemHeat.HeatLoop", true);
  if (!typeof(PartModule).IsAssignableFrom(heatType)) throw new InvalidOperationException("Invalid SystemHeat module.");
  id = Field("moduleID", typeof(string));
  used = Field("moduleUsed", typeof(bool));
  totalFlux = Field("totalSystemFlux", typeof(float));
  loopTemperature = Field("currentLoopTemperature", typeof(float));
  loopId = Field("currentLoopID", typeof(int));
  loop = heatType.GetProperty("Loop") ?? throw new MissingMemberException("SystemHeat.ModuleSystemHeat.Loop");
  loops = simulatorType.GetProperty("HeatLoops") ?? throw new MissingMemberException("SystemHeatSimulator.HeatLoops");
  members = loopType.GetProperty("LoopModules") ?? throw new MissingMemberException("HeatLoop.LoopModules");
  addFlux = heatType.GetMethod("AddFlux", new[] {typeof(string), typeof(float), typeof(float), typeof(bool)}) ?? throw new MissingMethodException("SystemHeat.ModuleSystemHeat.AddFlux");
  // Looked up at any visibility; DestroyOverheatedPart sets it before exploding a part.
  overheatMarker = typeof(Part).GetField("explodeOverheat", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? throw new MissingFieldException("Part.explodeOverheat");
  if (overheatMarker.FieldType != typeof(bool)) throw new InvalidOperationException("Unsupported stock overheat marker.");
  if (loop.PropertyType != loopType || !typeof(System.Collections.IEnumerable).IsAssignableFrom(loops.PropertyType)
   || !typeof(System.Collections.IEnumerable).IsAssignableFrom(members.PropertyType) || addFlux.ReturnType != typeof(void)) throw new InvalidOperationException("Unsupported SystemHeat API.");
  active = true; failed = false;
 }
 /// <summary>
 /// A missing field has a null FieldType, so it throws just as a field of the wrong type does.
 /// </summary>
 private static FieldInfo Field(string name, Type type) { var value = heatType.GetField(name); if (value?.FieldType != type) throw new MissingFieldException(heatType.FullName, name); return value; }
 /// <summary>
 /// Replacing both tables drops all queued energy and all overheat history at once.
 /// </summary>
 internal static void Clear() { pending = new ConditionalWeakTable<PartModule, Pending>(); ClearFailureHistory(); }
 internal static void Shutdown() { Clear(); failed = active = Present = false; heatType = null; }
 private static PartModule Module(Part part) {
  if (!active) return null;
  foreach (PartModule module in part.Modules)
   if (heatType.IsInstanceOfType(module) && id.GetValue(module) as string == ModuleId) return module;
  return null;
 }
 internal static string Readiness(Part part) {
  try {
   if (!active) return "systemheat-unavailable";
   var module = Module(part);
   if (module == null) return "systemheat-missing-module";
   // Readiness needs moduleUsed true and a Loop assigned; until then the module reports
   // initializing.
   return used.GetValue(module) is bool on && on && loop.GetValue(module) != null ? "ready" : "initializing";
  } catch (Exception error) { Failure(error); return "systemheat-unavailable"; }
 }
 internal static bool Queue(Part part, double energy) {
  // Energy queued at an earlier UT is dropped, not accumulated.
  try {
   var module = Module(part);
   if (module == null) return false;
   var ut = Planetarium.GetUniversalTime();
   var step = TimeWarp.fixedDeltaTime;
   if (!ExperimentContainerState.Finite(ut) || !ExperimentContainerState.Finite(step) || step <= 0 || !ExperimentContainerState.Finite(energy) || energy < 0) return false;
   // The record lives as long as the module object, with no cleanup needed.
   var record = pending.GetOrCreateValue(module);
   // Example: 5 then 3 queued at UT 100 give 8; 4 queued next at UT 100.02 replaces them with 4.
   if (record.UT != ut) record.Energy = 0;
   record.UT = ut; record.Step = step; record.Energy += energy;
   return true;
  } catch (Exception error) { Failure(error); return false; }
 }
 internal static void BeforeSimulation(object __instance) {
  if (!active) return;
  try {
   if (!(loops.GetValue(__instance) is System.Collections.IEnumerable values)) return;
   double ut = Planetarium.GetUniversalTime(), step = TimeWarp.fixedDeltaTime;
   foreach (var loopValue in values)
    foreach (PartModule module in (System.Collections.IEnumerable)members.GetValue(loopValue)) {
     if (id.GetValue(module) as string != ModuleId) continue;
     double power = 0;
     // The editor has no queued energy and computes its power from the ship's crew instead.
     if (HighLogic.LoadedSceneIsEditor) power = EditorPower(module.part);
     else if (pending.TryGetValue(module, out var record)) {
      var age = ut - record.UT;
      // Queued energy is used only if it is fresh: with both steps 0.02, age must lie between
      // -1e-6 and 0.022 + 1e-6.
      if (HighLogic.LoadedSceneIsFlight && FlightGlobals.ready && module.part.vessel?.loaded == true &&
          module.part.State != PartStates.DEAD && used.GetValue(module) is bool on && on
          && KomfortRuntime.OptionsAt(ut).Enabled && ExperimentContainerState.Finite(step) && step > 0 && age >= -1e-6 && age <= Math.Max(step, record.Step) * 1.1 + 1e-6) power = record.Energy / step;
      // Cleared whether used or not, so the same energy is never published twice.
      record.Energy = 0;
     }
     // The power must fit a float, since AddFlux takes one.
     if (!ExperimentContainerState.Finite(power) || power < 0 || power > float.MaxValue) power = 0;
     // Called on every pass, so when nothing is queued the flux is reset to zero with the last
     // flag false.
     addFlux.Invoke(module, new object[] {SourceId, 350f, (float)power, power > 0});
     if (HighLogic.LoadedSceneIsFlight && KomfortThermalDiagnostics.Enabled) {
      KomfortThermalDiagnostics.SystemHeatPublished(module.part, power, (float)totalFlux.GetValue(module), (float)loopTemperature.GetValue(module), (int)loopId.GetValue(module));
     }
    }
  } catch (Exception error) { Clear(); Failure(error); }
 }
 private static double EditorPower(Part part) {
  var parts = EditorLogic.fetch?.ship?.parts;
  int? served = KoffeeEditorKomfort.Capture().CrewCount;
  if (parts == null || !served.HasValue || !KomfortRuntime.OptionsAt(Planetarium.GetUniversalTime()).Enabled) return 0;
  // Coverage is the crew served over the whole ship's climate capacity, capped at one.
  double capacity = parts.Where(p => p != null && p.State != PartStates.DEAD).SelectMany(p => p.Modules.OfType<ModuleKomfortService>())
   .Where(m => m.Valid && m.serviceEnabled && m.service == "Climate").Sum(m => m.capacity);
  // Coverage example: 2 crew served over a capacity of 8 gives 0.25; 6 over 4 caps at 1.
  double coverage = capacity > 0 ? Math.Min(1, served.Value / capacity) : 0;
  // Example: one module of capacity 4 at coverage 0.25 and 0.5 per kerbal gives 0.5; negative heat
  // per kerbal counts as 0.
  return part.Modules.OfType<ModuleKomfortService>()
   .Where(m => m.Valid && m.serviceEnabled && m.service == "Climate")
   .Sum(m => m.capacity * coverage * Math.Max(0, m.heatKilowattsPerKerbal));
 }
 private static void Failure(Exception error) {
  if (failed) return; failed = true;
  Debug.LogError("[Koffee][SystemHeat] Climate thermal integration error; stock heat remains excluded: " + error);
 }
 private sealed class Pending { internal double Energy, UT, Step; }
 /// <summary>
 /// Snapshot handed by Harmony from the flight prefix to its postfix.
 /// </summary>
 internal sealed class FlightPass {
  internal object Simulator;
  internal double UT, Step;
  internal bool Consumed;
  internal readonly System.Collections.Generic.List<LoopMember> Members = new System.Collections.Generic.List<LoopMember>();
 }
 internal sealed class LoopMember {
  internal PartModule Module;
  internal Part Part;
  internal Vessel Vessel;
  internal object Loop;
  internal int Id;
 }
 /// <summary>
 /// Last pass on which a module was seen, used to tell whether the current pass directly follows it
 /// on the same loop.
 /// </summary>
 private sealed class ThermalObservation {
  internal object Simulator, Loop;
  internal Vessel Vessel;
  internal double UT, Step;
  internal int Id;
  internal bool FailureIssued;
 }
 private static ConditionalWeakTable<PartModule, Pending> pending = new ConditionalWeakTable<PartModule, Pending>();
 private static ConditionalWeakTable<PartModule, ThermalObservation> thermalObservations = new ConditionalWeakTable<PartModule, ThermalObservation>();
 private static void ClearFailureHistory() { thermalObservations = new ConditionalWeakTable<PartModule, ThermalObservation>(); }
 internal static void BeforeFlightSimulation(object __instance, out FlightPass __state) {
  __state = null;
  // Capture the loop membership that SystemHeat uses for this pass.
  BeforeSimulation(__instance);
  // Flux is already published at this point; the snapshot is taken only in ready flight with a
  // usable step.
  if (!active || !HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready) return;
  double ut = Planetarium.GetUniversalTime(), step = TimeWarp.fixedDeltaTime;
  if (!ExperimentContainerState.Finite(ut) || !ExperimentContainerState.Finite(step) || step <= 0) return;
  try {
   if (!(loops.GetValue(__instance) is System.Collections.IEnumerable values)) return;
   var pass = new FlightPass {Simulator = __instance, UT = ut, Step = step};
   foreach (var loopValue in values)
    foreach (PartModule module in (System.Collections.IEnumerable)members.GetValue(loopValue)) {
     if (id.GetValue(module) as string != ModuleId) continue;
     var part = module.part;
     // A module that no longer qualifies loses its history, so it must be seen again before it can
     // be destroyed.
     if (part == null || part.State == PartStates.DEAD || part.vessel?.loaded != true || !(used.GetValue(module) is bool on) || !on || loop.GetValue(module) != loopValue) { thermalObservations.Remove(module); continue; }
     pass.Members.Add(new LoopMember {Module = module, Part = part, Vessel = part.vessel, Loop = loopValue, Id = (int)loopId.GetValue(module)});
    }
   // A null state makes the postfix do nothing.
   __state = pass;
  } catch (Exception error) { ClearFailureHistory(); Failure(error); }
 }
 internal static void AfterFlightSimulation(object __instance, FlightPass __state, bool __runOriginal = true) {
  // Consumed keeps the same snapshot from being evaluated twice.
  if (__state == null || __state.Consumed) return;
  __state.Consumed = true;
  double ut = Planetarium.GetUniversalTime();
  // __runOriginal is false when a prefix skipped Simulate, and the UT must still match the
  // prefix's UT.
  if (!__runOriginal || !active || __instance != __state.Simulator || !HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready
      || !ExperimentContainerState.Finite(ut) || Math.Abs(ut - __state.UT) > 1e-6) return;
  try {
   foreach (var member in __state.Members) {
    var part = member.Part;
    // Everything is rechecked, because the simulation may have moved the part or changed its loop.
    if (part == null || part.State == PartStates.DEAD || part.vessel?.loaded != true || !ReferenceEquals(part.vessel, member.Vessel)
     || !(used.GetValue(member.Module) is bool on) || !on || loop.GetValue(member.Module) != member.Loop
     || (int)loopId.GetValue(member.Module) != member.Id || !StillInSimulation(__instance, member)) { thermalObservations.Remove(member.Module); continue; }
    double temperature = (float)loopTemperature.GetValue(member.Module);
    if (!ExperimentContainerState.Finite(temperature) || temperature <= 0 || !ExperimentContainerState.Finite(part.maxTemp) || part.maxTemp <= 0) {
     thermalObservations.Remove(member.Module); continue;
    }
    var observation = thermalObservations.GetOrCreateValue(member.Module);
    // Example with steps of 0.02: last seen at 100.00 and now 100.02 counts as repeated; last seen
    // at 100.00 and now 100.10 does not.
    double age = __state.UT - observation.UT;
    bool repeated = observation.Simulator == __instance && observation.Loop == member.Loop && ReferenceEquals(observation.Vessel, part.vessel)
     && observation.Id == member.Id && age > 0 && age <= Math.Max(observation.Step, __state.Step) * 1.1 + 1e-6;
    // Read before the record is refreshed below; the refresh happens even when the loop is within
    // limits.
    bool alreadyIssued = observation.FailureIssued;
    observation.Simulator = __instance;
    observation.Loop = member.Loop;
    observation.Vessel = part.vessel;
    observation.UT = __state.UT;
    observation.Step = __state.Step;
    observation.Id = member.Id;
    // A part is destroyed once, and only after consecutive passes on the same
    // loop find the loop temperature above its limit.
    if (!repeated || alreadyIssued || CheatOptions.IgnoreMaxTemperature || temperature <= part.maxTemp) continue;
    // Set before the explosion so a throw during destruction cannot cause a second attempt for
    // this record.
    observation.FailureIssued = true;
    DestroyOverheatedPart(part, temperature, member.Id);
   }
  } catch (Exception error) { ClearFailureHistory(); Failure(error); }
 }
 private static bool StillInSimulation(object simulator, LoopMember member) {
  // Membership is matched by reference against the simulator's current loops.
  foreach (var loopValue in (System.Collections.IEnumerable)loops.GetValue(simulator))
   if (loopValue == member.Loop)
    foreach (var module in (System.Collections.IEnumerable)members.GetValue(loopValue))
     if (module == (object)member.Module) return true;
  return false;
 }
 private static void DestroyOverheatedPart(Part part, double temperature, int circuit) {
  try { Debug.Log("[Koffee][ClimateHeat] backend=SystemHeat event=overheat part=" + part.persistentId + " sampleUT=" + Planetarium.GetUniversalTime().ToString("G9", CultureInfo.InvariantCulture) + " loopID=" + circuit + " loopK=" + temperature.ToString("G9", CultureInfo.InvariantCulture) + " limitK=" + part.maxTemp.ToString("G9", CultureInfo.InvariantCulture)); } catch (Exception) { /* Diagnostics never affect thermal failure. */ }
  overheatMarker.SetValue(part, true);
  try {
   // The finally block explodes the part even if a handler of the event throws, unless it is
   // already dead.
   GameEvents.onOverheat.Fire(new EventReport(FlightEvents.OVERHEAT, part, part.partInfo?.title ?? part.name, "",
    0, "System Heat: " + temperature.ToString("F0", CultureInfo.CurrentCulture) + " / " + part.maxTemp.ToString("F0", CultureInfo.CurrentCulture) + " K", part.explosionPotential));
  } finally { if (part != null && part.State != PartStates.DEAD) part.explode(); }
 }
}
} // namespace TalbeRel.Koffee
