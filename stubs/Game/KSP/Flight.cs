// Stand-in for the game: the flight integrator (a vessel's environment each physics step) and scaled-space faders.
using UnityEngine;

public class FlightIntegrator : VesselModule { }

public class ScaledSpaceFader : MonoBehaviour { }
