// Stand-in for BepInEx's configuration: a ConfigFile that reads and writes the .cfg for real
// ([Section], ## description, Key = value) and the entries bound to it.
using System.Globalization;

namespace BepInEx.Configuration;

public record ConfigDefinition(string Section, string Key);

public record ConfigDescription(string Description, AcceptableValueBase? AcceptableValues = null, params object[] Tags);

public abstract class AcceptableValueBase
{
}

public abstract class ConfigEntryBase(ConfigDefinition definition, Type settingType, ConfigDescription description)
{
    public ConfigDefinition Definition { get; } = definition;

    public ConfigDescription Description { get; } = description;

    public abstract object BoxedValue { get; set; }

    /// <summary>
    /// Booleans come out as True and False here; BepInEx writes them in lower case.
    /// </summary>
    public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture)!;

    /// <summary>
    /// Text that cannot be converted throws here; BepInEx's SetSerializedValue logs a warning and
    /// keeps the old value.
    /// </summary>
    public void SetSerializedValue(string value) => BoxedValue = Convert.ChangeType(value, settingType, CultureInfo.InvariantCulture);
}

public sealed class ConfigEntry<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description) : ConfigEntryBase(definition, typeof(T), description)
{
    private T _value = defaultValue;

    public event EventHandler? SettingChanged;

    public T Value
    {
        get => _value;
        // No clamping to AcceptableValues and no saving of the file here; BepInEx clamps the value
        // and by default saves the .cfg after a change.
        set
        {
            if (Equals(_value, value)) return;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public override object BoxedValue
    {
        get => Value!;
        set => Value = (T)value;
    }
}

public class ConfigFile
{
    private readonly string _path;
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
    private readonly Dictionary<ConfigDefinition, string> _fileValues = new();

    public ConfigFile(string configPath)
    {
        _path = configPath;
        if (File.Exists(configPath)) Reload();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
    {
        ConfigDefinition definition = new(section, key);
        if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
        ConfigEntry<T> entry = new(definition, defaultValue, configDescription ?? new(""));
        _entries[definition] = entry;
        if (_fileValues.TryGetValue(definition, out var text)) entry.SetSerializedValue(text);
        Save();
        return entry;
    }

    public void Reload()
    {
        string section = "";
        foreach (string line in File.ReadAllLines(_path).Select(l => l.Trim()))
        {
            int split = line.IndexOf('=');
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
            else if (split > 0 && !line.StartsWith('#'))
            {
                ConfigDefinition definition = new(section, line[..split].Trim());
                _fileValues[definition] = line[(split + 1)..].Trim();
                if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(_fileValues[definition]);
            }
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        using StreamWriter writer = new(_path);
        foreach (var section in _entries.Values.GroupBy(e => e.Definition.Section))
        {
            writer.WriteLine($"[{section.Key}]");
            foreach (var entry in section) writer.WriteLine($"\n## {entry.Description.Description}\n{entry.Definition.Key} = {entry.GetSerializedValue()}");
            writer.WriteLine();
        }
    }
}
