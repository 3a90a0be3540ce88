/*
 * Holds the Komfort difficulty settings shown on the game's settings screen. It also keeps a
 * history of earlier settings, so a past time can be evaluated with the options that applied then.
 * Accept copies an older instance's history and, when the settings changed, closes an interval at
 * the change time. At and NextBoundary read that history, and OnSave and OnLoad persist it as
 * KOMFORT_INTERVAL nodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace TalbeRel.Koffee
{
    public sealed class KomfortGameParameters : GameParameters.CustomParameterNode
    {
        [GameParameters.CustomParameterUI("#Koffee_Komfort_Enable",
            toolTip = "#Koffee_Komfort_EnableHelp", autoPersistance = true)]
        public bool SystemEnabled { get; set; } = true;

        /// <summary>
        /// Kept as a string because the UI offers it as a list choice; Current reads its single
        /// digit as the seat count.
        /// </summary>
        private string seats = "3";
        private static readonly string[] choices = { "1", "2", "3", "4", "5", "6" };
        /// <summary>
        /// Intervals ordered by non-decreasing Until, each holding the options that applied before
        /// its Until time; Current applies after the last one.
        /// </summary>
        private readonly List<Interval> history = new List<Interval>();

        [GameParameters.CustomParameterUI("#Koffee_Komfort_Seats",
            toolTip = "#Koffee_Komfort_SeatsHelp", autoPersistance = true)]
        public string SeatsPerKerbal
        {
            get { return seats; }
            // A value outside the six choices is ignored and the old one stays, so seats always
            // holds one digit from 1 to 6.
            set { if (Array.IndexOf(choices, value) >= 0) seats = value; }
        }

        [GameParameters.CustomParameterUI("#Koffee_Komfort_Labs",
            toolTip = "#Koffee_Komfort_LabsHelp", autoPersistance = true)]
        public bool LaboratorySeats { get; set; } = true;

        public override string Title { get { return KSP.Localization.Localizer.Format("#Koffee_Komfort_Settings"); } }
        public override string Section { get { return "Koffee"; } }
        public override string DisplaySection { get { return "Koffee"; } }
        public override int SectionOrder { get { return 1; } }
        public override GameParameters.GameMode GameMode
        {
            get { return GameParameters.GameMode.SANDBOX | GameParameters.GameMode.CAREER | GameParameters.GameMode.SCIENCE | GameParameters.GameMode.MISSION; }
        }
        public override bool HasPresets { get { return false; } }

        public override IList ValidValues(MemberInfo member)
        {
            // Gives the seat dropdown its six choices; every other member uses the base list.
            return member.Name == "SeatsPerKerbal" ? Array.AsReadOnly(choices) : base.ValidValues(member);
        }

        public override bool Interactible(MemberInfo member, GameParameters parameters)
        {
            // While the system is off, only its own toggle stays editable.
            return member.Name == "SystemEnabled" || SystemEnabled;
        }

        /// <summary>
        /// seats[0] - '0' turns the digit character into its number, e.g. '4' becomes 4.
        /// </summary>
        internal KomfortOptions Current { get { return new KomfortOptions(SystemEnabled, seats[0] - '0', LaboratorySeats); } }
        internal void Accept(KomfortGameParameters previous, double ut)
        {
            // Rejects a time that fails ScientistLevelHistory.Time or lies before the last
            // recorded boundary, so intervals stay ordered; an equal time is allowed.
            if (!ScientistLevelHistory.Time(ut) || (previous.history.Count > 0 && ut < previous.history[previous.history.Count - 1].Until))
                throw new InvalidOperationException("Invalid Komfort acceptance time.");
            history.Clear();
            history.AddRange(previous.history);
            // The closed interval stores the previous options, which ruled up to ut; unchanged
            // settings add no interval.
            if (!Current.Equals(previous.Current)) history.Add(new Interval(ut, previous.Current));
        }

        internal KomfortOptions At(double ut)
        {
            // Returns the options of the first interval ending after ut. With intervals (100, A)
            // and (200, B), ut 50 gives A, 150 gives B, and 250 falls through to Current.
            foreach (Interval interval in history) if (ut < interval.Until) return interval.Options;
            return Current;
        }

        internal double NextBoundary(double ut)
        {
            // Same scan as At, but returns the UT at which the options for ut next change, or
            // infinity when no later change is recorded.
            foreach (Interval interval in history) if (ut < interval.Until) return interval.Until;
            return double.PositiveInfinity;
        }

        public override void OnSave(ConfigNode node)
        {
            foreach (Interval interval in history)
            {
                ConfigNode child = node.AddNode("KOMFORT_INTERVAL");
                // R format with invariant culture so the saved time parses back to the same
                // double.
                child.AddValue("untilUT", interval.Until.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                child.AddValue("enabled", interval.Options.Enabled.ToString());
                child.AddValue("seats", interval.Options.Seats.ToString(System.Globalization.CultureInfo.InvariantCulture));
                child.AddValue("labs", interval.Options.Labs.ToString());
            }
        }

        public override void OnLoad(ConfigNode node)
        {
            // Cleared first so a load replaces the history rather than extending it.
            history.Clear();
            foreach (ConfigNode child in node.GetNodes("KOMFORT_INTERVAL"))
            {
                double until; bool enabled, labs; int parsedSeats;
                // Any unparsable field, a seat count outside 1 to 6, a time failing
                // ScientistLevelHistory.Time or an out-of-order time aborts the whole load with an
                // exception rather than skipping the node.
                if (!double.TryParse(child.GetValue("untilUT"), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out until) || !ScientistLevelHistory.Time(until) ||
                    !bool.TryParse(child.GetValue("enabled"), out enabled) ||
                    !int.TryParse(child.GetValue("seats"), out parsedSeats) || parsedSeats < 1 || parsedSeats > 6 ||
                    !bool.TryParse(child.GetValue("labs"), out labs) ||
                    (history.Count > 0 && until < history[history.Count - 1].Until))
                    throw new InvalidOperationException("Invalid Komfort interval history.");
                history.Add(new Interval(until, new KomfortOptions(enabled, parsedSeats, labs)));
            }
        }

        /// <summary>
        /// One closed span of settings: Options held until the UT in Until.
        /// </summary>
        private readonly struct Interval
        {
            internal readonly double Until;
            internal readonly KomfortOptions Options;
            internal Interval(double until, KomfortOptions options) { Until = until; Options = options; }
        }
    }
}
