// Stand-in for the Unity engine: log, clock, screen, input, events and the physics queries (nothing collides unless the host placed a collider).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public sealed class Entry { public LogType Type; public string Text; }
        public static readonly List<Entry> Entries = new List<Entry>();
        public static event Action<Entry> Written;
        static void Write(LogType type, object message)
        {
            var e = new Entry { Type = type, Text = message?.ToString() ?? "Null" };
            Entries.Add(e);
            Written?.Invoke(e);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception e) => Write(LogType.Exception, e);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// fixedTime and unscaledTime simply follow time, and timeScale scales neither time nor
        /// deltaTime here, unlike Unity.
        /// </summary>
        public static float fixedTime => time;
        public static float unscaledTime => time;
        public static float timeScale { get; set; } = 1;
        public static int frameCount { get; private set; }
        // Real time is the host's frames: each frame stands for its delta of a player's time; a scene load's loading
        // screen adds its own real time, in which no frame runs.
        public static float realtimeSinceStartup => time + loading;
        static float loading;
        internal static void Load(float seconds) => loading += seconds;
        internal static void Advance(float dt) { deltaTime = dt; time += dt; frameCount++; }
    }

    public static class Application
    {
        public static bool isPlaying => true;
        public static string platform => "StandIn";
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        // The host moves the pointer; it stays where it was put.
        public static Vector3 mousePosition { get; set; } = new Vector3(-1, -1, 0);
        /// <summary>
        /// Buttons never read as held or pressed here; only the pointer position can be set.
        /// </summary>
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
    }

    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, KeyUp, Repaint, Layout, Used }
    public class Event
    {
        public EventType type { get; set; } = EventType.Repaint;
        public Vector2 mousePosition => new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        public static Event current { get; set; } = new Event();
        public void Use() => type = EventType.Used;
    }

    public struct LayerMask
    {
        static readonly List<string> names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "PartsList_Icons", "Atmosphere", "Scaled Scenery", "UIDialog", "UIVectors", "UI_Mask", "Screens", "Local Scenery", "kerbals", "EVA", "SkySphere", "PhysicalObjects", "Internal Space", "Part Triggers", "KerbalInstructors", "AeroFXIgnore", "MapFX", "UIAdditional", "WheelCollidersIgnore", "WheelColliders", "TerrainColliders", "DragRender", "SurfaceFX", "Vectors" };
        public static int NameToLayer(string name) => names.IndexOf(name);
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Count ? names[layer] : "";
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    /// <summary>An axis-aligned box that physics queries can hit. Nothing has one unless the host placed it.</summary>
    public class Collider : Component
    {
        public Bounds bounds;
        public int layerMaskBit => 1 << gameObject.layer;
    }

    public static class Physics
    {
        static IEnumerable<Collider> Colliders(int mask) =>
            Engine.Live.OfType<Collider>().Where(c => c.gameObject.activeInHierarchy && (mask & c.layerMaskBit) != 0);

        /// <summary>
        /// The trigger argument is ignored, and the sphere is tested as a box grown by the radius
        /// on each axis, so points near a box corner count as hits that Unity's true sphere test
        /// would miss.
        /// </summary>
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query) =>
            Colliders(layerMask).Any(c => Inside(c.bounds, position, radius));

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, query);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = default;
            var d = direction.normalized;
            float best = float.PositiveInfinity;
            foreach (var c in Colliders(layerMask))
            {
                // A ray starting inside a box hits it at distance 0 here; Unity does not report
                // colliders that contain the ray's origin.
                if (Slab(c.bounds, origin, d, out float t) && t <= maxDistance && t < best)
                {
                    best = t;
                    hit = new RaycastHit { point = origin + d * t, distance = t, collider = c };
                }
            }
            return best < float.PositiveInfinity;
        }

        static bool Inside(Bounds b, Vector3 p, float r)
        {
            var e = b.extents; var c = b.center;
            return Math.Abs(p.x - c.x) <= e.x + r && Math.Abs(p.y - c.y) <= e.y + r && Math.Abs(p.z - c.z) <= e.z + r;
        }

        static bool Slab(Bounds b, Vector3 o, Vector3 d, out float t)
        {
            float tmin = 0, tmax = float.PositiveInfinity;
            float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z };
            float[] lo = { b.center.x - b.extents.x, b.center.y - b.extents.y, b.center.z - b.extents.z };
            float[] hi = { b.center.x + b.extents.x, b.center.y + b.extents.y, b.center.z + b.extents.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dd[i]) < 1e-9f) { if (oo[i] < lo[i] || oo[i] > hi[i]) { t = 0; return false; } continue; }
                float a = (lo[i] - oo[i]) / dd[i], c = (hi[i] - oo[i]) / dd[i];
                tmin = Math.Max(tmin, Math.Min(a, c)); tmax = Math.Min(tmax, Math.Max(a, c));
            }
            t = tmin;
            return tmin <= tmax;
        }
    }
}
