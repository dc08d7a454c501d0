// Stands in for BepInEx's IL2CPP BasePlugin: the base class of a plug-in, given its log and config by the loader.
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP;

public abstract class BasePlugin
{
    /// <summary>Named after the plug-in; set by the loader before <see cref="Load"/>.</summary>
    public ManualLogSource Log { get; internal set; }

    /// <summary><c>&lt;ConfigPath&gt;/&lt;GUID&gt;.cfg</c>; set by the loader before <see cref="Load"/>.</summary>
    public ConfigFile Config { get; internal set; }

    public abstract void Load();

    /// <summary>Puts a T on a new hidden GameObject that survives scene loads, so the component lives as long as the game.</summary>
    public T AddComponent<T>() where T : UnityEngine.Component
    {
        var go = new UnityEngine.GameObject(typeof(T).FullName);
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
        return go.AddComponent<T>();
    }
}
