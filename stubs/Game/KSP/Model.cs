// Stand-in for the game's part models: no meshes are loaded; a part's STANDIN_MODEL node lists the named transforms of
// its model with the renderers, lights, colliders and animation clips that the code looks up, so they can be read back.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

public static class StandInModel
{
    /// <summary>Builds the part's model tree under a "model" transform from the PART node's STANDIN_MODEL node.</summary>
    public static void Build(Part part, ConfigNode partConfig)
    {
        var root = new GameObject("model");
        root.transform.SetParent(part.transform, false);
        part.modelRoot = root.transform;
        Populate(root.transform, partConfig.GetNode("STANDIN_MODEL"));
    }

    /// <summary>The part's interior, from the top-level INTERNAL node that its INTERNAL node names.</summary>
    public static void BuildInternal(Part part, ConfigNode partConfig)
    {
        string name = partConfig.GetNode("INTERNAL")?.GetValue("name");
        var config = GameDatabase.Instance.GetConfigNodes("INTERNAL").FirstOrDefault(n => n.GetValue("name") == name);
        if (config == null) return;
        var go = new GameObject(name);
        go.transform.SetParent(part.transform, false);
        part.internalModel = go.AddComponent<InternalModel>();
        Populate(go.transform, config.GetNode("STANDIN_MODEL"));
    }

    static void Populate(Transform root, ConfigNode model)
    {
        if (model == null) return;
        foreach (var n in model.GetNodes("TRANSFORM"))
        {
            string parentName = n.GetValue("parent");
            var parent = string.IsNullOrEmpty(parentName) ? root : root.FindDeep(parentName) ?? root;
            var go = new GameObject(n.GetValue("name") ?? "");
            go.transform.SetParent(parent, false);
            if (n.HasValue("position")) go.transform.localPosition = Vector(n.GetValue("position"));
            if (n.HasValue("rotation")) { var e = Vector(n.GetValue("rotation")); go.transform.localRotation = Quaternion.Euler(e.x, e.y, e.z); }
            if (n.HasValue("layer")) go.layer = int.Parse(n.GetValue("layer"), CultureInfo.InvariantCulture);
            if (n.HasValue("renderer"))
            {
                var r = go.AddComponent<MeshRenderer>();
                var shader = Shader.Find(n.GetValue("shader") ?? "KSP/Specular") ?? Shader.Find("KSP/Specular");
                var mat = new Material(shader) { name = n.GetValue("renderer") };
                if (n.HasValue("color")) { var c = Floats(n.GetValue("color")); mat.SetColor("_Color", new Color(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1)); }
                r.sharedMaterial = mat;
            }
            if (n.HasValue("light") && Enum.TryParse(n.GetValue("light"), out LightType type))
            {
                var l = go.AddComponent<Light>();
                l.type = type;
            }
            if (n.HasValue("collider"))
            {
                var c = go.AddComponent<Collider>();
                c.bounds = new Bounds(go.transform.position, Vector(n.GetValue("collider")));
            }
            foreach (var clip in n.GetValues("animation"))
            {
                var parts = clip.Split(',');
                var anim = go.GetComponent<Animation>() ?? go.AddComponent<Animation>();
                anim.AddClip(parts[0].Trim(), parts.Length > 1 ? float.Parse(parts[1], CultureInfo.InvariantCulture) : 1f);
            }
        }
    }
    static float[] Floats(string s) => s.Split(',').Select(x => float.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
    static Vector3 Vector(string s) { var f = Floats(s); return new Vector3(f[0], f[1], f.Length > 2 ? f[2] : 0); }
}
