/*
 * Takes a read-only snapshot of the design open in the editor: whether it has parts, how many
 * distinct crew are seated, and the Komfort status plus home-connection assumption that
 * KomfortRuntime derives from the live parts. With no ship or no parts, HasShip is false, the crew
 * count is null and the status is the default.
 */
namespace TalbeRel.Koffee;

using System.Linq;

/// <summary>Immutable read-only summary of the applicable editor design's crew and Komfort.</summary>
internal sealed class KoffeeEditorKomfort
{
    internal bool HasShip { get; }
    internal int? CrewCount { get; }
    internal KomfortStatus Komfort { get; }
    internal bool AssumesHomeConnection { get; }

    private KoffeeEditorKomfort(
        bool hasShip, int? crewCount, KomfortStatus komfort, bool assumesHome = false)
    {
        HasShip = hasShip;
        CrewCount = crewCount;
        Komfort = komfort;
        AssumesHomeConnection = assumesHome;
    }

    /// <summary>Captures current part spacing and unique assigned crew without changing editor state.</summary>
    internal static KoffeeEditorKomfort Capture()
    {
        var ship = HighLogic.LoadedSceneIsEditor ? EditorLogic.fetch?.ship : null;
        if (ship?.parts == null || ship.parts.Count == 0)
        {
            return new KoffeeEditorKomfort(
                false, null, default(KomfortStatus));
        }
        // Dead parts and duplicate references are removed before the parts are passed to
        // KomfortRuntime.
        var parts = ship.parts.Where(
            p => p != null && p.State != PartStates.DEAD).Distinct().ToArray();
        var manifest = ShipConstruction.ShipManifest;
        // Stays null when the manifest or roster is missing, so "unknown" is kept apart from a
        // real count of zero crew.
        int? count = null;
        if (manifest != null && HighLogic.CurrentGame?.CrewRoster != null)
        {
            var ids = new System.Collections.Generic.HashSet<uint>(parts.Select(p => p.craftID));
            // A name seated in two part manifests is counted once; for example, entries Jeb, Bill,
            // Jeb give a count of 2.
            count = manifest.PartManifests.Where(p => p != null && ids.Contains(p.PartID))
                .SelectMany(p => p.GetPartCrew()).Where(c => c != null)
                .Select(c => c.name).Distinct(System.StringComparer.Ordinal).Count();
        }
        return new KoffeeEditorKomfort(
            true, count, KomfortRuntime.ReadEditorStatus(parts, count),
            KomfortRuntime.EditorHomeAssumption(parts));
    }
}
