// Replacement of the background-resource mod: its integration with the SystemHeat mod (it loads when both are
// installed), the behaviour of a SystemHeat fission reactor while its vessel is unloaded.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BackgroundResourceProcessing.Behaviour;
using BackgroundResourceProcessing.Converter;
using SystemHeat;

namespace BackgroundResourceProcessing.Integration.SystemHeat
{
    public class BackgroundSystemHeatFissionReactor : BackgroundConverter<ModuleSystemHeatFissionReactor>
    {
        /// <summary>An enabled reactor runs at its throttle: it burns its inputs into its outputs, makes its electricity
        /// and puts its waste heat (its heat less the electricity) into its heat module's loop as the resource
        /// BRPSystemHeatFlux&lt;loop&gt;; electricity and heat spill where nothing takes them. A reactor switched off or
        /// at throttle 0 converts nothing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ModuleBehaviour GetBehaviour(ModuleSystemHeatFissionReactor module)
        {
            if (!bool.TryParse(Value(module, "Enabled"), out bool enabled) || !enabled) return null;
            float.TryParse(Value(module, "CurrentReactorThrottle"), NumberStyles.Float, CultureInfo.InvariantCulture, out float throttle);
            throttle = Math.Max(0f, Math.Min(100f, throttle));
            if (throttle <= 0) return null;
            var inputs = module.inputs.Select(r => new ResourceRatio(r.ResourceName, r.Ratio * throttle / 100, r.DumpExcess, r.FlowMode));
            var outputs = module.outputs.Select(r => new ResourceRatio(r.ResourceName, r.Ratio * throttle / 100, r.DumpExcess, r.FlowMode)).ToList();
            float electricity = module.GeneratesElectricity ? module.ElectricalGeneration.Evaluate(throttle) : 0f;
            if (electricity > 0) outputs.Add(new ResourceRatio("ElectricCharge", electricity, true, ResourceFlowMode.ALL_VESSEL));
            float waste = Math.Max(0f, module.HeatGeneration.Evaluate(throttle) - electricity);
            var heat = module.part.Modules.OfType<ModuleSystemHeat>().FirstOrDefault(m => m.moduleID == module.systemHeatModuleID);
            if (waste > 0 && heat != null && int.TryParse(Value(heat, "currentLoopID"), out int loop))
                outputs.Add(new ResourceRatio("BRPSystemHeatFlux" + loop.ToString(CultureInfo.InvariantCulture), waste, true, ResourceFlowMode.ALL_VESSEL));
            return new ModuleBehaviour(new ConstantConverter(inputs, outputs));
        }
    }
}
