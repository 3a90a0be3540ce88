/*
 * Checks and drives the SystemHeat fission reactor behind a ModuleEmergencySupport part, entirely
 * through reflection by type and field name, and collects a vessel's emergency power devices so a
 * caller can switch them. Valid compares the reactor's IDs, curves and resource entries with the
 * owner's configured rates. Switch acts on a live reactor module, while SwitchSnapshot writes the
 * matching state into a saved module node. EmergencySupport.Capture returns one Device per usable
 * emergency module, sorted by part id, each with a closure that sets the service flag together
 * with its reactor or generator.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Reflection;

namespace TalbeRel.Koffee
{
    static class EmergencyNfeReactor
    {
        internal const string ModuleName = "ModuleSystemHeatFissionReactor";
        internal const string HeatId = "KoffeeEmergencyReactor";
        /// <summary>
        /// 9.2016e7 seconds is 10 × 426 × 21600 s.
        /// </summary>
        internal const double TenKerbinYears = 9.2016e7, FuelReserve = 1e-6;
        const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Matching on the full type name needs no compile-time reference to SystemHeat.
        /// SingleOrDefault throws when a part has two such modules; Valid turns that into false,
        /// but Switch and HideControls let it propagate.
        /// </summary>
        internal static PartModule Find(Part part) { return part.Modules.Cast<PartModule>().SingleOrDefault(m => m.GetType().FullName == "SystemHeat.ModuleSystemHeatFissionReactor"); }
        /// <summary>
        /// Read returns null for a missing field, whereas Write below throws when the field is
        /// absent.
        /// </summary>
        static object Read(object module, string field) { var f = module.GetType().GetField(field, Flags); return f == null ? null : f.GetValue(module); }
        static double Number(object value) { return Convert.ToDouble(value, CultureInfo.InvariantCulture); }
        static void Write(object module, string field, object value) { module.GetType().GetField(field, Flags).SetValue(module, value); }
        /// <summary>
        /// Relative tolerance of 1e-5 of b, with a floor of 1e-18. For b = 0.5 the limit is 5e-6,
        /// so 0.500004 matches and 0.50001 does not. Any non-finite input fails.
        /// </summary>
        static bool Near(double a, double b) { return EngineeringMath.Finite(a) && EngineeringMath.Finite(b) && Math.Abs(a - b) <= Math.Max(1e-18, Math.Abs(b) * 1e-5); }
        internal static bool Valid(ModuleEmergencySupport owner)
        {
            // Any reflection error, null result or bad cast inside, such as a missing curve field,
            // makes Valid return false instead of throwing.
            try {
                var reactor = Find(owner.part);
                // Rejects a part that also has a ModuleGenerator, wrong module IDs, a service with
                // per-kerbal heat, a non-positive or non-finite fuel rate, a reactor that does not
                // generate electricity, or a reactor lacking the parameterless Enable/Disable
                // methods that Switch invokes.
                if (reactor == null || owner.part.Modules.OfType<ModuleGenerator>().Any() ||
                    Read(reactor, "moduleID") as string != HeatId ||
                    Read(reactor, "systemHeatModuleID") as string != HeatId ||
                    owner.Service == null || owner.Service.heatKilowattsPerKerbal != 0 ||
                    owner.reactorFuelPerSecond <= 0 || !EngineeringMath.Finite(owner.reactorFuelPerSecond) ||
                    !Equals(Read(reactor, "GeneratesElectricity"), true) ||
                    reactor.GetType().GetMethod("EnableReactor", Type.EmptyTypes) == null ||
                    reactor.GetType().GetMethod("DisableReactor", Type.EmptyTypes) == null) return false;
                var heat = owner.part.Modules.Cast<PartModule>().Where(m => m.GetType().FullName == "SystemHeat.ModuleSystemHeat").ToArray();
                // Evaluates the named curve at 100, the throttle that Switch and SwitchSnapshot
                // set, through its reflected Evaluate(float).
                Func<string, double> curve = name => { var c = Read(reactor, name); return Number(c.GetType().GetMethod("Evaluate", new[] { typeof(float) }).Invoke(c, new object[] { 100f })); };
                // Requires exactly one resource entry with the expected name, a ratio near
                // reactorFuelPerSecond and NO_FLOW, plus DumpExcess false for outputs. For
                // example, a single EnrichedUranium input at 0.0001 passes when the fuel rate is
                // 0.0001.
                Func<string, string, bool> ratio = (field, resource) => {
                    var r = ((System.Collections.IEnumerable)Read(reactor, field)).Cast<object>().ToArray();
                    return r.Length == 1 && Read(r[0], "ResourceName") as string == resource &&
                        Near(Number(Read(r[0], "Ratio")), owner.reactorFuelPerSecond) && Read(r[0], "FlowMode")?.ToString() == "NO_FLOW" &&
                        (field != "outputs" || Equals(Read(r[0], "DumpExcess"), false));
                };
                // Heat generation at full throttle must cover both waste heat and electricity. For
                // example, heatKilowatts 50 and electricChargePerSecond 10 require a
                // HeatGeneration of about 60.
                return heat.Length == 1 && Read(heat[0], "moduleID") as string == HeatId &&
                    Near(curve("ElectricalGeneration"), owner.electricChargePerSecond) &&
                    Near(curve("HeatGeneration"), owner.heatKilowatts + owner.electricChargePerSecond) &&
                    Read(reactor, "FuelName") as string == "EnrichedUranium" &&
                    ratio("inputs", "EnrichedUranium") && ratio("outputs", "DepletedFuel");
            } catch { return false; }
        }
        internal static void Switch(Part part, bool on)
        {
            var reactor = Find(part) ?? throw new InvalidOperationException("Missing emergency NFE reactor.");
            // Already in the requested state: returns without touching LastUpdateTime or the
            // throttles.
            if (Equals(Read(reactor, "Enabled"), on)) return;
            Write(reactor, "LastUpdateTime", Planetarium.GetUniversalTime());
            // When enabling, manual control and full throttle are set before EnableReactor runs.
            // When disabling, throttle and electrical output are zeroed after DisableReactor.
            if (on) { Write(reactor, "ManualControl", true); Write(reactor, "CurrentReactorThrottle", 100f); Write(reactor, "CurrentThrottle", 100f); }
            reactor.GetType().GetMethod(on ? "EnableReactor" : "DisableReactor", Type.EmptyTypes).Invoke(reactor, null);
            if (!on) { Write(reactor, "CurrentThrottle", 0f); Write(reactor, "CurrentElectricalGeneration", 0f); }
        }
        internal static void SwitchSnapshot(ConfigNode node, bool on, double now)
        {
            // The third argument creates each key if the saved node lacks it. Reactor throttle
            // stays 100 even when off; only CurrentThrottle drops to 0.
            node.SetValue("Enabled", on.ToString(), true); node.SetValue("ManualControl", "True", true);
            node.SetValue("HibernateOnWarp", "False", true); node.SetValue("Hibernating", "False", true); node.SetValue("FirstLoad", "False", true);
            node.SetValue("CurrentReactorThrottle", "100", true); node.SetValue("CurrentThrottle", on ? "100" : "0", true);
            node.SetValue("LastUpdateTime", now.ToString("R", CultureInfo.InvariantCulture), true);
            if (!on) node.SetValue("CurrentElectricalGeneration", "0", true);
        }
        internal static void HideControls(Part part)
        {
            var reactor = Find(part); if (reactor == null) return;
            // Hides the player's reactor buttons and disables every action group entry, leaving
            // Switch as the way to change the reactor.
            foreach (var n in new[] { "EnableReactor", "DisableReactor", "EnableManual", "DisableManual", "EnableHibernate", "DisableHibernate" })
                if (reactor.Events[n] != null) reactor.Events[n].guiActive = reactor.Events[n].guiActiveEditor = false;
            foreach (BaseAction a in reactor.Actions) a.active = false;
        }
    }

    static class EmergencySupport
    {
        /// <summary>
        /// Id is the part's persistentId and sets the sort order. Switch applies the on/off state
        /// to the live module or to the saved nodes captured with it.
        /// </summary>
        internal sealed class Device { internal uint Id; internal double GenerationRate; internal bool NativeReactor, Enabled; internal Action<bool> Switch; }
        internal static System.Collections.Generic.List<Device> Capture(Vessel vessel)
        {
            var result = new System.Collections.Generic.List<Device>();
            // Loaded vessels: skips DISABLED parts and unconfigured modules. For non-nuclear parts
            // the closure uses Single, which throws unless the part has exactly one
            // ModuleGenerator.
            if (vessel.loaded)
                foreach (var part in vessel.parts.Where(p => p.State != PartStates.DISABLED))
                    foreach (var m in part.Modules.OfType<ModuleEmergencySupport>().Where(m => m.Configured))
                        result.Add(new Device { Id = part.persistentId, GenerationRate = m.electricChargePerSecond, NativeReactor = m.UsesNfeReactor, Enabled = m.Service.serviceEnabled, Switch = on => { m.Service.serviceEnabled = on; if (m.UsesNfeReactor) EmergencyNfeReactor.Switch(part, on); else { var g = part.Modules.OfType<ModuleGenerator>().Single(); if (on) g.Activate(); else g.Shutdown(); } } });
            else foreach (var proto in vessel.protoVessel?.protoPartSnapshots ?? new System.Collections.Generic.List<ProtoPartSnapshot>()) {
                // Unloaded vessels: a part is used only with exactly one emergency module snapshot
                // and exactly one configured prefab module, taken from partPrefab or else
                // partInfo.partPrefab.
                var emergency = proto.modules.Where(m => m.moduleName == "ModuleEmergencySupport").ToArray();
                if (emergency.Length != 1) continue;
                var prefab = proto.partPrefab ?? proto.partInfo?.partPrefab;
                var modules = prefab?.Modules.OfType<ModuleEmergencySupport>().ToArray();
                if (modules == null || modules.Length != 1 || !modules[0].Configured) continue;
                var services = proto.modules.Where(m => m.moduleName == "ModuleKomfortService").ToArray(); var nuclear = modules[0].UsesNfeReactor;
                var generators = proto.modules.Where(m => m.moduleName == (nuclear ? "ModuleSystemHeatFissionReactor" : "ModuleGenerator")).ToArray();
                // Also needs exactly one service node and one node of the generator type that
                // matches the prefab's reactor setting.
                if (services.Length != 1 || generators.Length != 1) continue;
                var service = services[0]; var generator = generators[0];
                // A missing or unparsable serviceEnabled leaves enabled false.
                bool enabled; bool.TryParse(service.moduleValues.GetValue("serviceEnabled"), out enabled);
                result.Add(new Device { Id = proto.persistentId, GenerationRate = modules[0].electricChargePerSecond, NativeReactor = nuclear, Enabled = enabled, Switch = on => { service.moduleValues.SetValue("serviceEnabled", on.ToString(), true); if (nuclear) EmergencyNfeReactor.SwitchSnapshot(generator.moduleValues, on, Planetarium.GetUniversalTime()); else generator.moduleValues.SetValue("generatorIsActive", on.ToString(), true); } });
            }
            // Sorting by persistent id gives an order that does not depend on part order in the
            // vessel.
            return result.OrderBy(d => d.Id).ToList();
        }
    }
}
