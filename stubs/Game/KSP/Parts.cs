// Stand-in for the game: parts, part modules with their fields, events and actions, resources and their flow, and the
// catalogue of parts read from the PART nodes of GameData.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using KSP.Localization;
using UnityEngine;

/// <summary>
/// Part modules expose their KSPField, KSPEvent and KSPAction members through lists built by
/// reflection over the module's class and its base classes. PartModule.Load fills those fields from
/// a part config or save node, calls OnLoad, and then may apply the unlocked, enabled part
/// upgrades. Parts hold their modules and resources, and RequestResource draws or stores a resource
/// across the reachable parts in priority order. PartLoader, PartResourceLibrary and
/// PartUpgradeHandler hold the catalogues filled from GameData nodes.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class KSPField : Attribute
{
    public bool isPersistant, guiActive, guiActiveEditor, guiActiveUnfocused, groupStartCollapsed, advancedTweakable;
    public string guiName = "", guiUnits = "", guiFormat = "", groupName = "", groupDisplayName = "", category = "";
    public float unfocusedRange = 2;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool active = true, guiActive, guiActiveEditor, guiActiveUnfocused, groupStartCollapsed, externalToEVAOnly = true, isPersistent, requireFullControl;
    public string guiName = "", groupName = "", groupDisplayName = "", category = "";
    public float unfocusedRange = 2;
}

/// <summary>
/// Only Custom01 and Custom02 exist here, while the game's enum goes on to Custom10, so the higher
/// custom groups cannot be named.
/// </summary>
public enum KSPActionGroup { None = 0, Stage = 1, Gear = 2, Light = 4, RCS = 8, SAS = 16, Brakes = 32, Abort = 64, Custom01 = 128, Custom02 = 256 }
public enum KSPActionType { Toggle, Activate, Deactivate }

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName = "";
    public KSPActionGroup actionGroup;
    public KSPAction() { }
    public KSPAction(string guiName) { this.guiName = guiName; }
}

public class KSPActionParam
{
    public KSPActionGroup group;
    public KSPActionType type;
    public KSPActionParam(KSPActionGroup group, KSPActionType type) { this.group = group; this.type = type; }
}

[Flags] public enum UI_Scene { None = 0, Flight = 1, Editor = 2, All = 3 }

public class UIPartActionWindow : MonoBehaviour
{
    public Part part;
    public bool displayDirty;
    public TMPro.TextMeshProUGUI titleText;
}
public class UIPartActionItem { public UIPartActionWindow Window; }

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
public abstract class UI_Control : Attribute
{
    public UI_Scene scene = UI_Scene.All, affectSymCounterparts = UI_Scene.All;
    public bool controlEnabled = true;
    public UIPartActionItem partActionItem;
    internal UI_Control Copy() => (UI_Control)MemberwiseClone();
}
public class UI_ChooseOption : UI_Control
{
    public string[] options, display;
}
public class UI_Toggle : UI_Control
{
    public string enabledText = "", disabledText = "";
}

public class BasePAWGroup
{
    public string name, displayName;
    public bool startCollapsed;
    public BasePAWGroup() { }
    public BasePAWGroup(string name, string displayName, bool startCollapsed)
    { this.name = name; this.displayName = displayName; this.startCollapsed = startCollapsed; }
}

public class BaseField
{
    readonly MemberInfo member;
    public readonly object host;
    public string name, guiName, guiUnits, guiFormat;
    public bool guiActive, guiActiveEditor, guiActiveUnfocused, isPersistant;
    public float guiUnfocusedRange;
    public BasePAWGroup group;
    public UI_Control uiControlFlight, uiControlEditor;
    internal BaseField(object host, MemberInfo member, KSPField a)
    {
        this.host = host; this.member = member; name = member.Name;
        guiName = Localizer.Format(a.guiName); guiUnits = a.guiUnits; guiFormat = a.guiFormat; guiActive = a.guiActive; guiActiveEditor = a.guiActiveEditor;
        guiActiveUnfocused = a.guiActiveUnfocused; isPersistant = a.isPersistant; guiUnfocusedRange = a.unfocusedRange;
        group = new BasePAWGroup(a.groupName, a.groupDisplayName, a.groupStartCollapsed);
        foreach (var ui in member.GetCustomAttributes<UI_Control>())
        {
            if ((ui.scene & UI_Scene.Flight) != 0) uiControlFlight = ui.Copy();
            if ((ui.scene & UI_Scene.Editor) != 0) uiControlEditor = ui.Copy();
        }
    }
    public Type FieldType => member is FieldInfo f ? f.FieldType : ((PropertyInfo)member).PropertyType;
    public object GetValue(object target) => member is FieldInfo f ? f.GetValue(target) : ((PropertyInfo)member).GetValue(target);
    public T GetValue<T>(object target) => (T)GetValue(target);
    public object GetValue() => GetValue(host);
    public bool SetValue(object value, object target)
    {
        object converted = value is string s && FieldType != typeof(string) ? Parse(s, FieldType) : value;
        if (converted == null && FieldType.IsValueType) return false;
        if (member is FieldInfo f) f.SetValue(target, converted); else ((PropertyInfo)member).SetValue(target, converted);
        return true;
    }
    public bool SetValue(object value) => SetValue(value, host);
    public bool Read(string text, object target) => SetValue(text ?? "", target);
    public string ToText() => ConfigNode.Format(GetValue(host));

    internal static object Parse(string s, Type t)
    {
        s = s.Trim();
        var c = CultureInfo.InvariantCulture;
        if (t == typeof(string)) return s;
        if (t == typeof(bool)) return bool.TryParse(s, out bool b) ? b : (object)null;
        if (t == typeof(int)) return int.TryParse(s, NumberStyles.Integer, c, out int i) ? i : (object)null;
        if (t == typeof(uint)) return uint.TryParse(s, NumberStyles.Integer, c, out uint u) ? u : (object)null;
        if (t == typeof(long)) return long.TryParse(s, NumberStyles.Integer, c, out long l) ? l : (object)null;
        if (t == typeof(float)) return float.TryParse(s, NumberStyles.Float, c, out float f) ? f : (object)null;
        if (t == typeof(double)) return double.TryParse(s, NumberStyles.Float, c, out double d) ? d : (object)null;
        if (t.IsEnum) return Enum.TryParse(t, s, true, out object e) ? e : null;
        if (t == typeof(Vector3))
        {
            var p = s.Split(',').Select(x => float.Parse(x.Trim(), c)).ToArray();
            return new Vector3(p[0], p[1], p[2]);
        }
        return null;
    }
}

public class BaseFieldList : IEnumerable<BaseField>
{
    readonly List<BaseField> fields = new List<BaseField>();
    internal BaseFieldList(object host)
    {
        for (var t = host.GetType(); t != null && t != typeof(object); t = t.BaseType)
            foreach (var m in t.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if ((m is FieldInfo || m is PropertyInfo) && m.GetCustomAttribute<KSPField>() is KSPField a && !fields.Any(f => f.name == m.Name))
                    fields.Add(new BaseField(host, m, a));
    }
    public BaseField this[string name] => fields.FirstOrDefault(f => f.name == name);
    public BaseField this[int index] => fields[index];
    public int Count => fields.Count;
    public IEnumerator<BaseField> GetEnumerator() => fields.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Load(ConfigNode node)
    {
        foreach (var v in node.values)
            this[v.name]?.Read(v.value, this[v.name].host);
    }
}

public class BaseEvent
{
    readonly MethodInfo method;
    readonly object host;
    public string name, guiName;
    public bool active, guiActive, guiActiveEditor, guiActiveUnfocused, externalToEVAOnly;
    public float unfocusedRange;
    public BasePAWGroup group;
    internal BaseEvent(object host, MethodInfo method, KSPEvent a)
    {
        this.host = host; this.method = method; name = method.Name;
        guiName = Localizer.Format(a.guiName); active = a.active; guiActive = a.guiActive; guiActiveEditor = a.guiActiveEditor;
        guiActiveUnfocused = a.guiActiveUnfocused; externalToEVAOnly = a.externalToEVAOnly; unfocusedRange = a.unfocusedRange;
        group = new BasePAWGroup(a.groupName, a.groupDisplayName, a.groupStartCollapsed);
    }
    public void Invoke()
    {
        try { method.Invoke(host, null); }
        catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}

public class BaseEventList : IEnumerable<BaseEvent>
{
    readonly List<BaseEvent> events = new List<BaseEvent>();
    internal BaseEventList(object host)
    {
        for (var t = host.GetType(); t != null && t != typeof(object); t = t.BaseType)
            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (m.GetCustomAttribute<KSPEvent>() is KSPEvent a && m.GetParameters().Length == 0 && !events.Any(e => e.name == m.Name))
                    events.Add(new BaseEvent(host, m, a));
    }
    public BaseEvent this[string name] => events.FirstOrDefault(e => e.name == name);
    public int Count => events.Count;
    public IEnumerator<BaseEvent> GetEnumerator() => events.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class BaseAction
{
    readonly MethodInfo method;
    readonly object host;
    public string name, guiName;
    public bool active = true;
    public KSPActionGroup actionGroup;
    internal BaseAction(object host, MethodInfo method, KSPAction a)
    { this.host = host; this.method = method; name = method.Name; guiName = Localizer.Format(a.guiName); actionGroup = a.actionGroup; }
    public void Invoke(KSPActionParam param)
    {
        try { method.Invoke(host, new object[] { param }); }
        catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}

public class BaseActionList : IEnumerable<BaseAction>
{
    readonly List<BaseAction> actions = new List<BaseAction>();
    internal BaseActionList(object host)
    {
        for (var t = host.GetType(); t != null && t != typeof(object); t = t.BaseType)
            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (m.GetCustomAttribute<KSPAction>() is KSPAction a && !actions.Any(x => x.name == m.Name))
                    actions.Add(new BaseAction(host, m, a));
    }
    public BaseAction this[string name] => actions.FirstOrDefault(a => a.name == name);
    public int Count => actions.Count;
    public IEnumerator<BaseAction> GetEnumerator() => actions.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class PartModule : MonoBehaviour
{
    public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Docked = 8, Flying = 16, Splashed = 32, SubOrbital = 64, Orbital = 128 }

    public Part part;
    public Vessel vessel => part?.vessel;
    public bool isEnabled = true;
    public bool stagingEnabled = true;
    public uint PersistentId;
    public ProtoPartModuleSnapshot snapshot;
    BaseFieldList fields; BaseEventList events; BaseActionList actions;
    public BaseFieldList Fields => fields ??= new BaseFieldList(this);
    public BaseEventList Events => events ??= new BaseEventList(this);
    public BaseActionList Actions => actions ??= new BaseActionList(this);
    public string moduleName => GetType().Name;
    public string ClassName => GetType().Name;
    public string GUIName => GetModuleDisplayName();

    public virtual void OnAwake() { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnStartFinished(StartState state) { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public virtual void OnUpdate() { }
    public virtual void OnFixedUpdate() { }
    public virtual void OnActive() { }
    public virtual void OnInactive() { }
    public virtual void OnInitialize() { }
    public virtual string GetInfo() => "";
    public virtual string GetModuleDisplayName() => GetType().Name;

    /// <summary>Reads the module's KSPFields from the node (a part config or a save), then calls OnLoad.</summary>
    public void Load(ConfigNode node)
    {
        Fields.Load(node);
        if (bool.TryParse(node.GetValue("isEnabled"), out bool enabledValue)) isEnabled = enabledValue;
        if (uint.TryParse(node.GetValue("persistentId"), out uint id) && id != 0) PersistentId = id;
        var ev = node.GetNode("EVENTS");
        if (ev != null) foreach (var n in ev.nodes) if (Events[n.name] != null && bool.TryParse(n.GetValue("active"), out bool a)) Events[n.name].active = a;
        OnLoad(node);
        // Part upgrades of the config: on a part made in a game (the prefab keeps its base values), each UPGRADE whose
        // upgrade is unlocked and enabled is applied in turn as CURRENTUPGRADE.
        if (HighLogic.CurrentGame == null || !gameObject.activeInHierarchy) return;
        foreach (var u in node.GetNode("UPGRADES")?.GetNodes("UPGRADE") ?? Array.Empty<ConfigNode>())
        {
            string upgrade = u.GetValue("name__");
            if (!PartUpgradeManager.Handler.IsUnlocked(upgrade) || !PartUpgradeManager.Handler.IsEnabled(upgrade)) continue;
            var current = u.CreateCopy();
            current.name = "CURRENTUPGRADE";
            current.RemoveValues("name__");
            Fields.Load(current);
            OnLoad(current);
        }
    }
    /// <summary>Writes the module's name, state and persistent KSPFields into the node, then calls OnSave.</summary>
    public void Save(ConfigNode node)
    {
        node.SetValue("name", moduleName, true);
        node.SetValue("isEnabled", isEnabled ? "True" : "False", true);
        node.SetValue("persistentId", PersistentId.ToString(CultureInfo.InvariantCulture), true);
        foreach (var f in Fields.Where(f => f.isPersistant)) node.SetValue(f.name, f.ToText(), true);
        OnSave(node);
    }
    public bool HasEvent(string name) => Events[name] != null;
}

public class PartModuleList : IEnumerable<PartModule>
{
    readonly List<PartModule> modules = new List<PartModule>();
    public int Count => modules.Count;
    public PartModule this[int index] => modules[index];
    public PartModule this[string className] => modules.FirstOrDefault(m => m.moduleName == className);
    public void Add(PartModule m) => modules.Add(m);
    public bool Remove(PartModule m) => modules.Remove(m);
    public bool Contains(string className) => modules.Any(m => m.moduleName == className);
    public bool Contains<T>() where T : PartModule => modules.OfType<T>().Any();
    public T GetModule<T>() where T : PartModule => modules.OfType<T>().FirstOrDefault();
    public List<T> GetModules<T>() where T : class => modules.OfType<T>().ToList();
    public int IndexOf(PartModule m) => modules.IndexOf(m);
    public IEnumerator<PartModule> GetEnumerator() => modules.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public enum PartStates { IDLE, PRELAUNCH, ACTIVE, DEACTIVATED, DEAD, CARGO, PLACEMENT, DISABLED }
public enum AttachModes { STACK, SRF_ATTACH }

public enum ResourceFlowMode { NULL, NO_FLOW, ALL_VESSEL, STAGE_PRIORITY_FLOW, STACK_PRIORITY_SEARCH, ALL_VESSEL_BALANCE, STAGE_PRIORITY_FLOW_BALANCE, STAGE_STACK_FLOW, STAGE_STACK_FLOW_BALANCE }
public enum ResourceTransferMode { NONE, PUMP }

public class PartResourceDefinition
{
    public string name, displayName;
    public int id;
    public float density, unitCost, specificHeatCapacity;
    public ResourceFlowMode resourceFlowMode = ResourceFlowMode.ALL_VESSEL;
    public ResourceTransferMode resourceTransferMode = ResourceTransferMode.PUMP;
    public bool isTweakable = true, isVisible = true;
}

/// <summary>The resource definitions read from the RESOURCE_DEFINITION nodes.</summary>
public class PartResourceLibrary
{
    public static PartResourceLibrary Instance { get; } = new PartResourceLibrary();
    public readonly List<PartResourceDefinition> resourceDefinitions = new List<PartResourceDefinition>();
    public PartResourceDefinition GetDefinition(string name) => resourceDefinitions.FirstOrDefault(d => d.name == name);
    public PartResourceDefinition GetDefinition(int id) => resourceDefinitions.FirstOrDefault(d => d.id == id);
    public void Load(IEnumerable<ConfigNode> definitions)
    {
        foreach (var n in definitions)
        {
            string name = n.GetValue("name");
            if (string.IsNullOrEmpty(name) || GetDefinition(name) != null) continue;
            var d = new PartResourceDefinition { name = name, id = name.GetHashCode(), displayName = n.GetValue("displayName") ?? name };
            if (Enum.TryParse(n.GetValue("flowMode"), true, out ResourceFlowMode mode)) d.resourceFlowMode = mode;
            if (Enum.TryParse(n.GetValue("transfer"), true, out ResourceTransferMode transfer)) d.resourceTransferMode = transfer;
            float.TryParse(n.GetValue("density"), NumberStyles.Float, CultureInfo.InvariantCulture, out d.density);
            float.TryParse(n.GetValue("unitCost"), NumberStyles.Float, CultureInfo.InvariantCulture, out d.unitCost);
            resourceDefinitions.Add(d);
        }
    }
}

public class PartResource
{
    public Part part;
    public string resourceName;
    public PartResourceDefinition info;
    public double amount, maxAmount;
    public bool flowState = true, isTweakable = true;
    public ResourceFlowMode flowMode => info?.resourceFlowMode ?? ResourceFlowMode.ALL_VESSEL;
    public void Load(ConfigNode node)
    {
        resourceName = node.GetValue("name");
        info = PartResourceLibrary.Instance.GetDefinition(resourceName);
        double.TryParse(node.GetValue("amount"), NumberStyles.Float, CultureInfo.InvariantCulture, out amount);
        double.TryParse(node.GetValue("maxAmount"), NumberStyles.Float, CultureInfo.InvariantCulture, out maxAmount);
        if (bool.TryParse(node.GetValue("flowState"), out bool f)) flowState = f;
    }
    public void Save(ConfigNode node)
    {
        node.AddValue("name", resourceName);
        node.AddValue("amount", amount);
        node.AddValue("maxAmount", maxAmount);
        node.AddValue("flowState", flowState);
    }
}

public class PartResourceList : IEnumerable<PartResource>
{
    readonly List<PartResource> list = new List<PartResource>();
    public int Count => list.Count;
    public PartResource this[int index] => list[index];
    public PartResource this[string name] => list.FirstOrDefault(r => r.resourceName == name);
    public PartResource Get(int id) => list.FirstOrDefault(r => r.info?.id == id);
    public PartResource Get(string name) => this[name];
    public bool Contains(string name) => this[name] != null;
    public bool Contains(int id) => Get(id) != null;
    public PartResource GetFlowing(int id, bool pulling) => list.FirstOrDefault(r => r.info?.id == id && r.flowState);
    public void Add(PartResource r) => list.Add(r);
    public void Remove(PartResource r) => list.Remove(r);
    public IEnumerator<PartResource> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class AttachNode
{
    public enum NodeType { Stack, Surface, Dock }
    public string id = "";
    public NodeType nodeType = NodeType.Stack;
    public float radius = 0.4f;
    public int size = 1;
    public Vector3 position, orientation;
    public Part owner, attachedPart;
    public GameObject icon;
}

public class ThermalLink
{
    public Part remotePart;
    public double contactArea;
}
public class PartThermalData
{
    public readonly List<ThermalLink> thermalLinks = new List<ThermalLink>();
}

public class InternalModel : MonoBehaviour { }

/// <summary>One part: its modules, resources, crew, model transforms and thermal state.</summary>
public class Part : MonoBehaviour
{
    static uint nextFlightId = 1000, nextPersistentId = 5000;
    public Vessel vessel;
    public AvailablePart partInfo;
    public string partName = "";
    public uint flightID, persistentId, craftID;
    public PartStates State = PartStates.IDLE;
    public readonly PartModuleList Modules = new PartModuleList();
    public readonly PartResourceList Resources = new PartResourceList();
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public int CrewCapacity;
    public double temperature = 290, skinTemperature = 290, maxTemp = 2000, skinMaxTemp = 2400, thermalMass = 1000, heatConductivity = 0.12;
    public double thermalConductionFlux, thermalConvectionFlux, thermalRadiationFlux, thermalInternalFlux;
    public float explosionPotential = 0.5f;
    public float mass;
    public int resourcePriorityOffset;
    public bool explodeOverheat;
    public bool ShieldedFromAirstream;
    public PartThermalData ptd = new PartThermalData();
    public Part parent;
    public List<Part> children = new List<Part>();
    public List<Part> symmetryCounterparts = new List<Part>();
    public AttachModes attachMode;
    public List<AttachNode> attachNodes = new List<AttachNode>();
    public AttachNode srfAttachNode = new AttachNode { id = "srfAttach", nodeType = AttachNode.NodeType.Surface };
    public Transform airlock;
    public InternalModel internalModel;
    public Transform partTransform => transform;
    public Transform modelRoot;
    public bool isVesselEVA => vessel != null && vessel.isEVA;

    public static uint NewFlightId() => ++nextFlightId;
    public static uint NewPersistentId() => ++nextPersistentId;

    /// <summary>The transform named so in the part's model tree.</summary>
    public Transform FindModelTransform(string childName) =>
        modelRoot == null || string.IsNullOrEmpty(childName) ? null : modelRoot.name == childName ? modelRoot : modelRoot.FindDeep(childName);
    public Transform[] FindModelTransforms(string childName) =>
        modelRoot == null ? Array.Empty<Transform>() : modelRoot.GetComponentsInChildren<Transform>(true).Where(t => t.name == childName).ToArray();
    public List<T> FindModelComponents<T>() where T : Component =>
        modelRoot == null ? new List<T>() : modelRoot.GetComponentsInChildren<T>(true).ToList();
    public T FindModelComponent<T>() where T : Component => FindModelComponents<T>().FirstOrDefault();
    public Animation[] FindModelAnimators(string clipName) =>
        FindModelComponents<Animation>().Where(a => a[clipName] != null).ToArray();
    public T FindModuleImplementing<T>() where T : class => Modules.OfType<T>().FirstOrDefault();
    public List<T> FindModulesImplementing<T>() where T : class => Modules.OfType<T>().ToList();
    public AttachNode FindAttachNode(string nodeId) => attachNodes.FirstOrDefault(n => n.id == nodeId);

    public int GetResourcePriority() => resourcePriorityOffset;

    /// <summary>Whether this part may draw the resource from the source under the flow mode: itself always, the rest of
    /// its vessel unless the flow is NO_FLOW.</summary>
    public bool CanCrossfeed(Part source, int resourceID, ResourceFlowMode flowMode)
    {
        if (source == null || source.State == PartStates.DEAD) return false;
        if (source == this) return true;
        // Every flow mode other than NO_FLOW and NULL reaches the whole vessel here. In the game,
        // the stack and stage flow modes follow crossfeed paths and stage priority, and this stub
        // ignores both.
        if (flowMode == ResourceFlowMode.NO_FLOW || flowMode == ResourceFlowMode.NULL) return false;
        return vessel != null && source.vessel == vessel;
    }

    IEnumerable<PartResource> Reachable(int resourceID, ResourceFlowMode flowMode)
    {
        var def = PartResourceLibrary.Instance.GetDefinition(resourceID);
        if (flowMode == ResourceFlowMode.NULL) flowMode = def?.resourceFlowMode ?? ResourceFlowMode.ALL_VESSEL;
        var parts = vessel == null ? new List<Part> { this } : vessel.parts;
        return parts.Where(p => CanCrossfeed(p, resourceID, flowMode))
            .OrderByDescending(p => p.GetResourcePriority()).ThenBy(p => p.flightID)
            .Select(p => p.Resources.GetFlowing(resourceID, true)).Where(r => r != null);
    }

    /// <summary>Takes (demand above zero) or stores (below zero) the resource among the reachable parts; returns the
    /// amount moved, with the demand's sign.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public double RequestResource(int resourceID, double demand, ResourceFlowMode flowMode)
    {
        // The reachable resources are used one after another, by priority and then flightID, so a
        // balance mode such as ALL_VESSEL_BALANCE empties the first tank before it starts on the
        // next, where the game spreads the draw evenly. Example: a demand of 30 with tanks holding
        // 20 and 50 takes 20, then 10, and returns 30.
        double remaining = Math.Abs(demand);
        foreach (var r in Reachable(resourceID, flowMode))
        {
            if (remaining <= 0) break;
            double step = demand > 0 ? Math.Min(remaining, r.amount) : Math.Min(remaining, r.maxAmount - r.amount);
            if (step <= 0) continue;
            r.amount += demand > 0 ? -step : step;
            remaining -= step;
        }
        double moved = Math.Abs(demand) - remaining;
        return demand >= 0 ? moved : -moved;
    }
    public double RequestResource(int resourceID, double demand) => RequestResource(resourceID, demand, ResourceFlowMode.NULL);
    public double RequestResource(string resourceName, double demand, ResourceFlowMode flowMode) =>
        PartResourceLibrary.Instance.GetDefinition(resourceName) is PartResourceDefinition d ? RequestResource(d.id, demand, flowMode) : 0;
    public double RequestResource(string resourceName, double demand) => RequestResource(resourceName, demand, ResourceFlowMode.NULL);

    public void GetConnectedResourceTotals(int id, out double amount, out double maxAmount, bool pulling = true)
    {
        amount = maxAmount = 0;
        foreach (var r in Reachable(id, ResourceFlowMode.NULL)) { amount += r.amount; maxAmount += r.maxAmount; }
    }

    public void AddThermalFlux(double kilowatts) => thermalInternalFlux += kilowatts;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveCrewmember(ProtoCrewMember crew)
    {
        if (crew == null || !protoModuleCrew.Remove(crew)) return;
        crew.seat = null; crew.seatIdx = -1;
        vessel?.CrewListChanged();
    }
    public void AddCrewmember(ProtoCrewMember crew)
    {
        if (crew == null || protoModuleCrew.Contains(crew) || protoModuleCrew.Count >= CrewCapacity) return;
        protoModuleCrew.Add(crew);
        crew.seatIdx = protoModuleCrew.Count - 1;
        crew.KerbalInventoryModule = ModuleInventoryPart.ForKerbal(crew, this);
        crew.rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
        vessel?.CrewListChanged();
    }

    /// <summary>The part is destroyed: it leaves its vessel, its crew die, and onPartDie fires.</summary>
    public void Die()
    {
        if (State == PartStates.DEAD) return;
        foreach (var c in protoModuleCrew.ToArray()) c.Die();
        protoModuleCrew.Clear();
        State = PartStates.DEAD;
        GameEvents.onPartDie.Fire(this);
        vessel?.RemovePart(this);
        Destroy(gameObject);
    }
    /// <summary>
    /// Here explode only calls Die, while the game's explode also plays the explosion effect before
    /// the part dies.
    /// </summary>
    public void explode() => Die();
}

/// <summary>A part type from a PART node of GameData, with the prefab built from it.</summary>
public class AvailablePart
{
    public string name = "", title = "", description = "", manufacturer = "", author = "", TechRequired = "";
    public float cost;
    public int entryCost;
    public string category = "";
    public ConfigNode partConfig;
    public ConfigNode internalConfig = new ConfigNode();
    public Part partPrefab;
    public string partUrl = "";
}

public static class PartLoader
{
    public static readonly List<AvailablePart> LoadedPartsList = new List<AvailablePart>();
    public static AvailablePart getPartInfoByName(string name) => LoadedPartsList.FirstOrDefault(p => p.name == name);
    public static PartLoaderFetch Instance => fetch;
    static readonly PartLoaderFetch fetch = new PartLoaderFetch();
    public class PartLoaderFetch
    {
        public List<AvailablePart> loadedParts => LoadedPartsList;
    }
}

/// <summary>A part upgrade from a PARTUPGRADE node: its tech decides whether it is unlocked.</summary>
public class PartUpgradeHandler
{
    public class Upgrade
    {
        public string name = "", techRequired = "", title = "", description = "";
        public int entryCost;
    }
    public readonly Dictionary<string, Upgrade> upgrades = new Dictionary<string, Upgrade>();
    readonly HashSet<string> disabled = new HashSet<string>();
    public Upgrade GetUpgrade(string name) => name != null && upgrades.TryGetValue(name, out var u) ? u : null;
    public bool IsUnlocked(string name)
    {
        var u = GetUpgrade(name);
        if (u == null) return false;
        if (string.IsNullOrEmpty(u.techRequired) || !ResearchAndDevelopment.Tracking) return true;
        return ResearchAndDevelopment.GetTechnologyState(u.techRequired) == RDTech.State.Available;
    }
    public bool IsEnabled(string name) => GetUpgrade(name) != null && !disabled.Contains(name);
    public void SetEnabled(string name, bool enabled) { if (enabled) disabled.Remove(name); else disabled.Add(name); }
    public void Load(IEnumerable<ConfigNode> nodes)
    {
        foreach (var n in nodes)
        {
            var u = new Upgrade { name = n.GetValue("name") ?? "", techRequired = n.GetValue("techRequired") ?? "", title = n.GetValue("title") ?? "", description = n.GetValue("description") ?? "" };
            int.TryParse(n.GetValue("entryCost"), out u.entryCost);
            if (u.name != "") upgrades[u.name] = u;
        }
    }
}
public static class PartUpgradeManager
{
    public static PartUpgradeHandler Handler { get; } = new PartUpgradeHandler();
}

public class PartVariant
{
    public string Name = "", DisplayName = "";
    public readonly Dictionary<string, bool> InfoGameObjects = new Dictionary<string, bool>();
    public PartVariant(string name, string displayName) { Name = name; DisplayName = displayName; }
}

public static class KSPUtil
{
    public static string GetPartName(AvailablePart part) => part?.name ?? "";
    /// <summary>The part name in a craft's `part = name_id` value.</summary>
    public static string GetPartName(string name)
    {
        int cut = (name ?? "").LastIndexOf('_');
        return cut > 0 && uint.TryParse(name.Substring(cut + 1), out _) ? name.Substring(0, cut) : name ?? "";
    }
    /// <summary>
    /// Here explicitPositive is ignored, a negative time becomes zero, and the text is TimeSpan's
    /// own format (93784 seconds give "1.02:03:04"). The game's version writes its compact
    /// day-and-clock form with a sign.
    /// </summary>
    public static string PrintTimeCompact(double seconds, bool explicitPositive) => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString();
    public static string SanitizeFilename(string name) => string.Concat((name ?? "").Where(c => !System.IO.Path.GetInvalidFileNameChars().Contains(c)));
}

/// <summary>A curve through keys (time, value) read from a node's "key = time value" lines: straight between keys, level
/// beyond the first and last.</summary>
public class FloatCurve
{
    readonly List<KeyValuePair<float, float>> keys = new List<KeyValuePair<float, float>>();
    public void Add(float time, float value)
    {
        keys.Add(new KeyValuePair<float, float>(time, value));
        keys.Sort((a, b) => a.Key.CompareTo(b.Key));
    }
    public void Load(ConfigNode node)
    {
        keys.Clear();
        foreach (var key in node.GetValues("key"))
        {
            // Only the first two numbers of a key are read, so the in and out tangents that the
            // game's keys may carry are dropped here.
            var v = key.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (v.Length >= 2 && float.TryParse(v[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float t)
                && float.TryParse(v[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) Add(t, value);
        }
    }
    public float Evaluate(float time)
    {
        if (keys.Count == 0) return 0;
        if (time <= keys[0].Key) return keys[0].Value;
        for (int i = 1; i < keys.Count; i++)
            if (time <= keys[i].Key)
            {
                var a = keys[i - 1]; var b = keys[i];
                // Between keys the value follows a straight line, unlike the game's curve, which
                // interpolates smoothly along tangents; here keys (0, 0) and (10, 100) give 50 at
                // time 5.
                return b.Key == a.Key ? b.Value : a.Value + (b.Value - a.Value) * (time - a.Key) / (b.Key - a.Key);
            }
        return keys[keys.Count - 1].Value;
    }
}

public struct ResourceRatio
{
    public string ResourceName;
    public double Ratio;
    public bool DumpExcess;
    public ResourceFlowMode FlowMode;
    public ResourceRatio(string resourceName, double ratio, bool dumpExcess, ResourceFlowMode flowMode = ResourceFlowMode.ALL_VESSEL)
    { ResourceName = resourceName; Ratio = ratio; DumpExcess = dumpExcess; FlowMode = flowMode; }
}
