/*
 * Converts between an ENGINEERING_PROFILE config node and an EngineerAffinityRecord. TryRead
 * checks identity, versions and categories, then collects the AFFINITY children and leaves the
 * score ranges and score count to the profile constructor. Every rejection is reported as an error
 * string rather than an exception. Write emits the layout that TryRead accepts, so a written
 * record reads back as an equal profile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TalbeRel.Koffee {
    internal static class EngineerAffinityProfileCodec {
        internal const string NodeName = "ENGINEERING_PROFILE";
        internal static bool TryRead(ConfigNode node, out EngineerAffinityRecord record,
            out string error) {
            record = default; error = "";
            // Each key must appear exactly once; schemaVersion must equal the current schema,
            // while generatorVersion only needs to be an integer of at least 1, so other generator
            // versions are still read.
            if (!Single(node,"kerbalName",out var name) || string.IsNullOrEmpty(name) ||
                !Single(node,"professionId",out var profession) || profession!="Engineer" ||
                !Integer(node,"schemaVersion",out var schema) || schema!=EngineerAffinityProfile.CurrentSchemaVersion ||
                !Integer(node,"generatorVersion",out var generator) || generator<1 ||
                !Single(node,"primaryCategory",out var primaryId) ||
                !EngineeringAffinities.TryParse(primaryId,out var primary) ||
                !Single(node,"secondaryCategory",out var secondaryId) ||
                !EngineeringAffinities.TryParse(secondaryId,out var secondary)) {
                error="Invalid or unsupported specialty profile identity, version or categories.";
                return false;
            }
            var scores=new Dictionary<EngineeringAffinity,int>();
            foreach(var child in node.GetNodes("AFFINITY")) {
                // An entry fails on an unknown or repeated category, a missing or non-integer
                // score, or a tier that does not match its role: "High" for primary, "Medium" for
                // secondary, "Low" for the rest; a wrong tier rejects the node even when the score
                // is in range.
                if(!Single(child,"category",out var categoryId) || !EngineeringAffinities.TryParse(categoryId,out var category) ||
                    scores.ContainsKey(category) || !Integer(child,"score",out var score) ||
                    !Single(child,"tier",out var tier) ||
                    tier!=(category==primary?"High":category==secondary?"Medium":"Low")) {
                    error="Invalid, duplicate or inconsistent affinity entry.";
                    return false;
                }
                // Missing AFFINITY children are not caught in this loop; the constructor's count
                // check rejects them.
                scores.Add(category,score);
            }
            try {
                record=new EngineerAffinityRecord(name,new EngineerAffinityProfile(primary,secondary,scores));
                return true;
            } catch(ArgumentException ex) { error=ex.Message; return false; }
        }
        internal static ConfigNode Write(EngineerAffinityRecord record) {
            var node=new ConfigNode(NodeName);
            node.AddValue("schemaVersion",
                EngineerAffinityProfile.CurrentSchemaVersion.ToString(CultureInfo.InvariantCulture));
            node.AddValue("kerbalName",record.KerbalName);
            node.AddValue("professionId",EngineerAffinityProfile.ProfessionId);
            node.AddValue("generatorVersion",
                EngineerAffinityProfile.CurrentGeneratorVersion.ToString(CultureInfo.InvariantCulture));
            // Enum names are written exactly as ToString gives them, matching the case-sensitive
            // check in EngineeringAffinities.TryParse.
            node.AddValue("primaryCategory",record.Profile.PrimaryCategory.ToString());
            node.AddValue("secondaryCategory",record.Profile.SecondaryCategory.ToString());
            foreach(var category in EngineeringAffinities.All) {
                var child=node.AddNode("AFFINITY");
                child.AddValue("category",category.ToString());
                child.AddValue("tier",category==record.Profile.PrimaryCategory?"High":
                    category==record.Profile.SecondaryCategory?"Medium":"Low");
                child.AddValue("score",record.Profile.Score(category).ToString(CultureInfo.InvariantCulture));
            }
            return node;
        }
        private static bool Single(ConfigNode node,string key,out string value) {
            // Yields an empty value and false when the key is absent or repeated; true only for
            // exactly one value.
            var values=node.GetValues(key); value=values.Length==1?values[0]:""; return values.Length==1;
        }
        private static bool Integer(ConfigNode node,string key,out int value) {
            value=0;
            // Parsed with the invariant culture so a save reads the same under any system locale.
            return Single(node,key,out var text) && int.TryParse(text,NumberStyles.Integer,
                CultureInfo.InvariantCulture,out value);
        }
    }
}
