// Stand-in for BepInEx's configuration files and entries (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file: "[Section]" headers, "## description" and "# ..." comments, "Key = Value" lines.
    /// Values read from the file win over defaults; keys not bound (yet) are kept and written back.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string Section, string Key), string> _orphans = new Dictionary<(string, string), string>();
        private readonly BepInPlugin _owner;

        internal ConfigFile(string configPath, BepInPlugin owner)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = owner;
            if (File.Exists(ConfigFilePath))
            {
                Load();
            }
        }

        private string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Only bool, int, float, string and enums are accepted in this stub, so any other type
            // throws here. BepInEx's converter also handles long, double and the other numeric
            // types, as well as Unity types such as Color and Vector3.
            if (!TomlConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            }
            lock (_entries)
            {
                if (_entries.TryGetValue((section, key), out ConfigEntryBase existing))
                {
                    return existing as ConfigEntry<T>
                        ?? throw new ArgumentException($"[{section}] {key} is already bound as {existing.SettingType.Name}.");
                }
                ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(string.Empty));
                _entries.Add((section, key), entry);
                if (_orphans.TryGetValue((section, key), out string serialized))
                {
                    _orphans.Remove((section, key));
                    entry.SetSerializedValue(serialized);
                }
                Save();
                return entry;
            }
        }

        public void Save()
        {
            lock (_entries)
            {
                StringBuilder text = new StringBuilder();
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                text.AppendLine($"## Plugin GUID: {_owner.GUID}");
                text.AppendLine();
                IEnumerable<string> sections = _entries.Keys.Select(k => k.Section).Concat(_orphans.Keys.Select(k => k.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    text.AppendLine($"[{section}]");
                    text.AppendLine();
                    foreach (ConfigEntryBase entry in _entries.Values.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                    {
                        entry.WriteDescription(text);
                        text.AppendLine($"{entry.Key} = {entry.GetSerializedValue()}");
                        text.AppendLine();
                    }
                    foreach (KeyValuePair<(string Section, string Key), string> orphan in _orphans.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                    {
                        text.AppendLine($"{orphan.Key.Key} = {orphan.Value}");
                        text.AppendLine();
                    }
                }
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        private void Load()
        {
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                _orphans[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        internal ConfigFile ConfigFile { get; }

        internal string Section { get; }

        internal string Key { get; }

        internal ConfigDescription Description { get; }

        internal abstract Type SettingType { get; }

        internal abstract string GetSerializedValue();

        internal abstract void SetSerializedValue(string value);

        internal abstract void WriteDescription(StringBuilder text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, description)
        {
            if (description.AcceptableValues != null && !typeof(T).IsAssignableFrom(description.AcceptableValues.ValueType))
            {
                throw new ArgumentException($"[{section}] {key}: acceptable values of type {description.AcceptableValues.ValueType.Name} do not fit {typeof(T).Name}.");
            }
            DefaultValue = defaultValue;
            _value = Clamp(defaultValue);
        }

        private T DefaultValue { get; }

        /// <summary>Setting clamps to the acceptable values and saves the file when it changes.</summary>
        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, _value))
                {
                    return;
                }
                _value = clamped;
                // In this stub a change only saves the file. BepInEx also raises a SettingChanged
                // event on the entry and on the config file, and this stub has no such event.
                ConfigFile.Save();
            }
        }

        internal override Type SettingType => typeof(T);

        private T Clamp(T value)
        {
            return Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        internal override string GetSerializedValue() => TomlConverter.ToText(_value, typeof(T));

        /// <summary>A value that does not parse keeps the current one, with a warning.</summary>
        internal override void SetSerializedValue(string value)
        {
            try
            {
                _value = Clamp((T)TomlConverter.FromText(value, typeof(T)));
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is InvalidCastException)
            {
                new ManualLogSource("BepInEx").LogWarning($"Config value of [{Section}] {Key} is invalid ('{value}'), using {GetSerializedValue()}.");
            }
        }

        internal override void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Replace("\r", string.Empty).Split('\n'))
                {
                    text.AppendLine("## " + line);
                }
            }
            text.AppendLine("# Setting type: " + typeof(T).Name);
            text.AppendLine("# Default value: " + TomlConverter.ToText(DefaultValue, typeof(T)));
            // Enum settings get no "# Acceptable values:" line listing their names in this stub.
            // BepInEx writes that line for every enum-typed setting.
            if (Description.AcceptableValues != null)
            {
                text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
            : base(typeof(T))
        {
            if (maxValue == null || minValue == null || minValue.CompareTo(maxValue) > 0)
            {
                throw new ArgumentException("minValue must be lower than maxValue.");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }

        public override string ToDescriptionString()
        {
            return $"# Acceptable value range: From {TomlConverter.ToText(MinValue, typeof(T))} to {TomlConverter.ToText(MaxValue, typeof(T))}";
        }
    }

    /// <summary>Text form of the supported setting types: bool, int, float, string and enums by name.</summary>
    internal static class TomlConverter
    {
        internal static bool CanConvert(Type type)
        {
            return type.IsEnum || type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string);
        }

        internal static string ToText(object value, Type type)
        {
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (type == typeof(float))
            {
                return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        internal static object FromText(string text, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type == typeof(int))
            {
                return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (type == typeof(float))
            {
                return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            return text;
        }
    }
}
