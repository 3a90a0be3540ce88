// Stand-in for the game: stock part modules (inventories and cargo parts, animations, docking ports, lights, variants)
// and the interfaces through which modules change a part's cost, mass or animated state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Expansions.Serenity
{
    /// <summary>The namespace is only imported by the plug-in; nothing of it is called.</summary>
    public class ModuleRoboticController : PartModule { }
}

public enum ModifierStagingSituation { DEFAULT, CURRENT, UNSTAGED, STAGED }
public enum ModifierChangeWhen { FIXED, STAGED, CONSTANTLY }
public interface IPartCostModifier
{
    float GetModuleCost(float defaultCost, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleCostChangeWhen();
}
public interface IPartMassModifier
{
    float GetModuleMass(float defaultMass, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleMassChangeWhen();
}

/// <summary>A module whose state is a position between 0 and 1.</summary>
public interface IScalarModule
{
    float GetScalar { get; }
    void SetScalar(float t);
}

/// <summary>A part that can be packed into an inventory slot.</summary>
public class ModuleCargoPart : PartModule
{
    [KSPField] public float packedVolume;
    [KSPField] public int stackableQuantity = 1;
}

/// <summary>A stack of parts of one type in an inventory slot, with the snapshot of the stored part.</summary>
public class StoredPart
{
    public string partName;
    public int slotIndex;
    public int quantity = 1, stackCapacity = 1;
    public string variantName = "";
    public ProtoPartSnapshot snapshot;

    public StoredPart(string partName, int slotIndex) { this.partName = partName; this.slotIndex = slotIndex; }

    public void Save(ConfigNode node)
    {
        node.AddValue("partName", partName);
        node.AddValue("slotIndex", slotIndex);
        node.AddValue("quantity", quantity);
        node.AddValue("stackCapacity", stackCapacity);
        node.AddValue("variantName", variantName ?? "");
        snapshot?.Save(node.AddNode("PART"));
    }
    public void Load(ConfigNode node)
    {
        partName = node.GetValue("partName") ?? partName;
        if (int.TryParse(node.GetValue("slotIndex"), out int slot)) slotIndex = slot;
        if (int.TryParse(node.GetValue("quantity"), out int q)) quantity = q;
        if (int.TryParse(node.GetValue("stackCapacity"), out int cap)) stackCapacity = cap;
        variantName = node.GetValue("variantName") ?? variantName;
        var p = node.GetNode("PART");
        snapshot = p == null ? null : new ProtoPartSnapshot(p, null, HighLogic.CurrentGame);
    }
}

/// <summary>Inventory slots holding stacks of cargo parts, within the module's volume and mass limits; saved as
/// STOREDPARTS { STOREDPART { ... PART { ... } } }.</summary>
public class ModuleInventoryPart : PartModule
{
    [KSPField] public int InventorySlots;
    [KSPField] public float packedVolumeLimit;
    [KSPField] public float massLimit;
    public readonly Dictionary<int, StoredPart> storedParts = new Dictionary<int, StoredPart>();
    public bool HasPackedVolumeLimit => packedVolumeLimit > 0;
    public bool HasMassLimit => massLimit > 0;

    public int TotalAmountOfPartStored(string partName) => storedParts.Values.Where(s => s.partName == partName).Sum(s => s.quantity);
    public bool IsSlotEmpty(int slotIndex) => !storedParts.ContainsKey(slotIndex);
    public int FirstEmptySlot() => Enumerable.Range(0, InventorySlots).Where(IsSlotEmpty).DefaultIfEmpty(-1).First();
    public int GetStackAmountAtSlot(int slotIndex) => storedParts.TryGetValue(slotIndex, out var s) ? s.quantity : 0;

    /// <summary>The part's mass with its resources.</summary>
    public float GetPartMass(Part p) => p == null ? 0 : p.mass + (float)p.Resources.Sum(r => r.amount * (r.info?.density ?? 0));

    static ModuleCargoPart Cargo(string partName) => PartLoader.getPartInfoByName(partName)?.partPrefab?.FindModuleImplementing<ModuleCargoPart>();
    double Volume() => storedParts.Values.Sum(s => (double)(Cargo(s.partName)?.packedVolume ?? 0) * s.quantity);
    double Mass() => storedParts.Values.Sum(s => (double)GetPartMass(PartLoader.getPartInfoByName(s.partName)?.partPrefab) * s.quantity);
    bool Fits(string partName, int more)
    {
        var prefab = PartLoader.getPartInfoByName(partName)?.partPrefab;
        return (!HasPackedVolumeLimit || Volume() + (Cargo(partName)?.packedVolume ?? 0) * more <= packedVolumeLimit + 1e-5)
            && (!HasMassLimit || Mass() + GetPartMass(prefab) * more <= massLimit + 1e-6);
    }

    /// <summary>Stores one cargo part in an empty slot, if it fits the limits.</summary>
    public bool StoreCargoPartAtSlot(ProtoPartSnapshot partSnapshot, int slotIndex)
    {
        string name = partSnapshot?.partName;
        var cargo = name == null ? null : Cargo(name);
        if (cargo == null || slotIndex < 0 || slotIndex >= InventorySlots || !IsSlotEmpty(slotIndex) || !Fits(name, 1)) return false;
        storedParts.Add(slotIndex, new StoredPart(name, slotIndex) { snapshot = partSnapshot, stackCapacity = Math.Max(1, cargo.stackableQuantity) });
        return true;
    }
    /// <summary>Sets the number of parts in a slot's stack, within its capacity and the limits.</summary>
    public bool UpdateStackAmountAtSlot(int slotIndex, int amount, string variantName = "")
    {
        if (!storedParts.TryGetValue(slotIndex, out var s) || amount < 1 || amount > s.stackCapacity) return false;
        if (amount > s.quantity && !Fits(s.partName, amount - s.quantity)) return false;
        s.quantity = amount;
        if (!string.IsNullOrEmpty(variantName)) s.variantName = variantName;
        return true;
    }
    /// <summary>Takes n parts of the type out of the stacks (emptied stacks leave their slots); nothing when fewer are
    /// stored.</summary>
    public bool RemoveNPartsFromInventory(string partName, int partsToRemove, bool playSound)
    {
        if (partsToRemove < 1 || TotalAmountOfPartStored(partName) < partsToRemove) return false;
        foreach (var s in storedParts.Values.Where(s => s.partName == partName).OrderByDescending(s => s.slotIndex).ToList())
        {
            int take = Math.Min(partsToRemove, s.quantity);
            s.quantity -= take; partsToRemove -= take;
            if (s.quantity <= 0) storedParts.Remove(s.slotIndex);
            if (partsToRemove == 0) break;
        }
        return true;
    }

    public void SaveTo(ConfigNode node)
    {
        var stacks = node.AddNode("STOREDPARTS");
        foreach (var s in storedParts.Values.OrderBy(s => s.slotIndex)) s.Save(stacks.AddNode("STOREDPART"));
    }
    /// <summary>Replaces the contents with the stacks of the node's STOREDPARTS.</summary>
    internal void LoadFrom(ConfigNode node)
    {
        storedParts.Clear();
        foreach (var n in node?.GetNodes("STOREDPARTS").SelectMany(s => s.GetNodes("STOREDPART")) ?? Enumerable.Empty<ConfigNode>())
        {
            var s = new StoredPart(n.GetValue("partName") ?? "", -1);
            s.Load(n);
            if (s.slotIndex >= 0 && !storedParts.ContainsKey(s.slotIndex)) storedParts.Add(s.slotIndex, s);
        }
    }
    public override void OnLoad(ConfigNode node)
    {
        base.OnLoad(node);
        if (node.HasNode("STOREDPARTS")) LoadFrom(node);
    }
    public override void OnSave(ConfigNode node)
    {
        base.OnSave(node);
        node.RemoveNodes("STOREDPARTS");
        SaveTo(node);
    }

    /// <summary>A kerbal's own inventory while seated in a part: limits from the kerbalEVA part's ModuleInventoryPart,
    /// contents from the kerbal's INVENTORY node. It lives on the seat's object without being one of its modules.</summary>
    internal static ModuleInventoryPart ForKerbal(ProtoCrewMember crew, Part seat)
    {
        var config = PartLoader.getPartInfoByName(FlightEVA.KerbalPartName)?.partConfig?.GetNodes("MODULE")
            .FirstOrDefault(n => n.GetValue("name") == nameof(ModuleInventoryPart));
        var inventory = seat.gameObject.AddComponent<ModuleInventoryPart>();
        inventory.part = seat;
        if (config != null) inventory.Load(config);
        inventory.LoadFrom(crew.InventoryNode);
        return inventory;
    }
}

/// <summary>Plays one animation clip of the part's model between closed (0) and open (1); the clip jumps to its end.</summary>
public class ModuleAnimateGeneric : PartModule, IScalarModule
{
    [KSPField] public string animationName = "";
    [KSPField] public bool allowManualControl = true;
    [KSPField] public bool allowAnimationWhileShielded = true;
    [KSPField(isPersistant = true)] public float animTime;

    public float Progress => animTime;
    public float GetScalar => animTime;
    public Animation GetAnimation() => part?.FindModelAnimators(animationName).FirstOrDefault();
    public bool IsMoving() => GetAnimation() is Animation a && a.IsPlaying(animationName);

    public override void OnStart(StartState state)
    {
        base.OnStart(state);
        SetScalar(animTime);
    }

    /// <summary>Moves the clip to t (0 closed, 1 open).</summary>
    public void SetScalar(float t)
    {
        animTime = Mathf.Clamp01(t);
        var clip = GetAnimation()?[animationName];
        if (clip == null) return;
        clip.enabled = true;
        clip.normalizedTime = animTime;
    }

    /// <summary>The player's toggle: opens a closed animation, closes an open one; refused without manual control, or
    /// while the part is shielded unless that is allowed.</summary>
    [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Toggle")]
    public void Toggle()
    {
        if (!allowManualControl || part == null || part.ShieldedFromAirstream && !allowAnimationWhileShielded) return;
        var anim = GetAnimation();
        var clip = anim?[animationName];
        bool open = animTime < 0.5f;
        if (clip != null)
        {
            clip.speed = open ? Math.Abs(clip.speed) : -Math.Abs(clip.speed);
            anim.Play(animationName);
        }
        animTime = open ? 1 : 0;
    }
}

/// <summary>A docking port: its node types (nodeType, comma separated) and the model transform it docks at.</summary>
public class ModuleDockingNode : PartModule
{
    [KSPField] public string nodeType = "";
    [KSPField] public string nodeTransformName = "dockingNode";
    public HashSet<string> nodeTypes = new HashSet<string>();

    public override void OnLoad(ConfigNode node)
    {
        base.OnLoad(node);
        nodeTypes = new HashSet<string>((nodeType ?? "").Split(',').Select(s => s.Trim()).Where(s => s != ""));
    }
}

/// <summary>Lights of the part's model named lightName, on while isOn, in the colour lightR, lightG, lightB. The player
/// switches them from the part menu or the Light action group; with useResources they draw resourceAmount electric charge
/// a second in flight and stay dark without it.</summary>
public class ModuleLight : PartModule
{
    [KSPField] public string lightName = "";
    [KSPField(isPersistant = true)] public bool isOn;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Light R")] public float lightR = 1;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Light G")] public float lightG = 1;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Light B")] public float lightB = 1;
    [KSPField] public bool useResources;
    [KSPField] public float resourceAmount = 0.04f;
    readonly List<Light> lights = new List<Light>();
    bool powered = true;

    public override void OnStart(StartState state)
    {
        base.OnStart(state);
        lights.Clear();
        lights.AddRange(part.FindModelComponents<Light>().Where(l => l.name == lightName));
        Apply();
    }
    [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Lights On")]
    public void LightsOn() { isOn = true; Apply(); }
    [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Lights Off")]
    public void LightsOff() { isOn = false; Apply(); }
    [KSPAction("Toggle Lights", actionGroup = KSPActionGroup.Light)]
    public void ToggleLightAction(KSPActionParam param) { if (isOn) LightsOff(); else LightsOn(); }
    public void FixedUpdate()
    {
        if (!HighLogic.LoadedSceneIsFlight || !isOn || !useResources || part == null) { powered = true; return; }
        double need = resourceAmount * TimeWarp.fixedDeltaTime;
        powered = need <= 0 || part.RequestResource("ElectricCharge", need) >= need * 0.999;
    }
    public void Update() => Apply();
    void Apply()
    {
        Events["LightsOn"].active = !isOn;
        Events["LightsOff"].active = isOn;
        foreach (var l in lights)
            if (l != null) { l.enabled = isOn && powered; l.color = new Color(lightR, lightG, lightB); }
    }
}

/// <summary>The part's variants, from its VARIANT nodes: a variant shows or hides model transforms by name (the values of
/// its GAMEOBJECTS node). The player picks one in the editor (moduleVariantName, kept in the craft and the save; symmetry
/// counterparts follow); applying it fires onVariantApplied. A name that is no variant of the part is refused.</summary>
public class ModulePartVariants : PartModule
{
    [KSPField] public string baseVariant = "";
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Variant")] public string moduleVariantName = "";
    public readonly List<PartVariant> variants = new List<PartVariant>();
    string applied;

    public override void OnLoad(ConfigNode node)
    {
        base.OnLoad(node);
        if (!node.HasNode("VARIANT")) return;
        variants.Clear();
        foreach (var n in node.GetNodes("VARIANT"))
        {
            var v = new PartVariant(n.GetValue("name") ?? "", n.GetValue("displayName") ?? n.GetValue("name") ?? "");
            foreach (var o in n.GetNode("GAMEOBJECTS")?.values ?? new ConfigNode.ValueList())
                if (bool.TryParse(o.value, out bool shown)) v.InfoGameObjects[o.name] = shown;
            variants.Add(v);
        }
    }
    public override void OnStart(StartState state)
    {
        base.OnStart(state);
        if (variants.All(v => v.Name != moduleVariantName)) moduleVariantName = variants.Any(v => v.Name == baseVariant) ? baseVariant : variants.FirstOrDefault()?.Name ?? "";
        Apply();
    }
    public void Update()
    {
        if (applied == null || moduleVariantName == applied || !Apply()) return;
        foreach (var c in part.symmetryCounterparts)
            if (c.Modules.GetModule<ModulePartVariants>() is ModulePartVariants m) { m.moduleVariantName = applied; m.Apply(); }
    }
    bool Apply()
    {
        var variant = variants.FirstOrDefault(v => v.Name == moduleVariantName);
        if (variant == null)
        {
            if (applied != null) Debug.LogWarning("[ModulePartVariants] " + part.partInfo?.name + " has no variant " + moduleVariantName);
            moduleVariantName = applied ?? "";
            return false;
        }
        applied = variant.Name;
        foreach (var o in variant.InfoGameObjects)
            foreach (var t in part.FindModelTransforms(o.Key)) t.gameObject.SetActive(o.Value);
        GameEvents.onVariantApplied.Fire(part, variant);
        return true;
    }
}
