/*
 * Deadly mode settings, kept with a history of past settings so earlier spans of time are judged
 * by the options in force then. Accept carries the history over from the previous parameters and
 * closes an interval whenever the options change. At and NextBoundary look up that history. OnSave
 * and OnLoad persist it as DEADLY_INTERVAL nodes. Malformed nodes are kept unchanged, and while
 * any exist the mode reports itself disabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;

namespace TalbeRel.Koffee
{
    public sealed class DeadlyGameParameters : GameParameters.CustomParameterNode
    {
        /// <summary>
        /// Set when any stored interval is rejected on load; it forces Current and At to report the
        /// mode as disabled.
        /// </summary>
        bool invalidHistory;

        public override string Title => KSP.Localization.Localizer.Format("#Koffee_Deadly_Settings");
        public override string Section => "Koffee";
        public override string DisplaySection => "Koffee";
        public override int SectionOrder => 2;
        public override GameParameters.GameMode GameMode => GameParameters.GameMode.ANY;
        public override bool HasPresets => false;

        [GameParameters.CustomParameterUI("#Koffee_Deadly_Enable", toolTip = "#Koffee_Health_EnableHelp",
            autoPersistance = true)]
        public bool DeadlyEnabled { get; set; } = false;

        int hours = 12;
        public int AutonomyHours
        {
            get { return hours; }
            // Values outside 1 to 168 are ignored, and the previous value is kept.
            set { if (value >= 1 && value <= 168) hours = value; }
        }

        [GameParameters.CustomStringParameterUI("#Koffee_Health_Duration", lines = 2,
            autoPersistance = false)]
        public string Duration
        {
            get
            {
                var text = KSP.Localization.Localizer.Format("#Koffee_Health_DurationValue");
                if (invalidHistory) text += "\n" + KSP.Localization.Localizer.Format("#Koffee_Deadly_InvalidHistory");
                return text;
            }
            set { }
        }

        /// <summary>
        /// Each key is the UT up to which its options applied, and keys never decrease.
        /// </summary>
        readonly List<KeyValuePair<double, DeadlyOptions>> history = new List<KeyValuePair<double, DeadlyOptions>>();
        /// <summary>
        /// Rejected interval nodes are kept so OnSave writes them back unchanged.
        /// </summary>
        readonly List<ConfigNode> opaque = new List<ConfigNode>();

        public override bool Interactible(MemberInfo member, GameParameters parameters)
        {
            return member.Name != nameof(Duration);
        }

        /// <summary>
        /// Twelve hours gives 43200 autonomy seconds.
        /// </summary>
        internal DeadlyOptions Current { get { return new DeadlyOptions(DeadlyEnabled && !invalidHistory, hours * 3600d); } }

        /// <summary>
        /// Throws if ut fails the Time check or falls before the last boundary. Otherwise it copies
        /// the history, then appends an interval ending at ut with the old options, but only if
        /// they differ from the new ones.
        /// </summary>
        internal void Accept(DeadlyGameParameters previous, double ut)
        {
            if (!ScientistLevelHistory.Time(ut) ||
                (previous.history.Count > 0 && ut < previous.history[previous.history.Count - 1].Key))
                throw new InvalidOperationException("Invalid Deadly acceptance time.");
            history.Clear();
            history.AddRange(previous.history);
            opaque.Clear();
            opaque.AddRange(previous.opaque.Select(n => n.CreateCopy()));
            invalidHistory = previous.invalidHistory;
            if (!Current.Equals(previous.Current)) history.Add(new KeyValuePair<double, DeadlyOptions>(ut, previous.Current));
        }

        /// <summary>
        /// Returns the options of the first interval that ends after ut: with one entry ending at
        /// 1000, At(500) gives that entry and At(1000) gives Current.
        /// </summary>
        internal DeadlyOptions At(double ut)
        {
            if (invalidHistory) return new DeadlyOptions(false, hours * 3600d);
            foreach (var entry in history) if (ut < entry.Key) return entry.Value;
            return Current;
        }

        internal double NextBoundary(double ut)
        {
            foreach (var entry in history) if (ut < entry.Key) return entry.Key;
            // No later boundary means the current options hold from here on.
            return double.PositiveInfinity;
        }

        public override void OnSave(ConfigNode node)
        {
            foreach (var entry in history)
            {
                var child = node.AddNode("DEADLY_INTERVAL");
                child.AddValue("untilUT", entry.Key.ToString("R", CultureInfo.InvariantCulture));
                child.AddValue("enabled", entry.Value.Enabled.ToString());
                child.AddValue("seconds", entry.Value.AutonomySeconds.ToString("R", CultureInfo.InvariantCulture));
            }
            foreach (var value in opaque) node.AddNode(value.CreateCopy());
        }

        public override void OnLoad(ConfigNode node)
        {
            history.Clear();
            opaque.Clear();
            invalidHistory = false;
            foreach (var child in node.GetNodes("DEADLY_INTERVAL"))
            {
                double ut, seconds;
                bool enabled;
                // A node is rejected if any value is missing or repeated or fails to parse. It is
                // also rejected if the time fails the Time check, the duration is invalid, or the
                // time falls before the last accepted boundary.
                if (child.GetValues("untilUT").Length != 1 || child.GetValues("enabled").Length != 1 || child.GetValues("seconds").Length != 1 ||
                    !double.TryParse(child.GetValue("untilUT"), NumberStyles.Float, CultureInfo.InvariantCulture, out ut) || !ScientistLevelHistory.Time(ut) ||
                    !bool.TryParse(child.GetValue("enabled"), out enabled) || !double.TryParse(child.GetValue("seconds"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out seconds) || !DeadlyOptions.ValidDuration(seconds) ||
                    (history.Count > 0 && ut < history[history.Count - 1].Key))
                {
                    invalidHistory = true;
                    opaque.Add(child.CreateCopy());
                }
                else history.Add(new KeyValuePair<double, DeadlyOptions>(ut, new DeadlyOptions(enabled, seconds)));
            }
        }
    }

    internal readonly struct DeadlyOptions : IEquatable<DeadlyOptions>
    {
        internal readonly bool Enabled;
        internal readonly double AutonomySeconds;
        /// <summary>
        /// An invalid duration falls back to 43200 seconds, which is twelve hours.
        /// </summary>
        internal DeadlyOptions(bool enabled, double seconds) { Enabled = enabled; AutonomySeconds = ValidDuration(seconds) ? seconds : 43200d; }
        /// <summary>
        /// Accepts whole hours from 1 to 168, given in seconds.
        /// </summary>
        internal static bool ValidDuration(double seconds) { return seconds >= 3600d && seconds <= 604800d && seconds % 3600d == 0d; }
        /// <summary>
        /// Durations are compared exactly, so any change of hours counts as a change of options.
        /// </summary>
        public bool Equals(DeadlyOptions other) { return Enabled == other.Enabled && AutonomySeconds == other.AutonomySeconds; }
    }
}
