/*
 * Builds a read-only roster of crew and tourists grouped by where they sit, for display at the
 * space center, along with research text helpers, difficulty-dialog hooks and global settings
 * loading. Capture scans every vessel's parts for seated kerbals, merges in the game's crew
 * roster, and sorts each kerbal into an Available group, per-vessel groups, an Unknown group or an
 * Other group. KoffeeRosterNavigation keeps the set of expanded group keys in step with each new
 * snapshot. KoffeeParameterDialog lets the difficulty dialog edit a copy of a running game's
 * parameters and applies accepted changes to every vessel.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using KSP.Localization;
using UnityEngine;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// All values are read once in the constructor, so a group reflects the moment it was built.
    /// </summary>
    internal sealed class KoffeeRosterGroup
    {
        internal KoffeeRosterGroupKind Kind { get; }
        internal Guid VesselId { get; }
        internal string Name { get; }
        internal bool IsEva { get; }
        internal System.Collections.Generic.IReadOnlyList<KoffeeCrewStatus> Crew { get; }
        internal KomfortStatus Komfort { get; }
        internal double? AirFraction { get; }
        internal bool AirLastKnown { get; }
        internal string DeadlyWarning { get; }
        /// <summary>
        /// Vessel groups are keyed by vessel ID, so two vessels with the same name stay apart, for
        /// example "vessel:" followed by the Guid. Every other kind uses its kind name, which gives
        /// one key per kind.
        /// </summary>
        internal string Key => Kind == KoffeeRosterGroupKind.Vessel ? "vessel:" + VesselId.ToString() : Kind.ToString();

        internal KoffeeRosterGroup(KoffeeRosterGroupKind kind,
            System.Collections.Generic.IEnumerable<ProtoCrewMember> crew,
            Guid vesselId = default, string name = "", bool eva = false,
            KomfortStatus komfort = default, double? airFraction = null, bool airLastKnown = false)
        {
            Kind = kind;
            VesselId = vesselId;
            Name = name;
            IsEva = eva;
            Komfort = komfort;
            AirFraction = airFraction;
            AirLastKnown = airLastKnown;
            // EVA groups get an empty warning. Every other group asks DeadlyScenario, including
            // Available, Unknown and Other, which pass the default empty Guid.
            DeadlyWarning = eva ? "" : DeadlyScenario.Warning(vesselId);
            // Members are sorted by ordinal name. Remaining time is counted only when a start time
            // is recorded and is not in the future: max(0, start + KaffeinatedDuration − now). For
            // example, start 1000, duration 10800 and now 5000 give 6800. A future start gives 0.
            Crew = crew.OrderBy(c => c.name, StringComparer.Ordinal).Select(c =>
            {
                bool running = KerbalKoffeeScenario.Store.TryGetStart(c.name, out double start)
                    && start <= Planetarium.GetUniversalTime();
                return new KoffeeCrewStatus(c, name, running
                    ? Math.Max(0d, start + KerbalWorkState.KaffeinatedDuration
                        - Planetarium.GetUniversalTime()) : 0d,
                    DeadlyScenario.HealthFraction(c.name));
            }).ToArray();
        }
    }

    internal sealed class KoffeeRosterSnapshot
    {
        /// <summary>
        /// Empty has a null Game, so reconciling with it after a real game clears all open groups.
        /// </summary>
        internal static readonly KoffeeRosterSnapshot Empty = new KoffeeRosterSnapshot(null, Array.Empty<KoffeeRosterGroup>());
        internal Game Game { get; }
        internal System.Collections.Generic.IReadOnlyList<KoffeeRosterGroup> Groups { get; }
        private KoffeeRosterSnapshot(Game game, System.Collections.Generic.IReadOnlyList<KoffeeRosterGroup> groups)
        {
            Game = game;
            Groups = groups;
        }

        /// <summary>
        /// Outside the space center, or with no current game, the result is Empty.
        /// </summary>
        internal static KoffeeRosterSnapshot Capture()
        {
            Game game = HighLogic.CurrentGame;
            if (game == null || HighLogic.LoadedScene != GameScenes.SPACECENTER)
                return Empty;
            var vessels = (game.flightState?.protoVessels ?? new System.Collections.Generic.List<ProtoVessel>())
                .Where(p => p != null).ToArray();
            // Each vessel ID maps to every non-null vessel carrying it. A vessel group is formed
            // later only when exactly one vessel has that ID.
            var ships = vessels.GroupBy(p => p.vesselID)
                .ToDictionary(g => g.Key, g => g.ToArray());
            var crew = new System.Collections.Generic.Dictionary<string, ProtoCrewMember>(StringComparer.Ordinal);
            var occupancy = new System.Collections.Generic.Dictionary<string,
                System.Collections.Generic.HashSet<Guid>>(StringComparer.Ordinal);
            foreach (var vessel in vessels)
                foreach (var part in vessel.protoPartSnapshots ?? System.Linq.Enumerable.Empty<ProtoPartSnapshot>())
                    foreach (var member in part?.protoModuleCrew ?? new System.Collections.Generic.List<ProtoCrewMember>())
                    {
                        if (member == null || string.IsNullOrEmpty(member.name))
                            continue;
                        // The first member object found for a name is kept. Every vessel ID that
                        // name is seated in is recorded, so a kerbal found in two vessels ends up
                        // with two seats.
                        if (!crew.ContainsKey(member.name))
                            crew.Add(member.name, member);
                        if (!occupancy.TryGetValue(member.name, out System.Collections.Generic.HashSet<Guid> seats))
                            occupancy.Add(member.name, seats = new System.Collections.Generic.HashSet<Guid>());
                        seats.Add(vessel.vesselID);
                    }
            // Roster entries overwrite part copies by name, so type and status come from the
            // roster when a kerbal appears in both. Kerbals found only in parts keep their part
            // copy.
            foreach (var member in game.CrewRoster?.Kerbals() ?? System.Linq.Enumerable.Empty<ProtoCrewMember>())
                if (member != null && !string.IsNullOrEmpty(member.name))
                    crew[member.name] = member;
            var available = new System.Collections.Generic.List<ProtoCrewMember>();
            var unknown = new System.Collections.Generic.List<ProtoCrewMember>();
            var other = new System.Collections.Generic.List<ProtoCrewMember>();
            var grouped = new System.Collections.Generic.Dictionary<Guid,
                System.Collections.Generic.List<ProtoCrewMember>>();
            foreach (var member in crew.Values)
            {
                // Only Crew and Tourist types are listed. Dead kerbals are left out entirely.
                if (member.type != ProtoCrewMember.KerbalType.Crew
                    && member.type != ProtoCrewMember.KerbalType.Tourist)
                    continue;
                if (member.rosterStatus == ProtoCrewMember.RosterStatus.Dead)
                    continue;
                occupancy.TryGetValue(member.name, out System.Collections.Generic.HashSet<Guid> seats);
                // A kerbal is Available only when the roster says so and no seat was found in any
                // vessel.
                if (member.rosterStatus == ProtoCrewMember.RosterStatus.Available
                    && (seats == null || seats.Count <= 0))
                {
                    available.Add(member);
                    continue;
                }
                if (member.rosterStatus == ProtoCrewMember.RosterStatus.Assigned
                    || (seats != null && seats.Count > 0))
                {
                    // The kerbal joins a vessel group only when its status is Assigned, it sits in
                    // exactly one non-empty vessel ID, and that ID belongs to one vessel only. An
                    // Available kerbal found in a seat, an Assigned one with no seat, or one
                    // seated in two vessels goes to Unknown.
                    if (member.rosterStatus != ProtoCrewMember.RosterStatus.Assigned
                        || seats == null || seats.Count != 1
                        || seats.First() == Guid.Empty
                        || ships[seats.First()].Length != 1)
                    {
                        unknown.Add(member);
                        continue;
                    }
                    var id = seats.First();
                    if (!grouped.TryGetValue(id, out System.Collections.Generic.List<ProtoCrewMember> roster))
                        grouped.Add(id, roster = new System.Collections.Generic.List<ProtoCrewMember>());
                    roster.Add(member);
                    continue;
                }
                // Other collects kerbals that are neither Available nor Assigned and have no seat,
                // for example those with Missing status.
                other.Add(member);
            }
            var groups = new System.Collections.Generic.List<KoffeeRosterGroup>();
            // The Available group is always present even when empty. Unknown and Other are added
            // only when they have members.
            groups.Add(new KoffeeRosterGroup(KoffeeRosterGroupKind.Available, available));
            // Vessel groups are ordered by ordinal vessel name, with ties broken by vessel ID, so
            // their order is stable across captures.
            foreach (var entry in grouped.OrderBy(g => ships[g.Key][0].vesselName, StringComparer.Ordinal).ThenBy(g => g.Key))
            {
                ProtoVessel source = ships[entry.Key][0];
                Vessel loaded = source.vesselRef;
                // Komfort is read from the loaded Vessel only when its ID and its proto vessel
                // both point back to this exact source. Otherwise null is passed in.
                KomfortStatus komfort = KomfortRuntime.ReadStatus(loaded != null
                    && loaded.id == source.vesselID && loaded.protoVessel == source ? loaded : null);
                double? air = DeadlyScenario.AirFraction(source.vesselID, out bool lastKnown);
                groups.Add(new KoffeeRosterGroup(KoffeeRosterGroupKind.Vessel, entry.Value, source.vesselID,
                    source.vesselName ?? "", source.vesselType == VesselType.EVA, komfort, air, lastKnown));
            }
            if (unknown.Count > 0) groups.Add(new KoffeeRosterGroup(KoffeeRosterGroupKind.Unknown, unknown));
            if (other.Count > 0) groups.Add(new KoffeeRosterGroup(KoffeeRosterGroupKind.Other, other));
            return new KoffeeRosterSnapshot(game, groups.ToArray());
        }
    }

    /// <summary>
    /// Remembers which group keys are expanded for the game last reconciled.
    /// </summary>
    internal sealed class KoffeeRosterNavigation
    {
        private readonly System.Collections.Generic.HashSet<string> open =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        private Game game;
        internal bool IsOpen(string key) => open.Contains(key);
        internal void Toggle(string key) { if (!open.Remove(key)) open.Add(key); }

        /// <summary>
        /// A new game clears every open key. Keys not present in the snapshot are then dropped. The
        /// result is true only when the game changed. For example, with open keys {Available,
        /// vessel:x} and a snapshot that no longer has vessel x, the set becomes {Available} and
        /// the result is false.
        /// </summary>
        internal bool Reconcile(KoffeeRosterSnapshot snapshot)
        {
            bool changed = game != snapshot.Game;
            if (changed)
            {
                game = snapshot.Game;
                open.Clear();
            }
            open.IntersectWith(snapshot.Groups.Select(g => g.Key));
            return changed;
        }
    }

    internal static class KoffeeResearchDisplay
    {
        /// <summary>
        /// Required work is the base points times the current duration multiplier, or times 1 when
        /// no rates are set. Remaining seconds are divided by 21600, the length of a Kerbin day.
        /// For example, 10 base points with multiplier 1.5 display as "15 RP (…)".
        /// </summary>
        internal static string EditorRequiredWork(double basePoints)
        {
            double required = basePoints * (KoffeeResearchRates.Current?.DurationMultiplier ?? 1d);
            double days = StationResearchMath.RemainingSeconds(required, 0d,
                KoffeeResearchRates.RatePerHour(8, 0)) / 21600d;
            return required.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " RP ("
                + Localizer.Format("#Koffee_Selector_KerbinDays",
                    days.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture)) + ")";
        }
        /// <summary>
        /// The localization key is built from the enum value's name.
        /// </summary>
        internal static string Laboratory(StationLabCapability capability) =>
            Localizer.Format("#Koffee_Lab_Capability_" + capability);
        internal static string Category(ScienceCategory category) =>
            Localizer.Format("#Koffee_Research_Category_" + category);
        internal static string Specialties(ScientistSpecialtyProfile profile) => profile != null
            ? Localizer.Format("#Koffee_Research_Specialties",
                Category(profile.PrimaryCategory), Category(profile.SecondaryCategory))
            : Localizer.Format("#Koffee_Research_ProfileUnavailable");
        internal static string Unknown => Localizer.Format("#Koffee_Research_Unavailable");
        /// <summary>
        /// An Assigned scientist with a vessel name gets text naming that vessel. Any other case
        /// uses a key built from the status string.
        /// </summary>
        internal static string RosterStatus(KoffeeScientistStatus scientist) =>
            scientist.Status == "Assigned" && !String.IsNullOrWhiteSpace(scientist.AssignedVesselName)
            ? Localizer.Format("#Koffee_Research_RosterAssignedVessel", scientist.AssignedVesselName)
            : Localizer.Format("#Koffee_Research_Roster_" + scientist.Status);
    }

    internal static class KoffeeServices
    {
        /// <summary>
        /// Each read captures a new progression context.
        /// </summary>
        internal static IGameProgressionContext Progression => KspGameProgressionContext.Capture();
    }

    internal static class KoffeeParameterDialog
    {
        /// <summary>
        /// A single Listener instance keeps the delegate target the same, so the Remove in Shutdown
        /// matches the Add in Install.
        /// </summary>
        private static readonly Listener listener = new Listener();

        /// <summary>
        /// Install adds two patches and one event handler: a prefix on the dialog's Create, a
        /// postfix on LoadGameCfg, and a handler for dialog dismissal.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(DifficultyOptionsMenu), "Create",
                new Type[] { typeof(Game.Modes), typeof(GameParameters), typeof(bool),
                    typeof(Callback<GameParameters, bool>), typeof(GameObject) }),
                prefix: new HarmonyMethod(typeof(KoffeeParameterDialog).GetMethod(
                    nameof(EditCopy), BindingFlags.NonPublic | BindingFlags.Static)));
            harmony.Patch(AccessTools.Method(typeof(GamePersistence), nameof(GamePersistence.LoadGameCfg),
                new Type[] { typeof(ConfigNode), typeof(string), typeof(bool), typeof(bool) }),
                postfix: new HarmonyMethod(typeof(KoffeeParameterDialog).GetMethod(
                    nameof(Loaded), BindingFlags.NonPublic | BindingFlags.Static)));
            GameEvents.OnDifficultySettingsDismiss.Add(listener.Dismissed);
        }

        internal static void Shutdown()
        {
            GameEvents.OnDifficultySettingsDismiss.Remove(listener.Dismissed);
        }

        /// <summary>
        /// When the dialog opens for an existing game with that game's live parameters, they are
        /// replaced by a copy made through a ConfigNode save and load. New games, or parameters
        /// that are not the live ones, pass through unchanged.
        /// </summary>
        private static void EditCopy(ref GameParameters initialParams, bool newGame)
        {
            if (newGame || !ReferenceEquals(initialParams, HighLogic.CurrentGame?.Parameters))
                return;
            var current = new ConfigNode();
            initialParams.Save(current);
            initialParams = new GameParameters(current);
        }

        /// <summary>
        /// After a game loads, the Koffee parameters are activated at the loaded game's universal
        /// time.
        /// </summary>
        private static void Loaded(Game __result)
        {
            __result?.Parameters.CustomParams<KoffeeGameParameters>()
                .ActivateAfterLoad(__result.UniversalTime);
        }

        /// <summary>
        /// The handler continues only on acceptance, for an existing game. The dialog's working
        /// parameters must be the live game's Parameters, and a backup must exist. The backup holds
        /// the values from before editing.
        /// </summary>
        private static void Accepted(DifficultyOptionsMenu menu, bool accepted)
        {
            if (!accepted || HighLogic.CurrentGame == null)
                return;
            object flag = AccessTools.Field(typeof(DifficultyOptionsMenu), "isNewGame").GetValue(menu);
            if (flag is bool && (bool)flag)
                return;
            GameParameters working = AccessTools.Field(typeof(DifficultyOptionsMenu), "gPars")
                .GetValue(menu) as GameParameters;
            GameParameters backup = AccessTools.Field(typeof(DifficultyOptionsMenu), "backupPars")
                .GetValue(menu) as GameParameters;
            if (!ReferenceEquals(working, HighLogic.CurrentGame.Parameters) || backup == null)
                return;
            // Salary settings are notified first. The Komfort and Deadly change flags are taken
            // before each Accept call, by comparing their Current values with the backup.
            double now = Planetarium.GetUniversalTime();
            KerbalSalaryScenario.SettingsChanged(now);
            working.CustomParams<KoffeeGameParameters>().Accept(backup.CustomParams<KoffeeGameParameters>(), now);
            bool komfortChanged = !working.CustomParams<KomfortGameParameters>().Current
                .Equals(backup.CustomParams<KomfortGameParameters>().Current);
            working.CustomParams<KomfortGameParameters>().Accept(backup.CustomParams<KomfortGameParameters>(), now);
            bool deadlyChanged = !working.CustomParams<DeadlyGameParameters>().Current
                .Equals(backup.CustomParams<DeadlyGameParameters>().Current);
            working.CustomParams<DeadlyGameParameters>().Accept(backup.CustomParams<DeadlyGameParameters>(), now);
            bool commNetChanged = working.Difficulty.EnableCommNet != backup.Difficulty.EnableCommNet;
            // A change limited to the Koffee parameters, with Komfort, Deadly and CommNet
            // unchanged, triggers no per-vessel updates.
            if (!komfortChanged && !deadlyChanged && !commNetChanged)
                return;
            // The loop runs over a copy of the vessel list. Each vessel gets a home-rule update if
            // CommNet changed, then an experiment tick (loaded or background), then deadly
            // settings if Komfort or Deadly changed.
            foreach (Vessel vessel in FlightGlobals.Vessels.ToArray())
            {
                if (vessel == null)
                    continue;
                if (commNetChanged)
                    KomfortRuntime.HomeRuleChanged(vessel, now);
                if (vessel.loaded)
                    StationExperimentRuntime.Tick(vessel, now, null, true);
                else
                    StationExperimentBackground.Tick(vessel, now);
                if (deadlyChanged || komfortChanged)
                    DeadlyScenario.SettingsChanged(vessel, now);
            }
        }

        private sealed class Listener
        {
            internal void Dismissed(DifficultyOptionsMenu menu, bool accepted) =>
                KoffeeParameterDialog.Accepted(menu, accepted);
        }
    }

    /// <summary>
    /// Holds the validated activation duration and cost. Parse falls back to the defaults for any
    /// missing or invalid value.
    /// </summary>
    internal sealed class KoffeeSettings
    {
        internal const double DefaultActivationDuration = 10800d;
        internal const int DefaultActivationCost = 1;
        private KoffeeSettings(double activationDuration, int activationCost)
        {
            ActivationDuration = activationDuration;
            ActivationCost = activationCost;
        }
        internal double ActivationDuration { get; }
        internal int ActivationCost { get; }
        internal static KoffeeSettings Defaults { get; } = new KoffeeSettings(DefaultActivationDuration, DefaultActivationCost);
        internal static KoffeeSettings Parse(
            System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyDictionary<string, string>> nodes,
            out System.Collections.Generic.IReadOnlyList<string> warnings)
        {
            var messages = new System.Collections.Generic.List<string>();
            // With zero nodes or more than one, the defaults are used as a whole. With exactly one
            // node, each field is validated on its own.
            if (nodes == null || nodes.Count == 0)
            {
                messages.Add("KOFFEE_SETTINGS is missing; defaults will be used: activationDuration="
                    + DefaultActivationDuration.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                    + ", activationCost=" + DefaultActivationCost.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
                warnings = messages;
                return Defaults;
            }
            if (nodes.Count != 1)
            {
                messages.Add("Multiple KOFFEE_SETTINGS nodes found; defaults will be used: activationDuration="
                    + DefaultActivationDuration.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                    + ", activationCost=" + DefaultActivationCost.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
                warnings = messages;
                return Defaults;
            }
            var node = nodes[0];
            double duration = DefaultActivationDuration;
            int cost = DefaultActivationCost;
            // The duration must parse as an invariant float, be finite and be greater than zero.
            // "0", "NaN" or a missing value each add a warning and keep the default.
            if (!TryGet(node, "activationDuration", out string durationText)
                || !double.TryParse(durationText, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double parsedDuration)
                || Double.IsNaN(parsedDuration) || Double.IsInfinity(parsedDuration)
                || parsedDuration <= 0)
                messages.Add(Invalid("activationDuration", durationText,
                    DefaultActivationDuration.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
            else duration = parsedDuration;
            // The cost must be a positive integer. "1.5" fails the integer parse and "0" fails the
            // range check, so both fall back to the default.
            if (!TryGet(node, "activationCost", out string costText)
                || !int.TryParse(costText, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int parsedCost)
                || parsedCost <= 0)
                messages.Add(Invalid("activationCost", costText,
                    DefaultActivationCost.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            else cost = parsedCost;
            warnings = messages;
            // When both values equal the defaults, the shared Defaults instance is returned
            // instead of a new object.
            return duration == DefaultActivationDuration && cost == DefaultActivationCost ? Defaults : new KoffeeSettings(duration, cost);
        }
        private static string Invalid(string field, string value, string fallback) =>
            "KOFFEE_SETTINGS." + field + " has invalid value '" + (value ?? "<missing>")
                + "'; fallback " + fallback + " will be used.";
        /// <summary>
        /// An exact key match is tried first, then a case-insensitive scan of every entry.
        /// </summary>
        private static bool TryGet(
            System.Collections.Generic.IReadOnlyDictionary<string, string> node,
            string key, out string value)
        {
            if (node.TryGetValue(key, out value))
                return true;
            foreach (var field in node)
                if (String.Equals(field.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    value = field.Value;
                    return true;
                }
            value = null;
            return false;
        }
    }

    internal static class KoffeeSettingsLoader
    {
        /// <summary>
        /// Current holds the defaults until Load runs.
        /// </summary>
        internal static KoffeeSettings Current { get; private set; } = KoffeeSettings.Defaults;
        internal static void Load()
        {
            ConfigNode[] found = GameDatabase.Instance.GetConfigNodes("KOFFEE_SETTINGS");
            // Each node is reduced to a case-insensitive dictionary holding just the two fields. A
            // field that is absent is stored as null, so Parse reports it as "<missing>".
            var copies = new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyDictionary<string, string>>(found.Length);
            foreach (var node in found)
                copies.Add(new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["activationDuration"] = SingleValue(node, "activationDuration"),
                    ["activationCost"] = SingleValue(node, "activationCost")
                });
            System.Collections.Generic.IReadOnlyList<string> warnings;
            Current = KoffeeSettings.Parse(copies, out warnings);
            foreach (var warning in warnings)
                Debug.LogWarning("[Koffee] " + warning);
            Debug.Log("[Koffee] Loaded global settings: activationDuration="
                + Current.ActivationDuration.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                + ", activationCost=" + Current.ActivationCost.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ".");
        }
        /// <summary>
        /// A field repeated in one node becomes a marker string that fails parsing. For example,
        /// two values a and b appear in the warning as "a | b", and the default is used.
        /// </summary>
        private static string SingleValue(ConfigNode node, string field)
        {
            string[] values = node.GetValues(field);
            return values.Length == 0 ? null : values.Length == 1
                ? values[0] : "<duplicate values: " + String.Join(" | ", values) + ">";
        }
    }
}
