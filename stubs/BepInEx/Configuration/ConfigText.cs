// Stands in for BepInEx's value conversion: how bool, float and string settings read and write as text.
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

internal static class ConfigText
{
    // Invariant culture so "0.02" means the same on every machine.
    public static string Format(object value) => value switch
    {
        null => "",
        bool b => b ? "true" : "false",
        float f => f.ToString(CultureInfo.InvariantCulture),
        string s => Escape(s),
        _ => throw new NotSupportedException($"Config values of type {value.GetType()} are not supported."),
    };

    public static bool TryParse<T>(string text, out T value)
    {
        object parsed = null;
        if (typeof(T) == typeof(bool) && bool.TryParse(text, out var b))
            parsed = b;
        else if (typeof(T) == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
            parsed = f;
        else if (typeof(T) == typeof(string))
            parsed = Unescape(text);
        value = parsed is T typed ? typed : default!;
        return parsed != null;
    }

    // A setting is one line, so line breaks (and the backslash that escapes them) are written as escapes.
    private static string Escape(string s) =>
        s.Replace("\\", @"\\").Replace("\r", @"\r").Replace("\n", @"\n").Replace("\t", @"\t");

    private static string Unescape(string s)
    {
        var text = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] != '\\' || i + 1 == s.Length)
            {
                text.Append(s[i]);
                continue;
            }
            var next = s[++i];
            switch (next)
            {
                case 'n': text.Append('\n'); break;
                case 'r': text.Append('\r'); break;
                case 't': text.Append('\t'); break;
                case '\\': text.Append('\\'); break;
                default: text.Append('\\').Append(next); break; // unknown escape: keep as typed
            }
        }
        return text.ToString();
    }
}
