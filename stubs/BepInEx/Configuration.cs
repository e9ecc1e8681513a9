// Stand-in for the mod loader's configuration (BepInEx.Configuration): entries bound in a .cfg
// file of sections and "key = value" lines, with descriptions as comments, clamped ranges and
// keyboard shortcuts. Plain, written from the plug-ins' calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; private set; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description, object defaultValue)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
            DefaultValue = defaultValue;
        }

        protected object ClampValue(object value) =>
            Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description, defaultValue)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                T v = (T)ClampValue(value);
                if (Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // This ConfigFile has no SettingChanged event of its own, unlike BepInEx's, so
                // only the entry's event fires before the save.
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _read = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries.TryGetValue(key, out var e) ? e : null;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var have)) return (ConfigEntry<T>)have;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = entry;
            if (_read.TryGetValue(def, out string text))
            {
                try { entry.BoxedValue = ConvertFromString(text, typeof(T)); }
                catch (Exception) { }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        /// <summary>Reads "[Section]" headers and "key = value" lines; '#' starts a comment.</summary>
        public void Reload()
        {
            _read.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                _read[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            foreach (var pair in _entries)
                if (_read.TryGetValue(pair.Key, out string text))
                {
                    try { pair.Value.BoxedValue = ConvertFromString(text, pair.Value.BoxedValue.GetType()); }
                    catch (Exception) { }
                }
        }

        /// <summary>
        /// Each entry gets only its description, its default value and its key line, whereas
        /// BepInEx's own file also starts with a header naming the plug-in and gives each setting's
        /// type and acceptable range.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            var values = new Dictionary<ConfigDefinition, string>(_read);
            foreach (var pair in _entries) values[pair.Key] = ConvertToString(pair.Value.BoxedValue);
            foreach (var group in values.Keys.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigDefinition def in group)
                {
                    if (_entries.TryGetValue(def, out var entry))
                    {
                        string text = entry.Description?.Description;
                        if (!string.IsNullOrEmpty(text))
                            foreach (string l in text.Split('\n')) sb.Append("## ").Append(l.TrimEnd()).Append('\n');
                        sb.Append("# Default value: ").Append(ConvertToString(entry.DefaultValue)).Append('\n');
                    }
                    sb.Append(def.Key).Append(" = ").Append(values[def]).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static string ConvertToString(object value)
        {
            if (value is IFormattable f && !(value is Enum)) return f.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }

        private static object ConvertFromString(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            // Any other type goes through Convert.ChangeType with the invariant culture, where
            // BepInEx uses its TomlTypeConverter. A type with no conversion throws, and Bind and
            // Reload then catch the error and keep the value the entry had.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A main key and its modifiers, printed and parsed as the loader's .cfg has them: "P + LeftAlt" (main key first).</summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _allKeys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _allKeys != null ? _allKeys.Skip(1) : Enumerable.Empty<KeyCode>();

        public static KeyboardShortcut Deserialize(string text)
        {
            // A key name that is not a KeyCode makes Enum.Parse throw here, where BepInEx logs the
            // error and returns Empty. Through Bind or Reload the throw is caught, and the entry
            // keeps its value.
            var keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true)).ToArray();
            if (keys.Length == 0 || keys[0] == KeyCode.None) return Empty;
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public string Serialize() =>
            MainKey == KeyCode.None ? "None" : string.Join(" + ", _allKeys.Select(k => k.ToString()).ToArray());

        public override string ToString() => Serialize();

        public override bool Equals(object obj) => obj is KeyboardShortcut k && k.Serialize() == Serialize();
        public override int GetHashCode() => Serialize().GetHashCode();

        // The exact combination: the main key and every modifier held, and no other modifier.
        private bool ModifiersExact()
        {
            var mods = Modifiers.ToList();
            if (!mods.All(Input.GetKey)) return false;
            foreach (KeyCode m in ModifierKeys)
                if (!mods.Contains(m) && m != MainKey && Input.GetKey(m)) return false;
            return true;
        }

        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.AltGr,
        };

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersExact();
    }
}
