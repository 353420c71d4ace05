// Stand-in for BepInEx's config file (BepInEx is not available here): binds entries and reads and
// writes the .cfg text file ("[Section]", "## description", "# Setting type:", "Key = Value").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>Extra objects for configuration managers (e.g. ordering); not used by the file.</summary>
        public object[] Tags { get; }
    }

    public class ConfigFile
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin owner;

        /// <summary>Reads the file if it exists; with saveOnInit a missing file is written at once.</summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When true, every Bind and every changed value writes the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from the file that no entry is bound to; they are written back on Save.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        /// <summary>
        /// Binding a key twice returns the first entry. A value for the key read from the file wins
        /// over the default (text that does not parse keeps the default).
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (OrphanedEntries.TryGetValue(configDefinition, out string text))
            {
                OrphanedEntries.Remove(configDefinition);
                SetFromFile(entry, text);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again: bound entries take its values, other keys become orphans.</summary>
        public void Reload()
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(definition, out ConfigEntryBase entry)) SetFromFile(entry, value);
                    else OrphanedEntries[definition] = value;
                }
            }
            finally
            {
                SaveOnConfigSet = save;
            }
        }

        /// <summary>Writes bound entries with their comments and orphans as bare lines, sections and keys in name order.</summary>
        public void Save()
        {
            var lines = new List<(ConfigDefinition Definition, string Text)>();
            foreach (ConfigEntryBase entry in entries.Values) lines.Add((entry.Definition, EntryText(entry)));
            foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries)
                lines.Add((orphan.Key, orphan.Key.Key + " = " + orphan.Value + Environment.NewLine));

            var sb = new StringBuilder();
            if (owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                sb.AppendLine("## Plugin GUID: " + owner.GUID);
                sb.AppendLine();
            }
            foreach (var section in lines.GroupBy(l => l.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + section.Key + "]");
                sb.AppendLine();
                foreach (var line in section.OrderBy(l => l.Definition.Key, StringComparer.Ordinal))
                {
                    sb.Append(line.Text);
                    sb.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnEntryChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        private static string EntryText(ConfigEntryBase entry)
        {
            var sb = new StringBuilder();
            foreach (string line in entry.Description.Description.Split('\n'))
                sb.AppendLine("## " + line.TrimEnd('\r'));
            sb.AppendLine("# Setting type: " + entry.SettingType.Name);
            sb.AppendLine("# Default value: " + ConfigText.ToText(entry.DefaultValue, entry.SettingType));
            if (entry.Description.AcceptableValues != null)
                sb.AppendLine("# " + entry.Description.AcceptableValues.ToDescriptionString());
            sb.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
            return sb.ToString();
        }

        private static void SetFromFile(ConfigEntryBase entry, string text)
        {
            try
            {
                entry.SetSerializedValue(text);
            }
            catch (Exception e)
            {
                Log.LogWarning("Config value of " + entry.Definition + " could not be read (\"" + text + "\"), keeping "
                    + entry.GetSerializedValue() + ": " + e.Message);
            }
        }
    }
}
