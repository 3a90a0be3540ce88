// Replacement of the Parallax Continued texture mod (assembly ParallaxContinued): each body named in a
// PARALLAX_SCALED_BODY node gets, on its scaled-space object, a component that loads the body's high-resolution
// textures while the flight camera is within loadRadii of its radius and unloads them when the camera leaves.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Parallax.Scaled_System
{
    /// <summary>A body's scaled textures, by url: loaded (at once) on request, dropped on unload.</summary>
    public class ScaledBody
    {
        public readonly string bodyName;
        public readonly string[] textureUrls;
        public readonly Dictionary<string, Texture2D> loadedTextures = new Dictionary<string, Texture2D>();
        public bool Loaded { get; private set; }
        public bool IsLoading { get; private set; }
        public ScaledBody(string bodyName, string[] textureUrls) { this.bodyName = bodyName; this.textureUrls = textureUrls; }

        public void Load()
        {
            if (Loaded) return;
            IsLoading = true;
            foreach (var url in textureUrls) loadedTextures[url] = GameDatabase.Instance.GetTexture(url, false);
            IsLoading = false;
            Loaded = true;
            Debug.Log("[Parallax] " + bodyName + ": loaded " + loadedTextures.Values.Count(t => t != null) + " of " + textureUrls.Length + " textures");
        }
        public void Unload()
        {
            if (!Loaded) return;
            loadedTextures.Clear();
            Loaded = false;
            Debug.Log("[Parallax] " + bodyName + ": unloaded its textures");
        }
    }

    /// <summary>Keeps the body's textures loaded while the flight camera is near enough to see them.</summary>
    public class ScaledOnDemandComponent : MonoBehaviour
    {
        public ScaledBody scaledBody;
        public CelestialBody body;
        public double loadRadii = 10;

        protected void Update() => UpdateVisibility();

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateVisibility()
        {
            var camera = FlightCamera.fetch?.mainCamera;
            bool near = camera != null && body != null && ((Vector3d)camera.transform.position - body.position).magnitude < body.Radius * loadRadii;
            if (near) scaledBody.Load(); else scaledBody.Unload();
        }
    }

    /// <summary>Puts the on-demand component on the scaled object of each body that has a PARALLAX_SCALED_BODY node.</summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class ScaledLoader : MonoBehaviour
    {
        protected void Awake()
        {
            foreach (var n in GameDatabase.Instance.GetConfigNodes("PARALLAX_SCALED_BODY"))
            {
                var body = FlightGlobals.GetBodyByName(n.GetValue("name"));
                if (body?.scaledBody == null || body.scaledBody.GetComponent<ScaledOnDemandComponent>() != null) continue;
                var c = body.scaledBody.AddComponent<ScaledOnDemandComponent>();
                c.body = body;
                c.scaledBody = new ScaledBody(body.bodyName, n.GetValues("texture"));
                if (double.TryParse(n.GetValue("loadRadii"), NumberStyles.Float, CultureInfo.InvariantCulture, out double radii)) c.loadRadii = radii;
            }
        }
    }
}
