/*
 * Draws the roster window from a KoffeeRosterSnapshot, with one collapsible box per group and crew
 * rows that expand into detail. Refresh captures a new snapshot and lets the navigation state
 * reconcile with it, resetting scroll, error and crew selection when Reconcile reports true.
 * Clicking a group's go-to-vessel button inside Draw only records the vessel id and game.
 * ProcessFlight, called separately, consumes that request once, clears it and asks
 * KoffeeRosterFlight to start; when the start fails, it refreshes the view and shows a localized
 * failure. The label and button styles are rebuilt only when GUI.skin changes.
 */
using System;
using System.Globalization;
using KSP.Localization;
using UnityEngine;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// Roster page for the present save.
    /// </summary>
    internal sealed class KoffeeSpaceCenterView
    {
        internal const float Width = 640f;
        private readonly KoffeeRosterNavigation navigation = new KoffeeRosterNavigation();
        private readonly KoffeeRosterFlight flight = new KoffeeRosterFlight();
        /// <summary>
        /// Starts as Empty, so Draw can run before the first Refresh.
        /// </summary>
        private KoffeeRosterSnapshot snapshot = KoffeeRosterSnapshot.Empty;
        private Vector2 scroll;
        private string error = "";
        private GUISkin skin;
        private GUIStyle label, button;
        /// <summary>
        /// A value here means a go-to-vessel request is queued; while it is set, every go-to button
        /// is disabled.
        /// </summary>
        private Guid? pendingVessel;
        /// <summary>
        /// The game is stored together with the vessel id at click time, so the flight starts
        /// against the game the snapshot came from.
        /// </summary>
        private Game pendingGame;
        private string selectedCrew = "";

        internal void Refresh()
        {
            snapshot = KoffeeRosterSnapshot.Capture();
            // View state is reset only when Reconcile returns true; otherwise scroll position,
            // error text and selection survive the refresh.
            if (navigation.Reconcile(snapshot))
            {
                scroll = Vector2.zero;
                error = "";
                selectedCrew = "";
            }
        }

        internal void CancelPending()
        {
            pendingVessel = null;
            pendingGame = null;
        }

        internal bool ProcessFlight(Action releaseWindow)
        {
            if (!pendingVessel.HasValue) return false;
            var target = pendingVessel.Value;
            var game = pendingGame;
            // The request is cleared before TryStart, so it is consumed even if the start fails or
            // throws, and the next call returns false.
            CancelPending();
            if (flight.TryStart(game, target, releaseWindow, out var failure)) return true;
            Refresh();
            // The error is set after Refresh because Refresh may blank it; this keeps the failure
            // message visible.
            if (!String.IsNullOrEmpty(failure)) error = Localizer.Format(failure);
            return false;
        }

        internal void Draw()
        {
            // The skin is compared by reference, so the two wrapped styles are copied only when
            // the skin instance changes rather than on every Draw call.
            if (!ReferenceEquals(skin, GUI.skin))
            {
                skin = GUI.skin;
                label = new GUIStyle(skin.label) { wordWrap = true };
                button = new GUIStyle(skin.button) { wordWrap = true, alignment = TextAnchor.MiddleLeft };
            }
            GUILayout.Label(Localizer.Format("#Koffee_Crew_RosterTitle"), label);
            GUILayout.Label(Localizer.Format("#Koffee_Crew_KomfortHelp"), label);
            if (!String.IsNullOrEmpty(error)) GUILayout.Label(error, label);
            scroll = GUILayout.BeginScrollView(scroll, false, true,
                GUILayout.Height(Math.Min(520, Math.Max(100, Screen.height / KoffeeStatusWindow.Scale - 170))));
            foreach (var group in snapshot.Groups)
            {
                GUILayout.BeginVertical(GUI.skin.box);
                var opened = navigation.IsOpen(group.Key);
                // Vessel groups show the vessel name, wrapped in the EVA format for EVA groups;
                // other kinds use the localization key "#Koffee_Crew_Group_" plus the enum name.
                var title = group.Kind == KoffeeRosterGroupKind.Vessel
                    ? (group.IsEva ? Localizer.Format("#Koffee_Crew_Eva", group.Name) : group.Name)
                    : Localizer.Format("#Koffee_Crew_Group_" + group.Kind);
                if (!String.IsNullOrEmpty(group.DeadlyWarning)) title += " — " + group.DeadlyWarning;
                GUILayout.BeginHorizontal();
                if (GUILayout.Button((opened ? "▼ " : "▶ ") + title +
                    " (" + group.Crew.Count.ToString(CultureInfo.InvariantCulture) + ")",
                    button, GUILayout.ExpandWidth(true)))
                    navigation.Toggle(group.Key);
                if (group.Kind == KoffeeRosterGroupKind.Vessel)
                {
                    bool enabled = GUI.enabled;
                    // The previous GUI.enabled is restored below, so disabling this button while a
                    // request is pending or a flight is starting does not affect later controls.
                    GUI.enabled = enabled && !pendingVessel.HasValue && !flight.Starting;
                    if (GUILayout.Button(Localizer.Format("#Koffee_Crew_GoToVessel"), GUILayout.Width(110)))
                    {
                        pendingVessel = group.VesselId;
                        pendingGame = snapshot.Game;
                    }
                    GUI.enabled = enabled;
                }
                GUILayout.EndHorizontal();
                if (group.Kind == KoffeeRosterGroupKind.Vessel)
                { KoffeeStatusBars.Komfort(group.Komfort, label);
                  KoffeeStatusBars.Air(group.AirFraction, group.AirLastKnown, label); }
                else if (group.Kind == KoffeeRosterGroupKind.Available)
                    GUILayout.Label(Localizer.Format("#Koffee_Crew_NotApplicable"), label);
                // IsOpen is asked again instead of reusing `opened`, so the content reflects a
                // toggle made by the header button earlier in this pass.
                if (navigation.IsOpen(group.Key))
                {
                    if (group.Crew.Count == 0)
                        GUILayout.Label(Localizer.Format("#Koffee_Crew_EmptyGroup"), label);
                    foreach (var member in group.Crew)
                    {
                        GUILayout.BeginHorizontal();
                        // Selection is keyed by crew name and holds one name for the whole window;
                        // clicking the selected name clears it.
                        var crew = member;
                        if (GUILayout.Button((selectedCrew == crew.Name ? "▼ " : "▶ ") + crew.Name, button, GUILayout.Width(200)))
                            selectedCrew = selectedCrew == crew.Name ? "" : crew.Name;
                        GUILayout.BeginVertical(GUILayout.MinWidth(165), GUILayout.ExpandWidth(true));
                        GUILayout.Label(KoffeeCrewDisplay.ProfessionLevel(crew), label);
                        KoffeeStatusBars.Health(crew);
                        GUILayout.EndVertical();
                        GUILayout.EndHorizontal();
                        if (selectedCrew == crew.Name)
                        {
                            GUILayout.Label(KoffeeCrewDisplay.Row(crew), label);
                            var deadly = DeadlyScenario.Health(crew.Name);
                            // The health status line appears only when a deadly-mode record exists
                            // and the crew row carries a health fraction.
                            if (deadly != null && crew.HealthFraction.HasValue)
                                GUILayout.Label(Localizer.Format("#Koffee_Health_" + deadly.Status), label);
                            GUILayout.Label(KoffeeCrewDisplay.State(crew.RosterState), label);
                            // The salary line appears only when TryRead succeeds; amounts use two
                            // decimals in the current culture and the streak uses invariant
                            // digits.
                            if (KerbalSalaryScenario.TryRead(crew.Name, out var accrued, out var paid, out var streak))
                                GUILayout.Label(Localizer.Format("#Koffee_Salary_Accrued",
                                    accrued.ToString("N2", CultureInfo.CurrentCulture),
                                    paid.ToString("N2", CultureInfo.CurrentCulture),
                                    streak.ToString(CultureInfo.InvariantCulture)), label);
                            if (crew.IsEngineer)
                            {
                                foreach (var line in EngineeringDisplay.Profile(crew.Name))
                                    GUILayout.Label(line, label);
                            }
                            if (crew.Scientist != null)
                            {
                                GUILayout.Label(KoffeeResearchDisplay.Specialties(crew.Scientist.Profile), label);
                                // Each science category is shown as the profile's score out of 10,
                                // and only when a profile exists.
                                if (crew.Scientist.Profile != null)
                                    foreach (var category in ScienceCategories.All)
                                        GUILayout.Label(KoffeeResearchDisplay.Category(category) + ": " + crew.Scientist.Profile.Score(category) + " / 10", label);
                            }
                        }
                        // Rows in Other and Unknown groups show their roster state even when the
                        // row is not expanded.
                        if (group.Kind == KoffeeRosterGroupKind.Other || group.Kind == KoffeeRosterGroupKind.Unknown)
                            GUILayout.Label(KoffeeCrewDisplay.State(crew.RosterState), label);
                    }
                }
                GUILayout.EndVertical();
            }
            GUILayout.EndScrollView();
            // The drag strip is the top 24 pixels across the window width; it is registered after
            // all controls, so the controls above get their input first.
            GUI.DragWindow(new Rect(0, 0, Width, 24));
        }
    }
}
