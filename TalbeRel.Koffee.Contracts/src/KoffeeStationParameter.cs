/*
 * Contract parameter that checks vessels for one of three conditions: a given anchor, an assigned
 * engineer, or a laboratory with a capability. Factories pass the mode in through the constructor,
 * and the same fields are saved and reloaded. Any bad or duplicated saved value marks the
 * configuration invalid, so no vessel can meet the condition. At most once per second, OnUpdate
 * rechecks every vessel, and SetState drops a completed state that the vessel no longer satisfies.
 */
using System.Globalization;
using System.Linq;
using ContractConfigurator;
using ContractConfigurator.Parameters;
using ContractConfigurator.ExpressionParser;
using Contracts;
using UnityEngine;

namespace TalbeRel.Koffee.Contracts
{
    public sealed class KoffeeStationParameter : VesselParameter
    {
        private string capability = "Invalid";
        private bool engineer, anchored, configurationValid;
        private uint anchor;
        private float nextCheck;

        /// <summary>
        /// Leaves the fields at their defaults until OnParameterLoad fills them.
        /// </summary>
        public KoffeeStationParameter() { }
        public KoffeeStationParameter(string title, string capability, bool engineer, uint anchor, bool anchored = false) : base(title)
        {
            this.capability = capability;
            this.engineer = engineer;
            this.anchor = anchor;
            this.anchored = anchored;
            configurationValid = ValidConfiguration();
        }

        private bool ValidConfiguration()
        {
            // Engineer and anchored exclude each other, and anchor must be nonzero exactly when
            // anchored; for example, anchored with anchor 0 fails.
            return StationContractChecks.Capability(capability) >= 0 && !(engineer && anchored) && (anchored ? anchor != 0 : anchor == 0);
        }

        protected override bool VesselMeetsCondition(Vessel vessel)
        {
            // Anchored mode takes priority, then engineer mode, otherwise the laboratory check for
            // the capability.
            return configurationValid && (anchored ? StationContractChecks.ContainsAnchor(vessel, anchor) : (engineer ? StationContractChecks.HasAssignedEngineer(vessel) : StationContractChecks.HasLaboratory(vessel, capability)));
        }

        public override void SetState(Vessel vessel)
        {
            base.SetState(vessel);

            // Reverts completion when the vessel no longer meets the condition after the base
            // state update.
            if (state == ParameterState.Complete && !VesselMeetsCondition(vessel))
            {
                state = ParameterState.Incomplete;
            }
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();

            if (Time.realtimeSinceStartup < nextCheck)
            {
                return;
            }

            // Throttles the scan to once per real-time second, independent of game time warp.
            nextCheck = Time.realtimeSinceStartup + 1;

            if (HighLogic.CurrentGame == null || FlightGlobals.Vessels == null)
            {
                return;
            }

            // ToArray snapshots the list, so changes to it during the checks don't disturb the
            // enumeration.
            foreach (Vessel vessel in FlightGlobals.Vessels.Where(v => v != null).ToArray())
            {
                CheckVessel(vessel, false);
            }
        }

        protected override void OnParameterSave(ConfigNode node)
        {
            base.OnParameterSave(node);

            node.AddValue("capability", capability);
            node.AddValue("engineer", engineer);
            node.AddValue("anchored", anchored);
            node.AddValue("anchor", anchor);
        }

        protected override void OnParameterLoad(ConfigNode node)
        {
            base.OnParameterLoad(node);
            capability = node.GetValue("capability") ?? "Invalid";
            bool validEngineer = bool.TryParse(node.GetValue("engineer"), out engineer);
            bool validAnchored = bool.TryParse(node.GetValue("anchored"), out anchored);
            // NumberStyles.None rejects signs, spaces and separators, so only plain digits parse.
            bool validAnchor = uint.TryParse(node.GetValue("anchor"), NumberStyles.None, CultureInfo.InvariantCulture, out anchor);
            // Each key must appear exactly once; a duplicated or absent key leaves the parameter
            // permanently unmet.
            configurationValid = validEngineer && validAnchored && validAnchor && ValidConfiguration() && new[] { "capability", "engineer", "anchored", "anchor" }.All(key => node.GetValues(key).Length == 1);
        }
    }
}
