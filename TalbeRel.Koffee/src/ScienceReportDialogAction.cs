/*
 * Decides whether the stock results page's report can go into the vessel's preferred Koffee
 * science store, and performs that move. Preview runs a fixed sequence of checks and returns a
 * status string. That string serves both as the gate and as the text key the dialog displays. Save
 * repeats Preview at click time so the move uses current state, and reports any refusal as a
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TalbeRel.Koffee
{
    internal static class ScienceReportDialogAction
    {
        /// <summary>
        /// Ordinal set of experiment IDs; pages for any experiment not listed here are reported as
        /// DialogHidden.
        /// </summary>
        private static readonly HashSet<string> stockReports = new HashSet<string>(StringComparer.Ordinal)
        {
            "crewReport", "evaReport", "mysteryGoo", "surfaceSample", "mobileMaterialsLab",
            "temperatureScan", "barometerScan", "seismicScan", "gravityScan", "atmosphereAnalysis",
            "asteroidSample", "cometSample_short", "cometSample_intermediate", "cometSample_long",
            "cometSample_interstellar", "infraredTelescope", "magnetometer", "evaScience"
        };

        /// <summary>
        /// Checks run in order and the first failure wins: hidden, unavailable, excluded, no
        /// receiver, already stored, duplicate, no charge. Either out value may be left null when a
        /// status is returned early.
        /// </summary>
        internal static string Preview(ExperimentResultDialogPage page, out IScienceDataContainer source, out ModuleKoffeeScienceStore receiver)
        {
            source = null;
            receiver = null;
            ScienceData data = page != null ? page.pageData : null;
            if (data == null || !stockReports.Contains(ScienceReportPolicy.Experiment(data.subjectID))) return "DialogHidden";
            Part host = page.host;
            if (host == null || !ScienceReportTransfer.Live(host)) return "DialogUnavailable";
            source = ScienceReportTransfer.Source(host.vessel, data);
            // Reports coming from Koffee's own experiment module are hidden rather than offered.
            if (source is ModuleKoffeeExperiment) return "DialogHidden";
            if (!ScienceReportPolicy.CanReceiveInManager(data)) return "ManagerExcluded";
            PartModule sourcePart = source as PartModule;
            ModuleScienceExperiment experiment = source as ModuleScienceExperiment;
            if (sourcePart == null || !ScienceReportTransfer.Live(sourcePart.part) ||
                !(source is ModuleScienceExperiment || source is ModuleScienceContainer) ||
                (experiment != null && ScienceReportExtraction.Resetting(experiment)) ||
                ScienceReportTransfer.Mutating || ScienceLabAcceptance.Busy)
                return "DialogUnavailable";

            receiver = ModuleKoffeeScienceStore.Preferred(host.vessel);
            if (receiver?.Container == null || !ScienceReportTransfer.Live(receiver.part)) return "DialogNoReceiver";
            if (ReferenceEquals(source, receiver.Container)) return "DialogAlreadyStored";
            // Duplicates block the move only when the receiving container disallows repeated
            // subjects.
            if (!receiver.Container.allowRepeatedSubjects && receiver.Container.GetData().Any(d => d.subjectID == data.subjectID))
                return "DialogDuplicate";
            if (!ScienceOperationCharge.Available(receiver.part)) return "NoEC";
            return "DialogReady";
        }

        /// <summary>
        /// Every refusal except DialogHidden shows a message; success means exactly one item was
        /// moved.
        /// </summary>
        internal static bool Save(ExperimentResultDialogPage page)
        {
            IScienceDataContainer source;
            ModuleKoffeeScienceStore receiver;
            string status = Preview(page, out source, out receiver);
            if (status != "DialogReady")
            {
                if (status != "DialogHidden") ScienceReportUI.Message(status);
                return false;
            }
            return ScienceReportTransfer.Move(new[] { source }, receiver, page.pageData) == 1;
        }
    }
}
