/*
 * Checks and rebuilds an experiment container's saved fields on a ConfigNode, and writes them
 * back. Read first decides whether any container data exists at all and returns Missing if none
 * does. It then checks the fields in stages by container status (Available, then Running, then
 * Finalized or Spent), each stage requiring more fields. At the first broken rule it returns
 * Invalid with a message. Write calls Remove to strip every key and capture child node it owns,
 * then appends fields in the same status stages, so a written node has each key once, as Read
 * requires. The private key arrays are the shared list of owned fields used by Read, Write, Remove
 * and HasRunFields.
 */
using System;
using System.Globalization;
using System.Linq;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// Holds no mutable state: the key arrays are never written after initialization, and every
    /// method works only on the node it is given.
    /// </summary>
    internal static class ExperimentContainerStateCodec
    {
        /// <summary>
        /// Keys every container must carry exactly once, whatever its status; Read rejects a
        /// missing or repeated key before parsing any of them.
        /// </summary>
        private static readonly string[] BaseKeys = {
            "schemaVersion", "containerId", "experimentID", "state", "revision"
        };
        /// <summary>
        /// Run keys: at most one occurrence each in any status, and exactly one each once the
        /// status is not Available. HasRunFields checks all of them except the two assignedKerbal
        /// keys, which an Available container may keep.
        /// </summary>
        private static readonly string[] RuntimeKeys = {
            "runId", "assignedKerbalName", "assignedKerbalDisplayName",
            "runStartUT", "effectiveWorkUT", "lastCheckpointUT",
            "checkpointVerified", "checkpointBody", "checkpointSituation"
        };
        /// <summary>
        /// Research budget keys, with the same occurrence rules as RuntimeKeys. Read range-checks
        /// their parsed values together, and the stored rate must equal
        /// StationResearchMath.RatePerHour exactly.
        /// </summary>
        private static readonly string[] ResearchKeys = {
            "researchCategory", "researchPointsRequired",
            "accumulatedResearchPoints", "researchAffinity",
            "checkpointLevel", "researchPointsPerHour"
        };
        /// <summary>
        /// Laboratory binding keys: the persistent id may appear on an Available container that has
        /// an assignment, while the slot is allowed only once a run exists.
        /// </summary>
        private static readonly string[] LaboratoryKeys = {
            "assignedLaboratoryPersistentId", "assignedLaboratorySlot"
        };
        /// <summary>
        /// Result keys: required exactly once for Finalized and Spent containers, and forbidden
        /// while Running.
        /// </summary>
        private static readonly string[] ResultKeys = {
            "resultSubjectID", "resultBody", "resultSituation",
            "resultBiome", "resultBiomeDisplay", "finalizedUT"
        };
        /// <summary>
        /// Extraction receipt keys: required exactly once for Spent, and rejected for a Finalized
        /// or Running container.
        /// </summary>
        private static readonly string[] ExtractionKeys = {
            "extractionReceiptId", "extractionKind", "extractionUT"
        };
        /// <summary>
        /// Situation binding keys: either all present exactly once or none. Write emits them
        /// whenever ContextBody is non-empty, always with version text "1".
        /// </summary>
        private static readonly string[] ContextKeys = {
            "contextBindingVersion", "contextBody", "contextSituation"
        };
        /// <summary>
        /// Surface binding keys, all or none like ContextKeys; a surface binding rules out a
        /// context binding and a telescope acquisition.
        /// </summary>
        private static readonly string[] SurfaceKeys = {
            "surfaceBindingVersion", "surfaceBody", "surfaceBiome",
            "surfaceHasBiome"
        };
        /// <summary>
        /// Initial temperature reading keys, all or none; the reading's UT must equal runStartUT
        /// exactly.
        /// </summary>
        private static readonly string[] TemperatureKeys = {
            "temperatureReadingVersion", "temperatureReadingPart",
            "temperatureReadingPartId", "temperatureReadingUT",
            "temperatureReadingKelvin"
        };
        /// <summary>
        /// Initial pressure reading keys, all or none, and never together with a temperature
        /// reading.
        /// </summary>
        private static readonly string[] PressureKeys = {
            "pressureReadingVersion", "pressureReadingPart",
            "pressureReadingPartId", "pressureReadingUT",
            "pressureReadingKpa"
        };

        /// <summary>
        /// Returns Missing when the node holds no container data, Valid with a built state when
        /// every check passes, and otherwise Invalid with the message in error and state left null.
        /// expectedExperimentId is compared ordinally with the stored experimentID, so a container
        /// saved for one experiment is refused when loaded for another.
        /// </summary>
        internal static ExperimentContainerReadResult Read(
            ConfigNode node, string expectedExperimentId,
            out ExperimentContainerState state, out string error)
        {
            state = null;
            error = "";
            // experimentID on its own does not count here, so a node holding only that key reads
            // as Missing. Any other owned key, any capture child node, or the legacy accumulatedUT
            // makes the node a container that must then pass every check.
            bool hasAny = node.GetNodes("KOFFEE_SOLAR_CAPTURE").Length > 0 ||
                node.GetNodes("KOFFEE_TELESCOPE_CAPTURE").Length > 0 ||
                node.GetNodes("KOFFEE_SURFACE_CAPTURE").Length > 0 ||
                node.HasValue("schemaVersion") || node.HasValue("containerId") ||
                node.HasValue("state") || node.HasValue("revision") ||
                node.HasValue("accumulatedUT") ||
                RuntimeKeys.Concat(ResearchKeys).Concat(LaboratoryKeys)
                    .Concat(ResultKeys).Concat(ExtractionKeys)
                    .Concat(SurfaceKeys).Concat(ContextKeys)
                    .Concat(TemperatureKeys).Concat(PressureKeys)
                    .Any(node.HasValue);
            if (!hasAny) return ExperimentContainerReadResult.Missing;
            // Checking counts first lets the GetValue calls below read the one stored value
            // instead of picking among duplicates.
            foreach (string key in BaseKeys)
            {
                if (node.GetValues(key).Length != 1)
                    return Invalid(
                        "Field '" + key + "' must occur exactly once.", out error);
            }
            string schema = node.GetValue("schemaVersion");
            int schemaValue;
            // Only the current schema number passes; an older or newer number, or a non-integer,
            // is rejected, and no conversion is attempted here.
            if (!int.TryParse(schema, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out schemaValue) ||
                schemaValue != ExperimentContainerState.CurrentSchemaVersion)
                return Invalid("Unsupported container schemaVersion '" +
                    schema + "'.", out error);
            string id = node.GetValue("containerId");
            Guid containerId;
            // The "N" format is 32 hex digits without hyphens, the same form Write emits;
            // Guid.Empty is refused as well.
            if (!Guid.TryParseExact(id, "N", out containerId) ||
                containerId == Guid.Empty)
                return Invalid("Invalid containerId '" + id + "'.", out error);
            string persistedExperiment =
                node.GetValue("experimentID");
            if (string.IsNullOrWhiteSpace(persistedExperiment) ||
                !string.Equals(persistedExperiment, expectedExperimentId,
                    StringComparison.Ordinal))
                return Invalid("Persisted experimentID '" + persistedExperiment +
                    "' does not match fixed PART experimentID '" +
                    expectedExperimentId + "'.", out error);
            string statusText = node.GetValue("state");
            ExperimentContainerStatus status;
            // The parsed value must format back to exactly the stored text. For example, a digit
            // string that Enum.TryParse maps to a named member formats back as the member name, so
            // it is rejected.
            if (!Enum.TryParse(statusText, false, out status) ||
                !string.Equals(status.ToString(), statusText,
                    StringComparison.Ordinal))
                return Invalid("Invalid container state '" + statusText +
                    "'.", out error);
            string revisionText = node.GetValue("revision");
            long revision;
            // Revision must be a positive 64-bit integer; 0 or any negative value is rejected.
            if (!long.TryParse(revisionText, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out revision) || revision < 1L)
                return Invalid("Invalid container revision '" + revisionText +
                    "'.", out error);
            // These at-most-once limits are checked before the status branch, so even an Available
            // container cannot carry a repeated optional key.
            foreach (string key in RuntimeKeys)
            {
                if (node.GetValues(key).Length > 1)
                    return Invalid("Field '" + key +
                        "' may occur at most once.", out error);
            }
            foreach (string key in ResearchKeys)
            {
                if (node.GetValues(key).Length > 1)
                    return Invalid("Field '" + key +
                        "' may occur at most once.", out error);
            }
            // A node still carrying the legacy accumulatedUT key is rejected rather than
            // converted, so the caller sees Invalid for it.
            if (node.HasValue("accumulatedUT"))
                return Invalid(
                    "Legacy accumulatedUT cannot be interpreted as " +
                    "researchPoints.", out error);
            foreach (string key in LaboratoryKeys)
            {
                if (node.GetValues(key).Length > 1)
                    return Invalid("Field '" + key +
                        "' may occur at most once.", out error);
            }
            foreach (string key in ResultKeys.Concat(ExtractionKeys))
            {
                if (node.GetValues(key).Length > 1)
                    return Invalid("Field '" + key +
                        "' may occur at most once.", out error);
            }
            string surfaceBody = "";
            string surfaceBiome = "";
            bool surfaceHasBiome = false;
            // Any one surface key brings in the whole binding. The status must be past Available,
            // each of the four keys must occur once, the version must be "1", the body must be
            // non-blank, and surfaceHasBiome must parse as a bool.
            if (SurfaceKeys.Any(node.HasValue))
            {
                bool complete = status != ExperimentContainerStatus.Available &&
                    !SurfaceKeys.Any(key => node.GetValues(key).Length != 1) &&
                    Value(node, "surfaceBindingVersion") == "1" &&
                    !string.IsNullOrWhiteSpace(Value(node, "surfaceBody")) &&
                    bool.TryParse(Value(node, "surfaceHasBiome"),
                        out surfaceHasBiome);
                if (!complete)
                    return Invalid("Invalid or unsupported surface binding.",
                        out error);
                surfaceBody = Value(node, "surfaceBody");
                surfaceBiome = Value(node, "surfaceBiome");
                // The flag must agree with the biome text. For example, surfaceHasBiome True with
                // a blank surfaceBiome is rejected, and False with a biome name is rejected too.
                if (surfaceHasBiome !=
                    !string.IsNullOrWhiteSpace(surfaceBiome))
                    return Invalid("Surface biome identity does not match " +
                        "its map flag.", out error);
            }
            string contextBody = "";
            string contextSituation = "";
            // A context binding needs the same version and occurrence rules, is refused when a
            // surface binding was read above, and its situation must pass
            // ExperimentContainerState.CanBindSituation.
            if (ContextKeys.Any(node.HasValue))
            {
                bool complete = status != ExperimentContainerStatus.Available &&
                    string.IsNullOrEmpty(surfaceBody) &&
                    !ContextKeys.Any(key => node.GetValues(key).Length != 1) &&
                    Value(node, "contextBindingVersion") == "1" &&
                    !string.IsNullOrWhiteSpace(Value(node, "contextBody")) &&
                    ExperimentContainerState.CanBindSituation(
                        Value(node, "contextSituation"));
                if (!complete)
                    return Invalid("Invalid or unsupported scientific " +
                        "context binding.", out error);
                contextBody = Value(node, "contextBody");
                contextSituation = Value(node, "contextSituation");
            }
            TelescopeCapture[] observations;
            // The codec fills observations from the telescope child nodes; the first entry, when
            // there is one, is the acquisition that constrains the rest of this container.
            if (!TelescopeCaptureCodec.Read(node, out observations)) return
                Invalid("Invalid telescope observation archive.", out error);
            TelescopeCapture acquisition =
                observations.FirstOrDefault();
            // An acquisition rules out every other initial-measurement source: temperature,
            // pressure and surface keys, and surface capture nodes.
            if (acquisition != null && (TemperatureKeys.Concat(PressureKeys)
                .Concat(SurfaceKeys).Any(node.HasValue) ||
                node.GetNodes("KOFFEE_SURFACE_CAPTURE").Length > 0))
                return Invalid("Invalid or conflicting telescope acquisition.",
                    out error);
            string assignedName = Value(node, "assignedKerbalName");
            string assignedDisplayName = Value(node, "assignedKerbalDisplayName");
            // A missing, unparsable or zero id all count as no laboratory. For example, "0" gives
            // hasLabId false even though the key is present.
            uint parsedLabId = 0U;
            bool hasLabId = uint.TryParse(
                Value(node, "assignedLaboratoryPersistentId"),
                NumberStyles.Integer, CultureInfo.InvariantCulture,
                out parsedLabId) && parsedLabId != 0U;
            // Only a parsed non-negative slot counts; on a failed parse TryParse overwrites the -1
            // with 0, but hasSlot stays false, so the value is not used.
            int parsedSlot = -1;
            bool hasSlot = int.TryParse(
                Value(node, "assignedLaboratorySlot"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out parsedSlot) &&
                parsedSlot >= 0;
            // Available means assigned at most, with no run started: only identity, an optional
            // scientist assignment and telescope observations are allowed.
            if (status == ExperimentContainerStatus.Available)
            {
                // HasRunFields rejects run, research, result, extraction, reading and solar or
                // surface capture data, but not telescope nodes or assignment keys.
                if (HasRunFields(node)) return Invalid(
                    "Available container contains active run fields.",
                    out error);
                // A scientist name needs a valid laboratory id, and a laboratory id key needs a
                // name. For example, a name with id "0" fails, and so does an id with no name.
                if (schemaValue == ExperimentContainerState.CurrentSchemaVersion &&
                    ((!string.IsNullOrEmpty(assignedName) && !hasLabId) ||
                    (string.IsNullOrEmpty(assignedName) &&
                    node.HasValue("assignedLaboratoryPersistentId"))))
                    return Invalid("Available assignment has no matching laboratory.",
                        out error);
                // The slot is bound only when a run starts, so its presence on an Available
                // container is refused.
                if (node.HasValue("assignedLaboratorySlot"))
                    return Invalid("Available container contains a laboratory slot.",
                        out error);
                // Run fields are null or zero here and the slot is passed as -1; parsedLabId is 0
                // when no laboratory is assigned.
                state = new ExperimentContainerState(
                    ExperimentContainerState.CurrentSchemaVersion, containerId,
                    persistedExperiment, status, revision, null, assignedName,
                    assignedDisplayName, parsedLabId, -1, null, 0, null, false,
                    null, null, null, null, null, null, null, null, null,
                    null, null, null, 0, 0, 0, 0, null, null, false,
                    null, null, null, null, null, observations, null);
                return ExperimentContainerReadResult.Valid;
            }
            // From here the status is anything but Available, so every run and research key
            // becomes mandatory; statuses other than Running, Finalized and Spent are still
            // rejected further down.
            foreach (string key in RuntimeKeys)
            {
                if (node.GetValues(key).Length != 1)
                    return Invalid("Running field '" + key +
                        "' must occur exactly once.", out error);
            }
            foreach (string key in ResearchKeys)
            {
                if (node.GetValues(key).Length != 1)
                    return Invalid("Research field '" + key +
                        "' must occur exactly once.", out error);
            }
            ScienceCategory category;
            double required = 0.0;
            double accumulated = 0.0;
            int affinity = 0;
            int checkpoint = 0;
            double rate = 0.0;
            // Bounds enforced: required > 0, 0 <= accumulated <= required, affinity 1..10 and
            // checkpoint 0..5. For example, required 100 with accumulated 100 passes, while 100.5
            // fails. The stored rate must equal the recomputed rate exactly, which works because
            // Write saves it in round-trip form.
            if (!ScienceCategories.TryParse(
                    Value(node, "researchCategory"), out category) ||
                !TryFinite(node, "researchPointsRequired",
                    out required) || required <= 0.0 ||
                !TryFinite(node, "accumulatedResearchPoints",
                    out accumulated) || accumulated < 0.0 ||
                accumulated > required ||
                !int.TryParse(Value(node, "researchAffinity"),
                    NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out affinity) || affinity < 1 || affinity > 10 ||
                !int.TryParse(Value(node, "checkpointLevel"),
                    NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out checkpoint) || checkpoint < 0 || checkpoint > 5 ||
                !TryFinite(node, "researchPointsPerHour", out rate) ||
                rate != StationResearchMath.RatePerHour(affinity, checkpoint))
                return Invalid(
                    "Invalid research budget, progress, category or worker rate.",
                    out error);
            // Every started run keeps the scientist it was assigned to; the display name is not
            // checked.
            if (string.IsNullOrEmpty(assignedName))
                return Invalid("Running container has no assigned scientist name.",
                    out error);
            // A run needs both a non-zero laboratory id and a non-negative slot.
            if (!hasLabId || !hasSlot)
                return Invalid("Execution has no valid laboratory binding.", out error);
            Guid runId;
            // runId uses the same "N" form and refuses Guid.Empty, matching the containerId rule.
            if (!Guid.TryParseExact(Value(node, "runId"),
                    "N", out runId) || runId == Guid.Empty)
                return Invalid("Invalid runId.", out error);
            double startUT;
            double effectiveUT;
            double lastUT;
            // Each time is only checked to be finite and non-negative; no ordering among start,
            // effective work and last checkpoint is required here.
            if (!TryFinite(node, "runStartUT", out startUT) ||
                startUT < 0.0 ||
                !TryFinite(node, "effectiveWorkUT", out effectiveUT) ||
                effectiveUT < 0.0 ||
                !TryFinite(node, "lastCheckpointUT", out lastUT) || lastUT < 0.0)
                return Invalid("Invalid run timing fields.", out error);
            // The acquisition must come no later than the run start. For example, acquisition UT
            // 500 with runStartUT 400 is rejected, while equal times pass.
            if (acquisition != null && acquisition.UT > startUT)
                return Invalid("Telescope acquisition is later than research start.",
                    out error);
            StationTemperatureReading initialTemperature = null;
            // The temperature reading must be complete, at version "1", with a non-blank part
            // name, a parsable part id, a UT equal to runStartUT and a Kelvin value above zero.
            bool hasTemperatureFields = TemperatureKeys.Any(node.HasValue);
            if (hasTemperatureFields)
            {
                if (TemperatureKeys.Any(key => node.GetValues(key).Length != 1) ||
                    Value(node, "temperatureReadingVersion") != "1" ||
                    string.IsNullOrWhiteSpace(
                        Value(node, "temperatureReadingPart")) ||
                    !uint.TryParse(Value(node, "temperatureReadingPartId"),
                        NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out uint temperaturePartId) ||
                    !TryFinite(node, "temperatureReadingUT",
                        out double temperatureUT) ||
                    temperatureUT != startUT ||
                    !TryFinite(node, "temperatureReadingKelvin",
                        out double temperatureKelvin) || temperatureKelvin <= 0.0)
                {
                    return Invalid("Invalid or unsupported initial temperature reading.",
                        out error);
                }
                initialTemperature = new StationTemperatureReading(
                    Value(node, "temperatureReadingPart"), temperaturePartId,
                    temperatureUT, temperatureKelvin);
            }
            StationPressureReading initialPressure = null;
            bool hasPressureFields = PressureKeys.Any(node.HasValue);
            if (hasPressureFields)
            {
                // Pressure has the same shape as temperature but is refused if a temperature
                // reading was already built, and it allows 0 kPa.
                if (initialTemperature != null ||
                    PressureKeys.Any(key => node.GetValues(key).Length != 1) ||
                    Value(node, "pressureReadingVersion") != "1" ||
                    string.IsNullOrWhiteSpace(Value(node, "pressureReadingPart")) ||
                    !uint.TryParse(Value(node, "pressureReadingPartId"),
                        NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out uint pressurePartId) ||
                    !TryFinite(node, "pressureReadingUT",
                        out double pressureUT) || pressureUT != startUT ||
                    !TryFinite(node, "pressureReadingKpa",
                        out double pressureKpa) || pressureKpa < 0.0)
                {
                    return Invalid("Invalid or unsupported initial pressure reading.",
                        out error);
                }
                initialPressure = new StationPressureReading(
                    Value(node, "pressureReadingPart"), pressurePartId,
                    pressureUT, pressureKpa);
            }
            StationSurfaceCapture initialSurface;
            // The surface codec receives startUT and the context body to check its capture
            // against. A capture it returns rules out temperature and pressure readings and
            // requires the context situation "InSpaceLow".
            if (!StationSurfaceCaptureCodec.Read(
                    node, startUT, contextBody, out initialSurface) ||
                (initialSurface != null && (initialTemperature != null ||
                    initialPressure != null || contextSituation != "InSpaceLow")))
                return Invalid("Invalid or unsupported initial surface capture.",
                    out error);
            StationSolarCapture initialCapture;
            // A solar capture must be the only initial source: no reading, surface capture,
            // acquisition, context or surface binding. In addition, "solarRadiometry" needs a
            // capture without RadiationPressure, and "solarRadiationPressure" needs one with it.
            if (!StationSolarCaptureCodec.Read(
                    node, runId, startUT, out initialCapture) ||
                (initialCapture != null && (initialTemperature != null ||
                    initialPressure != null || initialSurface != null ||
                    acquisition != null || !string.IsNullOrEmpty(contextBody) ||
                    !string.IsNullOrEmpty(surfaceBody))) ||
                (persistedExperiment == "solarRadiometry" &&
                    (initialCapture == null ||
                    initialCapture.RadiationPressure != null)) ||
                (persistedExperiment == "solarRadiationPressure" &&
                    initialCapture?.RadiationPressure == null))
                return Invalid("Missing, incompatible or invalid initial solar capture.",
                    out error);
            bool verified;
            string verifiedText = Value(node, "checkpointVerified");
            // bool.TryParse yields "True" or "False" on ToString; the case-insensitive comparison
            // then accepts "true" or "TRUE", but rejects text that parses only after trimming.
            if (!bool.TryParse(verifiedText, out verified) ||
                    !string.Equals(verified.ToString(), verifiedText,
                        StringComparison.OrdinalIgnoreCase))
                return Invalid("Invalid checkpointVerified value '" +
                    verifiedText + "'.", out error);
            string checkpointBody = Value(node, "checkpointBody");
            string checkpointSituation = Value(node, "checkpointSituation");
            if (status == ExperimentContainerStatus.Running)
            {
                // A Running container may not carry result or extraction keys; the occurrence
                // checks earlier only limited their count.
                if (ResultKeys.Concat(ExtractionKeys).Any(node.HasValue))
                    return Invalid(
                        "Running container contains completed-result fields.",
                        out error);
                state = new ExperimentContainerState(
                    ExperimentContainerState.CurrentSchemaVersion, containerId,
                    persistedExperiment, status, revision, runId, assignedName,
                    assignedDisplayName, parsedLabId, parsedSlot, startUT,
                    effectiveUT, lastUT, verified, checkpointBody,
                    checkpointSituation, null, null, null, null, null, null, null,
                    null, null, category, required, accumulated, affinity, checkpoint,
                    surfaceBody, surfaceBiome, surfaceHasBiome,
                    contextBody, contextSituation, initialTemperature,
                    initialPressure, initialSurface, observations,
                    initialCapture);
                return ExperimentContainerReadResult.Valid;
            }
            // Any other enum value that parsed is rejected here, after the shared run checks have
            // passed.
            if (status != ExperimentContainerStatus.Finalized &&
                    status != ExperimentContainerStatus.Spent)
                return Invalid("Unsupported container state '" +
                    status + "'.", out error);
            foreach (string key in ResultKeys)
            {
                if (node.GetValues(key).Length != 1)
                    return Invalid("Finalized field '" + key +
                        "' must occur exactly once.", out error);
            }
            // A completed result needs the full budget spent, compared exactly; for example 99.999
            // of 100 is rejected.
            if (accumulated != required)
                return Invalid("Completed result has unfinished research work.",
                    out error);
            string subject = Value(node, "resultSubjectID");
            string body = Value(node, "resultBody");
            string situation = Value(node, "resultSituation");
            double finalizedUT;
            // Subject, body and situation must be non-blank and finalizedUT must be finite and
            // non-negative; resultBiome and resultBiomeDisplay may be empty.
            if (string.IsNullOrWhiteSpace(subject) ||
                    string.IsNullOrWhiteSpace(body) ||
                    string.IsNullOrWhiteSpace(situation) ||
                    !TryFinite(node, "finalizedUT", out finalizedUT) ||
                    finalizedUT < 0.0)
                return Invalid("Invalid certified science context.", out error);
            // With a surface binding, the result must be on that body and "SrfLanded", and a
            // non-empty resultBiome must equal the bound biome.
            if (!string.IsNullOrEmpty(surfaceBody) &&
                (body != surfaceBody || situation != "SrfLanded" ||
                (!string.IsNullOrEmpty(Value(node, "resultBiome")) &&
                Value(node, "resultBiome") != surfaceBiome)))
                return Invalid("Completed science context disagrees with its " +
                    "initial surface binding.", out error);
            // The context binding is enforced only without an acquisition; the result body and
            // situation must then equal the bound ones.
            if (acquisition == null && !string.IsNullOrEmpty(contextBody) &&
                (body != contextBody || situation != contextSituation))
                return Invalid("Completed science context disagrees with its " +
                    "initial situation binding.", out error);
            // With an acquisition, the result must be the acquisition target, situation
            // "InSpaceHigh", and have no biome.
            if (acquisition != null && (body != acquisition.Target ||
                situation != "InSpaceHigh" ||
                !string.IsNullOrEmpty(Value(node, "resultBiome"))))
                return Invalid("Result disagrees with the telescope acquisition " +
                    "target.", out error);
            // A solar result must match the capture's body and situation, have no biome, and use
            // the subject experiment@BodySituation. For example, body "B" and situation "S"
            // require "solarRadiometry@BS".
            if (initialCapture != null && (body != initialCapture.Body ||
                situation != initialCapture.Situation ||
                !string.IsNullOrEmpty(Value(node, "resultBiome")) ||
                subject !=
                    persistedExperiment + "@" + initialCapture.Body +
                    initialCapture.Situation))
                return Invalid("Result disagrees with its initial solar " +
                    "capture.", out error);
            Guid? extractionId = null;
            string extractionKind = "";
            double? extractionUT = null;
            // Spent needs a full extraction receipt with a non-empty "N" Guid, a non-blank kind
            // and a finite non-negative UT; a Finalized container must carry none of those keys.
            if (status == ExperimentContainerStatus.Spent)
            {
                foreach (string key in ExtractionKeys)
                {
                    if (node.GetValues(key).Length != 1)
                        return Invalid("Extraction field '" + key +
                            "' must occur exactly once.", out error);
                }
                Guid parsedExtraction;
                double parsedExtractionUT;
                if (!Guid.TryParseExact(Value(node, "extractionReceiptId"),
                        "N", out parsedExtraction) ||
                        parsedExtraction == Guid.Empty ||
                        string.IsNullOrWhiteSpace(
                            Value(node, "extractionKind")) ||
                        !TryFinite(node, "extractionUT",
                            out parsedExtractionUT) || parsedExtractionUT < 0.0)
                    return Invalid("Invalid extraction receipt.", out error);
                extractionId = parsedExtraction;
                extractionKind = Value(node, "extractionKind");
                extractionUT = parsedExtractionUT;
            }
            else if (ExtractionKeys.Any(node.HasValue))
                return Invalid("Finalized container contains extraction fields.",
                    out error);
            // The completed state is built with checkpointVerified false; the stored flag only had
            // to be well formed above.
            state = new ExperimentContainerState(
                ExperimentContainerState.CurrentSchemaVersion, containerId,
                persistedExperiment, status, revision, runId, assignedName,
                assignedDisplayName, parsedLabId, parsedSlot, startUT,
                effectiveUT, lastUT, false, checkpointBody, checkpointSituation,
                subject, body, situation, Value(node, "resultBiome"),
                Value(node, "resultBiomeDisplay"), finalizedUT,
                extractionId, extractionKind, extractionUT, category,
                required, accumulated, affinity, checkpoint,
                surfaceBody, surfaceBiome, surfaceHasBiome,
                contextBody, contextSituation, initialTemperature,
                initialPressure, initialSurface, observations, initialCapture);
            return ExperimentContainerReadResult.Valid;
        }

        /// <summary>
        /// The node must already hold this container's other data, if any; only owned keys and
        /// capture nodes are replaced. The sections written follow state.Status, mirroring the
        /// stages Read expects.
        /// </summary>
        internal static void Write(ConfigNode node, ExperimentContainerState state)
        {
            // Removing first matters because AddValue appends: without it a second write would
            // duplicate keys, and Read would then reject the node.
            Remove(node);
            node.AddValue("schemaVersion",
                ExperimentContainerState.CurrentSchemaVersion.ToString(
                    CultureInfo.InvariantCulture));
            node.AddValue("containerId", state.ContainerId.ToString("N"));
            node.AddValue("experimentID", state.ExperimentId);
            node.AddValue("state", state.Status.ToString());
            node.AddValue("revision", state.Revision.ToString(
                CultureInfo.InvariantCulture));
            // The laboratory id is written only under an assignment, matching Read's rule that the
            // name and id appear together.
            if (state.HasAssignment)
            {
                node.AddValue("assignedKerbalName", state.AssignedKerbalName);
                node.AddValue("assignedKerbalDisplayName", state.AssignedKerbalDisplayName);
                if (state.HasAssignedLaboratory)
                {
                    node.AddValue("assignedLaboratoryPersistentId",
                        state.AssignedLaboratoryPersistentId.ToString(CultureInfo.InvariantCulture));
                }
            }
            if (!string.IsNullOrEmpty(state.ContextBody))
            {
                node.AddValue("contextBindingVersion", "1");
                node.AddValue("contextBody", state.ContextBody);
                node.AddValue("contextSituation", state.ContextSituation);
            }
            if (state.HasSurfaceBinding)
            {
                node.AddValue("surfaceBindingVersion", "1");
                node.AddValue("surfaceBody", state.SurfaceBody);
                node.AddValue("surfaceBiome", state.SurfaceBiome);
                node.AddValue("surfaceHasBiome",
                    state.SurfaceHasBiome.ToString());
            }
            // The capture codecs run before the Available cut-off, so an Available container still
            // gets its telescope observations written.
            StationSolarCaptureCodec.Write(node, state.SolarCapture);
            StationSurfaceCaptureCodec.Write(node, state.SurfaceCapture);
            TelescopeCaptureCodec.Write(node, state.TelescopeObservations);
            // An Available container stops after identity, assignment, bindings and captures; any
            // run key written past here would make Read reject it.
            if (state.Status == ExperimentContainerStatus.Available) return;
            if (state.TemperatureReading != null)
            {
                StationTemperatureReading temperature = state.TemperatureReading;
                node.AddValue("temperatureReadingVersion", "1");
                node.AddValue("temperatureReadingPart", temperature.PartName);
                node.AddValue("temperatureReadingPartId",
                    temperature.PartId.ToString(CultureInfo.InvariantCulture));
                node.AddValue("temperatureReadingUT",
                    temperature.UT.ToString("R", CultureInfo.InvariantCulture));
                node.AddValue("temperatureReadingKelvin",
                    temperature.Kelvin.ToString("R", CultureInfo.InvariantCulture));
            }
            if (state.PressureReading != null)
            {
                StationPressureReading pressure = state.PressureReading;
                node.AddValue("pressureReadingVersion", "1");
                node.AddValue("pressureReadingPart", pressure.PartName);
                node.AddValue("pressureReadingPartId",
                    pressure.PartId.ToString(CultureInfo.InvariantCulture));
                node.AddValue("pressureReadingUT",
                    pressure.UT.ToString("R", CultureInfo.InvariantCulture));
                node.AddValue("pressureReadingKpa",
                    pressure.Kpa.ToString("R", CultureInfo.InvariantCulture));
            }
            // From here the state must hold RunId, StartUT, LastCheckpointUT and ResearchCategory;
            // a null one makes .Value throw InvalidOperationException.
            node.AddValue("runId", state.RunId.Value.ToString("N"));
            if (state.HasSlotBinding)
            {
                node.AddValue("assignedLaboratorySlot",
                    state.AssignedLaboratorySlot.ToString(CultureInfo.InvariantCulture));
            }
            node.AddValue("runStartUT", state.StartUT.Value.ToString(
                "R", CultureInfo.InvariantCulture));
            // AccumulatedUT is saved under effectiveWorkUT, the key Read parses into its effective
            // time; the legacy accumulatedUT key is never written.
            node.AddValue("effectiveWorkUT", state.AccumulatedUT.ToString(
                "R", CultureInfo.InvariantCulture));
            node.AddValue("researchCategory", state.ResearchCategory.Value.ToString());
            node.AddValue("researchPointsRequired",
                state.ResearchPointsRequired.ToString(
                    "R", CultureInfo.InvariantCulture));
            node.AddValue("accumulatedResearchPoints",
                state.AccumulatedResearchPoints.ToString(
                    "R", CultureInfo.InvariantCulture));
            node.AddValue("researchAffinity",
                state.ResearchAffinity.ToString(CultureInfo.InvariantCulture));
            node.AddValue("checkpointLevel",
                state.CheckpointLevel.ToString(CultureInfo.InvariantCulture));
            // The "R" format keeps the rate exact across a save and load, which Read's equality
            // check against StationResearchMath.RatePerHour depends on.
            node.AddValue("researchPointsPerHour",
                state.ResearchPointsPerHour.ToString(
                    "R", CultureInfo.InvariantCulture));
            node.AddValue("lastCheckpointUT",
                state.LastCheckpointUT.Value.ToString("R", CultureInfo.InvariantCulture));
            // Boolean ToString yields "True" or "False", which Read's round-trip check accepts.
            node.AddValue("checkpointVerified", state.CheckpointVerified.ToString());
            node.AddValue("checkpointBody", state.CheckpointBody);
            node.AddValue("checkpointSituation", state.CheckpointSituation);
            // Running stops before the result keys, which Read forbids for that status.
            if (state.Status == ExperimentContainerStatus.Running) return;
            node.AddValue("resultSubjectID", state.ResultSubjectId);
            node.AddValue("resultBody", state.ResultBody);
            node.AddValue("resultSituation", state.ResultSituation);
            node.AddValue("resultBiome", state.ResultBiome);
            node.AddValue("resultBiomeDisplay", state.ResultBiomeDisplay);
            node.AddValue("finalizedUT", state.FinalizedUT.Value.ToString(
                "R", CultureInfo.InvariantCulture));
            // Only Spent adds the receipt; FinalizedUT, ExtractionReceiptId and ExtractionUT must
            // be set wherever they are written, or .Value throws.
            if (state.Status != ExperimentContainerStatus.Spent) return;
            node.AddValue("extractionReceiptId",
                state.ExtractionReceiptId.Value.ToString("N"));
            node.AddValue("extractionKind", state.ExtractionKind);
            node.AddValue("extractionUT", state.ExtractionUT.Value.ToString(
                "R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The destination is cleared first, so the copied entries replace its old contents instead
        /// of being added to them.
        /// </summary>
        internal static void CopyRaw(ConfigNode source, ConfigNode destination)
        {
            destination.ClearData();
            source.CopyTo(destination);
        }

        /// <summary>
        /// Removes exactly this owner's persisted research fields.
        /// </summary>
        internal static void Remove(ConfigNode node)
        {
            node.RemoveNodes("KOFFEE_SOLAR_CAPTURE");
            node.RemoveNodes("KOFFEE_SURFACE_CAPTURE");
            node.RemoveNodes("KOFFEE_TELESCOPE_CAPTURE");
            foreach (string key in SurfaceKeys) node.RemoveValues(key);
            foreach (string key in ContextKeys) node.RemoveValues(key);
            foreach (string key in TemperatureKeys) node.RemoveValues(key);
            foreach (string key in PressureKeys) node.RemoveValues(key);
            foreach (string key in BaseKeys) node.RemoveValues(key);
            foreach (string key in RuntimeKeys) node.RemoveValues(key);
            foreach (string key in ResearchKeys) node.RemoveValues(key);
            // Removing the legacy key lets a rewritten node load again, since Read rejects any
            // node that still has it.
            node.RemoveValues("accumulatedUT");
            foreach (string key in LaboratoryKeys) node.RemoveValues(key);
            foreach (string key in ResultKeys) node.RemoveValues(key);
            foreach (string key in ExtractionKeys) node.RemoveValues(key);
        }

        /// <summary>
        /// True when the node has any data that only a started run may have. Telescope nodes,
        /// assignment keys and the laboratory id are left out, so an Available container can still
        /// hold them.
        /// </summary>
        private static bool HasRunFields(ConfigNode node)
        {
            return node.GetNodes("KOFFEE_SOLAR_CAPTURE").Length > 0 ||
                node.GetNodes("KOFFEE_SURFACE_CAPTURE").Length > 0 ||
                node.HasValue("runId") || node.HasValue("runStartUT") ||
                    node.HasValue("accumulatedUT") ||
                node.HasValue("effectiveWorkUT") ||
                ResearchKeys.Any(node.HasValue) ||
                node.HasValue("lastCheckpointUT") ||
                node.HasValue("checkpointVerified") ||
                node.HasValue("checkpointBody") ||
                node.HasValue("checkpointSituation") ||
                ResultKeys.Any(node.HasValue) || ExtractionKeys.Any(node.HasValue) ||
                TemperatureKeys.Any(node.HasValue) ||
                PressureKeys.Any(node.HasValue);
        }

        /// <summary>
        /// Turns a missing key into an empty string, so later parses fail and string comparisons
        /// run without null checks.
        /// </summary>
        private static string Value(ConfigNode node, string key)
        {
            return node.GetValue(key) ?? "";
        }

        /// <summary>
        /// Parses with invariant culture and the Float style, then keeps only values
        /// ExperimentContainerState.Finite accepts; a missing key parses as "" and fails.
        /// </summary>
        private static bool TryFinite(ConfigNode node, string key, out double value)
        {
            return double.TryParse(Value(node, key), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out value) &&
                ExperimentContainerState.Finite(value);
        }

        /// <summary>
        /// Sets the message and returns Invalid, so each check in Read can end with a single return
        /// statement.
        /// </summary>
        private static ExperimentContainerReadResult Invalid(
            string message, out string error)
        {
            error = message;
            return ExperimentContainerReadResult.Invalid;
        }
    }
}
