/*
 * Builds laboratory-check station parameters for a capability read from config. The capability
 * defaults to "Any" and is rejected when the capability check gives a negative value; no engineer
 * or anchor is used.
 */
using ContractConfigurator;
using Contracts;
using ContractConfigurator.ExpressionParser;

namespace TalbeRel.Koffee.Contracts
{
    public sealed class KoffeeLaboratoryFactory : ParameterFactory
    {
        private string capability = "Any";

        public override bool Load(ConfigNode node)
        {
            return base.Load(node) & ConfigNodeUtil.ParseValue(node, "capability", x => capability = x, this, "Any", x => StationContractChecks.Capability(x) >= 0);
        }

        public override ContractParameter Generate(Contract contract)
        {
            return new KoffeeStationParameter(title, capability, false, 0);
        }
    }
}
