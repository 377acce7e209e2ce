/*
 * Stand-in for the BepInEx plug-in loader's API (BepInEx, BepInEx.Configuration,
 * BepInEx.Logging): the plug-in attribute and base class, a log source that prints to standard
 * output, and a config file that loads saved values, clamps to ranges and saves on every change.
 * The file is BepInEx/config/<GUID>.cfg under the working folder, in "[Section]" and
 * "Key = value" lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            // The config path starts from the working folder here, while BepInEx takes its own
            // config folder under the game's root.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);

        /// <summary>
        /// Prints straight to standard output, whereas a BepInEx log source hands each entry to the
        /// registered log listeners.
        /// </summary>
        void Write(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// <summary>Reads the values already saved in the file, if there is one.</summary>
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#")) saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>A value saved under this section and key wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry, which Save then writes
            // twice; BepInEx returns the entry already bound for that key.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (saved.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.SetSilently((T)ConfigEntryBase.Parse(text, typeof(T))); }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var lines = new List<string>();
            string section = null;
            foreach (ConfigEntryBase entry in entries)
            {
                if (entry.Section != section)
                {
                    if (section != null) lines.Add("");
                    section = entry.Section;
                    lines.Add("[" + section + "]");
                }
                lines.Add(entry.Key + " = " + ConfigEntryBase.Format(entry.BoxedValue));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            // Writes only section headers and "Key = value" lines, and drops saved values that no
            // entry has bound; BepInEx also writes a file header and comment lines with each
            // setting's description, type and default, and keeps unbound values.
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }

        /// <summary>Floats in invariant culture, enums by name, colours as RRGGBBAA, shortcuts as "B + LeftAlt".</summary>
        internal static string Format(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case Color c: return string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => Mathf.RoundToInt(Mathf.Clamp01(v) * 255f).ToString("X2")));
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Color))
            {
                if (text.Length != 8) throw new FormatException(text);
                float Channel(int i) => int.Parse(text.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f;
                return new Color(Channel(0), Channel(1), Channel(2), Channel(3));
            }
            if (type == typeof(KeyboardShortcut))
            {
                KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
                return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            throw new ArgumentException("Typ nicht unterstützt: " + type);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description) => SetSilently(defaultValue);

        /// <summary>Kept inside the description's acceptable range; a change is saved at once.</summary>
        public T Value
        {
            get => value;
            // Saves on every assignment, even of an unchanged value; BepInEx returns early when
            // the clamped value equals the current one and raises SettingChanged only on a change.
            set
            {
                SetSilently(value);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue => value;

        internal void SetSilently(T newValue)
        {
            AcceptableValueBase range = Description?.AcceptableValues;
            value = range != null ? (T)range.Clamp(newValue) : newValue;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Accepts any pair, where BepInEx throws when the minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    /// <summary>A main key and the modifiers that must be held with it.</summary>
    public struct KeyboardShortcut
    {
        readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];

        /// <summary>True on the frame the main key went down while every modifier is held.</summary>
        public bool IsDown() => Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
    }
}
