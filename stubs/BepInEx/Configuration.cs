// Stand-in for BepInEx.Configuration (host loader, not served by any registry): a ConfigFile binds
// typed entries by section and key, takes a value already in its file over the default, clamps it
// to the entry's acceptable range, and saves itself as plain text ("[Section]", "## description",
// "Key = value") on every new bind and every changed value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> stored = new();
        readonly List<IEntry> entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (File.Exists(path)) Load();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var known = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (known != null) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (stored.TryGetValue((section, key), out var text))
                try { entry.Set(Parse<T>(text)); } catch (FormatException) { } catch (ArgumentException) { } catch (OverflowException) { }
            entries.Add(entry);
            Save();
            return entry;
        }

        void Load()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split > 0) stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        internal void Save()
        {
            foreach (var e in entries) stored[(e.Section, e.Key)] = e.Text;
            var text = new StringBuilder();
            foreach (var group in stored.GroupBy(kv => kv.Key.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n");
                foreach (var kv in group)
                {
                    var about = entries.FirstOrDefault(e => e.Section == group.Key && e.Key == kv.Key.Item2)?.Description.Description;
                    if (!string.IsNullOrEmpty(about)) text.Append("\n## ").Append(about).Append('\n');
                    text.Append(kv.Key.Item2).Append(" = ").Append(kv.Value).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text.ToString());
        }

        static T Parse<T>(string text) => typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
            : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    interface IEntry
    {
        string Section { get; }
        string Key { get; }
        ConfigDescription Description { get; }
        string Text { get; }
    }

    public sealed class ConfigEntry<T> : IEntry
    {
        readonly ConfigFile file;
        T value;
        string IEntry.Section => section;
        string IEntry.Key => key;
        ConfigDescription IEntry.Description => description;
        readonly string section, key;
        readonly ConfigDescription description;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            this.file = file; this.section = section; this.key = key; this.description = description;
            Set(defaultValue);
        }

        /// <summary>A new value is clamped to the acceptable range; a change saves the file.</summary>
        public T Value
        {
            get => value;
            // A changed value only rewrites the file here; unlike BepInEx, there is no
            // SettingChanged event and no SaveOnConfigSet switch, so every change and every new
            // bind saves at once.
            set { if (Set(value)) file.Save(); }
        }

        internal bool Set(T next)
        {
            if (description.AcceptableValues != null) next = (T)description.AcceptableValues.Clamp(next);
            if (EqualityComparer<T>.Default.Equals(value, next)) return false;
            value = next;
            return true;
        }

        string IEntry.Text => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };
    }

    public sealed class ConfigDescription
    {
        internal string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes an empty string here, while BepInEx throws
            // ArgumentNullException; the real constructor's tags argument is absent.
            Description = description ?? ""; AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue)
        {
            // Equal bounds pass here, while BepInEx requires minValue to be strictly lower than
            // maxValue.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            min = minValue; max = maxValue;
        }
        internal override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
    }
}
