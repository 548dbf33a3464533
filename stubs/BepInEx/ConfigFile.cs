// Stand-in for the BepInEx loader: a plug-in's settings file, <Paths.ConfigPath>/<guid>.cfg, in BepInEx's text format.
// The file is read when it is opened (its values wait there until a setting with their section and key is bound) and
// written with every bound setting, its section, description, type and default, whenever a setting is bound or changed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private static readonly ManualLogSource s_log = Logger.CreateLogSource("BepInEx");

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // values read from the file whose setting is not bound (yet): kept and written back
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin m_owner;
        private bool m_loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (m_entries)
            {
                if (m_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                m_entries[configDefinition] = entry;
                if (m_orphans.TryGetValue(configDefinition, out string text))
                {
                    m_loading = true;
                    try { entry.SetSerializedValue(text); }
                    finally { m_loading = false; }
                    m_orphans.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>Reads the file again: bound settings take its values, the others wait for their Bind.</summary>
        public void Reload()
        {
            lock (m_entries)
            {
                m_orphans.Clear();
                m_loading = true;
                try
                {
                    string section = "";
                    foreach (string raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        string value = line.Substring(eq + 1).Trim();
                        if (m_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                        else m_orphans[definition] = value;
                    }
                }
                finally { m_loading = false; }
            }
        }

        /// <summary>Writes every setting, bound or only read, grouped by section.</summary>
        public void Save()
        {
            lock (m_entries)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var text = new StringBuilder();
                if (m_owner != null)
                {
                    text.Append("## Settings file was created by plugin ").Append(m_owner.Name).Append(" v").Append(m_owner.Version).Append('\n');
                    text.Append("## Plugin GUID: ").Append(m_owner.GUID).Append('\n');
                    text.Append('\n');
                }
                var all = m_entries.Select(e => new { Def = e.Key, Entry = e.Value, Value = (string)null })
                    .Concat(m_orphans.Select(o => new { Def = o.Key, Entry = (ConfigEntryBase)null, Value = o.Value }));
                foreach (var section in all.GroupBy(e => e.Def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append('[').Append(section.Key).Append("]\n");
                    foreach (var setting in section.OrderBy(e => e.Def.Key, StringComparer.Ordinal))
                    {
                        text.Append('\n');
                        setting.Entry?.WriteDescription(text);
                        text.Append(setting.Def.Key).Append(" = ").Append(setting.Entry != null ? setting.Entry.GetSerializedValue() : setting.Value).Append('\n');
                    }
                    text.Append('\n');
                }
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && !m_loading) Save();
        }

        internal static void Warn(string message) => s_log.LogWarning(message);
    }
}
