/*
 * Keeps an in-memory map from kerbal name to specialty profile, matched ordinally. Load replaces
 * the whole map only after every record validates. EnsureEngineerProfile generates and caches a
 * profile the first time an engineer without one is requested. Save returns a name-sorted snapshot
 * of the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalbeRel.Koffee
{
    internal sealed class EngineerAffinityStore
    {
        private readonly EngineerAffinityGenerator generator;
        private readonly Dictionary<string,EngineerAffinityProfile> engineers=new Dictionary<string,EngineerAffinityProfile>(StringComparer.Ordinal);
        internal EngineerAffinityStore(EngineerAffinityGenerator generator){this.generator=generator??throw new ArgumentNullException(nameof(generator));}
        internal bool TryGetEngineerProfile(string kerbalName,out EngineerAffinityProfile profile)
        { if(!string.IsNullOrEmpty(kerbalName) && engineers.TryGetValue(kerbalName,out var found)){profile=found;return true;}profile=null;return false; }
        internal bool EnsureEngineerProfile(string kerbalName,string professionId,out EngineerAffinityProfile profile)
        {
            profile=null;
            // Non-engineers return false before name validation, so an empty name throws only for
            // an engineer.
            if(!string.Equals(professionId,EngineerAffinityProfile.ProfessionId,StringComparison.Ordinal)) return false;
            ValidateName(kerbalName);
            if(TryGetEngineerProfile(kerbalName,out profile)) return true;
            // Each name is generated once; later calls find the cached profile above.
            profile=generator.Generate();
            engineers.Add(kerbalName,profile);
            return true;
        }
        internal void Load(IEnumerable<EngineerAffinityRecord> records)
        {
            if(records==null) throw new ArgumentNullException(nameof(records));
            var restored=new Dictionary<string,EngineerAffinityProfile>(StringComparer.Ordinal);
            // All records are validated into a separate dictionary first, so a throw leaves the
            // current map untouched.
            foreach(var record in records)
            {
                ValidateName(record.KerbalName);
                if(record.Profile==null) throw new ArgumentException("Restored profile is missing.",nameof(records));
                if(restored.ContainsKey(record.KerbalName)) throw new ArgumentException("Duplicate engineer profile identity.",nameof(records));
                restored.Add(record.KerbalName,record.Profile);
            }
            engineers.Clear();
            foreach(var pair in restored) engineers.Add(pair.Key,pair.Value);
        }
        internal IReadOnlyList<EngineerAffinityRecord> Save()
        {
            // Ordinal sorting gives the same output order whatever the insertion order.
            return engineers.OrderBy(record=>record.Key,StringComparer.Ordinal)
                .Select(record=>new EngineerAffinityRecord(record.Key,record.Value)).ToArray();
        }
        internal void Clear(){engineers.Clear();}
        private static void ValidateName(string name){ if(string.IsNullOrEmpty(name)) throw new ArgumentException("Kerbal name must not be empty.",nameof(name)); }
    }
    /// <summary>
    /// The default value has a null name and profile, both of which Load rejects.
    /// </summary>
    internal readonly struct EngineerAffinityRecord
    { internal string KerbalName{get;} internal EngineerAffinityProfile Profile{get;} internal EngineerAffinityRecord(string kerbalName,EngineerAffinityProfile profile){KerbalName=kerbalName;Profile=profile;} }
}
