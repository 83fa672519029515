// Stand-in for BepInEx's configuration API (BepInEx.Configuration): setting definitions,
// descriptions, acceptable value ranges and the bound entries that hold the values.
using System;

namespace BepInEx.Configuration;

/// <summary>A setting's section and key; two definitions are equal when both match exactly.</summary>
public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public ConfigDefinition(string section, string key)
    {
        Section = section ?? throw new ArgumentNullException(nameof(section));
        Key = key ?? throw new ArgumentNullException(nameof(key));
    }

    public string Section { get; }
    public string Key { get; }

    public bool Equals(ConfigDefinition other) =>
        other is not null
        && string.Equals(Section, other.Section, StringComparison.Ordinal)
        && string.Equals(Key, other.Key, StringComparison.Ordinal);

    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public static bool operator ==(ConfigDefinition left, ConfigDefinition right) =>
        left is null ? right is null : left.Equals(right);
    public static bool operator !=(ConfigDefinition left, ConfigDefinition right) => !(left == right);
    public override string ToString() => Section + "." + Key;
}

/// <summary>The text written above a setting, an optional range of accepted values, and tags.</summary>
public sealed class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? string.Empty;
        AcceptableValues = acceptableValues;
        Tags = tags ?? Array.Empty<object>();
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
}

/// <summary>Limits the values a setting takes.</summary>
public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType)
    {
        ValueType = valueType;
    }

    public Type ValueType { get; }
    /// <summary>Returns the nearest accepted value.</summary>
    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    /// <summary>The comment line written into the config file.</summary>
    public abstract string ToDescriptionString();
}

/// <summary>Accepts values from MinValue to MaxValue inclusive.</summary>
public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (minValue == null) throw new ArgumentNullException(nameof(minValue));
        if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
        if (minValue.CompareTo(maxValue) > 0)
            throw new ArgumentException("The minimum is greater than the maximum.", nameof(minValue));
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (value is not T typed) return MinValue;
        if (MinValue.CompareTo(typed) > 0) return MinValue;
        if (MaxValue.CompareTo(typed) < 0) return MaxValue;
        return typed;
    }

    public override bool IsValid(object value) =>
        value is T typed && MinValue.CompareTo(typed) <= 0 && MaxValue.CompareTo(typed) >= 0;

    public override string ToDescriptionString() =>
        $"# Acceptable value range: From {ConfigValueText.Write(MinValue)} to {ConfigValueText.Write(MaxValue)}";
}

/// <summary>A setting bound in a ConfigFile, seen without its value type.</summary>
public abstract class ConfigEntryBase
{
    private protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
        object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription(string.Empty);
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    /// <summary>Raised after the value changed.</summary>
    public event EventHandler SettingChanged;

    /// <summary>Sets the value parsed from file text without raising events or saving; false when it does not parse.</summary>
    internal abstract bool TryLoad(string text, out bool changed);

    internal object ClampValue(object value) =>
        Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

    /// <summary>Raises SettingChanged, then saves the file if asked and SaveOnConfigSet is on.</summary>
    internal void OnSettingChanged(bool save)
    {
        SettingChanged?.Invoke(this, EventArgs.Empty);
        if (save && ConfigFile.SaveOnConfigSet) ConfigFile.Save();
    }
}

/// <summary>A bound setting with its typed value.</summary>
public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
        ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        value = (T)ClampValue(defaultValue);
    }

    /// <summary>
    /// Setting clamps through the description's acceptable values; a change raises SettingChanged
    /// and saves the file when the file's SaveOnConfigSet is on.
    /// </summary>
    public T Value
    {
        get => value;
        set
        {
            T clamped = (T)ClampValue(value);
            if (Equals(this.value, clamped)) return;
            this.value = clamped;
            OnSettingChanged(true);
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    internal override bool TryLoad(string text, out bool changed)
    {
        changed = false;
        if (!ConfigValueText.TryRead(text, typeof(T), out object parsed)) return false;
        T clamped = (T)ClampValue(parsed);
        changed = !Equals(value, clamped);
        value = clamped;
        return true;
    }
}
