using BepInEx.Logging;
using HandsOverSkins.API;
using HandsOverSkins.Patches;
using Jaws.Chat;
using Jaws.Characters;
using Jaws.Gameplay.Character;
using Jaws.Gameplay.Character.Visual;
using Jaws.Providers;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Injection;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace HandsOverSkins.Core;

/// <summary>
/// While playing, switch your character's skin with your own hotkeys, and optionally tell
/// other players through a hidden chat message so their clients apply the switch too.
///
/// TrySetSkin alone repaints the skin, so after it the remembered head and full-body
/// visibility and the cut hands are restored, and the hidden parts, stumps and material
/// states are reapplied.
/// </summary>
internal static class LiveSkins
{
    /// <summary>
    /// The receiver searches for this marker anywhere in a chat message and reads "clientId skin"
    /// after it, e.g. "HOSKIN 2 17". The trailing space separates the marker from the client id.
    /// </summary>
    internal const string Marker = "HOSKIN ";

    /// <summary>Character visuals seen so far, by pointer.</summary>
    private static readonly Dictionary<nint, CharacterVisualController> _visuals = new();

    public static void NoteShowHead(CharacterSkinLogic logic, bool state)
    {
        // Only the latest call per logic is kept. Apply restores it after TrySetSkin.
        if (logic != null) _head[logic.Pointer] = state;
    }

    public static void NoteShowFullBody(CharacterSkinLogic logic, bool state)
    {
        if (logic != null) _fullBody[logic.Pointer] = state;
    }

    /// <summary>Remembers a character visual by its pointer.</summary>
    public static void Register(CharacterVisualController cvc)
    {
        if (cvc != null) _visuals[cvc.Pointer] = cvc;
    }

    /// <summary>Remembers the skin a logic currently shows, so stepping continues from it.</summary>
    public static void Note(CharacterSkinLogic logic, ESkinType skin)
    {
        // Tick looks up this skin in the pool to find where Next and Prev step from.
        if (logic != null) _current[logic.Pointer] = skin;
    }

    /// <summary>The skin a live switch set on this logic, if any.</summary>
    public static bool TryOverride(CharacterSkinLogic logic, out ESkinType skin)
    {
        skin = default;
        // Returns false for a null logic and for any logic no live switch has touched.
        return logic != null && _override.TryGetValue(logic.Pointer, out skin);
    }

    /// <summary>Drops everything remembered for this logic.</summary>
    public static void Forget(CharacterSkinLogic logic)
    {
        if (logic == null) return;
        // All four maps share the logic pointer as key. After this, stepping treats the current
        // skin as unknown.
        _override.Remove(logic.Pointer);
        _current.Remove(logic.Pointer);
        _head.Remove(logic.Pointer);
        _fullBody.Remove(logic.Pointer);
    }

    /// <summary>Skins set by a live switch, by skin logic.</summary>
    private static readonly Dictionary<nint, ESkinType> _override = new();

    private static readonly Dictionary<nint, ESkinType> _current = new();

    /// <summary>
    /// Show commands the game has made on this logic, kept so a re-apply can restore them.
    ///
    /// Stored here rather than on the logic since the logic can be gone by the time we access it again.
    /// </summary>
    private static readonly Dictionary<nint, bool> _head = new();

    private static readonly Dictionary<nint, bool> _fullBody = new();

    /// <summary>The parsed switch keys; Key.None when a setting is empty or not a key name.</summary>
    private static Key _next = Key.None;

    private static Key _prev = Key.None;

    private static Key _rand = Key.None;

    private static Key _fav = Key.None;

    private static readonly System.Random _rng = new();

    /// <summary>Poll the hotkeys; only ever acts from a plain keypress.</summary>
    public static void Tick()
    {
        // With live change off, the key settings are not even read.
        if (!Plugin.Cfg.LiveChange.Value) return;
        Keyboard kb = Keyboard.current;
        if (kb == null) return;

        ReadKeys();
        int dir = 0; bool random = false; bool favOnly = false;
        // Only one action runs per frame, checked in the order Next, Prev, Random, Favorite.
        if (Pressed(kb, _next)) dir = 1;
        else if (Pressed(kb, _prev)) dir = -1;
        else if (Pressed(kb, _rand)) random = true;
        else if (Pressed(kb, _fav)) { random = true; favOnly = true; }
        else return;
        // The chat check runs only on frames with a keypress, because it searches the scene for
        // objects.
        if (ChatOpen()) return;

        CharacterVisualController cvc = LocalVisual(out CharacterManager manager);
        if (cvc == null) return;
        CharacterSkinLogic logic = cvc._aliveSkinLogic;
        if (logic == null) return;

        ECharacterType character = manager.characterType;
        List<ESkinType> pool = Pool(character, favOnly);
        // Nothing happens when the character has no usable skins.
        if (pool.Count == 0) return;

        // With no noted skin, current stays at the enum default, which usually misses the pool and
        // gives idx -1.
        _current.TryGetValue(logic.Pointer, out ESkinType current);
        int idx = pool.IndexOf(current);
        ESkinType next;
        if (random)
        {
            // The pool is freshly built, so removing from it is harmless. With a single skin, the
            // same skin is picked again.
            if (pool.Count > 1 && idx >= 0) pool.RemoveAt(idx); // no repeat
            next = pool[_rng.Next(pool.Count)];
        }
        else
        {
            // From an unknown current skin, Next starts at the first and Prev at the last.
            int from = idx < 0 ? (dir > 0 ? -1 : 0) : idx;
            // With 5 skins, idx 0 and Prev, (0 - 1 + 5) % 5 = 4, which wraps to the last skin.
            next = pool[((from + dir) + pool.Count) % pool.Count];
        }

        // The local apply comes first, so the switch shows even if broadcasting fails.
        Apply(cvc, next);
        Broadcast(manager.ClientId, next);
        ShowToast(next, character);
    }

    private static bool Pressed(Keyboard kb, Key k)
    {
        if (k == Key.None) return false;
        // A key this keyboard cannot report counts as not pressed.
        try { return kb[k].wasPressedThisFrame; } catch { return false; }
    }

    /// <summary>Validate the settings into Keys; recheck whenever the settings change.</summary>
    private static string _keysFrom;

    private static void ReadKeys()
    {
        // The joined settings act as a change key, so parsing only happens when a setting differs.
        string key = Plugin.Cfg.LiveNextKey.Value + "|" + Plugin.Cfg.LivePrevKey.Value + "|"
                   + Plugin.Cfg.LiveRandomKey.Value + "|" + Plugin.Cfg.LiveFavoriteKey.Value;
        // _keysFrom starts null, so the first call always parses.
        if (key == _keysFrom) return;
        _keysFrom = key;
        _next = Parse(Plugin.Cfg.LiveNextKey.Value);
        _prev = Parse(Plugin.Cfg.LivePrevKey.Value);
        _rand = Parse(Plugin.Cfg.LiveRandomKey.Value);
        _fav = Parse(Plugin.Cfg.LiveFavoriteKey.Value);
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive. A null or empty setting gives Key.None, which
    /// disables that action.
    /// </summary>
    private static Key Parse(string s) => Enum.TryParse((s ?? "").Trim(), true, out Key k) ? k : Key.None;

    /// <summary>True while any chat window is open - typing "[" or "]" must not switch skins.</summary>
    private static bool ChatOpen()
    {
        // If the chat window cannot be read, chat counts as closed.
        try { ChatContainerView chat = First<ChatContainerView>(); return chat != null && chat.IsChatMode; }
        catch { return false; }
    }

    /// <summary>Locates the local player's visual, matched on the game's own IsLocalOwner flag.</summary>
    private static CharacterVisualController LocalVisual(out CharacterManager manager)
    {
        manager = null;
        foreach (CharacterManager m in All<CharacterManager>())
        {
            // The first locally owned manager wins.
            if (m == null || !m.IsLocalOwner) continue;
            manager = m;
            return m.characterVisualController;
        }
        return null;
    }

    /// <summary>The character's skins to step through: no random entries, favorites only when asked, only unlocked ones.</summary>
    private static List<ESkinType> Pool(ECharacterType character, bool favOnly)
    {
        var pool = new List<ESkinType>();
        CharactersProvider provider = SkinInjector.LatestProvider;
        if (provider == null || !provider._skins.TryGetValue(character, out Il2CppSystem.Collections.Generic.List<CharacterSkinConfig> list) || list == null)
            return pool;

        for (int i = 0; i < list.Count; i++)
        {
            CharacterSkinConfig c = list[i];
            if (c == null) continue;
            if (RandomSkins.IsRandom(c.skinType)) continue;
            if (favOnly && !Favorites.Is(character, c.skinType)) continue;
            bool unlocked = true;
            // If the wardrobe check throws, the skin is kept as unlocked.
            try { unlocked = RandomSkins.Wardrobe == null || RandomSkins.Wardrobe.IsUnlocked(c); } catch { }
            if (!unlocked) continue;
            // Provider order is kept and duplicates are dropped, which fixes the Next and Prev
            // sequence.
            if (!pool.Contains(c.skinType)) pool.Add(c.skinType);
        }
        return pool;
    }

    private static List<T> All<T>() where T : Il2CppObjectBase
    {
        var list = new List<T>();
        // Unsorted search, so First returns an arbitrary match when there are several.
        Il2CppReferenceArray<Object> found = Object.FindObjectsByType(Il2CppType.Of<T>(), FindObjectsSortMode.None);
        foreach (Object o in found)
        {
            T t = o?.TryCast<T>();
            if (t != null) list.Add(t);
        }
        return list;
    }

    private static T First<T>() where T : Il2CppObjectBase
    {
        List<T> all = All<T>();
        return all.Count > 0 ? all[0] : null;
    }

    /// <summary>Apply a skin to each skin logic of the visual, restore the head and full-body visibility and the cut hands, then reapply the hidden parts, stumps and material states.</summary>
    public static void Apply(CharacterVisualController cvc, ESkinType skin)
    {
        if (cvc == null) return;
        // The death visual gets the same skin so it matches after dying.
        var logics = new[] { cvc._aliveSkinLogic, cvc._deathSkinLogic };

        foreach (CharacterSkinLogic logic in logics)
        {
            if (logic == null) continue;

            (bool leftStump, bool rightStump) = Stumps.CutSides(logic);
            // The override is recorded even if TrySetSkin then throws.
            _override[logic.Pointer] = skin;
            try { logic.TrySetSkin(skin); }
            catch (Exception e) { Plugin.Logger.LogError("Live skin change: " + e); continue; }

            try
            {
                // Visibility is restored only when the game has made a show call on this logic.
                // Otherwise it is left as TrySetSkin leaves it.
                if (_fullBody.TryGetValue(logic.Pointer, out bool fb)) logic.ShowFullBody(fb);
                if (_head.TryGetValue(logic.Pointer, out bool h)) logic.ShowHead(h);
            }
            catch (Exception e) { Plugin.Logger.LogWarning($"Live skin change (head/body visibility): {e.Message}"); }

            try
            {
                // false is the left hand and true the right, matching the order CutSides returns.
                if (leftStump) logic.CutHand(false);
                if (rightStump) logic.CutHand(true);
            }
            catch (Exception e) { Plugin.Logger.LogWarning($"Live skin change (re-cut hands): {e.Message}"); }
        }

        // These run once after all logics are repainted, and failures are ignored.
        try { HiddenParts.ReapplyAll(); Stumps.UpdateAll(); MaterialStates.ReapplyAll(); } catch { }
    }

    /// <summary>Tell other players' HandsOverSkins which local skin you switched to, so your character looks changed on their client too.</summary>
    private static void Broadcast(ulong clientId, ESkinType skin)
    {
        // With sync off, the switch stays local.
        if (!Plugin.Cfg.LiveSync.Value) return;
        try
        {
            ChatManager cm = First<ChatManager>();
            if (cm == null) return;
            string msg = $"{Marker}{clientId} {(int)skin}";
            // The whole message must fit in FixedString512Bytes.
            cm.SendMessage_Rpc(new FixedString512Bytes(msg), new RpcParams());
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"Live skin sync: {e.Message}"); }
    }

    /// <summary>Receive side: apply another player's switch. True if the chat message carried a valid switch.</summary>
    public static bool TryHandleChat(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        int i = text.IndexOf(Marker, StringComparison.Ordinal);
        if (i < 0) return false;

        string[] parts = text.Substring(i + Marker.Length).Trim().Split(
            new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // A marker without two numbers after it is not treated as a switch. Extra tokens are
        // ignored.
        if (parts.Length < 2 || !ulong.TryParse(parts[0], out ulong clientId)
            || !int.TryParse(parts[1], out int skin)) return false;

        try
        {
            foreach (CharacterManager m in All<CharacterManager>())
            {
                if (m == null || m.ClientId != clientId) continue;
                // Our own broadcast echoed back is skipped, because it was already applied
                // locally.
                if (m.IsLocalOwner) break; // ours already
                Apply(m.characterVisualController, (ESkinType)skin);
                break;
            }
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"Live skin sync (receive): {e.Message}"); }
        // Returns true once the message parses, even if no player matched or applying failed.
        return true;
    }

    private static void ShowToast(ESkinType skin, ECharacterType character)
    {
        string name = SkinAPI.TryGetSkin(skin, out CustomSkin custom) ? custom.DisplayName : skin.ToString();
        Plugin.Logger.LogInfo($"Live skin change: {character} -> {name}");
    }
}
