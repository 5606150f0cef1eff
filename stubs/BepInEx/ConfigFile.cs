// Stand-in for BepInEx's BepInEx.Configuration settings file (ConfigFile, ConfigEntry, ConfigDescription, acceptable values).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using IniParser.Model;
using IniParser.Model.Configuration;
using IniParser.Parser;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        readonly IniData _stored;

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            try
            {
                _stored = File.Exists(ConfigFilePath) ? Parser().Parse(File.ReadAllText(ConfigFilePath)) : new IniData();
            }
            catch (Exception)
            {
                _stored = new IniData();
            }
        }

        static IniDataParser Parser() => new IniDataParser(new IniParserConfiguration
        {
            CommentString = "#", AllowDuplicateKeys = true, OverrideDuplicateKeys = true, SkipInvalidLines = true
        });

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // The stored value under [section] key, else the default; then clamped, and the file written.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            string text = _stored[section]?[key];
            if (text != null)
            {
                try { entry.SetSilently((T)FromText(text, typeof(T))); }
                catch (Exception) { } // unparsable: the default stays
            }
            // Binding the same section and key twice adds a second entry here, unlike BepInEx,
            // which returns the entry already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var data = new IniData { Configuration = Parser().Configuration };
            // Only bound entries are written, so keys read from the file but never bound are
            // dropped. BepInEx instead writes such orphaned keys back.
            foreach (ConfigEntryBase e in _entries)
            {
                if (!data.Sections.ContainsSection(e.Section)) data.Sections.AddSection(e.Section);
                var kd = new KeyData(e.Key) { Value = ToText(e.BoxedValue) };
                kd.Comments.Add("# " + e.Description.Description);
                kd.Comments.Add(" Setting type: " + e.SettingType.Name);
                kd.Comments.Add(" Default value: " + ToText(e.DefaultBoxed));
                if (e.Description.AcceptableValues != null) kd.Comments.Add(" " + e.Description.AcceptableValues.ToDescriptionString());
                else if (e.SettingType.IsEnum) kd.Comments.Add(" Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                data[e.Section].AddKey(kd);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, data.ToString());
        }

        // Text forms: numbers in the invariant culture, bools true/false, enums by name,
        // KeyboardShortcut "F + LeftShift", Vector2 "8, 0".
        internal static string ToText(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is Vector2 v) return v.x.ToString(Inv) + ", " + v.y.ToString(Inv);
            if (value is IFormattable f) return f.ToString(null, Inv);
            return value.ToString();
        }

        internal static object FromText(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum)
            {
                object e = Enum.Parse(type, text, true);
                return Enum.IsDefined(type, e) ? e : throw new FormatException(text);
            }
            if (type == typeof(Vector2))
            {
                string[] p = text.Split(',');
                if (p.Length != 2) throw new FormatException(text);
                return new Vector2(float.Parse(p[0], NumberStyles.Float, Inv), float.Parse(p[1], NumberStyles.Float, Inv));
            }
            return Convert.ChangeType(text, type, Inv);
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }
        internal abstract object DefaultBoxed { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        public override Type SettingType => typeof(T);
        public override object BoxedValue => _value;
        internal override object DefaultBoxed { get; }

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            DefaultBoxed = defaultValue;
            SetSilently(defaultValue);
        }

        // Setting the value clamps it to the acceptable values and saves the file.
        public T Value
        {
            get => _value;
            // Every set saves the file and raises no change event. BepInEx instead ignores a set
            // that leaves the value unchanged and raises SettingChanged.
            set
            {
                SetSilently(value);
                ConfigFile.Save();
            }
        }

        internal void SetSilently(T value)
        {
            _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
    }
}
