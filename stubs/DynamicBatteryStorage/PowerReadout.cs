// Replacement of the power-readout mod (DynamicBatteryStorage): a toolbar button that opens a window with the power
// flows of the vessel in flight (or of the ship in the editor), part by part, and their totals.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

namespace DynamicBatteryStorage
{
    [KSPAddon(KSPAddon.Startup.FlightAndEditor, false)]
    public class PowerReadout : MonoBehaviour
    {
        ApplicationLauncherButton button;
        bool open;
        Rect rect = new Rect(300, 100, 320, 200);

        protected void Awake() => GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
        protected void Start() => AddButton();
        protected void OnDestroy()
        {
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            if (button != null && ApplicationLauncher.Instance != null) ApplicationLauncher.Instance.RemoveModApplication(button);
        }

        void AddButton()
        {
            if (button != null || !Settings.Enabled || !ApplicationLauncher.Ready || ApplicationLauncher.Instance == null) return;
            button = ApplicationLauncher.Instance.AddModApplication(() => open = true, () => open = false, null, null, null, null,
                ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW | ApplicationLauncher.AppScenes.VAB | ApplicationLauncher.AppScenes.SPH,
                GameDatabase.Instance.GetTexture("DynamicBatteryStorage/UI/toolbar_icon", false));
        }

        /// <summary>The parts read: the active vessel's in flight, the ship's in the editor.</summary>
        static List<Part> Parts() => HighLogic.LoadedSceneIsEditor ? EditorLogic.fetch?.ship?.parts ?? new List<Part>()
            : FlightGlobals.ActiveVessel?.parts ?? new List<Part>();

        /// <summary>A handler for each part module that a power entry names.</summary>
        public static List<ModuleDataHandler> Handlers(IEnumerable<Part> parts) =>
            parts.Where(p => p != null && p.State != PartStates.DEAD).SelectMany(p => p.Modules.Cast<PartModule>())
                .SelectMany(m => Settings.HandlerPartModuleData.Where(d => d.resourceType == ResourcesSupported.Power && d.handledModule == m.moduleName)
                    .Select(d => ModuleDataHandler.Create(d, m)))
                .Where(h => h != null).ToList();

        protected void OnGUI()
        {
            if (!open || !Settings.Enabled) return;
            string title = HighLogic.LoadedSceneIsEditor ? EditorLogic.fetch?.ship?.shipName : FlightGlobals.ActiveVessel?.vesselName;
            rect = GUILayout.Window(GetInstanceID(), rect, Draw, "Power: " + (title ?? ""));
        }

        void Draw(int id)
        {
            var inv = CultureInfo.InvariantCulture;
            var readings = Handlers(Parts()).Select(h => (handler: h, value: h.GetValue())).ToList();
            var counted = readings.Where(r => r.handler.Simulated).ToList();
            double production = counted.Where(r => r.value > 0 && r.handler.Producer).Sum(r => r.value);
            double consumption = counted.Where(r => r.value < 0 && r.handler.Consumer).Sum(r => r.value);
            GUILayout.Label("Net: " + (production + consumption).ToString("F2", inv) + " EC/s");
            GUILayout.Label("Production: " + production.ToString("F2", inv) + " EC/s, consumption: " + consumption.ToString("F2", inv) + " EC/s");
            foreach (var r in readings)
                GUILayout.Label(r.handler.PM.part.partInfo?.title + " (" + r.handler.PM.moduleName + "): " + (r.value == 0 ? 0 : r.value).ToString("F2", inv) + " EC/s");
            GUI.DragWindow();
        }
    }
}
