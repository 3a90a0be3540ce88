// Replacement of the power-readout mod (DynamicBatteryStorage): its settings and the list of part modules it reads,
// from the DYNAMICBATTERYSTORAGE and DYNAMICBATTERYSTORAGE_HANDLER nodes of every GameData folder.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DynamicBatteryStorage
{
    public enum ResourcesSupported { Power, Heat }

    /// <summary>Which handler reads a part module, what the reading stands for, and the handler's own settings.</summary>
    public class HandlerModuleData
    {
        public string handledModule = "";
        public string handlerModuleName = "";
        public ResourcesSupported resourceType = ResourcesSupported.Power;
        public bool consumer, producer, continuous = true, simulated = true;
        public HandlerConfiguration config = new HandlerConfiguration();

        public HandlerModuleData(ConfigNode node)
        {
            handledModule = node.GetValue("handledModule") ?? "";
            handlerModuleName = node.GetValue("handlerModuleName") ?? "";
            if (Enum.TryParse(node.GetValue("resourceType"), out ResourcesSupported type)) resourceType = type;
            bool.TryParse(node.GetValue("consumer"), out consumer);
            bool.TryParse(node.GetValue("producer"), out producer);
            if (node.HasValue("continuous")) bool.TryParse(node.GetValue("continuous"), out continuous);
            if (node.HasValue("simulated")) bool.TryParse(node.GetValue("simulated"), out simulated);
            var c = node.GetNode("HANDLER_CONFIG");
            if (c != null) config = new HandlerConfiguration(c);
        }
    }

    /// <summary>For a handler that reads a module's fields: the field read in the editor and in flight, each times
    /// its scalar.</summary>
    public class HandlerConfiguration
    {
        public string editorFieldName = "", flightFieldName = "";
        public double editorValueScalar = 1, flightValueScalar = 1;

        public HandlerConfiguration() { }
        public HandlerConfiguration(ConfigNode node)
        {
            var inv = CultureInfo.InvariantCulture;
            editorFieldName = node.GetValue("editorFieldName") ?? "";
            flightFieldName = node.GetValue("flightFieldName") ?? "";
            if (node.HasValue("editorValueScalar")) double.TryParse(node.GetValue("editorValueScalar"), NumberStyles.Float, inv, out editorValueScalar);
            if (node.HasValue("flightValueScalar")) double.TryParse(node.GetValue("flightValueScalar"), NumberStyles.Float, inv, out flightValueScalar);
        }
    }

    public static class Settings
    {
        /// <summary>Whether the readout runs at all.</summary>
        public static bool Enabled;
        public static List<HandlerModuleData> HandlerPartModuleData = new List<HandlerModuleData>();

        public static void Load()
        {
            Enabled = false;
            foreach (var node in GameDatabase.Instance.GetConfigNodes("DYNAMICBATTERYSTORAGE"))
                if (bool.TryParse(node.GetValue("Enabled"), out bool on)) Enabled = on;
            HandlerPartModuleData = new List<HandlerModuleData>();
            foreach (var node in GameDatabase.Instance.GetConfigNodes("DYNAMICBATTERYSTORAGE_HANDLER"))
                HandlerPartModuleData.Add(new HandlerModuleData(node));
            UnityEngine.Debug.Log("[DynamicBatteryStorage] Enabled=" + Enabled + ", " + HandlerPartModuleData.Count + " module handlers.");
        }
    }

    /// <summary>Reads the settings once, at the main menu.</summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class SettingsLoader : UnityEngine.MonoBehaviour
    {
        protected void Awake() => Settings.Load();
    }
}
