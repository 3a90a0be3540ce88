/*
 * Holds one experiment container's lifecycle as an immutable record and moves it from Available to
 * Running, Finalized and Spent, or from Finalized back to Available, by returning new instances.
 * Each accepted change comes back as a new object with Revision one higher. It is built either by
 * the private Copy, which keeps the status, run and result fields and swaps in named values, or by
 * a full constructor call that sets every field for the new stage. Most state-changing methods
 * throw when called in the wrong status, but Checkpoint, CheckpointResearch and RebaseCheckpoint
 * return the same instance instead. Nothing mutates an existing instance, so callers must keep the
 * returned one.
 */
namespace TalbeRel.Koffee
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using UnityEngine;

    internal sealed class ExperimentContainerState
    {
        /// <summary>
        /// Stamped into every instance that this class's own methods and Copy build; the
        /// constructor itself stores whatever schemaVersion it is handed.
        /// </summary>
        internal const int CurrentSchemaVersion = 5;

        internal int SchemaVersion { get; }
        internal Guid ContainerId { get; }
        internal string ExperimentId { get; }
        internal ExperimentContainerStatus Status { get; }
        /// <summary>
        /// Starts at 1 in CreateAvailable and rises by one per accepted change; methods that find
        /// nothing to change return this, so Revision stays put.
        /// </summary>
        internal long Revision { get; }
        internal Guid? RunId { get; }
        /// <summary>
        /// Empty string, never null, when no scientist is assigned; HasAssignment tests only this
        /// name.
        /// </summary>
        internal string AssignedKerbalName { get; }
        internal string AssignedKerbalDisplayName { get; }
        /// <summary>
        /// Zero means no laboratory; Assign rejects zero and ClearAssignment writes it back.
        /// </summary>
        internal uint AssignedLaboratoryPersistentId { get; }
        /// <summary>
        /// -1 means no slot. Assign and ClearAssignment reset it to -1, so only Start stores a real
        /// slot.
        /// </summary>
        internal int AssignedLaboratorySlot { get; }
        /// <summary>
        /// Set by Start; each run-start reading must carry exactly this UT.
        /// </summary>
        internal double? StartUT { get; }
        /// <summary>
        /// Seconds credited only over intervals that began at a verified checkpoint.
        /// </summary>
        internal double AccumulatedUT { get; }
        internal ScienceCategory? ResearchCategory { get; }
        internal double ResearchPointsRequired { get; }
        internal double AccumulatedResearchPoints { get; }
        internal int ResearchAffinity { get; }
        /// <summary>
        /// CheckpointResearch keeps this between 0 and 5.
        /// </summary>
        internal int CheckpointLevel { get; }
        /// <summary>
        /// Recomputed on every read from affinity and the current level, so a checkpoint that
        /// changes the level changes the rate that the next Checkpoint uses.
        /// </summary>
        internal double ResearchPointsPerHour => StationResearchMath.RatePerHour(ResearchAffinity, CheckpointLevel);
        /// <summary>
        /// Start sets this to startUT, so the first checkpoint measures from the run start.
        /// </summary>
        internal double? LastCheckpointUT { get; }
        /// <summary>
        /// Decides whether the interval after this checkpoint earns credit. Start sets it true;
        /// RebaseCheckpoint and the backwards-time branch set it false.
        /// </summary>
        internal bool CheckpointVerified { get; }
        /// <summary>
        /// BindSituation, BindSurface and the surface and solar readings must match this body and
        /// the situation below.
        /// </summary>
        internal string CheckpointBody { get; }
        internal string CheckpointSituation { get; }
        internal string ResultSubjectId { get; }
        internal string ResultBody { get; }
        internal string ResultSituation { get; }
        internal string ResultBiome { get; }
        internal string ResultBiomeDisplay { get; }
        internal double? FinalizedUT { get; }
        internal Guid? ExtractionReceiptId { get; }
        internal string ExtractionKind { get; }
        internal double? ExtractionUT { get; }
        /// <summary>
        /// A run holds at most one of these four readings, because each Record method throws if any
        /// of the four is already set.
        /// </summary>
        internal StationTemperatureReading TemperatureReading { get; }
        internal StationPressureReading PressureReading { get; }
        internal StationSurfaceCapture SurfaceCapture { get; }
        internal StationSolarCapture SolarCapture { get; }
        /// <summary>
        /// Kept in non-decreasing UT order by RecordTelescopeCapture, as a read-only copy of the
        /// array built in the constructor.
        /// </summary>
        internal IReadOnlyList<TelescopeCapture> TelescopeObservations { get; }
        /// <summary>
        /// The earliest observation, or null when the list is empty.
        /// </summary>
        internal TelescopeCapture TelescopeCapture =>
            TelescopeObservations.FirstOrDefault();
        /// <summary>
        /// The first capture is accepted only while Available; once one exists, later ones pass in
        /// any status. A capture is refused if it differs from an earlier one in having a Pair,
        /// repeats a paired Target, repeats an ObservationId, or repeats the UT, instrument and
        /// vessel together. It is also refused if any earlier capture has a later UT. Equal UTs
        /// pass the ordering test.
        /// </summary>
        internal ExperimentContainerState RecordTelescopeCapture(
            TelescopeCapture capture)
        {
            if ((TelescopeCapture == null && Status != ExperimentContainerStatus.Available) ||
                TelescopeObservations.Any(c =>
                (c.Pair != null) != (capture.Pair != null) ||
                (capture.Pair != null && c.Target == capture.Target) ||
                 c.ObservationId == capture.ObservationId ||
                 (c.UT == capture.UT && c.InstrumentId == capture.InstrumentId &&
                  c.VesselId == capture.VesselId)) ||
                TelescopeObservations.Any(c => c.UT > capture.UT))
            {
                throw new InvalidOperationException(
                    "Duplicate, reversed or unbound telescope acquisition.");
            }
            // Concat is lazy, but the constructor copies it into an array at once, so the new list
            // is fixed.
            return Copy(
                Revision + 1, telescopeObservations:
                TelescopeObservations.Concat(new[] { capture }));
        }
        /// <summary>
        /// Rebuilds the Available state with all run, result, binding, reading and telescope fields
        /// cleared. It keeps only the identity, the scientist's names and the laboratory, and the
        /// slot returns to -1. Unlike ResetResult, this drops every telescope observation.
        /// </summary>
        internal ExperimentContainerState DiscardTelescopeCapture()
        {
            if (Status != ExperimentContainerStatus.Available)
                throw new InvalidOperationException("Research has already started.");
            return new ExperimentContainerState(
                CurrentSchemaVersion, ContainerId, ExperimentId, Status,
                Revision + 1, null, AssignedKerbalName,
                AssignedKerbalDisplayName, AssignedLaboratoryPersistentId,
                -1, null, 0, null, false, null, null, null, null, null,
                null, null, null, null, null, null, null, 0, 0, 0, 0,
                null, null, false, null, null, null, null, null, null,
                null);
        }
        internal string SurfaceBody { get; }
        internal string SurfaceBiome { get; }
        internal bool SurfaceHasBiome { get; }
        /// <summary>
        /// Surface binding is detected by a non-empty body; the constructor turns null into "", so
        /// this never sees null.
        /// </summary>
        internal bool HasSurfaceBinding => !string.IsNullOrEmpty(SurfaceBody);
        internal string ContextBody { get; }
        internal string ContextSituation { get; }
        internal bool HasContextBinding => HasSurfaceBinding ||
            !string.IsNullOrEmpty(ContextBody);
        /// <summary>
        /// Surface binding wins: when SurfaceBody is set, the body comes from it and the situation
        /// is always SrfLanded. Otherwise the context pair is used, and it is empty when neither
        /// binding was made.
        /// </summary>
        internal string BoundBody => HasSurfaceBinding ? SurfaceBody : ContextBody;
        internal string BoundSituation => HasSurfaceBinding
            ? "SrfLanded" : ContextSituation;
        /// <summary>
        /// Only these four situations can be bound this way; the landed case goes through
        /// BindSurface instead.
        /// </summary>
        internal static bool CanBindSituation(string situation) =>
            situation == "InSpaceLow" || situation == "InSpaceHigh" ||
            situation == "FlyingLow" || situation == "FlyingHigh";
        /// <summary>
        /// One-shot: it fails once either binding exists. The arguments must equal the current
        /// checkpoint's body and situation exactly, so a checkpoint on body X in InSpaceLow allows
        /// BindSituation(X, "InSpaceLow") but refuses InSpaceHigh.
        /// </summary>
        internal ExperimentContainerState BindSituation(
            string body, string situation)
        {
            if (Status != ExperimentContainerStatus.Running ||
                HasContextBinding || !CanBindSituation(situation) ||
                string.IsNullOrWhiteSpace(body) || body != CheckpointBody ||
                situation != CheckpointSituation)
            {
                throw new System.InvalidOperationException(
                    "Invalid initial scientific context binding.");
            }
            return Copy(Revision + 1, contextBody: body,
                contextSituation: situation);
        }
        /// <summary>
        /// Needs the latest checkpoint to be SrfLanded on the same body. hasBiome must agree with
        /// whether biome has non-blank text: ("", false) and (a named biome, true) pass, while ("",
        /// true) throws.
        /// </summary>
        internal ExperimentContainerState BindSurface(
            string body, string biome, bool hasBiome)
        {
            if (Status != ExperimentContainerStatus.Running ||
                HasContextBinding || CheckpointSituation != "SrfLanded" ||
                string.IsNullOrWhiteSpace(body) || body != CheckpointBody ||
                hasBiome != !string.IsNullOrWhiteSpace(biome))
            {
                throw new System.InvalidOperationException(
                    "Invalid initial surface binding.");
            }
            return Copy(Revision + 1, surfaceBody: body,
                surfaceBiome: biome, surfaceHasBiome: hasBiome);
        }
        /// <summary>
        /// Temperature, pressure, surface and solar readings exclude one another. The reading's UT
        /// must equal StartUT exactly, with no tolerance, so it can only be recorded for the run's
        /// start moment.
        /// </summary>
        internal ExperimentContainerState RecordTemperature(
            StationTemperatureReading reading)
        {
            if (Status != ExperimentContainerStatus.Running ||
                TemperatureReading != null || PressureReading != null ||
                SurfaceCapture != null || SolarCapture != null ||
                reading.UT != StartUT)
                throw new InvalidOperationException(
                    "Temperature reading must be captured once at run start.");
            return Copy(Revision + 1, temperatureReading: reading);
        }
        internal ExperimentContainerState RecordPressure(
            StationPressureReading reading)
        {
            if (Status != ExperimentContainerStatus.Running ||
                PressureReading != null || TemperatureReading != null ||
                SurfaceCapture != null || SolarCapture != null ||
                reading.UT != StartUT)
                throw new InvalidOperationException(
                    "Pressure reading must be captured once at run start.");
            return Copy(Revision + 1, pressureReading: reading);
        }
        /// <summary>
        /// Beyond the shared rules, the capture body must match the checkpoint body and the
        /// checkpoint situation must be InSpaceLow.
        /// </summary>
        internal ExperimentContainerState RecordSurfaceCapture(
            StationSurfaceCapture capture)
        {
            if (Status != ExperimentContainerStatus.Running ||
                SurfaceCapture != null || TemperatureReading != null ||
                PressureReading != null || SolarCapture != null ||
                capture.UT != StartUT ||
                capture.Body != CheckpointBody ||
                CheckpointSituation != "InSpaceLow")
                throw new InvalidOperationException(
                    "Surface data must be captured once at a valid run start.");
            return Copy(Revision + 1, surfaceCapture: capture);
        }
        /// <summary>
        /// The strictest reading. It also needs no telescope observation, the same RunId, and body
        /// and situation equal to the checkpoint's. No binding may exist yet, so it must come
        /// before BindSituation or BindSurface.
        /// </summary>
        internal ExperimentContainerState RecordSolarCapture(
            StationSolarCapture capture)
        {
            if (Status != ExperimentContainerStatus.Running ||
                SolarCapture != null ||
                TemperatureReading != null || PressureReading != null ||
                SurfaceCapture != null || TelescopeCapture != null ||
                capture.RunId != RunId ||
                capture.UT != StartUT ||
                capture.Body != CheckpointBody ||
                capture.Situation != CheckpointSituation ||
                HasContextBinding)
                throw new InvalidOperationException(
                    "Solar data must be captured once at run start.");
            return Copy(Revision + 1, solarCapture: capture);
        }

        internal bool HasAssignment =>
            !string.IsNullOrEmpty(AssignedKerbalName);
        internal bool HasAssignedLaboratory => AssignedLaboratoryPersistentId != 0;
        /// <summary>
        /// A slot counts only together with a laboratory; -1 or a zero laboratory id means unbound.
        /// </summary>
        internal bool HasSlotBinding => HasAssignedLaboratory && AssignedLaboratorySlot >= 0;

        /// <summary>
        /// Every state is built here. Null strings become "", so comparisons work on empty text,
        /// while nullable numbers, Guids and reading objects stay null. The telescope sequence is
        /// copied with ToArray behind a ReadOnlyCollection, so later changes to the caller's
        /// sequence do not reach this state.
        /// </summary>
        internal ExperimentContainerState(
            int schemaVersion,
            Guid containerId,
            string experimentId,
            ExperimentContainerStatus status,
            long revision,
            Guid? runId = null,
            string assignedKerbalName = null,
            string assignedKerbalDisplayName = null,
            uint assignedLaboratoryPersistentId = 0,
            int assignedLaboratorySlot = -1,
            double? startUT = null,
            double accumulatedUT = 0,
            double? lastCheckpointUT = null,
            bool checkpointVerified = false,
            string checkpointBody = null,
            string checkpointSituation = null,
            string resultSubjectId = null,
            string resultBody = null,
            string resultSituation = null,
            string resultBiome = null,
            string resultBiomeDisplay = null,
            double? finalizedUT = null,
            Guid? extractionReceiptId = null,
            string extractionKind = null,
            double? extractionUT = null,
            ScienceCategory? researchCategory = null,
            double researchPointsRequired = 0,
            double accumulatedResearchPoints = 0,
            int researchAffinity = 0,
            int checkpointLevel = 0,
            string surfaceBody = null,
            string surfaceBiome = null,
            bool surfaceHasBiome = false,
            string contextBody = null,
            string contextSituation = null,
            StationTemperatureReading temperatureReading = null,
            StationPressureReading pressureReading = null,
            StationSurfaceCapture surfaceCapture = null,
            IEnumerable<TelescopeCapture> telescopeObservations = null,
            StationSolarCapture solarCapture = null)
        { TemperatureReading = temperatureReading;
          PressureReading = pressureReading; SurfaceCapture = surfaceCapture;
          SolarCapture = solarCapture;
          TelescopeObservations = new ReadOnlyCollection<TelescopeCapture>(
              (telescopeObservations ?? Array.Empty<TelescopeCapture>())
              .ToArray());
          ContextBody = contextBody ?? ""; ContextSituation = contextSituation ?? "";
          SurfaceBody = surfaceBody ?? ""; SurfaceBiome = surfaceBiome ?? "";
          SurfaceHasBiome = surfaceHasBiome;
            SchemaVersion = schemaVersion; ContainerId = containerId;
            ExperimentId = experimentId; Status = status; Revision = revision;
            RunId = runId; AssignedKerbalName = assignedKerbalName ?? "";
            AssignedKerbalDisplayName = assignedKerbalDisplayName ?? "";
            AssignedLaboratoryPersistentId = assignedLaboratoryPersistentId;
            AssignedLaboratorySlot = assignedLaboratorySlot;
            StartUT = startUT; AccumulatedUT = accumulatedUT;
            ResearchCategory = researchCategory;
            ResearchPointsRequired = researchPointsRequired;
            AccumulatedResearchPoints = accumulatedResearchPoints;
            ResearchAffinity = researchAffinity;
            CheckpointLevel = checkpointLevel;
            LastCheckpointUT = lastCheckpointUT;
            CheckpointVerified = checkpointVerified;
            CheckpointBody = checkpointBody ?? "";
            CheckpointSituation = checkpointSituation ?? "";
            ResultSubjectId = resultSubjectId ?? "";
            ResultBody = resultBody ?? ""; ResultSituation = resultSituation ?? "";
            ResultBiome = resultBiome ?? ""; ResultBiomeDisplay = resultBiomeDisplay ?? "";
            FinalizedUT = finalizedUT; ExtractionReceiptId = extractionReceiptId;
            ExtractionKind = extractionKind ?? ""; ExtractionUT = extractionUT;
        }

        /// <summary>
        /// Start of the lifecycle: Available, revision 1, and the constructor defaults of no
        /// scientist, laboratory 0, slot -1 and no observations.
        /// </summary>
        internal static ExperimentContainerState CreateAvailable(string experimentId, Guid containerId)
        {
            if (string.IsNullOrWhiteSpace(experimentId))
            {
                throw new ArgumentException("experimentId");
            }
            if (containerId == Guid.Empty)
            {
                throw new ArgumentException("containerId");
            }
            return new ExperimentContainerState(
                CurrentSchemaVersion, containerId, experimentId, ExperimentContainerStatus.Available, 1);
        }

        /// <summary>
        /// Allowed only while Available. Any real change also resets the slot to -1, so a slot
        /// never survives a change of scientist or laboratory.
        /// </summary>
        internal ExperimentContainerState Assign(string name, string displayName, uint laboratoryPersistentId)
        {
            if (Status != ExperimentContainerStatus.Available) throw new InvalidOperationException("The scientist cannot be changed after a run starts.");
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name");
            if (laboratoryPersistentId == 0) throw new ArgumentException("laboratoryPersistentId");
            // Reassigning the same scientist and lab returns this without a new revision. A null
            // display name is compared as empty, but Copy below stores the name in its place. So a
            // repeated call with a null display name still counts as a change.
            if (string.Equals(AssignedKerbalName, name, StringComparison.Ordinal) && string.Equals(AssignedKerbalDisplayName, displayName ?? "", StringComparison.Ordinal) && AssignedLaboratoryPersistentId == laboratoryPersistentId) return this;
            // The positional arguments fill the name and display name; a missing display name
            // falls back to the name itself.
            return Copy(Revision + 1, name, displayName ?? name, assignedLaboratoryPersistentId: laboratoryPersistentId, assignedLaboratorySlot: -1);
        }

        /// <summary>
        /// Copy treats only null as "keep", so empty strings, laboratory 0 and slot -1 are what
        /// clear the assignment. It returns this when no name is set, judging by the name alone.
        /// </summary>
        internal ExperimentContainerState ClearAssignment()
        {
            if (Status != ExperimentContainerStatus.Available) throw new InvalidOperationException("The scientist cannot be changed after a run starts.");
            if (!HasAssignment) return this;
            return Copy(Revision + 1, "", "", assignedLaboratoryPersistentId: 0, assignedLaboratorySlot: -1);
        }

        /// <summary>
        /// Needs Available with a scientist, a laboratory and a slot of 0 or more. The Running
        /// state starts with zero time and points and a verified checkpoint at startUT on the given
        /// body and situation, which are stored unchecked. It has no bindings or readings but keeps
        /// any telescope observations recorded while Available.
        /// </summary>
        internal ExperimentContainerState Start(
            Guid runId,
            double startUT,
            string body,
            string situation,
            int laboratorySlot,
            ScienceCategory category,
            double required,
            int affinity,
            int level)
        {
            if (Status != ExperimentContainerStatus.Available || !HasAssignment || !HasAssignedLaboratory || laboratorySlot < 0) throw new InvalidOperationException("The container is not ready to start.");
            if (runId == Guid.Empty) throw new ArgumentException("runId");
            if (!Finite(startUT) || startUT < 0) throw new ArgumentOutOfRangeException("startUT");
            if (!ScienceCategories.IsValid(category)) throw new ArgumentOutOfRangeException(nameof(category));
            StationResearchMath.RemainingSeconds(
                required, 0, StationResearchMath.RatePerHour(affinity, level));
            return new ExperimentContainerState(
                CurrentSchemaVersion, ContainerId, ExperimentId,
                ExperimentContainerStatus.Running, Revision + 1, runId,
                AssignedKerbalName, AssignedKerbalDisplayName,
                AssignedLaboratoryPersistentId, laboratorySlot, startUT, 0,
                startUT, true, body, situation, null, null, null, null, null,
                null, null, null, null, category, required, 0, affinity,
                level, null, null, false, null, null, null, null, null,
                TelescopeObservations);
        }

        /// <summary>
        /// Turns elapsed time into research credit and passes it to CheckpointResearch at the
        /// current level. Credited seconds are the smallest of the time since the last checkpoint,
        /// creditedUT and the seconds still needed at the current rate. Example: last checkpoint
        /// 1000, now 1600, creditedUT 900 and 400 seconds remaining give measured 600, paid 400 and
        /// paidSeconds 400.
        /// </summary>
        internal ExperimentContainerState Checkpoint(
            double now,
            double creditedUT,
            bool verified,
            string body,
            string situation)
        {
            // Bad input leaves the state unchanged instead of throwing.
            if (Status != ExperimentContainerStatus.Running || !Finite(now) || now < 0 || !Finite(creditedUT) || creditedUT < 0) return this;
            // A now earlier than the last checkpoint clamps to 0 here; CheckpointResearch then
            // takes its backwards branch.
            double measured = LastCheckpointUT.HasValue ? Math.Max(0, now - LastCheckpointUT.Value) : 0;
            var paid = Math.Min(
                creditedUT, StationResearchMath.RemainingSeconds(
                    ResearchPointsRequired,
                    AccumulatedResearchPoints,
                    ResearchPointsPerHour));
            var paidSeconds = Math.Min(measured, paid);
            // Only the increase that Credit gives over the current total is passed on, so
            // CheckpointResearch receives a delta, not a total.
            var accumulatedPayment = StationResearchMath.Credit(
                ResearchPointsRequired, AccumulatedResearchPoints,
                ResearchPointsPerHour, paidSeconds);
            return CheckpointResearch(
                now, accumulatedPayment - AccumulatedResearchPoints,
                paidSeconds,
                verified, body, situation, CheckpointLevel);
        }

        /// <summary>
        /// Applies a caller-supplied delta of points and seconds only if it is plausible for the
        /// time measured since the last checkpoint. Rejected or unchanged input returns this, and
        /// the level must be 0 to 5.
        /// </summary>
        internal ExperimentContainerState CheckpointResearch(
            double now,
            double points,
            double seconds,
            bool verified,
            string body,
            string situation,
            int level)
        {
            if (Status != ExperimentContainerStatus.Running || !Finite(now) || now < 0 ||
                !Finite(points) || points < 0 || !Finite(seconds) || seconds < 0 ||
                level < 0 || level > 5) return this;
            // Time went backwards: nothing is credited. The checkpoint moves back to now and is
            // marked unverified, so the next interval earns nothing either.
            if (LastCheckpointUT.HasValue && now < LastCheckpointUT.Value)
                return Copy(Revision + 1, checkpointUT: now, checkpointVerified: false,
                    checkpointBody: body ?? "", checkpointSituation: situation ?? "");
            double accumulated = AccumulatedUT, accumulatedPoints = AccumulatedResearchPoints;
            double measured = LastCheckpointUT.HasValue
                ? Math.Max(0, now - LastCheckpointUT.Value) : 0;
            // Refuses points without seconds, seconds longer than the measured gap, and points
            // faster than MaximumRatePerHour allows, each within 1e-8. Example: 1800 seconds caps
            // points at half of MaximumRatePerHour. With measured 0, only a near-zero delta
            // passes.
            if (seconds == 0 && points != 0 || seconds > measured + 1e-8 ||
                points > seconds * StationResearchMath.MaximumRatePerHour / 3600 + 1e-8) return this;
            // Credit is given only when the interval began at a verified checkpoint. Otherwise the
            // checkpoint still advances below, and that span is lost.
            if (CheckpointVerified && measured > 0)
            {
                accumulated += Math.Min(measured, seconds);
                accumulatedPoints = Math.Min(
                    ResearchPointsRequired, accumulatedPoints + points);
                // Snaps tiny float gaps to the requirement. With required 10 and a total of
                // 9.9999999995, the gap 5e-10 is below 1e-9, so the total becomes 10 and
                // WorkComplete holds.
                if (ResearchPointsRequired - accumulatedPoints < 0.000000001)
                    accumulatedPoints = ResearchPointsRequired;
            }
            // Nothing moved, so this is returned and Revision is not bumped.
            if (LastCheckpointUT == now && CheckpointVerified == verified &&
                accumulated == AccumulatedUT &&
                accumulatedPoints ==
                    AccumulatedResearchPoints && level == CheckpointLevel &&
                string.Equals(
                    CheckpointBody, body ?? "", StringComparison.Ordinal) &&
                string.Equals(
                    CheckpointSituation, situation ?? "",
                    StringComparison.Ordinal)) return this;
            return Copy(
                Revision + 1,
                accumulatedUT: accumulated,
                accumulatedResearchPoints: accumulatedPoints,
                checkpointLevel: level,
                checkpointUT: now,
                checkpointVerified: verified,
                checkpointBody: body ?? "",
                checkpointSituation: situation ?? "");
        }

        /// <summary>
        /// Moves the checkpoint to now and clears verification without crediting anything. Unlike
        /// CheckpointResearch, it takes any finite now, earlier or later, and always bumps
        /// Revision.
        /// </summary>
        internal ExperimentContainerState RebaseCheckpoint(double now, string body, string situation)
        {
            if (Status != ExperimentContainerStatus.Running || !Finite(now)) return this;
            return Copy(Revision + 1, checkpointUT: now, checkpointVerified: false,
                        checkpointBody: body ?? "", checkpointSituation: situation ?? "");
        }

        /// <summary>
        /// A zero, negative or non-finite requirement never counts as complete, so FinalizeRun
        /// needs a positive requirement that has been reached.
        /// </summary>
        internal bool WorkComplete() => Finite(ResearchPointsRequired) &&
            ResearchPointsRequired > 0 &&
            AccumulatedResearchPoints >= ResearchPointsRequired;

        /// <summary>
        /// Needs Running, a RunId and complete work. Subject, body and situation must be non-blank
        /// and finalizedUT finite and non-negative, while biome and its display text may be empty.
        /// The Finalized state keeps all run data, bindings, readings and observations, clears
        /// CheckpointVerified and leaves the extraction fields empty.
        /// </summary>
        internal ExperimentContainerState FinalizeRun(
            string subjectId,
            string body,
            string situation,
            string biome,
            string biomeDisplay,
            double finalizedUT)
        {
            if (Status != ExperimentContainerStatus.Running || RunId == null || !WorkComplete()) throw new InvalidOperationException("Only a running execution can be finalized.");
            if (string.IsNullOrWhiteSpace(subjectId) || string.IsNullOrWhiteSpace(body) ||
                string.IsNullOrWhiteSpace(situation) || !Finite(finalizedUT) || finalizedUT < 0)
                throw new ArgumentException("The certified science context is incomplete.");
            return new ExperimentContainerState(
                CurrentSchemaVersion, ContainerId, ExperimentId, ExperimentContainerStatus.Finalized,
                Revision + 1, RunId, AssignedKerbalName, AssignedKerbalDisplayName,
                AssignedLaboratoryPersistentId, AssignedLaboratorySlot, StartUT, AccumulatedUT,
                LastCheckpointUT, false, CheckpointBody, CheckpointSituation, subjectId, body,
                situation, biome, biomeDisplay, finalizedUT, null, null, null,
                ResearchCategory, ResearchPointsRequired, AccumulatedResearchPoints,
                ResearchAffinity, CheckpointLevel,
                SurfaceBody, SurfaceBiome, SurfaceHasBiome,
                ContextBody, ContextSituation, TemperatureReading,
                PressureReading, SurfaceCapture, TelescopeObservations,
                SolarCapture);
        }

        /// <summary>
        /// Moves Finalized to Spent and adds the receipt, kind and UT to otherwise unchanged data.
        /// A Spent state fails the status check, so a second extraction throws; no method here
        /// leaves Spent.
        /// </summary>
        internal ExperimentContainerState MarkSpent(Guid receiptId, string extractionKind, double extractionUT)
        {
            if (Status != ExperimentContainerStatus.Finalized) throw new InvalidOperationException("Only a finalized execution can be extracted.");
            if (receiptId == Guid.Empty || string.IsNullOrWhiteSpace(extractionKind) || !Finite(extractionUT) || extractionUT < 0) throw new ArgumentException("Invalid extraction receipt.");
            return new ExperimentContainerState(
                CurrentSchemaVersion, ContainerId, ExperimentId, ExperimentContainerStatus.Spent,
                Revision + 1, RunId, AssignedKerbalName, AssignedKerbalDisplayName,
                AssignedLaboratoryPersistentId, AssignedLaboratorySlot, StartUT, AccumulatedUT,
                LastCheckpointUT, false, CheckpointBody, CheckpointSituation, ResultSubjectId,
                ResultBody, ResultSituation, ResultBiome, ResultBiomeDisplay, FinalizedUT,
                receiptId, extractionKind, extractionUT, ResearchCategory, ResearchPointsRequired,
                AccumulatedResearchPoints, ResearchAffinity, CheckpointLevel,
                SurfaceBody, SurfaceBiome, SurfaceHasBiome,
                ContextBody, ContextSituation, TemperatureReading,
                PressureReading, SurfaceCapture, TelescopeObservations,
                SolarCapture);
        }

        /// <summary>
        /// Returns a Finalized result to Available and clears the run, results, scientist,
        /// laboratory (0), slot (-1), bindings and readings. Only the telescope observations are
        /// kept, so new captures are checked against them rather than against the first-capture
        /// status rule.
        /// </summary>
        internal ExperimentContainerState ResetResult()
        {
            if (Status != ExperimentContainerStatus.Finalized)
                throw new InvalidOperationException("Only a finalized result can be reset.");
            return new ExperimentContainerState(CurrentSchemaVersion, ContainerId, ExperimentId,
                ExperimentContainerStatus.Available, Revision + 1, null, null, null,
                0, -1, null, 0, null, false, null, null, null, null, null, null, null, null,
                null, null, null, null, 0, 0, 0, 0, null, null, false,
                null, null, null, null, null, TelescopeObservations, null);
        }

        /// <summary>
        /// Copies within the same status. Every argument left null keeps the current value, so Copy
        /// can set fields but never clear them to null. Status, RunId, StartUT, result and
        /// extraction fields, category, requirement and affinity always carry over. The copy is
        /// stamped with CurrentSchemaVersion whatever this instance's SchemaVersion is.
        /// </summary>
        private ExperimentContainerState Copy(
            long revision,
            string assignedName = null,
            string assignedDisplayName = null,
            double? accumulatedUT = null,
            uint? assignedLaboratoryPersistentId = null,
            int? assignedLaboratorySlot = null,
            double? accumulatedResearchPoints = null,
            int? checkpointLevel = null,
            double? checkpointUT = null,
            bool? checkpointVerified = null,
            string checkpointBody = null,
            string checkpointSituation = null,
            string surfaceBody = null,
            string surfaceBiome = null,
            bool? surfaceHasBiome = null,
            string contextBody = null,
            string contextSituation = null,
            StationTemperatureReading temperatureReading = null,
            StationPressureReading pressureReading = null,
            StationSurfaceCapture surfaceCapture = null,
            IEnumerable<TelescopeCapture> telescopeObservations = null,
            StationSolarCapture solarCapture = null)
        {
            return new ExperimentContainerState(CurrentSchemaVersion, ContainerId, ExperimentId, Status, revision, RunId,
                assignedName ?? AssignedKerbalName,
                assignedDisplayName ?? AssignedKerbalDisplayName,
                assignedLaboratoryPersistentId ?? AssignedLaboratoryPersistentId,
                assignedLaboratorySlot ?? AssignedLaboratorySlot,
                StartUT, accumulatedUT ?? AccumulatedUT, checkpointUT ?? LastCheckpointUT,
                checkpointVerified ?? CheckpointVerified,
                checkpointBody ?? CheckpointBody, checkpointSituation ?? CheckpointSituation,
                ResultSubjectId, ResultBody, ResultSituation, ResultBiome, ResultBiomeDisplay,
                FinalizedUT, ExtractionReceiptId, ExtractionKind, ExtractionUT,
                ResearchCategory, ResearchPointsRequired,
                accumulatedResearchPoints ?? AccumulatedResearchPoints,
                ResearchAffinity, checkpointLevel ?? CheckpointLevel,
                surfaceBody ?? SurfaceBody, surfaceBiome ?? SurfaceBiome,
                surfaceHasBiome ?? SurfaceHasBiome,
                contextBody ?? ContextBody, contextSituation ?? ContextSituation,
                temperatureReading ?? TemperatureReading,
                pressureReading ?? PressureReading,
                surfaceCapture ?? SurfaceCapture,
                telescopeObservations ?? TelescopeObservations,
                solarCapture ?? SolarCapture);
        }

        /// <summary>
        /// Excludes NaN and both infinities; the time and point checks above depend on it.
        /// </summary>
        internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

}
