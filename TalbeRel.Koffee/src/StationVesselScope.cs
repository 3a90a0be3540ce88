/*
 * Tells whether a vessel is made only of asteroid or comet parts, judging live parts when it is
 * loaded and saved part snapshots otherwise.
 */
using Localizer = KSP.Localization.Localizer;

namespace TalbeRel.Koffee
{
    internal static class StationVesselScope
    {
        internal static bool IsNaturalObject(Vessel vessel)
        {
            // Every live part must be natural, so a single built part makes the result false; a
            // loaded vessel with no parts falls through to the snapshot check.
            if (vessel.loaded && vessel.parts.Count > 0)
            {
                foreach (var part in vessel.parts)
                    if (!NaturalPart(part?.partInfo?.name, part))
                        return false;
                return true;
            }

            var snapshots = vessel.protoVessel?.protoPartSnapshots;
            // A missing or empty snapshot list means not natural.
            if (snapshots == null || snapshots.Count == 0) return false;
            foreach (var snapshot in snapshots)
            {
                if (snapshot == null) return false;
                if (NaturalPart(snapshot.partName,
                    snapshot.partPrefab ?? snapshot.partInfo?.partPrefab)) continue;
                // A snapshot whose name and prefab fail the part test still counts if one of its
                // saved modules is named ModuleAsteroid or ModuleComet.
                var natural = false;
                foreach (var module in snapshot.modules)
                {
                    if (module.moduleName != "ModuleAsteroid"
                        && module.moduleName != "ModuleComet") continue;
                    natural = true;
                    break;
                }
                if (!natural) return false;
            }
            return true;
        }

        private static bool NaturalPart(string name, Part part)
        {
            // Matches either of the two part names, or an asteroid or comet module on the part;
            // with a null part only the name test applies.
            return name == "PotatoRoid" || name == "PotatoComet"
                || part?.FindModuleImplementing<ModuleAsteroid>() != null
                || part?.FindModuleImplementing<ModuleComet>() != null;
        }
    }
}
