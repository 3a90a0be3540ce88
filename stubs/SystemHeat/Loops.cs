// Replacement of the SystemHeat mod: the heat modules of parts, joined by loop number into cooling loops whose coolant
// warms and cools with the heat flux the modules put in or take out, simulated each physics step in flight and each
// frame in the editor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SystemHeat
{
    /// <summary>A part's connection to a cooling loop: heat sources add flux (kW, negative takes heat out), the module's
    /// coolant volume adds to the loop's, and the loop's temperature shows here.</summary>
    public class ModuleSystemHeat : PartModule
    {
        [KSPField] public string moduleID = "";
        /// <summary>Litres of coolant the module adds to its loop.</summary>
        [KSPField] public float volume = 10f;
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Loop")] public int currentLoopID;
        [KSPField(isPersistant = true, guiActive = true, guiName = "Loop temperature", guiUnits = " K")] public float currentLoopTemperature;
        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Heat flux", guiUnits = " kW")] public float totalSystemFlux;
        /// <summary>The module takes part in its loop's simulation.</summary>
        public bool moduleUsed;
        public HeatLoop Loop { get; internal set; }
        readonly Dictionary<string, (float Temperature, float Flux, bool Nominal)> sources = new Dictionary<string, (float, float, bool)>();

        /// <summary>Sets the flux (kW) of the named source, at its outlet temperature; a source used for nominal sets the
        /// loop's nominal temperature.</summary>
        public void AddFlux(string id, float sourceTemperature, float flux, bool useForNominal)
        {
            sources[id] = (sourceTemperature, flux, useForNominal);
            totalSystemFlux = sources.Values.Sum(s => s.Flux);
        }
        internal float NominalTemperature => sources.Values.Where(s => s.Nominal).Select(s => s.Temperature).DefaultIfEmpty(0f).Max();
    }

    /// <summary>The modules of one loop number; their coolant (4 kJ per litre and kelvin) takes the net flux.</summary>
    public class HeatLoop
    {
        internal const float CoolantHeatCapacity = 4f;
        public int ID { get; }
        internal readonly List<ModuleSystemHeat> modules = new List<ModuleSystemHeat>();
        public IEnumerable LoopModules => modules;
        public float Temperature { get; internal set; }
        public float NominalTemperature { get; private set; }
        public float NetFlux { get; private set; }
        public float Volume => modules.Sum(m => Math.Max(0f, m.volume));
        internal HeatLoop(int id, float temperature) { ID = id; Temperature = temperature; }

        /// <summary>One step: the coolant warms by net flux × seconds / heat capacity (never below 0 K).</summary>
        internal void Step(double seconds)
        {
            NetFlux = modules.Sum(m => m.totalSystemFlux);
            NominalTemperature = modules.Select(m => m.NominalTemperature).DefaultIfEmpty(0f).Max();
            double capacity = Volume * CoolantHeatCapacity;
            if (seconds > 0 && capacity > 0) Temperature = (float)Math.Max(0, Temperature + NetFlux * seconds / capacity);
            foreach (var m in modules) m.currentLoopTemperature = Temperature;
        }
    }

    /// <summary>The loops of a set of parts (a vessel in flight, the ship in the editor).</summary>
    public class SystemHeatSimulator
    {
        readonly Func<IEnumerable<Part>> parts;
        readonly Dictionary<int, HeatLoop> loops = new Dictionary<int, HeatLoop>();
        public IEnumerable HeatLoops => loops.Values.ToList();
        public SystemHeatSimulator(Func<IEnumerable<Part>> parts) { this.parts = parts; }

        /// <summary>Joins the live parts' heat modules into loops by loop number; a loop keeps its coolant temperature
        /// while it has modules, and a new one starts at its modules' saved loop temperature (or their parts').</summary>
        void Refresh()
        {
            var live = (parts() ?? Enumerable.Empty<Part>()).Where(p => p != null && p.State != PartStates.DEAD)
                .SelectMany(p => p.Modules.OfType<ModuleSystemHeat>()).ToList();
            foreach (var loop in loops.Values) loop.modules.Clear();
            foreach (var group in live.GroupBy(m => m.currentLoopID))
            {
                if (!loops.TryGetValue(group.Key, out var loop))
                {
                    float saved = group.Max(m => m.currentLoopTemperature);
                    loops.Add(group.Key, loop = new HeatLoop(group.Key, saved > 0 ? saved : (float)group.Average(m => m.part.temperature)));
                }
                loop.modules.AddRange(group);
            }
            foreach (var id in loops.Where(l => l.Value.modules.Count == 0).Select(l => l.Key).ToList()) loops.Remove(id);
            foreach (var m in live) { m.Loop = loops[m.currentLoopID]; m.moduleUsed = true; }
        }

        /// <summary>A physics step in flight: the loops take the step's heat.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Simulate()
        {
            Refresh();
            foreach (var loop in loops.Values) loop.Step(TimeWarp.fixedDeltaTime);
        }

        /// <summary>In the editor no time passes: the loops are joined and their flux balance is shown.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SimulateEditor()
        {
            Refresh();
            foreach (var loop in loops.Values) loop.Step(0);
        }
    }

    /// <summary>Runs a loaded vessel's loops each physics step.</summary>
    public class SystemHeatVessel : VesselModule
    {
        SystemHeatSimulator simulator;
        public SystemHeatSimulator Simulator => simulator;
        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || !vessel.loaded) return;
            simulator = simulator ?? new SystemHeatSimulator(() => vessel.parts);
            simulator.Simulate();
        }
        public override void OnUnloadVessel() => simulator = null;
    }

    /// <summary>Runs the loops of the ship in the editor.</summary>
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public class SystemHeatEditor : MonoBehaviour
    {
        readonly SystemHeatSimulator simulator = new SystemHeatSimulator(() => EditorLogic.fetch?.ship?.parts);
        public void FixedUpdate() => simulator.SimulateEditor();
    }
}
