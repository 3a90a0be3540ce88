/*
 * Turns station experiment runtime snapshots into display values for the flight window and tracks
 * what that window has selected. KoffeeFlightExperiment reads one snapshot in its constructor and
 * derives a group, clamped progress, a remaining time, a localized status and an attention line;
 * its static helpers format body and situation names. KoffeeFlightNavigation holds the tab, the
 * selections and which sections are open. Reconcile is meant to run against each new status
 * snapshot so that selections pointing at gone experiments or crew are cleared.
 */
using System;
using System.Linq;
using KSP.Localization;
using UnityEngine;

namespace TalbeRel.Koffee
{
    internal sealed class KoffeeFlightExperiment
    {
        internal StationExperimentRuntimeSnapshot Runtime { get; }
        internal KoffeeFlightExperimentGroup Group { get; }
        internal bool HasPendingResult { get; }
        internal double? Progress { get; }
        internal string Title { get; }
        internal string Status { get; }
        internal string Attention { get; }
        internal double? RemainingSeconds { get; }

        /// <summary>
        /// The group is chosen in order: a missing state or definition, or an incompatible pause,
        /// gives Unknown before status is read, and Finalized, Spent or WorkComplete beat Available
        /// and Running. For example, a Running container with any pause reason other than None
        /// becomes Stopped.
        /// </summary>
        internal KoffeeFlightExperiment(StationExperimentRuntimeSnapshot runtime)
        {
            Runtime = runtime;
            string id = runtime.Module.experimentID;
            string label = "#Koffee_Selector_Unconfigured";
            if (!string.IsNullOrWhiteSpace(id))
                label = ResearchAndDevelopment.GetExperiment(id)?.experimentTitle ?? id;
            Title = Localizer.Format(label);
            HasPendingResult = runtime.Module.GetScienceCount() > 0;
            ExperimentContainerState state = runtime.State;
            if (state == null || runtime.Definition == null ||
                runtime.PauseReason == StationExperimentPauseReason.IncompatibleState)
                Group = KoffeeFlightExperimentGroup.Unknown;
            else if (state.Status == ExperimentContainerStatus.Finalized ||
                state.Status == ExperimentContainerStatus.Spent ||
                runtime.WorkComplete) Group = KoffeeFlightExperimentGroup.Completed;
            else if (state.Status == ExperimentContainerStatus.Available)
                Group = KoffeeFlightExperimentGroup.Ready;
            else if (state.Status == ExperimentContainerStatus.Running)
                Group = runtime.PauseReason == StationExperimentPauseReason.None
                    ? KoffeeFlightExperimentGroup.Running
                    : KoffeeFlightExperimentGroup.Stopped;
            else Group = KoffeeFlightExperimentGroup.Unknown;
            // Progress stays null when required points are zero or fail the Finite check; 30 of
            // 120 points gives 0.25, and 150 of 120 clamps to 1.
            if (runtime.RequiredPoints > 0 &&
                ExperimentContainerState.Finite(runtime.RequiredPoints) &&
                ExperimentContainerState.Finite(runtime.AccumulatedPoints))
                Progress = Math.Max(0, Math.Min(1,
                    runtime.AccumulatedPoints / runtime.RequiredPoints));
            double? eta = runtime.Research.RemainingSeconds;
            // A remaining time is kept only for Running, Stopped and Ready groups, and only when
            // it is non-negative and passes the Finite check; otherwise it stays null.
            if ((Group == KoffeeFlightExperimentGroup.Running ||
                Group == KoffeeFlightExperimentGroup.Stopped ||
                Group == KoffeeFlightExperimentGroup.Ready) && eta != null &&
                eta.Value >= 0 && ExperimentContainerState.Finite(eta.Value))
                RemainingSeconds = eta;
            string stop = StationExperimentEquipment.PauseText(
                runtime.PauseReason, runtime.Definition);
            // Stopped shows the pause text directly. Completed picks a Spent, Finalized or
            // WorkComplete key suffix, so a still-Running container whose work is done reads
            // WorkComplete. Other groups append the group name, such as Ready.
            Status = Group == KoffeeFlightExperimentGroup.Stopped ? stop
                : Localizer.Format("#Koffee_Flight_State_" +
                (Group == KoffeeFlightExperimentGroup.Completed
                    ? (state.Status == ExperimentContainerStatus.Spent ? "Spent"
                    : (state.Status == ExperimentContainerStatus.Finalized
                        ? "Finalized" : "WorkComplete"))
                    : Group.ToString()));
            // Attention has a fixed priority: a pending result, then a completed container still
            // in Running status, then any pause other than None or NotStarted on a non-completed
            // one; otherwise it is empty.
            Attention = HasPendingResult
                ? Localizer.Format("#Koffee_Flight_ResultPending")
                : Group == KoffeeFlightExperimentGroup.Completed &&
                    state.Status == ExperimentContainerStatus.Running
                ? Localizer.Format("#Koffee_Flight_AwaitingResult")
                : Group != KoffeeFlightExperimentGroup.Completed &&
                    runtime.PauseReason != StationExperimentPauseReason.None &&
                    runtime.PauseReason != StationExperimentPauseReason.NotStarted
                ? stop : "";
        }

        /// <summary>
        /// A blank or whitespace name returns the unknown text without looking up a body.
        /// </summary>
        internal static string Body(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return KoffeeResearchDisplay.Unknown;
            return TelescopeBodyNames.Display(
                FlightGlobals.GetBodyByName(name), name);
        }

        internal static string Situation(string value)
        {
            ExperimentSituations situation;
            // Enum.TryParse also accepts numeric strings such as "999", so IsDefined rejects
            // values outside the enum.
            if (!Enum.TryParse(value, out situation) ||
                !Enum.IsDefined(typeof(ExperimentSituations), situation))
                return KoffeeResearchDisplay.Unknown;
            // SrfSplashed has its own flight key; every other situation reuses the environment
            // keys.
            return Localizer.Format(situation == ExperimentSituations.SrfSplashed
                ? "#Koffee_Flight_Situation_SrfSplashed"
                : "#Koffee_Environment_Situation_" + situation.ToString());
        }
    }

    internal sealed class KoffeeFlightNavigation
    {
        internal KoffeeFlightTab Tab { get; set; }
        internal ModuleKoffeeExperiment SelectedExperiment { get; private set; }
        internal string SelectedCrew { get; set; } = "";
        internal bool ResearchOpen = true;
        internal bool ConditionsOpen = true;
        internal bool SupplyOpen = false;
        internal bool PersonnelOpen = false;
        internal bool AffinitiesOpen = false;
        private Guid vesselId;
        private Game game;

        /// <summary>
        /// Returns true only when the vessel or game differs, after resetting selections and
        /// section flags to their defaults. The selected experiment is then dropped if it is not in
        /// the snapshot, and missing crew falls back to the first entry's name, or empty.
        /// </summary>
        internal bool Reconcile(KoffeeStatusSnapshot snapshot)
        {
            bool changed = vesselId != snapshot.VesselId || game != snapshot.Game;
            if (changed)
            {
                game = snapshot.Game;
                vesselId = snapshot.VesselId;
                SelectedExperiment = null;
                SelectedCrew = "";
                SupplyOpen = PersonnelOpen = AffinitiesOpen = false;
                ResearchOpen = ConditionsOpen = true;
            }
            if (!snapshot.Experiments.Any(e => e.Module == SelectedExperiment))
                SelectedExperiment = null;
            if (!snapshot.Crew.Any(s => s.Name == SelectedCrew))
            {
                SelectedCrew = snapshot.Crew.FirstOrDefault().Name ?? "";
                AffinitiesOpen = false;
            }
            return changed;
        }

        /// <summary>
        /// Selecting the current experiment again deselects it, except from the attention list,
        /// which always selects. The tab and the research and conditions sections are opened either
        /// way.
        /// </summary>
        internal void SelectExperiment(ModuleKoffeeExperiment module,
            bool fromAttention = false)
        {
            SelectedExperiment = !fromAttention && SelectedExperiment == module
                ? null : module;
            Tab = KoffeeFlightTab.Experiments;
            ResearchOpen = ConditionsOpen = true;
        }
    }
}
