/*
 * Mirrors a stock light onto cabin visuals and hides or restores docking hardware based on a model
 * transform's active state. KoffeeCabinLightVisuals copies a stock Light's enabled state,
 * intensity and colour onto matching window materials on the part model. It also drives point
 * lights and diffuser materials it builds inside the part's current interior model, rebuilding
 * them whenever that interior changes. ModuleKoffeeDockingVisibility polls a configured transform
 * each late update in editor or flight, and after variants are applied to its part. It then hides
 * or restores matching docking ports and one attach node, snapshotting their settings on the first
 * hide so a later show puts them back.
 */
using System;
using System.Collections.Generic;
using KSP.Localization;
using UnityEngine;
using UnityEngine.Rendering;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// Does nothing until Initialize has set owner and control, because LateUpdate returns early
    /// while either is null.
    /// </summary>
    public sealed class KoffeeCabinLightVisuals : MonoBehaviour
    {
        private static readonly Color WindowGlow = new Color(1f, 0.86f, 0.64f, 1f);
        private Part owner;
        private Light control;
        private InternalModel interior;
        private Shader windowShader;
        /// <summary>
        /// emitters and diffusers belong to the current interior and are destroyed by
        /// ReleaseInterior; windowMaterials is a set because the same per-renderer instance is
        /// added every frame.
        /// </summary>
        private readonly List<Light> emitters = new List<Light>();
        private readonly List<MeshRenderer> windows = new List<MeshRenderer>();
        private readonly HashSet<Material> windowMaterials = new HashSet<Material>();
        private readonly List<Material> diffusers = new List<Material>();

        public void Initialize(Part part, Light stockOutput)
        {
            owner = part;
            control = stockOutput;
            // Windows are chosen by an ordinal substring match on renderer name; with no match the
            // method returns before the shader lookup, so windowShader stays null and
            // UpdateWindows never touches anything.
            foreach (var renderer in part.FindModelComponents<MeshRenderer>())
                if (renderer.name.IndexOf("__KF01_Window_Glass_Op", StringComparison.Ordinal) >= 0)
                    windows.Add(renderer);
            if (windows.Count == 0)
                return;
            windowShader = Shader.Find("KSP/Emissive/Diffuse");
            if (windowShader == null)
                Debug.LogError("[Koffee] Missing KSP/Emissive/Diffuse cabin window shader");
            // Starts the windows dark (output 0) until the first LateUpdate.
            UpdateWindows(0f);
        }

        public void LateUpdate()
        {
            if (owner == null || control == null)
                return;
            // The interior can appear or be replaced after Initialize, so the reference is
            // compared every frame and the old emitters and diffuser copies are released before
            // binding the new one.
            if (interior != owner.internalModel)
            {
                ReleaseInterior();
                interior = owner.internalModel;
                if (interior != null)
                    BindInterior();
            }

            // Example: stock light enabled at intensity 1.4 clamps to 1, giving emitters 0.95,
            // diffusers colour times 2.5 and windows WindowGlow times 1; a disabled stock light
            // gives 0 everywhere.
            float output = control.enabled ? Mathf.Clamp01(control.intensity) : 0f;
            foreach (var light in emitters)
            {
                if (light == null)
                    continue;
                // Output at or below 0.001 switches emitters off rather than leaving them on at
                // near-zero intensity.
                light.enabled = output > 0.001f;
                light.intensity = output * 0.95f;
                light.color = control.color;
            }
            foreach (var diffuser in diffusers)
                diffuser.SetColor("_EmissiveColor", control.color * (2.5f * output));
            UpdateWindows(output);
        }

        private void UpdateWindows(float output)
        {
            if (windowShader == null)
                return;
            foreach (var window in windows)
            {
                if (window == null)
                    continue;
                // Reading .material gives this renderer its own instance, which is tracked so
                // OnDestroy can free it; the shader is only reassigned when it differs, and the
                // white emissive texture leaves the colour alone to set the glow.
                var material = window.material;
                windowMaterials.Add(material);
                if (material.shader != windowShader)
                    material.shader = windowShader;
                material.SetTexture("_Emissive", Texture2D.whiteTexture);
                material.SetColor("_EmissiveColor", WindowGlow * output);
            }
        }

        private void BindInterior()
        {
            // Includes inactive children, so diffusers in disabled parts of the interior are bound
            // too.
            foreach (var renderer in interior.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!renderer.name.EndsWith("__Console_Light_Diffuser", StringComparison.Ordinal))
                    continue;
                // The shared material is cloned so emissive changes stay on this renderer; the
                // clone is owned here and destroyed on release.
                var diffuser = new Material(renderer.sharedMaterial);
                renderer.sharedMaterial = diffuser;
                diffusers.Add(diffuser);

                var emitterObject = new GameObject("KoffeeCabinEmitter");
                emitterObject.transform.SetParent(renderer.transform, false);
                var center = renderer.bounds.center;
                var local = interior.transform.InverseTransformPoint(center);
                // Offsets the light 0.09 along the interior's x axis toward its centre plane: a
                // diffuser at local x 0.3 moves to -0.09, and Mathf.Sign(0) is 1, so one at x 0
                // also moves by -0.09.
                emitterObject.transform.position = center + interior.transform.TransformDirection(new Vector3(-Mathf.Sign(local.x) * 0.09f, 0f, 0f));
                var emitter = emitterObject.AddComponent<Light>();
                emitter.type = LightType.Point;
                emitter.range = 3.5f;
                // Limits these lights to layers 16 and 20.
                emitter.cullingMask = (1 << 16) | (1 << 20);
                emitter.renderMode = LightRenderMode.ForcePixel;
                emitter.shadows = LightShadows.None;
                // Created off; LateUpdate turns it on once output passes the threshold.
                emitter.enabled = false;
                emitters.Add(emitter);
            }
        }

        private void ReleaseInterior()
        {
            foreach (var emitter in emitters)
            {
                if (emitter != null)
                {
                    emitter.enabled = false;
                    // Destroying the GameObject takes the Light component with it.
                    Release(emitter.gameObject);
                }
            }
            emitters.Clear();
            foreach (var material in diffusers)
                Release(material);
            diffusers.Clear();
        }

        private static void Release(UnityEngine.Object value)
        {
            // Unity's overloaded null check also skips objects that were already destroyed.
            if (value == null)
                return;
            // Deferred Destroy in play mode; DestroyImmediate otherwise.
            if (Application.isPlaying)
                Destroy(value);
            else
                DestroyImmediate(value);
        }

        public void OnDestroy()
        {
            ReleaseInterior();
            // Only the material instances are destroyed; the window renderers stay with the part.
            foreach (var material in windowMaterials)
                Release(material);
            windowMaterials.Clear();
            windows.Clear();
        }
    }

    /// <summary>
    /// Per-part module; OnStartFinished collects targets and subscribes, then ApplyVisibility keeps
    /// ports and the attach node in step with the visibility transform.
    /// </summary>
    public sealed class ModuleKoffeeDockingVisibility : PartModule
    {
        [KSPField] public string visibilityTransform = "ExperimentConnectors";
        [KSPField] public string nodeType = "koffeeExperiment62";
        /// <summary>
        /// Empty means every port of the matching nodeType; otherwise only the port with this
        /// nodeTransformName.
        /// </summary>
        [KSPField] public string controlledDockingTransform = "";
        [KSPField] public bool controlDockingPorts = true;
        /// <summary>
        /// An empty group name leaves the ports' PAW grouping untouched.
        /// </summary>
        [KSPField] public string pawGroupName = "";
        [KSPField] public string pawGroupDisplayName = "";
        [KSPField] public string controlledAttachNode = "";
        /// <summary>
        /// When set, the attach node is shown only while this transform exists and is inactive,
        /// instead of following visibilityTransform.
        /// </summary>
        [KSPField] public string disableAttachNodeTransform = "";
        private Transform visibility;
        private Transform attachNodeBlocker;
        private bool started;
        private AttachNode attachment;
        /// <summary>
        /// These snapshot fields are filled on the first hide and read back on the next show.
        /// </summary>
        private AttachNode.NodeType originalNodeType;
        private float originalNodeRadius;
        private bool nodeHidden;
        private GameObject originalNodeIcon;
        private bool originalIconActive;
        private readonly List<PortVisibility> ports = new List<PortVisibility>();

        private sealed class PortVisibility
        {
            private readonly ModuleDockingNode dock;
            private HashSet<string> originalTypes;
            private bool hidden;
            private readonly List<Action<bool>> uiVisibility = new List<Action<bool>>();

            /// <summary>
            /// Puts every event and field of the port into one PAW group, with the display name
            /// passed through Localizer.Format.
            /// </summary>
            internal PortVisibility(ModuleDockingNode dock, string groupName, string displayName)
            {
                this.dock = dock;
                if (string.IsNullOrEmpty(groupName))
                    return;
                var group = new BasePAWGroup(groupName, Localizer.Format(displayName), false);
                foreach (BaseEvent evt in dock.Events)
                    evt.group = group;
                foreach (BaseField field in dock.Fields)
                    field.group = group;
            }

            /// <summary>
            /// Showing acts only if hidden; hiding snapshots once but re-clears node types and
            /// re-runs the hide closures on every call while hidden.
            /// </summary>
            internal void Apply(bool visible)
            {
                if (dock.nodeTypes == null)
                    return;
                if (visible)
                {
                    if (!hidden)
                        return;
                    dock.nodeTypes.Clear();
                    if (originalTypes != null)
                        dock.nodeTypes.UnionWith(originalTypes);
                    foreach (var restore in uiVisibility)
                        restore(true);
                    uiVisibility.Clear();
                    hidden = false;
                    return;
                }
                if (!hidden)
                {
                    // Each closure captures an item's flags as they were at the first hide, so
                    // show && flag restores them and false hides them.
                    originalTypes = new HashSet<string>(dock.nodeTypes);
                    foreach (BaseEvent evt in dock.Events)
                    {
                        bool flight = evt.guiActive, editor = evt.guiActiveEditor, eva = evt.guiActiveUnfocused;
                        uiVisibility.Add(show =>
                        {
                            evt.guiActive = show && flight;
                            evt.guiActiveEditor = show && editor;
                            evt.guiActiveUnfocused = show && eva;
                        });
                    }
                    foreach (BaseField field in dock.Fields)
                    {
                        bool flight = field.guiActive, editor = field.guiActiveEditor;
                        uiVisibility.Add(show =>
                        {
                            field.guiActive = show && flight;
                            field.guiActiveEditor = show && editor;
                        });
                    }
                    foreach (BaseAction action in dock.Actions)
                    {
                        bool active = action.active;
                        uiVisibility.Add(show => action.active = show && active);
                    }
                    hidden = true;
                }
                // Empties the port's node-type set, after the copy above preserved it for
                // restoring.
                dock.nodeTypes.Clear();
                foreach (var hide in uiVisibility)
                    hide(false);
            }
        }

        public override void OnStartFinished(StartState state)
        {
            base.OnStartFinished(state);
            // OnStartFinished can run again; the previous subscription is removed so the handler
            // is never registered twice.
            if (started)
                GameEvents.onVariantApplied.Remove(OnVariantApplied);

            visibility = part.FindModelTransform(visibilityTransform);
            attachNodeBlocker = string.IsNullOrEmpty(disableAttachNodeTransform)
                ? null
                : part.FindModelTransform(disableAttachNodeTransform);
            attachment = string.IsNullOrEmpty(controlledAttachNode)
                ? null
                : part.FindAttachNode(controlledAttachNode);
            // Rebuilt on every start from the part's modules.
            ports.Clear();
            foreach (var module in part.Modules)
            {
                if (controlDockingPorts && module is ModuleDockingNode dock
                    && string.Equals(dock.nodeType, nodeType, StringComparison.Ordinal)
                    && (string.IsNullOrEmpty(controlledDockingTransform)
                        || string.Equals(dock.nodeTransformName, controlledDockingTransform, StringComparison.Ordinal)))
                    ports.Add(new PortVisibility(dock, pawGroupName, pawGroupDisplayName));
            }

            started = true;
            GameEvents.onVariantApplied.Add(OnVariantApplied);
            // Applied before the error logs, so a missing visibility transform still results in
            // ports treated as hidden.
            ApplyVisibility();
            if (visibility == null)
                Debug.LogError("[Koffee] Missing docking visibility transform: " + visibilityTransform);
            if (!string.IsNullOrEmpty(disableAttachNodeTransform) && attachNodeBlocker == null)
                Debug.LogError("[Koffee] Missing attach-node disabling transform: " + disableAttachNodeTransform);
        }

        public void LateUpdate()
        {
            // Polled every frame because the transform's activity can change without a variant
            // event.
            if (started && (HighLogic.LoadedSceneIsEditor || HighLogic.LoadedSceneIsFlight))
                ApplyVisibility();
        }

        private void OnVariantApplied(Part changedPart, PartVariant variant)
        {
            if (started && changedPart == part)
                ApplyVisibility();
        }

        public void OnDestroy()
        {
            if (started)
                GameEvents.onVariantApplied.Remove(OnVariantApplied);
        }

        private void ApplyVisibility()
        {
            // A missing transform counts as not visible.
            bool visible = visibility != null && visibility.gameObject.activeInHierarchy;
            foreach (var port in ports)
                port.Apply(visible);
            // Example: blocker name empty makes the node follow visible; name set but not found
            // hides it; found and active hides it; found and inactive shows it.
            bool attachNodeVisible = string.IsNullOrEmpty(disableAttachNodeTransform) ? visible : attachNodeBlocker != null && !attachNodeBlocker.gameObject.activeInHierarchy;
            ApplyAttachNode(attachNodeVisible);
        }

        /// <summary>
        /// Hiding turns the node into a Dock type with a 0.0001 radius and deactivates its icon;
        /// the first hide records type, radius and icon state.
        /// </summary>
        private void ApplyAttachNode(bool visible)
        {
            if (attachment == null)
                return;
            if (visible)
            {
                if (!nodeHidden)
                    return;
                attachment.nodeType = originalNodeType;
                attachment.radius = originalNodeRadius;
                // The icon's state is only restored if it is still the object that was
                // snapshotted.
                if (attachment.icon != null && attachment.icon == originalNodeIcon)
                    attachment.icon.SetActive(originalIconActive);
                nodeHidden = false;
                return;
            }
            if (!nodeHidden)
            {
                originalNodeType = attachment.nodeType;
                originalNodeRadius = attachment.radius;
                originalNodeIcon = attachment.icon;
                originalIconActive = attachment.icon != null && attachment.icon.activeSelf;
                nodeHidden = true;
            }
            attachment.nodeType = AttachNode.NodeType.Dock;
            attachment.radius = 0.0001f;
            if (attachment.icon != null)
            {
                // If the icon was replaced while hidden, the snapshot switches to the new icon
                // before deactivating it.
                if (attachment.icon != originalNodeIcon)
                {
                    originalNodeIcon = attachment.icon;
                    originalIconActive = attachment.icon.activeSelf;
                }
                attachment.icon.SetActive(false);
            }
        }
    }
}
