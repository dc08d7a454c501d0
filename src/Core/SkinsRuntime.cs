using HandsOverSkins.API;
using Jaws.Characters;
using UnityEngine;

namespace HandsOverSkins.Core;

/// <summary>
/// Hosts the per-frame work of the framework on its own MonoBehaviour, so nothing has to
/// attach itself to the game's gameplay objects.
/// </summary>
public class SkinsRuntime : MonoBehaviour
{
    private float _nextLocaleCheck;
    private string? _locale;
    /// <summary>
    /// Static, so all instances share one 0.25 s schedule. The locale timer is per instance.
    /// </summary>
    private static float _nextHideCheck;

    public SkinsRuntime(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        DescriptionGuard.Tick();

        // Each step has its own try, so one failure does not stop the others this frame.
        try { LiveSkins.Tick(); }
        catch (Exception ex) { Plugin.Logger.LogError($"Live skin change: {ex}"); }

        try { FollowRigs.Scan(); }
        catch (Exception ex) { Plugin.Logger.LogError($"Follow rig scan: {ex}"); }

        // The game may re-apply its own mesh state at any time, so the hidden state, the stumps
        // and the materials are re-asserted periodically.
        if (Time.realtimeSinceStartup >= _nextHideCheck)
        {
            _nextHideCheck = Time.realtimeSinceStartup + 0.25f;
            try { Patches.HiddenParts.ReapplyAll(); Stumps.UpdateAll(); MaterialStates.ReapplyAll(); }
            catch (Exception ex) { Plugin.Logger.LogError($"Hidden parts: {ex}"); }
        }

        // The return ends Update, so nothing below runs more than once a second.
        if (Time.realtimeSinceStartup < _nextLocaleCheck) return;
        _nextLocaleCheck = Time.realtimeSinceStartup + 1f;

        // _locale stays null until this passes, so the first check after injection always forces
        // the entries.
        if (!SkinInjector.HasInjected || SkinAPI.Skins.Count == 0) return;

        var current = LocalizationBridge.CurrentLocaleCode();
        if (current != _locale)
        {
            _locale = current;
            LocalizationBridge.EnsureEntries(force: true);
        }
    }
}
