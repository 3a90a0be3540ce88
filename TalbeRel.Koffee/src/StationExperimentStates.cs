/*
 * Enumerates station experiment states: container read results and status, body and execution
 * modes, the reasons a run can be paused, and the kinds of reading a result records.
 */
namespace TalbeRel.Koffee
{
    internal enum ExperimentContainerReadResult { Missing, Valid, Invalid }
    internal enum ExperimentContainerStatus { Available, Running, Finalized, Spent }
    internal enum StationExperimentBodyMode { Listed, Any }
    internal enum StationExperimentExecutionModel { SinglePhase }

    /// <summary>
    /// None is the only member that names no reason; the others cover crew, laboratory,
    /// environment, context, completion, equipment, Koffee and electricity causes.
    /// </summary>
    internal enum StationExperimentPauseReason
    {
        None,
        NoManager,
        ManagerOff,
        NoEngineerAssigned,
        EngineerAbsentOrInvalid,
        EngineerNeedsKoffee,
        NotStarted,
        ManuallyPaused,
        NoScientistAssigned,
        ScientistAbsent,
        ScientistInvalid,
        AssignedLaboratoryUnresolved,
        AssignedLaboratoryAbsent,
        AssignedLaboratorySeparated,
        AssignedLaboratoryIncompatible,
        ScientistNotInAssignedLab,
        ScientistNeedsKoffee,
        NoCompatibleLaboratory,
        NoLaboratorySlot,
        WrongBody,
        WrongSituation,
        WrongAtmosphere,
        EnvironmentConfigurationInvalid,
        ExecutionContextChanged,
        SurfaceContextChanged,
        SurfaceContextUnverified,
        WorkComplete,
        ResultAvailable,
        ResultDelivered,
        IncompatibleState,
        ResearchContextUnverified,
        TeamNeedsKoffee,
        MissingEquipment,
        RequiredEquipmentUnresolved,
        NoSolidSurface,
        InitialCaptureUnavailable,
        NoElectricity
    }

    /// <summary>
    /// None means the result records no reading; each other member names the measurement a result
    /// carries.
    /// </summary>
    internal enum StationResultReading
    {
        None,
        RequiredPartTemperature,
        RequiredPartPressure,
        SurfaceBiomeObservation,
        SurfaceTerrainAltitude,
        TelescopeImage,
        TelescopePairImage,
        SolarIrradiance,
        SolarRadiationPressure,
        OrbitalBiomeObservation,
        GlobalEngineeringPopulation
    }
}
