/*
 * Links a stock science lab part to the kerbals' Kaffeinated state. It decides the lab's
 * condition, works out each scientist's contribution from how much of a processing window their
 * Kaffeinated coverage spans, and shows status and autonomy text. Reserve and BeginUpdate both
 * begin by calling Finish(observe: false), which clears whatever the previous cycle left behind.
 * Reserve then snapshots the lab's data and science, collects newly begun activations and may take
 * a station power lease. Finish commits those only if stored science rose or data fell, and
 * disposes them in every case. The rest gates experiment execution and station capabilities on an
 * upgrade named on the part prefab's module.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KSP.Localization;
using UnityEngine;
namespace TalbeRel.Koffee
{
    public sealed class ModuleKoffeeLab : PartModule
    {
        /// <summary>
        /// Set only when Reserve judged the lab able to advance; Finish compares the lab against
        /// beforeData and beforeScience only while this is non-null.
        /// </summary>
        private ModuleScienceConverter converter;
        /// <summary>
        /// Attempts newly begun by Coverage during Reserve; Finish commits them on progress and
        /// disposes them in any case.
        /// </summary>
        private readonly List<KaffeinationAttempt> activations = new List<KaffeinationAttempt>();
        private readonly LabTransitions transitions = new LabTransitions();
        private StationLaboratoryPower.Lease laboratoryPower;
        private float beforeData, beforeScience;
        private bool errorLogged, initializationLogged;
        /// <summary>
        /// Start at -1 so the first LogActiveCount call always logs, since no real count is
        /// negative.
        /// </summary>
        private int loggedWorking = -1, loggedScientists = -1;
        /// <summary>
        /// When true, ScientistContribution returns processingContribution instead of recomputing;
        /// BeginUpdate and Finish clear it.
        /// </summary>
        private bool processingContributionSet;
        private float processingContribution;
        internal bool PowerBlocked => laboratoryPower?.Blocked ?? false;
        [KSPField] public string stationCapabilities = "StationBasic";
        [KSPField] public string requiredExperimentUpgrade = "";
        [KSPField(isPersistant = true)] public bool experimentExecutionEnabled = true;
        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "#LOC_Koffee_StockLabUpgrade_Status")] public string experimentCapabilityDisplay = "";
        private float nextDisplayUpdate;
        private double availableCups;
        [KSPField(guiActive = true, guiName = "#Koffee_Lab_Status")] public string koffeeStatus = "";
        [KSPField(guiActive = true, guiName = "#Koffee_Lab_Autonomy")] public string estimatedAutonomy = "";
        private IReadOnlyList<ProtoCrewMember> Scientists() => KerbalWorkAssignment.LabScientists(part);
        /// <summary>
        /// Checks run in priority order, so a lab with no scientists reports NoScientists even when
        /// it is also inactive; stored data below 1e-9 counts as none.
        /// </summary>
        private LabState Condition(ModuleScienceConverter science, int scientistCount)
        {
            if (scientistCount == 0) return LabState.NoScientists;
            if (science == null || !science.IsActivated) return LabState.Inactive;
            if (science.Lab == null || science.Lab.dataStored < 1e-9D) return LabState.NoData;
            return LabState.Ready;
        }
        public void Update()
        {
            // The editor refreshes every frame, while flight goes through the half-second throttle
            // in RefreshDisplay.
            if (HighLogic.LoadedSceneIsEditor && part != null) RefreshExperimentDisplay();
            if (!HighLogic.LoadedSceneIsFlight || part == null || vessel == null) return;
            if (Time.realtimeSinceStartup >= nextDisplayUpdate) RefreshDisplay();
        }
        private void RefreshDisplay()
        {
            nextDisplayUpdate = Time.realtimeSinceStartup + 0.5f;
            RefreshExperimentDisplay();
            availableCups = KoffeeSources.Available(part);
            var scientists = Scientists();
            // Scientists with positive remaining Kaffeinated time count as working; the full array
            // also feeds the autonomy estimate together with the available cups.
            var remaining = scientists.Select(kerbal => KerbalWorkState.GetKaffeinatedRemaining(kerbal)).ToArray();
            int working = remaining.Count(value => value > 0D);
            // TimeKey returns a localization key and fills the two format arguments that
            // Localizer.Format uses on the next line.
            string key = LabDisplay.TimeKey(LabDisplay.Autonomy(remaining, availableCups, KerbalWorkState.KaffeinatedDuration),
                out string first, out string second);
            estimatedAutonomy = Localizer.Format(key, first, second);
            var stockLab = part.FindModuleImplementing<ModuleScienceConverter>();
            key = transitions.StatusKey(Condition(stockLab, scientists.Count));
            koffeeStatus = Localizer.Format(key);
            LogActiveCount(working, scientists.Count);
        }
        internal void BeginUpdate()
        {
            // Discards any unfinished reservation without refreshing the display, then sets the
            // condition and leaves contribution uncached so ScientistContribution computes it
            // live.
            Finish(observe: false);
            var scientists = Scientists();
            var science = part.FindModuleImplementing<ModuleScienceConverter>();
            StationLaboratoryPower.Observe(science);
            transitions.SetCondition(Condition(science, scientists.Count));
            processingContributionSet = false;
        }
        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            RefreshExperimentDisplay();
            // The status and autonomy fields are shown only when the part also carries a stock
            // converter.
            bool stockLab = part.FindModuleImplementing<ModuleScienceConverter>() != null;
            Fields["koffeeStatus"].guiActive = stockLab;
            Fields["estimatedAutonomy"].guiActive = stockLab;
            if (state == StartState.Editor) return;
            // Logs at most once per module instance, and only in flight.
            if (!HighLogic.LoadedSceneIsFlight || initializationLogged) return;
            initializationLogged = true;
            UnityEngine.Debug.Log(
                $"[Koffee] Lab integration enabled for part {part.partInfo?.name ?? part.name}; " +
                $"flightID={part.flightID}; Kaffeinated duration=" +
                $"{KerbalWorkState.KaffeinatedDuration.ToString("R", CultureInfo.InvariantCulture)}; ModuleScienceConverter found={stockLab}");
        }
        /// <summary>
        /// Returns the interval the converter should process, which a station power lease can
        /// shorten.
        /// </summary>
        internal double Reserve(ModuleScienceConverter science, double interval, double efficiency, double delta)
        {
            Finish(observe: false);
            var scientists = Scientists();
            transitions.SetCondition(Condition(science, scientists.Count));
            processingContributionSet = true;
            // Caches the plain stock contribution first, so the early return below still leaves a
            // cached value; it is replaced by the coverage-adjusted sum further down.
            processingContribution = TotalContribution(scientists, science.scientistBonus);
            if (!science.IsActivated || scientists.Count == 0 || science.Lab == null) return interval;
            bool canAdvance = CanAdvance(science, interval, efficiency, delta, processingContribution);
            double end = LabPatches.UpdateEndUT(science);
            // An end time that is not positive or lies more than one second past now falls back to
            // now; the window then spans delta seconds before it.
            if (!LabWork.Positive(end) || end > Planetarium.GetUniversalTime() + 1D)
                end = Planetarium.GetUniversalTime();
            double start = end - delta;
            double scienceDelta = delta;
            // A power lease can move the window and shorten it, so advancement is checked again
            // with the leased interval while the original delta is kept.
            if (StationLaboratoryPower.Enabled(science))
            {
                laboratoryPower = StationLaboratoryPower.Begin(science, start, end, interval, canAdvance);
                interval = laboratoryPower.Seconds;
                start = laboratoryPower.Start;
                end = laboratoryPower.End;
                scienceDelta = laboratoryPower.Seconds;
                canAdvance = canAdvance && CanAdvance(science, interval, efficiency, delta, processingContribution);
            }
            var settings = ScienceSettingsLoader.Current;
            // With settings disabled the bonus is zero, so mayPurchase below is false and Coverage
            // begins no new activations.
            double laboratoryBonus = settings.Enabled ? settings.ScientistBonus : 0D;
            double contribution = 0D;
            foreach (var kerbal in scientists)
            {
                double original = KerbalPerformance.StockLabContribution(kerbal, science.scientistBonus);
                // New Kaffeination is bought only when the lab can actually advance and a bonus
                // exists.
                double coverage = Coverage(kerbal, start, end, canAdvance && laboratoryBonus > 0D);
                contribution += ScienceKoffeeMath.Apply(original, laboratoryBonus, coverage, scienceDelta);
            }
            availableCups = KoffeeSources.Available(part);
            LogActiveCount(WorkingCount(), scientists.Count);
            processingContribution = (float)contribution;
            // The snapshot is taken only when advancement is possible; otherwise converter stays
            // null and Finish treats the cycle as not completed.
            if (canAdvance)
            {
                converter = science;
                beforeData = science.Lab.dataStored;
                beforeScience = science.Lab.storedScience;
            }
            return interval;
        }
        internal float ScientistContribution(float scientistBonus) =>
            processingContributionSet
                ? processingContribution
                : TotalContribution(Scientists(), scientistBonus);
        /// <summary>
        /// Progress means science rose or data fell, e.g. data 10 before and 9.5 after counts as
        /// completed even if no science was produced.
        /// </summary>
        internal void Finish(bool observe = true)
        {
            bool hadAttempts = activations.Count > 0;
            bool completed = converter != null && converter.Lab != null &&
                (converter.Lab.storedScience > beforeScience || converter.Lab.dataStored < beforeData);
            try
            {
                // The finally block disposes the lease and activations and clears the cache even
                // if a Commit throws.
                if (completed)
                {
                    laboratoryPower?.Commit();
                    foreach (var attempt in activations) attempt.Commit();
                    transitions.ConfirmProgress();
                }
            }
            finally
            {
                laboratoryPower?.Dispose();
                laboratoryPower = null;
                // Disposes in reverse order of creation.
                for (int index = activations.Count - 1; index >= 0; index--) activations[index].Dispose();
                activations.Clear();
                converter = null;
                processingContributionSet = false;
            }
            // BeginUpdate and Reserve pass false so that clearing state does not trigger condition
            // updates or display work.
            if (!observe) return;
            var science = part.FindModuleImplementing<ModuleScienceConverter>();
            int scientistCount = Scientists().Count;
            transitions.SetCondition(Condition(science, scientistCount));
            // Refreshes at once when activations were attempted, so the autonomy and status text
            // reflect the spent cups.
            if (hadAttempts || Time.realtimeSinceStartup >= nextDisplayUpdate) RefreshDisplay();
        }
        internal bool NativePowerActive()
        {
            var science = part.FindModuleImplementing<ModuleScienceConverter>();
            // Probes with a tiny 0.02 s interval at full efficiency to ask whether the lab could
            // run at all right now.
            return StationLaboratoryPower.Enabled(science) && science != null &&
                science.IsActivated && science.isEnabled && science.isActiveAndEnabled &&
                science.Lab != null &&
                CanAdvance(science, 0.02D, 1D, 0.02D, TotalContribution(Scientists(), science.scientistBonus));
        }
        private static bool CanAdvance(ModuleScienceConverter science, double interval, double efficiency,
            double delta, double contribution)
        {
            // Any non-positive interval, efficiency or delta, or zero contribution, means no
            // advancement.
            if (!LabWork.Positive(interval) || !LabWork.Positive(efficiency) || !LabWork.Positive(delta) ||
                contribution <= 0D) return false;
            // Stored data is capped at storage size and ready science at the converter's cap
            // before the production estimate.
            float data = Math.Min(science.Lab.dataStored, science.Lab.dataStorage);
            float ready = Math.Min(science.Lab.storedScience, (float)science.scienceCap);
            double effective = LabWork.Effective(interval, efficiency, delta);
            // generated = effective × dataProcessingMultiplier × contribution × data /
            // 10^researchTime; e.g. effective 1, multiplier 1, contribution 1, data 50,
            // researchTime 2 gives 0.5.
            double generated = effective * science.dataProcessingMultiplier * contribution * data /
                Math.Pow(10D, science.researchTime);
            double producedScience = science.scienceMultiplier * generated;
            return LabWork.CanAdvance(interval * efficiency / delta,
                data, ready, contribution, generated, producedScience, science.scienceCap);
        }
        private static float TotalContribution(IEnumerable<ProtoCrewMember> scientists, float scientistBonus) =>
            (float)scientists.Sum(kerbal => KerbalPerformance.StockLabContribution(kerbal, scientistBonus));
        /// <summary>
        /// Passes the kerbal's current window, or null, to the planner, whose callback tries to
        /// begin Kaffeination at a renewal time. Only newly activated attempts are kept and return
        /// their end UT; anything else is disposed and reports 0.
        /// </summary>
        private double Coverage(ProtoCrewMember kerbal, double startUT, double endUT, bool mayPurchase)
        {
            double duration = KerbalWorkState.KaffeinatedDuration;
            KaffeinatedWindow initial;
            KaffeinatedWindow? window =
                KerbalWorkState.TryGetKaffeinatedWindow(kerbal, out initial) ? initial : (KaffeinatedWindow?)null;
            return KaffeinatedCoveragePlanner.ContinuousCoverage(window, startUT, endUT, duration, mayPurchase,
                renewalUT =>
                {
                    var attempt = KerbalWorkState.TryBeginKaffeination(kerbal, part, renewalUT, false);
                    if (attempt == null || !attempt.NewlyActivated)
                    {
                        attempt?.Dispose();
                        return 0D;
                    }
                    activations.Add(attempt);
                    return attempt.UntilUT;
                });
        }
        private int WorkingCount() => Scientists().Count(KerbalWorkState.IsKaffeinated);
        private void LogActiveCount(int working, int total)
        {
            // Logs only when the working or total count changes from the last logged pair.
            if (working == loggedWorking && total == loggedScientists) return;
            loggedWorking = working;
            loggedScientists = total;
            UnityEngine.Debug.Log($"[Koffee] Lab active scientists: {working}/{total}");
        }
        internal void LogError(string message)
        {
            // Only the first error per module instance is logged.
            if (errorLogged) return;
            errorLogged = true;
            UnityEngine.Debug.LogError($"[Koffee] {message}");
        }
        internal int StationSlotCapacity =>
            StationLabRules.SlotCapacity(part?.CrewCapacity ?? 0);
        /// <summary>
        /// Without a prefab, this instance is its own definition; with one, the prefab's module is
        /// used only if exactly one exists, and zero or several yield null.
        /// </summary>
        private ModuleKoffeeLab Definition
        {
            get
            {
                var prefab = part?.partInfo?.partPrefab;
                if (prefab == null) return this;
                var modules = prefab.Modules?.OfType<ModuleKoffeeLab>().ToArray() ?? Array.Empty<ModuleKoffeeLab>();
                return modules.Length == 1 ? modules[0] : null;
            }
        }
        /// <summary>
        /// An empty id always counts as available; otherwise an upgrade handler must exist and the
        /// id must be both unlocked and enabled.
        /// </summary>
        internal static bool UpgradeAvailable(string id) => string.IsNullOrEmpty(id) ||
            (PartUpgradeManager.Handler != null && PartUpgradeManager.Handler.IsUnlocked(id) &&
             PartUpgradeManager.Handler.IsEnabled(id));
        internal static bool ReadExecutionFlag(ConfigNode node)
        {
            var values = node?.GetValues("experimentExecutionEnabled") ?? Array.Empty<string>();
            // Only a single value that parses as true yields true; a missing, repeated or
            // unparsable value yields false.
            return values.Length == 1 && bool.TryParse(values[0], out bool value) && value;
        }
        /// <summary>
        /// False when Definition is null; with no required upgrade it is true regardless of the
        /// persisted flag.
        /// </summary>
        internal bool ExecutionAvailable =>
            Definition is ModuleKoffeeLab definition && (string.IsNullOrEmpty(definition.requiredExperimentUpgrade) ||
            experimentExecutionEnabled && UpgradeAvailable(definition.requiredExperimentUpgrade));
        /// <summary>
        /// Capabilities come from the prefab definition when an upgrade is required, otherwise from
        /// this instance; ExecutionAvailable short-circuits first, so Definition is non-null here.
        /// </summary>
        internal bool Supports(StationLabCapability capability) => ExecutionAvailable &&
            HasCapability(string.IsNullOrEmpty(Definition.requiredExperimentUpgrade)
                ? stationCapabilities
                : Definition.stationCapabilities, capability);
        /// <summary>
        /// Splits on comma, semicolon or space and matches enum names exactly and case-sensitively,
        /// so "StationBasic; Extra" contains StationBasic but "stationbasic" does not.
        /// </summary>
        internal static bool HasCapability(string capabilities, StationLabCapability capability) =>
            (capabilities ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(value => string.Equals(value, capability.ToString(), StringComparison.Ordinal));
        /// <summary>
        /// Works on saved snapshot data: reads the flag from the node but takes the requirement
        /// from this instance.
        /// </summary>
        internal bool SnapshotExecutionAvailable(ConfigNode node) =>
            string.IsNullOrEmpty(requiredExperimentUpgrade) ||
            (ReadExecutionFlag(node) && UpgradeAvailable(requiredExperimentUpgrade));
        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            // An upgrade node without the key leaves the flag unchanged; any other node without it
            // sets the flag to false.
            if (node.name == "CURRENTUPGRADE" && !node.HasValue("experimentExecutionEnabled")) return;
            experimentExecutionEnabled = ReadExecutionFlag(node);
        }
        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            // Removing first keeps exactly one value, which ReadExecutionFlag requires in order to
            // read true back.
            node.RemoveValues("experimentExecutionEnabled");
            node.AddValue("experimentExecutionEnabled", experimentExecutionEnabled.ToString());
        }
        public override string GetInfo()
        {
            // Reports the missing upgrade when one is required and unavailable; otherwise lists
            // capabilities, localizing names that parse to a defined enum member and showing
            // others as written.
            string requirement = Definition?.requiredExperimentUpgrade ?? "";
            if (!string.IsNullOrEmpty(requirement) && !ExecutionAvailable)
                return Localizer.Format(
                    "#LOC_Koffee_StockLabUpgrade_Required",
                    Localizer.Format("#LOC_Koffee_StockLabUpgrade_Title"));
            string capabilities = string.IsNullOrEmpty(requirement)
                ? stationCapabilities
                : Definition.stationCapabilities;
            return Localizer.Format("#Koffee_Lab_OfferedCapabilities", string.Join(", ",
                capabilities.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(value => Enum.TryParse(value, false, out StationLabCapability capability) &&
                        Enum.IsDefined(typeof(StationLabCapability), capability)
                        ? KoffeeResearchDisplay.Laboratory(capability) : value)));
        }
        private void RefreshExperimentDisplay()
        {
            // The field is visible and filled only when the definition names a required upgrade.
            bool visible = !string.IsNullOrEmpty(Definition?.requiredExperimentUpgrade);
            Fields["experimentCapabilityDisplay"].guiActive = visible;
            Fields["experimentCapabilityDisplay"].guiActiveEditor = visible;
            experimentCapabilityDisplay = visible ? GetInfo() : "";
        }
    }
}
