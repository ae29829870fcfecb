// Stand-in for BepInEx.Configuration: a config file of [Section] Key = Value lines, read on load and written on every change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are stored as given. BepInEx throws an ArgumentException for names that
        /// contain characters such as =, [, ], quotes, tabs or line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type t) { ValueType = t; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()));
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { BepInEx.Logging.Logger.CreateLogSource("Config").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public void WriteDescription(StreamWriter w)
        {
            if (!string.IsNullOrEmpty(Description.Description)) w.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // Enum settings get no list of their names here. BepInEx, when no acceptable values
            // are given, writes the enum's names as the acceptable values.
            if (Description.AcceptableValues != null) w.WriteLine(Description.AcceptableValues.ToDescriptionString());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc) : base(file, def, typeof(T), defaultValue, desc)
        {
            file.SettingChanged += (s, e) => { if (e.ChangedSetting == this) SettingChanged?.Invoke(s, e); };
            _value = ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
    }

    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly object _lock = new object();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system");
            lock (_lock)
            {
                if (_entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
                _entries[def] = entry;
                if (_orphans.TryGetValue(def, out var raw)) { entry.SetSerializedValue(raw); _orphans.Remove(def); }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (_lock)
            {
                _orphans.Clear();
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#") || line.Length == 0) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    bool save = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    try { if (_entries.TryGetValue(def, out var e)) e.SetSerializedValue(value); else _orphans[def] = value; }
                    finally { SaveOnConfigSet = save; }
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                var all = _entries.Values.Select(e => (e.Definition, Entry: e, Value: e.GetSerializedValue()))
                    .Concat(_orphans.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Value: o.Value)));
                using var w = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(true));
                foreach (var group in all.GroupBy(x => x.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    w.WriteLine("[" + group.Key + "]");
                    foreach (var x in group)
                    {
                        w.WriteLine();
                        x.Entry?.WriteDescription(w);
                        w.WriteLine(x.Item1.Key + " = " + x.Value);
                    }
                    w.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }

        public bool TryGetEntry<T>(ConfigDefinition def, out ConfigEntry<T> entry)
        {
            lock (_lock)
            {
                entry = _entries.TryGetValue(def, out var e) ? e as ConfigEntry<T> : null;
                return entry != null;
            }
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_lock) return _entries[key]; } set => throw new InvalidOperationException("Use Bind"); }
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];
        public ICollection<ConfigDefinition> Keys { get { lock (_lock) return _entries.Keys.ToList(); } }
        public ICollection<ConfigEntryBase> Values { get { lock (_lock) return _entries.Values.ToList(); } }
        public int Count { get { lock (_lock) return _entries.Count; } }
        public bool IsReadOnly => false;
        public bool ContainsKey(ConfigDefinition key) { lock (_lock) return _entries.ContainsKey(key); }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { lock (_lock) return _entries.TryGetValue(key, out value); }
        public bool Remove(ConfigDefinition key) { lock (_lock) return _entries.Remove(key); }
        public void Clear() { lock (_lock) _entries.Clear(); }
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Use Bind");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => throw new InvalidOperationException("Use Bind");
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (_lock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)_entries).Contains(item); }
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int i) { lock (_lock) ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)_entries).CopyTo(array, i); }
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (_lock) return _entries.Remove(item.Key); }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { lock (_lock) return _entries.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A key with optional modifiers, written as "Key + Modifier".</summary>
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? new KeyCode[0]; }
        public static KeyboardShortcut Empty => new KeyboardShortcut(KeyCode.None);
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);
        /// <summary>
        /// Modifiers are not tested here, unlike in IsDown and IsPressed; BepInEx's IsUp also
        /// requires them to be held.
        /// </summary>
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey);
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        public static KeyboardShortcut Deserialize(string s)
        {
            var parts = s.Split(new[] { '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p != "Not set").ToArray();
            if (parts.Length == 0) return Empty;
            // An unknown key name throws here, so SetSerializedValue's catch keeps the entry's old
            // value. BepInEx's Deserialize catches the error itself, logs it and returns Empty.
            var keys = parts.Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
        public override bool Equals(object o) => o is KeyboardShortcut k && k.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// Vector4 and Quaternion are refused, so Bind throws for them, though BepInEx converts
        /// both as it does Vector2 and Vector3.
        /// </summary>
        public static bool CanConvert(Type t) => t == typeof(string) || t == typeof(bool) || t.IsPrimitive || t.IsEnum || t == typeof(decimal) || t == typeof(KeyboardShortcut)
            || t == typeof(Color) || t == typeof(Vector2) || t == typeof(Vector3);

        public static string ConvertToString(object v, Type t)
        {
            if (t == typeof(string)) return Escape((string)v ?? "");
            if (t == typeof(bool)) return ((bool)v).ToString().ToLowerInvariant();
            if (t == typeof(Color)) { var c = (Color)v; return ((Color32)c).r.ToString("X2") + ((Color32)c).g.ToString("X2") + ((Color32)c).b.ToString("X2") + ((Color32)c).a.ToString("X2"); }
            if (t == typeof(Vector2)) { var c = (Vector2)v; return $"{{\"x\":{F(c.x)}, \"y\":{F(c.y)}}}"; }
            if (t == typeof(Vector3)) { var c = (Vector3)v; return $"{{\"x\":{F(c.x)}, \"y\":{F(c.y)}, \"z\":{F(c.z)}}}"; }
            if (v is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return v?.ToString() ?? "";
        }

        public static object ConvertToValue(string s, Type t)
        {
            if (t == typeof(string)) return Unescape(s);
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(s);
            if (t == typeof(Color))
            {
                string h = s.Trim().TrimStart('#');
                byte B(int i) => i + 2 <= h.Length ? byte.Parse(h.Substring(i, 2), NumberStyles.HexNumber) : (byte)255;
                return (Color)new Color32(B(0), B(2), B(4), B(6));
            }
            if (t == typeof(Vector2) || t == typeof(Vector3))
            {
                var nums = s.Trim('{', '}', ' ').Split(',').Select(p => float.Parse(p.Substring(p.IndexOf(':') + 1).Trim(), CultureInfo.InvariantCulture)).ToArray();
                return t == typeof(Vector2) ? (object)new Vector2(nums[0], nums[1]) : new Vector3(nums[0], nums[1], nums[2]);
            }
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }

        private static string F(float f) => f.ToString(CultureInfo.InvariantCulture);
        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }
    }
}
