// Stands in for BepInEx's chainloader: finds the plug-ins in an assembly, sets them up and calls their Load().
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP;

public static class Chainloader
{
    private static readonly ManualLogSource _log = new("BepInEx");

    /// <summary>
    /// Creates and loads every non-abstract BasePlugin with [BepInPlugin] in the assembly.
    /// As in the real loader, a plug-in whose Load() throws is logged and left out; the rest still load.
    /// </summary>
    public static List<BasePlugin> LoadPlugins(Assembly assembly)
    {
        var loaded = new List<BasePlugin>();
        foreach (var type in assembly.GetTypes())
        {
            if (type.IsAbstract || !type.IsSubclassOf(typeof(BasePlugin)) || type.GetCustomAttribute<BepInPlugin>() is not { } info)
                continue;

            _log.LogInfo($"Loading [{info.Name} {info.Version}]");
            try
            {
                var plugin = (BasePlugin)Activator.CreateInstance(type)!;
                plugin.Log = new ManualLogSource(info.Name);
                plugin.Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
                plugin.Load();
                loaded.Add(plugin);
            }
            catch (Exception e)
            {
                _log.LogError($"Error loading [{info.Name} {info.Version}]: {(e as TargetInvocationException)?.InnerException ?? e}");
            }
        }
        return loaded;
    }
}
