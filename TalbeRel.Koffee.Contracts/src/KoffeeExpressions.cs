/*
 * Registers a Vessel expression method, KoffeeCanExpand, for contract configs: it is true only
 * when the capability check for the vessel passes and a completed KoffeeStationTutorial contract
 * targeted the vessel's main body.
 */
using ContractConfigurator;
using System.Linq;
using System.Collections.Generic;
using ContractConfigurator.ExpressionParser;

namespace TalbeRel.Koffee.Contracts
{
    public sealed class KoffeeExpressions : IExpressionParserRegistrer
    {
        public void RegisterExpressionParsers()
        {
            ExpressionParser<Vessel>.RegisterMethod(new Method<Vessel, string, bool>("KoffeeCanExpand", (vessel, capability) => StationContractChecks.CanExpand(vessel, capability) && TutorialComplete(vessel.mainBody)));
        }

        private static bool TutorialComplete(CelestialBody body)
        {
            // False when the body is null or when no contract of that name has completed.
            return body != null && ConfiguredContract.CompletedContractsByName.TryGetValue("KoffeeStationTutorial", out List<ConfiguredContract> completed) && completed.Any(contract => contract.targetBody == body);
        }
    }
}
