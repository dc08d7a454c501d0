using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace HandsOverSkins.Core;

/// <summary>
/// The game's own shaders, keyed by name, with shaders from loaded bundles left out. Used to
/// hand the game's shader back to materials that are missing one.
/// </summary>
internal static class ShaderResolver
{
    private static readonly Dictionary<string, Shader> _game = new Dictionary<string, Shader>(StringComparer.Ordinal);
    /// <summary>
    /// Pointers of shaders from loaded bundles, kept so they never enter the game map.
    /// </summary>
    private static readonly HashSet<IntPtr> _bundleShaders = new HashSet<IntPtr>();
    private static readonly List<(Material mat, string name)> _unresolved = new List<(Material mat, string name)>();
    /// <summary>
    /// Starting far in the past means the first retry refreshes immediately.
    /// </summary>
    private static float _lastRefresh = -999f;

    public static void MarkBundleShader(Shader s)
    {
        if (s != null) _bundleShaders.Add(s.Pointer);
    }

    /// <summary>Re-reads the game's live shaders.</summary>
    public static void Refresh()
    {
        // The map is cleared so destroyed shaders drop out.
        _game.Clear();
        Il2CppArrayBase<UnityEngine.Object> live = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Shader>());
        for (int i = 0; i < live.Count; i++)
        {
            Shader s = live[i].TryCast<Shader>();
            if (s == null || _bundleShaders.Contains(s.Pointer)) continue;
            string n = s.name;
            // When several shaders share a name, the first one seen wins.
            if (string.IsNullOrEmpty(n) || _game.ContainsKey(n)) continue;
            _game[n] = s;
        }
        _lastRefresh = Time.realtimeSinceStartup;
    }

    public static Shader Get(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // The null check also catches a shader Unity has already destroyed.
        if (_game.TryGetValue(name, out Shader s) && s != null) return s;
        // Not in the map yet. Shader.Find can find a shader Refresh has not seen; bundle
        // shaders are skipped.
        Shader live = Shader.Find(name);
        if (live != null && !_bundleShaders.Contains(live.Pointer))
        {
            _game[name] = live;
            return live;
        }
        return null;
    }

    /// <summary>Picks up materials a late asset load brought in with a shader still missing.</summary>
    public static void RetryUnresolved()
    {
        if (_unresolved.Count == 0) return;
        // Retries are throttled to one per 2 seconds of real time, because Refresh scans every
        // loaded shader.
        if (Time.realtimeSinceStartup - _lastRefresh < 2f) return;
        Refresh();
        // The loop runs backwards so RemoveAt does not skip entries.
        for (int i = _unresolved.Count - 1; i >= 0; i--)
        {
            var (mat, name) = _unresolved[i];
            if (mat == null || mat.WasCollected)
            {
                _unresolved.RemoveAt(i);
                continue;
            }
            Shader s = Get(name);
            // Materials with no match stay queued for the next retry.
            if (s == null) continue;
            Swap(mat, s);
            _unresolved.RemoveAt(i);
            Plugin.Logger.LogInfo($"Late-bound material '{mat.name}' to game shader '{name}'.");
        }
    }

    /// <summary>
    /// Gives a material the game's shader of the wanted name (shaderName, else the name of its own
    /// shader). While the game has none, the material waits for <see cref="RetryUnresolved"/>.
    /// </summary>
    public static void Bind(Material mat, string? shaderName)
    {
        if (mat == null) return;
        string name = !string.IsNullOrEmpty(shaderName) ? shaderName : mat.shader != null ? mat.shader.name : null;
        if (string.IsNullOrEmpty(name)) return;
        Shader s = Get(name);
        if (s != null) Swap(mat, s);
        else if (!_unresolved.Exists(u => u.mat == mat)) _unresolved.Add((mat, name));
    }

    private static void Swap(Material mat, Shader game) => mat.shader = game;

    /// <summary>The game's shaders, keyed by name, for diagnostic tools.</summary>
    public static IEnumerable<KeyValuePair<string, Shader>> GameShaders => _game;
}
