// Stand-in for Unity's Localization package: locales, string tables per locale, and
// LocalizedString reading the selected locale's table.
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) => Code = code;
        public string Code { get; }
        public override string ToString() => Code;
    }

    public sealed class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; private set; }

        public static Locale CreateLocale(string code) => new() { Identifier = new LocaleIdentifier(code), name = code };
    }

    public class LocalizedString : Il2CppObjectBase
    {
        public LocalizedString() { }

        public LocalizedString(TableReference tableReference, TableEntryReference entryReference)
        {
            TableReference = tableReference;
            TableEntryReference = entryReference;
        }

        public TableReference TableReference { get; set; }
        public TableEntryReference TableEntryReference { get; set; }

        public string GetLocalizedString()
        {
            var table = LocalizationSettings.StringDatabase.GetTable(TableReference, LocalizationSettings.SelectedLocale);
            var entry = table?.GetEntry(TableEntryReference.Key);
            return entry != null
                ? entry.Value
                : $"No translation found for '{TableEntryReference.Key}' in {TableReference.TableCollectionName}";
        }
    }
}

namespace UnityEngine.Localization.Tables
{
    /// <summary>
    /// Holds only a collection name in this stub; Unity's TableReference can also refer to a table
    /// collection by GUID.
    /// </summary>
    public struct TableReference
    {
        public string TableCollectionName { get; private set; }
        public static implicit operator TableReference(string name) => new() { TableCollectionName = name };
        public static implicit operator string(TableReference reference) => reference.TableCollectionName;
        public override readonly string ToString() => TableCollectionName;
    }

    /// <summary>
    /// Holds only a string key in this stub; Unity's TableEntryReference can also refer to an entry
    /// by its numeric key ID.
    /// </summary>
    public struct TableEntryReference
    {
        public string Key { get; private set; }
        public static implicit operator TableEntryReference(string key) => new() { Key = key };
        public static implicit operator string(TableEntryReference reference) => reference.Key;
        public override readonly string ToString() => Key;
    }

    public sealed class StringTableEntry
    {
        internal StringTableEntry(string value) => Value = value;
        public string Value { get; set; }
    }

    public sealed class StringTable : ScriptableObject
    {
        private readonly Dictionary<string, StringTableEntry> _entries = new(StringComparer.Ordinal);

        public StringTableEntry? GetEntry(string key) => _entries.GetValueOrDefault(key);

        public StringTableEntry AddEntry(string key, string localized)
        {
            var entry = new StringTableEntry(localized);
            _entries[key] = entry;
            return entry;
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    public sealed class LocalizedStringDatabase
    {
        private readonly Dictionary<(string table, string locale), StringTable> _tables = new();

        /// <summary>The table of that collection for the locale, or null when the game has none.</summary>
        public StringTable? GetTable(TableReference tableReference, Locale? locale = null)
        {
            var code = (locale ?? LocalizationSettings.SelectedLocale)?.Identifier.Code ?? "";
            return _tables.GetValueOrDefault((tableReference.TableCollectionName ?? "", code));
        }

        /// <summary>The game's own tables, made when its content loads.</summary>
        public StringTable AddTable(string collection, string localeCode)
        {
            var table = new StringTable { name = $"{collection}_{localeCode}" };
            _tables[(collection, localeCode)] = table;
            return table;
        }
    }

    public static class LocalizationSettings
    {
        public static Locale? SelectedLocale { get; set; }
        public static LocalizedStringDatabase StringDatabase { get; } = new();
    }
}
