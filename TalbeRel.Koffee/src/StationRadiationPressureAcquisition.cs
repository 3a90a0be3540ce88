/*
 * Decides whether a radiation pressure experiment can take a reading and, if so, captures one from
 * the published solar flux and the instrument's facing. Readiness returns a quick state key that
 * is empty when ready. TryCapture repeats those checks against the run's body and situation, then
 * confirms a single star through SingleStar and tests geometry and line of sight with
 * Illumination. It then rereads everything and captures only if nothing changed in between.
 * ResultText formats a stored capture for display.
 */
using System;
using System.Linq;
using HarmonyLib;
using KSP.Localization;

namespace TalbeRel.Koffee
{
    internal sealed class StationPressureReading
    {
        internal string PartName { get; }
        internal uint PartId { get; }
        internal double UT { get; }
        internal double Kpa { get; }

        internal StationPressureReading(
            string partName, uint partId, double ut, double kpa)
        {
            // Rejects a blank part name and any negative or non-finite time or pressure.
            if (string.IsNullOrWhiteSpace(partName) ||
                !ExperimentContainerState.Finite(ut) || ut < 0 ||
                !ExperimentContainerState.Finite(kpa) || kpa < 0)
                throw new ArgumentException("Invalid initial static pressure reading.");
            PartName = partName;
            PartId = partId;
            UT = ut;
            Kpa = kpa;
        }
    }

    internal static class StationRadiationPressureAcquisition
    {
        internal static bool Required(StationExperimentDefinition d) =>
            d.ResultReading == StationResultReading.SolarRadiationPressure;

        internal static string Readiness(
            StationExperimentDefinition d, Vessel v, Part container, double now)
        {
            var instrument = StationExperimentReadings.RequiredInstrument(
                d, v, container);
            // Checks run in a fixed order: equipment, then publication data, then light source,
            // then light. The key of the first failure is returned.
            if (instrument == null || instrument.persistentId == 0 ||
                d.RequiredPartName != "SHORadiationPressureRPA")
                return "RPA_Equipment";
            if (!ExperimentContainerState.Finite(now) || now < 0 ||
                v.mainBody == null || string.IsNullOrWhiteSpace(
                    v.mainBody.bodyDisplayName) ||
                !StationSolarPublication.TryRead(
                    v, now, out double flux, out bool sunlight,
                    out string source, out bool stockSunlight))
                return "RPA_NotReady";
            if (source != "StockFlightIntegrator" &&
                source != "KopernicusAggregate")
                return "RPA_Source";
            // Sunlight that stock did not also report is treated as a source mismatch.
            if (sunlight && !stockSunlight)
                return "RPA_Source";
            // No sunlight with zero flux is reported as darkness, not as not ready.
            if (!sunlight && flux == 0)
                return "RPA_NoLight";
            if (!sunlight || !stockSunlight ||
                !ExperimentContainerState.Finite(flux) || flux <= 0)
                return "RPA_NotReady";
            return "";
        }

        /// <summary>
        /// Returns the sun only when the game has exactly one star, that star is the Planetarium
        /// sun, and the flux source agrees with it. Stock flux requires Kopernicus to be absent.
        /// Kopernicus flux requires its single registered star, keyed by name, to carry exactly the
        /// published flux and to point at the same sun. Any mismatch gives null.
        /// </summary>
        private static CelestialBody SingleStar(string source, double flux)
        {
            var bodies = FlightGlobals.Bodies;
            if (bodies == null || bodies.Count == 0 || bodies.Count > 256 ||
                Planetarium.fetch?.Sun == null)
                return null;
            var stars = bodies.Where(b => b != null && b.isStar).ToArray();
            var sun = Planetarium.fetch.Sun;
            if (stars.Length != 1 || !ReferenceEquals(stars[0], sun) ||
                string.IsNullOrWhiteSpace(sun.bodyName))
                return null;
            var kopernicus = StationSolarPublication.KopernicusType;
            if (source == "StockFlightIntegrator")
                return kopernicus == null ? sun : null;
            var kopernicusStars = kopernicus == null ? null :
                AccessTools.Field(kopernicus, "Stars")?.GetValue(null) as
                System.Collections.IList;
            var kopernicusFluxes = kopernicus == null ? null :
                AccessTools.Field(kopernicus, "SolarFlux")?.GetValue(null) as
                System.Collections.IDictionary;
            if (kopernicusStars == null || kopernicusStars.Count != 1 || kopernicusFluxes == null ||
                kopernicusFluxes.Count != 1 || kopernicusStars[0] == null)
                return null;
            var star = kopernicusStars[0];
            if (!(AccessTools.Field(kopernicus, "StarName")?.GetValue(star) is string name) ||
                !kopernicusFluxes.Contains(name) || !(kopernicusFluxes[name] is double k) || k != flux ||
                AccessTools.Field(kopernicus, "sun")?.GetValue(star) != (object)sun)
                return null;
            return sun;
        }

        internal static string Illumination(
            Part p, CelestialBody sun, out double cosine)
        {
            cosine = 0;
            if (p.ShieldedFromAirstream)
                return "RPA_Shielded";
            var axis = p.FindModelTransform("RPA_OpticalAxis");
            if (axis == null || !axis.gameObject.activeInHierarchy)
                return "RPA_Optics";
            var toSun = sun.position - (Vector3d)axis.position;
            double distance = toSun.magnitude;
            if (!ExperimentContainerState.Finite(distance) ||
                !ExperimentContainerState.Finite(sun.Radius) || sun.Radius <= 0 ||
                distance <= sun.Radius)
                return "RPA_NotReady";
            // The cosine of the angle between the optical axis and the sun direction, where 1
            // means aimed straight at the sun. Values just above 1 from rounding are allowed and
            // then clamped to 1.
            var u = toSun / distance;
            cosine = u.x * axis.forward.x + u.y * axis.forward.y +
                     u.z * axis.forward.z;
            if (!ExperimentContainerState.Finite(cosine) || cosine <= 0 ||
                cosine > 1 + 1e-6)
                return "RPA_Facing";
            cosine = Math.Min(1, cosine);
            // Any other body whose disk covers the sun's disk blocks the light. A null body stops
            // the check as not ready.
            foreach (var body in FlightGlobals.Bodies) {
                if (ReferenceEquals(body, sun))
                    continue;
                if (body == null)
                    return "RPA_NotReady";
                var toBody = body.position - (Vector3d)axis.position;
                if (TelescopeOptics.DiskOccluded(toSun.x, toSun.y,
                        toSun.z, sun.Radius, toBody.x, toBody.y, toBody.z,
                        body.Radius))
                    return "RPA_NoLight";
            }
            int terrainLayer = UnityEngine.LayerMask.NameToLayer(
                "TerrainColliders");
            int scenery = UnityEngine.LayerMask.NameToLayer("Local Scenery");
            if (terrainLayer < 0 || scenery < 0)
                return "RPA_NotReady";
            // Rays test only default-equivalent, terrain and local scenery colliders. If either
            // named layer is missing, the check cannot run.
            int mask = LayerUtil.DefaultEquivalent | 1 << terrainLayer |
                       1 << scenery;
            // Uses five probes: the axis centre and 0.05 to either side along its right and up
            // directions, each set 0.024 behind the aperture. A probe starting inside a collider,
            // or a ray that hits something before reaching the sun's surface, marks the instrument
            // as occluded.
            foreach (var offset in new[] {
                    new[] { 0f, 0f }, new[] { 0.05f, 0f }, new[] { -0.05f, 0f },
                    new[] { 0f, 0.05f }, new[] { 0f, -0.05f } }) {
                var probe = new UnityEngine.Vector3(
                    axis.position.x - axis.forward.x * 0.024f +
                    axis.right.x * offset[0] + axis.up.x * offset[1],
                    axis.position.y - axis.forward.y * 0.024f +
                    axis.right.y * offset[0] + axis.up.y * offset[1],
                    axis.position.z - axis.forward.z * 0.024f +
                    axis.right.z * offset[0] + axis.up.z * offset[1]);
                if (UnityEngine.Physics.CheckSphere(probe, 0.0005f,
                        mask,
                        UnityEngine.QueryTriggerInteraction.Ignore) ||
                    UnityEngine.Physics.Raycast(probe, (UnityEngine.Vector3)u,
                        (float)Math.Min(float.MaxValue, distance - sun.Radius),
                        mask, UnityEngine.QueryTriggerInteraction.Ignore))
                    return "RPA_Occluded";
            }
            return "";
        }

        internal static bool TryCapture(
            StationExperimentDefinition d, Vessel v, Part container,
            Guid run, double now, string body, string situation,
            out StationSolarCapture capture, out string error)
        {
            capture = null;
            error = "";
            string state = Readiness(d, v, container, now);
            // Even when ready, the vessel must still be at the run's body, in the same low or high
            // space situation, at a body the definition allows.
            if (state == "" && (v.mainBody.bodyName != body ||
                situation != StationExperimentRuntime.CurrentSituation(v) ||
                (situation != "InSpaceLow" && situation != "InSpaceHigh") ||
                !d.AllowsBody(body)))
                state = "RPA_NotReady";
            if (state != "") {
                error = StationSolarAcquisition.Error(state);
                return false;
            }
            if (!StationSolarPublication.TryRead(
                    v, now, out double flux, out bool sunlight,
                    out string source, out bool stockSunlight)) {
                error = StationSolarAcquisition.Error("RPA_NotReady");
                return false;
            }
            var instrument = StationExperimentReadings.RequiredInstrument(
                d, v, container);
            try {
                // Which star counts as the sun depends on the source and flux read just above.
                var star = SingleStar(source, flux);
                if (star == null) {
                    state = "RPA_Source";
                } else {
                    state = Illumination(instrument, star, out double cosine);
                    if (state == "") {
                        // Rereads readiness, the instrument and the publication after the physics
                        // checks. The capture goes ahead only if flux, source and stock sunlight
                        // are unchanged, so it reflects one consistent snapshot.
                        if (Readiness(d, v, container, now) != "" ||
                            !ReferenceEquals(instrument,
                                StationExperimentReadings.RequiredInstrument(
                                    d, v, container)) ||
                            !StationSolarPublication.TryRead(
                                v, now, out double currentFlux,
                                out bool currentSunlight,
                                out string currentSource,
                                out bool currentStockSunlight) ||
                            flux != currentFlux || source != currentSource ||
                            stockSunlight != currentStockSunlight)
                            state = "RPA_NotReady";
                    }
                    if (state == "")
                        capture = new StationSolarCapture(
                            run, now, body, v.mainBody.bodyDisplayName, situation,
                            instrument.persistentId, flux, source, stockSunlight,
                            StationRadiationPressure.Calculate(
                                flux, star.bodyName, cosine));
                }
            } catch (Exception) {
                // Any exception during the checks becomes a not-ready result instead of escaping.
                state = "RPA_NotReady";
            }
            if (state != "") {
                error = StationSolarAcquisition.Error(state);
                return false;
            }
            return capture != null;
        }

        internal static string ResultText(StationSolarCapture c, string body)
        {
            // Numbers use the player's culture. Pressures are scaled by 1e6, from pascals to
            // micropascals, and UT uses G17 so the printed value round-trips.
            string N(double n) => n.ToString(
                "G10", System.Globalization.CultureInfo.CurrentCulture);
            var p = c.RadiationPressure;
            return Localizer.Format("#LOC_Koffee_RadiationPressure_Result", body) +
                "\n\n" + Localizer.Format(
                    "#Koffee_RPA_Reading", N(c.Flux),
                    N(p.AbsorbingPa * 1e6), N(p.ReflectingPa * 1e6),
                    c.UT.ToString("G17",
                        System.Globalization.CultureInfo.CurrentCulture),
                    Localizer.Format("#Koffee_Environment_Situation_" +
                                     c.Situation));
        }
    }
}
