// Stand-in for BepInEx.Configuration: a config file in BepInEx's text form ("[Section]",
// "Key = Value", "#" comments) that Bind reads from, a Value set saves, and Reload re-reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal object DefaultBoxed;
        internal abstract string Serialized { get; }
        internal abstract void SetSerialized(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            DefaultBoxed = defaultValue;
            _value = defaultValue;
        }

        public T DefaultValue => (T)DefaultBoxed;

        /// <summary>
        /// Setting a value saves the whole file every time in this stub, even when the value is
        /// unchanged, and raises no SettingChanged event. BepInEx ignores a value equal to the
        /// current one and raises SettingChanged when the value changes.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal override string Serialized => Convert.ToString(_value, CultureInfo.InvariantCulture);

        internal override void SetSerialized(string text)
        {
            // In this stub, a value that cannot be parsed resets the entry to its default. BepInEx
            // logs a warning instead and keeps the current value.
            try { _value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { _value = DefaultValue; }
        }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _orphans = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            lock (_entries)
            {
                var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (existing != null) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                if (_orphans.TryGetValue(section + "\n" + key, out var text))
                {
                    entry.SetSerialized(text);
                    _orphans.Remove(section + "\n" + key);
                }
                _entries.Add(entry);
            }
            Save();
            return (ConfigEntry<T>)_entries.First(e => e.Section == section && e.Key == key);
        }

        public void Reload()
        {
            lock (_entries)
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int equals = line.IndexOf('=');
                    if (equals < 1) continue;
                    string key = line.Substring(0, equals).Trim(), value = line.Substring(equals + 1).Trim();
                    var entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                    if (entry != null) entry.SetSerialized(value);
                    else _orphans[section + "\n" + key] = value;
                }
            }
        }

        public void Save()
        {
            lock (_entries)
            {
                var text = new StringBuilder();
                if (_owner != null) text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append("\n## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
                var sections = _entries.Select(e => e.Section).Concat(_orphans.Keys.Select(k => k.Split('\n')[0])).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (var section in sections)
                {
                    text.Append('[').Append(section).Append("]\n\n");
                    foreach (var entry in _entries.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                    {
                        if (!string.IsNullOrWhiteSpace(entry.Description)) text.Append("## ").Append(entry.Description).Append('\n');
                        text.Append("# Setting type: ").Append(entry.DefaultBoxed?.GetType().Name).Append('\n');
                        text.Append("# Default value: ").Append(Convert.ToString(entry.DefaultBoxed, CultureInfo.InvariantCulture)).Append('\n');
                        text.Append(entry.Key).Append(" = ").Append(entry.Serialized).Append("\n\n");
                    }
                    foreach (var orphan in _orphans.Where(o => o.Key.Split('\n')[0] == section))
                        text.Append(orphan.Key.Split('\n')[1]).Append(" = ").Append(orphan.Value).Append("\n\n");
                }
                var directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }
    }
}
