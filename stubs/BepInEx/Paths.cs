// Stands in for BepInEx's Paths: the folders BepInEx keeps inside the game folder.
namespace BepInEx;

public static class Paths
{
    /// <summary><c>&lt;game&gt;/BepInEx</c>.</summary>
    public static string BepInExRootPath { get; private set; }

    /// <summary><c>&lt;game&gt;/BepInEx/plugins</c>.</summary>
    public static string PluginPath { get; private set; }

    /// <summary><c>&lt;game&gt;/BepInEx/config</c>.</summary>
    public static string ConfigPath { get; private set; }

    /// <summary>Points the paths at a game folder and creates the folders. The loader calls this first.</summary>
    public static void SetGameFolder(string gameFolder)
    {
        BepInExRootPath = Path.Combine(Path.GetFullPath(gameFolder), "BepInEx");
        PluginPath = Path.Combine(BepInExRootPath, "plugins");
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        Directory.CreateDirectory(PluginPath);
        Directory.CreateDirectory(ConfigPath);
    }
}
