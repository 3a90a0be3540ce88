/*
 * Records, per scientist, the UTs at which an effective level from 0 to 5 took hold, and splits a
 * UT interval into constant-level segments so research time can be priced at each level's rate.
 * ScientistLevelHistory keeps an ordered boundary list plus the last observed UT. Observe appends
 * boundaries as levels are seen, and TryGetSegments refuses any interval that overlaps a stretch
 * where the level was not captured. ScientistLevelPersistence owns one history per kerbal name.
 * Its Observe and TryGetSegments do nothing and Save throws until Load has run. Save writes
 * histories back into copies of the loaded nodes, so ambiguous or unreadable entries survive as
 * they were.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// One level change: Level holds from UT onward. When KnownThroughUT is below UT, the level
    /// between those two UTs is unknown, because the change was only noticed after the fact.
    /// </summary>
    readonly struct ScientistLevelBoundary
    {
        internal double UT { get; }
        internal int Level { get; }

        // Last UT at which the previous level is known to have held.
        internal double KnownThroughUT { get; }

        internal ScientistLevelBoundary(double ut, int level, double knownThroughUT)
        {
            UT = ut;
            Level = level;
            KnownThroughUT = knownThroughUT;
        }
    }

    /// <summary>
    /// A stretch from StartUT to EndUT at a single level; RatePerHour passes the scientist's
    /// affinity and this level to the shared research rate formula.
    /// </summary>
    readonly struct ScientistLevelSegment
    {
        internal double StartUT { get; }
        internal double EndUT { get; }
        internal int Level { get; }
        internal double Seconds => EndUT - StartUT;
        internal double RatePerHour(int affinity) =>
            StationResearchMath.RatePerHour(affinity, Level);

        internal ScientistLevelSegment(double start, double end, int level)
        {
            StartUT = start;
            EndUT = end;
            Level = level;
        }
    }

    /// <summary>
    /// Ordered level boundaries for one scientist. The constructor enforces at least one boundary,
    /// non-decreasing UTs and levels 0 to 5. Each KnownThroughUT must lie between the previous
    /// boundary's UT and its own UT, and the first boundary must have no gap.
    /// </summary>
    sealed class ScientistLevelHistory
    {
        readonly List<ScientistLevelBoundary> boundaries;

        internal IReadOnlyList<ScientistLevelBoundary> Boundaries => boundaries.AsReadOnly();
        /// <summary>
        /// Latest UT any observation reached, whether or not the level changed; later observations
        /// may not go back before it.
        /// </summary>
        internal double LastObservedUT { get; private set; }
        internal int CurrentLevel => boundaries[boundaries.Count - 1].Level;

        /// <summary>
        /// A fresh history has no gap: the level is known from ut itself.
        /// </summary>
        internal ScientistLevelHistory(int level, double ut)
            : this(new[] { new ScientistLevelBoundary(ut, level, ut) }, ut) { }

        internal ScientistLevelHistory(
            IEnumerable<ScientistLevelBoundary> entries, double lastObservedUT)
        {
            if (entries == null) throw new ArgumentNullException("entries");
            // Copied before validation, so later changes to the caller's sequence do not reach
            // this history.
            boundaries = new List<ScientistLevelBoundary>(entries);
            if (boundaries.Count == 0 || !Time(lastObservedUT))
                throw new ArgumentException("Invalid level history.");
            for (int i = 0; i < boundaries.Count; i++)
            {
                ScientistLevelBoundary boundary = boundaries[i];
                if (!Time(boundary.UT) || !Time(boundary.KnownThroughUT) ||
                    boundary.Level < 0 || boundary.Level > 5 ||
                    boundary.KnownThroughUT > boundary.UT ||
                    (i == 0 && boundary.KnownThroughUT != boundary.UT) ||
                    (i > 0 && (boundary.UT < boundaries[i - 1].UT ||
                        boundary.KnownThroughUT < boundaries[i - 1].UT)))
                    throw new ArgumentException("Invalid level boundary.");
            }
            // The current level is only observed from its boundary on, so the last observation
            // cannot precede it.
            if (lastObservedUT < boundaries[boundaries.Count - 1].UT)
                throw new ArgumentException("Observation precedes level history.");
            LastObservedUT = lastObservedUT;
        }

        /// <summary>
        /// Returns Rejected and changes nothing for an out-of-range level, an invalid UT, or a UT
        /// earlier than LastObservedUT. With effectiveEvent, a new level is pinned at ut. Without
        /// it, the old level is known only through LastObservedUT, and the span up to ut becomes a
        /// gap. Example: last observed 100, level 2 seen at 150 without an event gives boundary
        /// (150, 2, known through 100) and Gap; seen at 100 instead, it gives Changed.
        /// </summary>
        internal ScientistLevelObservation Observe(
            int level, double ut, bool effectiveEvent)
        {
            if (level < 0 || level > 5 || !Time(ut) || ut < LastObservedUT)
                return ScientistLevelObservation.Rejected;
            ScientistLevelObservation result = ScientistLevelObservation.Unchanged;
            if (level != CurrentLevel)
            {
                boundaries.Add(new ScientistLevelBoundary(
                    ut, level, effectiveEvent ? ut : LastObservedUT));
                result = effectiveEvent || ut == LastObservedUT
                    ? ScientistLevelObservation.Changed
                    : ScientistLevelObservation.Gap;
            }
            // Advances even when the level is unchanged, which extends how far the current level
            // is confirmed.
            LastObservedUT = ut;
            return result;
        }

        /// <summary>
        /// Each boundary's level covers from its UT to the next boundary's KnownThroughUT, or to
        /// end for the last one, clipped to start and end. The call fails if start precedes the
        /// first boundary or the interval reaches into a gap. The last level runs to end even past
        /// LastObservedUT.
        /// </summary>
        internal bool TryGetSegments(
            double start, double end, out IReadOnlyList<ScientistLevelSegment> segments)
        {
            segments = Array.Empty<ScientistLevelSegment>();
            if (!Time(start) || !Time(end) || end < start ||
                start < boundaries[0].UT)
                return false;
            // An empty interval succeeds with no segments.
            if (start == end)
                return true;
            var result = new List<ScientistLevelSegment>();
            for (int i = 0; i < boundaries.Count; i++)
            {
                ScientistLevelBoundary boundary = boundaries[i];
                double subsequentStart = i + 1 < boundaries.Count
                    ? boundaries[i + 1].KnownThroughUT
                    : end;
                // A gap lies between the next boundary's KnownThroughUT and its UT, and any
                // overlap fails the whole query. Example: boundaries (0, level 1) and (100, level
                // 2, known through 80). Querying 50 to 150 fails, 0 to 80 gives one level-1
                // segment, and 100 to 150 gives one level-2 segment.
                if (i + 1 < boundaries.Count && subsequentStart < boundaries[i + 1].UT &&
                    start < boundaries[i + 1].UT && end > subsequentStart)
                    return false;
                double segmentStart = Math.Max(start, boundary.UT);
                double segmentEnd = Math.Min(end, subsequentStart);
                // Drops boundaries outside the interval and zero-length pieces.
                if (segmentEnd > segmentStart)
                    result.Add(new ScientistLevelSegment(
                        segmentStart, segmentEnd, boundary.Level));
            }
            segments = result.AsReadOnly();
            return true;
        }

        /// <summary>
        /// A valid UT is finite and non-negative.
        /// </summary>
        internal static bool Time(double ut) =>
            !double.IsNaN(ut) && !double.IsInfinity(ut) && ut >= 0;
    }

    sealed class ScientistLevelPersistence
    {
        internal const string NodeName = "SCIENTIST_LEVEL_HISTORY";

        /// <summary>
        /// Keyed by exact, case-sensitive kerbal name.
        /// </summary>
        readonly Dictionary<string, ScientistLevelHistory> histories =
            new Dictionary<string, ScientistLevelHistory>(StringComparer.Ordinal);
        /// <summary>
        /// Names from ambiguous, unreadable or duplicate nodes. They are never tracked or
        /// rewritten, so Save keeps their nodes as loaded.
        /// </summary>
        readonly HashSet<string> blocked = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Deep copies of every loaded node, replayed in the same order by Save.
        /// </summary>
        ConfigNode[] originals = Array.Empty<ConfigNode>();
        /// <summary>
        /// Set when a node had no non-empty name; while set, Observe creates no history for a name
        /// it doesn't already track.
        /// </summary>
        bool unidentified;
        bool loaded;

        /// <summary>
        /// Resets all state before reading. A node is accepted only if it has exactly one non-empty
        /// kerbalName, reads cleanly and is the first for that name. Each rejected node adds one
        /// warning.
        /// </summary>
        internal IReadOnlyList<string> Load(ConfigNode root)
        {
            histories.Clear();
            blocked.Clear();
            unidentified = false;
            loaded = false;
            originals = root.GetNodes(NodeName).Select(node => node.CreateCopy()).ToArray();
            var warnings = new List<string>();
            foreach (ConfigNode node in originals)
            {
                string[] names = node.GetValues("kerbalName");
                if (names.Length != 1 || string.IsNullOrEmpty(names[0]))
                {
                    foreach (string name in names.Where(name => !string.IsNullOrEmpty(name)))
                        blocked.Add(name);
                    if (!names.Any(name => !string.IsNullOrEmpty(name)))
                        unidentified = true;
                    warnings.Add("Ambiguous scientist level history identity; original retained.");
                    continue;
                }
                string identity = names[0];
                if (histories.ContainsKey(identity) || !TryRead(node, out ScientistLevelHistory history))
                {
                    blocked.Add(identity);
                    warnings.Add("Invalid, duplicate or unsupported level history for '" +
                        identity + "'; original retained.");
                    continue;
                }
                histories.Add(identity, history);
            }
            // A name rejected by any node is dropped even if an earlier node for it was accepted,
            // so a duplicate removes every copy.
            foreach (string identity in blocked) histories.Remove(identity);
            loaded = true;
            return warnings;
        }

        /// <summary>
        /// Handles a game loaded at a UT earlier than the history already reached. Boundaries after
        /// ut are dropped, the history's observation restarts at ut, and a warning is returned. Any
        /// other case is an ordinary observation without an effective event.
        /// </summary>
        internal string ObserveLoaded(string name, int level, double ut)
        {
            if (loaded && level >= 0 && level <= 5 && ScientistLevelHistory.Time(ut) &&
                histories.TryGetValue(name, out ScientistLevelHistory history) &&
                history.LastObservedUT > ut)
            {
                var extended = history.Boundaries.TakeWhile(boundary => boundary.UT <= ut)
                    .ToList();
                // Every boundary lay after ut, so the history restarts at ut with no gap.
                if (extended.Count == 0)
                    extended.Add(new ScientistLevelBoundary(ut, level, ut));
                else
                {
                    ScientistLevelBoundary last = extended[extended.Count - 1];
                    // When a later boundary was cut, its KnownThroughUT still limits how long the
                    // kept level was confirmed. If the loaded level differs, only last.UT is
                    // certain.
                    double knownThrough = extended.Count < history.Boundaries.Count
                        ? Math.Min(ut, history.Boundaries[extended.Count].KnownThroughUT)
                        : ut;
                    if (last.Level != level) knownThrough = last.UT;
                    // Adds a boundary for a new level, or for the same level to mark the
                    // unconfirmed span as a gap. Example: kept (0, level 1), cut (100, level 2,
                    // known through 80), loaded at 90 with level 1. knownThrough becomes 80, so
                    // (90, 1, 80) is added and 80 to 90 stays unknown.
                    if (last.Level != level || knownThrough < ut)
                        extended.Add(new ScientistLevelBoundary(ut, level, knownThrough));
                }
                // The constructor revalidates the truncated list.
                histories[name] = new ScientistLevelHistory(extended, ut);
                return "Level history for '" + name +
                    "' extended beyond loaded game UT; future observations discarded.";
            }
            return Observe(name, level, ut, false);
        }

        /// <summary>
        /// Returns null, doing nothing, before Load, for empty or blocked names, and for untracked
        /// names while an unidentified node exists. An untracked name with valid input starts a new
        /// history. Gaps, rejections and invalid input return warning text.
        /// </summary>
        internal string Observe(
            string name, int level, double ut, bool effectiveEvent)
        {
            if (!loaded || string.IsNullOrEmpty(name) || blocked.Contains(name)) return null;
            if (!histories.TryGetValue(name, out ScientistLevelHistory history))
            {
                if (unidentified) return null;
                if (level < 0 || level > 5 || !ScientistLevelHistory.Time(ut))
                    return "Invalid effective level or UT for '" + name + "'; no history created.";
                histories.Add(name, new ScientistLevelHistory(level, ut));
                return null;
            }
            ScientistLevelObservation result = history.Observe(level, ut, effectiveEvent);
            if (result == ScientistLevelObservation.Gap)
                return "Level changed without a captured event for '" + name +
                    "'; uncertain interval excluded.";
            if (result == ScientistLevelObservation.Rejected)
                return "Invalid level or reversed UT for '" + name + "'; history left untouched.";
            return null;
        }

        internal bool TryGetSegments(
            string name, double start, double end,
            out IReadOnlyList<ScientistLevelSegment> segments)
        {
            segments = Array.Empty<ScientistLevelSegment>();
            return loaded && name != null && histories.TryGetValue(name, out ScientistLevelHistory h) &&
                h.TryGetSegments(start, end, out segments);
        }

        /// <summary>
        /// Needs a non-null name, since it goes straight to the dictionary. True if the stock level
        /// still equals CurrentLevel or end is no later than LastObservedUT.
        /// </summary>
        internal bool CanReadUntil(string name, int stockLevel, double end)
        {
            return histories.TryGetValue(name, out ScientistLevelHistory history) &&
                (stockLevel == history.CurrentLevel || end <= history.LastObservedUT);
        }

        /// <summary>
        /// Replaces every node of this name under root. Originals come back in load order,
        /// rewritten when their name is tracked and copied unchanged otherwise. Histories with no
        /// original node then get fresh nodes.
        /// </summary>
        internal void Save(ConfigNode root)
        {
            if (!loaded) throw new InvalidOperationException(
                "Level histories must load before saving.");
            root.RemoveNodes(NodeName);
            var written = new HashSet<string>(StringComparer.Ordinal);
            foreach (ConfigNode original in originals)
            {
                string name = original.GetValue("kerbalName");
                ConfigNode copy = original.CreateCopy();
                if (name != null && histories.TryGetValue(name, out ScientistLevelHistory h))
                {
                    Write(copy, name, h);
                    written.Add(name);
                }
                root.AddNode(copy);
            }
            foreach (KeyValuePair<string, ScientistLevelHistory> pair in histories)
            {
                if (written.Contains(pair.Key)) continue;
                var node = new ConfigNode(NodeName);
                Write(node, pair.Key, pair.Value);
                root.AddNode(node);
            }
        }

        /// <summary>
        /// Needs schemaVersion exactly "1" and a single parseable lastObservedUT. Each LEVEL child
        /// needs a single ut, a single knownThroughUT and an integer level. Ordering, ranges and
        /// the need for at least one LEVEL are left to the history constructor, whose
        /// ArgumentException becomes false.
        /// </summary>
        static bool TryRead(ConfigNode node, out ScientistLevelHistory history)
        {
            history = null;
            string schema;
            double lastObserved;
            if (!Single(node, "schemaVersion", out schema) || schema != "1" ||
                !Number(node, "lastObservedUT", out lastObserved)) return false;
            var entries = new List<ScientistLevelBoundary>();
            foreach (ConfigNode boundary in node.GetNodes("LEVEL"))
            {
                double ut, knownThrough; string levelText; int level;
                if (!Number(boundary, "ut", out ut) ||
                    !Number(boundary, "knownThroughUT", out knownThrough) ||
                    !Single(boundary, "level", out levelText) ||
                    !int.TryParse(levelText, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out level)) return false;
                entries.Add(new ScientistLevelBoundary(ut, level, knownThrough));
            }
            try
            {
                history = new ScientistLevelHistory(entries, lastObserved);
                return true;
            }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Sets values in place, so other keys on the node remain. LEVEL children are rebuilt,
        /// reusing the old child at the same position when its ut and level match, which keeps
        /// extra keys on it. The "R" format keeps doubles round-trippable.
        /// </summary>
        static void Write(ConfigNode node, string name, ScientistLevelHistory history)
        {
            node.SetValue("schemaVersion", "1", true);
            node.SetValue("kerbalName", name, true);
            node.SetValue("lastObservedUT",
                history.LastObservedUT.ToString("R", CultureInfo.InvariantCulture), true);
            ConfigNode[] existing = node.GetNodes("LEVEL");
            node.RemoveNodes("LEVEL");
            for (int i = 0; i < history.Boundaries.Count; i++)
            {
                ScientistLevelBoundary boundary = history.Boundaries[i];
                ConfigNode child = i < existing.Length &&
                    Number(existing[i], "ut", out double existingUT) &&
                    existingUT == boundary.UT &&
                    existing[i].GetValue("level") == boundary.Level.ToString(CultureInfo.InvariantCulture)
                    ? existing[i].CreateCopy() : new ConfigNode("LEVEL");
                child.SetValue("ut", boundary.UT.ToString("R", CultureInfo.InvariantCulture), true);
                child.SetValue("level", boundary.Level.ToString(CultureInfo.InvariantCulture), true);
                child.SetValue("knownThroughUT",
                    boundary.KnownThroughUT.ToString("R", CultureInfo.InvariantCulture), true);
                node.AddNode(child);
            }
        }

        /// <summary>
        /// Only exactly one value counts; a missing or repeated key fails.
        /// </summary>
        static bool Single(ConfigNode node, string key, out string text)
        {
            string[] values = node.GetValues(key);
            text = values.Length == 1 ? values[0] : "";
            return values.Length == 1;
        }

        static bool Number(ConfigNode node, string key, out double number)
        {
            number = 0;
            return Single(node, key, out string text) &&
                double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }
    }
}
