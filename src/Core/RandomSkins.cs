/*
 * Registers one "Random" custom skin per character except None, once and only while the config
 * enables it, and maps each such slot to a real skin of that character on demand. Resolve rolls
 * from Pool, which filters the latest provider's skin list by the configured pool mode and unlock
 * state. The roll stays cached in _pick until Reroll clears it, and it is recorded in _last so the
 * next roll avoids a repeat when another choice exists. Portrait builds the card sprite once and
 * reuses it while its native object lives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jaws.Characters;
using Jaws.Providers;
using Jaws.Wardrobe;
using BepInEx.Logging;
using HandsOverSkins.API;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Unity.Netcode;
using UnityEngine;

namespace HandsOverSkins.Core;

/// <summary>
/// "Random" skins: fixed slots, one per real character. Each slot stands for a randomly
/// picked real skin of that character.
/// </summary>
internal static class RandomSkins
{
    /// <summary>
    /// Keyed by the int of each slot's skin type, holding only slots that SkinAPI.RegisterBuiltin
    /// accepted, so IsRandom and Resolve treat only those as random.
    /// </summary>
    private static readonly Dictionary<int, CustomSkin> _byType = new();
    private static readonly Dictionary<int, ESkinType> _pick = new();
    /// <summary>
    /// Previous roll per slot. Reroll never clears it, so it carries across matches to steer the
    /// next roll away from a repeat.
    /// </summary>
    private static readonly Dictionary<int, ESkinType> _last = new();
    private static readonly System.Random _rng = new();
    private static bool _registered;
    private static Sprite _portrait;

    public static WardrobeService Wardrobe;

    public static bool IsRandom(ESkinType t)
    {
        return _byType.ContainsKey((int)t);
    }

    public static void EnsureRegistered()
    {
        // When the config is off, _registered stays false, so a later call made after enabling
        // will still register.
        if (_registered || !Plugin.Cfg.RandomSkin.Value) return;
        _registered = true;
        foreach (ECharacterType character in Enum.GetValues(typeof(ECharacterType)))
        {
            if (character == ECharacterType.None) continue;
            CustomSkin def = new CustomSkin
            {
                Id = "handsoverskins.random." + character.ToString().ToLowerInvariant(),
                DisplayName = "Random",
                Description = "A different look every match, picked from this character's skins (or only your starred favourites, see the config).",
                Author = "HandsOverSkins",
                Character = character,
                RequiredLevel = 1,
                Order = 100000,
                Portrait = Portrait(),
                Source = "HandsOverSkins (built-in)",
                IsRandom = true,
            };
            // A definition that registration rejects is never treated as random.
            if (SkinAPI.RegisterBuiltin(def)) _byType[(int)def.SkinType] = def;
        }
    }

    /// <summary>
    /// The skin a random slot stands for right now. Locked in on first use and kept for every
    /// later lookup until the rolls are forgotten with Reroll.
    /// </summary>
    public static ESkinType Resolve(ESkinType randomType)
    {
        // Non-random types pass through unchanged.
        if (!_byType.TryGetValue((int)randomType, out CustomSkin def)) return randomType;
        if (_pick.TryGetValue((int)randomType, out ESkinType cached)) return cached;
        // Without a provider this returns None and caches nothing, so a later call can still roll.
        if (SkinInjector.LatestProvider == null) return ESkinType.None;

        List<ESkinType> pool = Pool(def.Character);
        ESkinType chosen = ESkinType.None;
        if (pool.Count > 0)
        {
            // The previous pick is dropped only when others remain: pool {A,B} with last A leaves
            // only B, while a one-skin pool keeps its skin.
            if (pool.Count > 1 && _last.TryGetValue((int)randomType, out ESkinType prev)) pool.Remove(prev);
            chosen = pool[_rng.Next(pool.Count)];
        }
        // An empty pool caches None as well, so the slot stays None until Reroll.
        _pick[(int)randomType] = chosen;
        _last[(int)randomType] = chosen;
        if (Plugin.Cfg.VerboseLogging.Value) Plugin.Logger.LogInfo($"Random skin for {def.Character}: #{(int)chosen}");
        return chosen;
    }

    /// <summary>Forgets the rolls so the next match gets fresh ones.</summary>
    public static void Reroll(ECharacterType? only = null)
    {
        if (only == null)
        {
            _pick.Clear();
            return;
        }
        // With a character given, only that character's slots are forgotten.
        foreach (KeyValuePair<int, CustomSkin> kv in _byType)
            if (kv.Value.Character == only.Value) _pick.Remove(kv.Key);
    }

    /// <summary>The real skins a character can be rolled from, per the configured pool.</summary>
    private static List<ESkinType> Pool(ECharacterType character)
    {
        List<ESkinType> pool = new List<ESkinType>();
        CharactersProvider provider = SkinInjector.LatestProvider;
        if (provider == null || !provider._skins.TryGetValue(character, out var list) || list == null) return pool;
        string mode = Plugin.Cfg.RandomPool.Value ?? "Unlocked";
        // Favorites mode falls back to Unlocked when the character has no favourites, so the pool
        // is not left empty for that reason alone.
        if (mode.Equals("Favorites", StringComparison.OrdinalIgnoreCase) && !Favorites.Any(character)) mode = "Unlocked";
        for (int i = 0; i < list.Count; i++)
        {
            CharacterSkinConfig c = list[i];
            // Random slots are skipped so a roll cannot resolve to another random slot.
            if (c == null || IsRandom(c.skinType)) continue;
            bool custom = SkinAPI.IsCustom(c.skinType);
            if (mode.Equals("CustomOnly", StringComparison.OrdinalIgnoreCase) && !custom) continue;
            if (mode.Equals("Favorites", StringComparison.OrdinalIgnoreCase) && !Favorites.Is(character, c.skinType)) continue;
            // Every mode except All also requires the skin to be unlocked, so CustomOnly yields
            // custom skins that are unlocked.
            if (!mode.Equals("All", StringComparison.OrdinalIgnoreCase) && !Unlocked(c)) continue;
            if (!pool.Contains(c.skinType)) pool.Add(c.skinType);
        }
        return pool;
    }

    private static bool Unlocked(CharacterSkinConfig c)
    {
        // With no WardrobeService set, or when the check throws, the skin counts as unlocked.
        try { return Wardrobe == null || Wardrobe.IsUnlocked(c); } catch { return true; }
    }

    /// <summary>
    /// The card face for a random slot, generated in code: dark background, a light question
    /// mark with a red shadow.
    /// </summary>
    private static Sprite Portrait()
    {
        // WasCollected catches a cached wrapper whose native object is gone, and in that case the
        // sprite is rebuilt.
        if (_portrait != null && !_portrait.WasCollected) return _portrait;
        try
        {
            const int w = 288;
            const int h = 512;
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "HOS_RandomCard" };
            Color32[] px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                // f runs from 0 toward 1 up the rows, so red goes from 22 at row 0 to about 40 at
                // the top.
                float f = y / (float)h;
                Color32 bg = new Color32(
                    (byte)(22 + 18 * f),
                    (byte)(20 + 14 * f),
                    (byte)(24 + 20 * f),
                    255);
                for (int x = 0; x < w; x++) px[y * w + x] = bg;
            }

            // A light question mark with a red shadow in the middle of the card.
            string[] art =
            {
                ".###.",
                "#...#",
                "....#",
                "...#.",
                "..#..",
                ".....",
                "..#..",
            };
            int cell = 34;
            int artW = 5 * cell;
            int artH = 7 * cell;
            // Centres the art: ox = (288 - 170) / 2 = 59 and oy = (512 - 238) / 2 = 137.
            int ox = (w - artW) / 2;
            int oy = (h - artH) / 2;
            Color32 ink = new Color32(225, 214, 196, 255);
            Color32 red = new Color32(120, 20, 20, 255);
            void block(int bx, int by, Color32 col, int shift)
            {
                // Each block fills 30 by 30 pixels of its 34-pixel cell, leaving a 4-pixel gap.
                for (int y = 0; y < cell - 4; y++)
                {
                    for (int x = 0; x < cell - 4; x++)
                    {
                        int gx = ox + bx * cell + x + shift;
                        // Flips rows because texture row 0 is the bottom while art row 0 is the
                        // top; shift moves the shadow 5 pixels right and down.
                        int gy = (h - 1) - (oy + by * cell + y) - shift;
                        if (gx < 0 || gx >= w || gy < 0 || gy >= h) continue;
                        px[gy * w + gx] = col;
                    }
                }
            }
            // The shadow is drawn first so the ink pass covers it wherever they overlap.
            for (int ry = 0; ry < art.Length; ry++)
                for (int rx = 0; rx < 5; rx++)
                    if (art[ry][rx] == '#') block(rx, ry, red, 5);
            for (int ry = 0; ry < art.Length; ry++)
                for (int rx = 0; rx < 5; rx++)
                    if (art[ry][rx] == '#') block(rx, ry, ink, 0);

            t.SetPixels32(px);
            t.Apply();
            // DontUnloadUnusedAsset keeps the texture and sprite from being unloaded as unused, so
            // the cached _portrait stays usable.
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _portrait = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 20f);
            _portrait.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _portrait;
        }
        catch (Exception e)
        {
            // Nothing new is cached on failure, so the next call tries again, and this slot gets a
            // null portrait.
            Plugin.Logger.LogWarning($"Random card portrait: {e.Message}");
            return null;
        }
    }
}
