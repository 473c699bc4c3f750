// Stand-in for BepInEx.Configuration: a ConfigFile that really reads and writes BepInEx's .cfg
// format, entries whose values an AcceptableValueRange clamps, and their definitions.
using System.Globalization;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration;

public sealed partial record ConfigDefinition(string Section, string Key);

public partial class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public abstract partial class AcceptableValueBase
{
    public abstract object Clamp(object value);

    public abstract string ToDescriptionString();
}

public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue)
    {
        if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must be lower than maxValue");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value) =>
        MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

    public override string ToDescriptionString() =>
        "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
}

public abstract partial class ConfigEntryBase
{
    private object _value;

    protected ConfigEntryBase(ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        Definition = definition;
        SettingType = settingType;
        Description = description ?? new ConfigDescription("");
        DefaultValue = defaultValue;
        BoxedValue = defaultValue;
    }

    public ConfigDefinition Definition { get; }
    public Type SettingType { get; }
    public ConfigDescription Description { get; }
    public object DefaultValue { get; }

    public object BoxedValue
    {
        get => _value;
        // Setting a value here only clamps and stores it. BepInEx also raises the file's
        // SettingChanged event and, when SaveOnConfigSet is on (its default), saves the file.
        set => _value = Description.AcceptableValues?.Clamp(value) ?? value;
    }
}

public sealed partial class ConfigEntry<T> : ConfigEntryBase
{
    internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(definition, typeof(T), defaultValue, description) { }

    public T Value { get => (T)BoxedValue; set => BoxedValue = value; }
}

public partial class ConfigFile
{
    private readonly List<ConfigEntryBase> _entries = new();
    // Values the file holds for keys nothing has bound yet; written back unchanged, as BepInEx does.
    private readonly Dictionary<ConfigDefinition, string> _orphans = new();
    private readonly BepInPlugin _owner;
    private static readonly ManualLogSource Log = new("BepInEx");

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
    {
        ConfigFilePath = configPath;
        _owner = ownerMetadata;
        if (File.Exists(configPath)) Reload();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    private void Reload()
    {
        var section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
            else if (line.Split('=', 2) is [var key, var value]) _orphans[new(section, key.Trim())] = value.Trim();
        }
    }

    /// <summary>Returns the entry bound to section/key, binding it first with the file's value or the default.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var definition = new ConfigDefinition(section, key);
        if (_entries.Find(entry => entry.Definition == definition) is { } known) return (ConfigEntry<T>)known;
        var created = new ConfigEntry<T>(definition, defaultValue, configDescription);
        // A value that can't be read keeps the default, with a warning, as BepInEx does.
        if (_orphans.Remove(definition, out var text))
            try { created.BoxedValue = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception error)
            {
                Log.Log(LogLevel.Warning, "type=config_unreadable\tsection=" + section + "\tkey=" + key + "\tvalue=" + text + "\treason=" + error.Message);
            }
        _entries.Add(created);
        Save();
        return created;
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public void Save()
    {
        var text = new StringBuilder();
        if (_owner != null)
            text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                .Append("\n## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
        var sections = _entries.Select(entry => entry.Definition.Section).Concat(_orphans.Keys.Select(key => key.Section)).Distinct();
        foreach (var section in sections)
        {
            text.Append('[').Append(section).Append("]\n");
            foreach (var entry in _entries.Where(entry => entry.Definition.Section == section))
            {
                text.Append("\n## ").Append(entry.Description.Description.Replace("\n", "\n## "))
                    .Append("\n# Setting type: ").Append(entry.SettingType.Name)
                    .Append("\n# Default value: ").Append(Write(entry.DefaultValue)).Append('\n');
                if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                text.Append(entry.Definition.Key).Append(" = ").Append(Write(entry.BoxedValue)).Append('\n');
            }
            foreach (var (definition, value) in _orphans.Where(orphan => orphan.Key.Section == section))
                text.Append('\n').Append(definition.Key).Append(" = ").Append(value).Append('\n');
            text.Append('\n');
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    // BepInEx writes booleans lower-case and numbers in the invariant culture.
    internal static string Write(object value) => value switch
    {
        bool flag => flag ? "true" : "false",
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? "",
    };
}
