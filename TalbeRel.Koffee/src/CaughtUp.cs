/*
 * Tracks crew air and health over spans of game time. DeadlyConditions compares a crew count with
 * air capacity, and DeadlyAirState runs a bounded air reserve forward through an interval. The
 * reserve refills while conditions are sufficient and drains otherwise, and a callback receives
 * the sub-spans of recovery or of exposure once air runs out. DeadlyHealth turns those spans into
 * points lost or regained. DeadlyEnvironment splits an interval into slices by whether the outside
 * pressure is positive. Each stateful class keeps a UT mark of time already counted, so
 * overlapping or repeated intervals are charged only once.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;

namespace TalbeRel.Koffee
{
    internal readonly struct DeadlyConditions
    {
        internal readonly int Crew;
        internal readonly double AirCapacity;
        internal readonly bool Oxygen;
        internal readonly bool Valid;

        internal DeadlyConditions(int crew, double airCapacity, bool oxygen = false)
        {
            Crew = crew;
            AirCapacity = airCapacity;
            Oxygen = oxygen;
            // Valid needs a non-negative crew and an air capacity that passes the Finite check and
            // is not negative.
            Valid = crew >= 0 && ExperimentContainerState.Finite(airCapacity) && airCapacity >= 0d;
        }

        /// <summary>
        /// The 1e-9 margin lets rounding such as 2.9999999999 against 3 crew still count as enough.
        /// </summary>
        internal bool Sufficient => Oxygen || AirCapacity + 1e-9 >= Crew;
    }

    internal sealed class DeadlyAirState
    {
        /// <summary>
        /// Air is added to and subtracted from in elapsed seconds, so this cap is 18 hours of
        /// reserve.
        /// </summary>
        internal const double AirMaximum = 64800d;
        internal double Air = AirMaximum;
        internal bool Initialized;
        internal bool Episode;
        internal bool Emergency;
        /// <summary>
        /// UT marks the latest time already accounted for.
        /// </summary>
        internal double UT;

        internal void Start(double now)
        {
            Initialized = true;
            UT = now;
        }

        /// <summary>
        /// Moves the mark without touching Air, so the time skipped over is never charged or
        /// refilled.
        /// </summary>
        internal void Rebase(double now)
        {
            UT = now;
        }

        internal DeadlyNotice Advance(double from, double to, bool enabled, bool sufficient,
            Action<double, double, bool> exposure)
        {
            // Times that fail the Time check, or a reversed interval, change nothing.
            if (!ScientistLevelHistory.Time(from) || !ScientistLevelHistory.Time(to) || to < from) return DeadlyNotice.None;
            if (!Initialized) Start(from);
            // Clamping to UT skips time already counted: with UT at 100, a call for 50 to 150 only
            // processes 100 to 150.
            var start = Math.Max(from, UT);
            if (to <= start) return DeadlyNotice.None;
            // UT advances even when disabled, so disabled time is not charged later.
            UT = to;
            if (!enabled) return DeadlyNotice.None;
            if (sufficient)
            {
                Episode = false;
                // Refills at one second per second up to the cap, and reports the whole span as
                // recovery.
                Air = Math.Min(AirMaximum, Air + to - start);
                exposure(start, to, true);
                return DeadlyNotice.None;
            }
            var entering = !Episode;
            Episode = true;
            // Exposure begins only when the reserve is gone: with Air 300, start 1000 and to 2000,
            // air lasts until 1300, Air drops to 0, and 1300 to 2000 is reported as exposure.
            var oxygenEnd = Math.Min(to, start + Air);
            Air = Math.Max(0d, Air - (to - start));
            if (oxygenEnd < to) exposure(oxygenEnd, to, false);
            // Shortage is reported only on the call that enters an episode.
            return entering ? DeadlyNotice.Shortage : DeadlyNotice.None;
        }
    }

    internal sealed class DeadlyHealth
    {
        /// <summary>
        /// At one point per second, going from full to zero takes 21600 seconds, which is six
        /// hours.
        /// </summary>
        internal const double Maximum = 21600d;
        internal const double Critical = 3600d;
        internal double Points = Maximum;
        internal double UT;
        internal bool Recovering;
        internal bool DeathApplied;
        internal bool CriticalAnnounced;

        internal void Apply(double from, double to, bool recovery)
        {
            // Only time past UT counts, and UT never moves backwards.
            var elapsed = Math.Max(0d, to - Math.Max(from, UT));
            UT = Math.Max(UT, to);
            // Once death is applied or points reach zero, points stay frozen while UT keeps
            // advancing.
            if (DeathApplied || Points <= 0d) return;
            Points = Math.Max(0d, Math.Min(Maximum, Points + (recovery ? elapsed : -elapsed)));
            Recovering = recovery && Points < Maximum;
            // Rising above Critical clears the flag, so a later drop can be announced again.
            if (Points > Critical) CriticalAnnounced = false;
        }

        internal string Status
        {
            get
            {
                if (Points >= Maximum) return "Stable";
                if (Recovering) return "Recovering";
                return Points <= Critical ? "Critical" : "Worsening";
            }
        }
    }

    internal sealed class DeadlyEva
    {
        internal const double FilterMaximum = 21600d;
        internal readonly DeadlyAirState Air = new DeadlyAirState();
        internal double Filter = FilterMaximum;
    }

    internal sealed class DeadlyEnvironment
    {
        private readonly CelestialBody body;
        private readonly Orbit orbit;
        private readonly bool local;
        internal string Identity { get; }

        internal DeadlyEnvironment(Vessel vessel)
        {
            body = vessel.mainBody;
            // Without an oxygen atmosphere, orbit stays null and local stays false, so Slices
            // yields one slice without oxygen.
            if (body?.atmosphere != true || !body.atmosphereContainsOxygen) { Identity = "vacuum"; return; }
            // An unloaded or packed vessel in flight is judged along a copy of its orbit; its
            // identity holds round-trip formatted elements, so equal orbits give equal strings.
            if ((!vessel.loaded || vessel.packed) && !vessel.Landed && !vessel.Splashed && vessel.orbit != null)
            {
                orbit = new Orbit(vessel.orbit);
                Identity = "orbit:" + body.flightGlobalsIndex + ":" +
                    orbit.semiMajorAxis.ToString("R", CultureInfo.InvariantCulture) + ":" +
                    orbit.eccentricity.ToString("R", CultureInfo.InvariantCulture) + ":" +
                    orbit.epoch.ToString("R", CultureInfo.InvariantCulture) + ":" +
                    orbit.meanAnomalyAtEpoch.ToString("R", CultureInfo.InvariantCulture);
                return;
            }
            // A loaded vessel uses its measured static pressure, and any other vessel uses the
            // body's pressure at its altitude.
            var pressure = vessel.loaded ? vessel.staticPressurekPa : body.GetPressure(vessel.altitude);
            local = ExperimentContainerState.Finite(pressure) && pressure > 0d;
            Identity = "local:" + body.flightGlobalsIndex + ":" + local;
        }

        internal System.Collections.Generic.IEnumerable<Slice> Slices(double from, double to)
        {
            // A fixed environment covers the whole interval with one slice.
            if (orbit == null || body == null) { yield return new Slice(from, to, local); yield break; }
            var points = new System.Collections.Generic.List<double> { from, to };
            // Crossings exist only when the orbit passes the top of the atmosphere, either between
            // periapsis and apoapsis or on an open orbit whose periapsis is inside it.
            if ((orbit.PeA < body.atmosphereDepth && orbit.ApA > body.atmosphereDepth) ||
                (orbit.eccentricity >= 1d && orbit.PeA < body.atmosphereDepth))
            {
                // The true anomaly at the atmosphere's edge radius and its negative give the two
                // crossings of that radius on each pass.
                var anomaly = orbit.TrueAnomalyAtRadius(body.Radius + body.atmosphereDepth);
                // A value that fails the Finite check ends enumeration here, before any slice is
                // yielded.
                if (!ExperimentContainerState.Finite(anomaly)) yield break;
                foreach (var value in new[] { anomaly, -anomaly })
                {
                    var time = orbit.GetUTforTrueAnomaly(value, 0d);
                    if (!ExperimentContainerState.Finite(time)) yield break;
                    if (orbit.eccentricity < 1d)
                    {
                        if (!(orbit.period > 0d) || !ExperimentContainerState.Finite(orbit.period)) yield break;
                        // Shifts the crossing forward by whole periods to the first one at or
                        // after from.
                        time += Math.Ceiling((from - time) / orbit.period) * orbit.period;
                        // Spans longer than 10000 periods yield no slices.
                        if ((to - from) / orbit.period > 10000d) yield break;
                        for (; time < to; time += orbit.period) if (time > from) points.Add(time);
                    }
                    else if (time > from && time < to) points.Add(time);
                }
            }
            // Each pair of neighbouring sorted times becomes a slice, and the altitude at its
            // midpoint decides oxygen, since no crossing lies inside it.
            var ordered = points.Distinct().OrderBy(t => t).ToArray();
            for (int i = 0; i + 1 < ordered.Length; i++)
            {
                var altitude = orbit.GetRadiusAtUT((ordered[i] + ordered[i + 1]) / 2d) - body.Radius;
                // Stopping here keeps the slices already yielded and leaves the rest of the
                // interval uncovered.
                if (!ExperimentContainerState.Finite(altitude)) yield break;
                var pressure = body.GetPressure(altitude);
                if (!ExperimentContainerState.Finite(pressure)) yield break;
                yield return new Slice(ordered[i], ordered[i + 1], pressure > 0d);
            }
        }

        internal readonly struct Slice
        {
            internal readonly double From;
            internal readonly double To;
            internal readonly bool Oxygen;
            internal Slice(double from, double to, bool oxygen) { From = from; To = to; Oxygen = oxygen; }
        }
    }

}
