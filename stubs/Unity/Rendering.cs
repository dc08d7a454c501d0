// Stand-in for Unity's rendering objects: Mesh, Shader, Material, textures, sprites, text assets
// and SkinnedMeshRenderer. Nothing is drawn; the objects hold the state the plug-in reads.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

public sealed class Mesh : Object
{
    public int vertexCount { get; set; }
}

public sealed class Shader : Object
{
    /// <summary>Properties the shader declares; a material on it has them.</summary>
    internal readonly HashSet<string> Properties = new(StringComparer.Ordinal);

    public Shader(string name, params string[] properties)
    {
        this.name = name;
        Properties.UnionWith(properties);
    }

    /// <summary>The first live shader of that name.</summary>
    public static Shader? Find(string name)
        => _live.OfType<Shader>().FirstOrDefault(s => s.name == name);
}

public sealed class Material : Object
{
    private readonly Dictionary<string, Texture?> _textures = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Vector2> _scales = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Vector2> _offsets = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Color> _colors = new(StringComparer.Ordinal);
    private readonly Dictionary<string, float> _floats = new(StringComparer.Ordinal);

    public Material(Shader shader) => this.shader = shader;

    public Material(Material source)
    {
        name = source.name;
        shader = source.shader;
        foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
        foreach (var kv in source._scales) _scales[kv.Key] = kv.Value;
        foreach (var kv in source._offsets) _offsets[kv.Key] = kv.Value;
        foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
        foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
    }

    public Shader? shader { get; set; }

    /// <summary>
    /// Unity answers HasProperty from the material's shader alone. This stub also returns true for
    /// any texture, color or float name that has been set on the material.
    /// </summary>
    public bool HasProperty(string name)
        => (shader != null && shader.Properties.Contains(name))
           || _textures.ContainsKey(name) || _colors.ContainsKey(name) || _floats.ContainsKey(name);

    public Texture? GetTexture(string name) => _textures.GetValueOrDefault(name);
    public void SetTexture(string name, Texture? value) => _textures[name] = value;
    public Vector2 GetTextureScale(string name) => _scales.TryGetValue(name, out var v) ? v : Vector2.one;
    public void SetTextureScale(string name, Vector2 value) => _scales[name] = value;
    public Vector2 GetTextureOffset(string name) => _offsets.TryGetValue(name, out var v) ? v : Vector2.zero;
    public void SetTextureOffset(string name, Vector2 value) => _offsets[name] = value;
    public Color GetColor(string name) => _colors.TryGetValue(name, out var v) ? v : Color.white;
    public void SetColor(string name, Color value) => _colors[name] = value;
    public void SetFloat(string name, float value) => _floats[name] = value;
}

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
    public TextureWrapMode wrapMode { get; set; }
}

public sealed class Texture2D : Texture
{
    private Color32[] _pixels;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

    /// <summary>
    /// The textureFormat and mipChain arguments are ignored here, so every texture is only a
    /// width*height Color32 buffer. Unity creates the texture in the given format, with mipmaps
    /// when mipChain is true.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
        _pixels = new Color32[width * height];
    }

    public void SetPixels32(Color32[] colors)
    {
        if (colors.Length != _pixels.Length)
            throw new ArgumentException("Array size must be at least width*height");
        _pixels = (Color32[])colors.Clone();
    }

    /// <summary>
    /// This is empty here, while Unity's Apply uploads the changed pixels to the GPU.
    /// </summary>
    public void Apply() { }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; } = null!;

    /// <summary>
    /// Only the texture is kept, and rect, pivot and pixelsPerUnit are ignored. Unity's sprite uses
    /// all of them.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        => new() { texture = texture };
}

public sealed class TextAsset : Object
{
    public TextAsset(string text) => this.text = text;

    public string text { get; }
}

public class Renderer : Component
{
    private Material[] _materials = Array.Empty<Material>();

    public bool enabled { get; set; } = true;

    public Il2CppReferenceArray<Material> sharedMaterials
    {
        get => new(_materials);
        set => _materials = value == null ? Array.Empty<Material>() : value.ToArray();
    }

    public Material? sharedMaterial
    {
        get => _materials.Length > 0 ? _materials[0] : null;
        set => _materials = value == null ? Array.Empty<Material>() : new[] { value };
    }

    public uint renderingLayerMask { get; set; } = 1;

    internal override void CopyTo(Component copy)
    {
        var r = (Renderer)copy;
        r.enabled = enabled;
        r._materials = (Material[])_materials.Clone();
        r.renderingLayerMask = renderingLayerMask;
    }
}

public sealed class SkinnedMeshRenderer : Renderer
{
    private Transform[] _bones = Array.Empty<Transform>();

    public Mesh? sharedMesh { get; set; }

    public Il2CppReferenceArray<Transform> bones
    {
        get => new(_bones);
        set => _bones = value == null ? Array.Empty<Transform>() : value.ToArray();
    }

    public Transform? rootBone { get; set; }

    public bool updateWhenOffscreen { get; set; }

    internal override void CopyTo(Component copy)
    {
        base.CopyTo(copy);
        var r = (SkinnedMeshRenderer)copy;
        r.sharedMesh = sharedMesh;
        r._bones = (Transform[])_bones.Clone();
        r.rootBone = rootBone;
        r.updateWhenOffscreen = updateWhenOffscreen;
    }

    internal override void Relink(Dictionary<Object, Object> map)
    {
        for (int i = 0; i < _bones.Length; i++)
            if (_bones[i] != null && map.TryGetValue(_bones[i], out var b)) _bones[i] = (Transform)b;
        if (rootBone != null && map.TryGetValue(rootBone, out var root)) rootBone = (Transform)root;
    }
}
