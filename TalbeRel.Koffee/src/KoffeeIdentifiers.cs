/*
 * Holds the resource name and the config node names and value keys used to read and write the
 * mod's saved state, so every reader and writer of a node uses the same spelling.
 */
namespace TalbeRel.Koffee
{
    internal static class KoffeeIdentifiers
    {
        /// <summary>
        /// Node names are uppercase and value keys are camelCase; keys keep their exact mixed
        /// capitals, such as experimentID, runStartUT and resultSubjectID.
        /// </summary>
        internal const string ResourceName = "Koffee";
        /// <summary>
        /// Settings node names, one each for general, science and engineering settings.
        /// </summary>
        internal const string SettingsNode = "KOFFEE_SETTINGS";
        internal const string ScienceSettingsNode = "KOFFEE_SCIENCE_SETTINGS";
        internal const string EngineeringSettingsNode = "KOFFEE_ENGINEERING_SETTINGS";
        internal const string EngineeringTargetNode = "KOFFEE_ENGINEERING_TARGET";
        internal const string StationExperimentNode = "KOFFEE_STATION_EXPERIMENT";
        /// <summary>
        /// ExperimentsNode and ExperimentNode are a plural and singular pair of node names.
        /// </summary>
        internal const string ExperimentsNode = "KOFFEE_EXPERIMENTS";
        internal const string ExperimentNode = "EXPERIMENT";
        internal const string SchemaVersionValue = "schemaVersion";
        internal const string ContainerIdValue = "containerId";
        internal const string ExperimentIdValue = "experimentID";
        /// <summary>
        /// The status key is written as "state", not "status", so a save must be searched for that
        /// word.
        /// </summary>
        internal const string ContainerStatusValue = "state";
        internal const string RevisionValue = "revision";
        internal const string RunIdValue = "runId";
        /// <summary>
        /// A kerbal assignment is stored under both its internal name and its display name, and a
        /// laboratory assignment under a persistent id plus a slot.
        /// </summary>
        internal const string AssignedKerbalNameValue = "assignedKerbalName";
        internal const string AssignedKerbalDisplayNameValue = "assignedKerbalDisplayName";
        internal const string AssignedLaboratoryPersistentIdValue = "assignedLaboratoryPersistentId";
        internal const string AssignedLaboratorySlotValue = "assignedLaboratorySlot";
        /// <summary>
        /// Keys ending in UT hold universal-time values.
        /// </summary>
        internal const string RunStartUtValue = "runStartUT";
        internal const string AccumulatedUtValue = "accumulatedUT";
        internal const string EffectiveWorkUtValue = "effectiveWorkUT";
        internal const string ResearchCategoryValue = "researchCategory";
        internal const string ResearchPointsRequiredValue = "researchPointsRequired";
        internal const string AccumulatedResearchPointsValue = "accumulatedResearchPoints";
        internal const string ResearchAffinityValue = "researchAffinity";
        internal const string CheckpointLevelValue = "checkpointLevel";
        internal const string ResearchPointsPerHourValue = "researchPointsPerHour";
        internal const string LastCheckpointUtValue = "lastCheckpointUT";
        internal const string CheckpointVerifiedValue = "checkpointVerified";
        internal const string CheckpointBodyValue = "checkpointBody";
        internal const string CheckpointSituationValue = "checkpointSituation";
        /// <summary>
        /// Result keys store the biome twice, as an identifier and as display text.
        /// </summary>
        internal const string ResultSubjectIdValue = "resultSubjectID";
        internal const string ResultBodyValue = "resultBody";
        internal const string ResultSituationValue = "resultSituation";
        internal const string ResultBiomeValue = "resultBiome";
        internal const string ResultBiomeDisplayValue = "resultBiomeDisplay";
        internal const string FinalizedUtValue = "finalizedUT";
        internal const string ExtractionReceiptIdValue = "extractionReceiptId";
        internal const string ExtractionKindValue = "extractionKind";
        internal const string ExtractionUtValue = "extractionUT";
        /// <summary>
        /// Saved kerbal records reuse the generic name and startUT keys rather than
        /// experiment-specific ones.
        /// </summary>
        internal const string SavedKerbalNode = "KERBAL";
        internal const string NameValue = "name";
        internal const string StartUtValue = "startUT";
        internal const string EvaOriginNode = "KOFFEE_EVA_ORIGIN";
        internal const string PartIdValue = "partId";
    }
}
