/*
 * Keeps a planet's and its companion's Parallax Continued scaled-body resources loaded while the
 * telescope needs them. TryCreate finds the ParallaxContinued assembly, checks the reflected
 * members with ApiCompatible, logs whether the file hash matches the stored one, and builds a
 * lease. The lease installs a Harmony prefix on the component's UpdateVisibility. Prepare pins the
 * bodies for the target and companion and requests loading. While a body is pinned,
 * AllowVisibility skips UpdateVisibility for it. The static owner allows one lease at a time, and
 * Dispose clears the pins and removes the patch.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;
using UnityEngine;

namespace TalbeRel.Koffee
{
    /// Lifetime lease access to Parallax Continued's resource component.
    internal sealed class TelescopeParallaxResources : IDisposable
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the tested assembly file; a mismatch only produces a warning.
        /// </summary>
        private const string VerifiedSha256 = "7b51d40f9759f0ef8e7f067dff60a26ad67345c8a93265c1a1f39206c00602b8";
        private const string HarmonyId = "TalbeRel.Koffee.Telescope.ParallaxResources";
        /// <summary>
        /// The lease the static prefix consults; the constructor refuses to create a second while
        /// one is set.
        /// </summary>
        private static TelescopeParallaxResources owner;
        private readonly Type componentType;
        private readonly FieldInfo bodyField;
        private readonly PropertyInfo loaded, loading;
        private readonly MethodInfo load, visibility;
        /// <summary>
        /// scaledBody objects whose visibility updates are suppressed; compared by reference.
        /// </summary>
        private object pinnedBody, pinnedCompanion;
        private int visibilitySkips; private int loadRequests; private bool unexpectedReloadReported; private bool disposed;
        private readonly Harmony harmony = new Harmony(HarmonyId);
        private TelescopeParallaxResources(Type type)
        {
            if (owner != null) throw new InvalidOperationException("Parallax telescope lease already owned");
            componentType = type;
            bodyField = type.GetField("scaledBody", BindingFlags.Instance | BindingFlags.Public);
            var bodyType = bodyField.FieldType;
            loaded = bodyType.GetProperty("Loaded", BindingFlags.Instance | BindingFlags.Public);
            loading = bodyType.GetProperty("IsLoading", BindingFlags.Instance | BindingFlags.Public);
            load = bodyType.GetMethod("Load", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            visibility = type.GetMethod("UpdateVisibility", BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // owner is set only after patching succeeds. On failure the patch is removed and the
            // exception rethrown, so owner stays null.
            try { harmony.Patch(visibility, prefix: new HarmonyMethod(typeof(TelescopeParallaxResources), nameof(AllowVisibility))); owner = this; }
            catch { RemovePatch(); throw; }
        }
        public static TelescopeParallaxResources TryCreate(bool enabled)
        {
            if (!enabled) return null;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name != "ParallaxContinued") continue;
                // A dynamic assembly has no file to hash, so integration is skipped.
                if (assembly.IsDynamic) return null;
                var type = assembly.GetType("Parallax.Scaled_System.ScaledOnDemandComponent", false);
                string reason;
                if (type == null || !ApiCompatible(type, out reason)) { Debug.LogWarning("[Koffee STS25] Parallax Continued integration skipped: required resource API is missing or incompatible"); return null; }
                string fingerprint = null;
                try
                {
                    string path = assembly.Location;
                    if (!string.IsNullOrEmpty(path))
                    {
                        using (var hash = SHA256.Create())
                        using (var stream = File.OpenRead(path)) fingerprint = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    }
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is System.Security.SecurityException || exception is NotSupportedException)
                { Debug.LogWarning("[Koffee STS25] Parallax Continued binary fingerprint unavailable: " + exception.Message); }
                // A mismatch or an unavailable hash only warns; integration continues whenever the
                // API check passed.
                if (fingerprint != VerifiedSha256) Debug.LogWarning("[Koffee STS25] Parallax Continued differs from tested 1.0.6 binary; required API is present, continuing integration. Assembly=" + assembly.FullName + " SHA256=" + (fingerprint ?? "unavailable") + "; visual compatibility is unverified");
                Debug.Log("[Koffee STS25] Parallax Continued resource lease; required API present; camera-specific shadows remain unadapted");
                return new TelescopeParallaxResources(type);
            }
            return null;
        }
        /// <summary>
        /// Checks the members the constructor later reflects: a Component subclass with a public
        /// class-typed scaledBody field. The body needs bool, non-indexed instance getters Loaded
        /// and IsLoading and a parameterless void Load. The component needs a non-public
        /// parameterless void UpdateVisibility with an IL body for Harmony to patch. The listed
        /// reflection exceptions become false with the exception type name as the reason.
        /// </summary>
        internal static bool ApiCompatible(Type type, out string reason)
        {
            reason = "required resource API is missing or incompatible";
            try
            {
                bool isComponent = false;
                // Base types are matched by full name, walking up to object.
                for (var baseType = type; baseType != null; baseType = baseType.BaseType) if (baseType.FullName == "UnityEngine.Component") { isComponent = true; break; }
                if (!isComponent) return false;
                var body = type.GetField("scaledBody", BindingFlags.Instance | BindingFlags.Public);
                if (body == null || !body.FieldType.IsClass || type.ContainsGenericParameters) return false;
                var bodyType = body.FieldType;
                foreach (var name in new[] { "Loaded", "IsLoading" })
                {
                    var property = bodyType.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                    var getter = property?.GetGetMethod();
                    if (property == null || property.PropertyType != typeof(bool) || property.GetIndexParameters().Length != 0 || getter == null || getter.IsStatic || getter.ContainsGenericParameters) return false;
                }
                var load = bodyType.GetMethod("Load", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                var visibility = type.GetMethod("UpdateVisibility", BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (load == null || load.ReturnType != typeof(void) || load.ContainsGenericParameters || visibility == null || visibility.ReturnType != typeof(void) || visibility.ContainsGenericParameters || visibility.GetMethodBody() == null) return false;
                reason = ""; return true;
            }
            catch (Exception exception) when (exception is AmbiguousMatchException || exception is TypeLoadException || exception is NotSupportedException || exception is System.Security.SecurityException || exception is FileNotFoundException)
            { reason = exception.GetType().Name; return false; }
        }
        /// <summary>
        /// Harmony prefix; returning false skips the original UpdateVisibility. Harmony injects
        /// __instance. The update is skipped only when this component's scaledBody is a pinned
        /// object, and each skip is counted.
        /// </summary>
        private static bool AllowVisibility(object __instance)
        {
            var lease = owner;
            if (lease == null || (lease.pinnedBody == null && lease.pinnedCompanion == null)) return true;
            var body = lease.bodyField.GetValue(__instance);
            if ((lease.pinnedBody != null && lease.pinnedBody == body) || (lease.pinnedCompanion != null && lease.pinnedCompanion == body)) { lease.visibilitySkips++; return false; }
            return true;
        }
        public bool Prepare(CelestialBody target, CelestialBody companion = null)
        {
            // Both bodies are prepared before combining the results, so the companion is pinned
            // even when the target is not yet loaded.
            bool targetLoaded = PrepareBody(target, false);
            bool companionLoaded = PrepareBody(companion, true);
            return targetLoaded && companionLoaded;
        }
        private bool PrepareBody(CelestialBody target, bool companion)
        {
            if (disposed) throw new ObjectDisposedException(nameof(TelescopeParallaxResources));
            // Uses the first active, enabled component whose scaledBody is non-null; a body
            // without such a component leaves its pin null.
            var components = target == null || target.scaledBody == null ? new Component[0] : target.scaledBody.GetComponents(componentType);
            object body = null;
            foreach (Component candidate in components)
            {
                var behaviour = candidate as Behaviour;
                if (behaviour != null && !behaviour.isActiveAndEnabled) continue;
                body = bodyField.GetValue(candidate); if (body != null) break;
            }
            // Reference comparison with the previous pin; it controls logging and the
            // unexpected-reload warning.
            bool changed = body != (companion ? pinnedCompanion : pinnedBody);
            if (companion) pinnedCompanion = body; else pinnedBody = body;
            // Without a Parallax body there is nothing to load, so it counts as ready.
            if (body == null) return true;
            bool already = (bool)loaded.GetValue(body, null), pending = (bool)loading.GetValue(body, null);
            if (changed) Debug.Log("[Koffee STS25] Parallax target=" + target.bodyName + " Loaded=" + already + " IsLoading=" + pending + " components=" + components.Length);
            if (!already && !pending)
            {
                // A retained body found unloaded is warned about only once per lease.
                if (!changed && !unexpectedReloadReported) { unexpectedReloadReported = true; Debug.LogWarning("[Koffee STS25] Parallax resource became unloaded while retained; visibilitySkips=" + visibilitySkips + " loadRequests=" + loadRequests); }
                loadRequests++; load.Invoke(body, null);
            }
            // Returns Loaded as read after any Load request.
            bool isLoaded = (bool)loaded.GetValue(body, null);
            if (changed)
            {
                // loadedTextures is read reflectively only for the log; if it is absent or not a
                // dictionary, the log shows "unknown".
                var textures = body.GetType().GetField("loadedTextures")?.GetValue(body) as System.Collections.IDictionary;
                Debug.Log("[Koffee STS25] Parallax after request: Loaded=" + isLoaded + " textures=" + (textures == null ? "unknown" : textures.Count.ToString()));
            }
            return isLoaded;
        }
        public void Dispose()
        {
            // Repeated calls do nothing. Only the owning lease clears owner and removes the
            // prefix.
            if (disposed) return; disposed = true; pinnedBody = null; pinnedCompanion = null;
            if (!ReferenceEquals(owner, this)) return;
            owner = null; RemovePatch();
            Debug.Log("[Koffee STS25] Parallax lease released: visibilitySkips=" + visibilitySkips + " loadRequests=" + loadRequests);
        }
        /// <summary>
        /// Removes only prefixes registered under this HarmonyId; errors are logged, not thrown.
        /// </summary>
        private void RemovePatch() { try { harmony.Unpatch(visibility, HarmonyPatchType.Prefix, HarmonyId); } catch (Exception exception) { Debug.LogError("[Koffee STS25] Could not remove Parallax resource prefix (no body retained): " + exception); } }
    }
}
