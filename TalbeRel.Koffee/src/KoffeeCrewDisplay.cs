/*
 * Static helpers that turn roster and Komfort status values into localized display text through
 * Localizer keys. Crew levels are formatted with the invariant culture, while percentages and
 * observed UT use the current culture. Status labels fall back to generic keys when a specific
 * entry is missing or a value is absent.
 */
namespace TalbeRel.Koffee;

using System.Globalization;
using KSP.Localization;

/// <summary>Localized presentation helpers for the shared Kerbal roster.</summary>
internal static class KoffeeCrewDisplay
{
    /// <summary>
    /// Tourists get a fixed label; other kerbals show their localized trait, or a label built from
    /// their KerbalType when the trait text is blank.
    /// </summary>
    internal static string Profession(ProtoCrewMember crew)
    {
        if (crew.type == ProtoCrewMember.KerbalType.Tourist)
        {
            return Localizer.Format("#Koffee_Crew_Tourist");
        }
        var localized = crew.GetLocalizedTrait();
        return string.IsNullOrWhiteSpace(localized)
            ? Localizer.Format("#Koffee_Crew_Type", crew.type.ToString())
            : localized;
    }

    internal static string Row(KoffeeCrewStatus crew)
    {
        return Localizer.Format(
            "#Koffee_Crew_Row",
            crew.Name,
            crew.Profession,
            crew.Level.ToString(CultureInfo.InvariantCulture));
    }

    internal static string ProfessionLevel(KoffeeCrewStatus crew)
    {
        return Localizer.Format(
            "#Koffee_Crew_ProfessionLevel",
            crew.Profession,
            crew.Level.ToString(CultureInfo.InvariantCulture));
    }

    internal static string Kaffeinated(KoffeeCrewStatus crew)
    {
        if (!crew.IsKaffeinated)
        {
            return Localizer.Format("#Koffee_UI_NotKaffeinated");
        }
        return Localizer.Format("#Koffee_UI_Kaffeinated") + " (" +
            KerbalWorkState.FormatDuration(crew.RemainingSeconds) + ")";
    }

    /// <summary>
    /// A result equal to the key is taken as a missing entry, so an unknown status such as "Foo"
    /// falls back to the generic label that shows "Foo" as is.
    /// </summary>
    internal static string State(string status)
    {
        var key = "#Koffee_Research_Roster_" + status;
        var text = Localizer.Format(key);
        return text != key
            ? text
            : Localizer.Format("#Koffee_Crew_OtherState", status);
    }

    internal static string SurvivalReserve(KomfortStatus status)
    {
        // Without a value the text comes from Komfort, which gives the disabled, not-applicable or
        // no-data label.
        if (status.Value == null) { return Komfort(status); }
        // The value is a fraction scaled to a 100-point reserve; for example, 0.734 becomes "73.4
        // / 100".
        var percent = (status.Value.Value * 100.0).ToString(
            "0.0", CultureInfo.CurrentCulture) +
            " / 100";
        if (status.Availability != KomfortAvailability.LastKnown) { return percent; }
        // A last-known value also shows the UT at which it was observed, or the shared Unknown
        // text when that UT is missing.
        return Localizer.Format(
            "#Koffee_Crew_LastKnown", percent,
            status.ObservedUT?.ToString("0.##", CultureInfo.CurrentCulture) ??
                KoffeeResearchDisplay.Unknown);
    }

    internal static string Komfort(KomfortStatus status)
    {
        // Disabled and NotApplicable take priority even when a value is present.
        if (status.Availability == KomfortAvailability.Disabled)
        {
            return Localizer.Format("#Koffee_Crew_Disabled");
        }
        if (status.Availability == KomfortAvailability.NotApplicable)
        {
            return Localizer.Format("#Koffee_Crew_NotApplicable");
        }
        if (status.Value == null) { return Localizer.Format("#Koffee_Crew_NoData"); }
        // "0.#" drops a trailing zero; for example, 0.5 gives "50 %" and 0.4567 gives "45.7 %".
        var percent = (status.Value.Value * 100.0).ToString(
            "0.#", CultureInfo.CurrentCulture) + " %";
        if (status.Availability != KomfortAvailability.LastKnown) { return percent; }
        return Localizer.Format(
            "#Koffee_Crew_LastKnown", percent,
            status.ObservedUT?.ToString("0.##", CultureInfo.CurrentCulture) ??
                KoffeeResearchDisplay.Unknown);
    }
}
