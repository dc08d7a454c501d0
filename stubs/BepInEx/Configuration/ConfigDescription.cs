// Stands in for BepInEx's ConfigDescription and acceptable-value lists: what a setting means and which values it may take.
namespace BepInEx.Configuration;

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        Description = description ?? "";
        AcceptableValues = acceptableValues;
    }

    /// <summary>Written above the setting as <c>## </c> comment lines.</summary>
    public string Description { get; }

    public AcceptableValueBase? AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    public abstract bool IsValid(object value);

    /// <summary>The comment line (without the leading <c># </c>) written above the setting.</summary>
    public abstract string ToDescriptionString();
}

public class AcceptableValueList<T> : AcceptableValueBase
{
    public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

    public T[] AcceptableValues { get; }

    public override bool IsValid(object value) => value is T item && AcceptableValues.Contains(item);

    public override string ToDescriptionString() =>
        "Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ConfigText.Format(v)));
}
