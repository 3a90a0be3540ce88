/*
 * Turns KOFFEE_ENGINEERING_TARGET config nodes into an immutable registry of part, module-family
 * and experience-effect triples. It also picks the crew who may work a converter and remembers
 * which part an EVA kerbal came from. Load copies five fields per node into case-insensitive
 * dictionaries, passes them to EngineeringTargetRegistry.Parse, logs the warnings and publishes
 * the result through Current. EngineeringWorkAssignment filters a converter's vessel crew to
 * profiled engineers with the needed effect and scores them by extraction or refining affinity.
 * EvaKoffeeSources records the source part's flightID when an EVA starts, saves and loads it
 * through Harmony postfixes on KerbalEVA, and resolves it back to a loaded part on demand.
 */
using Experience;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TalbeRel.Koffee
{
    // Production loader for one global metadata record per existing converter.
    // Malformed individual copies are reported with their config name, disabled
    // records are skipped, and duplicates retain only the first occurrence.
    static class EngineeringTargetLoader
    {
        /// <summary>
        /// Starts as Empty, so Count and Matches work before Load runs; Load replaces the whole
        /// reference in one assignment instead of editing it.
        /// </summary>
        internal static EngineeringTargetRegistry Current { get; private set; }
          = EngineeringTargetRegistry.Empty;

        internal static void Load()
        {
            ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("KOFFEE_ENGINEERING_TARGET");
            var values = new List<IReadOnlyDictionary<string, string>>(nodes.Length);
            foreach (ConfigNode node in nodes)
            {
                // All five keys are inserted even when a node lacks a field, holding whatever
                // GetValue returns, so Parse reports absent fields through the same null handling
                // for every node.
                values.Add(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["name"] = node.GetValue("name"),
                    ["part"] = node.GetValue("part"),
                    ["module"] = node.GetValue("module"),
                    ["experienceEffect"] = node.GetValue("experienceEffect"),
                    ["enabled"] = node.GetValue("enabled")
                });
            }

            Current = EngineeringTargetRegistry.Parse(values, out IReadOnlyList<string> warnings);
            foreach (string warning in warnings)
                Debug.LogWarning("[Koffee] " + warning);
            // Count covers only records that were named, unique, enabled and valid, so it can be
            // lower than the number of config nodes.
            Debug.Log($"[Koffee] Loaded {Current.Count} engineering targets.");
        }
    }

    /// <summary>
    /// One parsed target; Parse stores name, part and effect already trimmed, and the fields never
    /// change after construction.
    /// </summary>
    sealed class EngineeringTarget
    {
        internal string Name { get; }
        internal string PartName { get; }
        internal EngineeringModuleFamily ModuleFamily { get; }
        internal string ExperienceEffect { get; }

        internal EngineeringTarget(string name, string partName,
            EngineeringModuleFamily moduleFamily, string experienceEffect)
        {
            Name = name;
            PartName = partName;
            ModuleFamily = moduleFamily;
            ExperienceEffect = experienceEffect;
        }
    }

    // Immutable target lookup; Matches is side-effect-free.
    sealed class EngineeringTargetRegistry
    {
        /// <summary>
        /// Shared zero-length array behind the single Empty registry, so empty results allocate
        /// nothing new.
        /// </summary>
        static readonly EngineeringTarget[] None = new EngineeringTarget[0];
        internal static EngineeringTargetRegistry Empty { get; } =
            new EngineeringTargetRegistry(None);
        readonly EngineeringTarget[] targets;
        internal int Count => targets.Length;

        /// <summary>
        /// Private constructor, reached only through Empty and Parse; the array is cloned so the
        /// registry never shares it with the caller.
        /// </summary>
        EngineeringTargetRegistry(EngineeringTarget[] targets) =>
            this.targets = (EngineeringTarget[])targets.Clone();

        /// <summary>
        /// Linear scan that returns true on the first target matching all three values; part name
        /// and effect compare ordinally and case-sensitively, so a target for "Drill" does not
        /// match a part named "drill".
        /// </summary>
        internal bool Matches(EngineeringModuleFamily family, string partName,
            string experienceEffect)
        {
            for (int i = 0; i < targets.Length; i++)
            {
                EngineeringTarget target = targets[i];
                if (target.ModuleFamily == family
                    && string.Equals(target.PartName, partName,
                        StringComparison.Ordinal)
                    && string.Equals(target.ExperienceEffect, experienceEffect,
                        StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts only these two exact, case-sensitive type names; on failure the out value is set
        /// to ResourceHarvester only because it must be assigned, and Parse skips the node without
        /// reading it.
        /// </summary>
        static bool TryModule(string value, out EngineeringModuleFamily family)
        {
            if (value == "ModuleResourceHarvester")
            {
                family = EngineeringModuleFamily.ResourceHarvester;
                return true;
            }
            if (value == "ModuleResourceConverter")
            {
                family = EngineeringModuleFamily.ResourceConverter;
                return true;
            }
            family = EngineeringModuleFamily.ResourceHarvester;
            return false;
        }

        /// <summary>
        /// Checks each node in a fixed order (name, duplicate name, enabled, part, module, effect),
        /// and the first failing check adds one warning and skips the node. A name is claimed
        /// before enabled and the later fields are checked, so a disabled or invalid record still
        /// blocks a later record with the same name. For example, 'Drill' with enabled=false
        /// followed by an enabled 'Drill' logs a duplicate warning and registers neither.
        /// </summary>
        internal static EngineeringTargetRegistry Parse(
            IReadOnlyList<IReadOnlyDictionary<string, string>> nodes,
            out IReadOnlyList<string> warnings)
        {
            var diagnostics = new List<string>();
            var parsed = new List<EngineeringTarget>();
            // Names are compared ordinally after trimming, so "Drill" and "drill" count as
            // different targets.
            var names = new HashSet<string>(StringComparer.Ordinal);
            // A null list yields Empty with no warnings.
            if (nodes == null)
            {
                warnings = diagnostics;
                return Empty;
            }

            for (int index = 0; index < nodes.Count; index++)
            {
                IReadOnlyDictionary<string, string> node = nodes[index];
                string raw = Value(node, "name");
                string name = raw?.Trim();
                // A node without a usable name is labelled by its position, e.g. "#3" for the
                // fourth node.
                string label = string.IsNullOrEmpty(name)
                    ? "#" + index
                    : "'" + name + "'";

                if (string.IsNullOrEmpty(name))
                {
                    diagnostics.Add("Ignoring KOFFEE_ENGINEERING_TARGET " + label
                        + ": field 'name' has invalid value '"
                        + (raw ?? "<missing>") + "'.");
                    continue;
                }
                if (!names.Add(name))
                {
                    diagnostics.Add("Ignoring KOFFEE_ENGINEERING_TARGET '" + name
                        + "': duplicate name.");
                    continue;
                }

                string enabledText = Value(node, "enabled");
                // An absent field means enabled; bool.TryParse accepts "true" or "false" in any
                // letter case after trimming.
                bool enabled = true;
                if (enabledText != null && !bool.TryParse(enabledText.Trim(), out enabled))
                {
                    diagnostics.Add("Ignoring KOFFEE_ENGINEERING_TARGET '" + name
                        + "': field 'enabled' has invalid value '" + enabledText + "'.");
                    continue;
                }
                // Disabled records are dropped silently, with no warning.
                if (!enabled)
                    continue;

                string part = Value(node, "part")?.Trim();
                if (string.IsNullOrEmpty(part))
                {
                    // The warning quotes the original untrimmed value, or "<missing>" when the
                    // field is null.
                    diagnostics.Add(Invalid(name, "part", Value(node, "part")));
                    continue;
                }

                string typeText = Value(node, "module")?.Trim();
                // The module text is trimmed first, so padded type names are accepted, but any
                // other spelling or case is rejected.
                if (!TryModule(typeText, out EngineeringModuleFamily module))
                {
                    diagnostics.Add("Ignoring engineering target '" + name
                        + "': unsupported module type in field 'module': '"
                        + (typeText ?? "<missing>") + "'.");
                    continue;
                }

                string effect = Value(node, "experienceEffect")?.Trim();
                if (string.IsNullOrEmpty(effect))
                {
                    diagnostics.Add(Invalid(name, "experienceEffect", Value(node, "experienceEffect")));
                    continue;
                }

                parsed.Add(new EngineeringTarget(name, part, module, effect));
            }

            warnings = diagnostics;
            // If nothing survives, the shared Empty instance is returned instead of a new
            // registry.
            return parsed.Count == 0 ? Empty : new EngineeringTargetRegistry(parsed.ToArray());
        }

        static string Invalid(string name, string field, string value) =>
            "Ignoring KOFFEE_ENGINEERING_TARGET '" + name + "': field '" + field
            + "' has invalid value '" + (value ?? "<missing>") + "'.";

        /// <summary>
        /// Tries the dictionary's own comparer first, then a case-insensitive scan, so dictionaries
        /// built with an ordinal comparer still resolve "Name" for "name". Returns null both when
        /// the key is absent and when it is present with a null value.
        /// </summary>
        static string Value(IReadOnlyDictionary<string, string> node, string key)
        {
            if (node.TryGetValue(key, out string value))
                return value;
            foreach (KeyValuePair<string, string> pair in node)
            {
                if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                    return pair.Value;
            }
            return null;
        }
    }

    static class EngineeringWorkAssignment
    {
        /// <summary>
        /// Returns an empty array when there is no converter, no vessel, or a blank
        /// ExperienceEffect, so callers never get null.
        /// </summary>
        internal static IReadOnlyList<EngineeringCandidate<ProtoCrewMember>> Relevant(
            BaseConverter converter)
        {
            if (converter == null || converter.vessel == null
                || string.IsNullOrWhiteSpace(converter.ExperienceEffect))
            {
                return new EngineeringCandidate<ProtoCrewMember>[0];
            }

            // Only the exact harvester type gets Extraction affinity; any other type, including
            // harvester subclasses, gets Refining.
            EngineeringAffinity affinity = converter.GetType()
                  == typeof(ModuleResourceHarvester)
                ? EngineeringAffinity.Extraction
                : EngineeringAffinity.Refining;
            return FromCrew(converter.vessel.GetVesselCrew(), converter.ExperienceEffect, affinity);
        }

        /// <summary>
        /// Keeps only non-null crew whose trait is exactly "Engineer", who have the effect, and who
        /// have an engineer profile. The profile is looked up a second time in Select to get the
        /// affinity score, and 0 is used only if that second lookup fails. Ordering is left to
        /// EngineeringSelection.Order, which receives each score, persistentID and name.
        /// </summary>
        internal static IReadOnlyList<EngineeringCandidate<ProtoCrewMember>> FromCrew(
            IEnumerable<ProtoCrewMember> crew, string experienceEffect,
            EngineeringAffinity affinity)
        {
            return EngineeringSelection.Order(crew
                .Where(kerbal => kerbal != null && kerbal.trait == "Engineer"
                    && kerbal.HasEffect(experienceEffect)
                    && KerbalSpecialtyScenario.TryGetEngineerProfile(
                        kerbal.name, out _))
                .Select(kerbal => new EngineeringCandidate<ProtoCrewMember>(kerbal,
                    KerbalSpecialtyScenario.TryGetEngineerProfile(kerbal.name,
                        out EngineerAffinityProfile profile)
                        ? profile.Score(affinity) : 0,
                    kerbal.persistentID, kerbal.name)));
        }
    }

    // Remembers which part an EVA kerbal left so the EVA can be traced back to it.
    static class EvaKoffeeSources
    {
        /// <summary>
        /// Boxes the part id in a class because ConditionalWeakTable needs reference-type values.
        /// </summary>
        sealed class Origin
        {
            internal readonly uint PartId;
            internal Origin(uint id) { PartId = id; }
        }

        /// <summary>
        /// Keys are held weakly, so an entry disappears with its KerbalEVA module and nothing
        /// removes entries explicitly.
        /// </summary>
        static readonly ConditionalWeakTable<KerbalEVA, Origin> Origins =
            new ConditionalWeakTable<KerbalEVA, Origin>();

        /// <summary>
        /// Postfixes on OnLoad and OnSave let the origin travel inside the EVA module's own saved
        /// node.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.DeclaredMethod(typeof(KerbalEVA), "OnLoad"),
                postfix: new HarmonyMethod(typeof(EvaKoffeeSources), nameof(Load)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(KerbalEVA), "OnSave"),
                postfix: new HarmonyMethod(typeof(EvaKoffeeSources), nameof(Save)));
        }

        /// <summary>
        /// from is the part the kerbal left and to is the new EVA part; the event is ignored unless
        /// both exist and to carries a KerbalEVA.
        /// </summary>
        internal static void OnEva(GameEvents.FromToAction<Part, Part> change)
        {
            if (change.from == null || change.to == null) return;
            KerbalEVA eva = change.to.FindModuleImplementing<KerbalEVA>();
            if (eva == null) return;
            // ConditionalWeakTable.Add throws if the key is already present, so any earlier origin
            // is removed first.
            Origins.Remove(eva);
            Origins.Add(eva, new Origin(change.from.flightID));
        }

        /// <summary>
        /// A part on a non-EVA vessel is its own consumer. For an EVA kerbal, this returns the
        /// recorded origin part, but only if that part is on a loaded, non-EVA vessel; otherwise it
        /// returns null.
        /// </summary>
        internal static Part Consumer(Part part)
        {
            if (part == null || part.vessel == null) return null;
            if (!part.vessel.isEVA) return part;

            KerbalEVA eva = part.vessel.evaController;
            if (eva == null || !Origins.TryGetValue(eva, out Origin origin)
                || origin == null) return null;

            // Every vessel and part is scanned by flightID, and the first match wins.
            foreach (Vessel candidate in FlightGlobals.Vessels)
            {
                if (candidate == null || !candidate.loaded || candidate.isEVA) continue;
                foreach (Part candidatePart in candidate.parts)
                {
                    if (candidatePart != null
                        && candidatePart.flightID == origin.PartId)
                    {
                        return candidatePart;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// __0 is OnLoad's ConfigNode argument. The old entry is cleared first, so a missing node
        /// or an unparseable partId leaves the kerbal with no origin.
        /// </summary>
        static void Load(KerbalEVA __instance, ConfigNode __0)
        {
            Origins.Remove(__instance);
            ConfigNode origin = __0.GetNode("KOFFEE_EVA_ORIGIN");
            if (origin != null && uint.TryParse(origin.GetValue("partId"),
                NumberStyles.Integer, CultureInfo.InvariantCulture,
                out uint id)) Origins.Add(__instance, new Origin(id));
        }

        /// <summary>
        /// Clearing KOFFEE_EVA_ORIGIN first keeps repeated saves into one node from piling up
        /// copies; the invariant-culture text matches the parse in Load.
        /// </summary>
        static void Save(KerbalEVA __instance, ConfigNode __0)
        {
            __0.RemoveNodes("KOFFEE_EVA_ORIGIN");
            if (Origins.TryGetValue(__instance, out Origin origin) && origin != null)
                __0.AddNode("KOFFEE_EVA_ORIGIN").AddValue("partId",
                    origin.PartId.ToString(CultureInfo.InvariantCulture));
        }
    }
}
