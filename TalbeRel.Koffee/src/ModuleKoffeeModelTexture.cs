/*
 * Swaps the main texture on one named renderer of the part for a texture from the game database.
 * It clones the renderer's shared material, and it destroys the clone when a newer one replaces it
 * or when the module is destroyed. Apply runs on both load and start.
 */
using System;
using UnityEngine;
namespace TalbeRel.Koffee
{
    public sealed class ModuleKoffeeModelTexture : PartModule
    {
        [KSPField] public string rendererName = "";
        [KSPField] public string textureURL = "";
        [NonSerialized] private Material instanceMaterial;
        public override void OnLoad(ConfigNode node) { base.OnLoad(node); Apply(); }
        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            Apply();
        }
        private void Apply()
        {
            try
            {
                // An unset renderer name or texture URL silently does nothing; a lookup that fails
                // logs an error.
                if (part == null || rendererName.Length == 0 || textureURL.Length == 0) return;
                var renderer = part.FindModelTransform(rendererName)?.GetComponent<Renderer>();
                var texture = GameDatabase.Instance.GetTexture(textureURL, false);
                var source = renderer == null ? null : renderer.sharedMaterial;
                if (renderer == null || source == null || texture == null || !source.HasProperty("_MainTex"))
                {
                    Debug.LogError($"[Koffee] Model texture unavailable: {rendererName} / {textureURL}");
                    return;
                }
                // Stops early when the texture is already applied, so the repeated calls from
                // OnLoad and OnStart do not clone again.
                if (source.GetTexture("_MainTex") == texture) return;
                var replacement = new Material(source) { name = source.name + " (Koffee texture)" };
                replacement.SetTexture("_MainTex", texture);
                renderer.sharedMaterial = replacement;
                // The previous clone is released only after the new material is assigned, so the
                // renderer never refers to a destroyed material.
                Release();
                instanceMaterial = replacement;
            }
            catch (Exception error)
            {
                Debug.LogError("[Koffee] Model texture override failed: " + error);
            }
        }
        private void Release()
        {
            if (instanceMaterial == null) return;
            // Deferred Destroy works only in play mode, so edit mode needs DestroyImmediate.
            if (Application.isPlaying) Destroy(instanceMaterial);
            else DestroyImmediate(instanceMaterial);
            instanceMaterial = null;
        }
        public void OnDestroy() { Release(); }
    }
}
