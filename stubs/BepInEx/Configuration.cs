// Stand-in for BepInEx.Configuration: a real .cfg file under the config folder that Save writes and
// the next ConfigFile reads back, entries with acceptable ranges, and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { internal abstract object Clamp(object value); }
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        internal override object Clamp(object value) { var v = (T)value; return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v; }
    }

    public class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; } public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        internal abstract string Serialized { get; }
        internal abstract void Deserialize(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile file; T value;
        public T DefaultValue { get; internal set; }
        public T Value
        {
            get => value;
            set
            {
                var v = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(v, this.value)) return;
                this.value = v; if (file.SaveOnConfigSet) file.Save();
            }
        }
        internal override string Serialized => TomlTypeConverter.ToText(value, typeof(T));
        internal override void Deserialize(string text)
        {
            try { var v = (T)TomlTypeConverter.FromText(text, typeof(T)); value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v; }
            catch (Exception) { value = DefaultValue; }
        }
    }

    internal static class TomlTypeConverter
    {
        internal static string ToText(object v, Type t) => v is float f ? f.ToString("R", CultureInfo.InvariantCulture) : v is bool b ? (b ? "true" : "false") : v?.ToString() ?? "";
        internal static object FromText(string s, Type t)
        {
            if (t == typeof(int)) return int.Parse(s, CultureInfo.InvariantCulture);
            if (t == typeof(float)) return float.Parse(s, CultureInfo.InvariantCulture);
            if (t == typeof(bool)) return bool.Parse(s);
            if (t == typeof(string)) return s;
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(s);
            throw new NotSupportedException(t.Name);
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<string, string> orphans = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>
        /// saveOnInit is ignored, so a missing file stays missing until something saves. BepInEx
        /// writes a new file at once when saveOnInit is true and none exists.
        /// </summary>
        public ConfigFile(string path, bool saveOnInit) { ConfigFilePath = path; Reload(); }
        public void Reload()
        {
            orphans.Clear(); if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("=")) { int i = line.IndexOf('='); orphans[section + "." + line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim(); }
            }
            foreach (var e in entries) if (orphans.TryGetValue(e.Section + "." + e.Key, out var text)) e.Deserialize(text);
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T> { file = this, Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            // Bind never writes the file here. BepInEx's Bind saves after adding the entry when
            // SaveOnConfigSet is on.
            bool save = SaveOnConfigSet; SaveOnConfigSet = false; entry.Value = defaultValue; SaveOnConfigSet = save;
            if (orphans.TryGetValue(section + "." + key, out var text)) entry.Deserialize(text);
            entries.Add(entry);
            return entry;
        }
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                // Each entry gets only its description and its value. BepInEx also writes lines
                // for the setting type, the default value and any acceptable range.
                foreach (var e in group) text.Append("## ").Append((e.Description?.Description ?? "").Replace("\n", "\n## ")).Append('\n').Append(e.Key).Append(" = ").Append(e.Serialized).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public struct KeyboardShortcut
    {
        readonly KeyCode[] modifiers;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; this.modifiers = modifiers; }
        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()).ToArray());
        public static KeyboardShortcut Deserialize(string text)
        {
            // A name that is not a KeyCode throws from Enum.Parse here. BepInEx's Deserialize
            // catches that, logs an error and returns an empty shortcut.
            var keys = text.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
