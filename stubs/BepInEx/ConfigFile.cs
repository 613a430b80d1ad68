// A plain stand-in of BepInEx holding only the members this mod calls, so that its code runs; not the real BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// One plugin's settings, in memory and in a plain "[Section]" / "Key = Value" file. The file is
    /// read once as this is made; it is written, defaults included, each time a setting is bound or
    /// changed, so a user can edit a value and the next start reads it.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0)
                    stored[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description, null));

        /// <summary>
        /// The value comes from the file where it holds one that parses, else it is the default;
        /// either way within the description's acceptable values.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (stored.TryGetValue(section + "\n" + key, out string text)) entry.Read(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]");
                foreach (ConfigEntryBase entry in section)
                {
                    if (!string.IsNullOrEmpty(entry.Description.Description)) text.Append("# ").AppendLine(entry.Description.Description);
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.Written);
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            File = file;
            Section = section;
            Key = key;
            Description = description;
        }

        internal ConfigFile File { get; }

        internal string Section { get; }

        internal string Key { get; }

        internal ConfigDescription Description { get; }

        /// <summary>The value as the file holds it.</summary>
        internal abstract string Written { get; }

        internal abstract void Read(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            value = Clamp(defaultValue);
        }

        /// <summary>A value set is clamped to the acceptable values; a change is written to the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, clamped)) return;
                this.value = clamped;
                File.Save();
            }
        }

        /// <summary>Numbers in the invariant culture (doubles round-trip), key codes by name.</summary>
        internal override string Written =>
            value is IFormattable formattable ? formattable.ToString(value is double ? "R" : null, CultureInfo.InvariantCulture) : value.ToString();

        /// <summary>Text that does not parse leaves the value as it is.</summary>
        internal override void Read(string text)
        {
            try
            {
                object read = typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Parse(text)
                    : typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                value = Clamp((T)read);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
            }
        }

        private T Clamp(T candidate) =>
            Description.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        internal string Description { get; }

        internal AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        internal override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }
}
