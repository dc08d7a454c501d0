using System.Text;
using HandsOverSkins.Core;
using Jaws.Characters;
using Jaws.Providers;

namespace HandsOverSkins.API;

/// <summary>
/// The registry of custom skins: bundles, other plugins and the built-in Random slots register
/// here, and the injector, the patches and other plugins look skins up here.
/// </summary>
public static class SkinAPI
{
    /// <summary>Custom skin numbers start here, above every game skin.</summary>
    public const int FirstSkinNumber = 1000;

    private static readonly List<CustomSkin> _skins = new();
    private static readonly Dictionary<int, CustomSkin> _byType = new();
    private static readonly HashSet<string> _ids = new(StringComparer.Ordinal);

    /// <summary>Every registered skin, in registration order.</summary>
    public static IReadOnlyList<CustomSkin> Skins => _skins;

    /// <summary>Raised each time the skins were injected into a new character list.</summary>
    public static event Action<CharactersProvider>? Injected;

    /// <summary>Registers a skin; once the character list exists it is injected at once.</summary>
    public static bool RegisterSkin(CustomSkin skin) => Register(skin);

    /// <summary>Registers one of the plugin's own Random slots.</summary>
    internal static bool RegisterBuiltin(CustomSkin skin) => Register(skin);

    private static bool Register(CustomSkin skin)
    {
        if (skin == null) { Plugin.Logger.LogError("RegisterSkin: skin is null."); return false; }
        if (string.IsNullOrEmpty(skin.Id)) { Plugin.Logger.LogError($"RegisterSkin: skin '{skin.DisplayName}' has no Id."); return false; }
        if (skin.Character == ECharacterType.None) { Plugin.Logger.LogError($"RegisterSkin: skin '{skin.Id}' has no character."); return false; }
        if (!_ids.Add(skin.Id)) { Plugin.Logger.LogWarning($"RegisterSkin: a skin with Id '{skin.Id}' is already registered."); return false; }

        // The number comes from the Id alone, so every player's copy and every start agree on it.
        int number = SkinNumber(skin.Id);
        while (_byType.ContainsKey(number)) number = number == int.MaxValue ? FirstSkinNumber : number + 1;
        skin.SkinType = (ESkinType)number;
        _byType[number] = skin;
        _skins.Add(skin);

        if (SkinInjector.HasInjected) SkinInjector.InjectLate(skin);
        return true;
    }

    /// <summary>FNV-1a over the Id's UTF-8 bytes, folded into [FirstSkinNumber, int.MaxValue).</summary>
    internal static int SkinNumber(string id)
    {
        uint hash = 2166136261;
        foreach (byte b in Encoding.UTF8.GetBytes(id)) hash = (hash ^ b) * 16777619;
        return FirstSkinNumber + (int)(hash % (uint)(int.MaxValue - FirstSkinNumber));
    }

    public static bool TryGetSkin(ESkinType type, out CustomSkin skin) => _byType.TryGetValue((int)type, out skin);

    /// <summary>True for a registered skin that is not a Random slot.</summary>
    public static bool IsCustom(ESkinType type) => _byType.TryGetValue((int)type, out var skin) && !skin.IsRandom;

    internal static void RaiseInjected(CharactersProvider provider) => Injected?.Invoke(provider);
}
