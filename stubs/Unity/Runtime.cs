// Stand-in for Unity's Resources, Time and player loop. The host steps frames itself: each step
// advances the clocks, runs Update on every enabled MonoBehaviour of an active GameObject, then
// LateUpdate, as Unity does.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public static class Resources
{
    /// <summary>Every live object of the type, bundle assets included.</summary>
    public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
        => new(Object._live.Where(type.ManagedType.IsInstanceOfType).ToArray());
}

public static class Time
{
    public static float realtimeSinceStartup { get; internal set; }
    public static float deltaTime { get; internal set; } = 1f / 60f;
    public static float timeScale { get; set; } = 1f;
}

public static class PlayerLoop
{
    /// <summary>Runs one frame of <paramref name="deltaTime"/> seconds.</summary>
    public static void RunFrame(float deltaTime = 1f / 60f)
    {
        Time.deltaTime = deltaTime * Time.timeScale;
        Time.realtimeSinceStartup += deltaTime;
        InputSystem.Keyboard.current.BeginFrame();
        Send("Update");
        Send("LateUpdate");
    }

    private static void Send(string message)
    {
        foreach (var b in Object._live.OfType<MonoBehaviour>().ToArray())
            if (!b.WasCollected && b.enabled && !b.IsAsset && b.gameObject.activeInHierarchy)
                b.SendMessage(message);
    }
}
