/*
 * Binds the static Kaffeinated ledger to the saved game. Each awake and each load clear the
 * ledger, the renewal coordinator and KoffeeLonapse. OnLoad then refills the ledger from KERBAL
 * nodes, and OnSave writes it back. The vessel-recovered event drops the start of each recovered
 * crew member, but only while the game that installed the handler is still current. The per-frame
 * Update forwards to KoffeeLonapse.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using KSP.UI.Screens;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// The load boundary for the per-kerbal flight ledger. It restores on load
    /// and lets KSP serialize every saved-game write without a fixed cadence.
    /// Payment and ready-tank resolution belong to the Keg component; this
    /// component owns only the crew timing state and its clearing on recovery.
    /// </summary>
    [KSPScenario(
        ScenarioCreationOptions.AddToAllGames,
        GameScenes.FLIGHT, GameScenes.SPACECENTER, GameScenes.TRACKSTATION)]
    public sealed class KerbalKoffeeScenario : ScenarioModule
    {
        /// <summary>
        /// Static, so it outlives scenario instances and games; that is why OnAwake and OnLoad
        /// clear it before use.
        /// </summary>
        internal static readonly KerbalKoffeeLedger Store = new KerbalKoffeeLedger();
        /// <summary>
        /// The game seen at awake or load; recovery events are ignored once the current game is a
        /// different one.
        /// </summary>
        private Game owner;
        /// <summary>
        /// Stops this instance from registering the recovery handler twice and lets OnDestroy
        /// remove it only if it was added.
        /// </summary>
        private bool subscribed;

        public override void OnAwake()
        {
            base.OnAwake();
            owner = HighLogic.CurrentGame;
            if (!subscribed)
            {
                GameEvents.onVesselRecovered.Add(OnVesselRecovered);
                subscribed = true;
            }
            EngineeringRenewalCoordinator.Clear();
            KoffeeLonapse.Reset();
            // Empties the ledger so a previous game's starts never leak into this one before
            // OnLoad supplies the saved state.
            Store.Clear();
        }

        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            owner = HighLogic.CurrentGame;
            EngineeringRenewalCoordinator.Clear();
            KoffeeLonapse.Reset();
            var loaded = new List<KoffeeStateRecord>();
            foreach (ConfigNode item in node.GetNodes("KERBAL"))
            {
                string name = item.GetValue("name") ?? "";
                string raw = item.GetValue("startUT");
                double startUT;
                // Nodes with a missing name or an unparsable or non-finite startUT are skipped one
                // by one instead of failing the whole load. Invariant culture matches the "R" text
                // that OnSave writes.
                if (string.IsNullOrEmpty(name) || !double.TryParse(
                    raw, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out startUT)
                    || double.IsNaN(startUT) || double.IsInfinity(startUT))
                {
                    continue;
                }
                loaded.Add(new KoffeeStateRecord(name, startUT));
            }
            Store.Load(loaded);
            Debug.Log("[Koffee] Loaded " + loaded.Count + " saved Kaffeinated state(s).");
        }

        public void Update()
        {
            KoffeeLonapse.Update();
        }

        private void OnVesselRecovered(ProtoVessel vessel, bool quick)
        {
            if (vessel == null || owner == null || owner != HighLogic.CurrentGame)
            {
                return;
            }
            foreach (ProtoCrewMember crew in vessel.GetVesselCrew())
            {
                double startUT;
                // Only crew with a valid recorded start are cleared and logged; everyone else on
                // the vessel is passed over.
                if (crew == null || !Store.TryGetStart(crew.name, out startUT))
                {
                    continue;
                }
                Store.RestoreStart(crew.name, null);
                Debug.Log("[Koffee] " + crew.name
                    + " Kaffeinated cleared on vessel recovery.");
            }
        }

        internal void OnDestroy()
        {
            KoffeeLonapse.Reset();
            if (!subscribed)
            {
                return;
            }
            GameEvents.onVesselRecovered.Remove(OnVesselRecovered);
            subscribed = false;
        }

        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            // Removing existing KERBAL nodes first stops repeated saves into the same node from
            // duplicating entries.
            node.RemoveNodes("KERBAL");
            foreach (KoffeeStateRecord record in Store.Save())
            {
                ConfigNode item = node.AddNode("KERBAL");
                item.AddValue("name", record.Name);
                // The "R" round-trip format with invariant culture lets OnLoad parse back exactly
                // the same double.
                item.AddValue(
                    "startUT",
                    record.StartUT.ToString("R", CultureInfo.InvariantCulture));
            }
        }
    }
}
