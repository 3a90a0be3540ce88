/*
 * Lists the seven science categories and the outcomes of observing a scientist's level.
 */
namespace TalbeRel.Koffee
{
    internal enum ScienceCategory { Biology, Geology, MaterialsChemistry, Technology, Environment, Astronomy, Physics }

    internal enum ScientistLevelObservation { Unchanged, Changed, Gap, Rejected }
}
