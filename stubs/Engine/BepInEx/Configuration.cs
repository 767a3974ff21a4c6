// Stand-in for BepInEx's config files (BepInEx.Configuration): a real .cfg reader and writer. Values found in
// the file wait as text until bound, are then parsed invariantly and clamped; unbound values are kept on save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    // Every section+key in the order first read or bound; Entry is null while the value is still orphaned text.
    private sealed class Slot { public string Section, Key, Text; public ConfigEntryBase Entry; }

    private readonly List<Slot> _slots = new();
    private readonly BepInPlugin _owner;

    public string ConfigFilePath { get; }

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public void Reload()
    {
        string section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            var key = line.Substring(0, eq).Trim();
            var text = line.Substring(eq + 1).Trim();
            var slot = Find(section, key);
            if (slot == null) _slots.Add(new Slot { Section = section, Key = key, Text = text });
            else if (slot.Entry != null) slot.Entry.SetSerializedValue(text);
            else slot.Text = text;
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        => Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var slot = Find(section, key);
        if (slot?.Entry != null) return (ConfigEntry<T>)slot.Entry;
        var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
        if (slot == null) _slots.Add(new Slot { Section = section, Key = key, Entry = entry });
        else
        {
            slot.Entry = entry;
            entry.SetSerializedValue(slot.Text);
            slot.Text = null;
        }
        Save();
        return entry;
    }

    public void Save()
    {
        var sb = new StringBuilder();
        sb.Append(_owner != null
            ? "## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version + "\n## Plugin GUID: " + _owner.GUID + "\n\n"
            : "## Settings file was created by BepInEx\n\n");
        foreach (var section in _slots.Select(s => s.Section).Distinct())
        {
            sb.Append('[').Append(section).Append("]\n\n");
            foreach (var s in _slots.Where(s => s.Section == section))
            {
                if (s.Entry != null) s.Entry.WriteDescription(sb);
                sb.Append(s.Key).Append(" = ").Append(s.Entry != null ? s.Entry.GetSerializedValue() : s.Text).Append("\n\n");
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, sb.ToString());
    }

    // Every change is saved, as with BepInEx's default SaveOnConfigSet.
    internal void OnSettingChanged() => Save();

    private Slot Find(string section, string key) => _slots.Find(s => s.Section == section && s.Key == key);
}

public class ConfigDescription
{
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }

    /// <summary>
    /// The tags are dropped; BepInEx keeps them in the description's Tags list.
    /// </summary>
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? "";
        AcceptableValues = acceptableValues;
    }
}

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; }

    protected internal ConfigEntryBase(ConfigFile configFile, Type settingType, object defaultValue, ConfigDescription configDescription)
    {
        ConfigFile = configFile;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = configDescription ?? new ConfigDescription("");
    }

    public string GetSerializedValue() => ToText(BoxedValue);

    // Text that does not parse leaves the value as it was, as BepInEx does.
    public void SetSerializedValue(string value)
    {
        // Only format, overflow and argument errors are caught, and silently; BepInEx catches any
        // exception and logs a warning, so a type that makes Convert.ChangeType throw
        // InvalidCastException escapes here.
        try { SetClamped(SettingType.IsEnum ? Enum.Parse(SettingType, value, true) : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture)); }
        catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException) { }
    }

    internal abstract void SetClamped(object value);

    internal void WriteDescription(StringBuilder sb)
    {
        if (Description.Description.Length > 0) sb.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
        sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
        sb.Append("# Default value: ").Append(ToText(DefaultValue)).Append('\n');
        if (Description.AcceptableValues != null) sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
    }

    internal static string ToText(object v) => v switch
    {
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v?.ToString() ?? "",
    };
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, T defaultValue, ConfigDescription configDescription)
        : base(configFile, typeof(T), defaultValue, configDescription)
    {
        _value = Clamp(defaultValue);
    }

    public T Value
    {
        get => _value;
        set
        {
            value = Clamp(value);
            if (Equals(_value, value)) return;
            _value = value;
            ConfigFile.OnSettingChanged();
        }
    }

    public override object BoxedValue => Value;

    /// <summary>
    /// Assigns the field directly, so values read by Reload or Bind never reach OnSettingChanged;
    /// BepInEx sets parsed text through BoxedValue and Value, with their usual change handling.
    /// </summary>
    internal override void SetClamped(object value) => _value = Clamp((T)value);

    private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public T MinValue { get; }
    public T MaxValue { get; }

    /// <summary>
    /// Any pair is accepted; BepInEx throws ArgumentException unless the minimum is below the
    /// maximum.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue)
    {
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        return value;
    }

    public override string ToDescriptionString()
        => "# Acceptable value range: From " + ConfigEntryBase.ToText(MinValue) + " to " + ConfigEntryBase.ToText(MaxValue);
}
