/*
 * Renders a telescope view into a 512 by 512 offscreen texture by copying the stock galaxy,
 * scaled-space and local cameras on each Render call and drawing them in turn with the telescope's
 * rotation and field of view. The constructor finds the stock cameras, creates private disabled
 * cameras and collects scaled-space atmosphere faders. Render copies each source camera,
 * repositions it and draws into Image, sending the scaled layer through RenderScaled, which
 * temporarily forces bodies other than the main body to full opacity. An optional parallax helper
 * must prepare the target before any drawing. Dispose frees cameras and texture and also undoes a
 * constructor that failed partway.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TalbeRel.Koffee
{
    /// <summary>Disposable offscreen copy of the stock layer order used by the telescope screens.</summary>
    internal sealed class TelescopeStockRenderer : IDisposable
    {
        /// <summary>
        /// Null when TryCreate returns null or after Dispose; when set, Render returns false
        /// whenever Prepare fails.
        /// </summary>
        TelescopeParallaxResources parallax;
        /// <summary>
        /// Last target written to the diagnostic log; together with reportedFieldOfView it limits
        /// logging to changes of target or field of view.
        /// </summary>
        CelestialBody reportedResourceTarget;

        public RenderTexture Image { get; private set; }
        /// <summary>
        /// Always starts with the galaxy layer, since a missing GalaxyCamera throws; the scaled
        /// layer relies on layers[0] being the galaxy when it masks culling.
        /// </summary>
        readonly List<Layer> layers = new List<Layer>();
        readonly List<BodyFade> fades = new List<BodyFade>();
        /// <summary>
        /// NaN never equals any value, so the first scaled render with a target always logs.
        /// </summary>
        float reportedFieldOfView = float.NaN;

        public TelescopeStockRenderer(bool parallaxResourceExperiment = false)
        {
            try
            {
                parallax = TelescopeParallaxResources.TryCreate(parallaxResourceExperiment);
                // The 24-bit depth buffer lets later layers clear only depth and draw over the
                // earlier colour.
                Image = new RenderTexture(512, 512, 24) { name = "Koffee STS25 image" };
                // A failed Create throws, and the catch block below then disposes what was built
                // so far.
                if (!Image.Create()) throw new InvalidOperationException("RenderTexture creation failed");

                Camera[] sources = Camera.allCameras;
                string[] names = { "GalaxyCamera", "Camera ScaledSpace", "Camera 01", "Camera 00" };
                foreach (string name in names)
                {
                    Camera source = Array.Find(sources, c => c.name == name);
                    if (source == null)
                    {
                        if (name == "Camera 01") continue; // Camera 01 is optional.
                        throw new InvalidOperationException("Missing stock camera: " + name);
                    }
                    // Each copy camera lives on its own GameObject and stays disabled, so it draws
                    // only through explicit Render calls.
                    Camera owned = new GameObject("Koffee STS25 " + name).AddComponent<Camera>();
                    owned.enabled = false;
                    layers.Add(new Layer { Source = source, Camera = owned, Galaxy = name == "GalaxyCamera", Scaled = name == "Camera ScaledSpace" });
                }

                // Stock fades atmospheres out as the player lifts off. The telescope
                // composition is separate from the ordinary screen, so the scaled-space
                // faders are collected here and overridden only during the telescope pass.
                foreach (CelestialBody body in FlightGlobals.Bodies)
                {
                    if (body.scaledBody == null) continue;
                    // Inactive children are included; only faders with a renderer and an opacity
                    // property name are kept, and the name is turned into a shader property id
                    // once here.
                    foreach (ScaledSpaceFader fader in body.scaledBody.GetComponentsInChildren<ScaledSpaceFader>(true))
                        if (fader.r != null && !string.IsNullOrEmpty(fader.floatName))
                            fades.Add(new BodyFade { Fader = fader, Renderer = fader.r, Opacity = Shader.PropertyToID(fader.floatName) });
                }
            }
            catch
            {
                // Frees whatever was created before the failure, then rethrows the original
                // exception to the caller.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns false without drawing when the parallax helper cannot prepare; otherwise draws
        /// every layer into Image and returns true. The companion reaches the helper only when a
        /// resource target is given.
        /// </summary>
        public bool Render(Transform optical, float fieldOfView, CelestialBody resourceTarget, CelestialBody companion = null)
        {
            // Forgetting the target when none is given makes the next target log again, even if it
            // is the same body.
            if (resourceTarget == null) reportedResourceTarget = null;
            if (parallax != null && !parallax.Prepare(resourceTarget, resourceTarget == null ? null : companion))
                return false;
            // The previously active render texture is restored in finally, so a throwing layer
            // does not leave Image bound.
            RenderTexture oldRenderTexture = RenderTexture.active;
            try
            {
                RenderTexture.active = Image;
                GL.Clear(true, true, Color.black);
                foreach (Layer layer in layers)
                {
                    // A destroyed stock camera stops the whole render with an exception rather
                    // than skipping the layer.
                    if (layer.Source == null) throw new InvalidOperationException("Stock camera unloaded");
                    Camera camera = layer.Camera;
                    // CopyFrom overwrites every camera setting and the transform with the
                    // source's, so target, viewport, aspect, field of view, projection and
                    // placement are set again after each copy.
                    camera.CopyFrom(layer.Source);
                    camera.enabled = false;
                    camera.targetTexture = Image;
                    camera.rect = new Rect(0, 0, 1, 1);
                    camera.aspect = 1f;
                    // The galaxy layer keeps a fixed 60 degrees so the background is not zoomed;
                    // all other layers use the clamped telescope field.
                    camera.fieldOfView = layer.Galaxy
                        ? 60f
                        : TelescopeOptics.ClampFieldOfView(fieldOfView);
                    // Resets the projection so the new field of view and square aspect take effect
                    // even if the source used a custom matrix.
                    camera.ResetProjectionMatrix();
                    camera.transform.rotation = optical.rotation;
                    // The galaxy camera stays at its source position and only turns with the
                    // optics; the scaled camera converts the optics position into scaled space;
                    // local cameras sit at the optics position.
                    camera.transform.position = layer.Galaxy
                        ? layer.Source.transform.position
                        : layer.Scaled ? (Vector3)ScaledSpace.LocalToScaledSpace(optical.position) : optical.position;
                    // Only the galaxy clears colour; later layers clear depth alone, so they draw
                    // on top of earlier ones.
                    camera.clearFlags = layer.Galaxy ? CameraClearFlags.SolidColor : CameraClearFlags.Depth;
                    camera.backgroundColor = Color.black;
                    if (layer.Scaled)
                    {
                        // Removes the galaxy camera's layers from the scaled camera so those
                        // objects are not drawn a second time.
                        camera.cullingMask &= ~layers[0].Source.cullingMask;
                        camera.nearClipPlane = 0.001f;
                        // The far plane is at least 3e8 units so distant scaled bodies are not
                        // clipped.
                        camera.farClipPlane = Math.Max(layer.Source.farClipPlane, 3e+08f);
                        if (parallax != null && resourceTarget != null &&
                            (resourceTarget != reportedResourceTarget || camera.fieldOfView != reportedFieldOfView))
                        {
                            reportedResourceTarget = resourceTarget;
                            reportedFieldOfView = camera.fieldOfView;
                            Debug.Log("[Koffee STS25] Parallax cameras: target=" + resourceTarget.bodyName +
                                      " mainFov=" + layer.Source.fieldOfView + " telescopeFov=" + camera.fieldOfView +
                                      " mainHeight=" + Screen.height + " telescopeHeight=" + camera.pixelHeight +
                                      " mainBuffers=" + layer.Source.commandBufferCount +
                                      " telescopeBuffers=" + camera.commandBufferCount);
                        }
                        // The scaled layer goes through RenderScaled so atmosphere fades are
                        // overridden only during this pass.
                        RenderScaled(camera);
                    }
                    else camera.Render();
                }
            }
            finally { RenderTexture.active = oldRenderTexture; }
            return true;
        }

        void RenderScaled(Camera camera)
        {
            // Restore the exact scaled renderers after the telescope pass, regardless
            // of exceptions. Bodies other than the current main body are drawn at full opacity.
            int changed = 0;
            // changed counts visited entries, null renderers included, so the finally loop
            // restores exactly those whose originals were read; entries after an exception are
            // untouched.
            try
            {
                foreach (BodyFade fade in fades)
                {
                    Renderer renderer = fade.Renderer;
                    // Counted so the indices stay aligned, but skipped again during restore.
                    if (renderer == null) { changed++; continue; }
                    fade.Enabled = renderer.enabled;
                    // Both blocks start as copies of the current properties; only Temporary is
                    // changed, and Original is written back afterwards.
                    renderer.GetPropertyBlock(fade.Original);
                    renderer.GetPropertyBlock(fade.Temporary);
                    changed++;
                    // The current main body keeps its stock fade and enabled state.
                    if (fade.Fader.celestialBody != FlightGlobals.currentMainBody)
                    {
                        renderer.enabled = true;
                        fade.Temporary.SetFloat(fade.Opacity, 1f);
                        renderer.SetPropertyBlock(fade.Temporary);
                    }
                }
                camera.Render();
            }
            finally
            {
                for (int i = 0; i < changed; i++)
                {
                    BodyFade fade = fades[i];
                    if (fade.Renderer == null) continue;
                    fade.Renderer.SetPropertyBlock(fade.Original);
                    fade.Renderer.enabled = fade.Enabled;
                }
            }
        }

        /// <summary>
        /// Also runs from the constructor's catch block on partly built state; a second call finds
        /// everything nulled or cleared and does nothing more.
        /// </summary>
        public void Dispose()
        {
            if (parallax != null) { parallax.Dispose(); parallax = null; }
            foreach (Layer layer in layers)
            {
                if (layer.Camera != null)
                {
                    layer.Camera.enabled = false;
                    layer.Camera.targetTexture = null;
                    // Clearing the target before destroying keeps the camera from referring to the
                    // texture released below.
                    UnityEngine.Object.Destroy(layer.Camera.gameObject);
                }
            }
            layers.Clear();
            fades.Clear();
            if (Image != null)
            {
                // Releases the GPU memory first, then destroys the texture object.
                Image.Release();
                UnityEngine.Object.Destroy(Image);
                Image = null;
            }
        }

        /// <summary>
        /// Scaled and Galaxy are set from the stock camera name when the layer is built.
        /// </summary>
        sealed class Layer { public Camera Source, Camera; public bool Scaled, Galaxy; }
        /// <summary>
        /// Property blocks are allocated once per fader and reused on every scaled render.
        /// </summary>
        sealed class BodyFade
        {
            public ScaledSpaceFader Fader;
            public Renderer Renderer;
            public MaterialPropertyBlock Original = new MaterialPropertyBlock();
            public MaterialPropertyBlock Temporary = new MaterialPropertyBlock();
            public bool Enabled;
            public int Opacity;
        }
    }
}
