// Replacement for BepInEx's configuration (ConfigFile, ConfigEntry<T>, KeyboardShortcut): reads
// and writes the plug-in's .cfg file, one "[Section]" per group and "Key = value" per setting.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        internal ConfigFile File;

        internal abstract string Serialized { get; }

        internal abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T Value
        {
            get => _value;
            // Every set saves the file, even when the value is unchanged, and no SettingChanged
            // event is raised. BepInEx returns early on an equal value and raises SettingChanged
            // before it saves.
            set
            {
                _value = value;
                File?.Save();
            }
        }

        internal override string Serialized => _value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => _value?.ToString() ?? string.Empty,
        };

        /// <summary>A value that does not parse keeps the one the entry had.</summary>
        internal override void Parse(string text)
        {
            // A value that fails to parse is dropped silently here. BepInEx also keeps the old
            // value, but it logs a warning.
            try
            {
                object parsed = typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                    : typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                _value = (T)parsed;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
            }
        }

        internal void Init(T value) => _value = value;
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private Dictionary<(string, string), string> _fileValues = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Returns the entry for section and key, created from the file's value or the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing)
                return existing;

            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description };
            entry.Init(defaultValue);
            if (_fileValues.TryGetValue((section, key), out var text))
                entry.Parse(text);
            entry.File = this;
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Reads the file again; bound entries take the values now in it.</summary>
        public void Reload()
        {
            _fileValues = new Dictionary<(string, string), string>();
            if (!System.IO.File.Exists(ConfigFilePath))
                return;

            var section = string.Empty;
            foreach (var raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                var eq = line.IndexOf('=');
                if (eq > 0)
                    _fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }

            foreach (var entry in _entries)
            {
                if (_fileValues.TryGetValue((entry.Section, entry.Key), out var text))
                    entry.Parse(text);
            }
        }

        /// <summary>
        /// Only bound entries are written, so keys in the file that nothing has bound are lost on
        /// save. BepInEx keeps such orphaned values and also writes a header and setting type and
        /// default value lines.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var entry in group)
                {
                    text.Append("## ").AppendLine(entry.Description?.Replace("\n", " "));
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.Serialized).AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    /// <summary>A main key and modifiers, written "Main + Modifier".</summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() =>
            MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() =>
            string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
