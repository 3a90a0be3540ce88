/*
 * Plays short Lonapse cues for coffee, maintenance, experiment and emergency events, but only for
 * the crewed, loaded active vessel in flight. Each event method checks that the moment and the
 * vessel still match, applies any cooldown and calls Offer, which starts the cue and records its
 * expiry. Update drops cues that have expired, are no longer audible or have been superseded, and
 * all state resets when the current game changes. Coffee uses three steps: BeforeCoffee snapshots
 * the vessel, Debited confirms the exact debit, and Committed picks the drank or the empty cue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

namespace TalbeRel.Koffee
{
  /// <summary>Koffee-specific adapter for Lonapse cues.</summary>
  internal static class KoffeeLonapse
  {
    internal const string ExperimentStart = "koffee.experiment_started";
    internal const string EmergencyOn = "koffee.emergency_support";
    internal const string EmergencyOff = "koffee.emergency_stopped";
    internal const string CoffeeDrank = "koffee.coffee_drank";
    internal const string CoffeeEmpty = "koffee.coffee_empty";
    internal const string MaintenanceDone = "koffee.maintenance_done";
    internal const string RepairDone = "koffee.repair_done";
    /// <summary>
    /// Maps each cue id to its expiry, in real seconds since startup, for cues the bridge accepted.
    /// </summary>
    private static readonly Dictionary<string, double> pending = new Dictionary<string, double>();
    /// <summary>
    /// The vessel the pending cues belong to; offering a cue for another vessel cancels all of them
    /// first.
    /// </summary>
    private static Vessel context;
    private static Game game;
    private static double lastCoffee = double.NegativeInfinity;
    private static double lastMaintenance = double.NegativeInfinity;
    private static double nextCoffeeCheck;

    /// <summary>
    /// EVA vessels pass only when maintenanceEva is set.
    /// </summary>
    private static bool Audible(Vessel vessel, bool maintenanceEva = false) =>
        HighLogic.LoadedSceneIsFlight && vessel != null && vessel.loaded
        && (!vessel.isEVA | maintenanceEva)
        && vessel == FlightGlobals.ActiveVessel
        && vessel.GetVesselCrew().Count > 0;

    private static void Cancel(string id)
    {
      pending.Remove(id);
      LonapseBridge.Cancel(id);
    }

    internal static void Reset()
    {
      foreach (var id in pending.Keys.ToArray())
        Cancel(id);
      context = null;
      game = HighLogic.CurrentGame;
      lastCoffee = lastMaintenance = double.NegativeInfinity;
      nextCoffeeCheck = 0;
    }

    private static void Offer(string id, Vessel vessel, ProtoCrewMember kerbal)
    {
      if (game != HighLogic.CurrentGame)
        Reset();
      if (context != null && context != vessel)
        foreach (var old in pending.Keys.ToArray())
          Cancel(old);
      context = vessel;
      if (LonapseBridge.Trigger(id, vessel, kerbal))
        pending[id] = Time.realtimeSinceStartup + 90;
    }

    internal static void Update()
    {
      try {
        if (game != HighLogic.CurrentGame) {
          Reset();
          return;
        }
        if (pending.Count == 0)
          return;
        // Iterates a copy because Cancel removes entries; any exception ends the pass silently.
        foreach (var entry in pending.ToArray()) {
          bool maintenance = entry.Key == MaintenanceDone ||
                             entry.Key == RepairDone;
          // Maintenance and repair cues stay alive on EVA, and the emergency-stopped cue ends
          // while DeadlyScenario.Active holds for the vessel.
          if (Time.realtimeSinceStartup >= entry.Value ||
              !Audible(context, maintenance) ||
              (entry.Key == EmergencyOff &&
               DeadlyScenario.Active(context))) {
            Cancel(entry.Key);
            continue;
          }
          // The coffee-empty cue is rechecked at most once per second and ends once coffee is
          // available.
          if (entry.Key == CoffeeEmpty &&
              Time.realtimeSinceStartup >= nextCoffeeCheck) {
          nextCoffeeCheck = Time.realtimeSinceStartup + 1;
          if (KoffeeSources.Available(context) > 0)
              Cancel(entry.Key);
        }
      }
      } catch (Exception) {
      }
    }

    internal static CoffeeObservation BeforeCoffee(
        ProtoCrewMember kerbal, Part consumer, double at)
    {
      try {
        var vessel = consumer.vessel;
        // Only a draw at the current universal time, by a kerbal aboard an audible vessel, is
        // observed; null means no cue follows.
        if (at != Planetarium.GetUniversalTime() || !Audible(vessel) ||
            !vessel.GetVesselCrew().Contains(kerbal))
          return null;
        return new CoffeeObservation(vessel, kerbal, at,
            KoffeeSources.Available(vessel));
      } catch (Exception) {
        return null;
      }
    }

    internal sealed class CoffeeObservation
    {
      private readonly Vessel vessel;
      private readonly ProtoCrewMember kerbal;
      private readonly Game owner;
      private readonly Part[] parts;
      private readonly double at;
      private readonly double before;
      private double after = double.NaN;

      internal CoffeeObservation(Vessel vessel, ProtoCrewMember kerbal,
          double at, double before)
      {
        this.vessel = vessel;
        this.kerbal = kerbal;
        this.at = at;
        this.before = before;
        owner = HighLogic.CurrentGame;
        // The part list is copied so Committed can tell whether the vessel's parts changed since
        // the snapshot.
        parts = vessel.parts.ToArray();
      }

      internal void Debited(double cost)
      {
        try {
          double remaining = KoffeeSources.Available(vessel);
          // Records the amount after the debit only when the drop equals cost exactly: before 3,
          // cost 1 and remaining 2 set after to 2; otherwise after stays NaN.
          if (before - remaining == cost)
            after = remaining;
        } catch (Exception) {
        }
      }

      internal void Committed()
      {
        try {
          if (owner != HighLogic.CurrentGame || at !=
              Planetarium.GetUniversalTime() || !Audible(vessel) ||
              !vessel.GetVesselCrew().Contains(kerbal) ||
              !parts.SequenceEqual(vessel.parts))
            return;
          if (game != HighLogic.CurrentGame)
            Reset();
          // Empty needs coffee before, none after the matched debit, and still none now: before 1
          // with cost 1 leaves 0. A NaN after never equals 0, so an unmatched debit gives the
          // drank cue.
          bool empty = before > 0 && after == 0 &&
                       KoffeeSources.Available(vessel) == 0;
          if (empty)
            Cancel(CoffeeDrank);
          // Both coffee cues share a 900-second real-time cooldown; the drank cue is still
          // cancelled on emptiness even when the cooldown blocks a new cue.
          if (Time.realtimeSinceStartup - lastCoffee < 900)
            return;
          lastCoffee = Time.realtimeSinceStartup;
          Offer(empty ? CoffeeEmpty : CoffeeDrank, vessel, kerbal);
        } catch (Exception) {
        }
      }
    }

    internal static void MaintenanceCompleted(
        Part serviced, ProtoCrewMember engineer, bool preventive, double at)
    {
      try {
        var vessel = FlightGlobals.ActiveVessel;
        double age = Planetarium.GetUniversalTime() - at;
        // Requires an EVA active vessel, an event at most one second of universal time old, and
        // that MaintenanceEva.Nearby returns this engineer for the serviced part; repeats within
        // 600 real seconds are dropped.
        if (!Audible(vessel, true) || !vessel.isEVA ||
            age < 0 || age > 1 ||
            MaintenanceEva.Nearby(serviced, engineer.name) != engineer)
          return;
        if (game != HighLogic.CurrentGame)
          Reset();
        if (Time.realtimeSinceStartup - lastMaintenance < 600)
          return;
        lastMaintenance = Time.realtimeSinceStartup;
        Offer(preventive ? MaintenanceDone : RepairDone, vessel, engineer);
      } catch (Exception) {
      }
    }

    internal static void ExperimentStarted(
        ModuleKoffeeExperiment experiment)
    {
      var vessel = experiment.vessel;
      if (!Audible(vessel))
        return;
      // The kerbal is null when no crew member matches the assigned name or the experiment has no
      // state.
      var kerbal = vessel.GetVesselCrew().FirstOrDefault(
          candidate => candidate.name ==
                       experiment.State?.AssignedKerbalName);
      Offer(ExperimentStart, vessel, kerbal);
    }

    internal static void EmergencyChanged(Vessel vessel, bool enabled)
    {
      if (!Audible(vessel))
        return;
      // Enabling silences the start, stopped and coffee cues before offering its own; disabling
      // ends only the enabled cue.
      if (enabled) {
        Cancel(ExperimentStart);
        Cancel(EmergencyOff);
        Cancel(CoffeeDrank);
        Cancel(CoffeeEmpty);
        Offer(EmergencyOn, vessel, null);
      } else {
        Cancel(EmergencyOn);
        Offer(EmergencyOff, vessel, null);
      }
    }
  }
}
