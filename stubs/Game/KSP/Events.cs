// Stand-in for the game: GameEvents, the game's event hub. Add and Remove keep the handlers; Fire calls each one.
using System;
using System.Collections.Generic;
using KSP.UI.Screens;

public abstract class EventHandlers<T> where T : Delegate
{
    protected readonly List<T> handlers = new List<T>();
    public string EventName { get; }
    protected EventHandlers(string name) { EventName = name; }
    public void Add(T handler) { if (handler != null && !handlers.Contains(handler)) handlers.Add(handler); }
    public void Remove(T handler) => handlers.Remove(handler);
    public int Count => handlers.Count;
    // Handlers run in the order they were added; one that throws is logged and the rest still run.
    protected void Each(Action<T> call)
    {
        foreach (var h in handlers.ToArray())
        {
            try { call(h); }
            catch (Exception e) { UnityEngine.Debug.LogError("[GameEvents] " + EventName + ": " + e); }
        }
    }
}

public class EventVoid : EventHandlers<EventVoid.OnEvent>
{
    public delegate void OnEvent();
    public EventVoid(string name) : base(name) { }
    public void Fire() => Each(h => h());
}
public class EventData<T1> : EventHandlers<EventData<T1>.OnEvent>
{
    public delegate void OnEvent(T1 data);
    public EventData(string name) : base(name) { }
    public void Fire(T1 data) => Each(h => h(data));
}
public class EventData<T1, T2> : EventHandlers<EventData<T1, T2>.OnEvent>
{
    public delegate void OnEvent(T1 data0, T2 data1);
    public EventData(string name) : base(name) { }
    public void Fire(T1 data0, T2 data1) => Each(h => h(data0, data1));
}
public class EventData<T1, T2, T3> : EventHandlers<EventData<T1, T2, T3>.OnEvent>
{
    public delegate void OnEvent(T1 data0, T2 data1, T3 data2);
    public EventData(string name) : base(name) { }
    public void Fire(T1 data0, T2 data1, T3 data2) => Each(h => h(data0, data1, data2));
}

public enum FlightEvents { LAUNCH, STAGESEPARATION, CROSSFEED, CREW_KILLED, COLLISION, OVERHEAT, EXPLODE, SPLASHDOWN, LANDED, CREW_ON_EVA }

public class EventReport
{
    public FlightEvents eventType;
    public Part origin;
    public string sender, other, msg;
    public int stage;
    public float param;
    public EventReport(FlightEvents type, Part eventCreator, string name = "", string otherName = "", int stageNumber = 0, string customMsg = "", float param = 0)
    {
        eventType = type; origin = eventCreator; sender = name; other = otherName; stage = stageNumber; msg = customMsg; this.param = param;
    }
}

public static class GameEvents
{
    public class FromToAction<A, B>
    {
        public A from; public B to;
        public FromToAction(A from, B to) { this.from = from; this.to = to; }
    }
    public class HostedFromToAction<H, T>
    {
        public H host; public T from, to;
        public HostedFromToAction(H host, T from, T to) { this.host = host; this.from = from; this.to = to; }
    }
    public class HostTargetAction<H, T>
    {
        public H host; public T target;
        public HostTargetAction(H host, T target) { this.host = host; this.target = target; }
    }

    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>("onGameSceneLoadRequested");
    public static readonly EventData<GameScenes> onLevelWasLoaded = new EventData<GameScenes>("onLevelWasLoaded");
    public static readonly EventData<GameScenes> onLevelWasLoadedGUIReady = new EventData<GameScenes>("onLevelWasLoadedGUIReady");
    public static readonly EventData<ConfigNode> onGameStateLoad = new EventData<ConfigNode>("onGameStateLoad");
    public static readonly EventData<ConfigNode> onGameStateSave = new EventData<ConfigNode>("onGameStateSave");
    public static readonly EventData<Game> onGameStateCreated = new EventData<Game>("onGameStateCreated");
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid("onGUIApplicationLauncherReady");
    public static readonly EventVoid onGUIApplicationLauncherDestroyed = new EventVoid("onGUIApplicationLauncherDestroyed");
    public static readonly EventVoid onHideUI = new EventVoid("onHideUI");
    public static readonly EventVoid onShowUI = new EventVoid("onShowUI");
    public static readonly EventVoid onTimeWarpRateChanged = new EventVoid("onTimeWarpRateChanged");

    public static readonly EventData<Vessel> onVesselChange = new EventData<Vessel>("onVesselChange");
    public static readonly EventData<Vessel> onVesselWasModified = new EventData<Vessel>("onVesselWasModified");
    public static readonly EventData<Vessel> onVesselCrewWasModified = new EventData<Vessel>("onVesselCrewWasModified");
    public static readonly EventData<Vessel> onVesselLoaded = new EventData<Vessel>("onVesselLoaded");
    public static readonly EventData<Vessel> onVesselUnloaded = new EventData<Vessel>("onVesselUnloaded");
    public static readonly EventData<Vessel> onVesselGoOnRails = new EventData<Vessel>("onVesselGoOnRails");
    public static readonly EventData<Vessel> onVesselGoOffRails = new EventData<Vessel>("onVesselGoOffRails");
    public static readonly EventData<Vessel> onVesselDestroy = new EventData<Vessel>("onVesselDestroy");
    public static readonly EventData<Vessel> onVesselCreate = new EventData<Vessel>("onVesselCreate");
    public static readonly EventData<HostedFromToAction<Vessel, Vessel.Situations>> onVesselSituationChange = new EventData<HostedFromToAction<Vessel, Vessel.Situations>>("onVesselSituationChange");
    public static readonly EventData<HostedFromToAction<Vessel, CelestialBody>> onVesselSOIChanged = new EventData<HostedFromToAction<Vessel, CelestialBody>>("onVesselSOIChanged");
    public static readonly EventData<ProtoVessel, bool> onVesselRecovered = new EventData<ProtoVessel, bool>("onVesselRecovered");
    public static readonly EventData<ProtoVessel, MissionRecoveryDialog, float> onVesselRecoveryProcessing = new EventData<ProtoVessel, MissionRecoveryDialog, float>("onVesselRecoveryProcessing");
    public static readonly EventData<ProtoVessel, MissionRecoveryDialog, float> onVesselRecoveryProcessingComplete = new EventData<ProtoVessel, MissionRecoveryDialog, float>("onVesselRecoveryProcessingComplete");
    public static readonly EventData<EventReport> onLaunch = new EventData<EventReport>("onLaunch");
    public static readonly EventData<EventReport> onCrewKilled = new EventData<EventReport>("onCrewKilled");
    public static readonly EventData<EventReport> onOverheat = new EventData<EventReport>("onOverheat");

    public static readonly EventData<Part> onPartDie = new EventData<Part>("onPartDie");
    public static readonly EventData<Part> onPartUndock = new EventData<Part>("onPartUndock");
    public static readonly EventData<Part> onPartDeCouple = new EventData<Part>("onPartDeCouple");
    public static readonly EventData<Part> onPartActionUIDismiss = new EventData<Part>("onPartActionUIDismiss");
    public static readonly EventData<Part> onPartActionUICreate = new EventData<Part>("onPartActionUICreate");
    public static readonly EventData<FromToAction<Part, Part>> onPartCouple = new EventData<FromToAction<Part, Part>>("onPartCouple");
    public static readonly EventData<Part, PartVariant> onVariantApplied = new EventData<Part, PartVariant>("onVariantApplied");
    public static readonly EventData<ModuleInventoryPart> onModuleInventoryChanged = new EventData<ModuleInventoryPart>("onModuleInventoryChanged");

    public static readonly EventData<FromToAction<Part, Part>> onCrewOnEva = new EventData<FromToAction<Part, Part>>("onCrewOnEva");
    public static readonly EventData<FromToAction<Part, Part>> onCrewBoardVessel = new EventData<FromToAction<Part, Part>>("onCrewBoardVessel");
    public static readonly EventData<HostedFromToAction<ProtoCrewMember, Part>> onCrewTransferred = new EventData<HostedFromToAction<ProtoCrewMember, Part>>("onCrewTransferred");
    public static readonly EventData<ProtoCrewMember, string, string> onKerbalNameChanged = new EventData<ProtoCrewMember, string, string>("onKerbalNameChanged");
    public static readonly EventData<ProtoCrewMember> onKerbalAdded = new EventData<ProtoCrewMember>("onKerbalAdded");
    public static readonly EventData<ProtoCrewMember> onKerbalAddComplete = new EventData<ProtoCrewMember>("onKerbalAddComplete");
    public static readonly EventData<ProtoCrewMember> onKerbalRemoved = new EventData<ProtoCrewMember>("onKerbalRemoved");
    public static readonly EventData<ProtoCrewMember> onKerbalLevelUp = new EventData<ProtoCrewMember>("onKerbalLevelUp");
    public static readonly EventData<ProtoCrewMember, ProtoCrewMember.RosterStatus, ProtoCrewMember.RosterStatus> onKerbalStatusChange = new EventData<ProtoCrewMember, ProtoCrewMember.RosterStatus, ProtoCrewMember.RosterStatus>("onKerbalStatusChange");

    public static readonly EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>("onEditorShipModified");
    public static readonly EventData<VesselCrewManifest> onEditorShipCrewModified = new EventData<VesselCrewManifest>("onEditorShipCrewModified");

    public static readonly EventData<ScienceData> OnExperimentDeployed = new EventData<ScienceData>("OnExperimentDeployed");
    public static readonly EventData<ScienceData> OnExperimentStored = new EventData<ScienceData>("OnExperimentStored");
    public static readonly EventData<ScienceData> OnROCExperimentStored = new EventData<ScienceData>("OnROCExperimentStored");
    public static readonly EventData<float, TransactionReasons> OnScienceChanged = new EventData<float, TransactionReasons>("OnScienceChanged");
    public static readonly EventData<double, TransactionReasons> OnFundsChanged = new EventData<double, TransactionReasons>("OnFundsChanged");
    public static readonly EventData<float, TransactionReasons> OnReputationChanged = new EventData<float, TransactionReasons>("OnReputationChanged");
    public static readonly EventData<CurrencyModifierQuery> OnCurrencyModifierQuery = new EventData<CurrencyModifierQuery>("OnCurrencyModifierQuery");
    public static readonly EventData<HostTargetAction<RDTech, RDTech.OperationResult>> OnTechnologyResearched = new EventData<HostTargetAction<RDTech, RDTech.OperationResult>>("OnTechnologyResearched");
    public static readonly EventData<DifficultyOptionsMenu, bool> OnDifficultySettingsDismiss = new EventData<DifficultyOptionsMenu, bool>("OnDifficultySettingsDismiss");
    public static readonly EventData<PartModule, string, double> OnResourceConverterOutput = new EventData<PartModule, string, double>("OnResourceConverterOutput");
}

