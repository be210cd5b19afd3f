// Stand-in of BepInEx's configuration files: only what the plug-ins call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>A plug-in's .cfg file: [Section] headers, "## " description lines and "Key = value" lines.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new();
        /// <summary>Values read from the file, used when their entry is bound.</summary>
        private readonly Dictionary<(string, string), string> _fileValues = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
                return;

            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is var split && split > 0)
                    _fileValues[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        /// <summary>Binds a new entry, taking the value in the file if there is one, and saves.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = defaultValue;
            // A value that cannot be converted throws here, whereas BepInEx catches the failure,
            // logs a warning and keeps the default.
            if (_fileValues.TryGetValue((section, key), out var text))
                value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), new ConfigDescription(description), value);
            // Binding the same section and key again adds a second entry, whereas BepInEx returns
            // the entry already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Definition.Section))
            {
                text.AppendLine($"[{section.Key}]");
                foreach (var entry in section)
                {
                    text.AppendLine();
                    foreach (var line in entry.Description.Description.Split('\n'))
                        text.AppendLine("## " + line);
                    text.AppendLine($"{entry.Definition.Key} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}");
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, text.ToString());
        }

        /// <summary>The entries in bind order.</summary>
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            _entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public object AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        /// <summary>Get-only: its backing field is the only way to change it.</summary>
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, ConfigDescription description, T value)
            : base(file, definition, description) => _value = value;

        public event EventHandler SettingChanged;

        /// <summary>A change saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // The setter ignores AcceptableValues, which BepInEx uses to clamp a value before
                // storing it.
                if (Equals(_value, value))
                    return;
                _value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue => _value;
    }
}
