// Stand-in for BepInEx.Configuration: settings bound to an INI-like .cfg file, clamped into their ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration {
    public abstract class AcceptableValueBase {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
        readonly T MinValue, MaxValue;
        /// <summary>
        /// There is no check that minValue is below maxValue; BepInEx's constructor throws
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public class ConfigDescription {
        internal readonly string Description;
        internal readonly AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) {
            Description = description ?? ""; AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase {
        internal readonly string Section, Key;
        internal readonly ConfigDescription Description;
        protected ConfigEntryBase(string section, string key, ConfigDescription description) {
            Section = section; Key = key; Description = description ?? new ConfigDescription("");
        }
        internal abstract string DefaultText { get; }
        internal abstract string ValueText { get; }
        internal abstract Type SettingType { get; }
        internal abstract void SetText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase {
        T value;
        readonly T DefaultValue;
        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description) { DefaultValue = defaultValue; Value = defaultValue; }
        // Setting clamps into the acceptable range, as BepInEx does.
        public T Value {
            get => value;
            // Setting Value here only clamps and stores. Unlike BepInEx, no SettingChanged event
            // is raised and the file is not saved, so changes reach disk only when a later Bind of
            // a key with no value in the file calls Save.
            set => this.value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
        internal override string DefaultText => ConfigFile.Write(DefaultValue);
        internal override string ValueText => ConfigFile.Write(value);
        internal override Type SettingType => typeof(T);
        /// <summary>
        /// Text is parsed with Convert.ChangeType rather than BepInEx's TOML converters, so an enum
        /// setting throws InvalidCastException, which Read swallows, and the setting keeps its
        /// default.
        /// </summary>
        internal override void SetText(string text) =>
            Value = (T)Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture);
    }

    public class ConfigFile {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file that no entry is bound to yet, by (section, key).
        readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath) {
            ConfigFilePath = Path.GetFullPath(configPath);
            Reload();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
            ConfigEntryBase old = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (old != null) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            entries.Add(entry);
            if (orphans.Remove((section, key), out string text)) Read(entry, text);
            else Save();
            return entry;
        }

        // Re-reads the file into the bound entries; keys it lacks keep their values.
        public void Reload() {
            orphans.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath)) {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), text = line.Substring(eq + 1).Trim();
                ConfigEntryBase e = entries.FirstOrDefault(x => x.Section == section && x.Key == key);
                if (e != null) Read(e, text); else orphans[(section, key)] = text;
            }
        }

        // A value that does not parse leaves the entry as it was.
        static void Read(ConfigEntryBase e, string text) {
            try { e.SetText(text); } catch (FormatException) { } catch (OverflowException) { } catch (InvalidCastException) { }
        }

        void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var w = new StreamWriter(ConfigFilePath);
            var sections = entries.Select(e => e.Section).Concat(orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections) {
                w.WriteLine("[" + section + "]");
                foreach (ConfigEntryBase e in entries.Where(x => x.Section == section)) {
                    w.WriteLine();
                    foreach (string d in e.Description.Description.Split('\n')) w.WriteLine("## " + d.TrimEnd('\r'));
                    w.WriteLine("# Setting type: " + e.SettingType.Name);
                    w.WriteLine("# Default value: " + e.DefaultText);
                    if (e.Description.AcceptableValues != null) w.WriteLine(e.Description.AcceptableValues.ToDescriptionString());
                    w.WriteLine(e.Key + " = " + e.ValueText);
                }
                foreach (var o in orphans.Where(o => o.Key.Item1 == section)) { w.WriteLine(); w.WriteLine(o.Key.Item2 + " = " + o.Value); }
                w.WriteLine();
            }
        }

        internal static string Write(object v) =>
            v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }
}
