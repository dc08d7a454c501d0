using System.Reflection;
using BepInEx.Configuration;
using HandsOverSkins.API;
using HandsOverSkins.Core;
using Jaws.Characters;
using Jaws.General;
using UnityEngine;

namespace HandsOverSkins.Tests;

// Undoes what a rule test changed in the shared plugin and player data when disposed (a
// finally), so the tests cannot leak state into each other.
internal sealed class RulesScope : IDisposable
{
    private readonly List<Action> _undo = new();
    private readonly int _level = Host.PlayerData.Level;
    private readonly ECharacterType _character = Host.PlayerData.Character;
    private readonly Dictionary<ECharacterType, ESkinType> _skins = new(Chosen);

    // The raw skin choice per character (the getter is patched to resolve Random).
    private static Dictionary<ECharacterType, ESkinType> Chosen => (Dictionary<ECharacterType, ESkinType>)
        typeof(PlayerDataService).GetField("_skins", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Host.PlayerData)!;

    public void Set<T>(ConfigEntry<T> entry, T value)
    {
        var old = entry.Value;
        _undo.Add(() => entry.Value = old);
        entry.Value = value;
    }

    public void Undo(Action undo) => _undo.Add(undo);

    // The local player wears this skin in the next match.
    public void Wear(ECharacterType character, ESkinType skin)
    {
        Host.PlayerData.Character = character;
        Host.PlayerData.SkinType = skin;
        // As after a wardrobe visit: unlock checks use this wardrobe.
        Host.Wardrobe.IsUnlocked(SkinInjector.LatestProvider!._skins[character][0]);
    }

    // Takes test skins back out of the wardrobe lists so other tests don't see them.
    public void Unlist(params CustomSkin[] skins) => Undo(() =>
    {
        foreach (var p in new[] { Host.Provider, SkinInjector.LatestProvider! }.Distinct())
            foreach (var s in skins)
                p._skins[s.Character].RemoveAll(c => c == s.Config);
    });

    public void Dispose()
    {
        for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
        Host.PlayerData.Level = _level;
        Host.PlayerData.Character = _character;
        var chosen = Chosen;
        chosen.Clear();
        foreach (var kv in _skins) chosen[kv.Key] = kv.Value;
    }

    public static int Mark => Host.Log.Length;

    public static string Since(int mark) => Host.Log[mark..];

    public static string Zip(string name, params (string name, string content)[] entries)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Host.Game, "rules")).FullName, name);
        Host.WriteZip(path, entries);
        return path;
    }

    // A skinned renderer with its own mesh and material.
    public static SkinnedMeshRenderer Renderer(string name, Transform? parent = null)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        var r = go.AddComponent<SkinnedMeshRenderer>();
        r.sharedMesh = new Mesh { name = name, vertexCount = 10 };
        r.sharedMaterials = new[] { new Material((Shader)null!) { name = name } };
        return r;
    }
}
