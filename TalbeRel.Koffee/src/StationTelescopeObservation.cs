/*
 * Decides whether a station experiment needs a telescope image, whether a stored capture satisfies
 * it, and whether the assigned scientist, laboratory, workplace and team allow an observation to
 * start; it also formats capture reports. Readiness returns a reason code, and an empty code means
 * ready. Open builds the localization key "#Koffee_Telescope_Reason_" plus a non-empty code, so
 * every code Readiness can return needs a matching key. When the code is empty, Open hands the
 * experiment to the telescope module on the assigned laboratory part.
 */
using System;
using System.Linq;
using Localizer = KSP.Localization.Localizer;

namespace TalbeRel.Koffee
{
    /// <summary>Station-readiness and report policy for tested telescope observations.</summary>
    internal static class StationTelescopeObservation
    {
        /// <summary>
        /// Single-image and pair-image readings both count as telescope work; IsPair separates the
        /// two.
        /// </summary>
        internal static bool Required(StationExperimentDefinition definition)
        {
            return definition.ResultReading == StationResultReading.TelescopeImage
                || IsPair(definition);
        }
        internal static bool IsPair(StationExperimentDefinition definition)
        {
            return definition.ResultReading == StationResultReading.TelescopePairImage;
        }
        /// <summary>
        /// A capture carries pair evidence exactly when the definition expects a planet/moon pair,
        /// so a single image never satisfies a pair experiment, nor the reverse.
        /// </summary>
        internal static bool CaptureMatches(TelescopeCapture capture,
            StationExperimentDefinition definition)
        {
            return (capture.Pair != null) == IsPair(definition);
        }
        internal static bool Matches(ExperimentContainerState state,
            StationExperimentDefinition definition)
        {
            // An experiment without a telescope reading matches only when no capture is attached.
            if (!Required(definition)) return state.TelescopeCapture == null;
            var capture = state.TelescopeCapture;
            if (capture == null || !CaptureMatches(capture, definition)
                || !definition.AllowsBody(capture.Target)) return false;
            // With a recorded start time the capture must be no later than it. Example: with
            // StartUT 500, a capture at 499.5 passes and one at 500.1 fails. With no start time,
            // any allowed capture matches.
            return !state.StartUT.HasValue || capture.UT <= state.StartUT.Value;
        }
        internal static string ResultText(TelescopeCapture capture)
        {
            // Single report: UT to three decimals, distance to nine significant digits, pointing
            // error to five decimals, and field of view to three decimals.
            if (capture.Pair == null)
                return Localizer.Format("#Koffee_Telescope_Report",
                    TelescopeBodyNames.Display(FlightGlobals.GetBodyByName(capture.Target),
                        capture.Target),
                    capture.UT.ToString("F3"),
                    capture.Distance.ToString("G9"),
                    capture.PointingError.ToString("F5"),
                    capture.FieldOfView.ToString("F3"),
                    capture.ObserverBody,
                    capture.ObserverSituation,
                    capture.InstrumentId.ToString());
            // Pair separation is held in radians and converted to degrees here: 0.01 rad prints as
            // 0.57296.
            return Localizer.Format("#Koffee_Pair_Report",
                TelescopeBodyNames.Display(FlightGlobals.GetBodyByName(capture.Target),
                    capture.Target),
                TelescopeBodyNames.Display(FlightGlobals.GetBodyByName(capture.CompanionPlanet),
                    capture.CompanionPlanet),
                capture.UT.ToString("F3"),
                (capture.Pair.Sample.Separation * 180d / Math.PI).ToString("F5"),
                capture.FieldOfView.ToString("F3"),
                capture.Pair.Sample.PlanetPixels.ToString("F1"),
                capture.Pair.Sample.MoonPixels.ToString("F1"));
        }

        /// <summary>
        /// True only when the experiment has an assignment and a catalog definition, and a live
        /// part on its vessel has the assigned laboratory's persistent id, crew room and a lab
        /// module supporting the definition's capability, and that part holds a crew member with
        /// the assigned name who passes the scientist check.
        /// </summary>
        internal static bool HasScientist(ModuleKoffeeExperiment experiment)
        {
            StationExperimentDefinition definition;
            return experiment.State != null && experiment.State.HasAssignment
                && StationExperimentCatalogLoader.Current
                    .TryGet(experiment.experimentID, out definition)
                && experiment.vessel != null
                && experiment.vessel.parts.Where(p => p != null && p.State != PartStates.DEAD
                    && p.persistentId == experiment.State.AssignedLaboratoryPersistentId
                    && p.CrewCapacity > 0
                    && p.Modules.OfType<ModuleKoffeeLab>().Any(l =>
                        l.Supports(definition.LabCapability))).SelectMany(p => p.protoModuleCrew)
                    .Any(c => c != null
                        && c.name == experiment.State.AssignedKerbalName
                        && StationExperimentRuntime.ValidScientist(c, definition));
        }
        internal static string Readiness(ModuleKoffeeExperiment experiment,
            ModuleKoffeeTelescope telescope = null)
        {
            // Checks run in a fixed order and the first failure wins, so a missing scientist hides
            // any workplace or team problem.
            if (!HasScientist(experiment)) return "Scientist";
            // A telescope passed in must sit on the same vessel and be the assigned laboratory
            // part itself.
            if (telescope != null && (telescope.vessel != experiment.vessel
                || telescope.part.persistentId != experiment.State.AssignedLaboratoryPersistentId))
                return "InstrumentUnavailable";
            var snapshots = StationExperimentRuntime.Capture(experiment.vessel,
                includeCandidates: true);
            var snapshot = snapshots
                .FirstOrDefault(e => e.Module == experiment);
            // Candidates are included so an experiment that is not yet running still finds its
            // entry; without an entry, or without a telescope reading, the code is NoExperiment.
            if (snapshot?.Definition == null || !Required(snapshot.Definition))
                return "NoExperiment";
            // A running, unfinished experiment must already hold a laboratory reservation.
            if (snapshot.State?.Status == ExperimentContainerStatus.Running
                && !snapshot.WorkComplete && !snapshot.Reservation.HasValue)
                return "Workplace";
            var lab = snapshot.AssignedLaboratory;
            // Before start, or once work is complete, the assigned lab must exist and list the
            // assigned kerbal as a selectable scientist in that lab.
            if ((snapshot.State?.Status != ExperimentContainerStatus.Running
                || snapshot.WorkComplete) && (lab == null
                || !snapshot.SelectableScientists.Any(c =>
                    c.Scientist.name == experiment.State.AssignedKerbalName
                    && c.Laboratory == lab))) return "Workplace";
            // Other experiments reserving the same lab count against its slot capacity; lab is
            // non-null here because the previous check returned for a null lab in these same
            // states. Example: capacity 2 with two other reservations gives Workplace.
            if ((snapshot.State?.Status != ExperimentContainerStatus.Running
                || snapshot.WorkComplete)
                && snapshots.Count(e => e.Module != experiment
                    && e.Reservation?.Laboratory == lab) >= lab.StationSlotCapacity)
                return "Workplace";
            // The manager runs with readOnly set and only its pause reason is used; any reason
            // other than None becomes Team.
            ExperimentManagerService.Select(experiment.vessel,
                Planetarium.GetUniversalTime(), false, out var pause,
                readOnly: true);
            return pause == StationExperimentPauseReason.None ? "" : "Team";
        }
        internal static void Open(ModuleKoffeeExperiment experiment)
        {
            var reason = Readiness(experiment);
            if (reason != "")
            {
                ScreenMessages.PostScreenMessage(
                    Localizer.Format("#Koffee_Telescope_Reason_" + reason),
                    5f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            // The telescope is looked up on the live assigned laboratory part, and the first
            // telescope module found there is used.
            var telescope = experiment.vessel?.parts
                .Where(p => p != null && p.State != PartStates.DEAD
                    && p.persistentId == experiment.State.AssignedLaboratoryPersistentId)
                .SelectMany(p => p.Modules.OfType<ModuleKoffeeTelescope>())
                .FirstOrDefault();
            if (telescope != null)
                telescope.OpenForExperiment(experiment);
            else
                ScreenMessages.PostScreenMessage(
                    Localizer.Format("#Koffee_Telescope_NoInstrument"),
                    5f, ScreenMessageStyle.UPPER_CENTER);
        }
    }
}
