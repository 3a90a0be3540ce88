/*
 * Builds a station parameter that checks for an assigned engineer, with capability "Any" and no
 * anchor.
 */
using ContractConfigurator;
using Contracts;

namespace TalbeRel.Koffee.Contracts
{
    public sealed class KoffeeAssignedEngineerFactory : ParameterFactory
    {
        public override ContractParameter Generate(Contract contract)
        {
            return new KoffeeStationParameter(title, "Any", true, 0);
        }
    }
}
