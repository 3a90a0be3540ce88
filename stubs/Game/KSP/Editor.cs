// Stand-in for the game: the editor with its ship under construction and crew manifest, the launch sites, and the
// checks that run before a launch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The ship being built: its parts and name. SaveShip writes it in the craft format: `ship = NAME` and a PART
/// node per part (name, `part = name_id`, persistentId, parent index, `sym` index of each symmetry counterpart, MODULE
/// and RESOURCE nodes).</summary>
public class ShipConstruct
{
    public string shipName = "Untitled Space Craft";
    public List<Part> parts = new List<Part>();

    public ConfigNode SaveShip()
    {
        var root = new ConfigNode("ShipConstruct");
        root.AddValue("ship", shipName);
        foreach (var p in parts)
        {
            var n = root.AddNode("PART");
            n.AddValue("name", p.partInfo?.name ?? p.partName);
            n.AddValue("part", (p.partInfo?.name ?? p.partName) + "_" + p.craftID);
            n.AddValue("persistentId", p.persistentId);
            n.AddValue("parent", p.parent == null ? -1 : parts.IndexOf(p.parent));
            foreach (var s in p.symmetryCounterparts) n.AddValue("sym", parts.IndexOf(s));
            foreach (var m in p.Modules) m.Save(n.AddNode("MODULE"));
            foreach (var r in p.Resources) r.Save(n.AddNode("RESOURCE"));
        }
        return root;
    }

    /// <summary>The ship's cost: each part's catalogue cost (full tanks included) plus what its modules add
    /// (IPartCostModifier); the resources on board are the fuel cost, the rest is the dry cost.</summary>
    public float GetShipCosts(out float dryCost, out float fuelCost)
    {
        dryCost = fuelCost = 0;
        foreach (var p in parts)
        {
            float cost = p.partInfo?.cost ?? 0;
            dryCost += cost - (float)p.Resources.Sum(r => r.maxAmount * (r.info?.unitCost ?? 0))
                + p.Modules.OfType<IPartCostModifier>().Sum(m => m.GetModuleCost(cost, ModifierStagingSituation.CURRENT));
            fuelCost += (float)p.Resources.Sum(r => r.amount * (r.info?.unitCost ?? 0));
        }
        return dryCost + fuelCost;
    }
    /// <summary>The ship's mass in tonnes: each part's own mass plus what its modules add (IPartMassModifier) and its
    /// resources.</summary>
    public float GetTotalMass() => parts.Sum(p => p.mass + p.Modules.OfType<IPartMassModifier>().Sum(m => m.GetModuleMass(p.mass, ModifierStagingSituation.CURRENT))
        + (float)p.Resources.Sum(r => r.amount * (r.info?.density ?? 0)));
}

/// <summary>The seats of one crewed part, by the part's craft id; an empty seat is null.</summary>
public class PartCrewManifest
{
    public uint PartID;
    readonly ProtoCrewMember[] seats;
    public PartCrewManifest(uint partID, int capacity) { PartID = partID; seats = new ProtoCrewMember[Math.Max(0, capacity)]; }
    public ProtoCrewMember[] GetPartCrew() => (ProtoCrewMember[])seats.Clone();
    public bool AddCrewToOpenSeat(ProtoCrewMember crew)
    {
        int seat = Array.IndexOf(seats, null);
        if (crew == null || seat < 0) return false;
        seats[seat] = crew;
        return true;
    }
    public bool RemoveCrew(ProtoCrewMember crew)
    {
        int seat = Array.IndexOf(seats, crew);
        if (crew == null || seat < 0) return false;
        seats[seat] = null;
        return true;
    }
}

/// <summary>Who sits where in a ship about to launch.</summary>
public class VesselCrewManifest
{
    public List<PartCrewManifest> PartManifests = new List<PartCrewManifest>();
    public List<ProtoCrewMember> GetAllCrew(bool includeNulls) => PartManifests.SelectMany(p => p.GetPartCrew()).Where(c => includeNulls || c != null).ToList();
    /// <summary>Empty seats for every crewed part of a craft (its PART nodes, with capacities from the part catalogue).</summary>
    public static VesselCrewManifest FromConfigNode(ConfigNode craft)
    {
        var manifest = new VesselCrewManifest();
        foreach (var n in craft?.GetNodes("PART") ?? Array.Empty<ConfigNode>())
        {
            string part = n.GetValue("part") ?? "";
            int cut = part.LastIndexOf('_');
            var info = PartLoader.getPartInfoByName(n.GetValue("name") ?? (cut > 0 ? part.Substring(0, cut) : part));
            int.TryParse(info?.partConfig?.GetValue("CrewCapacity"), out int capacity);
            uint.TryParse(cut > 0 ? part.Substring(cut + 1) : "", out uint id);
            if (capacity > 0) manifest.PartManifests.Add(new PartCrewManifest(id, capacity));
        }
        return manifest;
    }
}

/// <summary>The ship headed for launch, and the crew manifest of the ship in the editor. The launch itself is not the
/// editor's: once the checks pass, the craft and its manifest go to LaunchHandler.</summary>
public static class ShipConstruction
{
    public static ConfigNode ShipConfig;
    public static VesselCrewManifest ShipManifest;
    public static Callback<ConfigNode, VesselCrewManifest> LaunchHandler = FlightDriver.StartWithNewLaunch;
    internal static void Launch(ConfigNode craft, VesselCrewManifest manifest)
    {
        if (LaunchHandler == null) { Debug.LogError("[ShipConstruction] No launch handler: the ship stays where it is."); return; }
        LaunchHandler(craft, manifest);
    }
}

/// <summary>The editor of the EDITOR scene: the ship being built, its crew, its undo states, and its launch.</summary>
public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch { get; private set; }
    public ShipConstruct ship = new ShipConstruct();
    /// <summary>How many copies of a part are placed at once (symmetry mode; 1 places a single part).</summary>
    public int symmetryCount = 1;
    readonly List<ConfigNode> backups = new List<ConfigNode>();
    public IReadOnlyList<ConfigNode> Backups => backups;

    public static void Create() => new GameObject("EditorLogic").AddComponent<EditorLogic>();
    protected void Awake()
    {
        fetch = this;
        ShipConstruction.ShipManifest = new VesselCrewManifest();
    }
    protected void OnDestroy() { if (fetch == this) fetch = null; }

    /// <summary>Takes an undo state of the ship.</summary>
    public void SetBackup() => backups.Add(ship.SaveShip());

    /// <summary>Adds a part of the type to the ship, attached to the root part, with symmetryCount - 1 counterparts
    /// beside it; their modules start in the editor and onEditorShipModified fires. Null when no part has that name.</summary>
    public Part AddPart(string partName)
    {
        var info = PartLoader.getPartInfoByName(partName);
        if (info == null) return null;
        var root = ship.parts.FirstOrDefault();
        var placed = Enumerable.Range(0, root == null ? 1 : Math.Max(1, symmetryCount)).Select(_ => Place(info, root)).ToList();
        foreach (var p in placed) p.symmetryCounterparts.AddRange(placed.Where(o => o != p));
        StartParts(placed);
        return placed[0];
    }
    Part Place(AvailablePart info, Part parent)
    {
        var part = PartFactory.Create(info);
        part.craftID = part.flightID;
        part.transform.SetParent(transform, false);
        part.parent = parent;
        part.parent?.children.Add(part);
        ship.parts.Add(part);
        if (part.CrewCapacity > 0) ShipConstruction.ShipManifest.PartManifests.Add(new PartCrewManifest(part.craftID, part.CrewCapacity));
        return part;
    }
    void StartParts(List<Part> parts)
    {
        foreach (var m in parts.SelectMany(p => p.Modules).ToArray()) m.OnStart(PartModule.StartState.Editor);
        foreach (var m in parts.SelectMany(p => p.Modules).ToArray()) m.OnStartFinished(PartModule.StartState.Editor);
        GameEvents.onEditorShipModified.Fire(ship);
    }

    /// <summary>Replaces the ship with a saved craft (SaveShip's format): its parts with their parents, symmetry,
    /// module values and resources, an empty crew manifest. A craft naming a part type that is not installed is not
    /// loaded (false).</summary>
    public bool LoadShip(ConfigNode craft)
    {
        var nodes = craft?.GetNodes("PART") ?? Array.Empty<ConfigNode>();
        var infos = nodes.Select(n => PartLoader.getPartInfoByName(n.GetValue("name") ?? KSPUtil.GetPartName(n.GetValue("part")))).ToArray();
        if (nodes.Length == 0 || infos.Contains(null)) { Debug.LogError("[EditorLogic] The craft has missing parts and cannot be loaded."); return false; }
        foreach (var p in ship.parts) Destroy(p.gameObject);
        ship = new ShipConstruct { shipName = craft.GetValue("ship") ?? "Untitled Space Craft" };
        ShipConstruction.ShipManifest = new VesselCrewManifest();
        var parts = infos.Select(info => Place(info, null)).ToList();
        for (int i = 0; i < nodes.Length; i++)
        {
            var part = parts[i];
            if (int.TryParse(nodes[i].GetValue("parent"), out int parent) && parent >= 0 && parent < parts.Count && parent != i) { part.parent = parts[parent]; part.parent.children.Add(part); }
            foreach (var s in nodes[i].GetValues("sym")) if (int.TryParse(s, out int sym) && sym >= 0 && sym < parts.Count && sym != i) part.symmetryCounterparts.Add(parts[sym]);
            var saved = nodes[i].GetNodes("MODULE");
            for (int m = 0; m < saved.Length; m++)
            {
                string name = saved[m].GetValue("name");
                var module = m < part.Modules.Count && part.Modules[m].moduleName == name ? part.Modules[m] : part.Modules[name];
                module?.Load(saved[m]);
            }
            foreach (var r in nodes[i].GetNodes("RESOURCE")) part.Resources.Get(r.GetValue("name"))?.Load(r);
        }
        StartParts(parts);
        return true;
    }

    /// <summary>Seats an available kerbal in an open seat of the part (leaving any other seat of this ship);
    /// onEditorShipCrewModified fires.</summary>
    public bool AssignCrew(ProtoCrewMember crew, Part part)
    {
        var manifest = ShipConstruction.ShipManifest;
        var seats = manifest.PartManifests.FirstOrDefault(p => p.PartID == part?.craftID);
        if (crew == null || crew.rosterStatus != ProtoCrewMember.RosterStatus.Available || seats == null || !seats.GetPartCrew().Contains(null) && !seats.GetPartCrew().Contains(crew)) return false;
        foreach (var p in manifest.PartManifests) p.RemoveCrew(crew);
        seats.AddCrewToOpenSeat(crew);
        GameEvents.onEditorShipCrewModified.Fire(manifest);
        return true;
    }

    /// <summary>The launch button: the ship and its manifest become the ship to launch, then the pre-flight checks run.</summary>
    public void LaunchVessel()
    {
        ShipConstruction.ShipConfig = ship.SaveShip();
        new PreFlightCheck(proceedWithVesselLaunch, null).Run();
    }
    void proceedWithVesselLaunch() => ShipConstruction.Launch(ShipConstruction.ShipConfig, ShipConstruction.ShipManifest);
}

/// <summary>A launch site of the space centre: it launches a saved craft file with a crew manifest, after the checks.</summary>
public class LaunchSiteFacility
{
    string fileName;
    VesselCrewManifest crewManifest;
    public void Launch(string craftFile, VesselCrewManifest manifest)
    {
        fileName = craftFile; crewManifest = manifest;
        new PreFlightCheck(proceedWithLaunch, null).Run();
    }
    void proceedWithLaunch() => ShipConstruction.Launch(ConfigNode.Load(fileName), crewManifest);
}

public static class PreFlightTests
{
    public interface IPreFlightTest
    {
        bool Test();
        string GetWarningTitle();
        string GetWarningDescription();
        string GetProceedOption();
        string GetAbortOption();
    }
}

/// <summary>The checks before a launch. The tests run in turn; a failing one shows its warning as a dialog whose
/// proceed option (when it has one) carries on with the next test and whose abort option stops the launch.
/// OnComplete runs once every test has passed or been overridden.</summary>
public class PreFlightCheck
{
    readonly List<PreFlightTests.IPreFlightTest> tests = new List<PreFlightTests.IPreFlightTest>();
    readonly Callback OnComplete, OnAbort;
    int next;
    public PreFlightCheck(Callback onComplete, Callback onAbort) { OnComplete = onComplete; OnAbort = onAbort; }
    public void AddTest(PreFlightTests.IPreFlightTest test) { if (test != null) tests.Add(test); }
    public void Run() { next = 0; RunTests(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RunTests()
    {
        while (next < tests.Count)
        {
            var test = tests[next];
            if (test.Test()) { next++; continue; }
            var options = new List<DialogGUIBase>();
            string proceed = test.GetProceedOption(), abort = test.GetAbortOption();
            if (proceed != null) options.Add(new DialogGUIButton(proceed, () => { next++; RunTests(); }));
            if (abort != null) options.Add(new DialogGUIButton(abort, () => OnAbort?.Invoke()));
            PopupDialog.SpawnPopupDialog(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new MultiOptionDialog("PreFlightCheck",
                test.GetWarningDescription(), test.GetWarningTitle(), HighLogic.UISkin, options.ToArray()), false, HighLogic.UISkin);
            return;
        }
        OnComplete?.Invoke();
    }
}
