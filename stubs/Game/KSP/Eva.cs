// Stand-in for the game: kerbals on EVA, leaving a part as a vessel of their own and boarding another part.
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The module of an EVA kerbal's part.</summary>
public class KerbalEVA : PartModule
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnLoad(ConfigNode node) => base.OnLoad(node);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnSave(ConfigNode node) => base.OnSave(node);

    // The EVA science animations: the clip of that name jumps to its end, and the callback runs on the next frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayGolf(Callback onAnimationComplete) => PlayThen("PlayGolf", onAnimationComplete);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Banana(Callback onAnimationComplete) => PlayThen("Banana", onAnimationComplete);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dzhanibekov(Callback onAnimationComplete) => PlayThen("Dzhanibekov", onAnimationComplete);
    void PlayThen(string clip, Callback onAnimationComplete)
    {
        part?.FindModelAnimators(clip).FirstOrDefault()?.Play(clip);
        StartCoroutine(Complete(onAnimationComplete));
    }
    static IEnumerator Complete(Callback onAnimationComplete)
    {
        yield return null;
        onAnimationComplete?.Invoke();
    }

    /// <summary>The kerbal boards the part: its inventory goes back to its INVENTORY node, it takes a seat, the EVA
    /// vessel is removed and the boarded vessel becomes active; onCrewBoardVessel fires (EVA part, boarded part).</summary>
    public bool BoardPart(Part p)
    {
        var crew = part?.protoModuleCrew.FirstOrDefault();
        if (crew == null || p == null || p.State == PartStates.DEAD || p.vessel == null || !p.vessel.loaded || p.vessel == vessel
            || p.protoModuleCrew.Count >= p.CrewCapacity) return false;
        var evaVessel = vessel;
        var inventory = part.FindModuleImplementing<ModuleInventoryPart>();
        if (inventory != null) crew.SaveInventory(inventory);
        part.RemoveCrewmember(crew);
        p.AddCrewmember(crew);
        crew.KerbalInventoryModule = ModuleInventoryPart.ForKerbal(crew, p);
        GameEvents.onCrewBoardVessel.Fire(new GameEvents.FromToAction<Part, Part>(part, p));
        evaVessel.Die();
        FlightGlobals.SetActiveVessel(p.vessel);
        return true;
    }
}

public class FlightEVA
{
    internal const string KerbalPartName = "kerbalEVA";
    public static FlightEVA fetch { get; } = new FlightEVA();

    /// <summary>The kerbal leaves the part through the airlock (any hatch of the part when tryAllHatches): a vessel of
    /// one kerbalEVA part is made beside it, added to the game, loaded and made active, the kerbal's INVENTORY node
    /// fills the EVA inventory, and onCrewOnEva fires (part left, EVA part). Null when EVA is not possible.</summary>
    public Part spawnEVA(ProtoCrewMember pCrew, Part fromPart, Transform fromAirlock, bool tryAllHatches)
    {
        var from = fromPart?.vessel;
        var info = PartLoader.getPartInfoByName(KerbalPartName);
        if (pCrew == null || from == null || !from.loaded || info == null || HighLogic.CurrentGame == null
            || !fromPart.protoModuleCrew.Contains(pCrew)) return null;
        if (!GameVariables.Instance.EVAIsPossible(GameVariables.Instance.UnlockedEVA(
                ScenarioUpgradeableFacilities.GetFacilityLevel(SpaceCenterFacility.AstronautComplex)), from)) return null;
        var hatch = fromAirlock ?? (tryAllHatches ? fromPart.airlock : null);
        if (hatch == null) return null;

        var seated = pCrew.KerbalInventoryModule;
        if (seated != null && seated.part == fromPart) { pCrew.SaveInventory(seated); Object.Destroy(seated); }
        fromPart.RemoveCrewmember(pCrew);

        var node = new ConfigNode("VESSEL");
        node.AddValue("name", pCrew.name);
        node.AddValue("type", VesselType.EVA.ToString());
        node.AddValue("sit", from.situation.ToString());
        node.AddValue("landed", from.Landed); node.AddValue("splashed", from.Splashed);
        node.AddValue("lat", from.latitude); node.AddValue("lon", from.longitude); node.AddValue("alt", from.altitude);
        node.AddValue("lastUT", Planetarium.GetUniversalTime());
        var partNode = node.AddNode("PART");
        partNode.AddValue("name", KerbalPartName);
        partNode.AddValue("uid", Part.NewFlightId());
        partNode.AddValue("persistentId", Part.NewPersistentId());
        partNode.AddValue("parent", -1);
        partNode.AddValue("crew", pCrew.name);
        node.AddNode("DISCOVERY").AddValue("state", -1);
        var proto = new ProtoVessel(node, HighLogic.CurrentGame) { rotation = from.attitude };
        if (from.orbit != null) proto.orbitSnapShot = new OrbitSnapshot(from.orbit);
        var eva = proto.CreateVessel();
        HighLogic.CurrentGame.flightState.protoVessels.Add(proto);
        FlightGlobals.AddVessel(eva);
        eva.Load();
        var evaPart = eva.parts.FirstOrDefault();
        if (evaPart == null) return null;
        if (!evaPart.protoModuleCrew.Contains(pCrew)) evaPart.AddCrewmember(pCrew);
        // Both vessels follow the same path, so the kerbal stays a metre out of the hatch.
        evaPart.transform.position = hatch.position + hatch.forward;
        var inventory = evaPart.FindModuleImplementing<ModuleInventoryPart>();
        if (inventory != null) { inventory.LoadFrom(pCrew.InventoryNode); pCrew.KerbalInventoryModule = inventory; }
        FlightGlobals.SetActiveVessel(eva);
        GameEvents.onCrewOnEva.Fire(new GameEvents.FromToAction<Part, Part>(fromPart, evaPart));
        return evaPart;
    }
}
