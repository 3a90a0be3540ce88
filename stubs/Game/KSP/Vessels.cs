// Stand-in for the game: vessels loaded and unloaded, their saved snapshots, crew and roster, EVA, and the part factory
// that builds parts from the part catalogue.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game's vessel model: a Vessel is either loaded, with live Part objects, or
/// unloaded, held by a ProtoVessel snapshot built from part, module and resource snapshots that
/// read and write ConfigNode values. ProtoVessel.CreateVessel makes the unloaded vessel and
/// attaches one of each VesselModule type. Vessel.Load rebuilds the parts through
/// ProtoPartSnapshot.Load and PartFactory. Unload and BackupVessel turn the parts back into a
/// snapshot, which takes the old one's place in the game's flight state. In the flight scene,
/// FlightGlobals keeps the vessel list and loads or unloads vessels by distance whenever the active
/// vessel changes. Crew objects live in KerbalRoster, and the part snapshots that seat them hold
/// those same objects by reference.
/// </summary>
public enum VesselType { Debris, SpaceObject, Unknown, Probe, Relay, Rover, Lander, Ship, Plane, Station, Base, EVA, Flag, DeployedScienceController, DeployedSciencePart, DroppedPart, DeployedGroundPart }

public class VesselModule : MonoBehaviour
{
    public Vessel vessel;
    public Vessel Vessel => vessel;
    protected virtual void OnAwake() { }
    protected virtual void OnStart() { }
    protected virtual void OnLoad(ConfigNode node) { }
    protected virtual void OnSave(ConfigNode node) { }
    public virtual void OnLoadVessel() { }
    public virtual void OnUnloadVessel() { }
    public void Load(ConfigNode node) { BaseFieldListOf(this).Load(node); OnLoad(node); }
    public void Save(ConfigNode node) { node.AddValue("name", GetType().Name); foreach (var f in BaseFieldListOf(this).Where(f => f.isPersistant)) node.AddValue(f.name, f.ToText()); OnSave(node); }
    static BaseFieldList BaseFieldListOf(object o) => new BaseFieldList(o);
    /// <summary>Vessel module types found in the loaded assemblies; each vessel gets one of each.</summary>
    public static readonly List<Type> Types = new List<Type>();
}

public class OrbitSnapshot
{
    public int ReferenceBodyIndex;
    public double semiMajorAxis, eccentricity, inclination, LAN, argOfPeriapsis, meanAnomalyAtEpoch, epoch;
    public OrbitSnapshot(Orbit o)
    {
        ReferenceBodyIndex = o.referenceBody?.flightGlobalsIndex ?? 0; semiMajorAxis = o.semiMajorAxis; eccentricity = o.eccentricity;
        inclination = o.inclination; LAN = o.LAN; argOfPeriapsis = o.argumentOfPeriapsis; meanAnomalyAtEpoch = o.meanAnomalyAtEpoch; epoch = o.epoch;
    }
    public Orbit Load() => new Orbit(inclination, eccentricity, semiMajorAxis, LAN, argOfPeriapsis, meanAnomalyAtEpoch, epoch,
        FlightGlobals.Bodies.FirstOrDefault(b => b.flightGlobalsIndex == ReferenceBodyIndex));
}

namespace CommNet
{
public class CommNetVessel : VesselModule
{
    public event Action OnNetworkUpdate;
    bool home = true;
    /// <summary>
    /// Here the link is only a flag set through SetHome, plus an antenna check when CommNet is
    /// enabled; in the game it comes from the CommNet network's path search.
    /// </summary>
    public bool IsConnectedHome => home && (HighLogic.CurrentGame?.Parameters?.Difficulty.EnableCommNet != true || vessel?.HasAntenna() == true);
    public bool IsConnected => IsConnectedHome;
    /// <summary>
    /// This stub gives only 1 or 0, while the game gives a strength that varies between 0 and 1
    /// with the quality of the link.
    /// </summary>
    public double SignalStrength => IsConnectedHome ? 1 : 0;
    /// <summary>Sets the home link, as the network's path search would, and tells listeners.</summary>
    public void SetHome(bool connected) { home = connected; OnNetworkUpdate?.Invoke(); }
}
}

public class Vessel : MonoBehaviour, ITargetable
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }
    public Guid id = Guid.NewGuid();
    public uint persistentId;
    public string vesselName = "";
    public VesselType vesselType = VesselType.Ship;
    public bool loaded, packed;
    public List<Part> parts = new List<Part>();
    public ProtoVessel protoVessel;
    public CelestialBody mainBody;
    public Orbit orbit;
    public Situations situation = Situations.ORBITING;
    public bool Landed, Splashed;
    public double altitude, latitude, longitude, staticPressurekPa, solarFlux, lastUT, missionTime, launchTime, externalTemperature = 290;
    public bool directSunlight;
    public KerbalEVA evaController;
    public Part rootPart;
    public CommNet.CommNetVessel Connection;
    public List<VesselModule> vesselModules = new List<VesselModule>();
    /// <summary>The vessel's orientation in the world frame; parts keep their place in it.</summary>
    public Quaternion attitude = Quaternion.identity;
    public bool isEVA => vesselType == VesselType.EVA;
    public bool isActiveVessel => FlightGlobals.ActiveVessel == this;
    public string GetDisplayName() => vesselName;
    public string GetName() => vesselName;
    public Vessel GetVessel() => this;

    public List<ProtoCrewMember> GetVesselCrew() => loaded
        ? parts.Where(p => p.State != PartStates.DEAD).SelectMany(p => p.protoModuleCrew).ToList()
        : protoVessel?.GetVesselCrew() ?? new List<ProtoCrewMember>();
    public int GetCrewCount() => GetVesselCrew().Count;
    public int GetCrewCapacity() => loaded ? parts.Sum(p => p.CrewCapacity) : protoVessel?.protoPartSnapshots.Sum(p => p.partInfo?.partPrefab?.CrewCapacity ?? 0) ?? 0;

    public void RemoveCrew(ProtoCrewMember crew)
    {
        if (loaded) foreach (var p in parts) if (p.protoModuleCrew.Contains(crew)) p.RemoveCrewmember(crew);
        if (protoVessel != null) foreach (var p in protoVessel.protoPartSnapshots) p.RemoveCrew(crew);
        CrewListChanged();
    }
    internal void CrewListChanged() => GameEvents.onVesselCrewWasModified.Fire(this);

    public T FindVesselModuleImplementing<T>() where T : class => vesselModules.OfType<T>().FirstOrDefault();
    public T FindPartModuleImplementing<T>() where T : class => parts.SelectMany(p => p.Modules.OfType<T>()).FirstOrDefault();
    public List<T> FindPartModulesImplementing<T>() where T : class => parts.SelectMany(p => p.Modules.OfType<T>()).ToList();
    internal bool HasAntenna() => loaded ? parts.Any(p => p.Modules.OfType<ModuleDataTransmitter>().Any())
        : protoVessel?.protoPartSnapshots.Any(p => p.modules.Any(m => m.moduleName == nameof(ModuleDataTransmitter))) == true;

    /// <summary>Called when the vessel is built from its parts; mods patch it to act on a fresh vessel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(bool fromShipAssembly = false, bool preCreate = false, bool orbit = true, bool setActiveVessel = true)
    {
        // This stub only sets the root part and each part's vessel, unlike the game's Initialize,
        // which does much more setup of the new vessel.
        rootPart = parts.FirstOrDefault();
        foreach (var p in parts) p.vessel = this;
    }

    /// <summary>The vessel is destroyed: its crew die, it leaves the game, and onVesselDestroy fires.</summary>
    public void Die()
    {
        foreach (var c in GetVesselCrew().ToArray()) c.Die();
        foreach (var p in parts.ToArray()) { p.State = PartStates.DEAD; Destroy(p.gameObject); }
        parts.Clear();
        FlightGlobals.RemoveVessel(this);
        GameEvents.onVesselDestroy.Fire(this);
        Destroy(gameObject);
    }
    /// <summary>The vessel is recovered: onVesselRecovered fires with its snapshot, its crew go back to the roster as
    /// available, and it leaves the game.</summary>
    public void Recover()
    {
        var pv = loaded ? BackupVessel() : protoVessel;
        GameEvents.onVesselRecovered.Fire(pv, false);
        // This stub raises each surviving crew member one level per recovery after a flight. The
        // game instead adds experience from each kerbal's flight log and derives the level from
        // that experience.
        foreach (var c in pv.GetVesselCrew()) if (c.rosterStatus != ProtoCrewMember.RosterStatus.Dead) { c.rosterStatus = ProtoCrewMember.RosterStatus.Available; c.seat = null; c.seatIdx = -1; }
        // Crew home from a flight (not from the launch pad) have gained experience: a level, up to the fifth.
        if (pv.situation != Situations.PRELAUNCH)
            foreach (var c in pv.GetVesselCrew()) if (c.rosterStatus != ProtoCrewMember.RosterStatus.Dead && c.type == ProtoCrewMember.KerbalType.Crew && c.experienceLevel < 5) c.LevelUp();
        foreach (var p in parts.ToArray()) Destroy(p.gameObject);
        parts.Clear();
        loaded = false;
        FlightGlobals.RemoveVessel(this);
        Destroy(gameObject);
    }
    /// <summary>The first stage fires on the launch pad: the vessel leaves PRELAUNCH and onLaunch fires.</summary>
    public void Launch()
    {
        if (situation != Situations.PRELAUNCH) return;
        situation = Situations.LANDED;
        launchTime = Planetarium.GetUniversalTime();
        GameEvents.onLaunch.Fire(new EventReport(FlightEvents.LAUNCH, rootPart, vesselName));
    }
    internal void RemovePart(Part p)
    {
        parts.Remove(p);
        if (parts.Count == 0 && loaded) Die();
        else GameEvents.onVesselWasModified.Fire(this);
    }

    /// <summary>Position in the fixed frame at UT: on the surface for a landed vessel, on its orbit otherwise.</summary>
    public Vector3d AbsolutePosition(double ut)
    {
        if (mainBody == null) return Vector3d.zero;
        if (Landed || Splashed || orbit == null) return mainBody.AbsolutePositionAt(ut) + mainBody.GetSurfaceNVector(latitude, longitude) * (mainBody.Radius + altitude);
        return mainBody.AbsolutePositionAt(ut) + orbit.getRelativePositionAtUT(ut);
    }

    /// <summary>Works out the vessel's place, situation, pressure and sunlight at UT, and moves its parts there.</summary>
    public void PlaceInWorld(double ut)
    {
        if (mainBody == null) return;
        var abs = AbsolutePosition(ut);
        var rel = abs - mainBody.AbsolutePositionAt(ut);
        double r = rel.magnitude;
        if (!(Landed || Splashed) && orbit != null)
        {
            altitude = r - mainBody.Radius;
            latitude = Math.Asin(rel.z / Math.Max(r, 1e-9)) * 180 / Math.PI;
            longitude = Math.Atan2(rel.y, rel.x) * 180 / Math.PI;
            situation = altitude < mainBody.atmosphereDepth && mainBody.atmosphere ? Situations.FLYING
                : orbit.eccentricity >= 1 ? Situations.ESCAPING : orbit.PeA < 0 ? Situations.SUB_ORBITAL : Situations.ORBITING;
        }
        else situation = Splashed ? Situations.SPLASHED : situation == Situations.PRELAUNCH ? Situations.PRELAUNCH : Situations.LANDED;
        staticPressurekPa = mainBody.GetPressure(altitude);
        var world = abs - FlightGlobals.Origin;
        transform.position = (Vector3)world;
        transform.rotation = attitude;
    }

    /// <summary>Turns the vessel (as its reaction wheels would) so the reference transform's forward axis faces the
    /// world point, keeping the transform's up axis as near as it can; the parts turn with it.</summary>
    public void PointAt(Transform reference, Vector3d worldPoint)
    {
        var inVessel = Quaternion.Inverse(transform.rotation) * reference.rotation;
        var direction = worldPoint - (Vector3d)reference.position;
        attitude = Quaternion.LookRotation((Vector3)direction.normalized, reference.up) * Quaternion.Inverse(inVessel);
        transform.rotation = attitude;
    }

    // ---- loading and unloading ----

    /// <summary>Builds live parts from the saved snapshot and starts their modules (as the game does near the active vessel).</summary>
    public void Load()
    {
        if (loaded || protoVessel == null) return;
        var scene = HighLogic.LoadedSceneIsEditor ? PartModule.StartState.Editor : StartStateOf();
        parts = protoVessel.protoPartSnapshots.Select(s => s.Load(this)).ToList();
        for (int i = 0; i < parts.Count; i++)
        {
            int parent = protoVessel.protoPartSnapshots[i].parentIndex;
            if (parent >= 0 && parent < parts.Count && parent != i) { parts[i].parent = parts[parent]; parts[parent].children.Add(parts[i]); }
        }
        loaded = true; packed = false;
        evaController = parts.Select(p => p.FindModuleImplementing<KerbalEVA>()).FirstOrDefault(e => e != null);
        Initialize(false, false, true, false);
        FlightGlobals.UpdatePositions();
        foreach (var p in parts) foreach (var m in p.Modules.ToArray()) m.OnStart(scene);
        foreach (var p in parts) foreach (var m in p.Modules.ToArray()) m.OnStartFinished(scene);
        foreach (var vm in vesselModules) vm.OnLoadVessel();
        GameEvents.onVesselLoaded.Fire(this);
    }
    PartModule.StartState StartStateOf() =>
        situation == Situations.PRELAUNCH ? PartModule.StartState.PreLaunch : Landed ? PartModule.StartState.Landed : Splashed ? PartModule.StartState.Splashed
        : situation == Situations.ORBITING || situation == Situations.ESCAPING ? PartModule.StartState.Orbital : situation == Situations.SUB_ORBITAL ? PartModule.StartState.SubOrbital : PartModule.StartState.Flying;

    /// <summary>Saves the live parts into a fresh snapshot, which replaces the old one.</summary>
    public ProtoVessel BackupVessel()
    {
        if (!loaded) return protoVessel;
        var backup = new ProtoVessel(this);
        if (protoVessel != null)
        {
            int index = HighLogic.CurrentGame?.flightState.protoVessels.IndexOf(protoVessel) ?? -1;
            if (index >= 0) HighLogic.CurrentGame.flightState.protoVessels[index] = backup;
        }
        protoVessel = backup;
        return backup;
    }

    /// <summary>Backs the parts up into the snapshot and removes them from the scene.</summary>
    public void Unload()
    {
        if (!loaded) return;
        GameEvents.onVesselGoOnRails.Fire(this);
        BackupVessel();
        foreach (var vm in vesselModules) vm.OnUnloadVessel();
        foreach (var p in parts) Destroy(p.gameObject);
        parts = new List<Part>();
        loaded = false; packed = true; evaController = null;
        GameEvents.onVesselUnloaded.Fire(this);
    }
    /// <summary>
    /// This stub only sets the flag and fires the event; in the game, going on rails also takes the
    /// parts out of the physics simulation.
    /// </summary>
    public void GoOnRails() { packed = true; GameEvents.onVesselGoOnRails.Fire(this); }
    public void GoOffRails() { packed = false; GameEvents.onVesselGoOffRails.Fire(this); }
}

public class ProtoPartResourceSnapshot
{
    public string resourceName;
    public PartResourceDefinition definition;
    public double amount, maxAmount;
    public bool flowState = true;
    public ProtoPartResourceSnapshot(ConfigNode n)
    {
        resourceName = n.GetValue("name");
        definition = PartResourceLibrary.Instance.GetDefinition(resourceName);
        double.TryParse(n.GetValue("amount"), NumberStyles.Float, CultureInfo.InvariantCulture, out amount);
        double.TryParse(n.GetValue("maxAmount"), NumberStyles.Float, CultureInfo.InvariantCulture, out maxAmount);
        if (bool.TryParse(n.GetValue("flowState"), out bool f)) flowState = f;
    }
    public ProtoPartResourceSnapshot(PartResource r)
    {
        resourceName = r.resourceName; definition = r.info; amount = r.amount; maxAmount = r.maxAmount; flowState = r.flowState;
    }
    public void Save(ConfigNode n)
    {
        n.AddValue("name", resourceName); n.AddValue("amount", amount); n.AddValue("maxAmount", maxAmount); n.AddValue("flowState", flowState);
    }
}

public class ProtoPartModuleSnapshot
{
    public string moduleName;
    public ConfigNode moduleValues;
    public PartModule moduleRef;
    public ProtoPartModuleSnapshot(ConfigNode node)
    {
        moduleValues = node;
        moduleName = node.GetValue("name");
    }
    public ProtoPartModuleSnapshot(PartModule module)
    {
        moduleName = module.moduleName;
        moduleRef = module;
        moduleValues = new ConfigNode("MODULE");
        module.Save(moduleValues);
    }
    public void Save(ConfigNode node) => moduleValues.CopyTo(node);
}

public class ProtoPartSnapshot
{
    public string partName;
    public AvailablePart partInfo;
    public Part partPrefab => partInfo?.partPrefab;
    public Part partRef;
    public uint flightID, persistentId, craftID;
    public int parentIndex = -1;
    public int resourcePriorityOffset;
    public PartStates state = PartStates.IDLE;
    public ProtoVessel pVesselRef;
    public List<ProtoPartModuleSnapshot> modules = new List<ProtoPartModuleSnapshot>();
    public List<ProtoPartResourceSnapshot> resources = new List<ProtoPartResourceSnapshot>();
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public List<string> protoCrewNames = new List<string>();

    public ProtoPartSnapshot(ConfigNode n, ProtoVessel vessel, Game game)
    {
        pVesselRef = vessel;
        partName = n.GetValue("name");
        partInfo = PartLoader.getPartInfoByName(partName);
        uint.TryParse(n.GetValue("uid"), out flightID);
        uint.TryParse(n.GetValue("persistentId"), out persistentId);
        uint.TryParse(n.GetValue("mid"), out craftID);
        if (int.TryParse(n.GetValue("parent"), out int parent)) parentIndex = parent;
        int.TryParse(n.GetValue("resPri"), out resourcePriorityOffset);
        if (Enum.TryParse(n.GetValue("state"), out PartStates s)) state = s;
        foreach (var name in n.GetValues("crew"))
        {
            protoCrewNames.Add(name);
            var crew = game?.CrewRoster[name];
            if (crew != null) protoModuleCrew.Add(crew);
        }
        foreach (var m in n.GetNodes("MODULE")) modules.Add(new ProtoPartModuleSnapshot(m));
        foreach (var r in n.GetNodes("RESOURCE")) resources.Add(new ProtoPartResourceSnapshot(r));
        // A part saved without modules or resources (a new craft, a hand-made save) has those of its part type.
        var prefab = partInfo?.partPrefab;
        if (prefab == null) return;
        if (modules.Count == 0)
            foreach (var m in prefab.Modules)
            {
                ProtoPartModuleSnapshot saved;
                try { saved = new ProtoPartModuleSnapshot(m); }
                catch (Exception) { saved = new ProtoPartModuleSnapshot(partInfo.partConfig.GetNodes("MODULE").First(c => c.GetValue("name") == m.moduleName).CreateCopy()); }
                saved.moduleRef = null;
                modules.Add(saved);
            }
        if (resources.Count == 0) resources.AddRange(prefab.Resources.Select(r => new ProtoPartResourceSnapshot(r)));
    }
    public ProtoPartSnapshot(Part p, ProtoVessel vessel)
    {
        pVesselRef = vessel; partRef = p;
        partName = p.partInfo?.name ?? p.partName; partInfo = p.partInfo;
        flightID = p.flightID; persistentId = p.persistentId; craftID = p.craftID; resourcePriorityOffset = p.resourcePriorityOffset; state = p.State;
        parentIndex = p.parent == null ? -1 : p.vessel.parts.IndexOf(p.parent);
        protoModuleCrew = p.protoModuleCrew.ToList();
        protoCrewNames = protoModuleCrew.Select(c => c.name).ToList();
        modules = p.Modules.Select(m => new ProtoPartModuleSnapshot(m)).ToList();
        resources = p.Resources.Select(r => new ProtoPartResourceSnapshot(r)).ToList();
    }
    public void RemoveCrew(ProtoCrewMember crew) { protoModuleCrew.Remove(crew); protoCrewNames.Remove(crew.name); }
    public void RemoveCrew(string name) { protoModuleCrew.RemoveAll(c => c.name == name); protoCrewNames.Remove(name); }
    public void Save(ConfigNode n)
    {
        n.AddValue("name", partName); n.AddValue("uid", flightID); n.AddValue("mid", craftID); n.AddValue("persistentId", persistentId);
        n.AddValue("parent", parentIndex); n.AddValue("resPri", resourcePriorityOffset); n.AddValue("state", state.ToString());
        foreach (var c in protoModuleCrew) n.AddValue("crew", c.name);
        foreach (var m in modules) m.Save(n.AddNode("MODULE"));
        foreach (var r in resources) r.Save(n.AddNode("RESOURCE"));
    }

    /// <summary>Builds the live part: a new part of its type with the saved ids, crew, resources and module values.</summary>
    public Part Load(Vessel vessel)
    {
        var part = PartFactory.Create(partInfo);
        part.vessel = vessel;
        part.transform.SetParent(vessel.transform, false);
        part.flightID = flightID; part.persistentId = persistentId; part.craftID = craftID; part.resourcePriorityOffset = resourcePriorityOffset;
        part.State = state == PartStates.DEAD ? PartStates.DEAD : PartStates.ACTIVE;
        foreach (var c in protoModuleCrew) { part.protoModuleCrew.Add(c); c.seatIdx = part.protoModuleCrew.Count - 1; c.KerbalInventoryModule = ModuleInventoryPart.ForKerbal(c, part); }
        foreach (var r in resources)
        {
            var live = part.Resources.Get(r.resourceName);
            if (live == null) { live = new PartResource { part = part, resourceName = r.resourceName, info = r.definition }; part.Resources.Add(live); }
            live.amount = r.amount; live.maxAmount = r.maxAmount; live.flowState = r.flowState;
        }
        // Saved modules are matched to the part's modules by position, and by name where the positions differ.
        for (int i = 0; i < modules.Count; i++)
        {
            var m = i < part.Modules.Count && part.Modules[i].moduleName == modules[i].moduleName ? part.Modules[i] : part.Modules[modules[i].moduleName];
            if (m == null) continue;
            modules[i].moduleRef = m;
            m.snapshot = modules[i];
            m.Load(modules[i].moduleValues);
        }
        partRef = part;
        return part;
    }
}

public class ProtoVessel
{
    public Guid vesselID;
    public uint persistentId;
    public string vesselName = "";
    public VesselType vesselType = VesselType.Ship;
    public Vessel.Situations situation = Vessel.Situations.ORBITING;
    public bool landed, splashed;
    public double latitude, longitude, altitude, lastUT, missionTime, launchTime;
    public int rootIndex;
    public OrbitSnapshot orbitSnapShot;
    public List<ProtoPartSnapshot> protoPartSnapshots = new List<ProtoPartSnapshot>();
    public Vessel vesselRef;
    public ConfigNode discoveryInfo = new ConfigNode("DISCOVERY");
    public ConfigNode vesselModules = new ConfigNode("VESSELMODULES");
    public Quaternion rotation = Quaternion.identity;

    public ProtoVessel(ConfigNode n, Game game)
    {
        var c = CultureInfo.InvariantCulture;
        vesselID = Guid.TryParse(n.GetValue("pid"), out Guid g) ? g : Guid.NewGuid();
        uint.TryParse(n.GetValue("persistentId"), out persistentId);
        vesselName = n.GetValue("name") ?? "";
        if (Enum.TryParse(n.GetValue("type"), out VesselType t)) vesselType = t;
        if (Enum.TryParse(n.GetValue("sit"), out Vessel.Situations s)) situation = s;
        bool.TryParse(n.GetValue("landed"), out landed); bool.TryParse(n.GetValue("splashed"), out splashed);
        double.TryParse(n.GetValue("lat"), NumberStyles.Float, c, out latitude); double.TryParse(n.GetValue("lon"), NumberStyles.Float, c, out longitude);
        double.TryParse(n.GetValue("alt"), NumberStyles.Float, c, out altitude); double.TryParse(n.GetValue("lastUT"), NumberStyles.Float, c, out lastUT);
        double.TryParse(n.GetValue("met"), NumberStyles.Float, c, out missionTime); double.TryParse(n.GetValue("lct"), NumberStyles.Float, c, out launchTime);
        int.TryParse(n.GetValue("root"), out rootIndex);
        if (n.GetValue("rot") is string rot)
        {
            var q = rot.Split(',').Select(x => float.Parse(x, c)).ToArray();
            if (q.Length == 4) rotation = new Quaternion(q[0], q[1], q[2], q[3]);
        }
        var orbit = n.GetNode("ORBIT");
        if (orbit != null) orbitSnapShot = new OrbitSnapshot(Orbit.Parse(orbit, FlightGlobals.GetBodyByName));
        foreach (var p in n.GetNodes("PART")) protoPartSnapshots.Add(new ProtoPartSnapshot(p, this, game));
        discoveryInfo = n.GetNode("DISCOVERY")?.CreateCopy() ?? discoveryInfo;
        vesselModules = n.GetNode("VESSELMODULES")?.CreateCopy() ?? vesselModules;
    }

    public ProtoVessel(Vessel v)
    {
        vesselRef = v; vesselID = v.id; persistentId = v.persistentId; vesselName = v.vesselName; vesselType = v.vesselType;
        situation = v.situation; landed = v.Landed; splashed = v.Splashed; latitude = v.latitude; longitude = v.longitude; altitude = v.altitude;
        lastUT = Planetarium.GetUniversalTime(); missionTime = v.missionTime; launchTime = v.launchTime; rotation = v.attitude;
        if (v.orbit != null) orbitSnapShot = new OrbitSnapshot(v.orbit);
        protoPartSnapshots = v.parts.Select(p => new ProtoPartSnapshot(p, this)).ToList();
        discoveryInfo = v.protoVessel?.discoveryInfo ?? discoveryInfo;
        foreach (var vm in v.vesselModules) vm.Save(vesselModules.AddNode(vm.GetType().Name));
    }

    public List<ProtoCrewMember> GetVesselCrew() => protoPartSnapshots.SelectMany(p => p.protoModuleCrew).ToList();

    public void Save(ConfigNode n)
    {
        var c = CultureInfo.InvariantCulture;
        n.AddValue("pid", vesselID.ToString("N")); n.AddValue("persistentId", persistentId); n.AddValue("name", vesselName);
        n.AddValue("type", vesselType.ToString()); n.AddValue("sit", situation.ToString()); n.AddValue("landed", landed); n.AddValue("splashed", splashed);
        n.AddValue("lat", latitude); n.AddValue("lon", longitude); n.AddValue("alt", altitude); n.AddValue("lastUT", lastUT);
        n.AddValue("met", missionTime); n.AddValue("lct", launchTime); n.AddValue("root", rootIndex);
        n.AddValue("rot", string.Join(",", new[] { rotation.x, rotation.y, rotation.z, rotation.w }.Select(x => x.ToString("R", c))));
        if (orbitSnapShot != null) orbitSnapShot.Load().Save(n.AddNode("ORBIT"));
        foreach (var p in protoPartSnapshots) p.Save(n.AddNode("PART"));
        n.AddNode(discoveryInfo.CreateCopy());
        n.AddNode(vesselModules.CreateCopy());
    }

    /// <summary>Creates the vessel object (unloaded) that stands for this snapshot in the game.</summary>
    public Vessel CreateVessel()
    {
        var go = new GameObject(vesselName);
        var v = go.AddComponent<Vessel>();
        v.id = vesselID; v.persistentId = persistentId; v.vesselName = vesselName; v.vesselType = vesselType; v.situation = situation;
        v.Landed = landed; v.Splashed = splashed; v.latitude = latitude; v.longitude = longitude; v.altitude = altitude;
        v.lastUT = lastUT; v.missionTime = missionTime; v.launchTime = launchTime; v.attitude = rotation;
        v.orbit = orbitSnapShot?.Load();
        v.mainBody = v.orbit?.referenceBody ?? FlightGlobals.Bodies.FirstOrDefault(b => b.flightGlobalsIndex == (orbitSnapShot?.ReferenceBodyIndex ?? -1)) ?? FlightGlobals.GetHomeBody();
        v.protoVessel = this;
        v.packed = true;
        vesselRef = v;
        foreach (var type in VesselModule.Types)
        {
            var vm = (VesselModule)go.AddComponent(type);
            vm.vessel = v;
            v.vesselModules.Add(vm);
            var saved = vesselModules.GetNode(type.Name);
            if (saved != null) vm.Load(saved);
        }
        v.Connection = v.FindVesselModuleImplementing<CommNet.CommNetVessel>();
        return v;
    }
}

public class ProtoCrewMember
{
    public enum KerbalType { Crew, Applicant, Unowned, Tourist }
    public enum RosterStatus { Available, Assigned, Dead, Missing }
    public enum Gender { Male, Female }
    public string name;
    public string trait = "Pilot";
    public int experienceLevel;
    public float experience, courage = 0.5f, stupidity = 0.5f;
    public KerbalType type = KerbalType.Crew;
    public RosterStatus rosterStatus = RosterStatus.Available;
    public Gender gender;
    public uint persistentID;
    public bool inactive, veteran, isBadass;
    public double inactiveTimeEnd;
    public Part seat;
    public int seatIdx = -1;
    public ConfigNode InventoryNode = new ConfigNode("INVENTORY");
    public ModuleInventoryPart KerbalInventoryModule;
    static uint nextId = 100;

    public ProtoCrewMember(KerbalType type, string name) { this.type = type; this.name = name; persistentID = ++nextId; }
    public ProtoCrewMember(ConfigNode n)
    {
        name = n.GetValue("name");
        trait = n.GetValue("trait") ?? "Pilot";
        int.TryParse(n.GetValue("lvl") ?? n.GetValue("experienceLevel"), out experienceLevel);
        float.TryParse(n.GetValue("exp"), NumberStyles.Float, CultureInfo.InvariantCulture, out experience);
        if (Enum.TryParse(n.GetValue("type"), out KerbalType t)) type = t;
        if (Enum.TryParse(n.GetValue("state"), out RosterStatus s)) rosterStatus = s;
        if (Enum.TryParse(n.GetValue("gender"), out Gender g)) gender = g;
        persistentID = uint.TryParse(n.GetValue("persistentId"), out uint id) ? id : ++nextId;
        bool.TryParse(n.GetValue("inactive"), out inactive);
        InventoryNode = n.GetNode("INVENTORY")?.CreateCopy() ?? InventoryNode;
    }
    public void Save(ConfigNode n)
    {
        n.AddValue("name", name); n.AddValue("gender", gender.ToString()); n.AddValue("type", type.ToString()); n.AddValue("trait", trait);
        n.AddValue("lvl", experienceLevel); n.AddValue("exp", experience); n.AddValue("state", rosterStatus.ToString());
        n.AddValue("persistentId", persistentID); n.AddValue("inactive", inactive);
        n.AddNode(InventoryNode.CreateCopy());
    }
    public string displayName => name;
    public string GetLocalizedTrait() => trait;
    public override string ToString() => name;

    /// <summary>Whether the kerbal's trait (an EXPERIENCE_TRAIT node) grants the effect.</summary>
    public bool HasEffect(string effectName) =>
        GameDatabase.Instance.GetConfigNodes("EXPERIENCE_TRAIT").Where(t => t.GetValue("name") == trait)
            .SelectMany(t => t.GetNodes("EFFECT")).Any(e => e.GetValue("name") == effectName);
    public bool HasEffect<T>() where T : Experience.ExperienceEffect => HasEffect(typeof(T).Name);

    /// <summary>The kerbal dies: dead on the roster, and onKerbalStatusChange fires.</summary>
    public void Die()
    {
        var old = rosterStatus;
        rosterStatus = RosterStatus.Dead;
        GameEvents.onKerbalStatusChange.Fire(this, old, rosterStatus);
    }
    public void ChangeName(string newName)
    {
        string old = name;
        name = newName;
        GameEvents.onKerbalNameChanged.Fire(this, old, newName);
    }
    /// <summary>Raises the level by one; onKerbalLevelUp fires.</summary>
    public void LevelUp()
    {
        experienceLevel++;
        GameEvents.onKerbalLevelUp.Fire(this);
    }
    public void SaveInventory(ModuleInventoryPart inventory)
    {
        InventoryNode = new ConfigNode("INVENTORY");
        inventory?.SaveTo(InventoryNode);
    }
}

public class KerbalRoster
{
    readonly List<ProtoCrewMember> crew = new List<ProtoCrewMember>();
    public IEnumerable<ProtoCrewMember> Kerbals(params ProtoCrewMember.KerbalType[] types) =>
        types == null || types.Length == 0 ? crew.ToList() : crew.Where(c => types.Contains(c.type)).ToList();
    public IEnumerable<ProtoCrewMember> Kerbals(ProtoCrewMember.KerbalType type, params ProtoCrewMember.RosterStatus[] status) =>
        crew.Where(c => c.type == type && (status.Length == 0 || status.Contains(c.rosterStatus))).ToList();
    public IEnumerable<ProtoCrewMember> Crew => Kerbals(ProtoCrewMember.KerbalType.Crew);
    public int Count => crew.Count;
    public bool Exists(string name) => crew.Any(c => c.name == name);
    public ProtoCrewMember this[string name] => crew.FirstOrDefault(c => c.name == name);
    public ProtoCrewMember this[int index] => crew[index];
    /// <summary>Adds a kerbal; onKerbalAdded and onKerbalAddComplete fire.</summary>
    public void AddCrewMember(ProtoCrewMember member)
    {
        if (member == null || Exists(member.name)) return;
        crew.Add(member);
        GameEvents.onKerbalAdded.Fire(member);
        GameEvents.onKerbalAddComplete.Fire(member);
    }
    /// <summary>Hires a kerbal of the trait at the astronaut complex: a new crew member, available.</summary>
    public ProtoCrewMember Hire(string name, string trait)
    {
        if (string.IsNullOrEmpty(name) || Exists(name)) return null;
        var member = new ProtoCrewMember(ProtoCrewMember.KerbalType.Crew, name) { trait = trait, rosterStatus = ProtoCrewMember.RosterStatus.Available };
        AddCrewMember(member);
        return member;
    }
    public void Remove(ProtoCrewMember member)
    {
        if (crew.Remove(member)) GameEvents.onKerbalRemoved.Fire(member);
    }
    internal void Load(ConfigNode roster)
    {
        foreach (var n in roster.GetNodes("KERBAL")) { var k = new ProtoCrewMember(n); if (!Exists(k.name)) crew.Add(k); }
    }
    internal void Save(ConfigNode roster)
    {
        foreach (var k in crew) k.Save(roster.AddNode("KERBAL"));
    }
}

public static partial class FlightGlobals
{
    public static readonly List<Vessel> Vessels = new List<Vessel>();
    public static List<Vessel> VesselsLoaded => Vessels.Where(v => v.loaded).ToList();
    public static List<Vessel> VesselsUnloaded => Vessels.Where(v => !v.loaded).ToList();
    public static Vessel ActiveVessel { get; private set; }
    public static bool ready { get; set; }
    public static FlightGlobalsFetch fetch { get; } = new FlightGlobalsFetch();
    public class FlightGlobalsFetch
    {
        public ITargetable VesselTarget { get; set; }
        public Vessel activeVessel => ActiveVessel;
    }
    public static Vessel FindVessel(Guid id) => Vessels.FirstOrDefault(v => v.id == id);
    public static void AddVessel(Vessel v) { if (!Vessels.Contains(v)) Vessels.Add(v); }
    internal static void RemoveVessel(Vessel v)
    {
        Vessels.Remove(v);
        HighLogic.CurrentGame?.flightState.protoVessels.Remove(v.protoVessel);
        if (ActiveVessel == v) ActiveVessel = null;
    }
    /// <summary>Makes the vessel active: it loads if it was not, and onVesselChange fires.</summary>
    public static void SetActiveVessel(Vessel v)
    {
        if (v == null) return;
        ActiveVessel = v;
        if (HighLogic.LoadedSceneIsFlight)
        {
            // Vessels load within 2.5 km of the active one on its body, and unload beyond.
            double ut = Planetarium.GetUniversalTime();
            var here = v.AbsolutePosition(ut);
            // This stub uses one 2500 m distance both to load and to unload; the game uses
            // separate load and unload ranges, set for each situation.
            bool near(Vessel o) => o == v || o.mainBody == v.mainBody && (o.AbsolutePosition(ut) - here).magnitude < 2500;
            foreach (var o in Vessels.Where(o => o.loaded && !near(o)).ToArray()) o.Unload();
            foreach (var o in Vessels.Where(o => !o.loaded && near(o)).OrderBy(o => o != v).ToArray()) o.Load();
        }
        UpdatePositions();
        GameEvents.onVesselChange.Fire(v);
    }
    public static void ForceSetActiveVessel(Vessel v) => SetActiveVessel(v);
    internal static void ClearActive() => ActiveVessel = null;
}

public interface ITargetable
{
    Vessel GetVessel();
    string GetName();
}

/// <summary>Builds a live part of a type: the part, its model tree, its modules with their config values, and its resources.</summary>
public static class PartFactory
{
    /// <summary>Module types by class name, from every assembly the game has loaded.</summary>
    public static readonly Dictionary<string, Type> ModuleTypes = new Dictionary<string, Type>();

    public static Part Create(AvailablePart info, bool prefab = false)
    {
        var config = info.partConfig ?? new ConfigNode("PART");
        var go = new GameObject(info.name);
        if (prefab) { go.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(go); }
        var part = go.AddComponent<Part>();
        part.partInfo = info; part.partName = info.name; part.name = info.name;
        part.flightID = Part.NewFlightId(); part.persistentId = Part.NewPersistentId();
        int.TryParse(config.GetValue("CrewCapacity"), out part.CrewCapacity);
        var c = CultureInfo.InvariantCulture;
        if (double.TryParse(config.GetValue("maxTemp"), NumberStyles.Float, c, out double maxTemp)) part.maxTemp = maxTemp;
        if (double.TryParse(config.GetValue("skinMaxTemp"), NumberStyles.Float, c, out double skinMaxTemp)) part.skinMaxTemp = skinMaxTemp;
        float.TryParse(config.GetValue("mass"), NumberStyles.Float, c, out part.mass);
        part.thermalMass = Math.Max(1, part.mass * 1000 * 0.8);
        foreach (var n in config.GetNodes("NODE")) part.attachNodes.Add(new AttachNode { id = n.GetValue("name") ?? "", owner = part, nodeType = Enum.TryParse(n.GetValue("type"), out AttachNode.NodeType t) ? t : AttachNode.NodeType.Stack });
        StandInModel.Build(part, config);
        part.airlock = part.FindModelTransform("airlock");
        if (!prefab) StandInModel.BuildInternal(part, config);
        foreach (var n in config.GetNodes("RESOURCE"))
        {
            var r = new PartResource { part = part };
            r.Load(n);
            part.Resources.Add(r);
        }
        foreach (var n in config.GetNodes("MODULE"))
        {
            string name = n.GetValue("name");
            if (name == null || !ModuleTypes.TryGetValue(name, out Type type)) continue;
            var m = (PartModule)go.AddComponent(type);
            m.part = part;
            m.PersistentId = Part.NewPersistentId();
            part.Modules.Add(m);
            m.Load(n);
        }
        return part;
    }
}
