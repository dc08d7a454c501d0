// Stands in for BepInEx's ConfigFile: a plug-in's .cfg file of [Section] headers and commented "Key = value" settings.
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    // Sections and their keys in first-seen order (file first, then binds), so rewrites keep the layout stable.
    private readonly List<string> _sections = new();
    private readonly Dictionary<string, List<string>> _keys = new();
    // Raw text of settings read from the file and not bound yet; written back untouched.
    private readonly Dictionary<(string Section, string Key), string> _unbound = new();
    private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath))
            Read();
        if (saveOnInit)
            Save();
    }

    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>Binds a setting: its value comes from the file, or is the default (then written to the file).</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        if (_entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
        var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
        if (_unbound.Remove((section, key), out var text))
            entry.LoadText(text);
        _entries[(section, key)] = entry;
        AddKey(section, key);
        Save();
        return entry;
    }

    /// <summary>Rewrites the whole file: bound settings with their comments, unbound ones as they were read.</summary>
    public void Save()
    {
        var text = new StringBuilder();
        foreach (var section in _sections)
        {
            text.Append('[').Append(section).AppendLine("]");
            foreach (var key in _keys[section])
            {
                text.AppendLine();
                if (!_entries.TryGetValue((section, key), out var entry))
                {
                    text.Append(key).Append(" = ").AppendLine(_unbound[(section, key)]);
                    continue;
                }
                if (entry.Description.Description.Length > 0)
                    foreach (var line in entry.Description.Description.Split('\n'))
                        text.Append("## ").AppendLine(line.TrimEnd('\r'));
                if (entry.Description.AcceptableValues is { } acceptable)
                    text.Append("# ").AppendLine(acceptable.ToDescriptionString());
                text.Append(key).Append(" = ").AppendLine(entry.ValueText);
            }
            text.AppendLine();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    private void Read()
    {
        string section = null;
        foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                continue;
            }
            var equals = line.IndexOf('=');
            // Lines that are not settings, or settings outside any section, have nowhere to go.
            if (equals <= 0 || section == null)
                continue;
            var key = line[..equals].Trim();
            _unbound[(section, key)] = line[(equals + 1)..].Trim();
            AddKey(section, key);
        }
    }

    private void AddKey(string section, string key)
    {
        if (!_keys.TryGetValue(section, out var keys))
        {
            _sections.Add(section);
            _keys[section] = keys = new List<string>();
        }
        if (!keys.Contains(key))
            keys.Add(key);
    }
}
