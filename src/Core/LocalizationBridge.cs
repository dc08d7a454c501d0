using HandsOverSkins.API;
using HandsOverSkins.Patches;
using Il2CppInterop.Runtime;
using Jaws.Gameplay.Character.Visual;
using Jaws.Providers;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using Object = UnityEngine.Object;

namespace HandsOverSkins.Core;

/// <summary>
/// Gives every custom skin a LocalizedString for its description and writes each skin's
/// description text into the selected locale's string table, so the game's lookups return
/// our text.
///
/// `EnsureEntries` runs once per locale (or again when forced) and adds or rewrites each
/// skin's entry; `TryGetSkin` maps a description back to the skin it belongs to.
/// </summary>
internal static class LocalizationBridge
{
    /// <summary>
    /// Keyed by the pointer of the exact LocalizedString instance this class created.
    /// </summary>
    private static readonly Dictionary<nint, CustomSkin> _byDescription = new();

    /// <summary>Held so the IL2CPP runtime cannot collect a reference the game's string system is caching.</summary>
    private static readonly List<LocalizedString> _keepAlive = new();

    private static string _filledForLocale;
    private static bool _tableWarned;

    public static LocalizedString CreateDescription(CustomSkin skin)
    {
        LocalizedString description;
        try
        {
            var table = (TableReference)Plugin.Cfg.LocalizationTable.Value;
            var key = (TableEntryReference)skin.LocalizationKey;
            description = new LocalizedString(table, key);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"Could not build LocalizedString for {skin.Id} ({e.Message}); using direct text only.");
            // The empty fallback is still registered, so the pointer lookup finds the skin.
            description = new LocalizedString();
        }

        _byDescription[description.Pointer] = skin;
        _keepAlive.Add(description);
        // Clearing this makes the next EnsureEntries write the entries again for the same locale.
        _filledForLocale = null; // a new skin is not in the table yet
        return description;
    }

    public static bool TryGetSkin(LocalizedString description, out CustomSkin skin)
    {
        skin = null;
        if (description == null) return false;
        if (_byDescription.TryGetValue(description.Pointer, out skin)) return true;

        // A copy of the config carries a LocalizedString of its own; its key still names the skin.
        try
        {
            string key = description.TableEntryReference.Key;
            // The prefix check avoids scanning every skin for keys that are not ours.
            if (!string.IsNullOrEmpty(key) && key.StartsWith("HOSKIN_", StringComparison.Ordinal))
                foreach (CustomSkin s in SkinAPI.Skins)
                    if (s.LocalizationKey == key) { skin = s; return true; }
        }
        catch { }
        return false;
    }

    /// <summary>Current locale code, defaulting to "en".</summary>
    public static string CurrentLocaleCode()
    {
        try
        {
            Locale loc = LocalizationSettings.SelectedLocale;
            return loc != null ? loc.Identifier.Code : "en";
        }
        catch { return "en"; }
    }

    /// <summary>
    /// Add or rewrite every skin's entry in the selected locale's StringTable, so
    /// `LocalizedString.GetValue()` returns our text. Idempotent per locale; `force`
    /// re-runs it for keys added since the last pass.
    /// </summary>
    public static void EnsureEntries(bool force = false)
    {
        string locale = CurrentLocaleCode();
        // Entries are written once per locale unless forced.
        if (!force && locale == _filledForLocale) return;

        try
        {
            Locale selected = LocalizationSettings.SelectedLocale;
            TableReference reference = Plugin.Cfg.LocalizationTable.Value;
            StringTable table = LocalizationSettings.StringDatabase.GetTable(reference, selected);

            if (table == null)
            {
                // The warning is logged once per session, and the flag is shared with the
                // exception path.
                if (!_tableWarned)
                    Plugin.Logger.LogWarning($"String table '{Plugin.Cfg.LocalizationTable.Value}' not found for '{locale}'.");
                _tableWarned = true;
                // The locale is not marked as filled, so every later call retries.
                return;
            }

            foreach (CustomSkin skin in SkinAPI.Skins)
            {
                if (skin.Config == null) continue;
                string text = skin.FormatDescription(locale);
                StringTableEntry entry = table.GetEntry(skin.LocalizationKey);
                // An existing entry is overwritten, so text changes replace older text.
                if (entry == null) table.AddEntry(skin.LocalizationKey, text);
                else entry.Value = text;
            }
            // The locale is marked only after every entry is written. A throw midway leaves it
            // unmarked so the next call retries.
            _filledForLocale = locale;
        }
        catch (Exception e)
        {
            if (!_tableWarned)
                Plugin.Logger.LogWarning($"Could not add custom skin strings to the localization table: {e.Message}. Falling back to direct text.");
            _tableWarned = true;
        }
    }
}

/// <summary>
/// Puts the skin description text back if it changes, for a short time (1.5 seconds)
/// after it was set.
/// </summary>
internal static class DescriptionGuard
{
    private static TMP_Text _target;
    private static string _text;
    private static float _until;

    public static void Set(TMP_Text target, string text)
    {
        _target = target;
        _text = text;
        // Real time is used so the window still runs while the game is paused or timeScale is 0.
        _until = Time.realtimeSinceStartup + 1.5f;
        if (target != null) target.text = text;
    }

    public static void Clear()
    {
        _target = null;
        _text = null;
    }

    public static void Tick()
    {
        if (_target == null || _text == null) return;
        // Once the window ends or the text object is gone, the guard drops both references.
        if (Time.realtimeSinceStartup > _until || _target.WasCollected)
        {
            Clear();
            return;
        }
        // The text is assigned only when it differs from the guarded text.
        if (_target.text != _text) _target.text = _text;
    }
}
