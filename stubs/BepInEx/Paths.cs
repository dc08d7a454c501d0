// Stands in for BepInEx's Paths: the folders BepInEx keeps inside the game folder.
namespace BepInEx;

public static class Paths
{
    private static string _bepInExRootPath;
    private static string _pluginPath;
    private static string _configPath;

    /// <summary><c>&lt;game&gt;/BepInEx</c>.</summary>
    public static string BepInExRootPath => Require(_bepInExRootPath);

    /// <summary><c>&lt;game&gt;/BepInEx/plugins</c>.</summary>
    public static string PluginPath => Require(_pluginPath);

    /// <summary><c>&lt;game&gt;/BepInEx/config</c>.</summary>
    public static string ConfigPath => Require(_configPath);

    /// <summary>Points the paths at a game folder and creates the folders. The loader calls this first.</summary>
    public static void SetGameFolder(string gameFolder)
    {
        ArgumentException.ThrowIfNullOrEmpty(gameFolder);
        _bepInExRootPath = Path.Combine(Path.GetFullPath(gameFolder), "BepInEx");
        _pluginPath = Path.Combine(_bepInExRootPath, "plugins");
        _configPath = Path.Combine(_bepInExRootPath, "config");
        Directory.CreateDirectory(_pluginPath);
        Directory.CreateDirectory(_configPath);
    }

    internal static bool IsSet => _bepInExRootPath != null;

    // Failing here beats a null path surfacing later inside Path.Combine.
    private static string Require(string path) =>
        path ?? throw new InvalidOperationException("BepInEx.Paths is not set yet: call Paths.SetGameFolder(gameFolder) first.");
}
