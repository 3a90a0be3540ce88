/*
 * Reads a target station vessel from config and builds an anchored station parameter whose anchor
 * value comes from that vessel, so completion needs a vessel containing that anchor.
 */
using ContractConfigurator;
using Contracts;

namespace TalbeRel.Koffee.Contracts
{
    public sealed class KoffeeStationAnchorFactory : ParameterFactory
    {
        private Vessel targetStation;

        public override bool Load(ConfigNode node)
        {
            return base.Load(node) & ConfigNodeUtil.ParseValue<Vessel>(node, "targetStation", v => targetStation = v, this);
        }

        public override ContractParameter Generate(Contract contract)
        {
            return new KoffeeStationParameter(title, "Any", false, StationContractChecks.LaboratoryAnchor(targetStation), true);
        }
    }
}
