// Stand-in for BepInEx's config files (not the real loader): a ConfigFile binds entries to a real
// .cfg file, writes it with each entry's description and default, and reads it back on Reload.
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
        internal ConfigEntryBase(string section, string key, object defaultValue, string description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        internal ConfigFile File;

        internal static string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        /// The file's text as a value of this entry's type; false when it does not parse.
        internal bool TryParse(string text, out object value)
        {
            try
            {
                Type t = SettingType;
                value = t == typeof(string) ? text
                    : t.IsEnum ? Enum.Parse(t, text, true)
                    : t == typeof(bool) ? bool.Parse(text)
                    : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                value = null;
                return false;
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, string description)
            : base(section, key, defaultValue, description) => _value = defaultValue;

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                // Each set saves the file, even for an unchanged value, and raises no
                // SettingChanged event; BepInEx skips an unchanged value, raises SettingChanged,
                // and saves only while SaveOnConfigSet is on.
                File?.Save();
            }
        }

        public override Type SettingType => typeof(T);
        /// <summary>
        /// Setting BoxedValue here skips the save that Value does; in BepInEx it goes through
        /// Value.
        /// </summary>
        public override object BoxedValue { get => _value; set => _value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values the file holds, by section and key, including keys nothing has bound (kept on Save).
        private Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (System.IO.File.Exists(configPath)) _read = ReadFile();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding a known section and key with another type makes a second entry here; BepInEx
            // casts the existing entry instead, and that cast throws.
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> known) return known;
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (_read.TryGetValue((section, key), out string text) && entry.TryParse(text, out object v)) entry.BoxedValue = v;
            _entries.Add(entry);
            entry.File = this;
            Save();
            return entry;
        }

        /// Reads the file again; each bound entry whose line parses takes its value.
        public void Reload()
        {
            // This Reload raises no ConfigReloaded event, while BepInEx raises it after the file
            // is read again.
            _read = ReadFile();
            foreach (var entry in _entries)
                if (_read.TryGetValue((entry.Section, entry.Key), out string text) && entry.TryParse(text, out object v))
                    entry.BoxedValue = v;
        }

        public void Save()
        {
            foreach (var e in _entries) _read[(e.Section, e.Key)] = ConfigEntryBase.Serialize(e.BoxedValue);
            var sb = new StringBuilder();
            if (_owner != null) sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n");
            foreach (var section in _read.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.Append($"\n[{section}]\n");
                foreach (var key in _read.Keys.Where(k => k.Item1 == section).Select(k => k.Item2).OrderBy(k => k, StringComparer.Ordinal))
                {
                    var e = _entries.FirstOrDefault(x => x.Section == section && x.Key == key);
                    sb.Append('\n');
                    if (e != null)
                    {
                        foreach (string line in (e.Description ?? "").Split('\n')) sb.Append("## ").Append(line).Append('\n');
                        sb.Append($"# Setting type: {e.SettingType.Name}\n# Default value: {ConfigEntryBase.Serialize(e.DefaultValue)}\n");
                    }
                    sb.Append($"{key} = {_read[(section, key)]}\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }
}
