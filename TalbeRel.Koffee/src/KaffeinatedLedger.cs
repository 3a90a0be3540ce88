/*
 * Keeps one Kaffeinated start time per kerbal name, with ordinal keys, and derives the remaining
 * time or the end instant from a duration the caller passes on each query. Load rebuilds the map
 * from saved records, keeping the latest start per name and dropping empty names and non-finite
 * starts; Save returns the valid records sorted by name. A second set remembers which names have
 * already been reported as expired, so TryGetRemaining raises the expired flag once per expiry
 * until SetStart, RestoreStart, Load or Clear resets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// The Kaffeinated component owns its per-kerbal flight-start ledger. The
    /// owner above this model serializes it through the ordinary KSP save;
    /// this model only names and interprets that state. When two saves contain
    /// the same name, the later start is the current observed service.
    /// </summary>
    internal sealed class KerbalKoffeeLedger
    {
        private readonly Dictionary<string, KoffeeStateRecord> records =
            new Dictionary<string, KoffeeStateRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Names whose expiry has already been reported; HashSet.Add returns true only the first
        /// time, which makes the expired flag a one-shot signal.
        /// </summary>
        private readonly HashSet<string> expiredObserved =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Returns true only while time remains. Example: start 100, duration 50, now 120 gives
        /// remaining 30; at now 150 it returns false with expired true on the first call and false
        /// on later calls. A now before the start returns false without touching the expiry flag.
        /// </summary>
        internal bool TryGetRemaining(
            string name,
            double now,
            double duration,
            out double remaining,
            out bool expired)
        {
            expired = false;
            remaining = 0.0;
            KoffeeStateRecord record;
            if (!ValidName(name) || !records.TryGetValue(name, out record))
            {
                return false;
            }
            double end = record.StartUT + duration;
            if (!ValidDuration(duration) || !ValidStart(record.StartUT)
                || !Finite(now) || now < record.StartUT)
            {
                return false;
            }
            // A start plus duration that overflows to infinity counts as expired rather than as
            // endless coverage.
            if (!Finite(end) || now >= end)
            {
                expired = expiredObserved.Add(name);
                return false;
            }
            // While a record is still active its name leaves the reported set, so the next time it
            // runs out, expiry is flagged again.
            expiredObserved.Remove(name);
            remaining = end - now;
            return true;
        }

        internal bool TryGetStart(string name, out double startUT)
        {
            KoffeeStateRecord record;
            if (ValidName(name)
                && records.TryGetValue(name, out record)
                && ValidStart(record.StartUT))
            {
                startUT = record.StartUT;
                return true;
            }
            startUT = 0.0;
            return false;
        }

        /// <summary>
        /// Returns 0 when there is no usable start, duration or finite end; otherwise the start
        /// plus the duration, for example start 100 and duration 50 give 150.
        /// </summary>
        internal double GetUntil(string name, double duration)
        {
            double startUT;
            if (!ValidDuration(duration) || !TryGetStart(name, out startUT))
            {
                return 0.0;
            }
            double end = startUT + duration;
            return Finite(end) ? end : 0.0;
        }

        /// <summary>
        /// Unlike RestoreStart, this throws on a bad name or a non-finite start instead of ignoring
        /// it.
        /// </summary>
        internal void SetStart(string name, double startUT)
        {
            if (!ValidName(name))
            {
                throw new ArgumentException("Kerbal name must not be null or empty.", "name");
            }
            if (!ValidStart(startUT))
            {
                throw new ArgumentOutOfRangeException("startUT");
            }
            records[name] = new KoffeeStateRecord(name, startUT);
            expiredObserved.Remove(name);
        }

        /// <summary>
        /// A null or non-finite start deletes the record; the recovery handler passes null to clear
        /// a kerbal.
        /// </summary>
        internal void RestoreStart(string name, double? startUT)
        {
            if (!ValidName(name))
            {
                return;
            }
            if (startUT.HasValue && ValidStart(startUT.Value))
            {
                records[name] = new KoffeeStateRecord(name, startUT.Value);
            }
            else
            {
                records.Remove(name);
            }
            expiredObserved.Remove(name);
        }

        /// <summary>
        /// Replaces all state. For duplicate names the later start wins: Jeb at 10 and Jeb at 30,
        /// in either order, keep 30; with equal starts the first one read stays.
        /// </summary>
        internal void Load(IEnumerable<KoffeeStateRecord> saved)
        {
            records.Clear();
            expiredObserved.Clear();
            foreach (KoffeeStateRecord record in saved)
            {
                if (!ValidName(record.Name) || !ValidStart(record.StartUT))
                {
                    continue;
                }
                KoffeeStateRecord existing;
                if (!records.TryGetValue(record.Name, out existing)
                    || existing.StartUT < record.StartUT)
                {
                    records[record.Name] = record;
                }
            }
        }

        /// <summary>
        /// Ordinal name order keeps the saved node order deterministic across saves.
        /// </summary>
        internal IReadOnlyList<KoffeeStateRecord> Save()
        {
            return records.Values
                .Where(record => ValidName(record.Name) && ValidStart(record.StartUT))
                .OrderBy(record => record.Name, StringComparer.Ordinal)
                .ToArray();
        }

        internal void Clear()
        {
            records.Clear();
            expiredObserved.Clear();
        }

        private static bool ValidName(string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        private static bool ValidStart(double value)
        {
            return Finite(value);
        }

        private static bool ValidDuration(double value)
        {
            return value > 0.0 && Finite(value);
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }

    internal readonly struct KoffeeStateRecord
    {
        internal readonly string Name;
        internal readonly double StartUT;

        internal KoffeeStateRecord(string name, double startUT)
        {
            Name = name;
            StartUT = startUT;
        }
    }
}
