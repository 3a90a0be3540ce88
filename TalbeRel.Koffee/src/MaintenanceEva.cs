/*
 * Moves repair kits into an engineer's own inventory and sends that kerbal out on EVA, draws a
 * floating progress panel above an EVA kerbal for maintenance jobs assigned to them, and adds an
 * emergency support module and a cabin light module. TryDepart lets only the top-scoring engineer
 * leave. It copies every inventory before changing it, moves kits one at a time with checks after
 * each move, and restores all copies unless the EVA completes. The progress drawer keeps static
 * state and rescans loaded vessels at most every 0.1 s. The emergency module checks its part's
 * generator or reactor setup and refreshes nuclear readouts every half second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using KSP.Localization;

namespace TalbeRel.Koffee
{
    internal static class MaintenanceEva
    {
        internal const string Kit = "evaRepairKit";
        /// <summary>
        /// Largest allowed distance, in world units, between the EVA kerbal's part and the target
        /// part in Nearby.
        /// </summary>
        internal const float Range = 6f;
        /// <summary>
        /// Blocks a second TryDepart while one is moving kits; set only after the read-only checks
        /// pass and always cleared in the outer finally.
        /// </summary>
        private static bool departing;
        /// <summary>
        /// Negative totals from the inventory are reported as zero.
        /// </summary>
        internal static int KitCount(ModuleInventoryPart inventory) =>
            Math.Max(0, inventory.TotalAmountOfPartStored(Kit));
        /// <summary>
        /// Returns "" for a null, unloaded or EVA vessel, or when no active valid engineer has a
        /// profile. Otherwise it picks the highest maintenance score and breaks ties by ordinal
        /// name, so of two crew scoring 5 named "Bill" and "Bob", "Bill" wins. TryDepart only lets
        /// this kerbal go.
        /// </summary>
        internal static string BestEngineer(Vessel vessel) => vessel == null || !vessel.loaded || vessel.isEVA ? "" :
            vessel.GetVesselCrew().Where(c => ExperimentManagerService.ValidEngineer(c)
                && !c.inactive && KerbalSpecialtyScenario.TryGetEngineerProfile(c.name, out _))
                .OrderByDescending(c => { KerbalSpecialtyScenario.TryGetEngineerProfile(c.name, out var p); return p.Score(EngineeringAffinity.Maintenance); })
                .ThenBy(c => c.name, StringComparer.Ordinal).Select(c => c.name).FirstOrDefault() ?? "";
        /// <summary>
        /// Returns null unless the game is in flight, the part is alive and loaded, and the active
        /// vessel is an unpacked EVA kerbal within Range of the part. A null requiredName accepts
        /// any active valid engineer on the EVA vessel.
        /// </summary>
        internal static ProtoCrewMember Nearby(Part part, string requiredName = null)
        {
            var active = FlightGlobals.ActiveVessel;
            return !HighLogic.LoadedSceneIsFlight || part == null || part.State == PartStates.DEAD || part.vessel?.loaded != true ||
                active?.loaded != true || !active.isEVA || active.packed || part.vessel.packed || active.evaController == null ||
                Vector3.Distance(active.evaController.part.transform.position, part.transform.position) > Range ? null :
                active.GetVesselCrew().FirstOrDefault(c => ExperimentManagerService.ValidEngineer(c)
                    && !c.inactive && (requiredName == null || c.name == requiredName));
        }
        /// <summary>
        /// The key is localized as the message; the single close button does nothing besides
        /// dismissing the dialog.
        /// </summary>
        internal static void ShowError(string key) => PopupDialog.SpawnPopupDialog(
            new Vector2(.5f,.5f), new Vector2(.5f,.5f), new MultiOptionDialog("KoffeeMaintenanceEva",
            Localizer.Format(key), Localizer.Format("#Koffee_EvaMaintenance_Title"), HighLogic.UISkin,
            new DialogGUIButton(Localizer.Format("#Koffee_EvaMaintenance_Close"), () => { })), false, HighLogic.UISkin, true, "");
        internal static void Depart(Vessel vessel, string name) { if (!TryDepart(vessel, name, out var error)) ShowError(error); }
        internal static bool TryDepart(Vessel vessel, string name, out string error)
        {
            // Default error for every failing path except the two that set NeedsKits; the catch
            // path also leaves this key.
            error = "#Koffee_EvaMaintenance_CannotExit";
            if (departing || !HighLogic.LoadedSceneIsFlight || vessel == null || vessel != FlightGlobals.ActiveVessel ||
                !vessel.loaded || vessel.packed || vessel.isEVA || name != BestEngineer(vessel)) return false;
            // The named kerbal must sit in exactly one live part; zero or several matches fail on
            // the next line.
            var matches = vessel.parts.Where(p => p != null && p.State != PartStates.DEAD && p.protoModuleCrew.Any(c => c.name == name)).ToArray();
            if (matches.Length != 1 || FlightEVA.fetch == null) return false;
            var part = matches[0];
            var crew = part.protoModuleCrew.Single(c => c.name == name);
            // EVA must be allowed at the current Astronaut Complex level, and the part needs an
            // airlock to spawn from.
            if (!GameVariables.Instance.EVAIsPossible(GameVariables.Instance.UnlockedEVA(
                ScenarioUpgradeableFacilities.GetFacilityLevel(SpaceCenterFacility.AstronautComplex)), vessel) || part.airlock == null) return false;
            departing = true;
            // Maps each inventory to a deep copy of its stored parts, taken before that inventory
            // is first changed, so the finally block can roll it back.
            var snapshot = new Dictionary<ModuleInventoryPart, StoredPart[]>();
            ModuleInventoryPart personal = null;
            var complete = false;
            try
            {
                personal = crew.KerbalInventoryModule;
                if (personal == null) { error = "#Koffee_EvaMaintenance_NeedsKits"; return false; }
                var info = PartLoader.getPartInfoByName(Kit);
                var prefab = info?.partPrefab?.FindModuleImplementing<ModuleCargoPart>();
                // Without a kit prefab that has a cargo module with positive packed volume,
                // nothing is moved and the default error is returned.
                if (info == null || prefab == null || prefab.packedVolume <= 0f) return false;
                // Every other inventory module on live parts, ordered by flightID, so kits come
                // from the lowest-id part first.
                var sources = vessel.parts.Where(p => p.State != PartStates.DEAD).OrderBy(p => p.flightID)
                    .SelectMany(p => p.Modules.OfType<ModuleInventoryPart>()).Where(i => i != personal).ToArray();
                snapshot.Add(personal, Copy(personal));
                // Tops the kerbal up to four kits, one per pass. Starting with 1 kit while sources
                // hold 5, three passes run. It stops early when there is no slot, a volume or mass
                // limit would be passed, or no source has a kit.
                while (KitCount(personal) < 4)
                {
                    // Prefers a kit stack that is not full, then the first empty slot, else -1.
                    var slot = Enumerable.Range(0, personal.InventorySlots).Where(i => personal.storedParts.TryGetValue(i, out var s) &&
                        s.partName == Kit && s.quantity < s.stackCapacity).DefaultIfEmpty(-1).First();
                    if (slot < 0) slot = personal.FirstEmptySlot();
                    // Adds one whole kit's volume and mass to what is stored and compares against
                    // the limits with a small tolerance, whether the kit stacks or takes a new
                    // slot.
                    if (slot < 0 || (personal.HasPackedVolumeLimit && OccupiedVolume(personal) + prefab.packedVolume > personal.packedVolumeLimit + 1e-5) ||
                        (personal.HasMassLimit && OccupiedMass(personal) + personal.GetPartMass(info.partPrefab) > personal.massLimit + 1e-6)) break;
                    var source = sources.FirstOrDefault(i => KitCount(i) > 0);
                    if (source == null) break;
                    if (!snapshot.ContainsKey(source)) snapshot.Add(source, Copy(source));
                    // The first kit stack in the source supplies the part snapshot and variant
                    // used at the destination.
                    var kit = source.storedParts.Values.First(s => s.partName == Kit && s.quantity > 0);
                    var model = kit.snapshot;
                    var variant = kit.variantName;
                    var beforePersonal = KitCount(personal);
                    var beforeSource = KitCount(source);
                    const int requested = 1;
                    // The source count must drop by exactly one; any other result throws, which
                    // sends control to the catch and then rollback.
                    if (!source.RemoveNPartsFromInventory(Kit, requested, false) || KitCount(source) != beforeSource - requested)
                        throw new InvalidOperationException("Repair kit source did not debit exactly one kit.");
                    // An empty slot gets a new cargo part built from the source's snapshot; an
                    // occupied slot has its stack raised by one.
                    var stored = personal.IsSlotEmpty(slot) ? personal.StoreCargoPartAtSlot(model, slot) :
                        personal.UpdateStackAmountAtSlot(slot, personal.GetStackAmountAtSlot(slot) + requested, variant);
                    if (!stored || KitCount(personal) != beforePersonal + requested)
                        throw new InvalidOperationException("Repair kit destination did not receive exactly one kit.");
                }
                // With no kit at all the kerbal may not leave; complete stays false, so the
                // finally block restores every inventory.
                if (KitCount(personal) < 1) { error = "#Koffee_EvaMaintenance_NeedsKits"; return false; }
                // Saved to the crew record before spawning so the EVA kerbal carries the kits.
                crew.SaveInventory(personal);
                // Also counts as complete when spawnEVA returns null but the kerbal is no longer
                // in the part, so inventories are not rolled back for a kerbal who already left.
                complete = FlightEVA.fetch.spawnEVA(crew, part, part.airlock, true) != null || !part.protoModuleCrew.Contains(crew);
                return complete;
            }
            catch (Exception exception) { complete = !part.protoModuleCrew.Contains(crew);
                Debug.LogError("[Koffee] Maintenance EVA preparation failed: " + exception); return complete; }
            finally
            {
                // Nested so departing is cleared even if restoring throws.
                try
                {
                    if (!complete)
                    {
                        foreach (var item in snapshot)
                        {
                            // Each inventory is emptied and refilled with fresh clones keyed by
                            // their saved slot index, so the snapshot objects themselves are never
                            // stored back.
                            item.Key.storedParts.Clear();
                            foreach (var stack in item.Value) item.Key.storedParts.Add(stack.slotIndex, Clone(stack));
                            // Raised so anything listening for inventory changes sees the restored
                            // contents.
                            GameEvents.onModuleInventoryChanged.Fire(item.Key);
                        }
                        // Keeps the crew record's saved inventory in step with the restored slots.
                        if (personal != null) crew.SaveInventory(personal);
                    }
                }
                finally { departing = false; }
            }
        }
        /// <summary>
        /// Packed volume times quantity for each stack; stacks without a snapshot prefab or cargo
        /// module add nothing.
        /// </summary>
        private static double OccupiedVolume(ModuleInventoryPart inventory) => inventory.storedParts.Values.Sum(s =>
            (double)(s.snapshot?.partPrefab?.FindModuleImplementing<ModuleCargoPart>()?.packedVolume ?? 0f) * s.quantity);
        /// <summary>
        /// Mass times quantity, using the inventory's own mass calculation for each stored prefab.
        /// </summary>
        private static double OccupiedMass(ModuleInventoryPart inventory) => inventory.storedParts.Values.Sum(s =>
            s.snapshot?.partPrefab == null ? 0d : (double)inventory.GetPartMass(s.snapshot.partPrefab) * s.quantity);
        /// <summary>
        /// Deep copy made by saving to a ConfigNode and loading into a new StoredPart with the same
        /// name and slot.
        /// </summary>
        private static StoredPart Clone(StoredPart item)
        {
            var node = new ConfigNode();
            item.Save(node);
            var copy = new StoredPart(item.partName, item.slotIndex);
            copy.Load(node);
            return copy;
        }
        private static StoredPart[] Copy(ModuleInventoryPart inventory) => inventory.storedParts.Values.Select(Clone).ToArray();
    }

    internal static class MaintenanceEvaProgress
    {
        /// <summary>
        /// Together with game and nextScan, decides when the cached services list is rebuilt.
        /// </summary>
        private static Vessel engineerVessel;
        private static Game game;
        private static readonly List<ModuleKomfortService> services = new List<ModuleKomfortService>();
        private static float nextScan;
        private static GUIStyle label;
        internal static void Draw()
        {
            var active = FlightGlobals.ActiveVessel;
            if (!HighLogic.LoadedSceneIsFlight || MapView.MapIsEnabled || active?.loaded != true ||
                !active.isEVA || active.packed || active.evaController == null || FlightCamera.fetch?.mainCamera == null) return;
            var crew = active.GetVesselCrew();
            // The engineer is the first crew member of the EVA vessel, or "" if it has none.
            var engineerName = crew.Count > 0 ? crew[0].name : "";
            // Rebuilt immediately when the EVA vessel or game changes, otherwise at most every 0.1
            // s of real time.
            if (active != engineerVessel || game != HighLogic.CurrentGame || Time.realtimeSinceStartup >= nextScan)
            {
                services.Clear(); engineerVessel = active; game = HighLogic.CurrentGame; nextScan = Time.realtimeSinceStartup + .1f;
                // Keeps only maintainable services on loaded non-EVA vessels whose maintenance is
                // in progress and assigned to this engineer.
                foreach (var vessel in FlightGlobals.Vessels.Where(v => v?.loaded == true && !v.isEVA))
                    foreach (var part in vessel.parts.Where(p => p != null && p.State != PartStates.DEAD))
                        foreach (var module in part.Modules.OfType<ModuleKomfortService>())
                            if (module.Maintainable && module.Maintenance?.InProgress == true && module.Maintenance.Engineer == engineerName)
                                services.Add(module);
            }
            // Panels are anchored 1.5 units above the kerbal along its up axis.
            var point = active.evaController.part.transform.position + active.evaController.part.transform.up * 1.5f;
            var screen = FlightCamera.fetch.mainCamera.WorldToScreenPoint(point);
            // A z of zero or less means the point is behind the camera; off-screen points draw
            // nothing.
            if (screen.z <= 0f || screen.x < 0f || screen.x > Screen.width || screen.y < 0f || screen.y > Screen.height) return;
            if (label == null) label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 14, wordWrap = false };
            label.normal.textColor = Color.white;
            var width = Math.Min(360, Screen.width - 16);
            // Centres the panel on the kerbal but keeps an 8 px margin: on a 1920 px screen with
            // screen.x 100, 100 - 180 = -80, which is clamped to 8.
            var x = Mathf.Clamp(screen.x - width / 2f, 8f, Screen.width - width - 8f);
            // GUI y runs downward while screen y runs upward, hence the flip; with height 1080 and
            // screen.y 600 the panel top is 1080 - 600 - 80 = 400.
            var y = Mathf.Clamp(Screen.height - screen.y - 80f, 8f, Screen.height - 88);
            // GUI.color is global, so the original is restored even if drawing throws.
            var oldColor = GUI.color;
            try
            {
                foreach (var service in services)
                {
                    // The cache can be up to 0.1 s old, so each entry is checked again before
                    // drawing.
                    var state = service != null ? service.Maintenance : null;
                    if (state?.InProgress != true || state.Engineer != engineerName || service.part.State == PartStates.DEAD) continue;
                    // Paused wins, then being out of range, then working only when both the
                    // settings and the runtime options are enabled.
                    var status = state.Paused ? "#Koffee_EvaMaintenance_ProgressPaused" :
                        MaintenanceEva.Nearby(service.part, engineerName) == null ? "#Koffee_EvaMaintenance_Approach" :
                        EngineeringSettingsLoader.Current.Enabled && KomfortRuntime.OptionsAt(Planetarium.GetUniversalTime()).Enabled
                            ? "#Koffee_EvaMaintenance_ProgressWorking" : "#Koffee_Maintenance_Disabled";
                    GUI.color = new Color(.05f, .07f, .09f, .95f);
                    GUI.DrawTexture(new Rect(x, y, width, 76), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    GUI.Label(new Rect(x + 4, y + 2, width - 8, 24), Localizer.Format(status), label);
                    GUI.Label(new Rect(x + 4, y + 25, width - 8, 20), Localizer.Format(service.part.partInfo?.title ?? service.service), label);
                    GUI.color = new Color(.2f, .23f, .26f, 1f); GUI.DrawTexture(new Rect(x + 8, y + 49, width - 16, 19), Texture2D.whiteTexture);
                    // Green only while working; every other status draws the bar amber.
                    GUI.color = status == "#Koffee_EvaMaintenance_ProgressWorking" ? new Color(.15f, .6f, .35f, 1f) : new Color(.7f, .45f, .1f, 1f);
                    // Progress is treated as a fraction: 0.5 fills half the bar and prints "50 %".
                    GUI.DrawTexture(new Rect(x + 8, y + 49, (width - 16) * (float)state.Progress, 19), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    GUI.Label(new Rect(x + 8, y + 48, width - 16, 21), (state.Progress * 100d).ToString("0", CultureInfo.CurrentCulture) + " %", label);
                    // Each panel is 76 px tall, so panels stack with a 6 px gap.
                    y += 82;
                }
            }
            finally { GUI.color = oldColor; }
        }
    }

    /// <summary>
    /// Emergency power part that is only valid when it matches its generator or reactor and its
    /// single Emergency service.
    /// </summary>
    public sealed class ModuleEmergencySupport : PartModule
    {
        /// <summary>
        /// In stock mode this must equal the generator's ElectricCharge output within 1e-9.
        /// </summary>
        [KSPField] public double electricChargePerSecond = 0.05;
        [KSPField] public double heatKilowatts = 0.25;
        /// <summary>
        /// Configured accepts only "Stock" or "SystemHeatFissionReactor"; any other value makes it
        /// false.
        /// </summary>
        [KSPField] public string generationBackend = "Stock";
        /// <summary>
        /// Zero or negative makes the years readout show no data.
        /// </summary>
        [KSPField] public double reactorFuelPerSecond;
        [KSPField(guiActive=true,guiActiveEditor=true,guiActiveUnfocused=true,unfocusedRange=6f,guiName="#Koffee_Emergency_Fuel")]
        public string nuclearFuelDisplay = "";
        [KSPField(guiActive=true,guiActiveEditor=true,guiActiveUnfocused=true,unfocusedRange=6f,guiName="#Koffee_Emergency_Years")]
        public string nuclearYearsDisplay = "";
        [KSPField(guiActive=true,guiActiveEditor=true,guiActiveUnfocused=true,unfocusedRange=6f,guiName="#Koffee_Emergency_Waste")]
        public string nuclearWasteDisplay = "";
        /// <summary>
        /// Real time before which the nuclear readouts are not refreshed again.
        /// </summary>
        private float nextNuclearDisplay;
        internal bool UsesNfeReactor => generationBackend == "SystemHeatFissionReactor";
        /// <summary>
        /// Uranium that is missing counts as zero, so it is exhausted.
        /// </summary>
        internal bool NuclearFuelExhausted => UsesNfeReactor && (Resource("EnrichedUranium")?.amount ?? 0d) <= 1e-6;
        private PartResource Resource(string name)
        {
            var definition = PartResourceLibrary.Instance.GetDefinition(name);
            return definition == null ? null : part.Resources.Get(definition.id);
        }
        /// <summary>
        /// Null unless exactly one service module on the part is named "Emergency".
        /// </summary>
        internal ModuleKomfortService Service => part.Modules.OfType<ModuleKomfortService>()
            .Where(s => s.service == "Emergency").ToArray() is { Length:1 } services ? services[0] : null;
        internal bool Configured
        {
            get
            {
                if (UsesNfeReactor)
                    return part.Modules.OfType<ModuleEmergencySupport>().Count() == 1 &&
                        part.Modules.OfType<ModuleKomfortService>().Count() == 1 &&
                        Service?.Valid == true && Service.lifetimeSeconds == 0d &&
                        ExperimentContainerState.Finite(heatKilowatts) && heatKilowatts >= 0d &&
                        EmergencyNfeReactor.Valid(this);
                // Stock mode needs one always-off, non-throttled generator, one module of each
                // kind, an unlimited-lifetime service and matching heat values.
                var generators = part.Modules.OfType<ModuleGenerator>().ToArray();
                if (generationBackend != "Stock" || part.Modules.OfType<ModuleEmergencySupport>().Count() != 1 ||
                    generators.Length != 1 || part.Modules.OfType<ModuleKomfortService>().Count() != 1 ||
                    generators[0].isAlwaysActive || generators[0].isThrottleControlled ||
                    Service?.Valid != true || Service.lifetimeSeconds != 0d ||
                    !ExperimentContainerState.Finite(heatKilowatts) || heatKilowatts < 0d ||
                    !ExperimentContainerState.Finite(Service.heatKilowattsPerKerbal) ||
                    Math.Abs(Service.heatKilowattsPerKerbal - heatKilowatts) > 1e-9) return false;
                // The generator must take no inputs and produce only ElectricCharge at the
                // configured rate.
                var outputs = generators[0].resHandler.outputResources;
                return generators[0].resHandler.inputResources.Count == 0 && outputs.Count == 1 &&
                    outputs[0].name == "ElectricCharge" && Math.Abs(outputs[0].rate - electricChargePerSecond) <= 1e-9;
            }
        }
        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            // Generator events and actions are hidden in flight and editor so the generator cannot
            // be controlled directly.
            foreach (var module in part.Modules.OfType<ModuleGenerator>())
            {
                foreach (BaseEvent ev in module.Events) ev.guiActive = ev.guiActiveEditor = false;
                foreach (BaseAction action in module.Actions) action.active = false;
            }
            if (UsesNfeReactor) EmergencyNfeReactor.HideControls(part);
            // Fills the readouts at once instead of waiting for the next frame.
            Update();
        }
        public void Update() => UpdateNuclearDisplay();
        private void UpdateNuclearDisplay()
        {
            // The three nuclear fields are visible only with the reactor backend.
            foreach (var name in new[] { "nuclearFuelDisplay", "nuclearYearsDisplay", "nuclearWasteDisplay" })
                if (Fields[name] != null) Fields[name].guiActive = Fields[name].guiActiveEditor = Fields[name].guiActiveUnfocused = UsesNfeReactor;
            if (!UsesNfeReactor || Time.realtimeSinceStartup < nextNuclearDisplay) return;
            nextNuclearDisplay = Time.realtimeSinceStartup + .5f;
            var fuel = Resource("EnrichedUranium");
            var waste = Resource("DepletedFuel");
            nuclearFuelDisplay = Nuclear(fuel);
            nuclearWasteDisplay = Nuclear(waste);
            // Fuel is also limited by free waste space, minus a tiny margin: 2 units of fuel with
            // 0.5 free waste space gives about 0.5.
            var usableFuel = Math.Max(0d, Math.Min(fuel?.amount ?? 0d, waste == null ? 0d : waste.maxAmount - waste.amount) - 1e-6);
            // With 0.5 usable and 1e-7 per second, 5,000,000 s divided by 9201600 shows "0.5".
            nuclearYearsDisplay = fuel == null || waste == null || !(reactorFuelPerSecond > 0d) ? Localizer.Format("#Koffee_Crew_NoData") :
                Localizer.Format("#Koffee_Emergency_YearsValue", (usableFuel / reactorFuelPerSecond / 9201600d).ToString("0.0", CultureInfo.CurrentCulture));
        }
        /// <summary>
        /// Shows amount and capacity to three decimals, or no data when the resource is missing.
        /// </summary>
        internal static string Nuclear(PartResource resource) => resource == null ? Localizer.Format("#Koffee_Crew_NoData") :
            Localizer.Format("#Koffee_Emergency_Units", resource.amount.ToString("0.000", CultureInfo.CurrentCulture), resource.maxAmount.ToString("0.000", CultureInfo.CurrentCulture));
    }

    public sealed class ModuleKoffeeCabinLights : ModuleLight
    {
        public override void OnStart(StartState state)
        {
            // The light hangs under the "model" transform, or the part root if there is none.
            var model = part.FindModelTransform("model") ?? part.transform;
            var lightObject = new GameObject(lightName);
            lightObject.transform.SetParent(model, false);
            var source = lightObject.AddComponent<Light>();
            // A culling mask of 0 makes the light affect no layers, and it starts disabled.
            source.type = LightType.Spot; source.intensity = 1f; source.cullingMask = 0; source.enabled = false;
            lightObject.AddComponent<KoffeeCabinLightVisuals>().Initialize(part, source);
            // The light object is created before base.OnStart, so it already exists when the base
            // module starts.
            base.OnStart(state);
        }
    }
}
