/*
 * Part modules for a comfort service and for the habitat settings read by other code. The service
 * module persists its enabled flag, its remaining life and a maintenance node, keeping unreadable
 * maintenance nodes verbatim so they survive a save. In flight on a loaded vessel, `Update`
 * refreshes indicators every frame and, at most twice a second of real time, recomputes overload,
 * autonomy text, status text and event visibility. The EVA maintenance events first tick
 * `StationExperimentRuntime`, then change the maintenance state, and finally call
 * `KomfortRuntime.Invalidate` followed by `Observe` so the vessel picks up the change.
 */
using System;
using System.Globalization;
using System.Linq;
using KSP.Localization;
using UnityEngine;

namespace TalbeRel.Koffee
{
    public sealed class ModuleKomfortService : PartModule
    {
        [KSPField] public string service = "Climate";
        /// <summary>
        /// The service must be one of the five listed names, the capacity must be positive and
        /// finite, and the lifetime and electric use must be finite and non-negative.
        /// </summary>
        internal bool Valid => (service == "Climate" || service == "Air" || service == "Leisure" || service == "Hygiene" || service == "Emergency")
            && ExperimentContainerState.Finite(capacity) && capacity > 0d
            && ExperimentContainerState.Finite(lifetimeSeconds) && lifetimeSeconds >= 0d
            && ExperimentContainerState.Finite(electricChargePerSecond) && electricChargePerSecond >= 0d;
        [KSPField] public string indicatorTransforms = "";
        [KSPField] public string inactiveIndicatorTransforms = "";
        [KSPField] public string overloadIndicatorTransforms = "";
        [KSPField] public double capacity = 1d;
        [KSPField] public double electricChargePerSecond = 0.02d;
        [KSPField] public double heatKilowattsPerKerbal = 5d;
        [KSPField(isPersistant = true)] public bool serviceEnabled = true;
        [KSPField(isPersistant = true)] public double lifeRemainingSeconds = -1d;
        [KSPField(isPersistant = true)] public bool energySupportRestore = false;
        [KSPField] public double lifetimeSeconds;
        [KSPField] public int maintenanceKits = 1;
        [KSPField(isPersistant = true)] public double maintenanceBaseHours;
        /// <summary>
        /// Falls back to the global setting when the persisted value is missing, zero, negative or
        /// non-finite.
        /// </summary>
        internal double MaintenanceBaseHours => EngineeringMath.Finite(maintenanceBaseHours) && maintenanceBaseHours > 0d ? maintenanceBaseHours : EngineeringSettingsLoader.Current.MaintenanceHours;
        [KSPField(guiActive = true, guiActiveUnfocused = true, unfocusedRange = 6f, guiName = "#Koffee_Maintenance_Autonomy")]
        public string autonomyDisplay = ""; [KSPField(guiActive = true, guiActiveUnfocused = true, unfocusedRange = 6f, guiName = "#Koffee_Maintenance_Status")]
        public string maintenanceDisplay = ""; internal KomfortMaintenanceState Maintenance;
        /// <summary>
        /// Only services without a fixed lifetime can be maintained, and only Climate, Air and
        /// Hygiene.
        /// </summary>
        internal bool Maintainable => lifetimeSeconds <= 0d && (service == "Climate" || service == "Air" || service == "Hygiene");
        /// <summary>
        /// A null `Maintenance` makes the lifted `&lt;=` comparison false, so a maintainable
        /// service with no state does not count as exhausted.
        /// </summary>
        private bool AutonomyExhausted => lifetimeSeconds > 0d ? KomfortServiceLife.RemainingFor(this) <= 0d : Maintainable && Maintenance?.RemainingHours <= 0d;
        /// <summary>
        /// True when maintenance nodes were loaded but none could be parsed into a state, including
        /// the case of more than one node.
        /// </summary>
        internal bool MaintenanceInvalid => Maintenance == null && originalMaintenance.Length > 0;
        /// <summary>
        /// Copies of the loaded nodes, written back unchanged on save whenever no parsed state
        /// exists.
        /// </summary>
        private ConfigNode[] originalMaintenance = Array.Empty<ConfigNode>();
        /// <summary>
        /// A null `displayedServiceEnabled` forces the toggle label to be written on the first
        /// `Update`. An empty `actionError` means no error is shown.
        /// </summary>
        private float nextDisplayUpdate; private bool? displayedServiceEnabled; private string actionError = "";
        private bool overCapacity;
        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            if (node.HasValue("lifeRemainingSeconds"))
                lifeRemainingSeconds = double.TryParse(node.GetValue("lifeRemainingSeconds"), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0d;
            if (bool.TryParse(node.GetValue("serviceEnabled"), out bool enabled)) serviceEnabled = enabled;
            if (bool.TryParse(node.GetValue("energySupportRestore"), out bool restore)) energySupportRestore = restore;
            ConfigNode[] maintenance = node.GetNodes("KOFFEE_MAINTENANCE");
            if (maintenance.Length == 0) return;
            originalMaintenance = maintenance.Select(n => n.CreateCopy()).ToArray();
            // State is kept only when exactly one node is present and it reads successfully;
            // otherwise it is null and the service counts as invalid.
            Maintenance = maintenance.Length == 1 && KomfortMaintenanceState.TryRead(maintenance[0], out KomfortMaintenanceState state) ? state : null;
        }
        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            // Remaining life is written only for services with a fixed lifetime, using "R" so the
            // value reads back exactly.
            if (lifetimeSeconds > 0d) node.SetValue("lifeRemainingSeconds", lifeRemainingSeconds.ToString("R", CultureInfo.InvariantCulture), true);
            node.SetValue("serviceEnabled", serviceEnabled.ToString(), true);
            node.SetValue("energySupportRestore", energySupportRestore.ToString(), true);
            // Existing maintenance nodes are removed first so that a save never duplicates them.
            node.RemoveNodes("KOFFEE_MAINTENANCE");
            if (Maintenance != null) node.AddNode(Maintenance.Save());
            else foreach (ConfigNode copy in originalMaintenance) node.AddNode(copy.CreateCopy());
        }
        private KomfortServiceIndicators indicators;
        public override void OnStart(StartState startState)
        {
            base.OnStart(startState);
            indicators = new KomfortServiceIndicators(part, indicatorTransforms, overloadIndicatorTransforms, inactiveIndicatorTransforms);
            RefreshDisplay();
        }
        /// <summary>
        /// Clearing the throttle makes this `Update` run the full refresh immediately.
        /// </summary>
        private void RefreshDisplay() { nextDisplayUpdate = 0f; Update(); }
        public void OnDestroy() => indicators?.Dispose();
        public void Update()
        {
            // Indicators refresh every frame outside the throttle; without force they repaint only
            // when their state has changed.
            indicators?.SetEnabled(serviceEnabled, overCapacity, false, AutonomyExhausted);
            BaseEvent toggle = Events["ToggleService"];
            // The label is rewritten only when the enabled state has changed since it was last
            // shown.
            if (toggle != null && displayedServiceEnabled != serviceEnabled)
            {
                toggle.guiName = Localizer.Format(serviceEnabled ? "#Koffee_Komfort_ServiceOff" : "#Koffee_Komfort_ServiceOn");
                displayedServiceEnabled = serviceEnabled;
            }
            // The toggle is hidden for Emergency services and while maintenance is in progress on
            // a maintainable service.
            if (toggle != null) toggle.active = service != "Emergency" && (!Maintainable || !(Maintenance?.InProgress ?? false));
            if (!HighLogic.LoadedSceneIsFlight || vessel?.loaded != true) return;
            if (Time.realtimeSinceStartup < nextDisplayUpdate) return;
            nextDisplayUpdate = Time.realtimeSinceStartup + .5f;
            // Overload is checked only when overload transforms are configured and the service is
            // on; otherwise it is false.
            overCapacity = serviceEnabled && !string.IsNullOrEmpty(overloadIndicatorTransforms) && KomfortRuntime.ServiceOverCapacity(vessel, service);
            indicators?.SetEnabled(serviceEnabled, overCapacity, true, AutonomyExhausted);
            foreach (string name in new[] { "autonomyDisplay", "maintenanceDisplay" })
                if (Fields[name] != null)
                    Fields[name].guiActive = Fields[name].guiActiveUnfocused = Maintainable || name == "autonomyDisplay" && lifetimeSeconds > 0;
            // Lifetime services convert seconds to hours, so 7200 s shows as 2. Other services
            // show the maintenance hours, or the base hours when there is no state.
            double remaining = lifetimeSeconds > 0d ? KomfortServiceLife.RemainingFor(this) / 3600d : Maintenance?.RemainingHours ?? MaintenanceBaseHours;
            double granted = lifetimeSeconds > 0d ? lifetimeSeconds / 3600d : Maintenance?.GrantedHours ?? MaintenanceBaseHours;
            autonomyDisplay = MaintenanceInvalid ? Localizer.Format("#Koffee_Crew_NoData") : Localizer.Format("#Koffee_Maintenance_Hours", remaining.ToString("0.##", CultureInfo.CurrentCulture), granted.ToString("0.##", CultureInfo.CurrentCulture));
            if (!Maintainable)
            {
                foreach (string name in new[] { "StartMaintenance", "PauseMaintenance", "CancelMaintenance" }) if (Events[name] != null) Events[name].active = false;
                return;
            }
            // Without a repair in progress, the status is Degraded, Operational or Off. During a
            // repair it is Paused, then EvaNoEngineer, then Disabled, then Working, in that
            // priority.
            maintenanceDisplay = Localizer.Format("#Koffee_Maintenance_" + (MaintenanceInvalid ? "Invalid" : Maintenance?.InProgress != true ? Maintenance?.RemainingHours <= 0d ? "Degraded" : serviceEnabled ? "Operational" : "Off" : Maintenance.Paused ? "Paused" : MaintenanceEva.Nearby(part, Maintenance.Engineer) == null ? "EvaNoEngineer" : !KomfortRuntime.OptionsAt(Planetarium.GetUniversalTime()).Enabled ? "Disabled" : "Working"));
            // Progress is a fraction, so 0.425 shows as 42.5 %.
            if (Maintenance?.InProgress ?? false) maintenanceDisplay += " — " + Maintenance.Engineer + " — " + (100d * Maintenance.Progress).ToString("0.#", CultureInfo.CurrentCulture) + " %";
            else maintenanceDisplay += " — " + Localizer.Format("#Koffee_EvaMaintenance_Requirement", "1", EngineeringSettingsLoader.Current.MaintenanceSeconds.ToString("0.#", CultureInfo.CurrentCulture));
            if (Events["StartMaintenance"] != null) Events["StartMaintenance"].active = !MaintenanceInvalid && Maintenance != null;
            if (Events["PauseMaintenance"] != null) Events["PauseMaintenance"].active = Maintenance?.InProgress == true;
            if (Events["CancelMaintenance"] != null) Events["CancelMaintenance"].active = Maintenance?.InProgress == true;
            // An error stays shown until the next `StartMaintenance` call clears it.
            if (actionError != "") maintenanceDisplay += " — " + Localizer.Format("#Koffee_Maintenance_" + actionError);
        }
        [KSPEvent(guiActive = false, guiActiveUnfocused = true, externalToEVAOnly = true, unfocusedRange = 6f, guiName = "#Koffee_EvaMaintenance_Start")]
        public void StartMaintenance()
        {
            if (!Maintainable || !HighLogic.LoadedSceneIsFlight || vessel?.loaded != true) return;
            actionError = ""; ProtoCrewMember engineer = MaintenanceEva.Nearby(part); if (engineer == null) { actionError = "EvaNoEngineer"; RefreshDisplay(); return; }
            if (!EngineeringSettingsLoader.Current.Enabled || !KomfortRuntime.OptionsAt(Planetarium.GetUniversalTime()).Enabled) { actionError = "Disabled"; RefreshDisplay(); return; }
            if (MaintenanceInvalid) { actionError = "Invalid"; RefreshDisplay(); return; }
            // The tick runs before any check so that the state is current. `wasInProgress` detects
            // a repair that this tick finished, in which case nothing new starts.
            double now = Planetarium.GetUniversalTime(); bool wasInProgress = Maintenance?.InProgress == true; StationExperimentRuntime.Tick(vessel, now);
            if (Maintenance == null || wasInProgress && !Maintenance.InProgress) { RefreshDisplay(); return; }
            if (EngineerBusy(engineer.name)) { MaintenanceEva.ShowError("#Koffee_EvaMaintenance_Busy"); return; }
            // A kit is charged only when a new repair starts. Starting again while a repair is
            // already in progress skips the kit and re-prepares the repair.
            if (!Maintenance.InProgress)
            {
                ModuleInventoryPart inventory = FlightGlobals.ActiveVessel?.evaController?.part.FindModuleImplementing<ModuleInventoryPart>();
                if (inventory == null || MaintenanceEva.KitCount(inventory) < 1) { MaintenanceEva.ShowError("#Koffee_EvaMaintenance_NeedsKits"); return; }
                int before = MaintenanceEva.KitCount(inventory);
                try { inventory.RemoveNPartsFromInventory("evaRepairKit", 1, false); }
                catch (Exception ex) { Debug.LogError("[Koffee] EVA maintenance kit removal: " + ex); }
                // Kit removal is confirmed by the count dropping by exactly one. Any other result,
                // including a logged exception, aborts silently.
                if (before - MaintenanceEva.KitCount(inventory) != 1) return;
                Maintenance.KitsPaid = true; Maintenance.ProgressSeconds = 0d;
            }
            bool caffeinated = KerbalWorkState.IsKaffeinatedAt(engineer, now);
            if (!caffeinated)
            {
                // When the engineer is not already caffeinated, a cup from the nearest maintenance
                // source is tried. It counts only when an attempt is returned and committed.
                using (KaffeinationAttempt attempt = KerbalWorkState.TryBeginKaffeination(engineer, part, now, false, KoffeeSources.NearestMaintenanceCup(part, FlightGlobals.ActiveVessel.evaController.part.transform.position))) { if (attempt != null) { attempt.Commit(); caffeinated = true; } }
            }
            KomfortMaintenance.PrepareRepair(Maintenance, engineer.name, caffeinated, KomfortRuntime.QuotedFactor(vessel, now), MaintenanceBaseHours);
            // The service is switched off for the whole repair.
            Maintenance.Engineer = engineer.name; Maintenance.InProgress = true; Maintenance.Paused = false; serviceEnabled = false;
            KomfortRuntime.Invalidate(vessel); KomfortRuntime.Observe(vessel, now); RefreshDisplay();
        }
        [KSPEvent(guiActive = false, guiActiveUnfocused = true, externalToEVAOnly = true, unfocusedRange = 6f, guiName = "#Koffee_Maintenance_Pause")]
        public void PauseMaintenance()
        {
            if (!Maintainable || Maintenance?.InProgress != true || vessel?.loaded != true || MaintenanceEva.Nearby(part) == null) return;
            StationExperimentRuntime.Tick(vessel, Planetarium.GetUniversalTime());
            if (!Maintenance.InProgress) { RefreshDisplay(); return; }
            // Pausing is always allowed, but resuming is refused while the engineer is actively
            // working on another unit.
            if (Maintenance.Paused && EngineerBusy(Maintenance.Engineer)) { MaintenanceEva.ShowError("#Koffee_EvaMaintenance_Busy"); return; }
            Maintenance.Paused = !Maintenance.Paused; KomfortRuntime.Invalidate(vessel); KomfortRuntime.Observe(vessel, Planetarium.GetUniversalTime()); RefreshDisplay();
        }
        [KSPEvent(guiActive = false, guiActiveUnfocused = true, externalToEVAOnly = true, unfocusedRange = 6f, guiName = "#Koffee_Maintenance_Cancel")]
        public void CancelMaintenance()
        {
            if (!Maintainable || Maintenance?.InProgress != true || vessel?.loaded != true || MaintenanceEva.Nearby(part) == null) return;
            double now = Planetarium.GetUniversalTime(); StationExperimentRuntime.Tick(vessel, now);
            if (!Maintenance.InProgress) return;
            // Cancelling clears every repair field. The kit is not returned.
            Maintenance.InProgress = Maintenance.Paused = Maintenance.KitsPaid = false; Maintenance.ProgressSeconds = Maintenance.RepairSeconds = Maintenance.RepairStartHours = Maintenance.RepairTargetHours = 0d;
            // The service comes back on only when hours remain.
            serviceEnabled = Maintenance.RemainingHours > 0d; KomfortRuntime.Invalidate(vessel); KomfortRuntime.Observe(vessel, now); RefreshDisplay();
        }
        /// <summary>
        /// Busy means another unit on this vessel has an unpaused repair in progress under the same
        /// engineer name.
        /// </summary>
        private bool EngineerBusy(string engineer) => KomfortMaintenance.Capture(vessel).Any(u => !ReferenceEquals(u.Definition, this) && (u.State?.InProgress ?? false) && !u.State.Paused && u.State.Engineer == engineer);
        [KSPAction("#Koffee_Komfort_Toggle")]
        public void Toggle(KSPActionParam action) { ToggleService(); }
        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "#Koffee_Komfort_Toggle")]
        public void ToggleService() { SetServiceEnabled(!serviceEnabled); }
        internal void SetServiceEnabled(bool enabled, bool coordinated = false)
        {
            if (service == "Emergency" || enabled == serviceEnabled) return;
            // Disabling is always allowed. Enabling is blocked during maintenance or while
            // `DeadlyScenario` is active.
            if (enabled && (Maintainable && Maintenance?.InProgress == true || DeadlyScenario.Active(vessel))) return;
            Vessel v = vessel;
            // Outside flight, or on an unloaded vessel, only the flag changes, with no tick or
            // observe.
            if (!HighLogic.LoadedSceneIsFlight || v?.loaded != true) v = null;
            // Coordinated callers skip the tick, the runtime refresh and the display refresh here.
            if (!coordinated && v != null) StationExperimentRuntime.Tick(v, Planetarium.GetUniversalTime());
            serviceEnabled = enabled;
            if (!coordinated && v != null) { KomfortRuntime.Invalidate(v); KomfortRuntime.Observe(v, Planetarium.GetUniversalTime()); }
            if (!coordinated) RefreshDisplay();
        }
    }
    /// <summary>
    /// Holds configuration fields only and has no logic of its own.
    /// </summary>
    public sealed class ModuleKomfortHabitat : PartModule
    {
        [KSPField] public bool laboratory = false;
        [KSPField] public int deployedCapacity = 0;
        [KSPField] public int retractedCapacity = 0;
        [KSPField] public bool eligible = true;
        [KSPField] public string deploymentModule = "";
    }
}
