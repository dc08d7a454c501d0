// Stands in for BepInEx's [BepInPlugin]: marks a plug-in class with its GUID, name and version.
namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string guid, string name, string version)
    {
        GUID = guid;
        Name = name;
        Version = version;
    }

    /// <summary>Unique id; also names the plug-in's config file (<c>&lt;GUID&gt;.cfg</c>).</summary>
    public string GUID { get; }

    public string Name { get; }

    public string Version { get; }
}
