/*
 * Installs Harmony prefixes so that DeadlyScenario flushes all its state before Game.Updated runs.
 * Before Part.RemoveCrewmember runs, it also gets the part losing a crew member. Install needs the
 * caller's Harmony instance.
 */
using HarmonyLib;

namespace TalbeRel.Koffee
{
    internal static class DeadlyRestrictions
    {
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.Updated), new[] { typeof(GameScenes) }),
                prefix: new HarmonyMethod(typeof(DeadlyRestrictions), nameof(BeforeSnapshot)));
            harmony.Patch(AccessTools.Method(typeof(Part), nameof(Part.RemoveCrewmember)), prefix: new HarmonyMethod(
                typeof(DeadlyRestrictions), nameof(BeforeCrewRemoval)));
        }

        static void BeforeSnapshot() { DeadlyScenario.FlushAll(); }

        static void BeforeCrewRemoval(Part __instance) { DeadlyScenario.BeforeCrewRemoval(__instance); }
    }
}
