// Stand-in for BepInEx's config file: bound settings read from and saved to a plain .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }

        internal abstract Type SettingType { get; }
        internal abstract string DefaultText { get; }
        internal abstract string ValueText { get; set; }

        protected static string ToText(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T defaultValue;

        internal ConfigEntry(string section, string key, T defaultValue, string description)
            : base(section, key, description)
        {
            this.defaultValue = defaultValue;
            Value = defaultValue;
        }

        /// <summary>
        /// Setting Value here only stores it, with no event and no save; BepInEx, with its default
        /// SaveOnConfigSet, raises SettingChanged and saves the file on each set.
        /// </summary>
        public T Value { get; set; }

        internal override Type SettingType => typeof(T);
        internal override string DefaultText => ToText(defaultValue);
        internal override string ValueText
        {
            get => ToText(Value);
            set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A .cfg file of [Section] headers and "Key = value" lines, '#' lines being comments.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Every "Key = value" read from the file, bound or not, by section and key.
        private readonly Dictionary<(string Section, string Key), string> stored = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            this.path = path;
            Reload();
        }

        /// <summary>
        /// Binding here never saves the file and always adds a new entry; BepInEx saves after a
        /// bind by default and hands back the entry already bound to the same section and key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (stored.TryGetValue((section, key), out string text)) entry.ValueText = text;
            entries.Add(entry);
            return entry;
        }

        public void Reload()
        {
            stored.Clear();
            if (File.Exists(path))
            {
                string section = "";
                foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
                {
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains("="))
                    {
                        int equals = line.IndexOf('=');
                        stored[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                    }
                }
            }
            foreach (ConfigEntryBase entry in entries)
            {
                if (stored.TryGetValue((entry.Section, entry.Key), out string text)) entry.ValueText = text;
            }
        }

        public void Save()
        {
            foreach (ConfigEntryBase entry in entries) stored[(entry.Section, entry.Key)] = entry.ValueText;
            var lines = new List<string>();
            foreach (string section in stored.Keys.Select(k => k.Section).Distinct())
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (ConfigEntryBase entry in entries.Where(e => e.Section == section))
                {
                    lines.Add("## " + entry.Description);
                    lines.Add("# Setting type: " + entry.SettingType.Name);
                    lines.Add("# Default value: " + entry.DefaultText);
                    lines.Add(entry.Key + " = " + entry.ValueText);
                    lines.Add("");
                }
                // Entries in the file that nothing binds are kept, without a description.
                foreach (var kept in stored.Where(s => s.Key.Section == section
                             && !entries.Any(e => e.Section == section && e.Key == s.Key.Key)))
                {
                    lines.Add(kept.Key.Key + " = " + kept.Value);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}
