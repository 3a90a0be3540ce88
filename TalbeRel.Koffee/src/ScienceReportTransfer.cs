/*
 * Moves science reports from source containers into one receiver's container as a single unit.
 * Move filters the sources and reports, snapshots the containers involved, takes electric charge,
 * and then adds each report to the destination and removes it from its source, checking both
 * sides. Any exception restores the snapshots, and disposing the uncommitted charge refunds the
 * electric charge. Deferred extraction steps run only after success and after Mutating has been
 * cleared. The return value is the number of reports moved, and 0 covers refusal, nothing to move,
 * no charge and rollback alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TalbeRel.Koffee {
    // Owns one atomic report-movement transaction. EC is leased from
    // crossfeed-connected reserves beside the receiver and kept only if every
    // accepted report moves. A second operation refuses rather than racing.
    internal static class ScienceReportTransfer {
        /// <summary>
        /// This is set only around the mutating block, and the finally block clears it on every
        /// exit.
        /// </summary>
        internal static bool Mutating { get; private set; }

        internal static bool Live(Part part) {
            return HighLogic.LoadedSceneIsFlight && part != null
                && part.State != PartStates.DEAD && part.vessel != null
                && part.vessel.loaded;
        }

        /// <summary>
        /// Returns the first science container on a living part whose data includes the report, or
        /// null if there is none.
        /// </summary>
        internal static IScienceDataContainer Source(Vessel vessel, ScienceData data) {
            return vessel.parts.Where(p => p != null && p.State != PartStates.DEAD)
                .SelectMany(p => p.Modules.OfType<IScienceDataContainer>())
                .FirstOrDefault(c => c.GetData().Any(d => d == data));
        }

        // Every source holding an accepted report and the destination are
        // snapshotted first; any failure restores them and refunds the
        // receiver's charge.
        internal static int Move(
            IEnumerable<IScienceDataContainer> sources, ModuleKoffeeScienceStore receiver,
            ScienceData only = null, bool notify = true) {
            // A transfer is refused while another one or a lab acceptance is in progress.
            if (Mutating || ScienceLabAcceptance.Busy || receiver == null
                || !Live(receiver.part) || receiver.Container == null) return 0;
            ModuleScienceContainer destination = receiver.Container;
            // The destination is dropped from the sources so it cannot feed itself, and Distinct
            // stops a source from being processed twice.
            var distinct = sources
                .Where(s => s != null && s != destination).Distinct().ToArray();
            // The set starts with the subject IDs already in the destination; a failed Add rejects
            // both existing subjects and repeats within this batch.
            var known = new HashSet<string>(destination.GetData()
                .Select(d => d.subjectID), StringComparer.Ordinal);
            var accepted = new List<KeyValuePair<IScienceDataContainer, ScienceData>>();
            // candidates counts every report considered; excluded counts only manager-excluded
            // reports that are not physical.
            int candidates = 0, excluded = 0;
            foreach (IScienceDataContainer source in distinct) {
                // Sources that are not live, are on another vessel or are of another type are
                // skipped, and their reports are not counted as candidates.
                if (!(source is PartModule module) || !Live(module.part)
                    || module.vessel != receiver.vessel
                    || !(source is ModuleScienceExperiment
                        || source is ModuleScienceContainer
                        || source is ModuleKoffeeExperiment)) continue;
                // The data is copied so the list is not read while it changes.
                foreach (ScienceData data in source.GetData().ToArray()) {
                    if (only != null && only != data) continue;
                    candidates++;
                    if (!ScienceReportPolicy.CanReceiveInManager(data)) {
                        // Physical reports are skipped without being counted as excluded.
                        if (!ScienceReportPolicy.Physical(data)) excluded++;
                        continue;
                    }
                    if (source is ModuleKoffeeExperiment container
                        && ScienceReportPolicy.Physical(container)) continue;
                    if (!destination.allowRepeatedSubjects
                        && !known.Add(data.subjectID)) continue;
                    accepted.Add(new KeyValuePair<IScienceDataContainer, ScienceData>(
                        source, data));
                }
            }
            if (accepted.Count == 0) {
                if (notify) {
                    // The excluded message appears only when every candidate was excluded, for
                    // example 3 of 3; otherwise "moved 0" is shown with the candidate count.
                    if (candidates > 0 && excluded == candidates)
                        ScienceReportUI.Message("ManagerExcluded");
                    else ScienceReportUI.Message("Moved", "0", candidates.ToString());
                }
                return 0;
            }

            // Only sources with accepted reports, plus the destination, are snapshotted, and this
            // happens before any change is made.
            var snapshots = distinct.Where(s => accepted.Any(a => a.Key == s))
                .Concat(new IScienceDataContainer[] { destination })
                .Select(s => new ScienceReportSnapshot(s)).ToArray();
            var completions = new List<Action>();
            Mutating = true;
            try {
                // The using block disposes the charge on every exit, which refunds it unless it
                // was committed.
                using (ScienceOperationCharge charge =
                           ScienceOperationCharge.Take(receiver.part)) {
                    if (charge == null) {
                        if (notify) ScienceReportUI.Message("NoEC");
                        return 0;
                    }
                    try {
                        foreach (var entry in accepted) {
                            // Each report must still be in its source, AddData must succeed, and
                            // the destination must then hold the report.
                            if (!entry.Key.GetData().Any(d => d == entry.Value)
                                || !destination.AddData(entry.Value)
                                || !destination.GetData().Any(d => d == entry.Value))
                                throw new InvalidOperationException(
                                    "Destination did not accept report.");
                            Action completion = ScienceReportExtraction.Remove(
                                entry.Key, entry.Value);
                            if (completion != null) completions.Add(completion);
                            // After removal, the source must no longer hold the report, or the
                            // whole batch rolls back.
                            if (entry.Key.GetData().Any(d => d == entry.Value))
                                throw new InvalidOperationException(
                                    "Source retained report: " + entry.Key.GetType().Name
                                    + "/" + ((PartModule)entry.Key).part.persistentId
                                    + "/" + entry.Value.subjectID);
                        }
                        // The charge is committed only after every accepted report has moved.
                        charge.Commit();
                    } catch {
                        // Snapshots are restored before the exception goes on; the using block
                        // then refunds the charge.
                        foreach (var snapshot in snapshots) snapshot.Restore();
                        throw;
                    }
                }
            } catch (Exception e) {
                Debug.LogError("[Koffee] Report transfer rolled back: " + e);
                if (notify) ScienceReportUI.Message("Failed");
                return 0;
            } finally { Mutating = false; }

            foreach (Action completion in completions)
                ScienceReportExtraction.Complete(completion);
            // The skipped count is candidates minus accepted, so 5 candidates with 3 accepted
            // report "3" and "2".
            if (notify) ScienceReportUI.Message("Moved",
                accepted.Count.ToString(), (candidates - accepted.Count).ToString());
            return accepted.Count;
        }
    }
}
