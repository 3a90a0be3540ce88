/*
 * Reads KOFFEE_STATION_EXPERIMENT config nodes from the game database, copies each into plain
 * string dictionaries, and validates them into immutable experiment definitions. The resulting
 * catalog is then filtered against loaded science experiments, celestial bodies, PART module links
 * and part prefabs. Load parses once into a structural catalog and resolves it into Current. If
 * bodies or parts are not loaded yet, their checks are skipped and resolutionPending stays set, so
 * ResolvePendingReferences can later rerun every check from the unfiltered structural catalog.
 * Every filtering step returns a new catalog instead of changing one, and all problems are
 * gathered as strings and logged as Unity warnings prefixed with [Koffee].
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// Holds the loader's shared static state, so Load must run before Current or EquipmentPart
    /// hold anything but empty results.
    /// </summary>
    internal static class StationExperimentCatalogLoader
    {
        /// <summary>
        /// Fully filtered catalog. It is replaced at the start of Load and again at the end of
        /// every resolution pass.
        /// </summary>
        internal static StationExperimentCatalog Current { get; private set; } = StationExperimentCatalog.Empty;
        /// <summary>
        /// Catalog after parsing only. Resolution always starts from here rather than from Current,
        /// so entries dropped while game data was missing can return on a later pass.
        /// </summary>
        private static StationExperimentCatalog structural = StationExperimentCatalog.Empty;
        /// <summary>
        /// Set when the last pass ran without celestial bodies or without loaded parts, so at least
        /// one check was skipped.
        /// </summary>
        private static bool resolutionPending;
        /// <summary>
        /// Maps part names to prefabs, holding only names that occur on exactly one loaded part. It
        /// is rebuilt on every resolution pass.
        /// </summary>
        private static readonly Dictionary<string, AvailablePart> equipmentParts =
            new Dictionary<string, AvailablePart>(StringComparer.Ordinal);

        /// <summary>
        /// Returns null for unknown names, for names shared by several prefabs, and before parts
        /// have loaded. A null name throws from the dictionary lookup.
        /// </summary>
        internal static AvailablePart EquipmentPart(string name)
        {
            AvailablePart part;
            return equipmentParts.TryGetValue(name, out part) ? part : null;
        }

        /// <summary>
        /// Clears all loader state first, so a load that finds no nodes leaves the Empty catalog
        /// and nothing pending.
        /// </summary>
        internal static void Load()
        {
            Current = StationExperimentCatalog.Empty;
            structural = StationExperimentCatalog.Empty;
            resolutionPending = false;
            var nodes = GameDatabase.Instance.GetConfigNodes("KOFFEE_STATION_EXPERIMENT");
            var configs = new List<StationExperimentConfig>(nodes.Length);
            foreach (ConfigNode node in nodes)
            {
                configs.Add(Convert(node));
            }
            IReadOnlyList<string> diagnostics;
            // Parse drops entries that fail validation and every copy of a repeated id; only its
            // diagnostics are logged here.
            structural = StationExperimentCatalog.Parse(configs, out diagnostics);
            LogDiagnostics(diagnostics);
            // Passing true lets the deferral warnings appear on the first pass only; later retries
            // stay quiet.
            ResolveReferences(true);
        }

        /// <summary>
        /// Meant to be called again once game data has loaded. It does nothing when the last pass
        /// ran every check.
        /// </summary>
        internal static void ResolvePendingReferences()
        {
            if (resolutionPending)
            {
                ResolveReferences(false);
            }
        }

        /// <summary>
        /// Runs the science, body, link and equipment checks that the current game state allows;
        /// any check whose data is unavailable is passed as null and skipped.
        /// </summary>
        private static void ResolveReferences(bool reportDeferred)
        {
            // Bodies count as available only when the list exists and is non-empty.
            bool bodiesLoaded = FlightGlobals.Bodies != null && FlightGlobals.Bodies.Count > 0;
            var loadedParts = PartLoader.LoadedPartsList;
            bool partsLoaded = false;
            // Cleared before repopulating, so prefabs from an earlier pass never linger and the
            // map stays empty when no parts are loaded.
            equipmentParts.Clear();
            Dictionary<string, int> links = null;
            if (loadedParts != null && loadedParts.Count > 0)
            {
                partsLoaded = true;
                foreach (var equipmentGroup in loadedParts
                             .Where(part => part != null && part.partPrefab != null &&
                                            !string.IsNullOrWhiteSpace(part.name))
                             .GroupBy(part => part.name, StringComparer.Ordinal))
                {
                    // Ambiguous names are left out entirely. For example, two prefabs both named
                    // "probe" form a group of 2, so "probe" is not added, and any experiment
                    // requiring it fails ResolveEquipment.
                    if (equipmentGroup.Count() == 1)
                    {
                        equipmentParts.Add(equipmentGroup.Key, equipmentGroup.Single());
                    }
                }
                IReadOnlyList<string> partDiagnostics;
                // Link counting needs the loaded part list, so it happens only inside this branch;
                // otherwise links stays null and the link check is skipped.
                links = PartLinks(out partDiagnostics);
                LogDiagnostics(partDiagnostics);
            }
            IReadOnlyList<string> structuralDiagnostics, equipmentDiagnostics;
            var resolved = structural.Resolve(
                id =>
                {
                    var experiment = ResearchAndDevelopment.GetExperiment(id);
                    // An experiment that requires both atmosphere and no atmosphere is treated as
                    // missing. Returning false here also makes Resolve log its own "no matching
                    // EXPERIMENT_DEFINITION" message, so this case produces two warnings.
                    if (experiment != null && experiment.requireAtmosphere && experiment.requireNoAtmosphere)
                    {
                        Debug.LogWarning($"[Koffee] Station experiment '{id}' requires both atmosphere and no atmosphere; entry ignored.");
                        return false;
                    }
                    return experiment != null;
                },
                bodiesLoaded
                    ? (Func<string, bool>)(name => FlightGlobals.GetBodyByName(name) != null)
                    : null,
                links == null
                    ? null
                    : (Func<string, int>)(id => links.TryGetValue(id, out int count) ? count : 0),
                out structuralDiagnostics);
            LogDiagnostics(structuralDiagnostics);
            // The equipment filter runs on the already resolved catalog, so it only sees entries
            // that passed the science, body and link checks.
            Current = resolved.ResolveEquipment(partsLoaded
                ? (Func<string, bool>)equipmentParts.ContainsKey
                : null, out equipmentDiagnostics);
            LogDiagnostics(equipmentDiagnostics);
            // Either missing source keeps the pass pending. The retry redoes every check,
            // including those that already ran.
            resolutionPending = !bodiesLoaded || !partsLoaded;
            if (reportDeferred && !bodiesLoaded)
            {
                Debug.LogWarning("[Koffee] Celestial bodies are not available while loading station experiments; body resolution deferred.");
            }
            if (reportDeferred && !partsLoaded)
            {
                Debug.LogWarning("[Koffee] Loaded PART definitions are not available while loading station experiments; PART link resolution deferred.");
            }
            // Reports the count after all filters, which can be lower than the number of parsed
            // entries.
            Debug.Log($"[Koffee] Loaded {Current.Count} station experiment definitions.");
        }

        /// <summary>
        /// Copies only the listed keys and nested node types; any other keys are ignored.
        /// durationSeconds is copied only so TryParse can reject its presence.
        /// </summary>
        private static StationExperimentConfig Convert(ConfigNode node)
        {
            return new StationExperimentConfig(
                Fields(node, "name", "schemaVersion", "description", "executionModel", "scienceCategory", "researchPointsRequired", "durationSeconds", "xmitDataScalar", "recoveryScienceBonusPercent", "bodyMode", "resultReading"),
                node.GetNodes("BODY").Select(body => Fields(body, "name")).ToArray(),
                node.GetNodes("PERSONNEL").Select(personnel => Fields(personnel, "trait", "minimumLevel", "workerCount")).ToArray(),
                node.GetNodes("LAB_REQUIREMENT").Select(requirement => Fields(requirement, "capability")).ToArray(),
                node.GetNodes("PART_REQUIREMENT").Select(requirement => Fields(requirement, "name")).ToArray());
        }

        /// <summary>
        /// Every requested key ends up in the result. One value is stored as given, none as null,
        /// and several as the DuplicateValue sentinel. For example, a node with two "name" lines
        /// yields the sentinel, which Required then rejects.
        /// </summary>
        private static IReadOnlyDictionary<string, string> Fields(ConfigNode node, params string[] names)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string name in names)
            {
                string[] values = node.GetValues(name);
                result[name] = values.Length == 1 ? values[0] : values.Length == 0 ? null : StationExperimentConfig.DuplicateValue;
            }
            return result;
        }

        /// <summary>
        /// Counts, for each experimentID, how many ModuleKoffeeExperiment instances on loaded
        /// prefabs refer to it. Modules with an editorExperimentFamily are skipped. Instances are
        /// counted, not parts, so one part carrying two modules with the same id counts 2.
        /// </summary>
        private static Dictionary<string, int> PartLinks(out IReadOnlyList<string> diagnostics)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            var issues = new List<string>();
            foreach (AvailablePart part in PartLoader.LoadedPartsList)
            {
                // Skips null entries and entries without a prefab.
                if (part?.partPrefab == null)
                {
                    continue;
                }
                foreach (ModuleKoffeeExperiment module in part.partPrefab.Modules.OfType<ModuleKoffeeExperiment>())
                {
                    if (!string.IsNullOrEmpty(module.editorExperimentFamily))
                    {
                        continue;
                    }
                    // A null id becomes "" so the blank check below reports it.
                    string id = module.experimentID ?? "";
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        issues.Add($"PART '{part.name ?? "<unknown>"}' has ModuleKoffeeExperiment without experimentID.");
                        continue;
                    }
                    counts[id] = counts.TryGetValue(id, out int count) ? count + 1 : 1;
                }
            }
            // Compares against the raw config nodes, not the parsed catalog, so an id whose node
            // failed validation is not reported here as missing.
            var configured = GameDatabase.Instance.GetConfigNodes("KOFFEE_STATION_EXPERIMENT");
            foreach (string id in counts.Keys)
            {
                if (!configured.Any(node => string.Equals(node.GetValue("name"), id, StringComparison.Ordinal)))
                {
                    issues.Add($"PART link references missing KOFFEE_STATION_EXPERIMENT '{id}'.");
                }
            }
            diagnostics = issues;
            return counts;
        }

        /// <summary>
        /// Logs each diagnostic string as a separate warning.
        /// </summary>
        private static void LogDiagnostics(IEnumerable<string> diagnostics)
        {
            foreach (string diagnostic in diagnostics)
            {
                Debug.LogWarning($"[Koffee] {diagnostic}");
            }
        }
    }

    /// <summary>
    /// Crew requirement for one experiment. TryParse only builds it with trait "Scientist",
    /// minimumLevel 0 to 5 and workerCount 1.
    /// </summary>
    internal sealed class StationExperimentPersonnel
    {
        internal string Trait { get; }
        internal int MinimumLevel { get; }
        internal int WorkerCount { get; }

        internal StationExperimentPersonnel(string trait, int minimumLevel, int workerCount)
        {
            Trait = trait;
            MinimumLevel = minimumLevel;
            WorkerCount = workerCount;
        }
    }

    /// <summary>
    /// Immutable description of one validated station experiment. Apart from the research point
    /// budget, values are stored as the constructor receives them.
    /// </summary>
    internal sealed class StationExperimentDefinition
    {
        internal string Id { get; }
        internal int SchemaVersion { get; }
        internal string Description { get; }
        internal StationExperimentExecutionModel ExecutionModel { get; }
        internal ScienceCategory ScienceCategory { get; }
        internal double ResearchPointsRequired { get; }
        internal double XmitDataScalar { get; }
        internal double RecoveryScienceBonusPercent { get; }
        internal IReadOnlyList<string> Bodies { get; }
        internal StationExperimentBodyMode BodyMode { get; }

        /// <summary>
        /// Rejects NaN, both infinities, zero and negative budgets.
        /// </summary>
        private static bool FiniteBudget(double points) =>
            !double.IsNaN(points) && !double.IsInfinity(points) && points > 0.0;

        /// <summary>
        /// A blank body is never allowed. Any mode accepts every non-blank name, while Listed needs
        /// an exact, case-sensitive match; for example, with Bodies ["Mun"], "mun" returns false.
        /// </summary>
        internal bool AllowsBody(string body) =>
            !string.IsNullOrWhiteSpace(body) &&
            (BodyMode == StationExperimentBodyMode.Any ||
             Bodies.Contains(body, StringComparer.Ordinal));
        internal StationExperimentPersonnel Personnel { get; }
        internal StationLabCapability LabCapability { get; }
        internal string RequiredPartName { get; }
        internal StationResultReading ResultReading { get; }

        /// <summary>
        /// Throws ArgumentOutOfRangeException when the research budget fails FiniteBudget. The
        /// bodies sequence is copied to an array before wrapping, so later changes to the caller's
        /// collection do not show through.
        /// </summary>
        internal StationExperimentDefinition(
            string id,
            int schemaVersion,
            string description,
            StationExperimentExecutionModel executionModel,
            ScienceCategory scienceCategory,
            double researchPointsRequired,
            double xmitDataScalar,
            IEnumerable<string> bodies,
            StationExperimentPersonnel personnel,
            StationLabCapability labCapability,
            double recoveryScienceBonusPercent = 0.0,
            StationExperimentBodyMode bodyMode = StationExperimentBodyMode.Listed,
            string requiredPartName = null,
            StationResultReading resultReading = StationResultReading.None)
        {
            Id = id;
            SchemaVersion = schemaVersion;
            Description = description;
            ExecutionModel = executionModel;
            ScienceCategory = scienceCategory;
            if (!FiniteBudget(researchPointsRequired))
            {
                throw new ArgumentOutOfRangeException(nameof(researchPointsRequired));
            }
            ResearchPointsRequired = researchPointsRequired;
            XmitDataScalar = xmitDataScalar;
            RecoveryScienceBonusPercent = recoveryScienceBonusPercent;
            Bodies = new System.Collections.ObjectModel.ReadOnlyCollection<string>(bodies.ToArray());
            BodyMode = bodyMode;
            Personnel = personnel;
            LabCapability = labCapability;
            // Null is stored as "", so ResolveEquipment's IsNullOrEmpty check treats a missing
            // requirement and an empty one the same way.
            RequiredPartName = requiredPartName ?? "";
            ResultReading = resultReading;
        }
    }

    /// <summary>
    /// Raw, unvalidated string data for one config node and its child nodes. Values may be null
    /// when absent, or equal to DuplicateValue when repeated.
    /// </summary>
    internal sealed class StationExperimentConfig
    {
        internal IReadOnlyDictionary<string, string> Fields { get; }
        internal IReadOnlyList<IReadOnlyDictionary<string, string>> Bodies { get; }
        internal IReadOnlyList<IReadOnlyDictionary<string, string>> Personnel { get; }
        internal IReadOnlyList<IReadOnlyDictionary<string, string>> LabRequirements { get; }
        internal IReadOnlyList<IReadOnlyDictionary<string, string>> PartRequirements { get; }
        /// <summary>
        /// Sentinel that Fields stores for a repeated key. Required treats it as invalid.
        /// </summary>
        internal const string DuplicateValue = "<KOFFEE_DUPLICATE_VALUE>";

        internal StationExperimentConfig(
            IReadOnlyDictionary<string, string> fields,
            IReadOnlyList<IReadOnlyDictionary<string, string>> bodies,
            IReadOnlyList<IReadOnlyDictionary<string, string>> personnel,
            IReadOnlyList<IReadOnlyDictionary<string, string>> labRequirements,
            IReadOnlyList<IReadOnlyDictionary<string, string>> partRequirements = null)
        {
            Fields = fields;
            Bodies = bodies;
            Personnel = personnel;
            LabRequirements = labRequirements;
            // The part requirement list is optional; null becomes an empty list so TryParse can
            // read its Count safely.
            PartRequirements = partRequirements ?? Array.Empty<IReadOnlyDictionary<string, string>>();
        }
    }

    /// <summary>
    /// Ordinal, case-sensitive map from experiment id to definition. Parse, Resolve and
    /// ResolveEquipment each build a new catalog and leave the receiver unchanged.
    /// </summary>
    internal sealed class StationExperimentCatalog
    {
        /// <summary>
        /// Shared instance returned whenever a step accepts no entries.
        /// </summary>
        internal static readonly StationExperimentCatalog Empty =
            new StationExperimentCatalog(new Dictionary<string, StationExperimentDefinition>(StringComparer.Ordinal));

        private readonly IReadOnlyDictionary<string, StationExperimentDefinition> definitions;

        internal int Count => definitions.Count;
        internal IEnumerable<StationExperimentDefinition> Definitions => definitions.Values;

        private StationExperimentCatalog(IReadOnlyDictionary<string, StationExperimentDefinition> definitions)
        {
            this.definitions = definitions;
        }

        /// <summary>
        /// A null id returns false instead of throwing, and a stored null definition counts as
        /// absent.
        /// </summary>
        internal bool TryGet(string id, out StationExperimentDefinition definition)
        {
            if (id != null && definitions.TryGetValue(id, out definition) && definition != null)
            {
                return true;
            }
            definition = null;
            return false;
        }

        /// <summary>
        /// Validates each config independently, then drops ids that appear more than once.
        /// </summary>
        internal static StationExperimentCatalog Parse(
            IEnumerable<StationExperimentConfig> configs,
            out IReadOnlyList<string> diagnostics)
        {
            var issues = new List<string>();
            var valid = new List<StationExperimentDefinition>();
            foreach (StationExperimentConfig config in configs)
            {
                if (TryParse(config, issues, out StationExperimentDefinition definition))
                {
                    valid.Add(definition);
                }
            }
            var accepted = new Dictionary<string, StationExperimentDefinition>(StringComparer.Ordinal);
            // Only valid definitions are grouped, and every copy of a repeated id is dropped. Two
            // valid "a" entries leave neither one plus a single diagnostic, but if one copy failed
            // validation, the other is kept.
            foreach (var duplicateGroup in valid.GroupBy(definition => definition.Id, StringComparer.Ordinal))
            {
                if (duplicateGroup.Count() != 1)
                {
                    issues.Add($"Station experiment '{duplicateGroup.Key}' is defined more than once; every duplicate was ignored.");
                    continue;
                }
                accepted.Add(duplicateGroup.Key, duplicateGroup.Single());
            }
            diagnostics = issues;
            return accepted.Count == 0 ? Empty : new StationExperimentCatalog(accepted);
        }

        /// <summary>
        /// scienceExists is always called, while a null bodyExists or linkedPartCount skips that
        /// check. Every check runs even after a failure, so one definition can produce several
        /// diagnostics.
        /// </summary>
        internal StationExperimentCatalog Resolve(Func<string, bool> scienceExists,
            Func<string, bool> bodyExists, Func<string, int> linkedPartCount,
            out IReadOnlyList<string> diagnostics)
        {
            var issues = new List<string>();
            var resolved = new Dictionary<string, StationExperimentDefinition>(StringComparer.Ordinal);
            foreach (StationExperimentDefinition definition in definitions.Values)
            {
                bool accepted = true;
                if (!scienceExists(definition.Id))
                {
                    issues.Add($"Station experiment '{definition.Id}' has no matching EXPERIMENT_DEFINITION; entry ignored.");
                    accepted = false;
                }
                if (bodyExists != null)
                {
                    // Each unknown body adds its own diagnostic.
                    foreach (string body in definition.Bodies)
                    {
                        if (!bodyExists(body))
                        {
                            issues.Add($"Station experiment '{definition.Id}' references unknown body '{body}'; entry ignored.");
                            accepted = false;
                        }
                    }
                }
                if (linkedPartCount != null)
                {
                    int count = linkedPartCount(definition.Id);
                    // Both unlinked (0) and multiply linked (2 or more) experiments are rejected.
                    if (count != 1)
                    {
                        issues.Add($"Station experiment '{definition.Id}' is linked by {count.ToString(CultureInfo.InvariantCulture)} PART definitions; exactly one is required; entry ignored.");
                        accepted = false;
                    }
                }
                if (accepted)
                {
                    resolved.Add(definition.Id, definition);
                }
            }
            diagnostics = issues;
            return resolved.Count == 0 ? Empty : new StationExperimentCatalog(resolved);
        }

        /// <summary>
        /// A null partExists accepts every definition, just like an empty RequiredPartName does.
        /// </summary>
        internal StationExperimentCatalog ResolveEquipment(
            Func<string, bool> partExists, out IReadOnlyList<string> diagnostics)
        {
            var issues = new List<string>();
            var resolved = new Dictionary<string, StationExperimentDefinition>(StringComparer.Ordinal);
            foreach (StationExperimentDefinition definition in definitions.Values)
            {
                bool equipmentAvailable = string.IsNullOrEmpty(definition.RequiredPartName) ||
                                          partExists == null || partExists(definition.RequiredPartName);
                if (!equipmentAvailable)
                {
                    issues.Add($"Station experiment '{definition.Id}' requires unresolved PART '{definition.RequiredPartName}'; entry ignored.");
                    continue;
                }
                resolved.Add(definition.Id, definition);
            }
            diagnostics = issues;
            return resolved.Count == 0 ? Empty : new StationExperimentCatalog(resolved);
        }

        /// <summary>
        /// Checks every rule and records every problem rather than stopping at the first, then
        /// builds a definition only when all rules pass. The label is the raw name value, so it can
        /// be "&lt;missing&gt;" or the duplicate sentinel.
        /// </summary>
        private static bool TryParse(StationExperimentConfig config, ICollection<string> diagnostics, out StationExperimentDefinition definition)
        {
            definition = null;
            string label = Value(config.Fields, "name") ?? "<missing>";
            bool valid = true;
            // Every Required call runs even after a failure, so all missing fields are reported in
            // one pass.
            string id = Required(config.Fields, "name", label, diagnostics, ref valid);
            string description = Required(config.Fields, "description", label, diagnostics, ref valid);
            string schema = Required(config.Fields, "schemaVersion", label, diagnostics, ref valid);
            string executionText = Required(config.Fields, "executionModel", label, diagnostics, ref valid);
            string scienceCategoryText = Required(config.Fields, "scienceCategory", label, diagnostics, ref valid);
            string xmitText = Required(config.Fields, "xmitDataScalar", label, diagnostics, ref valid);
            string researchPointsText = Required(config.Fields, "researchPointsRequired", label, diagnostics, ref valid);
            // Only schemaVersion exactly 3 is accepted. A failure adds the generic invalid-field
            // message and an extra explanation.
            if (!int.TryParse(schema, NumberStyles.Integer, CultureInfo.InvariantCulture, out int schemaVersion) || schemaVersion != 3)
            {
                Invalid(label, "schemaVersion", schema, diagnostics);
                valid = false;
                diagnostics.Add($"Station experiment '{label}' requires catalog schemaVersion 3 with explicit researchPointsRequired; older catalogs are not converted.");
            }
            // Checks the same rule the constructor enforces, so config data marks the entry
            // invalid here instead of reaching the constructor's throw.
            if (!double.TryParse(researchPointsText, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double researchPointsRequired) ||
                !Finite(researchPointsRequired) || researchPointsRequired <= 0.0)
            {
                Invalid(label, "researchPointsRequired", researchPointsText, diagnostics);
                valid = false;
            }
            // SinglePhase is the only accepted text, so this value never changes.
            StationExperimentExecutionModel executionModel = StationExperimentExecutionModel.SinglePhase;
            if (!string.Equals(executionText, "SinglePhase", StringComparison.Ordinal))
            {
                Invalid(label, "executionModel", executionText, diagnostics);
                valid = false;
            }
            if (!ScienceCategories.TryParse(scienceCategoryText, out ScienceCategory scienceCategory))
            {
                Invalid(label, "scienceCategory", scienceCategoryText, diagnostics);
                valid = false;
            }
            // Any value, including the sentinel, makes the entry invalid.
            if (Value(config.Fields, "durationSeconds") != null)
            {
                Invalid(label, "durationSeconds", Value(config.Fields, "durationSeconds"), diagnostics);
                valid = false;
            }
            // The range is inclusive, so both 0 and 1 are allowed.
            if (!double.TryParse(xmitText, NumberStyles.Float, CultureInfo.InvariantCulture, out double xmitScalar) || !Finite(xmitScalar) || xmitScalar < 0.0 || xmitScalar > 1.0)
            {
                Invalid(label, "xmitDataScalar", xmitText, diagnostics);
                valid = false;
            }
            // Optional field: when absent the bonus is 0; when present it must be finite and at
            // least 0.
            string bonusText = Value(config.Fields, "recoveryScienceBonusPercent");
            double bonus = 0.0;
            if (bonusText != null && (!double.TryParse(bonusText, NumberStyles.Float, CultureInfo.InvariantCulture, out bonus) || !Finite(bonus) || bonus < 0.0))
            {
                Invalid(label, "recoveryScienceBonusPercent", bonusText, diagnostics);
                valid = false;
            }
            string bodyModeText = Value(config.Fields, "bodyMode");
            StationExperimentBodyMode bodyMode = StationExperimentBodyMode.Listed;
            // Enum.TryParse also accepts numeric text and comma-joined names. Comparing the parsed
            // value's ToString with the input rejects text that prints differently, and the final
            // test limits the result to Listed or Any.
            if (bodyModeText != null &&
                (!Enum.TryParse(bodyModeText, false, out bodyMode) ||
                 !string.Equals(bodyMode.ToString(), bodyModeText, StringComparison.Ordinal) ||
                 (bodyMode != StationExperimentBodyMode.Listed && bodyMode != StationExperimentBodyMode.Any)))
            {
                Invalid(label, "bodyMode", bodyModeText, diagnostics);
                valid = false;
            }
            // Any mode forbids BODY nodes, while Listed mode, checked next, needs at least one.
            if (bodyMode == StationExperimentBodyMode.Any && config.Bodies.Count > 0)
            {
                diagnostics.Add($"Station experiment '{label}' with bodyMode Any must not contain BODY nodes.");
                valid = false;
            }
            var bodies = new List<string>();
            if (bodyMode == StationExperimentBodyMode.Listed && config.Bodies.Count == 0)
            {
                diagnostics.Add($"Station experiment '{label}' requires at least one BODY node.");
                valid = false;
            }
            // Blank names are reported by Required and left out of the list.
            foreach (IReadOnlyDictionary<string, string> body in config.Bodies)
            {
                string name = Required(body, "name", label + ".BODY", diagnostics, ref valid);
                if (!string.IsNullOrWhiteSpace(name)) bodies.Add(name);
            }
            // Duplicates are compared case-sensitively, so "Mun" and "mun" do not clash.
            if (bodies.Count != bodies.Distinct(StringComparer.Ordinal).Count())
            {
                diagnostics.Add($"Station experiment '{label}' contains duplicate BODY names.");
                valid = false;
            }
            StationExperimentPersonnel personnel = null;
            if (config.Personnel.Count != 1)
            {
                diagnostics.Add($"Station experiment '{label}' requires exactly one PERSONNEL node.");
                valid = false;
            }
            else
            {
                var p = config.Personnel[0];
                string trait = Required(p, "trait", label + ".PERSONNEL", diagnostics, ref valid);
                string minimumText = Required(p, "minimumLevel", label + ".PERSONNEL", diagnostics, ref valid);
                string workersText = Required(p, "workerCount", label + ".PERSONNEL", diagnostics, ref valid);
                if (!string.Equals(trait, "Scientist", StringComparison.Ordinal)) { Invalid(label + ".PERSONNEL", "trait", trait, diagnostics); valid = false; }
                if (!int.TryParse(minimumText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int minimum) || minimum < 0 || minimum > 5)
                {
                    Invalid(label + ".PERSONNEL", "minimumLevel", minimumText, diagnostics); valid = false;
                }
                if (!int.TryParse(workersText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int workers) || workers != 1)
                {
                    Invalid(label + ".PERSONNEL", "workerCount", workersText, diagnostics); valid = false;
                }
                // The crew object is built only when everything checked so far is valid. Any
                // earlier failure leaves it null, which alone blocks the definition.
                if (valid && trait != null)
                {
                    personnel = new StationExperimentPersonnel(trait, minimum, workers);
                }
            }
            StationLabCapability labCapability = StationLabCapability.StationBasic;
            if (config.LabRequirements.Count != 1)
            {
                diagnostics.Add($"Station experiment '{label}' requires exactly one LAB_REQUIREMENT node.");
                valid = false;
            }
            else
            {
                string capabilityText = Required(config.LabRequirements[0], "capability", label + ".LAB_REQUIREMENT", diagnostics, ref valid);
                // The name-list check rejects numeric text and comma-joined names that
                // Enum.TryParse would accept.
                if (!Enum.TryParse(capabilityText, false, out labCapability) ||
                    !Enum.GetNames(typeof(StationLabCapability)).Contains(capabilityText, StringComparer.Ordinal))
                {
                    Invalid(label + ".LAB_REQUIREMENT", "capability", capabilityText, diagnostics); valid = false;
                }
            }
            string requiredPartName = null;
            // The part requirement is optional, with at most one node allowed.
            if (config.PartRequirements.Count > 1)
            {
                diagnostics.Add($"Station experiment '{label}' permits at most one PART_REQUIREMENT node.");
                valid = false;
            }
            else if (config.PartRequirements.Count == 1)
            {
                requiredPartName = Required(config.PartRequirements[0], "name",
                    label + ".PART_REQUIREMENT", diagnostics, ref valid);
            }
            StationResultReading resultReading = StationResultReading.None;
            string resultReadingText = Value(config.Fields, "resultReading");
            // Uses the same round-trip test as bodyMode, then limits the value to the listed
            // readings or to those StationSurfaceCapture.Required accepts.
            if (resultReadingText != null &&
                (!Enum.TryParse(resultReadingText, false, out resultReading) ||
                 !string.Equals(resultReading.ToString(), resultReadingText, StringComparison.Ordinal) ||
                 (resultReading != StationResultReading.None &&
                  resultReading != StationResultReading.RequiredPartTemperature &&
                  resultReading != StationResultReading.SolarRadiationPressure &&
                  resultReading != StationResultReading.SolarIrradiance &&
                  resultReading != StationResultReading.RequiredPartPressure &&
                  resultReading != StationResultReading.TelescopeImage &&
                  resultReading != StationResultReading.TelescopePairImage &&
                  !StationSurfaceCapture.Required(resultReading))))
            {
                Invalid(label, "resultReading", resultReadingText, diagnostics);
                valid = false;
            }
            // Any reading other than None needs a required part to read from.
            if (resultReading != StationResultReading.None && string.IsNullOrWhiteSpace(requiredPartName))
            {
                diagnostics.Add($"Station experiment '{label}' requires PART_REQUIREMENT for resultReading {resultReading}.");
                valid = false;
            }
            // Final gate. The null checks repeat what valid already covers for the required
            // fields.
            if (!valid || id == null || description == null || personnel == null) return false;
            definition = new StationExperimentDefinition(id, schemaVersion, description, executionModel, scienceCategory,
                researchPointsRequired, xmitScalar, bodies, personnel, labCapability, bonus, bodyMode, requiredPartName, resultReading);
            return true;
        }

        /// <summary>
        /// Missing, whitespace-only and duplicated values are each reported and return null, and
        /// they clear valid.
        /// </summary>
        private static string Required(IReadOnlyDictionary<string, string> fields,
            string key, string label, ICollection<string> diagnostics, ref bool valid)
        {
            string value = Value(fields, key);
            if (!string.IsNullOrWhiteSpace(value) && value != StationExperimentConfig.DuplicateValue)
            {
                return value;
            }
            Invalid(label, key, value, diagnostics);
            valid = false;
            return null;
        }

        /// <summary>
        /// An absent key returns null; the duplicate sentinel is passed through unchanged.
        /// </summary>
        private static string Value(IReadOnlyDictionary<string, string> fields, string key)
        {
            return fields.TryGetValue(key, out string value) ? value : null;
        }

        /// <summary>
        /// A null value appears as "&lt;missing&gt;" in the message.
        /// </summary>
        private static void Invalid(string label, string field, string value,
            ICollection<string> diagnostics)
        {
            diagnostics.Add($"Station experiment '{label}' has invalid field '{field}' with value '{value ?? "<missing>"}'.");
        }
        /// <summary>
        /// Rejects NaN and both infinities; it places no limit on sign or size.
        /// </summary>
        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
