/*
 * Renders the body of the in-flight status window with Unity's immediate-mode GUI: three tab
 * toggles choose a page, and each page draws from a KoffeeStatusSnapshot inside its own remembered
 * scroll view. Refresh is meant to run with each new snapshot before Draw. It lets the navigation
 * object reconcile its selections, clears scroll positions and local folds when Reconcile returns
 * true, and rebuilds the experiment array that the summary counts and the experiments page read.
 * The services, engineering, maintenance and crew-departure sections read the live active vessel
 * and draw only when its id matches the snapshot's. Scroll requests made by button clicks are
 * stored and applied on a later Repaint event, once the target's layout rectangle is known.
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
    /// Holds per-window view state: tab, selection and shared fold state live in the navigation
    /// object, while scroll positions, pending scroll targets and the vessel-level folds live here.
    /// </summary>
    sealed class KoffeeFlightStatusView
    {
        /// <summary>
        /// Owns the current tab, the selected experiment and crew member, and the folds that
        /// Refresh does not reset itself.
        /// </summary>
        readonly KoffeeFlightNavigation navigation = new KoffeeFlightNavigation();
        /// <summary>
        /// Starts empty, so a Draw before the first Refresh shows "no experiments" instead of
        /// failing; Refresh replaces it wholesale on every call.
        /// </summary>
        KoffeeFlightExperiment[] experiments = Array.Empty<KoffeeFlightExperiment>();

        /// <summary>
        /// Window width in GUI units, used here for the 24-unit drag strip across the top of the
        /// window.
        /// </summary>
        internal const   float              Width        = 540;

        /// <summary>
        /// One scroll position per tab, indexed by (int)navigation.Tab, so the KoffeeFlightTab
        /// values used as pages must cast to 0, 1 or 2.
        /// </summary>
        readonly Vector2[] pageScroll = new Vector2[3];
        Vector2   rosterScroll;
        /// <summary>
        /// The skin the three styles below were cloned from; EnsureStyles compares it with GUI.skin
        /// to decide whether to rebuild them.
        /// </summary>
        GUISkin   styledSkin;
        GUIStyle  label;
        GUIStyle  heading;
        GUIStyle  button;
        /// <summary>
        /// Experiment module waiting to be scrolled into view on the experiments page; cleared once
        /// applied, or by Refresh when that module leaves the snapshot.
        /// </summary>
        ModuleKoffeeExperiment scrollToExperiment;
        /// <summary>
        /// Set when the forecast is requested from the attention list; consumed on the next Repaint
        /// of the summary page.
        /// </summary>
        bool                   scrollToSupply;
        /// <summary>
        /// These four folds live here rather than in navigation, and each is closed whenever
        /// Reconcile reports a change.
        /// </summary>
        bool                   servicesOpen;
        bool                   engineeringOpen;
        bool                   maintenanceOpen;
        bool                   emergencyOpen;

        /// <summary>
        /// Call with each fresh snapshot before Draw, since Draw reads the experiments array built
        /// here.
        /// </summary>
        internal void Refresh(KoffeeStatusSnapshot snapshot)
        {
            // When Reconcile returns true, every view-local scroll offset, pending scroll target
            // and fold is cleared, so nothing from the earlier state carries over.
            if (navigation.Reconcile(snapshot))
            {
                for (int index = 0; index < pageScroll.Length; index++)
                    pageScroll[index] = Vector2.zero;
                rosterScroll      = Vector2.zero;
                scrollToExperiment = null;
                scrollToSupply     = false;
                servicesOpen = engineeringOpen = maintenanceOpen = emergencyOpen = false;
            }
            // A pending scroll target whose module is no longer listed would never be reached by
            // DrawExperiments and would stay pending, so it is dropped here.
            if (!snapshot.Experiments.Any(e => e.Module == scrollToExperiment))
                scrollToExperiment = null;
            // Wraps every runtime snapshot in a KoffeeFlightExperiment, which supplies the title,
            // status, group, progress and attention text the pages show.
            experiments = snapshot.Experiments.Select(e =>
                new KoffeeFlightExperiment(e)).ToArray();
        }

        /// <summary>
        /// Draws one IMGUI pass for the window contents; it runs once per GUI event, so any state
        /// changed by a click shows up on the following passes.
        /// </summary>
        internal void Draw(KoffeeStatusSnapshot snapshot)
        {
            // Must come before any Text, Fold or styled button call, because the label, heading
            // and button styles stay null until it has run.
            EnsureStyles();
            GUILayout.BeginHorizontal();
            Tab(KoffeeFlightTab.Summary, "#Koffee_Flight_Summary");
            Tab(KoffeeFlightTab.Experiments, "#Koffee_Flight_Experiments");
            Tab(KoffeeFlightTab.Crew, "#Koffee_Crew_Tab");
            GUILayout.EndHorizontal();

            // The tab toggles above may have just changed navigation.Tab, so the page is read
            // after they are drawn.
            int page = (int)navigation.Tab;
            // Height is the window's share of the scaled screen minus 170, kept within 100..520;
            // for example Screen.height 1080 at scale 1.5 gives 720 - 170 = 550, capped to 520,
            // while 600 at scale 2 gives 300 - 170 = 130.
            pageScroll[page] = GUILayout.BeginScrollView(
                pageScroll[page], false, true,
                GUILayout.Height(Math.Min(520,
                    Math.Max(100, Screen.height / KoffeeStatusWindow.Scale - 170))));
            // The crew page runs its own no-vessel check, so it is dispatched before the shared
            // one.
            if (page == (int)KoffeeFlightTab.Crew)
            {
                DrawCrew(snapshot);
            }
            else if (!snapshot.HasActiveVessel)
            {
                Text(Localizer.Format("#Koffee_UI_NoVessel"));
            }
            else if (page == (int)KoffeeFlightTab.Summary)
                DrawSummary(snapshot);
            else
                DrawExperiments();
            GUILayout.EndScrollView();
            // Drawn after the page content; it makes the top 24 units across the full window width
            // a drag handle.
            GUI.DragWindow(new Rect(0, 0, Width, 24));
        }

        /// <summary>
        /// A toggle styled as a button: clicking an inactive tab returns true and selects it, while
        /// clicking the active one returns false and leaves the tab unchanged, so some tab is
        /// always selected.
        /// </summary>
        void Tab(KoffeeFlightTab tab, string key)
        {
            if (GUILayout.Toggle(navigation.Tab == tab,
                    Localizer.Format(key), GUI.skin.button))
                navigation.Tab = tab;
        }

        /// <summary>
        /// Lays out the summary from top to bottom: header, condition bars, location, cups,
        /// experiment counts, the services fold, the attention list, and then the forecast,
        /// personnel, engineering and maintenance folds.
        /// </summary>
        void DrawSummary(KoffeeStatusSnapshot snapshot)
        {
            // With no air reading (AirFraction null), the vessel name carries the survival reserve
            // derived from Komfort; otherwise only the name is shown.
            Text(snapshot.AirFraction == null ? snapshot.VesselName + " — " +
                 Localizer.Format("#Koffee_Flight_SurvivalReserve",
                     KoffeeCrewDisplay.SurvivalReserve(snapshot.Komfort))
                : snapshot.VesselName, true);
            DrawVesselCondition(snapshot);
            Text(KoffeeFlightExperiment.Body(snapshot.Body) + " / " +
                 KoffeeFlightExperiment.Situation(snapshot.Situation));
            Text(Localizer.Format("#Koffee_UI_Aboard",
                snapshot.AvailableCups.ToString("0", CultureInfo.InvariantCulture)), true);
            // Running, stopped and completed counts always appear; ready and unknown get their own
            // line below only when at least one experiment falls into either group.
            Text(Localizer.Format("#Koffee_Flight_Counts", Count(
                KoffeeFlightExperimentGroup.Running), Count(
                KoffeeFlightExperimentGroup.Stopped), Count(
                KoffeeFlightExperimentGroup.Completed)));
            if (experiments.Any(e => e.Group ==
                    KoffeeFlightExperimentGroup.Ready ||
                    e.Group == KoffeeFlightExperimentGroup.Unknown))
                Text(Localizer.Format("#Koffee_Flight_OtherCounts",
                    Count(KoffeeFlightExperimentGroup.Ready),
                    Count(KoffeeFlightExperimentGroup.Unknown)));
            if (experiments.Length == 0)
                Text(Localizer.Format("#Koffee_Flight_NoExperiments"));
            servicesOpen = Fold(servicesOpen,
                Localizer.Format("#Koffee_Komfort_VesselServices"));
            if (servicesOpen) DrawServices(snapshot);

            Text(Localizer.Format("#Koffee_Flight_Attention"), true);
            // Tracks whether any attention entry was drawn, so the "no attention" line appears
            // only when the list would otherwise be empty.
            bool visible = false;
            foreach (KoffeeFlightExperiment experiment in
                     experiments.Where(e => !string.IsNullOrEmpty(e.Attention)))
            {
                visible = true;
                if (GUILayout.Button(experiment.Title + " — " + experiment.Attention,
                        button))
                {
                    // Selects the experiment through navigation with fromAttention set and queues
                    // a scroll; DrawExperiments applies the scroll when it next lays out that
                    // experiment's group.
                    navigation.SelectExperiment(experiment.Runtime.Module, fromAttention: true);
                    scrollToExperiment = experiment.Runtime.Module;
                }
            }
            // Running, unfinished work with no supply forecast is itself an attention item;
            // clicking it opens the forecast fold and queues a scroll to it.
            if (HasForecastWork(snapshot) && snapshot.Supply == null)
            {
                visible = true;
                if (GUILayout.Button(Localizer.Format("#Koffee_Flight_ForecastUnavailable"),
                        button))
                {
                    navigation.SupplyOpen = true;
                    scrollToSupply        = true;
                }
            }
            if (!visible)
                Text(Localizer.Format("#Koffee_Flight_NoAttention"));

            navigation.SupplyOpen = Fold(navigation.SupplyOpen,
                Localizer.Format("#Koffee_Flight_Forecast"));
            // Applied only during Repaint, when GetLastRect holds the forecast toggle just drawn;
            // its y becomes the scroll offset so the header sits at the top of the view, and the
            // services, engineering, maintenance and emergency folds are then collapsed.
            if (scrollToSupply && Event.current.type == EventType.Repaint)
            {
                pageScroll[(int)KoffeeFlightTab.Summary].y = Math.Max(0,
                    GUILayoutUtility.GetLastRect().y);
                scrollToSupply = false;
                servicesOpen = engineeringOpen = maintenanceOpen =
                    emergencyOpen = false;
            }
            if (navigation.SupplyOpen) DrawSupply(snapshot);
            navigation.PersonnelOpen = Fold(navigation.PersonnelOpen,
                Localizer.Format("#Koffee_Flight_Personnel"));
            if (navigation.PersonnelOpen) DrawPersonnel(snapshot);
            engineeringOpen = Fold(engineeringOpen,
                Localizer.Format("#Koffee_Engineering_Activities"));
            if (engineeringOpen) DrawEngineering(snapshot);
            maintenanceOpen = Fold(maintenanceOpen,
                Localizer.Format("#Koffee_Maintenance_Status"));
            if (maintenanceOpen) DrawMaintenance(snapshot);
        }

        /// <summary>
        /// Draws only while the live active vessel is loaded and is the vessel the snapshot
        /// describes; otherwise nothing, including the emergency section, is drawn.
        /// </summary>
        void DrawServices(KoffeeStatusSnapshot snapshot)
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null || !vessel.loaded || vessel.id != snapshot.VesselId)
                return;
            // Gathers service modules from parts that are not dead and that report Valid; each
            // service type below is filtered from this one array.
            ModuleKomfortService[] services = vessel.parts
                .Where(part => part.State != PartStates.DEAD)
                .SelectMany(part => part.Modules.OfType<ModuleKomfortService>())
                .Where(service => service.Valid)
                .ToArray();
            // Each name selects both the module's service value to match and the suffix of the
            // localization key for its heading.
            string[] types = { "Climate", "Air", "Hygiene", "Leisure" };
            foreach (string type in types)
            {
                ModuleKomfortService[] series = services.Where(service =>
                    service.service == type).ToArray();
                // The enabled count includes services locked by maintenance, so the heading reads
                // enabled out of every service of that type.
                int enabled = series.Count(service => service.serviceEnabled);
                GUILayout.BeginVertical(GUI.skin.box);
                Text(Localizer.Format("#Koffee_Komfort_Service" + type) + " — " +
                     Localizer.Format("#Koffee_Komfort_EnabledCount",
                         enabled.ToString(CultureInfo.InvariantCulture),
                         series.Length.ToString(CultureInfo.InvariantCulture)));
                GUILayout.BeginHorizontal();
                // The window's enabled state is saved and restored at the end of the row, so
                // greying out these buttons does not leak into later controls.
                bool enabledWindow = GUI.enabled;
                // "On" is usable only if some service is off and not under maintenance, and
                // clicking it toggles exactly those; for example one on, one off and one off under
                // maintenance shows 1/3, and "On" toggles the single free one.
                GUI.enabled = enabledWindow && series.Any(service =>
                    !service.serviceEnabled && service.Maintenance?.InProgress != true);
                if (GUILayout.Button(Localizer.Format("#Koffee_Komfort_ServiceOn"), button))
                    foreach (ModuleKomfortService service in series.Where(service =>
                        !service.serviceEnabled && service.Maintenance?.InProgress != true))
                        service.ToggleService();
                // "Off" mirrors "On": only services that are on and not under maintenance are
                // counted and toggled.
                GUI.enabled = enabledWindow && series.Any(service =>
                    service.serviceEnabled && service.Maintenance?.InProgress != true);
                if (GUILayout.Button(Localizer.Format("#Koffee_Komfort_ServiceOff"), button))
                    foreach (ModuleKomfortService service in series.Where(service =>
                        service.serviceEnabled && service.Maintenance?.InProgress != true))
                        service.ToggleService();
                GUI.enabled = enabledWindow;
                GUILayout.EndHorizontal();
                // A note appears whenever any service of this type is locked by maintenance in
                // progress.
                if (series.Any(service => service.Maintenance?.InProgress == true))
                    Text(Localizer.Format("#Koffee_Komfort_ServiceMaintenanceLock"));
                GUILayout.EndVertical();
            }
            DrawEmergencyService(vessel);
        }

        /// <summary>
        /// The fold appears only when EmergencySupport.Capture finds something on the vessel.
        /// </summary>
        void DrawEmergencyService(Vessel vessel)
        {
            if (EmergencySupport.Capture(vessel).Count == 0) return;
            emergencyOpen = Fold(emergencyOpen,
                Localizer.Format("#Koffee_Health_Service"));
            if (!emergencyOpen) return;
            Text(Localizer.Format("#Koffee_Health_SupportHelp"));
            bool enabled = GUI.enabled;
            // The toggle is clickable only when both the deadly and the Komfort options report
            // Enabled at the current universal time, and only if the window itself is enabled.
            GUI.enabled = enabled
                          && DeadlyScenario.OptionsAt(Planetarium.GetUniversalTime()).Enabled
                          && KomfortRuntime.OptionsAt(Planetarium.GetUniversalTime()).Enabled;
            // The label shows the action (Off while active, On otherwise), and the click flips the
            // current state reported by DeadlyScenario.Active.
            if (GUILayout.Button(Localizer.Format(
                    DeadlyScenario.Active(vessel) ? "#Koffee_Komfort_ServiceOff"
                        : "#Koffee_Komfort_ServiceOn"), button))
                DeadlyScenario.SetEmergency(vessel, !DeadlyScenario.Active(vessel));
            GUI.enabled = enabled;
        }

        /// <summary>
        /// Uses the same live-vessel guard as DrawServices; lists each converter that
        /// EngineeringModuleFilter accepts, with its state, effect and power draw.
        /// </summary>
        void DrawEngineering(KoffeeStatusSnapshot snapshot)
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null || !vessel.loaded || vessel.id != snapshot.VesselId)
                return;
            Text(EngineeringDisplay.Management(vessel));
            if (!StationPowerPolicy.Applies(vessel))
                Text(Localizer.Format("#Koffee_Engineering_ElectricalExempt"));
            Text(Localizer.Format("#Koffee_Engineering_KomfortHelp"));
            // The filter gets the converter's runtime type, its part name (empty when partInfo is
            // null) and its specialist bonus settings.
            foreach (BaseConverter converter in vessel.parts
                .Where(part => part.State != PartStates.DEAD)
                .SelectMany(part => part.Modules.OfType<BaseConverter>())
                .Where(converter => EngineeringModuleFilter.Matches(
                    converter.GetType(), converter.part.partInfo?.name ?? "",
                    converter.UseSpecialistBonus, converter.ExperienceEffect)))
            {
                // The first relevant crew candidate's name drives the effect and savings lines;
                // with no candidate, an empty name is passed.
                IReadOnlyList<EngineeringCandidate<ProtoCrewMember>> relevant =
                    EngineeringWorkAssignment.Relevant(converter);
                // An exact type match: only ModuleResourceHarvester itself counts as extraction,
                // and every other accepted converter, subclasses included, counts as refining.
                EngineeringAffinity affinity = converter.GetType() ==
                    typeof(ModuleResourceHarvester)
                        ? EngineeringAffinity.Extraction : EngineeringAffinity.Refining;
                string name = relevant.Count == 0 ? "" : relevant[0].Name;
                Text(converter.part.partInfo?.title ?? converter.part.partInfo?.name ?? "",
                    true);
                Text(Localizer.Format(converter.IsActivated
                    ? "#Koffee_Engineering_Active" : "#Koffee_Engineering_Idle"));
                Text(EngineeringDisplay.Effect(vessel, name, affinity));
                // inputList is read by reflection on BaseConverter; if the field is absent or not
                // an IEnumerable<ResourceRatio>, the power line is skipped for this converter.
                if (typeof(BaseConverter).GetField("inputList",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic)?.GetValue(converter)
                    is IEnumerable<ResourceRatio> inputs)
                {
                    // Sums the ElectricCharge input ratios and passes a factor of 1 - savings
                    // while active, or 0 while idle; for example savings of 0.25 gives a factor of
                    // 0.75.
                    Text(EngineeringDisplay.Power(inputs.Where(resource =>
                        resource.ResourceName == "ElectricCharge")
                        .Sum(resource => resource.Ratio),
                        converter.IsActivated ? 1 -
                        EngineeringContribution.Savings(vessel, name,
                            affinity, Planetarium.GetUniversalTime(), true) : 0));
                }
                Text(Localizer.Format("#Koffee_Engineering_RecipeHelp"));
            }
            Text(Localizer.Format("#Koffee_Engineering_DemandHelp"));
        }

        /// <summary>
        /// Uses the same live-vessel guard; shows every Maintainable service module on a part that
        /// is not dead, each in its own box.
        /// </summary>
        void DrawMaintenance(KoffeeStatusSnapshot snapshot)
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null || !vessel.loaded || vessel.id != snapshot.VesselId)
                return;
            Text(Localizer.Format("#Koffee_EvaMaintenance_Help"));
            foreach (ModuleKomfortService service in vessel.parts
                .Where(part => part.State != PartStates.DEAD)
                .SelectMany(part => part.Modules.OfType<ModuleKomfortService>())
                .Where(service => service.Maintainable))
            {
                GUILayout.BeginVertical(GUI.skin.box);
                Text(service.part.partInfo?.title ?? service.service, true);
                Text(service.autonomyDisplay);
                Text(service.maintenanceDisplay);
                KomfortMaintenanceState state = service.Maintenance;
                // The grant details appear only when a maintenance state exists and records an
                // engineer name.
                if (state != null && !string.IsNullOrEmpty(state.GrantEngineer))
                {
                    Text(Localizer.Format("#Koffee_EvaMaintenance_HoursRecord",
                        state.RemainingHours.ToString("0.##", CultureInfo.CurrentCulture),
                        state.GrantedHours.ToString("0.##", CultureInfo.CurrentCulture),
                        state.GrantEngineer));
                    // Bonus and Komfort are stored as fractions and shown as percentages, for
                    // example 0.125 becomes "12.5".
                    Text(Localizer.Format("#Koffee_Maintenance_GrantDetails",
                        (state.GrantBonus * 100).ToString("0.##", CultureInfo.CurrentCulture),
                        (state.GrantKomfort * 100).ToString("0.#", CultureInfo.CurrentCulture),
                        Localizer.Format(state.GrantCaffeinated
                            ? "#Koffee_UI_Kaffeinated" : "#Koffee_UI_NotKaffeinated")));
                }
                // The && short-circuits, so while maintenance is in progress the toggle button is
                // not drawn at all.
                if (state?.InProgress != true &&
                    GUILayout.Button(
                        Localizer.Format("#Koffee_Komfort_Toggle"), button))
                    service.ToggleService();
                GUILayout.EndVertical();
            }
        }

        /// <summary>
        /// Counts experiments in one group from the array built by Refresh, formatted without
        /// culture-specific digits.
        /// </summary>
        string Count(KoffeeFlightExperimentGroup group) =>
            experiments.Count(e => e.Group == group).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Forecast work exists when at least one experiment's state is Running and its work is not
        /// complete; an experiment with a null state is treated as not running.
        /// </summary>
        static bool HasForecastWork(KoffeeStatusSnapshot snapshot) =>
            snapshot.Experiments.Any(experiment =>
                experiment.State?.Status == ExperimentContainerStatus.Running &&
                !experiment.WorkComplete);

        /// <summary>
        /// Shows one of three cases (no running work, no forecast, or the forecast itself),
        /// followed by three explanatory lines that always appear.
        /// </summary>
        void DrawSupply(KoffeeStatusSnapshot snapshot)
        {
            if (!HasForecastWork(snapshot))
            {
                Text(Localizer.Format("#Koffee_Flight_NoForecastWork"));
            }
            else if (snapshot.Supply == null)
            {
                Text(Localizer.Format("#Koffee_Flight_ForecastUnavailable"));
            }
            else
            {
                // Supply figures are purchase counts multiplied by the snapshot's activation cost
                // and rounded to whole units, for example 3 purchases at 2.5 gives "8".
                Text(Localizer.Format("#Koffee_Research_TotalSupply",
                    (snapshot.Supply.TotalPurchases * snapshot.ActivationCost)
                        .ToString("0", CultureInfo.InvariantCulture)), true);
                // Sorting by name with ordinal comparison keeps the scientist lines in the same
                // order on every frame.
                foreach (KeyValuePair<string, int> scientist in snapshot.Supply
                    .ScientistPurchases.OrderBy(s => s.Key, StringComparer.Ordinal))
                {
                    double remaining = snapshot.Crew.FirstOrDefault(c =>
                        c.Name == scientist.Key).RemainingSeconds;
                    Text(Localizer.Format("#Koffee_Research_ScientistSupply",
                        scientist.Key, (scientist.Value * snapshot.ActivationCost)
                            .ToString("0", CultureInfo.InvariantCulture),
                        Duration(remaining)));
                }
                Text(Localizer.Format("#Koffee_Research_EngineerSupply",
                    snapshot.EngineerName, (snapshot.Supply.EngineerPurchases *
                    snapshot.ActivationCost).ToString("0", CultureInfo.InvariantCulture),
                    Duration(snapshot.EngineerCoverage)));
            }
            Text(Localizer.Format("#Koffee_Engineering_OptionalSupply"));
            Text(Localizer.Format("#Koffee_Flight_ForecastScope"));
            Text(Localizer.Format("#Koffee_Research_SupplyAssumption"));
        }

        /// <summary>
        /// Lists the crew with their Kaffeine state, then the manager engineer and the laboratories
        /// with their slot counts.
        /// </summary>
        void DrawPersonnel(KoffeeStatusSnapshot snapshot)
        {
            if (snapshot.Crew.Count == 0) Text(Localizer.Format("#Koffee_UI_NoCrew"));
            foreach (KoffeeCrewStatus crew in snapshot.Crew)
            {
                string kaff = Localizer.Format("#Koffee_UI_NotKaffeinated");
                if (crew.IsKaffeinated)
                {
                    // TimeKey picks the localization key and fills the time and unit strings that
                    // the key formats.
                    kaff = Localizer.Format("#Koffee_UI_Kaffeinated") + " — " + Localizer
                        .Format(LabDisplay.TimeKey(crew.RemainingSeconds, out string time,
                            out string unit), time, unit);
                }
                Text(crew.Name + " — " + crew.Profession + " — " + kaff);
            }
            // An empty engineer name is shown as the localized "none".
            Text(Localizer.Format("#Koffee_Flight_ManagerEngineer", string.IsNullOrEmpty(
                snapshot.EngineerName) ? Localizer.Format("#Koffee_Station_None")
                : snapshot.EngineerName));
            Text(Localizer.Format("#Koffee_Station_Labs"), true);
            if (snapshot.Laboratories.Count == 0)
                Text(Localizer.Format("#Koffee_Flight_NoLaboratories"));
            foreach (KoffeeLabStationStatus lab in snapshot.Laboratories)
                Text(lab.PartTitle + " — " + Localizer.Format("#Koffee_Station_Slots",
                    lab.Slots.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Each experiment gets a box with a header button, progress, scientist and remaining work;
        /// only the selected one expands with details.
        /// </summary>
        void DrawExperiments()
        {
            if (experiments.Length == 0)
                Text(Localizer.Format("#Koffee_Flight_NoExperiments"));
            foreach (KoffeeFlightExperiment experiment in experiments)
            {
                // At most one group is expanded, matched by module reference against navigation's
                // selection.
                bool open = navigation.SelectedExperiment == experiment.Runtime.Module;
                GUILayout.BeginVertical(GUI.skin.box);
                // Clicking the header hands the module to navigation.SelectExperiment; the arrow
                // reflects whether this group was the selected one when drawn.
                if (GUILayout.Button((open ? "▼ " : "▶ ") + experiment.Title + " — " +
                        experiment.Status, button))
                    navigation.SelectExperiment(experiment.Runtime.Module);
                // Progress is a fraction shown as a percentage, for example 0.437 becomes "43.7";
                // when it is unknown, a text line replaces both the figure and the bar.
                Text(experiment.Progress.HasValue ? Localizer.Format(
                    "#Koffee_Flight_Progress", (experiment.Progress.Value * 100)
                    .ToString("0.#", CultureInfo.CurrentCulture)) :
                    Localizer.Format("#Koffee_Flight_ProgressUnknown"));
                if (experiment.Progress.HasValue)
                    DrawProgress(experiment.Progress.Value);
                Text(Scientist(experiment.Runtime));
                if (experiment.HasPendingResult)
                    Text(Localizer.Format("#Koffee_Flight_ResultPending"));
                // Completed experiments show no remaining-work line.
                if (experiment.Group !=
                    KoffeeFlightExperimentGroup.Completed)
                    Text(WorkRemaining(experiment));
                if (open) DrawExperimentDetail(experiment);
                GUILayout.EndVertical();
                // Act once, after the group has reached the immediate layout
                // instead of repeatedly scrolling a long page.
                if (scrollToExperiment == experiment.Runtime.Module &&
                    Event.current.type == EventType.Repaint)
                {
                    // GetLastRect here is the box just closed, so its y is the group's top within
                    // the scroll content.
                    pageScroll[(int)KoffeeFlightTab.Experiments].y = Math.Max(0, GUILayoutUtility.GetLastRect().y);
                    scrollToExperiment = null;
                }
            }
        }

        /// <summary>
        /// Shows power, assignment, study context and remaining work, then two folds (research and
        /// conditions) whose open state navigation shares across all experiments.
        /// </summary>
        void DrawExperimentDetail(KoffeeFlightExperiment experiment)
        {
            StationExperimentRuntimeSnapshot runtime = experiment.Runtime;
            ExperimentContainerState state = runtime.State;
            Text(EngineeringDisplay.Management(runtime.Module.vessel));
            // Picks the experiment manager context at the current universal time; it may be null,
            // in which case the power section is skipped.
            ExperimentManagerContext management = ExperimentManagerService.Select(
                runtime.Module.vessel, Planetarium.GetUniversalTime(), false,
                out StationExperimentPauseReason reason, true);
            // Power details need both a manager part and an experiment definition.
            if (management?.Part != null && runtime.Definition != null)
            {
                // First() requires the management part to carry a ModuleKoffeeExperimentManager
                // and throws otherwise; the lab's part is passed as null when no lab is assigned.
                Dictionary<Part, double> electricConsumers = StationStockPower.Consumers(
                    management.Part.Modules.OfType<ModuleKoffeeExperimentManager>().First(),
                    runtime.Module, runtime.Definition, runtime.AssignedLaboratory?.part);
                bool electricSupported = StationPowerPolicy.Applies(runtime.Module.vessel);
                // When the station power policy does not apply, the factor is 0 and an exemption
                // note is shown.
                double laboratoryFactor = electricSupported ?
                    EngineeringContribution.ManagementFactor(runtime.Module.vessel,
                    management.EngineerName, Planetarium.GetUniversalTime(), true) : 0;
                if (!electricSupported)
                    Text(Localizer.Format("#Koffee_Engineering_ElectricalExempt"));
                Text(EngineeringDisplay.Power(electricConsumers.Values.Sum(),
                    laboratoryFactor));
                // Only consumers with a positive draw get their own line; the total above still
                // sums every value.
                foreach (KeyValuePair<Part, double> consumer in electricConsumers
                    .Where(pair => pair.Value > 0))
                    Text((consumer.Key.partInfo?.title ?? consumer.Key.partInfo?.name ?? "") +
                        ": " + EngineeringDisplay.Power(consumer.Value, laboratoryFactor));
                Text(Localizer.Format("#Koffee_Engineering_DemandHelp"));
            }
            Text(Localizer.Format("#Koffee_Flight_AssignmentContext"), true);
            if (state?.HasAssignedLaboratory == true)
            {
                ModuleKoffeeLab lab = runtime.AssignedLaboratory;
                // Slots are stored zero-based and shown one-based, so slot 0 reads "1"; a lab id
                // that no longer resolves is shown by its persistent id.
                Text(Localizer.Format("#Koffee_Station_LabSlot",
                    lab == null ? Localizer.Format("#Koffee_Station_LabUnavailable",
                        state.AssignedLaboratoryPersistentId.ToString(CultureInfo.InvariantCulture)) :
                        lab.part.partInfo?.title ?? lab.part.partInfo?.name ?? lab.part.name,
                    state.HasSlotBinding
                        ? (state.AssignedLaboratorySlot + 1)
                            .ToString(CultureInfo.InvariantCulture)
                        : KoffeeResearchDisplay.Unknown));
            }
            else
            {
                Text(Localizer.Format("#Koffee_Flight_NoAssignedLaboratory"));
            }
            // The body and situation recorded with the result take precedence; the runtime values
            // are used when none are recorded.
            string body = string.IsNullOrEmpty(state?.ResultBody)
                ? runtime.Body : state.ResultBody;
            string situation = string.IsNullOrEmpty(state?.ResultSituation)
                ? runtime.Situation : state.ResultSituation;
            Text(Localizer.Format("#Koffee_Flight_StudyContext",
                KoffeeFlightExperiment.Body(body),
                KoffeeFlightExperiment.Situation(situation)));
            if (experiment.Group !=
                KoffeeFlightExperimentGroup.Completed)
            {
                Text(WorkRemaining(experiment));
                Text(Localizer.Format("#Koffee_Research_TimeAssumption"));
            }
            if (!string.IsNullOrEmpty(experiment.Attention)) Text(experiment.Attention);
            navigation.ResearchOpen = Fold(navigation.ResearchOpen,
                Localizer.Format("#Koffee_Flight_Research"));
            if (navigation.ResearchOpen)
            {
                StationResearchPresentation research = runtime.Research;
                Text(Localizer.Format("#Koffee_Research_CategoryLine",
                    research.Category == null
                        ? KoffeeResearchDisplay.Unknown
                        : KoffeeResearchDisplay.Category(research.Category.Value)));
                Text(research.Profile == null
                    ? Localizer.Format("#Koffee_Research_ProfileUnavailable")
                    : Localizer.Format("#Koffee_Research_Worker", research.Affinity
                        .ToString(CultureInfo.InvariantCulture), research.Level
                        .ToString(CultureInfo.InvariantCulture)));
                Text(Localizer.Format("#Koffee_Research_RateLine",
                    research.Profile == null ? KoffeeResearchDisplay.Unknown
                        : research.RatePerMinute.ToString("0.0",
                            CultureInfo.CurrentCulture)));
                // Accumulated and required points are shown only when progress is known, and both
                // are otherwise shown as unknown.
                Text(Localizer.Format("#Koffee_Flight_Work",
                    experiment.Progress == null ? KoffeeResearchDisplay.Unknown
                        : runtime.AccumulatedPoints.ToString("0.##",
                            CultureInfo.CurrentCulture),
                    experiment.Progress == null ? KoffeeResearchDisplay.Unknown
                        : runtime.RequiredPoints.ToString("0.##",
                            CultureInfo.CurrentCulture)));
            }
            navigation.ConditionsOpen = Fold(navigation.ConditionsOpen,
                Localizer.Format("#Koffee_Flight_Conditions"));
            if (navigation.ConditionsOpen)
            {
                Text(Localizer.Format("#Koffee_Equipment_Required") + ": " +
                    StationExperimentEquipment.Description(runtime.Definition));
                Text(Localizer.Format("#Koffee_Environment_Bodies") + ": " +
                    StationExperimentEnvironment.Bodies(runtime.Definition));
                // Valid situations come from the module's experiment id and part; an empty list is
                // shown as unknown.
                IReadOnlyList<string> situations = StationExperimentRuntime.ValidSituations(
                    runtime.Module.experimentID, runtime.Module.part);
                Text(Localizer.Format("#Koffee_Station_ValidSituations", situations.Count == 0
                    ? KoffeeResearchDisplay.Unknown
                    : string.Join(", ", situations.Select(KoffeeFlightExperiment.Situation))));
                Text(Localizer.Format("#Koffee_Environment_Atmosphere") + ": " +
                    StationExperimentEnvironment.Atmosphere(runtime.Module.experimentID));
                // Context and surface lines appear only when the state has those bindings.
                if (state?.HasContextBinding == true)
                    Text(Localizer.Format("#Koffee_Environment_Context") + ": " +
                        StationExperimentEnvironment.Context(state));
                if (state?.HasSurfaceBinding == true)
                    Text(Localizer.Format("#Koffee_Environment_Surface") + ": " +
                        StationExperimentEnvironment.Surface(state));
            }
        }

        /// <summary>
        /// Prefers the assigned kerbal's display name and falls back to the internal name; with no
        /// assignment, or no state at all, it shows "none".
        /// </summary>
        static string Scientist(StationExperimentRuntimeSnapshot experiment) =>
            Localizer.Format("#Koffee_Station_Scientist", experiment.State?.HasAssignment != true
                ? Localizer.Format("#Koffee_Station_None")
                : string.IsNullOrEmpty(experiment.State.AssignedKerbalDisplayName)
                    ? experiment.State.AssignedKerbalName
                    : experiment.State.AssignedKerbalDisplayName);

        /// <summary>
        /// A null remaining time is shown as unknown; known values go through Duration, which
        /// clamps negatives to zero.
        /// </summary>
        static string WorkRemaining(KoffeeFlightExperiment experiment) =>
            Localizer.Format("#Koffee_Flight_WorkRemaining",
                experiment.RemainingSeconds == null ? KoffeeResearchDisplay.Unknown
                    : Duration(experiment.RemainingSeconds.Value));

        /// <summary>
        /// Draws a scrollbar-styled frame at least 10 units tall across the full width, then fills
        /// it from the left, inset 2 units on each side.
        /// </summary>
        static void DrawProgress(double fraction)
        {
            float barHeight = Math.Max(10, GUI.skin.horizontalScrollbar.fixedHeight);
            Rect full = GUILayoutUtility.GetRect(0, barHeight,
                GUILayout.ExpandWidth(true));
            GUI.Box(full, GUIContent.none, GUI.skin.horizontalScrollbar);
            float scale = KoffeeStatusWindow.Scale;
            // The fill width is floored to whole physical pixels at the window scale; for example
            // an inner width of 200 at fraction 0.333 and scale 1.5 gives floor(99.9) = 99 pixels,
            // or 66 units.
            float width = Mathf.Floor(Math.Max(0, full.width - 4) * (float)fraction *
                                      scale) / scale;
            // Zero or negative progress leaves only the empty frame.
            if (width <= 0) return;
            // The tint is restored in finally, so an exception while drawing cannot leave later
            // controls recoloured.
            Color color = GUI.color;
            try
            {
                // The fill takes the label text colour multiplied by the current GUI colour.
                GUI.color = color * GUI.skin.label.normal.textColor;
                GUI.DrawTexture(new Rect(full.x + 2, full.y + 2, width, full.height - 4),
                    Texture2D.whiteTexture);
            }
            finally { GUI.color = color; }
        }

        void DrawVesselCondition(KoffeeStatusSnapshot snapshot)
        {
            KoffeeStatusBars.Komfort(snapshot.Komfort, heading);
            KoffeeStatusBars.Air(snapshot.AirFraction, snapshot.AirLastKnown,
                heading);
        }

        /// <summary>
        /// Shows a fixed-height roster with a health bar per row, then details for the selected
        /// member, including health, EVA filter, Kaffeine and the engineering and science profiles.
        /// </summary>
        void DrawCrew(KoffeeStatusSnapshot snapshot)
        {
            if (!snapshot.HasActiveVessel)
            {
                Text(Localizer.Format("#Koffee_UI_NoVessel"));
                return;
            }

            DrawVesselCondition(snapshot);
            Text(Localizer.Format("#Koffee_Crew_KomfortHelp"));

            if (snapshot.Crew.Count == 0)
            {
                Text(Localizer.Format("#Koffee_UI_NoCrew"));
                return;
            }

            // The roster scrolls within 140 units on its own, independent of the page scroll.
            rosterScroll = GUILayout.BeginScrollView(
                rosterScroll, false, true, GUILayout.Height(140));
            Vessel activeVessel = FlightGlobals.ActiveVessel;
            // The departure candidate is computed only when the live active vessel is the
            // snapshot's vessel, and is an empty string otherwise.
            string departable = activeVessel != null &&
                activeVessel.id == snapshot.VesselId
                    ? MaintenanceEva.BestEngineer(activeVessel) : "";
            foreach (KoffeeCrewStatus row in snapshot.Crew)
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Toggle(row.Name == navigation.SelectedCrew, row.Name,
                        button, GUILayout.ExpandWidth(true)))
                {
                    // Choosing a different member collapses the affinities fold, so it does not
                    // stay open for the new selection.
                    if (navigation.SelectedCrew != row.Name)
                        navigation.AffinitiesOpen = false;
                    navigation.SelectedCrew = row.Name;
                }
                GUILayout.BeginVertical(GUILayout.MinWidth(165),
                    GUILayout.ExpandWidth(true));
                GUILayout.Label(KoffeeCrewDisplay.ProfessionLevel(row), label);
                KoffeeStatusBars.Health(row);
                GUILayout.EndVertical();
                if (row.Name == departable)
                {
                    if (GUILayout.Button(Localizer.Format("#Koffee_EvaMaintenance_Depart"),
                        button, GUILayout.Width(140)))
                        MaintenanceEva.Depart(activeVessel, row.Name);
                }
                else if (!string.IsNullOrEmpty(departable))
                {
                    // Rows without the button reserve the same width plus margins, keeping the
                    // columns aligned whenever any row shows the button.
                    GUILayout.Space(140 + button.margin.left + button.margin.right);
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            // The selection is matched by name against the current snapshot, so a member no longer
            // aboard simply shows no details.
            KoffeeCrewStatus selected = snapshot.Crew.FirstOrDefault(s =>
                s.Name == navigation.SelectedCrew);
            if (string.IsNullOrEmpty(selected.Name)) return;
            Text(KoffeeCrewDisplay.Row(selected), true);
            DeadlyHealth health = DeadlyScenario.Health(selected.Name);
            // The health status is appended to a localization key and is shown only when a health
            // fraction is present.
            if (health != null && selected.HealthFraction.HasValue)
                Text(Localizer.Format("#Koffee_Health_" + health.Status));
            DeadlyEva eva = DeadlyScenario.Eva(selected.Name);
            if (eva != null && selected.HealthFraction.HasValue)
                Text(Localizer.Format("#Koffee_Health_EvaFilter", Duration(eva.Filter)));
            Text(KoffeeCrewDisplay.State(selected.RosterState));
            Text(snapshot.VesselName);
            Text(Kaffeinated(selected));
            // The engineering profile fold and the science affinities fold below both read and
            // write navigation.AffinitiesOpen, so for a selected engineer who also has a scientist
            // profile they open and close together.
            if (selected.IsEngineer)
            {
                navigation.AffinitiesOpen = Fold(navigation.AffinitiesOpen,
                    Localizer.Format("#Koffee_Engineering_Profile"));
                if (navigation.AffinitiesOpen)
                    foreach (string line in EngineeringDisplay.Profile(selected.Name))
                        Text(line);
            }
            KoffeeScientistStatus scientist = selected.Scientist;
            if (scientist == null) return;
            Text(Localizer.Format("#Koffee_Research_ScientistLevel", scientist.Name,
                scientist.Level.ToString(CultureInfo.InvariantCulture)), true);
            Text(KoffeeResearchDisplay.RosterStatus(scientist));
            Text(KoffeeResearchDisplay.Specialties(scientist.Profile));
            navigation.AffinitiesOpen = Fold(navigation.AffinitiesOpen,
                Localizer.Format("#Koffee_Flight_Affinities"));
            // Lists every science category with the profile's score out of 10; nothing is listed
            // without a profile.
            if (navigation.AffinitiesOpen && scientist.Profile != null)
                foreach (ScienceCategory category in ScienceCategories.All)
                    Text(KoffeeResearchDisplay.Category(category) + ": " +
                        scientist.Profile.Score(category)
                            .ToString(CultureInfo.InvariantCulture) + " / 10");
        }

        /// <summary>
        /// Kaffeinated crew get the state followed by the remaining time from TimeKey; everyone
        /// else gets the plain "not Kaffeinated" text.
        /// </summary>
        static string Kaffeinated(KoffeeCrewStatus crew) =>
            crew.IsKaffeinated
                ? Localizer.Format("#Koffee_UI_Kaffeinated") + " — " +
                  Localizer.Format(LabDisplay.TimeKey(crew.RemainingSeconds,
                      out string time, out string unit), time, unit)
                : Localizer.Format("#Koffee_UI_NotKaffeinated");

        /// <summary>
        /// Draws a collapsible header as a button-styled toggle after 6 units of spacing, and
        /// returns the new state for the caller to store.
        /// </summary>
        bool Fold(bool open, string title)
        {
            GUILayout.Space(6);
            return GUILayout.Toggle(open, (open ? "▼ " : "▶ ") + title, button);
        }

        /// <summary>
        /// Bold headings use the heading style; all other text uses the word-wrapped label style.
        /// </summary>
        void Text(string value, bool strong = false) =>
            GUILayout.Label(value, strong ? heading : label);

        /// <summary>
        /// Negative durations are clamped to zero before formatting.
        /// </summary>
        static string Duration(double seconds) =>
            KerbalWorkState.FormatDuration(Math.Max(0, seconds));

        /// <summary>
        /// Rebuilds the styles only when GUI.skin has changed since the last build, so per-frame
        /// calls are cheap: labels wrap, headings are bold copies of labels, and buttons wrap with
        /// left-aligned text.
        /// </summary>
        void EnsureStyles()
        {
            if (styledSkin == GUI.skin) return;
            styledSkin = GUI.skin;
            label   = new GUIStyle(GUI.skin.label) { wordWrap = true };
            heading = new GUIStyle(label) { fontStyle = FontStyle.Bold };
            button  = new GUIStyle(GUI.skin.button) { wordWrap = true,
                alignment = TextAnchor.MiddleLeft };
        }
    }
}
