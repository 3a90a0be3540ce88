/*
 * Produces a body's display name: it uses the fallback for a null body, resolves a leading # as a
 * localization key, and strips the gender tag.
 */
using System;
using UnityEngine;

namespace TalbeRel.Koffee
{
    internal static class TelescopeBodyNames
    {
        internal static string Display(CelestialBody body, string fallback = "")
        {
            var raw = body?.bodyDisplayName ?? fallback;
            return (raw.StartsWith("#", StringComparison.Ordinal)
                ? KSP.Localization.Localizer.Format(raw) : raw).LocalizeRemoveGender();
        }
    }
}
