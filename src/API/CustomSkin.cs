using Jaws.Characters;
using UnityEngine;

namespace HandsOverSkins.API;

/// <summary>
/// Describes one custom skin.
/// </summary>
public sealed class CustomSkin
{
    /// <summary>Unique id for this skin, for example "alex-maze-runner".</summary>
    public string Id;
    /// <summary>Name shown in the wardrobe.</summary>
    public string DisplayName;
    /// <summary>Description shown in the wardrobe.</summary>
    public string Description;
    public string Author = "Unknown";
    public string Version = "1.0.0";

    /// <summary>Localized names keyed by the game locale ("en", "de", "pt-BR", ...).</summary>
    public readonly Dictionary<string, string> LocalizedNames = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, string> LocalizedDescriptions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Character this skin belongs to.</summary>
    public ECharacterType Character;
    /// <summary>Skin number.</summary>
    public ESkinType SkinType { get; internal set; }
    /// <summary>Level needed to unlock the skin in the wardrobe.</summary>
    public int RequiredLevel = 1;
    /// <summary>Sort order inside the character's skin list.</summary>
    public int Order = 100;
    /// <summary>Portrait shown in the skin card. Falls back to the base skin's card or the character portrait.</summary>
    public Sprite? Portrait;

    /// <summary>Root of a prefab with the skin's model.</summary>
    public GameObject? Prefab;
    /// <summary>Skin meshes per body part.</summary>
    public readonly Dictionary<ESkinBodyPart, List<SkinnedMeshRenderer>> BodyParts = new();
    /// <summary>Body parts the skin does not wear; they get an empty slot in the skin config.</summary>
    public readonly HashSet<ESkinBodyPart> HiddenParts = new();

    /// <summary>
    /// Stump meshes of the skin, keyed by the mesh's pointer (<c>Mesh.Pointer</c>); the value
    /// is true for the right side.
    /// </summary>
    public readonly Dictionary<nint, bool> StumpMeshes = new();

    /// <summary>Custom material(s), keyed by the original material's name.</summary>
    public readonly Dictionary<string, MaterialOptions> Materials = new(StringComparer.OrdinalIgnoreCase);

    internal bool MaterialsPrepared;

    /// <summary>Follow rig settings of the skin.</summary>
    public FollowRigData? FollowRig;
    public readonly Dictionary<nint, int[]> FollowSlots = new();

    /// <summary>Objects the skin carries in a hand.</summary>
    public readonly List<HeldItemEntry> HeldItems = new();

    /// <summary>True for randomly generated skins.</summary>
    public bool IsRandom { get; internal set; }

    public string? Source;

    public CharacterSkinConfig? Config { get; internal set; }

    /// <summary>Key used in the game's localization string table for this skin's description.</summary>
    internal string LocalizationKey => "HOSKIN_" + (int)SkinType + "_DESC";

    /// <summary>The name for a given language, falling back to <see cref="DisplayName"/>.</summary>
    public string GetName(string? localeCode) => Pick(LocalizedNames, localeCode) ?? DisplayName ?? Id;

    public string GetDescription(string? localeCode) => Pick(LocalizedDescriptions, localeCode) ?? Description ?? string.Empty;

    /// <summary>Description as shown in the wardrobe, with optional name and author lines.</summary>
    public string FormatDescription(string? localeCode)
    {
        // Without loaded config, the default format is used. With name "Alex" and description
        // "Runner", it gives "<b>Alex</b>" and "Runner" on two lines.
        var format = Plugin.Cfg?.DescriptionFormat.Value ?? "<b>{name}</b>\n{description}";
        return format
            .Replace("{name}", GetName(localeCode))
            .Replace("{description}", GetDescription(localeCode))
            .Replace("{author}", Author ?? "")
            .Replace("{version}", Version ?? "")
            .Replace("{character}", Character.ToString())
            .Replace("\\n", "\n");
    }

    /// <summary>
    /// Returns null for a null or empty code or an empty map. Empty values count as missing.
    /// </summary>
    private static string? Pick(Dictionary<string, string> map, string? code)
    {
        if (string.IsNullOrEmpty(code) || map.Count == 0) return null;
        if (map.TryGetValue(code, out var exact) && !string.IsNullOrEmpty(exact)) return exact;

        // Falls back to the part before the first dash, so "pt-BR" uses "pt". A code starting with
        // a dash gets no fallback.
        var dash = code.IndexOf('-');
        if (dash > 0 && map.TryGetValue(code.Substring(0, dash), out var fallback) && !string.IsNullOrEmpty(fallback)) return fallback;

        return null;
    }

    public override string ToString() => $"{Id} ({Character}, skin #{(int)SkinType})";
}

/// <summary>
/// Replacement materials for one part of a skin.
/// </summary>
public sealed class MaterialOptions
{
    /// <summary>Shader name of the replacement.</summary>
    public string? Shader;
    public Material? Ghost;
    public Material? Dead;
    public bool AutoGhost = true;
    public bool AutoDead = true;
}
