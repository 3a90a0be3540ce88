/*
 * Generates and stores a scientist's science-category affinities: a primary category scored 8 to
 * 10, a different secondary scored 5 to 7, and every other category 1 to 4.
 * ScientistSpecialtyGenerator draws these from a random index source. ScientistSpecialtyProfile
 * enforces the same ranges on any scores it is given and keeps a read-only copy.
 * ScientistSpecialtyProfileCodec converts a kerbal name plus profile to and from a
 * SPECIALTY_PROFILE config node, and TryRead accepts only what the profile constructor also
 * accepts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace TalbeRel.Koffee
{
    sealed class ScientistSpecialtyGenerator
    {
        /// <summary>
        /// Given n, must return an index from 0 to n minus 1; Next checks every result.
        /// </summary>
        readonly Func<int, int> nextIndex;

        internal ScientistSpecialtyGenerator() : this(new Random()) { }

        internal ScientistSpecialtyGenerator(Random random)
        {
            if (random == null) throw new ArgumentNullException("random");
            nextIndex = random.Next;
        }

        /// <summary>
        /// Lets a caller supply a deterministic index source.
        /// </summary>
        internal ScientistSpecialtyGenerator(Func<int, int> nextIndex)
        {
            this.nextIndex = nextIndex ?? throw new ArgumentNullException("nextIndex");
        }

        internal ScientistSpecialtyProfile Generate()
        {
            int primaryIndex = Next(ScienceCategories.All.Count);
            // Secondary draws from one fewer slot and shifts up past the primary, so it always
            // differs and every other category is equally likely. Example with 7 categories and
            // primary 3: a draw of 3 becomes 4, and a draw of 2 stays 2.
            int secondaryIndex = Next(ScienceCategories.All.Count - 1);
            if (secondaryIndex >= primaryIndex) secondaryIndex++;

            ScienceCategory primary = ScienceCategories.All[primaryIndex];
            ScienceCategory secondary = ScienceCategories.All[secondaryIndex];
            var scores = new Dictionary<ScienceCategory, int>();
            foreach (ScienceCategory category in ScienceCategories.All)
            {
                // Next(3) adds 0 to 2 and Next(4) adds 0 to 3, giving 8 to 10, 5 to 7 and 1 to 4,
                // the exact ranges the profile constructor checks.
                scores.Add(category,
                    category == primary ? 8 + Next(3) :
                    category == secondary ? 5 + Next(3) :
                    1 + Next(4));
            }
            return new ScientistSpecialtyProfile(primary, secondary, scores);
        }

        /// <summary>
        /// Throws instead of clamping when the source returns an index outside its range.
        /// </summary>
        int Next(int exclusiveMaximum)
        {
            int value = nextIndex(exclusiveMaximum);
            if (value < 0 || value >= exclusiveMaximum)
                throw new InvalidOperationException(
                    "Random source returned an out-of-range index.");
            return value;
        }
    }

    /// <summary>
    /// Validated, read-only specialty: primary and secondary differ, and each category in
    /// ScienceCategories.All has one score inside its tier's range.
    /// </summary>
    sealed class ScientistSpecialtyProfile
    {
        internal const int CurrentSchemaVersion = 1;
        internal const int CurrentGeneratorVersion = 1;
        internal const string ProfessionId = "Scientist";

        internal ScienceCategory PrimaryCategory { get; }
        internal ScienceCategory SecondaryCategory { get; }
        internal IReadOnlyDictionary<ScienceCategory, int> Scores { get; }

        internal ScientistSpecialtyProfile(
            ScienceCategory primary,
            ScienceCategory secondary,
            IReadOnlyDictionary<ScienceCategory, int> scores)
        {
            if (!ScienceCategories.IsValid(primary))
                throw new ArgumentOutOfRangeException("primary");
            if (!ScienceCategories.IsValid(secondary))
                throw new ArgumentOutOfRangeException("secondary");
            if (primary == secondary)
                throw new ArgumentException("Specialty categories must differ.");
            if (scores == null) throw new ArgumentNullException("scores");
            // The count check plus the per-category lookup below rule out extra keys as well as
            // missing ones.
            if (scores.Count != ScienceCategories.All.Count)
                throw new ArgumentException(
                    "A scientist requires exactly seven affinity scores.",
                    "scores");

            // Copied, so later changes to the caller's dictionary don't reach the profile.
            var copied = new Dictionary<ScienceCategory, int>();
            foreach (ScienceCategory category in ScienceCategories.All)
            {
                int minimum = category == primary ? 8 :
                    category == secondary ? 5 : 1;
                int maximum = category == primary ? 10 :
                    category == secondary ? 7 : 4;
                if (!scores.TryGetValue(category, out int score) ||
                    score < minimum || score > maximum)
                    throw new ArgumentException(
                        "Affinity is missing or outside its specialty range.",
                        "scores");
                copied.Add(category, score);
            }
            PrimaryCategory = primary;
            SecondaryCategory = secondary;
            Scores = new ReadOnlyDictionary<ScienceCategory, int>(copied);
        }

        /// <summary>
        /// Rejects invalid categories; valid ones are always present, since the constructor
        /// required every one.
        /// </summary>
        internal int Score(ScienceCategory category)
        {
            if (!ScienceCategories.IsValid(category))
                throw new ArgumentOutOfRangeException("category");
            return Scores[category];
        }
    }

    static class ScientistSpecialtyProfileCodec
    {
        internal const string NodeName = "SPECIALTY_PROFILE";

        /// <summary>
        /// On failure, record is default and error says why; on success, error is empty.
        /// generatorVersion may be newer than the current one, but schemaVersion must match
        /// exactly.
        /// </summary>
        internal static bool TryRead(
            ConfigNode node,
            out ScientistSpecialtyRecord record,
            out string error)
        {
            record = default(ScientistSpecialtyRecord);
            error = "";
            string identity, professionId, primaryText, secondaryText, schemaText;
            int schemaVersion, generatorVersion;
            if (!Single(node, "kerbalName", out identity) || string.IsNullOrEmpty(identity) ||
                !Single(node, "professionId", out professionId) ||
                professionId != ScientistSpecialtyProfile.ProfessionId ||
                !Integer(node, "schemaVersion", out schemaVersion) ||
                schemaVersion != ScientistSpecialtyProfile.CurrentSchemaVersion ||
                !Integer(node, "generatorVersion", out generatorVersion) ||
                generatorVersion < ScientistSpecialtyProfile.CurrentGeneratorVersion ||
                !Single(node, "primaryCategory", out primaryText) ||
                !ScienceCategories.TryParse(primaryText, out ScienceCategory primary) ||
                !Single(node, "secondaryCategory", out secondaryText) ||
                !ScienceCategories.TryParse(secondaryText, out ScienceCategory secondary))
            {
                error = "Invalid or unsupported specialty profile identity, version or categories.";
                return false;
            }

            var scores = new Dictionary<ScienceCategory, int>();
            // Each AFFINITY must name a category not yet seen and carry its role's tier: High for
            // the primary, Medium for the secondary and Low otherwise. Score ranges and the
            // category count are left to the profile constructor.
            foreach (ConfigNode affinity in node.GetNodes("AFFINITY"))
            {
                string categoryText, tier;
                ScienceCategory category;
                int score;
                if (!Single(affinity, "category", out categoryText) ||
                    !ScienceCategories.TryParse(categoryText, out category) ||
                    scores.ContainsKey(category) ||
                    !Integer(affinity, "score", out score) ||
                    !Single(affinity, "tier", out tier) ||
                    tier != (category == primary ? "High" :
                             category == secondary ? "Medium" : "Low"))
                {
                    error = "Invalid, duplicate or inconsistent affinity entry.";
                    return false;
                }
                scores.Add(category, score);
            }

            // Argument errors from either constructor become the returned error instead of
            // propagating.
            try
            {
                record = new ScientistSpecialtyRecord(identity,
                    new ScientistSpecialtyProfile(primary, secondary, scores));
                return true;
            }
            catch (ArgumentException exception)
            {
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes one AFFINITY per category, with the same tier strings TryRead demands for that
        /// role.
        /// </summary>
        internal static ConfigNode Write(ScientistSpecialtyRecord record)
        {
            var node = new ConfigNode(NodeName);
            node.AddValue("schemaVersion",
                ScientistSpecialtyProfile.CurrentSchemaVersion.ToString(CultureInfo.InvariantCulture));
            node.AddValue("kerbalName", record.KerbalName);
            node.AddValue("professionId", ScientistSpecialtyProfile.ProfessionId);
            node.AddValue("generatorVersion",
                ScientistSpecialtyProfile.CurrentGeneratorVersion.ToString(CultureInfo.InvariantCulture));
            node.AddValue("primaryCategory", record.Profile.PrimaryCategory.ToString());
            node.AddValue("secondaryCategory", record.Profile.SecondaryCategory.ToString());
            foreach (ScienceCategory category in ScienceCategories.All)
            {
                ConfigNode affinity = node.AddNode("AFFINITY");
                affinity.AddValue("category", category.ToString());
                affinity.AddValue("tier", category == record.Profile.PrimaryCategory ? "High" :
                    category == record.Profile.SecondaryCategory ? "Medium" : "Low");
                affinity.AddValue("score", record.Profile.Score(category).ToString(CultureInfo.InvariantCulture));
            }
            return node;
        }

        /// <summary>
        /// Only exactly one value counts; a missing or repeated key fails.
        /// </summary>
        static bool Single(ConfigNode node, string key, out string value)
        {
            string[] values = node.GetValues(key);
            value = values.Length == 1 ? values[0] : "";
            return values.Length == 1;
        }

        /// <summary>
        /// Parses with integer style and invariant culture only.
        /// </summary>
        static bool Integer(ConfigNode node, string key, out int value)
        {
            value = 0;
            return Single(node, key, out string text) &&
                int.TryParse(text, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out value);
        }

    }
}
