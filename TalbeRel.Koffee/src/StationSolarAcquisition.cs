/*
 * Decides whether a solar experiment can take its initial sunlight reading, records that reading
 * as a StationSolarCapture, and later checks and renders it. Radiation-pressure definitions are
 * handed to StationRadiationPressureAcquisition at Readiness, TryCapture and ResultText, so the
 * rest handles plain irradiance. Readiness returns a reason code, empty when ready, which Error
 * turns into a localized message. TryCapture repeats readiness and the context checks before
 * building the capture, and Matches lets the result factory confirm the stored capture belongs to
 * the current run.
 */
using System;
using System.Globalization;
using KSP.Localization;
using UnityEngine;

namespace TalbeRel.Koffee {
    // Captures sunlight only when the container's radiometer lid is open.
    internal static class StationSolarAcquisition {
        internal static bool Required(StationExperimentDefinition definition) {
            // A definition needs a solar capture if it reads irradiance or if it needs radiation
            // pressure.
            return definition.ResultReading
                   == StationResultReading.SolarIrradiance
                   || StationRadiationPressureAcquisition.Required(definition);
        }

        internal static string Readiness(
            StationExperimentDefinition definition,
            Vessel vessel,
            Part container,
            double now,
            bool requireOpen = true
        ) {
            // Definitions with no solar requirement are always ready.
            if (!Required(definition)) {
                return "";
            }
            if (StationRadiationPressureAcquisition.Required(definition)) {
                return StationRadiationPressureAcquisition.Readiness(
                    definition,
                    vessel,
                    container,
                    now
                );
            }
            // A non-finite or negative time, no main body, or a blank body display name gives
            // NotReady.
            if (!ExperimentContainerState.Finite(now) || now < 0d
                || vessel?.mainBody == null
                || string.IsNullOrWhiteSpace(vessel.mainBody.bodyDisplayName)) {
                return "NotReady";
            }
            var instrument =
                StationExperimentReadings.RequiredInstrument(
                    definition,
                    vessel,
                    container
                );
            // The instrument needs a non-zero persistent id, and the definition must name the
            // radiometer part; otherwise the reason is Equipment.
            if (instrument == null || instrument.persistentId == 0u
                || definition.RequiredPartName != "SHOSolarRadiometerRSA") {
                return "Equipment";
            }
            if (!StationSolarPublication.TryRead(
                vessel,
                now,
                out var flux,
                out bool directSunlight
            )) {
                return "NotReady";
            }
            // Zero flux with no direct sunlight is a clean shadow reading, so the reason is
            // NoLight. A flux that disagrees with the sunlight flag, or one that is negative or
            // non-finite, is NotReady.
            if (!directSunlight && flux == 0d) {
                return "NoLight";
            }
            if (!ExperimentContainerState.Finite(flux) || flux < 0d
                || (!directSunlight && flux > 0d)
                || (directSunlight && flux == 0d)) {
                return "NotReady";
            }
            // With requireOpen false, every condition except the lid is checked. The lid is tested
            // last, so its reason only appears when all else passes.
            return !requireOpen || LidOpen(instrument) ? "" : "LidClosed";
        }

        internal static bool LidOpen(Part instrument) {
            // Only an animation module named RSA_Lid_Open that reports Open counts. A missing
            // module counts as closed.
            return ModuleKoffeeExperimentAnimation.Find(
                       instrument,
                       "RSA_Lid_Open"
                   )?.Open == true;
        }

        internal static bool TryCapture(
            StationExperimentDefinition definition,
            Vessel vessel,
            Part container,
            Guid runId,
            double now,
            string body,
            string situation,
            out StationSolarCapture capture,
            out string error
        ) {
            capture = null;
            error = "";
            if (!Required(definition)) {
                return true;
            }
            if (StationRadiationPressureAcquisition.Required(definition)) {
                return StationRadiationPressureAcquisition.TryCapture(
                    definition,
                    vessel,
                    container,
                    runId,
                    now,
                    body,
                    situation,
                    out capture,
                    out error
                );
            }
            string failure = Readiness(
                definition,
                vessel,
                container,
                now
            );
            if (failure != "") {
                error = Error(failure);
                return false;
            }
            var instrument =
                StationExperimentReadings.RequiredInstrument(
                    definition,
                    vessel,
                    container
                );
            // The body must be the vessel's current main body, the situation must be the current
            // one and either InSpaceLow or InSpaceHigh, and the definition must allow the body.
            if (vessel.mainBody == null || body != vessel.mainBody.bodyName
                || situation != StationExperimentRuntime
                    .CurrentSituation(vessel)
                || (situation != "InSpaceLow"
                    && situation != "InSpaceHigh")
                || !definition.AllowsBody(body)) {
                error = Error("NotReady");
                return false;
            }
            // This second pass repeats readiness with the lid required, confirms the same
            // instrument is still resolved, and reads the published flux again, which must be
            // direct and positive. If readiness now passes, the empty reason maps to NotReady in
            // Error.
            if (instrument == null
                || Readiness(
                    definition,
                    vessel,
                    container,
                    now,
                    requireOpen: true
                ) != ""
                || instrument != StationExperimentReadings.RequiredInstrument(
                    definition,
                    vessel,
                    container
                )
                || !LidOpen(instrument)
                || !StationSolarPublication.TryRead(
                    vessel,
                    now,
                    out var flux,
                    out bool direct,
                    out string source,
                    out bool stockDirectSunlight
                ) || !direct || flux <= 0d) {
                error = Error(Readiness(
                    definition,
                    vessel,
                    container,
                    now,
                    requireOpen: true
                ));
                return false;
            }
            // The capture constructor validates the same fields again and throws ArgumentException
            // if any is out of range.
            capture = new StationSolarCapture(
                runId,
                now,
                body,
                vessel.mainBody.bodyDisplayName,
                situation,
                instrument.persistentId,
                flux,
                source,
                stockDirectSunlight
            );
            return true;
        }

        internal static string Error(string reason) {
            // A reason starting with "RPA_" maps to the RPA key with the prefix removed, so
            // "RPA_X" becomes "#Koffee_RPA_Error_X". An empty reason maps to the solar NotReady
            // key.
            return Localizer.Format(
                reason.StartsWith("RPA_", StringComparison.Ordinal)
                    ? "#Koffee_RPA_Error_" + reason.Substring(4)
                    : "#Koffee_Solar_Error_"
                        + (reason == "" ? "NotReady" : reason)
            );
        }

        internal static bool Matches(
            ExperimentContainerState state,
            StationExperimentDefinition definition
        ) {
            // When no solar capture is required, a stored capture makes the state mismatch.
            if (!Required(definition)) {
                return state.SolarCapture == null;
            }
            // The capture must carry the run's id and exact start time, an equipment name equal to
            // the required part, a pressure estimate exactly when one is required, and a body the
            // definition allows.
            return state.SolarCapture != null
                   && state.SolarCapture.RunId == state.RunId
                   && state.SolarCapture.UT == state.StartUT
                   && definition.RequiredPartName
                       == state.SolarCapture.EquipmentName
                   && StationRadiationPressureAcquisition.Required(definition)
                       == (state.SolarCapture.RadiationPressure != null)
                   && definition.AllowsBody(state.SolarCapture.Body);
        }

        internal static string ResultText(StationSolarCapture capture) {
            // Prefers the live body's display name and falls back to the stored one when the body
            // is no longer found.
            string body = Localizer.Format(
                FlightGlobals.GetBodyByName(capture.Body)
                    ?.bodyDisplayName
                    ?? capture.BodyDisplayName
            ).LocalizeRemoveGender();
            if (capture.RadiationPressure != null) {
                return StationRadiationPressureAcquisition.ResultText(
                    capture,
                    body
                );
            }
            // Flux is shown with G10 and UT with G17, both in the current culture, unlike the
            // invariant form the codec saves.
            return Localizer.Format(
                "#LOC_Koffee_SolarRadiometry_Result",
                body
            ) + "\n\n" + Localizer.Format(
                "#Koffee_Solar_Reading",
                capture.Flux.ToString(
                    "G10",
                    CultureInfo.CurrentCulture
                ),
                Localizer.Format(
                    "#Koffee_Environment_Situation_" + capture.Situation
                ),
                capture.UT.ToString(
                    "G17",
                    CultureInfo.CurrentCulture
                )
            );
        }
    }
}
