// Stand-in for the game: celestial bodies and their Kepler orbits read from the BODY nodes of the game's data, the
// universal clock, time warp, and double-precision vectors.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3d zero => new Vector3d(0, 0, 0);
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);
    public double sqrMagnitude => x * x + y * y + z * z;
    public Vector3d normalized { get { double m = magnitude; return m > 0 ? this / m : zero; } }
    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static double Distance(Vector3d a, Vector3d b) => (a - b).magnitude;
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator *(double d, Vector3d a) => a * d;
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);
    public static explicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public override string ToString() => $"[{x:G6}, {y:G6}, {z:G6}]";
}

/// <summary>A Kepler orbit about a body: elements, period, and position at a time.</summary>
public class Orbit
{
    public double semiMajorAxis, eccentricity, inclination, LAN, argumentOfPeriapsis, meanAnomalyAtEpoch, epoch;
    public CelestialBody referenceBody;
    public Orbit() { }
    public Orbit(double inc, double e, double sma, double lan, double argPe, double mEp, double t, CelestialBody body)
    {
        inclination = inc; eccentricity = e; semiMajorAxis = sma; LAN = lan; argumentOfPeriapsis = argPe;
        meanAnomalyAtEpoch = mEp; epoch = t; referenceBody = body;
    }
    public Orbit(Orbit o) : this(o.inclination, o.eccentricity, o.semiMajorAxis, o.LAN, o.argumentOfPeriapsis, o.meanAnomalyAtEpoch, o.epoch, o.referenceBody) { }

    double Mu => referenceBody?.gravParameter ?? 0;
    public double meanMotion => Math.Sqrt(Mu / Math.Pow(Math.Abs(semiMajorAxis), 3));
    public double period => eccentricity < 1 ? 2 * Math.PI / meanMotion : double.PositiveInfinity;
    public double PeR => semiMajorAxis * (1 - eccentricity);
    public double ApR => eccentricity < 1 ? semiMajorAxis * (1 + eccentricity) : double.PositiveInfinity;
    public double PeA => PeR - (referenceBody?.Radius ?? 0);
    public double ApA => ApR - (referenceBody?.Radius ?? 0);
    double SemiLatusRectum => semiMajorAxis * (1 - eccentricity * eccentricity);

    /// <summary>The true anomaly (radians, 0..π) at which the orbit reaches the radius; NaN if it never does.</summary>
    public double TrueAnomalyAtRadius(double r)
    {
        if (eccentricity == 0) return 0;
        double c = (SemiLatusRectum / r - 1) / eccentricity;
        return c < -1 || c > 1 ? double.NaN : Math.Acos(c);
    }
    double MeanAnomalyAt(double trueAnomaly)
    {
        double e = eccentricity;
        if (e < 1)
        {
            double E = 2 * Math.Atan(Math.Sqrt((1 - e) / (1 + e)) * Math.Tan(trueAnomaly / 2));
            return E - e * Math.Sin(E);
        }
        double H = 2 * Math.Atanh(Math.Sqrt((e - 1) / (e + 1)) * Math.Tan(trueAnomaly / 2));
        return e * Math.Sinh(H) - H;
    }
    /// <summary>The first time at or after UT when the orbit is at the true anomaly (radians).</summary>
    public double GetUTforTrueAnomaly(double trueAnomaly, double UT)
    {
        double dt = (MeanAnomalyAt(trueAnomaly) - MeanAnomalyAtUT(UT)) / meanMotion;
        if (eccentricity < 1) { double p = period; dt = ((dt % p) + p) % p; }
        return UT + dt;
    }
    public double MeanAnomalyAtUT(double UT) => meanAnomalyAtEpoch + meanMotion * (UT - epoch);
    public double TrueAnomalyAtUT(double UT)
    {
        double M = MeanAnomalyAtUT(UT), e = eccentricity;
        if (e < 1)
        {
            M %= 2 * Math.PI;
            double E = M;
            for (int i = 0; i < 50; i++) E -= (E - e * Math.Sin(E) - M) / (1 - e * Math.Cos(E));
            return 2 * Math.Atan2(Math.Sqrt(1 + e) * Math.Sin(E / 2), Math.Sqrt(1 - e) * Math.Cos(E / 2));
        }
        double H = Math.Asinh(M / e);
        for (int i = 0; i < 50; i++) H -= (e * Math.Sinh(H) - H - M) / (e * Math.Cosh(H) - 1);
        return 2 * Math.Atan(Math.Sqrt((e + 1) / (e - 1)) * Math.Tanh(H / 2));
    }
    public double GetRadiusAtUT(double UT) => SemiLatusRectum / (1 + eccentricity * Math.Cos(TrueAnomalyAtUT(UT)));
    public double altitude => GetRadiusAtUT(Planetarium.GetUniversalTime()) - (referenceBody?.Radius ?? 0);

    /// <summary>Position relative to the reference body at UT (x, y in the equatorial plane, z north).</summary>
    public Vector3d getRelativePositionAtUT(double UT)
    {
        double nu = TrueAnomalyAtUT(UT), r = SemiLatusRectum / (1 + eccentricity * Math.Cos(nu));
        double u = nu + argumentOfPeriapsis * Math.PI / 180, O = LAN * Math.PI / 180, i = inclination * Math.PI / 180;
        return new Vector3d(
            r * (Math.Cos(O) * Math.Cos(u) - Math.Sin(O) * Math.Sin(u) * Math.Cos(i)),
            r * (Math.Sin(O) * Math.Cos(u) + Math.Cos(O) * Math.Sin(u) * Math.Cos(i)),
            r * Math.Sin(u) * Math.Sin(i));
    }

    internal static Orbit Parse(ConfigNode n, Func<string, CelestialBody> body)
    {
        double D(string k) => double.TryParse(n.GetValue(k), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
        var refName = n.GetValue("REF") ?? n.GetValue("referenceBody");
        var reference = int.TryParse(refName, out int index) ? FlightGlobals.Bodies.FirstOrDefault(b => b.flightGlobalsIndex == index) : body(refName);
        return new Orbit(D("INC"), D("ECC"), D("SMA"), D("LAN"), D("LPE"), D("MNA"), D("EPH"), reference);
    }
    internal void Save(ConfigNode n)
    {
        var c = CultureInfo.InvariantCulture;
        n.AddValue("SMA", semiMajorAxis.ToString("R", c)); n.AddValue("ECC", eccentricity.ToString("R", c));
        n.AddValue("INC", inclination.ToString("R", c)); n.AddValue("LPE", argumentOfPeriapsis.ToString("R", c));
        n.AddValue("LAN", LAN.ToString("R", c)); n.AddValue("MNA", meanAnomalyAtEpoch.ToString("R", c));
        n.AddValue("EPH", epoch.ToString("R", c)); n.AddValue("REF", referenceBody?.flightGlobalsIndex ?? 0);
    }
}

/// <summary>A body's biomes, as bands of latitude: each BIOME node names its minLatitude and maxLatitude.</summary>
public class CBAttributeMapSO
{
    public class MapAttribute
    {
        public string name = "", displayname = "", localizationTag = "";
        public float value;
        public Color mapColor;
    }
    public MapAttribute[] Attributes = Array.Empty<MapAttribute>();
    internal readonly List<(MapAttribute biome, double minLat, double maxLat)> bands = new List<(MapAttribute, double, double)>();
    /// <summary>
    /// Longitude is not used here. Only the first latitude band that holds the point counts, and a
    /// point outside every band gets the first attribute, or null when there are none. The game
    /// instead looks the point up on the body's biome map, by both latitude and longitude.
    /// </summary>
    public MapAttribute GetAtt(double latRad, double lonRad)
    {
        double lat = latRad * 180 / Math.PI;
        foreach (var b in bands) if (lat >= b.minLat && lat <= b.maxLat) return b.biome;
        return Attributes.FirstOrDefault();
    }
}

/// <summary>The terrain of a body: a height above the radius per latitude band, from the BIOME nodes' terrainAltitude.</summary>
public class PQS : MonoBehaviour
{
    public double radius;
    internal readonly List<(double minLat, double maxLat, double height)> heights = new List<(double, double, double)>();
    /// <summary>
    /// Longitude is ignored here. The height is flat across a band, and a point outside every band
    /// gets the bare radius. The game's terrain varies with both latitude and longitude.
    /// </summary>
    public double GetSurfaceHeight(double lat, double lon)
    {
        foreach (var h in heights) if (lat >= h.minLat && lat <= h.maxLat) return radius + h.height;
        return radius;
    }
}

public class CelestialBody : MonoBehaviour, ITargetable
{
    public string bodyName = "", bodyDisplayName = "", bodyDescription = "";
    public int flightGlobalsIndex;
    public double Radius, gravParameter, atmosphereDepth, atmospherePressureSeaLevel = 101.325, atmosphereScaleHeight = 5000, rotationPeriod = 21600, sphereOfInfluence = double.PositiveInfinity;
    public double solarLuminosity;
    public bool atmosphere, atmosphereContainsOxygen, hasSolidSurface = true, isStar, ocean, isHomeWorld;
    public Orbit orbit;
    public CelestialBody referenceBody;
    public List<CelestialBody> orbitingBodies = new List<CelestialBody>();
    public CBAttributeMapSO BiomeMap = new CBAttributeMapSO();
    public PQS pqsController;
    public GameObject scaledBody;
    /// <summary>Position in the world frame at the current time (the floating origin subtracted).</summary>
    public Vector3d position;
    public string displayName => bodyDisplayName;
    public string GetDisplayName() => bodyDisplayName;
    public string GetName() => bodyName;
    public Vessel GetVessel() => null;

    /// <summary>Position in the fixed frame with the star at the origin, at UT.</summary>
    public Vector3d AbsolutePositionAt(double UT) =>
        referenceBody == null || orbit == null ? Vector3d.zero : referenceBody.AbsolutePositionAt(UT) + orbit.getRelativePositionAtUT(UT);

    /// <summary>Static pressure (kPa) at the altitude, falling off exponentially up to the top of the atmosphere.</summary>
    public double GetPressure(double altitude)
    {
        // Here pressure follows one exponential with a fixed scale height and drops to zero at
        // atmosphereDepth. The game reads it from the body's pressure curve.
        if (!atmosphere || altitude >= atmosphereDepth) return 0;
        return atmospherePressureSeaLevel * Math.Exp(-Math.Max(0, altitude) / atmosphereScaleHeight);
    }
    public double TerrainAltitude(double latitude, double longitude, bool allowNegative = false)
    {
        if (pqsController == null) return 0;
        double h = pqsController.GetSurfaceHeight(latitude, longitude) - Radius;
        return allowNegative ? h : Math.Max(0, h);
    }
    /// <summary>The direction (unit, fixed frame) from the centre to the point at latitude and longitude (degrees).</summary>
    public Vector3d GetSurfaceNVector(double lat, double lon)
    {
        double la = lat * Math.PI / 180, lo = lon * Math.PI / 180;
        return new Vector3d(Math.Cos(la) * Math.Cos(lo), Math.Cos(la) * Math.Sin(lo), Math.Sin(la));
    }
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt) => position + GetSurfaceNVector(lat, lon) * (Radius + alt);
    public double GetAltitude(Vector3d worldPosition) => (worldPosition - position).magnitude - Radius;
}

public static class Planetarium
{
    static double ut;
    public static double GetUniversalTime() => ut;
    public static void SetUniversalTime(double value) { ut = value; FlightGlobals.UpdatePositions(); }
    public static PlanetariumFetch fetch { get; } = new PlanetariumFetch();
    public class PlanetariumFetch
    {
        public CelestialBody Sun => FlightGlobals.Bodies.FirstOrDefault(b => b.isStar);
        public CelestialBody Home => FlightGlobals.GetHomeBody();
    }
}

public static class ScaledSpace
{
    public const double ScaleFactor = 6000;
    public static Vector3d LocalToScaledSpace(Vector3d localSpace) => localSpace / ScaleFactor;
    public static Vector3d ScaledToLocalSpace(Vector3d scaledSpace) => scaledSpace * ScaleFactor;
}

/// <summary>Time warp: the host sets the rate; the game's rules drop it to 1× where the code asks.</summary>
public class TimeWarp : MonoBehaviour
{
    public enum Modes { HIGH, LOW }
    public static readonly float[] Rates = { 1, 5, 10, 50, 100, 1000, 10000, 100000 };
    public static int CurrentRateIndex { get; private set; }
    public static float CurrentRate => Rates[CurrentRateIndex];
    public static Modes WarpMode { get; set; } = Modes.HIGH;
    public static float fixedDeltaTime => Time.fixedDeltaTime * CurrentRate;
    public static float deltaTime => Time.deltaTime * CurrentRate;
    public static TimeWarp fetch { get; } = new TimeWarp();
    public static void SetRate(int rateIndex, bool instant, bool postScreenMessage = true)
    {
        int index = Math.Max(0, Math.Min(Rates.Length - 1, rateIndex));
        if (index == CurrentRateIndex) return;
        CurrentRateIndex = index;
        // On-rails warp packs the loaded vessels; back at 1x they are unpacked again.
        foreach (var v in FlightGlobals.VesselsLoaded)
            if (index > 0 && WarpMode == Modes.HIGH) { if (!v.packed) v.GoOnRails(); }
            else if (v.packed) v.GoOffRails();
        GameEvents.onTimeWarpRateChanged.Fire();
        if (postScreenMessage) ScreenMessages.PostScreenMessage("Time warp " + CurrentRate.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x", 2f, ScreenMessageStyle.UPPER_CENTER);
    }
    /// <summary>
    /// This does nothing here. In the game it stops a warp that was set to run up to a chosen time.
    /// </summary>
    public void CancelAutoWarp() { }
}

public static class PhysicsGlobals
{
    public static double ThermalIntegrationMinStep = 0.02;
    public static double StefanBoltzmanConstant = 5.670373e-8;
}

public static class CheatOptions
{
    public static bool IgnoreMaxTemperature;
    public static bool InfiniteElectricity;
}

/// <summary>The floating origin, and the bodies read from the game's BODY nodes.</summary>
public static partial class FlightGlobals
{
    public static readonly List<CelestialBody> Bodies = new List<CelestialBody>();
    public static CelestialBody GetBodyByName(string name) => Bodies.FirstOrDefault(b => b.bodyName == name);
    public static CelestialBody GetHomeBody() => Bodies.FirstOrDefault(b => b.isHomeWorld) ?? Bodies.FirstOrDefault(b => !b.isStar);
    public static CelestialBody currentMainBody => ActiveVessel?.mainBody ?? GetHomeBody();
    /// <summary>Where the world frame's origin is in the fixed frame: the active vessel, as the game keeps it.</summary>
    public static Vector3d Origin { get; private set; }

    /// <summary>Builds the bodies from BODY nodes: name, radius, gravParameter, atmosphere, orbit, biomes.</summary>
    public static void LoadBodies(IEnumerable<ConfigNode> nodes)
    {
        Bodies.Clear();
        var c = CultureInfo.InvariantCulture;
        foreach (var n in nodes)
        {
            double D(string k, double d = 0) => double.TryParse(n.GetValue(k), NumberStyles.Float, c, out double v) ? v : d;
            bool B(string k, bool d = false) => bool.TryParse(n.GetValue(k), out bool v) ? v : d;
            var go = new GameObject(n.GetValue("name"));
            UnityEngine.Object.DontDestroyOnLoad(go);
            var b = go.AddComponent<CelestialBody>();
            b.bodyName = n.GetValue("name"); b.bodyDisplayName = n.GetValue("displayName") ?? b.bodyName + "^N";
            b.flightGlobalsIndex = Bodies.Count; b.Radius = D("radius"); b.gravParameter = D("gravParameter");
            b.atmosphere = B("atmosphere"); b.atmosphereDepth = D("atmosphereDepth"); b.atmosphereContainsOxygen = B("atmosphereContainsOxygen");
            b.atmospherePressureSeaLevel = D("pressureSeaLevel", 101.325); b.atmosphereScaleHeight = D("scaleHeight", 5000);
            b.hasSolidSurface = B("hasSolidSurface", true); b.isStar = B("isStar"); b.isHomeWorld = B("isHomeWorld"); b.ocean = B("ocean");
            b.solarLuminosity = D("luminosity"); b.rotationPeriod = D("rotationPeriod", 21600); b.sphereOfInfluence = D("sphereOfInfluence", double.PositiveInfinity);
            b.scaledBody = new GameObject(b.bodyName + " scaled");
            UnityEngine.Object.DontDestroyOnLoad(b.scaledBody);
            if (b.hasSolidSurface)
            {
                var pqs = go.AddComponent<PQS>();
                pqs.radius = b.Radius;
                b.pqsController = pqs;
            }
            var biomes = new List<CBAttributeMapSO.MapAttribute>();
            foreach (var bn in n.GetNodes("BIOME"))
            {
                var a = new CBAttributeMapSO.MapAttribute { name = bn.GetValue("name"), displayname = bn.GetValue("displayName") ?? bn.GetValue("name"), localizationTag = bn.GetValue("displayName") ?? bn.GetValue("name") };
                double min = double.Parse(bn.GetValue("minLatitude") ?? "-90", c), max = double.Parse(bn.GetValue("maxLatitude") ?? "90", c);
                biomes.Add(a);
                b.BiomeMap.bands.Add((a, min, max));
                if (b.pqsController != null && bn.HasValue("terrainAltitude")) b.pqsController.heights.Add((min, max, double.Parse(bn.GetValue("terrainAltitude"), c)));
            }
            b.BiomeMap.Attributes = biomes.ToArray();
            Bodies.Add(b);
        }
        foreach (var n in nodes)
        {
            var b = GetBodyByName(n.GetValue("name"));
            var o = n.GetNode("ORBIT");
            if (o == null) continue;
            b.orbit = Orbit.Parse(o, GetBodyByName);
            b.referenceBody = b.orbit.referenceBody;
            b.referenceBody?.orbitingBodies.Add(b);
        }
        UpdatePositions();
    }

    /// <summary>Moves the world frame to the active vessel and places the bodies and loaded vessels in it.</summary>
    public static void UpdatePositions()
    {
        double ut = Planetarium.GetUniversalTime();
        var active = ActiveVessel;
        Origin = active != null && active.loaded ? active.AbsolutePosition(ut) : Vector3d.zero;
        foreach (var b in Bodies) b.position = b.AbsolutePositionAt(ut) - Origin;
        foreach (var v in Vessels.Where(v => v.loaded)) v.PlaceInWorld(ut);
    }
}
