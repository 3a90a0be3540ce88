// Replacement of the SystemHeat mod: a fission reactor that burns its fuel into waste at the throttle it runs at,
// makes electricity, and puts the rest of its heat into its part's heat module.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace SystemHeat
{
    public class ModuleSystemHeatFissionReactor : PartModule
    {
        [KSPField] public string moduleID = "";
        /// <summary>The moduleID of the part's heat module that takes the waste heat.</summary>
        [KSPField] public string systemHeatModuleID = "";
        [KSPField] public bool GeneratesElectricity = true;
        [KSPField] public string FuelName = "EnrichedUranium";
        /// <summary>Outlet temperature (K) of the reactor's heat.</summary>
        [KSPField] public float NominalTemperature = 800f;
        /// <summary>EC/s and total heat (kW) against throttle (0-100).</summary>
        public FloatCurve ElectricalGeneration = new FloatCurve(), HeatGeneration = new FloatCurve();
        /// <summary>Fuel burnt and waste made per second at full throttle.</summary>
        public List<ResourceRatio> inputs = new List<ResourceRatio>(), outputs = new List<ResourceRatio>();
        [KSPField(isPersistant = true, guiActive = true, guiName = "Reactor")] public bool Enabled;
        [KSPField(isPersistant = true)] public bool ManualControl;
        [KSPField(isPersistant = true)] public double LastUpdateTime;
        /// <summary>The throttle asked for (0-100).</summary>
        [KSPField(isPersistant = true, guiActive = true, guiName = "Reactor throttle", guiUnits = "%")] public float CurrentReactorThrottle = 100f;
        /// <summary>The throttle reached, lower when fuel or waste room runs short.</summary>
        [KSPField(isPersistant = true)] public float CurrentThrottle;
        [KSPField(isPersistant = true, guiActive = true, guiName = "Generation", guiUnits = " EC/s")] public float CurrentElectricalGeneration;
        [KSPField(guiActive = true, guiName = "Waste heat", guiUnits = " kW")] public float CurrentWasteHeat;

        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            if (node.HasNode("ElectricalGeneration")) ElectricalGeneration.Load(node.GetNode("ElectricalGeneration"));
            if (node.HasNode("HeatGeneration")) HeatGeneration.Load(node.GetNode("HeatGeneration"));
            if (node.HasNode("INPUT_RESOURCE")) inputs = node.GetNodes("INPUT_RESOURCE").Select(Ratio).ToList();
            if (node.HasNode("OUTPUT_RESOURCE")) outputs = node.GetNodes("OUTPUT_RESOURCE").Select(Ratio).ToList();
        }
        static ResourceRatio Ratio(ConfigNode n)
        {
            double.TryParse(n.GetValue("Ratio"), NumberStyles.Float, CultureInfo.InvariantCulture, out double ratio);
            bool.TryParse(n.GetValue("DumpExcess"), out bool dump);
            var flow = Enum.TryParse(n.GetValue("FlowMode"), out ResourceFlowMode mode) ? mode : ResourceFlowMode.ALL_VESSEL;
            return new ResourceRatio(n.GetValue("ResourceName") ?? "", ratio, dump, flow);
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Enable Reactor")]
        public void EnableReactor() { Enabled = true; }
        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Disable Reactor")]
        public void DisableReactor() { Enabled = false; }
        [KSPEvent(guiActive = true, guiName = "Manual control")]
        public void EnableManual() { ManualControl = true; }
        [KSPEvent(guiActive = true, guiName = "Automatic control")]
        public void DisableManual() { ManualControl = false; }

        public void Update()
        {
            if (Events["EnableReactor"] is BaseEvent on) on.active = !Enabled;
            if (Events["DisableReactor"] is BaseEvent off) off.active = Enabled;
            if (Events["EnableManual"] is BaseEvent manual) manual.active = !ManualControl;
            if (Events["DisableManual"] is BaseEvent automatic) automatic.active = ManualControl;
        }

        /// <summary>Since the last update the running reactor burns fuel into waste at its throttle (as far as the fuel
        /// and the waste room in its part go), sends its electricity to the vessel and its waste heat (total heat less
        /// electricity) to the heat module.</summary>
        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || part == null || part.State == PartStates.DEAD || vessel == null || !vessel.loaded) return;
            double now = Planetarium.GetUniversalTime(), dt = LastUpdateTime > 0 ? Math.Max(0, now - LastUpdateTime) : 0;
            LastUpdateTime = now;
            float throttle = Enabled ? Mathf.Clamp(CurrentReactorThrottle, 0f, 100f) : 0f;
            double share = throttle > 0 ? 1 : 0;
            if (dt > 0 && share > 0)
            {
                foreach (var r in inputs.Where(r => r.Ratio > 0))
                    share = Math.Min(share, Stored(r.ResourceName, false) / (r.Ratio * throttle / 100 * dt));
                foreach (var r in outputs.Where(r => r.Ratio > 0 && !r.DumpExcess))
                    share = Math.Min(share, Stored(r.ResourceName, true) / (r.Ratio * throttle / 100 * dt));
                share = Math.Max(0, share);
                foreach (var r in inputs) part.RequestResource(r.ResourceName, r.Ratio * throttle / 100 * dt * share, r.FlowMode);
                foreach (var r in outputs) part.RequestResource(r.ResourceName, -r.Ratio * throttle / 100 * dt * share, r.FlowMode);
            }
            CurrentThrottle = (float)(throttle * share);
            CurrentElectricalGeneration = GeneratesElectricity && CurrentThrottle > 0 ? ElectricalGeneration.Evaluate(CurrentThrottle) : 0f;
            if (dt > 0 && CurrentElectricalGeneration > 0) part.RequestResource("ElectricCharge", -CurrentElectricalGeneration * dt);
            CurrentWasteHeat = CurrentThrottle > 0 ? Math.Max(0f, HeatGeneration.Evaluate(CurrentThrottle) - CurrentElectricalGeneration) : 0f;
            part.Modules.OfType<ModuleSystemHeat>().FirstOrDefault(m => m.moduleID == systemHeatModuleID)
                ?.AddFlux(moduleID, NominalTemperature, CurrentWasteHeat, true);
        }
        /// <summary>The part's amount of the resource, or its free room.</summary>
        double Stored(string name, bool room)
        {
            var r = part.Resources.Get(name);
            return r == null ? 0 : room ? r.maxAmount - r.amount : r.amount;
        }
    }
}
