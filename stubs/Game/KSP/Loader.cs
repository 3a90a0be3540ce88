// Stand-in for the game's loading screen: reads the GameData folders, then builds the resource definitions, the
// bodies, the part upgrades and the part catalogue (each part type with its prefab) from their config nodes.
using System;
using System.Globalization;
using System.Linq;

public static class GameLoader
{
    public static void Load(params string[] gameDataFolders)
    {
        foreach (var folder in gameDataFolders) GameDatabase.Instance.LoadFolder(folder);
        PartResourceLibrary.Instance.Load(GameDatabase.Instance.GetConfigNodes("RESOURCE_DEFINITION"));
        FlightGlobals.LoadBodies(GameDatabase.Instance.GetConfigNodes("BODY"));
        PartUpgradeManager.Handler.Load(GameDatabase.Instance.GetConfigNodes("PARTUPGRADE"));
        foreach (var url in GameDatabase.Instance.GetConfigs("PART"))
        {
            var n = url.config;
            string name = (n.GetValue("name") ?? "").Replace('_', '.');
            if (name == "" || PartLoader.getPartInfoByName(name) != null) continue;
            var info = new AvailablePart
            {
                name = name, title = n.GetValue("title") ?? name, description = n.GetValue("description") ?? "",
                manufacturer = n.GetValue("manufacturer") ?? "", TechRequired = n.GetValue("TechRequired") ?? "",
                category = n.GetValue("category") ?? "", partConfig = n, partUrl = url.url
            };
            float.TryParse(n.GetValue("cost"), NumberStyles.Float, CultureInfo.InvariantCulture, out info.cost);
            int.TryParse(n.GetValue("entryCost"), out info.entryCost);
            PartLoader.LoadedPartsList.Add(info);
            try { info.partPrefab = PartFactory.Create(info, true); }
            catch (Exception e) { UnityEngine.Debug.LogError("[PartLoader] " + name + ": " + e); }
        }
    }
}
