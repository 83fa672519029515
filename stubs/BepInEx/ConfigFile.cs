// Stand-in for BepInEx's configuration file (BepInEx.Configuration.ConfigFile): binds settings,
// and reads and writes them as a real .cfg text file, keeping values it read for keys that are
// not bound yet.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    /// <summary>Values read from the file whose keys are not bound, kept as their text.</summary>
    private readonly Dictionary<ConfigDefinition, string> orphans = new();
    private readonly BepInPlugin owner;

    /// <summary>
    /// Reads the file if it exists. With saveOnInit the file is written at once. The owner's
    /// name, version and GUID head the written file; with no owner there is no header.
    /// </summary>
    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
    {
        if (string.IsNullOrEmpty(configPath)) throw new ArgumentException("The config path is empty.", nameof(configPath));
        ConfigFilePath = Path.GetFullPath(configPath);
        owner = ownerMetadata;
        foreach (KeyValuePair<ConfigDefinition, string> stored in ReadFile()) orphans[stored.Key] = stored.Value;
        if (saveOnInit) Save();
    }

    /// <summary>The file's full path.</summary>
    public string ConfigFilePath { get; }
    /// <summary>When true, every change of a value, a new Bind and a Remove write the file.</summary>
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>
    /// Returns the entry already bound under this section and key, or binds a new one that takes
    /// the value read from the file (clamped) when there is one that parses.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!ConfigValueText.Supports(typeof(T)))
            throw new ArgumentException($"Settings of type {typeof(T).Name} are not supported.");
        var definition = new ConfigDefinition(section, key);
        if (entries.TryGetValue(definition, out ConfigEntryBase existing))
        {
            return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                $"{definition} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}.");
        }
        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
        if (orphans.TryGetValue(definition, out string stored))
        {
            entry.TryLoad(stored, out _);
            orphans.Remove(definition);
        }
        entries.Add(definition, entry);
        if (SaveOnConfigSet) Save();
        return entry;
    }

    /// <summary>The entry bound under this section and key, or null.</summary>
    public ConfigEntryBase this[string section, string key] =>
        entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase entry) ? entry : null;

    /// <summary>Drops the bound entry and any kept file value of this definition.</summary>
    public bool Remove(ConfigDefinition key)
    {
        bool removed = entries.Remove(key) | orphans.Remove(key);
        if (removed && SaveOnConfigSet) Save();
        return removed;
    }

    /// <summary>Reads the file again: kept values are replaced and bound entries take stored values.</summary>
    public void Reload()
    {
        orphans.Clear();
        var changedEntries = new List<ConfigEntryBase>();
        foreach (KeyValuePair<ConfigDefinition, string> stored in ReadFile())
        {
            if (entries.TryGetValue(stored.Key, out ConfigEntryBase entry))
            {
                if (entry.TryLoad(stored.Value, out bool changed) && changed) changedEntries.Add(entry);
            }
            else
            {
                orphans[stored.Key] = stored.Value;
            }
        }
        foreach (ConfigEntryBase entry in changedEntries) entry.OnSettingChanged(false);
    }

    /// <summary>Writes the header, then every section and its bound and kept settings, sorted.</summary>
    public void Save()
    {
        var text = new StringBuilder();
        if (owner != null)
        {
            text.Append("## Settings file was created by plugin ").Append(owner.Name)
                .Append(" v").Append(owner.Version).Append('\n');
            text.Append("## Plugin GUID: ").Append(owner.GUID).Append('\n');
            text.Append('\n');
        }
        IEnumerable<string> sections = entries.Keys.Select(d => d.Section)
            .Concat(orphans.Keys.Select(d => d.Section))
            .Distinct().OrderBy(s => s, StringComparer.Ordinal);
        foreach (string section in sections)
        {
            if (section.Length > 0) text.Append('[').Append(section).Append("]\n");
            IEnumerable<string> keys = entries.Keys.Where(d => d.Section == section).Select(d => d.Key)
                .Concat(orphans.Keys.Where(d => d.Section == section).Select(d => d.Key))
                .OrderBy(k => k, StringComparer.Ordinal);
            foreach (string key in keys)
            {
                text.Append('\n');
                var definition = new ConfigDefinition(section, key);
                if (entries.TryGetValue(definition, out ConfigEntryBase entry))
                    WriteEntry(text, entry);
                else
                    text.Append(key).Append(" = ").Append(orphans[definition]).Append('\n');
            }
            text.Append('\n');
        }
        string folder = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
    }

    private static void WriteEntry(StringBuilder text, ConfigEntryBase entry)
    {
        string description = entry.Description.Description;
        if (description.Length > 0)
        {
            foreach (string line in description.Replace("\r\n", "\n").Split('\n'))
                text.Append("## ").Append(line).Append('\n');
        }
        text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
        text.Append("# Default value: ").Append(ConfigValueText.Write(entry.DefaultValue)).Append('\n');
        if (entry.Description.AcceptableValues != null)
            text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
        text.Append(entry.Definition.Key).Append(" = ").Append(ConfigValueText.Write(entry.BoxedValue)).Append('\n');
    }

    /// <summary>
    /// The file's settings in order: '#' lines are comments, "[Name]" starts a section and
    /// "key = value" is a setting (both sides trimmed). A missing file reads as empty.
    /// </summary>
    private List<KeyValuePair<ConfigDefinition, string>> ReadFile()
    {
        var settings = new List<KeyValuePair<ConfigDefinition, string>>();
        if (!File.Exists(ConfigFilePath)) return settings;
        string section = string.Empty;
        foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                continue;
            }
            int equals = line.IndexOf('=');
            if (equals < 0) continue;
            string key = line[..equals].Trim();
            if (key.Length == 0) continue;
            settings.Add(new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(section, key), line[(equals + 1)..].Trim()));
        }
        return settings;
    }
}

/// <summary>Converts setting values to and from file text, in the invariant culture.</summary>
internal static class ConfigValueText
{
    public static bool Supports(Type type) =>
        type == typeof(string) || type == typeof(bool) || type.IsEnum
        || type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr)
        || type == typeof(decimal);

    /// <summary>Floats round-trip, enums by name, bools as lowercase true or false.</summary>
    public static string Write(object value) => value switch
    {
        null => string.Empty,
        string text => text,
        bool flag => flag ? "true" : "false",
        float single => single.ToString("R", CultureInfo.InvariantCulture),
        double number => number.ToString("R", CultureInfo.InvariantCulture),
        Enum name => name.ToString(),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    public static bool TryRead(string text, Type type, out object value)
    {
        value = null;
        text ??= string.Empty;
        if (type == typeof(string))
        {
            value = text;
            return true;
        }
        if (type == typeof(bool))
        {
            if (!bool.TryParse(text, out bool flag)) return false;
            value = flag;
            return true;
        }
        if (type.IsEnum)
        {
            // Names only: a number would parse to any value, named or not.
            if (text.Length == 0 || char.IsDigit(text[0]) || text[0] == '-' || text[0] == '+') return false;
            return Enum.TryParse(type, text, true, out value);
        }
        if (type == typeof(float))
        {
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float single)) return false;
            value = single;
            return true;
        }
        if (type == typeof(double))
        {
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return false;
            value = number;
            return true;
        }
        try
        {
            value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or InvalidCastException)
        {
            return false;
        }
    }
}
