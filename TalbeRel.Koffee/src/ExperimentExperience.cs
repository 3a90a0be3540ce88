/*
 * Handles Koffee experiment parts in two places: after a tech node is researched it buys that
 * node's zero-cost experiment-configuration parts, and for unloaded vessels it reads and writes
 * the experiment state and ScienceData kept in a part snapshot. The snapshot adapter finds the
 * ModuleKoffeeExperiment entry through Modules, requires exactly one, and leaves state encoding to
 * ExperimentContainerStateCodec. Writes edit a copy of moduleValues and swap it in only after
 * every step succeeds.
 */
using Experience;
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace TalbeRel.Koffee
{
    static class ExperimentConfigurationResearch
    {
        /// <summary>
        /// Acts only on a successful research of a tech that is Available both on the object and in
        /// the current ResearchAndDevelopment state, and that belongs to that instance.
        /// </summary>
        internal static void OnResearched(RDTech tech, RDTech.OperationResult result)
        {
            if (tech == null || result != RDTech.OperationResult.Successful
                || tech.state != RDTech.State.Available || HighLogic.CurrentGame == null
                || ResearchAndDevelopment.Instance == null
                || tech.host != ResearchAndDevelopment.Instance
                || ResearchAndDevelopment.GetTechnologyState(tech.techID)
                    != RDTech.State.Available) return;

            // A copy of partsAssigned is iterated, so the loop is unaffected by any change
            // PurchasePart makes to the list.
            foreach (AvailablePart part in tech.partsAssigned.ToArray())
            {
                // A part qualifies when this is its own required tech, it costs nothing to unlock,
                // and its prefab carries the experiment-configuration module.
                if (part?.partPrefab != null && part.TechRequired == tech.techID
                    && part.entryCost == 0 && part.partPrefab
                        .FindModuleImplementing<
                            ModuleKoffeeExperimentConfiguration>() != null)
                {
                    ModuleKoffeeExperiment experiment =
                        part.partPrefab.FindModuleImplementing<ModuleKoffeeExperiment>();
                    // Parts whose experiment has no ID, or whose ID comes from an editor-selected
                    // family, are skipped.
                    if (experiment == null || string.IsNullOrEmpty(experiment.experimentID)
                        || !string.IsNullOrEmpty(experiment.editorExperimentFamily))
                    {
                        continue;
                    }

                    // Parts already purchased are left alone, so repeated events do not buy twice.
                    if (!tech.PartIsPurchased(part)) tech.PurchasePart(part);
                }
            }
        }
    }

    static class ExperimentContainerSnapshotAdapter
    {
        /// <summary>
        /// With exactly one experiment module and no editor family, the ID comes from the prefab;
        /// with a family it comes from the snapshot, which must hold exactly one such module. Zero
        /// or several modules, or a missing value, give "".
        /// </summary>
        internal static string ExperimentId(ProtoPartSnapshot part)
        {
            ModuleKoffeeExperiment[] instances =
                part.partPrefab?.Modules?.OfType<ModuleKoffeeExperiment>().ToArray();
            if (instances == null || instances.Length != 1)
                return "";
            if (string.IsNullOrEmpty(instances[0].editorExperimentFamily))
                return instances[0].experimentID;

            ProtoPartModuleSnapshot[] result = Modules(part);
            return result.Length != 1 ? "" :
                result[0].moduleValues.GetValue("experimentID") ?? "";
        }

        /// <summary>
        /// Zero modules give Missing and several give Invalid with a message; otherwise the codec
        /// decides the result, state and error.
        /// </summary>
        internal static ExperimentContainerReadResult Read(
            ProtoPartSnapshot part, string expectedExperimentId,
            out ExperimentContainerState state, out string error)
        {
            state = null;
            error = "";
            ProtoPartModuleSnapshot[] modules = Modules(part);
            if (modules.Length == 0) return ExperimentContainerReadResult.Missing;
            if (modules.Length != 1)
            {
                error = "ProtoPartSnapshot contains more than one ModuleKoffeeExperiment.";
                return ExperimentContainerReadResult.Invalid;
            }

            return ExperimentContainerStateCodec.Read(modules[0].moduleValues,
                expectedExperimentId, out state, out error);
        }

        /// <summary>
        /// Refuses to write unless the snapshot holds exactly one module and its stored
        /// experimentID is empty or equals the state's ID ordinally. An exception while editing the
        /// copy leaves the snapshot unchanged and is reported through error.
        /// </summary>
        static bool WriteState(ProtoPartSnapshot part, ExperimentContainerState state,
            ConfigNode scienceData, bool replaceScienceData, out string error,
            ExperimentManagerContext responsible = null)
        {
            error = "";
            ProtoPartModuleSnapshot[] modules = Modules(part);
            if (modules.Length != 1)
            {
                error = modules.Length == 0 ? "ProtoPartSnapshot has no ModuleKoffeeExperiment."
                    : "ProtoPartSnapshot contains more than one ModuleKoffeeExperiment.";
                return false;
            }

            string expected = modules[0].moduleValues.GetValue("experimentID");
            if (!string.IsNullOrEmpty(expected) && !string.Equals(expected,
                state.ExperimentId, StringComparison.Ordinal))
            {
                error = "ProtoPartSnapshot experimentID does not match the state being written.";
                return false;
            }

            try
            {
                ConfigNode values = modules[0].moduleValues.CreateCopy();
                ExperimentContainerStateCodec.Write(values, state);
                // Stored results survive only on a state-only write with Finalized status; any
                // non-Finalized state or replacing write drops them.
                if (replaceScienceData || state.Status != ExperimentContainerStatus.Finalized)
                    values.RemoveNodes("ScienceData");
                // A replacing write with null scienceData therefore leaves the snapshot with no
                // result.
                if (replaceScienceData && scienceData != null)
                    values.AddNode(scienceData.CreateCopy());
                if (responsible != null)
                {
                    values.SetValue("responsibleManagerId",
                        responsible.Id.ToString(CultureInfo.InvariantCulture), true);
                    values.SetValue("responsibleEngineer", responsible.EngineerName, true);
                }
                modules[0].moduleValues = values;
                return true;
            }
            catch (Exception exc)
            {
                error = "ProtoPartSnapshot state/result write failed: " + exc.Message;
                return false;
            }
        }

        /// <summary>
        /// No stored result counts as success with null, while more than one is an error; a copy is
        /// returned, so editing it does not change the snapshot.
        /// </summary>
        internal static bool ReadScienceData(ProtoPartSnapshot part,
            out ConfigNode scienceData, out string error)
        {
            scienceData = null;
            error = "";
            ProtoPartModuleSnapshot[] modules = Modules(part);
            if (modules.Length != 1)
            {
                error = modules.Length == 0
                    ? "ProtoPartSnapshot has no ModuleKoffeeExperiment."
                    : "ProtoPartSnapshot contains more than one ModuleKoffeeExperiment.";
                return false;
            }

            ConfigNode[] results = modules[0].moduleValues.GetNodes("ScienceData");
            if (results.Length > 1)
            {
                error = "ProtoPartSnapshot contains more than one ScienceData result.";
                return false;
            }

            scienceData = results.Length == 0 ? null : results[0].CreateCopy();
            return true;
        }

        /// <summary>
        /// State-only write: existing ScienceData is kept only when the new status is Finalized.
        /// </summary>
        internal static bool Write(ProtoPartSnapshot part,
            ExperimentContainerState state, out string error)
        {
            return WriteState(part, state, null, false, out error);
        }

        /// <summary>
        /// Replacing write: the stored result becomes a copy of scienceData, and the responsible
        /// manager and engineer are recorded when given.
        /// </summary>
        internal static bool Write(ProtoPartSnapshot part,
            ExperimentContainerState state, ConfigNode scienceData, out string error,
            ExperimentManagerContext responsible = null)
        {
            return WriteState(part, state, scienceData, true, out error, responsible);
        }

        /// <summary>
        /// A module matches by moduleName or by its "name" value, both compared ordinally; a null
        /// part or module list yields an empty array.
        /// </summary>
        internal static ProtoPartModuleSnapshot[] Modules(ProtoPartSnapshot part)
        {
            if (part?.modules == null) return new ProtoPartModuleSnapshot[0];
            return part.modules.Where(module => module != null
                && (string.Equals(module.moduleName, "ModuleKoffeeExperiment",
                        StringComparison.Ordinal)
                    || string.Equals(module.moduleValues?.GetValue("name"),
                        "ModuleKoffeeExperiment", StringComparison.Ordinal))).ToArray();
        }
    }
}
