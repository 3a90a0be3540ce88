/*
 * Holds three sets of experiment IDs, read from KOFFEE_REPORT_POLICY config nodes, and uses them
 * to decide which reports and modules count as physical and which may enter a report manager. Load
 * clears the sets and refills them from every matching node, so a reload drops stale entries. The
 * queries return false for every ID until Load has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TalbeRel.Koffee {
    internal static class ScienceReportPolicy {
        private static readonly HashSet<string> stock =
            new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> physical =
            new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> managerExcluded =
            new HashSet<string>(StringComparer.Ordinal);

        internal static void Load() {
            stock.Clear();
            physical.Clear();
            managerExcluded.Clear();
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes(
                         "KOFFEE_REPORT_POLICY")) {
                foreach (string value in node.GetValues("stockInstrument"))
                    stock.Add(value);
                foreach (string value in node.GetValues("physicalContainer"))
                    physical.Add(value);
                foreach (string value in node.GetValues("managerExcluded"))
                    managerExcluded.Add(value);
            }
        }

        internal static bool StockInstrument(string id) { return stock.Contains(id); }
        /// <summary>
        /// The experiment ID is the subject text before the first '@', so "abc@Kerbin" gives "abc",
        /// a subject without '@' is returned whole, and null becomes an empty string.
        /// </summary>
        internal static string Experiment(string subject)
        { return (subject ?? "").Split('@')[0]; }
        internal static bool Physical(ScienceData data) {
            return data != null && physical.Contains(Experiment(data.subjectID));
        }
        /// <summary>
        /// A report is refused if it is physical or if its experiment is listed as
        /// manager-excluded.
        /// </summary>
        internal static bool CanReceiveInManager(ScienceData data) {
            return data != null && !Physical(data)
                && !managerExcluded.Contains(Experiment(data.subjectID));
        }
        /// <summary>
        /// A module counts as physical through its editor family alone, even when its ID is not
        /// listed.
        /// </summary>
        internal static bool Physical(ModuleKoffeeExperiment module) {
            return module.editorExperimentFamily == "Container"
                || physical.Contains(module.experimentID);
        }
    }
}
