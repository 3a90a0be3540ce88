/*
 * Tracks wear and repair of Komfort service modules. KomfortMaintenanceState holds one service's
 * autonomy hours and repair progress, and it round-trips through a versioned KOFFEE_MAINTENANCE
 * node. KomfortMaintenance.Capture builds a Unit for each maintainable service, from live parts or
 * from an unloaded vessel's saved snapshots, and each Unit's Store callback writes changed state
 * back to where it came from. NextBoundary predicts when wear, the warning threshold or a repair
 * will next change that state, and AdvanceRepairs moves repairs forward on loaded vessels.
 * KomfortMaintenanceNotice queues low-autonomy warnings through Observe and shows them from its
 * Update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// Maintenance state of one service: RemainingHours counts autonomy down toward zero,
    /// GrantedHours is the amount last granted, and the Repair fields describe a repair in
    /// progress.
    /// </summary>
    internal sealed class KomfortMaintenanceState
    {
        internal const string NodeName = "KOFFEE_MAINTENANCE";
        internal double RemainingHours;
        internal double GrantedHours;
        /// <summary>
        /// Repair work done in seconds, measured against Duration, or against 600 seconds while no
        /// repair duration is set.
        /// </summary>
        internal double ProgressSeconds;
        internal double RepairSeconds;
        /// <summary>
        /// RemainingHours at the moment the grant was fixed, where the linear climb to
        /// RepairTargetHours starts; a RepairTargetHours of 0 means no grant is fixed yet.
        /// </summary>
        internal double RepairStartHours;
        internal double RepairTargetHours;
        /// <summary>
        /// Set once the low-autonomy popup has been shown; cleared when a repair lifts the hours
        /// back above the threshold.
        /// </summary>
        internal bool LowAutonomyWarned;
        internal string Engineer = "";
        /// <summary>
        /// GrantBonus, GrantEngineer, GrantKomfort and GrantCaffeinated record the inputs used when
        /// the current grant was computed.
        /// </summary>
        internal double GrantBonus;
        internal string GrantEngineer = "";
        internal double GrantKomfort;
        internal bool GrantCaffeinated;
        internal bool InProgress;
        internal bool Paused;
        internal bool KitsPaid;

        /// <summary>
        /// Falls back to the configured MaintenanceSeconds until PrepareRepair sets RepairSeconds.
        /// </summary>
        internal double Duration { get { return RepairSeconds > 0 ? RepairSeconds : EngineeringSettingsLoader.Current.MaintenanceSeconds; } }
        /// <summary>
        /// Clamped to 0..1, so overshoot or a shorter new Duration never counts as more than a full
        /// repair.
        /// </summary>
        internal double Progress { get { return Math.Max(0, Math.Min(1, ProgressSeconds / Duration)); } }
        /// <summary>
        /// Low means at or under 10% of the granted hours, e.g. 10 of 100 hours.
        /// </summary>
        internal bool LowAutonomy { get { return RemainingHours <= GrantedHours * .1; } }
        internal double CapacityFactor
        {
            get
            {
                // With maintenance disabled the service runs at full capacity; during a repair it
                // delivers nothing; otherwise it is full while hours remain and drops to the
                // configured degraded capacity at zero.
                return !EngineeringSettingsLoader.Current.Enabled ? 1 :
                    !InProgress ? (RemainingHours > 0 ? 1 : EngineeringSettingsLoader.Current.DegradedCapacity) : 0;
            }
        }
        /// <summary>
        /// Remaining and granted hours both start at the module's base hours when positive,
        /// otherwise at the configured MaintenanceHours.
        /// </summary>
        internal static KomfortMaintenanceState Fresh(double baseHours = 0)
        {
            return new KomfortMaintenanceState
            {
                RemainingHours = baseHours > 0 ? baseHours : EngineeringSettingsLoader.Current.MaintenanceHours,
                GrantedHours = baseHours > 0 ? baseHours : EngineeringSettingsLoader.Current.MaintenanceHours
            };
        }

        internal void Use(double seconds)
        {
            // No wear while maintenance is disabled, during a repair, or for a non-finite or
            // non-positive span.
            if (!EngineeringSettingsLoader.Current.Enabled || InProgress || !EngineeringMath.Finite(seconds) || seconds <= 0) return;
            // Seconds convert to hours, e.g. 7200 seconds take off 2 hours; the result never goes
            // below zero.
            RemainingHours = Math.Max(0, RemainingHours - seconds / 3600d);
        }

        internal ConfigNode Save()
        {
            ConfigNode node = new ConfigNode(NodeName);
            // TryRead accepts only version 1.
            node.AddValue("version", "1");
            foreach (var value in new[] { new { Name = "remainingHours", Value = RemainingHours },
                new { Name = "grantedHours", Value = GrantedHours }, new { Name = "progressSeconds", Value = ProgressSeconds } })
                node.AddValue(value.Name, value.Value.ToString("R", CultureInfo.InvariantCulture));
            node.AddValue("repairSeconds", RepairSeconds.ToString("R", CultureInfo.InvariantCulture));
            node.AddValue("repairStartHours", RepairStartHours.ToString("R", CultureInfo.InvariantCulture));
            node.AddValue("repairTargetHours", RepairTargetHours.ToString("R", CultureInfo.InvariantCulture));
            node.AddValue("lowAutonomyWarned", LowAutonomyWarned.ToString());
            node.AddValue("engineer", Engineer);
            node.AddValue("inProgress", InProgress.ToString());
            node.AddValue("paused", Paused.ToString());
            node.AddValue("kitsPaid", KitsPaid.ToString());
            node.AddValue("grantEngineer", GrantEngineer);
            node.AddValue("grantBonus", GrantBonus.ToString("R", CultureInfo.InvariantCulture));
            node.AddValue("grantKomfort", GrantKomfort.ToString("R", CultureInfo.InvariantCulture));
            node.AddValue("grantCaffeinated", GrantCaffeinated.ToString());
            return node;
        }

        internal static bool TryRead(ConfigNode node, out KomfortMaintenanceState state)
        {
            state = new KomfortMaintenanceState();
            // Required: exactly one version equal to 1, finite non-negative hours with granted
            // above zero and remaining not above granted, progress, the three flags, and exactly
            // one engineer value. On a false result the out state may be partly filled, so callers
            // use it only on true.
            if (node.GetValues("version").Length != 1 || node.GetValue("version") != "1" ||
                !Number(node, "remainingHours", out state.RemainingHours) ||
                !Number(node, "grantedHours", out state.GrantedHours) || state.GrantedHours <= 0 || state.RemainingHours > state.GrantedHours ||
                !Number(node, "progressSeconds", out state.ProgressSeconds) ||
                !Boolean(node, "inProgress", out state.InProgress) || !Boolean(node, "paused", out state.Paused) ||
                !Boolean(node, "kitsPaid", out state.KitsPaid) || node.GetValues("engineer").Length != 1)
                return false;
            state.Engineer = node.GetValue("engineer");
            // Repair fields form an optional group keyed on repairSeconds. Once it is present all
            // three must parse, and an active duration needs start <= target <= granted and
            // progress within the duration.
            if (node.HasValue("repairSeconds") &&
                (!Number(node, "repairSeconds", out state.RepairSeconds) ||
                 !Number(node, "repairStartHours", out state.RepairStartHours) ||
                 !Number(node, "repairTargetHours", out state.RepairTargetHours) ||
                 (state.RepairSeconds > 0 && (state.RepairTargetHours < state.RepairStartHours ||
                  state.RepairTargetHours > state.GrantedHours || state.ProgressSeconds > state.RepairSeconds))))
                return false;
            if (node.HasValue("lowAutonomyWarned") && !Boolean(node, "lowAutonomyWarned", out state.LowAutonomyWarned))
                return false;
            // Grant fields form a group keyed on grantEngineer; bonus and komfort must lie in
            // 0..1, since Number already rejects negatives.
            if (node.HasValue("grantEngineer")) {
                if (node.GetValues("grantEngineer").Length != 1 ||
                    !Number(node, "grantBonus", out state.GrantBonus) || state.GrantBonus > 1 ||
                    !Number(node, "grantKomfort", out state.GrantKomfort) || state.GrantKomfort > 1 ||
                    !Boolean(node, "grantCaffeinated", out state.GrantCaffeinated))
                    return false;
                state.GrantEngineer = node.GetValue("grantEngineer");
            }
            // A repair in progress is valid only if its kits were paid and an engineer is named.
            return !state.InProgress || (state.KitsPaid && !string.IsNullOrEmpty(state.Engineer));
        }
        private static bool Number(ConfigNode node, string key, out double value)
        {
            value = 0;
            // Needs exactly one value that parses as an invariant-culture float and is finite and
            // non-negative; a duplicated key fails rather than picking one.
            return node.GetValues(key).Length == 1 && double.TryParse(node.GetValue(key),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out value) && EngineeringMath.Finite(value) && value >= 0;
        }
        private static bool Boolean(ConfigNode node, string key, out bool value)
        {
            value = false;
            // Accepts what bool.TryParse accepts, including the True and False that Save writes.
            return node.GetValues(key).Length == 1 && bool.TryParse(node.GetValue(key), out value);
        }
    }

    internal static class KomfortMaintenance
    {
        /// <summary>
        /// One maintainable service on a vessel, identified by PartId plus Index, where Index is
        /// the module's position among the part's ModuleKomfortService modules. Store writes a
        /// changed State back to its source.
        /// </summary>
        internal sealed class Unit
        {
            internal uint PartId;
            internal int Index;
            internal bool Enabled;
            internal bool Invalid;
            internal ModuleKomfortService Definition;
            internal KomfortMaintenanceState State;
            internal Action<KomfortMaintenanceState> Store;
            internal double CapacityFactor
            {
                // A null State means none is held: an invalid saved one runs degraded, a missing
                // one runs at full capacity.
                get { return EngineeringSettingsLoader.Current.Enabled ? State == null ? (Invalid ? EngineeringSettingsLoader.Current.DegradedCapacity : 1) : State.CapacityFactor : 1; }
            }
            internal double SecondsToWear
            {
                // Hours left expressed as seconds of use; infinity while repairing or once worn
                // out, since no wear boundary lies ahead.
                get { return State != null && !State.InProgress && State.RemainingHours > 0 ? State.RemainingHours * 3600d : double.PositiveInfinity; }
            }
        }

        internal static List<Unit> Capture(Vessel vessel, bool initialize = false)
        {
            List<Unit> units = new List<Unit>();
            if (vessel.loaded)
            {
                foreach (Part part in vessel.parts)
                {
                    if (part == null || part.State == PartStates.DEAD) continue;
                    int index = 0;
                    for (int i = 0; i < part.Modules.Count; i++)
                    {
                        PartModule module = part.Modules[i];
                        ModuleKomfortService service = module as ModuleKomfortService;
                        if (service == null) continue;
                        // Non-maintainable services still advance index, so loaded Index values
                        // match the unloaded path, which counts every ModuleKomfortService
                        // position.
                        if (!service.Maintainable) { index++; continue; }
                        // With initialize, a service without state gets a fresh one, unless its
                        // saved state was invalid.
                        if (initialize && service.Maintenance == null && !service.MaintenanceInvalid) service.Maintenance = KomfortMaintenanceState.Fresh(service.MaintenanceBaseHours);
                        // Store sets the module's own field, so the live module holds the state.
                        units.Add(new Unit { PartId = part.persistentId, Index = index++, Enabled = service.serviceEnabled,
                            Definition = service, State = service.Maintenance, Invalid = service.MaintenanceInvalid,
                            Store = value => service.Maintenance = value });
                    }
                }
                return units;
            }
            if (vessel.protoVessel?.protoPartSnapshots == null) return units;
            foreach (ProtoPartSnapshot part in vessel.protoVessel.protoPartSnapshots)
            {
                // Prefab modules and saved module snapshots are paired by position; a missing
                // prefab yields no units for that part.
                ModuleKomfortService[] definitions = part.partPrefab?.Modules.OfType<ModuleKomfortService>().ToArray() ?? Array.Empty<ModuleKomfortService>();
                ProtoPartModuleSnapshot[] snapshots = part.modules.Where(m => m.moduleName == "ModuleKomfortService").ToArray();
                for (int i = 0; i < definitions.Length && i < snapshots.Length; i++)
                {
                    if (!definitions[i].Maintainable) continue;
                    ConfigNode values = snapshots[i].moduleValues;
                    ConfigNode[] nodes = values.GetNodes(KomfortMaintenanceState.NodeName);
                    // With no saved node, a fresh state is built only when initializing. A single
                    // node that passes TryRead is used; several nodes or an unreadable one give
                    // null and mark the unit Invalid.
                    KomfortMaintenanceState state = nodes.Length == 0
                        ? (initialize ? KomfortMaintenanceState.Fresh(BaseHours(definitions[i], values)) : null)
                        : nodes.Length == 1 && KomfortMaintenanceState.TryRead(nodes[0], out var saved) ? saved : null;
                    // For unloaded vessels the snapshot's ConfigNode is the store: old nodes are
                    // removed and the saved state is added.
                    Action<KomfortMaintenanceState> store = value =>
                    {
                        values.RemoveNodes(KomfortMaintenanceState.NodeName);
                        values.AddNode(value.Save());
                    };
                    // A state created here is written at once, so the snapshot holds it before any
                    // later step.
                    if (initialize && nodes.Length == 0 && state != null) store(state);
                    bool serviceEnabled;
                    // The saved serviceEnabled wins; when it is absent or unparsable, the prefab
                    // default is used.
                    bool serviceActive = bool.TryParse(values.GetValue("serviceEnabled"), out serviceEnabled) ? serviceEnabled : definitions[i].serviceEnabled;
                    units.Add(new Unit {
                        PartId = part.persistentId, Index = i,
                        Enabled = serviceActive, Definition = definitions[i],
                        State = state, Invalid = nodes.Length != 0 && state == null, Store = store
                    });
                }
            }
            return units;
        }

        private static double BaseHours(ModuleKomfortService definition, ConfigNode node)
        {
            double value;
            // Uses the snapshot's saved base hours if positive and finite, otherwise the module
            // definition's.
            return double.TryParse(node.GetValue("maintenanceBaseHours"), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out value) && EngineeringMath.Finite(value) && value > 0
                ? value : definition.MaintenanceBaseHours;
        }

        internal static double NextBoundary(Vessel vessel, double now, double fraction = 1)
        {
            // Captures without initializing, so services with no state add no boundary.
            return !EngineeringSettingsLoader.Current.Enabled ? double.PositiveInfinity : NextBoundary(vessel, Capture(vessel), now, fraction);
        }

        /// <summary>
        /// Returns the earliest UT at which any unit's maintenance changes, or infinity if none
        /// will. That can be a repair finishing, a coffee window ending, hours running out, or
        /// hours crossing the low-autonomy line. fraction is the wear rate, so wear times are
        /// divided by it.
        /// </summary>
        internal static double NextBoundary(Vessel vessel, IReadOnlyList<Unit> units, double now, double fraction = 1)
        {
            if (!EngineeringSettingsLoader.Current.Enabled) return double.PositiveInfinity;
            double boundary = double.PositiveInfinity;
            foreach (Unit unit in units)
            {
                KomfortMaintenanceState state = unit.State;
                if (state == null) continue;
                // A repair counts only on a loaded vessel, when unpaused and when
                // MaintenanceEva.Nearby returns a kerbal for the named engineer; otherwise the
                // unit falls through to the wear checks.
                if (state.InProgress && !state.Paused && vessel.loaded) {
                    ProtoCrewMember kerbal = MaintenanceEva.Nearby(unit.Definition.part, state.Engineer);
                    if (kerbal != null) {
                        // Same progress measure as PrepareRepair, so the boundary matches the
                        // duration a repair step will apply; e.g. half done with coffee gives now
                        // + 15 seconds.
                        double progress = state.RepairSeconds > 0 ? state.Progress : Math.Min(1, state.ProgressSeconds / 600d);
                        bool coffee = KerbalWorkState.IsKaffeinatedAt(kerbal, now);
                        boundary = Math.Min(boundary, now + (1d - progress) * (coffee ? 30d : EngineeringSettingsLoader.Current.MaintenanceSeconds));
                        KaffeinatedWindow window;
                        // Coffee speeds the repair only while its window lasts, so the window's
                        // end is a boundary too.
                        if (coffee && KerbalWorkState.TryGetKaffeinatedWindow(kerbal, out window)) boundary = Math.Min(boundary, window.EndUT);
                        continue;
                    }
                }
                if (!unit.Enabled || fraction <= 0) continue;
                // E.g. 2 hours left at fraction 0.5 gives now + 14400 seconds.
                boundary = Math.Min(boundary, now + unit.SecondsToWear / fraction);
                // Applies only while not yet low and not yet warned: with 20 of 100 granted hours,
                // the 10-hour line is reached after (20 - 10) * 3600 / fraction seconds.
                if (!state.InProgress && !state.LowAutonomyWarned && !state.LowAutonomy)
                    boundary = Math.Min(boundary, now + (state.RemainingHours - state.GrantedHours * .1) * 3600d / fraction);
            }
            return boundary;
        }

        /// <summary>
        /// Called on every repair step. It first rescales progress to the current duration; the
        /// grant is computed once per repair and kept while RepairTargetHours is above zero.
        /// </summary>
        internal static void PrepareRepair(KomfortMaintenanceState state, string engineer, bool coffee, double komfort, double baseHours = 0)
        {
            // Progress survives a change of duration as a fraction: 300 of 600 seconds, then
            // coffee, becomes 15 of 30 seconds.
            double progress = state.RepairSeconds > 0 ? state.Progress : Math.Min(1, state.ProgressSeconds / 600d);
            state.RepairSeconds = coffee ? 30d : EngineeringSettingsLoader.Current.MaintenanceSeconds;
            state.ProgressSeconds = progress * state.RepairSeconds;
            if (state.RepairTargetHours > 0) return;
            EngineeringKoffeeSettings settings = EngineeringSettingsLoader.Current;
            EngineerAffinityProfile profile;
            // An engineer without a specialty profile scores 0.
            int score = KerbalSpecialtyScenario.TryGetEngineerProfile(engineer, out profile) ? profile.Score(EngineeringAffinity.Maintenance) : 0;
            state.GrantBonus = settings.Contribution(score, coffee, komfort, true);
            state.GrantEngineer = engineer;
            state.GrantKomfort = komfort;
            state.GrantCaffeinated = coffee;
            state.RepairStartHours = state.RemainingHours;
            // Target is base hours times 1 plus the bonus, e.g. 100 hours with a 0.2 bonus gives
            // 120, but never below the hours already left; GrantedHours is then set to the target.
            state.RepairTargetHours = Math.Max(state.RemainingHours, (baseHours > 0 ? baseHours : settings.MaintenanceHours) * (1 + state.GrantBonus));
            state.GrantedHours = state.RepairTargetHours;
        }

        internal static IEnumerable<ProtoCrewMember> Crew(Vessel vessel)
        {
            // Loaded vessels use their live crew; unloaded ones gather non-null crew from saved
            // parts, or none without a proto vessel.
            return vessel.loaded ? vessel.GetVesselCrew() : (vessel.protoVessel?.protoPartSnapshots
                .SelectMany(p => p.protoModuleCrew).Where(c => c != null)
                ?? Enumerable.Empty<ProtoCrewMember>());
        }

        /// <summary>
        /// Moves each eligible repair forward by seconds, ending at end. Returns true only when a
        /// repair finished, not for partial progress, though every state it touches is stored.
        /// </summary>
        internal static bool AdvanceRepairs(Vessel vessel, IReadOnlyList<Unit> units, double seconds, double end,
            bool enabled, double komfort, List<IResourceAccount> sources = null)
        {
            // Repairs progress only on a loaded vessel with the service enabled and maintenance
            // switched on.
            if (!enabled || !EngineeringSettingsLoader.Current.Enabled || seconds <= 0 || !vessel.loaded) return false;
            bool changed = false;
            foreach (Unit unit in units)
            {
                KomfortMaintenanceState state = unit.State;
                if (state == null || !state.InProgress || state.Paused || !state.KitsPaid) continue;
                ProtoCrewMember kerbal = MaintenanceEva.Nearby(unit.Definition.part, state.Engineer);
                if (kerbal == null) continue;
                // Coffee is judged at the step's start time, end - seconds, so a window ending
                // mid-step counts for the whole step.
                PrepareRepair(state, state.Engineer, EngineeringContribution.CoffeeAt(FlightGlobals.ActiveVessel, state.Engineer, end - seconds), komfort, unit.Definition.MaintenanceBaseHours);
                state.ProgressSeconds = Math.Min(state.Duration, state.ProgressSeconds + seconds);
                // Hours climb linearly with progress and never drop: start 10, target 110, halfway
                // gives 60.
                state.RemainingHours = Math.Max(state.RemainingHours, state.RepairStartHours + (state.RepairTargetHours - state.RepairStartHours) * state.Progress);
                // Clearing the flag once above the threshold lets a later drop trigger a new
                // warning.
                if (!state.LowAutonomy) state.LowAutonomyWarned = false;
                bool completed = state.ProgressSeconds >= state.Duration;
                // Read before completion zeroes RepairStartHours: a repair begun with hours still
                // left counts as preventive.
                bool preventive = state.RepairStartHours > 0;
                // On completion the target becomes the remaining hours and the repair fields
                // return to zero, so the next repair computes a fresh grant and kits must be paid
                // again. The service is re-enabled only with hours left and no DeadlyScenario
                // active.
                if (completed) { state.RemainingHours = state.RepairTargetHours; state.InProgress = false; state.ProgressSeconds = 0; state.Paused = false; state.KitsPaid = false; state.RepairSeconds = state.RepairStartHours = state.RepairTargetHours = 0; unit.Definition.serviceEnabled = state.RemainingHours > 0 && !DeadlyScenario.Active(vessel); changed = true; }
                unit.Store(state);
                // Reported after Store, so the stored state already shows the finished repair.
                if (completed) KoffeeLonapse.MaintenanceCompleted(unit.Definition.part, kerbal, preventive, end);
            }
            return changed;
        }
    }

    /// <summary>
    /// Shows low-autonomy popups outside the simulation step. Entries are static and keyed by
    /// vessel, part and module index, so repeated Observe calls for one service keep a single
    /// entry.
    /// </summary>
    [KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.FLIGHT, GameScenes.SPACECENTER, GameScenes.TRACKSTATION)]
    public sealed class KomfortMaintenanceNotice : ScenarioModule
    {
        private sealed class Pending { internal Vessel Vessel; internal uint PartId; internal int Index; }
        private static readonly Dictionary<string, Pending> pending = new Dictionary<string, Pending>();
        private static Game game;

        internal static void Observe(Vessel vessel, KomfortMaintenance.Unit unit)
        {
            EnsureGame();
            // Queues only a service that is now low, not repairing and not yet warned.
            if (unit.State == null || unit.State.InProgress || unit.State.LowAutonomyWarned || !unit.State.LowAutonomy) return;
            string key = vessel.id.ToString("N") + ":" + unit.PartId + ":" + unit.Index;
            pending[key] = new Pending { Vessel = vessel, PartId = unit.PartId, Index = unit.Index };
        }
        private static void EnsureGame()
        {
            // A different game object means another save is loaded, so warnings queued for the old
            // one are discarded.
            if (!ReferenceEquals(game, HighLogic.CurrentGame)) { pending.Clear(); game = HighLogic.CurrentGame; }
        }

        public void Update() { Deliver(); }
        internal static void Deliver()
        {
            EnsureGame();
            // Leaves entries queued while maintenance is off, Komfort at the current UT is
            // disabled, or the scene is not one of the three this scenario runs in.
            if (pending.Count == 0 || game == null || !EngineeringSettingsLoader.Current.Enabled || !KomfortRuntime.OptionsAt(Planetarium.GetUniversalTime()).Enabled ||
                (HighLogic.LoadedScene != GameScenes.FLIGHT && HighLogic.LoadedScene != GameScenes.SPACECENTER && HighLogic.LoadedScene != GameScenes.TRACKSTATION)) return;
            // Iterates a copy because entries are removed inside the loop.
            foreach (KeyValuePair<string, Pending> entry in new List<KeyValuePair<string, Pending>>(pending)) {
                KomfortMaintenance.Unit unit = null;
                // Captures afresh without initializing instead of reusing a queued Unit, since the
                // state may have changed since Observe.
                foreach (KomfortMaintenance.Unit candidate in KomfortMaintenance.Capture(entry.Value.Vessel))
                    if (candidate.PartId == entry.Value.PartId && candidate.Index == entry.Value.Index) { unit = candidate; break; }
                KomfortMaintenanceState state = unit?.State;
                // Drops entries whose service is gone, has started a repair, was already warned or
                // is no longer low.
                if (state == null || state.InProgress || state.LowAutonomyWarned || !state.LowAutonomy) { pending.Remove(entry.Key); continue; }
                try
                {
                    // Stops time warp before showing the popup, then reads the unit again, since
                    // its state may differ after the rate change.
                    if (TimeWarp.CurrentRateIndex != 0 || TimeWarp.CurrentRate > 1)
                    {
                        TimeWarp.SetRate(0, true, true);
                        unit = null;
                        foreach (KomfortMaintenance.Unit candidate in KomfortMaintenance.Capture(entry.Value.Vessel))
                            if (candidate.PartId == entry.Value.PartId && candidate.Index == entry.Value.Index) { unit = candidate; break; }
                        state = unit?.State;
                        if (state == null || state.InProgress || state.LowAutonomyWarned || !state.LowAutonomy) { pending.Remove(entry.Key); continue; }
                    }
                    string service = KSP.Localization.Localizer.Format(unit.Definition.part?.partInfo?.title ?? unit.Definition.service);
                    PopupDialog.SpawnPopupDialog(new Vector2(.5f, .5f), new Vector2(.5f, .5f), new MultiOptionDialog("KoffeeServiceAutonomy", KSP.Localization.Localizer.Format("#Koffee_EvaMaintenance_LowBody", entry.Value.Vessel.vesselName, service, state.RemainingHours.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)), KSP.Localization.Localizer.Format("#Koffee_EvaMaintenance_LowTitle"), HighLogic.UISkin, new DialogGUIBase[] { new DialogGUIButton(KSP.Localization.Localizer.Format("#Koffee_EvaMaintenance_Close"), () => { }) }), false, HighLogic.UISkin, true, "");
                    // The warning is marked and stored only after the popup spawns; if anything
                    // throws, the entry stays queued and the next Update retries it.
                    state.LowAutonomyWarned = true;
                    unit.Store(state);
                    pending.Remove(entry.Key);
                }
                catch (Exception exception) { Debug.LogError("[Koffee] Service autonomy warning remains pending: " + exception); }
            }
        }
        /// <summary>
        /// Loading the scenario resets the queue for the game being loaded.
        /// </summary>
        public override void OnLoad(ConfigNode node) { base.OnLoad(node); pending.Clear(); game = HighLogic.CurrentGame; }
    }
}
