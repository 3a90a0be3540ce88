/*
 * Stores telescope captures as KOFFEE_TELESCOPE_CAPTURE child nodes of a ConfigNode and reads them
 * back all-or-nothing. Write replaces existing capture nodes with one node per capture; pair
 * captures are marked version 3 and carry their own pair values. Read rebuilds each capture
 * through the TelescopeCapture constructor, so the same validation applies on load. Any malformed
 * node, or a set that breaks the ordering and uniqueness rules, makes Read return false with an
 * empty array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalbeRel.Koffee
{
    internal static class TelescopeCaptureCodec
    {
        internal const string NodeName = "KOFFEE_TELESCOPE_CAPTURE";
        /// <summary>
        /// Each of these keys must appear exactly once in a node.
        /// </summary>
        private static readonly string[] keys =
        {
            "version", "id", "frame", "target", "observerBody",
            "observerSituation", "vesselId", "instrumentId", "ut", "x", "y", "z",
            "radius", "fov", "maximumError", "fieldFraction", "minimumPixels"
        };

        internal static bool Read(ConfigNode parent, out TelescopeCapture[] captures)
        {
            // Set before the loop so every false return leaves an empty array; a parent with no
            // capture nodes returns true with an empty array.
            captures = Array.Empty<TelescopeCapture>();
            var found = new List<TelescopeCapture>();
            foreach (var node in parent.GetNodes(NodeName))
            {
                // The set is rejected if it mixes single and pair captures, holds two pair
                // captures of one target, repeats an observation id, repeats a UT for the same
                // instrument and vessel, or goes backward in UT. Captures written out of UT order
                // therefore do not read back.
                if (!ReadOne(node, out var capture) || found.Any(c =>
                    c.Pair != null != (capture.Pair != null)
                    || capture.Pair != null && c.Target == capture.Target
                    || c.ObservationId == capture.ObservationId
                    || c.UT == capture.UT && c.InstrumentId == capture.InstrumentId
                    && c.VesselId == capture.VesselId)
                    || found.Count > 0 && found[found.Count - 1].UT > capture.UT)
                    return false;
                found.Add(capture);
            }
            captures = found.ToArray();
            return true;
        }
        private static bool ReadOne(ConfigNode node, out TelescopeCapture capture)
        {
            capture = null;
            // Only versions 1 and 3 are accepted. Ids must be 32-digit hex Guids (format N), and
            // the instrument id must be an invariant-culture integer.
            if (keys.Any(k => node.GetValues(k).Length != 1)
                || node.GetValue("version") is not "1" and not "3"
                || node.GetValue("frame") != "OpticalLocal"
                || !Guid.TryParseExact(node.GetValue("id"), "N", out var id)
                || !Guid.TryParseExact(node.GetValue("vesselId"), "N", out var vesselId)
                || !uint.TryParse(node.GetValue("instrumentId"), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var instrumentId))
                return false;
            var values = new double[9];
            var names = new[] { "ut", "x", "y", "z", "radius", "fov", "maximumError",
                "fieldFraction", "minimumPixels" };
            for (var i = 0; i < names.Length; i += 1)
                if (!double.TryParse(node.GetValue(names[i]), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out values[i])) return false;
            // Argument, format and overflow exceptions from the pair read or the constructor
            // become a false result instead of propagating.
            try
            {
                // Version 3 reads pair evidence from the node. An OCCULTATION child always
                // rejects, and a PLANET_MOON child rejects when no pair was read.
                var pair = node.GetValue("version") == "3"
                    ? TelescopePairEvidence.Read(node) : null;
                if (node.GetNodes("OCCULTATION").Length != 0
                    || pair == null && node.GetNodes("PLANET_MOON").Length != 0)
                    return false;
                capture = new TelescopeCapture(node.GetValue("target"),
                    node.GetValue("observerBody"), node.GetValue("observerSituation"),
                    vesselId, instrumentId, values[0], values[1], values[2], values[3],
                    values[4], values[5], values[6], values[7], values[8], id, pair);
                return true;
            }
            catch (ArgumentException) { return false; }
            catch (FormatException) { return false; }
            catch (OverflowException) { return false; }
        }
        internal static void Write(ConfigNode parent, IEnumerable<TelescopeCapture> captures)
        {
            // Existing capture nodes are removed first so repeated saves do not pile up
            // duplicates.
            parent.RemoveNodes(NodeName);
            foreach (var capture in captures) WriteOne(parent.AddNode(NodeName), capture);
        }
        private static void WriteOne(ConfigNode n, TelescopeCapture capture)
        {
            n.AddValue("id", capture.ObservationId.ToString("N"));
            n.AddValue("version", capture.Pair == null ? "1" : "3");
            capture.Pair?.Write(n);
            n.AddValue("frame", "OpticalLocal"); n.AddValue("target", capture.Target);
            n.AddValue("observerBody", capture.ObserverBody);
            n.AddValue("observerSituation", capture.ObserverSituation);
            n.AddValue("vesselId", capture.VesselId.ToString("N"));
            n.AddValue("instrumentId", capture.InstrumentId.ToString(CultureInfo.InvariantCulture));
            Add(n, "ut", capture.UT); Add(n, "x", capture.X); Add(n, "y", capture.Y);
            Add(n, "z", capture.Z); Add(n, "radius", capture.Radius);
            Add(n, "fov", capture.FieldOfView);
            Add(n, "maximumError", capture.MaximumError);
            Add(n, "fieldFraction", capture.FieldFraction);
            Add(n, "minimumPixels", capture.MinimumPixels);
        }
        private static void Add(ConfigNode n, string key, double value)
        {
            // Round-trip format keeps each double exact, which the exact-equality pair checks rely
            // on after a reload.
            n.AddValue(key, value.ToString("R", CultureInfo.InvariantCulture));
        }
    }
}
