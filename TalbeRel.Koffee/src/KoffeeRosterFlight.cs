/*
 * Launches a crewed vessel into flight from the space center roster. The request is made by vessel
 * ID. TryStart checks that the scene and game are still the ones expected and validates the target
 * with Resolve. It then takes the game returned by Updated, writes it over the persistent save,
 * resolves the target index again in that game, and hands both to the flight driver. Starting
 * blocks a second transition while one is underway and is cleared on every failure path. Resolve
 * gives an index only when exactly one vessel matches and the whole fleet passes its checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using KSP.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace TalbeRel.Koffee
{
    internal sealed class KoffeeRosterFlight
    {
        internal bool Starting { get; private set; }

        /// <summary>
        /// Returns false with an empty errorKey when a transition is already running, so callers
        /// can tell that case apart from a real failure. releaseWindow is called only after every
        /// check has passed.
        /// </summary>
        internal bool TryStart(Game expectedGame, Guid id, Action releaseWindow, out string errorKey)
        {
            errorKey = "";
            if (Starting)
                return false;

            Game game = HighLogic.CurrentGame;
            if (HighLogic.LoadedScene != GameScenes.SPACECENTER || game == null || game != expectedGame)
            {
                errorKey = "#Koffee_Crew_FlightGameChanged";
                return false;
            }
            // The first check runs against the live game, before Updated is called or anything is
            // saved.
            if (!Resolve(game, id, out int ignored, out errorKey))
                return false;

            Starting = true;
            try
            {
                Game launch = game.Updated();
                // The scene or the current game may have changed while Updated ran, so this is
                // checked again before the save is written.
                if (game != HighLogic.CurrentGame || HighLogic.LoadedScene != GameScenes.SPACECENTER)
                {
                    Starting = false;
                    errorKey = "#Koffee_Crew_FlightGameChanged";
                    return false;
                }
                if (!Resolve(launch, id, out int ignoredTarget, out errorKey))
                {
                    Starting = false;
                    return false;
                }
                // launch overwrites the "persistent" save in the current save folder. A null or
                // empty return counts as a failed save, and nothing is launched.
                if (string.IsNullOrEmpty(GamePersistence.SaveGame(launch, "persistent", HighLogic.SaveFolder, SaveMode.OVERWRITE)))
                {
                    Starting = false;
                    errorKey = "#Koffee_Crew_FlightSaveFailed";
                    return false;
                }
                // The target is resolved again after saving, and this index is the one passed to
                // the flight driver together with launch.
                if (!Resolve(launch, id, out int target, out errorKey))
                {
                    Starting = false;
                    return false;
                }
                if (game != HighLogic.CurrentGame || HighLogic.LoadedScene != GameScenes.SPACECENTER)
                {
                    Starting = false;
                    errorKey = "#Koffee_Crew_FlightGameChanged";
                    return false;
                }

                // On success Starting is left true, and releaseWindow runs before the flight
                // driver takes over.
                releaseWindow();
                FlightDriver.StartAndFocusVessel(launch, target);
                return true;
            }
            catch (Exception error)
            {
                // Any exception, including one from releaseWindow or StartAndFocusVessel, clears
                // Starting so a later attempt can run.
                Starting = false;
                Debug.LogError("[Koffee] Roster flight transition failed: " + error);
                errorKey = "#Koffee_Crew_FlightFailed";
                return false;
            }
        }

        /// <summary>
        /// The default Missing key covers several cases: an empty ID, no flight state, no match,
        /// two or more matches, and a target with no crew.
        /// </summary>
        private static bool Resolve(Game game, Guid id, out int index, out string errorKey)
        {
            index = -1;
            errorKey = "#Koffee_Crew_FlightMissing";
            if (id == Guid.Empty || game.flightState?.protoVessels == null)
                return false;
            if (game.Mode == Game.Modes.MISSION_BUILDER)
            {
                errorKey = "#Koffee_Crew_FlightMode";
                return false;
            }
            List<ProtoVessel> vessels = game.flightState.protoVessels;
            for (int i = 0; i < vessels.Count; i++)
                if (vessels[i]?.vesselID == id)
                {
                    // A second vessel with the same ID fails here with the Missing key, before the
                    // fleet-wide duplicate check below can report it.
                    if (index >= 0)
                        return false;
                    index = i;
                }
            if (index < 0)
                return false;
            // A single bad vessel anywhere in the fleet blocks launching any vessel, not just that
            // one. A vessel is bad if it is null, has an empty ID, has no parts, has a part
            // without a loaded prefab, or shares its ID.
            if (!game.compatible || !game.flightState.compatible || vessels.Any(p => p == null || p.vesselID == Guid.Empty
                || p.protoPartSnapshots == null || p.protoPartSnapshots.Count == 0
                || p.protoPartSnapshots.Any(part => part?.partInfo?.partPrefab == null))
                || vessels.Select(p => p.vesselID).Distinct().Count() != vessels.Count)
            {
                errorKey = "#Koffee_Crew_FlightInvalidFleet";
                return false;
            }
            ProtoVessel target = vessels[index];
            // Only a discovery state that parses to exactly -1 counts as owned. A missing or
            // unparsable value fails as well.
            if (!int.TryParse(target.discoveryInfo?.GetValue("state"),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int state) || state != -1)
            {
                errorKey = "#Koffee_Crew_FlightUnowned";
                return false;
            }
            // At least one part must hold a non-null crew member. Otherwise the result is false
            // with the Missing key.
            if (target.protoPartSnapshots == null || target.protoPartSnapshots.Count == 0
                || !target.protoPartSnapshots.Any(p => p != null && p.protoModuleCrew?.Any(c => c != null) == true))
                return false;
            errorKey = "";
            return true;
        }
    }
}
