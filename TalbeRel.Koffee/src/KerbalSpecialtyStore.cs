/*
 * Keeps the in-memory map from kerbal name to scientist specialty profile, using ordinal string
 * keys. Lookups never create entries. EnsureScientistProfile creates an entry from the generator
 * on first request for a scientist. Load replaces the whole map at once, and Save returns a
 * name-sorted snapshot as records.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalbeRel.Koffee
{
    internal sealed class KerbalSpecialtyStore
    {
        private readonly ScientistSpecialtyGenerator generator;
        private readonly Dictionary<string, ScientistSpecialtyProfile> scientists =
            new Dictionary<string, ScientistSpecialtyProfile>(StringComparer.Ordinal);

        internal KerbalSpecialtyStore(ScientistSpecialtyGenerator generator)
        {
            // The generator is required up front because EnsureScientistProfile may call it at any
            // time.
            this.generator = generator ?? throw new ArgumentNullException(nameof(generator));
        }

        internal bool TryGetScientistProfile(string kerbalName,
            out ScientistSpecialtyProfile profile)
        {
            // Null or empty names get false before the dictionary is touched, since a null key
            // would make TryGetValue throw.
            if (!string.IsNullOrEmpty(kerbalName) &&
                scientists.TryGetValue(kerbalName, out ScientistSpecialtyProfile stored))
            {
                profile = stored;
                return true;
            }
            profile = null;
            return false;
        }

        internal bool EnsureScientistProfile(string kerbalName, string professionId,
            out ScientistSpecialtyProfile profile)
        {
            profile = null;
            // Non-scientists are refused before the name is validated, so an empty name with
            // another profession returns false instead of throwing.
            if (!string.Equals(professionId, "Scientist", StringComparison.Ordinal))
                return false;
            ValidateName(kerbalName);
            if (TryGetScientistProfile(kerbalName, out profile)) return true;

            // Generated at most once per name; later calls find it through the lookup above.
            profile = generator.Generate();
            scientists.Add(kerbalName, profile);
            return true;
        }

        internal void Load(IEnumerable<ScientistSpecialtyRecord> records)
        {
            if (records == null) throw new ArgumentNullException(nameof(records));
            // Everything is validated into a temporary map first; an empty name, missing profile
            // or duplicate name throws and leaves the current contents untouched.
            var loaded = new Dictionary<string, ScientistSpecialtyProfile>(StringComparer.Ordinal);
            foreach (ScientistSpecialtyRecord record in records)
            {
                ValidateName(record.KerbalName);
                if (record.Profile == null) throw new ArgumentException(
                    "Restored profile is missing.", nameof(records));
                if (loaded.ContainsKey(record.KerbalName)) throw new ArgumentException(
                    "Duplicate scientist profile identity.", nameof(records));
                loaded.Add(record.KerbalName, record.Profile);
            }
            scientists.Clear();
            foreach (KeyValuePair<string, ScientistSpecialtyProfile> entry in loaded)
                scientists.Add(entry.Key, entry.Value);
        }

        internal IReadOnlyList<ScientistSpecialtyRecord> Save()
        {
            // An ordinal sort makes the output independent of insertion order; for example, 'Bob'
            // comes before 'bill' because uppercase letters sort first.
            return scientists.OrderBy(record => record.Key, StringComparer.Ordinal)
                .Select(record => new ScientistSpecialtyRecord(record.Key, record.Value))
                .ToArray();
        }

        internal void Clear() => scientists.Clear();

        private static void ValidateName(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException(
                "Kerbal name must not be empty.", nameof(name));
        }
    }

    /// <summary>
    /// Pairs a name with its profile without checking either; Load performs the checks.
    /// </summary>
    internal readonly struct ScientistSpecialtyRecord
    {
        internal ScientistSpecialtyRecord(string kerbalName,
            ScientistSpecialtyProfile profile)
        {
            KerbalName = kerbalName;
            Profile = profile;
        }
        internal string KerbalName { get; }
        internal ScientistSpecialtyProfile Profile { get; }
    }
}
