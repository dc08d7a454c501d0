/*
 * Keeps a case-insensitive set of favourite skin keys, loaded lazily from a text file in the
 * BepInEx config folder and rewritten whole on every toggle. Decorate walks a wardrobe view's skin
 * cards, adds or reuses a star button on each non-random card, paints it from the set, and wires
 * its click to toggle, repaint and re-sort. Sort reorders the cards within their shared parent by
 * rank and then by each card's first-seen sibling index, cached per native transform until
 * ForgetCards clears it. Star sprites are drawn in code once and rebuilt only if collected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime;
using Jaws.Characters;
using Jaws.MainMenu.UI.Wardrobe;
using Jaws.Providers;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Logging;
using HandsOverSkins.API;

namespace HandsOverSkins.Core
{
    /// <summary>
    /// Favourite skins: stored as a plain text file and shown on the wardrobe cards as a star.
    /// </summary>
    internal static class Favorites
    {
        /// <summary>
        /// Keyed by the native transform pointer, so a card's first-seen sibling index survives
        /// later moves; entries stay until ForgetCards.
        /// </summary>
        private static readonly Dictionary<IntPtr, int> _orig = new();

        private static string FilePath => Path.Combine(Paths.ConfigPath, "HandsOverSkins.favorites.txt");

        private static HashSet<string> _set;
        private static HashSet<string> Set
        {
            get
            {
                // Loaded only on first access, so later edits to the file are not reread; if
                // reading throws, the partly filled set is kept and no retry happens.
                if (_set != null) return _set;
                _set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    // Blank lines and lines starting with # after leading spaces are skipped, and
                    // entries are trimmed, so " Abc " and "abc" are one key.
                    if (File.Exists(FilePath))
                        foreach (var l in File.ReadAllLines(FilePath))
                            if (!string.IsNullOrWhiteSpace(l) && !l.TrimStart().StartsWith("#"))
                                _set.Add(l.Trim());
                }
                catch (Exception e) { Plugin.Logger.LogWarning($"Favorites: {e.Message}"); }
                return _set;
            }
        }

        private static void Save()
        {
            // The # header line is skipped again by the loader; keys follow in sorted order.
            try { File.WriteAllLines(FilePath, new[] { "# HandsOverSkins favourite skins (one per line)" }
                .Concat(Set.OrderBy(s => s))); }
            catch (Exception e) { Plugin.Logger.LogWarning($"Favorites (save): {e.Message}"); }
        }

        /// <summary>
        /// Skins known to SkinAPI use their Id; any other gets "character:number", so a character
        /// named X with skin value 3 becomes "X:3".
        /// </summary>
        public static string Key(ECharacterType character, ESkinType skin)
            => SkinAPI.TryGetSkin(skin, out var c) ? c.Id : $"{character}:{(int)skin}";

        public static bool Is(ECharacterType character, ESkinType skin) => Set.Contains(Key(character, skin));

        /// <summary>Flips a favourite, saves, and returns the new state.</summary>
        public static bool Toggle(ECharacterType character, ESkinType skin)
        {
            var k = Key(character, skin);
            // Remove returns true when the key was present, making on false; otherwise the key is
            // added and on is true.
            var on = !Set.Remove(k);
            if (on) Set.Add(k);
            Save();
            return on;
        }

        /// <summary>True if a player has at least one favourite skin on this character.</summary>
        public static bool Any(ECharacterType character)
        {
            var p = SkinInjector.LatestProvider;
            // No provider, no entry for the character, or a null list all give false.
            if (p == null || !p._skins.TryGetValue(character, out var list) || list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i];
                // Random-skin entries are skipped, so they never count as favourites here.
                if (c != null && !RandomSkins.IsRandom(c.skinType) && Is(character, c.skinType)) return true;
            }
            return false;
        }

        // ---------------- wardrobe UI ----------------

        public static void Decorate(WardrobeCharactersView view)
        {
            if (!Plugin.Cfg.FavoritesEnabled.Value || view == null) return;
            // Remembered so star clicks can re-sort this view later.
            _view = view;
            var dict = view._skinCards;
            if (dict == null) return;
            foreach (var kv in dict)
            {
                var card = kv.Key;
                var cfg = kv.Value;
                // The random card gets no star but is still placed by Sort.
                if (card == null || cfg == null || RandomSkins.IsRandom(cfg.skinType)) continue;
                AddStar(card, cfg);
            }
            Sort(view);
        }

        private static void AddStar(WardrobeCardView card, CharacterSkinConfig cfg)
        {
            // Reuses an existing star child found by name, so repeated Decorate calls don't stack
            // stars.
            var existing = card.transform.Find("HOS_Favorite");
            GameObject star;
            if (existing != null) star = existing.gameObject;
            else
            {
                star = new GameObject("HOS_Favorite");
                var rt = star.AddComponent<RectTransform>();
                rt.SetParent(card.transform, false);
                // Pinned to the top-right corner and inset by 15% of its size, which is clamped to
                // 16–160; size 64 gives an offset of (-9.6, -9.6).
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(1f, 1f);
                var size = Mathf.Clamp(Plugin.Cfg.FavoriteStarSize.Value, 16f, 160f);
                rt.sizeDelta = new Vector2(size, size);          // configurable star size
                rt.anchoredPosition = new Vector2(-size * 0.15f, -size * 0.15f);
                star.AddComponent<Image>();
                star.AddComponent<Button>();
            }
            // As last sibling the star draws above the card's other children.
            star.transform.SetAsLastSibling();

            var img = star.GetComponent<Image>();
            var btn = star.GetComponent<Button>();
            // Copied into locals so the click closure keeps this card's character and skin.
            var character = cfg.characterType;
            var skin = cfg.skinType;
            Paint(img, Is(character, skin));

            // Without clearing, a reused star would run one toggle per Decorate call, and two
            // toggles cancel out.
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(() =>
            {
                var on = Toggle(character, skin);
                Paint(img, on);
                // Re-sorts only the remembered view, and only while its native object is still
                // alive.
                if (_view != null && !_view.WasCollected) Sort(_view);
            })));
        }

        private static void Paint(Image img, bool on)
        {
            if (img == null) return;
            img.sprite = on ? StarOn() : StarOff();
            // The off state is drawn at 55% opacity.
            img.color = on ? Color.white : new Color(1f, 1f, 1f, 0.55f);
            img.preserveAspect = true;
        }

        private static WardrobeCharactersView _view;

        // ---------------- ordering ----------------

        /// <summary>Stable reorder: starred skins come before the rest, the random card goes first or last
        /// by config; ties keep their original order. Off = no-op.</summary>
        private static void Sort(WardrobeCharactersView view)
        {
            if (!Plugin.Cfg.FavoritesFirst.Value) return;
            var dict = view._skinCards;
            if (dict == null || dict.Count == 0) return;

            var cards = new List<(Transform t, int orig, int rank)>();
            Transform parent = null;
            foreach (var kv in dict)
            {
                var card = kv.Key;
                if (card == null || kv.Value == null) continue;
                var t = card.transform;
                // The first valid card's parent defines the strip; cards under any other parent
                // are left where they are.
                parent ??= t.parent;
                if (t.parent != parent) continue;            // only sort cards actually in this strip
                // Ranks: random card 0 or 3 by config, starred 1, others 2.
                int rank = RandomSkins.IsRandom(kv.Value.skinType)
                    ? (Plugin.Cfg.RandomCardFirst.Value ? 0 : 3)
                    : (Is(kv.Value.characterType, kv.Value.skinType) ? 1 : 2);
                cards.Add((t, OriginalIndex(t), rank));
            }
            if (parent == null) return;
            // Sorted cards refill slots from the lowest current index; cards at 2, 3, 4 ranked 2,
            // 1, 2 end with the middle card at 2 and the others at 3 and 4.
            int baseIdx = cards.Count == 0 ? 0 : cards.Min(c => c.t.GetSiblingIndex());

            int n = baseIdx;
            // ThenBy on the remembered index returns an unstarred card to its first position among
            // its peers.
            foreach (var c in cards.OrderBy(c => c.rank).ThenBy(c => c.orig))
                c.t.SetSiblingIndex(n++);
        }

        /// <summary>Original position of a card, remembered whether or not it was moved off it.</summary>
        private static int OriginalIndex(Transform t)
        {
            // The first call records the current sibling index; later calls return that value even
            // after the card moved.
            if (!_orig.TryGetValue(t.Pointer, out var i)) _orig[t.Pointer] = i = t.GetSiblingIndex();
            return i;
        }

        /// <summary>Forget remembered positions.</summary>
        public static void ForgetCards() => _orig.Clear();

        // ---------------- star sprites ----------------

        private static Sprite _starOn, _starOff;

        /// <summary>
        /// Rebuilt when never made or when the native sprite was collected.
        /// </summary>
        private static Sprite StarOn() => _starOn != null && !_starOn.WasCollected
            ? _starOn : _starOn = MakeStar(new Color32(255, 205, 64, 255), new Color32(90, 50, 0, 255), true);

        private static Sprite StarOff() => _starOff != null && !_starOff.WasCollected
            ? _starOff : _starOff = MakeStar(new Color32(235, 228, 210, 255), new Color32(20, 18, 16, 200), false);

        private static Sprite MakeStar(Color32 fill, Color32 rim, bool filled)
        {
            const int S = 96;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { name = "HOS_Star" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[S * S];

            // 5-point star: outer radius 47% of the size, the filled inner star 36%.
            var outer = Star(S / 2f, S / 2f, S * 0.47f, S * 0.2f);
            var inner = Star(S / 2f, S / 2f, S * 0.36f, S * 0.15f);

            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // 3x3 supersample coverage
                    float cov = 0f, fillCov = 0f;
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                        {
                            // Samples the centres of a 3x3 grid inside the pixel, such as x+1/6,
                            // x+1/2 and x+5/6.
                            var p = new Vector2(x + (sx + 0.5f) / 3f, y + (sy + 0.5f) / 3f);
                            if (Inside(outer, p)) cov++;
                            if (Inside(inner, p)) fillCov++;
                        }
                    cov /= 9f; fillCov /= 9f;

                    Color c = Color.clear;
                    if (cov > 0f)
                    {
                        var f = (Color)rim;
                        // The unfilled variant keeps the fill hue at alpha 0.15.
                        var fc = filled ? (Color)fill : new Color(fill.r / 255f, fill.g / 255f, fill.b / 255f, 0.15f);
                        // Blending by inner coverage gives fill inside the inner star and rim
                        // colour in the band between the stars, forming an outline; alpha is then
                        // scaled by outer coverage to smooth edges.
                        c = Color.Lerp(f, fc, fillCov);
                        c.a *= cov;
                    }
                    px[y * S + x] = c;
                }

            tex.SetPixels32(px);
            tex.Apply();
            // Keeps the texture from being freed when unused assets are unloaded.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Centre pivot, 100 pixels per unit.
            var spr = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
            spr.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return spr;
        }

        private static Vector2[] Star(float cx, float cy, float ro, float ri)
        {
            // Ten vertices alternate tip and notch 36° apart, starting at 90° so the first tip
            // sits straight above the centre.
            var v = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                float a = Mathf.PI / 2f + i * Mathf.PI / 5f;          // point up
                float r = (i % 2 == 0) ? ro : ri;
                v[i] = new Vector2(cx + r * Mathf.Cos(a), cy + r * Mathf.Sin(a));
            }
            return v;
        }

        private static bool Inside(Vector2[] poly, Vector2 p)
        {
            bool inside = false;
            // Even-odd ray test: each edge crossed by a ray going right from p flips the result; j
            // trails i so the closing edge is tested too.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                // The first check ensures the edge spans p.y, so the division's denominator is
                // never zero.
                if ((poly[i].y > p.y) != (poly[j].y > p.y) &&
                    p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            }
            return inside;
        }
    }
}
