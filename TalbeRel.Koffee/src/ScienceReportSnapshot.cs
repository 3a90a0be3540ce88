/*
 * Records a science container's reports and each report's container value, along with a fixed set
 * of private fields chosen by the container's type. Restore writes all of these back. Lists are
 * copied when captured and are refilled in place when restored, so other holders of the live list
 * see the restored contents. An unsupported container type, or a missing field, throws from the
 * constructor, so no snapshot exists for it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TalbeRel.Koffee {
    // Snapshot a container's inventory, report container links and every
    // association-bearing field so a failed transfer can restore them.
    internal sealed class ScienceReportSnapshot {
        private readonly IScienceDataContainer source;
        private readonly ScienceData[] reports;
        private readonly uint[] owners;
        private readonly List<KeyValuePair<FieldInfo, object>> fields =
            new List<KeyValuePair<FieldInfo, object>>();

        internal ScienceReportSnapshot(IScienceDataContainer source) {
            this.source = source;
            // The array fixes which report objects were present before the move.
            reports = source.GetData().ToArray();
            // Each report's container value is kept separately, because the report objects
            // themselves are shared, not copied.
            owners = reports.Select(d => d.container).ToArray();
            string[] names = source is ModuleScienceContainer
                ? new[] { "dataStore", "pagesWithDialogs" }
                : source is ModuleScienceExperiment
                    ? new[] { "experimentData", "subject", "Deployed", "Inoperable",
                          "DeployEventDisabled", "resultsDialog" }
                    : source is ModuleKoffeeExperiment
                        ? new[] { "scienceData", "state", "resultsDialog",
                              "checkpointRebasePending" }
                        : null;
            // Throwing here stops a transfer from starting on a container it could not roll back.
            if (names == null)
                throw new NotSupportedException("Science source has no reversible"
                    + " extraction contract.");
            foreach (string name in names) {
                FieldInfo field = AccessTools.Field(source.GetType(), name)
                    ?? throw new MissingFieldException(name);
                object value = field.GetValue(source);
                // This is a shallow copy: the list is new but holds the same report objects.
                if (value is List<ScienceData> list)
                    value = new List<ScienceData>(list);
                fields.Add(new KeyValuePair<FieldInfo, object>(field, value));
            }
        }

        internal void Restore() {
            foreach (var entry in fields) {
                // If the live field still holds a list, its contents are replaced in place;
                // otherwise the saved value is assigned directly.
                if (entry.Value is List<ScienceData> list
                    && entry.Key.GetValue(source) is List<ScienceData> live) {
                    live.Clear();
                    live.AddRange(list);
                } else {
                    entry.Key.SetValue(source, entry.Value);
                }
            }
            // This puts back the container value that each report had when it was captured.
            for (int i = 0; i < reports.Length; i++)
                reports[i].container = owners[i];
        }
    }
}
