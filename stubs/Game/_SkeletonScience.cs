// Placeholder declarations, replaced by the real stand-ins for the game's science.
namespace Experience { public class ExperienceEffect {} }
namespace KSP.UI.Screens { public class MissionRecoveryDialog {} }
namespace KSP.UI.Screens.Flight.Dialogs { public class ExperimentsResultDialog {} }
namespace KSP.UI.Screens.SpaceCenter.MissionSummaryDialog { public class CrewWidget {} public class ScienceSubjectWidget {} }
public class ExperimentResultDialogPage {}
public class ScienceData {} public class ScienceSubject {} public class RDTech { public enum OperationResult {} public enum State { Unavailable, Available } }
public class ResearchAndDevelopment { public static bool Tracking => false; public static RDTech.State GetTechnologyState(string id) => RDTech.State.Available; }
public interface IScienceDataContainer {} public class ModuleScienceExperiment : PartModule {} public class ModuleScienceContainer : PartModule {} public class ModuleScienceLab : PartModule {}
public class ModuleDataTransmitter : PartModule {} public class ScienceLabSearch {}
