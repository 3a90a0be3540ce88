// Replacement of the contracts mod: parameter factories, contract requirements, config value parsing and the
// configured contract (a contract of a CONTRACT_TYPE).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Contracts;
using ContractConfigurator.ExpressionParser;
using UnityEngine;

namespace ContractConfigurator
{
    /// <summary>What reads config values: a parameter factory or a requirement. Parse errors name it.</summary>
    public interface IContractConfiguratorFactory { }

    /// <summary>Made from a PARAMETER node (`type = X` is the class XFactory); generates the parameter of an accepted
    /// contract.</summary>
    public abstract class ParameterFactory : IContractConfiguratorFactory
    {
        protected string type, title;

        /// <summary>Reads type and title (the type when absent); false when a value is wrong.</summary>
        public virtual bool Load(ConfigNode configNode)
        {
            bool valid = ConfigNodeUtil.ParseValue<string>(configNode, "type", x => type = x, this);
            return ConfigNodeUtil.ParseValue<string>(configNode, "title", x => title = x, this, type, null) & valid;
        }
        public abstract ContractParameter Generate(Contract contract);
    }

    /// <summary>Made from a REQUIREMENT node (`type = X` is the class XRequirement); a contract is offered only while
    /// all of its requirements are met. It is saved with the offered contract.</summary>
    public abstract class ContractRequirement : IContractConfiguratorFactory
    {
        protected internal string type;

        public virtual bool LoadFromConfig(ConfigNode configNode) => ConfigNodeUtil.ParseValue<string>(configNode, "type", x => type = x, this);
        public abstract bool RequirementMet(ConfiguredContract contract);
        protected virtual string RequirementText() => type;
        public virtual void OnSave(ConfigNode configNode) { }
        public virtual void OnLoad(ConfigNode configNode) { }
        internal string Text => RequirementText();
    }

    /// <summary>Reads typed values from config nodes. A value is a plain value (a number, a bool, an enum name, a body
    /// by name, a vessel by name or id) or a call of a method registered on the type, which selects the first vessel
    /// (or body) for which the call is true.</summary>
    public static class ConfigNodeUtil
    {
        /// <summary>A required value.</summary>
        public static bool ParseValue<T>(ConfigNode configNode, string key, Action<T> setter, IContractConfiguratorFactory obj) =>
            Parse(configNode, key, setter, obj, false, default, null);

        /// <summary>An optional value: the default when absent. A value that the validation rejects is an error.</summary>
        public static bool ParseValue<T>(ConfigNode configNode, string key, Action<T> setter, IContractConfiguratorFactory obj, T defaultValue, Func<T, bool> validation) =>
            Parse(configNode, key, setter, obj, true, defaultValue, validation);

        static bool Parse<T>(ConfigNode configNode, string key, Action<T> setter, IContractConfiguratorFactory obj, bool optional, T defaultValue, Func<T, bool> validation)
        {
            string text = configNode.GetValue(key);
            T value = defaultValue;
            if (text == null && !optional) return Error(obj, key, "a value is required");
            if (text != null && !TryParse(text, out value))
            {
                // A call that selects nothing is no error: the game just holds nothing that meets it now.
                if (!ExpressionParser<T>.IsCall(text)) return Error(obj, key, "'" + text + "' is not a " + typeof(T).Name);
                Debug.Log("[ContractConfigurator] " + obj?.GetType().Name + ": " + key + ": no " + typeof(T).Name + " meets " + text);
                return false;
            }
            if (validation != null && !validation(value)) return Error(obj, key, "'" + (text ?? ConfigNode.Format(value)) + "' is not valid");
            setter(value);
            return true;
        }

        static bool Error(IContractConfiguratorFactory obj, string key, string message)
        {
            Debug.LogError("[ContractConfigurator] " + (obj?.GetType().Name ?? "") + ": " + key + ": " + message);
            return false;
        }

        public static bool TryParse<T>(string text, out T value)
        {
            value = default;
            text = (text ?? "").Trim();
            if (ExpressionParser<T>.IsCall(text)) return ExpressionParser<T>.Select(text, Candidates<T>(), out value);
            object parsed = Parse(text, typeof(T));
            if (parsed == null) return false;
            value = (T)parsed;
            return true;
        }

        static IEnumerable<T> Candidates<T>() =>
            typeof(T) == typeof(Vessel) ? FlightGlobals.Vessels.Where(v => v != null).Cast<T>().ToArray()
            : typeof(T) == typeof(CelestialBody) ? FlightGlobals.Bodies.Cast<T>().ToArray() : Array.Empty<T>();

        static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(Vessel)) return FlightGlobals.Vessels.FirstOrDefault(v => v != null && (v.vesselName == text || Guid.TryParse(text, out var id) && v.id == id));
            if (type == typeof(CelestialBody)) return FlightGlobals.GetBodyByName(text);
            if (type.IsEnum) return Enum.TryParse(type, text, true, out object e) ? e : null;
            if (type == typeof(bool)) return bool.TryParse(text, out bool b) ? (object)b : null;
            try { return Convert.ChangeType(text, type, CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { return null; }
        }
    }

    /// <summary>A contract of a CONTRACT_TYPE: offered while the type's requirements are met, given its parameters
    /// by the type's factories when accepted. Saved with its type name, target body and requirements.</summary>
    public class ConfiguredContract : Contract
    {
        public string subType = "";
        public CelestialBody targetBody;
        internal readonly List<ContractRequirement> requirements = new List<ContractRequirement>();

        /// <summary>The current game's completed contracts, by contract type name.</summary>
        public static Dictionary<string, List<ConfiguredContract>> CompletedContractsByName =>
            (ContractSystem.Instance?.ContractsFinished ?? new List<Contract>()).OfType<ConfiguredContract>().Where(c => c.ContractState == State.Completed)
                .GroupBy(c => c.subType).ToDictionary(g => g.Key, g => g.ToList());

        public ConfiguredContract() { }
        internal ConfiguredContract(ContractType type) { subType = type.name; Title = type.title; }
        public ContractType contractType => ContractType.Get(subType);

        internal bool RequirementsMet() => requirements.All(r => r.RequirementMet(this));

        protected override void OnAccepted()
        {
            var factories = contractType?.LoadFactories();
            if (factories == null) { Debug.LogError("[ContractConfigurator] " + subType + ": the parameters can't be generated"); Fail(); return; }
            foreach (var f in factories)
            {
                var p = f.Generate(this);
                if (p != null) AddParameter(p);
            }
        }

        protected override void OnSave(ConfigNode node)
        {
            node.AddValue("subtype", subType);
            if (targetBody != null) node.AddValue("targetBody", targetBody.bodyName);
            foreach (var r in requirements)
            {
                var n = node.AddNode("REQUIREMENT");
                n.AddValue("type", r.type);
                r.OnSave(n);
            }
        }
        protected override void OnLoad(ConfigNode node)
        {
            subType = node.GetValue("subtype") ?? "";
            targetBody = FlightGlobals.GetBodyByName(node.GetValue("targetBody"));
            foreach (var n in node.GetNodes("REQUIREMENT"))
            {
                var r = ContractType.Create<ContractRequirement>(n.GetValue("type"), "Requirement");
                if (r == null) { Debug.LogError("[ContractConfigurator] " + subType + ": unknown requirement " + n.GetValue("type")); continue; }
                r.type = n.GetValue("type");
                r.OnLoad(n);
                requirements.Add(r);
            }
        }
    }
}
