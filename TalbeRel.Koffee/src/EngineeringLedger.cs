/*
 * Names the two engineering module families and four engineering affinity categories.
 */
namespace TalbeRel.Koffee
{
    internal enum EngineeringModuleFamily { ResourceHarvester, ResourceConverter }
    internal enum EngineeringAffinity { Extraction, Refining, Systems, Maintenance }
}
