// Replacement of the power-readout mod (DynamicBatteryStorage): the handlers that read one part module's power flow
// each, in EC per second, positive for production and negative for draw.
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DynamicBatteryStorage
{
    public abstract class ModuleDataHandler
    {
        public HandlerModuleData Data { get; }
        /// <summary>The part module read.</summary>
        public PartModule PM { get; private set; }
        public bool Producer => Data.producer;
        public bool Consumer => Data.consumer;
        public bool Simulated => Data.simulated;
        public bool Continuous => Data.continuous;

        protected ModuleDataHandler(HandlerModuleData data) { Data = data; }
        public void Initialize(PartModule pm) => PM = pm;

        /// <summary>The flow now: in the editor what the module would do, in flight what it does.</summary>
        public double GetValue() => HighLogic.LoadedSceneIsEditor ? GetValueEditor() : GetValueFlight();
        protected virtual double GetValueEditor() => 0;
        protected virtual double GetValueFlight() => 0;

        /// <summary>The handler that the entry names, for the module, or null when no such handler exists.</summary>
        public static ModuleDataHandler Create(HandlerModuleData data, PartModule pm)
        {
            var type = typeof(ModuleDataHandler).Assembly.GetType("DynamicBatteryStorage." + data.handlerModuleName);
            if (type == null || !typeof(ModuleDataHandler).IsAssignableFrom(type) || type.IsAbstract) return null;
            var handler = (ModuleDataHandler)Activator.CreateInstance(type, data);
            handler.Initialize(pm);
            return handler;
        }

        /// <summary>Electric charge per second of the recipe ratios: outputs minus inputs.</summary>
        protected static double Charge(BaseConverter converter) =>
            converter.outputList.Where(r => r.ResourceName == "ElectricCharge").Sum(r => r.Ratio)
            - converter.inputList.Where(r => r.ResourceName == "ElectricCharge").Sum(r => r.Ratio);
    }

    /// <summary>Reads a number field of the module that the handler's configuration names, times its scalar.</summary>
    public class GenericFieldDataHandler : ModuleDataHandler
    {
        public GenericFieldDataHandler(HandlerModuleData data) : base(data) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override double GetValueEditor() => Read(Data.config.editorFieldName) * Data.config.editorValueScalar;
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override double GetValueFlight() => Read(Data.config.flightFieldName) * Data.config.flightValueScalar;
        double Read(string field)
        {
            var f = PM?.Fields[field];
            return f == null ? 0 : Convert.ToDouble(f.GetValue(PM), System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A converter's recipe charge while it runs (in the editor, as if it ran).</summary>
    public class ModuleResourceConverterPowerHandler : ModuleDataHandler
    {
        public ModuleResourceConverterPowerHandler(HandlerModuleData data) : base(data) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override double GetValueEditor() => Charge((BaseConverter)PM);
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override double GetValueFlight() => ((BaseConverter)PM).IsActivated ? Charge((BaseConverter)PM) : 0;
    }

    /// <summary>A drill's recipe charge while it runs (in the editor, as if it ran).</summary>
    public class ModuleResourceHarvesterPowerHandler : ModuleDataHandler
    {
        public ModuleResourceHarvesterPowerHandler(HandlerModuleData data) : base(data) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override double GetValueEditor() => Charge((BaseConverter)PM);
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override double GetValueFlight() => ((BaseConverter)PM).IsActivated ? Charge((BaseConverter)PM) : 0;
    }

    /// <summary>A science lab's draw while it researches: the charge in its recipe.</summary>
    public class ModuleScienceConverterPowerHandler : ModuleDataHandler
    {
        public ModuleScienceConverterPowerHandler(HandlerModuleData data) : base(data) { }
        double Nominal => Charge((ModuleScienceConverter)PM);
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override double GetValueEditor() => Nominal;
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override double GetValueFlight() => ((ModuleScienceConverter)PM).IsActivated ? Nominal : 0;
    }
}
