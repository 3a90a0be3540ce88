// Stand-in for the game: science experiments, subjects and data, situations and biomes, and Research and Development
// (the science total, the subjects studied, the tech tree and recovered science).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using KSP.UI.Screens;
using KSP.UI.Screens.SpaceCenter.MissionSummaryDialog;

namespace Experience
{
    /// <summary>A skill that a trait grants; EXPERIENCE_TRAIT nodes name their EFFECT nodes by these class names.</summary>
    public abstract class ExperienceEffect { }
}
namespace Experience.Effects
{
    public class ScienceSkill : ExperienceEffect { }
}

[Flags]
public enum ExperimentSituations { SrfLanded = 1, SrfSplashed = 2, FlyingLow = 4, FlyingHigh = 8, InSpaceLow = 16, InSpaceHigh = 32 }

/// <summary>An experiment from an EXPERIMENT_DEFINITION node.</summary>
public class ScienceExperiment
{
    public string id = "", experimentTitle = "";
    public float baseValue, scienceCap, dataScale = 1f;
    public uint situationMask, biomeMask;
    public bool requireAtmosphere, requireNoAtmosphere;

    internal ScienceExperiment(ConfigNode n)
    {
        var c = CultureInfo.InvariantCulture;
        id = n.GetValue("id") ?? ""; experimentTitle = n.GetValue("title") ?? id;
        float.TryParse(n.GetValue("baseValue"), NumberStyles.Float, c, out baseValue);
        float.TryParse(n.GetValue("scienceCap"), NumberStyles.Float, c, out scienceCap);
        if (float.TryParse(n.GetValue("dataScale"), NumberStyles.Float, c, out float scale)) dataScale = scale;
        uint.TryParse(n.GetValue("situationMask"), out situationMask);
        uint.TryParse(n.GetValue("biomeMask"), out biomeMask);
        bool.TryParse(n.GetValue("requireAtmosphere"), out requireAtmosphere);
        bool.TryParse(n.GetValue("requireNoAtmosphere"), out requireNoAtmosphere);
    }
    public bool IsAvailableWhile(ExperimentSituations situation, CelestialBody body) =>
        (situationMask & (uint)situation) != 0 && body != null && (!requireAtmosphere || body.atmosphere) && (!requireNoAtmosphere || !body.atmosphere);
    public bool BiomeIsRelevantWhile(ExperimentSituations situation) => (biomeMask & (uint)situation) != 0;
}

/// <summary>What can be learnt from one experiment in one place: the science gathered so far against its cap.</summary>
public class ScienceSubject
{
    public string id, title;
    public float dataScale, subjectValue, scienceCap, science;
    /// <summary>The share of the subject still to learn, from 1 (untouched) down to 0.</summary>
    public float scientificValue = 1f;
    public bool applyScienceScale = true;
    public ScienceSubject(string id, string title, float dataScale, float subjectValue, float scienceCap)
    { this.id = id; this.title = title; this.dataScale = dataScale; this.subjectValue = subjectValue; this.scienceCap = scienceCap; }
    internal ScienceSubject(ConfigNode n) : this(n.GetValue("id"), n.GetValue("title") ?? "", F(n, "dataScale", 1), F(n, "subjectValue", 1), F(n, "scienceCap", 0))
    {
        science = F(n, "science", 0); scientificValue = F(n, "scientificValue", 1);
        if (bool.TryParse(n.GetValue("applyScienceScale"), out bool scale)) applyScienceScale = scale;
    }
    static float F(ConfigNode n, string key, float fallback) => float.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
    internal void Save(ConfigNode n)
    {
        var c = CultureInfo.InvariantCulture;
        n.AddValue("id", id); n.AddValue("title", title); n.AddValue("dataScale", dataScale.ToString("R", c));
        n.AddValue("subjectValue", subjectValue.ToString("R", c)); n.AddValue("scienceCap", scienceCap.ToString("R", c));
        n.AddValue("science", science.ToString("R", c)); n.AddValue("scientificValue", scientificValue.ToString("R", c));
        n.AddValue("applyScienceScale", applyScienceScale);
    }
}

/// <summary>The result of one experiment run, as a part holds it until it is transmitted, processed or recovered.</summary>
public class ScienceData
{
    public float dataAmount, scienceValueRatio = 1f, baseTransmitValue, transmitBonus, labValue;
    public string subjectID = "", title = "", extraResultString = "";
    public bool triggered;
    /// <summary>The flightID of the part that holds the data.</summary>
    public uint container;

    public ScienceData(float amount, float scienceValueRatio, float xmitValue, float xmitBonus, string id, string title, bool triggered, uint container, string extraResultString)
    {
        dataAmount = amount; this.scienceValueRatio = scienceValueRatio; baseTransmitValue = xmitValue; transmitBonus = xmitBonus;
        subjectID = id ?? ""; this.title = title ?? ""; this.triggered = triggered; this.container = container; this.extraResultString = extraResultString ?? "";
    }
    public ScienceData(ConfigNode n)
    {
        var c = CultureInfo.InvariantCulture;
        // The result's line breaks are written as \n, so a result of several lines stays on one line of the save.
        subjectID = n.GetValue("subjectID") ?? ""; title = n.GetValue("title") ?? ""; extraResultString = Regex.Replace(n.GetValue("result") ?? "", @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);
        float.TryParse(n.GetValue("data"), NumberStyles.Float, c, out dataAmount);
        if (float.TryParse(n.GetValue("scienceValueRatio"), NumberStyles.Float, c, out float ratio)) scienceValueRatio = ratio;
        float.TryParse(n.GetValue("xmit"), NumberStyles.Float, c, out baseTransmitValue);
        float.TryParse(n.GetValue("xmitBonus"), NumberStyles.Float, c, out transmitBonus);
        float.TryParse(n.GetValue("labValue"), NumberStyles.Float, c, out labValue);
        bool.TryParse(n.GetValue("triggered"), out triggered);
        uint.TryParse(n.GetValue("container"), out container);
    }
    public void Save(ConfigNode n)
    {
        var c = CultureInfo.InvariantCulture;
        n.AddValue("data", dataAmount.ToString("R", c)); n.AddValue("subjectID", subjectID); n.AddValue("title", title);
        n.AddValue("scienceValueRatio", scienceValueRatio.ToString("R", c)); n.AddValue("xmit", baseTransmitValue.ToString("R", c));
        n.AddValue("xmitBonus", transmitBonus.ToString("R", c)); n.AddValue("labValue", labValue.ToString("R", c));
        n.AddValue("triggered", triggered); n.AddValue("container", container);
        n.AddValue("result", extraResultString.Replace("\\", "\\\\").Replace("\n", "\\n"));
    }
}

public static class ScienceUtil
{
    /// <summary>The vessel's situation for science: on the surface, flying below or above the body's flying threshold
    /// while inside its atmosphere, or in space below or above its space threshold.</summary>
    public static ExperimentSituations GetExperimentSituation(Vessel v)
    {
        if (v.situation == Vessel.Situations.LANDED || v.situation == Vessel.Situations.PRELAUNCH) return ExperimentSituations.SrfLanded;
        if (v.situation == Vessel.Situations.SPLASHED) return ExperimentSituations.SrfSplashed;
        var body = v.mainBody;
        if (body != null && body.atmosphere && v.altitude < body.atmosphereDepth)
            return v.altitude < Threshold(body, "flyingAltitudeThreshold", body.atmosphereDepth / 2) ? ExperimentSituations.FlyingLow : ExperimentSituations.FlyingHigh;
        return v.altitude < Threshold(body, "spaceAltitudeThreshold", body?.Radius ?? 0) ? ExperimentSituations.InSpaceLow : ExperimentSituations.InSpaceHigh;
    }
    /// <summary>The name of the biome at the latitude and longitude (degrees), without its spaces as in a subject's id;
    /// empty where the body has no biomes.</summary>
    public static string GetExperimentBiome(CelestialBody body, double lat, double lon) =>
        body?.BiomeMap?.GetAtt(lat * Math.PI / 180, lon * Math.PI / 180)?.name.Replace(" ", "") ?? "";
    public static string GetBiomedisplayName(CelestialBody body, string biome)
    {
        var att = body?.BiomeMap?.Attributes?.FirstOrDefault(a => a.name == biome || a.name.Replace(" ", "") == biome);
        return string.IsNullOrEmpty(att?.displayname) ? biome ?? "" : att.displayname;
    }
    /// <summary>The strongest antenna on the vessel that can reach home; null when none can.</summary>
    public static ModuleDataTransmitter GetBestTransmitter(Vessel v) =>
        v == null ? null : v.parts.Where(p => p != null && p.State != PartStates.DEAD).SelectMany(p => p.Modules.OfType<ModuleDataTransmitter>())
            .Where(t => t.CanTransmit()).OrderByDescending(t => t.antennaPower).FirstOrDefault();

    // A body's science values come from the SCIENCE node of its BODY node.
    static ConfigNode BodyScience(CelestialBody body) => body == null ? null
        : GameDatabase.Instance.GetConfigNodes("BODY").FirstOrDefault(n => n.GetValue("name") == body.bodyName)?.GetNode("SCIENCE");
    static double Threshold(CelestialBody body, string key, double fallback) =>
        double.TryParse(BodyScience(body)?.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : fallback;
    /// <summary>How much an experiment is worth in the situation at the body (the SCIENCE node's
    /// landedDataValue, splashedDataValue, flyingLowDataValue, ...; 1 where not given).</summary>
    internal static float SituationValue(CelestialBody body, ExperimentSituations situation)
    {
        string key = char.ToLowerInvariant(situation.ToString()[0]) + situation.ToString().Substring(1);
        key = key.Replace("srfLanded", "landed").Replace("srfSplashed", "splashed") + "DataValue";
        return float.TryParse(BodyScience(body)?.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 1f;
    }
    internal static string SituationText(ExperimentSituations situation)
    {
        switch (situation)
        {
            case ExperimentSituations.SrfLanded: return "landed at";
            case ExperimentSituations.SrfSplashed: return "splashed down at";
            case ExperimentSituations.FlyingLow: return "flying low over";
            case ExperimentSituations.FlyingHigh: return "flying high over";
            case ExperimentSituations.InSpaceLow: return "in space near";
            default: return "in space high over";
        }
    }
}

/// <summary>A node of the tech tree, from a TECH node: researching it makes its parts available.</summary>
public class RDTech
{
    public enum State { Unavailable, Available }
    public enum OperationResult { Failure, Successful }
    public string techID = "", title = "";
    public int scienceCost;
    internal string[] parents = Array.Empty<string>();
    public State state;
    public ResearchAndDevelopment host;
    /// <summary>The parts whose TechRequired is this tech.</summary>
    public List<AvailablePart> partsAssigned = new List<AvailablePart>();
    public List<AvailablePart> partsPurchased = new List<AvailablePart>();

    public bool PartIsPurchased(AvailablePart part) => partsPurchased.Contains(part);
    /// <summary>Buys the part; in a career game its entry cost comes out of the funds, and without the funds it fails.</summary>
    public bool PurchasePart(AvailablePart part)
    {
        if (part == null || PartIsPurchased(part)) return false;
        if (HighLogic.CurrentGame?.Mode == Game.Modes.CAREER && part.entryCost > 0)
        {
            if (Funding.Instance == null || Funding.Instance.Funds < part.entryCost) return false;
            Funding.Instance.AddFunds(-part.entryCost, TransactionReasons.RnDPartPurchase);
        }
        partsPurchased.Add(part);
        return true;
    }
    /// <summary>Researches the tech when its parents are researched and R&amp;D has the science for it; outside career
    /// games its parts come with it. OnTechnologyResearched tells the result.</summary>
    internal OperationResult Research()
    {
        var result = state != State.Available && host != null && host.Science >= scienceCost
            && parents.All(p => ResearchAndDevelopment.GetTechnologyState(p) == State.Available) ? OperationResult.Successful : OperationResult.Failure;
        if (result == OperationResult.Successful)
        {
            host.AddScience(-scienceCost, TransactionReasons.RnDTechResearch);
            state = State.Available;
            if (HighLogic.CurrentGame?.Mode != Game.Modes.CAREER) foreach (var p in partsAssigned) if (!PartIsPurchased(p)) partsPurchased.Add(p);
        }
        GameEvents.OnTechnologyResearched.Fire(new GameEvents.HostTargetAction<RDTech, OperationResult>(this, result));
        return result;
    }
}

/// <summary>Research and Development in science and career games: the science total, the subjects studied and the
/// tech tree's state. It credits the science of a recovered vessel's stored data.</summary>
[KSPScenario(ScenarioCreationOptions.AddToNewScienceSandboxGames | ScenarioCreationOptions.AddToExistingScienceSandboxGames | ScenarioCreationOptions.AddToNewCareerGames | ScenarioCreationOptions.AddToExistingCareerGames,
    GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
public class ResearchAndDevelopment : ScenarioModule
{
    public static ResearchAndDevelopment Instance { get; private set; }
    float science;
    readonly Dictionary<string, ScienceSubject> subjects = new Dictionary<string, ScienceSubject>();
    readonly Dictionary<string, RDTech> techs = new Dictionary<string, RDTech>();
    static readonly Dictionary<ConfigNode, ScienceExperiment> experiments = new Dictionary<ConfigNode, ScienceExperiment>();

    public float Science => science;
    /// <summary>Whether the game keeps a tech tree (science and career games).</summary>
    public static bool Tracking => HighLogic.CurrentGame != null && (HighLogic.CurrentGame.Mode == Game.Modes.CAREER || HighLogic.CurrentGame.Mode == Game.Modes.SCIENCE_SANDBOX);

    public override void OnAwake()
    {
        Instance = this;
        GameEvents.onVesselRecoveryProcessing.Add(onVesselRecoveryProcessing);
    }
    protected void OnDestroy()
    {
        GameEvents.onVesselRecoveryProcessing.Remove(onVesselRecoveryProcessing);
        if (Instance == this) Instance = null;
    }

    /// <summary>Reads the total, the subjects and the tech states; the tree comes from the TECH nodes (id, title, cost,
    /// parent values), where a tech costing nothing is researched from the start.</summary>
    public override void OnLoad(ConfigNode node)
    {
        float.TryParse(node.GetValue("sci"), NumberStyles.Float, CultureInfo.InvariantCulture, out science);
        subjects.Clear();
        foreach (var n in node.GetNodes("Science")) { var s = new ScienceSubject(n); if (!string.IsNullOrEmpty(s.id)) subjects[s.id] = s; }
        techs.Clear();
        foreach (var n in GameDatabase.Instance.GetConfigNodes("TECH"))
        {
            var tech = new RDTech { techID = n.GetValue("id") ?? "", title = n.GetValue("title") ?? "", host = this, parents = n.GetValues("parent") };
            int.TryParse(n.GetValue("cost"), out tech.scienceCost);
            if (tech.techID == "" || techs.ContainsKey(tech.techID)) continue;
            tech.partsAssigned = PartLoader.LoadedPartsList.Where(p => p.TechRequired == tech.techID).ToList();
            tech.state = tech.scienceCost <= 0 ? RDTech.State.Available : RDTech.State.Unavailable;
            if (tech.state == RDTech.State.Available && HighLogic.CurrentGame?.Mode != Game.Modes.CAREER) tech.partsPurchased.AddRange(tech.partsAssigned);
            techs[tech.techID] = tech;
        }
        foreach (var n in node.GetNodes("Tech"))
        {
            if (!techs.TryGetValue(n.GetValue("id") ?? "", out var tech)) continue;
            if (Enum.TryParse(n.GetValue("state"), out RDTech.State s)) tech.state = s;
            foreach (var name in n.GetValues("part"))
            {
                var part = tech.partsAssigned.FirstOrDefault(p => p.name == name);
                if (part != null && !tech.PartIsPurchased(part)) tech.partsPurchased.Add(part);
            }
        }
    }
    public override void OnSave(ConfigNode node)
    {
        node.SetValue("sci", science.ToString("R", CultureInfo.InvariantCulture), true);
        node.RemoveNodes("Tech"); node.RemoveNodes("Science");
        foreach (var tech in techs.Values)
        {
            var n = node.AddNode("Tech");
            n.AddValue("id", tech.techID); n.AddValue("state", tech.state.ToString());
            foreach (var p in tech.partsPurchased) n.AddValue("part", p.name);
        }
        foreach (var s in subjects.Values) s.Save(node.AddNode("Science"));
    }

    /// <summary>Adds science after the currency modifiers have their say; OnScienceChanged tells the new total.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddScience(float value, TransactionReasons reason)
    {
        CurrencyModifierQuery query = new CurrencyModifierQuery(reason, 0f, value, 0f);
        GameEvents.OnCurrencyModifierQuery.Fire(query);
        science += value + query.GetEffectDelta(Currency.Science);
        GameEvents.OnScienceChanged.Fire(science, reason);
    }

    /// <summary>Credits data on its subject: the subject learns its share (unless the data was reverse engineered) and
    /// the science, scaled by the game's science rewards, is added. Returns the science credited.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float SubmitScienceData(float dataAmount, float scienceValueRatio, ScienceSubject subject, float xmitScalar, ProtoVessel source, bool reverseEngineered)
    {
        if (subject == null) return 0f;
        if (!subjects.ContainsKey(subject.id)) subjects[subject.id] = subject;
        float value = GetScienceValue(dataAmount, scienceValueRatio, subject, xmitScalar);
        if (!reverseEngineered)
        {
            subject.science += value;
            if (subject.applyScienceScale) subject.scientificValue = GetSubjectValue(subject.science, subject);
        }
        float credit = value * (HighLogic.CurrentGame?.Parameters.Career.ScienceGainMultiplier ?? 1f);
        AddScience(credit, TransactionReasons.ScienceTransmission);
        return credit;
    }

    /// <summary>The science that the data adds to its subject: its share of a full data set, times the subject's
    /// value, the ratio and the transmission scalar, times what is left to learn, never past the cap.</summary>
    public static float GetScienceValue(float dataAmount, float scienceValueRatio, ScienceSubject subject, float xmitScalar = 1f)
    {
        if (subject == null || subject.dataScale <= 0f) return 0f;
        float value = dataAmount / subject.dataScale * subject.subjectValue * scienceValueRatio * xmitScalar * subject.scientificValue;
        return Math.Max(0f, Math.Min(value, subject.scienceCap - subject.science));
    }
    /// <summary>The share of the subject still to learn once it holds this much science.</summary>
    public static float GetSubjectValue(float subjectScience, ScienceSubject subject) =>
        subject == null || subject.scienceCap <= 0f ? 0f : Math.Max(0f, 1f - subjectScience / subject.scienceCap);

    public static ScienceExperiment GetExperiment(string experimentID)
    {
        var node = GameDatabase.Instance.GetConfigNodes("EXPERIMENT_DEFINITION").FirstOrDefault(n => n.GetValue("id") == experimentID);
        if (node == null) return null;
        if (!experiments.TryGetValue(node, out var experiment)) experiments[node] = experiment = new ScienceExperiment(node);
        return experiment;
    }

    /// <summary>The subject of the experiment in the situation at the body and biome ("experiment@BodySituationBiome"),
    /// kept by R&amp;D from its first use.</summary>
    public static ScienceSubject GetExperimentSubject(ScienceExperiment experiment, ExperimentSituations situation, CelestialBody body, string biome, string biomeDisplayName)
    {
        if (experiment == null || body == null) return null;
        string id = experiment.id + "@" + body.bodyName + situation + (biome ?? "");
        if (Instance != null && Instance.subjects.TryGetValue(id, out var known)) return known;
        float value = ScienceUtil.SituationValue(body, situation);
        string where = body.bodyName + (string.IsNullOrEmpty(biomeDisplayName) ? "" : "'s " + biomeDisplayName);
        var subject = new ScienceSubject(id, experiment.experimentTitle + " " + ScienceUtil.SituationText(situation) + " " + where, experiment.dataScale, value, experiment.scienceCap * value);
        if (Instance != null) Instance.subjects[id] = subject;
        return subject;
    }
    /// <summary>The subject by its id; one not studied yet is made from the experiment, body, situation and biome the
    /// id names. Null without R&amp;D or for an id that names no experiment, body and situation.</summary>
    public static ScienceSubject GetSubjectByID(string subjectID)
    {
        if (Instance == null || string.IsNullOrEmpty(subjectID)) return null;
        if (Instance.subjects.TryGetValue(subjectID, out var known)) return known;
        int at = subjectID.IndexOf('@');
        var experiment = at > 0 ? GetExperiment(subjectID.Substring(0, at)) : null;
        if (experiment == null) return null;
        string rest = subjectID.Substring(at + 1);
        var body = FlightGlobals.Bodies.Where(b => rest.StartsWith(b.bodyName, StringComparison.Ordinal)).OrderByDescending(b => b.bodyName.Length).FirstOrDefault();
        if (body == null) return null;
        rest = rest.Substring(body.bodyName.Length);
        var situations = Enum.GetValues(typeof(ExperimentSituations)).Cast<ExperimentSituations>().Where(s => rest.StartsWith(s.ToString(), StringComparison.Ordinal)).ToArray();
        if (situations.Length == 0) return null;
        var situation = situations.OrderByDescending(s => s.ToString().Length).First();
        string biome = rest.Substring(situation.ToString().Length);
        return GetExperimentSubject(experiment, situation, body, biome, ScienceUtil.GetBiomedisplayName(body, biome));
    }

    public static RDTech.State GetTechnologyState(string techID) =>
        Instance != null && techID != null && Instance.techs.TryGetValue(techID, out var tech) ? tech.state : RDTech.State.Unavailable;
    public static string GetTechnologyTitle(string techID) =>
        GameDatabase.Instance.GetConfigNodes("TECH").FirstOrDefault(n => n.GetValue("id") == techID)?.GetValue("title") ?? "";
    /// <summary>Whether the part's tech is researched; every part is available where the game keeps no tech tree.</summary>
    public static bool PartTechAvailable(AvailablePart part) =>
        !Tracking || part != null && (string.IsNullOrEmpty(part.TechRequired) || GetTechnologyState(part.TechRequired) == RDTech.State.Available);
    /// <summary>Researches the tech (the player's R&amp;D button).</summary>
    public RDTech.OperationResult ResearchTech(string techID) =>
        techID != null && techs.TryGetValue(techID, out var tech) ? tech.Research() : RDTech.OperationResult.Failure;

    /// <summary>Credits every ScienceData node stored in the recovered vessel's part modules, and lists each on the
    /// recovery dialog. The locals keep their order: the part snapshot is local 2, the data node local 8.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void onVesselRecoveryProcessing(ProtoVessel pv, MissionRecoveryDialog dialog, float recoveryFactor)
    {
        ScienceData data;
        ProtoPartModuleSnapshot module;
        ProtoPartSnapshot part;
        ScienceSubject subject;
        float earned;
        int p, m, d;
        ConfigNode node;
        ConfigNode[] nodes;
        if (pv == null) return;
        for (p = 0; p < pv.protoPartSnapshots.Count; p++)
        {
            part = pv.protoPartSnapshots[p];
            for (m = 0; m < part.modules.Count; m++)
            {
                module = part.modules[m];
                nodes = module.moduleValues.GetNodes("ScienceData");
                for (d = 0; d < nodes.Length; d++)
                {
                    node = nodes[d];
                    data = new ScienceData(node);
                    subject = GetSubjectByID(data.subjectID);
                    if (subject == null) continue;
                    earned = SubmitScienceData(data.dataAmount, data.scienceValueRatio, subject, 1f, pv, false);
                    if (dialog == null) continue;
                    dialog.scienceEarned += earned;
                    dialog.totalScience = science;
                    dialog.AddDataWidget(ScienceSubjectWidget.Create(subject, data.dataAmount, earned, dialog));
                }
            }
        }
    }
}
