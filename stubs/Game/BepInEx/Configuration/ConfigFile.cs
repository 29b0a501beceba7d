// Stand-in for BepInEx.Configuration.ConfigFile: a plug-in's settings, read from and written to its .cfg file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly BepInPlugin _owner;
        private readonly object _ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private bool _reloading;

        /// <summary>Values the file holds under a section and key no setting was bound to (yet); Save writes them back.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        /// <summary>When on, every change of a setting's value writes the whole file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public int Count { get { lock (_ioLock) return _entries.Count; } }

        public ICollection<ConfigDefinition> Keys { get { lock (_ioLock) return _entries.Keys.ToList(); } }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_ioLock) return _entries[key]; } }

        public bool ContainsKey(ConfigDefinition key) { lock (_ioLock) return _entries.ContainsKey(key); }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out var found) && found is ConfigEntry<T> typed)
                {
                    entry = typed;
                    return true;
                }
                entry = null;
                return false;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) =>
            TryGetEntry(new ConfigDefinition(section, key), out entry);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out var existing))
                    return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                // A value the file already holds under this name wins over the default.
                if (OrphanedEntries.TryGetValue(configDefinition, out var saved))
                {
                    entry.SetSerializedValue(saved);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        /// <summary>Reads the file again: its values go to the bound settings, the rest is kept as orphaned.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                var section = string.Empty;
                // The values read are set without writing the file back line by line.
                _reloading = true;
                try
                {
                    foreach (var raw in File.ReadAllLines(ConfigFilePath))
                    {
                        var line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        var split = line.IndexOf('=');
                        if (split < 0) continue;
                        var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                        var value = line.Substring(split + 1).Trim();
                        if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                        else OrphanedEntries[definition] = value;
                    }
                }
                finally
                {
                    _reloading = false;
                }
            }
        }

        /// <summary>Writes every setting, and every orphaned value, by section to the file.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                var directory = Path.GetDirectoryName(ConfigFilePath);
                if (directory != null) Directory.CreateDirectory(directory);
                using var writer = new StreamWriter(ConfigFilePath, false, new System.Text.UTF8Encoding(false));
                if (_owner != null)
                {
                    writer.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    writer.WriteLine("## Plugin GUID: " + _owner.GUID);
                    writer.WriteLine();
                }
                var all = _entries.Select(e => new { e.Key, Entry = e.Value, Value = (string)null })
                    .Concat(OrphanedEntries.Select(o => new { o.Key, Entry = (ConfigEntryBase)null, o.Value }));
                foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var setting in section.OrderBy(x => x.Key.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine();
                        setting.Entry?.WriteDescription(writer);
                        writer.WriteLine(setting.Key.Key + " = " + (setting.Entry != null ? setting.Entry.GetSerializedValue() : setting.Value));
                    }
                    writer.WriteLine();
                }
            }
        }

        /// <summary>A setting's value changed: the file is written when it saves on set.</summary>
        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && !_reloading) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (_ioLock) return _entries.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
