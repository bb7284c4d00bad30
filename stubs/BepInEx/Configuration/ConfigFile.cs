// Stand-in for BepInEx 5's ConfigFile, written for this project: binds settings and reads and writes them as a .cfg file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Unlike BepInEx 5, this class does not implement IDictionary&lt;ConfigDefinition,
    /// ConfigEntryBase&gt;. It offers only Keys and a read-only indexer.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _ownerMetadata;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath))
                Read();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => _entries.Keys.ToList();
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException($"The setting {configDefinition} is already bound with type {existing.SettingType}.");
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            if (OrphanedEntries.TryGetValue(configDefinition, out string raw))
            {
                entry.SetSerializedValue(raw);
                OrphanedEntries.Remove(configDefinition);
            }
            _entries[configDefinition] = entry;
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            _entries.TryGetValue(configDefinition, out ConfigEntryBase found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) =>
            TryGetEntry(new ConfigDefinition(section, key), out entry);

        public bool Remove(ConfigDefinition key) => _entries.Remove(key);

        /// <summary>
        /// BepInEx 5 raises a ConfigReloaded event after reloading. This stub has no such event.
        /// </summary>
        public void Reload()
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try { Read(); }
            finally { SaveOnConfigSet = save; }
        }

        public void Save()
        {
            var lines = new StringBuilder();
            if (_ownerMetadata != null)
            {
                lines.AppendLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                lines.AppendLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                lines.AppendLine();
            }
            var all = _entries.Select(e => (e.Key, Entry: e.Value, Raw: (string)null))
                .Concat(OrphanedEntries.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Raw: o.Value)));
            foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var (definition, entry, raw) in section)
                {
                    if (entry != null)
                    {
                        if (entry.Description.Description.Length > 0)
                            lines.AppendLine("## " + entry.Description.Description.Replace("\r", "").Replace("\n", "\n## "));
                        lines.AppendLine("# Setting type: " + entry.SettingType.Name);
                        lines.AppendLine("# Default value: " + TomlTypeConverter.Serialize(entry.DefaultValue, entry.SettingType));
                        if (entry.Description.AcceptableValues != null)
                            lines.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                        else if (entry.SettingType.IsEnum)
                            lines.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                        if (entry.SettingType.IsDefined(typeof(FlagsAttribute), false))
                            lines.AppendLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
                    }
                    lines.AppendLine($"{definition.Key} = {(entry != null ? entry.GetSerializedValue() : raw)}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, lines.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(ConfigEntryBase changedEntry)
        {
            if (!_entries.TryGetValue(changedEntry.Definition, out ConfigEntryBase bound) || bound != changedEntry)
                return;
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet)
                Save();
        }

        /// <summary>
        /// BepInEx 5 guards reading and saving with a lock. This stub takes none.
        /// </summary>
        private void Read()
        {
            string section = "";
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0)
                    continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    entry.SetSerializedValue(line.Substring(split + 1).Trim());
                else
                    OrphanedEntries[definition] = line.Substring(split + 1).Trim();
            }
        }
    }
}
