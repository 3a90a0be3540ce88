/*
 * Restores the saved state of Koffee part modules after a Background Resource Processing restore,
 * and supplies background emergency power. BrpRestoreQueue copies, per processor, the persisted
 * nodes of five module types from the vessel snapshot. It applies them to the matching live
 * modules, and back into the snapshot, only while game, vessel, snapshot and live module state
 * still match within three seconds; otherwise the entry is discarded. A flight-scene MonoBehaviour
 * forwards Update and OnDestroy to BrpPowerProvider. EmergencyGeneration installs Harmony prefixes
 * that suppress generator behaviour on emergency-support parts and swap the SystemHeat reactor
 * behaviour for EmergencyReactorGenerationBehaviour, which trades fuel for charge and heat flux.
 */
using System;
using System.Collections.Generic; using System.Diagnostics; using System.Linq;
using BackgroundResourceProcessing; using BackgroundResourceProcessing.Core;
using UnityEngine;
using Debug = UnityEngine.Debug;
namespace TalbeRel.Koffee.Brp;
// A defensive copy is the correctness boundary; this queue never applies newer intent to older state.
sealed class BrpRestoreQueue
{
 /// <summary>
 /// Seconds from Stopwatch ticks, e.g. timestamp 30,000,000 at frequency 10,000,000 gives 3.0;
 /// settable so the three-second deadline can be driven by another clock.
 /// </summary>
 internal static Func<double> Clock = () => (double)Stopwatch.GetTimestamp()/Stopwatch.Frequency;
 /// <summary>
 /// One captured module instance, located by part flightID, exact class name and ordinal among
 /// same-named modules on that part; Live and Before hold the live module and its saved text at
 /// capture, for later change detection.
 /// </summary>
 sealed class Item { internal uint FlightId; internal string Name=""; internal int Index; internal ConfigNode Node; internal PartModule Live; internal string Before=""; }
 /// <summary>
 /// Proto is the snapshot reference seen at capture and may be null; EmptyLaunch is true only when
 /// there were no snapshots and no converter uses either Koffee power behaviour.
 /// </summary>
 sealed class Pending { internal Game Game; internal Vessel Vessel; internal Guid Id; internal object Proto; internal Item[] Items=Array.Empty<Item>(); internal double Deadline; internal bool EmptyLaunch; }
 readonly Dictionary<BackgroundResourceProcessor,Pending> pending=new Dictionary<BackgroundResourceProcessor,Pending>();
 /// <summary>
 /// Revision text of the last applied restore per processor, so an Enqueue with identical content
 /// returns early.
 /// </summary>
 readonly Dictionary<BackgroundResourceProcessor,string> completed=new Dictionary<BackgroundResourceProcessor,string>();
 Game owner;
 internal int Count=>pending.Count;
 /// <summary>
 /// Serializes the module's current persisted state to text so two moments can be compared as
 /// strings.
 /// </summary>
 static string Saved(PartModule module) { var node=new ConfigNode("MODULE"); module.OnSave(node); return node.ToString(); }
 /// <summary>
 /// Matches the exact runtime type name, not subclasses, in part.Modules order, so the Nth match
 /// pairs with the Nth snapshot node of that name.
 /// </summary>
 static IEnumerable<PartModule> Modules(Part part,string name)=>part.Modules.Cast<PartModule>().Where(m=>m.GetType().Name==name);
 internal void Enqueue(BackgroundResourceProcessor processor)
 {
  // Both maps belong to one Game; a different current game wipes them before anything is queued.
  if(!ReferenceEquals(owner,HighLogic.CurrentGame)){Clear();owner=HighLogic.CurrentGame;}
  Vessel vessel=processor.Vessel;
  if(vessel==null){Debug.LogWarning("[Koffee][BRPRestore] Restore has no vessel identity; no state can be associated safely.");return;}
  var items=new List<Item>();
  var snapshots=vessel.protoVessel?.protoPartSnapshots;
  if(snapshots!=null)foreach(var part in snapshots)foreach(var name in new[]{nameof(ModuleKoffeeExperiment),nameof(ModuleKomfortService),nameof(ModuleEmergencySupport),nameof(ModuleKoffeeExperimentManager),nameof(ModuleKoffeeScienceStore)})
  {
   // Index counts per part and name; a part with no live counterpart yields Live null and an empty
   // Before, which later skips the change check.
   int index=0;var livePart=vessel.parts.FirstOrDefault(p=>p.flightID==part.flightID);
   foreach(var node in part.modules.Where(m=>m.moduleName==name))
   {
    var live=livePart==null?null:Modules(livePart,name).ElementAtOrDefault(index);
    // CreateCopy detaches the captured values from the snapshot, which may be edited or replaced
    // before apply.
    items.Add(new Item{FlightId=part.flightID,Name=name,Index=index++,Node=node.moduleValues.CreateCopy(),Live=live,Before=live==null?"":Saved(live)});
   }
  }
  // e.g. "<vessel id>/7/ModuleKomfortService/0/<node text>" joined by "|", the same format
  // TryApply stores on success.
  string revision=vessel.id+"/"+string.Join("|",items.Select(i=>i.FlightId+"/"+i.Name+"/"+i.Index+"/"+i.Node));
  if(completed.TryGetValue(processor,out string done)&&done==revision)return;
  // At most 128 pending entries; a processor already queued may still replace its own entry.
  if(pending.Count>=128&&!pending.ContainsKey(processor))
  {
   Debug.LogWarning("[Koffee][BRPRestore] Continuation limit reached; restore was not applied.");
   return;
  }
  // Replaces any earlier pending entry for this processor and restarts its three-second window.
  pending[processor]=new Pending{Game=HighLogic.CurrentGame,Vessel=vessel,Id=vessel.id,Proto=vessel.protoVessel,Items=items.ToArray(),Deadline=Clock()+3,EmptyLaunch=snapshots==null&&!processor.Converters.Any(c=>c.Behaviour is KoffeeResearchPowerBehaviour||c.Behaviour is KomfortPowerBehaviour)};
  TryApply(processor,false);
 }
 /// <summary>
 /// ToArray because TryApply removes entries while iterating; true allows a snapshot replaced
 /// during initialization.
 /// </summary>
 internal void AfterInitialize(Vessel vessel){foreach(var item in pending.ToArray())if(item.Value.Vessel==vessel)TryApply(item.Key,true);}
 internal void Tick(){foreach(var processor in pending.Keys.ToArray())TryApply(processor,false);}
 void Reject(BackgroundResourceProcessor processor,string reason)
 {pending.Remove(processor);Debug.LogWarning("[Koffee][BRPRestore] Continuation discarded: "+reason+"; no older state will be restored over newer work.");}
 /// <summary>
 /// All checks and module lookups finish before any OnLoad, so a restore is all-or-nothing;
 /// returning without Reject keeps the entry for a later retry until the deadline.
 /// </summary>
 void TryApply(BackgroundResourceProcessor processor,bool initialized)
 {
  if(!pending.TryGetValue(processor,out var p))return;
  var vessel=p.Vessel;
  if(!ReferenceEquals(p.Game,HighLogic.CurrentGame)||!ReferenceEquals(vessel,processor.Vessel)||vessel==null||vessel.id!=p.Id)
   {Reject(processor,"game/vessel identity changed");return;}
  if(Clock()>p.Deadline){Reject(processor,"three-second deadline");return;}
  // No snapshot parts yet: wait rather than reject.
  if(vessel.protoVessel?.protoPartSnapshots==null)return;
  if(p.Proto!=null&&!ReferenceEquals(p.Proto,vessel.protoVessel)&&!initialized)
   {Reject(processor,"snapshot replaced outside the checked Initialize boundary");return;}
  // Captured without a snapshot: only the post-initialize call may apply it.
  if(p.Proto==null&&!initialized)return;
  // Nothing captured: silently done when the vessel had a snapshot or was an empty launch,
  // otherwise discarded with a warning.
  if(p.Items.Length==0)
  {
   if(p.EmptyLaunch||p.Proto!=null)pending.Remove(processor);
   else Reject(processor,"background converters exist but no published snapshot was available");
   return;
  }
  var modules=new List<PartModule>();
  foreach(var item in p.Items)
  {
   var part=vessel.parts.FirstOrDefault(q=>q.flightID==item.FlightId);
   var module=part==null?null:Modules(part,item.Name).ElementAtOrDefault(item.Index);
   // A module not yet present is retried later, not rejected.
   if(module==null)return;
   // The same instance with unchanged saved text is required, so state newer than capture is never
   // overwritten.
   if(item.Live!=null&&(!ReferenceEquals(item.Live,module)||Saved(module)!=item.Before))
   {Reject(processor,"live module changed after capture");return;}
   modules.Add(module);
  }
  // modules[i] pairs with Items[i] because the loop above added exactly one module per item, in
  // order.
  for(int i=0;i<modules.Count;i++)
  {
   // A fresh copy per OnLoad keeps the stored node untouched by the module.
   var item=p.Items[i]; modules[i].OnLoad(item.Node.CreateCopy());
   var saved=vessel.protoVessel.protoPartSnapshots.FirstOrDefault(q=>q.flightID==item.FlightId)?.modules
    .Where(m=>m.moduleName==item.Name).ElementAtOrDefault(item.Index);
   // The snapshot also receives the values, so a later save keeps the restored state.
   if(saved!=null)saved.moduleValues=item.Node.CreateCopy();
  }
  completed[processor]=vessel.id+"/"+string.Join("|",p.Items.Select(i=>i.FlightId+"/"+i.Name+"/"+i.Index+"/"+i.Node));
  pending.Remove(processor);
 }
 /// <summary>
 /// One last apply attempt, then any leftover is discarded and the completed revision forgotten, so
 /// the next Enqueue applies again.
 /// </summary>
 internal void BeforeRecord(BackgroundResourceProcessor processor)
 {TryApply(processor,false);if(pending.ContainsKey(processor))Reject(processor,"new vessel record supersedes the pending restore");completed.Remove(processor);}
 /// <summary>
 /// Drops the pending entry without trying it and forgets the completed revision.
 /// </summary>
 internal void NewPublication(BackgroundResourceProcessor processor)
 {if(pending.ContainsKey(processor))Reject(processor,"new state publication");completed.Remove(processor);}
 internal void Clear(){pending.Clear();completed.Clear();owner=null;}
}

/// <summary>
/// Created in the flight scene; Update drives retries every frame and OnDestroy cancels them on
/// leaving.
/// </summary>
[KSPAddon(KSPAddon.Startup.Flight,false)]
public sealed class BrpRestoreContinuation:MonoBehaviour
{ void Update(){BrpPowerProvider.ContinueRestores();} void OnDestroy(){BrpPowerProvider.CancelRestores();} }

static class EmergencyGeneration
{
 static HarmonyLib.Harmony harmony;
 /// <summary>
 /// Harmony non-null makes repeated calls no-ops; the reactor patch is added only when both
 /// SystemHeat types resolve.
 /// </summary>
 internal static void Install()
 {
  if(harmony!=null)return;
  harmony=new HarmonyLib.Harmony("TalbeRel.Koffee.Brp.EmergencyGeneration");
  harmony.Patch(HarmonyLib.AccessTools.DeclaredMethod(typeof(BackgroundResourceProcessing.Converter.BackgroundGenericConverter),"GetBehaviour"),
   prefix:new HarmonyLib.HarmonyMethod(typeof(EmergencyGeneration),nameof(NativeGenerator)));
  var nativeType=HarmonyLib.AccessTools.TypeByName("BackgroundResourceProcessing.Integration.SystemHeat.BackgroundSystemHeatFissionReactor");
  var systemType=HarmonyLib.AccessTools.TypeByName("SystemHeat.ModuleSystemHeatFissionReactor");
  if(nativeType!=null&&systemType!=null)
   harmony.Patch(nativeType.GetMethod("GetBehaviour",new[]{systemType}),
    prefix:new HarmonyLib.HarmonyMethod(typeof(EmergencyGeneration),nameof(NativeReactor)));
 }
 /// <summary>
 /// Prefix: returning true runs the original GetBehaviour, false skips it and uses __result;
 /// requires exactly one configured support module using the reactor and an int currentLoopID on
 /// the SystemHeat module.
 /// </summary>
 static bool NativeReactor(PartModule __0,ref BackgroundResourceProcessing.Converter.ModuleBehaviour __result)
 {
  var supports=__0.part.Modules.OfType<ModuleEmergencySupport>().ToArray();
  if(supports.Length!=1||!supports[0].UsesNfeReactor)return true;
  var support=supports[0];
  if(!support.Configured)return true;
  var heat=__0.part.Modules.Cast<PartModule>().Single(m=>m.GetType().FullName=="SystemHeat.ModuleSystemHeat");
  int loop; var loopField=heat.GetType().GetField("currentLoopID"); object raw=loopField?.GetValue(heat); if(raw is int idValue)loop=idValue; else return true;
  __result=new BackgroundResourceProcessing.Converter.ModuleBehaviour(new EmergencyReactorGenerationBehaviour{
   PartId=__0.part.persistentId,ElectricalRate=support.electricChargePerSecond,
   WasteHeatRate=support.heatKilowatts,FuelRate=support.reactorFuelPerSecond,LoopId=loop});
  // The root part's BRPSystemHeatMarker, when present, is added as a push module.
  var marker=__0.vessel?.rootPart?.Modules.Cast<PartModule>().FirstOrDefault(m=>m.GetType().Name=="BRPSystemHeatMarker");
  if(marker!=null)__result.AddPushModule(marker);
  return false;
 }
 static bool NativeGenerator(PartModule __0,ref BackgroundResourceProcessing.Converter.ModuleBehaviour __result)
 {
  // Only ModuleGenerator on a part carrying any ModuleEmergencySupport gets a null behaviour;
  // other modules fall through.
  if(__0 is not ModuleGenerator||!__0.part.Modules.OfType<ModuleEmergencySupport>().Any())return true;
  __result=null;
  return false;
 }
}

public sealed class EmergencyGenerationBehaviour : BackgroundResourceProcessing.Behaviour.ConverterBehaviour
{
 public override BackgroundResourceProcessing.ConverterResources GetResources(BackgroundResourceProcessing.VesselState state)
 {
  double ut=state.CurrentTime;
  var result=new BackgroundResourceProcessing.ConverterResources{NextChangepoint=KomfortRuntime.NextBoundary(Vessel,ut)};
  var scenario=DeadlyScenario.Read(Vessel.id);
  if(scenario==null||!scenario.Initialized)return result;
  // Before the scenario's UT no output is given, and the changepoint moves to that UT so rates are
  // recomputed then.
  if(ut<scenario.UT){result.NextChangepoint=scenario.UT;return result;}
  if(!scenario.Emergency||!DeadlyScenario.OptionsAt(ut).Enabled||!KomfortRuntime.OptionsAt(ut).Enabled||DeadlyScenario.Members(Vessel).Length==0)return result;
  // e.g. non-reactor devices at 2 and 0.5 give 2.5 ElectricCharge per second; a zero sum adds no
  // output.
  double sum=EmergencySupport.Capture(Vessel).Where(d=>!d.NativeReactor).Sum(d=>d.GenerationRate);
  // The nuclear reactor remains a native part bridge above; every remaining service can safely use the BRP converter.
  if(sum>0)result.Outputs.Add(new ResourceRatio("ElectricCharge",sum,true,ResourceFlowMode.STAGE_PRIORITY_FLOW));
  return result;
 }
}

public sealed class EmergencyReactorGenerationBehaviour : BackgroundResourceProcessing.Behaviour.ConverterBehaviour
{
 /// <summary>
 /// Persisted settings set by the Harmony reactor prefix from the support module and the heat loop.
 /// </summary>
 [KSPField(isPersistant=true)] public uint PartId;
 [KSPField(isPersistant=true)] public double ElectricalRate;
 [KSPField(isPersistant=true)] public double WasteHeatRate;
 [KSPField(isPersistant=true)] public double FuelRate;
 [KSPField(isPersistant=true)] public int LoopId;
 /// <summary>
 /// Not persisted; the last CanRun result seen in GetResources, compared in OnRatesComputed.
 /// </summary>
 bool active;
 bool CanRun()
 {
  // If protoVessel is null the whole chain yields null, and null?.Length != 1 returns false.
  var parts=Vessel.protoVessel?.protoPartSnapshots
   .Where(p=>p.persistentId==PartId).ToArray();
  if(parts?.Length!=1)return false;
  var nodes=parts[0].modules.Where(m=>m.moduleName=="ModuleSystemHeatFissionReactor").ToArray();
  if(nodes.Length!=1||!bool.TryParse(nodes[0].moduleValues.GetValue("Enabled"),out bool enabled)||!enabled)return false;
  var values=nodes[0].moduleValues;
  // An absent CoreIntegrity passes; a present one must parse as a finite value above zero.
  if(values.HasValue("CoreIntegrity")&&(!double.TryParse(values.GetValue("CoreIntegrity"),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out double integrity)||!EngineeringMath.Finite(integrity)||integrity<=0))return false;
  var processor=Vessel.FindVesselModuleImplementing<BackgroundResourceProcessing.BackgroundResourceProcessor>();
  if(processor==null)return false;
  var part=parts[0];
  // Part-level inventories only: fuel must exceed the reserve and DepletedFuel must have Available
  // above 1e-6.
  var inventories=processor.Inventories.Where(i=>i.FlightId==part.flightID&&!i.ModuleId.HasValue).ToArray();
  return inventories.Any(i=>i.ResourceName=="EnrichedUranium"&&i.Amount>EmergencyNfeReactor.FuelReserve)&&
   inventories.Any(i=>i.ResourceName=="DepletedFuel"&&i.Available>1e-6);
 }
 public override BackgroundResourceProcessing.ConverterResources GetResources(BackgroundResourceProcessing.VesselState state)
 {
  var result=new BackgroundResourceProcessing.ConverterResources{
   NextChangepoint=KomfortRuntime.NextBoundary(Vessel,state.CurrentTime)};
  // Any non-finite or out-of-range rate yields only the changepoint, with no resources.
  if(!EngineeringMath.Finite(ElectricalRate)||ElectricalRate<=0||!EngineeringMath.Finite(WasteHeatRate)||WasteHeatRate<0||!EngineeringMath.Finite(FuelRate)||FuelRate<=0)return result;
  // Scale is 1 or 0, so the same ratios are always listed, just zeroed when the reactor cannot
  // run.
  active=CanRun();double scale=active?1:0;
  result.Inputs.Add(new ResourceRatio("EnrichedUranium",FuelRate*scale,false,ResourceFlowMode.NULL));
  result.Outputs.Add(new ResourceRatio("DepletedFuel",FuelRate*scale,false,ResourceFlowMode.NULL));
  result.Outputs.Add(new ResourceRatio("ElectricCharge",ElectricalRate*scale,true,ResourceFlowMode.ALL_VESSEL));
  // Heat goes to a per-loop resource, e.g. LoopId 2 gives "BRPSystemHeatFlux2".
  if(WasteHeatRate>0)result.Outputs.Add(new ResourceRatio(
   "BRPSystemHeatFlux"+LoopId.ToString(System.Globalization.CultureInfo.InvariantCulture),WasteHeatRate*scale,true,ResourceFlowMode.ALL_VESSEL));
  return result;
 }
 public override void OnRatesComputed(BackgroundResourceProcessing.BackgroundResourceProcessor processor,
  BackgroundResourceProcessing.Core.ResourceConverter converter,
  BackgroundResourceProcessing.Behaviour.ConverterBehaviour.RateCalculatedEvent evt)
 {
  // When CanRun differs from the value used for these rates, a changepoint now plus MarkDirty
  // forces a recomputation.
  if(active==CanRun())return;
  converter.NextChangepoint=evt.CurrentTime;processor.MarkDirty();processor.SuppressNoProgressError();
 }
}
