/*
 * Hooks Koffee power reporting into the DynamicBatteryStorage assembly through reflection and
 * Harmony postfixes, and supplies a resource broker that tallies requests. Initialize resolves the
 * settings fields and the handler PM property once, then patches the lab readers and, separately,
 * the converter and harvester flight readers. Every postfix checks Active, which rereads the live
 * DBS settings on each call. Shutdown clears the resolved members, so Active returns false and the
 * postfixes leave results untouched. StationDbsResourceBroker forwards to a stock ResourceBroker
 * with a fixed 0.02 interval for availability and requests, and accumulates Requested and
 * Received.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using KSP.Localization;
using UnityEngine;
namespace TalbeRel.Koffee {
internal static class StationDbsIntegration {
    /// <summary>
    /// Caches field lookups per runtime type and name, misses included as null, so repeated
    /// reflection on handler entries does only one GetField per pair.
    /// </summary>
    static readonly Dictionary<(Type,string),FieldInfo> fields=new();
    static FieldInfo enabled,handlers;static PropertyInfo handlerModule;static bool installed;
    internal static bool Active { get {
        // True only when DBS is enabled and its handler list holds exactly one entry for
        // ModuleKoffeePowerConsumer with these settings: a generic field handler and a continuous,
        // simulated Power consumer that reads dbsEditorDemand and dbsFlightDemand, each scaled by
        // -1. A second such entry, a missing config or any differing value yields false.
        if (!installed||enabled?.GetValue(null) is not true||handlers?.GetValue(null) is not System.Collections.IEnumerable list)return false;
        object mine=null;
        foreach (var item in list)if (Field(item,"handledModule") as string=="ModuleKoffeePowerConsumer"){if(mine!=null)return false;mine=item;}
        if(mine==null)return false;var config=Field(mine,"config");
        if (Field(mine,"handlerModuleName") as string=="GenericFieldDataHandler"&&
            Field(mine,"resourceType")?.ToString()=="Power"&&Equals(Field(mine,"consumer"),true)&&Equals(Field(mine,"producer"),false)&&
            Equals(Field(mine,"continuous"),true)&&Equals(Field(mine,"simulated"),true)&&config!=null&&Field(config,"editorFieldName") as string=="dbsEditorDemand"&&
            Field(config,"flightFieldName") as string=="dbsFlightDemand"&&Equals(Field(config,"editorValueScalar"),-1d)&&Equals(Field(config,"flightValueScalar"),-1d))return true;
        return false;
    }}
    internal static void Shutdown() { installed=false;handlers=null;enabled=null;handlerModule=null;fields.Clear(); }
    /// <summary>
    /// Returns null when the type has no such public field, so a missing member fails the
    /// comparisons in Active instead of throwing.
    /// </summary>
    static object Field(object value,string name) { var key=(value.GetType(),name);if(!fields.TryGetValue(key,out var field))fields[key]=field=key.Item1.GetField(name);return field?.GetValue(value); }

    internal static void Initialize(Harmony harmony) {
        if(installed)return;
        // Matches by simple assembly name. If none is found, DBS is absent and nothing is patched.
        // More than one is treated as an error below.
        var assembly=AppDomain.CurrentDomain.GetAssemblies().Where(a=>a.GetName().Name=="DynamicBatteryStorage").ToArray();
        if(assembly.Length==0){Debug.Log("[Koffee][DBS] Absent; stock warp policy retained.");return;}
        try{if(assembly.Length!=1)throw new InvalidOperationException("Multiple DBS assemblies.");var a=assembly[0];
        // With throwOnError set to true, a missing type jumps to the outer catch and leaves
        // installed false.
        var settings=a.GetType("DynamicBatteryStorage.Settings",true);var powerHandler=a.GetType("DynamicBatteryStorage.ModuleScienceConverterPowerHandler",true);a.GetType("DynamicBatteryStorage.GenericFieldDataHandler",true);
        enabled=settings.GetField("Enabled");handlers=settings.GetField("HandlerPartModuleData");handlerModule=powerHandler.GetProperty("PM");
        if(enabled?.FieldType!=typeof(bool)||handlers==null||handlerModule?.PropertyType!=typeof(PartModule))throw new InvalidOperationException("Unsupported DBS settings/handler API.");
        foreach(var name in new[]{"GetValueEditor","GetValueFlight"}){
            // Only non-public instance readers declared on the handler itself are patched. A
            // missing or differently shaped reader aborts setup before installed is set, though a
            // reader patched earlier in the loop keeps its postfix.
            var reader=powerHandler.GetMethod(name,BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.DeclaredOnly)??throw new MissingMethodException(powerHandler.FullName,name);
            if(reader.ReturnType!=typeof(double)||reader.GetParameters().Length!=0)throw new InvalidOperationException("Unsupported DBS lab reader.");
            harmony.Patch(reader,postfix:new HarmonyMethod(typeof(StationDbsIntegration),nameof(LaboratoryValue)));
        }
        // Converter and harvester patching has its own catch. A failure here only logs a warning
        // and installation still completes, while a handler patched before the failure keeps its
        // postfix.
        try{foreach(var name in new[]{"ModuleResourceConverterPowerHandler","ModuleResourceHarvesterPowerHandler"}){
            var converter=a.GetType("DynamicBatteryStorage."+name,true);
            var reader=converter.GetMethod("GetValueFlight",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);
            if(reader==null||reader.ReturnType!=typeof(double)||reader.GetParameters().Length!=0)throw new InvalidOperationException("Unsupported DBS native converter reader.");
            harmony.Patch(reader,postfix:new HarmonyMethod(typeof(StationDbsIntegration),nameof(ConverterValue)));
        }}catch(Exception e){Debug.LogWarning("[Koffee][DBS] Native converter presentation remains nominal where unsupported; billing unchanged. "+e);}

        // Reached only after both required lab readers were patched.
        installed=true;Debug.Log("[Koffee][DBS] Optional handlers ready: "+a.GetName().FullName+"; loaded warp billing requires Enabled and the effective Koffee CFG handler.");
        }catch(Exception e){installed=false;Debug.LogError("[Koffee][DBS] Compatibility unavailable; stock warp policy retained. "+e);}
    }
    internal static void ConverterValue(object __instance,ref double __result){
        // Only negative flight values are scaled: with a monitor factor of 0.5, a reading of -10
        // becomes -5. Zero and positive readings pass through unchanged.
        if(!Active||!HighLogic.LoadedSceneIsFlight||__result>=0)return;
        var converter=handlerModule?.GetValue(__instance,null) as BaseConverter;if(converter!=null)__result*=EngineeringKoffeeService.MonitorFactor(converter);
    }
    /// <summary>
    /// Zeroes both the editor and the flight lab readings for parts that carry a
    /// ModuleKoffeePowerConsumer, which leaves that part's draw to the consumer handler that Active
    /// verified. Other parts keep the DBS value.
    /// </summary>
    static void LaboratoryValue(object __instance,ref double __result){
        var module=handlerModule?.GetValue(__instance,null) as PartModule;
        if(Active&&StationLaboratoryPower.Enabled(module)&&module.part.Modules.OfType<ModuleKoffeePowerConsumer>().Any())__result=0;
    }
}
internal sealed class StationDbsResourceBroker : IResourceBroker {
    readonly ResourceBroker stock=new();
    internal double Requested{get;private set;}internal double Received{get;private set;}
    /// <summary>
    /// Availability checks and requests ignore the caller's deltaTime and pass 0.02 to the stock
    /// broker. Storage calls forward deltaTime unchanged.
    /// </summary>
    public double AmountAvailable(Part part,string name,double deltaTime,ResourceFlowMode flowMode)=>stock.AmountAvailable(part,name,0.02,flowMode);
    public double AmountAvailable(Part part,int resID,double deltaTime,ResourceFlowMode flowMode)=>stock.AmountAvailable(part,resID,0.02,flowMode);
    public double RequestResource(Part part,string name,double amount,double deltaTime,ResourceFlowMode flowMode)=>Record(amount,stock.RequestResource(part,name,amount,0.02,flowMode));
    public double RequestResource(Part part,int resID,double amount,double deltaTime,ResourceFlowMode flowMode)=>Record(amount,stock.RequestResource(part,resID,amount,0.02,flowMode));
    public double StorageAvailable(Part part,string name,double deltaTime,ResourceFlowMode mode,double fillAmount)=>stock.StorageAvailable(part,name,deltaTime,mode,fillAmount);
    public double StorageAvailable(Part part,int id,double deltaTime,ResourceFlowMode mode,double fillAmount)=>stock.StorageAvailable(part,id,deltaTime,mode,fillAmount);
    public double StoreResource(Part part,string name,double amount,double deltaTime,ResourceFlowMode mode)=>stock.StoreResource(part,name,amount,deltaTime,mode);
    public double StoreResource(Part part,int id,double amount,double deltaTime,ResourceFlowMode mode)=>stock.StoreResource(part,id,amount,deltaTime,mode);
    /// <summary>
    /// Totals grow across every request made through this instance. For example, a request of 5
    /// that returns 3 adds 5 to Requested and 3 to Received.
    /// </summary>
    double Record(double requested,double received){Requested+=requested;Received+=received;return received;}
}
}
