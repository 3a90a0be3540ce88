/*
 * Contract requirement that holds while station hardware for one capability is available. The
 * capability is read from config with the same validity test as the parameter factories, and it is
 * kept across saves.
 */
using ContractConfigurator;
using ContractConfigurator.ExpressionParser;
using KSP.Localization;

namespace TalbeRel.Koffee.Contracts
{
    public sealed class KoffeeHardwareRequirement : ContractRequirement
    {
        private string capability = "Any";

        public override bool LoadFromConfig(ConfigNode node)
        {
            // The non-short-circuit & parses the capability even when the base load fails, and it
            // still returns false if either part failed.
            return base.LoadFromConfig(node) & ConfigNodeUtil.ParseValue(node, "capability", x => capability = x, this, "Any", x => StationContractChecks.Capability(x) >= 0);
        }

        public override bool RequirementMet(ConfiguredContract contract)
        {
            return StationContractChecks.HardwareAvailable(capability);
        }

        protected override string RequirementText()
        {
            return Localizer.Format("#Koffee_Contract_Hardware");
        }

        public override void OnSave(ConfigNode node)
        {
            node.AddValue("capability", capability);
        }

        public override void OnLoad(ConfigNode node)
        {
            // A missing saved value becomes "Invalid" rather than null.
            capability = node.GetValue("capability") ?? "Invalid";
        }
    }
}
