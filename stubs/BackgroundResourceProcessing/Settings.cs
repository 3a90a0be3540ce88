// Replacement of the background-resource mod: its settings, from the BACKGROUND_RESOURCE_PROCESSING nodes of every
// GameData folder (a value read later wins).
namespace BackgroundResourceProcessing
{
    public static class Settings
    {
        /// <summary>Log each solution of the solver: the rates it chose and when the next inventory empties or fills.</summary>
        public static bool DebugLogging;

        public static void Load()
        {
            DebugLogging = false;
            foreach (var node in GameDatabase.Instance.GetConfigNodes("BACKGROUND_RESOURCE_PROCESSING"))
                if (bool.TryParse(node.GetValue("DebugLogging"), out bool on)) DebugLogging = on;
        }
    }

    /// <summary>Reads the settings once, at the main menu.</summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class SettingsLoader : UnityEngine.MonoBehaviour
    {
        protected void Awake() => Settings.Load();
    }
}
