/*
 * Turns a completed running container state into stock ScienceData plus the finalized container
 * state. Create first checks that the run is complete and matches its definition and every
 * required acquisition: solar, telescope and surface. It then resolves the science situation, body
 * and biome from the recorded captures and checkpoints, asks ResearchAndDevelopment for the
 * subject, and builds the data. Any inconsistency throws InvalidOperationException, so no partial
 * result is produced. StationScienceResult pairs the state returned by FinalizeRun with the data
 * built for it.
 */
using System;
using System.Linq;

namespace TalbeRel.Koffee {
    internal sealed class StationScienceResult {
        internal ExperimentContainerState State { get; }
        internal ScienceData Data { get; }
        internal StationScienceResult(
            ExperimentContainerState state,
            ScienceData data
        ) {
            State = state;
            Data = data;
        }
    }

    internal static class StationScienceResultFactory {
        internal static StationScienceResult Create(
            ExperimentContainerState running,
            StationExperimentDefinition definition,
            CelestialBody body,
            double latitude,
            double longitude,
            uint containerFlightId,
            double now
        ) {
            // The run must still be Running, its work done, and its category and ordinal
            // (case-sensitive) experiment id equal to the definition's.
            if (running.Status != ExperimentContainerStatus.Running
                || !running.WorkComplete()
                || running.ResearchCategory != definition.ScienceCategory
                || !string.Equals(
                    running.ExperimentId,
                    definition.Id,
                    StringComparison.Ordinal
                )) {
                throw new InvalidOperationException(
                    "Station work is not complete."
                );
            }
            // Each Matches check also runs for definitions that do not need that acquisition. The
            // solar one, for example, then requires that no capture is stored.
            if (!StationSolarAcquisition.Matches(running, definition)) {
                throw new InvalidOperationException(
                    "Required initial solar capture is unavailable or incompatible."
                );
            }
            if (!StationTelescopeObservation.Matches(
                running,
                definition
            )) {
                throw new InvalidOperationException(
                    "Required telescope acquisition is unavailable or incompatible."
                );
            }
            if (!StationSurfaceAcquisition.Matches(running, definition)) {
                throw new InvalidOperationException(
                    "Required initial surface capture is unavailable or incompatible."
                );
            }
            var experiment = ResearchAndDevelopment.GetExperiment(
                definition.Id
            );
            if (experiment == null) {
                throw new InvalidOperationException(
                    "Science experiment definition is unavailable."
                );
            }
            ExperimentSituations situation;
            // The situation comes from the solar capture when one exists, otherwise from the
            // checkpoint. ignoreCase is false, so the name must match the enum's case.
            if (!Enum.TryParse(
                running.SolarCapture?.Situation
                    ?? running.CheckpointSituation,
                false,
                out situation
            )) {
                throw new InvalidOperationException(
                    "Certified science situation is invalid."
                );
            }
            // A solar capture's recorded body replaces the caller's body. Without a capture, the
            // caller's body must match the checkpoint body by ordinal name.
            if (running.SolarCapture != null) {
                body = FlightGlobals.GetBodyByName(
                    running.SolarCapture.Body
                );
            }
            if (body == null
                || (running.SolarCapture == null
                    && !string.Equals(
                        body.bodyName,
                        running.CheckpointBody,
                        StringComparison.Ordinal
                    ))) {
                throw new InvalidOperationException(
                    "Certified celestial body is unavailable."
                );
            }
            // When a context binding exists, the completed checkpoint must still have the body and
            // situation recorded at binding.
            if (running.HasContextBinding
                && (running.CheckpointBody != running.BoundBody
                    || running.CheckpointSituation
                        != running.BoundSituation)) {
                throw new InvalidOperationException(
                    "Completed checkpoint does not match its initial scientific context."
                );
            }
            // Telescope experiments credit the observed target in InSpaceHigh, regardless of the
            // vessel's own situation. A star or an unknown target is rejected.
            if (StationTelescopeObservation.Required(definition)) {
                body = FlightGlobals.GetBodyByName(
                    running.TelescopeCapture.Target
                );
                if (body == null || body.isStar) {
                    throw new InvalidOperationException(
                        "Observed body is unavailable."
                    );
                }
                situation = ExperimentSituations.InSpaceHigh;
            }
            // The solar capture is applied last, so its body and situation override any telescope
            // values when both are present.
            if (running.SolarCapture != null) {
                body = FlightGlobals.GetBodyByName(
                    running.SolarCapture.Body
                );
                ExperimentSituations captureSituation;
                if (body == null || !Enum.TryParse(
                    running.SolarCapture.Situation,
                    out captureSituation
                )) {
                    throw new InvalidOperationException(
                        "Initial solar science context is unavailable."
                    );
                }
                situation = captureSituation;
            }
            // Orbital biome observations must resolve to InSpaceLow, and the experiment must treat
            // biomes as relevant there.
            if (definition.ResultReading
                    == StationResultReading.OrbitalBiomeObservation
                && (situation != ExperimentSituations.InSpaceLow
                    || !experiment.BiomeIsRelevantWhile(situation))) {
                throw new InvalidOperationException(
                    "Orbital biome science requires its initial low-space biome context."
                );
            }
            // These stay empty when biomes are not relevant in the resolved situation, and are
            // passed to the subject that way.
            string biome = "";
            string biomeTitle = "";
            // A surface-bound run must have been checkpointed landed (SrfLanded) on the same body
            // it was bound to.
            if (running.HasSurfaceBinding
                && (running.CheckpointBody != running.SurfaceBody
                    || running.CheckpointSituation != "SrfLanded")) {
                throw new InvalidOperationException(
                    "Completed surface checkpoint does not match its initial binding."
                );
            }
            if (experiment.BiomeIsRelevantWhile(situation)) {
                if (definition.ResultReading
                    == StationResultReading.OrbitalBiomeObservation) {
                    var capture = running.SurfaceCapture;
                    // The first captured biome is used. An empty list gives an empty biome and
                    // title.
                    biome = capture.Biomes.Count == 0
                        ? ""
                        : capture.Biomes[0].Name;
                    biomeTitle = capture.Biomes.Count == 0
                        ? ""
                        : StationSurfaceAcquisition.BiomeName(capture.Biomes[0]);
                } else if (running.HasSurfaceBinding) {
                    // A surface-bound run uses the biome recorded at binding. If that binding had
                    // a biome, the body's biome map must still contain a matching attribute.
                    biome = running.SurfaceBiome;
                    if (running.SurfaceHasBiome
                        && (body.BiomeMap?.Attributes == null
                            || !body.BiomeMap.Attributes.Any(attribute =>
                                StationExperimentEnvironment.IsExperimentBiome(attribute, biome)))) {
                        throw new InvalidOperationException(
                            "Certified surface biome is unavailable."
                        );
                    }
                } else {
                    // Otherwise the biome is looked up on the resolved body at the caller's
                    // latitude and longitude.
                    biome = ScienceUtil.GetExperimentBiome(
                        body,
                        latitude,
                        longitude
                    );
                }
                // Orbital observations already took their title from the capture, so only the
                // other readings look it up by name.
                if (definition.ResultReading
                    != StationResultReading.OrbitalBiomeObservation) {
                    biomeTitle = ScienceUtil.GetBiomedisplayName(
                        body,
                        biome
                    );
                }
            }
            var subject = ResearchAndDevelopment.GetExperimentSubject(
                experiment,
                situation,
                body,
                biome,
                biomeTitle
            );
            if (subject == null || string.IsNullOrWhiteSpace(subject.id)) {
                throw new InvalidOperationException(
                    "Stock ScienceSubject could not be created."
                );
            }
            // The science amount is the experiment's baseValue × dataScale, and the transmit
            // scalar comes from the definition. The text comes from the telescope capture when one
            // exists, otherwise from the experiment readings.
            var data = new ScienceData(
                experiment.baseValue * experiment.dataScale,
                1f,
                (float)definition.XmitDataScalar,
                0f,
                subject.id,
                subject.title,
                false,
                containerFlightId,
                running.TelescopeCapture == null
                ? StationExperimentReadings.ResultText(
                    running,
                    definition
                )
                : StationTelescopeObservation.ResultText(
                    running.TelescopeCapture
                )
            );
            // FinalizeRun receives the subject id and the resolved context, and the state it
            // returns is the one the result carries.
            return new StationScienceResult(
                running.FinalizeRun(
                    subject.id,
                    body.bodyName,
                    situation.ToString(),
                    biome,
                    biomeTitle,
                    now
                ),
                data
            );
        }
    }
}
