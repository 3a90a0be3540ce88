// Stand-in for the game: ConfigNode, the game's text format for settings, parts and saves (parse and write), and
// GameDatabase, the nodes and textures read from the GameData folders.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public class ConfigNode
{
    public class Value
    {
        public string name, value, comment;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }
    public class ValueList : List<Value>
    {
        public bool Contains(string name) => this.Any(v => v.name == name);
    }
    public class ConfigNodeList : List<ConfigNode>
    {
        public bool Contains(string name) => this.Any(n => n.name == name);
    }

    public string name = "";
    public string id = "";
    public string comment;
    public readonly ValueList values = new ValueList();
    public readonly ConfigNodeList nodes = new ConfigNodeList();

    public ConfigNode() { }
    public ConfigNode(string name) { this.name = name ?? ""; }

    public bool HasData => values.Count > 0 || nodes.Count > 0;
    public int CountValues => values.Count;
    public int CountNodes => nodes.Count;

    public bool HasValue(string name) => values.Any(v => v.name == name);
    public bool HasValue() => values.Count > 0;
    public string GetValue(string name) => values.FirstOrDefault(v => v.name == name)?.value;
    public string[] GetValues(string name) => values.Where(v => v.name == name).Select(v => v.value).ToArray();
    public string[] GetValues() => values.Select(v => v.value).ToArray();
    public string[] GetValuesList(string name) => GetValues(name);
    public bool TryGetValue(string name, ref string value)
    {
        var v = GetValue(name);
        if (v == null) return false;
        value = v;
        return true;
    }

    public static string Format(object value)
    {
        switch (value)
        {
            case null: return "";
            case string s: return s;
            case bool b: return b ? "True" : "False";
            case double d: return d.ToString("R", CultureInfo.InvariantCulture);
            case float f: return f.ToString("R", CultureInfo.InvariantCulture);
            case IFormattable x: return x.ToString(null, CultureInfo.InvariantCulture);
            default: return value.ToString();
        }
    }
    public void AddValue(string name, string value) => values.Add(new Value(name, value ?? ""));
    public void AddValue(string name, string value, string comment) => values.Add(new Value(name, value ?? "") { comment = comment });
    public void AddValue(string name, object value) => AddValue(name, Format(value));
    public bool SetValue(string name, string value, bool createIfNotFound = false)
    {
        var v = values.FirstOrDefault(x => x.name == name);
        if (v != null) { v.value = value ?? ""; return true; }
        if (!createIfNotFound) return false;
        AddValue(name, value);
        return true;
    }
    public bool SetValue(string name, object value, bool createIfNotFound = false) => SetValue(name, Format(value), createIfNotFound);
    public void RemoveValue(string name)
    {
        var v = values.FirstOrDefault(x => x.name == name);
        if (v != null) values.Remove(v);
    }
    public void RemoveValues(string name) => values.RemoveAll(v => v.name == name);
    public void RemoveValues(params string[] names) => values.RemoveAll(v => names.Contains(v.name));
    public void ClearValues() => values.Clear();

    public bool HasNode(string name) => nodes.Any(n => n.name == name);
    public bool HasNode() => nodes.Count > 0;
    public ConfigNode GetNode(string name) => nodes.FirstOrDefault(n => n.name == name);
    public ConfigNode GetNode(string name, int index) => nodes.Where(n => n.name == name).ElementAtOrDefault(index);
    public ConfigNode[] GetNodes(string name) => nodes.Where(n => n.name == name).ToArray();
    public ConfigNode[] GetNodes() => nodes.ToArray();
    public bool TryGetNode(string name, ref ConfigNode node)
    {
        var n = GetNode(name);
        if (n == null) return false;
        node = n;
        return true;
    }
    public ConfigNode AddNode(string name)
    {
        var n = new ConfigNode(name);
        nodes.Add(n);
        return n;
    }
    public ConfigNode AddNode(ConfigNode node)
    {
        nodes.Add(node);
        return node;
    }
    public ConfigNode AddNode(string name, ConfigNode node)
    {
        node.name = name;
        nodes.Add(node);
        return node;
    }
    public bool SetNode(string name, ConfigNode node, bool createIfNotFound = false)
    {
        int i = nodes.FindIndex(n => n.name == name);
        if (i < 0) { if (!createIfNotFound) return false; AddNode(name, node.CreateCopy()); return true; }
        var copy = node.CreateCopy(); copy.name = name; nodes[i] = copy;
        return true;
    }
    public void RemoveNode(string name)
    {
        var n = GetNode(name);
        if (n != null) nodes.Remove(n);
    }
    public void RemoveNode(ConfigNode node) => nodes.Remove(node);
    public void RemoveNodes(string name) => nodes.RemoveAll(n => n.name == name);
    public void ClearNodes() => nodes.Clear();
    public void ClearData() { values.Clear(); nodes.Clear(); }

    public ConfigNode CreateCopy()
    {
        var copy = new ConfigNode(name) { id = id, comment = comment };
        CopyTo(copy);
        return copy;
    }
    /// <summary>Appends copies of this node's values and child nodes to the other node.</summary>
    public void CopyTo(ConfigNode node)
    {
        foreach (var v in values) node.values.Add(new Value(v.name, v.value) { comment = v.comment });
        foreach (var n in nodes) node.nodes.Add(n.CreateCopy());
    }
    public void CopyTo(ConfigNode node, bool overwrite)
    {
        if (!overwrite) { CopyTo(node); return; }
        foreach (var v in values) node.SetValue(v.name, v.value, true);
        foreach (var n in nodes) node.nodes.Add(n.CreateCopy());
    }

    // ---- text format ----

    /// <summary>Writes the node's contents (not its own name) in the game's text format.</summary>
    public override string ToString()
    {
        var sb = new StringBuilder();
        Write(sb, 0, false);
        return sb.ToString();
    }
    void Write(StringBuilder sb, int depth, bool wrap)
    {
        string indent = new string('\t', depth);
        int inner = depth;
        if (wrap)
        {
            sb.Append(indent).Append(name).Append('\n').Append(indent).Append("{\n");
            inner++;
        }
        string pad = new string('\t', inner);
        foreach (var v in values)
        {
            sb.Append(pad).Append(v.name).Append(" = ").Append(v.value);
            if (!string.IsNullOrEmpty(v.comment)) sb.Append(" // ").Append(v.comment);
            sb.Append('\n');
        }
        foreach (var n in nodes) n.Write(sb, inner, true);
        if (wrap) sb.Append(indent).Append("}\n");
    }
    /// <summary>The node itself with its name, braces and contents.</summary>
    public string Serialize()
    {
        var sb = new StringBuilder();
        Write(sb, 0, true);
        return sb.ToString();
    }

    /// <summary>Parses text into a root node whose values and nodes are the text's top level.</summary>
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pendingName = null;
        foreach (var raw in (text ?? "").Replace("\r", "").Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            // A line may hold several tokens such as "NODE { key = value }"; braces split it.
            foreach (var piece in Tokens(line))
            {
                string t = piece.Trim();
                if (t.Length == 0) continue;
                if (t == "{")
                {
                    var n = stack.Peek().AddNode((pendingName ?? "").Trim());
                    pendingName = null;
                    stack.Push(n);
                }
                else if (t == "}")
                {
                    if (pendingName != null) { stack.Peek().AddValue(pendingName, ""); pendingName = null; }
                    if (stack.Count > 1) stack.Pop();
                }
                else
                {
                    if (pendingName != null) pendingName = null;
                    int eq = t.IndexOf('=');
                    if (eq >= 0) stack.Peek().AddValue(t.Substring(0, eq).Trim(), t.Substring(eq + 1).Trim());
                    else pendingName = t;
                }
            }
        }
        return root;
    }
    static IEnumerable<string> Tokens(string line)
    {
        int start = 0;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] != '{' && line[i] != '}') continue;
            yield return line.Substring(start, i - start);
            yield return line[i].ToString();
            start = i + 1;
        }
        yield return line.Substring(start);
    }

    /// <summary>Reads a file in the game's text format; null when the file is missing.</summary>
    public static ConfigNode Load(string fileFullName)
    {
        if (string.IsNullOrEmpty(fileFullName) || !File.Exists(fileFullName)) return null;
        return Parse(File.ReadAllText(fileFullName));
    }
    public bool Save(string fileFullName)
    {
        File.WriteAllText(fileFullName, ToString());
        return true;
    }
}

/// <summary>The data read from the GameData folders: every top-level config node and every texture file.</summary>
public class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();
    public sealed class UrlConfig
    {
        public string url, fileUrl;
        public ConfigNode config;
    }
    public readonly List<UrlConfig> root = new List<UrlConfig>();
    readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This is always true here. The game's database reports false until its loading has finished.
    /// </summary>
    public bool IsReady() => true;

    /// <summary>Reads every .cfg file under the folder into the database, and registers its image files by url.</summary>
    public void LoadFolder(string gameData)
    {
        foreach (var file in Directory.GetFiles(gameData, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            string url = Path.GetRelativePath(gameData, file).Replace('\\', '/');
            string ext = Path.GetExtension(file).ToLowerInvariant();
            string withoutExt = url.Substring(0, url.Length - ext.Length);
            if (ext == ".cfg")
            {
                foreach (var n in ConfigNode.Parse(File.ReadAllText(file)).nodes)
                    root.Add(new UrlConfig { url = withoutExt + "/" + n.name, fileUrl = url, config = n });
            }
            else if (ext == ".png" || ext == ".dds" || ext == ".jpg" || ext == ".tga")
            {
                // Image files are not read. Each one gets a new 1×1 texture named by its url,
                // while the game loads the file's pixels.
                textures[withoutExt] = new Texture2D(1, 1) { name = withoutExt };
            }
        }
    }
    public ConfigNode[] GetConfigNodes(string typeName) => root.Where(u => u.config.name == typeName).Select(u => u.config).ToArray();
    public UrlConfig[] GetConfigs(string typeName) => root.Where(u => u.config.name == typeName).ToArray();
    public Texture2D GetTexture(string url, bool asNormalMap) => url != null && textures.TryGetValue(url, out var t) ? t : null;
    public bool ExistsTexture(string url) => url != null && textures.ContainsKey(url);
}
