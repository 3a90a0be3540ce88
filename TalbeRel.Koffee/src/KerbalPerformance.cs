/*
 * Holds the lab contribution arithmetic and the career salary system. KerbalSalaryEntry counts one
 * kerbal's earning seconds and rounds them up to 21600-second days at a fixed daily rate.
 * KerbalSalaryLedger keys the entries by name and persists them in SALARY nodes, rejecting the
 * whole load if any row is bad. KerbalSalaryScenario drives the ledger from game events: launches
 * open entries, a roster poll and kill events mark deaths with a reputation penalty, Kerbin
 * recovery charges and removes entries, and renames move keys. TryRead exposes a kerbal's current
 * amount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using KSP.UI.Screens;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// Laboratory work must reconstruct stock's multiplicative sum of
    /// per-scientist contributions. Koffee and comfort modify that sum; they
    /// never re-sum the same roster or route one scientist through a second
    /// bonus pool.
    /// </summary>
    internal static class KerbalPerformance
    {
        /// <summary>
        /// Each factor is clamped at zero, so a negative input yields zero instead of flipping the
        /// sign. Example: 1.5 × 1.2 × 0.5 = 0.9; a koffee modifier of -2 gives 0.
        /// </summary>
        internal static double EffectiveContribution(
            double stockContribution, double koffeeModifier, double comfortModifier = 1.0)
        {
            return Math.Max(0, stockContribution) * Math.Max(0, koffeeModifier)
                * Math.Max(0, comfortModifier);
        }

        /// <summary>
        /// Example: bonus 0.25 at experience level 3 gives 1 + 0.75 = 1.75. The kerbal must not be
        /// null.
        /// </summary>
        internal static double StockLabContribution(
            ProtoCrewMember kerbal, float scientistBonus)
        {
            return 1f + scientistBonus * kerbal.experienceLevel;
        }
    }
    /// <summary>
    /// Persistent, current-game-scoped pay for a kerbal. Salary accrues in
    /// 21600-second increments until death; the amount is the number of
    /// started increments times the daily rate.
    /// </summary>
    internal sealed class KerbalSalaryEntry
    {
        /// <summary>
        /// The level captured when the entry was opened; TryRead reports it, and nothing here
        /// updates it later.
        /// </summary>
        internal readonly int DepartureLevel;
        internal readonly double StartUT;
        internal readonly double DailyRate;
        /// <summary>
        /// The UT up to which time has been banked into AccruedSeconds; Advance only moves it
        /// forward.
        /// </summary>
        internal double LastUT;
        internal double AccruedSeconds;
        internal bool Earning;
        internal bool Dead;
        internal KerbalSalaryEntry(int level, double start, double rate, bool earning)
        {
            DepartureLevel = level; StartUT = LastUT = start; DailyRate = rate;
            Earning = earning;
        }
        /// <summary>
        /// Banked seconds plus the unbanked span since LastUT, counted only while earning and
        /// alive; a now before LastUT adds nothing.
        /// </summary>
        private double Seconds(double now)
        {
            return AccruedSeconds + (Earning && !Dead ? Math.Max(0, now - LastUT) : 0);
        }
        /// <summary>
        /// Ceiling means any started increment counts as a whole day: 21601 seconds give 2 days, 0
        /// seconds give 0, and a dead entry always gives 0.
        /// </summary>
        internal double Days(double now)
        {
            return Dead ? 0 : Math.Ceiling(Seconds(now) / 21600);
        }
        /// <summary>
        /// Example: 2 started days at a rate of 500 give 1000.
        /// </summary>
        internal double Amount(double now) { return Days(now) * DailyRate; }
        // Advance and account only when the ledger has positively observed
        // elapsed time; no earning update or retry may restart the interval.
        internal void Advance(double now)
        {
            // Invalid or backward times are ignored, so LastUT never moves back and no span is
            // banked twice. Seconds uses the current Earning flag, so callers must advance before
            // changing it.
            if (!Valid(now) || now < LastUT)
            {
                return;
            }
            AccruedSeconds = Seconds(now);
            LastUT = now;
        }
        /// <summary>
        /// Finite and non-negative; the same test serves times, rates and banked seconds.
        /// </summary>
        internal static bool Valid(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;
        }
    }
    /// <summary>
    /// Maps kerbal names, ordinal and case-sensitive, to salary entries; the scenario reads and
    /// removes entries directly.
    /// </summary>
    internal sealed class KerbalSalaryLedger
    {
        internal readonly Dictionary<string, KerbalSalaryEntry> Entries =
            new Dictionary<string, KerbalSalaryEntry>(StringComparer.Ordinal);
        /// <summary>
        /// A name that already has an entry is left untouched, so a relaunch never restarts or
        /// reprices the interval. Invalid times, rates or names are ignored.
        /// </summary>
        internal void Start(string name, int level, double now, double rate, bool enabled)
        {
            if (!KerbalSalaryEntry.Valid(now) || !KerbalSalaryEntry.Valid(rate)
                || string.IsNullOrEmpty(name))
            {
                return;
            }
            if (Entries.ContainsKey(name))
            {
                return;
            }
            Entries.Add(name, new KerbalSalaryEntry(level, now, rate, enabled));
        }
        /// <summary>
        /// Banks time under the old flag before switching it. Example: earning since 0 and disabled
        /// at 100 banks 100 seconds, after which no further time accrues.
        /// </summary>
        internal void SetEnabled(bool enabled, double now)
        {
            foreach (KerbalSalaryEntry entry in Entries.Values)
            {
                entry.Advance(now);
                entry.Earning = enabled && !entry.Dead;
            }
        }
        /// <summary>
        /// Keeps the entry as a dead tombstone with zero seconds, so Days and Amount become 0. It
        /// returns false for a missing or already dead entry, so Death applies its penalty once.
        /// </summary>
        internal bool Die(string name)
        {
            KerbalSalaryEntry entry;
            if (!Entries.TryGetValue(name, out entry) || entry.Dead)
            {
                return false;
            }
            entry.Dead = true; entry.Earning = false; entry.AccruedSeconds = 0;
            return true;
        }
        /// <summary>
        /// Moves the same entry object under the new key, keeping its banked seconds and rate.
        /// </summary>
        internal void Rename(string oldName, string newName)
        {
            KerbalSalaryEntry entry;
            if (!Entries.TryGetValue(oldName, out entry) || oldName == newName)
            {
                return;
            }
            if (Entries.ContainsKey(newName))
            {
                // KSP exposes no stable kerbal ID. A two-way rename makes the
                // pre-event names ambiguous, so Koffee cannot preserve both
                // ledgers; fail closed instead of charging or forfeiting a
                // random salary.
                throw new InvalidOperationException("Ambiguous salary crew rename.");
            }
            Entries.Remove(oldName);
            Entries.Add(newName, entry);
        }
        internal void Save(ConfigNode node)
        {
            // Removes existing SALARY nodes first so repeated saves into one node do not duplicate
            // rows.
            node.RemoveNodes("SALARY");
            foreach (var item in Entries)
            {
                ConfigNode child = node.AddNode("SALARY");
                child.AddValue("name", item.Key);
                child.AddValue("departureLevel", item.Value.DepartureLevel.ToString(
                    CultureInfo.InvariantCulture));
                Number(child, "startUT", item.Value.StartUT);
                Number(child, "lastUT", item.Value.LastUT);
                Number(child, "dailyRate", item.Value.DailyRate);
                Number(child, "elapsedSeconds", item.Value.AccruedSeconds);
                // A funds figure that Load falls back to when elapsedSeconds is absent. It is not
                // rounded up: 30000 seconds at 500 give about 694, whereas Amount gives 1000.
                Number(child, "accrued", item.Value.AccruedSeconds
                    / 21600.0 * item.Value.DailyRate);
                child.AddValue("earning", item.Value.Earning.ToString());
                child.AddValue("dead", item.Value.Dead.ToString());
            }
        }
        /// <summary>
        /// Every row is parsed into a temporary map, and Entries is replaced only after all rows
        /// pass, so any throw leaves the previous entries intact. Duplicate names, bad booleans and
        /// negative levels throw.
        /// </summary>
        internal void Load(ConfigNode node)
        {
            Dictionary<string, KerbalSalaryEntry> loaded =
                new Dictionary<string, KerbalSalaryEntry>(StringComparer.Ordinal);
            foreach (ConfigNode child in node.GetNodes("SALARY"))
            {
                string name = child.GetValue("name");
                int parsedLevel;
                bool earning, dead;
                if (string.IsNullOrEmpty(name) || loaded.ContainsKey(name)
                    || !int.TryParse(child.GetValue("departureLevel"),
                        NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out parsedLevel)
                    || parsedLevel < 0
                    || !bool.TryParse(child.GetValue("earning"), out earning)
                    || !bool.TryParse(child.GetValue("dead"), out dead))
                {
                    throw new InvalidOperationException("Invalid saved Koffee salary.");
                }
                var entry = new KerbalSalaryEntry(
                    parsedLevel, Read(child, "startUT"), Read(child, "dailyRate"), earning);
                entry.LastUT = Read(child, "lastUT");
                entry.Dead = dead;
                // Read throws when the key is missing, so accrued is required on every row, even
                // when elapsedSeconds is also present.
                double legacyAccrued = Read(child, "accrued");
                // Fallback example: accrued 1000 at rate 500 gives 1000 / 500 × 21600 = 43200
                // seconds; a zero rate gives 0.
                entry.AccruedSeconds = child.HasValue("elapsedSeconds")
                    ? Read(child, "elapsedSeconds")
                    : entry.DailyRate > 0
                        ? legacyAccrued / entry.DailyRate * 21600
                        : 0;
                // A row is rejected if lastUT lies before startUT, or if it is dead but still
                // earning or holds any accrued amount.
                if (!KerbalSalaryEntry.Valid(entry.AccruedSeconds)
                    || entry.LastUT < entry.StartUT
                    || dead && (earning || legacyAccrued != 0
                        || entry.AccruedSeconds != 0))
                {
                    throw new InvalidOperationException(
                        "Invalid saved Koffee salary interval.");
                }
                loaded.Add(name, entry);
            }
            Entries.Clear();
            foreach (var item in loaded)
            {
                Entries.Add(item.Key, item.Value);
            }
        }
        private static void Number(ConfigNode node, string key, double value)
        {
            node.AddValue(key, value.ToString(
                "R", CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Rejects missing, unparsable, non-finite and negative values alike by throwing.
        /// </summary>
        private static double Read(ConfigNode node, string key)
        {
            double value;
            if (!double.TryParse(
                node.GetValue(key), NumberStyles.Float,
                CultureInfo.InvariantCulture, out value)
                || !KerbalSalaryEntry.Valid(value))
            {
                throw new InvalidOperationException("Invalid saved Koffee salary " + key);
            }
            return value;
        }
    }
    /// <summary>
    /// Scenario bridge rooted in KerbalSalary's current-save scope. It uses live
    /// KSP crew and roster objects, so the pure ledger model above stays testable.
    /// </summary>
    [KSPScenario(
        ScenarioCreationOptions.AddToAllGames,
        GameScenes.FLIGHT, GameScenes.SPACECENTER, GameScenes.TRACKSTATION)]
    public sealed class KerbalSalaryScenario : ScenarioModule
    {
        /// <summary>
        /// The most recently awakened instance. Current hands it out only while its game is still
        /// the current game, so handlers left over from another game do nothing.
        /// </summary>
        private static KerbalSalaryScenario current;
        private static KerbalSalaryScenario Current
        {
            get
            {
                return current != null && current.game == HighLogic.CurrentGame
                    ? current : null;
            }
        }
        private Game game;
        /// <summary>
        /// Vessels whose recovery is being settled; adding fails if the same vessel arrives again
        /// during settlement.
        /// </summary>
        private readonly HashSet<ProtoVessel> recovering = new HashSet<ProtoVessel>();
        private readonly KerbalSalaryLedger ledger = new KerbalSalaryLedger();
        /// <summary>
        /// The UT at which Update next polls the roster; 0 after a load.
        /// </summary>
        private double nextObservation;
        private KoffeeGameParameters Settings
        {
            get { return game.Parameters.CustomParams<KoffeeGameParameters>(); }
        }
        /// <summary>
        /// Salaries run only in Career mode with the setting switched on.
        /// </summary>
        private bool Enabled
        {
            get { return game != null && game.Mode == Game.Modes.CAREER && Settings.SalaryEnabled; }
        }
        /// <summary>
        /// Each instance subscribes here and unsubscribes in OnDestroy; only the Current instance
        /// acts on events.
        /// </summary>
        public override void OnAwake()
        {
            base.OnAwake(); game = HighLogic.CurrentGame; current = this;
            GameEvents.onLaunch.Add(Launched);
            GameEvents.onCrewKilled.Add(Killed);
            GameEvents.onVesselRecoveryProcessingComplete.Add(Recovered);
            GameEvents.onKerbalNameChanged.Add(Renamed);
        }
        public void OnDestroy()
        {
            GameEvents.onLaunch.Remove(Launched);
            GameEvents.onCrewKilled.Remove(Killed);
            GameEvents.onVesselRecoveryProcessingComplete.Remove(Recovered);
            GameEvents.onKerbalNameChanged.Remove(Renamed);
            if (current == this)
            {
                current = null;
            }
        }
        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            // May throw on a malformed SALARY row, leaving the previously held entries in place.
            ledger.Load(node);
            DiscardExcludedSalaries();
            // Makes the next Update poll immediately for any non-negative UT.
            nextObservation = 0;
        }
        public override void OnSave(ConfigNode node)
        {
            // Only the live instance banks time up to the save instant, so the saved seconds
            // include the time up to the save.
            base.OnSave(node); DiscardExcludedSalaries();
            if (Current == this)
            {
                ledger.SetEnabled(Enabled, Planetarium.GetUniversalTime());
            }
            ledger.Save(node);
        }
        /// <summary>
        /// Banks time under the old setting before switching every entry to the new one.
        /// </summary>
        internal static void SettingsChanged(double now)
        {
            if (Current != null)
            {
                Current.ledger.SetEnabled(Current.Enabled, now);
            }
        }
        // No active Koffee save, roster entry, or valid ledger row yields no
        // gross for the resolver.
        internal static bool TryRead(string name, out double amount,
            out double dailyRate, out int level)
        {
            // Returns false outside Career, for names missing from the roster, for non-crew
            // kerbals and for dead or absent entries. Checking a non-crew kerbal also deletes its
            // entry. The amount is the rounded-up days times the rate at the current UT.
            amount = dailyRate = 0; level = 0;
            KerbalSalaryScenario s = Current;
            ProtoCrewMember crew;
            KerbalSalaryEntry entry;
            if (s == null || s.game == null || s.game.Mode != Game.Modes.CAREER
                || s.ExcludeFromSalary(crew = s.game.CrewRoster?.Kerbals()
                    .FirstOrDefault(c => c.name == name))
                || !s.ledger.Entries.TryGetValue(name, out entry) || entry.Dead)
            {
                return false;
            }
            amount = entry.Amount(Planetarium.GetUniversalTime());
            dailyRate = entry.DailyRate; level = entry.DepartureLevel; return true;
        }
        private bool ExcludeFromSalary(ProtoCrewMember crew)
        {
            // Excludes the kerbal without deleting anything, since no name is available to remove.
            if (crew == null)
            {
                // A renamed singleton is observed after the roster move, where
                // only the pre-rename ledger key can prove its exclusion.
                return true;
            }
            if (crew.type == ProtoCrewMember.KerbalType.Crew)
            {
                return false;
            }
            // Any roster type other than Crew has its entry deleted as a side effect of the check.
            ledger.Entries.Remove(crew.name);
            return true;
        }

        private void DiscardExcludedSalaries()
        {
            foreach (ProtoCrewMember crew in game?.CrewRoster?.Kerbals()
                ?? Enumerable.Empty<ProtoCrewMember>())
            {
                ExcludeFromSalary(crew);
            }
        }

        /// <summary>
        /// Rate = base + per-level × level, for example 100 + 50 × 2 = 200. Because Start keeps
        /// existing entries, a kerbal already on payroll keeps its original rate and start.
        /// </summary>
        private void BeginMission(ProtoCrewMember crew, double now)
        {
            if (ExcludeFromSalary(crew)
                || crew.rosterStatus == ProtoCrewMember.RosterStatus.Dead)
            {
                return;
            }
            ledger.Start(crew.name, crew.experienceLevel, now,
                Settings.SalaryBaseValue
                    + Settings.SalaryPerLevelValue * crew.experienceLevel, Enabled);
        }
        private void Launched(EventReport report)
        {
            if (Current != this || game == null || game.Mode != Game.Modes.CAREER)
            {
                return;
            }
            // Falls back to the active vessel when the report names no origin vessel.
            Vessel vessel = report?.origin?.vessel ?? FlightGlobals.ActiveVessel;
            if (vessel == null)
            {
                return;
            }
            // A launch start is an authenticated reissue for a former living
            // token, not a corpse revival.
            foreach (ProtoCrewMember crew in vessel.GetVesselCrew())
            {
                KerbalSalaryEntry entry;
                // A living kerbal's dead tombstone is removed first; otherwise Start would see the
                // existing name and open nothing.
                if (crew.rosterStatus != ProtoCrewMember.RosterStatus.Dead
                    && ledger.Entries.TryGetValue(crew.name, out entry)
                    && entry.Dead) { ledger.Entries.Remove(crew.name); }
                BeginMission(crew, Planetarium.GetUniversalTime());
            }
        }
        public void Update()
        {
            if (Current != this || game == null || game.Mode != Game.Modes.CAREER
                || HighLogic.LoadedSceneIsFlight && !FlightGlobals.ready)
            {
                return;
            }
            double now = Planetarium.GetUniversalTime();
            // Skips polls when now lies in [next-1, next). With next at 101, now 100.5 skips and
            // now 101 polls; a jump back below 100, for example to 50, polls at once.
            if (now < nextObservation && now >= nextObservation - 1)
            {
                return;
            }
            nextObservation = now + 1; // observation cadence; never pay rate
            foreach (ProtoCrewMember crew in game.CrewRoster?.Kerbals()
                ?? Enumerable.Empty<ProtoCrewMember>())
            {
                // Polling catches deaths that no kill event reported.
                if (!ExcludeFromSalary(crew)
                    && crew.rosterStatus == ProtoCrewMember.RosterStatus.Dead
                    && ledger.Entries.ContainsKey(crew.name))
                {
                    Death(crew.name);
                }
            }
            // Also banks elapsed time on every poll.
            ledger.SetEnabled(Enabled, now);
        }
        private void Killed(EventReport report)
        {
            if (Current != this || game == null || game.Mode != Game.Modes.CAREER
                || report == null)
            {
                return;
            }
            ProtoCrewMember crew =
                game.CrewRoster?.Kerbals().FirstOrDefault(c => c.name == report.sender);
            if (crew == null || ExcludeFromSalary(crew)) { return; }
            // A kill without the ordinary departure settlement trigger still
            // terminates payroll immediately; no future tick becomes a payment.
            ledger.Start(crew.name, crew.experienceLevel,
                Planetarium.GetUniversalTime(), 0, false);
            Death(crew.name);
        }
        /// <summary>
        /// Does nothing if the entry is missing or already dead, so the penalty is applied at most
        /// once.
        /// </summary>
        private void Death(string name)
        {
            if (!ledger.Die(name))
            {
                return;
            }
            // Reputation is lost only while salaries are enabled; neither
            // setting pays out the forfeited salary.
            if (Enabled && Reputation.Instance != null)
            {
                float reputation = Reputation.Instance.reputation;
                // Subtracts 5% of the magnitude, so reputation always falls: 200 becomes 190, and
                // -100 becomes -105.
                Reputation.Instance.SetReputation(
                    reputation - Math.Abs(reputation) * 0.05f,
                    TransactionReasons.VesselLoss);
            }
            Debug.Log("[Koffee] Salary forfeited on death: " + name);
        }
        private void Recovered(
            ProtoVessel vessel, MissionRecoveryDialog dialog, float recoveryFactor)
        {
            if (vessel == null || !recovering.Add(vessel))
            {
                return; // KSP's stock recovery event can re-enter this handler.
            }
            try { Settle(vessel, dialog); }
            finally { recovering.Remove(vessel); }
        }
        private void Settle(ProtoVessel vessel, MissionRecoveryDialog dialog)
        {
            if (Current != this || vessel == null || game == null
                || game.Mode != Game.Modes.CAREER)
            {
                return;
            }
            // Finds the body from the vessel's orbit snapshot reference index and compares it by
            // name.
            CelestialBody body = FlightGlobals.Bodies.FirstOrDefault(
                b => b.flightGlobalsIndex == vessel.orbitSnapShot?.ReferenceBodyIndex);
            if (body == null || body.bodyName != "Kerbin")
            {
                // Suborbital and other retained returns keep their salary, as
                // orbital decay/reentry does. Only Kerbin recovery settles it.
                return;
            }
            var receipt = new SalaryRecoveryReceipt();
            double now = Planetarium.GetUniversalTime();
            foreach (ProtoCrewMember crew in vessel.GetVesselCrew())
            {
                KerbalSalaryEntry e;
                if (ExcludeFromSalary(crew)
                    || !ledger.Entries.TryGetValue(crew.name, out e) || e.Dead)
                {
                    continue;
                }
                if (crew.rosterStatus == ProtoCrewMember.RosterStatus.Dead)
                {
                    // Terminate the record without paying any salary.
                    // Reputation uses the current setting; no funds do.
                    Death(crew.name);
                    continue;
                }
                // With salaries enabled but no funding system, the entry is kept so a later
                // recovery can settle it.
                if (Enabled && Funding.Instance == null)
                {
                    continue;
                }
                // With salaries disabled, the entry is dropped without any charge.
                if (Enabled)
                {
                    receipt.Crew.Add(new SalaryRecoveryRow(crew.name, e.Days(now),
                        e.DailyRate, e.Amount(now)));
                }
                else
                {
                    ledger.Entries.Remove(crew.name);
                    Debug.Log("[Koffee] Salary cleared while disabled: " + crew.name);
                }
            }
            if (receipt.Crew.Count == 0)
            {
                return;
            }
            // Each entry is removed before its charge, so a row is never charged twice even if a
            // capture is not observed.
            bool allCharged = true;
            foreach (SalaryRecoveryRow row in receipt.Crew)
            {
                ledger.Entries.Remove(row.Name);
                bool chargeObserved = true;
                // A zero salary skips the charge and counts as observed.
                row.Charged = row.Salary == 0 ? 0
                    : SalaryPaymentCapture.Charge(row.Salary, out chargeObserved);
                allCharged &= chargeObserved;
                Debug.Log("[Koffee] Salary settled on Kerbin recovery: " + row.Name
                    + " = " + row.Charged);
            }
            if (!allCharged) { Debug.LogWarning(
                "[Koffee] Salary paid; effective currency capture unavailable, receipt omitted."); }
            // The dialog's total always reflects funds after the charges; the receipt is attached
            // only when every charge was observed.
            if (dialog != null) { dialog.totalFunds = Funding.Instance.Funds; }
            if (dialog != null && allCharged)
            {
                receipt.RecoveredFunds = dialog.fundsEarned;
                receipt.NetFunds = receipt.RecoveredFunds - receipt.Charged;
                receipt.TotalFunds = Funding.Instance.Funds;
                SalaryRecoveryUI.Attach(dialog, receipt);
            }
        }
        /// <summary>
        /// Only the current instance renames; a collision with an existing name throws from the
        /// ledger.
        /// </summary>
        private void Renamed(ProtoCrewMember crew, string oldName, string newName)
        {
            if (Current == this) { ledger.Rename(oldName, newName); }
        }
    }
}
