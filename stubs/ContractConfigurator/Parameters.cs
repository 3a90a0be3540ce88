// Replacement of the contracts mod: the vessel parameter, a contract goal that a vessel meets.
using System;
using System.Collections.Generic;
using Contracts;

namespace ContractConfigurator.Parameters
{
    /// <summary>A goal that a vessel meets. Each vessel checked keeps its result; the parameter completes when a vessel
    /// meets the condition and reverts when that vessel no longer does, or is gone. While one vessel holds the goal,
    /// other vessels' results leave the state alone unless the check forces a state change.</summary>
    public abstract class VesselParameter : ContractParameter
    {
        readonly Dictionary<Guid, bool> results = new Dictionary<Guid, bool>();
        Guid holder;

        protected VesselParameter() { }
        protected VesselParameter(string title) : base(title) { }

        protected abstract bool VesselMeetsCondition(Vessel vessel);

        protected void CheckVessel(Vessel vessel, bool forceStateChange = false)
        {
            if (vessel == null) return;
            results[vessel.id] = VesselMeetsCondition(vessel);
            if (forceStateChange || state != ParameterState.Complete || holder == vessel.id) SetState(vessel);
        }

        /// <summary>Sets the state from the vessel's last checked result.</summary>
        public virtual void SetState(Vessel vessel)
        {
            if (vessel == null) return;
            if (results.TryGetValue(vessel.id, out bool met) && met) { holder = vessel.id; SetComplete(); }
            else if (holder == vessel.id || holder == Guid.Empty) { holder = Guid.Empty; SetIncomplete(); }
        }

        protected override void OnUpdate()
        {
            if (state == ParameterState.Complete && holder != Guid.Empty && FlightGlobals.FindVessel(holder) == null) { holder = Guid.Empty; SetIncomplete(); }
        }

        protected override void OnSave(ConfigNode node)
        {
            if (holder != Guid.Empty) node.AddValue("vessel", holder.ToString("N"));
            OnParameterSave(node);
        }
        protected override void OnLoad(ConfigNode node)
        {
            Guid.TryParse(node.GetValue("vessel"), out holder);
            OnParameterLoad(node);
        }
        protected virtual void OnParameterSave(ConfigNode node) { }
        protected virtual void OnParameterLoad(ConfigNode node) { }
    }
}
