/*
 * Writes a DeadlyAirState into a ConfigNode as schema "2" with three boolean flags and two
 * numbers, and reads it back only when every key appears exactly once, parses and passes its range
 * check. Numbers use the round-trip "R" format in the invariant culture, so reading a saved node
 * returns the same double.
 */
using System;
using System.Globalization;

namespace TalbeRel.Koffee
{
    static class DeadlyStateCodec
    {
        internal static void Write(ConfigNode node, DeadlyAirState s)
        {
            node.AddValue("schema", "2");
            node.AddValue("initialized", s.Initialized.ToString());
            node.AddValue("episode", s.Episode.ToString());
            node.AddValue("emergency", s.Emergency.ToString());
            Number(node, "ut", s.UT);
            Number(node, "air", s.Air);
        }

        internal static bool TryRead(ConfigNode n, out DeadlyAirState s)
        {
            s = new DeadlyAirState();
            // Checks stop at the first failure, so s may be left partly filled; use it only when
            // the result is true.
            return One(n, "schema") && n.GetValue("schema") == "2" &&
                Boolean(n, "initialized", out s.Initialized) &&
                Boolean(n, "episode", out s.Episode) && Boolean(n, "emergency", out s.Emergency) &&
                ReadNumber(n, "ut", double.MaxValue, out s.UT) &&
                ReadNumber(n, "air", DeadlyAirState.AirMaximum, out s.Air);
        }

        /// <summary>
        /// A missing key and a duplicated key both fail.
        /// </summary>
        internal static bool One(ConfigNode n, string key) { return n.GetValues(key).Length == 1; }
        internal static bool Boolean(ConfigNode n, string key, out bool value)
        {
            value = false;
            return One(n, key) && bool.TryParse(n.GetValue(key), out value);
        }
        internal static void Number(ConfigNode n, string key, double value)
        {
            n.AddValue(key, value.ToString("R", CultureInfo.InvariantCulture));
        }
        internal static bool ReadNumber(ConfigNode n, string key, double max, out double value)
        {
            value = 0;
            // Accepts only values that pass ExperimentContainerState.Finite and lie in [0, max].
            // For example, a negative UT or an air value above DeadlyAirState.AirMaximum makes
            // TryRead fail.
            return One(n, key) &&
                double.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                ExperimentContainerState.Finite(value) && value >= 0 && value <= max;
        }
    }
}
