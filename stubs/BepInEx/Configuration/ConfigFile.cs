// Stand-in for BepInEx's ConfigFile: the settings of one plugin, read from and saved to a plain .cfg file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly object ioLock = new object();
        private readonly BepInPlugin owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        // Values in the file that no setting is bound to (yet); written back by Save.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (ioLock) return entries[key]; }
        }

        public ICollection<ConfigDefinition> Keys
        {
            get { lock (ioLock) return entries.Keys.ToArray(); }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (ioLock) return entries.ContainsKey(key);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (ioLock) return entries.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // A value the file already holds for this setting replaces the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Bind accepts any T in this stub, unlike BepInEx, which throws an ArgumentException
            // when its type converter cannot handle T.
            var definition = new ConfigDefinition(section, key);
            lock (ioLock)
            {
                if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                if (OrphanedEntries.TryGetValue(definition, out var text))
                {
                    entry.SetSerializedValue(text);
                    OrphanedEntries.Remove(definition);
                }
                entries[definition] = entry;
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Save()
        {
            lock (ioLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                using var writer = new StreamWriter(ConfigFilePath, false, new System.Text.UTF8Encoding(true));
                if (owner != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                    writer.WriteLine($"## Plugin GUID: {owner.GUID}");
                    writer.WriteLine();
                }
                var lines = entries.Select(pair => (Definition: pair.Key, Entry: pair.Value, Text: pair.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(pair => (Definition: pair.Key, Entry: (ConfigEntryBase)null, Text: pair.Value)));
                foreach (var section in lines.GroupBy(line => line.Definition.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var line in section)
                    {
                        writer.WriteLine();
                        line.Entry?.WriteDescription(writer);
                        writer.WriteLine(line.Definition.Key + " = " + line.Text);
                    }
                    writer.WriteLine();
                }
            }
        }

        private void Read()
        {
            lock (ioLock)
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    var text = line.Substring(split + 1).Trim();
                    if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(text);
                    else OrphanedEntries[definition] = text;
                }
            }
        }

        // Saves and raises SettingChanged for a bound entry; false while the entry is still being bound.
        internal bool OnSettingChanged(ConfigEntryBase entry)
        {
            lock (ioLock)
            {
                if (!entries.TryGetValue(entry.Definition, out var bound) || bound != entry) return false;
                if (SaveOnConfigSet) Save();
            }
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            return true;
        }
    }
}
