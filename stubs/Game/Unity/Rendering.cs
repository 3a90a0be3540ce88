// Stand-in for the Unity engine's rendering: materials, shaders, textures, cameras, lights and renderers hold their
// settings so they can be read back; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LightShadows { None, Hard, Soft }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal readonly HashSet<string> properties = new HashSet<string>();
        // The game's shaders that the code asks for, with the properties they declare.
        static Shader()
        {
            Add("KSP/Diffuse", "_Color", "_MainTex");
            Add("KSP/Specular", "_Color", "_MainTex", "_SpecColor", "_Shininess");
            Add("KSP/Emissive/Diffuse", "_Color", "_MainTex", "_Emissive", "_EmissiveColor");
            Add("KSP/Emissive/Specular", "_Color", "_MainTex", "_SpecColor", "_Shininess", "_Emissive", "_EmissiveColor");
            Add("Unlit/Texture", "_MainTex");
        }
        static void Add(string name, params string[] props)
        {
            var s = new Shader { name = name };
            s.properties.UnionWith(props);
            known[name] = s;
        }
        /// <summary>
        /// Only the five shaders registered above are found, and any other name gives null, whereas
        /// Unity finds every shader included in the build.
        /// </summary>
        public static Shader Find(string name) => name != null && known.TryGetValue(name, out var s) ? s : null;
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name ?? "", out int id)) ids[name ?? ""] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
        }
        /// <summary>
        /// True also for any property a value was set on, even one the shader lacks; Unity's
        /// HasProperty asks only the shader.
        /// </summary>
        public bool HasProperty(string property) => values.ContainsKey(property) || (shader?.properties.Contains(property) ?? false);
        public Color GetColor(string property) => values.TryGetValue(property, out var v) && v is Color c ? c : Color.white;
        public void SetColor(string property, Color value) => values[property] = value;
        public Texture GetTexture(string property) => values.TryGetValue(property, out var v) ? v as Texture : null;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public float GetFloat(string property) => values.TryGetValue(property, out var v) && v is float f ? f : 0;
        public void SetFloat(string property, float value) => values[property] = value;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : Color.clear;
        public void SetFloat(int id, float value) => floats[id] = value;
        public void SetFloat(string name, float value) => floats[Shader.PropertyToID(name)] = value;
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0;
        public void Clear() { values.Clear(); floats.Clear(); }
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Clear();
            foreach (var kv in other.values) values[kv.Key] = kv.Value;
            foreach (var kv in other.floats) floats[kv.Key] = kv.Value;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            // The mipChain argument is ignored, and no mip levels exist.
            pixels = new Color32[width * height];
        }
        static Texture2D Solid(string name, Color c)
        {
            var t = new Texture2D(4, 4) { name = name };
            t.SetPixels32(Enumerable.Repeat((Color32)c, 16).ToArray());
            return t;
        }
        public static Texture2D whiteTexture { get; } = Solid("white", Color.white);
        public static Texture2D blackTexture { get; } = Solid("black", Color.black);
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// Out-of-range coordinates throw here; Unity clamps or repeats them according to the
        /// texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        /// <summary>
        /// Does nothing, since there is no GPU copy: pixels set earlier are read back at once
        /// without calling this.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; }
        public bool IsCreated { get; private set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public bool Create() { IsCreated = width > 0 && height > 0; return IsCreated; }
        public void Release() => IsCreated = false;
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public class Renderer : Component
    {
        Material[] shared = Array.Empty<Material>();
        bool instanced;
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Always a unit box at the transform's position; Unity gives the world-space bounds of
        /// what is rendered.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        public Material sharedMaterial { get => shared.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get => shared; set { shared = value ?? Array.Empty<Material>(); instanced = false; } }
        // Reading materials gives this renderer its own copies, as the engine does.
        public Material[] materials
        {
            get
            {
                if (!instanced) { shared = shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); instanced = true; }
                return shared;
            }
            set { shared = value ?? Array.Empty<Material>(); instanced = true; }
        }
        public Material material { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block.CopyFrom(properties);
        public MaterialPropertyBlock PropertyBlock => block;
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public static Camera[] allCameras => Engine.Live.OfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
        /// <summary>
        /// Falls back to the first live camera when none is tagged MainCamera; Unity gives null
        /// then.
        /// </summary>
        public static Camera main => allCameras.FirstOrDefault(c => c.tag == "MainCamera") ?? allCameras.FirstOrDefault();
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public float aspect { get; set; } = 16f / 9f;
        public float fieldOfView { get; set; } = 60;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = Color.black;
        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000;
        public int commandBufferCount => 0;
        public int pixelHeight => targetTexture != null ? (int)(targetTexture.height * rect.height) : (int)(Screen.height * rect.height);
        public int pixelWidth => targetTexture != null ? (int)(targetTexture.width * rect.width) : (int)(Screen.width * rect.width);
        public int Renders { get; private set; }
        public void CopyFrom(Camera other)
        {
            targetTexture = other.targetTexture; rect = other.rect; aspect = other.aspect; fieldOfView = other.fieldOfView;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; cullingMask = other.cullingMask;
            nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; enabled = other.enabled;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }
        public void ResetProjectionMatrix() { }
        // Nothing is drawn; the count lets a reader see that a render was asked for.
        public void Render() => Renders++;
        // Screen position of a world point: x, y in pixels from the bottom left and z the distance in front.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            // A point at or behind the camera gives (-1, -1, z) here; Unity still projects it. The
            // viewport rect's offset and the aspect property are not used either.
            if (local.z <= 0) return new Vector3(-1, -1, local.z);
            float scale = (float)(pixelHeight / 2 / Math.Tan(fieldOfView * Math.PI / 360));
            return new Vector3(pixelWidth / 2f + local.x / local.z * scale, pixelHeight / 2f + local.y / local.z * scale, local.z);
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
        public float spotAngle { get; set; } = 30;
        public Color color { get; set; } = Color.white;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
        public LightShadows shadows { get; set; }
    }

    public class AnimationState
    {
        public string name { get; set; }
        public float length { get; set; } = 1;
        public float speed { get; set; } = 1;
        public float time { get; set; }
        public float normalizedTime { get => length > 0 ? time / length : 0; set => time = value * length; }
        public bool enabled { get; set; }
        public float weight { get; set; } = 1;
    }

    /// <summary>Clips play to their end at once: rendering and animation are not simulated.</summary>
    public class Animation : Behaviour, System.Collections.IEnumerable
    {
        readonly Dictionary<string, AnimationState> clips = new Dictionary<string, AnimationState>();
        public AnimationState this[string clip] => clip != null && clips.TryGetValue(clip, out var s) ? s : null;
        public void AddClip(string clip, float length) => clips[clip] = new AnimationState { name = clip, length = length };
        public bool Play(string clip)
        {
            var s = this[clip];
            if (s == null) return false;
            s.enabled = true;
            s.normalizedTime = s.speed >= 0 ? 1 : 0;
            return true;
        }
        /// <summary>
        /// Always false, since Play ends a clip at once; Unity reports true while the clip runs.
        /// </summary>
        public bool IsPlaying(string clip) => false;
        public bool isPlaying => false;
        public void Stop() { }
        public System.Collections.IEnumerator GetEnumerator() => clips.Values.ToList().GetEnumerator();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
