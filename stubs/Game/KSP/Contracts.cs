// Stand-in for the game: the contracts system, contracts with their parameters (goals), and the scenario module that
// keeps the offered, active and finished contracts, updates the active ones each frame and saves them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Contracts
{
    public enum ParameterState { Incomplete, Complete, Failed }

    /// <summary>A goal of a contract. Its state is its own to set; the contract reads it after each update.</summary>
    public class ContractParameter
    {
        protected ParameterState state = ParameterState.Incomplete;
        string title = "";
        public ParameterState State => state;
        public string Title => title;

        public ContractParameter() { }
        public ContractParameter(string title) { this.title = title ?? ""; }

        protected virtual void OnUpdate() { }
        protected virtual void OnSave(ConfigNode node) { }
        protected virtual void OnLoad(ConfigNode node) { }
        protected void SetComplete() => state = ParameterState.Complete;
        protected void SetIncomplete() => state = ParameterState.Incomplete;

        internal void Update() => OnUpdate();
        public void Save(ConfigNode node)
        {
            node.AddValue("name", GetType().Name);
            node.AddValue("title", title);
            node.AddValue("state", state.ToString());
            OnSave(node);
        }
        /// <summary>Makes the parameter of the class that the node names (by its parameterless constructor).</summary>
        public static ContractParameter Load(ConfigNode node)
        {
            var type = ContractSystem.FindType(typeof(ContractParameter), node.GetValue("name"));
            if (type == null) return null;
            var p = (ContractParameter)Activator.CreateInstance(type, true);
            p.title = node.GetValue("title") ?? "";
            if (!Enum.TryParse(node.GetValue("state"), out p.state)) p.state = ParameterState.Incomplete;
            p.OnLoad(node);
            return p;
        }
    }

    /// <summary>A contract: offered, then accepted (active); while active its parameters update, and it completes when
    /// every parameter is complete, or fails when one has failed.</summary>
    public class Contract
    {
        public enum State { Offered, Active, Completed, Failed, Withdrawn }
        readonly List<ContractParameter> parameters = new List<ContractParameter>();
        public State ContractState { get; private set; } = State.Offered;
        public string Title { get; protected set; } = "";
        public IEnumerable<ContractParameter> AllParameters => parameters;

        public ContractParameter AddParameter(ContractParameter parameter)
        {
            parameters.Add(parameter);
            return parameter;
        }

        public void Accept()
        {
            if (ContractState != State.Offered) return;
            ContractState = State.Active;
            OnAccepted();
        }
        public void Withdraw() { if (ContractState == State.Offered) ContractState = State.Withdrawn; }
        public void Complete() { if (ContractState == State.Active) ContractState = State.Completed; }
        public void Fail() { if (ContractState == State.Active) ContractState = State.Failed; }

        protected virtual void OnAccepted() { }
        protected virtual void OnSave(ConfigNode node) { }
        protected virtual void OnLoad(ConfigNode node) { }

        internal void Update()
        {
            if (ContractState != State.Active) return;
            foreach (var p in parameters.ToArray()) p.Update();
            if (parameters.Any(p => p.State == ParameterState.Failed)) Fail();
            else if (parameters.All(p => p.State == ParameterState.Complete)) Complete();
        }

        public void Save(ConfigNode node)
        {
            node.AddValue("type", GetType().Name);
            node.AddValue("state", ContractState.ToString());
            node.AddValue("title", Title);
            OnSave(node);
            foreach (var p in parameters) p.Save(node.AddNode("PARAM"));
        }
        public void Load(ConfigNode node)
        {
            if (Enum.TryParse(node.GetValue("state"), out State s)) ContractState = s;
            Title = node.GetValue("title") ?? "";
            OnLoad(node);
            foreach (var n in node.GetNodes("PARAM"))
            {
                var p = ContractParameter.Load(n);
                if (p != null) AddParameter(p);
                else Debug.LogError("[ContractSystem] unknown contract parameter " + n.GetValue("name"));
            }
        }
    }

    /// <summary>The game's contracts: the offered and active ones, and the finished (completed or failed) ones. Each
    /// frame it updates the active contracts and moves those that have ended; withdrawn offers are dropped.</summary>
    [KSPScenario(ScenarioCreationOptions.AddToNewCareerGames | ScenarioCreationOptions.AddToExistingCareerGames, GameScenes.FLIGHT, GameScenes.TRACKSTATION, GameScenes.SPACECENTER, GameScenes.EDITOR)]
    public class ContractSystem : ScenarioModule
    {
        public static ContractSystem Instance { get; private set; }
        public readonly List<Contract> Contracts = new List<Contract>();
        public readonly List<Contract> ContractsFinished = new List<Contract>();

        public override void OnAwake() => Instance = this;
        protected void OnDestroy() { if (Instance == this) Instance = null; }

        public void AddContract(Contract contract) { if (!Contracts.Contains(contract)) Contracts.Add(contract); }

        protected void Update()
        {
            foreach (var c in Contracts.ToArray()) c.Update();
            Sweep();
        }
        void Sweep()
        {
            foreach (var c in Contracts.Where(c => c.ContractState != Contract.State.Offered && c.ContractState != Contract.State.Active).ToArray())
            {
                Contracts.Remove(c);
                if (c.ContractState == Contract.State.Withdrawn) continue;
                ContractsFinished.Add(c);
                Debug.Log("[ContractSystem] " + c.ContractState + ": " + c.Title);
            }
        }

        public override void OnSave(ConfigNode node)
        {
            Sweep();
            var root = node.AddNode("CONTRACTS");
            foreach (var c in Contracts) c.Save(root.AddNode("CONTRACT"));
            foreach (var c in ContractsFinished) c.Save(root.AddNode("CONTRACT_FINISHED"));
        }
        public override void OnLoad(ConfigNode node)
        {
            Contracts.Clear();
            ContractsFinished.Clear();
            var root = node.GetNode("CONTRACTS");
            if (root == null) return;
            foreach (var n in root.GetNodes("CONTRACT")) { var c = Load(n); if (c != null) Contracts.Add(c); }
            foreach (var n in root.GetNodes("CONTRACT_FINISHED")) { var c = Load(n); if (c != null) ContractsFinished.Add(c); }
        }
        static Contract Load(ConfigNode node)
        {
            var type = FindType(typeof(Contract), node.GetValue("type"));
            if (type == null) { Debug.LogError("[ContractSystem] unknown contract type " + node.GetValue("type")); return null; }
            var c = (Contract)Activator.CreateInstance(type, true);
            c.Load(node);
            return c;
        }

        /// <summary>The class of the name, of the base type, in the assemblies the game has loaded.</summary>
        public static Type FindType(Type baseType, string name) =>
            name == null ? null : AssemblyLoader.AllTypes.FirstOrDefault(t => t.Name == name && baseType.IsAssignableFrom(t) && !t.IsAbstract);
    }
}

namespace Contracts.Parameters
{
    // The game's stock parameters live here; the project only imports the namespace, so it keeps one declaration.
    internal static class Marker { }
}
