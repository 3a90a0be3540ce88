/*
 * Draws an IMGUI status window whose layout is fixed when the instance is built: a roster view at
 * the space center, a flight view in flight, or a built-in tabbed page (vessel and crew) in other
 * scenes such as the editor. Callers call Open and then Draw on each GUI pass. Draw refreshes only
 * in flight; RefreshIfNeeded captures a new snapshot at most every half second of real time,
 * unless the active vessel or game object has changed. Draw applies the KSP skin and a UI-scale
 * matrix, then places, lays out and clamps the window. It stores the position in a static slot for
 * each layout, so a new instance with the same layout reopens in the same place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KSP.Localization;
using UnityEngine;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// Holds the shared snapshot, tab and selection state that DrawContents and the Draw helpers
    /// read during one layout pass.
    /// </summary>
    internal sealed class KoffeeStatusWindow
    {
        /// <summary>
        /// Identifier passed to GUILayout.Window. Unity IMGUI tells windows apart by this id, so it
        /// must not match another window drawn in the same frame.
        /// </summary>
        private const int WindowId = 1764219;
        /// <summary>
        /// Built only in flight. Whether this and rosterView are null selects the layout for the
        /// whole life of the instance.
        /// </summary>
        private readonly KoffeeFlightStatusView flightView = HighLogic.LoadedSceneIsFlight
            ? new KoffeeFlightStatusView() : null;
        /// <summary>
        /// Built only at the space center. When present it handles refresh, drawing and pending
        /// flight work, and every other content path is skipped.
        /// </summary>
        private readonly KoffeeSpaceCenterView rosterView = HighLogic.LoadedScene == GameScenes.SPACECENTER
            ? new KoffeeSpaceCenterView() : null;
        /// <summary>
        /// Width passed to GUILayout.Window and to the drag strip. The roster width takes priority,
        /// then the flight width, and the constant is used otherwise.
        /// </summary>
        private float CurrentWidth => rosterView != null ? KoffeeSpaceCenterView.Width
            : flightView != null ? KoffeeFlightStatusView.Width : WindowWidth;
        /// <summary>
        /// x starts at 0, so EnsureInitialPosition treats the window as not yet placed. A height of
        /// 120 is only a starting value; GUILayout.Window grows it to fit the content.
        /// </summary>
        private Rect windowRect = new Rect(0, 80, WindowWidth, 120);
        /// <summary>
        /// Static, so positions outlive closing and recreating the window during a session. The
        /// value (-1,-1) means nothing has been remembered yet. Each layout has its own slot.
        /// </summary>
        private static Vector2 rememberedPosition = new Vector2(-1, -1);
        private static Vector2 rememberedFlightPosition = new Vector2(-1, -1);
        private static Vector2 rememberedRosterPosition = new Vector2(-1, -1);
        private const float WindowWidth = 460f;
        /// <summary>
        /// Seconds of real time between snapshot captures when nothing else forces one.
        /// </summary>
        private const float RefreshInterval = 0.5f;
        private Vector2 scrollPosition;
        /// <summary>
        /// 0 is the vessel page and 1 is the crew or scientists page; the editor opens on the crew
        /// page.
        /// </summary>
        private int selectedTab = HighLogic.LoadedSceneIsEditor ? 1 : 0;
        /// <summary>
        /// Name of the highlighted kerbal. When a list is drawn and this no longer matches any
        /// entry, it snaps to the first entry.
        /// </summary>
        private string selectedScientist = "";
        private Vector2 rosterScroll;
        private Vector2 scientistPageScroll;
        /// <summary>
        /// Captured at construction so a layout pass has data before the first refresh.
        /// </summary>
        private KoffeeStatusSnapshot snapshot = KoffeeStatusViewModel.Capture();
        private GUIStyle rightLabel, strongLabel, wrappedLabel, rosterButton;
        private GUISkin styledSkin;
        /// <summary>
        /// realtimeSinceStartup value after which RefreshIfNeeded captures again; 0 lets the next
        /// call through.
        /// </summary>
        private float nextRefresh;
        /// <summary>
        /// The vessel and game seen at the last capture. A change in either one bypasses the
        /// refresh timer.
        /// </summary>
        private Guid capturedVesselId = Guid.Empty;
        private Game capturedGame;

        internal bool IsOpen { get; private set; }
        internal Rect WindowRect => windowRect;

        /// <summary>
        /// Invalidate runs before RefreshIfNeeded, so with IsOpen already true the open always
        /// captures fresh data.
        /// </summary>
        internal void Open()
        {
            IsOpen = true;
            Invalidate();
            RefreshIfNeeded();
        }

        /// <summary>
        /// Closing only hides the window. The snapshot and selection are kept, and the next Open
        /// refreshes them.
        /// </summary>
        internal void Close()
        {
            IsOpen = false;
            rosterView?.CancelPending();
        }

        internal void CancelPendingFlight()
        {
            rosterView?.CancelPending();
        }

        /// <summary>
        /// Returns false when there is no roster view; comparing with true turns the null from a
        /// missing view into false.
        /// </summary>
        internal bool ProcessFlight(Action releaseWindow)
        {
            return rosterView?.ProcessFlight(releaseWindow) == true;
        }
        /// <summary>
        /// A zero deadline makes the next RefreshIfNeeded capture no matter how much time has
        /// passed.
        /// </summary>
        internal void Invalidate() { nextRefresh = 0f; }

        internal void RefreshIfNeeded()
        {
            // Outside flight the id stays Guid.Empty, so a vessel change can never trigger a
            // capture there.
            Guid vesselId = flightView != null && FlightGlobals.ActiveVessel != null
                ? FlightGlobals.ActiveVessel.id : Guid.Empty;
            bool vesselChanged = flightView != null && capturedVesselId != vesselId;
            bool gameChanged = !ReferenceEquals(capturedGame, HighLogic.CurrentGame);
            // Example: a capture at t=10.0 sets the deadline to 10.5. A call at 10.3 with the same
            // vessel and game returns early; a call at 10.3 after switching vessels captures
            // again.
            if (!IsOpen || (!vesselChanged && !gameChanged
                && Time.realtimeSinceStartup < nextRefresh)) return;
            // The roster view keeps its own data, so the shared snapshot is not recaptured at the
            // space center.
            if (rosterView != null) {
                rosterView.Refresh();
            } else {
                snapshot = KoffeeStatusViewModel.Capture();
                flightView?.Refresh(snapshot);
            }
            // In the editor, a different game object can mean a different crew list, so the
            // selection and both scroll positions are reset. Flight does not reset them.
            if (gameChanged && HighLogic.LoadedSceneIsEditor) {
                selectedScientist = "";
                rosterScroll = Vector2.zero;
                scientistPageScroll = Vector2.zero;
            }
            // Recorded after the capture, so the next call compares against what is currently
            // shown.
            capturedVesselId = vesselId;
            capturedGame = HighLogic.CurrentGame;
            nextRefresh = Time.realtimeSinceStartup + RefreshInterval;
        }

        internal void Draw()
        {
            GUISkin kspSkin = HighLogic.Skin;
            if (!IsOpen || kspSkin == null) return;
            // Only flight refreshes from Draw. Other layouts depend on the caller to invoke
            // RefreshIfNeeded.
            if (flightView != null) RefreshIfNeeded();
            EnsureStyles(kspSkin);
            // Saved and restored in finally, so IMGUI code drawn later sees the original skin and
            // matrix even if drawing throws.
            GUISkin oldSkin = GUI.skin;
            Matrix4x4 oldMatrix = GUI.matrix;
            try {
                GUI.skin = kspSkin;
                float scale = Scale;
                // With the matrix scaled, windowRect is in unscaled units. Screen sizes are
                // divided by scale wherever they are compared with it.
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity,
                    new Vector3(scale, scale, 1f));
                EnsureInitialPosition(scale);
                // GUILayout.Window returns the rect after dragging and layout. Storing it back
                // makes the next frame start from there.
                windowRect = GUILayout.Window(WindowId, windowRect, DrawContents,
                    Localizer.Format("#Koffee_UI_Title"), kspSkin.window,
                    GUILayout.Width(CurrentWidth));
                // Clamping runs after layout so it uses the final width and height.
                ClampToScreen(scale);
                // Written on every frame into the slot that matches the current layout.
                if (rosterView != null) rememberedRosterPosition
                    = new Vector2(windowRect.x, windowRect.y);
                else if (flightView != null) rememberedFlightPosition
                    = new Vector2(windowRect.x, windowRect.y);
                else rememberedPosition = new Vector2(windowRect.x, windowRect.y);
            } finally {
                GUI.matrix = oldMatrix;
                GUI.skin = oldSkin;
            }
        }

        /// <summary>
        /// Product of the game's overall UI scale and its app scale, for example 1.2 × 1.0 = 1.2. A
        /// result that is zero, negative, NaN or infinite falls back to 1, so divisions by Scale
        /// and the matrix stay usable.
        /// </summary>
        internal static float Scale
        {
            get {
                float scale = GameSettings.UI_SCALE * GameSettings.UI_SCALE_APPS;
                return scale > 0f && !float.IsNaN(scale) && !float.IsInfinity(scale) ? scale : 1f;
            }
        }

        /// <summary>
        /// GUILayout.Window calls this with the window id during both its layout and repaint
        /// passes, so the same controls must be emitted in both passes.
        /// </summary>
        private void DrawContents(int id)
        {
            if (rosterView != null) { rosterView.Draw(); return; }
            GUILayout.BeginHorizontal();
            // The two toggles work as a pair of tabs over ScienceReportUI.Visible: clicking either
            // one sets the flag, and the one that matches the current state shows as pressed.
            if (GUILayout.Toggle(!ScienceReportUI.Visible, ScienceReportUI.Text("Work"), GUI.skin.button))
                ScienceReportUI.Visible = false;
            if (GUILayout.Toggle(ScienceReportUI.Visible, ScienceReportUI.Text("Title"), GUI.skin.button))
                ScienceReportUI.Visible = true;
            GUILayout.EndHorizontal();
            if (ScienceReportUI.Visible) {
                ScienceReportUI.Draw();
                // Returning early skips the flight and tab pages, but the drag strip is still
                // added so the window can be moved.
                GUI.DragWindow(new Rect(0, 0, CurrentWidth, 24));
                return;
            }
            if (flightView != null) { flightView.Draw(snapshot); return; }
            GUILayout.BeginHorizontal();
            if (GUILayout.Toggle(selectedTab == 0, Localizer.Format("#Koffee_Research_VesselTab"), GUI.skin.button)) selectedTab = 0;
            if (GUILayout.Toggle(selectedTab == 1, Localizer.Format(HighLogic.LoadedSceneIsEditor
                ? "#Koffee_EditorCrew_Tab" : "#Koffee_Research_ScientistsTab"), GUI.skin.button)) selectedTab = 1;
            GUILayout.EndHorizontal();
            // Each tab keeps its own scroll field. The value is read here and written back to the
            // same tab's field after EndScrollView.
            Vector2 pageScroll = selectedTab == 1 ? scientistPageScroll : scrollPosition;
            pageScroll = GUILayout.BeginScrollView(pageScroll, false, true,
                GUILayout.Height(Math.Min(520, Math.Max(100, Screen.height / Scale - 170f))));
            if (selectedTab == 1) DrawScientists();
            else DrawVessel();
            GUILayout.EndScrollView();
            if (selectedTab == 1) scientistPageScroll = pageScroll;
            else scrollPosition = pageScroll;
            // Only the top 24 units act as the drag handle, so clicks below it still reach the
            // controls.
            GUI.DragWindow(new Rect(0, 0, WindowWidth, 24));
        }

        private void DrawScientists()
        {
            if (HighLogic.LoadedSceneIsEditor) { DrawEditorCrew(); return; }
            if (snapshot.Scientists.Count == 0) {
                GUILayout.Label(Localizer.Format(HighLogic.LoadedSceneIsEditor
                    ? "#Koffee_Research_NoHiredScientists" : "#Koffee_Research_NoScientists"));
                return;
            }
            // Keeps the selection valid after the roster changes, so the First call below always
            // finds a match.
            if (!snapshot.Scientists.Any(c => c.Name == selectedScientist))
                selectedScientist = snapshot.Scientists[0].Name;
            rosterScroll = GUILayout.BeginScrollView(rosterScroll, false, true,
                GUILayout.Height(140));
            foreach (KoffeeScientistStatus scientist in snapshot.Scientists) {
                if (GUILayout.Toggle(scientist.Name == selectedScientist,
                    scientist.Name + " — " + KoffeeResearchDisplay.RosterStatus(scientist), rosterButton))
                    selectedScientist = scientist.Name;
            }
            GUILayout.EndScrollView();
            KoffeeScientistStatus selected = snapshot.Scientists.First(c => c.Name == selectedScientist);
            GUILayout.Label(Localizer.Format("#Koffee_Research_ScientistLevel", selected.Name, selected.Level.ToString(CultureInfo.InvariantCulture)), strongLabel);
            GUILayout.Label(KoffeeResearchDisplay.RosterStatus(selected), wrappedLabel);
            GUILayout.Label(KoffeeResearchDisplay.Specialties(selected.Profile), wrappedLabel);
            // Without a profile, only the header, status and specialties are shown.
            if (selected.Profile == null) return;
            // Prints one score out of 10 for each category in ScienceCategories.All.
            foreach (ScienceCategory category in ScienceCategories.All)
                GUILayout.Label(KoffeeResearchDisplay.Category(category) + ": "
                    + selected.Profile.Score(category).ToString(CultureInfo.InvariantCulture) + " / 10");
        }

        private void DrawEditorCrew()
        {
            IReadOnlyList<KoffeeEditorCrew> crew = snapshot.EditorCrew;
            if (crew.Count == 0) { GUILayout.Label(Localizer.Format("#Koffee_EditorCrew_Empty")); return; }
            // Same selection rule as the scientists list, applied to crew names.
            if (!crew.Any(c => c.Crew.Name == selectedScientist)) selectedScientist = crew[0].Crew.Name;
            rosterScroll = GUILayout.BeginScrollView(rosterScroll, false, true,
                GUILayout.Height(140));
            foreach (KoffeeEditorCrew entry in crew)
                if (GUILayout.Toggle(entry.Crew.Name == selectedScientist,
                    entry.Crew.Name + " — " + entry.Crew.Profession + " — "
                    + Localizer.Format(entry.Assigned ? "#Koffee_EditorCrew_Assigned"
                        : "#Koffee_EditorCrew_Available"), rosterButton))
                    selectedScientist = entry.Crew.Name;
            GUILayout.EndScrollView();
            KoffeeEditorCrew selected = crew.First(c => c.Crew.Name == selectedScientist);
            GUILayout.Label(Localizer.Format("#Koffee_EditorCrew_Level", selected.Crew.Name,
                selected.Crew.Profession, selected.Crew.Level.ToString(CultureInfo.InvariantCulture)), strongLabel);
            GUILayout.Label(Localizer.Format(selected.Assigned
                ? "#Koffee_EditorCrew_Assigned" : "#Koffee_EditorCrew_Available"), wrappedLabel);
            // Engineers get the engineering profile and editor-potential lines instead of science
            // scores, and the method stops there.
            if (selected.Crew.IsEngineer) {
                foreach (string line in EngineeringDisplay.Profile(selected.Crew.Name))
                    GUILayout.Label(line, wrappedLabel);
                foreach (string line in EngineeringDisplay.EditorPotential(selected.Crew.Name))
                    GUILayout.Label(line, wrappedLabel);
                return;
            }
            // A crew member who is not an engineer and has no scientist data shows only the header
            // and assignment lines.
            KoffeeScientistStatus scientist = selected.Crew.Scientist;
            if (scientist == null) return;
            GUILayout.Label(KoffeeResearchDisplay.Specialties(scientist.Profile), wrappedLabel);
            if (scientist.Profile == null) return;
            foreach (ScienceCategory category in ScienceCategories.All)
                GUILayout.Label(KoffeeResearchDisplay.Category(category) + ": "
                    + scientist.Profile.Score(category).ToString(CultureInfo.InvariantCulture)
                    + " / 10");
        }

        private void DrawVessel()
        {
            // Outside the editor, sections appear in this order: crew, cups aboard, labs,
            // experiments, supply.
            if (HighLogic.LoadedSceneIsEditor) { DrawEditorKomfort(); return; }
            if (!snapshot.HasActiveVessel) {
                GUILayout.Label(Localizer.Format("#Koffee_UI_NoVessel"));
                return;
            }
            if (snapshot.Crew.Count == 0) GUILayout.Label(Localizer.Format("#Koffee_UI_NoCrew"));
            else DrawCrew();
            GUILayout.Space(4);
            // The cup count is formatted with no decimals, so 3.6 shows as 4.
            GUILayout.Label(Localizer.Format("#Koffee_UI_Aboard", snapshot.AvailableCups.ToString("0", CultureInfo.InvariantCulture)), strongLabel);
            DrawStationLaboratories();
            DrawStationExperiments();
            DrawSupply();
        }

        private void DrawEditorKomfort()
        {
            KoffeeEditorKomfort komfort = snapshot.EditorKomfort;
            // A null komfort and a komfort with no ship both show the no-ship message.
            if (komfort?.HasShip != true) { GUILayout.Label(Localizer.Format("#Koffee_EditorKomfort_NoShip"), wrappedLabel); return; }
            GUILayout.Label(Localizer.Format("#Koffee_EditorKomfort_Value", KoffeeCrewDisplay.Komfort(komfort.Komfort)), strongLabel);
            GUILayout.Label(Localizer.Format("#Koffee_EditorKomfort_Crew", komfort.CrewCount.HasValue ? komfort.CrewCount.Value.ToString(CultureInfo.InvariantCulture) : KoffeeResearchDisplay.Unknown), wrappedLabel);
            // The assumption note reports a home connection if the estimate assumed one. Otherwise
            // it shows the no-antenna note when CommNet is enabled in the difficulty settings, and
            // the no-home note in every other case, including when no game is loaded.
            string reason = komfort.AssumesHomeConnection ? "#Koffee_EditorKomfort_AssumptionHome"
                : HighLogic.CurrentGame?.Parameters.Difficulty.EnableCommNet == true ? "#Koffee_EditorKomfort_AssumptionNoAntenna"
                : "#Koffee_EditorKomfort_AssumptionNoHome";
            GUILayout.Label(Localizer.Format(reason), wrappedLabel);
        }
        private void DrawStationLaboratories()
        {
            // The section is skipped entirely when the snapshot has no laboratories.
            if (snapshot.Laboratories.Count == 0) return;
            GUILayout.Space(8); GUILayout.Label(Localizer.Format("#Koffee_Station_Labs"), strongLabel);
            foreach (KoffeeLabStationStatus laboratory in snapshot.Laboratories)
                GUILayout.Label(laboratory.PartTitle + " — " + Localizer.Format("#Koffee_Station_Slots", laboratory.Slots.ToString(CultureInfo.InvariantCulture)));
        }

        private void DrawStationExperiments()
        {
            if (snapshot.Experiments.Count == 0) return;
            GUILayout.Space(8); GUILayout.Label(Localizer.Format("#Koffee_Station_Experiments"), strongLabel);
            foreach (StationExperimentRuntimeSnapshot entry in snapshot.Experiments) {
                ExperimentContainerState state = entry.State;
                string experimentId = entry.Module.experimentID;
                // Title fallback: the unconfigured key when the id is blank, the R&D title when
                // the experiment is known, and the raw id otherwise. Localizer.Format then
                // receives either a key or plain text.
                string experimentName = string.IsNullOrWhiteSpace(experimentId)
                    ? "#Koffee_Selector_Unconfigured"
                    : ResearchAndDevelopment.GetExperiment(experimentId)?.experimentTitle ?? experimentId;
                GUILayout.Label(Localizer.Format(experimentName), strongLabel);
                // A null container state shows as "Invalid".
                GUILayout.Label(Localizer.Format("#Koffee_Station_State", state?.Status.ToString() ?? "Invalid",
                    StationExperimentEquipment.PauseText(entry.PauseReason, entry.Definition)));
                // Points are shown only when RequiredPoints is positive, and time only when a
                // remaining value exists; otherwise each shows the Unknown text.
                GUILayout.Label(Localizer.Format("#Koffee_Station_Progress",
                    entry.RequiredPoints > 0 ? entry.AccumulatedPoints.ToString("0.##", CultureInfo.CurrentCulture) + " RP" : KoffeeResearchDisplay.Unknown,
                    entry.RequiredPoints > 0 ? entry.RequiredPoints.ToString("0.##", CultureInfo.CurrentCulture) + " RP" : KoffeeResearchDisplay.Unknown,
                    entry.Research.RemainingSeconds.HasValue ? Duration(entry.Research.RemainingSeconds.Value) : KoffeeResearchDisplay.Unknown));
                StationResearchPresentation research = entry.Research;
                GUILayout.Label(Localizer.Format("#Koffee_Research_CategoryLine",
                    research.Category.HasValue ? KoffeeResearchDisplay.Category(research.Category.Value) : KoffeeResearchDisplay.Unknown));
                if (research.Profile != null) {
                    GUILayout.Label(Localizer.Format("#Koffee_Research_Worker", research.Affinity.ToString(CultureInfo.InvariantCulture), research.Level.ToString(CultureInfo.InvariantCulture)));
                    GUILayout.Label(Localizer.Format("#Koffee_Research_RateLine", research.RatePerMinute.ToString("0.0", CultureInfo.CurrentCulture)));
                }
                // The time-assumption note stays visible until the research is complete.
                if (!research.Complete)
                    GUILayout.Label(Localizer.Format("#Koffee_Research_TimeAssumption"), wrappedLabel);
                // Body and situation come from the stored result when it has them, and otherwise
                // from the entry's current context.
                string body = string.IsNullOrEmpty(state?.ResultBody) ? entry.Body : state.ResultBody;
                string situation = string.IsNullOrEmpty(state?.ResultSituation) ? entry.Situation : state.ResultSituation;
                GUILayout.Label(Localizer.Format("#Koffee_Station_Context", body, situation));
                GUILayout.Label(Localizer.Format("#Koffee_Equipment_Required") + ": " + StationExperimentEquipment.Description(entry.Definition));
                GUILayout.Label(Localizer.Format("#Koffee_Environment_Bodies") + ": " + StationExperimentEnvironment.Bodies(entry.Definition));
                GUILayout.Label(Localizer.Format("#Koffee_Environment_Atmosphere") + ": " + StationExperimentEnvironment.Atmosphere(entry.Module.experimentID));
                if (state?.HasContextBinding == true)
                    GUILayout.Label(Localizer.Format("#Koffee_Environment_Context") + ": " + StationExperimentEnvironment.Context(state));
                if (state?.HasSurfaceBinding == true)
                    GUILayout.Label(Localizer.Format("#Koffee_Environment_Surface") + ": " + StationExperimentEnvironment.Surface(state));
                GUILayout.Label(Localizer.Format("#Koffee_Station_ValidSituations", string.Join(", ", StationExperimentRuntime.ValidSituations(entry.Module.experimentID, entry.Module.part))));
                GUILayout.Label(Localizer.Format("#Koffee_Station_Scientist", string.IsNullOrEmpty(state?.AssignedKerbalDisplayName)
                    ? Localizer.Format("#Koffee_Station_None") : state.AssignedKerbalDisplayName));
                if (state?.HasAssignedLaboratory == true) {
                    ModuleKoffeeLab laboratory = entry.AssignedLaboratory;
                    // The lab name falls back from part title to partInfo name to part name. If
                    // the lab object is missing, its persistent id goes into the unavailable text.
                    // The slot is shown one-based, so stored slot 0 prints as 1.
                    GUILayout.Label(Localizer.Format("#Koffee_Station_LabSlot",
                        laboratory != null ? laboratory.part.partInfo?.title ?? laboratory.part.partInfo?.name ?? laboratory.part.name
                            : Localizer.Format("#Koffee_Station_LabUnavailable", state.AssignedLaboratoryPersistentId.ToString(CultureInfo.InvariantCulture)),
                        (state.AssignedLaboratorySlot + 1).ToString(CultureInfo.InvariantCulture)));
                }
            }
        }

        private void DrawSupply()
        {
            // The supply section appears only while some experiment is running and its work is not
            // complete.
            if (!snapshot.Experiments.Any(e => e.State?.Status == ExperimentContainerStatus.Running && !e.WorkComplete)) return;
            GUILayout.Space(8); GUILayout.Label(Localizer.Format("#Koffee_Research_SupplyTitle"), strongLabel);
            if (snapshot.Supply == null) { GUILayout.Label(KoffeeResearchDisplay.Unknown); return; }
            // Sorted by ordinal name so the order stays stable across refreshes. Purchases times
            // activation cost gives cups, for example 3 purchases at cost 2 shows 6.
            foreach (KeyValuePair<string, int> scientist in snapshot.Supply.ScientistPurchases.OrderBy(s => s.Key, StringComparer.Ordinal))
                GUILayout.Label(Localizer.Format("#Koffee_Research_ScientistSupply", scientist.Key,
                    (scientist.Value * snapshot.ActivationCost).ToString("0", CultureInfo.InvariantCulture),
                    Duration(snapshot.Crew.FirstOrDefault(c => c.Name == scientist.Key).RemainingSeconds)), wrappedLabel);
            if (snapshot.Experiments.Any(e => e.State?.Status == ExperimentContainerStatus.Running && !e.WorkComplete))
                GUILayout.Label(Localizer.Format("#Koffee_Research_EngineerSupply", snapshot.EngineerName,
                    (snapshot.Supply.EngineerPurchases * snapshot.ActivationCost).ToString("0", CultureInfo.InvariantCulture),
                    Duration(snapshot.EngineerCoverage)), wrappedLabel);
            // The total uses the same purchases-times-cost rule.
            GUILayout.Label(Localizer.Format("#Koffee_Research_TotalSupply",
                (snapshot.Supply.TotalPurchases * snapshot.ActivationCost).ToString("0", CultureInfo.InvariantCulture)));
            GUILayout.Label(Localizer.Format("#Koffee_Research_SupplyAssumption"), wrappedLabel);
        }

        private static string Pause(StationExperimentPauseReason reason) => Localizer.Format("#Koffee_Station_Pause_" + reason);

        /// <summary>
        /// Negative remaining time is clamped to zero before formatting, so an overdue value shows
        /// as zero.
        /// </summary>
        private static string Duration(double seconds)
            => KerbalWorkState.FormatDuration(Math.Max(0, seconds));

        /// <summary>
        /// Fixed columns of 250 and 180 keep names and statuses aligned from row to row.
        /// </summary>
        private void DrawCrew()
        {
            foreach (KoffeeCrewStatus kerbal in snapshot.Crew) {
                GUILayout.BeginHorizontal();
                GUILayout.Label(kerbal.Name + " — " + kerbal.Profession, GUILayout.Width(250));
                GUILayout.Label(Status(kerbal), rightLabel, GUILayout.Width(180));
                GUILayout.EndHorizontal();
            }
        }

        private static string Status(KoffeeCrewStatus kerbal)
        {
            if (!kerbal.IsKaffeinated) return Localizer.Format("#Koffee_UI_NotKaffeinated");
            // TimeKey chooses the localization key and fills in the value and unit for the
            // remaining time.
            string key = LabDisplay.TimeKey(kerbal.RemainingSeconds, out string value, out string unit);
            return Localizer.Format("#Koffee_UI_Kaffeinated") + " — " + Localizer.Format(key, value, unit);
        }

        /// <summary>
        /// Styles are copied from the skin's label and button, and are rebuilt only when a
        /// different skin object is passed in.
        /// </summary>
        private void EnsureStyles(GUISkin skin)
        {
            if (styledSkin == skin) return;
            styledSkin = skin;
            rightLabel = new GUIStyle(skin.label) { alignment = TextAnchor.MiddleRight, wordWrap = false };
            strongLabel = new GUIStyle(skin.label) { fontStyle = FontStyle.Bold };
            wrappedLabel = new GUIStyle(skin.label) { wordWrap = true };
            rosterButton = new GUIStyle(skin.button) { wordWrap = true, alignment = TextAnchor.MiddleLeft };
        }

        /// <summary>
        /// Runs on every Draw but acts only while x is 0 or less. It uses the remembered slot for
        /// the layout if one is set, and otherwise places the window near the right edge. Example:
        /// 1920 px at scale 1 with width 460 gives x = 1920 − 460 − 54 = 1406.
        /// </summary>
        private void EnsureInitialPosition(float scale)
        {
            if (windowRect.x > 0) return;
            Vector2 remembered = rosterView != null ? rememberedRosterPosition
                : flightView == null ? rememberedPosition : rememberedFlightPosition;
            if (remembered.x >= 0 && remembered.y >= 0) {
                windowRect.x = remembered.x;
                windowRect.y = remembered.y;
                return;
            }
            windowRect.x = Math.Max(0, Screen.width / scale - CurrentWidth - 54f);
        }

        /// <summary>
        /// Keeps the whole window on the scaled screen. A window larger than the screen is pinned
        /// at 0 on that axis.
        /// </summary>
        private void ClampToScreen(float scale)
        {
            float width = Screen.width / scale;
            float height = Screen.height / scale;
            windowRect.x = Mathf.Clamp(windowRect.x, 0f, Math.Max(0f, width - windowRect.width));
            windowRect.y = Mathf.Clamp(windowRect.y, 0f, Math.Max(0f, height - windowRect.height));
        }
    }
}
