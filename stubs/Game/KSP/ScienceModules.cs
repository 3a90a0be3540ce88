// Stand-in for the game: the part modules of science - experiments, data containers, the science lab, antennas and
// the samples taken from asteroids and comets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using KSP.UI.Screens.Flight.Dialogs;
using UnityEngine;

public interface IScienceDataContainer
{
    ScienceData[] GetData();
    int GetScienceCount();
    bool IsRerunnable();
    void ReviewData();
    void ReviewDataItem(ScienceData data);
    void DumpData(ScienceData data);
    void ReturnData(ScienceData data);
}

/// <summary>An experiment on a part: deploying it gathers one result for the subject of where the vessel is; the
/// result stays on the part until it is transmitted, processed, moved to a container or discarded. A non-rerunnable
/// experiment becomes inoperable when its result leaves, until it is reset.</summary>
public class ModuleScienceExperiment : PartModule, IScienceDataContainer
{
    [KSPField] public string experimentID = "";
    [KSPField] public bool useStaging, rerunnable = true, resettable = true;
    [KSPField] public float xmitDataScalar = 1f;
    /// <summary>Indices in the part's module list of the modules that animate the experiment.</summary>
    [KSPField] public string fxModuleIndices = "";
    [KSPField(isPersistant = true)] public bool Deployed, Inoperable, DeployEventDisabled;
    ScienceData experimentData;
    ScienceSubject subject;
    List<IScalarModule> fxModules = new List<IScalarModule>();
    PopupDialog overwriteDialog;
    ExperimentsResultDialog resultsDialog;
    bool resettingExperiment;

    public override void OnLoad(ConfigNode node)
    {
        var saved = node.GetNode("ScienceData");
        if (saved != null) experimentData = new ScienceData(saved);
    }
    public override void OnSave(ConfigNode node) => experimentData?.Save(node.AddNode("ScienceData"));
    public override void OnStart(StartState state)
    {
        fxModules = fxModuleIndices.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out int i) && i >= 0 && i < part.Modules.Count ? part.Modules[i] as IScalarModule : null).Where(m => m != null).ToList();
        updateModuleUI();
    }

    [KSPEvent(guiActive = true, guiName = "Deploy")]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeployExperiment() { if (!Inoperable) StartCoroutine(gatherData(false)); }
    [KSPAction("Deploy")]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeployAction(KSPActionParam param) { if (!Inoperable) StartCoroutine(gatherData(false)); }
    [KSPEvent(guiActiveUnfocused = true, externalToEVAOnly = true, guiName = "Deploy")]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeployExperimentExternal() { if (!Inoperable) StartCoroutine(gatherData(false)); }
    /// <summary>Staging runs the experiment when it is set to stage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnActive() { if (useStaging && stagingEnabled && !Inoperable) StartCoroutine(gatherData(false)); }
    [KSPEvent(guiActive = true, guiActiveUnfocused = true, guiName = "Review Data")]
    public void ReviewDataEvent() => ReviewData();
    /// <summary>Clears the result and makes the experiment ready to run again.</summary>
    [KSPEvent(guiActive = true, guiActiveUnfocused = true, guiName = "Reset")]
    public void ResetExperiment()
    {
        if (!resettable) return;
        resettingExperiment = true;
        try
        {
            dumpData();
            Deployed = Inoperable = DeployEventDisabled = false;
            updateModuleUI();
        }
        finally { resettingExperiment = false; }
    }

    /// <summary>Finds the subject of where the vessel is and deploys; the result comes in OnScienceCompleteDelay. An
    /// experiment that still holds a result shows that result instead of running.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator gatherData(bool silent)
    {
        if (experimentData != null) { if (!silent) ReviewData(); yield break; }
        var experiment = ResearchAndDevelopment.GetExperiment(experimentID);
        var body = vessel?.mainBody;
        if (experiment == null || body == null) yield break;
        var situation = ScienceUtil.GetExperimentSituation(vessel);
        if (!experiment.IsAvailableWhile(situation, body))
        {
            Debug.Log("[" + part.partInfo?.title + "] " + experiment.experimentTitle + " can't be done " + ScienceUtil.SituationText(situation) + " " + body.bodyName);
            yield break;
        }
        string biome = experiment.BiomeIsRelevantWhile(situation) ? ScienceUtil.GetExperimentBiome(body, vessel.latitude, vessel.longitude) : "";
        subject = ResearchAndDevelopment.GetExperimentSubject(experiment, situation, body, biome, ScienceUtil.GetBiomedisplayName(body, biome));
        Deployed = true;
        updateModuleUI();
        yield return StartCoroutine(OnScienceCompleteDelay(silent));
    }
    /// <summary>Records the result (OnExperimentDeployed tells it), then shows it on the next frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator OnScienceCompleteDelay(bool silent)
    {
        var experiment = ResearchAndDevelopment.GetExperiment(experimentID);
        if (experiment == null || subject == null) yield break;
        experimentData = new ScienceData(experiment.baseValue * experiment.dataScale, 1f, xmitDataScalar, 0f, subject.id, subject.title, false, part.flightID, "");
        DeployEventDisabled = true;
        GameEvents.OnExperimentDeployed.Fire(experimentData);
        updateModuleUI();
        yield return null;
        if (!silent) ReviewData();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void dumpData()
    {
        experimentData = null;
        updateModuleUI();
    }
    /// <summary>The result has left the part: a rerunnable experiment is ready again, another becomes inoperable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void endExperiment(ScienceData data)
    {
        if (rerunnable) { Deployed = false; DeployEventDisabled = false; }
        else Inoperable = true;
        updateModuleUI();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void updateModuleUI()
    {
        Events["DeployExperiment"].active = Events["DeployExperimentExternal"].active = !Inoperable && !DeployEventDisabled;
        Events["ReviewDataEvent"].active = experimentData != null;
        Events["ResetExperiment"].active = resettable && (experimentData != null || Deployed || Inoperable);
    }

    public ScienceData[] GetData() => experimentData != null ? new[] { experimentData } : new ScienceData[0];
    public int GetScienceCount() => experimentData != null ? 1 : 0;
    public bool IsRerunnable() => rerunnable;
    public void ReviewData()
    {
        if (experimentData == null || resultsDialog != null && resultsDialog.Shows(experimentData)) return;
        var data = experimentData;
        var page = new ExperimentResultDialogPage(part, data, data.baseTransmitValue, data.transmitBonus, false, "", resettable,
            new ScienceLabSearch(vessel, data), discardData, keepData, sendDataToComms, sendDataToLab);
        resultsDialog = ExperimentsResultDialog.DisplayResult(page);
    }
    public void ReviewDataItem(ScienceData data) { if (data != null && data == experimentData) ReviewData(); }
    public void DumpData(ScienceData data)
    {
        if (data == null || data != experimentData) return;
        dumpData();
        endExperiment(data);
    }
    /// <summary>Takes a result back, as when it could not leave.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReturnData(ScienceData data)
    {
        if (data == null) return;
        experimentData = data;
        data.container = part.flightID;
        Deployed = DeployEventDisabled = true;
        updateModuleUI();
    }

    void keepData(ScienceData data) => resultsDialog = null;
    void discardData(ScienceData data)
    {
        resultsDialog = null;
        if (resettable) ResetExperiment();
        else DumpData(data);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void sendDataToComms(ScienceData data)
    {
        resultsDialog = null;
        var transmitter = ScienceUtil.GetBestTransmitter(vessel);
        if (transmitter == null || data != experimentData) return;
        dumpData();
        transmitter.TransmitData(new List<ScienceData> { data });
        endExperiment(data);
    }
    /// <summary>Hands the result to the first lab on the vessel that can store it; it leaves the part once stored.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void sendDataToLab(ScienceData data)
    {
        resultsDialog = null;
        var lab = new ScienceLabSearch(vessel, data).NextLabForData;
        if (lab != null) lab.StartCoroutine(lab.ProcessData(data, DumpData));
    }
}

/// <summary>Stores science data up to its capacity (0 for no limit), each subject once unless repeats are allowed.</summary>
public class ModuleScienceContainer : PartModule, IScienceDataContainer
{
    [KSPField] public int capacity;
    [KSPField] public bool allowRepeatedSubjects;
    List<ScienceData> dataStore = new List<ScienceData>();
    /// <summary>The data whose review page is open.</summary>
    List<ScienceData> pagesWithDialogs = new List<ScienceData>();

    public override void OnLoad(ConfigNode node)
    {
        dataStore.Clear();
        foreach (var n in node.GetNodes("ScienceData")) dataStore.Add(new ScienceData(n));
    }
    public override void OnSave(ConfigNode node) { foreach (var d in dataStore) d.Save(node.AddNode("ScienceData")); }

    public ScienceData[] GetData() => dataStore.ToArray();
    public int GetScienceCount() => dataStore.Count;
    public bool IsRerunnable() => false;
    bool HasRoomFor(ScienceData data) =>
        (capacity <= 0 || dataStore.Count < capacity) && (allowRepeatedSubjects || !dataStore.Any(d => d.subjectID == data.subjectID));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddData(ScienceData data)
    {
        if (data == null || dataStore.Contains(data) || !HasRoomFor(data)) return false;
        data.container = part.flightID;
        dataStore.Add(data);
        return true;
    }
    /// <summary>Moves the data of the sources (other containers too, unless experimentsOnly) into this container; data
    /// of a subject already here is left at its source, or discarded with dumpRepeats. True when anything moved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StoreData(List<IScienceDataContainer> experiments, bool dumpRepeats, bool experimentsOnly, bool silent)
    {
        int stored = 0;
        foreach (var source in experiments ?? new List<IScienceDataContainer>())
        {
            if (source == null || ReferenceEquals(source, this) || experimentsOnly && source is ModuleScienceContainer) continue;
            foreach (var data in source.GetData())
            {
                if (AddData(data)) { source.DumpData(data); stored++; GameEvents.OnExperimentStored.Fire(data); }
                else if (dumpRepeats && !allowRepeatedSubjects && dataStore.Any(d => d.subjectID == data.subjectID)) source.DumpData(data);
            }
        }
        if (!silent) Debug.Log("[" + part.partInfo?.title + "] " + stored + " science reports stored");
        return stored > 0;
    }
    public void ReviewData() { foreach (var d in dataStore.ToArray()) ReviewDataItem(d); }
    public void ReviewDataItem(ScienceData data)
    {
        if (!dataStore.Contains(data) || pagesWithDialogs.Contains(data)) return;
        pagesWithDialogs.Add(data);
        var page = new ExperimentResultDialogPage(part, data, data.baseTransmitValue, data.transmitBonus, false, "", false,
            new ScienceLabSearch(vessel, data), d => { pagesWithDialogs.Remove(d); DumpData(d); }, d => pagesWithDialogs.Remove(d), sendDataToComms, sendDataToLab);
        ExperimentsResultDialog.DisplayResult(page);
    }
    public void DumpData(ScienceData data) { dataStore.Remove(data); pagesWithDialogs.Remove(data); }
    /// <summary>Takes data back into the container.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReturnData(ScienceData data)
    {
        if (data == null || dataStore.Contains(data)) return;
        data.container = part.flightID;
        dataStore.Add(data);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void sendDataToComms(ScienceData data)
    {
        pagesWithDialogs.Remove(data);
        var transmitter = ScienceUtil.GetBestTransmitter(vessel);
        if (transmitter == null || !dataStore.Remove(data)) return;
        transmitter.TransmitData(new List<ScienceData> { data });
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void sendDataToLab(ScienceData data)
    {
        pagesWithDialogs.Remove(data);
        var lab = new ScienceLabSearch(vessel, data).NextLabForData;
        if (lab != null) lab.StartCoroutine(lab.ProcessData(data, DumpData));
    }

    static List<IScienceDataContainer> Sources(Vessel v) => v == null ? new List<IScienceDataContainer>()
        : v.parts.Where(p => p != null && p.State != PartStates.DEAD).SelectMany(p => p.Modules.OfType<IScienceDataContainer>()).ToList();
    /// <summary>The container that the active kerbal on EVA carries.</summary>
    internal static ModuleScienceContainer EvaContainer() =>
        FlightGlobals.ActiveVessel is Vessel v && v.isEVA ? v.parts.SelectMany(p => p.Modules.OfType<ModuleScienceContainer>()).FirstOrDefault() : null;

    [KSPEvent(guiActive = true, guiName = "Review Stored Data")]
    public void ReviewDataEvent() => ReviewData();
    /// <summary>Collects the data of every experiment and container on the vessel.</summary>
    [KSPEvent(guiActive = true, guiName = "Collect All")]
    public void CollectAllEvent() => StoreData(Sources(vessel), false, false, false);
    /// <summary>Picks another part of the vessel whose container takes this one's data.</summary>
    [KSPEvent(guiActive = true, guiName = "Transfer Data")]
    public void TransferDataEvent()
    {
        PartItemTransfer.DismissActive();
        ExperimentTransfer.Create(part, this, (action, target) =>
        {
            if (action == PartItemTransfer.DismissAction.ItemMoved) target?.FindModuleImplementing<ModuleScienceContainer>()?.StoreData(new List<IScienceDataContainer> { this }, false, false, false);
        });
    }
    /// <summary>A kerbal on EVA stores the data it carries here.</summary>
    [KSPEvent(guiActiveUnfocused = true, externalToEVAOnly = true, guiName = "Store Experiments")]
    public void StoreDataExternalEvent() { var eva = EvaContainer(); if (eva != null) StoreData(new List<IScienceDataContainer> { eva }, false, false, false); }
    /// <summary>A kerbal on EVA takes the data stored here.</summary>
    [KSPEvent(guiActiveUnfocused = true, externalToEVAOnly = true, guiName = "Take Data")]
    public void CollectDataExternalEvent() { var eva = EvaContainer(); if (eva != null) eva.StoreData(new List<IScienceDataContainer> { this }, false, false, false); }
}

/// <summary>A science lab: it takes each subject's data once and stores it as lab data for its converter to research.</summary>
public class ModuleScienceLab : PartModule
{
    [KSPField] public int crewsRequired = 1;
    [KSPField] public float dataStorage, SurfaceBonus, ContextBonus, homeworldMultiplier = 1f;
    [KSPField(isPersistant = true)] public float dataStored, storedScience;
    /// <summary>The subjects whose data this lab has taken.</summary>
    public List<string> ExperimentData = new List<string>();
    public bool processingData;
    public ModuleScienceConverter Converter => part?.FindModuleImplementing<ModuleScienceConverter>();

    public override void OnLoad(ConfigNode node)
    {
        var taken = node.GetNode("EXPERIMENTS");
        if (taken != null) ExperimentData = taken.GetValues("subject").ToList();
    }
    public override void OnSave(ConfigNode node)
    {
        var taken = node.AddNode("EXPERIMENTS");
        foreach (var id in ExperimentData) taken.AddValue("subject", id);
    }

    /// <summary>Crewed by at least the crew it needs.</summary>
    public bool IsOperational() => isEnabled && part != null && part.protoModuleCrew.Count >= crewsRequired;

    /// <summary>The lab data that the report is worth here, and the science its subject would learn: the report's
    /// value scaled by the game's science rewards, raised on the surface, for data of this body, and at home.</summary>
    internal float DataValue(ScienceData data, out ScienceSubject subject, out float subjectScience)
    {
        subject = ResearchAndDevelopment.GetSubjectByID(data?.subjectID);
        subjectScience = subject == null ? 0f : ResearchAndDevelopment.GetScienceValue(data.dataAmount, data.scienceValueRatio, subject, 1f);
        var v = vessel;
        if (subject == null || v == null) return 0f;
        float value = subjectScience * (HighLogic.CurrentGame?.Parameters.Career.ScienceGainMultiplier ?? 1f);
        if (v.Landed) value *= 1f + SurfaceBonus;
        if (v.mainBody != null && data.subjectID.Contains(v.mainBody.bodyName)) value *= 1f + ContextBonus;
        if ((v.Landed || v.Splashed) && v.mainBody == FlightGlobals.GetHomeBody()) value *= homeworldMultiplier;
        return (float)Math.Round(value);
    }

    /// <summary>Processes the report (the lab is busy for a frame), stores it and tells the caller.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator ProcessData(ScienceData data, Callback<ScienceData> onComplete)
    {
        processingData = true;
        yield return null;
        processingData = false;
        if (!IsStorable(data)) yield break;
        StoreData(data);
        onComplete?.Invoke(data);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void StoreData(ScienceData data)
    {
        float value = DataValue(data, out ScienceSubject subject, out float subjectScience);
        if (subject == null) return;
        dataStored += value;
        ExperimentData.Add(data.subjectID);
        subject.science += subjectScience;
        if (subject.applyScienceScale) subject.scientificValue = ResearchAndDevelopment.GetSubjectValue(subject.science, subject);
        data.labValue = value;
    }
    /// <summary>Whether the lab can take the report now: operating, idle, a subject it has not had, and room for it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal bool IsStorable(ScienceData data)
    {
        if (data == null || processingData || !IsOperational() || ExperimentData.Contains(data.subjectID)) return false;
        float value = DataValue(data, out _, out _);
        return value > 0f && dataStored + value <= dataStorage;
    }
}

/// <summary>The first lab on the vessel that can store the data.</summary>
public class ScienceLabSearch
{
    public ModuleScienceLab NextLabForData { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ScienceLabSearch(Vessel vessel, ScienceData data)
    {
        NextLabForData = vessel?.parts.Where(p => p != null && p.State != PartStates.DEAD).SelectMany(p => p.Modules.OfType<ModuleScienceLab>())
            .FirstOrDefault(lab => lab.IsStorable(data));
    }
}

public enum AntennaType { INTERNAL, DIRECT, RELAY }

/// <summary>An antenna: data handed to it is transmitted home and credited by R&amp;D at its transmission value; while
/// the vessel has no link home the data waits in the antenna's queue.</summary>
public class ModuleDataTransmitter : PartModule
{
    [KSPField] public AntennaType antennaType = AntennaType.DIRECT;
    [KSPField] public double antennaPower;
    readonly List<ScienceData> transmitQueue = new List<ScienceData>();
    readonly List<Callback> onTransmitted = new List<Callback>();

    /// <summary>Whether the vessel reaches home (without a CommNet module, nothing limits it).</summary>
    internal bool CanTransmit() => isEnabled && vessel != null && (vessel.Connection == null || vessel.Connection.IsConnectedHome);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TransmitData(List<ScienceData> dataQueue) => TransmitData(dataQueue, null);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TransmitData(List<ScienceData> dataQueue, Callback callback)
    {
        if (dataQueue != null) transmitQueue.AddRange(dataQueue.Where(d => d != null && !transmitQueue.Contains(d)));
        if (callback != null) onTransmitted.Add(callback);
        if (CanTransmit()) transmitQueued();
    }
    /// <summary>Transmits every report held on the vessel.</summary>
    [KSPEvent(guiActive = true, guiName = "Transmit Data")]
    public void StartTransmission()
    {
        var queue = queueVesselData();
        foreach (var data in queue)
            vessel.parts.SelectMany(p => p.Modules.OfType<IScienceDataContainer>()).FirstOrDefault(c => c.GetData().Contains(data))?.DumpData(data);
        TransmitData(queue);
    }
    /// <summary>The reports held by the experiments and containers of the vessel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    List<ScienceData> queueVesselData() =>
        vessel == null ? new List<ScienceData>() : vessel.parts.Where(p => p != null && p.State != PartStates.DEAD)
            .SelectMany(p => p.Modules.OfType<IScienceDataContainer>()).SelectMany(c => c.GetData()).ToList();

    protected void Update() { if (transmitQueue.Count > 0 && CanTransmit()) transmitQueued(); }
    void transmitQueued()
    {
        var sent = transmitQueue.ToArray();
        transmitQueue.Clear();
        foreach (var data in sent)
        {
            var subject = ResearchAndDevelopment.GetSubjectByID(data.subjectID);
            if (subject != null) ResearchAndDevelopment.Instance.SubmitScienceData(data.dataAmount, data.scienceValueRatio, subject, data.baseTransmitValue * (1f + data.transmitBonus), vessel.protoVessel, false);
            Debug.Log("[" + part.partInfo?.title + "] transmitted " + data.title);
        }
        var callbacks = onTransmitted.ToArray();
        onTransmitted.Clear();
        foreach (var c in callbacks) c();
    }
}

/// <summary>A kerbal on EVA takes a sample of an asteroid or comet into the science container it carries.</summary>
static class SpaceObjectSample
{
    internal static void Take(PartModule target, string experimentId, float xmitDataScalar, ModuleScienceContainer container, ref ScienceData data, ref ScienceSubject subject)
    {
        var experiment = ResearchAndDevelopment.GetExperiment(experimentId);
        var v = container?.vessel;
        if (experiment == null || v?.mainBody == null) return;
        var situation = ScienceUtil.GetExperimentSituation(v);
        if (!experiment.IsAvailableWhile(situation, v.mainBody)) return;
        // Each object is its own subject: the object's name stands where a biome would.
        string name = target.vessel?.vesselName ?? target.part.partInfo?.name ?? "";
        subject = ResearchAndDevelopment.GetExperimentSubject(experiment, situation, v.mainBody, name.Replace(" ", ""), name);
        if (subject == null) return;
        data = new ScienceData(experiment.baseValue * experiment.dataScale, 1f, xmitDataScalar, 0f, subject.id, subject.title, false, container.part.flightID, "");
        if (!container.AddData(data)) { data = null; return; }
        GameEvents.OnExperimentDeployed.Fire(data);
    }
}

public class ModuleAsteroid : PartModule
{
    [KSPField] public string sampleExperimentId = "";
    [KSPField] public float xmitDataScalar = 1f;
    ScienceData experimentData;
    ScienceSubject subject;
    [KSPEvent(guiActiveUnfocused = true, externalToEVAOnly = true, guiName = "Take Sample")]
    public void TakeSampleEVAEvent() { var c = ModuleScienceContainer.EvaContainer(); if (c != null) performSampleExperiment(c); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void performSampleExperiment(ModuleScienceContainer container) =>
        SpaceObjectSample.Take(this, sampleExperimentId, xmitDataScalar, container, ref experimentData, ref subject);
}

public class ModuleComet : PartModule
{
    [KSPField] public string sampleExperimentId = "";
    [KSPField] public float xmitDataScalar = 1f;
    ScienceData experimentData;
    ScienceSubject subject;
    [KSPEvent(guiActiveUnfocused = true, externalToEVAOnly = true, guiName = "Take Sample")]
    public void TakeSampleEVAEvent() { var c = ModuleScienceContainer.EvaContainer(); if (c != null) performSampleExperiment(c); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void performSampleExperiment(ModuleScienceContainer container) =>
        SpaceObjectSample.Take(this, sampleExperimentId, xmitDataScalar, container, ref experimentData, ref subject);
}
