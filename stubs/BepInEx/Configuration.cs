// Small working replacement for BepInEx.Configuration: a config file on disk ([Section], ## description,
// key = value) with bound entries, kept values of keys that are read but not yet bound, value ranges and change events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are taken as given here, while BepInEx's constructor throws an
        /// ArgumentException for characters such as =, [, ] or a newline.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition? other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object? obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => $"{Section}.{Key}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check on the bounds here, while BepInEx's constructor throws an ArgumentException
        /// when minValue is not below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        private object _value;

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription? description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription("");
            DefaultValue = defaultValue;
            _value = Clamp(defaultValue);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }

        public event EventHandler? SettingChanged;

        public object BoxedValue
        {
            get => _value;
            set
            {
                object clamped = Clamp(value);
                if (Equals(_value, clamped)) return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        private object Clamp(object value) => Description.AcceptableValues?.Clamp(value) ?? value;

        internal string GetSerializedValue() =>
            BoxedValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture)!;

        internal static object Parse(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription? description)
            : base(file, definition, typeof(T), defaultValue!, description) { }

        public T Value
        {
            get => (T)BoxedValue;
            set => BoxedValue = value!;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            // This stub saves even when the file was just read, while BepInEx saves at start only
            // when no file exists yet.
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase? bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.Remove(definition, out string? stored)) SetFromText(entry, stored);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) => _entries.Remove(key) | _orphans.Remove(key);

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                int split = line.IndexOf('=');
                if (line.StartsWith("#") || split < 0) continue;
                var definition = new ConfigDefinition(section, line[..split].Trim());
                string value = line[(split + 1)..].Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase? entry)) SetFromText(entry, value);
                else _orphans[definition] = value;
            }
        }

        private static void SetFromText(ConfigEntryBase entry, string text)
        {
            try { entry.BoxedValue = ConfigEntryBase.Parse(text, entry.SettingType); }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
            {
                Console.WriteLine($"[Warning:     Config] {entry.Definition} = {text} is not a {entry.SettingType.Name}; the value is kept.");
            }
        }

        /// <summary>
        /// Only the ## description lines go above each key, while BepInEx also writes a file header
        /// and # lines for the setting type, default value and acceptable range.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            var values = _entries.Values.Select(e => (e.Definition, Description: e.Description.Description, Value: e.GetSerializedValue()))
                .Concat(_orphans.Select(o => (o.Key, Description: "", o.Value)));
            foreach (var section in values.GroupBy(v => v.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var (definition, description, value) in section.OrderBy(v => v.Item1.Key, StringComparer.Ordinal))
                {
                    foreach (string line in description.Split('\n').Where(l => l.Length > 0)) text.Append("## ").AppendLine(line);
                    text.Append(definition.Key).Append(" = ").AppendLine(value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
