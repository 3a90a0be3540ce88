// Replacement of the background-resource mod: the behaviours it gives the stock part modules (converters, drills,
// generators, the science lab), read from the module's state and its MODULE node in the part's config.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BackgroundResourceProcessing.Behaviour;
using BackgroundResourceProcessing.Core;

namespace BackgroundResourceProcessing.Converter
{
    /// <summary>A module's behaviour, with the other modules whose inventories its converter may pull from or push to.</summary>
    public class ModuleBehaviour
    {
        public ConverterBehaviour Behaviour { get; }
        internal readonly List<PartModule> PullModules = new List<PartModule>();
        internal readonly List<PartModule> PushModules = new List<PartModule>();
        internal readonly List<ResourceInventory> Inventories = new List<ResourceInventory>();
        public ModuleBehaviour(ConverterBehaviour behaviour) { Behaviour = behaviour; }
        public void AddPushModule(PartModule module) { if (module != null && !PushModules.Contains(module)) PushModules.Add(module); }
        internal void AddPullModule(PartModule module) { if (module != null && !PullModules.Contains(module)) PullModules.Add(module); }
    }

    /// <summary>
    /// The adapter for the modules of another mod, which an integration with that mod gives: a class deriving from
    /// BackgroundConverter&lt;T&gt; (with a constructor without parameters) in any loaded assembly, for modules of type T.
    /// </summary>
    public abstract class BackgroundConverter
    {
        static Dictionary<Type, BackgroundConverter> adapters;

        internal abstract ModuleBehaviour Behaviour(PartModule module);

        /// <summary>The adapter for the module's type (or the nearest base type that has one), or null.</summary>
        internal static BackgroundConverter For(PartModule module)
        {
            adapters ??= AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(t => !t.IsAbstract && t.BaseType is Type b && b.IsGenericType && b.GetGenericTypeDefinition() == typeof(BackgroundConverter<>) && t.GetConstructor(Type.EmptyTypes) != null)
                .GroupBy(t => t.BaseType.GetGenericArguments()[0]).ToDictionary(g => g.Key, g => (BackgroundConverter)Activator.CreateInstance(g.First()));
            for (var t = module.GetType(); t != null; t = t.BaseType)
                if (adapters.TryGetValue(t, out var adapter)) return adapter;
            return null;
        }

        /// <summary>The module's value of that name: for a saved part of an unloaded vessel its saved value first, then the
        /// module's member, then its config.</summary>
        public static string Value(PartModule module, string name) => BackgroundGenericConverter.Value(module, name);
    }

    /// <summary>An adapter for modules of type T.</summary>
    public abstract class BackgroundConverter<T> : BackgroundConverter where T : PartModule
    {
        /// <summary>The module's behaviour while its vessel is unloaded, or null when it converts nothing.</summary>
        public abstract ModuleBehaviour GetBehaviour(T module);
        internal override ModuleBehaviour Behaviour(PartModule module) => GetBehaviour((T)module);
    }

    /// <summary>The adapter for stock part modules; the processor keeps one.</summary>
    public class BackgroundGenericConverter
    {
        /// <summary>
        /// The behaviour of a stock module while its vessel is unloaded, or null when the module converts nothing
        /// (not a converter, or switched off).
        /// - ModuleGenerator: running when isAlwaysActive or generatorIsActive; INPUT_RESOURCE/OUTPUT_RESOURCE
        ///   (name, rate) of its config; outputs spill when full.
        /// - ModuleScienceConverter (IsActivated) with a ModuleScienceLab on the part: the lab's data (dataStored of
        ///   dataStorage) becomes the inventory BRPScienceLabData and its science (storedScience of the converter's
        ///   scienceCap) the inventory BRPScience. Each second it processes dataProcessingMultiplier times the
        ///   scientists aboard (each 1 + scientistBonus per level) over 10^researchTime of the stored data into
        ///   scienceMultiplier science per unit, drawing the INPUT_RESOURCE of its config (the converter's recipe).
        /// - any other module: the adapter an integration gives for its type (BackgroundConverter&lt;T&gt;), if any.
        /// - any other BaseConverter (IsActivated): INPUT_RESOURCE/OUTPUT_RESOURCE (ResourceName, Ratio, DumpExcess,
        ///   FlowMode) of its config; a ModuleResourceHarvester whose recipe does not give its ResourceName gives it at
        ///   Efficiency units a second.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ModuleBehaviour GetBehaviour(PartModule module)
        {
            if (module == null) return null;
            if (Is(module, "ModuleGenerator")) return Generator(module);
            if (module is ModuleScienceConverter) return Laboratory(module);
            if (module is BaseConverter) return Converter(module);
            return BackgroundConverter.For(module)?.Behaviour(module);
        }

        /// <summary>While a saved part of an unloaded vessel is read: its snapshot. The modules read are then those of
        /// the part's type, and the snapshot's values (its module values, ids and crew) come before theirs.</summary>
        static ProtoPartSnapshot saved;

        /// <summary>The behaviour of a saved module of an unloaded vessel: that of the part type's module, read with the
        /// part's saved values.</summary>
        internal ModuleBehaviour SavedBehaviour(ProtoPartSnapshot part, PartModule typeModule)
        {
            var previous = saved;
            saved = part;
            try { return GetBehaviour(typeModule); }
            finally { saved = previous; }
        }

        /// <summary>The saved values of a module of the part being read from its snapshot (the one of its class name at
        /// its position among those), or null for a live module.</summary>
        static ConfigNode SavedValues(PartModule module)
        {
            if (saved == null || module.part != saved.partPrefab) return null;
            int index = module.part.Modules.Where(m => m.moduleName == module.moduleName).ToList().IndexOf(module);
            return saved.modules.Where(m => m.moduleName == module.moduleName).ElementAtOrDefault(index)?.moduleValues;
        }

        internal static uint FlightId(ProtoPartSnapshot part, PartModule module) => part?.flightID ?? module.part.flightID;
        internal static uint ModuleId(ProtoPartSnapshot part, PartModule module)
        {
            var previous = saved;
            saved = part ?? saved;
            try { return uint.TryParse(SavedValues(module)?.GetValue("persistentId"), out uint id) ? id : module.PersistentId; }
            finally { saved = previous; }
        }

        static ModuleBehaviour Generator(PartModule module)
        {
            if (!Bool(module, "isAlwaysActive") && !Bool(module, "generatorIsActive")) return null;
            var config = Config(module);
            if (config == null) return null;
            var inputs = config.GetNodes("INPUT_RESOURCE").Select(n => new ResourceRatio(n.GetValue("name"), Number(n.GetValue("rate")), false, ResourceFlowMode.NULL));
            var outputs = config.GetNodes("OUTPUT_RESOURCE").Select(n => new ResourceRatio(n.GetValue("name"), Number(n.GetValue("rate")), true, ResourceFlowMode.NULL));
            return new ModuleBehaviour(new ConstantConverter(inputs, outputs));
        }

        static ModuleBehaviour Converter(PartModule module)
        {
            if (!Bool(module, "IsActivated")) return null;
            var config = Config(module);
            if (config == null) return null;
            var inputs = config.GetNodes("INPUT_RESOURCE").Select(Ratio).ToList();
            var outputs = config.GetNodes("OUTPUT_RESOURCE").Select(Ratio).ToList();
            if (Is(module, "ModuleResourceHarvester") && Value(module, "ResourceName") is string harvested && harvested != "" && !outputs.Any(r => r.ResourceName == harvested))
                outputs.Add(new ResourceRatio(harvested, Double(module, "Efficiency"), false, ResourceFlowMode.NULL));
            return new ModuleBehaviour(new ConstantConverter(inputs, outputs));
        }

        static ModuleBehaviour Laboratory(PartModule module)
        {
            var lab = module.part?.Modules.FirstOrDefault(m => Is(m, "ModuleScienceLab"));
            if (lab == null || !Bool(module, "IsActivated")) return null;
            var crew = saved != null ? saved.protoModuleCrew : module.part.protoModuleCrew;
            double scientists = crew.Where(c => c.HasEffect("ScienceSkill")).Sum(c => 1 + Double(module, "scientistBonus") * c.experienceLevel);
            var behaviour = new ResourceRelativeBehaviour
            {
                ResourceName = "BRPScienceLabData", FlightId = FlightId(saved, module), ModuleId = ModuleId(saved, lab),
                Fraction = Math.Max(0, Double(module, "dataProcessingMultiplier")) * scientists / Math.Pow(10, Double(module, "researchTime"))
            };
            behaviour.inputs.AddRange(Config(module)?.GetNodes("INPUT_RESOURCE").Select(Ratio) ?? Enumerable.Empty<ResourceRatio>());
            behaviour.outputs.Add(new ResourceRatio("BRPScience", Double(module, "scienceMultiplier"), false, ResourceFlowMode.NO_FLOW));
            var result = new ModuleBehaviour(behaviour);
            result.AddPullModule(lab);
            result.AddPushModule(lab);
            result.Inventories.Add(ModuleInventory(lab, "BRPScienceLabData", "dataStored", Double(lab, "dataStorage")));
            result.Inventories.Add(ModuleInventory(lab, "BRPScience", "storedScience", Double(module, "scienceCap")));
            return result;
        }

        static ResourceInventory ModuleInventory(PartModule owner, string resource, string key, double capacity)
        {
            double amount = Double(owner, key);
            return new ResourceInventory
            {
                ResourceName = resource, FlightId = FlightId(saved, owner), ModuleId = ModuleId(saved, owner), Amount = amount,
                OriginalAmount = amount, MaxAmount = Math.Max(capacity, amount), ModuleName = owner.moduleName, ModuleKey = key
            };
        }

        static ResourceRatio Ratio(ConfigNode n)
        {
            bool.TryParse(n.GetValue("DumpExcess"), out bool dump);
            if (!Enum.TryParse(n.GetValue("FlowMode"), true, out ResourceFlowMode mode)) mode = ResourceFlowMode.NULL;
            return new ResourceRatio(n.GetValue("ResourceName"), Number(n.GetValue("Ratio")), dump, mode);
        }

        // ---- reading a module: its saved value of that name (a saved part), else its member, else its config ----

        static bool Is(PartModule module, string typeName)
        {
            for (var t = module.GetType(); t != null; t = t.BaseType) if (t.Name == typeName) return true;
            return false;
        }

        static MemberInfo Member(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null; t = t.BaseType)
            {
                var member = (MemberInfo)t.GetField(name, flags) ?? t.GetProperty(name, flags);
                if (member != null) return member;
            }
            return null;
        }

        /// <summary>The module's MODULE node of the part config: the one of its class name at the module's position among those.</summary>
        internal static ConfigNode Config(PartModule module)
        {
            var nodes = module.part?.partInfo?.partConfig?.GetNodes("MODULE").Where(n => n.GetValue("name") == module.moduleName).ToArray();
            if (nodes == null || nodes.Length == 0) return null;
            int index = module.part.Modules.Where(m => m.moduleName == module.moduleName).ToList().IndexOf(module);
            return index >= 0 && index < nodes.Length ? nodes[index] : nodes[0];
        }

        internal static string Value(PartModule module, string name)
        {
            if (SavedValues(module)?.GetValue(name) is string text) return text;
            var member = Member(module.GetType(), name);
            object value = member is FieldInfo f ? f.GetValue(module) : member is PropertyInfo p && p.CanRead ? p.GetValue(module) : null;
            return value != null ? ConfigNode.Format(value) : Config(module)?.GetValue(name);
        }

        static bool Bool(PartModule module, string name) => bool.TryParse(Value(module, name), out bool b) && b;
        static double Double(PartModule module, string name) => Number(Value(module, name));
        static double Number(string text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && !double.IsNaN(d) ? d : 0;

        /// <summary>Sets the module's member of that name to the amount; false when it has no such writable member.</summary>
        internal static bool Write(PartModule module, string name, double amount)
        {
            var member = Member(module.GetType(), name);
            var type = member is FieldInfo f ? f.FieldType : member is PropertyInfo p && p.CanWrite ? p.PropertyType : null;
            if (type == null || !ConverterBehaviour.Parse(amount.ToString("R", CultureInfo.InvariantCulture), type, out object value)) return false;
            if (member is FieldInfo field) field.SetValue(module, value); else ((PropertyInfo)member).SetValue(module, value);
            return true;
        }
    }
}
