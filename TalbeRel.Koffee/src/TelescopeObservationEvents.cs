/*
 * Announces recorded telescope captures to subscribers and supplies the optical rules that decide
 * whether a capture is acceptable. TelescopeCapture calls CaptureSettingsValid, CaptureFailure and
 * CaptureTolerance during construction, and the clamp and magnification helpers share the same
 * field-of-view range. The two occlusion tests decide whether a body's disk, or a line of sight to
 * a target, is blocked by a sphere. Angles passed in and returned are in degrees.
 */
using System;

namespace TalbeRel.Koffee
{
    /// <summary>Raised for every recorded telescope observation.</summary>
    public static class TelescopeObservationEvents
    {
        public static event Action<Guid, string, TelescopeCapture> Captured;
        internal static void Publish(Guid containerId, string experimentId,
            TelescopeCapture capture)
        {
            // The delegate is copied once, and each listener runs in its own try block, so a
            // throwing subscriber is logged and the rest still receive the capture.
            var listeners = Captured;
            if (listeners == null) return;
            foreach (Action<Guid, string, TelescopeCapture> listener
                in listeners.GetInvocationList())
                try { listener(containerId, experimentId, capture); }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError("[Koffee] Telescope observation listener failed after recording: "
                        + e);
                }
        }
    }

    /// <summary>Cone and magnification predicates for telescope captures.</summary>
    public static class TelescopeOptics
    {
        public const float MinFieldOfView = 0.02f;
        public const float MaxFieldOfView = 60f;
        public static float ClampFieldOfView(float degrees)
        {
            // NaN or infinite input falls back to the widest 60° field; other values clamp into
            // 0.02–60°.
            if (float.IsNaN(degrees) || float.IsInfinity(degrees)) return MaxFieldOfView;
            return Math.Max(MinFieldOfView,
                Math.Min(MaxFieldOfView, degrees));
        }
        /// <summary>
        /// Magnification is measured against a 60° field: tan(30°) / tan(fov/2). A 6° field gives
        /// about 11×.
        /// </summary>
        public static double Magnification(float degrees)
        {
            const double reference = 30.0 * Math.PI / 180.0;
            // Half the clamped field in radians. Example: fov 0.02° gives tan(30°)/tan(0.01°) ≈
            // 3308×.
            var current = ClampFieldOfView(degrees) * Math.PI / 360.0;
            return Math.Tan(reference) / Math.Tan(current);
        }

        public static bool CaptureSettingsValid(double fov, double maximum,
            double fraction, double pixels)
        {
            // Valid ranges: field 0.02–60°, maximum error above 0 up to 5°, field fraction above 0
            // up to 0.5, minimum pixels 1–512.
            return Finite(fov) && fov >= MinFieldOfView && fov <= MaxFieldOfView
                && Finite(maximum) && maximum > 0 && maximum <= 5
                && Finite(fraction) && fraction > 0 && fraction <= 0.5
                && Finite(pixels) && pixels >= 1 && pixels <= 512;
        }
        public static double CaptureTolerance(double fov, double angularRadius,
            double maximum, double fraction)
        {
            // Smallest of the error cap, a fraction of the field, and the margin that keeps the
            // disk inside the field. Example: fov 2, angular radius 0.5, maximum 1 and fraction
            // 0.25 give min(1, 0.5, 0.5) = 0.5°.
            return Math.Min(maximum, Math.Min(fov * fraction, fov / 2 - angularRadius));
        }
        public static string CaptureFailure(double fov, double angularRadius, double error,
            double maximum, double fraction, double minimumPixels)
        {
            // Checks run in this order and the first failing one names the code; an empty string
            // means accepted.
            if (!CaptureSettingsValid(fov, maximum, fraction, minimumPixels)
                || !Finite(angularRadius) || angularRadius <= 0 || angularRadius >= 90
                || !Finite(error) || error < 0) return "Geometry";
            if (angularRadius >= fov / 2) return "DiskTooLarge";
            // Disk radius in pixels on a 512-pixel half-field. Example: fov 2° and angular radius
            // 0.01° give 512·tan(0.01°)/tan(1°) ≈ 5.1 pixels, below a minimum of 8.
            if (512 * Math.Tan(angularRadius * Math.PI / 180)
                / Math.Tan(fov * Math.PI / 360) < minimumPixels) return "DiskTooSmall";
            if (error > CaptureTolerance(fov, angularRadius, maximum, fraction)) return "Pointing";
            return "";
        }
        public static bool DiskOccluded(double tx, double ty, double tz, double targetRadius,
            double x, double y, double z, double radius)
        {
            var td = Math.Sqrt(tx * tx + ty * ty + tz * tz);
            var ob = Math.Sqrt(x * x + y * y + z * z);
            // Invalid geometry, or an origin inside the target or occluder sphere, counts as
            // occluded.
            if (!Finite(td) || td <= targetRadius || !Finite(ob)
                || !Finite(radius) || radius <= 0) return true;
            if (ob <= radius) return true;
            // An occluder whose near surface lies beyond the target's far side cannot block it.
            if (ob - radius >= td + targetRadius) return false;
            // The cosine is clamped to [-1, 1] so rounding cannot push Acos out of range; the
            // disks overlap when the centre separation is at most the sum of their angular radii.
            var separation = Math.Acos(Math.Max(-1, Math.Min(1, (tx * x + ty * y + tz * z)
                / (td * ob))));
            return separation <= Math.Asin(targetRadius / td)
                + Math.Asin(radius / ob);
        }
        private static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }

        public static bool Occludes(
            double dx, double dy, double dz, double distance,
            double x, double y, double z, double radius)
        {
            // Non-positive distance or radius never occludes.
            if (distance <= 0 || radius <= 0) return false;
            // The perpendicular-distance formula holds for a unit direction (dx, dy, dz); along is
            // the sphere centre's projection onto the ray.
            var along = x * dx + y * dy + z * dz;
            var squared = x * x + y * y + z * z - along * along;
            var discriminant = radius * radius - squared;
            if (discriminant < 0) return false;
            var delta = Math.Sqrt(discriminant);
            var near = along - delta;
            // Blocks when the sphere's exit point is ahead of the origin and its entry, clamped at
            // 0, comes before distance. Example: direction (0,0,1), distance 100, sphere at
            // (0,0,50) with radius 10 give near 40 and far 60, so true.
            return along + delta > 0 && Math.Max(0, near) < distance;
        }
    }
}
