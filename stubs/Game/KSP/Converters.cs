// Stand-in for the game: resource conversion (recipes, brokers over the part's reachable resources, the converter that
// runs a recipe over an interval), the part modules that convert resources, and the generator.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

public struct ConverterResults
{
    /// <summary>Work done: the seconds processed times the efficiency.</summary>
    public double TimeFactor;
    public string Status;
}

public class ConversionRecipe
{
    public List<ResourceRatio> Inputs { get; } = new List<ResourceRatio>();
    public List<ResourceRatio> Outputs { get; } = new List<ResourceRatio>();
    public List<ResourceRatio> Requirements { get; } = new List<ResourceRatio>();
    /// <summary>Share of each output's capacity that may be filled.</summary>
    public double FillAmount { get; set; } = 1;
    /// <summary>Share of each input's available amount that may be taken.</summary>
    public double TakeAmount { get; set; } = 1;
}

public interface IResourceBroker
{
    double AmountAvailable(Part part, string resName, double deltaTime, ResourceFlowMode flowMode);
    double AmountAvailable(Part part, int resID, double deltaTime, ResourceFlowMode flowMode);
    double RequestResource(Part part, string resName, double amount, double deltaTime, ResourceFlowMode flowMode);
    double RequestResource(Part part, int resID, double amount, double deltaTime, ResourceFlowMode flowMode);
    double StorageAvailable(Part part, string resName, double deltaTime, ResourceFlowMode flowMode, double fillAmount);
    double StorageAvailable(Part part, int resID, double deltaTime, ResourceFlowMode flowMode, double fillAmount);
    double StoreResource(Part part, string resName, double amount, double deltaTime, ResourceFlowMode flowMode);
    double StoreResource(Part part, int resID, double amount, double deltaTime, ResourceFlowMode flowMode);
}

/// <summary>Amounts and room among the resources the part reaches under the flow mode; takes and stores through
/// Part.RequestResource. Amounts are totals for the interval, deltaTime is only its length.</summary>
public class ResourceBroker : IResourceBroker
{
    static int Id(string name) => PartResourceLibrary.Instance.GetDefinition(name)?.id ?? 0;
    static bool Known(int id) => PartResourceLibrary.Instance.GetDefinition(id) != null;

    static IEnumerable<PartResource> Reachable(Part part, int id, ResourceFlowMode flowMode)
    {
        if (part == null || !Known(id)) return Enumerable.Empty<PartResource>();
        if (flowMode == ResourceFlowMode.NULL) flowMode = PartResourceLibrary.Instance.GetDefinition(id).resourceFlowMode;
        var parts = part.vessel == null ? new List<Part> { part } : part.vessel.parts;
        return parts.Where(p => part.CanCrossfeed(p, id, flowMode)).Select(p => p.Resources.GetFlowing(id, true)).Where(r => r != null).ToList();
    }

    public double AmountAvailable(Part part, string resName, double deltaTime, ResourceFlowMode flowMode) => AmountAvailable(part, Id(resName), deltaTime, flowMode);
    public double AmountAvailable(Part part, int resID, double deltaTime, ResourceFlowMode flowMode) =>
        Reachable(part, resID, flowMode).Sum(r => Math.Max(0, r.amount));
    public double RequestResource(Part part, string resName, double amount, double deltaTime, ResourceFlowMode flowMode) => RequestResource(part, Id(resName), amount, deltaTime, flowMode);
    public double RequestResource(Part part, int resID, double amount, double deltaTime, ResourceFlowMode flowMode) =>
        part == null || !Known(resID) || !(amount > 0) ? 0 : part.RequestResource(resID, amount, flowMode);
    public double StorageAvailable(Part part, string resName, double deltaTime, ResourceFlowMode flowMode, double fillAmount) => StorageAvailable(part, Id(resName), deltaTime, flowMode, fillAmount);
    public double StorageAvailable(Part part, int resID, double deltaTime, ResourceFlowMode flowMode, double fillAmount) =>
        Reachable(part, resID, flowMode).Sum(r => Math.Max(0, r.maxAmount * fillAmount - r.amount));
    public double StoreResource(Part part, string resName, double amount, double deltaTime, ResourceFlowMode flowMode) => StoreResource(part, Id(resName), amount, deltaTime, flowMode);
    public double StoreResource(Part part, int resID, double amount, double deltaTime, ResourceFlowMode flowMode) =>
        part == null || !Known(resID) || !(amount > 0) ? 0 : -part.RequestResource(resID, -amount, flowMode);
}

public class ResourceConverter
{
    readonly IResourceBroker broker;
    public ResourceConverter() : this(new ResourceBroker()) { }
    public ResourceConverter(IResourceBroker broker) { this.broker = broker ?? new ResourceBroker(); }

    /// <summary>Runs the recipe over deltaTime seconds at the given efficiency. Nothing runs while a requirement is not
    /// present; the interval shrinks to what the inputs can feed and the outputs can hold (dump-excess outputs never
    /// limit it). Inputs are then taken, the outputs of the work actually fed are stored, and each is announced.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ConverterResults ProcessRecipe(double deltaTime, ConversionRecipe recipe, Part resPart, PartModule resModule, float efficiencyBonus)
    {
        ConverterResults result = new ConverterResults();
        double efficiency = efficiencyBonus;
        string missing = MissingRequirement(recipe, resPart, deltaTime);
        double interval = deltaTime;
        if (recipe == null || resPart == null || !(deltaTime > 0) || !(efficiency > 0))
        {
            result.Status = "Idle";
            return result;
        }
        if (missing != null) interval = 0;
        List<ResourceRatio> inputs = recipe.Inputs;
        int inputCount = inputs.Count;
        for (int i = 0; i < inputCount; i++)
        {
            ResourceRatio input = inputs[i];
            double rate = input.Ratio * efficiency;
            double available = broker.AmountAvailable(resPart, input.ResourceName, deltaTime, input.FlowMode) * recipe.TakeAmount;
            if (rate > 0 && available < rate * interval)
            {
                interval = Math.Max(0, available / rate);
                missing = input.ResourceName;
            }
        }
        interval = OutputLimit(recipe, resPart, deltaTime, efficiency, interval, out string full);
        List<ResourceRatio> debits = recipe.Inputs;
        int debitCount = debits.Count;
        double work = interval * efficiency;
        double fed = work;
        for (int j = 0; j < debitCount; j++)
        {
            ResourceRatio debit = debits[j];
            double taken = broker.RequestResource(resPart, debit.ResourceName, debit.Ratio * work, deltaTime, debit.FlowMode);
            fed = debit.Ratio > 0 ? Math.Min(fed, Math.Max(0, taken) / debit.Ratio) : fed;
        }
        if (fed > 0)
            foreach (ResourceRatio product in recipe.Outputs)
            {
                double amount = product.Ratio * fed;
                double stored = broker.StoreResource(resPart, product.ResourceName, amount, deltaTime, product.FlowMode);
                GameEvents.OnResourceConverterOutput.Fire(resModule, product.ResourceName, stored);
            }
        result.TimeFactor = fed;
        result.Status = fed > 0 ? "Operational" : missing != null ? "Missing " + missing : full != null ? full + " full" : "Idle";
        return result;
    }

    string MissingRequirement(ConversionRecipe recipe, Part resPart, double deltaTime) => recipe?.Requirements
        .Where(r => broker.AmountAvailable(resPart, r.ResourceName, deltaTime, r.FlowMode) < r.Ratio).Select(r => r.ResourceName).FirstOrDefault();

    /// <summary>The interval shortened to what the outputs that may not be dumped have room for.</summary>
    double OutputLimit(ConversionRecipe recipe, Part resPart, double deltaTime, double efficiency, double interval, out string full)
    {
        full = null;
        foreach (var output in recipe.Outputs.Where(o => !o.DumpExcess && o.Ratio > 0))
        {
            double room = broker.StorageAvailable(resPart, output.ResourceName, deltaTime, output.FlowMode, recipe.FillAmount);
            if (room >= output.Ratio * efficiency * interval) continue;
            interval = Math.Max(0, room / (output.Ratio * efficiency));
            full = output.ResourceName;
        }
        return interval;
    }
}

/// <summary>A part module that runs a recipe while activated. Each physics frame it processes the time since its last
/// update (saved, so a reloaded vessel catches up) through a ResourceConverter.</summary>
public class BaseConverter : PartModule
{
    [KSPField] public string ConverterName = "";
    [KSPField] public bool UseSpecialistBonus;
    [KSPField] public string ExperienceEffect = "";
    [KSPField(isPersistant = true)] public bool IsActivated;
    [KSPField(isPersistant = true)] protected double lastUpdateTime;
    [KSPField(guiActive = true, guiName = "Status")] public string status = "Inactive";
    public IEnumerable<ResourceRatio> inputList = new List<ResourceRatio>();
    public IEnumerable<ResourceRatio> outputList = new List<ResourceRatio>();
    IEnumerable<ResourceRatio> reqList = new List<ResourceRatio>();
    double fillAmount = 1, takeAmount = 1;
    readonly ResourceConverter converter = new ResourceConverter();

    public override string GetModuleDisplayName() => string.IsNullOrEmpty(ConverterName) ? base.GetModuleDisplayName() : ConverterName;

    [KSPEvent(guiActive = true, guiName = "Start Converter")]
    public void StartResourceConverter()
    {
        IsActivated = true;
        lastUpdateTime = Planetarium.GetUniversalTime();
        status = "Operational";
    }
    [KSPEvent(guiActive = true, guiName = "Stop Converter")]
    public void StopResourceConverter()
    {
        IsActivated = false;
        status = "Inactive";
    }

    /// <summary>The recipe from the INPUT_RESOURCE, OUTPUT_RESOURCE and REQUIRED_RESOURCE nodes (ResourceName, Ratio,
    /// DumpExcess, FlowMode), plus FillAmount and TakeAmount; a save without them keeps the part's.</summary>
    public override void OnLoad(ConfigNode node)
    {
        base.OnLoad(node);
        if (node.HasNode("INPUT_RESOURCE") || node.HasNode("OUTPUT_RESOURCE") || node.HasNode("REQUIRED_RESOURCE"))
        {
            inputList = node.GetNodes("INPUT_RESOURCE").Select(Ratio).ToList();
            outputList = node.GetNodes("OUTPUT_RESOURCE").Select(Ratio).ToList();
            reqList = node.GetNodes("REQUIRED_RESOURCE").Select(Ratio).ToList();
        }
        var c = CultureInfo.InvariantCulture;
        if (double.TryParse(node.GetValue("FillAmount"), NumberStyles.Float, c, out double fill)) fillAmount = fill;
        if (double.TryParse(node.GetValue("TakeAmount"), NumberStyles.Float, c, out double take)) takeAmount = take;
    }
    static ResourceRatio Ratio(ConfigNode n)
    {
        double.TryParse(n.GetValue("Ratio"), NumberStyles.Float, CultureInfo.InvariantCulture, out double ratio);
        bool.TryParse(n.GetValue("DumpExcess"), out bool dump);
        var mode = Enum.TryParse(n.GetValue("FlowMode"), true, out ResourceFlowMode m) ? m : ResourceFlowMode.NULL;
        return new ResourceRatio(n.GetValue("ResourceName") ?? "", ratio, dump, mode);
    }

    /// <summary>The recipe to run over the interval; null runs nothing (status tells why).</summary>
    protected virtual ConversionRecipe PrepareRecipe(double deltaTime)
    {
        var recipe = new ConversionRecipe { FillAmount = fillAmount, TakeAmount = takeAmount };
        recipe.Inputs.AddRange(inputList);
        recipe.Outputs.AddRange(outputList);
        recipe.Requirements.AddRange(reqList);
        return recipe;
    }
    /// <summary>What the converter does with the work done, beyond moving the recipe's resources.</summary>
    protected virtual void PostProcess(ConverterResults result, double deltaTime) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!HighLogic.LoadedSceneIsFlight || part == null || part.State == PartStates.DEAD || vessel == null || !vessel.loaded) return;
        double now = Planetarium.GetUniversalTime();
        double deltaTime = lastUpdateTime > 0 ? now - lastUpdateTime : 0;
        lastUpdateTime = now;
        if (!IsActivated) { status = "Inactive"; return; }
        if (!(deltaTime > 0)) return;
        var recipe = PrepareRecipe(deltaTime);
        if (recipe == null) return;
        var result = converter.ProcessRecipe(deltaTime, recipe, part, this, 1f);
        PostProcess(result, deltaTime);
        status = result.Status;
    }
}

public class ModuleResourceConverter : BaseConverter { }

/// <summary>Ground and atmosphere resource maps are not simulated: a harvester runs its configured recipe.</summary>
public class ModuleResourceHarvester : BaseConverter { }

/// <summary>The lab's converter: runs its recipe while the part's lab has scientists aboard, who count through
/// GetScientists.</summary>
public class ModuleScienceConverter : BaseConverter
{
    [KSPField] public float scientistBonus;
    [KSPField] public float dataProcessingMultiplier = 1;
    [KSPField] public float researchTime;
    [KSPField] public float scienceMultiplier = 1;
    [KSPField] public int scienceCap;
    /// <summary>Electric charge per second that the lab declares it draws while researching.</summary>
    public ModuleScienceLab Lab;

    public override void OnStart(StartState state)
    {
        base.OnStart(state);
        Lab = part.FindModuleImplementing<ModuleScienceLab>();
    }

    /// <summary>Scientists in the part, each counting one plus the bonus per experience level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetScientists() =>
        part == null ? 0 : part.protoModuleCrew.Where(c => c.HasEffect("ScienceSkill")).Sum(c => 1f + scientistBonus * c.experienceLevel);

    protected override ConversionRecipe PrepareRecipe(double deltaTime)
    {
        if (Lab == null) { status = "No lab"; return null; }
        if (GetScientists() <= 0) { status = "No scientists"; return null; }
        if (!(Lab.dataStored > 0)) { status = "No data"; return null; }
        if (Lab.storedScience >= scienceCap) { status = "Science full"; return null; }
        return base.PrepareRecipe(deltaTime);
    }
    /// <summary>Data used: the work times the processing rate, the scientists and the stored data, over 10^researchTime;
    /// science made: scienceMultiplier per unit of data, up to scienceCap.</summary>
    protected override void PostProcess(ConverterResults result, double deltaTime)
    {
        if (Lab == null || !(result.TimeFactor > 0)) return;
        double data = Math.Min(Lab.dataStored, Lab.dataStorage);
        double used = Math.Min(Lab.dataStored, result.TimeFactor * dataProcessingMultiplier * GetScientists() * data / Math.Pow(10, researchTime));
        double made = Math.Min(scienceMultiplier * used, Math.Max(0, scienceCap - Lab.storedScience));
        if (scienceMultiplier > 0) used = made / scienceMultiplier;
        Lab.dataStored -= (float)used;
        Lab.storedScience += (float)made;
    }
}

public class ModuleResource
{
    public string name = "";
    public double rate;
}
public class ModuleResourceHandler
{
    public readonly List<ModuleResource> inputResources = new List<ModuleResource>();
    public readonly List<ModuleResource> outputResources = new List<ModuleResource>();
}

/// <summary>Produces its outputs and consumes its inputs at their rates while active (or always): each physics frame,
/// over the time since the previous one, as far as the inputs last. The throttle is not simulated.</summary>
public class ModuleGenerator : PartModule
{
    [KSPField] public bool isAlwaysActive;
    [KSPField] public bool isThrottleControlled;
    [KSPField(isPersistant = true)] public bool generatorIsActive;
    [KSPField(guiActive = true, guiName = "Status")] public string status = "Off";
    public readonly ModuleResourceHandler resHandler = new ModuleResourceHandler();
    double lastUT;

    public override void OnLoad(ConfigNode node)
    {
        base.OnLoad(node);
        if (!node.HasNode("INPUT_RESOURCE") && !node.HasNode("OUTPUT_RESOURCE")) return;
        resHandler.inputResources.Clear(); resHandler.outputResources.Clear();
        foreach (var n in node.GetNodes("INPUT_RESOURCE")) resHandler.inputResources.Add(Resource(n));
        foreach (var n in node.GetNodes("OUTPUT_RESOURCE")) resHandler.outputResources.Add(Resource(n));
    }
    static ModuleResource Resource(ConfigNode n)
    {
        var r = new ModuleResource { name = n.GetValue("name") ?? "" };
        double.TryParse(n.GetValue("rate"), NumberStyles.Float, CultureInfo.InvariantCulture, out r.rate);
        return r;
    }

    [KSPEvent(guiActive = true, guiName = "Activate Generator")]
    public void Activate() { generatorIsActive = true; status = "Active"; }
    [KSPEvent(guiActive = true, guiName = "Shutdown Generator")]
    public void Shutdown() { generatorIsActive = false; status = "Off"; }

    public void FixedUpdate()
    {
        if (!HighLogic.LoadedSceneIsFlight || part == null || part.State == PartStates.DEAD || vessel == null || !vessel.loaded) return;
        double now = Planetarium.GetUniversalTime(), dt = lastUT > 0 ? now - lastUT : 0;
        lastUT = now;
        if (!(isAlwaysActive || generatorIsActive) || !(dt > 0)) return;
        double share = 1;
        foreach (var input in resHandler.inputResources.Where(r => r.rate > 0))
        {
            part.GetConnectedResourceTotals(PartResourceLibrary.Instance.GetDefinition(input.name)?.id ?? 0, out double amount, out _);
            share = Math.Min(share, amount / (input.rate * dt));
        }
        foreach (var input in resHandler.inputResources.Where(r => r.rate > 0)) part.RequestResource(input.name, input.rate * dt * share);
        foreach (var output in resHandler.outputResources.Where(r => r.rate > 0)) part.RequestResource(output.name, -output.rate * dt * share);
        status = share > 0 ? "Active" : "Missing input";
    }
}
