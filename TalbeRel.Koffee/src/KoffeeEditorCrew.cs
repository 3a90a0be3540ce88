/*
 * Builds read-only editor rows for Engineer and Scientist crew: kerbals seated in the live parts
 * of the current design, plus available kerbals who are not seated. It returns an empty list
 * outside the editor or when there is no roster. The part craft IDs select manifest entries, those
 * entries give the seated names, and the roster is then filtered, deduplicated by name and sorted
 * in ordinal order.
 */
namespace TalbeRel.Koffee;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Editor-only folded, read-only current-design Engineer and Scientist roster row.</summary>
internal sealed class KoffeeEditorCrew
{
    internal readonly KoffeeCrewStatus Crew;
    internal readonly bool Assigned;

    private KoffeeEditorCrew(ProtoCrewMember crew, bool assigned)
    {
        Crew = new KoffeeCrewStatus(crew, "", 0.0, null);
        Assigned = assigned;
    }

    /// <summary>Captures unique assigned and applicable unassigned active crew once for transient previews.</summary>
    internal static IReadOnlyList<KoffeeEditorCrew> Capture()
    {
        var roster = HighLogic.CurrentGame?.CrewRoster;
        if (!HighLogic.LoadedSceneIsEditor || roster == null)
        {
            return Array.Empty<KoffeeEditorCrew>();
        }
        // Craft IDs of the non-dead parts; with no ship or no parts the set is empty, so nobody
        // counts as seated.
        var ids = new HashSet<uint>(
            EditorLogic.fetch?.ship?.parts?
                .Where(p => p != null && p.State != PartStates.DEAD)
                .Select(p => p.craftID) ?? Enumerable.Empty<uint>());
        // Names of crew in manifest entries whose PartID matches one of those parts; entries for
        // parts outside the set are ignored.
        var seated = new HashSet<string>(
            ShipConstruction.ShipManifest?.PartManifests
                .Where(p => p != null && ids.Contains(p.PartID))
                .SelectMany(p => p.GetPartCrew())
                .Where(c => c != null)
                .Select(c => c.name) ?? Enumerable.Empty<string>(),
            StringComparer.Ordinal);
        // Available kerbals are always listed, but Assigned ones only when seated in this design,
        // so crew assigned elsewhere are left out; traits must match "Engineer" or "Scientist"
        // exactly.
        return roster.Kerbals().Where(
            c => c != null && !string.IsNullOrEmpty(c.name) &&
                c.type == ProtoCrewMember.KerbalType.Crew &&
                (c.rosterStatus == ProtoCrewMember.RosterStatus.Available ||
                 c.rosterStatus == ProtoCrewMember.RosterStatus.Assigned) &&
                (c.trait == "Engineer" ||
                 c.trait == "Scientist") &&
                (seated.Contains(c.name) ||
                 c.rosterStatus == ProtoCrewMember.RosterStatus.Available))
            .GroupBy(c => c.name, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new KoffeeEditorCrew(
                g.First(), seated.Contains(g.Key))).ToArray();
    }
}
