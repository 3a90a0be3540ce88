/*
 * Checks and records a telescope image in which a planet and one of its moons are both visible,
 * separated and big enough in pixels. TelescopePairSample holds both bodies' positions in the
 * telescope frame (right, up, forward) with their radii. From these it derives angular sizes,
 * separation and pixel sizes, and judges them against thresholds. TelescopePairEvidence wraps a
 * sample that passes those thresholds and writes it to or reads it from a ConfigNode.
 * TelescopePairSession drives the panel: Draw lists moons, Select picks one and RequestCapture
 * queues a request. Frame, called repeatedly, re-evaluates the selection and records a capture
 * only if the queued request still matches the same moon and experiment state.
 */
using System;
using System.Linq;
using KSP.Localization;
using UnityEngine;

namespace TalbeRel.Koffee
{
    /// Exact planet/companion composition.
    internal sealed class TelescopePairEvidence
    {
        /// <summary>
        /// Name of the child node; Read accepts exactly one such child under the parent.
        /// </summary>
        internal const string Node = "PLANET_MOON"; internal string Planet { get; }
        internal TelescopePairSample Sample { get; }
        internal double MaximumSeparationRadii { get; }
        internal double MinimumPlanetPixels { get; }
        internal double MinimumMoonPixels { get; }
        /// <summary>
        /// Defaults are 32 radii, 24 planet pixels and 4 moon pixels. The constructor throws when
        /// the sample fails its own thresholds, so every evidence object holds a passing
        /// composition.
        /// </summary>
        internal TelescopePairEvidence(string planet, TelescopePairSample sample, double separation = 32.0, double planetPixels = 24.0, double moonPixels = 4.0)
        {
            if (string.IsNullOrWhiteSpace(planet) || sample.Failure(separation, planetPixels, moonPixels) != "")
                throw new ArgumentException("Invalid planet/moon composition.");
            Planet = planet; Sample = sample; MaximumSeparationRadii = separation; MinimumPlanetPixels = planetPixels; MinimumMoonPixels = moonPixels;
        }
        /// <summary>
        /// Each required key must appear exactly once, and version must be "1". The sample holds
        /// ten invariant-culture numbers in the order Write emits: UT, planet xyz, moon xyz, planet
        /// radius, moon radius, fov. Both constructors run again on load, so a stored composition
        /// that fails its thresholds throws here.
        /// </summary>
        internal static TelescopePairEvidence Read(ConfigNode parent)
        {
            var nodes = parent.GetNodes(Node);
            var required = new[] { "version", "planet", "sample", "maximumSeparationRadii", "minimumPlanetPixels", "minimumMoonPixels" };
            if (nodes.Length != 1 || required.Any(key => nodes[0].GetValues(key).Length != 1) || nodes[0].GetValue("version") != "1")
                throw new ArgumentException("Invalid planet/moon evidence node.");
            var node = nodes[0];
            var values = node.GetValue("sample").Split(',').Select(Parse).ToArray();
            if (values.Length != 10) throw new ArgumentException("Invalid planet/moon frame.");
            var sample = new TelescopePairSample(values[0], values[1], values[2], values[3], values[4], values[5], values[6], values[7], values[8], values[9]);
            // required[3] to required[5] are the three threshold keys, in the constructor's
            // parameter order.
            return new TelescopePairEvidence(node.GetValue("planet"), sample, Parse(node.GetValue(required[3])), Parse(node.GetValue(required[4])), Parse(node.GetValue(required[5])));
        }
        private static double Parse(string value) => double.Parse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        internal void Write(ConfigNode parent)
        {
            var node = parent.AddNode(Node);
            node.AddValue("version", "1"); node.AddValue("planet", Planet);
            var s = Sample;
            // The "R" format round-trips each double exactly, so Read rebuilds the same sample and
            // reaches the same verdict.
            node.AddValue("sample", string.Join(",", new[] { s.UT, s.PX, s.PY, s.PZ, s.MX, s.MY, s.MZ, s.PlanetRadius, s.MoonRadius, s.Fov }.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture))));
            node.AddValue("maximumSeparationRadii", MaximumSeparationRadii.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            node.AddValue("minimumPlanetPixels", MinimumPlanetPixels.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            node.AddValue("minimumMoonPixels", MinimumMoonPixels.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Immutable snapshot of planet and moon centres in telescope coordinates, with Z along the
    /// view axis, plus radii and full field of view in degrees.
    /// </summary>
    internal sealed class TelescopePairSample
    {
        internal double UT { get; } internal double PX { get; } internal double PY { get; } internal double PZ { get; }
        internal double MX { get; } internal double MY { get; } internal double MZ { get; }
        internal double PlanetRadius { get; } internal double MoonRadius { get; } internal double Fov { get; }
        /// <summary>
        /// Angular radius is asin(radius / distance). The constructor keeps distance above radius,
        /// so the argument stays below 1; for example, radius 600 at distance 1200 gives 30°.
        /// </summary>
        internal double PlanetAngle { get { return Math.Asin(PlanetRadius / Norm(PX, PY, PZ)); } }
        internal double MoonAngle { get { return Math.Asin(MoonRadius / Norm(MX, MY, MZ)); } }
        /// <summary>
        /// Angle between the two direction vectors as atan2(|P×M|, P·M), in the range 0 to π. It
        /// stays accurate for very small angles, where acos loses precision.
        /// </summary>
        internal double Separation { get { return Math.Atan2(Norm(PY * MZ - PZ * MY, PZ * MX - PX * MZ, PX * MY - PY * MX), PX * MX + PY * MY + PZ * MZ); } }
        /// <summary>
        /// Fov·π/360 is the half field in radians, so this is the disk's diameter on a
        /// 512-pixel-wide frame. For example, fov 10° (tan 5° ≈ 0.0875) and an angular radius of
        /// 0.5° (tan ≈ 0.00873) give about 51 pixels.
        /// </summary>
        internal double PlanetPixels { get { return 512 * Math.Tan(PlanetAngle) / Math.Tan(Fov * Math.PI / 360); } }
        internal double MoonPixels { get { return 512 * Math.Tan(MoonAngle) / Math.Tan(Fov * Math.PI / 360); } }
        internal TelescopePairSample(double ut, double px, double py, double pz, double mx, double my, double mz, double planetRadius, double moonRadius, double fov)
        {
            // Rejects non-finite input, negative UT, non-positive radii, a fov outside
            // TelescopeOptics limits, and a camera inside either body. The norm check catches
            // finite coordinates whose squares overflow to infinity.
            if (new[] { ut, px, py, pz, mx, my, mz, planetRadius, moonRadius, fov }.Any(n => !Finite(n)) || ut < 0 || planetRadius <= 0 || moonRadius <= 0 || fov < TelescopeOptics.MinFieldOfView || fov > TelescopeOptics.MaxFieldOfView ||
                !Finite(Norm(px, py, pz)) || !Finite(Norm(mx, my, mz)) || Norm(px, py, pz) <= planetRadius || Norm(mx, my, mz) <= moonRadius)
                throw new ArgumentException("Invalid planet/moon frame.");
            UT = ut; PX = px; PY = py; PZ = pz; MX = mx; MY = my; MZ = mz; PlanetRadius = planetRadius; MoonRadius = moonRadius; Fov = fov;
        }
        /// <summary>
        /// Checks run in a fixed order and the first failure's code is returned; an empty string
        /// means the composition passes.
        /// </summary>
        internal string Failure(double maximumSeparationRadii, double minimumPlanetPixels, double minimumMoonPixels)
        {
            if (!SettingsValid(maximumSeparationRadii, minimumPlanetPixels, minimumMoonPixels)) return "Geometry";
            if (!Fits(PX, PY, PZ, PlanetRadius) || !Fits(MX, MY, MZ, MoonRadius)) return "Field";
            // The disks may not touch or overlap; the 1e-10 radian margin treats exact contact as
            // overlap.
            if (Separation <= PlanetAngle + MoonAngle + 1e-10) return "Overlap";
            if (PlanetPixels < minimumPlanetPixels || MoonPixels < minimumMoonPixels) return "Small";
            // The limit scales with the planet's apparent size: with a planet angular radius of 1°
            // and a setting of 32, the moon must lie within 32°.
            if (Separation > maximumSeparationRadii * PlanetAngle) return "Far";
            return "";
        }
        /// <summary>
        /// For half-angle m (with a 1% margin), z·sin m − |x|·cos m is the distance from the centre
        /// to the frame's side plane. Requiring at least the radius on both axes keeps the whole
        /// sphere inside the square view; z &gt; 0 keeps it in front of the camera.
        /// </summary>
        private bool Fits(double x, double y, double z, double radius)
        {
            double m = Fov * Math.PI / 360 * .99;
            return z > 0 && z * Math.Sin(m) - Math.Abs(x) * Math.Cos(m) >= radius && z * Math.Sin(m) - Math.Abs(y) * Math.Cos(m) >= radius;
        }
        internal static bool SettingsValid(double separation, double planetPixels, double moonPixels)
        {
            // Separation must lie in 1 to 256 radii and each pixel minimum in 1 to 512; NaN or
            // infinity fails.
            return Finite(separation) && separation >= 1 && separation <= 256 && Finite(planetPixels) && planetPixels >= 1 && planetPixels <= 512 && Finite(moonPixels) && moonPixels >= 1 && moonPixels <= 512;
        }
        private static double Norm(double x, double y, double z) { return Math.Sqrt(x * x + y * y + z * z); }
        private static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }
    }

    internal sealed class TelescopePairSession
    {
        private readonly ModuleKoffeeTelescope telescope;
        /// <summary>
        /// reason holds the latest status code, and "" means a capture may be requested.
        /// requestedState and requestedMoon snapshot what the player asked to capture.
        /// </summary>
        private ModuleKoffeeExperiment experiment; private CelestialBody planet; private CelestialBody selected; private string reason = "Select"; private ExperimentContainerState requestedState; private CelestialBody requestedMoon; private Vector2 scroll;
        internal TelescopePairSession(ModuleKoffeeTelescope telescope) { this.telescope = telescope; }
        /// <summary>
        /// Returns the chosen moon only while the target is this session's planet and the moon
        /// still orbits it.
        /// </summary>
        internal CelestialBody CompanionFor(CelestialBody target) { return target == planet && selected?.referenceBody == target ? selected : null; }
        internal bool HasRequest { get { return requestedState != null; } }
        internal bool Applies(ModuleKoffeeExperiment candidate)
        { StationExperimentDefinition definition; return candidate != null && StationExperimentCatalogLoader.Current.TryGet(candidate.experimentID, out definition) && StationTelescopeObservation.IsPair(definition); }
        /// <summary>
        /// Sets a non-empty reason so RequestCapture refuses until Frame evaluates again.
        /// </summary>
        internal void Suspend() { requestedState = null; requestedMoon = null; reason = "Image"; }
        internal void Reset() { Suspend(); experiment = null; planet = null; selected = null; }
        internal void Select(CelestialBody moon)
        {
            // Ignores bodies that are stars, the planet itself, not in orbit around it, or no
            // longer in FlightGlobals.Bodies.
            if (planet == null || moon == planet || moon.isStar || moon.referenceBody != planet || !FlightGlobals.Bodies.Contains(moon)) return;
            selected = moon; Suspend();
        }
        internal bool RequestCapture()
        { if (reason != "" || requestedState != null || selected == null || experiment?.State == null || experiment.State.TelescopeCapture != null || !telescope.HasCurrentImage || telescope.TargetBody != planet) return false; requestedState = experiment.State; requestedMoon = selected; return true; }
        internal void Frame(ModuleKoffeeExperiment candidate)
        {
            if (!Applies(candidate)) { Reset(); return; }
            // A change of experiment or telescope target discards the selection and any pending
            // request.
            if (candidate != experiment || planet != telescope.TargetBody) { Reset(); experiment = candidate; planet = telescope.TargetBody; }
            if (selected == null) { Suspend(); reason = "Select"; return; }
            // Evaluation runs on every call, so reason stays current even with nothing queued.
            TelescopePairSample sample; reason = Evaluate(selected, out sample); if (!HasRequest) return;
            var state = requestedState;
            // The request is honoured only if the new evaluation passes, the moon is unchanged,
            // and the experiment still has the same state object.
            bool ok = reason == "" && sample != null && selected == requestedMoon && state == experiment.State;
            Suspend(); if (!ok) { reason = "Rejected"; return; }
            // Evaluate used the same telescope thresholds, so this constructor's revalidation sees
            // a passing sample.
            var evidence = new TelescopePairEvidence(planet.bodyName, sample, telescope.pairMaximumSeparationRadii, telescope.pairMinimumPlanetDiameterPixels, telescope.pairMinimumMoonDiameterPixels);
            var s = evidence.Sample;
            // The capture names the moon as its target, copies the moon's geometry from the sample
            // and carries the pair evidence.
            var capture = new TelescopeCapture(selected.bodyName, telescope.vessel.mainBody.bodyName, StationExperimentRuntime.CurrentSituation(telescope.vessel), telescope.vessel.id, telescope.part.persistentId,
                s.UT, s.MX, s.MY, s.MZ, s.MoonRadius, s.Fov, telescope.captureMaximumErrorDegrees, telescope.captureFieldFraction, telescope.captureMinimumDiameterPixels, null, evidence);
            // Passes the container id and revision captured at request time, not values read now.
            reason = experiment.TryRecordTelescopeCapture(state.ContainerId, state.Revision, capture) ? "Saved" : "Rejected";
        }
        /// <summary>
        /// Checks run in order: target validity, optics, sample construction, pair thresholds,
        /// occlusion by other bodies, the shared acquisition state, the experiment's body list,
        /// then any capture already stored.
        /// </summary>
        private string Evaluate(CelestialBody moon, out TelescopePairSample sample)
        {
            sample = null;
            if (planet == null || moon == planet || planet.isStar || moon.isStar || moon.referenceBody != planet || !FlightGlobals.Bodies.Contains(planet) || !FlightGlobals.Bodies.Contains(moon)) return "Target";
            Transform t = telescope.OpticalReference; if (t == null) return "Optics";
            // Offsets from the optical reference are projected onto its right, up and forward axes
            // by Dot to get telescope-frame coordinates.
            var planetCoord = planet.position - (Vector3d)t.position; var moonCoord = moon.position - (Vector3d)t.position;
            try { sample = new TelescopePairSample(telescope.SampleUniversalTime, Dot(planetCoord, t.right), Dot(planetCoord, t.up), Dot(planetCoord, t.forward), Dot(moonCoord, t.right), Dot(moonCoord, t.up), Dot(moonCoord, t.forward), planet.Radius, moon.Radius, telescope.FieldOfView); }
            catch (ArgumentException) { return "Geometry"; }
            string failure = sample.Failure(telescope.pairMaximumSeparationRadii, telescope.pairMinimumPlanetDiameterPixels, telescope.pairMinimumMoonDiameterPixels);
            if (failure != "") return failure;
            // Any third body that occludes either disk rejects the frame as "Overlap"; this test
            // uses unprojected offsets from the same origin.
            foreach (var body in FlightGlobals.Bodies)
            {
                if (body == planet || body == moon) continue; var c = body.position - (Vector3d)t.position;
                if (TelescopeOptics.DiskOccluded(planetCoord.x, planetCoord.y, planetCoord.z, planet.Radius, c.x, c.y, c.z, body.Radius) ||
                    TelescopeOptics.DiskOccluded(moonCoord.x, moonCoord.y, moonCoord.z, moon.Radius, c.x, c.y, c.z, body.Radius)) return "Overlap";
            }
            TelescopeCapture observed;
            string currentState = TelescopeObservationAcquisition.Evaluate(telescope, experiment, out observed, true); if (currentState != "") return currentState;
            StationExperimentDefinition definition;
            if (!StationExperimentCatalogLoader.Current.TryGet(experiment.experimentID, out definition) || !definition.AllowsBody(moon.bodyName)) return "Target";
            // A capture already on this container gives "Saved" if it targets this moon and
            // "Bound" otherwise.
            if (experiment.State.TelescopeCapture != null) return experiment.State.TelescopeCapture.Target == moon.bodyName ? "Saved" : "Bound";
            return "";
        }
        private static double Dot(Vector3d a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        private string Message(string key)
        {
            if (key == "") key = "Ready";
            // Pair-specific codes use the pair key prefix and all others the generic telescope
            // prefix; an empty code is shown as "Ready".
            return Localizer.Format((key == "Select" || key == "Field" || key == "Far" || key == "Overlap" || key == "Small" || key == "Ready" || key == "Completed" || key == "Saved" || key == "Bound" || key == "Rejected" ? "#Koffee_Pair_Reason_" : "#Koffee_Telescope_Reason_") + key);
        }
        internal void Draw(Rect area)
        {
            GUI.Box(area, Localizer.Format("#Koffee_Pair_Moons"));
            // Moons are listed only while the session planet is still the telescope target.
            var moons = planet != null && planet == telescope.TargetBody ? FlightGlobals.Bodies.Where(b => b != planet && !b.isStar && b.referenceBody == planet).ToArray() : Array.Empty<CelestialBody>();
            scroll = GUI.BeginScrollView(new Rect(area.x + 6, area.y + 30, area.width - 12, 420), scroll, new Rect(0, 0, area.width - 36, Math.Max(410, moons.Length * 92)));
            for (int i = 0; i < moons.Length; i++)
            {
                var moon = moons[i];
                if (GUI.Button(new Rect(0, i * 92, area.width - 38, 26), (moon == selected ? "> " : "") + TelescopeBodyNames.Display(moon, ""))) Select(moon);
                TelescopePairSample s;
                string status = Evaluate(moon, out s);
                // Experiments on live parts of this vessel with the same experiment id that
                // already hold a pair observation of this moon.
                var matches = telescope.vessel.parts.Where(p => p != null && p.State != PartStates.DEAD).SelectMany(p => p.Modules.OfType<ModuleKoffeeExperiment>()).Where(e => e.experimentID == experiment?.experimentID && e.TelescopeObservations.Any(c => c.Target == moon.bodyName && c.Pair != null)).ToArray();
                var subject = ResearchAndDevelopment.GetSubjectByID(experiment?.experimentID + "@" + moon.name + "InSpaceHigh");
                // Shows "Completed" when the subject's science is within 1e-5 of its cap or a
                // matching container is Finalized or Spent. Otherwise any match shows "Saved",
                // replacing the evaluated status.
                if ((subject != null && subject.science >= subject.scienceCap - .00001) || matches.Any(e => e.State?.Status == ExperimentContainerStatus.Finalized || e.State?.Status == ExperimentContainerStatus.Spent)) status = "Completed";
                else if (matches.Length > 0) status = "Saved";
                GUI.Label(new Rect(0, i * 92 + 28, area.width - 38, 60), Message(status));
            }
            GUI.EndScrollView();
            GUI.Label(new Rect(area.x + 10, area.y + 470, area.width - 20, 125), Localizer.Format("#Koffee_Pair_Conditions", telescope.pairMaximumSeparationRadii.ToString("G4"), telescope.pairMinimumPlanetDiameterPixels.ToString("G4"), telescope.pairMinimumMoonDiameterPixels.ToString("G4")));
            GUI.Label(new Rect(area.x + 10, area.y + 606, area.width - 20, 100), Message(reason));
            // The button is enabled only when nothing blocks a capture, no request is queued and
            // an image exists. The previous GUI.enabled value is restored afterwards.
            bool enabled = GUI.enabled; GUI.enabled = enabled && reason == "" && !HasRequest && telescope.HasCurrentImage;
            if (GUI.Button(new Rect(area.x + 10, area.y + 720, area.width - 20, 36), Localizer.Format("#Koffee_Pair_Capture"))) RequestCapture();
            GUI.enabled = enabled;
        }
    }
}
