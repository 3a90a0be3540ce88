// Replacement of the contracts mod: contract types read from CONTRACT_TYPE nodes, their loading at start, and the
// host's entry to offer, accept and list contracts.
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts;
using ContractConfigurator.ExpressionParser;
using UnityEngine;

namespace ContractConfigurator
{
    /// <summary>A contract type from a CONTRACT_TYPE node: name, title, targetBody (a body name, or a call that
    /// selects a body), maxCompletions (0, the default, for no limit), REQUIREMENT and PARAMETER nodes. A node's
    /// `type = X` names its class: the requirement class XRequirement, the parameter factory class XFactory. The
    /// nodes' values are read each time a contract is offered or accepted, so calls in them see the game as it is.</summary>
    public sealed class ContractType
    {
        static readonly List<ContractType> types = new List<ContractType>();
        public static IEnumerable<ContractType> AllTypes => types;
        public readonly string name, title, targetBody;
        public readonly int maxCompletions;
        readonly ConfigNode[] requirements, parameters;

        ContractType(ConfigNode node)
        {
            name = node.GetValue("name");
            title = node.GetValue("title") ?? name;
            targetBody = node.GetValue("targetBody");
            int.TryParse(node.GetValue("maxCompletions"), out maxCompletions);
            requirements = node.GetNodes("REQUIREMENT");
            parameters = node.GetNodes("PARAMETER");
        }

        public static ContractType Get(string name) => types.FirstOrDefault(t => t.name == name);

        internal static T Create<T>(string type, string suffix) where T : class
        {
            var t = type == null ? null : ContractSystem.FindType(typeof(T), type + suffix);
            return t == null ? null : (T)Activator.CreateInstance(t, true);
        }

        /// <summary>Lets every expression registrar in the loaded assemblies register its methods, then reads the
        /// contract types from the game database. A type without a name or a parameter, or naming an unknown class,
        /// is left out with an error.</summary>
        public static void LoadAll()
        {
            foreach (var t in AssemblyLoader.AllTypes.Where(t => typeof(IExpressionParserRegistrer).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface))
            {
                try { ((IExpressionParserRegistrer)Activator.CreateInstance(t, true)).RegisterExpressionParsers(); }
                catch (Exception e) { Debug.LogError("[ContractConfigurator] " + t.Name + ": " + e); }
            }
            types.Clear();
            foreach (var node in GameDatabase.Instance.GetConfigNodes("CONTRACT_TYPE"))
            {
                string error = Check(node);
                if (error == null) types.Add(new ContractType(node));
                else Debug.LogError("[ContractConfigurator] CONTRACT_TYPE " + node.GetValue("name") + ": " + error);
            }
            Debug.Log("[ContractConfigurator] " + types.Count + " contract types loaded");
        }

        static string Check(ConfigNode node)
        {
            string name = node.GetValue("name");
            if (string.IsNullOrEmpty(name)) return "no name";
            if (Get(name) != null) return "a second type of the name";
            if (node.HasValue("maxCompletions") && !int.TryParse(node.GetValue("maxCompletions"), out _)) return "maxCompletions is not a number";
            if (node.GetNodes("PARAMETER").Length == 0) return "no PARAMETER";
            foreach (var n in node.GetNodes("REQUIREMENT"))
                if (ContractSystem.FindType(typeof(ContractRequirement), n.GetValue("type") + "Requirement") == null) return "no requirement class for type " + n.GetValue("type");
            foreach (var n in node.GetNodes("PARAMETER"))
                if (ContractSystem.FindType(typeof(ParameterFactory), n.GetValue("type") + "Factory") == null) return "no parameter factory for type " + n.GetValue("type");
            return null;
        }

        /// <summary>A contract of this type, when its target body resolves, its requirements load and are met, and
        /// its parameter factories load; otherwise null.</summary>
        ConfiguredContract Offer()
        {
            var contract = new ConfiguredContract(this);
            if (targetBody != null && !ConfigNodeUtil.TryParse(targetBody, out contract.targetBody))
            {
                Debug.LogError("[ContractConfigurator] " + name + ": targetBody: no body " + targetBody);
                return null;
            }
            foreach (var node in requirements)
            {
                var r = Create<ContractRequirement>(node.GetValue("type"), "Requirement");
                if (!r.LoadFromConfig(node)) return null;
                contract.requirements.Add(r);
            }
            return contract.RequirementsMet() && LoadFactories() != null ? contract : null;
        }

        internal List<ParameterFactory> LoadFactories()
        {
            var factories = new List<ParameterFactory>();
            foreach (var node in parameters)
            {
                var f = Create<ParameterFactory>(node.GetValue("type"), "Factory");
                if (f == null || !f.Load(node)) return null;
                factories.Add(f);
            }
            return factories;
        }

        static bool Open(Contract c) => c.ContractState == Contract.State.Offered || c.ContractState == Contract.State.Active;

        /// <summary>Withdraws the offers whose requirements no longer hold, then offers a contract of every type that
        /// has none offered or active and is under its completion limit, when it can be offered. Returns the new offers.</summary>
        public static List<ConfiguredContract> GenerateOffers()
        {
            var offers = new List<ConfiguredContract>();
            var system = ContractSystem.Instance;
            if (system == null) return offers;
            foreach (var c in system.Contracts.OfType<ConfiguredContract>().Where(c => c.ContractState == Contract.State.Offered).ToArray())
                if (!c.RequirementsMet()) c.Withdraw();
            var completed = ConfiguredContract.CompletedContractsByName;
            foreach (var type in types)
            {
                if (system.Contracts.OfType<ConfiguredContract>().Any(c => c.subType == type.name && Open(c))) continue;
                if (type.maxCompletions > 0 && completed.TryGetValue(type.name, out var done) && done.Count >= type.maxCompletions) continue;
                ConfiguredContract contract = null;
                try { contract = type.Offer(); }
                catch (Exception e) { Debug.LogError("[ContractConfigurator] " + type.name + ": " + e); }
                if (contract == null) continue;
                system.AddContract(contract);
                offers.Add(contract);
            }
            return offers;
        }

        /// <summary>Accepts the offered contract of the type name, which generates its parameters; null when none is
        /// offered.</summary>
        public static ConfiguredContract Accept(string name)
        {
            var contract = ContractSystem.Instance?.Contracts.OfType<ConfiguredContract>().FirstOrDefault(c => c.subType == name && c.ContractState == Contract.State.Offered);
            contract?.Accept();
            return contract;
        }

        /// <summary>The game's contracts, one line each (type, state, title, target body), with the requirements of
        /// offers and the parameters with their states.</summary>
        public static IEnumerable<string> Lines()
        {
            var system = ContractSystem.Instance;
            if (system == null) yield break;
            foreach (var c in system.Contracts.Concat(system.ContractsFinished).Where(c => c.ContractState != Contract.State.Withdrawn))
            {
                var cc = c as ConfiguredContract;
                yield return (cc?.subType ?? c.GetType().Name) + " [" + c.ContractState + "] " + c.Title + (cc?.targetBody != null ? " (" + cc.targetBody.bodyName + ")" : "");
                if (cc != null && c.ContractState == Contract.State.Offered) foreach (var r in cc.requirements) yield return "  requires: " + r.Text;
                foreach (var p in c.AllParameters) yield return "  - " + p.Title + ": " + p.State;
            }
        }
    }

    /// <summary>Loads the contract types once, when the game reaches the main menu.</summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class ContractTypeLoader : MonoBehaviour
    {
        protected void Awake() => ContractType.LoadAll();
    }
}
