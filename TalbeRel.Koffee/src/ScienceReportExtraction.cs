/*
 * Takes a report out of its container for a transfer and may return a deferred step. Plain stock
 * instruments that can be rerun and reset are dumped by reflection and marked undeployed. The
 * returned action later ends the experiment if the instrument then holds no data. Every other
 * container uses DumpData and gets null back. Complete runs the deferred step and logs its failure
 * instead of throwing.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace TalbeRel.Koffee {
    // Stock instruments are emptied through their private dumpData and
    // endExperiment methods so the stock extraction side effects still run.
    internal static class ScienceReportExtraction {
        private static readonly MethodInfo Dump = AccessTools.DeclaredMethod(
            typeof(ModuleScienceExperiment), "dumpData", null, null);
        private static readonly MethodInfo End = AccessTools.DeclaredMethod(
            typeof(ModuleScienceExperiment), "endExperiment", null, null);
        private static readonly FieldInfo ResettingField = AccessTools.Field(
            typeof(ModuleScienceExperiment), "resettingExperiment");

        /// <summary>
        /// The exact type check means subclasses return false, so the private field is read only on
        /// the stock type.
        /// </summary>
        internal static bool Resetting(ModuleScienceExperiment instrument) {
            return instrument.GetType() == typeof(ModuleScienceExperiment)
                && (bool)ResettingField.GetValue(instrument);
        }

        internal static Action Remove(IScienceDataContainer source, ScienceData data) {
            if (source.GetType() == typeof(ModuleScienceExperiment)
                && source is ModuleScienceExperiment instrument
                && instrument.rerunnable && instrument.resettable
                && !instrument.Inoperable) {
                // Throwing here lets the caller roll back the transfer rather than dump data
                // mid-reset.
                if (Resetting(instrument))
                    throw new InvalidOperationException(
                        "Stock instrument is already resetting.");
                Dump.Invoke(instrument, null);
                instrument.Deployed = false;
                // The closure keeps the instrument and the report; it is meant to run after the
                // move has been committed.
                return () => {
                    if (instrument != null && instrument.GetScienceCount() == 0)
                        End.Invoke(instrument, new object[] { data });
                };
            }
            source.DumpData(data);
            return null;
        }

        /// <summary>
        /// A failure here is only logged, because the report has already moved.
        /// </summary>
        internal static void Complete(Action completion) {
            try { completion?.Invoke(); }
            catch (Exception e) {
                Debug.LogError("[Koffee] Report committed; stock extraction "
                    + "presentation failed: " + e);
            }
        }
    }
}
