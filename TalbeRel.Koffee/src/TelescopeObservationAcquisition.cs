/*
 * Decides whether a telescope may capture an observation for an experiment container at this
 * moment, returning an empty string on success or a reason key otherwise. Checks run in a fixed
 * order: the experiment and its definition, staffing through
 * StationTelescopeObservation.Readiness, run status, flight conditions, instrument, optics,
 * target, situation, image and power. Pair requests stop once the capture settings pass and leave
 * the capture null. Single-body requests go on to project the target onto the camera axes, test
 * pointing and disk size through TelescopeOptics, check every other body for occlusion and finally
 * build the TelescopeCapture.
 */
using System;
using System.Linq;

namespace TalbeRel.Koffee
{
    internal static class TelescopeObservationAcquisition
    {
        internal static string Evaluate(ModuleKoffeeTelescope telescope,
            ModuleKoffeeExperiment experiment, out TelescopeCapture capture,
            bool pairGeometry = false)
        {
            // Cleared first so that every early return leaves the out parameter null; only the
            // single-body success path assigns it.
            capture = null;
            // The experiment must be a live module on this telescope's vessel and must ask for the
            // requested image kind, single or pair.
            if (experiment == null || experiment.HasIncompatibleState
                || experiment.State == null || experiment.vessel != telescope.vessel
                || experiment.part.State == PartStates.DEAD
                || !telescope.vessel.parts.Contains(experiment.part)
                || !experiment.part.Modules.OfType<ModuleKoffeeExperiment>().Contains(experiment)
                || !StationExperimentCatalogLoader.Current.TryGet(experiment.experimentID,
                    out var definition)
                || !StationTelescopeObservation.Required(definition)
                || StationTelescopeObservation.IsPair(definition) != pairGeometry)
                return "NoExperiment";
            // Passing the telescope makes Readiness also refuse one that is not the assigned lab
            // part on the same vessel; any reason it gives is returned unchanged.
            var staffed = StationTelescopeObservation.Readiness(experiment, telescope);
            if (staffed != "") return staffed;
            // Capturing is allowed only before a run starts or when a capture already exists.
            if (experiment.State.Status != ExperimentContainerStatus.Available
                && experiment.State.TelescopeCapture == null)
                return "NoExperiment";
            // Captures happen only on the active, unpacked flight vessel at 1× time with the map
            // closed.
            if (!HighLogic.LoadedSceneIsFlight || telescope.vessel != FlightGlobals.ActiveVessel
                || !telescope.vessel.loaded || telescope.vessel.packed
                || MapView.MapIsEnabled || TimeWarp.CurrentRate != 1
                || TimeWarp.CurrentRateIndex != 0) return "Unavailable";
            if (telescope.part.partInfo?.name != definition.RequiredPartName)
                return "InstrumentUnavailable";
            if (!telescope.isActiveAndEnabled || !telescope.isEnabled
                || telescope.part.State == PartStates.DEAD
                || !telescope.vessel.parts.Contains(telescope.part))
                return "InstrumentUnavailable";
            var optics = telescope.OpticalReference;
            // The optics must be the very transform found by the configured camera name and must
            // be active, so a stale or swapped reference is refused.
            if (optics == null || telescope.part.FindModelTransform(telescope.cameraTransformName)
                    != optics || !optics.gameObject.activeInHierarchy)
                return "Optics";
            var target = telescope.TargetBody;
            if (target == null || target.isStar || !FlightGlobals.Bodies.Contains(target)
                || !definition.AllowsBody(target.bodyName)) return "Target";
            var situation = StationExperimentRuntime.CurrentSituation(telescope.vessel);
            // Only low space or the situation named by TelescopeCapture.ScienceSituation is
            // accepted.
            if (situation != "InSpaceLow"
                && situation != TelescopeCapture.ScienceSituation) return "Situation";
            if (!telescope.HasCurrentImage
                || telescope.ViewState != TelescopeViewState.Ready) return "Image";
            var charge = PartResourceLibrary.Instance
                .GetDefinition("ElectricCharge");
            if (charge == null) return "Power";
            telescope.part.GetConnectedResourceTotals(charge.id,
                out var power, out _, true);
            // An empty, NaN or infinite charge total refuses the capture.
            if (!ExperimentContainerState.Finite(power) || power <= 0) return "Power";
            // Pair geometry is evaluated elsewhere. Here only the settings are checked.
            if (pairGeometry)
            {
                if (!TelescopeOptics.CaptureSettingsValid(telescope.FieldOfView,
                    telescope.captureMaximumErrorDegrees,
                    telescope.captureFieldFraction,
                    telescope.captureMinimumDiameterPixels)) return "Geometry";
                // Success here still leaves capture null.
                return "";
            }
            // The ray from the optics to the target is projected onto the camera's right, up and
            // forward axes. This gives the local frame that the capture stores.
            var ray = target.position - (Vector3d)optics.position;
            var distance = ray.magnitude;
            // A distance at or inside the target's radius is refused, because Asin below would
            // then get a ratio of 1 or more.
            if (!ExperimentContainerState.Finite(distance) || distance <= target.Radius
                || !TelescopeOptics.CaptureSettingsValid(telescope.FieldOfView,
                    telescope.captureMaximumErrorDegrees,
                    telescope.captureFieldFraction,
                    telescope.captureMinimumDiameterPixels)) return "Geometry";
            // Transform right, up and forward are unit vectors, so each dot product is the ray's
            // component along that axis.
            var x = Dot(ray, optics.right);
            var y = Dot(ray, optics.up);
            var z = Dot(ray, optics.forward);
            // For example, a 600 km radius seen from 60,000 km gives asin(0.01) × 180/π ≈ 0.573°.
            var angularRadius = Math.Asin(target.Radius / distance) * 180 / Math.PI;
            // Angle between the ray and the forward axis: a target dead ahead has x = y = 0 and
            // gives 0°, while one behind the camera (z < 0) gives more than 90°.
            var error = Math.Atan2(Math.Sqrt(x * x + y * y), z) * 180 / Math.PI;
            var failure = TelescopeOptics.CaptureFailure(telescope.FieldOfView,
                angularRadius, error, telescope.captureMaximumErrorDegrees,
                telescope.captureFieldFraction,
                telescope.captureMinimumDiameterPixels);
            if (failure != "") return failure;
            // Any other body, including stars, whose disk overlaps the target's disk blocks the
            // capture.
            foreach (var body in FlightGlobals.Bodies)
            {
                // Only the target itself is skipped, so the vessel's own main body can also block
                // the view.
                if (body == target) continue;
                var obstacle = body.position - (Vector3d)optics.position;
                if (TelescopeOptics.DiskOccluded(ray.x, ray.y, ray.z, target.Radius,
                    obstacle.x, obstacle.y, obstacle.z, body.Radius))
                    return "Occluded";
            }
            try
            {
                // If the constructor throws ArgumentException, the assignment never completes,
                // capture stays null and "Geometry" is returned.
                capture = new TelescopeCapture(target.bodyName,
                    telescope.vessel.mainBody.bodyName, situation,
                    telescope.vessel.id, telescope.part.persistentId,
                    Planetarium.GetUniversalTime(), x, y, z, target.Radius,
                    telescope.FieldOfView, telescope.captureMaximumErrorDegrees,
                    telescope.captureFieldFraction,
                    telescope.captureMinimumDiameterPixels);
                return "";
            }
            catch (ArgumentException) { return "Geometry"; }
        }
        /// <summary>
        /// Mixes a double-precision vector with Unity's float vector, widening each float component
        /// to double before multiplying.
        /// </summary>
        private static double Dot(Vector3d a, UnityEngine.Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }
    }
}
