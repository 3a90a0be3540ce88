// Stand-in for the game: the flight integrator (a loaded vessel's environment each physics step: sunlight, solar flux,
// atmosphere, part heat) and scaled-space faders (a body's scaled renderer and its fade property).
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class FlightIntegrator : VesselModule
{
    double solarFlux;
    CelestialBody currentMainBody;
    public bool isRunning { get; private set; }

    /// <summary>Each physics step of a loaded, unpacked vessel in flight: the sun, then the vacuum or atmosphere constants.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        isRunning = HighLogic.LoadedSceneIsFlight && vessel != null && vessel.loaded && !vessel.packed;
        if (!isRunning) return;
        currentMainBody = vessel.mainBody;
        CalculateSunBodyFlux();
        if (currentMainBody != null && currentMainBody.atmosphere && vessel.altitude < currentMainBody.atmosphereDepth) CalculateConstantsAtmosphere();
        else CalculateConstantsVacuum();
        UpdateThermal();
        vessel.lastUT = Planetarium.GetUniversalTime();
    }

    /// <summary>Each part's heat flux of the step (kW) warms it by flux × step / thermal mass (kJ/K); the flux is used up.</summary>
    void UpdateThermal()
    {
        double step = TimeWarp.fixedDeltaTime;
        foreach (var p in vessel.parts.Where(p => p != null && p.State != PartStates.DEAD))
        {
            double flux = p.thermalInternalFlux + p.thermalConductionFlux + p.thermalConvectionFlux + p.thermalRadiationFlux;
            if (p.thermalMass > 0) p.temperature = Math.Max(0, p.temperature + flux * step / p.thermalMass);
            p.thermalInternalFlux = 0;
        }
    }

    /// <summary>Direct sunlight when no body stands between the vessel and the star; flux falls with the square of the distance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void CalculateSunBodyFlux()
    {
        double ut = Planetarium.GetUniversalTime();
        var star = FlightGlobals.Bodies.FirstOrDefault(b => b.isStar);
        if (star == null || star == vessel.mainBody) { vessel.directSunlight = star != null; solarFlux = 0; vessel.solarFlux = 0; return; }
        var at = vessel.AbsolutePosition(ut);
        var ray = star.AbsolutePositionAt(ut) - at;
        vessel.directSunlight = !FlightGlobals.Bodies.Any(b => b != star && Occludes(b, at, ray, ut));
        double d = ray.magnitude;
        solarFlux = vessel.directSunlight ? star.solarLuminosity / (4 * Math.PI * d * d) : 0;
        vessel.solarFlux = solarFlux;
    }
    static bool Occludes(CelestialBody b, Vector3d from, Vector3d ray, double ut)
    {
        var c = b.AbsolutePositionAt(ut) - from;
        double len = ray.magnitude, t = Vector3d.Dot(c, ray) / len;
        if (t <= 0 || t >= len) return false;
        return (c - ray / len * t).magnitude < b.Radius;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void CalculateConstantsVacuum() => vessel.staticPressurekPa = 0;
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void CalculateConstantsAtmosphere() => vessel.staticPressurekPa = currentMainBody.GetPressure(vessel.altitude);
}

public class ScaledSpaceFader : MonoBehaviour
{
    public Renderer r;
    public string floatName = "_Opacity";
    public CelestialBody celestialBody;
}
