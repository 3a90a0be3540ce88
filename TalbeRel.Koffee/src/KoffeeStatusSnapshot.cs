/*
 * Holds value copies of crew and vessel state for the status window. KoffeeCrewStatus is built
 * either from a name, profession and remaining time, with the other fields left at defaults, or
 * from a ProtoCrewMember. KoffeeStatusSnapshot stores what it is given, substitutes empty arrays
 * for most null lists, and records HighLogic.CurrentGame when it is constructed. The fields are
 * read-only, but the objects they reference, such as Scientist and Supply, are held by reference
 * and not copied.
 */
using System;
using System.Collections.Generic;

namespace TalbeRel.Koffee
{
    /// <summary>Immutable crew row copied out of the roster state.</summary>
    internal readonly struct KoffeeCrewStatus
    {
        internal readonly string Name, Profession;
        internal readonly double RemainingSeconds;
        internal readonly int Level;
        internal readonly string RosterState;
        internal readonly KoffeeScientistStatus Scientist;
        internal readonly bool IsEngineer;
        internal readonly double? HealthFraction;
        /// <summary>
        /// Only a strictly positive remaining time counts, so zero or negative means not
        /// Kaffeinated and no status icon is drawn.
        /// </summary>
        internal bool IsKaffeinated => RemainingSeconds > 0;
        internal KoffeeCrewStatus(string name, string profession, double remainingSeconds)
        { Name = name; Profession = profession; RemainingSeconds = remainingSeconds;
          // The short constructor gives level 0, an empty roster state, no scientist, not an
          // engineer, and no health value, so the health bar is skipped for such rows.
          Level = 0; RosterState = ""; Scientist = null; IsEngineer = false;
          HealthFraction = default; }
        internal KoffeeCrewStatus(ProtoCrewMember crew, string vesselName, double remainingSeconds = 0, double? healthFraction = default)
        { HealthFraction = healthFraction;
          // A null name becomes "", so name-keyed selection and display still work.
          Name = crew.name ?? "";
          Profession = KoffeeCrewDisplay.Profession(crew);
          RemainingSeconds = remainingSeconds;
          Level = crew.experienceLevel;
          RosterState = crew.rosterStatus.ToString();
          // Both the exact trait string and the Crew type must match, so a kerbal of another type
          // with the same trait is not treated as an engineer.
          IsEngineer = crew.trait == "Engineer" && crew.type == ProtoCrewMember.KerbalType.Crew;
          // Scientist details are built only for Crew-type scientists; for everyone else Scientist
          // stays null and the roster skips the research lines.
          Scientist = crew.trait == "Scientist" && crew.type == ProtoCrewMember.KerbalType.Crew
              ? new KoffeeScientistStatus(crew, vesselName) : null; }
    }

    /// <summary>
    /// Immutable status copied from the game state for display in the status window.
    /// </summary>
    internal sealed class KoffeeStatusSnapshot
    {
        internal Game Game { get; }
        internal bool HasActiveVessel { get; }
        internal Guid VesselId { get; }
        internal string VesselName { get; }
        internal string Body { get; }
        internal string Situation { get; }
        internal IReadOnlyList<KoffeeCrewStatus> Crew { get; }
        internal double AvailableCups { get; }
        internal IReadOnlyList<KoffeeLabStationStatus> Laboratories { get; }
        internal IReadOnlyList<StationExperimentRuntimeSnapshot> Experiments { get; }
        internal IReadOnlyList<KoffeeScientistStatus> Scientists { get; }
        internal StationSupplyEstimate Supply { get; }
        internal string EngineerName { get; }
        internal double EngineerCoverage { get; }
        internal double ActivationCost { get; }
        internal KomfortStatus Komfort { get; }
        internal double? AirFraction { get; }
        internal bool AirLastKnown { get; }
        internal KoffeeEditorKomfort EditorKomfort { get; }
        internal IReadOnlyList<KoffeeEditorCrew> EditorCrew { get; }

        internal KoffeeStatusSnapshot(bool hasActiveVessel,
            IReadOnlyList<KoffeeCrewStatus> crew,
            double availableCups,
            IReadOnlyList<KoffeeLabStationStatus> laboratories = null,
            IReadOnlyList<StationExperimentRuntimeSnapshot> experiments = null,
            IReadOnlyList<KoffeeScientistStatus> scientists = null,
            StationSupplyEstimate supply = null,
            string engineerName = "",
            double engineerCoverage = 0,
            double activationCost = 1,
            Guid vesselId = default,
            string vesselName = "",
            string body = "",
            string situation = "",
            KomfortStatus komfort = default,
            KoffeeEditorKomfort editorKomfort = null,
            IReadOnlyList<KoffeeEditorCrew> editorCrew = null,
            double? airFraction = default,
            bool airLastKnown = false)
        {
            // The game is read from HighLogic at construction instead of being passed in, so each
            // snapshot remembers the game that was current when it was taken.
            Game = HighLogic.CurrentGame;
            HasActiveVessel = hasActiveVessel;
            VesselId = vesselId;
            VesselName = vesselName;
            Body = body;
            Situation = situation;
            // Crew is stored as given; unlike the other lists, a null here is not replaced with an
            // empty array.
            Crew = crew;
            AvailableCups = availableCups;
            Laboratories = laboratories ?? Array.Empty<KoffeeLabStationStatus>();
            Experiments = experiments ?? Array.Empty<StationExperimentRuntimeSnapshot>();
            Scientists = scientists ?? Array.Empty<KoffeeScientistStatus>();
            // Supply and EditorKomfort are stored as given and may remain null.
            Supply = supply;
            EngineerName = engineerName;
            EngineerCoverage = engineerCoverage;
            // When no activation cost is given, it defaults to 1.
            ActivationCost = activationCost;
            Komfort = komfort;
            AirFraction = airFraction;
            AirLastKnown = airLastKnown;
            EditorKomfort = editorKomfort;
            EditorCrew = editorCrew ?? Array.Empty<KoffeeEditorCrew>();
        }
    }
}
