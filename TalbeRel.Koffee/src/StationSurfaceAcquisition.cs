/*
 * Takes a one-time surface reading when a station experiment starts, ties it to the body,
 * instrument part and start time, checks it, turns it into localized result text and stores it in
 * a ConfigNode. TryCapture checks the vessel, body, situation and instrument, then branches on the
 * result reading. It either picks up to three random biomes from the body's biome map, records the
 * biome under the vessel, or samples the PQS terrain altitude under the vessel. The
 * StationSurfaceCapture constructor enforces the shape each mode allows, so both TryCapture and
 * the codec's Read reject captures that break those rules. Matches checks a stored capture against
 * the container's bound body, situation and start time, and Write and Read round-trip it through
 * one KOFFEE_SURFACE_CAPTURE node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KSP.Localization;
using UnityEngine;

namespace TalbeRel.Koffee {
    internal static class StationSurfaceAcquisition {
        /// <summary>
        /// Returns true with a null capture when the reading needs no surface data. reason holds
        /// the last stage reached, so a failure yields "#Koffee_Surface_Error_" plus that stage.
        /// Any exception, including a constructor rejection, is logged and reported under the
        /// current stage.
        /// </summary>
        internal static bool TryCapture(StationExperimentDefinition definition, Vessel vessel, Part container, double now, out StationSurfaceCapture capture, out string error) {
            capture = null; error = "";
            if (!StationSurfaceCapture.Required(definition.ResultReading)) return true;
            string reason = "Loaded";
            try {
                if (vessel == null || !vessel.loaded) return Fail(reason, out error);
                reason = "Context";
                CelestialBody body = vessel.mainBody;
                // The capture is only allowed over a solid, non-star body, in the InSpaceLow
                // situation, and on a body the definition permits.
                if (body == null || !body.hasSolidSurface || body.isStar || ScienceUtil.GetExperimentSituation(vessel) != ExperimentSituations.InSpaceLow || !definition.AllowsBody(body.bodyName)) return Fail(reason, out error);
                reason = "Equipment";
                Part instrument = StationExperimentReadings.RequiredInstrument(definition, vessel, container);
                if (instrument == null) return Fail(reason, out error);
                if (definition.ResultReading == StationResultReading.SurfaceBiomeObservation) {
                    CBAttributeMapSO.MapAttribute[] attributes = body.BiomeMap?.Attributes;
                    // Biome names are deduplicated with ordinal comparison, keeping the first
                    // attribute. A missing map yields an empty array, which SelectBiomes and the
                    // constructor accept as zero biomes.
                    var available = attributes == null ? Array.Empty<StationObservedBiome>() : attributes.Where(a => a != null && !string.IsNullOrWhiteSpace(a.name)).GroupBy(a => a.name, StringComparer.Ordinal).Select(g => g.First()).Select(a => new StationObservedBiome(a.name, a.localizationTag, ScienceUtil.GetBiomedisplayName(body, a.name))).ToArray();
                    // The narrative mode stores no coordinates, because the constructor rejects
                    // any latitude, longitude, height or radius for it.
                    capture = new StationSurfaceCapture(definition.ResultReading, body.bodyName, body.bodyDisplayName, instrument.partInfo.name, instrument.persistentId, now, SelectBiomes(available, random));
                } else if (definition.ResultReading == StationResultReading.OrbitalBiomeObservation) {
                    reason = "Biome";
                    double lat = vessel.latitude, lon = vessel.longitude;
                    if (!ExperimentContainerState.Finite(lat) || lat < -90d || lat > 90d || !ExperimentContainerState.Finite(lon)) return Fail(reason, out error);
                    // Wraps longitude into [-180, 180), which the orbital constructor requires.
                    // For 190: 370 % 360 = 10, plus 360 is 370, % 360 is 10, minus 180 gives -170.
                    // For -190: -10 % 360 stays -10 in C#, plus 360 is 350, % 360 is 350, minus
                    // 180 gives 170.
                    lon = (((lon + 180d) % 360d) + 360d) % 360d - 180d;
                    string biome; bool registered; if (!StationExperimentEnvironment.TryBiome(body, lat, lon, out biome, out registered)) return Fail(reason, out error);
                    // Runs only when TryBiome reports the name as registered in the map; First
                    // throws if no attribute carries that name once its spaces are removed, and the
                    // catch below turns that into the Biome error.
                    var held = registered ? body.BiomeMap.Attributes.First(a => StationExperimentEnvironment.IsExperimentBiome(a, biome)) : null;
                    // When the biome is not registered, the capture holds no biome, and ResultText
                    // then uses the no-map text.
                    var biomes = registered ? new[] { new StationObservedBiome(biome, held.localizationTag, ScienceUtil.GetBiomedisplayName(body, biome)) } : Array.Empty<StationObservedBiome>();
                    capture = new StationSurfaceCapture(definition.ResultReading, body.bodyName, body.bodyDisplayName, instrument.partInfo.name, instrument.persistentId, now, biomes, lat, lon);
                } else {
                    reason = "Terrain";
                    // Terrain sampling needs the body's PQS controller; without one the Terrain
                    // error is returned.
                    if (body.pqsController == null) return Fail(reason, out error);
                    double lat = vessel.latitude, lon = vessel.longitude;
                    if (!ExperimentContainerState.Finite(lat) || lat < -90d || lat > 90d || !ExperimentContainerState.Finite(lon)) return Fail(reason, out error);
                    lon = (((lon + 180d) % 360d) + 360d) % 360d - 180d;
                    double radius = body.pqsController.radius;
                    // The reference radius must be finite and positive, because the constructor
                    // requires it and also requires radius plus height to be above zero.
                    if (!ExperimentContainerState.Finite(radius) || radius <= 0d) return Fail(reason, out error);
                    // The height may be negative. For example, radius 600000 with height -700000
                    // sums below zero, the constructor throws, and the catch reports Terrain.
                    double height = body.TerrainAltitude(lat, lon, true);
                    capture = new StationSurfaceCapture(definition.ResultReading, body.bodyName, body.bodyDisplayName, instrument.partInfo.name, instrument.persistentId, now, Array.Empty<StationObservedBiome>(), lat, lon, height, radius);
                }
                return true;
            } catch (Exception exc) { Debug.LogError("[Koffee] Initial surface capture failed: " + exc.Message); return Fail(reason, out error); }
        }
        /// <summary>
        /// Deduplicates by name, then runs a partial Fisher–Yates shuffle over the first count
        /// slots. With 5 names, i = 0 swaps with a random index in [0,5), i = 1 with one in [1,5),
        /// i = 2 with one in [2,5), and the first 3 are returned. With fewer than 3 names, all are
        /// returned in shuffled order.
        /// </summary>
        internal static StationObservedBiome[] SelectBiomes(IEnumerable<StationObservedBiome> available, System.Random rng) {
            var all = available.GroupBy(b => b.Name, StringComparer.Ordinal).Select(g => g.First()).ToArray();
            int count = Math.Min(3, all.Length);
            for (int i = 0; i < count; i++) { int j = rng.Next(i, all.Length); var t = all[i]; all[i] = all[j]; all[j] = t; }
            return all.Take(count).ToArray();
        }
        /// <summary>
        /// With no surface reading and no stored capture, the state matches. In every other case a
        /// capture must exist whose mode, body, part name, InSpaceLow situation and exact UT agree.
        /// A capture left over on a definition that needs none fails, because a capture's mode is
        /// always one of the required modes.
        /// </summary>
        internal static bool Matches(ExperimentContainerState state, StationExperimentDefinition definition) {
            bool surface = StationSurfaceCapture.Required(definition.ResultReading);
            if (!surface && state.SurfaceCapture == null) return true;
            return state.SurfaceCapture != null && state.SurfaceCapture.Mode == definition.ResultReading && state.SurfaceCapture.Body == state.BoundBody && state.SurfaceCapture.PartName == definition.RequiredPartName && state.BoundSituation == "InSpaceLow" && state.SurfaceCapture.UT == state.StartUT;
        }

        /// <summary>
        /// Orbital mode shows the single biome or the no-map text. Surface mode picks the key by
        /// biome count, so two names use "#Koffee_Surface_Observation_2" with the names as
        /// arguments. Any other mode is treated as altimetry and reads the coordinate values
        /// directly.
        /// </summary>
        internal static string ResultText(StationSurfaceCapture capture) {
            if (capture.Mode == StationResultReading.OrbitalBiomeObservation) return capture.Biomes.Count == 0 ? Localizer.Format("#Koffee_OrbitalBiome_NoMap", capture.BodyDisplayName.LocalizeRemoveGender()) : Localizer.Format("#Koffee_OrbitalBiome_Initial", BiomeName(capture.Biomes[0]), capture.BodyDisplayName.LocalizeRemoveGender());
            if (capture.Mode == StationResultReading.SurfaceBiomeObservation) { var names = capture.Biomes.Select(BiomeName).ToArray(); return Localizer.Format("#Koffee_Surface_Observation_" + names.Length.ToString(CultureInfo.InvariantCulture), names); }
            return Localizer.Format("#Koffee_Surface_Altimetry_Initial", capture.Height.Value.ToString("F2", CultureInfo.CurrentCulture), capture.ReferenceRadius.Value.ToString("G17", CultureInfo.CurrentCulture), capture.BodyDisplayName.LocalizeRemoveGender(), capture.Latitude.Value.ToString("F5", CultureInfo.CurrentCulture), capture.Longitude.Value.ToString("F5", CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// The localized tag is used unless it is blank or the result still starts with "#", in
        /// which case the stored display name is shown instead.
        /// </summary>
        internal static string BiomeName(StationObservedBiome biome) {
            string localized = string.IsNullOrWhiteSpace(biome.LocalizationTag) ? "" : Localizer.Format(biome.LocalizationTag); return (string.IsNullOrWhiteSpace(localized) || localized.StartsWith("#", StringComparison.Ordinal) ? biome.DisplayName : localized).LocalizeRemoveGender();
        }
        /// <summary>
        /// The error text comes from a key built on the stage name, for example
        /// "#Koffee_Surface_Error_Terrain".
        /// </summary>
        private static bool Fail(string reason, out string error) { error = Localizer.Format("#Koffee_Surface_Error_" + reason); return false; }
        /// <summary>
        /// One shared generator serves every SelectBiomes call made by TryCapture.
        /// </summary>
        private static readonly System.Random random = new System.Random();
    }

    /// <summary>
    /// An immutable biome entry. A blank name throws, a null tag becomes empty, and a blank display
    /// name falls back to the name.
    /// </summary>
    internal sealed class StationObservedBiome {
        internal string Name { get; }
        internal string LocalizationTag { get; }
        internal string DisplayName { get; }
        internal StationObservedBiome(string name, string localizationTag, string displayName) { if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("name"); Name = name; LocalizationTag = localizationTag ?? ""; DisplayName = string.IsNullOrWhiteSpace(displayName) ? name : displayName; }
    }

    /// <summary>
    /// An immutable snapshot whose constructor holds every per-mode rule, so a constructed instance
    /// is always internally consistent for its mode.
    /// </summary>
    internal sealed class StationSurfaceCapture {
        /// <summary>
        /// Written by the codec for terrain captures and required unchanged on read.
        /// </summary>
        internal const string TerrainSource = "PQS";
        internal StationResultReading Mode { get; } internal string Body { get; } internal string BodyDisplayName { get; } internal string PartName { get; } internal uint PartId { get; } internal double UT { get; }
        internal IReadOnlyList<StationObservedBiome> Biomes { get; }
        internal double? Latitude { get; } internal double? Longitude { get; } internal double? Height { get; } internal double? ReferenceRadius { get; }
        /// <summary>
        /// These three modes are the only ones that carry a capture; TryCapture, Matches, the
        /// constructor and the codec all rely on this test.
        /// </summary>
        internal static bool Required(StationResultReading mode) { return mode == StationResultReading.SurfaceBiomeObservation || mode == StationResultReading.SurfaceTerrainAltitude || mode == StationResultReading.OrbitalBiomeObservation; }
        /// <summary>
        /// The body and part must not be blank, and ut must be finite and non-negative. Orbital
        /// mode allows at most one biome, latitude in [-90, 90], longitude in [-180, 180), and no
        /// height or radius. Narrative mode takes no coordinates at all.
        /// </summary>
        internal StationSurfaceCapture(StationResultReading mode, string body, string bodyDisplayName, string partName, uint partId, double ut, IEnumerable<StationObservedBiome> biomes, double? latitude = null, double? longitude = null, double? height = null, double? referenceRadius = null) {
            if (!Required(mode) || string.IsNullOrWhiteSpace(body) || string.IsNullOrWhiteSpace(partName) || !ExperimentContainerState.Finite(ut) || ut < 0d) throw new ArgumentException("Invalid surface capture identity.");
            // Every mode allows at most three non-null biomes with distinct ordinal names.
            var list = biomes.ToArray(); if (list.Any(b => b == null) || list.Length > 3 || list.Select(b => b.Name).Distinct(StringComparer.Ordinal).Count() != list.Length) throw new ArgumentException("Invalid narrative biome selection.");
            // Terrain mode takes no biomes, latitude in [-90, 90], longitude in [-180, 180], a
            // positive radius, and radius plus height above zero.
            if (mode == StationResultReading.SurfaceTerrainAltitude) { if (list.Length != 0 || !Valid(latitude) || latitude < -90 || latitude > 90 || !Valid(longitude) || longitude < -180 || longitude > 180 || !Valid(height) || !Valid(referenceRadius) || referenceRadius <= 0 || !Valid(referenceRadius + height) || referenceRadius + height <= 0) throw new ArgumentException("Invalid initial PQS terrain sample."); }
            else if (mode == StationResultReading.OrbitalBiomeObservation) { if (list.Length > 1 || !Valid(latitude) || latitude < -90 || latitude > 90 || !Valid(longitude) || longitude < -180 || longitude >= 180 || height != null || referenceRadius != null) throw new ArgumentException("Invalid initial orbital biome sample."); }
            else if (latitude != null || longitude != null || height != null || referenceRadius != null) throw new ArgumentException("Narrative regions have no measured coordinates.");
            // A blank display name falls back to the body name. The biome list is wrapped
            // read-only over the validated array.
            Mode = mode; Body = body; BodyDisplayName = string.IsNullOrWhiteSpace(bodyDisplayName) ? body : bodyDisplayName; PartName = partName; PartId = partId; UT = ut; Biomes = new System.Collections.ObjectModel.ReadOnlyCollection<StationObservedBiome>(list); Latitude = latitude; Longitude = longitude; Height = height; ReferenceRadius = referenceRadius;
        }
        /// <summary>
        /// The value must be present and finite.
        /// </summary>
        private static bool Valid(double? value) { return value.HasValue && ExperimentContainerState.Finite(value.Value); }
    }

    internal static class StationSurfaceCaptureCodec {
        internal const string NodeName = "KOFFEE_SURFACE_CAPTURE";
        /// <summary>
        /// Each identity key must appear exactly once, or Read rejects the node.
        /// </summary>
        private static readonly string[] Identity = { "version", "mode", "body", "bodyDisplayName", "part", "partId", "ut" };
        private static readonly string[] Terrain = { "latitude", "longitude", "height", "referenceRadius", "source" };
        /// <summary>
        /// No node means no capture and a successful read; two or more nodes fail. The mode must
        /// parse case-sensitively and its ToString must equal the stored text, so a numeric form
        /// such as "3" is rejected. The ut must equal startUT exactly and the body must match.
        /// </summary>
        internal static bool Read(ConfigNode parent, double startUT, string body, out StationSurfaceCapture capture) {
            capture = null; ConfigNode[] nodes = parent.GetNodes(NodeName); if (nodes.Length == 0) return true;
            if (nodes.Length != 1) return false; ConfigNode node = nodes[0];
            StationResultReading mode; uint id; double ut;
            if (Identity.Any(k => node.GetValues(k).Length != 1) || node.GetValue("version") != "1" || !Enum.TryParse(node.GetValue("mode"), false, out mode) || mode.ToString() != node.GetValue("mode") || !StationSurfaceCapture.Required(mode) || !uint.TryParse(node.GetValue("partId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || !Number(node, "ut", out ut) || ut != startUT || node.GetValue("body") != body) return false;
            // Each BIOME node needs exactly one name, localizationTag and displayName. An
            // ArgumentException from either constructor turns into a false result.
            try { var biomeNodes = node.GetNodes("BIOME"); if (biomeNodes.Any(b => new[] { "name", "localizationTag", "displayName" }.Any(k => b.GetValues(k).Length != 1))) return false;
                var biomes = biomeNodes.Select(b => new StationObservedBiome(b.GetValue("name"), b.GetValue("localizationTag"), b.GetValue("displayName"))).ToArray();
                double? lat = null, lon = null, height = null, reference = null;
                // Terrain mode needs all five terrain keys exactly once, with the source equal to
                // TerrainSource and every number finite.
                if (mode == StationResultReading.SurfaceTerrainAltitude) { double a, b, c, d; if (Terrain.Any(k => node.GetValues(k).Length != 1) || node.GetValue("source") != StationSurfaceCapture.TerrainSource || !Number(node, "latitude", out a) || !Number(node, "longitude", out b) || !Number(node, "height", out c) || !Number(node, "referenceRadius", out d)) return false; lat = a; lon = b; height = c; reference = d; }
                else if (mode == StationResultReading.OrbitalBiomeObservation) { double a, b; if (new[] { "latitude", "longitude" }.Any(k => node.GetValues(k).Length != 1) || new[] { "height", "referenceRadius", "source" }.Any(k => node.HasValue(k)) || !Number(node, "latitude", out a) || !Number(node, "longitude", out b)) return false; lat = a; lon = b; }
                else if (Terrain.Any(node.HasValue)) return false;
                // The constructor checks ranges such as latitude bounds and radius plus height
                // again, so an out-of-range stored value fails through the catch.
                capture = new StationSurfaceCapture(mode, node.GetValue("body"), node.GetValue("bodyDisplayName"), node.GetValue("part"), id, ut, biomes, lat, lon, height, reference); return true;
            } catch (ArgumentException) { return false; }
        }
        /// <summary>
        /// Existing nodes are removed first, so at most one node is left; a null capture only
        /// clears them.
        /// </summary>
        internal static void Write(ConfigNode parent, StationSurfaceCapture capture) {
            parent.RemoveNodes(NodeName); if (capture == null) return;
            // Numbers use the "R" format with invariant culture, so Read's exact ut comparison
            // against startUT still holds after a save.
            ConfigNode n = parent.AddNode(NodeName); n.AddValue("version", "1"); n.AddValue("mode", capture.Mode.ToString()); n.AddValue("body", capture.Body); n.AddValue("bodyDisplayName", capture.BodyDisplayName); n.AddValue("part", capture.PartName); n.AddValue("partId", capture.PartId.ToString(CultureInfo.InvariantCulture)); n.AddValue("ut", capture.UT.ToString("R", CultureInfo.InvariantCulture));
            foreach (var b in capture.Biomes) { ConfigNode bn = n.AddNode("BIOME"); bn.AddValue("name", b.Name); bn.AddValue("localizationTag", b.LocalizationTag); bn.AddValue("displayName", b.DisplayName); }
            // Orbital mode writes only the coordinates, because Read rejects height,
            // referenceRadius or source for that mode.
            if (capture.Mode == StationResultReading.OrbitalBiomeObservation) { n.AddValue("latitude", capture.Latitude.Value.ToString("R", CultureInfo.InvariantCulture)); n.AddValue("longitude", capture.Longitude.Value.ToString("R", CultureInfo.InvariantCulture)); return; }
            if (capture.Mode != StationResultReading.SurfaceTerrainAltitude) return; n.AddValue("source", StationSurfaceCapture.TerrainSource); n.AddValue("latitude", capture.Latitude.Value.ToString("R", CultureInfo.InvariantCulture)); n.AddValue("longitude", capture.Longitude.Value.ToString("R", CultureInfo.InvariantCulture)); n.AddValue("height", capture.Height.Value.ToString("R", CultureInfo.InvariantCulture)); n.AddValue("referenceRadius", capture.ReferenceRadius.Value.ToString("R", CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Parses with invariant culture and rejects NaN and infinities.
        /// </summary>
        private static bool Number(ConfigNode node, string key, out double value) { return double.TryParse(node.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && ExperimentContainerState.Finite(value); }
    }
}
