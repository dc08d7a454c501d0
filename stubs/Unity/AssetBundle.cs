// Stand-in for Unity's AssetBundle. A stand-in bundle is a zip archive whose entries are the
// assets (the format is described in the README):
//   *.json, *.txt  a TextAsset named by the file stem
//   *.prefab       a hierarchy, one transform path a line, and "renderer <path> key=value ..."
//                  lines that add a SkinnedMeshRenderer
//   *.mat          "shader = <name>" and "<property> = texture|color|float <value>" lines
//   *.png          a Texture2D of the size the PNG header gives
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

/// <summary>
/// Created already finished: this stub reads the whole bundle before LoadFromFileAsync returns,
/// while Unity's request can still be loading over later frames.
/// </summary>
public sealed class AssetBundleCreateRequest
{
    internal AssetBundleCreateRequest(AssetBundle? bundle) => assetBundle = bundle;
    public AssetBundle? assetBundle { get; }
    public bool isDone => true;
}

public sealed class AssetBundleRequest
{
    internal AssetBundleRequest(Object[] assets) => allAssets = new Il2CppReferenceArray<Object>(assets);
    public Il2CppReferenceArray<Object> allAssets { get; }
    /// <summary>
    /// Always true in this stub, because the assets are gathered before LoadAllAssetsAsync returns;
    /// in Unity the request can complete over later frames.
    /// </summary>
    public bool isDone => true;
}

public sealed class AssetBundle : Object
{
    private readonly List<(string path, Object asset)> _assets = new();

    public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        => new(System.IO.File.Exists(path) ? Read(System.IO.File.ReadAllBytes(path), System.IO.Path.GetFileName(path)) : null);

    public static AssetBundle? LoadFromMemory(Il2CppStructArray<byte> binary)
        => Read(binary.ToArray(), "memory");

    public Object? LoadAsset(string name, Il2CppSystem.Type type)
    {
        foreach (var (path, asset) in _assets)
            if (type.ManagedType.IsInstanceOfType(asset) &&
                (string.Equals(path, name, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(asset.name, name, StringComparison.OrdinalIgnoreCase)))
                return asset;
        return null;
    }

    public AssetBundleRequest LoadAllAssetsAsync(Il2CppSystem.Type type)
        => new(_assets.Select(a => a.asset).Where(type.ManagedType.IsInstanceOfType).ToArray());

    public void Unload(bool unloadAllLoadedObjects)
    {
        if (unloadAllLoadedObjects) foreach (var (_, asset) in _assets) Destroy(asset);
        _assets.Clear();
        Destroy(this);
    }

    /// <summary>
    /// This stub reads only zip archives and gives null for any other bytes, so a bundle built by
    /// Unity loads as null here.
    /// </summary>
    private static AssetBundle? Read(byte[] bytes, string name)
    {
        ZipArchive zip;
        try { zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read); }
        catch (InvalidDataException) { return null; }

        var bundle = new AssetBundle { name = name };
        using (zip)
        {
            var entries = zip.Entries.Where(e => e.Name.Length > 0).ToList();
            // Textures first, then materials naming them, then prefabs naming the materials.
            foreach (var e in entries.Where(e => Ext(e) == ".png")) { var (w, h) = PngSize(e); bundle.Add(e, new Texture2D(w, h)); }
            foreach (var e in entries.Where(e => Ext(e) is ".json" or ".txt")) bundle.Add(e, new TextAsset(Text(e)));
            foreach (var e in entries.Where(e => Ext(e) == ".mat")) bundle.Add(e, bundle.ReadMaterial(Stem(e), Text(e)));
            foreach (var e in entries.Where(e => Ext(e) == ".prefab")) bundle.Add(e, bundle.ReadPrefab(Stem(e), Text(e)));
        }
        return bundle;
    }

    private void Add(ZipArchiveEntry entry, Object asset) => Add(entry.FullName, asset, Stem(entry));

    private void Add(string path, Object asset, string name)
    {
        asset.name = name;
        asset.IsAsset = true;
        _assets.Add((path, asset));
    }

    private T? Named<T>(string name) where T : Object
        => _assets.Select(a => a.asset).OfType<T>().FirstOrDefault(a => a.name == name);

    private Material ReadMaterial(string name, string text)
    {
        var lines = Lines(text).Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
            .Select(p => (key: p[0].Trim(), value: p[1].Trim())).ToList();
        var shaderName = lines.FirstOrDefault(l => l.key == "shader").value ?? "";
        var properties = lines.Where(l => l.key != "shader").Select(l => l.key).ToArray();
        // A bundle carries its own copy of every shader its materials use.
        var shader = Named<Shader>(shaderName);
        if (shader == null) Add("shader:" + shaderName, shader = new Shader(shaderName), shaderName);
        shader.Properties.UnionWith(properties);

        var mat = new Material(shader);
        foreach (var (key, value) in lines.Where(l => l.key != "shader"))
        {
            var parts = value.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var arg = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "texture": mat.SetTexture(key, Named<Texture2D>(arg)); break;
                case "color":
                    var c = Floats(arg);
                    mat.SetColor(key, new Color(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1f));
                    break;
                case "float": mat.SetFloat(key, Floats(arg)[0]); break;
                default: throw new InvalidDataException($"{name}.mat: unknown property kind '{parts[0]}'");
            }
        }
        return mat;
    }

    private GameObject ReadPrefab(string name, string text)
    {
        var root = new GameObject(name);
        foreach (var line in Lines(text))
        {
            var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens[0] != "renderer")
            {
                var t = Path(root.transform, tokens[0]);
                foreach (var (key, value) in Options(tokens.Skip(1)))
                    if (key == "pos") { var p = Floats(value); t.localPosition = new Vector3(p[0], p[1], p[2]); }
                continue;
            }
            var at = Path(root.transform, tokens[1]);
            var smr = at.gameObject.AddComponent<SkinnedMeshRenderer>();
            var options = Options(tokens.Skip(2)).ToDictionary(o => o.key, o => o.value);
            var meshName = options.GetValueOrDefault("mesh", at.name);
            var mesh = Named<Mesh>(meshName);
            if (mesh == null)
            {
                mesh = new Mesh { vertexCount = int.Parse(options.GetValueOrDefault("vertices", "0"), CultureInfo.InvariantCulture) };
                Add("mesh:" + meshName, mesh, meshName);
            }
            smr.sharedMesh = mesh;
            smr.sharedMaterials = List(options, "materials").Select(MaterialNamed).ToArray();
            smr.bones = List(options, "bones").Select(b => Path(root.transform, b)).ToArray();
            if (options.TryGetValue("root", out var rootBone)) smr.rootBone = Path(root.transform, rootBone);
        }
        MarkAsset(root.transform);
        return root;
    }

    // A material the bundle has no .mat for is an empty one of that name.
    private Material MaterialNamed(string name)
    {
        var mat = Named<Material>(name);
        if (mat == null) Add("material:" + name, mat = new Material((Shader?)null!), name);
        return mat;
    }

    /// <summary>Marks a hierarchy as assets: not scene objects.</summary>
    internal static void MarkAsset(Transform t)
    {
        t.gameObject.IsAsset = true;
        foreach (var c in t.gameObject.Components) c.IsAsset = true;
        foreach (var child in t.Children) MarkAsset(child);
    }

    // Walks a slash path from the root, making the transforms that are missing.
    private static Transform Path(Transform root, string path)
    {
        var cur = root;
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var next = cur.Find(part);
            if (next == null)
            {
                next = new GameObject(part).transform;
                next.SetParent(cur, false);
            }
            cur = next;
        }
        return cur;
    }

    private static IEnumerable<(string key, string value)> Options(IEnumerable<string> tokens)
        => tokens.Select(t => t.Split('=', 2)).Select(p => (p[0], p.Length > 1 ? p[1] : ""));

    private static string[] List(Dictionary<string, string> options, string key)
        => options.TryGetValue(key, out var v) ? v.Split(',', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();

    private static float[] Floats(string s)
        => s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(f => float.Parse(f, CultureInfo.InvariantCulture)).ToArray();

    private static IEnumerable<string> Lines(string text)
        => text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#'));

    private static string Ext(ZipArchiveEntry e) => System.IO.Path.GetExtension(e.Name).ToLowerInvariant();

    private static string Stem(ZipArchiveEntry e) => System.IO.Path.GetFileNameWithoutExtension(e.Name);

    private static string Text(ZipArchiveEntry e)
    {
        using var reader = new StreamReader(e.Open());
        return reader.ReadToEnd();
    }

    // The width and height stand at bytes 16..23 of a PNG's header chunk.
    private static (int w, int h) PngSize(ZipArchiveEntry e)
    {
        var head = new byte[24];
        using var s = e.Open();
        s.ReadExactly(head);
        return (BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20)));
    }
}
