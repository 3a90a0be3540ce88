/*
 * Draws an IMGUI report manager that lists the science stores of the editor ship or the active
 * flight vessel. Its buttons rename, receive, review, transmit, send to a lab or transfer reports.
 * Selection state stays in static fields between Draw calls: the focused store, the store being
 * renamed, the pending transfer source and report, and the chosen lab report. A change of game
 * clears the pending selections. Draw uses GUILayout, so it must run inside an IMGUI pass. Every
 * transfer goes through ScienceReportTransfer.Move, and user text comes from localization keys
 * with the "#Koffee_Reports_" prefix.
 */
using HarmonyLib;
using KSP.Localization;
using System;
using System.Linq;
using UnityEngine;

namespace TalbeRel.Koffee {
    internal static class ScienceReportUI {
        internal static bool Visible;
        private static ModuleKoffeeScienceStore focus;
        private static ModuleKoffeeScienceStore renaming;
        private static ModuleKoffeeScienceStore transferFrom;
        private static ScienceData transferReport;
        private static ScienceData labReport;
        private static Vector2 scroll;
        private static string renameText = "";
        private static Game game;

        /// <summary>
        /// The key is prefixed, so "NoEC" looks up "#Koffee_Reports_NoEC".
        /// </summary>
        internal static string Text(string key, params string[] args)
        { return Localizer.Format("#Koffee_Reports_" + key, args); }
        /// <summary>
        /// Messages appear in the upper left for 5 seconds.
        /// </summary>
        internal static void Message(string key, params string[] args)
        { ScreenMessages.PostScreenMessage(Text(key, args), 5, ScreenMessageStyle.UPPER_LEFT); }

        internal static void Open(ModuleKoffeeScienceStore store, bool rename = false) {
            focus = store;
            // Renaming starts with the store's current name as the text.
            if (rename) { renaming = store; renameText = store.displayName; }
            Visible = true;
            KoffeeFlightUI.ShowReports();
        }

        internal static void SelectReceiver(ModuleKoffeeScienceStore source) {
            if (source.Container == null || !ScienceReportTransfer.Live(source.part))
                return;
            // Any open item transfer is dismissed before a new selection starts.
            PartItemTransfer.DismissActive();
            ExperimentTransfer.Create(source.part, source.Container,
                (action, selected) => {
                    // The callback acts only when the dialog closed because an item was moved.
                    if (action != PartItemTransfer.DismissAction.ItemMoved) return;
                    ModuleKoffeeScienceStore receiver = selected
                        ?.FindModuleImplementing<ModuleKoffeeScienceStore>();
                    // The receiver must be a store, must differ from the source and must be on the
                    // same vessel.
                    if (receiver == null || receiver == source
                        || receiver.vessel != source.vessel) {
                        Message("InvalidReceiver");
                        return;
                    }
                    ScienceReportTransfer.Move(new[] { source.Container }, receiver);
                });
        }

        internal static void Draw() {
            // A new game makes the pending selections point at stale objects, so they are cleared.
            if (game != HighLogic.CurrentGame) {
                game = HighLogic.CurrentGame;
                if (focus == null || (HighLogic.LoadedSceneIsFlight
                        && focus.vessel != FlightGlobals.ActiveVessel))
                    focus = null;
                transferFrom = null;
                labReport = null;
                transferReport = null;
            }
            // Editor stores are ordered by installation order; the editor path yields null when
            // there is no editor ship, which is handled below.
            ModuleKoffeeScienceStore[] stores = HighLogic.LoadedSceneIsEditor
                ? EditorLogic.fetch?.ship?.parts
                    .SelectMany(p => p.Modules.OfType<ModuleKoffeeScienceStore>())
                    .OrderBy(m => m.installationOrder).ToArray()
                : ModuleKoffeeScienceStore.Stores(FlightGlobals.ActiveVessel).ToArray();
            if (stores == null || stores.Length == 0) {
                GUILayout.Label(Text("NoManagers")); return;
            }
            // Focus falls back to the first store when the old one is gone.
            if (!stores.Contains(focus)) focus = stores[0];
            // The height is screen height divided by scale, minus 190, clamped to 120–520; for
            // example, 1080 at scale 2 gives 350.
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(Math.Min(520f,
                Math.Max(120f, Screen.height / KoffeeStatusWindow.Scale - 190f))));
            foreach (ModuleKoffeeScienceStore store in stores) {
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.Label(store.Context,
                    new GUIStyle(GUI.skin.label) { wordWrap = true });
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(Text("Rename")))
                { renaming = store; renameText = store.displayName; }
                if (GUILayout.Button(Text("ReceiveHere")))
                    store.ReceiveHere();
                // Transfer All exists only in flight; a null report marks a transfer of all
                // reports.
                if (!HighLogic.LoadedSceneIsEditor
                    && GUILayout.Button(Text("TransferAll"))) {
                    transferFrom = store; transferReport = null; labReport = null;
                }
                GUILayout.EndHorizontal();
                if (renaming == store) {
                    // The name field is capped at 80 characters.
                    renameText = GUILayout.TextField(renameText, 80);
                    if (GUILayout.Button(Text("SaveName"))) {
                        store.Rename(renameText); renaming = null;
                    }
                }
                ModuleScienceContainer container = store.Container;
                if (!HighLogic.LoadedSceneIsEditor && container != null) {
                    // The list is copied because button actions can change the container while it
                    // is being drawn.
                    foreach (ScienceData data in container.GetData().ToArray()) {
                        GUILayout.Label(data.title,
                            new GUIStyle(GUI.skin.label) { wordWrap = true });
                        GUILayout.BeginHorizontal();
                        if (GUILayout.Button(Text("Review"))) container.ReviewDataItem(data);
                        // Transmit calls the container's private send method by reflection,
                        // looking it up on each click.
                        if (GUILayout.Button(Text("Transmit")))
                            AccessTools.DeclaredMethod(typeof(ModuleScienceContainer),
                                "sendDataToComms", null, null)
                                .Invoke(container, new object[] { data });
                        // A second click on the same report closes the lab list; either way any
                        // single-report transfer is cleared.
                        if (GUILayout.Button(Text("Lab")))
                        { labReport = labReport == data ? null : data; transferReport = null; }
                        if (GUILayout.Button(Text("Transfer")))
                        { transferFrom = store; transferReport = data; labReport = null; }
                        GUILayout.EndHorizontal();
                        if (labReport == data) {
                            ModuleScienceLab[] labs = ScienceLabAcceptance
                                .Destinations(store.vessel, data).ToArray();
                            if (labs.Length == 0)
                                GUILayout.Label(Text("LabRejected"));
                            foreach (ModuleScienceLab lab in labs) {
                                // Labs whose preview fails are left out; the shown value is
                                // rounded to a whole number.
                                if (!ScienceLabAcceptance.Preview(lab, data,
                                        out _, out _, out float value)) continue;
                                if (GUILayout.Button(lab.part.partInfo.title + " ["
                                    + lab.part.persistentId + "] · " + value.ToString("0")
                                    + " " + Text("LabData"))) {
                                    ScienceLabAcceptance.Accept(container, data, lab, true);
                                    labReport = null;
                                }
                            }
                        }
                        if (transferFrom == store && transferReport == data)
                            DrawDestinations(store, data, stores);
                    }
                    // The all-reports destination list is drawn once, below the store's reports.
                    if (transferFrom == store && transferReport == null)
                        DrawDestinations(store, null, stores);
                }
                GUILayout.EndVertical();
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Lists other stores on the same vessel that have a container. For a single report it
        /// keeps only stores that can accept that report and do not already hold its subject,
        /// unless repeated subjects are allowed.
        /// </summary>
        private static void DrawDestinations(
            ModuleKoffeeScienceStore source, ScienceData data, ModuleKoffeeScienceStore[] stores) {
            foreach (ModuleKoffeeScienceStore dest in stores.Where(m => m != source
                     && m.Container != null && m.vessel == source.vessel
                     && (data == null || (ScienceReportPolicy.CanReceiveInManager(data)
                         && (m.Container.allowRepeatedSubjects
                             || !m.Container.GetData().Any(d =>
                                 d.subjectID == data.subjectID)))))) {
                if (GUILayout.Button("→ " + dest.Context)) {
                    // A null report moves every report; the selection is cleared whatever Move
                    // returns.
                    ScienceReportTransfer.Move(new[] { source.Container }, dest, data);
                    transferFrom = null; transferReport = null;
                }
            }
            if (GUILayout.Button(Text("Cancel"))) {
                transferFrom = null; transferReport = null;
            }
        }
    }
}
