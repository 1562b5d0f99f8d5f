/*
 * Stand-in for the BepInEx loader's configuration and logging (BepInEx): a config file in the
 * loader's plain "[Section]" / "Key = value" text, read when an entry is bound and written when an
 * entry is bound or set, with values clamped to an entry's acceptable range; and log sources that
 * write to the console.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string Section, string Key), string> values = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    section = text.Substring(1, text.Length - 2);
                }
                else if (equals > 0 && !text.StartsWith("#"))
                {
                    values[(section, text.Substring(0, equals).Trim())] = text.Substring(equals + 1).Trim();
                }
            }
            if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Each call builds a new entry, even for a key that is already bound; BepInEx returns
            // the existing entry for a repeated key.
            ConfigEntry<T> entry = new ConfigEntry<T>(configDescription?.AcceptableValues, defaultValue,
                value => Store(section, key, value));
            if (values.TryGetValue((section, key), out string text))
            {
                // Only a FormatException falls back to the default here. BepInEx catches any
                // conversion failure, so in this stub an unknown enum name or an overflowing
                // number throws out of Bind.
                try
                {
                    entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                    return entry;
                }
                catch (FormatException)
                {
                    // An unreadable value is replaced by the default, as the loader does.
                }
            }
            entry.Value = defaultValue;
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        private void Store(string section, string key, object value)
        {
            values[(section, key)] = value is bool flag ? (flag ? "true" : "false")
                : Convert.ToString(value, CultureInfo.InvariantCulture);
            Save();
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, values.GroupBy(value => value.Key.Section).SelectMany(section =>
                new[] { "[" + section.Key + "]" }.Concat(section.Select(value => value.Key.Key + " = " + value.Value))
                    .Append("")));
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly AcceptableValueBase range;
        private readonly Action<T> changed;
        private T value;

        internal ConfigEntry(AcceptableValueBase range, T defaultValue, Action<T> changed)
        {
            this.range = range;
            this.changed = changed;
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                // Saves on every set, even when the value is unchanged; BepInEx skips an unchanged
                // value and raises no change.
                this.value = range == null ? value : (T)range.Clamp(value);
                changed(this.value);
            }
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// The bounds are not checked here; BepInEx throws when minValue is not below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
