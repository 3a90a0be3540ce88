/*
 * Declares closed value sets for flight tabs, experiment and roster grouping, and game mode;
 * Unknown and Other cover values outside the named cases.
 */
namespace TalbeRel.Koffee
{
    // Presentation vocabulary for the windowed Flight GUI.
    internal enum KoffeeFlightTab { Summary, Experiments, Crew }
    internal enum KoffeeFlightExperimentGroup { Running, Stopped, Completed, Ready, Unknown }
    internal enum KoffeeRosterGroupKind { Available, Vessel, Unknown, Other }
    internal enum KoffeeGameMode { Other, Sandbox, Career, Science }
}
