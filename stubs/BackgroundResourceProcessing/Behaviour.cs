// Replacement of the background-resource mod: converter behaviours, which tell the solver what a converter takes and
// gives until its next changepoint.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BackgroundResourceProcessing.Core;

namespace BackgroundResourceProcessing.Behaviour
{
    // The game has a global ResourceConverter of its own.
    using ResourceConverter = BackgroundResourceProcessing.Core.ResourceConverter;

    public class ConverterBehaviour
    {
        public struct RateCalculatedEvent { public double CurrentTime; }

        public Vessel Vessel;
        /// <summary>Class name of the part module the behaviour was made for; empty for one added by other code.</summary>
        public string SourceModule = "";

        /// <summary>Inputs, outputs and the next changepoint at the state's time; the base takes and gives nothing.</summary>
        public virtual ConverterResources GetResources(VesselState state) => new ConverterResources();

        /// <summary>Called after the solver has set the converter's Rate at evt.CurrentTime.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnRatesComputed(BackgroundResourceProcessor processor, ResourceConverter converter, RateCalculatedEvent evt) { }

        protected virtual void OnSave(ConfigNode node) { }
        protected virtual void OnLoad(ConfigNode node) { }

        // Persistence: the type name, the source module, the [KSPField(isPersistant = true)] fields, then OnSave.
        static IEnumerable<FieldInfo> PersistentFields(Type type)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetCustomAttribute<KSPField>()?.isPersistant == true) yield return f;
        }

        internal void Save(ConfigNode node)
        {
            node.AddValue("name", GetType().FullName);
            node.AddValue("sourceModule", SourceModule ?? "");
            foreach (var f in PersistentFields(GetType())) node.AddValue(f.Name, ConfigNode.Format(f.GetValue(this)));
            OnSave(node);
        }

        internal static ConverterBehaviour Load(ConfigNode node, Vessel vessel)
        {
            string name = node.GetValue("name");
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name ?? "", false)).FirstOrDefault(t => t != null);
            if (type == null || !typeof(ConverterBehaviour).IsAssignableFrom(type) || type.IsAbstract)
            {
                LogUtil.Warn("Saved converter behaviour " + name + " is not a known behaviour type; the converter is dropped.");
                return null;
            }
            var behaviour = (ConverterBehaviour)Activator.CreateInstance(type, true);
            behaviour.Vessel = vessel;
            behaviour.SourceModule = node.GetValue("sourceModule") ?? "";
            foreach (var f in PersistentFields(type))
                if (node.GetValue(f.Name) is string text && Parse(text, f.FieldType, out object value)) f.SetValue(behaviour, value);
            behaviour.OnLoad(node);
            return behaviour;
        }

        internal static bool Parse(string text, Type type, out object value)
        {
            var c = CultureInfo.InvariantCulture;
            value = null;
            if (type == typeof(string)) value = text;
            else if (type.IsEnum) { if (Enum.TryParse(type, text, true, out object e)) value = e; }
            else if (type == typeof(bool)) { if (bool.TryParse(text, out bool b)) value = b; }
            else if (type == typeof(double)) { if (double.TryParse(text, NumberStyles.Float, c, out double d)) value = d; }
            else if (type == typeof(float)) { if (float.TryParse(text, NumberStyles.Float, c, out float f)) value = f; }
            else if (type == typeof(int)) { if (int.TryParse(text, NumberStyles.Integer, c, out int i)) value = i; }
            else if (type == typeof(uint)) { if (uint.TryParse(text, NumberStyles.Integer, c, out uint u)) value = u; }
            else if (type == typeof(long)) { if (long.TryParse(text, NumberStyles.Integer, c, out long l)) value = l; }
            return value != null;
        }

        internal static void SaveRatios(ConfigNode node, string name, IEnumerable<ResourceRatio> ratios)
        {
            foreach (var r in ratios)
            {
                var n = node.AddNode(name);
                n.AddValue("ResourceName", r.ResourceName);
                n.AddValue("Ratio", r.Ratio);
                n.AddValue("DumpExcess", r.DumpExcess);
                n.AddValue("FlowMode", r.FlowMode.ToString());
            }
        }

        internal static List<ResourceRatio> LoadRatios(ConfigNode node, string name)
        {
            var list = new List<ResourceRatio>();
            foreach (var n in node.GetNodes(name))
            {
                double.TryParse(n.GetValue("Ratio"), NumberStyles.Float, CultureInfo.InvariantCulture, out double ratio);
                bool.TryParse(n.GetValue("DumpExcess"), out bool dump);
                if (!Enum.TryParse(n.GetValue("FlowMode"), true, out ResourceFlowMode mode)) mode = ResourceFlowMode.NULL;
                list.Add(new ResourceRatio(n.GetValue("ResourceName"), ratio, dump, mode));
            }
            return list;
        }
    }

    /// <summary>A behaviour with a recipe of inputs and outputs, saved with it.</summary>
    public abstract class RecipeBehaviour : ConverterBehaviour
    {
        internal List<ResourceRatio> inputs = new List<ResourceRatio>();
        internal List<ResourceRatio> outputs = new List<ResourceRatio>();

        protected override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            SaveRatios(node, "INPUT_RESOURCE", inputs);
            SaveRatios(node, "OUTPUT_RESOURCE", outputs);
        }

        protected override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            inputs = LoadRatios(node, "INPUT_RESOURCE");
            outputs = LoadRatios(node, "OUTPUT_RESOURCE");
        }
    }

    /// <summary>A fixed recipe, as a running stock converter or generator has: the same inputs and outputs until the vessel loads.</summary>
    public class ConstantConverter : RecipeBehaviour
    {

        public ConstantConverter() { }
        public ConstantConverter(IEnumerable<ResourceRatio> inputs, IEnumerable<ResourceRatio> outputs)
        {
            this.inputs = inputs.ToList();
            this.outputs = outputs.ToList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ConverterResources GetResources(VesselState state)
        {
            return new ConverterResources { Inputs = inputs.ToList(), Outputs = outputs.ToList(), NextChangepoint = double.PositiveInfinity };
        }

    }

    /// <summary>
    /// A recipe that works through a share of a resource held by one module: each second it processes Fraction of
    /// the amount of ResourceName that the module holds, taking that amount as an input and giving Outputs per unit
    /// processed, plus the fixed Inputs while it processes anything. As the amount changes, the rates are recomputed
    /// after a tenth of it is used.
    /// </summary>
    public class ResourceRelativeBehaviour : RecipeBehaviour
    {
        [KSPField(isPersistant = true)] internal string ResourceName = "";
        [KSPField(isPersistant = true)] internal uint FlightId;
        [KSPField(isPersistant = true)] internal uint ModuleId;
        [KSPField(isPersistant = true)] internal double Fraction;

        public ResourceRelativeBehaviour() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ConverterResources GetResources(VesselState state)
        {
            var processor = Vessel?.FindVesselModuleImplementing<BackgroundResourceProcessor>();
            double held = processor == null ? 0 : processor.Inventories
                .Where(i => i.ResourceName == ResourceName && i.FlightId == FlightId && i.ModuleId == ModuleId).Sum(i => i.Amount);
            double processed = Fraction > 0 && held > 0 ? Fraction * held : 0;
            var result = new ConverterResources { Inputs = processed > 0 ? inputs.ToList() : new List<ResourceRatio>() };
            result.Inputs.Add(new ResourceRatio(ResourceName, processed, false, ResourceFlowMode.NO_FLOW));
            result.Outputs = outputs.Select(r => new ResourceRatio(r.ResourceName, r.Ratio * processed, r.DumpExcess, r.FlowMode)).ToList();
            result.NextChangepoint = processed > 0 ? state.CurrentTime + 0.1 / Fraction : double.PositiveInfinity;
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnRatesComputed(BackgroundResourceProcessor processor, ResourceConverter converter, RateCalculatedEvent evt)
        {
            base.OnRatesComputed(processor, converter, evt);
        }

    }
}
