/*
 * Two Harmony patches on the crew tooltip controller add specialty or engineering lines to
 * scientist and engineer tooltips. The SetTooltip postfix snapshots the stock description,
 * visibility, crew member and current game into a weak table keyed by the controller, then
 * rebuilds the tooltip. The OnTooltipAboutToSpawn prefix rebuilds it again from that same
 * snapshot. Refresh only appends text when the snapshot's game is the current game, and it
 * swallows any failure, logging just the first one.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using KSP.UI.TooltipTypes;
using KSP.Localization;
using UnityEngine;

namespace TalbeRel.Koffee
{
    static class ScientistTooltipPatches
    {
        /// <summary>
        /// The postfix runs after stock code has filled in the tooltip text, so it can capture that
        /// text; the prefix runs before display.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(TooltipController_CrewAC), "SetTooltip"),
                postfix: new HarmonyMethod(typeof(ScientistTooltipPatches),
                    "AfterSetTooltip"));
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(TooltipController_CrewAC),
                    "OnTooltipAboutToSpawn"),
                prefix: new HarmonyMethod(typeof(ScientistTooltipPatches),
                    "BeforeSpawn"));
        }

        /// <summary>
        /// The Harmony postfix stores the tooltip's stock text once per SetTooltip. Refresh then
        /// always rebuilds from that text instead of appending repeatedly.
        /// </summary>
        internal static void AfterSetTooltip(TooltipController_CrewAC __instance, ProtoCrewMember __0)
        {
            // The old entry is removed first because ConditionalWeakTable.Add throws on an
            // existing key. This also clears stale state when a controller is reused for a crew
            // member of another trait or for null.
            stock.Remove(__instance);
            if (__0 != null && (__0.trait == "Scientist" || __0.trait == "Engineer"))
            {
                // The snapshot has to be taken before Refresh, because Refresh overwrites
                // descriptionString and showTooltip.
                var original = new StockTooltip(__0, __instance);
                stock.Add(__instance, original);
                Refresh(__instance, original);
            }
        }

        /// <summary>
        /// The tooltip is rebuilt just before it appears, so profile changes made after SetTooltip
        /// still show.
        /// </summary>
        internal static void BeforeSpawn(TooltipController_CrewAC __instance)
        {
            // Controllers with no snapshot, such as those for other traits, keep their stock text
            // untouched.
            if (stock.TryGetValue(__instance, out StockTooltip original))
                Refresh(__instance, original);
        }

        static void Refresh(
            TooltipController_CrewAC tooltip, StockTooltip original)
        {
            try
            {
                string description = original.Description;
                bool show = original.Show;
                // Text captured under a different game is shown unchanged, so one save's
                // specialties never appear in another.
                if (original.Game != null && original.Game == HighLogic.CurrentGame)
                {
                    // The trait is checked again here because it is read from the live crew
                    // member, which may have changed since capture.
                    if (original.Crew.trait == "Scientist" ||
                        original.Crew.trait == "Engineer")
                    {
                        // This default text stays in place when no profile is found for the crew
                        // member's name.
                        string extraText = KoffeeResearchDisplay.Specialties(null);
                        if (KerbalSpecialtyScenario.TryGetScientistProfile(
                                original.Crew.name, out ScientistSpecialtyProfile profile))
                            extraText = Localizer.Format(
                                "#Koffee_Research_TooltipPrimary",
                                KoffeeResearchDisplay.Category(profile.PrimaryCategory),
                                profile.Score(profile.PrimaryCategory).ToString(
                                    System.Globalization.CultureInfo.InvariantCulture))
                                + "\n" + Localizer.Format(
                                "#Koffee_Research_TooltipSecondary",
                                KoffeeResearchDisplay.Category(profile.SecondaryCategory),
                                profile.Score(profile.SecondaryCategory).ToString(
                                    System.Globalization.CultureInfo.InvariantCulture));
                        // Engineers get the engineering text in place of the specialty lines.
                        if (original.Crew.trait == "Engineer")
                            extraText = EngineeringDisplay.Tooltip(original.Crew.name);
                        // Stock text "A" becomes "A", a blank line, then the extra text; empty
                        // stock text gives the extra text alone. Show is forced true so the
                        // tooltip appears even if stock code hid it.
                        description = string.IsNullOrEmpty(description) ? extraText :
                            description + "\n\n" + extraText;
                        show = true;
                    }
                }
                // When the game does not match, these writes put back the captured stock values.
                tooltip.descriptionString = description;
                tooltip.showTooltip = show;
            }
            catch (Exception exception)
            {
                // The flag is static, so only the first failure per process is logged. An
                // exception thrown before the assignments leaves the tooltip as it was.
                if (!errorLogged)
                {
                    errorLogged = true;
                    Debug.LogWarning("[Koffee] Scientist tooltip could not be " +
                        "updated: " + exception);
                }
            }
        }

        static bool errorLogged;
        /// <summary>
        /// ConditionalWeakTable lets destroyed tooltip controllers be collected along with their
        /// stored state.
        /// </summary>
        static readonly ConditionalWeakTable<
            TooltipController_CrewAC, StockTooltip> stock =
            new ConditionalWeakTable<TooltipController_CrewAC, StockTooltip>();

        sealed class StockTooltip
        {
            internal readonly ProtoCrewMember Crew;
            internal readonly Game Game;
            internal readonly string Description;
            internal readonly bool Show;

            internal StockTooltip(ProtoCrewMember crew, TooltipController_CrewAC tooltip)
            {
                Crew = crew;
                // The game is recorded so Refresh can recognise a snapshot taken under an earlier
                // game.
                Game = HighLogic.CurrentGame;
                Description = tooltip.descriptionString;
                Show = tooltip.showTooltip;
            }
        }
    }
}
