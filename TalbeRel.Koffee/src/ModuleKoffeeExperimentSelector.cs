/*
 * An editor-only part module that lets the player choose which catalog experiment a container or
 * device part carries, through an IMGUI window. ConfigureExperiment opens the window, and a static
 * field keeps at most one selector open. DrawWindow browses categories and entries and previews
 * one of them. Apply writes the chosen id into the sibling ModuleKoffeeExperiment on this part and
 * on its matching symmetry counterparts. Update notices id changes and calls RefreshPresentation,
 * which rewrites this part's title, description and textures from the chosen source part, while
 * the cost and mass modifiers report the source part's values relative to the defaults.
 */
using KSP.Localization;
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
namespace TalbeRel.Koffee {
public sealed class ModuleKoffeeExperimentSelector : PartModule, IPartCostModifier, IPartMassModifier {
/// <summary>
/// Every instance uses this one control-lock name. OnGUI sets and removes it, and Close removes it.
/// </summary>
const string LockId = "KoffeeExperimentSelector";
const string TextureRoot = "TalbeRel/Koffee/Parts/Experiment_Container_62/";
const string DeviceTextureRoot = "TalbeRel/Koffee/Parts/Experiments_Device_ED-01/";
/// <summary>
/// The selector whose window is showing, or null when none is. Opening another selector's window
/// closes this one first.
/// </summary>
static ModuleKoffeeExperimentSelector opened;
/// <summary>
/// Only the position carries over between frames, because OnGUI recomputes the width and height
/// every pass.
/// </summary>
Rect window = new Rect(120, 80, 760, 520);
Vector2 listScroll, detailScroll;
ScienceCategory category;
bool initialized;
AvailablePart ownInfo;
/// <summary>
/// presentedId is the experiment id last shown by RefreshPresentation. previewId is the entry
/// highlighted in the window.
/// </summary>
string previewId = "", presentedId = "";
GUIStyle wrapped, entryButton;
/// <summary>
/// The skin the cached styles were built from. The styles are rebuilt only when GUI.skin changes.
/// </summary>
GUISkin styledSkin;
[KSPField(guiActive=true, guiActiveEditor=true, guiName="#Koffee_Selector_Selection")]
public string selectionDisplay = "";
/// <summary>
/// Looked up again on every access and may be null, so callers check it or use ?. on it.
/// </summary>
ModuleKoffeeExperiment Experiment => part?.FindModuleImplementing<ModuleKoffeeExperiment>();
public override void OnStart(StartState state) {
// initialized keeps Update from presenting anything before OnStart has run.
base.OnStart(state); initialized = true; RefreshPresentation();
}
public void Update() {
if (!initialized) return;
// Re-presents whenever the module's id differs from the one last shown, so an id written by
// another selector's Apply also updates this part.
if (presentedId != Experiment?.experimentID) RefreshPresentation();
// Closes the window once the editor is left or the part is gone, which also releases the control
// lock.
if (opened == this && (!HighLogic.LoadedSceneIsEditor || part == null)) Close();
if (Events != null) Events["ConfigureExperiment"].active = HighLogic.LoadedSceneIsEditor;
}
[KSPEvent(guiActive=false, guiActiveEditor=true, guiName="#Koffee_Selector_Configure")]
public void ConfigureExperiment() {
if (!HighLogic.LoadedSceneIsEditor || Experiment == null) return;
// Closing the previous owner first releases its lock. The preview starts at the current selection.
if (opened != null) opened.Close(); opened = this; previewId = Experiment.experimentID;
StationExperimentDefinition definition;
// Falls back to the first category with any entries. If no category has entries, FirstOrDefault
// leaves the enum's default value.
if (StationExperimentCatalogLoader.Current.TryGet(previewId, out definition)) category = definition.ScienceCategory;
else category = ScienceCategories.All.FirstOrDefault(c => Entries(c).Length > 0);
}
/// <summary>
/// Source parts are filtered by this module's editor family, with an empty family when there is no
/// experiment module.
/// </summary>
AvailablePart Source(string id) => ExperimentSelectionRules.Source(id, Experiment?.editorExperimentFamily ?? "");
static bool Unlocked(AvailablePart source) => ExperimentSelectionRules.Unlocked(source);
/// <summary>
/// Keeps definitions of the category that have a source part in this family and sorts them by
/// title, case-insensitive in the current culture. It is rebuilt on every call, including each GUI
/// pass.
/// </summary>
StationExperimentDefinition[] Entries(ScienceCategory selectedCategory) =>
StationExperimentCatalogLoader.Current.Definitions
.Where(d => d.ScienceCategory == selectedCategory && Source(d.Id) != null)
.OrderBy(d => Source(d.Id).title, StringComparer.CurrentCultureIgnoreCase).ToArray();
void Apply(string id) {
StationExperimentDefinition definition;
// Rechecks the scene, the module, a known id and an unlocked source, even though the Apply button
// is already disabled for those cases.
if (!HighLogic.LoadedSceneIsEditor || Experiment == null ||
!StationExperimentCatalogLoader.Current.TryGet(id, out definition)) return;
var source = Source(id); if (source == null || !Unlocked(source)) return;
ApplyToPart(this, source, id);
// Counterparts of a different experiment family are left unchanged.
foreach (Part member in part.symmetryCounterparts) {
var target = member.FindModuleImplementing<ModuleKoffeeExperimentSelector>();
if (target != null && target.Experiment?.editorExperimentFamily == Experiment.editorExperimentFamily)
ApplyToPart(target, source, id);
}
// Tells the editor the ship changed so cost and mass are recomputed, takes an editor backup, then
// closes the window.
GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
EditorLogic.fetch.SetBackup(); Close();
}
static void ApplyToPart(ModuleKoffeeExperimentSelector target, AvailablePart source, string id) {
var module = target.Experiment;
// Surface use comes from the source part, not from the catalog definition.
module.experimentID = id; module.surfaceEnabled = SurfaceCapability(source);
target.RefreshPresentation();
}
static bool SurfaceCapability(AvailablePart source) => ExperimentSelectionRules.SurfaceCapability(source);
void RefreshPresentation() {
var module = Experiment; if (module == null) return;
presentedId = module.experimentID; var source = Source(presentedId);
selectionDisplay = source?.title ?? Localizer.Format("#Koffee_Selector_Unconfigured");
// partInfo is shared by parts of the same type. MemberwiseClone makes a shallow copy once, so the
// title and description edits below affect only this part.
if (part.partInfo != null) {
if (ownInfo == null) {
ownInfo = (AvailablePart)typeof(object).GetMethod(
"MemberwiseClone", System.Reflection.BindingFlags.Instance |
System.Reflection.BindingFlags.NonPublic).Invoke(part.partInfo, null);
part.partInfo = ownInfo;
}
// With no source, the title falls back to a generic container or device title chosen by family.
ownInfo.title = source?.title ?? Localizer.Format(module.editorExperimentFamily == "Container" ? "#Koffee_Selector_ContainerTitle" : "#LOC_Koffee_ExperimentDeviceED01_Title");
if (source != null) ownInfo.description = source.description;
}
// Textures change only when both a source part and a catalog definition exist for the id.
if (source != null && StationExperimentCatalogLoader.Current.TryGet(presentedId, out var definition))
ApplyTextures(definition.ScienceCategory, module.editorExperimentFamily);
// Open action windows for this part get the new title and are marked dirty so they redraw.
foreach (var window in UnityEngine.Object.FindObjectsOfType<UIPartActionWindow>())
if (window.part == part) { if (window.titleText != null) window.titleText.text = ownInfo?.title ?? selectionDisplay; window.displayDirty = true; }
}
void ApplyTextures(ScienceCategory value, string family) {
// Maps Physics to SpacePhysics and MaterialsChemistry to Materials; other categories use their
// enum name. For example, Geology on a container loads "Label_Geology" under TextureRoot.
string label = value == ScienceCategory.Physics ? "SpacePhysics" :
value == ScienceCategory.MaterialsChemistry ? "Materials" : value.ToString();
var labelTexture = GameDatabase.Instance.GetTexture((family == "Device" ? DeviceTextureRoot : TextureRoot) + "Label_" + label, false);
// Any category not listed here gets the purple body.
string color = value == ScienceCategory.Astronomy ? "Dark_blue" :
value == ScienceCategory.Environment ? "Light_blue" :
value == ScienceCategory.Technology ? "Light_red" :
value == ScienceCategory.MaterialsChemistry ? "Yellow" :
value == ScienceCategory.Geology ? "Orange" :
value == ScienceCategory.Biology ? "Light_green" : "Purple";
// The body texture is used only for the Container family.
var container = GameDatabase.Instance.GetTexture("TalbeRel/Koffee/Parts/Experiment_Container_62/Experiment_Container_" + color + "_Base_color", false);
foreach (var renderer in part.FindModelComponents<Renderer>()) foreach (var material in renderer.materials) {
if (material == null) continue;
// Strips the directory part using either separator. For example, "a/b/Label_X" becomes "Label_X".
string name = material.mainTexture?.name ?? ""; int at = Math.Max(name.LastIndexOf('/'), name.LastIndexOf('\\'));
if (at >= 0) name = name.Substring(at + 1);
// Devices match materials by material name, and containers match them by texture name. The
// remaining container materials whose texture starts with "Experiment_Container_" get the body
// texture.
if (labelTexture != null && (family == "Device" ? material.name.StartsWith("Category_Mat", StringComparison.Ordinal) : name.StartsWith("Label_", StringComparison.Ordinal))) material.mainTexture = labelTexture;
else if (family == "Container" && container != null && name.StartsWith("Experiment_Container_", StringComparison.Ordinal)) material.mainTexture = container;
}
}
/// <summary>
/// Returns the source cost minus the default, so the part totals the source cost. For example, a
/// default of 1000 and a source of 2500 gives 1500. It returns 0 when there is no source.
/// </summary>
public float GetModuleCost(float defaultCost, ModifierStagingSituation sit) => Source(Experiment?.experimentID ?? "")?.cost - defaultCost ?? 0f;
public ModifierChangeWhen GetModuleCostChangeWhen() => ModifierChangeWhen.FIXED;
/// <summary>
/// Same delta as cost, taken from the source prefab's mass.
/// </summary>
public float GetModuleMass(float defaultMass, ModifierStagingSituation sit) => Source(Experiment?.experimentID ?? "")?.partPrefab.mass - defaultMass ?? 0f;
public ModifierChangeWhen GetModuleMassChangeWhen() => ModifierChangeWhen.FIXED;
public void OnGUI() {
if (opened != this || !HighLogic.LoadedSceneIsEditor) return;
// Saved so the finally block restores them even if drawing throws.
var previousSkin = GUI.skin; var previousMatrix = GUI.matrix;
float scale = KoffeeStatusWindow.Scale;
try {
GUI.skin = HighLogic.Skin;
if (styledSkin != GUI.skin) { styledSkin = GUI.skin;
wrapped = new GUIStyle(GUI.skin.label) { wordWrap = true };
entryButton = new GUIStyle(GUI.skin.button) { wordWrap = true, alignment = TextAnchor.MiddleLeft }; }
// Everything is drawn scaled, so the window and mouse coordinates below are divided by scale.
GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
// Caps the window at 900×600 and at the scaled screen less 24. For example, a width of 1280 at
// scale 1.5 gives 1280/1.5−24 ≈ 829.
window.width = Math.Min(900, Screen.width / scale - 24); window.height = Math.Min(600, Screen.height / scale - 24);
// Clamps the position so the window stays on screen. Max(0, …) covers a window wider than the
// screen.
window.x = Mathf.Clamp(window.x, 0, Math.Max(0, Screen.width / scale - window.width));
window.y = Mathf.Clamp(window.y, 0, Math.Max(0, Screen.height / scale - window.height));
window = GUI.Window(GetInstanceID(), window, DrawWindow, Localizer.Format("#Koffee_Selector_Configure"));
// DrawWindow may have closed the window through Apply or Close, so drawing stops here.
if (opened != this) { InputLockManager.RemoveControlLock(LockId); return; }
// Input.mousePosition counts from the bottom-left, so y is flipped to GUI top-left coordinates
// before scaling.
var mouse = new Vector2(Input.mousePosition.x / scale, (Screen.height - Input.mousePosition.y) / scale);
// While the cursor is over the window, editor input is locked so clicks do not reach the parts
// behind it.
if (window.Contains(mouse)) InputLockManager.SetControlLock(ControlTypes.EDITOR_LOCK |
ControlTypes.EDITOR_GIZMO_TOOLS | ControlTypes.PARTCOUNT_WARNING, LockId);
else InputLockManager.RemoveControlLock(LockId);
} finally { GUI.skin = previousSkin; GUI.matrix = previousMatrix; }
}
void DrawWindow(int id) {
// The 28-pixel top offset leaves room for the title bar.
GUILayout.BeginArea(new Rect(12, 28, window.width - 24, window.height - 40));
GUILayout.Label(Localizer.Format("#Koffee_Selector_LockedAtLaunch"), wrapped);
GUILayout.BeginHorizontal();
GUILayout.BeginVertical(GUILayout.Width(Math.Min(155, window.width * .2f)));
// Categories with no entries are hidden. Switching to a different category clears the preview and
// resets the list scroll.
foreach (var value in ScienceCategories.All) if (Entries(value).Length > 0 &&
GUILayout.Toggle(category == value, KoffeeResearchDisplay.Category(value), entryButton) && category != value) {
category = value; previewId = ""; listScroll = Vector2.zero; }
GUILayout.EndVertical();
GUILayout.BeginVertical(GUILayout.Width(Math.Min(240, window.width * .3f)));
listScroll = GUILayout.BeginScrollView(listScroll);
var entries = Entries(category);
if (entries.Length == 0) GUILayout.Label(Localizer.Format("#Koffee_Selector_Empty"), wrapped);
foreach (var entry in entries) {
var source = Source(entry.Id);
// Locked entries stay listed and can be previewed, marked with a locked suffix.
string label = source.title + (Unlocked(source) ? "" : " (" + Localizer.Format("#Koffee_Selector_Locked") + ")");
if (GUILayout.Toggle(previewId == entry.Id, label, entryButton)) previewId = entry.Id;
}
GUILayout.EndScrollView(); GUILayout.EndVertical();
GUILayout.BeginVertical();
detailScroll = GUILayout.BeginScrollView(detailScroll);
StationExperimentDefinition preview;
if (StationExperimentCatalogLoader.Current.TryGet(previewId, out preview)) {
var source = Source(previewId);
if (source != null) {
GUILayout.Label(source.title, wrapped); GUILayout.Label(source.description, wrapped);
Line("#Koffee_Research_CategoryLabel", KoffeeResearchDisplay.Category(preview.ScienceCategory));
Line("#Koffee_Selector_Technology", ExperimentSelectionRules.TechnologyTitle(source));
Line("#Koffee_Selector_Cost", source.cost.ToString("0", CultureInfo.CurrentCulture));
Line("#Koffee_Selector_Mass", source.partPrefab.mass.ToString("0.###", CultureInfo.CurrentCulture) + " t");
Line("#Koffee_Selector_Points", KoffeeResearchDisplay.EditorRequiredWork(preview.ResearchPointsRequired));
GUILayout.Label(Localizer.Format("#Koffee_Selector_Time") + " " +
Localizer.Format("#Koffee_Selector_TimeReference"), wrapped);
Line("#Koffee_Selector_Personnel", preview.Personnel.WorkerCount + " × " +
Localizer.Format("#Koffee_Selector_Scientist") + " (" + Localizer.Format("#Koffee_Selector_MinLevel") +
" " + preview.Personnel.MinimumLevel + ")"); Line("#Koffee_Selector_Lab",
KoffeeResearchDisplay.Laboratory(preview.LabCapability));
Line("#Koffee_Equipment_Required", StationExperimentEquipment.Description(preview));
Line("#Koffee_Environment_Bodies", StationExperimentEnvironment.Bodies(preview));
Line("#Koffee_Environment_Atmosphere", StationExperimentEnvironment.Atmosphere(preview.Id));
var experiment = ResearchAndDevelopment.GetExperiment(preview.Id);
bool surface = SurfaceCapability(source);
// Masks the two low bits, which are SrfLanded and SrfSplashed in KSP's ExperimentSituations.
if (experiment != null && (experiment.situationMask & 3u) != 0) {
var surfaceTechnologies = ExperimentSelectionRules.SurfaceTechnologyTitles(source);
Line("#Koffee_Selector_SurfaceCapability", Localizer.Format(surface ?
"#Koffee_Selector_SurfaceAvailable" : "#Koffee_Selector_SurfaceLocked") +
(surfaceTechnologies.Length == 0 ? "" : " (" + string.Join(", ", surfaceTechnologies) + ")")); }
// Without surface capability, the landed and splashed situations are dropped from the list.
// Splashed uses its own text key.
var situations = StationExperimentRuntime.ValidSituations(preview.Id).Where(s => surface ?
true : s != "SrfLanded" && s != "SrfSplashed")
.Select(s => Localizer.Format(s == "SrfSplashed" ? "#Koffee_Selector_Splashed" :
"#Koffee_Environment_Situation_" + s)).ToArray();
GUILayout.Label(Localizer.Format("#Koffee_Station_ValidSituations",
string.Join(", ", situations)), wrapped);
if (experiment != null) Line("#Koffee_Selector_BaseScience", experiment.baseValue.ToString("0.##", CultureInfo.CurrentCulture));
// The scalar is a fraction, so 0.35 shows as "35 %".
Line("#Koffee_Selector_Transmission", (preview.XmitDataScalar * 100).ToString("0.#", CultureInfo.CurrentCulture) + " %");
Line("#Koffee_Selector_Recovery", preview.RecoveryScienceBonusPercent.ToString("0.#", CultureInfo.CurrentCulture) + " %");
if (!Unlocked(source)) GUILayout.Label(Localizer.Format("#Koffee_Selector_UnlockRequired"), wrapped);
}
}
// Apply is disabled unless the preview has an unlocked source part. GUI.enabled is restored right
// after.
GUILayout.EndScrollView(); var oldEnabled = GUI.enabled; var preset = Source(previewId); GUI.enabled = preset != null &&
Unlocked(preset); if (GUILayout.Button(Localizer.Format("#Koffee_Selector_Apply"))) Apply(previewId); GUI.enabled = oldEnabled;
GUILayout.EndVertical(); GUILayout.EndHorizontal(); if (GUILayout.Button(Localizer.Format("#Koffee_Selector_Close"))) Close();
// Only the top 26-pixel strip drags the window.
GUILayout.EndArea(); GUI.DragWindow(new Rect(0, 0, window.width, 26));
}
void Line(string key, string value) => GUILayout.Label(Localizer.Format(key) + ": " + value, wrapped);
/// <summary>
/// Only the owning instance clears the static field, so other selectors being disabled leave the
/// open window alone.
/// </summary>
void Close() {
if (opened != this) return; opened = null; InputLockManager.RemoveControlLock(LockId);
}
/// <summary>
/// Disabling or destroying the module closes its window and releases the control lock.
/// </summary>
public void OnDisable() => Close();
public void OnDestroy() => Close();
}
}
