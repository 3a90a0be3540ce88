// Stand-in for the game: the game state and its save file, scenes and their loading rules (addons, scenario modules,
// vessels), difficulty parameters and their options menu, funds, reputation and facilities.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GameScenes { LOADING, LOADINGBUFFER, MAINMENU, SETTINGS, CREDITS, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION, PSYSTEM, MISSIONBUILDER }

public delegate void Callback();
public delegate void Callback<T>(T arg1);
public delegate void Callback<T, U>(T arg1, U arg2);
public delegate void Callback<T, U, V>(T arg1, U arg2, V arg3);

[Flags]
public enum ScenarioCreationOptions
{
    None = 0, AddToNewSandboxGames = 1, AddToNewScienceSandboxGames = 2, AddToNewCareerGames = 4,
    AddToExistingSandboxGames = 8, AddToExistingScienceSandboxGames = 16, AddToExistingCareerGames = 32,
    AddToNewGames = 7, AddToExistingGames = 56, AddToAllGames = 63
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPScenario : Attribute
{
    public readonly ScenarioCreationOptions createOptions;
    public readonly GameScenes[] tgtScenes;
    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes) { this.createOptions = createOptions; this.tgtScenes = tgtScenes; }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -1, MainMenu = 2, Settings = 3, Credits = 4, SpaceCentre = 5, EditorAny = 6, Flight = 7, TrackingStation = 8, PSystemSpawn = 9, EditorVAB = 6, EditorSPH = 6, FlightEditorAndKSC = 100, FlightAndKSC = 101, FlightAndEditor = 102, AllGameScenes = 103 }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
    /// <summary>
    /// Instantly, Settings, Credits and PSystemSpawn all reach the default case and give false, so
    /// addons with those startups never start in this stub. The game, by contrast, starts Instantly
    /// addons as soon as their assembly loads, and Settings and Credits addons in those scenes.
    /// </summary>
    public bool Runs(GameScenes scene)
    {
        switch (startup)
        {
            case Startup.EveryScene: return true;
            case Startup.MainMenu: return scene == GameScenes.MAINMENU;
            case Startup.SpaceCentre: return scene == GameScenes.SPACECENTER;
            case Startup.EditorAny: return scene == GameScenes.EDITOR;
            case Startup.Flight: return scene == GameScenes.FLIGHT;
            case Startup.TrackingStation: return scene == GameScenes.TRACKSTATION;
            case Startup.FlightEditorAndKSC: return scene == GameScenes.FLIGHT || scene == GameScenes.EDITOR || scene == GameScenes.SPACECENTER;
            case Startup.FlightAndKSC: return scene == GameScenes.FLIGHT || scene == GameScenes.SPACECENTER;
            case Startup.FlightAndEditor: return scene == GameScenes.FLIGHT || scene == GameScenes.EDITOR;
            case Startup.AllGameScenes: return scene == GameScenes.FLIGHT || scene == GameScenes.EDITOR || scene == GameScenes.SPACECENTER || scene == GameScenes.TRACKSTATION;
            default: return false;
        }
    }
}

/// <summary>The assemblies the game has loaded: their part modules, vessel modules, addons and scenario modules.</summary>
public static class AssemblyLoader
{
    public sealed class LoadedAssembly
    {
        public Assembly assembly;
        public string name;
    }
    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
    public static void Add(Assembly assembly)
    {
        if (loadedAssemblies.Any(a => a.assembly == assembly)) return;
        loadedAssemblies.Add(new LoadedAssembly { assembly = assembly, name = assembly.GetName().Name });
        foreach (var t in Types(assembly))
        {
            if (t.IsAbstract) continue;
            if (typeof(PartModule).IsAssignableFrom(t)) PartFactory.ModuleTypes[t.Name] = t;
            if (typeof(VesselModule).IsAssignableFrom(t) && !VesselModule.Types.Contains(t)) VesselModule.Types.Add(t);
        }
    }
    public static IEnumerable<Type> Types(Assembly a)
    {
        try { return a.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
    }
    public static IEnumerable<Type> AllTypes => loadedAssemblies.SelectMany(a => Types(a.assembly));
}

public class ScenarioModule : MonoBehaviour
{
    public Game game;
    public ProtoScenarioModule snapshot;
    protected void Awake() => OnAwake();
    public virtual void OnAwake() { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public void Load(ConfigNode node) { new BaseFieldList(this).Load(node); OnLoad(node); }
    public void Save(ConfigNode node) { foreach (var f in new BaseFieldList(this).Where(f => f.isPersistant)) node.SetValue(f.name, f.ToText(), true); OnSave(node); }
}

/// <summary>A scenario module's saved state in the game, and the scenes it runs in.</summary>
public class ProtoScenarioModule
{
    public string moduleName;
    public List<GameScenes> targetScenes = new List<GameScenes>();
    public ScenarioModule moduleRef;
    ConfigNode data;
    public ProtoScenarioModule(ConfigNode node)
    {
        data = node.CreateCopy();
        moduleName = node.GetValue("name");
        targetScenes = (node.GetValue("scene") ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out int i) ? (GameScenes)i : Enum.TryParse(s, out GameScenes g) ? g : GameScenes.LOADING).ToList();
    }
    public ConfigNode GetData() => data;
    internal void Store()
    {
        if (moduleRef == null) return;
        var node = new ConfigNode("SCENARIO");
        node.AddValue("name", moduleName);
        node.AddValue("scene", string.Join(", ", targetScenes.Select(s => ((int)s).ToString())));
        moduleRef.Save(node);
        data = node;
    }
    internal ScenarioModule Load(Game game, GameObject host)
    {
        var type = AssemblyLoader.AllTypes.FirstOrDefault(t => t.Name == moduleName && typeof(ScenarioModule).IsAssignableFrom(t));
        if (type == null) return null;
        moduleRef = (ScenarioModule)host.AddComponent(type);
        moduleRef.game = game;
        moduleRef.snapshot = this;
        moduleRef.Load(data);
        return moduleRef;
    }
}

public class FlightState
{
    public List<ProtoVessel> protoVessels = new List<ProtoVessel>();
    public double universalTime;
    public int activeVesselIdx = -1;
    public bool compatible = true;
    public FlightState() { }
    public FlightState(ConfigNode node, Game game)
    {
        double.TryParse(node.GetValue("UT"), NumberStyles.Float, CultureInfo.InvariantCulture, out universalTime);
        if (int.TryParse(node.GetValue("activeVessel"), out int a)) activeVesselIdx = a;
        foreach (var v in node.GetNodes("VESSEL")) protoVessels.Add(new ProtoVessel(v, game));
    }
    public void Save(ConfigNode node)
    {
        node.AddValue("UT", universalTime.ToString("R", CultureInfo.InvariantCulture));
        node.AddValue("activeVessel", activeVesselIdx);
        foreach (var v in protoVessels) v.Save(node.AddNode("VESSEL"));
    }
}

public class Game
{
    public enum Modes { SANDBOX, CAREER, SCENARIO, SCENARIO_NON_RESUMABLE, SCIENCE_SANDBOX, MISSION, MISSION_BUILDER }
    public string Title = "", Seed = "";
    public Modes Mode = Modes.SANDBOX;
    public GameParameters Parameters = new GameParameters();
    public KerbalRoster CrewRoster = new KerbalRoster();
    public FlightState flightState = new FlightState();
    public List<ProtoScenarioModule> scenarios = new List<ProtoScenarioModule>();
    public GameScenes startScene = GameScenes.SPACECENTER;
    public bool compatible = true;
    public ConfigNode config;
    public double UniversalTime => flightState.universalTime;

    public Game() { }
    public Game(ConfigNode root)
    {
        config = root;
        Title = root.GetValue("Title") ?? "";
        if (Enum.TryParse(root.GetValue("Mode"), out Modes m)) Mode = m;
        if (Enum.TryParse(root.GetValue("scene"), out GameScenes s)) startScene = s;
        Parameters = new GameParameters(root.GetNode("PARAMETERS") ?? new ConfigNode("PARAMETERS"));
        CrewRoster.Load(root.GetNode("ROSTER") ?? new ConfigNode("ROSTER"));
        flightState = new FlightState(root.GetNode("FLIGHTSTATE") ?? new ConfigNode("FLIGHTSTATE"), this);
        foreach (var n in root.GetNodes("SCENARIO")) scenarios.Add(new ProtoScenarioModule(n));
    }

    /// <summary>Takes in the live state (see Updated(GameScenes)) and returns a separate copy of the game as it now stands.</summary>
    public Game Updated()
    {
        Updated(HighLogic.LoadedScene);
        var node = new ConfigNode("GAME");
        Save(node);
        return new Game(node) { Title = Title };
    }
    /// <summary>Takes in the live state: loaded vessels backed up into their snapshots, scenario modules saved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Updated(GameScenes scene)
    {
        if (this != HighLogic.CurrentGame) return;
        flightState.universalTime = Planetarium.GetUniversalTime();
        foreach (var v in FlightGlobals.Vessels.Where(v => v.loaded)) v.BackupVessel();
        // Only a flight has an active vessel to take in; elsewhere the one to fly next stays as it is.
        var active = FlightGlobals.ActiveVessel;
        if (scene == GameScenes.FLIGHT) flightState.activeVesselIdx = active == null ? -1 : flightState.protoVessels.IndexOf(active.protoVessel);
        foreach (var s in scenarios) s.Store();
    }

    public void Save(ConfigNode root)
    {
        root.AddValue("Title", Title);
        root.AddValue("Mode", Mode.ToString());
        root.AddValue("scene", ((int)HighLogic.LoadedScene).ToString());
        Parameters.Save(root.AddNode("PARAMETERS"));
        foreach (var s in scenarios) root.AddNode(s.GetData().CreateCopy());
        flightState.Save(root.AddNode("FLIGHTSTATE"));
        CrewRoster.Save(root.AddNode("ROSTER"));
    }

    /// <summary>Adds saved-state records for every scenario type that this game should carry and lacks.</summary>
    internal void AddMissingScenarios()
    {
        foreach (var t in AssemblyLoader.AllTypes.Where(t => typeof(ScenarioModule).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var a = t.GetCustomAttribute<KSPScenario>();
            if (a == null || scenarios.Any(s => s.moduleName == t.Name)) continue;
            var mode = Mode == Modes.CAREER ? ScenarioCreationOptions.AddToExistingCareerGames
                : Mode == Modes.SCIENCE_SANDBOX ? ScenarioCreationOptions.AddToExistingScienceSandboxGames : ScenarioCreationOptions.AddToExistingSandboxGames;
            if ((a.createOptions & mode) == 0) continue;
            var node = new ConfigNode("SCENARIO");
            node.AddValue("name", t.Name);
            node.AddValue("scene", string.Join(", ", a.tgtScenes.Select(s => ((int)s).ToString())));
            scenarios.Add(new ProtoScenarioModule(node));
        }
    }
}

public static class HighLogic
{
    public static Game CurrentGame { get; set; }
    public static GameScenes LoadedScene { get; private set; } = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
    public static bool LoadedSceneIsGame => LoadedScene == GameScenes.FLIGHT || LoadedScene == GameScenes.EDITOR || LoadedScene == GameScenes.SPACECENTER || LoadedScene == GameScenes.TRACKSTATION;
    public static bool LoadedSceneHasPlanetarium => LoadedScene == GameScenes.FLIGHT || LoadedScene == GameScenes.TRACKSTATION;
    public static string SaveFolder = "default";
    public static GUISkin Skin { get; } = new GUISkin { name = "window skin" };
    public static UISkinDef UISkin { get; } = new UISkinDef { name = "MainMenuSkin" };
    static GameObject sceneRoot;
    // The game whose vessels and scenarios the loaded scene holds: a game loaded in its place does not take them in.
    static Game sceneGame;
    static readonly HashSet<Type> onceStarted = new HashSet<Type>();

    /// <summary>Loads a scene as the game does: the old scene's objects go, the game's scenario modules for the new scene
    /// load, the vessels come back (the active one loaded in flight), then the scene's addons start.</summary>
    public static void LoadScene(GameScenes scene)
    {
        // The whole scene change happens inside this call, and onLevelWasLoaded and
        // onLevelWasLoadedGUIReady fire before it returns. In the game, LoadScene only begins a
        // Unity scene load, and the new scene and these events arrive on later frames.
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        var game = CurrentGame;
        if (game != null && game == sceneGame && LoadedSceneIsGame) game.Updated();
        foreach (var v in FlightGlobals.Vessels.ToArray()) { if (v.loaded) v.Unload(); }
        foreach (var v in FlightGlobals.Vessels.ToArray()) UnityEngine.Object.Destroy(v.gameObject);
        FlightGlobals.Vessels.Clear();
        FlightGlobals.ClearActive();
        FlightGlobals.ready = false;
        InputLockManager.ClearControlLocks();
        PopupDialog.ClearAll();
        Engine.UnloadScene();
        Time.Load(2f);
        LoadedScene = scene;
        sceneGame = game;
        sceneRoot = new GameObject("_Scene " + scene);
        if (game != null && scene != GameScenes.MAINMENU)
        {
            Planetarium.SetUniversalTime(game.flightState.universalTime);
            foreach (var pv in game.flightState.protoVessels) FlightGlobals.AddVessel(pv.CreateVessel());
            game.AddMissingScenarios();
            var runner = new GameObject("ScenarioRunner");
            foreach (var proto in game.scenarios.Where(s => s.targetScenes.Contains(scene)))
            {
                try { proto.Load(game, runner); }
                catch (Exception e) { Debug.LogError("[ScenarioRunner] " + proto.moduleName + ": " + e); }
            }
            if (scene == GameScenes.FLIGHT) StartFlight(game);
        }
        foreach (var t in AssemblyLoader.AllTypes.Where(t => typeof(MonoBehaviour).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var a = t.GetCustomAttribute<KSPAddon>();
            if (a == null || !a.Runs(scene) || (a.once && onceStarted.Contains(t))) continue;
            if (a.once) onceStarted.Add(t);
            new GameObject(t.Name).AddComponent(t);
        }
        if (scene == GameScenes.FLIGHT || scene == GameScenes.SPACECENTER || scene == GameScenes.TRACKSTATION || scene == GameScenes.EDITOR)
            KSP.UI.Screens.ApplicationLauncher.Create();
        if (scene == GameScenes.EDITOR) EditorLogic.Create();
        if (scene == GameScenes.FLIGHT) FlightCamera.Create();
        GameEvents.onLevelWasLoaded.Fire(scene);
        GameEvents.onLevelWasLoadedGUIReady.Fire(scene);
    }

    // The active vessel loads, and with it every vessel within loading range on the same body.
    static void StartFlight(Game game)
    {
        // Only the stored active vessel is handed to SetActiveVessel, and ready is set at once.
        // Nothing here loads the other vessels around it, which the game loads when they come
        // within range of the active one.
        int index = game.flightState.activeVesselIdx;
        var active = index >= 0 && index < game.flightState.protoVessels.Count ? game.flightState.protoVessels[index].vesselRef : null;
        if (active == null) return;
        FlightGlobals.SetActiveVessel(active);
        FlightGlobals.ready = true;
    }
}

public enum SaveMode { OVERWRITE, APPEND, ABORT, BACKUP }

public static class GamePersistence
{
    /// <summary>The folder that holds the saves folder; the host sets it.</summary>
    public static string RootPath = ".";
    static string FolderOf(string saveFolder) => Path.Combine(RootPath, "saves", saveFolder ?? "");

    /// <summary>Writes the game to saves/FOLDER/NAME.sfs after taking in the live state; returns the file name.</summary>
    public static string SaveGame(Game game, string saveFileName, string saveFolder, SaveMode saveMode)
    {
        if (game == null) return "";
        string folder = FolderOf(saveFolder);
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, saveFileName + ".sfs");
        if (saveMode == SaveMode.ABORT && File.Exists(file)) return "";
        SaveTo(game, file);
        return saveFileName;
    }
    /// <summary>Writes the game, after taking in the live state, to the file as a GAME node.</summary>
    public static void SaveTo(Game game, string file)
    {
        game.Updated();
        var root = new ConfigNode("GAME");
        game.Save(root);
        GameEvents.onGameStateSave.Fire(root);
        var wrapper = new ConfigNode();
        wrapper.AddNode(root);
        File.WriteAllText(file, wrapper.ToString());
    }
    public static ConfigNode LoadSFSFile(string filename, string saveFolder)
    {
        var root = ConfigNode.Load(Path.Combine(FolderOf(saveFolder), filename + ".sfs"));
        return root?.GetNode("GAME");
    }
    public static Game LoadGame(string filename, string saveFolder, bool nullIfIncompatible, bool suppressIncompatibleMessage)
    {
        var node = LoadSFSFile(filename, saveFolder);
        return node == null ? null : LoadGameCfg(node, filename, nullIfIncompatible, suppressIncompatibleMessage);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Game LoadGameCfg(ConfigNode node, string gameName, bool nullIfIncompatible, bool suppressIncompatibleMessage)
    {
        // Both flags are ignored: every node loads into a game whose compatible flag stays true.
        // The game checks a save's version and, with nullIfIncompatible, gives null for a save it
        // cannot load.
        var game = new Game(node);
        GameEvents.onGameStateLoad.Fire(node);
        return game;
    }
}

public static class FlightDriver
{
    /// <summary>Makes the game current and starts a flight focused on its vessel at the index.</summary>
    public static void StartAndFocusVessel(Game game, int vesselIdx)
    {
        HighLogic.CurrentGame = game;
        game.flightState.activeVesselIdx = vesselIdx;
        HighLogic.LoadScene(GameScenes.FLIGHT);
    }
    /// <summary>Rolls a ship out to the launch pad of the home body: a new vessel from the craft, its crew seated as the
    /// manifest says, then a flight focused on it.</summary>
    public static void StartWithNewLaunch(ConfigNode craft, VesselCrewManifest manifest)
    {
        // The game's StartWithNewLaunch takes a craft file path, a flag URL and a launch site
        // name. This one takes an already parsed craft node and a manifest, so no flag or launch
        // site is chosen.
        var game = HighLogic.CurrentGame;
        var home = FlightGlobals.GetHomeBody();
        var node = new ConfigNode("VESSEL");
        node.AddValue("pid", Guid.NewGuid().ToString("N"));
        node.AddValue("persistentId", Part.NewPersistentId());
        node.AddValue("name", craft.GetValue("ship") ?? "Untitled Space Craft");
        node.AddValue("type", "Ship"); node.AddValue("sit", "PRELAUNCH"); node.AddValue("landed", "True");
        // Every launch gets these same latitude, longitude and altitude values, whereas the game
        // places the new vessel at the named launch site.
        node.AddValue("lat", "-0.0972"); node.AddValue("lon", "-74.5577"); node.AddValue("alt", "70");
        node.AddValue("lct", Planetarium.GetUniversalTime().ToString("R", CultureInfo.InvariantCulture));
        var orbit = node.AddNode("ORBIT");
        orbit.AddValue("REF", home?.flightGlobalsIndex ?? 0);
        // A ship the player launches is their own: discovery state -1.
        node.AddNode("DISCOVERY").AddValue("state", -1);
        foreach (var p in craft.GetNodes("PART"))
        {
            var part = node.AddNode("PART");
            var name = p.GetValue("name") ?? (p.GetValue("part") ?? "").Split('_')[0];
            part.AddValue("name", name);
            part.AddValue("uid", Part.NewFlightId());
            uint.TryParse((p.GetValue("part") ?? "").Split('_').Last(), out uint craftId);
            part.AddValue("mid", craftId);
            part.AddValue("persistentId", p.GetValue("persistentId") ?? Part.NewPersistentId().ToString());
            part.AddValue("parent", p.GetValue("parent") ?? "-1");
            foreach (var c in manifest?.PartManifests.FirstOrDefault(m => m.PartID == craftId)?.GetPartCrew() ?? Array.Empty<ProtoCrewMember>())
                if (c != null) { part.AddValue("crew", c.name); c.rosterStatus = ProtoCrewMember.RosterStatus.Assigned; }
            foreach (var m in p.GetNodes("MODULE")) part.AddNode(m.CreateCopy());
            foreach (var r in p.GetNodes("RESOURCE")) part.AddNode(r.CreateCopy());
        }
        var pv = new ProtoVessel(node, game);
        game.flightState.protoVessels.Add(pv);
        StartAndFocusVessel(game, game.flightState.protoVessels.Count - 1);
    }
    public static void StartAndFocusVessel(string save, int vesselIdx) => StartAndFocusVessel(GamePersistence.LoadGame(save, HighLogic.SaveFolder, true, false), vesselIdx);
}

public class GameParameters
{
    [Flags] public enum GameMode { SANDBOX = 1, CAREER = 2, SCIENCE = 4, SCENARIO = 8, SCENARIO_NON_RESUMABLE = 16, MISSION = 32, CUSTOM = 64, ANY = 127 }

    public abstract class ParameterNode
    {
        public abstract string Title { get; }
        /// <summary>Members that the options menu shows, with their UI attribute.</summary>
        internal IEnumerable<(PropertyInfo member, Attribute ui)> Members =>
            GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => (p, (Attribute)p.GetCustomAttribute<CustomParameterUI>() ?? (Attribute)p.GetCustomAttribute<CustomFloatParameterUI>() ?? (Attribute)p.GetCustomAttribute<CustomIntParameterUI>() ?? p.GetCustomAttribute<CustomStringParameterUI>()))
                .Where(x => x.Item2 != null);
        static bool Auto(Attribute ui) => ui is CustomParameterUI a ? a.autoPersistance : ui is CustomFloatParameterUI f ? f.autoPersistance : ui is CustomIntParameterUI i ? i.autoPersistance : ui is CustomStringParameterUI s && s.autoPersistance;
        public void Load(ConfigNode node)
        {
            foreach (var (m, ui) in Members.Where(x => Auto(x.ui) && x.member.CanWrite))
            {
                var text = node.GetValue(m.Name);
                var value = text == null ? null : BaseField.Parse(text, m.PropertyType);
                if (value != null) m.SetValue(this, value);
            }
            OnLoad(node);
        }
        public void Save(ConfigNode node)
        {
            foreach (var (m, ui) in Members.Where(x => Auto(x.ui)))
                node.SetValue(m.Name, ConfigNode.Format(m.GetValue(this)), true);
            OnSave(node);
        }
        public virtual void OnLoad(ConfigNode node) { }
        public virtual void OnSave(ConfigNode node) { }
    }

    public abstract class CustomParameterNode : ParameterNode
    {
        public abstract string Section { get; }
        public abstract string DisplaySection { get; }
        public abstract int SectionOrder { get; }
        public abstract GameMode GameMode { get; }
        public abstract bool HasPresets { get; }
        public virtual IList ValidValues(MemberInfo member) => null;
        public virtual bool Interactible(MemberInfo member, GameParameters parameters) => true;
        public virtual bool Enabled(MemberInfo member, GameParameters parameters) => true;
        public virtual void SetDifficultyPreset(Preset preset) { }
    }
    public enum Preset { Easy, Normal, Moderate, Hard, Custom }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class CustomParameterUI : Attribute
    {
        public string title, toolTip = "";
        public bool autoPersistance = true, newGameOnly;
        public GameMode gameMode = GameMode.ANY;
        public CustomParameterUI(string title) { this.title = title; }
    }
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class CustomFloatParameterUI : Attribute
    {
        public string title, toolTip = "", displayFormat = "N2";
        public float minValue, maxValue = 1;
        public int stepCount = 11;
        public bool asPercentage, autoPersistance = true, newGameOnly;
        public CustomFloatParameterUI(string title) { this.title = title; }
    }
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class CustomIntParameterUI : Attribute
    {
        public string title, toolTip = "";
        public int minValue, maxValue = 10, stepSize = 1;
        public bool autoPersistance = true, newGameOnly;
        public CustomIntParameterUI(string title) { this.title = title; }
    }
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class CustomStringParameterUI : Attribute
    {
        public string title, toolTip = "";
        public int lines = 1;
        public bool autoPersistance = true, newGameOnly;
        public CustomStringParameterUI(string title) { this.title = title; }
    }

    public class DifficultyParams : ParameterNode
    {
        public override string Title => "Difficulty";
        [CustomParameterUI("Enable CommNet")] public bool EnableCommNet { get; set; } = true;
        [CustomParameterUI("Allow negative currency")] public bool AllowNegativeCurrency { get; set; }
        [CustomParameterUI("Allow stock vessels")] public bool AllowStockVessels { get; set; }
    }
    public class CareerParams : ParameterNode
    {
        public override string Title => "Career";
        [CustomFloatParameterUI("Science rewards", maxValue = 10)] public float ScienceGainMultiplier { get; set; } = 1;
        [CustomFloatParameterUI("Funds rewards", maxValue = 10)] public float FundsGainMultiplier { get; set; } = 1;
        [CustomFloatParameterUI("Reputation rewards", maxValue = 10)] public float RepGainMultiplier { get; set; } = 1;
        [CustomFloatParameterUI("Starting funds", maxValue = 1e9f)] public float StartingFunds { get; set; } = 25000;
    }

    public DifficultyParams Difficulty = new DifficultyParams();
    public CareerParams Career = new CareerParams();
    readonly Dictionary<Type, CustomParameterNode> custom = new Dictionary<Type, CustomParameterNode>();
    ConfigNode customSaved = new ConfigNode("CUSTOM");

    public GameParameters() { }
    public GameParameters(ConfigNode node)
    {
        var d = node.GetNode("DIFFICULTY"); if (d != null) Difficulty.Load(d);
        var c = node.GetNode("CAREER"); if (c != null) Career.Load(c);
        customSaved = node.CreateCopy();
    }
    /// <summary>The custom parameter node of the type, made (and loaded from the saved parameters) on first use.</summary>
    public T CustomParams<T>() where T : CustomParameterNode => (T)CustomParams(typeof(T));
    public CustomParameterNode CustomParams(Type type)
    {
        if (custom.TryGetValue(type, out var p)) return p;
        p = (CustomParameterNode)Activator.CreateInstance(type);
        var saved = customSaved.GetNode(type.Name);
        if (saved != null) p.Load(saved);
        custom[type] = p;
        return p;
    }
    /// <summary>Every custom parameter type in the loaded assemblies, in section order.</summary>
    public IEnumerable<CustomParameterNode> AllCustom =>
        AssemblyLoader.AllTypes.Where(t => typeof(CustomParameterNode).IsAssignableFrom(t) && !t.IsAbstract)
            .Select(CustomParams).OrderBy(p => p.SectionOrder).ToList();
    public void Save(ConfigNode node)
    {
        Difficulty.Save(node.AddNode("DIFFICULTY"));
        Career.Save(node.AddNode("CAREER"));
        // Custom nodes never touched in this session keep their saved form; all go in name order.
        var names = customSaved.GetNodes().Select(n => n.name).Where(n => n != "DIFFICULTY" && n != "CAREER").Concat(custom.Keys.Select(t => t.Name)).Distinct().OrderBy(n => n, StringComparer.Ordinal);
        foreach (var name in names)
        {
            var touched = custom.FirstOrDefault(p => p.Key.Name == name).Value;
            if (touched != null) touched.Save(node.AddNode(name));
            else node.AddNode(customSaved.GetNode(name).CreateCopy());
        }
    }
}

/// <summary>The difficulty options menu: it edits a parameter set; accepting hands the edited set to the caller's
/// callback (which, in a running game, makes it the game's parameters) and then tells OnDifficultySettingsDismiss.</summary>
public class DifficultyOptionsMenu : MonoBehaviour
{
    bool isNewGame;
    GameParameters gPars, backupPars;
    Callback<GameParameters, bool> onDismiss;
    public static DifficultyOptionsMenu Instance { get; private set; }
    public GameParameters Parameters => gPars;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static DifficultyOptionsMenu Create(Game.Modes mode, GameParameters initialParams, bool newGame, Callback<GameParameters, bool> onDismissMenu, GameObject parent)
    {
        // The mode and parent arguments go unused: no UI is built, and Lines lists every custom
        // node whatever its GameMode. The game shows only the custom nodes whose GameMode takes in
        // the current game's mode.
        var menu = new GameObject("DifficultyOptionsMenu").AddComponent<DifficultyOptionsMenu>();
        menu.isNewGame = newGame;
        menu.gPars = initialParams;
        var copy = new ConfigNode();
        initialParams.Save(copy);
        menu.backupPars = new GameParameters(copy);
        menu.onDismiss = onDismissMenu;
        Instance = menu;
        return menu;
    }
    /// <summary>Opens the menu on the running game's parameters, as the pause menu's settings button does.</summary>
    public static DifficultyOptionsMenu OpenForCurrentGame()
    {
        var game = HighLogic.CurrentGame;
        return Create(game.Mode, game.Parameters, false, (p, accepted) => { if (accepted) game.Parameters = p; }, null);
    }
    /// <summary>Sets a parameter shown by the menu: SECTION.Member (a custom node's type name or Difficulty / Career).</summary>
    public bool Set(string node, string member, string value)
    {
        GameParameters.ParameterNode target = node == "Difficulty" ? gPars.Difficulty : node == "Career" ? gPars.Career
            : gPars.AllCustom.FirstOrDefault(p => p.GetType().Name == node);
        var m = target?.Members.FirstOrDefault(x => x.member.Name == member).member;
        if (m == null || !m.CanWrite) return false;
        if (target is GameParameters.CustomParameterNode c && !c.Interactible(m, gPars)) return false;
        var parsed = BaseField.Parse(value, m.PropertyType);
        if (parsed == null) return false;
        m.SetValue(target, parsed);
        return true;
    }
    /// <summary>Each page's title, then its settings: NODE.MEMBER = value, with the setting's title and tooltip.</summary>
    public IEnumerable<string> Lines()
    {
        foreach (GameParameters.ParameterNode n in new GameParameters.ParameterNode[] { gPars.Difficulty, gPars.Career }.Concat(gPars.AllCustom))
        {
            yield return "[" + n.Title + "]";
            foreach (var (m, ui) in n.Members)
                yield return n.GetType().Name + "." + m.Name + " = " + ConfigNode.Format(m.GetValue(n)) + Caption(ui, "title", " — ") + Caption(ui, "toolTip", ": ");
        }
    }
    static string Caption(Attribute ui, string field, string before)
    {
        string text = KSP.Localization.Localizer.Format((string)ui.GetType().GetField(field).GetValue(ui) ?? "");
        return text == "" ? "" : before + text;
    }
    public void Dismiss(bool accept)
    {
        Instance = null;
        onDismiss?.Invoke(accept ? gPars : backupPars, accept);
        GameEvents.OnDifficultySettingsDismiss.Fire(this, accept);
        Destroy(gameObject);
    }
}

public enum TransactionReasons
{
    None, ContractAdvance, ContractReward, ContractPenalty, VesselRollout, VesselRecovery, VesselLoss, VesselPurchase, StrategyInput,
    StrategyOutput, StrategySetup, ScienceTransmission, StructureRepair, StructureCollapse, StructureConstruction, RnDTechResearch,
    RnDPartPurchase, Cheating, CrewRecruited, ContractDecline, Progression, Strategies, Any
}
public enum Currency { Funds, Science, Reputation }

/// <summary>A currency change on its way in: listeners of OnCurrencyModifierQuery add their effects to it.</summary>
public class CurrencyModifierQuery
{
    public readonly TransactionReasons reason;
    readonly Dictionary<Currency, float> input = new Dictionary<Currency, float>(), delta = new Dictionary<Currency, float>();
    public CurrencyModifierQuery(TransactionReasons reason, float f0, float s0, float r0)
    {
        this.reason = reason;
        input[Currency.Funds] = f0; input[Currency.Science] = s0; input[Currency.Reputation] = r0;
        foreach (Currency c in Enum.GetValues(typeof(Currency))) delta[c] = 0;
    }
    public float GetInput(Currency c) => input[c];
    public float GetEffectDelta(Currency c) => delta[c];
    public void AddDelta(Currency c, float value) => delta[c] += value;
    public float GetTotal(Currency c) => input[c] + delta[c];
    public static CurrencyModifierQuery RunQuery(TransactionReasons reason, float f0, float s0, float r0)
    {
        var q = new CurrencyModifierQuery(reason, f0, s0, r0);
        GameEvents.OnCurrencyModifierQuery.Fire(q);
        return q;
    }
}

[KSPScenario(ScenarioCreationOptions.AddToNewCareerGames | ScenarioCreationOptions.AddToExistingCareerGames, GameScenes.FLIGHT, GameScenes.TRACKSTATION, GameScenes.SPACECENTER, GameScenes.EDITOR)]
public class Funding : ScenarioModule
{
    public static Funding Instance { get; private set; }
    double funds;
    public double Funds => funds;
    public override void OnAwake() { Instance = this; GameEvents.onVesselRecoveryProcessing.Add(OnRecovery); }
    protected void OnDestroy() { if (Instance == this) Instance = null; GameEvents.onVesselRecoveryProcessing.Remove(OnRecovery); }
    /// <summary>A recovered vessel's parts are paid back at their cost times the recovery factor.</summary>
    void OnRecovery(ProtoVessel pv, KSP.UI.Screens.MissionRecoveryDialog dialog, float factor)
    {
        double value = pv.protoPartSnapshots.Sum(p => (double)(p.partInfo?.cost ?? 0)) * factor;
        if (value > 0) AddFunds(value, TransactionReasons.VesselRecovery);
        if (dialog == null) return;
        dialog.fundsEarned = value;
        dialog.totalFunds = funds;
    }
    public override void OnLoad(ConfigNode node) =>
        funds = double.TryParse(node.GetValue("funds"), NumberStyles.Float, CultureInfo.InvariantCulture, out double f) ? f : HighLogic.CurrentGame?.Parameters.Career.StartingFunds ?? 0;
    public override void OnSave(ConfigNode node) => node.SetValue("funds", funds.ToString("R", CultureInfo.InvariantCulture), true);

    /// <summary>Adds funds after the currency modifiers have their say; funds never fall below the floor that the
    /// difficulty allows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddFunds(double value, TransactionReasons reason)
    {
        CurrencyModifierQuery query = new CurrencyModifierQuery(reason, (float)value, 0f, 0f);
        GameEvents.OnCurrencyModifierQuery.Fire(query);
        double change = value + query.GetEffectDelta(Currency.Funds);
        double minimum = HighLogic.CurrentGame != null && HighLogic.CurrentGame.Parameters.Difficulty.AllowNegativeCurrency ? double.MinValue : 0d;
        funds = Math.Max(minimum, funds + change);
        GameEvents.OnFundsChanged.Fire(funds, reason);
    }
}

[KSPScenario(ScenarioCreationOptions.AddToNewCareerGames | ScenarioCreationOptions.AddToExistingCareerGames, GameScenes.FLIGHT, GameScenes.TRACKSTATION, GameScenes.SPACECENTER, GameScenes.EDITOR)]
public class Reputation : ScenarioModule
{
    public static Reputation Instance { get; private set; }
    float rep;
    public float reputation => rep;
    public static float CurrentRep => Instance?.rep ?? 0;
    public override void OnAwake() => Instance = this;
    protected void OnDestroy() { if (Instance == this) Instance = null; }
    public override void OnLoad(ConfigNode node) => float.TryParse(node.GetValue("rep"), NumberStyles.Float, CultureInfo.InvariantCulture, out rep);
    public override void OnSave(ConfigNode node) => node.SetValue("rep", rep.ToString("R", CultureInfo.InvariantCulture), true);
    public void SetReputation(float value, TransactionReasons reason)
    {
        rep = Math.Max(-1000, Math.Min(1000, value));
        GameEvents.OnReputationChanged.Fire(rep, reason);
    }
    public void AddReputation(float value, TransactionReasons reason) => SetReputation(rep + value, reason);
}

public enum SpaceCenterFacility { Administration, AstronautComplex, LaunchPad, MissionControl, ResearchAndDevelopment, Runway, SpaceplaneHangar, TrackingStation, VehicleAssemblyBuilding }

/// <summary>Facility levels (0 to 1); every facility starts at the top level unless the host sets it.</summary>
public static class ScenarioUpgradeableFacilities
{
    public static readonly Dictionary<SpaceCenterFacility, float> Levels = new Dictionary<SpaceCenterFacility, float>();
    /// <summary>
    /// A facility with no entry reads 1 in every game mode, whereas in the game a new career starts
    /// each facility at its lowest level.
    /// </summary>
    public static float GetFacilityLevel(SpaceCenterFacility facility) => Levels.TryGetValue(facility, out float l) ? l : 1f;
}

/// <summary>What facility levels allow: EVA is possible from the astronaut complex's second level on, anywhere outside
/// the home atmosphere only from the last.</summary>
public class GameVariables
{
    public static GameVariables Instance { get; } = new GameVariables();
    public bool UnlockedEVA(float astronautComplexLevel) => astronautComplexLevel > 0;
    public bool EVAIsPossible(bool evaUnlocked, Vessel v) =>
        evaUnlocked && (ScenarioUpgradeableFacilities.GetFacilityLevel(SpaceCenterFacility.AstronautComplex) >= 0.5f || v == null || v.mainBody == FlightGlobals.GetHomeBody() && (v.Landed || v.Splashed));
}

public static class GameSettings
{
    public static float UI_SCALE = 1f;
    public static float UI_SCALE_APPS = 1f;
}

[Flags]
public enum ControlTypes : ulong
{
    None = 0, PITCH = 1, ROLL = 2, YAW = 4, THROTTLE = 8, STAGING = 16, KEYBOARD = 1UL << 20, MAIN_MENU = 1UL << 21, EDITOR_UI = 1UL << 22,
    KSC_UI = 1UL << 23, EDITOR_LOCK = 1UL << 24, EDITOR_GIZMO_TOOLS = 1UL << 25, PARTCOUNT_WARNING = 1UL << 26, ALL_SHIP_CONTROLS = 31, All = ulong.MaxValue
}

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static ControlTypes SetControlLock(ControlTypes locks, string lockID) { lockStack[lockID] = locks; return locks; }
    public static void RemoveControlLock(string lockID) => lockStack.Remove(lockID);
    public static void ClearControlLocks() => lockStack.Clear();
    public static bool IsLocked(ControlTypes type) => lockStack.Values.Any(l => (l & type) != 0);
    public static ControlTypes GetControlLock(string lockID) => lockStack.TryGetValue(lockID, out var l) ? l : ControlTypes.None;
}

public static class MapView
{
    public static bool MapIsEnabled { get; set; }
}

/// <summary>The flight camera: the game's cameras exist in flight, though nothing is drawn.</summary>
public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch { get; private set; }
    public Camera mainCamera;
    internal static void Create()
    {
        var go = new GameObject("FlightCamera");
        fetch = go.AddComponent<FlightCamera>();
        foreach (var name in new[] { "GalaxyCamera", "Camera ScaledSpace", "Camera 01", "Camera 00" })
        {
            var cam = new GameObject(name).AddComponent<Camera>();
            cam.transform.SetParent(go.transform, false);
            if (name == "Camera 00") { cam.tag = "MainCamera"; fetch.mainCamera = cam; }
        }
    }
    /// <summary>How far the camera stays behind the active vessel.</summary>
    public float Distance = 10f;
    /// <summary>The camera follows the active vessel: Distance metres behind its root part (along the world's -z), looking at it.</summary>
    protected void LateUpdate()
    {
        var v = FlightGlobals.ActiveVessel;
        if (v == null || !v.loaded) return;
        transform.position = (v.rootPart != null ? v.rootPart.transform.position : v.transform.position) - Vector3.forward * Distance;
        transform.rotation = Quaternion.identity;
    }
    protected void OnDestroy() { if (fetch == this) fetch = null; }
}

public static class LayerUtil
{
    public static int DefaultEquivalent => 1 << 0 | 1 << 15 | 1 << 19 | 1 << 23;
}
