/*
 * A part module that gives each science store on a vessel or editor ship a unique id, an
 * installation order, a per-kind family number and a display name, and lets the player mark one
 * store as the preferred receiver. OnStart uses a static list of weak references to find another
 * live instance with the same storeId; if one exists, it resets this module's identity before
 * Initialize fills in fresh values. In the editor, each ship change re-runs Initialize through
 * EditorChanged until OnDestroy unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace TalbeRel.Koffee {
    public sealed class ModuleKoffeeScienceStore : PartModule {
        [KSPField(isPersistant = true)] public bool managerEnabled = true;
        [KSPField] public bool lite;
        [KSPField(isPersistant = true)] public bool energySupportRestore;
        /// <summary>
        /// A manager module on the same part counts as enabled when it is absent, so only an
        /// explicit disabled manager or an active DeadlyScenario overrides managerEnabled.
        /// </summary>
        internal bool Operating => managerEnabled && !DeadlyScenario.Active(vessel) && (part.FindModuleImplementing<ModuleKoffeeExperimentManager>()?.managerEnabled ?? true);
        /// <summary>
        /// A missing or unparseable value leaves the current field value unchanged.
        /// </summary>
        public override void OnLoad(ConfigNode node) { base.OnLoad(node); if (bool.TryParse(node.GetValue("managerEnabled"), out bool v)) managerEnabled = v; if (bool.TryParse(node.GetValue("energySupportRestore"), out bool r)) energySupportRestore = r; }
        public override void OnSave(ConfigNode node) { base.OnSave(node); node.SetValue("managerEnabled", managerEnabled.ToString(), true); node.SetValue("energySupportRestore", energySupportRestore.ToString(), true); }
        /// <summary>
        /// Only lite stores can toggle, and while DeadlyScenario is active the toggle can switch
        /// the manager off but not back on.
        /// </summary>
        [KSPEvent(guiActive=true, guiActiveEditor=true, guiName="#Koffee_Health_ManagerToggle")] public void ToggleManager() { if (lite && (managerEnabled || !DeadlyScenario.Active(vessel))) managerEnabled = !managerEnabled; }
        internal ModuleScienceContainer Container => part?.FindModuleImplementing<ModuleScienceContainer>();
        /// <summary>
        /// Only the first six characters of storeId are shown; the name falls back to the editor
        /// ship name, then to an empty string.
        /// </summary>
        internal string Context => displayName + " · " + (vessel?.vesselName ?? EditorLogic.fetch?.ship?.shipName ?? "") + " [" + storeId.Substring(0, Math.Min(6, storeId.Length)) + "]";
        static readonly List<System.WeakReference<ModuleKoffeeScienceStore>> instances = new List<System.WeakReference<ModuleKoffeeScienceStore>>();
        [KSPField(isPersistant = true)] public string storeId = "";
        [KSPField(isPersistant = true, guiActive=true, guiActiveEditor=true, guiName="#Koffee_Reports_Name")] public string displayName = "";
        [KSPField(isPersistant = true)] public int installationOrder, familyNumber;
        [KSPField(isPersistant = true)] public bool customName, preferred; [KSPField(isPersistant = true)] public double preferenceStamp;
        bool wasInstalled;
        /// <summary>
        /// Dead parts are skipped, and the ordinal storeId tiebreak keeps the order stable when
        /// installation orders are equal.
        /// </summary>
        internal static IEnumerable<ModuleKoffeeScienceStore> Stores(Vessel vessel) => vessel == null ? Enumerable.Empty<ModuleKoffeeScienceStore>() : vessel.parts.Where(p => p != null && p.State != PartStates.DEAD).SelectMany(p => p.Modules.OfType<ModuleKoffeeScienceStore>()).OrderBy(m => m.installationOrder).ThenBy(m => m.storeId, StringComparer.Ordinal);
        static IEnumerable<ModuleKoffeeScienceStore> EditorStores() => EditorLogic.fetch?.ship?.parts?.SelectMany(p => p.Modules.OfType<ModuleKoffeeScienceStore>()) ?? Enumerable.Empty<ModuleKoffeeScienceStore>();
        /// <summary>
        /// Preferred stores come first and the newest stamp wins among them; stamps of
        /// non-preferred stores count as 0. With none preferred, the result is the lowest
        /// installation order, or null for a vessel with no stores.
        /// </summary>
        internal static ModuleKoffeeScienceStore Preferred(Vessel vessel) => Stores(vessel).OrderByDescending(m => m.preferred).ThenByDescending(m => m.preferred ? m.preferenceStamp : 0).ThenBy(m => m.installationOrder).ThenBy(m => m.storeId, StringComparer.Ordinal).FirstOrDefault();
        public override void OnStart(PartModule.StartState state) {
            base.OnStart(state); if (Events["ToggleManager"] != null) Events["ToggleManager"].active = lite;
            instances.RemoveAll(w => !w.TryGetTarget(out var m) || m == null);
            // A duplicate id means two instances would share one identity, so this one is cleared
            // and Initialize assigns a new id, order and family number; a custom name is kept.
            if (instances.Any(w => w.TryGetTarget(out var m) && m != null && !ReferenceEquals(m, this) && m.storeId == storeId && storeId != "")) { storeId = ""; installationOrder = familyNumber = 0; preferred = false; preferenceStamp = 0; if (!customName) displayName = ""; }
            instances.Add(new System.WeakReference<ModuleKoffeeScienceStore>(this));
            Initialize(HighLogic.LoadedSceneIsEditor ? EditorStores() : Stores(vessel));
            // Remembering membership lets EditorChanged tell when this store newly joins the ship.
            wasInstalled = HighLogic.LoadedSceneIsEditor && EditorStores().Contains(this);
            if (Container != null) Container.capacity=0; if (HighLogic.LoadedSceneIsEditor) GameEvents.onEditorShipModified.Add(EditorChanged);
        }
        void Initialize(IEnumerable<ModuleKoffeeScienceStore> collection) {
            var stores = collection.Where(m => m != this).ToArray(); if (string.IsNullOrEmpty(storeId)) storeId = Guid.NewGuid().ToString("N");
            // If other stores have orders 1 and 3, this one gets 4; with no other stores it gets
            // 1.
            if (installationOrder <= 0) installationOrder = (stores.Select(m=>m.installationOrder).DefaultIfEmpty(0).Max())+1;
            // Family numbers count only stores with the same lite flag, so "Manager 2" and
            // "Manager Lite 1" can exist together.
            if (familyNumber <= 0) familyNumber = stores.Where(m=>m.lite==lite).Select(m=>m.familyNumber).DefaultIfEmpty(0).Max()+1;
            if (string.IsNullOrWhiteSpace(displayName)) displayName = (lite ? "Manager Lite " : "Manager ") + familyNumber;
        }
        /// <summary>
        /// A store that has just been attached gets its order reset to 0, so Initialize places it
        /// after the existing stores.
        /// </summary>
        void EditorChanged(ShipConstruct ship) { var stores=EditorStores().ToArray(); var installed=stores.Contains(this); if(installed && !wasInstalled) installationOrder=0; if(installed) Initialize(stores); wasInstalled=installed; }
        public void OnDestroy() { GameEvents.onEditorShipModified.Remove(EditorChanged); }
        /// <summary>
        /// Blank input is ignored; longer names are cut to 80 characters.
        /// </summary>
        internal void Rename(string value) { value=(value ?? "").Trim(); if(value.Length>0){ displayName=value.Substring(0,Math.Min(80,value.Length)); customName=true; } }
        /// <summary>
        /// Every other store's flag is cleared, and the tick stamp makes the latest choice win in
        /// Preferred.
        /// </summary>
        [KSPEvent(guiActive=true, guiActiveEditor=true, guiName="#Koffee_Reports_ReceiveHere")] public void ReceiveHere() { var all=(HighLogic.LoadedSceneIsEditor?EditorStores():Stores(vessel)).ToArray(); foreach(var store in all) store.preferred=ReferenceEquals(store,this); preferred=true; preferenceStamp=DateTime.UtcNow.Ticks; }
        [KSPEvent(guiActive=true, guiActiveEditor=true, guiName="#Koffee_Reports_Rename")] public void RenameStore() { ScienceReportUI.Open(this, true); }
        [KSPEvent(guiActive=true, guiName="#Koffee_Reports_Review")] public void ReviewReports() { ScienceReportUI.Open(this, false); }
        [KSPEvent(guiActive=true, guiName="#Koffee_Reports_TransferAll")] public void TransferAll() { ScienceReportUI.SelectReceiver(this); }
    }
}
