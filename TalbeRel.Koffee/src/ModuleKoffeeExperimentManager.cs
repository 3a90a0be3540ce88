/*
 * Runs one experiment-manager part. It saves and loads its enable flag and assigned engineer,
 * offers the vessel's eligible engineers in the part action window, and shows status, Kaffeinated
 * time, Koffee cups, engineering effect and an LED. Update, which Unity calls each frame and
 * OnStart and Changed call directly, rebuilds every display field. It lights the LED only when
 * ExperimentManagerService selects this manager and an experiment is running. Enable and
 * assignment changes go through SetManagerEnabled or Changed, which clear the manager signature,
 * set a new validity time and rebase each experiment checkpoint to it.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using KSP.Localization;

namespace TalbeRel.Koffee
{
    public sealed class ModuleKoffeeExperimentManager : PartModule
    {
        [KSPField] public string ledTransform = "LED_CPU";
        /// <summary>
        /// Renderers under ledTransform whose shared material has both _Color and _EmissiveColor;
        /// ledOnColors holds each one's lit _Color at the same index.
        /// </summary>
        private Renderer[] ledRenderers = Array.Empty<Renderer>();
        private Color[] ledOnColors = Array.Empty<Color>();
        [KSPField(isPersistant = true)] public bool managerEnabled = true;
        [KSPField(isPersistant = true)] public bool energySupportRestore;
        [KSPField(isPersistant = true)] public string assignedEngineer = "";
        /// <summary>
        /// Universal time from which the current manager setup counts as valid; SetManagerEnabled
        /// and Changed set it to the current time.
        /// </summary>
        [KSPField(isPersistant = true)] public double validSinceUT;
        /// <summary>
        /// Cleared whenever the enable flag or the assignment changes.
        /// </summary>
        [KSPField(isPersistant = true)] public string topologySignature = "";
        [KSPField(isPersistant = true)] public uint activeManagerId;
        /// <summary>
        /// Engineer picked in the selector; it becomes assignedEngineer only through
        /// AssignEngineer.
        /// </summary>
        [KSPField(guiActive = true, guiName = " ",
            groupName = "EngineerAssignment", groupDisplayName = "#Koffee_Manager_SelectEngineer",
            groupStartCollapsed = false)]
        [UI_ChooseOption(scene = UI_Scene.Flight, affectSymCounterparts = UI_Scene.None)]
        public string engineerCandidate = "";
        [KSPField(guiActive = true, guiName = " ")] public string managerSpacer = " ";
        [KSPField(guiActive = true, guiName = "#Koffee_Manager_Status")] public string managerStatus = "";
        [KSPField(guiActive = true, guiName = "#Koffee_Manager_Engineer")] public string engineerDisplay = "";
        [KSPField(guiActive = true, guiName = "#Koffee_Manager_Kaffeinated")] public string kaffeinated = "";
        [KSPField(guiActive = true, guiName = "#Koffee_Manager_Koffee")] public string cups = "";
        [KSPField(guiActive = true, guiName = "#Koffee_Engineering_Systems")] public string engineeringDisplay = "";
        [KSPField(guiActive = true, guiName = "#Koffee_Manager_Count")] public string experimentCount = "";
        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            // Each value is taken only when present and parseable, so a missing key keeps the
            // current value. validSinceUT is read with invariant culture to match OnSave.
            if (bool.TryParse(node.GetValue("managerEnabled"), out var enabled)) managerEnabled = enabled;
            if (bool.TryParse(node.GetValue("energySupportRestore"), out var restored))
                energySupportRestore = restored;
            if (node.HasValue("assignedEngineer")) assignedEngineer = node.GetValue("assignedEngineer");
            if (node.HasValue("topologySignature")) topologySignature = node.GetValue("topologySignature");
            if (double.TryParse(node.GetValue("validSinceUT"), NumberStyles.Float, CultureInfo.InvariantCulture, out var since))
                validSinceUT = since;
            if (uint.TryParse(node.GetValue("activeManagerId"), out var id)) activeManagerId = id;
        }
        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            node.SetValue("managerEnabled", managerEnabled.ToString(), true);
            node.SetValue("energySupportRestore", energySupportRestore.ToString(), true);
            node.SetValue("assignedEngineer", assignedEngineer, true);
            node.SetValue("topologySignature", topologySignature, true);
            // The "R" format writes a round-trippable double, so validSinceUT loads back
            // unchanged.
            node.SetValue("validSinceUT", validSinceUT.ToString("R", CultureInfo.InvariantCulture), true);
            node.SetValue("activeManagerId", activeManagerId.ToString(CultureInfo.InvariantCulture), true);
        }
        public override void OnStart(StartState startState)
        {
            base.OnStart(startState);
            InitializeLed();
            // New parts must not inherit copied state or status text.
            if (startState == StartState.Editor)
            {
                energySupportRestore = false;
                assignedEngineer = topologySignature = "";
                validSinceUT = 0d;
                activeManagerId = 0u;
            }
            // Fills the display fields and LED state once at start, using the values just loaded
            // or reset.
            Update();
        }
        private MaterialPropertyBlock ledProperties;
        private bool? ledLit;
        private void InitializeLed()
        {
            Transform root = string.IsNullOrEmpty(ledTransform)
                ? null : part.FindModelTransform(ledTransform);
            // Only renderers carrying both colour properties are kept, because SetLed writes both.
            ledRenderers = root == null ? Array.Empty<Renderer>()
                : root.GetComponentsInChildren<Renderer>(true)
                    .Where(r => r.sharedMaterial != null
                        && r.sharedMaterial.HasProperty("_Color")
                        && r.sharedMaterial.HasProperty("_EmissiveColor"))
                    .ToArray();
            ledOnColors = ledRenderers.Select(r => r.sharedMaterial.GetColor("_Color")).ToArray();
            // With no usable renderers the block stays null and SetLed does nothing.
            ledProperties = ledRenderers.Length == 0 ? null : new MaterialPropertyBlock();
            // Clearing the cached state makes the next SetLed(false) apply even if the LED was
            // last recorded as off.
            ledLit = null;
            SetLed(false);
        }
        private void SetLed(bool lit)
        {
            // Skips the renderer work when the LED already shows the requested state.
            if (ledLit == lit || ledProperties == null) return;
            for (int i = 0; i < ledRenderers.Length; i++)
            {
                var renderer = ledRenderers[i];
                if (renderer == null) continue;
                renderer.GetPropertyBlock(ledProperties);
                Color on = ledOnColors[i];
                // Off keeps 4% of each lit colour channel plus the alpha, so (1, 0.5, 0, 1) dims
                // to (0.04, 0.02, 0, 1), and sets emission to black.
                ledProperties.SetColor("_Color", lit ? on
                    : new Color(on.r * 0.04f, on.g * 0.04f, on.b * 0.04f, on.a));
                ledProperties.SetColor("_EmissiveColor", lit ? Color.white : Color.black);
                renderer.SetPropertyBlock(ledProperties);
            }
            ledLit = lit;
        }
        private static string Text(string key) { return Localizer.Format("#Koffee_Manager_" + key); }
        private ProtoCrewMember[] Engineers()
        {
            // Valid engineers in the crew, minus any assigned to another manager on the vessel.
            // This manager's own engineer stays listed. The list is sorted by name with ordinal
            // comparison.
            return vessel.GetVesselCrew().Where(ExperimentManagerService.ValidEngineer)
                .Where(c => !ExperimentManagerService.Managers(vessel).Any(m => m != this && m.assignedEngineer == c.name))
                .OrderBy(c => c.name, StringComparer.Ordinal).ToArray();
        }
        public void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || !vessel.loaded)
            {
                SetLed(false);
                return;
            }
            ProtoCrewMember[] engineers = Engineers();
            // Keeps the current candidate if still eligible; otherwise falls back to the assigned
            // engineer, then to the first eligible engineer, then to empty.
            if (!engineers.Any(c => c.name == engineerCandidate))
                engineerCandidate = engineers.FirstOrDefault(c => c.name == assignedEngineer)?.name
                    ?? engineers.FirstOrDefault()?.name ?? "";
            // With no eligible engineers the selector gets a single empty value labelled None.
            StationPersonnelSelector.Refresh(Fields["engineerCandidate"], engineers.Length == 0 ? new[] { "" }
                : engineers.Select(c => c.name).ToArray(), engineers.Length == 0 ? new[] { Text("None") }
                    : engineers.Select(c => c.name).ToArray(), true);
            engineerDisplay = string.IsNullOrEmpty(assignedEngineer)
                ? Text("None") : assignedEngineer;
            var active = vessel.GetVesselCrew().FirstOrDefault(c => c.name == assignedEngineer);
            kaffeinated = KerbalWorkState.FormatDuration(active == null
                ? 0d : KerbalWorkState.GetKaffeinatedRemaining(active));
            cups = KoffeeSources.Available(part).ToString(CultureInfo.InvariantCulture);
            engineeringDisplay = EngineeringDisplay.Effect(vessel,
                ExperimentManagerService.ValidEngineer(active) ? assignedEngineer : "",
                EngineeringAffinity.Systems);
            StationExperimentPauseReason reason;
            var selected = ExperimentManagerService.Select(vessel, Planetarium.GetUniversalTime(), false, out reason, false);
            var experiments = StationExperimentRuntime.Capture(vessel, null, false);
            experimentCount = experiments.Count.ToString(CultureInfo.InvariantCulture);
            // When two managers hold the same engineer, the one with the lower persistentId keeps
            // it and this one reports Conflict.
            bool conflict = !string.IsNullOrEmpty(assignedEngineer) && ExperimentManagerService.Managers(vessel)
                .Any(m => m.part.persistentId < part.persistentId && m.assignedEngineer == assignedEngineer);
            bool running = experiments.Any(e => e.State?.Status == ExperimentContainerStatus.Running
                && !e.WorkComplete && e.PauseReason == StationExperimentPauseReason.None);
            SetLed(managerEnabled && !conflict && ExperimentManagerService.ValidEngineer(active)
                && selected != null && selected.Id == part.persistentId && running);
            // Checks run in order: off, conflict, no engineer, invalid engineer, and no selected
            // manager, which shows the selection's pause reason. Then come another manager
            // selected (Reserve), Online, no electricity, and Standby.
            managerStatus = !managerEnabled ? Localizer.Format("#Koffee_Health_ManagerOff")
                : conflict ? Text("Conflict") : string.IsNullOrEmpty(assignedEngineer) ? Localizer.Format("#Koffee_Station_Pause_NoEngineerAssigned")
                : !ExperimentManagerService.ValidEngineer(active) ? Localizer.Format("#Koffee_Station_Pause_EngineerAbsentOrInvalid")
                : selected == null ? Localizer.Format("#Koffee_Station_Pause_" + reason)
                : selected.Id != part.persistentId ? Text("Reserve")
                : running ? Text("Online") : experiments.Any(e => e.PauseReason == StationExperimentPauseReason.NoElectricity)
                    ? Localizer.Format("#Koffee_Station_Pause_NoElectricity") : Text("Standby");
            SetEvent("AssignEngineer", engineers.Length != 0);
            SetEvent("ReleaseEngineer", !string.IsNullOrEmpty(assignedEngineer));
        }
        private void SetEvent(string name, bool enabled)
        {
            if (Events[name] != null) Events[name].active = enabled;
        }
        [KSPEvent(guiActive = true, guiActiveEditor = true,
            guiName = "#Koffee_Health_ManagerToggle")]
        public void ToggleManager() { SetManagerEnabled(!managerEnabled); }
        internal void SetManagerEnabled(bool enabled, bool coordinated = false)
        {
            // A request matching the current state does nothing. Enabling is refused while
            // DeadlyScenario is active, but disabling always goes through.
            if (enabled == managerEnabled || enabled && DeadlyScenario.Active(vessel)) return;
            // Preserve elapsed work under the previous control state.
            if (!coordinated && vessel?.loaded == true && HighLogic.LoadedSceneIsFlight)
                StationExperimentRuntime.Tick(vessel, Planetarium.GetUniversalTime(), null, false);
            // A coordinated call, or one made outside a loaded flight vessel, only updates the
            // stored state. It skips the first tick, Changed and the second tick.
            managerEnabled = enabled;
            topologySignature = "";
            validSinceUT = Planetarium.GetUniversalTime();
            if (!enabled) SetLed(false);
            if (coordinated || vessel?.loaded != true || !HighLogic.LoadedSceneIsFlight) return;
            // Changed rebases the checkpoints to the new validSinceUT before the second tick runs.
            Changed();
            StationExperimentRuntime.Tick(vessel, Planetarium.GetUniversalTime(), null, false);
        }
        private void Changed()
        {
            topologySignature = "";
            validSinceUT = Planetarium.GetUniversalTime();
            // The startup interval belongs to the new manager signature.
            foreach (var experiment in vessel.parts.SelectMany(p => p.Modules.OfType<ModuleKoffeeExperiment>()))
                if (StationExperimentCatalogLoader.Current.TryGet(experiment.experimentID, out var definition))
                    experiment.RebaseCheckpoint(validSinceUT, StationExperimentRuntime.CurrentBody(vessel),
                        StationExperimentRuntime.CurrentSituation(vessel));
            // Refreshes status, selector and LED for the new setup.
            Update();
        }
        [KSPEvent(guiActive = true, guiName = "#Koffee_PAW_Assign",
            groupName = "EngineerAssignment", groupDisplayName = "#Koffee_Manager_SelectEngineer",
            groupStartCollapsed = false)]
        public void AssignEngineer()
        {
            var engineers = Engineers();
            // Assigns only a candidate that differs from the current engineer and is still
            // eligible; otherwise nothing changes and no rebase happens.
            if (assignedEngineer != engineerCandidate && engineers.Any(c => c.name == engineerCandidate)) { assignedEngineer = engineerCandidate; Changed(); }
        }
        [KSPEvent(guiActive = true, guiName = "#Koffee_Manager_ReleaseEngineer",
            groupName = "EngineerAssignment", groupDisplayName = "#Koffee_Manager_SelectEngineer",
            groupStartCollapsed = false)]
        public void ReleaseEngineer() { assignedEngineer = ""; Changed(); }
    }
}
