// Stands in for BepInEx's ConfigEntry: one bound setting whose Value is kept in step with the .cfg file.
namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    private protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
    {
        ConfigFile = configFile;
        Section = section;
        Key = key;
        Description = description;
    }

    public ConfigFile ConfigFile { get; }

    public string Section { get; }

    public string Key { get; }

    public ConfigDescription Description { get; }

    /// <summary>The value as written after <c>Key = </c>.</summary>
    internal abstract string ValueText { get; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
        : base(configFile, section, key, description)
    {
        DefaultValue = defaultValue;
        _value = defaultValue;
    }

    public T DefaultValue { get; }

    /// <summary>Setting it rewrites the file; a value the AcceptableValueList rejects becomes the default.</summary>
    public T Value
    {
        get => _value;
        set
        {
            _value = Accept(value);
            ConfigFile.Save();
        }
    }

    internal override string ValueText => ConfigText.Format(_value);

    // Text from the file that does not parse, or is not acceptable, leaves the default in place.
    internal void LoadText(string text) => _value = ConfigText.TryParse(text, out T parsed) ? Accept(parsed) : DefaultValue;

    private T Accept(T value) =>
        Description.AcceptableValues is { } acceptable && !acceptable.IsValid(value!) ? DefaultValue : value;
}
