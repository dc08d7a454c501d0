/*
 * Builds game skin configs from the registered custom skins and splices them into each
 * CharactersProvider's per-character skin lists. EnsureInjected handles a provider once while it
 * stays alive. It first loads pending bundles, registers random skins, marks bundle shaders and
 * refreshes the shader resolver. Then it injects every skin, dumps game data at most once if
 * enabled, and raises the injected event. Providers that got this far are kept, so InjectLate can
 * add skins that are registered afterwards. A skin's config object is built once and shared by all
 * providers until it is collected.
 */
using HandsOverSkins.API;
using Il2CppInterop.Runtime;
using Jaws.Characters;
using Jaws.Providers;
using Project.Tools.DictionaryHelp;
using UnityEngine;

namespace HandsOverSkins.Core;

/// <summary>
/// Turns <see cref="CustomSkin"/> entries into skin configs inside the game's <see cref="CharactersProvider"/>.
/// </summary>
internal static class SkinInjector
{
    /// <summary>
    /// Providers already handled, by native pointer. A provider is added before the work starts, so
    /// an injection that throws is not retried for that instance. A collected one no longer
    /// counts, since a new provider can get its address.
    /// </summary>
    private static readonly Dictionary<nint, CharactersProvider> _injected = new();
    /// <summary>
    /// Holds only providers that got through preparation, oldest first; both LatestProvider and
    /// InjectLate read it.
    /// </summary>
    private static readonly List<CharactersProvider> _providers = new();
    private static bool _dumped;

    /// <summary>
    /// Stays true once any provider has passed preparation, even if that provider was collected
    /// later or no skin was injected.
    /// </summary>
    public static bool HasInjected => _providers.Count > 0;

    public static CharactersProvider? LatestProvider
    {
        get
        {
            // Walks from the end, so the most recently added live provider wins; null when every
            // entry is collected or the list is empty.
            for (var i = _providers.Count - 1; i >= 0; i--)
                if (_providers[i] != null && !_providers[i].WasCollected) return _providers[i];
            return null;
        }
    }

    public static void EnsureInjected(CharactersProvider? provider)
    {
        if (provider == null || provider.Pointer == IntPtr.Zero) return;
        // A collected provider found at this address is overwritten on the next line, so a new
        // object that reuses the address is injected.
        if (_injected.TryGetValue(provider.Pointer, out var seen) && !seen.WasCollected) return; // already injected into this instance
        _injected[provider.Pointer] = provider;

        try
        {
            SkinBundleLoader.LoadPending();
            RandomSkins.EnsureRegistered();
            // Bundle shaders are marked and the resolver refreshed before any skin is injected,
            // because InjectInto prepares each skin's materials.
            foreach (var skin in SkinAPI.Skins) MaterialVariants.MarkBundleShaders(skin);
            ShaderResolver.Refresh();
            _providers.Add(provider);

            var injected = 0;
            // Iterates over a copy, so a change to the registry during injection cannot break the
            // loop.
            foreach (var skin in SkinAPI.Skins.ToList())
                if (InjectInto(provider, skin)) injected++;

            // The total is read after the loop; for example, "3/4" when one skin names a character
            // the game lacks.
            Plugin.Logger.LogInfo($"Injected {injected}/{SkinAPI.Skins.Count} custom skin(s) into CharactersProvider.");

            if (!_dumped && Plugin.Cfg.DumpGameData.Value)
            {
                _dumped = true;
                GameDataDumper.Dump(provider);
            }

            SkinAPI.RaiseInjected(provider);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Skin injection failed: {ex}");
        }
    }

    /// <summary>Injects a skin that arrived after the character list was already built.</summary>
    public static void InjectLate(CustomSkin skin)
    {
        foreach (var provider in _providers.ToList())
        {
            // Entries are removed while iterating, which is possible because the loop walks a
            // snapshot.
            if (provider == null || provider.WasCollected) { _providers.Remove(provider!); continue; }
            InjectInto(provider, skin);
        }
    }

    private static bool InjectInto(CharactersProvider provider, CustomSkin skin)
    {
        try
        {
            if (!provider.TryGetCharacter(skin.Character, out var character) || character == null)
            {
                Plugin.Logger.LogError($"{skin}: the game has no character '{skin.Character}'.");
                return false;
            }

            MaterialVariants.Prepare(skin, character);

            // Reuses the skin's config across providers; a config whose native object was
            // collected is built again.
            if (skin.Config == null || skin.Config.WasCollected) skin.Config = CreateConfig(provider, skin);

            var map = provider._skins; // character -> list of CharacterSkinConfig
            if (!map.TryGetValue(skin.Character, out var list) || list == null)
            {
                list = new Il2CppSystem.Collections.Generic.List<CharacterSkinConfig>();
                map.Add(skin.Character, list);
            }

            // A config with the same skin number is replaced, so the wardrobe never holds two
            // entries for one skin.
            var kept = new List<CharacterSkinConfig>();
            // Keeps configs with other skin numbers and drops others with the same number. Finding
            // this skin's own config returns early and leaves the list unchanged.
            for (var i = 0; i < list.Count; i++)
            {
                var existing = list[i];
                if (existing == null) continue;
                if (existing.skinType != skin.SkinType) { kept.Add(existing); continue; }
                if (existing.Pointer == skin.Config.Pointer) return true;
                Plugin.Logger.LogWarning($"{skin}: replacing an existing config with the same skin number.");
            }

            kept.Add(skin.Config);
            // Sorts by order, then by skin number. For example, orders 100, 100, 50 with skin
            // numbers 5, 3, 7 end as 7, 3, 5.
            kept.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : ((int)a.skinType).CompareTo((int)b.skinType));

            // Refills the existing list in place, so the provider's map keeps pointing at the same
            // list object.
            list.Clear();
            foreach (var cfg in kept) list.Add(cfg);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"{skin}: injection failed: {ex}");
            return false;
        }
    }

    private static CharacterSkinConfig CreateConfig(CharactersProvider provider, CustomSkin skin)
    {
        // The config is a native ScriptableObject, so it is created through its Il2Cpp type.
        // DontUnloadUnusedAsset stops Unity's unused-asset cleanup from unloading it.
        var config = ScriptableObject.CreateInstance(Il2CppType.Of<CharacterSkinConfig>()).Cast<CharacterSkinConfig>();
        config.name = $"{skin.Character} - {skin.DisplayName} - Custom Skin Config";
        config.hideFlags = HideFlags.DontUnloadUnusedAsset;

        config.characterType = skin.Character;
        config.skinType = skin.SkinType;
        config.order = skin.Order;
        config.requiredLevel = skin.RequiredLevel;

        config.description = LocalizationBridge.CreateDescription(skin);
        config.wardrobeCardSprite = skin.Portrait != null ? skin.Portrait : DefaultPortrait(provider, skin.Character);

        var parts = config.bodyParts ?? new SerializableDictionary<ESkinBodyPart, Il2CppSystem.Collections.Generic.List<SkinnedMeshRenderer>>();
        foreach (var part in skin.BodyParts)
        {
            var renderers = new Il2CppSystem.Collections.Generic.List<SkinnedMeshRenderer>();
            foreach (var r in part.Value) if (r != null) renderers.Add(r);

            // A later entry for the same part replaces an earlier one; null renderers were already
            // dropped above.
            if (parts.ContainsKey(part.Key)) parts.Remove(part.Key);
            parts.Add(part.Key, renderers);
        }
        // A hidden part gets an empty list only if it has no mesh list yet, so a part listed in
        // both sets keeps its meshes.
        foreach (var slot in skin.HiddenParts)
            if (!parts.ContainsKey(slot)) parts.Add(slot, new Il2CppSystem.Collections.Generic.List<SkinnedMeshRenderer>());
        config.bodyParts = parts;

        return config;
    }

    private static Sprite? DefaultPortrait(CharactersProvider provider, ECharacterType character)
    {
        // Any exception during lookup falls through to null, which leaves the card without a
        // sprite.
        try
        {
            // The base skin's own card first, falling back to the character portrait.
            if (provider.TryGetSkin(character, ESkinType.Default, out var baseSkin) && baseSkin != null)
                return baseSkin.wardrobeCardSprite;

            if (provider.TryGetCharacter(character, out var config) && config != null) return config.wardrobeCardSprite;
        }
        catch { }
        return null;
    }
}
