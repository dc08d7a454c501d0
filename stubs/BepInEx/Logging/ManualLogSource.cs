// Stands in for BepInEx's ManualLogSource: a named log that here just prints to standard output.
namespace BepInEx.Logging;

public class ManualLogSource
{
    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void LogInfo(object data) => Write("Info", data);

    public void LogWarning(object data) => Write("Warning", data);

    public void LogError(object data) => Write("Error", data);

    public void LogDebug(object data) => Write("Debug", data);

    // Console.Out is looked up on each call so tests can capture it with Console.SetOut.
    private void Write(string level, object data) => Console.Out.WriteLine($"[{level}:{SourceName}] {data}");
}
